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
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(archive.CreateEntry("Service.exe").Open()))
            {
                writer.Write("new");
            }

            File.WriteAllText(Path.Combine(folder, "Service.exe"), "old");

            new ZipArchiveService(Fakes.Log).Unzip(zip, folder);

            Assert.Equal("new", File.ReadAllText(Path.Combine(folder, "Service.exe")));
            Directory.Delete(folder, true);
        }
    }
}
