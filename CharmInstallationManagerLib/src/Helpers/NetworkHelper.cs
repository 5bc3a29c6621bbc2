using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace CharmInstallationManagerLib.Helpers
{
    public static class NetworkHelper
    {
        /// <summary>
        /// The first IPv4 address of an interface that is up and not loopback, preferring one with
        /// a gateway; an empty string when there is none.
        /// </summary>
        public static string GetMainIpAddress()
        {
            var interfaces = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .OrderByDescending(n => n.GetIPProperties().GatewayAddresses.Any());
            var address = interfaces
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
            return address?.Address.ToString() ?? "";
        }
    }
}
