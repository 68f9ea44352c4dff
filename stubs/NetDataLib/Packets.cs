// Working replacement of the NetDataLib network library, written from its callers in this engine:
// the packet and sound-status types, their protobuf-net serialization, and the link-box packet.
//
// SimPacket bytes (the UDP datagram exchanged with a second-generation link box); numbers are
// big-endian (network order):
//   offset 0, 4 bytes  sequence number (unsigned)
//   offset 4, 1 byte   codec: 0 = SPEEX, 1 = OPUS
//   offset 5, 1 byte   flags: bit 0 cut-off frequency follows, bit 1 mic volume follows,
//                      bit 2 speaker volume follows; the other bits are 0
//   offset 6           one 4-byte unsigned value for each flag set, in the bit order above
//   then               the codec payload, up to the end of the datagram (empty in a keep-alive)
using System;
using System.IO;
using ProtoBuf;
using VoiceConfTypes;

namespace NetDataLib
{
    /// <summary>
    /// A channel and its status: 0 disabled, 1 enabled, 2 unset.
    /// </summary>
    [ProtoContract]
    public class ChannelStatus
    {
        [ProtoMember(1)] public string mName;
        [ProtoMember(2)] public byte mStatus;
    }

    public enum ConnectionStatus { CONNECTED, DISCONNECTED, CONNECTING }

    /// <summary>
    /// What a peer says about itself and its channels; sent inside a SOUND packet over TCP.
    /// </summary>
    [ProtoContract]
    public class SoundData
    {
        [ProtoMember(1)] public string mSender;
        [ProtoMember(2)] public bool mSenderIsManikin;
        [ProtoMember(3)] public bool mSenderIsManikinWithFirstGenLinkbox;
        [ProtoMember(4)] public bool mSenderIsManikinWithSecondGenLinkbox;
        [ProtoMember(5)] public bool mSenderIsVirtualManikin;
        [ProtoMember(6)] public ChannelStatus[] mChannelStatus;

        /// <summary>
        /// Tells an empty channel list (a manikin with no channels) from none: protobuf writes
        /// nothing for either.
        /// </summary>
        [ProtoMember(7)]
        private bool HasChannelStatus
        {
            get { return mChannelStatus != null; }
            set { mChannelStatus = value && mChannelStatus == null ? new ChannelStatus[0] : mChannelStatus; }
        }
    }

    /// <summary>
    /// The engine's record of a peer (not sent).
    /// </summary>
    public class ClientInfo
    {
        public ConnectionStatus connectionStatus;
        public string ipAddress;
        public SoundData clientSoundInfo;
        public bool isLinkBox;
        public long timeForLastAlivePacket;
    }

    public enum ContentsType { SOUND, TEXT, Binary }
    public enum LayoutKind { CONTIGUOUS_INCOMING, ProtoBuf }
    public enum FormatterType { NONE, BASIC_STEREO, BASIC_STEREO_COMP, BASIC_STEREO_1ST_GEN_LINKBOX }

    /// <summary>
    /// The contents of a packet: its kind, receivers (mReceivers[0] is the channel), sequence and
    /// binary payload.
    /// </summary>
    [ProtoContract]
    public class ContentsData
    {
        [ProtoMember(1)] public ContentsType mType;
        [ProtoMember(2)] public LayoutKind mLayoutKind;
        [ProtoMember(3)] public string mFormatterVersion;
        [ProtoMember(4)] public SoundFormatterType mFormatterType;
        public string[] mReceivers;
        [ProtoMember(6)] public int mSequenceNumber;
        [ProtoMember(7)] public int mSequenceEndNumber;
        [ProtoMember(8)] private byte[] mBinary;

        /// <summary>
        /// mReceivers on the wire: a null receiver goes as an empty string, so positions hold.
        /// </summary>
        [ProtoMember(5)]
        private string[] Receivers
        {
            get { return mReceivers == null ? null : Array.ConvertAll(mReceivers, r => r ?? ""); }
            set { mReceivers = value; }
        }

        public void SetBinary(byte[] data)
        {
            mBinary = data;
        }

        /// <summary>
        /// The payload; empty when none was set.
        /// </summary>
        public byte[] GetBinary()
        {
            return mBinary ?? new byte[0];
        }
    }

    /// <summary>
    /// A packet: its sender's name, the sender's address (set by the receiver) and the contents.
    /// </summary>
    [ProtoContract]
    public class DataPacket
    {
        [ProtoMember(1)] public string mSenderId;
        [ProtoMember(2)] public string mSenderIp;
        [ProtoMember(3)] public ContentsData mContentsData;
    }

    /// <summary>
    /// Packets and sound data to bytes (protobuf) and back.
    /// </summary>
    public static class DataSerialization
    {
        public static byte[] SerializePacket(DataPacket packet)
        {
            return Serialize(packet);
        }

        /// <summary>
        /// The packet in the bytes, or null when they are not a packet with contents.
        /// </summary>
        public static DataPacket DeserializePacket(byte[] data)
        {
            DataPacket packet = Deserialize<DataPacket>(data);
            return packet != null && packet.mContentsData != null ? packet : null;
        }

        /// <summary>
        /// The sound data in the bytes, or null when they cannot be read.
        /// </summary>
        public static SoundData DeserializeSoundData(byte[] data)
        {
            return Deserialize<SoundData>(data);
        }

        public static byte[] SerializeSoundData(SoundData data)
        {
            return Serialize(data);
        }

        private static byte[] Serialize<T>(T value)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                Serializer.Serialize(stream, value);
                return stream.ToArray();
            }
        }

        private static T Deserialize<T>(byte[] data) where T : class
        {
            if (data == null)
            {
                return null;
            }
            try
            {
                using (MemoryStream stream = new MemoryStream(data))
                {
                    return Serializer.Deserialize<T>(stream);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    public enum SimCodec { SPEEX, OPUS }

    /// <summary>
    /// A packet to or from a second-generation link box: codec audio, or a keep-alive that may carry
    /// the cut-off frequency and the volumes to apply.
    /// </summary>
    public class SimPacket
    {
        public readonly uint Sequence;
        public readonly SimCodec Codec;
        public readonly byte[] Payload;
        public uint? cutOffFrequency;
        public uint? micVolume;
        public uint? speakerVolume;

        public SimPacket(uint seq, SimCodec codec, byte[] payload)
        {
            Sequence = seq;
            Codec = codec;
            Payload = payload ?? new byte[0];
        }
    }

    /// <summary>
    /// SimPacket to bytes and back, in the layout described at the top of this file.
    /// </summary>
    public static class SimPacketSerialization
    {
        public static byte[] Serialize(SimPacket packet)
        {
            uint?[] optional = { packet.cutOffFrequency, packet.micVolume, packet.speakerVolume };
            MemoryStream stream = new MemoryStream();
            WriteUInt(stream, packet.Sequence);
            stream.WriteByte((byte)packet.Codec);
            byte flags = 0;
            for (int i = 0; i < optional.Length; i++)
            {
                flags |= (byte)(optional[i].HasValue ? 1 << i : 0);
            }
            stream.WriteByte(flags);
            foreach (uint? value in optional)
            {
                if (value.HasValue)
                {
                    WriteUInt(stream, value.Value);
                }
            }
            stream.Write(packet.Payload, 0, packet.Payload.Length);
            return stream.ToArray();
        }

        /// <summary>
        /// The packet in the bytes, or null when they are too short or carry an unknown codec or flag.
        /// </summary>
        public static SimPacket Deserialize(byte[] data)
        {
            if (data == null || data.Length < 6 || data[4] > (byte)SimCodec.OPUS || (data[5] & ~7) != 0)
            {
                return null;
            }
            uint?[] optional = new uint?[3];
            int offset = 6;
            for (int i = 0; i < optional.Length; i++)
            {
                if ((data[5] & (1 << i)) != 0)
                {
                    if (offset + 4 > data.Length)
                    {
                        return null;
                    }
                    optional[i] = ReadUInt(data, offset);
                    offset += 4;
                }
            }
            byte[] payload = new byte[data.Length - offset];
            Array.Copy(data, offset, payload, 0, payload.Length);
            SimPacket packet = new SimPacket(ReadUInt(data, 0), (SimCodec)data[4], payload);
            packet.cutOffFrequency = optional[0];
            packet.micVolume = optional[1];
            packet.speakerVolume = optional[2];
            return packet;
        }

        private static void WriteUInt(Stream stream, uint value)
        {
            stream.WriteByte((byte)(value >> 24));
            stream.WriteByte((byte)(value >> 16));
            stream.WriteByte((byte)(value >> 8));
            stream.WriteByte((byte)value);
        }

        private static uint ReadUInt(byte[] data, int offset)
        {
            return (uint)(data[offset] << 24 | data[offset + 1] << 16 | data[offset + 2] << 8 | data[offset + 3]);
        }
    }
}
