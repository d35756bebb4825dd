/*
 * Builds a MySQL WITH RECURSIVE query that walks a self-referencing table, starting from rows
 * whose key field equals a given value. Every overload funnels into the six-argument
 * RecursiveListCommand, filling unspecified fields from the key field. The anchor part reads the
 * table as parentTbl. The recursive part reads the same table as childTbl, joined to the rows
 * found so far. An optional extra condition is rewritten onto each alias and appended to both
 * parts. Each result row has the columns sl_fld, ky_fld and pk_fld.
 */
using System.Text;
using MySqlConnector;
using System;

namespace QuaraNo.Orm.MySql
{
    public class MySqlRecursiveSelectCommand : MySqlCommandBase
    {
        public MySqlRecursiveSelectCommand(MySqlProvider provider)
        {
            _provider = provider;
        }

        /// <summary>
        /// Recursive select using a recursive common table expression (MySQL)
        /// </summary>
        /// <returns></returns>
        public virtual MySqlCommand RecursiveListCommand(iMetaDataField keyField, iMetaDataField pkField, object keyValue)
        {
            // keyField serves as the selected, key and parent field, with pkField as the child
            // field and no extra condition.
            return RecursiveListCommand(keyField, keyField, keyField, pkField, keyValue, null);
        }

        /// <summary>
        /// Recursive select using a recursive common table expression (MySQL)
        /// </summary>
        /// <returns></returns>
        public virtual MySqlCommand RecursiveListCommand(iMetaDataField selectedField, iMetaDataField keyField, iMetaDataField pkField, object keyValue, ICondition additionalCondition)
        {
            // keyField doubles as the parent field; pkField is the child field.
            return RecursiveListCommand(selectedField, keyField, keyField, pkField, keyValue, additionalCondition);
        }

        /// <summary>
        /// Recursive select using a recursive common table expression (MySQL)
        /// </summary>
        /// <returns></returns>
        public virtual MySqlCommand RecursiveListCommand(iMetaDataField selectedField, iMetaDataField keyField, iMetaDataField parentField, iMetaDataField childField, object keyValue)
        {
            // Same as the full overload, with no additional condition.
            return RecursiveListCommand(selectedField, keyField, parentField, childField, keyValue, null);
        }

        /// <summary>
        /// Recursive select using a recursive common table expression (MySQL)
        /// </summary>
        /// <returns></returns>
        public virtual MySqlCommand RecursiveListCommand(iMetaDataField selectedField, iMetaDataField keyField, iMetaDataField parentField, iMetaDataField childField, object keyValue, ICondition additionalCondition)
        {
            // A plain MySqlCommand, not one from the provider; the key parameter and any condition
            // parameters added below attach to it.
            var command = new MySqlCommand();

            var textCmd = new StringBuilder();

            // Parent and child fields must belong to the same table, because the recursion joins
            // that table to itself; otherwise this throws before anything is built.
            if (childField.Parent != parentField.Parent) throw new Exception("RecursiveList requires 2 fields of the same table");
            // keyValue(single value(KeyString))
            var keyValueParameter = AddParameter(command, keyValue);
            
            // ky_fld names the parent column inside the CTE so the recursive join can refer to it,
            // and o is the CTE's own alias in that join.
            string parentTableAlias = "parentTbl";
            string childTableAlias = "childTbl";
            string parentColumnAlias = "ky_fld"; // for select item alias
            string ancestorAlias = "o"; // for join alias

            // These alias tables let the extra condition be rendered against parentTbl in the
            // anchor part and childTbl in the recursive part.
            var parentAlias = new MetaDataAliasTable(parentTableAlias, parentField.Parent);
            var childAlias = new MetaDataAliasTable(childTableAlias, childField.Parent);

            // The anchor already has a WHERE, so its extra condition comes with an AND prefix; the
            // recursive part has none, so it gets a WHERE prefix. Each step adds rows whose child
            // field equals a ky_fld already found. For example, with child id and parent
            // parent_id: a start row with parent_id 3 finds id 3, whose parent_id 1 finds id 1,
            // and the walk ends once no row matches.
            textCmd.AppendLine("WITH RECURSIVE ancestor AS (")
                .AppendLine($"\tSELECT {Quote(parentTableAlias, selectedField)} as sl_fld, {Quote(parentTableAlias, parentField)} as {parentColumnAlias}, {Quote(parentTableAlias, childField)} as pk_fld "
                    + $"FROM {Quote(parentField.Parent)} as {parentTableAlias} WHERE {Quote(keyField)} = {keyValueParameter}")
                .AppendLine($"{ParseConditionsWithAliasToSql(command, additionalCondition, parentAlias)}")
                .AppendLine()
                .AppendLine("\tUNION ALL")
                .AppendLine($"\tSELECT {Quote(childTableAlias, selectedField)} as sl_fld, {Quote(childTableAlias, parentField)} as {parentColumnAlias}, {Quote(childTableAlias, childField)} as pk_fld")
                .AppendLine($"\tFROM {Quote(childField.Parent)} {childTableAlias}")
                .AppendLine($"\tINNER JOIN ancestor {ancestorAlias}") // as o
                .AppendLine($"\t\tON {Quote(ancestorAlias, parentColumnAlias)}={Quote(childTableAlias, childField)}")
                .AppendLine($"{ParseWhereConditionsWithAliasToSql(command, additionalCondition, childAlias)}")
                .AppendLine(")")
                .AppendLine($"SELECT * FROM ancestor;");

            command.CommandText = textCmd.ToString();
            return command;
        }

        #region protected

        /// <summary>
        /// Converts where condition definition to SQL and returns as a string. 
        /// Explicitly adds "WHERE" to the beginning.
        /// </summary>
        /// <param name="command">Command object to which parameters will be added</param>
        /// <param name="condition">Condition</param>
        /// <returns></returns>
        protected virtual string ParseWhereConditionsWithAliasToSql(MySqlCommand command, ICondition condition, iMetaDataTable alias)
        {
            // A null condition returns null, which string interpolation at the call site renders
            // as an empty line.
            if (condition == null) return null;

            ICondition cond = RewriteConditionsToAliasTable(condition, alias);

            string sql = ParseConditionToString(command, cond);
            // The WHERE prefix suits the recursive member, which has no WHERE of its own; an empty
            // rendering yields an empty string.
            if (sql != null && sql.Length > 0) return " WHERE " + sql;
            else return "";
        }

        /// <summary>
        /// Converts a conditional clause (ICondition) to a SQL string.
        /// AND is explicitly appended to the beginning.
        /// </summary>
        protected virtual string ParseConditionsWithAliasToSql(MySqlCommand command, ICondition condition, iMetaDataTable alias)
        {
            // A null condition adds nothing to the anchor's existing WHERE.
            if (condition == null) return null;

            ICondition cond = RewriteConditionsToAliasTable(condition, alias);

            string sql = ParseConditionToString(command, cond);
            // The AND prefix extends the anchor's WHERE on the key field.
            if (sql != null && sql.Length > 0) return " AND " + sql;
            else return "";
        }

        /// <summary>
        /// A ConditionCollection goes to ParseConditions and any other condition to ParseCondition;
        /// null returns null.
        /// </summary>
        protected virtual string ParseConditionToString(MySqlCommand command, ICondition conditions)
        {
            if (conditions is ConditionCollection col)
            {
                return ParseConditions(command, col);
            }
            else if (conditions is not null)
            {
                return ParseCondition(command, conditions);
            }
            return null;
        }

        #endregion
    }
}
