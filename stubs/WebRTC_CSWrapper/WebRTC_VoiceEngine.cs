// Skeleton of the WebRTC_CSWrapper replacement; to be filled in.
using System;

namespace WebRTC_CSWrapper
{
    public class WebRTC_VoiceEngine
    {
        public WebRTC_VoiceEngine() { }
        public void Create() { throw new NotImplementedException(); }
        public int Init(int echoDelayCorrectionActive, int echoSuppressionLevel, int noiseSuppressionActive, int noiseSuppressionLevel) { throw new NotImplementedException(); }
        public void Play_int(short[] far) { throw new NotImplementedException(); }
        public void Record_int(short[] near, short[] output, int delayMs) { throw new NotImplementedException(); }
        public void Get_delay_metrics(ref int median, ref int std, ref float fractionPoor) { throw new NotImplementedException(); }
    }
}
