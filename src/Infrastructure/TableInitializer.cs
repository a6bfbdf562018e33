/*
 * Creates a context's tables only when a named table is missing from PostgreSQL's pg_tables
 * catalog, checking through a separate Npgsql connection built from the context's connection
 * string.
 */
using System;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using Npgsql;

namespace GarsaTec.Infrastructure
{
    public static class TableInitializer
    {
        public static async Task CreateIfNotExistAsync(DbContext context, string tableName)
        {
            // CreateTablesAsync creates every table in the context's model, not just tableName.
            if (!await ExistTable(context, tableName))
                await ((RelationalDatabaseCreator)context.Database.GetService<IDatabaseCreator>()).CreateTablesAsync();
        }

        private static async Task<bool> ExistTable(DbContext context, string tableName)
        {
            await using var conn = new NpgsqlConnection(context.Database.GetConnectionString());
            await conn.OpenAsync();
            // The lookup matches tablename exactly across all schemas, and the name is passed as a
            // bound parameter.
            await using var cmd = new NpgsqlCommand("SELECT EXISTS ( SELECT FROM pg_tables WHERE tablename = @tableName)", conn);
            // A null name becomes SQL NULL, which matches no row, so EXISTS yields false.
            cmd.Parameters.AddWithValue("tableName", (object?)tableName ?? DBNull.Value);
            return (bool)cmd.ExecuteScalar()!;
        }
    }
}
