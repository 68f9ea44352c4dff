using System;
using VoiceConfTypes;

namespace VoiceConf
{
    /// <summary>
    /// Base of the frame decoders that the player picks by formaterType.
    /// </summary>
    public class DeCompress
    {
        public string codecname;
        public short wFormatTagID;
        public SoundFormatterType formaterType;

        public byte[] DeCompSound(WaveLib.WaveFormatEx fmt, byte[] data, int length)
        {
            throw new NotImplementedException();
        }
    }
}
