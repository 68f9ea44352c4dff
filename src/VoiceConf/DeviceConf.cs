using System;
using System.Globalization;

namespace VoiceConf
{
    /// <summary>
    /// The audio devices, pans and audio-route switch chosen for this machine, read from the
    /// registry. A device that is not stored is the default device; a pan that is not stored is
    /// the centre.
    /// </summary>
    public class DeviceConf
    {
        public AudioDevice outputDevice;
        public AudioDevice inputDevice;
        public AudioDevice audioRouteOutputDevice;
        public DevicePan outputDevicePan;
        public DevicePan audioRouteDevicePan;
        private readonly bool enableAudioRoute;

        public DeviceConf()
        {
            ConfigManager config = ConfigManager.sGet();
            outputDevice = readDevice(config, ConfigManager.OUTPUT_DEVICE_KEY);
            inputDevice = readDevice(config, ConfigManager.INPUT_DEVICE_KEY);
            audioRouteOutputDevice = readDevice(config, ConfigManager.AUDIO_ROUTE_OUTPUT_DEVICE_KEY);
            outputDevicePan = new DevicePan(config.readRegistryString(ConfigManager.OUTPUT_PAN_KEY, DevicePan.CENTRE));
            audioRouteDevicePan = new DevicePan(config.readRegistryString(ConfigManager.AUDIO_ROUTE_PAN_KEY, DevicePan.CENTRE));
            enableAudioRoute = config.readRegistryBool(ConfigManager.ENABLE_AUDIO_ROUTE_KEY, false);
        }

        public bool EnableAudioRoute
        {
            get { return enableAudioRoute; }
        }

        /// <summary>
        /// Nothing is watched for device changes, so there is nothing to stop.
        /// </summary>
        public void Stop()
        {
        }

        private static AudioDevice readDevice(ConfigManager config, string key)
        {
            Guid guid;
            if (Guid.TryParse(config.readRegistryString(key, ""), out guid) && guid != Guid.Empty)
            {
                return new AudioDevice(guid.ToString(), guid);
            }
            return new AudioDevice("Default device", Guid.Empty);
        }
    }

    /// <summary>
    /// A left/right balance as stored: the share of the left side, "0.5" is the centre and
    /// "0.25" is 25% left / 75% right. DirectSoundPanValue is the same balance on DirectSound's
    /// scale, -10000 (left) to 10000 (right).
    /// </summary>
    public class DevicePan
    {
        public const string CENTRE = "0.5";

        public DevicePan(string panString)
        {
            double leftShare;
            if (!double.TryParse(panString, NumberStyles.Float, CultureInfo.InvariantCulture, out leftShare)
                || leftShare < 0 || leftShare > 1)
            {
                panString = CENTRE;
                leftShare = 0.5;
            }
            PanString = panString;
            DirectSoundPanValue = (0.5 - leftShare) * 20000;
        }

        public string PanString { get; private set; }
        public double DirectSoundPanValue { get; private set; }
    }
}
