/*
 * Keeps the updater settings in a JSON file in the updater root folder and serves them through a
 * ten-minute in-memory cache. Get returns the cached object or runs Load, which reads the file or,
 * when it is missing, builds and saves defaults. Save writes the file, drops the cache entry, and
 * pushes the Organization.Key attribute without waiting. Configs sent by the terminal take the
 * same Save path, and folder paths are normalized on both load and save.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using App.Helpers;
using App.Interfaces;
using App.Models.Config;
using LazyCache;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;
using Serilog;
using Terminal.Sdk.Interfaces;
using Terminal.Sdk.Models;

namespace App.Services
{
    public class ConfigurationService : IConfigurationService
    {
        private const string ConfigFileName = "updater_config.json";

        private readonly string _configFilePath;

        private readonly IUpdaterPathService _updaterPathService;
        private readonly ITerminalService _terminalService;
        private readonly IFrontPathService _frontPathService;
        private readonly IAppCache _appCache;
        private readonly ILogger _logger;

        private int _lastConfigHashCode;

        public ConfigurationService(
            IUpdaterPathService updaterPathService,
            ITerminalService terminalService,
            IFrontPathService frontPathService,
            IAppCache appCache,
            ILogger logger)
        {
            _updaterPathService = updaterPathService;
            _terminalService = terminalService;
            _frontPathService = frontPathService;
            _appCache = appCache;
            _logger = logger;

            _configFilePath = Path.Combine(_updaterPathService.RootFolderPath, ConfigFileName);
            // Registering here means each remote config update is written locally from the moment
            // the service exists.
            _terminalService.OnConfigUpdated<UpdaterConfig>(OnRemoteConfigUpdated);
        }


        public UpdaterConfig Get()
        {
            // The expiry is computed on every call but only applies when Load runs and a new entry
            // is added; a cached value lives ten minutes from its load, or until Save removes it.
            var cacheOptions = new MemoryCacheEntryOptions
            {
                AbsoluteExpiration = DateTimeOffset.Now.AddMinutes(10)
            };

            // Whatever Load returns is cached, including the empty UpdaterConfig it returns on
            // error.
            var config = _appCache.GetOrAdd(ConfigFileName, Load, cacheOptions);

            var configHashCode = config.GetHashCode();
            if (configHashCode != _lastConfigHashCode)
            {
                _lastConfigHashCode = configHashCode;
            }

            return config;
        }


        public void Save(UpdaterConfig config)
        {
            try
            {
                NormalizePaths(config);

                var json = JsonConvert.SerializeObject(config, Formatting.Indented);

                File.WriteAllText(_configFilePath, json);

                // Removed only after the write succeeds, so the next Get reloads from disk; if the
                // write throws, the old cached value stays.
                _appCache.Remove(ConfigFileName);
                UpdateAttributesInBackground(config);
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, so Load and the remote update handler get no
                // signal of a failed write.
                _logger.Information(e, "An error occurred while saving the config: {ErrorMessage}", e.Message);
            }
        }

        // Атрибуты обновляются fire-and-forget: сбой не ломает сохранение.
        private void UpdateAttributesInBackground(UpdaterConfig config)
        {
            // Not awaited: Save returns before the terminal call finishes, and the continuation
            // only logs a fault. A blank organization key is sent as the fixed fallback value.
            _terminalService.UpdateAttributesAsync(new[]
                {
                    new UpdateAttributeBody
                    {
                        Key = "Organization.Key",
                        Value = string.IsNullOrWhiteSpace(config?.OrganizationKey) ? "elnoren" : config.OrganizationKey
                    }
                })
                .ContinueWith(task =>
                {
                    if (task.IsFaulted)
                    {
                        _logger.Information(task.Exception, "An error occurred while updating terminal attributes: {ErrorMessage}",
                            task.Exception?.GetBaseException().Message);
                    }
                }, TaskScheduler.Default);
        }


        public UpdaterConfig Load()
        {
            try
            {
                if (!File.Exists(_configFilePath))
                {
                    // Defaults are written at once so later loads find a file; since Save only
                    // logs its errors, the defaults are returned even if the write failed.
                    var defaultConfig = GetDefault();

                    Save(defaultConfig);

                    _logger.Information(
                        "Updater config created: {ConfigPath}. Plugins: {PluginsPath}; CashServer: {CashServerPath}",
                        _configFilePath,
                        defaultConfig.IikoPluginsFolderPath ?? "<not set>",
                        defaultConfig.IikoCashServerFolderPath ?? "<not set>");

                    return defaultConfig;
                }

                var json = File.ReadAllText(_configFilePath);

                // A file holding JSON null yields a fresh UpdaterConfig instead of null.
                var localConfig = JsonConvert.DeserializeObject<UpdaterConfig>(json) ?? new UpdaterConfig();
                NormalizePaths(localConfig);

                return localConfig;
            }
            catch (Exception e)
            {
                _logger.Error(e, "An error occurred while loading the update system config: {ErrorMessage}", e.Message);
                // Read or parse errors give an empty config, not the defaults, and the file on
                // disk is left untouched.
                return new UpdaterConfig();
            }
        }

        internal UpdaterConfig GetDefault()
        {
            return new UpdaterConfig
            {
                IikoPluginsFolderPath = UpdaterConfigPathHelper.NormalizeFolderPath(_frontPathService.SearchPluginsFolder()),
                IikoCashServerFolderPath = UpdaterConfigPathHelper.NormalizeFolderPath(_frontPathService.SearchCashServerFolders().FirstOrDefault()),
                HotUpdate = true,
                WorkersConfig = WorkersConfig.Default
            };
        }

        private static void NormalizePaths(UpdaterConfig config)
        {
            if (config == null)
            {
                return;
            }

            config.IikoPluginsFolderPath = UpdaterConfigPathHelper.NormalizeFolderPath(config.IikoPluginsFolderPath);
            config.IikoCashServerFolderPath = UpdaterConfigPathHelper.NormalizeFolderPath(config.IikoCashServerFolderPath);
        }


        private void OnRemoteConfigUpdated(UpdaterConfig config)
        {
            Save(config);
        }
    }
}
