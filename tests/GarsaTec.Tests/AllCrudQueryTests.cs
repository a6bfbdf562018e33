/*
 * Checks that AllCrudQuery compiles the C# text in Query and runs it with CRUD, a JSON object
 * holding one array of cached rows for each name in ModelNames, and with QueryParams as given. It
 * also checks that a query that does not compile is published as an Error, and that querying
 * leaves the stored rows as they were.
 */
using Newtonsoft.Json.Linq;

namespace GarsaTec.Tests;

public class AllCrudQueryTests
{
    [Fact]
    public async Task QueryRunsOverTheCachedRowsOfTheNamedModels()
    {
        await using var run = await HostRun.StartAsync("static", HostRun.Only("Product", "Contract"));
        await run.Ok("Catalog.AddList", new { Models = new[] { new { Title = "Pen", Quantity = 3 }, new { Title = "Ink", Quantity = 7 }, new { Title = "Map", Quantity = 9 } } });
        await run.Ok("Billing.Add", new { Name = "A", Number = "C-1", Amount = 100 });
        // With min 5, the Quantity values 3, 7 and 9 give big 2; with min 8 they give 1. A model
        // left out of ModelNames has no CRUD entry, so the null-conditional Count yields null for
        // contracts.
        const string query = """
            var products = (JArray)CRUD["Product"];
            return new JObject
            {
                ["models"] = new JArray(((JObject)CRUD).Properties().Select(x => x.Name).OrderBy(x => x)),
                ["contracts"] = ((JArray)CRUD["Contract"])?.Count,
                ["big"] = products.Count(x => (int)x["Quantity"] >= (int)QueryParams["min"])
            };
            """;

        var both = await run.Ok("AllCrudQuery", new { Query = query, ModelNames = new[] { "Product", "Contract" }, QueryParams = new { min = 5 } });
        var one = await run.Ok("AllCrudQuery", new { Query = query, ModelNames = new[] { "Product" }, QueryParams = new { min = 8 } });
        // The test expects the compiler's diagnostics, with their "error CS" codes, in the message
        // of the published Error.
        var broken = await run.Run("AllCrudQuery", new { Query = "return this does not compile;", ModelNames = new[] { "Product" } });

        Assert.True(JToken.DeepEquals(JObject.Parse("""{ "models": [ "Contract", "Product" ], "contracts": 1, "big": 2 }"""), both), both.ToString());
        Assert.True(JToken.DeepEquals(JObject.Parse("""{ "models": [ "Product" ], "contracts": null, "big": 1 }"""), one), one.ToString());
        Assert.Equal("Error", broken.Code);
        Assert.Contains("error CS", broken.Json.Value<string>("Message"));
        // The queries only read the rows, so all three products are still stored.
        Assert.Equal(3, (await run.Ok("Catalog.GetAll", new { }))["Models"]!.Count());
    }
}
