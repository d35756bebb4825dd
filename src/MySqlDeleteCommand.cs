/*
 * Builds a MySQL DELETE statement from a Query. The provider creates the command from the query,
 * and the target table is named after DELETE and again in FROM. Join and condition text is then
 * appended. The parsers receive the same command, so any parameters they add stay with the
 * generated text.
 */
using MySqlConnector;
using System.Text;

namespace QuaraNo.Orm.MySql
{
    public class MySqlDeleteCommand : MySqlCommandBase
    {
        private MySqlProvider _Provider;

        public MySqlDeleteCommand(MySqlProvider provider)
        {
            _Provider = provider;
        }

        public MySqlDeleteCommand(MySqlProvider provider, Query query) : this(provider)
        {
            Query = query;
        }

        public override MySqlCommand BuildCommand()
        {
            MySqlCommand command = _Provider.CreateCommand(Query);
            var sb = new StringBuilder();

            // The multi-table form DELETE t FROM t lets join clauses follow while rows are still
            // deleted only from the main table.
            sb.Append("DELETE ").Append(Quote(Query.Table)).Append(" FROM ").Append(Quote(Query.Table));

            if (!Query.Joins.IsEmpty())
            {
                string joinSql = ParseJoin(command, Query.Table, Query.Joins);
                if (joinSql != null && !string.IsNullOrEmpty(joinSql))
                {
                    sb.Append(" ").Append(joinSql);
                }
            }

            string conditions = ParseConditions(command, Query.Conditions);
            // An empty condition list writes no WHERE clause, so every row reached through the
            // FROM and the joins is deleted.
            if (conditions != null && !string.IsNullOrEmpty(conditions))
            {
                sb.Append(" WHERE ").Append(conditions);
            }

            command.CommandText = sb.ToString();
            return command;
        }

    }
}
