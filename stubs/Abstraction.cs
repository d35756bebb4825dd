// Stand-in for the ORM core: exceptions, provider features and the base of provider commands.
using System;
using System.Linq;
using QuaraNo.Common.Extensions;
using QuaraNo.Orm.Clauses.Conditions;
using QuaraNo.Orm.Entities;
using QuaraNo.Orm.Meta;

namespace QuaraNo.Orm.Exceptions
{
	public class OrmException : Exception
	{
		public OrmException(string message) : base(message)
		{
		}
	}

	public class UnknownConditionTypeException : OrmException
	{
		public UnknownConditionTypeException() : base("Unknown condition type")
		{
		}
	}
}

namespace QuaraNo.Orm.Abstraction
{
	public interface IProviderFeatures
	{
		bool PrimaryKeyUpdateAllowed { get; }
		bool PrimaryKeySchemaUpdateAllowed { get; }
	}

	/// <summary>Marks a provider's select command.</summary>
	public interface DataAccessSelect
	{
	}

	public abstract class ProviderCommandBase
	{
		/// <summary>
		/// True where the value is left for the database to assign: null, DBNull or the default
		/// of the field's type, such as 0 for an auto-increment key.
		/// </summary>
		protected virtual bool IsDataSourceValue(FieldValue value)
		{
			if (value.isNull) return true;
			var type = value.MetaData.FieldType.NormalizeFieldType();
			return type.IsValueType && value.Value.Equals(Activator.CreateInstance(type));
		}

		/// <summary>
		/// Gives a new condition in which every field of the alias's aliased table is replaced by
		/// the alias table's field of the same name. The given condition is left unchanged.
		/// </summary>
		protected virtual ICondition RewriteConditionsToAliasTable(ICondition condition, iMetaDataTable alias)
		{
			var aliasTable = (MetaDataAliasTable)alias;
			iMetaDataField Rewrite(iMetaDataField field) => field != null && field.Parent == aliasTable.AliasedTable
				? aliasTable.First(f => f.Name == field.Name)
				: field;

			switch (condition)
			{
				case ConditionCollection collection:
					var result = new ConditionCollection { Where = collection.Where };
					result.AddRange(collection.Select(c => RewriteConditionsToAliasTable(c, alias)));
					return result;
				case ConditionFieldEqual fieldEqual:
					return fieldEqual with { MetaDataField = Rewrite(fieldEqual.MetaDataField), MetaDataFieldEqual = Rewrite(fieldEqual.MetaDataFieldEqual) };
				case Condition single:
					return single with { MetaDataField = Rewrite(single.MetaDataField) };
				default:
					return condition;
			}
		}
	}
}
