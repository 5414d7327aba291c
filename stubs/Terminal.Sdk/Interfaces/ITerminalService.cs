// Stand-in for the cloud terminal SDK: only the members this program calls.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Terminal.Sdk.Models;

namespace Terminal.Sdk.Interfaces
{
    public interface ITerminalService
    {
        bool IsConnected { get; }

        Task ConnectAsync();

        Task ConnectWithMqAsync();

        void Disconnect();

        Task<TerminalTask> CreateTaskAsync(string method, object payload, int relativeExpirationSeconds);

        Task<TerminalTask> GetTaskAsync(Guid taskId);

        Task UpdateAttributesAsync(IEnumerable<UpdateAttributeBody> attributes);

        void OnConfigUpdated<T>(Action<T> handler);
    }
}
