/*
 * Checks starting the host from the shipped settings. An unchanged start runs Catalog commands,
 * answers a schema request and rejects unknown commands, while a duplicated model name makes the
 * start throw.
 */
using Newtonsoft.Json.Linq;

namespace GarsaTec.Tests;

public class StartTests
{
    [Fact]
    public async Task StaticStartRegistersEveryModelWithATableAndRunsItsCommands()
    {
        await using var run = await HostRun.StartAsync("static");

        var added = await run.Ok("Catalog.Add", new { Title = "Pen", Quantity = 3, Price = 1.5m });
        var id = added["Model"]!.Value<long>("Id");
        var got = await run.Ok("Catalog.Get", new { Id = id });
        Assert.Equal("Pen", got["Model"]!.Value<string>("Title"));

        // A line with a Schema key in place of Command returns that command's JSON schema,
        // including the 50-character Title limit.
        var schema = Assert.Single(await run.RunLine("{\"Schema\":\"Catalog.Add\"}"));
        Assert.Contains("Title", schema.Json["required"]!.Values<string>());
        Assert.Equal(50, schema.Json["properties"]!["Title"]!.Value<int>("maxLength"));

        var unknown = await run.Run("Notes.Get", new { Id = id });
        Assert.Equal(("Error", "UnknownCommand"), (unknown.Code, unknown.Json.Value<string>("Code")));
        Assert.Equal("Error", (await run.Run("Catalog.Get", new { Id = id + 100 })).Code);
    }

    [Fact]
    public async Task DuplicateModelNamesStopTheStart()
    {
        var error = await Assert.ThrowsAsync<Exception>(() => HostRun.StartAsync("static",
            models => models.Add(models[0].DeepClone())));
        Assert.StartsWith("Дублирующиеся названия моделей Product", error.Message);
    }
}
