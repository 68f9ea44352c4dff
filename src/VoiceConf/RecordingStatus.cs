namespace VoiceConf
{
    /// <summary>
    /// Which sources the recorder takes audio from: the microphone, a wav file, and the remote
    /// peers mixed for a link box. Enable and Disable change only the sources passed as true.
    /// </summary>
    public class RecordingStatus
    {
        public RecordingStatus(bool mic, bool wav, bool remote)
        {
            IsRecordingFromMic = mic;
            IsRecordingFromWav = wav;
            IsRecordingFromRemote = remote;
        }

        public bool IsRecordingFromMic { get; private set; }
        public bool IsRecordingFromWav { get; private set; }
        public bool IsRecordingFromRemote { get; private set; }

        public bool IsRecording
        {
            get { return IsRecordingFromMic || IsRecordingFromWav || IsRecordingFromRemote; }
        }

        public void Enable(bool mic, bool wav, bool remote)
        {
            IsRecordingFromMic |= mic;
            IsRecordingFromWav |= wav;
            IsRecordingFromRemote |= remote;
        }

        public void Disable(bool mic, bool wav, bool remote)
        {
            IsRecordingFromMic &= !mic;
            IsRecordingFromWav &= !wav;
            IsRecordingFromRemote &= !remote;
        }

        public RecordingStatus GetClone()
        {
            return new RecordingStatus(IsRecordingFromMic, IsRecordingFromWav, IsRecordingFromRemote);
        }

        public override string ToString()
        {
            return "mic=" + IsRecordingFromMic + " wav=" + IsRecordingFromWav + " remote=" + IsRecordingFromRemote;
        }
    }
}
