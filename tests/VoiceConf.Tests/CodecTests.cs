using System;
using Xunit;

namespace VoiceConf.Tests
{
    /// <summary>
    /// The engine's own frame codecs (internal types, reached by name): a 1 kHz tone sent frame by
    /// frame through the encoder and decoder pair comes back with its pitch and its energy.
    /// </summary>
    public class CodecTests
    {
        [Theory]
        [InlineData("MsAdpcm", 320, 86)]    // 8 kHz, one block per frame with its 7-byte header
        [InlineData("GSM", 640, 66)]        // 16 kHz, two 33-byte GSM frames per frame
        public void ToneSurvivesRoundTrip(string codec, int frameBytes, int packetBytes)
        {
            Type compressType = typeof(Compress).Assembly.GetType("VoiceConf." + codec + "Compress");
            Type decompressType = typeof(DeCompress).Assembly.GetType("VoiceConf." + codec + "DeCompress");
            Compress compress = (Compress)Activator.CreateInstance(compressType, true);
            DeCompress decompress = (DeCompress)Activator.CreateInstance(decompressType, true);
            WaveLib.WaveFormatEx fmt = new WaveLib.WaveFormatEx();
            int frameSamples = frameBytes / 2, rate = frameSamples * 50, frames = 25;
            short[] tone = new short[frameSamples * frames], back = new short[tone.Length];
            for (int i = 0; i < tone.Length; i++)
            {
                tone[i] = (short)(8000 * Math.Sin(2 * Math.PI * 1000 * i / rate));
            }

            for (int f = 0; f < frames; f++)
            {
                byte[] pcm = new byte[frameBytes];
                Buffer.BlockCopy(tone, f * frameBytes, pcm, 0, frameBytes);
                byte[] packet = compress.compressSound(fmt, pcm, frameBytes);
                Assert.Equal(packetBytes, packet.Length);
                byte[] decoded = decompress.DeCompSound(fmt, packet, packet.Length);
                Assert.Equal(frameBytes, decoded.Length);
                Buffer.BlockCopy(decoded, 0, back, f * frameBytes, frameBytes);
            }

            // The first frames are left out: GSM needs a few to settle.
            int from = 5 * frameSamples;
            Assert.InRange(ZeroCrossings(back, from), ZeroCrossings(tone, from) - 2, ZeroCrossings(tone, from) + 2);
            Assert.InRange(Energy(back, from) / Energy(tone, from), 0.8, 1.2);
        }

        private static int ZeroCrossings(short[] x, int from)
        {
            int count = 0;
            for (int i = from + 1; i < x.Length; i++)
            {
                if ((x[i - 1] < 0) != (x[i] < 0))
                {
                    count++;
                }
            }
            return count;
        }

        private static double Energy(short[] x, int from)
        {
            double sum = 0;
            for (int i = from; i < x.Length; i++)
            {
                sum += (double)x[i] * x[i];
            }
            return sum;
        }
    }
}
