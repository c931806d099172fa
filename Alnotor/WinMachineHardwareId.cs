using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace Alnotor
{
    /// <summary>
    /// Идентификатор компьютера: a stable id computed from the physical addresses of the network
    /// adapters and the machine name, hashed, as text prefixed with "Win".
    /// </summary>
    public static class WinMachineHardwareId
    {
        private const string PREFIX = "Win";

        public static string WinPrefixValue()
        {
            // Sorted, so the order in which the adapters are listed does not change the id.
            var addresses = NetworkInterface.GetAllNetworkInterfaces()
                .Select(x => x.GetPhysicalAddress().ToString())
                .Where(x => !string.IsNullOrEmpty(x))
                .OrderBy(x => x, StringComparer.Ordinal);
            string source = string.Join(";", addresses) + "|" + Environment.MachineName;
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(source));
                return PREFIX + string.Concat(hash.Select(b => b.ToString("X2")));
            }
        }
    }
}
