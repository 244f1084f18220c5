/*
 * Checks how findSuitableFromList picks an adapter given a saved MAC and IP. An IP match wins over
 * a MAC match, and a MAC match is used when the IP is unknown. A non-loopback adapter is taken
 * when nothing is saved, and loopback only when it is the sole choice.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using DMXRecorder.Model;
using Xunit;

namespace DMXRecorder.Tests
{
    public class NetworkAdapterTests
    {
        private static NetworkAdapter adapter(string ip, string mac, NetworkInterfaceType type)
        {
            return new NetworkAdapter { ip = ip, mac = mac, type = type };
        }

        [Fact]
        public void FindSuitableFromListPrefersIpThenMacThenNonLoopback()
        {
            var loopback = adapter("127.0.0.1", "127.0.0.1", NetworkInterfaceType.Loopback);
            var wired = adapter("192.0.2.10", "AA0000000001", NetworkInterfaceType.Ethernet);
            var wireless = adapter("198.51.100.20", "AA0000000002", NetworkInterfaceType.Wireless80211);
            var adapters = new List<NetworkAdapter> { loopback, wired, wireless };

            // The MAC names the wired adapter but the IP names the wireless one, and the IP wins.
            Assert.Same(wireless, NetworkAdapter.findSuitableFromList(adapters, "AA0000000001", "198.51.100.20"));
            Assert.Same(wireless, NetworkAdapter.findSuitableFromList(adapters, "AA0000000002", "203.0.113.5"));
            Assert.Same(wired, NetworkAdapter.findSuitableFromList(adapters, "", ""));
            Assert.Same(loopback, NetworkAdapter.findSuitableFromList(new List<NetworkAdapter> { loopback }, "", ""));

            // When neither matches, a disconnected adapter carrying the saved MAC and IP is
            // returned instead of null, and it counts as being on no subnet, not even that of its
            // own ip.
            var gone = NetworkAdapter.findSuitableFromList(adapters, "AA0000000009", "203.0.113.5");
            Assert.False(gone.connected);
            Assert.Equal("203.0.113.5", gone.ip);
            Assert.Equal("AA0000000009", gone.mac);
            Assert.False(gone.isIpSameSubnet("203.0.113.5"));

            // An empty list has nothing to fall back to and throws.
            Assert.Throws<Exception>(() => NetworkAdapter.findSuitableFromList(new List<NetworkAdapter>(), "", ""));
        }
    }
}
