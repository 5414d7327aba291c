/*
 * Watches the Windows services folder given by the path service. The path is fixed at
 * construction, and nothing is reported if that folder does not exist.
 */
using App.Interfaces;
using System.Reactive;
using System.Reactive.Linq;

namespace App.Services
{
    public class WindowsServicesFolderWatcherService : FileSystemWatcherService, IFileSystemWatcherService
    {
        public WindowsServicesFolderWatcherService(IWindowsServicePathService pathService) : base(pathService.WindowsServicesPath)
        {
        }
    }
}
