/*
 * Supplies the update manifest and splits its plugins and Windows services by their Delete flag
 * into install and uninstall lists. GetUpdateManifest first returns a manifest embedded in the
 * configuration. Otherwise it uses the configured organization key, when set, in place of the
 * argument, and checks the cache. On a cache miss it fetches from the component client, adds the
 * system plugin, logs counts, and caches the result for five minutes. A failed fetch returns null
 * and is not cached, so the next call tries again. All four list methods turn a null manifest or a
 * null list into an empty sequence.
 */
using App.Interfaces;
using Clients.UpdateSystem.Interfaces;
using Clients.UpdateSystem.Models;
using LazyCache;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace App.Services
{
    public class UpdateManifestService : IUpdateManifestService
    {
        private readonly IComponentClient _componentClient;
        private readonly IConfigurationService _configurationService;
        private readonly IAppCache _appCache;
        private readonly ILogger _logger;
        public UpdateManifestService(IComponentClient componentClient, IConfigurationService configurationService, IAppCache appCache, ILogger logger)
        {
            _logger = logger;
            _componentClient = componentClient;
            _configurationService = configurationService;
            _appCache = appCache;
        }
        public IEnumerable<IikoPlugin> GetPluginsToInstall(string organizationKey)
        {
            return GetUpdateManifest(organizationKey)?.IikoPlugins?
                .Where(item => item.Delete == false) ?? Enumerable.Empty<IikoPlugin>();
        }

        public IEnumerable<IikoPlugin> GetPluginsToUninstall(string organizationKey)
        {
            return GetUpdateManifest(organizationKey)?.IikoPlugins?
                .Where(item => item.Delete == true) ?? Enumerable.Empty<IikoPlugin>();
        }

        public IEnumerable<Clients.UpdateSystem.Models.WindowsService> GetWindowsServicesToInstall(string organizationKey)
        {
            return GetUpdateManifest(organizationKey)?.WindowsServices?
                .Where(item => item.Delete == false) ?? Enumerable.Empty<Clients.UpdateSystem.Models.WindowsService>();
        }

        public IEnumerable<Clients.UpdateSystem.Models.WindowsService> GetWindowsServicesToUninstall(string organizationKey)
        {
            return GetUpdateManifest(organizationKey)?.WindowsServices?
                .Where(item => item.Delete == true) ?? Enumerable.Empty<Clients.UpdateSystem.Models.WindowsService>();
        }

        /// <summary>
        /// Adds the system plugin entry only when no plugin with that key is present, whatever that
        /// entry's Delete flag is. If IikoPlugins is null, ToList throws. The exception is logged
        /// and the manifest is left unchanged.
        /// </summary>
        internal void TryAddSystemPluginToManifest(UpdateManifest updateManifest)
        {
            try
            {
                var existsPlugins = updateManifest.IikoPlugins.ToList();
                var systemPluginKey = "Braleria.System";
                if (!existsPlugins.Any(item => item.Key == systemPluginKey))
                    updateManifest.IikoPlugins.Add(new IikoPlugin
                    {
                        Delete = false,
                        Key = systemPluginKey,
                        Path = "iiko/iiko-braleria-system/plugin/official/",
                        SpecificVersion = false,
                        Version = "0.1.0"
                    });
            }
            catch (System.Exception ex)
            {
                 _logger.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// A manifest taken from configuration is returned as is. It does not get the system plugin
        /// entry and is not cached.
        /// </summary>
        internal UpdateManifest GetUpdateManifest(string organizationKey)
        {
            var updaterConfig = _configurationService.Get();

            try
            {
                if (updaterConfig?.UpdateManifest is { } manifest)
                {
                    return manifest;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex.Message);
            }

            try
            {
                // A non-blank configured key overrides the caller's argument. For example, config
                // key "A" with argument "B" fetches and caches under "A".
                if (!string.IsNullOrWhiteSpace(updaterConfig?.OrganizationKey))
                {
                    organizationKey = updaterConfig.OrganizationKey;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex.Message);
            }

            // The key is the type name followed by the organization key, for example
            // "UpdateManifestA" for key "A". A null organization key gives just "UpdateManifest".
            var manifestCacheKey = $"{nameof(UpdateManifest)}{organizationKey}";
            var cachedManifest = _appCache.Get<UpdateManifest>(manifestCacheKey);
            if (cachedManifest is not null)
            {
                return cachedManifest;
            }

            var resp = _componentClient.GetUpdateManifest(organizationKey);
            if (resp is null || !resp.IsSuccessful || resp.Data is null)
            {
                return null;
            }

            TryAddSystemPluginToManifest(resp.Data);
            // The logged counts include only entries not marked for deletion, and the system
            // plugin entry is counted if it was just added.
            var activePluginCount = resp.Data.IikoPlugins?.Count(item => !item.Delete) ?? 0;
            var activeServiceCount = resp.Data.WindowsServices?.Count(item => !item.Delete) ?? 0;
            _logger.Information("Update manifest loaded for {OrganizationKey}: {PluginsCount} plugins, {ServicesCount} services", organizationKey, activePluginCount, activeServiceCount);

            // The expiry is absolute, five minutes from this call, so entries are refreshed even
            // when they are read often.
            return _appCache.GetOrAdd(manifestCacheKey, cacheEntry => resp.Data, new Microsoft.Extensions.Caching.Memory.MemoryCacheEntryOptions()
            {
                AbsoluteExpiration = DateTimeOffset.Now.AddMinutes(5),
            });
        }
    }
}
