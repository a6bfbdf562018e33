/*
 * Emits the entity class for a model and a matching EF Core configuration class. The entity has an
 * Id of the model's key type plus one property per model property. The configuration maps the
 * table, the key column, and extra conventions for JSON and date properties.
 */
using System.Linq;
using Newtonsoft.Json;
using SAL.API.Schema;
using GarsaTec.Definitions;
using GarsaTec.Settings;
using GarsaTec.Syntax.Common;

namespace GarsaTec.Syntax.DapperSimple;
public class EntitySyntax : ISyntax
{
    /// <summary>
    /// The key column name is lower-cased, and when model.Identity is false the Id is marked
    /// ValueGeneratedNever. For example, KeyName "UserId" with Identity false yields
    /// HasColumnName("userid").ValueGeneratedNever();. Only properties typed exactly "JObject",
    /// "JArray", "DateTime" or "DateTime?" get convention lines.
    /// </summary>
    public string GetSyntax(ModelConfig model)
    {
        return $@"
                public class {SyntaxHelper.Entity(model)} : IEntity<{model.KeyType}> 
                {{
                    public {model.KeyType} Id {{ get; set; }}
                    {SyntaxHelper.Join(SyntaxHelper.GetProperties(model).Select(x => SyntaxHelper.ToSyntax(x)))} 
                }}
               
                public class {SyntaxHelper.Configuration(model)} : IEntityTypeConfiguration<{SyntaxHelper.Entity(model)}>
                {{
                    public void Configure(EntityTypeBuilder<{SyntaxHelper.Entity(model)}> builder)
                    {{
                        builder.ToTable(""{SyntaxHelper.ToTable(model)}"");
                        builder.HasKey(x => x.Id);
                        builder.Property(x => x.Id)
                               .HasColumnName(""{model.KeyName.ToLower()}""){(model.Identity ? ";" : ".ValueGeneratedNever()")};

                       {SyntaxHelper.Join(SyntaxHelper.GetProperties(model).Where(x => x.Type == "JObject").Select(x => SyntaxHelper.GetJObjectConvention(x)))}  
                       {SyntaxHelper.Join(SyntaxHelper.GetProperties(model).Where(x => x.Type == "JArray").Select(x => SyntaxHelper.GetJArrayConvention(x)))} 
                       {SyntaxHelper.Join(SyntaxHelper.GetProperties(model).Where(x => x.Type == "DateTime" || x.Type == "DateTime?").Select(x => SyntaxHelper.GetDateConvention(x)))}  
                    }}
                }}
                ";
    }
}
