// Stand-in for the ORM core: table and field metadata, and the field kinds a select list takes.
using System;
using System.Collections.Generic;
using QuaraNo.Orm.Clauses.Conditions;

namespace QuaraNo.Orm.Meta
{
	public interface iMetaDataTable : IEnumerable<iMetaDataField>
	{
		string Name { get; }
		string Database { get; }
	}

	public interface iMetaDataField
	{
		string Name { get; }
		iMetaDataTable Parent { get; }
		Type FieldType { get; }
		bool PrimaryKey { get; }
		bool Automatically { get; }
		/// <summary>"table.field", or the bare name for a field without a table.</summary>
		string StrongName { get; }
	}

	/// <summary>A select-list "field AS name".</summary>
	public interface iMetaDataAliasField : iMetaDataField
	{
		iMetaDataField AliasedField { get; }
	}

	public class MetaDataTable : List<iMetaDataField>, iMetaDataTable
	{
		public MetaDataTable(string name, string database = null)
		{
			Name = name;
			Database = database;
		}

		public string Name { get; }
		public string Database { get; }

		public MetaDataField Add(string name, Type fieldType, bool primaryKey = false, bool automatically = false)
		{
			var field = new MetaDataField(this, name, fieldType, primaryKey, automatically);
			Add(field);
			return field;
		}
	}

	/// <summary>The fields of the aliased table under another name, each with the alias as Parent.</summary>
	public class MetaDataAliasTable : MetaDataTable
	{
		public MetaDataAliasTable(string alias, iMetaDataTable table) : base(alias)
		{
			AliasedTable = table;
			foreach (var field in table)
			{
				Add(field.Name, field.FieldType, field.PrimaryKey, field.Automatically);
			}
		}

		public iMetaDataTable AliasedTable { get; }
	}

	/// <summary>A table's column; also the base of the other field kinds.</summary>
	public class MetaDataField : iMetaDataField
	{
		public MetaDataField(iMetaDataTable parent, string name, Type fieldType, bool primaryKey = false, bool automatically = false)
		{
			Parent = parent;
			Name = name;
			FieldType = fieldType;
			PrimaryKey = primaryKey;
			Automatically = automatically;
		}

		public string Name { get; }
		public iMetaDataTable Parent { get; }
		public Type FieldType { get; }
		public bool PrimaryKey { get; }
		public bool Automatically { get; }
		public string StrongName => Parent == null ? Name : Parent.Name + "." + Name;
	}

	public class MetaDataAliasField : MetaDataField, iMetaDataAliasField
	{
		public MetaDataAliasField(string name, iMetaDataField aliasedField) : base(null, name, aliasedField.FieldType)
		{
			AliasedField = aliasedField;
		}

		public iMetaDataField AliasedField { get; }
	}

	public class MetaDataFieldCollection : List<iMetaDataField>
	{
		public MetaDataFieldCollection()
		{
		}

		/// <summary>All fields of the table.</summary>
		public MetaDataFieldCollection(iMetaDataTable table) : base(table)
		{
		}
	}

	/// <summary>A raw SQL expression, such as a sub-select, selected under Name.</summary>
	public class MetaDataExpression : MetaDataField
	{
		public MetaDataExpression(string name, string valueExpression) : base(null, name, typeof(object))
		{
			ValueExpression = valueExpression;
		}

		public string ValueExpression { get; }
	}

	/// <summary>COALESCE of the fields, selected under Name.</summary>
	public class MetaDataCoalesceField : MetaDataField
	{
		public MetaDataCoalesceField(string name, params iMetaDataField[] fields) : base(null, name, typeof(object))
		{
			Fields = fields;
		}

		public iMetaDataField[] Fields { get; }
	}

	/// <summary>The value of a condition, selected under Name.</summary>
	public class MetaDataFieldConditionAlias : MetaDataField
	{
		public MetaDataFieldConditionAlias(string name, ICondition condition) : base(null, name, typeof(bool))
		{
			Condition = condition;
		}

		public ICondition Condition { get; }
	}

	public enum FieldConversion
	{
		Null,
		NotNull,
		Date,
		IsNull = Null,
		IsNotNull = NotNull
	}

	/// <summary>A field seen through a conversion; it keeps the field's name, table and type.</summary>
	public class MetaDataFieldWithConversion : MetaDataField
	{
		public MetaDataFieldWithConversion(iMetaDataField field, FieldConversion conversion) : base(field.Parent, field.Name, field.FieldType)
		{
			Conversion = conversion;
		}

		public FieldConversion Conversion { get; }
	}

	/// <summary>The fields of a full-text index.</summary>
	public class MetaDataIndex
	{
		public MetaDataIndex(params iMetaDataField[] fields)
		{
			List = new List<iMetaDataField>(fields);
		}

		public List<iMetaDataField> List { get; }
	}
}

namespace QuaraNo.Orm.Entities.Aggregates
{
	using QuaraNo.Orm.Meta;

	public enum FieldAggregation
	{
		Concat,
		Sum,
		Year,
		Distinct,
		CountDistinct,
		Count,
		Max,
		Min,
		GroupConcat = Concat,
		SumDistinct = CountDistinct,
		DistinctTop1 = Distinct
	}

	/// <summary>A field under an aggregation; it keeps the field's name, table and type.</summary>
	public class MetaDataFieldWithAggregation : MetaDataField
	{
		public MetaDataFieldWithAggregation(iMetaDataField field, FieldAggregation aggregation, ICondition condition = null) : base(field.Parent, field.Name, field.FieldType)
		{
			Aggregation = aggregation;
			Condition = condition;
		}

		public FieldAggregation Aggregation { get; }
		public ICondition Condition { get; }
	}
}
