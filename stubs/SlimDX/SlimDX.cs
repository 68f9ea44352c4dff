// Skeleton of the SlimDX stand-in; to be filled in.
using System;
using System.Threading;

namespace SlimDX { }

namespace SlimDX.Multimedia
{
    public enum WaveFormatTag { Pcm = 1 }

    public class WaveFormat
    {
        public WaveFormatTag FormatTag { get; set; }
        public short Channels { get; set; }
        public int SamplesPerSecond { get; set; }
        public int AverageBytesPerSecond { get; set; }
        public short BlockAlignment { get; set; }
        public short BitsPerSample { get; set; }
    }
}

namespace SlimDX.DirectSound
{
    using SlimDX.Multimedia;

    [Flags]
    public enum BufferFlags { None = 0, ControlPositionNotify = 1, GlobalFocus = 2, ControlPan = 4 }
    public enum PlayFlags { None = 0, Looping = 1 }
    public enum LockFlags { None = 0 }
    public enum CooperativeLevel { Normal = 1, Priority = 2 }

    public struct NotificationPosition
    {
        public int Offset { get; set; }
        public WaitHandle Event { get; set; }
    }

    public class SoundBufferDescription
    {
        public BufferFlags Flags { get; set; }
        public int SizeInBytes { get; set; }
        public WaveFormat Format { get; set; }
    }

    public class DirectSound : IDisposable
    {
        public DirectSound(Guid device) { throw new NotImplementedException(); }
        public void SetCooperativeLevel(IntPtr windowHandle, CooperativeLevel level) { throw new NotImplementedException(); }
        public void Dispose() { throw new NotImplementedException(); }
    }

    public class SecondarySoundBuffer : IDisposable
    {
        public SecondarySoundBuffer(DirectSound device, SoundBufferDescription description) { throw new NotImplementedException(); }
        public void SetNotificationPositions(NotificationPosition[] positions) { throw new NotImplementedException(); }
        public void Play(int priority, PlayFlags flags) { throw new NotImplementedException(); }
        public void Stop() { throw new NotImplementedException(); }
        public void Write(byte[] data, int start, int count, int bufferOffset, LockFlags flags) { throw new NotImplementedException(); }
        public int CurrentPlayPosition { get { throw new NotImplementedException(); } }
        public int Pan { set { throw new NotImplementedException(); } }
        public bool Disposed { get { throw new NotImplementedException(); } }
        public void Dispose() { throw new NotImplementedException(); }
    }

    public class CaptureBufferDescription
    {
        public int BufferBytes { get; set; }
        public WaveFormat Format { get; set; }
    }

    public class DirectSoundCapture : IDisposable
    {
        public DirectSoundCapture(Guid device) { throw new NotImplementedException(); }
        public void Dispose() { throw new NotImplementedException(); }
    }

    public class CaptureBuffer : IDisposable
    {
        public CaptureBuffer(DirectSoundCapture device, CaptureBufferDescription description) { throw new NotImplementedException(); }
        public void Start(bool looping) { throw new NotImplementedException(); }
        public void Stop() { throw new NotImplementedException(); }
        public int CurrentCapturePosition { get { throw new NotImplementedException(); } }
        public int CurrentReadPosition { get { throw new NotImplementedException(); } }
        public bool Capturing { get { throw new NotImplementedException(); } }
        public void Read(byte[] data, int start, int count, int bufferOffset) { throw new NotImplementedException(); }
        public void Dispose() { throw new NotImplementedException(); }
    }
}
