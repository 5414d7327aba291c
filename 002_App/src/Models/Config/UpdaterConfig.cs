using Clients.UpdateSystem.Models;

namespace App.Models.Config
{
    public class UpdaterConfig
    {
        public string OrganizationKey { get; set; }

        public string IikoPluginsFolderPath { get; set; }

        public string IikoCashServerFolderPath { get; set; }

        public bool HotUpdate { get; set; }

        public WorkersConfig WorkersConfig { get; set; }

        /// <summary>
        /// A manifest set here is used instead of the update server's.
        /// </summary>
        public UpdateManifest UpdateManifest { get; set; }
    }
}
