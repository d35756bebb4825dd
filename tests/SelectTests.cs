/*
 * Runs the select command against the seeded rows and checks the results. It covers field lists
 * and their aliases, each kind of condition, full-text search, grouping with aggregates, ordering,
 * limits, computed fields and the recursive ancestor list. Most checks go through Ids, which
 * returns item ids in ascending order, so each expected list is the matching ids in that order.
 * Errors are checked by exception type, and for the empty coalesce also by exact message.
 */
namespace QuaraNo.Orm.MySql.Tests;

public class SelectTests : DatabaseTest
{
	/// <summary>
	/// Sorts ascending unless a direction is given.
	/// </summary>
	private static OrderByCollection.StoreOrderBy Order(iMetaDataField field, OrderByDirection direction = OrderByDirection.Asc) =>
		new() { field = field, direction = direction };

	[Fact]
	public void SelectsEveryFieldUnderUniqueAliasesWhenNoneAreGiven()
	{
		// No Fields means every item column, each under a unique alias in table order: name is the
		// second field, so it gets _fld2.
		var select = new MySqlSelectCommand(Provider, new Query { Table = Item, OrderBy = new OrderByCollection { Order(ItemId) } });

		var rows = Read(select);

		Assert.Equal(5, rows.Count);
		Assert.Equal(Item, select.FieldList);
		Assert.Equal("_fld2", select.FieldAliasing[ItemName]);
		Assert.Equal("banana", rows[1][ItemName]);
		// Rows are ordered by id, so index 3 is item 4, whose missing color comes back as DBNull.
		Assert.Equal(DBNull.Value, rows[3][ItemColor]);
	}

	[Fact]
	public void SelectsPlainFieldNamesWhenUniqueAliasesAreOff()
	{
		// With unique aliases off, the result keys are the plain field names in the order the
		// fields were given.
		var select = new MySqlSelectCommand(Provider, new Query
		{
			Table = Item,
			Fields = new MetaDataFieldCollection { ItemName, ItemPrice },
			Conditions = new ConditionCollection(new Condition(ItemId, ConditionType.Equal, 4)),
			QueryOptions = new QueryOptions { SQLDontUseUniqueAlias = true },
		});

		var row = Assert.Single(Read(select));

		Assert.Equal(new[] { "name", "price" }, select.SelectedFields.Keys);
		Assert.Equal(12, row[ItemPrice]);
	}

	[Fact]
	public void FiltersOnNestedAndOrConditions()
	{
		// The inner collection forms one group: (color = 'red' OR price > 10) AND name LIKE '%e%'
		// gives 1, 3 and 4.
		var ids = Ids(
			new ConditionCollection(
				new Condition(ItemColor, ConditionType.Equal, "red"),
				new Condition(ItemPrice, ConditionType.Greater, 10) { Where = WhereCondition.OR }),
			new Condition(ItemName, ConditionType.Like, "%e%"));

		Assert.Equal(new object[] { 1, 3, 4 }, ids);
	}

	[Fact]
	public void RendersEachKindOfCondition()
	{
		// An In value can be a comma-separated string or an array.
		Assert.Equal(new object[] { 3, 5 }, Ids(new Condition(ItemId, ConditionType.In, "3, 5")));
		Assert.Equal(new object[] { 1, 2 }, Ids(new Condition(ItemId, ConditionType.In, new[] { 1, 2 })));
		// An empty list matches no row with In, and every row with NotIn.
		Assert.Empty(Ids(new Condition(ItemId, ConditionType.In, Array.Empty<int>())));
		Assert.Equal(new object[] { 1, 2, 3, 4, 5 }, Ids(new Condition(ItemId, ConditionType.NotIn, Array.Empty<int>())));
		Assert.Equal(new object[] { 4 }, Ids(new Condition(ItemColor, ConditionType.Null)));
		Assert.Equal(new object[] { 2, 5 }, Ids(new Condition(ItemParentId, ConditionType.NotNullValue),
			new Condition(ItemColor, ConditionType.RegExp, "^b") { Where = WhereCondition.OR }));
		// A field reference compares two columns in the same row: id < price.
		Assert.Equal(new object[] { 1, 3, 4 }, Ids(new Condition(ItemId, ConditionType.Less, new ConditionValueFieldReference(ItemPrice))));
		// The raw sub-select gives the highest price, which belongs only to item 4.
		Assert.Equal(new object[] { 4 }, Ids(new Condition(ItemPrice, ConditionType.Equal, new ConditionValueExpression("SELECT MAX(price) FROM item"))));
		// The field text is written as it is, and only plum has a four-letter name.
		Assert.Equal(new object[] { 5 }, Ids(new ConditionExpression("LENGTH(item.name)", ConditionType.Equal, 4)));
		// FieldFormat wraps the column, UPPER(item.name) = 'APPLE' giving 1; ValueFormat wraps the
		// parameter, name = LOWER('PLUM') giving 5.
		Assert.Equal(new object[] { 1, 5 }, Ids(
			new Condition(ItemName, ConditionType.Equal, "APPLE") { FieldFormat = "UPPER({0})" },
			new Condition(ItemName, ConditionType.Equal, "PLUM") { ValueFormat = "LOWER({0})", Where = WhereCondition.OR }));
		// The concatenation gives BANANA, and LOWER makes it match banana, item 2.
		Assert.Equal(new object[] { 2 }, Ids(new Condition(ItemName, ConditionType.Equal,
			new SqlExpression("name", new SqlExpression.SqlExpressionConcat("BAN", "ANA"))) { ValueFormat = "LOWER({0})" }));
		// A cast value outside the enum throws when the command is built.
		Assert.Throws<QuaraNo.Orm.Exceptions.UnknownConditionTypeException>(() => Ids(new Condition(ItemId, (ConditionType)99, 1)));
	}

	[Fact]
	public void SearchesFullTextInBooleanAndNaturalMode()
	{
		var index = new MetaDataIndex(ItemName, ItemDescription);

		// "-blue" drops rows with that word from those matching fruit.
		Assert.Equal(new object[] { 1, 2, 3 }, Ids(new ConditionMatch(index, "Boolean", "fruit -blue")));
		Assert.Equal(new object[] { 4 }, Ids(new ConditionMatch(index, "Natural", "steel")));
		// An unknown mode takes the boolean path: every term is required.
		Assert.Equal(new object[] { 3 }, Ids(new ConditionMatch(index, "Fuzzy", "red+small")));
	}

	[Fact]
	public void SelectsFullTextMatchAsField()
	{
		var hit = new MetaDataFieldConditionAlias("hit", new ConditionMatch(new MetaDataIndex(ItemName, ItemDescription), "Boolean", "steel"));
		var select = new MySqlSelectCommand(Provider, new Query { Table = Item, Fields = new MetaDataFieldCollection { ItemId, hit }, OrderBy = new OrderByCollection { Order(ItemId) } });

		// The selected MATCH returns a double relevance score; a score above zero counts as a hit.
		var hits = Read(select).Select(r => (double)r[hit] > 0).ToList();

		Assert.Equal(new[] { false, false, false, true, false }, hits);
	}

	[Fact]
	public void GroupsAggregatesOrdersAndLimits()
	{
		// As asserted, COUNT comes back as long and SUM of an int column as decimal. HAVING keeps
		// categories with fewer than 3 items. Ordering by sum descending with one row leaves
		// category 20, with one item priced 12.
		var count = new MetaDataFieldWithAggregation(ItemId, FieldAggregation.Count);
		var sum = new MetaDataFieldWithAggregation(ItemPrice, FieldAggregation.Sum);
		var select = new MySqlSelectCommand(Provider, new Query
		{
			Table = Item,
			Fields = new MetaDataFieldCollection { ItemCategoryId, count, sum },
			GroupBy = new GroupBy { new GroupBy.Grouping { field = ItemCategoryId } },
			Having = new ConditionCollection(new Condition(count, ConditionType.Less, 3)),
			OrderBy = new OrderByCollection { Order(sum, OrderByDirection.Desc) },
			Limit = new Limit { MaxRows = 1 },
		});

		var row = Assert.Single(Read(select));

		Assert.Equal(20, row[ItemCategoryId]);
		Assert.Equal(1L, row[count]);
		Assert.Equal(12m, row[sum]);
	}

	[Fact]
	public void GroupsAndOrdersByConversionsAndCoalesce()
	{
		// IsNull has the same value as Null, so the selected field and the grouping field are the
		// same conversion. The literal "1 DESC" orders by the first column, putting the one
		// null-color item before the other four.
		var isNull = new MetaDataFieldWithConversion(ItemColor, FieldConversion.IsNull);
		var count = new MetaDataFieldWithAggregation(ItemId, FieldAggregation.Count);
		var byNull = Read(new MySqlSelectCommand(Provider, new Query
		{
			Table = Item,
			Fields = new MetaDataFieldCollection { isNull, count },
			GroupBy = new GroupBy { new GroupBy.Grouping { field = new MetaDataFieldWithConversion(ItemColor, FieldConversion.Null) } },
			OrderBy = new OrderByCollection { new LiteralExpression("1 DESC") },
		}));
		Assert.Equal(new object[] { 1, 0 }, byNull.Select(r => r[isNull]));
		Assert.Equal(new object[] { 1L, 4L }, byNull.Select(r => r[count]));

		// The same clauses serve grouping and ordering, so each group is one COALESCE(color,
		// 'none') value, in ascending order.
		var shade = new object[] { ItemColor, "none" };
		var max = new MetaDataFieldWithAggregation(ItemName, FieldAggregation.Max);
		var byShade = Read(new MySqlSelectCommand(Provider, new Query
		{
			Table = Item,
			Fields = new MetaDataFieldCollection { max },
			GroupBy = new GroupBy { new GroupBy.Grouping { clauses = shade } },
			OrderBy = new OrderByCollection { new OrderByCollection.StoreOrderBy { clauses = shade } },
		}));
		Assert.Equal(new object[] { "plum", "hammer", "cherry", "banana" }, byShade.Select(r => r[max]));
	}

	[Fact]
	public void LimitTakesAnOffsetOnlyWithACount()
	{
		// StartRow 1 skips item 1, and MaxRows 2 then gives 2 and 3. A StartRow without MaxRows is
		// ignored, so all five rows come back.
		Assert.Equal(new object[] { 2, 3 }, Ids(new Query { Limit = new Limit { StartRow = 1, MaxRows = 2 } }));
		Assert.Equal(5, Ids(new Query { Limit = new Limit { StartRow = 3 } }).Count);
	}

	[Fact]
	public void SelectsComputedFields()
	{
		var categories = new MetaDataExpression("categories", "select count(*) from category");
		var shade = new MetaDataCoalesceField("shade", ItemColor, ItemName);
		var cheap = new MetaDataFieldConditionAlias("cheap", new Condition(ItemPrice, ConditionType.Less, 5));
		var label = new SqlExpression("label", new SqlExpression.SqlExpressionConcat(ItemName, ": ", new iEntityField(ItemId)));
		var tint = new SqlExpression("tint", new SqlExpression.SqlExpressionIfNull(ItemColor, new LiteralExpression("none")));
		// For item 4, IFNULL gives its parent_id 3, and adding 1 gives 4.
		var next = new SqlExpression("next", new SqlExpression.SqlExpressionIfNull(ItemParentId, 0), new SqlExpression.SqlExpressionAddValue(1));
		var now = new SqlExpression("now", new SqlExpression.SqlExpressionNow());
		var title = new MetaDataAliasField("title", ItemName);
		var select = new MySqlSelectCommand(Provider, new Query
		{
			Table = Item,
			Fields = new MetaDataFieldCollection { categories, shade, cheap, label, tint, next, now, title },
			Conditions = new ConditionCollection(new Condition(ItemId, ConditionType.Equal, 4)),
		});

		var row = Assert.Single(Read(select));

		Assert.Equal(2L, row[categories]);
		Assert.Equal("hammer", row[shade]);
		// Price 12 is not below 5, so the condition gives 0.
		Assert.Equal(0, Convert.ToInt32(row[cheap]));
		Assert.Equal("hammer: 4", row[label]);
		Assert.Equal("none", row[tint]);
		Assert.Equal(4L, Convert.ToInt64(row[next]));
		Assert.IsType<DateTime>(row[now]);
		Assert.Equal("hammer", row[title]);
	}

	[Fact]
	public void RejectsCoalesceWithoutFields()
	{
		// The error only appears when BuildCommand runs, and Assert.Throws needs exactly
		// Exception, not a subclass.
		var select = new MySqlSelectCommand(Provider, new Query { Table = Item, Fields = new MetaDataFieldCollection { new MetaDataCoalesceField("none") } });

		var error = Assert.Throws<Exception>(() => select.BuildCommand());
		Assert.Equal("No fields available for coalesce field reference", error.Message);
	}

	[Fact]
	public void ListsAncestorsWithAnExtraCondition()
	{
		// Starting from item 4 with price above 2, the rows come back as the start row and then
		// its parent: hammer, then cherry.
		var command = new MySqlRecursiveSelectCommand(Provider)
			.RecursiveListCommand(ItemName, ItemId, ItemParentId, ItemId, 4, new Condition(ItemPrice, ConditionType.Greater, 2));
		// ExecuteReader needs a connection on the command, so the test's connection is set here.
		command.Connection = Connection;

		using var reader = command.ExecuteReader();
		var names = new List<object>();
		while (reader.Read()) names.Add(reader["sl_fld"]);

		Assert.Equal(new object[] { "hammer", "cherry" }, names);
	}
}
