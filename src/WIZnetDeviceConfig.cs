/*
 * Turns WIZnet configuration replies into editable settings and builds the request packets sent
 * back to devices. The constructor checks a reply's "MA" header, reads the six MAC bytes, and
 * splits the rest into CRLF-separated entries, each a two-letter code followed by its value. These
 * entries are kept as strings. Typed properties convert on each get and set, and the enums hold
 * the numeric codes written as decimal text. Every outgoing packet starts with a MAC line and a
 * password line, followed by bare codes for a query or code-plus-value lines for a set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Net;
using System.Text;

namespace WIZnetLib
{
    /// <summary>
    /// Member values are the codes stored under "BR", written as decimal text, e.g. BR_9600 becomes
    /// "6"; names are not sent.
    /// </summary>
    public enum WIZnetBaudRate
    {
        BR_300 = 0,
        BR_600 = 1,
        BR_1200 = 2,
        BR_1800 = 3,
        BR_2400 = 4,
        BR_4800 = 5,
        BR_9600 = 6,
        BR_14400 = 7,
        BR_19200 = 8,
        BR_28800 = 9,
        BR_38400 = 10,
        BR_57600 = 11,
        BR_115200 = 12,
        BR_230400 = 13
    }

    /// <summary>
    /// Stored under "DB" as the decimal value, e.g. DB_8 is "1".
    /// </summary>
    public enum WIZnetDataBits
    {
        DB_7 = 0,
        DB_8 = 1,
        DB_9 = 2
    }

    public enum WIZnetFlowControl
    {
        None = 0,
        XonXoff = 1,
        CtsRts = 2
    }

    /// <summary>
    /// Stored under "IM"; SetupStaticIP and SetupDHCP write Static and DHCP.
    /// </summary>
    public enum WIZnetIPMethod
    {
        Static = 0,
        DHCP = 1,
        PPPoE = 2
    }

    /// <summary>
    /// Stored under "OP" as its decimal value, e.g. UDP is "3".
    /// </summary>
    public enum WIZnetOperationMode
    {
        Client = 0,
        Server = 1,
        Mixed = 2,
        UDP = 3
    }

    public enum WIZnetParity
    {
        None = 0,
        Odd = 1,
        Even = 2
    }

    public enum WIZnetProtocol
    {
        Raw = 0,
        Telnet = 1
    }

    public enum WIZnetStopBits
    {
        SB_1 = 0,
        SB_2 = 1
    }

    /// <summary>
    /// Values stay in the string form the device sent, so a field that is never set goes back in
    /// CreateSetPacket exactly as it was read.
    /// </summary>
    public class WIZnetDeviceConfig
    {
        /// <summary>
        /// Keyed by two-letter code; a duplicate code in a reply makes Dictionary.Add throw.
        /// </summary>
        private readonly Dictionary<string, string> fields = new Dictionary<string,string>();
        /// <summary>
        /// The order here is the order of fields in both get and set packets. The constructor
        /// requires each of these keys, but not VR or MN.
        /// </summary>
        private static readonly string[] FIELD_KEYS = {"IM", "LP", "LI", "SM", "DG", "BR", "DB", "PR", "SB", "FL", "PT", "PS", "PD", "TE", "IT", "SP", "OP", "PO"};

        /// <summary>
        /// Throws ArgumentException on a short packet or bad header, and System.Exception if any
        /// FIELD_KEYS entry is missing; the receive loops in WIZnetCommunication catch and skip
        /// both.
        /// </summary>
        public WIZnetDeviceConfig(byte[] data, IPAddress sourceIpAddress)
        {
            LastKnownIPAddress = sourceIpAddress;
            // A null address makes SetConfiguration and FactoryReset broadcast instead of
            // unicasting.
            if (LastKnownIPAddress.Equals(IPAddress.Any))
                LastKnownIPAddress = null;

            // check packet size
            if (data.Length < 10)
                throw new ArgumentException();

            // check packet header and terminator
            if (data[0] != (byte)'M' || data[1] != (byte)'A' || data[8] != (byte)'\r' || data[9] != (byte)'\n')
                throw new ArgumentException();

            // parse MAC address
            MACAddress = string.Format("{0:x2}:{1:x2}:{2:x2}:{3:x2}:{4:x2}:{5:x2}", data[2], data[3], data[4], data[5], data[6], data[7]).ToUpper();

            // parse packet data
            var enc = Encoding.GetEncoding("Latin1");
            // Skips the 10-byte header: 'M','A', six MAC bytes, CR, LF, which is the same layout
            // the MA line of CreatePacketHeader produces.
            var str = enc.GetString(data, 10, data.Length - 10);
            // RemoveEmptyEntries drops blanks such as those from a trailing CRLF or doubled
            // terminators.
            var entries = str.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var entry in entries)
            {
                // An entry shorter than two characters makes Substring throw, which rejects the
                // whole packet.
                var cmd = entry.Substring(0, 2);
                var arg = entry.Substring(2);
                fields.Add(cmd, arg);
            }

            // check all needed fields are given
            foreach (var key in FIELD_KEYS)
                if (!fields.ContainsKey(key))
                    throw new System.Exception("Not all requested fields available");
        }

        /// <summary>
        /// Upper-case hex pairs joined by colons, e.g. bytes 0x0A,0xB3 start "0A:B3"; this is the
        /// form MacAddressToBytes reads back.
        /// </summary>
        public string MACAddress { get; private set; }
        public IPAddress LastKnownIPAddress { get; private set; }

        /// <summary>
        /// Like the other typed properties, the getter parses on every read, so a non-numeric
        /// device value throws here rather than in the constructor.
        /// </summary>
        public WIZnetIPMethod IPMethod
        {
            get
            {
                return (WIZnetIPMethod)int.Parse(fields["IM"]);
            }
            set
            {
                fields["IM"] = ((int)value).ToString();
            }
        }

        public ushort LocalPort
        {
            get
            {
                return ushort.Parse(fields["LP"]);
            }
            set
            {
                fields["LP"] = value.ToString();
            }
        }

        public IPAddress LocalIPAddress
        {
            get
            {
                return IPAddress.Parse(fields["LI"]);
            }
            set
            {
                // Only IPv4 is accepted, because the value is stored as dotted text in the "LI"
                // entry.
                if (value.AddressFamily != AddressFamily.InterNetwork)
                    throw new ArgumentException("Only IPv4 addresses are supported");

                fields["LI"] = value.ToString();
            }
        }

        public IPAddress SubnetMask
        {
            get
            {
                return IPAddress.Parse(fields["SM"]);
            }
            set
            {
                if (value.AddressFamily != AddressFamily.InterNetwork)
                    throw new ArgumentException("Only IPv4 addresses are supported");

                fields["SM"] = value.ToString();
            }
        }

        /// <summary>
        /// Booleans are exactly "1" for true; any other stored text reads as false.
        /// </summary>
        public bool EnableDebugMessageOutput
        {
            get
            {
                return fields["DG"] == "1";
            }
            set
            {
                fields["DG"] = value ? "1" : "0";
            }
        }

        public WIZnetBaudRate BaudRate
        {
            get
            {
                return (WIZnetBaudRate)int.Parse(fields["BR"]);
            }
            set
            {
                fields["BR"] = ((int)value).ToString();
            }
        }

        public WIZnetDataBits DataBits
        {
            get
            {
                return (WIZnetDataBits)int.Parse(fields["DB"]);
            }
            set
            {
                fields["DB"] = ((int)value).ToString();
            }
        }

        public WIZnetParity Parity
        {
            get
            {
                return (WIZnetParity)int.Parse(fields["PR"]);
            }
            set
            {
                fields["PR"] = ((int)value).ToString();
            }
        }

        public WIZnetStopBits StopBits
        {
            get
            {
                return (WIZnetStopBits)int.Parse(fields["SB"]);
            }
            set
            {
                fields["SB"] = ((int)value).ToString();
            }
        }

        public WIZnetFlowControl FlowControl
        {
            get
            {
                return (WIZnetFlowControl)int.Parse(fields["FL"]);
            }
            set
            {
                fields["FL"] = ((int)value).ToString();
            }
        }

        public ushort DataPackingTimer
        {
            get
            {
                return ushort.Parse(fields["PT"]);
            }
            set
            {
                fields["PT"] = value.ToString();
            }
        }

        public byte DataPackingSize
        {
            get
            {
                return byte.Parse(fields["PS"]);
            }
            set
            {
                fields["PS"] = value.ToString();
            }
        }

        /// <summary>
        /// Kept as two hex digits, unlike the decimal fields: 13 is stored as "0D" and parsed back
        /// with base 16.
        /// </summary>
        public byte DataPackingCharacter
        {
            get
            {
                return Convert.ToByte(fields["PD"], 16);
            }
            set
            {
                fields["PD"] = string.Format("{0:X2}", value);
            }
        }

        public bool EnableCommandModeSwitch
        {
            get
            {
                return fields["TE"] == "1";
            }
            set
            {
                fields["TE"] = value ? "1" : "0";
            }
        }

        /// <summary>
        /// Reads "VR", which the constructor does not require, so a reply without it makes this
        /// getter throw KeyNotFoundException.
        /// </summary>
        public string FirmwareVersion
        {
            get
            {
                return fields["VR"];
            }
        }

        public string ModelName
        {
            get
            {
                return fields["MN"];
            }
        }

        public ushort InactivityTimer
        {
            get
            {
                return ushort.Parse(fields["IT"]);
            }
            set
            {
                fields["IT"] = value.ToString();
            }
        }

        /// <summary>
        /// Null or empty becomes a single space and more than 8 characters throws, the same rules
        /// CreatePacketHeader applies to passwords. FactoryReset uses this value as the password.
        /// </summary>
        public string SearchIdentificationCode
        {
            get
            {
                return fields["SP"];
            }
            set
            {
                // default value
                if (value == null || value.Length == 0)
                    value = " ";

                // check string length
                if (value.Length > 8)
                    throw new ArgumentException();

                fields["SP"] = value;
            }
        }

        public WIZnetOperationMode OperationMode
        {
            get
            {
                return (WIZnetOperationMode)int.Parse(fields["OP"]);
            }
            set
            {
                fields["OP"] = ((int)value).ToString();
            }
        }

        public WIZnetProtocol Protocol
        {
            get
            {
                return (WIZnetProtocol)int.Parse(fields["PO"]);
            }
            set
            {
                fields["PO"] = ((int)value).ToString();
            }
        }

        /// <summary>
        /// Writes "IM" as "0" plus port, address and mask; the device is changed only after
        /// CreateSetPacket is sent.
        /// </summary>
        public void SetupStaticIP(ushort port, IPAddress ip, IPAddress subnet)
        {
            IPMethod = WIZnetIPMethod.Static;
            LocalPort = port;
            LocalIPAddress = ip;
            SubnetMask = subnet;
        }

        /// <summary>
        /// Leaves "LI" and "SM" as they were read; only the method and port change.
        /// </summary>
        public void SetupDHCP(ushort port)
        {
            IPMethod = WIZnetIPMethod.DHCP;
            LocalPort = port;
        }

        /// <summary>
        /// Also zeroes the packing timer, size and character and turns off debug output and the
        /// command-mode switch, so those earlier values are overwritten.
        /// </summary>
        public void SetupComPortSettings(WIZnetBaudRate br, WIZnetDataBits db = WIZnetDataBits.DB_8, WIZnetParity pr = WIZnetParity.None, WIZnetStopBits sb = WIZnetStopBits.SB_1, WIZnetFlowControl fl = WIZnetFlowControl.None)
        {
            EnableDebugMessageOutput = false;
            BaudRate = br;
            DataBits = db;
            Parity = pr;
            StopBits = sb;
            FlowControl = fl;
            DataPackingTimer = 0;
            DataPackingSize = 0;
            DataPackingCharacter = 0;
            EnableCommandModeSwitch = false;
        }

        /// <summary>
        /// Addresses the packet to this device's MAC and sends every FIELD_KEYS value, then bare
        /// "SV" and "RT" lines.
        /// </summary>
        public byte[] CreateSetPacket(string password)
        {
            var result = CreatePacketHeader(password, MACAddress);

            foreach (var key in FIELD_KEYS)
                result.AddRange(GetCommandBytes(key, fields[key]));

            result.AddRange(GetCommandBytes("SV"));
            result.AddRange(GetCommandBytes("RT"));
            return result.ToArray();
        }

        /// <summary>
        /// With no MAC the header uses FF:FF:FF:FF:FF:FF. Each code goes out with no value, asking
        /// the device to report it; VR and MN come first.
        /// </summary>
        public static byte[] CreateGetPacket(string password, string macAddress = null)
        {
            var result = CreatePacketHeader(password, macAddress);

            result.AddRange(GetCommandBytes("VR"));
            result.AddRange(GetCommandBytes("MN"));

            foreach (var key in FIELD_KEYS)
                result.AddRange(GetCommandBytes(key));

            return result.ToArray();
        }

        /// <summary>
        /// Sends "FR" and then "RT", with SearchIdentificationCode as the password line.
        /// </summary>
        public byte[] CreateFactoryResetPacket()
        {
            var result = CreatePacketHeader(SearchIdentificationCode, MACAddress);

            result.AddRange(GetCommandBytes("FR"));

            result.AddRange(GetCommandBytes("RT"));
            return result.ToArray();
        }

        /// <summary>
        /// Password null or empty becomes " ", and more than 8 characters throws ArgumentException.
        /// </summary>
        private static List<byte> CreatePacketHeader(string password, string macAddress)
        {
            var result = new List<byte>();

            // default value
            if (password == null || password.Length == 0)
                password = " ";

            // check string length
            if (password.Length > 8)
                throw new ArgumentException();

            // default value
            if (macAddress == null || macAddress == "")
                macAddress = "FF:FF:FF:FF:FF:FF";

            // The MAC travels as six raw bytes, not text, so this line is always 2 + 6 + 2 = 10
            // bytes.
            result.AddRange(GetCommandBytes("MA", MacAddressToBytes(macAddress)));
            result.AddRange(GetCommandBytes("PW", password));

            return result;
        }

        /// <summary>
        /// Needs exactly six colon-separated hex groups; "FF:FF:FF:FF:FF:FF" yields six 0xFF bytes,
        /// and a group like "1FF" overflows and throws.
        /// </summary>
        private static byte[] MacAddressToBytes(string macAddress)
        {
            var result = new byte[6];

            var macGroups = macAddress.Split(':');
            if (macGroups.Length != 6)
                throw new ArgumentException();

            for (int i = 0; i < 6; i++)
                result[i] = Convert.ToByte(macGroups[i], 16);

            return result;
        }

        /// <summary>
        /// Layout is code, raw data, CR, LF. For example, "LP" with "5000" gives 8 bytes: L, P, 5,
        /// 0, 0, 0, CR, LF.
        /// </summary>
        private static byte[] GetCommandBytes(string command, byte[] data = null)
        {
            // get the 8bit non-unicode encoding
            var enc = Encoding.GetEncoding("Latin1");

            // make array list for build
            var result = new List<byte>();

            // convert command to bytes
            var commandBytes = enc.GetBytes(command);
            // Codes must encode to exactly two bytes, the width the reply parser takes with
            // Substring(0, 2).
            if (commandBytes.Length != 2)
                throw new ArgumentException();

            // set default value
            if (data == null)
                data = new byte[0];

            // build result
            result.AddRange(commandBytes);
            result.AddRange(data);
            result.Add((byte)'\r');
            result.Add((byte)'\n');

            // return result as array
            return result.ToArray();
        }

        /// <summary>
        /// Latin1 maps each character to one byte, so the 8-character password limit is also an
        /// 8-byte limit.
        /// </summary>
        private static byte[] GetCommandBytes(string command, string data)
        {
            // get the 8bit non-unicode encoding
            var enc = Encoding.GetEncoding("Latin1");

            // pass the request on with encoded data
            return GetCommandBytes(command, enc.GetBytes(data));
        }
    }
}
