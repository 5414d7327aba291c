/*
 * Builds the file system locations used for plugin updates. The temp and backup paths sit under
 * the updater's temp and backup folders and are derived from IUpdaterPathService on each call. The
 * installed plugin path comes from configuration, which is read again on every call.
 */
namespace App.Services.Plugin
{
    using Interfaces;
    using System.IO;

    public class PluginPathService : IPluginPathService
    {
        private readonly IUpdaterPathService _updaterPathService;
        private readonly IConfigurationService _configurationService;

        public PluginPathService(IUpdaterPathService updaterPathService, IConfigurationService configurationService)
        {
            _updaterPathService = updaterPathService;
            _configurationService = configurationService;
        }

        public string GetPluginsTempPath()
        {
            return Path.Combine(_updaterPathService.TempFolderPath, "plugins");
        }

        public string GetPluginsBackupPath()
        {
            return Path.Combine(_updaterPathService.BackupFolderPath, "plugins");
        }

        public string GetPluginBackupPath(string pluginFolderName)
        {
            return Path.Combine(GetPluginsBackupPath(), pluginFolderName);
        }

        /// <summary>
        /// For example, GetPluginTempZipFilePath("X") gives TempFolderPath\plugins\X.zip, next to
        /// the unpacked folder TempFolderPath\plugins\X that GetPluginTempPath returns.
        /// </summary>
        public string GetPluginTempZipFilePath(string pluginFolderName)
        {
            return Path.Combine(GetPluginsTempPath(), $"{pluginFolderName}.zip");
        }

        public string GetPluginTempPath(string pluginFolderName)
        {
            return Path.Combine(GetPluginsTempPath(), pluginFolderName);
        }

        /// <summary>
        /// Returns null instead of a path when the configured plugins folder is null, empty or
        /// whitespace, so callers must check the result before using it.
        /// </summary>
        public string GetPluginPath(string pluginFolderName)
        {
            var iikoPluginsFolderPath = _configurationService.Get().IikoPluginsFolderPath;

            if (string.IsNullOrWhiteSpace(iikoPluginsFolderPath))
            {
                return default(string);
            }

            return Path.Combine(iikoPluginsFolderPath, pluginFolderName);
        }
    }
}
