/*
 * Places a Windows service in the "Event Log" load-order group by setting the Group string under
 * its key in HKLM\SYSTEM\CurrentControlSet\Services; failures are logged, not rethrown.
 */
using System;
using Microsoft.Win32;
using Serilog;

namespace Core.Helpers
{
    public static class PriorityRunHelper
    {
        private const string ServicesFolderRegPath = @"SYSTEM\CurrentControlSet\Services";
        private const string GroupRegKey = "Group";
        private const string EventLogRegValue = "Event Log";

        public static void SetPriority(string serviceName, ILogger logger)
        {
            // CreateSubKey opens the service key or creates it when absent; writing under HKLM
            // needs administrative rights, and without them the catch below logs the error.
            try
            {
                using RegistryKey localMachineKey = Registry.LocalMachine;
                using RegistryKey serviceRegKey =
                    localMachineKey.CreateSubKey($@"{ServicesFolderRegPath}\{serviceName}");
                
                serviceRegKey.SetValue(GroupRegKey, EventLogRegValue, RegistryValueKind.String);
                
                serviceRegKey.Flush();
                localMachineKey.Flush();
            }
            catch (Exception e)
            {
                logger.Error(e, e.Message);
            }
        }
    }
}
