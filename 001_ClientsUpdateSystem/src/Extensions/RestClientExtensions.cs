using System;
using LazyCache;
using RestSharp;
using Serilog;

namespace Clients.General.Extensions;

public static class RestClientExtensions
{
    /// <summary>
    ///     Executes the request synchronously and logs a failed response.
    /// </summary>
    public static RestResponse Execute(this RestClient client, RestRequest request, ILogger logger)
    {
        var response = client.Execute(request);
        LogFailure(client, request, response, logger);
        return response;
    }

    /// <summary>
    ///     Returns the successful response cached under the key; otherwise executes the request and caches
    ///     a successful response for the time given. A failed response is logged and not cached.
    /// </summary>
    public static RestResponse<T> CachedExecute<T>(this RestClient client, RestRequest request, ILogger logger,
        IAppCache appCache, TimeSpan cacheTime, string key)
    {
        var cached = appCache.Get<RestResponse<T>>(key);
        if (cached != null) return cached;

        var response = client.Execute<T>(request);
        if (response.IsSuccessful)
            appCache.Add(key, response, DateTimeOffset.Now.Add(cacheTime));
        else
            LogFailure(client, request, response, logger);

        return response;
    }

    private static void LogFailure(RestClient client, RestRequest request, RestResponse response, ILogger logger)
    {
        if (response.IsSuccessful) return;

        logger.Warning(response.ErrorException, "Request {BaseUrl}{Resource} failed: {StatusCode} {ErrorMessage}",
            client.Options.BaseUrl, request.Resource, response.StatusCode, response.ErrorMessage);
    }
}
