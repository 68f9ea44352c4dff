using ProtoBuf;

namespace VoiceConf
{
    /// <summary>
    /// A configuration message between instructor and manikin, sent over TCP as protobuf.
    /// </summary>
    [ProtoContract(SkipConstructor = true)]
    public class ClientServerCommInfo
    {
        /// <summary>
        /// Runs only when a message is built here: SkipConstructor makes protobuf-net skip it on
        /// receive, so a received volumeOpInfo comes only from the wire.
        /// </summary>
        public ClientServerCommInfo(CommInfoType type)
        {
            infoType = type;
            volumeOpInfo = new VolumeOpInfo();
        }

        [ProtoMember(1)]
        public CommInfoType infoType;
        [ProtoMember(2)]
        public EchoCancellerOperation echoCancellerOperation;
        [ProtoMember(3)]
        public VolumeOpInfo volumeOpInfo;
    }

    public enum CommInfoType
    {
        /// <summary>
        /// Enums in these messages travel as their numbers, so reordering or inserting members
        /// changes what the other end reads.
        /// </summary>
        newEchoCancellerOp,
        manikinVolume
    }

    public enum EchoCancellerOperation
    {
        ENABLE_TWO_WAY_COMMUNICATION,
        DISABLE_TWO_WAY_COMMUNICATION,
        REPORT_ENABLE_ECHO_CANCELLATION_FAILED,
        ECHO_CANCELLING_DISABLE,
        ECHO_CANCELLING_ENABLE
    }

    [ProtoContract]
    public class VolumeOpInfo
    {
        [ProtoMember(1)]
        public VolumeOperations volumeSetting;
        [ProtoMember(2)]
        public uint volumeLevel;
    }

    public enum VolumeOperations
    {
        manikinMicVolumeAdjust,
        manikinSpeakerVolumeAdjust,
        manikinMuteMic,
        manikinMuteSpeaker,
        manikinUnMuteMic,
        manikinUnMuteSpeaker,
        manikinNoiseReduction,
        manikinCutOffFreqeuncy,
        manikinEchoSuppressionLevel,
        manikinCurrentMicVolume,
        manikinCurrentSpeakerVolume
    }
}
