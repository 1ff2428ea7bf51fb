// Stand-in for the integration platform's library (the host): only what the plug-in calls.
//
// The host's store of settings is a document that the host program hands to the plug-in through
// HostSettings before it calls Connect:
//   <Settings>
//     <Parameters>                                         company level: no AccountID
//       <Parameter Name="NextDraftDocNo.NextDocumentNumber" Type="Configuration">1000</Parameter>
//     </Parameters>
//     <Parameters AccountID="C20000" TransactionType="Purchase Order">   partner level
//       <Parameter Name="DuplicatePO" Type="Configuration">true</Parameter>
//     </Parameters>
//   </Settings>
// GetPartnerLevelConfigSettings loads the block of an account and transaction type into the plug-in's
// ConfigSettings, UpdateTransactionConfiguration writes a block back, and RequestNextDocumentNumberMethod
// hands out the number held in a parameter (partner level or company level) and advances it. The host
// program can save HostSettings.OwnerDocument to keep what was written back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using Obdalia.Int.Pub.Log;

namespace Obdalia.Int.Platform.BSPPlugin
{
    /// <summary>Which kind of data a list or import request asks for.</summary>
    public enum ImportProcessingMode
    {
        ProcessTransaction,
        ProcessInventory
    }

    /// <summary>Lists shared by every item of one item catalog.</summary>
    public class ItemPluginObj
    {
        public List<XElement> lstItemCodes;
        public List<XElement> lstWarehouseData;
        public List<XElement> lstPriceListData;
    }

    public abstract class BSPBasePlugin
    {
        /// <summary>
        /// The host lifts the process's connection limit: under Mono a connection stays taken until its
        /// response is closed, which the plug-in leaves to the garbage collector.
        /// </summary>
        static BSPBasePlugin()
        {
            System.Net.ServicePointManager.DefaultConnectionLimit = int.MaxValue;
        }

        private readonly LogMgr _oLog = new LogMgr();
        private readonly object _oHostLock = new object();
        private XmlElement _xHost;

        public abstract bool BatchExportProcessing { get; }
        public abstract bool BatchImportProcessing { get; }
        public abstract XmlNode Connect(XmlNode xmlRequest);
        public abstract void Disconnect();
        public abstract XmlNode ExportTransactions(XmlNode xmlRequest);
        public abstract XmlNode ImportTransactions(XmlNode xmlRequest);
        public abstract XmlNode GetTransactionList(XmlNode xmlRequest);
        public abstract XmlNode GetAddressList(XmlNode xmlRequest);
        public abstract XmlNode GetItemList(XmlNode xmlRequest);
        public abstract XmlNode GetPartnerList(XmlNode xmlRequest);

        /// <summary>The host's settings: a Settings element, or a document holding one.</summary>
        public XmlNode HostSettings
        {
            get { lock (_oHostLock) return _xHost; }
            set { lock (_oHostLock) _xHost = (XmlElement)((value as XmlDocument)?.DocumentElement ?? value); }
        }

        /// <summary>When true, the plug-in gathers its log in LogStr for the host instead of the log file.</summary>
        public bool IntegrationCloudLogging { get; set; }
        public string LogStr { get; set; } = string.Empty;
        public ImportProcessingMode ProcessingMode { get; protected set; }

        /// <summary>
        /// A request is an inventory request when it holds a parameter named InventoryType, not of Type
        /// Configuration, with a value (Inventory Report, Catalog); any other request is a transaction request.
        /// </summary>
        public ImportProcessingMode GetProcessingMode(XmlNode request)
        {
            bool bInventory = request.SelectNodes("descendant-or-self::Parameter").Cast<XmlElement>().Any(p =>
                p.GetAttribute("Type") != "Configuration" && ConfigSettings.SameName(p.GetAttribute("Name"), "InventoryType")
                && p.InnerText.Trim().Length > 0);
            return bInventory ? ImportProcessingMode.ProcessInventory : ImportProcessingMode.ProcessTransaction;
        }

        protected void LogMethodStarted(object[] args)
        {
            _oLog.LogMessage(string.Join(" ", args));
        }

        protected void LogMessageEnded(object[] args)
        {
            _oLog.LogMessage(string.Join(" ", args));
        }

        /// <summary>Adds the stored settings of an account and transaction type (empty when none are stored) to the plug-in's ConfigSettings.</summary>
        public void GetPartnerLevelConfigSettings(string sAcctId, string sDocument)
        {
            FieldInfo oField = null;
            for (Type t = GetType(); t != null && oField == null; t = t.BaseType)
                oField = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(f => f.FieldType == typeof(ConfigSettings));
            ConfigSettings oSettings = oField?.GetValue(this) as ConfigSettings;
            if (oSettings == null) throw new InvalidOperationException(GetType().Name + " holds no ConfigSettings.");
            string sXml;
            lock (_oHostLock) sXml = Block(sAcctId, sDocument)?.OuterXml ?? "<Parameters />";
            oSettings.Add(sXml, sAcctId, sDocument);
        }

        /// <summary>Stores a Parameters block as the settings of an account and transaction type.</summary>
        public void UpdateTransactionConfiguration(string AccountID, string TransactionFormat, string Configuration)
        {
            XmlDocument oDoc = new XmlDocument();
            oDoc.LoadXml(Configuration);
            lock (_oHostLock)
            {
                XmlElement xHost = Host();
                XmlElement xNew = (XmlElement)xHost.OwnerDocument.ImportNode(oDoc.DocumentElement, true);
                xNew.SetAttribute("AccountID", AccountID);
                xNew.SetAttribute("TransactionType", TransactionFormat);
                XmlElement xOld = Block(AccountID, TransactionFormat);
                if (xOld != null) xHost.ReplaceChild(xNew, xOld);
                else xHost.AppendChild(xNew);
            }
        }

        /// <summary>
        /// Returns the number held in the parameter named NextDocumentControl, of the account's blocks or of the
        /// company-level block, and stores the number after it.
        /// </summary>
        public string RequestNextDocumentNumberMethod(string AccountID, bool UsePartnerLevelSettings, string NextDocumentControl)
        {
            lock (_oHostLock)
            {
                string sAcct = UsePartnerLevelSettings ? AccountID ?? string.Empty : string.Empty;
                XmlElement xParam = Host().SelectNodes("Parameters").Cast<XmlElement>()
                    .Where(b => b.GetAttribute("AccountID") == sAcct)
                    .Select(b => ConfigSettings.FindParameter(b, NextDocumentControl)).FirstOrDefault(p => p != null);
                if (xParam == null)
                    throw new InvalidOperationException(string.Format("No {0} is stored for account '{1}'.", NextDocumentControl, sAcct));
                long lNext = long.Parse(xParam.InnerText.Trim(), CultureInfo.InvariantCulture);
                xParam.InnerText = (lNext + 1).ToString(CultureInfo.InvariantCulture);
                return lNext.ToString(CultureInfo.InvariantCulture);
            }
        }

        private XmlElement Host()
        {
            if (_xHost == null)
            {
                XmlDocument oDoc = new XmlDocument();
                _xHost = (XmlElement)oDoc.AppendChild(oDoc.CreateElement("Settings"));
            }
            return _xHost;
        }

        private XmlElement Block(string sAcctId, string sTxnType)
        {
            return Host().SelectNodes("Parameters").Cast<XmlElement>().FirstOrDefault(b =>
                b.GetAttribute("AccountID") == (sAcctId ?? string.Empty) && b.GetAttribute("TransactionType") == (sTxnType ?? string.Empty));
        }

        /// <summary>
        /// Builds one Item of an item catalog: the item's plain fields, then the U_ fields of its first UDF row,
        /// ItemsGroupName (first item group row), LastPurchasePrice and LastEvaluatedPrice (first price row),
        /// FirstCalcPrice and LastCalcPrice (CalcPrice of the first row of each), then BarCodes, BPCatalogNums and
        /// SpecialPrices when the item has any, PriceLists (every price list of oObj.lstPriceListData with the
        /// item's price in it) when that list has any, and Warehouses (the item's warehouses found in
        /// oObj.lstWarehouseData) when bWarehouses, each with the Price of its price row when bWarehousePrice and
        /// with InStock, Committed and Ordered when bWarehouseStock. Null rows (from DefaultIfEmpty) are skipped.
        /// </summary>
        public static XElement BuildObject(XElement item, IEnumerable<XElement> udfs, IEnumerable<XElement> bpCatalogs,
            IEnumerable<XElement> specialPrices, bool bWarehouses, bool bWarehousePrice, bool bWarehouseStock,
            IEnumerable<XElement> priceRows, ItemPluginObj oObj, IEnumerable<XElement> itemGroups,
            IEnumerable<XElement> firstCalcPrices, IEnumerable<XElement> lastCalcPrices)
        {
            XElement xUdf = Rows(udfs).FirstOrDefault();
            List<XElement> lstPrices = Rows(priceRows);
            List<XElement> lstBarCodes = item.Elements("ItemBarCodeCollection").ToList();
            List<XElement> lstCatalogs = Rows(bpCatalogs);
            List<XElement> lstSpecial = Rows(specialPrices);
            List<XElement> lstPriceLists = Rows(oObj?.lstPriceListData);
            return new XElement("Item",
                item.Elements().Where(f => !f.HasElements),
                xUdf?.Elements().Where(f => f.Name.LocalName.StartsWith("U_") && item.Element(f.Name) == null),
                Rows(itemGroups).Take(1).Select(g => new XElement("ItemsGroupName", Val(g, "GroupName"))),
                lstPrices.Take(1).SelectMany(p => new[] { p.Element("LastPurchasePrice"), p.Element("LastEvaluatedPrice") }),
                Rows(firstCalcPrices).Take(1).Select(c => new XElement("FirstCalcPrice", Val(c, "CalcPrice"))),
                Rows(lastCalcPrices).Take(1).Select(c => new XElement("LastCalcPrice", Val(c, "CalcPrice"))),
                lstBarCodes.Count == 0 ? null : new XElement("BarCodes", lstBarCodes.Select(b =>
                    new XElement("BarCode", new XElement("Code", Val(b, "Barcode")), new XElement("FreeText", Val(b, "FreeText"))))),
                lstCatalogs.Count == 0 ? null : new XElement("BPCatalogNums", lstCatalogs.Select(c =>
                    new XElement("BPCatalogNum", new XElement("CardCode", Val(c, "CardCode")), new XElement("SubCatNum", Val(c, "Substitute"))))),
                lstPriceLists.Count == 0 ? null : new XElement("PriceLists", lstPriceLists.Select(l => new XElement("PriceList",
                    new XElement("PriceListNo", Val(l, "PriceListNo")), new XElement("PriceListName", Val(l, "PriceListName")),
                    new XElement("Price", Val(item.Elements("ItemPrices").FirstOrDefault(p => Val(p, "PriceList") == Val(l, "PriceListNo")), "Price"))))),
                !bWarehouses ? null : new XElement("Warehouses",
                    from w in item.Elements("ItemWarehouseInfoCollection")
                    let code = Val(w, "WarehouseCode")
                    let wh = Rows(oObj?.lstWarehouseData).FirstOrDefault(d => Val(d, "WarehouseCode") == code)
                    where wh != null
                    select new XElement("Warehouse", new XElement("WarehouseCode", code), new XElement("WarehouseName", Val(wh, "WarehouseName")),
                        bWarehousePrice ? lstPrices.FirstOrDefault(p => Val(p, "WhsCode") == code)?.Element("Price") : null,
                        bWarehouseStock ? new[] { w.Element("InStock"), w.Element("Committed"), w.Element("Ordered") } : null)),
                lstSpecial.Count == 0 ? null : new XElement("SpecialPrices", lstSpecial.Select(s =>
                    new XElement("SpecialPrice", s.Elements().Where(e => e.Name.LocalName != "ItemCode")))));
        }

        private static List<XElement> Rows(IEnumerable<XElement> rows)
        {
            return rows?.Where(r => r != null).ToList() ?? new List<XElement>();
        }

        private static string Val(XElement row, string sName)
        {
            return row?.Element(sName)?.Value;
        }
    }
}
