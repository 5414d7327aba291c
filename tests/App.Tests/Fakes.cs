/*
 * Shared test helpers: one path service whose folders are made before first use, and factories
 * that give every service a fresh in-memory cache and a silent logger. There is also a reader for
 * the command log the stub cmd writes, a loopback HTTP server serving an in-memory file table, and
 * fakes for the terminal and device services. Tests wire real services to these, and because the
 * folders, config file and cmd.log are shared, they depend on the serial run set below.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using App.Models.Config;
using App.Services;
using App.Services.Updater;
using Clients.UpdateSystem.Clients;
using Clients.UpdateSystem.Models;
using LazyCache;
using LazyCache.Providers;
using Microsoft.Extensions.Caching.Memory;
using Serilog;
using Terminal.Sdk.Interfaces;
using Terminal.Sdk.Models;
using Xunit;

// The program's folders (<CommonApplicationData>/VersionControl) and cmd.log are shared, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace App.Tests
{
    internal static class Fakes
    {
        /// <summary>
        /// Logger.None discards every event, so services log nothing during tests.
        /// </summary>
        public static readonly ILogger Log = Serilog.Core.Logger.None;

        public static readonly UpdaterPathService Paths = new UpdaterPathService(new DateTimeService());

        // The program's folders, made as its start makes them.
        static Fakes() => new UpdaterService(Paths, new CmdService(Log), Log).CreateAllNeedFolders();

        /// <summary>
        /// This is the single config file that every ConfigurationService built here reads and
        /// writes.
        /// </summary>
        public static string ConfigFile => Path.Combine(Paths.RootFolderPath, "updater_config.json");

        /// <summary>An exe whose FileVersion is 1.0.0.0.</summary>
        public static string VersionedExe => typeof(Program).Assembly.Location;

        /// <summary>
        /// A new cache per call keeps cached manifests and config of one service out of another.
        /// </summary>
        public static IAppCache NewCache() => new CachingService(new MemoryCacheProvider(new MemoryCache(new MemoryCacheOptions())));

        /// <summary>
        /// Without a terminal argument a new FakeTerminal is used, so a push can only be simulated
        /// by passing one in and calling its ConfigHandler.
        /// </summary>
        public static ConfigurationService NewConfigurationService(FakeTerminal terminal = null) =>
            new ConfigurationService(Paths, terminal ?? new FakeTerminal(), new FrontPathService(), NewCache(), Log);

        /// <summary>
        /// The standby URL defaults to the main one, so a fallback still reaches the same test
        /// server.
        /// </summary>
        public static ComponentClient NewComponentClient(string url, string standbyUrl = null) =>
            new ComponentClient(new UpdaterSettings { BaseUrl = url, StandbyBaseUrl = standbyUrl ?? url }, Log, NewCache());

        /// <summary>The commands stubs/cmd received since the last call.</summary>
        public static string[] TakeCmdLog()
        {
            // The log sits in the current directory. Deleting it after reading means each call
            // returns only lines written since, and a missing file gives an empty array.
            var file = Path.Combine(Environment.CurrentDirectory, "cmd.log");
            var lines = File.Exists(file) ? File.ReadAllLines(file) : new string[0];
            File.Delete(file);
            return lines;
        }
    }

    /// <summary>An update server on 127.0.0.1: the files it holds, 404 for the rest.</summary>
    internal sealed class UpdateServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public UpdateServer()
        {
            // Binding a TcpListener to port 0 lets the system pick a free port, which is then
            // released and taken by the HttpListener prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            Task.Run(Serve);
        }

        public string Url { get; }

        /// <summary>
        /// A concurrent dictionary, because tests add files while Serve reads them on another
        /// thread.
        /// </summary>
        public ConcurrentDictionary<string, byte[]> Files { get; } = new ConcurrentDictionary<string, byte[]>();

        public void Set(string path, string text) => Files[path] = Encoding.UTF8.GetBytes(text);

        /// <summary>
        /// Closing the listener makes the pending GetContextAsync throw, which ends Serve.
        /// </summary>
        public void Dispose() => _listener.Close();

        private async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }

                // Keys are paths without the leading slash: a request for /services/svc/version
                // looks up services/svc/version.
                var found = Files.TryGetValue(context.Request.Url.AbsolutePath.TrimStart('/'), out var body);
                context.Response.StatusCode = found ? 200 : 404;
                if (found) context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }
    }

    /// <summary>A cloud: connects at once, records what it is sent, answers every ping with <see cref="Ping" />.</summary>
    internal sealed class FakeTerminal : ITerminalService
    {
        /// <summary>
        /// These are the counters the worker tests compare against their expected connects and
        /// disconnects.
        /// </summary>
        public int Connects;
        public int Disconnects;
        /// <summary>
        /// Every attribute batch is appended, so the list keeps earlier pushes and tests search it
        /// or take the last match.
        /// </summary>
        public readonly List<UpdateAttributeBody> Attributes = new List<UpdateAttributeBody>();
        public Action<UpdaterConfig> ConfigHandler;
        /// <summary>
        /// The same task is returned by both task calls; tests swap it to simulate an error or
        /// offline ping.
        /// </summary>
        public TerminalTask Ping = new TerminalTask { Id = Guid.NewGuid(), Status = TerminalTaskStatus.Success };

        public bool IsConnected { get; private set; }

        public Task ConnectAsync()
        {
            Connects++;
            IsConnected = true;
            return Task.CompletedTask;
        }

        public Task ConnectWithMqAsync() => ConnectAsync();

        public void Disconnect()
        {
            Disconnects++;
            IsConnected = false;
        }

        public Task<TerminalTask> CreateTaskAsync(string method, object payload, int relativeExpirationSeconds) => Task.FromResult(Ping);

        public Task<TerminalTask> GetTaskAsync(Guid taskId) => Task.FromResult(Ping);

        public Task UpdateAttributesAsync(IEnumerable<UpdateAttributeBody> attributes)
        {
            Attributes.AddRange(attributes);
            return Task.CompletedTask;
        }

        /// <summary>
        /// The handler is cast through object to Action&lt;UpdaterConfig&gt;, so a handler for any
        /// other type throws InvalidCastException here.
        /// </summary>
        public void OnConfigUpdated<T>(Action<T> handler) => ConfigHandler = (Action<UpdaterConfig>)(object)handler;
    }

    internal sealed class FakeDevice : IDeviceService
    {
        /// <summary>
        /// Tests set Guid.Empty here to check that connecting and service starts are skipped.
        /// </summary>
        public Guid Guid;

        public Guid TryGetDeviceGuid() => Guid;
    }
}
