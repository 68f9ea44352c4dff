using System;
using VoiceConfTypes;

namespace VoiceConf
{
    /// <summary>
    /// Base of the frame encoders that the recorder picks by formaterType. Each call turns one frame
    /// of 16-bit mono PCM into the format that wFormatTagID names: MS-ADPCM (0x2, one block per
    /// frame) or GSM 6.10 (0x31, 33 bytes per 160 samples).
    /// </summary>
    public class Compress
    {
        public string codecname;
        public short wFormatTagID;
        public SoundFormatterType formaterType;

        private IntPtr gsm;

        ~Compress()
        {
            Gsm.Destroy(gsm);
        }

        /// <summary>
        /// Encodes the first size bytes of pcm (16-bit mono samples of the rate in fmt).
        /// </summary>
        public byte[] compressSound(WaveLib.WaveFormatEx fmt, byte[] pcm, int size)
        {
            short[] samples = new short[size / 2];
            Buffer.BlockCopy(pcm, 0, samples, 0, samples.Length * 2);
            switch (wFormatTagID)
            {
                case 0x2:
                    return MsAdpcm.Encode(samples);
                case 0x31:
                    if (gsm == IntPtr.Zero)
                    {
                        gsm = Gsm.gsm_create();
                    }
                    return Gsm.Encode(gsm, samples);
                default:
                    throw new NotSupportedException("No encoder for format tag " + wFormatTagID);
            }
        }
    }

    /// <summary>
    /// MS-ADPCM, mono: one block per frame. The 7-byte block header holds the predictor index, the
    /// initial step (delta) and the two first samples (second one first); then one 4-bit code per
    /// further sample, high nibble first.
    /// </summary>
    internal static class MsAdpcm
    {
        private static readonly int[] Coef1 = { 256, 512, 0, 192, 240, 460, 392 };
        private static readonly int[] Coef2 = { 0, -256, 0, 64, 0, -208, -232 };
        private static readonly int[] Adapt = { 230, 230, 230, 230, 307, 409, 512, 614, 768, 614, 512, 409, 307, 230, 230, 230 };

        /// <summary>
        /// Encodes at least 2 samples into one block, with the predictor that leaves the least error.
        /// </summary>
        public static byte[] Encode(short[] x)
        {
            byte[] best = null;
            long bestError = long.MaxValue;
            for (int p = 0; p < Coef1.Length; p++)
            {
                byte[] block = new byte[7 + (x.Length - 1) / 2];
                long error = EncodeWith(p, x, block);
                if (error < bestError)
                {
                    best = block;
                    bestError = error;
                }
            }
            return best;
        }

        private static long EncodeWith(int p, short[] x, byte[] block)
        {
            int s2 = x[0], s1 = x[1];
            int delta = x.Length > 2 ? Math.Max(16, Math.Abs(x[2] - Predict(p, s1, s2)) / 4) : 16;
            block[0] = (byte)p;
            Put(block, 1, delta);
            Put(block, 3, s1);
            Put(block, 5, s2);
            long error = 0;
            for (int i = 2; i < x.Length; i++)
            {
                int diff = x[i] - Predict(p, s1, s2);
                int code = Math.Max(-8, Math.Min(7, (diff + (diff >= 0 ? delta / 2 : -delta / 2)) / delta));
                int sample = Step(p, code, ref s1, ref s2, ref delta);
                error += (long)(x[i] - sample) * (x[i] - sample);
                block[7 + (i - 2) / 2] |= (byte)((i % 2 == 0) ? (code & 0xF) << 4 : code & 0xF);
            }
            return error;
        }

        /// <summary>
        /// Decodes one block of length bytes.
        /// </summary>
        public static short[] Decode(byte[] block, int length)
        {
            int p = Math.Min((int)block[0], Coef1.Length - 1);
            int delta = BitConverter.ToInt16(block, 1);
            int s1 = BitConverter.ToInt16(block, 3), s2 = BitConverter.ToInt16(block, 5);
            short[] x = new short[2 + (length - 7) * 2];
            x[0] = (short)s2;
            x[1] = (short)s1;
            for (int i = 2; i < x.Length; i++)
            {
                int b = block[7 + (i - 2) / 2];
                int code = (i % 2 == 0) ? b >> 4 : b & 0xF;
                x[i] = (short)Step(p, code >= 8 ? code - 16 : code, ref s1, ref s2, ref delta);
            }
            return x;
        }

        private static int Predict(int p, int s1, int s2)
        {
            return (s1 * Coef1[p] + s2 * Coef2[p]) / 256;
        }

        /// <summary>
        /// The decoder's step for a signed code (-8..7): the new sample, with the state moved on.
        /// </summary>
        private static int Step(int p, int code, ref int s1, ref int s2, ref int delta)
        {
            int sample = Math.Max(short.MinValue, Math.Min(short.MaxValue, Predict(p, s1, s2) + code * delta));
            s2 = s1;
            s1 = sample;
            delta = Math.Max(16, Adapt[code & 0xF] * delta / 256);
            return sample;
        }

        private static void Put(byte[] block, int at, int value)
        {
            block[at] = (byte)value;
            block[at + 1] = (byte)(value >> 8);
        }
    }
}
