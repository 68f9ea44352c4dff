// Working replacement of the MDNSServices discovery library, written from its callers in this engine.
// This is a small replacement and is NOT Bonjour/mDNS-compatible: a publisher announces its service
// by UDP multicast on a group and port of its own (MulticastWire.Group:MulticastWire.Port, not 5353),
// in the message format described at MulticastWire, and browsers built by MDNSServiceFactory listen
// for those announcements.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace MDNSServices
{
    /// <summary>
    /// Service types. The publisher gets the value itself and the browser its "._tcp" form; both
    /// are compared without dots, so "_vca_tcp" and "_vca._tcp" are the same type.
    /// </summary>
    public class mZalrevelDNSTypes
    {
        public static readonly mZalrevelDNSTypes _vca = new mZalrevelDNSTypes("_vca_tcp");
        private readonly string name;
        private mZalrevelDNSTypes(string name) { this.name = name; }
        public override string ToString() { return name; }
    }

    /// <summary>
    /// The wire format. Every message is one UDP datagram sent to Group:Port, written with
    /// BinaryWriter (little-endian; strings are UTF-8 with a 7-bit encoded length in front):
    /// the 4 ASCII bytes "VCAD", a byte version (1), a byte kind (1 announce, 2 goodbye),
    /// string type (without dots), string id, int32 port, int32 record count, then count pairs of
    /// string key, string value. A goodbye carries the same fields as an announcement.
    /// </summary>
    internal static class MulticastWire
    {
        public static readonly IPAddress Group = IPAddress.Parse("239.255.86.67");
        public const int Port = 15353;
        /// <summary>Announcements are repeated at this interval (ms).</summary>
        public const int IntervalMs = 1000;
        /// <summary>A service not heard of for this long (ms) is removed.</summary>
        public const int ExpiryMs = 5 * IntervalMs;
        public const byte Announce = 1, Goodbye = 2;
        private static readonly byte[] magic = Encoding.ASCII.GetBytes("VCAD");

        public static string NormalizeType(string type)
        {
            return type.Replace(".", "").ToLowerInvariant();
        }

        public static byte[] Write(byte kind, string type, string id, int port, Dictionary<string, string> records)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms, Encoding.UTF8);
            w.Write(magic);
            w.Write((byte)1);
            w.Write(kind);
            w.Write(NormalizeType(type));
            w.Write(id);
            w.Write(port);
            w.Write(records.Count);
            foreach (KeyValuePair<string, string> kvp in records)
            {
                w.Write(kvp.Key);
                w.Write(kvp.Value ?? "");
            }
            w.Flush();
            return ms.ToArray();
        }

        /// <summary>
        /// Reads a message; returns false for anything that is not one of ours. The announced port
        /// is read past: the engine does not use it.
        /// </summary>
        public static bool Read(byte[] data, int length, out byte kind, out string type, out string id,
            out Dictionary<string, string> records)
        {
            kind = 0; type = id = null; records = null;
            try
            {
                BinaryReader r = new BinaryReader(new MemoryStream(data, 0, length), Encoding.UTF8);
                if (!r.ReadBytes(4).SequenceEqual(magic) || r.ReadByte() != 1)
                    return false;
                kind = r.ReadByte();
                type = r.ReadString();
                id = r.ReadString();
                r.ReadInt32();
                int count = r.ReadInt32();
                records = new Dictionary<string, string>();
                for (int i = 0; i < count; i++)
                {
                    string key = r.ReadString();
                    records[key] = r.ReadString();
                }
                return kind == Announce || kind == Goodbye;
            }
            catch (EndOfStreamException)
            {
                return false;
            }
        }

        /// <summary>
        /// The IPv4 addresses of the interfaces that are up, loopback left out unless it is the
        /// only one. Messages are sent on, and the group is joined on, each of them.
        /// </summary>
        public static List<IPAddress> LocalAddresses()
        {
            List<IPAddress> all = new List<IPAddress>();
            List<IPAddress> loop = new List<IPAddress>();
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (ni.OperationalStatus == OperationalStatus.Down)
                    continue;
                foreach (UnicastIPAddressInformation ua in ni.GetIPProperties().UnicastAddresses)
                {
                    if (ua.Address.AddressFamily != AddressFamily.InterNetwork)
                        continue;
                    (IPAddress.IsLoopback(ua.Address) ? loop : all).Add(ua.Address);
                }
            }
            return all.Count > 0 ? all : loop;
        }
    }

    /// <summary>
    /// Announces one service (type, id, port, TXT records) on a background thread: when published,
    /// when its records are set, and every MulticastWire.IntervalMs; UnPublish sends a goodbye.
    /// </summary>
    public class mDNSPublisher
    {
        private readonly string type;
        private readonly int port;
        private readonly string id = Guid.NewGuid().ToString("N");
        private readonly object sync = new object();
        private readonly AutoResetEvent wake = new AutoResetEvent(false);
        private Dictionary<string, string> records = new Dictionary<string, string>();
        private Socket socket;
        private Thread thread;

        /// <summary>
        /// Makes a publisher of the given type; nothing is sent before Publish.
        /// </summary>
        public mDNSPublisher(mZalrevelDNSTypes type, object unused, int port)
        {
            this.type = type.ToString();
            this.port = port;
        }

        /// <summary>
        /// The unique id of this publisher, the key under which browsers list it.
        /// </summary>
        public string Id { get { return id; } }

        /// <summary>
        /// Starts announcing; does nothing when already published.
        /// </summary>
        public void Publish()
        {
            lock (sync)
            {
                if (thread != null)
                    return;
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastLoopback, true);
                thread = new Thread(Run) { IsBackground = true, Name = "mDNSPublisher" };
                thread.Start(socket);
            }
        }

        /// <summary>
        /// Stops announcing and sends a goodbye; does nothing when not published.
        /// </summary>
        public void UnPublish()
        {
            Thread t;
            Socket s;
            lock (sync)
            {
                t = thread;
                s = socket;
                thread = null;
                socket = null;
            }
            if (t == null)
                return;
            wake.Set();
            t.Join();
            Send(s, MulticastWire.Goodbye);
            s.Close();
        }

        /// <summary>
        /// Removes all records; they are announced again at the next SetRecords or interval.
        /// </summary>
        public void ClearRecords()
        {
            lock (sync)
            {
                records = new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// Adds or replaces the given records and announces them at once when published.
        /// </summary>
        public void SetRecords(Dictionary<string, string> newRecords)
        {
            lock (sync)
            {
                records = new Dictionary<string, string>(records);
                foreach (KeyValuePair<string, string> kvp in newRecords)
                    records[kvp.Key] = kvp.Value;
            }
            wake.Set();
        }

        private void Run(object state)
        {
            Socket s = (Socket)state;
            while (true)
            {
                lock (sync)
                {
                    if (socket != s)
                        return;
                }
                Send(s, MulticastWire.Announce);
                wake.WaitOne(MulticastWire.IntervalMs);
            }
        }

        /// <summary>
        /// Sends one message on every local interface; an interface that cannot send is skipped.
        /// </summary>
        private void Send(Socket s, byte kind)
        {
            byte[] data;
            lock (sync)
            {
                data = MulticastWire.Write(kind, type, id, port, records);
            }
            IPEndPoint group = new IPEndPoint(MulticastWire.Group, MulticastWire.Port);
            foreach (IPAddress local in MulticastWire.LocalAddresses())
            {
                try
                {
                    s.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, local.GetAddressBytes());
                    s.SendTo(data, group);
                }
                catch (SocketException)
                {
                }
            }
        }
    }

    /// <summary>Event data of AddedService and ChangedService; the engine re-reads ServiceList.</summary>
    public class MDNSServiceArgs : EventArgs { }
    public delegate void AddedService(object sender, MDNSServiceArgs args);
    public delegate void ChangedService(object sender, MDNSServiceArgs args);
    public delegate void RemovedService(object sender, string name);

    /// <summary>
    /// One address a service was heard from; ToString gives the bare IP address.
    /// </summary>
    public class MDNSServiceItemLocation
    {
        public readonly IPAddress Address;
        public MDNSServiceItemLocation(IPAddress address) { Address = address; }
        public override string ToString() { return Address.ToString(); }
    }

    /// <summary>
    /// A discovered service: the source addresses of its announcements (first heard first) and its
    /// TXT records. A browser never changes an item it has handed out; it replaces it.
    /// </summary>
    public class MDNSServiceItem
    {
        public List<MDNSServiceItemLocation> Addresses;
        public Dictionary<string, string> TxtDictionary;
    }

    /// <summary>
    /// A running browser: its list of services found, keyed by publisher id, and its events,
    /// raised on its receive thread.
    /// </summary>
    public interface IMDNSService
    {
        event Action<string> LogEvent;
        event AddedService AddedService;
        event ChangedService ChangedService;
        event RemovedService RemovedService;
        void Disconnect();
        Dictionary<string, MDNSServiceItem> ServiceList { get; }
    }

    public static class MDNSServiceFactory
    {
        /// <summary>
        /// Starts a browser for announcements of the given service types.
        /// </summary>
        public static IMDNSService CreateService(List<string> serviceTypes)
        {
            return new MulticastBrowser(serviceTypes);
        }
    }
}
