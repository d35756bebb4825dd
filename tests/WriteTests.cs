/*
 * Integration tests run insert, update and delete commands built by the MySQL provider against the
 * DatabaseTest fixture, then read the rows back with raw SQL through Column to check what was
 * stored. Each test builds a command from a table, a value set and, for updates and deletes, a
 * Query with joins, conditions, ordering or limit. The nested classes give a provider whose
 * features forbid primary key updates.
 */
namespace QuaraNo.Orm.MySql.Tests;

public class WriteTests : DatabaseTest
{
	private class KeyLockedFeatures : MySqlProviderFeatures
	{
		public override bool PrimaryKeyUpdateAllowed => false;
	}

	/// <summary>
	/// Same provider on the same connection, but its Features object reports that key updates are
	/// not allowed.
	/// </summary>
	private class KeyLockedProvider(MySqlConnection connection) : MySqlProvider(connection)
	{
		public override MySqlProviderFeatures Features { get; } = new KeyLockedFeatures();
	}

	[Fact]
	public void InsertsRowWithoutItsKey()
	{
		// The expression is computed by the server, so 'green' is stored as GREEN, and the field
		// reference copies category_id into parent_id, giving 10.
		var values = Values((ItemName, "kiwi"), (ItemDescription, new FieldValueExpression("UPPER('green')")), (ItemColor, null),
			(ItemPrice, 7), (ItemCategoryId, 10), (ItemParentId, new ConditionValueFieldReference(ItemCategoryId)));
		var command = new MySqlInsertCommand(Provider, Item, values).BuildCommand();

		Assert.Equal(1, command.ExecuteNonQuery());

		Assert.Equal(6L, command.LastInsertedId);
		Assert.Equal(new object[] { "kiwi|GREEN|-|7|10" }, Column("SELECT CONCAT_WS('|', name, description, IFNULL(color, '-'), price, parent_id) FROM item WHERE id = 6"));
	}

	[Fact]
	public void InsertsAutomaticKeyOnlyWhenGiven()
	{
		// A zero key still gets the generated id 6, while 9 is stored as given.
		new MySqlInsertCommand(Provider, Item, Values((ItemId, 0), (ItemName, "fig"), (ItemPrice, 1))).BuildCommand().ExecuteNonQuery();
		new MySqlInsertCommand(Provider, Item, Values((ItemId, 9), (ItemName, "lime"), (ItemPrice, 1))).BuildCommand().ExecuteNonQuery();

		Assert.Equal(new object[] { 6, 9 }, Column("SELECT id FROM item WHERE id > 5 ORDER BY id"));
	}

	[Fact]
	public void UpdatesDirtyFieldsOfJoinedRows()
	{
		var values = Values((ItemColor, "grey"), (ItemName, "mallet"));
		// A value that is not dirty is left out of the SET list, so the name stays hammer while
		// the color changes.
		values[ItemName].IsDirty = false;
		var command = new MySqlUpdateCommand(Provider, new Query
		{
			Table = Item,
			Joins = new JoinCollection { new Join(CategoryId, ItemCategoryId) },
			Conditions = new ConditionCollection(new Condition(CategoryTitle, ConditionType.Equal, "Tools")),
		}, values).BuildCommand();

		Assert.Equal(1, command.ExecuteNonQuery());

		Assert.Equal(new object[] { "hammer grey" }, Column("SELECT CONCAT(name, ' ', color) FROM item WHERE id = 4"));
	}

	[Fact]
	public void UpdatesOrderedRowsUpToTheCountAlone()
	{
		var command = new MySqlUpdateCommand(Provider, new Query
		{
			Table = Item,
			OrderBy = new OrderByCollection { new OrderByCollection.StoreOrderBy { field = ItemPrice, direction = OrderByDirection.Desc } },
			Limit = new Limit { StartRow = 3, MaxRows = 2 },
		}, Values((ItemPrice, 0))).BuildCommand();

		// StartRow 3 is not applied; only MaxRows caps the update at two rows.
		Assert.Equal(2, command.ExecuteNonQuery());

		Assert.Equal(new object[] { 3, 4 }, Column("SELECT id FROM item WHERE price = 0 ORDER BY id"));
	}

	[Fact]
	public void KeepsPrimaryKeyOutOfUpdateWhenFeaturesSaySo()
	{
		var query = new Query { Table = Item, Conditions = new ConditionCollection(new Condition(ItemId, ConditionType.Equal, 1)) };

		// The key is dropped from the SET list, so row 1 keeps its id and only its name changes.
		new MySqlUpdateCommand(new KeyLockedProvider(Connection), query, Values((ItemId, 7), (ItemName, "pear"))).BuildCommand().ExecuteNonQuery();

		Assert.Equal(new object[] { "pear" }, Column("SELECT name FROM item WHERE id = 1"));
		// With the key as the only value, building the command throws.
		Assert.Throws<QuaraNo.Orm.Exceptions.OrmException>(() => new MySqlUpdateCommand(new KeyLockedProvider(Connection), query, Values((ItemId, 7))).BuildCommand());
	}

	[Fact]
	public void DeletesJoinedRowsOnConditions()
	{
		var command = new MySqlDeleteCommand(Provider, new Query
		{
			Table = Item,
			Joins = new JoinCollection { new Join(CategoryId, ItemCategoryId) },
			Conditions = new ConditionCollection(new Condition(CategoryTitle, ConditionType.Equal, "Fruit"), new Condition(ItemPrice, ConditionType.Greater, 2)),
		}).BuildCommand();

		Assert.Equal(2, command.ExecuteNonQuery());

		Assert.Equal(new object[] { 2, 4, 5 }, Column("SELECT id FROM item ORDER BY id"));
		// Only item rows are deleted; the joined category rows remain.
		Assert.Equal(2L, Column("SELECT COUNT(*) FROM category")[0]);
	}

	[Fact]
	public void BindsEnumsBooleansGuidsAndDateTimes()
	{
		Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
		// Clears the cached local zone so the TZ change takes effect.
		TimeZoneInfo.ClearCachedData();
		var guid = Guid.NewGuid();
		var clock = new DateTime(2026, 1, 2, 3, 4, 5);
		foreach (var (day, time) in new[] { (DayOfWeek.Monday, clock), (DayOfWeek.Tuesday, DateTime.SpecifyKind(clock, DateTimeKind.Utc)), (DayOfWeek.Wednesday, DateTime.SpecifyKind(clock, DateTimeKind.Local)) })
		{
			new MySqlInsertCommand(Provider, Sample, Values((SampleKind, day), (SampleFlag, true), (SampleStamp, time), (SampleUid, guid))).BuildCommand().ExecuteNonQuery();
		}

		// Under UTC+9 the Utc value becomes 03:04:05 plus nine hours, 12:04:05; unspecified and
		// Local values keep their clock time.
		Assert.Equal(new object[] { "Monday 1 03:04:05", "Tuesday 1 12:04:05", "Wednesday 1 03:04:05" },
			Column("SELECT CONCAT_WS(' ', kind, flag, TIME(stamp)) FROM sample ORDER BY kind"));
		Assert.All(Column("SELECT uid FROM sample"), stored => Assert.Equal(guid.ToByteArray(), stored));
	}
}
