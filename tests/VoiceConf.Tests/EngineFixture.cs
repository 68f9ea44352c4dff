using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VoiceConf.Tests
{
    /// <summary>
    /// The engine is a process-wide singleton that cannot be started twice, so every test that
    /// needs it shares this one instance, started the way the start program starts it. The
    /// delegates that the engine calls record what they are told in Events. The user's settings
    /// in the registry are set aside for the run, so that the engine starts from the shipped
    /// settings, and put back when the process exits.
    /// </summary>
    public class EngineFixture
    {
        public const string SettingsKey = "SOFTWARE\\Zalrevel Medical\\VoiceConferenceApplication";

        public VoiceManager Vm;
        public ConfigManager Config;
        public ConcurrentQueue<string> Events = new ConcurrentQueue<string>();
        public readonly string PlaybackDir = Path.Combine(Path.GetTempPath(), "voiceconf-tests-" + Process.GetCurrentProcess().Id);

        public EngineFixture()
        {
            RegistryKey key = Registry.CurrentUser.OpenSubKey(SettingsKey);
            Dictionary<string, object> saved = (key == null) ? null : key.GetValueNames().ToDictionary(n => n, n => key.GetValue(n));
            Registry.CurrentUser.DeleteSubKeyTree(SettingsKey, false);
            AppDomain.CurrentDomain.ProcessExit += (s, e) =>
            {
                Registry.CurrentUser.DeleteSubKeyTree(SettingsKey, false);
                if (saved != null)
                {
                    RegistryKey restored = Registry.CurrentUser.CreateSubKey(SettingsKey);
                    foreach (KeyValuePair<string, object> value in saved)
                    {
                        restored.SetValue(value.Key, value.Value);
                    }
                }
            };
            Environment.SetEnvironmentVariable("VOICECONF_PLAYBACK_DIR", PlaybackDir);
            VoiceManager.VoiceConfForm = new Form();
            Vm = VoiceManager.sGet();
            Config = ConfigManager.sGet();
            Vm.setReEvaluateBonjourDataDelegate(() =>
            {
                foreach (KeyValuePair<string, VcaServiceItem> service in mDNSForVCA.get().Services)
                {
                    Vm.ProcessBonjourData(service.Key, service.Value);
                }
            });
            Vm.setLinkBoxPacketReceivedDelegate((host, ip) => Events.Enqueue("linkbox " + host + " " + ip));
            Vm.setGuiUpdateDelegate(() => Events.Enqueue("gui"));
            Config.setTwoWayCommunicationSettingChangeDelegate(on => Events.Enqueue("twoway " + on));
            Config.setEchoCancellingStateChangeDelegate(on => Events.Enqueue("echo " + on));
            Config.setVolumeLevelChangeDelegate((op, volume) => Events.Enqueue("volume " + op + " " + volume));
            Vm.startNetwork();
            Vm.startPlaying();
        }

        /// <summary>
        /// The samples that an output device has played so far (the default device is Guid.Empty).
        /// </summary>
        public short[] Played(Guid device)
        {
            string path = Path.Combine(PlaybackDir, device + ".raw");
            byte[] bytes;
            using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                bytes = new byte[file.Length & ~1L];
                file.Read(bytes, 0, bytes.Length);
            }
            short[] samples = new short[bytes.Length / 2];
            Buffer.BlockCopy(bytes, 0, samples, 0, bytes.Length);
            return samples;
        }
    }

    [CollectionDefinition("Engine")]
    public class EngineCollection : ICollectionFixture<EngineFixture>
    {
    }
}
