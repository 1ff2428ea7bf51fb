/*
 * Builds Service Layer requests for inventory transfer requests, sales orders, purchase orders and
 * blanket agreements, and checks base orders before other documents are copied from them. Lot and
 * serial data for transfer-request lines comes either from the shared _dicITRLotsUpdate dictionary
 * or from the XML lines, and is sent as a PATCH keyed by DocEntry. CopyITRLots does the reverse:
 * it writes transfer-request lots into an XML line as Lot nodes and caps their quantity at the
 * line quantity. CheckOrderNumber stores the fetched base order in the shared _jBaseDoc field and
 * merges its open additional expenses into the outgoing document. Every PATCH sent through
 * UpdatePO or UpdateOrder runs under the UpdateLoc lock.
 */
using System;
using System.Collections.Generic;
using System.Data;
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
        #region ITR lots process
        /// <summary>
        /// Update ITR with lot/serial numbers
        /// </summary>
        private void UpdateITRLots(List<XElement> xITRLines, string sDocEntry)
        {
            string sMethodName = @"UpdateITRLots()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            // The patch body carries a single StockTransferLines array, with one entry for each
            // XML line passed in and in the same order.
            JObject jITRPatch = new JObject();

            JArray jaLines = new JArray();

            foreach (var xLine in xITRLines)
            {
                // Every line must have a LineNum element; Element returns null when it is missing,
                // and reading Value then throws.
                var sLineNum = xLine.Element("LineNum").Value;
                JObject joLine = new JObject();
                SetJObjectValue(joLine, "LineNum", sLineNum);

                // Lots queued in _dicITRLotsUpdate for this line number replace whatever lot or
                // serial elements the XML line holds, and the whole queued list is sent.
                if (_dicITRLotsUpdate.Keys.Contains(sLineNum))
                {
                    var oLot = _dicITRLotsUpdate[sLineNum].FirstOrDefault() as JObject;
                    // The array name is decided by the first queued entry only. If its BatchNumber
                    // is present and non-empty, the whole list goes under BatchNumbers, otherwise
                    // under SerialNumbers; for example, a first entry {"BatchNumber":"B1"} sends
                    // every queued entry as a batch.
                    var sLotName = oLot["BatchNumber"] != null && !string.IsNullOrEmpty(oLot["BatchNumber"].ToString()) ? "BatchNumbers" : "SerialNumbers";
                    SetJObjectValue(joLine, sLotName, _dicITRLotsUpdate[sLineNum]);
                }
                else
                {
                    // Elements returns a sequence even when nothing matches, so the count test is
                    // what skips lines without serial elements.
                    if (xLine.Elements("SerialNumbers") != null && xLine.Elements("SerialNumbers").Count() > 0)
                    {
                        JArray xLots = new JArray();
                        foreach (var xLot in xLine.Elements("SerialNumbers"))
                        {
                            JObject jOLot = new JObject();
                            SetJObjectValue(jOLot, "InternalSerialNumber", xLot.Element("InternalSerialNumber")?.Value);
                            // Each serial is sent with quantity 1, whatever quantity the XML holds
                            // for it.
                            SetJObjectValue(jOLot, "Quantity", 1);

                            xLots.Add(jOLot);
                        }
                        SetJObjectValue(joLine, "SerialNumbers", xLots);
                    }

                    if (xLine.Elements("BatchNumbers") != null && xLine.Elements("BatchNumbers").Count() > 0)
                    {
                        JArray xLots = new JArray();
                        foreach (var xLot in xLine.Elements("BatchNumbers"))
                        {
                            JObject jOLot = new JObject();
                            SetJObjectValue(jOLot, "BatchNumber", xLot.Element("BatchNumber")?.Value);
                            // The batch quantity is sent as the element's text; a missing
                            // BatchNumber or Quantity element becomes a null value through the
                            // null-conditional operator.
                            SetJObjectValue(jOLot, "Quantity", xLot.Element("Quantity")?.Value);
                            xLots.Add(jOLot);
                        }
                        SetJObjectValue(joLine, "BatchNumbers", xLots);
                    }
                }

                jaLines.Add(joLine);
            }
            SetJObjectValue(jITRPatch, "StockTransferLines", jaLines);
            string sURL = @"https://" + _sSLServer + @"/b1s/v1/InventoryTransferRequests(" + sDocEntry + @")";

            // The final true is the same flag that UpdateOrder passes on as bAllowDelete.
            SendDocumentRequest(sURL, jITRPatch, "PATCH", true);

            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }
        /// <summary>
        /// Update ITR with Lot/Serial
        /// </summary>
        private void RollBackITRLots(List<XElement> xITRLines, string sDocEntry)
        {
            string sMethodName = @"RollBackITRLots()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            JObject jITRPatch = new JObject();

            JArray jaLines = new JArray();

            foreach (var xLine in xITRLines)
            {
                // Unlike UpdateITRLots, this method never consults _dicITRLotsUpdate. It rebuilds
                // each line only from the lot and serial elements in the XML.
                var sLineNum = xLine.Element("LineNum").Value;
                JObject joLine = new JObject();
                SetJObjectValue(joLine, "LineNum", sLineNum);

                JArray xLots = new JArray();
                if (xLine.Elements("BatchNumbers") != null && xLine.Elements("BatchNumbers").Count() > 0)
                {
                    foreach (var xLot in xLine.Elements("BatchNumbers"))
                    {
                        JObject jOLot = new JObject();
                        // Value is read without a null check, so every batch element must contain
                        // BatchNumber and Quantity children.
                        SetJObjectValue(jOLot, "BatchNumber", xLot.Element("BatchNumber").Value);
                        SetJObjectValue(jOLot, "Quantity", xLot.Element("Quantity").Value);
                        xLots.Add(jOLot);
                    }
                    SetJObjectValue(joLine, "BatchNumbers", xLots);
                }

                if (xLine.Elements("SerialNumbers") != null && xLine.Elements("SerialNumbers").Count() > 0)
                {
                    foreach (var xLot in xLine.Elements("SerialNumbers"))
                    {
                        JObject jOLot = new JObject();
                        SetJObjectValue(jOLot, "InternalSerialNumber", xLot.Element("InternalSerialNumber").Value);
                        // Serial quantities here come from the XML Quantity element instead of the
                        // fixed 1 that UpdateITRLots sends.
                        SetJObjectValue(jOLot, "Quantity", xLot.Element("Quantity").Value);
                        xLots.Add(jOLot);
                    }
                    SetJObjectValue(joLine, "SerialNumbers", xLots);
                }

                jaLines.Add(joLine);
            }
            SetJObjectValue(jITRPatch, "StockTransferLines", jaLines);
            string sURL = @"https://" + _sSLServer + @"/b1s/v1/InventoryTransferRequests(" + sDocEntry + @")";

            SendDocumentRequest(sURL, jITRPatch, "PATCH", true);

            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        /// <summary>
        /// Copy ITR Lot/SerialNo
        /// </summary>
        private void CopyITRLots(Dictionary<string, List<XElement>> dicITRLotSerials, XmlNode xLine)
        {
            string sMethodName = @"CopyITRLots()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            // The line node must contain BaseLine and Quantity children; InnerText on a missing
            // node throws.
            var xBaseLine = xLine.SelectSingleNode(@"BaseLine");
            var xLineQty = xLine.SelectSingleNode(@"Quantity");
            // The Lot nodes are copied into a list first, so removing them from xLine does not
            // disturb the iteration.
            var xExistedLots = xLine.SelectNodes(@"Lot").Cast<XmlNode>().ToList();
            var sBaseLine = xBaseLine.InnerText;
            // A quantity that cannot be parsed counts as zero.
            decimal dQty = decimal.TryParse(xLineQty.InnerText, out decimal qty) ? qty : decimal.Zero;

            //clear existed Lot nodes under line
            if (xExistedLots != null && xExistedLots.Count > 0)
            {
                foreach (var xItem in xExistedLots)
                {
                    xLine.RemoveChild(xItem);
                }
            }

            // The dictionary is keyed by base line number. A line whose base line has no entry is
            // left with no Lot nodes at all, because the old ones were removed above.
            if (dicITRLotSerials.Keys.Contains(sBaseLine))
            {
                // The decimal quantity is converted to an int, so a value such as "5.000000"
                // gives a total of 5.
                int iTotalQty = (int)dQty;
                int iCurrentQty = 0;
                // The first entry decides between batch and serial handling, so the list for a
                // base line must hold at least one element.
                var firstLot = dicITRLotSerials[sBaseLine].FirstOrDefault();

                //batch practice
                if (firstLot.Element("BatchNumber") != null && !string.IsNullOrEmpty(firstLot.Element("BatchNumber").Value))
                {
                    foreach (var xITRLot in dicITRLotSerials[sBaseLine])
                    {
                        // Lot quantities are truncated to whole numbers, so "2.5" allocates 2.
                        int iLotQty = decimal.TryParse(xITRLot.Element("Quantity").Value, out decimal lqty) ? (int)lqty : 0;
                        var sBatchNumber = xITRLot.Element("BatchNumber").Value;

                        int iQ = 0;
                        bool bBreak = false;

                        // Batches are used in list order until the line quantity is covered. For a
                        // total of 5 and lots of 3 and 4: the first gives 3 (3 < 5), the second
                        // gives 5 - 3 = 2, and the loop stops. With a total of 0, the first lot is
                        // still appended, with quantity 0.
                        if (iLotQty + iCurrentQty >= iTotalQty)
                        {
                            iQ = iTotalQty - iCurrentQty;
                            bBreak = true;
                        }
                        else
                        {
                            iQ = iLotQty;
                        }

                        XmlNode xNewLot = xLine.OwnerDocument.CreateNode(XmlNodeType.Element, "Lot", null);
                        // Every child of the source lot is copied by name. Quantity is replaced by
                        // the allocated amount, and children with empty text still produce an
                        // empty element.
                        foreach (var xItem in xITRLot.Elements())
                        {
                            XmlNode xNewItem = xLine.OwnerDocument.CreateNode(XmlNodeType.Element, xItem.Name.ToString(), null);
                            if (xItem.Name.ToString() == "Quantity")
                            {
                                xNewItem.InnerText = iQ.ToString();
                            }
                            else if (!string.IsNullOrEmpty(xItem.Value))
                            {
                                xNewItem.InnerText = xItem.Value;
                            }

                            xNewLot.AppendChild(xNewItem);
                        }

                        xLine.AppendChild(xNewLot);
                        iCurrentQty += iQ;

                        if (bBreak)
                        {
                            break;
                        }
                    }
                }
                else//ASN match T1 ITR or T2 ITR, each item is 1 qty, 1 serial no
                {
                    // One Lot node is appended per serial until the count reaches the line
                    // quantity, so a total of 3 with five serials keeps only the first three. The
                    // serial's own Quantity is not rewritten.
                    foreach (XElement xITRSerialNo in dicITRLotSerials[sBaseLine])
                    {
                        XmlNode xNewLot = xLine.OwnerDocument.CreateNode(XmlNodeType.Element, "Lot", null);
                        if (iCurrentQty < iTotalQty)
                        {

                            foreach (var xItem in xITRSerialNo.Elements())
                            {
                                // In the serial branch, children with empty text are left out,
                                // unlike in the batch branch.
                                if (!string.IsNullOrEmpty(xItem.Value))
                                {
                                    XmlNode xNewItem = xLine.OwnerDocument.CreateNode(XmlNodeType.Element, xItem.Name.ToString(), null);

                                    xNewItem.InnerText = xItem.Value;
                                    xNewLot.AppendChild(xNewItem);
                                }
                            }

                            xLine.AppendChild(xNewLot);
                            iCurrentQty++;
                        }
                    }
                }

            }

            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }
        #endregion

        /// <summary>
        /// Doubles single quotes so a value can sit inside a quoted OData literal; for example,
        /// O'Neil becomes O''Neil. A null input returns null.
        /// </summary>
        private static string EscapeODataString(string sValue)
        {
            return sValue?.Replace("'", "''");
        }

        private string GetOrderNumByCriteria(XmlNode xmlRequest, string sPONum, string sCardCode)
        {
            string sMethodName = @"GetOrderNumByCriteria()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            string sDocEntry = string.Empty;
            string sEDStoreNum = string.Empty;

            string sURL = @"https://" + _sSLServer + @"/b1s/v1/Orders?$select=DocEntry,CardCode";
            // Only sales orders that are not closed and whose U_TRC_PONm equals the PO number are
            // candidates.
            string filter = string.Format(@"&$filter=DocumentStatus ne 'bost_Close' and U_TRC_PONm eq '{0}'", EscapeODataString(sPONum));
            // MatchBaseOn is a configuration setting. When it is empty or equals the exact phrase
            // below, the store number also becomes part of the match.
            string sMatchBaseOn = _oConfigSettings.GetValue("MatchBaseOn");

            if (string.IsNullOrEmpty(sMatchBaseOn) || sMatchBaseOn == "Purchase Order Number and Store Number")
            {
                // The store number is read from the U_TRC_ConsSt child of the request node. When
                // it is missing or empty, the lookup stops before any query is sent.
                sEDStoreNum = xmlRequest[@"U_TRC_ConsSt"]?.InnerText;
                if (string.IsNullOrEmpty(sEDStoreNum))
                {
                    throw new Exception(@"EDI Store Number is needed to find matching Sales Order.");
                }

                filter += string.Format(@" and U_TRC_ConsSt eq '{0}'", EscapeODataString(sEDStoreNum));
            }

            JObject order = CallSLApiGetJObj(sURL + filter, null, "GET");

            // More than one open match is rejected. The message names the store number only in the
            // mode that filtered by it.
            if (order["value"].Count() > 1)
            {
                if (sMatchBaseOn.Equals("Purchase Order Number and Store Number") || string.IsNullOrEmpty(sMatchBaseOn))
                {
                    throw new Exception(String.Format(@"Purchase Order Number '{0}' and EDI Store number '{1}' was used multiple times in more than 1 Sales Orders.", sPONum, sEDStoreNum));
                }
                else
                {
                    throw new Exception(String.Format(@"Purchase Order Number '{0}' was used multiple times in more than 1 Sales Orders.", sPONum));
                }
            }

            JToken oDoc = order["value"].FirstOrDefault();
            if (oDoc != null)
            {
                LogTrace(oDoc.ToString());
                sDocEntry = oDoc["DocEntry"].ToString();
                // The matched order's CardCode must equal sCardCode exactly; string.Equals is
                // ordinal and case-sensitive.
                if (!oDoc["CardCode"].ToString().Equals(sCardCode))
                {
                    throw new Exception("Error: Customer in 860 is mismatch with the Customer in the sales order");
                }
            }
            else
            {
                if (sMatchBaseOn.Equals("Purchase Order Number and Store Number") || string.IsNullOrEmpty(sMatchBaseOn))
                {
                    throw new Exception(String.Format(@"Error: Could not find Sales Order which PO Number is {0} and Store number is {1} in SAP.", sPONum, sEDStoreNum));
                }
                else
                {
                    throw new Exception(String.Format(@"Error: Could not find Sales Order which PO Number is {0} in SAP.", sPONum));
                }
            }

            LogMethodEnded(_sCLASS_NAME, sMethodName);

            // Returns the matched order's DocEntry as text; every path that reaches here found
            // exactly one order.
            return sDocEntry;
        }

        private void ProcessLineBlanketAgreement(List<XmlNode> xmlLinesList, JObject oBlanketAgreement)
        {
            string sMethodName = @"ProcessLineBlanketAgreement()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            JArray oBlaLineJArr = new JArray();
            List<string> oBaLineList = GetBALineFieldList();
            JObject oBlaLine;

            foreach (var xmlLineNode in xmlLinesList)
            {
                oBlaLine = new JObject();
                // The child nodes are taken as a list snapshot before the loop iterates them.
                foreach (XmlNode xmlChildNode in xmlLineNode.ChildNodes.Cast<XmlNode>().ToList())
                {
                    if (xmlChildNode.Name.Equals("DocType"))
                    {
                        continue;
                    }
                    else if (xmlChildNode.Name.Equals("EndOfWarranty"))
                    {
                        SetDateforBlanketAgreement(xmlChildNode, oBlaLine, "EndOfWarranty");
                        continue;
                    }
                    else if (oBaLineList.Contains(xmlChildNode.Name) || xmlChildNode.Name.StartsWith("U_TRC"))
                    {
                        // Children that are neither in GetBALineFieldList nor named with the U_TRC
                        // prefix are dropped. Each kept value is sent as the node's inner text.
                        SetJObjectValue(oBlaLine, xmlChildNode.Name, xmlChildNode.InnerText);
                    }
                }
                oBlaLineJArr.Add(oBlaLine);
            }
            // JObject.Add throws if the property already exists, so this runs once per blanket
            // agreement object.
            oBlanketAgreement.Add("BlanketAgreements_ItemsLines", oBlaLineJArr);

            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        private JObject UpdatePO(JObject oDocument, string DocEntry)
        {
            string sURL = string.Format(@"https://" + _sSLServer + @"/b1s/v1/PurchaseOrders({0})", DocEntry);

            JObject poPatched = null;
            // UpdatePO and UpdateOrder share the UpdateLoc lock, so their PATCH requests never
            // overlap each other.
            lock (UpdateLoc)
            {
                // Unlike UpdateOrder, this always passes false as the final flag.
                poPatched = SendDocumentRequest(sURL, oDocument, "PATCH", false);
            }
            return poPatched;
        }

        private JObject UpdateOrder(JObject oDocument, string DocEntry, string sType, bool bAllowDelete)
        {
            // sType is the entity set name; for example, "Orders" and 123 give
            // .../b1s/v1/Orders(123).
            string sURL = string.Format(@"https://" + _sSLServer + @"/b1s/v1/{0}({1})", sType, DocEntry);
            JObject poPatched = null;
            lock (UpdateLoc)
            {
                poPatched = SendDocumentRequest(sURL, oDocument, "PATCH", bAllowDelete);
            }
            return poPatched;
        }

        private JObject GetDocument(string sDocEntry, string sType)
        {
            // Placeholder {0} takes the entity set and {1} the DocEntry. Only the header keys, the
            // status and the lines are selected.
            string url = @"https://" + _sSLServer + @"/b1s/v1/{0}({1})?$select=DocEntry,DocNum,DocumentStatus,DocumentLines";
            
            return CallSLApiGetJObj(string.Format(url, sType, sDocEntry), null, "GET");
        }

        private JObject GetPO(string sDocEntry)
        {
            string url = @"https://" + _sSLServer + @"/b1s/v1/PurchaseOrders({0})?$select=DocEntry,DocumentStatus,DocumentLines";
            return CallSLApiGetJObj(string.Format(url, sDocEntry), null, "GET");
        }

        private string GetPOEntry(string sDocNum)
        {
            string sPODocEntry = "";
            string sURL = null;
            JArray jaValue = null;
            // The document number is escaped once and then used by whichever of the three lookup
            // routes below is configured.
            string sSafeDocNum = EscapeODataString(sDocNum);
            // _useSLForSAPSQL takes precedence. Otherwise _useSemantic chooses between the XS
            // service and the semantic-layer URL template.
            if (_useSLForSAPSQL)
            {
                JObject jParams = new JObject();
                JProperty jParamList = new JProperty("ParamList", "docNum='" + sSafeDocNum + "'");
                jParams.Add(jParamList);
                // The stored query TRCGetPOEntry receives its parameter as a ParamList string such
                // as docNum='1001'.
                JObject jSQLResult = ExecuteSQLQuery("TRCGetPOEntry", jParams.ToString());
                jaValue = GetSQLQueryJArrayByJO(jSQLResult, "value");
            }
            else if (!_useSemantic)
            {
                sURL = _sXSURL + string.Format("GetPOEntryParm(docNum='{0}')/Results?$format=json", sSafeDocNum);
                jaValue = GetJArrayByXS(string.Format(sURL, sSafeDocNum));
            }
            else
            {
                // _sSemURL is filled with the server, the query name and the parameter text, in
                // that order.
                sURL = string.Format(_sSemURL, _sSLServer, "GetPOEntry", string.Format("docNum='{0}'", sSafeDocNum));
                jaValue = GetJArrayBySL(sURL, "value");
            }
            // When there is no row, the result is an empty string. Otherwise the DocEntry of the
            // first row is returned.
            if (jaValue.Count() > 0)
            {
                sPODocEntry = jaValue.First()["DocEntry"].ToString();
            }
            return sPODocEntry;
        }

        private List<string> GetPOLineNums(JObject PO)
        {
            string sMethodName = @"GetPOLineNums()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            List<string> lineNums = new List<string>();
            // Collects each line's VisualOrder, not its LineNum, as text in document order.
            lineNums = ((JArray)PO["DocumentLines"]).Select(lineNum => lineNum["VisualOrder"].ToString()).ToList();

            return lineNums;
        }

        private List<string> GetLineNums(JObject transaction)
        {
            string sMethodName = @"GetPOLineNums()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            List<string> lineNums = new List<string>();
            // Does the same as GetPOLineNums for any document that has DocumentLines.
            lineNums = ((JArray)transaction["DocumentLines"]).Select(lineNum => lineNum["VisualOrder"].ToString()).ToList();

            return lineNums;
        }

        private JArray GetExistedLines(JObject order)
        {
            string sMethodName = @"GetExistedLine()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            // Returns the document's own DocumentLines array, so changes made to it also change
            // the order object.
            return (JArray)order["DocumentLines"];
        }

        private XElement GetProductTree()
        {
            string sMethodName = @"GetProductTree()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            string sSQLServiceURL = @"https://" + _sSLServer + @"/b1s/v1/ProductTrees?$select=TreeCode,TreeType,Quantity,ProductTreeLines";
            // Requests every product tree's code, type, quantity and lines, and passes
            // "ProductTree" to GetXElementBySL.
            XElement xElement = GetXElementBySL(sSQLServiceURL, "ProductTree");

            LogMethodEnded(_sCLASS_NAME, sMethodName);

            return xElement;
        }

        private bool CheckOrderNumber(ref string sDocNum, ref string sDocEntry,
            string sTable, JObject jDoc, bool bValidateIfCancel = false, bool bMultiBaseDoc = false,
            bool bIs945 = false, bool bCopyAddCom = false)
        {
            string sMethodName = @"CheckOrderNumber()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            // Clearing the shared base document first means a failed lookup never leaves the
            // previous call's order in _jBaseDoc.
            _jBaseDoc = null;

            string sStatus = null;
            string sCancel = null;
            string sOrderType = @"";
            // A DocEntry takes precedence over a DocNum when both are given. Both are inserted
            // unquoted, as numbers.
            string filter = string.IsNullOrEmpty(sDocEntry) ? "DocNum eq " + sDocNum : "DocEntry eq " + sDocEntry;

            // The selected fields grow with the options: Orders adds additional expenses, bIs945
            // adds CardCode, and bCopyAddCom adds AddressExtension.
            string sFields = "DocEntry,DocNum,DocumentStatus,Cancelled";
            if(sTable == "Orders"){
                sFields += ",DocumentAdditionalExpenses";
            }
            if (bIs945){
                sFields += ",CardCode";
            }
            if (bCopyAddCom){
                sFields += ",AddressExtension";
            }

            // sOrderType is used only in error messages; tables not listed here give an empty
            // prefix.
            switch (sTable)
            {
                case "Orders":
                    sOrderType = "Sales";
                    break;
                case "PurchaseOrders":
                    sOrderType = "Purchase";
                    break;
                case "Invoices":
                    sOrderType = "Invoice";
                    break;
                default:
                    break;
            }

            // Calling with neither a DocEntry nor a DocNum throws before any query is sent.
            if (!string.IsNullOrEmpty(sDocEntry) || !string.IsNullOrEmpty(sDocNum))
            {
                _jBaseDoc = CallSLApiGetJObj(string.Format(@"https://" + _sSLServer + @"/b1s/v1/{0}?$select={2}&$filter={1}", sTable, filter, sFields), null, @"GET");
            }
            else
            {
                throw new Exception(String.Format(@"{0} order {1} does not exist.", sOrderType, sDocNum));
            }

            if (_jBaseDoc["value"].First != null)
            {
                // The ref arguments are overwritten with the values found, so the caller receives
                // the resolved DocEntry and DocNum.
                sDocEntry = _jBaseDoc["value"].First["DocEntry"].ToString();
                sDocNum = _jBaseDoc["value"].First["DocNum"].ToString();
                sStatus = _jBaseDoc["value"].First["DocumentStatus"].ToString();
                sCancel = _jBaseDoc["value"].First["Cancelled"].ToString();

                // Expenses are merged only when the base order returned them, which only an Orders
                // query selects, and only for a single base document.
                if(_jBaseDoc["value"].First["DocumentAdditionalExpenses"] != null && !bMultiBaseDoc)
                {
                    var soAddicionalExpenses = (JArray) _jBaseDoc["value"].First["DocumentAdditionalExpenses"];
                    JArray deliveryExpenseArr = null;
                    if(jDoc["DocumentAdditionalExpenses"] != null)
                    {
                        deliveryExpenseArr = jDoc["DocumentAdditionalExpenses"] as JArray;
                    }
                    else
                    {
                        deliveryExpenseArr = new JArray();
                    }

                    // Only expenses that are not closed are carried over. An expense whose
                    // ExpenseCode already exists in jDoc is updated in place, and any other is
                    // appended.
                    foreach(var soExpense in soAddicionalExpenses)
                    {
                        if (!soExpense["Status"].ToString().Equals("bost_Close"))
                        {
                            JObject deliveryExpense = new JObject();
                            bool isAdd = true;

                            if(deliveryExpenseArr != null)
                            {
                                LogTrace("deliveryExpenseArr != null");
                                var existDe = deliveryExpenseArr.Where(f => f["ExpenseCode"].ToString().Equals(soExpense["ExpenseCode"].ToString())).Select(f => f as JObject).FirstOrDefault();
                                if (existDe != null)
                                {
                                    deliveryExpense = existDe;
                                    isAdd = false;
                                }
                            }
                            
                            // Each carried expense is linked back to the base order's DocEntry and
                            // expense line, with the sales order object type.
                            deliveryExpense["BaseDocEntry"] = sDocEntry;
                            deliveryExpense["BaseDocLine"] = soExpense["LineNum"];
                            deliveryExpense["BaseDocType"] = OBJECT_TYPE_SALESORDER;
                            deliveryExpense["ExpenseCode"] = soExpense["ExpenseCode"];
                            deliveryExpense["Remarks"] = soExpense["Remarks"];
                            deliveryExpense["TaxCode"] = soExpense["TaxCode"];
                            deliveryExpense["DistributionMethod"] = soExpense["DistributionMethod"];
                            deliveryExpense["Status"] = soExpense["Status"];
                            // A LineTotal already set in jDoc is kept. Otherwise LineTotalFC is
                            // used unless its text is exactly "0", in which case LineTotal is
                            // used; for example, LineTotalFC 0 with LineTotal 25 gives 25, and
                            // LineTotalFC 30 gives 30.
                            if(deliveryExpense["LineTotal"] == null || string.IsNullOrEmpty(deliveryExpense["LineTotal"].ToString()))
                            {
                                if(soExpense["LineTotalFC"].ToString().Equals("0"))
                                {
                                    deliveryExpense["LineTotal"] = soExpense["LineTotal"];
                                }
                                else
                                {
                                    deliveryExpense["LineTotal"] = soExpense["LineTotalFC"];
                                }
                            }
                            if (isAdd)
                            {
                                deliveryExpenseArr.Add(deliveryExpense);
                            }
                        }
                    }
                    // The merged array is written back, so jDoc gains DocumentAdditionalExpenses
                    // even when it had none.
                    SetJObjectValue(jDoc, "DocumentAdditionalExpenses", deliveryExpenseArr);
                }

                if (bIs945 && _jBaseDoc["value"].First["CardCode"] != null)
                {
                    SetJObjectValue(jDoc, "CardCode", _jBaseDoc["value"].First["CardCode"]);
                }

                if (bCopyAddCom && _jBaseDoc["value"].First["AddressExtension"] != null)
                {
                    SetJObjectValue(jDoc, "AddressExtension", _jBaseDoc["value"].First["AddressExtension"]);
                }
            }

            // When no order matched and only one key was supplied, the other is still empty here,
            // and the call fails as not found.
            if (string.IsNullOrEmpty(sDocNum) || string.IsNullOrEmpty(sDocEntry))
            {
                throw new Exception(String.Format(@"{0} order {1} does not exist.", sOrderType, sDocNum));
            }

            // With bValidateIfCancel, only a cancelled order is rejected and a closed one passes.
            // Otherwise both closed and cancelled orders are rejected.
            if (bValidateIfCancel)
            {
                if (sCancel.Equals("tYES"))
                {
                    throw new Exception(String.Format(@"{0} order {1} has been  cancelled.", sOrderType, sDocNum));
                }
            }
            else
            {
                if (sStatus.Equals("bost_Close") || sCancel.Equals("tYES"))
                {
                    throw new Exception(String.Format(@"{0} order {1} has been closed or cancelled.", sOrderType, sDocNum));
                }
            }

            LogMethodEnded(_sCLASS_NAME, sMethodName);

            // True means the base order is closed. Because a closed order throws above unless
            // bValidateIfCancel is set, the default validation can only return false.
            if (sStatus.Equals("bost_Close"))
            {
                return true;
            }

            return false;
        }
    }
}
