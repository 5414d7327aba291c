// Stand-in for the cloud terminal SDK's link to the cloud, kept in the data folder beside the device
// context: attributes go to attributes.json, a config dropped as config.json is handed to the
// OnConfigUpdated handlers, and a ping is answered by this link's own state.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Terminal.Sdk.Interfaces;
using Terminal.Sdk.Models;

namespace Terminal.Sdk
{
    public class TerminalService : ITerminalService
    {
        private readonly ConcurrentDictionary<Guid, TerminalTask> _tasks = new ConcurrentDictionary<Guid, TerminalTask>();
        private readonly List<Action<string>> _configHandlers = new List<Action<string>>();
        private readonly Timer _configTimer;
        private bool _withMq;

        public TerminalService()
        {
            _configTimer = new Timer(_ => DeliverConfig(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        }

        private static string AttributesPath => Path.Combine(DeviceService.DataFolderPath, "attributes.json");

        private static string ConfigPath => Path.Combine(DeviceService.DataFolderPath, "config.json");

        public bool IsConnected { get; private set; }

        public Task ConnectAsync()
        {
            IsConnected = true;
            _withMq = false;
            return Task.CompletedTask;
        }

        public Task ConnectWithMqAsync()
        {
            IsConnected = true;
            _withMq = true;
            return Task.CompletedTask;
        }

        public void Disconnect()
        {
            IsConnected = false;
        }

        /// <summary>
        /// A ping is answered at once: Success while connected with MQ, otherwise Error "Terminal is offline".
        /// </summary>
        public Task<TerminalTask> CreateTaskAsync(string method, object payload, int relativeExpirationSeconds)
        {
            var online = IsConnected && _withMq;
            var task = new TerminalTask
            {
                Id = Guid.NewGuid(),
                Status = online ? TerminalTaskStatus.Success : TerminalTaskStatus.Error,
                Result = online ? null : "Terminal is offline"
            };
            _tasks[task.Id] = task;
            return Task.FromResult(task);
        }

        public Task<TerminalTask> GetTaskAsync(Guid taskId)
        {
            _tasks.TryGetValue(taskId, out var task);
            return Task.FromResult(task);
        }

        /// <summary>
        /// Merges the attributes into attributes.json, one value per key.
        /// </summary>
        public Task UpdateAttributesAsync(IEnumerable<UpdateAttributeBody> attributes)
        {
            lock (_tasks)
            {
                var stored = File.Exists(AttributesPath)
                    ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(AttributesPath))
                    : new Dictionary<string, string>();
                foreach (var attribute in attributes)
                {
                    stored[attribute.Key] = attribute.Value;
                }

                Directory.CreateDirectory(DeviceService.DataFolderPath);
                File.WriteAllText(AttributesPath, JsonConvert.SerializeObject(stored, Formatting.Indented));
            }

            return Task.CompletedTask;
        }

        public void OnConfigUpdated<T>(Action<T> handler)
        {
            lock (_configHandlers)
            {
                _configHandlers.Add(json => handler(JsonConvert.DeserializeObject<T>(json)));
            }
        }

        /// <summary>
        /// While connected, a config.json in the data folder is read, removed and handed to every handler.
        /// </summary>
        private void DeliverConfig()
        {
            lock (_configHandlers)
            {
                if (!IsConnected || !File.Exists(ConfigPath))
                {
                    return;
                }

                try
                {
                    var json = File.ReadAllText(ConfigPath);
                    File.Delete(ConfigPath);
                    _configHandlers.ForEach(handler => handler(json));
                }
                catch (Exception)
                {
                    // A timer callback must not throw: an unreadable config is dropped, as a cloud would refuse it.
                }
            }
        }
    }
}
