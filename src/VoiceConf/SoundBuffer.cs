/*
 * Per-sender jitter buffer: addDataToBuff files incoming voice frames by sequence number in a
 * sorted list, and getDataFromBuff hands them out in order, one frame per call, both while holding
 * soundBufferLock. On the way in, a sliding window of recent sequence numbers with arrival times
 * catches duplicates, counts losses and feeds smoothed jitter and frame-rate figures into
 * playStats. Late and overflowing frames are dropped there, and so are quiet frames while a shrink
 * runs. On the way out, short gaps are bridged with a repeated or zeroed frame, frames may be
 * decoded, faded in or silenced, and an emptied buffer switches to buffering. dynPrefetchHandling,
 * called from either side depending on configuration, moves the target depth currentPrefetchSize
 * and can start a shrink toward it.
 */
using System;
using System.Collections.Generic;

using NetDataLib;

namespace VoiceConf
{
  /// <summary>
  /// One instance per sender id, whose fields carry the buffered frames, the loss and jitter
  /// window, shrink state and prefetch sizing between calls.
  /// </summary>
  class SoundBuffer
  {
    /// <summary>
    /// Held by addDataToBuff and getDataFromBuff around all their work on jBuf and the shared
    /// counters; being public, code outside can lock on the same object.
    /// </summary>
    public object soundBufferLock = new object();
    
    /// <summary>
    /// Keyed by packet sequence number and kept sorted, so index 0 is always the lowest number:
    /// getDataFromBuff plays from there and an overflow in addDataToBuff discards from there.
    /// </summary>
    private SortedList<long, SoundData> jBuf;

    /// <summary>
    /// One received frame with its channel name, the format it must be decoded from and whether it
    /// is to be played as silence.
    /// </summary>
    private class SoundData
    {
      int size;
      byte[] data;
      string Channel;
      VoiceConfTypes.SoundFormatterType fType;
      bool playSilence;

      /// <summary>
      /// Takes its own copy of the bytes, so the caller may reuse its array after adding. A null
      /// array throws here, which addDataToBuff's catch reports.
      /// </summary>
      public SoundData(byte[] _data, string _channel, VoiceConfTypes.SoundFormatterType _fType, bool _playSilence)
      {
        size = _data.Length;
        data = new byte[size];
        _data.CopyTo(data, 0);
        channel = _channel;
        fType = _fType;
        playSilence = _playSilence;
      }

      /// <summary>
      /// Returns the stored array itself, so changes made by the caller reach the buffered frame.
      /// </summary>
      public byte[] getSoundDataFromBuff()
      {
        return data;
      }

      public string channel
      {
        get
        {
          return Channel;
        }

        set
        {
          Channel = value;
        }

      }

      public VoiceConfTypes.SoundFormatterType FType
      {
        get
        {
          return fType;
        }
      }

      public bool PlaySilence
      {
        get
        {
          return playSilence;
        }
      }

    }  //  class SoundData

    /// <summary>
    /// Sequence number of the frame last taken out for playing, or of the first packet after a
    /// detected pause; addDataToBuff rejects anything lower, and concealment in getDataFromBuff
    /// counts the gap from it.
    /// </summary>
    long lastSeqNoFetchFromJBuf = 0;

    public PlayStatisticsInfo getPlayStats { get { return playStats; } }

    /// <summary>
    /// Sequence number to arrival time (since application start) for the most recent packets,
    /// including ones later rejected as too late; bounded by recSeqNosListMaxSize and emptied after
    /// a pause.
    /// </summary>
    SortedList<long, TimeSpan> recSeqNosList;

    /// <summary>
    /// Frames also queued for remote recording on a LINKBOX channel, drained by
    /// getDataFromFifoBuff; 10 is only the starting capacity.
    /// </summary>
    Queue<byte[]> cachedAudioData = new Queue<byte[]>(10);
    /// <summary>
    /// Only the latest channel name is kept, so every dequeued frame reports the channel of the
    /// most recently queued one.
    /// </summary>
    string cachedChannelName;

    /// <summary>
    /// Moved forward when a frame is stored or a pause is detected; a gap above
    /// talksproutEndDetectionTime since then counts as a pause.
    /// </summary>
    public DateTime lastPacketIntoJbTime = DateTime.Now;
    private DateTime getDataFromBufTime = DateTime.Now;
    /// <summary>
    /// getDataFromBuff sets this to true when taking a frame empties the buffer; within this class
    /// only setBuffering can clear it.
    /// </summary>
    private bool isbuffering = false;

    private string m_senderId;
    private PlaySnd buffOwner;

    /// <summary>
    /// Shrink state: when the current shrink started (for the interval in traces), whether a shrink
    /// toward currentPrefetchSize is running, and how many played frames have passed since the last
    /// delete-oldest deletion.
    /// </summary>
    private DateTime shrinkToPrefetchTime = DateTime.Now;
    private bool shrinkToPrefetchOngoing = false;
    private int shrinkToPrefetchDelOldestIntervalCounter = 0;
    /// <summary>
    /// Smallest buffer depth seen in the current prefetch interval; reset to jBufMaxSize in jitter
    /// mode or to the current depth in empty-buffer mode, so any real depth lowers it.
    /// </summary>
    private int minJbSizeLastInterval = ConfigManager.BufferAmount;
    public PlayStatisticsInfo playStats = new PlayStatisticsInfo();
    /// <summary>
    /// Target depth for prefetching and shrinking; dynPrefetchHandling steps it by one without
    /// lowering it below minDynJbPrefetchSize or raising it above maxDynJbPrefetchSize, and each
    /// add pins it to jbPrefetchSize when neither dynamic mode is on.
    /// </summary>
    public int currentPrefetchSize = ConfigManager.jbPrefetchSize;

    /// <summary>
    /// Calls of dynPrefetchHandling since the last interval reset, upward votes still pending, and
    /// whether a loss was seen since the flag was last cleared.
    /// </summary>
    private int dynPrefetchFrameCount = 0;
    private int dynPrefetchUpCount = 0;
    private bool dynPrefetchPacketLoss = false;
    /// <summary>
    /// Sequence number last evicted from recSeqNosList; the next eviction counts as in order only
    /// if it is exactly one more.
    /// </summary>
    private long lastSeqNoRemovedFromRecSeqNosList = 0;

    /// <summary>
    /// Moving average of buffer depth, measured before each insert and weighted by avgJbLenFactor.
    /// </summary>
    private double avgJbLen = 0.0;
    /// <summary>
    /// Cleared on every call to addDataToBuff, even for packets that are then skipped.
    /// </summary>
    public bool rxNoFramePacketsReceived = false;
    public bool removeWhenEmpty = false;

    /// <summary>
    /// jitter is the smoothed absolute jitter in milliseconds; newJitter is the signed deviation of
    /// the last in-order arrival gap from frameInterval, and newAbsJitter its size.
    /// </summary>
    private double jitter = 0.0;
    private double newJitter = 0.0;
    private double newAbsJitter = 0.0;
    /// <summary>
    /// Arrival time of the packet last evicted from recSeqNosList, the reference for the next
    /// jitter sample.
    /// </summary>
    private TimeSpan lastTs = DateTime.Now - VoiceManager.appStartTime;
    /// <summary>
    /// Smoothed and latest received frames per second.
    /// </summary>
    private double avgFramesPerSec = 0.0;
    private double newFramesPerSec = 0.0;

    /// <summary>
    /// Number of concealment frames already produced for the current gap; zero again after any real
    /// frame is taken.
    /// </summary>
    private int lastPacketGap = 0;
    /// <summary>
    /// Copy of the last real frame returned, replayed by repeat concealment; null until the first
    /// one.
    /// </summary>
    private byte[] lastData = null;

    /// <summary>
    /// Creates an empty buffer for one sender, tied to the PlaySnd that supplies sound filters,
    /// decoders and format conversions.
    /// </summary>
    public SoundBuffer(PlaySnd owner, string id)
    {
      m_senderId = id;
      jBuf = new SortedList<long, SoundData>();
      recSeqNosList = new SortedList<long, TimeSpan>();
      buffOwner = owner;
    }

    public int getWaitingChunks()
    {
      return jBuf.Count;
    }

    public string senderId
    {
      get
      {
        return m_senderId;
      }
    }

    public bool getBuffering()
    {
      return isbuffering;
    }

    public void setBuffering(bool buffering)
    {
      isbuffering = buffering;
    }

    /// <summary>
    /// Lists the buffered sequence numbers in ascending order for traces; returns an empty string
    /// unless logJbContent is on.
    /// </summary>
    public string getSeqNosInJBuf()
    {
      string ret = "";
      if (ConfigManager.logJbContent)
      {
        ret = " jBuf:";
        for ( int i = 0; i < jBuf.Count; i++)
        {
          ret = ret + " " + jBuf.Keys[i];
        }
      }
      return ret;
    }

    /// <summary>
    /// Files one received frame under packetId or drops it, with checks in this order: pause reset,
    /// duplicate, loss and jitter bookkeeping, too late, shrink start, silence drop while
    /// shrinking, overflow. Apart from a pause reset, only a stored frame moves
    /// lastPacketIntoJbTime forward; any exception is reported and swallowed.
    /// </summary>
    public void addDataToBuff(byte[] data, long packetId, String channel, VoiceConfTypes.SoundFormatterType fType, bool playSilence)
    {
      try
      {
        lock (soundBufferLock)
        {
          if (!ConfigManager.dynJbPrefetchFromJitter && !ConfigManager.dynJbPrefetchFromEmptyBuf)
          {
            currentPrefetchSize = ConfigManager.jbPrefetchSize;
          }

          // queueLengthWrite is the depth before this frame is handled.
          playStats.packetId = packetId;
          playStats.queueLengthWrite = jBuf.Count;
          rxNoFramePacketsReceived = false;

          // Arrival time relative to application start, the same clock used for recSeqNosList
          // entries and lastTs.
          TimeSpan ts = DateTime.Now - VoiceManager.appStartTime;

          // Taken before any update, so it is the gap since the previous stored frame or pause
          // reset.
          TimeSpan interval = DateTime.Now - lastPacketIntoJbTime;

          // Check for pause and reset all at matching client if a pause was detected
          if (interval.TotalSeconds > ConfigManager.talksproutEndDetectionTime)
          {
            if (ConfigManager.logRxAddDataToBuf)
            {
              NetDataLib.ClientWarningManager.get().reportTrace("RX40 addBuf LONG_TIME_SINCE_LAST_FRAME_CLEAN_UP sn " + packetId + " snd " + senderId + " ch " + channel + " jbLen " + jBuf.Count + " " + getSeqNosInJBuf());
            }
            // After a pause the loss window starts afresh and lastSeqNoFetchFromJBuf jumps to this
            // packet, so the new talkspurt is not rejected as too late even if its numbers are
            // lower than those already played; jBuf keeps its frames.
            recSeqNosList.Clear();
            lastPacketIntoJbTime = DateTime.Now;
            lastSeqNoFetchFromJBuf = packetId;
          }

          // Check for duplicate packages and don't count as lost
          if (recSeqNosList.ContainsKey(packetId))
          {
            if (ConfigManager.logRxAddDataToBuf)
            {
              NetDataLib.ClientWarningManager.get().reportTrace("RX41 addBuf SKIP_DUPL_FR sn " + packetId + " snd " + senderId + " ch " + channel + " jbLen " + jBuf.Count + " " + getSeqNosInJBuf());
            }
            playStats.packageRepeated++;
            return;
          }

          // Keep a list of the last packets before they are added to the jitter buffer to check for loss
          if (recSeqNosList.Count >= ConfigManager.recSeqNosListMaxSize)
          {
            TimeSpan oldestTs = recSeqNosList.Values[0];
            long oldestSeqNo = recSeqNosList.Keys[0];

            // Packet loss per definition is, when a missing packet gets detected after it got added to the recSeqNosList and is removed again
            if (oldestSeqNo != lastSeqNoRemovedFromRecSeqNosList + 1)
            {
              playStats.packetLoss++;
              dynPrefetchPacketLoss = true;
            }
            else
            {
              // Example with frameInterval 20: packet 100 arrived at 1000 ms and 101 at 1025 ms,
              // so newJitter is 5; a 15 ms gap would give -5, with the same absolute value 5.
              newJitter = oldestTs.TotalMilliseconds - lastTs.TotalMilliseconds - ConfigManager.frameInterval;
              playStats.newJitter = newJitter;
              newAbsJitter = Math.Abs(newJitter);

              // Exponential smoothing: with calcJitterFactor 16, jitter 4 and a new sample of 20,
              // it becomes 4 + 16 / 16 = 5.
              jitter += (newAbsJitter - jitter) / (double)ConfigManager.calcJitterFactor;

              playStats.jitter = jitter;
              playStats.lastJitter = newAbsJitter;
              playStats.maxJitterLastInt = (newAbsJitter > playStats.maxJitterLastInt) ? newAbsJitter : playStats.maxJitterLastInt;

              if (ConfigManager.dynJbPrefetchFromJitter)
              {
                // In jitter mode the target is recomputed here, once per in-order eviction, so a
                // loss leaves dynPrefetchPacketLoss set for the next such call.
                dynPrefetchHandling(channel);
              }

              // Frames from the evicted packet to this one, divided by the time between their
              // arrivals. Example: packetId 110 and evicted 100 that arrived 200 ms earlier give
              // 10 * 1000 / 200 = 50; arrival times that do not increase give 0.
              newFramesPerSec = ((ts.TotalMilliseconds > oldestTs.TotalMilliseconds) ? (packetId - oldestSeqNo) * 1000 / (ts.TotalMilliseconds - oldestTs.TotalMilliseconds) : 0);
              avgFramesPerSec += (newFramesPerSec - avgFramesPerSec) / (double)ConfigManager.calcAvgFramesPerSecFactor;
              playStats.newFramesPerSec = newFramesPerSec;
              playStats.avgFramesPerSec = avgFramesPerSec;
            }      
            // Updated on both branches, so the next jitter sample compares with the packet just
            // evicted, even after a gap.
            lastTs = oldestTs;
            lastSeqNoRemovedFromRecSeqNosList = oldestSeqNo;

            recSeqNosList.RemoveAt(0);
          }

          // Added before the too-late check, so late packets still count for duplicate and loss
          // accounting.
          recSeqNosList.Add(packetId, ts);

          // Don't accept too old packets when buffer is filling up (smaller than last one)
          if (packetId < lastSeqNoFetchFromJBuf)
          {
            if (ConfigManager.logRxAddDataToBuf)
            {
              NetDataLib.ClientWarningManager.get().reportTrace("RX42 addBuf SKIP_TOO_LATE_FR sn " + packetId + " snd " + senderId + " ch " + channel + " jbLen " + jBuf.Count + " " + getSeqNosInJBuf());
            }
            playStats.skippedPackage++;
            return;
          }

          // Check if we should start a shrink of jitter buffer to prefetch size
          if (!shrinkToPrefetchOngoing && jBuf.Count >= ConfigManager.shrinkToPrefetchBorder)
          {
            if (ConfigManager.shrinkToPrefetchDelSilence || ConfigManager.shrinkToPrefetchDelOldest)
            {
              shrinkToPrefetchOngoing = true;

              TimeSpan shrinkInterval = DateTime.Now - shrinkToPrefetchTime;
              if (ConfigManager.logRxAddDataToBuf && ConfigManager.shrinkToPrefetchDelOldest == true)
              {
                NetDataLib.ClientWarningManager.get().reportTrace("RX50 addBuf SHRINK_START " + shrinkInterval.TotalMilliseconds + " snd " + m_senderId + " ch " + channel + " prefetchSize " + currentPrefetchSize + " jBufMaxSize " + ConfigManager.jBufMaxSize + " shrinkToPrefetchBorder " + ConfigManager.shrinkToPrefetchBorder + " shrinkDelOldest " + " jbLen " + jBuf.Count + " " + getSeqNosInJBuf());
              }
              else if (ConfigManager.logRxAddDataToBuf && ConfigManager.shrinkToPrefetchDelSilence == true)
              {
                NetDataLib.ClientWarningManager.get().reportTrace("RX50 addBuf SHRINK_START " + shrinkInterval.TotalMilliseconds + " snd " + m_senderId + " ch " + channel + " prefetchSize " + currentPrefetchSize + " jBufMaxSize " + ConfigManager.jBufMaxSize + " shrinkToPrefetchBorder " + ConfigManager.shrinkToPrefetchBorder + " shrinkOnSilence " + " jbLen " + jBuf.Count + " " + getSeqNosInJBuf());
              }
              shrinkToPrefetchTime = DateTime.Now;
              playStats.shrinkJbStarted++;
            }
          }

          // Add to average jb length
          avgJbLen += (jBuf.Count - avgJbLen) / ConfigManager.avgJbLenFactor;
          playStats.avgJbLen = avgJbLen;

          if (ConfigManager.logRxDynPrefetchJitter)
          {
            NetDataLib.ClientWarningManager.get().reportTrace("RX97 DYN_PREFETCH " + ts.TotalMilliseconds + " snd " + senderId + " ch " + channel + " sn " + packetId + " jbLen " + jBuf.Count +
                  " avgJbLen " + avgJbLen.ToString("F3") + " jitter " + newJitter.ToString("F3") + " absJitter " + newAbsJitter.ToString("F3") + " avgJitter " + jitter.ToString("F3") + " prefetchSize " + currentPrefetchSize + " prefetchOngoing " + ((isbuffering == true) ? 1 : 0) + 
                  " shrinkStarted " + ((shrinkToPrefetchOngoing == true) ? 1 : 0) + " packetLoss " + ((dynPrefetchPacketLoss == true) ? 1 : 0) + " frPrSec " + newFramesPerSec.ToString("F3") + " avgFrPrSec " + avgFramesPerSec.ToString("F3"));
          }

          // Shrink only during silence
          if (!ConfigManager.reorderCompressedFrames)
          {
            if (shrinkToPrefetchOngoing && ConfigManager.shrinkToPrefetchDelSilence)
            {
              // While above the target, quiet frames are not stored at all; once the depth is back
              // at the target the shrink ends.
              if (jBuf.Count > currentPrefetchSize)
              {
                int value = 0;

                // Using highest PCM amplitude in frame as calc factor, looks ok, seems to sort out frames for speakers pauses but there are transients also dedicated as silence
                int maxVal = 0;
                // Each sample is built from two bytes, low byte first, and the cast to Int16 makes
                // it signed before Math.Abs. The odd last byte of an odd length is not a sample.
                for (int i = 0; i + 1 < data.Length; i += 2)
                {
                  int curVal = Math.Abs((int)(Int16)((data[i + 1] << 8) | (data[i])));
                  if (curVal > maxVal)
                    maxVal = curVal;
                }

                // Mean of absolute sample values. Example: samples 100 and -300 give mean 200 and
                // maximum 300.
                int meanVal = 0;
                int sumVal = 0;
                for (int i = 0; i + 1 < data.Length; i += 2)
                {
                  int curVal = Math.Abs((int)(Int16)((data[i + 1] << 8) | (data[i])));
                  sumVal += curVal;
                }
                // An empty or one-byte frame makes the divisor zero; the exception goes to the
                // catch below and the frame is not stored.
                meanVal = sumVal / (data.Length / 2);

                if (ConfigManager.calcAvgPcmSampleValue)
                {
                  value = meanVal;
                }
                else
                {
                  value = maxVal;
                }

                if (ConfigManager.logRxAddDataToBuf)
                {
                  NetDataLib.ClientWarningManager.get().reportTrace("RX54 addBuf SHRINK_calcVal " + value + " ( meanVal " + meanVal + " maxVal " + maxVal + " border " + ConfigManager.pcmSilenceLevel + " ) snd " + m_senderId + " ch " + channel);
                }

                // Frames below pcmSilenceLevel are not stored and are counted as shrink deletions.
                if (value < ConfigManager.pcmSilenceLevel)
                {
                  if (ConfigManager.logRxAddDataToBuf)
                  {
                    NetDataLib.ClientWarningManager.get().reportTrace("RX51 addBuf SHRINK_SKIP_SILENCE  sn " + packetId + " snd " + m_senderId + " ch " + channel + " jbLen " + jBuf.Count + " " + getSeqNosInJBuf());
                  }
                  playStats.shrinkFrameDeleted++;
                  return;
                }
              }
              else
              {
                shrinkToPrefetchOngoing = false;

                TimeSpan shrinkInterval = DateTime.Now - shrinkToPrefetchTime;
                if (ConfigManager.logRxAddDataToBuf)
                {
                  NetDataLib.ClientWarningManager.get().reportTrace("RX52 addBuf SHRINK_END " + shrinkInterval.TotalMilliseconds + " snd " + m_senderId + " ch " + channel + " jbLen " + jBuf.Count + " " + getSeqNosInJBuf());
                }
              }
            }
          }

          // Full buffer: the lowest sequence number is evicted before inserting, so the depth
          // stays at jBufMaxSize and an overrun is counted.
          if (jBuf.Count >= ConfigManager.jBufMaxSize)
          {
            long killKey = jBuf.Keys[0];
            jBuf.RemoveAt(0);
            if (ConfigManager.logRxAddDataToBuf)
            {
              NetDataLib.ClientWarningManager.get().reportTrace("RX43 addBuf REMOVE_OLDEST sn " + packetId + " snd " + senderId + " ch " + channel + " removedSn " + killKey + " jbLen " + jBuf.Count + " " + getSeqNosInJBuf());
            }

            playStats.overruns++;
          }

          SoundData sData = new SoundData(data, channel, fType, playSilence);
          jBuf.Add(packetId, sData);

          if (ConfigManager.logRxAddDataToBufOk)
          {
            NetDataLib.ClientWarningManager.get().reportTrace("RX44 addBuf OK " + interval.TotalMilliseconds + " sn " + packetId + " snd " + m_senderId + " ch " + channel + " jbLen " + jBuf.Count + " " + getSeqNosInJBuf());
          }
          lastPacketIntoJbTime = DateTime.Now;
        }
      }
      catch (Exception e)
      {
        NetDataLib.ClientWarningManager.get().reportException(e, "PlaySnd addDataToBuff exception: ");
      }
    }

    /// <summary>
    /// Produces the next frame to play in sequence order. Returns true with data set when a real or
    /// concealment frame is ready; false when the buffer is empty, the format has no decoder, or an
    /// exception occurred. A returned frame is padded to an even length and may be queued for
    /// remote recording.
    /// </summary>
    public bool getDataFromBuff(out byte[] data, out String channel)
    {
      bool ret = false;
      data = null;
      channel = null;

      VoiceConfTypes.SoundFormatterType formaterType = VoiceConfTypes.SoundFormatterType.NONE;
      bool playSilence = false;

      try
      {
        lock (soundBufferLock)
        {
          // queueLengthRead is the depth before anything is taken.
          playStats.queueLengthRead = jBuf.Count;

          // Shrink to target prefetch delete oldest factor paket(s) to speed up getting back into target prefetch size
          // This is mainly for testing, but perhaps can be used/configured for production. Helps debugging to see the skips between "Prefetch" phases
          bool isRepeat = true;
          // Loops only when a frame was discarded for shrinking, so one call still delivers the
          // next frame rather than nothing.
          while (isRepeat)
          {
            isRepeat = false;
            // Runs on every pass, repeats included; channel is still null on the first pass and is
            // only used in traces.
            if (ConfigManager.dynJbPrefetchFromEmptyBuf)
            {
              dynPrefetchHandling(channel);            
            }

            if (jBuf.Count > 0)
            {
              // Get 1st package in queue
              SoundData packetData = jBuf.Values[0];
              long lastRxSn = jBuf.Keys[0];

              channel = packetData.channel;
              byte[] rawData = packetData.getSoundDataFromBuff();

              // Next number expected, counting concealment frames already given for this gap.
              // Example: last played 100, head 103, currentPrefetchSize 4 (limit 100 + 2): two
              // calls conceal 101 and 102, then 103 is played. Had the head been 105, 103 would
              // pass the limit and 105 is played directly.
              long nextTargetSeqNo = lastSeqNoFetchFromJBuf + lastPacketGap + 1;
              if (ConfigManager.compensateLostFrames &&
                  lastRxSn > nextTargetSeqNo &&
                  nextTargetSeqNo <= lastSeqNoFetchFromJBuf + (int)Math.Ceiling(((double)currentPrefetchSize / 2.0)))
              {
                lastPacketGap++;
                // Replays the previous frame for the first compensateByRepeatNos numbers of a gap
                // when one exists, otherwise a zeroed buffer as long as the head frame's stored
                // bytes. The head stays buffered, and concealment frames skip decoding, fading and
                // the lastData update.
                if (nextTargetSeqNo <= lastSeqNoFetchFromJBuf + ConfigManager.compensateByRepeatNos && lastData != null)
                {
                  data = lastData;
                  playStats.playLastFrameAgain++;
                  if (ConfigManager.logRxGetDataFromBuff)
                  {
                    NetDataLib.ClientWarningManager.get().reportTrace("RX63 getBuf LossRepeatLast  sn " + nextTargetSeqNo + " snd " + m_senderId + " ch " + channel + " jbLen " + jBuf.Count + " " + getSeqNosInJBuf());
                  }
                }
                else
                {
                  data = new byte[rawData.Length];
                  playStats.silenceFrames++;
                  if (ConfigManager.logRxGetDataFromBuff)
                  {
                    NetDataLib.ClientWarningManager.get().reportTrace("RX64 getBuf LossSilence  sn " + nextTargetSeqNo + " snd " + m_senderId + " ch " + channel + " jbLen " + jBuf.Count + " " + getSeqNosInJBuf());
                  }
                }
                ret = true;
              }
              else
              {
                // Real frame: the head is removed, the gap counter cleared and its number recorded
                // as last played.
                lastPacketGap = 0;
                jBuf.RemoveAt(0);
                lastSeqNoFetchFromJBuf = lastRxSn;
                formaterType = packetData.FType;
                playSilence = packetData.PlaySilence;

                // When jb is empty, go for buffering (prefetch).
                if (jBuf.Count == 0 && ConfigManager.jbPrefetch == true)
                {
                  setBuffering(true);

                  if (ConfigManager.logPrefetchStartStop)
                  {
                    NetDataLib.ClientWarningManager.get().reportTrace("RX61 StartPrefetch snd " + m_senderId + " ch " + channel + " prefetchSize " + currentPrefetchSize + " jBufMaxSize " + ConfigManager.jBufMaxSize + " jbLen " + jBuf.Count + " " + getSeqNosInJBuf());
                  }

                  playStats.prefetchStarted++;
                }

                // With reordering, non-PCM frames are decoded here before fading, silencing and
                // the second silence test; otherwise the stored bytes are returned as they are.
                if (ConfigManager.reorderCompressedFrames)
                {
                  float[] floatBuf = new float[1];
                  SoundFilter filter = buffOwner.getSoundFilter(channel, senderId);
                  if (formaterType != VoiceConfTypes.SoundFormatterType.PCM_UNCOMPRESSED)
                  {
                    // The first decoder in the owner's list with a matching format wins; SPEEX and
                    // OPUS fall back to per-sender decoders from buffOwner.vm. Any other format
                    // yields no frame even though it was already removed.
                    DeCompress[] decompressorList = buffOwner.decompArrayList;
                    int idx = 0;
                    for (; idx < decompressorList.Length; ++idx)
                    {
                      if (decompressorList[idx].formaterType == formaterType)        
                      {
                        break;
                      }
                    }

                    if (idx < decompressorList.Length)
                    {
                      data = decompressorList[idx].DeCompSound(buffOwner.compressWaveFormat, rawData, rawData.Length);
                      ret = true;
                    }
                    else if (formaterType == VoiceConfTypes.SoundFormatterType.SPEEX)
                    {
                      // floatBuf keeps the decoded samples, which the fade step below reuses for
                      // SPEEX.
                      floatBuf = buffOwner.vm.getSpeexDecompressor(senderId).DecompressSound(rawData);
                      data = buffOwner.ConvertFloatArrayToByteArray(floatBuf);
                      ret = true;
                    }
                    else if (formaterType == VoiceConfTypes.SoundFormatterType.OPUS)
                    {
                      int decodedLength;

                      OpusDotNet.OpusDecoder opusDecoder = buffOwner.vm.getOpusDecompressor(senderId);
                      data = opusDecoder.Decode(rawData, rawData.Length, out decodedLength);
                      // Trims the output to the decodedLength the decoder reported.
                      System.Array.Resize<byte>(ref data, decodedLength);
                      ret = true;
                    }
                    else
                    {
                      ret = false;
                    }
                  }
                  else
                  {
                    data = rawData;
                    ret = true;
                  }

                  // Delete-oldest shrink: while above target, every
                  // shrinkToPrefetchDelOldestInterval-th frame played is thrown away after
                  // decoding and the loop fetches the next. Example: interval 5 plays four frames
                  // and drops the fifth.
                  if (shrinkToPrefetchOngoing && ConfigManager.shrinkToPrefetchDelOldest)
                  {
                    shrinkToPrefetchDelOldestIntervalCounter++;
                    if (shrinkToPrefetchDelOldestIntervalCounter >= ConfigManager.shrinkToPrefetchDelOldestInterval)
                    {
                      shrinkToPrefetchDelOldestIntervalCounter = 0;
                      if (jBuf.Count > currentPrefetchSize)
                      {
                        isRepeat = true;
                        ret = false;
                        playStats.shrinkFrameDeleted++;
                      }
                      else
                      {
                        shrinkToPrefetchOngoing = false;

                        TimeSpan interval = DateTime.Now - shrinkToPrefetchTime;
                        if (ConfigManager.logRxGetDataFromBuff)
                        {
                          NetDataLib.ClientWarningManager.get().reportTrace("RX52 getBuf SHRINK_END " + interval.TotalMilliseconds + " snd " + m_senderId + " ch " + channel + " jbLen " + jBuf.Count + " " + getSeqNosInJBuf());
                        }
                      }
                    }
                  }
                  else if (shrinkToPrefetchOngoing && ConfigManager.shrinkToPrefetchDelSilence)
                  {
                    if (jBuf.Count > currentPrefetchSize)
                    {
                      // Delete or skip frame only when this frame contains "silence" data
                      int value = 0;

                      // Using highest PCM amplitude in frame as calc factor, seems to sort out frames for speakers pauses but Silence can also be "transient" for that logic
                      int maxVal = 0;
                      for (int i = 0; i + 1 < data.Length; i += 2)
                      {
                        int curVal = Math.Abs((int)(Int16)((data[i + 1] << 8) | (data[i])));
                        if (curVal > maxVal)
                          maxVal = curVal;
                      }

                      int meanVal = 0;
                      int sumVal = 0;
                      for (int i = 0; i + 1 < data.Length; i += 2)
                      {
                        int curVal = Math.Abs((int)(Int16)((data[i + 1] << 8) | (data[i])));
                        sumVal += curVal;
                      }
                      meanVal = sumVal / (data.Length / 2);

                      if (ConfigManager.calcAvgPcmSampleValue)
                      {
                        value = meanVal;
                      }
                      else
                      {
                        value = maxVal;
                      }

                      if (ConfigManager.logRxAddDataToBuf)
                      {
                        NetDataLib.ClientWarningManager.get().reportTrace("RX54 getBuf SHRINK_calcVal " + value + " ( meanVal " + meanVal + " maxVal " + maxVal + " border " + ConfigManager.pcmSilenceLevel + " ) snd " + m_senderId + " ch " + channel);
                      }

                      if (value < ConfigManager.pcmSilenceLevel)
                      {
                        isRepeat = true;
                        ret = false;

                        if (ConfigManager.logRxAddDataToBuf)
                        {
                          NetDataLib.ClientWarningManager.get().reportTrace("RX51 getBuf SHRINK_SKIP_SILENCE  sn " + lastRxSn + " snd " + m_senderId + " ch " + channel + " jbLen " + jBuf.Count + " " + getSeqNosInJBuf());
                        }
                        playStats.shrinkFrameDeleted++;
                      }
                    }
                    else
                    {
                      shrinkToPrefetchOngoing = false;

                      TimeSpan interval = DateTime.Now - shrinkToPrefetchTime;
                      if (ConfigManager.logRxGetDataFromBuff)
                      {
                        NetDataLib.ClientWarningManager.get().reportTrace("RX52 getBuf SHRINK_END " + interval.TotalMilliseconds + " snd " + m_senderId + " ch " + channel + " jbLen " + jBuf.Count + " " + getSeqNosInJBuf());
                      }
                    }
                  }

                  if (ret == true)
                  {
                    // A non-silent frame right after a silent one starts a fade-in; fadingSound
                    // then decides whether this frame is faded.
                    if (playSilence == false && filter.lastBufferWasSilent == true)
                    {
                      filter.initFadeSound();
                    }

                    if (filter.fadingSound == true)
                    {
                      // The SPEEX path already holds its decoded samples in floatBuf; every other
                      // format is converted from the decoded data.
                      switch (formaterType)
                      {
                        case VoiceConfTypes.SoundFormatterType.SPEEX:
                        {
                          break;
                        }
                        default:
                        {
                          floatBuf = buffOwner.ConvertByteArrayToFloatArray(data);
                          break;
                        }
                      }
                      // The float samples are faded in and converted back to bytes, replacing the
                      // decoded data.
                      floatBuf = filter.fadeSound(floatBuf, 25, SoundFilter.FadeDirection.In);
                      data = buffOwner.ConvertFloatArrayToByteArray(floatBuf);
                      playStats.fadeSound++;
                    }

                    // A frame flagged playSilence is replaced with the filter's silent buffer,
                    // after any fade.
                    if (playSilence)
                    {
                      data = filter.getSilentBuffer(data);
                      playStats.silenceFrames++;
                    }

                    if (data.Length != 0)
                    {
                      ret = true;
                    }

                    // Remembered so the next call can detect the end of silence.
                    filter.lastBufferWasSilent = playSilence;
                  }
                }
                else
                {
                  NetDataLib.ClientWarningManager.get().reportTrace("RX93 getBuf JB after decoder sn " + lastRxSn + " snd " + m_senderId + " ch " + channel + " jbLen " + jBuf.Count + " " + getSeqNosInJBuf());
                  // Returns the stored array itself, not a copy.
                  data = packetData.getSoundDataFromBuff();
                  ret = true;
                }

                if (ret == true)
                {
                  TimeSpan ts = DateTime.Now - VoiceManager.appStartTime;
                  TimeSpan interval = DateTime.Now - getDataFromBufTime;
                  if (ConfigManager.logRxGetDataFromBuff)
                  {
                    NetDataLib.ClientWarningManager.get().reportTrace("RX60 getBuf OK " + interval.TotalMilliseconds + " sn " + lastRxSn + " ts " + ts.TotalMilliseconds + " snd " + m_senderId + " ch " + channel + " jbLen " + jBuf.Count + " " + getSeqNosInJBuf());
                  }
                  getDataFromBufTime = DateTime.Now;
                  // A copy, so later changes by the caller to the returned array do not alter what
                  // repeat concealment replays.
                  lastData = (byte[])data.Clone();
                }
              }
            }
            else
            {
              if (ConfigManager.logRxGetDataFromBuff)
              {
                NetDataLib.ClientWarningManager.get().reportTrace("RX62 getBuf BUF_WAS_EMPTY snd " + m_senderId + " ch " + channel + " jbLen " + jBuf.Count + " " + getSeqNosInJBuf());
              }
              ret = false;              
            }
          }
        }

        // Applies to concealment frames too, after the lock is released.
        if (ret == true)
        {
          // Padding to 16 Bit samples on odd length
          if ((data.Length % 2) == 1)
          {
            byte[] tmp = new byte[data.Length + 1];
            data.CopyTo(tmp, 0);
            // Example: five bytes become six, and bytes 4 and 5 are set to bytes 2 and 3, so the
            // last full sample is doubled and the odd byte is overwritten.
            tmp[tmp.Length - 2] = tmp[tmp.Length - 4];
            tmp[tmp.Length - 1] = tmp[tmp.Length - 3];
            data = tmp;
          }

          // The same array handed to the caller is queued, and the channel name is kept for
          // getDataFromFifoBuff.
          if (buffOwner.vm.RecordingStatus.IsRecordingFromRemote && buffOwner.vm.getCurrentChannelType() == ChannelType.LINKBOX)
          {
            cachedChannelName = channel;
            this.cachedAudioData.Enqueue(data);
          }
        }
      }
      catch (Exception e)
      {
        NetDataLib.ClientWarningManager.get().reportException(e, "PlaySnd getDataFromBuff exception: ");
        ret = false;
      }

      return ret;
    }

    /// <summary>
    /// Hands out queued recording frames in arrival order; on an empty queue returns false with an
    /// empty array and an empty channel name.
    /// </summary>
    public bool getDataFromFifoBuff(out byte[] data, out String channel)
    {
      if (cachedAudioData.Count > 0)
      {
        data = cachedAudioData.Dequeue();
        channel = cachedChannelName;
      }
      else
      {
        data = new byte[0];
        channel = "";
        return false;
      }

      return true;
    }

    /// <summary>
    /// Moves currentPrefetchSize by at most one step per call. Jitter mode takes priority when both
    /// modes are on; addDataToBuff feeds it per in-order eviction, and getDataFromBuff feeds it too
    /// when empty-buffer mode is also set. Empty-buffer mode is fed by getDataFromBuff on every
    /// pass. Both raise only after more than dynPrefetchUpNos upward votes and lower only after
    /// more than dynPrefetchDownInt calls with no pending votes.
    /// </summary>
    public void dynPrefetchHandling(String channel)
    {
      // Dynamically lower and increase the jb prefetch amount
      if (ConfigManager.dynJbPrefetchFromJitter)
      {
        int dynPrefetch;
        // Chooses between the latest absolute jitter sample and the smoothed jitter as the basis
        // of the target.
        if (ConfigManager.dynJbPrefetchFromJitterUseLast)
        {
          dynPrefetch = (ConfigManager.minDynJbPrefetchSize +
                            (int)(Math.Ceiling(newAbsJitter / ConfigManager.frameInterval)));
        }
        else
        {
          // Target is minDynJbPrefetchSize plus the jitter in frames, rounded up. Example: minimum
          // 2, jitter 45 ms, frameInterval 20 give 2 + ceil(2.25) = 5.
          dynPrefetch = (ConfigManager.minDynJbPrefetchSize +
                            (int)(Math.Ceiling(jitter / ConfigManager.frameInterval)));
        }

        playStats.lastCalcPrefetch = dynPrefetch;

        dynPrefetchFrameCount++;
        // Lowest depth since the interval was reset.
        if (jBuf.Count < minJbSizeLastInterval)
        {
          minJbSizeLastInterval = jBuf.Count;
        }

        playStats.minJbLenLastInt = minJbSizeLastInterval;
        playStats.maxJbLenLastInt = (jBuf.Count > playStats.maxJbLenLastInt) ? jBuf.Count : playStats.maxJbLenLastInt;

        // Check if we should start a shrink of jitter buffer to prefetch size due to overall min jb buffer of last interval is greater than prefetch size
        if (!shrinkToPrefetchOngoing && ConfigManager.shrinkDynPrefetch && dynPrefetchFrameCount > ConfigManager.dynPrefetchDownInt && minJbSizeLastInterval > currentPrefetchSize)
        {
            if (ConfigManager.shrinkToPrefetchDelSilence || ConfigManager.shrinkToPrefetchDelOldest)
            {
              shrinkToPrefetchOngoing = true;

              TimeSpan interval = DateTime.Now - shrinkToPrefetchTime;
              if (ConfigManager.logRxAddDataToBuf && ConfigManager.shrinkToPrefetchDelOldest == true)
              {
                NetDataLib.ClientWarningManager.get().reportTrace("RX55 SHRINK_START shrinkDynPrefetch " + interval.TotalMilliseconds + " prefetchSize " + currentPrefetchSize + " avgJbLen " + avgJbLen + " jBufMaxSize " + ConfigManager.jBufMaxSize + " shrinkToPrefetchBorder " + ConfigManager.shrinkToPrefetchBorder + " shrinkDelOldest " + " snd " + m_senderId + " ch " + channel + " jbLen " + jBuf.Count + " " + getSeqNosInJBuf());
              }
              else if (ConfigManager.logRxAddDataToBuf && ConfigManager.shrinkToPrefetchDelSilence == true)
              {
                NetDataLib.ClientWarningManager.get().reportTrace("RX55 SHRINK_START shrinkDynPrefetch " + interval.TotalMilliseconds + " prefetchSize " + currentPrefetchSize + " avgJbLen " + avgJbLen + " jBufMaxSize " + ConfigManager.jBufMaxSize + " shrinkToPrefetchBorder " + ConfigManager.shrinkToPrefetchBorder + " shrinkOnSilence " + " snd " + m_senderId + " ch " + channel + " jbLen " + jBuf.Count + " " + getSeqNosInJBuf());
              }
              shrinkToPrefetchTime = DateTime.Now;
              playStats.shrinkJbStarted++;
            }
        }

        // Every dynPrefetchUpInt calls one pending vote lapses, so votes must arrive faster than
        // that to add up.
        if (dynPrefetchFrameCount % ConfigManager.dynPrefetchUpInt == 0)
        {
          if (dynPrefetchUpCount > 0)
          {
            dynPrefetchUpCount--;
          }
        }        

        // UP: raise prefetch when the calculated value is higher and no packet loss occurred
        if (dynPrefetch > currentPrefetchSize && !dynPrefetchPacketLoss)
        {
          dynPrefetchUpCount++;
          if (dynPrefetchUpCount > ConfigManager.dynPrefetchUpNos)
          {
            dynPrefetchUpCount = 0;
            dynPrefetchFrameCount = 0;
            minJbSizeLastInterval = ConfigManager.jBufMaxSize;
            playStats.maxJitterLastInt = 0;
            playStats.maxJbLenLastInt = 0;

            if (currentPrefetchSize < ConfigManager.maxDynJbPrefetchSize)
            {
              currentPrefetchSize++;
              if (ConfigManager.logRxAddDataToBuf)
              {
                NetDataLib.ClientWarningManager.get().reportTrace("RX95 DYN_PREFETCH UP prefetchSize " + currentPrefetchSize + " snd " + m_senderId + " ch " + channel + " jbLen " + jBuf.Count);
              }
            }
          }
        }



        // DOWN: when we have no jitter at a level to allow it, or we have can shorten prefetch, because jitter is not using it. Setting the value down also allows the other peers to switch down with it.
        if (dynPrefetchFrameCount > ConfigManager.dynPrefetchDownInt)
        {
          // After the interval, lower by one when the rounded average depth is under the target or
          // the depth never fell to minDynJbPrefetchSize, and only with no pending votes; the
          // interval statistics restart either way.
          if ((int)Math.Ceiling(avgJbLen) < currentPrefetchSize || minJbSizeLastInterval > ConfigManager.minDynJbPrefetchSize)
          {
            if (currentPrefetchSize > ConfigManager.minDynJbPrefetchSize && dynPrefetchUpCount == 0)
            {
              currentPrefetchSize--;
              if (ConfigManager.logRxAddDataToBuf)
              {
                NetDataLib.ClientWarningManager.get().reportTrace("RX96 DYN_PREFETCH DOWN prefetchSize " + currentPrefetchSize + " jbLen " + jBuf.Count + " snd " + m_senderId + " ch " + channel);
              }
            }
          }
          dynPrefetchFrameCount = 0;
          minJbSizeLastInterval = ConfigManager.jBufMaxSize;
          playStats.maxJitterLastInt = 0;
          playStats.maxJbLenLastInt = 0;
        }

        playStats.prefetchSize = currentPrefetchSize;

        // Used and reset at the particular dynamic jitter buffer algorithm
        dynPrefetchPacketLoss = false;
      }
      else if (ConfigManager.dynJbPrefetchFromEmptyBuf)
      {
        dynPrefetchFrameCount++;
        if (jBuf.Count < minJbSizeLastInterval)
        {
          minJbSizeLastInterval = jBuf.Count;
        }

        // Non-empty pass: every dynPrefetchUpInt calls one vote lapses and the loss flag clears.
        // After more than dynPrefetchDownInt calls with no pending votes and no empty pass since
        // the last reset (minimum depth above zero), the size drops by one.
        if (jBuf.Count > 0)
        {
          // Use contionouse dyn prefetch buffering to set up prefetch setting again
          if (dynPrefetchFrameCount % ConfigManager.dynPrefetchUpInt == 0)
          {
            dynPrefetchUpCount = (dynPrefetchUpCount > 0) ? (dynPrefetchUpCount - 1) : 0;
            dynPrefetchPacketLoss = false;
          }

          // Limit
          if (dynPrefetchFrameCount > ConfigManager.dynPrefetchDownInt)
          {
            if (dynPrefetchUpCount == 0 && minJbSizeLastInterval > 0)
            {
              if (currentPrefetchSize > ConfigManager.minDynJbPrefetchSize)
              {
                currentPrefetchSize--;
                if (ConfigManager.logRxAddDataToBuf)
                {
                  NetDataLib.ClientWarningManager.get().reportTrace("RX96 DYN_PREFETCH DOWN prefetchSize " + currentPrefetchSize + " snd " + m_senderId + " ch " + channel + " jbLen " + jBuf.Count);
                }
              }
              playStats.prefetchSize = currentPrefetchSize;
            }

            dynPrefetchFrameCount = 0;
            minJbSizeLastInterval = jBuf.Count;
          }
        }
        else
        {
          dynPrefetchFrameCount++;
          if (jBuf.Count < minJbSizeLastInterval)
          {
            minJbSizeLastInterval = jBuf.Count;
          }

          if (!dynPrefetchPacketLoss)
          {
            dynPrefetchUpCount++;
            if (dynPrefetchUpCount > ConfigManager.dynPrefetchUpNos)
            {
              dynPrefetchUpCount = 0;
              dynPrefetchFrameCount = 0;
              minJbSizeLastInterval = jBuf.Count;
              if (currentPrefetchSize < ConfigManager.maxDynJbPrefetchSize)
              {
                currentPrefetchSize++;
                if (ConfigManager.logRxAddDataToBuf)
                {
                  NetDataLib.ClientWarningManager.get().reportTrace("RX95 DYN_PREFETCH UP prefetchSize " + currentPrefetchSize + " snd " + m_senderId + " ch " + channel + " jbLen " + jBuf.Count);
                }
              }
              playStats.prefetchSize = currentPrefetchSize;
            }     
          }
        }
      }
    }
  }
}
