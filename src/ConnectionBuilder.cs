/*
 * Builds a semicolon-separated "key = value" connection string for one named entry of the
 * ConnectionManager section, taking host, database, user and password from ConnectionData.<name>
 * and the timeouts from the optional DefaultSettings object; AppendValue drops empty values so
 * absent settings leave no key behind.
 */
using Newtonsoft.Json.Linq;
using SAL.API;
using System.Text;

namespace GarsaTec
{
    public static class ConnectionBuilder
    {
        public static string GetConnectionString(this IConfigWatcher watcher, string name)
        {
            var connectionData = JHelper.GetValue<JObject>(JHelper.GetValue<JObject>(watcher.GetSection("ConnectionManager"), "ConnectionData"), name);
            var defaultSettings = JHelper.GetValue<JObject>(watcher.GetSection("ConnectionManager"), "DefaultSettings");

            string host = JHelper.GetValue<string>(connectionData, "Host");
            string database = JHelper.GetValue<string>(connectionData, "Database");
            // The port is fixed here and is not read from the connection entry.
            string port = "5432";
            string user = JHelper.GetValue<string>(connectionData, "User Id");
            string password = JHelper.GetValue<string>(connectionData, "Password");
            // Both timeouts become null when DefaultSettings is absent, and AppendValue then
            // leaves them out.
            string timeout = defaultSettings !=null ? JHelper.GetValue<string>(defaultSettings, "Timeout") : null;
            string commandTimeout = defaultSettings != null ? JHelper.GetValue<string>(defaultSettings, "CommandTimeout") : null;


            return new StringBuilder().AppendValue("Host",host)
                     .AppendValue("Port",port)
                     .AppendValue("Database", database)
                     .AppendValue("Username", user)
                     .AppendValue("Password",password)
                     .AppendValue("Timeout",timeout)
                     .AppendValue("Command Timeout", commandTimeout)
                     .ToString();
        }

        private static StringBuilder AppendValue(this StringBuilder builder, string name, string value)
        {
            // The separator depends on the builder's current length, so it goes only between
            // written pairs; e.g. Host "db", Port "5432" and an empty Database give "Host =
            // db;Port = 5432".
            var prefix=builder.Length>0 ? ";" : string.Empty;
            if (!string.IsNullOrEmpty(value))
            {
                return builder.Append($"{prefix}{name} = {value}");
            }

            return builder;
        }
    }
}
