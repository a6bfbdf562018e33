/*
 * Dapper type handlers: DateTime values read from the database are marked UTC, and JObject and
 * JArray travel as compact JSON text and are parsed back from strings. Each handler is a single
 * shared Instance with a private constructor, and it takes effect only once registered with
 * Dapper's SqlMapper.
 */
using Dapper;
using Newtonsoft.Json.Linq;
using System;
using System.Data;

namespace GarsaTec.Infrastructure
{
    public class DateTimeHandler : SqlMapper.TypeHandler<DateTime>
    {
        public static DateTimeHandler Instance { get; } = new DateTimeHandler();

        private DateTimeHandler() { }

        public override void SetValue(IDbDataParameter parameter, DateTime value) => parameter.Value = value;

        /// <summary>
        /// SpecifyKind relabels the value without converting it, so 10:00 read from the database
        /// stays 10:00, now with kind Utc.
        /// </summary>
        public override DateTime Parse(object value) => DateTime.SpecifyKind((DateTime)value, DateTimeKind.Utc);
    }

    internal class JObjectHandler : SqlMapper.TypeHandler<JObject>
    {
        public static JObjectHandler Instance { get; } = new JObjectHandler();
        private JObjectHandler() { }
        /// <summary>
        /// The value is expected to be a string; null gives null, and any other type makes the cast
        /// throw.
        /// </summary>
        public override JObject? Parse(object? value) => value == null ? null : JObject.Parse((string)value);

        public override void SetValue(IDbDataParameter parameter, JObject? value) => parameter.Value = value?.ToString(Newtonsoft.Json.Formatting.None);
    }

    internal class JArrayHandler : SqlMapper.TypeHandler<JArray>
    {
        public static JArrayHandler Instance { get; } = new JArrayHandler();

        private JArrayHandler() { }

        public override JArray? Parse(object? value) => value == null ? null : JArray.Parse((string)value);

        public override void SetValue(IDbDataParameter parameter, JArray? value) => parameter.Value = value?.ToString(Newtonsoft.Json.Formatting.None);
    }
}
