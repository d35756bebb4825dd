/*
 * Checks three kinds of join against the seeded rows. One test chains field joins from item
 * through category to owner. Another joins an alias of item on a condition and joins a subquery.
 * The last expects an error when a subquery does not select its join field.
 */
namespace QuaraNo.Orm.MySql.Tests;

public class JoinTests : DatabaseTest
{
	[Fact]
	public void JoinsChainedFieldJoinsWithExtraConditions()
	{
		// The first join also excludes the Tools category, and the second reaches owner through
		// category.owner_id. Ann's items outside Tools are 1, 2 and 3.
		var ids = Ids(new Query
		{
			Joins = new JoinCollection
			{
				new Join(CategoryId, ItemCategoryId) { ConditionCollection = new ConditionCollection(new Condition(CategoryTitle, ConditionType.NotEqual, "Tools")) },
				new Join(CategoryOwnerId, OwnerId),
			},
			Conditions = new ConditionCollection(new Condition(OwnerName, ConditionType.Equal, "Ann")),
		});

		Assert.Equal(new object[] { 1, 2, 3 }, ids);
	}

	[Fact]
	public void JoinsAliasTablesOnConditionsAndSubqueries()
	{
		// The alias copies item's fields with the alias as their table, so parentName stays a
		// separate key from ItemName in the row.
		var parent = new MetaDataAliasTable("parent", Item);
		var parentName = parent.First(f => f.Name == "name");
		var tools = new Query
		{
			Table = Category,
			Fields = new MetaDataFieldCollection { CategoryId },
			Conditions = new ConditionCollection(new Condition(CategoryTitle, ConditionType.Equal, "Tools")),
		};
		var select = new MySqlSelectCommand(Provider, new Query
		{
			Table = Item,
			Fields = new MetaDataFieldCollection { ItemName, parentName },
			Joins = new JoinCollection
			{
				new QueryConditionJoin(parent, new ConditionFieldEqual(parent.First(f => f.Name == "id"), ConditionType.Equal, ItemParentId)) { Type = JoinType.Outer },
				new QueryJoin { Query = tools, JoinField = CategoryId, SubQueryField = ItemCategoryId },
			},
		});

		// Only hammer is in Tools. The outer join to the alias then gives its parent's name,
		// cherry.
		var row = Assert.Single(Read(select));

		Assert.Equal("hammer", row[ItemName]);
		Assert.Equal("cherry", row[parentName]);
	}

	[Fact]
	public void RejectsSubqueryJoinOnFieldOutsideTheSubquery()
	{
		// The subquery selects only the title, not its JoinField CategoryId, so building the
		// select throws OrmException.
		var join = new QueryJoin { Query = new Query { Table = Category, Fields = new MetaDataFieldCollection { CategoryTitle } }, JoinField = CategoryId, SubQueryField = ItemCategoryId };

		Assert.Throws<QuaraNo.Orm.Exceptions.OrmException>(() => Ids(new Query { Joins = new JoinCollection { join } }));
	}
}
