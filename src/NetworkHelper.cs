/*
 * Finds this machine's IPv4 addresses, and the subnet mask of a given address, by walking the
 * unicast addresses of every network interface and skipping every other address family, such as
 * IPv6.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System;

namespace PelleNex
{
    public class NetworkInterfaceHelper
    {
        public static List<IPAddress> GetHostIPAddresses()
        {
            List<IPAddress> IPs = new List<IPAddress>();
            // No interface is filtered by status or type, so addresses of down or loopback
            // interfaces are returned too.
            foreach (NetworkInterface netInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                IPInterfaceProperties ipProperties = netInterface.GetIPProperties();
                foreach (UnicastIPAddressInformation address in ipProperties.UnicastAddresses)
                {
                    if (address.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        IPs.Add(address.Address);
                    }
                }
            }
            return IPs;
        }

        /// <summary>
        /// Returns the mask of the first interface address equal to the argument, or null when
        /// nothing matches, which includes any IPv6 argument.
        /// </summary>
        public static IPAddress GetSubnetMask(IPAddress ipAddress)
        {
            foreach (NetworkInterface netInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                IPInterfaceProperties ipProperties = netInterface.GetIPProperties();
                foreach (UnicastIPAddressInformation address in ipProperties.UnicastAddresses)
                {
                    if (address.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        if (address.Address.Equals(ipAddress))
                        {
                            return address.IPv4Mask;
                        }
                    }
                }
            }
            return null;
        }
    }
}
