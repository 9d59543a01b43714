using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace WIZnetLib
{
    public class WIZnetCommunication : IDisposable
    {
        private UdpClient _socket;

        /// <summary>
        /// Address every broadcast goes to: scans, and sets or resets with no known address or when
        /// forced. 255.255.255.255 unless set, e.g. to a subnet's broadcast address.
        /// </summary>
        public IPAddress BroadcastAddress { get; set; } = IPAddress.Broadcast;

        public WIZnetCommunication()
        {
            // Receive blocks at most 200 ms, so a quiet network lets the polling loop check its
            // deadline again instead of hanging.
            _socket = new UdpClient(AddressFamily.InterNetwork);
            _socket.EnableBroadcast = true;
            _socket.Client.ReceiveTimeout = 200;
        }

        public WIZnetCommunication(IPAddress localIP)
        {
            // Port 0 lets the OS pick a free port; binding to one address chooses which interface
            // the broadcast leaves from on multi-homed hosts.
            _socket = new UdpClient(new IPEndPoint(localIP, 0));
            _socket.EnableBroadcast = true;
            _socket.Client.ReceiveTimeout = 200;
        }

        /// <summary>
        /// Searches for WIZnet devices using a UDP broadcast
        /// Note that it can take serveral 100ms to discover all devices - subsequent calls to the Find method will end faster
        /// </summary>
        /// <param name="password">Password of the devices to search for - strings of length 1 to 8 chars are allowed</param>
        /// <param name="timeoutMs">Search timeout in ms</param>
        /// <returns>List of discovered WIZnet devices</returns>
        public ReadOnlyCollection<WIZnetDeviceConfig> Find(string password, int timeoutMs)
        {
            // create the scan packet bytes
            var toSend = WIZnetDeviceConfig.CreateGetPacket(password);

            // broadcast the scan request
            _socket.Send(toSend, toSend.Length, new IPEndPoint(BroadcastAddress, 50001));

            // collect results
            var found = new List<WIZnetDeviceConfig>();
            // The deadline is checked only between receives, so the call can run up to about 200
            // ms past timeoutMs.
            var startTime = DateTime.UtcNow;
            while ((DateTime.UtcNow - startTime).TotalMilliseconds < timeoutMs)
            {
                // Any failure, including a receive timeout or a malformed reply, is swallowed so
                // one bad packet never ends the search early.
                try
                {
                    // receive a packet
                    var groupEP = new IPEndPoint(IPAddress.Any, 0);
                    // Replies from every device that accepted the password arrive on this same
                    // socket; one device may answer more than once and then appears twice in the
                    // list.
                    var receiveBuffer = _socket.Receive(ref groupEP);

                    // parse the packet
                    var found_dev = new WIZnetDeviceConfig(receiveBuffer, groupEP.Address);

                    // add to list
                    found.Add(found_dev);
                }
                catch(System.Exception)
                {
                    // socket was closed, has timed out, or device is misbehaving
                }
            }

            // return a read-only version of the list
            return found.AsReadOnly();
        }

        /// <summary>
        /// Returns the first reply that parses, whichever device sent it, or null if none arrives
        /// before the deadline.
        /// </summary>
        public WIZnetDeviceConfig FindOne(string password, int timeoutMs)
        {
            // create the scan packet bytes
            var toSend = WIZnetDeviceConfig.CreateGetPacket(password);

            // broadcast the scan request
            _socket.Send(toSend, toSend.Length, new IPEndPoint(BroadcastAddress, 50001));

            var startTime = DateTime.UtcNow;
            while ((DateTime.UtcNow - startTime).TotalMilliseconds < timeoutMs)
            {
                try
                {
                    // receive a packet
                    var groupEP = new IPEndPoint(IPAddress.Any, 0);
                    var receiveBuffer = _socket.Receive(ref groupEP);

                    // parse the packet
                    var found_dev = new WIZnetDeviceConfig(receiveBuffer, groupEP.Address);

                    // return
                    return found_dev;
                }
                catch (System.Exception)
                {
                    // socket was closed, has timed out, or device is misbehaving
                }
            }
            // Null means no parseable reply arrived in time.
            return null;
        }

        public void SetConfiguration(string password, WIZnetDeviceConfig config, bool forceBroadcast = false)
        {
            // choose target ip address
            IPAddress target = config.LastKnownIPAddress;
            // With no known address the set command is broadcast; the MAC in the packet header
            // still selects the device.
            if (target == null)
                target = BroadcastAddress;
            // Broadcast also reaches a device whose IP is on another subnet than the host, where
            // unicast would not be routed.
            if (forceBroadcast)
                target = BroadcastAddress;

            // send the set command
            var toSend = config.CreateSetPacket(password);
            // Fire and forget: no reply is read, so success has to be confirmed with a later
            // GetConfiguration.
            _socket.Send(toSend, toSend.Length, new IPEndPoint(target, 50001));
        }

        /// <summary>
        /// The header password is taken from the config's SearchIdentificationCode, not from a
        /// separate argument.
        /// </summary>
        public void FactoryReset(WIZnetDeviceConfig config, bool forceBroadcast = false)
        {
            // choose target ip address
            IPAddress target = config.LastKnownIPAddress;
            if (target == null)
                target = BroadcastAddress;
            if (forceBroadcast)
                target = BroadcastAddress;

            // send the factory reset command
            var toSend = config.CreateFactoryResetPacket();
            // No reply is awaited here either.
            _socket.Send(toSend, toSend.Length, new IPEndPoint(target, 50001));
        }

        /// <summary>
        /// The request carries the MAC in its header; the comparison below also drops replies from
        /// other devices, and ignores case, so a lower-case MAC also matches.
        /// </summary>
        public WIZnetDeviceConfig GetConfiguration(string password, string macAddress, int timeoutMs)
        {
            // create the packet bytes
            var toSend = WIZnetDeviceConfig.CreateGetPacket(password, macAddress);

            // broadcast the request
            _socket.Send(toSend, toSend.Length, new IPEndPoint(BroadcastAddress, 50001));

            // Replies that do not match keep the loop running until the deadline.
            var startTime = DateTime.UtcNow;
            while ((DateTime.UtcNow - startTime).TotalMilliseconds < timeoutMs)
            {
                try
                {
                    // receive a packet
                    var groupEP = new IPEndPoint(IPAddress.Any, 0);
                    var receiveBuffer = _socket.Receive(ref groupEP);

                    // parse the packet
                    var found_dev = new WIZnetDeviceConfig(receiveBuffer, groupEP.Address);

                    // return
                    if(string.Equals(found_dev.MACAddress, macAddress, StringComparison.OrdinalIgnoreCase))
                        return found_dev;
                }
                catch (System.Exception)
                {
                    // socket was closed, has timed out, or device is misbehaving
                }
            }
            return null;
        }

        /// <summary>
        /// The request is a plain broadcast scan; all devices may answer and only the one whose
        /// source address equals the given address is returned.
        /// </summary>
        public WIZnetDeviceConfig GetConfiguration(string password, IPAddress address, int timeoutMs)
        {
            // create the packet bytes
            var toSend = WIZnetDeviceConfig.CreateGetPacket(password);

            // broadcast the request
            _socket.Send(toSend, toSend.Length, new IPEndPoint(BroadcastAddress, 50001));

            var startTime = DateTime.UtcNow;
            while ((DateTime.UtcNow - startTime).TotalMilliseconds < timeoutMs)
            {
                try
                {
                    // receive a packet
                    var groupEP = new IPEndPoint(IPAddress.Any, 0);
                    var receiveBuffer = _socket.Receive(ref groupEP);

                    // parse the packet
                    var found_dev = new WIZnetDeviceConfig(receiveBuffer, groupEP.Address);

                    // return
                    if (groupEP.Address.Equals(address))
                        return found_dev;
                }
                catch (System.Exception)
                {
                    // socket was closed, has timed out, or device is misbehaving
                }
            }
            return null;
        }

        /// <summary>
        /// Close also makes any Receive still pending throw, which the loops above catch.
        /// </summary>
        public void Dispose()
        {
            if (_socket != null)
                _socket.Close();
        }
    }
}
