/*
 * Selects the source generator by the model's Type, creating a new builder on each call, and
 * returns that builder's source for the model with the optional namespace suffix.
 */
using Npgsql;
using GarsaTec.Definitions;
using GarsaTec.Settings;
using GarsaTec.Syntax.Common;
using GarsaTec.Syntax.DapperHistory;
using GarsaTec.Syntax.DapperSimple;
using GarsaTec.Syntax.History;
using GarsaTec.Syntax.Simple;
using System;
using System.Security.Cryptography;


namespace GarsaTec.Syntax
{
    public static class SyntaxBuilder
    {
        public static string GetSyntaxTree(ModelConfig model,string suffix=null)
        {
            // Any type outside the four handled here throws, with a message listing ModelTypes'
            // possible values.
            return model.Type switch
            {
                ModelTypes.DapperSimple => new DapperSimpleCRUDBuilder().GetSyntaxTree(model,suffix),
                ModelTypes.DapperHistory => new DapperHistoryCRUDBuilder().GetSyntaxTree(model, suffix),
                ModelTypes.Simple => new SimpleCRUDBuilder().GetSyntaxTree(model,suffix),
                ModelTypes.History => new HistoryCRUDBuilder().GetSyntaxTree(model, suffix),
                _ => throw new Exception("Unknown model type, possible values : " + ModelTypes.PossibleValues())
            };
        }     
    }
}
