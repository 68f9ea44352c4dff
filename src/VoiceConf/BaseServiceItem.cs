/*
 * Wraps an mDNS service entry and exposes its address list and a sender address. When no entry is
 * attached, it falls back to a locally stored sender string.
 */
using System.Collections.Generic;
using MDNSServices;

namespace VoiceConf
{
    public class BaseServiceItem
    {
        public MDNSServiceItem item;
        private string senderIP = "";
        public BaseServiceItem(MDNSServiceItem anItem)
        {
            item = anItem;
        }

        public BaseServiceItem()
        {
        }

        public List<MDNSServiceItemLocation> Addresses
        {
            get
            {
                if (item == null)
                {
                    return null;
                }
                return item.Addresses;
            }
        }

        public string SenderIp
        {
            get
            {
                // With no entry, the value from the setter is returned. Once an entry exists, the
                // setter's value is ignored: the first listed address is returned, or an empty
                // string when the list is empty.
                if (item == null)
                {
                    return senderIP;
                }
                if (item.Addresses.Count > 0)
                {
                    return item.Addresses[0].ToString();
                }
                return "";
            }
            set
            {
                senderIP = value;
            }
        }
    }
}
