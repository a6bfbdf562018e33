/*
 * Emits the C# source of an Entity Framework Core DbContext for a history model. The context has
 * one DbSet for the main entity and one for its "Detail" entity, and it applies both configuration
 * classes that EntitySyntax generates.
 */
using GarsaTec.Definitions;
using GarsaTec.Settings;
using GarsaTec.Syntax.Common;

namespace GarsaTec.Syntax.History
{
    public class ContextSyntax : ISyntax
    {
        public string GetSyntax(ModelConfig model)
        {
            // Doubled braces are literal braces in this interpolated verbatim string. The
            // string-only constructor builds Npgsql options with lower-case naming, so the
            // generated repository can create a context from its stored connection string alone.
            return $@"public class {SyntaxHelper.Context(model)} : DbContext
                {{
                    public DbSet<{SyntaxHelper.Entity(model)}>         {SyntaxHelper.Collection(model)}         {{ get; set; }}
                    public DbSet<{SyntaxHelper.Entity(model , "Detail")}> {SyntaxHelper.Collection(model,"Detail")} {{ get; set; }}

                    public {SyntaxHelper.Context(model)}(DbContextOptions<{SyntaxHelper.Context(model)}> options) : base(options) {{ }}
                    public {SyntaxHelper.Context(model)}(string connection) : base(new DbContextOptionsBuilder<{SyntaxHelper.Context(model)}>().UseNpgsql(connection).UseLowerCaseNamingConvention().Options) {{ }}

                    protected override void OnModelCreating(ModelBuilder modelBuilder)
                    {{
                        modelBuilder.ApplyConfiguration(new {SyntaxHelper.Configuration(model)}());
                        modelBuilder.ApplyConfiguration(new {SyntaxHelper.Configuration(model,"Detail")}());
                    }}
                }}";
        }
    }
}
