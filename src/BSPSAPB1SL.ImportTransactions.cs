/*
 * Builds the import-transactions response: documents are fetched through service-layer, SQL-query
 * or XS calls, enriched step by step, and written to an XmlTextWriter in a layout chosen by
 * transaction type. WriteImportTxnsResponseData runs DoImportTxnDocuments once for normal ids and
 * once for draft ids, then merges the two sets of XElement trees and header lists before writing.
 * DoImportTxnDocuments fills those trees through ref parameters in a fixed order, since later
 * steps read elements and header settings produced by earlier ones. GetDocFromPickTicket
 * separately groups pick-ticket rows into PickTicket records per id and 3PL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Obdalia.Int.Platform.BSPPlugin;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Obdalia.Int.Platform.BSPSAPB1SL
{
    #region class BSPSAPB1SL
    public partial class BSPSAPB1SL : BSPBasePlugin
    {
        /// <summary>
        /// Returns PickTicket records for the given pick ids, one per consecutive run of rows
        /// sharing a U_TRC_3PL value within an id. Rows come either from one SQL query per id or
        /// from a single XS or semantic call carrying all ids.
        /// </summary>
        private List<PickTicket> GetDocFromPickTicket(List<string> lstPickId)
        {
            string sMETHOD_NAME = "GetDocFromPickTicket()";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);
            List<PickTicket> ptDocList = new List<PickTicket>();
            // For ids "5" and "7", sPickId is "5_7" and is passed as one itemArr argument in the
            // XS and semantic URLs; the SQL path does not use it.
            string sPickId = string.Join("_", lstPickId);           
            string sUrl = null;
            JArray xsJA = null;
            if (_useSLForSAPSQL)
            {
                xsJA = new JArray();
                foreach (string id in lstPickId)
                {
                    JObject joFilter = new JObject();
                    // Single quotes in the id are doubled so the id stays inside the quoted
                    // docEntry literal of the parameter list.
                    JProperty propFillter = new JProperty("ParamList", "docEntry='" + (id ?? string.Empty).Replace("'", "''") + "'");
                    joFilter.Add(propFillter);
                    JObject a = ExecuteSQLQuery("TRCGetSOinPT", joFilter.ToString());
                    JArray resJa = GetSQLQueryJArrayByJO(a, "value");
                    // Queries that return no rows add nothing, so on this path xsJA can end up
                    // empty but is never null.
                    if(resJa != null&& resJa.Count > 0)
                    {
                        foreach (var ja in resJa)
                        {
                            xsJA.Add(ja);
                        }
                    }
                }
            }
            else
            {
                if (!_useSemantic)
                {
                    sUrl = _sXSURL + string.Format("GetSOinPTParm(itemArr='{0}')/Results?$format=json", sPickId);
                    xsJA = GetJArrayByXS(sUrl);
                }
                else
                {
                    sUrl = string.Format(_sSemURL, _sSLServer, "GetSOinPT", string.Format("itemArr='{0}'", sPickId));
                    xsJA = GetJArrayBySL(sUrl);
                }
            }
            foreach (string Id in lstPickId)
            {
                // AbsEntry is compared as text, so the ids must match exactly the form in which
                // the query returns them.
                IEnumerable<JToken> ptDocs = xsJA.Where(doc => doc["AbsEntry"].ToString().Equals(Id));
                string s3PL = string.Empty;
                string sStatus = string.Empty;
                List<string> lstItemDocEntry = new List<string>();
                foreach (JToken doc in ptDocs)
                {
                    // A record is closed off only when the 3PL changes from a non-empty previous
                    // value, and rows are not sorted first, so a 3PL that reappears after another
                    // forms a second record. Example: rows (A,10),(A,11),(B,12) for id 5 give
                    // PickTicket(5,A,…,[10,11]) and PickTicket(5,B,…,[12]).
                    if (!string.IsNullOrEmpty(s3PL) && !s3PL.Equals(doc["U_TRC_3PL"].ToString()))
                    {
                        ptDocList.Add(new PickTicket(Id, s3PL, sStatus, lstItemDocEntry));
                        lstItemDocEntry = new List<string>();
                    }
                    lstItemDocEntry.Add(doc["OrderEntry"].ToString());
                    s3PL = doc["U_TRC_3PL"].ToString();
                    // Status is overwritten on every row, so each record carries the status of its
                    // last row.
                    sStatus = doc["Status"].ToString();
                }
                // Also runs when no row matched the id, adding a record with empty 3PL, empty
                // status and no order entries.
                ptDocList.Add(new PickTicket(Id, s3PL, sStatus, lstItemDocEntry));
            }
            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
            return ptDocList;
        }

        /// <summary>
        /// Writes the response for one batch: normal and draft ids are imported separately and
        /// merged. The result is written by the writer matching txnInfo.TransactionType, then
        /// followed by the consolidated section unless a pick ticket is written as a warehouse
        /// shipping order.
        /// </summary>
        private void WriteImportTxnsResponseData(XmlTextWriter xmlWriter, List<string> lstTxnIds, List<string> lstDrfTxnIds, ImportTxnInfo txnInfo, string sPickTicket = "", string sPickStatus = "")
        {
            const string sMETHOD_NAME = "WriteImportTxnsResponseData()";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);

            // Variables without the 1 suffix hold normal-order results and those with it hold
            // draft results; xItemLot and the three UDF elements have no draft copy, so both
            // imports write into the same references.
            XElement xHeaders = null, xLines = null, xPacks = null, xPacksWUdf = null, xBom = null, xItemLot = null,
                     xPackageDetail = null,
                     xHeaders1 = null, xLines1 = null, xPacks1 = null, xBom1 = null, xPackageDetail1 = null,
                     xHeadersUdf = null,
                     xLinesUdf = null;

            List<TxnHeader> lstConsolidatedHeaders = new List<TxnHeader>();
            List<TxnHeader> lstHeaders = new List<TxnHeader>();
            List<TxnHeader> lstHeaders1 = new List<TxnHeader>();
            List<TxnHeader> lstMixConsoHeaders = new List<TxnHeader>();
            List<TxnHeader> lstMixConsoHeaders1 = new List<TxnHeader>();
            List<TxnHeader> lstConsolidatedHeaders1 = new List<TxnHeader>();

            if (lstTxnIds.Any())
            {
                // Process normal sales orders
                DoImportTxnDocuments(lstTxnIds, ref txnInfo, ref xHeaders, ref xLines, ref xPacks, ref xPackageDetail,
                    ref xBom, ref xItemLot, ref lstHeaders, ref lstConsolidatedHeaders, ref lstMixConsoHeaders,
                    ref xHeadersUdf, ref xLinesUdf, ref xPacksWUdf, sPickStatus, sPickTicket);
            }

            if (lstDrfTxnIds.Any())
            {
                // Process draft sales orders
                ImportTxnInfo drfTxnInfo = new ImportTxnInfo(txnInfo, true);
                // The draft import gets its own ImportTxnInfo variable, so any reassignment made
                // through ref lands in drfTxnInfo, while txnInfo stays the one used for the type
                // checks below.
                DoImportTxnDocuments(lstDrfTxnIds, ref drfTxnInfo, ref xHeaders1, ref xLines1, ref xPacks1, ref xPackageDetail1,
                    ref xBom1, ref xItemLot, ref lstHeaders1, ref lstConsolidatedHeaders1, ref lstMixConsoHeaders1,
                    ref xHeadersUdf, ref xLinesUdf, ref xPacksWUdf, sPickStatus, sPickTicket);
            }

            if (lstTxnIds.Any() && lstDrfTxnIds.Any())
            {
                // Draft header and line elements are appended under the normal ones so one tree is
                // written; this needs both imports to have produced non-null header and line
                // elements.
                xHeaders.Add(xHeaders1.Elements());
                xLines.Add(xLines1.Elements());

                lstHeaders.AddRange(lstHeaders1);

                lstMixConsoHeaders.AddRange(lstMixConsoHeaders1);

                // Here ConsolidateDocHeader is called with true over the already merged header
                // list, unlike the single-argument call inside DoImportTxnDocuments.
                if (lstConsolidatedHeaders.Any() && lstConsolidatedHeaders1.Any())
                {
                    //当处理正常销售订单和草稿订单时正常订单有合并时才需要调用。
                    //调用此函数主要是为了处理正常销售订单和草稿订单混合合并问题。
                    //如果没有合并要求时调用这个函数的时候播名lstConsolidatedHeaders为空集，不起作用。
                    lstHeaders = ConsolidateDocHeader(lstHeaders, true);
                }

                // Package details are merged together with packs, so whenever both pack elements
                // exist, both package-detail elements must exist too.
                if (xPacks != null && xPacks1 != null)
                {
                    xPacks.Add(xPacks1.Elements());
                    xPackageDetail.Add(xPackageDetail1.Elements());
                }

                if (xBom != null && xBom1 != null)
                {
                    xBom.Add(xBom1.Elements());
                }
            }
            else if (!lstTxnIds.Any() && lstDrfTxnIds.Any())
            { 
                // The export order only contains darft order and no normal order
                xHeaders = xHeaders1;
                xLines = xLines1;
                xPacks = xPacks1;
                xPackageDetail = xPackageDetail1;
                xBom = xBom1;
                // The header lists are swapped as well, so the writers below see only draft
                // headers.
                lstHeaders = lstHeaders1;
                lstMixConsoHeaders = lstMixConsoHeaders1;
            }

            // When neither id list has entries, or no header or line element was produced, nothing
            // is written and the method only logs its end.
            if (xHeaders != null && xLines != null)
            {
                string sSuffix = null;

                // The ASN layout is also used for any transaction type when bIncludeInvPackage is
                // set, matching the cases where DoImportTxnDocuments queries packages, lots and
                // UDFs.
                if (txnInfo.TransactionType.Equals("Advance Ship Notice") || txnInfo.TransactionType.Equals("Advance Ship Notice-Alternate") || txnInfo.bIncludeInvPackage)
                {
                    List<Shipment> lstShipments = BuildImportAsnResponseData(xHeaders, xLines, xPacks, xPackageDetail, xItemLot, xBom, lstMixConsoHeaders, txnInfo.bIncludeInvPackage);
                    ConsolidateAsn(lstHeaders, lstShipments);
                    bool bIsAltAsn = false;

                    if (txnInfo.TransactionType.Equals("Advance Ship Notice-Alternate"))
                    {
                        bIsAltAsn = true;
                    }

                    WriteImportAsnXml(xmlWriter, lstShipments, xHeadersUdf, xLinesUdf, xPacksWUdf, bIsAltAsn);
                    // Example: "Advance Ship Notice-Alternate" with bIncludeInvPackage set gives
                    // "-INV-ALT"; plain "Advance Ship Notice" without it gives "-ASN".
                    sSuffix = txnInfo.bIncludeInvPackage ? "-INV" : "-ASN";
                    if (bIsAltAsn)
                        sSuffix += "-ALT";
                }
                else if (txnInfo.TransactionType.Equals("Warehouse Shipping Order"))
                {
                    if (string.IsNullOrEmpty(sPickTicket))
                    {
                        WriteImportTxnsXml(xmlWriter, xHeaders, xLines, txnInfo.TransactionType, xItemLot);
                    }
                    else
                    {
                        // The ExplodePickTicket setting, false when absent, selects
                        // WriteImportPickTicketsSplitAsSoXml; otherwise WriteImportPickTicketsXml
                        // is used, and only that writer receives sPickStatus.
                        if (_oConfigSettings.GetBoolValue("ExplodePickTicket", false))
                        {
                            WriteImportPickTicketsSplitAsSoXml(xmlWriter, xHeaders, xLines, txnInfo.TransactionType, xItemLot, sPickTicket);
                        }
                        else
                        {
                            WriteImportPickTicketsXml(xmlWriter, xHeaders, xLines, txnInfo.TransactionType, xItemLot, sPickTicket, sPickStatus);
                        }
                    }
                    sSuffix = "-WSO";
                }
                else if (txnInfo.TransactionType.Equals("Warehouse Stock Transfer Shipment Advice"))
                {
                    WriteInventoryTransferOrderXml(xmlWriter, xHeaders, xLines, txnInfo.TransactionType);
                    sSuffix = "-TR";
                }
                else if (txnInfo.TransactionType.Equals("Warehouse Stock Transfer Shipment Advice - Pick List"))
                {
                    WriteInventoryTransferOrderXml(xmlWriter, xHeaders, xLines, txnInfo.TransactionType, true);
                    sSuffix = "-TR-PT";
                }
                else
                {
                    // Remaining types are consolidated in the XML trees before writing; a type not
                    // named in the chain below leaves sSuffix null when it reaches
                    // WriteCosolidatedTxnsXml.
                    ConsolidateTxn(lstHeaders, ref xHeaders, ref xLines);
                    WriteImportTxnsXml(xmlWriter, xHeaders, xLines, txnInfo.TransactionType, xItemLot);

                    if (txnInfo.TransactionType.Equals("Pick Tickets"))
                    {
                        sSuffix = "-PT-WSO";
                    }
                    else if (txnInfo.TransactionType.Equals("Delivery"))
                    {
                        sSuffix = "-ASN";
                    }
                    else if (txnInfo.TransactionType.Equals("Credit Memo"))
                    {
                        sSuffix = "-CM";
                    }
                    else if (txnInfo.TransactionType.Equals("Invoice") || txnInfo.TransactionType.Equals("Invoice Item") || txnInfo.TransactionType.Equals("Invoice Service"))
                    {
                        sSuffix = "-INV";
                    }
                    else if (txnInfo.TransactionType.Equals("Invoice-Alternate"))
                    {
                        sSuffix = "-INV-ALT";
                    }
                    else if (txnInfo.TransactionType.Equals("Purchase Order"))
                    {
                        sSuffix = "-PO";
                    }
                    else if (txnInfo.TransactionType.Equals("Purchase Order Acknowledgement"))
                    {
                        sSuffix = "-POA";
                    }
                    else if (txnInfo.TransactionType.Equals("Warehouse Stock Transfer Shipment Advice"))
                    {
                        sSuffix = "-TR";
                    }
                }
           
                // A warehouse shipping order written for a pick ticket ends here, so no
                // consolidated section follows it.
                if (txnInfo.TransactionType.Equals("Warehouse Shipping Order") && !string.IsNullOrEmpty(sPickTicket))
                {
                    return;
                }
                else { WriteCosolidatedTxnsXml(xmlWriter, lstHeaders, sSuffix); }
            }

            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
        }

        /// <summary>
        /// Imports one set of documents, normal or draft, and fills the ref elements and header
        /// lists. Headers are queried and enriched first, then turned into header settings, and
        /// those settings drive the line query, price update and consolidation steps.
        /// </summary>
        private void DoImportTxnDocuments(List<string> lstTxnIds, ref ImportTxnInfo txnInfo, ref XElement xHeadersEle, ref XElement xLinesEle, ref XElement xPacksEle, ref XElement xPackageDetail,
            ref XElement xBom, ref XElement xItemLot, ref List<TxnHeader> lstConsolidatedHeaders, ref List<TxnHeader> lstMixConsoHeaders, ref List<TxnHeader> lstHeadrs,
            ref XElement xHeadersUdfEle, ref XElement xLinesUdfEle, ref XElement xPacksUdfEle, string sPickStatus = "", string sPickTicket="")
        {
            const string sMETHOD_NAME = "DoImportTxnDocuments()";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);
            XmlDocument xmlDoc = new XmlDocument();
            XmlDocument oXmlDoc = null;
            XmlDocument xmlDoc2 = new XmlDocument();
            XmlElement xmlValue = xmlDoc2.CreateElement("Order");
            // Transfer types fetch each id on its own and gather the results under an "Order"
            // root; every other type fetches all ids in a single GetOrdersBySL call.
            switch (txnInfo.TransactionType)
            {
                case "Warehouse Stock Transfer Shipment Advice":
                    xmlDoc2.AppendChild(xmlValue);
                    foreach (string sid in lstTxnIds)
                    {
                        oXmlDoc = GetOrdersByKeyField(txnInfo, sid);

                        XmlNode node = xmlDoc2.ImportNode(oXmlDoc.DocumentElement, true);
                        var xn = xmlDoc2.CreateElement("value");
                        // Only the inner XML of each fetched root is copied into a new "value"
                        // element, so the fetched root's own name and attributes are dropped and
                        // each document becomes one value child.
                        xn.InnerXml = node.InnerXml;
                        xmlDoc2.DocumentElement.AppendChild(xn);

                    }
                    XElement xEle = XElement.Load(new XmlNodeReader(xmlDoc2));

                    // Write to XmlDocument( For Consistent usages).
                    xmlDoc.LoadXml(xEle.ToString());
                    break;
                case "Warehouse Stock Transfer Shipment Advice - Pick List":
                    xmlDoc2.AppendChild(xmlValue);
                    foreach (string sid in lstTxnIds)
                    {
                        oXmlDoc = CreateInventoryPickListDoc(txnInfo, sid);

                        XmlNode node = xmlDoc2.ImportNode(oXmlDoc.DocumentElement, true);
                        var xn = xmlDoc2.CreateElement("value");
                        xn.InnerXml = node.InnerXml;
                        xmlDoc2.DocumentElement.AppendChild(xn);

                    }
                    XElement xEle1 = XElement.Load(new XmlNodeReader(xmlDoc2));

                    // Write to XmlDocument( For Consistent usages).
                    xmlDoc.LoadXml(xEle1.ToString());
                    break;
                default:
                    xmlDoc = GetOrdersBySL(txnInfo, lstTxnIds);
                    break;
            }

            // In draft mode every DocEntry element anywhere in the document gets "-Draft"
            // appended, so 123 becomes "123-Draft" and stays distinct from a normal document 123
            // once both sets are merged.
            if (txnInfo.Draft)
            {
                foreach (XmlNode node in xmlDoc.SelectNodes("//DocEntry"))
                {
                    node.InnerText += "-Draft";
                }
            }

            QueryDocHeader(lstTxnIds, txnInfo, ref xHeadersEle, xmlDoc, sPickStatus);

            AddPaymentTermsTypes(xHeadersEle);

            AddTrnspName(ref xHeadersEle, ref txnInfo);

            AddShippingTypeUDF(ref xHeadersEle);

            AddBusinessPartnerUDF(ref xHeadersEle);

            if (txnInfo.TransactionType.Equals("Warehouse Shipping Order"))
            {
                Replace3PL(ref xHeadersEle);
            }

            // The header list is built from the enriched header element, so the enrichment calls
            // above must run before it.
            lstHeadrs = GetImportTxnsSettings(xHeadersEle, ref txnInfo);

            QueryDocNestedLines(txnInfo, ref xLinesEle, lstHeadrs, xmlDoc, ref xBom);

            if (txnInfo.TransactionType.Equals("Purchase Order"))
            {
                //for BuyFrom and ShipFrom
                foreach (var sDocEntry in lstTxnIds)
                {
                    var sBaseCardCode = string.Empty;
                    var sBaseRef = string.Empty;
                    // Only the first line of each document is passed to
                    // AddTrnspNameForPurchaseOrder, which returns the base card code and sets
                    // sBaseRef through ref.
                    XElement xDocLine = xLinesEle.Elements().Where(c => c.Element("DocEntry").Value == sDocEntry).FirstOrDefault();

                    if (xDocLine != null)
                    {
                        LogTrace(xDocLine.ToString());
                        sBaseCardCode = AddTrnspNameForPurchaseOrder(ref xHeadersEle, xDocLine, sDocEntry, ref sBaseRef);
                    }
                    var lines = xLinesEle.Elements().Where(c => c.Element("DocEntry").Value == sDocEntry
                        && !string.IsNullOrEmpty(c.Element("BaseEntry")?.Value)
                        );

                    // Both elements are added to lines with a BaseEntry as soon as either value is
                    // non-empty, so one of them may be added empty.
                    if (string.IsNullOrEmpty(sBaseCardCode) == false || string.IsNullOrEmpty(sBaseRef) == false)
                    {
                        foreach (var line in lines)
                        {
                            line.Add(new XElement("BaseCardCode", sBaseCardCode));
                            line.Add(new XElement("BaseRef", sBaseRef));
                        }
                    }
                }
            }

            if (txnInfo.TransactionType.Equals("Warehouse Stock Transfer Shipment Advice")
                || txnInfo.TransactionType.Equals("Warehouse Stock Transfer Shipment Advice - Pick List"))
            {
                // Transfer documents are matched by DocEntry, pick-list transfers by PickIdNo.
                string keyNodeName = txnInfo.TransactionType.Equals("Warehouse Stock Transfer Shipment Advice") ? "DocEntry" : "PickIdNo";
                AddOtherInfoFor943(lstTxnIds, ref xHeadersEle, keyNodeName);
            }

            GetItemUDF(ref xLinesEle);

            MergeLineText(txnInfo, lstTxnIds, ref xLinesEle);

            if (!string.IsNullOrEmpty(sPickTicket))
            {
                GetRelQtyForPickTicket(ref xLinesEle, ref xHeadersEle, sPickTicket);
            }

            if (txnInfo.TransactionType == "Warehouse Stock Transfer Shipment Advice" ||
                txnInfo.TransactionType.Equals("Warehouse Stock Transfer Shipment Advice - Pick List"))
            {
                QueryLineDetailForTransferOrder(lstTxnIds, txnInfo, ref xLinesEle, xmlDoc);
            }
            else
            {
                QueryLineDetail(lstTxnIds, txnInfo, ref xLinesEle);
            }


            bool bEnableCumulatingPT = _oConfigSettings.GetBoolValue("EnableCumulatingPT", false);

            // Unless EnableCumulatingPT is set, only lines whose PickListIdNumber equals
            // sPickTicket are kept; a line lacking that element makes .Value throw a
            // NullReferenceException.
            if (!string.IsNullOrEmpty(sPickTicket) && !bEnableCumulatingPT)
            {
                xLinesEle.Elements().Where(l => !l.Element("PickListIdNumber").Value.Equals(sPickTicket)).ToList().ForEach(x => x.Remove());
            }

            // Customer numbers are de-duplicated as they are; the address query escapes them.
            var distCustomers = lstHeadrs.Select(hdr => hdr.CustomerNo).ToList().Distinct().ToList();


            // Transfer types skip the address, price-list and freight steps, and distCustomers is
            // used only inside this branch.
            if (txnInfo.TransactionType != "Warehouse Stock Transfer Shipment Advice" &&
                txnInfo.TransactionType != "Warehouse Stock Transfer Shipment Advice - Pick List")
            {
                QueryDocAddress(xHeadersEle, lstTxnIds, distCustomers, txnInfo, xmlDoc, xLinesEle);

                UpdatePriceByPriceListName(ref xLinesEle, lstHeadrs);

                SumTotalFreight(xHeadersEle, xLinesEle);
            }

            if (txnInfo.TransactionType == "Advance Ship Notice" || txnInfo.TransactionType == "Advance Ship Notice-Alternate" || txnInfo.bIncludeInvPackage)
            {
                QueryBaseDocs(ref xLinesEle);

                QueryDocPackages(lstTxnIds, txnInfo, lstHeadrs, ref xPacksEle, ref xPackageDetail, xmlDoc);

                // Skipping lots for drafts is decided by txnInfo.Suffix, not by txnInfo.Draft.
                if (txnInfo.Suffix != "-Draft")
                {
                    // OPK doesn't work for draft document.
                    QueryDocLots(lstTxnIds, ref xItemLot);
                }

                QueryUdf(xHeadersEle, xLinesEle, xPacksEle, ref xHeadersUdfEle, ref xLinesUdfEle, ref xPacksUdfEle);
            }

            if (txnInfo.TransactionType == "Warehouse Shipping Order")
            {
                if (txnInfo.Suffix != "-Draft")
                {
                    // OPK doesn't work for draft document.
                    QueryDocLotsSO(lstTxnIds, ref xItemLot);
                }

                if (!string.IsNullOrEmpty(sPickTicket))
                {
                    // Get custom UDFs from exit point
                    QueryPickTicketUDF(ref xLinesEle, sPickTicket);
                }
            }

            // Line tax info is added only for the exact type "Invoice", not for "Invoice Item",
            // "Invoice Service" or "Invoice-Alternate".
            if (txnInfo.TransactionType.Equals("Invoice"))
            {
                GetInvoiceLineTaxInfo(ref xLinesEle);
            }

            // For consolidating
            var Lstconsolidator = lstHeadrs.Where(hdr => !string.IsNullOrEmpty(hdr.ConsolidatedBy)).ToList();
            
            // When no header has ConsolidatedBy set, both consolidation ref lists keep whatever
            // the caller passed in; otherwise lstMixConsoHeaders becomes the subset flagged
            // IncludeDraftConsolidation.
            if (Lstconsolidator.Any())
            {
                lstConsolidatedHeaders = ConsolidateDocHeader(Lstconsolidator);
                lstMixConsoHeaders = Lstconsolidator.Where(hdr => hdr.IncludeDraftConsolidation).ToList();
            }
            
			LogMethodEnded(_sCLASS_NAME , sMETHOD_NAME);
        }

        /// <summary>
        /// For transfer documents, replaces each matched header's price-list id and salesperson
        /// code with the names returned by the lookups.
        /// </summary>
        private void AddOtherInfoFor943(List<string> lstTxnIds, ref XElement xHeader, string keyNodeName)
        {
            foreach (var sDocEntry in lstTxnIds)
            {
                // Every id is expected to match a header that has PriceList and SalesPersonCode
                // elements; the price-list id and salesperson code are overwritten in place with
                // their names. A draft header's key carries "-Draft", which is cut off to compare.
                XElement xDocHeader = xHeader.Elements().Where(h => RemoveSuffix(h.Element(keyNodeName).Value) == sDocEntry).FirstOrDefault();
                // If no header matches, xDocHeader is null and the next line throws a
                // NullReferenceException; a missing PriceList or SalesPersonCode element fails the
                // same way on the lookups.
                XElement priceListID = xDocHeader.Element("PriceList");
                XElement salesEmployeeCode = xDocHeader.Element("SalesPersonCode");

                var _strPriceListName = GetPriceListByID(priceListID.Value);
                var _strEployeeName = GetSalesPersonNameByID(salesEmployeeCode.Value);

                // The names overwrite the ids in place, so the header no longer holds the original
                // id values afterwards.
                priceListID.SetValue(_strPriceListName);
                salesEmployeeCode.SetValue(_strEployeeName);
            }
        }
    }
    #endregion
}
