/*
 * Lists the unicast addresses, IPv4 and IPv6, of all network interfaces; each enumeration of
 * InterfaceAddresses queries the interfaces again.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace DordaVio.Classes
{
	/// <summary>
	/// The addresses of this machine's network interfaces.
	/// </summary>
	public class IpAddressHelpers
	{
		public static IpAddressHelpers Instance { get; } = new IpAddressHelpers();

		public IEnumerable<IPAddress> InterfaceAddresses =>
			NetworkInterface.GetAllNetworkInterfaces()
				.SelectMany(ni => ni.GetIPProperties().UnicastAddresses)
				.Select(ua => ua.Address);
	}
}
