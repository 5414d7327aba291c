/*
 * Maps one entry of the manifest's "installers" array from its snake_case JSON keys. When a key is
 * absent, Newtonsoft leaves that property at its default value.
 */
using Newtonsoft.Json;

namespace Clients.UpdateSystem.Models
{
    public class CustomInstaller
    {
        [JsonProperty("path")]
        public string Path { get; set; }

        [JsonProperty("key")]
        public string Key { get; set; }

        [JsonProperty("specific_version")]
        public bool SpecificVersion { get; set; }

        [JsonProperty("version")]
        public string Version { get; set; }
        [JsonProperty("delete")]
        public bool Delete { get; set; }
    }
}
