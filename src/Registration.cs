/*
 * Registers the CRUD machinery on an Autofac ContainerBuilder: Dapper type handlers, the Npgsql
 * provider factory, a shared CacheFactory and, per configured model, a generated repository plus
 * its handler types. RegisterCRUDHandlers reads settings and the "backpay" connection string once,
 * then runs InitializeModel for each model either concurrently or in sequence. Each model's
 * assembly is generated from its config, its repository initializes against the builder, any cache
 * service joins the shared CacheFactory, and its handler types are registered under a lock on the
 * builder.
 */
using Autofac;
using Autofac.Core;
using Npgsql;
using SAL.API;
using SAL.API.Schema;
using GarsaTec.Definitions;
using GarsaTec.Implementations;
using GarsaTec.Infrastructure;
using GarsaTec.Settings;
using GarsaTec.Syntax.Common;
using System;
using System.Data.Common;
using System.Dynamic;
using System.Linq;
using System.Threading.Tasks;

namespace GarsaTec
{
    public static class Registration
    {
        /// <summary>
        /// Adds the Dapper type handlers and registers the reloader type; watcher and connectionString are not used here.
        /// </summary>
        public static void RegisterCRUDReloader(this ContainerBuilder builder, IConfigWatcher watcher, string connectionString = null)
        {
            AddDapperTypeHandlers();
            builder.RegisterType<CRUDReloader>().As<IProcessor>();
        }

        private static void AddDapperTypeHandlers()
        {
            Dapper.SqlMapper.AddTypeHandler(JObjectHandler.Instance);
            Dapper.SqlMapper.AddTypeHandler(JArrayHandler.Instance);
            Dapper.SqlMapper.AddTypeHandler(DateTimeHandler.Instance);
        }

        public static async Task RegisterCRUDHandlers(this ContainerBuilder builder, IConfigWatcher watcher,bool parallelInitialization=true,Action<ModelConfig,Type> overrideHandlerRegister=null)
        {
            AddDapperTypeHandlers();
           
            try
            {                          

                // The factory is registered under the name "Npgsql", so consumers resolve it by
                // that key.
                builder.RegisterInstance(NpgsqlFactory.Instance).Named<DbProviderFactory>("Npgsql");
                // The cached rows of every model, for AllCrudQuery.
                var cacheFactory = new CacheFactory();
                builder.RegisterInstance(cacheFactory);

                var settings = SettingsConfig.Init(watcher);
                var connection = watcher.GetConnectionString("backpay");

                var models = settings.CRUD.Models;

                SyntaxHelper.CheckUnique(models);
                SyntaxHelper.ConsoleInfo(models);

              

                // The longest model name pads the per-model timing lines into a column; an empty
                // model list makes Max throw, which the catch below prints and rethrows.
                var maxNameLength = models.Max(x => x.Name.Length);
                var sw = new System.Diagnostics.Stopwatch();
                System.Console.WriteLine("CRUD INITIALIZATION START");
                sw.Start();


                // With parallelInitialization the models are generated concurrently, so the
                // per-model lines can print in any order; otherwise they run in config order.
                if(parallelInitialization)
                 await Parallel.ForEachAsync(models, async (config, _) => await InitializeModel(builder, config, connection, maxNameLength, cacheFactory, overrideHandlerRegister));
                else foreach (var config in models)
                    await InitializeModel(builder, config, connection, maxNameLength, cacheFactory, overrideHandlerRegister);

                sw.Stop();
                System.Console.WriteLine($"CRUD INITIALIZATION END - {sw.Elapsed}");
            }
            catch (Exception ex)
            {             
                // The exception is written to the console and rethrown unchanged, so the caller
                // still sees the failure.
                System.Console.WriteLine(ex);
                throw;
            }
        }

        private static async Task InitializeModel(ContainerBuilder builder, ModelConfig config, string connection,int maxNameLength, CacheFactory cacheFactory, Action<ModelConfig, Type> overrideHandlerRegister = null)
        {
            var configWatch = new System.Diagnostics.Stopwatch();
            configWatch.Restart();

            // A model without a table gets no repository or handlers and is skipped, though its
            // name still counted toward the padding width.
            if(string.IsNullOrEmpty(config.Table))
            {
                System.Console.WriteLine("Config dont have table , only meta. Skip initialization");
                return ;
            }
            var dynamicAssembly = await GenericAssemblyBuilder.GetAssemblyAsync(config);
            var repository = dynamicAssembly.CreateRepository(connection, config);

            // The repository is initialized against the same builder before any of its handlers
            // are registered.
            await repository.InitializeAsync(builder);
            if (repository is ICacheRepository cacheRepository)
                cacheFactory.Add(config.Name, cacheRepository.GetCacheService());

            // ContainerBuilder is not thread-safe, so one model at a time registers on it.
            lock (builder)
            foreach (var commandHandler in dynamicAssembly.GetHandlerTypes())
            {
                // When an override callback is given it takes over registration of each handler
                // type, and the default registration below is not applied.
                if (overrideHandlerRegister!=null)
                {
                    overrideHandlerRegister(config, commandHandler);
                    continue;
                }
                // Any constructor parameter of type ModelConfig receives this model's config, so
                // handlers generated for different models each get their own.
                builder.RegisterSalHandler(commandHandler).WithParameter(new ResolvedParameter((pi, _) => pi.ParameterType == typeof(ModelConfig), (_, _) => config));
            }


            configWatch.Stop();
            System.Console.WriteLine($"{config.Name.PadRight(maxNameLength)} INITIALIZED = {configWatch.Elapsed}");
        }

    }

  
}
