/*
 * Each test gets a fresh instance, which opens its own connection and reruns schema.sql, so every
 * test starts from the same rows. Parallel runs are turned off for the whole assembly because all
 * tests share one database, and each one rebuilds its tables. The static metadata for item,
 * category, owner and sample is created once and shared by all tests. Read, Ids and Column run a
 * query and return its results as plain values.
 */
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuaraNo.Orm.MySql.Tests;

/// <summary>
/// Each test starts on the example's tables and rows (example/schema.sql), on the server that
/// MYSQL_CONNECTION names.
/// </summary>
public abstract class DatabaseTest : IDisposable
{
	public static readonly string ConnectionString = Environment.GetEnvironmentVariable("MYSQL_CONNECTION")
		?? "Server=localhost;Database=ormtest;User ID=orm;Password=orm";

	/// <summary>
	/// Add appends in call order, so each table's fields follow their declaration order; for
	/// example, name is item's second field.
	/// </summary>
	protected static readonly MetaDataTable Item = new("item"), Category = new("category"), Owner = new("owner"), Sample = new("sample");
	protected static readonly MetaDataField ItemId = Item.Add("id", typeof(int), true, true),
		ItemName = Item.Add("name", typeof(string)),
		ItemDescription = Item.Add("description", typeof(string)),
		ItemColor = Item.Add("color", typeof(string)),
		ItemPrice = Item.Add("price", typeof(int)),
		ItemCategoryId = Item.Add("category_id", typeof(int?)),
		ItemParentId = Item.Add("parent_id", typeof(int?)),
		CategoryId = Category.Add("id", typeof(int), true),
		CategoryTitle = Category.Add("title", typeof(string)),
		CategoryOwnerId = Category.Add("owner_id", typeof(int)),
		OwnerId = Owner.Add("id", typeof(int), true),
		OwnerName = Owner.Add("name", typeof(string)),
		SampleKind = Sample.Add("kind", typeof(DayOfWeek)),
		SampleFlag = Sample.Add("flag", typeof(bool)),
		SampleStamp = Sample.Add("stamp", typeof(DateTime)),
		SampleUid = Sample.Add("uid", typeof(Guid));

	protected readonly MySqlConnection Connection = new(ConnectionString);
	protected readonly MySqlProvider Provider;

	protected DatabaseTest()
	{
		Connection.Open();
		// The relative path is resolved against the working directory, so schema.sql must be found
		// there.
		new MySqlCommand(File.ReadAllText("schema.sql"), Connection).ExecuteNonQuery();
		Provider = new MySqlProvider(Connection);
	}

	public void Dispose() => Connection.Dispose();

	/// <summary>Runs the select and gives each row's values by field, through SelectedFields.</summary>
	protected static List<Dictionary<iMetaDataField, object>> Read(MySqlSelectCommand select)
	{
		using var command = select.BuildCommand();
		using var reader = command.ExecuteReader();
		var rows = new List<Dictionary<iMetaDataField, object>>();
		while (reader.Read())
		{
			// Null columns come back as DBNull.Value, not null.
			rows.Add(select.SelectedFields.ToDictionary(p => p.Value, p => reader[p.Key]));
		}
		return rows;
	}

	/// <summary>The ids of the items that the conditions select, in order.</summary>
	protected List<object> Ids(Query query)
	{
		// ??= fills only what the caller left null. By default a query returns item ids in
		// ascending order. A caller's own Fields must include ItemId, or r[ItemId] throws.
		query.Table ??= Item;
		query.Fields ??= new MetaDataFieldCollection { ItemId };
		query.OrderBy ??= new OrderByCollection { new OrderByCollection.StoreOrderBy { field = ItemId } };
		return Read(new MySqlSelectCommand(Provider, query)).Select(r => r[ItemId]).ToList();
	}

	/// <summary>
	/// The conditions are joined by each one's own Where, which defaults to AND.
	/// </summary>
	protected List<object> Ids(params ICondition[] conditions) => Ids(new Query { Conditions = new ConditionCollection(conditions) });

	/// <summary>The first column of each row of plain SQL.</summary>
	protected List<object> Column(string sql)
	{
		using var reader = new MySqlCommand(sql, Connection).ExecuteReader();
		var values = new List<object>();
		while (reader.Read()) values.Add(reader[0]);
		return values;
	}

	protected static FieldValueCollection Values(params (iMetaDataField Field, object Value)[] values)
	{
		var collection = new FieldValueCollection();
		collection.AddRange(values.Select(v => new FieldValue(v.Field) { Value = v.Value }));
		return collection;
	}
}
