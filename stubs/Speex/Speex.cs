// Skeleton of the Speex replacement; to be filled in.
using System;

namespace Speex
{
    public class EchoCanceller { }

    public class SoundPreprocessor
    {
        public SoundPreprocessor(int frameSize, int sampleRate, int echoSuppress, int noiseSuppress, EchoCanceller echoCanceller, bool b, bool denoise) { throw new NotImplementedException(); }
        public void Preprocess(float[] samples) { throw new NotImplementedException(); }
    }

    public class SoundCompressor
    {
        public SoundCompressor(int frameSize, int quality) { throw new NotImplementedException(); }
        public byte[] CompressSound(float[] samples) { throw new NotImplementedException(); }
    }

    public class SoundDecompressor
    {
        public SoundDecompressor(int frameSize, bool perceptualEnhancement) { throw new NotImplementedException(); }
        public float[] DecompressSound(byte[] data) { throw new NotImplementedException(); }
    }
}
