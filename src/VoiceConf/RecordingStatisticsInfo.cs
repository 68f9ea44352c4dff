using System;

namespace VoiceConf
{
    /// <summary>
    /// Level statistics of the recorded frames, filled by RecordSound.calculateFrameStats. A
    /// sample counts as a peak when its magnitude exceeds 95 or 99 percent of full scale.
    /// </summary>
    public class RecordingStatisticsInfo
    {
        public int PERCENT95_PEEK_LEVEL = (int)(Int16.MaxValue * 0.95);
        public int PERCENT99_PEEK_LEVEL = (int)(Int16.MaxValue * 0.99);

        public long ninetyFivePeekCount;
        public long ninetyNinePeekCount;
        public long averageCounter;
        public long totalLevel;
        public long averageLevel;
        public long recordedFrames;
        public decimal ninetyFivePeekPercent;
        public decimal ninetyNinePeekPercent;
    }
}
