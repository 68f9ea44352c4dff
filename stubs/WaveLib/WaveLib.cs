// Plain stand-in for the WaveLib system mixer (a device these Linux machines lack) and its wave
// types, written from their callers in this engine. Volumes and mutes are kept in memory, read back
// by the getters, and each change is logged through NetDataLib.Log.Info.
using System;
using System.Collections.Generic;
using NetDataLib;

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
    /// <summary>
    /// Mixer lines of the output device and of the audio-route output device. Volumes run from 0
    /// to 65535 and start at full volume, unmuted.
    /// </summary>
    public class Speaker
    {
        private readonly string outputDeviceName;
        private readonly string audioRouteDeviceName;
        private uint masterVolume = 65535;
        private bool masterMuted;
        private uint audioRouteVolume = 65535;
        private bool audioRouteMuted;

        public Speaker(string outputDeviceName, string audioRouteDeviceName)
        {
            this.outputDeviceName = outputDeviceName;
            this.audioRouteDeviceName = audioRouteDeviceName;
            Log.Info("Speaker opened: output " + outputDeviceName + ", audio route " + audioRouteDeviceName);
        }

        public void Dispose()
        {
            Log.Info("Speaker closed: output " + outputDeviceName);
        }

        public void SetMasterSpeakerVolume(uint volume)
        {
            masterVolume = volume;
            Log.Info("Speaker " + outputDeviceName + " volume " + volume);
        }

        public void GetMasterSpeakerVolume(ref uint volume)
        {
            volume = masterVolume;
        }

        public void MuteSpeaker()
        {
            masterMuted = true;
            Log.Info("Speaker " + outputDeviceName + " muted");
        }

        public void UnMuteSpeaker()
        {
            masterMuted = false;
            Log.Info("Speaker " + outputDeviceName + " unmuted");
        }

        public void SetARSpeakerVolume(uint volume)
        {
            audioRouteVolume = volume;
            Log.Info("Audio route speaker " + audioRouteDeviceName + " volume " + volume);
        }

        public void MuteARSpeaker()
        {
            audioRouteMuted = true;
            Log.Info("Audio route speaker " + audioRouteDeviceName + " muted");
        }

        public void UnMuteARSpeaker()
        {
            audioRouteMuted = false;
            Log.Info("Audio route speaker " + audioRouteDeviceName + " unmuted");
        }
    }

    /// <summary>
    /// Mixer line of the input device. The volume runs from 0 to 65535 and starts at full volume,
    /// unmuted, with the microphone as source.
    /// </summary>
    public class MicPhone
    {
        public enum INPUT_SOURCE { LINE_IN, MICROPHONE }

        private readonly string inputDeviceName;
        private uint volume = 65535;
        private bool muted;
        private INPUT_SOURCE inputSource = INPUT_SOURCE.MICROPHONE;

        public MicPhone(string inputDeviceName)
        {
            this.inputDeviceName = inputDeviceName;
            Log.Info("Microphone opened: " + inputDeviceName);
        }

        public void Dispose()
        {
            Log.Info("Microphone closed: " + inputDeviceName);
        }

        public void SetMicVolume(uint volume)
        {
            this.volume = volume;
            Log.Info("Microphone " + inputDeviceName + " volume " + volume);
        }

        public void GetMicVol(ref uint volume)
        {
            volume = this.volume;
        }

        public void MuteMic()
        {
            muted = true;
            Log.Info("Microphone " + inputDeviceName + " muted");
        }

        public void UnMuteMic()
        {
            muted = false;
            Log.Info("Microphone " + inputDeviceName + " unmuted");
        }

        public void selectInputSource(INPUT_SOURCE source)
        {
            inputSource = source;
            Log.Info("Microphone " + inputDeviceName + " source " + source);
        }

        public bool isMicMuted
        {
            get { return muted; }
        }
    }

    /// <summary>Keeps the last level reported per channel (the play thread reports them).</summary>
    public class VolumeMeter
    {
        private readonly Dictionary<string, float> levels = new Dictionary<string, float>();

        public void AddValue(string channel, float level)
        {
            lock (levels)
                levels[channel] = level;
        }
    }
}
