using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using NetDataLib;
using VoiceConf;
using VoiceConfTypes;

namespace VoiceConfApp
{
    /// <summary>
    /// The start of the voice conference engine: a window with one push-to-talk button. The first
    /// argument names the channel to join; every further argument is a peer address to connect to.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: VoiceConfApp <channel> [peer-address ...]");
                Environment.Exit(2);
            }
            string channel = args[0];
            ClientWarningManager log = ClientWarningManager.get();

            Form form = new Form();
            form.Text = "Voice conference: " + channel;
            Button talk = new Button();
            talk.Text = "Push to talk";
            talk.Dock = DockStyle.Fill;
            form.Controls.Add(talk);
            VoiceManager.VoiceConfForm = form;

            VoiceManager vm = VoiceManager.sGet();
            ConfigManager config = ConfigManager.sGet();
            mDNSForVCA discovery = mDNSForVCA.get();

            vm.setReEvaluateBonjourDataDelegate(() =>
            {
                foreach (KeyValuePair<string, VcaServiceItem> service in discovery.Services)
                {
                    vm.ProcessBonjourData(service.Key, service.Value);
                }
            });
            discovery.ServiceListUpdated += () => vm.reEvaluateBonjourData();
            vm.setLinkBoxPacketReceivedDelegate((host, ip) => log.reportTrace("Link box packet from " + host + " at " + ip));
            vm.setGuiUpdateDelegate(() => log.reportTrace("Mic muted: " + vm.Mic.isMicMuted + ", speakers muted: " + vm.isSpeakerMuted()));
            config.setTwoWayCommunicationSettingChangeDelegate(on => log.reportTrace("Two-way communication: " + on));
            config.setEchoCancellingStateChangeDelegate(on => log.reportTrace("Echo cancelling: " + on));
            config.setVolumeLevelChangeDelegate((op, volume) => log.reportTrace("Volume change: " + op + " " + volume));
            // A new rate or buffer size takes effect when the devices are opened again; not on the
            // play thread, which SetBufferSize runs on and which the reset stops.
            config.soundQualityChange = () => form.BeginInvoke(new Action(vm.ResetAudioDevices));
            vm.setInstructorConnectionDelegate(() => log.reportTrace("Connected instructors: " + String.Join(", ", vm.getConnectedInstructors().Cast<string>())));
            vm.setManikinConnectionDelegate(() => log.reportTrace("Connected manikins: " + String.Join(", ", vm.getConnectedManikins().Cast<string>())));
            vm.setChannelUpdateDelegate(() =>
            {
                foreach (KeyValuePair<string, Dictionary<string, Attendee>> entry in vm.getChannels())
                {
                    log.reportTrace("Channel " + entry.Key + " attendees: " + String.Join(", ", entry.Value.Keys));
                }
            });

            vm.startNetwork();
            discovery.Init();
            discovery.StartDiscovery();
            vm.startPlaying();
            log.reportTrace("Engine started on " + vm.getLocalMachineName() + ", service published as " + discovery.Id);

            vm.setChannelData(channel, 1);
            vm.addChannel(channel, new Dictionary<string, Attendee>(StringComparer.OrdinalIgnoreCase));
            log.reportTrace("Joined channel " + channel);

            foreach (string peer in args.Skip(1))
            {
                vm.RequestManualConnection(peer, (host, ip) => log.reportTrace("Manual connection to " + host + " at " + ip));
            }

            // The recorder clears the active channel when a talk spurt ends, so each press sets it.
            talk.MouseDown += (s, e) =>
            {
                vm.setActiveChannel(channel);
                vm.startRecording(true, false, false);
            };
            talk.MouseUp += (s, e) => vm.stopRecording(true, false, false);
            form.FormClosed += (s, e) =>
            {
                vm.Stop();
                discovery.Dispose();
            };
            Application.Run(form);
        }
    }
}
