/*
 * Names the MySQL condition match modes, with Unknown flagged as the default value.
 */
namespace QuaraNo.Orm.MySql
{
    public enum eMySQLConditionMatchMode
    {
		[QuaraNo.Common.EnumDefaultValue]
        Unknown,
        Boolean,
        Natural
    }
}
