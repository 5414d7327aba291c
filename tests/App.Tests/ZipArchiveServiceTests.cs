/*
 * Checks that unzipping into a folder that already holds files overwrites those at the entries'
 * paths and keeps the entries' subfolders, while unrelated files are left alone.
 */
using System;
using System.IO;
using System.IO.Compression;
using App.Services;
using Xunit;

namespace App.Tests
{
    public class ZipArchiveServiceTests
    {
        [Fact]
        public void UnzippingOverExistingFilesReplacesThem()
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            var zip = Path.Combine(folder, "Service.zip");
            // Each entry is written with the text new, so overwritten files can be told from the
            // old ones.
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                foreach (var entry in new[] { "Service.exe", "lib/Dep.dll" })
                {
                    using var writer = new StreamWriter(archive.CreateEntry(entry).Open());
                    writer.Write("new");
                }
            }

            File.WriteAllText(Path.Combine(folder, "Service.exe"), "old");
            // A file of an earlier unzip in a subfolder, and an unrelated one of the same name beside the exe.
            Directory.CreateDirectory(Path.Combine(folder, "lib"));
            File.WriteAllText(Path.Combine(folder, "lib", "Dep.dll"), "old");
            // A Dep.dll beside the exe is not an entry's path, so unzipping must leave its text
            // other untouched; lib/Dep.dll would land here only if subfolders were flattened.
            File.WriteAllText(Path.Combine(folder, "Dep.dll"), "other");

            new ZipArchiveService(Fakes.Log).Unzip(zip, folder);

            Assert.Equal("new", File.ReadAllText(Path.Combine(folder, "Service.exe")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(folder, "lib", "Dep.dll")));
            Assert.Equal("other", File.ReadAllText(Path.Combine(folder, "Dep.dll")));
            Directory.Delete(folder, true);
        }
    }
}
