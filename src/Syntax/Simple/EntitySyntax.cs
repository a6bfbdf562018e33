/*
 * Emits source for the entity class, which has an Id of the model's key type plus one property per
 * configured field, and for its EF Core configuration, which maps table, key column and JSON or
 * date conventions.
 */
using System.Linq;
using GarsaTec.Definitions;
using GarsaTec.Settings;
using GarsaTec.Syntax.Common;

namespace GarsaTec.Syntax.Simple
{
    public class EntitySyntax : ISyntax
    {
        public string GetSyntax(ModelConfig model)
        {
            // The key column name is lower-cased, and when Identity is false ValueGeneratedNever
            // is appended so the Id comes from input, e.g. key "UserId" gives
            // .HasColumnName("userid").ValueGeneratedNever(); only JObject, JArray, DateTime and
            // DateTime? properties get extra convention lines.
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
                               .HasColumnName(""{model.KeyName.ToLower()}""){((model.Identity) ? ";" : ".ValueGeneratedNever()")};                   

                       {SyntaxHelper.Join(SyntaxHelper.GetProperties(model).Where(x => x.Type == "JObject").Select(x => SyntaxHelper.GetJObjectConvention(x)))}  
                       {SyntaxHelper.Join(SyntaxHelper.GetProperties(model).Where(x => x.Type == "JArray").Select(x => SyntaxHelper.GetJArrayConvention(x)))} 
                       {SyntaxHelper.Join(SyntaxHelper.GetProperties(model).Where(x => x.Type == "DateTime" || x.Type == "DateTime?").Select(x => SyntaxHelper.GetDateConvention(x)))}  
                    }}
                }}
                ";
        }
    }
}
