/*
 * Tests WIZnetDeviceConfig without a network: it parses reply bytes, builds get, set and
 * factory-reset packets, and checks its setters. Each packet is Latin1 text that starts with "MA",
 * six raw MAC bytes and CRLF. After that come CRLF-ended entries, each a two-letter key followed
 * by its value. Expected bytes are built from strings through Latin1, which turns each character
 * up to U+00FF into one byte of the same value, so the raw MAC bytes come through unchanged.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using WIZnetLib;
using Xunit;

namespace WIZnetLib.Tests
{
    public class PacketTests
    {
        /// <summary>
        /// The parser shows the six raw bytes after "MA" as the MAC 00:08:DC:01:02:FF.
        /// </summary>
        private const string Header = "MA\u0000\u0008\u00DC\u0001\u0002\u00FF\r\n";
        /// <summary>
        /// PO is kept apart so that a reply missing exactly one field can be built.
        /// </summary>
        private const string FieldsWithoutPO = "IM1\r\nLP5000\r\nLI127.0.0.9\r\nSM255.255.255.0\r\nDG1\r\nBR12\r\nDB1\r\nPR2\r\nSB1\r\nFL2\r\nPT10\r\nPS20\r\nPD0D\r\nTE1\r\nIT30\r\nSPsecret\r\nOP1\r\n";
        private const string Fields = FieldsWithoutPO + "PO1\r\n";
        private const string Reply = Header + "VR1.2\r\nMNM-1\r\n" + Fields;
        private static readonly string[] FieldKeys = {"IM", "LP", "LI", "SM", "DG", "BR", "DB", "PR", "SB", "FL", "PT", "PS", "PD", "TE", "IT", "SP", "OP", "PO"};

        private static byte[] Bytes(string text)
        {
            return Encoding.GetEncoding("Latin1").GetBytes(text);
        }

        private static WIZnetDeviceConfig Parse()
        {
            return new WIZnetDeviceConfig(Bytes(Reply), IPAddress.Loopback);
        }

        [Fact]
        public void ReplyParses()
        {
            var config = Parse();

            Assert.Equal("00:08:DC:01:02:FF", config.MACAddress);
            Assert.Equal(IPAddress.Loopback, config.LastKnownIPAddress);
            // When the sender is IPAddress.Any, LastKnownIPAddress stays null.
            Assert.Null(new WIZnetDeviceConfig(Bytes(Reply), IPAddress.Any).LastKnownIPAddress);
            // IM1 reads as DHCP, PR2 as Even, and PD0D as hex 0D, which is 13.
            Assert.Equal(WIZnetIPMethod.DHCP, config.IPMethod);
            Assert.Equal((ushort)5000, config.LocalPort);
            Assert.Equal(IPAddress.Parse("255.255.255.0"), config.SubnetMask);
            Assert.True(config.EnableDebugMessageOutput);
            Assert.Equal(WIZnetParity.Even, config.Parity);
            Assert.Equal((byte)13, config.DataPackingCharacter);
            Assert.Equal("secret", config.SearchIdentificationCode);
            Assert.Equal("1.2", config.FirmwareVersion);
            Assert.Equal("M-1", config.ModelName);
        }

        /// <summary>
        /// Refused in turn: a header with only three MAC bytes, "MX" in place of "MA", LF before
        /// CR, no PO entry, a second IM entry, and an entry shorter than a key.
        /// </summary>
        [Theory]
        [InlineData("MA\u0000\u0008\u00DC\r\n")]
        [InlineData("MX\u0000\u0008\u00DC\u0001\u0002\u00FF\r\n" + Fields)]
        [InlineData("MA\u0000\u0008\u00DC\u0001\u0002\u00FF\n\r" + Fields)]
        [InlineData(Header + FieldsWithoutPO)]
        [InlineData(Header + Fields + "IM0\r\n")]
        [InlineData(Header + Fields + "X\r\n")]
        public void BadReplyIsRefused(string reply)
        {
            Assert.ThrowsAny<Exception>(() => new WIZnetDeviceConfig(Bytes(reply), IPAddress.Loopback));
        }

        [Fact]
        public void GetPacketAsksForEveryField()
        {
            // A get asks for VR and MN and then for every field key in order, each with no value.
            var questions = "VR\r\nMN\r\n" + string.Concat(FieldKeys.Select(key => key + "\r\n"));

            // With no MAC given, the header carries six 0xFF bytes, which every Device treats as
            // addressed to it, and an empty password is sent as a single space.
            Assert.Equal(Bytes("MA\u00FF\u00FF\u00FF\u00FF\u00FF\u00FF\r\nPW \r\n" + questions), WIZnetDeviceConfig.CreateGetPacket(""));
            // A MAC string in mixed case gives the same raw header bytes as the upper-case form.
            Assert.Equal(Bytes(Header + "PWsecret\r\n" + questions), WIZnetDeviceConfig.CreateGetPacket("secret", "00:08:dc:01:02:FF"));
        }

        /// <summary>
        /// Refused: a nine-character password, a MAC with only five parts, and a MAC with a non-hex
        /// part.
        /// </summary>
        [Theory]
        [InlineData("123456789", null)]
        [InlineData("secret", "00:08:DC:01:02")]
        [InlineData("secret", "00:08:DC:01:02:XY")]
        public void GetPacketRefusesBadPasswordOrMac(string password, string macAddress)
        {
            Assert.ThrowsAny<Exception>(() => WIZnetDeviceConfig.CreateGetPacket(password, macAddress));
        }

        [Fact]
        public void SetAndFactoryResetPacketsCarryTheConfig()
        {
            var config = Parse();

            // The set packet sends the password it is given, then every field in parsed order,
            // then SV and RT. The reset packet uses the config's own search code "secret" as its
            // password, followed by FR and RT.
            Assert.Equal(Bytes(Header + "PWpw\r\n" + Fields + "SV\r\nRT\r\n"), config.CreateSetPacket("pw"));
            Assert.Equal(Bytes(Header + "PWsecret\r\nFR\r\nRT\r\n"), config.CreateFactoryResetPacket());
        }

        [Fact]
        public void SetupMethodsSetWhatTheyName()
        {
            var config = Parse();

            config.SetupStaticIP(8000, IPAddress.Parse("127.0.0.50"), IPAddress.Parse("255.0.0.0"));
            Assert.Equal(WIZnetIPMethod.Static, config.IPMethod);
            Assert.Equal((ushort)8000, config.LocalPort);
            Assert.Equal(IPAddress.Parse("127.0.0.50"), config.LocalIPAddress);
            Assert.Equal(IPAddress.Parse("255.0.0.0"), config.SubnetMask);

            config.SetupDHCP(9000);
            Assert.Equal(WIZnetIPMethod.DHCP, config.IPMethod);
            Assert.Equal((ushort)9000, config.LocalPort);

            // Traced from Fields after the three setup calls: BR_9600 writes BR6, DB_7 writes DB0,
            // Odd writes PR1, SB_2 writes SB1 and CtsRts writes FL2. DG, PT, PS, PD and TE fall
            // from 1, 10, 20, 0D and 1 to zero.
            config.SetupComPortSettings(WIZnetBaudRate.BR_9600, WIZnetDataBits.DB_7, WIZnetParity.Odd, WIZnetStopBits.SB_2, WIZnetFlowControl.CtsRts);
            var packet = Encoding.GetEncoding("Latin1").GetString(config.CreateSetPacket("pw"));
            Assert.Contains("DG0\r\nBR6\r\nDB0\r\nPR1\r\nSB1\r\nFL2\r\nPT0\r\nPS0\r\nPD00\r\nTE0\r\n", packet);
        }

        [Fact]
        public void SettingRulesRefuseBadValues()
        {
            var config = Parse();

            // The local IP must be IPv4; an IPv6 address throws ArgumentException.
            Assert.Throws<ArgumentException>(() => config.LocalIPAddress = IPAddress.IPv6Loopback);
            Assert.Throws<ArgumentException>(() => config.SearchIdentificationCode = "123456789");
            // An empty code is stored as a single space, the same form an empty password takes in
            // a get packet.
            config.SearchIdentificationCode = "";
            Assert.Equal(" ", config.SearchIdentificationCode);
        }
    }
}
