/*
 * Watches the updater's service folder. The path comes from the path service once, at
 * construction, and the watcher stays inactive if the folder is missing.
 */
using App.Interfaces;
using System.Reactive;
using System.Reactive.Linq;

namespace App.Services
{
    public class UpdaterFolderWatcherService : FileSystemWatcherService, IFileSystemWatcherService
    {
        public UpdaterFolderWatcherService(IUpdaterPathService updaterPathService) : base(updaterPathService.ServiceFolderPath)
        {
        }
    }
}
