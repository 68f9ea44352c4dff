using VoiceConfTypes;

namespace VoiceConf
{
    class GSMCompress : Compress
    {
        public GSMCompress()
        {
            codecname = "Microsoft GSM 6.10";
            wFormatTagID = (short)0x31;
            formaterType = SoundFormatterType.GSM_6_10;
        }
    }
}
