/*
 * Abstract MySQL command base that turns ORM query parts (joins, conditions, limits, grouping,
 * ordering and small SQL expressions) into SQL text fragments, while every bound value is added as
 * a parameter to the MySqlCommand that is passed along. Each Parse/Render method returns a string
 * or builder fragment for a caller to place into a full statement. The same command is threaded
 * through every call, so placeholder names come from its running parameter count (@par0, @par1, …)
 * and stay distinct, even for subqueries rendered through MySqlSelectCommand. Conditions recurse
 * through ParseConditions, which dispatches each item by its exact runtime type and joins the
 * non-empty fragments with that item's AND/OR. The only state kept on the instance is the
 * provider, the query and a counter that names unaliased subqueries.
 */
using MySqlConnector;
using System;
using System.Collections.Generic;
using System.Text;
using QuaraNo.Common;
using QuaraNo.Orm.Abstraction;
using QuaraNo.Orm.Clauses;
using QuaraNo.Orm.Entities;
using QuaraNo.Orm.Entities.Queries;
using QuaraNo.Orm.Exceptions;
using QuaraNo.Orm.Meta;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using QuaraNo.Common.Collections;
using QuaraNo.Common.Extensions;
using QuaraNo.Orm.Clauses.Conditions;
using QuaraNo.Orm.Entities.Aggregates;

namespace QuaraNo.Orm.MySql
{
	public abstract class MySqlCommandBase:ProviderCommandBase
	{
		/// <summary>
		/// Handed to MySqlSelectCommand when a join needs a subquery, so the nested command renders
		/// with the same provider.
		/// </summary>
		protected MySqlProvider _provider { get; set; }

		public Query Query { get; set; }

		/// <summary>
		/// By default this method throws; it returns a command only where a derived type overrides
		/// it.
		/// </summary>
		public virtual MySqlCommand BuildCommand()
		{
			throw new NotImplementedException();
		}

		public virtual string Quote(string tableName, iMetaDataField field)
		{
			return Quote(tableName,field.Name);
		}

		/// <summary>
		/// Both parts are wrapped in backticks, for example ("orders", "id") gives `orders`.`id`.
		/// </summary>
		public virtual string Quote(string tableName, string fieldName)
		{
				return string.Format("`{0}`.`{1}`", tableName, fieldName);
		}

		/// <summary>
		/// A table with a database gives `db`.`table`. Note that the format arguments are in
		/// reverse order: {1} is the database and {0} the name.
		/// </summary>
		public virtual string Quote(iMetaDataTable table)
		{
			//if the table name includes a database name, return that as well
			if (!string.IsNullOrEmpty(table.Database))
			{
				return string.Format("`{1}`.`{0}`", table.Name, table.Database);
			}
			else
			{
			return string.Format("`{0}`", table.Name);
			}
		}

		public virtual string Quote(iMetaDataField field)
		{
			return string.Format("`{0}`", field.Name);
		}

		/// <summary>
		/// An alias field is rendered bare, because an alias is not qualified by a table. A field
		/// with a parent table is qualified as `parent`.`name`, and any other field gets only its
		/// own name.
		/// </summary>
		public virtual string Quote(iMetaDataField field, bool strongname)
		{
			if (field is iMetaDataAliasField)
			{
				return string.Format("`{0}`" ,field.Name);
			}
			else if (field.Parent != null)
			{
				return string.Format("`{0}`.`{1}`",field.Parent.Name,field.Name);
			}
			else
			{
				return string.Format("`{0}`", field.Name);
			}
		}

		public virtual string Quote(string fieldname)
		{
			return string.Format("`{0}`",fieldname);
		}

		/// <summary>
		/// Numbers subqueries that have no alias of their own. It is incremented before use, so the
		/// first one is "alias1" and the next "alias2". The count lasts for the lifetime of this
		/// instance.
		/// </summary>
		protected int aliasCounter = 0;

		public const string GroupConcatSeparator = ",";

		/// <summary>
		/// Renders a subquery join as "(subquery) alias ON alias.key=outer.field". The subquery is
		/// rendered into the same command, so its parameters are added to that command's list.
		/// </summary>
		protected virtual void RenderQueryJoin(MySqlCommand command, StringBuilder sql, QueryJoin queryJoin)
		{
			var subQueryInfo = new MySqlSelectCommand(_provider, queryJoin.Query).RenderQuery(command);
			string subQueryAlias = queryJoin.TableAlias ?? "alias" + (++aliasCounter);
			// Item2 pairs each output column name (Key) with what it selects (Value). The entry
			// whose Value is the join field supplies the column name to join on inside the
			// subquery alias.
			var subQueryJoinField =
				subQueryInfo.Item2.FirstOrDefault(m => m.Value == queryJoin.JoinField);
			// A missing match yields the default pair, whose Key is null, so the join cannot be
			// rendered and the method throws.
			if (subQueryJoinField.Key == null)
			{
				throw new OrmException("Subquery join field not found");
			}

			// Example: with no TableAlias and a first subquery, this gives "(SELECT …) alias1 ON
			// `alias1`.`key`=`parent`.`field` ".
			sql.Append($"({subQueryInfo.Item1}) {subQueryAlias} ON {Quote(subQueryAlias, subQueryJoinField.Key)}={Quote(queryJoin.SubQueryField, true)} ");
		}

		/// <summary>
		/// Builds the whole join clause that follows the main table. Each item writes its join
		/// keyword and then takes one of three forms: a subquery join, a join with an explicit
		/// condition, or a column-to-column join. The tables list records every table already in
		/// the statement.
		/// </summary>
		protected virtual string ParseJoin(MySqlCommand command, iMetaDataTable Table, JoinCollection JoinColl)
		{
			List<iMetaDataTable> tables = new List<iMetaDataTable>();
			StringBuilder sql = new StringBuilder();

			// The main table is seeded first, so the first column join can tell which of its two
			// sides is already present.
			tables.Add(Table);

			if (JoinColl != null)
			{
				foreach (var item in JoinColl)
				{
					// Items are separated by one space. The first item gets no leading space.
					if (sql.Length > 0) sql.Append(" ");

					switch (item.Type)
					{
						case JoinType.Inner:
							sql.Append("INNER JOIN ");
							break;
						// Outer is emitted as LEFT JOIN. The main table stays on the left and
						// keeps its rows when there is no match.
						case JoinType.Outer:
							sql.Append("LEFT JOIN ");
							break;
						case JoinType.Right:
							sql.Append("RIGHT JOIN ");
							break;
					}

					var queryJoin = item as QueryJoin;
					if (queryJoin != null)
					{
						RenderQueryJoin(command, sql, queryJoin);
						// A subquery join writes its own ON part, so the remaining branches are
						// skipped.
						continue;
					}

					var conditionJoin = item as IQueryConditionJoin;
					if (conditionJoin != null)
					{
						var table = conditionJoin.Table;
						// Added to the list so that later column joins can recognise this table as
						// already present.
						tables.Add(table);
						var aliasTable = table as MetaDataAliasTable;
						if (aliasTable != null)
						{
							// An alias table is emitted as the real table followed by the alias
							// name, for example "`orders` o".
							sql.Append(Quote(aliasTable.AliasedTable)).Append(" ").Append(aliasTable.Name);
						}
						else
						{
							sql.Append(Quote(table));	
						}

						// A single condition is wrapped in a collection so that the same recursive
						// parser renders it. The result is always put in parentheses after ON.
						ConditionCollection cc = conditionJoin.Condition as ConditionCollection ?? new ConditionCollection(conditionJoin.Condition);
						string cond = ParseConditions(command, cc);
						sql.Append(" ON (").Append(cond).Append(")");
						continue;
					}


					var joinItem = item as Join;
					if (joinItem != null)
					{
						// The side already in the list is treated as the existing table, and the
						// other side is the one joined. Each joined table is added to the list,
						// so a chained join can start from a table joined before.
						iMetaDataTable tbl = tables.Contains(joinItem.Column1.Parent) ?
							joinItem.Column2.Parent :
							joinItem.Column1.Parent;
						tables.Add(tbl);

						var aliasTable = tbl as MetaDataAliasTable;
						if (aliasTable != null)
						{
							sql.Append(Quote(aliasTable.AliasedTable)).Append(" ").Append(aliasTable.Name).Append(" ");
						}
						else
						{
							sql.Append(Quote(tbl)).Append(" ");
						}

						// The ON clause puts Column2 on the left and Column1 on the right, with
						// the operator in between taken from the provider's join-condition
						// mapping.
						sql.Append("ON ").Append(Quote(joinItem.Column2, true))
						.Append(MySqlProvider.JoinConditionToString(joinItem.JoinCondition))
						.Append(Quote(joinItem.Column1, true)).Append(" ");

						//has additional conditions?
						if (joinItem.ConditionCollection != null && joinItem.ConditionCollection.Count > 0)
						{
							//append to main join
							var cond = ParseConditions(command, joinItem.ConditionCollection);
							// Extra conditions are attached with the collection's own AND/OR,
							// inside parentheses. An empty rendering adds nothing, so no dangling
							// operator is left behind.
							if (cond.Length > 0)
							sql.Append(joinItem.ConditionCollection.Where == WhereCondition.AND ? " AND " : " OR ").Append("(").Append(cond).Append(")");
						}
					}
				}
			}

			return sql.ToString();
		}

		/// <summary>
		/// Returns the operands for MySQL's LIMIT and leaves the keyword to the caller. StartRow 20
		/// with MaxRows 10 gives "20, 10" (offset, count). MaxRows 10 alone gives "10". When
		/// MaxRows is 0, or the limit is null, the result is empty.
		/// </summary>
		protected virtual string ParseLimit(MySqlCommand command, Limit limit)
		{
			StringBuilder sql = new StringBuilder();

			if (limit != null)
			{
				if (limit.StartRow > 0 && limit.MaxRows > 0)
				{
					sql.Append(limit.StartRow.ToString()).Append(", ").Append(limit.MaxRows.ToString());
				}
				else if (limit.MaxRows > 0)
				{
					sql.Append(limit.MaxRows.ToString());
				}
			}

			return sql.ToString();
		}

		/// <summary>
		/// Word operators carry surrounding spaces and symbol operators do not, so callers can join
		/// the field, operator and value with no spaces of their own. Any type not listed here
		/// throws.
		/// </summary>
		public virtual string ConditionTypeToString(ConditionType condition)
		{
			string cs = "";

			switch (condition)
			{
				case ConditionType.Like:
					cs = " LIKE ";
					break;
				case ConditionType.Equal:
					cs = "=";
					break;
				case ConditionType.NotEqual:
					cs = "!=";
					break;
				case ConditionType.Greater:
					cs = ">";
					break;
				case ConditionType.GreaterOrEqual:
					cs = ">=";
					break;
				case ConditionType.Less:
					cs = "<";
					break;
				case ConditionType.LessOrEqual:
					cs = "<=";
					break;
				case ConditionType.NotIn:
					cs = " NOT IN ";
					break;
				case ConditionType.In:
					cs = " IN ";
					break;
				// HasNullValue shares IS NULL with Null, and NotNullValue shares IS NOT NULL with
				// NotNull. ParseCondition gives these two types their own left-hand side.
				case ConditionType.Null:
				case ConditionType.HasNullValue:
					cs = " IS NULL ";
					break;
				case ConditionType.NotNull:
				case ConditionType.NotNullValue:
					cs = " IS NOT NULL ";
					break;
				case ConditionType.RegExp:
					cs = " REGEXP ";
					break;
				case ConditionType.NotRegExp:
					cs = " NOT REGEXP ";
					break;
				default:
					throw new UnknownConditionTypeException();
			}

			return cs;
		}

		/// <summary>
		/// Each child's fragment is joined with the child's own Where, but only once something has
		/// already been written. For children A(AND), B(OR), C(AND) the result is "A OR B AND C".
		/// The first child's Where is therefore ignored, and children that render empty are
		/// skipped.
		/// </summary>
		protected virtual string ParseConditions(MySqlCommand command, ConditionCollection conditions)
		{
			StringBuilder sCond = new StringBuilder();

			foreach (ICondition item in conditions)
			{
				// The types are compared exactly, not with "is", so a subclass of any listed type
				// falls through to the general ParseCondition branch.
				var itemType = item.GetType();
				string condition;
				if (itemType == typeof(ConditionCollection))
				{
					if ((item as ConditionCollection).Count > 0)
					{
						condition = ParseConditions(command, item as ConditionCollection);
						if (condition.Length > 0)
						{
							if (sCond.Length > 0) sCond.Append(item.Where == WhereCondition.AND ? " AND " : " OR ");
							// A nested collection is put in parentheses to keep its grouping. Note
							// the trailing space after ")".
							sCond.Append("(").Append(condition).Append(") ");
						}
					}
				}
				else if (itemType == typeof(ConditionExpression))
				{
					condition = ParseConditionExpression(command, item as ConditionExpression);
					if (condition.Length > 0)
					{
						if (sCond.Length > 0) sCond.Append(item.Where == WhereCondition.AND ? " AND " : " OR ");
						sCond.Append(condition);
					}
				}
				else if (itemType == typeof(ConditionMatch))
				{
					condition = ParseMatchCondition(command, item as ConditionMatch);
					if (condition.Length > 0)
					{
						if (sCond.Length > 0) sCond.Append(item.Where == WhereCondition.AND ? " AND " : " OR ");
						sCond.Append(condition);
					}
				}
				else if (itemType == typeof(ConditionFieldEqual))
				{
					condition = ParseConditionFieldEqual(command, item as ConditionFieldEqual);
					if (condition.Length > 0)
					{
						if (sCond.Length > 0) sCond.Append(item.Where == WhereCondition.AND ? " AND " : " OR ");
						sCond.Append(condition);
					}
				}
				else
				{
					condition = ParseCondition(command, item);
					if (condition.Length > 0)
					{
						if (sCond.Length > 0) sCond.Append(item.Where == WhereCondition.AND ? " AND " : " OR ");
						sCond.Append(condition);
					}
				}
			}

			return sCond.ToString();
		}

		/// <summary>
		/// Uses the value's runtime type to choose how it is bound. A null value throws
		/// NullReferenceException at GetType.
		/// </summary>
		protected virtual string AddParameter(MySqlCommand command, object Value)
		{
			return AddParameter(command, Value.GetType(), Value);
		}

		protected virtual string AddParameter(MySqlCommand command, FieldValue Value)
		{
			// A FieldValue marked null is bound as DBNull, and the declared field type chooses the
			// conversion.
			return AddParameter(command, Value.MetaData.FieldType, ((Value.isNull) ? DBNull.Value : Value.Value));
		}

		protected virtual string AddParameter(MySqlCommand command, iMetaDataField field, object value)
		{
			// Names come from the current parameter count, so if the command starts empty the
			// first is @par0 and the next @par1. Names stay unique only while every parameter is
			// added in this sequence.
			string name = $"@par{command.Parameters.Count}";
			return AddParameter(command, field.FieldType, name, value);
		}

		protected virtual string AddParameter(MySqlCommand command, Type type, object value)
		{
			string name = $"@par{command.Parameters.Count}";
			return AddParameter(command, type, name, value);
		}

		/// <summary>
		/// Adds one parameter and returns its name for use in the SQL. A FieldValue is first
		/// replaced by its inner value.
		/// </summary>
		protected virtual string AddParameter(MySqlCommand command, Type type, string parameterName, object value)
		{
			FieldValue fieldValue = value as FieldValue;
			if (fieldValue != null)
			{
				value = fieldValue.Value;
			}

			// Enum values are bound by their ToString text (the member name for defined values),
			// whether the declared type is the enum or string.
			if (type.IsEnum && value != null)
			{
				//Force Enums as Strings
				command.Parameters.AddParameterWithFixedValue(parameterName, value.ToString());
			}
			else if (type == typeof(string) && value is Enum)
			{
				//Force Enums as Strings
				command.Parameters.AddParameterWithFixedValue(parameterName, value.ToString());
			}
			else if (type == typeof (Guid) || type == typeof (Guid?))
			{
				// A Guid is bound as its 16-byte ToByteArray form, and a null value is passed on
				// as null.
				command.Parameters.AddParameterWithFixedValue(parameterName, value != null ? ((Guid)value).ToByteArray() : null);
			}
			else
			{
				command.Parameters.AddParameterWithFixedValue(parameterName, value);
			}
			return parameterName;
		}


		protected virtual string ParseCondition(MySqlCommand command, ICondition qi)
		{
			return ParseCondition(command, qi, false);
		}

		/// <summary>
		/// Renders "left operator right" for a single condition. The right side can be another
		/// field, a raw expression, one or more parameters, or nothing at all for operators such as
		/// IS NULL.
		/// </summary>
		protected virtual string ParseCondition(MySqlCommand command, ICondition qi, bool ForceCaseInsensitive)
		{
			StringBuilder sCond = new StringBuilder();

			iMetaDataField mdf = qi.MetaDataField;
			bool additionalValueRequired = qi.ConditionNeedsAdditionalValue(qi.ConditionType);
			// A field reference is compared column to column, for example "`a`.`x`=`b`.`y`", with
			// no parameter.
			if (additionalValueRequired && qi.Value is ConditionValueFieldReference)
			{
				sCond.Append(Quote(mdf, true))
					.Append(ConditionTypeToString(qi.ConditionType))
					.Append(Quote(((ConditionValueFieldReference)qi.Value).Field, true));
			}
			else if (additionalValueRequired && qi.Value is ConditionValueExpression)
			{
				// A value expression is inserted verbatim in parentheses, for example "`t`.`id` IN
				// (SELECT …)".
				sCond.Append(Quote(mdf, true))
					.Append(ConditionTypeToString(qi.ConditionType))
					.Append("(")
					.Append(((ConditionValueExpression)qi.Value).ValueExpression)
					.Append(")");
			}
			else
			{
				if (qi.ConditionType == ConditionType.HasNullValue || qi.ConditionType == ConditionType.NotNullValue)
					//when it is a matter of inversing the meaning of the field
				{
					// Under MySQL's default meaning of || as OR, "(field = 1 || NULL)" is 1 when
					// the field equals 1 and NULL otherwise. So HasNullValue matches rows where
					// the field is not 1, and NotNullValue matches rows where it is.
					sCond.Append("(")
						.Append(Quote(mdf, true))
						.Append(" = 1 || NULL)")
						.Append(ConditionTypeToString(qi.ConditionType));
				}
				else
				{


					if (qi is Condition && ((Condition)qi).FieldFormat != null)
					{
						// FieldFormat gets the unquoted "table.field" as its {0}. For example
						// "LOWER({0})" gives "LOWER(orders.name)".
						sCond
							.Append(string.Format(((Condition)qi).FieldFormat,
								string.Format("{0}.{1}", mdf.Parent.Name, mdf.Name)))
							.Append(ConditionTypeToString(qi.ConditionType));
					}
					else if (mdf is MetaDataFieldWithAggregation)
					{
						// An aggregated field is compared through its aggregate, for example
						// "SUM(`t`.`x`)>". Such a comparison only works where aggregates are
						// allowed, as in HAVING.
						sCond.Append(ConditionFieldAggregation(mdf))
							.Append(ConditionTypeToString(qi.ConditionType));
					}
					else
					{
						sCond.Append(Quote(mdf, true))
							.Append(ConditionTypeToString(qi.ConditionType));
					}
				}

				// Operators that need no value, such as IS NULL, end the fragment here.
				if (additionalValueRequired)
				{
					if (qi.ConditionType == ConditionType.In || qi.ConditionType == ConditionType.NotIn)
					{
						sCond.Append("(");

						int count = 0;

						// An SqlExpression list is rendered inline, and its own parameters are
						// added to the command along the way.
						if (qi.Value is SqlExpression)
						{
							var par = RenderSqlExpression(command, qi.Value as SqlExpression);
							if ((qi is Condition) && ((Condition)qi).ValueFormat != null)
							{
								sCond.Append(string.Format(((Condition)qi).ValueFormat, par));
							}
							else
							{
								sCond.Append(par);
							}
						}
						else if (qi.Value is string == false && qi.Value is System.Collections.IEnumerable)
						{
							bool emptyList = true;

							foreach (object item in (System.Collections.IEnumerable)qi.Value)
							{
								if (count++ > 0) sCond.Append(",");

								var fv = new FieldValue(mdf);
								// Each item is converted to the field's type before binding. For
								// example {1,2,3} renders "IN (@par0,@par1,@par2)" when the
								// command has no parameters yet.
								fv.SetValueAsType(item);

								var par = AddParameter(command, mdf, fv);
								sCond.Append(par);
								emptyList = false;
							}

							// "IN ()" is not valid SQL, so an empty sequence renders as an empty
							// subquery: IN matches no row and NOT IN matches every row.
							if (emptyList) sCond.Append("select null from dual where false"); // to have valid SQL when using IN or NOT IN with empty list
						}
						else
						{
							// A single non-enumerable value is turned into text and broken into
							// segments at ',', and each segment is bound as its own parameter.
							string s = qi.Value.ToString();
							var splitvalue = s.BreakIntoSegments(',');

							foreach (string value in splitvalue)
							{
								if (count++ > 0) sCond.Append(",");

								var fv = new FieldValue(mdf);
								fv.SetValueAsType(value);

								var par = AddParameter(command, mdf, fv);
								sCond.Append(par);
							}
						}

						sCond.Append(")");
					}
					else
					{
						// An expression value is rendered below rather than bound as a parameter.
						var par = (qi.Value is SqlExpression) ? null : AddParameter(command, mdf, qi.Value);
						// ValueFormat gets the parameter name as {0}. For example "LOWER({0})"
						// gives "=LOWER(@par0)".
						if ((qi is Condition) && ((Condition)qi).ValueFormat != null && par != null)
						{
							sCond.Append(string.Format(((Condition)qi).ValueFormat, par));
						}
						else if (qi.Value is SqlExpression)
						{
							par = RenderSqlExpression(command, qi.Value as SqlExpression);
							
							if ((qi is Condition) && ((Condition)qi).ValueFormat != null)
							{
								sCond.Append(string.Format(((Condition)qi).ValueFormat, par));
							}
							else
							{
								sCond.Append(par);
							}
						}
						else
						{
							sCond.Append(par);
						}
					}
				}
			}
			return sCond.ToString();
		}

		/// <summary>
		/// Wraps the quoted column in the aggregate. For example a Max on orders.total gives
		/// "MAX(`orders`.`total`)".
		/// </summary>
		protected virtual string ConditionFieldAggregation(iMetaDataField field)
		{
			MetaDataFieldWithAggregation metaFieldWithAggregation =
				(MetaDataFieldWithAggregation)field;
			var fieldName = field.Name;

			switch (metaFieldWithAggregation.Aggregation)
			{
				case FieldAggregation.Concat:
					return string.Format("GROUP_CONCAT(distinct {0})", Quote(field, true),MySqlCommandBase.GroupConcatSeparator );

				case FieldAggregation.CountDistinct:
					return string.Format("COUNT(DISTINCT({0}))", Quote(field, true));

				case FieldAggregation.Distinct:
					return string.Format("DISTINCT({0})", Quote(field , true));

				case FieldAggregation.Year:
					return string.Format("YEAR({0})", Quote(field, true));

				case FieldAggregation.Count:
					return string.Format("COUNT({0})", Quote(field, true));

				case FieldAggregation.Sum:
					if (metaFieldWithAggregation.Condition != null)
					{
						throw new NotImplementedException();
					}
					return string.Format("SUM({0})", Quote(field, true));

				case FieldAggregation.Max:
					return string.Format("MAX({0})", Quote(field, true));

				case FieldAggregation.Min:
					return string.Format("MIN({0})", Quote(field, true));

				default:
					throw new NotImplementedException();
			}
		}

		/// <summary>
		/// Compares two columns, for example "`a`.`id`=`b`.`a_id`". When the right side is an
		/// SqlExpression it is rendered inline and may add parameters.
		/// </summary>
		protected virtual string ParseConditionFieldEqual(MySqlCommand command, ConditionFieldEqual cfe)
		{
			StringBuilder sCond = new StringBuilder();

			sCond.Append(Quote(cfe.MetaDataField, true))
				.Append(ConditionTypeToString(cfe.ConditionType));

            if (cfe.MetaDataFieldEqual is SqlExpression)
            {
                var exp = RenderSqlExpression(command, cfe.MetaDataFieldEqual as SqlExpression);

				
                sCond.Append(exp);
            }
            else
            {
                sCond.Append(Quote(cfe.MetaDataFieldEqual, true));
            }

			return sCond.ToString();
		}

		protected virtual string ParseMatchCondition(MySqlCommand command, ConditionMatch condition)
		{
			return ParseMatchCondition(command, condition, false);
		}

		protected virtual string ParseMatchCondition(MySqlCommand command, ConditionMatch condition, bool DisableModeOutput)
		{
			string par;
			StringBuilder sql = new StringBuilder();

			foreach (iMetaDataField metaDataField in condition.MetaDataIndex.List)
			{
				if (sql.Length > 0) sql.Append(",");
				sql.Append(metaDataField.StrongName);
			}

			// When the index has no columns the result is empty, and ParseConditions then leaves
			// the condition out.
			if (sql.Length > 0)
			{
				sql.Insert(0, "MATCH (")
				.Append(") AGAINST (");

				// The mode text is converted to an enum. Natural binds the search text unchanged,
				// and every other mode is handled as boolean search.
				var eMode =
					ConvertValue.To<eMySQLConditionMatchMode>(condition.ModeDescription);

				switch (eMode)
				{
					case eMySQLConditionMatchMode.Natural:
						par = AddParameter(command, typeof(string), condition.Value);
						sql.Append(par);
						sql.Append(")");
						break;

					//If Boolean
					default:
						var val = condition.Value.ToString();
						// Boolean mode treats '+' and space as separators. Every non-empty word
						// gets a wildcard on each side and is made required. For example, "red
						// -blue" becomes "+*red* -*blue*", where a leading '-' keeps its sign.
						val = val.Replace("+", " ").Replace(" ", ",");
						string[] vals = val.Split(',');
						val = string.Empty;

						foreach (var s in vals)
						{
							if (s.Length == 0) continue;
							if (val.Length > 0) val = val + " ";
							if (s.StartsWith("-"))
							{
								val = val + "-*" + s.Substring(1) + "*";
							}
							else
							{
								val = val + "+*" + s + "*";
							}
						}

						par = AddParameter(command, typeof(string), val);
						sql.Append(par);

						// DisableModeOutput leaves out the "IN BOOLEAN MODE" suffix. The search
						// text keeps its rewritten operators either way.
						if (!DisableModeOutput) sql.Append(" IN BOOLEAN MODE");
						sql.Append(")");
						break;
				}
			}
			return sql.ToString();
		}

		/// <summary>
		/// Renders a condition whose left side is the Field text, appended as it is and not quoted.
		/// </summary>
		protected virtual string ParseConditionExpression(MySqlCommand command, ConditionExpression ConExpr)
		{
			StringBuilder sCond = new StringBuilder();
			// An expression with no field stands on its own as the whole condition.
			if (ConExpr.Value is ConditionValueExpression && ConExpr.Field == null) 
			{
				sCond.Append(((ConditionValueExpression)(ConExpr.Value)).ValueExpression);
			}
			else if (ConExpr.Value is ConditionValueExpression && ConExpr.ConditionNeedsAdditionalValue(ConExpr.ConditionType))
			{
				sCond.Append(ConExpr.Field)
					.Append(ConditionTypeToString(ConExpr.ConditionType))
					.Append("(" + ((ConditionValueExpression)(ConExpr.Value)).ValueExpression + ")");
			}
			else
			{
				sCond.Append(ConExpr.Field)
					.Append(ConditionTypeToString(ConExpr.ConditionType));

				// Operators that need no value end after the operator. All others bind the value
				// by its runtime type, so a null value would throw at GetType.
				if (ConExpr.ConditionNeedsAdditionalValue(ConExpr.ConditionType))
				{
					string par = AddParameter(command, ConExpr.Value.GetType(), ConExpr.Value);
					sCond.Append(par);
				}
			}
			return sCond.ToString();
		}


		/// <summary>
		/// Drops every dot from the strong name. For example "orders.id" gives "ordersid".
		/// </summary>
		protected virtual string GetStrongAlias(iMetaDataField mdf)
		{
			return mdf.StrongName.Replace(".", "");
		}

		/// <summary>
		/// Concatenates each item's rendering in order. The types are matched exactly, and an item
		/// of any other type adds nothing.
		/// </summary>
		protected virtual string RenderSqlExpression(MySqlCommand command, SqlExpression expressions)
		{
			StringBuilder builder = new StringBuilder();

			foreach (var expression in expressions.Items)
			{
				var type = expression.GetType();

				if (type == typeof(SqlExpression.SqlExpressionIfNull))
				{
					builder.Append(IfNull(command, expression.Values));
				}
				else if (type == typeof(SqlExpression.SqlExpressionConcat))
				{
					builder.Append(Concat(command, expression.Values));
				}
				else if (type == typeof(SqlExpression.SqlExpressionAddValue))
				{
					builder.Append(AddValue(command, expression.Values));
				}
				else if (type == typeof(SqlExpression.SqlExpressionNow))
				{
					builder.Append(Now(command));
				}
			}

			return builder.ToString();
		}


		protected virtual string AddValue(MySqlCommand command, params object[] values)
		{
			if (values.IsEmpty())
			{
				throw new Exception("ADDVALUE requires a parameter");
			}
			// Uses only the first value and emits " + @parN", which is meant to follow an earlier
			// item. For example IfNull then AddValue gives "IFNULL(`t`.`n`, @par0) + @par1".
			return " + " + ExpressionValueAsParameter(command, values.First());
		}

		protected virtual string Now(MySqlCommand command)
		{
			return "NOW()";
		}

		protected virtual string IfNull(MySqlCommand command, params object[] values)
		{
			if (values.IsEmpty())
			{
				throw new Exception("IFNULL requires parameters");
			}

			return "IFNULL(" + CommaSeperatedValues(command, values) + ")";
		}

		protected virtual string Concat(MySqlCommand command, params object[] values)
		{
			if (values.IsEmpty())
			{
				throw new Exception("CONCAT requires parameters");
			}

			return "CONCAT(" + CommaSeperatedValues(command, values) + ")";
		}

		/// <summary>
		/// Renders each value through ExpressionValueAsParameter and joins them with ", ". Fields
		/// become quoted columns and other values become parameters.
		/// </summary>
		protected virtual string CommaSeperatedValues(MySqlCommand command, params object[] values)
		{
			StringBuilder builder = new StringBuilder();

			foreach (var value in values)
			{
				if (builder.Length > 0)
				{
					builder.Append(", ");
				}

				builder.Append(ExpressionValueAsParameter(command, value));
			}
			return builder.ToString();
		}

		protected virtual string ExpressionValueAsParameter(MySqlCommand command, object value)
		{
			// Null and DBNull become the literal NULL, and no parameter is added for them.
			if (value == null || value == DBNull.Value)
			{
				return "NULL";
			}

			var type = value.GetType().NormalizeFieldType();
			switch (Type.GetTypeCode(type))
			{
				// Object values are checked against the field interfaces, so that a field renders
				// as a qualified column reference instead of being bound.
				case TypeCode.Object:
					if (type == typeof(iEntityField))
					{
						return Quote(((iEntityField)value).Field, true);
					}
					else if (type.HasInterface(typeof(iMetaDataField)))
					{
						return Quote((iMetaDataField)value, true);
					}
					else
					{
						// Other objects are bound as their text.
						return AddParameter(command, value.ToString());
					}
				case TypeCode.Empty:
				case TypeCode.Char:
				case TypeCode.String:
					// Strings, characters and every other primitive are bound by value, with the
					// parameter type taken from the runtime type.
					return AddParameter(command, value);
				default:
					return AddParameter(command, value);
			}
		}



		/// <summary>
		/// Appends the aggregate around the field's StrongName, which is not quoted. For example a
		/// Sum on orders.total gives "SUM(orders.total)". Concat names ',' as the explicit
		/// GROUP_CONCAT separator.
		/// </summary>
		public virtual void AppendAggregatorExpression(StringBuilder builder, MetaDataFieldWithAggregation aggregation)
		{
			switch (aggregation.Aggregation)
			{
				case FieldAggregation.Concat:
					builder.AppendFormat("GROUP_CONCAT(distinct {0} separator '{1}')", aggregation.StrongName ,MySqlCommandBase.GroupConcatSeparator);
					break;
				case FieldAggregation.Sum:
					builder.AppendFormat("SUM({0})", aggregation.StrongName);
					break;
				case FieldAggregation.Year:
					builder.AppendFormat("YEAR({0})", aggregation.StrongName);
					break;
				case FieldAggregation.Distinct:
					builder.AppendFormat("DISTINCT({0})", aggregation.StrongName);
					break;
				case FieldAggregation.CountDistinct:
					builder.AppendFormat("COUNT(DISTINCT({0}))", aggregation.StrongName);
					break;
				case FieldAggregation.Count:
					builder.AppendFormat("count({0})", aggregation.StrongName);
					break;
				case FieldAggregation.Max:
					builder.AppendFormat("MAX({0})", aggregation.StrongName);
					break;
				case FieldAggregation.Min:
					builder.AppendFormat("MIN({0})", aggregation.StrongName);
					break;
				default:
					throw new NotImplementedException();
			}
		}

		/// <summary>
		/// Null and NotNull yield a 0/1 test wrapped in parentheses, and Date truncates to the date
		/// part. Any other conversion throws.
		/// </summary>
		public virtual void AppendMetaDataFieldWithConversion(StringBuilder builder, MetaDataFieldWithConversion conversion)
		{
			switch (conversion.Conversion)
			{
				case FieldConversion.Null:
					builder.AppendFormat("({0} IS NULL)", conversion.StrongName);
					break;
				case FieldConversion.NotNull:
					builder.AppendFormat("({0} IS NOT NULL)", conversion.StrongName);
					break;
				case FieldConversion.Date:
					builder.AppendFormat("DATE({0})", conversion.StrongName);
					break;
				default:
					throw new NotImplementedException();
			}
		}

		public virtual StringBuilder ParseCoalesce(MySqlCommand command,
			IEnumerable<object> clauses)
		{
			StringBuilder builder = new StringBuilder();

			foreach (object clause in clauses)
			{
				if (builder.Length > 0)
				{
					builder.Append(", ");
				}

				switch (Type.GetTypeCode(clause.GetType()))
				{
					// The object forms are tried from the most specific to the plain field, and
					// the first match wins. An object that matches none of them is bound as its
					// ToString text.
					case TypeCode.Object:
						var aggregation = clause as MetaDataFieldWithAggregation;
						if (aggregation != null)
						{
							AppendAggregatorExpression(builder, aggregation);
							break;
						}

						var conversion = clause as MetaDataFieldWithConversion;
						if (conversion != null)
						{
							AppendMetaDataFieldWithConversion(builder, conversion);
							break;
						}

						var exp = clause as MetaDataExpression;
						if (exp != null)
						{
							// An expression with a Name is referred to by that name. Otherwise its
							// raw expression text is inserted.
							if (!string.IsNullOrEmpty(exp.Name))
							{
								builder.Append(exp.Name);
							}
							else
							{
								builder.Append(exp.ValueExpression);
							}
							break;
						}

						var literal = clause as LiteralExpression;
						if (literal != null)
						{
							builder.Append(literal.Value);
							break;
						}

						var entityField = clause as iEntityField;
						if (entityField != null)
						{
							builder.Append(Quote(entityField.Field, true));
							break;
						}

						var metaDataField = clause as iMetaDataField;
						if (metaDataField != null)
						{
							builder.Append(Quote(metaDataField, true));
							break;
						}

						builder.Append(AddParameter(command, clause.ToString()));
						break;
					// Empty and DBNull clauses add no argument.
					case TypeCode.Empty:
						break;
					case TypeCode.DBNull:
						break;
					default:
						builder.Append(AddParameter(command, clause));
						break;
				}
			}

			// The function name is inserted at the front after the loop, so the separator logic
			// only has to deal with the arguments.
			builder.Insert(0, "COALESCE(");
			builder.Append(")");

			return builder;
		}

		/// <summary>
		/// Returns the comma-separated GROUP BY list without the keyword, or an empty string when
		/// there is no grouping.
		/// </summary>
		protected virtual string ParseGroupBy(MySqlCommand command, GroupBy groupBy)
		{
			if (groupBy != null && groupBy.Count > 0)
			{
				StringBuilder sql = new StringBuilder();

				foreach (GroupBy.Grouping grouping in groupBy.ToList())
				{
					if (sql.Length > 0)
					{
						sql.Append(", ");
					}

					// When a grouping has coalesce clauses, those clauses take the place of its
					// field.
					if (!grouping.clauses.IsEmpty())
					{

						sql.Append(ParseCoalesce(command, grouping.clauses));
					}
					else
					{
						var metaDataFieldWithAggregation = grouping.field as MetaDataFieldWithAggregation;
						if (metaDataFieldWithAggregation != null)
						{
							// Same aggregate text as AppendAggregatorExpression, built from the
							// unquoted StrongName.
							switch (metaDataFieldWithAggregation.Aggregation)
							{
								case FieldAggregation.Concat:
									sql.AppendFormat("GROUP_CONCAT(distinct {0} separator '{1}')",
										metaDataFieldWithAggregation.StrongName, MySqlCommandBase.GroupConcatSeparator);
									break;
								case FieldAggregation.Sum:
									sql.AppendFormat("SUM({0})", metaDataFieldWithAggregation.StrongName);
									break;
								case FieldAggregation.Year:
									sql.AppendFormat("YEAR({0})", metaDataFieldWithAggregation.StrongName);
									break;
								case FieldAggregation.Distinct:
									sql.AppendFormat("DISTINCT({0})", metaDataFieldWithAggregation.StrongName);
									break;
								case FieldAggregation.CountDistinct:
									sql.AppendFormat("COUNT(DISTINCT({0}))", metaDataFieldWithAggregation.StrongName);
									break;
								case FieldAggregation.Count:
									sql.AppendFormat("count({0})", metaDataFieldWithAggregation.StrongName);
									break;
								case FieldAggregation.Max:
									sql.AppendFormat("MAX({0})", metaDataFieldWithAggregation.StrongName);
									break;
								case FieldAggregation.Min:
									sql.AppendFormat("MIN({0})", metaDataFieldWithAggregation.StrongName);
									break;
								default:
									throw new NotImplementedException();
							}
							// The aggregate is complete at this point, so the conversion,
							// expression and plain-name forms are skipped.
							continue;
						}

						var metaDataFieldWithConversion = grouping.field as MetaDataFieldWithConversion;
						if (metaDataFieldWithConversion != null)
						{
							switch (metaDataFieldWithConversion.Conversion)
							{
								case FieldConversion.Null:
									sql.AppendFormat("({0} IS NULL)", metaDataFieldWithConversion.StrongName);
									break;
								case FieldConversion.NotNull:
									sql.AppendFormat("({0} IS NOT NULL)", metaDataFieldWithConversion.StrongName);
									break;
								case FieldConversion.Date:
									sql.AppendFormat("DATE({0})", metaDataFieldWithConversion.StrongName);
									break;
								default:
									throw new NotImplementedException();
							}
							continue;
						}

						var metaDataExpression = grouping.field as MetaDataExpression;
						if (metaDataExpression != null)
						{
							sql.Append(metaDataExpression.ValueExpression);
						}
						else
						{
							// A plain field is written unquoted, as "table.field" or just "field"
							// according to UseStrongFieldNames.
							sql.Append(groupBy.UseStrongFieldNames ? grouping.field.StrongName : grouping.field.Name);
						}
					}
				}

				return sql.ToString();
			}

			return string.Empty;
		}

		/// <summary>
		/// Returns the comma-separated ORDER BY list without the keyword. Each field-based item
		/// ends with ASC or DESC.
		/// </summary>
		public virtual string ParseOrderBy(MySqlCommand command, OrderByCollection orderBy)
		{
			StringBuilder sql = new StringBuilder();

			if (orderBy != null && orderBy.Count > 0)
			{
				foreach (var item in orderBy)
				{
					if (sql.Length > 0) sql.Append(", ");

					var storeOrderBy = item as OrderByCollection.StoreOrderBy;
					if (storeOrderBy != null)
					{
						if (!storeOrderBy.clauses.IsEmpty())
						{

							sql.Append(ParseCoalesce(command, storeOrderBy.clauses));
						}
						else
						{
							var aggregation = storeOrderBy.field as MetaDataFieldWithAggregation;
							if (aggregation != null)
							{
								AppendAggregatorExpression(sql, aggregation);
							}
							else
							{
								var conversion = storeOrderBy.field as MetaDataFieldWithConversion;
								if (conversion != null)
								{
									AppendMetaDataFieldWithConversion(sql, conversion);
								}
								else
								{
									var metaDataExpression = storeOrderBy.field as MetaDataExpression;
									if (metaDataExpression != null)
									{
										// A named expression is ordered by its name. Otherwise its
										// raw expression text is used.
										if (!string.IsNullOrEmpty(metaDataExpression.Name))
										{
											sql.Append(metaDataExpression.Name);
										}
										else
										{
											sql.Append(metaDataExpression.ValueExpression);	
										}
									}
									else
									{

										iMetaDataField field = storeOrderBy.field;
										if (field != null)
										{
											// UseStrongFieldNames is passed on as the strongname
											// flag of Quote.
											sql.Append(Quote(field, orderBy.UseStrongFieldNames));
										}
										else
										{
											sql.Append(storeOrderBy.field.Name);
										}
									}
								}
							}
						}
						// Only Asc produces ASC. Any other direction value is written as DESC.
						sql.Append(" ").Append(storeOrderBy.direction == OrderByDirection.Asc ? "ASC" : "DESC");
					}
					else if (item is LiteralExpression)
					{
						// A literal item is written through its ToString text with no direction
						// added.
						sql.Append(item.ToString());
					}

				}
			}

			return sql.ToString();
		}
	}
}
