// Working replacement of the WebRTC_CSWrapper voice engine (echo cancellation and noise
// suppression), written from its callers in this engine: it hands the work on to libspeexdsp's
// echo canceller and preprocessor through the Speex replacement in this assembly.
using System;
using System.Collections.Generic;
using System.Linq;
using Speex;

namespace WebRTC_CSWrapper
{
    /// <summary>
    /// Echo canceller over 10 ms pieces of 160 samples. The rate is not passed in: it is taken
    /// from the last OpusDotNet encoder built (the engine builds it with its own rate, and only
    /// its Opus path runs the canceller), 16000 Hz before any encoder exists.
    /// Settings map as follows: echo suppression level 0, 1, 2 gives residual echo suppression
    /// of -20, -40, -60 dB (half that while the near end talks); noise suppression level 0, 1, 2, 3
    /// gives -6, -10, -15, -20 dB; echo delay correction on doubles the echo tail the adaptive
    /// filter covers from 100 ms to 200 ms, so that it absorbs errors in the given delays.
    /// </summary>
    public class WebRTC_VoiceEngine
    {
        private const int Chunk = 160;
        private static readonly int[] NoiseSuppressionDb = { -6, -10, -15, -20 };

        private EchoCanceller canceller;
        private SoundPreprocessor preprocessor;
        private int sampleRate, filterLength;
        private int delayCorrection, echoLevel = 1, noiseActive = 1, noiseLevel = 2;

        // Far-end history: the last far.Length samples played, farCount in all.
        private short[] far;
        private long farCount;
        private readonly List<int> delays = new List<int>();

        public WebRTC_VoiceEngine() { }

        private static int EngineRate
        {
            get { return OpusDotNet.OpusEncoder.LastSampleRate > 0 ? OpusDotNet.OpusEncoder.LastSampleRate : 16000; }
        }

        /// <summary>
        /// Allocates the canceller and preprocessor with the current settings.
        /// </summary>
        public void Create()
        {
            Build();
        }

        /// <summary>
        /// Applies the settings; returns -1 (keeping the old ones) before Create or when a level
        /// is out of range, 0 otherwise.
        /// </summary>
        public int Init(int echoDelayCorrectionActive, int echoSuppressionLevel, int noiseSuppressionActive, int noiseSuppressionLevel)
        {
            if (canceller == null || echoSuppressionLevel < 0 || echoSuppressionLevel > 2 ||
                noiseSuppressionLevel < 0 || noiseSuppressionLevel >= NoiseSuppressionDb.Length)
            {
                return -1;
            }
            delayCorrection = echoDelayCorrectionActive;
            echoLevel = echoSuppressionLevel;
            noiseActive = noiseSuppressionActive;
            noiseLevel = noiseSuppressionLevel;
            Build();
            return 0;
        }

        /// <summary>
        /// Feeds 160 far-end (played) samples.
        /// </summary>
        public void Play_int(short[] farPiece)
        {
            for (int i = 0; i < Chunk; i++)
            {
                far[(farCount + i) % far.Length] = farPiece[i];
            }
            farCount += Chunk;
        }

        /// <summary>
        /// Writes to output the 160 near-end samples with the echo removed. The far-end reference
        /// is the piece that ended delayMs before the last far-end sample fed.
        /// </summary>
        public void Record_int(short[] near, short[] output, int delayMs)
        {
            if (sampleRate != EngineRate)
            {
                Build();
            }
            if (delays.Count == 1000)
            {
                delays.RemoveAt(0);
            }
            delays.Add(delayMs);
            long start = farCount - Chunk - Math.Min(Math.Max(delayMs, 0) * (long)sampleRate / 1000, far.Length - Chunk);
            short[] reference = new short[Chunk];
            for (int i = 0; i < Chunk; i++)
            {
                reference[i] = start + i < 0 ? (short)0 : far[(start + i) % far.Length];
            }
            canceller.Cancel(near, reference, output);
            preprocessor.Run(output);
        }

        /// <summary>
        /// Reports the median and standard deviation (ms) of the delays given to Record_int since
        /// the last report (at most the last 1000), and the share of them more than 10 ms from the
        /// median; -1 for all three when none were given.
        /// </summary>
        public void Get_delay_metrics(ref int median, ref int std, ref float fractionPoor)
        {
            if (delays.Count == 0)
            {
                median = std = -1;
                fractionPoor = -1;
                return;
            }
            List<int> sorted = delays.OrderBy(d => d).ToList();
            int mid = sorted[sorted.Count / 2];
            double mean = delays.Average();
            median = mid;
            std = (int)Math.Round(Math.Sqrt(delays.Average(d => (d - mean) * (d - mean))));
            fractionPoor = delays.Count(d => Math.Abs(d - mid) > 10) / (float)delays.Count;
            delays.Clear();
        }

        /// <summary>
        /// (Re)builds the preprocessor with the settings, and the canceller and far history too
        /// when the rate or the echo tail changed (which restarts the adaptation).
        /// </summary>
        private void Build()
        {
            int rate = EngineRate;
            int tail = rate / (delayCorrection != 0 ? 5 : 10);
            if (canceller == null || rate != sampleRate || tail != filterLength)
            {
                sampleRate = rate;
                filterLength = tail;
                canceller = new EchoCanceller(Chunk, tail, rate);
                far = new short[rate + Chunk];
                farCount = 0;
            }
            // libspeexdsp suppresses residual echo only with its denoiser on, so with noise
            // suppression off the denoiser runs with a noise attenuation of 0 dB.
            int echoDb = -20 * (echoLevel + 1);
            preprocessor = new SoundPreprocessor(Chunk, rate, echoDb, noiseActive != 0 ? NoiseSuppressionDb[noiseLevel] : 0, canceller, false, true);
        }
    }
}
