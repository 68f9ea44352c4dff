using System;

namespace VoiceConf
{
    /// <summary>
    /// An audio device as DirectSound knows it: a name and a Guid. Guid.Empty is the system's
    /// default device.
    /// </summary>
    public class AudioDevice
    {
        private readonly string name;
        private readonly Guid guid;

        public AudioDevice(string name, Guid guid)
        {
            this.name = name;
            this.guid = guid;
        }

        public Guid Guid()
        {
            return guid;
        }

        public override string ToString()
        {
            return name;
        }
    }
}
