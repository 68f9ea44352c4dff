using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using NetDataLib;
using VoiceConfTypes;
using Xunit;
using static VoiceConf.Tests.EngineAudio;

namespace VoiceConf.Tests
{
    /// <summary>
    /// The engine's codecs, echo cancelling and noise reduction on its own paths: what the
    /// recorder captures (VOICECONF_CAPTURE_FILE) and sends (caught at a test port), and what the
    /// player plays of packets handed to processChat or OnWriteBuffer.
    /// </summary>
    [Collection("Engine")]
    public class CodecEngineTests
    {
        private const int Frame = 320;
        private readonly EngineFixture engine;

        public CodecEngineTests(EngineFixture engine)
        {
            this.engine = engine;
        }

        private static double MeanSquare(short[] x)
        {
            return MeanSquare(x, 0, x.Length);
        }

        private static double MeanSquare(short[] x, int from, int count)
        {
            double sum = 0;
            for (int i = from; i < from + count; i++)
            {
                sum += (double)x[i] * x[i];
            }
            return count == 0 ? 0 : sum / count;
        }

        /// <summary>
        /// The samples of the engine's Opus packets from the given one on, decoded.
        /// </summary>
        private static short[] DecodeOpus(List<DataPacket> sent, int from)
        {
            OpusDotNet.OpusDecoder decoder = new OpusDotNet.OpusDecoder(Rate, 1);
            List<short> samples = new List<short>();
            for (int n = 0; n < sent.Count; n++)
            {
                Assert.Equal(SoundFormatterType.OPUS, sent[n].mContentsData.mFormatterType);
                byte[] data = sent[n].mContentsData.GetBinary();
                byte[] pcm = decoder.Decode(data, data.Length, out int length);
                for (int i = 0; n >= from && i < length / 2; i++)
                {
                    samples.Add(BitConverter.ToInt16(pcm, i * 2));
                }
            }
            return samples.ToArray();
        }

        /// <summary>
        /// The 20 ms blocks of what the default output played after the first `from` samples, once
        /// the player has had time to play what it holds.
        /// </summary>
        private List<short[]> PlayedBlocks(int from)
        {
            Thread.Sleep(800);
            short[] played = engine.Played(Guid.Empty);
            List<short[]> blocks = new List<short[]>();
            for (int at = from; at + Frame <= played.Length; at += Frame)
            {
                short[] block = new short[Frame];
                Array.Copy(played, at, block, 0, Frame);
                blocks.Add(block);
            }
            return blocks;
        }

        private static SoundFormatterType CodecOf(string compression)
        {
            switch (compression)
            {
                case "opus": return SoundFormatterType.OPUS;
                case "speex": return SoundFormatterType.SPEEX;
                case "adpcm": return SoundFormatterType.MS_ADPCM;
                case "gsm": return SoundFormatterType.GSM_6_10;
                default: return SoundFormatterType.PCM_UNCOMPRESSED;
            }
        }

        [Theory]
        [InlineData("opus", 0)]
        [InlineData("speex", 0)]
        [InlineData("adpcm", 166)]    // one MS-ADPCM block: 7-byte header, a nibble for each further sample
        [InlineData("gsm", 66)]       // two 33-byte GSM 6.10 frames of 160 samples
        [InlineData("none", 640)]     // PCM
        public void EachCompressionCarriesToneFromSendToReceivePath(string compression, int packetBytes)
        {
            VoiceManager vm = engine.Vm;
            string before = ConfigManager.Compression;
            int amplitude = 8000, from = engine.Played(Guid.Empty).Length;
            vm.setChannelData("CodecCh", 1);
            try
            {
                // As at start: the codecs are built from Compression, and the recorder takes its codec.
                ConfigManager.Compression = compression;
                vm.initCodec();
                vm.SetCodec(CodecOf(compression));
                List<DataPacket> sent = Talk(engine.Vm, Tone(1000, amplitude, Rate), 1500, p => vm.processChat(Voice(p.mContentsData.mFormatterType, p.mContentsData.GetBinary(), p.mContentsData.mSequenceNumber, "codecpeer", "CodecCh")));
                Assert.InRange(sent.Count, 50, 100);
                Assert.All(sent, p => Assert.Equal(CodecOf(compression), p.mContentsData.mFormatterType));
                Assert.All(sent, p => Assert.True(packetBytes == 0 || p.mContentsData.GetBinary().Length == packetBytes));

                List<short[]> blocks = PlayedBlocks(from);
                double full = amplitude * (double)amplitude / 2;
                // Most of the energy of the frames sent (fades at start and stop cost about 10 of them).
                Assert.InRange(blocks.Sum(MeanSquare) / (sent.Count * full), 0.6, 1.2);
                // The pitch, counted by zero crossings over the blocks that carry the tone.
                short[] loud = blocks.Where(b => MeanSquare(b) > full / 4).SelectMany(b => b).ToArray();
                int crossings = Enumerable.Range(1, loud.Length - 1).Count(i => (loud[i - 1] < 0) != (loud[i] < 0));
                Assert.InRange(crossings * (double)Rate / 2 / loud.Length, 950, 1050);
            }
            finally
            {
                ConfigManager.Compression = before;
                vm.initCodec();
                vm.SetCodec(CodecOf(before));
                vm.removeChannelData("CodecCh");
            }
        }

        /// <summary>
        /// Talks a capture of the played tone's echo on a manikin in two-way communication while a
        /// peer's tone plays; returns the mean square of what was sent in the last second.
        /// </summary>
        private double EchoSent(bool cancelling)
        {
            ConfigManager config = ConfigManager.sGet();
            bool manikin = config.IsManikin, twoWay = ConfigManager.twoWayCommunicationEnabled, echo = ConfigManager.useNewEchoCancellation;
            engine.Vm.setChannelData("EchoCh", 1);
            try
            {
                config.IsManikin = true;
                ConfigManager.twoWayCommunicationEnabled = true;
                ConfigManager.useNewEchoCancellation = cancelling;
                // Noise reduction is off on this manikin: the canceller's denoiser is rebuilt without
                // it, so that only echo cancelling can remove the steady tone.
                engine.Vm.webRTC_ConfigChanged();
                byte[] played = Bytes(Tone(1000, 8000, Frame));
                int seqNo = 0;
                List<DataPacket> sent = Talk(engine.Vm, Tone(1000, 4000, Rate, 5), 3500, p => engine.Vm.processChat(Voice(SoundFormatterType.PCM_UNCOMPRESSED, played, ++seqNo, "echopeer" + cancelling, "EchoCh")));
                return MeanSquare(DecodeOpus(sent, sent.Count - 60).Take(50 * Frame).ToArray());
            }
            finally
            {
                config.IsManikin = manikin;
                ConfigManager.twoWayCommunicationEnabled = twoWay;
                ConfigManager.useNewEchoCancellation = echo;
                engine.Vm.initWebRTC();
                engine.Vm.removeChannelData("EchoCh");
            }
        }

        [Fact]
        public void EchoCancellingOnManikinRemovesPlayedSignalFromWhatItSends()
        {
            double without = EchoSent(false), with = EchoSent(true);
            Assert.True(without > 4000 * 4000 / 4, "the echo was not sent without cancelling: " + without);
            Assert.True(with < without / 10, "cancelling left " + with + " of " + without);
        }

        /// <summary>
        /// Talks steady noise on a manikin; returns the mean square of what was sent in the last second.
        /// </summary>
        private double NoiseSent(bool reduction)
        {
            ConfigManager config = ConfigManager.sGet();
            bool manikin = config.IsManikin, before = ConfigManager.useNoiseReduction;
            try
            {
                config.IsManikin = true;
                ConfigManager.useNoiseReduction = reduction;
                engine.Vm.initCodec();
                Random random = new Random(7);
                short[] noise = Enumerable.Range(0, Rate).Select(i => (short)random.Next(-6000, 6000)).ToArray();
                List<DataPacket> sent = Talk(engine.Vm, noise, 3000, null);
                return MeanSquare(DecodeOpus(sent, sent.Count - 60).Take(50 * Frame).ToArray());
            }
            finally
            {
                config.IsManikin = manikin;
                ConfigManager.useNoiseReduction = before;
                engine.Vm.initCodec();
            }
        }

        [Fact]
        public void NoiseReductionOnManikinRunsPreprocessorOnWhatItSends()
        {
            double without = NoiseSent(false), with = NoiseSent(true);
            Assert.True(with < without / 4, "noise reduction left " + with + " of " + without);
        }

        /// <summary>
        /// After a muted stretch, the Opus frames that fade in are played as decoded audio, whether
        /// the jitter buffer holds them encoded (decoded in SoundBuffer.getDataFromBuff) or decoded
        /// (in PlaySnd.OnWriteBuffer).
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void OpusFadeInAfterMutedStretchPlaysDecodedFrames(bool reorderCompressedFrames)
        {
            bool before = ConfigManager.reorderCompressedFrames;
            int from = engine.Played(Guid.Empty).Length;
            OpusDotNet.OpusEncoder encoder = new OpusDotNet.OpusEncoder(OpusDotNet.Application.VoIP, Rate, 1);
            engine.Vm.setChannelData("FadeCh", 1);
            try
            {
                ConfigManager.reorderCompressedFrames = reorderCompressedFrames;
                byte[] pcm = Bytes(Tone(1000, 8000, Frame));
                // The frames are sent at the player's pace, so that no underrun replay is heard.
                System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
                for (int n = 1; n <= 50; n++)
                {
                    byte[] opus = encoder.Encode(pcm, pcm.Length, out int length);
                    Array.Resize(ref opus, length);
                    DataPacket packet = Voice(SoundFormatterType.OPUS, opus, n, "fadepeer" + reorderCompressedFrames, "FadeCh");
                    engine.Vm.player.OnWriteBuffer(packet, "FadeCh", n <= 10);
                    Thread.Sleep((int)Math.Max(0, n * 20 - watch.ElapsedMilliseconds));
                }
                // The 40 sounding frames, the first 25 of them fading in, are all heard: counted in
                // pieces of two periods of the tone that are not silent.
                short[] played = PlayedBlocks(from).SelectMany(b => b).ToArray();
                int pieces = Enumerable.Range(0, played.Length / 32).Count(i => MeanSquare(played, i * 32, 32) > 50 * 50);
                Assert.InRange(pieces * 32.0 / Frame, 37, 43);
            }
            finally
            {
                ConfigManager.reorderCompressedFrames = before;
                engine.Vm.removeChannelData("FadeCh");
            }
        }
    }
}
