// Plain stand-in for SlimDX DirectSound (a sound device these Linux machines lack), written from its
// callers in this engine. Buffers are rings whose cursors advance in real time at the format's byte
// rate. Playback bytes passed by the play cursor go to "<VOICECONF_PLAYBACK_DIR>/<device guid>.raw";
// capture reads raw PCM from the file named by VOICECONF_CAPTURE_FILE (silence without it).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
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

    /// <summary>
    /// A ring of bytes whose cursor advances in real time while it runs. A background thread ticks
    /// about every 5 ms and hands each newly passed range of absolute byte counts [from, to) to the
    /// owner's callback, under <see cref="Sync"/>. The cursor is computed from a Stopwatch started at
    /// Start, aligned down to the block size, so it does not drift.
    /// </summary>
    internal sealed class RingClock
    {
        internal readonly byte[] Ring;
        internal readonly object Sync = new object();
        private readonly int rate;
        private readonly int align;
        private readonly Action<long, long> pass;
        private readonly Stopwatch watch = new Stopwatch();
        private Thread thread;
        private long done;
        private long startDone;
        private long end;

        internal RingClock(int size, WaveFormat format, Action<long, long> pass)
        {
            Ring = new byte[size];
            rate = format.AverageBytesPerSecond;
            align = Math.Max(1, (int)format.BlockAlignment);
            this.pass = pass;
        }

        internal bool Running
        {
            get { lock (Sync) return thread != null; }
        }

        internal int Position
        {
            get { lock (Sync) return (int)(done % Ring.Length); }
        }

        /// <summary>Starts the clock; without looping it stops at the end of the ring.</summary>
        internal void Start(bool looping)
        {
            lock (Sync)
            {
                if (thread != null)
                    return;
                startDone = done;
                end = looping ? long.MaxValue : done - done % Ring.Length + Ring.Length;
                watch.Restart();
                thread = new Thread(Run) { IsBackground = true, Name = "DirectSound stand-in clock" };
                thread.Start();
            }
        }

        /// <summary>Brings the cursor up to now and stops it there; the thread ends on its next tick.</summary>
        internal void Stop()
        {
            lock (Sync)
            {
                if (thread != null)
                    Advance();
                thread = null;
            }
        }

        private void Run()
        {
            while (true)
            {
                lock (Sync)
                {
                    if (thread != Thread.CurrentThread)
                        return;
                    Advance();
                }
                Thread.Sleep(5);
            }
        }

        private void Advance()
        {
            long bytes = (long)(watch.ElapsedTicks * (double)rate / Stopwatch.Frequency);
            long target = Math.Min(startDone + bytes - bytes % align, end);
            if (target > done)
            {
                pass(done, target);
                done = target;
            }
            if (done >= end)
                thread = null;
        }

        /// <summary>Copies count bytes between data (from start) and the ring (from offset, wrapping).</summary>
        internal void Copy(byte[] data, int start, int count, int offset, bool intoRing)
        {
            lock (Sync)
            {
                for (int i = 0; i < count; i++)
                {
                    int r = (offset + i) % Ring.Length;
                    if (intoRing)
                        Ring[r] = data[start + i];
                    else
                        data[start + i] = Ring[r];
                }
            }
        }
    }

    /// <summary>
    /// A playback device. With VOICECONF_PLAYBACK_DIR set, the bytes that its buffers play are
    /// appended to "&lt;dir&gt;/&lt;device guid&gt;.raw" (Guid.Empty is the default device); the file
    /// is truncated the first time this process opens that device.
    /// </summary>
    public class DirectSound : IDisposable
    {
        private static readonly HashSet<string> openedFiles = new HashSet<string>();

        /// <summary>Full path of this device's output file, or null when none is wanted.</summary>
        internal readonly string OutputFile;

        public DirectSound(Guid device)
        {
            string dir = Environment.GetEnvironmentVariable("VOICECONF_PLAYBACK_DIR");
            if (string.IsNullOrEmpty(dir))
                return;
            Directory.CreateDirectory(dir);
            OutputFile = Path.GetFullPath(Path.Combine(dir, device.ToString() + ".raw"));
            lock (openedFiles)
            {
                if (openedFiles.Add(OutputFile))
                    File.Create(OutputFile).Dispose();
            }
        }

        /// <summary>Accepts the window handle; there is nothing to share with other programs here.</summary>
        public void SetCooperativeLevel(IntPtr windowHandle, CooperativeLevel level)
        {
        }

        /// <summary>The device holds no resources; its buffers are disposed on their own.</summary>
        public void Dispose()
        {
        }

        /// <summary>Appends played bytes to a device file. Readers should open it with FileShare.ReadWrite.</summary>
        internal static void Append(string file, byte[] bytes)
        {
            lock (openedFiles)
            {
                using (var stream = new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                    stream.Write(bytes, 0, bytes.Length);
            }
        }
    }

    /// <summary>
    /// Playback ring. While playing, the play cursor advances at the format's byte rate, the passed
    /// bytes go to the device's output file in order, and each notification position passed is
    /// signalled in order.
    /// </summary>
    public class SecondarySoundBuffer : IDisposable
    {
        private readonly RingClock clock;
        private readonly string outputFile;
        private NotificationPosition[] notifications = new NotificationPosition[0];
        private int pan;
        private bool disposed;

        public SecondarySoundBuffer(DirectSound device, SoundBufferDescription description)
        {
            outputFile = device.OutputFile;
            clock = new RingClock(description.SizeInBytes, description.Format, Played);
        }

        public void SetNotificationPositions(NotificationPosition[] positions)
        {
            lock (clock.Sync)
                notifications = (NotificationPosition[])positions.Clone();
        }

        public void Play(int priority, PlayFlags flags)
        {
            clock.Start((flags & PlayFlags.Looping) != 0);
        }

        public void Stop()
        {
            clock.Stop();
        }

        public void Write(byte[] data, int start, int count, int bufferOffset, LockFlags flags)
        {
            clock.Copy(data, start, count, bufferOffset, true);
        }

        public int CurrentPlayPosition
        {
            get { return clock.Position; }
        }

        /// <summary>Kept only: the output file holds the buffer's bytes as written.</summary>
        public int Pan
        {
            set { pan = value; }
        }

        public bool Disposed
        {
            get { return disposed; }
        }

        public void Dispose()
        {
            clock.Stop();
            disposed = true;
        }

        private void Played(long from, long to)
        {
            byte[] played = new byte[to - from];
            for (long p = from; p < to; p++)
            {
                int offset = (int)(p % clock.Ring.Length);
                played[p - from] = clock.Ring[offset];
                foreach (NotificationPosition n in notifications)
                {
                    if (n.Offset == offset)
                        (n.Event as EventWaitHandle)?.Set();
                }
            }
            if (outputFile != null)
                DirectSound.Append(outputFile, played);
        }
    }

    public class CaptureBufferDescription
    {
        public int BufferBytes { get; set; }
        public WaveFormat Format { get; set; }
    }

    /// <summary>A capture device; the sound comes from the file named by VOICECONF_CAPTURE_FILE.</summary>
    public class DirectSoundCapture : IDisposable
    {
        public DirectSoundCapture(Guid device)
        {
        }

        /// <summary>The device holds no resources; its buffers are disposed on their own.</summary>
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Capture ring. While capturing, the cursor advances at the format's byte rate and the passed
    /// bytes are filled from the file named by VOICECONF_CAPTURE_FILE, read at each Start and played
    /// from its beginning in a loop (raw PCM in the buffer's format), or with silence without one.
    /// </summary>
    public class CaptureBuffer : IDisposable
    {
        private readonly RingClock clock;
        private byte[] source = new byte[0];
        private long sourcePos;

        public CaptureBuffer(DirectSoundCapture device, CaptureBufferDescription description)
        {
            clock = new RingClock(description.BufferBytes, description.Format, Captured);
        }

        public void Start(bool looping)
        {
            if (clock.Running)
                return;
            string file = Environment.GetEnvironmentVariable("VOICECONF_CAPTURE_FILE");
            byte[] bytes = string.IsNullOrEmpty(file) ? new byte[0] : File.ReadAllBytes(file);
            lock (clock.Sync)
            {
                source = bytes;
                sourcePos = 0;
            }
            clock.Start(looping);
        }

        public void Stop()
        {
            clock.Stop();
        }

        public int CurrentCapturePosition
        {
            get { return clock.Position; }
        }

        public int CurrentReadPosition
        {
            get { return clock.Position; }
        }

        public bool Capturing
        {
            get { return clock.Running; }
        }

        public void Read(byte[] data, int start, int count, int bufferOffset)
        {
            clock.Copy(data, start, count, bufferOffset, false);
        }

        public void Dispose()
        {
            clock.Stop();
        }

        private void Captured(long from, long to)
        {
            for (long p = from; p < to; p++)
                clock.Ring[p % clock.Ring.Length] = source.Length == 0 ? (byte)0 : source[sourcePos++ % source.Length];
        }
    }
}
