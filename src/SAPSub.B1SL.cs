/*
 * Builds the bin allocations for each line of a JSON delivery document from pick-ticket allocation
 * rows held as XML. ProcessBinAllocation matches rows to each document line by item, base line and
 * order entry, and merges rows that share a bin. Bin-only rows are then scaled up or down to the
 * line quantity. Serial, lot and batch rows are matched to the line's SerialNumbers or
 * BatchNumbers entries. Numbers that have no matching row go to AllocateNewSnB, which asks SAP for
 * new rows through SQL queries, XS or the Service Layer. The result is written into the line as a
 * DocumentLinesBinAllocations array. Both methods change the XElements they receive and rely on
 * the class fields _useSLForSAPSQL, _bOverrideSeparator, _useSemantic, _sCalcSeparator and
 * _sXSURL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Compression;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Obdalia.Int.Platform.BSPSAPB1SL
{
    public partial class SAPSub
    {
        #region Private methods
        /// <summary>
        /// Fetches bin allocation rows for serial or batch numbers that have none yet, matches one
        /// row to each key of lstSnB, and appends it to mergedBinAlloc. lstSnB maps each number to
        /// its position in the document line's number array. That position becomes
        /// SerialAndBatchNumbersBaseLine. The method throws if any number gets no row back, or if a
        /// requested quantity is larger than the row's OnHandQty.
        /// </summary>
        private void AllocateNewSnB(string sItemCode, string sWhsCode, Dictionary<string, int> lstSnB, string baseLine, bool isSerial, ref List<XElement> mergedBinAlloc, string uniqueSerialNo, Dictionary<string, double> dicBatQty = null)
        {
            string sMETHOD_NAME = "AllocateNewSnB()";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);

            // Joins the escaped numbers into a single parameter string. For example, keys "A1" and
            // "B2" become "A1_B2" when the separator is not overridden.
            string SnBArr = string.Join(_bOverrideSeparator ? _sCalcSeparator : "_", lstSnB.Keys.Select(k => EscapeCharacter(k)).ToList()); 
            // Same list with the escaping used for the Service Layer calls. The XS URLs use SnBArr
            // instead.
            string SnBArrSL = string.Join(_bOverrideSeparator ? _sCalcSeparator : "_", lstSnB.Keys.Select(k => EscapeCharacter(k, true)).ToList());
            string sWhsCodeXS = EscapeCharacter(sWhsCode);
            string sWhsCodeSL = EscapeCharacter(sWhsCode, true);
            XElement bins;

            if (isSerial)
            {
                bins = new XElement("BinAllocations");
                string url = string.Empty;
                // The SQL-query path runs one query per number, rather than one call for the whole
                // joined list.
                if (_useSLForSAPSQL)
                {
                    foreach (KeyValuePair<string, int> data in lstSnB)
                    {
                        JObject jObj = new JObject();
                        var jObjPropertyParam = new JProperty("ParamList", string.Format("Item='{0}'&WhsCode='{1}'&SnB='{2}'", EscapeCharacter(sItemCode), sWhsCodeXS, EscapeCharacter(data.Key)));
                        jObj.Add(jObjPropertyParam);
                        var jsonResult = ExecuteSQLQuery("TRCGetNewSerialBinAllocation", jObj.ToString());
                        XElement xmlbins = GetSQLQueryXElementByJO(jsonResult, "BinAllocations");

                        if (xmlbins != null && xmlbins.Elements().Count() > 0)
                        {
                            foreach (XElement node in xmlbins.Elements())
                            {
                                // The SQL query is not given the base line, so it is stamped onto
                                // each returned row here.
                                node.SetElementValue("BaseLineNumber", baseLine);
                                bins.Add(node);
                            }
                        }
                    }
                }
                else if (_bOverrideSeparator)
                {
                    if (!_useSemantic)
                    {
                        url = _sXSURL + "GETNEWSERIALBINALLOCATION2Parm(BaseLine=" + baseLine + ",Item='" + EscapeCharacter(sItemCode) + "',WhsCode='" + sWhsCodeXS + "',SnBArr='" + SnBArr + "',Separator='" + _sCalcSeparator + "')/Results?$format=json";
                        bins = GetXElementByXS(url, "BinAllocations");
                    }
                    else
                    {
                        // The SnBArr slot is filled with a literal "{0}", and the full SnBArrSL
                        // list goes in as the first argument to PartitionGetXElementBySL.
                        bins = PartitionGetXElementBySL(SnBArrSL, "GETNEWSERIALBINALLOCATION2", string.Format("BaseLine={0},Item='{1}',WhsCode='{2}',SnBArr='{3}',Separator='{4}'", baseLine, EscapeCharacter(sItemCode, true), sWhsCodeSL, "{0}", _sCalcSeparator), "", false, true);
                    }
                }
                else if (!_useSemantic)
                {
                    url = _sXSURL + "GETNEWSERIALBINALLOCATIONParm(BaseLine=" + baseLine + ",Item='" + EscapeCharacter(sItemCode) + "',WhsCode='" + sWhsCodeXS + "',SnBArr='" + SnBArr + "')/Results?$format=json";
                    bins = GetXElementByXS(url, "BinAllocations");
                }
                else
                {
                    bins = PartitionGetXElementBySL(SnBArrSL, "GETNEWSERIALBINALLOCATION", string.Format("BaseLine={0},Item='{1}',WhsCode='{2}',SnBArr='{3}'", baseLine, EscapeCharacter(sItemCode, true), sWhsCodeSL, "{0}"), "", false);
                }
                foreach (var sn in lstSnB.Keys)
                {
                    // Matches on the unescaped key and takes the first row with that SerialNumber.
                    // A returned row that has no SerialNumber element makes .Value throw.
                    XElement node = bins.Elements().Where(m => m.Element("SerialNumber").Value == sn).Select(m => m).FirstOrDefault();
                    if (node != null)
                    {
                        // Records the number's index in the document line's SerialNumbers array.
                        node.Add(new XElement("SerialAndBatchNumbersBaseLine") { Value = lstSnB[sn].ToString() });

                        // Quantities are only overridden when serial numbers are not unique
                        // ("usn_None"). Otherwise the row keeps the quantity the query returned.
                        if (uniqueSerialNo == "usn_None")
                        {
                            double dInStockQTY = double.Parse(node.Element("OnHandQty").Value);

                            // A number missing from dicBatQty, or a null dictionary, gives 0,
                            // which leaves the returned quantity unchanged.
                            double dBatQty = (dicBatQty != null) ? (dicBatQty.Keys.Contains(sn) ? dicBatQty[sn] : 0) : 0;

                            if (dBatQty > 0)
                            {
                                if (dBatQty > dInStockQTY)
                                {
                                    throw new Exception("The allocated quantity for Batch '" + sn + "' exceeds the quantity on hand.");
                                }

                                node.Element("Quantity").Value = dBatQty.ToString();

                                node.Add(new XElement("SerialAndBatchNumbersBaseLine") { Value = lstSnB[sn].ToString() });
                            }
                        }

                        // The row is appended to the caller's list. The method never replaces the
                        // list.
                        mergedBinAlloc.Add(node);
                    }
                    else
                    {
                        // Oops, there's no inventory or the serial number was invalid by some reason.

                        throw new Exception("No inventory or invalid serial number for serial number '" + sn + "' in Warehouse '" + sWhsCode + "'.");
                    }
                }
            }
            else
            {
                // For batch

                bins = new XElement("BinAllocations");
                string url = string.Empty;
                if (_useSLForSAPSQL)
                {
                    foreach (KeyValuePair<string, int> data in lstSnB)
                    {
                        JObject jObj = new JObject();
                        var jObjPropertyParam = new JProperty("ParamList", string.Format("Item='{0}'&WhsCode='{1}'&SnB='{2}'", EscapeCharacter(sItemCode), sWhsCodeXS, EscapeCharacter(data.Key)));
                        jObj.Add(jObjPropertyParam);
                        var jsonResult = ExecuteSQLQuery("TRCGetNewBatchBinAllocation", jObj.ToString());
                        XElement xmlbins = GetSQLQueryXElementByJO(jsonResult, "BinAllocations");

                        if (xmlbins != null && xmlbins.Elements().Count() > 0)
                        {
                            foreach (XElement node in xmlbins.Elements())
                            {
                                node.SetElementValue("BaseLineNumber", baseLine);
                                bins.Add(node);
                            }
                        }
                    }
                }
                else if (_bOverrideSeparator)
                {
                    if (!_useSemantic)
                    {
                        url = _sXSURL + "GETNEWBATCHBINALLOCATION2Parm(BaseLine=" + baseLine + ",Item='" + EscapeCharacter(sItemCode) + "',WhsCode='" + sWhsCodeXS + "',SnBArr='" + SnBArr + "',Separator='" + _sCalcSeparator + "')/Results?$format=json";
                        bins = GetXElementByXS(url, "BinAllocations");
                    }
                    else
                    {
                        bins = PartitionGetXElementBySL(SnBArrSL, "GETNEWBATCHBINALLOCATION2", string.Format("BaseLine={0},Item='{1}',WhsCode='{2}',SnBArr='{3}',Separator='{4}'", baseLine, EscapeCharacter(sItemCode, true), sWhsCodeSL, "{0}", _sCalcSeparator), "", false, true);
                    }
                }
                else if (!_useSemantic)
                {
                    url = _sXSURL + "GETNEWBATCHBINALLOCATIONParm(BaseLine=" + baseLine + ",Item='" + EscapeCharacter(sItemCode) + "',WhsCode='" + sWhsCodeXS + "',SnBArr='" + SnBArr + "')/Results?$format=json";
                    bins = GetXElementByXS(url, "BinAllocations");
                }
                else
                {
                    bins = PartitionGetXElementBySL(SnBArrSL, "GETNEWBATCHBINALLOCATION", string.Format("BaseLine={0},Item='{1}',WhsCode='{2}',SnBArr='{3}'", baseLine, EscapeCharacter(sItemCode, true), sWhsCodeSL, "{0}"), "", false);
                }

                // Batch rows are matched the same way, but on BatchNumber.
                foreach (var sn in lstSnB.Keys)
                {
                    XElement node = bins.Elements().Where(m => m.Element("BatchNumber").Value == sn).Select(m => m).FirstOrDefault();
                    if (node != null)
                    {
                        // OnHandQty must parse as a number for every matched batch, or
                        // double.Parse throws.
                        double dInStockQTY = double.Parse(node.Element("OnHandQty").Value);

                        double dBatQty = (dicBatQty != null) ? (dicBatQty.Keys.Contains(sn) ? dicBatQty[sn] : 0) : 0;

                        if (dBatQty > 0)
                        {
                            if (dBatQty > dInStockQTY)
                            {
                                throw new Exception("The allocated quantity for Batch '" + sn + "' exceeds the quantity on hand.");
                            }

                            // Quantity and the base-line index are added only when the line asks
                            // for a positive quantity of this batch.
                            node.Add(new XElement("Quantity") { Value = dBatQty.ToString() });
                            node.Add(new XElement("SerialAndBatchNumbersBaseLine") { Value = lstSnB[sn].ToString() });
                        }                        
                        mergedBinAlloc.Add(node);
                    }
                    else
                    {
                        // Oops, there's no inventory or the serial number was invalid by some reason.

                        throw new Exception("No inventory or invalid Batch number for serial number '" + sn + "' in Warehouse '" + sWhsCode + "'.");
                    }
                }
            }
            // Reached only when every number got a row. Any throw above skips this log call.
            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
        }

        /// <summary>
        /// For each line of oDocument, builds DocumentLinesBinAllocations from the rows in
        /// xmlBinAllocation that belong to that line. Lines with no matching rows are left
        /// unchanged. Partial or over fulfilment is only logged, once, after all lines are done.
        /// The elements of xmlBinAllocation are changed in place: quantities are summed into them
        /// and BaseLineNumber is rewritten.
        /// </summary>
        private void ProcessBinAllocation(string sPickTicket, XElement xmlBinAllocation, JObject oDocument)
        {
            const string sMETHOD_NAME = "ProcessBinAllocation()";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);

            // The document must have a DocumentLines array. A missing one makes the Count call
            // throw.
            JArray documentLines = oDocument["DocumentLines"] as JArray;
            int iDocLineCnt = documentLines.Count;
            bool flagOver = false;
            bool flagPart = false;

            // Decides further down whether serials are matched by manufacturer or internal number,
            // and whether quantities may be overridden.
            string uniqueSerialNo = GetUniqueSerialNo();

            for (int i = 0; i < iDocLineCnt; i++)
            {
                JObject documentLine = documentLines[i] as JObject;
                double QtyOnSO;
                // A line quantity that does not parse counts as 0.
                QtyOnSO = double.TryParse(documentLine["Quantity"].ToString(), out QtyOnSO) ? QtyOnSO : 0;                

                // A row belongs to line i only if it has the same ItemCode, its BaseLineNumber
                // equals the line's BaseLine, and its OrderEntry equals the line's BaseEntry. Rows
                // missing any of these elements are skipped.
                List<XElement> binAllocations = xmlBinAllocation.Elements().Where(alloc => alloc.Element("ItemCode") != null && alloc.Element("ItemCode").Value == documentLine["ItemCode"].ToString()
                    && alloc.Element("BaseLineNumber") != null && alloc.Element("BaseLineNumber").Value == documentLine["BaseLine"].ToString()
                    && alloc.Element("OrderEntry") != null && alloc.Element("OrderEntry").Value == documentLine["BaseEntry"].ToString()).ToList();

                if (binAllocations != null && binAllocations.Count > 0)
                {
                    List<XElement> mergedBinAlloc = new List<XElement>();

                    // The row kind is judged from the first matched row only. That row must have
                    // SerialNumber, LotNumber and BatchNumber elements, or .Value throws.
                    bool isOnlyBin = string.IsNullOrEmpty(binAllocations.Select(e => e.Element("SerialNumber").Value).FirstOrDefault())
                        && string.IsNullOrEmpty(binAllocations.Select(e => e.Element("LotNumber").Value).FirstOrDefault())
                        && string.IsNullOrEmpty(binAllocations.Select(e => e.Element("BatchNumber").Value).FirstOrDefault());

                    // Rows with a real SnBEntry (not empty and not "0") merge by SnBEntry plus
                    // BinCode. All other rows merge by BinCode alone. For example, two rows in bin
                    // "A-01" with SnBEntry "0" and quantities 3 and 2 become one row with quantity
                    // 5.
                    binAllocations.ForEach(
                        e =>
                        {
                            string sSnBEntry = e.Element("SnBEntry") == null ? string.Empty : e.Element("SnBEntry").Value;
                            string sBinCode = e.Element("BinCode") == null ? string.Empty : e.Element("BinCode").Value;
                            var existing = !string.IsNullOrEmpty(sSnBEntry) && sSnBEntry != "0" ? mergedBinAlloc.Where(alloc => alloc.Element("SnBEntry") != null && alloc.Element("SnBEntry").Value == sSnBEntry 
                                 && alloc.Element("BinCode") != null && alloc.Element("BinCode").Value == sBinCode).FirstOrDefault() : mergedBinAlloc.Where(alloc => alloc.Element("BinCode") != null && alloc.Element("BinCode").Value == sBinCode).FirstOrDefault();
                            if (existing != null)
                            {
                                double prevQty, currQty;
                                if (double.TryParse(existing.Element("Quantity").Value, out prevQty) && double.TryParse(e.Element("Quantity").Value, out currQty))
                                {
                                    // The sum is written into the first row seen, which is also an
                                    // element of xmlBinAllocation. The later row is dropped from
                                    // the merged list.
                                    existing.Element("Quantity").Value = (prevQty + currQty).ToString();
                                    return;
                                }

                                // A merge where either quantity does not parse stops the whole
                                // document.
                                throw new Exception("Invalid quantity in bin allocation for item " + e.Element("ItemCode").Value);
                            }

                            mergedBinAlloc.Add(e);      
                        });

                    // Warehouse, item and base line are taken from the first merged row, and are
                    // only used to request new allocations.
                    string sWhsCode = mergedBinAlloc.Select(e => e.Element("WhsCode").Value).FirstOrDefault();
                    string sItemCode = mergedBinAlloc.Select(e => e.Element("ItemCode").Value).FirstOrDefault();
                    string baseLine = mergedBinAlloc.Select(e => e.Element("BaseLineNumber").Value).FirstOrDefault();

                    double qtyInPT = 0;
                    // Total picked quantity for the line. Every merged row needs a numeric
                    // Quantity.
                    mergedBinAlloc.ForEach(e => { qtyInPT += double.Parse(e.Element("Quantity").Value); });

                    if (isOnlyBin)
                    {
                        // Over flag
                        if (qtyInPT < QtyOnSO)
                        {
                            flagOver = true;
                            double remainder = QtyOnSO - qtyInPT;
                            List<string> overRemoveList = new List<string>();
                            
                            foreach (XElement e in mergedBinAlloc)
                            {
                                double originBinQty = double.Parse(e.Element("OnHandQty").Value);
                                double currBinQty = double.Parse(e.Element("Quantity").Value);
                                // Every bin that is touched is listed, including the one that
                                // finally covers the shortfall.
                                overRemoveList.Add(e.Element("BinAbsEntry").Value);

                                if (((originBinQty - currBinQty) >= remainder))
                                {
                                    e.Element("Quantity").Value = (currBinQty + remainder).ToString();
                                    remainder = 0;
                                    break;
                                }

                                e.Element("Quantity").Value = originBinQty.ToString();
                                remainder = remainder - (originBinQty - currBinQty);
                            }

                            if (remainder > 0)
                            {
                                // Whatever the existing bins cannot cover is handed to FillGap,
                                // together with the bins already used. FillGap may add rows to
                                // mergedBinAlloc.
                                this.FillGap(sItemCode, sWhsCode, baseLine, remainder, QtyOnSO, overRemoveList, ref mergedBinAlloc);
                            }
                        }

                        // Partially flag
                        if (qtyInPT > QtyOnSO)
                        {
                            flagPart = true;
                            double remainder = qtyInPT - QtyOnSO;
                            List<string> partRemoved = new List<string>();

                            foreach (XElement e in mergedBinAlloc)
                            {
                                if (remainder <= 0) // no need to be removed
                                    break;

                                double currBinQty = double.Parse(e.Element("Quantity").Value);
                                if (currBinQty > remainder)
                                {
                                    e.Element("Quantity").Value = (currBinQty - remainder).ToString();
                                    remainder = 0;
                                    break;
                                }

                                // Rows are only marked here. They are removed after the loop,
                                // because removing from a List during foreach throws.
                                partRemoved.Add(e.Element("BinAbsEntry").Value);
                                remainder = remainder - currBinQty;
                            }

                            if (partRemoved.Count > 0)
                            {
                                partRemoved.ForEach(e =>
                                {
                                    // Removal is by BinAbsEntry, taking the first row with that
                                    // value.
                                    XElement node = mergedBinAlloc.Where(m => m.Element("BinAbsEntry").Value == e).Select(m => m).FirstOrDefault();
                                    if (node != null)
                                        mergedBinAlloc.Remove(node);
                                });
                            }
                        }

                        // Both blocks compare against the unchanged qtyInPT, so at most one of
                        // them runs.
                        binAllocations = mergedBinAlloc;
                    }
                    else if (string.IsNullOrEmpty(binAllocations.Select(e => e.Element("BatchNumber").Value).FirstOrDefault()))
                    {
                        // Reached when the first row has a SerialNumber or LotNumber but no
                        // BatchNumber.
                        bool isSerial = !string.IsNullOrEmpty(binAllocations.Select(e => e.Element("SerialNumber").Value).FirstOrDefault());

                        int iLen = isSerial ? (documentLine["SerialNumbers"] as JArray).Count : (documentLine["BatchNumbers"] as JArray).Count;
                        
                        List<XElement> serialBinAlloc = new List<XElement>();

                        // Here the flags are only recorded. Quantities come from the line's own
                        // entries instead of being rescaled.
                        if (qtyInPT < QtyOnSO)
                            flagOver = true;

                        if (qtyInPT > QtyOnSO)
                            flagPart = true;

                        Dictionary<string, double> dicBatQty = new Dictionary<string, double>();

                        // Numbers with no existing row, mapped to their index j. Dictionary.Add
                        // throws if the same number appears twice in the line.
                        Dictionary<string, int> dicLstSnB = new Dictionary<string, int>();

                        for (int j = 0; j < iLen; j++)
                        {
                            JObject jobj = (documentLine["SerialNumbers"] as JArray)[j] as JObject;
                            // "usn_MfrSerialNumber" makes serials match on the manufacturer
                            // number. Any other setting uses the internal number.
                            string sSerNo = (uniqueSerialNo == "usn_MfrSerialNumber") ? jobj["ManufacturerSerialNumber"].ToString() : jobj["InternalSerialNumber"].ToString();
                            string strBatchID = jobj["BatchID"] == null ? string.Empty : jobj["BatchID"].ToString();

                            double currQty;
                            currQty = double.TryParse(jobj["Quantity"].ToString(), out currQty) ? currQty : 0;

                            // Entries without a serial number (serial items), or without a BatchID
                            // (lot items), are skipped.
                            if ((isSerial && !string.IsNullOrEmpty(sSerNo)) || (!isSerial && !string.IsNullOrEmpty(strBatchID)))
                            {
                                // Serial rows match on SerialNumber, and lot rows on LotNumber,
                                // both against the same sSerNo value.
                                XElement node = isSerial ? mergedBinAlloc.Where(e => e.Element("SerialNumber").Value == sSerNo).Select(e => e).FirstOrDefault() : mergedBinAlloc.Where(e => e.Element("LotNumber").Value == sSerNo).Select(e => e).FirstOrDefault();
                                if (node != null)
                                {
                                    // I decided to set 'j' (position/index of serialnumbers) to 'SerialAndBatchNumbersBaseLine' instead of using 'SnBEntry'.

                                    node.Add(new XElement("SerialAndBatchNumbersBaseLine") { Value = j.ToString() });

                                    if (uniqueSerialNo == "usn_None")
                                    {
                                        node.Element("Quantity").Value = currQty.ToString();
                                    }

                                    // Only rows matched to a line entry are kept. Rows of the line
                                    // that no entry names are left out of the result.
                                    serialBinAlloc.Add(node);
                                }
                                else
                                {
                                    // While validating pick ticket, retrieved 'sSerNo's are collected in a list and will be sent to XS to make new serial numbers (BinAlloc) as 'SnB's.

                                    dicLstSnB.Add(sSerNo, j);

                                    // 'currQTY' may be 0 when it is unique no constraint.
                                    dicBatQty.Add(sSerNo, currQty);
                                }
                            }
                        }

                        // Here's where new 'SnBEntry's are created.
                        if ((dicLstSnB.Count) > 0)
                        {
                            // Rows fetched for the unmatched numbers are appended to
                            // serialBinAlloc, each carrying its own index j.
                            AllocateNewSnB(sItemCode, sWhsCode, dicLstSnB, baseLine, isSerial, ref serialBinAlloc, uniqueSerialNo, dicBatQty);
                        }

                        // To make sure if there's no 'DocumentLinesBinAllocations' for the item with baseline.
                        if (serialBinAlloc == null || serialBinAlloc.Count == 0)
                        {
                            // Stops the document when neither matching nor fetching produced any
                            // row for the line.
                            throw new Exception("There's no Serial/Batch numbers allocated in line. Check if you assigned serial/lot in 945 or sales order.");
                        }

                        binAllocations = serialBinAlloc;
                    }
                    else
                    {
                        // Batch rows are matched against the line's BatchNumbers by BatchNumber.
                        int iLen = (documentLine["BatchNumbers"] as JArray).Count;

                        List<XElement> batchBinAlloc = new List<XElement>();

                        if (qtyInPT < QtyOnSO)
                            flagOver = true;

                        if (qtyInPT > QtyOnSO)
                            flagPart = true;

                        Dictionary<string, double> dicBatQty = new Dictionary<string, double>();

                        Dictionary<string, int> dicLstSnB = new Dictionary<string, int>();

                        for (int j = 0; j < iLen; j++)
                        {
                            JObject jobj = (documentLine["BatchNumbers"] as JArray)[j] as JObject;
                            string sBatchNo = jobj["BatchNumber"].ToString();

                            double currQty;
                            currQty = double.TryParse(jobj["Quantity"].ToString(), out currQty) ? currQty : 0;

                            if (!string.IsNullOrEmpty(sBatchNo))
                            {
                                XElement node = mergedBinAlloc.Where(e => e.Element("BatchNumber").Value == sBatchNo).Select(e => e).FirstOrDefault();
                                if (node != null)
                                {
                                    node.Add(new XElement("SerialAndBatchNumbersBaseLine") { Value = j.ToString() });
                                    // For batches, the matched row's quantity is always replaced
                                    // by the line entry's quantity, whatever the unique-serial
                                    // setting is.
                                    node.Element("Quantity").Value = currQty.ToString();

                                    batchBinAlloc.Add(node);
                                }
                                else
                                {
                                    // As with serials, a batch number repeated in the line makes
                                    // Dictionary.Add throw.
                                    dicLstSnB.Add(sBatchNo, j);
                                    dicBatQty.Add(sBatchNo, currQty);
                                }
                            }
                        }

                        // Here's where new 'SnBEntry's are created.
                        if ((dicLstSnB.Count) > 0)
                        {
                            AllocateNewSnB(sItemCode, sWhsCode, dicLstSnB, baseLine, false, ref batchBinAlloc, uniqueSerialNo, dicBatQty);
                        }

                        // To make sure if there's no 'DocumentLinesBinAllocations' for the item with baseline.
                        if (batchBinAlloc == null || batchBinAlloc.Count == 0)
                        {
                            throw new Exception("There's no Serial/Batch numbers allocated in line. Check if you assigned serial/lot in 945 or sales order.");
                        }

                        binAllocations = batchBinAlloc;
                    }

                    // Turns each chosen row into a JSON object for the document line.
                    JArray jArray = new JArray();
                    foreach (XElement binAllocation in binAllocations)
                    {
                        // BaseLineNumber is overwritten with i, the line's position in
                        // DocumentLines. This replaces the order base line used for matching
                        // above.
                        XElement baseLineNumber = binAllocation.Element("BaseLineNumber");
                        if (baseLineNumber != null)
                            baseLineNumber.Value = i.ToString();
                        else
                        {
                            XElement temp = new XElement("BaseLineNumber");
                            temp.Value = i.ToString();
                        }
                        
                        JObject binAllocationJobj = new JObject();
                        foreach ( var elm in binAllocation.Elements())
                        {
                            // Each child element becomes a property through SetBinAllocationValue,
                            // with the element name as the key.
                            SetBinAllocationValue(elm.Name.ToString(), elm.Value, binAllocationJobj);
                        }
                        if (binAllocationJobj["SerialAndBatchNumbersBaseLine"] == null || string.IsNullOrEmpty(binAllocationJobj["SerialAndBatchNumbersBaseLine"].ToString()))
                        {
                            // Rows not tied to a serial or batch entry, such as bin-only rows, get
                            // -1.
                            SetBinAllocationValue("SerialAndBatchNumbersBaseLine", "-1", binAllocationJobj);
                        }

                        jArray.Add(binAllocationJobj);
                    }

                    // JObject.Add throws if the line already has DocumentLinesBinAllocations, so a
                    // document can only be processed once.
                    documentLine.Add("DocumentLinesBinAllocations", jArray);
                }
            }

            // The flags cover all lines, so one message is logged per pick ticket, not per line.
            if (flagPart)
                LogTrace(string.Format("There may be quantities partially fulfilled to the pick ticket '{0}'.", sPickTicket));
            if (flagOver)
                LogTrace(string.Format("There may be quantities over fulfilled to the pick ticket '{0}'.", sPickTicket));

            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
        }
        #endregion
    }
}
