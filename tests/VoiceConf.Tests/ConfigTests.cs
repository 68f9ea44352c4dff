/*
 * Drives the engine fixture's ConfigManager and VoiceManager through manikin remote configuration,
 * sound-quality switching and registry persistence. A loopback TcpManager peer from
 * EngineNetworkTests either sends instructor messages or collects what the engine sends. Progress
 * is judged from the strings the fixture records in engine.Events and from the engine's fields.
 * Every test that changes state runs inside a Saved scope, which snapshots static and instance
 * fields by reflection, plus the settings registry key, and writes them all back on Dispose. This
 * keeps one test's settings from leaking into the next test that shares the fixture.
 */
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
using WaveLib.MixerLib;
using Xunit;
using static VoiceConf.EchoCancellerOperation;
using static VoiceConf.Tests.EngineNetworkTests;
using static VoiceConf.VolumeOperations;

namespace VoiceConf.Tests
{
    /// <summary>
    /// Manikin remote configuration, sound quality and the settings in the registry. A peer plays
    /// the instructor or collects what the engine sends; the engine acts as a manikin while
    /// ConfigManager.IsManikin and VoiceManager.mIsManikin are set.
    /// </summary>
    [Collection("Engine")]
    public class ConfigTests
    {
        /// <summary>
        /// Public and NonPublic alone return no fields from GetFields, so every caller adds
        /// Instance, Static or both to this mask.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic;
        private readonly EngineFixture engine;

        private ConfigManager Config
        {
            get { return engine.Config; }
        }

        public ConfigTests(EngineFixture engine)
        {
            this.engine = engine;
        }

        /// <summary>
        /// Keeps the state these tests change (settings, flags, mixer, filter, registry) and puts
        /// it back on Dispose.
        /// </summary>
        private sealed class Saved : IDisposable
        {
            /// <summary>
            /// Each entry holds the field, the object it belongs to (null for a static field) and
            /// the value it had when Saved was built. A field that refers to an object gets the
            /// same reference back, not a copy of that object's contents.
            /// </summary>
            private readonly List<Tuple<FieldInfo, object, object>> fields = new List<Tuple<FieldInfo, object, object>>();
            /// <summary>
            /// Holds the names and values directly under the settings key. It is empty when the key
            /// did not exist, since OpenSubKey then returns null.
            /// </summary>
            private readonly Dictionary<string, object> registry;

            /// <summary>
            /// Takes all writable static fields of ConfigManager, WaveParameters and BiQuadFilter,
            /// and all writable instance fields of the config, mic and master speaker. Of
            /// VoiceManager it takes only the four named fields, so its other state is left as the
            /// test leaves it.
            /// </summary>
            public Saved(EngineFixture engine)
            {
                Keep(null, typeof(ConfigManager), BindingFlags.Static);
                Keep(null, typeof(WaveParameters), BindingFlags.Static);
                Keep(null, typeof(BiQuadFilter), BindingFlags.Static);
                Keep(engine.Config, typeof(ConfigManager), BindingFlags.Instance);
                Keep(engine.Vm.Mic, typeof(MicPhone), BindingFlags.Instance);
                Keep(engine.Vm.masterSpeaker, typeof(Speaker), BindingFlags.Instance);
                Keep(engine.Vm, typeof(VoiceManager), BindingFlags.Instance, "mIsManikin", "soundPreprocessor", "newWebRTCInitRequired", "wantsDelayMetrics");
                RegistryKey key = Registry.CurrentUser.OpenSubKey(EngineFixture.SettingsKey);
                registry = (key == null) ? new Dictionary<string, object>() : key.GetValueNames().ToDictionary(n => n, n => key.GetValue(n));
            }

            /// <summary>
            /// Leaves out constants and readonly fields, so that only fields Dispose can write back
            /// are kept. An empty name list means every field qualifies; otherwise a field's name
            /// must be in it.
            /// </summary>
            private void Keep(object target, Type type, BindingFlags kind, params string[] only)
            {
                foreach (FieldInfo field in type.GetFields(Any | kind).Where(f => !f.IsLiteral && !f.IsInitOnly && (only.Length == 0 || only.Contains(f.Name))))
                {
                    fields.Add(Tuple.Create(field, target, field.GetValue(target)));
                }
            }

            /// <summary>
            /// Restores fields in the order they were kept. It then deletes the whole settings
            /// subtree (false: no error if it is already gone) and recreates it with only the kept
            /// values, so anything a test wrote there disappears.
            /// </summary>
            public void Dispose()
            {
                foreach (Tuple<FieldInfo, object, object> field in fields)
                {
                    field.Item1.SetValue(field.Item2, field.Item3);
                }
                Registry.CurrentUser.DeleteSubKeyTree(EngineFixture.SettingsKey, false);
                RegistryKey key = Registry.CurrentUser.CreateSubKey(EngineFixture.SettingsKey);
                foreach (KeyValuePair<string, object> value in registry)
                {
                    key.SetValue(value.Key, value.Value);
                }
            }
        }

        /// <summary>
        /// Reads a field by name whether it is public or private, static or instance; target is
        /// null for a static field. An unknown name makes GetField return null, so the call throws.
        /// </summary>
        private static object Field(Type type, object target, string name)
        {
            return type.GetField(name, Any | BindingFlags.Instance | BindingFlags.Static).GetValue(target);
        }

        /// <summary>
        /// Sets both flags, because the engine acts as a manikin only while ConfigManager.IsManikin
        /// and VoiceManager.mIsManikin agree.
        /// </summary>
        private void AsManikin(bool manikin)
        {
            Config.IsManikin = manikin;
            engine.Vm.mIsManikin = manikin;
        }

        /// <summary>
        /// Wraps an echo-canceller operation in a newEchoCancellerOp config message from the peer.
        /// </summary>
        private static void Send(TcpManager peer, EchoCancellerOperation op)
        {
            peer.SendDataPacket(ConfigMessage(new ClientServerCommInfo(CommInfoType.newEchoCancellerOp) { echoCancellerOperation = op }));
        }

        /// <summary>
        /// Takes the packets the peer received up to the first config message that fits.
        /// </summary>
        private static void Expect(BlockingCollection<DataPacket> received, Func<ClientServerCommInfo, bool> fits)
        {
            // Null binary contents are read as an empty stream. Deserialization runs only for TEXT
            // packets because of the short-circuit.
            Take(received, p =>
            {
                using (MemoryStream stream = new MemoryStream(p.mContentsData.GetBinary() ?? new byte[0]))
                {
                    return p.mContentsData.mType == ContentsType.TEXT && fits(ProtoBuf.Serializer.Deserialize<ClientServerCommInfo>(stream));
                }
            });
        }

        /// <summary>
        /// Matches a manikinVolume message only when both the operation and the level are equal.
        /// </summary>
        private static void Expect(BlockingCollection<DataPacket> received, VolumeOperations op, uint level)
        {
            Expect(received, i => i.infoType == CommInfoType.manikinVolume && i.volumeOpInfo.volumeSetting == op && i.volumeOpInfo.volumeLevel == level);
        }

        /// <summary>
        /// Tests record engine.Events.Count before acting, so only the events logged after that
        /// point are compared.
        /// </summary>
        private List<string> EventsFrom(int start)
        {
            return engine.Events.Skip(start).ToList();
        }

        [Fact]
        public void InstructorConfigurationIsAppliedOnManikinAndNoiseReductionIsEchoed()
        {
            using (new Saved(engine))
            {
                BlockingCollection<DataPacket> received = new BlockingCollection<DataPacket>();
                TcpManager instructor = Peer(received);
                VoiceManager vm = engine.Vm;
                // The engine becomes a manikin with noise reduction off, echo level 1 and no
                // pending WebRTC init. The preprocessor reference is kept so a rebuild can be
                // detected after the noise-reduction message.
                AsManikin(true);
                ConfigManager.useNoiseReduction = false;
                ConfigManager.echoSuppressionLevelNewEchoCancellation = 1;
                vm.newWebRTCInitRequired = false;
                Speex.SoundPreprocessor preprocessor = vm.soundPreprocessor;
                int start = engine.Events.Count;
                // Each operation has its own level, so every "volume <op> <level>" event string is
                // unique.
                VolumeOperations[] ops = { manikinMicVolumeAdjust, manikinSpeakerVolumeAdjust, manikinMuteMic,
                    manikinMuteSpeaker, manikinNoiseReduction, manikinCutOffFreqeuncy, manikinEchoSuppressionLevel };
                uint[] levels = { 12345, 23456, 901, 902, 1, 321, 3 };
                for (int i = 0; i < ops.Length; i++)
                {
                    instructor.SendDataPacket(VolumeMessage(ops[i], levels[i]));
                }
                // Only the event for the last message sent is awaited; the next line then requires
                // all seven events to be present.
                WaitFor(() => EventsFrom(start).Contains("volume manikinEchoSuppressionLevel 3"), "the manikin did not handle the messages");
                Assert.All(ops.Select((op, i) => "volume " + op + " " + levels[i]), e => Assert.Contains(e, EventsFrom(start)));

                uint level = 0;
                vm.Mic.GetMicVol(ref level);
                Assert.Equal(12345u, level);
                vm.masterSpeaker.GetMasterSpeakerVolume(ref level);
                Assert.Equal(23456u, level);
                Assert.True(vm.Mic.isMicMuted && (bool)Field(typeof(Speaker), vm.masterSpeaker, "masterMuted"));
                // Level 1 of manikinNoiseReduction turns noise reduction on, stores "TRUE" in the
                // registry and builds a new preprocessor.
                Assert.True(Config.ManikinNoiseReductionSetting);
                Assert.Equal("TRUE", Config.readRegistry(ConfigManager.ENABLE_MANIKIN_NOISE_REDUCTION_KEY));
                Assert.NotSame(preprocessor, vm.soundPreprocessor);
                Assert.True(vm.newWebRTCInitRequired);
                // The cut-off frequency is a static field of BiQuadFilter, read as the uint that
                // was sent.
                Assert.Equal(321u, Field(typeof(BiQuadFilter), null, "cutOffFrequency"));
                Assert.Equal(3, Config.EchoSuppressionLevel);
                // The manikin reports the noise-reduction state it applied back to the instructor,
                // here as 1.
                Expect(received, manikinNoiseReduction, 1);

                instructor.SendDataPacket(VolumeMessage(manikinUnMuteMic, 903));
                instructor.SendDataPacket(VolumeMessage(manikinUnMuteSpeaker, 904));
                WaitFor(() => EventsFrom(start).Contains("volume manikinUnMuteSpeaker 904"), "the unmutes were not handled");
                Assert.False(vm.Mic.isMicMuted || (bool)Field(typeof(Speaker), vm.masterSpeaker, "masterMuted"));

                // Noise reduction is on only for 1: another value switches it off, and that is echoed.
                instructor.SendDataPacket(VolumeMessage(manikinNoiseReduction, 2));
                Expect(received, manikinNoiseReduction, 0);
                Assert.False(Config.ManikinNoiseReductionSetting);
                Assert.Equal("FALSE", Config.readRegistry(ConfigManager.ENABLE_MANIKIN_NOISE_REDUCTION_KEY));

                // The chained assignment clears all three flags, so the messages below must be the
                // only thing that sets them.
                ConfigManager.twoWayCommunicationEnabled = ConfigManager.useNewEchoCancellation = vm.wantsDelayMetrics = false;
                start = engine.Events.Count;
                // After the enable messages and REPORT_ENABLE_ECHO_CANCELLATION_FAILED,
                // wantsDelayMetrics stays false. It reads true only after the disable messages
                // further down.
                Send(instructor, ENABLE_TWO_WAY_COMMUNICATION);
                Send(instructor, ECHO_CANCELLING_ENABLE);
                Send(instructor, REPORT_ENABLE_ECHO_CANCELLATION_FAILED);
                WaitFor(() => EventsFrom(start).Contains("echo True"), "echo cancelling was not enabled");
                Assert.True(Config.TwoWayCommunicationEnabled && Config.EchoCancellingEnabled);
                Assert.Equal("TRUE", Config.readRegistry(ConfigManager.ENABLE_TWO_WAY_COMMUNICATION_KEY));
                Assert.False(vm.wantsDelayMetrics);

                Send(instructor, ECHO_CANCELLING_DISABLE);
                Send(instructor, DISABLE_TWO_WAY_COMMUNICATION);
                WaitFor(() => EventsFrom(start).Contains("twoway False"), "two-way communication was not disabled");
                Assert.False(Config.TwoWayCommunicationEnabled || Config.EchoCancellingEnabled);
                Assert.True(vm.wantsDelayMetrics);
                // The four events must appear in exactly this order, one for each enable or
                // disable handled.
                Assert.Equal(new[] { "twoway True", "echo True", "echo False", "twoway False" },
                    EventsFrom(start).Where(e => e.StartsWith("twoway") || e.StartsWith("echo")));
                instructor.CloseClientIP("127.0.0.1");
            }
        }

        /// <summary>
        /// The other side is found at another loopback address, so the engine's connection to it
        /// reaches the engine's own listener; the peer collects what the engine sends.
        /// </summary>
        [Fact]
        public void ConnectingPeersGetTheStateOfTheOtherSide()
        {
            using (new Saved(engine))
            {
                BlockingCollection<DataPacket> received = new BlockingCollection<DataPacket>();
                TcpManager peer = Peer(received);
                VoiceManager vm = engine.Vm;
                ChannelStatus[] channels = { new ChannelStatus { mName = "CfgCh", mStatus = 1 } };

                AsManikin(true);
                vm.Mic.SetMicVolume(11111);
                vm.masterSpeaker.SetMasterSpeakerVolume(22222);
                vm.AddWantedClient("cfginstructor");
                vm.ProcessBonjourData("cfginstructor", new VcaServiceItem { Sender = "cfginstructor", SenderIp = "127.0.0.8", VcaType = "Instructor", Channels = channels });
                // Take discards packets that do not match. So if the speaker volume arrived before
                // the mic volume, the second Expect would wait in vain; the order checked here is
                // the order of sending.
                Expect(received, manikinCurrentMicVolume, 11111);
                Expect(received, manikinCurrentSpeakerVolume, 22222);
                // A connection closed while its ConnectionAdded handler runs is never reported lost
                // (NetDataLib's Run reads the closed socket's end points outside its try), so the
                // handler that pushed the state is given time to return first.
                Thread.Sleep(500);
                ((TcpManager)Field(typeof(VoiceManager), vm, "mTcpManager")).CloseClientIP("127.0.0.8");
                // Closing the engine's side must remove the instructor from the alive list.
                WaitFor(() => !vm.getAliveInstructors().ContainsKey("cfginstructor"), "the instructor was not removed");

                // As an instructor, the engine pushes its configuration to a manikin announced at
                // 127.0.0.9. The six messages are taken in this order: two-way off, noise
                // reduction 1, cut-off, speaker volume, mic volume, echo level.
                AsManikin(false);
                ConfigManager.twoWayCommunicationEnabled = false;
                ConfigManager.useNoiseReduction = true;
                vm.AddWantedClient("cfgmanikin");
                vm.ProcessBonjourData("cfgmanikin", new VcaServiceItem { Sender = "cfgmanikin", SenderIp = "127.0.0.9", VcaType = "Manikin", Channels = channels });
                Expect(received, i => i.infoType == CommInfoType.newEchoCancellerOp && i.echoCancellerOperation == DISABLE_TWO_WAY_COMMUNICATION);
                Expect(received, manikinNoiseReduction, 1);
                Expect(received, manikinCutOffFreqeuncy, Config.CutOffFrequency);
                Expect(received, manikinSpeakerVolumeAdjust, Config.ManikinSpeakerVolume);
                Expect(received, manikinMicVolumeAdjust, Config.ManikinMicVolume);
                Expect(received, manikinEchoSuppressionLevel, (uint)Config.EchoSuppressionLevel);
                // Waits for the same reason as the earlier pause: the ConnectionAdded handler gets
                // time to return before the connection closes.
                Thread.Sleep(500);
                vm.removeConnectedManikins();
                WaitFor(() => !vm.getAliveManikins().ContainsKey("cfgmanikin"), "the manikin was not removed");
                // The send job added for the manikin's audio is removed by the same address string
                // used to register it.
                ServerFacade.sGet().DeleteFromSendJob("VChatChannel", "udp://127.0.0.9" + vm.audioUdpPort);
                peer.CloseClientIP("127.0.0.1");
            }
        }

        [Fact]
        public void SoundQualitySettingSwitchesRateBufferAndJitterBufferAndPersists()
        {
            using (new Saved(engine))
            {
                // Counts calls of the quality-change callback; setting the same quality again must
                // not call it.
                int changes = 0;
                Config.soundQualityChange = () => changes++;
                // With this flag on, the jitter-buffer sizes follow the quality as well as the
                // rate and buffer size.
                ConfigManager.jbParamsFromSoundQuality = true;
                Config.SoundQualitySetting = SoundQuality.NORMAL;
                // NORMAL is 8000 Hz with 20 ms frames of 320 bytes (160 samples × 2 bytes); the
                // jitter buffer takes the low-quality sizes.
                Assert.Equal(new[] { 8000, 320, 8000, 20, ConfigManager.lowQualityJBufMaxSize, ConfigManager.lowQualityJbPrefetchSize, 5, 4 },
                    new[] { ConfigManager.SampleRate, ConfigManager.BufferSize, WaveParameters.SAMPLESEC, (int)ConfigManager.frameInterval,
                        ConfigManager.jBufMaxSize, ConfigManager.jbPrefetchSize, ConfigManager.shrinkToPrefetchBorder, ConfigManager.maxDynJbPrefetchSize });
                Assert.Equal(SoundQuality.NORMAL, Config.readRegistry(ConfigManager.SOUND_QUALITY_KEY));
                Config.SoundQualitySetting = SoundQuality.NORMAL;
                Assert.Equal(1, changes);

                Config.SoundQualitySetting = SoundQuality.HIGH;
                // HIGH doubles the rate to 16000 Hz, so 20 ms frames take 640 bytes (320 samples ×
                // 2).
                Assert.Equal(new[] { 16000, 640, 16000, 20, ConfigManager.highQualityJBufMaxSize },
                    new[] { ConfigManager.SampleRate, ConfigManager.BufferSize, WaveParameters.SAMPLESEC, (int)ConfigManager.frameInterval, ConfigManager.jBufMaxSize });
                Assert.Equal(SoundQuality.HIGH, Config.readRegistry(ConfigManager.SOUND_QUALITY_KEY));
                Assert.Equal(2, changes);
            }
        }

        [Fact]
        public void SoundQualityIsInferredFromRateAndSize()
        {
            using (new Saved(engine))
            {
                // A 640-byte buffer gives HIGH even at 8000 Hz; only 8000 Hz with 320 bytes gives
                // NORMAL.
                Config.setSoundQualitySetting(8000, 640);
                Assert.Equal(SoundQuality.HIGH, Config.SoundQualitySetting);
                Config.setSoundQualitySetting(8000, 320);
                Assert.Equal(SoundQuality.NORMAL, Config.SoundQualitySetting);
                Config.setSoundQualitySetting(16000, 320);
                Assert.Equal(SoundQuality.HIGH, Config.SoundQualitySetting);
                // At 16000 Hz, 320 bytes are 160 samples, which is 10 ms, so the frame interval
                // becomes 10.
                Assert.Equal(10, (int)ConfigManager.frameInterval);
            }
        }

        [Fact]
        public void FrameLargerThanThePlayBufferSwitchesTheBufferSize()
        {
            using (new Saved(engine))
            {
                VoiceManager vm = engine.Vm;
                // Each packet is 320 bytes larger than the player's buffer, which must make the
                // engine adopt that size.
                int size = vm.player.PlaybackBufferSize + 320;
                // Registers a UDP receive job on the engine's audio port so the packets below
                // reach the player.
                vm.AddReceiverJob("udp://127.0.0.1" + vm.audioUdpPort, false);
                vm.setChannelData("BigFrameCh", 1);
                using (UdpClient udp = new UdpClient())
                {
                    for (int sequence = 1; sequence <= 5; sequence++)
                    {
                        ContentsData contents = new ContentsData { mType = ContentsType.SOUND, mFormatterType = SoundFormatterType.PCM_UNCOMPRESSED, mReceivers = new[] { "BigFrameCh" }, mSequenceNumber = sequence };
                        contents.SetBinary(new byte[size]);
                        byte[] bytes = DataSerialization.SerializePacket(new DataPacket { mSenderId = "bigframepeer", mContentsData = contents });
                        // Five packets with rising sequence numbers go to UDP port 11006.
                        udp.Send(bytes, bytes.Length, "127.0.0.1", 11006);
                    }
                }
                // The rate stays at 16000 Hz and the quality at HIGH; only the buffer size follows
                // the frame.
                WaitFor(() => ConfigManager.BufferSize == size, "the buffer size did not change");
                Assert.Equal(16000, ConfigManager.SampleRate);
                Assert.Equal(SoundQuality.HIGH, Config.SoundQualitySetting);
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
                ConfigManager.useNoiseReduction = false;
                // Each property is written through its setter, which also stores it in the
                // registry, so the statics can be cleared below.
                Dictionary<string, object> values = new Dictionary<string, object>
                {
                    { "InstructorSpeakerMutedSetting", true }, { "EchoCancellingEnabled", true }, { "TwoWayCommunicationEnabled", true },
                    { "ManikinNoiseReductionSetting", true }, { "ManikinMicMuted", true }, { "ManikinSpeakerMuted", true }, { "ManualConnectAddresses", "10.0.0.7" },
                    { "ManikinMicVolume", 1111u }, { "ManikinSpeakerVolume", 2222u }, { "CutOffFrequency", 333u }, { "EchoSuppressionLevel", 4 }
                };
                foreach (KeyValuePair<string, object> value in values)
                {
                    typeof(ConfigManager).GetProperty(value.Key).SetValue(Config, value.Value);
                }
                Config.SoundQualitySetting = SoundQuality.NORMAL;
                // Forget the values in memory: the new instance finds them in the registry only.
                ConfigManager.useNewEchoCancellation = ConfigManager.twoWayCommunicationEnabled = ConfigManager.useNoiseReduction = false;
                ConfigManager.manikinMicMuted = ConfigManager.manikinSpeakerMuted = false;
                ConfigManager.manikinMicVolume = ConfigManager.manikinSpeakerVolume = ConfigManager.cutOffFrequency = 0;
                ConfigManager.echoSuppressionLevelNewEchoCancellation = 0;
                ConfigManager.manualConnectAddresses = "";

                // The constructor is not public; passing true lets Activator call it. The new
                // instance fills its properties from the registry alone.
                ConfigManager fresh = (ConfigManager)Activator.CreateInstance(typeof(ConfigManager), true);
                Assert.All(values, value => Assert.Equal(value.Value, typeof(ConfigManager).GetProperty(value.Key).GetValue(fresh)));
                // The stored quality is not read back: every start runs at HIGH.
                Assert.Equal(SoundQuality.NORMAL, fresh.readRegistry(ConfigManager.SOUND_QUALITY_KEY));
                // NORMAL is stored under the quality key, yet the new instance reports HIGH.
                Assert.Equal(SoundQuality.HIGH, fresh.SoundQualitySetting);
            }
        }

        [Fact]
        public void DeviceConfReadsDevicesPansAndAudioRouteFromTheRegistry()
        {
            using (new Saved(engine))
            {
                Guid[] devices = { Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid() };
                string[] keys = { ConfigManager.OUTPUT_DEVICE_KEY, ConfigManager.INPUT_DEVICE_KEY, ConfigManager.AUDIO_ROUTE_OUTPUT_DEVICE_KEY,
                    ConfigManager.OUTPUT_PAN_KEY, ConfigManager.AUDIO_ROUTE_PAN_KEY, ConfigManager.ENABLE_AUDIO_ROUTE_KEY };
                // Each key gets a value: the three device GUIDs, "0.25" for the output pan, "left"
                // for the audio-route pan and "TRUE" for audio routing.
                string[] values = devices.Select(d => d.ToString()).Concat(new[] { "0.25", "left", "TRUE" }).ToArray();
                for (int i = 0; i < keys.Length; i++)
                {
                    Config.writeRegistry(keys[i], values[i]);
                }
                DeviceConf conf = new DeviceConf();
                Assert.Equal(devices, new[] { conf.outputDevice.Guid(), conf.inputDevice.Guid(), conf.audioRouteOutputDevice.Guid() });
                Assert.Equal("0.25", conf.outputDevicePan.PanString);
                // A pan string of "0.25" is expected to give a DirectSound pan value of 5000.
                Assert.Equal(5000, (int)conf.outputDevicePan.DirectSoundPanValue);
                // "left" is not kept as the audio-route pan string, which reads back as CENTRE.
                Assert.Equal(DevicePan.CENTRE, conf.audioRouteDevicePan.PanString);
                Assert.True(conf.EnableAudioRoute);
            }
        }

        [Fact]
        public void ReadRegistryBoolTakesOnlyUpperCaseTrue()
        {
            using (new Saved(engine))
            {
                // Only the exact text "TRUE" counts; "True", "true" and "1" read as false even
                // with true as the default.
                foreach (string stored in new[] { "True", "true", "1" })
                {
                    Config.writeRegistry("ConfigTestBool", stored);
                    Assert.False(Config.readRegistryBool("ConfigTestBool", true));
                }
                Config.writeRegistry("ConfigTestBool", "TRUE");
                Assert.True(Config.readRegistryBool("ConfigTestBool", false));
                // A missing value returns the default that was passed in.
                Assert.True(Config.readRegistryBool("ConfigTestMissing", true));
            }
        }

        [Fact]
        public void PCVolumeConvertsToLinkBoxVolumeRounded()
        {
            // Volume 0–65535 is scaled to 0–10 and rounded: 3276 gives 0.4999 → 0, 3277 gives
            // 0.5000 → 1, 30000 gives 4.58 → 5, 65535 gives 10.
            Assert.Equal(new[] { 0, 0, 1, 5, 10 }, new uint[] { 0, 3276, 3277, 30000, 65535 }.Select(ConfigManager.convertPCVolumeToLinkboxVolume));
        }
    }
}
