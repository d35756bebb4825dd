/*
 * Renders a MySQL SELECT from a Query and records which output alias belongs to which metadata
 * field. RenderQuery builds the select list through ParseSelectedFields. It then appends FROM
 * (honouring an aliased table), joins, WHERE, GROUP BY, HAVING, ORDER BY and LIMIT, each only when
 * its parser returns text. The alias map is stored in _SelectedFields by RenderQuery, so
 * SelectedFields, FieldAliasing and FieldList need a render to have run first. Every parser
 * receives the same command, so parameters collect on it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using MySqlConnector;
using QuaraNo.Orm.Entities;

namespace QuaraNo.Orm.MySql
{
    public class MySqlSelectCommand : MySqlCommandBase, DataAccessSelect
    {
        /// <summary>
        /// Alias-to-field map set by each RenderQuery call; it is replaced, not merged, on every
        /// render.
        /// </summary>
        private Dictionary<String, iMetaDataField> _SelectedFields;

        public MySqlSelectCommand(MySqlProvider provider, Query query)
        {
            Query = query;
            _provider = provider;
        }
        
        public Dictionary<string, iMetaDataField> SelectedFields
        {
            // Returns a copy, so callers cannot change the stored map.
            get { return new Dictionary<string, iMetaDataField>(_SelectedFields); }
        }

        /// <summary>
        /// Inverted view, mapping each selected field to the alias it was exported under.
        /// </summary>
        public Dictionary<iMetaDataField, string> FieldAliasing
        {
            get 
            {
                Dictionary<iMetaDataField, string> Result = new Dictionary<iMetaDataField, string>();
                foreach (KeyValuePair<string, iMetaDataField> item in _SelectedFields)
                {
                    Result.Add(item.Value, item.Key);
                }
                return Result;
            }
        }

        /// <summary>
        /// The selected fields, collected by reading the map key by key.
        /// </summary>
        public List<iMetaDataField> FieldList
        {
            get
            {
                List<iMetaDataField> Result = new List<iMetaDataField>();
                foreach (String key in _SelectedFields.Keys)
                {
                    Result.Add(_SelectedFields[key]);
                }
                return Result;
            }
        }

        /// <summary>
        /// Only the text is taken from RenderQuery; the parameters were already added during
        /// rendering, because the same command was passed in.
        /// </summary>
        public override MySqlCommand BuildCommand()
        {
            MySqlCommand command = _provider.CreateCommand(Query);
            command.CommandText = RenderQuery(command).CommandText;
            return command;
        }

        /// <summary>
        /// Returns the text together with the alias map, so a caller can render into its own
        /// command and still map the result columns.
        /// </summary>
        public (string CommandText, Dictionary<string, iMetaDataField> SelectedFields) RenderQuery(MySqlCommand command)
        {
            var Sql = new StringBuilder();
            Sql.Append("SELECT ");
            // The select list is rendered first and replaces _SelectedFields before the other
            // clauses are added.
            _SelectedFields = ParseSelectedFields(command, Sql, Query);
            string s;

            /*
             * This is intended to be able to assign an alias to a table so that it can be used in a child query.
             */
            if (Query.Table is MetaDataAliasTable aliasTable)
            {
                // For an alias table, the real table is quoted and the alias name is appended
                // unquoted, so the rest of the query can refer to the alias.
                Sql.Append(" FROM ").Append(Quote(aliasTable.AliasedTable)).Append(" ").Append(aliasTable.Name).Append(" ");
            }
            else
            {
                Sql.Append(" FROM ").Append(Quote(Query.Table));
            }
            // Joins are parsed against Query.Table, which is the alias table when one is used.
            if ((Query.Joins != null) && (Query.Joins.Count > 0))
            {
                Sql.Append(" ").Append(ParseJoin(command, Query.Table, Query.Joins));
            }

            // Clauses follow SQL order: WHERE, GROUP BY, HAVING, ORDER BY, LIMIT. Each keyword is
            // written only when its parser returns non-empty text.
            s = ParseConditions(command, Query.Conditions);
            if (!String.IsNullOrEmpty(s)) Sql.Append(" WHERE ").Append(s);

            s = ParseGroupBy(command, Query.GroupBy);
            if (!String.IsNullOrEmpty(s)) Sql.Append(" GROUP BY ").Append(s);

            // HAVING reuses the condition parser, so conditions on aggregates render the same way
            // as WHERE conditions.
            s = ParseConditions(command, Query.Having);
            if (!String.IsNullOrEmpty(s)) Sql.Append(" HAVING ").Append(s);

            s = ParseOrderBy(command, Query.OrderBy);
            if (!String.IsNullOrEmpty(s)) Sql.Append(" ORDER BY ").Append(s);

            s = ParseLimit(command, Query.Limit);
            if (!String.IsNullOrEmpty(s)) Sql.Append(" LIMIT ").Append(s);

            return (Sql.ToString(), _SelectedFields);
        }

        #region private

        /// <summary>
        /// Convert the selected fields into valid SQL for selecting metadata from tables
        /// </summary>
        /// <param name="command">The SQL command to add parameters to, usually MySqlCommmand</param>
        /// <param name="sql">The StringBuilder to put the resulting SQL into</param>
        /// <param name="query">The query to parse</param>
        /// <returns>A dictionary relating the alias to the field</returns>
        private Dictionary<string, iMetaDataField> ParseSelectedFields(MySqlCommand command, StringBuilder sql, Query query)
        {
            // Counts output columns; it drives both comma placement and the positional aliases.
            int fieldCount = 0;
            string alias;
            // Positional aliases such as _fld1 and _fld2 are the default; only an explicit
            // SQLDontUseUniqueAlias option switches to field names.
            bool useUniqueAlias = (query.QueryOptions is null) || (!query.QueryOptions.SQLDontUseUniqueAlias);
            var aliasMap = new Dictionary<string, iMetaDataField>();

            MetaDataFieldCollection selectedFields = query.Fields;
            // A missing or empty field list selects every field of the table.
            if ((selectedFields is null) || (selectedFields.Count == 0)) selectedFields = new MetaDataFieldCollection(query.Table);

            // Distinct drops repeated fields so the same alias is not added twice; fieldCount still
            // counts positions, so aliases follow column order, e.g. the third column is _fld3.
            foreach (iMetaDataField field in selectedFields.ToList().Distinct())
            {
                // separate the columns with a comma
                if (fieldCount++ > 0) sql.Append(", ");

                // FIELD:FieldDB.COALESCE("a,b")
                if (field is MetaDataCoalesceField coalesceField)
                {
                    // An empty coalesce field is refused with an exception, because COALESCE needs
                    // at least one argument.
                    if (coalesceField.Fields.IsEmpty()) throw new Exception("No fields available for coalesce field reference");

                    int columnCount = 0;
                    sql.Append("COALESCE(");
                    foreach (var f in coalesceField.Fields)
                    {
                        // Example: with fields a and b this emits COALESCE(a,b), each name quoted,
                        // then AS and the coalesce field's own name.
                        sql.Append((columnCount++ > 0) ? "," : string.Empty).Append(Quote(f));
                    }
                    sql.Append(")");
                    sql.Append(" AS ").Append(Quote(coalesceField.Name));  // Export result as Alias
                    // Coalesce, condition-alias and alias fields always use their own name,
                    // whatever useUniqueAlias says.
                    aliasMap.Add(coalesceField.Name, field);
                }

                // FIELD:[{select count(*) from table t}].c
                else if (field is MetaDataExpression expression)
                {
                    // Wrap select statements in parentheses
                    bool selectStatement = (expression.ValueExpression.StartsWith("select", StringComparison.OrdinalIgnoreCase));
                    // Only text that starts with select, in any letter case, is wrapped in
                    // parentheses so it acts as a scalar subquery; other expressions are copied as
                    // they are.
                    if (selectStatement) sql.Append("(");
                    {
                        sql.Append(expression.ValueExpression);
                    }
                    if (selectStatement) sql.Append(")");
                    // A named expression keeps its name; an unnamed one gets the positional alias,
                    // for example _fld4 as the fourth column, whatever useUniqueAlias says.
                    if ((string.IsNullOrEmpty(alias = expression.Name))
                        && ((alias = UniqueAlias(fieldCount)) is null)) continue;

                    sql.Append(" AS ").Append(Quote(alias));
                    aliasMap.Add(alias, field);
                }

                // FIELD:FieldDB.COND(FieldDB.B==3 && FieldDB.C=="DEF")
                else if (field is MetaDataFieldConditionAlias conditionAlias)
                {
                    // The condition is rendered inline as a column, so its truth value per row
                    // appears under the alias name; parameters it needs go onto command.
                    sql.Append("(").Append(ParseInlineCondition(command, conditionAlias.Condition)).Append(")")
                        .Append(" as ").Append(Quote(conditionAlias.Name));  // Export result as alias
                    aliasMap.Add(conditionAlias.Name, field);
                }

                // FIELD: field with conversion (IS NULL, IS NOT NULL, DATE)
                else if (field is MetaDataFieldWithConversion conversion)
                {
                    // With unique aliases the alias is positional; otherwise it is the plain field
                    // name, and in both cases it is appended unquoted.
                    alias = (useUniqueAlias) ? UniqueAlias(fieldCount) : field.Name;

                    switch (conversion.Conversion)
                    {
                        case FieldConversion.IsNull:
                            // Example: as the second column with default options this yields
                            // (quoted field IS NULL) as _fld2.
                            sql.AppendFormat("({0} IS NULL)", Quote(field, true)).Append(" as ").Append(alias);  // Export result as alias
                            aliasMap.Add(alias, field);
                            break;

                        case FieldConversion.IsNotNull:
                            sql.AppendFormat("({0} IS NOT NULL)", Quote(field, true)).Append(" as ").Append(alias);  // Export result as alias
                            aliasMap.Add(alias, field);
                            break;

                        case FieldConversion.Date:
                            // DATE() drops the time part, so the column carries only the date of
                            // the field.
                            sql.AppendFormat("DATE({0})", Quote(field, true)).Append(" as ").Append(alias);  // Export result as alias
                            aliasMap.Add(alias, field);
                            break;

                        default:
                            throw new NotImplementedException();
                    }
                }

                // FIELD: field with aggregation (COUNT, SUM, MAX, ...)
                else if (field is MetaDataFieldWithAggregation aggregation)
                {
                    // Same alias rule as conversions: positional by default, otherwise the field
                    // name.
                    alias = (useUniqueAlias) ? UniqueAlias(fieldCount) : field.Name;

                    switch (aggregation.Aggregation)
                    {
                        case FieldAggregation.GroupConcat:
                            // GROUP_CONCAT removes repeated values and joins the rest with
                            // GroupConcatSeparator, which is placed inside single quotes as is.
                            sql.AppendFormat("GROUP_CONCAT(distinct {0} separator '{1}')", Quote(field, true), GroupConcatSeparator).Append(" as ").Append(alias);  // Export result as alias
                            aliasMap.Add(alias, field);
                            break;

                        case FieldAggregation.SumDistinct:
                            sql.AppendFormat("COUNT(DISTINCT({0}))", Quote(field, true)).Append(" as ").Append(alias);  // Export result as alias
                            aliasMap.Add(alias, field);
                            break;

                        case FieldAggregation.DistinctTop1:
                            sql.AppendFormat("DISTINCT({0})", Quote(field, true)).Append(" as ").Append(alias);  // Export result as alias
                            aliasMap.Add(alias, field);
                            break;

                        case FieldAggregation.Count:
                            sql.AppendFormat("COUNT({0})", Quote(field, true)).Append(" as ").Append(alias);  // Export result as alias
                            aliasMap.Add(alias, field);
                            break;

                        case FieldAggregation.Sum:
                            if (aggregation.Condition is not null)
                            {
                                // With a condition, SUM adds up the condition's value per row;
                                // since MySQL evaluates a true comparison to 1, this counts the
                                // rows where it holds.
                                sql.AppendFormat("SUM({0})", ParseCondition(command, aggregation.Condition)).Append(" as ").Append(alias);  // Export result as alias
                                aliasMap.Add(alias, field);
                            }
                            else
                            {
                                sql.AppendFormat("SUM({0})", Quote(field, true)).Append(" as ").Append(alias);  // Export result as alias
                                aliasMap.Add(alias, field);
                            }
                            break;

                        case FieldAggregation.Year:
                            sql.AppendFormat("YEAR({0})", Quote(field, true)).Append(" as ").Append(alias);  // Export result as alias
                            aliasMap.Add(alias, field);
                            break;

                        case FieldAggregation.Max:
                            sql.AppendFormat("MAX({0})", Quote(field, true)).Append(" as ").Append(alias);  // Export result as alias
                            aliasMap.Add(alias, field);
                            break;

                        case FieldAggregation.Min:
                            sql.AppendFormat("MIN({0})", Quote(field, true)).Append(" as ").Append(alias);  // Export result as alias
                            aliasMap.Add(alias, field);
                            break;

                        default:
                            throw new NotImplementedException();
                    }
                }

                // FIELD:SqlExpression(e=>e.table.field="name");
                else if (field is SqlExpression sqlExpression)
                {
                    // A SqlExpression uses its own Name only when unique aliases are off; any
                    // parameters it renders go onto command.
                    string valueName = (useUniqueAlias) ? UniqueAlias(fieldCount) : sqlExpression.Name;
                    sql.Append(RenderSqlExpression(command, sqlExpression));
                    sql.Append(" as ").Append(valueName);
                    aliasMap.Add(valueName, field);
                }

                // FIELD: alias of another field
                else if (field is iMetaDataAliasField aliasField)
                {
                    // The aliased field's StrongName is written as given, not quoted, and exported
                    // under the alias field's quoted name.
                    sql.Append(aliasField.AliasedField.StrongName).Append(" as ").Append(Quote(aliasField.Name));
                    aliasMap.Add(aliasField.Name, field);
                }

                // FIELD:field
                else if (field is not null)
                {
                    // Example: the third column with default options gives the quoted field, then
                    // as _fld3.
                    if (useUniqueAlias)
                    {
                        alias = UniqueAlias(fieldCount);
                    }
                    else
                    {
                        alias = field.Name;
                    }
                    sql.Append(Quote(field, true)).Append(" as ").Append(alias);
                    aliasMap.Add(alias, field);
                }
            }

            // Keys are the aliases exactly as written into the SQL, so result columns can be
            // matched back to their fields.
            return aliasMap;
        }

        /// <summary>
        /// Positional alias, e.g. counter 2 gives "_fld2"; fieldCount has already been incremented, so
        /// numbering starts at _fld1.
        /// </summary>
        private string UniqueAlias(int counter)
        {
            return String.Format("_fld{0}", counter);
        }

        // <summary>
        // Conversion of conditions for processing inline in SQL
        // FIELD:FieldDB.COND(FieldDB.B==3 && FieldDB.C=="DEF")
        // </summary>
        private string ParseInlineCondition(MySqlCommand cm, ICondition condition)
        {
            // A ConditionMatch goes to ParseMatchCondition with its last argument true; any other
            // condition is wrapped in a one-item ConditionCollection so that ParseConditions
            // renders it.
            if (condition is ConditionMatch match)
            {
                return ParseMatchCondition(cm, match, true);
            }
            return ParseConditions(cm, new ConditionCollection(condition));

        }

        #endregion
    }
}
