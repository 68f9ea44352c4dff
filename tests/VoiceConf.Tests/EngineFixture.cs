using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VoiceConf.Tests
{
    /// <summary>
    /// The engine is a process-wide singleton that cannot be started twice, so every test that
    /// needs it shares this one instance, started the way the start program starts it. The
    /// delegates that the engine calls record what they are told in Events.
    /// </summary>
    public class EngineFixture
    {
        public VoiceManager Vm;
        public ConfigManager Config;
        public ConcurrentQueue<string> Events = new ConcurrentQueue<string>();

        public EngineFixture()
        {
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
    }

    [CollectionDefinition("Engine")]
    public class EngineCollection : ICollectionFixture<EngineFixture>
    {
    }
}
