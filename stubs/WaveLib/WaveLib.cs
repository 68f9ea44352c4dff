// Skeleton of the WaveLib stand-in; to be filled in.
using System;

namespace WaveLib
{
    public struct WaveFormatEx
    {
        public short wFormatTag;
        public short nCHannels;
        public uint nSamplesPerSec;
        public uint nAvgBytesPerSec;
        public short nBlockAlign;
        public short wBitsPerSample;
        public short cbSize;
    }

    public enum WaveFormatTag { WAVE_FORMAT_PCM = 1 }
}

namespace WaveLib.MixerLib
{
    public class Speaker
    {
        public Speaker(string outputDeviceName, string audioRouteDeviceName) { throw new NotImplementedException(); }
        public void Dispose() { throw new NotImplementedException(); }
        public void SetMasterSpeakerVolume(uint volume) { throw new NotImplementedException(); }
        public void GetMasterSpeakerVolume(ref uint volume) { throw new NotImplementedException(); }
        public void MuteSpeaker() { throw new NotImplementedException(); }
        public void UnMuteSpeaker() { throw new NotImplementedException(); }
        public void SetARSpeakerVolume(uint volume) { throw new NotImplementedException(); }
        public void MuteARSpeaker() { throw new NotImplementedException(); }
        public void UnMuteARSpeaker() { throw new NotImplementedException(); }
    }

    public class MicPhone
    {
        public enum INPUT_SOURCE { LINE_IN, MICROPHONE }
        public MicPhone(string inputDeviceName) { throw new NotImplementedException(); }
        public void Dispose() { throw new NotImplementedException(); }
        public void SetMicVolume(uint volume) { throw new NotImplementedException(); }
        public void GetMicVol(ref uint volume) { throw new NotImplementedException(); }
        public void MuteMic() { throw new NotImplementedException(); }
        public void UnMuteMic() { throw new NotImplementedException(); }
        public void selectInputSource(INPUT_SOURCE source) { throw new NotImplementedException(); }
        public bool isMicMuted { get { throw new NotImplementedException(); } }
    }

    public class VolumeMeter
    {
        public void AddValue(string channel, float level) { throw new NotImplementedException(); }
    }
}
