/*
 * Drives the Catalog commands of the Product model through HostRun, each test on its own database,
 * and checks published results against direct SQL where needed. It covers an add, update and
 * delete round trip that survives a restart, filtered and paged queries, and queries on added
 * properties and nested date members. It also covers validation errors and a duplicate raised by a
 * unique index.
 */
using Newtonsoft.Json.Linq;

namespace GarsaTec.Tests;

public class SimpleModelTests
{
    [Fact]
    public async Task CrudRoundTripKeepsCacheAndTableAlike()
    {
        await using var run = await HostRun.StartAsync("static", HostRun.Only("Product"));

        var pen = await run.Ok("Catalog.Add", new { Title = "Pen", Quantity = 3, Price = 1.5m, Attributes = new { color = "red" } });
        Assert.Equal("red", pen["Model"]!["Attributes"]!.Value<string>("color"));
        // ReturnProperties limits the published model to the listed fields, so only Id comes back.
        var onlyId = await run.Ok("Catalog.Add", new { Title = "Ink", Quantity = 1, ReturnProperties = new[] { "Id" } });
        Assert.Equal(["Id"], ((JObject)onlyId["Model"]!).Properties().Select(x => x.Name));
        var list = await run.Ok("Catalog.AddList", new { Models = new[] { new { Title = "Book", Quantity = 2 }, new { Title = "Map", Quantity = 4 } } });
        var ids = list["Models"]!.Select(x => x.Value<long>("Id")).ToArray();
        var penId = pen["Model"]!.Value<long>("Id");

        // Only Price is sent; the assertion below shows Title and Quantity keep their stored
        // values.
        var updated = await run.Ok("Catalog.Update", new { Model = new { Id = penId, Price = 2.5m } });
        Assert.Equal((2.5m, "Pen", 3), (updated["Model"]!.Value<decimal>("Price"), updated["Model"]!.Value<string>("Title"), updated["Model"]!.Value<int>("Quantity")));
        await run.Ok("Catalog.UpdateList", new { Models = new[] { new { Id = ids[0], Quantity = 20 } } });
        var got = await run.Ok("Catalog.GetList", new { Ids = new[] { ids[0] } });
        Assert.Equal(20, got["Models"]![0]!.Value<int>("Quantity"));

        // Removes Map, then Ink, leaving Pen and Book for the count of 2 after the restart.
        await run.Ok("Catalog.Delete", new { Id = ids[1] });
        await run.Ok("Catalog.DeleteList", new { Ids = new[] { onlyId["Model"]!.Value<long>("Id") } });
        var missing = await run.Run("Catalog.Get", new { Id = ids[1] });
        Assert.Equal(("Error", "ProductEntityNotFound"), (missing.Code, missing.Json.Value<string>("Code")));

        var before = await run.Ok("Catalog.GetAll", new { });
        // Restarts on the same settings and database. Equal lists before and after, compared in Id
        // order, show that the new host returns exactly what the old one served.
        await run.RestartAsync("static");
        var after = await run.Ok("Catalog.GetAll", new { });
        Assert.Equal(2, after["Models"]!.Count());
        Assert.True(JToken.DeepEquals(Sorted(before), Sorted(after)), after.ToString());

        await run.Ok("Catalog.DeleteAll", new { });
        Assert.Equal(0L, await run.Scalar("select count(*) from products"));
        Assert.Empty((await run.Ok("Catalog.GetAll", new { }))["Models"]!);
    }

    /// <summary>
    /// GetAll order is not asserted, so both lists are compared ordered by Id.
    /// </summary>
    private static JArray Sorted(JObject result) => new(result["Models"]!.OrderBy(x => x.Value<long>("Id")));

    [Fact]
    public async Task QueryFilterPagesNestedGroupsAndCountsAllMatches()
    {
        await using var run = await HostRun.StartAsync("static", HostRun.Only("Product"));
        await run.Ok("Catalog.AddList", new
        {
            Models = new[]
            {
                new { Title = "Pen", Quantity = 3, Price = 2.5m }, new { Title = "Pencil", Quantity = 20, Price = 9m },
                new { Title = "Book", Quantity = 2, Price = 12.5m }, new { Title = "Notebook", Quantity = 5, Price = 3m }
            }
        });

        // Trace: Quantity > 2 drops Book. Of Pen, Pencil and Notebook, Notebook contains "book",
        // Pen equals "Pen", and Pencil, the second row added to the fresh table, has Id 2, so
        // TotalCount is 3. By Price descending they run Pencil, Notebook, Pen, and Offset 1 with
        // Limit 2 leaves Notebook and Pen, so TotalCount counts matches before paging.
        var result = await run.Ok("Catalog.QueryFilter", JObject.Parse("""
            { "Filter": { "Operator": "And", "Conditions": [
                { "Name": "Quantity", "Type": "int", "Compare": "GreaterThan", "Value": 2 },
                { "Operator": "Or", "Conditions": [
                    { "Name": "Title", "Type": "string", "Compare": "Contains", "Value": "book" },
                    { "Name": "Title", "Type": "string", "Compare": "Equal", "Value": "Pen" },
                    { "Name": "Id", "Type": "long[]", "Compare": "In", "Value": [2] } ] } ] },
              "OrderBy": { "Name": "Price", "Desc": true }, "Limit": 2, "Offset": 1, "ReturnProperties": [ "Title" ] }
            """));

        Assert.Equal(3, result.Value<int>("TotalCount"));
        Assert.Equal(["Notebook", "Pen"], result["Models"]!.Select(x => x.Value<string>("Title")));
    }

    [Fact]
    public async Task QueryFilterComparesTimeSpansFollowsNullPathsAndReadsJsonOffTheRecord()
    {
        await using var run = await HostRun.StartAsync("static", models =>
        {
            // Adds a TimeSpan Duration and the nullable Guid properties Ref and Ref2 to the
            // Product model before the settings are saved.
            HostRun.Only("Product")(models);
            ((JArray)models[0]["Properties"]!).Add(JArray.Parse("""[ { "Name": "Duration", "Type": "TimeSpan" }, { "Name": "Ref", "Type": "Guid?" }, { "Name": "Ref2", "Type": "Guid?" } ]""").Children());
        });
        await run.Ok("Catalog.Add", new { Title = "Pen", Quantity = 1, Duration = "01:30:00", ExpiresAt = new DateTime(2030, 5, 1, 0, 0, 0, DateTimeKind.Utc), Attributes = new { color = "red" }, Ref = Guid.NewGuid() });
        var ink = await run.Ok("Catalog.Add", new { Title = "Ink", Quantity = 1, Duration = "00:10:00" });
        // Ink was added without Ref, so the nullable Guid comes back as JSON null.
        Assert.Equal(JTokenType.Null, ink["Model"]!["Ref"]!.Type);

        // Wraps one condition in an And group and returns the titles of the matching models.
        async Task<string[]> Titles(string name, string type, string compare, object value) => (await run.Ok("Catalog.QueryFilter",
            new { Filter = new { Operator = "And", Conditions = new[] { new { Name = name, Type = type, Compare = compare, Value = value } } } }))["Models"]!.Select(x => x.Value<string>("Title")).ToArray();
        Assert.Equal(["Pen"], await Titles("Duration", "TimeSpan", "GreaterThan", "01:00:00"));
        // ExpiresAt.Year reads a member of the stored date. Ink has no ExpiresAt, yet the query
        // still succeeds, with Pen as its only match.
        Assert.Equal(["Pen"], await Titles("ExpiresAt.Year", "int", "Equal", 2030));
        // Values are read from each record's own Attributes at this JSON path; only Ink, which has
        // no Attributes, passes.
        Assert.Equal(["Ink"], await Titles("Title", "string", "JsonNotIn", "$.Attributes.color"));
    }

    [Fact]
    public async Task ValidationPublishesFieldErrorsAndStoresNothing()
    {
        await using var run = await HostRun.StartAsync("static", HostRun.Only("Product"));

        // A 51-character Title breaks the 50-character limit and Quantity 0 is rejected; both
        // errors are published together, in this order.
        var (code, json) = await run.Run("Catalog.Add", new { Title = new string('x', 51), Quantity = 0 });
        Assert.Equal(("Error", "Validation"), (code, json.Value<string>("Code")));
        Assert.Equal(["Title", "Quantity"], json["Data"]!.Select(x => x.Value<string>("Path")));
        // The second model lacks Quantity, so the error path is indexed into the list. The valid
        // first model is not stored either, as the count below shows.
        var missing = await run.Run("Catalog.AddList", new { Models = new object[] { new { Title = "Pen", Quantity = 1 }, new { Title = "Ink" } } });
        Assert.Equal("Models[1].Quantity", Assert.Single(missing.Json["Data"]!).Value<string>("Path"));
        Assert.Equal(0L, await run.Scalar("select count(*) from products"));

        var pen = await run.Ok("Catalog.Add", new { Title = "Pen", Quantity = 1 });
        await run.Ok("Catalog.Update", new { Model = new { Id = pen["Model"]!.Value<long>("Id"), Price = 4m } });
        // Length limits still apply when Update sends only some fields.
        var tooLong = await run.Run("Catalog.Update", new { Model = new { Id = pen["Model"]!.Value<long>("Id"), Title = new string('x', 51) } });
        Assert.Equal("Validation", tooLong.Json.Value<string>("Code"));
    }

    [Fact]
    public async Task AddBreakingAUniqueIndexPublishesDuplicate()
    {
        await using var run = await HostRun.StartAsync("static", HostRun.Only("Product"));
        // The index is added through SQL after the host created the table, so the clash is raised
        // by the database.
        await run.Scalar("create unique index ux_products_title on products(title)");
        await run.Ok("Catalog.Add", new { Title = "Pen", Quantity = 1 });

        var (code, json) = await run.Run("Catalog.Add", new { Title = "Pen", Quantity = 2 });

        Assert.Equal(("Error", "ProductEntityDuplicate"), (code, json.Value<string>("Code")));
        // The rejected add leaves a single model listed.
        Assert.Single((await run.Ok("Catalog.GetAll", new { }))["Models"]!);
    }
}
