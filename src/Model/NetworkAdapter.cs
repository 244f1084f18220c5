/*
 * Holds one IPv4 network interface's name, address, hardware address, mask, broadcast address,
 * type and connected flag, as both strings and bytes. Equality uses the address and
 * hardware-address strings, and the subnet test masks both addresses byte by byte.
 * findSuitableFromList picks an adapter by preference, or returns a disconnected placeholder that
 * keeps the preferred address and hardware address.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net;

namespace DMXRecorder.Model
{
    public class NetworkAdapter
    {
        public string name;
        public bool connected = true;
        public string ip;
        public byte[] ipBytes;
        public string mac;
        public byte[] macBytes;
        public string mask;
        public byte[] maskBytes;
        public string broadcastIp;
        public NetworkInterfaceType type;

        /// <summary>
        /// Matches on both ip and mac strings, so instances built by separate scans of the same
        /// interface and address compare equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            NetworkAdapter o = obj as NetworkAdapter;
            if (o == null)
                return false;
            return o.ip == ip && o.mac == mac;
        }

        /// <summary>
        /// Hashes mac only, which stays consistent with Equals because equal adapters share mac;
        /// mac must be non-null here.
        /// </summary>
        public override int GetHashCode()
        {
            return mac.GetHashCode();
        }

        public bool isIpSameSubnet(string ip)
        {
            IPAddress parsed;
            if (!IPAddress.TryParse(ip, out parsed))
                return false;

            var ipAddr = parsed.GetAddressBytes();

            if (ipAddr.Length != this.ipBytes.Length)
                return false;

            for (int i = 0; i < this.ipBytes.Length; i++)
            {
                if ((maskBytes[i] & ipAddr[i]) != (maskBytes[i] & ipBytes[i]))
                    return false;
            }

            return true;
        }

        public override string ToString()
        {
            return ip + " (" + name + ")";
        }

        /// <summary>
        /// Scores each candidate: 3 for an IP match (a later match overrides), 2 for a MAC match,
        /// and 1 for replacing a loopback selection with any non-loopback adapter. With [loopback,
        /// eth0] and no preferences, the result is eth0 at score 1. An empty list throws.
        /// </summary>
        public static NetworkAdapter findSuitableFromList(List<NetworkAdapter> adapters, string preferredMAC, string preferredIP)
        {
            if (adapters.Count == 0)
                throw new Exception("No network adapter found. Please setup at least one network adapter in order to be able to use ArtNet.");

            NetworkAdapter selected = adapters[0];
            int score = 0;
            foreach (NetworkAdapter adapter in adapters)
            {
                if (preferredIP == adapter.ip)
                {
                    selected = adapter;
                    score = 3;
                }
                if (score < 2 && adapter.mac == preferredMAC)
                {
                    selected = adapter;
                    score = 2;
                }
                if (score < 1 && selected.type == NetworkInterfaceType.Loopback && adapter.type != NetworkInterfaceType.Loopback)
                {
                    selected = adapter;
                    score = 1;
                }
            }

            // disconnected adapter ?
            if (score < 2 && !String.IsNullOrEmpty(preferredMAC) && !String.IsNullOrEmpty(preferredIP))
            {
                selected = new NetworkAdapter();
                selected.broadcastIp = "255.255.255.255";
                selected.ip = preferredIP;
                selected.mac = preferredMAC;
                selected.macBytes = new byte[3];
                selected.ipBytes = new byte[4];
                selected.mask = "255.255.255.255";
                selected.maskBytes = new byte[] { 255, 255, 255, 255 };
                selected.type = NetworkInterfaceType.Unknown;
                selected.name = "Disconnected";
                selected.connected = false;
            }

            return selected;
        }
    }
}
