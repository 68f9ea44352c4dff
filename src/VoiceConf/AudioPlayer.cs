using System;

namespace VoiceConf
{
    /// <summary>
    /// State of a local wav file playback.
    /// </summary>
    internal enum AudioPlayerStatus
    {
        PLAYING,
        PAUSED,
        FINISHED
    }

    /// <summary>
    /// The output a local wav file is played on: the main output or the audio route.
    /// </summary>
    public enum AudioPlayerChannel
    {
        MAIN_OUTPUT,
        AUDIO_ROUTE
    }

    /// <summary>
    /// Plays a wav file into the player, one buffer each playback wake-up.
    /// </summary>
    internal class AudioPlayer
    {
        public AudioPlayer(PlaySnd owner, AudioPlayerChannel channel, string filename, int offsetMs, out long soundLength)
        {
            throw new NotImplementedException();
        }

        public AudioPlayerStatus addAudioData()
        {
            throw new NotImplementedException();
        }

        public void Stop()
        {
            throw new NotImplementedException();
        }

        public void Pause()
        {
            throw new NotImplementedException();
        }
    }
}
