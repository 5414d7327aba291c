/*
 * Paths for the plugins' temp and backup roots and, per plugin folder name, its temp zip, temp,
 * backup and install folders.
 */
namespace App.Interfaces
{
    public interface IPluginPathService
    {
        string GetPluginsTempPath();

        string GetPluginsBackupPath();

        string GetPluginBackupPath(string pluginFolderName);

        string GetPluginTempZipFilePath(string pluginFolderName);

        string GetPluginTempPath(string pluginFolderName);

        string GetPluginPath(string pluginFolderName);
    }
}
