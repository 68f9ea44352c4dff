// Working replacement of the Speex wrapper library, written from its callers in this engine: it
// hands the work on to Debian's libspeex.so.1 (codec) and libspeexdsp.so.1 (preprocessor, echo
// canceller) through P/Invoke. Samples are floats or shorts in the 16-bit range throughout.
using System;
using System.Runtime.InteropServices;

namespace Speex
{
    /// <summary>
    /// The entry points and request numbers of libspeex and libspeexdsp that this library uses.
    /// </summary>
    internal static class SpeexNative
    {
        private const string Codec = "libspeex.so.1";
        private const string Dsp = "libspeexdsp.so.1";

        public const int SET_ENH = 0, SET_QUALITY = 4, ECHO_SET_SAMPLING_RATE = 24;
        public const int PP_SET_DENOISE = 0, PP_SET_AGC = 2, PP_SET_NOISE_SUPPRESS = 18, PP_SET_ECHO_SUPPRESS = 20,
            PP_SET_ECHO_SUPPRESS_ACTIVE = 22, PP_SET_ECHO_STATE = 24;

        [DllImport(Codec)] public static extern IntPtr speex_lib_get_mode(int mode);
        [DllImport(Codec)] public static extern IntPtr speex_encoder_init(IntPtr mode);
        [DllImport(Codec)] public static extern void speex_encoder_destroy(IntPtr state);
        [DllImport(Codec)] public static extern int speex_encoder_ctl(IntPtr state, int request, ref int value);
        [DllImport(Codec)] public static extern int speex_encode(IntPtr state, float[] input, IntPtr bits);
        [DllImport(Codec)] public static extern IntPtr speex_decoder_init(IntPtr mode);
        [DllImport(Codec)] public static extern void speex_decoder_destroy(IntPtr state);
        [DllImport(Codec)] public static extern int speex_decoder_ctl(IntPtr state, int request, ref int value);
        [DllImport(Codec)] public static extern int speex_decode(IntPtr state, IntPtr bits, float[] output);
        [DllImport(Codec)] public static extern void speex_bits_init(IntPtr bits);
        [DllImport(Codec)] public static extern void speex_bits_destroy(IntPtr bits);
        [DllImport(Codec)] public static extern void speex_bits_reset(IntPtr bits);
        [DllImport(Codec)] public static extern void speex_bits_insert_terminator(IntPtr bits);
        [DllImport(Codec)] public static extern int speex_bits_write(IntPtr bits, byte[] bytes, int maxLength);
        [DllImport(Codec)] public static extern void speex_bits_read_from(IntPtr bits, byte[] bytes, int length);
        [DllImport(Codec)] public static extern int speex_bits_remaining(IntPtr bits);

        [DllImport(Dsp)] public static extern IntPtr speex_preprocess_state_init(int frameSize, int sampleRate);
        [DllImport(Dsp)] public static extern void speex_preprocess_state_destroy(IntPtr state);
        [DllImport(Dsp)] public static extern int speex_preprocess_ctl(IntPtr state, int request, ref int value);
        [DllImport(Dsp)] public static extern int speex_preprocess_ctl(IntPtr state, int request, IntPtr value);
        [DllImport(Dsp)] public static extern int speex_preprocess_run(IntPtr state, short[] frame);
        [DllImport(Dsp)] public static extern IntPtr speex_echo_state_init(int frameSize, int filterLength);
        [DllImport(Dsp)] public static extern void speex_echo_state_destroy(IntPtr state);
        [DllImport(Dsp)] public static extern int speex_echo_ctl(IntPtr state, int request, ref int value);
        [DllImport(Dsp)] public static extern void speex_echo_cancellation(IntPtr state, short[] near, short[] far, short[] output);

        /// <summary>
        /// Allocates and initialises a SpeexBits structure (64 bytes is more than its size).
        /// </summary>
        public static IntPtr NewBits()
        {
            IntPtr bits = Marshal.AllocHGlobal(64);
            speex_bits_init(bits);
            return bits;
        }

        public static void FreeBits(IntPtr bits)
        {
            speex_bits_destroy(bits);
            Marshal.FreeHGlobal(bits);
        }

        /// <summary>
        /// The codec mode for a frame size: 160 samples narrowband (8 kHz), 320 wideband (16 kHz).
        /// </summary>
        public static IntPtr ModeFor(int frameSize)
        {
            if (frameSize != 160 && frameSize != 320)
            {
                throw new ArgumentException("Speex frames are 160 (narrowband) or 320 (wideband) samples", "frameSize");
            }
            return speex_lib_get_mode(frameSize == 160 ? 0 : 1);
        }
    }

    /// <summary>
    /// Adaptive echo canceller (libspeexdsp) over frames of a fixed size. The engine only names
    /// the type; WebRTC_CSWrapper builds and runs one.
    /// </summary>
    public class EchoCanceller
    {
        internal readonly IntPtr State;

        internal EchoCanceller(int frameSize, int filterLength, int sampleRate)
        {
            State = SpeexNative.speex_echo_state_init(frameSize, filterLength);
            SpeexNative.speex_echo_ctl(State, SpeexNative.ECHO_SET_SAMPLING_RATE, ref sampleRate);
        }

        ~EchoCanceller()
        {
            SpeexNative.speex_echo_state_destroy(State);
        }

        /// <summary>
        /// Writes to output the near-end frame less the echo of the far-end frame played with it.
        /// </summary>
        internal void Cancel(short[] near, short[] far, short[] output)
        {
            SpeexNative.speex_echo_cancellation(State, near, far, output);
        }
    }

    /// <summary>
    /// Noise suppression, optional automatic gain control and, with an echo canceller, residual
    /// echo suppression over frames of frameSize samples.
    /// </summary>
    public class SoundPreprocessor
    {
        private readonly IntPtr state;
        private readonly int frameSize;
        // Kept so that the canceller whose state the preprocessor reads outlives it.
        private readonly EchoCanceller echoCanceller;

        /// <param name="echoSuppress">Largest attenuation of residual echo in dB (negative, e.g. -40);
        /// half of it applies while the near end talks.</param>
        /// <param name="noiseSuppress">Largest attenuation of noise in dB (negative, e.g. -15).</param>
        /// <param name="agc">Automatic gain control.</param>
        /// <param name="denoise">Noise suppression on or off.</param>
        public SoundPreprocessor(int frameSize, int sampleRate, int echoSuppress, int noiseSuppress, EchoCanceller echoCanceller, bool agc, bool denoise)
        {
            this.frameSize = frameSize;
            this.echoCanceller = echoCanceller;
            state = SpeexNative.speex_preprocess_state_init(frameSize, sampleRate);
            int on = denoise ? 1 : 0;
            SpeexNative.speex_preprocess_ctl(state, SpeexNative.PP_SET_DENOISE, ref on);
            on = agc ? 1 : 0;
            SpeexNative.speex_preprocess_ctl(state, SpeexNative.PP_SET_AGC, ref on);
            SpeexNative.speex_preprocess_ctl(state, SpeexNative.PP_SET_NOISE_SUPPRESS, ref noiseSuppress);
            SpeexNative.speex_preprocess_ctl(state, SpeexNative.PP_SET_ECHO_SUPPRESS, ref echoSuppress);
            int active = echoSuppress / 2;
            SpeexNative.speex_preprocess_ctl(state, SpeexNative.PP_SET_ECHO_SUPPRESS_ACTIVE, ref active);
            if (echoCanceller != null)
            {
                SpeexNative.speex_preprocess_ctl(state, SpeexNative.PP_SET_ECHO_STATE, echoCanceller.State);
            }
        }

        ~SoundPreprocessor()
        {
            SpeexNative.speex_preprocess_state_destroy(state);
        }

        /// <summary>
        /// Processes the samples in place, frame by frame; samples after the last whole frame are
        /// left as they are.
        /// </summary>
        public void Preprocess(float[] samples)
        {
            short[] frame = new short[frameSize];
            for (int start = 0; start + frameSize <= samples.Length; start += frameSize)
            {
                for (int i = 0; i < frameSize; i++)
                {
                    frame[i] = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, Math.Round(samples[start + i])));
                }
                Run(frame);
                for (int i = 0; i < frameSize; i++)
                {
                    samples[start + i] = frame[i];
                }
            }
        }

        /// <summary>
        /// Processes one frame of frameSize samples in place.
        /// </summary>
        internal void Run(short[] frame)
        {
            SpeexNative.speex_preprocess_run(state, frame);
        }
    }

    /// <summary>
    /// Speex encoder: each call encodes the whole frames in the samples into one packet.
    /// </summary>
    public class SoundCompressor
    {
        private readonly IntPtr state;
        private readonly IntPtr bits;
        private readonly int frameSize;

        /// <param name="frameSize">160 (narrowband) or 320 (wideband) samples.</param>
        /// <param name="quality">Speex quality, 0..10.</param>
        public SoundCompressor(int frameSize, int quality)
        {
            this.frameSize = frameSize;
            state = SpeexNative.speex_encoder_init(SpeexNative.ModeFor(frameSize));
            SpeexNative.speex_encoder_ctl(state, SpeexNative.SET_QUALITY, ref quality);
            bits = SpeexNative.NewBits();
        }

        ~SoundCompressor()
        {
            if (state == IntPtr.Zero)
            {
                return;
            }
            SpeexNative.speex_encoder_destroy(state);
            SpeexNative.FreeBits(bits);
        }

        /// <summary>
        /// Encodes the samples (16-bit range); returns the packet, empty when there was no whole frame.
        /// </summary>
        public byte[] CompressSound(float[] samples)
        {
            SpeexNative.speex_bits_reset(bits);
            float[] frame = new float[frameSize];
            int frames = 0;
            for (int start = 0; start + frameSize <= samples.Length; start += frameSize, frames++)
            {
                // The encoder may overwrite its input, so it gets a copy.
                Array.Copy(samples, start, frame, 0, frameSize);
                SpeexNative.speex_encode(state, frame, bits);
            }
            if (frames == 0)
            {
                return new byte[0];
            }
            SpeexNative.speex_bits_insert_terminator(bits);
            byte[] packet = new byte[frames * 200];
            Array.Resize(ref packet, SpeexNative.speex_bits_write(bits, packet, packet.Length));
            return packet;
        }
    }

    /// <summary>
    /// Speex decoder for the packets of SoundCompressor.
    /// </summary>
    public class SoundDecompressor
    {
        private readonly IntPtr state;
        private readonly IntPtr bits;
        private readonly int frameSize;

        /// <param name="frameSize">160 (narrowband) or 320 (wideband) samples.</param>
        /// <param name="perceptualEnhancement">The decoder's perceptual enhancement on or off.</param>
        public SoundDecompressor(int frameSize, bool perceptualEnhancement)
        {
            this.frameSize = frameSize;
            state = SpeexNative.speex_decoder_init(SpeexNative.ModeFor(frameSize));
            int enh = perceptualEnhancement ? 1 : 0;
            SpeexNative.speex_decoder_ctl(state, SpeexNative.SET_ENH, ref enh);
            bits = SpeexNative.NewBits();
        }

        ~SoundDecompressor()
        {
            if (state == IntPtr.Zero)
            {
                return;
            }
            SpeexNative.speex_decoder_destroy(state);
            SpeexNative.FreeBits(bits);
        }

        /// <summary>
        /// Decodes every frame in the packet; returns the samples in the 16-bit range.
        /// </summary>
        public float[] DecompressSound(byte[] data)
        {
            SpeexNative.speex_bits_read_from(bits, data, data.Length);
            float[] samples = new float[0];
            float[] frame = new float[frameSize];
            // A frame needs at least 5 bits; the terminator after the last frame stops the loop.
            while (SpeexNative.speex_bits_remaining(bits) >= 5 && SpeexNative.speex_decode(state, bits, frame) == 0)
            {
                Array.Resize(ref samples, samples.Length + frameSize);
                Array.Copy(frame, 0, samples, samples.Length - frameSize, frameSize);
            }
            return samples;
        }
    }
}
