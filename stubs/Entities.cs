// Stand-in for the ORM core: field values of an entity and the query model.
using System;
using System.Collections.Generic;
using QuaraNo.Common.Convert;
using QuaraNo.Orm.Clauses;
using QuaraNo.Orm.Clauses.Conditions;
using QuaraNo.Orm.Meta;

namespace QuaraNo.Orm.Entities
{
	public class FieldValue
	{
		private object _value;

		public FieldValue(iMetaDataField metaData)
		{
			MetaData = metaData;
		}

		public iMetaDataField MetaData { get; }

		/// <summary>True once Value has been set; the update writes only dirty values.</summary>
		public bool IsDirty { get; set; }

		public object Value
		{
			get { return _value; }
			set
			{
				_value = value;
				IsDirty = true;
			}
		}

		public bool isNull => _value == null || _value == DBNull.Value;

		/// <summary>Sets Value converted to the field's type.</summary>
		public void SetValueAsType(object value)
		{
			Value = ConvertValue.To(value, MetaData.FieldType);
		}
	}

	public class FieldValueCollection : List<FieldValue>
	{
		/// <summary>The value of the field, or null where the collection has none.</summary>
		public FieldValue this[iMetaDataField field] => Find(v => v.MetaData == field);
	}

	/// <summary>A value written as raw SQL.</summary>
	public class FieldValueExpression
	{
		public FieldValueExpression(string expression)
		{
			Expression = expression;
		}

		public string Expression { get; }
	}

	/// <summary>An entity's field used as a value.</summary>
	public class iEntityField
	{
		public iEntityField(iMetaDataField field)
		{
			Field = field;
		}

		public iMetaDataField Field { get; }
	}
}

namespace QuaraNo.Orm.Entities.Queries
{
	public class Query
	{
		public iMetaDataTable Table { get; set; }
		/// <summary>Null or empty selects every field of Table.</summary>
		public MetaDataFieldCollection Fields { get; set; }
		public JoinCollection Joins { get; set; }
		public ConditionCollection Conditions { get; set; } = new ConditionCollection();
		public GroupBy GroupBy { get; set; }
		public ConditionCollection Having { get; set; } = new ConditionCollection();
		public OrderByCollection OrderBy { get; set; }
		public Limit Limit { get; set; }
		public QueryOptions QueryOptions { get; set; }
	}

	public class QueryOptions
	{
		/// <summary>Select columns under their field names rather than _fld1, _fld2, ...</summary>
		public bool SQLDontUseUniqueAlias { get; set; }
	}
}
