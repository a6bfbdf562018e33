/*
 * Emits C# source for the model's EF Core DbContext with one DbSet of the generated entity,
 * applying the generated configuration class; the second constructor builds Npgsql options from a
 * bare connection string with lower-case naming. Doubled braces in the template come out as single
 * braces in the generated code.
 */
using GarsaTec.Definitions;
using GarsaTec.Settings;
using GarsaTec.Syntax.Common;

namespace GarsaTec.Syntax.Simple
{
    public class ContextSyntax : ISyntax
    {
        public string GetSyntax(ModelConfig model)
        {
            return $@"public class {SyntaxHelper.Context(model)} : DbContext
                {{
                    public DbSet<{SyntaxHelper.Entity(model)}> {SyntaxHelper.Collection(model)} {{ get; set; }}

                    public {SyntaxHelper.Context(model)}(DbContextOptions<{SyntaxHelper.Context(model)}> options) : base(options) {{ }}
                    public {SyntaxHelper.Context(model)}(string connection) : base(new DbContextOptionsBuilder<{SyntaxHelper.Context(model)}>().UseNpgsql(connection).UseLowerCaseNamingConvention().Options) {{ }}

                    protected override void OnModelCreating(ModelBuilder modelBuilder)
                    {{
                        modelBuilder.ApplyConfiguration(new {SyntaxHelper.Configuration(model)}());
                    }}
                }}";
        }
    }
}
