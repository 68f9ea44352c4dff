using System;
using VoiceConfTypes;

namespace VoiceConf
{
    /// <summary>
    /// Base of the frame encoders that the recorder picks by formaterType.
    /// </summary>
    public class Compress
    {
        public string codecname;
        public short wFormatTagID;
        public SoundFormatterType formaterType;

        public byte[] compressSound(WaveLib.WaveFormatEx fmt, byte[] pcm, int size)
        {
            throw new NotImplementedException();
        }
    }
}
