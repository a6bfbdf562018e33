/*
 * Emits a history-style entity pair for a model, plus their Entity Framework Core configurations,
 * as one C# source string. The main entity holds fixed columns (key, name, flags, creation time)
 * and a DetailId pointing at one detail row. The model's own properties appear only on the detail
 * entity. The configurations link the pair both ways: DetailId selects a single detail through
 * HasOne, and EntityId on detail rows gathers the HistoryDetails collection through HasMany.
 */
using System.Linq;
using GarsaTec.Settings;
using GarsaTec.Definitions;
using GarsaTec.Syntax.Common;

namespace GarsaTec.Syntax.DapperHistory;

public class EntitySyntax : ISyntax
{
    /// <summary>
    /// The key name is lowered for the column, so KeyName "OrderId" yields
    /// HasColumnName("orderid"). With Identity true the statement just ends with a semicolon;
    /// otherwise .ValueGeneratedNever() is appended so EF Core uses the supplied key instead of
    /// expecting a generated one. The detail table is the main table name plus "_details", and its
    /// EntityId maps to the lowered SyntaxHelper.Id name.
    /// </summary>
    public string GetSyntax(ModelConfig model)
    {
        // HistoryDetails starts as an empty list in the emitted code, so callers can append
        // without a null check. The model's KeyType is pasted in as text and must be a valid C#
        // type name. Only properties typed exactly JObject, JArray, DateTime or DateTime? get the
        // helper's column conventions.
        return $@"
                public class {SyntaxHelper.Entity(model)} : IHistoryEntity<{SyntaxHelper.Entity(model , "Detail")}, {model.KeyType}>
                {{
                    public {model.KeyType}                                  Id             {{ get; set; }}
                    public string                                Name           {{ get; set; }}
                    public bool                                  Enabled        {{ get; set; }}
                    public bool                                  Deleted        {{ get; set; }}
                    public DateTime?                             Created        {{ get; set; }}
                    public long?                                 DetailId       {{ get; set; }}
                    public {SyntaxHelper.Entity(model , "Detail")}              Details        {{ get; set; }}
                    public List<{SyntaxHelper.Entity(model , "Detail")}>        HistoryDetails {{ get; set; }} = new List<{SyntaxHelper.Entity(model , "Detail")}>();
                                 
                }}
                public class {SyntaxHelper.Entity(model , "Detail")} : IHistoryDetailEntity<{model.KeyType}>
                {{
                    public string    Name           {{ get; set; }}
                    public long      DetailId       {{ get; set; }}
                    public {model.KeyType}      EntityId       {{ get; set; }}
                    public DateTime? Created        {{ get; set; }}

                    {SyntaxHelper.Join(SyntaxHelper.GetProperties(model).Select(x => SyntaxHelper.ToSyntax(x)))}                    
                }}

                public class {SyntaxHelper.Configuration(model)} : IEntityTypeConfiguration<{SyntaxHelper.Entity(model)}>
                {{
                    public void Configure(EntityTypeBuilder<{SyntaxHelper.Entity(model)}> builder)
                    {{
                        builder.HasKey(x => x.Id);
                        builder.Property(x => x.Id).HasColumnName(""{model.KeyName.ToLower()}""){(model.Identity ? ";" : ".ValueGeneratedNever();")};
                        builder.HasOne(x => x.Details).WithMany().HasForeignKey(x => x.DetailId);
                        builder.HasMany(x => x.HistoryDetails).WithOne().HasForeignKey(x => x.EntityId);                        
                        builder.ToTable(""{SyntaxHelper.ToTable(model)}"");
                    }}
                }}

                public class {SyntaxHelper.Configuration(model , "Detail")} : IEntityTypeConfiguration<{SyntaxHelper.Entity(model , "Detail")}>
                {{
                    public void Configure(EntityTypeBuilder<{SyntaxHelper.Entity(model , "Detail")}> builder)
                    {{      
                        builder.ToTable(""{SyntaxHelper.ToTable(model)}_details"");                    
                        builder.HasKey(x => x.DetailId);
                        builder.Property(x => x.EntityId).HasColumnName(""{SyntaxHelper.Id(model).ToLower()}"");
                  
                        {SyntaxHelper.Join(SyntaxHelper.GetProperties(model).Where(x => x.Type == "JObject").Select(x => SyntaxHelper.GetJObjectConvention(x)))}  
                        {SyntaxHelper.Join(SyntaxHelper.GetProperties(model).Where(x => x.Type == "JArray").Select(x => SyntaxHelper.GetJArrayConvention(x)))} 
                        {SyntaxHelper.Join(SyntaxHelper.GetProperties(model).Where(x => x.Type == "DateTime" || x.Type == "DateTime?").Select(x => SyntaxHelper.GetDateConvention(x)))}                                          
                    }}
                }}
                ";
    }
}
