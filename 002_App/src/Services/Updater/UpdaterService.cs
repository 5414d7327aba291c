/*
 * Manages two Windows service executables, the updater and the components updater, at the paths
 * IUpdaterPathService supplies. Downloads go through LoadData, which writes the bytes from an
 * IComponentClient delegate to a local file. Installing runs the executable's install step through
 * ICmdService and then starts the service by name with sc. The target folders must exist before
 * downloading, which CreateAllNeedFolders ensures. KillAndDeleteProcess uninstalls a service,
 * kills its running processes and deletes its executable.
 */
namespace App.Services.Updater
{
    using App.Common;
    using App.Interfaces;
    using Clients.UpdateSystem.Interfaces;
    using Serilog;
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;

    public class UpdaterService : IUpdaterService
    {
        public const string ServiceName = "BraleRia";
        /// <summary>
        /// These names are passed to "sc start", for example BraleRia.Services.ComponentsUpdater.
        /// </summary>
        public static string ComponentsServiceName => $"{ServiceName}.Services.ComponentsUpdater";
        public static string UpdaterServiceName => $"{ServiceName}.Services.Updater";

        private readonly IUpdaterPathService _updaterPathService;
        private readonly ICmdService _cmdService;
        private readonly ILogger _logger;

        public UpdaterService(IUpdaterPathService updaterPathService, ICmdService cmdService, ILogger logger)
        {
            _updaterPathService = updaterPathService;
            _cmdService = cmdService;
            _logger = logger;
        }

        public void InstallAndRunComponentUpdater()
        {
            _cmdService.RunInstallService(_updaterPathService.ComponentsUpdaterExePath);
            _cmdService.Run($"Sc start {ComponentsServiceName}");
        }

        public void InstallAndRunUpdater()
        {
            _cmdService.RunInstallService(_updaterPathService.UpdaterExePath);
            _cmdService.Run($"Sc start {UpdaterServiceName}");
        }

        /// <summary>
        /// Each folder is created only if missing, parents first. Directory.CreateDirectory would
        /// also create any missing parents on its own.
        /// </summary>
        public void CreateAllNeedFolders()
        {
            if (!Directory.Exists(_updaterPathService.RootFolderPath))
                Directory.CreateDirectory(_updaterPathService.RootFolderPath);

            if (!Directory.Exists(_updaterPathService.ServiceFolderPath))
                Directory.CreateDirectory(_updaterPathService.ServiceFolderPath);

            if (!Directory.Exists(_updaterPathService.ComponentsUpdaterPath))
                Directory.CreateDirectory(_updaterPathService.ComponentsUpdaterPath);

            if (!Directory.Exists(_updaterPathService.TempFolderPath))
                Directory.CreateDirectory(_updaterPathService.TempFolderPath);

            if (!Directory.Exists(_updaterPathService.ServiceLogsFolderPath))
                Directory.CreateDirectory(_updaterPathService.ServiceLogsFolderPath);
        }

        public void LoadUpdaterExe(IComponentClient componentClient)
        {
            // All four loaders pass the same key as the fromPath argument. LoadData hands it to
            // the client delegate and logs it as the resource name.
            LoadData(componentClient.GetServiceUpdaterData, Constants.OneP.ServiceOrOrganizationKey, _updaterPathService.UpdaterExePath, "Update service not loaded.");
        }

        public void LoadUpdaterPackagesZip(IComponentClient componentClient)
        {
            LoadData(componentClient.GetServiceUpdaterPackagesData, Constants.OneP.ServiceOrOrganizationKey, _updaterPathService.TempUpdaterPackagesZipPath, "Failed to download packages for update service.");
        }

        public void LoadComponentUpdaterExe(IComponentClient componentClient)
        {
            LoadData(componentClient.GetComponentUpdaterData, Constants.OneP.ServiceOrOrganizationKey, _updaterPathService.ComponentsUpdaterExePath, "Failed to load update service.");
        }

        public void LoadComponentUpdaterPackagesZip(IComponentClient componentClient)
        {
            LoadData(componentClient.GetComponentUpdaterPackagesData, Constants.OneP.ServiceOrOrganizationKey, _updaterPathService.TempComponentsUpdaterPackagesZipPath, "Failed to download packages for update service.");
        }

        public void KillAndDeleteComponentUpdaterProcess()
        {
            KillAndDeleteProcess(_updaterPathService.ComponentsUpdaterExePath);
        }

        public void KillAndDeleteUpdaterProcess()
        {
            KillAndDeleteProcess(_updaterPathService.UpdaterExePath);
        }

        /// <summary>
        /// The steps run in this order: uninstall the service, kill the processes still running
        /// from the executable, then delete the file.
        /// </summary>
        public void KillAndDeleteProcess(string processModulePath)
        {
            var name = Path.GetFileName(processModulePath);

            _cmdService.RunUninstallService(processModulePath);

            var processes = Process.GetProcesses();

            // The first filter is a cheap name check. For "Services.Updater.exe", a process named
            // "Services.Updater" passes because its name has no extension and is contained in the
            // file name. The second filter compares the full module path, so a same-named
            // executable elsewhere is not killed.
            processes
                .Where(item => name.Contains(item.ProcessName))
                .Where(item =>
                {
                    try
                    {
                        // Reading MainModule can throw for processes this account cannot inspect.
                        // Such processes are logged and left alone.
                        return item.MainModule.FileName == processModulePath;
                    }
                    catch (Exception exception)
                    {
                        _logger.Information("Failed to get executable file name for process {Process}: {ErrorMessage}", item.ProcessName, exception.Message);

                        return false;
                    }
                })
                .ToList()
                .ForEach(item =>
                {
                    try
                    {
                        // A failed kill is logged, and the loop moves on to the remaining
                        // processes.
                        item.Kill();
                    }
                    catch (Exception exception)
                    {
                        _logger.Error(exception, "Failed to kill process for executable {Process}: {ErrorMessage}", processModulePath, exception.Message);
                    }
                });

            // Disposes every Process object from the snapshot, including those that did not match.
            foreach (var process in processes)
            {
                process.Dispose();
            }

            if (File.Exists(processModulePath))
            {
                File.Delete(processModulePath);
            }
        }

        /// <summary>
        /// Returns null when the executable is absent. FileVersion itself can also be null when the
        /// file has no version resource.
        /// </summary>
        public string GetInstallVersionServiceUpdater()
        {
            if (File.Exists(_updaterPathService.UpdaterExePath))
            {
                return FileVersionInfo
                    .GetVersionInfo(_updaterPathService.UpdaterExePath)
                    .FileVersion;
            }

            return null;
        }

        public string GetInstallVersionComponentUpdater()
        {
            if (File.Exists(_updaterPathService.ComponentsUpdaterExePath))
            {
                return FileVersionInfo.GetVersionInfo(_updaterPathService.ComponentsUpdaterExePath).FileVersion;
            }

            return null;
        }

        /// <summary>
        /// Throws FileNotFoundException with the given message when the delegate returns null.
        /// Otherwise it overwrites toPath, whose folder must already exist for WriteAllBytes to
        /// succeed.
        /// </summary>
        internal void LoadData(Func<string, byte[]> load, string fromPath, string toPath, string errorMessage)
        {
            var data = load(fromPath);

            if (data == null)
            {
                throw new FileNotFoundException(errorMessage);
            }

            File.WriteAllBytes(toPath, data);

            _logger.Information("Resource {Resource} in {LocalPath} has been loaded.", fromPath, toPath);
        }
    }
}
