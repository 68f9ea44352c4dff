// Skeleton of the OpusDotNet replacement; to be filled in.
using System;

namespace OpusDotNet
{
    public enum Application { VoIP }

    public class OpusEncoder
    {
        public OpusEncoder(Application application, int sampleRate, int channels) { throw new NotImplementedException(); }
        public int ExpectedPacketLoss { get; set; }
        public bool FEC { get; set; }
        public bool VBR { get; set; }
        public bool DTX { get; set; }
        public int Complexity { get; set; }
        public byte[] Encode(byte[] pcm, int pcmLength, out int encodedLength) { throw new NotImplementedException(); }
    }

    public class OpusDecoder
    {
        public OpusDecoder(int sampleRate, int channels) { throw new NotImplementedException(); }
        public byte[] Decode(byte[] data, int length, out int decodedLength) { throw new NotImplementedException(); }
    }
}
