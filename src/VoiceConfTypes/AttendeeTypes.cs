/*
 * Holds plain data types for the VoiceConf client. Attendee is a mutable record with getter and
 * setter pairs. Delegates is a container of callback signatures. The remaining classes are groups
 * of integer constants for multimedia error bases, ACM driver-detail string lengths, wave format
 * tags, ACM metric indexes and ACM format-enumeration flags. None of the setters validates
 * anything, so null strings and any status number are accepted. The only derived answer is
 * isOnline, which compares the stored status with 1.
 */
namespace VoiceConfTypes
{


    /// <summary>
    /// Client side representation of a VoiceConf client
    /// </summary>
    public class Attendee
    {

        /// <summary>
        /// Display name. It starts equal to the network name, but the two fields change
        /// independently afterwards.
        /// </summary>
        private string mName;
        /// <summary>
        /// Raw status number with no range check. isOnline treats only the value 1 as online.
        /// </summary>
        private int mStatus;
        /// <summary>
        /// Free-text type such as server or user. Nothing in this class compares or restricts it.
        /// </summary>
        private string mType;
        /// <summary>
        /// Stores whatever string was passed as the address. It is not parsed here.
        /// </summary>
        private string mlocalIpAddress;
        /// <summary>
        /// Starts as the same string as the display name. Only setNetworkName changes it
        /// afterwards.
        /// </summary>
        private string mNetworkName;
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="attendeeName">The (nice) name of the VoiceConf client</param>
        /// <param name="status">State, one of StatusState</param>
        /// <param name="type">What type (server, user)</param>
        public Attendee(string attendeeName, int status, string type, string address)
        {
            mName = attendeeName;
            mStatus = status;
            mType = type;
            mlocalIpAddress = address;
            // Both name fields come from attendeeName. So a new Attendee returns the same value
            // from getName and getNetworkName until one of the two setters runs. After
            // setName("Lobby"), getName returns "Lobby" while getNetworkName still returns the
            // constructor's name.
            mNetworkName = attendeeName;
        }

        /// <summary>
        /// Returns the same instance so calls can be chained. For example,
        /// a.setStatus(1).isOnline() gives true.
        /// </summary>
        public Attendee setStatus(int s)
        {
            mStatus = s;
            return this;
        }

        public int getStatus()
        {
            return mStatus;
        }

        public string getType()
        {
            return mType;
        }

        public void setType(string type)
        {
            mType = type;
        }

        /// <summary>
        /// Convenience method to check if client's status is online
        /// </summary>
        public bool isOnline()
        {
            // Only an exact 1 counts as online. A status of 0, 2 or a negative number all give
            // false.
            return mStatus == 1;
        }

        /// <summary>
        /// Get nice name of client
        /// </summary>
        public string getName()
        {
            return mName;
        }

        /// <summary>
        /// Get network name of client
        /// </summary>
        public string getNetworkName()
        {
            // This may differ from getName once either setter has been used.
            return mNetworkName;
        }

        /// <summary>
        /// Get clients IP
        /// </summary>
        public string getIP()
        {
            // Returns the string exactly as it was stored, including null.
            return mlocalIpAddress;
        }

        /// <summary>
        /// Changes only the display name. The network name keeps its previous value.
        /// </summary>
        public void setName(string name)
        {
            mName = name;
        }

        /// <summary>
        /// Changes only the network name. The display name returned by getName is untouched.
        /// </summary>
        public void setNetworkName(string networkName)
        {
            mNetworkName = networkName;
        }

        /// <summary>
        /// No format check is made, so any string, including null, replaces the stored address.
        /// </summary>
        public void setIP(string IP)
        {
            mlocalIpAddress = IP;
        }
    }

    /// <summary>
    /// Define a delegate for the GUI thread
    /// </summary>
    public class Delegates
    {
        /// <summary>
        /// The class only nests delegate types, so they are referred to as Delegates.GUICallback
        /// and so on, and no instance is needed. Parameterless callbacks like this one pass no
        /// data, so the target must read whatever state it needs itself.
        /// </summary>
        public delegate void GUICallback();
        public delegate void DisplayNewConnectionsCallback();
        /// <summary>
        /// The host and the ip are both handed over as plain strings. Nothing here parses or checks
        /// them.
        /// </summary>
        public delegate void LinkBoxPacketReceivedCallBack(string host, string ip);
        public delegate void ReEvaluateBonjourData();
    }

    /// <summary>
    /// Error-code bases. Each family of multimedia errors is numbered as an offset from its base.
    /// </summary>
    internal class BaseValuesConstants
    {
        // See mmsystem.h
        public const int MMSYSERR_BASE = 0;
        /// <summary>
        /// Wave errors start at 32 and mixer errors at 1024. For example, a wave error with offset
        /// 1 has the code 32 + 1 = 33. Because the general base is 0, general errors equal their
        /// offsets.
        /// </summary>
        public const int WAVERR_BASE = 32;
        // mmreg.h
        public const int MIXERR_BASE = 1024;

        // Constants according to msacm.h
        public const int ACMDRIVERDETAILS_SHORTNAME_CHARS = 32;
        /// <summary>
        /// These are character counts for the fixed-length name fields of the ACM driver details,
        /// including the terminating null. A field of 128 characters therefore holds at most 127
        /// visible characters.
        /// </summary>
        public const int ACMDRIVERDETAILS_LONGNAME_CHARS = 128;
        public const int ACMDRIVERDETAILS_COPYRIGHT_CHARS = 80;
        public const int ACMDRIVERDETAILS_LICENSING_CHARS = 128;
        public const int ACMDRIVERDETAILS_FEATURES_CHARS = 512;
    }

    /// <summary>
    /// Format tag values as carried in a wave format header. The native tag field is 16 bits wide,
    /// and every value here fits, the largest being 0x2000.
    /// </summary>
    internal class wFormatTagID
    {

        ////////////////////////////////////////////////////////////////////////////////////
        // WAVE Format IDs
        ////////////////////////////////////////////////////////////////////////////////////

        // Unknown
        public const int WAVE_FORMAT_UNKNOWN = 0x0000;
        /// <summary>
        /// The values are hexadecimal, so 0x0010 further down is 16, not 10. The list is in
        /// ascending order of value.
        /// </summary>
        public const int WAVE_FORMAT_ADPCM = 0x0002;
        public const int WAVE_FORMAT_IEEE_FLOAT = 0x0003;
        public const int WAVE_FORMAT_VSELP = 0x0004;
        public const int WAVE_FORMAT_IBM_CVSD = 0x0005;
        public const int WAVE_FORMAT_ALAW = 0x0006;
        public const int WAVE_FORMAT_MULAW = 0x0007;
        public const int WAVE_FORMAT_DTS = 0x0008;
        public const int WAVE_FORMAT_DRM = 0x0009;
        public const int WAVE_FORMAT_OKI_ADPCM = 0x0010;
        public const int WAVE_FORMAT_DVI_ADPCM = 0x0011;
        /// <summary>
        /// IMA_ADPCM has the same value as DVI_ADPCM (0x0011). A tag of 0x0011 cannot be told apart
        /// as one or the other, and a switch cannot list both as separate case labels.
        /// </summary>
        public const int WAVE_FORMAT_IMA_ADPCM = 0x0011;
        public const int WAVE_FORMAT_MEDIASPACE_ADPCM = 0x0012;
        public const int WAVE_FORMAT_SIERRA_ADPCM = 0x0013;
        public const int WAVE_FORMAT_G723_ADPCM = 0x0014;
        public const int WAVE_FORMAT_DIGISTD = 0x0015;
        public const int WAVE_FORMAT_DIGIFIX = 0x0016;
        public const int WAVE_FORMAT_DIALOGIC_OKI_ADPCM = 0x0017;
        public const int WAVE_FORMAT_MEDIAVISION_ADPCM = 0x0018;
        public const int WAVE_FORMAT_CU_CODEC = 0x0019;
        public const int WAVE_FORMAT_YAMAHA_ADPCM = 0x0020;
        public const int WAVE_FORMAT_SONARC = 0x0021;
        public const int WAVE_FORMAT_DSPGROUP_TRUESPEECH = 0x0022;
        public const int WAVE_FORMAT_ECHOSC1 = 0x0023;
        public const int WAVE_FORMAT_AUDIOFILE_AF36 = 0x0024;
        public const int WAVE_FORMAT_APTX = 0x0025;
        public const int WAVE_FORMAT_AUDIOFILE_AF10 = 0x0026;
        public const int WAVE_FORMAT_PROSODY_1612 = 0x0027;
        public const int WAVE_FORMAT_LRC = 0x0028;
        public const int WAVE_FORMAT_DOLBY_AC2 = 0x0030;
        public const int WAVE_FORMAT_GSM610 = 0x0031;
        public const int WAVE_FORMAT_MSNAUDIO = 0x0032;
        public const int WAVE_FORMAT_ANTEX_ADPCME = 0x0033;
        public const int WAVE_FORMAT_CONTROL_RES_VQLPC = 0x0034;
        public const int WAVE_FORMAT_DIGIREAL = 0x0035;
        public const int WAVE_FORMAT_DIGIADPCM = 0x0036;
        public const int WAVE_FORMAT_CONTROL_RES_CR10 = 0x0037;
        public const int WAVE_FORMAT_NMS_VBXADPCM = 0x0038;
        public const int WAVE_FORMAT_CS_IMAADPCM = 0x0039;
        public const int WAVE_FORMAT_ECHOSC3 = 0x003A;
        public const int WAVE_FORMAT_ROCKWELL_ADPCM = 0x003B;
        public const int WAVE_FORMAT_ROCKWELL_DIGITALK = 0x003C;
        public const int WAVE_FORMAT_XEBEC = 0x003D;
        public const int WAVE_FORMAT_G721_ADPCM = 0x0040;
        public const int WAVE_FORMAT_G728_CELP = 0x0041;
        public const int WAVE_FORMAT_MSG723 = 0x0042;
        public const int WAVE_FORMAT_MPEG = 0x0050;
        public const int WAVE_FORMAT_RT24 = 0x0052;
        public const int WAVE_FORMAT_PAC = 0x0053;
        public const int WAVE_FORMAT_MPEGLAYER3 = 0x0055;
        public const int WAVE_FORMAT_LUCENT_G723 = 0x0059;
        public const int WAVE_FORMAT_CIRRUS = 0x0060;
        public const int WAVE_FORMAT_ESPCM = 0x0061;
        public const int WAVE_FORMAT_VOXWARE = 0x0062;
        public const int WAVE_FORMAT_CANOPUS_ATRAC = 0x0063;
        /// <summary>
        /// Do not confuse this with G726ADPCM (0x0140) below. The names are nearly the same but the
        /// values differ, so match by value.
        /// </summary>
        public const int WAVE_FORMAT_G726_ADPCM = 0x0064;
        public const int WAVE_FORMAT_G722_ADPCM = 0x0065;
        public const int WAVE_FORMAT_DSAT_DISPLAY = 0x0067;
        public const int WAVE_FORMAT_VOXWARE_BYTE_ALIGNED = 0x0069;
        public const int WAVE_FORMAT_VOXWARE_AC8 = 0x0070;
        public const int WAVE_FORMAT_VOXWARE_AC10 = 0x0071;
        public const int WAVE_FORMAT_VOXWARE_AC16 = 0x0072;
        public const int WAVE_FORMAT_VOXWARE_AC20 = 0x0073;
        public const int WAVE_FORMAT_VOXWARE_RT24 = 0x0074;
        public const int WAVE_FORMAT_VOXWARE_RT29 = 0x0075;
        public const int WAVE_FORMAT_VOXWARE_RT29HW = 0x0076;
        public const int WAVE_FORMAT_VOXWARE_VR12 = 0x0077;
        public const int WAVE_FORMAT_VOXWARE_VR18 = 0x0078;
        public const int WAVE_FORMAT_VOXWARE_TQ40 = 0x0079;
        public const int WAVE_FORMAT_SOFTSOUND = 0x0080;
        public const int WAVE_FORMAT_VOXWARE_TQ60 = 0x0081;
        public const int WAVE_FORMAT_MSRT24 = 0x0082;
        /// <summary>
        /// SIPROLAB_G729A below has a different value (0x0134), so the two G729A names are not
        /// interchangeable.
        /// </summary>
        public const int WAVE_FORMAT_G729A = 0x0083;
        public const int WAVE_FORMAT_MVI_MVI2 = 0x0084;
        public const int WAVE_FORMAT_DF_G726 = 0x0085;
        public const int WAVE_FORMAT_DF_GSM610 = 0x0086;
        public const int WAVE_FORMAT_ISIAUDIO = 0x0088;
        public const int WAVE_FORMAT_ONLIVE = 0x0089;
        public const int WAVE_FORMAT_SBC24 = 0x0091;
        public const int WAVE_FORMAT_DOLBY_AC3_SPDIF = 0x0092;
        public const int WAVE_FORMAT_MEDIASONIC_G723 = 0x0093;
        public const int WAVE_FORMAT_PROSODY_8KBPS = 0x0094;
        public const int WAVE_FORMAT_ZYXEL_ADPCM = 0x0097;
        public const int WAVE_FORMAT_PHILIPS_LPCBB = 0x0098;
        public const int WAVE_FORMAT_PACKED = 0x0099;
        public const int WAVE_FORMAT_MALDEN_PHONYTALK = 0x00A0;
        public const int WAVE_FORMAT_RHETOREX_ADPCM = 0x0100;
        public const int WAVE_FORMAT_IRAT = 0x0101;
        public const int WAVE_FORMAT_VIVO_G723 = 0x0111;
        public const int WAVE_FORMAT_VIVO_SIREN = 0x0112;
        public const int WAVE_FORMAT_DIGITAL_G723 = 0x0123;
        public const int WAVE_FORMAT_SANYO_LD_ADPCM = 0x0125;
        public const int WAVE_FORMAT_SIPROLAB_ACEPLNET = 0x0130;
        public const int WAVE_FORMAT_SIPROLAB_ACELP4800 = 0x0131;
        public const int WAVE_FORMAT_SIPROLAB_ACELP8V3 = 0x0132;
        public const int WAVE_FORMAT_SIPROLAB_G729 = 0x0133;
        public const int WAVE_FORMAT_SIPROLAB_G729A = 0x0134;
        public const int WAVE_FORMAT_SIPROLAB_KELVIN = 0x0135;
        public const int WAVE_FORMAT_G726ADPCM = 0x0140;
        public const int WAVE_FORMAT_QUALCOMM_PUREVOICE = 0x0150;
        public const int WAVE_FORMAT_QUALCOMM_HALFRATE = 0x0151;
        public const int WAVE_FORMAT_TUBGSM = 0x0155;
        public const int WAVE_FORMAT_MSAUDIO1 = 0x0160;
        public const int WAVE_FORMAT_UNISYS_NAP_ADPCM = 0x0170;
        public const int WAVE_FORMAT_UNISYS_NAP_ULAW = 0x0171;
        public const int WAVE_FORMAT_UNISYS_NAP_ALAW = 0x0172;
        public const int WAVE_FORMAT_UNISYS_NAP_16K = 0x0173;
        public const int WAVE_FORMAT_CREATIVE_ADPCM = 0x0200;
        public const int WAVE_FORMAT_CREATIVE_FASTSPEECH8 = 0x0202;
        public const int WAVE_FORMAT_CREATIVE_FASTSPEECH10 = 0x0203;
        public const int WAVE_FORMAT_UHER_ADPCM = 0x0210;
        public const int WAVE_FORMAT_QUARTERDECK = 0x0220;
        public const int WAVE_FORMAT_ILINK_VC = 0x0230;
        public const int WAVE_FORMAT_RAW_SPORT = 0x0240;
        public const int WAVE_FORMAT_ESST_AC3 = 0x0241;
        public const int WAVE_FORMAT_IPI_HSX = 0x0250;
        public const int WAVE_FORMAT_IPI_RPELP = 0x0251;
        public const int WAVE_FORMAT_CS2 = 0x0260;
        public const int WAVE_FORMAT_SONY_SCX = 0x0270;
        public const int WAVE_FORMAT_FM_TOWNS_SND = 0x0300;
        public const int WAVE_FORMAT_BTV_DIGITAL = 0x0400;
        public const int WAVE_FORMAT_QDESIGN_MUSIC = 0x0450;
        public const int WAVE_FORMAT_VME_VMPCM = 0x0680;
        public const int WAVE_FORMAT_TPC = 0x0681;
        public const int WAVE_FORMAT_OLIGSM = 0x1000;
        public const int WAVE_FORMAT_OLIADPCM = 0x1001;
        public const int WAVE_FORMAT_OLICELP = 0x1002;
        public const int WAVE_FORMAT_OLISBC = 0x1003;
        public const int WAVE_FORMAT_OLIOPR = 0x1004;
        public const int WAVE_FORMAT_LH_CODEC = 0x1100;
        public const int WAVE_FORMAT_NORRIS = 0x1400;
        public const int WAVE_FORMAT_SOUNDSPACE_MUSICOMPRESS = 0x1500;
        public const int WAVE_FORMAT_DVM = 0x2000;
    }

    ///////////////////////////////////////////////////////////////////////////
    //                  Driver metrics definition                      //
    ///////////////////////////////////////////////////////////////////////////

    internal class uMetricValues
    {
        // Number of drivers
        public const int ACM_METRIC_COUNT_DRIVERS = 1;

        // Codecs (PCM-ADPCM, PCM-u-Law, ...)
        public const int ACM_METRIC_COUNT_CODECS = 2;

        // Converters (sample rate and such)
        public const int ACM_METRIC_COUNT_CONVERTERS = 3;

        // PCM filters
        public const int ACM_METRIC_COUNT_FILTERS = 4;

        // Install disabled/not enabled
        public const int ACM_METRIC_COUNT_DISABLED = 5;

        // HW Drivers
        public const int ACM_METRIC_COUNT_HARDWARE = 6;

        // number of local (per-instance) HWDD drivers installed
        public const int ACM_METRIC_COUNT_LOCAL_DRIVERS = 20;

        // number of local (per-instance) codecs installed
        public const int ACM_METRIC_COUNT_LOCAL_CODECS = 21;

        // number of local (per-instance) converters installed
        public const int ACM_METRIC_COUNT_LOCAL_CONVERTERS = 22;

        // number of local (per-instance) filters installed
        public const int ACM_METRIC_COUNT_LOCAL_FILTERS = 23;

        // number of disabled local (per-instance) drivers installed
        public const int ACM_METRIC_COUNT_LOCAL_DISABLED = 24;

        // Hardware wave input device
        public const int ACM_METRIC_HARDWARE_WAVE_INPUT = 30;

        // Hardware wave output device
        public const int ACM_METRIC_HARDWARE_WAVE_OUTPUT = 31;

        // Maximum Size of any format (4k for now)
        public const int ACM_METRIC_MAX_SIZE_FORMAT = 50;

        // Maximum Size of any filter (4k for now)
        public const int ACM_METRIC_MAX_SIZE_FILTER = 51;

        // Driver Support (bit field)
        public const int ACM_METRIC_DRIVER_SUPPORT = 100;

        // Driver Priority (0->100)
        public const int ACM_METRIC_DRIVER_PRIORITY = 101;
    }

    /// <summary>
    /// Unlike the other constant groups, these are uint. Each value is a single distinct bit, so
    /// they can be combined with the | operator. For example, WFORMATTAG | NCHANNELS gives
    /// 0x00030000.
    /// </summary>
    internal class acmFormatEnumFlags
    {
        /// <summary>
        /// Each bit from here to NSAMPLESPERSEC and WBITSPERSAMPLE names one field of a format that
        /// the enumeration is limited by.
        /// </summary>
        public const uint ACM_FORMATENUMF_WFORMATTAG = 0x00010000;
        public const uint ACM_FORMATENUMF_NCHANNELS = 0x00020000;
        public const uint ACM_FORMATENUMF_NSAMPLESPERSEC = 0x00040000;
        public const uint ACM_FORMATENUMF_WBITSPERSAMPLE = 0x00080000;
        public const uint ACM_FORMATENUMF_CONVERT = 0x00100000;
        public const uint ACM_FORMATENUMF_SUGGEST = 0x00200000;
        public const uint ACM_FORMATENUMF_HARDWARE = 0x00400000;
        /// <summary>
        /// INPUT and OUTPUT are separate bits, so both can be set in the same flags value.
        /// </summary>
        public const uint ACM_FORMATENUMF_INPUT = 0x00800000;
        public const uint ACM_FORMATENUMF_OUTPUT = 0x01000000;
    }
}
