/*
 * Holds playback counters and timing measurements as a protobuf contract, so they can be
 * serialized as one message. Counters are ints, the packet id is 64-bit, and the timing and length
 * measurements are doubles.
 */
using ProtoBuf;
using System;

namespace VoiceConf
{
    [ProtoContract]
    public class PlayStatisticsInfo
    {
        /// <summary>
        /// The ProtoMember numbers, not the property names, identify each value on the wire, so
        /// renumbering or reusing a number breaks reading data written earlier.
        /// </summary>
        [ProtoMember(1)]
        public int plackbackDriverCount { get; set; }

        [ProtoMember(2)]
        public int playedFrames { get; set; }

        [ProtoMember(3)]
        public int underruns { get; set; }

        [ProtoMember(4)]
        public int silenceFrames { get; set; }

        [ProtoMember(5)]
        public int overruns { get; set; }

        [ProtoMember(6)]
        public int writeDataToPlayBuffer_Exception_Counter { get; set; }

        [ProtoMember(7)]
        public int writeDataToPlayBuffer_Length_Error { get; set; }

        [ProtoMember(8)]
        public int dataReceived { get; set; }

        [ProtoMember(9)]
        public int fadeSound { get; set; }

        [ProtoMember(10)]
        public int playLastFrameAgain { get; set; }

        [ProtoMember(11)]
        public int queueLengthRead { get; set; }

        [ProtoMember(12)]
        public int queueLengthWrite { get; set; }

        [ProtoMember(13)]
        public int unknownId { get; set; }

        /// <summary>
        /// This is a public field rather than a property, but the attribute still includes it in
        /// serialization. The initializer makes it an empty string instead of null until it is set.
        /// </summary>
        [ProtoMember(14)]
        public string uknownIdWasThis = "";

        [ProtoMember(15)]
        public Int64 packetId { get; set; }

        [ProtoMember(16)]
        public int sequenceError { get; set; }

        [ProtoMember(17)]
        public int skippedPackage { get; set; }

        [ProtoMember(18)]
        public int packageRepeated { get; set; }

        [ProtoMember(19)]
        public int packetLoss { get; set; }

        [ProtoMember(20)]
        public int prefetchSize { get; set; }

        [ProtoMember(21)]
        public int prefetchStarted { get; set; }

        [ProtoMember(22)]
        public int shrinkJbStarted { get; set; }

        [ProtoMember(23)]
        public int shrinkFrameDeleted { get; set; }

        [ProtoMember(24)]
        public double jitter { get; set; }

        [ProtoMember(25)]
        public double lastJitter { get; set; }

        [ProtoMember(26)]
        public double newJitter { get; set; }

        [ProtoMember(27)]
        public double maxJitterLastInt { get; set; }

        [ProtoMember(28)]
        public double lastCalcPrefetch { get; set; }

        [ProtoMember(29)]
        public double avgJbLen { get; set; }

        [ProtoMember(30)]
        public double minJbLenLastInt { get; set; }

        [ProtoMember(31)]
        public double maxJbLenLastInt { get; set; }

        [ProtoMember(32)]
        public double newFramesPerSec { get; set; }

        [ProtoMember(33)]
        public double avgFramesPerSec { get; set; }

        [ProtoMember(34)]
        public int audioRoutePlayUnderrunsCounter { get; set; }

        /// <summary>
        /// The parameterless constructor lets the serializer create an empty instance before
        /// filling its members when reading.
        /// </summary>
        public PlayStatisticsInfo() 
        {
        }
    }
}
