using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace JalromexLED.Model
{
    /// <summary>
    /// Identifies this computer for its licence.
    /// </summary>
    public class SystemInfo
    {
        public SystemInfo()
        {
            UniqueID2 = computeHardwareID();
        }

        /// <summary>
        /// A hash of the machine name, the processor count and the MAC addresses of the wired and
        /// wireless adapters, e.g. "1A2B-3C4D-5E6F-7A8B".
        /// </summary>
        public string UniqueID2 { get; private set; }

        private static string computeHardwareID()
        {
            var macs = NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet || nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                .Select(nic => nic.GetPhysicalAddress().ToString())
                .Where(mac => mac.Length > 0)
                .Distinct()
                .OrderBy(mac => mac, StringComparer.Ordinal);
            string source = Environment.MachineName + "|" + Environment.ProcessorCount + "|" + String.Join(",", macs);

            byte[] hash;
            using (var sha = SHA256.Create())
                hash = sha.ComputeHash(Encoding.UTF8.GetBytes(source));
            var groups = Enumerable.Range(0, 4).Select(i => BitConverter.ToString(hash, i * 2, 2).Replace("-", ""));
            return String.Join("-", groups);
        }
    }
}
