/*
 * Checks mDNS discovery inside one process: an mDNSPublisher announces the records of a
 * VcaServiceItem, and a browser from MDNSServiceFactory must list it under the publisher's Id,
 * report record changes through ChangedService and report a goodbye through RemovedService.
 * Records builds the announced dictionary and WaitFor polls until a deadline. Each networked test
 * creates its own publisher and browser and tears them down in finally, so a failed assertion does
 * not leave announcements running. One test checks how connect-back ids carry over through
 * Records, with no network involved.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using MDNSServices;
using NetDataLib;
using Xunit;

namespace VoiceConf.Tests
{
    /// <summary>
    /// Discovery between a publisher and a browser in this process, over the multicast loopback of
    /// the local interfaces (no multicast route is needed).
    /// </summary>
    public class DiscoveryTests
    {
        /// <summary>
        /// Polls every 20 ms and returns true as soon as the condition holds, so a condition that
        /// is already true returns at once; it returns false once more than ms milliseconds have
        /// passed with the condition still false.
        /// </summary>
        private static bool WaitFor(Func<bool> condition, int ms)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!condition())
            {
                if (sw.ElapsedMilliseconds > ms)
                    return false;
                Thread.Sleep(20);
            }
            return true;
        }

        /// <summary>
        /// Builds the record dictionary a publisher announces, from an item with type Manikin and a
        /// single channel Blue; callers vary status so that a change can be seen in the records.
        /// </summary>
        private static Dictionary<string, string> Records(string sender, byte status)
        {
            VcaServiceItem local = new VcaServiceItem { Sender = sender, VcaType = "Manikin" };
            local.Channels = new[] { new ChannelStatus { mName = "Blue", mStatus = status } };
            return local.Records;
        }

        /// <summary>Creates a browser the way mDNSForVCA.StartDiscovery does.</summary>
        private static IMDNSService Browse()
        {
            return MDNSServiceFactory.CreateService(new List<string> { mZalrevelDNSTypes._vca.ToString().Replace("_tcp", "._tcp") });
        }

        [Fact]
        public void PublishedServiceIsFoundWithItsRecordsAndAddressAndChanges()
        {
            mDNSPublisher publisher = new mDNSPublisher(mZalrevelDNSTypes._vca, null, 80);
            IMDNSService browser = Browse();
            VcaServiceItem changed = null;
            // Looks the service up by this publisher's Id, so change events for any other service
            // on the network leave changed null.
            browser.ChangedService += delegate
            {
                MDNSServiceItem item;
                if (browser.ServiceList.TryGetValue(publisher.Id, out item))
                    changed = new VcaServiceItem(item);
            };
            try
            {
                // Records are set before Publish; the assertions after the wait check that the
                // first discovery already carries them.
                publisher.SetRecords(Records("host-a", 1));
                publisher.Publish();
                Assert.True(WaitFor(() => browser.ServiceList.ContainsKey(publisher.Id), 5000));

                VcaServiceItem found = new VcaServiceItem(browser.ServiceList[publisher.Id]);
                Assert.Equal("host-a", found.Sender);
                Assert.Equal("Manikin", found.VcaType);
                Assert.Equal("Blue", found.Channels[0].mName);
                Assert.Equal(1, found.Channels[0].mStatus);
                // Parse throws if SenderIp is not an address, and comparing it with ToString
                // requires canonical IPv4 text such as 192.168.1.5.
                IPAddress ip = IPAddress.Parse(found.SenderIp);
                Assert.Equal(AddressFamily.InterNetwork, ip.AddressFamily);
                Assert.Equal(ip.ToString(), found.SenderIp);

                // Status 2 differs from the 1 announced first, so a changed item whose status
                // reads 2 proves that the replacement records reached the browser.
                publisher.ClearRecords();
                publisher.SetRecords(Records("host-a", 2));
                Assert.True(WaitFor(() => changed != null, 3000));
                Assert.Equal(2, changed.Channels[0].mStatus);
            }
            finally
            {
                // Runs even when an assertion fails, so later tests do not see this publisher
                // still announcing.
                publisher.UnPublish();
                browser.Disconnect();
            }
        }

        [Fact]
        public void ReannouncedRecordsReplaceTheConnectBackIds()
        {
            // Simulates a re-announcement: seen takes the records twice, and the second assignment
            // must replace the connect-back list rather than merge with it, leaving only 10.0.0.1.
            VcaServiceItem announced = new VcaServiceItem { Sender = "host-c", VcaType = "Manikin" };
            announced.AddConnectBack("10.0.0.1");
            announced.AddConnectBack("10.0.0.2");
            VcaServiceItem seen = new VcaServiceItem();
            seen.Records = announced.Records;
            announced.RemoveConnectBack("10.0.0.2");
            seen.Records = announced.Records;
            Assert.Equal(new[] { "10.0.0.1" }, seen.ConnectBackTo);
            // Removing from the receiving copy changes its own list; after the only id is removed,
            // the list is empty.
            seen.RemoveConnectBack("10.0.0.1");
            Assert.Empty(seen.ConnectBackTo);
        }

        [Fact]
        public void UnPublishRaisesRemovedServiceBeforeTheServiceWouldExpire()
        {
            mDNSPublisher publisher = new mDNSPublisher(mZalrevelDNSTypes._vca, null, 80);
            IMDNSService browser = Browse();
            string removed = null;
            // Filters by the publisher's Id, so removals of other services do not satisfy the
            // wait.
            browser.RemovedService += delegate(object sender, string name)
            {
                if (name == publisher.Id)
                    removed = name;
            };
            try
            {
                publisher.SetRecords(Records("host-b", 0));
                publisher.Publish();
                Assert.True(WaitFor(() => browser.ServiceList.ContainsKey(publisher.Id), 5000));
                publisher.UnPublish();
                // Announcements stop for several seconds before a silent service expires; the
                // goodbye removes it well before that.
                Assert.True(WaitFor(() => removed != null, 2000));
                // After the goodbye, the entry must also be gone from ServiceList, not only
                // reported.
                Assert.False(browser.ServiceList.ContainsKey(publisher.Id));
            }
            finally
            {
                browser.Disconnect();
            }
        }
    }
}
