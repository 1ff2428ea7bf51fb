/*
 * Turns parsed XML lines, header fields and package nodes into JSON objects and attaches them to a
 * document object that is being built. ProcessLines chooses a branch from the document-type
 * string. Each branch copies every child element of a line into a JObject field of the same name,
 * runs that type's item, price, over-ship or expense helpers, and then appends the finished lines
 * to the origin document's DocumentLines or StockTransferLines array.
 * ProcessHeaderBlanketAgreement fills a blanket agreement header and uses today's date for any
 * date that is missing. ProcessPackage builds a numbered DocumentPackages array, either from
 * carton packs or from lot/tare structures, and hands item detail to helper methods. All three
 * methods read settings from _oConfigSettings and log their start and end, and the advance-ship
 * branch adds to _WarningMessageList.
 */
using System;
using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Linq;
using System.Data;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


using Obdalia.Int.Platform.BSPPlugin;


using static Obdalia.Int.Platform.BSPSAPB1SL.SAPConst;

namespace Obdalia.Int.Platform.BSPSAPB1SL
{
    public partial class SAPSub
    {
        /// <summary>
        /// Mutates jOriginDoc in place and returns nothing. The optional parameters are each read
        /// by only some branches. jArrOriginLine is dereferenced without a null check in the
        /// "Purchase Order Change" branch, so it must be supplied there. A document type that
        /// matches no branch leaves jLines empty, and the code after the chain still runs: it adds
        /// an empty DocumentLines array if the document has none, or appends nothing to an existing
        /// one.
        /// </summary>
        private void ProcessLines(XmlNode xmlHeaderNode, List<XmlNode> lstLineNode, JObject jOriginDoc,
                        String sDocumentType, String sBaseEntry = "",
                        string sOverShipOption = "",
                        bool bOriginDocTypeIsService = false,
                        string sDocNumForOverShipCheck = "",
                        JArray jArrOriginLine = null,
                        bool b945BaseOnPickTicket = false,
                        XElement x810BaseDocLinesEle = null,
                        List<XmlNode> specialLines = null)
        {
            const string METHOD_NAME = "ProcessLines()";
            LogMethodStarted(_sCLASS_NAME, METHOD_NAME);

            // Read once here and passed on, so every config lookup and item check below follows
            // the same partner-level choice.
            bool bUsePartnerLevelSettings = _oConfigSettings.GetBoolValue("UsePartnerLevelSettings", false);

            JArray jLines = new JArray();

            if ((sDocumentType == "QUOTATION") || (sDocumentType == "SALESORDER") || (sDocumentType == "DRAFTSALESORDER"))
            {
                // An absent PO number becomes an empty string instead of an error.
                String sPONum = GetElementValue(xmlHeaderNode, "U_TRC_PONm", String.Empty);
                // The header must contain a CardCode element, because the indexer returns null
                // when it is missing and InnerText then throws.
                CheckAllItemsCode(lstLineNode, "Purchase Order", sPONum, bUsePartnerLevelSettings, xmlHeaderNode["CardCode"].InnerText, specialLines);
                // Runs before the copy loop, so it sees the line nodes before they are turned into
                // JSON.
                ProcessUnitPrice(xmlHeaderNode, lstLineNode, sDocumentType, bUsePartnerLevelSettings);

                foreach (XmlNode xmlLineNode in lstLineNode)
                {
                    JObject jOperatingLine = new JObject();
                    foreach (XmlNode xmlFieldNode in xmlLineNode.ChildNodes)
                    {
                        // Every child element becomes a field named after the element, and its
                        // value is carried as the element's text, so numbers stay strings at this
                        // point.
                        SetJObjectValue(jOperatingLine, xmlFieldNode.Name, (JValue)xmlFieldNode.InnerText);
                    }
                    ProcessAdditionalExpenses(xmlLineNode, jOperatingLine, false);

                    jLines.Add(jOperatingLine);
                }
            }
            else if (sDocumentType == "Purchase Order")
            {
                foreach (XmlNode xmlLineNode in lstLineNode)
                {
                    JObject jOperatingLine = new JObject();
                    foreach (XmlNode xmlFieldNode in xmlLineNode.ChildNodes)
                    {
                        SetJObjectValue(jOperatingLine, xmlFieldNode.Name, (JValue)xmlFieldNode.InnerText);
                    }
                    ProcessAdditionalExpenses(xmlLineNode, jOperatingLine, false);

                    jLines.Add(jOperatingLine);
                }

            }
            else if (sDocumentType == "PURCHASEORDERACKNOWLEDGEMENT")
            {
                Int32 iLineNumber = 0;
                foreach (XmlNode xmlLineNode in lstLineNode)
                {
                    JObject jOperatingLine = new JObject();
                    // LineNum must be present and numeric. Convert.ToInt32 throws on the empty
                    // default, even for lines whose number is not used afterwards.
                    iLineNumber = Convert.ToInt32(GetElementValue(xmlLineNode, "LineNum", String.Empty));
                    // The OriginLineMatched attribute is required, because GetNamedItem returns
                    // null when it is absent. The LineNum is emitted only for matched lines, so
                    // unmatched lines go out without a line number.
                    if (Convert.ToBoolean(xmlLineNode.Attributes.GetNamedItem("OriginLineMatched").Value))
                    {
                        SetJObjectValue(jOperatingLine, "LineNum", iLineNumber);
                    }
                    foreach (XmlNode xmlFieldNode in xmlLineNode.ChildNodes)
                    {
                        SetJObjectValue(jOperatingLine, xmlFieldNode.Name, (JValue)xmlFieldNode.InnerText);
                    }
                    ProcessAdditionalExpenses(xmlLineNode, jOperatingLine, false);

                    jLines.Add(jOperatingLine);
                }
            }
            else if (sDocumentType == "Purchase Order Change")
            {
                // The CancelItem value decides the strategy for this branch: empty, "Close Line
                // Item", or any other non-empty value. Only the first two also emit removals for
                // origin lines that were not matched.
                String cancelItem = _oConfigSettings.GetValue("CancelItem", string.Empty, bUsePartnerLevelSettings);
                bool blockAdd = _oConfigSettings.GetBoolValue("blockAdd", false, bUsePartnerLevelSettings);

                bool bEnableCancelLineItem = !String.IsNullOrEmpty(cancelItem);
                
                // Distinct item codes on the origin document. For example, origin lines with codes
                // A, B, A give [A, B].
                var lstItemCode = jArrOriginLine.Select(jLine => jLine["ItemCode"].ToString()).Distinct().ToList();
                // Item codes that occur on more than one origin line; with the example above this
                // is [A]. For these codes ItemCode cannot identify a line, so U_TRC_LNum is used
                // as the key instead.
                var lstItemCodeDuplicate = lstItemCode.Where(sItemCode => jArrOriginLine.Where(jLine => jLine["ItemCode"].ToString() == sItemCode).Count() > 1).Distinct().ToList();

                int iLineNum = 0;
                var lstOriLineMatch = new List<int>();
                Dictionary<string, string> dicLineKey = new Dictionary<string, string>();
                var jArrLinesToAdd = new JArray();
                var jArrLinesToUpdate = new JArray();
                var jArrLinesToDelete = new JArray();

                if (cancelItem == "Close Line Item")
                {
                    // Line Number & Key Mapping
                    jArrOriginLine.Where(jLine => lstLineNode.Where(xmlLineNode =>
                        (!lstItemCodeDuplicate.Contains(xmlLineNode["ItemCode"].InnerText) && xmlLineNode["ItemCode"].InnerText == jLine["ItemCode"].ToString()) ||
                        (lstItemCodeDuplicate.Contains(xmlLineNode["ItemCode"].InnerText) && xmlLineNode["U_TRC_LNum"].InnerText == jLine["U_TRC_LNum"].ToString())
                    ).Count() == 1).ToList().ForEach(jLine =>
                    {
                        if (!lstItemCodeDuplicate.Contains(jLine["ItemCode"].ToString()))
                        {
                            dicLineKey.Add(jLine["ItemCode"].ToString(), jLine["LineNum"].ToString());
                        }
                        else
                        {
                            dicLineKey.Add(jLine["U_TRC_LNum"].ToString(), jLine["LineNum"].ToString());
                        }
                    });
                }


                foreach (XmlNode xmlLineNode in lstLineNode)
                {
                    JObject jOperatingLine = new JObject();
                    bool bLineToCancel = false;
                    // Boolean.Parse accepts "True" or "False" in any case. It throws on any other
                    // text, and a missing attribute throws before Parse is reached.
                    bool bOriginLineMatched = Boolean.Parse(xmlLineNode.Attributes.GetNamedItem("OriginLineMatched").Value);

                    if (bOriginLineMatched)
                    {
                        // A matched line takes its target LineNum from its SOLine element, not
                        // from the key map.
                        iLineNum = int.Parse(GetElementValue(xmlLineNode, "SOLine", String.Empty));
                    }
                    else if (cancelItem == "Close Line Item")
                    {
                        // The key is chosen the same way as when the map was built, so lookups
                        // agree with the keys that were added.
                        bool bIsDuplicateLine = lstItemCodeDuplicate.Contains(xmlLineNode["ItemCode"].InnerText);
                        if (dicLineKey.ContainsKey(bIsDuplicateLine ? xmlLineNode["U_TRC_LNum"].InnerText : xmlLineNode["ItemCode"].InnerText))
                        { // Close existing item
                            iLineNum = int.Parse(dicLineKey[GetElementValue(xmlLineNode, bIsDuplicateLine ? "U_TRC_LNum" : "ItemCode", String.Empty)]);
                        } else
                        {
                            // No unique origin line exists for this key, so the line is not given
                            // a LineNum and is handled as a new line.
                            bLineToCancel = true;
                        }
                    }

                    bool bItemCodeFoundInOriginLine = false;
                    if (bEnableCancelLineItem)
                    {
                        // The attribute is read only when a CancelItem strategy is configured;
                        // otherwise the flag stays false.
                        bItemCodeFoundInOriginLine = Boolean.Parse(xmlLineNode.Attributes.GetNamedItem("ItemCodeFoundInOriginLine").Value);
                    }

                    // Every origin LineNum claimed here goes into lstOriLineMatch, which keeps
                    // that origin line out of the removal pass below.
                    if (bOriginLineMatched || (cancelItem == "Close Line Item" && !bLineToCancel))
                    {
                        lstOriLineMatch.Add(iLineNum);
                        SetJObjectValue(jOperatingLine, "LineNum", iLineNum);
                    }
                    else if (blockAdd && !bItemCodeFoundInOriginLine)
                    {
                        // With blockAdd set, a line that would be new and whose item code is not
                        // on the origin document is dropped completely and emitted in no list.
                        continue;
                    }

                    xmlLineNode.ChildNodes.Cast<XmlNode>().ToList().ForEach(xmlFieldNode =>
                    {
                        SetJObjectValue(jOperatingLine, xmlFieldNode.Name, (JValue)xmlFieldNode.InnerText);
                    });

                    // A new line without a discount is sent an explicit "0". Matched lines are
                    // left alone so the existing discount stays in place.
                    if (jOperatingLine["DiscountPercent"] == null && !bOriginLineMatched)
                    {
                        SetJObjectValue(jOperatingLine, "DiscountPercent", (JValue)"0");
                    }

                    ProcessAdditionalExpenses(xmlLineNode, jOperatingLine, false);

                    // A line goes to the update list when it matched an origin line or its item
                    // code exists on the origin document. Every other line, including close-mode
                    // lines that got a mapped LineNum, is treated as an addition.
                    if (bOriginLineMatched || bItemCodeFoundInOriginLine)
                    {
                        jArrLinesToUpdate.Add(jOperatingLine);
                    }
                    else
                    {
                        jArrLinesToAdd.Add(jOperatingLine);
                    }
                }

                // JArray.Merge with default settings concatenates, so the updates come first in
                // the output.
                jLines.Merge(jArrLinesToUpdate);

                // Origin lines never claimed are emitted with only LineNum and ItemCode. For
                // example, origin LineNums 0, 1, 2 with 0 and 2 claimed give one entry for LineNum
                // 1. Other non-empty CancelItem values skip this step.
                if (!bEnableCancelLineItem || cancelItem == "Close Line Item")
                {
                    // Original Lines that haven't been matched
                    foreach (JObject joriLine in jArrOriginLine)
                    {
                        JObject jOperatingLine = new JObject();
                        if (!lstOriLineMatch.Contains(int.Parse(joriLine["LineNum"].ToString())))
                        {
                            SetJObjectValue(jOperatingLine, "LineNum", Convert.ToInt32(joriLine["LineNum"].ToString()));
                            SetJObjectValue(jOperatingLine, "ItemCode", joriLine["ItemCode"].ToString());

                            jArrLinesToDelete.Add(jOperatingLine);
                        }
                    }
                }

                // The final order is updates, then these reduced origin-line entries, then
                // additions.
                jLines.Merge(jArrLinesToDelete);
                jLines.Merge(jArrLinesToAdd);
            }
            else if (sDocumentType.StartsWith("WAREHOUSE SHIPPING ADVICE"))
            {
                CheckAllItemsCode(lstLineNode, "Warehouse Shipping Advice",
                    GetElementValue(xmlHeaderNode, "ShipmentID", String.Empty), bUsePartnerLevelSettings);
                // Runs over all lines before any are built, so an over-ship result can stop
                // processing before output is produced.
                CheckOverShip(lstLineNode, sOverShipOption, sBaseEntry, true, true, sDocNumForOverShipCheck);
                foreach (XmlNode xmlLineNode in lstLineNode)
                {
                    XmlNode xmlTreeTypeNode = xmlLineNode.Attributes.GetNamedItem("treeType");
                    XmlNode xmlskipPLNode = xmlLineNode.Attributes.GetNamedItem("skipPL");
                    // A missing BaseLine element and an empty one both read as an empty string.
                    String sBaseLine = xmlLineNode.SelectSingleNode("BaseLine") == null ? string.Empty : xmlLineNode.SelectSingleNode("BaseLine").InnerText;
                    String sItemCode = xmlLineNode.SelectSingleNode("ItemCode") == null ? string.Empty : xmlLineNode.SelectSingleNode("ItemCode").InnerText;

                    // Checked before the treeType and skipPL filters, so lines that are skipped
                    // afterwards still need a BaseLine.
                    if (b945BaseOnPickTicket && string.IsNullOrEmpty(sBaseLine))
                    {
                        throw new Exception("BaseLine Field is required for item '" + sItemCode + "'.");
                    }

                    // Lines with treeType "I" and lines with skipPL exactly "true"
                    // (case-sensitive) produce no JSON.
                    if (xmlTreeTypeNode != null && xmlTreeTypeNode.Value.Equals("I"))
                    {
                        continue;
                    }
                    if (xmlskipPLNode != null && xmlskipPLNode.Value.Equals("true"))
                    {
                        continue;
                    }
                    bool bQuantityFound = false;
                    JObject jOperatingLine = new JObject();
                    foreach (XmlNode xmlFieldNode in xmlLineNode.ChildNodes)
                    {
                        if (xmlFieldNode.Name.Equals("Quantity"))
                        {
                            bQuantityFound = true;
                        }
                        // Whitespace nodes are left out, so formatting whitespace in the XML does
                        // not become a field.
                        if (!xmlFieldNode.Name.Equals("#whitespace"))
                        {
                            SetJObjectValue(jOperatingLine, xmlFieldNode.Name, (JValue)xmlFieldNode.InnerText);
                        }
                    }
                    // Quantity is always present in the output, defaulting to "0" when the element
                    // is absent.
                    if (!bQuantityFound)
                    {
                        jOperatingLine.Add("Quantity", "0");
                    }
                    // Only a non-empty BaseLine links the line to the base document, using the
                    // sales order object type.
                    if (xmlLineNode.SelectSingleNode("BaseLine") != null && !string.IsNullOrEmpty(xmlLineNode.SelectSingleNode("BaseLine").InnerXml))
                    {
                        SetJObjectValue(jOperatingLine, "BaseEntry", sBaseEntry);
                        SetJObjectValue(jOperatingLine, "BaseType", OBJECT_TYPE_SALESORDER.ToString());
                        LogTrace("Set BaseEnty:" + sBaseEntry + ",BaseType:" + OBJECT_TYPE_SALESORDER.ToString());
                    }
                    ProcessAdditionalExpenses(xmlLineNode, jOperatingLine, false);
                    jLines.Add(jOperatingLine);
                }
            }
            else if (sDocumentType.StartsWith("ADVANCE SHIP NOTICE"))
            {
                CheckAllItemsCode(lstLineNode, "Warehouse Shipping Advice", GetElementValue(xmlHeaderNode, "ShipmentID", String.Empty), bUsePartnerLevelSettings);
                // Unlike the other lookups, this one passes true in the position where other calls
                // pass bUsePartnerLevelSettings.
                bool bErroronOverShipmentsIR = _oConfigSettings.GetBoolValue("ErroronOverShipmentsIR", false, true);
                // The returned flag is kept and only reported as a warning after all lines are
                // built.
                bool bPercentOverQty = CheckOverShip(lstLineNode, sOverShipOption, sBaseEntry, false, bErroronOverShipmentsIR, sDocNumForOverShipCheck);
                foreach (XmlNode xmlLineNode in lstLineNode)
                {
                    XmlNode xmlTreeTypeNode = xmlLineNode.Attributes.GetNamedItem("treeType");
                    XmlNode xmlskipPLNode = xmlLineNode.Attributes.GetNamedItem("skipPL");
                    XmlNode xmlBaseLineNode = xmlLineNode["BaseLine"];
                    // The && binds tighter than ||, so a line is skipped when treeType is "I", or
                    // when it is "N" and has no BaseLine element. For example, "N" with a BaseLine
                    // element is kept.
                    if (xmlTreeTypeNode != null && (
                        xmlTreeTypeNode.Value.Equals("I") ||
                        xmlTreeTypeNode.Value.Equals("N") &&
                        xmlBaseLineNode == null)
                       )
                    {
                        continue;
                    }
                    if (xmlskipPLNode != null && xmlskipPLNode.Value.Equals("true"))
                    {
                        continue;
                    }
                    bool bQuantityFound = false;
                    JObject jOperatingLine = new JObject();
                    foreach (XmlNode xmlFieldNode in xmlLineNode.ChildNodes)
                    {
                        if (xmlFieldNode.Name.Equals("Quantity"))
                        {
                            bQuantityFound = true;
                        }
                        if (!xmlFieldNode.Name.Equals("#whitespace"))
                        {
                            SetJObjectValue(jOperatingLine, xmlFieldNode.Name, (JValue)xmlFieldNode.InnerText);
                        }
                    }
                    if (!bQuantityFound)
                    {
                        jOperatingLine.Add("Quantity", "0");
                    }
                    // Same linking rule as the shipping-advice branch, but with the purchase order
                    // object type. This branch does not call ProcessAdditionalExpenses.
                    if (xmlLineNode.SelectSingleNode("BaseLine") != null && !string.IsNullOrEmpty(xmlLineNode.SelectSingleNode("BaseLine").InnerXml))
                    {
                        SetJObjectValue(jOperatingLine, "BaseEntry", sBaseEntry);
                        SetJObjectValue(jOperatingLine, "BaseType", OBJECT_TYPE_PURCHASEORDER.ToString());
                        LogTrace("Set BaseEnty:" + sBaseEntry + ",BaseType:" + OBJECT_TYPE_PURCHASEORDER.ToString());
                    }
                    jLines.Add(jOperatingLine);
                }

                if (bPercentOverQty)
                {
                    // Added once per call, after the lines are built, and it names the document
                    // number used for the over-ship check.
                    _WarningMessageList.Add(String.Format("Warning: Goods Receipt PO {0} has received more quantity than what was ordered.", sDocNumForOverShipCheck));
                }
            }//Invoice
            else if ((sDocumentType == "Invoice") || (sDocumentType == "AR Invoice"))
            {
                // Unit prices are skipped when the origin document is a service document. The 810
                // base-document lines are passed only on this path.
                if (!bOriginDocTypeIsService)
                {
                    ProcessUnitPrice(xmlHeaderNode, lstLineNode, sDocumentType, bUsePartnerLevelSettings, x810BaseDocLinesEle);
                }
                foreach (XmlNode xmlLineNode in lstLineNode)
                {
                    JObject jOperatingLine = new JObject();
                    foreach (XmlNode xmlFieldNode in xmlLineNode.ChildNodes)
                    {
                        // BaseRef is never copied to the output line.
                        if (xmlFieldNode.Name != "BaseRef")
                        {
                            SetJObjectValue(jOperatingLine, xmlFieldNode.Name, (JValue)xmlFieldNode.InnerText);
                        }
                    }

                    // The base link is added only when the line has no BaseType element of its
                    // own, a base entry was supplied, and BaseLine is non-empty. "Invoice" links
                    // to a purchase order and "AR Invoice" to a sales order.
                    if ((xmlLineNode["BaseType"] == null) && (sBaseEntry != "")
                        && xmlLineNode.SelectSingleNode("BaseLine") != null
                        && !string.IsNullOrEmpty(xmlLineNode.SelectSingleNode("BaseLine").InnerXml))
                    {
                        SetJObjectValue(jOperatingLine, "BaseEntry", sBaseEntry);
                        SetJObjectValue(jOperatingLine, "BaseType", sDocumentType == "Invoice" ? OBJECT_TYPE_PURCHASEORDER : OBJECT_TYPE_SALESORDER);
                    }

                    // Only AR invoices get additional expenses.
                    if (sDocumentType == "AR Invoice")
                    {
                        ProcessAdditionalExpenses(xmlLineNode, jOperatingLine, false);
                    }
                    jLines.Add(jOperatingLine);
                }

            }
            //Transfer Order (Inbound)
            else if (sDocumentType == "Warehouse Stock Transfer Receipt Advice")
            {
                foreach (XmlNode xmlLineNode in lstLineNode)
                {
                    JObject jOperatingLine = new JObject();
                    JArray jBatchNumbers = new JArray();
                    JArray jSerialNumbers = new JArray();
                    JArray jBinAllocations = new JArray();
                    foreach (XmlNode xmlFieldNode in xmlLineNode.ChildNodes)
                    {
                        // Lot and BinAllocation children become entries in nested arrays. Every
                        // other child becomes a plain field.
                        if (xmlFieldNode.Name != "Lot" &&
                            xmlFieldNode.Name != "BinAllocation")
                        {
                            SetJObjectValue(jOperatingLine, xmlFieldNode.Name, (JValue)xmlFieldNode.InnerText);
                        }
                        else if (xmlFieldNode.Name == "Lot")
                        {
                            // A Lot with a non-empty BatchNumber is treated as a batch. Any other
                            // Lot, including one without a BatchNumber element, is treated as a
                            // serial number.
                            bool bIsBatchNumber = xmlFieldNode.SelectSingleNode("BatchNumber") != null && !string.IsNullOrEmpty(xmlFieldNode.SelectSingleNode("BatchNumber").InnerText);
                            JObject jStockTransferLinesInner = new JObject();
                            foreach (XmlNode xmlfieldNodeInner in xmlFieldNode.ChildNodes)
                            {
                                SetJObjectValue(jStockTransferLinesInner, xmlfieldNodeInner.Name, (JValue)xmlfieldNodeInner.InnerText);
                            }
                            if (bIsBatchNumber)
                            {
                                jBatchNumbers.Add(jStockTransferLinesInner);
                            }
                            else
                            {
                                jSerialNumbers.Add(jStockTransferLinesInner);
                            }
                        }
                        else if (xmlFieldNode.Name == "BinAllocation")
                        {
                            JObject jBinAllocation = new JObject();
                            foreach (XmlNode xmlFieldNodeInner in xmlFieldNode.ChildNodes)
                            {
                                SetJObjectValue(jBinAllocation, xmlFieldNodeInner.Name, (JValue)xmlFieldNodeInner.InnerText);
                            }
                            jBinAllocations.Add(jBinAllocation);
                        }
                    }
                    // Each nested array is attached only when it has entries, so no empty
                    // collections are sent.
                    if (jBatchNumbers.Count > 0)
                    {
                        SetJObjectValue(jOperatingLine, "BatchNumbers", jBatchNumbers);
                    }

                    if (jSerialNumbers.Count > 0)
                    {
                        SetJObjectValue(jOperatingLine, "SerialNumbers", jSerialNumbers);
                    }

                    if (jBinAllocations.Count > 0)
                    {
                        SetJObjectValue(jOperatingLine, "StockTransferLinesBinAllocations", jBinAllocations);
                    }
                    jLines.Add(jOperatingLine);
                }

            }

            // Stock transfers store their lines under StockTransferLines and every other type
            // under DocumentLines.
            if (sDocumentType == "Warehouse Stock Transfer Receipt Advice")
            {
                // When the array already exists, the new lines are appended one by one so the
                // existing lines are kept. When it does not exist, jLines itself becomes the
                // array.
                if (jOriginDoc["StockTransferLines"] != null)
                {
                    foreach (JObject jOperatingLine in jLines)
                    {
                        (jOriginDoc["StockTransferLines"] as JArray).Add(jOperatingLine);
                    }
                }
                else
                {
                    jOriginDoc.Add("StockTransferLines", jLines);
                }
            }
            else
            {
                if (jOriginDoc["DocumentLines"] != null)
                {
                    foreach (JObject jOperatingLine in jLines)
                    {
                        (jOriginDoc["DocumentLines"] as JArray).Add(jOperatingLine);
                    }
                }
                else
                {
                    jOriginDoc.Add("DocumentLines", jLines);
                }
            }

            LogMethodEnded(_sCLASS_NAME, METHOD_NAME);
        }

        /// <summary>
        /// Fills oBlanketAgreement in place. The header must contain CardCode, otherwise InnerText
        /// throws.
        /// </summary>
        private void ProcessHeaderBlanketAgreement(XmlNode xmlHeader, JObject oBlanketAgreement)
        {
            const string METHOD_NAME = "ProcessHeaderBlanketAgreement()";
            LogMethodStarted(_sCLASS_NAME, METHOD_NAME);

            SetJObjectValue(oBlanketAgreement, "BPCode", xmlHeader["CardCode"].InnerText);
            // A missing StartDate, SigningDate or EndDate defaults to the local current date as
            // yyyy-MM-dd. A header with no dates therefore gets the same start and end date.
            if (xmlHeader["StartDate"]==null)
            {
                SetJObjectValue(oBlanketAgreement, "StartDate", DateTime.Now.ToString("yyyy-MM-dd"));
            }else{
                SetDateforBlanketAgreement(xmlHeader["StartDate"], oBlanketAgreement, "StartDate");
            }
            if (xmlHeader["SigningDate"] == null)
            {
                SetJObjectValue(oBlanketAgreement, "SigningDate", DateTime.Now.ToString("yyyy-MM-dd"));
            }
            else{
                SetDateforBlanketAgreement(xmlHeader["SigningDate"], oBlanketAgreement, "SigningDate");
            }
            if (xmlHeader["EndDate"]==null)
            {
                SetJObjectValue(oBlanketAgreement, "EndDate", DateTime.Now.ToString("yyyy-MM-dd"));
            }
            else{
                SetDateforBlanketAgreement(xmlHeader["EndDate"], oBlanketAgreement, "EndDate");
            }

            List<string> BAHLineFieldList = GetBAHLineFieldList();
            // DocType is ignored, the three flag fields are converted by SetSAPBoolean, and any
            // field in the list or prefixed with U_TRC is copied as text. All other children are
            // dropped.
            foreach (XmlNode xmlChildNode in xmlHeader.ChildNodes)
            {
                if (xmlChildNode.Name.Equals("DocType"))
                {
                    //do nothing
                }
                else if (xmlChildNode.Name.Equals("HandWritten") || xmlChildNode.Name.Equals("IgnorePricesInAgreement") || xmlChildNode.Name.Equals("Renewal"))
                {
                    SetSAPBoolean(xmlChildNode, oBlanketAgreement, xmlChildNode.Name);
                }
                else if (BAHLineFieldList.Contains(xmlChildNode.Name) || xmlChildNode.Name.StartsWith("U_TRC"))
                {
                    SetJObjectValue(oBlanketAgreement, xmlChildNode.Name, xmlChildNode.InnerText);
                }
            }
            // Set after the loop, so this status replaces any Status value copied from the header.
            SetJObjectValue(oBlanketAgreement, "Status", "asApproved");

            LogMethodEnded(_sCLASS_NAME, METHOD_NAME);
        }

        /// <summary>
        /// Writes a DocumentPackages array into oDocument. JObject.Add throws if the document
        /// already has that property, so this method can run only once per document.
        /// </summary>
        private void ProcessPackage(XmlNode xmlHeader, List<XmlNode> packList, JObject oDocument,
                                String sDocumentType, String TransactionType, XElement pt, bool hasPallet = false, bool bIncludeComponents = true)
        {
            const string METHOD_NAME = "ProcessPackage()";
            LogMethodStarted(_sCLASS_NAME, METHOD_NAME);
            // With no packs the method returns early and adds no DocumentPackages property at all.
            if (packList.Count == 0)
            {
                return;
            }

            JArray jPackages = new JArray();
            // Package numbers start at 1 and increase across every package emitted in the call,
            // including packs from different lots.
            int iPackNumber = 1;//Increace by 1
            var packageFieldArr = GetPackFieldArr();

            // Transaction types ending in SOPI or SOTPI treat each pack node as one package. All
            // other types expand each node into its Pack children.
            if (TransactionType.EndsWith("SOPI") || TransactionType.EndsWith("SOTPI"))
            {
                foreach (XmlNode pack810 in packList)
                {
                    JObject jPack = new JObject();
                    Dictionary<string, double> dicOverItem = new Dictionary<string, double>();
                    SetJObjectValue(jPack, "Number", iPackNumber);
                    JArray jDocumentPackageItem = new JArray();
                    double packLineTotal = 0;
                    String sPackCartonCT = null;
                    foreach (XmlNode packField810 in pack810.ChildNodes)
                    {
                        // Only known package fields and U_TRC fields are copied to the package.
                        // Item children are never copied here, because the detail call handles
                        // them.
                        if (!packageFieldArr.Contains(packField810.Name) && !packField810.Name.StartsWith("U_TRC"))
                        {
                            continue;
                        }
                        if (!packField810.Name.Equals("Item"))
                        {
                            SetJObjectValue(jPack, packField810.Name, (JValue)packField810.InnerText);

                            if (packField810.Name.Equals("U_TRC_CARTONCT"))
                            {
                                sPackCartonCT = packField810.InnerText;
                            }
                        }
                    }

                    // Fills jDocumentPackageItem, adds the item quantities into packLineTotal by
                    // reference, and can record over items in dicOverItem.
                    ProcessPackDetailSOPI(pack810, ref packLineTotal, jDocumentPackageItem, iPackNumber.ToString(), bIncludeComponents, pt, dicOverItem);

                    if (hasPallet)
                    {
                        AddPalletID(pack810, jPack);
                    }
                    // A supplied carton count must be an integer equal to the item total before
                    // over items are added. For example, "12" against a total of 12 passes, while
                    // "12" against 10 or "abc" throws.
                    if (!string.IsNullOrEmpty(sPackCartonCT))
                    {
                        int iCartonCt = -1;

                        if (!int.TryParse(sPackCartonCT, out iCartonCt) || iCartonCt != packLineTotal)
                        {
                            throw new Exception("Invalid package.");
                        }
                    }

                    // OverItem descendants without a haveMerged attribute are summed per ItemCode
                    // on top of anything the detail call already recorded.
                    XmlNodeList overItemNodeList = pack810.SelectNodes("descendant::OverItem[not(@haveMerged)]"); ;
                    foreach (XmlNode overItem in overItemNodeList)
                    {
                        if (dicOverItem.Keys.Contains(overItem["ItemCode"].InnerText))
                        {
                            dicOverItem[overItem["ItemCode"].InnerText] += double.Parse(overItem["Quantity"].InnerText);
                        }
                        else
                        {
                            dicOverItem[overItem["ItemCode"].InnerText] = double.Parse(overItem["Quantity"].InnerText);
                        }
                    }

                    // Each over-item quantity is added to an existing package item with the same
                    // ItemCode or appended as a new item, and the pack total grows in both cases.
                    // For example, item A with 5 plus an over quantity of 2 becomes 7 and the
                    // total rises by 2.
                    foreach (string sOverItemCode in dicOverItem.Keys)
                    {
                        bool bMerged = false;
                        foreach (JObject op in jDocumentPackageItem)
                        {
                            if (op["ItemCode"].ToString().Equals(sOverItemCode))
                            {
                                op["Quantity"] = (int)op["Quantity"] + dicOverItem[sOverItemCode];
                                packLineTotal += (int)dicOverItem[sOverItemCode];
                                bMerged = true;
                                break;
                            }
                        }

                        if (!bMerged)
                        {
                            JObject jOver = new JObject();
                            SetJObjectValue(jOver, "ItemCode", sOverItemCode);
                            SetJObjectValue(jOver, "Quantity", dicOverItem[sOverItemCode]);
                            packLineTotal += (int)dicOverItem[sOverItemCode];
                            jDocumentPackageItem.Add(jOver);
                        }
                    }


                    jPack.Add("DocumentPackageItems", jDocumentPackageItem);
                    // Overwrites the carton count with the final total including over items, after
                    // the check above has used the earlier total.
                    SetJObjectValue(jPack, "U_TRC_CARTONCT", packLineTotal.ToString());
                    jPackages.Add(jPack);
                    iPackNumber++;
                }
                oDocument.Add("DocumentPackages", jPackages);
            }
            else
            {

                foreach (XmlNode pack856 in packList)
                {
                    // A lot carrying any noLot, ignoreLot or SkipPack attribute, whatever its
                    // value, produces no packages.
                    if (pack856.Attributes.GetNamedItem("noLot") != null)
                    {
                        continue;
                    }
                    if (pack856.Attributes.GetNamedItem("ignoreLot") != null)
                    {
                        continue;
                    }
                    if (pack856.Attributes.GetNamedItem("SkipPack") != null)
                    {
                        continue;
                    }
                    List<XmlNode> lstPack856 = null;
                    if (TransactionType.EndsWith("SOIP"))
                    {
                        // Deep clones are queried, so the selected Pack nodes are detached copies
                        // of the lot's children.
                        lstPack856 = pack856.Clone().SelectNodes("Pack").Cast<XmlNode>().ToList();
                    }
                    else
                    {
                        lstPack856 = pack856.Clone().SelectNodes("Tare/Pack").Cast<XmlNode>().ToList();
                    }
                    // numberOfLot counts the packs still to be given a share, and dPackQty holds
                    // the lot quantity that remains.
                    int numberOfLot = lstPack856.Count;
                    double dPackQty = double.Parse(pack856["Quantity"].InnerText);
                    double preQuantity = 0;
                    foreach (XmlNode pack in lstPack856)
                    {
                        JObject jPack = new JObject();
                        SetJObjectValue(jPack, "Number", iPackNumber);

                        JArray jDocumentPackageItem = new JArray();
                        Dictionary<string, double> dicOverItem = new Dictionary<string, double>();

                        foreach (XmlNode packField in pack)
                        {
                            // Quantity is let through in addition to the package fields, so it can
                            // be validated and mapped below.
                            if (!packageFieldArr.Contains(packField.Name) && !packField.Name.StartsWith("U_TRC") && !packField.Name.Equals("Quantity"))
                            {
                                continue;
                            }
                            if (!packField.Name.Equals("Quantity"))
                            {
                                SetJObjectValue(jPack, packField.Name, packField.InnerText);
                            }
                            else
                            {
                                List<XmlNode> qtyNodeList;
                                // SOITP reads quantities under Tare/Pack and every other type
                                // reads them under Pack.
                                if (TransactionType.EndsWith("SOITP"))
                                {
                                    qtyNodeList = pack856.Clone().SelectNodes("Tare/Pack/Quantity").Cast<XmlNode>().ToList();
                                }
                                else {
                                    qtyNodeList = pack856.Clone().SelectNodes("Pack/Quantity").Cast<XmlNode>().ToList();
                                }

                                // Get total Quantity of entire Pack
                                double dQtyTotal = qtyNodeList.Select(qtyNode => double.Parse(string.IsNullOrEmpty(qtyNode.InnerText) ? "0" : qtyNode.InnerText)).Sum();
                                // Empty quantities count as 0. For example, a lot quantity of 10
                                // with packs of 4 and 6 passes, while packs of 4 and 5 total 9 and
                                // throw.
                                if (dQtyTotal == 0 || dQtyTotal < dPackQty)
                                {
                                    throw new Exception("Invalid package.");
                                }

                                // The pack's own quantity is used both as Quantity and as the
                                // carton count.
                                SetJObjectValue(jPack, "Quantity", packField.InnerText);
                                SetJObjectValue(jPack, "U_TRC_CARTONCT", packField.InnerText);
                            }
                        }
                        if (pack.Clone().SelectSingleNode("Quantity") == null)
                        {
                            // The post-decrement passes the current count of remaining packs and
                            // then lowers it for the next pack. The returned share is subtracted
                            // from the remaining lot quantity and stored as the carton count.
                            preQuantity = CalculateQuantityInPack(dPackQty, numberOfLot--, preQuantity);

                            dPackQty = dPackQty - preQuantity;
                            SetJObjectValue(jPack, "U_TRC_CARTONCT", preQuantity);
                        }

                        // The pack's own Quantity is passed down, or the carton count worked out above
                        // when the Pack has no Quantity child.
                        ProcessPackDetailSOIP(pack856, jDocumentPackageItem, iPackNumber.ToString(), pt, bIncludeComponents, dicOverItem, pack["Quantity"]?.InnerText ?? preQuantity.ToString());

                        if (hasPallet)
                        {
                            AddPalletID(pack, jPack);
                        }

                        jPack.Add("DocumentPackageItems", jDocumentPackageItem);

                        jPackages.Add(jPack);
                        iPackNumber++;
                    }
                }
                // Stored once after every lot has been processed, and it may be empty when all
                // lots were skipped.
                oDocument.Add("DocumentPackages", jPackages);
            }

            LogMethodEnded(_sCLASS_NAME, METHOD_NAME);
        }
    }
}
