/*
 * Writes an audit row to a PostgreSQL log table each time schema scripts are run for a model.
 * EnsureTableAsync must run before SaveAsync, because SaveAsync only inserts and needs the table
 * to exist. Each call opens and disposes its own connection, so the class keeps no state beyond
 * the connection string.
 */
using System.Security.Cryptography;
using System.Text;
using Npgsql;

namespace GarsaTec.Infrastructure
{
    /// <summary>
    /// Manages the CRUDModelMigration table for tracking applied schema changes.
    /// </summary>
    public class CRUDMigrationLogService
    {
        private readonly string _connectionString;
        private const string CRUDModelMigrationTableName = "generic.crud_model_migrations";

        public CRUDMigrationLogService(string connectionString)
        {
            _connectionString = connectionString ?? throw new ArgumentNullException(nameof(connectionString));
        }

        /// <summary>
        /// Creates the CRUDModelMigration table if it doesn't exist.
        /// </summary>
        public async Task EnsureTableAsync()
        {
            // Checksum is VARCHAR(64) so it can hold a 32-byte SHA-256 digest written as 64 hex
            // characters. IF NOT EXISTS makes repeated calls do nothing once the table exists.
            const string sql = @$"CREATE TABLE IF NOT EXISTS ""{CRUDModelMigrationTableName}"" (
    ""Id"" SERIAL PRIMARY KEY,
    ""ModelName"" VARCHAR(128) NOT NULL,
    ""AppliedAt"" TIMESTAMP WITH TIME ZONE NOT NULL DEFAULT NOW(),
    ""ScriptType"" VARCHAR(20) NOT NULL,
    ""UpScript"" TEXT NOT NULL,
    ""DownScript"" TEXT,
    ""Checksum"" VARCHAR(64),
    ""AppliedBy"" VARCHAR(128),
    ""Success"" BOOLEAN NOT NULL DEFAULT TRUE
);";

            await using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();
            await using var cmd = new NpgsqlCommand(sql, conn);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Saves a migration record to the database.
        /// </summary>
        public async Task SaveAsync(string modelName, string scriptType, string[] upScripts, 
            string[]? downScripts = null, bool success = true)
        {
            // AppliedAt is passed with the current UTC time, so this insert does not use the
            // column's NOW() default. All values go in as parameters, so script text that contains
            // quotes is stored unchanged.
            const string sql = @$"INSERT INTO ""{CRUDModelMigrationTableName}"" 
(""ModelName"", ""AppliedAt"", ""ScriptType"", ""UpScript"", ""DownScript"", ""Checksum"", ""AppliedBy"", ""Success"")
VALUES (@modelName, @appliedAt, @scriptType, @upScript, @downScript, @checksum, @appliedBy, @success);";

            // Join multiple scripts with newlines
            var upScript = string.Join("\n", upScripts);
            // For a null array, null?.Length is null and null > 0 is false, so a null or empty
            // downScripts stores SQL NULL rather than an empty string. Two scripts "a;" and "b;"
            // become one text with a newline between them.
            var downScript = downScripts?.Length > 0 ? string.Join("\n", downScripts) : null;

            // Compute checksum for integrity verification
            var checksum = ComputeChecksum(upScript);

            // Dynamically resolve who is applying the migration (using environment or machine info)
            var appliedBy = Environment.MachineName;

            await using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();

            await using var cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("modelName", modelName);
            cmd.Parameters.AddWithValue("appliedAt", DateTime.UtcNow);
            cmd.Parameters.AddWithValue("scriptType", scriptType);
            cmd.Parameters.AddWithValue("upScript", upScript);
            // The cast to object lets a null downScript fall through to DBNull.Value, which is how
            // Npgsql sends SQL NULL.
            cmd.Parameters.AddWithValue("downScript", (object?)downScript ?? DBNull.Value);
            cmd.Parameters.AddWithValue("checksum", checksum);
            cmd.Parameters.AddWithValue("appliedBy", appliedBy);
            cmd.Parameters.AddWithValue("success", success);

            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of the joined up script with SHA-256 and returns upper-case hex,
        /// so the same script text always gives the same 64-character checksum.
        /// </summary>
        private static string ComputeChecksum(string input)
        {
            using var sha = SHA256.Create();
            var bytes = Encoding.UTF8.GetBytes(input);
            var hash = sha.ComputeHash(bytes);
            return Convert.ToHexString(hash);
        }
    }
}
