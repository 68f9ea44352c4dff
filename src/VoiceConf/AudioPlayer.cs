using System;
using System.IO;
using SlimDX.Multimedia;
using VoiceConfTypes;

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
    /// Plays a wav file into the player, one buffer each playback wake-up. The file is read and
    /// converted to the engine's rate by WavHandler.loadWavFile and queued as a sender of its own;
    /// on the audio route its channel carries the "AR_" prefix that PlayChunk sends only there.
    /// </summary>
    internal class AudioPlayer
    {
        public const string SENDER_ID = "AudioPlayer";

        private readonly PlaySnd owner;
        private readonly string channel;
        private readonly byte[] wavData;
        private int position;
        // Shared by every file of a run: the player keeps this sender's buffer, which drops
        // frames numbered below those it has played.
        private static long sequenceNumber;
        private bool paused;
        private bool stopped;

        /// <summary>
        /// soundLength is the length of the file in milliseconds.
        /// </summary>
        public AudioPlayer(PlaySnd owner, AudioPlayerChannel channel, string filename, int offsetMs, out long soundLength)
        {
            this.owner = owner;
            this.channel = (channel == AudioPlayerChannel.AUDIO_ROUTE) ? "AR_" + SENDER_ID : SENDER_ID;
            WaveFormat format;
            WavHandler.loadWavFile(new FileStream(filename, FileMode.Open, FileAccess.Read), out format, out wavData);
            wavData = wavData ?? new byte[0];
            soundLength = (format.AverageBytesPerSecond > 0) ? (wavData.Length * 1000L) / format.AverageBytesPerSecond : 0;
            position = (int)Math.Min(wavData.Length, ((long)format.AverageBytesPerSecond * offsetMs / 1000) & ~1L);
        }

        public AudioPlayerStatus addAudioData()
        {
            if (stopped || position >= wavData.Length)
            {
                return AudioPlayerStatus.FINISHED;
            }
            if (paused)
            {
                return AudioPlayerStatus.PAUSED;
            }
            byte[] chunk = new byte[owner.PlaybackBufferSize];
            int count = Math.Min(chunk.Length, wavData.Length - position);
            Buffer.BlockCopy(wavData, position, chunk, 0, count);
            position += count;
            owner.AddData(chunk, SENDER_ID, ++sequenceNumber, channel, SoundFormatterType.PCM_UNCOMPRESSED, false);
            return (position >= wavData.Length) ? AudioPlayerStatus.FINISHED : AudioPlayerStatus.PLAYING;
        }

        public void Stop()
        {
            stopped = true;
        }

        public void Pause()
        {
            paused = !paused;
        }
    }
}
