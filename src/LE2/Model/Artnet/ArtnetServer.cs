/*
 * Runs an Art-Net node over UDP. A background thread receives packets, answers polls, tracks other
 * nodes from their poll replies and buffers incoming DMX universes, while callers send DMX output
 * to the nodes mapped to each universe. Setting CurNetworkAdapter stops any running thread and
 * starts receiveThread, which binds the socket, broadcasts a poll and then dispatches each packet
 * by opcode. Universe data goes into each UniverseStats back buffer and is copied to its front
 * buffer on ArtSync or, without sync, when a frame of universes looks complete. m_lockObject
 * guards the socket, node table and routing lists, and InputUniverseBuffersLock guards buffer
 * swaps and clears.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using DMXRecorder.Model;
using JalromexLED.Model;

namespace LE2.Model.Artnet
{
  public class ArtnetServer
  {
      /// <summary>
      /// Size of every per-universe table here: stats, routing lists and the received-universe
      /// flags all use indexes 0 to 511.
      /// </summary>
      public const int MAX_UNIVERSES = 512;

      /// <summary>
      /// Values travel little-endian in bytes 8 and 9 of each packet. fillArtnetHeader writes them
      /// that way and onDataReceived reads them back in the same order, so OpOutput 0x5000 is sent
      /// as byte 8 = 0x00 and byte 9 = 0x50.
      /// </summary>
      public enum ArtNetOpCode
      {
          ARTNET_OpPoll = 0x2000,
          ARTNET_OpPollReply = 0x2100,
          ARTNET_OpOutput = 0x5000,
          ARTNET_OpSync = 0x5200,
          ARTNET_OpAddress = 0x6000,
          ARTNET_OpInput = 0x7000,
          ARTNET_OpTodRequest = 0x8000,
          ARTNET_OpTodData = 0x8100,
          ARTNET_OpTodControl = 0x8200,
          ARTNET_OpRdm = 0x8300,
          ARTNET_OpVideoSetup = 0xa010,
          ARTNET_OpVideoPalette = 0xa020,
          ARTNET_OpVideoData = 0xa040,
          ARTNET_OpMacMaster = 0xf000,
          ARTNET_OpMacSlave = 0xf100,
          ARTNET_OpFirmwareMaster = 0xf200,
          ARTNET_OpFirmwareReply = 0xf300,
          ARTNET_OpIpProg = 0xf800,
          ARTNET_OpIpProgReply = 0xf900,
          ARTNET_OpMedia = 0x9000,
          ARTNET_OpMediaPatch = 0x9100,
          ARTNET_OpMediaControl = 0x9200,
          ARTNET_OpMediaContrlReply = 0x9300
      };

      /// <summary>
      /// onPollReply reads this from byte 200 of a reply, and sendPollReply always advertises
      /// ARTNET_NODE there.
      /// </summary>
      public enum ArtNetServerStyle
      {
	    ARTNET_NODE = 0,
        ARTNET_SERVER = 1,
        ARTNET_MEDIASERVER = 2,
        ARTNET_ROUTE = 3,
        ARTNET_BACKUP = 4,
        ARTNET_CONFIG = 5
      };
     
    const byte ARTNET_PROTOCOL_VERSION_H = 0;
    const byte ARTNET_PROTOCOL_VERSION_L = 14;
    /// <summary>
    /// Number of port slots kept per node and in m_subscribedUniverses. onPollReply clamps a node's
    /// reported port count to this.
    /// </summary>
    const int ARTNET_MAX_PORTS = 4;
    public const int ARTNET_SUBNETS = 16;
    public const int ARTNET_SUBNET_UNIVERSES = 16;
    const string LONGNAME = "Jalromex DMX Recorder";
    const string SHORTNAME = "JalromexRec";
    /// <summary>
    /// Byte offsets inside an ArtPollReply. They are used both to parse other nodes' replies and to
    /// build this node's own reply, so both sides agree on the layout.
    /// </summary>
    const int ARTNET_NBPORTS_OFFSET = 0xAD;
    const int ARTNET_SWIN_OFFSET = 0xBA;
    const int ARTNET_SWOUT_OFFSET = 0xBE;
    const int ARTNET_BINDINDEX_OFFSET = 0xD3;

    public const int DEFAULT_ARTNET_PORT = 0x1936;
    public const string DEFAULT_ARTNET_IP = "2.255.255.255";

    /// <summary>
    /// The trailing NUL is part of the tag, so ARTNET_TAG_BYTES is 8 bytes and the opcode starts at
    /// byte 8.
    /// </summary>
    public const string ARTNET_TAG = "Art-Net\0";
    /// <summary>
    /// Output header layout: tag (8), opcode (2), version (2), sequence, physical, SubUni at 14,
    /// Net at 15, and a big-endian length at 16 and 17. Universe data starts at byte 18.
    /// </summary>
    public const int ARTNET_HEADER_LENGTH = 18;
    byte[] ARTNET_TAG_BYTES;

    /// <summary>
    /// Loop flag for receiveThread. stop sets it and launchThread clears it before starting a new
    /// thread.
    /// </summary>
    bool m_end;
    Thread m_receiveThread;
    UdpClient m_socket;
    /// <summary>
    /// Destination for output to universes that have no mapped node. It is copied from the adapter
    /// when CurNetworkAdapter changes.
    /// </summary>
    string m_artnetBroadcastIp;

    /// <summary>
    /// Size of the window of input universes, starting at FirstInputUniverse, that onOutputPacket
    /// keeps and that a swap copies.
    /// </summary>
    public int NbInputUniverses { get; set; } = 1;
    /// <summary>
    /// When true, the next call to swapInputUniverseBuffers only clears this flag and copies
    /// nothing. clearBuffers and the transition to synced mode set it again.
    /// </summary>
    public bool IsWaitingForFirstSyncPacket { get; set; } = true;
    public object InputUniverseBuffersLock { get; private set; } = new object();
    /// <summary>
    /// Number of completed frame swaps since the last resetCounters. updateStats turns it into
    /// InputFPS.
    /// </summary>
    int m_inputSwapsCount;
    Stopwatch m_updateStopWatch = new Stopwatch();
    Stopwatch m_timeOfLastDataReceived = new Stopwatch();
    Stopwatch m_timeOfLastSync = new Stopwatch();
    UniverseStats[] m_inputUniversesStats;

    /// <summary>
    /// Highest universe index seen in the current unsynced frame, or -1. A packet for a lower index
    /// starts a new frame.
    /// </summary>
    int m_lastreceivedUniverse = -1;
    string m_preferredNetworkAdapterMAC = "127.0.0.1";

    /// <summary>
    /// One slot per port holding a universe number, or -1 for an unused slot. The constructor sets
    /// every slot to -1, and sendPollReply advertises only the slots that are not -1.
    /// </summary>
    int[] m_subscribedUniverses;
    DateTime m_pollStart;
    int m_inputSubnet;
    int m_outputSubnet;
    int m_net;
    /// <summary>
    /// Known nodes keyed by keyForNode (ip, long name and bind index concatenated). SortedList
    /// keeps the keys ordered, so the values come back in key order.
    /// </summary>
    SortedList<string, ArtnetServerNode> m_serverNodes = new SortedList<string, ArtnetServerNode>();
    List<ArtnetServerNode> m_manualNodes = new List<ArtnetServerNode>();
    /// <summary>
    /// Routing table: index is the universe within OutputSubnet, and each list holds the nodes
    /// whose port is set to that universe. sendOutput sends to every node in the list.
    /// </summary>
    List<List<ArtnetServerNode>> m_universeArtnetNodes = new List<List<ArtnetServerNode>>();
    SubsystemStatus m_status = new SubsystemStatus();
    NetworkAdapter m_networkAdapter;
    int m_port = DEFAULT_ARTNET_PORT;
    bool m_isInputSynced;
    /// <summary>
    /// Unsynced framing state: which universes arrived in the current frame and how many distinct
    /// ones there are. A repeat universe or reaching NbInputUniverses ends the frame.
    /// </summary>
    bool[] m_receivedInputUniverses = new bool[MAX_UNIVERSES];
    int m_nbUniqueReceivedInputUniverses;
    object m_lockObject = new object();
    const string UNKNOWN_NODE_NAME = "Unknown";
    /// <summary>
    /// Thrown by sendOutput when the socket rejects a send to one node. It carries that node, whose
    /// isConnected has already been cleared.
    /// </summary>
    public class ArtnetNodeSendException : Exception
    {
        public ArtnetNodeSendException(ArtnetServerNode node, Exception innerException)
            : base("Unable to send data to " + node.ToString(), innerException)
        {
            this.node = node;
        }

        public ArtnetServerNode node;
    }

    /// <summary>
    /// The port slots start at -1 so that sendPollReply advertises none of them until they are set.
    /// createNewHistories allocates the stats and routing lists that every other method indexes
    /// into.
    /// </summary>
    public ArtnetServer()
    {
        ARTNET_TAG_BYTES = Encoding.ASCII.GetBytes(ARTNET_TAG);
        m_subscribedUniverses = new int[ARTNET_MAX_PORTS];
        for (int i = 0; i < ARTNET_MAX_PORTS; i++)
        {
            m_subscribedUniverses[i] = -1;
        }
        createNewHistories();
    }

    /// <summary>
    /// Builds complete new arrays first and assigns the fields only at the end, so the fields never
    /// point at partly built tables. Old stats and node mappings are dropped; Net relies on this
    /// and repopulates the routing lists afterwards.
    /// </summary>
    void createNewHistories()
    {
        UniverseStats[] newInputUniversesStats = new UniverseStats[MAX_UNIVERSES];
        List<List<ArtnetServerNode>> newUniverseServerNodes = new List<List<ArtnetServerNode>>();
        for (int i = 0; i < MAX_UNIVERSES; i++)
        {
            newUniverseServerNodes.Add(new List<ArtnetServerNode>());
            newInputUniversesStats[i] = new UniverseStats(i);
        }
        m_inputUniversesStats = newInputUniversesStats;
        m_universeArtnetNodes = newUniverseServerNodes;
    }

    /// <summary>
    /// Stores the subnets, the adapter MAC (the current adapter, or the remembered preference when
    /// none is set) and the port. The manualNodes element is written only when there are manual
    /// nodes, each with one input entry per port up to its nbPorts.
    /// </summary>
    public void savePreferences(XmlNode node)
    {
        XmlHelpers.setChildValue(node, "inputSubnet", InputSubnet);
        XmlHelpers.setChildValue(node, "outputSubnet", OutputSubnet);
        XmlHelpers.setChildValue(node, "networkAdapter", CurNetworkAdapter != null ? CurNetworkAdapter.mac : m_preferredNetworkAdapterMAC);
        XmlHelpers.setChildValue(node, "port", Port);
        if (m_manualNodes.Count > 0)
        {
            XmlNode manualNodes = XmlHelpers.createChild(node, "manualNodes");
            foreach (ArtnetServerNode serverNode in m_manualNodes)
            {
                XmlNode manualNode = XmlHelpers.createChild(manualNodes, "artnetNode");
                XmlHelpers.setAttribute(manualNode, "ip", serverNode.ip);
                XmlHelpers.setAttribute(manualNode, "port", serverNode.port);
                XmlHelpers.setAttribute(manualNode, "shortname", serverNode.shortName);
                XmlHelpers.setAttribute(manualNode, "longname", serverNode.longName);
                XmlNode inputs = XmlHelpers.createChild(manualNode, "inputs");
                for (int i = 0; i < serverNode.nbPorts; i++)
                {
                    XmlNode input = XmlHelpers.createChild(inputs, "input");
                    XmlHelpers.setAttribute(input, "subnet", serverNode.subnets[i]);
                    XmlHelpers.setAttribute(input, "universe", serverNode.universes[i]);
                }
            }
        }
    }

    /// <summary>
    /// Returns the live object, not a copy, so its buffers and counters keep changing as packets
    /// arrive.
    /// </summary>
    public UniverseStats getUniverseStats(int universe)
    {
        if (universe < 0 || universe >= MAX_UNIVERSES)
        {
            throw new Exception("Invalid universe index: " + universe);
        }
        return m_inputUniversesStats[universe];
    }

    public int FirstInputUniverse{get;set;}

    public int InputSubnet
    {
        get
        {
            return m_inputSubnet;
        }
        set
        {
            // Assigning the same subnet skips the reset, so counters and buffers survive a
            // redundant set.
            if (m_inputSubnet == value)
            {
                return;
            }

            m_inputSubnet = value;
            // Input from the old subnet is dropped: counters reset, buffers cleared, and a poll
            // reply is broadcast so other nodes see the new subnet in this node's report and port
            // bytes.
            resetCounters();
            clearBuffers();
            sendPollReply();
        }
    }

    public int OutputSubnet
    {
        get
        {
            return m_outputSubnet;
        }
        set
        {
            if (m_outputSubnet == value)
            {
                return;
            }

            m_outputSubnet = value;
            // The routing lists depend on OutputSubnet, so they are rebuilt before the new subnet
            // is announced.
            populateUniverseArtnetNodes();
            sendPollReply();
        }
    }

    public bool isInputUniverseActive(int universe)
    {
        if (universe < 0 || universe >= MAX_UNIVERSES)
        {
            throw new Exception("Bad universe");
        }
        return m_inputUniversesStats[universe].isActive;
    }

    public delegate void ArtnetNodeDetectedHandler(ArtnetServerNode node);

    public event ArtnetNodeDetectedHandler ArtnetNodeDetected;

    public delegate void ArtnetNodeChangeHandler(ArtnetServerNode node);

    public event ArtnetNodeChangeHandler ArtnetNodeChange;


    /// <summary>
    /// Only the ip, long name and bind index identify a node here, so a copy carrying those values
    /// also counts as valid.
    /// </summary>
    public bool isValidNode(ArtnetServerNode node)
    {
        lock (m_lockObject)
        {
            return m_serverNodes.ContainsKey(keyForNode(node.ip, node.longName, node.bindIndex));
        }
    }

    /// <summary>
    /// The caller's array must hold a full output header, because byte 14 is overwritten with the
    /// subnet and universe nibbles. For example, subnet 2 and universe 5 give 0x25. If no node is
    /// mapped to the universe, the packet goes once to the adapter's broadcast address.
    /// </summary>
    public void sendOutput(int universe, byte[] data)
    {
        // exception: node disconnected.
        List<ArtnetServerNode> universeNodes = m_universeArtnetNodes[universe];
        bool hasMessageBeenSent = false;
        data[14] = formatSubnetUniverse(OutputSubnet, universe);
        lock (m_lockObject)
        {
            if (m_socket == null)
            {
                return;
            }
            // A send failure throws ArtnetNodeSendException out of this loop, so nodes later in
            // the list get no packet for this call.
            foreach (ArtnetServerNode serverNode in universeNodes)
            {
                hasMessageBeenSent = true;
                sendOutput(serverNode, data);
            }
            if (!hasMessageBeenSent)
            {
                m_socket.Send(data, data.Length, m_artnetBroadcastIp, m_port);
            }
        }
    }

    /// <summary>
    /// isConnected reflects only whether the last send to this node succeeded. The socket is used
    /// as is, so it must already be open.
    /// </summary>
    public void sendOutput(ArtnetServerNode serverNode, byte[] data)
    {
        try
        {
            m_socket.Send(data, data.Length, serverNode.ip, serverNode.port);
            serverNode.isConnected = true;
        }
        catch (SocketException ex)
        {
            serverNode.isConnected = false;
            throw new ArtnetNodeSendException(serverNode, ex);
        }
    }

    public SubsystemStatus Status { get { return m_status; } }
    public string PreferredNetworkAdapterMAC { get { return m_preferredNetworkAdapterMAC; } }
    public NetworkAdapter CurNetworkAdapter
    {
        get
        {
            return m_networkAdapter;
        }
        // A null adapter is ignored. The same adapter object with an unchanged broadcast address
        // is ignored too, so the thread is restarted only when something it depends on has
        // changed.
        set
        {
            try
            {
                if (value == null ||
                    (m_networkAdapter == value &&
                    m_artnetBroadcastIp == value.broadcastIp))
                {
                    return;
                }

                // The old thread and socket must be gone first, because initSocket throws if
                // m_socket is still set.
                stop();
                m_networkAdapter = value;
                m_artnetBroadcastIp = value.broadcastIp;
                launchThread();
            }
            catch (Exception e)
            {
                Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Critical, "Error setting network adapter.", e);
            }
        }
    }
    public int Port
    {
        get
        {
            return m_port;
        }
        // Without an adapter, the value is only stored; the next launchThread binds to it. With an
        // adapter, the socket is rebound at once by restarting the receive thread.
        set
        {
            if (m_port == value)
            {
                return;
            }
            m_port = value;
            if (m_networkAdapter == null)
            {
                return;
            }
            try
            {
                stop();
                launchThread();
            }
            catch (Exception e)
            {
                Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Critical, "Error setting port.", e);
            }
        }
    }

    /// <summary>
    /// Returns a snapshot list taken under the lock, so callers can iterate over it while the
    /// thread adds or removes nodes.
    /// </summary>
    public List<ArtnetServerNode> ServerNodes
    {
        get
        {
            lock (m_lockObject)
            {
                return new List<ArtnetServerNode>(m_serverNodes.Values);
            }
        }
    }

    /// <summary>
    /// Removes the node from the manual list, every routing list and the node table, then raises
    /// ArtnetNodeChange outside the lock. List.Remove matches through ArtnetServerNode.Equals, so
    /// it drops the first entry that compares equal.
    /// </summary>
    public void removeNode(ArtnetServerNode node)
    {
        if (node.isAManualEntry)
        {
            m_manualNodes.Remove(node);
        }
        removeServerNodeFromAllUniverses(node);
        node.isConnected = false;
        lock (m_lockObject)
        {
            int nodeIndex = m_serverNodes.IndexOfKey(keyForNode(node.ip, node.longName, node.bindIndex));
            if (nodeIndex != -1)
            {
                m_serverNodes.RemoveAt(nodeIndex);
            }
        }
        if (ArtnetNodeChange != null)
        {
            ArtnetNodeChange(node);
        }
    }

    /// <summary>
    /// Drops every discovered node, keeping the manual ones, and then broadcasts a poll so live
    /// nodes reply and are added back by onPollReply.
    /// </summary>
    public void refreshServerNodes()
    {
        clearArtnetServerNodes();
        sendPoll();
    }

    /// <summary>
    /// Chooses an adapter through initNetworkAdapters; setting it launches the receive thread.
    /// </summary>
    public void start(List<NetworkAdapter> adapters)
    {
        initNetworkAdapters(adapters);
    }

    /// <summary>
    /// Order matters: the flag stops the loop, closing the socket unblocks a pending Receive, and
    /// Join waits up to 5 s for the thread to exit. m_socket is set to null afterwards so
    /// initSocket can create a new socket.
    /// </summary>
    public void stop()
    {
        m_end = true;
        if (m_receiveThread != null)
        {
            m_receiveThread.Abort();
            lock (m_lockObject)
            {
                if (m_socket != null)
                {
                    m_socket.Close();
                }
            }
            m_receiveThread.Join(5000);
        }
       
        HasReceivedDMX = false;
        m_socket = null;
    }

    /// <summary>
    /// Builds the 18-byte prefix that callers put ahead of universe data for sendOutput. Byte 14 is
    /// overwritten there, and the length is big-endian: 512 becomes byte 16 = 0x02 and byte 17 =
    /// 0x00.
    /// </summary>
    public byte[] generateOutputHeader()
    {
        byte[] header = new byte[ARTNET_HEADER_LENGTH];
        fillArtnetHeader(header, ArtNetOpCode.ARTNET_OpOutput);
        header[10] = ARTNET_PROTOCOL_VERSION_H;
        header[11] = ARTNET_PROTOCOL_VERSION_L;
        header[12] = 0;//sequence, disabled
        header[13] = 0;
        header[14] = 0;
        header[15] = 0;
        ushort l = 512;//length, will be overridden
        header[16] = (byte)(l >> 8);
        header[17] = (byte)(l & 0xff);
        return header;
    }

    /// <summary>
    /// The stats stopwatch starts here, so updateStats measures from the time the thread was
    /// launched.
    /// </summary>
    void launchThread()
    {
        m_end = false;
        m_receiveThread = new Thread(receiveThread);
        m_receiveThread.IsBackground = true;
        m_receiveThread.Start();
        m_updateStopWatch.Start();
    }

    /// <summary>
    /// Packs the subnet into the high nibble and the universe into the low nibble. For example,
    /// subnet 3 and universe 10 give 0x3A.
    /// </summary>
    byte formatSubnetUniverse(int subnet, int universe)
    {
        return (byte)((subnet << 4) + universe);
    }

    /// <summary>
    /// Does nothing until 1 s has passed since the last run. It then turns the counters into rates;
    /// for example, 50 swaps in 1250 ms give InputFPS = round(50 × 0.8) = 40.
    /// </summary>
    public void updateStats()
    {
        if (m_updateStopWatch.ElapsedMilliseconds < 1000)
        {
            return;
        }
        m_updateStopWatch.Stop();
        long elapsedTime = m_updateStopWatch.ElapsedMilliseconds;
        // Keeps the divisor for the rate calculations nonzero.
        if (elapsedTime == 0)
        {
            elapsedTime = 1;
        }
        for (int i = 0; i < MAX_UNIVERSES; i++)
        {
            m_inputUniversesStats[i].updateStats(elapsedTime);
        }
        InputFPS = Math.Round(m_inputSwapsCount * (1000.0 / elapsedTime));


        // Any swap in the window restarts the idle timer. After more than 3 s with no swaps at
        // all, the input buffers are cleared.
        if (m_inputSwapsCount > 0)
        {
            m_timeOfLastDataReceived.Restart();
        }
        else if (m_timeOfLastDataReceived.ElapsedMilliseconds > 3000)
        {
            clearBuffers();
        }

        // Counters are zeroed after each window so that the next rates cover only the next window.
        resetCounters();
        m_updateStopWatch.Restart();
    }

    private void resetCounters()
    {
        for (int i = 0; i < MAX_UNIVERSES; i++)
        {
            m_inputUniversesStats[i].resetCounters();
        }
        m_inputSwapsCount = 0;
    }

    /// <summary>
    /// Zeroes both buffers of every universe and resets the unsynced framing state under the buffer
    /// lock. It also re-arms IsWaitingForFirstSyncPacket, so the next swap request only clears that
    /// flag.
    /// </summary>
    public void clearBuffers()
    {
        lock (InputUniverseBuffersLock)
        {
            for (int i = 0; i < MAX_UNIVERSES; i++)
            {
                m_inputUniversesStats[i].clearBuffers();
            }
            Array.Clear(m_receivedInputUniverses, 0, m_receivedInputUniverses.Length);
            m_nbUniqueReceivedInputUniverses = 0;
            m_lastreceivedUniverse = -1;
            HasReceivedDMX = false;
            IsWaitingForFirstSyncPacket = true;
            m_timeOfLastDataReceived.Restart();
        }
    }

    /// <summary>
    /// Body of the background thread. It opens the socket, resets the input state, polls for nodes,
    /// then blocks on Receive until m_end is set. A failing packet records an error and the loop
    /// carries on, while a failed socket or failed poll ends the thread.
    /// </summary>
    void receiveThread()
    {
        if (!initSocket())
        {
            return;
        }

        resetCounters();
        clearBuffers();

        try
        {
            refreshServerNodes();
        }
        catch (Exception e)
        {
            Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Critical, "Error refreshing nodes.", e);
            return;
        }
        
        IPEndPoint endPoint = null;
        while (!m_end)
        {
            try
            {
                byte[] data = m_socket.Receive(ref endPoint);
                onDataReceived(data, endPoint);
                // A packet handled without error clears any error recorded before it.
                Status.clearError();
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception e)
            {
                Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Critical, "Error receiving ArtNet.", e);
            }
        }
    }

    /// <summary>
    /// Must run with m_socket null, which stop guarantees. The socket binds to the adapter's ip and
    /// m_port with address reuse, so other programs can share the port. Any error is recorded in
    /// Status, the socket is closed, and false is returned.
    /// </summary>
    bool initSocket()
    {
        lock (m_lockObject)
        {
            if (m_socket != null)
            {
                throw new Exception("Socket should be closed");
            }

            try
            {
                IPEndPoint endPoint = new IPEndPoint(IPAddress.Parse(CurNetworkAdapter.ip), m_port);
                m_socket = new UdpClient();
                m_socket.ExclusiveAddressUse = false;
                m_socket.EnableBroadcast = true;
                // Sends that cannot finish within 100 ms fail instead of blocking the caller while
                // it holds m_lockObject.
                m_socket.Client.SendTimeout = 100;
                m_socket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                m_socket.Client.Bind(endPoint);
                Status.clearError();
            }
            catch (SocketException ex)
            {
                if (ex.SocketErrorCode == SocketError.AddressAlreadyInUse)
                {
                    m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Critical, "Port already in use.", "The port " + m_port.ToString() + " is already used by another service. Make sure OSC or TUIO isn't using it.");
                }
                else
                {
                    m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Critical, "Error setting network adapter.", ex);
                }
            }
            catch (Exception e)
            {
                Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Critical, "Error initializing ArtNet server. Network adapter ip: " + CurNetworkAdapter.ip + ".", e);
            }

            // Checks Status rather than a local flag. The clearError call on success makes this
            // true only for an error raised during this setup.
            if (Status.HasErrors)
            {
                if (m_socket != null)
                {
                    m_socket.Close();
                    m_socket = null;
                }
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// With an empty list, an error is recorded and no adapter is set. Otherwise adapters are
    /// checked in order: a MAC equal to the preferred one wins and stops the search. An adapter
    /// whose first address byte is 2 replaces the current choice. A non-loopback adapter replaces a
    /// loopback choice. If nothing matches, the first adapter is used.
    /// </summary>
    void initNetworkAdapters(List<NetworkAdapter> adapters)
    {
        if (adapters.Count == 0)
        {
            Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Critical, "No network adapter found.", "Please setup at least one network adapter in order to be able to use ArtNet.");
            return;
        }
        NetworkAdapter defaultAdapter = adapters[0];

        foreach (NetworkAdapter networkAdapter in adapters)
        {
            if (networkAdapter.mac == m_preferredNetworkAdapterMAC)
            {
                defaultAdapter = networkAdapter;
                break;
            }

            if (networkAdapter.ipBytes[0] == 2)
            {
                defaultAdapter = networkAdapter;
                continue;
            }

            if (defaultAdapter.type == System.Net.NetworkInformation.NetworkInterfaceType.Loopback &&
                networkAdapter.type != System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
            {
                defaultAdapter = networkAdapter;
                continue;
            }
        }

        CurNetworkAdapter = defaultAdapter;
    }

    /// <summary>
    /// Packets without the 8-byte tag are ignored. An ArtSync marks the input as synced and
    /// requests a swap. Opcodes not listed in the switch are ignored.
    /// </summary>
    void onDataReceived(byte[] data, IPEndPoint endPoint)
    {
        if (!isArtnetPacket(data))
        {
            return;
        }

        ArtNetOpCode opCode = (ArtNetOpCode)((data[ARTNET_TAG_BYTES.Length + 1] << 8) +
           data[ARTNET_TAG_BYTES.Length]);

        switch (opCode)
        {
            case ArtNetOpCode.ARTNET_OpPoll:
                onPoll(data);
                break;
            case ArtNetOpCode.ARTNET_OpPollReply:
                onPollReply(data, endPoint);
                break;
            case ArtNetOpCode.ARTNET_OpOutput:
                onOutputPacket(data, endPoint);
                break;
            case ArtNetOpCode.ARTNET_OpSync:
                IsInputSynced = true;
                swapInputUniverseBuffers();
                break;
        }
    }

    /// <summary>
    /// The copied range is clamped to the table. For example, FirstInputUniverse 510 and
    /// NbInputUniverses 4 give min(512, 514) − 1 = 511, so universes 510 and 511 are copied. After
    /// a swap, the framing flags reset, the frame counts toward InputFPS and HasReceivedDMX becomes
    /// true.
    /// </summary>
    private void swapInputUniverseBuffers()
    {
        lock (InputUniverseBuffersLock)
        {
            if (IsWaitingForFirstSyncPacket)
            {
                IsWaitingForFirstSyncPacket = false;
                return;
            }
            for (int i = FirstInputUniverse; i <= Math.Min(MAX_UNIVERSES, FirstInputUniverse + NbInputUniverses) - 1; i++)
            {
                m_inputUniversesStats[i].swapDataBuffers();
            }
            Array.Clear(m_receivedInputUniverses, 0, m_receivedInputUniverses.Length);
            m_nbUniqueReceivedInputUniverses = 0;
            m_lastreceivedUniverse = -1;
            m_inputSwapsCount++;
            HasReceivedDMX = true;
        }
    }

    public double InputFPS { get; set; }

    public bool IsInputSynced
    {
        get
        {
            return m_isInputSynced;
        }
        set
        {
            // Each ArtSync sets this again, which restarts the time that onOutputPacket checks.
            if (value)
            {
                m_timeOfLastSync.Restart();
            }
            if (m_isInputSynced == value)
            {
                return;
            }

            m_isInputSynced = value;
            // Entering synced mode re-arms IsWaitingForFirstSyncPacket. The ArtSync that triggers
            // the switch therefore only clears that flag, and the copying starts from the next
            // ArtSync.
            if (m_isInputSynced)
            {
                IsWaitingForFirstSyncPacket = true;
            }
        }
    }

    /// <summary>
    /// Compares only the first 8 bytes with the tag.
    /// </summary>
    bool isArtnetPacket(byte[] data)
    {
        for (int i = 0; i < ARTNET_TAG_BYTES.Length; i++)
        {
            if (data[i] != ARTNET_TAG_BYTES[i])
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Recognises this node's own broadcast poll reply coming back to it, by its source address,
    /// port and long name, so it is not listed as another node.
    /// </summary>
    bool isEndPointMyself(IPEndPoint endPoint, string longName)
    {
        return endPoint.Address.ToString() == CurNetworkAdapter.ip &&
            endPoint.Port == m_port &&
            longName == LONGNAME;
    }

    public int Net
    {
        get
        {
            return m_net;
        }
        // Changing Net discards all universe stats and mappings through createNewHistories, then
        // rebuilds the routing lists from the known nodes.
        set
        {
            if (m_net == value)
            {
                return;
            }
            m_net = value;
            createNewHistories();
            populateUniverseArtnetNodes();
        }
    }

    public bool HasReceivedDMX { get; set; }

    void onOutputPacket(byte[] data, IPEndPoint endPoint)
    {
        if (data.Length <= ARTNET_HEADER_LENGTH)
        {
            return;
        }

        // The linear universe joins Net (byte 15), subnet and universe. For example, byte 14 =
        // 0x25 and byte 15 = 1 give 256 + 32 + 5 = 293.
        int universe = data[14] & 0xF;
        int subnet = (data[14] & 0xF0) >> 4;
        int linearUniverse = (data[15] << 8) + (subnet << 4) + universe;

        // Ignore the input universes that are not required.
        if (linearUniverse < FirstInputUniverse || linearUniverse >= (FirstInputUniverse + NbInputUniverses) ||
            linearUniverse >= MAX_UNIVERSES)
        {
            return;
        }

        // The length is big-endian. A zero length means the rest of the packet is taken as data,
        // and packets shorter than the stated length are dropped.
        int dataLength = (data[16] << 8) + data[17];
        if (dataLength == 0)
        {
            dataLength = data.Length - ARTNET_HEADER_LENGTH;
        }
        if (data.Length < ARTNET_HEADER_LENGTH + dataLength)
        {
            return;
        }

        // if we are not slaving on sync signal, we need to have the capabilitiy of buffering the last 2 packets in order not to lose frames.
        // we determine that a new input packet should be launched when we receive an already received universe (we restart from the first input universe)
        // Without an ArtSync for 4 s, the input goes back to unsynced framing.
        if (IsInputSynced && m_timeOfLastSync.ElapsedMilliseconds > 4000)
        {
            IsInputSynced = false;
        }
        // Unsynced framing with NbInputUniverses 3: universes 0, 1 and 2 arriving reaches the
        // count and swaps. Universes 0 and 1 followed by 0 again swap because 0 was already seen.
        // Universe 2 followed by 0 swaps because 0 is below the last index.
        if (!IsInputSynced)
        {
            if (m_receivedInputUniverses[linearUniverse] || linearUniverse < m_lastreceivedUniverse)
            {
                swapInputUniverseBuffers();
            }

            if (!m_receivedInputUniverses[linearUniverse])
            {
                m_nbUniqueReceivedInputUniverses++;
                m_receivedInputUniverses[linearUniverse] = true;
            }
        }

        UniverseStats stats = m_inputUniversesStats[linearUniverse];
        stats.counter++;
        // Data goes only into the back buffer; the front buffer changes only in swapDataBuffers.
        // The copy is bounded by the back buffer's 512 bytes.
        Buffer.BlockCopy(data, ARTNET_HEADER_LENGTH, stats.dataBackBuffer, 0, dataLength);
        m_lastreceivedUniverse = linearUniverse;
        if (!IsInputSynced && m_nbUniqueReceivedInputUniverses >= NbInputUniverses)
        {
            swapInputUniverseBuffers();
        }
    }

    /// <summary>
    /// Any ArtPoll, including this node's own broadcast poll coming back, triggers a broadcast
    /// reply.
    /// </summary>
    void onPoll(byte[] data)
    {
        m_pollStart = DateTime.Now;
        sendPollReply();

    }

    void onPollReply(byte[] data, IPEndPoint endPoint)
    {
        // Shorter replies cannot hold the fields read below, up to the style at byte 200. Older
        // nodes send no bind index at 0xD3, which then counts as 0.
        if (data.Length < 201)
        {
            return;
        }

        // Names are fixed-width ASCII fields that end at the first zero byte: 18 bytes for the
        // short name and 64 for the long name.
        string shortName = extractStringFromPollReply(data, 26, 18);
        string longName = extractStringFromPollReply(data, 44, 64);
        if (isEndPointMyself(endPoint, longName))
        {
            return;
        }

        string ip = endPoint.Address.ToString();
        byte bindIndex = data.Length > ARTNET_BINDINDEX_OFFSET ? data[ARTNET_BINDINDEX_OFFSET] : (byte)0;
        // Finds or creates the node for this ip, name and bind index. A newly created node has
        // already raised ArtnetNodeDetected and had isNew cleared there, so its first reply
        // usually reaches ArtnetNodeChange.
        ArtnetServerNode node = getServerNodeByIp(ip, longName, bindIndex);
        // Manual entries keep the settings they were configured with; replies never overwrite
        // them.
        if (node.isAManualEntry)
        {
            return;
        }
        bool isChanged = false;

        // The port field is low byte first, matching what sendPollReply writes. For example, bytes
        // 0x10 and 0x02 give 0x0210 = 528. Zero falls back to the default port.
        int ArtnetPort = data[14] + (data[15] << 8);
        if (ArtnetPort == 0)
        {
            ArtnetPort = DEFAULT_ARTNET_PORT;
        }
        node.port = ArtnetPort;

        node.isConnected = true;
        node.lastPollReply = DateTime.Now;
        string report = extractStringFromPollReply(data, 108, 64);
        if (shortName != node.shortName ||
            longName != node.longName ||
            report != node.report)
        {
            isChanged = true;
        }

        node.shortName = shortName;
        node.longName = longName;
        node.report = report;

        int nbPorts = data[ARTNET_NBPORTS_OFFSET];
        // Only ARTNET_MAX_PORTS ports are tracked.
        if (nbPorts > ARTNET_MAX_PORTS)
        {
            nbPorts = ARTNET_MAX_PORTS;
        }

        node.nbPorts = nbPorts;
        for (int p = 0; p < ARTNET_MAX_PORTS; p++)
        {
            int subnet = -1;
            int universe = -1;
            // A port counts as mapped only when its SwIn and SwOut bytes agree. Otherwise it and
            // the slots beyond nbPorts become -1 for both subnet and universe.
            if (p < nbPorts)
            {
                int inSubnet = (data[ARTNET_SWIN_OFFSET + p] & 0xF0) >> 4;
                int inUniverse = data[ARTNET_SWIN_OFFSET + p] & 0xF;
                int outSubnet = (data[ARTNET_SWOUT_OFFSET + p] & 0xF0) >> 4;
                int outUniverse = data[ARTNET_SWOUT_OFFSET + p] & 0xF;
                if (inSubnet == outSubnet &&
                    inUniverse == outUniverse)
                {
                    subnet = inSubnet;
                    universe = inUniverse;
                }
            }
            // The routing lists are updated only for changed ports. The old mapping is removed if
            // it was on OutputSubnet, and the new mapping is added if it is on OutputSubnet.
            if (node.subnets[p] != subnet ||
                node.universes[p] != universe)
            {
                if (node.subnets[p] == OutputSubnet)
                {
                    removeServerNodeFromUniverses(node, node.universes[p]);
                }
                if (subnet == OutputSubnet)
                {
                    addServerNodeToUniverses(node, universe);
                }
                isChanged = true;
            }
            node.subnets[p] = subnet;
            node.universes[p] = universe;
        }
        node.style = (ArtNetServerStyle)data[200];
        if (node.isNew)
        {
            if (ArtnetNodeDetected != null)
            {
                ArtnetNodeDetected(node);
            }
            node.isNew = false;
        }
        else if (isChanged && ArtnetNodeChange != null)
        {
            ArtnetNodeChange(node);
        }

    }

    void removeServerNodeFromAllUniverses(ArtnetServerNode serverNode)
    {
        lock (m_lockObject)
        {
            foreach (List<ArtnetServerNode> serverNodes in m_universeArtnetNodes)
            {
                serverNodes.Remove(serverNode);
            }
        }
    }

    /// <summary>
    /// A universe of -1 marks an unmapped port and is skipped. Removal matches through Equals.
    /// </summary>
    void removeServerNodeFromUniverses(ArtnetServerNode serverNode, int universe)
    {
        if (universe == -1)
        {
            return;
        }

        lock (m_lockObject)
        {
            m_universeArtnetNodes[universe].Remove(serverNode);
        }
    }

    /// <summary>
    /// Adds the node to the list of each mapped port on OutputSubnet, checking ports 0 to nbPorts −
    /// 1.
    /// </summary>
    void addServerNodeToUniverses(ArtnetServerNode serverNode)
    {
        lock (m_lockObject)
        {
            for (int p = 0; p < serverNode.nbPorts; p++)
            {
                if (serverNode.universes[p] != -1 && serverNode.subnets[p] == OutputSubnet)
                {
                    addServerNodeToUniverses(serverNode, serverNode.universes[p]);
                }
            }
        }
    }

    /// <summary>
    /// The Contains check keeps a node from being listed twice for the same universe through this
    /// path.
    /// </summary>
    void addServerNodeToUniverses(ArtnetServerNode serverNode, int universe)
    {
        if (universe == -1)
        {
            return;
        }

        lock (m_lockObject)
        {
            if (!m_universeArtnetNodes[universe].Contains(serverNode))
            {
                m_universeArtnetNodes[universe].Add(serverNode);
            }
        }
    }

    /// <summary>
    /// Rebuilds every routing list from scratch from the node table for the current OutputSubnet.
    /// Callers use it after OutputSubnet or Net changes.
    /// </summary>
    void populateUniverseArtnetNodes()
    {
        lock (m_lockObject)
        {
            foreach (List<ArtnetServerNode> serverNodes in m_universeArtnetNodes)
            {
                serverNodes.Clear();
            }
            foreach (ArtnetServerNode serverNode in m_serverNodes.Values)
            {
                for (int p = 0; p < serverNode.nbPorts; p++)
                {
                    if (serverNode.subnets[p] == OutputSubnet &&
                        serverNode.universes[p] != -1)
                    {
                        m_universeArtnetNodes[serverNode.universes[p]].Add(serverNode);
                    }
                }
            }
        }
    }

    void clearArtnetServerNodes()
    {
        lock (m_lockObject)
        {
            // removeNode takes the same lock again, which a Monitor allows on the same thread. It
            // also removes the entry from m_serverNodes, so i steps back to visit the entry that
            // moved into this index.
            for (int i = 0; i < m_serverNodes.Count; i++)
            {
                ArtnetServerNode serverNode = m_serverNodes.Values[i];
                if (!serverNode.isAManualEntry)
                {
                    removeNode(serverNode);
                    i--;
                }
            }
        }
    }

    /// <summary>
    /// Returns the first node with this ip under any name. If there is none, it creates a
    /// placeholder named Unknown with bind index 0.
    /// </summary>
    ArtnetServerNode getServerNodeByIp(string ip)
    {
        ArtnetServerNode serverNode = m_serverNodes.FirstOrDefault(s => s.Value.ip == ip).Value;
        if (serverNode == null)
        {
            serverNode = getServerNodeByIp(ip, UNKNOWN_NODE_NAME, 0);
        }
        return serverNode;
    }

    /// <summary>
    /// Looks up the node by composite key, creating and registering it if missing. The new node
    /// raises ArtnetNodeDetected at once while it still has default fields, and isNew is then
    /// cleared.
    /// </summary>
    ArtnetServerNode getServerNodeByIp(string ip, string longName, byte bindIndex)
    {
        ArtnetServerNode serverNode = null;
        string key = keyForNode(ip, longName, bindIndex);
        if (m_serverNodes.ContainsKey(key))
        {
            serverNode = m_serverNodes[key];
        }
        else
        {
            serverNode = new ArtnetServerNode();
            serverNode.ip = ip;
            serverNode.longName = longName;
            serverNode.bindIndex = bindIndex;
            lock (m_lockObject)
            {
                m_serverNodes.Add(key, serverNode);
                // When a real name arrives for an ip, Unknown placeholders for that ip are
                // dropped, so only the named node stays in the table.
                if (longName != UNKNOWN_NODE_NAME)
                {
                    // Remove nodes with the same ip whose name is unknown.
                    foreach (var serverNodeEntry in m_serverNodes.Where((s) => s.Value.ip == ip && s.Value.longName == UNKNOWN_NODE_NAME).ToList())
                    {
                        m_serverNodes.Remove(serverNodeEntry.Key);
                    }
                }
                if (ArtnetNodeDetected != null)
                {
                    ArtnetNodeDetected(serverNode);
                }
                serverNode.isNew = false;
            }
        }
        return serverNode;
    }

    /// <summary>
    /// Plain concatenation of ip, long name and bind index; for example, long name Node with bind
    /// index 1 adds Node1 after the ip.
    /// </summary>
    string keyForNode(string ip, string longName, int bindIndex)
    {
        return ip + longName + bindIndex.ToString();
    }

    /// <summary>
    /// Reads at most length bytes and stops at the first zero byte. The field must lie inside data.
    /// </summary>
    string extractStringFromPollReply(byte[] data, int offset, int length)
    {
        int end = offset + length;
        for (int i = offset; i < offset + length; i++)
        {
            if (data[i] == 0)
            {
                end = i;
                break;
            }
        }
        return Encoding.ASCII.GetString(data, offset, end - offset).Replace("\0", "");
    }

    /// <summary>
    /// Builds a 14-byte ArtPoll with the TalkToMe and Priority bytes at zero and broadcasts it. It
    /// does nothing when no socket is open.
    /// </summary>
    void sendPoll()
    {
        byte[] header = new byte[14];
        fillArtnetHeader(header, ArtNetOpCode.ARTNET_OpPoll);
        header[10] = ARTNET_PROTOCOL_VERSION_H;
        header[11] = ARTNET_PROTOCOL_VERSION_L;
        header[12] = 0;//TalkToMe
        header[13] = 0;//Priority
        broadcast(header);
    }

    void fillArtnetHeader(byte[] header, ArtNetOpCode opCode)
    {
        ARTNET_TAG_BYTES.CopyTo(header, 0);
        header[8] = (byte)((int)opCode & 0xff);
        header[9] = (byte)((int)opCode >> 8);
    }

    /// <summary>
    /// Builds the 236-byte ArtPollReply announcing this node: its ip at bytes 10 to 13, the port
    /// low byte first at 14 and 15, both names, a status report at 108, its ports, its style and
    /// its MAC at 201. Without an adapter, nothing is sent.
    /// </summary>
    void sendPollReply()
    {
        byte[] replyHeader = new byte[236];
        fillArtnetHeader(replyHeader, ArtNetOpCode.ARTNET_OpPollReply);
        NetworkAdapter networkAdapter = CurNetworkAdapter;
        if (networkAdapter == null)
        {
            return;
        }

        networkAdapter.ipBytes.CopyTo(replyHeader, 10);
        replyHeader[0x0e] = (byte)(m_port & 0xff);
        replyHeader[0x0f] = (byte)(m_port >> 8);

        replyHeader[0x12] = 0;
        replyHeader[0x13] = 0;
        replyHeader[0x14] = 0xff;
        replyHeader[0x15] = 0xff;
        replyHeader[0x17] = 0xf0;
        Encoding.ASCII.GetBytes(SHORTNAME).CopyTo(replyHeader, 26);
        Encoding.ASCII.GetBytes(LONGNAME).CopyTo(replyHeader, 44);

        // The report states both subnets and appends flags for errors and warnings, so other nodes
        // can see the state of this subsystem.
        string report = String.Format("Input subnet: {0} Output subnet: {1}.", InputSubnet, OutputSubnet);
        if (m_status.HasErrors)
        {
            report += " Has errors.";
        }
        if (m_status.HasWarnings)
        {
            report += " Has warnings.";
        }
        Encoding.ASCII.GetBytes(report).CopyTo(replyHeader, 108);


        // send subscribed universes
        replyHeader[0x0ae] = 0x45;//port types (DMX512)
        replyHeader[0x0af] = 0x45;//port types (DMX512)
        replyHeader[0x0b0] = 0x45;//port types (DMX512)
        replyHeader[0x0b1] = 0x45;//port types (DMX512)

        int nbSubscribedUniverses = 0;
        for (int i = 0; i < m_subscribedUniverses.Length; i++)
        {
            if (m_subscribedUniverses[i] != -1)
            {
                nbSubscribedUniverses++;
                replyHeader[ARTNET_SWIN_OFFSET + i] = formatSubnetUniverse(InputSubnet, m_subscribedUniverses[i]);
                replyHeader[ARTNET_SWOUT_OFFSET + i] = formatSubnetUniverse(InputSubnet, m_subscribedUniverses[i]);
            }
        }
        replyHeader[0x00ac] = 0x00;//numbports high byte
        // With no subscribed slots, the port count is zero, but the first SwIn and SwOut bytes
        // still carry universes 0 and 1 of the input subnet.
        if (nbSubscribedUniverses > 0)
        {
            replyHeader[ARTNET_NBPORTS_OFFSET] = (byte)nbSubscribedUniverses;
        }
        else
        {
            replyHeader[ARTNET_NBPORTS_OFFSET] = 0x00;//numbports low byte
            replyHeader[ARTNET_SWIN_OFFSET] = formatSubnetUniverse(InputSubnet, 0); //swin
            replyHeader[ARTNET_SWOUT_OFFSET] = formatSubnetUniverse(InputSubnet, 1); //swout
        }
        replyHeader[200] = (byte)ArtNetServerStyle.ARTNET_NODE;
        networkAdapter.macBytes.CopyTo(replyHeader, 201);

        broadcast(replyHeader);
    }

    /// <summary>
    /// Sends to the limited broadcast address on m_port under the socket lock. It is a no-op while
    /// no socket is open.
    /// </summary>
    void broadcast(byte[] data)
    {
        lock (m_lockObject)
        {
            if (m_socket != null)
            {
                m_socket.Send(data, data.Length, "255.255.255.255", m_port);
            }
        }
    }

    /// <summary>
    /// A remote Art-Net node as learned from its poll replies or from manual entries. The universes
    /// and subnets arrays are indexed by port slot, and -1 means unmapped.
    /// </summary>
    public class ArtnetServerNode
    {
        public const string UNKNOWNNAME = "Unknown";
        public bool isAManualEntry;
        public byte bindIndex;
        public int nbPorts;
        public bool isNew = true;
        public bool isConnected = true;
        public DateTime lastPollReply = DateTime.Now;
        public string shortName = UNKNOWNNAME;
        public string longName = UNKNOWNNAME;
        public string ip = "";
        public int port = DEFAULT_ARTNET_PORT;
        public ArtNetServerStyle style = ArtNetServerStyle.ARTNET_SERVER;
        public string report = "";
        public int[] universes = new int[MAX_UNIVERSES];
        public int[] subnets = new int[MAX_UNIVERSES];
        public UniverseStats[] universeActivities = new UniverseStats[MAX_UNIVERSES];

        public ArtnetServerNode()
        {
            for (int i = 0; i < universes.Length; i++)
            {
                universes[i] = -1;
                subnets[i] = -1;
            }
            for (int i = 0; i < universeActivities.Length; i++)
            {
                universeActivities[i] = new UniverseStats(i);
                universeActivities[i].lastSenderNode = this;
            }
        }

        public void updateStats(long elapsedMs)
        {
            for (int i = 0; i < universeActivities.Length; i++)
            {
                universeActivities[i].isActive = universeActivities[i].counter != 0;
                universeActivities[i].packetsPerSecond = (uint)Math.Round(universeActivities[i].counter * (1000.0 / elapsedMs));
                universeActivities[i].hasMultipleSenders = universeActivities[i].senderCounter != 0;
            }
        }

        public void resetCounters()
        {
            for (int i = 0; i < universeActivities.Length; i++)
            {
                universeActivities[i].resetCounters();
            }
        }

        /// <summary>
        /// Nodes are equal when ip and port match and the short names match, with Unknown matching
        /// any name. GetHashCode uses only ip, so equal nodes always hash alike.
        /// </summary>
        public override bool Equals(object obj)
        {
            ArtnetServerNode other = obj as ArtnetServerNode;
            if (other == null)
            {
                return false;
            }
            return ip == other.ip &&
                port == other.port &&
                (shortName == other.shortName || shortName == UNKNOWNNAME || other.shortName == UNKNOWNNAME);
        }

        public override int GetHashCode()
        {
            return ip.GetHashCode();
        }

        public override string ToString()
        {
            string text = longName + " (" + ip + ")";
            if (nbPorts > 0)
            {
                text = text + ". Inputs: " + formatInputString();
            }
            return text;
        }

        /// <summary>
        /// Lists subnet:universe pairs for each slot whose universe is not -1, separated by commas,
        /// for example "0:1, 0:2". With no such slot, it returns "not subscribed.".
        /// </summary>
        public string formatInputString()
        {
            string text = "";
            int nbInputs = 0;
            if (nbPorts > 0)
            {
                for (int i = 0; i < universes.Length; i++)
                {
                    if (universes[i] != -1)
                    {
                        if (nbInputs > 0)
                        {
                            text += ", ";
                        }
                        text += String.Format("{0}:{1}", subnets[i], universes[i]);
                        nbInputs++;
                    }
                }
            }
            if (nbInputs == 0)
            {
                text = "not subscribed.";
            }
            return text;
        }

        /// <summary>
        /// Copies identity, status and the first nbPorts port mappings. Slots beyond the source's
        /// nbPorts keep their old values.
        /// </summary>
        public void copyFrom(ArtnetServerNode node)
        {
            shortName = node.shortName;
            longName = node.longName;
            isConnected = node.isConnected;
            ip = node.ip;
            port = node.port;
            style = node.style;
            report = node.report;
            nbPorts = node.nbPorts;
            for (int i = 0; i < node.nbPorts; i++)
            {
                universes[i] = node.universes[i];
                subnets[i] = node.subnets[i];
            }
        }
    }

    /// <summary>
    /// Per-universe state: counters for rates and a double buffer. Incoming data fills
    /// dataBackBuffer, and swapDataBuffers copies it into data.
    /// </summary>
    public class UniverseStats
    {
        public ArtnetServerNode lastSenderNode;
        public uint senderCounter;
        public bool hasMultipleSenders;
        public uint counter;
        public uint packetsPerSecond;
        public bool isActive;
        public int id;
        public int subnet;
        public byte[] data = new byte[512];
        public byte[] dataBackBuffer = new byte[512];

        public UniverseStats(int id)
        {
            this.id = id;
        }

        /// <summary>
        /// elapsedMs must be nonzero. For example, 80 packets in 2000 ms give round(80 × 0.5) = 40
        /// packets per second.
        /// </summary>
        public void updateStats(long elapsedMs)
        {
            isActive = counter != 0;
            hasMultipleSenders = senderCounter != 0;
            packetsPerSecond = (uint)Math.Round(counter * (1000.0 / elapsedMs));
        }

        public void resetCounters()
        {
            senderCounter = 0;
            counter = 0;
        }

        public void clearBuffers()
        {
            Array.Clear(data, 0, data.Length);
            Array.Clear(dataBackBuffer, 0, dataBackBuffer.Length);
            lastSenderNode = null;
            hasMultipleSenders = false;
        }

        /// <summary>
        /// Copies rather than exchanges, so dataBackBuffer keeps its contents and a universe
        /// missing from the next frame repeats its last values.
        /// </summary>
        public void swapDataBuffers()
        {
            Buffer.BlockCopy(dataBackBuffer, 0, data, 0, data.Length);
        }
    }

    public class SubnetStats
    {
        public uint counter;
        public uint packetsPerSecond;
        public bool isActive;
    }

  }
}
