/*
 * Runs one set of checks, a Theory, over the History model Contract (service Billing) and the
 * DapperHistory model Tariff (service Pricing). It covers versioned updates read back by date,
 * ChangeActivity's toggling of the enabled flag and setting of Deleted, a CRUD round trip that
 * survives a host restart, and an AddList that breaks a unique index. NewModel and Amount pick
 * each model's own field names, so every test body is shared.
 */
using Newtonsoft.Json.Linq;

namespace GarsaTec.Tests;

/// <summary>
/// History (EF Core and cache) and DapperHistory (SQL) models answer the same commands alike.
/// </summary>
public class HistoryModelTests
{
    /// <summary>
    /// Each pair gives a model name and the command prefix its handlers answer to.
    /// </summary>
    public static TheoryData<string, string> Models => new() { { "Contract", "Billing" }, { "Tariff", "Pricing" } };

    private static object NewModel(string model, string name, long amount) => model == "Contract"
        ? new { Name = name, Number = "C-" + amount, Amount = amount }
        : new { Name = name, Code = "T" + amount, Level = amount };

    private static string Amount(string model) => model == "Contract" ? "Amount" : "Level";

    [Theory, MemberData(nameof(Models))]
    public async Task VersionedUpdateKeepsEveryVersionForGetHistory(string model, string service)
    {
        await using var run = await HostRun.StartAsync("static", HostRun.Only(model));
        var amount = Amount(model);
        var first = (await run.Ok(service + ".Add", NewModel(model, "Basic", 1)))["Model"]!;
        var id = first.Value<long>("Id");

        // Without CreateHistory the update overwrites the current version in place. Name must
        // survive because it is not sent.
        var inPlace = await run.Ok(service + ".Update", new JObject { ["CreateHistory"] = false, ["Model"] = new JObject { ["Id"] = id, [amount] = 2 } });
        Assert.Equal(("Basic", 2), (inPlace["Model"]!.Value<string>("Name"), inPlace["Model"]!.Value<int>(amount)));
        var firstUpdated = inPlace["Model"]!.Value<DateTime>("Updated");
        await Task.Delay(50);
        var second = await run.Ok(service + ".Update", new JObject { ["CreateHistory"] = true, ["Model"] = new JObject { ["Id"] = id, [amount] = 3 } });
        Assert.Equal(("Basic", 3), (second["Model"]!.Value<string>("Name"), second["Model"]!.Value<int>(amount)));
        await run.Ok(service + ".UpdateList", new JObject { ["CreateHistory"] = true, ["Models"] = new JArray(new JObject { ["Id"] = id, [amount] = 4 }) });

        var histories = (await run.Ok(service + ".GetHistories", new { Id = id }))["Models"]!;
        // The added version (1) was overwritten in place, so three versions remain: 2, then 3 and
        // 4, which both come from updates with CreateHistory set.
        Assert.Equal([2, 3, 4], histories.Select(x => x.Value<int>(amount)).Order());
        // Halfway between the two Updated times only version 2 is in effect. A date one day before
        // Created has no version at all and must give NotFound.
        var between = firstUpdated + (second["Model"]!.Value<DateTime>("Updated") - firstUpdated) / 2;
        var old = await run.Ok(service + ".GetHistory", new { Id = id, Date = between });
        Assert.Equal(2, old["Model"]!.Value<int>(amount));
        var before = await run.Run(service + ".GetHistory", new { Id = id, Date = first.Value<DateTime>("Created").AddDays(-1) });
        Assert.Equal(model + "EntityNotFound", before.Json.Value<string>("Code"));
        Assert.Equal(4, (await run.Ok(service + ".Get", new { Id = id }))["Model"]!.Value<int>(amount));
    }

    [Theory, MemberData(nameof(Models))]
    public async Task ChangeActivityTogglesEnabledOrSetsDeleted(string model, string service)
    {
        await using var run = await HostRun.StartAsync("static", HostRun.Only(model));
        var ids = (await run.Ok(service + ".AddList", new { Models = new[] { NewModel(model, "A", 1), NewModel(model, "B", 2) } }))["Models"]!
            .Select(x => x.Value<long>("Id")).ToArray();

        var toggled = await run.Ok(service + ".ChangeActivity", new { Id = ids[0] });
        var deleted = await run.Ok(service + ".ChangeActivity", new { Id = ids[0], Deleted = true });
        var list = await run.Ok(service + ".ChangeActivityList", new { Ids = ids });

        // Contract's ChangeActivity answer names the flag Active and Tariff's names it Enabled,
        // while Get reports Enabled for both.
        var enabled = model == "Contract" ? "Active" : "Enabled";
        // Traced: the first call turns a new row's flag from false to true. The call with Deleted
        // sets Deleted and leaves the flag as it is. The list call then flips row 0 back to false
        // and row 1 to true.
        Assert.Equal((true, false), (toggled.Value<bool>(enabled), toggled.Value<bool>("Deleted")));
        Assert.Equal((true, true), (deleted.Value<bool>(enabled), deleted.Value<bool>("Deleted")));
        Assert.Equal([false, true], list["Models"]!.OrderBy(x => x.Value<long>("Id")).Select(x => x.Value<bool>(enabled)));
        var stored = (await run.Ok(service + ".Get", new { Id = ids[0] }))["Model"]!;
        Assert.Equal((false, true), (stored.Value<bool>("Enabled"), stored.Value<bool>("Deleted")));
    }

    [Theory, MemberData(nameof(Models))]
    public async Task CrudRoundTripOverBothTables(string model, string service)
    {
        await using var run = await HostRun.StartAsync("static", HostRun.Only(model));
        var table = model == "Contract" ? "contracts" : "tariffs";
        var ids = (await run.Ok(service + ".AddList", new { Models = new[] { NewModel(model, "A", 1), NewModel(model, "B", 2), NewModel(model, "C", 3) } }))["Models"]!
            .Select(x => x.Value<long>("Id")).ToArray();
        await run.Ok(service + ".Update", new JObject { ["Model"] = new JObject { ["Id"] = ids[1], ["Name"] = "B2" } });

        // The rows, including the renamed B2, must still be readable once the host has restarted.
        await run.RestartAsync("static");
        Assert.Equal(["A", "B2", "C"], (await run.Ok(service + ".GetList", new { Ids = ids }))["Models"]!.OrderBy(x => x.Value<long>("Id")).Select(x => x.Value<string>("Name")));
        // Amount or Level of at least 2 matches B2 and C, which is a total of 2. Sorted by Name
        // descending, Limit 1 keeps C. Only the Contract model is queried here.
        var filter = JObject.Parse($$"""{ "Filter": { "Operator": "Or", "Conditions": [ { "Name": "{{Amount(model)}}", "Type": "long", "Compare": "GreaterThanOrEqual", "Value": 2 } ] }, "OrderBy": { "Name": "Name", "Desc": true }, "Limit": 1 }""");
        if (model == "Contract")
        {
            var found = await run.Ok(service + ".QueryFilter", filter);
            Assert.Equal((2, "C"), (found.Value<int>("TotalCount"), found["Models"]![0]!.Value<string>("Name")));
        }

        await run.Ok(service + ".Delete", new { Id = ids[0] });
        await run.Ok(service + ".DeleteList", new { Ids = new[] { ids[1] } });
        Assert.Equal([ids[2]], (await run.Ok(service + ".GetAll", new { }))["Models"]!.Select(x => x.Value<long>("Id")));
        await run.Ok(service + ".DeleteAll", new { });
        // DeleteAll must also empty the details table, named after the model's table with
        // "_details" added.
        Assert.Equal(0L, await run.Scalar($"select count(*) from {table}_details"));
    }

    [Theory, MemberData(nameof(Models))]
    public async Task AddListBreakingAUniqueIndexPublishesDuplicateAndKeepsNothing(string model, string service)
    {
        await using var run = await HostRun.StartAsync("static", HostRun.Only(model));
        // The unique index on the detail name makes the second "A" in the list collide with the
        // first.
        await run.Scalar($"create unique index ux_details_name on {(model == "Contract" ? "contracts" : "tariffs")}_details(name)");

        var (code, json) = await run.Run(service + ".AddList", new { Models = new[] { NewModel(model, "A", 1), NewModel(model, "A", 2) } });

        Assert.Equal(("Error", model + "EntityDuplicate"), (code, json.Value<string>("Code")));
        // After the Duplicate error, GetAll is expected to be empty, so the first row of the list
        // must not be kept either.
        Assert.Empty((await run.Ok(service + ".GetAll", new { }))["Models"]!);
    }
}
