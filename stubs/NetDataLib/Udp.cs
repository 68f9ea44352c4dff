// Working replacement of the NetDataLib network library, written from its callers in this engine:
// UDP send jobs (ServerFacade) and receive jobs (ClientFacade). A job is named; a send job holds
// destinations (udp://address:port/), a receive job the addresses it accepts packets from on a port.
// One IPv4 socket listens on each port for all receive jobs on it. Receive jobs for a link box read
// SimPackets (layout in Packets.cs) and hand them on as DataPackets.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using VoiceConfTypes;

namespace NetDataLib
{
    /// <summary>
    /// A service offered by this computer: its name, contents and formatters.
    /// </summary>
    public class ServiceData
    {
        public string mName;
        public ContentsType mContentsType;
        public FormatterType[] mFormatterTypeList;
    }

    /// <summary>
    /// Counters of a job: addresses in it, packets sent, packets received, and its name.
    /// </summary>
    public class JobData
    {
        public long mJobsTotalCounter;
        public long mSendTotalCounter;
        public long mReceiveTotalCounter;
        public string mName;
    }

    /// <summary>
    /// A send job (with a UdpSender) or a receive job (with a delegate and the addresses it accepts).
    /// </summary>
    public class DataTransmitJob
    {
        internal readonly string mName;
        internal readonly UdpSender mSender;
        internal readonly List<IPEndPoint> mAddresses = new List<IPEndPoint>();
        internal DataPacketDelegate mCallback;
        internal bool mIsLinkBox;
        internal long mReceived;
        internal long mErrors;

        internal DataTransmitJob(string name, UdpSender sender)
        {
            mName = name;
            mSender = sender;
        }

        /// <summary>
        /// A snapshot of the counters; mJobsTotalCounter is the number of addresses in the job.
        /// </summary>
        public JobData GetJobData()
        {
            JobData data = new JobData();
            data.mName = mName;
            data.mReceiveTotalCounter = Interlocked.Read(ref mReceived);
            if (mSender != null)
            {
                data.mJobsTotalCounter = mSender.Count;
                data.mSendTotalCounter = Interlocked.Read(ref mSender.mSent);
            }
            else
            {
                lock (mAddresses)
                {
                    data.mJobsTotalCounter = mAddresses.Count;
                }
            }
            return data;
        }

        /// <summary>
        /// Packets refused: from an address not in the job, unreadable, or filtered out by content.
        /// </summary>
        public long GetTotalReceiveErrorCount()
        {
            return Interlocked.Read(ref mErrors);
        }

        /// <summary>
        /// Sends the contents as a DataPacket from this computer to each destination.
        /// </summary>
        public void SendRaw(ContentsData data)
        {
            DataPacket packet = new DataPacket();
            packet.mSenderId = HostNameInfo.GetBonjourAndAliveDataName();
            packet.mContentsData = data;
            SendRaw(DataSerialization.SerializePacket(packet));
        }

        /// <summary>
        /// Sends the bytes as they are to each destination.
        /// </summary>
        public void SendRaw(byte[] data)
        {
            if (mSender == null)
            {
                throw new InvalidOperationException("Job " + mName + " is a receive job");
            }
            mSender.Send(data);
        }

        /// <summary>
        /// The UdpSender of a send job; null for a receive job.
        /// </summary>
        public object ActualTransportationLink
        {
            get { return mSender; }
        }
    }

    /// <summary>
    /// The socket and destinations of a send job; destinations whose address is in the IP filter
    /// are skipped.
    /// </summary>
    public class UdpSender
    {
        private readonly Socket mSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        private readonly List<KeyValuePair<Uri, IPEndPoint>> mDestinations = new List<KeyValuePair<Uri, IPEndPoint>>();
        private readonly HashSet<IPAddress> mIpFilter = new HashSet<IPAddress>();
        private readonly bool mIsLinkBox;
        internal long mSent;

        internal UdpSender(bool isLinkBox, bool broadcast)
        {
            mIsLinkBox = isLinkBox;
            mSocket.EnableBroadcast = broadcast;
        }

        /// <summary>
        /// Keeps the URI's address out of this sender's destinations.
        /// </summary>
        public void AddToIpFilter(Uri uri)
        {
            if (uri != null)
            {
                lock (mDestinations)
                {
                    mIpFilter.Add(TcpManager.Resolve(uri.Host));
                }
            }
        }

        /// <summary>
        /// The link box this link-box sender sends to; null for other senders or with no destination.
        /// </summary>
        public Uri GetLinkBoxUri()
        {
            lock (mDestinations)
            {
                return mIsLinkBox && mDestinations.Count > 0 ? mDestinations[0].Key : null;
            }
        }

        internal int Count
        {
            get { lock (mDestinations) { return mDestinations.Count; } }
        }

        internal void Add(Uri uri)
        {
            IPEndPoint endPoint = new IPEndPoint(TcpManager.Resolve(uri.Host), uri.Port);
            lock (mDestinations)
            {
                if (!mDestinations.Any(d => d.Value.Equals(endPoint)))
                {
                    mDestinations.Add(new KeyValuePair<Uri, IPEndPoint>(uri, endPoint));
                }
            }
        }

        internal void Remove(Uri uri)
        {
            IPEndPoint endPoint = new IPEndPoint(TcpManager.Resolve(uri.Host), uri.Port);
            lock (mDestinations)
            {
                mDestinations.RemoveAll(d => d.Value.Equals(endPoint));
            }
        }

        internal void Close()
        {
            lock (mDestinations)
            {
                mDestinations.Clear();
                mSocket.Close();
            }
        }

        internal void Send(byte[] data)
        {
            if (!ServerFacade.sGet().mReadyToSend)
            {
                return;
            }
            lock (mDestinations)
            {
                foreach (KeyValuePair<Uri, IPEndPoint> destination in mDestinations)
                {
                    if (mIpFilter.Contains(destination.Value.Address))
                    {
                        continue;
                    }
                    try
                    {
                        mSocket.SendTo(data, destination.Value);
                        Interlocked.Increment(ref mSent);
                    }
                    catch (SocketException e)
                    {
                        ClientWarningManager.get().reportException(e, "UDP send to " + destination.Key + " failed");
                    }
                }
            }
        }
    }

    /// <summary>
    /// Receive jobs (a singleton).
    /// </summary>
    public class ClientFacade
    {
        /// <summary>The sender id of packets from a second-generation link box (PlaySnd looks for it).</summary>
        public const string LinkBoxSenderId = "LinkBoxG2";

        private static readonly ClientFacade sThis = new ClientFacade();
        private readonly Dictionary<string, DataTransmitJob> mJobs = new Dictionary<string, DataTransmitJob>();
        private readonly Dictionary<int, Socket> mListeners = new Dictionary<int, Socket>();
        private IPAddress mLocalAddress = IPAddress.Any;
        private uint mContentFilter = uint.MaxValue;

        public static ClientFacade sGet()
        {
            return sThis;
        }

        /// <summary>
        /// Removes every receive job and closes their sockets.
        /// </summary>
        public void RemoveAllConnections()
        {
            lock (mJobs)
            {
                mJobs.Clear();
                CloseUnusedListeners();
            }
        }

        /// <summary>
        /// Bit mask over ContentsType values (bit 1 &lt;&lt; (int)type): packets whose type has no bit
        /// set are refused. All types pass until it is set.
        /// </summary>
        public void SetReceiveContentFilter(uint filter)
        {
            mContentFilter = filter;
        }

        /// <summary>
        /// The address that sockets opened from now on listen on, unless a job names its own.
        /// </summary>
        public void SetLocalAddress(IPAddress address)
        {
            mLocalAddress = address ?? IPAddress.Any;
        }

        /// <summary>
        /// Adds the URI's address to the named job (created on first use) and listens on its port.
        /// </summary>
        public void AddReceiveJob(string uri, string jobName, DataPacketDelegate callback, bool unused, IPAddress local, FormatterType formatter, bool isLinkBox)
        {
            Uri parsed = new Uri(uri);
            IPEndPoint endPoint = new IPEndPoint(TcpManager.Resolve(parsed.Host), parsed.Port);
            lock (mJobs)
            {
                DataTransmitJob job;
                if (!mJobs.TryGetValue(jobName, out job))
                {
                    job = new DataTransmitJob(jobName, null);
                    mJobs[jobName] = job;
                }
                job.mCallback = callback;
                job.mIsLinkBox = isLinkBox;
                lock (job.mAddresses)
                {
                    if (!job.mAddresses.Contains(endPoint))
                    {
                        job.mAddresses.Add(endPoint);
                    }
                }
                if (!mListeners.ContainsKey(parsed.Port))
                {
                    IPAddress bindAddress = local != null && !local.Equals(IPAddress.Any) ? local : mLocalAddress;
                    Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                    // Lets a device on this host, such as a link box, use the same port on its own address.
                    socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    socket.Bind(new IPEndPoint(bindAddress, parsed.Port));
                    mListeners[parsed.Port] = socket;
                    TcpManager.StartThread(() => Listen(socket, parsed.Port));
                }
            }
        }

        public DataTransmitJob GetJob(string jobName)
        {
            lock (mJobs)
            {
                DataTransmitJob job;
                return mJobs.TryGetValue(jobName, out job) ? job : null;
            }
        }

        /// <summary>
        /// Removes the job; a port no job uses any more is closed.
        /// </summary>
        public void DeleteFromReceiveJob(string jobName)
        {
            lock (mJobs)
            {
                mJobs.Remove(jobName);
                CloseUnusedListeners();
            }
        }

        /// <summary>
        /// This computer's IPv4 addresses, separated by ';'.
        /// </summary>
        public string getAvailableLocalIPAsString()
        {
            return string.Join(";", NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(a => a.Address)
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork)
                .Distinct());
        }

        /// <summary>
        /// The addresses in a string from getAvailableLocalIPAsString.
        /// </summary>
        public IPAddress[] getAvailableLocalIPFromString(string ips)
        {
            return (ips ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(IPAddress.Parse).ToArray();
        }

        private void CloseUnusedListeners()
        {
            foreach (int port in mListeners.Keys.ToList())
            {
                if (!mJobs.Values.Any(j => UsesPort(j, port)))
                {
                    mListeners[port].Close();
                    mListeners.Remove(port);
                }
            }
        }

        private static bool UsesPort(DataTransmitJob job, int port)
        {
            lock (job.mAddresses)
            {
                return job.mAddresses.Any(a => a.Port == port);
            }
        }

        private void Listen(Socket socket, int port)
        {
            byte[] buffer = new byte[65536];
            while (true)
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int length;
                try
                {
                    length = socket.ReceiveFrom(buffer, ref from);
                }
                catch (Exception e)
                {
                    lock (mJobs)
                    {
                        if (!mListeners.ContainsValue(socket))
                        {
                            return;
                        }
                    }
                    ClientWarningManager.get().reportException(e, "UDP receive on port " + port + " failed");
                    continue;
                }
                byte[] data = new byte[length];
                Buffer.BlockCopy(buffer, 0, data, 0, length);
                Deliver(port, ((IPEndPoint)from).Address, data);
            }
        }

        /// <summary>
        /// Hands the datagram to each job that accepts its address on this port; when none does,
        /// every job on the port counts it as refused.
        /// </summary>
        private void Deliver(int port, IPAddress sender, byte[] data)
        {
            IPEndPoint key = new IPEndPoint(sender, port);
            List<DataTransmitJob> onPort;
            lock (mJobs)
            {
                onPort = mJobs.Values.Where(j => UsesPort(j, port)).ToList();
            }
            List<DataTransmitJob> accepting = onPort.Where(j => { lock (j.mAddresses) { return j.mAddresses.Contains(key); } }).ToList();
            if (accepting.Count == 0)
            {
                onPort.ForEach(j => Interlocked.Increment(ref j.mErrors));
                return;
            }
            foreach (DataTransmitJob job in accepting)
            {
                DataPacket packet = job.mIsLinkBox ? FromLinkBox(data) : DataSerialization.DeserializePacket(data);
                if (packet == null || (mContentFilter & (1u << (int)packet.mContentsData.mType)) == 0)
                {
                    Interlocked.Increment(ref job.mErrors);
                    continue;
                }
                packet.mSenderIp = sender.ToString();
                Interlocked.Increment(ref job.mReceived);
                try
                {
                    job.mCallback?.Invoke(packet);
                }
                catch (Exception e)
                {
                    ClientWarningManager.get().reportException(e, "UDP packet handler of job " + job.mName + " failed");
                }
            }
        }

        /// <summary>
        /// A SimPacket from a link box as the DataPacket the engine plays: sender LinkBoxG2, into the
        /// link-box channel, with the codec as formatter and the sequence number.
        /// </summary>
        private static DataPacket FromLinkBox(byte[] data)
        {
            SimPacket sim = SimPacketSerialization.Deserialize(data);
            if (sim == null)
            {
                return null;
            }
            ContentsData contents = new ContentsData();
            contents.mType = ContentsType.SOUND;
            contents.mLayoutKind = LayoutKind.CONTIGUOUS_INCOMING;
            contents.mFormatterVersion = "";
            contents.mFormatterType = sim.Codec == SimCodec.OPUS ? SoundFormatterType.OPUS : SoundFormatterType.SPEEX;
            // The channel VoiceManager.getLinkBox2ndGenChannelName() names: ConfigManager.linkBoxG2ChannelNamePrefix
            // ("Link Box"), a space and the local machine name in lower case. This library cannot
            // reference VoiceConf, so the name is built here from the same parts.
            contents.mReceivers = new[] { "Link Box " + HostNameInfo.GetActualComputerName().ToLowerInvariant() };
            contents.mSequenceNumber = (int)sim.Sequence;
            contents.SetBinary(sim.Payload);
            DataPacket packet = new DataPacket();
            packet.mSenderId = LinkBoxSenderId;
            packet.mContentsData = contents;
            return packet;
        }
    }

    /// <summary>
    /// Send jobs (a singleton). Nothing is sent until mReadyToSend is set.
    /// </summary>
    public class ServerFacade
    {
        public bool mReadyToSend;
        private static readonly ServerFacade sThis = new ServerFacade();
        private readonly Dictionary<string, DataTransmitJob> mJobs = new Dictionary<string, DataTransmitJob>();
        private readonly HashSet<string> mBroadcastServices = new HashSet<string>();

        public static ServerFacade sGet()
        {
            return sThis;
        }

        /// <summary>
        /// Registers a broadcast link (its address, e.g. 255.255.255.255) for the service: send jobs
        /// created for this service get the socket option that lets them send to broadcast addresses.
        /// </summary>
        public void AddTransportationLink(string address, ServiceData service)
        {
            lock (mJobs)
            {
                mBroadcastServices.Add(service.mName);
            }
        }

        /// <summary>
        /// Adds a udp:// destination to the named job, created on first use, and returns the job.
        /// The other arguments are not used.
        /// </summary>
        public DataTransmitJob AddSendJob(string jobName, string uri, object a, object b, FormatterType formatter, bool c, int d, bool e, ServiceData service, bool isLinkBox)
        {
            Uri parsed = new Uri(uri);
            if (parsed.Scheme != "udp")
            {
                throw new NotSupportedException("Only udp:// send jobs are supported: " + uri);
            }
            lock (mJobs)
            {
                DataTransmitJob job;
                if (!mJobs.TryGetValue(jobName, out job))
                {
                    bool broadcast = service != null && mBroadcastServices.Contains(service.mName);
                    job = new DataTransmitJob(jobName, new UdpSender(isLinkBox, broadcast));
                    mJobs[jobName] = job;
                }
                job.mSender.Add(parsed);
                return job;
            }
        }

        /// <summary>
        /// Removes the job and closes its socket; a job still held by a caller then sends nothing.
        /// </summary>
        public void DeleteFromSendJob(string jobName)
        {
            DataTransmitJob job;
            lock (mJobs)
            {
                if (!mJobs.TryGetValue(jobName, out job))
                {
                    return;
                }
                mJobs.Remove(jobName);
            }
            job.mSender.Close();
        }

        /// <summary>
        /// Removes one destination from the job.
        /// </summary>
        public void DeleteFromSendJob(string jobName, string uri)
        {
            DataTransmitJob job;
            lock (mJobs)
            {
                mJobs.TryGetValue(jobName, out job);
            }
            job?.mSender.Remove(new Uri(uri));
        }
    }
}
