/*
 * Builds a MySQL INSERT for one row from table metadata and a collection of field values.
 * BuildCommand walks the fields of the metadata table and looks up each value. It skips key or
 * automatic fields that carry no new value. For every other field, AddField appends the column
 * name and the value text to two parallel builders, which become the column list and the VALUES
 * list. AddField decides for each value whether it becomes expression text, another column, a null
 * literal or a bound parameter.
 */
using System.Data;
using MySqlConnector;
using System.Text;
using System;
using System.Linq;

namespace QuaraNo.Orm.MySql
{
    public class MySqlInsertCommand : MySqlCommandBase
    {
        /// <summary>
        /// Metadata of the target table; it supplies both the table name and the set of columns
        /// considered.
        /// </summary>
        private iMetaDataTable _table;

        public MySqlInsertCommand(MySqlProvider provider, iMetaDataTable MetaData, FieldValueCollection values)
        {
            _provider = provider;
            _table = MetaData;
            Values = values;
        }

        public FieldValueCollection Values { get; set; }

        public override MySqlCommand BuildCommand()
        {
            MySqlCommand command = _provider.CreateCommand();
            var sb = new StringBuilder();
            var names = new StringBuilder();
            var values = new StringBuilder();

            int fieldCount = 0;

            sb.AppendFormat("INSERT INTO {0} ", Quote(_table));

            // Columns come from the metadata, not from Values, so a value whose field is not part
            // of the table is never written.
            foreach (iMetaDataField field in _table.Cast<iMetaDataField>())
            {
                FieldValue val = Values[field]; // MetaData を元に FieldValue を取り出す
                // A field missing from Values gives null here; unless it is a key or automatic
                // field, it is still inserted as a null literal.
                object value = val is not null ? val.Value : null;

                // Primary Key or Automatically anc not dirty, abort (null value wil set default automatically)
                if ((field.PrimaryKey || field.Automatically) && (val is null || !val.IsDirty || IsDataSourceValue(val))) continue;

                // Those ppropriate for saving
                if (fieldCount++ > 0)
                {
                    // Names and values grow in step, so the nth column always pairs with the nth
                    // value.
                    names.Append(", ");
                    values.Append(", ");
                }

                AddField(command, field, value, names, values);
            }

            // If every field was skipped, both lists are empty and the text becomes INSERT INTO
            // table () VALUES ().
            sb.Append("(").Append(names.ToString()).Append(") VALUES (").Append(values.ToString()).Append(")");

            command.CommandText = sb.ToString();
            return command;
        }

        /// <summary>
        /// Appends one column and its value text. Returns the parameter name when a parameter was
        /// bound, and null for every inline case. The checks run in order: expression text,
        /// SqlExpression, another field, field reference, null or DBNull, then a parameter.
        /// </summary>
        protected virtual string AddField(MySqlCommand command, iMetaDataField imdf, object value, StringBuilder fieldStr, StringBuilder valueStr)
        {
            if (value is FieldValueExpression)
            {
                // FieldValueExpression text is copied into the SQL verbatim, with no parameter.
                fieldStr.Append(Quote(imdf, true));
                valueStr.Append((value as FieldValueExpression).Expression);
                return null;
            }
            if (value is SqlExpression expr)
            {
                string valueName = RenderSqlExpression(command, expr);
                fieldStr.Append(Quote(imdf));
                valueStr.Append(valueName);
                return null;
            }
            else if (value is iMetaDataField)
            {
                fieldStr.Append(Quote(imdf, true));
                valueStr.Append(Quote((iMetaDataField)value, true));
                return null;
            }
            else if (value is ConditionValueFieldReference)
            {
                fieldStr.Append(Quote(imdf, true));
                valueStr.Append(Quote(((ConditionValueFieldReference)value).Field, true));
                return null;
            }
            else if ((value == null) || (value == DBNull.Value))
            {
                // Both null and DBNull become the literal null, so no parameter is added for them.
                fieldStr.Append(Quote(imdf, true));
                valueStr.Append("null");
                return null;
            }
            else
            {
                // Only this branch binds a parameter; its name is the placeholder written into the
                // VALUES list.
                string name = AddParameter(command, imdf, value);
                fieldStr.Append(Quote(imdf, true));
                valueStr.Append(name);

                return name;
            }
        }

    }
}
