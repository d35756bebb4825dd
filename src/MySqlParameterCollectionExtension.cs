using System;
using QuaraNo.Orm;
using MySqlConnector;
using QuaraNo.Common;

namespace QuaraNo.Orm.MySql
{
    // Helper class for adding parameters
    public static class MySqlParameterCollectionExtension
    {
        // Add Enum Conversion Process at same time
        public static void AddParameterWithFixedValue(this MySqlParameterCollection parameters, string key, object value)
        {
            /*
             * MariaDB/MySQL DATETIME may be convereted to UTC Time, it means nativelly kind Local DateTime may change Utc DateTime, before sending.
             * If kind is local better force to local time directly the system running the program and not linked to database server 
             */
            if ((value is not null) && (value != DBNull.Value))
            {
                // Nullable types are normalised first so a nullable enum or bool is converted like
                // its underlying type.
                var type = value.GetType().NormalizeFieldType();
                if (type.IsEnum)
                {
                    // Enums are sent by name, not by number, so the column must hold the names.
                    value = value.ToString();
                }
                else
                {
                    switch (Type.GetTypeCode(type))
                    {
                        case TypeCode.Boolean:
                            // Booleans are sent as 1 or 0.
                            value = ConvertValue.To<bool>(value) == true ? 1 : 0;
                            break;

                        case TypeCode.DateTime:
                            DateTime dateTime = (DateTime)value;
                            switch (dateTime.Kind)
                            {
                                case DateTimeKind.Unspecified:
                                    // Unspecified times are treated as local, so their clock value
                                    // is sent unchanged.
                                    value = DateTime.SpecifyKind(dateTime, DateTimeKind.Local);
                                    break;
                                
                                case DateTimeKind.Utc:
                                    // UTC times are turned into local time of the machine running
                                    // this code, e.g. 12:00 UTC on a UTC+9 host is sent as 21:00.
                                    value = dateTime.ToLocalTime();
                                    break;
                                
                                default:
                                    value = dateTime;
                                    break;
                            }
                            break;
                    }
                }
            }
            // Null and DBNull pass through unconverted.
            parameters.AddWithValue(key, value);
        }
    }
}
