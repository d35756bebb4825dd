using MySqlConnector;
using System;
using System.Buffers;
using QuaraNo.Common.Collections;
using QuaraNo.Common.Convert;
using QuaraNo.Common.Extensions;

namespace QuaraNo.Orm.MySql
{
    public enum eMySQLConditionMatchMode
    {
		/// <summary>
		/// Marked as the enum default, so an unset match mode reads as Unknown.
		/// </summary>
		[QuaraNo.Common.EnumDefaultValue]
        Unknown,
        Boolean,
        Natural
    }
}
