/*
 * Installs and deletes the Windows services for an organization key, and reads one service's
 * installed version.
 */
namespace App.Interfaces
{
    public interface IWindowsServiceService
    {
        string GetInstalledVersion(string serviceName);

        void InstallWindowsServices(string organizationKey);

        void DeleteWindowsServices(string organizationKey);

        void DeleteAllWindowsServices(string organizationKey);
    }
}
