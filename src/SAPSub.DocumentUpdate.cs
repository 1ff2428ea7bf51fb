/*
 * Applies updates to existing purchase and sales orders from an incoming XML request, using
 * helpers that check the request and reshape its XML and JSON along the way. UpdatePurchaseOrder
 * and UpdateDocument follow the same path. Each reads the Header and Line nodes, resolves the
 * document entry, normalizes the ASN type and loads partner-level settings into _oConfigSettings.
 * Each then fetches the existing document, regroups the lines, builds a JObject through
 * ProcessHeader and then ProcessLines, and sends it. AddOverShipPA and AddSalesFather change the
 * request XML in place, adding attributes, child elements or whole Item nodes. The validators
 * throw on bad input, and both entry points log the error, record it in _ResponseStatusList and
 * rethrow it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using Newtonsoft.Json;
using System.Net.Configuration;
using System.Net.Security;
using System.Xml.Linq;
using System.Xml.XPath;
using Newtonsoft.Json.Linq;
using Obdalia.Int.Platform.BSPPlugin;

namespace Obdalia.Int.Platform.BSPSAPB1SL
{
    public partial class SAPSub
    {
        /// <summary>
        /// Throws on the first repeated entry in LotList, naming the lot and serial numbers joined
        /// by "/" and the ItemCode of the nearest Item ancestor. Grouping uses the XmlNode objects
        /// themselves, which compare by reference, so only a node placed in the list more than once
        /// counts as a repeat; two separate nodes with equal text do not.
        /// </summary>
        private void CheckDuplicatedLotBatchNo(List<XmlNode> LotList)
        {
            #region Log start

            String _sMethod = "CheckDuplicatedLotBatchNo()";
            LogMethodStarted(_sCLASS_NAME, _sMethod);

            #endregion Log start

            // FirstOrDefault gives null when nothing repeats, and the method then just logs its
            // end. Example: a list [A, B, A] groups to A(2) and B(1), so A is picked.
            var duplicatedLotInfo = LotList.GroupBy(x => x).Where(g => g.Count() > 1).Select(y => y.Key).FirstOrDefault();
            if (duplicatedLotInfo != null)
            {
                XmlNode itemInfo = duplicatedLotInfo.SelectSingleNode("ancestor::Item");
                // Both LotNumber and SerialNumber child elements must exist here; a lot "L1" with
                // serial "S9" prints as "L1/S9".
                throw new Exception(string.Format("Lot/Serial number {0} already exists for item {1}.", String.Join("/", new string[] { duplicatedLotInfo["LotNumber"].InnerText, duplicatedLotInfo["SerialNumber"].InnerText }), itemInfo["ItemCode"].InnerText));
            }

            #region Log end
            LogMethodEnded(_sCLASS_NAME, _sMethod);
            #endregion Log end
        }
        /// <summary>
        /// Builds the DocumentLines array of updateDoc from request items flagged with qtyMisMatch
        /// or IsLot, pairing each with an existing document line by ItemCode and BaseLine. Each
        /// matched line yields an object holding the ItemCode, the existing LineNum and BaseLine,
        /// and the request Quantity as text. Items with no matching line are left out.
        /// </summary>
        private void AdjustAutoComponent(JObject oDocument, List<XmlNode> tmItems, JObject updateDoc)
        {
            JArray existedLines = (JArray)oDocument["DocumentLines"];
            var qtymismatchItems = tmItems.Where(i => i.Attributes.GetNamedItem("qtyMisMatch") != null || i.Attributes.GetNamedItem("IsLot") != null).ToArray();

            JArray updatedLines = new JArray();
            foreach (var qtymismatchItem in qtymismatchItems)
            {
                string itemCode = qtymismatchItem["ItemCode"].InnerText;
                string quantity = qtymismatchItem["Quantity"].InnerText;
                // A request item with no BaseLine element is compared using the literal text
                // "null".
                string baseLine = qtymismatchItem["BaseLine"] != null ? qtymismatchItem["BaseLine"].InnerText : "null";
                // When several existing lines share the same ItemCode and BaseLine, the first one
                // wins.
                var existedLine = existedLines.Where(dl => dl["ItemCode"].ToString().Equals(itemCode) && dl["BaseLine"].ToString().Equals(baseLine)).FirstOrDefault();
                if (existedLine != null)
                {
                    JObject updateInfo = new JObject();
                    updateInfo.Add("ItemCode", itemCode);
                    updateInfo.Add("LineNum", existedLine["LineNum"]);
                    updateInfo.Add("BaseLine", existedLine["BaseLine"]);
                    updateInfo.Add("Quantity", quantity);
                    updatedLines.Add(updateInfo);
                }
            }

            // JObject.Add throws if updateDoc already has a DocumentLines property, so this runs
            // once per payload; an empty array is still added when nothing matched.
            updateDoc.Add("DocumentLines", updatedLines);
        }
        /// <summary>
        /// Runs only when duplicate tracking is not allowed. It gathers every U_TRC_TRACK_SOI
        /// element in the whole request document and throws if hasDuplicatedTrackNum reports a
        /// repeat.
        /// </summary>
        private void validateDuplicateTrackingSOI(XmlNode xmlRequest, Boolean bAllowDuplicateTrack)
        {
            if (!bAllowDuplicateTrack)
            {
                List<XmlNode> trackingList = xmlRequest.SelectNodes(string.Format("//{0}", "U_TRC_TRACK_SOI")).Cast<XmlNode>().ToList();
                if (trackingList != null && trackingList.Count > 0 && hasDuplicatedTrackNum(trackingList, true))
                {
                    throw new Exception("Tracking number has exsited.");
                }
            }
        }
        /// <summary>
        /// Copies the ASN suffix of ASNType into U_TRC_ASNT on the JSON document. None of the five
        /// suffixes ends with another, so at most one branch applies, and any other value adds
        /// nothing. JObject.Add throws if U_TRC_ASNT is already present.
        /// </summary>
        private void AddASNType(String ASNType, JObject oDocument)
        {
            if (ASNType.EndsWith("SOI"))
            {
                oDocument.Add("U_TRC_ASNT", "SOI");
            }
            else if (ASNType.EndsWith("SOPI"))
            {
                oDocument.Add("U_TRC_ASNT", "SOPI");
            }
            else if (ASNType.EndsWith("SOIP"))
            {
                oDocument.Add("U_TRC_ASNT", "SOIP");
            }
            else if (ASNType.EndsWith("SOTPI"))
            {
                oDocument.Add("U_TRC_ASNT", "SOTPI");
            }
            else if (ASNType.EndsWith("SOITP"))
            {
                oDocument.Add("U_TRC_ASNT", "SOITP");
            }
        }
        /// <summary>
        /// Folds each OverItem into the order items. The first Item without a kitPath attribute
        /// that has the same ItemCode gets the over quantity added to its own Quantity and to its
        /// first descendant Pack/Quantity, and the OverItem is marked haveMerged. With no match, a
        /// new Item with that code and quantity, a SkipPack attribute and the base entry from
        /// AddBaseEntry is appended under xmlOrders.
        /// </summary>
        private void AddOverShipPA(XmlNode xmlOrders, String sDocEntry)
        {
            // The "//" paths search the whole owner document, not just the subtree under
            // xmlOrders.
            XmlNodeList OverItems = xmlOrders.SelectNodes("//OverItem");
            if (OverItems.Count > 0)
            {
                foreach (XmlNode overI in OverItems)
                {
                    // The item list is read again for each OverItem, so an Item appended for an
                    // earlier OverItem is found by a later one with the same code. Example: two
                    // OverItems of X with 2 and 3 and no X order line end as one new X item of 5.
                    List<XmlNode> AllOrderItem = xmlOrders.SelectNodes("//Item[not(@kitPath)]").Cast<XmlNode>().ToList();
                    XmlNode overItem = null;
                    if (AllOrderItem.Count > 0)
                    {
                        overItem = AllOrderItem.Where(i => i["ItemCode"].InnerText.Equals(overI["ItemCode"].InnerText)).FirstOrDefault();
                    }

                    if (overItem != null)
                    {
                        var qty = double.Parse(overI["Quantity"].InnerText);
                        // Example: an order quantity of 10 plus an over quantity of 2 gives 12;
                        // parsing and printing both use the current culture.
                        overItem["Quantity"].InnerText = (double.Parse(overItem["Quantity"].InnerText) + qty).ToString();
                        XmlNode pack = overItem.SelectSingleNode("descendant::Pack/Quantity");
                        if (pack != null)
                        {
                            pack.InnerText = (double.Parse(pack.InnerText) + qty).ToString();
                        }

                        overI.Attributes.SetNamedItem(CreateXmlAttributeNode(overI, "haveMerged", "true"));
                    }
                    else
                    {
                        XmlNode item = xmlOrders.AppendChild(xmlOrders.OwnerDocument.CreateElement("Item"));
                        item.AppendChild(xmlOrders.OwnerDocument.CreateElement("ItemCode")).InnerText = overI["ItemCode"].InnerText;
                        item.AppendChild(xmlOrders.OwnerDocument.CreateElement("Quantity")).InnerText = overI["Quantity"].InnerText;
                        item.Attributes.SetNamedItem(CreateXmlAttributeNode(item, "SkipPack", "true"));
                        AddBaseEntry(item, sDocEntry);
                        xmlOrders.AppendChild(item);
                    }
                }
            }
        }
        /// <summary>
        /// Collects descendant Items that carry comMisMatch, then those that carry needUpdateLot,
        /// in that order; an Item with both attributes appears twice.
        /// </summary>
        private List<XmlNode> GetQtyMismatchKitItem(XmlNode xml)
        {
            List<XmlNode> retSameBatchDifItem = new List<XmlNode>();
            List<XmlNode> comMisMatchItem = xml.SelectNodes("descendant::Item[@comMisMatch]").Cast<XmlNode>().ToList();
            List<XmlNode> needUpdateLotItem = xml.SelectNodes("descendant::Item[@needUpdateLot]").Cast<XmlNode>().ToList();
            retSameBatchDifItem.AddRange(comMisMatchItem);
            retSameBatchDifItem.AddRange(needUpdateLotItem);
            return retSameBatchDifItem;
        }
        /// <summary>
        /// Same selection as GetQtyMismatchKitItem, but over a given list, keeping list order
        /// within each group; an item with both attributes is returned twice.
        /// </summary>
        private List<XmlNode> GetQtyMismatchDicItem(List<XmlNode> lineDic)
        {
            List<XmlNode> retSameBatchDifItem = new List<XmlNode>();
            List<XmlNode> comMisMatchItem = lineDic.Where(l => l.Attributes.GetNamedItem("comMisMatch") != null).ToList();
            List<XmlNode> needUpdateLotItem = lineDic.Where(l => l.Attributes.GetNamedItem("needUpdateLot") != null).ToList();
            retSameBatchDifItem.AddRange(comMisMatchItem);
            retSameBatchDifItem.AddRange(needUpdateLotItem);
            return retSameBatchDifItem;
        }
        /// <summary>
        /// Throws for the first Lot found under an Item with noLot='true'. For ASN requests it also
        /// throws for a Lot under an Item whose baseTreeType is S or A. Each message reads ItemCode
        /// from a child of the matched Lot node.
        /// </summary>
        private void CheckUnSupportKit(XmlNode xmlRequest, Boolean isASN)
        {
            #region Log start

            String _sMethod = "CheckUnSupportKit()";
            LogMethodStarted(_sCLASS_NAME, _sMethod);

            #endregion Log start

            //Check Lot Item
            XmlNode UnsupportKitLotItem = xmlRequest.SelectSingleNode("//Item[@noLot ='true']/Lot");
            if (UnsupportKitLotItem != null)
            {
                throw new Exception(string.Format("{0} cannot be overwritten by the Warehouse Shipping Advice due to limitations.", UnsupportKitLotItem.SelectSingleNode("ItemCode").InnerText));
            }

            //Check purchase item
            if (isASN)
            {
                XmlNode UnpurchaseItem = xmlRequest.SelectSingleNode("//Item[@baseTreeType='S' or @baseTreeType='A']/Lot");
                if (UnpurchaseItem != null)
                {
                    throw new Exception(string.Format("{0} cannot be export for it is not a purchase item.", UnpurchaseItem.SelectSingleNode("ItemCode").InnerText));
                }
            }

            #region Log end
            LogMethodEnded(_sCLASS_NAME, _sMethod);
            #endregion Log end

        }
        private void AddSalesFather(XmlNode xmlRequest, XElement pt, bool bAssignFatherToAllPack, string sTransactionType)
        {
            Dictionary<string, string[]> purFather = new Dictionary<string, string[]>();
            XmlNodeList xnList = xmlRequest.SelectNodes("descendant::Item[U_S_Father and U_S_Father_LineNo]");
            int counter = 0;
            foreach (XmlNode oItem in xnList)
            {
                string sPackChildItemCode = oItem["ItemCode"].InnerText;
                string sPackChildBaseLineNum = oItem["U_S_Father_LineNo"].InnerText;
                string sPackPurItemCode = oItem["U_S_Father"].InnerText;

                // Only the first ProductTreeLines element of the matching tree is read, so its
                // ItemCode and Quantity stand for the whole tree in the ratio check below.
                var pnXL = System.Linq.Enumerable.FirstOrDefault(pt.XPathSelectElement("//value/TreeCode[text() = '" + sPackPurItemCode + "']/ancestor::value").Elements("ProductTreeLines"));
                string sPLChildItemCode = pnXL.Element("ItemCode").Value;
                string sPLChildQuantity = pnXL.Element("Quantity").Value;

                // Items with an empty U_S_Father_LineNo get no copy marker and no entry, though
                // they have already gone through the tree lookup above.
                if (!string.IsNullOrEmpty(oItem["U_S_Father_LineNo"].InnerText))
                {
                    if (!purFather.ContainsKey(sPackChildBaseLineNum))
                    {
                        purFather.Add(sPackChildBaseLineNum, new string[] { oItem["U_S_Father"].InnerText, oItem["BaseLine"].InnerText, counter.ToString(), sPLChildItemCode, sPLChildQuantity });
                        XmlNode AttCopyFrom = oItem.OwnerDocument.CreateElement("AttCopyFrom");
                        AttCopyFrom.InnerText = counter.ToString(); //child pl
                        oItem.AppendChild(AttCopyFrom);
                        counter++;
                    }
                    else
                    {
                        // Index 2 of the stored array is the running index given to the first item
                        // on the same father line.
                        string sPurBaseLine = purFather[sPackChildBaseLineNum][2];
                        XmlNode AttCopyTo = oItem.OwnerDocument.CreateElement("AttCopyTo");
                        AttCopyTo.InnerText = sPurBaseLine; //child pl
                        oItem.AppendChild(AttCopyTo);
                    }
                }
            }

            if (purFather.Count > 0)
            {
                // For SOPI or SOTPI suffixes with bAssignFatherToAllPack set, a father Item is
                // inserted before each matching component item rather than once per father line.
                // The method then returns and skips the per-line pass below.
                if (bAssignFatherToAllPack == true && (sTransactionType.EndsWith("SOPI") || sTransactionType.EndsWith("SOTPI")))
                {
                    foreach (XmlNode oItem in xnList)
                    {
                        string sPackChildItemCode = oItem["ItemCode"].InnerText;
                        string sPackChildQty = oItem["Quantity"].InnerText;
                        string sPackPurItemCode = oItem["U_S_Father"].InnerText;
                        string sPackChildBaseLineNum = oItem["U_S_Father_LineNo"].InnerText;

                        // Only items whose code equals the stored first tree component get a
                        // father Item; other components on the same father line are passed over in
                        // this mode.
                        if (purFather.Keys.Contains(sPackChildBaseLineNum) && purFather[sPackChildBaseLineNum][3] == sPackChildItemCode)
                        {
                            string sPLChildQuantity = purFather[sPackChildBaseLineNum][4];
                            double dPackChildQty = Double.Parse(sPackChildQty);
                            double dPLChildQty = Double.Parse(sPLChildQuantity);

                            // The item quantity must be at least the tree quantity and a whole
                            // multiple of it. Example: a tree quantity of 2 with an item quantity
                            // of 6 gives a father quantity of 3, while 5 (remainder 1) or 1 (below
                            // 2) throws.
                            if (dPackChildQty < dPLChildQty || dPackChildQty % dPLChildQty != 0)
                            {
                                throw new Exception(string.Format("Quantity for component item '{0}' doesn't match the ratio in father item '{1}'. Item quantity - '{2}', component quantity - '{3}'.", sPackChildItemCode, sPackPurItemCode, dPackChildQty, dPLChildQty));
                            }

                            XmlNode that = oItem;
                            double dMulti = dPackChildQty / dPLChildQty;

                            XmlNode xnItem = oItem.OwnerDocument.CreateElement("Item");
                            XmlNode xnItemCode = oItem.OwnerDocument.CreateElement("ItemCode");
                            XmlNode xnBaseLine = oItem.OwnerDocument.CreateElement("BaseLine");
                            XmlNode xnQuantity = oItem.OwnerDocument.CreateElement("Quantity");
                            XmlNode xnWarehouseCode = oItem.OwnerDocument.CreateElement("WarehouseCode");
                            xnItemCode.InnerText = sPackPurItemCode;
                            xnBaseLine.InnerText = sPackChildBaseLineNum;
                            xnQuantity.InnerText = dMulti.ToString();
                            xnItem.AppendChild(xnItemCode);
                            xnItem.AppendChild(xnBaseLine);
                            xnItem.AppendChild(xnQuantity);
                            if (oItem["WarehouseCode"] != null && !string.IsNullOrEmpty(oItem["WarehouseCode"].InnerText))
                            {
                                xnWarehouseCode.InnerText = oItem["WarehouseCode"].InnerText;
                                xnItem.AppendChild(xnWarehouseCode);
                            }
                            // The new father Item is placed directly before the component item,
                            // under the same parent.
                            that.ParentNode.InsertBefore(xnItem, that);
                        }

                    }
                    return;
                }

                // Default pass: one father Item per father line, with BaseLine set to the father
                // line number. It is placed before the first Item whose BaseLine equals the
                // BaseLine stored for that line.
                foreach (string sChildBaseLine in purFather.Keys)
                {
                    string[] strFatherWithBaseline = purFather[sChildBaseLine];
                    string strPurItemCode = strFatherWithBaseline[0];
                    string strChildBaseLine = strFatherWithBaseline[1];
                    XmlNode FirstPack = xmlRequest.SelectSingleNode("descendant::Item/BaseLine[text() = '" + strChildBaseLine + "']/ancestor::Item");
                    XmlNode xnPurItem = FirstPack.OwnerDocument.CreateElement("Item");
                    XmlNode xnItemCode = FirstPack.OwnerDocument.CreateElement("ItemCode");
                    XmlNode xnBaseLine = FirstPack.OwnerDocument.CreateElement("BaseLine");
                    XmlNode xnQuantity = FirstPack.OwnerDocument.CreateElement("Quantity");
                    XmlNode xnWarehouseCode = FirstPack.OwnerDocument.CreateElement("WarehouseCode");
                    xnItemCode.InnerText = strPurItemCode;
                    xnBaseLine.InnerText = sChildBaseLine.ToString();
                    // U_S_Father_Quantity on that first item supplies the quantity when it has
                    // text.
                    if (FirstPack["U_S_Father_Quantity"] != null && !string.IsNullOrEmpty(FirstPack["U_S_Father_Quantity"].InnerText))
                    {
                        xnQuantity.InnerText = FirstPack["U_S_Father_Quantity"].InnerText;
                    }
                    else
                    {
                        xnQuantity.InnerText = "0"; //Do not update order quantity
                    }
                    xnPurItem.AppendChild(xnItemCode);
                    xnPurItem.AppendChild(xnBaseLine);
                    xnPurItem.AppendChild(xnQuantity);
                    if (FirstPack["WarehouseCode"] != null && !string.IsNullOrEmpty(FirstPack["WarehouseCode"].InnerText))
                    {
                        xnWarehouseCode.InnerText = FirstPack["WarehouseCode"].InnerText;
                        xnPurItem.AppendChild(xnWarehouseCode);
                    }
                    FirstPack.ParentNode.InsertBefore(xnPurItem, FirstPack);
                }
            }
        }

        /// <summary>
        /// Sends an acknowledgement update for an existing purchase order. It resolves DocEntry
        /// from the header DocNum and rejects unknown or closed orders. It normalizes U_TRC_ASNT
        /// and loads partner settings for "Purchase Order Acknowledgement". It marks kit items
        /// against the product tree and merges the request lines by line number. Finally it builds
        /// the JSON through ProcessHeader and ProcessLines and sends it with UpdatePO.
        /// </summary>
        private void UpdatePurchaseOrder(XmlNode xmlRequest)
        {
            #region Log start
            String _sMethod = "UpdatePurchaseOrder()";
            LogMethodStarted(_sCLASS_NAME, _sMethod);
            #endregion Log start

            try
            {
                JObject oDocument = null;
                XmlNode xnHeader = xmlRequest.SelectSingleNode(string.Format("descendant::{0}", "Header"));
                List<XmlNode> xnRequestLineList = xmlRequest.SelectNodes(string.Format("descendant::{0}", "Line")).Cast<XmlNode>().ToList();

                string sDocNum = GetElementValue(xnHeader, "DocNum", string.Empty);
                string sDocEntry = GetPOEntry(sDocNum);

                if (string.IsNullOrEmpty(sDocEntry))
                {
                    throw new Exception(string.Format("Cannot find Purchase Order number {0}.", sDocNum));
                }

                // Later steps read the header node, so the resolved entry is written back into its
                // DocEntry element when that element exists.
                XmlNode xnDocEntry = xnHeader.SelectSingleNode("DocEntry");
                if (xnDocEntry != null)
                {
                    xnDocEntry.InnerText = sDocEntry;
                }

                if (xnHeader["U_TRC_ASNT"] != null)
                {
                    string ASNformat = string.Empty;
                    string ASNType = xnHeader["U_TRC_ASNT"].InnerText;
                    if (!CheckAsnType(ASNType, ref ASNformat))
                    {
                        throw new Exception(string.Format("Invalid ASN Type: '{0}'", ASNType));
                    }

                    // Only the last space-separated word of the format from CheckAsnType is kept,
                    // and "NoASN" is stored as "No ASN".
                    xnHeader["U_TRC_ASNT"].InnerText = ASNformat.Split(' ').Last() == "NoASN" ? "No ASN" : ASNformat.Split(' ').Last();
                }

                //Set block settings according to partner level settings for Purchase Order Acknowledgement xaction
                GetPartnerLevelConfigSettings(xnHeader["CardCode"].InnerText, "Purchase Order Acknowledgement");
                Boolean bUsePartnerLevelSettings = _oConfigSettings.GetBoolValue("UsePartnerLevelSettings", false);

                bool bIncludeComponents = _oConfigSettings.GetBoolValue("IncludeComponents", false, bUsePartnerLevelSettings);

                JObject DOInfo = GetPO(sDocEntry);
                // Only a status equal to "bost_Close" is rejected; any other status goes ahead.
                if (DOInfo["DocumentStatus"].ToString().Equals("bost_Close"))
                {
                    throw new Exception(string.Format("Purchase order {0} is closed and cannot be updated.", sDocNum));
                }

                oDocument = new JObject();

                List<string> extLineNums = GetPOLineNums(DOInfo);
                XElement pt = GetProductTree();
                // Kit marking runs on the raw line list before merging, and both steps get the
                // same IncludeComponents and partner-level flags.
                MarkKitItem(xnRequestLineList, bIncludeComponents, string.Empty, bUsePartnerLevelSettings, pt);
                var lineDic = MergeLineItemsByLineNum(xnHeader, xnRequestLineList, bIncludeComponents, extLineNums, bUsePartnerLevelSettings, null, false, false);

                ProcessHeader(xnHeader, "PURCHASEORDERACKNOWLEDGEMENT", oDocument, null, "", false);

                ProcessLines(xnHeader, lineDic.Values.ToList(), oDocument, "PURCHASEORDERACKNOWLEDGEMENT", "", "", false, "", null, false, null, null);

                UpdatePO(oDocument, sDocEntry);

                // Warnings and the OK status for this DocNum are written together under
                // ResponseWriteLoc, so they don't interleave with other writers that take the same
                // lock.
                lock (ResponseWriteLoc)
                {
                    WriteDocWarningMessage(_WarningMessageList, "Purchase Order Acknowledgement", sDocNum, sDocNum);
                    _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Info, "Status OK", TransactionMode.Export, "Purchase Order Acknowledgement", sDocNum, sDocNum, Index));
                }

            }
            catch (Exception ex)
            {
                // The error is logged and recorded as an Error status, using the inner exception's
                // message when there is one, and then rethrown to the caller.
                LogException(ex);

                if (ex.InnerException != null)
                {
                    _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Error, ex.InnerException.Message, TransactionMode.Export, Index));
                }
                else
                {
                    _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Error, ex.Message, TransactionMode.Export, Index));
                }

                throw ex;
            }

            #region Log end

            LogMethodEnded(_sCLASS_NAME, _sMethod);

            #endregion Log end
        }
        /// <summary>
        /// Applies a purchase order change to the sales order found by the header's U_TRC_PONm and
        /// CardCode. Partner settings for "Purchase Order Change" supply the blockAdd,
        /// Process860ItemsOnly and CancelItem values that steer line handling. A CancelOrder header
        /// of "true" in any letter case cancels the whole order and returns. Otherwise it checks
        /// the ASN type, ship-to code, order status and item codes, regroups the lines by line key,
        /// builds and sends the update, and in "Close Line Item" mode closes the chosen lines in a
        /// second call.
        /// </summary>
        private void UpdateDocument(XmlNode xmlRequest)
        {
            #region Log start
            String _sMethod = "UpdateDocument()";
            LogMethodStarted(_sCLASS_NAME, _sMethod);
            #endregion Log start

            try
            {
                XmlNode xnHeader = xmlRequest.SelectSingleNode(string.Format("descendant::{0}", "Header"));
                List<XmlNode> xnRequestLineList = xmlRequest.SelectNodes(string.Format("descendant::{0}", "Line")).Cast<XmlNode>().ToList();

                string ASNType = xnHeader["U_TRC_ASNT"]?.InnerText;
                string ShipToCode = xnHeader["ShipToCode"]?.InnerText;
                string sCardCode = xnHeader["CardCode"]?.InnerText;

                GetPartnerLevelConfigSettings(sCardCode, "Purchase Order Change");
                Boolean bUsePartnerLevelSettings = _oConfigSettings.GetBoolValue("UsePartnerLevelSettings", false);
                Boolean bBlockAdd = _oConfigSettings.GetBoolValue("blockAdd", false, bUsePartnerLevelSettings);
                Boolean bProcess860ItemsOnly = _oConfigSettings.GetBoolValue("Process860ItemsOnly", false, bUsePartnerLevelSettings);
                string sCancelLineItem = _oConfigSettings.GetValue("CancelItem", string.Empty, bUsePartnerLevelSettings);
                // bCancelLineItem is true for any non-empty CancelItem setting, while the
                // line-closing path below needs exactly "Close Line Item".
                bool bCancelLineItem = !string.IsNullOrEmpty(sCancelLineItem);

                JObject oDocument = new JObject();
                JArray lineNeedClose = new JArray();
                string eleDocNum = GetElementValue(xnHeader, "DocNum", string.Empty);

                //Get document by PO Num, because there may be new added lines under the current PO
                string sRefPONum = xnHeader["U_TRC_PONm"]?.InnerText;
                if (string.IsNullOrEmpty(sRefPONum))
                {
                    throw new Exception("PO Number is needed to find matching Sales Order.");
                }

                // The sales order entry is looked up from the PO number and card code rather than
                // from the request DocNum.
                string sDocEntry = GetOrderNumByCriteria(xnHeader,sRefPONum,sCardCode);

                //Find current docentry
                XmlNode xnDocEntry = xnHeader.SelectSingleNode("DocEntry");
                if (xnDocEntry != null)
                {
                    xnDocEntry.InnerText = sDocEntry;
                }

                string strCancelOrder = GetElementValue(xnHeader, "CancelOrder", string.Empty).ToUpper();
                // (true).ToString() is "True", so after ToUpper the header matches "true" in any
                // letter case; "True" and "TRUE" both cancel.
                if (strCancelOrder == (true).ToString().ToUpper())
                {
                    // Cancellation returns before the ASN, ship-to and line checks, and
                    // CancelOrder writes its own status.
                    CancelOrder(eleDocNum, sDocEntry, sRefPONum);
                    return;
                }

                if (!string.IsNullOrEmpty(ASNType))
                {
                    string ASNformat = string.Empty;
                    if (!CheckAsnType(ASNType, ref ASNformat))
                    {
                        throw new Exception(string.Format("Invalid ASN Type: '{0}'", ASNType));
                    }

                    xnHeader["U_TRC_ASNT"].InnerText = (ASNformat.Split(' ').Last() == "NoASN") ? "No ASN" : ASNformat.Split(' ').Last();
                }

                if (!string.IsNullOrEmpty(ShipToCode))
                {
                    ValidateShipToCode(sCardCode, ShipToCode);
                }

                JObject ExistedDocument = GetDocument(sDocEntry, "Orders");
                JArray extLines = GetExistedLines(ExistedDocument);
                // eleDocNum changes from the request DocNum to the DocNum of the order found,
                // which then labels the item checks and status messages.
                eleDocNum = ExistedDocument["DocNum"].ToString();

                // Unlike the acknowledgement path, only "bost_Open" is allowed here.
                if (!ExistedDocument["DocumentStatus"].ToString().Equals("bost_Open"))
                {
                    throw new Exception(string.Format("PO Change Request # '{0}' could not be exported successfully due to the status of the Sales Order is not Open.", sRefPONum));
                }

                if (xnRequestLineList.Any())
                {
                    CheckAllItemsCode(xnRequestLineList, "Purchase Order Change", eleDocNum, bUsePartnerLevelSettings, sCardCode, null);
                }

                // The third argument is true when no CancelItem setting is configured.
                Validate860Line(xnRequestLineList, extLines, string.IsNullOrEmpty(sCancelLineItem));

                if (sCancelLineItem == "Close Line Item")
                {
                    // The lines to close are worked out from the existing lines before the update
                    // is sent.
                    lineNeedClose = GetLineNeedClose(extLines, xnRequestLineList, bProcess860ItemsOnly);
                }

                Dictionary<string, XmlNode> lineDic = Group860LineNodeByLineKey(xnHeader, xnRequestLineList, bUsePartnerLevelSettings, extLines, bCancelLineItem, bBlockAdd);

                ProcessHeader(xnHeader, "Purchase Order Change", oDocument, null, "", false);

                ProcessLines(xnHeader, lineDic.Values.ToList(), oDocument, "Purchase Order Change", "", "", false, "", extLines, false, null, null);

                // The last argument is false only in close-line mode; the closing itself comes
                // afterwards as a separate UpdateLineClosingOrder call.
                UpdateOrder(oDocument, sDocEntry, "Orders", sCancelLineItem != "Close Line Item");
                if (sCancelLineItem == "Close Line Item")
                {
                    UpdateLineClosingOrder(sDocEntry, lineNeedClose);
                }

                lock (ResponseWriteLoc)
                {
                    WriteDocWarningMessage(_WarningMessageList, "Purchase Order Change", eleDocNum, eleDocNum);
                    _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Info, "Status OK", TransactionMode.Export, "Purchase Order Change", eleDocNum, eleDocNum, Index));
                }
            }
            catch (Exception ex)
            {
                LogException(ex);

                if (ex.InnerException != null)
                {
                    _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Error, ex.InnerException.Message, TransactionMode.Export, Index));
                }
                else
                {
                    _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Error, ex.Message, TransactionMode.Export, Index));
                }

                throw ex;
            }

            #region Log end

            LogMethodEnded(_sCLASS_NAME, _sMethod);

            #endregion Log end
        }
        /// <summary>
        /// Cancels the sales order by POSTing an empty JSON body to the b1s/v1
        /// Orders(DocEntry)/Cancel path on _sSLServer, after reading the order again and refusing
        /// any order that is not "bost_Open". The sDocNum passed in is replaced by the order's own
        /// DocNum, which names the order in the success warning and status.
        /// </summary>
        private void CancelOrder(string sDocNum, string sDocEntry, string sPONum)
        {
            String _sMethod = "CancelOrder";
            LogMethodStarted(_sCLASS_NAME, _sMethod);

            JObject ExistedDocument = GetDocument(sDocEntry, "Orders");
            sDocNum = ExistedDocument["DocNum"].ToString();

            if (!ExistedDocument["DocumentStatus"].ToString().Equals("bost_Open"))
            {
                throw new Exception(string.Format("PO Change Request # '{0}' could not be exported successfully due to the status of the Sales Order is not Open.", sPONum));
            }

            JObject oDocument = new JObject();
            // Example: an entry of 42 gives a path ending in /b1s/v1/Orders(42)/Cancel.
            string sCancelReqLink = string.Format("https://" + _sSLServer + "/b1s/v1/Orders({0})/Cancel", sDocEntry);
            SendDocumentRequest(sCancelReqLink, oDocument, "POST", false);

            // The success note goes into _WarningMessageList so WriteDocWarningMessage reports it
            // with any other warnings for this order.
            _WarningMessageList.Add(string.Format("The sales order {0} has been successfully cancelled.", sDocNum));
            lock (ResponseWriteLoc)
            {
                WriteDocWarningMessage(_WarningMessageList, "Purchase Order Change", sDocNum, sDocNum);
                _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Info, "Status OK", TransactionMode.Export, "Purchase Order Change", sDocNum, sDocNum, Index));
            }

            #region Log end

            LogMethodEnded(_sCLASS_NAME, _sMethod);

            #endregion Log end
        }
    }
}
