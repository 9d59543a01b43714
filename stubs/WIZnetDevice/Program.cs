// Runs stand-in WIZnet modules (see Device.cs), one per argument MAC@address, until stopped.
using System;
using System.Linq;
using System.Net;
using System.Threading;

namespace WIZnetDevice
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: WIZnetDevice 00:08:DC:00:00:01@127.0.0.2 [MAC@address ...]");
                return;
            }

            var devices = args.Select(arg => arg.Split('@')).Select(parts => new Device(parts[0], IPAddress.Parse(parts[1]), Console.WriteLine)).ToList();
            Console.WriteLine("{0} stand-in device(s) listening on port 50001", devices.Count);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
