/*
 * The root folder, plus the folder, exe and zip paths of each Windows service, by its folder name.
 */
namespace App.Interfaces
{
    public interface IWindowsServicePathService
    {
        string WindowsServicesPath { get; }

        string GetWindowsServicePath(string serviceFolderName);

        string GetWindowsServiceExePath(string serviceFolderName);

        string GetWindowsServiceZipPath(string serviceFolderName);
    }
}
