/*
 * Enriches SAP Business One transaction XML during import by adding line-level query columns,
 * user-defined fields (U_ fields) and transportation names and codes to XElement trees. Each
 * method either appends child elements to the trees it is given or builds a replacement tree and
 * hands it back through a ref parameter. Generic lookups take one of three routes, chosen by the
 * shared flags _useSLForSAPSQL and _useSemantic: a named SQL query through ExecuteSQLQuery, a view
 * URL built on _sXSURL, or a semantic-layer URL built from _sSemURL. Entity lookups such as pick
 * lists, orders, business partners and shipping types call the Service Layer /b1s/v1 endpoints on
 * _sSLServer directly.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using System.Xml;
using System.Xml.Linq;
using Obdalia.Int.Platform.BSPPlugin;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;

namespace Obdalia.Int.Platform.BSPSAPB1SL
{
    /// <summary>
    /// Allows importing and exporting transaction data to and from an SAP Business One system.
    /// </summary>
    public partial class BSPSAPB1SL : BSPBasePlugin
    {
        /// <summary>
        /// Gets all Line Details based Querying Service Layer
        /// </summary>
        /// <param name="lstTxnIds"></param>
        /// <param name="txnInfo"></param>
        /// <param name="xLines"></param>
        private void QueryLineDetail(List<string> lstTxnIds, ImportTxnInfo txnInfo, ref XElement xLines)
        {
            string method = "QueryLineDetail()";
            LogMethodStarted(_sCLASS_NAME, method);
            // Only one of these two names gets set: the SQL query name when _useSLForSAPSQL is on,
            // otherwise the view name. Which view name is used depends on _useSemantic.
            string sViewName = "";
            string sCallSPName = string.Empty;
            // A draft uses one draft query whatever its transaction type. The suffix must match
            // "-Draft" exactly.
            if (txnInfo.Suffix.Equals("-Draft"))
            {
                if (_useSLForSAPSQL)
                    sCallSPName = "TRCGetLineDetailDF";
                else
                    sViewName = _useSemantic ? "GetLineDetailDF" : "GetLDDFParm";
            }
            else
            {
                // Purchase Order Acknowledgement and Warehouse Shipping Order share the
                // sales-order query. Any other transaction type leaves both names empty.
                switch (txnInfo.TransactionType)
                {
                    case "Advance Ship Notice":
                        if (_useSLForSAPSQL)
                            sCallSPName = "TRCGetLineDetailDelivery";
                        else
                            sViewName = _useSemantic ? "GetLineDetailDelivery" : "GetLDDeliParm";
                        break;
                    case "Invoice":
                        if (_useSLForSAPSQL)
                            sCallSPName = "TRCGetLineDetailInvocie";
                        else
                            sViewName = _useSemantic ? "GetLineDetailInvoice" : "GetLDInvParm";
                        break;
                    case "Purchase Order Acknowledgement":
                        if (_useSLForSAPSQL)
                            sCallSPName = "TRCGetLineDetailSO";
                        else
                            sViewName = _useSemantic ? "GetLineDetailSO" : "GetLDSOParm";
                        break;
                    case "Warehouse Shipping Order":
                        if (_useSLForSAPSQL)
                            sCallSPName = "TRCGetLineDetailSO";
                        else
                            sViewName = _useSemantic ? "GetLineDetailSO" : "GetLDSOParm";
                        break;
                }
            }
            // Returns without changing xLines when no query applies, for example for a non-draft
            // "Purchase Order".
            if (string.IsNullOrEmpty(sViewName) && string.IsNullOrEmpty(sCallSPName)) return;

            // Joins the IDs with underscores into one parameter for the view routes. For example,
            // ["12","15"] becomes "12_15". The SQL route does not use this value and issues one
            // query per ID instead.
            string sEntrys = string.Join("_", lstTxnIds);
            string sUrl = null;
            JArray jaRets = null;
            if (_useSLForSAPSQL)
            {
                jaRets = new JArray();
                foreach (var sEntry in lstTxnIds)
                {
                    // Builds a ParamList such as docEntry='12'. The ID is inserted between single
                    // quotes exactly as given.
                    var paramObj = new JObject(new JProperty("ParamList", $"docEntry='{sEntry}'"));
                    JObject JORet = ExecuteSQLQuery(sCallSPName, paramObj.ToString());
                    JArray jaValues = GetSQLQueryJArrayByJO(JORet, "value");
                    // Rows from every per-ID call are collected into one array, so the matching
                    // loop below handles all documents in a single pass.
                    if (jaValues != null && jaValues.Count() > 0)
                    {
                        foreach (var item in jaValues)
                            jaRets.Add(item);
                    }
                }
            }
            else
            {
                if (!_useSemantic)
                {
                    // Placeholder {1} takes the view name and {0} the joined IDs. For example,
                    // GetLDInvParm with "12_15" gives _sXSURL +
                    // "GetLDInvParm(entryArr='12_15')/Results?$format=json".
                    sUrl = _sXSURL + "{1}(entryArr='{0}')/Results?$format=json";
                    sUrl = string.Format(sUrl, sEntrys, sViewName);
                    jaRets = GetJArrayByXS(sUrl);
                }
                else
                {
                    // _sSemURL is a format string that takes the server, the view name and the
                    // parameter text, in that order.
                    sUrl = string.Format(_sSemURL, _sSLServer, sViewName, string.Format("entryArr='{0}'", sEntrys));
                    jaRets = GetJArrayBySL(sUrl);
                }
            }


            // Each row must be a JSON object with DocEntry and LineNum properties. Otherwise the
            // cast or the ToString calls below throw.
            var lstLineDetails = jaRets.ToList();
            foreach (JObject joRow in lstLineDetails)
            {
                String sDocEntry = joRow["DocEntry"].ToString();
                String sLineNum = joRow["LineNum"].ToString();
                // Only the first matching line receives the columns. A row with no matching line
                // is dropped. Draft lines carry the "-Draft" suffix on their DocEntry.
                XElement xLine = xLines.Elements().Where(l => l.Element("DocEntry").Value.Equals(sDocEntry + txnInfo.Suffix) && l.Element("LineNum").Value.Equals(sLineNum)).FirstOrDefault();
                if (xLine != null)
                {
                    // Copies every property except the four key or metadata ones as a child
                    // element named after the property. For example, row {DocEntry:12, LineNum:0,
                    // WhsCode:"01"} adds <WhsCode>01</WhsCode> to the draft line whose DocEntry is
                    // "12-Draft". Property names must be valid XML names, or the XElement
                    // constructor throws.
                    foreach (JToken jTok in joRow.Children())
                    {
                        if (!((JProperty)jTok).Name.Equals("__metadata") && !((JProperty)jTok).Name.Equals("ID")
                            && !((JProperty)jTok).Name.Equals("DocEntry") && !((JProperty)jTok).Name.Equals("LineNum"))
                        {
                            XElement xEle = new XElement(((JProperty)jTok).Name);
                            xEle.Value = ((JProperty)jTok).Value.ToString();
                            xLine.Add(xEle);
                        }
                    }
                }
            }
            LogMethodEnded(_sCLASS_NAME, method);
        }

        /// <summary>
        /// Retrieves picklist lines for transfer order if any.
        /// </summary>
        /// <param name="lstTxnIds"></param>
        /// <param name="xLines"></param>
        /// <param name="doc"></param>
        private void QueryLineDetailForTransferOrder(List<string> lstTxnIds, ImportTxnInfo txnInfo, ref XElement xLines, XmlDocument doc)
        {
            string method = "QueryLineDetailForTransferOrder()";
            LogMethodStarted(_sCLASS_NAME, method);
            // Reads the StockTransferLines elements that are grandchildren of the document root.
            // Each one yields exactly one output Line, in document order.
            IEnumerable<XElement> stockTransferLines = (XElement.Load(new XmlNodeReader(doc)).Elements()).Elements("StockTransferLines");
            List<string> nodeList = new List<string>();
            nodeList.Add("DocEntry");
            nodeList.Add("LineNum");
            nodeList.Add("BatchNumbers");
            nodeList.Add("SerialNumbers");
            // Builds a fresh tree that replaces xLines at the end, so the caller receives a
            // rebuilt structure rather than the original lines with additions.
            XElement nLines = new XElement("Lines");
            foreach (XElement stockTransferLine in stockTransferLines)
            {
                String sDocEntry = stockTransferLine.Element("DocEntry").Value;
                String sLineNum = stockTransferLine.Element("LineNum").Value;
                String sPickIdNo = stockTransferLine.Element("PickIdNo")?.Value;
                XElement nLine = new XElement("Line");
                XElement xLine = null;
                // When a PickIdNo is present, the match also requires an equal PickIdNo. In that
                // branch every candidate line must have PickIdNo, DocEntry and LineNum children,
                // or .Value throws.
                if (!String.IsNullOrEmpty(sPickIdNo))
                {
                    xLine = xLines.Elements().Where(l => {
                        String linedocEntry = l.Element("DocEntry").Value;
                        String linelineNum = l.Element("LineNum").Value;
                        String linepicIdNo = l.Element("PickIdNo").Value;
                        return linedocEntry.Equals(sDocEntry) && linelineNum.Equals(sLineNum) && linepicIdNo.Equals(sPickIdNo);
                    }
                    ).FirstOrDefault();
                }
                else
                {
                    // Without a pick ID, the first line with the same DocEntry and LineNum is
                    // taken.
                    xLine = xLines.Elements().Where(l =>
                    {
                        String linedocEntry = l.Element("DocEntry").Value;
                        String linelineNum = l.Element("LineNum").Value;
                        return linedocEntry.Equals(sDocEntry) && linelineNum.Equals(sLineNum);
                    }
                    ).FirstOrDefault();
                }

                // When nothing matches, an empty <Line/> is still added. This keeps the output
                // count equal to the number of stock transfer lines.
                if (xLine != null)
                {
                    // Copies each direct child as a flat text element, except BinAllocation, which
                    // is rebuilt with its structure further down.
                    foreach (XElement eLine in xLine.Elements())
                    {
                        if (!(eLine.Name == "BinAllocation"))
                        {
                            XElement newEl = new XElement(eLine.Name.ToString());
                            newEl.Value = eLine?.Value?.ToString();
                            nLine.Add(newEl);
                        }
                    }
                    // itemcode is null when the line has no ItemCode. The ItemCode elements added
                    // to lots are then empty.
                    var itemcode = xLine.Element("ItemCode")?.Value;
                    IEnumerable<XElement> batchList = xLine.Elements("BatchNumbers");
                    IEnumerable<XElement> serialList = xLine.Elements("SerialNumbers");
                    IEnumerable<XElement> binList = xLine.Elements("BinAllocation");

                    // Each BatchNumbers element becomes a Lot with its children copied one level
                    // deep. The parent line's item code is added when the batch lacks one.
                    foreach (XElement eleLot in batchList)
                    {
                        var xLot = new XElement("Lot");
                        foreach (XElement eLot in eleLot.Elements())
                        {
                            xLot.Add(new XElement(eLot.Name, eLot.Value.ToString()));
                        }
                        if (xLot.Element("ItemCode") == null)
                        {
                            xLot.Add(new XElement("ItemCode", itemcode));
                        }
                        nLine.Add(xLot);
                    }
                    // Serial numbers produce Lot elements of the same shape. They are placed after
                    // all the batch lots.
                    foreach (XElement eleLot in serialList)
                    {
                        var xLot = new XElement("Lot");
                        foreach (XElement eLot in eleLot.Elements())
                        {
                            xLot.Add(new XElement(eLot.Name, eLot.Value.ToString()));
                        }
                        if (xLot.Element("ItemCode") == null)
                        {
                            xLot.Add(new XElement("ItemCode", itemcode));
                        }
                        nLine.Add(xLot);
                    }

                    // Bin allocations keep their own element name, and no item code is added to
                    // them.
                    foreach (XElement eleLot in binList)
                    {
                        var xLot = new XElement("BinAllocation");
                        foreach (XElement eLot in eleLot.Elements())
                        {
                            xLot.Add(new XElement(eLot.Name, eLot.Value.ToString()));
                        }
                        nLine.Add(xLot);
                    }
                }
                nLines.Add(nLine);
            }
            // Hands the rebuilt tree back to the caller through the ref parameter.
            xLines = nLines;
            LogMethodEnded(_sCLASS_NAME, method);
        }

        /// <summary>
        /// Gets UDFs for a transaction, including header, Line, Package levels. User-defined fields 
        /// </summary>
        /// <param name="xHeadersEle"></param>
        /// <param name="xLinesEle"></param>
        /// <param name="xPacksEle"></param>
        /// <param name="xHeadersUdfEle"></param>
        /// <param name="xLinesUdfEle"></param>
        /// <param name="xPacksUdfEle"></param>
        private void QueryUdf(XElement xHeadersEle, XElement xLinesEle, XElement xPacksEle,
            ref XElement xHeadersUdfEle, ref XElement xLinesUdfEle, ref XElement xPacksUdfEle
            )
        {
            // Each header record becomes an <order> element that keeps only fields whose names
            // start with DocEntry or U_. The match is by prefix, so a name like "DocEntryX" is
            // kept too. A record with no such field yields an empty <order>, which preserves the
            // record count.
            xHeadersUdfEle = new XElement("headerUDF",
                from xHeaderEle in xHeadersEle.Elements()
                select new XElement("order",
                from xFieldEle in xHeaderEle.Elements()
                where xFieldEle.Name.ToString().StartsWith("DocEntry") || xFieldEle.Name.ToString().
                    StartsWith("U_")
                select xFieldEle));
            // Line records keep DocEntry, ItemCode and U_ fields under <line>. Because the
            // selected elements already have parents, LINQ to XML clones them, and the source
            // trees are left unchanged.
            xLinesUdfEle = new XElement("lineUDF",
                from xLineEle in xLinesEle.Elements()
                select new XElement("line",
                from xFieldEle in xLineEle.Elements()
                where xFieldEle.Name.ToString().StartsWith("DocEntry") || xFieldEle.Name.ToString().
                  StartsWith("ItemCode") || xFieldEle.Name.ToString().StartsWith("U_")
                select xFieldEle
                ));
            // Package records keep DocEntry, Number and U_ fields under <pack>. Prefix matching
            // also keeps names such as "NumberOfX".
            xPacksUdfEle = new XElement("packageUDF",
               from xPackEle in xPacksEle.Elements()
               select new XElement("pack",
               from xFieldEle in xPackEle.Elements()
               where xFieldEle.Name.ToString().StartsWith("DocEntry") || xFieldEle.Name.ToString().
               StartsWith("Number") || xFieldEle.Name.ToString().StartsWith("U_")
               select xFieldEle
               ));
        }

        /// <summary>
        /// Get the udf for picklist
        /// </summary>
        /// <param name="xLines"></param>
        private void QueryPickTicketUDF(ref XElement xLines, string sPickTicket)
        {
            String method = "QueryLineDetail()";
            LogMethodStarted(_sCLASS_NAME, method);
            // Reads the pick list entity by key. sPickTicket is inserted into the URL without
            // escaping.
            Uri uri = new Uri(string.Format("https://{0}/b1s/v1/PickLists({1})", _sSLServer, sPickTicket));
            HttpWebRequest httpWebRequest = WebRequest.Create(uri) as HttpWebRequest;
            JObject doc = SendRequest(httpWebRequest, null, "GET");
            // When the request returns null, xLines is left untouched.
            if (doc != null)
            {
                XElement xHeaderUDFEle = new XElement("OPKL_UDF");
                // Gathers every U_ property of the pick list into one OPKL_UDF element. That
                // element is attached even when it ends up empty.
                List<String> udfs = (from p in doc.Properties() select p.Name).ToList();
                foreach (var udf in udfs)
                {
                    if (udf.ToString().StartsWith("U_"))
                    {
                        XElement newEl = new XElement(udf, doc[udf].ToString());
                        xHeaderUDFEle.Add(newEl);
                    }
                }

                foreach (XElement xLine in xLines.Elements())
                {
                    // The same OPKL_UDF instance is added after the last child of each line. Once
                    // it has a parent, LINQ to XML clones it for every later line, so each line
                    // gets its own copy. A line with no children makes Last() throw.
                    xLine.Elements().Last().AddAfterSelf(xHeaderUDFEle);
                }
            }
            LogMethodEnded(_sCLASS_NAME, method);
        }

        /// <summary>
        /// For BP import, adds the transportation name for the transportation code found in a header.
        /// </summary>
        /// <param name="xHeader"></param>
        private void AddTrnspName(ref XElement xHeader, ref ImportTxnInfo txnInfo)
        {
            string method = "AddTrnspName()";
            LogMethodStarted(_sCLASS_NAME, method);
            // Finds TransportationCode at any depth, so every header record in the tree is covered
            // in one call.
            IEnumerable<XElement> xTrnspCodes =
                xHeader.Descendants("TransportationCode");
            if (xTrnspCodes.Count() > 0)
            {
                string sUrl = null;
                JArray jaTrspCodes = null;
                // Fetches the full code/name list once, using the same three-way route choice as
                // the line-detail query. Every code below is then resolved against this one list.
                if (_useSLForSAPSQL)
                {
                    JObject jaRet = ExecuteSQLQuery("TRCGetTrnspNameCodeList", string.Empty);
                    jaTrspCodes = GetSQLQueryJArrayByJO(jaRet, "value");
                }
                else
                {
                    if (!_useSemantic)
                    {
                        sUrl = _sXSURL + "GetTPListarm(NoInput='')/Results?$format=json";
                        jaTrspCodes = GetJArrayByXS(sUrl);
                    }
                    else
                    {
                        sUrl = string.Format(_sSemURL, _sSLServer, "GetTrnspNameCodeList", "NoInput=''");
                        jaTrspCodes = GetJArrayBySL(sUrl);
                    }
                }
                if (jaTrspCodes != null && jaTrspCodes.Count > 0)
                {
                    foreach (XElement xTrnspCode in xTrnspCodes)
                    {
                        string sTrnspCode = xTrnspCode.Value;
                        // Takes the first entry whose TrnspCode text equals the header code. For
                        // example, code "3" with entry {TrnspCode:3, TrnspName:"Ground"} inserts
                        // <TrnspName>Ground</TrnspName> directly after that TransportationCode.
                        // When there is no match or the name is empty, nothing is added.
                        string sTrnspName = jaTrspCodes.Where(n => ((JObject)n)["TrnspCode"].ToString().
                            Equals(sTrnspCode)).Select(n => ((JObject)n)["TrnspName"].ToString()).
                            FirstOrDefault();
                        if (!string.IsNullOrEmpty(sTrnspName))
                        {
                            xTrnspCode.AddAfterSelf(new XElement("TrnspName", sTrnspName));
                        }
                    }
                }
            }
            LogMethodEnded(_sCLASS_NAME, method);
        }

        /// <summary>
        /// For PO import, adds the transportation name for the transportation code 
        /// found in a third party business parter master record.
        /// </summary>
        /// <param name="xHeader"></param>
        private string AddTrnspNameForPurchaseOrder(ref XElement xHeader, XElement xLine, string sDocEntry, ref string baseRef)
        {
            string vendorID = string.Empty;
            // Only the first BaseEntry and BaseType in the line are used. First() throws if either
            // element is missing.
            string sBaseEnty = (xLine.Descendants("BaseEntry")).First().Value;
            string sBaseType = (xLine.Descendants("BaseType")).First().Value;
            // When the base entry is empty, the method returns early: baseRef and xHeader stay
            // unchanged, and the return value is an empty string.
            if (string.IsNullOrEmpty(sBaseEnty))
            {
                return string.Empty;
            }
            string spart = string.Format("?$filter=DocObjectCode eq '{0}' and DocEntry eq {1}", sBaseType, sBaseEnty);
            
            // Base type "23" is read from Quotations and any other type from Orders. For example,
            // BaseType "17" with BaseEntry "45" requests Orders?$filter=DocObjectCode eq '17' and
            // DocEntry eq 45.
            string sOrderType = sBaseType == "23" ? "Quotations" : "Orders";
            string sOrderUrl = "https://" + _sSLServer + "/b1s/v1/" + sOrderType + spart;
            HttpWebRequest httpWebRequest = WebRequest.Create(new Uri(EscapeUrl(sOrderUrl))) as HttpWebRequest;
            JObject doc = SendRequest(httpWebRequest, null, "GET");
            // Drops the metadata property before converting the JSON to XML under an "Order" root.
            doc.Remove("odata.metadata");
            XElement orders = XElement.Load(new XmlNodeReader(Newtonsoft.Json.JsonConvert.DeserializeXmlNode(doc.ToString(), "Order")));
            // Takes the first CardCode and DocNum anywhere in the result. These become the return
            // value and baseRef. First() throws when the response contains no document.
            vendorID = (orders.Descendants("CardCode")).First().Value;
            baseRef = (orders.Descendants("DocNum")).First().Value;
            if (!string.IsNullOrEmpty(vendorID))
            {
                string sBPUrl = string.Format("https://" + _sSLServer + "/b1s/v1/BusinessPartners?$select=ShippingType&$filter=CardCode eq '{0}'", vendorID);
                JObject jResponse = CallSLApiGetJObj(sBPUrl, null, "GET");
                // First is null when no business partner has that card code. The header then gets
                // no shipping data, but the vendor ID is still returned.
                if (jResponse["value"].First != null)
                {
                    var sShipType = jResponse["value"].First["ShippingType"].ToString();

                    // A ShippingType of "-1" is skipped, and the code/name list is not fetched.
                    if (!sShipType.Equals("-1"))
                    {
                        string sUrl = null;
                        JArray jaTrspCodes = null;
                        if (_useSLForSAPSQL)
                        {
                            JObject jaRet = ExecuteSQLQuery("TRCGetTrnspNameCodeList", string.Empty);
                            jaTrspCodes = GetSQLQueryJArrayByJO(jaRet, "value");
                        }
                        else
                        {
                            if (!_useSemantic)
                            {
                                sUrl = _sXSURL + "GetTPListarm(NoInput='')/Results?$format=json";
                                jaTrspCodes = GetJArrayByXS(sUrl);
                            }
                            else
                            {
                                sUrl = string.Format(_sSemURL, _sSLServer, "GetTrnspNameCodeList", "NoInput=''");
                                jaTrspCodes = GetJArrayBySL(sUrl);
                            }
                        }
                        if (jaTrspCodes != null && jaTrspCodes.Count > 0)
                        {
                            // Resolves the partner's ShippingType against the code/name list. The
                            // result is null when no entry matches.
                            string sTrnspName = jaTrspCodes.Where(n => ((JObject)n)["TrnspCode"].ToString().
                                Equals(sShipType)).Select(n => ((JObject)n)["TrnspName"].ToString()).
                                FirstOrDefault();
                            // Every header record must have a DocEntry child, or .Value throws.
                            // Only records whose DocEntry equals sDocEntry receive ShipType, and
                            // then ShipName, appended after their last child. ShipName is empty
                            // when the name was not found.
                            foreach (XElement xHeadEle in xHeader.Elements())
                            {
                                var curDocEntry = xHeadEle.Element("DocEntry").Value;
                                if (curDocEntry == sDocEntry)
                                {
                                    //Ship Type
                                    var xEle = new XElement("ShipType", sShipType);
                                    (xHeadEle.Elements()).Last().AddAfterSelf(xEle);
                                    //Ship Name
                                    var xEle2 = new XElement("ShipName", (!string.IsNullOrEmpty(sTrnspName)) ? sTrnspName : "");
                                    (xHeadEle.Descendants("ShipType")).First().AddAfterSelf(xEle2);
                                }
                            }
                        }
                    }
                }
            }
            // Returns the base document's CardCode whether or not any shipping data was added.
            return vendorID;
        }


        /// <summary>
        /// Adds the UDF for the Shipping Type of a Business Partner
        /// </summary>
        /// <param name="xHeader"></param>
        private void AddShippingTypeUDF(ref XElement xHeader)
        {
            string method = "AddShippingTypeUDF()";
            LogMethodStarted(_sCLASS_NAME, method);
            // Each TransportationCode found anywhere in the header is handled independently.
            IEnumerable<XElement> xTrnspCodes =
                 xHeader.Descendants("TransportationCode");
            if (xTrnspCodes.Count() > 0)
            {
                foreach (XElement t in xTrnspCodes)
                {
                    var sTrnspCode = t.Value.ToString();
                    // An empty code or "-1" is skipped with a trace. The trace reads the first
                    // DocNum under the code's parent, so a missing DocNum makes .Value throw.
                    if (string.IsNullOrEmpty(sTrnspCode) || sTrnspCode == "-1")
                    {
                        LogTrace(String.Format("Cannot Pull UDFs from Table OSHP, Transportation Code" +
                        "(TrnspCode) Was Not Found in Header of Sales Order: {0}.",
                        t.Parent.Descendants("DocNum").FirstOrDefault().Value.ToString()), null);
                        continue;
                    }
                    LogTrace(String.Format("Transportation Code(TrnspCode) from Header Level: {0}", sTrnspCode), null);
                    // The code is the entity's key, so the shipping type itself comes back.
                    String sUrl = string.Format("https://{0}/b1s/v1/ShippingTypes({1})", _sSLServer, sTrnspCode);

                    JObject oResponse = CallSLApiGetJObj(sUrl, null, "GET");
                    // A null response is traced and the loop moves on to the next code.
                    if (oResponse == null)
                    {
                        LogTrace("Cannot Pull UDFs from Table OSHP, Cannot Find Info Based on" +
                            " Transpotation Code(TrnspCode): " + sTrnspCode, null);
                        LogMethodEnded(_sCLASS_NAME, method);
                        continue;
                    }
                    // Each U_ property is inserted directly after the code element, so the
                    // properties end up in reverse order. For example, U_A then U_B gives
                    // TransportationCode, U_B, U_A.
                    foreach (JProperty oProp in oResponse.Properties())
                    {
                        if (oProp.Name.StartsWith("U_"))
                        {

                            t.AddAfterSelf(new XElement(oProp.Name.ToString(), oProp.Value.ToString()));
                        }
                    }
                }
            }
            LogMethodEnded(_sCLASS_NAME, method);
        }

        /// <summary>
        /// Adds the UDFs of the Business Partner found by the card code in a header
        /// </summary>
        /// <param name="xHeader"></param>
        private void AddBusinessPartnerUDF(ref XElement xHeader)
        {
            string method = "AddBusinessPartnerUDF()";
            LogMethodStarted(_sCLASS_NAME, method);
            IEnumerable<XElement> xTrnspCodes =
                 xHeader.Descendants("CardCode");
            if (xTrnspCodes.Count() > 0)
            {
                foreach (XElement t in xTrnspCodes)
                {
                    // The card code is escaped with EscapeCharacter before it goes into the OData
                    // filter string.
                    var sTrnspCode = t.Value;
                    LogTrace(String.Format("Customer Card Code(CardCode) from Header Level: {0}", sTrnspCode), null);
                    String sUrl = string.Format("https://{0}/b1s/v1/BusinessPartners?$filter=CardCode eq '{1}'", _sSLServer, EscapeCharacter(sTrnspCode));
                    JObject oResponse = CallSLApiGetJObj(sUrl, null, "GET");
                    // Skips the code when the request fails or no business partner matches. Only
                    // the first match is used below.
                    if (oResponse == null || oResponse["value"].First == null)
                    {
                        LogTrace("Cannot Pull UDFs from Table OCRD, Cannot not Find Info Based on" +
                            " Customer Card Code(CardCode): " + sTrnspCode, null);
                        LogMethodEnded(_sCLASS_NAME, method);
                        continue;
                    }
                    // Each child of a JSON object is a JProperty. Every U_ property is inserted
                    // right after CardCode, so the properties appear in reverse order.
                    foreach (JProperty oProp in oResponse["value"].First.Children())
                    {
                        if (oProp.Name.StartsWith("U_"))
                        {
                            t.AddAfterSelf(new XElement(oProp.Name.ToString(), oProp.Value.ToString()));
                        }
                    }
                }
            }
            LogMethodEnded(_sCLASS_NAME, method);
        }
    }
}
