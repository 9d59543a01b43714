// The library's caller: scans for modules, gives the first one a static IP and serial settings,
// and prints them as read back from it.
using System;
using System.Net;
using WIZnetLib;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: Example <broadcast address> <new static IP> [password]");
                return 1;
            }
            var password = args.Length > 2 ? args[2] : "";

            using (var communication = new WIZnetCommunication { BroadcastAddress = IPAddress.Parse(args[0]) })
            {
                var found = communication.Find(password, 1000);
                if (found.Count == 0)
                {
                    Console.WriteLine("No module answered.");
                    return 1;
                }
                foreach (var config in found)
                    Print(config);

                // write a static IP and serial settings to the first module, then read it back
                var first = found[0];
                first.SetupStaticIP(first.LocalPort, IPAddress.Parse(args[1]), first.SubnetMask);
                first.SetupComPortSettings(WIZnetBaudRate.BR_9600);
                communication.SetConfiguration(password, first);
                var readBack = communication.GetConfiguration(password, first.MACAddress, 3000);
                if (readBack == null)
                {
                    Console.WriteLine("The first module did not answer after the change.");
                    return 1;
                }
                Console.Write("Read back: ");
                Print(readBack);
            }
            return 0;
        }

        private static void Print(WIZnetDeviceConfig config)
        {
            Console.WriteLine("{0} at {1}: {2} firmware {3}, {4} {5}:{6}, {7}", config.MACAddress, config.LastKnownIPAddress, config.ModelName, config.FirmwareVersion, config.IPMethod, config.LocalIPAddress, config.LocalPort, config.BaudRate);
        }
    }
}
