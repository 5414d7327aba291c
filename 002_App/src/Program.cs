/*
 * Builds the Autofac container from the UpdateServerUrl and StandbyUpdateServerUrl app settings
 * and stores it in AppContext. It then runs AppService, whose OnStart resolves everything from
 * that container.
 */
using System.Configuration;
using System.IO;
using System.ServiceProcess;
using App.Interfaces;
using App.Services;
using Autofac;
using Clients.UpdateSystem.Clients;
using Clients.UpdateSystem.Interfaces;
using Clients.UpdateSystem.Models;
using LazyCache;
using Serilog;
using Terminal.Sdk;
using Terminal.Sdk.Interfaces;

namespace App
{
    public static class Program
    {
        public static void Main()
        {
            // A missing setting gives null, as ConfigurationManager.AppSettings does for an absent
            // key.
            AppContext.SetContainer(BuildContainer(new UpdaterSettings
            {
                BaseUrl = ConfigurationManager.AppSettings["UpdateServerUrl"],
                StandbyBaseUrl = ConfigurationManager.AppSettings["StandbyUpdateServerUrl"]
            }));

            // Blocks until the service stops.
            ServiceBase.Run(new AppService());
        }

        /// <summary>
        /// Every service of App.Services under its interfaces and each folder watcher under its own type,
        /// all single instances, with the update server's client, the cache, the log and the cloud link.
        /// </summary>
        public static IContainer BuildContainer(IUpdaterSettings updaterSettings)
        {
            var builder = new ContainerBuilder();
            var assembly = typeof(Program).Assembly;

            // StartsWith also matches sub-namespaces such as App.Services.Updater, and a type with
            // no namespace is left out because null == true is false. Watcher subclasses are
            // excluded here, so they are registered only under their own types below.
            builder.RegisterAssemblyTypes(assembly)
                .Where(type => type.Namespace?.StartsWith("App.Services") == true && !type.IsSubclassOf(typeof(FileSystemWatcherService)))
                .AsImplementedInterfaces()
                .SingleInstance();
            // IsSubclassOf is false for FileSystemWatcherService itself, so only derived classes
            // match.
            builder.RegisterAssemblyTypes(assembly)
                .Where(type => type.IsSubclassOf(typeof(FileSystemWatcherService)))
                .AsSelf()
                .SingleInstance();

            builder.RegisterInstance(updaterSettings).As<IUpdaterSettings>();
            builder.RegisterType<ComponentClient>().As<IComponentClient>().SingleInstance();
            builder.RegisterInstance(new CachingService()).As<IAppCache>();
            builder.RegisterType<TerminalService>().As<ITerminalService>().SingleInstance();
            builder.RegisterType<DeviceService>().As<IDeviceService>().SingleInstance();
            // With SingleInstance, the log header is appended once per container, on the first
            // resolve of ILogger.
            builder.Register(context => CreateLogger(context.Resolve<IUpdaterPathService>(), context.Resolve<ILogFileHeaderProvider>()))
                .As<ILogger>()
                .SingleInstance();

            return builder.Build();
        }

        /// <summary>
        /// The log goes to today's log file, which starts each session with the log header.
        /// </summary>
        private static ILogger CreateLogger(IUpdaterPathService updaterPathService, ILogFileHeaderProvider logFileHeaderProvider)
        {
            var logFilePath = updaterPathService.CurrentLogFilePath;
            File.AppendAllText(logFilePath, logFileHeaderProvider.BuildHeader(logFilePath));

            // Without a rolling interval, the sink writes to this one path for the logger's whole
            // life.
            return new LoggerConfiguration().WriteTo.File(logFilePath).CreateLogger();
        }
    }
}
