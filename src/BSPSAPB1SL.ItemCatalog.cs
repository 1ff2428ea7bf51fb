/*
 * Builds a catalog XML element for a set of items by pulling warehouses, item groups, price lists,
 * inventory-report prices and first and last calculated costs from SAP over its Service Layer
 * (/b1s/v1) and other query endpoints, then joining all of it per item code. The method reads
 * configuration fields of the partial class: the search method, the warehouse or location list,
 * the price source and the data-source flags. It writes back to _sSearchMethod and
 * _WarningMessageList. Each query returns an XElement whose child rows are cut down to the input
 * item codes before the join. The joined groups go one item at a time to BuildObject of the base
 * plugin, and the results are wrapped under a Catalog element with AccountID ALL.
 */
using System;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Linq;
using Obdalia.Int.Platform.BSPPlugin;
using System.Collections.Generic;

namespace Obdalia.Int.Platform.BSPSAPB1SL
{
    #region Class Fields
    public partial class BSPSAPB1SL : BSPBasePlugin
    {
        #region Public Methods
        /// <summary>
        /// Takes an element whose children each carry an ItemCode and returns a Catalog element.
        /// That element holds a nested Catalog with one built record per item, or stays empty when
        /// xItems is null or has no children. sHighLevelItemQueryFilter is only passed through to
        /// GetAdditionalItemAndPricingData.
        /// </summary>
        private XElement BuildItemCatalog(XElement xItems, string sHighLevelItemQueryFilter = null)
        {
            #region Fields

            // Item codes of the input, in input order. Every later result set is filtered against
            // this list by exact, case-sensitive string equality.
            var lstItemCodes = new List<string>();
            var lstWarehouseCodes = new List<string>();
            // Rows of the ItemGroups query. Each item later finds its group by comparing the row's
            // Number with the item's ItemsGroupCode.
            var lstXItemGroups = new List<XElement>();
            // Name of the resolved price source, brought to one canonical spelling so that the
            // exact comparisons further down can match it.
            string sPriceListName = string.Empty;
            string sPriceListNumber = string.Empty;
            // Inventory-report rows for the input items with an added Price element. The list
            // stays empty unless the price source is Last Purchase Price or Last Evaluated Price.
            var lstXChangedPrices = new List<XElement>();
            #endregion

            string methodName = "BuildItemCatalog";
            LogMethodStarted(_sCLASS_NAME, methodName);

            #region Default Return Value Or Constant Value
            // The early returns and the normal end both hand back this element, so callers always
            // get a Catalog element and never null.
            var ret = new XElement("Catalog");

            XElement xWarehouseDataList = null;
            #endregion
            try
            {
                lstItemCodes = new List<string>();
                // An empty or missing item list ends the method here with the empty Catalog,
                // before any remote query is made.
                if (xItems is object && xItems.Elements()?.Count() > 0)
                {
                    xItems.Elements().ToList().ForEach(delegate (XElement item)
                    {
                        // The explicit string cast yields null when an item has no ItemCode child,
                        // so such an item adds a null entry instead of throwing.
                        string lstStringTemp = (string)item.Element("ItemCode");
                        lstItemCodes.Add(lstStringTemp);
                    });
                }
                else
                {
                    return ret;
                }

                lstWarehouseCodes = new List<string>();
                // This assignment writes the default back into the field, so later code and later
                // calls see "By Warehouse" when nothing was configured.
                _sSearchMethod = string.IsNullOrEmpty(_sSearchMethod) ? "By Warehouse" : _sSearchMethod;
                // A configured list narrows the warehouses to the named codes or locations.
                // Without one, the else branch fetches every active warehouse.
                if (!string.IsNullOrEmpty(_sWhsLctns))
                {

                    if (_sSearchMethod == "By Location")
                    {
                        List<string> lstlocationCodes = new List<string>();
                        // Splits the setting on ';', trims each entry and drops blank ones. For
                        // example "L1; L2;;" gives [L1, L2].
                        var lstWhsLctns = (from e in _sWhsLctns.Split(';') where !string.IsNullOrEmpty(e.Trim()) select e.Trim()).ToList();
                        string sLocationQueryURL = string.Format("https://{0}/b1s/v1/WarehouseLocations?$select=Code,Name",
                                                        _sSLServer);
                        string sLocationQueryFilter = string.Empty;
                        if (lstWhsLctns != null && lstWhsLctns.Count() > 0)
                        {
                            lstWhsLctns.ForEach(delegate (string value)
                            {
                                if (!string.IsNullOrEmpty(sLocationQueryFilter))
                                {
                                    // Builds an OData disjunction with single quotes doubled for
                                    // OData string literals. For [L1, L2] the filter becomes Code
                                    // eq 'L1' or Code eq 'L2'.
                                    sLocationQueryFilter += string.Format("{0}Code eq '{1}'", " or ", value.Replace("'", "''"));
                                }
                                else
                                {
                                    sLocationQueryFilter = string.Format("Code eq '{0}'", value.Replace("'", "''"));
                                }
                            });

                        }
                        if (!string.IsNullOrEmpty(sLocationQueryFilter))
                        {
                            sLocationQueryURL += string.Format("&$filter=({0})", sLocationQueryFilter.ToString());
                        }

                        // Location mode takes two steps: it first resolves the configured location
                        // codes against WarehouseLocations, then asks for the warehouses whose
                        // Location is one of the codes returned.
                        var xLocationSL = GetXElementBySL(sLocationQueryURL, "Locations");
                        string sSLQueryURL = string.Format("https://{0}/b1s/v1/Warehouses?$select=WarehouseName,Location,WarehouseCode",
                                                            _sSLServer);
                        string sWarehouseQueryFilter = string.Empty;
                        // Uses the codes SAP returned, not the configured strings, so a configured
                        // code with no match drops out here.
                        lstlocationCodes = (from l in xLocationSL.Elements() select l.Element("Code").Value.ToString()).ToList();
                        if (lstlocationCodes != null && lstlocationCodes.Count() > 0)
                        {
                            lstlocationCodes.ForEach(delegate (string value)
                            {
                                if (!string.IsNullOrEmpty(sWarehouseQueryFilter))
                                {
                                    sWarehouseQueryFilter += string.Format("{0}Location eq '{1}'", " or ", value.Replace("'", "''"));
                                }
                                else
                                {
                                    sWarehouseQueryFilter = string.Format("Location eq '{0}'", value.Replace("'", "''"));
                                }
                            });

                        }
                        // When no location matched, no filter is appended, and the Warehouses
                        // query then has neither the location condition nor the drop-ship
                        // exclusion.
                        if (!string.IsNullOrEmpty(sWarehouseQueryFilter))
                        {
                            // In location mode, drop-ship warehouses are excluded on top of the
                            // location match.
                            sSLQueryURL += string.Format("&$filter=(({0}) and (DropShip ne 'tYES'))", sWarehouseQueryFilter.ToString());
                        }
                        xWarehouseDataList = GetXElementBySL(sSLQueryURL, "Warehouses");

                    }
                    else if (_sSearchMethod == "By Warehouse")
                    {
                        string sSLQueryURL = string.Format("https://{0}/b1s/v1/Warehouses?$select=WarehouseName,Location,WarehouseCode",
                                                        _sSLServer);
                        string sWarehouseQueryFilter = string.Empty;
                        // Same split, trim and drop-blank rule as for locations. Here each entry
                        // is matched directly against WarehouseCode.
                        var lstWhsLctnsCode = (from e in _sWhsLctns.Split(';') where !string.IsNullOrEmpty(e.Trim()) select e.Trim()).ToList();
                        if (lstWhsLctnsCode != null && lstWhsLctnsCode.Count() > 0)
                        {
                            lstWhsLctnsCode.ForEach(delegate (string value)
                            {
                                if (!string.IsNullOrEmpty(sWarehouseQueryFilter))
                                {
                                    sWarehouseQueryFilter += string.Format("{0}WarehouseCode eq '{1}'", " or ", value.Replace("'", "''"));
                                }
                                else
                                {
                                    sWarehouseQueryFilter = string.Format("WarehouseCode eq '{0}'", value.Replace("'", "''"));
                                }
                            });
                        }
                        if (!string.IsNullOrEmpty(sWarehouseQueryFilter))
                        {
                            sSLQueryURL += string.Format("&$filter=({0})", sWarehouseQueryFilter.ToString());
                        }
                        xWarehouseDataList = GetXElementBySL(sSLQueryURL, "Warehouses");
                    }
                }
                else
                {
                    // Without a configured list, only warehouses with Inactive equal to 'N' are
                    // fetched.
                    string sSLQueryURL = string.Format("https://{0}/b1s/v1/Warehouses?$select=WarehouseName,Location,WarehouseCode&$filter=(Inactive eq 'N')",
                                                        _sSLServer);
                    if (_sSearchMethod == "By Location")
                    {
                        // The appended text follows the closing parenthesis of the Inactive
                        // condition. The result is $filter=(Inactive eq 'N') and (DropShip ne
                        // 'tYES').
                        sSLQueryURL += " and (DropShip ne 'tYES')";
                    }
                    xWarehouseDataList = GetXElementBySL(sSLQueryURL, "Warehouses");
                }

                // Fails if the response rows lack a WarehouseCode element, because .Value is read
                // on the result of Element.
                lstWarehouseCodes = (from w in xWarehouseDataList.Elements() select w.Element("WarehouseCode").Value.ToString()).ToList();
                string sItemGroupQueryURL = string.Format("https://{0}/b1s/v1/ItemGroups?$select=Number,GroupName",
                                                _sSLServer);



                XElement xItemGroupSL = GetXElementBySL(sItemGroupQueryURL, "ItemGroups");

                lstXItemGroups = xItemGroupSL.Elements().ToList();
                // An empty price source defaults to "Last Purchase Price". Otherwise the
                // configured name is trimmed and later matched against PriceListName without
                // regard to case.
                sPriceListName = string.IsNullOrEmpty(_sPriceSource) ? "Last Purchase Price" : _sPriceSource.Trim();
                sPriceListNumber = string.Empty;
                string sPriceListQueryURL = string.Format("https://{0}/b1s/v1/PriceLists?$select=PriceListNo,PriceListName",
                                                _sSLServer);

                var xPriceListSL = GetXElementBySL(sPriceListQueryURL, "PriceLists");
                var lstXPriceList = new List<XElement>();
                if (xPriceListSL != null && xPriceListSL.Elements().Count() > 0)
                {
                    // Keeps the price lists whose name equals the configured source, ignoring
                    // case. The list stays empty when the query returned nothing.
                    lstXPriceList = xPriceListSL.Elements().Where(i => i.Element("PriceListName").Value.ToUpper() == sPriceListName.ToUpper()).ToList();
                }

                // A source name that matches no SAP price list and is neither of the two special
                // names falls back to Last Purchase Price with a warning. For example a configured
                // "Retail" with no such list in SAP becomes "Last Purchase Price".
                if (lstXPriceList != null && lstXPriceList.Count() == 0 && sPriceListName.ToUpper() != "Last Purchase Price".ToUpper() && sPriceListName.ToUpper() != "Last Evaluated Price".ToUpper())
                {
                    _WarningMessageList.Add(string.Format("Selected price source '{0}' doesn't exist in SAP, already used default price source '{1}' instead. If you want to change it please select valid price source in company level intergration configuration", sPriceListName, "Last Purchase Price"));
                    sPriceListName = "Last Purchase Price";
                }
                else if (sPriceListName.ToUpper() == "Last Purchase Price".ToUpper())
                {
                    sPriceListName = "Last Purchase Price";
                }
                else if (sPriceListName.ToUpper() == "Last Evaluated Price".ToUpper())
                {
                    sPriceListName = "Last Evaluated Price";
                }
                else
                {
                    // This branch is reached only when lstXPriceList has at least one row: an
                    // empty list without a special name was already taken by the first branch.
                    // FirstOrDefault therefore returns a row here, and the name takes SAP's own
                    // spelling.
                    sPriceListNumber = lstXPriceList.FirstOrDefault().Element("PriceListNo").Value;
                    sPriceListName = lstXPriceList.FirstOrDefault().Element("PriceListName").Value;
                }

                lstXChangedPrices = new List<XElement>();
                // Only the two special sources take their prices from the inventory report. A real
                // price list leaves lstXChangedPrices empty at this point.
                if (sPriceListName == "Last Purchase Price" || sPriceListName == "Last Evaluated Price")
                {
                    XElement xChangedPricesSL = null;
                    var xChangedPriceFiltered = new List<XElement>();
                    // Row offset used by the paged report calls further down. It starts at the
                    // first row.
                    int iStartIndex = 0;
                    XElement xChangedPricesXS1 = null;

                    #region New Data Source Query Service based
                    // Three data sources are possible. The SQL-query path is used when
                    // _useSLForSAPSQL is set. Otherwise either the XS endpoint (_sXSURL) or the
                    // semantic URL template (_sSemURL) is used, depending on _useSemantic.
                    if (_useSLForSAPSQL)
                    {
                        if (_bFilterByCalculationView)
                        {
                            // With _bFilterByCalculationView, the UDF variant of the query is
                            // chosen when _bAvailableForTrc is set. The flag is also passed on to
                            // the helper.
                            if (_bAvailableForTrc)
                            {
                                xChangedPricesSL = GetInventoryReportDetailBySQLForCatalog("TRCGetInventoryReportUDF", _bAvailableForTrc);
                            }
                            else
                            {
                                xChangedPricesSL = GetInventoryReportDetailBySQLForCatalog("TRCGetInventoryReport", _bAvailableForTrc);
                            }
                        }
                        else
                        {

                            // Without the calculation-view filter, the unfiltered inventory report
                            // query runs with an empty parameter string.
                            JObject jo = ExecuteSQLQuery("TRCGetInventoryReport", string.Empty);
                            xChangedPricesSL = GetSQLQueryXElementByJO(jo, "inventoryReport");
                        }
                    }
                    #endregion

                    #region Old Data Source Service Layer/ Semantic Layer based
                    else
                    {
                        if (_bFilterByCalculationView)
                        {
                            // The item-group setting is normalized to a ';'-joined list of
                            // trimmed, non-blank entries. For example " 100; ;200 " becomes
                            // "100;200". The literal "NoItemGroups" stands in when nothing is
                            // configured.
                            string strItemGrpsTemp = string.IsNullOrEmpty(_sItemGroups) ? "NoItemGroups" : _sItemGroups;
                            if (!string.IsNullOrEmpty(_sItemGroups))
                            {
                                List<string> lstItemGrpsArr = (from g in _sItemGroups.Split(';').ToList<string>() where !string.IsNullOrEmpty(g.Trim()) select g.Trim()).ToList<string>();
                                string strItemGroupsFilter = string.Empty;
                                foreach (var strItemGrp in lstItemGrpsArr)
                                {
                                    if (string.IsNullOrEmpty(strItemGroupsFilter))
                                    {
                                        strItemGroupsFilter = strItemGrp;
                                    }
                                    else
                                    {
                                        strItemGroupsFilter += $"{';'}{strItemGrp}";
                                    }
                                }
                                if (!string.IsNullOrEmpty(strItemGroupsFilter))
                                {
                                    strItemGrpsTemp = strItemGroupsFilter;
                                }
                            }
                            string strTempSearchMethod = string.IsNullOrEmpty(_sSearchMethod) ? "By Warehouse" : _sSearchMethod;
                            string strWhsArrTemp = "NoWarehouses";
                            string strLocArrTemp = "NoLocations";

                            if (strTempSearchMethod == "By Warehouse")
                            {
                                strWhsArrTemp = string.IsNullOrEmpty(_sWhsLctns) ? "NoWarehouses" : _sWhsLctns.ToUpper();
                                if (!string.IsNullOrEmpty(_sWhsLctns))
                                {
                                    // If every entry is blank, for example ";;", the joined filter
                                    // is empty and strWhsArrTemp keeps the raw upper-cased
                                    // setting.
                                    List<string> lstWhsLctnsArr = (from e in strWhsArrTemp.Split(';').ToList<string>() where !string.IsNullOrEmpty(e.Trim()) select e.Trim()).ToList<string>();
                                    string strWarehouseFilter = string.Empty;
                                    foreach (var strWhsLctns in lstWhsLctnsArr)
                                    {
                                        if (string.IsNullOrEmpty(strWarehouseFilter))
                                        {
                                            strWarehouseFilter = strWhsLctns;
                                        }
                                        else
                                        {
                                            strWarehouseFilter += $"{';'}{strWhsLctns}";
                                        }
                                    }
                                    if (!string.IsNullOrEmpty(strWarehouseFilter))
                                    {
                                        strWhsArrTemp = strWarehouseFilter;
                                    }
                                }
                            }
                            else
                            {
                                strLocArrTemp = string.IsNullOrEmpty(_sWhsLctns) ? "NoLocations" : _sWhsLctns;
                                if (!string.IsNullOrEmpty(_sWhsLctns))
                                {
                                    List<string> lstLocLctnsArr = (from e in strLocArrTemp.Split(';').ToList<string>() where !string.IsNullOrEmpty(e.Trim()) select e.Trim()).ToList<string>();
                                    string strLocFilter = string.Empty;
                                    foreach (var strLocLctns in lstLocLctnsArr)
                                    {
                                        if (string.IsNullOrEmpty(strLocFilter))
                                        {
                                            strLocFilter = strLocLctns;
                                        }
                                        else
                                        {
                                            strLocFilter += $"{';'}{strLocLctns}";
                                        }
                                    }
                                    if (!string.IsNullOrEmpty(strLocFilter))
                                    {
                                        strLocArrTemp = strLocFilter;
                                    }
                                }
                            }
                            // The TRC flag is passed to the report as the text "1" or "0".
                            string strbPRIVARAItemTemp = (_bAvailableForTrc) ? "1" : "0";
                            #region XS
                            if (!_useSemantic)
                            {
                                // EscapeCharacter is called with false for the XS URL and with
                                // true for the semantic URL.
                                string SQLQueryXSURL = _sXSURL + string.Format("GETINVENTORYREPORTNEWParm(startIndex={0},ItemGrps='{1}',whsArr='{2}',locArr='{3}',bPRIVARAItem='{4}')/Results?$format=json", iStartIndex.ToString(), EscapeCharacter(strItemGrpsTemp, false), EscapeCharacter(strWhsArrTemp, false), EscapeCharacter(strLocArrTemp, false), strbPRIVARAItemTemp);
                                xChangedPricesXS1 = GetXElementByXS(SQLQueryXSURL, "inventoryReport");
                                xChangedPricesSL = xChangedPricesXS1;
                                // The report is read in pages of 100000 rows. A full page triggers
                                // another call with startIndex moved on by the page size. With
                                // 250000 rows the calls start at 0, 100000 and 200000, and the
                                // third call returns 50000 rows, which ends the loop. With exactly
                                // 200000 rows, a third call at 200000 returns zero rows and the
                                // loop ends.
                                while (xChangedPricesXS1.Elements().Count() == 100000)
                                {
                                    iStartIndex = iStartIndex + xChangedPricesXS1.Elements().Count();
                                    SQLQueryXSURL = _sXSURL + string.Format("GETINVENTORYREPORTNEWParm(startIndex={0},ItemGrps='{1}',whsArr='{2}',locArr='{3}',bPRIVARAItem='{4}')/Results?$format=json", iStartIndex.ToString(), EscapeCharacter(strItemGrpsTemp, false), EscapeCharacter(strWhsArrTemp, false), EscapeCharacter(strLocArrTemp, false), strbPRIVARAItemTemp);
                                    xChangedPricesXS1 = GetXElementByXS(SQLQueryXSURL, "inventoryReport");
                                    // Later pages are appended to the first page's element, which
                                    // xChangedPricesSL also refers to, so that element ends up
                                    // holding every row.
                                    xChangedPricesSL.Add(xChangedPricesXS1.Elements());
                                }
                            }
                            #endregion
                            #region Semantic
                            else
                            {
                                // _sSemURL is a format string filled with the server, the function
                                // name and the parameter list, in that order.
                                string SQLQuerySemURL = String.Format(_sSemURL, _sSLServer, "GETINVENTORYREPORTNEW", string.Format("startIndex={0},ItemGrps='{1}',whsArr='{2}',locArr='{3}',bPRIVARAItem='{4}'", iStartIndex.ToString(), EscapeCharacter(strItemGrpsTemp, true), EscapeCharacter(strWhsArrTemp, true), EscapeCharacter(strLocArrTemp, true), strbPRIVARAItemTemp));
                                xChangedPricesXS1 = GetXElementBySL(SQLQuerySemURL, "inventoryReport");
                                xChangedPricesSL = xChangedPricesXS1;
                                while (xChangedPricesXS1.Elements().Count() == 100000)
                                {
                                    iStartIndex = iStartIndex + xChangedPricesXS1.Elements().Count();
                                    SQLQuerySemURL = String.Format(_sSemURL, _sSLServer, "GETINVENTORYREPORTNEW", string.Format("startIndex={0},ItemGrps='{1}',whsArr='{2}',locArr='{3}',bPRIVARAItem='{4}'", iStartIndex.ToString(), EscapeCharacter(strItemGrpsTemp, true), EscapeCharacter(strWhsArrTemp, true), EscapeCharacter(strLocArrTemp, true), strbPRIVARAItemTemp));
                                    xChangedPricesXS1 = GetXElementBySL(SQLQuerySemURL, "inventoryReport");
                                    xChangedPricesSL.Add(xChangedPricesXS1.Elements());
                                }
                            }
                            #endregion
                        }
                        else
                        {
                            #region XS
                            if (!_useSemantic)
                            {
                                // Without the calculation-view filter, the report is fetched in
                                // one call with no paging.
                                string SQLQueryXSURL = _sXSURL + "GETINVENTORYREPORTParm(tempParam='')/Results?$format=json";
                                xChangedPricesSL = GetXElementByXS(SQLQueryXSURL, "inventoryReport");
                            }
                            #endregion

                            #region Semantic
                            else
                            {
                                string SQLQuerySemURL = String.Format(_sSemURL, _sSLServer, "GETINVENTORYREPORT", "tempParam=''");
                                xChangedPricesSL = GetXElementBySL(SQLQuerySemURL, "inventoryReport");
                            }
                            #endregion
                        }
                    }
                    #endregion

                    // Keeps only report rows whose ItemCode is in the input. A row without an
                    // ItemCode element makes .Value throw.
                    xChangedPriceFiltered = xChangedPricesSL.Elements().Where(i => (lstItemCodes.Any(j => j == i.Element("ItemCode").Value))).ToList();

                    if (xChangedPriceFiltered.Count() > 0)
                    {
                        xChangedPriceFiltered.ForEach(delegate (XElement item)
                        {
                            // Price is the row's price of the chosen source: LastPurchasePrice
                            // or LastEvaluatedPrice, the columns that the report query selects.
                            item.SetElementValue("Price", item.Element(sPriceListName == "Last Purchase Price" ? "LastPurchasePrice" : "LastEvaluatedPrice").Value);
                        });
                        lstXChangedPrices = xChangedPriceFiltered;
                    }
                }

                XElement xFirstCalcPrice = new XElement("FirstCalcPrice");
                XElement xLastCalcPrice = new XElement("LastCalcPrice");
                var lstFirstCalcPrices = new List<XElement>();
                var lstLastCalcPrices = new List<XElement>();

                #region New Data Source SAP Query based
                if (_useSLForSAPSQL)
                {
                    xFirstCalcPrice = new XElement("FirstCalcPrice");
                    xLastCalcPrice = new XElement("LastCalcPrice");

                    // First transaction costs come in two steps. One query returns an ItemCode and
                    // TransNum per item, and then a separate PRIVARAGetCalcPrice call is made for
                    // each row. The number of round trips therefore grows with the number of rows
                    // returned.
                    JObject JSONSLQueryResult = ExecuteSQLQuery("TRCGetMaxINMNum", string.Empty);
                    // Each row returned by TRCGetMaxINMNum is expected to carry an ItemCode and a
                    // TransNum.
                    XElement xTransNumsSL = GetSQLQueryXElementByJO(JSONSLQueryResult, "OINM");
                    if (xTransNumsSL is object && xTransNumsSL.Elements().Count() > 0)
                    {
                        foreach (XElement item in xTransNumsSL.Elements())
                        {
                            var jsonPayload = new JObject();
                            // The parameter list is a single string. For item A1 and transaction
                            // 123 it reads itemCode='A1'&transNum='123'.
                            jsonPayload.Add(new JProperty("ParamList", "itemCode='" + item.Element("ItemCode").Value + "'&" + "transNum='" + item.Element("TransNum").Value + "'"));
                            JSONSLQueryResult = ExecuteSQLQuery("TRCGetCalcPrice", jsonPayload.ToString());
                            XElement xCalcPrices = GetSQLQueryXElementByJO(JSONSLQueryResult, "FirstCalcPrice");
                            if (xCalcPrices is object && xCalcPrices.Elements().Count() > 0)
                            {
                                foreach (XElement _item in xCalcPrices.Elements())
                                {
                                    // CalcPrice is OpenValue divided by OpenQty, for example 250 /
                                    // 10 = 25. Both are parsed with the current culture. An
                                    // OpenQty of zero makes the division throw, which ends the
                                    // whole method through the catch block.
                                    _item.SetElementValue("CalcPrice", (decimal.Parse(_item.Element("OpenValue").Value) / decimal.Parse(_item.Element("OpenQty").Value)));
                                    xFirstCalcPrice.Add(_item);
                                }
                            }
                        }
                    }

                    // Same two-step lookup as above, but TRCGetMinINMNum supplies the transaction
                    // numbers, and the resulting rows go into LastCalcPrice.
                    JSONSLQueryResult = ExecuteSQLQuery("TRCGetMinINMNum", string.Empty);
                    xTransNumsSL = GetSQLQueryXElementByJO(JSONSLQueryResult, "OINM");
                    if (xTransNumsSL is object && xTransNumsSL.Elements().Count() > 0)
                    {
                        foreach (XElement item in xTransNumsSL.Elements())
                        {
                            var jsonPayload = new JObject();
                            jsonPayload.Add(new JProperty("ParamList", "itemCode='" + item.Element("ItemCode").Value + "'&" + "transNum='" + item.Element("TransNum").Value + "'"));
                            JSONSLQueryResult = ExecuteSQLQuery("TRCGetCalcPrice", jsonPayload.ToString());
                            XElement xCalcPrices = GetSQLQueryXElementByJO(JSONSLQueryResult, "LastCalcPrice");
                            if (xCalcPrices is object && xCalcPrices.Elements().Count() > 0)
                            {
                                foreach (XElement _item in xCalcPrices.Elements())
                                {
                                    _item.SetElementValue("CalcPrice", (decimal.Parse(_item.Element("OpenValue").Value) / decimal.Parse(_item.Element("OpenQty").Value)));
                                    xLastCalcPrice.Add(_item);

                                }
                            }
                        }
                    }
                }
                #endregion

                #region Old Data Source SAP Semantic/Service-Layer based
                else
                    {
                        #region XS
                        if (!_useSemantic)
                        {
                            // The same GETCALCPRICE function returns the first cost rows for
                            // tempParam '0' and the last cost rows for tempParam '1'.
                            string strGetCalcPriceURL1 = _sXSURL + "GETCALCPRICEParm(tempParam='0')/Results?$format=json";
                            xFirstCalcPrice = GetXElementByXS(strGetCalcPriceURL1, "FirstCalcPrice");
                            string strGetCalcPriceURL2 = _sXSURL + "GETCALCPRICEParm(tempParam='1')/Results?$format=json";
                            xLastCalcPrice = GetXElementByXS(strGetCalcPriceURL2, "LastCalcPrice");
                        }
                        #endregion

                        #region Semantic
                        else
                        {
                            string strGetCalcPriceURL1 = String.Format(_sSemURL, _sSLServer, "GETCALCPRICE", "tempParam='0'");
                            xFirstCalcPrice = GetXElementBySL(strGetCalcPriceURL1, "FirstCalcPrice");

                            string strGetCalcPriceURL2 = String.Format(_sSemURL, _sSLServer, "GETCALCPRICE", "tempParam='1'");
                            xLastCalcPrice = GetXElementBySL(strGetCalcPriceURL2, "LastCalcPrice");
                        }
                        #endregion
                    }
                #endregion

                // Cost rows are cut down to the input items so that the group joins below only
                // carry relevant rows.
                lstFirstCalcPrices = xFirstCalcPrice.Elements().Where(i => (lstItemCodes.Any(j => j == i.Element("ItemCode").Value))).ToList();
                lstLastCalcPrices = xLastCalcPrice.Elements().Where(i => (lstItemCodes.Any(j => j == i.Element("ItemCode").Value))).ToList();

                if (xItems is object && xItems is object && xItems.Elements()?.Count() > 0)
                {
                    // Items are sorted by ItemCode, so catalog records come out in that order, not
                    // in input order. The warehouse list is null if no warehouse query ran.
                    var sObj = new ItemPluginObj
                    {
                        lstItemCodes = xItems.Elements().OrderBy(i => i.Element("ItemCode").Value).ToList<XElement>(),
                        lstWarehouseData = xWarehouseDataList?.Elements().ToList(),
                    };
                    sObj.lstPriceListData = new List<XElement>();
                    var lstCatalogItemBP = new List<XElement>();
                    var lstCatalogItemBPGroup1 = new List<XElement>();
                    var lstCatalogItemBPSpecialPrice = new List<XElement>();

                    LogTrace($"BuildItemCatalog(): Generate XML, item records count: {sObj.lstItemCodes.Count}");

                    // When enabled, GetAdditionalItemAndPricingData fills the BP lists and
                    // sObj.lstPriceListData through ref parameters. Otherwise they stay empty.
                    if (_bAdditionalItemAndPricingData)
                    {
                        GetAdditionalItemAndPricingData(ref xItems, ref lstCatalogItemBP, ref lstCatalogItemBPGroup1, ref sObj.lstPriceListData, sHighLevelItemQueryFilter);
                    }

                    if (_bPullSpecialPrice)
                    {
                        #region Special BP Pricing
                        string strSapVersion = GetSapDbVersion();
                        // The SAP version string is checked by prefix and its last three
                        // characters. A value starting with "93" whose last three digits are below
                        // 150, such as "930140", gets a warning and no special prices. Any other
                        // value proceeds.
                        if (strSapVersion.StartsWith("93") && int.Parse(strSapVersion.Substring(strSapVersion.Length - 3, 3)) < 150)
                        {
                            _WarningMessageList.Add("Current SAP version do not support to pull special pricing.");
                        }
                        else
                        {
                            var lstBPs = new List<string>();
                            if (!string.IsNullOrEmpty(_sSpecialPriceBP))
                            {
                                // Unlike the other lists, BP entries are trimmed but blanks are
                                // not dropped. The whole list must pass ValidateBPs or the method
                                // throws.
                                lstBPs = ((from e in _sSpecialPriceBP.Split(';') select e.Trim())).ToList();
                                if (!ValidateBPs(lstBPs))
                                {
                                    throw new Exception("There's invalid Business Partners in 'Special Pricing Business Patners'.");
                                }

                            }
                            else
                            {
                                // With no BPs configured, special prices are pulled for every BP
                                // that GetBPList returns.
                                lstBPs = GetBPList();
                            }
                            LogTrace($"BP count: {lstBPs.Count}");
                            GetItemPricesForBp(lstItemCodes, lstBPs, ref lstCatalogItemBPSpecialPrice);
                        }
                        #endregion
                    }

                    var lstTransformedItemCodes = new List<XElement>();
                    // With _bAvailableForTrc, only items whose U_TRC_ItemMasterUDF equals "Y"
                    // reach the catalog. Otherwise every input item does.
                    if (_bAvailableForTrc)
                    {
                        lstTransformedItemCodes = sObj.lstItemCodes.Where(i => i.Element("U_TRC_ItemMasterUDF").Value != null && i.Element("U_TRC_ItemMasterUDF").Value == "Y").ToList();
                    }
                    else
                    {
                        lstTransformedItemCodes = sObj.lstItemCodes;
                    }

                    #region Data filtering/manageing half way
                    // A chain of GroupJoin calls acting as left outer joins on ItemCode. Every
                    // item is kept even when a list has no matching rows. Each step wraps the
                    // previous result, so the item itself is reached as b.b.b.b.item from the last
                    // level.
                    var innerJoinObectList = lstTransformedItemCodes.GroupJoin(lstCatalogItemBP, //Outer List
                                        item => item.Element("ItemCode").Value,
                                        udf => udf.Element("ItemCode").Value,
                                        (item, item_udf_group) => new { item, item_udf_group })
                                        .GroupJoin(lstCatalogItemBPGroup1, //Joined List
                                        b => b.item.Element("ItemCode").Value,
                                        bpcatalog => bpcatalog.Element("ItemCode").Value,
                                        (b, item_bpcatalog_group) => new { b, item_bpcatalog_group })
                                        .GroupJoin(lstCatalogItemBPSpecialPrice, //Joined List
                                        b => b.b.item.Element("ItemCode").Value,
                                        specialprice => specialprice.Element("ItemCode").Value,
                                        (b, special_price_group) => new { b, special_price_group })
                                        .GroupJoin(lstFirstCalcPrices, //Joined List
                                        b => b.b.b.item.Element("ItemCode").Value,
                                        fcalprice => fcalprice.Element("ItemCode").Value,
                                        (b, fcalprice_group) => new { b, fcalprice_group })
                                        .GroupJoin(lstLastCalcPrices, //Joined List
                                        b => b.b.b.b.item.Element("ItemCode").Value,
                                        lfcalprice => lfcalprice.Element("ItemCode").Value,
                                        (b, lfcalprice_group) => new { b, lfcalprice_group });

                    // DefaultIfEmpty turns an empty group into a sequence with one null, so
                    // BuildObject receives one null entry instead of an empty sequence for any
                    // missing data. Changed prices and item groups are matched per item here
                    // rather than joined.
                    var xmlRecordData = new XElement("Catalog"
                           , new XElement("AccountID", "ALL")
                           , from b_item in innerJoinObectList
                             select Obdalia.Int.Platform.BSPPlugin.BSPBasePlugin.BuildObject(b_item.b.b.b.b.item, b_item.b.b.b.b.item_udf_group.DefaultIfEmpty(), b_item.b.b.b.item_bpcatalog_group.DefaultIfEmpty()
                           , b_item.b.b.special_price_group.DefaultIfEmpty(), ((_bPullPriceByWarehouse) ? _useValue : _useValue), ((_bPullPriceByWarehouse) ? _useValue : _useValue), ((_bPullStockPriceByWarehouse) ? _useValue : false), lstXChangedPrices.Where(calcprice => calcprice.Element("ItemCode").Value == b_item.b.b.b.b.item.Element("ItemCode").Value).DefaultIfEmpty(), sObj, lstXItemGroups.Where(g => g.Element("Number").Value == b_item.b.b.b.b.item.Element("ItemsGroupCode").Value).DefaultIfEmpty(), b_item.b.fcalprice_group.DefaultIfEmpty(), b_item.lfcalprice_group.DefaultIfEmpty()));
                    #endregion

                    // ret is itself named Catalog, so the result is a Catalog element wrapping
                    // this Catalog with its AccountID and item records.
                    ret.Add(xmlRecordData);
                }
                else
                {
                    return ret;
                }
            }
            catch (Exception ex)
            {
                // Every failure, including the BP validation exception, leaves the method through
                // this rethrow, and LogMethodEnded is then not called.
                throw ex;
            }

            LogMethodEnded(_sCLASS_NAME, methodName);
            return ret;
        }
        #endregion
    }
    #endregion
}
