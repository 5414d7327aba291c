/*
 * Unpacks a zip file into the given folder.
 */
namespace App.Interfaces
{
    public interface IZipArchiveService
    {
        void Unzip(string zipFilePath, string toPath);
    }
}
