/*
 * Places each Windows service in its own folder, named after the service, under the
 * windows_service folder in RootFolderPath. Each folder holds Service.exe and the downloaded
 * Service.zip. For example, service "A" has its executable at
 * RootFolderPath\windows_service\A\Service.exe.
 */
namespace App.Services.WindowsService
{
    using Interfaces;
    using System.IO;

    public class WindowsServicePathService : IWindowsServicePathService
    {
        private readonly IUpdaterPathService _updaterPathService;

        public WindowsServicePathService(IUpdaterPathService updaterPathService)
        {
            _updaterPathService = updaterPathService;
        }

        public string WindowsServicesPath => Path.Combine(_updaterPathService.RootFolderPath, "windows_service");

        public string GetWindowsServicePath(string serviceFolderName)
        {
            return Path.Combine(WindowsServicesPath, serviceFolderName);
        }

        public string GetWindowsServiceExePath(string serviceFolderName)
        {
            return Path.Combine(GetWindowsServicePath(serviceFolderName), "Service.exe");
        }

        public string GetWindowsServiceZipPath(string serviceFolderName)
        {
            return Path.Combine(GetWindowsServicePath(serviceFolderName), "Service.zip");
        }
    }
}
