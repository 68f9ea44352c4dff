using System;

namespace VoiceConf
{
    /// <summary>
    /// Per-stream sound shaping: a linear fade in or out spread over a given number of buffers,
    /// a silent buffer, and a time-reversed copy used to replay the last buffer on an underrun.
    /// </summary>
    public class SoundFilter
    {
        public enum FadeDirection { In, Out }

        private readonly string name;
        private int fadedBuffers;

        public SoundFilter(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// True from initFadeSound until the fade has run over all its buffers.
        /// </summary>
        public bool fadingSound { get; private set; }

        public bool lastBufferWasSilent { get; set; }

        public void initFadeSound()
        {
            fadingSound = true;
            fadedBuffers = 0;
        }

        /// <summary>
        /// Applies the next part of the fade to a copy of samples. The gain moves linearly from
        /// silence to full (In) or from full to silence (Out) across steps buffers of this length.
        /// </summary>
        public float[] fadeSound(float[] samples, int steps, FadeDirection dir)
        {
            if (!fadingSound)
            {
                return samples;
            }
            float[] result = new float[samples.Length];
            double total = Math.Max(steps, 1) * (double)samples.Length;
            for (int i = 0; i < samples.Length; i++)
            {
                double gain = (fadedBuffers * (double)samples.Length + i + 1) / total;
                if (dir == FadeDirection.Out)
                {
                    gain = 1.0 - gain;
                }
                result[i] = (float)(samples[i] * gain);
            }
            fadedBuffers++;
            if (fadedBuffers >= steps)
            {
                fadingSound = false;
            }
            return result;
        }

        public byte[] getSilentBuffer(byte[] data)
        {
            return new byte[data.Length];
        }

        public float[] reverseBuffer(float[] samples)
        {
            float[] reversed = (float[])samples.Clone();
            Array.Reverse(reversed);
            return reversed;
        }

        public override string ToString()
        {
            return name;
        }
    }
}
