/*
 * Builds the XML sections of an outgoing document from data fetched through the Service Layer and
 * related query endpoints. QueryDocHeader turns each header of the fetched document into a
 * Transaction child with summed weight and volume, then GetAdditionalFieldDocument appends
 * currency elements for invoices. QueryDocNestedLines gathers the document lines, expands bills of
 * materials through FindChildrenItems, and fills a father line's empty price and totals from its
 * component lines via CalculateBOMField. It then deletes component lines that their header did not
 * ask for. The remaining helpers fetch business partner, company address, payment term and company
 * name data and reshape it into XElements.
 */
namespace Obdalia.Int.Platform.BSPSAPB1SL
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using Obdalia.Int.Platform.BSPPlugin;
    using System.Xml.Linq;
    using System.Linq;
    using System.Xml;
    using System.Net;
    using System.Xml.XPath;

    public partial class BSPSAPB1SL : BSPBasePlugin
    {
        #region override functions

        #region XML Node Functions

        /// <summary>
        /// Fetches the listed business partners in one GET and returns a BPAddr element with one
        /// child per partner, or null when the response holds none. Each child keeps the partner's
        /// flat fields. The BPAddresses array is dropped, but first its ship-to and bill-to entries
        /// supply State1, State2 and StreetNo.
        /// </summary>
        private XElement QueryBPAddress(List<string> lstCustomers)
        {
            XElement xBPAddress = null;

            string sSLUrl = "https://" + _sSLServer + "/b1s/v1/BusinessPartners?$select=CardCode,CardName,Phone1,Phone2,Fax,ContactPerson,AdditionalID,Address,ZipCode,City,County,Country,Block,ShipToDefault,MailAddress,MailZipCode,MailCity,MailCounty,MailCountry,City,County,Country,BilltoDefault,BPAddresses&$filter=";
            bool isFistTime = true;
            // Joins one CardCode test per customer with or, so A1 and B'2 give CardCode eq 'A1' or
            // CardCode eq 'B''2'. An empty list leaves nothing after $filter=.
            foreach (string sCustomer in lstCustomers)
            {
                if (!isFistTime)
                {
                    sSLUrl += " or ";
                }
                else
                {
                    isFistTime = false;
                }

                sSLUrl += String.Format("CardCode eq '{0}'", sCustomer?.Replace("'", "''"));
            }

            HttpWebRequest req = WebRequest.Create(new Uri(EscapeUrl(sSLUrl))) as HttpWebRequest;
            JObject jResult = SendRequest(req, null, "GET");

            // Without this removal the metadata property would become a sibling of the value
            // elements under BPAddr and would be iterated as if it were a partner.
            jResult.Remove("odata.metadata");

            try
            {
                // DeserializeXmlNode wraps the JSON in a BPAddr root, so FirstChild is that root
                // and each of its value children is one partner.
                foreach (XmlNode node in JsonConvert.DeserializeXmlNode(jResult.ToString(), "BPAddr").FirstChild.ChildNodes)
                {
                    if (xBPAddress == null)
                    {
                        xBPAddress = new XElement("BPAddr");
                    }
                    XElement xBPAddr = XElement.Load(new XmlNodeReader(node));
                    // Only the XElement copy loses BPAddresses; the XPath lookups below run on the
                    // original node, which still holds them.
                    xBPAddr.Elements("BPAddresses").Remove(); //remove unwant array node
                    // Value throws a NullReferenceException if a partner lacks a ShipToDefault or
                    // BilltoDefault element.
                    string sShipToCode = xBPAddr.Element("ShipToDefault").Value;
                    string sBillToCode = xBPAddr.Element("BilltoDefault").Value;
                    // GenerateConcatForXPath builds the right-hand side of the AddressName
                    // comparison from the default address name. State1 and State2 both receive the
                    // State of the ship-to entry, and neither is added when no entry has that
                    // name.
                    if (node.SelectSingleNode("BPAddresses[AddressName=" + GenerateConcatForXPath(sShipToCode) + "]") != null)
                    {
                        xBPAddr.Add(new XElement("State1", node.SelectSingleNode("BPAddresses[AddressName=" + GenerateConcatForXPath(sShipToCode) + "]/State").InnerText));
                        xBPAddr.Add(new XElement("State2", node.SelectSingleNode("BPAddresses[AddressName=" + GenerateConcatForXPath(sShipToCode) + "]/State").InnerText));
                    }
                    // StreetNo comes from the bill-to entry and is left out when no entry has that
                    // name.
                    if (node.SelectSingleNode("BPAddresses[AddressName=" + GenerateConcatForXPath(sBillToCode) + "]") != null)
                    {
                        xBPAddr.Add(new XElement("StreetNo", node.SelectSingleNode("BPAddresses[AddressName=" + GenerateConcatForXPath(sBillToCode) + "]/StreetNo").InnerText));
                    }
                    xBPAddress.Add(xBPAddr);
                }
            }
            catch (Exception)
            {
                throw;
            }

            return xBPAddress;
        }

        /// <summary>
        /// Returns the company's address as an element renamed CompanyAddress, fetched in one of
        /// three ways chosen by the flags: a named SQL query run through the Service Layer, an XS
        /// service call, or a semantic-layer URL. Each branch first looks up the company name with
        /// GetCompanyName, which costs one more POST.
        /// </summary>
        private XElement CreateComAddrXML()
        {
            string sMethodName = "QueryDocAddress()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            string sXSUrl = "";
            XElement xResult = null;
            string sCompanyName = "";

            if (_useSLForSAPSQL)
            {
                JObject oParameter = new JObject();
                // Quotes in the company name are doubled for the SQL parameter. The other two
                // branches escape them as well.
                JProperty jComName = new JProperty("ParamList", "comName='" + GetCompanyName()?.Replace("'", "''") + "'");
                oParameter.Add(jComName);
                var jResult = ExecuteSQLQuery("TRCGetComAddr", oParameter.ToString());
                xResult = GetSQLQueryXElementByJO(jResult, "GetComAddr");
            }
            else
            {
                if (!_useSemantic)
                {
                    // In the XS path the escaped company name fills comName='{0}', and the results
                    // child of the GetComAddrParm element becomes the result.
                    sXSUrl = _sXSURL + "GetComAddrParm(comName='{0}')/Results?$format=json";
                    xResult = GetXElementByXS(String.Format(sXSUrl, EscapeCharacter(GetCompanyName())), "GetComAddrParm").Element("results");
                }
                else
                {
                    // The semantic path passes true to EscapeCharacter and fills _sSemURL with the
                    // server, the view name and the parameter text as its three arguments.
                    sCompanyName = EscapeCharacter(GetCompanyName(), true);
                    sXSUrl = String.Format(_sSemURL, _sSLServer, "GetComAddr", String.Format("comName='{0}'", sCompanyName));
                    xResult = GetXElementBySL(sXSUrl, "GetComAddr");
                }
            }

            // Renaming changes only the root name, and the fetched children are kept. A null
            // result from any branch makes this line throw.
            xResult.Name = "CompanyAddress";

            LogMethodEnded(_sCLASS_NAME, sMethodName);
            return xResult;
        }

        /// <summary>
        /// Reads one payment terms type by key and returns only its group name. The key goes in
        /// parentheses, so GroupNumber 3 gives .../PaymentTermsTypes(3). A response without
        /// PaymentTermsGroupName makes ToString throw.
        /// </summary>
        private XElement CreatePaymentTerm(string GroupNumber)
        {
            string sMethodName = "CreatePaymentTerm()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            string sTemp = string.Format("({0})", GroupNumber);
            string sSLUrl = "https://" + _sSLServer + "/b1s/v1/PaymentTermsTypes" + sTemp;

            XElement xResult = null;
            HttpWebRequest req = WebRequest.Create(new Uri(EscapeUrl(sSLUrl))) as HttpWebRequest;
            JObject jResult = SendRequest(req, null, "GET");

            jResult.Remove("odata.metadata");

            xResult = new XElement("PaymentTermsGroupName", jResult["PaymentTermsGroupName"].ToString());

            LogMethodEnded(_sCLASS_NAME, sMethodName);
            return xResult;
        }

        /// <summary>
        /// Posts with no body to CompanyService_GetAdminInfo and returns CompanyName, or null when
        /// the response has no such property.
        /// </summary>
        private string GetCompanyName()
        {
            string sURL = "https://" + _sSLServer + "/b1s/v1/CompanyService_GetAdminInfo";
            JObject jOrders = CallSLApiGetJObj(sURL, null, "POST");
            return jOrders["CompanyName"]?.ToString();
        }

        #endregion XML Node Functions

        /// <summary>
        /// Appends one sAddressType element to xHeader for each element under xAddress, and does
        /// nothing when xAddress is null. With ShipToAddress the prefix is ShipTo: a child named
        /// ShipToStreet is copied, BillToStreet is not, and AdresType is set to ShipTo.
        /// </summary>
        private void CreateAddressXml(XElement xHeader, XElement xAddress, string sAddressType)
        {
            // Expects names of at least six characters; a shorter sAddressType makes Substring
            // throw. Child elements whose names start with these six characters are copied under
            // their own names, and DocEntry is copied unchanged.
            var sTruncatedAddressType = sAddressType.Substring(0, 6);

            if (xAddress != null)
            {
                // Each node is cast to XElement, so a text or comment node directly under xAddress
                // throws InvalidCastException.
                foreach (XElement xAddr in xAddress.Nodes())
                {
                    XElement xShipToAddress = new XElement(sAddressType);
                    foreach (XElement xChild in xAddr.Elements())
                    {
                        string sElementName = xChild.Name.ToString();
                        if (sElementName.StartsWith(sTruncatedAddressType))
                        {
                            xShipToAddress.Add(new XElement(sElementName, xChild.Value));
                        }
                        if (sElementName == "DocEntry")
                        {
                            // xChild still has a parent, so Add copies it and the source address
                            // stays unchanged.
                            xShipToAddress.Add(xChild);
                        }
                    }
                    xShipToAddress.Add(new XElement("AdresType", sTruncatedAddressType));
                    xHeader.Add(xShipToAddress);
                }
            }

        }


        /// <summary>
        /// Replaces xHeader with a new Transaction element that holds one reshaped copy of each
        /// top-level element of doc. lstTxnIds is only tested for being non-empty; when it is
        /// empty, xHeader is left as passed in and nothing is fetched.
        /// </summary>
        private void QueryDocHeader(List<string> lstTxnIds, ImportTxnInfo txnInfo, ref XElement xHeader, XmlDocument doc, string sPickStatus = "")
        {
            string sMethodName = "QueryDocHeader()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            // Read once per call. When true, each header gets the address of its lines' warehouse.
            bool useWarehouseAddress = _oConfigSettings.GetBoolValue("UseWarehouse", false, false);
            if (lstTxnIds.Any())
            {
                xHeader = new XElement("Transaction");

                foreach (var xTxnHeader in XElement.Load(new XmlNodeReader(doc)).Elements())
                {
                    decimal totalWeight = 0;
                    decimal totalVolume = 0;
                    XElement xWarehouseAddresses = null;
                    string sWarehouseCode = String.Empty;
                    // Lines weighing 1.5 and 2.25 give a Weight of 3.75. sWarehouseCode keeps the
                    // last line's code and stays empty for a header with no lines.
                    foreach (var xDraftLine in xTxnHeader.Elements("DocumentLines"))
                    {
                        // The service writes numbers with a dot, whatever the host locale. An
                        // empty Weight1 or Volume value throws.
                        totalWeight += Decimal.Parse(xDraftLine.Element("Weight1").Value.ToString(), System.Globalization.CultureInfo.InvariantCulture);
                        totalVolume += Decimal.Parse(xDraftLine.Element("Volume").Value.ToString(), System.Globalization.CultureInfo.InvariantCulture);
                        sWarehouseCode = xDraftLine.Element("WarehouseCode").Value.ToString();
                    }

                    if (useWarehouseAddress)
                    {
                        xWarehouseAddresses = QueryWarehouseAddress(null, sWarehouseCode);
                    }

                    // The line and extension arrays are dropped only after the loop above has read
                    // them.
                    xTxnHeader.Elements("DocumentLines").Remove();
                    xTxnHeader.Elements("TaxExtension").Remove();
                    xTxnHeader.Elements("AddressExtension").Remove();
                    xTxnHeader.Add(new XElement("Weight", totalWeight));
                    xTxnHeader.Add(new XElement("Volume", totalVolume));
                    // When the warehouse lookup is off, xWarehouseAddresses is null and Add
                    // ignores it.
                    xTxnHeader.Add(xWarehouseAddresses);
                    xHeader.Add(xTxnHeader);
                }

                // Runs once after all headers are built, because it reads the first value element
                // of xHeader.
                GetAdditionalFieldDocument(txnInfo.QueryCmd, xHeader);
            }
            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        /// <summary>
        /// Adds extra invoice fields to the header. Only the Invoices command maps to a query
        /// (GetAddInv); any other command returns without making a call.
        /// </summary>
        private void GetAdditionalFieldDocument(string QueryCmd, XElement xHeader)
        {
            var sTempGetAPIName = "";

            if (QueryCmd == "Invoices")
            {
                sTempGetAPIName = "GetAddInv";
            }

            if (!String.IsNullOrEmpty(sTempGetAPIName))
            {
                string sXSUrl = null;

                // Only the first value child of xHeader is read, and only that child receives the
                // CurSource elements below. A header without value or DocEntry throws here.
                string docEntry = xHeader.Element("value").Element("DocEntry").Value;
                XElement xResult = null;

                // Uses the same three-way choice of data source as CreateComAddrXML; the SQL
                // branch doubles quotes in the parameter.
                if (_useSLForSAPSQL)
                {
                    JObject oParameter = new JObject();
                    JProperty jparam = new JProperty("ParamList", "docEntry='" + docEntry.Replace("'", "''") + "'");
                    oParameter.Add(jparam);
                    var jResult = ExecuteSQLQuery("TRCGetAddInv", oParameter.ToString());

                    xResult = GetSQLQueryXElementByJO(jResult, "GetAddInv");
                }
                else
                {
                    if (!_useSemantic)
                    {
                        // {1} takes the API name and {0} the docEntry, giving
                        // GetAddInvParm(docEntry='...').
                        sXSUrl = String.Format( _sXSURL + "{1}Parm(docEntry='{0}')/Results?$format=json",docEntry,sTempGetAPIName);
                        xResult = GetXElementByXS(sXSUrl, "GetAddInv");
                    }
                    else
                    {
                        sXSUrl = String.Format(_sSemURL, _sSLServer, sTempGetAPIName, String.Format("docEntry='{0}'", docEntry));
                        xResult = GetXElementBySL(sXSUrl, "GetAddInv");
                    }
                }

                
                // Every CurSource at any depth of the result is appended. A null xResult throws
                // here.
                foreach (XElement xCurSource in xResult.Descendants("CurSource"))
                {
                    xHeader.Element("value").Add(xCurSource);
                }
            }
        }


        /// <summary>
        /// Returns through xLinesEle a lines element with every document line of xmlTxnDoc, and
        /// through xBOMEle whatever FindChildrenItems leaves in xResult. For ordinary documents it
        /// also expands bills of materials, fills empty father prices and totals from their
        /// components, and removes component lines that were not requested. For the two stock
        /// transfer shipment advice types the lines are only collected, and xBOMEle comes back
        /// null.
        /// </summary>
        private void QueryDocNestedLines(ImportTxnInfo objImportTxnInfo, ref XElement xLinesEle, List<TxnHeader> lstObjTxnHeader, XmlDocument xmlTxnDoc, ref XElement xBOMEle)
        {
            string sMethodName = "QueryDocNestedLines";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            XElement xResult = null;

            //Get DocumentLines section for invoice txn

            XElement xBody = new XElement("lines");
            // Every value element at any depth counts as a document header.
            foreach (XmlNode node in xmlTxnDoc.SelectNodes("descendant::value"))
            {
                // Stock transfer shipment advice documents keep their lines under
                // StockTransferLines rather than DocumentLines.
                var sDocLinesNodeName = objImportTxnInfo.TransactionType == "Warehouse Stock Transfer Shipment Advice" || objImportTxnInfo.TransactionType == "Warehouse Stock Transfer Shipment Advice - Pick List"  ? "StockTransferLines" : "DocumentLines";
                foreach (var output in node.SelectNodes(sDocLinesNodeName))
                {
                    var xDocumentLine = XElement.Load(new XmlNodeReader((XmlNode)output));
                    // Lines inherit their header's DocEntry when they lack one, because every
                    // later match between lines, headers and components goes through DocEntry.
                    if (xDocumentLine.Element("DocEntry") == null)
                    {
                        xDocumentLine.Add(new XElement("DocEntry", node.SelectSingleNode("DocEntry").InnerText));
                    }
                    xBody.Add(xDocumentLine);
                }
            }

            bool incluedBOMFather = false;
            //Only handle BOM if TransactionType is not pick list. Otherwise, lose to much time for loop on every pick line iteration.
            if (objImportTxnInfo.TransactionType != "Warehouse Stock Transfer Shipment Advice" && objImportTxnInfo.TransactionType != "Warehouse Stock Transfer Shipment Advice - Pick List")
            {
                // The father BOM list is fetched once per call and shared by every line below.
                XElement xBOM = GetFatherBOM();
                // Fathers are split by TreeType into S codes and T codes. Both lists are checked
                // before totals are summed onto a father line.
                var sTreeTypeFathers = xBOM.Elements().Where(xBOMFatherEle => xBOMFatherEle.Element("TreeType").Value.Equals("S")).Select(xBOMFatherEle => xBOMFatherEle.Element("Code").Value).ToArray();
                var sTreeTypeCustomerBOMFathers = xBOM.Elements().Where(xBOMFatherEle => xBOMFatherEle.Element("TreeType").Value.Equals("T")).Select(xBOMFatherEle => xBOMFatherEle.Element("Code").Value).ToArray();

                // Header DocEntries are compared without the -Draft suffix, so a draft and its
                // document share one entry in these lists.
                var lstDocEntryIncludeComponent = lstObjTxnHeader.Where(objTxnHeader => objTxnHeader.IncludeComponents).Select(objTxnHeader => objTxnHeader.DocEntry.Replace("-Draft", "")).ToList();
                var lstDocEntryOnlyComponent = lstObjTxnHeader.Where(objTxnHeader => objTxnHeader.sComponentOptions != null && objTxnHeader.sComponentOptions == "Include Only Component").Select(objTxnHeader => objTxnHeader.DocEntry.Replace("-Draft", "")).ToList();
                var dicDocEntrySkipBOMPriceCalculation = new Dictionary<string, bool>();
                // Dictionary.Add throws ArgumentException if two headers share a DocEntry. These
                // keys keep any -Draft suffix and are looked up with the line's DocEntry as it
                // stands.
                lstObjTxnHeader.ForEach(e => dicDocEntrySkipBOMPriceCalculation.Add(e.DocEntry, e.bSkipCalcBOMPrice));
                var dicDocEntryBomTdtCalc = new Dictionary<string, bool>();
                lstObjTxnHeader.ForEach(e => dicDocEntryBomTdtCalc.Add(e.DocEntry, e.bCalcBOMTxDiscTtl));

                // The loop walks a snapshot taken once, so lines inserted by FindChildrenItems
                // during the loop are not visited themselves. Lines marked processed="true" are
                // skipped.
                foreach (var xLineEle in xBody.Elements().ToList())
                {
                    if (xLineEle.Attribute("processed")==null || !xLineEle.Attribute("processed").Value.Equals("true"))
                    {
                        double dOriginalQuantity = double.Parse(xLineEle.Element("Quantity").Value);
                        var sItemCode = xLineEle.Element("ItemCode").Value;
                        string sDocEntry = xLineEle.Element("DocEntry").Value;
                        string sLineTreeType = xLineEle.Element("TreeType").Value;
                        int iLevel = 1;
                        // The position is looked up again on each pass because earlier iterations
                        // may have inserted component lines before this one.
                        int iIndex = xBody.Elements().ToList().IndexOf(xLineEle);

                        var bSkipBomPriceCalc = dicDocEntrySkipBOMPriceCalculation != null && dicDocEntrySkipBOMPriceCalculation.Keys.Contains(sDocEntry) ? dicDocEntrySkipBOMPriceCalculation[sDocEntry] : false;
                        var bCalcBomTdtx = dicDocEntryBomTdtCalc != null && dicDocEntryBomTdtCalc.Keys.Contains(sDocEntry) ? dicDocEntryBomTdtCalc[sDocEntry]:false;

                        // Starts as the current line itself. It is passed by ref so that
                        // FindChildrenItems can replace it.
                        XElement xLineEleAfter = xBody.Elements().ToList().ElementAt(iIndex);

                        //If a draft it be checked with "-Draft" placed at the end.
                        if (lstDocEntryOnlyComponent.Contains(sDocEntry.Replace("-Draft", "")))
                        {
                            incluedBOMFather = true;
                        }
                        else
                        {
                            incluedBOMFather = false;
                        }

                        //if txn is "Include components" or BOM
                        if (lstDocEntryIncludeComponent.Contains(sDocEntry.Replace("-Draft", "")) || sLineTreeType.Equals("iSalesTree") || sLineTreeType.Equals("iTemplateTree"))
                        {
                            //add components
                            FindChildrenItems(xBOM,ref xResult,xLineEle,false,ref xLineEleAfter, dOriginalQuantity, sItemCode, sItemCode, iLevel, "false", "", "",incluedBOMFather, sTreeTypeFathers);
                        }

                        // Runs after the expansion above because the price is summed from the
                        // component lines it produced. Components are added for sales and template
                        // tree lines even when the header does not include components; they feed
                        // these sums and are removed after the loop.
                        if (!bSkipBomPriceCalc)
                        {
                            // A father quantity of 2 with components priced 5 (quantity 4) and 3
                            // (quantity 2) gives (5*4 + 3*2) / 2 = 13 per unit. A component must
                            // carry fatherTop equal to this item code and the same DocEntry. A
                            // zero father quantity excludes every component, so there is no
                            // division by zero. A non-positive sum leaves Price as it was.
                            if (xLineEle.Element("Price") == null || 0 == double.Parse(xLineEle.Element("Price").Value))
                            {
                                var sumLineTotal = Convert.ToDouble(xBody.Elements().Where(xTempLineEle => xTempLineEle.Attribute("fatherTop") != null
                                    && xTempLineEle.Attribute("fatherTop").Value == sItemCode
                                    && xTempLineEle.Element("UnitPrice") != null
                                    && xTempLineEle.Attribute("isComponent") != null
                                    && xTempLineEle.Attribute("isComponent").Value == "true"
                                    && xTempLineEle.Element("DocEntry").Value == sDocEntry
                                    && double.Parse(xLineEle.Element("Quantity").Value, System.Globalization.NumberStyles.Float)!=0).Sum(xTempLineEle => (Convert.ToDouble(xTempLineEle.Element("UnitPrice").Value == String.Empty ? "0" : xTempLineEle.Element("UnitPrice").Value) * double.Parse(xTempLineEle.Element("Quantity").Value, System.Globalization.NumberStyles.Float) / double.Parse(xLineEle.Element("Quantity").Value, System.Globalization.NumberStyles.Float))));
                                if (sumLineTotal > 0)
                                {
                                    xLineEle.SetElementValue("Price", Math.Round(sumLineTotal, 6));
                                }
                            }
                        }

                        // Totals are rolled up only for documents that ask for it and do not
                        // already show their components, and only onto lines whose item is an S or
                        // T father.
                        if (bCalcBomTdtx && !lstDocEntryIncludeComponent.Contains(sDocEntry.Replace("-Draft", "")))
                        {
                            //We only include Child items if they are a father.
                            if (sTreeTypeFathers.Contains(sItemCode) || sTreeTypeCustomerBOMFathers.Contains(sItemCode))
                            {
                                // Each field is filled only when it is missing or zero, and only
                                // with a positive sum; component TaxTotal values of 1.2 and 0.8
                                // give 2.
                                if (xLineEle.Element("TaxTotal") == null || 0 == double.Parse(xLineEle.Element("TaxTotal").Value))
                                {
                                    var sumTaxTotal = CalculateBOMField("TaxTotal", sItemCode, sDocEntry, xBody);
                                    if (sumTaxTotal > 0)
                                    {
                                        xLineEle.SetElementValue("TaxTotal", Math.Round(sumTaxTotal, 6));
                                    }
                                }
                                if (xLineEle.Element("NetTaxAmount") == null || 0 == double.Parse(xLineEle.Element("NetTaxAmount").Value))
                                {
                                    var sumNetTaxAmount = CalculateBOMField("NetTaxAmount", sItemCode, sDocEntry, xBody);
                                    if (sumNetTaxAmount > 0)
                                    {
                                        xLineEle.SetElementValue("NetTaxAmount", Math.Round(sumNetTaxAmount, 6));
                                    }
                                }
                                if (xLineEle.Element("NetTaxAmountFC") == null || 0 == double.Parse(xLineEle.Element("NetTaxAmountFC").Value))
                                {
                                    var sumNetTaxAmountFC = CalculateBOMField("NetTaxAmountFC", sItemCode, sDocEntry, xBody);
                                    if (sumNetTaxAmountFC > 0)
                                    {
                                        xLineEle.SetElementValue("NetTaxAmountFC", Math.Round(sumNetTaxAmountFC, 6));
                                    }
                                }
                                if (xLineEle.Element("NetTaxAmountSC") == null || 0 == double.Parse(xLineEle.Element("NetTaxAmountSC").Value))
                                {
                                    var sumNetTaxAmountSC = CalculateBOMField("NetTaxAmountSC", sItemCode, sDocEntry, xBody);
                                    if (sumNetTaxAmountSC > 0)
                                    {
                                        xLineEle.SetElementValue("NetTaxAmountSC", Math.Round(sumNetTaxAmountSC, 6));
                                    }
                                }
                                if (xLineEle.Element("LineTotal") == null || 0 == double.Parse(xLineEle.Element("LineTotal").Value))
                                {
                                    var sumLineTotal = CalculateBOMField("LineTotal", sItemCode, sDocEntry, xBody);
                                    if (sumLineTotal > 0)
                                    {
                                        xLineEle.SetElementValue("LineTotal", Math.Round(sumLineTotal, 6));
                                    }
                                }
                                if (xLineEle.Element("GrossTotal") == null || 0 == double.Parse(xLineEle.Element("GrossTotal").Value))
                                {
                                    var sumGrossTotal = CalculateBOMField("GrossTotal", sItemCode, sDocEntry, xBody);
                                    if (sumGrossTotal > 0)
                                    {
                                        xLineEle.SetElementValue("GrossTotal", Math.Round(sumGrossTotal, 6));
                                    }
                                }
                                if (xLineEle.Element("GrossTotalFC") == null || 0 == double.Parse(xLineEle.Element("GrossTotalFC").Value))
                                {
                                    var sumGrossTotalFC = CalculateBOMField("GrossTotalFC", sItemCode, sDocEntry, xBody);
                                    if (sumGrossTotalFC > 0)
                                    {
                                        xLineEle.SetElementValue("GrossTotalFC", Math.Round(sumGrossTotalFC, 6));
                                    }
                                }
                                if (xLineEle.Element("GrossTotalSC") == null || 0 == double.Parse(xLineEle.Element("GrossTotalSC").Value))
                                {
                                    var sumGrossTotalSC = CalculateBOMField("GrossTotalSC", sItemCode, sDocEntry, xBody);
                                    if (sumGrossTotalSC > 0)
                                    {
                                        xLineEle.SetElementValue("GrossTotalSC", Math.Round(sumGrossTotalSC, 6));
                                    }
                                }
                                // The first matching component's TaxCode is copied. If no
                                // component has one, SetElementValue receives null and removes any
                                // empty TaxCode element.
                                if (xLineEle.Element("TaxCode") == null || String.IsNullOrEmpty(xLineEle.Element("TaxCode").Value))
                                {
                                    var sTaxCode = xBody.Elements().Where(xTempLineEle => xTempLineEle.Attribute("fatherTop") != null
                                        && xTempLineEle.Attribute("fatherTop").Value == sItemCode
                                        && xTempLineEle.Element("TaxCode") != null
                                        && xTempLineEle.Attribute("isComponent") != null
                                        && xTempLineEle.Attribute("isComponent").Value == "true"
                                        && xTempLineEle.Element("DocEntry").Value == sDocEntry
                                        && true).Select(xTempLineEle => xTempLineEle.Element("TaxCode").Value).FirstOrDefault();
                                    xLineEle.SetElementValue("TaxCode", sTaxCode);
                                }
                            }
                        }
                        
                         
                    }
                }

                // Change the pick list to a component list
                if (lstDocEntryOnlyComponent.Count > 0)
                {
                    // Only Warehouse Shipping Order selects the other style in FixForPriraTo.
                    // After this call, every component line whose DocEntry, without -Draft, is not
                    // in the include-components list is deleted.
                    bool serpPickListStyle = objImportTxnInfo.TransactionType == "Warehouse Shipping Order"; // if need put other types to use new style for pick list
                    FixForPriraTo(xBody, lstDocEntryIncludeComponent, lstDocEntryOnlyComponent, serpPickListStyle);
                }
                //remove the non selected elements of xml
                xBody.Elements().Where(xTempLineEle => xTempLineEle.Attribute("isComponent")?.Value == "true"
                && !lstDocEntryIncludeComponent.Contains(xTempLineEle.Element("DocEntry").Value.Replace("-Draft", ""))).ToList().ForEach(xTempLineEle => xTempLineEle.Remove());
            }

            //return values 
            xLinesEle = xBody;
            // xResult changes only through the ref argument of FindChildrenItems; if no call sets
            // it, null is returned.
            xBOMEle = xResult;
            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }
        /// <summary>
        /// Sums one field over the component lines of father sItemCode in document sDocEntry,
        /// counting an empty value as 0. Unlike the price rule, it does not divide by the father
        /// quantity: LineTotal values of 10 and 2.5 give 12.5.
        /// </summary>
        private double CalculateBOMField(string fieldName, string sItemCode, string sDocEntry, XElement xTempLinesEle)
        {
            var sumTaxTotal = xTempLinesEle.Elements().Where(xTempLineEle => xTempLineEle.Attribute("fatherTop") != null
                                        && xTempLineEle.Attribute("fatherTop").Value == sItemCode
                                        && xTempLineEle.Element(fieldName) != null
                                        && xTempLineEle.Attribute("isComponent") != null
                                        && xTempLineEle.Attribute("isComponent").Value == "true"
                                        && xTempLineEle.Element("DocEntry").Value == sDocEntry
                                        && true).Sum(xTempLineEle => Convert.ToDouble(xTempLineEle.Element(fieldName).Value == String.Empty ? "0" : xTempLineEle.Element(fieldName).Value));

            return sumTaxTotal;
        }
        #endregion override functions
    }
}
