/*
 * Publishes the local service record over mDNS through one shared instance and, on request,
 * browses the network for the same service type. LocalService holds the record to announce, and
 * RefreshLocalService pushes its Records to the publisher only when they differ from the last set
 * pushed. StartDiscovery creates the browser and forwards its add, change and remove events as
 * ServiceListUpdated, after which Services wraps each discovered entry in a fresh VcaServiceItem.
 * Dispose stops discovery, blocks further publishing and discovery calls, and withdraws the
 * publication.
 */
using System;
using System.Collections.Generic;
using MDNSServices;
using NetDataLib;
using System.Linq;

namespace VoiceConf
{
    public class mDNSForVCA : IDisposable
    {
        private static mDNSForVCA mInstance = null;
        private static readonly object sInstanceLock = new object();
        private mDNSPublisher publisher;
        private IMDNSService discovery;
        bool isDisposed = false;
        Dictionary<string, string> lastPublishedRecords = null;

        object lockObj = new object();
        VcaServiceItem _localService = new VcaServiceItem();

        /// <summary>
        /// The lazy creation is locked, so a first call from two threads at once builds one
        /// instance.
        /// </summary>
        public static mDNSForVCA get()
        {
            lock (sInstanceLock)
            {
			if (mInstance == null)
			{
				mInstance = new mDNSForVCA();
			}
            return mInstance;
            }
        }

        public event Action<string> TraceAdded;
        private mDNSForVCA()
        {
            publisher = new mDNSPublisher(mZalrevelDNSTypes._vca, null, 80);
            // The first get() fills Sender with the local machine name obtained from VoiceManager.
            LocalService.Sender = VoiceManager.sGet().getLocalMachineName();
        }



        public void Dispose()
        {
            // StopDiscovery runs before isDisposed is set because it returns early once disposal
            // is marked.
            StopDiscovery();
            isDisposed = true;
            publisher.UnPublish();
        }

        public void Init()
        {
            if (isDisposed)
                return;
            lock (lockObj)
            {
                // Taking lockObj keeps Publish from overlapping a record update in
                // RefreshLocalService.
                publisher.Publish();
            }
        }

        public void RefreshLocalService()
        {
            if (isDisposed)
                return;
            lock (lockObj)
            {
                bool needToUpdate = true;
                // Records builds a new dictionary on each read. SequenceEqual compares pairs
                // position by position, so unchanged state matches only when both dictionaries
                // enumerate in the same order, and in that case the publisher is left alone.
                Dictionary<string, string> newRecords = new Dictionary<string, string>(_localService.Records);
                if (lastPublishedRecords != null)
                {
                    needToUpdate = !lastPublishedRecords.SequenceEqual(newRecords);
                }
                if (needToUpdate)
                {
                    publisher.ClearRecords();
                    publisher.SetRecords(newRecords);
                    // Keeping the exact dictionary sent lets the next call skip an identical
                    // update.
                    lastPublishedRecords = newRecords;
                }
            }
        }

		public string Id
		{
			get
			{
				if (publisher == null)
				{
					return "";
				}
				return publisher.Id;
			}
		}

        public VcaServiceItem LocalService
        {
            get
            {
                return _localService;
            }
        }

        public bool EnableLogging { get; set; }
        public event Action ServiceListUpdated;

        public bool StartDiscovery()
        {
            if (isDisposed)
                return false;
            // A second call while browsing returns false without creating another browser;
            // StopDiscovery must run first.
            if (discovery != null)
                return false;
            List<string> servicesToLookFor = new List<string>();
            // Inserts a dot before any _tcp in the type's string form to build the service name to
            // browse for.
            servicesToLookFor.Add(mZalrevelDNSTypes._vca.ToString().Replace("_tcp", "._tcp"));

            discovery = MDNSServiceFactory.CreateService(servicesToLookFor);

            // EnableLogging is read only here, so it must be set before StartDiscovery to route
            // browser log lines to the trace reporter.
            if (EnableLogging)
                discovery.LogEvent += delegate(string s) { ClientWarningManager.get().reportTrace(s); };
            discovery.AddedService += new AddedService(discovery_AddedService);
            discovery.ChangedService += new ChangedService(discovery_ChangedService);
            discovery.RemovedService += new RemovedService(discovery_RemovedService);


            return true;
        }

        public void StopDiscovery()
        {
            if (isDisposed)
                return;
            if (discovery == null)
                return;

            // New delegates for the same method on this instance compare equal, so these lines
            // remove the handlers added in StartDiscovery.
            discovery.AddedService -= new AddedService(discovery_AddedService);
            discovery.ChangedService -= new ChangedService(discovery_ChangedService);
            discovery.RemovedService -= new RemovedService(discovery_RemovedService);
            discovery.Disconnect();
            // Clearing the field lets StartDiscovery run again and makes Services return an empty
            // dictionary.
            discovery = null;
        }

        /// <summary>
        /// Returns what we know about the components on the network.
        /// </summary>
        public Dictionary<string, VcaServiceItem> Services
        {
            get
            {
                // Wrappers are rebuilt on every read, so changes to returned items do not affect
                // later calls. The result is empty after disposal or while discovery is off.
                Dictionary<string, VcaServiceItem> retList = new Dictionary<string, VcaServiceItem>();
                if (isDisposed || discovery == null)
                    return retList;

                foreach (KeyValuePair<string, MDNSServiceItem> kvp in discovery.ServiceList)
                {
                    retList[kvp.Key] = new VcaServiceItem(kvp.Value);
                }
                return retList;
            }
        }

        private void discovery_RemovedService(object sender, string name)
        {
            // All three handlers only signal a change, with no details; subscribers re-read
            // Services to see it.
            if (ServiceListUpdated != null)
                ServiceListUpdated();
        }

        private void discovery_ChangedService(object sender, MDNSServiceArgs args)
        {
            if (ServiceListUpdated != null)
                ServiceListUpdated();
        }

        private void discovery_AddedService(object sender, MDNSServiceArgs args)
        {
            if (ServiceListUpdated != null)
                ServiceListUpdated();
        }
    }
}
