/*
 * Assembles the full source for a Simple-type model: a fixed set of using directives followed by
 * one namespace holding the entity and configuration, context, repository and handler classes.
 */
using System.Collections.Generic;
using System.Linq;
using GarsaTec.Definitions;
using GarsaTec.Syntax.Common;
using GarsaTec.Syntax.Simple.Handlers;
using GarsaTec.Settings;

namespace GarsaTec.Syntax.Simple
{
    public class SimpleCRUDBuilder : ISyntaxBuilder
    {
        private IList<ISyntax> Syntaxes { get; }

        private string[] Usings { get; }

        public SimpleCRUDBuilder()
        {
            // The generated fragments carry no using directives of their own, so the namespaces
            // they rely on, such as EF Core and Newtonsoft.Json, are listed here once.
            Usings = new[]{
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
                    "using GarsaTec.Syntax.Common;"
                };

            // List order is output order: entity, context, repository, then handlers.
            Syntaxes = new List<ISyntax>
            {
              new EntitySyntax() ,  
              new ContextSyntax(),
              new RepositorySyntax(),             
              new HandlerSyntax()
            };
        }

        public string GetSyntaxTree(ModelConfig model,string suffix = null)
        {
            // The namespace comes from AssemblyName with the optional suffix, so different
            // suffixes put one model's classes into different namespaces.
            return $@"
                    {SyntaxHelper.Join(Usings)}
                    namespace {SyntaxHelper.AssemblyName(model,suffix)} 
                    {{
                        {string.Join("\n", Syntaxes.Select(x => x.GetSyntax(model)))}
                    }}
                    ";

        }
    }
}
