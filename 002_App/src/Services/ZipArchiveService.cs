/*
 * Extracts a zip archive over an existing folder. It first deletes each file the archive is about
 * to write, then extracts everything.
 */
using App.Interfaces;
using Serilog;
using System.IO.Compression;
using System.Linq;

namespace App.Services
{
    public class ZipArchiveService : IZipArchiveService
    {
        private readonly ILogger _logger;
        public ZipArchiveService(ILogger logger)
        {
            _logger = logger;
        }

        public void Unzip(string zipFilePath, string toPath)
        {
            // The archive is opened only to list entries and is closed before extraction. Entries
            // for folders never match File.Exists, so folders are kept.
            using (var archive = ZipFile.OpenRead(zipFilePath))
            {
                // The entry's path within the archive is used, so files in subfolders of the target are
                // cleared too.
                archive.Entries.Select(i => new { oldFilePath = System.IO.Path.Combine(toPath, i.FullName) })
                    .Select(i => new { isExist = System.IO.File.Exists(i.oldFilePath), i.oldFilePath })
                    .Where(i => i.isExist).ToList().ForEach(i => System.IO.File.Delete(i.oldFilePath));
            }

            // Extraction throws if a target file already exists. The deletions above clear those
            // conflicts, but any other exception still propagates and skips the log line.
            ZipFile.ExtractToDirectory(zipFilePath, toPath);

            _logger.Information("Zip file {ZipFilePath} has been unzipped to path {ToPath}.", zipFilePath, toPath);
        }
    }
}
