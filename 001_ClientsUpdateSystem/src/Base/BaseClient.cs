/*
 * Builds the pair of HTTP clients that update-service clients share. One client is bound to
 * BaseUrl and a standby client to StandbyBaseUrl, and both get identical options and the same
 * Newtonsoft JSON settings. Derived clients such as ComponentClient send each request to the
 * primary client first and repeat it on the standby client when the status is not OK or the
 * download returns null.
 */
using System;
using System.Net;
using Clients.UpdateSystem.Interfaces;
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Serializers.NewtonsoftJson;
using Serilog;

namespace Clients.UpdateSystem.Base;

/// <summary>
///     Base class for clients with default RestClient setup.
/// </summary>
public abstract class BaseClient
{
    /// <summary>
    /// Both base URLs must be absolute, because new Uri throws on a null or relative string.
    /// </summary>
    protected BaseClient(IUpdaterSettings updaterSettings, ILogger logger)
    {
        // This is a process-wide static setting, and it is reassigned each time a client is
        // constructed.
        ServicePointManager.UseNagleAlgorithm = false;

        UpdaterSettings = updaterSettings;
        Logger = logger;
        // One settings instance serves both clients. Nulls are omitted when writing, reference
        // loops are skipped instead of throwing, and no $id/$ref metadata is emitted. Replace
        // makes deserialization create new collections rather than append to existing ones.
        var common = new JsonSerializerSettings
        {
            Formatting = Formatting.None,
            NullValueHandling = NullValueHandling.Ignore,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            PreserveReferencesHandling = PreserveReferencesHandling.None,
            ObjectCreationHandling = ObjectCreationHandling.Replace
        };

        // The timeout is 30 s, which is 30000 ms. With ThrowOnDeserializationError false, bad JSON
        // leaves response.Data null instead of throwing, so callers check StatusCode.
        RestClient = new RestClient(
            new RestClientOptions
            {
                BaseUrl = new Uri(UpdaterSettings.BaseUrl),
                MaxTimeout = (int) TimeSpan.FromSeconds(30).TotalMilliseconds,
                FollowRedirects = true,
                MaxRedirects = 2,
                ThrowOnDeserializationError = false,
                Expect100Continue = true
            }
        );
        RestClient.UseNewtonsoftJson(common);

        // This client uses the same options as the primary except for its base URL, so a fallback
        // request behaves the same way.
        StandbyRestClient = new RestClient(
            new RestClientOptions
            {
                BaseUrl = new Uri(UpdaterSettings.StandbyBaseUrl),
                MaxTimeout = (int) TimeSpan.FromSeconds(30).TotalMilliseconds,
                FollowRedirects = true,
                MaxRedirects = 2,
                ThrowOnDeserializationError = false,
                Expect100Continue = true
            }
        );
        StandbyRestClient.UseNewtonsoftJson(common);
    }

    /// <summary>
    ///     Gets the updater settings
    /// </summary>
    public IUpdaterSettings UpdaterSettings { get; }

    /// <summary>
    ///     Gets the logger
    /// </summary>
    public ILogger Logger { get; }

    public RestClient RestClient { get; internal set; }

    public RestClient StandbyRestClient { get; internal set; }
    public string? ProjectName { get; private set; }
    public string ReleaseType { get; private set; }
}
