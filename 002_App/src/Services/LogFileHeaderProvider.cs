/*
 * Produces the text block written at the top of each log file. It records the process, assembly
 * and file versions, some fixed release values, environment details, a device hash, a stored
 * device GUID, and a few settings read from the updater config JSON. BuildHeader is the only entry
 * point and never throws. Inside the full build, each value is fetched through a helper that
 * catches its own exception, so one failing lookup costs only its own line. Any failure outside
 * those helpers falls back to a minimal header holding the log path and the error message.
 */
using App.Interfaces;
using App.Models.Config;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;

namespace App.Services
{
    /// <summary>
    /// Builds the session header written at the start of a log file.
    /// </summary>
    internal sealed class LogFileHeaderProvider : ILogFileHeaderProvider
    {
        private const string ConfigFileName = "updater_config.json";
        private const string DeviceContextRelativePath = @"VersionControl\data\context";

        private readonly IUpdaterPathService _updaterPathService;
        private readonly IDateTimeService _dateTimeService;
        private readonly IDeviceTokenService _deviceTokenService;
        public LogFileHeaderProvider(
            IUpdaterPathService updaterPathService,
            IDateTimeService dateTimeService,
            IDeviceTokenService deviceTokenService)
        {
            this._updaterPathService = updaterPathService;
            this._dateTimeService = dateTimeService;
            this._deviceTokenService = deviceTokenService;
        }

        /// <summary>
        /// Any exception from the full build, for example from Process.GetCurrentProcess, is turned
        /// into the fallback header. Logging setup therefore always gets a string.
        /// </summary>
        public string BuildHeader(string logFilePath)
        {
            try
            {
                return BuildHeaderCore(logFilePath);
            }
            catch (Exception ex)
            {
                return BuildFallbackHeader(logFilePath, ex);
            }
        }

        private string BuildHeaderCore(string logFilePath)
        {
            // The entry assembly can be null, for example under some hosts. In that case this
            // class's own assembly stands in, so the Assembly lines are not both "(null)".
            var process = Process.GetCurrentProcess();
            var entryAssembly = Assembly.GetEntryAssembly() ?? typeof(LogFileHeaderProvider).Assembly;
            var executablePath = GetExecutablePath(process);
            var fileVersionInfo = TryGetFileVersionInfo(executablePath);

            var header = new StringBuilder();
            header.AppendLine("========== Log session ==========");

            // Values are passed as lambdas so that each is evaluated inside AppendLineSafe's try
            // block. A throwing lookup yields "Label: (unavailable: message)" instead of aborting
            // the header. A null value prints as "(null)".
            AppendLineSafe(header, "Started (local)", () => _dateTimeService.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            AppendLineSafe(header, "Log file", () => logFilePath);
            AppendLineSafe(header, "Process", () => $"{process.ProcessName} (PID {process.Id})");
            AppendLineSafe(header, "Executable", () => executablePath);
            AppendLineSafe(header, "Assembly", () => entryAssembly?.GetName()?.Name);
            AppendLineSafe(header, "Assembly version", () => entryAssembly?.GetName()?.Version?.ToString());

            // Unlike the lines above, these two are left out entirely when the version resource is
            // missing or blank.
            AppendIfPresent(header, "File version", fileVersionInfo?.FileVersion);
            AppendIfPresent(header, "Product", fileVersionInfo?.ProductName);

            // These four values are fixed literals, not read from configuration. The configured
            // organization key appears separately in the Config section.
            AppendLineSafe(header, "Release", () => "2.6.0.2 (prod)");
            AppendLineSafe(header, "Build OrganizationKey", () => "elnoren");
            AppendLineSafe(header, "Update server", () => "https://plugin.braleria.dev/");
            AppendLineSafe(header, "Standby update server", () => "https://plugin.braleria.dev/");

            AppendLineSafe(header, "Machine", () => Environment.MachineName);
            AppendLineSafe(header, "OS", () => Environment.OSVersion.ToString());
            AppendLineSafe(header, ".NET", () => Environment.Version.ToString());
            AppendLineSafe(header, "User", () => $"{Environment.UserDomainName}\\{Environment.UserName}");
            AppendLineSafe(header, "Working directory", () => Environment.CurrentDirectory);
            AppendLineSafe(header, "Service folder", () => _updaterPathService?.ServiceFolderPath);
            AppendLineSafe(header, "DeviceHash", () => _deviceTokenService?.GetDeviceHash());
            AppendLineSafe(header, "DeviceGuid", TryReadStoredDeviceGuid);

            AppendConfigSection(header);

            header.AppendLine("=================================");
            header.AppendLine();

            return header.ToString();
        }

        private static string BuildFallbackHeader(string logFilePath, Exception ex)
        {
            var header = new StringBuilder();
            header.AppendLine("========== Log session ==========");
            header.AppendLine($"Log file: {logFilePath ?? "(unknown)"}");
            header.AppendLine($"Header build error: {ex.Message}");
            header.AppendLine("=================================");
            header.AppendLine();
            return header.ToString();
        }

        /// <summary>
        /// Reads the first 16 bytes of the device context file under the common application data
        /// folder and formats them as a GUID. A missing file gives "(not created yet)". A shorter
        /// file makes the Guid constructor throw, and that shows up as "(unavailable: ...)".
        /// </summary>
        private static string TryReadStoredDeviceGuid()
        {
            try
            {
                var contextFile = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    DeviceContextRelativePath);

                if (!File.Exists(contextFile))
                {
                    return "(not created yet)";
                }

                // FileShare.ReadWrite lets this read succeed while another process has the file
                // open for writing.
                using (var stream = File.Open(contextFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: false))
                {
                    var bytes = reader.ReadBytes(16);
                    return new Guid(bytes).ToString();
                }
            }
            catch (Exception ex)
            {
                return $"(unavailable: {ex.Message})";
            }
        }

        /// <summary>
        /// Appends either the config path followed by three settings, or a single status line when
        /// the root folder is blank, the file is absent, or reading or parsing fails. A JSON body
        /// of "null" deserializes to null, and then each setting prints as "(null)".
        /// </summary>
        private void AppendConfigSection(StringBuilder header)
        {
            try
            {
                var rootFolder = _updaterPathService?.RootFolderPath;
                if (string.IsNullOrWhiteSpace(rootFolder))
                {
                    header.AppendLine($"Config: (root folder unavailable)");
                    return;
                }

                var configPath = Path.Combine(rootFolder, ConfigFileName);
                header.AppendLine($"Config file: {configPath}");

                if (!File.Exists(configPath))
                {
                    header.AppendLine("Config: (file not found)");
                    return;
                }

                var json = File.ReadAllText(configPath);
                var config = JsonConvert.DeserializeObject<UpdaterConfig>(json);
                header.AppendLine($"Config OrganizationKey: {config?.OrganizationKey ?? "(null)"}");
                header.AppendLine($"Plugins folder: {config?.IikoPluginsFolderPath ?? "(null)"}");
                header.AppendLine($"CashServer folder: {config?.IikoCashServerFolderPath ?? "(null)"}");
            }
            catch (Exception ex)
            {
                header.AppendLine($"Config: (read error: {ex.Message})");
            }
        }

        private static void AppendLineSafe(StringBuilder header, string label, Func<string> getValue)
        {
            try
            {
                var value = getValue != null ? getValue() : null;
                header.AppendLine($"{label}: {(value ?? "(null)")}");
            }
            catch (Exception ex)
            {
                header.AppendLine($"{label}: (unavailable: {ex.Message})");
            }
        }

        private static void AppendIfPresent(StringBuilder header, string label, string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                header.AppendLine($"{label}: {value}");
            }
        }

        /// <summary>
        /// Returns null when the path is blank or the version lookup throws. The caller treats null
        /// as "omit the File version and Product lines".
        /// </summary>
        private static FileVersionInfo TryGetFileVersionInfo(string executablePath)
        {
            if (string.IsNullOrWhiteSpace(executablePath))
            {
                return null;
            }

            try
            {
                return FileVersionInfo.GetVersionInfo(executablePath);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Accessing MainModule can throw, for example when access is denied. In that case it tries
        /// the entry assembly's location, and as a last resort the bare process name, such as "App"
        /// instead of a full path. If FileName is null without throwing, the process name is
        /// returned directly.
        /// </summary>
        private static string GetExecutablePath(Process process)
        {
            try
            {
                return process?.MainModule?.FileName ?? process?.ProcessName;
            }
            catch
            {
                try
                {
                    var entryAssembly = Assembly.GetEntryAssembly();
                    if (!string.IsNullOrWhiteSpace(entryAssembly?.Location))
                    {
                        return entryAssembly.Location;
                    }
                }
                catch
                {
                }

                return process?.ProcessName;
            }
        }
    }
}
