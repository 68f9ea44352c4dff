using System;
using VoiceConfTypes;

namespace VoiceConf
{
    /// <summary>
    /// Base of the frame decoders that the player picks by formaterType. Each call turns one frame
    /// in the format that wFormatTagID names (MS-ADPCM 0x2, GSM 6.10 0x31; see Compress) back into
    /// 16-bit mono PCM bytes.
    /// </summary>
    public class DeCompress
    {
        public string codecname;
        public short wFormatTagID;
        public SoundFormatterType formaterType;

        private IntPtr gsm;

        ~DeCompress()
        {
            Gsm.Destroy(gsm);
        }

        /// <summary>
        /// Decodes the first length bytes of data into PCM of the rate in fmt.
        /// </summary>
        public byte[] DeCompSound(WaveLib.WaveFormatEx fmt, byte[] data, int length)
        {
            short[] samples;
            switch (wFormatTagID)
            {
                case 0x2:
                    samples = MsAdpcm.Decode(data, length);
                    break;
                case 0x31:
                    if (gsm == IntPtr.Zero)
                    {
                        gsm = Gsm.gsm_create();
                    }
                    samples = Gsm.Decode(gsm, data, length);
                    break;
                default:
                    throw new NotSupportedException("No decoder for format tag " + wFormatTagID);
            }
            byte[] pcm = new byte[samples.Length * 2];
            Buffer.BlockCopy(samples, 0, pcm, 0, pcm.Length);
            return pcm;
        }
    }
}
