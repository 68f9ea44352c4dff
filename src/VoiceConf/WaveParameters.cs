namespace VoiceConf
{
    /// <summary>
    /// The sample rate that the audio devices and wav conversion use. ConfigManager keeps it equal
    /// to ConfigManager.SampleRate wherever the rate changes.
    /// </summary>
    public static class WaveParameters
    {
        public static int SAMPLESEC = ConfigManager.SampleRate;
    }
}
