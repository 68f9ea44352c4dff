namespace VoiceConf
{
    /// <summary>
    /// Kind of the active channel: an ordinary conference channel, the second generation link
    /// box channel, the audio routing channel or the virtual simulator channel.
    /// </summary>
    public enum ChannelType
    {
        UNKNOWN,
        LINKBOX,
        AUDIO_ROUTING,
        VIRTUAL
    }
}
