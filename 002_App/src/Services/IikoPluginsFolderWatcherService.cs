/*
 * Watches the plugins folder whose path is read from configuration once, at construction. The
 * watcher is inactive if that path is blank or missing.
 */
using App.Interfaces;
using System.Reactive;
using System.Reactive.Linq;

namespace App.Services
{
    public class IikoPluginsFolderWatcherService : FileSystemWatcherService, IFileSystemWatcherService
    {
        public IikoPluginsFolderWatcherService(IConfigurationService configurationService) : base(configurationService.Get().IikoPluginsFolderPath)
        {
        }
    }
}
