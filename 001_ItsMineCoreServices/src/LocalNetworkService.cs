using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ItsMine.Core.Services;

public static class LocalNetworkService
{
    /// <summary>
    /// Returns the IPv4 unicast addresses of the network interfaces that are up, loopback left out.
    /// </summary>
    public static IPAddress[] GetLocalIPv4Addresses()
    {
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(networkInterface => networkInterface.OperationalStatus == OperationalStatus.Up
                                       && networkInterface.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(networkInterface => networkInterface.GetIPProperties().UnicastAddresses)
            .Select(unicastAddress => unicastAddress.Address)
            .Where(address => address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(address))
            .ToArray();
    }
}
