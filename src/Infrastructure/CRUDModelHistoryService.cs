/*
 * Keeps the last applied configuration of each CRUD model in a PostgreSQL table, one row per model
 * name, with the whole config stored as jsonb. EnsureTableAsync creates the table and must run
 * before the other calls. SaveAsync upserts a row, GetAsync and GetAllAsync read rows back and
 * deserialize them with Newtonsoft.Json, and DeleteAsync drops a row. Each method opens and
 * disposes its own connection. The reloader uses these rows to learn which models exist and which
 * config each one was last migrated to.
 */
using Npgsql;
using Newtonsoft.Json;
using GarsaTec.Settings;

namespace GarsaTec.Infrastructure
{
    /// <summary>
    /// Управляет таблицей истории конфигурации CRUD-моделей.
    /// Хранит полный JSON ModelConfig без per-field сплийтинга.
    /// </summary>
    public class CRUDModelHistoryService
    {
        private readonly string _connectionString;
        private const string CRUDModelHistoryTableName = "generic.crud_model_histories";

        public CRUDModelHistoryService(string connectionString)
        {
            _connectionString = connectionString ?? throw new ArgumentNullException(nameof(connectionString));
        }

        /// <summary>
        /// Создаёт таблицу истории, если её нет.
        /// </summary>
        public async Task EnsureTableAsync()
        {
            await using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();

            // modelname is the primary key, which is what lets SaveAsync use ON CONFLICT to
            // overwrite a model's row instead of adding a second row with the same name.
            await using var cmd = new NpgsqlCommand(@$"CREATE TABLE IF NOT EXISTS ""{CRUDModelHistoryTableName}"" (
    ""modelname"" VARCHAR(128) NOT NULL PRIMARY KEY,
    ""configjson"" JSONB NOT NULL,
    ""migratedat"" TIMESTAMP WITH TIME ZONE NOT NULL
);", conn);

            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Загружает сохранённую конфигурацию из БД по имени модели.
        /// Возвращает null, если модели нет в истории.
        /// </summary>
        public async Task<ModelConfig?> GetAsync(string modelName)
        {
            const string sql = $@"SELECT ""configjson"" FROM ""{CRUDModelHistoryTableName}"" WHERE ""modelname"" = @name";

            await using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();

            await using var cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("name", modelName);

            // ExecuteScalarAsync returns null when no row matches, so a model that is not in
            // history yields null here and the caller decides what that means. By default Npgsql
            // reads jsonb as a string, which is why the cast to string works.
            var result = await cmd.ExecuteScalarAsync();
            if (result == null || result is DBNull)
                return null;

            return JsonConvert.DeserializeObject<ModelConfig>((string)result);
        }

        /// <summary>
        /// Загружает все сохранённые конфигурации из БД.
        /// </summary>
        public async Task<Dictionary<string, ModelConfig>> GetAllAsync()
        {
            const string sql = $@"SELECT ""modelname"", ""configjson"" FROM ""{CRUDModelHistoryTableName}""";

            await using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();

            await using var cmd = new NpgsqlCommand(sql, conn);
            var result = new Dictionary<string, ModelConfig>();

            // Each row adds one entry keyed by model name. The primary key prevents two rows from
            // sharing a name, so the indexer never overwrites an earlier entry.
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var name = reader.GetString(0);
                var jsonStr = reader.GetString(1);
                result[name] = JsonConvert.DeserializeObject<ModelConfig>(jsonStr);
            }

            return result;
        }

        /// <summary>
        /// Сохраняет модель в историю. Если такая модель уже есть — перезаписывает.
        /// JSON сохраняется как есть целиком (jsonb).
        /// </summary>
        public async Task SaveAsync(string modelName, ModelConfig config)
        {
            const string sql = $@"INSERT INTO ""{CRUDModelHistoryTableName}"" (""modelname"", ""configjson"", ""migratedat"")
VALUES (@name, @json, @at)
ON CONFLICT (""modelname"") 
DO UPDATE SET ""configjson"" = EXCLUDED.""configjson"", ""migratedat"" = EXCLUDED.""migratedat"";";

            await using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();

            await using var cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("name", modelName);
            // Typing the parameter as Jsonb lets PostgreSQL accept the serialized text into the
            // jsonb column. jsonb keeps its own normalized form, so the key order and whitespace
            // read back can differ from what was written.
            cmd.Parameters.AddWithValue("json", NpgsqlTypes.NpgsqlDbType.Jsonb, JsonConvert.SerializeObject(config));
            // migratedat is set to the current time on every save, including the update branch of
            // the upsert.
            cmd.Parameters.AddWithValue("at", DateTime.UtcNow);

            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Удаляет модель из истории (когда модель убрали из конфига).
        /// </summary>
        public async Task DeleteAsync(string modelName)
        {
            // Deleting a name that has no row affects zero rows and does not throw.
            const string sql = $@"DELETE FROM ""{CRUDModelHistoryTableName}"" WHERE ""modelname"" = @name";

            await using var conn = new NpgsqlConnection(_connectionString);
            await conn.OpenAsync();

            await using var cmd = new NpgsqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("name", modelName);

            await cmd.ExecuteNonQueryAsync();
        }
    }
}
