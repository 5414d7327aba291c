/*
 * Derives the updater's folder layout from the machine-wide common application data folder. The
 * UpdateSystem folder under VersionControl holds the updater executable, the ComponentsUpdater
 * subfolder, and the temp, backup and logs folders. Every path property is recomputed on each
 * access, and none of them is cached. Log file names join a day key from IDateTimeService with the
 * current process name.
 */
namespace App.Services.Updater
{
    using App.Helpers;
    using Interfaces;
    using System;
    using System.Diagnostics;
    using System.IO;

    public class UpdaterPathService : IUpdaterPathService
    {
        private const string ComponentsUpdaterPackagesZipName = "Services.ComponentsUpdaterPackages.zip";
        private const string ComponentsUpdaterExeName = "Services.ComponentsUpdater.exe";
        private const string UpdaterPackagesZipName = "Services.UpdaterPackages.zip";

        private const string ComponentsUpdaterFolder = "ComponentsUpdater";
        private const string ServiceFolderName = "UpdateSystem";
        private const string UpdaterExeName = "Services.Updater.exe";
        private const string RootFolderName = "VersionControl";
        private const string LogsFolderName = "logs";
        private const string TempFolderName = "temp";
        private const string BackupFolderName = "backup";
        private const string LogDateFormat = "dd.MM.yyyy";
        private readonly IDateTimeService _dateTimeService;
        /// <summary>
        /// CommonApplicationData is shared by all users, so every account and service on the
        /// machine resolves to the same tree.
        /// </summary>
        public string ApplicationDataPath => Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        public string RootFolderPath => Path.Combine(ApplicationDataPath, RootFolderName);
        public string ServiceFolderPath => Path.Combine(RootFolderPath, ServiceFolderName);
        public string UpdaterExePath => Path.Combine(ServiceFolderPath, UpdaterExeName);
        public string ComponentsUpdaterPath => Path.Combine(ServiceFolderPath, ComponentsUpdaterFolder);
        public string ComponentsUpdaterExePath => Path.Combine(ComponentsUpdaterPath, ComponentsUpdaterExeName);
        public string TempFolderPath => Path.Combine(ServiceFolderPath, TempFolderName);
        public string BackupFolderPath => Path.Combine(ServiceFolderPath, BackupFolderName);
        public string TempUpdaterPackagesZipPath => Path.Combine(TempFolderPath, UpdaterPackagesZipName);
        public string TempComponentsUpdaterPackagesZipPath => Path.Combine(TempFolderPath, ComponentsUpdaterPackagesZipName);
        public string ServiceLogsFolderPath => Path.Combine(ServiceFolderPath, LogsFolderName);
        /// <summary>
        /// The pattern gives a two-digit day, a two-digit month and a four-digit year, joined by
        /// literal dots. As a result, all log writes on the same day share one key.
        /// </summary>
        public string CurrentLogDateKey => _dateTimeService.Now.ToString(LogDateFormat);
        public string CurrentLogFilePath => GetLogFilePath(CurrentLogDateKey);
        public UpdaterPathService(IDateTimeService dateTimeService)
        {
            _dateTimeService = dateTimeService;
        }

        /// <summary>
        /// Creates the logs folder as a side effect when it is missing, so the returned path can be
        /// written to at once. Adding the process name keeps separate daily files for each
        /// executable, for example key_Services.Updater.log.
        /// </summary>
        public string GetLogFilePath(string logDateKey)
        {
            var currentProcessName = Process.GetCurrentProcess().ProcessName;

            if (!Directory.Exists(ServiceLogsFolderPath))
            {
                DirectoryHelper.CreateDirectoryRecursively(ServiceLogsFolderPath);
            }

            return Path.Combine(ServiceLogsFolderPath, $"{logDateKey}_{currentProcessName}.log");
        }
    }
}
