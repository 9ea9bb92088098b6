using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace PelneLia.VelsaLia {
	public class AppBuilderUtilities {

		/// <summary>
		/// The host's name and its first IPv4 address that is not the loopback (else its first address).
		/// </summary>
		public static void GetHostInfo(out string ipAddress, out string hostName) {
			hostName = Dns.GetHostName();
			ipAddress = null;
			var addresses = Dns.GetHostAddresses(hostName);
			var address = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a)) ?? addresses.FirstOrDefault();
			if (address != null)
				ipAddress = address.ToString();
		}

		/// <summary>
		/// The physical address of the first working network interface that is not the loopback.
		/// </summary>
		public static string GetMacAddress() {
			var nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n =>
				n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback);
			return nic == null ? string.Empty : nic.GetPhysicalAddress().ToString();
		}
	}
}
