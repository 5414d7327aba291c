/*
 * Per plugin folder name: whether its process runs, the process, its id, and a kill that waits for
 * exit; plus a bool access check.
 */
using System.Diagnostics;

namespace App.Interfaces
{
    public interface IPluginProcessService
    {
        bool IsRun(string pluginFolderName);

        Process GetProcess(string pluginFolderName);

        void KillProcessAndWaitExit(string pluginFolderName);

        int GetProcessId(string pluginFolderName);

        bool CheckAccessWin32ProcessInstances();
    }
}
