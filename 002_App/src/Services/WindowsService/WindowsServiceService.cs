/*
 * Keeps the Windows services that the update manifest lists for an organization installed at the
 * wanted version. For each service, the installed Service.exe FileVersion is compared with a
 * target version, which is either pinned in the manifest or fetched from IComponentClient. When
 * they differ or nothing is installed, the old service is uninstalled and its folder removed, then
 * the zip is downloaded and unpacked, and the service is installed and started. Each service's
 * install has its own exception handling, so one failure is logged and the others still run.
 */
namespace App.Services.WindowsService
{
    using Interfaces;
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using Clients.UpdateSystem.Interfaces;
    using Clients.UpdateSystem.Models;
    using Serilog;
    using Terminal.Sdk.Interfaces;

    public class WindowsServiceService : IWindowsServiceService
    {
        /// <summary>
        /// TryStartWindowsService refuses names containing any of these characters, because the
        /// name is embedded in quotes in the command text. These include a quote, characters with
        /// special meaning on a command line, the percent sign and line breaks.
        /// </summary>
        private static readonly char[] UnsafeServiceNameChars = { '"', '&', '|', '<', '>', '^', '%', '\r', '\n' };

        private readonly IWindowsServicePathService _servicePathService;
        private readonly IUpdateManifestService _updateManifestService;
        private readonly IZipArchiveService _archiveService;
        private readonly IComponentClient _componentClient;
        private readonly ICmdService _cmdService;
        private readonly IDeviceService _deviceService;
        private readonly ILogger _logger;

        public WindowsServiceService(IWindowsServicePathService servicePathService, IUpdateManifestService updateManifestService, IZipArchiveService archiveService,
            IComponentClient componentClient, ICmdService cmdService, IDeviceService deviceService, ILogger logger)
        {
            _servicePathService = servicePathService;
            _updateManifestService = updateManifestService;
            _archiveService = archiveService;
            _componentClient = componentClient;
            _cmdService = cmdService;
            _deviceService = deviceService;
            _logger = logger;
        }

        /// <summary>
        /// GetVersion receives the service folder's full path rather than a bare name. Path.Combine
        /// restarts at a rooted argument, so GetWindowsServiceExePath still resolves to that
        /// folder's Service.exe.
        /// </summary>
        public string GetInstalledVersion(string serviceName) => GetVersion(_servicePathService.GetWindowsServicePath(serviceName));

        public void InstallWindowsServices(string organizationKey)
        {
            if (!Directory.Exists(_servicePathService.WindowsServicesPath))
            {
                Directory.CreateDirectory(_servicePathService.WindowsServicesPath);
            }

            _updateManifestService.GetWindowsServicesToInstall(organizationKey)
                .ToList()
                .ForEach(InstallWindowsService);
        }

        public void DeleteWindowsServices(string organizationKey)
        {
            _updateManifestService.GetWindowsServicesToUninstall(organizationKey)
                .Select(item => item.ServiceName)
                .ToList()
                .ForEach(item => DeleteWindowsService(item));
        }

        /// <summary>
        /// Removes the services from both the install list and the uninstall list.
        /// </summary>
        public void DeleteAllWindowsServices(string organizationKey)
        {
            _updateManifestService.GetWindowsServicesToInstall(organizationKey)
                .Select(item => item.ServiceName)
                .ToList()
                .ForEach(item => DeleteWindowsService(item));

            DeleteWindowsServices(organizationKey);
        }

        internal void InstallWindowsService(WindowsService windowsService)
        {
            try
            {
                var serviceName = windowsService.ServiceName;
                var installVersion = GetInstalledVersion(serviceName);
                string version = null;

                // A pinned manifest version is used as is. Otherwise the client is asked for the
                // version currently published at the service's remote path.
                if (windowsService.SpecificVersion)
                {
                    version = windowsService.Version;
                }
                else
                {
                    version = _componentClient.GetComponentVersion(windowsService.Path);
                }

                // Without a target version, nothing is installed or started for this service.
                if (string.IsNullOrWhiteSpace(version))
                {
                    return;
                }

                //если изменилась версия сервиса или же он не установлен
                if (string.IsNullOrWhiteSpace(installVersion) || installVersion != version)
                {
                    var serviceFolderPath = _servicePathService.GetWindowsServicePath(serviceName);
                    var serviceExePath = _servicePathService.GetWindowsServiceExePath(serviceName);
                    var serviceZipPath = _servicePathService.GetWindowsServiceZipPath(serviceName);

                    // The old service is uninstalled and its folder deleted first. The folder is
                    // then recreated because LoadZip writes Service.zip into it.
                    DeleteWindowsService(serviceName);

                    Directory.CreateDirectory(serviceFolderPath);

                    LoadZip(windowsService.Path, version, serviceName);

                    // Service.zip is unpacked into the same folder that holds it, which puts
                    // Service.exe where GetWindowsServiceExePath expects it.
                    _archiveService.Unzip(serviceZipPath, serviceFolderPath);

                    _cmdService.RunInstallService(serviceExePath);

                    TryStartWindowsService(serviceName);

                    _logger.Information("{ComponentProjectName} version {ActualVersion} installed", serviceName, version);
                }
                else
                {
                    // The versions already match, so the service is only started.
                    TryStartWindowsService(serviceName);
                }
            }
            catch (DirectoryNotFoundException directoryNotFoundException)
            {
                // FileNotFoundException derives from IOException. A failed download from LoadZip
                // is therefore caught by the IOException handler and logged as information. The
                // old folder has already been removed by then, so the service stays uninstalled
                // until a later run.
                _logger.Information(directoryNotFoundException.Message);
            }
            catch (IOException ioException)
            {
                _logger.Information(ioException.Message);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// Starting is skipped while the device GUID is empty, and the service stays installed but
        /// not started.
        /// </summary>
        private void TryStartWindowsService(string serviceName)
        {
            if (_deviceService.TryGetDeviceGuid() == Guid.Empty)
            {
                _logger.Warning("Windows service {ServiceName} not started: device context GUID is not ready", serviceName);
                return;
            }

            if (serviceName == null || serviceName.IndexOfAny(UnsafeServiceNameChars) >= 0)
            {
                _logger.Warning("Windows service {ServiceName} not started: invalid service name", serviceName);
                return;
            }

            _cmdService.Run($"Sc start \"{serviceName}\"");
        }

        /// <summary>
        /// Acts only when the service folder exists: it uninstalls Service.exe, then deletes the
        /// folder recursively. It returns true in every case.
        /// </summary>
        internal bool DeleteWindowsService(string serviceName)
        {
            var serviceFolderPath = _servicePathService.GetWindowsServicePath(serviceName);
            var serviceExePath = _servicePathService.GetWindowsServiceExePath(serviceName);

            if (Directory.Exists(serviceFolderPath))
            {
                _cmdService.RunUninstallService(serviceExePath);

                Directory.Delete(serviceFolderPath, true);
            }

            return true;
        }

        internal string GetVersion(string serviceName)
        {
            var serviceExePath = _servicePathService.GetWindowsServiceExePath(serviceName);

            if (File.Exists(serviceExePath))
            {
                return FileVersionInfo.GetVersionInfo(serviceExePath).FileVersion;
            }

            return null;
        }

        /// <summary>
        /// A null download throws FileNotFoundException. Otherwise it writes the bytes to the
        /// service's Service.zip path, overwriting any existing file.
        /// </summary>
        internal void LoadZip(string remoteDeployFolder, string version, string serviceName)
        {
            var data = _componentClient.GetComponentData(remoteDeployFolder, version);

            if (data == null)
            {
                throw new FileNotFoundException("Failed to download packages for update service.");
            }

            File.WriteAllBytes(_servicePathService.GetWindowsServiceZipPath(serviceName), data);
        }
    }
}
