using System;
using System.Runtime.InteropServices;
using VoiceConfTypes;

namespace VoiceConf
{
    class GSMCompress : Compress
    {
        public GSMCompress()
        {
            codecname = "Microsoft GSM 6.10";
            wFormatTagID = 0x31;
            formaterType = SoundFormatterType.GSM_6_10;
        }
    }

    /// <summary>
    /// GSM 6.10 full rate through Debian's libgsm.so.1: 160 samples to a 33-byte frame. A PCM
    /// frame is coded as its whole 160-sample pieces, their GSM frames one after the other.
    /// </summary>
    internal static class Gsm
    {
        private const string Lib = "libgsm.so.1";
        private const int Samples = 160, Bytes = 33;

        [DllImport(Lib)] public static extern IntPtr gsm_create();
        [DllImport(Lib)] private static extern void gsm_destroy(IntPtr gsm);
        [DllImport(Lib)] private static extern void gsm_encode(IntPtr gsm, short[] source, byte[] frame);
        [DllImport(Lib)] private static extern int gsm_decode(IntPtr gsm, byte[] frame, short[] target);

        public static void Destroy(IntPtr gsm)
        {
            if (gsm != IntPtr.Zero)
            {
                gsm_destroy(gsm);
            }
        }

        public static byte[] Encode(IntPtr gsm, short[] x)
        {
            int frames = x.Length / Samples;
            byte[] data = new byte[frames * Bytes];
            short[] piece = new short[Samples];
            byte[] frame = new byte[Bytes];
            for (int f = 0; f < frames; f++)
            {
                Array.Copy(x, f * Samples, piece, 0, Samples);
                gsm_encode(gsm, piece, frame);
                Array.Copy(frame, 0, data, f * Bytes, Bytes);
            }
            return data;
        }

        /// <summary>
        /// Decodes the whole 33-byte frames in the first length bytes; a frame libgsm rejects
        /// decodes as silence.
        /// </summary>
        public static short[] Decode(IntPtr gsm, byte[] data, int length)
        {
            int frames = length / Bytes;
            short[] x = new short[frames * Samples];
            short[] piece = new short[Samples];
            byte[] frame = new byte[Bytes];
            for (int f = 0; f < frames; f++)
            {
                Array.Copy(data, f * Bytes, frame, 0, Bytes);
                if (gsm_decode(gsm, frame, piece) == 0)
                {
                    Array.Copy(piece, 0, x, f * Samples, Samples);
                }
            }
            return x;
        }
    }
}
