/*
 * Drives the Customer and Tariff models over SQL through the host's command lines. It checks a
 * full CRUD round trip, the duplicate and not-found error codes, and filtered queries with paging,
 * a total count and a sort column that is rejected. It also checks raw SQL with the table
 * placeholders, and history versions kept under a renamed key. Where the test needs to set up or
 * inspect the database directly, it runs SQL through Scalar.
 */
using Newtonsoft.Json.Linq;

namespace GarsaTec.Tests;

public class DapperModelTests
{
    [Fact]
    public async Task DapperSimpleCrudRoundTrip()
    {
        await using var run = await HostRun.StartAsync("static", HostRun.Only("Customer"));
        var ann = (await run.Ok("Crm.Add", new { Email = "ann@example.com", Age = 30, Profile = new { vip = true } }))["Model"]!;
        var ids = (await run.Ok("Crm.AddList", new { Models = new[] { new { Email = "bob@example.com", Age = 40 }, new { Email = "cid@example.com", Age = 50 } } }))["Models"]!
            .Select(x => x.Value<long>("Id")).ToArray();
        var annId = ann.Value<long>("Id");
        // The index is created only after the three rows exist. A second Add with Ann's email must
        // then fail, with the model name plus "EntityDuplicate" as its code.
        await run.Scalar("create unique index ux_customers_email on customers(email)");
        Assert.Equal("CustomerEntityDuplicate", (await run.Run("Crm.Add", new { Email = "ann@example.com", Age = 31 })).Json.Value<string>("Code"));

        Assert.True((await run.Ok("Crm.Get", new { Id = annId }))["Model"]!["Profile"]!.Value<bool>("vip"));
        await run.Ok("Crm.Update", new { Model = new { Id = annId, Balance = 20m } });
        await run.Ok("Crm.UpdateList", new { Models = new[] { new { Id = ids[0], Age = 41 } } });
        var got = (await run.Ok("Crm.GetList", new { Ids = new[] { annId, ids[0] } }))["Models"]!.OrderBy(x => x.Value<long>("Id")).ToArray();
        Assert.Equal((20m, "ann@example.com", 41), (got[0].Value<decimal>("Balance"), got[0].Value<string>("Email"), got[1].Value<int>("Age")));
        // Three rows are stored, so Limit 2 must cut the answer to two.
        Assert.Equal(2, (await run.Ok("Crm.GetAll", new { Limit = 2 }))["Models"]!.Count());

        await run.Ok("Crm.Delete", new { Id = annId });
        await run.Ok("Crm.DeleteList", new { Ids = new[] { ids[0] } });
        Assert.Equal("CustomerEntityNotFound", (await run.Run("Crm.Get", new { Id = annId })).Json.Value<string>("Code"));
        Assert.Equal(1L, await run.Scalar("select count(*) from customers"));
        await run.Ok("Crm.DeleteAll", new { });
        Assert.Empty((await run.Ok("Crm.GetAll", new { }))["Models"]!);
    }

    [Fact]
    public async Task DapperSimpleQueryFilterRendersSqlWithPagingAndCount()
    {
        await using var run = await HostRun.StartAsync("static", HostRun.Only("Customer"));
        await run.Ok("Crm.AddList", new
        {
            Models = new object[]
            {
                new { Email = "ann@example.com", Age = 30, BornAt = new DateTime(1996, 5, 1, 0, 0, 0, DateTimeKind.Utc) },
                new { Email = "bob@example.com", Age = 41 }, new { Email = "cid@example.com", Age = 50 }, new { Email = "dan@example.com", Age = 70 }
            }
        });
        // Traced over Ages 30, 41, 50 and 70: ">= 30" keeps all four and Between 20..60 keeps 30,
        // 41 and 50. BornAt IsNull then drops Ann, the only row with a birth date. The Or group
        // (starts with "bob", or in the list) keeps Bob and Cid. That gives TotalCount 2; ordered
        // by Age descending they run Cid (50), Bob (41), and Offset 1 with Limit 1 leaves Bob.
        var filter = JObject.Parse("""
            { "Filter": { "Operator": "And", "Conditions": [
                { "Name": "Age", "Type": "int", "Compare": "GreaterThanOrEqual", "Value": 30 },
                { "Name": "Age", "Type": "int", "Compare": "Between", "Value": { "Left": 20, "Right": 60 } },
                { "Name": "BornAt", "Type": "DateTime", "Compare": "IsNull" },
                { "Operator": "Or", "Conditions": [
                    { "Name": "Email", "Type": "string", "Compare": "StartsWith", "Value": "bob" },
                    { "Name": "Email", "Type": "string[]", "Compare": "In", "Value": [ "cid@example.com", "ann@example.com" ] } ] } ] },
              "OrderBy": { "Name": "Age", "Desc": true }, "Limit": 1, "Offset": 1 }
            """);

        var result = await run.Ok("Crm.QueryFilter", filter);
        Assert.Equal((2, "bob@example.com"), (result.Value<int>("TotalCount"), Assert.Single(result["Models"]!).Value<string>("Email")));

        // A sort column carrying SQL text must be refused with an Error, and all four rows must
        // still be there afterwards.
        filter["OrderBy"]!["Name"] = "age; drop table customers";
        Assert.Equal("Error", (await run.Run("Crm.QueryFilter", filter)).Code);
        Assert.Equal(4L, await run.Scalar("select count(*) from customers"));
    }

    [Fact]
    public async Task QuerySqlNamesTheModelsTables()
    {
        await using var run = await HostRun.StartAsync("static", HostRun.Only("Customer", "Tariff"));
        await run.Ok("Crm.AddList", new { Models = new[] { new { Email = "ann@example.com", Age = 30 }, new { Email = "bob@example.com", Age = 41 } } });
        var tariff = (await run.Ok("Pricing.Add", new { Name = "Basic", Code = "B", Level = 1, Fee = 9.5m }))["Model"]!.Value<long>("Id");

        // The bare word "table" here and the braced {table} and {details} below are both expected
        // to resolve to the model's tables. The rows come back keyed by the column names the SQL
        // selects. Only Bob, at age 41, is over 35.
        var customers = await run.Ok("Crm.QuerySql", new { Query = "select email from table where age > 35" });
        var tariffs = await run.Ok("Pricing.QuerySql", new { Query = "select t.id, d.fee from {table} t join {details} d on d.detailid = t.detailid" });

        Assert.Equal("bob@example.com", Assert.Single(customers["Models"]!).Value<string>("email"));
        Assert.Equal((tariff, 9.5m), (Assert.Single(tariffs["Models"]!).Value<long>("id"), tariffs["Models"]![0]!.Value<decimal>("fee")));
    }

    [Fact]
    public async Task DapperHistoryQueryFilterJoinsMainAndDetailColumns()
    {
        await using var run = await HostRun.StartAsync("static", HostRun.Only("Tariff"));
        // The fees are 5, 25 and 35. Tariff "C" then goes through ChangeActivity, which by
        // HistoryModelTests flips a new row's Enabled from false to true.
        var ids = (await run.Ok("Pricing.AddList", new { Models = new[] { new { Name = "A", Code = "A", Level = 1, Fee = 5m }, new { Name = "B", Code = "B", Level = 2, Fee = 25m }, new { Name = "C", Code = "C", Level = 3, Fee = 35m } } }))["Models"]!
            .Select(x => x.Value<long>("Id")).ToArray();
        await run.Ok("Pricing.ChangeActivity", new { Id = ids[2] });

        // Fee above 20 matches B and C, and Enabled false then drops C after its toggle, so one
        // row is left, B. That row has a total of 1 and the id ids[1].
        var result = await run.Ok("Pricing.QueryFilter", JObject.Parse("""
            { "Filter": { "Operator": "And", "Conditions": [
                { "Name": "Fee", "Type": "decimal", "Compare": "GreaterThan", "Value": 20 },
                { "Name": "Enabled", "Type": "bool", "Compare": "Equal", "Value": false } ] },
              "OrderBy": { "Name": "Fee", "Desc": true }, "Limit": 10, "Offset": 0 }
            """));

        Assert.Equal((1, ids[1]), (result.Value<int>("TotalCount"), Assert.Single(result["Models"]!).Value<long>("Id")));
    }

    [Fact]
    public async Task DapperHistoryKeepsVersionsUnderItsOwnKeyNameAndType()
    {
        // The callback changes the first model entry, so its key is stored as Num of type int
        // rather than the default Id.
        await using var run = await HostRun.StartAsync("static", models =>
        {
            HostRun.Only("Tariff")(models);
            models[0]["KeyName"] = "Num";
            models[0]["KeyType"] = "int";
        });
        var num = (await run.Ok("Pricing.Add", new { Name = "A", Code = "A", Level = 1 }))["Model"]!.Value<int>("Num");
        await run.Ok("Pricing.Update", new { CreateHistory = true, Model = new { Num = num, Level = 2 } });

        // With CreateHistory set, the update keeps the added version (Level 1) and the new one
        // (Level 2) side by side. GetHistory for a date a day ahead then returns the latest
        // version.
        var histories = (await run.Ok("Pricing.GetHistories", new { Num = num }))["Models"]!;
        Assert.Equal([(num, 1), (num, 2)], histories.Select(x => (x.Value<int>("Num"), x.Value<int>("Level"))).OrderBy(x => x.Item2));
        Assert.Equal(2, (await run.Ok("Pricing.GetHistory", new { Num = num, Date = DateTime.UtcNow.AddDays(1) }))["Model"]!.Value<int>("Level"));
    }
}
