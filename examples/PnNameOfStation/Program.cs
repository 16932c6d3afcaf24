using System;
using System.Text;
using dnsservices;

namespace PnNameOfStation
{
    /// <summary>
    /// Example: encodes a PROFINET name into a DNS-compatible name of station and decodes it again.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Entry point.
        /// </summary>
        /// <param name="args">Controller name, then the optional interface name and IO-system name.</param>
        public static void Main(string[] args)
        {
            // Interface and IO-system names are optional. A missing one is passed as null and left
            // out of the DNS name.
            string interfaceName = args.Length > 1 ? args[1] : null;
            string ioSystemName = args.Length > 2 ? args[2] : null;
            StringBuilder dnsName = new StringBuilder();
            // args[0] is required. On any error status dnsName stays empty, so the decode below
            // reports InvalidIdn.
            PnNameConverter.DnsNameConvertStatus status = PnNameConverter.EncodePnNameOfStation(args[0], interfaceName, ioSystemName, dnsName);
            Console.WriteLine("Encode: {0} {1}", status, dnsName);
            string decodedName;
            status = PnNameConverter.DecodePnNameOfStation(dnsName.ToString(), out decodedName);
            Console.WriteLine("Decode: {0} {1}", status, decodedName);
        }
    }
}
