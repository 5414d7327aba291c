/*
 * Fixed paths for the app data, root and service folders, both updaters' exes, the components
 * updater folder, temp, backup and logs, and both updaters' temp package zips. The log file path
 * comes from a date key, either the current one or a given one.
 */
namespace App.Interfaces
{
    public interface IUpdaterPathService
    {
        string ApplicationDataPath { get; }

        string RootFolderPath { get; }

        string ServiceFolderPath { get; }

        string UpdaterExePath { get; }

        string ComponentsUpdaterPath { get; }

        string ComponentsUpdaterExePath { get; }

        string TempFolderPath { get; }

        string BackupFolderPath { get; }

        string TempUpdaterPackagesZipPath { get; }

        string TempComponentsUpdaterPackagesZipPath { get; }

        string ServiceLogsFolderPath { get; }

        string CurrentLogDateKey { get; }

        string CurrentLogFilePath { get; }

        string GetLogFilePath(string logDateKey);
    }
}
