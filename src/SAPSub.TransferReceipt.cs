/*
 * Turns a stock transfer receipt message into Service Layer stock transfers posted against
 * existing inventory transfer requests, and holds the lookups used around that work.
 * CreateInventoryTransfer validates the message header and resolves the requests. It then rebuilds
 * the header from each request through CopyDocHeader and CopyValue, checks bin settings and lines,
 * and POSTs one transfer per request. Lookup helpers build OData queries against _sSLServer and
 * map codes, names or numbers to keys. GetLineNeedClose picks order lines whose single matching
 * message line has zero quantity, or, unless restricted, lines without exactly one match.
 * UpdateLineClosingOrder marks those lines closed on Orders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Dynamic;
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using Obdalia.Int.Platform.BSPPlugin;

namespace Obdalia.Int.Platform.BSPSAPB1SL
{
    public partial class SAPSub
    {
        /// <summary>
        /// Chooses which order lines to close by comparing them with the message lines. An order
        /// line whose ItemCode occurs once in jArrOriginLine is matched to message lines by
        /// ItemCode. When the code repeats, matching uses U_TRC_LNum, since ItemCode alone cannot
        /// tell those lines apart. A line with exactly one match is closed only if that match's
        /// Quantity is zero or unparseable. A line with zero or several matches is closed unless
        /// bProcess860ItemOnly is set.
        /// </summary>
        private JArray GetLineNeedClose(JArray jArrOriginLine, List<XmlNode> lstLineNode, bool bProcess860ItemOnly)
        {
            string sMethodName = "GetLineNeedClose()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            JArray jArrLineNeedClose = new JArray();
            // Distinct item codes, used only to derive the repeated codes on the next line.
            List<string> lstItemCode = jArrOriginLine.Select(jLine => jLine["ItemCode"].ToString()).Distinct().ToList();
            // Item codes occurring on more than one order line. Example: order lines with ItemCode
            // A, A, B give [A], so both A lines are matched by U_TRC_LNum and the B line by
            // ItemCode.
            List<string> lstItemCodeDuplicate = lstItemCode.Where(sItemCode => jArrOriginLine.Where(jLine => jLine["ItemCode"].ToString() == sItemCode).Count() > 1).Distinct().ToList();
            foreach (JObject jLine in jArrOriginLine)
            {
                // Exactly one matching message line is required here; a message line without
                // U_TRC_LNum yields null and so never equals the order line's text.
                if (lstLineNode.Where(xmlLineNode => (!lstItemCodeDuplicate.Contains(jLine["ItemCode"].ToString()))
                    ? (jLine["ItemCode"].ToString() == xmlLineNode["ItemCode"].InnerText)
                    : (jLine["U_TRC_LNum"].ToString() == xmlLineNode["U_TRC_LNum"]?.InnerText)).Count() == 1)
                {
                    // Only receives each parsed quantity inside the Sum lambda; its value
                    // afterwards is not used.
                    decimal dTempLineQty = new decimal();
                    // Same match as above, summing Quantity with missing or non-numeric values
                    // counted as zero. Example: a single match with Quantity 0 or "abc" sums to 0
                    // and the order line is closed; Quantity 5 leaves it open.
                    if (lstLineNode.Where(xmlLineNode => (!lstItemCodeDuplicate.Contains(jLine["ItemCode"].ToString()))
                        ? (jLine["ItemCode"].ToString() == xmlLineNode["ItemCode"].InnerText)
                        : (jLine["U_TRC_LNum"].ToString() == xmlLineNode["U_TRC_LNum"]?.InnerText))
                        .Sum(xmlLineNode => !decimal.TryParse(xmlLineNode["Quantity"]?.InnerText, out dTempLineQty) ? decimal.Zero : dTempLineQty) == decimal.Zero)
                    {
                        jArrLineNeedClose.Add(jLine);
                    }
                }
                else if (!bProcess860ItemOnly)
                {
                    // No match or an ambiguous match: the line is closed unless
                    // bProcess860ItemOnly limits closing to lines with one match.
                    jArrLineNeedClose.Add(jLine);
                }
            }

            LogMethodEnded(_sCLASS_NAME, sMethodName);
            return jArrLineNeedClose;
        }

        /// <summary>
        /// Builds a partial order document listing each line to close and hands it to UpdateOrder
        /// for the Orders entity with entry sDocEntry. A null list skips the update entirely. Lines
        /// already at bost_Close are left out, so a list where every line is already closed still
        /// sends an empty DocumentLines array.
        /// </summary>
        private void UpdateLineClosingOrder(string sDocEntry, JArray jArrLineNeedClose)
        {
            string sMethodName = "UpdateLineClosingOrder()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            JArray jArrDocLine = new JArray();
            JObject jDocument = new JObject();
            if (jArrLineNeedClose != null)
            {

                foreach (JObject jLine in jArrLineNeedClose)
                {
                    if (jLine["LineStatus"].ToString() != "bost_Close")
                    {
                        JObject jNewLine = new JObject();
                        // int.Parse throws if the stored LineNum is not an integer, ending the
                        // method before any update is sent.
                        SetJObjectValue(jNewLine, "LineNum", int.Parse(jLine["LineNum"].ToString()));
                        SetJObjectValue(jNewLine, "ItemCode", jLine["ItemCode"].ToString());
                        SetJObjectValue(jNewLine, "LineStatus", "bost_Close");
                        jArrDocLine.Add(jNewLine);
                    }
                }
                jDocument.Add("DocumentLines", jArrDocLine);
                // One update call for the whole document, made only after every line has been
                // collected.
                UpdateOrder(jDocument, sDocEntry, "Orders", false);
            }
            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        /// <summary>
        /// Creates one stock transfer per inventory transfer request referenced by the message.
        /// Without a PickIdNo, the header DocNum names a single request that must be open. With a
        /// PickIdNo, the lines' distinct BaseEntry values name the requests, and the pick list must
        /// exist and show picking progress. Any failure is logged, recorded as an Error status and
        /// rethrown.
        /// </summary>
        private void CreateInventoryTransfer(XmlNode xmlRequest)
        {
            string sMethodName = "CreateInventoryTransfer()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            // Hold the result of the latest POST; iDocNum stays -1 and sDocEntry empty until a
            // transfer is created.
            JObject jITRResult = null;
            int iDocNum = -1;
            string sDocEntry = "";
            try
            {
                //Extract  HEADER section 
				XmlNode xmlHeader = xmlRequest.SelectSingleNode("//Header");
				// The // path searches from the document root, so the first Header anywhere in the
				// document is used.
				XmlNode xToWh = xmlRequest.SelectSingleNode("//Header/ToWarehouse");
                XmlNode xDocNum = xmlRequest.SelectSingleNode("//Header/DocNum");

                //Extract LINE Section
                List<XmlNode> xLineList = xmlRequest.SelectNodes(string.Format("descendant::{0}", "Line")).Cast<XmlNode>().ToList();
                // Missing ToWarehouse or DocNum nodes become empty strings so the checks below can
                // report them.
                string vTOWhseCode = xToWh != null ? xToWh.InnerText : string.Empty;
                string vDocNum = xDocNum != null ? xDocNum.InnerText : string.Empty;
                string sPickIdNo = xmlHeader.SelectSingleNode("PickIdNo") != null ? xmlHeader.SelectSingleNode("PickIdNo").InnerText : string.Empty;
                // A non-empty PickIdNo switches the whole method into pick list mode.
                bool bUsePickTicket = !string.IsNullOrEmpty(sPickIdNo);
                List<string> lstITREntries = new List<string>();
                // Maps each request entry to its Service Layer document; later steps read requests
                // only through this map.
                Dictionary<string, XElement> dic_ITR = new Dictionary<string, XElement>();
                XElement oPick_ticket = null;
                if (string.IsNullOrEmpty(vTOWhseCode))
                {
                    throw new Exception("ToWarehouse field cannot be empty!");
                }
                // DocNum is required only without a pick list, since pick list mode takes the
                // requests from the lines' BaseEntry values.
                if (!bUsePickTicket && string.IsNullOrEmpty(vDocNum))
                {
                    throw new Exception("DocNum field cannot be empty!");
                }

                if (!bUsePickTicket)
                {
                    // Looks up by DocNum; null means not found or not an integer, which the status
                    // check below turns into an error.
                    XElement oITR = CheckInventoryTransferRequest(vDocNum);
                    if (oITR != null)
                    {
                        // The map is keyed by DocEntry rather than DocNum, so both modes share one
                        // key type.
                        string sITREntry = oITR.Element("DocEntry").Value;
                        lstITREntries.Add(sITREntry);
                        dic_ITR.Add(sITREntry, oITR);
                    }
                }
                else
                {
                    // Example: BaseEntry values 12, 12, 15 give [12, 15]. A line without BaseEntry
                    // contributes null, which makes the request lookup below throw.
                    lstITREntries = xLineList.Select(xmlLine => xmlLine["BaseEntry"]?.InnerText).Distinct().ToList();
                    oPick_ticket = CheckPickTicket(sPickIdNo);
                    foreach (string sITREntry in lstITREntries)
                    {
                        // Fetch by DocEntry; a non-integer entry throws here instead of returning
                        // null.
                        XElement oITR = CheckInventoryTransferRequest(sITREntry, true);
                        dic_ITR.Add(sITREntry, oITR);
                    }

                }
                if (!bUsePickTicket)
                {
                    if (dic_ITR == null || dic_ITR.Count == 0)
                    {
                        throw new Exception(string.Format("Error: Cannot find Inventory Transfer Request {0} in SAP.", vDocNum));
                    }
                    else if (dic_ITR[lstITREntries.First()].Element("DocumentStatus").Value != "bost_Open")
                    {
                        // Only the first entry is checked, which in DocNum mode is the only one.
                        throw new Exception(string.Format("Error: Inventory Transfer Request {0} is not in Open status in SAP.", vDocNum));
                    }
                }
                else
                {
                    if (oPick_ticket == null)
                    {
                        throw new Exception(string.Format("Error: Cannot find Pick List {0} in SAP.", sPickIdNo));
                    }
                    else if (oPick_ticket.Element("Status") != null && oPick_ticket.Element("Status").Value != "ps_Picked" && oPick_ticket.Element("Status").Value != "ps_PartiallyPicked" && oPick_ticket.Element("Status").Value != "ps_PartiallyDelivered")
                    {
                        // A present Status must be one of the three picking states.
                        throw new Exception(string.Format("Error: Pick List {0} is not in Picked or Partially picked or Partially Delivered status in SAP.", sPickIdNo));
                    }
                    else if (oPick_ticket.Element("Status") == null)
                    {
                        // Without a Status element, one pick list line with PickedQuantity above
                        // zero is enough; non-numeric quantities count as zero.
                        bool blnOneLinePicked = false;
                        foreach (XElement ele in oPick_ticket.Elements("PickListsLines"))
                        {
                            decimal dPickedQty;
                            if (!decimal.TryParse(ele.Element("PickedQuantity").Value, out dPickedQty))
                            {
                                dPickedQty = decimal.Zero;
                            }
                            if (dPickedQty > decimal.Zero)
                            {
                                blnOneLinePicked = true;
                                break;
                            }
                        }
                        if (!blnOneLinePicked)
                        {
                            throw new Exception(string.Format("Error: Pick List {0} is not in Picked or Partially picked or Partially Delivered status in SAP.", sPickIdNo));
                        }
                    }
                    // Confirms a request was stored for every entry before any transfer is posted.
                    foreach (string sITREntry in lstITREntries)
                    {
                        if (!dic_ITR.Keys.Contains(sITREntry))
                        {
                            throw new Exception(string.Format("Error: Cannot find Inventory Transfer Request by entry {0} in SAP.", sITREntry));
                        }
                    }
                }
                //Check config settings to see if we need to use partner level configSettings
                GetPartnerLevelConfigSettings(xToWh.InnerText, "Warehouse Stock Transfer Receipt Advice");
                _oConfigSettings.GetBoolValue("UsePartnerLevelSettings", false);
                // Passed to CheckInventoryTransferLines for each request.
                bool bUpdateLotNumber = _oConfigSettings.GetBoolValue("OverrideLotsAllocatedOnTransferRequest", false);
                bool bEnableBinAllocation = _oConfigSettings.GetBoolValue("EnableBinAllocation", false);

                // CheckWHS writes the from warehouse's bin setting into the first flag and the to
                // warehouse's into the second. A warehouse it does not get back leaves the
                // previous request's value in place.
                bool bBothWhDisableBinLocation = false;
                bool bOneWhEnableBinLocation = false;
                // Untouched copy of the incoming header. Each request starts from a fresh clone of
                // it, so fields CopyDocHeader writes for one request do not carry into the next.
                XmlNode xmlHeaderOrig = xmlHeader.CloneNode(true);
                foreach (string sITREntry in lstITREntries)
                {
                    JObject jITR = new JObject();
                    List<XmlNode> xLineList_ITR = new List<XmlNode>();
                    if (bUsePickTicket)
                    {
                        // In pick list mode only lines whose BaseEntry equals this entry go into
                        // its transfer; otherwise every line belongs to the single request.
                        xLineList_ITR = xLineList.Where(xmlLine => xmlLine["BaseEntry"].InnerText == sITREntry).ToList();
                    }
                    else
                    {
                        xLineList_ITR = xLineList;
                    }
                    XElement oITR = dic_ITR[sITREntry];
                    XmlNode xmlHeaderNew = xmlHeaderOrig.CloneNode(true);
                    // The clone takes the current header's place in the document, so the document
                    // holds one header for the request being built.
                    xmlHeader.ParentNode.ReplaceChild(xmlHeaderNew, xmlHeader);
                    xmlHeader = xmlHeaderNew;
                    //Set header level information
                    CopyDocHeader(oITR, xmlHeader);
                    ProcessHeader(xmlHeader, "Warehouse Stock Transfer Receipt Advice", jITR, null, "", false);
                    // Reads the warehouses from the rebuilt header, so a ToWarehouse from the
                    // request replaces the one in the message.
                    CheckWHS(xmlHeader.SelectSingleNode("FromWarehouse").InnerText, xmlHeader.SelectSingleNode("ToWarehouse").InnerText, ref bBothWhDisableBinLocation, ref bOneWhEnableBinLocation);
                    CheckInventoryTransferLines(oITR, xLineList_ITR, bUpdateLotNumber, bUsePickTicket, oPick_ticket, bBothWhDisableBinLocation, bOneWhEnableBinLocation);
                    ProcessLines(xmlHeader, xLineList_ITR, jITR, "Warehouse Stock Transfer Receipt Advice", "", "", false, "", null, false, null, null);
                    // Records whether lots were changed on the request so a failed POST can undo
                    // them.
                    bool bLotsUpdated = false;
                    try
                    {
                        // Lot updates run only when the shared _dicITRLotsUpdate has entries.
                        if (_dicITRLotsUpdate != null && _dicITRLotsUpdate.Keys.Count > 0)
                        {
                            UpdateITRLots(oITR.Elements("StockTransferLines").ToList(), sITREntry);
                            bLotsUpdated = true;
                        }
                    }
                    catch(Exception ex)
                    {
                        // The message uses the DocNum from the input header, which is empty in
                        // pick list mode when none was sent.
                        throw new Exception(string.Format("Error: Fail to update lots for Inventory Transfer Request '{0}'. {1}", vDocNum, ex.Message));
                    }
                    string sURL = string.Format("https://{0}/b1s/v1/{1}", _sSLServer, "StockTransfers");
                    try
                    {
                        // Each request is posted on its own, so a failure on a later request
                        // leaves earlier transfers created and their Info statuses in
                        // _ResponseStatusList.
                        jITRResult = SendDocumentRequest(sURL, jITR, "POST", false);
                        if (jITRResult != null)
                        {
                            iDocNum = int.Parse(jITRResult["DocNum"].ToString());
                            sDocEntry = jITRResult["DocEntry"].ToString();

                        }
                        else
                        {
                            throw new Exception("Inventory Trnasfer creation failed!");
                        }
                    }
                    catch (Exception ex)
                    {
                        if (bLotsUpdated)
                        {
                            // Undoes lot changes for this request only; lots of earlier requests
                            // stay as posted.
                            RollBackITRLots(oITR.Elements("StockTransferLines").ToList(), sITREntry);
                        }
                        throw ex;
                    }
                    WriteDocWarningMessage(_WarningMessageList, "Warehouse Stock Transfer Receipt Advice", sDocEntry, iDocNum.ToString());
                    // One Info status per created transfer, carrying its DocEntry and DocNum.
                    _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Info, "Status OK", TransactionMode.Export, "Warehouse Stock Transfer Receipt Advice", sDocEntry, iDocNum.ToString(), Index));
                }
            }
            catch (Exception ex)
            {
                LogException(ex);
                // Prefers the inner exception's message when there is one, so the status shows the
                // underlying cause.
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

            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        /// <summary>
        /// Check if InventoryTransferRequest is available in SAP and if it has expected status
        /// </summary>
        /// <param name="docNum"></param>
        /// <param name="bUseDocEntry"></param>
        /// <returns></returns>
        private XElement CheckInventoryTransferRequest(string docNum, bool bUseDocEntry = false)
        {
            // Resolves a request to its full document. Given a DocNum, it first runs a filtered
            // query for DocEntry and then fetches by that key. Example: DocNum 1001 queries
            // InventoryTransferRequests?$filter=DocNum eq 1001&$select=DocEntry, and a returned
            // DocEntry 57 leads to InventoryTransferRequests(57). Returns null when the DocNum is
            // not an integer or no DocEntry comes back, and throws when the entry is not an
            // integer.
            string sMethodName = "CheckInventoryTransferRequest()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            string sDocEntry = string.Empty;
            int iKey;
            if (!bUseDocEntry)
            {
                // Parsing to int before building the URL keeps the filter a plain number.
                if (!int.TryParse(docNum, NumberStyles.Integer, CultureInfo.InvariantCulture, out iKey))
                {
                    return null;
                }
                string strSQLInventoryTransferRequest = @"https://" + _sSLServer + @"/b1s/v1/InventoryTransferRequests?$filter=DocNum eq " + iKey.ToString(CultureInfo.InvariantCulture) + "&$select=DocEntry";
                XElement oityXEle = GetXElementBySL(strSQLInventoryTransferRequest, "InventoryTransferRequest");
                // Element takes the first value element, so only the first request is used if
                // several share the DocNum.
                if (oityXEle.Element("value")?.Element("DocEntry") != null)
                {
                    sDocEntry = oityXEle.Element("value").Element("DocEntry").Value;
                }
                else
                {
                    return null;
                }
            }
            else
            {
                sDocEntry = docNum;
            }

            // Entries passed directly in pick list mode are checked here; an unparseable one
            // throws rather than returning null.
            if (!int.TryParse(sDocEntry, NumberStyles.Integer, CultureInfo.InvariantCulture, out iKey))
            {
                throw new Exception(string.Format("Error: Cannot find Inventory Transfer Request by entry {0} in SAP.", sDocEntry));
            }
            string strSQLITRDocEntry = @"https://" + _sSLServer + @"/b1s/v1/InventoryTransferRequests(" + iKey.ToString(CultureInfo.InvariantCulture) + ")";
            XElement oItrXEle = GetXElementBySL(strSQLITRDocEntry, "InventoryTransferRequest");

            LogMethodEnded(_sCLASS_NAME, sMethodName);
            return oItrXEle;
        }

        /// <summary>
        /// Fetches the pick list by its numeric key. A PickIdNo that is not an integer returns
        /// null, which CreateInventoryTransfer reports as a missing pick list.
        /// </summary>
        private XElement CheckPickTicket(string pickIdNo)
        {
            string sMethodName = "CheckPickTicket()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            int iPickEntry;
            if (!int.TryParse(pickIdNo, NumberStyles.Integer, CultureInfo.InvariantCulture, out iPickEntry))
            {
                LogMethodEnded(_sCLASS_NAME, sMethodName);
                return null;
            }
            string strSQL = @"https://" + _sSLServer + @"/b1s/v1/PickLists(" + iPickEntry.ToString(CultureInfo.InvariantCulture) + ")";
            XElement oItrXEle = GetXElementBySL(strSQL, "InventoryTransferRequest");

            LogMethodEnded(_sCLASS_NAME, sMethodName);
            return oItrXEle;
        }


        /// <summary>
        /// Maps serial numbers to their system numbers with one OR'ed OData filter. Single quotes
        /// are doubled to escape them inside OData string literals, and a null entry becomes an
        /// empty literal. Example: ["A1", "O'B"] gives SerialNumber eq 'A1' or SerialNumber eq
        /// 'O''B'. When a serial number is returned more than once, the first SystemNumber is kept.
        /// </summary>
        private Dictionary<string, string> GetSerNos(List<string> sers)
        {
            string sMethodName = "GetSerNos()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            Dictionary<string, string> retDic = new Dictionary<string, string>();
            string sFilter = string.Empty;
            foreach (string ser in sers)
            {
                // An empty filter marks the first term, which gets no leading or.
                if (string.IsNullOrEmpty(sFilter))
                {
                    sFilter = string.Concat("SerialNumber eq '", ser?.Replace("'", "''"), "'");
                }
                else
                {
                    sFilter = string.Concat(sFilter, " or SerialNumber eq '", ser?.Replace("'", "''"), "'");
                }
            }
            string sSQL = string.Concat(@"https://", _sSLServer, @"/b1s/v1/SerialNumberDetails?$filter=", sFilter, @"&$select=SerialNumber,SystemNumber");
            XElement oSerNoXEle = GetXElementBySL(sSQL, "SerialNumberDetails");
            if (oSerNoXEle != null && oSerNoXEle.Elements("value") != null)
            {
                foreach (XElement xEle in oSerNoXEle.Elements("value"))
                {
                    string key = xEle.Element("SerialNumber").Value;
                    string value = xEle.Element("SystemNumber").Value;
                    if (!retDic.Keys.Contains(key))
                    {
                        retDic.Add(key, value);
                    }
                }
            }
            LogMethodEnded(_sCLASS_NAME, sMethodName);
            return retDic;
        }


        /// <summary>
        /// Same pattern as GetSerNos over BatchNumberDetails, mapping each Batch to its
        /// SystemNumber; the first row per batch wins.
        /// </summary>
        private Dictionary<string, string> GetBatNos(List<string> bats)
        {
            string sMethodName = "GetBatchNos()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            Dictionary<string, string> retDic = new Dictionary<string, string>();
            string sFilter = string.Empty;
            foreach (string ser in bats)
            {
                if (string.IsNullOrEmpty(sFilter))
                {
                    sFilter = string.Concat("Batch eq '", ser?.Replace("'", "''"), "'");
                }
                else
                {
                    sFilter = string.Concat(sFilter, " or Batch eq '", ser?.Replace("'", "''"), "'");
                }
            }
            string sSQL = string.Concat(@"https://", _sSLServer, @"/b1s/v1/BatchNumberDetails?$filter=", sFilter, @"&$select=Batch,SystemNumber");
            XElement oSerNoXEle = GetXElementBySL(sSQL, "SerialNumberDetails");
            if (oSerNoXEle != null && oSerNoXEle.Elements("value") != null)
            {
                foreach (XElement xEle in oSerNoXEle.Elements("value"))
                {
                    string key = xEle.Element("Batch").Value;
                    string value = xEle.Element("SystemNumber").Value;
                    if (!retDic.Keys.Contains(key))
                    {
                        retDic.Add(key, value);
                    }
                }
            }
            LogMethodEnded(_sCLASS_NAME, sMethodName);
            return retDic;
        }

        /// <summary>
        /// Same pattern over BinLocations, mapping each BinCode to its AbsEntry; codes the server
        /// does not return are absent from the result.
        /// </summary>
        private Dictionary<string, string> GetBinLocations(List<string> binCodes)
        {
            string sMethodName = "GetBinLocations()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            Dictionary<string, string> retDic = new Dictionary<string, string>();
            string sFilter = string.Empty;
            foreach (string binCode in binCodes)
            {
                if (string.IsNullOrEmpty(sFilter))
                {
                    sFilter = string.Concat("BinCode eq '", binCode?.Replace("'", "''"), "'");
                }
                else
                {
                    sFilter = string.Concat(sFilter, " or BinCode eq '", binCode?.Replace("'", "''"), "'");
                }
            }
            string sSQL = string.Concat(@"https://", _sSLServer, @"/b1s/v1/BinLocations?$filter=", sFilter, @"&$select=AbsEntry,BinCode");
            XElement oSerNoXEle = GetXElementBySL(sSQL, "BinLocations");
            if (oSerNoXEle != null && oSerNoXEle.Elements("value") != null)
            {


                foreach (XElement xEle in oSerNoXEle.Elements("value"))
                {
                    string key = xEle.Element("BinCode").Value;
                    string value = xEle.Element("AbsEntry").Value;
                    if (!retDic.Keys.Contains(key))
                    {
                        retDic.Add(key, value);
                    }
                }
            }
            LogMethodEnded(_sCLASS_NAME, sMethodName);
            return retDic;
        }

        /// <summary>
        /// Reads EnableBinLocations for both warehouses in one query and writes tYES as true,
        /// anything else as false, into bFromBin and bToBin. A flag is written only when its
        /// warehouse and field come back, otherwise the caller's value stays. When both codes are
        /// equal, the same row sets both flags.
        /// </summary>
        private void CheckWHS(string fromCode, string toCode, ref bool bFromBin, ref bool bToBin)
        {
            string sMethodName = "CheckWHS()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            // Quotes in the codes are doubled so they stay inside the OData string literals.
            string sSQL = string.Concat(@"https://", _sSLServer, @"/b1s/v1/Warehouses?$filter=WarehouseCode eq '" + fromCode?.Replace("'", "''") + "' or WarehouseCode eq '" + toCode?.Replace("'", "''") + "'", @"&$select=WarehouseCode,EnableBinLocations");
            XElement oSerNoXEle = GetXElementBySL(sSQL, "Warehouses");
            if (oSerNoXEle != null && oSerNoXEle.Elements("value") != null)
            {
                // Matching by code assigns each row to the right flag whatever order the server
                // returns them in.
                XElement fromEle = oSerNoXEle.Elements("value").Where(e => e.Element("WarehouseCode").Value == fromCode).FirstOrDefault();
                XElement toEle = oSerNoXEle.Elements("value").Where(e => e.Element("WarehouseCode").Value == toCode).FirstOrDefault();
                if (fromEle != null && fromEle.Element("EnableBinLocations") != null)
                {
                    bFromBin = fromEle.Element("EnableBinLocations").Value == "tYES";
                }
                if (toEle != null && toEle.Element("EnableBinLocations") != null)
                {
                    bToBin = toEle.Element("EnableBinLocations").Value == "tYES";
                }
            }
            LogMethodEnded(_sCLASS_NAME, sMethodName);
            return;
        }

        /// <summary>
        /// Resolves a price list name to its PriceListNo; returns null when no list matches and the
        /// first one when several do.
        /// </summary>
        private string GetPriceListIDByName(string name)
        {
            string sMethodName = "GetPriceListIDByName()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            string strSQLPriceList = @"https://" + _sSLServer + @"/b1s/v1/PriceLists?$filter=PriceListName eq '" + name?.Replace("'", "''") + "'&$select=PriceListNo,PriceListName";
            XElement xPriceList = GetXElementBySL(strSQLPriceList, "PriceList");
            string result = xPriceList.Element("value")?.Element("PriceListNo")?.Value;

            LogMethodEnded(_sCLASS_NAME, sMethodName);
            return result;
        }
        /// <summary>
        /// Resolves a sales employee name to its SalesEmployeeCode; returns null when none matches
        /// and the first one when several do.
        /// </summary>
        private string GetSalesPersonIDByName(string name)
        {
            string sMethodName = "GetSalesPersonIDByName()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            string strSQLSalesEmployee = @"https://" + _sSLServer + @"/b1s/v1/SalesPersons?$filter=SalesEmployeeName eq '" + name?.Replace("'", "''") + "'&$select=SalesEmployeeCode,SalesEmployeeName";
            XElement xSalesEmployee = GetXElementBySL(strSQLSalesEmployee, "SalesEmployee");
            string result = xSalesEmployee.Element("value")?.Element("SalesEmployeeCode")?.Value;

            LogMethodEnded(_sCLASS_NAME, sMethodName);
            return result;
        }
        /// <summary>
        /// Fills a header field from the request only when the header lacks it or has it empty and
        /// the request's value is non-empty, so an existing non-empty header value wins. A missing
        /// field is created and appended at the end of the header.
        /// </summary>
        private void CopyValue(XElement itr, XmlNode xHeader, string fieldName)
        {
            string sMethodName = "CopyValue()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            XElement oVar = itr.Element(fieldName);
            XmlNode ele = xHeader.SelectSingleNode(fieldName);
            if (ele == null || string.IsNullOrEmpty(ele.InnerText))
            {
                if (oVar != null && !string.IsNullOrEmpty(oVar.Value))
                {
                    if (ele != null)
                    {
                        ele.InnerText = oVar.Value;
                    }
                    else
                    {
                        // Created through the header's owning XmlDocument so it can be appended to
                        // the header.
                        XmlNode newEle = xHeader.OwnerDocument.CreateNode(XmlNodeType.Element, fieldName, null);
                        newEle.InnerText = oVar.Value;
                        xHeader.AppendChild(newEle);
                    }
                }
            }
            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }
        /// <summary>
        /// Merges a request document into the message header in place. Partner fields are copied
        /// only when the header has no CardCode. ToWarehouse from the request overwrites the
        /// header's, and SalesPersonCode and PriceList go through name lookups. Other fields fill
        /// gaps, excluded fields the request carries are removed from the header, and PickIdNo is
        /// removed if present.
        /// </summary>
        private void CopyDocHeader(XElement itr, XmlNode xHeader)
        {
            string sMethodName = "CopyDocHeader()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            // Request fields that must not flow into the new transfer; a header node of one of
            // these is deleted, but only when the request also has that field.
            List<string> excludeHeaderList = new List<string> {"DocEntry", "FolioPrefixString", "FolioNumber", "AuthorizationStatus", "Series" , "Printed",
                "DocDate", "Reference1", "Reference2", "CreationDate", "UpdateDate", "TransNum", "DocNum", "DocObjectCode",
                "DocumentStatus", "PointOfIssueCode","Letter","FolioNumberFrom","FolioNumberTo","StockTransfer_ApprovalRequests","StockTransferLines","StockTransferTaxExtension" };

            // Partner fields are handled only by the CardCode block below and skipped in the loop,
            // so they never overwrite header values.
            List<string> updateHeaderList = new List<string>() { "CardCode", "CardName", "Address", "ContactPerson", "ShipToCode" };

            XElement headerCardCode = itr.Element("CardCode");
            XmlNode headerCardCodeNode = xHeader.SelectSingleNode("CardCode");
            XmlNode xPick_ticket = xHeader.SelectSingleNode("PickIdNo");
            // Copies partner fields only when the message names no business partner; even then,
            // each field is filled only if blank.
            if (headerCardCodeNode == null || string.IsNullOrEmpty(headerCardCodeNode.InnerText))
            {
                CopyValue(itr, xHeader, "CardCode");
                CopyValue(itr, xHeader, "CardName");
                CopyValue(itr, xHeader, "Address");
                CopyValue(itr, xHeader, "ContactPerson");
                CopyValue(itr, xHeader, "ShipToCode");
            }

            if (xPick_ticket != null)
            {
                // Removed before ProcessHeader reads the header.
                xHeader.RemoveChild(xPick_ticket);
            }
            foreach (XElement ele in itr.Elements())
            {
                string eleName = ele.Name.ToString();
                XmlNode xa = xHeader.SelectSingleNode(eleName);
                if (!updateHeaderList.Contains(eleName))
                {
                    // The request's ToWarehouse replaces the header's; when the header lacks the
                    // node, the field falls through to the generic branch below and is appended.
                    if (eleName=="ToWarehouse" && xa != null)
                    {
                        xa.InnerText = ele.Value;
                    }
                    else if (eleName == "SalesPersonCode")
                    {
                        // With a header value and a non-empty request value, the header text is
                        // looked up as a sales employee name and replaced by the code found. If no
                        // employee matches, the request's code is used instead.
                        if (xa != null && !string.IsNullOrEmpty(ele.Value))
                        {
                            string salespersonCode = GetSalesPersonIDByName(xa.InnerText);
                            if (!string.IsNullOrEmpty(salespersonCode))
                            {
                                xa.InnerText = salespersonCode;
                            }
                            else
                            {
                                xa.InnerText = ele.Value;
                            }
                        }
                        else if (xa != null)
                        {
                            // An empty request value still overwrites the header's text.
                            xa.InnerText = ele.Value;
                        }
                        else
                        {
                            // A header without the node gets the request's value appended, even
                            // when it is empty.
                            XmlNode newEle = xHeader.OwnerDocument.CreateNode(XmlNodeType.Element, eleName, null);
                            newEle.InnerText = ele.Value;
                            xHeader.AppendChild(newEle);
                        }
                    }
                    else if (eleName == "PriceList")
                    {
                        // Same treatment as SalesPersonCode, but the header text is looked up as a
                        // price list name.
                        if (xa != null && !string.IsNullOrEmpty(ele.Value))
                        {
                            string salespersonCode = GetPriceListIDByName(xa.InnerText);
                            if (!string.IsNullOrEmpty(salespersonCode))
                            {
                                xa.InnerText = salespersonCode;
                            }
                            else
                            {
                                xa.InnerText = ele.Value;
                            }
                        }
                        else if (xa != null)
                        {
                            xa.InnerText = ele.Value;
                        }
                        else
                        {
                            XmlNode newEle = xHeader.OwnerDocument.CreateNode(XmlNodeType.Element, eleName, null);
                            newEle.InnerText = ele.Value;
                            xHeader.AppendChild(newEle);
                        }
                    }
                    else if (!excludeHeaderList.Contains(eleName) && !string.IsNullOrEmpty(ele.Value))
                    {
                        // Generic fields only fill gaps: a non-empty header value is kept, a blank
                        // one is filled and a missing one is appended.
                        if (xa != null && string.IsNullOrEmpty(xa.InnerText))
                        {
                            xa.InnerText = ele.Value;
                        }
                        else if (xa == null)
                        {
                            XmlNode newEle = xHeader.OwnerDocument.CreateNode(XmlNodeType.Element, eleName, null);
                            newEle.InnerText = ele.Value;
                            xHeader.AppendChild(newEle);
                        }
                    }
                    else if (excludeHeaderList.Contains(eleName) && xa != null)
                    {
                        // An excluded field is removed from the header whenever the request has
                        // that element, even with an empty value.
                        xHeader.RemoveChild(xa);
                    }
                }
            }
            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }
    }
}
