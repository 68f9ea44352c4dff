using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using NetDataLib;
using VoiceConfTypes;
using Xunit;

namespace VoiceConf.Tests
{
    /// <summary>
    /// Manikin remote configuration (volumes, mutes, noise reduction, cut-off, echo suppression,
    /// two-way communication and echo cancelling, state pushed on connect), sound quality and the
    /// settings kept in the registry. A peer TcpManager plays the instructor or collects what the
    /// engine sends; the engine acts as a manikin while ConfigManager.IsManikin and
    /// VoiceManager.mIsManikin are set.
    /// </summary>
    [Collection("Engine")]
    public class ConfigTests
    {
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic;
        private readonly EngineFixture engine;

        public ConfigTests(EngineFixture engine)
        {
            this.engine = engine;
        }

        /// <summary>
        /// Keeps the global state these tests change and puts it back on Dispose: ConfigManager's
        /// statics and the engine's ConfigManager fields (the manikin flag and delegates among
        /// them), the engine's codec and echo-canceller flags, the sample rate of the wave format,
        /// the mixer, the high-pass filter's cut-off and the settings in the registry.
        /// </summary>
        private sealed class Saved : IDisposable
        {
            private readonly EngineFixture engine;
            private readonly List<Tuple<FieldInfo, object, object>> fields = new List<Tuple<FieldInfo, object, object>>();
            private readonly Dictionary<string, object> registry;
            private readonly uint mic, speaker, cutOff;
            private readonly bool micMuted, speakerMuted;

            public Saved(EngineFixture engine)
            {
                this.engine = engine;
                Keep(null, typeof(ConfigManager).GetFields(Any | BindingFlags.Static));
                Keep(null, typeof(WaveParameters).GetFields(Any | BindingFlags.Static));
                Keep(engine.Config, typeof(ConfigManager).GetFields(Any | BindingFlags.Instance));
                Keep(engine.Vm, new[] { "mIsManikin", "soundPreprocessor", "newWebRTCInitRequired", "wantsDelayMetrics" }.Select(n => typeof(VoiceManager).GetField(n)));
                engine.Vm.Mic.GetMicVol(ref mic);
                engine.Vm.masterSpeaker.GetMasterSpeakerVolume(ref speaker);
                micMuted = engine.Vm.Mic.isMicMuted;
                speakerMuted = SpeakerMuted(engine.Vm);
                cutOff = FilterCutOff();
                RegistryKey key = Registry.CurrentUser.OpenSubKey(EngineFixture.SettingsKey);
                registry = (key == null) ? new Dictionary<string, object>() : key.GetValueNames().ToDictionary(n => n, n => key.GetValue(n));
            }

            private void Keep(object target, IEnumerable<FieldInfo> all)
            {
                foreach (FieldInfo field in all.Where(f => !f.IsLiteral && !f.IsInitOnly))
                {
                    fields.Add(Tuple.Create(field, target, field.GetValue(target)));
                }
            }

            public void Dispose()
            {
                foreach (Tuple<FieldInfo, object, object> field in fields)
                {
                    field.Item1.SetValue(field.Item2, field.Item3);
                }
                engine.Vm.Mic.SetMicVolume(mic);
                engine.Vm.masterSpeaker.SetMasterSpeakerVolume(speaker);
                if (micMuted) engine.Vm.Mic.MuteMic(); else engine.Vm.Mic.UnMuteMic();
                if (speakerMuted) engine.Vm.masterSpeaker.MuteSpeaker(); else engine.Vm.masterSpeaker.UnMuteSpeaker();
                BiQuadFilter.setHiPassFilter(cutOff);
                Registry.CurrentUser.DeleteSubKeyTree(EngineFixture.SettingsKey, false);
                RegistryKey key = Registry.CurrentUser.CreateSubKey(EngineFixture.SettingsKey);
                foreach (KeyValuePair<string, object> value in registry)
                {
                    key.SetValue(value.Key, value.Value);
                }
            }
        }

        private static bool SpeakerMuted(VoiceManager vm)
        {
            return (bool)vm.masterSpeaker.GetType().GetField("masterMuted", Any | BindingFlags.Instance).GetValue(vm.masterSpeaker);
        }

        private static uint FilterCutOff()
        {
            return (uint)typeof(BiQuadFilter).GetField("cutOffFrequency", Any | BindingFlags.Static).GetValue(null);
        }

        private void AsManikin(bool manikin)
        {
            engine.Config.IsManikin = manikin;
            engine.Vm.mIsManikin = manikin;
        }

        private static DataPacket EchoCancellerMessage(EchoCancellerOperation op)
        {
            ClientServerCommInfo info = new ClientServerCommInfo(CommInfoType.newEchoCancellerOp) { echoCancellerOperation = op };
            ContentsData contents = ConfigManager.sGet().buildConfigContentsData();
            using (MemoryStream stream = new MemoryStream())
            {
                ProtoBuf.Serializer.Serialize(stream, info);
                contents.SetBinary(stream.ToArray());
            }
            return new DataPacket { mSenderId = "configpeer", mContentsData = contents };
        }

        /// <summary>
        /// Takes the packets the peer received up to the first config message that fits.
        /// </summary>
        private static ClientServerCommInfo Expect(BlockingCollection<DataPacket> received, Func<ClientServerCommInfo, bool> fits)
        {
            DataPacket packet = EngineNetworkTests.Take(received, p => p.mContentsData.mType == ContentsType.TEXT && fits(Info(p)));
            return Info(packet);
        }

        private static ClientServerCommInfo Info(DataPacket packet)
        {
            using (MemoryStream stream = new MemoryStream(packet.mContentsData.GetBinary()))
            {
                return ProtoBuf.Serializer.Deserialize<ClientServerCommInfo>(stream);
            }
        }

        private static Func<ClientServerCommInfo, bool> Volume(VolumeOperations op, uint level)
        {
            return i => i.infoType == CommInfoType.manikinVolume && i.volumeOpInfo.volumeSetting == op && i.volumeOpInfo.volumeLevel == level;
        }

        private List<string> EventsFrom(int start)
        {
            return engine.Events.Skip(start).ToList();
        }

        [Fact]
        public void InstructorVolumeOperationsApplyOnManikinAndNoiseReductionIsEchoed()
        {
            using (new Saved(engine))
            {
                BlockingCollection<DataPacket> received = new BlockingCollection<DataPacket>();
                TcpManager instructor = EngineNetworkTests.Peer(received);
                VoiceManager vm = engine.Vm;
                AsManikin(true);
                ConfigManager.useNoiseReduction = false;
                ConfigManager.echoSuppressionLevelNewEchoCancellation = 1;
                vm.newWebRTCInitRequired = false;
                Speex.SoundPreprocessor preprocessor = vm.soundPreprocessor;
                int start = engine.Events.Count;
                var sent = new[]
                {
                    Tuple.Create(VolumeOperations.manikinMicVolumeAdjust, 12345u), Tuple.Create(VolumeOperations.manikinSpeakerVolumeAdjust, 23456u),
                    Tuple.Create(VolumeOperations.manikinMuteMic, 901u), Tuple.Create(VolumeOperations.manikinMuteSpeaker, 902u),
                    Tuple.Create(VolumeOperations.manikinNoiseReduction, 1u), Tuple.Create(VolumeOperations.manikinCutOffFreqeuncy, 321u),
                    Tuple.Create(VolumeOperations.manikinEchoSuppressionLevel, 3u)
                };
                foreach (var op in sent)
                {
                    instructor.SendDataPacket(EngineNetworkTests.VolumeMessage(op.Item1, op.Item2));
                }
                EngineNetworkTests.WaitFor(() => EventsFrom(start).Contains("volume manikinEchoSuppressionLevel 3"), "the manikin did not handle the messages");
                Assert.All(sent, op => Assert.Contains("volume " + op.Item1 + " " + op.Item2, EventsFrom(start)));

                uint level = 0;
                vm.Mic.GetMicVol(ref level);
                Assert.Equal(12345u, level);
                vm.masterSpeaker.GetMasterSpeakerVolume(ref level);
                Assert.Equal(23456u, level);
                Assert.True(vm.Mic.isMicMuted);
                Assert.True(SpeakerMuted(vm));
                Assert.True(engine.Config.ManikinNoiseReductionSetting);
                Assert.Equal("TRUE", engine.Config.readRegistry(ConfigManager.ENABLE_MANIKIN_NOISE_REDUCTION_KEY));
                Assert.NotNull(vm.soundPreprocessor);
                Assert.NotSame(preprocessor, vm.soundPreprocessor);
                Assert.True(vm.newWebRTCInitRequired);
                Assert.Equal(321u, FilterCutOff());
                Assert.Equal(3, engine.Config.EchoSuppressionLevel);
                Assert.Equal("3", engine.Config.readRegistry(ConfigManager.ECHO_SUPPRESSION_LEVEL_KEY));
                Expect(received, Volume(VolumeOperations.manikinNoiseReduction, 1));

                instructor.SendDataPacket(EngineNetworkTests.VolumeMessage(VolumeOperations.manikinUnMuteMic, 903));
                instructor.SendDataPacket(EngineNetworkTests.VolumeMessage(VolumeOperations.manikinUnMuteSpeaker, 904));
                EngineNetworkTests.WaitFor(() => EventsFrom(start).Contains("volume manikinUnMuteSpeaker 904"), "the unmutes were not handled");
                Assert.False(vm.Mic.isMicMuted);
                Assert.False(SpeakerMuted(vm));
                instructor.CloseClientIP("127.0.0.1");
            }
        }

        [Fact]
        public void EchoCancellerOperationsSwitchTwoWayCommunicationAndEchoCancelling()
        {
            using (new Saved(engine))
            {
                TcpManager instructor = EngineNetworkTests.Peer(new BlockingCollection<DataPacket>());
                AsManikin(true);
                ConfigManager.twoWayCommunicationEnabled = false;
                ConfigManager.useNewEchoCancellation = false;
                engine.Vm.wantsDelayMetrics = false;
                int start = engine.Events.Count;
                foreach (EchoCancellerOperation op in new[] { EchoCancellerOperation.ENABLE_TWO_WAY_COMMUNICATION, EchoCancellerOperation.ECHO_CANCELLING_ENABLE, EchoCancellerOperation.REPORT_ENABLE_ECHO_CANCELLATION_FAILED })
                {
                    instructor.SendDataPacket(EchoCancellerMessage(op));
                }
                EngineNetworkTests.WaitFor(() => EventsFrom(start).Contains("echo True"), "echo cancelling was not enabled");
                Assert.True(engine.Config.TwoWayCommunicationEnabled);
                Assert.Equal("TRUE", engine.Config.readRegistry(ConfigManager.ENABLE_TWO_WAY_COMMUNICATION_KEY));
                Assert.True(engine.Config.EchoCancellingEnabled);
                Assert.False(engine.Vm.wantsDelayMetrics);

                instructor.SendDataPacket(EchoCancellerMessage(EchoCancellerOperation.ECHO_CANCELLING_DISABLE));
                instructor.SendDataPacket(EchoCancellerMessage(EchoCancellerOperation.DISABLE_TWO_WAY_COMMUNICATION));
                EngineNetworkTests.WaitFor(() => EventsFrom(start).Contains("twoway False"), "two-way communication was not disabled");
                Assert.False(engine.Config.TwoWayCommunicationEnabled);
                Assert.False(engine.Config.EchoCancellingEnabled);
                Assert.True(engine.Vm.wantsDelayMetrics);
                Assert.Equal(new[] { "twoway True", "echo True", "echo False", "twoway False" },
                    EventsFrom(start).Where(e => e.StartsWith("twoway") || e.StartsWith("echo")));
                instructor.CloseClientIP("127.0.0.1");
            }
        }

        private static VcaServiceItem Service(string sender, string ip, string type)
        {
            return new VcaServiceItem { Sender = sender, SenderIp = ip, VcaType = type, Channels = new[] { new ChannelStatus { mName = "CfgCh", mStatus = 1 } } };
        }

        /// <summary>
        /// The other side stands at another loopback address, so the engine's connection to it
        /// reaches the engine's own listener; the peer collects what the engine sends.
        /// </summary>
        [Fact]
        public void ConnectingPeersGetTheStateOfTheOtherSide()
        {
            using (new Saved(engine))
            {
                BlockingCollection<DataPacket> received = new BlockingCollection<DataPacket>();
                TcpManager peer = EngineNetworkTests.Peer(received);
                VoiceManager vm = engine.Vm;
                TcpManager engineTcp = (TcpManager)typeof(VoiceManager).GetField("mTcpManager", Any | BindingFlags.Instance).GetValue(vm);

                AsManikin(true);
                vm.Mic.SetMicVolume(11111);
                vm.masterSpeaker.SetMasterSpeakerVolume(22222);
                vm.AddWantedClient("cfginstructor");
                vm.ProcessBonjourData("cfginstructor", Service("cfginstructor", "127.0.0.8", "Instructor"));
                Expect(received, Volume(VolumeOperations.manikinCurrentMicVolume, 11111));
                Expect(received, Volume(VolumeOperations.manikinCurrentSpeakerVolume, 22222));
                // A connection closed while its ConnectionAdded handler still runs is never
                // reported lost (NetDataLib's Run reads the closed socket's end points outside its
                // try), so the handler that pushed the state is given time to return first.
                Thread.Sleep(500);
                engineTcp.CloseClientIP("127.0.0.8");
                EngineNetworkTests.WaitFor(() => !vm.getAliveInstructors().ContainsKey("cfginstructor"), "the instructor was not removed");

                AsManikin(false);
                ConfigManager.twoWayCommunicationEnabled = false;
                ConfigManager.useNoiseReduction = true;
                vm.AddWantedClient("cfgmanikin");
                vm.ProcessBonjourData("cfgmanikin", Service("cfgmanikin", "127.0.0.9", "Manikin"));
                Expect(received, i => i.infoType == CommInfoType.newEchoCancellerOp && i.echoCancellerOperation == EchoCancellerOperation.DISABLE_TWO_WAY_COMMUNICATION);
                Expect(received, Volume(VolumeOperations.manikinNoiseReduction, 1));
                Expect(received, Volume(VolumeOperations.manikinCutOffFreqeuncy, engine.Config.CutOffFrequency));
                Expect(received, Volume(VolumeOperations.manikinSpeakerVolumeAdjust, engine.Config.ManikinSpeakerVolume));
                Expect(received, Volume(VolumeOperations.manikinMicVolumeAdjust, engine.Config.ManikinMicVolume));
                Expect(received, Volume(VolumeOperations.manikinEchoSuppressionLevel, (uint)engine.Config.EchoSuppressionLevel));
                Thread.Sleep(500);
                vm.removeConnectedManikins();
                EngineNetworkTests.WaitFor(() => !vm.getAliveManikins().ContainsKey("cfgmanikin"), "the manikin was not removed");
                ServerFacade.sGet().DeleteFromSendJob("VChatChannel", "udp://127.0.0.9" + vm.audioUdpPort);
                peer.CloseClientIP("127.0.0.1");
            }
        }

        [Fact]
        public void SoundQualitySettingSwitchesRateBufferAndJitterBufferAndPersists()
        {
            using (new Saved(engine))
            {
                ConfigManager config = engine.Config;
                int changes = 0;
                config.soundQualityChange = () => changes++;
                ConfigManager.jbParamsFromSoundQuality = true;
                config.SoundQualitySetting = SoundQuality.NORMAL;
                Assert.Equal(new[] { 8000, 320, 8000, 20 }, new[] { ConfigManager.SampleRate, ConfigManager.BufferSize, WaveParameters.SAMPLESEC, (int)ConfigManager.frameInterval });
                Assert.Equal(new[] { ConfigManager.lowQualityJBufMaxSize, ConfigManager.lowQualityJbPrefetchSize, 5, 4 },
                    new[] { ConfigManager.jBufMaxSize, ConfigManager.jbPrefetchSize, ConfigManager.shrinkToPrefetchBorder, ConfigManager.maxDynJbPrefetchSize });
                Assert.Equal(SoundQuality.NORMAL, config.readRegistry(ConfigManager.SOUND_QUALITY_KEY));
                config.SoundQualitySetting = SoundQuality.NORMAL;
                Assert.Equal(1, changes);

                config.SoundQualitySetting = SoundQuality.HIGH;
                Assert.Equal(new[] { 16000, 640, 16000, 20 }, new[] { ConfigManager.SampleRate, ConfigManager.BufferSize, WaveParameters.SAMPLESEC, (int)ConfigManager.frameInterval });
                Assert.Equal(ConfigManager.highQualityJBufMaxSize, ConfigManager.jBufMaxSize);
                Assert.Equal(SoundQuality.HIGH, config.readRegistry(ConfigManager.SOUND_QUALITY_KEY));
                Assert.Equal(2, changes);
            }
        }

        [Fact]
        public void SoundQualityIsInferredFromRateAndSize()
        {
            using (new Saved(engine))
            {
                ConfigManager config = engine.Config;
                config.setSoundQualitySetting(8000, 640);
                Assert.Equal(SoundQuality.HIGH, config.SoundQualitySetting);
                config.setSoundQualitySetting(8000, 320);
                Assert.Equal(SoundQuality.NORMAL, config.SoundQualitySetting);
                config.setSoundQualitySetting(16000, 320);
                Assert.Equal(SoundQuality.HIGH, config.SoundQualitySetting);
                Assert.Equal(SoundQuality.HIGH, config.readRegistry(ConfigManager.SOUND_QUALITY_KEY));
                Assert.Equal(10, (int)ConfigManager.frameInterval);
            }
        }

        [Fact]
        public void FrameLargerThanThePlayBufferSwitchesTheBufferSize()
        {
            using (new Saved(engine))
            {
                VoiceManager vm = engine.Vm;
                int size = vm.player.PlaybackBufferSize + 320;
                vm.AddReceiverJob("udp://127.0.0.1" + vm.audioUdpPort, false);
                vm.setChannelData("BigFrameCh", 1);
                using (UdpClient udp = new UdpClient())
                {
                    for (int sequence = 1; sequence <= 5; sequence++)
                    {
                        ContentsData contents = new ContentsData { mType = ContentsType.SOUND, mFormatterType = SoundFormatterType.PCM_UNCOMPRESSED, mReceivers = new[] { "BigFrameCh" }, mSequenceNumber = sequence };
                        contents.SetBinary(new byte[size]);
                        byte[] bytes = DataSerialization.SerializePacket(new DataPacket { mSenderId = "bigframepeer", mContentsData = contents });
                        udp.Send(bytes, bytes.Length, "127.0.0.1", 11006);
                    }
                }
                EngineNetworkTests.WaitFor(() => ConfigManager.BufferSize == size, "the buffer size did not change");
                Assert.Equal(16000, ConfigManager.SampleRate);
                Assert.Equal(SoundQuality.HIGH, engine.Config.SoundQualitySetting);
                vm.removeChannelData("BigFrameCh");
                vm.player.RemoveFromList("bigframepeer");
                Thread.Sleep(200);
            }
        }

        [Fact]
        public void SettingsAreReadBackFromTheRegistryByANewInstance()
        {
            using (new Saved(engine))
            {
                ConfigManager config = engine.Config;
                ConfigManager.useNoiseReduction = false;
                config.InstructorSpeakerMutedSetting = true;
                config.EchoCancellingEnabled = true;
                config.TwoWayCommunicationEnabled = true;
                config.ManikinNoiseReductionSetting = true;
                config.ManualConnectAddresses = "10.0.0.7";
                config.ManikinMicVolume = 1111;
                config.ManikinMicMuted = true;
                config.ManikinSpeakerVolume = 2222;
                config.ManikinSpeakerMuted = true;
                config.CutOffFrequency = 333;
                config.EchoSuppressionLevel = 4;
                config.SoundQualitySetting = SoundQuality.NORMAL;
                foreach (FieldInfo field in new[] { "useNewEchoCancellation", "twoWayCommunicationEnabled", "useNoiseReduction", "manikinMicMuted", "manikinSpeakerMuted" }.Select(n => typeof(ConfigManager).GetField(n)))
                {
                    field.SetValue(null, false);
                }
                ConfigManager.manualConnectAddresses = "";
                ConfigManager.manikinMicVolume = ConfigManager.manikinSpeakerVolume = ConfigManager.cutOffFrequency = 0;
                ConfigManager.echoSuppressionLevelNewEchoCancellation = 0;

                ConfigManager fresh = (ConfigManager)Activator.CreateInstance(typeof(ConfigManager), true);
                Assert.True(fresh.InstructorSpeakerMutedSetting && fresh.EchoCancellingEnabled && fresh.TwoWayCommunicationEnabled && fresh.ManikinNoiseReductionSetting);
                Assert.True(fresh.ManikinMicMuted && fresh.ManikinSpeakerMuted);
                Assert.Equal("10.0.0.7", fresh.ManualConnectAddresses);
                Assert.Equal(new uint[] { 1111, 2222, 333 }, new[] { fresh.ManikinMicVolume, fresh.ManikinSpeakerVolume, fresh.CutOffFrequency });
                Assert.Equal(4, fresh.EchoSuppressionLevel);
                // The stored quality is not read back: every start runs at HIGH.
                Assert.Equal(SoundQuality.NORMAL, fresh.readRegistry(ConfigManager.SOUND_QUALITY_KEY));
                Assert.Equal(SoundQuality.HIGH, fresh.SoundQualitySetting);
            }
        }

        [Fact]
        public void DeviceConfReadsDevicesPansAndAudioRouteFromTheRegistry()
        {
            using (new Saved(engine))
            {
                ConfigManager config = engine.Config;
                Guid output = Guid.NewGuid(), input = Guid.NewGuid(), route = Guid.NewGuid();
                config.writeRegistry(ConfigManager.OUTPUT_DEVICE_KEY, output.ToString());
                config.writeRegistry(ConfigManager.INPUT_DEVICE_KEY, input.ToString());
                config.writeRegistry(ConfigManager.AUDIO_ROUTE_OUTPUT_DEVICE_KEY, route.ToString());
                config.writeRegistry(ConfigManager.OUTPUT_PAN_KEY, "0.25");
                config.writeRegistry(ConfigManager.AUDIO_ROUTE_PAN_KEY, "left");
                config.writeRegistry(ConfigManager.ENABLE_AUDIO_ROUTE_KEY, "TRUE");
                DeviceConf conf = new DeviceConf();
                Assert.Equal(new[] { output, input, route }, new[] { conf.outputDevice.Guid(), conf.inputDevice.Guid(), conf.audioRouteOutputDevice.Guid() });
                Assert.Equal("0.25", conf.outputDevicePan.PanString);
                Assert.Equal(5000, (int)conf.outputDevicePan.DirectSoundPanValue);
                Assert.Equal(DevicePan.CENTRE, conf.audioRouteDevicePan.PanString);
                Assert.Equal(0, (int)conf.audioRouteDevicePan.DirectSoundPanValue);
                Assert.True(conf.EnableAudioRoute);
            }
        }

        [Fact]
        public void ReadRegistryBoolTakesOnlyUpperCaseTrue()
        {
            using (new Saved(engine))
            {
                ConfigManager config = engine.Config;
                foreach (string stored in new[] { "True", "true", "1" })
                {
                    config.writeRegistry("ConfigTestBool", stored);
                    Assert.False(config.readRegistryBool("ConfigTestBool", true));
                }
                config.writeRegistry("ConfigTestBool", "TRUE");
                Assert.True(config.readRegistryBool("ConfigTestBool", false));
                Assert.True(config.readRegistryBool("ConfigTestMissing", true));
            }
        }

        [Fact]
        public void PCVolumeConvertsToLinkBoxVolumeRounded()
        {
            Assert.Equal(new[] { 0, 0, 1, 5, 10 }, new uint[] { 0, 3276, 3277, 30000, 65535 }.Select(ConfigManager.convertPCVolumeToLinkboxVolume));
        }

        [Fact]
        public void NoiseReductionValueOtherThanOneIsOffOnTheInstructor()
        {
            using (new Saved(engine))
            {
                TcpManager manikin = EngineNetworkTests.Peer(new BlockingCollection<DataPacket>());
                ConfigManager.useNoiseReduction = false;
                int start = engine.Events.Count;
                manikin.SendDataPacket(EngineNetworkTests.VolumeMessage(VolumeOperations.manikinNoiseReduction, 1));
                EngineNetworkTests.WaitFor(() => engine.Config.ManikinNoiseReductionSetting, "noise reduction was not switched on");
                manikin.SendDataPacket(EngineNetworkTests.VolumeMessage(VolumeOperations.manikinNoiseReduction, 2));
                EngineNetworkTests.WaitFor(() => EventsFrom(start).Contains("volume manikinNoiseReduction 2"), "the second message was not handled");
                Assert.False(engine.Config.ManikinNoiseReductionSetting);
                Assert.Equal("FALSE", engine.Config.readRegistry(ConfigManager.ENABLE_MANIKIN_NOISE_REDUCTION_KEY));
                manikin.CloseClientIP("127.0.0.1");
            }
        }
    }
}
