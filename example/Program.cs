// Runs each kind of command once on the tables of schema.sql and prints the SQL and what came back.
using MySqlConnector;
using QuaraNo.Orm.Clauses;
using QuaraNo.Orm.Clauses.Conditions;
using QuaraNo.Orm.Entities;
using QuaraNo.Orm.Entities.Aggregates;
using QuaraNo.Orm.Entities.Queries;
using QuaraNo.Orm.Meta;
using QuaraNo.Orm.MySql;

// Opens one connection, rebuilds the tables from the script and describes the item and category
// tables as metadata. Every command is then built from that metadata through one MySqlProvider.
// Without a MYSQL_CONNECTION variable, a local default server is used. The two inserts run first,
// so the selects, the update and the delete see those rows. The update and delete run after the
// selects, so the printed select results never show their changes.
var connection = new MySqlConnection(Environment.GetEnvironmentVariable("MYSQL_CONNECTION")
	?? "Server=localhost;Database=ormtest;User ID=orm;Password=orm");
connection.Open();
// The script is read from the output directory, so it must be copied next to the program. It runs
// before any command, so each run starts from the same rows.
new MySqlCommand(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql")), connection).ExecuteNonQuery();
var provider = new MySqlProvider(connection);

var item = new MetaDataTable("item");
// id is marked as the primary key and as set automatically; the inserts below give it no value.
var id = item.Add("id", typeof(int), true, true);
var name = item.Add("name", typeof(string));
var description = item.Add("description", typeof(string));
var color = item.Add("color", typeof(string));
var price = item.Add("price", typeof(int));
// Nullable columns use int?, which NormalizeFieldType turns back into int wherever the field's
// type is checked.
var categoryId = item.Add("category_id", typeof(int?));
var parentId = item.Add("parent_id", typeof(int?));
var category = new MetaDataTable("category");
var categoryKey = category.Add("id", typeof(int), true);
var title = category.Add("title", typeof(string));

// Each value is set through the Value setter, so every FieldValue in the collection is dirty.
FieldValueCollection Values(params (iMetaDataField Field, object Value)[] values)
{
	var collection = new FieldValueCollection();
	collection.AddRange(values.Select(v => new FieldValue(v.Field) { Value = v.Value }));
	return collection;
}

void Execute(string job, MySqlCommand command)
{
	// The interpolation reads CommandText before ExecuteNonQuery runs, so the SQL is printed
	// together with the count of rows it changed.
	Console.WriteLine($"-- {job}\n{command.CommandText}\n   rows affected: {command.ExecuteNonQuery()}\n");
}

void Select(string job, Query query)
{
	var select = new MySqlSelectCommand(provider, query);
	using var command = select.BuildCommand();
	Console.WriteLine($"-- {job}\n{command.CommandText}");
	using var reader = command.ExecuteReader();
	while (reader.Read())
	{
		// SelectedFields pairs each column name in the result (Key) with its field (Value), so
		// each cell is read by the name the command gave it.
		Console.WriteLine("   " + string.Join(", ", select.SelectedFields.Select(f => $"{f.Value.Name}={reader[f.Key]}")));
	}
	Console.WriteLine();
}

foreach (var (fruit, cost) in new[] { ("kiwi", 6), ("lemon", 3) })
{
	// Both new rows get category 10 and parent 5.
	Execute("insert", new MySqlInsertCommand(provider, item, Values((name, fruit), (description, $"sour {fruit} fruit"), (price, cost), (categoryId, 10), (parentId, 5))).BuildCommand());
}

// The In value is a comma-separated string. The second condition's OR gives price IN (3,6) OR
// color IS NULL.
Select("select with conditions", new Query
{
	Table = item,
	Fields = new MetaDataFieldCollection { id, name, price },
	Conditions = new ConditionCollection(new Condition(price, ConditionType.In, "3,6"), new Condition(color, ConditionType.Null) { Where = WhereCondition.OR }),
});

// The aggregate keeps id's name and table, so it can be used for ordering as well as selecting.
var count = new MetaDataFieldWithAggregation(id, FieldAggregation.Count);
// The join brings in category on category.id = item.category_id. Ordering by the count descending
// with one row gives the title that has the most items.
Select("join, grouping, ordering and limit", new Query
{
	Table = item,
	Fields = new MetaDataFieldCollection { title, count },
	Joins = new JoinCollection { new Join(categoryKey, categoryId) },
	GroupBy = new GroupBy { new GroupBy.Grouping { field = title } },
	OrderBy = new OrderByCollection { new OrderByCollection.StoreOrderBy { field = count, direction = OrderByDirection.Desc } },
	Limit = new Limit { MaxRows = 1 },
});

// In boolean mode "-sour" excludes rows containing that word, so the two rows inserted above,
// described as sour, are left out.
Select("full-text search", new Query
{
	Table = item,
	Fields = new MetaDataFieldCollection { name },
	Conditions = new ConditionCollection(new ConditionMatch(new MetaDataIndex(name, description), "Boolean", "fruit -sour")),
});

Select("computed fields", new Query
{
	Table = item,
	Fields = new MetaDataFieldCollection
	{
		new MetaDataCoalesceField("shade", color, name),
		new SqlExpression("label", new SqlExpression.SqlExpressionConcat(name, " costs ", new iEntityField(price))),
		new MetaDataFieldConditionAlias("cheap", new Condition(price, ConditionType.Less, 4)),
	},
	Limit = new Limit { MaxRows = 3 },
});

// Only color is in the values, so only color is set, and only on rows where it is null.
Execute("update", new MySqlUpdateCommand(provider, new Query
{
	Table = item,
	Conditions = new ConditionCollection(new Condition(color, ConditionType.Null)),
}, Values((color, "green"))).BuildCommand());

// The join lets the condition test the category title, so only items in the Tools category are
// deleted.
Execute("delete", new MySqlDeleteCommand(provider, new Query
{
	Table = item,
	Joins = new JoinCollection { new Join(categoryKey, categoryId) },
	Conditions = new ConditionCollection(new Condition(title, ConditionType.Equal, "Tools")),
}).BuildCommand());

var ancestors = new MySqlRecursiveSelectCommand(provider).RecursiveListCommand(name, id, parentId, id, 3, new Condition(price, ConditionType.Greater, 0));
// ExecuteReader needs a connection on the command; it is given the program's open connection here.
ancestors.Connection = connection;
Console.WriteLine($"-- ancestors of item 3\n{ancestors.CommandText}");
using (var reader = ancestors.ExecuteReader())
{
	while (reader.Read()) Console.WriteLine($"   {reader["sl_fld"]}");
}
