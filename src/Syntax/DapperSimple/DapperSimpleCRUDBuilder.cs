/*
 * Assembles one complete generated source file for a model. It writes a fixed block of using
 * directives, then a namespace holding the output of each part generator in list order: entity and
 * configuration, context, repository, then command handlers. The constructor fixes both lists, and
 * GetSyntaxTree only reads them, so one builder can render any number of models.
 */
using GarsaTec.Definitions;
using GarsaTec.Settings;
using GarsaTec.Syntax.Common;
using System.Collections.Generic;
using System.Linq;

namespace GarsaTec.Syntax.DapperSimple;

public class DapperSimpleCRUDBuilder : ISyntaxBuilder
{
    /// <summary>
    /// Part generators, joined with newlines inside the generated namespace; reordering them
    /// reorders the emitted code.
    /// </summary>
    private IList<ISyntax> Syntaxes { get; }
    private string[] Usings { get; }

    public DapperSimpleCRUDBuilder()
    {
        // Every generated file gets exactly these directives, so the types named in the emitted
        // code must be reachable through one of them.
        Usings = new[]
        {
            "using System;",
            "using Npgsql;",
            "using Newtonsoft.Json.Linq;",
            "using Newtonsoft.Json.Schema;",
            "using System.Linq;",
            "using System.Collections.Generic;",
            "using Microsoft.EntityFrameworkCore;",
            "using System.Threading.Tasks;",
            "using Microsoft.EntityFrameworkCore.Metadata.Builders;",
            "using SAL.Infrastructure;",
            "using SAL.API;",
            "using GarsaTec.Definitions;",
            "using GarsaTec.Settings;",
            "using GarsaTec.Implementations;",
            "using GarsaTec.Implementations.Conditions;",
            "using GarsaTec.Implementations.Validation;",
            "using GarsaTec.Syntax.Common;",
        };

        Syntaxes = new List<ISyntax>
        {
            new EntitySyntax(),
            new ContextSyntax(),
            new RepositorySyntax(),
            new HandlerSyntax(),
        };
    }

    public string GetSyntaxTree(ModelConfig model, string suffix = null)
    {
        // suffix is passed only to SyntaxHelper.AssemblyName, whose result becomes the generated
        // namespace name.
        return $$"""
                    {{SyntaxHelper.Join(Usings)}}
                    namespace {{SyntaxHelper.AssemblyName(model, suffix)}} 
                    {
                        {{string.Join("\n", Syntaxes.Select(x => x.GetSyntax(model)))}}
                    }
                    """;
    }
}
