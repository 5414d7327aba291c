/*
 * Runs as a Windows service whose OnStart works in order. It creates the needed folders, then
 * brings the two updaters to the version the update server gives for the build's key. It then
 * installs and deletes the manifest's Windows services for the resolved organization key. Each
 * updater is replaced through the same steps: stop and remove the old process, download its exe
 * and packages zip, unpack the zip beside the exe, then install and run it. Last, OnStart starts a
 * loop worker that connects the terminal with MQ and hands it a callback that installs the
 * services again; OnStop stops that worker.
 */
using System;
using System.IO;
using System.ServiceProcess;
using App.Common;
using App.Helpers;
using App.Interfaces;
using App.Models;
using App.Services.Updater;
using App.Workers;
using Autofac;
using Clients.UpdateSystem.Interfaces;
using Core.Helpers;
using Serilog;
using Terminal.Sdk.Interfaces;

namespace App
{
    /// <summary>
    /// The Windows service: on start brings the two updater services and the manifest's Windows
    /// services up to date, then keeps the terminal connected to the cloud until it stops.
    /// </summary>
    public class AppService : ServiceBase
    {
        /// <summary>
        /// Set by OnStart before TryUpdate is first called, since TryUpdate logs through it.
        /// </summary>
        private ILogger _logger;
        private TerminalConnectLoopWorker _terminalConnectLoopWorker;

        public AppService()
        {
            ServiceName = UpdaterService.ServiceName;
        }

        protected override void OnStart(string[] args)
        {
            // Program.Main stores the container before ServiceBase.Run, so it is set by the time
            // OnStart is called.
            var container = AppContext.Container;
            _logger = container.Resolve<ILogger>();
            var updaterService = container.Resolve<IUpdaterService>();
            var updaterPathService = container.Resolve<IUpdaterPathService>();
            var componentClient = container.Resolve<IComponentClient>();
            var zipArchiveService = container.Resolve<IZipArchiveService>();
            var windowsServiceService = container.Resolve<IWindowsServiceService>();
            var configurationService = container.Resolve<IConfigurationService>();

            updaterService.CreateAllNeedFolders();

            // Asked with the build's key, not the config's key used for the Windows services
            // below; a blank answer skips both updaters but not the services.
            var updaterVersion = componentClient.GetUpdaterVersion(Constants.OneP.ServiceOrOrganizationKey);
            if (!string.IsNullOrWhiteSpace(updaterVersion))
            {
                // Both updaters are compared with the same server version, each against its own
                // installed one, so either may be updated alone.
                if (updaterVersion != updaterService.GetInstallVersionServiceUpdater())
                {
                    TryUpdate(UpdaterService.UpdaterServiceName, updaterVersion, () =>
                    {
                        updaterService.KillAndDeleteUpdaterProcess();
                        updaterService.LoadUpdaterExe(componentClient);
                        updaterService.LoadUpdaterPackagesZip(componentClient);
                        // Unpacked into the folder that holds the updater's exe.
                        zipArchiveService.Unzip(updaterPathService.TempUpdaterPackagesZipPath, Path.GetDirectoryName(updaterPathService.UpdaterExePath));
                        updaterService.InstallAndRunUpdater();
                    });
                }

                if (updaterVersion != updaterService.GetInstallVersionComponentUpdater())
                {
                    TryUpdate(UpdaterService.ComponentsServiceName, updaterVersion, () =>
                    {
                        updaterService.KillAndDeleteComponentUpdaterProcess();
                        updaterService.LoadComponentUpdaterExe(componentClient);
                        updaterService.LoadComponentUpdaterPackagesZip(componentClient);
                        zipArchiveService.Unzip(updaterPathService.TempComponentsUpdaterPackagesZipPath, Path.GetDirectoryName(updaterPathService.ComponentsUpdaterExePath));
                        updaterService.InstallAndRunComponentUpdater();
                    });
                }
            }

            var organizationKey = OrganizationKeyHelper.ResolveValue(configurationService.Get());
            windowsServiceService.InstallWindowsServices(organizationKey);
            windowsServiceService.DeleteWindowsServices(organizationKey);

            // Services installed while the device GUID was still empty are started once the cloud connects.
            _terminalConnectLoopWorker = new TerminalConnectLoopWorker(
                container.Resolve<ITerminalService>(),
                container.Resolve<IDeviceService>(),
                configurationService,
                _logger,
                TerminalConnectMode.WithMq,
                () => windowsServiceService.InstallWindowsServices(OrganizationKeyHelper.ResolveValue(configurationService.Get())));
        }

        protected override void OnStop()
        {
            // Null when OnStart failed before creating the worker.
            _terminalConnectLoopWorker?.Stop();
        }

        /// <summary>
        /// A failed update is logged, so the other updater and the Windows services still get their turn.
        /// </summary>
        private void TryUpdate(string serviceName, string version, Action update)
        {
            try
            {
                update();
                // Reached only when update returns; an exception from SetPriority also lands in
                // the catch and is logged as not updated.
                PriorityRunHelper.SetPriority(serviceName, _logger);
                _logger.Information("{ServiceName} version {Version} installed", serviceName, version);
            }
            catch (Exception e)
            {
                _logger.Error(e, "{ServiceName} not updated: {ErrorMessage}", serviceName, e.Message);
            }
        }
    }
}
