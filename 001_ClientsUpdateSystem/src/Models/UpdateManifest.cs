/*
 * Defines the JSON shape of the update manifest that ComponentClient downloads and caches for ten
 * minutes per organization. It holds three lists keyed iiko_plugins, installers and services,
 * whose entries share path, version, specific_version and delete. The file also holds the plain
 * settings type for the two service URLs.
 */
using Clients.UpdateSystem.Interfaces;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Clients.UpdateSystem.Models
{
    /// <summary>
    /// Entries are identified by ServiceName, where the other entry types use Key.
    /// </summary>
    public class WindowsService
    {
        [JsonProperty("path")]
        public string Path { get; set; }

        [JsonProperty("service_name")]
        public string ServiceName { get; set; }

        [JsonProperty("specific_version")]
        public bool SpecificVersion { get; set; }

        [JsonProperty("version")]
        public string Version { get; set; }
        [JsonProperty("delete")]
        public bool Delete { get; set; }
    }

    /// <summary>
    /// Has no JSON attributes and is not part of the manifest payload.
    /// </summary>
    public class UpdaterSettings : IUpdaterSettings
    {
        public string BaseUrl { get; set; }
        public string StandbyBaseUrl { get; set; }
    }


    public class IikoPlugin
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


    /// <summary>
    /// Any of the three lists is null when its key is missing from the JSON, so check it before
    /// iterating.
    /// </summary>
    public class UpdateManifest
    {
        [JsonProperty("iiko_plugins")]
        public List<IikoPlugin> IikoPlugins { get; set; }

        [JsonProperty("installers")]
        public List<CustomInstaller> CustomInstallers { get; set; }

        [JsonProperty("services")]
        public List<WindowsService> WindowsServices { get; set; }
    }

    /// <summary>
    /// Has the same JSON fields as IikoPlugin, but without delete.
    /// </summary>
    public class Updater
    {
        [JsonProperty("path")]
        public string Path { get; set; }

        [JsonProperty("key")]
        public string Key { get; set; }

        [JsonProperty("specific_version")]
        public bool SpecificVersion { get; set; }

        [JsonProperty("version")]
        public string Version { get; set; }
    }
}
