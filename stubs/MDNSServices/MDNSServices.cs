// Skeleton of the MDNSServices replacement; to be filled in.
using System;
using System.Collections.Generic;

namespace MDNSServices
{
    public class mZalrevelDNSTypes
    {
        public static readonly mZalrevelDNSTypes _vca = new mZalrevelDNSTypes("_vca_tcp");
        private readonly string name;
        private mZalrevelDNSTypes(string name) { this.name = name; }
        public override string ToString() { return name; }
    }

    public class mDNSPublisher
    {
        public mDNSPublisher(mZalrevelDNSTypes type, object unused, int port) { throw new NotImplementedException(); }
        public string Id { get { throw new NotImplementedException(); } }
        public void Publish() { throw new NotImplementedException(); }
        public void UnPublish() { throw new NotImplementedException(); }
        public void ClearRecords() { throw new NotImplementedException(); }
        public void SetRecords(Dictionary<string, string> records) { throw new NotImplementedException(); }
    }

    public class MDNSServiceArgs : EventArgs { }
    public delegate void AddedService(object sender, MDNSServiceArgs args);
    public delegate void ChangedService(object sender, MDNSServiceArgs args);
    public delegate void RemovedService(object sender, string name);

    public class MDNSServiceItemLocation { }

    public class MDNSServiceItem
    {
        public List<MDNSServiceItemLocation> Addresses;
        public Dictionary<string, string> TxtDictionary;
    }

    public interface IMDNSService
    {
        event Action<string> LogEvent;
        event AddedService AddedService;
        event ChangedService ChangedService;
        event RemovedService RemovedService;
        void Disconnect();
        Dictionary<string, MDNSServiceItem> ServiceList { get; }
    }

    public static class MDNSServiceFactory
    {
        public static IMDNSService CreateService(List<string> serviceTypes) { throw new NotImplementedException(); }
    }
}
