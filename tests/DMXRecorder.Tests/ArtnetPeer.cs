/*
 * Test harness for ArtnetServer over loopback. One UdpClient sends packets to the server's port,
 * and a second socket shares that port through address reuse to hear the server's broadcasts. The
 * constructor and changePort block until an ArtPoll arrives. Tests then send ArtDmx or ArtSync
 * packets and poll for the server's reaction with waitUntil. Dispose stops the server, then closes
 * both sockets.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DMXRecorder.Model;
using LE2.Model.Artnet;
using Xunit;

namespace DMXRecorder.Tests
{
    /// <summary>
    /// Tests that bind Art-Net ports run one at a time.
    /// </summary>
    [CollectionDefinition("UDP", DisableParallelization = true)]
    public class UdpCollection
    {
    }

    /// <summary>
    /// An ArtnetServer started as MainWindow starts it, on the loopback adapter, with a peer that
    /// sends it packets and hears what it broadcasts. The server has bound its socket once its
    /// first ArtPoll is heard.
    /// </summary>
    public sealed class ArtnetPeer : IDisposable
    {
        public readonly ArtnetServer Server = new ArtnetServer();
        /// <summary>
        /// Port 0 lets the OS choose a free local port.
        /// </summary>
        private readonly UdpClient m_sender = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        private UdpClient m_broadcasts;

        public ArtnetPeer(int port)
        {
            // The listener is bound before the server starts, so its first ArtPoll cannot be
            // missed.
            m_broadcasts = listen(port);
            var manager = new NetworkAdapterManager();
            manager.scanForAdapters();
            Server.Port = port;
            Server.start(manager.NetworkAdapters);
            receiveBroadcast(ArtnetServer.ArtNetOpCode.ARTNET_OpPoll);
        }

        public void changePort(int port)
        {
            // The old listener closes first, and the new one is bound before Server.Port changes,
            // so an ArtPoll on the new port arrives after the listener exists.
            m_broadcasts.Close();
            m_broadcasts = listen(port);
            Server.Port = port;
            receiveBroadcast(ArtnetServer.ArtNetOpCode.ARTNET_OpPoll);
        }

        public static UdpClient listen(int port)
        {
            var client = new UdpClient();
            client.ExclusiveAddressUse = false;
            // ReuseAddress, with ExclusiveAddressUse off before Bind, lets this socket share the
            // port with the server's own socket.
            client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            // With this timeout, Receive throws SocketException after 3 s instead of hanging when
            // no matching packet comes.
            client.Client.ReceiveTimeout = 3000;
            client.Client.Bind(new IPEndPoint(IPAddress.Any, port));
            return client;
        }

        public byte[] receiveBroadcast(ArtnetServer.ArtNetOpCode opCode)
        {
            while (true)
            {
                IPEndPoint from = null;
                byte[] data = m_broadcasts.Receive(ref from);
                // The opcode is little-endian in bytes 8 and 9, e.g. 0x00 then 0x20 gives 0x2000;
                // shorter packets and other opcodes are skipped.
                if (data.Length >= 10 && data[8] + (data[9] << 8) == (int)opCode)
                    return data;
            }
        }

        public void send(byte[] packet)
        {
            m_sender.Send(packet, packet.Length, new IPEndPoint(IPAddress.Loopback, Server.Port));
        }

        public void sendDmx(int universe, byte value)
        {
            // The header is followed by 512 channel bytes, each set to value.
            byte[] packet = new byte[ArtnetServer.ARTNET_HEADER_LENGTH + 512];
            Server.generateOutputHeader().CopyTo(packet, 0);
            // Bytes 14 and 15 take the universe's low and high bytes, e.g. universe 300 gives 44
            // and 1.
            packet[14] = (byte)(universe & 0xff);
            packet[15] = (byte)(universe >> 8);
            for (int i = ArtnetServer.ARTNET_HEADER_LENGTH; i < packet.Length; i++)
                packet[i] = value;
            send(packet);
        }

        public static byte[] packet(ArtnetServer.ArtNetOpCode opCode, int length)
        {
            byte[] packet = new byte[length];
            System.Text.Encoding.ASCII.GetBytes(ArtnetServer.ARTNET_TAG).CopyTo(packet, 0);
            packet[8] = (byte)((int)opCode & 0xff);
            packet[9] = (byte)((int)opCode >> 8);
            // Byte 11 is the low byte of the Art-Net protocol version, 14; byte 10 stays 0.
            packet[11] = 14;
            return packet;
        }

        public void sendSync()
        {
            // 14 bytes: tag, opcode and version, with the remaining bytes zero.
            send(packet(ArtnetServer.ArtNetOpCode.ARTNET_OpSync, 14));
        }

        public static void waitUntil(Func<bool> condition)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                // Checks every 10 ms and fails the test with "timed out" after about 3 s.
                Assert.True(clock.ElapsedMilliseconds < 3000, "timed out");
                Thread.Sleep(10);
            }
        }

        public void Dispose()
        {
            // The server stops first, while the test sockets are still open.
            Server.stop();
            m_broadcasts.Close();
            m_sender.Close();
        }
    }
}
