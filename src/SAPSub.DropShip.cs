/*
 * Builds and sends documents and queries to the server named by _sSLServer under its b1s/v1 path:
 * it looks up drafts, links request lines to blanket agreement rows, passes kit warehouses down to
 * component lines, creates one drop-ship purchase order per vendor, creates blanket agreements and
 * gathers bin allocations. Request data arrives as XML nodes or JSON documents, is turned into
 * JObjects, and is sent with SendDocumentRequest or SendRequest. Outcomes and failures are added
 * to the shared _ResponseStatusList. The bin queries pick one of three back ends from the
 * _useSLForSAPSQL and _useSemantic flags. FillGap calls itself and shares curBins and
 * mergedBinAlloc across those calls until the quantity gap is covered or it throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Xml;
using System.Xml.XPath;

using Obdalia.Int.Platform.BSPPlugin;

using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Obdalia.Int.Platform.BSPSAPB1SL
{
    public partial class SAPSub
    {
        #region Private Methods

        /// <summary>
        /// Sends a GET for drafts whose U_PRIVARA_DocLookupID equals GUID and returns SendRequest's
        /// JObject as it comes back, without inspecting it.
        /// </summary>
        private JObject QueryCreatedDraft(string GUID)
        {
            const string _sMETHOD_NAME = "QueryCreatedDraft()";
            LogMethodStarted(_sCLASS_NAME, _sMETHOD_NAME);

            JObject draft = null;

            // Single quotes are doubled so the value stays inside the OData string literal, so
            // O'Neil becomes O''Neil; a null GUID becomes an empty literal.
            string sLookupId = (GUID ?? string.Empty).Replace("'", "''");
            HttpWebRequest windowsUser = WebRequest.Create(new Uri("https://" + _sSLServer + "/b1s/v1/Drafts?$filter=U_PRIVARA_DocLookupID eq '" + sLookupId + "'")) as HttpWebRequest;
            // The request has no body (null) and uses the GET verb.
            draft = SendRequest(windowsUser, null, "GET");


            LogMethodEnded(_sCLASS_NAME, _sMETHOD_NAME);
            return draft;

        }

        /// <summary>
        /// Changes the passed XML lines in place: for each item line of the matched agreement, the
        /// first request line with the same ItemCode gets AgreementNo and AgreementRowNumber child
        /// elements.
        /// </summary>
        private void FindBaseAgrmtRowNum(string AgreementNo, List<XmlNode> xmlLinesList)
        {
            string sAgreementNo = (AgreementNo ?? string.Empty).Replace("'", "''");
            // The $select keeps the reply to the agreement's item lines and its AgreementNo, which
            // are the only fields read below.
            string url = string.Format(@"https://{0}/b1s/v1/BlanketAgreements?$filter=U_TRC_AgreementNo eq '{1}'&$select=BlanketAgreements_ItemsLines,AgreementNo", _sSLServer, sAgreementNo);
            JObject jdoc = CallSLApiGetJObj(url, null, "GET");
            // When the filter matches several agreements only the first is used; when it matches
            // none, no line is changed.
            JToken agreement = jdoc["value"].FirstOrDefault();
            if (agreement != null && agreement["AgreementNo"] != null)
            {
                foreach (var line in (JArray)agreement["BlanketAgreements_ItemsLines"])
                {
                    // Only the first XML line with that item code is touched. If agreement rows 1
                    // and 2 both have ItemNo A, that one line gets two AgreementNo and two
                    // AgreementRowNumber elements, and a second A line gets none.
                    var soLine = xmlLinesList.Where(l => l["ItemCode"].InnerText.Equals(line["ItemNo"].ToString())).FirstOrDefault();
                    if (soLine != null)
                    {
                        // The elements come from the line's own OwnerDocument because a node can
                        // only be appended to nodes of the document that created it.
                        XmlNode xmlBaseAgrmtNo = soLine.OwnerDocument.CreateElement("AgreementNo");
                        xmlBaseAgrmtNo.InnerText = line["AgreementNo"].ToString();
                        XmlNode xmlBaseAgrmtRowNo = soLine.OwnerDocument.CreateElement("AgreementRowNumber");
                        xmlBaseAgrmtRowNo.InnerText = line["AgreementRowNumber"].ToString();

                        soLine.AppendChild(xmlBaseAgrmtNo);
                        soLine.AppendChild(xmlBaseAgrmtRowNo);
                    }
                }
            }
        }

        /// <summary>
        /// Copies each kit line's WarehouseCode onto the component lines of that kit and PATCHes
        /// those lines to queryOrder(iSoKey). It builds a separate XML view of the JSON lines so
        /// that MarkKitItem can tag kits and components.
        /// </summary>
        private void UpdateBOMInfo(JObject doc, bool bPrtnSetting, string queryOrder, string iSoKey)
        {
            const string _sMETHOD_NAME = "UpdateBOMInfo()";
            LogMethodStarted(_sCLASS_NAME, _sMETHOD_NAME);

            // The setting defaults to false, so nothing happens unless CascadeWhsCode is set to
            // true. This return also skips LogMethodEnded.
            if (!_oConfigSettings.GetBoolValue("CascadeWhsCode", false, bPrtnSetting))
                return;

            JArray SoLines = (JArray)doc["DocumentLines"];
            // The Item nodes are never attached to this document. SoLineNodeList is the only place
            // that holds them.
            XmlDocument SoLineList = new XmlDocument();
            List<XmlNode> SoLineNodeList = new List<XmlNode>();

            foreach (var line in SoLines)
            {
                // Each Item node carries just ItemCode, Quantity and LineNum as text, taken from
                // the JSON line.
                XmlNode xSOLine = SoLineList.CreateNode(XmlNodeType.Element, "Item", SoLineList.NamespaceURI);
                XmlNode xItemcode = SoLineList.CreateNode(XmlNodeType.Element, "ItemCode", SoLineList.NamespaceURI);
                XmlNode xQuantity = SoLineList.CreateNode(XmlNodeType.Element, "Quantity", SoLineList.NamespaceURI);
                XmlNode xLineNum = SoLineList.CreateNode(XmlNodeType.Element, "LineNum", SoLineList.NamespaceURI);

                xItemcode.InnerText = line["ItemCode"].ToString();
                xQuantity.InnerText = line["Quantity"].ToString();
                xLineNum.InnerText = line["LineNum"].ToString();

                xSOLine.AppendChild(xItemcode);
                xSOLine.AppendChild(xQuantity);
                xSOLine.AppendChild(xLineNum);

                SoLineNodeList.Add(xSOLine);
            }

            var productTree = GetProductTree();
            // The filters below read IsKit, AncestorItemCode, AncestorLineNum and FatherItemCode,
            // so they depend on MarkKitItem adding those elements to the nodes.
            MarkKitItem(SoLineNodeList, true, null, bPrtnSetting, productTree);

            // The query is deferred and runs when the foreach enumerates it, after MarkKitItem has
            // tagged the nodes.
            IEnumerable<XmlNode> allFathers = SoLineNodeList.Where(t => t["IsKit"] != null);

            JArray warehouseLines = new JArray();
            foreach (var father in allFathers)
            {
                // The document line with the kit's item code and line number supplies the warehouse. The
                // JSON line is copied to a JObject before it is read.
                var soLine = SoLines.Where(t => t["ItemCode"].ToString() == father["ItemCode"].InnerText && t["LineNum"].ToString() == father["LineNum"].InnerText).Select(l => l.ToObject<JObject>()).First();

                var fatherName = soLine["ItemCode"].ToString();
                var fatherWhsCode = soLine["WarehouseCode"].ToString();

                var childNodes = SoLineNodeList.Where(t => t["AncestorItemCode"] != null
                                           && t["AncestorItemCode"].InnerText.Equals(fatherName)
                                           && t["AncestorLineNum"].InnerText.Equals(father["LineNum"].InnerText)
                                           && t["FatherItemCode"].InnerText.Equals(fatherName)).ToList();
                foreach (var child in childNodes)
                {
                    string lineNum = child["LineNum"].InnerText;
                    string itemCode = child["ItemCode"].InnerText;

                    // A patch line holds only LineNum and WarehouseCode, so the other fields of
                    // that document line are left unchanged by the PATCH.
                    var line = new JObject();
                    line["LineNum"] = lineNum;
                    line["WarehouseCode"] = fatherWhsCode;
                    warehouseLines.Add(line);

                    LogTrace("Set Warehouse Code: " + fatherWhsCode + " to Line: " + lineNum + ", Item Code: " + itemCode);
                }
            }


            JObject soLinesPatch = null;
            // When no kit has components, no request is sent.
            if (warehouseLines.Count > 0)
            {
                soLinesPatch = new JObject();
                soLinesPatch.Add("DocumentLines", warehouseLines);

                string documentstrPATCH = "https://" + _sSLServer + "/b1s/v1/" + queryOrder + "(" + iSoKey + ")";
                SendDocumentRequest(documentstrPATCH, soLinesPatch, "PATCH", false);
            }

            LogMethodEnded(_sCLASS_NAME, _sMETHOD_NAME);

        }

        /// <summary>
        /// Groups the request lines by vendor and posts one PurchaseOrders document per vendor.
        /// Lines with no vendor are reported and skipped, and a failure for one vendor is recorded
        /// without stopping the others.
        /// </summary>
        private void CreateDropShipPurchaseOrder(XmlNode xmlRequest, int iSoKey, int iSoID, bool bPOPrtnSetting, JObject newSO)
        {
            const string _sMETHOD_NAME = "CreateDropShipPurchaseOrder()";
            LogMethodStarted(_sCLASS_NAME, _sMETHOD_NAME);

            // A "//" path starts at the root of the node's document, so the whole request document
            // is searched, not just the part below xmlRequest.
            XmlNode xHeader = xmlRequest.SelectSingleNode(string.Format("//{0}", "Header"));

            var lines = xmlRequest.SelectNodes(string.Format("//{0}", "Line"));
            List<XmlNode> xLines = new List<XmlNode>();

            foreach (XmlNode xLine in lines)
            {
                xLines.Add(xLine);
            }

            // Determine how many purchase orders we need to create
            Dictionary<string, List<XmlNode>> vendorItems = new Dictionary<string, List<XmlNode>>();
            foreach (XmlNode ln in xLines)
            {
                string sItemCode = ln["ItemCode"].InnerText;
                // The vendor is VendorCode on the line, else the CardCode of the first
                // _ItemInfoDataTable entry with the same ItemCode, else empty. A line for item A
                // with no VendorCode, where the table maps A to V1, joins V1's group.
                string sCardCode = ln["VendorCode"] == null ? string.Empty : ln["VendorCode"].InnerText;

                if (string.IsNullOrEmpty(sCardCode))
                    sCardCode = _ItemInfoDataTable.Elements().Where(item => item.Element("ItemCode").Value == sItemCode).Select(item => item.Element("CardCode").Value).FirstOrDefault() ?? string.Empty;
                if (!vendorItems.ContainsKey(sCardCode))
                    vendorItems.Add(sCardCode, new List<XmlNode>());

                vendorItems[sCardCode].Add(ln);
            }

            // The empty key collects lines that have no vendor. Each distinct item gets one
            // warning even if it is on two lines, and then the group is dropped so no order is
            // posted for it.
            if (vendorItems.ContainsKey(string.Empty))
            {
                List<XmlNode> missingVendorLines = vendorItems[string.Empty];
                List<string> missingVendorItems = new List<string>();
                foreach (XmlNode missingVendorLine in missingVendorLines)
                {
                    string sItemCode = missingVendorLine["ItemCode"].InnerText;
                    if (!missingVendorItems.Contains(sItemCode))
                    {
                        missingVendorItems.Add(sItemCode);
                        // These warnings quote iSoKey while it still holds the sales order key,
                        // because the loop below overwrites it.
                        _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Warning, string.Format("Sales Order {0}: {1} did not have a default vendor set up. The dropship purchase order for this item was not created. ", iSoKey, sItemCode), TransactionMode.Export, "Purchase Order",string.Empty,string.Empty, Index));
                    }
                }

                vendorItems.Remove(string.Empty);
            }

            // The new sales order's AddressExtension is used as header data for every purchase
            // order. It stays null when newSO is null.
            JObject header = null;
            if (newSO != null)
                header = (JObject)newSO["AddressExtension"];

            foreach (var kvp in vendorItems)
            {
                try
                {
                    string queryOrder = "PurchaseOrders";
                    JObject newPO = new JObject();
                    // The request's Header node is rewritten in place for each vendor so
                    // ProcessHeader sees that vendor. After the loop it holds the last vendor key.
                    // A Header with no CardCode child throws here, and the catch records it.
                    xHeader["CardCode"].InnerText = kvp.Key;
                    ProcessHeader(xHeader, "Purchase Order", newPO, header, "", false);
                    ProcessLines(xHeader, kvp.Value, newPO, "Purchase Order", "", "", false, "");

                    string documentstr = "https://" + _sSLServer + "/b1s/v1/" + queryOrder;
                    JObject doc = SendDocumentRequest(documentstr, newPO, "POST", false);
                    // Success is judged by a DocNum in the reply. The new order's DocEntry then
                    // replaces iSoKey and is used in the status entry below.
                    if (doc["DocNum"] != null)
                    {
                        iSoKey = int.Parse(doc["DocEntry"].ToString());
                    }
                    else
                    {
                        throw new Exception("Create Sales Order failed. Message:" + doc.ToString());
                    }

                    // A successful creation is recorded with Warning severity, carrying the sales
                    // order number, the new DocEntry and the DocNum.
                    _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Warning, string.Format("Created Drop Ship PO based on SO #{0}", iSoID), TransactionMode.Export, "Purchase Order", iSoKey.ToString(), doc["DocNum"].ToString(), Index));
                }
                catch (Exception x)
                {
                    // For each failed vendor the inner exception's message is reported when there
                    // is one, else the outer message; the loop then goes on to the next vendor.
                    LogException(x);
                    if (x.InnerException != null)
                        _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Warning, string.Format("Unable to create DropShip PO: {0}", x.InnerException.Message), TransactionMode.Export, "Purchase Order", string.Empty, string.Empty, Index));
                    else
                        _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Warning, string.Format("Unable to create DropShip PO: {0}", x.Message), TransactionMode.Export, "Purchase Order", string.Empty, string.Empty, Index));
                }
            }

            LogMethodEnded(_sCLASS_NAME, _sMETHOD_NAME);
        }

        /// <summary>
        /// Posts a BlanketAgreements document built from the request. On success it adds Info
        /// status and writes warning messages; on failure it logs the error, records it with Error
        /// severity and rethrows.
        /// </summary>
        private void CreateBlanketAgreement(XmlNode xmlRequest)
        {
            const string _sMETHOD_NAME = "CreateBlanketAgreement()";
            LogMethodStarted(_sCLASS_NAME, _sMETHOD_NAME);

            try
            {
                XmlNode xBlanketAgreementType = xmlRequest.SelectSingleNode("//BlanketAgreementType");
                bool bQtyForm = true;
                // The comparison is case-sensitive, so only the exact text "Monetary" selects
                // amMonetary. Any other value, or no element at all, gives amItem.
                if (xBlanketAgreementType != null && xBlanketAgreementType.InnerText.Equals("Monetary"))
                {
                    bQtyForm = false;
                }
                JObject blanketAgreement = new JObject();
                if (bQtyForm)
                {
                    SetJObjectValue(blanketAgreement, "AgreementMethod", "amItem");
                }
                else
                {
                    SetJObjectValue(blanketAgreement, "AgreementMethod", "amMonetary");
                }

                //Header Data
                XmlNode oHeader = xmlRequest.SelectSingleNode(string.Format("//{0}", "AgreementHeader"));
                ProcessHeaderBlanketAgreement(oHeader, blanketAgreement);


                //Line Data
                var lines = xmlRequest.SelectNodes(string.Format("//{0}", "Line"));
                List<XmlNode> xLines = new List<XmlNode>();

                foreach (XmlNode xLine in lines)
                {
                    xLines.Add(xLine);
                }

                ProcessLineBlanketAgreement(xLines, blanketAgreement);

                string documentstr = "https://" + _sSLServer + "/b1s/v1/" + "BlanketAgreements";
                JObject doc = SendDocumentRequest(documentstr, blanketAgreement, "POST", false);
                // Success is judged by DocNum. The agreement's AgreementNo is used as the key in
                // the messages.
                if (doc["DocNum"] != null)
                {
                    string iSoKey = doc["AgreementNo"].ToString();
                    string iSoID = doc["DocNum"].ToString();
                    WriteDocWarningMessage(_WarningMessageList, "BlanketAgreement", iSoKey.ToString(), iSoID.ToString());
                    _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Info, "Status OK", TransactionMode.Export, "BlanketAgreement", iSoKey.ToString(), iSoID.ToString(), Index));
                }
                else
                {
                    throw new Exception("Create Sales Order failed. Message:" + doc.ToString());
                }
            }
            catch (Exception x)
            {
                LogException(x);
                if (x.InnerException != null)
                    _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Error, x.InnerException.Message, TransactionMode.Export, Index));
                else
                    _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Error, x.Message, TransactionMode.Export, Index));

                // The exception is rethrown after being recorded, so the caller sees the failure;
                // LogMethodEnded is not reached on this path.
                throw x;
            }

            LogMethodEnded(_sCLASS_NAME, _sMETHOD_NAME);
        }

        /// <summary>
        /// Replaces xBinAllocation with the allocations for the pick ticket. They come from the
        /// stored query TRCGetBinAllocation when _useSLForSAPSQL is set, from the _sXSURL service
        /// when _useSemantic is off, and otherwise from a URL built from _sSemURL.
        /// </summary>
        private void QueryBinAllocations(string sPickTicket, ref XElement xBinAllocation)
        {
            const string _sMETHOD_NAME = "GetBinAllocations()";
            LogMethodStarted(_sCLASS_NAME, _sMETHOD_NAME);

            xBinAllocation = new XElement("BinAllocations");
            string sQueryString = string.Empty;
            if (_useSLForSAPSQL)
            {
                JObject para = new JObject();
                // The parameter list is plain text with single quotes doubled, placed in a JSON
                // object and passed as a string.
                JProperty _paraList = new JProperty("ParamList", "pickIdNo='" + (sPickTicket ?? string.Empty).Replace("'", "''") + "'");
                para.Add(_paraList);

                JObject json_qty = ExecuteSQLQuery("TRCGetBinAllocation", para.ToString());
                xBinAllocation = GetSQLQueryXElementByJO(json_qty, "BinAllocations");



            }
            else if (!_useSemantic)
            {
                // The XS and semantic paths escape the ticket with EscapeCharacter, each with its
                // own flag value.
                sQueryString = _sXSURL + @"GETBINALLOCATIONParm(pickIdNo='" + EscapeCharacter(sPickTicket, false) + "')/Results?$format=json";
                xBinAllocation = GetXElementByXS(sQueryString, "BinAllocations");
            }
            else
            {
                sQueryString = string.Format(_sSemURL, _sSLServer, "GETBINALLOCATION", "pickIdNo='" + EscapeCharacter(sPickTicket, true) + "'");
                xBinAllocation = GetXElementBySL(sQueryString, "BinAllocations");
            }
            LogMethodEnded(_sCLASS_NAME, _sMETHOD_NAME);
        }

        /// <summary>
        /// Covers the quantity gap for an item and warehouse one bin per call, skipping bins
        /// already in curBins and appending allocations to mergedBinAlloc. For gap 10 and a first
        /// bin with OnHandQty 6, it takes 6, leaves a gap of 4 and recurses; a next bin with 5 gets
        /// Quantity 4 and the calls stop.
        /// </summary>
        private void FillGap(string sItemCode, string sWhsCode, string baseLine, double gap, double shiQty, List<string> curBins, ref List<XElement> mergedBinAlloc, bool inventoryChecked = false)
        {
            const string _sMETHOD_NAME = "FillGap()";
            LogMethodStarted(_sCLASS_NAME, _sMETHOD_NAME);

            // The stock check runs only on the first call; recursive calls pass inventoryChecked
            // as true so it is not repeated.
            if (!inventoryChecked)
            {

                XElement xAvailableQty = new XElement("Remaininng");
                string sQueryString = string.Empty;
                if (_useSLForSAPSQL)
                {
                    JObject para = new JObject();
                    JProperty _paraList = new JProperty("ParamList", "Item='" + (sItemCode ?? string.Empty).Replace("'", "''") + "'&WhsCode='" + (sWhsCode ?? string.Empty).Replace("'", "''") + "'");
                    para.Add(_paraList);
                    JObject json_qty = ExecuteSQLQuery("TRCGetAvailableItem", para.ToString());
                    XElement xAvailableItem = GetSQLQueryXElementByJO(json_qty, "Remaininng");
                    if (xAvailableItem != null && xAvailableItem.Elements().Count() > 0)
                    {
                        foreach (XElement item in xAvailableItem.Elements())
                        {
                            // On the SQL path, rows with OnHandQty below shiQty are dropped here.
                            // The other paths send shiQty as the OnHandQty parameter instead.
                            if (double.Parse(item.Element("OnHandQty").Value.ToString()) >= shiQty)
                            {
                                xAvailableQty.Add(item);
                            }
                        }
                    }

                }
                else if (!_useSemantic)
                {
                    sQueryString = _sXSURL + string.Format(@"GETAVAILABLEITEMParm(Item='{0}', WhsCode='{1}', OnHandQty={2})/Results?$format=json", EscapeCharacter(sItemCode, false), EscapeCharacter(sWhsCode, false), shiQty);
                    xAvailableQty = GetXElementByXS(sQueryString, "Remaininng");
                }
                else
                {
                    sQueryString = string.Format(_sSemURL, _sSLServer, "GETAVAILABLEITEM", string.Format("Item='{0}', WhsCode='{1}', OnHandQty={2}", EscapeCharacter(sItemCode, true), EscapeCharacter(sWhsCode, true), shiQty));
                    xAvailableQty = GetXElementBySL(sQueryString, "Remaininng");
                }

                // The check passes only when at least one row came back.
                inventoryChecked = xAvailableQty != null
                                && xAvailableQty.Elements() != null
                                && xAvailableQty.Elements().Count() > 0
                                ? true : false;
            }

            if (inventoryChecked)
            {
                // curBins is joined with underscores, so ["3","7"] becomes "3_7", which the XS and
                // semantic queries receive as BinArr.
                string curBinAbsStr = string.Join("_", curBins);

                XElement xBinAllocations = new XElement("BinAllocations");
                string sQueryString = string.Empty;

                if (_useSLForSAPSQL)
                {


                    JObject para = new JObject();
                    JProperty _paraList = new JProperty("ParamList", "Item='" + (sItemCode ?? string.Empty).Replace("'", "''") + "'&WhsCode='" + (sWhsCode ?? string.Empty).Replace("'", "''") + "'");
                    para.Add(_paraList);

                    JObject json_qty = ExecuteSQLQuery("TRCGetAvailableQty", para.ToString());
                    XElement xBinAllocationsIgnoreBin = GetSQLQueryXElementByJO(json_qty, "Remaininng");
                    if (xBinAllocationsIgnoreBin != null && xBinAllocationsIgnoreBin.Elements().Count() > 0)
                    {
                        foreach (XElement binAlloc in xBinAllocationsIgnoreBin.Elements())
                        {
                            // The SQL path leaves out bins listed in curBins here, comparing them
                            // by their BinAbs value.
                            if (!curBins.Contains(binAlloc.Element("BinAbs").Value.ToString()))
                            {
                                // Each kept row is tagged with the base line so the allocation can
                                // be tied back to its document line.
                                binAlloc.SetElementValue("BaseLineNumber", baseLine);
                                xBinAllocations.Add(binAlloc);
                            }
                        }
                    }

                }
                else if (!_useSemantic)
                {
                    sQueryString = _sXSURL + "GETAVAILABLEBINQTYParm(BaseLine=" + baseLine +
                                                        ",Item='" + EscapeCharacter(sItemCode, false) +
                                                        "',WhsCode='" + EscapeCharacter(sWhsCode, false) +
                                                        "',BinArr='" + curBinAbsStr + "')/Results?$format=json";
                    xBinAllocations = GetXElementByXS(sQueryString, "BinAllocations");
                }
                else
                {
                    sQueryString = string.Format(_sSemURL, _sSLServer, "GETAVAILABLEBINQTY", "BaseLine=" + baseLine +
                                                        ",Item='" + EscapeCharacter(sItemCode, true) +
                                                        "',WhsCode='" + EscapeCharacter(sWhsCode, true) +
                                                        "',BinArr='" + curBinAbsStr + "'");
                    xBinAllocations = GetXElementBySL(sQueryString, "BinAllocations");
                }


                //If we found a bin, pick it until we have the entire line covered

                if (xBinAllocations != null
                    && xBinAllocations.Elements() != null
                    && xBinAllocations.Elements().Count() > 0)
                {

                    // Only the first returned bin is used on each call, in the order the query
                    // gives them.
                    XElement firstBin = xBinAllocations.Elements().FirstOrDefault();

                    double binQty = double.Parse(firstBin.Element("OnHandQty").Value);

                    if (binQty >= gap)
                    {
                        // The bin element itself gets a Quantity child and goes into
                        // mergedBinAlloc, so the allocation carries the bin's returned fields as
                        // well.
                        firstBin.Add(new XElement("Quantity") { Value = gap.ToString() });
                        mergedBinAlloc.Add(firstBin);
                    }
                    else
                    {
                        firstBin.Add(new XElement("Quantity") { Value = binQty.ToString() });
                        mergedBinAlloc.Add(firstBin);

                        gap -= binQty;
                        // The used bin is added to curBins so the next call does not take it
                        // again.
                        curBins.Add(firstBin.Element("BinAbsEntry").Value);

                        // curBins and mergedBinAlloc are the same lists at every depth. Each extra
                        // bin adds one level of recursion.
                        FillGap(sItemCode, sWhsCode, baseLine, gap, shiQty, curBins, ref mergedBinAlloc, inventoryChecked);
                    }
                }
                else
                {
                    // This can be thrown after earlier calls have already added partial
                    // allocations to mergedBinAlloc, and those entries stay in the list.
                    throw new Exception("There's no enough inventory for item '" + sItemCode + "' in Warehouse '" + sWhsCode + "' for bin allocation.");
                }
            }
            else
            {
                throw new Exception("There's no enough inventory for item '" + sItemCode + "' in Warehouse '" + sWhsCode + "' for bin allocation.");
            }
            // Each call level that succeeds reaches this line as the calls unwind.
            LogMethodEnded(_sCLASS_NAME, _sMETHOD_NAME);
        }

        #endregion Private Methods
    }
}
