/*
 * Builds one complete source text for a history model. The text has a fixed block of using
 * directives, then a namespace named by SyntaxHelper.AssemblyName, and inside it the outputs of
 * the entity, context, repository and handler generators joined by newlines.
 */
using GarsaTec.Definitions;
using GarsaTec.Settings;
using GarsaTec.Syntax.Common;
using GarsaTec.Syntax.History;

namespace GarsaTec.Syntax.History
{
    public class HistoryCRUDBuilder : ISyntaxBuilder
    {

        private IList<ISyntax> Syntaxes { get; }
        private string[] Usings { get; }

        public HistoryCRUDBuilder()
        {
            // These imports cover what the generated text references: Newtonsoft JSON types in
            // repositories and handlers, EF Core for the context and configurations, and LINQ and
            // collections for the property and handler code.
            Usings = new[]
            {
                "using System;",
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

            // List order only sets the order of the emitted text. C# does not require types to be
            // declared before they are used, so reordering the list does not change what the
            // output references.
            Syntaxes = new List<ISyntax>()
            {
                new EntitySyntax(),
                new ContextSyntax(),
                new RepositorySyntax(),
                new HandlerSyntax()
            };
        }

        /// <summary>
        /// suffix is passed on to AssemblyName and nowhere else. Because it defaults to null,
        /// callers can omit it.
        /// </summary>
        public string GetSyntaxTree(ModelConfig model , string? suffix = null)
        {
            return $@"
                    {SyntaxHelper.Join(Usings)}
                    namespace {SyntaxHelper.AssemblyName(model , suffix)} 
                    {{
                        {string.Join("\n", Syntaxes.Select(x => x.GetSyntax(model)))}
                    }}
                    ";
        }
    }
}
