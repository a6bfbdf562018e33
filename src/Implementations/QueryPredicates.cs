/*
 * Turns C# statement text into a delegate with Roslyn scripting and caches it by that text. The
 * text becomes the body of a lambda taking two dynamic parameters, QueryParams and CRUD, and must
 * return a JObject. For example, "return new JObject();" is compiled as (dynamic QueryParams,
 * dynamic CRUD ) => { return new JObject(); }. The references to Microsoft.CSharp and
 * Newtonsoft.Json let the dynamic member access bind.
 */
using System.Collections.Concurrent;
using System.Linq.Expressions;
using Microsoft.CodeAnalysis.Scripting;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json.Linq;

namespace GarsaTec.Implementations;

public static class QueryPredicates
{
    private static readonly ConcurrentDictionary<string, Func<object, object, JObject>> Predicates = new();
    
    /// <summary>
    /// The key is the text verbatim, so queries that differ only in whitespace compile and cache
    /// separately.
    /// </summary>
    private static string GetKey( string query) => query;

    public static async Task<Func<object, object, JObject>> CreatePredicate(
        string commandQuery)
    {
         var key = GetKey(commandQuery);

        if (Predicates.TryGetValue(key, out var value))
            return value;

        var option = ScriptOptions.Default
            .AddReferences(typeof(ParameterExpression).Assembly.Location)
            .AddReferences(typeof(JObject).Assembly.Location)
           .AddReferences("Microsoft.CSharp")
            .AddImports("Newtonsoft.Json.Linq")
            .AddImports("System.Collections.Generic")
            .AddImports("System.Linq")
            .AddImports("System")
            .AddImports("System.Dynamic")
            .AddImports("Newtonsoft.Json")
            .AddImports("Newtonsoft.Json.Linq")
            .AddImports("System")
            .AddImports("System.Collections.Generic")
            .AddImports("System.Linq")
            .AddImports("System.Text")
        .AddImports("System.Text.RegularExpressions")
        ;


        var res = await Microsoft.CodeAnalysis.CSharp.Scripting.CSharpScript
             .EvaluateAsync<Func<object, object, JObject>>($" (dynamic QueryParams, dynamic CRUD ) => {{ {commandQuery} }}",
                 option);
        
        // Two callers that miss the cache at once both compile. TryAdd keeps the first delegate,
        // but each caller still returns its own.
        _ = Predicates.TryAdd(key, res);
        
        return res;
    }
}
