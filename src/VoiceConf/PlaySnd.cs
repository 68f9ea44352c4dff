/*
 * Mixes voice from many remote senders into one 16-bit mono DirectSound looping buffer, and can
 * also feed a second audio-route buffer on another device. Each received packet enters through
 * OnWriteBuffer, where it is either decoded or passed on compressed, and AddData queues it in that
 * sender's SoundBuffer in listOfUsers. doPlay, run by the play thread or by another caller while
 * recording, waits for a chunk-end notification and calls Play, whose PlayChunk sums one frame per
 * sender, clips the sum and writes it at writePos. A separate route thread drains a mic queue and
 * a UDP queue, and PlayChunk fills the UDP queue with route-channel audio. listOfUsers is the lock
 * shared by the mixer, AddData and the statistics readers, and the device setters create the
 * buffers and notifications that the Start methods then play.
 */
using NetDataLib;
using OpusDotNet;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using WaveLib;
using System.Runtime.InteropServices;
using SlimDX.Multimedia;
using SlimDX.DirectSound;
using SlimDX;
using VoiceConfTypes;
using System.Diagnostics;
using Speex;

namespace VoiceConf
{
	/// <summary>
	/// Implements IDisposable and also has a finalizer that calls Dispose. freeAudioResources does
	/// the same teardown as Dispose, but it logs dispose errors and carries on instead of letting
	/// them propagate.
	/// </summary>
	public class PlaySnd : IDisposable
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="PlaySnd"/> class.
		/// </summary>
		public PlaySnd(
			VoiceManager vManager,
			AudioDevice playbackDevice,
            AudioDevice audioRoutePlaybackDevice)
        {
			// initializeAudio runs before SetAudioDevice because the device setter builds its
			// buffer from playbackBufferDescription, and SetAudioDevice then runs initializeAudio
			// once more. No thread is started here. The audio-route device is opened later, by
			// StartPlayingAudioRoute, from the device configuration.
			this.isFinished = false;
            this.listOfUsers = new ArrayList();
            vm = vManager;
            initializeAudio();
            SetAudioDevice(playbackDevice);
            audioRouteIsFinished = false;
		}

		//Play WAV stuff

		public delegate void SamplePlayFinishedHandler(object sender);

		/// <summary>
		/// Occurs when [play finished].
		/// </summary>
		public event SamplePlayFinishedHandler PlayFinished;

		/// <summary>
		/// PCM description handed to the decoders in decompArrayList. initializeAudio fills it with
		/// the same mono 16-bit format that the playback buffer uses.
		/// </summary>
		public WaveFormatEx compressWaveFormat;

		/// <summary>
		/// Number of PLAYBUFFERSIZE chunks in each looping buffer. totalBufferSize is this count
		/// times PLAYBUFFERSIZE, and one notification sits at the end of each chunk.
		/// </summary>
		private const int bufferPositions = 4;
		private Thread playThread;
        private DirectSound playbackDevice;
		public SecondarySoundBuffer playbackBuffer;
        private SoundBufferDescription playbackBufferDescription;
        private NotificationPosition[] positionNotify = new NotificationPosition[bufferPositions + 1];
        private WaveFormat waveFormat;
        private AutoResetEvent notificationEvent;
		/// <summary>
		/// Chunk size in bytes, read again from ConfigManager.BufferSize on every initializeAudio
		/// call. A chunk holds PLAYBUFFERSIZE / 2 samples of 16 bits, so 640 bytes carry 320
		/// samples.
		/// </summary>
		private int PLAYBUFFERSIZE = ConfigManager.BufferSize;
        private int totalBufferSize;
        /// <summary>
        /// Byte offset where the next chunk is written in playbackBuffer. writeDataToPlayBuffer
        /// advances it by one chunk modulo totalBufferSize, and getSpace measures the free room
        /// from here up to the play cursor.
        /// </summary>
        private int writePos;
        /// <summary>
        /// Set by StopPlaying and cleared by StartPlaying. It ends the loop in PThreadProc and
        /// makes Play return without doing anything.
        /// </summary>
        private bool isFinished;
        /// <summary>
        /// Holds one SoundBuffer per remote sender. The list object itself is the lock that
        /// PlayChunk, AddData, RemoveFromList, MixNextBytes and the statistics methods take before
        /// they touch it.
        /// </summary>
        private ArrayList listOfUsers;
        public DeCompress[] decompArrayList;
        public VoiceManager vm;
        private bool micMuted;
        private float[] fBuffer;
        /// <summary>
        /// Counts chunks quieter than 300 since the last auto-mute; setAutoMicMute unmutes the mic
        /// once this count passes 100.
        /// </summary>
        private int silentCounter;
        /// <summary>
        /// Copy of the last mixed chunk. On an underrun PlayChunk replays it reversed, up to
        /// ConfigManager.maxUnderrunReplays times in a row.
        /// </summary>
        private float[] lastAudioBuffer;
        /// <summary>
        /// Number of underrun replays since the last real chunk; it is set back to zero whenever a
        /// mixed chunk is written.
        /// </summary>
        private int nofReplayLastBuffer;
        /// <summary>
        /// True after a replayed or silent chunk, so that the next real chunk is faded in rather
        /// than starting abruptly.
        /// </summary>
        private bool lastBufferWasReplayOrSilent;
        private bool isPlaying;
        private AudioTest audioTest;
        /// <summary>
        /// Optional file player that Play polls before each mix. It is replaced and cleared under
        /// audioPlayerLock because PlayAudioFile, PauseAudioPlayer and StopAudioPlayer can run
        /// while Play is using it.
        /// </summary>
        private AudioPlayer audioPlayer;
        private object audioPlayerLock = new object();
        /// <summary>
        /// Latch that keeps the mixer's RX statistics line to one entry per quiet period. PlayChunk
        /// sets it after five seconds without packets, and OnWriteBuffer clears it when the next
        /// packet arrives.
        /// </summary>
        private bool rxNoFramePacketsReceived;
        private long lastPacketId;
        /// <summary>
        /// Fade and silence state, keyed by channel name followed by sender id and compared without
        /// regard to case. The keys "lastWasReplay" and "underrun" hold the mixer's own filters for
        /// fade-in and for underrun replay.
        /// </summary>
        private ConcurrentDictionary<string, SoundFilter> soundFilters = new ConcurrentDictionary<string, SoundFilter>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// These timestamps let the trace lines report the milliseconds since the previous call of
        /// each stage. lastPacketRecTime also drives the five-second silence check in PlayChunk.
        /// </summary>
        private DateTime lastPlayTime = DateTime.Now;
        private DateTime lastPlayLockTime = DateTime.Now;
        private DateTime lastAddDataTime = DateTime.Now;
        private DateTime lastAddDataLockTime = DateTime.Now;
        private DateTime lastPacketRecTime = DateTime.Now;
        /// <summary>
        /// Rolling capture of played PCM, kept only while ConfigManager.wavRxRecord is on. It is
        /// saved to a wave file once each time wavSaveRxRecToFile is set.
        /// </summary>
        private WavHandler wh = new WavHandler();
        private List<byte> wavBytesList = new List<byte>();

		/// <summary>
		/// Current chunk size in bytes. PlayChunk compares each incoming frame with it to detect a
		/// sender that uses a larger frame.
		/// </summary>
		public int PlaybackBufferSize
		{
			get
			{
				return PLAYBUFFERSIZE;
			}
		}

        /// <summary>
        /// Exposes the description that initializeAudio built last; both playback buffers are
        /// created from it.
        /// </summary>
        public SoundBufferDescription getPlayBufferDescr
        {
            get
            {
                return playbackBufferDescription;
            }
        }

        /// <summary>
        /// Reflects isPlayingAudioRoute, which StartPlayingAudioRoute sets and
        /// StopPlayingAudioRoute clears. SetAudioDevice also refreshes it from whether the route
        /// thread is alive.
        /// </summary>
        public bool IsPlayingAudioRoute
        {
            get
            {
                return isPlayingAudioRoute;
            }
        }

        /// <summary>
        /// Places one notification at the last byte of each chunk, all signalling one shared event,
        /// so the waiting thread wakes each time playback crosses a chunk end. With PLAYBUFFERSIZE
        /// 640 the offsets are 639, 1279, 1919 and 2559. This array replaces the one sized
        /// bufferPositions + 1. The event is kept across device changes, so a thread waiting on it
        /// wakes when the new buffer plays.
        /// </summary>
        public void setNotifications()
        {
            if (notificationEvent == null) notificationEvent = new AutoResetEvent(false);
            positionNotify = new NotificationPosition[bufferPositions];
            for (int i = 0; i < bufferPositions; i++)
            {
                positionNotify[i].Offset = (PLAYBUFFERSIZE * i) + PLAYBUFFERSIZE - 1;
                positionNotify[i].Event = notificationEvent;
            }

            if (playbackBuffer != null)
            {
                playbackBuffer.SetNotificationPositions(positionNotify);
            }
            else
            {
                if (ConfigManager.logExceptionsVerbose)
                    ClientWarningManager.get().reportTrace(String.Format("setNotifications failed, playbackBuffer is null"));
            }
        }

        /// <summary>
        /// Uses the same chunk-end offsets as setNotifications, applied to audioRoutePlaybackBuffer
        /// with its own event, so PThreadProcAudioRoute wakes once for every chunk the route device
        /// plays.
        /// </summary>
        public void setNotificationsAudioRoute()
        {
            if (ConfigManager.logAudioRouting)
                ClientWarningManager.get().reportTrace("setNotificationsAudioRoute");
            // The event is created only once and then reused, so a route thread that is already
            // waiting on it keeps working after the route device is rebuilt.
            if (audioRouteNotificationEvent == null) audioRouteNotificationEvent = new AutoResetEvent(false);
            audioRoutePositionNotify = new NotificationPosition[bufferPositions];
            for (int i = 0; i < bufferPositions; i++)
            {
                audioRoutePositionNotify[i].Offset = (PLAYBUFFERSIZE * i) + PLAYBUFFERSIZE - 1;
                audioRoutePositionNotify[i].Event = audioRouteNotificationEvent;
                if (ConfigManager.logAudioRouting)
                    ClientWarningManager.get().reportTrace(String.Format("setNotificationsAudioRoute Offset: {0}", audioRoutePositionNotify[i].Offset));
            }

            if (audioRoutePlaybackBuffer != null)
            {
                audioRoutePlaybackBuffer.SetNotificationPositions(audioRoutePositionNotify);
            }
            else
            {
                if (ConfigManager.logExceptionsVerbose)
                    ClientWarningManager.get().reportTrace(String.Format("setNotificationsAudioRoute failed, audioRoutePlaybackBuffer is null"));
            }
        }

        /// <summary>
        /// Tears down in a fixed order: stop the play thread and buffer, dispose the buffer before
        /// the device that created it, then do the same for the audio route. Dispose errors are
        /// only logged, and each finally block nulls its field, so a second call skips objects that
        /// are already gone.
        /// </summary>
        public void freeAudioResources()
        {
            if (ConfigManager.logDispose) ClientWarningManager.get().reportTrace("PlaySnd freeAudioResources");
            StopPlaying();
            if (ConfigManager.logDispose) ClientWarningManager.get().reportTrace("PlaySnd freeAudioResources for playbackBuffer");
            if (playbackBuffer != null)
            {
                try
                {
                    playbackBuffer.Dispose();
                }
                catch (Exception exp)
                {
                    if (ConfigManager.logDispose) ClientWarningManager.get().reportTrace("PlaySnd freeAudioResources playbackBuffer.Dispose() " + exp.Message);
                }
                finally
                {
                    playbackBuffer = null;
                }
            }
            if (ConfigManager.logDispose) ClientWarningManager.get().reportTrace("PlaySnd freeAudioResources for playbackDevice");
            if (playbackDevice != null)
            {
                try
                {
                    playbackDevice.Dispose();
                }
                catch (Exception exp)
                {
                    if (ConfigManager.logDispose) ClientWarningManager.get().reportTrace("PlaySnd freeAudioResources playbackDevice.Dispose() " + exp.Message);
                }
                finally
                {
                    playbackDevice = null;
                }
            }
            StopPlayingAudioRoute();
            if (ConfigManager.logDispose) ClientWarningManager.get().reportTrace("PlaySnd freeAudioResources for audioRoutePlaybackBuffer");
            if (audioRoutePlaybackBuffer != null)
            {
                try
                {
                    audioRoutePlaybackBuffer.Dispose();
                }
                catch (Exception exp)
                {
                    if (ConfigManager.logDispose) ClientWarningManager.get().reportTrace("PlaySnd freeAudioResources audioRoutePlaybackBuffer.Dispose() " + exp.Message);
                }
                finally
                {
                    audioRoutePlaybackBuffer = null;
                }
            }
            if (ConfigManager.logDispose) ClientWarningManager.get().reportTrace("PlaySnd freeAudioResources for audioRoutePlaybackDevice");
            if (audioRoutePlaybackDevice != null)
            {
                try
                {
                    audioRoutePlaybackDevice.Dispose();
                }
                catch (Exception exp)
                {
                    if (ConfigManager.logDispose) ClientWarningManager.get().reportTrace("PlaySnd freeAudioResources audioRoutePlaybackDevice.Dispose() " + exp.Message);
                }
                finally
                {
                    audioRoutePlaybackDevice = null;
                }
            }
        }

        /// <summary>
        /// Follows the same order as freeAudioResources but has no catch blocks. A failing Dispose
        /// still nulls its field and then propagates, so the objects after it are not disposed in
        /// that call.
        /// </summary>
        public void Dispose()
        {
            if (ConfigManager.logDispose)
                ClientWarningManager.get().reportTrace("PlaySnd Dispose");
            StopPlaying();
			if (playbackBuffer != null)
			{
				try
				{
					playbackBuffer.Dispose();
				}
				finally
				{
					playbackBuffer = null;
				}
			}
			if (playbackDevice != null)
			{
				try
				{
					playbackDevice.Dispose();
				}
				finally
				{
					playbackDevice = null;
				}
			}
            StopPlayingAudioRoute();
            if (audioRoutePlaybackBuffer != null)
            {
                try
                {
                    audioRoutePlaybackBuffer.Dispose();
                }
                finally
                {
                    audioRoutePlaybackBuffer = null;
                }
            }
            if (audioRoutePlaybackDevice != null)
            {
                try
                {
                    audioRoutePlaybackDevice.Dispose();
                }
                finally
                {
                    audioRoutePlaybackDevice = null;
                }
            }
        
        }

        /// <summary>
        /// Runs Dispose on the finalizer thread, which means StopPlaying may join or abort the play
        /// threads from there.
        /// </summary>
        ~PlaySnd()
        {
            Dispose();
        }

        public bool IsPlaying
        {
            get
            {
                return this.isPlaying;
            }
        }

		/// <summary>
		/// Drives playback until isFinished is set. While recording, the recorder thread calls
		/// doPlay, so this thread only waits.
		/// </summary>
		private void PThreadProc()
		{
			// Each pass handles one notification, so the device paces this loop. The 10 ms sleep
			// keeps the loop from spinning while someone else drives playback.
			do
			{
				if (vm.RecordingStatus.IsRecording) Thread.Sleep(10); else doPlay();
			}
			while (!this.isFinished);
		}

		/// <summary>
		/// Performs one playback step: wait for the next chunk-end notification, then fill the free
		/// space. It returns at once when isPlaying is false. Exceptions from the wait or from Play
		/// are logged and swallowed, so the calling loop keeps running.
		/// </summary>
		public void doPlay()
		{
            if (isPlaying)
            {
                try
                {
                    // notificationEvent is created by setNotifications; until a device has been
                    // set up, this step only sleeps for half a second.
                    if (notificationEvent == null)
                    {
                        Thread.Sleep(500);
                        return;
                    }
                    // The wait has no timeout, so a stopped buffer leaves the caller blocked here
                    // until a buffer plays again.
                    notificationEvent.WaitOne(-1, true);
                    // Counts driver wake-ups. The total appears as plackbackDriverCount in the
                    // mixer's RX statistics line.
                    playStats.plackbackDriverCount++;
                    Play();
                }
                catch (Exception exp)
                {
                    if (ConfigManager.logExceptionsVerbose)
                        ClientWarningManager.get().reportException(exp, "PlaySnd PThreadProc: " + exp.Message);
                }
            }
        }

        /// <summary>
        /// Audio-route counterpart of PThreadProc. It waits on audioRouteNotificationEvent and lets
        /// PlayAudioRoute refill the route buffer until StopPlayingAudioRoute sets
        /// audioRouteIsFinished. Exceptions are logged and the loop continues.
        /// </summary>
        private void PThreadProcAudioRoute()
        {
            if (ConfigManager.logAudioRouting)
                ClientWarningManager.get().reportTrace("PlaySnd PThreadProcAudioRoute: START Thread");
		 
			do
			{
                if (isPlayingAudioRoute)
                {
                    try
                    {
                        audioRouteNotificationEvent.WaitOne(-1, true);
                        PlayAudioRoute();
                    }
                    catch (Exception exp)
                    {
                        if (ConfigManager.logExceptionsVerbose)
                            ClientWarningManager.get().reportTrace("PlaySnd PThreadProcAudioRoute: " + exp.Message); 
                    }
                }
            }
            while (!audioRouteIsFinished);
        }

		/// <summary>
		/// Creates the play thread only when none exists and starts the looping buffer at offset 0.
		/// The flags are set before the thread starts, so PThreadProc sees isFinished false and
		/// doPlay sees isPlaying true on the first pass. If the buffer's Play fails, the error is
		/// logged and the thread is still started.
		/// </summary>
		public void StartPlaying()
		{
            if (playThread == null)
            {
                playThread = new Thread(new ThreadStart(this.PThreadProc));
                playThread.IsBackground = true;
                playThread.Name = "Play";
            }

            try
            {
                playbackBuffer.Play(0, PlayFlags.Looping);
            }
            catch (Exception exp)
            {
                if (ConfigManager.logExceptionsVerbose)
                    ClientWarningManager.get().reportException(exp, "PlaySnd StartPlaying failed: " + exp.Message);
            }
            this.isFinished = false;
			this.isPlaying = true;

            if (playThread != null)
            {
                playThread.Start();
            }
		}

        /// <summary>
        /// Clearing the flags first lets PThreadProc leave its loop. Join then waits up to three
        /// seconds, the buffer is stopped, and a thread still alive after that is aborted and
        /// reported. The field is nulled so that the next StartPlaying builds a new thread.
        /// </summary>
        public void StopPlaying()
        {
            isPlaying = false;
            this.isFinished = true;
            if (playThread != null)
            {
                if (playThread.IsAlive)
                {
                    playThread.Join(3000);
                }
            }
            if (playbackBuffer != null)
            {
                try
                {
                    playbackBuffer.Stop();
                }
                catch (Exception exp)
                {
                    if (ConfigManager.logExceptionsVerbose)
                        ClientWarningManager.get().reportException(exp, "PlaySnd StopPlaying failed: " + exp.Message);
                }
            }
            if (playThread != null)
            {
                if (playThread.IsAlive)
                {
                    ClientWarningManager.get().reportError("PlaySnd.StopPlaying aborted a thread");
                    try
                    {
                        playThread.Abort();
                    }
                    catch (Exception exp)
                    {
                        ClientWarningManager.get().reportException(exp, "PlaySnd.StopPlaying exception: " + exp);
                    }
                }
            }
            playThread = null;
        }

        /// <summary>
        /// Mixes and writes chunks while at least one chunk of space is free and some remote sender
        /// still has frames queued. Each pass takes at most one frame from each sender, scales it
        /// by volume, and adds it to fileBuffer for the local device and, for route channels, to
        /// fBufferARC. A pass that runs to its end writes one chunk, either the mix, a replay or
        /// silence. The method returns true only when a larger frame triggered a buffer-size
        /// change.
        /// </summary>
        private bool PlayChunk(int space)
        {
            // The RX70 and RX71 traces report the gap since the previous call and since the
            // previous lock entry, which together show how long the mixer waited for listOfUsers.
            var playTs = DateTime.Now - lastPlayTime;
            if (ConfigManager.logRxPlayChunk) ClientWarningManager.get().reportTrace("RX70 PlChunk1 " + playTs.TotalMilliseconds.ToString());
            lastPlayTime = DateTime.Now;

            lock (listOfUsers)
            {
                var playLockTs = DateTime.Now - lastPlayLockTime;
                if (ConfigManager.logRxPlayChunk) ClientWarningManager.get().reportTrace("RX71 PlChunk2 " + playLockTs.TotalMilliseconds.ToString());
                lastPlayLockTime = DateTime.Now;

                bool loop;
                bool waitingChunks;
                // Sized at half of PLAYBUFFERSIZE because each float holds one 16-bit sample.
                // resizeBuf grows these buffers when a sender's frame is longer.
                float[] fileBuffer = new float[PLAYBUFFERSIZE / 2];
                float[] tmpBuffer = new float[0];
                bool arcExist;
                bool curIsAR = false;
                var fBufferARC = new float[PLAYBUFFERSIZE / 2];
                do
                {
                    loop = false;
                    arcExist = false;
                    // Both mixes are zeroed on every pass, so a pass with no frames leaves
                    // fileBuffer silent, and the silence branch below writes exactly that.
                    Array.Clear(fileBuffer, 0, fileBuffer.Length);
                    Array.Clear(fBufferARC, 0, fBufferARC.Length);

                    // Get sound from users' buffers
                    for (var i = 0; i < listOfUsers.Count; i++)
                    {
                        var aSoundBuffer = listOfUsers[i] as SoundBuffer;
                        lock (aSoundBuffer.soundBufferLock)
                        {
                            // Frames from the local machine are skipped here and in the
                            // waiting-chunk check below, so the user's own voice is not played
                            // back and does not keep the loop running.
                            var senderId = aSoundBuffer.senderId;
                            if (senderId == vm.localMachineName)
                                continue;

                            // Both factors scale every sample from this sender. For example, 0.5
                            // and 0.8 give 0.4, so a sample of 1000 adds 400 to the mix.
                            var attendeeVol = vm.GetAttendeeVolume(senderId) * vm.GetChannelVolumeFromAttendee(senderId);
                            string channel = "";

                            // Remove from list are buffer is empty and Stop thread function has been called.
                            if (aSoundBuffer.getWaitingChunks() == 0 && aSoundBuffer.removeWhenEmpty)
                            {
                                aSoundBuffer.removeWhenEmpty = false;
                                // RemoveAt shifts the later entries down by one, so i-- makes the
                                // loop visit the entry that has moved into slot i.
                                listOfUsers.RemoveAt(i);
                                i--;
                                continue;
                            }

                            // Do playback processing if there are frames in buffer
                            if (aSoundBuffer.getWaitingChunks() > 0)
                            {
                                float levelMonitor = 0;

                                // Start playout of channel if buffering and queueLengthWrite buffers is full.
                                if (aSoundBuffer.getBuffering() && aSoundBuffer.getWaitingChunks() >= aSoundBuffer.currentPrefetchSize)
                                {
                                    // From this point the sender's frames play. While its
                                    // buffering flag is still set, the sender adds nothing to the
                                    // mix, and the RX73 trace below records why.
                                    aSoundBuffer.setBuffering(false);
                                    if (ConfigManager.logPrefetchStartStop) ClientWarningManager.get().reportTrace("RX72 StopPrefetch  snd " + aSoundBuffer.senderId + " ch " + channel + " jbLen " + aSoundBuffer.getWaitingChunks() + " " + aSoundBuffer.getSeqNosInJBuf());
                                }
                                if (!aSoundBuffer.getBuffering())
                                {
                                    byte[] listener_buffer;
                                    if (aSoundBuffer.getDataFromBuff(out listener_buffer, out channel))
                                    {
                                        // A frame longer than a chunk whose length is a multiple
                                        // of 320 bytes switches the whole client to that size
                                        // through SetBufferSize. The method then returns true at
                                        // once: no chunk is written on this pass and the frame
                                        // just taken is not mixed.
                                        if (listener_buffer.Length > PlaybackBufferSize && listener_buffer.Length % 320 == 0)
                                        {
                                            ClientWarningManager.get().reportTrace(String.Format("Got length '{0}', which differs from buffer size {1}", listener_buffer.Length, this.PlaybackBufferSize));
                                            ClientWarningManager.get().reportTrace("Changing sound quality settings");
                                            VoiceManager.sGet().SetBufferSize(listener_buffer.Length);
                                            return true;
                                        }

                                        // A frame shorter than a chunk fills only the start of
                                        // fileBuffer; the rest keeps whatever other senders added.
                                        tmpBuffer = ConvertByteArrayToFloatArray(listener_buffer);
                                        resizeBuf(ref fileBuffer, tmpBuffer.Length);

                                        // Only channels named with the "AR_" prefix are kept out
                                        // of the local mix. The configured routing channel is both
                                        // heard locally and routed.
                                        bool isAudioRouteChannel = channel.StartsWith("AR_");
                                        if ((vm.getDeviceConfiguration().EnableAudioRoute && vm.getAudioRoutingChannelName().Equals(channel)) | isAudioRouteChannel)
                                        {
                                            arcExist = true;
                                            curIsAR = true;
                                            resizeBuf(ref fBufferARC, tmpBuffer.Length);
                                            if (ConfigManager.logPlayAudioRouting)
                                                ClientWarningManager.get().reportTrace(String.Format("PlayChunk AR ch: {0}, arcExist: {1} curIsAR: {2}", channel, arcExist.ToString(), curIsAR.ToString()));
                                        }
                                        else
                                        {
                                            curIsAR = false;
                                        }
                                        for (int j = 0; j < tmpBuffer.Length; j++)
                                        {
                                            float currentPoint = attendeeVol * tmpBuffer[j];
                                            levelMonitor += currentPoint;
                                            if (!isAudioRouteChannel)
                                            {
                                                // G2 link-box channels are left out of the local mix
                                                // while recording locally. They are kept when
                                                // nothing is recording or when the recording comes
                                                // from remote.
                                                if (!channel.StartsWith(ConfigManager.linkBoxG2ChannelNamePrefix) || !VoiceManager.sGet().RecordingStatus.IsRecording || VoiceManager.sGet().RecordingStatus.IsRecordingFromRemote)
                                                    fileBuffer[j] += currentPoint;
                                            }
                                            if (curIsAR)
                                            {
                                                fBufferARC[j] += currentPoint;
                                            }
                                        }
                                        // levelMonitor is the mean of the signed, scaled samples,
                                        // so a frame holding +1000 and -1000 averages to 0. The
                                        // meter receives the absolute value of that mean for each
                                        // channel.
                                        levelMonitor /= tmpBuffer.Length;
                                        vm.getVolumeMeter().AddValue(channel, Math.Abs(levelMonitor));
                                        loop = true;
                                        aSoundBuffer.playStats.playedFrames++;
                                    }
                                }
                                else
                                {
                                    if ((ConfigManager.logRxGetDataFromBuff && !aSoundBuffer.rxNoFramePacketsReceived) || ConfigManager.logRxPlaySilence) ClientWarningManager.get().reportTrace("RX73 getBuf BUT_PREFETCH_ONGOING snd " + aSoundBuffer.senderId + " ch " + channel + " jbLen " + aSoundBuffer.getWaitingChunks() + " " + aSoundBuffer.getSeqNosInJBuf());
                                }
                            }
                            else
                            {
                                // If dynamic jitter buffer is enabled then i will start a prefetch cycle when we tried to play from a empty buffer.
                                // This will fill up the buffer again and time elapsed in this method should be OK.
                                if (ConfigManager.dynJbPrefetchFromEmptyBuf)
                                {
                                    aSoundBuffer.dynPrefetchHandling(channel);
                                }

                                // Counted only when this sender's jitter buffer is empty, not
                                // while its playout is still waiting for prefetch.
                                aSoundBuffer.playStats.underruns++;
                                if ((ConfigManager.logRxGetDataFromBuff && !aSoundBuffer.rxNoFramePacketsReceived) || ConfigManager.logRxPlaySilence)
                                    ClientWarningManager.get().reportTrace("RX74 getBuf BUF_WAS_EMPTY snd " + aSoundBuffer.senderId + " ch " + channel + " jbLen " + aSoundBuffer.getWaitingChunks() + " " + aSoundBuffer.getSeqNosInJBuf());
                            }

                            // Report event if no data received for a long time
                            var badSignalTimeSpan = DateTime.Now - aSoundBuffer.lastPacketIntoJbTime;
                            // Once set, the latch stops the per-sender statistics from being
                            // logged and zeroed by resetPlaybackCountersForOneSender again on
                            // every later pass after the timeout.
                            if (badSignalTimeSpan.TotalSeconds > ConfigManager.talksproutEndDetectionTime && !aSoundBuffer.rxNoFramePacketsReceived)
                            {
                                aSoundBuffer.rxNoFramePacketsReceived = true;

                                if (ConfigManager.logRxStatistics)
                                    ClientWarningManager.get().reportTrace("##### RX STAT snd " + aSoundBuffer.senderId + " ch " + channel + " packetId " + aSoundBuffer.playStats.packetId + " playedFrames " + aSoundBuffer.playStats.playedFrames + " overruns " + aSoundBuffer.playStats.overruns + " underruns " + aSoundBuffer.playStats.underruns + " fadeSound " + aSoundBuffer.playStats.fadeSound + " silenceFrames " + aSoundBuffer.playStats.silenceFrames + " playLastFrameAgain " + aSoundBuffer.playStats.playLastFrameAgain + " prefetchSize " + aSoundBuffer.playStats.prefetchSize + " jitter " + String.Format("{0:0.000}", aSoundBuffer.playStats.jitter) + " prefetchStarted " + aSoundBuffer.playStats.prefetchStarted + " shrinkJbStarted " + aSoundBuffer.playStats.shrinkJbStarted + " shrinkFrameDeleted " + aSoundBuffer.playStats.shrinkFrameDeleted + " avgFramesPerSec " + String.Format("{0:0.000}", aSoundBuffer.playStats.avgFramesPerSec) + " packetLoss " + aSoundBuffer.playStats.packetLoss + " sequenceError " + aSoundBuffer.playStats.sequenceError + " skippedPackage " + aSoundBuffer.playStats.skippedPackage + " packageRepeated " + aSoundBuffer.playStats.packageRepeated);

                                resetPlaybackCountersForOneSender(aSoundBuffer);
                            }
                        }
                    }

                    if (loop)
                    {
                        // Clipping before ConvertFloatArrayToByteArray keeps each sum inside the
                        // 16-bit range when several loud senders add up; 20000 + 20000 becomes
                        // 32767.
                        clipSound(fileBuffer);
                        clipSound(fBufferARC);

                        // Auto-mute reads the clipped local mix, so remote speech louder than the
                        // threshold mutes the local mic.
                        if (vm.useAutoMicMute)
                            setAutoMicMute(fileBuffer);

                        // After a replayed or silent chunk, the fresh audio is faded in through
                        // the shared "lastWasReplay" filter, for both the local mix and the route
                        // mix.
                        if (lastBufferWasReplayOrSilent)
                        {
                            if (!soundFilters.ContainsKey("lastWasReplay")) soundFilters.TryAdd("lastWasReplay", new SoundFilter("lastWasReplay"));
                            this.soundFilters.TryGetValue("lastWasReplay", out SoundFilter f);
                            if (!f.fadingSound)
                                f.initFadeSound();
                            if (f.fadingSound)
                                fileBuffer = f.fadeSound(fileBuffer, 1, SoundFilter.FadeDirection.In);
                            if (f.fadingSound)
                                fBufferARC = f.fadeSound(fBufferARC, 1, SoundFilter.FadeDirection.In);
                            playStats.fadeSound++;
                        }
                        // lastAudioBuffer only grows. After a longer frame it stays large, and a
                        // later, shorter mix overwrites only its start.
                        if (lastAudioBuffer.Length < fileBuffer.Length)
                            resizeBuf(ref lastAudioBuffer, fileBuffer.Length);
                        fileBuffer.CopyTo(lastAudioBuffer, 0);
                        // fileBuffer must convert to exactly PLAYBUFFERSIZE bytes. A mix that
                        // resizeBuf made larger is counted as a length error by
                        // writeDataToPlayBuffer and is not written.
                        byte[] pcmBuffer = this.ConvertFloatArrayToByteArray(fileBuffer);
                        writeDataToPlayBuffer(pcmBuffer);
                        playStats.playedFrames++;

                        // Reset noise replay counter
                        nofReplayLastBuffer = 0;
                        lastBufferWasReplayOrSilent = false;

                        // Route audio goes into the UDP queue, which PlayAudioRoute then mixes
                        // with the mic queue on the route device.
                        if (vm.getDeviceConfiguration().EnableAudioRoute & arcExist)
                        {
                            if (ConfigManager.logPlayAudioRouting)
                                ClientWarningManager.get().reportTrace("PlayChunk addDataToUDPAudioRouteQueue");
                            addDataToUDPAudioRouteQueue(ConvertFloatArrayToByteArray(fBufferARC));
                        }
                    }
                    else
                    {
                        // No sender had a frame, so this pass counts an underrun and covers the
                        // gap with a replay or with silence.
                        playStats.underruns++;
                        // The post-increment compares the old count. With maxUnderrunReplays set
                        // to 3, the passes with counts 0, 1 and 2 replay, and the fourth empty
                        // pass in a row plays silence.
                        if (nofReplayLastBuffer++ < ConfigManager.maxUnderrunReplays)
                        {
                            if (!soundFilters.ContainsKey("underrun")) soundFilters.TryAdd("underrun", new SoundFilter("underrun"));
                            this.soundFilters.TryGetValue("underrun", out SoundFilter f);
                            // The replay is lastAudioBuffer run through the "underrun" filter's
                            // reverseBuffer and stored back, so each further replay starts from
                            // the previous result.
                            lastAudioBuffer = f.reverseBuffer(lastAudioBuffer);
                            if (ConfigManager.logRxGetDataFromBuff) ClientWarningManager.get().reportTrace("RX76 getBuf REPLAY_LAST");
                            byte[] replayBuffer = ConvertFloatArrayToByteArray(lastAudioBuffer);
                            writeDataToPlayBuffer(replayBuffer);
                            lastBufferWasReplayOrSilent = true;
                            playStats.playLastFrameAgain++;
                        }
                        else
                        {
                            if (ConfigManager.logRxPlaySilence) ClientWarningManager.get().reportTrace("RX77 getBuf PLAY_SILENCE");
                            // fileBuffer was cleared at the start of this pass and nothing was
                            // added to it, so this writes zeros.
                            byte[] silentBuffer = ConvertFloatArrayToByteArray(fileBuffer);
                            writeDataToPlayBuffer(silentBuffer);
                            playStats.silenceFrames++;
                            lastBufferWasReplayOrSilent = true;

                            // Logged once after five seconds without any packet; OnWriteBuffer
                            // clears the latch when the next packet arrives.
                            if ((DateTime.Now - lastPacketRecTime).TotalSeconds > 5 && !rxNoFramePacketsReceived)
                            {
                                rxNoFramePacketsReceived = true;
                                if (ConfigManager.logRxStatistics)
                                    ClientWarningManager.get().reportTrace("##### RX STAT plackbackDriverCount " + playStats.plackbackDriverCount + " playedFrames " + playStats.playedFrames + " underruns " + playStats.underruns + " silenceFrames " + playStats.silenceFrames + " dataReceived " + playStats.dataReceived + " fadeSound " + playStats.fadeSound + " playLastFrameAgain " + playStats.playLastFrameAgain + " unknownId " + playStats.unknownId + " sequenceError " + playStats.sequenceError + " packageRepeated " + playStats.packageRepeated + " writeDataToPlayBuffer_Exception_Counter " + playStats.writeDataToPlayBuffer_Exception_Counter + " writeDataToPlayBuffer_Length_Error " + playStats.writeDataToPlayBuffer_Length_Error);
                            }
                        }
                    }

                    // Check if any buffer is running empty and if next loop shall shall be performed.
                    waitingChunks = false;
                    foreach (SoundBuffer soundBuf in listOfUsers)
                    {
                        lock (soundBuf.soundBufferLock)
                        {
                            if (soundBuf.senderId == vm.localMachineName)
                                continue;

                            if (soundBuf.getWaitingChunks() > 0)
                                waitingChunks = true;
                        }
                    }
                    // Each pass uses up one chunk of space. With 1920 bytes free and 640-byte
                    // chunks, at most three passes run.
                    space -= PLAYBUFFERSIZE;
                }
                while (space >= PLAYBUFFERSIZE & waitingChunks);
                return false;
            }
		}

		/// <summary>
		/// Clamps each sample in place to the range ±32767. A value of -32768 is also clamped to
		/// -32767, so the range is symmetric.
		/// </summary>
		private static void clipSound(float[] fPlayBuffer)
		{
			for (int i = 0; i < fPlayBuffer.Length; i++)
			{
				if (fPlayBuffer[i] > 32767f)
				{
					fPlayBuffer[i] = 32767f;
				}
				else if (fPlayBuffer[i] < -32767f)
				{
					fPlayBuffer[i] = -32767f;
				}
			}
		}

        /// <summary>
        /// Writes one chunk at writePos and moves writePos around the ring; with totalBufferSize
        /// 2560, a writePos of 1920 moves to 2560 and wraps to 0. Data of any length other than
        /// PLAYBUFFERSIZE, or a missing buffer, only counts a length error. A write that throws
        /// only counts an exception and leaves writePos unchanged.
        /// </summary>
        public void writeDataToPlayBuffer(byte[] data)
        {
            if (ConfigManager.wavRxRecord)
            {
                // Dividing the byte count by two bytes per sample and by the sample rate gives the
                // whole seconds recorded. Once the limit is reached, each new chunk first removes
                // the same number of the oldest bytes, which keeps a rolling window.
                if ((wavBytesList.Count / (2 * waveFormat.SamplesPerSecond)) >= ConfigManager.wavSecondsToRec)
                    wavBytesList.RemoveRange(0, data.Length);

                foreach (var b in data)
                {
                    wavBytesList.Add(b);
                }
                
                if(ConfigManager.wavSaveRxRecToFile)
                {
                    // The flag is cleared before saving, so one request produces one file holding
                    // the window collected so far.
                    ConfigManager.wavSaveRxRecToFile = false;
                    wh.SaveWaveFile(waveFormat, wavBytesList.ToArray(), "VCArx.wav");
                }
            }
            if (data.Length == PLAYBUFFERSIZE && playbackBuffer != null)
            {
                try
                {
                    playbackBuffer.Write(data, 0, data.Length, writePos, LockFlags.None);
                    if (ConfigManager.logRxWriteDataToPlayBuffer) ClientWarningManager.get().reportTrace("RX80 Play");
                    if (ConfigManager.logRxWriteDataToPlayBufferWithFrame) ClientWarningManager.get().reportTrace("RF PCM " + BitConverter.ToString(data, 0, 20) + "..." + BitConverter.ToString(data, data.Length - (11), 10));
                    writePos += PLAYBUFFERSIZE;
                    writePos %= totalBufferSize;
                }
                catch (Exception)
                {
                    playStats.writeDataToPlayBuffer_Exception_Counter++;
                }
            }
            else
            {
                playStats.writeDataToPlayBuffer_Length_Error++;
            }
        }

        /// <summary>
        /// Entry point for one received audio packet. With reorderCompressedFrames on, the
        /// compressed payload goes straight to AddData along with its format. Otherwise it is
        /// decoded here to 16-bit PCM, faded in after silence, optionally replaced by the filter's
        /// silent buffer, and then queued. PacketReceieved is raised afterwards, except when the
        /// format has no decoder.
        /// </summary>
        public void OnWriteBuffer(DataPacket aPacket, string channel, bool playSilence)
        {
            if (ConfigManager.reorderCompressedFrames)
            {
                var attendeeId = aPacket.mSenderId;
                var seqNo = aPacket.mContentsData.mSequenceNumber;
                var format = aPacket.mContentsData.mFormatterType;
                var receivedBytes = aPacket.mContentsData.GetBinary();

                TimeSpan tmpTimeSpan = DateTime.Now - this.lastPacketRecTime;
                if (ConfigManager.logRxOnWriteBufFrames) ClientWarningManager.get().reportTrace("RX23 onWBuf " + tmpTimeSpan.TotalMilliseconds.ToString() + " sn " + seqNo + " snd " + attendeeId + " ch " + aPacket.mContentsData.mReceivers[0]);
                if (ConfigManager.logRxWriteDataToPlayBufferWithFrame) ClientWarningManager.get().reportTrace("RF SPEEX " + BitConverter.ToString(receivedBytes, 0, 20) + "..." + BitConverter.ToString(receivedBytes, receivedBytes.Length - (11), 10));
                lastPacketRecTime = DateTime.Now;
                rxNoFramePacketsReceived = false;

                playStats.dataReceived++;

                // Add new sound filter
                if (!soundFilters.ContainsKey(channel + attendeeId)) soundFilters.TryAdd(channel + attendeeId, new SoundFilter(channel + attendeeId));

                // Empty payloads are not queued, but they still count in dataReceived and still
                // raise PacketReceieved.
                if (receivedBytes.Length != 0)
                    AddData(receivedBytes, attendeeId, seqNo, channel, format, playSilence);
            }
            else
            {
            
                var attendeeId = aPacket.mSenderId;
                var seqNo = aPacket.mContentsData.mSequenceNumber;
                var format = aPacket.mContentsData.mFormatterType;
                var receivedBytes = aPacket.mContentsData.GetBinary();

                TimeSpan tmpTimeSpan = DateTime.Now - this.lastPacketRecTime;
                // lastPacketId is recorded only on the decoding path.
                lastPacketId = seqNo;
                if (ConfigManager.logRxOnWriteBufFrames) ClientWarningManager.get().reportTrace("RX23 onWBuf " + tmpTimeSpan.TotalMilliseconds.ToString() + " sn " + seqNo + " snd " + attendeeId + " ch " + aPacket.mContentsData.mReceivers[0]);
                if (ConfigManager.logRxWriteDataToPlayBufferWithFrame) ClientWarningManager.get().reportTrace("RF SPEEX " + BitConverter.ToString(receivedBytes, 0, 20) + "..." + BitConverter.ToString(receivedBytes, receivedBytes.Length - (11), 10));
                lastPacketRecTime = DateTime.Now;
                rxNoFramePacketsReceived = false;

                byte[] data;
                float[] tmpData = new float[1];

                playStats.dataReceived++;

                // Add new sound filter
                if (!soundFilters.ContainsKey(channel + attendeeId)) soundFilters.TryAdd(channel + attendeeId, new SoundFilter(channel + attendeeId));

                // Fetches the filter ensured just above. Its lastBufferWasSilent and fading state
                // carry over between this sender's packets on this channel.
                SoundFilter currentSoundFilter = getSoundFilter(channel, attendeeId);

                if (format == SoundFormatterType.PCM_UNCOMPRESSED)
                {
                    data = receivedBytes;
                }
                else
                {
                    // A decoder in decompArrayList with a matching formaterType takes priority
                    // over the Speex and Opus branches. When i ends equal to the array length, no
                    // decoder matched.
                    int i = 0;
                    for (; i < decompArrayList.Length; i++)
                    {
                        if (decompArrayList[i].formaterType == format)
                            break;
                    }
                    if (i < decompArrayList.Length)
                    {
                        data = decompArrayList[i].DeCompSound(compressWaveFormat, receivedBytes, receivedBytes.Length);
                    }
                    else if (format == SoundFormatterType.SPEEX)
                    {
                        // The Speex and Opus decoders are looked up from the VoiceManager by
                        // sender id. Opus returns its buffer together with the used length, and
                        // the resize below cuts the array down to that length.
                        tmpData = vm.getSpeexDecompressor(attendeeId).DecompressSound(receivedBytes);
                        data = ConvertFloatArrayToByteArray(tmpData);
                    }
                    else if (format == SoundFormatterType.OPUS)
                    {
                        int dataLen;
                        data = vm.getOpusDecompressor(attendeeId).Decode(receivedBytes, receivedBytes.Length, out dataLen);
                        Array.Resize(ref data, dataLen); //remove uneccessary data
                    }
                    else
                    {
                        // An unknown format drops the packet and also skips the PacketReceieved
                        // event below.
                        return;
                    }
                }

                // Reset fading variables when reentering from silence
                if (!playSilence && currentSoundFilter.lastBufferWasSilent)
                    currentSoundFilter.initFadeSound();

                // Filter it
                if (currentSoundFilter.fadingSound)
                {
                    // Speex output is already in tmpData as floats; the default branch converts
                    // the PCM bytes (decoded ones for the other codecs).
                    switch (format)
                    {
                        case SoundFormatterType.SPEEX:
                            break;
                        default:
                            tmpData = ConvertByteArrayToFloatArray(data);
                            break;
                    }
                    // The fade works on floats, and the result is converted back to bytes before
                    // it is queued.
                    tmpData = currentSoundFilter.fadeSound(tmpData, 25, SoundFilter.FadeDirection.In);
                    data = ConvertFloatArrayToByteArray(tmpData);
                    playStats.fadeSound++;
                }

                // Is input actual voice or background noise?         
                if (playSilence)
                {
                    // During a silence period, the decoded bytes are replaced by whatever the
                    // filter returns, and the frame is counted as a silence frame.
                    data = currentSoundFilter.getSilentBuffer(data);
                    playStats.silenceFrames++;
                }

                // Add to play chunk buffer 
                if (data.Length != 0)
                    AddData(data, attendeeId, seqNo, channel, format, playSilence);

                // Stored after queueing, so the next packet can tell that it is leaving silence
                // and restart the fade.
                currentSoundFilter.lastBufferWasSilent = playSilence;
            }
            // Raised, on either path, for every packet that reaches this point, with the channel
            // the packet arrived on.
            if (PacketReceieved != null)
            {
                PacketReceieved(channel);
            }
        }

		public delegate void RemoteAudioPacketReceivedHandler(string channel);

		/// <summary>
		/// Occurs when [packet received].
		/// </summary>
		public event RemoteAudioPacketReceivedHandler PacketReceieved;

        /// <summary>
        /// Creates the filter for this channel and sender on first use. TryAdd lets a concurrent
        /// creation win without an error, and TryGetValue then returns whichever instance is
        /// stored.
        /// </summary>
        public SoundFilter getSoundFilter(string channel, string senderId)
        {
            if(! soundFilters.ContainsKey(channel + senderId))
            {
                soundFilters.TryAdd(channel + senderId, new SoundFilter(channel + senderId));
            }

            SoundFilter ret;

            soundFilters.TryGetValue(channel + senderId, out ret);
            return ret;
        }

        /// <summary>
        /// Routes one frame to its sender's SoundBuffer, found by a linear search on senderId under
        /// the list lock. A sender seen for the first time gets a new SoundBuffer, is counted in
        /// unknownId, and is described in uknownIdWasThis. The RX30 and RX31 traces show the time
        /// spent waiting for the lock.
        /// </summary>
        public void AddData(byte[] data, string id, long packetId, string channel, SoundFormatterType fType, bool playSilence)
        {
            {
                var logTs = DateTime.Now - lastAddDataTime;
                if (ConfigManager.logRxAddDataLock) ClientWarningManager.get().reportTrace("RX30 AddData1 " + logTs.TotalMilliseconds.ToString() + " sn " + packetId);
                lastAddDataTime = DateTime.Now;
            }
            
            lock (listOfUsers)
            {
                {
                    var logTs = DateTime.Now - lastAddDataLockTime;
                    if (ConfigManager.logRxAddDataLock) ClientWarningManager.get().reportTrace("RX31 AddData2 " + logTs.TotalMilliseconds.ToString() + " sn " + packetId);
                    lastAddDataLockTime = DateTime.Now;
                }

                int i;
                for (i = 0; i < listOfUsers.Count; i++)
                {
                    if (((SoundBuffer)listOfUsers[i]).senderId == id)
                        break;
                }
                if (i < listOfUsers.Count)
                {
                    ((SoundBuffer)listOfUsers[i]).addDataToBuff(data, packetId, channel, fType, playSilence);
                }
                else
                {
                    SoundBuffer buffer = new SoundBuffer(this, id);
                    buffer.addDataToBuff(data, packetId, channel, fType, playSilence);
                    listOfUsers.Add(buffer);
                    playStats.unknownId++;
                    playStats.uknownIdWasThis = id + " index: " + i + " channel:" + channel + " users Count:" + listOfUsers.Count;
                }
            }
        }

        /// <summary>
        /// Returns the free bytes between writePos and the play cursor in the ring. With
        /// totalBufferSize 2560, writePos 1920 and play position 640, it returns 2560 - 1920 + 640
        /// = 1280. Equal positions return 0, and a failed read of the cursor leaves playPos at 0.
        /// </summary>
        private int getSpace()
        {
            int playPos = 0;

            try
            {
                playPos = playbackBuffer.CurrentPlayPosition;
			}
            catch (Exception)
            {
            }

            if (playPos < writePos)
            {
                return (totalBufferSize - writePos) + playPos;
            }
            return playPos - writePos;

		}

        /// <summary>
        /// Uses the same ring arithmetic for the route buffer and audioRouteWritePos.
        /// totalBufferSize is shared because both buffers are built from playbackBufferDescription.
        /// </summary>
        private int getSpaceAudioRoute()
        {
            int playPos = 0;

            try
            {
                playPos = audioRoutePlaybackBuffer.CurrentPlayPosition;
            }
            catch (Exception)
            {
            }

            if (playPos < audioRouteWritePos)
            {
                return (totalBufferSize - audioRouteWritePos) + playPos;
            }
            return playPos - audioRouteWritePos;
        }
        
		/// <summary>
		/// Runs only when at least one full chunk is free. audioTest and the file player get their
		/// turn first, then PlayChunk mixes into the space measured at the start. A player that
		/// reports FINISHED raises PlayFinished and is dropped under audioPlayerLock.
		/// </summary>
		public void Play()
		{
            if(!isFinished)
            {
			    int spaceAvailable = getSpace();
                if (spaceAvailable >= PLAYBUFFERSIZE)
                {

				    if (this.audioTest != null)
				    {
					    this.audioTest.addTestData();
				    }

				    lock (audioPlayerLock)
				    {
					    if (this.audioPlayer != null)
					    {
						    AudioPlayerStatus status = this.audioPlayer.addAudioData();

						    if (status == AudioPlayerStatus.FINISHED)
						    {
							    if (PlayFinished != null)
							    {
								    PlayFinished(this);
							    }

							    audioPlayer = null;
						    }
					    }
				    }

				    PlayChunk(spaceAvailable);
                }
            }
		}

        /// <summary>
        /// Fills every free chunk of the route buffer. Each pass dequeues at most one mic frame and
        /// one UDP frame, sums them, checks their lengths, clips the result and writes it. A pass
        /// where both queues are empty counts an underrun and writes silence. If
        /// copyLastAudioRouting is on and a mic frame was taken earlier in this call, that pass
        /// writes the frame once more and ends the call instead.
        /// </summary>
        public void PlayAudioRoute()
        {

            int spaceAvailable = 0;
            if(ConfigManager.logPlayAudioRouting)
                ClientWarningManager.get().reportTrace("PlayAudioRoute");
            if (!audioRouteIsFinished)
            {
                // The cursor is read under the same lock that WriteAudioRoutePlayBuffer holds, so
                // the read does not see audioRouteWritePos halfway through an update.
                lock (audioRoutePlayBufLock)
                {
                    spaceAvailable = getSpaceAudioRoute();
                }
                
                int playedChunks = 0;
                byte[] tmpData = null;
                byte[] dataUDP = null;
                bool audioWaiting, audioUDPWaiting;
                while (spaceAvailable >= PLAYBUFFERSIZE)
                {
                    if (ConfigManager.logPlayAudioRouting)
                        ClientWarningManager.get().reportTrace("PlayAudioRoute: loop through: space=" + spaceAvailable);
                    lock (audioRouteMicQueueLock)
                    {
                        audioWaiting = false;
                        if (audioRouteMicQueue.Count > 0)
                        {
                            if (ConfigManager.logPlayAudioRouting)
                                ClientWarningManager.get().reportTrace("PlayAudioRoute: audioRouteMicQueue.Count: " + audioRouteMicQueue.Count);
                            audioWaiting = true;
                            try
                            {
                                tmpData = audioRouteMicQueue.Dequeue();
                            }
                            catch(Exception exp)
                            {
                                if (ConfigManager.logAudioRouting)
                                    ClientWarningManager.get().reportException(exp, "PlayAudioRoute. Mic Dequeue failed: " + exp.Message);
                                // A failed dequeue ends the whole refill; the remaining space is
                                // filled after the next notification.
                                break;
                            }
                        }
                    }
                    lock (audioRouteUDPQueueLock)
                    {
                        audioUDPWaiting = false;
                        if (audioRouteUDPQueue.Count > 0)
                        {
                            if (ConfigManager.logPlayAudioRouting)
                                ClientWarningManager.get().reportTrace("PlayAudioRoute: audioRouteUDPQueue.Count: " + audioRouteUDPQueue.Count);
                            audioUDPWaiting = true;
                            try
                            {
                                dataUDP = audioRouteUDPQueue.Dequeue();
                            }
                            catch(Exception exp)
                            {
                                if (ConfigManager.logAudioRouting)
                                    ClientWarningManager.get().reportException(exp, "PlayAudioRoute. UDP Dequeue failed: " + exp.Message);
                                break;
                            }
                        }
                    }

                    float[] fileBuffer = new float[PLAYBUFFERSIZE / 2];
                    float[] tmpBuffer = new float[0];

                    if (tmpData != null)
                    {
                        if (ConfigManager.logPlayAudioRouting)
                            ClientWarningManager.get().reportTrace("PlayAudioRoute: audioRouteMicData exist");
                        tmpBuffer = ConvertByteArrayToFloatArray(tmpData);
                        resizeBuf(ref fileBuffer, tmpBuffer.Length);
                        for (int i = 0; i < tmpBuffer.Length; i++)
                        {
                            fileBuffer[i] += tmpBuffer[i];
                        }
                    }

                    if (dataUDP != null)
                    {
                        if (ConfigManager.logPlayAudioRouting)
                            ClientWarningManager.get().reportTrace("PlayAudioRoute: audioRouteUDPData exist");
                        tmpBuffer = ConvertByteArrayToFloatArray(dataUDP);
                        resizeBuf(ref fileBuffer, tmpBuffer.Length);
                        for (int i = 0; i < tmpBuffer.Length; i++)
                        {
                            fileBuffer[i] += tmpBuffer[i];
                        }
                    }

                    {
                        // A frame of the wrong length ends the call without writing anything,
                        // because WriteAudioRoutePlayBuffer advances by one chunk whatever the
                        // length of the data.
                        if (tmpData != null && tmpData.Length != PLAYBUFFERSIZE)
                        {
                            if (ConfigManager.logAudioRouting)
                                ClientWarningManager.get().reportError("PlayAudioRoute invalid audioRouteMicData length: " + tmpData.Length);
                            return;
                        }
                        if (dataUDP != null && dataUDP.Length != PLAYBUFFERSIZE)
                        {
                            if (ConfigManager.logAudioRouting)
                                ClientWarningManager.get().reportError("PlayAudioRoute invalid audioRouteUDPData length: " + dataUDP.Length);
                            return;
                        }
                    }

                    clipSound(fileBuffer);
                    byte[] pcmBuffer = ConvertFloatArrayToByteArray(fileBuffer);

                    // Counts as an underrun only when both queues were empty on this pass.
                    if (!(audioWaiting | audioUDPWaiting))
                    {
                        if (ConfigManager.logPlayAudioRouting)
                            ClientWarningManager.get().reportTrace("PlayAudioRoute: no audioWaiting || audioUDPWaiting");
                        audioRouteUnderruns++;
                        playStats.audioRoutePlayUnderrunsCounter = audioRouteUnderruns;
                        if (ConfigManager.copyLastAudioRouting && tmpData != null)
                        {
                            if (ConfigManager.logPlayAudioRouting)
                                ClientWarningManager.get().reportTrace("PlayAudioRoute: Replay last copied frame");
                            WriteAudioRoutePlayBuffer(ref playedChunks, tmpData, spaceAvailable);
                            return;
                        }
                        else
                        {
                            if (ConfigManager.logPlayAudioRouting)
                                ClientWarningManager.get().reportTrace("PlayAudioRoute: Play Silence");
                            WriteAudioRoutePlayBuffer(ref playedChunks, silenceAudioRouteBuffer, spaceAvailable);
                        }
                    }
                    else
                    {
                        WriteAudioRoutePlayBuffer(ref playedChunks, pcmBuffer, spaceAvailable);
                    }                  
                    spaceAvailable -= PLAYBUFFERSIZE;
                }
            }
        }

        /// <summary>
        /// Writes at audioRouteWritePos and wraps it by one chunk; with totalBufferSize 2560, 1920
        /// becomes 0. playedChunks counts writes within this refill, and audioRoutePlayedFrames
        /// counts writes since the last StopPlayingAudioRoute.
        /// </summary>
        private void WriteAudioRoutePlayBuffer(ref int playedChunks, byte[] audioRouteData, int spaceAvailable)
        {
            lock (audioRoutePlayBufLock)
            {
                audioRoutePlaybackBuffer.Write(audioRouteData, 0, audioRouteData.Length, audioRouteWritePos, LockFlags.None);
                audioRouteWritePos = (audioRouteWritePos + PLAYBUFFERSIZE) % totalBufferSize;
                playedChunks++;
                audioRoutePlayedFrames++;
            }
            if (ConfigManager.logPlayAudioRouting)
                ClientWarningManager.get().reportTrace(string.Format("PlayAudioRoute written: Chunks: {0} WritePos: {1} Space: {2} Mic Queue: {3} UDP Queue: {4} Played: {5}", playedChunks, audioRouteWritePos, spaceAvailable, audioRouteMicQueue.Count, audioRouteUDPQueue.Count, audioRoutePlayedFrames));
        }

        private DirectSound audioRoutePlaybackDevice;
        public SecondarySoundBuffer audioRoutePlaybackBuffer;
        private bool isPlayingAudioRoute;
        private AutoResetEvent audioRouteNotificationEvent;
        private int audioRouteWritePos;
        private bool audioRouteIsFinished;
        private int audioRouteUnderruns;
        private int audioRoutePlayedFrames;
        /// <summary>
        /// PLAYBUFFERSIZE zero bytes. initializeAudio rebuilds this array so that it matches the
        /// current chunk size.
        /// </summary>
        private byte[] silenceAudioRouteBuffer;
        /// <summary>
        /// The mic queue is fed through addDataToAudioRouteMicQueue and the UDP queue by PlayChunk.
        /// Each queue has its own lock because its producer and the route thread use it at the same
        /// time.
        /// </summary>
        private Queue<byte[]> audioRouteMicQueue = new Queue<byte[]>();
        private object audioRouteMicQueueLock = new object();
        private Queue<byte[]> audioRouteUDPQueue = new Queue<byte[]>();
        private object audioRouteUDPQueueLock = new object();
        /// <summary>
        /// Guards audioRoutePlaybackBuffer writes and audioRouteWritePos during the cursor read and
        /// the chunk write.
        /// </summary>
        private object audioRoutePlayBufLock = new object();
        private NotificationPosition[] audioRoutePositionNotify = new NotificationPosition[bufferPositions + 1];
        private Thread audioRoutePlayThread;

        /// <summary>
        /// Drops input once routing has finished. When more than queueLengthAudioRouting frames are
        /// waiting, the oldest is dropped before the new one is added, so the queue holds at most
        /// queueLengthAudioRouting + 1. With a limit of 5, a sixth frame makes six, and a seventh
        /// drops one and stays at six.
        /// </summary>
        public void addDataToAudioRouteMicQueue(byte[] data)
        {
            if (!audioRouteIsFinished)
            {
                try
                {
                    // Use local queue and let another thread handle requests to avoid latencies
                    lock (audioRouteMicQueueLock)
                    {
                        if (audioRouteMicQueue.Count > ConfigManager.queueLengthAudioRouting)
                        {
                            audioRouteMicQueue.Dequeue();
                            if (ConfigManager.logPlayAudioRouting)
                                ClientWarningManager.get().reportTrace("addDataToAudioRouteMicQueue. Deleted 1 frame. New Count:" + audioRouteMicQueue.Count);
                            }
                        audioRouteMicQueue.Enqueue(data);
                    }
                    if (ConfigManager.logPlayAudioRouting)
                        ClientWarningManager.get().reportTrace("addDataToAudioRouteMicQueue Count:" + audioRouteMicQueue.Count);
                }
                catch (Exception exp)
                {
                    ClientWarningManager.get().reportException(exp, "addDataToAudioRouteMicQueue:" + exp.Message);
                }
            }
        }


        /// <summary>
        /// Follows the same bounded, drop-oldest rule as the mic queue and is fed from PlayChunk
        /// with the route mix.
        /// </summary>
        public void addDataToUDPAudioRouteQueue(byte[] data)
        {
            if (!audioRouteIsFinished)
            {
                try
                {
                    // Use local queue and let another thread handle requests to avoid latencies
                    lock (audioRouteUDPQueueLock)
                    {
                        if (audioRouteUDPQueue.Count > ConfigManager.queueLengthAudioRouting)
                        {
                            audioRouteUDPQueue.Dequeue();
                            if (ConfigManager.logPlayAudioRouting)
                                ClientWarningManager.get().reportTrace("addDataToUDPAudioRouteQueue. Deleted 1 frame. New Count:" + audioRouteUDPQueue.Count);
                            }
                        audioRouteUDPQueue.Enqueue(data);
                    }
                    if (ConfigManager.logPlayAudioRouting)
                        ClientWarningManager.get().reportTrace("addDataToUDPAudioRouteQueue Count:" + audioRouteUDPQueue.Count);
                }
                catch (Exception exp)
                {
                    ClientWarningManager.get().reportException(exp, "addDataToUDPAudioRouteQueue:" + exp.Message);
                }
            }
        }

        /// <summary>
        /// Stops routing and returns if routing is disabled in the device configuration. The route
        /// device and buffer are opened only when no route thread exists. Because that thread is
        /// not yet alive, SetAudioRouteDevice neither stops nor restarts it. The thread is started
        /// only if it is not already alive, and a failing Play is reported and leaves the thread
        /// unstarted.
        /// </summary>
        public void StartPlayingAudioRoute()
        {
            if (ConfigManager.logAudioRouting)
                ClientWarningManager.get().reportTrace("PlaySnd StartPlayingAudioRoute");

            if (!vm.getDeviceConfiguration().EnableAudioRoute)
            {
                if (ConfigManager.logAudioRouting)
                    ClientWarningManager.get().reportTrace("PlaySnd StartPlayingAudioRoute AudioRoute disabled. Stop playing.");
                StopPlayingAudioRoute();
                return;
            }
            if (audioRoutePlayThread == null)
            {
                audioRoutePlayThread = new Thread(new ThreadStart(this.PThreadProcAudioRoute));
                audioRoutePlayThread.IsBackground = true;
                audioRoutePlayThread.Name = "AudioRoutePlay";
                // start audio routing device - this is important later when we want to change the device...
                if (vm.getDeviceConfiguration().audioRouteOutputDevice != null)
                {
                    SetAudioRouteDevice(vm.getDeviceConfiguration().audioRouteOutputDevice);
                }
                else
                {
                    ClientWarningManager.get().reportError("PlaySnd StartPlayingAudioRoute: audioRouteOutputDevice could not be set");
                }
            }
            audioRouteIsFinished = false;
            isPlayingAudioRoute = true;
            try
            {
                audioRoutePlaybackBuffer.Play(0, PlayFlags.Looping);
                if (audioRoutePlayThread != null)
                {
                    if (!audioRoutePlayThread.IsAlive)
                        audioRoutePlayThread.Start();
                }
            }
            catch (Exception exp)
            {
                ClientWarningManager.get().reportException(exp, "PlaySnd StartPlayingAudioRoute failed: " + exp.Message);
            }
            
        }

        /// <summary>
        /// Clears both queues first, then follows the same steps as StopPlaying: clear the flags,
        /// join for up to three seconds, stop the buffer unless it is already disposed, abort a
        /// thread that is still alive, and null the field. The route counters restart from zero,
        /// and the underrun statistic is reset.
        /// </summary>
        public void StopPlayingAudioRoute()
        {
            if (ConfigManager.logAudioRouting)
                ClientWarningManager.get().reportTrace("PlaySnd StopPlayingAudioRoute");

            lock (audioRouteMicQueueLock)
            {
                audioRouteMicQueue.Clear();
            }
            lock (audioRouteUDPQueueLock)
            {
                audioRouteUDPQueue.Clear();
            }
            
            isPlayingAudioRoute = false;
            audioRouteIsFinished = true;
            if (audioRoutePlayThread != null)
            {
                if (audioRoutePlayThread.IsAlive)
                {
                    audioRoutePlayThread.Join(3000);
                }
            }

            if (audioRoutePlaybackBuffer != null && !audioRoutePlaybackBuffer.Disposed)
            {
                try
                {
                    audioRoutePlaybackBuffer.Stop();
                }
                catch (Exception exp)
                {
                    ClientWarningManager.get().reportException(exp, "PlaySnd StopPlayingAudioRoute: " + exp.Message);
                }
            }
            if (audioRoutePlayThread != null)
            {
                if (audioRoutePlayThread.IsAlive)
                {
                    ClientWarningManager.get().reportError("PlaySnd.StopPlayingAudioRoute aborted a thread");
                    try
                    {
                        audioRoutePlayThread.Abort();
                    }
                    catch (Exception exp)
                    {
                        ClientWarningManager.get().reportException(exp, "PlaySnd.StopPlayingAudioRoute exception: " + exp);
                    }
                }
            }
            audioRoutePlayThread = null;
            audioRouteUnderruns = 0;
            audioRoutePlayedFrames = 0;
            playStats.audioRoutePlayUnderrunsCounter = audioRouteUnderruns;

        }

        /// <summary>
        /// Switches route output to newDevice. It stops routing if the route thread was alive and
        /// disposes the old buffer before its device. When routing is enabled, it runs
        /// initializeAudio again and builds a new device, buffer, pan and notifications. The
        /// disposed objects stay in their fields until they are replaced, which is why other
        /// methods check Disposed. Errors are logged, and the restart still runs.
        /// </summary>
        public void SetAudioRouteDevice(AudioDevice newDevice)
        {
            if (ConfigManager.logDispose) ClientWarningManager.get().reportTrace("PlaySnd SetAudioRouteDevice: " + newDevice.ToString());

            bool wasAudioRoutePlaying = false;
            if ((audioRoutePlaybackDevice != null) && (audioRoutePlayThread != null))
                wasAudioRoutePlaying = audioRoutePlayThread.IsAlive;
            if (wasAudioRoutePlaying)
                StopPlayingAudioRoute();
            try
            {
                if (audioRoutePlaybackBuffer != null)
                {
                    if (ConfigManager.logDispose) ClientWarningManager.get().reportTrace("PlaySnd SetAudioRouteDevice call: audioRoutePlaybackBuffer.Dispose");
                    audioRoutePlaybackBuffer.Dispose();
                }
                if (audioRoutePlaybackDevice != null)
                {
                    if (ConfigManager.logDispose) ClientWarningManager.get().reportTrace("PlaySnd SetAudioRouteDevice call: audioRoutePlaybackDevice.Dispose");
                    audioRoutePlaybackDevice.Dispose();
                }
                var deviceConf = vm.getDeviceConfiguration();
                // With routing disabled, the old objects are disposed and the method returns
                // without rebuilding anything or restarting.
                if (!deviceConf.EnableAudioRoute)
                    return;
                initializeAudio();      // restart audio - some initialisations needed
                if (ConfigManager.logDispose) ClientWarningManager.get().reportTrace("PlaySnd SetAudioRouteDevice setting audioRoutePlaybackDevice");
                audioRoutePlaybackDevice = new DirectSound(newDevice.Guid());
                // DirectSound ties its cooperative level to a window, and the main form's handle
                // is used here.
                audioRoutePlaybackDevice.SetCooperativeLevel(VoiceManager.VoiceConfForm.Handle, CooperativeLevel.Priority);
                if (ConfigManager.logDispose) ClientWarningManager.get().reportTrace("PlaySnd SetAudioRouteDevice setting audioRoutePlaybackBuffer");
                // Built from playbackBufferDescription, so the route buffer gets the same format,
                // size and flags as the main buffer.
                audioRoutePlaybackBuffer = new SecondarySoundBuffer(audioRoutePlaybackDevice, playbackBufferDescription);
                if (ConfigManager.logDispose) ClientWarningManager.get().reportTrace("PlaySnd SetAudioRouteDevice setting setAudioRoutePan");
                setAudioRoutePan(deviceConf.audioRouteDevicePan.PanString);
                setNotificationsAudioRoute();
            }
            catch (Exception exp)
            {
                if (ConfigManager.logExceptionsVerbose) ClientWarningManager.get().reportException(exp, "PlaySnd SetAudioRouteDevice: " + exp.Message);
            }
            if (wasAudioRoutePlaying) // restart audio
                StartPlayingAudioRoute();
                
        }

        /// <summary>Start playing to a selected or defaulted sound device.</summary>
		public void SetAudioDevice(AudioDevice newDevice)
		{
            if (ConfigManager.logDispose) ClientWarningManager.get().reportTrace("PlaySnd SetAudioDevice: " + newDevice.ToString());

			// Both thread states are read before anything is stopped. The main play thread is
			// stopped here, while the route flag is refreshed from its thread so that routing
			// restarts at the end if it was running.
			bool wasPlaying = false;
			if ((playbackDevice != null) && (playThread != null))
				wasPlaying = playThread.IsAlive;

			if ((audioRoutePlaybackDevice != null) && (audioRoutePlayThread != null))
				isPlayingAudioRoute = audioRoutePlayThread.IsAlive;

			if (wasPlaying)
				StopPlaying();
			try
			{
				if (playbackBuffer != null)
				{
                    if(ConfigManager.logDispose)ClientWarningManager.get().reportTrace("PlaySnd SetAudioDevice call: playbackBuffer.Dispose");
					playbackBuffer.Dispose();
				}
				if (playbackDevice != null)
				{
                    if (ConfigManager.logDispose) ClientWarningManager.get().reportTrace("PlaySnd SetAudioDevice call: playbackDevice.Dispose"); 
                    playbackDevice.Dispose();
				}
				initializeAudio();		// restart audio - some initialisations needed
                if (ConfigManager.logDispose) ClientWarningManager.get().reportTrace("PlaySnd SetAudioDevice setting playbackDevice");
                // A new DirectSound object for the device GUID. The old buffer was disposed above,
                // before its device.
                playbackDevice = new DirectSound(newDevice.Guid());
                playbackDevice.SetCooperativeLevel(VoiceManager.VoiceConfForm.Handle, CooperativeLevel.Priority);
                if (ConfigManager.logDispose) ClientWarningManager.get().reportTrace("PlaySnd SetAudioDevice setting playbackBuffer");
                playbackBuffer = new SecondarySoundBuffer(playbackDevice, playbackBufferDescription);
                if (ConfigManager.logDispose) ClientWarningManager.get().reportTrace("PlaySnd SetAudioDevice setting outputDevicePan");
                setOutputPan(vm.getDeviceConfiguration().outputDevicePan.PanString);
                setNotifications();
            }
			catch (Exception exp)
			{
                if (ConfigManager.logExceptionsVerbose) ClientWarningManager.get().reportException(exp, "PlaySnd SetAudioDevice: " + exp.Message);
			}
			// The restart runs even when building the new device failed and was only logged above.
			if (wasPlaying) // restart audio
				StartPlaying();
			if (isPlayingAudioRoute) // restart audio
				StartPlayingAudioRoute();

		}

		/// <summary>
		/// Applies the configured route pan, cast to int for the DirectSound Pan property. Nothing
		/// happens when the route buffer is missing or disposed, and any error is reported rather
		/// than thrown.
		/// </summary>
		public void setAudioRoutePan(string panString)
		{
            var deviceConf = vm.getDeviceConfiguration();

            //# set the sound balance right/left,
            //# 0.5=50%/50%=center, 0.25=25%left/75%right, ...
            try
            {
                if (audioRoutePlaybackBuffer != null && !audioRoutePlaybackBuffer.Disposed)
                {
                    if (ConfigManager.logAudioRouting) ClientWarningManager.get().reportTrace("setAudioRoutePan: " + deviceConf.audioRouteDevicePan.PanString + " " + ((int)deviceConf.audioRouteDevicePan.DirectSoundPanValue).ToString());
                    audioRoutePlaybackBuffer.Pan = (int)deviceConf.audioRouteDevicePan.DirectSoundPanValue;
                }
            }
            catch (Exception exp)
            {
                ClientWarningManager.get().reportException(exp, "setAudioRoutePan: " + exp.Message);
            }
        }

		/// <summary>
		/// Applies the configured output pan to the main buffer. There is no null or Disposed
		/// check, so a missing buffer is reported through the catch.
		/// </summary>
		public void setOutputPan(string panString)
		{
			var deviceConf = vm.getDeviceConfiguration();

			//# set the sound balance right/left,
			//# 0.5=50%/50%=center, 0.25=25%left/75%right, ...
			try
            {
                if (ConfigManager.logAudioRouting) ClientWarningManager.get().reportTrace("setOutputPan: " + deviceConf.outputDevicePan.PanString + " " + ((int)deviceConf.outputDevicePan.DirectSoundPanValue).ToString());
                playbackBuffer.Pan = (int)deviceConf.outputDevicePan.DirectSoundPanValue;
			}
			catch (Exception exp)
			{
                ClientWarningManager.get().reportException(exp, "setOutputPan: " + exp.Message);
            }
        }

        /// <summary>
        /// Reads each pair of bytes as one 16-bit sample in the machine's byte order; 640 bytes
        /// give 320 floats, and an odd final byte is ignored.
        /// </summary>
        public float[] ConvertByteArrayToFloatArray(byte[] byteArray)
        {
            float[] floatArray = new float[byteArray.Length / 2];
            for (int i = 0; i < floatArray.Length; i++)
            {
                floatArray[i] = BitConverter.ToInt16(byteArray, i * 2);
            }
            return floatArray;
        }

        /// <summary>
        /// Math.Round rounds halves to even, so 2.5 becomes 2 and 3.5 becomes 4 before the cast to
        /// short. In PlayChunk and PlayAudioRoute, clipSound keeps the values inside the short
        /// range first.
        /// </summary>
        public byte[] ConvertFloatArrayToByteArray(float[] convertee)
        {
            byte[] byteArray = new byte[convertee.Length * 2];

            for (int i = 0; i < convertee.Length; i++)
            {
                BitConverter.GetBytes((short)(Math.Round(convertee[i]))).CopyTo(byteArray, (2 * i));
            }

            return byteArray;
        }

        /// <summary>
        /// Widens each 16-bit sample to float without scaling it.
        /// </summary>
        public float[] ConvertShortArrayToFloatArray(short[] convertee)
        {
            float[] floatArray = new float[convertee.Length];
            for (int i = 0; i < convertee.Length; i++)
            {
                floatArray[i] = convertee[i];
            }

            return floatArray;
        }

        /// <summary>
        /// Only grows a buffer, keeping the existing samples and leaving the new tail at zero. A
        /// buffer that is already large enough is left as it is, so this method never shrinks one.
        /// </summary>
        private void resizeBuf(ref float[] buf, int neededSize)
        {
            if (buf.Length < neededSize)
            {
                float[] newBuf = new float[neededSize];
                buf.CopyTo(newBuf, 0);
                buf = newBuf;
            }
        }

        /// <summary>
        /// Rebuilds every size-dependent piece from ConfigManager.BufferSize: the chunk size, the
        /// replay and silence buffers, the mono 16-bit PCM format, and a buffer description of
        /// bufferPositions chunks. It runs before each device setup, so a changed BufferSize takes
        /// effect only when a device is set again.
        /// </summary>
        private void initializeAudio()
        {
            PLAYBUFFERSIZE = ConfigManager.BufferSize;
            lastAudioBuffer = new float[PLAYBUFFERSIZE / 2];
            silenceAudioRouteBuffer = new byte[PLAYBUFFERSIZE];
            this.waveFormat = new WaveFormat();
            this.waveFormat.Channels = 1;
            this.waveFormat.FormatTag = SlimDX.Multimedia.WaveFormatTag.Pcm;
            this.waveFormat.SamplesPerSecond = WaveParameters.SAMPLESEC;
            this.waveFormat.BitsPerSample = 16;
            // BlockAlignment is 1 channel × 2 bytes = 2, and AverageBytesPerSecond is 2 × the
            // sample rate.
            this.waveFormat.BlockAlignment = (short)(this.waveFormat.Channels * (this.waveFormat.BitsPerSample / 8));
            this.waveFormat.AverageBytesPerSecond = this.waveFormat.BlockAlignment * this.waveFormat.SamplesPerSecond;

            this.totalBufferSize = PLAYBUFFERSIZE * bufferPositions;
            this.playbackBufferDescription = new SoundBufferDescription();
            // ControlPositionNotify allows the chunk-end notifications, GlobalFocus keeps the
            // buffer audible while the window lacks focus, and ControlPan allows the pan setters.
            playbackBufferDescription.Flags = BufferFlags.ControlPositionNotify | BufferFlags.GlobalFocus | BufferFlags.ControlPan;
            playbackBufferDescription.SizeInBytes = this.totalBufferSize;
            playbackBufferDescription.Format = this.waveFormat;


            compressWaveFormat.wFormatTag = (int)WaveLib.WaveFormatTag.WAVE_FORMAT_PCM;
            compressWaveFormat.nCHannels = 1;
            compressWaveFormat.nSamplesPerSec = (uint)WaveParameters.SAMPLESEC;
            compressWaveFormat.wBitsPerSample = 16;
            compressWaveFormat.cbSize = 0;
            compressWaveFormat.nBlockAlign = (Int16)(compressWaveFormat.nCHannels * (compressWaveFormat.wBitsPerSample / 8));
            compressWaveFormat.nAvgBytesPerSec = (uint)(compressWaveFormat.nBlockAlign * compressWaveFormat.nSamplesPerSec);

            // These decoders are searched by OnWriteBuffer before its Speex and Opus branches.
            decompArrayList = new DeCompress[2] { new MsAdpcmDeCompress(), new GSMDeCompress() };

            fBuffer = new float[PLAYBUFFERSIZE / 2];
            for (int i = 0; i < (PLAYBUFFERSIZE / 2); i++)
            {
                fBuffer[i] = 0.0f;
            }
            // AudioTest is kept only when its test file is present, and Play skips it when it is
            // null.
            this.audioTest = new AudioTest(this, PLAYBUFFERSIZE);
            if (!this.audioTest.audioTestFilePresent())
            {
                this.audioTest = null;
            }
        }

        /// <summary>
        /// Counters for the whole mixer. Each SoundBuffer keeps its own playStats for per-sender
        /// figures.
        /// </summary>
        public PlayStatisticsInfo playStats = new PlayStatisticsInfo();

        // Methods that change playStats counters
		public void setQueueLengthRead(int length)
		{
			this.playStats.queueLengthRead = length;
		}

		public void setQueueLengthWrite(int length)
		{
			this.playStats.queueLengthWrite = length;
		}

		public void setPacketId(long packetId)
		{
			this.playStats.packetId = packetId;
		}

		public void resetPlaybackDriverCount()
		{
			this.playStats.plackbackDriverCount = 0;
		}

		public void resetDataReceivedCounter()
		{
			this.playStats.dataReceived = 0;
		}

        /// <summary>
        /// Zeroes the mixer counters and every sender's counters under the list lock.
        /// plackbackDriverCount is not reset here; resetPlaybackDriverCount resets it.
        /// </summary>
        public void resetPlaybackCounters()
        {
            playStats.playedFrames = 0;
            playStats.silenceFrames = 0;
            playStats.underruns = 0;
            playStats.writeDataToPlayBuffer_Exception_Counter = 0;
            playStats.writeDataToPlayBuffer_Length_Error = 0;
            playStats.dataReceived = 0;
            playStats.fadeSound = 0;
            playStats.playLastFrameAgain = 0;
            playStats.unknownId = 0;
            playStats.uknownIdWasThis = "";
            playStats.sequenceError = 0;
            playStats.skippedPackage = 0;
            playStats.packageRepeated = 0;

            lock (listOfUsers)
            {
                foreach (SoundBuffer buf in listOfUsers)
                {
                    resetPlaybackCountersForOneSender(buf);
                }
            }
        }
        
        /// <summary>
        /// Called with the list lock held, from resetPlaybackCounters and from PlayChunk after a
        /// sender's statistics have been logged.
        /// </summary>
        private void resetPlaybackCountersForOneSender(SoundBuffer currentBuffer)
        {
            currentBuffer.playStats.playedFrames = 0;
            currentBuffer.playStats.overruns = 0;
            currentBuffer.playStats.underruns = 0;
            currentBuffer.playStats.fadeSound = 0;
            currentBuffer.playStats.playLastFrameAgain = 0;
            currentBuffer.playStats.queueLengthWrite = 0;
            currentBuffer.playStats.queueLengthRead = 0;
            currentBuffer.playStats.avgJbLen = 0;
            currentBuffer.playStats.lastCalcPrefetch = 0;
            currentBuffer.playStats.jitter = 0;
            currentBuffer.playStats.lastJitter = 0;
            currentBuffer.playStats.maxJitterLastInt = 0;
            currentBuffer.playStats.prefetchStarted = 0;
            currentBuffer.playStats.shrinkJbStarted = 0;
            currentBuffer.playStats.shrinkFrameDeleted = 0;
            currentBuffer.playStats.avgFramesPerSec = 0;
            currentBuffer.playStats.newFramesPerSec = 0;
            currentBuffer.playStats.packetLoss = 0;
            currentBuffer.playStats.sequenceError = 0;
            currentBuffer.playStats.skippedPackage = 0;
            currentBuffer.playStats.packageRepeated = 0;
        }

        public PlayStatisticsInfo getPlayStats
        {
            get
            {
                return this.playStats;
            }
        }

		/// <summary>
		/// Applies hysteresis to the mean absolute level of the local mix. A level above the
		/// VoiceManager threshold mutes the mic and restarts the quiet count. While muted, each
		/// chunk below 300 adds one to the count, and the mic is unmuted on the 101st such chunk.
		/// Louder chunks while muted leave the count unchanged, and each change of state refreshes
		/// the GUI.
		/// </summary>
		private void setAutoMicMute(float[] fPlayBuffer)
		{
			float meanLevel = 0.0f;
			for (int i = 0; i < fPlayBuffer.Length; i++)
			{
				meanLevel += Math.Abs(fPlayBuffer[i]);
			}
			meanLevel /= fPlayBuffer.Length;
			if ((!micMuted) && (meanLevel > vm.getMuteMicThresholdLevel()))
			{
				Trace.WriteLine("Muting mic");
				vm.Mic.MuteMic();
				micMuted = true;
				silentCounter = 0;

				vm.updateGui.Invoke();
			}
			else if ((micMuted) && (meanLevel < 300))
			{
				silentCounter++;
				if (silentCounter > 100)
				{
					Trace.WriteLine("Unmuting mic");
					vm.Mic.UnMuteMic();
					micMuted = false;

					vm.updateGui.Invoke();
				}
			}
		}

		/// <summary>
		/// Marks only the first buffer with this sender id. PlayChunk removes that buffer once its
		/// queued frames have played, so the remaining audio still plays out.
		/// </summary>
		public void RemoveFromList(string id)
		{
            lock (listOfUsers)
            {
                for (int i = 0; i < listOfUsers.Count; i++)
                {
                    if (((SoundBuffer)listOfUsers[i]).senderId == id)
                    {
                        ((SoundBuffer)listOfUsers[i]).removeWhenEmpty = true;
                        break;
                    }
                }
            }
		}

		/// <summary>
		/// A new list filled under the list lock, so callers can iterate it while AddData or
		/// PlayChunk change listOfUsers.
		/// </summary>
		public List<PlayStatisticsInfo> getPlayStatList()
		{
			var lst = new List<PlayStatisticsInfo>();
			lock (listOfUsers)
			{
				foreach (SoundBuffer item in this.listOfUsers)
				{
					lst.Add(item.getPlayStats);
				}
			}

			return lst;
		}

        /// <summary>
        /// A copy of the sender ids taken under the list lock, with the same ordering as
        /// listOfUsers.
        /// </summary>
        public List<string> getSenderIdList()
        {
            var lst = new List<string>();
            lock (listOfUsers)
            {
                foreach (SoundBuffer item in this.listOfUsers)
                {
                    lst.Add(item.senderId);
                }
            }

            return lst;
        }

		/// <summary>
		/// Replaces any current file player. The old one is stopped and given one more addAudioData
		/// call before the new AudioPlayer is created with the requested channel and offset.
		/// soundLength comes back from the AudioPlayer constructor.
		/// </summary>
		public void PlayAudioFile(string filename, AudioPlayerChannel channel, int offsetMs, out long soundLength)
		{
			lock (this.audioPlayerLock)
			{
				if (this.audioPlayer != null)
				{
					this.audioPlayer.Stop();
					this.audioPlayer.addAudioData();
				}

				this.audioPlayer = new AudioPlayer(this, channel, filename, offsetMs, out soundLength);
			}
		}

		public void PauseAudioPlayer()
		{
			lock (this.audioPlayerLock)
			{
				if (this.audioPlayer != null)
				{
					this.audioPlayer.Pause();
				}
			}
		}

		public void StopAudioPlayer()
		{
			lock (this.audioPlayerLock)
			{
				if (this.audioPlayer != null)
				{
					this.audioPlayer.Stop();
				}
			}
		}

		/// <summary>
		/// Builds two outgoing mixes from one input frame. dataToLinkBox starts as a copy of
		/// dataToRemoteVCA, then each sender whose FIFO yields a frame on this channel is added
		/// into one of the two: frames from "LinkBoxG2" into dataToRemoteVCA, all others into
		/// dataToLinkBox. The input array is changed in place and returned.
		/// </summary>
		internal byte[] MixNextBytes(byte[] dataToRemoteVCA, string channel, out byte[] dataToLinkBox)
		{
			dataToLinkBox = (byte[])dataToRemoteVCA.Clone();

			lock (listOfUsers)
			{
				byte[] fifoData;
				string fifoChannel;

				for (int i = 0; i < listOfUsers.Count; i++)
				{
					// getDataFromFifoBuff is called for each sender before the channel test, so it
					// runs even for senders on other channels.
					if (((SoundBuffer)listOfUsers[i]).getDataFromFifoBuff(out fifoData, out fifoChannel) &&
						(channel == fifoChannel ))
					{
						var byteVector = (((SoundBuffer)listOfUsers[i]).senderId == "LinkBoxG2") ? dataToRemoteVCA : dataToLinkBox;
						var minLen = Math.Min(fifoData.Length, byteVector.Length);
						// Samples are summed pair by pair over the shorter length and saturated to
						// the short range; 30000 + 10000 gives 32767, and -30000 + -10000 gives
						// -32768.
						for (int j = 0; j < minLen; j += 2)
						{
							BitConverter.GetBytes((short)Math.Max(short.MinValue, Math.Min(short.MaxValue, BitConverter.ToInt16(byteVector, j) + BitConverter.ToInt16(fifoData, j)))).CopyTo(byteVector, j);
						}
					}
				}
			}

			return dataToRemoteVCA;
		}

        /// <summary>
        /// Returns the field itself, not a copy, so later mixing passes change what the caller
        /// holds.
        /// </summary>
        public float[] getLastBuffer()
        {
            return lastAudioBuffer;
		}
	}
}
