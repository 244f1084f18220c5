/*
 * Exercises the Art-Net server over real UDP on the loopback interface. Each test opens an
 * ArtnetPeer on its own port and sends DMX, ArtSync or poll packets to the server the peer holds.
 * Packets are handled off the test thread, so the test then polls the server's state until the
 * expected change appears. The cases cover which universes are published and when, sync handling
 * and its timeout, per-second statistics, node discovery and output routing, restarting on a new
 * port, error reporting through the status tree, and saved preferences.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using JalromexLED.Model;
using LE2.Model.Artnet;
using Xunit;

namespace DMXRecorder.Tests
{
    /// <summary>
    /// Tests in the same xUnit collection never run in parallel with each other, so the
    /// socket-bound tests here do not race; each still uses a distinct port.
    /// </summary>
    [Collection("UDP")]
    public class ArtnetServerTests
    {
        /// <summary>
        /// Builds a full 512-channel universe with every channel set to value, the shape the
        /// server's data buffers are compared against.
        /// </summary>
        private static byte[] filled(byte value)
        {
            return Enumerable.Repeat(value, 512).ToArray();
        }

        [Fact]
        public void UnsyncedInputPublishesEachFrameOfTheChosenUniverses()
        {
            using (var peer = new ArtnetPeer(16454))
            {
                var server = peer.Server;
                // Only universes 1 and 2 are taken as input here, so universe 5 below falls
                // outside the window.
                server.FirstInputUniverse = 1;
                server.NbInputUniverses = 2;

                // The first frame after the start is published when the next one begins.
                peer.sendDmx(1, 10);
                peer.sendDmx(2, 20);
                // Universe 5 lies outside the input range, so its packet must leave no trace: a
                // zero counter and an untouched back buffer.
                peer.sendDmx(5, 50);
                peer.sendDmx(1, 11);
                peer.sendDmx(2, 21);

                // Reception is asynchronous, so the test waits for the last value to land before
                // checking the others.
                ArtnetPeer.waitUntil(() => server.getUniverseStats(2).data[0] == 21);
                Assert.True(server.HasReceivedDMX);
                Assert.Equal(filled(11), server.getUniverseStats(1).data);
                Assert.Equal(filled(21), server.getUniverseStats(2).data);
                Assert.Equal(0u, server.getUniverseStats(5).counter);
                Assert.Equal(filled(0), server.getUniverseStats(5).dataBackBuffer);
            }
        }

        [Fact]
        public void SyncedInputPublishesOnlyAtArtSyncAfterTheFirstOne()
        {
            using (var peer = new ArtnetPeer(16455))
            {
                var server = peer.Server;
                server.NbInputUniverses = 1;
                // With sync on, DMX data is held back until an ArtSync arrives.
                server.IsInputSynced = true;

                peer.sendDmx(0, 10);
                peer.sendSync();
                // The first ArtSync only ends the wait for sync; the frame sent before it is not
                // published, so data is still all zero.
                ArtnetPeer.waitUntil(() => !server.IsWaitingForFirstSyncPacket);
                Assert.False(server.HasReceivedDMX);
                Assert.Equal(filled(0), server.getUniverseStats(0).data);

                peer.sendDmx(0, 20);
                // The counter reaching 2 proves the second frame was received, yet data stays zero
                // until the next ArtSync.
                ArtnetPeer.waitUntil(() => server.getUniverseStats(0).counter == 2);
                Assert.Equal(filled(0), server.getUniverseStats(0).data);

                peer.sendSync();
                ArtnetPeer.waitUntil(() => server.HasReceivedDMX);
                Assert.Equal(filled(20), server.getUniverseStats(0).data);

                // Without ArtSync for 4 s, frames are published unsynced again.
                Thread.Sleep(4100);
                // Sleeping 4.1 s passes the 4 s timeout with margin; the server then leaves sync
                // mode by itself and this frame is published without any ArtSync.
                peer.sendDmx(0, 30);
                ArtnetPeer.waitUntil(() => server.getUniverseStats(0).data[0] == 30);
                Assert.False(server.IsInputSynced);
            }
        }

        [Fact]
        public void StatsCountPacketsAndFramesOverASecond()
        {
            using (var peer = new ArtnetPeer(16456))
            {
                var server = peer.Server;
                server.NbInputUniverses = 2;
                // Ten frames go to each of universes 0 and 1, while universe 2 gets nothing and
                // serves as the inactive control.
                for (int frame = 0; frame < 10; frame++)
                {
                    peer.sendDmx(0, (byte)frame);
                    peer.sendDmx(1, (byte)frame);
                }
                ArtnetPeer.waitUntil(() => server.getUniverseStats(1).counter == 10);

                // updateStats is called inside the poll because the rates stay zero until it runs
                // after the packets are counted; the 9 to 10 range tolerates one frame fewer than
                // sent.
                ArtnetPeer.waitUntil(() =>
                {
                    server.updateStats();
                    return server.InputFPS != 0;
                });
                Assert.InRange(server.InputFPS, 9, 10);
                Assert.True(server.getUniverseStats(0).isActive);
                Assert.InRange(server.getUniverseStats(1).packetsPerSecond, 9u, 10u);
                Assert.False(server.getUniverseStats(2).isActive);
                Assert.Equal(0u, server.getUniverseStats(2).packetsPerSecond);
            }
        }

        [Fact]
        public void DiscoveredNodeGetsItsUniverseAndPollsAreAnswered()
        {
            using (var peer = new ArtnetPeer(16457))
            using (var node = new UdpClient(new IPEndPoint(IPAddress.Loopback, 16460)))
            {
                var server = peer.Server;
                server.OutputSubnet = 2;
                ArtnetServer.ArtnetServerNode detected = null;
                int detections = 0;
                // The handler records the node and counts calls, so the test can check that the
                // event fires once and passes the same object stored in ServerNodes.
                server.ArtnetNodeDetected += n => { detected = n; detections++; };

                // A 236-byte ArtPollReply built by hand, as a node would send it.
                byte[] reply = ArtnetPeer.packet(ArtnetServer.ArtNetOpCode.ARTNET_OpPollReply, 236);
                // The node's port 16460 is stored low byte first, matching how the server's own
                // port is read back from its answer below.
                reply[0x0e] = 16460 & 0xff;
                reply[0x0f] = 16460 >> 8;
                Encoding.ASCII.GetBytes("Test node").CopyTo(reply, 44);
                reply[0xad] = 1;
                // Both bytes get 0x23; with OutputSubnet 2 the test expects the server to list the
                // node's first universe as 3, and output to it to carry 0x23 in byte 14.
                reply[0xba] = reply[0xbe] = 0x23;
                node.Send(reply, reply.Length, new IPEndPoint(IPAddress.Loopback, server.Port));

                ArtnetPeer.waitUntil(() => server.ServerNodes.Count == 1 && server.ServerNodes[0].universes[0] == 3);
                var found = server.ServerNodes[0];
                Assert.Same(found, detected);
                Assert.Equal(1, detections);
                Assert.Equal("Test node", found.longName);
                Assert.Equal(16460, found.port);

                // An output packet is the server's header followed by 512 channels; byte 100 is
                // marked so the packet received by the node can be recognised.
                byte[] output = new byte[ArtnetServer.ARTNET_HEADER_LENGTH + 512];
                server.generateOutputHeader().CopyTo(output, 0);
                output[100] = 42;
                // Sending to universe 3 must reach the node discovered for it at its advertised
                // port.
                server.sendOutput(3, output);
                // The timeout makes Receive throw after 3 s instead of hanging the test if nothing
                // arrives.
                node.Client.ReceiveTimeout = 3000;
                IPEndPoint from = null;
                byte[] received = node.Receive(ref from);
                Assert.Equal(0x23, received[14]);
                Assert.Equal(42, received[100]);

                byte[] poll = ArtnetPeer.packet(ArtnetServer.ArtNetOpCode.ARTNET_OpPoll, 14);
                node.Send(poll, poll.Length, new IPEndPoint(IPAddress.Loopback, server.Port));
                // The server answers an ArtPoll with its own reply, picked up by the peer as a
                // broadcast; it must carry the server's port and its short and long names at
                // offsets 26 and 44.
                byte[] answer = peer.receiveBroadcast(ArtnetServer.ArtNetOpCode.ARTNET_OpPollReply);
                Assert.Equal(server.Port, answer[0x0e] + (answer[0x0f] << 8));
                Assert.Equal("JalromexRec", Encoding.ASCII.GetString(answer, 26, 11));
                Assert.Equal("Jalromex DMX Recorder", Encoding.ASCII.GetString(answer, 44, 21));

                // Older nodes send shorter replies, without a bind index.
                byte[] older = ArtnetPeer.packet(ArtnetServer.ArtNetOpCode.ARTNET_OpPollReply, 207);
                Encoding.ASCII.GetBytes("Old node").CopyTo(older, 44);
                node.Send(older, older.Length, new IPEndPoint(IPAddress.Loopback, server.Port));
                // The short reply still adds a second node and must not put an error on the
                // status.
                ArtnetPeer.waitUntil(() => server.ServerNodes.Count == 2);
                Assert.False(server.Status.HasErrors);
            }
        }

        [Fact]
        public void ChangingThePortRestartsReceptionThere()
        {
            using (var peer = new ArtnetPeer(16458))
            {
                // After the move, the frames below must be received on the new port for
                // HasReceivedDMX to turn true.
                peer.changePort(16459);
                // The first frame after the restart is published when the next one begins.
                peer.sendDmx(0, 6);
                peer.sendDmx(0, 7);
                ArtnetPeer.waitUntil(() => peer.Server.HasReceivedDMX);
                Assert.Equal(filled(7), peer.Server.getUniverseStats(0).data);
            }
        }

        [Fact]
        public void ErrorsOfTheServerShowInTheWindowStatusUntilCleared()
        {
            var root = new SubsystemStatus();
            var server = new ArtnetServer();
            // The server's status hangs under root so the test can check that errors reach the
            // parent.
            server.Status.Parent = root;
            try
            {
                // An ip that cannot be parsed makes initialization fail, and the test waits for
                // the error to appear on root.
                server.CurNetworkAdapter = new DMXRecorder.Model.NetworkAdapter { ip = "not an address", broadcastIp = "255.255.255.255" };
                ArtnetPeer.waitUntil(() => root.HasErrors);
                // ToString joins the status messages with the given separator, the server's
                // message first and the exception's after it.
                Assert.StartsWith("Error initializing ArtNet server. Network adapter ip: not an address. > ", root.ToString(" > "));

                // Clearing the server's error also clears it from the parent, leaving an empty
                // string.
                server.Status.clearError();
                Assert.False(root.HasErrors);
                Assert.Equal("", root.ToString(" > "));
            }
            finally
            {
                // stop runs even when an assertion fails, so the server does not outlive the test.
                server.stop();
            }
            // formatException joins an exception's message with those of its inner exceptions,
            // outermost first.
            Assert.Equal("outer > inner", SubsystemStatus.formatException(new Exception("outer", new Exception("inner")), " > "));
        }

        [Fact]
        public void SavePreferencesWritesSubnetsAdapterAndPort()
        {
            using (var peer = new ArtnetPeer(16461))
            {
                peer.Server.OutputSubnet = 3;
                var document = new XmlDocument();
                XmlNode node = document.AppendChild(document.CreateElement("artnet"));
                peer.Server.savePreferences(node);
                // Saving twice into the same node must replace the elements rather than append a
                // second set, as the single set in the expected XML shows.
                peer.Server.savePreferences(node);

                // The adapter is written as its ip, and the port is the one the peer opened.
                Assert.Equal("<artnet><inputSubnet>0</inputSubnet><outputSubnet>3</outputSubnet><networkAdapter>127.0.0.1</networkAdapter><port>16461</port></artnet>", document.OuterXml);
            }

            // Started with no adapter, the preferred one is written.
            var idle = new ArtnetServer();
            // Even with an empty adapter list the server records a preferred adapter, and the
            // loopback address is the one saved.
            idle.start(new List<DMXRecorder.Model.NetworkAdapter>());
            var idleDocument = new XmlDocument();
            idle.savePreferences(idleDocument.AppendChild(idleDocument.CreateElement("artnet")));
            Assert.Equal("127.0.0.1", idleDocument.DocumentElement["networkAdapter"].InnerText);
        }
    }
}
