namespace VoiceConf
{
    /// <summary>
    /// User-visible strings of the engine.
    /// </summary>
    public static class StringTranslations
    {
        public static string You = "You";
    }
}
