/*
 * Returns the first IPv4 address resolved for the local host name. A DNS error is only printed,
 * and then ends in the same exception as finding no IPv4 address, because HOST_IP stays empty.
 */
using System;
using System.Net;
using System.Net.Sockets;


namespace RALRENOR.Backend.Utilities
{
	internal class IP
	{
		public static string GetLocalIPAddress()
		{
			String HOST_IP = "";
			try
			{


				IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());
				foreach (IPAddress ip in host.AddressList)
				{
					if (ip.AddressFamily == AddressFamily.InterNetwork)
					{
						HOST_IP = ip.ToString();

						break;
					}
				}


			}
			catch (Exception ex)
			{

				Console.WriteLine("Error: " + ex.Message);

			}
			if (string.IsNullOrEmpty(HOST_IP))
			{
				throw new Exception("No network adapters with an IPv4 address in the system!");
			}
			return HOST_IP;


		}
	}
}
