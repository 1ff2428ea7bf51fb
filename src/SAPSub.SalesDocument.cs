/*
 * Builds SAP Business One sales documents (orders, quotations or drafts) through the Service Layer
 * from an XML request, and attaches serial, batch and special-line data to document lines.
 * CreateSalesDocument turns the request's Header and Line nodes into one JSON body, posts it, and
 * reports the new DocEntry and DocNum through its ref parameters. It takes a list of text and
 * subtotal lines of the kind GetSpecialLines pulls out of the request; once the document exists,
 * InsertSpecialLines places them after their matching created lines and PATCHes them on.
 * QueryLotBySalesOrder reads an order's lot allocations, and SetLotSerNumber uses those allocation
 * nodes to fill a delivery line's quantity. SetLotSerNumber takes up allocations from a list
 * shared across calls, and GetUniqueSerialNo supplies the company setting that decides which
 * serial field it matches on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Obdalia.Int.Platform.BSPPlugin;



using static Obdalia.Int.Platform.BSPSAPB1SL.SAPConst;

namespace Obdalia.Int.Platform.BSPSAPB1SL
{
    public partial class SAPSub
    {
        #region Service Layer Method
        /// <summary>
        /// Returns the company's UniqueSerialNo admin setting as text, or null when the response
        /// has no such property; SetLotSerNumber compares this value with the "usn_..." strings.
        /// </summary>
        private string GetUniqueSerialNo() {
            const string METHOD_NAME = nameof(GetUniqueSerialNo) + "()";
            LogMethodStarted(_sCLASS_NAME, METHOD_NAME);
            var url = "https://" + _sSLServer + "/b1s/v1/CompanyService_GetAdminInfo";
            // The admin-info action is called with POST and no request body.
            JObject result = CallSLApiGetJObj(url, null, "POST");
            LogMethodEnded(_sCLASS_NAME, METHOD_NAME);
            if (result["UniqueSerialNo"] != null) {
                return result["UniqueSerialNo"].ToString();
            }
            return null;
        }

        /// <param name="line">Out Delivery line . The args need setlot numbers into it</param>
        /// <param name="matchArr">Need to set to Out delivery line . Sales Order Line's Lots Allocation Data. Lot Nubmer ,Quantity etc.</param>
        /// <param name="qtyNeed">Out Delivery Line's Quantity</param>
        private void SetLotSerNumber(JObject line, XmlNode[] matchArr, double qtyNeed, List<XmlNode> LotList, string LotSerorBatch, string uniqueSerialNo, double qtyPerUoM = 1) {
            const string METHOD_NAME = nameof(SetLotSerNumber) + "()";
            LogMethodStarted(_sCLASS_NAME, METHOD_NAME);
            // With no allocation nodes the line is left as is and gets no SerialNumbers or
            // BatchNumbers key at all.
            if (matchArr == null || matchArr.Length == 0)
                return;
            // jarr gets one entry per allocation node used; serOrBatch names the line property it
            // is stored under, and the last processed node sets it.
            JArray jarr = new JArray();
            string serOrBatch = "";
            // The item's serial records are fetched once per call and only used to look up
            // SystemSerialNumber for serial-managed nodes.
            var SysSerialNumList = GetSysSerialNumList(line["ItemCode"].ToString());
            foreach (XmlNode Ser in matchArr) {
                JObject lat = new JObject();
                // "LotSer" marks a serial-managed item; any other value takes the batch path,
                // which expects a BatchNumber child on each node.
                if (LotSerorBatch.Equals("LotSer")) {
                    if (Ser["SerialNumber"] != null) {
                        // The node's SerialNumber goes to the manufacturer serial field only when
                        // the company uses usn_MfrSerialNumber; every other setting writes it as
                        // the internal serial number.
                        if (uniqueSerialNo.Equals("usn_MfrSerialNumber")) {
                            SetJObjectValue(lat, "ManufacturerSerialNumber", Ser["SerialNumber"].InnerText);
                            LogTrace("assign ManufacturerSerialNumber finish. ManufacturerSerialNumber:" + Ser["SerialNumber"].InnerText);
                        }
                        else {
                            SetJObjectValue(lat, "InternalSerialNumber", Ser["SerialNumber"].InnerText);
                            LogTrace("assign InternalSerialNumber finish. InternalSerialNumber:" + Ser["SerialNumber"].InnerText);
                        }

                    }
                    if (Ser["LotNumber"] != null) {
                        lat.Add("BatchID", Ser["LotNumber"].InnerText);
                    }
                    string SystemNumberSer = null;
                    // The key used to find the system number follows the uniqueness setting: the
                    // serial for usn_MfrSerialNumber and usn_SerialNumber, the lot for
                    // usn_LotNumber. The first matching record wins, and with no match
                    // SystemSerialNumber is simply not set.
                    if (uniqueSerialNo.Equals("usn_MfrSerialNumber") || uniqueSerialNo.Equals("usn_SerialNumber")) {
                        if (Ser["SerialNumber"] != null) {
                            SystemNumberSer = (from s in SysSerialNumList.Elements()
                                               where s.Element("SerialNumber").Value.Equals(Ser["SerialNumber"].InnerText.ToString())
                                               select s.Element("SystemNumber").Value).FirstOrDefault();
                        }
                    }
                    else if (uniqueSerialNo.Equals("usn_LotNumber")) {
                        if (Ser["LotNumber"] != null)
                            SystemNumberSer = (from s in SysSerialNumList.Elements()
                                               where s.Element("LotNumber").Value.Equals(Ser["LotNumber"].InnerText.ToString())
                                               select s.Element("SystemNumber").Value).FirstOrDefault();
                    }
                    else if (uniqueSerialNo.Equals("usn_None")) {
                        // Under usn_None a node lacking SerialNumber or LotNumber treats that
                        // field as a wildcard, so a node with neither takes the first record of
                        // the item.
                        SystemNumberSer = (from s in SysSerialNumList.Elements()
                                           where (Ser["SerialNumber"] == null || s.Element("SerialNumber").Value.Equals(Ser["SerialNumber"].InnerText.ToString())) && (Ser["LotNumber"] == null || s.Element("LotNumber").Value.Equals(Ser["LotNumber"].InnerText.ToString()))
                                           select s.Element("SystemNumber").Value).FirstOrDefault();
                    }
                    if (!String.IsNullOrEmpty(SystemNumberSer))
                        SetJObjectValue(lat, "SystemSerialNumber", SystemNumberSer);

                    serOrBatch = "SerialNumbers";
                }
                else {
                    // Batch entries carry only the batch number and the quantity added below.
                    lat.Add("BatchNumber", Ser["BatchNumber"].InnerText);
                    serOrBatch = "BatchNumbers";
                }

                // A node without Quantity counts as one unit. Quantities are scaled into line
                // units by qtyPerUoM, e.g. Quantity 3 with qtyPerUoM 12 gives 36.
                double rightHere = 1.0;
                if (Ser["Quantity"] != null) {

                    rightHere = double.Parse(Ser["Quantity"].InnerText) * qtyPerUoM;
                }
                // An exact fit takes the whole node, so it is removed from LotList and later lines
                // of the same order cannot take it again.
                if (rightHere == qtyNeed) {
                    LotList.Remove(Ser);
                    lat.Add("Quantity", rightHere);
                    qtyNeed = 0.0;
                }
                else if (rightHere > qtyNeed) {
                    // A larger node stays in LotList with its remainder converted back to
                    // allocation units: 36 available, 24 needed, qtyPerUoM 12 leaves Quantity 1
                    // and writes 24 to the line.
                    Ser["Quantity"].InnerText = ((rightHere - qtyNeed) / qtyPerUoM).ToString();
                    lat.Add("Quantity", qtyNeed);
                    qtyNeed = 0.0;
                }
                else if (rightHere < qtyNeed) {
                    // A smaller node is taken whole and removed, and the rest of the need carries
                    // on to the next node: need 10 with nodes of 4 and 8 gives entries 4 and 6,
                    // leaving 2 on the second node.
                    LotList.Remove(Ser);
                    lat.Add("Quantity", rightHere);
                    qtyNeed -= rightHere;
                }
                jarr.Add(lat);
                // Stops once the need is met, leaving later nodes untouched; if the nodes run out
                // first, the line gets only what they held.
                if (qtyNeed == 0)
                    break;
            }
            // JObject.Add throws when the key already exists, so this method should run at most
            // once per line.
            line.Add(serOrBatch, jarr);
            LogMethodEnded(_sCLASS_NAME, METHOD_NAME);
        }

        private XElement GetSysSerialNumList(string ItemCode) {
            const string METHOD_NAME = nameof(GetSysSerialNumList) + "()";
            LogMethodStarted(_sCLASS_NAME, METHOD_NAME);
            // Single quotes in the item code are doubled to keep the OData string literal intact.
            // The returned element's children hold SerialNumber, LotNumber and SystemNumber
            // elements, which SetLotSerNumber queries.
            var url = string.Format("https://" + _sSLServer + "/b1s/v1/SerialNumberDetails?$filter=ItemCode eq '{0}'&$format=json", ItemCode?.Replace("'", "''"));
            LogTrace("GetSysSerialNumList:" + url);
            XElement result = GetXElementBySL(url, "Pricelist");
            LogMethodEnded(_sCLASS_NAME, METHOD_NAME);
            return result;
        }

        private void SetSerialNumber(string LotNumber, string SerialNumber, JObject line, double quantity, string uniqueSerialNo) {
            const string METHOD_NAME = nameof(SetSerialNumber) + "()";
            LogMethodStarted(_sCLASS_NAME, METHOD_NAME);
            JArray jarr = null;
            // The SerialNumbers array is created on the first call and reused after that, so
            // repeated calls add entries to the same line.
            if (line["SerialNumbers"] == null) {
                jarr = new JArray();
                line.Add("SerialNumbers", jarr);
            }
            else {
                jarr = (JArray)line["SerialNumbers"];
            }
            JObject serialNumLine = new JObject();
            // Here the serial always goes into InternalSerialNumber, whatever the company's
            // uniqueness setting.
            SetJObjectValue(serialNumLine, "InternalSerialNumber", SerialNumber);
            SetJObjectValue(serialNumLine, "BatchID", LotNumber);
            SetJObjectValue(serialNumLine, "Quantity", quantity);
            jarr.Add(serialNumLine);
            LogMethodEnded(_sCLASS_NAME, METHOD_NAME);

        }

        private void SetBatchNumber(string BatchNumber, string AllocQty, JObject line) {
            const string METHOD_NAME = nameof(SetBatchNumber) + "()";
            LogMethodStarted(_sCLASS_NAME, METHOD_NAME);
            JArray jarr = null;
            // Same append pattern as SetSerialNumber, for BatchNumbers; the quantity is passed on
            // as the string it was given.
            if (line["BatchNumbers"] == null) {
                jarr = new JArray();
                line.Add("BatchNumbers", jarr);
            }
            else {
                jarr = (JArray)line["BatchNumbers"];
            }
            JObject BatchNumLine = new JObject();
            SetJObjectValue(BatchNumLine, "BatchNumber", BatchNumber);
            SetJObjectValue(BatchNumLine, "Quantity", AllocQty);
            jarr.Add(BatchNumLine);
            LogMethodEnded(_sCLASS_NAME, METHOD_NAME);
        }
        private JArray QueryLotBySalesOrder(string DocEntry) {
            const string METHOD_NAME = nameof(QueryLotBySalesOrder) + "()";
            LogMethodStarted(_sCLASS_NAME, METHOD_NAME);
            string url;
            JArray lotResult;
            #region Use SQLQueries
            // The allocation source is chosen by two flags: Service Layer SQL queries first, then
            // the XS endpoint, then the semantic layer view.
            if (_useSLForSAPSQL) {
                lotResult = new JArray();
                JObject o1 = new JObject();
                o1.Add(new JProperty("ParamList", "docEntry='" + DocEntry + "'"));
                // The first query returns LogEntry rows under an OITL result; the loop below uses
                // each one as a parameter for the second query.
                JObject result = ExecuteSQLQuery("TRCGetMaxITLEntry", o1.ToString());
                XElement SOLotEntryBatch = GetSQLQueryXElementByJO(result, "OITL");
                // The second query runs for each LogEntry returned by the first (one per order
                // line). With no rows the result stays an empty array rather than null.
                if (SOLotEntryBatch != null)
                foreach (XElement xLogEntry in SOLotEntryBatch.Elements("value")) {
                    String LogEntry = xLogEntry.Element("LogEntry").Value.ToString();

                    o1 = new JObject();
                    o1.Add(new JProperty("ParamList", "docEntry='" + DocEntry + "'&logEntry='" + LogEntry + "'"));
                    result = ExecuteSQLQuery("TRCGetSOLot", o1.ToString());
                    var o2 = GetSQLQueryJArrayByJO(result, "value");
                    if (o2 != null && o2.Count > 0)
                        foreach (var alot in o2) {
                            // Only this branch drops rows whose AllocQty is zero; decimal.Parse
                            // throws on a non-numeric AllocQty. The XS and semantic branches
                            // return rows as delivered.
                            if (decimal.Parse(alot["AllocQty"].ToString()) != 0.0m)
                                lotResult.Add(alot);
                        }
                }
            }
            else if (!_useSemantic)
            {
                url = _sXSURL + String.Format(@"GetSOLotParm(docEntry='{0}')/Results?$format=json", DocEntry);
                lotResult = GetJArrayByXS(url);
            }
            else
            {
                // _sSemURL is filled with the server, the view name and the parameter string.
                url = String.Format(_sSemURL, _sSLServer, "GetSOLot", string.Format("docEntry='{0}'", DocEntry));
                lotResult = GetJArrayBySL(url, "value");
            }
            #endregion
            LogMethodEnded(_sCLASS_NAME, METHOD_NAME);
            return lotResult;
        }


        private JObject CreateSalesDocument(XmlNode xmlRequest, ref int iSoKey, ref int iSoID, ref bool bCreateSalesDocumentParterSetting, List<XmlNode> specialLines) {
            const string METHOD_NAME = nameof(CreateSalesDocument) + "()";
            LogMethodStarted(_sCLASS_NAME, METHOD_NAME);
            // result stays null unless a document is posted or a matching draft is found. Success
            // and failure each add an entry to _ResponseStatusList, and errors are thrown on to
            // the caller after logging.
            JObject result = null;
            try {
                // The header is the first Header element at any depth; every Line element at any
                // depth becomes a document line.
                XmlNode xRoot = xmlRequest.SelectSingleNode(string.Format("descendant::{0}", "Header"));
                var xLines = xmlRequest.SelectNodes(string.Format("descendant::{0}", "Line")).Cast<XmlNode>().ToList();
                //Check for ASN
                string feedbackAsnType = string.Empty;
                string InvalidAsnType = xRoot["U_TRC_ASNT"] != null ? xRoot["U_TRC_ASNT"].InnerText : string.Empty;
                // CheckAsnType validates the incoming ASN type and returns its mapped form in
                // feedbackAsnType.
                if (!CheckAsnType(InvalidAsnType, ref feedbackAsnType))
                    throw new Exception(string.Format("Invalid ASN Type: '{0}'", InvalidAsnType));

                //map the enterprise type to the SAP type if it has been remapped in the Sync Type config
                xRoot["U_TRC_ASNT"].InnerText = feedbackAsnType.Split(' ').Last() == "NoASN" ? "No ASN" : feedbackAsnType.Split(' ').Last();
                // Partner-level settings for the card code are loaded only when _sOldCardCode is
                // null.
                if (_sOldCardCode == null)
                    GetPartnerLevelConfigSettings(xRoot["CardCode"].InnerText, "Purchase Order");



                bCreateSalesDocumentParterSetting = _oConfigSettings.GetBoolValue("UsePartnerLevelSettings", false);
                // The CreatePOas setting, read at partner level when that is enabled, picks the
                // document type; a blank value falls back to "Sales Order".
                string createSalesDocumentAs = _oConfigSettings.GetValue("CreatePOas", "SALESORDER", bCreateSalesDocumentParterSetting);

                if (string.IsNullOrEmpty(createSalesDocumentAs.Trim()))
                    createSalesDocumentAs = "Sales Order";

                int iObjectType = 0;
                string url = "";
                string docPlaceHolder = "";
                JObject header = new JObject();
                // Spaces are removed and the value uppercased, so "Draft Sales Order" matches
                // DRAFTSALESORDER; unknown values create a sales order. docPlaceHolder is the
                // Service Layer entity set that the POST goes to.
                switch (createSalesDocumentAs.Replace(" ", string.Empty).ToUpper()) {
                    case "DRAFTSALESORDER":
                        iObjectType = OBJECT_TYPE_SALESORDER;
                        url = "oOrders";
                        FixCommision(xmlRequest);
                        docPlaceHolder = "Drafts";
                        break;
                    case "QUOTATION":
                        iObjectType = OBJECT_TYPE_QUOTATION;
                        url = "oQuotations";
                        docPlaceHolder = "Quotations";
                        break;
                    case "SALESORDER":
                    default:
                        iObjectType = OBJECT_TYPE_SALESORDER;
                        url = "oOrders";
                        docPlaceHolder = "Orders";
                        FixCommision(xmlRequest);
                        break;
                }
                //PurchaseOrder with duplicate PONum check
                ProcessDuplicatePONum(xRoot, docPlaceHolder, url, bCreateSalesDocumentParterSetting);

                int DocNum = 0;
                // Partner-level drafts get a handwritten DocNum with Series -1. The number is
                // fetched under the UpdateLoc lock, and a zero result leaves DocNum out. All other
                // cases get their numbering series from ProcessSeries.
                if (createSalesDocumentAs.Replace(" ", string.Empty).ToUpper().Equals("DRAFTSALESORDER") & bCreateSalesDocumentParterSetting) {
                    lock (UpdateLoc) {
                        DocNum = GetNextDraftDocNum(bCreateSalesDocumentParterSetting);
                        if (DocNum != 0) {
                            header.Add("DocNum", DocNum);
                        }
                        header.Add("Series", -1);
                        header.Add("HandWritten", "tYES");
                    }
                }
                else {
                    ProcessSeries(header, iObjectType, createSalesDocumentAs);
                }


                // The GUID is passed into the header so that the document can be found again by
                // QueryCreatedDraft when the POST response gives no DocNum.
                string guid = System.Guid.NewGuid().ToString();
                ProcessHeader(xRoot, createSalesDocumentAs.Replace(" ", string.Empty).ToUpper(), header, null, guid, false);
                if (xRoot["TRC_AgreementNo"] != null) {
                    // With an agreement number on the header, the lines are linked to that
                    // agreement before they are built.
                    FindBaseAgrmtRowNum(xRoot["TRC_AgreementNo"].InnerText, xLines);
                }

                // Lines are added to the same header JObject, so the whole document goes out in
                // one POST.
                ProcessLines(xRoot, xLines, header, createSalesDocumentAs.Replace(" ", string.Empty).ToUpper(), "", "", false, "", null, false, null, specialLines);


                url = "https://" + _sSLServer + "/b1s/v1/" + docPlaceHolder;
                bool bIgnoreDocNum = false;
                try {
                    result = SendDocumentRequest(url, header, "POST", false);
                }
                catch (Exception e) {
                    // A "no matching records found" error is not treated as final: control moves
                    // on to the GUID lookup below. Any other error is rethrown.
                    if (e.Message.ToUpper().IndexOf("NO MATCHING RECORDS FOUND") != -1) {
                        bIgnoreDocNum = true;
                    }
                    else {
                        throw e;
                    }
                }
                // On a normal response the keys come from the posted document, and special lines
                // and BOM info are applied to the same entity set.
                if (result != null && result["DocNum"] != null && (!bIgnoreDocNum)) {
                    iSoKey = int.Parse(result["DocEntry"].ToString());
                    iSoID = int.Parse(result["DocNum"].ToString());
                    if (specialLines != null && specialLines.Count > 0) {
                        InsertSpecialLines(specialLines, result, docPlaceHolder, iSoKey.ToString());
                    }
                    UpdateBOMInfo(result, bCreateSalesDocumentParterSetting, docPlaceHolder, iSoKey.ToString());
                }
                else {
                    // Fallback: the GUID lookup takes the first match and treats it as a draft, so
                    // special lines and BOM info go to Drafts and a warning is recorded. Without a
                    // match an exception carries whatever response is available.
                    JObject qresult = QueryCreatedDraft(guid);
                    result = null;
                    if (qresult != null && qresult["value"] != null) {
                        JArray draftResults = qresult["value"] as JArray;
                        if (draftResults.Count > 0)
                            result = draftResults[0] as JObject;
                    }
                    if (result != null && result["DocNum"] != null) {
                        iSoKey = int.Parse(result["DocEntry"].ToString());
                        iSoID = int.Parse(result["DocNum"].ToString());
                        if (specialLines != null && specialLines.Count > 0) {
                            InsertSpecialLines(specialLines, result, "Drafts", iSoKey.ToString());
                        }
                        UpdateBOMInfo(result, bCreateSalesDocumentParterSetting, "Drafts", iSoKey.ToString());
                        _WarningMessageList.Add(string.Format("Draft with DocEntry '{0}' was created.", iSoKey));
                    }
                    else
                        throw new Exception("Create Sales Order failed. Message:" + (result ?? qresult)?.ToString());
                }

                //Check warnings
                WriteDocWarningMessage(_WarningMessageList, createSalesDocumentAs, iSoKey.ToString(), iSoID.ToString());
                //Set feedback
                _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Info, "Status OK", TransactionMode.Export, createSalesDocumentAs, iSoKey.ToString(), iSoID.ToString(), Index));

            }
            catch (Exception err) {
                // The status entry prefers the inner exception's message, then the exception goes
                // on to the caller.
                LogException(err);
                if (err.InnerException != null) {
                    _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Error, err.InnerException.Message, TransactionMode.Export, Index));
                }
                else {
                    _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Error, err.Message, TransactionMode.Export, Index));
                }
                throw err;
            }

            // Only reached when the document or draft was created.
            LogMethodEnded(_sCLASS_NAME, METHOD_NAME);
            return result;
        }

        private List<XmlNode> GetSpecialLines(XmlNode xmlRequest) {
            // Text and subtotal lines are taken out of the request, and each clone records the
            // regular line that came before it so it can be placed again after the document is
            // created.
            List<XmlNode> specialLines = new List<XmlNode>();

            // The node list is copied with ToList, so removing lines from the document inside the
            // loop does not change what is iterated.
            List<XmlNode> allLines = xmlRequest.SelectNodes(string.Format("//{0}", "Line")).Cast<XmlNode>().ToList();
            // AfterLine is never updated in this loop, so every clone is tagged "-1";
            // InsertSpecialLines replaces it once the created line numbers are known.
            string AfterLine = "-1";
            string AfterItemCode = "";
            string AfterBarCode = "";
            string AfterSubCatNum = "";
            string AfterLineNum = "";
            foreach (XmlNode Line in allLines) {
                XmlNode LineType = Line.SelectSingleNode("LineType");
                XmlNode LineNum = Line.SelectSingleNode("U_TRC_LNum");
                XmlNode ItemCode = Line.SelectSingleNode("ItemCode");
                XmlNode CodeBar = Line.SelectSingleNode("CodeBars");
                XmlNode BarCode = Line.SelectSingleNode("BarCode");
                XmlNode SubCatNum = Line.SelectSingleNode("SubCatNum");
                // Matching is case-insensitive across short, long and dslt_ forms. Lines with any
                // other non-empty LineType are neither extracted nor treated as the preceding
                // regular line.
                if (LineType != null && !string.IsNullOrEmpty(LineType.InnerText)) {
                    switch (LineType.InnerText.ToUpper()) {
                        case "T":
                        case "TEXT":
                        case "DSLT_TEXT":
                        case "S":
                        case "SUBTOTAL":
                        case "DSLT_SUBTOTAL": {
                                // The clone carries the identifiers of the last regular line as
                                // attributes; special lines before any regular line get empty
                                // values.
                                XmlNode xSubtotal = Line.Clone();
                                XmlAttribute xAfterLine = xSubtotal.OwnerDocument.CreateAttribute("AfterLine");
                                xAfterLine.Value = AfterLine;
                                xSubtotal.Attributes.Append(xAfterLine);
                                XmlAttribute xAfterLineNum = xSubtotal.OwnerDocument.CreateAttribute("U_TRC_LNum");
                                xAfterLineNum.Value = AfterLineNum;
                                xSubtotal.Attributes.Append(xAfterLineNum);


                                XmlAttribute xItemCode = xSubtotal.OwnerDocument.CreateAttribute("ItemCode");
                                xItemCode.Value = AfterItemCode;
                                xSubtotal.Attributes.Append(xItemCode);

                                XmlAttribute xBarCode = xSubtotal.OwnerDocument.CreateAttribute("BarCode");
                                xBarCode.Value = AfterBarCode;
                                xSubtotal.Attributes.Append(xBarCode);

                                XmlAttribute xSubCatNum = xSubtotal.OwnerDocument.CreateAttribute("SubCatNum");
                                xSubCatNum.Value = AfterSubCatNum;
                                xSubtotal.Attributes.Append(xSubCatNum);
                                specialLines.Add(xSubtotal);
                                Line.ParentNode.RemoveChild(Line);
                                break;
                            }
                    }
                }
                else {
                    // Only lines without a LineType update the tracked identifiers that the next
                    // special line will copy.
                    if (LineNum != null)
                        AfterLineNum = LineNum.InnerText;
                    else
                        AfterLineNum = "";
                    if (ItemCode != null)
                        AfterItemCode = ItemCode.InnerText;
                    else
                        AfterItemCode = "";
                    // BarCode takes priority over CodeBars when both are present.
                    if (CodeBar != null || BarCode != null)
                        AfterBarCode = BarCode != null ? BarCode.InnerText : CodeBar.InnerText;
                    else
                        AfterBarCode = "";
                    if (SubCatNum != null)
                        AfterSubCatNum = SubCatNum.InnerText;
                    else
                        AfterSubCatNum = "";
                }
            }
            return specialLines;
        }

        private void InsertSpecialLines(List<XmlNode> specialLines, JObject result, string queryOrder, string iSoKey) {
            #region Special Lines
            // First pass: for each created non-ingredient line, special lines with the same
            // ItemCode and U_TRC_LNum get that line's LineNum as their AfterLine. Special lines
            // that match no line keep "-1".
            var resultlines = (JArray)result["DocumentLines"];
            foreach (JObject rline in resultlines) {
                string sItemCode = rline["ItemCode"].ToString();
                string sLineNum = rline["LineNum"].ToString();
                string sTreeType = rline["TreeType"].ToString();
                string trcLineNo = rline["U_TRC_LNum"]?.ToString();
                if (sTreeType != "iIngredient") {
                    List<XmlNode> specialParam = specialLines.Where(e => e.Attributes["ItemCode"]?.Value == sItemCode && e.Attributes["U_TRC_LNum"]?.Value == trcLineNo).ToList();
                    if (specialParam != null) {
                        string lastable = sLineNum;
                        if (sTreeType == "iSalesTree") {
                            // Stops at the first LineNum that is not an ingredient.
                            for (int i = int.Parse(sLineNum) + 1; i < resultlines.Count; i++) {
                                if (resultlines.Where(e => ((JObject)e)["LineNum"].ToString() == i.ToString() && ((JObject)e)["TreeType"].ToString() == "iIngredient").FirstOrDefault(e => true) == null)
                                    break;
                                lastable = i.ToString();
                            }
                        }
                        foreach (XmlNode sp in specialParam)
                            sp.Attributes["AfterLine"].Value = lastable;
                    }
                }

            }

            JObject speciallineObj = null;
            JArray specialLinesJArray = new JArray();
            // Sorted numerically by AfterLine; OrderBy is stable, so special lines after the same
            // row keep their request order.
            foreach (XmlNode sp in specialLines.OrderBy(e => int.Parse(e.Attributes["AfterLine"].Value))) {
                JObject jsp = new JObject();
                XmlNode AfterLineNum = sp.SelectSingleNode("AfterLineNumber");
                // AfterLineNumber is created if missing and always set to the final position, so
                // the copy below sends it.
                if (AfterLineNum == null) {
                    AfterLineNum = sp.OwnerDocument.CreateNode(XmlNodeType.Element, "AfterLineNumber", null);
                    sp.AppendChild(AfterLineNum);
                }
                AfterLineNum.InnerText = sp.Attributes["AfterLine"].Value;
                XmlNode LineText = sp.SelectSingleNode("LineText");
                XmlNode ItemCode = sp.SelectSingleNode("ItemCode");
                if (LineText == null) {
                    LineText = sp.OwnerDocument.CreateNode(XmlNodeType.Element, "LineText", null);
                    sp.AppendChild(LineText);
                }
                // An empty LineText falls back to the item code.
                if (String.IsNullOrEmpty(LineText.InnerText))
                    if (ItemCode != null && !String.IsNullOrEmpty(ItemCode.InnerText))
                        LineText.InnerText = ItemCode.InnerText;

                // GetSpecialLines only takes lines with a LineType, so this lookup finds one; the
                // value is mapped to the Service Layer enum names.
                var lineType = sp.SelectSingleNode("LineType").InnerText.ToUpper();
                switch (lineType) {
                    case "S":
                    case "SUBTOTAL":
                    case "DSLT_SUBTOTAL":
                        SetJObjectValue(jsp, "LineType", "dslt_Subtotal");
                        break;
                    case "T":
                    case "TEXT":
                    case "DSLT_TEXT":
                        SetJObjectValue(jsp, "LineType", "dslt_Text");
                        break;
                }
                // Only the listed child elements are copied, as string values; other children and
                // all attributes stay out of the payload.
                foreach (XmlNode spChild in sp.ChildNodes) {
                    lineType = spChild.Name;
                    switch (lineType) {
                        case "AfterLineNumber":
                        case "OrderNumber":
                        case "Subtotal":
                        case "LineText":
                        case "SubtotalFC":
                        case "SubtotalSC":
                        case "TaxAmount":
                        case "TaxAmountFC":
                        case "TaxAmountSC":
                        case "Freight1":
                        case "Freight1FC":
                        case "Freight1SC":
                        case "Freight2":
                        case "Freight2FC":
                        case "Freight2SC":
                        case "Freight3":
                        case "Freight3FC":
                        case "Freight3SC":
                        case "GrossTotal":
                        case "GrossTotalFC":
                        case "GrossTotalSC":
                            SetJObjectValue(jsp, spChild.Name, spChild.InnerText);
                            break;
                        default:
                            break;

                    }
                }
                specialLinesJArray.Add(jsp);
            }
            // One PATCH to the document by its key sends every special line; nothing is sent when
            // the list is empty.
            if (specialLinesJArray.Count > 0) {
                speciallineObj = new JObject();
                speciallineObj.Add("DocumentSpecialLines", specialLinesJArray);
                var url = "https://" + _sSLServer + "/b1s/v1/" + queryOrder + "(" + iSoKey + ")";
                SendDocumentRequest(url, speciallineObj, "PATCH", false);
            }
            #endregion
        }
        #endregion
    }
}
