// Working replacement of the MDNSServices discovery library (its browser), written from its callers
// in this engine. Not Bonjour/mDNS-compatible: it hears only mDNSPublisher's own multicast messages.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace MDNSServices
{
    /// <summary>
    /// Listens on MulticastWire.Group:MulticastWire.Port (shared with other processes on the host)
    /// for announcements of its types and keeps the list of services heard.
    /// </summary>
    internal class MulticastBrowser : IMDNSService
    {
        private readonly HashSet<string> types;
        private readonly Socket socket;
        private readonly Thread thread;
        private readonly HashSet<string> joined = new HashSet<string>();
        private readonly Dictionary<string, MDNSServiceItem> services = new Dictionary<string, MDNSServiceItem>();
        private readonly Dictionary<string, DateTime> lastHeard = new Dictionary<string, DateTime>();
        private volatile bool running = true;

        public event Action<string> LogEvent;
        public event AddedService AddedService;
        public event ChangedService ChangedService;
        public event RemovedService RemovedService;

        public MulticastBrowser(List<string> serviceTypes)
        {
            types = new HashSet<string>(serviceTypes.Select(MulticastWire.NormalizeType));
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            socket.Bind(new IPEndPoint(IPAddress.Any, MulticastWire.Port));
            socket.ReceiveTimeout = MulticastWire.IntervalMs;
            thread = new Thread(Run) { IsBackground = true, Name = "MDNSBrowser" };
            thread.Start();
        }

        /// <summary>
        /// A copy of the services found, keyed by publisher id.
        /// </summary>
        public Dictionary<string, MDNSServiceItem> ServiceList
        {
            get
            {
                lock (services)
                {
                    return new Dictionary<string, MDNSServiceItem>(services);
                }
            }
        }

        /// <summary>
        /// Stops listening and leaves the group; no events are raised afterwards.
        /// </summary>
        public void Disconnect()
        {
            running = false;
            if (Thread.CurrentThread != thread)
                thread.Join();
        }

        private void Log(string text)
        {
            Action<string> log = LogEvent;
            if (log != null)
                log("MDNSServices: " + text);
        }

        /// <summary>
        /// Joins the group on every local interface not joined yet (interfaces may come up later).
        /// </summary>
        private void JoinGroups()
        {
            foreach (IPAddress local in MulticastWire.LocalAddresses())
            {
                if (joined.Contains(local.ToString()))
                    continue;
                try
                {
                    socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership,
                        new MulticastOption(MulticastWire.Group, local));
                    joined.Add(local.ToString());
                    Log("joined " + MulticastWire.Group + ":" + MulticastWire.Port + " on " + local);
                }
                catch (SocketException e)
                {
                    Log("cannot join on " + local + ": " + e.Message);
                }
            }
        }

        private void Run()
        {
            byte[] buffer = new byte[65536];
            DateTime nextJoin = DateTime.MinValue;
            try
            {
                while (running)
                {
                    if (DateTime.UtcNow >= nextJoin)
                    {
                        JoinGroups();
                        nextJoin = DateTime.UtcNow.AddMilliseconds(MulticastWire.IntervalMs);
                    }
                    EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    int length = 0;
                    try
                    {
                        length = socket.ReceiveFrom(buffer, ref from);
                    }
                    catch (SocketException e)
                    {
                        if (e.SocketErrorCode != SocketError.TimedOut && e.SocketErrorCode != SocketError.WouldBlock)
                            Log("receive failed: " + e.Message);
                    }
                    if (running && length > 0)
                        Handle(buffer, length, ((IPEndPoint)from).Address);
                    if (running)
                        Expire();
                }
            }
            finally
            {
                socket.Close();
                Log("stopped");
            }
        }

        private void Handle(byte[] buffer, int length, IPAddress source)
        {
            byte kind;
            string type, id;
            Dictionary<string, string> records;
            if (!MulticastWire.Read(buffer, length, out kind, out type, out id, out records) || !types.Contains(type))
                return;
            bool added = false, changed = false, removed = false;
            lock (services)
            {
                MDNSServiceItem old;
                bool known = services.TryGetValue(id, out old);
                if (kind == MulticastWire.Goodbye)
                {
                    removed = known && services.Remove(id);
                    lastHeard.Remove(id);
                }
                else
                {
                    lastHeard[id] = DateTime.UtcNow;
                    added = !known;
                    changed = known && !(old.TxtDictionary.Count == records.Count && !old.TxtDictionary.Except(records).Any());
                    bool newAddress = known && !old.Addresses.Any(a => a.Address.Equals(source));
                    if (added || changed || newAddress)
                    {
                        List<MDNSServiceItemLocation> addresses = known ? new List<MDNSServiceItemLocation>(old.Addresses) : new List<MDNSServiceItemLocation>();
                        if (!known || newAddress)
                            addresses.Add(new MDNSServiceItemLocation(source));
                        services[id] = new MDNSServiceItem { Addresses = addresses, TxtDictionary = records };
                    }
                }
            }
            if (added)
            {
                Log("added " + type + " " + id + " from " + source);
                AddedService?.Invoke(this, new MDNSServiceArgs());
            }
            if (changed)
            {
                Log("changed " + type + " " + id + " from " + source);
                ChangedService?.Invoke(this, new MDNSServiceArgs());
            }
            if (removed)
                Remove(id, "goodbye from " + source);
        }

        /// <summary>
        /// Removes the services not heard of for MulticastWire.ExpiryMs.
        /// </summary>
        private void Expire()
        {
            List<string> stale;
            lock (services)
            {
                DateTime limit = DateTime.UtcNow.AddMilliseconds(-MulticastWire.ExpiryMs);
                stale = lastHeard.Where(kvp => kvp.Value < limit).Select(kvp => kvp.Key).ToList();
                foreach (string id in stale)
                {
                    services.Remove(id);
                    lastHeard.Remove(id);
                }
            }
            foreach (string id in stale)
                Remove(id, "no announcement for " + MulticastWire.ExpiryMs + " ms");
        }

        private void Remove(string id, string reason)
        {
            Log("removed " + id + ": " + reason);
            RemovedService?.Invoke(this, id);
        }
    }
}
