using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using NetDataLib;
using VoiceConfTypes;

namespace VoiceConf.Tests
{
    /// <summary>
    /// Sound for the engine tests at the engine's rate (16 kHz): tones, capture files, voice packets
    /// as a peer sends them, and what the engine sends while a test talks.
    /// </summary>
    public static class EngineAudio
    {
        public const int Rate = 16000;

        /// <summary>
        /// Samples of a sine; delay shifts it, so that -n * count continues a tone over frames.
        /// </summary>
        public static short[] Tone(double hz, int amplitude, int count, int delay = 0)
        {
            return Enumerable.Range(0, count).Select(i => (short)(amplitude * Math.Sin(2 * Math.PI * hz * (i - delay) / Rate))).ToArray();
        }

        public static byte[] Bytes(short[] samples)
        {
            byte[] bytes = new byte[samples.Length * 2];
            Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
            return bytes;
        }

        public static short[] Samples(byte[] pcm)
        {
            short[] samples = new short[pcm.Length / 2];
            Buffer.BlockCopy(pcm, 0, samples, 0, samples.Length * 2);
            return samples;
        }

        /// <summary>
        /// A voice packet from sender in the channel, as processChat gets it from the network.
        /// </summary>
        public static DataPacket Voice(SoundFormatterType type, byte[] data, int seqNo, string sender, string channel)
        {
            ContentsData contents = new ContentsData { mType = ContentsType.SOUND, mFormatterType = type, mSequenceNumber = seqNo, mReceivers = new[] { channel } };
            contents.SetBinary(data);
            return new DataPacket { mSenderId = sender, mSenderIp = "127.0.0.9", mContentsData = contents };
        }

        /// <summary>
        /// A capture file (VOICECONF_CAPTURE_FILE) of the mono samples, written as stereo.
        /// </summary>
        public static string WriteCapture(short[] mono)
        {
            string file = Path.GetTempFileName();
            File.WriteAllBytes(file, Bytes(mono.SelectMany(s => new[] { s, s }).ToArray()));
            return file;
        }

        /// <summary>
        /// Holds the talk button with the capture file playing the samples for the given time, and
        /// returns the voice packets the engine sent, the fade-out after the stop included; each is
        /// also handed to each as it arrives.
        /// </summary>
        public static List<DataPacket> Talk(VoiceManager vm, short[] capture, int milliseconds, Action<DataPacket> each = null)
        {
            string file = WriteCapture(capture), before = Environment.GetEnvironmentVariable("VOICECONF_CAPTURE_FILE");
            List<DataPacket> sent = new List<DataPacket>();
            using (ChatCatcher chat = new ChatCatcher(vm))
            {
                Environment.SetEnvironmentVariable("VOICECONF_CAPTURE_FILE", file);
                vm.startRecording(true, false, false);
                Stopwatch watch = Stopwatch.StartNew();
                try
                {
                    // Packets are taken until 300 ms pass without one after the stop.
                    for (long last = 0; watch.ElapsedMilliseconds < Math.Max(milliseconds, last + 300);)
                    {
                        if (watch.ElapsedMilliseconds >= milliseconds && vm.RecordingStatus.IsRecording)
                        {
                            vm.stopRecording(true, false, false);
                        }
                        DataPacket packet;
                        if (chat.TryTake(out packet, 50))
                        {
                            sent.Add(packet);
                            each?.Invoke(packet);
                            last = watch.ElapsedMilliseconds;
                        }
                    }
                }
                finally
                {
                    vm.stopRecording(true, false, false);
                    Environment.SetEnvironmentVariable("VOICECONF_CAPTURE_FILE", before);
                    File.Delete(file);
                }
            }
            return sent;
        }
    }

    /// <summary>
    /// The datagrams that arrive at a local UDP end point (shared with other sockets on its port),
    /// collected on a thread of their own.
    /// </summary>
    public sealed class UdpCatcher : IDisposable
    {
        public readonly BlockingCollection<byte[]> Datagrams = new BlockingCollection<byte[]>();
        public readonly UdpClient Udp = new UdpClient();

        public UdpCatcher(IPEndPoint at)
        {
            Udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            Udp.Client.Bind(at);
            new Thread(() =>
            {
                try
                {
                    IPEndPoint from = null;
                    while (true)
                    {
                        Datagrams.Add(Udp.Receive(ref from));
                    }
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            Udp.Close();
        }
    }

    /// <summary>
    /// What the engine sends on its chat job to a destination added for the test, while it lives.
    /// </summary>
    public sealed class ChatCatcher : IDisposable
    {
        private readonly UdpCatcher udp = new UdpCatcher(new IPEndPoint(IPAddress.Parse("127.0.0.7"), 0));
        private readonly string uri;

        public ChatCatcher(VoiceManager vm)
        {
            uri = "udp://127.0.0.7:" + ((IPEndPoint)udp.Udp.Client.LocalEndPoint).Port + "/";
            vm.addSendJob(uri, false);
        }

        public bool TryTake(out DataPacket packet, int milliseconds)
        {
            byte[] datagram;
            packet = udp.Datagrams.TryTake(out datagram, milliseconds) ? DataSerialization.DeserializePacket(datagram) : null;
            return packet != null;
        }

        /// <summary>
        /// The packets that arrived so far and were not taken.
        /// </summary>
        public List<DataPacket> Packets()
        {
            return udp.Datagrams.ToArray().Select(DataSerialization.DeserializePacket).ToList();
        }

        public void Dispose()
        {
            ServerFacade.sGet().DeleteFromSendJob("VChatChannel", uri);
            udp.Dispose();
        }
    }
}
