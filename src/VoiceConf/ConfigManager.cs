/*
 * Holds the audio, jitter-buffer, codec and logging settings as static fields read from the app
 * settings when the type initializes, plus per-user values stored as strings under a registry key,
 * and keeps them in step between an instructor client and a manikin over TCP. One instance, built
 * lazily by sGet, learns from a machine-wide registry value whether it runs on a manikin, then
 * lays registry and command-line values over the static defaults. Outgoing changes go through
 * sendConfigUpdate, which wraps a ClientServerCommInfo as protobuf in a DataPacket, sends it
 * through the registered TcpManager and then applies volume changes locally. Incoming packets
 * enter at handleConfigParams and are dispatched to echo-canceller or volume handlers, which call
 * into VoiceManager and the delegates set by the owner. registerTcpManager and the set*Delegate
 * methods must run before traffic arrives: without a TcpManager nothing is sent, and three of the
 * delegates are invoked without a null check.
 */
using System;
using System.Configuration;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Management;
using System.Threading;
using System.IO;
using System.Net;

using ProtoBuf;

using NetDataLib;

namespace VoiceConf
{
    public class ConfigManager
    {
		/// <summary>
		/// Shared scratch targets for the out parameter of the TryParse calls in the static
		/// initializers below; their values mean nothing after initialization.
		/// </summary>
		private static bool tempBool;
		private static int tempInt;

		//*++++++++++++++++++++++ Launch/Configuration Settings ++++++++++++++++++++++++++*



		//Debug
		public static bool LogTrace = Boolean.Parse(ConfigurationManager.AppSettings["LogTrace"]);
	
		//New Echo Cancellation
		public static bool useNewEchoCancellation = false;

		/// <summary>
		/// Boolean.Parse and Int32.Parse throw on a missing or malformed value, so every key read
		/// this way must be present and well formed in the app settings; otherwise type
		/// initialization of ConfigManager fails with an exception.
		/// </summary>
		public static bool useNewEchoCancellationOnClient = Boolean.Parse(ConfigurationManager.AppSettings["useNewEchoCancellationOnClient"]);
		public static bool useNewEchoCancellationOnManikin = Boolean.Parse(ConfigurationManager.AppSettings["useNewEchoCancellationOnManikin"]);
		public static int echoDelayNewEchoCancellation = Int32.Parse(ConfigurationManager.AppSettings["echoDelayNewEchoCancellation"]);

		/// <summary>
		/// On a manikin the constructor copies either this value or the _XP_SOM one into
		/// echoDelayNewEchoCancellation, chosen by the operating system's major version.
		/// </summary>
		public static int echoDelayNewEchoCancellation_WIN7_SOM = Int32.Parse(ConfigurationManager.AppSettings["echoDelayNewEchoCancellation_WIN7_SOM"]);

		public static int echoDelayNewEchoCancellation_XP_SOM = Int32.Parse(ConfigurationManager.AppSettings["echoDelayNewEchoCancellation_XP_SOM"]);
        //Echo Cancellation (old)
            
		public static int echoDelayCorrectionActiveNewEchoCancellation = Int32.Parse(ConfigurationManager.AppSettings["echoDelayCorrectionActiveNewEchoCancellation"]);
		
		public static int noiseSuppressionActiveNewEchoCancellation = Int32.Parse(ConfigurationManager.AppSettings["noiseSuppressionActiveNewEchoCancellation"]);
    
		public static int echoSuppressionLevelNewEchoCancellation = Int32.Parse(ConfigurationManager.AppSettings["echoSuppressionLevelNewEchoCancellation"]);

		public static int noiseSuppressionLevelNewEchoCancellation = Int32.Parse(ConfigurationManager.AppSettings["noiseSuppressionLevelNewEchoCancellation"]);
    
		//Debug
		public static bool recordPlayedAndRecordedSound = Boolean.Parse(ConfigurationManager.AppSettings["recordPlayedAndRecordedSound"]);
		public static bool recordWithEchoCancellation = Boolean.Parse(ConfigurationManager.AppSettings["recordWithEchoCancellation"]);
 
		//Two Way Communication (on Manikins)                
		public static bool twoWayCommunicationEnabled = Boolean.Parse(ConfigurationManager.AppSettings["twoWayCommunicationEnabled"]);

		//Noise Reduction
		public static bool useNoiseReduction = Boolean.Parse(ConfigurationManager.AppSettings["useNoiseReduction"]);
		public static int NoiseSuppressionAmount = Int32.Parse(ConfigurationManager.AppSettings["NoiseSuppressionAmount"]);

		//Directed UDP
		public static bool useDirectedUDP = Boolean.Parse(ConfigurationManager.AppSettings["UseDirectedUDP_VCA"]);

		//Debug
		public static bool disablePlayback = Boolean.Parse(ConfigurationManager.AppSettings["disablePlayback"]);
    
		//WLAN
		public static bool WLAN_DisableBackgroundScan = Boolean.Parse(ConfigurationManager.AppSettings["WLAN_DisableBackgroundScan"]);
		public static bool WLAN_EnableMultimediaStreaming = Boolean.Parse(ConfigurationManager.AppSettings["WLAN_EnableMultimediaStreaming"]);

		//Manikin "IQ"
		public static bool disablePeerInstructorAudioInManikinChannel = Boolean.Parse(ConfigurationManager.AppSettings["disablePeerInstructorAudioInManikinChannel"]);
		/// <summary>
		/// Null when the key is absent; getAudioUdpPort then falls back to UDP_AUDIO_PORT_STR, and
		/// otherwise wraps the number as ":port/".
		/// </summary>
		public static string audioUdpPort = ConfigurationManager.AppSettings["audioUdpPort"];
        /// <summary>
        /// Instance fallback used by getAudioUdpPort, already in the ":port/" form that method
        /// builds from a configured number.
        /// </summary>
        public string UDP_AUDIO_PORT_STR = ":11006/";
		public static string linkBoxAudioUdpPort = ConfigurationManager.AppSettings["linkBoxAudioUdpPort"];
		public string LINK_BOX_UDP_AUDIO_PORT_STR = ":11005/";
		public static string muteManikinAudioWhenSpeaking = ConfigurationManager.AppSettings["muteManikinAudioWhenSpeaking"];

		//VoiceManager Constructor
		public static int BufferSize = Int32.Parse(ConfigurationManager.AppSettings["BufferSize"]);
		/// <summary>
		/// Static initializers run in textual order, so this keeps the configured BufferSize before
		/// the constructor replaces BufferSize with the high-quality value; the SoundQualitySetting
		/// setter and setSoundQualitySetting compare against it.
		/// </summary>
		public static int NormalBufferSize = BufferSize;
		
		public static int SampleRate = Int32.Parse(ConfigurationManager.AppSettings["SampleRate"]);
		/// <summary>
		/// Same snapshot for SampleRate, taken before any quality switch; a sample rate above it
		/// makes setSoundQualitySetting report HIGH.
		/// </summary>
		public static int NormalSampleRate = SampleRate;
        public static int HighQualityBufferSize = Int32.Parse(ConfigurationManager.AppSettings["HighQualityBufferSize"]);
		public static int HighQualitySampleRate = Int32.Parse(ConfigurationManager.AppSettings["HighQualitySampleRate"]);
		public static int EchoSupressionAmount = Int32.Parse(ConfigurationManager.AppSettings["echoSupression"]);
		public static int CompressionQuality = Int32.Parse(ConfigurationManager.AppSettings["CompressionQuality"]);
	
		public static bool UseSpeexPerceptualEnhancement = Boolean.Parse(ConfigurationManager.AppSettings["useSpeexPerceptualEnhancement"]);

		public static String Compression = ConfigurationManager.AppSettings["Compression"];

		//TCP
		public static string BroadcastAddress = ConfigurationManager.AppSettings["Broadcast"];
		public static string UpdateServiceHeartbeatInterval = ConfigurationManager.AppSettings["UpdateServiceHeartbeatInterval"];
		public static string UpdateServiceHeartbeatAddress = ConfigurationManager.AppSettings["UpdateServiceHeartbeatAddress"];
		public static string UpdateServiceHeartbeatString = ConfigurationManager.AppSettings["UpdateServiceHeartbeatString"];

		public static string ShowStatistics = ConfigurationManager.AppSettings["showStatistics"];

		/// <summary>
		/// Built-in fallback, replaced by the ManikinDefaultMicVolume app setting when present (in
		/// the constructor and in getConfigMicVolume); it is also the default for the registry mic
		/// volume.
		/// </summary>
		public static uint ManikinDefaultMicVolume = 30000;
		/// <summary>
		/// Raw strings, null when the key is absent; they are parsed later with UInt32.Parse, so a
		/// non-numeric value throws out of the constructor.
		/// </summary>
		private static string defMicVolStr = ConfigurationManager.AppSettings["ManikinDefaultMicVolume"];

	    private static string defSpeakerVolStr = ConfigurationManager.AppSettings["ManikinDefaultSpeakerVolume"];
                
		//DEBUG
		public static string AudioTestFileName = ConfigurationManager.AppSettings["audioTestFileName"];

		public static bool UseAudioSourceLineIn = Boolean.Parse(ConfigurationManager.AppSettings["UseAudioSourceLineIn"]);

		//Debug Form
        public static bool enableDebugToolStripMenuItem     = (Boolean.TryParse(ConfigurationManager.AppSettings["enableDebugToolStripMenuItem"],out tempBool))     ? tempBool : false ;
        /// <summary>
        /// Fields read with TryParse never throw: a missing or unparsable key yields the literal
        /// after the colon instead, e.g. an absent "showDebugForm" gives false.
        /// </summary>
        public static bool enableGraphToolStripMenuItem     = (Boolean.TryParse(ConfigurationManager.AppSettings["enableGraphToolStripMenuItem"],out tempBool))     ? tempBool : false ;
        public static bool showDebugForm                    = (Boolean.TryParse(ConfigurationManager.AppSettings["showDebugForm"],out tempBool))                    ? tempBool : false ;

        public static bool logTxFetchAudiFrames                 = (Boolean.TryParse(ConfigurationManager.AppSettings["logTxFetchAudiFrames"],out tempBool))                 ? tempBool : false ;
        public static bool logTxFetchAudiFramesWithFrame        = (Boolean.TryParse(ConfigurationManager.AppSettings["logTxFetchAudiFramesWithFrame"],out tempBool))        ? tempBool : false ;
        public static bool logTxRecSoundSpeexFrames             = (Boolean.TryParse(ConfigurationManager.AppSettings["logTxRecSoundSpeexFrames"],out tempBool))             ? tempBool : false ;
        public static bool logTxSendMessage                     = (Boolean.TryParse(ConfigurationManager.AppSettings["logTxSendMessage"],out tempBool))                     ? tempBool : false ;

        public static bool logRxStatistics                      = (Boolean.TryParse(ConfigurationManager.AppSettings["logRxStatistics"],out tempBool))                      ? tempBool : false ;
        public static bool logRxProcChatSpeexFrames             = (Boolean.TryParse(ConfigurationManager.AppSettings["logRxProcChatSpeexFrames"],out tempBool))             ? tempBool : false ;
        public static bool logRxOnWriteBufFrames                = (Boolean.TryParse(ConfigurationManager.AppSettings["logRxOnWriteBufFrames"],out tempBool))                ? tempBool : false ;
        public static bool logRxAddDataToBuf                    = (Boolean.TryParse(ConfigurationManager.AppSettings["logRxAddDataToBuf"],out tempBool))                    ? tempBool : false ;
        public static bool logRxAddDataToBufOk                  = (Boolean.TryParse(ConfigurationManager.AppSettings["logRxAddDataToBufOk"],out tempBool))                  ? tempBool : false ;
        public static bool logRxGetDataFromBuff                 = (Boolean.TryParse(ConfigurationManager.AppSettings["logRxGetDataFromBuff"],out tempBool))                 ? tempBool : false ;
        public static bool logRxPlaySilence                     = (Boolean.TryParse(ConfigurationManager.AppSettings["logRxPlaySilence"],out tempBool))                     ? tempBool : false ;
        public static bool logRxWriteDataToPlayBuffer           = (Boolean.TryParse(ConfigurationManager.AppSettings["logRxWriteDataToPlayBuffer"],out tempBool))           ? tempBool : false ;
        public static bool logRxPlayChunk                       = (Boolean.TryParse(ConfigurationManager.AppSettings["logRxPlayChunk"],out tempBool))                       ? tempBool : false ;
        public static bool logRxDynPrefetchJitter               = (Boolean.TryParse(ConfigurationManager.AppSettings["logRxDynPrefetchJitter"],out tempBool))               ? tempBool : false ;
        public static bool logRxAddDataLock                     = (Boolean.TryParse(ConfigurationManager.AppSettings["logRxAddDataLock"],out tempBool))                     ? tempBool : false ;
        public static bool logRxWriteDataToPlayBufferWithFrame  = (Boolean.TryParse(ConfigurationManager.AppSettings["logRxWriteDataToPlayBufferWithFrame"],out tempBool))  ? tempBool : false ;

        public static bool logStartRecording        = (Boolean.TryParse(ConfigurationManager.AppSettings["logStartRecording"],out tempBool))        ? tempBool : false ;
		public static bool logPrefetchStartStop     = (Boolean.TryParse(ConfigurationManager.AppSettings["logPrefetchStartStop"],out tempBool))     ? tempBool : false ;
        public static bool logJbContent             = (Boolean.TryParse(ConfigurationManager.AppSettings["logJbContent"],out tempBool))             ? tempBool : false ;

		/// <summary>
		/// Readonly, unlike its neighbours, so it keeps its startup value for the life of the
		/// process.
		/// </summary>
		public static readonly int maxUnderrunReplays = (Int32.TryParse(ConfigurationManager.AppSettings["maxUnderrunReplays"],out tempInt)) ? tempInt : 0;
        /// <summary>
        /// The setting is given in millions: "5" yields 5,000,000, while a missing or bad value
        /// yields 20,000,000.
        /// </summary>
        public static int maxLogFileSize = ((Int32.TryParse(ConfigurationManager.AppSettings["maxLogFileSize"],out tempInt)) ? 1000000 * tempInt : 20000000);

        //Audio Playback On Client (old)
        public static int BufferAmount = (Int32.TryParse(ConfigurationManager.AppSettings["BufferAmount"],out tempInt)) ? tempInt : 70 ;
        /// <summary>
        /// Defaults to BufferAmount, which is already set because it is declared above; with no
        /// keys present both are 70.
        /// </summary>
        public static int jBufMaxSize = (Int32.TryParse(ConfigurationManager.AppSettings["jBufMaxSize"],out tempInt)) ? tempInt : BufferAmount ;
        public static bool reorderCompressedFrames = (Boolean.TryParse(ConfigurationManager.AppSettings["reorderCompressedFrames"],out tempBool)) ? tempBool : true ;
        public static int recSeqNosListMaxSize = (Int32.TryParse(ConfigurationManager.AppSettings["recSeqNosListMaxSize"],out tempInt)) ? tempInt : 100 ;


        //Playback Prefetch
        public static bool jbPrefetch = (Boolean.TryParse(ConfigurationManager.AppSettings["jbPrefetch"],out tempBool)) ? tempBool : true ;
        public static int jbPrefetchSize = (Int32.TryParse(ConfigurationManager.AppSettings["jbPrefetchSize"],out tempInt)) ? tempInt : 3 ;

        //Dynamic Prefetch
        public static bool dynJbPrefetchFromJitter = (Boolean.TryParse(ConfigurationManager.AppSettings["dynJbPrefetchFromJitter"],out tempBool)) ? tempBool : true ;
        public static bool dynJbPrefetchFromJitterUseLast = (Boolean.TryParse(ConfigurationManager.AppSettings["dynJbPrefetchFromJitterUseLast"],out tempBool)) ? tempBool : false ;
        public static bool dynJbPrefetchFromEmptyBuf = (Boolean.TryParse(ConfigurationManager.AppSettings["dynJbPrefetchFromEmptyBuf"],out tempBool)) ? tempBool : false ;
        /// <summary>
        /// Default is jBufMaxSize divided by 1.4 and truncated: 70 gives 50.
        /// UpdateJbParamsFromSoundQuality recomputes it the same way whenever jBufMaxSize changes.
        /// </summary>
        public static int maxDynJbPrefetchSize = (Int32.TryParse(ConfigurationManager.AppSettings["maxDynJbPrefetchSize"],out tempInt)) ? tempInt : (Int32)(jBufMaxSize / 1.4) ;
        public static int minDynJbPrefetchSize = (Int32.TryParse(ConfigurationManager.AppSettings["minDynJbPrefetchSize"],out tempInt)) ? tempInt : 1 ;
        public static int dynPrefetchUpNos = (Int32.TryParse(ConfigurationManager.AppSettings["dynPrefetchUpNos"],out tempInt)) ? tempInt : 3 ;
		public static int dynPrefetchUpInt = (Int32.TryParse(ConfigurationManager.AppSettings["dynPrefetchUpInt"],out tempInt)) ? tempInt : 50 ;
		public static int dynPrefetchDownInt = (Int32.TryParse(ConfigurationManager.AppSettings["dynPrefetchDownInt"],out tempInt)) ? tempInt : 1000 ;
        public static int calcJitterFactor = (Int32.TryParse(ConfigurationManager.AppSettings["calcJitterFactor"],out tempInt)) ? tempInt : 2 ;
        public static int avgJbLenFactor = (Int32.TryParse(ConfigurationManager.AppSettings["avgJbLenFactor"],out tempInt)) ? tempInt : 500 ;

        //Dynamic Shrinkage
        public static bool shrinkToPrefetchDelOldest = (Boolean.TryParse(ConfigurationManager.AppSettings["shrinkToPrefetchDelOldest"],out tempBool)) ? tempBool : true ;
        public static int shrinkToPrefetchDelOldestInterval = (Int32.TryParse(ConfigurationManager.AppSettings["shrinkToPrefetchDelOldestInterval"],out tempInt)) ? tempInt : 10 ;
        public static bool shrinkToPrefetchDelSilence = (Boolean.TryParse(ConfigurationManager.AppSettings["shrinkToPrefetchDelSilence"],out tempBool)) ? tempBool : false ;
        public static int pcmSilenceLevel = (Int32.TryParse(ConfigurationManager.AppSettings["pcmSilenceLevel"],out tempInt)) ? tempInt : 50 ;
        public static bool calcAvgPcmSampleValue = (Boolean.TryParse(ConfigurationManager.AppSettings["calcMeanPcmSampleValue"],out tempBool)) ? tempBool : true ;
        public static int shrinkToPrefetchStartBorder = (Int32.TryParse(ConfigurationManager.AppSettings["shrinkToPrefetchStartBorder"],out tempInt)) ? tempInt : 90 ;
        /// <summary>
        /// Derived, not configured: the start border is a percentage of jBufMaxSize, computed in
        /// integer arithmetic, so 70 * 90 / 100 = 63. UpdateJbParamsFromSoundQuality recalculates
        /// it after a profile switch.
        /// </summary>
        public static int shrinkToPrefetchBorder = (jBufMaxSize * shrinkToPrefetchStartBorder) / 100;
        public static bool shrinkDynPrefetch = (Boolean.TryParse(ConfigurationManager.AppSettings["shrinkDynPrefetch"],out tempBool)) ? tempBool : true ;
		public static int calcAvgFramesPerSecFactor = (Int32.TryParse(ConfigurationManager.AppSettings["calcAvgFramesPerSecFactor"],out tempInt)) ? tempInt : 512 ;
		public static int talksproutEndDetectionTime = (Int32.TryParse(ConfigurationManager.AppSettings["talksproutEndDetectionTime"],out tempInt)) ? tempInt : 2 ;

        //Packet Loss Compensation
        public static bool compensateLostFrames = (Boolean.TryParse(ConfigurationManager.AppSettings["compensateLostFrames"],out tempBool)) ? tempBool : true ;
        public static int compensateByRepeatNos = (Int32.TryParse(ConfigurationManager.AppSettings["compensateByRepeatNos"],out tempInt)) ? tempInt : 2 ;

        //WAV DEBUG
        public static bool wavTxFromFile = (Boolean.TryParse(ConfigurationManager.AppSettings["wavTxFromFile"],out tempBool)) ? tempBool : false ;
        public static bool wavRxRecord = (Boolean.TryParse(ConfigurationManager.AppSettings["wavRxRecord"],out tempBool)) ? tempBool : false ;
        /// <summary>
        /// Not read from the app settings; it starts false and can only change at run time.
        /// </summary>
        public static bool wavSaveRxRecToFile = false ;
        public static int wavSecondsToRec = (Int32.TryParse(ConfigurationManager.AppSettings["wavSecondsToRec"],out tempInt)) ? tempInt : 10 ;

        //Timer
        public static bool useFetchAudioTimer = (Boolean.TryParse(ConfigurationManager.AppSettings["useFetchAudioTimer"],out tempBool)) ? tempBool : false ;
        public static int fetchAudioTimerDelay = (Int32.TryParse(ConfigurationManager.AppSettings["fetchAudioTimerDelay"],out tempInt)) ? tempInt : 20 ;
        public static int fetchAudioTimerResolution = (Int32.TryParse(ConfigurationManager.AppSettings["fetchAudioTimerResolution"],out tempInt)) ? tempInt : 10 ;
		public static bool fetchOneAudioFramePerInterval = true;

		//****************************** ***
		//dynamic settings based on Voice Manager settings

		//used for dynamic tester settings
		public static double frameInterval = (1000 * BufferSize) / (2*SampleRate);


        //Jitter Buffer
        public static bool jbParamsFromSoundQuality = (Boolean.TryParse(ConfigurationManager.AppSettings["jbParamsFromSoundQuality"],out tempBool)) ? tempBool : false ;

		//HighQuality
        public static bool highQualityReorderCompressedFrames = (Boolean.TryParse(ConfigurationManager.AppSettings["highQualityReorderCompressedFrames"],out tempBool)) ? tempBool : true ;

        /// <summary>
        /// High-quality jitter-buffer profile; UpdateJbParamsFromSoundQuality copies it over the
        /// live fields when jbParamsFromSoundQuality is set and the quality is HIGH.
        /// </summary>
        public static int highQualityJBufMaxSize = (Int32.TryParse(ConfigurationManager.AppSettings["highQualityJBufMaxSize"],out tempInt)) ? tempInt : 70 ;
        public static int highQualityJbPrefetchSize = (Int32.TryParse(ConfigurationManager.AppSettings["highQualityJbPrefetchSize"],out tempInt)) ? tempInt : 3 ;
        public static bool highQualityShrinkToPrefetchDelOldest = (Boolean.TryParse(ConfigurationManager.AppSettings["highQualityShrinkToPrefetchDelOldest"],out tempBool)) ? tempBool : true ;
        public static bool highQualityDynJbPrefetchFromJitter = (Boolean.TryParse(ConfigurationManager.AppSettings["highQualityDynJbPrefetchFromJitter"],out tempBool)) ? tempBool : true ;
        public static bool highQualityCompensateLostFrames = (Boolean.TryParse(ConfigurationManager.AppSettings["highQualityCompensateLostFrames"],out tempBool)) ? tempBool : true ;

		//Normal Quality
        public static bool lowQualityReorderCompressedFrames = (Boolean.TryParse(ConfigurationManager.AppSettings["lowQualityReorderCompressedFrames"],out tempBool)) ? tempBool : false ;

        /// <summary>
        /// Profile copied for any quality other than HIGH; its defaults give a border of 6 * 90 /
        /// 100 = 5 and a maximum dynamic prefetch of (int)(6 / 1.4) = 4.
        /// </summary>
        public static int lowQualityJBufMaxSize = (Int32.TryParse(ConfigurationManager.AppSettings["lowQualityJBufMaxSize"],out tempInt)) ? tempInt : 6 ;
        public static int lowQualityJbPrefetchSize = (Int32.TryParse(ConfigurationManager.AppSettings["lowQualityJbPrefetchSize"],out tempInt)) ? tempInt : 2 ;
        public static bool lowQualityShrinkToPrefetchDelOldest = (Boolean.TryParse(ConfigurationManager.AppSettings["lowQualityShrinkToPrefetchDelOldest"],out tempBool)) ? tempBool : false ;
        public static bool lowQualityDynJbPrefetchFromJitter = (Boolean.TryParse(ConfigurationManager.AppSettings["lowQualityDynJbPrefetchFromJitter"],out tempBool)) ? tempBool : false ;
        public static bool lowQualityCompensateLostFrames = (Boolean.TryParse(ConfigurationManager.AppSettings["lowQualityCompensateLostFrames"],out tempBool)) ? tempBool : false ;

            
		//manikin configuration
		public static uint cutOffFrequency = (uint)((Int32.TryParse(System.Configuration.ConfigurationManager.AppSettings["cutOffFrequency"],out tempInt)) ? tempInt : 200);

		//Audio Routing
		public static int enableAudioRouting = (Int32.TryParse(ConfigurationManager.AppSettings["enableAudioRouting"],out tempInt)) ? tempInt : -1 ;
        public static bool copyLastAudioRouting = (Boolean.TryParse(ConfigurationManager.AppSettings["copyLastAudioRouting"],out tempBool)) ? tempBool : true ;
        public static int queueLengthAudioRouting = (Int32.TryParse(ConfigurationManager.AppSettings["queueLengthAudioRouting"],out tempInt)) ? tempInt : 4 ;
        public static String audioRoutingChannelNamePrefix = "Audio Routing";
        public static String linkBoxG2ChannelNamePrefix = "Link Box";
		public static String virtualChannelNamePrefix = "Virtual simulator";
		
		//DEBUG
		 
		public static bool logSignalling = (Boolean.TryParse(ConfigurationManager.AppSettings["logSignalling"],out tempBool)) ? tempBool : false ;
		public static bool logAudioRouting = (Boolean.TryParse(ConfigurationManager.AppSettings["logAudioRouting"],out tempBool)) ? tempBool : false ;
		public static bool logPlayAudioRouting = (Boolean.TryParse(ConfigurationManager.AppSettings["logPlayAudioRouting"],out tempBool)) ? tempBool : false;
		public static bool logAEC = (Boolean.TryParse(ConfigurationManager.AppSettings["logAEC"],out tempBool)) ? tempBool : false;
		public static bool logExceptionsVerbose = (Boolean.TryParse(ConfigurationManager.AppSettings["logExceptionsVerbose"],out tempBool)) ? tempBool : false;
		public static bool logDispose = (Boolean.TryParse(ConfigurationManager.AppSettings["logDispose"],out tempBool)) ? tempBool : false;
        
        //Manikin Command Channel
		public static bool manualManikinConnect = (Boolean.TryParse(ConfigurationManager.AppSettings["manualManikinConnect"], out tempBool)) ? tempBool : true;

		public static String manikinChWithFirstGenLinkboxString = "(Linkbox)"; //Generation 1
		public static String manikinChWithSecondGenLinkboxString = "(Linkbox2)"; //Generation 2 (7.1)
		public static String manikinChWithVirtualString = "(Virtual)";
		
		//Only accept wanted clients
		public static bool allowOnlyWantedClients = (Boolean.TryParse(ConfigurationManager.AppSettings["allowOnlyWantedClients"],out tempBool)) ? tempBool : true ;
        
        //Opus
        public static int opusBitRate = (Int32.TryParse(ConfigurationManager.AppSettings["opusBitRate"],out tempInt)) ? tempInt : 12000 ;
        public static int opusExpectedPacketLossPercentage = (Int32.TryParse(ConfigurationManager.AppSettings["opusExpectedPacketLossPercentage"],out tempInt)) ? tempInt : 0 ;
        public static bool opusUseInbandFEC = (Boolean.TryParse(ConfigurationManager.AppSettings["opusUseInbandFEC"],out tempBool)) ? tempBool : false ;
        public static bool opusUseUnconstrainedVBR = (Boolean.TryParse(ConfigurationManager.AppSettings["opusUseUnconstrainedVBR"],out tempBool)) ? tempBool : false ;
        public static bool opusDtxEnabled = (Boolean.TryParse(ConfigurationManager.AppSettings["opusDtxEnabled"],out tempBool)) ? tempBool : false ;
        public static int opusComplexity = (Int32.TryParse(ConfigurationManager.AppSettings["opusComplexity"],out tempInt)) ? tempInt : 3 ;
        //*---------------------- Launch/Configuration Settings --------------------------*
        private static ConfigManager sThis = null;

		/// <summary>
		/// Linear volume range used by convertPCVolumeToLinkboxVolume and by the audio-route
		/// scaling in sendConfigUpdate; 0..65535 maps to 0..10 and to 0.0..1.0 respectively.
		/// </summary>
		static public int maxVolume = 65535; 
		static public int minVolume = 0; 

		public String LivePipeName { get; set; }
        public String FilePipeName { get; set; }
		public bool startMinimized { get; set; }

		/// <summary>
		/// Set once in the constructor from GetIsManikin; it picks the manikin or client branch in
		/// nearly every method below.
		/// </summary>
		public bool IsManikin;
		public bool IsLinkboxManikin;

		/// <summary>
		/// Stays null until registerTcpManager is called; serializeAndSend drops messages while it
		/// is null.
		/// </summary>
		private TcpManager mTcpManager;

        //**** Configuration settings

        //Manikin Command Channel
        public static uint manikinMicVolume = 45874;
        /// <summary>
        /// These statics back the instance properties further down, whose setters also write the
        /// registry; the constructor reloads them from the registry over these literal defaults.
        /// </summary>
        public static bool manikinMicMuted = false; 
        public static uint manikinSpeakerVolume = 45874;
        public static bool manikinSpeakerMuted = false;
        public static string manualConnectAddresses = "";
        public const string UDP_CONFIG_STR = "udp://";
        public const string TCP_CONFIG_STR = "tcp://";
        public const string TCP_PORT_STR = ":9898";

        //Key strings		
		private const string SIMMAN3G_REG_KEY = "SOFTWARE\\Zalrevel Medical\\SimMan3G";
		/// <summary>
		/// Per-user key (under HKEY_CURRENT_USER) that readRegistry and writeRegistry use for every
		/// setting below; SIMMAN3G_REG_KEY is read from HKEY_LOCAL_MACHINE only by GetIsManikin.
		/// </summary>
		private const string VCA_REG_KEY = "SOFTWARE\\Zalrevel Medical\\VoiceConferenceApplication";
        /// <summary>
        /// Value name under the machine-wide key; a nonzero integer there marks this machine as a
        /// manikin.
        /// </summary>
        public const string IsManikinRegKey = "RunningOnSOM";
        public const string ENABLE_MANIKIN_ECHO_CANCELLER_KEY = "EnableNewManikinEchoCanceller";
        public const string ENABLE_TWO_WAY_COMMUNICATION_KEY = "EnableTwoWayCommunication";
	    public const string INSTRUCTOR_SPEAKER_MUTED_KEY = "InstructorSpeakerMuted";
		public const string ENABLE_MANIKIN_NOISE_REDUCTION_KEY = "EnableManikinNoiseReduction";
        public const string USE_NEW_DEVICE_KEY = "UseNewDeviceAutomatically";
		public const string SOUND_QUALITY_KEY = "VCA_SoundQuality2";
		
		public const string OUTPUT_DEVICE_KEY = "OutputDevice";
		public const string OUTPUT_PAN_KEY = "OutputPan";
		
		public const string INPUT_DEVICE_KEY = "InputDevice";
		
		public const string MANUAL_CONNECT_ADDRESSES = "ManualConnectAddresses";

		public const string ENABLE_AUDIO_ROUTE_KEY = "EnableAudioRoute";
		public const string AUDIO_ROUTE_OUTPUT_DEVICE_KEY = "AudioRouteOutputDevice";
		public const string AUDIO_ROUTE_PAN_KEY = "AudioRoutePan";

		public const String CUTOFF_FREQ_KEY = "VCA_CutOffFrequency";
		public const String ECHO_SUPPRESSION_LEVEL_KEY = "VCA_EchoSuppressionLevel";
		public const String MANIKIN_MIC_VOLUME_KEY = "VCA_ManikinMicVolume";
		public const String MANIKIN_MIC_MUTED_KEY = "VCA_ManikinMicMuted";
		public const String MANIKIN_SPEAKER_VOLUME_KEY = "VCA_ManikinSpeakerVolume";
		public const String MANIKIN_SPEAKER_MUTED_KEY = "VCA_ManikinSpeakerMuted";

        //ERROR/Warning messages
        private const string ENABLE_MANIKIN_ECHO_CANCELLER_FAILED_MSG = "Error! Enabling Acoustic Echo Canceller in Manikin FAILED!\nTry to restart Manikin to resolve the problem";
		//*--------------------- Configuration settings ----------------------------------*

		object echoCancellerLock = new object();


    	//Private Variables
        
        bool initialDisablePeerInstructorAudioInManikinChannelSetting = disablePeerInstructorAudioInManikinChannel;

        /// <summary>
        /// Callback types for the UI or owner; each holds one target, because the set*Delegate
        /// methods assign rather than combine.
        /// </summary>
        public delegate void ChangeEchoCancellerState(bool check);
        public delegate void ChangeManikinNoiseReduction();
        public delegate void ChangeVolumeLevel(VolumeOperations op, uint volume);
        public delegate void SoundQualityChangedHandler();

        /// <summary>
        /// twoWayCommunicationStateChange, echoCancellingStateChange and volumeChange are invoked
        /// without a null check, so they must be set before a message or connection event arrives;
        /// soundQualityChange and manikinNoiseReductionChange are checked before use.
        /// </summary>
        public ChangeEchoCancellerState twoWayCommunicationStateChange;
        public ChangeEchoCancellerState echoCancellingStateChange;
        public ChangeVolumeLevel volumeChange;
		public SoundQualityChangedHandler soundQualityChange;
		public ChangeManikinNoiseReduction manikinNoiseReductionChange;

		/// <summary>
		/// Backing field for SoundQualitySetting; writing it directly, as the constructor and
		/// setSoundQualitySetting do, skips the property setter's side effects.
		/// </summary>
		private string soundQualitySetting = SoundQuality.HIGH;
		private bool instructorSpeakerMutedSetting;
		/// <summary>
		/// Set once a value for that setting has come in over the network or, for echo suppression,
		/// once one is sent; instructorStateChanged then reports these values back to a newly
		/// connected instructor only if they are set.
		/// </summary>
		private bool manikinNoiseReductionSettingReceived;
		private bool manikinEchoSuppressionLevelSettingReceived;


		/// <summary>
		/// Private so that instances come only from sGet. Field initializers run before this body,
		/// so initialDisablePeerInstructorAudioInManikinChannelSetting holds the app-settings value
		/// even though the body may set the static to false.
		/// </summary>
		private ConfigManager()
		{
			// Published first, so any sGet call made during construction returns this instance
			// instead of building a second one.
			sThis = this;

			IsManikin = GetIsManikin();
			IsLinkboxManikin = false;
						
            // Initialize configuration settings
            useNewEchoCancellation = useNewEchoCancellationOnManikin;

			// Before this branch useNewEchoCancellation holds useNewEchoCancellationOnManikin. A
			// manikin keeps it and only picks its echo delay; a client overrides it from the
			// registry, falling back to that same value.
			if (IsManikin)
			{
				// An operating system major version of 5 selects the _XP_SOM delay; any other
				// version selects the _WIN7_SOM delay.
				echoDelayNewEchoCancellation = (Environment.OSVersion.Version.Major == 5) ? echoDelayNewEchoCancellation_XP_SOM : echoDelayNewEchoCancellation_WIN7_SOM;
			}
			else
			{
				// EchoCancellingEnabled reads useNewEchoCancellation, so the fallback used when
				// the registry has no value is the one assigned just above.
				useNewEchoCancellation = readRegistryBool(ENABLE_MANIKIN_ECHO_CANCELLER_KEY, EchoCancellingEnabled);
				if (useNewEchoCancellation)
				{
					// With echo cancellation on, peer instructor audio is no longer disabled in
					// the manikin channel; the DISABLE_TWO_WAY_COMMUNICATION handler later
					// restores the original setting.
					disablePeerInstructorAudioInManikinChannel = false;
                }
				
				// The fallback is the current static, which comes from the app setting, so a
				// registry entry only wins when it is present.
				twoWayCommunicationEnabled = readRegistryBool(ENABLE_TWO_WAY_COMMUNICATION_KEY , TwoWayCommunicationEnabled);

				//Manikin Configuration
		
				cutOffFrequency = readRegistryUInt(CUTOFF_FREQ_KEY, cutOffFrequency);
		
				// readRegistryInt falls back to the configured level when the value is missing or
				// not an integer.
				echoSuppressionLevelNewEchoCancellation = readRegistryInt(ECHO_SUPPRESSION_LEVEL_KEY, echoSuppressionLevelNewEchoCancellation);
			}

			//Read instructor speaker muted setting
			instructorSpeakerMutedSetting = readRegistryBool(INSTRUCTOR_SPEAKER_MUTED_KEY, InstructorSpeakerMutedSetting );
            
			//Initialize sound quality setting
			// Sound quality setting defaults to High quality (also in manikins)
			soundQualitySetting = SoundQuality.HIGH;
			// soundQualitySetting was set to HIGH on the line above, so this block always switches
			// SampleRate and BufferSize to the high-quality values here; NormalSampleRate and
			// NormalBufferSize keep the configured ones.
			if (soundQualitySetting == SoundQuality.HIGH) 
			{
				SampleRate = HighQualitySampleRate;
				BufferSize = HighQualityBufferSize;
				WaveParameters.SAMPLESEC = SampleRate;
				// Integer division happens before the result is stored as a double, so any
				// fraction is lost: BufferSize 640 and SampleRate 16000 give 640000 / 32000 = 20.
				frameInterval = (1000 * BufferSize) / (2*SampleRate);
			}


			//Set BufferSize using ArgumentsHandler (if Exists with valid value)
			if (Environment.CommandLine.Contains("BufferSize"))
			{
				// Only the first argument starting with "BufferSize" is used, because of the break
				// below; the earlier CommandLine.Contains check just skips this loop when the name
				// never appears.
				foreach (string arg in Environment.GetCommandLineArgs())
				{
					if (arg.StartsWith("BufferSize"))
					{
						try
						{
							int BufferSizeFromCmdLine = 0;
							// Skips the name and one separator character, so "BufferSize=480"
							// parses "480". A bare "BufferSize" makes Substring throw, which the
							// catch below logs.
							if (Int32.TryParse(arg.Substring(("BufferSize").Length + 1), out BufferSizeFromCmdLine))
							{
								Log.Info(String.Format("Found {0} = {1}", "BufferSize", BufferSizeFromCmdLine));
								BufferSize = BufferSizeFromCmdLine;
								// Recomputed with the current SampleRate so that frameInterval
								// matches the overridden buffer size.
								frameInterval = (1000 * BufferSize) / (2*SampleRate);
							}
							else
							{
								Log.Info("Failed to parse BufferSize argument");
							}
						}
						catch (Exception ex)
						{
							Log.Info("Error in BufferSize argument: " + ex.ToString());
						}

						break;
					}
				}
			}

			// The app setting, when present, replaces the built-in default before the registry
			// lookups below, which take precedence over both.
			if (defMicVolStr != null)
			{
				ManikinDefaultMicVolume = UInt32.Parse(defMicVolStr);
			}
            if (defSpeakerVolStr != null)
            {
                manikinSpeakerVolume = UInt32.Parse(defSpeakerVolStr);
            }	

			// The registry wins over the configured defaults; a missing or non-numeric registry
			// value leaves the default in place.
			manikinMicVolume = readRegistryUInt(MANIKIN_MIC_VOLUME_KEY, ManikinDefaultMicVolume);
			manikinMicMuted = readRegistryBool(MANIKIN_MIC_MUTED_KEY, manikinMicMuted);
									
			manikinSpeakerVolume = readRegistryUInt(MANIKIN_SPEAKER_VOLUME_KEY, manikinSpeakerVolume);
			manikinSpeakerMuted = readRegistryBool(MANIKIN_SPEAKER_MUTED_KEY, manikinSpeakerMuted);
		        
            useNoiseReduction = readRegistryBool(ENABLE_MANIKIN_NOISE_REDUCTION_KEY, useNoiseReduction);

			// readRegistry returns null when the value is absent, and null is normalised to an
			// empty string below so callers can use the string directly.
			manualConnectAddresses = readRegistry(MANUAL_CONNECT_ADDRESSES);
			if (manualConnectAddresses == null)
			{
				manualConnectAddresses = "";
			}

		    //HIGH QUALITY MODIFICATION
		    if (jbParamsFromSoundQuality)
		    {
		        // Applies the jitter-buffer profile for the quality chosen above; without
		        // jbParamsFromSoundQuality the values from the app settings stay in force.
		        UpdateJbParamsFromSoundQuality();
		    }
		}

		/// <summary>
		/// Scales 0..65535 to 0..10, rounding to nearest by adding 0.5 before truncation: 45874
		/// gives about 6.9999 + 0.5, which truncates to 7; 30000 gives 5; 65535 gives 10. Inputs
		/// above maxVolume give results above 10.
		/// </summary>
		public static int convertPCVolumeToLinkboxVolume(UInt32 PCVolume)
		{
			return (int)((((double)PCVolume / maxVolume * 10.0) + 0.5));
		}

		/// <summary>
		/// Lazily creates the single instance on first call and returns the same object afterwards;
		/// there is no lock around the check.
		/// </summary>
		public static ConfigManager sGet()
		{
			if (sThis == null)
			{
				sThis = new ConfigManager();
				//Construct only the very first time called!
			}
			return sThis;
		}

		/// <summary>
		/// Reassigns through the CutOffFrequency property so its side effects run: the high-pass
		/// filter is set on a manikin and the value is written to the registry.
		/// </summary>
		public void InitCutOffFrequency()
        {
            CutOffFrequency = cutOffFrequency;
        }
  
		/// <summary>
		/// A configured InterfaceIP wins outright. Otherwise WMI is asked for IP-enabled adapters,
		/// and the first one with a non-null first default gateway returns its first IP address;
		/// failing that, the loopback address is returned.
		/// </summary>
		public string getLocalIpAddress()
		{
			try
			{
				if (ConfigurationManager.AppSettings["InterfaceIP"] == null)
				{
					// Item not found
					using (System.Management.ManagementObjectSearcher query = new System.Management.ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = 'TRUE'"))
					using (System.Management.ManagementObjectCollection adapters = query.Get())
					foreach (System.Management.ManagementObject mo in adapters)
					{
					    // Adapters without a default gateway return null here and are skipped, so
					    // loopback-only or local-only adapters are passed over.
					    string[] gateways = (string[])mo["DefaultIPGateway"];
						if (gateways != null)
						{
							foreach (string s in gateways)
							{
					            if (gateways[0] != null)
					            {
					                return ( (string[])mo["IPAddress"] )[0];
						        }
					        }
					    }
					}
				}
			}
			catch (Exception e)
			{
				// A WMI failure is reported but not rethrown; control falls through to the
				// InterfaceIP or loopback fallback below.
				ClientWarningManager.get().reportException(e, "ConfigManager.getLocalIpAddress(): ");
			}

			String ipToBind = ConfigurationManager.AppSettings["InterfaceIP"];
			if (ipToBind == null)
			{
				// Reached when no InterfaceIP is configured and no adapter qualified, giving the
				// IPv4 loopback string.
				ipToBind = IPAddress.Loopback.ToString();
			}
			return ipToBind;
		}

		/// <summary>
		/// Re-parses the app setting on every call, so it returns the configured default even after
		/// the registry or network has changed the live mic volume; UInt32.Parse throws on a
		/// non-numeric setting.
		/// </summary>
		public uint getConfigMicVolume()
		{
			if (defMicVolStr != null)
			{
				ManikinDefaultMicVolume = UInt32.Parse(defMicVolStr);
			}
			return ManikinDefaultMicVolume;
		}
     
        /// <summary>
        /// Any failure, such as a missing key, no read access or a value that is not a 32-bit
        /// integer, is swallowed and yields false, so the process then runs as a client.
        /// </summary>
        private bool GetIsManikin()
        {
			bool isManikin = false;
			try
			{
				RegistryKey key = Registry.LocalMachine.OpenSubKey(SIMMAN3G_REG_KEY);
				if ((key != null) && (key.GetValue(IsManikinRegKey, 0) != null))
				{
					// The unboxing cast to int requires a DWORD value; other value types throw
					// here and end up in the empty catch.
					isManikin = (((int)key.GetValue(IsManikinRegKey, 0)) != 0);
				}
				if (key != null)
				{
					key.Close();
				}
			}
			catch (Exception)
			{
			}
			return isManikin;
		}

		/// <summary>
		/// Must be called before any sendConfigUpdate is meant to reach the network; until then
		/// outgoing updates are only applied locally.
		/// </summary>
		public void registerTcpManager(TcpManager tcpManager)
		{
			mTcpManager = tcpManager;
		}

        public String getAudioUdpPort()
        {
			String setting = audioUdpPort;
            if (setting == null)
            {
                setting = UDP_AUDIO_PORT_STR;
            }
            else
            {
                // A configured "11006" becomes ":11006/", the same shape as the built-in fallback.
                setting = ":" + setting + "/";
            }
            return setting;
        }

        public String getLinkBoxAudioUdpPort()
        {
			String setting = linkBoxAudioUdpPort;
            if (setting == null)
            {
                setting = LINK_BOX_UDP_AUDIO_PORT_STR;
            }
            else
            {
                setting = ":" + setting + "/";
            }
            return setting;
        }

        public void handleConfigParams(DataPacket dataPacket)
        {
            // Incoming config payloads are protobuf bytes carried in the packet's contents; they
            // are decoded and passed to the typed overload.
            byte[] rawData = dataPacket.mContentsData.GetBinary();

            handleConfigParams(DeserializeClientServerCommInfo(rawData));
        }

		/// <summary>
		/// Dispatches on infoType: echo-canceller operations and manikin volume operations are
		/// handled; any other type is ignored.
		/// </summary>
		public void handleConfigParams(ClientServerCommInfo clientServerCommInfo)
		{
            if (clientServerCommInfo.infoType == CommInfoType.newEchoCancellerOp)
            {
                handleEchoCancellerConfig(clientServerCommInfo.echoCancellerOperation);
            }
            else if (clientServerCommInfo.infoType == CommInfoType.manikinVolume)
            {
                handleVolumeConfig(clientServerCommInfo.volumeOpInfo);
            }
        }

        /// <summary>
        /// Each branch acts only when the state actually changes, so a repeated message does not
        /// invoke the delegates again.
        /// </summary>
        private void handleEchoCancellerConfig(EchoCancellerOperation echoCancellerOperation)
        {
            // Echo-canceller state changes from the network are serialized on echoCancellerLock. The
            // state-change delegates are invoked while the lock is held and must already be set,
            // because they are called without a null check.
            lock (echoCancellerLock)
            {
                if (echoCancellerOperation == EchoCancellerOperation.ENABLE_TWO_WAY_COMMUNICATION)
                {                                            
                    // Goes through the property so that the new state is also persisted to the
                    // registry.
                    if (!TwoWayCommunicationEnabled)
                    {
                        TwoWayCommunicationEnabled = true;
                        twoWayCommunicationStateChange.Invoke(true);
					// Only a client re-enables peer instructor audio in the manikin channel when
					// two-way communication starts.
					if (!IsManikin)
					{
                        disablePeerInstructorAudioInManikinChannel = false;
                    }
				}
                }
                else if (echoCancellerOperation == EchoCancellerOperation.DISABLE_TWO_WAY_COMMUNICATION)
                {
                    // Disabling sets wantsDelayMetrics on VoiceManager before the delegate runs,
                    // and a client restores the peer instructor audio setting captured when this
                    // instance was built.
                    if (TwoWayCommunicationEnabled)
                    {
                        TwoWayCommunicationEnabled = false;

                        VoiceManager.sGet().wantsDelayMetrics = true;
						
                        twoWayCommunicationStateChange.Invoke(false);
					if (!IsManikin)
					{
						VoiceManager.sGet().SetEnableDisablePeerInstructorAudioInManikinChannel(initialDisablePeerInstructorAudioInManikinChannelSetting);
					}
                }
                }
                else if (echoCancellerOperation == EchoCancellerOperation.REPORT_ENABLE_ECHO_CANCELLATION_FAILED)
                {
				// A manikin sends this report (see handleEchoCancellerActivationError); only a
				// client shows the error and turns two-way communication off in its UI.
				if (!IsManikin)
				{
                    // This is modal, so it blocks the thread that handles the message while
                    // holding echoCancellerLock until the user dismisses it.
                    MessageBox.Show(ENABLE_MANIKIN_ECHO_CANCELLER_FAILED_MSG);

                    twoWayCommunicationStateChange.Invoke(false);
                }
            }
                else if (echoCancellerOperation == EchoCancellerOperation.ECHO_CANCELLING_DISABLE)
            {
                // Writes the static directly rather than through EchoCancellingEnabled, so this
                // path does not update the registry value.
                if (useNewEchoCancellation)
                {
                    useNewEchoCancellation = false;

                    VoiceManager.sGet().wantsDelayMetrics = true;
                    echoCancellingStateChange.Invoke(false);
						ClientWarningManager.get().reportTrace("EchoCancellingEnabled=" + useNewEchoCancellation.ToString());
                }
            }
                else if (echoCancellerOperation == EchoCancellerOperation.ECHO_CANCELLING_ENABLE)
            {
                if (!useNewEchoCancellation)
                {
                    useNewEchoCancellation = true;
                    echoCancellingStateChange.Invoke(true);
						ClientWarningManager.get().reportTrace("EchoCancellingEnabled=" + useNewEchoCancellation.ToString());
                }
            }
        }
        }

        /// <summary>
        /// On a manikin each operation is applied to the local mic, speaker, codec or filter and
        /// then passed to volumeChange; on a client the operation is only passed to volumeChange,
        /// apart from tracking noise reduction.
        /// </summary>
        private void handleVolumeConfig(VolumeOpInfo volumeOpInfo)
        {
			if (IsManikin)
			{
				switch (volumeOpInfo.volumeSetting)
				{
                    case VolumeOperations.manikinMicVolumeAdjust:
                        VoiceManager.sGet().Mic.SetMicVolume(volumeOpInfo.volumeLevel);
					    break;
                    case VolumeOperations.manikinSpeakerVolumeAdjust:
                        VoiceManager.sGet().masterSpeaker.SetMasterSpeakerVolume(volumeOpInfo.volumeLevel);
					    break;
                    case VolumeOperations.manikinMuteMic:
                        VoiceManager.sGet().Mic.MuteMic();
					    break;
                    case VolumeOperations.manikinMuteSpeaker:
                        VoiceManager.sGet().masterSpeaker.MuteSpeaker();
					    break;
                    case VolumeOperations.manikinUnMuteMic:
                        VoiceManager.sGet().Mic.UnMuteMic();
					    break;
                    case VolumeOperations.manikinUnMuteSpeaker:
                        VoiceManager.sGet().masterSpeaker.UnMuteSpeaker();
					    break;
				    case VolumeOperations.manikinNoiseReduction:
					    // Level 1 means on; any other level, including 0, means off.
					    bool setting = (volumeOpInfo.volumeLevel == 1);
					    if (useNoiseReduction != setting)
					    {
						    // The property writes the registry and notifies
						    // manikinNoiseReductionChange; the codec and the WebRTC configuration
						    // are then rebuilt in this order to take in the new setting.
						    ManikinNoiseReductionSetting = setting;

						    VoiceManager.sGet().initCodec();

						    VoiceManager.sGet().webRTC_ConfigChanged();

							// Echo back on manikin
							sendConfigUpdate(VolumeOperations.manikinNoiseReduction, (useNoiseReduction ? 1u : 0u));
					    }
					    // Marked even when the value was unchanged, so instructorStateChanged will
					    // report it to later instructor connections.
					    manikinNoiseReductionSettingReceived = true;
					    break;
                    case VolumeOperations.manikinCutOffFreqeuncy:
                        CutOffFrequency = volumeOpInfo.volumeLevel;
					    break;

				    case VolumeOperations.manikinEchoSuppressionLevel:
					    // Local GUI also sent over network with same level, don't bounce it back to client
					    if (EchoSuppressionLevel != (int)volumeOpInfo.volumeLevel)
					    {
						    // Changed only on a difference; the setter persists the level, and the
						    // received flag makes instructorStateChanged report it later.
						    EchoSuppressionLevel = (int)volumeOpInfo.volumeLevel;
						    manikinEchoSuppressionLevelSettingReceived = true;

						    VoiceManager.sGet().webRTC_ConfigChanged();

						    ClientWarningManager.get().reportTrace("EchoSuppressionLevel=" + echoSuppressionLevelNewEchoCancellation.ToString());
					    }
					    break;

                    // Unknown operations are reported, but volumeChange below is still invoked
                    // with them.
                    default:
                        ClientWarningManager.get().reportError("configManager: handleVolumeConfig received unknown volumeOpInfo-value");
					    break;
				}

				// Invoked for every operation on a manikin, including unknown ones; volumeChange
				// must be set beforehand because it is not null-checked.
				volumeChange.Invoke(volumeOpInfo.volumeSetting, volumeOpInfo.volumeLevel);
			}
			else
			{
				volumeChange.Invoke(volumeOpInfo.volumeSetting, volumeOpInfo.volumeLevel);

				// A client mirrors the manikin's noise-reduction state into its own setting and
				// registry so the value survives restarts.
				if (volumeOpInfo.volumeSetting == VolumeOperations.manikinNoiseReduction)
				{
					bool setting = (volumeOpInfo.volumeLevel == 1);
					if (useNoiseReduction != setting)
					{
						ManikinNoiseReductionSetting = setting;
					}
					manikinNoiseReductionSettingReceived = true;
				}
			}
        }

        /// <summary>
        /// Sends an echo-canceller operation only; unlike the volume overload it changes no local
        /// state.
        /// </summary>
        public void sendConfigUpdate(EchoCancellerOperation ecOperation)
        {
			NetDataLib.ContentsData contentsData = buildConfigContentsData();
			ClientServerCommInfo commInfo = new ClientServerCommInfo(CommInfoType.newEchoCancellerOp);
			commInfo.echoCancellerOperation = ecOperation;
			serializeAndSend(contentsData, commInfo);
        }

        /// <summary>
        /// Sends the operation first, then applies the same change locally. The local part runs
        /// even when no TcpManager is registered, so the UI state and registry still update.
        /// </summary>
        public void sendConfigUpdate(VolumeOperations volOp, uint volume)
        {
			NetDataLib.ContentsData contentsData = buildConfigContentsData();
			ClientServerCommInfo commInfo = new ClientServerCommInfo(CommInfoType.manikinVolume);
			commInfo.volumeOpInfo.volumeLevel = volume;
			commInfo.volumeOpInfo.volumeSetting = volOp;
			serializeAndSend(contentsData, commInfo);

			// This notification is in addition to the one the ManikinNoiseReductionSetting setter
			// raises when the value changes.
			if (volOp == VolumeOperations.manikinNoiseReduction)
			{
				if (manikinNoiseReductionChange != null)
				{
					manikinNoiseReductionChange.Invoke();
				}
			}

			switch(volOp)
			{
				case VolumeOperations.manikinSpeakerVolumeAdjust:
					// Any speaker volume adjustment also clears the speaker-muted flag and
					// persists that.
					ManikinSpeakerMuted = false;
					VoiceManager vm = VoiceManager.sGet();
					if (vm.HasLinkBoxChannel)
					{
						vm.LinkBoxSpeakerVolume = (uint)convertPCVolumeToLinkboxVolume(volume);
					}
					if (vm.getDeviceConfiguration().EnableAudioRoute)
					{
						double audioRouteVolume = 0;
						// Guards against division by zero if the range constants are changed; with
						// 0..65535, a volume of 32768 gives about 0.5.
						if (maxVolume > minVolume)
						{
 							audioRouteVolume = (double)((Int64)volume - minVolume) / (maxVolume - minVolume);
						}
						vm.AdjustAudioRouteVolume(audioRouteVolume);
					}
					// The property persists the value to the registry after the link box and audio
					// route have been adjusted.
					ManikinSpeakerVolume = volume;
					break;

				case VolumeOperations.manikinMicVolumeAdjust:
					vm = VoiceManager.sGet();
					if (vm.HasLinkBoxChannel)
					{
						vm.LinkBoxMicVolume = (uint)convertPCVolumeToLinkboxVolume(volume);
					}
					ManikinMicVolume = volume;
					break;

				case VolumeOperations.manikinMuteMic:
					ManikinMicMuted = true;
					vm = VoiceManager.sGet();
					if (vm.HasLinkBoxChannel)
					{
						// Muting is expressed to the link box as volume 0; the PC-side volume
						// value itself is kept, so unmuting can restore it.
						vm.LinkBoxMicVolume = 0;
					}
					break;

				case VolumeOperations.manikinUnMuteMic:
					ManikinMicMuted = false;
					vm = VoiceManager.sGet();
					if (vm.HasLinkBoxChannel)
					{
						// The caller must pass the volume to restore, since unmuting rebuilds the
						// link box level from the volume argument and not from the stored value.
						vm.LinkBoxMicVolume = (uint)ConfigManager.convertPCVolumeToLinkboxVolume(volume);
					}
					break;

				case VolumeOperations.manikinMuteSpeaker:
					ManikinSpeakerMuted = true;
					vm = VoiceManager.sGet();
					if (vm.HasLinkBoxChannel)
					{
						vm.LinkBoxSpeakerVolume = 0;
					}
					if (vm.getDeviceConfiguration().EnableAudioRoute)
					{
						vm.MuteAudioRouteVolume(true);
					}
					break;

				case VolumeOperations.manikinUnMuteSpeaker:
					ManikinSpeakerMuted = false;
					vm = VoiceManager.sGet();
					if (vm.HasLinkBoxChannel)
					{
						vm.LinkBoxSpeakerVolume = (uint)convertPCVolumeToLinkboxVolume(volume);
					}
					if (vm.getDeviceConfiguration().EnableAudioRoute)
					{
						vm.MuteAudioRouteVolume(false);
					}
					break;

                // The cutoff is given to the link box as is, with no 0..10 scaling, and then
                // applied through the property, which sets the filter on a manikin and writes the
                // registry.
                case VolumeOperations.manikinCutOffFreqeuncy:
                    vm = VoiceManager.sGet();
                    if (vm.HasLinkBoxChannel)
                    {
                        vm.LinkBoxCutOffFrequency = volume;
                    }
                    CutOffFrequency = volume;
                    break;

				// Operations not listed here, such as the current-volume reports, are only sent
				// and change nothing locally.
				case VolumeOperations.manikinEchoSuppressionLevel:
					EchoSuppressionLevel = (int)volume;
					manikinEchoSuppressionLevelSettingReceived = true;
					break;
			}
        }

		/// <summary>
		/// Only a client pushes its current quality; on a manikin this does nothing.
		/// </summary>
		public void sendSoundQualityConfigUpdate()
		{
			if( IsManikin == false )
			{
				sendSoundQualityConfigUpdate(SampleRate, BufferSize);
			}
		}

		/// <summary>
		/// Applies the values through setSoundQualitySetting; no packet is built or sent in this
		/// method.
		/// </summary>
		public void sendSoundQualityConfigUpdate(Int32 sampleRate, Int32 bufferSize)
		{
            setSoundQualitySetting(sampleRate, bufferSize);
		}

		public NetDataLib.ContentsData buildConfigContentsData()
		{
			// Every config message is sent as a protobuf payload with an empty formatter version,
			// typed TEXT: the type that processTcpPackets hands to handleConfigParams.
			return new NetDataLib.ContentsData() { mType = NetDataLib.ContentsType.TEXT, mLayoutKind = NetDataLib.LayoutKind.ProtoBuf, mFormatterVersion = "" };
		}

		/// <summary>
		/// Messages are dropped silently while no TcpManager is registered. The sender id comes
		/// from HostNameInfo.GetBonjourAndAliveDataName.
		/// </summary>
		public void serializeAndSend(NetDataLib.ContentsData contentsData, ClientServerCommInfo commInfo)
		{
			if (mTcpManager != null)
			{
				contentsData.SetBinary(SerializeClientServerCommInfo(commInfo));
				DataPacket dataPacket = new DataPacket();
				dataPacket.mSenderId = HostNameInfo.GetBonjourAndAliveDataName();
				dataPacket.mContentsData = contentsData;
				mTcpManager.SendDataPacket(dataPacket);
			}
		}

		/// <summary>
		/// When a manikin connects, a client pushes its whole state: two-way communication, echo
		/// cancellation, sound quality, noise reduction, cutoff, speaker and mic volume, and
		/// echo-suppression level, in that order. A manikin sends nothing here.
		/// </summary>
		public void manikinStateChanged(ConnectionStatus connState)
		{
			if (connState == ConnectionStatus.CONNECTED)
			{
				if (!IsManikin)
				{
					// The delegate is invoked as well as the message sent, so the client's UI
					// shows the state just pushed.
					if (TwoWayCommunicationEnabled)
					{
						sendConfigUpdate(EchoCancellerOperation.ENABLE_TWO_WAY_COMMUNICATION);
						twoWayCommunicationStateChange.Invoke(true);
					}
					else
					{
						sendConfigUpdate(EchoCancellerOperation.DISABLE_TWO_WAY_COMMUNICATION);
						twoWayCommunicationStateChange.Invoke(false);
					}

					if (EchoCancellingEnabled)
					{
						sendConfigUpdate(EchoCancellerOperation.ECHO_CANCELLING_ENABLE);
					}
					else
					{
						sendConfigUpdate(EchoCancellerOperation.ECHO_CANCELLING_DISABLE);
					}
				}

				if (!IsManikin)
				{
					sendSoundQualityConfigUpdate(SampleRate, BufferSize);
					sendConfigUpdate(VolumeOperations.manikinNoiseReduction, (useNoiseReduction ? 1u : 0u));
					sendConfigUpdate(VolumeOperations.manikinCutOffFreqeuncy, CutOffFrequency);
					// Going through sendConfigUpdate also clears the local speaker-muted flag, as
					// it does for every speaker volume adjustment.
					sendConfigUpdate(VolumeOperations.manikinSpeakerVolumeAdjust, ManikinSpeakerVolume);
					sendConfigUpdate(VolumeOperations.manikinMicVolumeAdjust, ManikinMicVolume);
					sendConfigUpdate(VolumeOperations.manikinEchoSuppressionLevel, (uint)echoSuppressionLevelNewEchoCancellation);
				}
			}
		}

		/// <summary>
		/// When an instructor connects, a manikin reports its current hardware mic and speaker
		/// volumes; a client re-applies its rates only when set to HIGH.
		/// </summary>
		public void instructorStateChanged(ConnectionStatus connState)
		{
			if (connState == ConnectionStatus.CONNECTED)
			{
				if (IsManikin)
				{
					uint micVolume = 0;
					uint speakerVolume = 0;
					VoiceManager.sGet().Mic.GetMicVol(ref micVolume);
					VoiceManager.sGet().masterSpeaker.GetMasterSpeakerVolume(ref speakerVolume);
					// The manikin reads the live device volumes into these locals; the values stay
					// 0 if the getters do not write them.
					sendConfigUpdate(VolumeOperations.manikinCurrentMicVolume, micVolume);
					sendConfigUpdate(VolumeOperations.manikinCurrentSpeakerVolume, speakerVolume);

					// Only settings an instructor has previously sent to this manikin are echoed
					// back, so the manikin's startup defaults are not pushed to the instructor.
					if (manikinNoiseReductionSettingReceived)
					{
						sendConfigUpdate(VolumeOperations.manikinNoiseReduction, (useNoiseReduction ? 1u : 0u));
					}
					if (manikinEchoSuppressionLevelSettingReceived)
					{
						sendConfigUpdate(VolumeOperations.manikinEchoSuppressionLevel, (uint)echoSuppressionLevelNewEchoCancellation);
					}
				}
				else if (SoundQualitySetting == SoundQuality.HIGH)
				{
					sendSoundQualityConfigUpdate(SampleRate, BufferSize);
				}
			}
		}

		/// <summary>
		/// Only a manikin reports the failure; the client shows the message in
		/// handleEchoCancellerConfig.
		/// </summary>
		public void handleEchoCancellerActivationError()
		{
			if (IsManikin)
			{
				sendConfigUpdate(EchoCancellerOperation.REPORT_ENABLE_ECHO_CANCELLATION_FAILED);
			}
		}

		/// <summary>
		/// Each setter replaces any previous callback instead of adding to it.
		/// </summary>
		public void setTwoWayCommunicationSettingChangeDelegate(ChangeEchoCancellerState callback)
		{
			twoWayCommunicationStateChange = callback;
		}

		public void setEchoCancellingStateChangeDelegate(ChangeEchoCancellerState callback)
		{
			echoCancellingStateChange = callback;
		}

		public void setVolumeLevelChangeDelegate(ChangeVolumeLevel callback)
		{
			volumeChange = callback;
		}

		public void setManikinNoiseReductionChangeDelegate(ChangeManikinNoiseReduction callback)
		{
			manikinNoiseReductionChange = callback;
		}

		private static byte[] SerializeClientServerCommInfo(ClientServerCommInfo clientServerCommInfo)
		{
			using (MemoryStream stream = new MemoryStream())
			{
				try
				{
					// Uses protobuf-net; any exception is swallowed and null is returned instead
					// of a byte array.
					Serializer.Serialize(stream, clientServerCommInfo);
					return stream.ToArray();
				}
				catch (Exception)
				{
					return null;
				}
			}
		}

		private static ClientServerCommInfo DeserializeClientServerCommInfo(byte[] aData)
		{
			using (MemoryStream stream = new MemoryStream(aData))
			{
				try
				{
					// Returns null when the bytes are not a valid ClientServerCommInfo, and the
					// exception is not rethrown.
					return Serializer.Deserialize<ClientServerCommInfo>(stream);
				}
				catch (Exception)
				{
					return null;
				}
			}
		}

		public string SoundQualitySetting
		{
            set
			{
				// Setting the current value again does nothing. HIGH selects the high-quality rate
				// and buffer size; any other value selects the configured normal ones.
				if (value != soundQualitySetting)
				{
                    // Sample values based on soundQualitySetting
					int sampleRate = NormalSampleRate;
					int bufferSize = NormalBufferSize;

					if (value == SoundQuality.HIGH)
					{
						sampleRate = HighQualitySampleRate;
						bufferSize = HighQualityBufferSize;
					}

					// The rates are updated before soundQualityChange runs so handlers see them;
					// frameInterval is recomputed after the handlers run, so during the callback
					// it still holds the old interval.
					soundQualitySetting = value;

					SampleRate = sampleRate;
					BufferSize = bufferSize;
                    WaveParameters.SAMPLESEC = SampleRate;

					if (soundQualityChange != null)
					{
						soundQualityChange.Invoke();
					}

					// The quality name is stored as a string under SOUND_QUALITY_KEY in the
					// per-user registry key.
					writeRegistry(SOUND_QUALITY_KEY, soundQualitySetting);

					frameInterval = (1000 * BufferSize) / (2*SampleRate);


                    //HIGH QUALITY MODIFICATION
                    if (jbParamsFromSoundQuality)
                    {
                        UpdateJbParamsFromSoundQuality();
                    }
				}
			}
			get
			{
				return soundQualitySetting;
			}
        }

        /// <summary>
        /// Takes raw rates, e.g. from the network, and works out the quality from them: if the
        /// sample rate or the buffer size exceeds the configured normal value the quality is HIGH,
        /// otherwise NORMAL. Nothing happens when both equal the current values.
        /// </summary>
        public void setSoundQualitySetting(Int32 sampleRate, Int32 bufferSize)
        {
			if ((sampleRate != SampleRate) || (bufferSize != BufferSize))
			{
                SampleRate = sampleRate;
                BufferSize = bufferSize;
                
                WaveParameters.SAMPLESEC = SampleRate;

                // Example: with a normal configuration of 8000 Hz and 320, receiving 16000 and 640
                // gives HIGH, while receiving 8000 and 320 gives NORMAL.
                if ((SampleRate > NormalSampleRate) || (BufferSize > NormalBufferSize))
                {
                    soundQualitySetting = SoundQuality.HIGH;
				}
				else
				{
                    soundQualitySetting = SoundQuality.NORMAL;
				}

                if (soundQualityChange != null)
                {
					soundQualityChange.Invoke();
				}

				writeRegistry(SOUND_QUALITY_KEY, soundQualitySetting);

				// Same integer formula as in the constructor; recomputed after the new rates are
				// stored.
				frameInterval = (1000 * BufferSize) / (2*SampleRate);

                //HIGH QUALITY MODIFICATION
                if (jbParamsFromSoundQuality)
                {
                    UpdateJbParamsFromSoundQuality();
                }
			}
        }

        /// <summary>
        /// Copies one jitter-buffer profile into the live fields and then recomputes the values
        /// derived from jBufMaxSize; the border and the maximum prefetch must follow the
        /// jBufMaxSize assignment to use the new size.
        /// </summary>
        public void UpdateJbParamsFromSoundQuality()
        {
            if (soundQualitySetting == SoundQuality.HIGH)
            {
                reorderCompressedFrames = highQualityReorderCompressedFrames;
                jBufMaxSize = highQualityJBufMaxSize;
                jbPrefetchSize = highQualityJbPrefetchSize;
                dynJbPrefetchFromJitter = highQualityDynJbPrefetchFromJitter;
                shrinkToPrefetchDelOldest = highQualityShrinkToPrefetchDelOldest;
                // With the high-quality default of 70 this gives 63; the next line gives (int)(70
                // / 1.4) = 50.
                shrinkToPrefetchBorder = (jBufMaxSize * shrinkToPrefetchStartBorder) / 100;
                maxDynJbPrefetchSize = (Int32)(jBufMaxSize / 1.4);
                compensateLostFrames = highQualityCompensateLostFrames;
            }
            else
            {
                reorderCompressedFrames = lowQualityReorderCompressedFrames;
                jBufMaxSize = lowQualityJBufMaxSize;
                jbPrefetchSize = lowQualityJbPrefetchSize;
                dynJbPrefetchFromJitter = lowQualityDynJbPrefetchFromJitter;
                shrinkToPrefetchDelOldest = lowQualityShrinkToPrefetchDelOldest;
                shrinkToPrefetchBorder = (jBufMaxSize * shrinkToPrefetchStartBorder) / 100;
                maxDynJbPrefetchSize = (Int32)(jBufMaxSize / 1.4);
                compensateLostFrames = lowQualityCompensateLostFrames;
		    }
        }

		public bool InstructorSpeakerMutedSetting
		{
			set
			{
				instructorSpeakerMutedSetting = value;
				// Booleans are stored as the strings "TRUE" or "FALSE"; readRegistryBool treats
				// anything other than exactly "TRUE" as false.
				writeRegistry(INSTRUCTOR_SPEAKER_MUTED_KEY, (value ? "TRUE" : "FALSE"));
			}
			get
			{
				return instructorSpeakerMutedSetting;
			}
		}

        public bool EchoCancellingEnabled
        {
            set
            {
                useNewEchoCancellation = value;
                // Writes the registry on every assignment, even when the value is unchanged.
                writeRegistry(ENABLE_MANIKIN_ECHO_CANCELLER_KEY, (value ? "TRUE" : "FALSE"));
            }
            get
            {
                return useNewEchoCancellation;
            }
        }

        /// <summary>
        /// Persists on every set; handleEchoCancellerConfig and the constructor rely on this setter
        /// and the registry to carry the state across restarts.
        /// </summary>
        public bool TwoWayCommunicationEnabled
        {
            set
            {
                twoWayCommunicationEnabled = value;
                writeRegistry(ENABLE_TWO_WAY_COMMUNICATION_KEY, (value ? "TRUE" : "FALSE"));
            }
            get
            {
                return twoWayCommunicationEnabled;
            }
        }

		public bool ManikinNoiseReductionSetting
		{
			set
			{
				// Acts only on a change: persists the value and then raises
				// manikinNoiseReductionChange if it is set.
				if (useNoiseReduction != value)
				{
					useNoiseReduction = value;
					writeRegistry(ENABLE_MANIKIN_NOISE_REDUCTION_KEY, (value ? "TRUE" : "FALSE"));
					if (manikinNoiseReductionChange != null)
					{
						manikinNoiseReductionChange.Invoke();
					}
				}
			}
			get
			{
                return useNoiseReduction;
            }
        }

        public string ManualConnectAddresses
        {
            set
            {
                // Skips the registry write when the string is unchanged.
                if (manualConnectAddresses != value)
                {
                    manualConnectAddresses = value;
                    writeRegistry(MANUAL_CONNECT_ADDRESSES, manualConnectAddresses);
                }
            }
            get
            {
                return manualConnectAddresses;
            }
        }


        /// <summary>
        /// The volume is stored as a decimal string; the constructor reads it back with
        /// readRegistryUInt.
        /// </summary>
        public UInt32 ManikinMicVolume
        {
            set
            {
                manikinMicVolume = value;
                writeRegistry(MANIKIN_MIC_VOLUME_KEY, value.ToString());
            }
            get
            {
                return manikinMicVolume;
            }
        }

		public bool ManikinMicMuted
		{
            set
			{
				manikinMicMuted = value;
				writeRegistry(MANIKIN_MIC_MUTED_KEY, (value ? "TRUE" : "FALSE"));
			}
            get
			{
				return manikinMicMuted;
			}
		}

        public UInt32 ManikinSpeakerVolume
        {
            set
            {
                manikinSpeakerVolume = value;
				writeRegistry(MANIKIN_SPEAKER_VOLUME_KEY, value.ToString());
            }
            get
            {
                return manikinSpeakerVolume;
            }
        }

		public bool ManikinSpeakerMuted
		{
            set
			{
				manikinSpeakerMuted = value;
				writeRegistry(MANIKIN_SPEAKER_MUTED_KEY, (value ? "TRUE" : "FALSE"));
			}
            get
			{
				return manikinSpeakerMuted;
            }
        }

        public UInt32 CutOffFrequency
        {
		    set
            {
				cutOffFrequency = value;
				// Calls VoiceManager.sGet() on every set, so VoiceManager must be usable whenever
				// the cutoff changes; only a manikin reprograms its high-pass filter.
				if (VoiceManager.sGet().mIsManikin)
				{
					BiQuadFilter.setHiPassFilter(cutOffFrequency);
				}
                writeRegistry(CUTOFF_FREQ_KEY, value.ToString());
            }
            get
            {
                return cutOffFrequency;
            }
            }
        /// <summary>
        /// Backs echoSuppressionLevelNewEchoCancellation and persists every assignment as a decimal
        /// string.
        /// </summary>
        public int EchoSuppressionLevel
		{
			set
			{
				echoSuppressionLevelNewEchoCancellation = value;
				writeRegistry(ECHO_SUPPRESSION_LEVEL_KEY, value.ToString());
			}
			get
			{
				return echoSuppressionLevelNewEchoCancellation;
			}
		}

		public bool readRegistryBool(string key, bool defaultValue)
		{
			string value = readRegistry(key);
			if (value != null)
			{
				// The comparison is exact and case-sensitive: "true" or "True" read as false.
				return value.Equals("TRUE");
			}
			return defaultValue;
		}

		/// <summary>
		/// A missing or non-integer value yields defaultValue; "abc" or an empty string both fall
		/// back.
		/// </summary>
		public int readRegistryInt(string key, int defaultValue)
		{
			string value = readRegistry(key);
			if (value != null)
			{
				int result = 0;
				if (Int32.TryParse(value, out result))
				{
					return result;
				}
			}
			return defaultValue;
		}

		/// <summary>
		/// Negative or out-of-range strings fail UInt32.TryParse and return defaultValue.
		/// </summary>
		public uint readRegistryUInt(string key, uint defaultValue)
		{
			string value = readRegistry(key);
			if (value != null)
			{
				uint result = 0;
				if (UInt32.TryParse(value, out result))
				{
					return result;
				}
			}
			return defaultValue;
		}

		public string readRegistryString(string key, string defaultValue)
		{
			string value = readRegistry(key);
			if (value != null)
			{
				return value;
			}
			return defaultValue;
		}

		/// <summary>
		/// Reads from the per-user key. It returns null when the key or the value is missing or on
		/// any exception; other registry value types are turned into text with ToString.
		/// </summary>
		public string readRegistry(string key)
		{
			string value = null;
			RegistryKey regKey = null;
			try
			{
				regKey = Registry.CurrentUser.OpenSubKey(VCA_REG_KEY);
				// A missing key and a missing value both return null, which the typed readers turn
				// into their default.
				if (regKey == null || regKey.GetValue(key) == null)
				{
					return value;
				}
				if (regKey.GetValue(key, 0) != null)
				{
					value = regKey.GetValue(key, 0).ToString();
				}
			}
			catch (Exception)
			{
			}
			finally
			{
				// Closing in finally releases the handle on every path, including the early return
				// and a swallowed exception.
				if (regKey != null)
					regKey.Close();
			}
			return value;
		}

		/// <summary>
		/// Creates the per-user key on first use and always stores the value as a string; failures
		/// are swallowed, so a failed write leaves the setting unsaved without any error.
		/// </summary>
		public void writeRegistry(string key, string value)
		{
			try
			{
				// Opened writable; without the second argument SetValue would throw on the
				// read-only handle.
				RegistryKey regKey = Registry.CurrentUser.OpenSubKey(VCA_REG_KEY, true);
				if (regKey == null)
				{
					regKey = Registry.CurrentUser.CreateSubKey(VCA_REG_KEY);
				}
				regKey.SetValue(key, value);
				regKey.Close();
			}
			catch (Exception)
			{
			}
		}
    }
}
