using App.Common;
using App.Models.Config;

namespace App.Helpers
{
    public static class OrganizationKeyHelper
    {
        /// <summary>
        /// The config's organization key when it is not blank, else the build's key.
        /// </summary>
        public static string ResolveValue(UpdaterConfig config)
        {
            return string.IsNullOrWhiteSpace(config?.OrganizationKey)
                ? Constants.OneP.ServiceOrOrganizationKey
                : config.OrganizationKey;
        }
    }
}
