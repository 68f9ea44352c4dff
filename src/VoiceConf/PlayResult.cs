namespace VoiceConf
{
    /// <summary>
    /// Outcome of starting a wav file playback.
    /// </summary>
    public enum PlayResult
    {
        Success,
        OffsetOutsideRange,
        FileAccessError,
        NoChannel
    }
}
