// Stand-in for the integration platform's library (the host): only what the plug-in calls.
//
// Entry 0 holds the global settings: the Parameters of the requests whose parameters are of Type
// Configuration, merged by name. Later entries hold partner-level settings, one per account id and
// transaction type, the most recently added last; the partner entry that is read and set is the one
// the calling thread added last, as the host keeps each caller's partner block apart. A setting is a
// <Parameter Name="..">value</Parameter>; names compare without case and without spaces, and an empty
// value counts as not set.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Xml;

namespace Obdalia.Int.Platform.BSPPlugin
{
    public class ConfigSettings
    {
        private class Entry
        {
            public XmlElement Xml;
            public string AcctId;
            public string TxnType;
            public bool Updated;
        }

        private readonly object _oLock = new object();
        private readonly List<Entry> _lstEntries = new List<Entry> { NewEntry("<Parameters />", string.Empty, string.Empty) };
        private readonly ThreadLocal<Entry> _oLatest = new ThreadLocal<Entry>();

        public int Count
        {
            get { lock (_oLock) return _lstEntries.Count; }
        }

        /// <summary>With no account id, merges the parameters into the global entry; otherwise adds the partner entry, replacing one of the same account and transaction type.</summary>
        public void Add(string sXml, string sAcctId, string sTxnType)
        {
            Entry oEntry = NewEntry(sXml, sAcctId, sTxnType);
            lock (_oLock)
            {
                if (oEntry.AcctId.Length == 0)
                {
                    XmlElement xGlobal = _lstEntries[0].Xml;
                    foreach (XmlElement xParam in oEntry.Xml.SelectNodes("Parameter"))
                    {
                        XmlElement xOld = FindParameter(xGlobal, xParam.GetAttribute("Name"));
                        if (xOld != null) xGlobal.RemoveChild(xOld);
                        xGlobal.AppendChild(xGlobal.OwnerDocument.ImportNode(xParam, true));
                    }
                    return;
                }
                _lstEntries.RemoveAll(e => e.AcctId == oEntry.AcctId && e.TxnType == oEntry.TxnType);
                _lstEntries.Add(oEntry);
                _oLatest.Value = oEntry;
            }
        }

        /// <summary>With bUsePartner, the partner entry this thread added last is read first, then the global one.</summary>
        public string GetValue(string sName, string sDefault = "", bool bUsePartner = false)
        {
            lock (_oLock)
            {
                XmlElement xParam = bUsePartner && _oLatest.Value != null ? FindParameter(_oLatest.Value.Xml, sName) : null;
                if (string.IsNullOrWhiteSpace(xParam?.InnerText)) xParam = FindParameter(_lstEntries[0].Xml, sName);
                return string.IsNullOrWhiteSpace(xParam?.InnerText) ? sDefault : xParam.InnerText;
            }
        }

        public bool GetBoolValue(string sName, bool bDefault, bool bUsePartner = false)
        {
            switch (GetValue(sName, string.Empty, bUsePartner).Trim().ToUpperInvariant())
            {
                case "TRUE": case "1": case "Y": case "YES": return true;
                case "FALSE": case "0": case "N": case "NO": return false;
                default: return bDefault;
            }
        }

        public double GetDoubleValue(string sName, double dDefault, bool bUsePartner = false)
        {
            double dValue;
            return double.TryParse(GetValue(sName, string.Empty, bUsePartner), NumberStyles.Float, CultureInfo.InvariantCulture, out dValue) ? dValue : dDefault;
        }

        /// <summary>Sets the value in the partner entry this thread added last (bUsePartner) or the global one, and marks that entry updated.</summary>
        public void SetValue(string sName, string sValue, bool bUsePartner = false)
        {
            lock (_oLock)
            {
                Entry oEntry = bUsePartner ? _oLatest.Value ?? _lstEntries[0] : _lstEntries[0];
                XmlElement xParam = FindParameter(oEntry.Xml, sName);
                if (xParam == null)
                {
                    xParam = (XmlElement)oEntry.Xml.AppendChild(oEntry.Xml.OwnerDocument.CreateElement("Parameter"));
                    xParam.SetAttribute("Name", sName);
                    xParam.SetAttribute("Type", "Configuration");
                }
                xParam.InnerText = sValue;
                oEntry.Updated = true;
            }
        }

        public bool IsUpdated(int i)
        {
            lock (_oLock) return _lstEntries[i].Updated;
        }

        public string GetAcctId(int i)
        {
            lock (_oLock) return _lstEntries[i].AcctId;
        }

        public string GetTxnType(int i)
        {
            lock (_oLock) return _lstEntries[i].TxnType;
        }

        public XmlNode GetXml(int i)
        {
            lock (_oLock) return _lstEntries[i].Xml.Clone();
        }

        internal static bool SameName(string sA, string sB)
        {
            return string.Equals((sA ?? string.Empty).Replace(" ", string.Empty), (sB ?? string.Empty).Replace(" ", string.Empty), StringComparison.OrdinalIgnoreCase);
        }

        internal static XmlElement FindParameter(XmlNode xParameters, string sName)
        {
            return xParameters.ChildNodes.OfType<XmlElement>().FirstOrDefault(p => p.Name == "Parameter" && SameName(p.GetAttribute("Name"), sName));
        }

        private static Entry NewEntry(string sXml, string sAcctId, string sTxnType)
        {
            XmlDocument oDoc = new XmlDocument();
            oDoc.LoadXml(sXml);
            return new Entry { Xml = oDoc.DocumentElement, AcctId = sAcctId ?? string.Empty, TxnType = sTxnType ?? string.Empty };
        }
    }
}
