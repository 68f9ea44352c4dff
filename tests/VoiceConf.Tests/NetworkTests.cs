/*
 * Exercises the network library directly on loopback, with no engine. TCP tests wrap each
 * TcpManager so its received packets and connection events become strings in a BlockingCollection,
 * read in arrival order through Next with a 5 s limit. UDP tests use the ClientFacade and
 * ServerFacade singletons, add a receive job and send jobs on fixed local ports, and delete them
 * by name in finally because the singletons outlive each test. The last test round-trips packets
 * through the serializers.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using NetDataLib;
using VoiceConfTypes;
using Xunit;

namespace VoiceConf.Tests
{
    /// <summary>
    /// The network library on loopback: TCP connections, framed packets and their events, and UDP
    /// send and receive jobs with their address rules and counters.
    /// </summary>
    public class NetworkTests
    {
        private const int Wait = 5000;

        /// <summary>
        /// Fails the test instead of blocking when nothing arrives within Wait.
        /// </summary>
        private static T Next<T>(BlockingCollection<T> queue)
        {
            T item;
            Assert.True(queue.TryTake(out item, Wait), "nothing arrived in time");
            return item;
        }

        private static DataPacket Packet(string sender, byte[] payload)
        {
            ContentsData contents = new ContentsData { mType = ContentsType.SOUND, mReceivers = new[] { "Ch1" } };
            contents.SetBinary(payload);
            return new DataPacket { mSenderId = sender, mContentsData = contents };
        }

        private static TcpManager Manager(string name, BlockingCollection<string> events)
        {
            // The receive callback deserializes each frame and records the sender id and the
            // remote endpoint it came from.
            TcpManager manager = new TcpManager((data, local, remote) =>
                events.Add(name + " packet " + DataSerialization.DeserializePacket(data).mSenderId + " from " + remote));
            manager.ConnectionAdded += ip => events.Add(name + " added " + ip);
            manager.ConnectionLost += ip => events.Add(name + " lost " + ip);
            manager.ConnectionFailed += ip => events.Add(name + " failed " + ip);
            return manager;
        }

        [Fact]
        public void TcpConnectsExchangesFramedPacketsAndCloses()
        {
            BlockingCollection<string> eventsA = new BlockingCollection<string>();
            BlockingCollection<string> eventsB = new BlockingCollection<string>();
            TcpManager a = Manager("A", eventsA);
            TcpManager b = Manager("B", eventsB);
            // A listens on 19911 and must be ready before B connects.
            a.StartSetupSocket(new Uri("tcp://127.0.0.1:19911"));
            Assert.True(a.IsReadyToReceive());

            b.Connect(new Uri("tcp://127.0.0.1:19911"));
            Assert.Equal("A added 127.0.0.1", Next(eventsA));
            Assert.Equal("B added 127.0.0.1", Next(eventsB));
            Assert.True(b.IsConnected());
            // B's local endpoint, with its ephemeral port, is what A reports as the remote of B's
            // packets.
            string bLocal = b.getClientList().Single().GetSocket().LocalEndPoint.ToString();

            // A 70000-byte payload must arrive as one whole packet on the other side.
            a.SendDataPacket(Packet("hostA", new byte[70000]));
            Assert.Equal("B packet hostA from 127.0.0.1:19911", Next(eventsB));
            b.SendDataPacket(Packet("hostB", new byte[] { 1 }));
            Assert.Equal("A packet hostB from " + bLocal, Next(eventsA));

            Assert.True(b.CloseClientIP("127.0.0.1"));
            // A second close finds no connection to that address and returns false.
            Assert.False(b.CloseClientIP("127.0.0.1"));
            Assert.Equal("B lost 127.0.0.1", Next(eventsB));
            Assert.Equal("A lost 127.0.0.1", Next(eventsA));
            Assert.False(a.IsConnected());
        }

        [Fact]
        public void TcpConnectToClosedPortFails()
        {
            BlockingCollection<string> events = new BlockingCollection<string>();
            // Nothing listens on 19912, so the only expected event is ConnectionFailed.
            Manager("C", events).Connect(new Uri("tcp://127.0.0.1:19912"));
            Assert.Equal("C failed 127.0.0.1", Next(events));
        }

        [Fact]
        public void UdpJobDeliversFromItsAddressesAndRefusesOthers()
        {
            BlockingCollection<DataPacket> received = new BlockingCollection<DataPacket>();
            ClientFacade client = ClientFacade.sGet();
            ServerFacade server = ServerFacade.sGet();
            // Set before adding send jobs, as each UDP test needs it for sending.
            server.mReadyToSend = true;
            client.AddReceiveJob("udp://127.0.0.1:19921/", "NetTestRx", p => { received.Add(p); return 0; }, false, IPAddress.Any, FormatterType.NONE, false);
            DataTransmitJob send = server.AddSendJob("NetTestTx", "udp://127.0.0.1:19921/", null, null, FormatterType.NONE, false, -1, false, null, false);
            try
            {
                // Only the contents travel, so the receiver fills in the sender id and address
                // itself rather than using "ignored".
                send.SendRaw(Packet("ignored", new byte[] { 7, 8 }).mContentsData);
                DataPacket packet = Next(received);
                Assert.Equal("127.0.0.1", packet.mSenderIp);
                Assert.Equal(HostNameInfo.GetActualComputerName(), packet.mSenderId);
                Assert.Equal(new byte[] { 7, 8 }, packet.mContentsData.GetBinary());

                using (UdpClient stranger = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0)))
                {
                    byte[] bytes = DataSerialization.SerializePacket(Packet("stranger", new byte[] { 1 }));
                    stranger.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Loopback, 19921));
                }
                DataTransmitJob job = client.GetJob("NetTestRx");
                // Polls up to 100 times 50 ms for the refusal to be counted.
                for (int i = 0; i < 100 && job.GetTotalReceiveErrorCount() == 0; i++)
                {
                    System.Threading.Thread.Sleep(50);
                }
                Assert.Equal(1, job.GetTotalReceiveErrorCount());
                Assert.Equal(1, job.GetJobData().mReceiveTotalCounter);
                Assert.Equal(1, send.GetJobData().mSendTotalCounter);
                // The first packet was already taken from the queue, so zero means the stranger's
                // packet was not delivered.
                Assert.Equal(0, received.Count);
            }
            finally
            {
                client.DeleteFromReceiveJob("NetTestRx");
                server.DeleteFromSendJob("NetTestTx");
            }
        }

        [Fact]
        public void LinkBoxPacketArrivesAsDataPacketAndIsKeptOutOfChatJob()
        {
            BlockingCollection<DataPacket> received = new BlockingCollection<DataPacket>();
            ClientFacade client = ClientFacade.sGet();
            ServerFacade server = ServerFacade.sGet();
            server.mReadyToSend = true;
            // The last argument marks the job as a link-box job, which turns SimPackets into
            // DataPackets.
            client.AddReceiveJob("udp://127.0.0.1:19931/", "NetTestLbRx", p => { received.Add(p); return 0; }, false, IPAddress.Any, FormatterType.NONE, true);
            DataTransmitJob linkBox = server.AddSendJob("NetTestLb", "udp://127.0.0.1:19931/", null, null, FormatterType.NONE, false, -1, false, null, true);
            DataTransmitJob chat = server.AddSendJob("NetTestChat", "udp://127.0.0.1:19932/", null, null, FormatterType.NONE, false, -1, false, null, false);
            try
            {
                // Sequence number 70000 and both volumes are set to check the conversion below.
                SimPacket sim = new SimPacket(70000, SimCodec.OPUS, new byte[] { 5, 6, 7 }) { micVolume = 3, speakerVolume = 9 };
                linkBox.SendRaw(SimPacketSerialization.Serialize(sim));
                DataPacket packet = Next(received);
                Assert.Equal("LinkBoxG2", packet.mSenderId);
                Assert.Equal("127.0.0.1", packet.mSenderIp);
                // The receiver channel is built from "Link Box " and the lowercased host name.
                Assert.Equal("Link Box " + HostNameInfo.GetActualComputerName().ToLowerInvariant(), packet.mContentsData.mReceivers[0]);
                Assert.Equal(SoundFormatterType.OPUS, packet.mContentsData.mFormatterType);
                Assert.Equal(70000, packet.mContentsData.mSequenceNumber);
                Assert.Equal(new byte[] { 5, 6, 7 }, packet.mContentsData.GetBinary());

                ((UdpSender)chat.ActualTransportationLink).AddToIpFilter(((UdpSender)linkBox.ActualTransportationLink).GetLinkBoxUri());
                chat.SendRaw(new byte[] { 1 });
                Assert.Equal(0, chat.GetJobData().mSendTotalCounter);
            }
            finally
            {
                client.DeleteFromReceiveJob("NetTestLbRx");
                server.DeleteFromSendJob("NetTestLb");
                server.DeleteFromSendJob("NetTestChat");
            }
        }

        [Fact]
        public void SerializationKeepsPositionsAndOptionalValuesAndRefusesUnreadableBytes()
        {
            DataPacket packet = new DataPacket { mContentsData = new ContentsData { mReceivers = new[] { null, "a" } } };
            // A null receiver comes back as an empty string and keeps its position.
            Assert.Equal(new[] { "", "a" }, DataSerialization.DeserializePacket(DataSerialization.SerializePacket(packet)).mContentsData.mReceivers);
            // A manikin with no channels sends an empty list, which the engine reads as "remove it".
            SoundData noChannels = new SoundData { mSender = "m", mChannelStatus = new ChannelStatus[0] };
            Assert.Empty(DataSerialization.DeserializeSoundData(DataSerialization.SerializeSoundData(noChannels)).mChannelStatus);

            // micVolume is left unset, so it must come back null while the two set values survive.
            SimPacket keepAlive = new SimPacket(0, SimCodec.SPEEX, new byte[0]) { cutOffFrequency = 4000, speakerVolume = 80 };
            SimPacket back = SimPacketSerialization.Deserialize(SimPacketSerialization.Serialize(keepAlive));
            Assert.Equal(new uint?[] { 4000, null, 80 }, new[] { back.cutOffFrequency, back.micVolume, back.speakerVolume });
            Assert.Empty(back.Payload);
            // Unreadable bytes deserialize to null rather than throwing.
            Assert.Null(DataSerialization.DeserializePacket(new byte[] { 0xFF, 0xFF, 0xFF }));
        }
    }
}
