using System;
using System.IO;
using SlimDX.Multimedia;
using VoiceConfTypes;

namespace VoiceConf
{
    /// <summary>
    /// Test feed into playback: while the wav file named by the audioTestFileName setting exists,
    /// each playback wake-up adds one buffer of it, looping, as if a sender called "AudioTest"
    /// had sent it.
    /// </summary>
    internal class AudioTest
    {
        public const string SENDER_ID = "AudioTest";

        private readonly PlaySnd owner;
        private readonly int bufferSize;
        private byte[] testData;
        private int position;
        // Goes on across ResetAudioDevices, which makes a new feed: the player keeps this
        // sender's buffer, which drops frames numbered below those it has played.
        private static long sequenceNumber;

        public AudioTest(PlaySnd owner, int bufferSize)
        {
            this.owner = owner;
            this.bufferSize = bufferSize;
        }

        public bool audioTestFilePresent()
        {
            return !String.IsNullOrEmpty(ConfigManager.AudioTestFileName) && File.Exists(ConfigManager.AudioTestFileName);
        }

        public void addTestData()
        {
            if (!audioTestFilePresent())
            {
                return;
            }
            if (testData == null)
            {
                using (FileStream fs = new FileStream(ConfigManager.AudioTestFileName, FileMode.Open, FileAccess.Read))
                {
                    WaveFormat format;
                    WavHandler.loadWavFile(fs, out format, out testData);
                }
                // An unreadable file is read as empty, and not again.
                testData = testData ?? new byte[0];
            }
            if (testData.Length == 0)
            {
                return;
            }
            byte[] chunk = new byte[bufferSize];
            for (int i = 0; i < chunk.Length; i++)
            {
                chunk[i] = testData[position];
                position = (position + 1) % testData.Length;
            }
            owner.AddData(chunk, SENDER_ID, ++sequenceNumber, SENDER_ID, SoundFormatterType.PCM_UNCOMPRESSED, false);
        }
    }
}
