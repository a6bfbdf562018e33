/*
 * Emits the repository class for a model, deriving from the base repository SyntaxHelper names and
 * filling in the hooks that map between JObject payloads and the generated entity: creation,
 * partial update, batch update and projection back to JSON. The stored connection string builds a
 * fresh generated context on each CreateContext call.
 */
using GarsaTec.Settings;
using GarsaTec.Syntax.Common;
using SAL.API;
using System.Linq;
using System;
using GarsaTec.Definitions;
using SAL.API.Schema;

namespace GarsaTec.Syntax.Simple
{
    public class RepositorySyntax : ISyntax
    {
        public string GetSyntax(ModelConfig model)
        {
            // CreateEntity and UpdateEntity set Id only when Identity is false; UpdateEntity
            // otherwise changes just the fields whose keys the payload contains, leaving others
            // untouched. UpdateEntities pairs each entity with the payload whose key equals its
            // Id. ToModel treats a null returnProperties as all properties, so ["Name"] yields
            // only Name and drops the key unless it is listed too.
            return $@"
                 public class {SyntaxHelper.Repository(model)} : {SyntaxHelper.BaseRepository(model)} 
                 {{
                    private readonly string _connection;

                    public {SyntaxHelper.Repository(model)}(string connection, ModelConfig config , byte[] image) : base(config,image) => _connection = connection;
         
                    public override DbContext CreateContext() => new {SyntaxHelper.Context(model)}(_connection);

                    protected override {SyntaxHelper.Entity(model)} CreateEntity(JObject model) => new()
                    {{
                        {(model.Identity ? "" : "Id = " + SyntaxHelper.GetValueSyntax("model",model.KeyType,model.KeyName)+ ",")}
                        {SyntaxHelper.Join(SyntaxHelper.GetProperties(model).Select(x => x.Name + " = " + SyntaxHelper.GetValueSyntax("model", x.Type, x.Name)), ",")}
                    }};         

                    protected override {SyntaxHelper.Entity(model)} UpdateEntity(JObject model , {SyntaxHelper.Entity(model)} entity)
                    {{
                        {(model.Identity ? "" : "entity.Id = " + SyntaxHelper.GetValueSyntax("model", model.KeyType, model.KeyName)+";")}
                        {SyntaxHelper.Join(SyntaxHelper.GetProperties(model).Select(x => $"if(model.ContainsKey(\"{x.Name}\")) entity.{x.Name} = {SyntaxHelper.GetValueSyntax("model", x.Type, x.Name)};"))}
                        return entity;
                    }}   

                    protected override {SyntaxHelper.Entity(model)}[] UpdateEntities(JObject[] models , {SyntaxHelper.Entity(model)}[] entities)
                    {{
                        foreach (var entity in entities)
                        {{
                            var model = models.FirstOrDefault(x => {SyntaxHelper.GetValueSyntax("x", model.KeyType, model.KeyName)} == entity.Id);
                            UpdateEntity(model , entity);
                        }}
                        return entities;
                    }}      

                    protected override JObject ToModel({SyntaxHelper.Entity(model)} entity,string[] returnProperties) 
                    {{  
                        var model=new JObject();
                        if(returnProperties?.Contains(""{model.KeyName}"") ?? true) model[""{model.KeyName}""] = entity.Id;  
                        {SyntaxHelper.Join(SyntaxHelper.GetProperties(model).Select(x => $"if(returnProperties?.Contains(\"{x.Name}\") ?? true) model[\"{x.Name}\"] = entity.{x.Name};"))}
                        return model;
                    }}                
                }}
                ";
        }
    }
}
