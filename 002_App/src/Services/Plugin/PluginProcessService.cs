/*
 * Finds a plugin's host process by querying WMI Win32_Process instances. A process matches when
 * its Name contains the Resto.Front.Api.Host name and its command line, executable path or Path
 * property contains the plugin folder name. IsRun, GetProcessId, GetProcess and
 * KillProcessAndWaitExit all go through GetPluginManagementObject, and each of them runs a fresh
 * WMI query. Failures are logged and turned into null, false or -1 rather than being thrown to the
 * caller.
 */
namespace App.Services.Plugin
{
    using Interfaces;
    using Serilog;
    using System;
    using System.Diagnostics;
    using System.Linq;
    using System.Management;

    public class PluginProcessService : IPluginProcessService
    {
        private const string RestoFrontApiHostProcessName = "Resto.Front.Api.Host";
        private const string Win32ProcessPath = "Win32_Process";
        private readonly ILogger _logger;

        public PluginProcessService(ILogger logger)
        {
            _logger = logger;
        }

        public bool IsRun(string pluginFolderName)
        {
            return GetPluginManagementObject(pluginFolderName) != null;
        }

        public Process GetProcess(string pluginFolderName)
        {
            var processId = GetProcessId(pluginFolderName);

            // When no plugin is found, GetProcessId gives -1. No running process has that Id, so
            // FirstOrDefault returns null.
            return Process.GetProcesses().FirstOrDefault(item => item.Id == processId);
        }

        public void KillProcessAndWaitExit(string pluginFolderName)
        {
            var process = GetProcess(pluginFolderName);

            if (process != null)
            {
                process.Kill();
                // The wait is capped at 5000 ms. The method returns after that even if the process
                // has not exited yet.
                process.WaitForExit((int)TimeSpan.FromSeconds(5).TotalMilliseconds);
            }
        }

        public int GetProcessId(string pluginFolderName)
        {
            var managementObject = GetPluginManagementObject(pluginFolderName);

            if (managementObject != null)
            {
                // The WMI ProcessId value is read as an object and parsed through its string form.
                return int.Parse(managementObject["ProcessId"].ToString());
            }

            return -1;
        }

        /// <summary>
        /// Reports true only when the Win32_Process query succeeds and returns at least one
        /// instance. A ManagementException, such as missing WMI rights, gives false without
        /// logging, while any other exception is logged first.
        /// </summary>
        public bool CheckAccessWin32ProcessInstances()
        {
            try
            {
                using var managementObjectSearcher = new ManagementClass(Win32ProcessPath);

                using var managementObjectCollection = managementObjectSearcher.GetInstances();

                if (managementObjectCollection == null)
                {
                    return false;
                }

                if (managementObjectCollection.Count <= 0)
                {
                    return false;
                }
            }
            catch (ManagementException)
            {
                return false;
            }
            catch (Exception exception)
            {
                _logger.Error(exception, exception.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Matching uses substrings, so a folder name that appears inside another plugin's path
        /// also matches that process. The first match in WMI enumeration order is returned.
        /// </summary>
        internal ManagementObject GetPluginManagementObject(string pluginFolderName)
        {
            try
            {
                using var managementObjectSearcher = new ManagementClass(Win32ProcessPath);

                using var managementObjectCollection = managementObjectSearcher.GetInstances();

                if (managementObjectCollection == null)
                {
                    return null;
                }

                if (managementObjectCollection.Count <= 0)
                {
                    return default(ManagementObject);
                }

                return managementObjectCollection
                   .OfType<ManagementObject>()
                   .Where(item =>
                   {
                       try
                       {
                           // Each instance has its own try block, so a property read that throws
                           // only skips that instance instead of ending the whole search.
                           return item["Name"].ToString().Contains(RestoFrontApiHostProcessName);
                       }
                       catch (Exception exception)
                       {
                           _logger.Error(exception, exception.Message);
                           return false;
                       }
                   })
                   .FirstOrDefault(item =>
                   {
                       try
                       {
                           var commandLineObject = item["CommandLine"];

                           // The fallbacks apply in order: ExecutablePath is checked only when
                           // CommandLine is null, and Path only when both are null.
                           if (commandLineObject != null)
                           {
                               return commandLineObject.ToString().Contains(pluginFolderName);
                           }

                           var executablePathObject = item["ExecutablePath"];

                           if (executablePathObject != null)
                           {
                               return executablePathObject.ToString().Contains(pluginFolderName);
                           }

                           var pathObject = item["Path"];

                           return pathObject != null && pathObject.ToString().Contains(pluginFolderName);
                       }
                       catch (Exception exception)
                       {
                           _logger.Error(exception, exception.Message);
                           return false;
                       }
                   });
            }
            catch (Exception exception)
            {
                // Returning null here makes any WMI failure look to callers like "not running".
                _logger.Error(exception, exception.Message);
                return null;
            }
        }
    }
}
