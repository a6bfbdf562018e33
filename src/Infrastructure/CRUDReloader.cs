/*
 * Keeps the live CRUD models in step with the Settings section. On Online and on every Settings
 * change, it reads the configured models, compares them with the history table and the in-memory
 * map of active models, and then adds, restores, updates or removes each model. Each active model
 * has a compiled assembly, a repository and registered command handlers, kept together in a
 * ModelState. Start must run before Online, because a reload reads the history table that Start
 * creates. A model's history row is written only after its scripts and setup succeed, so a model
 * that fails is tried again on the next reload.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using SAL.API;
using GarsaTec.Syntax.Common;
using GarsaTec.Definitions;
using GarsaTec.Implementations;
using GarsaTec.Settings;

namespace GarsaTec.Infrastructure
{
    /// <summary>
    /// On each Settings change, compares the configured models with the history table, then adds,
    /// restores, updates or removes each one and keeps its compiled assembly and command handlers in
    /// _activeModels.
    /// </summary>
    public class CRUDReloader : IProcessor
    {
        #region Fields

        private readonly IConfigWatcher _watcher;
        private readonly IBackDynamicHandlerRegistry _backRegistry;
        private readonly string? _connectionString;
        private readonly CRUDMigrationLogService _migrationLogService;

        /// <summary>
        /// Keyed by model name. Holds only models whose handlers are registered right now, so it is
        /// empty after construction and after Offline, while the history table keeps its rows.
        /// </summary>
        private readonly Dictionary<string, ModelState> _activeModels = new();
        private readonly SchemaMigrationService _migrationService = new();
        private readonly CRUDModelHistoryService _historyService;

        #endregion

        #region Initialization

        public CRUDReloader(IConfigWatcher watcher, IBackDynamicHandlerRegistry backRegistry)
        {
            _watcher = watcher ?? throw new ArgumentNullException(nameof(watcher));
            _backRegistry = backRegistry ?? throw new ArgumentNullException(nameof(backRegistry));
            _connectionString = ConnectionBuilder.GetConnectionString(watcher, "backpay");
            _migrationLogService = new CRUDMigrationLogService(_connectionString!);
            _historyService = new CRUDModelHistoryService(_connectionString!);
        }

        public void Start()
        {
            _historyService.EnsureTableAsync().GetAwaiter().GetResult();
            _migrationLogService.EnsureTableAsync().GetAwaiter().GetResult();
        }

        public void Online()
        {
            // Subscribing and then reloading once means the startup settings and every later
            // change go through the same ReloadAsync path.
            _watcher.Subscribe("Settings", OnSettingsChanged);
            ReloadAsync().GetAwaiter().GetResult();
        }

        public void Offline()
        {
            _watcher.UnSubscribe("Settings", OnSettingsChanged);

            // Handlers are unregistered and the map is cleared, but history rows stay. On the next
            // Online these models are in history but not active, so each one whose config is
            // unchanged takes the restore path.
            foreach (var state in _activeModels.Values)
                UnregisterHandlers(state);

            _activeModels.Clear();
        }

        public void Stop()
        {
            // Stop only unsubscribes. It does not unregister handlers or clear the active models;
            // Offline does that.
            _watcher?.UnSubscribe("Settings", OnSettingsChanged);
        }

        private void OnSettingsChanged(object? sender, ConfigurationSectionChangedEventArgs args)
        {
            ReloadAsync().GetAwaiter().GetResult();
        }

        #endregion

        #region Reload Logic

        private async Task ReloadAsync()
        {
            try
            {
                var settings = SettingsConfig.Init(_watcher);
                var newConfigs = settings.CRUD.Models ?? Array.Empty<ModelConfig>();
                // If this check throws, the outer catch ends the reload before any model is
                // touched.
                SyntaxHelper.CheckUnique(newConfigs);

                // Загрузка истории из БД (единственный источник правды)
                var history = await _historyService.GetAllAsync()!;
                // Both key sets are snapshots taken before any pass runs, so adding or removing
                // models in the passes below does not change how models are classified.
                var historyKeys = history.Keys.ToHashSet();
                var activeKeys = _activeModels.Keys.ToHashSet();

                // Classify models
                var toAdd = newConfigs.Where(c => !historyKeys.Contains(c.Name)).ToList();
                var toChange = newConfigs
                    .Where(c => historyKeys.Contains(c.Name) && ConfigChanged(history[c.Name], c))
                    .ToList();
                // A model that is both inactive and changed is left to the update pass, which
                // builds its old assembly from history because no old state is held for it.
                var restored = newConfigs
                    .Where(c => historyKeys.Contains(c.Name)
                                && !activeKeys.Contains(c.Name)
                                && !toChange.Any(x => x.Name == c.Name))
                    .ToList();

                // === Pass 1: ADD ===
                foreach (var c in toAdd)
                {
                    // Each model has its own try/catch, so one failure is written to the console
                    // and the remaining models are still processed.
                    try { await AddModelAsync(c); }
                    catch (Exception ex) { Console.WriteLine($"[CRUD] Failed to add model '{c.Name}': {ex}"); }
                }

                // === Pass 2: RESTORE (модели в истории, но не активны — деактивированы) ===
                foreach (var c in restored)
                {
                    try { await RestoreModelAsync(c); }
                    catch (Exception ex) { Console.WriteLine($"[CRUD] Failed to restore model '{c.Name}': {ex}"); }
                }

                // === Pass 3: UPDATE ===
                foreach (var c in toChange)
                {
                    try { await UpdateModelAsync(c); }
                    catch (Exception ex) { Console.WriteLine($"[CRUD] Failed to update model '{c.Name}': {ex}"); }
                }

                // === Pass 4: REMOVE (in history, taken out of the config) ===
                foreach (var name in historyKeys.Where(k => newConfigs.All(c => c.Name != k)))
                {
                    try { await RemoveModelAsync(name); }
                    catch (Exception ex) { Console.WriteLine($"[CRUD] Failed to remove model '{name}': {ex}"); }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[CRUD] ReloadAsync failed: {ex}");
            }
        }

        #endregion

        #region Model Lifecycle

        private async Task AddModelAsync(ModelConfig config)
        {
            Console.WriteLine($"[CRUD] Adding model: {config.Name}");

            var state = await InitializeModelStateAsync(config);
            if (state == null) return;

            var tableName = config.Table ?? config.Name;

            // Generate schema creation from null → config, unless the table is already there
            var migrationResult = await TableExistsAsync(tableName)
                ? new SchemaMigrationResult { ModelName = config.Name }
                : await _migrationService.GenerateMigrationAsync(null, config, _connectionString!);

            // When the table already exists, the result holds only ModelName, so no creation
            // scripts run and nothing is logged. A model whose table survived without a history
            // row can therefore still be added.
            if (migrationResult.HasChanges)
            {
                Console.WriteLine($"[CRUD] Schema creation for {config.Name}: {migrationResult.UpScripts.Length} script(s)");

                // Execute CREATE TABLE scripts
                await using var ctx = state.Assembly.CreateDbContext(_connectionString!);
                // Scripts run in order through the new model's DbContext. If one throws, the log
                // entry, history row and handler registration are all skipped, so the next reload
                // tries the add again.
                foreach (var script in migrationResult.UpScripts)
                    await ctx.Database.ExecuteSqlRawAsync(script);
                await _migrationLogService.SaveAsync(config.Name, "create", migrationResult.UpScripts, success: true);
            }
            else
            {
                Console.WriteLine($"[CRUD] Table '{tableName}' already exists for {config.Name}, skipping schema creation.");
            }

            // Initialize runtime (the table, and the cache of a cached model)
            if (state.Repository is IRegisteredRepository registeredRepo)
                await registeredRepo.InitializeRuntimeAsync();

            _activeModels[config.Name] = state;
            await _historyService.SaveAsync(config.Name, config);
            RegisterHandlers(state);
        }

        /// <summary>
        /// Проверяет, существует ли таблица в БД для данного model.
        /// </summary>
        private async Task<bool> TableExistsAsync(string tableName)
        {
            var connStrBuilder = new Npgsql.NpgsqlConnectionStringBuilder(_connectionString!)
            {
                Pooling = false
            };
            await using var connection = new Npgsql.NpgsqlConnection(connStrBuilder.ConnectionString);
            await connection.OpenAsync();

            await using var cmd = new Npgsql.NpgsqlCommand("SELECT to_regclass(@name)", connection);
            // Wrapping the name in double quotes makes to_regclass match it exactly, including
            // case: for a table named Orders it looks up Orders, not orders. to_regclass returns
            // NULL instead of raising an error when no such relation exists.
            cmd.Parameters.AddWithValue("name", $"\"{tableName}\"");
            // Only NULL is checked, as Npgsql does not read a regclass value as an object.
            await using var reader = await cmd.ExecuteReaderAsync();
            return await reader.ReadAsync() && !reader.IsDBNull(0);
        }

        private async Task UpdateModelAsync(ModelConfig newConfig)
        {
            Console.WriteLine($"[CRUD] Updating model: {newConfig.Name}");

            // Grab old state from CRUDModelHistory
            _activeModels.TryGetValue(newConfig.Name, out var oldState);
            // The old config comes from the history row, not from the active state, so the
            // migration is computed against what was last applied to the database.
            var oldConfig = await _historyService.GetAsync(newConfig.Name);

            // Generate migration scripts
            var migrationResult = await _migrationService.GenerateMigrationAsync(oldConfig, newConfig, _connectionString!);

            if (migrationResult.HasChanges)
            {
                Console.WriteLine($"[CRUD] Schema changes detected for {newConfig.Name}: {migrationResult.UpScripts.Length} script(s)");

                // Execute migration scripts
                await using var ctx = oldState?.Assembly.CreateDbContext(_connectionString!)
                    ?? (await GenericAssemblyBuilder.GetAssemblyAsync(oldConfig!, "old")).CreateDbContext(_connectionString!);
                foreach (var script in migrationResult.UpScripts)
                    await ctx.Database.ExecuteSqlRawAsync(script);
                await _migrationLogService.SaveAsync(newConfig.Name, "alter", migrationResult.UpScripts, success: true);
            }

            // Unregister all old handlers
            if (oldState != null)
                UnregisterHandlers(oldState);

            // Initialize the new state (compiles new DbContext and we register the new Repository).
            var newState = await InitializeModelStateAsync(newConfig);
            // The old handlers are already unregistered at this point. If the new config has no
            // table, the method returns without saving history, so the next reload sees the model
            // as changed again.
            if (newState == null) return;

            // Initialize runtime on newly instantiated repo
            if (newState.Repository is IRegisteredRepository newRepo)
                await newRepo.InitializeRuntimeAsync();

            _activeModels[newConfig.Name] = newState;
            await _historyService.SaveAsync(newConfig.Name, newConfig);
            RegisterHandlers(newState);
        }

        /// <summary>
        /// Восстанавливает модель из истории (если была деактивирована, но теперь снова в конфиге).
        /// </summary>
        private async Task RestoreModelAsync(ModelConfig config)
        {
            Console.WriteLine($"[CRUD] Restoring model: {config.Name}");

            // No schema scripts run on restore, because a model reaches history only after its add
            // or update has finished.
            var state = await InitializeModelStateAsync(config);
            if (state == null) return;

            if (state.Repository is IRegisteredRepository restoredRepo)
                await restoredRepo.InitializeRuntimeAsync();

            _activeModels[config.Name] = state;
            await _historyService.SaveAsync(config.Name, config);
            RegisterHandlers(state);
        }

        private async Task RemoveModelAsync(string name)
        {
            Console.WriteLine($"[CRUD] Removing model: {name}");

            // Only the handlers and the history row are removed. The model's table and data stay
            // in the database, and nothing is written to the migration log.
            if (_activeModels.TryGetValue(name, out var state))
            {
                UnregisterHandlers(state);
                _activeModels.Remove(name);
            }

            await _historyService.DeleteAsync(name);
        }

        #endregion

        #region Initialization & Compilation

        private async Task<ModelState?> InitializeModelStateAsync(ModelConfig config)
        {
            // A model with no Table is never compiled or activated, and every caller treats null
            // as "skip this model".
            if (string.IsNullOrEmpty(config.Table))
            {
                Console.WriteLine($"[CRUD] Config {config.Name} has no table, skipping.");
                return null;
            }

            // Generate a unique ID for this specific model version
            var uniqueId = $"v{Guid.NewGuid():N}";
            var assembly = await GenericAssemblyBuilder.GetAssemblyAsync(config, uniqueId);
            var repo = assembly.CreateRepository(_connectionString!, config);
            var handlerTypes = assembly.GetHandlerTypes().ToArray();

            // Command names are worked out once and stored, so UnregisterHandlers later removes
            // exactly the names found here. Handler types without the attribute are left out.
            var commandNames = handlerTypes
                .Select(GetCommandName)
                .Where(n => n != null)
                .ToArray()!;

            return new ModelState
            {
                Config = config,
                Assembly = assembly,
                Repository = repo,
                HandlerTypes = handlerTypes,
                CommandNames = commandNames,
            };
        }

        #endregion

        #region Handler Registration

        private void RegisterHandlers(ModelState state)
        {
            foreach (var handlerType in state.HandlerTypes)
            {
                var commandName = GetCommandName(handlerType);
                if (commandName == null) continue;

                // The model's config and repository are passed to the registry with every handler
                // type, so all handlers of one model get the same repository object.
                var args = new object[] { state.Config, state.Repository };
                _backRegistry.RegisterHandler(handlerType, commandName, args);
            }
        }

        private void UnregisterHandlers(ModelState state)
        {
            foreach (var commandName in state.CommandNames)
            {
                _backRegistry.UnregisterHandler(commandName);
            }
        }

        private string? GetCommandName(Type handlerType)
        {
            // The attribute is matched by class name rather than by type, so a
            // SalCommandNameAttribute from any assembly counts. Its Name property is read by
            // reflection, and null is returned if the attribute or a string Name is missing.
            var attr = handlerType.GetCustomAttributes(true)
                .FirstOrDefault(a => a.GetType().Name == "SalCommandNameAttribute");
            return attr?.GetType().GetProperty("Name")?.GetValue(attr) as string;
        }

        private bool ConfigChanged(ModelConfig oldConfig, ModelConfig newConfig)
        {
            // The stored config was deserialized from jsonb and is serialized again here, so both
            // strings follow ModelConfig's property order and jsonb key reordering does not count
            // as a change. Any other difference, even one that needs no schema change, sends the
            // model through UpdateModelAsync.
            var oldStr = Newtonsoft.Json.JsonConvert.SerializeObject(oldConfig);
            var newStr = Newtonsoft.Json.JsonConvert.SerializeObject(newConfig);
            return oldStr != newStr;
        }

        #endregion
    }
}
