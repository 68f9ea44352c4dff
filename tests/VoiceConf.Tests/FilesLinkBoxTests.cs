using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using NetDataLib;
using OpusDotNet;
using VoiceConfTypes;
using Xunit;
using static VoiceConf.Tests.EngineAudio;
using static VoiceConf.Tests.EngineNetworkTests;

namespace VoiceConf.Tests
{
    /// <summary>
    /// Sound files, the second-generation link box, audio routing, diagnostics and host tuning.
    /// </summary>
    [Collection("Engine")]
    public class FilesLinkBoxTests
    {
        /// <summary>
        /// Shared across every test class in the "Engine" collection, so state changed through it
        /// is seen by the other tests.
        /// </summary>
        private readonly EngineFixture engine;
        private readonly VoiceManager vm;

        public FilesLinkBoxTests(EngineFixture engine)
        {
            this.engine = engine;
            vm = engine.Vm;
        }

        /// <summary>
        /// A mono 16-bit WAV file of a sine tone.
        /// </summary>
        public static string WriteTone(double frequency, double seconds)
        {
            // The Guid keeps repeated calls with the same frequency from writing to the same file.
            string path = Path.Combine(Path.GetTempPath(), "tone-" + frequency + "-" + Guid.NewGuid() + ".wav");
            // Amplitude 9000 and Rate * seconds samples; with Rate at 16000, 0.6 s gives 9600
            // samples and 19200 data bytes.
            byte[] data = Bytes(Tone(frequency, 9000, (int)(Rate * seconds)));
            using (BinaryWriter w = new BinaryWriter(File.Create(path)))
            {
                // Canonical 44-byte WAV header: the RIFF size field is 36 + data length, which is
                // the file length minus the 8 bytes of tag and size.
                w.Write(0x46464952); w.Write(36 + data.Length); w.Write(0x45564157);
                // fmt chunk of 16 bytes, format 1 (uncompressed PCM), one channel.
                w.Write(0x20746d66); w.Write(16); w.Write((short)1); w.Write((short)1);
                // Byte rate is Rate * 2 and block align is 2, because each frame holds one 16-bit
                // sample.
                w.Write(Rate); w.Write(Rate * 2); w.Write((short)2); w.Write((short)16);
                // The data chunk length is followed directly by the raw little-endian samples.
                w.Write(0x61746164); w.Write(data.Length);
                w.Write(data);
            }
            return path;
        }

        /// <summary>
        /// How many 50 ms stretches (at 16 kHz) hold a loud tone of about this frequency.
        /// </summary>
        public static int ToneStretches(short[] samples, double frequency)
        {
            int found = 0;
            // Non-overlapping 800-sample windows, so a trailing partial window is ignored; 9600
            // samples give exactly 12 windows.
            for (int start = 0; start + 800 <= samples.Length; start += 800)
            {
                double energy = 0;
                int crossings = 0;
                for (int i = start; i < start + 800; i++)
                {
                    // Squares are summed in double because a product of two shorts can reach about
                    // 1.07e9 and many of them would overflow an int.
                    energy += (double)samples[i] * samples[i];
                    // A sign change between neighbours counts as one crossing, with zero treated
                    // as non-negative; an f Hz tone crosses about 2f times a second, so about f/10
                    // times in 50 ms.
                    if (i > start && (samples[i - 1] < 0) != (samples[i] < 0))
                    {
                        crossings++;
                    }
                }
                // Loud means an RMS above 1500, which the 9000-amplitude tones (RMS about 6364)
                // clear easily; crossings * 10 must be within 10% of the frequency, so 700 Hz
                // accepts 64 to 76 crossings.
                if (Math.Sqrt(energy / 800) > 1500 && Math.Abs(crossings * 10 - frequency) < frequency * 0.1)
                {
                    found++;
                }
            }
            return found;
        }

        private short[] PlayedSince(int mark)
        {
            // Guid.Empty selects the main output; mark is the played length taken before the
            // action being measured.
            return engine.Played(Guid.Empty).Skip(mark).ToArray();
        }

        [Fact]
        public void WavFilesPlayOneAfterTheOtherOnTheMainOutputUntilEachFinishes()
        {
            int[] frequencies = { 700, 900 };
            string[] wavs = frequencies.Select(frequency => WriteTone(frequency, 0.6)).ToArray();
            bool finished = false;
            PlaySnd.SamplePlayFinishedHandler onFinished = sender => finished = true;
            vm.player.PlayFinished += onFinished;
            try
            {
                // The second file comes right after the first, within the player's pause detection.
                for (int i = 0; i < wavs.Length; i++)
                {
                    int mark = engine.Played(Guid.Empty).Length;
                    finished = false;
                    long length;
                    // Channel MAIN_OUTPUT with offset 0; length comes back in milliseconds.
                    vm.player.PlayAudioFile(wavs[i], AudioPlayerChannel.MAIN_OUTPUT, 0, out length);
                    Assert.Equal(600, length);
                    // finished is reset before each file, so each wait covers only the file just
                    // started.
                    WaitFor(() => finished, "the player did not finish");
                    // Gives the last samples of the file time to reach the played output before
                    // they are counted.
                    Thread.Sleep(400);
                    // 0.6 s is 12 windows of 50 ms; the lower bound of 8 allows windows split at
                    // the tone's start and end.
                    Assert.InRange(ToneStretches(PlayedSince(mark), frequencies[i]), 8, 12);
                }
            }
            finally
            {
                // Detached because vm.player outlives this test.
                vm.player.PlayFinished -= onFinished;
                Array.ForEach(wavs, File.Delete);
            }
        }

        [Fact]
        public void AudioTestFeedsItsFileIntoPlaybackWhileTheFileExists()
        {
            string wav = WriteTone(400, 1);
            string setting = ConfigManager.AudioTestFileName;
            try
            {
                ConfigManager.AudioTestFileName = wav;
                // The reset is what picks up the new AudioTestFileName; the second reset checks
                // that the feed starts again.
                vm.ResetAudioDevices();
                int mark = engine.Played(Guid.Empty).Length;
                Thread.Sleep(1000);
                Assert.True(ToneStretches(PlayedSince(mark), 400) >= 10, "the test file was not played");
                vm.ResetAudioDevices();
                mark = engine.Played(Guid.Empty).Length;
                Thread.Sleep(1000);
                Assert.True(ToneStretches(PlayedSince(mark), 400) >= 10, "the feed after a reset was not played");
                // With the file gone the feed must stop; the first 500 ms lets already buffered
                // sound play out before the new mark is taken.
                File.Delete(wav);
                Thread.Sleep(500);
                mark = engine.Played(Guid.Empty).Length;
                Thread.Sleep(500);
                Assert.Equal(0, ToneStretches(PlayedSince(mark), 400));
            }
            finally
            {
                ConfigManager.AudioTestFileName = setting;
                // Resetting after restoring the name drops the test feed for the following tests.
                vm.ResetAudioDevices();
            }
        }

        /// <summary>
        /// Each case sends half a second of the file's tone: a short file from its start, a file
        /// longer than 67 s from 500 ms before its end, and a file whose name is already in the
        /// conversion cache, put there from another folder.
        /// </summary>
        [Theory]
        [InlineData(0.5, 0, false)]
        [InlineData(70, 69500, false)]
        [InlineData(0.5, 0, true)]
        public void WavPlaysOnceOnTheLinkBoxChannelThenTheChannelIsRestored(double seconds, int offsetMs, bool namesakeCached)
        {
            string linkBox = vm.getLinkBox2ndGenChannelName();
            string wav = WriteTone(600, seconds);
            // Same file name inside the conversion folder, which is the namesake the third case
            // plants.
            string cached = Path.Combine(WavHandler.GetConvertedAudioFolderPath(), Path.GetFileName(wav));
            if (namesakeCached)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(cached));
                // The namesake holds a 400 Hz tone, so the 600 Hz check below passes only if the
                // engine plays this test's own file rather than the cached namesake.
                File.Move(WriteTone(400, seconds), cached);
            }
            bool finished = false;
            VoiceManager.PlayFinishedHandler onFinished = sender => finished = true;
            long length;
            // Before the link-box channel exists the call must refuse with NoChannel.
            Assert.Equal(PlayResult.NoChannel, vm.PlayFileOnceOnLinkBoxChannel(wav, 0, out length));

            // Adds the channel with the local machine as its only attendee, so the call has
            // somewhere to send.
            vm.addChannel(linkBox, new Dictionary<string, Attendee> { { vm.localMachineName, new Attendee(vm.localMachineName, 1, "Instructor", "127.0.0.1") } });
            // A known previous channel makes it possible to check that the engine switches back
            // after playback.
            vm.setActiveChannel("PreviousCh");
            // Uncompressed PCM lets the captured packet payloads be read directly as samples.
            vm.SetCodec(SoundFormatterType.PCM_UNCOMPRESSED);
            vm.PlayFinished += onFinished;
            using (ChatCatcher listener = new ChatCatcher(vm))
            {
                try
                {
                    Assert.Equal(PlayResult.Success, vm.PlayFileOnceOnLinkBoxChannel(wav, offsetMs, out length));
                    // The reported length is the whole file even with an offset: 70 s gives 70000
                    // ms while only the last 500 ms is sent.
                    Assert.Equal((long)(seconds * 1000), length);
                    Assert.Equal(linkBox, vm.getActiveChannel());
                    WaitFor(() => finished, "PlayFinished was not raised");
                    WaitFor(() => vm.getActiveChannel() == "PreviousCh", "the previous channel was not restored");
                    short[] sent = listener.Packets()
                        .Where(p => p.mContentsData.mReceivers[0] == linkBox)
                        .SelectMany(p => Samples(p.mContentsData.GetBinary())).ToArray();
                    // Half a second is 10 windows; 7 to 11 allows for edge windows.
                    Assert.InRange(ToneStretches(sent, 600), 7, 11);
                }
                finally
                {
                    vm.PlayFinished -= onFinished;
                    vm.SetCodec(SoundFormatterType.OPUS);
                    vm.removePrivateChannel(linkBox, -1);
                    vm.setActiveChannel(null);
                    File.Delete(wav);
                    // File.Delete does nothing when no file exists, so this cleanup suits all
                    // three cases.
                    File.Delete(cached);
                }
            }
        }

        /// <summary>
        /// PCM frames of a tone, one per 20 ms, handed to processChat as if a peer had sent them.
        /// </summary>
        private void Receive(string sender, string channel, double frequency, int frames)
        {
            // BufferSize is divided by 2 because 16-bit samples take two bytes each.
            int samples = ConfigManager.BufferSize / 2;
            for (int n = 0; n < frames; n++)
            {
                // The phase offset -n * samples keeps the tone continuous across frames; sequence
                // numbers start at 1.
                vm.processChat(Voice(SoundFormatterType.PCM_UNCOMPRESSED, Bytes(Tone(frequency, 9000, samples, -n * samples)), n + 1, sender, channel));
                // Frames are paced at real time so the jitter buffer sees a steady sender.
                Thread.Sleep(20);
            }
        }

        [Fact]
        public void LinkBoxGetsKeepAlivesAndAudioAndItsAudioIsPlayed()
        {
            string linkBox = vm.getLinkBox2ndGenChannelName();
            uint micVolume = engine.Config.ManikinMicVolume;
            using (UdpCatcher box = new UdpCatcher(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 11005)))
            {
                Func<string, SimPacket> next = what =>
                {
                    byte[] datagram;
                    // Each wait is bounded at 5 s so a silent engine fails the test instead of
                    // hanging it.
                    Assert.True(box.Datagrams.TryTake(out datagram, 5000), "no " + what + " reached the link box");
                    return SimPacketSerialization.Deserialize(datagram);
                };
                Attendee linkBoxAttendee = new Attendee("linkbox", 1, "Manikin", "127.0.0.2");
                try
                {
                    vm.setChannelData(linkBox, 1);
                    vm.addChannel(linkBox, new Dictionary<string, Attendee> { { "linkbox", linkBoxAttendee } });
                    vm.enableLinkBoxUDPConnection(linkBoxAttendee);
                    vm.StartLinkBoxKeepAlive();
                    // Keep-alives sent before the update may still carry the old value, so the
                    // loop below skips them until micVolume reads 5.
                    engine.Config.sendConfigUpdate(VolumeOperations.manikinMicVolumeAdjust, 30000);
                    SimPacket keepAlive;
                    do
                    {
                        keepAlive = next("keep-alive");
                    }
                    while (keepAlive.micVolume != 5);
                    // A keep-alive carries no audio payload.
                    Assert.Empty(keepAlive.Payload);

                    OpusEncoder encoder = new OpusEncoder(Application.VoIP, Rate, 1);
                    int mark = engine.Played(Guid.Empty).Length;
                    for (uint n = 0; n < 40; n++)
                    {
                        // 320 samples is one 20 ms frame at 16 kHz, again phase-continuous across
                        // frames.
                        byte[] pcm = Bytes(Tone(500, 9000, 320, -(int)n * 320));
                        int encoded;
                        byte[] payload = encoder.Encode(pcm, pcm.Length, out encoded);
                        // Encode returns a larger buffer; only the first encoded bytes are the
                        // frame.
                        Array.Resize(ref payload, encoded);
                        byte[] packet = SimPacketSerialization.Serialize(new SimPacket(n, SimCodec.OPUS, payload));
                        box.Udp.Send(packet, packet.Length, new IPEndPoint(IPAddress.Loopback, 11005));
                        Thread.Sleep(20);
                    }
                    Thread.Sleep(300);
                    Assert.Contains("linkbox LinkBoxG2 127.0.0.2", engine.Events);
                    // 40 frames of 20 ms give 800 ms, 16 windows; at least 8 must show the 500 Hz
                    // tone.
                    Assert.True(ToneStretches(PlayedSince(mark), 500) >= 8, "the link box audio was not played");

                    vm.setActiveChannel(linkBox);
                    vm.setCurrentChannelType(ChannelType.LINKBOX);
                    // Talking on the LINKBOX channel type should send audio to the box; the loop
                    // below skips keep-alives, which have empty payloads.
                    vm.startRecording(true, false, true);
                    SimPacket audio;
                    do
                    {
                        audio = next("audio");
                    }
                    while (audio.Payload.Length == 0);
                    Assert.Equal(SimCodec.OPUS, audio.Codec);
                }
                finally
                {
                    vm.stopRecording(true, true, true);
                    vm.setCurrentChannelType(ChannelType.UNKNOWN);
                    vm.setActiveChannel(null);
                    vm.disableLinkBoxUDPConnection("linkbox");
                    vm.removePrivateChannel(linkBox, -1);
                    // The send job lives on the ServerFacade singleton and would outlast the test
                    // if left.
                    ServerFacade.sGet().DeleteFromSendJob("LinkBoxChat");
                    engine.Config.ManikinMicVolume = micVolume;
                }
            }
        }

        [Fact]
        public void RoutedChannelAndMicrophonePlayOnTheAudioRouteDevice()
        {
            // A fresh device id means engine.Played(route) holds only what this test routes.
            Guid route = Guid.NewGuid();
            DeviceConf devices = vm.mAudioDeviceConfiguration;
            string routing = vm.getAudioRoutingChannelName();
            string capture = WriteCapture(Tone(1000, 9000, Rate));
            try
            {
                engine.Config.writeRegistry(ConfigManager.ENABLE_AUDIO_ROUTE_KEY, "TRUE");
                engine.Config.writeRegistry(ConfigManager.AUDIO_ROUTE_OUTPUT_DEVICE_KEY, route.ToString());
                // The engine's device configuration is replaced for the test and the saved one is
                // put back in finally.
                vm.mAudioDeviceConfiguration = new DeviceConf();
                vm.player.StartPlayingAudioRoute();
                vm.setChannelData(routing, 1);
                // 25 frames of 500 Hz, half a second, arrive on the routing channel while the
                // route player runs.
                Receive("routedpeer", routing, 500, 25);

                Environment.SetEnvironmentVariable("VOICECONF_CAPTURE_FILE", capture);
                vm.setCurrentChannelType(ChannelType.AUDIO_ROUTING);
                vm.startRecording(true, false, false);
                Thread.Sleep(800);
                vm.stopRecording(true, false, false);
                Thread.Sleep(200);
                short[] routed = engine.Played(route);
                Assert.True(ToneStretches(routed, 500) >= 5, "the routed channel did not play on the route device");
                // Both tones must reach the same route device, at least 5 windows each.
                Assert.True(ToneStretches(routed, 1000) >= 5, "the microphone did not play on the route device");
            }
            finally
            {
                Environment.SetEnvironmentVariable("VOICECONF_CAPTURE_FILE", null);
                vm.setCurrentChannelType(ChannelType.UNKNOWN);
                vm.removeChannelData(routing);
                vm.player.StopPlayingAudioRoute();
                engine.Config.writeRegistry(ConfigManager.ENABLE_AUDIO_ROUTE_KEY, "FALSE");
                engine.Config.writeRegistry(ConfigManager.AUDIO_ROUTE_OUTPUT_DEVICE_KEY, "");
                vm.mAudioDeviceConfiguration = devices;
                File.Delete(capture);
            }
        }

        [Fact]
        public void StatisticsMoveAndResetAndDiagnosticsAreLogged()
        {
            vm.setChannelData("StatsCh", 1);
            try
            {
                vm.resetPlaybackCounters();
                Receive("statspeer", "StatsCh", 300, 10);
                // dataReceived must equal the 10 frames sent, and some frames must have played,
                // before the reset is checked.
                WaitFor(() => vm.getPlayStats().dataReceived == 10 && vm.getPlayStats().playedFrames > 0, "the play statistics did not move");
                vm.resetPlaybackCounters();
                Assert.Equal(0, vm.getPlayStats().dataReceived);

                vm.startRecording(true, false, false);
                Thread.Sleep(300);
                vm.stopRecording(true, false, false);
                Assert.True(vm.getRecordingStats().recordedFrames > 0, "the recording statistics did not move");
                vm.resetRecordedFramesCounter();
                // Both reset calls are needed: one clears recordedFrames, the other
                // averageCounter.
                vm.resetRecordFrameStat();
                Assert.Equal(0, vm.getRecordingStats().recordedFrames);
                Assert.Equal(0, vm.getRecordingStats().averageCounter);
            }
            finally
            {
                vm.removeChannelData("StatsCh");
            }

            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            // Console and Trace are both captured into one writer, because the three diagnostics
            // may use either.
            System.Diagnostics.TextWriterTraceListener trace = new System.Diagnostics.TextWriterTraceListener(output);
            System.Diagnostics.Trace.Listeners.Add(trace);
            Console.SetOut(output);
            try
            {
                ((ILogger)vm).Log(LogLevel.Information, new EventId(), "logged through the engine", null, (state, e) => state);
                vm.dumpConnectionStatusInfo();
                vm.DumpInfo();
            }
            finally
            {
                Console.SetOut(console);
                System.Diagnostics.Trace.Listeners.Remove(trace);
            }
            // The expected text shows an Information-level message written with a TRACE prefix.
            Assert.Contains("TRACE logged through the engine", output.ToString());
            Assert.Contains("Tcp connection status: Connected", output.ToString());
            Assert.Contains("DumpInfo - mChannels", output.ToString());
        }

        [Fact]
        public void ReceivedAudioIsSavedAsVCArxWav()
        {
            // A relative name, so the path depends on the current directory of the test run.
            string saved = Path.GetFullPath("VCArx.wav");
            // Removes a file left by an earlier run, so the wait below sees only a new one.
            File.Delete(saved);
            vm.setChannelData("RecordCh", 1);
            try
            {
                ConfigManager.wavRxRecord = true;
                Receive("recordpeer", "RecordCh", 800, 25);
                Thread.Sleep(300);
                // Saving is switched on only after the frames were recorded; the wait requires
                // more than a 44-byte header.
                ConfigManager.wavSaveRxRecToFile = true;
                WaitFor(() => File.Exists(saved) && new FileInfo(saved).Length > 44, "VCArx.wav was not written");
                Thread.Sleep(200);
                byte[] wav = File.ReadAllBytes(saved);
                Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(wav, 0, 4));
                // Offset 24 in a 44-byte WAV header is the sample-rate field.
                Assert.Equal(16000, BitConverter.ToInt32(wav, 24));
                // Samples start right after the 44-byte header.
                Assert.True(ToneStretches(Samples(wav.Skip(44).ToArray()), 800) >= 8, "the received tone is not in VCArx.wav");
            }
            finally
            {
                ConfigManager.wavRxRecord = false;
                vm.removeChannelData("RecordCh");
                File.Delete(saved);
            }
        }

        [Fact]
        public void WavTxFromFileMixesTheTestToneIntoWhatIsSent()
        {
            // The value set under this LocalMachine key points to the test's base directory while
            // wavTxFromFile is on; the test then expects a 1 kHz tone in the packets sent.
            const string InstructorKey = "Software\\Zalrevel Medical\\Zalrevel Instructor Application";
            vm.setActiveChannel("TxCh");
            using (ChatCatcher listener = new ChatCatcher(vm))
            {
                try
                {
                    Registry.LocalMachine.CreateSubKey(InstructorKey).SetValue("VoiceConferenceApplication", AppDomain.CurrentDomain.BaseDirectory);
                    ConfigManager.wavTxFromFile = true;
                    // Re-selecting the current input device applies the flag; the same call in
                    // finally applies it again after the flag is cleared.
                    vm.inputDeviceChanged(vm.getDeviceConfiguration().inputDevice);
                    vm.SetCodec(SoundFormatterType.PCM_UNCOMPRESSED);
                    vm.startRecording(true, false, false);
                    Thread.Sleep(600);
                    vm.stopRecording(true, false, false);
                    // Only packets addressed to TxCh are read, as raw PCM samples.
                    short[] sent = listener.Packets().Where(p => p.mContentsData.mReceivers[0] == "TxCh")
                        .SelectMany(p => Samples(p.mContentsData.GetBinary())).ToArray();
                    Assert.True(ToneStretches(sent, 1000) >= 5, "the test tone was not sent");
                }
                finally
                {
                    ConfigManager.wavTxFromFile = false;
                    Registry.LocalMachine.OpenSubKey(InstructorKey, true).DeleteValue("VoiceConferenceApplication", false);
                    vm.inputDeviceChanged(vm.getDeviceConfiguration().inputDevice);
                    vm.SetCodec(SoundFormatterType.OPUS);
                    vm.setActiveChannel(null);
                }
            }
        }

        [Fact]
        public void ManikinUnmutesTheAudioEndpointsWhenAClientConnects()
        {
            IMMDeviceEnumerator enumerator = new MMDeviceEnumeratorComObject() as IMMDeviceEnumerator;
            List<IAudioEndpointVolume> endpoints = new List<IAudioEndpointVolume>();
            // For each of the two data-flow values, the first endpoint is muted before the engine
            // acts.
            foreach (int flow in new[] { 0, 1 })
            {
                IMMDeviceCollection collection;
                IMMDevice device;
                IAudioEndpointVolume volume;
                Guid iid = typeof(IAudioEndpointVolume).GUID;
                enumerator.EnumAudioEndpoints(flow, 15, out collection);
                collection.Item(0, out device);
                device.Activate(ref iid, 23, 0, out volume);
                volume.SetMute(true, Guid.Empty);
                endpoints.Add(volume);
            }
            bool manikin = engine.Config.IsManikin;
            // The unmute is expected only on a manikin, so the flag is set just around the
            // simulated connection.
            engine.Config.IsManikin = true;
            try
            {
                vm.AddWantedClient("tuningpeer");
                // Announcing a wanted client through service-discovery data is what counts as a
                // client connecting here.
                vm.ProcessBonjourData("tuningpeer", new VcaServiceItem { Sender = "tuningpeer", SenderIp = "127.0.0.6", VcaType = "Instructor" });
            }
            finally
            {
                engine.Config.IsManikin = manikin;
            }
            // Every endpoint muted above must now read unmuted.
            foreach (IAudioEndpointVolume volume in endpoints)
            {
                bool muted;
                volume.GetMute(out muted);
                Assert.False(muted);
            }
        }
    }
}
