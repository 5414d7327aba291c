/*
 * For an organization key, four lists: the plugins and the Windows services to install and to
 * uninstall.
 */
using System.Collections.Generic;
using Clients.UpdateSystem.Models;

namespace App.Interfaces
{
    public interface IUpdateManifestService
    {
        IEnumerable<IikoPlugin> GetPluginsToInstall(string organizationKey);

        IEnumerable<IikoPlugin> GetPluginsToUninstall(string organizationKey);

        IEnumerable<WindowsService> GetWindowsServicesToInstall(string organizationKey);

        IEnumerable<WindowsService> GetWindowsServicesToUninstall(string organizationKey);
    }
}
