/*
 * Emits a repository class for a history model that derives from SyntaxHelper.BaseRepository and
 * fills in the model-specific steps. It creates a new context from the stored connection string on
 * each CreateContext call, builds main and detail entities from incoming JObjects, applies partial
 * updates and projects entities back to JObjects. Updates are partial: a field is written only
 * when the JSON contains its key. Otherwise the value is copied from the current detail row or
 * left unchanged.
 */
using GarsaTec.Definitions;
using GarsaTec.Settings;
using GarsaTec.Syntax.Common;

namespace GarsaTec.Syntax.History
{
    /// <summary>
    /// CreateEntity sets Id from the JSON only when model.Identity is false. It stamps Created with
    /// UTC now and starts every record with Enabled and Deleted false. CreateDetailEntity copies
    /// Created from the entity when init is true and uses UTC now otherwise. Every other field
    /// comes from the JSON when its key is present, and from entity.Details when it is absent, so
    /// entity.Details must be loaded whenever a key can be missing.
    /// </summary>
    public class RepositorySyntax : ISyntax
    {
        /// <summary>
        /// Both list updaters pair each entity with the first JSON object whose key value equals
        /// entity.Id. UpdateEntities edits the current detail row in place through
        /// UpdateDetailEntity, which also resets its Created to now. UpdateCreateEntities instead
        /// replaces Details with a new detail row built by CreateDetailEntity with init false,
        /// filling absent fields from the previous row. When Identity is false, UpdateEntity also
        /// reassigns Id from the JSON.
        /// </summary>
        public string GetSyntax(ModelConfig model)
        {
            // Both ToModel overloads write a key only when returnProperties is null or contains
            // that name. For example, null returns every key, while ["Name"] returns only Name.
            // The key, Enabled, Deleted, Created, Name and Updated are emitted only when
            // model.Type is ModelTypes.History, but configured properties are emitted for every
            // type. The first overload takes Name from the entity and takes Updated and the
            // properties from entity.Details. The second takes all three from the given
            // detailEntity, so it can project any stored row.
            return $@"
                 public class {SyntaxHelper.Repository(model)} : {SyntaxHelper.BaseRepository(model)} 
                 {{
                    private readonly string _connection;

                    public {SyntaxHelper.Repository(model)}(string connection, ModelConfig config , byte[] image) : base(config , image) => _connection = connection;
         
                    public override DbContext CreateContext() => new {SyntaxHelper.Context(model)}(_connection);

                    protected override {SyntaxHelper.Entity(model)} CreateEntity(JObject model) => new()
                    {{
                        {(model.Identity ? "" : "Id = " + SyntaxHelper.GetValueSyntax("model" , model.KeyType, model.KeyName) + " ,")}
                        Created = DateTime.UtcNow ,
                        Name    = {SyntaxHelper.GetValueSyntax("model" , "string", "Name")} ,
                        Enabled = false,
                        Deleted = false                       
                    }}; 

                    protected override {SyntaxHelper.Entity(model, "Detail")} CreateDetailEntity(JObject model , {SyntaxHelper.Entity(model)} entity, bool init) 
                    {{
                         var newDetailEntity = new {SyntaxHelper.Entity(model , "Detail")}
                            {{
                                EntityId = entity.Id ,
                                Created  = init ? entity.Created : DateTime.UtcNow ,
                                Name     = model.ContainsKey(""Name"") ? {SyntaxHelper.GetValueSyntax("model" , "string", "Name")} : entity.Details.Name ,
                            }};

                         {SyntaxHelper.Join(SyntaxHelper.GetProperties(model).Select(x => $@"newDetailEntity.{x.Name} = model.ContainsKey(""{x.Name}"") ? {SyntaxHelper.GetValueSyntax("model" , x.Type, x.Name)} : entity.Details.{x.Name} ;"))}            
                   
                        return newDetailEntity;
                    }}       

                    protected override {SyntaxHelper.Entity(model)} UpdateEntity(JObject model , {SyntaxHelper.Entity(model)} entity)
                    {{
                        {(model.Identity ? "" : "entity.Id = " + SyntaxHelper.GetValueSyntax("model" , model.KeyType , model.KeyName) + ";")}
                        if(model.ContainsKey(""Name"")) entity.Name = {SyntaxHelper.GetValueSyntax("model" , "string", "Name")};
                        return entity;
                    }}   

                     protected override {SyntaxHelper.Entity(model , "Detail")} UpdateDetailEntity(JObject model , {SyntaxHelper.Entity(model , "Detail")} detailEntity)
                    {{
                        detailEntity.Created = DateTime.UtcNow; 
                        if(model.ContainsKey(""Name"")) detailEntity.Name = {SyntaxHelper.GetValueSyntax("model" , "string", "Name")};
                        {SyntaxHelper.Join(SyntaxHelper.GetProperties(model).Select(x => $@"if(model.ContainsKey(""{x.Name}"")) detailEntity.{x.Name} = {SyntaxHelper.GetValueSyntax("model" , x.Type, x.Name)};"))} 
                        return detailEntity;
                    }}

                    protected override {SyntaxHelper.Entity(model)}[] UpdateEntities(JObject[] models , {SyntaxHelper.Entity(model)}[] entities)
                    {{
                        foreach (var entity in entities)
                        {{
                            var model = models.FirstOrDefault(x => {SyntaxHelper.GetValueSyntax("x" , model.KeyType , model.KeyName)} == entity.Id);
                            UpdateEntity(model , entity);
                            UpdateDetailEntity(model , entity.Details);
                        }}
                        return entities;
                    }}  

                    protected override {SyntaxHelper.Entity(model)}[] UpdateCreateEntities(JObject[] models , {SyntaxHelper.Entity(model)}[] entities)
                    {{
                        foreach (var entity in entities)
                        {{
                            var model = models.FirstOrDefault(x => {SyntaxHelper.GetValueSyntax("x" , model.KeyType , model.KeyName)} == entity.Id);
                            UpdateEntity(model , entity);
                            entity.Details = CreateDetailEntity(model , entity, false);
                        }}
                        return entities;
                    }}      

                    protected override JObject ToModel({SyntaxHelper.Entity(model)} entity,string[] returnProperties) 
                    {{  
                        var model = new JObject();
                        {(model.Type == ModelTypes.History ? $@"
                            if(returnProperties?.Contains(""{model.KeyName}"") ?? true) model[""{model.KeyName}""] = entity.Id;
                            if(returnProperties?.Contains(""Enabled"") ?? true) model[""Enabled""] = entity.Enabled;
                            if(returnProperties?.Contains(""Deleted"") ?? true) model[""Deleted""] = entity.Deleted;
                            if(returnProperties?.Contains(""Created"") ?? true) model[""Created""] = entity.Created;
                            if(returnProperties?.Contains(""Name"") ?? true) model[""Name""] = entity.Name;
                            if(returnProperties?.Contains(""Updated"") ?? true) model[""Updated""] = entity.Details.Created;" : "")}
                        {SyntaxHelper.Join(SyntaxHelper.GetProperties(model).Select(x => $@"if(returnProperties?.Contains(""{x.Name}"") ?? true) model[""{x.Name}""] = entity.Details.{x.Name};"))}
                        return model;
                    }}

                    protected override JObject ToModel({SyntaxHelper.Entity(model)} entity,{SyntaxHelper.Entity(model , "Detail")} detailEntity,string[] returnProperties) 
                    {{  
                        var model = new JObject();
                        {(model.Type == ModelTypes.History ? $@"
                            if(returnProperties?.Contains(""{model.KeyName}"") ?? true) model[""{model.KeyName}""] = entity.Id;
                            if(returnProperties?.Contains(""Enabled"") ?? true) model[""Enabled""] = entity.Enabled;
                            if(returnProperties?.Contains(""Deleted"") ?? true) model[""Deleted""] = entity.Deleted;
                            if(returnProperties?.Contains(""Created"") ?? true) model[""Created""] = entity.Created;
                            if(returnProperties?.Contains(""Name"") ?? true) model[""Name""] = detailEntity.Name;
                            if(returnProperties?.Contains(""Updated"") ?? true) model[""Updated""] = detailEntity.Created;" : "")}
                        {SyntaxHelper.Join(SyntaxHelper.GetProperties(model).Select(x => $@"if(returnProperties?.Contains(""{x.Name}"") ?? true) model[""{x.Name}""] = detailEntity.{x.Name};"))}
                        return model;
                    }}                    
                }}
                ";
        }
    }
}
