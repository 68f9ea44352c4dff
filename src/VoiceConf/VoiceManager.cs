/*
 * Central voice-conference controller, built once through sGet, that ties audio devices, codecs
 * and network transport together for both manikin and instructor roles. Peers found through
 * Bonjour (ProcessBonjourData) or TCP signalling (processTcpPackets) enter mConnectedClients and
 * get a TCP connection, and checkChannelInformation merges their channel lists into mChannels.
 * Outgoing audio leaves through sendMessage or sendMessageToLinkBox. Incoming audio reaches
 * processChat, which gates it by mChannelsData and checkDiscardPacket before handing it to the
 * player. Shared dictionaries use TimedLock, and mChannels is taken before mConnectedClients when
 * both are held. startNetwork must precede sending, Stop tears everything down so sGet then
 * returns null, and the TRACE define keeps System.Diagnostics.Trace calls compiled.
 */
#define TRACE
using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Timers;

using NetDataLib;
using VoiceConfTypes;
using WaveLib.MixerLib;
using Speex;
using OpusDotNet;
using Microsoft.Extensions.Logging;

using WebRTC_CSWrapper;
using WaveLib;
using System.Text.RegularExpressions;
using System.Windows.Input;
using System.Collections.Concurrent;

using Aldetra.Threading;
using System.Runtime.CompilerServices;

namespace VoiceConf
{
    /// <summary>
    /// Implements ILogger only to route library log output into the warning manager trace;
    /// IDisposable is satisfied by an empty Dispose, while real teardown lives in Stop.
    /// </summary>
    public class VoiceManager : IDisposable, ILogger
    {
        /// <summary>
        /// Holds the single instance. It is assigned inside the constructor and cleared by Stop;
        /// together with sDisposed it makes sGet return null after Stop instead of building a fresh
        /// manager.
        /// </summary>
        private static VoiceManager sThis = null;
        private static bool sDisposed = false;
        public static DateTime appStartTime = DateTime.Now;
        /// <summary>
        /// One static keep-alive packet with sequence 0, the Speex codec tag and an empty payload,
        /// reused by every keep-alive tick. sendLinkBoxKeepAliveMessage writes the pending LinkBox
        /// settings into it before each send.
        /// </summary>
        private static SimPacket KEEP_ALIVE_PACKET = new SimPacket(0,SimCodec.SPEEX, new byte[0]);

        public const string MSG_ID_CAI_STATE = "CAI_State";
        private NetDataLib.ClientFacade mClientFacade = null;
        private NetDataLib.ServerFacade mServerFacade = null;
        private NetDataLib.DataTransmitJob mVoiceSendJobChatUDP = null;
        private NetDataLib.DataTransmitJob mVoiceSendJobLinkBoxUDP = null;
        private NetDataLib.DataTransmitJob mVoiceSendJobChatTCP = null;
        private RecordSound recorder;
        private NetDataLib.ServiceData serviceData = null;
        private NetDataLib.SoundData mSoundData = null;
        private string jobNameChat = null;
        private string jobNameTcpChannel = null;
        private string JobNameLinkBoxChat = "LinkBoxChat";
        private ConfigManager configMngr;
        /// <summary>
        /// Keys are case-insensitive. Bonjour entries use the lowercased sender name, LinkBox
        /// entries use the attendee name, and processChat can move an entry keyed by an IP address
        /// to the sender id, so key formats are mixed.
        /// </summary>
        private Dictionary<string, ClientInfo> mConnectedClients = new Dictionary<string, ClientInfo>(StringComparer.OrdinalIgnoreCase); //Key contains machine name, ConnectionStatus, timeReceived. key = machinename.ToLower, remoteInstructors.
        //<Channel, <Clientname, connected/disconnected>>
        //Creating a 2-level structure to distinguish what manikins belong to what channel.getName()
        private TcpManager mTcpManager = null;
        /// <summary>
        /// Outer keys are case-insensitive, but the comparer of each inner attendee dictionary
        /// depends on who built it. addChannel stores a new caller dictionary as is, and
        /// processTcpPackets builds case-insensitive ones.
        /// </summary>
        private Dictionary<string, Dictionary<string, Attendee>> mChannels = new Dictionary<string, Dictionary<string, Attendee>>(StringComparer.OrdinalIgnoreCase);  //Key contains channel name ex "Combined3", element contains registered instructors. key =channelname, mChannelAttendees
        /// <summary>
        /// Maps a sender IP to the sender id when processChat renames an attendee that was keyed by
        /// IP. manikinPresentInChannel consults it, so a manikin still matches under its earlier
        /// IP-based name; the comparer is the default case-sensitive one.
        /// </summary>
        public Dictionary<string, string> mAlteredAttendees = new Dictionary<string, string>();
        /// <summary>
        /// The local channel status table. updateSoundStatus broadcasts its values and the Bonjour
        /// record advertises them, and isChannelOnLine reads them to decide whether incoming audio
        /// for a channel is played at all.
        /// </summary>
        private Dictionary<string, ChannelStatus> mChannelsData = new Dictionary<string, ChannelStatus>(StringComparer.OrdinalIgnoreCase);
        //<Channel, ConnectionStatus>
        //Creating a 2-level structure to distinguish what manikins belong to what channel.
        private string mActiveChannel;
        /// <summary>
        /// Set by callers with setCurrentChannelType; getShouldSendWhenNotSpeaking only honours its
        /// flag while this is LINKBOX.
        /// </summary>
        private ChannelType mChannelType = ChannelType.UNKNOWN;
        private VoiceConfTypes.Delegates.DisplayNewConnectionsCallback displayInstructorConnections;
        private VoiceConfTypes.Delegates.DisplayNewConnectionsCallback displayManikinConnections;
        private VoiceConfTypes.Delegates.DisplayNewConnectionsCallback displayChannelUpdate;
        public VoiceConfTypes.Delegates.DisplayNewConnectionsCallback updateGui;
        public VoiceConfTypes.Delegates.LinkBoxPacketReceivedCallBack linkBoxPacketReceived;
        public VoiceConfTypes.Delegates.ReEvaluateBonjourData reEvaluateBonjourData;
        /// <summary>
        /// Fires every 5000 ms once startNetwork runs, asking ConfigManager to resend sound-quality
        /// settings unless the manager is disposed.
        /// </summary>
        private System.Windows.Forms.Timer mSendUpdatedSoundQualityTimer = null;

        /// <summary>
        /// Per-attendee playback volume; GetAttendeeVolume inserts a default of 1.0 the first time
        /// an unknown name is read.
        /// </summary>
        private Dictionary<string, float> mAttendeeVolume = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Per-channel volume with the same lazy 1.0 default. GetChannelVolumeFromAttendee takes
        /// the lowest value across an attendee's channels.
        /// </summary>
        private Dictionary<string, float> mChannelVolume = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// When true, processChat returns before looking at a packet, so every incoming voice
        /// stream is dropped; it does not affect sending.
        /// </summary>
        private bool mIsSpeakerMuted;

        public VolumeMeter volumeMeter;
        /// <summary>
        /// Exposed through the getter and setter below; nothing in this class reads it otherwise.
        /// </summary>
        private int muteMicThresholdLevel = 300;

        /// <summary>
        /// Channel numbers handed out by GetFirstAvailableChannelNumber, always in the range 0 to
        /// MAXCHANNELS - 1.
        /// </summary>
        private List<int> usedChannels;
        private static Form formHandle;

        //------
        public const int MAXCHANNELS = 8;

        /// <summary>
        /// Compared with the packet's formatter type cast to int in processChat, only to decide
        /// whether the receive-timing trace runs.
        /// </summary>
        private const int SPEEX_FORMATTER_TYPE = 2048;

        private System.Windows.Forms.Timer soundStatusTimer;

        public DeviceConf mAudioDeviceConfiguration;
        public bool UseGain;
        public Speaker masterSpeaker = null;
        public MicPhone Mic = null;
        public PlaySnd player;

        public bool useAutoMicMute;
        public bool useAutoSpeakerMute;


        public string localMachineName;
        public string localTrivialName;

        /// <summary>
        /// Starts from the configuration and can be switched by ChangeToManikin. sendMessage checks
        /// both this flag and configMngr.IsManikin, and the two can differ after a switch.
        /// </summary>
        public bool mIsManikin = false;
        public string myType;		/*Manikin or Instructor.*/
        /// <summary>
        /// A machine-wide named manual-reset event, so other processes see it. It is Set while a
        /// file plays on the LinkBox channel and Reset in ResetStatusAfterPlayingWav.
        /// </summary>
        public EventWaitHandle speakEvent;

        // Voice codec for reduction
        public Speex.EchoCanceller echoCanceller = null;
        public Speex.SoundPreprocessor soundPreprocessor = null;
        public Speex.SoundCompressor speexCompressor = null;
        /// <summary>
        /// One Speex decoder per sender, created lazily by getSpeexDecompressor and emptied by
        /// initSpeex so new settings apply to decoders built afterwards.
        /// </summary>
        private Dictionary<string, Speex.SoundDecompressor> speexDecompressors = new Dictionary<string, Speex.SoundDecompressor>(StringComparer.OrdinalIgnoreCase);
        public OpusDotNet.OpusEncoder opusCompressor = null;
        public OpusDotNet.OpusEncoder opusCompressorLinkBox = null;
        /// <summary>
        /// One Opus decoder per sender, created lazily by getOpusDecompressor and emptied by
        /// initOpus.
        /// </summary>
        private Dictionary<string, OpusDotNet.OpusDecoder> opusDecompressors = new Dictionary<string, OpusDotNet.OpusDecoder>(StringComparer.OrdinalIgnoreCase);

        public WebRTC_VoiceEngine webrtc_voe = new WebRTC_VoiceEngine();
        /// <summary>
        /// Set by webRTC_ConfigChanged and cleared at the start of updateWebRTCInit, so it marks a
        /// pending engine reinitialisation.
        /// </summary>
        public bool newWebRTCInitRequired = false;

        public bool wantsDelayMetrics = false;

        //Send to manikin controls
        public bool useDirectedUDP = ConfigManager.useDirectedUDP;
        /// <summary>
        /// When true, startPlaying skips the main playback on an instructor; manikins always play.
        /// </summary>
        public bool disablePlayback = ConfigManager.disablePlayback;
        public string audioUdpPort;
        public string linkBoxAudioUdpPort;

        /// <summary>
        /// The constructor overrides this from the two-way communication setting. While it is true,
        /// checkDiscardPacket drops a manikin's audio when the local user is recording to that same
        /// manikin.
        /// </summary>
        public bool muteManikinAudioWhenSpeaking = false;

        public bool WLAN_DisableBackgroundScan = ConfigManager.WLAN_DisableBackgroundScan;
        public bool WLAN_EnableMultimediaStreaming = ConfigManager.WLAN_EnableMultimediaStreaming;


        /// <summary>
        /// Drives the second discard rule in checkDiscardPacket and can be changed at run time
        /// through SetEnableDisablePeerInstructorAudioInManikinChannel.
        /// </summary>
        private bool disablePeerInstructorAudioInManikinChannel = ConfigManager.disablePeerInstructorAudioInManikinChannel;

        /// <summary>
        /// Pre-incremented in sendMessage, so the first packet carries 1. After uint.MaxValue it
        /// wraps to 0, and the receiving processChat traces sequence 0 as a wrap-around.
        /// </summary>
        uint sendAudioSeqNo = 0;
        /// <summary>
        /// Post-incremented in sendMessageToLinkBox, so LinkBox audio packets start at 0.
        /// </summary>
        uint sendLBAudioSeqNo = 0;
        /// <summary>
        /// DateTime.Now.Millisecond gives a value from 0 to 999. It is sent as mSequenceEndNumber
        /// with every chat packet, so a receiver can tell one sending session from another.
        /// </summary>
        int sendSessionNumber;
        /// <summary>
        /// Receive and send timestamps used only to print the interval between consecutive packets
        /// in the RX10 and TX30 traces.
        /// </summary>
        DateTime lastSpeexReceiveTime;
        DateTime lastSpeexSendTime;

        public event Action<KeyValuePair<string, string>> MessageEvent;
        public event Action<Attendee> AttendeeAlteredEvent;

        /// <summary>
        /// Cached by getLinkBox2ndGenChannelName, so HasLinkBoxChannel becomes true only after that
        /// getter has run with a known local machine name.
        /// </summary>
        string linkBoxChannelName = null;
        /// <summary>
        /// Created lazily by StartLinkBoxKeepAlive and set back to null by StopLinkBoxKeepAlive, so
        /// a later start builds a new timer.
        /// </summary>
        System.Timers.Timer linkBoxKeepAlive;

        /// <summary>
        /// Channel and type saved by PlayFileOnceOnLinkBoxChannel and restored by
        /// ResetStatusAfterPlayingWav after the file finishes.
        /// </summary>
        String previousActiveChannel = null;
        ChannelType previousChannelType;

        public bool HasLinkBoxChannel { get { return linkBoxChannelName != null; } }

        /// <summary>
        /// The three LinkBox settings are one-shot. A value set here is copied into the next
        /// keep-alive packet and then reset to null, so each change is sent once.
        /// </summary>
        public uint? LinkBoxCutOffFrequency { get; set; }
        public uint? LinkBoxSpeakerVolume { get; set; }
        public uint? LinkBoxMicVolume { get; set; }
        public delegate void PlayFinishedHandler(Object sender);
        public event PlayFinishedHandler PlayFinished;
        /// <summary>
        /// Only effective while the current channel type is LINKBOX; getShouldSendWhenNotSpeaking
        /// returns false in every other type.
        /// </summary>
        bool shouldSendWhenNotSpeaking = false;

        /// <summary>
        /// One-shot callback set by RequestManualConnection. processTcpPackets calls it for each
        /// packet, and it clears itself once the awaited IP answers.
        /// </summary>
        private Action<string, string> resolveNameForIp;
        /// <summary>
        /// Changing it through AcceptRandomClients re-evaluates Bonjour data. checkIfWantedClient
        /// lets unknown clients through when it is true.
        /// </summary>
        private bool acceptRandomClients;
        /// <summary>
        /// Host name to IP of instructors that signalled over TCP without being known. The first IP
        /// recorded for a host is kept.
        /// </summary>
        private Dictionary<string, string> connectBack;
        /// <summary>
        /// Host name to preferred IP. RemovePreferredIP clears the whole table when any entry holds
        /// the given IP.
        /// </summary>
        private Dictionary<string, string> preferredIP;
        /// <summary>
        /// Host names or bare IPs, filled only while allowOnlyWantedClients is on.
        /// checkIfWantedClient compares Bonjour items against it.
        /// </summary>
        private List<string> WantedClientsList;

        public static Form VoiceConfForm
        {
            get { return formHandle; }
            set { formHandle = value; }
        }

        /// <summary>
        /// Before the recorder exists or after Stop has cleared it, this reports a status with
        /// every flag false instead of throwing.
        /// </summary>
        public RecordingStatus RecordingStatus
        {
            get
            {
                if (recorder != null)
                {
                    return recorder.RecordingStatus;
                }
                else
                {
                    return new RecordingStatus(false, false, false);
                }
            }
        }
        public int getMuteMicThresholdLevel()
        {
            return this.muteMicThresholdLevel;
        }

        public void setMuteMicThresholdLevel(int newLevel)
        {
            this.muteMicThresholdLevel = newLevel;
        }

        public VolumeMeter getVolumeMeter()
        {
            return this.volumeMeter;
        }

        /// <summary>
        /// Private, so sGet is the only way to build the manager. The steps run in order: config,
        /// names, network facades, devices, the named event, codecs, and then callbacks.
        /// </summary>
        private VoiceManager()
		{
            // Millisecond of the current time, 0 to 999, used as the session tag for outgoing
            // packets.
            sendSessionNumber = DateTime.Now.Millisecond;
            lastSpeexReceiveTime = DateTime.Now;
            lastSpeexSendTime = DateTime.Now;

            connectBack = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            preferredIP = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            WantedClientsList = new List<string>();

            // Assigned before the rest of the set-up, so code reached from inside the constructor
            // that calls sGet gets this instance rather than starting a second construction.
            sThis = this;
            configMngr = ConfigManager.sGet();
            mIsManikin = configMngr.IsManikin;
            audioUdpPort = configMngr.getAudioUdpPort();
            linkBoxAudioUdpPort = configMngr.getLinkBoxAudioUdpPort();

            string muteManikinAudioWhenSpeakingStr = ConfigManager.muteManikinAudioWhenSpeaking;
            if (muteManikinAudioWhenSpeakingStr != null)
            {
                // Boolean.Parse accepts only true or false, ignoring case and surrounding white
                // space; any other text throws FormatException out of the constructor.
                muteManikinAudioWhenSpeaking = Boolean.Parse(muteManikinAudioWhenSpeakingStr);
            }

            //override to false if two way communiation is enabled.
            if (configMngr.TwoWayCommunicationEnabled)
            {
                // Whatever was parsed above, the final value comes from the two-way setting: false
                // when two-way communication is on, true otherwise.
                muteManikinAudioWhenSpeaking = false;
            }
            else
            {
                muteManikinAudioWhenSpeaking = true;
            }

            localMachineName = getLocalMachineName();
            if (!mIsManikin)
            {
                localTrivialName = StringTranslations.You;
            }
            else
            {
                localTrivialName = localMachineName;
            }

            myType = (mIsManikin) ? "Manikin" : "Instructor";
            //Setup ForVCA for the local machine type
            mDNSForVCA.get().LocalService.VcaType = myType;
            // Republishes the local Bonjour record so peers see the new VcaType right away.
            mDNSForVCA.get().RefreshLocalService();

            mServerFacade = NetDataLib.ServerFacade.sGet();
            // Marks the shared server facade as ready before any send job is added in
            // startNetwork.
            mServerFacade.mReadyToSend = true;
            mClientFacade = NetDataLib.ClientFacade.sGet();

            mAudioDeviceConfiguration = new DeviceConf();

            //Create new Player and Recorder instance.
            player = new PlaySnd(this, mAudioDeviceConfiguration.outputDevice,
                mAudioDeviceConfiguration.audioRouteOutputDevice);

            // The player is built first so the recorder can be handed it through registerPlayer
            // below.
            recorder = new RecordSound(this, mAudioDeviceConfiguration.inputDevice);

            recorder.registerPlayer(player);

            masterSpeaker = new Speaker(mAudioDeviceConfiguration.outputDevice.ToString(), mAudioDeviceConfiguration.audioRouteOutputDevice.ToString());

            Mic = new MicPhone(mAudioDeviceConfiguration.inputDevice.ToString());

            volumeMeter = new VolumeMeter();

            // Line-in is selected only for manikins configured for it; instructors keep the
            // device's default source.
            if (mIsManikin && ConfigManager.UseAudioSourceLineIn)
            {
                Mic.selectInputSource(MicPhone.INPUT_SOURCE.LINE_IN);
            }
            if (mIsManikin)
            {
                Mic.SetMicVolume(configMngr.getConfigMicVolume());
            }

            //Indicate voice traffic to other application (PTT)
            usedChannels = new List<int>();

            try
            {
                // OpenExisting throws WaitHandleCannotBeOpenedException when no process has
                // created the event yet, and the catch then creates it unsignalled with manual
                // reset.
                speakEvent = EventWaitHandle.OpenExisting("INSTRUCTORVOICEAPPLICATIONSPEAKEVENT");
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                speakEvent = new EventWaitHandle(false, EventResetMode.ManualReset, "INSTRUCTORVOICEAPPLICATIONSPEAKEVENT");
            }

            // For Voice compression

            initCodec();
            // initCodec runs first and passes echoCanceller to the preprocessor. No code here
            // assigns that public field, so it holds whatever an outside caller set, possibly
            // null.
            initWebRTC();

            // Setup call backs
            recorder.PlayFinished += OnPlayFinished;
            // The recorder and the player both report finished playback to OnPlayFinished, and
            // player packets for a channel go to OnPacketReceieved, which can start LinkBox
            // recording.
            player.PlayFinished += OnPlayFinished;
            player.PacketReceieved += OnPacketReceieved;

            configMngr.InitCutOffFrequency();

        }

        /// <summary>
        /// Left empty; Stop performs the real teardown and sets the disposed flag.
        /// </summary>
        public void Dispose()
        {

        }

        // Called when speakers need to be reinstantiated
        public bool reinitiateMasterSpeaker()
        {
            // unMute speaker in Windows !!!!
            // this will otherwise corrupt the config file
            if (configMngr.IsManikin)
            {
                // On a manikin, every output and input device is unmuted first. An exception here
                // is logged and ignored, so the speaker is still rebuilt.
                try
                {
                    NetDataLib.Log.Info("reinitiateMasterSpeaker");
                    AudioSetupHelper.UnmuteAllDevices(false);
                    AudioSetupHelper.UnmuteAllDevices(true);
                }
                catch (Exception e)
                {
                    NetDataLib.Log.Error(e, "Exception when unmuting devices");
                }
            }

            // The old Speaker is disposed before the new one is made on the currently configured
            // output and audio-route devices. The method always returns true.
            masterSpeaker.Dispose();
            masterSpeaker = new Speaker(mAudioDeviceConfiguration.outputDevice.ToString(),
                mAudioDeviceConfiguration.audioRouteOutputDevice.ToString());

            return true;
        }

        /// <summary>
        /// Called when mic need to be reinstantiated
        /// When there is no microphone available, there is still some data sent.
        /// if so, first stop that mic !!
        /// /// </summary>
        public bool reinitiateMic()
        {
            // unMute speaker in Windows !!!!
            // this will otherwise corrupt the config file
            if (configMngr.IsManikin)
            {
                // Same unmute step as reinitiateMasterSpeaker; a failure is logged and the
                // microphone is rebuilt anyway.
                try
                {
                    NetDataLib.Log.Info("reInitiateMic");
                    AudioSetupHelper.UnmuteAllDevices(false);
                    AudioSetupHelper.UnmuteAllDevices(true);
                }
                catch (Exception e)
                {
                    NetDataLib.Log.Error(e, "Exception when unmuting devices");
                }
            }

            // set the mic
            Mic.Dispose();
            // The new microphone uses the current input device. The line-in source and the volume
            // that the constructor applies for manikins are not applied again here.
            Mic = new MicPhone(mAudioDeviceConfiguration.inputDevice.ToString());

            return true;
        }

        /// <summary>
        /// Repeats the constructor's role-dependent set-up: names, type, Bonjour VcaType, and
        /// manikin microphone source and volume. mSoundData, built by startNetwork, keeps the
        /// manikin flag it was created with.
        /// </summary>
        public void ChangeToManikin(bool isManikin)
        {
            mIsManikin = isManikin;

            localMachineName = getLocalMachineName();
            if (!mIsManikin)
            {
                localTrivialName = StringTranslations.You;
            }
            else
            {
                localTrivialName = localMachineName;
            }

            myType = (mIsManikin) ? "Manikin" : "Instructor";
            //Setup ForVCA for the local machine type
            mDNSForVCA.get().LocalService.VcaType = myType;
            mDNSForVCA.get().RefreshLocalService();

            if (mIsManikin && ConfigManager.UseAudioSourceLineIn)
            {
                Mic.selectInputSource(MicPhone.INPUT_SOURCE.LINE_IN);
            }
            if (mIsManikin)
            {
                Mic.SetMicVolume(configMngr.getConfigMicVolume());
            }

        }

        /// <summary>
        /// Frame sizes are ConfigManager.BufferSize / 2, so a BufferSize of 640 gives 320. Only the
        /// value "opus", matched exactly, selects Opus; any other value, null included, builds
        /// Speex.
        /// </summary>
        public void initCodec()
        {
            if (ConfigManager.useNoiseReduction)
            {
                // The preprocessor is created only when noise reduction is configured; otherwise
                // soundPreprocessor keeps its earlier value.
                soundPreprocessor = new Speex.SoundPreprocessor(ConfigManager.BufferSize / 2,
                    ConfigManager.SampleRate, ConfigManager.EchoSupressionAmount,
                    ConfigManager.NoiseSuppressionAmount,
                    echoCanceller, false, ConfigManager.useNoiseReduction);
            }

            if (ConfigManager.Compression == "opus")
            {
                initOpus();
            }
            else
            {
                initSpeex();
            }
        }

        /// <summary>
        /// Initiate the WebRTC VoiceEngine
        /// </summary>
        public void initWebRTC()
        {
            // Create must precede Init. A non-zero Init result is reported as an error, but
            // construction goes on with the engine in whatever state Init left it.
            webrtc_voe.Create();

            if (webrtc_voe.Init(ConfigManager.echoDelayCorrectionActiveNewEchoCancellation,
                ConfigManager.echoSuppressionLevelNewEchoCancellation,
                ConfigManager.noiseSuppressionActiveNewEchoCancellation,
                ConfigManager.noiseSuppressionLevelNewEchoCancellation) != 0)
            {
                NetDataLib.ClientWarningManager.get().reportError("Failed initializing echo canceller");
            }
        }

        public void webRTC_ConfigChanged()
        {
            newWebRTCInitRequired = true;
        }

        /// <summary>
        /// Differs from initWebRTC in taking noise suppression from useNoiseReduction, 1 or 0,
        /// rather than from the new-echo-cancellation setting. The pending flag is cleared first,
        /// even if Init then fails.
        /// </summary>
        public void updateWebRTCInit()
        {
            newWebRTCInitRequired = false;

            int noiseSuppression = ConfigManager.useNoiseReduction ? 1 : 0;

            if (webrtc_voe.Init(ConfigManager.echoDelayCorrectionActiveNewEchoCancellation,
                ConfigManager.echoSuppressionLevelNewEchoCancellation,
                noiseSuppression,
                ConfigManager.noiseSuppressionLevelNewEchoCancellation) != 0)
            {
                NetDataLib.ClientWarningManager.get().reportError("Failed initializing echo canceller");
            }
            NetDataLib.ClientWarningManager.get().reportTrace("Reinitialized WebRTC: Echo delay correction=" +
                ConfigManager.echoDelayCorrectionActiveNewEchoCancellation.ToString() +
                " Noise suppression=" +
                noiseSuppression.ToString() +
                " Echo suppression level=" +
                ConfigManager.echoSuppressionLevelNewEchoCancellation.ToString() +
                " TwoWayCommunicationEnabled=" +
                ConfigManager.twoWayCommunicationEnabled.ToString() +
                " EchoCancellingEnabled=" +
                ConfigManager.useNewEchoCancellation.ToString());
        }

        private void initSpeex()
        {
            // Clearing the decoders forces getSpeexDecompressor to build new ones with the current
            // BufferSize and enhancement setting.
            speexCompressor = new Speex.SoundCompressor(ConfigManager.BufferSize / 2, ConfigManager.CompressionQuality);
            speexDecompressors.Clear();
        }

        private void initOpus()
        {
            // Two mono encoders at the configured sample rate with identical settings, one for the
            // chat stream and one for the LinkBox stream, so the streams do not share encoder
            // state.
            opusCompressor = new OpusDotNet.OpusEncoder(OpusDotNet.Application.VoIP, ConfigManager.SampleRate, 1);
            opusCompressorLinkBox = new OpusDotNet.OpusEncoder(OpusDotNet.Application.VoIP, ConfigManager.SampleRate, 1);
            opusCompressor.ExpectedPacketLoss = ConfigManager.opusExpectedPacketLossPercentage;
            opusCompressor.FEC = ConfigManager.opusUseInbandFEC;
            opusCompressor.VBR = ConfigManager.opusUseUnconstrainedVBR;
            opusCompressor.DTX = ConfigManager.opusDtxEnabled;
            opusCompressor.Complexity = ConfigManager.opusComplexity;

            opusCompressorLinkBox.ExpectedPacketLoss = ConfigManager.opusExpectedPacketLossPercentage;
            opusCompressorLinkBox.FEC = ConfigManager.opusUseInbandFEC;
            opusCompressorLinkBox.VBR = ConfigManager.opusUseUnconstrainedVBR;
            opusCompressorLinkBox.DTX = ConfigManager.opusDtxEnabled;
            opusCompressorLinkBox.Complexity = ConfigManager.opusComplexity;

            opusDecompressors.Clear();
        }

        /// <summary>
        /// Can be called to fetch a decompressor for a specific peer. This is useful when each 
        /// peer has it's own codec instance. We don't use that feature at the moment. They are 
        /// disposed when a sessiono is deleted. If no matching codec is available, it will be created
        /// For speex the compression ratio can be changed at run-time.
        /// </summary>
        /// <param name="senderId"></param>
        /// <returns></returns>
        public Speex.SoundDecompressor getSpeexDecompressor(string senderId)
        {
            // Lazily creates one decoder per sender id, with keys compared case-insensitively. The
            // dictionary is not locked, so concurrent first packets from a new sender meet here
            // unguarded.
            Speex.SoundDecompressor decomp;
            speexDecompressors.TryGetValue(senderId, out decomp);

            if (decomp == null)
            {
                decomp = new Speex.SoundDecompressor(ConfigManager.BufferSize / 2,
                    ConfigManager.UseSpeexPerceptualEnhancement);
                speexDecompressors.Add(senderId, decomp);
            }

            return decomp;
        }

        /// <summary>
        /// The Opus counterpart of getSpeexDecompressor: mono at the configured sample rate,
        /// created on first use per sender.
        /// </summary>
        public OpusDotNet.OpusDecoder getOpusDecompressor(string senderId)
        {
            OpusDotNet.OpusDecoder decomp;
            opusDecompressors.TryGetValue(senderId, out decomp);

            if (decomp == null)
            {
                decomp = new OpusDotNet.OpusDecoder(ConfigManager.SampleRate, 1);
                opusDecompressors.Add(senderId, decomp);
            }
            return decomp;
        }

        public void startNetwork()
        {
            // WLAN tuning is best effort. initWLan must return 1 before background scan or
            // streaming mode are touched, and any other result only traces and continues with the
            // network set-up.
            WLan aWLanCommunicate = new WLan();
            NetDataLib.ClientWarningManager.get().reportTrace("WLanApi initializing");

            // First time I need to initialize the wlanlibrary
            if (aWLanCommunicate.initWLan() == 1)
            {
                NetDataLib.ClientWarningManager.get().reportTrace("WLanApi initialized");

                if (WLAN_DisableBackgroundScan)
                {

                    if (aWLanCommunicate.setBackgroundScanEnabled(false) == 1)
                    {
                        NetDataLib.ClientWarningManager.get().reportTrace("setBackgroundScanEnabled returned true");

                    };
                }
                if (WLAN_EnableMultimediaStreaming)
                {

                    if (aWLanCommunicate.setStreamingMediaModeEnabled(true) == 1)
                    {
                        NetDataLib.ClientWarningManager.get().reportTrace("setStreamingMediaModeEnabled returned true");
                    }
                }

                if (aWLanCommunicate.GetBackgroundScanEnabled() == 0)
                {
                    NetDataLib.ClientWarningManager.get().reportTrace("GetBackgroundScanEnabled returned false");
                }

                if (aWLanCommunicate.GetStreamingModeEnabled() == 1)
                {
                    NetDataLib.ClientWarningManager.get().reportTrace("GetStreamingModeEnabled returned true");
                }
            }
            else
            {
                NetDataLib.ClientWarningManager.get().reportTrace("Could not initialize WLanApi");
            }

            // These job names must be set before addSendJob, AddReceiverJob or Stop use them, so
            // those calls depend on startNetwork having run.
            jobNameChat = "VChatChannel";
            jobNameTcpChannel = "VCTcpChannel";

            // Creates mTcpManager and starts listening. The status timer below calls
            // updateSoundStatus, which skips sending while mTcpManager is null.
            StartConnectionListener();
            // Drops any receive connections left on the shared client facade before the new jobs
            // are registered.
            mClientFacade.RemoveAllConnections();

            mClientFacade.SetReceiveContentFilter(227u);

            //Prepare provider
            serviceData = new NetDataLib.ServiceData();
            serviceData.mName = "VoiceConfService";
            serviceData.mContentsType = ContentsType.SOUND;

            // Advertises three formatter types for the sound service, which is then linked to the
            // configured broadcast address.
            serviceData.mFormatterTypeList = new NetDataLib.FormatterType[3];
            serviceData.mFormatterTypeList[0] = NetDataLib.FormatterType.BASIC_STEREO;
            serviceData.mFormatterTypeList[1] = NetDataLib.FormatterType.BASIC_STEREO_COMP;
            serviceData.mFormatterTypeList[2] = NetDataLib.FormatterType.BASIC_STEREO_1ST_GEN_LINKBOX;

            mServerFacade.AddTransportationLink(ConfigManager.BroadcastAddress, serviceData);

            // mSoundData describes this machine in every status and connect packet. It exists only
            // after this point, so the setSenderIs* methods and establishChannelConnection need
            // startNetwork first.
            mSoundData = new NetDataLib.SoundData();
            mSoundData.mSender = getLocalMachineName();
            mSoundData.mSenderIsManikin = mIsManikin;
            // Initial first-gen LinkBox flag comes from the audio-route setting;
            // setSenderIsManikinWithFirstGenLinkbox can change it later.
            mSoundData.mSenderIsManikinWithFirstGenLinkbox = getDeviceConfiguration().EnableAudioRoute;

            // WinForms timers tick on the UI message loop. Every 5000 ms they rebroadcast channel
            // status and ask for a sound-quality config update.
            soundStatusTimer = new System.Windows.Forms.Timer();
            soundStatusTimer.Tick += new EventHandler(soundStatusTimer_Tick);
            soundStatusTimer.Interval = 5000;
            soundStatusTimer.Start();

            mSendUpdatedSoundQualityTimer = new System.Windows.Forms.Timer();
            mSendUpdatedSoundQualityTimer.Interval = 5000;
            mSendUpdatedSoundQualityTimer.Tick += new EventHandler(sendUpdatedSoundQuality);
            mSendUpdatedSoundQualityTimer.Start();

            mClientFacade.SetLocalAddress(IPAddress.Any);
        }

        /// <summary>
        /// Lazily builds the instance on first call. Once Stop has set sDisposed, this returns
        /// null, so callers after shutdown must handle null.
        /// </summary>
        public static VoiceManager sGet()
        {
            if (sThis == null && sDisposed == false)
            {
                sThis = new VoiceManager();
            }

            return sThis;
        }

        public static Boolean isDisposed()
        {
            return (sDisposed);
        }

        //Getters for VoiceManager functions.
        public Dictionary<string, Dictionary<string, Attendee>> getChannels()
        {
            return mChannels;
        }
        public string getLocalMachineName()
        {
            return NetDataLib.HostNameInfo.GetActualComputerName();
        }

        /// <summary>
        /// Timer handler that stops forwarding sound-quality updates once the manager is disposed.
        /// </summary>
        private void sendUpdatedSoundQuality(Object sender, EventArgs eventArgs)
        {
            if (!VoiceManager.isDisposed())
            {
                configMngr.sendSoundQualityConfigUpdate();
            }
        }

        //This function is kinda slow! Tried to check with isRecording() and isManikinPresentInChannel() but 
        //mConnectedClients and mChannels contains different name formatting, hard to check for correct channel 
        //since connectedClient key is like: host name , IP address. Check on name when modifying!
        private bool manikinPresentInChannel(string channel, out string manikinName)
        {
            // Nested scan: for each attendee in the channel, every connected manikin is checked,
            // matching on its sender name or on its entry in mAlteredAttendees. The first hit
            // returns true with the lowercased attendee name; a lock timeout is traced and yields
            // false.
            manikinName = "";
            bool found = false;
            try
            {
                using (TimedLock.Lock(mChannels))
                {
                    if (mChannels.Count > 0 && mChannels.ContainsKey(channel) && mChannels[channel].Keys != null)
                    {
                        Dictionary<string, Attendee> attendeeList = mChannels[channel];

                        foreach (KeyValuePair<string, Attendee> attendeePair in attendeeList)
                        {
                            string foundManikinName = attendeePair.Value.getName();
                            if (foundManikinName != null)
                            {
                                foundManikinName = foundManikinName.ToLower();
                            }
                            using (TimedLock.Lock(mConnectedClients))
                            {
                                foreach (KeyValuePair<string, ClientInfo> connectedClient in mConnectedClients)
                                {
                                    string connectedManikinName = connectedClient.Value.clientSoundInfo.mSender;
                                    if (connectedManikinName != null)
                                    {
                                        connectedManikinName = connectedManikinName.ToLower();
                                    }
                                    if (connectedClient.Value.clientSoundInfo.mSenderIsManikin)
                                    {
                                        // Example: attendee "Sim1" matches a connected manikin
                                        // whose sender is "sim1", or one whose sender maps to
                                        // "sim1" in mAlteredAttendees.
                                        if (foundManikinName.Equals(connectedManikinName, StringComparison.OrdinalIgnoreCase) ||
                                            (mAlteredAttendees.ContainsKey(connectedManikinName) && 
                                             foundManikinName.Equals(mAlteredAttendees[connectedManikinName], StringComparison.OrdinalIgnoreCase)))
                                        {
                                            found = true;
                                            manikinName = foundManikinName;
                                            break;
                                        }
                                    }
                                }
                            }
                            if (found)
                            {
                                break;
                            }
                        }
                    }
                }
            }
            catch (Aldetra.Threading.LockTimeoutException lockException)
            {
                NetDataLib.ClientWarningManager.get().reportTrace("manikinPresentInChannel(), lock timeout" + lockException.Message);
            }
            if (found)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// A null channel is ignored. While Stop is running, the per-channel status broadcast and
        /// the Bonjour refresh are skipped, and the LinkBox keep-alive stops whenever the LinkBox
        /// channel name is removed.
        /// </summary>
        public void removeChannelData(string channel)
        {
            if (channel == null || mChannelsData == null)
            {
                return;
            }
            using (Aldetra.Threading.TimedLock.Lock(mChannelsData))
            {
                if (mChannelsData.ContainsKey(channel))
                {
                    mChannelsData.Remove(channel);
                    // Stop removes every channel in turn, so skipping the broadcast here avoids
                    // one status packet per channel during shutdown.
                    if (!stopping)
                    {
                        updateSoundStatus();
                        mDNSForVCA.get().LocalService.Channels = getSoundDataList();
                        mDNSForVCA.get().RefreshLocalService();
                    }
                }
            }
            // Runs even when the channel had no status entry, so removing the LinkBox channel
            // always stops its keep-alive timer.
            if (channel == getLinkBox2ndGenChannelName())
            {
                StopLinkBoxKeepAlive();
            }
        }

        /// <summary>
        /// Adds the channel or updates its status byte, then broadcasts over TCP and republishes
        /// Bonjour while still holding the mChannelsData lock.
        /// </summary>
        public void setChannelData(string channel, int status)
        {
            using (Aldetra.Threading.TimedLock.Lock(mChannelsData))
            {
                if (mChannelsData.ContainsKey(channel) == false)
                {
                    //If the channel does not exist, add the channel
                    ChannelStatus chanData = new ChannelStatus();
                    chanData.mName = channel;
                    //2 = unset, 0 = disabled, 1 = enabled
                    chanData.mStatus = (byte)status;
                    mChannelsData.Add(channel, chanData);
                }
                else
                {
                    //If it does exist, just update the status
                    mChannelsData[channel].mStatus = (byte)status;
                }
                updateSoundStatus();
                mDNSForVCA.get().LocalService.Channels = getSoundDataList();
                mDNSForVCA.get().RefreshLocalService();
            }
        }

        public bool isChannelOnLine(string channel)
        {
            bool bRet = false;
            using (Aldetra.Threading.TimedLock.Lock(mChannelsData))
            {
                // Only status 1 counts as online. A null or unknown channel, or a status of 0 or
                // 2, returns false, and processChat then drops that channel's audio.
                if (channel != null && mChannelsData.Count > 0 && mChannelsData.ContainsKey(channel))
                {
                    //1 = enabled
                    bRet = mChannelsData[channel].mStatus == 1;
                }
            }
            return (bRet);
        }

        public ChannelStatus[] getSoundDataList()
        {
            try
            {
                // Returns a copied array, so callers can iterate without the lock. A lock timeout
                // is traced and yields an empty array rather than null.
                using (Aldetra.Threading.TimedLock.Lock(mChannelsData))
                {
                    Dictionary<string, ChannelStatus>.ValueCollection valueColl = mChannelsData.Values;
                    ChannelStatus[] chanDatas = new ChannelStatus[valueColl.Count];
                    valueColl.CopyTo(chanDatas, 0);
                    return chanDatas;
                }
            }
            catch (Aldetra.Threading.LockTimeoutException lockException)
            {
                NetDataLib.ClientWarningManager.get().reportTrace("getSoundDataList(), lock timeout" + lockException.Message);
            }
            return new ChannelStatus[0];
        }

        //Used by UI or Recorder to find the path to send address for a specific channel.
        public string[] getSendList()
        {
            // Builds the receivers array. Element 0 is the active channel, possibly null, followed
            // by the attendee keys of that channel; for "Combined3" with attendees a and b the
            // result is ["Combined3", "a", "b"]. processChat reads element 0 as the channel.
            ArrayList names = new ArrayList();

            using (Aldetra.Threading.TimedLock.Lock(mChannels))
            {
                if (mActiveChannel != null && mChannels.Count > 0 && mChannels.ContainsKey(mActiveChannel) && mChannels[mActiveChannel].Keys != null)
                    names.AddRange(mChannels[mActiveChannel].Keys);
            }

            // With no active channel or no attendees the array holds just one element, the active
            // channel itself.
            string[] sendToClients = new string[names.Count + 1];
            sendToClients[0] = mActiveChannel;
            names.CopyTo(sendToClients, 1);

            return sendToClients;
        }

        public void setActiveChannel(String name)
        {
            mActiveChannel = name;
        }

        /// <summary>
        /// Searches every channel and returns the attendee from the first dictionary, in
        /// enumeration order, that holds the name; null when none does.
        /// </summary>
        public Attendee getAttendee(string name)
        {
            using (Aldetra.Threading.TimedLock.Lock(mChannels))
            {
                foreach (Dictionary<string, Attendee> attLst in mChannels.Values)
                {
                    Attendee retVal = null;
                    if (attLst.TryGetValue(name, out retVal))
                        return retVal;
                }
            }
            return null;
        }

        /// <summary>
        /// Matches the type string "Manikin" exactly. An unknown channel gives an empty list, not
        /// null.
        /// </summary>
        public List<Attendee> getManikinAttendeeList(string channelName)
        {
            List<Attendee> manikinList = new List<Attendee>();
            using (Aldetra.Threading.TimedLock.Lock(mChannels))
            {
                Dictionary<string, Attendee> attLst = null;
                if (mChannels.TryGetValue(channelName, out attLst))
                {
                    foreach (Attendee att in attLst.Values)
                    {
                        if (att.getType() == "Manikin")
                        {
                            manikinList.Add(att);
                        }
                    }
                }
            }
            return manikinList;
        }

        public String getActiveChannel()
        {
            return mActiveChannel;
        }

        public void setCurrentChannelType(ChannelType channelType)
        {
            mChannelType = channelType;
        }

        public ChannelType getCurrentChannelType()
        {
            return mChannelType;
        }

        public void setShouldSendWhenNotSpeaking(bool shouldSend)
        {
            shouldSendWhenNotSpeaking = shouldSend;
        }

        /// <summary>
        /// True only when the flag is set and the current channel type is LINKBOX.
        /// </summary>
        public bool getShouldSendWhenNotSpeaking()
        {
            if (getCurrentChannelType() == ChannelType.LINKBOX &&
            shouldSendWhenNotSpeaking)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        //Register delegate calls for GUI callbacks.
        public void setInstructorConnectionDelegate(VoiceConfTypes.Delegates.DisplayNewConnectionsCallback callback)
        {
            displayInstructorConnections = callback;
        }

        public void setManikinConnectionDelegate(VoiceConfTypes.Delegates.DisplayNewConnectionsCallback callback)
        {
            displayManikinConnections = callback;
        }

        public void setChannelUpdateDelegate(VoiceConfTypes.Delegates.DisplayNewConnectionsCallback callback)
        {
            displayChannelUpdate = callback;
        }

        public void setGuiUpdateDelegate(VoiceConfTypes.Delegates.DisplayNewConnectionsCallback callback)
        {
            updateGui = callback;

        }

        public void setLinkBoxPacketReceivedDelegate(VoiceConfTypes.Delegates.LinkBoxPacketReceivedCallBack callback)
        {
            linkBoxPacketReceived = callback;
        }

        public void setReEvaluateBonjourDataDelegate(VoiceConfTypes.Delegates.ReEvaluateBonjourData callback)
        {
            reEvaluateBonjourData = callback;
        }

        /// <summary>
        /// A new name stores the caller's dictionary by reference. An existing name is cleared and
        /// refilled in place, so code that still holds that inner dictionary sees the new
        /// attendees.
        /// </summary>
        public void addChannel(string name, Dictionary<string, Attendee> attendees)
        {
            using (Aldetra.Threading.TimedLock.Lock(mChannels))
            {
                if (!mChannels.ContainsKey(name))
                {
                    mChannels.Add(name, attendees);
                }
                else
                {
                    // Refilling keeps the existing dictionary's comparer, which may differ from
                    // the comparer of the incoming one.
                    Dictionary<string, Attendee> channel = mChannels[name];
                    channel.Clear();
                    foreach (KeyValuePair<string, Attendee> atd in attendees)
                    {
                        channel.Add(atd.Key, atd.Value);
                    }
                }
            }
        }

        /// <summary>
        /// The channel number is released and the status entry removed even when no attendee
        /// dictionary existed under that name.
        /// </summary>
        public void removePrivateChannel(string name, int channelNumber)
        {
            using (Aldetra.Threading.TimedLock.Lock(mChannels))
            {
                if (mChannels.ContainsKey(name))
                {
                    mChannels.Remove(name);
                }
            }
            ReleaseChannelNumber(channelNumber);
            removeChannelData(name);

        }
        /// <summary>
        /// Missing channels or attendees are ignored silently.
        /// </summary>
        public void removeChannelAttendee(string channel, string attendee)
        {
            using (Aldetra.Threading.TimedLock.Lock(mChannels))
            {
                if (mChannels.ContainsKey(channel))
                {
                    Dictionary<string, Attendee> channelAttendees = mChannels[channel];
                    if (channelAttendees.ContainsKey(attendee))
                    {
                        channelAttendees.Remove(attendee);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when the attendee is new, its status changed, or it was promoted to
        /// Manikin. Only a status change refreshes its IP, and an unknown channel returns false
        /// without creating anything.
        /// </summary>
        public bool updateChannelAttendee(string channel, string attendee, int status, string type, string address, string calledBy)//could contain lower/upper mix!!
        {
            bool hasChanged = false;
            using (Aldetra.Threading.TimedLock.Lock(mChannels))
            {
                if (mChannels.ContainsKey(channel))
                {
                    Dictionary<string, Attendee> channelAttendees = mChannels[channel];
                    Attendee newAttendee = null;

                    if (attendee != null)
                    {
                        // Attendee keys are stored lowercased, so a name reported as "Host1" is
                        // kept as "host1" in every channel.
                        attendee = attendee.ToLower();
                    }

                    // A new attendee is not in the dictionary yet; the assignment further down is
                    // what inserts it.
                    if (!channelAttendees.ContainsKey(attendee))
                    {
                        newAttendee = new Attendee(attendee, status, type, address);
                        hasChanged = true;
                    }
                    else if (channelAttendees[attendee].getStatus() != status)
                    {
                        // The existing Attendee object is mutated in place, so holders of that
                        // reference see the new status and IP.
                        newAttendee = channelAttendees[attendee];
                        newAttendee.setStatus(status);
                        newAttendee.setIP(address);
                        channelAttendees[(attendee)] = newAttendee;
                        hasChanged = true;
                    }
                    else
                    {
                        newAttendee = channelAttendees[attendee];
                    }

                    if (newAttendee != null)
                    {
                        // Example: with prefix P and attendee "host1", the channel "P host1",
                        // compared ignoring case, makes host1 a Manikin even if it reported itself
                        // as Instructor.
                        if (channel.StartsWith(ConfigManager.linkBoxG2ChannelNamePrefix) &&
                            newAttendee.getType() != "Manikin" &&
                            channel.Equals(ConfigManager.linkBoxG2ChannelNamePrefix + " " + attendee, StringComparison.InvariantCultureIgnoreCase))
                        {
                            newAttendee.setType("Manikin");
                            hasChanged = true;
                        }

                        if (ConfigManager.logSignalling)
                        {
                            NetDataLib.ClientWarningManager.get().reportTrace(String.Format(__Function() + " attendees updated: attendee: " + attendee + " status: " + status.ToString() + " address: " + address + " called by: " + calledBy));
                        }
                        // Reached for new, changed and unchanged attendees alike, and the method
                        // returns from inside the lock.
                        channelAttendees[(attendee)] = newAttendee;
                        return hasChanged;
                    }
                }
            }
            return hasChanged;
        }


        //Get all liveInstructors and manikins
        public Dictionary<string, ClientInfo> getAliveInstructors()
        {
            // "Alive" means present in mConnectedClients; connectionStatus is not checked, so
            // CONNECTING entries are included.
            Dictionary<string, ClientInfo> instructorList = new Dictionary<string, ClientInfo>(StringComparer.OrdinalIgnoreCase);
            using (Aldetra.Threading.TimedLock.Lock(mConnectedClients))
            {
                foreach (KeyValuePair<string, ClientInfo> client in mConnectedClients)
                {
                    if (!client.Value.clientSoundInfo.mSenderIsManikin)
                    {
                        instructorList.Add(client.Key, client.Value);
                    }
                }
            }
            return instructorList;
        }

        /// <summary>
        /// The break stops after the first match, so the result holds at most one remote second-gen
        /// LinkBox instructor.
        /// </summary>
        public Dictionary<string, ClientInfo> getAliveRemoteLinkBoxInstructors()
        {
            Dictionary<string, ClientInfo> instructorList = new Dictionary<string, ClientInfo>(StringComparer.OrdinalIgnoreCase);
            using (Aldetra.Threading.TimedLock.Lock(mConnectedClients))
            {
                foreach (KeyValuePair<string, ClientInfo> client in mConnectedClients)
                {
                    if (client.Value.clientSoundInfo.mSenderIsManikinWithSecondGenLinkbox && !client.Value.clientSoundInfo.mSenderIsManikin)
                    {
                        instructorList.Add(client.Key, client.Value);
                        // Example: two matching instructors in the table still give a one-entry
                        // result, whichever the enumeration reaches first.
                        break;
                    }
                }
            }
            return instructorList;
        }
        /// <summary>
        /// Same single-entry rule for instructors running a first-gen LinkBox.
        /// </summary>
        public Dictionary<string, ClientInfo> getAliveARInstructors()
        {
            Dictionary<string, ClientInfo> instructorList = new Dictionary<string, ClientInfo>(StringComparer.OrdinalIgnoreCase);
            using (Aldetra.Threading.TimedLock.Lock(mConnectedClients))
            {
                foreach (KeyValuePair<string, ClientInfo> client in mConnectedClients)
                {
                    if (client.Value.clientSoundInfo.mSenderIsManikinWithFirstGenLinkbox && !client.Value.clientSoundInfo.mSenderIsManikin)
                    {
                        instructorList.Add(client.Key, client.Value);
                        break;
                    }
                }
            }

            return instructorList;
        }

        /// <summary>
        /// Same single-entry rule for instructors running a virtual manikin.
        /// </summary>
        public Dictionary<string, ClientInfo> getAliveVirtualManikinInstructors()
        {
            Dictionary<string, ClientInfo> instructorList = new Dictionary<string, ClientInfo>(StringComparer.OrdinalIgnoreCase);
            using (Aldetra.Threading.TimedLock.Lock(mConnectedClients))
            {
                foreach (KeyValuePair<string, ClientInfo> client in mConnectedClients)
                {
                    if (client.Value.clientSoundInfo.mSenderIsVirtualManikin && !client.Value.clientSoundInfo.mSenderIsManikin)
                    {
                        instructorList.Add(client.Key, client.Value);
                        break;
                    }
                }
            }
            return instructorList;
        }

        /// <summary>
        /// Every manikin entry, whatever its connection status, keyed as in mConnectedClients.
        /// </summary>
        public Dictionary<string, ClientInfo> getAliveManikins()
        {
            Dictionary<string, ClientInfo> manikinList = new Dictionary<string, ClientInfo>(StringComparer.OrdinalIgnoreCase);
            using (Aldetra.Threading.TimedLock.Lock(mConnectedClients))
            {
                foreach (KeyValuePair<string, ClientInfo> client in mConnectedClients)
                {
                    if (client.Value.clientSoundInfo.mSenderIsManikin)
                    {
                        if (ConfigManager.logSignalling)
                        {
                            NetDataLib.ClientWarningManager.get().reportTrace(__Function() +
                            " add: " + client.Value.clientSoundInfo.mSender);
                        }
                        manikinList.Add(client.Key, client.Value);
                    }
                }
            }
            return manikinList;
        }

        /// <summary>
        /// Get connected clients, connected instructors and connected manikins
        /// </summary>
        /// <returns></returns>
        public ArrayList getConnectedClients()
        {
            // Unlike the siblings below, this returns the boxed key-value pairs rather than just
            // the keys, and only for CONNECTED clients.
            ArrayList clientList = new ArrayList();
            using (Aldetra.Threading.TimedLock.Lock(mConnectedClients))
            {
                foreach (KeyValuePair<string, ClientInfo> client in mConnectedClients)
                {
                    if (client.Value.connectionStatus == ConnectionStatus.CONNECTED)
                    {
                        clientList.Add(client);
                    }
                }
            }
            return clientList;
        }

        /// <summary>
        /// Get connected clients, connected instructors and connected manikins
        /// </summary>
        /// <returns></returns>
        public ArrayList getConnectedInstructors()
        {
            ArrayList instructorList = new ArrayList();
            using (Aldetra.Threading.TimedLock.Lock(mConnectedClients))
            {
                foreach (KeyValuePair<string, ClientInfo> client in mConnectedClients)
                {
                    if (!client.Value.clientSoundInfo.mSenderIsManikin && client.Value.connectionStatus == ConnectionStatus.CONNECTED)
                    {
                        instructorList.Add(client.Key);
                    }
                }
            }
            return instructorList;
        }

        /// <summary>
        /// Get connected clients, connected instructors and connected manikins
        /// </summary>
        /// <returns></returns>
        public ArrayList getConnectedARInstructors()
        {
            // Only the first-gen LinkBox or virtual flag is tested here, not mSenderIsManikin, and
            // only CONNECTED entries are returned.
            ArrayList instructorList = new ArrayList();
            using (Aldetra.Threading.TimedLock.Lock(mConnectedClients))
            {
                foreach (KeyValuePair<string, ClientInfo> client in mConnectedClients)
                {
                    if (client.Value.clientSoundInfo.mSenderIsManikinWithFirstGenLinkbox || client.Value.clientSoundInfo.mSenderIsVirtualManikin)
                    {
                        if (client.Value.connectionStatus == ConnectionStatus.CONNECTED)
                        {
                            instructorList.Add(client.Key);
                        }
                    }
                }
            }
            return instructorList;
        }

        /// <summary>
        /// Get connected clients, connected instructors and connected manikins
        /// </summary>
        /// <returns></returns>
        public ArrayList getConnectedManikins()
        {
            // Returns keys, so isRecordingToManikin's Contains check compares against the
            // mConnectedClients key format.
            ArrayList manikinList = new ArrayList();
            using (Aldetra.Threading.TimedLock.Lock(mConnectedClients))
            {
                foreach (KeyValuePair<string, ClientInfo> client in mConnectedClients)
                {
                    if (client.Value.clientSoundInfo.mSenderIsManikin && client.Value.connectionStatus == ConnectionStatus.CONNECTED)
                    {
                        manikinList.Add(client.Key);
                    }
                }
            }

            return manikinList;
        }
        public void removeConnectedManikins()
        {
            ArrayList list = new ArrayList();
            using (Aldetra.Threading.TimedLock.Lock(mConnectedClients))
            {
                foreach (KeyValuePair<string, ClientInfo> client in mConnectedClients)
                {
                    if (client.Value.clientSoundInfo.mSenderIsManikin &&
                        client.Value.connectionStatus == ConnectionStatus.CONNECTED)
                    {
                        // IPs are collected under the lock, and the connections are closed only
                        // after it is released.
                        list.Add(client.Value.ipAddress);
                    }
                }
            }

            foreach (string ipadr in list)
            {
                // Each manikin IP is closed up to twice; the second close is tried only if the
                // first succeeded, matching the 1st and 2nd connection log texts.
                if (mTcpManager.CloseClientIP(ipadr))
                {
                    if (ConfigManager.logAudioRouting)
                    {
                        NetDataLib.ClientWarningManager.get().reportTrace(
                            string.Format(@"Closing 1st connection to manikin IP {0} success", ipadr));
                    }
                    if (mTcpManager.CloseClientIP(ipadr))
                    {
                        if (ConfigManager.logAudioRouting)
                        {
                            NetDataLib.ClientWarningManager.get().reportTrace(
                                string.Format(@"Closing 2nd connection to manikin IP {0} success", ipadr));
                        }
                    }
                    else
                    {
                        if (ConfigManager.logAudioRouting)
                        {
                            NetDataLib.ClientWarningManager.get().reportTrace(
                                string.Format(@"Closing 2nd connection to manikin IP {0} failed", ipadr));
                        }
                    }
                }
                else
                {
                    if (ConfigManager.logAudioRouting)
                    {
                        NetDataLib.ClientWarningManager.get().reportTrace(
                            string.Format(@"Closing 1st connection to manikin IP {0} failed", ipadr));
                    }
                }
            }
        }

        /// <summary>
        /// The scheme test ignores case. A tcp address sets the chat TCP job, udp plus isLinkBox
        /// sets the LinkBox job, and any other udp address sets the chat UDP job. Other schemes do
        /// nothing, and each call replaces the stored job reference.
        /// </summary>
        public void addSendJob(string adr, Boolean isLinkBox)
        {
            if (mServerFacade == null)
            {
                return;
            }

            if (adr.ToLower().StartsWith("tcp"))
            {
                Trace(ConfigManager.logSignalling, String.Format(@"addSendJob tcp: " + adr));
                mVoiceSendJobChatTCP
                    = mServerFacade.AddSendJob(jobNameChat, adr,
                    null, null, NetDataLib.FormatterType.NONE, false, -1, false, serviceData, false);
            }
            //Send to Link Box directly    
            else if (adr.ToLower().StartsWith("udp") && isLinkBox)
            {
                Trace(ConfigManager.logSignalling, String.Format(@"addSendJob udp Link Box: " + adr));
                // Only the LinkBox job uses its own job name and passes true as the final
                // argument; the chat jobs share jobNameChat.
                mVoiceSendJobLinkBoxUDP
                    = mServerFacade.AddSendJob(JobNameLinkBoxChat, adr,
                    null, null, NetDataLib.FormatterType.NONE, false, -1, false, serviceData, true);
            }
            else if (adr.ToLower().StartsWith("udp"))
            {
                Trace(ConfigManager.logSignalling, String.Format(@"addSendJob udp: " + adr));
                mVoiceSendJobChatUDP
                    = mServerFacade.AddSendJob(jobNameChat, adr,
                    null, null, NetDataLib.FormatterType.NONE, false, -1, false, serviceData, false);
            }
        }

        public void AddReceiverJob(string addr, Boolean isLinkBoxJob)
        {
            Trace(ConfigManager.logSignalling, String.Format(@"AddReceiverJob " + addr));
            if (mClientFacade == null)
            {
                return;
            }

            // Chat and LinkBox receive jobs both deliver to processChat; only the job name and the
            // LinkBox flag differ.
            mClientFacade.AddReceiveJob(addr,
                isLinkBoxJob ? JobNameLinkBoxChat : jobNameChat, new NetDataLib.DataPacketDelegate(processChat),
                false, IPAddress.Any, NetDataLib.FormatterType.NONE, isLinkBoxJob);
        }

        private void AddTcpConnection(string addr, string remoteName)
        {
            if (addr != null && remoteName != getLocalMachineName())
            {
                Uri uri = new Uri(ConfigManager.TCP_CONFIG_STR + addr + ConfigManager.TCP_PORT_STR);

                mTcpManager.Connect(uri);
            }
        }

        public void StartConnectionListener()
        {
            /* Lets accept all our interfaces*/
            string listenUri = ConfigManager.TCP_CONFIG_STR + IPAddress.Any.ToString() + ConfigManager.TCP_PORT_STR;

            // Every TCP payload goes to processTcpPackets. The handlers are attached after
            // listening starts, and the manager is registered with ConfigManager so it can send
            // config packets.
            mTcpManager = new TcpManager(new ByteArrayFromDelegate(processTcpPackets));
            mTcpManager.StartSetupSocket(new Uri(listenUri));
            mTcpManager.ConnectionAdded += new TcpManager.ConnectionChangedHandler(OnConnectionAdded);
            mTcpManager.ConnectionLost += new TcpManager.ConnectionChangedHandler(OnConnectionLost);
            mTcpManager.ConnectionFailed += new TcpManager.ConnectionChangedHandler(mTcpManager_ConnectionFailed);
            configMngr.registerTcpManager(mTcpManager);
        }

        /// <summary>
        /// A failed connect is treated like a loss, and updatedClientStatus removes the client.
        /// </summary>
        private void mTcpManager_ConnectionFailed(string ip)
        {
            Trace(true, "Failed connecting to client. Diconnecting from IP: " + ip);
            updatedClientStatus(ip, ConnectionStatus.DISCONNECTED);
        }

        /// <summary>
        /// The 500 ms sleep blocks the thread that raised the event before the client is marked
        /// connected and directed UDP jobs may be added.
        /// </summary>
        private void OnConnectionAdded(string ip)
        {
            //Give sender 500ms to start acception connections
            System.Threading.Thread.Sleep(500);

            Trace(true, "Connection to client succeeded. IP: " + ip);
            AddWantedClient(ip);
            if (ConfigManager.logSignalling)
            {
                NetDataLib.ClientWarningManager.get().reportTrace(string.Format(@"{0} IP: {1} CONNECTED", __Function(), ip));
            }
            updatedClientStatus(ip, ConnectionStatus.CONNECTED);
            if (ConfigManager.logSignalling)
            {
                dumpConnectionStatusInfo();
            }
        }

        /// <summary>
        /// Marks the client disconnected, which removes it from mConnectedClients and re-evaluates
        /// Bonjour data.
        /// </summary>
        private void OnConnectionLost(string ip)
        {
            Trace(true, "Connection to client was lost. IP: " + ip);
            if (ConfigManager.logSignalling)
            {
                NetDataLib.ClientWarningManager.get().reportTrace(string.Format(@"{0} IP: {1} DISCONNECTED", __Function(), ip));
            }
            updatedClientStatus(ip, ConnectionStatus.DISCONNECTED);
            if (ConfigManager.logSignalling)
            {
                dumpConnectionStatusInfo();
            }
        }

        public void forceDisplayManikinConnections()
        {
            if (displayManikinConnections != null)
            {
                displayManikinConnections.Invoke();
                NetDataLib.ClientWarningManager.get().reportTrace("forceDisplayManikinConnections: displayManikinConnections performed");
            }
            else
            {
                NetDataLib.ClientWarningManager.get().reportTrace("forceDisplayManikinConnections: displayManikinConnections was Null !!");
            }
        }

        /// <summary>
        /// Diagnostic dump of clients, TCP sockets, connected manikins and UDP job counters. It
        /// calls getConnectedManikins while holding the mConnectedClients lock.
        /// </summary>
        public void dumpConnectionStatusInfo()
        {
            NetDataLib.ClientWarningManager.get().reportTrace("-------------------------Connection Status Dump start----------------------------");
            using (Aldetra.Threading.TimedLock.Lock(mConnectedClients))
            {
                // Debug start
                foreach (KeyValuePair<string, ClientInfo> client in mConnectedClients)
                {
                    NetDataLib.ClientWarningManager.get().reportTrace("ClientInfo:");
                    NetDataLib.ClientWarningManager.get().reportTrace(
						@"Key: " + client.Key +
                        " ipadress: " + client.Value.ipAddress +
                        " connectionStatus " + client.Value.connectionStatus +
                        " sender: " + client.Value.clientSoundInfo.mSender +
                        " isManikin: " + client.Value.clientSoundInfo.mSenderIsManikin);

                    if (client.Value.clientSoundInfo != null && client.Value.clientSoundInfo.mChannelStatus != null)
                    {
                        foreach (ChannelStatus channelStatus in client.Value.clientSoundInfo.mChannelStatus)
                        {
                            NetDataLib.ClientWarningManager.get().reportTrace("channel name: " + channelStatus.mName + " channel status: " + channelStatus.mStatus);
                        }
                    }
                }
                // Requires mTcpManager, so it must not run before startNetwork.
                NetDataLib.ClientWarningManager.get().reportTrace("Tcp connection status: Connected = " + mTcpManager.IsConnected() +
                    " ready to receive = " + mTcpManager.IsReadyToReceive() + " ready to send = " + mTcpManager.IsReadyToSend());

                NetDataLib.ClientWarningManager.get().reportTrace("TCP Clients:");
                foreach (NetDataLib.SocketReceiver receiver in mTcpManager.getClientList())
                {
                    NetDataLib.ClientWarningManager.get().reportTrace("Socket remote endpoint: " + receiver.GetSocket().RemoteEndPoint.ToString() +
                        " local endpoint: " + receiver.GetSocket().LocalEndPoint.ToString() + " Connected = " + receiver.GetSocket().Connected +
                        " received " + receiver.GetReceiveCounter());
                }

                NetDataLib.ClientWarningManager.get().reportTrace("Connected manikins: ");
                foreach (string s in getConnectedManikins())
                {
                    NetDataLib.ClientWarningManager.get().reportTrace(s);
                }

                // The UDP send counters appear only once a chat UDP job exists; the receive job is
                // looked up by name on the client facade.
                if (mVoiceSendJobChatUDP != null)
                {
                    NetDataLib.ClientWarningManager.get().reportTrace("Udp Send connection status: No of jobs = " + mVoiceSendJobChatUDP.GetJobData().mJobsTotalCounter +
                        " name = " + mVoiceSendJobChatUDP.GetJobData().mName + " sent = " + mVoiceSendJobChatUDP.GetJobData().mSendTotalCounter +
                        " received = " + mVoiceSendJobChatUDP.GetJobData().mReceiveTotalCounter);
                }
                NetDataLib.DataTransmitJob rcvJob = mClientFacade.GetJob(jobNameChat);
                if (rcvJob != null)
                {
                    NetDataLib.ClientWarningManager.get().reportTrace("Udp Receive connection status: No of jobs = " + rcvJob.GetJobData().mJobsTotalCounter +
                        " name = " + rcvJob.GetJobData().mName + " sent = " + rcvJob.GetJobData().mSendTotalCounter +
                        " received = " + rcvJob.GetJobData().mReceiveTotalCounter +
                        " errors = " + rcvJob.GetTotalReceiveErrorCount());
                }

                // debug stop
            }
            NetDataLib.ClientWarningManager.get().reportTrace("============================Connection Status Dump end============================");
        }

        /// <summary>
        /// Adds the LinkBox as CONNECTING if its name is unknown, then moves it to CONNECTED by IP,
        /// which with useDirectedUDP adds send and receive jobs on the LinkBox port.
        /// </summary>
        public void enableLinkBoxUDPConnection(Attendee attendee)
        {
            using (Aldetra.Threading.TimedLock.Lock(mConnectedClients))
            {
                // An existing entry is left untouched, but the status update below still applies
                // to whichever entry has the attendee's IP.
                if (!mConnectedClients.ContainsKey(attendee.getName()))
                {
                    //Only one manikin1 , we always want to send to ip adress without further clientInforamtion.
                    ClientInfo info = new ClientInfo();
                    info.connectionStatus = ConnectionStatus.CONNECTING;
                    info.ipAddress = attendee.getIP();
                    info.clientSoundInfo = new SoundData();
                    info.clientSoundInfo.mSender = attendee.getName();
                    info.clientSoundInfo.mSenderIsManikin = attendee.getType().Equals("Manikin", StringComparison.OrdinalIgnoreCase); ;
                    info.isLinkBox = true;
                    mConnectedClients.Add(attendee.getName(), info);
                }
            }
            // updatedClientStatus changes only an entry whose status differs, so calling this
            // twice for one LinkBox does nothing the second time.
            updatedClientStatus(attendee.getIP(), ConnectionStatus.CONNECTED);
        }

        /// <summary>
        /// Removes the entry only; send and receive jobs and channel membership are not touched.
        /// </summary>
        public void disableLinkBoxUDPConnection(string attendeeName)
        {
            using (Aldetra.Threading.TimedLock.Lock(mConnectedClients))
            {
                if (mConnectedClients.ContainsKey(attendeeName))
                {
                    mConnectedClients.Remove(attendeeName);
                }
            }
        }

        //VCA uses Tcp connection to transfer data. TcpManager monitors connections and invokes ConnectionAdded &
        //ConnectionLost delegate functions to notify VoiceManager when they appear and disappear.
        //VoiceConfBonjourManager need to continously poll the VCA specitific Bonjour Zeroconf registered service for the 
        //Bonjour announced VCA service name to verify that a VCA Manikin or Instructor is connected or not. 
        //NOTE that 2 parallell meeting sessions will both poll Bonjour Zeroconf service and (maybe) same connection.
        //There is a QA instructor Bonjour service reset button in ConfAudioPage that can be used for cleanup -
        //it cleans VoiceManager and VoiceConfBonjourManager.
        private bool updatedClientStatus(string ip, ConnectionStatus newStatus)
        {
            // A null IP returns false. Otherwise the first client with this IP and a different
            // status is changed, and the return value is true only for a manikin or instructor; a
            // LinkBox change notifies the GUI but returns false.
            if (ip == null || mConnectedClients == null)
            {
                return false;
            }

            Boolean bManikin = false;
            Boolean bInstructor = false;
            Boolean bLinkBox = false;
            using (Aldetra.Threading.TimedLock.Lock(mConnectedClients))
            {
                foreach (KeyValuePair<string, ClientInfo> client in mConnectedClients)
                {
                    // An unchanged status matches nothing, so repeated CONNECTED events add no
                    // duplicate UDP jobs.
                    if (client.Value.ipAddress == ip && client.Value.connectionStatus != newStatus) //Remember IP is unique client key
                    {
						client.Value.connectionStatus = newStatus;

                        // Classification order is manikin, then LinkBox, then instructor; a
                        // LinkBox entry flagged as a manikin is treated as a manikin.
                        if (client.Value.clientSoundInfo.mSenderIsManikin)
                        {
                            bManikin = true;
                        }
                        else if (client.Value.isLinkBox)
                        {
                            bLinkBox = true;
                        }
                        else
                        {
                            bInstructor = true;
                        }

                        //Cleanup if a client dies (power off)
                        if (newStatus == ConnectionStatus.DISCONNECTED)
                        {
                            // Removing an entry invalidates the foreach enumerator, so the break
                            // below must follow every change. For an instructor, its UDP send
                            // destination is deleted before reEvaluateBonjourData, which may add
                            // it back.
                            NetDataLib.ClientWarningManager.get().reportTrace("Removing disconnected client: " + client.Key + " ip: " + client.Value.ipAddress);
                            mConnectedClients.Remove(client.Key);
                            // Before re-evaluating, which may add the client and its send address again.
                            if (bInstructor) mServerFacade.DeleteFromSendJob(jobNameChat, ConfigManager.UDP_CONFIG_STR + ip + audioUdpPort);

                            // Invoked without a null check, so setReEvaluateBonjourDataDelegate
                            // must have run before any client disconnects.
                            reEvaluateBonjourData();
                        }

                        // Only with useDirectedUDP does a newly connected client get its own UDP
                        // send and receive jobs, using the LinkBox port for LinkBox entries.
                        if (newStatus == ConnectionStatus.CONNECTED && useDirectedUDP)
                        {
                            //If sender sends directed UDP connect, connect back
                            NetDataLib.ClientWarningManager.get().reportTrace("Add Directed UDP Send Receive client: " + client.Key + " ip: " + client.Value.ipAddress);
                            addUdpSendReceiveAddr(client.Value.ipAddress, client.Value.isLinkBox);
                        }
                        break;
                    }
                }
            }

            // GUI callbacks and ConfigManager notifications run after the lock is released.
            if (bManikin)
            {
                if (displayManikinConnections != null)
                {
                    displayManikinConnections();
                }
                configMngr.manikinStateChanged(newStatus);
            }
            else if (bLinkBox)
            {
                if (displayManikinConnections != null)
                {
                    displayManikinConnections();
                }
                configMngr.manikinStateChanged(newStatus);
            }
            if (bInstructor)
            {
                if (displayInstructorConnections != null)
                {
                    displayInstructorConnections();
                }
                configMngr.instructorStateChanged(newStatus);
            }
            return bManikin || bInstructor;
        }

        public void addUdpSendReceiveAddr(string ipAddress, Boolean isLinkBox)
        {
            string uri = ConfigManager.UDP_CONFIG_STR + ipAddress + (isLinkBox ? linkBoxAudioUdpPort : audioUdpPort);
            Trace(true, "Adding send and receive jobs to: " + uri + " isLinkBox: " + isLinkBox);
            addSendJob(uri, isLinkBox);
            AddReceiverJob(uri, isLinkBox);
        }

        /// <summary>
        /// The created callback must not be null. The connect uses "MANUAL" as the remote name, so
        /// the self check in AddTcpConnection cannot block it.
        /// </summary>
        public void RequestManualConnection(string ip, Action<string, string> created)
        {
            if (created == null)
                throw new ArgumentException("created");

            AddTcpConnection(ip, "MANUAL");

            // Installed after the connect request. The first TCP packet whose sender IP equals ip
            // reports its host name, then the hook removes itself; a second call replaces any
            // pending hook.
            resolveNameForIp = (hostname, ipresolve) =>
            {
                if (ip == ipresolve)
                {
                    resolveNameForIp = null;
                    if (created != null)
                        created(hostname, ipresolve);
                }
            };
        }

        /// <summary>
        /// Entry point for every TCP payload. It deserialises the packet, tags the sender IP,
        /// updates client flags and channels for SOUND packets, and passes TEXT packets to
        /// ConfigManager.
        /// </summary>
        private void processTcpPackets(byte[] aData, EndPoint aLocalEndPoint, EndPoint aRemoteEndPoint)
        {
            // Bytes that do not deserialise into a packet are dropped silently.
            NetDataLib.DataPacket dataPacketReceived = NetDataLib.DataSerialization.DeserializePacket(aData);
            if (dataPacketReceived == null)
            {
                return;
            }

            Byte[] soundContentData = dataPacketReceived.mContentsData.GetBinary();
            NetDataLib.SoundData receivedSoundData = null;

            // Sound data is parsed only when the binary is non-empty and the packet is not TEXT,
            // so a status packet sent before startNetwork arrives with no sound data.
            if (soundContentData != null && soundContentData.Length > 0 && dataPacketReceived.mContentsData.mType != ContentsType.TEXT)
            {
                receivedSoundData = NetDataLib.DataSerialization.DeserializeSoundData(soundContentData);
            }

            string remoteEPAddr = aRemoteEndPoint.ToString();
            int epIndex = remoteEPAddr.IndexOf(":");
            if (epIndex > 0)
                remoteEPAddr = remoteEPAddr.Substring(0, epIndex);
            dataPacketReceived.mSenderIp = remoteEPAddr;

            // Every packet is offered to the manual-connect hook, whatever its content type.
            if (resolveNameForIp != null)
                resolveNameForIp(dataPacketReceived.mSenderId, dataPacketReceived.mSenderIp);

            if (dataPacketReceived.mContentsData.mType == ContentsType.SOUND)
            {
                if (receivedSoundData != null)
                {
                    //For Link Box manikins, update the isManikinWithFirstGenLinkbox value since
                    //it is required by VCA Linkbox only due to differences in audio pipeline buffersizes.
                    using (Aldetra.Threading.TimedLock.Lock(mConnectedClients))
                    {
                        // A known sender gets its LinkBox and virtual flags refreshed from each
                        // packet, since only these signalling packets carry them.
                        if (mConnectedClients.ContainsKey(dataPacketReceived.mSenderId))
                        {
                            mConnectedClients[dataPacketReceived.mSenderId].clientSoundInfo.mSenderIsManikinWithFirstGenLinkbox = receivedSoundData.mSenderIsManikinWithFirstGenLinkbox;

                            mConnectedClients[dataPacketReceived.mSenderId].clientSoundInfo.mSenderIsManikinWithSecondGenLinkbox = receivedSoundData.mSenderIsManikinWithSecondGenLinkbox;

                            mConnectedClients[dataPacketReceived.mSenderId].clientSoundInfo.mSenderIsVirtualManikin = receivedSoundData.mSenderIsVirtualManikin;
                        }
                        else
                        {
                            //Stop spamming IF the sender is a manikin...
                            if (!receivedSoundData.mSenderIsManikin)
                            {
                                // Unknown instructors are remembered for connect-back and Bonjour
                                // data is re-evaluated; unknown manikins are ignored to avoid
                                // repeated traces.
                                NetDataLib.ClientWarningManager.get().reportTrace("processTcpPackets: Adding to ConnectBackList, senderID: "+
                                dataPacketReceived.mSenderId + " senderIp: " + dataPacketReceived.mSenderIp);
                                AddToConnectBackList(dataPacketReceived.mSenderId, dataPacketReceived.mSenderIp);
                                reEvaluateBonjourData();
                            }
                        }
                    }
                }
                //Match only with the last div part of the clientName, Bonjour doesnt support names with white space in the service name atm.

                //If the ChannelNotifier is enabled, the initial tcp connect are from the PatientSimulationMachinePortName with only the patient mac name. In this
                //case we need more information from the reqSoundQualityConfigParams to also detect the ChannelNotifier machine name to build
                //the list over AttendeeList. The receivedSoundData.mSender will be sent back to sender to verify that we have reqSoundQualityConfigParams correct.
                if (dataPacketReceived.mContentsData.mReceivers != null && dataPacketReceived.mContentsData.mReceivers.Length >= 3)
                {
                    // mReceivers follows the layout built by establishChannelConnection: channel,
                    // attendee, sender IP. Index 1 is the attendee the sender addresses.
                    string friendlyName = dataPacketReceived.mContentsData.mReceivers[1].ToLower(); // receivers is a 3-lenght string array respond to @TcpTransportationUriPrefix.cs that builds uri.
                    string manikinLocalName = localMachineName.ToLower() + ConfigManager.manikinChWithFirstGenLinkboxString.ToLower();
                    string manikinLocalLBGenName = localMachineName.ToLower() + ConfigManager.manikinChWithSecondGenLinkboxString.ToLower();
                    string manikinVirtualLocalName = localMachineName.ToLower() + ConfigManager.manikinChWithVirtualString.ToLower();

                    // Example: local name "LAB1" with suffix S accepts "lab1" or "lab1" + S in any
                    // case. Any match builds a two-attendee channel from the sender and this
                    // machine.
                    if (friendlyName.Equals(localMachineName, StringComparison.OrdinalIgnoreCase)
                        || manikinLocalName.Equals(friendlyName, StringComparison.OrdinalIgnoreCase)
                        || manikinLocalLBGenName.Equals(friendlyName, StringComparison.OrdinalIgnoreCase)
                        || manikinVirtualLocalName.Equals(friendlyName, StringComparison.OrdinalIgnoreCase))
                    {
                        string channelName = dataPacketReceived.mContentsData.mReceivers[0];
                        Dictionary<string, Attendee> attendees = new Dictionary<string, Attendee>(StringComparer.OrdinalIgnoreCase);
                        Attendee receivedAttendee = new Attendee(dataPacketReceived.mSenderId, 0,
                            (receivedSoundData.mSenderIsManikin) ? "Manikin" : "Instructor", remoteEPAddr);
                        Attendee localAttendee = new Attendee(localMachineName, 0, (mIsManikin) ? "Manikin" : "Instructor", configMngr.getLocalIpAddress());
                        attendees.Add(dataPacketReceived.mSenderId, receivedAttendee);
                        attendees.Add(localMachineName, localAttendee);
                        // addChannel replaces the attendees of an existing channel of that name
                        // with just these two.
                        addChannel(channelName, attendees);
                        if (ConfigManager.logSignalling)
                        {
                            NetDataLib.ClientWarningManager.get().reportTrace(
                                string.Format(
                                    "processTcpPackets Ch: {0} added SenderId: {1} : {2}",
                                    channelName,
                                    dataPacketReceived.mSenderId,
                                    (mIsManikin ? "Manikin" : "Instructor")));
                        }
                        if (displayChannelUpdate != null)
                        {
                            if (ConfigManager.logSignalling)
                            {
                                NetDataLib.ClientWarningManager.get().reportTrace(
                                    string.Format("processTcpPackets calling displayChannelUpdate.Invoke"));
                            }

                            displayChannelUpdate();
                        }
                    }
                }
                if (receivedSoundData != null)
                {
                    if (ConfigManager.logSignalling)
                    {
                        if (receivedSoundData.mChannelStatus != null && receivedSoundData.mChannelStatus.Length > 0)
                        {
                            foreach (ChannelStatus status in receivedSoundData.mChannelStatus)
                            {
                                NetDataLib.ClientWarningManager.get().reportTrace(
                                    string.Format("processTcpPackets: ChannelStatus: Name:{0} Status:{1}", status.mName, status.mStatus));
                            }
                        }
                    }
                    // A sender counts as Manikin if any of the four manikin flags is set, so
                    // LinkBox and virtual instructors join channels as manikins here.
                    checkChannelInformation(receivedSoundData.mSender,
                        dataPacketReceived.mSenderIp,
                        (receivedSoundData.mSenderIsManikin || receivedSoundData.mSenderIsManikinWithFirstGenLinkbox
                        || receivedSoundData.mSenderIsManikinWithSecondGenLinkbox || receivedSoundData.mSenderIsVirtualManikin) ? "Manikin" : "Instructor",
                        receivedSoundData.mChannelStatus, "processTcpPackets()");
                }
            }
            else if (dataPacketReceived.mContentsData.mType == ContentsType.TEXT)
            {
                // TEXT packets carry configuration parameters and never touch channel or client
                // state here.
                configMngr.handleConfigParams(dataPacketReceived);
            }
        }

        /// <summary>
        /// Called when client connect. Tell the trackids that we are using data, change manikin status
        /// </summary>
        public void establishChannelConnection(string channelName, string attendee)
        {
            // Sends a connect packet whose receivers are channel, attendee and local IP, which the
            // peer's processTcpPackets uses to build the channel. mSoundData must exist, so
            // startNetwork must have run.
            if (mTcpManager != null) //We could also check channelName < 1 || attendee = null
            {
                //Establish a tcp connection and send a "connect" message to the channel.
                ContentsData contentsData = new ContentsData();
                contentsData.mType = ContentsType.SOUND;
                contentsData.mLayoutKind = LayoutKind.CONTIGUOUS_INCOMING;
                contentsData.mFormatterVersion = "";
                contentsData.mReceivers = new string[] { channelName, attendee, configMngr.getLocalIpAddress() };
                mSoundData.mChannelStatus = getSoundDataList();
                contentsData.SetBinary(NetDataLib.DataSerialization.SerializeSoundData(mSoundData));

                NetDataLib.DataPacket dataPacket = new NetDataLib.DataPacket();
                dataPacket.mSenderId = getLocalMachineName();
                dataPacket.mContentsData = contentsData;
                mTcpManager.SendDataPacket(dataPacket);
            }
        }

        /// <summary>
        /// Called from IActiveStatePageContext every time we change channel. 
        /// Send this information to all known clients
        /// </summary>
        public void updateSoundStatus()
        {
            // Broadcast to every TCP peer on each channel change and every 5000 ms. Without
            // mSoundData the packet goes out with no binary, which receivers skip.
            if (mTcpManager != null)
            {
                //Prepar sound content
                ContentsData contentsData = new ContentsData();
                contentsData.mType = ContentsType.SOUND;
                contentsData.mLayoutKind = LayoutKind.CONTIGUOUS_INCOMING;
                contentsData.mFormatterVersion = "";
                // The channel list is refreshed from mChannelsData just before serialising, so
                // peers always get the current status table.
                if (mSoundData != null)
                {
                    mSoundData.mChannelStatus = getSoundDataList();
                    contentsData.SetBinary(NetDataLib.DataSerialization.SerializeSoundData(mSoundData));
                }


                NetDataLib.DataPacket dataPacket = new NetDataLib.DataPacket();
                dataPacket.mSenderId = getLocalMachineName();
                dataPacket.mContentsData = contentsData;
                mTcpManager.SendDataPacket(dataPacket);
            }
        }

        /// <summary>
        /// Periodic rebroadcast of local channel status.
        /// </summary>
        private void soundStatusTimer_Tick(object sender, EventArgs e)
        {

            updateSoundStatus();
        }


        //This should be team working between VoiceConfBonjourManager and VoiceManager.
        
        //At this point no way to determine if VCA server is alive or not!
        //ProcessBonjourData called from BonjourManagerCallback when new servicename is received
        //from Bonjour alive browser.
        public void ConnectManually(string ipAddress, bool connectBack)
        {
            // Does nothing once disposed or before the server facade exists. Exceptions are traced
            // rather than thrown, since this runs from Bonjour processing.
            Trace(ConfigManager.logSignalling, String.Format(@"ProcessAliveData Call: ConnectManually {0}", connectBack));
            if (mServerFacade != null && !VoiceManager.isDisposed())
            {
                try
                {
                    // True records the IP as wanted and lists it in the local Bonjour record's
                    // connect-back list; false removes it from that list. Both paths republish
                    // channels.
                    if (connectBack)
                    {
                        AddWantedClient(ipAddress);
                        mDNSForVCA.get().LocalService.AddConnectBack(ipAddress);
                    }
                    else
                    {
                        mDNSForVCA.get().LocalService.RemoveConnectBack(ipAddress);
                    }

                    mDNSForVCA.get().LocalService.Channels = getSoundDataList();
                    mDNSForVCA.get().RefreshLocalService();
                }
                catch (Exception ex)
                {
                    Trace(true, "Exception in ConnectManually: " + ex.ToString());
                }
            }
        }

        /// <summary>
        /// The setter re-evaluates Bonjour data only when the value actually changes.
        /// </summary>
        public bool AcceptRandomClients
        {
            get
            {
                return acceptRandomClients;
            }
            set
            {
                if (acceptRandomClients != value)
                {
                    acceptRandomClients = value;
                    Trace(true, "AcceptRandomClients = " + value);
                    reEvaluateBonjourData();
                }
            }
        }

        public void AddToConnectBackList(string hostName, string ip)
        {
            // The first IP seen for a host wins; later IPs for the same host, compared ignoring
            // case, are ignored.
            if (!connectBack.ContainsKey(hostName))
            {
                connectBack.Add(hostName, ip);
            }
        }

        public Dictionary<string, string> GetConnectBackList()
        {
            return connectBack;
        }

        /// <summary>
        /// Overwrites any earlier IP for the host.
        /// </summary>
        public void AddPreferredIP(string hostName, string ip)
        {
            preferredIP[hostName] = ip;
        }
        
        public bool GetPreferredIP(string hostName, out string ip)
        {
            return preferredIP.TryGetValue(hostName, out ip);
        }
        
        public bool HasPreferredIP()
        {
            return preferredIP.Count > 0;
        }
        
        public void RemovePreferredIP(string ip)
        {
            if (preferredIP.ContainsValue(ip))
            {
                preferredIP.Clear();
            }
        }
        
        public void AddWantedClient(string wantedClient)
        {
            // When wanted-client filtering is off, nothing is stored and Bonjour is not
            // re-evaluated.
            if (!ConfigManager.allowOnlyWantedClients)
                return;

            int colonIndex = wantedClient.IndexOf(':');
            if (colonIndex > 0)
                wantedClient = wantedClient.Substring(0, colonIndex);

            // Contains is case-sensitive, so "Host" and "host" are separate entries; a new entry
            // re-evaluates Bonjour data.
            if (!WantedClientsList.Contains(wantedClient))
            {
                WantedClientsList.Add(wantedClient);
                Trace(true, "Added wanted client: " + wantedClient);
                reEvaluateBonjourData();
            }
        }

        /// <summary>
        /// Accepts an item when random clients are allowed, its name or IP is wanted, it asks this
        /// machine to connect back, or it lists "AllClientsRespond". Wanted or connect-back items
        /// also make every channel they report wanted.
        /// </summary>
        private bool checkIfWantedClient(VcaServiceItem item, bool connectBack)
        {
            string nameL = item.Sender.ToLower();
            bool wanted = false;
            foreach (string wanted_client in WantedClientsList)
            {
                string wcL = "";
                if (wanted_client != null)
                {
                    wcL = wanted_client.ToLower();
                }
                // The sender name is lowercased and compared with the lowercased entry. The IP is
                // compared unchanged against the lowercased entry, which works for numeric
                // addresses.
                if (nameL == wcL || item.SenderIp == wcL)
                    wanted = true;
            }

            bool connectBackFlag = false;
            if (item.ConnectBackTo.Count > 0)
            {
                foreach (string ip in item.ConnectBackTo)
                {
                    if (ip == "AllClientsRespond")
                    {
                        connectBackFlag = true;
                    }
                }
            }
            // Example: random clients off, an unlisted sender and no connect-back marker give
            // false, so ProcessBonjourData ignores the item.
            if (!AcceptRandomClients && !wanted && !connectBack && !connectBackFlag)
                return false;

            // Channel names are added as wanted clients, so later items whose sender equals one of
            // those names pass the filter.
            if (wanted || connectBack)
            {
                foreach (ChannelStatus chan in item.Channels)
                {
                    AddWantedClient(chan.mName);
                }
            }

            return true;
        }
        
        private bool checkConnectBack(VcaServiceItem item)
        {
            int connectBackCount = item.ConnectBackTo.Count;
            bool connectBack = false;
            if (connectBackCount > 0)
            {
                // True when any local interface address appears in the item's ConnectBackTo list,
                // meaning the peer asks this machine to connect back.
                IPAddress[] myIPs = ClientFacade.sGet().getAvailableLocalIPFromString(ClientFacade.sGet().getAvailableLocalIPAsString());
                foreach (IPAddress myAddr in myIPs)
                {
                    string myIPstring = myAddr.ToString();
                    foreach (string ip in item.ConnectBackTo)
                    {
                        if (ip == myIPstring)
                        {
                            connectBack = true;
                            break;
                        }
                    }
                }
            }
            return connectBack;
        }

        //Called from the Bonjour manager.
        public void ProcessBonjourData(string name, VcaServiceItem item)
        {
            // Validates the item, ignores this machine and unknown types, then records new peers,
            // opens TCP and refreshes alive data before channel merging and connect-back handling.
            Boolean isInstructor = false;
            Boolean isManikin = false;
            Boolean connected = false;
            Boolean newClient = false;

            // Items without sender, IP or type are dropped before any state changes.
            if (item.Sender == null || item.Sender == "")
            {
                return;
            }
            if (item.SenderIp == null || item.SenderIp == "")
            {
                return;
            }
            if (item.VcaType == null || item.VcaType == "")
            {
                return;
            }

            string senderName = item.Sender;
            string itemSendL = item.Sender.ToLower();
            Trace(true, "ProcessBonjourData, sender: " + senderName + " ip: " + item.SenderIp);

            //Dont process alive packets from yourself.
            if (item.Sender.ToLower() == mDNSForVCA.get().LocalService.Sender.ToLower())
                return;

            // Only "Manikin" and "Instructor" are accepted, compared exactly.
            if (item.VcaType != "Manikin" && item.VcaType != "Instructor")
                return;

            bool itemIsManikin = (item.VcaType == "Manikin");

            // Connect-back is evaluated before filtering, because it is one of the reasons
            // checkIfWantedClient admits an item.
            bool connectBack = checkConnectBack(item);

            if (ConfigManager.allowOnlyWantedClients)
            {
                if (!checkIfWantedClient(item, connectBack))
                    return;
            }

            // A manikin never tracks other manikins. An instructor tracks manikins only while
            // local audio routing is off, and instructors are always tracked.
            if (!mIsManikin || !itemIsManikin)
            {
                if (!itemIsManikin || !getDeviceConfiguration().EnableAudioRoute)
                {
                    using (Aldetra.Threading.TimedLock.Lock(mConnectedClients))
                    {
                        ClientInfo clientInfo;
                        // Keys are the lowercased sender name, so later items from the same sender
                        // reuse the entry.
                        if (mConnectedClients.ContainsKey(itemSendL))
                        {
                            clientInfo = mConnectedClients[itemSendL];
                        }
                        else
                        {
                            // A new peer starts as CONNECTING, gets a TCP connect request and is
                            // made wanted; on a manikin, all devices are also unmuted, with
                            // failures only logged.
                            newClient = true;
                            ClientInfo info = new ClientInfo();
                            info.connectionStatus = ConnectionStatus.CONNECTING;
                            info.ipAddress = item.SenderIp;
                            info.clientSoundInfo = new NetDataLib.SoundData();
                            info.clientSoundInfo.mSender = senderName;
                            info.clientSoundInfo.mSenderIsManikin = itemIsManikin;
                            mConnectedClients.Add(itemSendL, info);
                            clientInfo = info;
                            if (itemIsManikin)
                            {
                                isManikin = true;
                            }
                            else
                            {
                                isInstructor = true;
                            }

                            Trace(true, "ProcessBonjourData - AddTcpConnection: " + clientInfo.ipAddress + " sender: " + senderName);
                            AddTcpConnection(clientInfo.ipAddress, senderName);

                            AddWantedClient(itemSendL);

                            if (ConfigManager.sGet().IsManikin)
                            {
                                try
                                {
                                    NetDataLib.Log.Info("Unmuting due to connected client");
                                    AudioSetupHelper.UnmuteAllDevices(false, true);
                                    AudioSetupHelper.UnmuteAllDevices(true, true);
                                }
                                catch (Exception e)
                                {
                                    NetDataLib.Log.Error(e, "Exception when unmuting devices");
                                }
                            }
                        }

                        // Every item refreshes the stored channel list and the alive time, whether
                        // or not the client is new.
                        clientInfo.clientSoundInfo.mChannelStatus = item.Channels;
                        clientInfo.timeForLastAlivePacket = DateTime.Now.Ticks;

                        // Used below to decide whether connect-back should keep this machine
                        // listed or withdraw it.
                        connected = (clientInfo.connectionStatus == ConnectionStatus.CONNECTED);
                    }
                }
            }

            // Runs for every accepted item, even ones skipped for the connection table, so manikin
            // channels still reach mChannels.
            checkChannelInformation(senderName, item.SenderIp, item.VcaType, item.Channels, "ProcessBonjourData()");

            if (isInstructor)
            {
                if (displayInstructorConnections != null)
                {
                    Trace(ConfigManager.logSignalling, "ProcessBonjourData: displayInstructorConnections.Invoke");
                    displayInstructorConnections();

                    // A new instructor is marked CONNECTED at once, but only when the instructor
                    // display delegate is set.
                    if (newClient)
                    {
                        updatedClientStatus(item.SenderIp, ConnectionStatus.CONNECTED);
                    }
                }
            }
            if (isManikin)
            {
                if (displayManikinConnections != null)
                {
                    Trace(ConfigManager.logSignalling, "ProcessBonjourData: displayManikinConnections.Invoke");
                    displayManikinConnections();
                }
            }

			// A peer asking for connect-back is listed if not yet connected and not this machine,
			// and delisted otherwise.
			if (connectBack)
			{
				if (!connected && itemSendL != localMachineName.ToLower())
				{
					ConnectManually(item.SenderIp, true);
				}
				else
				{
					ConnectManually(item.SenderIp, false);
				}
			}
        }

        /// <summary>
        /// Writes to the warning manager trace only when the given flag is true.
        /// </summary>
        private void Trace(bool logThis, string msg)
        {
            if (logThis)
            {
                NetDataLib.ClientWarningManager.get().reportTrace(msg);
            }
        }

        /// <summary>
        /// Merges one peer's reported channel list into mChannels and refreshes the channel display
        /// when anything changed.
        /// </summary>
        private void checkChannelInformation(string soundClient, string ip, string chanType, ChannelStatus[] newSoundDataList, string calledBy)
        {
            //We like to remove clients from mConnectedClients if they left Manikin to PatientSim mode
            bool updated = false;


            Trace(ConfigManager.logSignalling, String.Format(@"checkChannelInformation sender {0} chanType {1} Called by {2} ", soundClient, chanType, calledBy));


            // A manikin reporting an empty, non-null list is dropped from mConnectedClients; a
            // null list leaves it in place.
            if (chanType.Equals("Manikin", StringComparison.OrdinalIgnoreCase))
            {
                if (newSoundDataList != null && newSoundDataList.Length == 0)
                {
                    using (Aldetra.Threading.TimedLock.Lock(mConnectedClients))
                    {
                        if (mConnectedClients.ContainsKey(soundClient.ToLower()))
                        {
                            Trace(true, "Removing from connected clients since manikin has no channels: Name=" + soundClient + " IP=" + ip);
                            mConnectedClients.Remove(soundClient.ToLower());
                        }
                    }

                    if (displayManikinConnections != null)
                    {
                        displayManikinConnections();
                    }
                }
            }


            // Removal runs before the updates, using the channel list stored for this client as
            // the previous state.
            bool removed = removeChannelAttendees(soundClient, newSoundDataList);

            if (newSoundDataList != null)
            {

                Trace(ConfigManager.logSignalling, "checkChannelInformation newSoundDataList. Called by: " + calledBy);
                // Each reported channel adds or updates this client as an attendee with that
                // channel's status; channels not yet in mChannels are skipped by
                // updateChannelAttendee.
                for (int i = 0; i < newSoundDataList.Length; i++)
                {
                    if (updateChannelAttendee(newSoundDataList[i].mName, soundClient, newSoundDataList[i].mStatus, chanType, ip, "VM.checkChannelInformation newSoundDataList"))
                    {
                        updated = true;
                    }
                }
            }

            // One display refresh covers all changes from this call.
            if ((updated || removed) && displayChannelUpdate != null)
            {

                Trace(ConfigManager.logSignalling, "checkChannelInformation call displayChannelUpdate.Invoke updated: " + updated + " removed: " + removed);
                displayChannelUpdate();
            }
        }

        /// <summary>
        /// For each channel the client previously reported, removes it from that channel when the
        /// new list no longer contains the channel. A null or empty new list removes it from every
        /// previously reported channel.
        /// </summary>
        private bool removeChannelAttendees(string soundClient, ChannelStatus[] newSoundDataList)
        {
            // Starts true and is not reset when the new list is null or empty, which is what
            // removes the client from all its old channels.
            bool hasRemoved = true;
            bool retval = false;
            String channelName;

            using (Aldetra.Threading.TimedLock.Lock(mChannels))
            {
                using (Aldetra.Threading.TimedLock.Lock(mConnectedClients))
                {
                    // ProcessBonjourData stores the new list before calling
                    // checkChannelInformation, so on that path the stored and new lists are the
                    // same.
                    if (mConnectedClients.ContainsKey(soundClient) && mConnectedClients[soundClient] != null && mConnectedClients[soundClient].clientSoundInfo.mChannelStatus != null)
                    {
                        foreach (ChannelStatus channel in mConnectedClients[soundClient].clientSoundInfo.mChannelStatus)
                        {
                            channelName = channel.mName;
                            // Example: stored {A, B}, new {A}, both known locally, so the client
                            // is removed from B only; a stored channel missing from mChannels is
                            // left alone.
                            if (newSoundDataList != null && newSoundDataList.Length > 0)
                            {
                                if (mChannels.ContainsKey(channelName))
                                {
                                    hasRemoved = true;
                                    foreach (ChannelStatus updatedChannel in newSoundDataList)
                                    {
                                        if (channelName == updatedChannel.mName)
                                        {
                                            hasRemoved = false;
                                            break;
                                        }
                                    }
                                }
                                else
                                {
                                    hasRemoved = false;
                                }
                            }
                            if (hasRemoved)
                            {
                                removeChannelAttendee(channelName, soundClient);
                                retval = true;
                            }
                        }
                    }
                }
            }
            return retval;
        }


        // Player control functions

        public void startPlaying()
        {
            // Main playback runs unless disablePlayback is set on an instructor; the audio-route
            // output additionally starts when routing is enabled.
            if (disablePlayback == false || mIsManikin == true)
                player.StartPlaying();

            if (getDeviceConfiguration().EnableAudioRoute)
            {
                player.StartPlayingAudioRoute();
            }
        }

        public void stopPlaying()
        {
            player.StopPlaying();
        }

        //---

        // Recorder controls		
        public void startRecording(Boolean mic, Boolean wav, Boolean remote)
        {
            // Thin pass-through; the three flags select microphone, WAV file and remote sources
            // independently.
            recorder.StartRecording(mic, wav, remote);
        }

        public void stopRecording(Boolean mic, Boolean wav, Boolean remote)
        {
            recorder.StopRecording(mic, wav, remote);
        }

        public RecordingStatisticsInfo getRecordingStats()
        {
            return recorder.getRecordingStats;
        }

        public PlayStatisticsInfo getPlayStats()
        {
            return player.getPlayStats;
        }

        public void resetPlaybackDriverCounter()
        {
            player.resetPlaybackDriverCount();
        }
        public void resetPlaybackCounters()
        {
            player.resetPlaybackCounters();
        }
        public void resetDataReceivedCounter()
        {
            player.resetDataReceivedCounter();
        }

        public void resetRecordedFramesCounter()
        {
            recorder.resetRecordedFrames();
        }
        public void resetRecordFrameStat()
        {
            recorder.resetFrameStats();
        }

        /// <summary>
        /// Set at the start of Stop and never cleared; removeChannelData reads it to skip
        /// broadcasts during shutdown.
        /// </summary>
        private Boolean stopping = false;

        /// <summary>
        /// Runs in order: timers and keep-alive, device configuration, channel status, network jobs
        /// and facades, GUI callbacks, audio objects, the named event, and finally the singleton.
        /// Status broadcasts stop before channels are removed.
        /// </summary>
        public void Stop()
        {
            //Starting Stop sequence. Stop all media devices first than dispose them.

            stopping = true;
            // Stopping the timers first keeps a tick from broadcasting status while channels are
            // being removed.
            if (soundStatusTimer != null)
            {
                soundStatusTimer.Stop();
            }
            if (mSendUpdatedSoundQualityTimer != null)
            {
                mSendUpdatedSoundQualityTimer.Stop();
            }
            // Stops the LinkBox keep-alive before its send job and facades go away.
            StopLinkBoxKeepAlive();
            if (mAudioDeviceConfiguration != null)
            {
                mAudioDeviceConfiguration.Stop();
            }

            // Works on a snapshot array, so removeChannelData can change mChannelsData during the
            // loop.
            ChannelStatus[] foundChannels = getSoundDataList();
            if (foundChannels != null)
            {
                foreach (ChannelStatus chanStat in foundChannels)
                {
                    removeChannelData(chanStat.mName);
                }
            }

            // Chat and TCP-channel send jobs and the alive-status jobs are deleted before the
            // facades are released.
            if (mServerFacade != null)
            {
                mServerFacade.DeleteFromSendJob(jobNameChat);
                mServerFacade.DeleteFromSendJob(jobNameTcpChannel);
                //The only connections that remains are the tcp channel and the UDP alive
                mClientFacade.DeleteFromReceiveJob("UDP_ALIVESTATUSJOB");
                mServerFacade.DeleteFromSendJob("UDP_ALIVESTATUSJOB");
            }

            //Clean up the sockets.
            if (mClientFacade != null)
            {
                // Both facade references are set to null, so later sends find no jobs and
                // ConnectManually stops early.
                mClientFacade.RemoveAllConnections();
                mClientFacade = null;
            }

            if (mServerFacade != null)
            {
                mServerFacade = null;
            }

            //This is how generated "callbacks" are cleaned up!
            displayInstructorConnections = null;
            // Clearing the GUI delegates stops late network events from updating a closed UI.
            displayManikinConnections = null;
            displayChannelUpdate = null;

            // Each finally clears the field even when Dispose throws, but such an exception still
            // leaves Stop and skips the remaining steps.
            if (recorder != null)
            {
                try
                {
                    recorder.Dispose();
                }
                finally
                {
                    recorder = null;
                }
            }
            if (player != null)
            {
                try
                {
                    player.Dispose();
                }
                finally
                {
                    player = null;
                }
            }

            if (masterSpeaker != null)
            {
                try
                {
                    masterSpeaker.Dispose();
                }
                finally
                {
                    masterSpeaker = null;
                }
            }

            if (Mic != null)
            {
                try
                {
                    Mic.Dispose();
                }
                finally
                {
                    Mic = null;
                }
            }

            // Closes only this process's handle to the named event; other processes holding it
            // keep the event.
            if (speakEvent != null)
            {
                speakEvent.Close();
            }

            // After this, sGet returns null and sendUpdatedSoundQuality stops forwarding.
            sDisposed = true;
            sThis = null;
        }

        //Our own implementation for audio filter... sends to two different recipents (local Manikin or local ActiveChannel)
        private bool isRecordingToManikin(string manikinName)
        {
            // True only while recording and when the manikin name appears, ignoring case, in the
            // current send list and exactly among connected manikin keys. Each call takes the
            // channel and client locks again.
            if (!recorder.RecordingStatus.IsRecording)
            {
                return false;
            }
            bool recordingToManikin = false;
            foreach (string sendTo in getSendList())
            {
                // The connected-manikin check is a case-sensitive Contains on mConnectedClients
                // keys.
                if (sendTo != null && manikinName != null && (sendTo.ToLower() == manikinName.ToLower()) && getConnectedManikins().Contains(sendTo))
                {
                    recordingToManikin = true;
                }
            }
            return recordingToManikin;
        }

        /// <summary>
        /// Decides whether a received packet is muted. Only an instructor discards, and a packet
        /// without receivers is kept.
        /// </summary>
        public bool checkDiscardPacket(NetDataLib.DataPacket aPacket)
        {
            if (!mIsManikin)
            {
                if (aPacket.mContentsData == null || aPacket.mContentsData.mReceivers == null || aPacket.mContentsData.mReceivers.Length == 0)
                {
                    return false;
                }
                // Element 0 of mReceivers is the channel, as built by getSendList on the sending
                // side.
                string targetChannel = aPacket.mContentsData.mReceivers[0];
                bool isPresent;
                string presentManikinName = "";
                if (mIsManikin)
                {
                    isPresent = true;
                }
                else
                {
                    // Also yields the name of the manikin present in the channel, which both
                    // discard rules check against recording.
                    isPresent = manikinPresentInChannel(targetChannel, out presentManikinName);
                }
                using (Aldetra.Threading.TimedLock.Lock(mChannels))
                {
                    using (Aldetra.Threading.TimedLock.Lock(mConnectedClients))
                    {
                        foreach (KeyValuePair<string, ClientInfo> connectedClient in mConnectedClients)
                        {
                            string senderId = aPacket.mSenderId;
                            if (senderId != null)
                            {
                                senderId = senderId.ToLower();
                            }
                            string connectedClientSender = connectedClient.Value.clientSoundInfo.mSender;
                            if (connectedClientSender != null)
                            {
                                connectedClientSender = connectedClientSender.ToLower();
                            }
                            // Rule 1 example: while the instructor records to "sim1", audio
                            // arriving from the connected manikin sim1 is discarded, so the
                            // manikin is not heard while being spoken to.
                            if (muteManikinAudioWhenSpeaking)
                            {
                                if (
                                    //Received packet from a manikin AND current attendee is a manikin
                                    ((connectedClient.Value.clientSoundInfo.mSenderIsManikin && senderId == connectedClientSender) &&
                                    //is present in channel user is currently in
                                     isPresent &&
                                    //The manikin is currently not recording to the channel
                                    isRecordingToManikin(presentManikinName))
                                   )
                                {
                                    return true;
                                }
                            }
                            // Rule 2: with the option on, audio from a connected non-manikin is
                            // discarded in a channel holding a manikin, unless this user is
                            // recording to that manikin.
                            if ((
                                //Check if we want to avoid listening to peer instructors in manikin channel
                                disablePeerInstructorAudioInManikinChannel &&
                                //Received packet from a non-manikin AND current receiver is a manikin
                                (!connectedClient.Value.clientSoundInfo.mSenderIsManikin && senderId == connectedClientSender) &&
                                //is present in channel user is currently in
                                isPresent &&
                                //current user that is a manikin is not recording to the channel
                                !isRecordingToManikin(presentManikinName))
                               )
                            {
                                return true;
                            }

                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Sets the flag that rule 2 in checkDiscardPacket reads.
        /// </summary>
        public void SetEnableDisablePeerInstructorAudioInManikinChannel(bool enableDisable)
        {
            disablePeerInstructorAudioInManikinChannel = enableDisable;
        }

        // thanks to my new channel container, I should now only receive packages in correct channel. This is required if we wanna implement a packet journaling system (resend).
        public long processChat(NetDataLib.DataPacket aPacket)
        {
            // Always returns 0. Packets are dropped while the speaker is muted, when receivers are
            // missing, or when the channel is not online locally; every other packet reaches the
            // player, possibly flagged as muted.
            if (!mIsSpeakerMuted)
            {
                // Element 0 of mReceivers names the channel, so a packet without receivers cannot
                // be routed.
                if (aPacket == null || aPacket.mContentsData == null || aPacket.mContentsData.mReceivers == null || aPacket.mContentsData.mReceivers.Length == 0)
                {
                    return 0;
                }
                string receivedChannel = aPacket.mContentsData.mReceivers[0];
                // Only channels whose local status is 1 are played.
                if (isChannelOnLine(receivedChannel))
                {
                    bool mute = false;
                    // LinkBox audio is always reported to the delegate, and is muted while
                    // recording from the microphone, so the LinkBox is not heard while talking to
                    // it.
                    if (receivedChannel == getLinkBox2ndGenChannelName())
                    {
                        // Called without a null check, so the LinkBox packet delegate must be set
                        // before LinkBox audio can arrive.
                        linkBoxPacketReceived(aPacket.mSenderId, aPacket.mSenderIp);
                        mute = recorder.RecordingStatus.IsRecordingFromMic;
                    }
                    // A discarded packet still goes to the player with mute set, rather than being
                    // dropped.
                    if (checkDiscardPacket(aPacket))
                    {
                        mute = true;
                    }

                    // Debug code start
                    if (player != null && (int)aPacket.mContentsData.mFormatterType == SPEEX_FORMATTER_TYPE)
                    {
                        // Receive-timing trace for Speex-formatted packets only; the interval is
                        // measured from the previous Speex packet.
                        DateTime now = DateTime.Now;
                        TimeSpan diff = now - appStartTime;
                        TimeSpan diffSpeexPacket = now - lastSpeexReceiveTime;
                        if (ConfigManager.logRxProcChatSpeexFrames)
                        {
                            NetDataLib.ClientWarningManager.get().reportTrace("RX10 prChat " + diffSpeexPacket.TotalMilliseconds +
                                " sn " + (UInt32)aPacket.mContentsData.mSequenceNumber +
                                " ses " + aPacket.mContentsData.mSequenceEndNumber +
                                " snd " + aPacket.mSenderId +
                                " ch " + receivedChannel +
                                " ts " + diff.TotalMilliseconds);
                        }
                        lastSpeexReceiveTime = DateTime.Now;

                        // Sequence 0 appears once the sender's uint counter wraps, since senders
                        // start at 1.
                        if (aPacket.mContentsData.mSequenceNumber == 0)
                        {
                            NetDataLib.ClientWarningManager.get().reportTrace("RX12 prChat SEQ_NO_WRAP_AROUND sn " + (UInt32)aPacket.mContentsData.mSequenceNumber);
                        }
                    }
                    // Debug code stop

                    using (Aldetra.Threading.TimedLock.Lock(mChannels))
                    {
                        // Looks for an attendee keyed by the sender's IP and renames it to the
                        // sender id, moving the matching mConnectedClients entry too.
                        string senderId = aPacket.mSenderId;
                        string senderIp = aPacket.mSenderIp;
                        foreach (KeyValuePair<string, Dictionary<string, Attendee>> channel in mChannels)
                        {
                            //Senders other than the one with given Ip with given channel name will be discarded
                            if (!channel.Value.ContainsKey(senderId) || channel.Value.ContainsKey(senderIp))
                            {
                                // Channels where the sender id is absent or the IP is already a
                                // key are searched for an IP-keyed attendee.
                                Attendee attendee = null;
                                foreach (KeyValuePair<string, Attendee> attendeeEntry in channel.Value)
                                {
                                    //Let us see if there is the expected ip/sender combo in this channel - the package could then move to
                                    //expected sender
                                    if (attendeeEntry.Key.Equals(senderIp))
                                    {
                                        if (attendeeEntry.Value.getName().Equals(attendeeEntry.Value.getIP())
                                            || attendeeEntry.Key.Equals(senderId, StringComparison.OrdinalIgnoreCase))
                                        {
                                            attendee = attendeeEntry.Value;
                                            attendee.setName(senderId);
                                            attendee.setStatus(1);
                                            mAlteredAttendees[senderIp] = senderId;
                                            break;
                                        }
                                    }
                                }
                                //We were able to locate a sender with matching ip in given channel
                                if (attendee != null)
                                {
                                    //Remove the sender with matching ip and add one with expected name..
                                    channel.Value.Remove(senderIp);
                                    // The removal and insert happen after the inner foreach ends,
                                    // so the enumeration is not disturbed.
                                    channel.Value[senderId] = attendee;
                                    //repeat the procedure of updating connected clients
                                    using (Aldetra.Threading.TimedLock.Lock(mConnectedClients))
                                    {
                                        ClientInfo clientInfo = null;
                                        // The client entry keyed by the IP moves to the sender id,
                                        // keeping the same ClientInfo object.
                                        if (mConnectedClients.TryGetValue(senderIp, out clientInfo))
                                        {
                                            mConnectedClients.Remove(senderIp);
                                            mConnectedClients[senderId] = clientInfo;
                                        }
                                    }
                                    if (AttendeeAlteredEvent != null)
                                    {
                                        AttendeeAlteredEvent(attendee);
                                    }
                                    // Only the first matching channel is renamed per packet.
                                    break;
                                }
                            }
                        }
                    }
                    //Send to sound driver
                    player.OnWriteBuffer(aPacket, receivedChannel, mute);
                }
            }
            return 0;

        }

        //Audio sender
        public void sendMessage(byte[] msg, SoundFormatterType fType)
        {
            //Send to all IPC channels
            ContentsData contentsData = new ContentsData();
            // Every packet gets the current send list as receivers, the next sequence number and
            // the session tag before transmission.
            contentsData.mType = ContentsType.SOUND;
            contentsData.mLayoutKind = LayoutKind.CONTIGUOUS_INCOMING;
            contentsData.mFormatterType = fType;
            contentsData.mFormatterVersion = "";

            contentsData.SetBinary(msg);

            // The receivers are rebuilt for every packet, so a change of active channel applies to
            // the very next one.
            contentsData.mReceivers = getSendList();

            sendAudioSeqNo++;

            contentsData.mSequenceNumber = (int)sendAudioSeqNo; //Chat packet debug
            // The session tag stays constant for the whole life of this manager.
            contentsData.mSequenceEndNumber = sendSessionNumber;

            // Debug code start
            DateTime now = DateTime.Now;
            TimeSpan diff = now - VoiceManager.appStartTime;
            TimeSpan diffSpeexPacket = now - lastSpeexSendTime;
            if (ConfigManager.logTxSendMessage)
            {
                NetDataLib.ClientWarningManager.get().reportTrace("TX30 sndMsg " + diffSpeexPacket.TotalMilliseconds +
                    " sn " + (UInt32)contentsData.mSequenceNumber +
                    " ses " + contentsData.mSequenceEndNumber +
                    " ts " + diff.TotalMilliseconds);
            }
            // The send interval is measured from the previous sendMessage call, whatever its
            // codec.
            lastSpeexSendTime = DateTime.Now;
            // Debug code stop

            if (mVoiceSendJobLinkBoxUDP != null)
                //add outgoing to ChatFilter of the instructor send
                if (mVoiceSendJobChatUDP != null)
                    ((NetDataLib.UdpSender)mVoiceSendJobChatUDP.ActualTransportationLink).AddToIpFilter(((NetDataLib.UdpSender)mVoiceSendJobLinkBoxUDP.ActualTransportationLink).GetLinkBoxUri());
            // When both the LinkBox and chat UDP jobs exist, the LinkBox URI is added to the chat
            // UDP sender's IP filter on every call. Both branches then share one send rule, and
            // only the non-directed branch falls back to TCP when no UDP job exists.
            if (useDirectedUDP)
            {
                //Send audio packages to all clients/manikins
                if (mVoiceSendJobChatUDP != null)
                {
                    // On an instructor install, audio goes out only while the role flag says
                    // manikin or the microphone is unmuted; a manikin install always sends.
                    if (!configMngr.IsManikin)
                    {
                        if (mIsManikin || !Mic.isMicMuted)
                            mVoiceSendJobChatUDP.SendRaw(contentsData);
                    }
                    else
                        mVoiceSendJobChatUDP.SendRaw(contentsData);
                }
            }
            else
            {
                // The TCP job is used only when no chat UDP job exists.
                if (mVoiceSendJobChatUDP != null)
                {
                    if (!configMngr.IsManikin)
                    {
                        if (mIsManikin || !Mic.isMicMuted)
                            mVoiceSendJobChatUDP.SendRaw(contentsData);
                    }
                    else
                        mVoiceSendJobChatUDP.SendRaw(contentsData);
                }
                else if (mVoiceSendJobChatTCP != null)
                    mVoiceSendJobChatTCP.SendRaw(contentsData);
            }

        }

        //Send to link box
        public void sendMessageToLinkBox(byte[] msg, SoundFormatterType fType)
        {
            // Nothing is sent while the microphone is muted or before a LinkBox job exists; the
            // sequence number increments only on an actual send.
            if (mVoiceSendJobLinkBoxUDP != null && !Mic.isMicMuted)
            {
                // Any formatter type other than OPUS is tagged as Speex.
                SimPacket packet = new SimPacket(sendLBAudioSeqNo++, fType == SoundFormatterType.OPUS ? SimCodec.OPUS : SimCodec.SPEEX, msg);
                mVoiceSendJobLinkBoxUDP.SendRaw(SimPacketSerialization.Serialize(packet));
            }
        }

        public void emulateOutOfOrder(ContentsData contentsData)
        {
        }

        /// <summary>
        /// Switches the recorder's codec for later frames; the encoders built by initCodec are
        /// kept.
        /// </summary>
        public void SetCodec(SoundFormatterType fType)
        {
            recorder.SetActiveCodec(fType);
        }

        /// <summary>
        /// Affects only incoming audio; processChat drops packets while this flag is set.
        /// </summary>
        public void muteAll()
        {
            mIsSpeakerMuted = true;
        }

        public void unMuteAll()
        {
            mIsSpeakerMuted = false;
        }

        public bool isSpeakerMuted()
        {
            return mIsSpeakerMuted;
        }

        /// <summary>
        /// The indexer alone would do the same; keys ignore case.
        /// </summary>
        public void SetAttendeeVolume(string attendee, float vol)
        {
            if (!mAttendeeVolume.ContainsKey(attendee))
            {
                mAttendeeVolume.Add(attendee, vol);
            }
            else
            {
                mAttendeeVolume[attendee] = vol;
            }
        }

        /// <summary>
        /// Reading an unknown attendee stores and returns 1.0, so the table grows with every name
        /// queried.
        /// </summary>
        public float GetAttendeeVolume(string attendee)
        {
            if (!mAttendeeVolume.ContainsKey(attendee))
            {
                mAttendeeVolume.Add(attendee, 1.0f);
            }
            return mAttendeeVolume[attendee];
        }

        /// <summary>
        /// Same lazy 1.0 default per channel name.
        /// </summary>
        public float GetChannelVolume(string channel)
        {
            if (!mChannelVolume.ContainsKey(channel))
            {
                mChannelVolume.Add(channel, 1.0f);
            }
            return mChannelVolume[channel];
        }

        public void SetChannelVolume(string channel, float volume)
        {
            if (!mChannelVolume.ContainsKey(channel))
            {
                mChannelVolume.Add(channel, volume);
            }
            else
            {
                mChannelVolume[channel] = volume;
            }
        }

        /// <summary>
        /// Lowest volume among the attendee's channels, capped at 1.0. Example: channels at 0.8 and
        /// 1.5 give 0.8, and an attendee in no channel gives 1.0.
        /// </summary>
        public float GetChannelVolumeFromAttendee(string attendee)
        {
            float lowestVolume = 1.0f;
            List<string> channels = GetChannelsAttendeePresentIn(attendee);
            foreach (string channel in channels)
            {
                if (GetChannelVolume(channel) < lowestVolume)
                {
                    lowestVolume = GetChannelVolume(channel);
                }
            }
            return lowestVolume;
        }

        private List<string> GetChannelsAttendeePresentIn(string attendee)
        {
            List<string> presentChannels = new List<string>();
            using (Aldetra.Threading.TimedLock.Lock(mChannels))
            {
                foreach (KeyValuePair<string, Dictionary<string, Attendee>> pair in mChannels)
                {
                    if (pair.Value.ContainsKey(attendee))
                    {
                        presentChannels.Add(pair.Key);
                    }
                }
            }
            return presentChannels;
        }



        /// CHANNELNUMBER MANAGEMENT ////

        public int PeekFirstAvailableChannelNumber()
        {
            // Lowest free number from 0 to MAXCHANNELS - 1, without reserving it. Example: used
            // {0, 1, 3} gives 2, and all eight used gives -1.
            int channel;
            for (channel = 0; channel < MAXCHANNELS; channel++)
            {
                if (!usedChannels.Contains(channel))
                {
                    return channel;
                }
            }
            return (-1);
        }
        /// <summary>
        /// Reserves the number from PeekFirstAvailableChannelNumber, or returns -1 and reserves
        /// nothing when all are taken.
        /// </summary>
        public int GetFirstAvailableChannelNumber()
        {
            int channel = PeekFirstAvailableChannelNumber();
            if (channel < 0) return (-1);
            else
                usedChannels.Add(channel);

            return channel;

        }
        /// <summary>
        /// Releasing a number that was never reserved does nothing.
        /// </summary>
        public void ReleaseChannelNumber(int channel)
        {
            usedChannels.Remove(channel);
        }

        /// <summary>
        /// Counts reserved numbers, not entries in mChannels.
        /// </summary>
        public int GetNumberOfActiveChannels()
        {
            return usedChannels.Count;
        }

        /// <summary>
        /// Output goes through System.Diagnostics.Trace, which is compiled in because TRACE is
        /// defined at the top of the file.
        /// </summary>
        public void DumpInfo()
        {
            using (Aldetra.Threading.TimedLock.Lock(mChannels))
            {
                using (Aldetra.Threading.TimedLock.Lock(mConnectedClients))
                {
                    System.Diagnostics.Trace.WriteLine("DumpInfo - mConnectedInstructors");
                    foreach (String clientName in mConnectedClients.Keys)
                    {
                        System.Diagnostics.Trace.WriteLine("mConnectedInstructor contains = " + clientName);
                    }
                    System.Diagnostics.Trace.WriteLine("DumpInfo - mChannels");
                    foreach (String channelName in mChannels.Keys)
                    {
                        foreach (String attendeName in mChannels[channelName].Keys)
                        {

                            System.Diagnostics.Trace.WriteLine("mChannels contains channel = " + channelName
                                + " with attendee " + attendeName);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Reapplies the current input and output devices to the recorder and player. The
        /// audio-route device is not reapplied, and failures are reported rather than thrown.
        /// </summary>
        public void ResetAudioDevices()
        {
            if (ConfigManager.logDispose)
            {
                NetDataLib.ClientWarningManager.get().reportTrace("ResetAudioDevices");
            }

            try
            {
                DeviceConf dConf = getDeviceConfiguration();

                player.SetAudioDevice(dConf.outputDevice);
                recorder.SetAudioDevice(dConf.inputDevice);
            }
            catch (Exception e)
            {
                NetDataLib.ClientWarningManager.get().reportException(e, "ResetAudioDevices failed: " + e.Message);
            }
        }

        // get/set

        public void setSenderIsManikinWithFirstGenLinkbox(Boolean value)
        {
            // The change is carried by the next status broadcast, at the latest within 5000 ms.
            // mSoundData must exist, so startNetwork must have run.
            if (ConfigManager.logAudioRouting)
            {
                NetDataLib.ClientWarningManager.get().reportTrace("setSenderIsManikinWithFirstGenLinkbox:  " + value);
            }
            // processTcpPackets on peers copies this flag into their client table.
            mSoundData.mSenderIsManikinWithFirstGenLinkbox = value;
        }

        public void setSenderIsManikinWithSecondGenLinkbox(bool value)
        {
            if (ConfigManager.logAudioRouting)
            {
                NetDataLib.ClientWarningManager.get().reportTrace("setSenderIsManikinWithSecondGenLinkbox:  " + value);
            }
            mSoundData.mSenderIsManikinWithSecondGenLinkbox = value;
        }

        public void setSenderIsVirtualManikin(Boolean value)
        {
            if (ConfigManager.logAudioRouting)
            {
                NetDataLib.ClientWarningManager.get().reportTrace("setSenderIsVirtualManikin:  " + value);
            }
            mSoundData.mSenderIsVirtualManikin = value;
        }

        public DeviceConf getDeviceConfiguration()
        {
            return mAudioDeviceConfiguration;
        }

        public void outputDeviceChanged(AudioDevice dev)
        {
            player.SetAudioDevice(dev);
        }

        public void audioRouteOutputDeviceChanged(AudioDevice dev)
        {
            player.SetAudioRouteDevice(dev);
        }

        public void inputDeviceChanged(AudioDevice dev)
        {
            recorder.SetAudioDevice(dev);
        }

        /// <summary>
        /// Frame 1 is the caller, so calling this from updateChannelAttendee gives
        /// "VoiceConf.VoiceManager updateChannelAttendee".
        /// </summary>
        public string __Function()
        {
            StackTrace st = new StackTrace();
            return st.GetFrame(1).GetMethod().ReflectedType?.ToString() + " " + st.GetFrame(1).GetMethod().Name;
        }


        /// <summary>
        /// Built from the current local name on every call, unlike the LinkBox name, which is
        /// cached.
        /// </summary>
        public string getAudioRoutingChannelName()
        {
            return ConfigManager.audioRoutingChannelNamePrefix + " " + localMachineName;
        }

        public string getLinkBox2ndGenChannelName()
        {
            // Computed once, with the local name lowercased invariantly. Example: prefix P and
            // machine "LAB-PC" give "P lab-pc", and later calls return the cached string.
            if (linkBoxChannelName == null && localMachineName != null)
            {
                linkBoxChannelName = ConfigManager.linkBoxG2ChannelNamePrefix + " " + localMachineName.ToLowerInvariant();
            }
            return linkBoxChannelName;
        }

        public string getVirtualManikinChannelName()
        {
            return ConfigManager.virtualChannelNamePrefix + " " + localMachineName;
        }

        /// <summary>
        /// Sends every 500 ms on a thread-pool thread. A stopped timer is rebuilt on the next
        /// start, since Stop sets the field to null.
        /// </summary>
        public void StartLinkBoxKeepAlive()
        {
            if (this.linkBoxKeepAlive == null)
            {
                this.linkBoxKeepAlive = new System.Timers.Timer();
                this.linkBoxKeepAlive.Elapsed += new ElapsedEventHandler(sendLinkBoxKeepAliveMessage);
            }
            this.linkBoxKeepAlive.Interval = 500;
            this.linkBoxKeepAlive.Enabled = true;
        }

        /// <summary>
        /// Stops the timer and drops the reference; a tick already running can still finish.
        /// </summary>
        void StopLinkBoxKeepAlive()
        {
            if (this.linkBoxKeepAlive != null)
            {
                this.linkBoxKeepAlive.Stop();
                this.linkBoxKeepAlive = null;
            }
        }

        void sendLinkBoxKeepAliveMessage(Object sender, EventArgs args)
        {
            if (mVoiceSendJobLinkBoxUDP != null)
            {
                // Pending settings ride on the shared keep-alive packet and are then cleared, so
                // each value is sent once and null means unchanged.
                KEEP_ALIVE_PACKET.cutOffFrequency = LinkBoxCutOffFrequency;
                KEEP_ALIVE_PACKET.micVolume = LinkBoxMicVolume;
                KEEP_ALIVE_PACKET.speakerVolume = LinkBoxSpeakerVolume;
                mVoiceSendJobLinkBoxUDP.SendRaw(SimPacketSerialization.Serialize(KEEP_ALIVE_PACKET));
                LinkBoxCutOffFrequency = null;
                LinkBoxMicVolume = null;
                LinkBoxSpeakerVolume = null;
            }
        }

        /// <summary>
        /// Plays a file into the LinkBox channel only when this machine is an attendee of it.
        /// Otherwise NoChannel is returned and nothing changes.
        /// </summary>
        public PlayResult PlayFileOnceOnLinkBoxChannel(string path, int offsetMs, out long soundLength, bool forceNewConversion = false)
        {
            PlayResult rt = PlayResult.Success;
            soundLength = 0;
            bool foundLinkBox = false;
            using (Aldetra.Threading.TimedLock.Lock(mChannels))
            {
                // The check and the channel switch happen under the mChannels lock.
                if (mChannels.ContainsKey(getLinkBox2ndGenChannelName()))
                {
                    foreach (Attendee attendee in mChannels[getLinkBox2ndGenChannelName()].Values)
                    {
                        // Exact, case-sensitive comparison with the local machine name.
                        if (attendee.getName() == VoiceManager.sGet().localMachineName)
                        {
                            // Saves the current channel and type so ResetStatusAfterPlayingWav can
                            // restore them.
                            previousActiveChannel = getActiveChannel();
                            previousChannelType = getCurrentChannelType();
                            setActiveChannel(getLinkBox2ndGenChannelName());
                            setCurrentChannelType(ChannelType.LINKBOX);
                            // Turns on WAV recording while keeping the current microphone and
                            // remote flags, then raises the machine-wide speak event so other
                            // processes see voice traffic.
                            startRecording(recorder.RecordingStatus.IsRecordingFromMic, true, recorder.RecordingStatus.IsRecordingFromRemote);
                            VoiceManager.sGet().speakEvent.Set();
                            rt = recorder.PlayFileOnce(path, offsetMs, out soundLength, forceNewConversion);
                            foundLinkBox = true;
                            break;
                        }
                    }
                }
            }
            if (!foundLinkBox)
            {
                NetDataLib.ClientWarningManager.get().reportTrace("Unable to find a linkbox to play sound on");
                rt = PlayResult.NoChannel;
            }
            return rt;
        }

        /// <summary>
        /// Stopping goes through the same reset as a natural finish, restoring the saved channel.
        /// </summary>
        public void StopFileOnLinkBoxChannel()
        {
            ResetStatusAfterPlayingWav();
        }
        /// <summary>
        /// Pauses file playback only; the channel and the speak event stay as they are.
        /// </summary>
        public void PauseFileOnLinkBoxChannel()
        {
            recorder.PauseFile();
        }


        /// <summary>
        /// Raises PlayFinished at once and schedules the reset 100 ms later on a one-shot timer.
        /// Each call creates its own timer.
        /// </summary>
        public void OnPlayFinished(object sender)
        {
            if (PlayFinished != null)
            {
                PlayFinished(this);
            }

            // Call timer as PTT should not be gone immediately after play has finished
            System.Timers.Timer playTimer = new System.Timers.Timer(100);
            playTimer.Elapsed += new ElapsedEventHandler(timer_Elapsed);
            playTimer.AutoReset = false;
            playTimer.Enabled = true;
            playTimer.Start();
        }

        /// <summary>
        /// Runs on a thread-pool thread 100 ms after playback finished.
        /// </summary>
        void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            ResetStatusAfterPlayingWav();
        }

        /// <summary>
        /// Stops only WAV recording, unmutes incoming audio and resets the speak event. The saved
        /// channel is restored if one exists and is never cleared, so later resets restore it
        /// again.
        /// </summary>
        void ResetStatusAfterPlayingWav()
        {
            stopRecording(false, true, false);
            unMuteAll();
            VoiceManager.sGet().speakEvent.Reset();
            // Chanel/channeltype could have been changed during our sound playing, so be prepared to do nothing if so
            if (previousActiveChannel != null)
            {
                setActiveChannel(previousActiveChannel);
                setCurrentChannelType(previousChannelType);
            }
        }

        /// <summary>
        /// LinkBox traffic starts remote recording unless it is already running or a device change
        /// is in progress. The LinkBox channel becomes active only when no channel is active.
        /// </summary>
        public void OnPacketReceieved(String channel)
        {
            if (!string.IsNullOrEmpty(channel) && channel == getLinkBox2ndGenChannelName())
            {
                if (!this.RecordingStatus.IsRecordingFromRemote && !recorder.IsSettingAudioDevice)
                {
                    startRecording(false, false, true);
                }
                // An existing active channel is never overridden by LinkBox traffic.
                if (getActiveChannel() != getLinkBox2ndGenChannelName())
                {
                    if (getActiveChannel() == null || getActiveChannel() == "")
                    {
                        if (!recorder.IsSettingAudioDevice)
                        {
                            setActiveChannel(getLinkBox2ndGenChannelName());
                            setCurrentChannelType(ChannelType.LINKBOX);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Negative percentages clamp to 0, values above 1 are not capped, and the cast truncates.
        /// If maxVolume were 1000, 0.5 would give 500.
        /// </summary>
        public void AdjustAudioRouteVolume(double percentage)
        {
            //1 = Max.  -1 = Min.
            masterSpeaker.SetARSpeakerVolume((UInt32)(ConfigManager.maxVolume * Math.Max(0, percentage)));
        }

        /// <summary>
        /// Mutes or unmutes only the audio-route speaker, not the main output.
        /// </summary>
        public void MuteAudioRouteVolume(Boolean mute)
        {
            if (mute)
            {
                masterSpeaker.MuteARSpeaker();
            }
            else
            {
                masterSpeaker.UnMuteARSpeaker();
            }
        }

        /// <summary>
        /// Replays the status of the first LinkBox client to ConfigManager; nothing happens without
        /// a LinkBox entry.
        /// </summary>
        public void OnSessionReady()
        {
            if (configMngr != null && mConnectedClients != null)
            using (Aldetra.Threading.TimedLock.Lock(mConnectedClients))
            {
                foreach (KeyValuePair<string, ClientInfo> client in mConnectedClients)
                {
                    if (client.Value.isLinkBox)
                    {
                        configMngr.manikinStateChanged(client.Value.connectionStatus);
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// Sends the new buffer size with the current sample rate to peers;
        /// ConfigManager.BufferSize is not changed here.
        /// </summary>
        public void SetBufferSize(int bufferSize)
        {
            NetDataLib.ClientWarningManager.get().reportTrace(String.Format("Change buffer size to {0}", bufferSize));
            configMngr.sendSoundQualityConfigUpdate(ConfigManager.SampleRate, bufferSize);
        }

        /// <summary>
        /// Every log level is forwarded to the trace through the supplied formatter; the event id
        /// and log level are not used.
        /// </summary>
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception,
            Func<TState, Exception, string> formatter)
        {
            NetDataLib.ClientWarningManager.get().reportTrace(
                formatter(state, exception)
            );
        }

        /// <summary>
        /// Reports every level as enabled, so the logging library formats each message.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel)
        {
            return true;
        }

        /// <summary>
        /// Returns null, so scopes carry no state and nothing is disposed when they end.
        /// </summary>
        public IDisposable BeginScope<TState>(TState state)
        {
            return null;
        }
    }
}
