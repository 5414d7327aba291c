using System;
using System.IO;
using System.Net;
using Clients.General.Extensions;
using Clients.UpdateSystem.Base;
using Clients.UpdateSystem.Interfaces;
using Clients.UpdateSystem.Models;
using LazyCache;
using RestSharp;
using Serilog;
using Method = RestSharp.Method;

namespace Clients.UpdateSystem.Clients;

/// <summary>
///     Provides methods for interacting with the component service.
/// </summary>
public class ComponentClient : BaseClient, IComponentClient
{
    private const string UriPathForUpdateManifest = "organizations/{0}/update_manifest.json";
    /// <summary>
    /// The updater files below are joined onto this path, e.g. key "org1" gives
    /// organizations/org1/updater followed by the file name.
    /// </summary>
    private const string UriPathForUpdater = "organizations/{0}/updater";
    private const string ComponentUpdaterPackagesDataRes = "Services.ComponentsUpdaterPackages.zip";
    private const string ServiceUpdaterPackagesDataRes = "Services.UpdaterPackages.zip";
    private const string ComponentUpdaterDataRes = "Services.ComponentsUpdater.exe";
    private const string ServiceUpdaterDataRes = "Services.Updater.exe";
    private const string VersionRes = "version";
    private readonly IAppCache _appCache;

    /// <summary>
    ///     Initializes a new instance of the <see cref="ComponentClient" /> class.
    /// </summary>
    /// <param name="updaterSettings">The updater settings.</param>
    /// <param name="logger">The logger.</param>
    /// <param name="appCache">The app cache.</param>
    public ComponentClient(IUpdaterSettings updaterSettings, ILogger logger, IAppCache appCache) : base(updaterSettings, logger)
    {
        _appCache = appCache;
    }

    /// <summary>
    ///     Gets the update manifest for the organization.
    /// </summary>
    /// <param name="organizationKey">The organization key.</param>
    /// <returns>The update manifest.</returns>
    public RestResponse<UpdateManifest> GetUpdateManifest(string organizationKey)
    {
        // Exceptions are logged and returned as an error response instead of propagating to the
        // caller.
        try
        {
            var request = new RestRequest
            {
                Resource = string.Format(UriPathForUpdateManifest, organizationKey),
                Method = Method.Get
            };

            // Cached for 10 minutes per organization key, and the standby call reuses the same
            // cache key. The standby is tried only on a non-200 status, which includes status 0
            // when no response arrived.
            var response = RestClient.CachedExecute<UpdateManifest>(request, Logger, _appCache, TimeSpan.FromMinutes(10),
                $"GetUpdateManifest-{organizationKey}");
            if (response.StatusCode != HttpStatusCode.OK)
                response = StandbyRestClient.CachedExecute<UpdateManifest>(request, Logger, _appCache, TimeSpan.FromMinutes(10),
                    $"GetUpdateManifest-{organizationKey}");
            return response;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "An error occurred while getting the update manifest: {ErrorMessage}", ex.Message);
            // Status 0 marks a local failure, so callers should check ErrorException and not treat
            // this as a server reply.
            var response = new RestResponse<UpdateManifest>
            {
                ErrorException = ex,
                ErrorMessage = ex.Message,
                StatusCode = default
            };

            return response;
        }
    }

    /// <summary>
    ///     Gets the component version.
    /// </summary>
    /// <param name="path">Component Path</param>
    /// <returns>The component version.</returns>
    public string GetComponentVersion(string path)
    {
        try
        {
            var request = new RestRequest
            {
                Resource = Path.Combine(path, VersionRes),
                Method = Method.Get
            };

            // A non-200 from the primary triggers the standby; if that also fails, or the body is
            // not a version, the result is an empty string.
            var response = RestClient.Execute(request, Logger);
            if (response.StatusCode != HttpStatusCode.OK) response = StandbyRestClient.Execute(request, Logger);
            if (response.StatusCode != HttpStatusCode.OK) return string.Empty;
            return ParseVersion(response.Content);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "An error occurred while getting the component version: {ErrorMessage}", ex.Message);
            return string.Empty;
        }
    }

    /// <summary>
    ///     Gets the component version data.
    /// </summary>
    /// <param name="path">Component Path</param>
    /// <param name="version">The version.</param>
    /// <returns>The component version data.</returns>
    public byte[] GetComponentData(string path, string version)
    {
        try
        {
            var request = new RestRequest
            {
                Resource = Path.Combine(path, $"{version}.zip"),
                Method = Method.Get
            };

            var result = RestClient.DownloadData(request);
            // The standby is tried only when the primary returns null; an empty array from the
            // primary is returned as is. If both return null, null is returned; an empty array
            // comes only after an exception.
            result ??= StandbyRestClient.DownloadData(request);

            return result;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "An error occurred while getting the component version data: {ErrorMessage}", ex.Message);
            return Array.Empty<byte>();
        }
    }

    /// <summary>
    ///     Gets the updater version for the organization.
    /// </summary>
    /// <param name="organizationKey">the organization key</param>
    /// <returns>The updater version.</returns>
    public string GetUpdaterVersion(string organizationKey)
    {
        try
        {
            var request = new RestRequest
            {
                Resource = Path.Combine(string.Format(UriPathForUpdater, organizationKey), VersionRes),
                Method = Method.Get
            };

            var response = RestClient.Execute(request, Logger);
            if (response.StatusCode != HttpStatusCode.OK) response = StandbyRestClient.Execute(request, Logger);
            if (response.StatusCode != HttpStatusCode.OK) return string.Empty;
            return ParseVersion(response.Content);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "An error occurred while getting the updater version: {ErrorMessage}", ex.Message);
            return string.Empty;
        }
    }

    /// <summary>
    ///     Gets the Component updater data for the organization.
    /// </summary>
    /// <param name="organizationKey">The organization key.</param>
    /// <returns>The Component updater data.</returns>
    public byte[] GetComponentUpdaterData(string organizationKey)
    {
        try
        {
            var request = new RestRequest
            {
                Resource = Path.Combine(string.Format(UriPathForUpdater, organizationKey),
                    ComponentUpdaterDataRes),
                Method = Method.Get
            };

            // Same fallback rule as GetComponentData: the standby is used only on a null result.
            var result = RestClient.DownloadData(request);
            result ??= StandbyRestClient.DownloadData(request);

            return result;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "An error occurred while getting the Component updater data: {ErrorMessage}",
                ex.Message);
            return Array.Empty<byte>();
        }
    }

    /// <summary>
    ///     Gets the service updater data for the organization.
    /// </summary>
    /// <param name="organizationKey">The organization key.</param>
    /// <returns>The service updater data.</returns>
    public byte[] GetServiceUpdaterData(string organizationKey)
    {
        try
        {
            var request = new RestRequest
            {
                Resource = Path.Combine(string.Format(UriPathForUpdater, organizationKey), ServiceUpdaterDataRes),
                Method = Method.Get
            };

            var result = RestClient.DownloadData(request);
            result ??= StandbyRestClient.DownloadData(request);

            return result;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "An error occurred while getting the service updater data: {ErrorMessage}", ex.Message);
            return Array.Empty<byte>();
        }
    }

    /// <summary>
    ///     Gets the Component updater packages data for the organization.
    /// </summary>
    /// <param name="organizationKey">The organization key.</param>
    /// <returns>The Component updater packages data.</returns>
    public byte[] GetComponentUpdaterPackagesData(string organizationKey)
    {
        try
        {
            var request = new RestRequest
            {
                Resource = Path.Combine(string.Format(UriPathForUpdater, organizationKey),
                    ComponentUpdaterPackagesDataRes),
                Method = Method.Get
            };

            var result = RestClient.DownloadData(request);
            result ??= StandbyRestClient.DownloadData(request);

            return result;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "An error occurred while getting the Component updater packages data: {ErrorMessage}",
                ex.Message);
            return Array.Empty<byte>();
        }
    }

    /// <summary>
    ///     Gets the service updater packages data for the organization.
    /// </summary>
    /// <param name="organizationKey">The organization key.</param>
    /// <returns>The service updater packages data.</returns>
    public byte[] GetServiceUpdaterPackagesData(string organizationKey)
    {
        try
        {
            var request = new RestRequest
            {
                Resource = Path.Combine(string.Format(UriPathForUpdater, organizationKey),
                    ServiceUpdaterPackagesDataRes),
                Method = Method.Get
            };

            var result = RestClient.DownloadData(request);
            result ??= StandbyRestClient.DownloadData(request);

            return result;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "An error occurred while getting the service updater packages data: {ErrorMessage}",
                ex.Message);
            return Array.Empty<byte>();
        }
    }

    /// <summary>
    ///     Parses the version string.
    /// </summary>
    /// <param name="rawString">The string to parse.</param>
    /// <returns>The parsed version.</returns>
    internal string ParseVersion(string? rawString)
    {
        // Trims whitespace such as a trailing newline and keeps the string only if System.Version
        // accepts it: " 1.2.3\n" gives "1.2.3", while "1", "v1.2" or null give an empty string.
        var trimmedString = rawString?.Trim() ?? string.Empty;
        return Version.TryParse(trimmedString, out _) ? trimmedString : string.Empty;
    }
}
