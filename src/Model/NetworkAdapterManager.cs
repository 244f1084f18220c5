/*
 * Builds the list of active IPv4 adapters from the operating system's interfaces, with a fixed
 * loopback entry placed first. It also supplies a fixed "any" adapter bound to 0.0.0.0. The
 * constructor fills nothing: the list stays empty until scanForAdapters is first called. Network
 * address and availability events rescan it, and each scan raises AdaptersChange on the thread
 * that ran the scan, so UI subscribers must marshal to their own thread.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net.NetworkInformation;

namespace DMXRecorder.Model
{
    public class NetworkAdapterManager
    {
        /// <summary>
        /// Its mac field holds an address string rather than hardware bytes, and that string serves
        /// as its identity in Equals and in findSuitableFromList preference matching.
        /// </summary>
        private NetworkAdapter m_defaultNetworkAdapter;
        private NetworkAdapter m_anyNetworkAdapter;
        /// <summary>
        /// Each scan replaces this reference with a new list rather than editing the old one, so a
        /// list already handed out is not changed by later scans.
        /// </summary>
        private List<NetworkAdapter> m_adapters = new List<NetworkAdapter>();
        private object m_adaptersLock = new object();

        public NetworkAdapterManager() {
            m_defaultNetworkAdapter = new NetworkAdapter();
            m_defaultNetworkAdapter.ip = "127.0.0.1";
            m_defaultNetworkAdapter.ipBytes = new byte[] { 127, 0, 0, 1 };
            m_defaultNetworkAdapter.mac = "127.0.0.1";
            m_defaultNetworkAdapter.macBytes = new byte[] { 127, 0, 0, 1 };
            m_defaultNetworkAdapter.mask = "255.255.255.255";
            m_defaultNetworkAdapter.maskBytes = new byte[] { 255, 255, 255, 255 };
            m_defaultNetworkAdapter.broadcastIp = "255.255.255.255";
            m_defaultNetworkAdapter.type = NetworkInterfaceType.Loopback;
            m_defaultNetworkAdapter.name = "Inside this computer only";

            defineTheAnyAdapter();

            // listen for address changes
            NetworkChange.NetworkAddressChanged += NetworkChange_NetworkAddressChanged;
            NetworkChange.NetworkAvailabilityChanged += NetworkChange_NetworkAvailabilityChanged;
        }

        /// <summary>
        /// The type is Ethernet rather than Loopback. When this adapter sits first in a candidate
        /// list, findSuitableFromList therefore keeps it unless a preference matches.
        /// </summary>
        private void defineTheAnyAdapter()
        {
            m_anyNetworkAdapter = new NetworkAdapter();
            m_anyNetworkAdapter.ip = "0.0.0.0";
            m_anyNetworkAdapter.connected = true;
            m_anyNetworkAdapter.ipBytes = new byte[] { 0, 0, 0, 0 };
            m_anyNetworkAdapter.mac = "0.0.0.0";
            m_anyNetworkAdapter.macBytes = new byte[] { 0, 0, 0, 0 };
            m_anyNetworkAdapter.mask = "255.255.255.255";
            m_anyNetworkAdapter.maskBytes = new byte[] { 255, 255, 255, 255 };
            m_anyNetworkAdapter.broadcastIp = "255.255.255.255";
            m_anyNetworkAdapter.type = NetworkInterfaceType.Ethernet;
            m_anyNetworkAdapter.name = "Any network adapters";
        }

        public delegate void AdaptersChangeHandler(List<NetworkAdapter> adapters);
        public event AdaptersChangeHandler AdaptersChange;

        /// <summary>
        /// Loopback is always inserted first, so the list is never empty after a scan and
        /// findSuitableFromList has a fallback. The lock keeps scans started together by the
        /// network events from inserting into the same list.
        /// </summary>
        public void scanForAdapters()
        {
            lock (m_adaptersLock)
            {
                collectNetworkInterfaceInformation();

                // add loopback
                m_adapters.Insert(0, m_defaultNetworkAdapter);
            }

            // Raised outside the lock and passed the internal list itself. Handlers run on the
            // scanning thread, which for network events is the notifying system thread.
            if (AdaptersChange != null)
                AdaptersChange(m_adapters);
        }

        public List<NetworkAdapter> NetworkAdapters {
            get {
                lock (m_adaptersLock)
                {
                    // Returns a copy, so callers such as the selector control can insert entries
                    // without affecting the shared list or a concurrent scan.
                    return new List<NetworkAdapter>(m_adapters);
                }
            }
        }

        public NetworkAdapter LoopbackAdapter {
            get {
                return m_defaultNetworkAdapter;
            }
        }

        public NetworkAdapter AnyAdapter {
            get {
                return m_anyNetworkAdapter;
            }
        }

        private void collectNetworkInterfaceInformation()
        {
            List<NetworkAdapter> res = new List<NetworkAdapter>();

            NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();

            // No interfaces leaves an empty list. scanForAdapters still inserts loopback
            // afterwards.
            if (nics == null || nics.Length < 1)
            {
                m_adapters = res;
                return;
            }

            foreach (NetworkInterface adapter in nics)
            {
                // Keeps Up and Dormant interfaces and skips every other operational status.
                if (adapter.OperationalStatus != OperationalStatus.Up && adapter.OperationalStatus != OperationalStatus.Dormant)
                    continue; //Adapter is not enabled

                // Creates one entry per IPv4 address. An interface with two addresses yields two
                // adapters with the same mac, which Equals still tells apart by ip.
                foreach (UnicastIPAddressInformation ip in adapter.GetIPProperties().UnicastAddresses)
                {
                    if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        NetworkAdapter na = new NetworkAdapter();

                        na.name = adapter.Description;
                        na.type = adapter.NetworkInterfaceType;

                        na.mac = adapter.GetPhysicalAddress().ToString();
                        na.macBytes = adapter.GetPhysicalAddress().GetAddressBytes();
                        na.ip = ip.Address.ToString();
                        na.ipBytes = ip.Address.GetAddressBytes();

                        // Without a reported mask, a /32 mask is used. The broadcast address then
                        // equals the adapter's own address, because every inverted mask byte is 0.
                        if (ip.IPv4Mask != null)
                        {
                            na.mask = ip.IPv4Mask.ToString();
                            na.maskBytes = ip.IPv4Mask.GetAddressBytes();
                        }
                        else
                        {
                            na.mask = "255.255.255.255";
                            na.maskBytes = new byte[] { 255, 255, 255, 255 };
                        }

                        na.broadcastIp = computeBroadcastIp(na.ipBytes, na.maskBytes);

                        // The system loopback address is dropped because scanForAdapters inserts
                        // the fixed loopback entry itself.
                        if (na.ip != "127.0.0.1")
                            res.Add(na);
                    }
                }
            }

            m_adapters = res;
        }

        /// <summary>
        /// The scan runs on the notifying thread, and any exception is discarded so a failed rescan
        /// goes no further than this handler.
        /// </summary>
        private void NetworkChange_NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            try
            {
                scanForAdapters();
            }
            catch { }
        }

        private void NetworkChange_NetworkAddressChanged(object sender, EventArgs e)
        {
            try
            {
                scanForAdapters();
            }
            catch { }
        }

        private string computeBroadcastIp(byte[] ipBytes, byte[] maskBytes)
        {
            string res = "";

            for (int i = 0; i < 4; i++)
            {
                byte b = (byte)(~maskBytes[i] | ipBytes[i]);
                res += b;
                if (i < 3)
                    res += '.';
            }
            return res;
        }
    }
}
