/*
 * Returns the machine's network adapters by forwarding to the static
 * NetworkInterface.GetAllNetworkInterfaces, exposed as an instance method.
 */
using App.Interfaces;
using System.Net.NetworkInformation;

namespace App.Services
{
    public class NetworkInterfaceService : INetworkInterfaceService
    {
        public NetworkInterface[] GetAllNetworkInterfaces()
        {
            return NetworkInterface.GetAllNetworkInterfaces();
        }
    }
}
