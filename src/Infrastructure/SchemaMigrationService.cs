/*
 * Turns the difference between two model configs into PostgreSQL-ready migration SQL without
 * running it. It builds the new config into a generated assembly and reads its design-time
 * relational model. If an old config is given, it does the same for it, disposing that context
 * right after reading. EF Core's model differ then compares the two models, and the new context's
 * SQL generator turns the resulting operations into command texts. The new context stays open
 * until the end, because both the differ and the generator come from its services.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using GarsaTec.Settings;

namespace GarsaTec.Infrastructure
{
    /// <summary>
    /// Eski ve yeni ModelConfig arasındaki şema farkını hesaplar
    /// ve bu farkı üreten migration SQL'ini döner.
    /// Uygulama otomatik olarak çalıştırılmaz.
    /// </summary>
    public class SchemaMigrationService
    {
        /// <summary>
        /// Eski ve yeni config için EF Core model diff'i çalıştırır.
        /// Üretilen SQL'leri olduğu gibi döner — saklama ve uygulama sorumluluğu dışarıda.
        /// </summary>
        public async Task<SchemaMigrationResult> GenerateMigrationAsync(
            ModelConfig? oldConfig,
            ModelConfig newConfig,
            string connectionString)
        {
            // Only newConfig is required; a null oldConfig means a first-time build where
            // everything is created from scratch.
            if (newConfig is null) throw new ArgumentNullException(nameof(newConfig));

            var newAssembly = await GenericAssemblyBuilder.GetAssemblyAsync(newConfig, $"v{DateTime.UtcNow:yyyyMMddHHmmss}");
            var newContext  = newAssembly.CreateDbContext(connectionString);

            try
            {
                var newModel        = newContext.GetService<IDesignTimeModel>().Model;
                var newRelationalModel = newModel.GetRelationalModel();

                // ── Eski model (ilk seferde boş — her tabloyu baştan yarat) ──
                IRelationalModel oldRelationalModel = null!;

                if (oldConfig is not null)
                {
                    // The old assembly gets a GUID-based name, which keeps it distinct from the
                    // timestamp-named new assembly built just before.
                    var oldAssembly = await GenericAssemblyBuilder.GetAssemblyAsync(oldConfig, $"v{Guid.NewGuid():N}");
                    var oldContext  = oldAssembly.CreateDbContext(connectionString);
                    try
                    {
                        var oldModel         = oldContext.GetService<IDesignTimeModel>().Model;
                        oldRelationalModel   = oldModel.GetRelationalModel();
                    }
                    finally { await oldContext.DisposeAsync(); }
                }

                // ── Diff: hangi operasyonlar gerekli ──
                var differ     = newContext.GetService<IMigrationsModelDiffer>();
                // Both the differ and the generator come from the new context's provider, so the
                // SQL dialect follows that provider.
                var operations = differ.GetDifferences(oldRelationalModel, newRelationalModel);

                // With no differences, only ModelName and HasChanges are set on the result.
                if (operations.Count == 0)
                    return new SchemaMigrationResult { ModelName = newConfig.Name, HasChanges = false };

                // ── SQL üret ──
                var sqlGen      = newContext.GetService<IMigrationsSqlGenerator>();
                var sqlCommands = sqlGen.Generate(operations, newModel);

                // There is one script per generated command, kept in the generator's order, which
                // callers must preserve when applying them.
                string[] upScripts = sqlCommands.Select(c => c.CommandText).ToArray();

                return new SchemaMigrationResult
                {
                    ModelName  = newConfig.Name,
                    HasChanges = true,
                    UpScripts  = upScripts,
                    Operations = operations.ToArray(),
                };
            }
            finally
            {
                // This runs on every exit path, including the early no-changes return and any
                // exception.
                await newContext.DisposeAsync();
            }
        }
    }
}
