/*
 * Captures microphone audio from a DirectSound capture device as 16-bit stereo PCM in a ring of
 * four frames, folds each frame to mono and hands it to the voice manager for sending. Frames are
 * pulled either by a periodic WinMM timer calling FetchAudioTimerEvent or by a background thread
 * running ThreadProc, chosen by ConfigManager.useFetchAudioTimer in StartRecording. Both paths
 * advance a read offset through the ring and call BufferCompleted once per frame. BufferCompleted
 * filters the frame, mixes in wav-file and remote-peer audio, applies fading, auto-mute, noise
 * reduction or echo cancellation, then encodes with the active codec and sends it. StartRecording
 * and StopRecording add and remove sources in RecordingStatus, and only set up or tear down the
 * capture machinery when the first source arrives or the last one leaves. SetAudioDevice rebuilds
 * the device and buffer and restarts recording if it was running.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using WaveLib;
using System.IO;
using NetDataLib;

namespace VoiceConf
{
    /// <summary>
    /// Owns the capture device and capture buffer, which Dispose and freeAudioResources release;
    /// the finalizer also ends in Dispose.
    /// </summary>
    class RecordSound : IDisposable
    {
        /// <summary>
        /// Signature of the PlayFinished event, which OnPlayFinished raises with this instance as
        /// sender when the wav handler reports the end of playback.
        /// </summary>
        public delegate void PlayFinishedHandler(object sender);

        /// <summary>
        /// Callback shape handed to WinMM timeSetEvent; FetchAudioTimerEvent matches it and runs on
        /// the timer's own thread, not on the thread that called StartRecording.
        /// </summary>
        public delegate void TimerEventHandler(
          uint id, uint msg, ref int userCtx, int rsv1, int rsv2);

        /// <summary>
        /// Exposes the frame statistics that calculateFrameStats updates for every fetched frame
        /// and that resetFrameStats and resetRecordedFrames clear.
        /// </summary>
        public RecordingStatisticsInfo getRecordingStats
        {
            get
            {
                return recordingStats;
            }
        }

        /// <summary>
        /// Mono 16-bit PCM format that initializeAudio fills and BufferCompleted passes to the
        /// codecs in codecArrayList, matching the mono frames made from the stereo capture.
        /// </summary>
        private WaveLib.WaveFormatEx compressWaveFormat;
        /// <summary>
        /// Size in bytes of one mono frame handed to BufferCompleted; one stereo read from the
        /// capture buffer is twice this, and calculateFrameStats treats it as RECBUFFERSIZE / 2
        /// samples. initializeAudio reloads it from ConfigManager.BufferSize on every device
        /// change.
        /// </summary>
        private int RECBUFFERSIZE = ConfigManager.BufferSize;
        private SlimDX.DirectSound.DirectSoundCapture captureDevice = null;
        /// <summary>
        /// Looping capture buffer of totalBufferSize bytes; it is null until SetAudioDevice
        /// succeeds and after Dispose or freeAudioResources, and both fetch paths check for that
        /// before reading.
        /// </summary>
        public SlimDX.DirectSound.CaptureBuffer captureBuffer = null;
        private SlimDX.DirectSound.CaptureBufferDescription captureBufferDescription;
        private SlimDX.Multimedia.WaveFormat waveFormat;
        /// <summary>
        /// Number of stereo frames the capture ring holds.
        /// </summary>
        private const int bufferPositions = 4;
        /// <summary>
        /// Ring size in bytes, RECBUFFERSIZE * 2 for stereo times four frames; for example a
        /// RECBUFFERSIZE of 640 gives 1280-byte stereo reads and a 5120-byte ring. Both fetch paths
        /// wrap their read offsets modulo this value.
        /// </summary>
        private int totalBufferSize;
        private Thread recorderThread;
        /// <summary>
        /// Set false by StartRecording and true by StopRecording after the thread has been joined;
        /// ThreadProc's outer loop ends once it is true.
        /// </summary>
        private bool isFinished;
        private VoiceManager vManager;
        /// <summary>
        /// Codecs that BufferCompleted searches by formaterType; an active codec that matches none
        /// of them takes the Speex, Opus or raw PCM branches instead.
        /// </summary>
        private ArrayList codecArrayList;
        /// <summary>
        /// Codec used for each frame; initializeAudio sets it from ConfigManager.Compression when
        /// that names a known codec, and SetActiveCodec can change it between frames.
        /// </summary>
        private VoiceConfTypes.SoundFormatterType mActiveCodec;
        private RecordingStatisticsInfo recordingStats = new RecordingStatisticsInfo();
        /// <summary>
        /// State for setAutoMute: silentCounter counts quiet frames, and useAutoMute is set once a
        /// frame with sound has been seen and cleared when the speakers are unmuted again.
        /// </summary>
        private int silentCounter;
        private bool useAutoMute;
        /// <summary>
        /// Fade-in starts when the mic becomes a source and fade-out when it is removed; while the
        /// fade-out filter reports fadingSound, both fetch paths keep reading and sending so the
        /// tail of the fade reaches the peers.
        /// </summary>
        private SoundFilter FadeInRecordingSoundFilter = new SoundFilter("fadeInRecording");
        private SoundFilter FadeOutRecordingSoundFilter = new SoundFilter("fadeOutRecording");
        /// <summary>
        /// Applied to every mono frame at the start of BufferCompleted, before any other audio is
        /// mixed in.
        /// </summary>
        private BiQuadFilter hiPassFilter = new BiQuadFilter();
        /// <summary>
        /// Device last passed to SetAudioDevice; both fetch paths pass it back in to rebuild the
        /// capture after an ArgumentException.
        /// </summary>
        private AudioDevice audioDevice;
        /// <summary>
        /// Serializes the setup block of StartRecording and the teardown block of StopRecording;
        /// the short path of StartRecording, taken when something is already recording, does not
        /// take it.
        /// </summary>
        private object recordingChangeLock = new object();

        /// <summary>
        /// Ring offset of the next unread stereo frame for the timer path, kept between ticks;
        /// ThreadProc keeps its own local offset instead, which starts at zero for each new thread.
        /// </summary>
        private int LastReadPos = 0;
        /// <summary>
        /// Frames fetched since the last full StartRecording; used only for the mean rates that
        /// StopRecording logs.
        /// </summary>
        private int fetchedAudioFramesLastRecording = 0;
        /// <summary>
        /// Static, so shared by every instance; these two times feed only the TX trace messages of
        /// the fetch paths.
        /// </summary>
        private static DateTime lastFetchAudioTime = DateTime.Now;
        private static DateTime lastFetchAudioTimerTime = DateTime.Now;
        /// <summary>
        /// Id returned by timeSetEvent and passed to timeKillEvent in StopRecording; being static,
        /// a second instance starting its timer replaces the id stored by the first.
        /// </summary>
        private static uint fetchAudioFrameTimer;
        /// <summary>
        /// Kept in a field so the delegate is not garbage collected while WinMM still calls it. It
        /// is created once and stays bound to the instance whose StartRecording created it.
        /// </summary>
        private static TimerEventHandler TimerDelegate = null;

        /// <summary>
        /// Starts a WinMM timer event; the last argument 1 asks for a periodic event, and the
        /// returned id is zero when the timer could not be created.
        /// </summary>
        [DllImport("WinMM.dll", SetLastError = true)]
        static extern uint timeSetEvent(int msDelay, int msResolution, TimerEventHandler handler, ref int userCtx, int eventType);

        [DllImport("WinMM.dll", SetLastError = true)]
        static extern uint timeKillEvent(uint timerEventId);

        /// <summary>
        /// Time of the last Speex or Opus frame handled, used for the intervals in the TX21 and
        /// TX22 traces.
        /// </summary>
        private DateTime lastAudioSendTime = DateTime.Now;
        /// <summary>
        /// Set by each full StartRecording; StopRecording divides the fetched frame count by the
        /// time elapsed since.
        /// </summary>
        private DateTime startRecordingTime = DateTime.Now;

        /// <summary>
        /// Holds which sources (mic, wav, remote) are active; Enable and Disable change them, and
        /// IsRecording decides whether StartRecording and StopRecording set up or tear down the
        /// capture.
        /// </summary>
        public RecordingStatus RecordingStatus { get; private set; }
        /// <summary>
        /// True while SetAudioDevice runs, including the recording restart it may trigger.
        /// </summary>
        public bool IsSettingAudioDevice = false;

        /// <summary>
        /// Sets up the codec list with raw PCM as default, builds the formats and opens the capture
        /// device; SetAudioDevice finds no earlier device here, so it only creates one and never
        /// restarts recording.
        /// </summary>
        public RecordSound(VoiceManager vm, AudioDevice captureDevice)
        {
            this.vManager = vm;
            this.isFinished = false;
            this.RecordingStatus = new RecordingStatus(false, false, false);

            codecArrayList = new ArrayList();
            codecArrayList.Add(new MsAdpcmCompress());
            codecArrayList.Add(new GSMCompress());

            mActiveCodec = VoiceConfTypes.SoundFormatterType.PCM_UNCOMPRESSED;
            initializeAudio();
            SetAudioDevice(captureDevice);
            // wavHandler is created by its field initializer, which runs before this body even
            // though it is declared at the end of the class.
            wavHandler.SetWavFile(waveFormat.SamplesPerSecond);

            // Passes the wav handler's end-of-playback notice on through this class's PlayFinished
            // event.
            wavHandler.PlayFinished += new WavHandler.PlayFinishedHandler(OnPlayFinished);

            if (ConfigManager.recordPlayedAndRecordedSound)
            {
                // Debug output for the echo cancellation path, where BufferCompleted writes stereo
                // blocks of played and recorded samples when the same setting is on. If the folder
                // does not exist, File.OpenWrite throws and construction fails.
                outFile = File.OpenWrite(Path.GetTempPath() + "\\Zalrevel Simulation\\vca_stereo_out.pcm");
            }
        }

        /// <summary>
        /// Closes the debug file and runs Dispose, which stops recording and releases the capture
        /// buffer and device.
        /// </summary>
        ~RecordSound()
        {
            if (outFile != null)
            {
                outFile.Close();
            }

            this.Dispose();
        }

        /// <summary>
        /// Rebuilds the capture format, ring size, buffer description, mono codec format and active
        /// codec from configuration; it creates no device, and SetAudioDevice uses the new
        /// description right after calling it.
        /// </summary>
        private void initializeAudio()
        {
            this.RECBUFFERSIZE = ConfigManager.BufferSize;

            this.waveFormat = new SlimDX.Multimedia.WaveFormat();
            this.waveFormat.Channels = 2;
            this.waveFormat.FormatTag = SlimDX.Multimedia.WaveFormatTag.Pcm;
            this.waveFormat.SamplesPerSecond = WaveParameters.SAMPLESEC;
            this.waveFormat.BitsPerSample = 16;
            // Four bytes per stereo frame, 2 channels times 16 / 8 bytes, so AverageBytesPerSecond
            // below is four times the sample rate.
            this.waveFormat.BlockAlignment = (short)(waveFormat.Channels * (waveFormat.BitsPerSample / 8));
            this.waveFormat.AverageBytesPerSecond = waveFormat.BlockAlignment * waveFormat.SamplesPerSecond;

            // Must stay equal to BufferBytes below, since both fetch paths wrap their offsets with
            // this value.
            this.totalBufferSize = RECBUFFERSIZE * 2 * bufferPositions;

            this.captureBufferDescription = new SlimDX.DirectSound.CaptureBufferDescription();
            this.captureBufferDescription.BufferBytes = totalBufferSize;
            this.captureBufferDescription.Format = waveFormat;

            // Compresser
            compressWaveFormat.wFormatTag = (int)WaveLib.WaveFormatTag.WAVE_FORMAT_PCM; /* format type */
            compressWaveFormat.nCHannels = 1; /* number of channels (i.e. mono, stereo...) */
            compressWaveFormat.nSamplesPerSec = (uint)WaveParameters.SAMPLESEC; /* sample rate */
            compressWaveFormat.wBitsPerSample = 16; /* number of bits per sample of mono data */
            compressWaveFormat.cbSize = 0; /* the count in bytes of the size of extra information (after cbSize) */
            // Mono gives a block of 1 * 2 = 2 bytes, so the average byte rate is twice the sample
            // rate.
            compressWaveFormat.nBlockAlign = (short)(compressWaveFormat.nCHannels * (compressWaveFormat.wBitsPerSample / 8));
            compressWaveFormat.nAvgBytesPerSec = (uint)(compressWaveFormat.nBlockAlign * compressWaveFormat.nSamplesPerSec);

            string fType = ConfigManager.Compression;
            // Any other value, including an empty or unknown one, leaves mActiveCodec as it was,
            // so a codec set through SetActiveCodec survives; a matching value overwrites it on
            // every device change.
            if (fType == "adpcm")
                this.mActiveCodec = VoiceConfTypes.SoundFormatterType.MS_ADPCM;
            else if (fType == "gsm")
                this.mActiveCodec = VoiceConfTypes.SoundFormatterType.GSM_6_10;
            else if (fType == "speex")
                this.mActiveCodec = VoiceConfTypes.SoundFormatterType.SPEEX;
            else if (fType == "opus")
                this.mActiveCodec = VoiceConfTypes.SoundFormatterType.OPUS;

            // With file transmit on, the wav handler is prepared here so BufferCompleted can mix
            // its bytes into every frame.
            if (ConfigManager.wavTxFromFile)
            {
                this.wavHandler.SetWavFile(this.waveFormat.SamplesPerSecond);
            }
        }

        public void resetRecordedFrames()
        {
            recordingStats.recordedFrames = 0;
        }

        /// <summary>
        /// Clears the running counts and sums, so the next calculateFrameStats computes percentages
        /// and the average level from that frame alone; recordedFrames is left untouched.
        /// </summary>
        public void resetFrameStats()
        {
            recordingStats.ninetyFivePeekCount = 0;
            recordingStats.ninetyNinePeekCount = 0;
            recordingStats.averageCounter = 0;
            recordingStats.averageLevel = 0;
            recordingStats.totalLevel = 0;
            recordingStats.ninetyFivePeekPercent = 0;
            recordingStats.ninetyNinePeekPercent = 0;
        }

        /// <summary>
        /// Stops all sources first so the fetch thread or timer stops using the buffer, then
        /// releases the buffer before the device. Unlike freeAudioResources, exceptions are not
        /// caught here; the finally blocks only make sure the field is cleared.
        /// </summary>
        public void Dispose()
        {
            this.StopRecording(true, true, true);
            if (outFile != null)
            {
                outFile.Close();
            }
            if ( captureBuffer != null ) {
                try {
                    this.captureBuffer.Dispose();
                }
                finally {
                    this.captureBuffer = null;
                }
            }
            if ( captureDevice != null ) {
                try {
                    this.captureDevice.Dispose();
                }
                finally {
                    this.captureDevice = null;
                }
            }
        }

        /// <summary>
        /// Stops the audio device and releases its resources.
        /// </summary>
        public void freeAudioResources()
        {
            if (ConfigManager.logDispose)
            {
                ClientWarningManager.get().reportTrace("RecordSound freeAudioResources");
            }
            this.StopRecording(true, true, true);
            if (ConfigManager.logDispose)
            {
                ClientWarningManager.get().reportTrace("RecordSound freeAudioResources captureBuffer");
            }
            // Each release is caught and logged on its own, so a failing buffer release still lets
            // the device be released, and both fields end up null either way.
            if (captureBuffer != null) {
                try {
                    this.captureBuffer.Dispose();
                }
                catch (Exception ex) {
                    if (ConfigManager.logDispose)
                    {
                        ClientWarningManager.get().reportException(ex, "RecordSound freeAudioResources captureBuffer: " + ex.Message);
                    }
                }
                finally {
                    this.captureBuffer = null;
                }
            }
            if (ConfigManager.logDispose)
            {
                ClientWarningManager.get().reportTrace("RecordSound freeAudioResources captureDevice");
            }
            if (captureDevice != null) {
                try {
                    this.captureDevice.Dispose();
                }
                catch (Exception ex) {
                    if (ConfigManager.logDispose)
                    {
                        ClientWarningManager.get().reportException(ex, "RecordSound freeAudioResources captureDevice: " + ex.Message);
                    }
                }
                finally {
                    this.captureDevice = null;
                }
            }
        }

        /// <summary>
        /// Returns the description built by the last initializeAudio call.
        /// </summary>
        public SlimDX.DirectSound.CaptureBufferDescription getCaptureBufferDescr()
        {
            return this.captureBufferDescription;
        }

        /// <summary>
        /// Adds the given sources. If something is already recording, only the status changes, with
        /// a fade-in when the mic joins; otherwise, under the lock, it starts the fetch timer or
        /// thread and the capture buffer and resets the per-recording counters.
        /// </summary>
        public void StartRecording(bool mic, bool wav, bool remote)
        {
            if ( this.RecordingStatus.IsRecording ) {
                if (!this.RecordingStatus.IsRecordingFromMic )
                {
                    // Fade-in is started only when the mic is newly added, not when it was already
                    // a source.
                    if (mic) { this.FadeInRecordingSoundFilter.initFadeSound(); }
                }
                this.RecordingStatus.Enable(mic, wav, remote);
            }
            else {
                lock ( this.recordingChangeLock ) {
                    this.FadeInRecordingSoundFilter.initFadeSound();
                    this.RecordingStatus.Enable(mic, wav, remote);

                    // Cleared before the thread starts so that ThreadProc does not leave its loop
                    // at once.
                    isFinished = false;

                    if ( ConfigManager.useFetchAudioTimer ) {
                        #region useFetchAudioTimer
                        try {
                            if (ConfigManager.logStartRecording)
                            {
                                ClientWarningManager.get().reportTrace("##### StartRecording - TIMER" +
                                    " - fetchOneAudioFramePerInterval " + ConfigManager.fetchOneAudioFramePerInterval.ToString() +
                                    " fetchAudioTimerDelay " + ConfigManager.fetchAudioTimerDelay.ToString() +
                                    " fetchAudioTimerResolution " + ConfigManager.fetchAudioTimerResolution.ToString() +
                                    " totalBufferSize " + totalBufferSize.ToString());
                            }
                            // Create a periodic event (1) that fires every fetchAudioTimerDelay ms
                            int k = 0;
                            if (TimerDelegate == null)
                            {
                                TimerDelegate = new TimerEventHandler(FetchAudioTimerEvent);
                            }
                            // An exception while starting the timer is only reported; the capture
                            // buffer is still started below.
                            fetchAudioFrameTimer = timeSetEvent(ConfigManager.fetchAudioTimerDelay,ConfigManager.fetchAudioTimerResolution, TimerDelegate, ref k, 1);
                        }
                        catch (Exception ex)
                        {
                            ClientWarningManager.get().reportException(ex, "EXCEPTION RecordSound StartRecording Start timer exception " );
                        }
                        #endregion
                    }
                    else {
                        if (ConfigManager.logStartRecording)
                        {
                            ClientWarningManager.get().reportTrace("##### StartRecording SLEEP - totalBufferSize " + totalBufferSize.ToString());
                        }
                        // An existing thread is reused; StopRecording sets recorderThread to null
                        // after teardown, so a new thread starts after each full stop.
                        if (recorderThread == null) {
                            recorderThread = new Thread(ThreadProc);
                            recorderThread.IsBackground = true;
                            recorderThread.Name = "Record";
                            recorderThread.Start();
                        }
                    }

                    // Start the capture buffer
                    try {
                        if ( captureBuffer != null ) {
                            // The argument true makes the buffer loop, so capture keeps wrapping
                            // round the ring that both fetch paths read.
                            captureBuffer.Start(true);
                        }
                    }
                    catch ( Exception ex ) {
                        if ( ConfigManager.logExceptionsVerbose ) {
                            ClientWarningManager.get().reportException(ex, "RecordSound StartRecording: " + ex.Message);
                        }
                    }
                    // Counters for the rate that StopRecording logs at the end of this recording.
                    fetchedAudioFramesLastRecording = 0;
                    startRecordingTime = DateTime.Now;
                }
            }
        }

        /// <summary>
        /// Removes the given sources; only when none remain does it tear down: join or abort the
        /// thread, wait for the fade-out, kill the timer, log the fetch rate and stop the buffer.
        /// </summary>
        public void StopRecording(bool mic, bool wav, bool remote)
        {
            // Fade-out starts only if the mic was active and is being removed; the fetch paths
            // keep sending while it runs.
            if (this.RecordingStatus.IsRecordingFromMic)
            {
                if (mic) { this.FadeOutRecordingSoundFilter.initFadeSound(); }
            }
            this.RecordingStatus.Disable(mic, wav, remote);

            if ( !this.RecordingStatus.IsRecording ) 
            {
                lock ( this.recordingChangeLock ) {
                    this.RecordingStatus.Disable(true, true, true);

                    if ( this.recorderThread != null && this.recorderThread.IsAlive && this.recorderThread != Thread.CurrentThread ) {
                        // The thread gets up to three seconds to send the fade-out and leave its
                        // loop on its own; only if still alive afterwards is it aborted below. The
                        // thread itself, resetting its device, is neither joined nor aborted.
                        recorderThread.Join(3000); // Wait for the thread to be finished
                    }
                    // Set after the join, so during that wait the thread leaves only through its
                    // own loop test, once no source is left and the fade-out has finished.
                    isFinished = true;

                    // Kill the event timer, which StartRecording sets only with useFetchAudioTimer,
                    // once it has sent the fade-out or three seconds have passed
                    if (ConfigManager.useFetchAudioTimer) { SpinWait.SpinUntil(() => !this.FadeOutRecordingSoundFilter.fadingSound, 3000); timeKillEvent(fetchAudioFrameTimer); }

                    // Log some stats, about how many times we fetched frames and how often we fetch them etc.
                    TimeSpan recordingDurationTimeSpan = DateTime.Now - startRecordingTime;
                    // For example 500 frames over 10 s give 50 frames per second and 0.02 s
                    // between fetches; a zero duration or zero frames yields 0 instead of a
                    // division by zero.
                    double meanFramesPerSec = recordingDurationTimeSpan.TotalSeconds > 0 ? (double)fetchedAudioFramesLastRecording / recordingDurationTimeSpan.TotalSeconds : 0;
                    double meanDelayBetweenFrameFetches = fetchedAudioFramesLastRecording > 0 ? recordingDurationTimeSpan.TotalSeconds / (double)fetchedAudioFramesLastRecording : 0;

                    if (ConfigManager.logStartRecording)
                    {
                        ClientWarningManager.get().reportTrace("##### StopRecording " +
                            " fetchedAudioFramesLastRecording " + fetchedAudioFramesLastRecording.ToString() +
                            " timeSpan " + recordingDurationTimeSpan.TotalSeconds.ToString() +
                            "s.  Mean frames per sec " + meanFramesPerSec.ToString() +
                            " Mean time between frames: " + meanDelayBetweenFrameFetches.ToString());
                    }

                    // Stop the capture buffer
                    try {
                        if ( captureBuffer != null ) {
                            // Stopped only after the thread has been joined or the timer killed,
                            // so neither reads from a stopped buffer in the normal case.
                            captureBuffer.Stop();
                        }
                    }
                    catch ( Exception ex ) {
                        if ( ConfigManager.logExceptionsVerbose ) {
                            ClientWarningManager.get().reportException(ex, "RecordSound StopRecording: " + ex.Message);
                        }
                    }

                    if ( recorderThread != null && recorderThread.IsAlive && recorderThread != Thread.CurrentThread ) {
                        try {
                            ClientWarningManager.get().reportError("RecordSound.StopRecording aborted a thread");
                            recorderThread.Abort();
                        }
                        catch ( Exception ex ) {
                            ClientWarningManager.get().reportException(ex, "RecordSound.StopRecording exception:");
                            // Don't care about any exeptions, we give it some time...
                        }
                    }
                    // Cleared even if the abort failed, so the next StartRecording creates a new
                    // thread.
                    recorderThread = null;
                }
            }
        }

        /// <summary>
        /// Updates running level statistics from one mono frame of RECBUFFERSIZE / 2 samples;
        /// counts and sums keep growing across frames until resetFrameStats.
        /// </summary>
        private void calculateFrameStats(byte[] buffer)
        {
            long sumOfSamples = 0;

            int peekLevelCounter95, peekLevelCounter99, tmpSample;
            peekLevelCounter95 = 0;
            peekLevelCounter99 = 0;
            for ( int i = 0; i < ( this.RECBUFFERSIZE / 2 ); i++ ) {
                tmpSample = BitConverter.ToInt16(buffer, i * 2);
                if ( tmpSample == Int16.MinValue ) tmpSample = Int16.MinValue + 1; // Avoid overflow!
                tmpSample = Math.Abs(tmpSample);
                // A sample counts toward the 95 figure if its magnitude is above
                // PERCENT95_PEEK_LEVEL and likewise for 99, so a loud sample can count in both.
                if ( tmpSample > recordingStats.PERCENT95_PEEK_LEVEL ) {
                    peekLevelCounter95++;
                }
                if ( tmpSample > recordingStats.PERCENT99_PEEK_LEVEL ) {
                    peekLevelCounter99++;
                }
                sumOfSamples += tmpSample;
            }

            recordingStats.ninetyFivePeekCount += peekLevelCounter95;
            recordingStats.ninetyNinePeekCount += peekLevelCounter99;

            recordingStats.averageCounter++;
            // Percent of all samples since the last reset above the level: for example 64 such
            // samples over two frames of 320 samples give 64 / 640 * 100 = 10.
            recordingStats.ninetyFivePeekPercent =
                (Decimal.Divide(recordingStats.ninetyFivePeekCount, (recordingStats.averageCounter * (RECBUFFERSIZE / 2))) * 100);
            recordingStats.ninetyNinePeekPercent =
                (Decimal.Divide(recordingStats.ninetyNinePeekCount, (recordingStats.averageCounter * (RECBUFFERSIZE / 2))) * 100);
            recordingStats.totalLevel += sumOfSamples;
            // This has to be the average value per sample. And NOT the mean value!!!
            recordingStats.averageLevel = (long)Decimal.Divide(recordingStats.totalLevel, (recordingStats.averageCounter * (RECBUFFERSIZE / 2L)));
            // Make percent out of average value.
            recordingStats.averageLevel = (long)(Decimal.Divide(recordingStats.averageLevel, Int16.MaxValue) * (100));
        }

        /// <summary>
        /// Switches capture to newDevice: if a device already exists it stops recording and
        /// releases buffer and device, then rebuilds formats, device and buffer, and restarts with
        /// the sources that were active before.
        /// </summary>
        public void SetAudioDevice(AudioDevice newDevice)
        {
            this.IsSettingAudioDevice = true;
            if (ConfigManager.logDispose)
            {
                ClientWarningManager.get().reportTrace(string.Format("RecordSound SetAudioDevice: {0} isRecording {1} ", newDevice.ToString(), RecordingStatus.ToString()));
            }
            audioDevice = newDevice;

            // The status is cloned before StopRecording clears it, so the restart can enable the
            // same sources.
            RecordingStatus recordingStatus = this.RecordingStatus.GetClone();
            bool restartRecordingAfterStopRecording = false;

            // On the first call, from the constructor, there is nothing to stop or release and no
            // restart follows.
            if ( captureDevice != null ) { // only if already set
                restartRecordingAfterStopRecording = true;
                if ( this.recorderThread != null || this.RecordingStatus.IsRecording ) {
                    this.StopRecording(true, true, true);
                }

                // Both releases share one try, so if the buffer's Dispose throws, the device is
                // neither disposed nor cleared here; the failure is only logged, and only with
                // logDispose.
                try {
                    if (captureBuffer != null)
                    {
                        if (ConfigManager.logDispose)
                        {
                            ClientWarningManager.get().reportTrace("RecordSound SetAudioDevice call: captureBuffer.Dispose");
                        }
                        this.captureBuffer.Dispose();
                        this.captureBuffer = null;
                    }
                    if (captureDevice != null)
                    {
                        if (ConfigManager.logDispose)
                        {
                            ClientWarningManager.get().reportTrace("RecordSound SetAudioDevice call: captureDevice.Dispose");
                        }
                        this.captureDevice.Dispose();
                        this.captureDevice = null;
                    }
                }
                catch ( Exception ex ) {
                    if (ConfigManager.logDispose)
                    {
                        ClientWarningManager.get().reportException(ex, "RecordSound SetAudioDevice dispose failed: " + ex.Message);
                    }
                }
            }

            try {
                initializeAudio();
                if (ConfigManager.logDispose)
                {
                    ClientWarningManager.get().reportTrace("RecordSound SetAudioDevice setting captureDevice");
                }
                // If creating the device or buffer throws, the error is logged only with
                // logDispose and captureBuffer stays null; the fetch paths then produce no mic
                // frames until a later call succeeds.
                this.captureDevice = new SlimDX.DirectSound.DirectSoundCapture(newDevice.Guid()); //Stereo, 16 bit PCM
                if (ConfigManager.logDispose)
                {
                    ClientWarningManager.get().reportTrace("RecordSound SetAudioDevice setting captureBuffer");
                }
                this.captureBuffer = new SlimDX.DirectSound.CaptureBuffer(captureDevice, captureBufferDescription);
            }
            catch ( Exception ex ) {
                if (ConfigManager.logDispose)
                {
                    ClientWarningManager.get().reportException(ex, "RecordSound SetAudioDevice init failed: " + ex.Message);
                }
            }

            // The restart goes through StartRecording's full setup path, since StopRecording left
            // nothing recording.
            if ( restartRecordingAfterStopRecording && recordingStatus.IsRecording ) {
                if (ConfigManager.logDispose)
                {
                    ClientWarningManager.get().reportTrace("RecordSound SetAudioDevice Restart Recording");
                }
                this.StartRecording(recordingStatus.IsRecordingFromMic, recordingStatus.IsRecordingFromWav, recordingStatus.IsRecordingFromRemote);
            }

            this.IsSettingAudioDevice = false;
        }

        /// <summary>
        /// Polling loop for the thread path: each pass drives the player, waits until a whole
        /// stereo frame is in the ring, then folds it to mono and sends one frame. Its read offset
        /// is a local variable, so each new thread starts reading at ring offset zero.
        /// </summary>
        private void ThreadProc()
        {
            int ReadPos;
            int LastCapturePos = 0;
            int DataRead = 0;
            try {
                while ( !isFinished ) {
                    // Keeps running after the last source is removed until the fade-out has been
                    // sent.
                    if ( !this.RecordingStatus.IsRecording && !this.FadeOutRecordingSoundFilter.fadingSound ) break;

                    try {
                        // The playback side is advanced from this thread once per pass, before
                        // waiting for capture data.
                        vManager.player.doPlay();
                        do {
                            if ( captureBuffer == null ) { Thread.Sleep(5); break; }

                            ReadPos = captureBuffer.CurrentReadPosition;

                            // Wrap-around: with a 5120-byte ring, LastCapturePos 3840 and ReadPos
                            // 256 give 5120 - 3840 + 256 = 1536 bytes ready, more than one
                            // 1280-byte stereo frame.
                            if ( ReadPos < LastCapturePos ) {
                                DataRead = totalBufferSize - LastCapturePos + ReadPos;
                            }
                            else {
                                DataRead = ReadPos - LastCapturePos;
                            }

                            TimeSpan fetchAudioTimerIntervalCurrentTimeSpan = DateTime.Now - lastFetchAudioTimerTime;
                            if (ConfigManager.logTxFetchAudiFrames == true && DataRead >= totalBufferSize)
                            {
                                ClientWarningManager.get().reportTrace("TX10 ThrPr " + fetchAudioTimerIntervalCurrentTimeSpan.TotalMilliseconds.ToString() + " ReadyBytes " + DataRead.ToString() + " DIRECTSOUND_BUFF_FULL");
                            }
                            else if (ConfigManager.logTxFetchAudiFrames == true)
                            {
                                ClientWarningManager.get().reportTrace("TX10 ThPr " + fetchAudioTimerIntervalCurrentTimeSpan.TotalMilliseconds.ToString() + " ReadyBytes " + DataRead.ToString());
                            }
                            lastFetchAudioTimerTime = DateTime.Now;

                            // Waits in 10 ms steps until one full stereo frame of RECBUFFERSIZE *
                            // 2 bytes is ready, or capture has stopped.
                            if ( DataRead < ( this.RECBUFFERSIZE * 2 ) ) Thread.Sleep(10);
                        } while ( DataRead < ( this.RECBUFFERSIZE * 2 ) && captureBuffer.Capturing );

                        if ( captureBuffer != null && captureBuffer.Capturing ) {
                            byte[] currentBuff = new byte[RECBUFFERSIZE];

                            // Without the mic as a source the frame stays all zeros, yet the
                            // offset still advances below, so the ring is skipped in step and wav
                            // or remote audio is mixed into silence.
                            if ( this.RecordingStatus.IsRecordingFromMic || this.FadeOutRecordingSoundFilter.fadingSound) {
                                byte[] buff = new byte[RECBUFFERSIZE * 2]; // Size/2 --> 16Bit, Stereo Samples in short array

                                captureBuffer.Read(buff, 0, buff.Length, LastCapturePos);

                                for ( int j = 0; j < ( RECBUFFERSIZE ); j += 2 ) {
                                    // Each stereo pair at bytes j*2 (left) and j*2+2 (right) is
                                    // averaged into one mono sample at byte j, halving the size.
                                    // For example left 1000 and right 3001 give 2000.5, which
                                    // Math.Round rounds to the even 2000.
                                    BitConverter.GetBytes((short)Math.Round(0.5 * ( BitConverter.ToInt16(buff, j * 2) + BitConverter.ToInt16(buff, ( j * 2 ) + 2) ))).CopyTo(currentBuff, j);
                                }
                            }

                            TimeSpan timeSinceLastTimerTime = DateTime.Now - lastFetchAudioTime;
                            if (ConfigManager.logTxFetchAudiFrames == true)
                            {
                                ClientWarningManager.get().reportTrace("TX11 ThrPr " + timeSinceLastTimerTime.TotalMilliseconds.ToString() + " Fetch " + RECBUFFERSIZE.ToString() + " of " + DataRead.ToString());
                            }
                            if ( ConfigManager.logTxFetchAudiFramesWithFrame ) {
                                ClientWarningManager.get().reportTrace("TF ThrPr PCM " + BitConverter.ToString(currentBuff, 0, 20) + "..." + 
                                    BitConverter.ToString(currentBuff, currentBuff.Length - 11, 10));
                            }
                            lastFetchAudioTime = DateTime.Now;

                            fetchedAudioFramesLastRecording++;
                            this.calculateFrameStats(currentBuff);

                            LastCapturePos += ( RECBUFFERSIZE * 2 ); // For each byte we need to get two, since we get 16bit audio sample, but RECBUFFERSIZE is in bytes!
                            // Keeps the offset inside the ring; with a 5120-byte ring, 3840 + 1280
                            // = 5120 wraps back to 0.
                            LastCapturePos %= totalBufferSize;

                            recordingStats.recordedFrames++;

                            this.BufferCompleted(currentBuff, currentBuff.Length);
                        }
                        else if (this.RecordingStatus.IsRecordingFromWav && this.wavHandler.isPlaying) {
                            // With no running capture but a playing wav source, a silent frame is
                            // still sent so the wav data can be mixed in and sent on.
                            byte[] currentBuff = new byte[RECBUFFERSIZE];
                            this.BufferCompleted(currentBuff, currentBuff.Length);
                        }
                    }
                    catch ( ArgumentException ) {
                        // An ArgumentException from the buffer leads to a full rebuild of the same
                        // device.
                        this.SetAudioDevice(this.audioDevice);
                        // The reset stopped this recording and started a new thread if it restarted.
                        break;
                    }
                    catch ( Exception ex ) {
                        // Happens when stopping the recording. A lasting error is reported and
                        // retried after the poll delay.
                        if (ConfigManager.logExceptionsVerbose) ClientWarningManager.get().reportException(ex, "RecordSound ThreadProc: " + ex.Message);
                        Thread.Sleep(10);
                    }
                }
            }
            catch ( ThreadAbortException ) {
                // Just ignore, happens when shutting down a theard forcefully.
            }
            catch ( Exception ex ) {
                // Reached only by errors outside the inner try; the thread then ends.
                if (ConfigManager.logExceptionsVerbose)
                {
                    ClientWarningManager.get().reportTrace("RecordSound ThreadProc: " + ex.Message);
                }
            }
        }

        // This is an event the timer returns every fetchAudioTimerDelay ms (++++ USES CaptureBuffer.CurrentReadPosition ++++)
        // It fetches the available audio and does a BufferCompleted on each frame
        private void FetchAudioTimerEvent(uint id, uint msg, ref int userCtx, int rsv1, int rsv2)
        {
            int ReadPos;
            int DataRead = 0;
            try
            {
                // Also runs after the last source is removed while the fade-out lasts, which is
                // what StopRecording's SpinUntil waits for before killing the timer.
                if (this.RecordingStatus.IsRecording || this.FadeOutRecordingSoundFilter.fadingSound)
                {
                    // Unless fetchOneAudioFramePerInterval is set, drains every whole frame ready
                    // on this tick; for example 3000 ready bytes with 1280-byte frames give two
                    // frames and leave 440 bytes for the next tick.
                    do
                    {
                        if (captureBuffer != null && captureBuffer.Capturing)
                        {
                            ReadPos = captureBuffer.CurrentReadPosition;
                            if (ReadPos < LastReadPos)
                            {
                                DataRead = totalBufferSize - LastReadPos + ReadPos;
                            }
                            else
                            {
                                DataRead = ReadPos - LastReadPos;
                            }

                            TimeSpan fetchAudioTimerIntervalCurrentTimeSpan = DateTime.Now - lastFetchAudioTimerTime;
                            if (ConfigManager.logTxFetchAudiFrames == true && DataRead >= totalBufferSize)
                            {
                                ClientWarningManager.get().reportTrace("TX15 TimerEv " + fetchAudioTimerIntervalCurrentTimeSpan.TotalMilliseconds.ToString() + " ReadyBytes " + DataRead.ToString() + " DIRECTSOUND_BUFF_FULL");
                            }
                            else if (ConfigManager.logTxFetchAudiFrames == true)
                            {
                                ClientWarningManager.get().reportTrace("TX15 TmEv " + fetchAudioTimerIntervalCurrentTimeSpan.TotalMilliseconds.ToString() + " ReadyBytes " + DataRead.ToString());
                            }
                            lastFetchAudioTimerTime = DateTime.Now;

                            // Unlike ThreadProc, the tick never waits: with less than a whole
                            // frame ready it does nothing and tries again on the next tick.
                            if (DataRead >= (this.RECBUFFERSIZE * 2) && captureBuffer.Capturing)
                            {
                                byte[] currentBuff = new byte[RECBUFFERSIZE];

                                if (this.RecordingStatus.IsRecordingFromMic || this.FadeOutRecordingSoundFilter.fadingSound)
                                {
                                    byte[] buff = new byte[RECBUFFERSIZE * 2]; // Size/2 --> 16Bit, Stereo Samples in short array

                                    captureBuffer.Read(buff, 0, buff.Length, LastReadPos);

                                    for (int j = 0; j < (RECBUFFERSIZE); j += 2)
                                    {
                                        BitConverter.GetBytes((short)Math.Round(0.5 * (BitConverter.ToInt16(buff, j * 2) + BitConverter.ToInt16(buff, (j * 2) + 2)))).CopyTo(currentBuff, j);
                                    }
                                }

                                TimeSpan timeSinceLastTimerTime = DateTime.Now - lastFetchAudioTime;
                                if (ConfigManager.logTxFetchAudiFrames == true)
                                {
                                    ClientWarningManager.get().reportTrace("TX16 TmEv " +
                                        timeSinceLastTimerTime.TotalMilliseconds.ToString() + " Fetch " + RECBUFFERSIZE.ToString() + " of " + DataRead.ToString());
                                }
                                if (ConfigManager.logTxFetchAudiFramesWithFrame)
                                {
                                    ClientWarningManager.get().reportTrace("TF TmEv PCM " + BitConverter.ToString(currentBuff, 0, 20) + "..." +
                                        BitConverter.ToString(currentBuff, currentBuff.Length - 11, 10));
                                }
                                lastFetchAudioTime = DateTime.Now;

                                fetchedAudioFramesLastRecording++;
                                this.calculateFrameStats(currentBuff);

                                LastReadPos += (RECBUFFERSIZE * 2); // For each byte we need to get two, since we get 16bit audio sample, but RECBUFFERSIZE is in bytes!
                                LastReadPos %= totalBufferSize;

                                recordingStats.recordedFrames++;

                                this.BufferCompleted(currentBuff, currentBuff.Length);

                                // We just did a BufferCompleted - so remove the buffer size from the BufferDataCount
                                DataRead -= (this.RECBUFFERSIZE * 2);
                            }
                        }
                    }
                    while ( !ConfigManager.fetchOneAudioFramePerInterval && DataRead >= (this.RECBUFFERSIZE * 2) && captureBuffer != null && captureBuffer.Capturing ); // Fetch all data the loop sees
                }
            }
            catch ( ArgumentException ae) {
                // Rebuilds the same device; SetAudioDevice stops recording, which kills the timer,
                // and starts a new timer if sources were active.
                this.SetAudioDevice(this.audioDevice);
                ClientWarningManager.get().reportException(ae, "EXCEPTION FetchAudioTimerEvent ArgumentException " );
            }
            catch ( Exception e )
            {
                ClientWarningManager.get().reportException(e, "EXCEPTION FetchAudioTimerEvent exception EXCEPTION");
            }
        }

        /// <summary>
        /// Final stage for every mono frame of RECBUFFERSIZE bytes: filter it, mix extra sources
        /// into it, feed audio routing, then encode with the active codec and send.
        /// </summary>
        private void BufferCompleted(Byte[] data, Int32 size)
        {
            byte[] playerBeingMixed = null;
            // The result is not assigned, so the filter works on data itself, before any other
            // audio is mixed in.
            this.hiPassFilter.process(data);

            //AUDIO: RECORD FROM WAV/PCM FILE IF SPECIFIED	
			if (this.RecordingStatus.IsRecordingFromWav || ConfigManager.wavTxFromFile )
            {
                // The test tone of wavTxFromFile is mixed in without playing, as MixNextBytes expects.
                if (this.wavHandler.isPlaying || ConfigManager.wavTxFromFile)
                {
                    data = this.wavHandler.MixNextBytes(data, this.waveFormat);
                }
            }
            //AUDIO: RECORD FROM REMOTE PEERS
            if (this.RecordingStatus.IsRecordingFromRemote && this.player != null)
            {
                // Remote audio is mixed only in LINKBOX channels and only after registerPlayer;
                // MixNextBytes also fills playerBeingMixed, which the Opus branch later encodes
                // and sends to the link box.
                if (vManager.getCurrentChannelType() == ChannelType.LINKBOX)
                {
                    data = this.player.MixNextBytes(data, vManager.getLinkBox2ndGenChannelName(), out playerBeingMixed);
                }
            }
            //AUDIO ROUTING
            if (vManager.getDeviceConfiguration().EnableAudioRoute)
            {
                // The routed frame is taken after mixing and before fading or encoding; a failing
                // queue call is reported and does not stop the send below.
                if (vManager.getCurrentChannelType() == ChannelType.AUDIO_ROUTING || vManager.getCurrentChannelType() == ChannelType.VIRTUAL)
                {
                    if (this.RecordingStatus.IsRecordingFromMic)
                    {
                        try
                        {
                            vManager.player.addDataToAudioRouteMicQueue(data);
                        }
                        catch (Exception ex)
                        {
                            ClientWarningManager.get().reportException(ex, "BufferCompleted: addDataToAudioRouteQueue failed" + ex.Message);
                        }
                    }
                }
            }

            //AUDIO: COMPRESS AND SEND
            VoiceConfTypes.SoundFormatterType selectedCodec = this.mActiveCodec;

            int i;
            // Linear search; when nothing matches, i ends equal to Count, which selects the else
            // branch.
            for (i = 0; i < codecArrayList.Count; i++)
            {
                if (((Compress)codecArrayList[i]).formaterType == selectedCodec)
                    break;
            }

            Byte[] dataToSend = new byte[size];

            // The frame goes through handleFading, back to 16-bit bytes, then to the matched codec
            // together with the mono format; size is the frame length in bytes.
            if (i < codecArrayList.Count)  //Compressed audio
            {
                dataToSend = ConvertFloatArrayToByteArray(handleFading(data));

                dataToSend = ((Compress)codecArrayList[i]).compressSound(compressWaveFormat, dataToSend, size);
                vManager.sendMessage(dataToSend, selectedCodec);
                ClientWarningManager.get().reportTrace("TX20 RecSnd RecSnd-AUDIO");
            }
            else 
            {
                if (selectedCodec == VoiceConfTypes.SoundFormatterType.SPEEX)
                {
                    TimeSpan timeSpanSinceLastSpeexEncoding = DateTime.Now - lastAudioSendTime;
                    if (ConfigManager.logTxRecSoundSpeexFrames)
                    {
                        ClientWarningManager.get().reportTrace("TX21 RecSnd-SPEEX " + timeSpanSinceLastSpeexEncoding.TotalMilliseconds.ToString());
                    }

                    dataToSend = vManager.speexCompressor.CompressSound(handleFading(data));
                    if (ConfigManager.logTxFetchAudiFramesWithFrame && dataToSend.Length >= 20)
                    {
                        ClientWarningManager.get().reportTrace("TF SPEEX " + BitConverter.ToString(dataToSend, 0, 20) + "..." +
                            BitConverter.ToString(dataToSend, dataToSend.Length - 11, 10));
                    }
                    // After compressing, SPEEX can return a zero length byte array.
                    if (dataToSend.Length != 0)
                    {
                        vManager.sendMessage(dataToSend, selectedCodec);
                    }

                    // Measured again after encoding and before the timestamp is reset, so TX22
                    // includes this frame's encoding time.
                    timeSpanSinceLastSpeexEncoding = DateTime.Now - lastAudioSendTime;
                    ClientWarningManager.get().reportTrace("TX22 RecSnd " + timeSpanSinceLastSpeexEncoding.TotalMilliseconds.ToString());
                    lastAudioSendTime = DateTime.Now;
                }
                else if (selectedCodec == VoiceConfTypes.SoundFormatterType.OPUS)
                {
                    // Reinitialises the WebRTC side when the voice manager has flagged it, before
                    // this frame uses it.
                    if (vManager.newWebRTCInitRequired)
                    {
                        vManager.updateWebRTCInit();
                    }

                    // Echo cancellation runs only when IsManikin is set and both two-way
                    // communication and the new canceller are enabled; every other Opus frame
                    // takes the plain branch below.
                    if (ConfigManager.twoWayCommunicationEnabled && ConfigManager.useNewEchoCancellation && ConfigManager.sGet().IsManikin)
                    {
                        // New echo cancellation !!! Activated by setting: twoWayCommunicationEnabled && useNewEchoCancellation)
                        int echoFrameSamples = 160;            //To divide into 10ms frames

                        // Reads ConfigManager.BufferSize directly; it equals RECBUFFERSIZE as long
                        // as the setting has not changed since initializeAudio last ran.
                        int numShortSamples = ConfigManager.BufferSize / 2;   //RECBUFFERSIZE has 16 bit samples
                        short[] rec_int16 = new short[numShortSamples];
                        int numBytes = numShortSamples * 2;
                        short[] data_int16 = new short[numShortSamples];

                        //Convert the recorded bytes to shorts
                        System.Buffer.BlockCopy(data, 0, data_int16, 0, numBytes);

                        //Get the latest played frame and convert to int
                        float[] lastPlayedSnd = vManager.player.getLastBuffer();
                        // A missing or wrongly sized last-played buffer is replaced by silence, so
                        // the canceller gets a zero reference for this frame.
                        if (lastPlayedSnd == null || lastPlayedSnd.Length != numShortSamples)
                        {
                            lastPlayedSnd = new float[numShortSamples];
                        }

                        //Convert float with 16000 sample rate to byte and then to to int
                        byte[] bytelastPlayedSnd = ConvertFloatArrayToByteArray(lastPlayedSnd);
                        short[] lastPlayedSnd_int16 = new short[numShortSamples];
                        System.Buffer.BlockCopy(bytelastPlayedSnd, 0, lastPlayedSnd_int16, 0, numBytes);

                        int startPos = 0;
                        // Handles whole 160-sample blocks only; with 400 samples, blocks start at
                        // 0 and 160, and samples 320 to 399 of rec_int16 stay zero.
                        while (startPos < numShortSamples)
                        {
                            if ((startPos + echoFrameSamples) > numShortSamples)
                            {   //Only whole 10 ms frames are processed.
                                break;
                            }

                            //send played signal to device
                            short[] tmpSnd = new short[echoFrameSamples];
                            Array.Copy(lastPlayedSnd_int16, startPos, tmpSnd, 0, echoFrameSamples);
                            // The played block is handed over before the matching recorded block
                            // is processed, so the canceller has its reference first.
                            vManager.webrtc_voe.Play_int(tmpSnd);

                            //Send recorded audio to webrtc Automatic Echo Cancellation and noise reduction
                            short[] tmpPlayed = new short[echoFrameSamples];
                            short[] tmpRec = new short[echoFrameSamples];
                            Array.Copy(data_int16, startPos, tmpPlayed, 0, echoFrameSamples);

                            // Delay used for the echo cancellation
                            int instant_delay = ConfigManager.echoDelayNewEchoCancellation;
                            // tmpRec receives the processed block, which then takes the place of
                            // the recorded samples at the same position in rec_int16.
                            vManager.webrtc_voe.Record_int(tmpPlayed, tmpRec, instant_delay);

                            //Fill mic rec with result
                            Array.Copy(tmpRec, 0, rec_int16, startPos, echoFrameSamples);

                            startPos = startPos + echoFrameSamples;

                            // Write echo cancelled recording to file for test
                            if (ConfigManager.recordPlayedAndRecordedSound)
                            {
                                // 160 samples times 2 channels times 2 bytes give 640 bytes per
                                // block, the left channel holding the played sample and the right
                                // the recorded one.
                                int numWriteBytes = echoFrameSamples * 2 * 2;
                                byte[] fieldArray = new byte[numWriteBytes];
                                short[] stereoSamples = new short[echoFrameSamples * 2];

                                for (int i_c = 0; i_c < echoFrameSamples; i_c++)
                                {
                                    stereoSamples[i_c << 1] = tmpSnd[i_c];          //Left sample 
                                    if(ConfigManager.recordWithEchoCancellation)
                                        stereoSamples[(i_c << 1) + 1] = tmpRec[i_c];    //Right sample echo cancelled 
                                    else
                                        stereoSamples[(i_c << 1) + 1] = tmpPlayed[i_c];    //Right sample not echo cancelled 
                                }
                                Buffer.BlockCopy(stereoSamples, 0, fieldArray, 0, fieldArray.Length);

                                outFile.Write(fieldArray, 0, numWriteBytes);
                                out_fileOffset += numWriteBytes;
                            }
                        }

                        //Convert and send!
                        byte[] rec = ConvertShortArrayToByteArray(rec_int16);
                        byte[] dataNew = ConvertFloatArrayToByteArray(handleFading(rec));
                        int numActualBytesEncoded;
                        dataToSend = vManager.opusCompressor.Encode(dataNew, dataNew.Length, out numActualBytesEncoded);
                        // The encoder's output buffer is cut to the bytes actually produced, which
                        // may be zero.
                        Array.Resize<Byte>(ref dataToSend, numActualBytesEncoded);

                        if (vManager.wantsDelayMetrics)
                        {
                            // Cleared first, so metrics are fetched and traced once per request.
                            vManager.wantsDelayMetrics = false;
                            int median = 0;
                            int std = 0;
                            float poorDelayFraction = 0.0f;
                            vManager.webrtc_voe.Get_delay_metrics(ref median, ref std, ref poorDelayFraction);

                            ClientWarningManager.get().reportTrace("DelayMetrics: Median=" + median.ToString() + " Std=" + std.ToString() + " Fraction poor delays=" + poorDelayFraction.ToString());
                        }

                    }
                    else
                    {
                        byte[] dataNew = ConvertFloatArrayToByteArray(handleFading(data));
                        int numActualBytesEncoded;
                        dataToSend = vManager.opusCompressor.Encode(dataNew, dataNew.Length, out numActualBytesEncoded);
                        Array.Resize<Byte>(ref dataToSend, numActualBytesEncoded);
                    }

                    if (dataToSend.Length != 0)
                    {
                        // A frame is sent while the mic is a source, while either fade runs, or
                        // when the voice manager wants sending without speech; otherwise the
                        // active channel is cleared instead.
                        if (this.RecordingStatus.IsRecordingFromMic || vManager.getShouldSendWhenNotSpeaking() || this.FadeInRecordingSoundFilter.fadingSound || this.FadeOutRecordingSoundFilter.fadingSound)
                        {
                            vManager.sendMessage(dataToSend, selectedCodec);
                        }
                        else
                        {
                            // Reset the active transmitCounter...
                            vManager.setActiveChannel("");
                        }
                    }

                    // The link-box stream has its own encoder and is also sent while a wav file is
                    // a source.
                    if (playerBeingMixed != null && playerBeingMixed.Length != 0 && vManager.getCurrentChannelType() == ChannelType.LINKBOX)
                    {
                        byte[] dataLinkBoxNew = ConvertFloatArrayToByteArray(handleFading(playerBeingMixed));
                        int numActualBytesEncoded;
                        dataToSend = vManager.opusCompressorLinkBox.Encode(dataLinkBoxNew, dataLinkBoxNew.Length, out numActualBytesEncoded);
                        Array.Resize<Byte>(ref dataToSend, numActualBytesEncoded);
                        if (this.RecordingStatus.IsRecordingFromMic || vManager.getShouldSendWhenNotSpeaking() || this.FadeInRecordingSoundFilter.fadingSound || this.FadeOutRecordingSoundFilter.fadingSound || this.RecordingStatus.IsRecordingFromWav)
                        {
                            vManager.sendMessageToLinkBox(dataToSend, selectedCodec);
                        }
                        else
                        {
                            // Reset the active transmitCounter...
                            vManager.setActiveChannel("");
                        }
                    }
                    
                    lastAudioSendTime = DateTime.Now;
                }
                else
                {
                    // Raw PCM for any codec matched by none of the branches above; the faded frame
                    // goes out with the same byte length as it came in.
                    dataToSend = ConvertFloatArrayToByteArray(handleFading(data));
                    ClientWarningManager.get().reportTrace("TX23 RecSnd-PCM");
                    vManager.sendMessage(dataToSend, VoiceConfTypes.SoundFormatterType.PCM_UNCOMPRESSED);
                }
            } 
        }

        /// <summary>
        /// Returns the frame as floats in the 16-bit range after auto-mute detection, fade-out,
        /// fade-in and optional noise reduction; it works on a copy, so data itself is not changed
        /// here.
        /// </summary>
        private float[] handleFading(byte[] data)
        {
            byte[] tempData = new byte[data.Length];
            data.CopyTo(tempData, 0);

            if (this.vManager.useAutoSpeakerMute) // auto mute on record
            {
                this.setAutoMute(tempData);
            }
            //Convert to float[] and do some filtering
            float[] tempFloat = ConvertByteArrayToFloatArray(tempData);

            if (this.FadeOutRecordingSoundFilter.fadingSound)
            {
                // When both fades are active, fade-out is applied first and fade-in works on its
                // result.
                tempFloat = this.FadeOutRecordingSoundFilter.fadeSound(tempFloat, 15, SoundFilter.FadeDirection.Out);
            }

            if (this.FadeInRecordingSoundFilter.fadingSound)
            {
                tempFloat = this.FadeInRecordingSoundFilter.fadeSound(tempFloat, 5, SoundFilter.FadeDirection.In);
            }

            // When IsManikin and useNoiseReduction are set, the preprocessor runs unless both
            // two-way communication and the new echo cancellation are enabled.
            if (ConfigManager.sGet().IsManikin && ConfigManager.useNoiseReduction)
            {
                // Don't use SoundProcessor for two-way
                if (!ConfigManager.twoWayCommunicationEnabled || !ConfigManager.useNewEchoCancellation)
                {
                    this.vManager.soundPreprocessor.Preprocess(tempFloat);
                }
            }

            return tempFloat;
        }

        /// <summary>
        /// Counts zero bytes as a rough silence measure. Fewer than 60 counts as sound and mutes
        /// the speakers if they are not muted yet; more than 100 counts as quiet, and after more
        /// than 30 such frames following sound the speakers are unmuted. Counts from 60 to 100
        /// change nothing.
        /// </summary>
        private void setAutoMute(byte[] recdata)
        {
            int silenceSampleCounter = 0;
            foreach ( byte b in recdata ) {
                if ( b == 0 ) silenceSampleCounter++;
            }

            if ( silenceSampleCounter < 60 ) {
                useAutoMute = true;
                if ( !vManager.isSpeakerMuted() ) {
                    vManager.muteAll();
                    // The quiet count restarts only when this call does the muting; if the
                    // speakers were already muted it keeps its value.
                    silentCounter = 0;
                    vManager.updateGui();
                }
            }
            else {
                if ( useAutoMute && silenceSampleCounter > 100 ) {
                    this.silentCounter++;
                    if ( silentCounter > 30 ) {
                        useAutoMute = false;
                        if ( vManager.isSpeakerMuted() ) {
                            vManager.unMuteAll();
                            vManager.updateGui();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Takes effect with the next BufferCompleted; initializeAudio may overwrite it on a device
        /// change.
        /// </summary>
        public void SetActiveCodec(VoiceConfTypes.SoundFormatterType fType)
        {
            this.mActiveCodec = fType;
        }

        public VoiceConfTypes.SoundFormatterType GetActiveCodec()
        {
            return this.mActiveCodec;
        }
        #region Byte <--> Float conversion

        /// <summary>
        /// Keeps values in the 16-bit range instead of scaling them, and
        /// ConvertFloatArrayToByteArray reverses it without scaling; an odd trailing byte is
        /// dropped.
        /// </summary>
        private float[] ConvertByteArrayToFloatArray(Byte[] byteArray)
        {
            float[] floatArray = new float[byteArray.Length / 2];
            for ( int i = 0; i < floatArray.Length; i += 1 ) {
                floatArray[i] = BitConverter.ToInt16(byteArray, i * 2);
            }
            return floatArray;
        }
        /// <summary>
        /// Writes each sample in the machine's byte order, the same order BitConverter.ToInt16
        /// reads back in ConvertByteArrayToFloatArray.
        /// </summary>
        private byte[] ConvertShortArrayToByteArray(short[] shortArray)
        {
            byte[] byteArray = new byte[shortArray.Length * sizeof(short)];
            for (int i = 0; i < shortArray.Length; i += 1)
            {
                BitConverter.GetBytes(shortArray[i]).CopyTo(byteArray, 2 * i);
            }
            return byteArray;
        }

        /// <summary>
        /// Rounds each value to the nearest whole number before the cast, so 1234.6 becomes 1235;
        /// the values must already lie within the short range.
        /// </summary>
        private byte[] ConvertFloatArrayToByteArray(float[] convertee)
        {
            byte[] byteArray = new byte[convertee.Length * 2];
            for ( int i = 0; i < convertee.Length; i += 1 ) {
                BitConverter.GetBytes((short)Math.Round(convertee[i])).CopyTo(byteArray, 2 * i);
            }
            return byteArray;
        }
        #endregion Byte <--> Float conversion

        #region Playback of wav files	

        /// <summary>
        /// Starts wav playback in the handler; its bytes reach peers only as BufferCompleted mixes
        /// them into frames while wav is a source or file transmit is on.
        /// </summary>
        internal PlayResult PlayFileOnce(string path, int offsetMs, out long soundLength, bool forceNewConversion = false)
        {
            return this.wavHandler.PlayOnce(path, offsetMs, out soundLength, forceNewConversion);
        }

        internal void PauseFile() {
            this.wavHandler.Pause();
        }

        public event PlayFinishedHandler PlayFinished;
        /// <summary>
        /// Re-raises the handler's notice with this instance as sender, and only if someone has
        /// subscribed.
        /// </summary>
        public void OnPlayFinished(object sender)
        {
            if (this.PlayFinished != null)
            {
                this.PlayFinished(this);
            }
        }
        #endregion Playback of wav files

        #region link test
        private WavHandler wavHandler = new WavHandler();

        /// <summary>
        /// Until this is called, player is null and BufferCompleted skips mixing remote audio.
        /// </summary>
        internal void registerPlayer(PlaySnd player)
        {
            this.player = player;
        }

        private PlaySnd player;
        /// <summary>
        /// Open only when recordPlayedAndRecordedSound was set at construction; out_fileOffset
        /// counts the bytes written to it.
        /// </summary>
        private FileStream outFile;
        private int out_fileOffset = 0;
        #endregion

    }
}
