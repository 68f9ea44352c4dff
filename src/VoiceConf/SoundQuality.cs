namespace VoiceConf
{
    /// <summary>
    /// The two sound quality settings, as stored in the registry.
    /// </summary>
    public static class SoundQuality
    {
        public const string HIGH = "HIGH";
        public const string NORMAL = "NORMAL";
    }
}
