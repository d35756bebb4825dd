// Stand-in for the ORM core: the conditions of WHERE, HAVING and ON.
using System.Collections.Generic;
using QuaraNo.Orm.Meta;

namespace QuaraNo.Orm.Clauses.Conditions
{
	public enum ConditionType
	{
		Equal,
		NotEqual,
		Greater,
		GreaterOrEqual,
		Less,
		LessOrEqual,
		Like,
		In,
		NotIn,
		Null,
		NotNull,
		HasNullValue,
		NotNullValue,
		RegExp,
		NotRegExp
	}

	public enum WhereCondition
	{
		AND,
		OR
	}

	public interface ICondition
	{
		/// <summary>How the condition joins the one before it.</summary>
		WhereCondition Where { get; }
		iMetaDataField MetaDataField { get; }
		ConditionType ConditionType { get; }
		object Value { get; }
		bool ConditionNeedsAdditionalValue(ConditionType conditionType);
	}

	/// <summary>Compares a field with Value: a value, a list, a field reference or an expression.</summary>
	public record Condition(iMetaDataField MetaDataField, ConditionType ConditionType, object Value = null) : ICondition
	{
		public WhereCondition Where { get; init; }
		/// <summary>Format of the field, given "table.field" as {0}.</summary>
		public string FieldFormat { get; init; }
		/// <summary>Format of the value, given its parameter as {0}.</summary>
		public string ValueFormat { get; init; }

		public bool ConditionNeedsAdditionalValue(ConditionType conditionType)
		{
			return conditionType is not (ConditionType.Null or ConditionType.NotNull or ConditionType.HasNullValue or ConditionType.NotNullValue);
		}
	}

	/// <summary>Conditions rendered as one group, each joined by its own Where.</summary>
	public class ConditionCollection : List<ICondition>, ICondition
	{
		public ConditionCollection(params ICondition[] conditions) : base(conditions)
		{
		}

		public WhereCondition Where { get; set; }
		public iMetaDataField MetaDataField => null;
		public ConditionType ConditionType => ConditionType.Equal;
		public object Value => null;

		public bool ConditionNeedsAdditionalValue(ConditionType conditionType)
		{
			return false;
		}
	}

	/// <summary>A condition on raw SQL: Field is written as it is.</summary>
	public record ConditionExpression(string Field, ConditionType ConditionType, object Value = null) : Condition(null, ConditionType, Value);

	/// <summary>A full-text MATCH on the index; ModeDescription is "Boolean" or "Natural".</summary>
	public record ConditionMatch(MetaDataIndex MetaDataIndex, string ModeDescription, object Value) : Condition(null, ConditionType.Equal, Value);

	/// <summary>Compares two fields.</summary>
	public record ConditionFieldEqual(iMetaDataField MetaDataField, ConditionType ConditionType, iMetaDataField MetaDataFieldEqual) : Condition(MetaDataField, ConditionType);

	/// <summary>A value that is another field.</summary>
	public class ConditionValueFieldReference
	{
		public ConditionValueFieldReference(iMetaDataField field)
		{
			Field = field;
		}

		public iMetaDataField Field { get; }
	}

	/// <summary>A value written as raw SQL.</summary>
	public class ConditionValueExpression
	{
		public ConditionValueExpression(string valueExpression)
		{
			ValueExpression = valueExpression;
		}

		public string ValueExpression { get; }
	}
}
