// Working replacement of the NetDataLib network library, written from its callers in this engine:
// TCP signalling. Each packet on a connection is a 4-byte big-endian length followed by that many
// bytes (a serialized DataPacket). Sockets are IPv4 only, so end points print as a.b.c.d:port.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace NetDataLib
{
    public delegate void ByteArrayFromDelegate(byte[] aData, EndPoint aLocalEndPoint, EndPoint aRemoteEndPoint);
    public delegate long DataPacketDelegate(DataPacket aPacket);

    /// <summary>
    /// One TCP connection and the count of packets received on it.
    /// </summary>
    public class SocketReceiver
    {
        private readonly Socket mSocket;
        internal readonly object mSendLock = new object();
        internal readonly string mIp;
        internal long mReceiveCounter;

        internal SocketReceiver(Socket socket)
        {
            mSocket = socket;
            mIp = ((IPEndPoint)socket.RemoteEndPoint).Address.ToString();
        }

        public Socket GetSocket()
        {
            return mSocket;
        }

        public long GetReceiveCounter()
        {
            return Interlocked.Read(ref mReceiveCounter);
        }
    }

    /// <summary>
    /// Listens for and makes TCP connections, sends packets to every connected peer and hands each
    /// received packet to the receive delegate. Events are raised on the connection's own thread,
    /// with no lock held; ConnectionAdded comes before any packet of that connection.
    /// </summary>
    public class TcpManager
    {
        /// <summary>Largest packet accepted; a longer length closes the connection as broken.</summary>
        private const int MaxPacketLength = 16 * 1024 * 1024;

        public delegate void ConnectionChangedHandler(string ip);
        public event ConnectionChangedHandler ConnectionAdded;
        public event ConnectionChangedHandler ConnectionLost;
        public event ConnectionChangedHandler ConnectionFailed;

        private readonly ByteArrayFromDelegate mReceiver;
        private readonly List<SocketReceiver> mClients = new List<SocketReceiver>();
        private Socket mListener;

        public TcpManager(ByteArrayFromDelegate receiver)
        {
            mReceiver = receiver;
        }

        /// <summary>
        /// Listens on the URI's address and port and accepts connections in the background.
        /// </summary>
        public void StartSetupSocket(Uri uri)
        {
            Socket listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            listener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Bind(new IPEndPoint(Resolve(uri.Host), uri.Port));
            listener.Listen(16);
            mListener = listener;
            StartThread(() =>
            {
                while (true)
                {
                    Socket socket;
                    try
                    {
                        socket = listener.Accept();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    StartThread(() => Run(socket));
                }
            });
        }

        /// <summary>
        /// Connects in the background; raises ConnectionAdded or ConnectionFailed.
        /// </summary>
        public void Connect(Uri uri)
        {
            StartThread(() =>
            {
                Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    socket.Connect(new IPEndPoint(Resolve(uri.Host), uri.Port));
                }
                catch (Exception e)
                {
                    socket.Close();
                    ClientWarningManager.get().reportException(e, "TCP connect to " + uri + " failed");
                    Raise(ConnectionFailed, uri.Host);
                    return;
                }
                Run(socket);
            });
        }

        /// <summary>
        /// Serializes the packet and sends it on every connection.
        /// </summary>
        public void SendDataPacket(DataPacket packet)
        {
            byte[] data = DataSerialization.SerializePacket(packet);
            byte[] frame = new byte[4 + data.Length];
            frame[0] = (byte)(data.Length >> 24);
            frame[1] = (byte)(data.Length >> 16);
            frame[2] = (byte)(data.Length >> 8);
            frame[3] = (byte)data.Length;
            Buffer.BlockCopy(data, 0, frame, 4, data.Length);
            foreach (SocketReceiver client in getClientList())
            {
                try
                {
                    lock (client.mSendLock)
                    {
                        client.GetSocket().Send(frame);
                    }
                }
                catch (Exception e)
                {
                    // The connection's receive thread sees the closed socket and raises ConnectionLost.
                    ClientWarningManager.get().reportException(e, "TCP send to " + client.mIp + " failed");
                    Remove(client);
                }
            }
        }

        /// <summary>
        /// Closes one connection to the address; false when there is none.
        /// </summary>
        public bool CloseClientIP(string ip)
        {
            SocketReceiver client;
            lock (mClients)
            {
                client = mClients.FirstOrDefault(c => c.mIp == ip);
            }
            if (client == null)
            {
                return false;
            }
            Remove(client);
            return true;
        }

        public bool IsConnected()
        {
            return getClientList().Any(c => c.GetSocket().Connected);
        }

        /// <summary>
        /// True while the listening socket accepts connections.
        /// </summary>
        public bool IsReadyToReceive()
        {
            Socket listener = mListener;
            return listener != null && listener.IsBound;
        }

        /// <summary>
        /// True when some connection can take data now.
        /// </summary>
        public bool IsReadyToSend()
        {
            // A socket leaves the list before it is closed, so those in it can be polled.
            lock (mClients)
            {
                return mClients.Any(c => c.GetSocket().Connected && c.GetSocket().Poll(0, SelectMode.SelectWrite));
            }
        }

        public IEnumerable<SocketReceiver> getClientList()
        {
            lock (mClients)
            {
                return mClients.ToList();
            }
        }

        /// <summary>
        /// Runs one connection: added, its packets to the receiver until it closes, then lost.
        /// </summary>
        private void Run(Socket socket)
        {
            socket.NoDelay = true;
            socket.SendTimeout = 5000;
            SocketReceiver client = new SocketReceiver(socket);
            lock (mClients)
            {
                mClients.Add(client);
            }
            EndPoint local = socket.LocalEndPoint;
            EndPoint remote = socket.RemoteEndPoint;
            Raise(ConnectionAdded, client.mIp);
            byte[] header = new byte[4];
            try
            {
                while (ReadExactly(socket, header))
                {
                    int length = header[0] << 24 | header[1] << 16 | header[2] << 8 | header[3];
                    byte[] data = new byte[length < 0 || length > MaxPacketLength ? 0 : length];
                    if (data.Length != length || !ReadExactly(socket, data))
                    {
                        break;
                    }
                    Interlocked.Increment(ref client.mReceiveCounter);
                    try
                    {
                        mReceiver?.Invoke(data, local, remote);
                    }
                    catch (Exception e)
                    {
                        ClientWarningManager.get().reportException(e, "TCP packet handler failed");
                    }
                }
            }
            catch (Exception)
            {
                // A closed or broken connection ends the same way as one closed by the peer.
            }
            Remove(client);
            Raise(ConnectionLost, client.mIp);
        }

        private void Remove(SocketReceiver client)
        {
            lock (mClients)
            {
                mClients.Remove(client);
            }
            try
            {
                client.GetSocket().Shutdown(SocketShutdown.Both);
            }
            catch (Exception)
            {
                // Already closed or not connected.
            }
            client.GetSocket().Close();
        }

        private static bool ReadExactly(Socket socket, byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = socket.Receive(buffer, read, buffer.Length - read, SocketFlags.None);
                if (n == 0)
                {
                    return false;
                }
                read += n;
            }
            return true;
        }

        private static void Raise(ConnectionChangedHandler handler, string ip)
        {
            try
            {
                handler?.Invoke(ip);
            }
            catch (Exception e)
            {
                ClientWarningManager.get().reportException(e, "TCP connection event handler failed");
            }
        }

        internal static void StartThread(ThreadStart body)
        {
            new Thread(body) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The IPv4 address written in or named by host.
        /// </summary>
        internal static IPAddress Resolve(string host)
        {
            IPAddress address;
            if (IPAddress.TryParse(host, out address))
            {
                return address;
            }
            return Dns.GetHostAddresses(host).First(a => a.AddressFamily == AddressFamily.InterNetwork);
        }
    }
}
