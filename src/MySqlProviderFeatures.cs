/*
 * Tells the ORM that MySQL allows updating primary key values and primary key schema; subclasses
 * may override either answer.
 */
namespace QuaraNo.Orm.MySql;

public class MySqlProviderFeatures : IProviderFeatures
{
	public virtual bool PrimaryKeyUpdateAllowed { get; } = true;
	public virtual bool PrimaryKeySchemaUpdateAllowed { get; } = true;
}
