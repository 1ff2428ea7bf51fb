/*
 * Validates the lines of an incoming transfer message against an inventory transfer request and
 * merges duplicate lines. It also prepares the request's lot data for later updates.
 * MergeDuplicateLines checks each XML line against the request element, drops bin allocations
 * without a bin code, and folds lines that share ItemCode and BaseLine into the first such line,
 * combining quantities, lots and bins. GetExistingITs loads existing transfers from the Service
 * Layer, while GetLots and GetBins gather request lots per LineNum and pick-list bins per
 * OrderRowID into caller-owned dictionaries. CheckITLots verifies that message lot numbers exist
 * in the request. ProcessUpdatedLots reads the dictionary built by GetLots to compute a rebalanced
 * lot list for one request line and stores it in _dicITRLotsUpdate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Linq;


using Newtonsoft.Json.Linq;

namespace Obdalia.Int.Platform.BSPSAPB1SL {
    public partial class SAPSub {
       
        #region XML Message Creations and Callout

        #region Merge duplicate lines
        // specific changes for 876 use case
        // specific changes for 944 use case

        private List<XmlNode> MergeDuplicateLines(XElement itr, List<XmlNode> xLines, bool bBaseOnPT, bool bFromBin, bool bToBin)
        {
            // Returns the kept lines in first-seen order. Each later line with the same ItemCode
            // and BaseLine has its quantity, lots and bins folded into the kept line and is
            // removed from xLines, so the caller's list shrinks too. Every line is validated
            // against itr, whose StockTransferLines are matched by LineNum, and any failure throws
            // instead of returning.
            string sMETHOD_NAME = "MergeDuplicateLines()";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);

            List<XmlNode> processedLines = new List<XmlNode>();

            // DocNum is used only to name the request in error messages.
            string docNum = itr.Element("DocNum").Value;

            // The loop walks a copy because a merged line is removed from xLines inside the body,
            // and enumerating xLines itself would fail after the first removal.
            foreach (XmlNode xLine in xLines.ToList()) //for each line in EDI
            {
                XmlNode sBaseLine = xLine.SelectSingleNode("BaseLine");
                XmlNode xItem = xLine.SelectSingleNode("ItemCode");
                XmlNode xQty = xLine.SelectSingleNode("Quantity");

                // Only lines already kept are searched, so the first occurrence of an ItemCode and
                // BaseLine pair becomes the merge target and every later match folds into it.
                XmlNode xDupLine = processedLines.Where(e => e.SelectSingleNode("ItemCode").InnerText == xItem.InnerText && e.SelectSingleNode("BaseLine").InnerText == sBaseLine.InnerText).FirstOrDefault();
         
                List<XmlNode> xLotsInLine = xLine.SelectNodes("Lot").Cast<XmlNode>().ToList();
                List<XmlNode> xBinsInLine = xLine.SelectNodes("BinAllocation").Cast<XmlNode>().ToList();
                // A line with Lot children is lot-managed. The first lot alone decides the kind: a
                // non-empty BatchNumber there makes the whole line a batch line, and anything else
                // treats its lots as serials.
                bool isSnB = xLotsInLine?.Count > 0;

                bool isBatch = isSnB && xLotsInLine.FirstOrDefault().SelectSingleNode("BatchNumber") != null && !String.IsNullOrEmpty(xLotsInLine.FirstOrDefault().SelectSingleNode("BatchNumber").InnerText);                
                
                if (sBaseLine == null || String.IsNullOrEmpty(sBaseLine.InnerText))
                {
                    throw new Exception($"Error: BaseLine field is required for Item '{xItem.InnerText}'!");
                }

                if (xItem == null || String.IsNullOrEmpty(xItem.InnerText))
                {
                    throw new Exception("Error:ItemCode is required!");
                }

                string sItem = xItem.InnerText;

                //If any of these fields are empty, throw exception
                if (xQty == null || String.IsNullOrEmpty(xQty.InnerText))
                {
                    throw new Exception($"Error: Quantity is required for item {sItem}!");
                }

                //If any of these fields do not exist in the IT, throw exception
                XElement xListLine = itr.Elements("StockTransferLines").Where(e => e.Element("LineNum").Value == sBaseLine.InnerText).FirstOrDefault();
                if (xListLine == null)
                {
                    throw new Exception($"Error: Unable to create Inventory Transfer. Inventory Transfer Request {docNum} does not contain Line {sBaseLine.InnerText}.");
                }

                String sItemCode = xListLine.Element("ItemCode").Value;
                if (!sItem.Equals(sItemCode))
                {
                    throw new Exception($"Error: Unable to create Inventory Transfer. Inventory Transfer Request {docNum} does not contain {sItem} or BaseLine mismatched.");
                }

                if (xBinsInLine != null)
                {
                    // The loop runs on a copy so that allocations with an empty BinCode can be
                    // removed inside it, while those with a bin code are validated against the
                    // line's lots.
                    foreach (XmlNode xLevel2 in xBinsInLine.ToList())
                    {
                        XmlNode xBinCode2 = xLevel2.SelectSingleNode("BinCode");
                        XmlNode xQty2 = xLevel2.SelectSingleNode("Quantity");
                        XmlNode xSerNum2 = xLevel2.SelectSingleNode("SerialNumber");
                        XmlNode xBatNo2 = xLevel2.SelectSingleNode("BatchNumber");
                        if (xBinCode2 != null && !String.IsNullOrEmpty(xBinCode2.InnerText))
                        {
                            if (xQty2 == null || String.IsNullOrEmpty(xQty2.InnerText))
                            {
                                throw new Exception($"Error: Unable to create Inventory Transfer. Quantity is required for item {sItem} Bin Allocation!");
                            }

                            // Serial lines need a SerialNumber on each bin allocation and batch
                            // lines need a BatchNumber; lines without lots need only the bin
                            // quantity.
                            if (isSnB && !isBatch)
                            {
                                if (xSerNum2 == null || String.IsNullOrEmpty(xSerNum2.InnerText))
                                {
                                    throw new Exception($"Error: Unable to create Inventory Transfer. SerialNumber is required for item {sItem} Bin Allocation!");
                                }
                            }

                            if (isBatch)   
                            {
                                if (xBatNo2 == null || String.IsNullOrEmpty(xBatNo2.InnerText))
                                {
                                    throw new Exception($"Error: Unable to create Inventory Transfer. BatchNumber is required for item {sItem} Bin Allocation!");
                                }
                            }
                            
                            // The bin's batch must appear among the same line's lot BatchNumbers,
                            // and a serial bin's SerialNumber must appear among the lots'
                            // InternalSerialNumber values.
                            if (isBatch)
                            {
                                if (!xLotsInLine.Select(e => e.SelectSingleNode("BatchNumber").InnerText).ToList().Contains(xBatNo2.InnerText))
                                {
                                    throw new Exception($"Error: Unable to create Inventory Transfer. Cannot find matching BatchNumber or InternalSerialNumber in 944 Lots for item {sItem} Bin Allocation!");
                                }
                            }
                            else if (isSnB)
                            {
                                if (!xLotsInLine.Select(e => e.SelectSingleNode("InternalSerialNumber").InnerText).ToList().Contains(xSerNum2.InnerText))
                                {
                                    throw new Exception($"Error: Unable to create Inventory Transfer. Cannot find matching BatchNumber or InternalSerialNumber in 944 Lots for item {sItem} Bin Allocation!");
                                }
                            }
                        }
                        else
                        {
                            // RemoveChild detaches the node from xLine, and it is also dropped
                            // from xBinsInLine.
                            xLine.RemoveChild(xLevel2);
                            xBinsInLine.Remove(xLevel2);
                        }
                    }
                }

                // Merging edits the kept line in place: its Quantity is summed, matching batch
                // lots and bins get the incoming quantities added, and unmatched lots and bins are
                // moved over.
                if (xDupLine != null)    // Duplicate
                {
                    // Merge
                    XmlNode xTotChildQty = xDupLine.SelectSingleNode("Quantity");
                    List<XmlNode> xLotsInTotalLine = xDupLine.SelectNodes("Lot").Cast<XmlNode>().ToList();
                    List<XmlNode> xBinsInTotalLine = xDupLine.SelectNodes("BinAllocation").Cast<XmlNode>().ToList();
                    List<string> mergedBatchNo = new List<string>();
                    List<string[]> binBatArray = new List<string[]>();

                    decimal iTotChildQty;
                    // An unparsable quantity on either side counts as zero rather than failing the
                    // merge.
                    if (!decimal.TryParse(xTotChildQty.InnerText, out iTotChildQty))
                    {
                        iTotChildQty = new decimal(0);
                    }

                    decimal iChildQty;
                    if (!decimal.TryParse(xQty.InnerText, out iChildQty))
                    {
                        iChildQty = new decimal(0);
                    }

                    iTotChildQty = iTotChildQty + iChildQty;

                    // int.TryParse rejects the decimal separator that the "0.00" format always
                    // emits, so a sum of 2 and 3 is written as 5.00 and a sum of 2 and 1.5 as
                    // 3.50.
                    if (int.TryParse(iTotChildQty.ToString("0.00"), out int iRoundTotChildQty)) {
                        xTotChildQty.InnerText = iRoundTotChildQty.ToString();                      
                    } else {
                        xTotChildQty.InnerText = iTotChildQty.ToString("0.00");                   
                    }
                  
                    //L546241 - Delivery contain duplicate same Item & Batch lines
                    foreach (XmlNode xTotLot in xLotsInTotalLine)
                    {
                        XmlNode xTotLotQty = xTotLot.SelectSingleNode("Quantity");
                        // Only batch lines pair lots, by BatchNumber. For serial lines xLot stays
                        // null, so no serial quantity is summed and every incoming serial lot is
                        // appended below.
                        XmlNode xLot = isBatch ? xLotsInLine.Where(e => e.SelectSingleNode("BatchNumber")?.InnerText == xTotLot.SelectSingleNode("BatchNumber")?.InnerText).FirstOrDefault() : null;
                        decimal iTotLotQty;

                        if (!decimal.TryParse(xTotLotQty.InnerText, out iTotLotQty))
                        {
                            iTotLotQty = new decimal(0);
                        }

                        if (xLot != null)    // Duplicate
                        {
                            // Merge
                            decimal iLotQty;
                            if (!decimal.TryParse(xLot.SelectSingleNode("Quantity").InnerText, out iLotQty))
                            {
                                iLotQty = new decimal(0);
                            }

                            iTotLotQty = iTotLotQty + iLotQty;

                            if (int.TryParse(iTotLotQty.ToString("0.00"), out int iRoundLotQty)) {
                                xTotLotQty.InnerText = iRoundLotQty.ToString(); 
                            } else {
                                xTotLotQty.InnerText = iTotLotQty.ToString("0.00");
                            }
                         
                            // Recording the batch number keeps the incoming lot from also being
                            // appended. For example, kept B1:2 with incoming B1:3 and B2:1 leaves
                            // B1 at 5.00 and moves B2:1 over.
                            mergedBatchNo.Add(xLot.SelectSingleNode("BatchNumber").InnerText);
                        }
                    }

                    //L546241 - Added remaining from xLotsInline to xLotsInTotalLine
                    foreach (XmlNode xLot in xLotsInLine)
                    {
                        if (mergedBatchNo.Count > 0)
                        {
                            if (!mergedBatchNo.Contains(xLot.SelectSingleNode("BatchNumber").InnerText)) // check if already merged item, dont add
                            {
                                // AppendChild moves the node from the dropped line into the kept
                                // line, since a node already in the tree is first removed from its
                                // old parent.
                                xDupLine.AppendChild(xLot);
                            }
                        }
                        else
                        {
                            xDupLine.AppendChild(xLot);
                        }
                    }

                    foreach (XmlNode xTotBin in xBinsInTotalLine)
                    {
                        XmlNode xBinQty = xTotBin.SelectSingleNode("Quantity");
                        XmlNode xBinLoction = xTotBin.SelectSingleNode("BinCode");
                        XmlNode xBatNo = xTotBin.SelectSingleNode("BatchNumber");
                        XmlNode xChildBin2 = null;

                        // Bins pair by BinCode for plain items and by BinCode plus BatchNumber for
                        // batch items. Serial bins never pair, so each one is moved over as its
                        // own allocation.
                        if (isSnB)
                        {
                            if (isBatch)
                            {
                                xChildBin2 = xBinsInLine.Where(e => e.SelectSingleNode("BinCode").InnerText == xBinLoction.InnerText && e.SelectSingleNode("BatchNumber").InnerText == xBatNo.InnerText).FirstOrDefault();
                            }
                        }
                        else
                        {
                            xChildBin2 = xBinsInLine.Where(e => e.SelectSingleNode("BinCode").InnerText == xBinLoction.InnerText).FirstOrDefault();
                        }

                        decimal iBinQty;
                        if (!decimal.TryParse(xBinQty.InnerText, out iBinQty))
                        {
                            iBinQty = new decimal(0);
                        }

                        if (xChildBin2 != null)    // Duplicate
                        {
                            // Merge
                            decimal iChildBinQty;
                            if (!decimal.TryParse(xChildBin2.SelectSingleNode("Quantity").InnerText, out iChildBinQty))
                            {
                                iChildBinQty = new decimal(0);
                            }
                            iBinQty = iBinQty + iChildBinQty;

                            if (int.TryParse(iBinQty.ToString("0.00"), out int iRoundBinQty)) {
                                xBinQty.InnerText = iRoundBinQty.ToString(); 
                            } else {
                                xBinQty.InnerText = iBinQty.ToString("0.00");   
                            }
                           
                            // The bin code and batch pair (batch empty when absent) marks an
                            // incoming bin already summed, so the next loop does not also move it.
                            binBatArray.Add(new[] { xChildBin2.SelectSingleNode("BinCode").InnerText, (xChildBin2.SelectSingleNode("BatchNumber") != null) ? xChildBin2.SelectSingleNode("BatchNumber").InnerText : string.Empty });
                        }
                    }

                    //L546241 - Added remaining from xBinsInLine to xBinsInTotalLine
                    foreach (XmlNode xlBin in xBinsInLine)
                    {
                        XmlNode xBinLocation = xlBin.SelectSingleNode("BinCode");
                        XmlNode xBatchNo = xlBin.SelectSingleNode("BatchNumber");

                        if (binBatArray.Count > 0)
                        {
                            // For plain items only the bin code is compared, matching how the
                            // pairing above was done.
                            bool binAlreadyProcessed = binBatArray.Where(e => e[0] == xBinLocation.InnerText && (!isSnB || e[1] == xBatchNo.InnerText)).FirstOrDefault() != null;
                            if (!binAlreadyProcessed) // check if already merged item, dont add
                            {
                                xDupLine.AppendChild(xlBin);
                            }
                        }
                        else
                        {
                            xDupLine.AppendChild(xlBin);
                        }
                    }

                    // Remove
                    xLines.Remove(xLine);
                }
                else
                {
                    // A line with no earlier match becomes a kept line and the merge target for
                    // later lines.
                    processedLines.Add(xLine);
                }
            }

            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
            return processedLines;
        }
        #endregion // Merge duplicate lines

        // specific changes for 876 use case
        #region 876 use case

        private List<XElement> GetExistingITs(List<string> existingITEntries)
        {
            // Reads each transfer by DocEntry from the Service Layer StockTransfers resource, one
            // request per entry, and returns the results in the order of existingITEntries.
            string sMETHOD_NAME = "GetExistingITs()";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);

            List<XElement> existingITs = new List<XElement>();

            foreach (string docEntry in existingITEntries)
            {
                string sEndPoint = $"https://{_sSLServer}/b1s/v1/StockTransfers({docEntry})";
                XElement existingIT = GetXElementBySL(sEndPoint, "InventoryTransfer");
                existingITs.Add(existingIT);
            }

            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
            return existingITs;
        }

        private void GetLots(List<XElement> xITRLines, List<string> existingITEntries, bool bOverrideLotSerial, ref Dictionary<string, List<XElement>> dicITRLotSerials)
        {
            // Collects each request line's SerialNumbers and BatchNumbers elements into the
            // caller's dictionary. When an entry already exists it appends, so repeated calls or
            // repeated line numbers accumulate rather than replace.
            string sMETHOD_NAME = "GetLots()";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);

            foreach (XElement xITRLine in xITRLines)
            {
                // Lines are keyed by their LineNum text, the value that message lines carry in
                // BaseLine and that ProcessUpdatedLots looks up.
                string lineNum = xITRLine.Element("LineNum").Value;

                if (xITRLine.Elements("SerialNumbers").Count() > 0)
                {
                    List<XElement> serials = xITRLine.Elements("SerialNumbers").ToList();

                    if (dicITRLotSerials.Keys.Contains(lineNum))
                    {
                        dicITRLotSerials[lineNum].AddRange(serials);
                    }
                    else
                    {
                        dicITRLotSerials.Add(lineNum, serials);
                    }
                }

                if (xITRLine.Elements("BatchNumbers").Count() > 0)
                {
                    List<XElement> batchs = xITRLine.Elements("BatchNumbers").ToList();

                    if (dicITRLotSerials.Keys.Contains(lineNum))
                    {
                        dicITRLotSerials[lineNum].AddRange(batchs);
                    }
                    else
                    {
                        dicITRLotSerials.Add(lineNum, batchs);
                    }
                }

            }

            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
        }

        // specific changes for 876 use case
        private void GetBins(string baseEntry, XElement pt, ref Dictionary<string, List<XElement>> dicPTBins)
        {
            // Collects the bin allocation elements of each pick line whose OrderEntry equals
            // baseEntry, keyed by OrderRowID. Dictionary.Add throws if two matching pick lines
            // share an OrderRowID or the key already exists from an earlier call.
            string sMETHOD_NAME = "GetBins()";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);

            foreach (XElement pickLine in pt.Elements("PickListsLines"))
            {
                var docEntry = pickLine.Element("OrderEntry").Value;
                if (docEntry == baseEntry)
                {
                    var orderRowID = pickLine.Element("OrderRowID").Value;
                    // A matching pick line without allocations still gets an entry, holding an
                    // empty list.
                    var bins = pickLine.Elements("DocumentLinesBinAllocations").ToList();

                    if (bins != null)
                    {
                        dicPTBins.Add(orderRowID, bins);
                    }
                }
            }

            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
        }

        private void CheckITLots(List<XmlNode> xLots, List<XElement> itrLots, string docNum)
        {
            // Throws on the first message lot that lacks the required number or whose number is
            // not among the request's lots; returning means every lot matched. The first request
            // lot decides the mode: a non-empty BatchNumber makes every comparison use batch
            // numbers, otherwise InternalSerialNumber.
            string sMETHOD_NAME = "CheckITLots()";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);

            var itrLotsFirst = itrLots.FirstOrDefault();
            bool isBatch = itrLotsFirst.Element("BatchNumber") != null && !String.IsNullOrEmpty(itrLotsFirst.Element("BatchNumber").Value);
            // Only numbers are compared, so quantities are not checked here, and each request lot
            // must carry the element the mode chose.
            List<string> itrLotsNos = itrLots.Select(e => isBatch ? e.Element("BatchNumber").Value : e.Element("InternalSerialNumber").Value).ToList();

            foreach (XmlNode xLot in xLots)
            {
                // A lot with neither number fails with the general message, and a lot holding only
                // the other kind fails on the mode-specific check below.
                if ((xLot.SelectSingleNode("BatchNumber") == null || String.IsNullOrEmpty(xLot.SelectSingleNode("BatchNumber").InnerText))
                    && (xLot.SelectSingleNode("InternalSerialNumber") == null || String.IsNullOrEmpty(xLot.SelectSingleNode("InternalSerialNumber").InnerText)))
                {
                    throw new Exception($"Error: InternalSerialNumber or BatchNumber is required!");
                }

                if (isBatch)
                {
                    if (xLot.SelectSingleNode("BatchNumber") == null || String.IsNullOrEmpty(xLot.SelectSingleNode("BatchNumber").InnerText))
                    {
                        throw new Exception($"Error:BatchNumber is required!");
                    }
                }
                else
                {
                    if (xLot.SelectSingleNode("InternalSerialNumber") == null || String.IsNullOrEmpty(xLot.SelectSingleNode("InternalSerialNumber").InnerText))
                    {
                        throw new Exception($"Error:InternalSerialNumber is required!");
                    }
                }

                string lotNo = xLot.SelectSingleNode(isBatch ? "BatchNumber" : "InternalSerialNumber").InnerText;

                if (!itrLotsNos.Contains(lotNo))
                {
                    throw new Exception($"Error: The Batch/Serial numbers allocated in the EDI don't match the Batch/Serial numbers allocated in Inventory Transfer Request {docNum}!");
                }
            }

            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
        }

        private void ProcessUpdatedLots(XmlNode xLine, bool isBatch, Dictionary<string, List<XElement>> dicITRLotSerials)
        {
            // Compares the lots of one message line with the request lots stored for its BaseLine.
            // When the message uses a lot the request lacks, or takes more of a batch than the
            // request holds, it builds a replacement lot list for that request line and stores it
            // in _dicITRLotsUpdate under the BaseLine. The extra quantity is claimed from other
            // request lots.
            string sMETHOD_NAME = "ProcessUpdatedLots()";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);

            var baseLine = xLine.SelectSingleNode("BaseLine").InnerText;
            bool bNeedUpdateIT = false;

            List<XmlNode> xLots = xLine.SelectNodes("Lot").Cast<XmlNode>().ToList();

            string lotFiled = isBatch ? "BatchNumber" : "InternalSerialNumber";
            xLots.ForEach(xLot =>
            {
                if ((xLot.SelectSingleNode("BatchNumber") == null || String.IsNullOrEmpty(xLot.SelectSingleNode("BatchNumber").InnerText))
                    && (xLot.SelectSingleNode("InternalSerialNumber") == null || String.IsNullOrEmpty(xLot.SelectSingleNode("InternalSerialNumber").InnerText)))
                {
                    throw new Exception($"Error: InternalSerialNumber or BatchNumber is required!");
                }
            });

            // transactionLots keeps one entry per message lot, duplicates included, while
            // dicITLots below sums the quantities per lot number.
            List<string> transactionLots = xLots.Select(e => e.SelectSingleNode(lotFiled).InnerText).ToList();

            // transactionLots1 records how much is claimed from each request lot to make room for
            // the message; dicITRLots and dicITLots are per-number totals of the request and the
            // message.
            Dictionary<string, int> transactionLots1 = new Dictionary<string, int>();
            Dictionary<string, int> dicITRLots = new Dictionary<string, int>();
            Dictionary<string, int> dicITLots = new Dictionary<string, int>();

            JArray newITRLots = new JArray();

            foreach (XmlNode xLot in xLots)
            {
                var lotNo = xLot.SelectSingleNode(lotFiled).InnerText;
                int lotQty;

                // Quantities are cut to whole numbers, and anything else counts as zero. For
                // example, "2.5" contributes 2.
                lotQty = decimal.TryParse(xLot.SelectSingleNode("Quantity").InnerText, out decimal dLotQty) ? (int)dLotQty : 0;
                // Truncation happens per entry, so two entries of 1.5 for one lot sum to 2, not 3.
                if (dicITLots.Keys.Contains(lotNo))
                {
                    dicITLots[lotNo] += lotQty;
                }
                else
                {
                    dicITLots.Add(lotNo, lotQty);
                }
            }

            // dicITRLotSerials must hold an entry for this BaseLine, as filled by GetLots, or this
            // indexer throws KeyNotFoundException.
            foreach (XElement elm in dicITRLotSerials[baseLine])
            {
                var lotNo = elm.Element(lotFiled).Value;
                int lotQty;

                lotQty = decimal.TryParse(elm.Element("Quantity").Value, out decimal dLotQty) ? (int)dLotQty : 0;
                if (dicITRLots.Keys.Contains(lotNo))
                {
                    dicITRLots[lotNo] += lotQty;
                }
                else
                {
                    dicITRLots.Add(lotNo, lotQty);
                }
            }

            // An update is needed when the message uses a lot number absent from the request, or,
            // for batches, asks for more of a shared batch than the request holds.
            foreach (var lotNo in transactionLots)
            {
                if (!dicITRLots.Keys.Contains(lotNo))
                {
                    bNeedUpdateIT = true;
                    break;
                }
            }

            if (isBatch)
            {
                foreach (var lotNo in dicITRLots.Keys)
                {
                    if (dicITRLots.Keys.Contains(lotNo) && transactionLots.Contains(lotNo) && dicITLots[lotNo] > dicITRLots[lotNo])
                    {
                        bNeedUpdateIT = true;

                    }
                }
            }

            if (bNeedUpdateIT)
            {
                // otrLotsOnly holds the message-only lots, itrLotsOnly the request-only lots and
                // commLots the lots both hold. Only request-only and shared lots give up quantity.
                var otrLotsOnly = dicITLots.Keys.Where(e => !dicITRLots.Keys.Contains(e)).ToList();
                var itrLotsOnly = dicITRLots.Keys.Where(e => !dicITLots.Keys.Contains(e)).ToList();
                var commLots = dicITRLots.Keys.Where(e => dicITLots.Keys.Contains(e)).ToList();

                foreach (var xLot in xLots)
                {
                    var lotNo = xLot.SelectSingleNode(lotFiled).InnerText;
                    int lotQty;
                    lotQty = decimal.TryParse(xLot.SelectSingleNode("Quantity").InnerText, out decimal dLotQty) ? (int)dLotQty : 0;

                    // For serials, each message-only lot claims the next request-only serial not yet
                    // claimed, counting one unit.
                    if (!isBatch)
                    {
                        //The Issue Lots or Bin Qty is exceeds Inventory Transfer Request Available Qty	
                        if (otrLotsOnly.Contains(lotNo))
                        {
                            foreach (var lot in itrLotsOnly)
                            {
                                if (!transactionLots1.Keys.Contains(lot))
                                {
                                    transactionLots1.Add(lot, 1);
                                    break;
                                }
                            }
                        }

                        continue;
                    }

                    // For a message-only batch, the message total is claimed first from
                    // request-only lots in order, then from the spare of shared lots. With request
                    // A:5, B:3 and message C:4, A gives 4 and B gets a claim of 0, since nothing
                    // is left to take.
                    if (otrLotsOnly.Contains(lotNo))
                    {
                        int changedValueReq = dicITLots[lotNo];
                        int currentValue = 0; ;
                        foreach (var lot in itrLotsOnly)
                        {
                            if (!transactionLots1.Keys.Contains(lot))
                            {
                                // A lot worth less than the remaining need is claimed whole.
                                // Otherwise it gives just the rest, which is 0 once the need is
                                // met, and that zero entry still counts as claimed.
                                if (dicITRLots[lot] < (changedValueReq - currentValue))
                                {
                                    transactionLots1.Add(lot, dicITRLots[lot]);
                                    currentValue = currentValue + dicITRLots[lot];
                                }
                                else
                                {
                                    transactionLots1.Add(lot, (changedValueReq - currentValue));
                                    currentValue = changedValueReq;
                                }
                            }
                            else
                            {
                                // A lot claimed earlier by another message lot is topped up, but
                                // never beyond its full request quantity.
                                if (transactionLots1[lot] < dicITRLots[lot])
                                {
                                    if (dicITRLots[lot] - transactionLots1[lot] < changedValueReq - currentValue)
                                    {
                                        currentValue = currentValue + (dicITRLots[lot] - transactionLots1[lot]);
                                        transactionLots1[lot] = dicITRLots[lot];
                                    }
                                    else
                                    {
                                        transactionLots1[lot] = transactionLots1[lot] + (changedValueReq - currentValue);
                                        currentValue = changedValueReq;
                                    }
                                }

                            }
                        }

                        // Shared lots give only their spare: the request quantity minus what the
                        // message itself uses of them.
                        if (currentValue < changedValueReq)
                        {
                            foreach (var lot in commLots)
                            {
                                var changedValue = dicITLots[lot];
                                var available = dicITRLots[lot];
                                if (changedValue < available)
                                {
                                    if (!transactionLots1.Keys.Contains(lot))
                                    {
                                        if ((available - changedValue) < changedValueReq - currentValue)
                                        {
                                            transactionLots1.Add(lot, (available - changedValue));
                                            currentValue = currentValue + (available - changedValue);
                                        }
                                        else
                                        {
                                            transactionLots1.Add(lot, (changedValueReq - currentValue));
                                            currentValue = changedValueReq;
                                        }
                                    }
                                    else
                                    {
                                        if ((available - changedValue - transactionLots1[lot]) < changedValueReq - currentValue)
                                        {
                                            currentValue = currentValue + (available - changedValue - transactionLots1[lot]);
                                            transactionLots1[lot] = (available - changedValue);
                                        }
                                        else
                                        {
                                            transactionLots1[lot] = transactionLots1[lot] + (changedValueReq - currentValue);
                                            currentValue = changedValueReq;
                                        }
                                    }

                                }
                            }
                        }

                    }
                    else //commLots
                    {
                        // A shared batch that the message takes more of must be covered from
                        // request-only lots. With request A:2, B:3 and message A:4, B gives 2, and
                        // the final list is A:4, B:1.
                        var changedValueReq = dicITLots[lotNo];
                        var available = dicITRLots[lotNo];
                        if (changedValueReq > available)
                        {
                            var remaining = changedValueReq - available;

                            foreach (var lot in itrLotsOnly)
                            {
                                if (!(remaining > 0))
                                    break;

                                // A request lot already partly claimed gives only what it has left.
                                int claimed = transactionLots1.Keys.Contains(lot) ? transactionLots1[lot] : 0;
                                int take = Math.Min(remaining, dicITRLots[lot] - claimed);
                                if (take <= 0) continue;

                                transactionLots1[lot] = claimed + take;
                                remaining = remaining - take;

                            }

                            if (remaining > 0)
                            {
                                // Only request-only lots are drawn on here, so with request A:2,
                                // B:3 a message of A:6 leaves 1 uncovered and throws.
                                throw new Exception("The quantity of Batch '" + lotNo + "' has exceeds the quantity in Inventory Transfer Request.");
                            }
                        }
                    }


                }

                // Message-only lots enter the new list first, with their summed message quantity.
                foreach (var lot in otrLotsOnly)
                {
                    if (transactionLots.Contains(lot))
                    {
                        var lotItem = new JObject();
                        SetJObjectValue(lotItem, lotFiled, lot);
                        SetJObjectValue(lotItem, "Quantity", dicITLots[lot]);
                        newITRLots.Add(lotItem);
                    }
                }

                // Each request lot stays with its quantity minus what was claimed from it, and
                // lots fully claimed are left out. In the example this leaves A:1 and B:3, so the
                // new list is C:4, A:1, B:3. A shared lot that the message takes more of gets the
                // message quantity.
                foreach (var lot in dicITRLots.Keys)
                {

                    if (!transactionLots1.Keys.Contains(lot))
                    {
                        var lotItem = new JObject();
                        SetJObjectValue(lotItem, lotFiled, lot);
                        SetJObjectValue(lotItem, "Quantity", dicITLots.Keys.Contains(lot) && dicITLots[lot] > dicITRLots[lot] ? dicITLots[lot] : dicITRLots[lot]);
                        newITRLots.Add(lotItem);
                    }
                    else
                    {
                        var quantity = dicITRLots[lot] - transactionLots1[lot];
                        if (quantity > 0)
                        {
                            var lotItem = new JObject();
                            SetJObjectValue(lotItem, lotFiled, lot);
                            SetJObjectValue(lotItem, "Quantity", quantity);
                            newITRLots.Add(lotItem);
                        }
                    }

                }
            }

            // Only lines whose lot list was rebuilt are recorded; a line needing no update leaves
            // the shared map unchanged.
            if (newITRLots.Count > 0) _dicITRLotsUpdate.Add(baseLine, newITRLots);

            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
        }
        #endregion // 876 use case
        #endregion
    }
}
