/*
 * Works out and checks the unit price of each line of an incoming document, and prepares sales and
 * purchase document headers for SAP Business One through the Service Layer. ProcessUnitPrice reads
 * each line's EDI price. It then finds an SAP price by trying, in order, base-order lines or
 * unit-of-measure prices, the item special price, the customer's price list, and a basic price
 * table. Finally it warns, overwrites the price, or collects errors, as the PRICEVERIFICATION
 * setting says. Several lookups run through one of three back ends chosen by _useSLForSAPSQL and
 * _useSemantic: stored SQL queries, XS URLs, or semantic-layer URLs. ProcessHeader applies
 * type-specific handling to the XML header before it copies every remaining header child into the
 * target JSON document.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Newtonsoft.Json;
using System.Linq;
using System.Xml.XPath;
using Obdalia.Int.Platform.BSPPlugin;

namespace Obdalia.Int.Platform.BSPSAPB1SL
{
    #region SAPSub
    /// <summary>
    /// Integration Platform SAP B1 provider subclass - Service Layer
    /// </summary>
    public partial class SAPSub
    {
        #region ContactFilterArr
        /// <summary>
        /// Joins one "key eq 'value'" clause per value with " or ". For example, key "CardCode"
        /// with values ["C1","C2"] gives "CardCode eq 'C1' or CardCode eq 'C2'". An empty array
        /// gives an empty string. The values are inserted exactly as passed.
        /// </summary>
        private string ContactFilterArr(string key, string[] values)
        {
            string sMethodName = "ContactFilterArr()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            string query = "";
            // Makes the separator go only between clauses, so the result never starts with " or ".
            bool bFirstWord = true;
            foreach (string val in values)
            {
                if (!bFirstWord)
                {
                    query += " or ";
                }
                else
                {
                    bFirstWord = false;
                }
                query += String.Format("{0} eq '{1}'", key, val);
            }
            LogMethodEnded(_sCLASS_NAME, sMethodName);
            return query;
        }
        #endregion

        #region GetBaseDocLines
        /// <summary>
        /// Returns the DocumentLines of the order behind an invoice, for ProcessUnitPrice to read
        /// as xBaseDocLines. It returns null unless sDocumentType is "Invoice" or "AR Invoice" and
        /// bBaseOnOrder is true.
        /// </summary>
        private XElement GetBaseDocLines(string sDocumentType, string sDocNum, bool bBaseOnOrder, bool useDocEntry = false)
        {
            XElement responseData = null;
            string sDocumentTypeStr;
            // An "AR Invoice" and any unrecognised type both map to the sales "Orders" entity.
            // Only "Invoice" maps to "PurchaseOrders". Unrecognised types never reach the query
            // anyway, because of the guard below.
            switch (sDocumentType)
            {
                default:
                case "AR Invoice":
                    sDocumentTypeStr = "Orders";
                    break;
                case "Invoice":
                    sDocumentTypeStr = "PurchaseOrders";
                    break;
            }
            // With useDocEntry set, sDocNum is matched against DocEntry instead of DocNum. For
            // example, ("Invoice", "1234", true, false) filters PurchaseOrders with "DocNum eq
            // 1234". The number goes in unquoted, so it must be numeric text.
            if ((sDocumentType == "Invoice" || sDocumentType == "AR Invoice") && bBaseOnOrder)
            {
                var sDocNumStr = useDocEntry ? "DocEntry" : "DocNum";
                var sFilterUrl = string.Format(@"https://" + _sSLServer + "/b1s/v1/{0}?$select=DocumentLines&$format=json&$filter={1} eq {2}", sDocumentTypeStr, sDocNumStr, sDocNum);
                responseData = GetXElementBySL(sFilterUrl, "OrderLines");
            }
            return responseData;
        }
        #endregion

        #region ProcessUnitPrice
        /// <summary>
        /// Get/Validate Unit Price For each Document
        /// </summary>
        /// <param name="xmlHeader">the root node of the document</param>
        /// <param name="xmlLineList">the list of line node of the document</param>
        /// <param name="sDocumentType">SAP Document Type</param>
        /// <param name="bPriceVerificationParterSetting">Partner Setting of Price Verification</param>
        private void ProcessUnitPrice(XmlNode xmlHeader, List<XmlNode> xmlLineList, string sDocumentType, Boolean bPriceVerificationParterSetting, XElement xBaseDocLines = null)
        {
            // Changes xmlLineList in place. It may append UnitPrice or UoMEntry elements,
            // overwrite UnitPrice, or remove it, and it adds to _WarningMessageList. Price errors
            // are gathered over all lines and thrown together at the end, so one run reports every
            // discrepancy. Any other failure stops the loop at once.
            string sMethodName = "ProcessUnitPrice()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            // The setting value decides the outcome for a mismatch. Only the three exact strings
            // tested further down have an effect; any other non-empty value leaves mismatches
            // untouched.
            string sPriceVerification = _oConfigSettings.GetValue("PRICEVERIFICATION", null, bPriceVerificationParterSetting);
            //No need to process UnitPrice if there is no such setting
            if (string.IsNullOrEmpty(sPriceVerification)) return;
            if (xmlLineList.Count == 0) return;
            //Order or Order Related Transaction
            bool bUseBaseOrderPrice = false;
            // A header DocNum makes every line use base-order pricing. The flag is set once before
            // the loop and is never reset, so it stays true for all later lines.
            if ((xmlHeader["DocNum"] != null && !string.IsNullOrEmpty(xmlHeader["DocNum"].InnerText)))
            {
                bUseBaseOrderPrice = true;
            }
            //Staggering the price error checking to allow all verified price discrepancy
            List<ErrorMessage> ErrorMessageList = new List<ErrorMessage>();
            // Loaded lazily, at most once per call, and only when some line is still unpriced
            // after the special price and price-list steps.
            XElement xBasePriceTable = null;

            // Reads the customer's assigned price list number. Step 2 uses it to pick the matching
            // entry from each item's ItemPrices.
            string sFilterByCardCode = string.Format(@"https://" + _sSLServer + "/b1s/v1/BusinessPartners('{0}')?$select=PriceListNum&$format=json", EscapeCharacter(xmlHeader["CardCode"].InnerText, false));
            XElement responseData = GetXElementBySL(sFilterByCardCode, "Pricelist");
            string plNum = responseData.Element("PriceListNum").Value;

            //Step 1: Get the global item code array
            string[] arrItemCode = xmlLineList?.Select(item => EscapeCharacter(item.SelectSingleNode("ItemCode").InnerText, false))
                .Distinct()
                .ToArray();

            // arrItemCode holds the distinct, escaped item codes of all lines. It is used both for
            // the bulk item price query and for the basic price table, so each item is queried
            // once even when it appears on several lines.
            LogTrace("itemcode number:" + arrItemCode.Length);
            //Step 2: Get the item price list for current customer
            List<string> itemCodeList = arrItemCode.ToList();
            //Web service call
            string sFilterByItemCodeAndPl = @"https://" + _sSLServer + "/b1s/v1/Items?$select=ItemCode,ItemPrices&$format=json&$filter={0}";

            // One bulk request returns every item's ItemCode and full ItemPrices collection. The
            // {0} placeholder in the URL template is filled by the helper with a filter over
            // itemCodeList on the string field ItemCode.
            XElement oAllItemPrice = GetXElementBySLWithLongFilter(sFilterByItemCodeAndPl, "Pricelist", "ItemCode", "string",
                itemCodeList);

            // Stays null until the first line that carries a UomName. The name-to-AbsEntry map is
            // then fetched once and reused for later lines.
            Dictionary<string, string> uomNameDic = null;
            for (int x = 0; x < xmlLineList.Count; x++)
            {
                XmlNode xLine = xmlLineList[x];
                decimal dEDIPrice = 0;
                // A BaseEntry on any line also turns on base-order pricing. Because the flag is
                // never cleared, every following line uses it too, even one without its own
                // BaseEntry.
                if (xLine.SelectSingleNode("BaseEntry") != null && !string.IsNullOrEmpty(xLine.SelectSingleNode("BaseEntry").InnerText))
                {
                    bUseBaseOrderPrice = true;
                }
                // An empty UnitPrice counts as 0. A non-empty one is converted with
                // Convert.ToDecimal, which throws on text that is not a number.
                if (xLine["UnitPrice"] != null)
                {
                    //Use Unit Price = 0 when it is empty
                    dEDIPrice = string.IsNullOrEmpty(xLine["UnitPrice"].InnerText) ? 0 : Convert.ToDecimal(xLine["UnitPrice"].InnerText);
                }
                else if (sDocumentType.Equals("Invoice"))
                {
                    // An invoice line without a UnitPrice element is skipped entirely: no SAP
                    // price is looked up and nothing is compared.
                    continue;// For invoice MUST have a unit price from EDI
                }
                else
                {
                    // For other document types a missing price becomes an explicit UnitPrice of 0.
                    // The assign branch below can then find and overwrite it.
                    XmlNode xNewPrice = xLine.OwnerDocument.CreateElement("UnitPrice");
                    xNewPrice.InnerText = "0";
                    xLine.AppendChild(xNewPrice);
                    dEDIPrice = 0;
                }
                try
                {
                    string sItemCode = xLine["ItemCode"].InnerText;
                    //PriceList Total Price:Special Price->Base Price

                    decimal dSAPTotalPrice = 0;
                    // Invoice lines tied to a base order take the base order line's price, matched
                    // through BaseLine. All other lines try a unit-of-measure price instead.
                    // Either path can leave the price at 0, which triggers the fallbacks that
                    // follow.
                    if ((sDocumentType == "Invoice" || sDocumentType == "AR Invoice") && bUseBaseOrderPrice)
                    {
                        string sEDIBaseLine = string.IsNullOrEmpty(xLine["BaseLine"]?.InnerText) ? "" : xLine["BaseLine"].InnerText;

                        string UnitPrice = string.Empty;

                        if (sEDIBaseLine != "")
                        {
                            if (xBaseDocLines != null && xBaseDocLines.Element("value").Elements("DocumentLines") != null)
                            {
                                // Picks the first base document line whose LineNum text equals the
                                // EDI BaseLine. For example, BaseLine "2" matches the order line
                                // with LineNum 2 and yields its UnitPrice. No match, or a line
                                // without UnitPrice, yields null or empty, which becomes 0 below.
                                UnitPrice = xBaseDocLines.Element("value").Elements("DocumentLines").Where(e => e.Element("LineNum").Value == sEDIBaseLine).Select(e => e.Element("UnitPrice") == null ? string.Empty : e.Element("UnitPrice").Value).FirstOrDefault();
                            }

                            dSAPTotalPrice = string.IsNullOrEmpty(UnitPrice) ? Decimal.Zero : Convert.ToDecimal(UnitPrice);
                        }
                        else
                        {
                            dSAPTotalPrice = 0;
                        }
                    }
                    else
                    {
                        // The UoM price lookup runs only when the line carries a UomName. Without
                        // one, dSAPTotalPrice stays 0 and the special price step runs next.
                        string sUomName = xLine["UomName"]?.InnerText;
                        if (sUomName != null)
                        {
                            if (uomNameDic == null)
                            {
                                //Only query UoM Name List once
                                uomNameDic = GetUomNameDic();
                            }
                            if (uomNameDic != null)
                            {
                                XmlNode xUomEntry = xLine.OwnerDocument.CreateElement("UoMEntry");
                                // Appends the AbsEntry of the named unit of measure as UoMEntry.
                                // The indexer throws if the name is not in the map, and the catch
                                // below rethrows that.
                                xUomEntry.InnerText = uomNameDic[sUomName];
                                xLine.AppendChild(xUomEntry);
                            }

                            // Asks the back end for a price for this unit, item and customer. It
                            // returns 0 when no rows come back.
                            dSAPTotalPrice = GetUomPrice(sUomName, sItemCode, xmlHeader["CardCode"].InnerText);
                            LogTrace(string.Format("UoM Price:{0}", dSAPTotalPrice));
                        }
                    }

                    bool useBasicPrice = false;
                    // Each fallback runs only while the price is still exactly 0. An SAP price
                    // that really is 0 therefore cannot be told apart from "not found" and always
                    // falls through to the next source.
                    if (dSAPTotalPrice == 0)
                    {
                        // The company service item price for this customer and item is the second
                        // source.
                        dSAPTotalPrice = GetSpecialPrice(sItemCode, xmlHeader["CardCode"].InnerText);

                        LogTrace(string.Format("Special Price:{0}", dSAPTotalPrice));

                    }
                    // Third source: in the bulk Items result, find this item and take the Price of
                    // its ItemPrices entry whose PriceList equals plNum. For example, with plNum
                    // "2" and entries (1, 10.00) and (2, 12.00), the price is 12.00. If there is
                    // no such entry the price stays 0.
                    if (dSAPTotalPrice == 0)
                    {
                        //Step 2: Get the specific item price

                        //Identified by PriceList Number and Item Code

                        XElement innerItemPrice = oAllItemPrice.Elements().Where((XElement p) => p.Element("ItemCode").Value.Equals(sItemCode))
                            .Select((XElement p) => p.XPathSelectElement("descendant::ItemPrices[PriceList[text() = '" + plNum + "']]/Price")).FirstOrDefault();

                        if (innerItemPrice != null)
                        {
                            // decimal.Parse follows the current culture's number format.
                            dSAPTotalPrice = decimal.Parse(innerItemPrice.Value);
                        }
                        LogTrace(string.Format("Customer PriceList Price:{0}", dSAPTotalPrice));
                    }
                    // Last source is the basic price table. It is built for all item codes at the
                    // first line that needs it, then searched per item. A null table aborts the
                    // whole call with an exception naming every item code.
                    if (dSAPTotalPrice == 0)
                    {
                        // Only issue SAP series query when needed
                        if (xBasePriceTable == null)
                        {
                            //Get Default Pricelist
                            xBasePriceTable = GetPriceListBasic(arrItemCode, xmlHeader["CardCode"].InnerText);

                            if (xBasePriceTable == null)
                            {
                                throw new Exception("Fail to get price List for item(s) '" + string.Join(", ", arrItemCode) + "'.");
                            }
                        }
                        // Finds the table row whose ItemCode equals this line's code. If there is
                        // no row, the price stays 0 and only a trace is written.
                        XElement xEBasePriceElement = xBasePriceTable.Elements().Where(x => x.Element("ItemCode").Value.Equals(sItemCode)).FirstOrDefault();
                        if (xEBasePriceElement != null)
                        {
                            dSAPTotalPrice = decimal.Parse(xEBasePriceElement.Element("Price").Value);
                        }
                        else
                        {
                            LogTrace("Item " + sItemCode + " Base Price NOT found!!!");
                        }
                        // Marks that the basic step was reached, whether or not a price was found.
                        // That choice decides which assign branch and which warning text run
                        // below.
                        useBasicPrice = true;
                    }
                    LogTrace("Check 0 SAP Price finished!");
                    //operation only if not equal
                    if (dSAPTotalPrice != dEDIPrice)
                    {
                        // The prices are compared as decimals, so "10.50" and "10.5" count as
                        // equal and nothing happens for that line. In warning mode the EDI price
                        // in the XML is left as it is and only a warning is added.
                        if (sPriceVerification == "Assign the EDI Unit Price (Warning)")
                        {
                            _WarningMessageList.Add(string.Format(@"Price Difference for Item: {0} EDI price: {1} SAP price: {2}. ", sItemCode, dEDIPrice, dSAPTotalPrice) + "EDI price has been assigned.");
                        }
                        else if (sPriceVerification == "Assign the SAP Unit Price")
                        {
                            // Only a line that still has a UnitPrice element is changed. Invoice
                            // lines without one were already skipped, so this holds for every line
                            // that reaches here.
                            if (xLine["UnitPrice"] != null)
                            {
                                if (useBasicPrice)
                                {
                                    LogTrace("useBasicPrice start!");
                                    xLine["UnitPrice"].InnerText = dSAPTotalPrice.ToString();
                                    _WarningMessageList.Add(string.Format(@"Price Difference for Item: {0} EDI price: {1} SAP price: {2}. ", sItemCode, dEDIPrice, dSAPTotalPrice) + "Assgin Basic Price:" + dSAPTotalPrice.ToString());
                                    LogTrace("useBasicPrice end!");
                                }
                                else
                                {
                                    xLine["UnitPrice"].InnerText = dSAPTotalPrice.ToString();
                                    // In the non-basic assign path, invoices get no warning for
                                    // the price change.
                                    if (sDocumentType != "Invoice")
                                    {
                                        _WarningMessageList.Add(string.Format(@"Price Difference for Item: {0} EDI price: {1} SAP price: {2}. ", sItemCode, dEDIPrice, dSAPTotalPrice) + "SAP price has been assigned.");
                                    }
                                    xLine.RemoveChild(xLine["UnitPrice"]);
                                }
                            }
                        }
                        else if (sPriceVerification == "Validate EDI/SAP Price (Error if Different)")
                        {
                            // x + 1 gives a 1-based line position. For example, the third line is
                            // reported as 3.
                            ErrorMessageList.Add(new ErrorMessage(x + 1, string.Format(@"Price Difference for Item: {0} EDI price: {1} SAP price: {2}. ", sItemCode, dEDIPrice, dSAPTotalPrice)));
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogException(ex);
                    throw ex;
                }
            }
            // Each collected message goes on its own line in a single exception. It is thrown only
            // after every line has been checked.
            if (ErrorMessageList.Count > 0)
            {
                StringBuilder sErrors = new StringBuilder();
                foreach (ErrorMessage em in ErrorMessageList)
                {
                    sErrors.AppendLine(em.Message);
                }
                throw new Exception(sErrors.ToString());
            }

            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }
        #endregion

        #region QueryPriceListBasic
        /// <summary>
        /// Builds an XElement of basic price rows, each carrying ItemCode and Price, for the given
        /// items and customer. With _useSLForSAPSQL, each item gets two stored queries: the first
        /// finds its price list, the second reads the base price for that list and customer. The
        /// rows are merged under one PriceListBasic element. The other paths send all items in one
        /// joined string to an XS or semantic function.
        /// </summary>
        private XElement GetPriceListBasic(string[] itemCodeArr, string custName)
        {
            // The item codes are joined with the configured separator, or with "_" when the
            // separator is not overridden. For example, ["A","B","A"] gives "A_B". The SQL-query
            // path does not use this string.
            var distinctItemCode = string.Join(_bOverrideSeparator ? _sCalcSeparator : "_", itemCodeArr.Distinct());
            XElement oResultElement;

            //Currently only support paramList parameter pass in
            if (_useSLForSAPSQL)
            {
                //Step 1: Query All item price list
                oResultElement = new XElement("PriceListBasic");
                // This loop iterates itemCodeArr itself, not the distinct set. ProcessUnitPrice
                // passes codes that are already distinct.
                foreach (string item in itemCodeArr)
                {
                    JObject jParamList = new JObject();
                    JProperty paramList = new JProperty("ParamList", "item='" + item + "'");
                    jParamList.Add(paramList);
                    JObject jGeneralService = ExecuteSQLQuery("TRCGetMinPriceList", jParamList.ToString());

                    XElement oPlResult = GetSQLQueryXElementByJO(jGeneralService, "PriceList");
                    // This default is kept when the first query returns no elements at all. If it
                    // returns elements but no value/PriceList, the price list is blank and the
                    // parameter ends with "priceList=" and nothing after it.
                    string itemPriceList = "1";
                    if (oPlResult != null && oPlResult.Elements().Count() > 0)
                    {
                        itemPriceList = oPlResult.Element("value")?.Element("PriceList")?.Value.ToString();

                        if (string.IsNullOrEmpty(itemPriceList))
                        {
                            itemPriceList = "";
                        }
                    }

                    jParamList = new JObject();
                    // The item code goes in as given, while the customer code is escaped. The
                    // price list number goes in unquoted.
                    paramList = new JProperty("ParamList", "itemCode='" + item + "'&cardCode='" + EscapeCharacter(custName, false) + "'&priceList=" + itemPriceList);
                    jParamList.Add(paramList);

                    jGeneralService = ExecuteSQLQuery("TRCGetBasePriceList", jParamList.ToString());
                    XElement innerPriceList = GetSQLQueryXElementByJO(jGeneralService, "PriceListBasic");
                    if (innerPriceList != null && innerPriceList.Elements().Count() > 0)
                    {
                        foreach (XElement priceElement in innerPriceList.Elements())
                        {
                            oResultElement.Add(priceElement);
                        }
                    }
                }
            }
            else
            {

                // The "2" function variants also take the separator as a parameter, so they can
                // split a joined list that does not use "_".
                if (_bOverrideSeparator)
                {
                    if (!_useSemantic)
                    {
                        string sBaseUrl2 = @"" + _sXSURL + "GetBP2Parm(ItmArr='{0}',cardCode='{1}',Separator='{2}')/Results?$format=json";
                        oResultElement = GetXElementByXS(string.Format(sBaseUrl2, distinctItemCode, EscapeCharacter(custName, false), _sCalcSeparator), "PriceListBasic");
                    }
                    else
                    {
                        // The literal "{0}" is passed as a format argument, so it survives in the
                        // parameter text. PartitionGetXElementBySL can then fill it with parts of
                        // distinctItemCode. The semantic path uses the escape mode marked true,
                        // where the XS and SQL paths use false.
                        oResultElement = PartitionGetXElementBySL(distinctItemCode, "GetBasePriceList2", string.Format("ItmArr='{0}',cardCode='{1}',Separator='{2}'", "{0}", EscapeCharacter(custName, true), _sCalcSeparator), "", false, true);
                    }
                }
                else
                {
                    if (!_useSemantic)
                    {
                        string sBaseUrl2 = @"" + _sXSURL + "GetBPParm(ItmArr='{0}',cardCode='{1}')/Results?$format=json";
                        oResultElement = GetXElementByXS(string.Format(sBaseUrl2, distinctItemCode, EscapeCharacter(custName, false)), "PriceListBasic");
                    }
                    else
                    {
                        oResultElement = PartitionGetXElementBySL(distinctItemCode, "GetBasePriceList", string.Format("ItmArr='{0}',cardCode='{1}'", "{0}", EscapeCharacter(custName, true)), "", false, false);
                    }
                }
            }




            return oResultElement;
        }
        #endregion

        #region QuerySalesPerson
        #region QueryPriceListDic
        /// <summary>
        /// Key:Pricelist Name Key:ListNum
        /// </summary>
        private Dictionary<string, string> GetPriceListDic()
        {
            string sMethodName = "GetPriceListDic()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            string sFilter = @"https://" + _sSLServer + "/b1s/v1/PriceLists?$select=PriceListNo,PriceListName&$format=json";

            // Maps price list name to number. ToDictionary throws if two price lists share a name.
            Dictionary<string, string> xPriceDic = GetJArrayBySL(sFilter, "value").ToDictionary(x => x["PriceListName"].ToString(), x => x["PriceListNo"].ToString());
            LogMethodEnded(_sCLASS_NAME, sMethodName);
            return xPriceDic;
        }
        #endregion

        #region QueryUoMName
        /// <summary>
        /// Key:UoMName Key:AbsEntry
        /// </summary>
        private Dictionary<string, string> GetUomNameDic()
        {
            string sMethodName = "GetUomNameDic()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            string sFilter = @"https://" + _sSLServer + "/b1s/v1/UnitOfMeasurements?$select=AbsEntry,Name&$format=json";

            // Maps unit of measure name to AbsEntry, both as strings. Duplicate names make
            // ToDictionary throw.
            Dictionary<string, string> uomDic = GetJArrayBySL(sFilter, "value").ToDictionary(x => x["Name"].ToString(), x => x["AbsEntry"].ToString());
            LogMethodEnded(_sCLASS_NAME, sMethodName);
            return uomDic;
        }

        /// <summary>
        /// Runs a UoM price lookup on whichever back end is configured and returns the Price of the
        /// first row. It returns 0 when there are no rows.
        /// </summary>
        private decimal GetUomPrice(string sUomName, string sItemCode, string sCardCode)
        {
            string sMethodName = "GetUomPrice()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            string sUrl;
            JArray xSpecialPriceArray;
            decimal sPrice = 0;
            // All three paths pass the same three escaped values. Only the transport and the
            // escape mode differ.
            if (_useSLForSAPSQL)
            {
                JObject jParamList = new JObject();
                JProperty paramList = new JProperty("ParamList", $"sUomName='" + EscapeCharacter(sUomName, false)
                                                                     + "'&sItem='" + EscapeCharacter(sItemCode, false) + "'&sCardCode='" + EscapeCharacter(sCardCode, false) + "'");
                jParamList.Add(paramList);

                JObject jGeneralService = ExecuteSQLQuery("TRCGetUomPrice", jParamList.ToString());
                xSpecialPriceArray = GetSQLQueryJArrayByJO(jGeneralService, "value");
            }
            else if (!_useSemantic)
            {
                sUrl = @"" + _sXSURL + "GetUomPriceParm" + string.Format("(sUomName='{0}',sItem='{1}',sCardCode='{2}')/Results?$format=json", EscapeCharacter(sUomName, false), EscapeCharacter(sItemCode, false), EscapeCharacter(sCardCode, false));
                xSpecialPriceArray = GetJArrayByXS(sUrl);
            }
            else
            {
                sUrl = String.Format(_sSemURL, _sSLServer, "GetUomPrice"
                , string.Format("sUomName='{0}',sItem='{1}',sCardCode='{2}'", EscapeCharacter(sUomName, true), EscapeCharacter(sItemCode, true), EscapeCharacter(sCardCode, true)));
                xSpecialPriceArray = GetJArrayBySL(sUrl, "value");
            }
            // Only the first row is used, even if the query returns several.
            if (xSpecialPriceArray.Count > 0)
            {
                sPrice = decimal.Parse(xSpecialPriceArray[0]["Price"].ToString());
            }
            LogMethodEnded(_sCLASS_NAME, sMethodName);
            return sPrice;
        }

        /// <summary>
        /// POSTs {"ItemPriceParams":{"CardCode":..,"ItemCode":..}} to the company service item
        /// price action and returns its Price. It returns 0 when the call gives back null. Neither
        /// code is escaped here, because they travel in the JSON body rather than the URL.
        /// </summary>
        private decimal GetSpecialPrice(string sItemCode, string sCardCode)
        {
            string sMethodName = "GetSpecialPrice()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            decimal sPrice = 0;
            JObject jo = new JObject();

            JObject itemPriceParams = new JObject();
            itemPriceParams.Add("CardCode", sCardCode);
            itemPriceParams.Add("ItemCode", sItemCode);

            jo.Add("ItemPriceParams", itemPriceParams);
            string sUrl = @"https://" + _sSLServer + "/b1s/v1/CompanyService_GetItemPrice";
            JObject specialPriceJobj = CallSLApiGetJObj(sUrl, jo.ToString(), "POST");
            if (specialPriceJobj != null)
            {
                sPrice = decimal.Parse(specialPriceJobj["Price"].ToString());
            }
            LogMethodEnded(_sCLASS_NAME, sMethodName);
            return sPrice;
        }
        #endregion
        #endregion

        #region ProcessHeaderDefaultUDF
        /// <summary>
        /// Copies the order's default-valued user fields onto a delivery being built. It reads the
        /// source order by DocEntry, then, for each field name from
        /// QueryTableColumnWithDefaultValDef("ORDR"), writes the order's value as a string into
        /// jCreatingDelivery. Existing values of those fields are overwritten.
        /// </summary>
        private void ProcessHeaderDefaultUDF(JObject jCreatingDelivery, string sDocEntry)
        {
            string sMethodName = "ProcessHeaderDefaultUDF()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            //1. Get Original Order
            string sUrl = @"https://" + _sSLServer + "/b1s/v1/Orders(" + sDocEntry + ")";
            JObject jOriginOrder = CallSLApiGetJObj(sUrl, null, "GET");
            //For each field with a default value:
            QueryTableColumnWithDefaultValDef("ORDR").ForEach(new Action<string>((string sField) =>
            {
                // The value is stored as a string whatever its JSON type in the order.
                jCreatingDelivery[sField] = jOriginOrder[sField].ToString();
            }));

            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        #region QueryTableColumnWithDefaultValDef
        /// <summary>
        /// Returns the AliasID of each user field of the given table, as listed by the
        /// GETUDFDEFINITION query on the configured back end.
        /// </summary>
        private List<string> QueryTableColumnWithDefaultValDef(string sTable)
        {
            string sMethodName = "QueryTableColumnWithDefaultValDef()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            List<string> sFields = new List<string>();

            JArray xResultArray = new JArray();
            var sParamList = "TableID='" + sTable + "'";

            //Currently only support paramList parameter pass in
            if (_useSLForSAPSQL)
            {
                JObject jParamList = new JObject();
                jParamList.Add(new JProperty("ParamList", sParamList));
                JObject jGeneralService = ExecuteSQLQuery("GETUDFDEFINITION", jParamList.ToString());

                xResultArray = GetSQLQueryJArrayByJO(jGeneralService, "value");
            }
            else if (_useSemantic)
            {
                var sUrl = String.Format(_sSemURL, _sSLServer, "GETUDFDEFINITION"
                , sParamList);
                xResultArray = GetJArrayBySL(sUrl, "value");
            }
            else
            {
                string sUrl = @"" + _sXSURL + "GETUDFDEFINITIONParam(" + sParamList + ")/Results?$format=json";
                xResultArray = GetJArrayByXS(sUrl);
            }

            // Each result row must carry AliasID.
            sFields = xResultArray.Select(jField => jField["AliasID"].ToString()).ToList();

            if (_useSLForSAPSQL)
            {
                // Only the SQL-query path adds the "U_" prefix. Names from the other two paths are
                // returned as the query gives them.
                sFields = sFields.Select((string sField) => "U_" + sField).ToList();
            }

            LogMethodEnded(_sCLASS_NAME, sMethodName);
            return sFields;
        }
        #endregion
        #endregion
        #region ProcessHeader
        //Process for Sales Document
        private void ProcessHeader(XmlNode xmlHeader, string sDocumentType, JObject oDocument, JObject sourceAddress = null, string GUID = "", bool bCopyAddCom = false)
        {
            // Applies handling specific to the document type, then copies every remaining child of
            // xmlHeader into oDocument. The order matters: fields handled specially are removed
            // from the XML first, so the generic copy at the end cannot overwrite them with raw
            // text.
            string sMethodName = "ProcessHeader()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            if (sDocumentType == "QUOTATION" || sDocumentType == "SALESORDER" || sDocumentType == "DRAFTSALESORDER")
            {
                ProcessDefaultAutoPack(xmlHeader);
                if (xmlHeader["DocDueDate"] == null)
                {
                    // A missing due date on a quotation or sales order becomes today's date, in
                    // yyyy-MM-dd format.
                    SetJObjectValue(oDocument, "DocDueDate", DateTime.Now.ToString("yyyy-MM-dd"));
                }
                else
                {
                    SetJObjectValue(oDocument, "DocDueDate", DateTime.Parse(xmlHeader["DocDueDate"].InnerText).ToString("yyyy-MM-dd"));
                    // The node is removed after its date is formatted, so the final copy does not
                    // replace the formatted value with the original text.
                    xmlHeader.RemoveChild(xmlHeader["DocDueDate"]);
                }
                if (sDocumentType == "DRAFTSALESORDER")
                {
                    SetJObjectValue(oDocument, "DocObjectCode", "17");
                }
                if (!string.IsNullOrEmpty(GUID))
                {
                    SetJObjectValue(oDocument, "U_PRIVARA_DocLookupID", GUID);
                }
                ProcessAddress(xmlHeader, oDocument, "Header");
                ProcessAdditionalExpenses(xmlHeader, oDocument, true);
            }
            else if (sDocumentType == "Purchase Order")
            {
                if (xmlHeader["PayToCode"] != null)
                {
                    // PayToCode is dropped so it is never copied, and the ship-to address is taken
                    // from sourceAddress instead.
                    xmlHeader.RemoveChild(xmlHeader["PayToCode"]);
                }
                SetAddressValue(oDocument, "ShipTo", sourceAddress);
                ProcessAdditionalExpenses(xmlHeader, oDocument, true);
            }
            else if (sDocumentType == "PURCHASEORDERACKNOWLEDGEMENT" || sDocumentType == "Purchase Order Change")
            {
                if (xmlHeader["DocDate"] != null)
                {
                    SetJObjectValue(oDocument, "DocDate", DateTime.Parse(xmlHeader["DocDate"].InnerText).ToString("yyyy-MM-dd"));
                    xmlHeader.RemoveChild(xmlHeader["DocDate"]);
                }
                if (xmlHeader["DocDueDate"] != null)
                {
                    SetJObjectValue(oDocument, "DocDueDate", DateTime.Parse(xmlHeader["DocDueDate"].InnerText).ToString("yyyy-MM-dd"));
                    xmlHeader.RemoveChild(xmlHeader["DocDueDate"]);
                }
                if (sDocumentType == "Purchase Order Change")
                {
                    //Assign matched Ship to Code and Pay to Code
                    ProcessAddress(xmlHeader, oDocument, "Header");
                }
                ProcessAdditionalExpenses(xmlHeader, oDocument, true);
            }
            else if (sDocumentType == "WAREHOUSE SHIPPING ADVICE")
            {
                if (!bCopyAddCom)
                {
                    ProcessAddress(xmlHeader, oDocument, "Order");
                }
            }
            else if (sDocumentType == "AR Invoice")
            {
                ProcessAdditionalExpenses(xmlHeader, oDocument, true);
            }
            //Copy all header Element to DI
            foreach (XmlNode xHeader in xmlHeader.ChildNodes)
            {
                // DocType is never copied to the target document.
                if (xHeader.Name.Equals("DocType")) continue;
                if (xHeader.Name.Equals("BPL_IDAssignedToInvoice"))
                {
                    // A branch given by name is resolved to its BPLId. If no branch matches, the
                    // field is left out of the document instead of being sent as a name.
                    string sBpl = QueryBranchID(xHeader.InnerText);
                    if (!string.IsNullOrEmpty(sBpl))
                    {
                        SetJObjectValue(oDocument, xHeader.Name, sBpl);
                    }
                }
                else
                {
                    SetJObjectValue(oDocument, xHeader.Name, xHeader.InnerText);
                }
            }

            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }
        #endregion

        #region ProcessAdditionalExpenses
        /// <summary>
        /// Process SAP Entity AdditionalExpenses
        /// </summary>
        /// <param name="xmlRoot">The source Xml document</param>
        /// <param name="oDocument">The target document JSON</param>
        /// <param name="isHeader">True for Entity Header, False for Entity Line Item</param>
        private void ProcessAdditionalExpenses(XmlNode xmlRoot, JObject oDocument, bool isHeader)
        {
            string sMethodName = "ProcessAdditionalExpenses()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            // Each AdditionalExpenses child of xmlRoot becomes one JSON object. The object's
            // properties are that node's child element names and texts, with no fixed field list.
            List<XmlNode> xExpensesList = xmlRoot.SelectNodes("AdditionalExpenses").Cast<XmlNode>().ToList();
            if (xExpensesList.Count > 0)
            {
                JArray jExpenses = new JArray();
                //ExpenseCode, LineTotal, DistributionMethod(create your own)
                foreach (XmlNode xExpenses in xExpensesList)
                {
                    JObject jExpense = new JObject();
                    foreach (XmlNode xExpense in xExpenses.ChildNodes)
                    {
                        SetJObjectValue(jExpense, xExpense.Name, xExpense.InnerText);
                    }
                    jExpenses.Add(jExpense);
                }
                // Chooses the header or line property name. The whole array replaces any value
                // already set there.
                if (isHeader)
                {
                    SetJObjectValue(oDocument, "DocumentAdditionalExpenses", jExpenses);
                }
                else
                {
                    SetJObjectValue(oDocument, "DocumentLineAdditionalExpenses", jExpenses);
                }
            }
            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }
        #endregion
        #region QueryBranchID
        /// <summary>
        /// Looks up a branch by name on the configured back end and returns the BPLId of the first
        /// row that has one. It returns an empty string when no row does.
        /// </summary>
        private string QueryBranchID(string branchName)
        {
            string sMethodName = "QueryBranchID()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            string sUrl;
            JArray xBranchArray;
            if (_useSLForSAPSQL)
            {
                JObject jParamList = new JObject();
                JProperty paramList = new JProperty("ParamList", $"BName='" + EscapeCharacter(branchName, false) + "'");
                jParamList.Add(paramList);

                JObject jGeneralService = ExecuteSQLQuery("TRCGetBranchId", jParamList.ToString());
                xBranchArray = GetSQLQueryJArrayByJO(jGeneralService, "value");
            }
            else if (!_useSemantic)
            {
                //URL Encoding
                sUrl = @"" + _sXSURL + "GetBIdParm(BName='{0}')/Results?$format=json";
                xBranchArray = GetJArrayByXS(string.Format(sUrl, EscapeCharacter(branchName, false)));
            }
            else
            {
                sUrl = String.Format(_sSemURL, _sSLServer, "GetBranchId"
                , String.Format("BName='{0}'", EscapeCharacter(branchName, true)));
                xBranchArray = GetJArrayBySL(sUrl, "value");
            }

            string bplId = "";
            // Rows without BPLId are skipped. Only the first match is used.
            foreach (JToken jBranch in xBranchArray)
            {
                if (jBranch["BPLId"] != null)
                {
                    bplId = jBranch["BPLId"].ToString();
                    break;
                }
            }

            LogMethodEnded(_sCLASS_NAME, sMethodName);
            return bplId;
        }
        #endregion
    }
    #endregion
}
