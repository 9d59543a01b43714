// Stand-in for WIZnet serial-to-Ethernet modules, written from what WIZnetLib sends and parses
// so that its scans and commands can run on this machine's loopback addresses. It is not a
// module's firmware: settings live in memory until the process ends.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace WIZnetDevice
{
    /// <summary>
    /// One stand-in module, listening on UDP port 50001 at its own address and, shared with other
    /// devices, at 127.255.255.255.
    /// </summary>
    public class Device : IDisposable
    {
        private static readonly string[] FIELD_KEYS = {"IM", "LP", "LI", "SM", "DG", "BR", "DB", "PR", "SB", "FL", "PT", "PS", "PD", "TE", "IT", "SP", "OP", "PO"};
        private static readonly byte[] ANY_MAC = {0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF};
        private static readonly Encoding _latin1 = Encoding.GetEncoding("Latin1");

        private readonly byte[] _mac;
        private readonly IPAddress _address;
        private readonly Dictionary<string, string> _fields = new Dictionary<string, string>();
        private readonly Action<string> _log;
        private readonly Socket _own;
        private readonly Socket _broadcast;
        private readonly Thread _thread;
        private volatile bool _running = true;

        /// <summary>
        /// Starts a device at its factory settings; log, when given, gets a line per request taken.
        /// </summary>
        public Device(string macAddress, IPAddress address, Action<string> log = null)
        {
            _mac = macAddress.Split(':').Select(part => Convert.ToByte(part, 16)).ToArray();
            _address = address;
            _log = log;
            FactoryReset();

            _own = Bind(new IPEndPoint(address, 50001), false);
            _broadcast = Bind(new IPEndPoint(IPAddress.Parse("127.255.255.255"), 50001), true);
            _thread = new Thread(Run) { IsBackground = true };
            _thread.Start();
        }

        private static Socket Bind(IPEndPoint endPoint, bool shared)
        {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Address reuse lets every device on this machine receive the same broadcast.
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, shared);
            socket.Bind(endPoint);
            return socket;
        }

        private void FactoryReset()
        {
            var values = new[] {"0", "5000", _address.ToString(), "255.0.0.0", "0", "12", "1", "0", "0", "0", "0", "0", "00", "0", "0", " ", "1", "0"};
            for (int i = 0; i < FIELD_KEYS.Length; i++)
                _fields[FIELD_KEYS[i]] = values[i];
            _fields["VR"] = "1.0";
            _fields["MN"] = "STAND-IN";
        }

        private void Run()
        {
            var buffer = new byte[2048];
            while (_running)
            {
                var readable = new List<Socket> { _own, _broadcast };
                Socket.Select(readable, null, null, 100000);
                // The own address goes first, so a set sent straight here is applied before a
                // broadcast read that followed it.
                foreach (var socket in readable)
                {
                    EndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                    var length = socket.ReceiveFrom(buffer, ref sender);
                    try
                    {
                        Handle(buffer.Take(length).ToArray(), sender);
                    }
                    catch (ArgumentException)
                    {
                        // a malformed request is ignored
                    }
                }
            }
        }

        private void Handle(byte[] data, EndPoint sender)
        {
            // "MA", six raw MAC bytes and CRLF sit at fixed offsets, as the raw bytes may hold CR or LF.
            if (data.Length < 10 || data[0] != (byte)'M' || data[1] != (byte)'A' || data[8] != (byte)'\r' || data[9] != (byte)'\n')
                return;
            var mac = data.Skip(2).Take(6).ToArray();
            var toThis = mac.SequenceEqual(_mac);
            var entries = _latin1.GetString(data, 10, data.Length - 10).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            if ((!toThis && !mac.SequenceEqual(ANY_MAC)) || entries.Length == 0 || entries[0] != "PW" + _fields["SP"])
                return;

            var reply = new List<byte>(_latin1.GetBytes("MA").Concat(_mac).Concat(_latin1.GetBytes("\r\n")));
            foreach (var entry in entries.Skip(1))
            {
                var key = entry.Substring(0, 2);
                var value = entry.Substring(2);
                // A key with no value asks for the current one; one with a value sets it.
                if (value.Length == 0 && _fields.ContainsKey(key))
                    reply.AddRange(_latin1.GetBytes(key + _fields[key] + "\r\n"));
                else if (toThis && FIELD_KEYS.Contains(key))
                    _fields[key] = value;
                else if (toThis && key == "FR")
                    FactoryReset();
            }
            _log?.Invoke(string.Format("{0} took {1} from {2}", _address, string.Join(" ", entries.Skip(1).Select(entry => entry.Substring(0, 2))), sender));

            if (reply.Count > 10)
                _own.SendTo(reply.ToArray(), sender);
        }

        /// <summary>
        /// Stops listening and frees the port.
        /// </summary>
        public void Dispose()
        {
            _running = false;
            _thread.Join();
            _own.Close();
            _broadcast.Close();
        }
    }
}
