namespace VoiceConfTypes
{
    /// <summary>
    /// Audio format of a voice frame on the wire. SPEEX keeps the value 2048 that VoiceManager
    /// compares against; the others follow the wave format tags where one exists.
    /// </summary>
    public enum SoundFormatterType
    {
        NONE = 0,
        PCM_UNCOMPRESSED = 1,
        MS_ADPCM = 2,
        GSM_6_10 = 0x31,
        SPEEX = 2048,
        OPUS = 2049
    }
}
