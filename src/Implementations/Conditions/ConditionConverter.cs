/*
 * Decides, while Json.NET reads a condition, which concrete class to build. A JSON object with a
 * "Conditions" key becomes a group and anything else becomes a single value test; the serializer
 * then fills the chosen instance. Two parallel converters follow the same rule, one for the
 * SQL-side condition types and one for the in-memory J types.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GarsaTec.Implementations.Conditions
{
    public class ConditionConverter : JsonConverter
    {
        /// <summary>
        /// Reading only: with CanWrite false, Json.NET writes condition objects its default way and
        /// does not call WriteJson.
        /// </summary>
        public override bool CanWrite => false;

        public override bool CanConvert(Type objectType)
        {
            return typeof(ICondition).IsAssignableFrom(objectType);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var jObject = JObject.Load(reader);
            // The key test is case-sensitive, so an object with a lowercase "conditions" key still
            // yields a ConditionValue.
            var condition = jObject.ContainsKey("Conditions") ? new ConditionGroup() : (ICondition)new ConditionValue();
            
            // Populate copies the object's properties onto the instance chosen above, so the
            // converter decides only the type, never the values.
            serializer.Populate(jObject.CreateReader(), condition);

            return condition;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
        }
    }

    public class JConditionConverter : JsonConverter
    {
        public override bool CanWrite => false;

        public override bool CanConvert(Type objectType)
        {
            return typeof(ICondition).IsAssignableFrom(objectType);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var jObject = JObject.Load(reader);
            var condition = jObject.ContainsKey("Conditions") ? new JConditionGroup() : (IJCondition)new JConditionValue();
            
            serializer.Populate(jObject.CreateReader(), condition);

            return condition;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
        }
    }
}
