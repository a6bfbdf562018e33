/*
 * Compiles C# lambda text into entity predicates with Roslyn scripting and caches each result per
 * entity type and query text, so repeated queries skip compilation.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;
using Newtonsoft.Json.Linq;
using GarsaTec.Definitions;

namespace GarsaTec.Infrastructure;

public static class GenericQuery
{
    private static readonly ConcurrentDictionary<(Type, string), object> Predicates = new();

    private static (Type, string) GetKey<T>(string query) => (typeof(T), query);

    /// <summary>
    /// The query must evaluate to Func&lt;TEntity, bool&gt;, such as x =&gt; x.Count &gt; 0, and
    /// metadata must reference TEntity's assembly. Concurrent first calls may both compile; TryAdd
    /// keeps the first delegate.
    /// </summary>
    public static async Task<Func<TEntity, bool>> CreatePredicate<TEntity, TKey>(string query,MetadataReference metadata)
        where TEntity : IEntity<TKey>
    {
        var key = GetKey<TEntity>(query);
        if(Predicates.TryGetValue(key, out var result))
        {
           return (Func<TEntity, bool>)result;
        }

        var script = ScriptOptions.Default
            .AddReferences(typeof(System.Linq.Expressions.ParameterExpression).Assembly.Location)
            .AddReferences(typeof(Newtonsoft.Json.Linq.JToken).Assembly.Location)
            .AddReferences(metadata)
            .AddImports("Newtonsoft.Json.Linq") 
            .AddImports("System.Collections.Generic")
            .AddImports(["System.Linq"]);

        var function = await CSharpScript.EvaluateAsync<Func<TEntity, bool>>(query, script);

        Predicates.TryAdd(key, function);

        Console.WriteLine($"Current Count = {Predicates.Count}");

        return function;
    }
}
