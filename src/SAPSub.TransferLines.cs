/*
 * Validates the XML lines of an incoming inventory transfer against its inventory transfer request
 * and rewrites them before posting. CheckInventoryTransferLines totals what was already
 * transferred per request line through GetExistingITLines and merges duplicate incoming lines. It
 * then stamps each line with the request's DocEntry and base type, checks or replaces its lot
 * data, and rebuilds its bin allocations through ProcessITBinAllocations, which uses SortLots to
 * index lots. An over-received line throws; a short or untouched request line adds a
 * partial-receipt warning to _WarningMessageList.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Obdalia.Int.Platform.BSPPlugin;
using System.Security.Cryptography;

namespace Obdalia.Int.Platform.BSPSAPB1SL
{
    public partial class SAPSub
    {
        #region SAP InventoryTransferRequest

        /// <summary>
        /// Works on the lines returned by MergeDuplicateLines and changes them in place through
        /// their owner document. itr is the request, whose StockTransferLines carry LineNum and
        /// Quantity; pt is the pick list, used for bins and lots when bBaseOnPT is set. On an
        /// over-received line it throws, and lines handled before that point keep their changes.
        /// </summary>
        private void CheckInventoryTransferLines(XElement itr, List<XmlNode> xLines, bool bOverrideLotSerial, bool bBaseOnPT, XElement pt, bool bFromBin, bool bToBin)
        {
            string sMethodName = "CheckInventoryTransferLines()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            string sIRNum = itr.Element("DocNum").Value;
            string sBaseEntry = itr.Element("DocEntry").Value;
            bool bDiffNotFullQuantity = false;
            // These four children are stripped from every processed incoming line, so their
            // incoming values never reach the rebuilt line.
            List<string> xNodeNames = new List<string>() { "LineStatus", "InventoryQuantity", "RemainingOpenQuantity", "RemainingOpenInventoryQuantity" };
            // Collects the BaseLine of every processed incoming line, including skipped ones, so
            // the final pass can find request lines that received nothing.
            var lineIn944 = new List<string>();

            List<XElement> xITLines = itr.Elements("StockTransferLines").ToList();
            // Closed pick list lines are dropped here, so later lookups by OrderRowID (the request line) only
            // ever see lines that are not closed. When pt is null, this list stays null.
            List<XElement> xPickListLines = pt?.Elements("PickListsLines")?.Where(x => x.Element("PickStatus")?.Value != "ps_Closed").ToList();
            Dictionary<string, List<XElement>> dicPTLots = new Dictionary<string, List<XElement>>();
            Dictionary<string, List<XElement>> dicPTSerials = new Dictionary<string, List<XElement>>();
            Dictionary<string, List<XElement>> dicPTBins = new Dictionary<string, List<XElement>>();
            // Running total of quantity already transferred per request line, keyed by the
            // BaseLine text of existing transfer lines.
            Dictionary<string, decimal> dicBaseLine_TotalQuantity = new Dictionary<string, decimal>();

            XElement xExistingLines = GetExistingITLines(sBaseEntry);
            // Distinct LineNum values of the existing transfer lines, handed to GetLots with the
            // request lines.
            List<string> lExistedBaseLines = xExistingLines.Elements().Select(x => x.Element("LineNum").Value).Distinct().ToList();

            // Merging runs before the bin code and lot collection below, so those steps and the
            // quantity checks see one line per merge group.
            xLines = MergeDuplicateLines(itr, xLines, bBaseOnPT, bFromBin, bToBin);
            if (bOverrideLotSerial)
            {
                // A fresh dictionary on each call keeps lot overrides from an earlier request out
                // of this one.
                _dicITRLotsUpdate = new Dictionary<string, JArray>();
            }

            // dicPTLots ends up keyed by request line number; the per-line loop looks it up with
            // each incoming BaseLine.
            GetLots(xITLines, lExistedBaseLines, bOverrideLotSerial, ref dicPTLots);

            if (bBaseOnPT)
            {
                GetBins(sBaseEntry, pt, ref dicPTBins);
            }

            List<string> lBinCodes = new List<string>();
            List<string> lSers = new List<string>();
            List<string> lBats = new List<string>();
            // Only the first BinAllocation/BinCode of each line is collected, because
            // SelectSingleNode returns the first match.
            xLines.ForEach(xLine =>
            {
                if (xLine.SelectSingleNode("BinAllocation/BinCode") != null)
                    lBinCodes.Add(xLine.SelectSingleNode("BinAllocation/BinCode").InnerText);

                var xLots = xLine.SelectNodes("Lot").Cast<XmlNode>().ToList();
                if (xLots != null)
                {
                    foreach (XmlNode xLot in xLots)
                    {
                        if (xLot.SelectSingleNode("BatchNumber") != null)
                        {
                            //Add all the available batches in Lot.
                            lBats.Add(xLot.SelectSingleNode("BatchNumber").InnerText.ToString());
                        }
                        if (xLot.SelectSingleNode("InternalSerialNumber") != null)
                        {
                            //Add all the available serials in Lot.
                            lSers.Add(xLot.SelectSingleNode("InternalSerialNumber").InnerText.ToString());
                        }
                    }
                }
            });                            
            // Stays null when no line has a bin code. Otherwise it maps each BinCode to the value
            // that ProcessITBinAllocations writes as BinAbsEntry.
            Dictionary<string, string> dicBinLocations = lBinCodes.Count > 0 ? GetBinLocations(lBinCodes): null;            

            #region Get all the quantities already received for the Base Doc Entry Lines given
            // Existing lines without a BaseLine are ignored. An unparsable Quantity counts as
            // zero. Example: two existing lines on BaseLine 0 with quantities 3 and 2 give a total
            // of 5 for "0".
            foreach (XElement xElement in xExistingLines.Elements())
            {
                if (xElement.Element("BaseLine") != null)
                {
                    decimal nQuantity;
                    if (!decimal.TryParse(xElement.Element("Quantity").Value, out nQuantity))
                    {
                        nQuantity = decimal.Zero;
                    }
                    var sBaseLine = xElement.Element("BaseLine").Value;
                    if (dicBaseLine_TotalQuantity.Keys.Contains(sBaseLine))
                    {
                        dicBaseLine_TotalQuantity[sBaseLine] += nQuantity;
                    }
                    else
                    {
                        dicBaseLine_TotalQuantity.Add(sBaseLine, nQuantity);
                    }
                }
            }
            #endregion

            #region Check Inventory Transfer Line Quantities
            foreach (XmlNode xLine in xLines)
            {
                XmlNode xBaseLine = xLine.SelectSingleNode("BaseLine");
                XmlNode xItemCode = xLine.SelectSingleNode("ItemCode");
                XmlNode xQuantity = xLine.SelectSingleNode("Quantity");
                XmlNode xBaseType = xLine.SelectSingleNode("BaseType");
                XmlNode xBaseEntry = xLine.SelectSingleNode("BaseEntry");

                // Every incoming line must carry a BaseLine. The text is used as-is to match
                // request LineNum values, so "1" and "01" do not match.
                string sBaseLine = xBaseLine.InnerText;
                lineIn944.Add(sBaseLine);

                //GetValue of the quantity of stock transfer line from JSon
                var stockTransferLines_JList = itr.Elements("StockTransferLines");
                // This is the request line the incoming line draws from. If no request line has
                // this LineNum, the Quantity read further down throws a NullReferenceException.
                var targStockTransferLine = stockTransferLines_JList.Where(jt => jt.Element("LineNum").Value == sBaseLine).Select(jt => jt).FirstOrDefault();

                // When pt is null, xPickListLines is null, so this is null too and the skip check
                // below does not apply.
                XElement xPTBaseLine = xPickListLines?.Where(x => x.Element("OrderRowID").Value == sBaseLine).FirstOrDefault();
                #region Check Received Quantities                

                ///Line received quantity will not be checked if "From Pick List" is Checked in Integration Setting and Pick List Line is Closed.
               
                bool is_base_line_line_num_match = xPTBaseLine != null && xPTBaseLine.Element("PickStatus") != null && xPTBaseLine.Element("PickStatus").Value == "ps_Closed";
                // A skipped line keeps its entry in lineIn944 but is not stamped, lot-checked,
                // rebuilt or quantity-checked.
                if (bBaseOnPT && is_base_line_line_num_match)
                {
                    //Base On PickList is enabled and the PickList Lines is closed so we should skip the step to check received qty.
                    continue;
                }

                decimal nInventoryQuantity;
                if (!decimal.TryParse(xQuantity.InnerText, out nInventoryQuantity))
                {
                    nInventoryQuantity = decimal.Zero;
                }
                // Quantity already transferred for this request line; zero when no earlier
                // transfer referenced it.
                decimal nTotalQuantity = (dicBaseLine_TotalQuantity.Keys.Contains(sBaseLine) == true ? dicBaseLine_TotalQuantity[sBaseLine] : decimal.Zero);

                decimal nBaseQuantity;
                if (!decimal.TryParse(targStockTransferLine.Element("Quantity").Value, out nBaseQuantity))
                {
                    nBaseQuantity = decimal.Zero;
                }
                              
                #endregion

                XmlNodeList xBinAllocations = xLine.SelectNodes("BinAllocation");                                                

                #region Set some XmlNode values
                // Copying ChildNodes into a list first lets nodes be removed without disturbing
                // the live node list being enumerated.
                foreach (XmlNode xChildNode in xLine.ChildNodes.Cast<XmlNode>().ToList())
                {
                    if (xNodeNames.Contains(xChildNode.Name))
                    {
                        xLine.RemoveChild(xChildNode);
                    }
                }

                // BaseEntry is always set to the request's DocEntry, whether or not the incoming
                // line already carried one.
                if (xBaseEntry == null)
                {
                    XmlNode xNewEntry = xLine.OwnerDocument.CreateNode(XmlNodeType.Element, "BaseEntry", null);
                    xNewEntry.InnerText = sBaseEntry;
                    xLine.AppendChild(xNewEntry);
                }
                else
                {
                    xBaseEntry.InnerText = sBaseEntry;
                }


                if (xBaseType == null)
                {
                    XmlNode xNewType = xLine.OwnerDocument.CreateNode(XmlNodeType.Element, "BaseType", null);
                    xNewType.InnerText = "InventoryTransferRequest";
                    xLine.AppendChild(xNewType);
                }
                else
                {
                    xBaseType.InnerText = "InventoryTransferRequest";
                }

                // Lots are checked against the request lots with CheckITLots unless overriding is
                // on without a pick list. In that case ProcessUpdatedLots replaces them, and the
                // first request lot with a non-empty BatchNumber marks the line as batch-managed
                // rather than serial.
                if (!bOverrideLotSerial || bBaseOnPT)
                {
                    if (dicPTLots.Keys.Contains(sBaseLine))
                    {
                        CheckITLots(xLine.SelectNodes("Lot").Cast<XmlNode>().ToList(), dicPTLots[sBaseLine], sIRNum);
                    }                       
                }
                else
                {
                    if (dicPTLots.Keys.Contains(sBaseLine))
                    {
                        XElement xPTLot = dicPTLots[sBaseLine].FirstOrDefault();
                        bool bIsBatch = (xPTLot.Element("BatchNumber") == null ? false : !string.IsNullOrEmpty(xPTLot.Element("BatchNumber").Value));

                        //Update Batches or Serials
                        ProcessUpdatedLots(xLine, bIsBatch, dicPTLots);
                    }
                }

                // Runs after the lot handling because ProcessITBinAllocations reads the line's
                // current Lot children to index allocations against them.
                ProcessITBinAllocations(xLine, xBinAllocations.Cast<XmlNode>().ToList(), dicPTBins, dicBinLocations, bFromBin, bToBin);

                #endregion
                               

                // Example: request quantity 10 with 6 already transferred. Incoming 5 gives 11 >
                // 10 and throws. Incoming 3 gives 9 < 10 and marks a partial receipt. Incoming 4
                // matches exactly and does neither.
                if (nInventoryQuantity + nTotalQuantity > nBaseQuantity)
                {
                    throw new Exception(string.Format("Error: Unable to create Inventory Transfer. Quantity for Item {0}|BaseLine {1} is over received.", xItemCode.InnerText, sBaseLine));
                }
                if (nInventoryQuantity + nTotalQuantity < nBaseQuantity)
                {
                    bDiffNotFullQuantity = true;
                }
            }
            #endregion

            #region Check if "partially received" anyway
            // Runs only when every incoming line filled its request line exactly. A request line
            // with no incoming line then counts as short if it has no earlier transfer total or a
            // total below its own Quantity.
            if (!bDiffNotFullQuantity)
            {
                List<XElement> xNotItemsReceived = xITLines.Where(x => !lineIn944.Contains(x.Element("LineNum").Value)).ToList();
                List<string> lPLBaseLine = xNotItemsReceived.Select(x => x.Element("LineNum").Value).ToList();
                foreach (XElement xItem in xNotItemsReceived)
                {
                    decimal nReceivedQuantity;
                    // Despite its name, nReceivedQuantity holds the request line's ordered
                    // Quantity, which the earlier transfer total is compared against.
                    if (!decimal.TryParse(xItem.Element("Quantity").Value, out nReceivedQuantity))
                    {
                        nReceivedQuantity = decimal.Zero;
                    }
                    string sBaseLine = xItem.Element("LineNum").Value;

                    if (!dicBaseLine_TotalQuantity.Keys.Contains(sBaseLine) || (dicBaseLine_TotalQuantity.Keys.Contains(sBaseLine) && dicBaseLine_TotalQuantity[sBaseLine] < nReceivedQuantity))
                    {
                        //Some Items are not received yet.
                        bDiffNotFullQuantity = true;
                        // One short request line is enough to issue the warning, so the scan stops
                        // there.
                        break;
                    }                    
                }
            }
            #endregion

            if (bDiffNotFullQuantity)
            {
                // A partial receipt only adds a warning; the transfer lines are still returned to
                // the caller unchanged by this step.
                _WarningMessageList.Add(string.Format("Warning: Inventory Transfer Request '{0}' is partially received.", sIRNum));
            }
            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        #region Private functions
        /// <summary>
        /// Sorts Plugin Transaction Objects
        /// By BatchNumber or SerialNumber
        /// </summary>
        /// <param name="xLots"></param>
        /// <param name="isBatch"></param>
        /// <returns></returns>
        private string[] SortLots(List<XmlNode> xLots, bool isBatch)
        {
            string sMethodName = "SortLots()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            // No ordering is applied: lot numbers come back in document order, so an array index
            // equals the Lot's position on the line. A Lot missing the requested child throws.
            var sortedArray = xLots.Select(e => e.SelectSingleNode(isBatch ? "BatchNumber" : "InternalSerialNumber").InnerText).ToArray();

            LogMethodEnded(_sCLASS_NAME, sMethodName);
            return sortedArray;
        }

        /// <summary>
        /// Appends rebuilt BinAllocation nodes to xLine and then removes the incoming ones in
        /// xLineBins. From-bin allocations come from the pick list bins for the line's BaseLine.
        /// To-bin allocations are translated from the incoming allocations.
        /// </summary>
        private void ProcessITBinAllocations(XmlNode xLine
                                            , List<XmlNode> xLineBins
                                            , Dictionary<string, List<XElement>> dicPTBins
                                            , Dictionary<string, string> dicBinLocations
                                            , bool bFromBin
                                            , bool bToBin
                                            )
        {
            string sMethodName = "ProcessITBinAllocations()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            List<XmlNode> xLots = xLine.SelectNodes("Lot").Cast<XmlNode>().ToList();
            bool bHasLots = (xLots != null && xLots.Count > 0);

            // The first Lot alone decides batch versus serial: a non-empty BatchNumber means
            // batch.
            bool bIsBatch = (bHasLots && (xLots.FirstOrDefault().SelectSingleNode("BatchNumber") != null && !string.IsNullOrEmpty(xLots.FirstOrDefault().SelectSingleNode("BatchNumber").InnerText)));

            string sBaseLine = xLine.SelectSingleNode("BaseLine").InnerText;
            decimal nQuantity;
            if (!decimal.TryParse(xLine.SelectSingleNode("Quantity").InnerText, out nQuantity))
            {
                nQuantity = decimal.Zero;
            }
            string[] lotNumArray = null;

            if (bHasLots)
            {
                lotNumArray = SortLots(xLots, bIsBatch);
            }

            #region Handle From Bin
            // From-bin allocations are built only for lines without lots that have pick list bins
            // for their BaseLine. The line quantity is spread over those bins in order.
            if (bFromBin)
            {
                if (!bHasLots)
                {
                    if (dicPTBins.Keys.Contains(sBaseLine))
                    {
                        decimal nCurrentBinQty = decimal.Zero;
                        var xLines = dicPTBins[sBaseLine];
                        foreach (XElement xItem in xLines)
                        {
                            bool bLastEntry = false;
                            decimal nOriginalQty;
                            if (!decimal.TryParse(xItem.Element("Quantity").Value, out nOriginalQty))
                            {
                                nOriginalQty = decimal.Zero;
                            }
                            XmlNode xNewBinAllocation = xLine.OwnerDocument.CreateNode(XmlNodeType.Element, "BinAllocation", null);
                            XmlNode xNewBinAllocationNum = xLine.OwnerDocument.CreateNode(XmlNodeType.Element, "BinAbsEntry", null);
                            XmlNode xNewBinQuantity = xLine.OwnerDocument.CreateNode(XmlNodeType.Element, "Quantity", null);
                            XmlNode xNewBinAllocationType = xLine.OwnerDocument.CreateNode(XmlNodeType.Element, "BinActionType", null);
                            XmlNode xNewSerialAndBatchNumbersBaseLine = xLine.OwnerDocument.CreateNode(XmlNodeType.Element, "SerialAndBatchNumbersBaseLine", null);

                            xNewBinAllocationNum.InnerText = xItem.Element("BinAbsEntry").Value;
                            xNewBinAllocation.AppendChild(xNewBinAllocationNum);
                            // Example: line quantity 7 and pick list bins of 5 and 4. The first
                            // bin gets 5 because 5 < 7. Then 5 + 4 is not below 7, so the second
                            // gets 7 - 5 = 2 and the loop stops. If the bins total less than the
                            // line quantity, each bin gets its full quantity.
                            if (nCurrentBinQty + nOriginalQty < nQuantity)
                            {
                                xNewBinQuantity.InnerText = xItem.Element("Quantity").Value;
                                nCurrentBinQty += nOriginalQty;
                            }
                            else
                            {
                                // The strict comparison above sends an exact fit here. For
                                // example, quantity 5 and a first bin of 5 give 5 - 0 = 5 and end
                                // the loop.
                                xNewBinQuantity.InnerText = (nQuantity - nCurrentBinQty).ToString();
                                nCurrentBinQty = nQuantity;
                                bLastEntry = true;
                            }
                            xNewBinAllocation.AppendChild(xNewBinQuantity);
                            xNewBinAllocationType.InnerText = "batFromWarehouse";
                            xNewBinAllocation.AppendChild(xNewBinAllocationType);
                            xNewSerialAndBatchNumbersBaseLine.InnerText = "-1";
                            xLine.AppendChild(xNewBinAllocation);
                            if (bLastEntry)
                            {
                                break;
                            }
                        }
                    }
                }
            }
            #endregion

            #region Handle To Bin
            // Each incoming BinAllocation becomes a batToWarehouse allocation carrying the
            // incoming quantity. Its BinCode is translated through dicBinLocations.
            if (bToBin && xLineBins != null && xLineBins.Count > 0)
            {
                foreach (XmlNode xNode in xLineBins)
                {
                    string sBinCode = xNode.SelectSingleNode("BinCode").InnerText;
                    string sQuantity = xNode.SelectSingleNode("Quantity").InnerText;
                    XmlNode xNodeSerial = xNode.SelectSingleNode("SerialNumber");
                    XmlNode xNodeBatch = xNode.SelectSingleNode("BatchNumber");

                    XmlNode xNewBinAllocation = xLine.OwnerDocument.CreateNode(XmlNodeType.Element, "BinAllocation", null);
                    XmlNode xNewBinCodeNode = xLine.OwnerDocument.CreateNode(XmlNodeType.Element, "BinAbsEntry", null);
                    XmlNode xNewBinQuantity = xLine.OwnerDocument.CreateNode(XmlNodeType.Element, "Quantity", null);
                    XmlNode xNewBinAllocationType = xLine.OwnerDocument.CreateNode(XmlNodeType.Element, "BinActionType", null);
                    XmlNode xNewSerialAndBatchNumbersBaseLine = xLine.OwnerDocument.CreateNode(XmlNodeType.Element, "SerialAndBatchNumbersBaseLine", null);

                    // An unknown bin code yields an empty BinAbsEntry rather than an exception.
                    xNewBinCodeNode.InnerText = (dicBinLocations.Keys.Contains(sBinCode) ? dicBinLocations[sBinCode] : string.Empty);
                    xNewBinAllocation.AppendChild(xNewBinCodeNode);
                    xNewBinQuantity.InnerText = sQuantity;


                    xNewBinAllocation.AppendChild(xNewBinQuantity);
                    xNewBinAllocationType.InnerText = "batToWarehouse";
                    xNewBinAllocation.AppendChild(xNewBinAllocationType);

                    if (bHasLots)
                    {
                        // Batch Item: Lot + BinAllocation[], Batch Number 1:1:n
                        // Serial Item: Lot + . + ., Serial Number 1:1
                        // Serial Item with Bin: Lot + BinAllocation[], Serial Number == Lot Number (Different from batch)
                        if (lotNumArray != null)
                        {
                            // A batch line reads the allocation's BatchNumber and a serial line
                            // its SerialNumber; the matching element must be present or this
                            // throws.
                            string sLotNum = (bIsBatch ? xNodeBatch.InnerText : xNodeSerial.InnerText);
                            if (lotNumArray.Contains(sLotNum))
                            {
                                // The first matching lot position becomes
                                // SerialAndBatchNumbersBaseLine. For example, lots B1, B2 and an
                                // allocation for B2 give "1". With no match the element is
                                // appended empty.
                                for (int i = 0; i < lotNumArray.Length; i++)
                                {
                                    if (lotNumArray[i] == sLotNum)
                                    {
                                        xNewSerialAndBatchNumbersBaseLine.InnerText = i.ToString();
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // -1 marks an allocation not tied to any lot on the line.
                        xNewSerialAndBatchNumbersBaseLine.InnerText = "-1";
                    }

                    xNewBinAllocation.AppendChild(xNewSerialAndBatchNumbersBaseLine);
                    xLine.AppendChild(xNewBinAllocation);
                }
            }
            #endregion

            // xLineBins holds only the original incoming nodes, so removing them leaves just the
            // newly appended allocations on the line.
            if (xLineBins != null && xLineBins.Count > 0)
            {
                //remove the integration bin data
                foreach (XmlNode xNode in xLineBins)
                {
                    xLine.RemoveChild(xNode);
                }
            }

            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        /// <summary>
        /// Returns the existing transfer lines whose BaseEntry is the given request DocEntry,
        /// wrapped under one element. The caller reads LineNum, BaseLine and Quantity from each
        /// child. _useSLForSAPSQL takes precedence, then the XS URL unless _useSemantic is set, and
        /// otherwise the semantic layer.
        /// </summary>
        private XElement GetExistingITLines(string sBaseEntry)
        {
            string sMethodName = "GetExistingITLines()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            // Get from SQL
            XElement xGetExistingITLines = null;
            if (_useSLForSAPSQL) {
                // Get from SQL using SL API
                JObject jGetExistingITLines = new JObject();
                // The escaped DocEntry is embedded in a quoted BaseEntry filter passed as
                // ParamList to the named SQL query.
                JProperty jParamList = new JProperty("ParamList", "BaseEntry='" + EscapeCharacter(sBaseEntry, false) + "'");
                jGetExistingITLines.Add(jParamList);
                JObject jGetExistingITLines_output = ExecuteSQLQuery("TRCGetStockTransferlines", jGetExistingITLines.ToString());
                xGetExistingITLines = GetSQLQueryXElementByJO(jGetExistingITLines_output, "StockTransferLines");
            } else if (!_useSemantic) 
            {
                //Get from XSURL
                string url = _sXSURL + "GETSTOCKTRANSFERLINESParm(BaseEntry='{0}')/Results?$format=json";
                // EscapeCharacter gets false here as in the SQL branch; only the semantic layer
                // lookup passes true.
                xGetExistingITLines = GetXElementByXS(string.Format(url, EscapeCharacter(sBaseEntry, false)), "StockTransferLines");
            }
            else
            {
                //Get from Semantic Layer : 2017-04-14 RITM0051694 Request: Allow lookup to handle apostrophes
                string SemanticLayer = string.Format(_sSemURL, _sSLServer, "GETSTOCKTRANSFERLINES", string.Format("BaseEntry='{0}'", EscapeCharacter(sBaseEntry, true)));
                // Same StockTransferLines element name as the other branches, so the caller reads
                // the result the same way whichever source answered.
                xGetExistingITLines = GetXElementBySL(SemanticLayer, "StockTransferLines");
            }

            LogMethodEnded(_sCLASS_NAME, sMethodName);

            return xGetExistingITLines;
        }
        #endregion
        #endregion
    }
}
