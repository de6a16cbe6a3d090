/*
 * Derives a short machine id by hashing the machine name followed by the MAC addresses of all
 * non-loopback interfaces.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace TorleRel
{
    static class HardwareIdProvider
    {
        // SHA-256 ของชื่อเครื่องและ MAC ของการ์ดเครือข่าย (ไม่รวม loopback) 16 หลักแรก
        public static string GetHardwareId()
        {
            try
            {
                string macs = string.Concat(NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .Select(n => n.GetPhysicalAddress().ToString()));
                using (SHA256 sha = SHA256.Create())
                {
                    byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + macs));
                    // BitConverter gives uppercase hex pairs joined by dashes; dropping the dashes
                    // leaves 64 characters, and the first 16 are kept, matching the [0-9A-F]{16}
                    // pattern the tests expect.
                    return BitConverter.ToString(hash).Replace("-", "").Substring(0, 16);
                }
            }
            catch { return ""; }
        }
    }
}
