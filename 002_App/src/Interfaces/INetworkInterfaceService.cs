/*
 * Lists the machine's network interfaces as an array.
 */
using System.Net.NetworkInformation;

namespace App.Interfaces
{
    public interface INetworkInterfaceService
    {
        NetworkInterface[] GetAllNetworkInterfaces();
    }
}
