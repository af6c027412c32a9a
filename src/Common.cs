using System;
using System.Text.RegularExpressions;
using System.Net;

namespace Evletia.CommLib
{
	/// <summary>
	/// Class designed for all common code provided in assembly
	/// </summary>
	internal class Common
	{
		/// <summary>
        /// Checks to see if address is an ip address
        /// </summary>
        /// <param name="ipAddress"></param>
        /// <returns></returns>
        public static bool IsIpAddress(string ipAddress)
        {
            // Anchored, so only a whole dotted quad counts as an address; int.Parse throws on
            // digit runs too long for an int.
            Regex rx = new Regex(@"^(\d+)\.(\d+)\.(\d+)\.(\d+)$");

            Match match = rx.Match(ipAddress);

            if (match.Success)
            {
                if (int.Parse(match.Result("$1")) < 256 && int.Parse(match.Result("$2")) < 256 && int.Parse(match.Result("$3")) < 256 && int.Parse(match.Result("$4")) < 256)
                {
                    return true;
                }
            }
		
            return false;
        }

		/// <summary>
        /// Resolves a host address. Either convert hostname to IP address, or IP
        /// address to network IP address. 
        /// </summary>
        /// <param name="hostAddress">Host or Ip address</param>
		/// <returns></returns>
		public static IPAddress ResolveHostAddress(string hostAddress)
		{
			if (IsIpAddress(hostAddress))
			{
				// Convert IP to c Network byte order integer format
				// System IPAddess is big endian
				long ipNetworkCode = 0;
				int i = 0;
				foreach (string octet in hostAddress.Split(new char[]{'.'}))
				{
					ipNetworkCode += ((int.Parse(octet) % 256) * (long)(Math.Pow(256, (i++))));
				}
				
				return (new IPAddress(ipNetworkCode));
			}
			else // converted host name to IP address
			{
				IPHostEntry ipHost = Dns.Resolve(hostAddress);
                // Only the first address that resolves is used, and the socket is always IPv4
                // whatever this returns.
                return ipHost.AddressList[0];
			}
		}
	}
}
