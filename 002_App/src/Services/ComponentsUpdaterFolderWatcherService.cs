/*
 * Turns file and folder events under the components updater path into observable path streams,
 * using the shared folder-watching base class.
 */
using App.Interfaces;
using System.Reactive;
using System.Reactive.Linq;

namespace App.Services
{
    public class ComponentsUpdaterFolderWatcherService : FileSystemWatcherService, IFileSystemWatcherService
    {
        public ComponentsUpdaterFolderWatcherService(IUpdaterPathService updaterPathService) : base(updaterPathService.ComponentsUpdaterPath)
        {
        }
    }
}
