using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using NetDataLib;
using VoiceConfTypes;
using Xunit;
using static VoiceConf.Tests.EngineAudio;

namespace VoiceConf.Tests
{
    /// <summary>
    /// Talk and listen through the engine's own audio path: sound captured from the stand-in
    /// device goes out as PCM voice packets, and received voice frames come out of the default
    /// output device through the sender's jitter buffer and the mixer. Frames are 20 ms, 320
    /// samples at 16 kHz.
    /// </summary>
    [Collection("Engine")]
    public class TalkListenTests
    {
        private const int Frame = 320;
        private const string Channel = "ListenCh";
        private readonly EngineFixture engine;

        public TalkListenTests(EngineFixture engine)
        {
            this.engine = engine;
        }

        private static double Mean(short[] frame)
        {
            return frame.Average(s => (double)s);
        }

        /// <summary>
        /// Talks for the given time with a capture of a DC offset of 4000 plus a 1 kHz tone of
        /// amplitude 3000, and returns the mono frames of the PCM voice packets that the engine
        /// sent to a UDP destination added for the test.
        /// </summary>
        private List<short[]> Talk(int milliseconds)
        {
            VoiceManager vm = engine.Vm;
            short[] capture = Tone(1000, 3000, Rate).Select(s => (short)(4000 + s)).ToArray();
            object recorder = typeof(VoiceManager).GetField("recorder", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(vm);
            SoundFormatterType codec = (SoundFormatterType)recorder.GetType().GetMethod("GetActiveCodec").Invoke(recorder, null);
            List<DataPacket> sent;
            vm.SetCodec(SoundFormatterType.PCM_UNCOMPRESSED);
            try
            {
                sent = EngineAudio.Talk(vm, capture, milliseconds);
            }
            finally
            {
                vm.SetCodec(codec);
            }
            Assert.All(sent, p => Assert.Equal(SoundFormatterType.PCM_UNCOMPRESSED, p.mContentsData.mFormatterType));
            return sent.Select(p => Samples(p.mContentsData.GetBinary())).ToList();
        }

        [Fact]
        public void CapturedSoundGoesOutAsVoicePacketsWithFadeInAndFadeOut()
        {
            // Stopping a link-box file while idle must leave no fade pending for the next talk.
            engine.Vm.stopRecording(false, true, false);
            List<short[]> frames = Talk(600);
            Assert.True(frames.Count > 25, frames.Count + " packets");
            Assert.All(frames, f => Assert.Equal(Frame, f.Length));

            // The first five packets fade in; from the sixth on they carry the captured sound at
            // full level: DC 4000 with tone peaks at 1000 and 7000.
            double[] means = frames.Select(Mean).ToArray();
            Assert.True(means[0] < 1000, "the first packet is not faded in: " + means[0]);
            Assert.True(means.Take(6).Zip(means.Skip(1).Take(5), (a, b) => a <= b).All(up => up), string.Join(" ", means.Take(6)));
            Assert.Equal(4000, means[5], 0);
            int last = Array.FindLastIndex(means, m => Math.Abs(m - 4000) < 20);
            Assert.Equal(new short[] { 1000, 7000 }, new[] { frames[last].Min(), frames[last].Max() });

            // Releasing the talk button fades out over 15 packets instead of cutting the sound.
            double[] tail = means.Skip(last + 1).ToArray();
            Assert.True(tail.Length >= 10 && tail.Last() < 600 && tail.First() > tail.Last() + 2500, string.Join(" ", tail));
        }

        [Fact]
        public void HighPassFilterOnManikinTakesDcOffsetOutOfSentVoice()
        {
            VoiceManager vm = engine.Vm;
            FieldInfo filterCutOff = typeof(BiQuadFilter).GetField("cutOffFrequency", BindingFlags.NonPublic | BindingFlags.Static);
            uint oldFilter = (uint)filterCutOff.GetValue(null);
            uint oldCutOff = engine.Config.CutOffFrequency;
            bool oldManikin = vm.mIsManikin;
            object oldRegistry = Registry.CurrentUser.OpenSubKey(EngineFixture.SettingsKey)?.GetValue(ConfigManager.CUTOFF_FREQ_KEY);
            List<short[]> frames;
            try
            {
                // The cut-off frequency switches the filter on only on a manikin.
                vm.mIsManikin = true;
                engine.Config.CutOffFrequency = 200;
                frames = Talk(500);
            }
            finally
            {
                vm.mIsManikin = oldManikin;
                engine.Config.CutOffFrequency = oldCutOff;
                BiQuadFilter.setHiPassFilter(16000, oldFilter, 0.7071);
                if (oldRegistry == null)
                {
                    Registry.CurrentUser.OpenSubKey(EngineFixture.SettingsKey, true).DeleteValue(ConfigManager.CUTOFF_FREQ_KEY, false);
                }
            }
            short[][] settled = frames.Skip(8).Take(8).ToArray();
            Assert.Equal(8, settled.Length);
            Assert.All(settled, f => Assert.InRange(Mean(f), -200, 200));
            Assert.All(settled, f => Assert.True(f.Max() - f.Min() > 5000, "the 1 kHz tone did not pass"));
        }

        [Fact]
        public void MutedMicSendsNoVoice()
        {
            var mic = engine.Vm.Mic;
            bool wasMuted = mic.isMicMuted;
            mic.MuteMic();
            try
            {
                Assert.Empty(Talk(300));
            }
            finally
            {
                if (!wasMuted)
                {
                    mic.UnMuteMic();
                }
            }
        }

        private static short[] Flat(int value)
        {
            return Enumerable.Repeat((short)value, Frame).ToArray();
        }

        /// <summary>
        /// Sends a silent lead frame (sequence number 1) from a new sender, so that its jitter
        /// buffer plays it and prefetches again, then the given frames in the given order. Returns
        /// the played output from its first sound on, cut into frames, once count frames have
        /// played (fewer if nothing sounds).
        /// </summary>
        private List<short[]> Play(string sender, int count, params (int seq, short[] samples)[] frames)
        {
            VoiceManager vm = engine.Vm;
            vm.setChannelData(Channel, 1);
            try
            {
                vm.processChat(Voice(SoundFormatterType.PCM_UNCOMPRESSED, Bytes(Flat(0)), 1, sender, Channel));
                Thread.Sleep(200);
                int start = engine.Played(Guid.Empty).Length;
                foreach ((int seq, short[] samples) in frames)
                {
                    vm.processChat(Voice(SoundFormatterType.PCM_UNCOMPRESSED, Bytes(samples), seq, sender, Channel));
                }
                short[] played = new short[0];
                int first = -1;
                for (int i = 0; i < 20 && (first < 0 || played.Length - first < count * Frame); i++)
                {
                    Thread.Sleep(20 * count + 100);
                    played = engine.Played(Guid.Empty).Skip(start).ToArray();
                    first = Array.FindIndex(played, s => s != 0);
                    if (first < 0 && i >= 2)
                    {
                        break;
                    }
                }
                List<short[]> result = new List<short[]>();
                for (int at = first; first >= 0 && at + Frame <= played.Length && result.Count < count; at += Frame)
                {
                    result.Add(played.Skip(at).Take(Frame).ToArray());
                }
                return result;
            }
            finally
            {
                vm.removeChannelData(Channel);
            }
        }

        private static int[] Levels(List<short[]> frames)
        {
            return frames.Select(f => (int)f.Max()).ToArray();
        }

        /// <summary>
        /// Plays the frames from sender + "0" and asserts the peak level of each played frame. A
        /// busy machine can miss refilling the output ring in time, which then plays stale chunks,
        /// so a try that does not match is repeated, up to three times, with the next sender.
        /// </summary>
        private List<short[]> Listen(string sender, int[] levels, params (int seq, short[] samples)[] frames)
        {
            List<short[]> played = null;
            for (int i = 0; i < 3 && (played == null || !Levels(played).SequenceEqual(levels)); i++)
            {
                played = Play(sender + i, levels.Length, frames);
            }
            Assert.Equal(levels, Levels(played));
            return played;
        }

        [Fact]
        public void LateFrameIsPlayedInSequenceOrder()
        {
            List<short[]> played = Listen("listen-late", new[] { 2000, 3000, 4000, 4000, 0 }, (3, Flat(3000)), (2, Flat(2000)), (4, Flat(4000)));
            // The first frame after silence is faded in over its length.
            Assert.True(played[0][0] < 20 && played[0][Frame - 1] == 2000);
        }

        [Fact]
        public void DuplicateFrameIsDropped()
        {
            // A second frame 1 after the lead frame has played, so only the duplicate check keeps it out.
            Listen("listen-dup", new[] { 2000, 3000, 4000, 4000, 0 }, (1, Flat(9000)), (2, Flat(2000)), (3, Flat(3000)), (4, Flat(4000)));
        }

        [Fact]
        public void SenderRestartingItsNumberingAfterAPauseIsPlayed()
        {
            Listen("listen-pause", new[] { 2000, 3000, 4000, 4000, 0 }, (2, Flat(2000)), (3, Flat(3000)), (4, Flat(4000)));
            // The sender's last frame is set back by a pause of a bit over a minute.
            foreach (object buffer in (System.Collections.IEnumerable)typeof(PlaySnd).GetField("listOfUsers", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(engine.Vm.player))
            {
                if (((string)buffer.GetType().GetProperty("senderId").GetValue(buffer)).StartsWith("listen-pause"))
                {
                    buffer.GetType().GetField("lastPacketIntoJbTime").SetValue(buffer, DateTime.Now.AddSeconds(-62));
                }
            }
            Assert.Contains(6000, Levels(Play("listen-pause0", 5, (2, Flat(5000)), (3, Flat(6000)), (4, Flat(7000)))));
        }

        [Fact]
        public void LostFramesAreConcealedByRepeatThenSilence()
        {
            int oldRepeats = ConfigManager.compensateByRepeatNos;
            ConfigManager.compensateByRepeatNos = 1;
            try
            {
                Listen("listen-loss", new[] { 2000, 3000, 3000, 0, 6000, 7000, 7000, 0 }, (2, Flat(2000)), (3, Flat(3000)), (6, Flat(6000)), (7, Flat(7000)));
            }
            finally
            {
                ConfigManager.compensateByRepeatNos = oldRepeats;
            }
        }

        [Fact]
        public void AttendeeAndChannelVolumeScaleThePlayedFrames()
        {
            VoiceManager vm = engine.Vm;
            Dictionary<string, Attendee> attendees = new Dictionary<string, Attendee>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < 3; i++)
            {
                attendees["listen-volume" + i] = new Attendee("listen-volume" + i, 1, "Instructor", "127.0.0.9");
                vm.SetAttendeeVolume("listen-volume" + i, 0.5f);
            }
            vm.addChannel(Channel, attendees);
            vm.SetChannelVolume(Channel, 0.25f);
            try
            {
                Listen("listen-volume", new[] { 1000, 1000, 1000, 1000, 0 }, (2, Flat(8000)), (3, Flat(8000)), (4, Flat(8000)));
            }
            finally
            {
                vm.SetChannelVolume(Channel, 1f);
                vm.removePrivateChannel(Channel, -1);
            }
        }

        [Fact]
        public void PlayoutGoesOnAfterOutputDeviceChangesWhileTalking()
        {
            VoiceManager vm = engine.Vm;
            vm.startRecording(true, false, false);
            try
            {
                // While talking, the recorder's thread waits for the player's notifications; a
                // change may come at any point of that wait.
                for (int i = 0; i < 40; i++)
                {
                    vm.outputDeviceChanged(vm.getDeviceConfiguration().outputDevice);
                    Thread.Sleep(7 + i);
                }
                Listen("listen-device", new[] { 2000, 3000, 4000, 4000, 0 }, (2, Flat(2000)), (3, Flat(3000)), (4, Flat(4000)));
            }
            finally
            {
                vm.stopRecording(true, false, false);
            }
        }

        [Fact]
        public void MuteAllStopsPlayout()
        {
            VoiceManager vm = engine.Vm;
            bool wasMuted = vm.isSpeakerMuted();
            vm.muteAll();
            try
            {
                Assert.Empty(Play("listen-muted", 3, (2, Flat(2000)), (3, Flat(3000)), (4, Flat(4000))));
            }
            finally
            {
                if (!wasMuted)
                {
                    vm.unMuteAll();
                }
            }
        }

        [Fact]
        public void UnderrunReplaysLastBufferReversedThenPlaysSilence()
        {
            short[] ramp = Enumerable.Range(0, Frame).Select(i => (short)(100 + 20 * i)).ToArray();
            List<short[]> played = Listen("listen-underrun", new[] { 3000, 3000, 6480, 6480, 0 }, (2, Flat(3000)), (3, Flat(3000)), (4, ramp));
            Assert.Equal(ramp, played[2]);
            Assert.Equal(ramp.Reverse(), played[3]);
            Assert.All(played[4], s => Assert.Equal(0, s));
        }
    }
}
