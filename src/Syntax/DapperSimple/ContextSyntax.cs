/*
 * Emits, as a source-code string, an Entity Framework Core DbContext class for one model, with one
 * DbSet of the model's entity and the model's configuration class applied when the model is built.
 */
using SAL.API;
using GarsaTec.Definitions;
using GarsaTec.Settings;
using GarsaTec.Syntax.Common;

namespace GarsaTec.Syntax.DapperSimple;
public class ContextSyntax : ISyntax
{
    /// <summary>
    /// The connection-string constructor builds its own options for PostgreSQL through Npgsql with
    /// lower-case naming. It applies the configuration class that EntitySyntax emits under the same
    /// name.
    /// </summary>
    public string GetSyntax(ModelConfig model)
    {
        return $$"""
                public class {{SyntaxHelper.Context(model)}} : DbContext
                {
                    public DbSet<{{SyntaxHelper.Entity(model)}}> {{SyntaxHelper.Collection(model)}} { get; set; }

                    public {{SyntaxHelper.Context(model)}}(DbContextOptions<{{SyntaxHelper.Context(model)}}> options) : base(options) { }
                    public {{SyntaxHelper.Context(model)}}(string connection) : base(new DbContextOptionsBuilder<{{SyntaxHelper.Context(model)}}>().UseNpgsql(connection).UseLowerCaseNamingConvention().Options) { }

                    protected override void OnModelCreating(ModelBuilder modelBuilder)
                    {
                        modelBuilder.ApplyConfiguration(new {{SyntaxHelper.Configuration(model)}}());
                    }
                }
                """;
    }
}
