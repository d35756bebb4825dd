/*
 * Wraps one open MySqlConnection, and every command it creates comes from that connection.
 * Features is created once for each provider. JoinConditionToString turns a join comparison into
 * its SQL operator.
 */
using System;
using MySqlConnector;

namespace QuaraNo.Orm.MySql
{
	/// <summary>
	/// Hands the command builders their commands on one open connection.
	/// </summary>
	public class MySqlProvider
	{
		private readonly MySqlConnection _connection;

		public MySqlProvider(MySqlConnection connection)
		{
			_connection = connection;
		}

		public virtual MySqlProviderFeatures Features { get; } = new MySqlProviderFeatures();

		public MySqlCommand CreateCommand()
		{
			return _connection.CreateCommand();
		}

		public MySqlCommand CreateCommand(Query query)
		{
			return CreateCommand();
		}

		public static string JoinConditionToString(JoinCondition joinCondition)
		{
			switch (joinCondition)
			{
				case JoinCondition.Equal:
					return "=";
				case JoinCondition.NotEqual:
					return "!=";
				case JoinCondition.Greater:
					return ">";
				case JoinCondition.GreaterOrEqual:
					return ">=";
				case JoinCondition.Less:
					return "<";
				case JoinCondition.LessOrEqual:
					return "<=";
				default:
					// Any value outside the six named comparisons, such as a cast integer, throws
					// here.
					throw new NotImplementedException();
			}
		}
	}
}
