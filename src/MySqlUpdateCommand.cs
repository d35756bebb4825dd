/*
 * Builds a MySQL UPDATE from a Query and a set of field values: the table, optional joins, a SET
 * list of dirty fields, then WHERE, ORDER BY and LIMIT. BuildCommand decides which values are
 * written, and AddField renders each assignment, binding a parameter only for plain values.
 * Primary key columns are left out unless the provider reports that key updates are allowed. A
 * build with nothing to set throws. ParseLimit is overridden so that LIMIT carries only a row
 * count.
 */
using System;
using System.Data;
using MySqlConnector;
using System.Text;

namespace QuaraNo.Orm.MySql
{
    public class MySqlUpdateCommand : MySqlCommandBase
    {
        public MySqlUpdateCommand(MySqlProvider provider, Query query, FieldValueCollection values)
        {
            _provider = provider;
            Query = query;
            Values = values;
        }

        public FieldValueCollection Values { get; set; }

        public override MySqlCommand BuildCommand()
        {
            MySqlCommand command = _provider.CreateCommand(Query);

            var sb = new StringBuilder();
            string temp = null;
            int fieldCount = 0;

            // True when the provider forbids changing keys; key fields are then skipped even when
            // dirty.
            bool keepPrimaryKey = !_provider.Features.PrimaryKeyUpdateAllowed;

            sb.Append("UPDATE ").Append(Quote(Query.Table));

            if (Query.Joins is not null && Query.Joins.Count > 0)
            {
                sb.Append(" ").Append(ParseJoin(command, Query.Table, Query.Joins));
            }

            sb.Append(" SET ");

            // Only dirty fields are written; with none there is nothing to set, and the build is
            // refused rather than leaving an empty SET.
            foreach (FieldValue fieldVal in Values)
            {
                iMetaDataField imdf = fieldVal.MetaData;

                // Example: values A (dirty), Id (dirty, key) and B (clean), with key updates
                // forbidden, produce a SET list holding only A.
                if (!fieldVal.IsDirty || (imdf.PrimaryKey && keepPrimaryKey)) continue;

                if (fieldCount++ > 0)
                {
                    sb.Append(", ");
                }
                AddField(command, imdf, fieldVal, sb);
            }
            if (fieldCount == 0) throw new OrmException("No dirty fields to update");

            // Without conditions no WHERE is written, so every row reached through the table and
            // joins is updated.
            temp = ParseConditions(command, Query.Conditions);
            if (!string.IsNullOrEmpty(temp))
            {
                sb.Append(" WHERE ").Append(temp);
            }

            // MySQL accepts ORDER BY and LIMIT on a single-table UPDATE, where they choose which
            // matched rows are changed and in what order.
            temp = ParseOrderBy(command, Query.OrderBy);
            if (!string.IsNullOrEmpty(temp))
            {
                sb.Append(" ORDER BY ").Append(temp);
            }

            temp = ParseLimit(command, Query.Limit);
            if (!string.IsNullOrEmpty(temp))
            {
                sb.Append(" LIMIT ").Append(temp);
            }

            command.CommandText = sb.ToString();
            return command;
        }

        /// <summary>
        /// Renders one col=value assignment. The checks run in order: raw expression text,
        /// SqlExpression, another field, field reference, null, then a bound parameter.
        /// </summary>
        protected virtual void AddField(MySqlCommand command, iMetaDataField imdf, FieldValue fv, StringBuilder sql)
        {
            string valueName = null;

            if (fv.Value is FieldValueExpression)
            {
                sql.Append(Quote(imdf, true)).Append("=").Append(((FieldValueExpression)fv.Value).Expression);
                return;
            }

            if (fv.Value is SqlExpression)
            {
                valueName = RenderSqlExpression(command, fv.Value as SqlExpression);
                sql.Append(Quote(imdf, true)).Append("=").Append(valueName);
                return;
            }

            if (fv.Value is iMetaDataField)
            {
                sql.Append(Quote(imdf, true)).Append("=").Append(Quote((iMetaDataField)fv.Value, true));
                return;
            }
            else if (fv.Value is ConditionValueFieldReference)
            {
                sql.Append(Quote(imdf, true)).Append("=").Append(Quote(((ConditionValueFieldReference)fv.Value).Field, true));
                return;
            }

            // isNull is checked only after the reference forms, so a null value becomes the
            // literal =null rather than a parameter.
            if (fv.isNull)
            {
                sql.Append(Quote(imdf, true)).Append("=null");
                return;
            }
            
            // The parameter is built from the field's declared type and the FieldValue, and its
            // name is written after the equals sign.
            valueName = AddParameter(command, imdf.FieldType, fv);

            sql.Append(Quote(imdf, true)).Append("=").Append(valueName);
        }

        /// <summary>
        /// Only MaxRows is used; zero, a negative count or a null limit gives an empty string, so
        /// the caller writes no LIMIT.
        /// </summary>
        protected override String ParseLimit(MySqlCommand command, Limit limit)
        {
            var sql = new StringBuilder();

            if (limit is not null && limit.MaxRows > 0)
            {
                sql.Append(limit.MaxRows.ToString());
            }

            return sql.ToString();
        }
    }
}
