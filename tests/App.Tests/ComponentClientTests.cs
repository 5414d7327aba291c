/*
 * Runs ComponentClient against a fresh UpdateServer in each test. It checks that manifest JSON
 * keys map to WindowsServices, ServiceName and Delete, and that the main server is read before the
 * standby. It also checks that the standby answers when the main lacks a file, that a version is
 * trimmed, that a missing version is empty, and that zip bytes come back unchanged.
 */
using System.Linq;
using Xunit;

namespace App.Tests
{
    public class ComponentClientTests
    {
        [Fact]
        public void ReadsTheManifestFromTheServer()
        {
            using var server = new UpdateServer();
            // The manifest is read from organizations/<key>/update_manifest.json under the base
            // URL.
            server.Set("organizations/org-read/update_manifest.json", "{\"services\": [{\"path\": \"services/a/\", \"service_name\": \"A\", \"delete\": true}]}");

            var response = Fakes.NewComponentClient(server.Url).GetUpdateManifest("org-read");

            Assert.True(response.IsSuccessful);
            Assert.True(response.Data.WindowsServices.Single().Delete);
        }

        [Fact]
        public void ReadsTheManifestFromTheMainServerBeforeTheStandby()
        {
            using var server = new UpdateServer();
            server.Set("main/organizations/org-main/update_manifest.json", "{\"services\": [{\"service_name\": \"Main\"}]}");
            server.Set("standby/organizations/org-main/update_manifest.json", "{\"services\": [{\"service_name\": \"Stale\"}]}");

            var response = Fakes.NewComponentClient(server.Url + "main/", server.Url + "standby/").GetUpdateManifest("org-main");

            Assert.Equal("Main", response.Data.WindowsServices.Single().ServiceName);
        }

        [Fact]
        public void TakesTheVersionFromTheStandbyWhenTheMainServerFails()
        {
            using var server = new UpdateServer();
            // Only the standby holds the file, at the component path plus "version"; the leading
            // space and the newline are trimmed.
            server.Set("standby/services/a/version", " 1.2.3\n");

            var client = Fakes.NewComponentClient(server.Url + "main/", server.Url + "standby/");

            Assert.Equal("1.2.3", client.GetComponentVersion("services/a/"));
            // A file missing on both servers gives an empty string, not null.
            Assert.Equal(string.Empty, client.GetComponentVersion("services/missing/"));
        }

        [Fact]
        public void DownloadsAComponentZip()
        {
            using var server = new UpdateServer();
            server.Files["services/a/1.2.3.zip"] = new byte[] { 80, 75, 5, 6 };

            Assert.Equal(new byte[] { 80, 75, 5, 6 }, Fakes.NewComponentClient(server.Url).GetComponentData("services/a/", "1.2.3"));
        }
    }
}
