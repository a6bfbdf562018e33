using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace GarsaTec.Infrastructure
{
    /// <summary>Writes a model's migration scripts to a dated .sql file under the base folder.</summary>
    public class MigrationScriptPersister
    {
        private readonly string _basePath;

        public MigrationScriptPersister(string basePath)
        {
            _basePath = basePath ?? throw new ArgumentNullException(nameof(basePath));
        }

        /// <summary>Writes basePath/yyyy-MM-dd/HHmmss_modelName.sql (UTC) and returns its path.</summary>
        public async Task<string> PersistAsync(string modelName, string[] upScripts, string[] downScripts = null)
        {
            var day = Path.Combine(_basePath, DateTime.UtcNow.ToString("yyyy-MM-dd"));
            // The call does nothing when the day folder already exists.
            Directory.CreateDirectory(day);
            // The model name goes into the file name verbatim.
            var fileName = $"{DateTime.UtcNow:HHmmss}_{modelName}.sql";
            string filePath = Path.Combine(day, fileName);
            var sb = new StringBuilder();
            sb.AppendLine("-- ============================================================================");
            sb.AppendLine($"-- Auto-generated migration for model: {modelName}");
            sb.AppendLine($"-- Timestamp: {DateTime.UtcNow:O}");
            sb.AppendLine("-- ============================================================================");
            sb.AppendLine();
            // A null or empty up list leaves out the whole section, including BEGIN and COMMIT, so
            // no empty transaction is written.
            if (upScripts != null && upScripts.Any())
            {
                sb.AppendLine("-- UP (apply)");
                sb.AppendLine("BEGIN;");
                // Each script is written as given on its own line with no separator added, so
                // every statement must carry its own terminating semicolon.
                foreach (var up in upScripts) sb.AppendLine(up);
                sb.AppendLine("COMMIT;");
                sb.AppendLine();
            }
            // The rollback section gets its own transaction, so it can be run apart from the apply
            // section.
            if (downScripts != null && downScripts.Any())
            {
                sb.AppendLine("-- DOWN (rollback)");
                sb.AppendLine("BEGIN;");
                foreach (var down in downScripts) sb.AppendLine(down);
                sb.AppendLine("COMMIT;");
            }
            // Encoding.UTF8 writes a byte order mark at the start of the file. A second migration of
            // the same model in the same second is appended to the same file.
            await File.AppendAllTextAsync(filePath, sb.ToString(), Encoding.UTF8);
            return filePath;
        }
    }
}
