using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using NetDataLib;
using VoiceConfTypes;
using Xunit;

namespace VoiceConf.Tests
{
    /// <summary>
    /// The engine's signalling and voice transport: its TCP listener, sound-status and config
    /// packets from a peer, channel status sent to peers, UDP voice packets and the discovery
    /// rules of ProcessBonjourData.
    /// </summary>
    [Collection("Engine")]
    public class EngineNetworkTests
    {
        private readonly EngineFixture engine;

        public EngineNetworkTests(EngineFixture engine)
        {
            this.engine = engine;
        }

        /// <summary>
        /// Polls up to 100 times with 50 ms sleeps, about five seconds in all, then checks the
        /// condition once more so that a failure carries what as its message.
        /// </summary>
        public static void WaitFor(Func<bool> condition, string what)
        {
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(50);
            }
            Assert.True(condition(), what);
        }

        /// <summary>
        /// A peer connected to the engine's listener, collecting the packets the engine sends it.
        /// </summary>
        public static TcpManager Peer(BlockingCollection<DataPacket> received)
        {
            // Peer returns only after ConnectionAdded has reported the connection, waiting up to
            // five seconds, so callers send on a connection that exists.
            BlockingCollection<string> added = new BlockingCollection<string>();
            // Each received buffer is deserialized as one DataPacket and queued for Take.
            TcpManager peer = new TcpManager((data, local, remote) => received.Add(DataSerialization.DeserializePacket(data)));
            peer.ConnectionAdded += ip => added.Add(ip);
            peer.Connect(new Uri("tcp://127.0.0.1:9898"));
            string ip1;
            Assert.True(added.TryTake(out ip1, 5000), "the engine's listener did not accept");
            return peer;
        }

        /// <summary>
        /// The first packet the peer receives that fits, within five seconds.
        /// </summary>
        public static DataPacket Take(BlockingCollection<DataPacket> received, Func<DataPacket, bool> fits)
        {
            DataPacket packet;
            // Packets that do not fit are dropped. The five-second limit restarts with each packet
            // taken, so a steady stream of unfitting packets keeps Take waiting.
            while (received.TryTake(out packet, 5000))
            {
                if (fits(packet))
                {
                    return packet;
                }
            }
            throw new TimeoutException("no fitting packet arrived");
        }

        public static DataPacket SoundStatus(string sender, bool manikin, params ChannelStatus[] channels)
        {
            // The status travels as a serialized SoundData in the binary payload, with the sender
            // named both in the packet and in the SoundData. mReceivers is left unset; callers
            // that need a connection request set it.
            ContentsData contents = new ContentsData { mType = ContentsType.SOUND, mLayoutKind = LayoutKind.CONTIGUOUS_INCOMING, mFormatterVersion = "" };
            contents.SetBinary(DataSerialization.SerializeSoundData(new SoundData { mSender = sender, mSenderIsManikin = manikin, mChannelStatus = channels }));
            return new DataPacket { mSenderId = sender, mContentsData = contents };
        }

        /// <summary>
        /// A config message as ConfigManager sends it.
        /// </summary>
        public static DataPacket ConfigMessage(ClientServerCommInfo info)
        {
            // Starts from the engine's own config contents and replaces only the payload with the
            // protobuf-serialized info.
            ContentsData contents = ConfigManager.sGet().buildConfigContentsData();
            using (MemoryStream stream = new MemoryStream())
            {
                ProtoBuf.Serializer.Serialize(stream, info);
                contents.SetBinary(stream.ToArray());
            }
            return new DataPacket { mSenderId = "configpeer", mContentsData = contents };
        }

        public static DataPacket VolumeMessage(VolumeOperations op, uint level)
        {
            ClientServerCommInfo info = new ClientServerCommInfo(CommInfoType.manikinVolume);
            info.volumeOpInfo.volumeSetting = op;
            info.volumeOpInfo.volumeLevel = level;
            return ConfigMessage(info);
        }

        [Fact]
        public void StartedEngineListensOnTcpPort9898()
        {
            using (TcpClient client = new TcpClient())
            {
                client.Connect(IPAddress.Loopback, 9898);
                Assert.True(client.Connected);
            }
        }

        [Fact]
        public void ChannelStatusGoesBothWaysOverTcp()
        {
            BlockingCollection<DataPacket> received = new BlockingCollection<DataPacket>();
            TcpManager peer = Peer(received);
            // The channel exists, with a case-insensitive attendee map, before the peer announces
            // a status for it.
            engine.Vm.addChannel("NetCh", new Dictionary<string, Attendee>(StringComparer.OrdinalIgnoreCase));

            peer.SendDataPacket(SoundStatus("statuspeer", false, new ChannelStatus { mName = "NetCh", mStatus = 1 }));
            WaitFor(() => engine.Vm.getChannels()["NetCh"].ContainsKey("statuspeer"), "the peer did not become an attendee");
            Assert.True(engine.Vm.getChannels()["NetCh"]["statuspeer"].isOnline());
            // The packet carries no sender address, so the expected connect-back address is the
            // peer's TCP source address, 127.0.0.1.
            Assert.Equal("127.0.0.1", engine.Vm.GetConnectBackList()["statuspeer"]);

            peer.SendDataPacket(SoundStatus("statuspeer", false, new ChannelStatus { mName = "NetCh", mStatus = 0 }));
            WaitFor(() => !engine.Vm.getChannels()["NetCh"]["statuspeer"].isOnline(), "the new status was not applied");

            // Setting the local status should make the engine send its own status to the peer;
            // Take skips other packets until a SOUND packet arrives.
            engine.Vm.setChannelData("NetCh", 1);
            DataPacket status = Take(received, p => p.mContentsData.mType == ContentsType.SOUND);
            SoundData sound = DataSerialization.DeserializeSoundData(status.mContentsData.GetBinary());
            Assert.Equal(engine.Vm.getLocalMachineName(), sound.mSender);
            Assert.Contains(sound.mChannelStatus, c => c.mName == "NetCh" && c.mStatus == 1);

            engine.Vm.establishChannelConnection("NetCh", "statuspeer");
            // A connection request is recognized by its three receivers; only the first two, the
            // channel and the peer name, are compared.
            DataPacket connect = Take(received, p => p.mContentsData.mReceivers != null && p.mContentsData.mReceivers.Length == 3);
            Assert.Equal(new[] { "NetCh", "statuspeer" }, connect.mContentsData.mReceivers.Take(2));
            engine.Vm.removeChannelData("NetCh");
        }

        [Fact]
        public void ChannelConnectionFromPeerAddsChannelWithBothAttendees()
        {
            TcpManager peer = Peer(new BlockingCollection<DataPacket>());
            DataPacket connect = SoundStatus("callingpeer", true);
            // The receivers name the channel, this engine as the party being called and the
            // caller's address; because manikin is true, the caller should appear with type
            // Manikin.
            connect.mContentsData.mReceivers = new[] { "PrivateCh", engine.Vm.localMachineName, "127.0.0.1" };
            peer.SendDataPacket(connect);
            WaitFor(() => engine.Vm.getChannels().ContainsKey("PrivateCh"), "the channel was not added");
            Dictionary<string, Attendee> attendees = engine.Vm.getChannels()["PrivateCh"];
            Assert.Equal("Manikin", attendees["callingpeer"].getType());
            Assert.True(attendees.ContainsKey(engine.Vm.localMachineName));
            // Removes the channel, so later tests on the shared engine start without it.
            engine.Vm.removePrivateChannel("PrivateCh", -1);
        }

        [Fact]
        public void ConfigMessageFromPeerReachesHandleConfigParams()
        {
            TcpManager peer = Peer(new BlockingCollection<DataPacket>());
            peer.SendDataPacket(VolumeMessage(VolumeOperations.manikinCurrentMicVolume, 1234));
            // The fixture's volume delegate records the operation and the level as text, so this
            // exact string shows that both values reached ConfigManager intact.
            WaitFor(() => engine.Events.Contains("volume manikinCurrentMicVolume 1234"), "the config message was not handled");
        }

        [Fact]
        public void UdpVoiceReachesOnlyOnlineChannels()
        {
            engine.Vm.AddReceiverJob("udp://127.0.0.1" + engine.Vm.audioUdpPort, false);
            engine.Vm.setChannelData("UdpOn", 1);
            engine.Vm.setChannelData("UdpOff", 0);
            using (UdpClient udp = new UdpClient())
            {
                // The offline channel is sent first, so by the time the online sender appears in
                // the player, the offline packet has already been sent ahead of it.
                foreach (string channel in new[] { "UdpOff", "UdpOn" })
                {
                    // A silent buffer of one BufferSize; each sender name carries its channel, so
                    // the player's sender list shows which channel got through.
                    byte[] bytes = DataSerialization.SerializePacket(EngineAudio.Voice(SoundFormatterType.PCM_UNCOMPRESSED, new byte[ConfigManager.BufferSize], 1, "udppeer-" + channel, channel));
                    udp.Send(bytes, bytes.Length, "127.0.0.1", 11006);
                }
            }
            WaitFor(() => engine.Vm.player.getSenderIdList().Contains("udppeer-UdpOn"), "the voice packet did not reach the player");
            Assert.DoesNotContain("udppeer-UdpOff", engine.Vm.player.getSenderIdList());
            engine.Vm.removeChannelData("UdpOn");
            engine.Vm.removeChannelData("UdpOff");
        }

        private static VcaServiceItem Service(string sender, string ip, params string[] connectBack)
        {
            // Instructor items with the one online channel BonjourCh; connectBack fills the
            // addresses the item asks to be called back on.
            VcaServiceItem item = new VcaServiceItem { Sender = sender, SenderIp = ip, VcaType = "Instructor" };
            item.Channels = new[] { new ChannelStatus { mName = "BonjourCh", mStatus = 1 } };
            item.ConnectBackTo.AddRange(connectBack);
            return item;
        }

        [Fact]
        public void ProcessBonjourDataTakesOnlyWantedOrCallingClients()
        {
            VoiceManager vm = engine.Vm;
            // The engine's own name and an unknown name are both rejected while the client is
            // neither wanted nor calling.
            vm.ProcessBonjourData("own", Service(vm.localMachineName, "127.0.0.2"));
            vm.ProcessBonjourData("stranger", Service("stranger", "127.0.0.3"));
            Assert.False(vm.getAliveInstructors().ContainsKey(vm.localMachineName));
            Assert.False(vm.getAliveInstructors().ContainsKey("stranger"));

            vm.AddWantedClient("wanted");
            vm.ProcessBonjourData("wanted", Service("wanted", "127.0.0.4"));
            Assert.True(vm.getAliveInstructors().ContainsKey("wanted"));

            vm.ProcessBonjourData("caller", Service("caller", "127.0.0.5", "127.0.0.1"));
            Assert.True(vm.getAliveInstructors().ContainsKey("caller"));
            Assert.Contains("127.0.0.5", mDNSForVCA.get().LocalService.ConnectBackTo);

            // The same stranger is taken while AcceptRandomClients is on. The flag is switched off
            // again at once because it would otherwise stay set on the shared engine for later
            // tests.
            vm.AcceptRandomClients = true;
            vm.ProcessBonjourData("stranger", Service("stranger", "127.0.0.3"));
            vm.AcceptRandomClients = false;
            Assert.True(vm.getAliveInstructors().ContainsKey("stranger"));
        }
    }
}
