/*
 * Assembles one unit of generated C# for a model: a fixed block of using directives, then a
 * namespace whose body is the concatenated output of four ISyntax generators. The constructor
 * fills both lists once and GetSyntaxTree only reads them, so one builder can serve many models.
 */
using System.Collections.Generic;
using System.Linq;
using GarsaTec.Settings;
using GarsaTec.Definitions;
using GarsaTec.Syntax.Common;

namespace GarsaTec.Syntax.DapperHistory;

public class DapperHistoryCRUDBuilder : ISyntaxBuilder
{
    private IList<ISyntax> Syntaxes { get; }

    private string[] Usings { get; }

    public DapperHistoryCRUDBuilder()
    {
        // Emitted code relies on these directives, so dropping one can break compilation where it
        // uses, for instance, DateTime, List<> or DbContext.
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
            "using GarsaTec.Syntax.Common;"
        };

        // The order of this list is the order of the classes in the emitted namespace, joined with
        // newlines.
        Syntaxes = new List<ISyntax>()
        {
            new EntitySyntax(),
            new ContextSyntax(),
            new RepositorySyntax(),
            new HandlerSyntax()
        };
    }

    public string GetSyntaxTree(ModelConfig model, string suffix = null)
    {
        // The suffix reaches only SyntaxHelper.AssemblyName, so it changes the namespace name but
        // not the generated types.
        return $@"
                    {SyntaxHelper.Join(Usings)}
                    namespace {SyntaxHelper.AssemblyName(model , suffix)} 
                    {{
                        {string.Join("\n", Syntaxes.Select(x => x.GetSyntax(model)))}
                    }}
                    ";
    }
}
