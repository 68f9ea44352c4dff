// Working replacement of the OpusDotNet library, written from its callers in this engine: it hands
// the work on to the managed Opus codec Concentus (NuGet).
using System;
using Concentus.Enums;

namespace OpusDotNet
{
    /// <summary>
    /// The application an encoder is tuned for.
    /// </summary>
    public enum Application { VoIP }

    /// <summary>
    /// Encodes one frame of 16-bit little-endian PCM per call into one Opus packet.
    /// </summary>
    public class OpusEncoder
    {
        /// <summary>
        /// Sample rate of the encoder built last; the echo canceller of WebRTC_CSWrapper takes the
        /// engine's rate from it (0 while none was built).
        /// </summary>
        internal static int LastSampleRate;

        // The managed codec classes are used directly (their constructors are marked obsolete in
        // favour of a factory that may load a native libopus instead): same codec on every machine.
        private readonly Concentus.Structs.OpusEncoder encoder;
        private readonly int channels;

        public OpusEncoder(Application application, int sampleRate, int channels)
        {
            encoder = new Concentus.Structs.OpusEncoder(sampleRate, channels, OpusApplication.OPUS_APPLICATION_VOIP);
            this.channels = channels;
            LastSampleRate = sampleRate;
        }

        /// <summary>Expected packet loss in percent.</summary>
        public int ExpectedPacketLoss { get { return encoder.PacketLossPercent; } set { encoder.PacketLossPercent = value; } }

        /// <summary>In-band forward error correction.</summary>
        public bool FEC { get { return encoder.UseInbandFEC; } set { encoder.UseInbandFEC = value; } }

        /// <summary>Unconstrained variable bit rate when true, constant bit rate when false.</summary>
        public bool VBR
        {
            get { return encoder.UseVBR; }
            set { encoder.UseVBR = value; encoder.UseConstrainedVBR = false; }
        }

        /// <summary>Discontinuous transmission.</summary>
        public bool DTX { get { return encoder.UseDTX; } set { encoder.UseDTX = value; } }

        /// <summary>Computational complexity, 0..10.</summary>
        public int Complexity { get { return encoder.Complexity; } set { encoder.Complexity = value; } }

        /// <summary>
        /// Encodes pcmLength bytes of 16-bit PCM (one frame of 2.5 to 60 ms); the first encodedLength
        /// bytes of the returned buffer are the packet.
        /// </summary>
        public byte[] Encode(byte[] pcm, int pcmLength, out int encodedLength)
        {
            short[] samples = new short[pcmLength / 2];
            Buffer.BlockCopy(pcm, 0, samples, 0, samples.Length * 2);
            byte[] packet = new byte[4000];
            encodedLength = encoder.Encode(samples, 0, samples.Length / channels, packet, 0, packet.Length);
            return packet;
        }
    }

    /// <summary>
    /// Decodes one Opus packet per call into 16-bit little-endian PCM.
    /// </summary>
    public class OpusDecoder
    {
        private readonly Concentus.Structs.OpusDecoder decoder;
        private readonly int channels;
        private readonly int maxFrameSamples;

        public OpusDecoder(int sampleRate, int channels)
        {
            decoder = new Concentus.Structs.OpusDecoder(sampleRate, channels);
            this.channels = channels;
            maxFrameSamples = sampleRate * 120 / 1000;
        }

        /// <summary>
        /// Decodes the first length bytes of data; decodedLength is the number of PCM bytes at the
        /// start of the returned buffer.
        /// </summary>
        public byte[] Decode(byte[] data, int length, out int decodedLength)
        {
            short[] samples = new short[maxFrameSamples * channels];
            int frames = decoder.Decode(data, 0, length, samples, 0, maxFrameSamples, false);
            decodedLength = frames * channels * 2;
            byte[] pcm = new byte[samples.Length * 2];
            Buffer.BlockCopy(samples, 0, pcm, 0, decodedLength);
            return pcm;
        }
    }
}
