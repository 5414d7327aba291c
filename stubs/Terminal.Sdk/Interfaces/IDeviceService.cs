// Stand-in for the cloud terminal SDK: only the members this program calls.
using System;

namespace Terminal.Sdk.Interfaces
{
    public interface IDeviceService
    {
        Guid TryGetDeviceGuid();
    }
}
