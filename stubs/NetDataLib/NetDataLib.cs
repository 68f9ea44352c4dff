// Skeleton of the NetDataLib replacement; to be filled in.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using VoiceConfTypes;

namespace NetDataLib
{
    public static class Log
    {
        public static void Info(string message) { throw new NotImplementedException(); }
        public static void Error(Exception e, string message) { throw new NotImplementedException(); }
    }

    public class ClientWarningManager
    {
        public static ClientWarningManager get() { throw new NotImplementedException(); }
        public void reportTrace(string message) { throw new NotImplementedException(); }
        public void reportError(string message) { throw new NotImplementedException(); }
        public void reportException(Exception e, string message) { throw new NotImplementedException(); }
    }

    public static class HostNameInfo
    {
        public static string GetBonjourAndAliveDataName() { throw new NotImplementedException(); }
        public static string GetActualComputerName() { throw new NotImplementedException(); }
    }

    public class ChannelStatus
    {
        public string mName;
        public byte mStatus;
    }

    public enum ConnectionStatus { CONNECTED, DISCONNECTED, CONNECTING }

    public class SoundData
    {
        public string mSender;
        public bool mSenderIsManikin;
        public bool mSenderIsManikinWithFirstGenLinkbox;
        public bool mSenderIsManikinWithSecondGenLinkbox;
        public bool mSenderIsVirtualManikin;
        public ChannelStatus[] mChannelStatus;
    }

    public class ClientInfo
    {
        public ConnectionStatus connectionStatus;
        public string ipAddress;
        public SoundData clientSoundInfo;
        public bool isLinkBox;
        public long timeForLastAlivePacket;
    }

    public delegate void ByteArrayFromDelegate(byte[] aData, EndPoint aLocalEndPoint, EndPoint aRemoteEndPoint);
    public delegate long DataPacketDelegate(DataPacket aPacket);

    public class SocketReceiver
    {
        public Socket GetSocket() { throw new NotImplementedException(); }
        public long GetReceiveCounter() { throw new NotImplementedException(); }
    }

    public class TcpManager
    {
        public delegate void ConnectionChangedHandler(string ip);
        public event ConnectionChangedHandler ConnectionAdded;
        public event ConnectionChangedHandler ConnectionLost;
        public event ConnectionChangedHandler ConnectionFailed;
        public TcpManager(ByteArrayFromDelegate receiver) { throw new NotImplementedException(); }
        public void StartSetupSocket(Uri uri) { throw new NotImplementedException(); }
        public void Connect(Uri uri) { throw new NotImplementedException(); }
        public void SendDataPacket(DataPacket packet) { throw new NotImplementedException(); }
        public bool CloseClientIP(string ip) { throw new NotImplementedException(); }
        public bool IsConnected() { throw new NotImplementedException(); }
        public bool IsReadyToReceive() { throw new NotImplementedException(); }
        public bool IsReadyToSend() { throw new NotImplementedException(); }
        public IEnumerable<SocketReceiver> getClientList() { throw new NotImplementedException(); }
    }

    public enum ContentsType { SOUND, TEXT, Binary }
    public enum LayoutKind { CONTIGUOUS_INCOMING, ProtoBuf }
    public enum FormatterType { NONE, BASIC_STEREO, BASIC_STEREO_COMP, BASIC_STEREO_1ST_GEN_LINKBOX }

    public class ContentsData
    {
        public ContentsType mType;
        public LayoutKind mLayoutKind;
        public string mFormatterVersion;
        public SoundFormatterType mFormatterType;
        public string[] mReceivers;
        public int mSequenceNumber;
        public int mSequenceEndNumber;
        public void SetBinary(byte[] data) { throw new NotImplementedException(); }
        public byte[] GetBinary() { throw new NotImplementedException(); }
    }

    public class DataPacket
    {
        public string mSenderId;
        public string mSenderIp;
        public ContentsData mContentsData;
    }

    public static class DataSerialization
    {
        public static DataPacket DeserializePacket(byte[] data) { throw new NotImplementedException(); }
        public static SoundData DeserializeSoundData(byte[] data) { throw new NotImplementedException(); }
        public static byte[] SerializeSoundData(SoundData data) { throw new NotImplementedException(); }
    }

    public enum SimCodec { SPEEX, OPUS }

    public class SimPacket
    {
        public SimPacket(uint seq, SimCodec codec, byte[] payload) { throw new NotImplementedException(); }
        public uint? cutOffFrequency;
        public uint? micVolume;
        public uint? speakerVolume;
    }

    public static class SimPacketSerialization
    {
        public static byte[] Serialize(SimPacket packet) { throw new NotImplementedException(); }
    }

    public class ServiceData
    {
        public string mName;
        public ContentsType mContentsType;
        public FormatterType[] mFormatterTypeList;
    }

    public class JobData
    {
        public long mJobsTotalCounter;
        public long mSendTotalCounter;
        public long mReceiveTotalCounter;
        public string mName;
    }

    public class DataTransmitJob
    {
        public JobData GetJobData() { throw new NotImplementedException(); }
        public long GetTotalReceiveErrorCount() { throw new NotImplementedException(); }
        public void SendRaw(ContentsData data) { throw new NotImplementedException(); }
        public void SendRaw(byte[] data) { throw new NotImplementedException(); }
        public object ActualTransportationLink { get { throw new NotImplementedException(); } }
    }

    public class UdpSender
    {
        public void AddToIpFilter(Uri uri) { throw new NotImplementedException(); }
        public Uri GetLinkBoxUri() { throw new NotImplementedException(); }
    }

    public class ClientFacade
    {
        public static ClientFacade sGet() { throw new NotImplementedException(); }
        public void RemoveAllConnections() { throw new NotImplementedException(); }
        public void SetReceiveContentFilter(uint filter) { throw new NotImplementedException(); }
        public void SetLocalAddress(IPAddress address) { throw new NotImplementedException(); }
        public void AddReceiveJob(string uri, string jobName, DataPacketDelegate callback, bool b, IPAddress local, FormatterType formatter, bool isLinkBox) { throw new NotImplementedException(); }
        public DataTransmitJob GetJob(string jobName) { throw new NotImplementedException(); }
        public void DeleteFromReceiveJob(string jobName) { throw new NotImplementedException(); }
        public string getAvailableLocalIPAsString() { throw new NotImplementedException(); }
        public IPAddress[] getAvailableLocalIPFromString(string ips) { throw new NotImplementedException(); }
    }

    public class ServerFacade
    {
        public bool mReadyToSend;
        public static ServerFacade sGet() { throw new NotImplementedException(); }
        public void AddTransportationLink(string address, ServiceData service) { throw new NotImplementedException(); }
        public DataTransmitJob AddSendJob(string jobName, string uri, object a, object b, FormatterType formatter, bool c, int d, bool e, ServiceData service, bool isLinkBox) { throw new NotImplementedException(); }
        public void DeleteFromSendJob(string jobName) { throw new NotImplementedException(); }
        public void DeleteFromSendJob(string jobName, string uri) { throw new NotImplementedException(); }
    }
}
