/*
 * Builds an A/R invoice from an XML request and posts it to the Service Layer Invoices endpoint.
 * The file also holds helpers for goods-receipt matching, GL account lookup, XML node edits,
 * pallet tagging, 945 line/package dispatch, duplicate checks and partial-shipment warnings.
 * CreateARInvoice normalizes the header ASN type and groups request lines by the base sales order
 * they draw from (via BaseEntry, BaseRef or the header DocNum). It then fills one JObject through
 * ProcessHeader plus one ProcessLines call per group, and sends a single POST. The query helpers
 * pick among a SQL-query call, an XS URL or a semantic-layer URL using the _useSLForSAPSQL and
 * _useSemantic flags, and escape their parameters with EscapeQuotedParam. Outcomes are appended to
 * the shared _ResponseStatusList, and partial-shipment notes go to _WarningMessageList, which
 * CreateARInvoice writes out after a successful post.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Xml.Linq;
using Obdalia.Int.Platform.BSPPlugin;

namespace Obdalia.Int.Platform.BSPSAPB1SL
{
    public partial class SAPSub
    {
        #region Create A/R Invoice

        /// <summary>
        /// Builds the whole invoice in oDocument before the single POST at the end, so any
        /// exception thrown while validating or mapping lines means no invoice request is made.
        /// </summary>
        private void CreateARInvoice(XmlNode xmlRequest, string sTransactionType)
        {
            string sMethodName = "CreateARInvoice()";
            string sDocNum = "", sDocEntry = "";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            try
            {
                JObject oDocument = new JObject();

                XmlNode xmlHeader = xmlRequest.SelectSingleNode("descendant::Header");
                // Lines are gathered from anywhere under the request, and the list holds the live
                // nodes, so later edits such as BaseEntry rewrites and child removals are seen
                // through it.
                List<XmlNode> xmlItems = xmlRequest.SelectNodes("descendant::Line").Cast<XmlNode>().ToList();
                List<XmlNode> xmlLots = xmlRequest.SelectNodes("descendant::Lot").Cast<XmlNode>().ToList();

                // Groups request lines by the base order key they belong to; that key is later
                // passed to ProcessLines, lots and expenses, and an empty key stands for lines
                // with no resolved order.
                Dictionary<string, List<XmlNode>> xmlDocLines = new Dictionary<string, List<XmlNode>>();
                // Caches the base document lines per key so GetBaseDocLines is called once per
                // distinct order, not once per line.
                Dictionary<string, XElement> xBaseDocLines = new Dictionary<string, XElement>();

                // The XPath '//' searches the whole document and Distinct keeps one value per
                // order, so lines on orders 10, 10 and 12 give the list [10, 12].
                List<string> lstBaseEntries = xmlRequest.SelectNodes(string.Format("//{0}", "BaseEntry")).Cast<XmlNode>().Select(e => e.InnerText).Distinct().ToList();
                List<string> lstBaseRefs = xmlRequest.SelectNodes(string.Format("//{0}", "BaseRef")).Cast<XmlNode>().Select(e => e.InnerText).Distinct().ToList();
                string sASNTranlate = string.Empty;
                // An absent U_TRC_ASNT element is treated as an empty type and still passed to
                // CheckAsnType.
                string sASNTye = xmlHeader["U_TRC_ASNT"] != null ? xmlHeader["U_TRC_ASNT"].InnerText : string.Empty;
                bool bMultiSO = false;
                if (!CheckAsnType(sASNTye, ref sASNTranlate))
                {
                    throw new Exception(string.Format("Invalid ASN Type: '{0}'", sASNTye));
                }
                else
                {
                    // The translated value is reduced to its last space-separated word, with the
                    // word NoASN rewritten as "No ASN"; the header node is changed in place, so
                    // ProcessHeader later sees this value.
                    xmlHeader["U_TRC_ASNT"].InnerText = sASNTranlate.Split(' ').Last() == "NoASN" ? "No ASN" : sASNTranlate.Split(' ').Last();
                }

                // Partner-level settings for the header CardCode are loaded before the flag below
                // is read; a request whose header has no CardCode element throws here.
                GetPartnerLevelConfigSettings(xmlHeader["CardCode"].InnerText, "AR Invoice");

                // Defaults to false when the UsePartnerLevelSettings key is absent, and is passed
                // both to ProcessDuplicateInvNum and to CheckAllItemsCode.
                bool bDuplicateInvNum = _oConfigSettings.GetBoolValue("UsePartnerLevelSettings", false);

                #region BaseEntries/BaseRef
                // Base orders are found in this order of preference: explicit BaseEntry values,
                // then BaseRef values resolved to keys, and, failing both, the header DocNum.
                if (lstBaseEntries != null && lstBaseEntries.Count > 0)
                {
                    // Once any BaseEntry exists, every line must carry one, because the grouping
                    // loop below skips lines without a BaseEntry and they would otherwise never
                    // reach ProcessLines.
                    xmlItems.ForEach(e =>
                    {
                        XmlNode xmlLineBaseEntry = e.SelectSingleNode("BaseEntry");

                        if (xmlLineBaseEntry == null || string.IsNullOrEmpty(xmlLineBaseEntry.InnerText))
                        {
                            throw new Exception("BaseEntry is required for every line.");
                        }
                    });
                    lstBaseEntries.ForEach(e =>
                    {

                        string sOrderDocEntry = e;
                        string sOrderDocNum = "";

                        // Each distinct BaseEntry is checked against Orders before grouping; more
                        // than one distinct entry marks the invoice as multi-order, and that flag
                        // is passed to ProcessExpensesARInvoice.
                        CheckOrderNumber(ref sOrderDocNum, ref sOrderDocEntry, "Orders", oDocument, false, true);
                        if (lstBaseEntries.Count > 1) bMultiSO = true;
                    });

                    xmlItems.ForEach(e =>
                    {
                        XmlNode xmlLineBaseEntry = e.SelectSingleNode("BaseEntry");
                        
                        if (xmlLineBaseEntry != null && !string.IsNullOrEmpty(xmlLineBaseEntry.InnerText))
                        {
                            // Lines with the same BaseEntry share one list, so entries 10, 10, 12
                            // produce {10: two lines, 12: one line} and exactly two
                            // GetBaseDocLines calls.
                            if (xmlDocLines.Keys.Contains(xmlLineBaseEntry.InnerText))
                            {
                                xmlDocLines[xmlLineBaseEntry.InnerText].Add(e);
                            }
                            else
                            {
                                xmlDocLines.Add(xmlLineBaseEntry.InnerText, new List<XmlNode> { e });
                            }

                            if (!xBaseDocLines.Keys.Contains(xmlLineBaseEntry.InnerText))
                            {
                                XElement xDocLines = GetBaseDocLines("AR Invoice", xmlLineBaseEntry.InnerText, true, true);
                                xBaseDocLines.Add(xmlLineBaseEntry.InnerText, xDocLines);
                            }
                        }
                    });
                }
                else if (lstBaseRefs != null && lstBaseRefs.Count > 0)
                {
                    xmlItems.ForEach(e => {
                        XmlNode xmlLineBaseRef = e.SelectSingleNode("BaseRef");
                        if (xmlLineBaseRef == null || string.IsNullOrEmpty(xmlLineBaseRef.InnerText))
                        {
                            throw new Exception("BaseRef is required for every line.");
                        }
                    });

                    // Maps each BaseRef to the key CheckOrderNumber resolves for it; only the
                    // first resolution of a BaseRef is stored.
                    Dictionary<string, string> dicDocKeys = new Dictionary<string, string>();

                    lstBaseRefs.ForEach(e =>
                    {
                        string sOrderDocEntry = e;
                        string sOrderDocNum = "";
                        // Here the BaseRef goes in the first ref position and the resolved key is
                        // read back from the second, which is the value dicDocKeys stores.
                        CheckOrderNumber(ref sOrderDocEntry, ref sOrderDocNum, "Orders", oDocument, false, true);
                        if (!dicDocKeys.Keys.Contains(e))
                        {
                            dicDocKeys.Add(e, sOrderDocNum);
                        }

                        // lstBaseEntries starts empty on this path, so it collects the resolved
                        // keys and drives the multi-order flag; an empty resolved key is not
                        // counted.
                        if (sOrderDocNum != "" && !lstBaseEntries.Contains(sOrderDocNum)) lstBaseEntries.Add(sOrderDocNum);
                        if (lstBaseEntries.Count > 1) bMultiSO = true;
                    });

                    xmlItems.ForEach(e =>
                    {
                        XmlNode xmlLineBaseRef = e.SelectSingleNode("BaseRef");
                        XmlNode xmlLineBaseEntry = e.SelectSingleNode("BaseEntry");

                        if (xmlLineBaseRef != null && xmlLineBaseRef.InnerText != null)
                        {
                            // Every line's BaseRef is in dicDocKeys, since the map was built from
                            // all BaseRef nodes in the document, so these lookups always find a
                            // value.
                            if (xmlDocLines.Keys.Contains(dicDocKeys[xmlLineBaseRef.InnerText]))
                            {
                                xmlDocLines[dicDocKeys[xmlLineBaseRef.InnerText]].Add(e);
                            }
                            else
                            {
                                xmlDocLines.Add(dicDocKeys[xmlLineBaseRef.InnerText], new List<XmlNode> { e });
                            }

                            if (!xBaseDocLines.Keys.Contains(dicDocKeys[xmlLineBaseRef.InnerText]))
                            {
                                XElement xDocLines = GetBaseDocLines("AR Invoice", dicDocKeys[xmlLineBaseRef.InnerText], true, true);
                                xBaseDocLines.Add(dicDocKeys[xmlLineBaseRef.InnerText], xDocLines);
                            }
                            // The resolved key is written back as the line's BaseEntry, creating
                            // the element when absent, so later line processing sees the same base
                            // order that was used for grouping.
                            if (xmlLineBaseEntry != null)
                            {
                                xmlLineBaseEntry.InnerText = dicDocKeys[xmlLineBaseRef.InnerText];
                            }
                            else
                            {
                                xmlLineBaseEntry = e.OwnerDocument.CreateNode(XmlNodeType.Element, "BaseEntry", null);
                                xmlLineBaseEntry.InnerText = dicDocKeys[xmlLineBaseRef.InnerText];
                                e.AppendChild(xmlLineBaseEntry);
                            }
                        }
                    });
                }
                else
                {
                    // For No SO Shipment, use Shipment DocNum to get SO DocEntry
                    string sShipmentDocNum = "";
                    if (xmlHeader.SelectSingleNode("DocNum") != null)
                    {
                        sShipmentDocNum = xmlHeader.SelectSingleNode("DocNum").InnerXml;
                    }

                    string sSODocEntry = "";
                    if (!string.IsNullOrEmpty(sShipmentDocNum))
                    {
                        // Passes the shipment number in the first ref position and reads the sales
                        // order key from sSODocEntry, which then keys the cached base lines and
                        // every line's BaseEntry.
                        CheckOrderNumber(ref sShipmentDocNum, ref sSODocEntry, "Orders", oDocument);

                        XElement xDocLines = GetBaseDocLines("AR Invoice", sSODocEntry, true, true);
                        xBaseDocLines.Add(sSODocEntry, xDocLines);

                        xmlItems.ForEach(e =>
                        {
                            XmlNode xmlLineBaseEntry = e.SelectSingleNode("BaseEntry");

                            if (xmlLineBaseEntry != null)
                            {
                                xmlLineBaseEntry.InnerText = sSODocEntry;
                            }
                            else
                            {
                                xmlLineBaseEntry = e.OwnerDocument.CreateNode(XmlNodeType.Element, "BaseEntry", null);
                                xmlLineBaseEntry.InnerText = sSODocEntry;
                                e.AppendChild(xmlLineBaseEntry);
                            }

                        });
                    }
                    // When the header has no DocNum, sSODocEntry stays empty and every line falls
                    // under the empty key, which skips the BaseLine check and the per-order lot
                    // and expense steps below.
                    xmlDocLines.Add(sSODocEntry, xmlItems);
                }
                // With base orders resolved, at least one line must carry BaseLine; the check
                // passes if any single line has it, not only when every line does.
                if (!xmlDocLines.Keys.Contains(""))
                {
                    var nBaseLine = xmlRequest.SelectNodes("descendant::Line/BaseLine").Cast<XmlNode>().ToList();
                    if (nBaseLine == null || nBaseLine.Count == 0)
                    {
                        throw new Exception("BaseLine Field is required in line level.");
                    }
                }
                #endregion
                bool bGLAccount = false;
                // Service documents post against GL accounts instead of items: each AccountCode
                // has its hyphens removed and is replaced by the looked-up AcctCode, e.g. 4000-10
                // is queried as 400010, and an empty result aborts the invoice.
                if (xmlHeader.SelectSingleNode("DocType") != null && xmlHeader["DocType"].InnerText.Equals("Service"))
                {
                    bGLAccount = true;
                    SetJObjectValue(oDocument, "DocType", "dDocument_Service"); // Set Document Type to Service

                    // Convert "Account Code" to "Acct Code"
                    if (xmlRequest.SelectSingleNode("descendant::Line/AccountCode") != null)
                    {
                        var nsAccountCode = xmlRequest.SelectNodes("descendant::Line/AccountCode");
                        foreach (XmlNode ncAccountCode in nsAccountCode)
                        {
                            string sAcctCode = QueryGLAccount(ncAccountCode.InnerText.Replace("-", ""));
                            if (string.IsNullOrEmpty(sAcctCode))
                            {
                                throw new Exception("AccountCode doesn't exsit!");
                            }
                            ncAccountCode.InnerText = sAcctCode;
                        }
                    }

                    // Service documents drop ItemCode and Quantity from every line, and item
                    // documents drop AccountCode, so each kind sends only its own fields.
                    RemoveChildrenNode(xmlRequest, "descendant::Line/ItemCode");
                    RemoveChildrenNode(xmlRequest, "descendant::Line/Quantity");
                }
                else
                {
                    RemoveChildrenNode(xmlRequest, "descendant::Line/AccountCode");
                }

                // Both header steps run on the header node after the ASN rewrite; ProcessHeader
                // fills oDocument, and each order group below then adds its lines to that same
                // object.
                ProcessDuplicateInvNum(xmlHeader, bDuplicateInvNum);
                ProcessHeader(xmlHeader, "AR Invoice", oDocument);

                foreach (string key in xmlDocLines.Keys)
                {
                    List<XmlNode> xmlDocKeyItems = xmlDocLines[key];

                    // Keys with no cached base lines, such as the empty key from a header without
                    // DocNum, pass null to ProcessLines.
                    XElement xDocLines = xBaseDocLines.Keys.Contains(key) ? xBaseDocLines[key] : null;

                    if (!bGLAccount)
                    {
                        // Item codes are checked per order group only for item documents, since
                        // service lines have had ItemCode removed.
                        CheckAllItemsCode(xmlDocKeyItems, "A/R Invoice", key, bDuplicateInvNum, xmlHeader["CardCode"].InnerText);
                    }
                    ProcessLines(xmlHeader, xmlDocKeyItems, oDocument, "AR Invoice", key, "", bGLAccount, "", null,
                                false, xDocLines);

                    // Lots and both expense steps run once per non-empty order key; ProcessLot
                    // receives an empty line list plus the key, and only the header-level expense
                    // step gets the multi-order flag.
                    if (key != "" && !bGLAccount)
                    {
                        ProcessLot(xmlHeader, new List<XmlNode>(), oDocument, "AR Invoice", false, key);
                        ProcessExpensesARInvoice(oDocument, key, bMultiSO);
                        ProcessExpensesLineARInvoice(oDocument, key);
                    }

                }
                

                #region Document Request

                // One POST creates the invoice on the Service Layer host held in _sSLServer.
                string sRequestUrl = "https://" + _sSLServer + "/b1s/v1/Invoices";

                JObject oResult = SendDocumentRequest(sRequestUrl, oDocument, "POST");

                // A null result adds no status entry and writes no warnings; on success the
                // returned DocEntry and DocNum label both the warnings and the Info status.
                if (oResult != null)
                {
                    sDocEntry = oResult["DocEntry"].ToString();
                    sDocNum = oResult["DocNum"].ToString();

                    WriteDocWarningMessage(_WarningMessageList, "A/R Invoice", sDocEntry.ToString(), sDocNum.ToString());

                    _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Info, "Status OK", TransactionMode.Export, "A/R Invoice", sDocEntry.ToString(), sDocNum.ToString(), Index));
                }
                #endregion
            }
            catch (Exception e)
            {
                // Failures add an Error status carrying the inner exception message when one
                // exists, else the outer one, then rethrow, so LogMethodEnded is reached only on
                // success.
                LogException(e);
                if (e.InnerException != null)
                {
                    _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Error, e.InnerException.Message, TransactionMode.Export, Index));
                }
                else
                {
                    _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Error, e.Message, TransactionMode.Export, Index));
                }
                throw e;
            }
            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        /// <summary>
        /// Re-points request lines from purchase order lines to matching goods receipt lines:
        /// BaseLine becomes the receipt LineNum, BaseType is set to 20 and BaseEntry becomes the
        /// receipt DocEntry.
        /// </summary>
        private void CheckItemGRPO(string sDocNum, List<XmlNode> xmlItems)
        {
            string sMethodName = "CheckItemGRPO()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            // An empty number fails before any query is made.
            if (string.IsNullOrEmpty(sDocNum))
            {
                throw new Exception("Couldn't find PO Number. Please check it.");
            }

            string sServerUrl;
            XElement xGRPOs;
            // The receipt lines come back as PDN1 elements from one of three sources, chosen by
            // the same flags the other query helpers in this file use.
            if (_useSLForSAPSQL)
            {
                JObject jParam = new JObject();
                jParam.Add(new JProperty("ParamList", "docNum='" + EscapeQuotedParam(sDocNum) + "'"));
                var joResult = ExecuteSQLQuery("TRCGetGR", jParam.ToString());
                xGRPOs = GetSQLQueryXElementByJO(joResult, "PDN1");
            }
            else if (!_useSemantic)
            {
                sServerUrl = _sXSURL + string.Format("GetGRParm(docNum='{0}')/Results?$format=json", EscapeQuotedParam(sDocNum));
                xGRPOs = GetXElementByXS(sServerUrl, "PDN1");
            }
            else
            {
                sServerUrl = string.Format(_sSemURL, _sSLServer,
                "GetGR", string.Format("docNum='{0}'", EscapeQuotedParam(sDocNum)));
                xGRPOs = GetXElementBySL(sServerUrl, "PDN1");
            }

            // Lines without a BaseLine are left unchanged.
            foreach (XmlNode xmlLine in xmlItems.Where(i => i["BaseLine"] != null).ToList())
            {
                decimal qty = decimal.Parse(xmlLine["Quantity"].InnerText);
                string itemCode = xmlLine["ItemCode"].InnerText;
                // Quantities compare as decimals and the first matching receipt line wins; e.g.
                // ItemCode A, Quantity 5, BaseLine 2 matching a receipt row with BaseLine 2,
                // Quantity 5.000, LineNum 0, DocEntry 77 ends with BaseLine 0 and BaseEntry 77,
                // while a line with no match throws and stops the rest.
                string poBaseLine = xmlLine["BaseLine"].InnerText;
                
                //Find Target Line in Good Receipt PO
                XElement grLine = xGRPOs.Elements().Where(gItem => gItem.Element("BaseLine").Value.Equals(poBaseLine) && decimal.Parse(gItem.Element("Quantity").Value).Equals(qty) && gItem.Element("ItemCode").Value.Equals(itemCode)).FirstOrDefault();

                //IF FOUND matched LINE
                if (grLine != null)
                {
                    xmlLine["BaseLine"].InnerText = grLine.Element("LineNum").Value;
                    AddorModifyNode(xmlLine, "BaseType", "20");
                    AddorModifyNode(xmlLine, "BaseEntry", grLine.Element("DocEntry").Value);
                }
                else
                {
                    throw new Exception(string.Format("Couldn't find Open Item {0}, Qty {1}, PO BaseLine {2} in any Good Receipt PO. Please check it.", itemCode, qty, poBaseLine));
                }
            }
            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        /// <summary>
        /// Sets the text of the first child element named key, or appends a new element with that
        /// name and text when none exists, so calls through this method never add a second copy.
        /// </summary>
        private void AddorModifyNode(XmlNode node, string key, string value)
        {
            string sMethodName = "AddorModifyNode()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            if (node[key] != null)
            {
                node[key].InnerText = value;
            }
            else
            {
                XmlElement xmlBaseLine = node.OwnerDocument.CreateElement(key);
                xmlBaseLine.InnerText = value;
                node.AppendChild(xmlBaseLine);
            }
            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        /// <summary>
        /// Returns the AcctCode of the first row found for the account id, or an empty string when
        /// no rows come back; CreateARInvoice treats the empty string as a missing account.
        /// </summary>
        private string QueryGLAccount(string accID)
        {
            string sMethodName = "QueryGLAccount()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            string sServerUrl = null;
            JArray joGLAcccounts = null;

            if (_useSLForSAPSQL)
            {
                JObject jParam = new JObject();
                jParam.Add(new JProperty("ParamList", "actID='" + EscapeQuotedParam(accID) + "'"));
                var joResult = ExecuteSQLQuery("TRCGetGLAcc", jParam.ToString());
                joGLAcccounts = GetSQLQueryJArrayByJO(joResult, "value");
            }
            else if (!_useSemantic)
            {
                sServerUrl = _sXSURL + "GetGLAccParm(actID='{0}')/Results?$format=json";
                sServerUrl = string.Format(sServerUrl, EscapeQuotedParam(accID));
                joGLAcccounts = GetJArrayByXS(sServerUrl);
            }
            else 
            {
                sServerUrl = string.Format(_sSemURL, _sSLServer, "GetGLAcc", 
                    string.Format("actID='{0}'", EscapeQuotedParam(accID)));
                joGLAcccounts = GetJArrayBySL(sServerUrl, "value");
            }

            string sAcctCode = "";

            if (joGLAcccounts.Count > 0)
            {
                sAcctCode = joGLAcccounts[0]["AcctCode"].ToString();
            }
            LogMethodEnded(_sCLASS_NAME, sMethodName);
            return sAcctCode;
        }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a quoted literal in a query
        /// parameter, e.g. ab'c becomes ab''c; null passes through as null.
        /// </summary>
        private static string EscapeQuotedParam(string value)
        {
            return value == null ? value : value.Replace("'", "''");
        }

        /// <summary>
        /// Removes every node the XPath selects relative to xml from that node's own parent, so
        /// paths may reach any depth, such as descendant::Line/ItemCode.
        /// </summary>
        private void RemoveChildrenNode(XmlNode xml, string nodeName)
        {
            if (xml.SelectNodes(nodeName) != null)
            {
                foreach (XmlNode subtarget in xml.SelectNodes(nodeName))
                {
                    subtarget.ParentNode.RemoveChild(subtarget);
                }
            }
        }

        /// <summary>
        /// Copies U_TRC_PalletID from the nearest enclosing Tare element onto the package JSON; a
        /// package outside any Tare, or a Tare without that child, leaves pack unchanged.
        /// </summary>
        private void AddPalletID(XmlNode package, JObject pack)
        {
            string sMethodName = "AddPalletID()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            XmlNode oTareNode = package.SelectSingleNode("ancestor::Tare");
            if (oTareNode != null && oTareNode["U_TRC_PalletID"] != null)
            {
                string sPalletId = oTareNode["U_TRC_PalletID"].InnerText;
                SetJObjectValue(pack, "U_TRC_PalletID", sPalletId);
            }
            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        /// <summary>
        /// Dispatches on the last space-separated word of the transaction type. Each known case
        /// checks duplicates, merges lines into MergedDic and maps them with ProcessLines;
        /// needUpdate is set when quantities mismatch, and packages are added only when no update
        /// is needed. An unknown word leaves needUpdate and MergedDic as passed in.
        /// </summary>
        private void Process945LinePackage(string sTransactionType, ref bool needUpdate, bool bCreateDraft, ref Dictionary<string, XmlNode> MergedDic, XmlNode xmlRequest, bool bAllowDuplicateTrack,
                            List<XmlNode> xmlItems, XmlNode order, JObject oDocument, bool bPrtnSetting, string sDocEntry,
                            string allowOverShip, XmlNode xmlShipment, List<XmlNode> xmlPackage,XElement pt, bool bIncludeComponents, string DocNum, bool bBaseOnPT)
        {
            string sMethodName = "Process945LinePackage()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            switch (sTransactionType.Split(' ').Last())
            {
                // SOI validates tracking only and adds no packages.
                case "SOI":
                    validateDuplicateTrackingSOI(xmlRequest, bAllowDuplicateTrack);
                    MergedDic = MergeLineItems(xmlItems, false);
                    ProcessLines(order, MergedDic.Values.ToList(), oDocument, sTransactionType.ToUpper(), sDocEntry,
                                allowOverShip, false, DocNum, null, bBaseOnPT);
                    needUpdate = GetQtyMismatchDicItem(MergedDic.Values.ToList()).Count > 0 ? true : false;
                    break;
                case "SOPI":
                    validateDuplicateUCCandTracking(xmlRequest, bAllowDuplicateTrack);
                    MergedDic = MergeLineItems(xmlItems, false);
                    ProcessLines(order, MergedDic.Values.ToList(), oDocument, sTransactionType.ToUpper(), sDocEntry,
                                allowOverShip, false, DocNum, null, bBaseOnPT);
                    needUpdate = GetQtyMismatchDicItem(MergedDic.Values.ToList()).Count > 0 ? true : false;
                    if (!needUpdate)
                        ProcessPackage(order, xmlPackage, oDocument, "WAREHOUSE SHIPPING ADVICE", sTransactionType, pt, false, bIncludeComponents);
                    break;
                // SOIP and SOITP judge mismatches from kit items in the whole request and pass the
                // merged lines, not xmlPackage, to ProcessPackage.
                case "SOIP":
                    validateDuplicateUCCandTracking(xmlRequest, bAllowDuplicateTrack);
                    MergedDic = MergeLineItems(xmlItems, false);
                    ProcessLines(order, MergedDic.Values.ToList(), oDocument, sTransactionType.ToUpper(), sDocEntry,
                                allowOverShip, false, DocNum, null, bBaseOnPT);
                    needUpdate = GetQtyMismatchKitItem(xmlRequest).Count > 0 ? true : false;
                    if (!needUpdate)
                        ProcessPackage(order, MergedDic.Values.ToList(), oDocument, "WAREHOUSE SHIPPING ADVICE", sTransactionType, pt, false, bIncludeComponents);
                    break;
                // SOTPI takes the overship value from the shipment's AllowOvership element,
                // defaulting to empty, instead of the allowOverShip argument; SOTPI and SOITP pass
                // true as the seventh ProcessPackage argument where the others pass false.
                case "SOTPI":
                    validateDuplicateUCCandTracking(xmlRequest, bAllowDuplicateTrack);
                    MergedDic = MergeLineItems(xmlItems, false);
                    ProcessLines(order, MergedDic.Values.ToList(),
                                oDocument, sTransactionType.ToUpper(), sDocEntry,
                                GetElementValue(xmlShipment, "AllowOvership", ""), false, DocNum, null, bBaseOnPT);
                    needUpdate = GetQtyMismatchDicItem(MergedDic.Values.ToList()).Count > 0 ? true : false;
                    if (!needUpdate)
                        ProcessPackage(order, xmlPackage, oDocument, "WAREHOUSE SHIPPING ADVICE", sTransactionType, pt, true, bIncludeComponents);
                    break;
                case "SOITP":
                    validateDuplicateUCCandTracking(xmlRequest, bAllowDuplicateTrack);
                    MergedDic = MergeLineItems(xmlItems, false);
                    ProcessLines(order, MergedDic.Values.ToList(), oDocument, sTransactionType.ToUpper(), sDocEntry,
                                allowOverShip, false, DocNum, null, bBaseOnPT);
                    needUpdate = GetQtyMismatchKitItem(xmlRequest).Count > 0 ? true : false;
                    if (!needUpdate) 
                        ProcessPackage(order, MergedDic.Values.ToList(), oDocument, "WAREHOUSE SHIPPING ADVICE", sTransactionType, pt, true, bIncludeComponents);
                    break;
                default: break;
            }
            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        /// <summary>
        /// Does nothing when duplicate tracking is allowed; otherwise UCC values across the whole
        /// request must be unique among themselves, and tracking numbers are checked by
        /// hasDuplicatedTrackNum with false.
        /// </summary>
        private void validateDuplicateUCCandTracking(XmlNode xmlRequest, bool bAllowDuplicateTrack)
        {
            string sMethodName = "validateDuplicateUCCandTracking()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            if (!bAllowDuplicateTrack)
            {
                List<XmlNode> uccLists = xmlRequest.SelectNodes(string.Format("//{0}", "U_TRC_UCC")).Cast<XmlNode>().ToList();
                List<XmlNode> trackList = xmlRequest.SelectNodes(string.Format("//{0}", "U_TRC_TRACK")).Cast<XmlNode>().ToList();
    
                if (uccLists.Count > 0)
                {
                    if (hasDuplicatedItem(uccLists))
                        throw new Exception("UCC number should be unique.");
                }
                    
                if (trackList.Count > 0)
                {
                    if (hasDuplicatedTrackNum(trackList, false))
                        throw new Exception("Tracking number has exsited.");
                }
                    
            }
        }

        /// <summary>
        /// Groups nodes by their text and returns true when any text occurs more than once, e.g. A,
        /// B, A gives true; an empty list gives false.
        /// </summary>
        private bool hasDuplicatedItem(List<XmlNode> nodeList)
        {
            string sMethodName = "hasDuplicatedItem()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            if (nodeList.GroupBy(s => s.InnerText).Where(newGroup => newGroup.Count() > 1).ToList().Count > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Adds a partial-fulfilment warning when the partial query for the base document returns a
        /// row, using the sales order query when is945 is true and the purchase order query
        /// otherwise; a partial result only adds a warning and does not stop processing.
        /// </summary>
        private void CheckPartialShipment(string sBaseDocEntry, bool is945)
        {
            string sMethodName = "CheckPartialShipment()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            string sServerUrl = null;
            JObject oJObject = null;

            if (_useSLForSAPSQL)
            {
                string sStoredProcedure = is945 ? "TRCGetSOPartial" : "TRCGetPOPartial";

                JObject jParam = new JObject();
                jParam.Add(new JProperty("ParamList", "docEntry='" + EscapeQuotedParam(sBaseDocEntry) + "'"));
                var joResult = ExecuteSQLQuery(sStoredProcedure, jParam.ToString());
                var joPartial = GetSQLQueryJArrayByJO(joResult, "value");

                if (joPartial != null && joPartial.Count > 0)
                {
                    if (is945)
                        _WarningMessageList.Add("Partial Delivery/Shipment: There may be items and/or quantities from the Sales Order that are unfulfilled.");
                    else
                        _WarningMessageList.Add("Partial Goods Receipt PO: There may be items and/or quantities from the Purchase Order that are unfulfilled.");
                }
            }
            else if (!_useSemantic)
            {
                // On the XS path only the first row is inspected, and the warning needs that row
                // to carry a Partial property, whose value is traced.
                sServerUrl = _sXSURL + (is945 ? "GetSOPartialParm" : "GetPOPartialParm") + string.Format("(docEntry='{0}')/Results?$format=json", EscapeQuotedParam(sBaseDocEntry));

                var joResult = GetJArrayByXS(sServerUrl);

                if (joResult.Count > 0)
                {
                    oJObject = (JObject)joResult.First();
                }

                if (oJObject != null && oJObject["Partial"] != null)
                {
                    LogTrace("Partial:" + oJObject["Partial"].ToString());
                    if (is945)
                        _WarningMessageList.Add("Partial Delivery/Shipment: There may be items and/or quantities from the Sales Order that are unfulfilled.");
                    else
                        _WarningMessageList.Add("Partial Goods Receipt PO: There may be items and/or quantities from the Purchase Order that are unfulfilled.");
                }
            }
            else
            {
                sServerUrl = string.Format(_sSemURL, _sSLServer,
                    (is945 ? "GetSOPartial" : "GetPOPartial"), string.Format("docEntry='{0}'", EscapeQuotedParam(sBaseDocEntry)));
                LogTrace("CheckPartialShipment:" + sServerUrl);

                var joPartial = GetJArrayBySL(sServerUrl, "value");

                if (joPartial != null && joPartial.Count > 0)
                {
                    if (is945)
                        _WarningMessageList.Add("Partial Delivery/Shipment: There may be items and/or quantities from the Sales Order that are unfulfilled.");
                    else
                        _WarningMessageList.Add("Partial Goods Receipt PO: There may be items and/or quantities from the Purchase Order that are unfulfilled.");
                }
            }
            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        #endregion
    }
}
