using System;
using System.Linq;
using System.Net;
using WIZnetDevice;
using WIZnetLib;
using Xunit;

namespace WIZnetLib.Tests
{
    /// <summary>
    /// Runs the library's calls against two stand-in devices on loopback; the only test class
    /// with devices, so no other test's devices answer.
    /// </summary>
    public class NetworkTests : IDisposable
    {
        private const string FirstMac = "00:08:DC:00:00:01";
        private const string SecondMac = "00:08:DC:00:00:02";
        private static readonly IPAddress FirstAddress = IPAddress.Parse("127.0.0.2");
        private static readonly IPAddress SecondAddress = IPAddress.Parse("127.0.0.3");

        /// <summary>
        /// Each Device binds its own address on port 50001 without address reuse, so Dispose must
        /// close it before the next test's instance binds the same address.
        /// </summary>
        private readonly Device _first = new Device(FirstMac, FirstAddress);
        private readonly Device _second = new Device(SecondMac, SecondAddress);
        private readonly WIZnetCommunication _communication = new WIZnetCommunication { BroadcastAddress = IPAddress.Parse("127.255.255.255") };

        public void Dispose()
        {
            _communication.Dispose();
            _first.Dispose();
            _second.Dispose();
        }

        [Fact]
        public void FindReturnsEveryDeviceWithThePassword()
        {
            // The order of the two replies is not fixed, so the list is sorted by MAC string,
            // which puts 00:08:DC:00:00:01 first.
            var found = _communication.Find("", 500).OrderBy(config => config.MACAddress).ToList();

            Assert.Equal(new[] { FirstMac, SecondMac }, found.Select(config => config.MACAddress));
            Assert.Equal(new[] { FirstAddress, SecondAddress }, found.Select(config => config.LastKnownIPAddress));
            // The Device's factory LI field is its own address, and the test expects its factory
            // BR value 12 to read back as BR_115200.
            Assert.Equal(SecondAddress, found[1].LocalIPAddress);
            Assert.Equal(WIZnetBaudRate.BR_115200, found[1].BaudRate);
            // No Device has "wrong" as its SP, so none replies and the list comes back empty.
            Assert.Empty(_communication.Find("wrong", 300));
        }

        [Fact]
        public void FindOneReturnsAnyDeviceOrNull()
        {
            Assert.Contains(_communication.FindOne("", 500).MACAddress, new[] { FirstMac, SecondMac });
            // a new socket, as the other device's reply still waits on the first one
            using (var communication = new WIZnetCommunication { BroadcastAddress = IPAddress.Parse("127.255.255.255") })
            {
                Assert.Null(communication.FindOne("wrong", 300));
            }
        }

        [Fact]
        public void GetConfigurationPicksTheDevice()
        {
            // The same device must be selected by its MAC, by the lower-case form of that MAC, and
            // by its IP address.
            Assert.Equal(SecondAddress, _communication.GetConfiguration("", SecondMac, 500).LastKnownIPAddress);
            Assert.Equal(SecondMac, _communication.GetConfiguration("", SecondMac.ToLower(), 500).MACAddress);
            Assert.Equal(SecondMac, _communication.GetConfiguration("", SecondAddress, 500).MACAddress);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SetConfigurationChangesOnlyThatDevice(bool forceBroadcast)
        {
            var config = _communication.GetConfiguration("", SecondMac, 500);
            config.SetupStaticIP(8000, IPAddress.Parse("127.0.0.50"), IPAddress.Parse("255.255.255.0"));
            config.SetupComPortSettings(WIZnetBaudRate.BR_9600, pr: WIZnetParity.Even);
            config.Protocol = WIZnetProtocol.Telnet;

            _communication.SetConfiguration("", config, forceBroadcast);
            var changed = _communication.GetConfiguration("", SecondMac, 500);

            Assert.Equal((ushort)8000, changed.LocalPort);
            Assert.Equal(IPAddress.Parse("127.0.0.50"), changed.LocalIPAddress);
            Assert.Equal(WIZnetBaudRate.BR_9600, changed.BaudRate);
            Assert.Equal(WIZnetParity.Even, changed.Parity);
            Assert.Equal(WIZnetProtocol.Telnet, changed.Protocol);
            Assert.Equal(WIZnetBaudRate.BR_115200, _communication.GetConfiguration("", FirstMac, 500).BaudRate);
        }

        [Fact]
        public void FactoryResetUsesTheSearchCodeAndRestoresSettings()
        {
            var config = _communication.GetConfiguration("", FirstMac, 500);
            config.SearchIdentificationCode = "secret";
            config.BaudRate = WIZnetBaudRate.BR_9600;
            // The set is still checked against the factory code, so it passes an empty password,
            // which is sent as a single space; from then on the Device expects "secret".
            _communication.SetConfiguration("", config);
            var changed = _communication.GetConfiguration("secret", FirstMac, 500);
            Assert.Equal(WIZnetBaudRate.BR_9600, changed.BaudRate);

            // FactoryReset takes no password: the reset packet uses the config's
            // SearchIdentificationCode, here "secret". The Device's reset then puts SP back to a
            // single space, so the read below can use an empty password.
            _communication.FactoryReset(changed);
            var reset = _communication.GetConfiguration("", FirstMac, 500);

            Assert.Equal(WIZnetBaudRate.BR_115200, reset.BaudRate);
            Assert.Equal(" ", reset.SearchIdentificationCode);
        }

        [Fact]
        public void BoundToLoopbackFindsBoth()
        {
            using (var communication = new WIZnetCommunication(IPAddress.Loopback) { BroadcastAddress = IPAddress.Parse("127.255.255.255") })
            {
                Assert.Equal(2, communication.Find("", 500).Count);
            }
        }
    }
}
