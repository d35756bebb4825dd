// Stand-in for the ORM core: joins, grouping, ordering, limit and SQL expressions of a query.
using System;
using System.Collections.Generic;
using QuaraNo.Orm.Clauses.Conditions;
using QuaraNo.Orm.Entities.Queries;
using QuaraNo.Orm.Meta;

namespace QuaraNo.Orm.Clauses
{
	public enum JoinType
	{
		Inner,
		Outer,
		Right
	}

	/// <summary>The comparison between the two columns of a Join.</summary>
	public enum JoinCondition
	{
		Equal,
		NotEqual,
		Greater,
		GreaterOrEqual,
		Less,
		LessOrEqual
	}

	public abstract class JoinBase
	{
		public JoinType Type { get; set; }
	}

	public class JoinCollection : List<JoinBase>
	{
	}

	/// <summary>Joins the table of one column to the query on a comparison of the two columns.</summary>
	public class Join : JoinBase
	{
		public Join(iMetaDataField column1, iMetaDataField column2, JoinCondition joinCondition = JoinCondition.Equal)
		{
			Column1 = column1;
			Column2 = column2;
			JoinCondition = joinCondition;
		}

		public iMetaDataField Column1 { get; }
		public iMetaDataField Column2 { get; }
		public JoinCondition JoinCondition { get; }
		/// <summary>Further conditions of the join, joined by their Where.</summary>
		public ConditionCollection ConditionCollection { get; set; }
	}

	/// <summary>Joins a subquery where its JoinField equals the outer SubQueryField.</summary>
	public class QueryJoin : JoinBase
	{
		public Query Query { get; set; }
		public string TableAlias { get; set; }
		public iMetaDataField JoinField { get; set; }
		public iMetaDataField SubQueryField { get; set; }
	}

	public interface IQueryConditionJoin
	{
		iMetaDataTable Table { get; }
		ICondition Condition { get; }
	}

	/// <summary>Joins a table on a condition.</summary>
	public class QueryConditionJoin : JoinBase, IQueryConditionJoin
	{
		public QueryConditionJoin(iMetaDataTable table, ICondition condition)
		{
			Table = table;
			Condition = condition;
		}

		public iMetaDataTable Table { get; }
		public ICondition Condition { get; }
	}

	public class GroupBy : List<GroupBy.Grouping>
	{
		public bool UseStrongFieldNames { get; set; }

		/// <summary>Groups by the field, or by COALESCE of the clauses where there are any.</summary>
		public class Grouping
		{
			public iMetaDataField field;
			public IEnumerable<object> clauses;
		}
	}

	public enum OrderByDirection
	{
		Asc,
		Desc
	}

	/// <summary>Holds StoreOrderBy items and LiteralExpressions.</summary>
	public class OrderByCollection : List<object>
	{
		public bool UseStrongFieldNames { get; set; }

		/// <summary>Orders by the field, or by COALESCE of the clauses where there are any.</summary>
		public class StoreOrderBy
		{
			public iMetaDataField field;
			public IEnumerable<object> clauses;
			public OrderByDirection direction;
		}
	}

	public class Limit
	{
		public int StartRow { get; set; }
		public int MaxRows { get; set; }
	}

	/// <summary>SQL text written as it is.</summary>
	public class LiteralExpression
	{
		public LiteralExpression(string value)
		{
			Value = value;
		}

		public string Value { get; }

		public override string ToString()
		{
			return Value;
		}
	}

	/// <summary>A computed field: its items render one after the other.</summary>
	public class SqlExpression : MetaDataField
	{
		public SqlExpression(string name, params SqlExpressionItem[] items) : base(null, name, typeof(object))
		{
			Items = items;
		}

		public SqlExpressionItem[] Items { get; }

		public abstract class SqlExpressionItem
		{
			protected SqlExpressionItem(object[] values)
			{
				Values = values;
			}

			/// <summary>Fields, entity fields or values; values are bound as parameters.</summary>
			public object[] Values { get; }
		}

		public class SqlExpressionIfNull : SqlExpressionItem
		{
			public SqlExpressionIfNull(params object[] values) : base(values)
			{
			}
		}

		public class SqlExpressionConcat : SqlExpressionItem
		{
			public SqlExpressionConcat(params object[] values) : base(values)
			{
			}
		}

		public class SqlExpressionAddValue : SqlExpressionItem
		{
			public SqlExpressionAddValue(object value) : base(new[] { value })
			{
			}
		}

		public class SqlExpressionNow : SqlExpressionItem
		{
			public SqlExpressionNow() : base(Array.Empty<object>())
			{
			}
		}
	}
}
