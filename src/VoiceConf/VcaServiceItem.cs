/*
 * Represents an mDNS-announced service and translates its TXT key/value records to and from a
 * sender name, a type, channel name/status pairs and connect-back ids. The Records setter parses a
 * dictionary into these fields, and the getter rebuilds a dictionary from them in a fixed key
 * layout, so the publishing side and the discovering side share one format. Channels are handed
 * out as copies, while ConnectBackTo exposes the live list that AddConnectBack and
 * RemoveConnectBack edit.
 */
using System;
using System.Collections.Generic;
using MDNSServices;
using NetDataLib;

namespace VoiceConf
{
    public class VcaServiceItem : BaseServiceItem
    {
        /// <summary>
        /// Parses the entry's TXT dictionary right away, so the properties reflect the discovered
        /// record.
        /// </summary>
        public VcaServiceItem(MDNSServiceItem anItem) : base(anItem)
        {
            Records = anItem.TxtDictionary;
        }

        public VcaServiceItem()
        {
        }

        private string _vcaType;
        public string VcaType
        {
            get
            {
                return _vcaType;
            }

            set
            {
                if (_vcaType == value)
                {
                    return;
                }
                _vcaType = value;

            }
        }

        private List<string> connectBackTo = new List<string>();

        private string _sender;
        public string Sender
        {
            get
            {
                return _sender;
            }
            set
            {
                _sender = value;
            }
        }

        private List<ChannelStatus> _channels = new List<ChannelStatus>();
        public ChannelStatus[] Channels
        {
            get
            {
                // Returns a copy, so changes to the array do not reach the stored channels; assign
                // the property to replace them.
                return _channels.ToArray();
            }
            set
            {
                // Assigning null leaves the list empty.
                _channels.Clear();
                if(value != null)
                    _channels.AddRange(value);
            }
        }

        public List<string> ConnectBackTo
        {
            get
            {
                return connectBackTo;
            }
        }

        public Dictionary<string, string> Records
        {
            set
            {
                Dictionary<string, string> recordList = value;

                /* Convert bonjour indedt to dictionary and back to make sure all is
                 * as expected and provide access via properties.*/

                string textVers = "0";
                // A missing or zero textvers rejects the whole record and returns before any field
                // is touched, so earlier values stay in place.
                if (!recordList.TryGetValue("textvers", out textVers) || textVers == "0")
                {
                    Console.WriteLine("Invalid Bonjour data received");
                    return;
                }

                // TryGetValue sets the out field to null when the key is missing, so an absent src
                // or type clears any previous value.
                recordList.TryGetValue("src", out _sender);
                recordList.TryGetValue("type", out _vcaType);

                string numStr;
                int numOfItems = 0;
                _channels.Clear();
                // Channel N needs both a chN name and a chNstatus that parses as a byte (0-255),
                // and entries failing either are skipped. For example, ch_cnt 2 with only ch0 and
                // ch0status=1 present yields one channel.
                if (recordList.TryGetValue("ch_cnt", out numStr) && int.TryParse(numStr, out numOfItems))
                {
                    for (int i = 0; i < numOfItems; i++)
                    {
                        string item = null;
                        byte status;

                        if (recordList.TryGetValue("ch" + i, out item) &&
                            recordList.TryGetValue("ch" + i + "status", out numStr) && Byte.TryParse(numStr, out status))
                        _channels.Add(new ChannelStatus { mName = item, mStatus = status });

                    }
                }

               
                int numOfConnectBack = 0;
                // Callbacks are replaced like channels, so parsing twice adds no duplicates.
                connectBackTo.Clear();
                if (recordList.TryGetValue("cr_cnt", out numStr) && int.TryParse(numStr, out numOfConnectBack))
                {
                    for (int i = 0; i < numOfConnectBack; i++)
                    {
                        string item = "";
                        if (recordList.TryGetValue("cr" + i, out item))
                            connectBackTo.Add(item);

                    }
                }
             }

            get
            {
                Dictionary<string, string> recordList = new Dictionary<string, string>();

                // Writing textvers 1 lets this output pass the setter's check, so a round-trip
                // through Records keeps the data.
                recordList["textvers"] = "1";
                recordList["src"] = Sender;
                recordList["type"] = VcaType;

                recordList["ch_cnt"] = _channels.Count.ToString();
                // Indexes are renumbered from 0 here, so channels skipped during parsing leave no
                // gaps in the published keys.
                int i = 0;
                foreach (ChannelStatus cs in _channels)
                {
                    recordList["ch" + i] = cs.mName;
                    recordList["ch" + i + "status"] = cs.mStatus.ToString();
                    i++;
                }

                recordList["cr_cnt"] = connectBackTo.Count.ToString();
                i = 0;
                foreach (String s in connectBackTo)
                {
                    recordList["cr" + i] = s;
                    i++;
                }
                return recordList;
            }
        }

        public void RemoveConnectBack(string id)
        {
            if (connectBackTo.Contains(id))
                connectBackTo.Remove(id);

        }
        public void AddConnectBack(string id)
        {
            // Ids already present are ignored, so repeated adds keep one entry per id.
            if (!connectBackTo.Contains(id))
                connectBackTo.Add(id);

        }

    }
}
