/*
 * Turns a ModelConfig into a loaded in-memory assembly: source text from SyntaxBuilder is parsed,
 * compiled as a release-mode library against references gathered from the process plus a fixed set
 * of Roslyn, Entity Framework Core, Npgsql and runtime assemblies, and emitted to a memory stream.
 * Compile errors become an exception whose message lists the failing diagnostics. The assembly is
 * loaded into its own collectible AssemblyLoadContext, and the source, assembly, context and raw
 * image are returned together.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Emit;
using Microsoft.CodeAnalysis.Scripting;
using SAL.API;
using GarsaTec.Implementations;
using GarsaTec.Settings;
using GarsaTec.Syntax;
using GarsaTec.Syntax.Common;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading.Tasks;

namespace GarsaTec.Infrastructure;

public static class GenericAssemblyBuilder
{
    public static async Task<CRUDAssembly> GetAssemblyAsync(ModelConfig model, string? suffix = null)
    {
        try
        {
        var syntax = SyntaxBuilder.GetSyntaxTree(model, suffix);
        var tree = CSharpSyntaxTree.ParseText(syntax);
        var compilationOptions = new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary,
            optimizationLevel: OptimizationLevel.Release,
            assemblyIdentityComparer: DesktopAssemblyIdentityComparer.Default);

        var references = CompilationReferences();

        var compilation = CSharpCompilation.Create(SyntaxHelper.AssemblyName(model, suffix), [ tree ], references: references, compilationOptions);

        await using var ms = new MemoryStream();
        // Emit reports compile errors through Success rather than throwing, so the check must come
        // before loading.
        var result = compilation.Emit(ms);

        if (!result.Success)
        {
            throw new Exception(Diagnostic(result));
        }

        // Emit leaves the position at the end of the image; rewinding lets LoadFromStream read it
        // from the start.
        ms.Seek(0, SeekOrigin.Begin);

        // A null name and isCollectible true give each model its own context, which can later be
        // unloaded to release the assembly.
        var context = new AssemblyLoadContext(null, true);

        return new CRUDAssembly
        {
            Syntax = syntax,
            Assembly = context.LoadFromStream(ms),
            Context = context,
            Image = ms.ToArray()
        };
        }
        catch(Exception ex)
        {
            // Any failure writes a message, the model as indented JSON and the exception to the
            // console, then rethrows the original exception.
            Console.WriteLine("Ошибка в модели");
            Console.WriteLine(model.ToIndentedJson());
            Console.WriteLine(ex);
            throw;
        }

    }

    static string Diagnostic(EmitResult result)
    {
        // Warnings promoted to errors count as failures too; each is formatted as its id and
        // message, one per line.
        var failures = result.Diagnostics.Where(diagnostic => diagnostic.IsWarningAsError || diagnostic.Severity == DiagnosticSeverity.Error);
        return string.Join("\n", failures.Select(x => $"{x.Id}: {x.GetMessage()}"));
    }

    static IEnumerable<MetadataReference> CompilationReferences()
    {
        var references = new List<MetadataReference>();

        // Assemblies without a file Location cannot be referenced from disk and are skipped; when
        // several versions of one name are loaded, only the highest is kept.
        var stdAssemblies = AppDomain.CurrentDomain.GetAssemblies()
            .Where(a => !string.IsNullOrEmpty(a.Location))
            .GroupBy(a => a.GetName().Name)
            .Select(g => g.OrderByDescending(a => a.GetName().Version).First());

        references.AddRange(stdAssemblies.Select(a => MetadataReference.CreateFromFile(a.Location)));
        
        // Added explicitly so the generated code compiles even if these assemblies are not yet
        // loaded into the process.
        references.Add(MetadataReference.CreateFromFile(typeof(object).Assembly.Location));
        references.Add(MetadataReference.CreateFromFile(typeof(ScriptOptions).Assembly.Location));
        references.Add(MetadataReference.CreateFromFile(typeof(Microsoft.CodeAnalysis.CSharp.Scripting.CSharpScript).Assembly.Location));
        references.Add(MetadataReference.CreateFromFile(typeof(Microsoft.EntityFrameworkCore.NamingConventionsExtensions).Assembly.Location));
        references.Add(MetadataReference.CreateFromFile(typeof(Microsoft.EntityFrameworkCore.NpgsqlDbContextOptionsBuilderExtensions).Assembly.Location));
        references.Add(MetadataReference.CreateFromFile(typeof(Microsoft.EntityFrameworkCore.RelationalEntityTypeBuilderExtensions).Assembly.Location));
        references.Add(MetadataReference.CreateFromFile(typeof(ITypedList).Assembly.Location));
        references.Add(MetadataReference.CreateFromFile(typeof(Microsoft.CSharp.RuntimeBinder.Binder).Assembly.Location));
        references.Add(
            MetadataReference.CreateFromFile(Assembly.Load(
                    "netstandard, Version=2.0.0.0")
                .Location));

        return references.Distinct();
    }
}
