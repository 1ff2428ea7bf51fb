/*
 * Checks the configured inventory filter settings against SAP reference data, and narrows the rows
 * of an inventory report by those settings. VerifyFilters splits semicolon-separated settings and
 * fetches each lookup list through one of three query paths: a Service Layer SQL query, an XS URL
 * or a semantic-layer URL. It compares values case-insensitively and throws on the first unknown
 * value. The two report-filter methods share _sSearchMethod, which they default and write back.
 * They also share _iCurrentDefaultPageSize, which they may raise from the OdataPageSize setting
 * and then reset to 100000 before returning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Obdalia.Int.Platform.BSPPlugin;
using Newtonsoft.Json.Linq;


namespace Obdalia.Int.Platform.BSPSAPB1SL
{
    /// <summary>
    /// <para> Description: Service Layer Generic Business System Plugin.</para>
    /// </summary>
    public partial class BSPSAPB1SL : BSPBasePlugin
    {
        #region Extended Options
        /// <summary>
        /// Each check runs only when its setting is non-empty. The price-list check also needs
        /// _bAdditionalItemAndPricingData to be set. Special pricing for older database versions
        /// adds a warning rather than an exception.
        /// </summary>
        private void VerifyFilters()
        {
            // A null price source becomes an empty string, so the IsNullOrEmpty test further down
            // skips the price-source lookup.
            string sPriceSource = string.IsNullOrEmpty(_sPriceSource)? string.Empty : _sPriceSource;
            string[] arrItemGoups = string.IsNullOrEmpty(_sItemGroups)? null : _sItemGroups.Split(new char[] { ';' });
            string[] arrWhsLctns = string.IsNullOrEmpty(_sWhsLctns)? null : _sWhsLctns.Split(new char[] { ';' });

            // Entries are trimmed and blank ones are dropped. For example, " A ; ;B" becomes
            // ["A","B"], so stray separators do not fail the lookup.
            string[] sItemGp = arrItemGoups != null ? arrItemGoups.Where(e => !string.IsNullOrEmpty(e.Trim())).Select(e => e.Trim()).ToArray() : null;
            string[] sWhsLctn = arrWhsLctns != null ? arrWhsLctns.Where(e => !string.IsNullOrEmpty(e.Trim())).Select(e => e.Trim()).ToArray() : null;

            if (_bPullSpecialPrice)
            {
                string dbversion = GetSapDbVersion();
                // A version that starts with "93" and whose last three characters parse below 150
                // only gets a warning. For example, "930140" gives 140, which is below 150. If
                // those three characters are not digits, int.Parse throws FormatException.
                if (dbversion.StartsWith("93") && int.Parse(dbversion.Substring(dbversion.Length - 3, 3))<150)
                {
                    _WarningMessageList.Add("Current SAP version do not support to pull special pricing.");
                }
                else
                {
                    //validate special pricing Business Partners
                    if (!string.IsNullOrEmpty(_sSpecialPriceBP))
                    {
                        // Unlike the group and warehouse lists, entries here are trimmed but blank
                        // ones are kept before being passed to ValidateBPs.
                        List<string> lstBPs = _sSpecialPriceBP.Split(new char[] { ';' }).Select(e => e.Trim()).ToList();

                        if (!ValidateBPs(lstBPs))
                        {
                            throw new Exception(string.Format("There's invalid Business Partners in 'Special Pricing Business Patners'."));
                        }
                    }
                }
            }

            if (!string.IsNullOrEmpty(sPriceSource))
            {
                XElement itemPriceList = null;

                // _useSLForSAPSQL takes precedence over _useSemantic. Each path returns an
                // XElement whose children are the price-list rows.
                if (_useSLForSAPSQL)
                {
                    JObject jObjectItemPrice = ExecuteSQLQuery("TRCGetItemPrices", string.Empty);
                    itemPriceList = GetSQLQueryXElementByJO(jObjectItemPrice, "ItemPriceList");
                }
                else if (!_useSemantic)
                {
                    string sUrlItemPriceList = _sXSURL + string.Format("GETITEMPRICESParm(tempParam='')/Results?$format=json");
                    itemPriceList = GetXElementByXS(sUrlItemPriceList, "ItemPriceList");
                }
                else
                {
                    //Semantic Layer Method:
                    string sUrlGetItemPrices = string.Format(_sSemURL, _sSLServer, "GETITEMPRICES", "tempParam=''");
                    itemPriceList = GetXElementBySL(sUrlGetItemPrices, "ItemPriceList");
                }

                // Names are trimmed and de-duplicated. The two fixed options are appended so they
                // pass the check even though they never come from the price-list query.
                List<string> lstDistinctPriceSource = itemPriceList.Elements().Select(e => e.Element("ListName").Value.ToString().Trim()).Distinct().ToList();
                lstDistinctPriceSource.Add("Last Purchase Price");
                lstDistinctPriceSource.Add("Last Evaluated Price");

                // The comparison uppercases both sides, so "last purchase price" matches "Last
                // Purchase Price".
                if (!lstDistinctPriceSource.Select(e => e.ToUpper()).ToList().Contains(sPriceSource.ToUpper()))
                {
                    throw new Exception(string.Format("Cannot find Price Source Name '{0}' in SAP", sPriceSource));
                }
            }

            if (sItemGp != null && sItemGp.Count() > 0)
            {
                List<string> lstItemGps = null;

                XElement itemGps = null;

                if (_useSLForSAPSQL)
                {
                    JObject jObjectItemGps = ExecuteSQLQuery("TRCGETItemsGroups", string.Empty);
                    itemGps = GetSQLQueryXElementByJO(jObjectItemGps, "ItemGroup");
                }
                else if (!_useSemantic)
                {
                    string sUrlItemGroups = _sXSURL + string.Format("GETITEMSGROUPSParm(tempParam='')/Results?$format=json");
                    itemGps = GetXElementByXS(sUrlItemGroups, "ItemGroup");
                }
                else
                {
                    //Semantic Layer Method:
                    string sUrlGetItemsGroups = string.Format(_sSemURL, _sSLServer, "GETITEMSGROUPS", "tempParam=''");
                    itemGps = GetXElementBySL(sUrlGetItemsGroups, "ItemGroup");
                }

                // Every child row must carry an ItmsGrpNam element; a missing one makes .Value
                // throw NullReferenceException.
                lstItemGps = itemGps.Elements().Select(e => e.Element("ItmsGrpNam").Value.ToString().Trim()).ToList();

                // Groups are checked in configured order, and the first one missing from SAP stops
                // validation with its name in the message.
                foreach (string ig in sItemGp)
                {
                    if (!lstItemGps.Select(e => e.ToUpper()).ToList().Contains(ig.ToUpper()))
                    {
                        throw new Exception(string.Format("Cannot find Item Group Name '{0}' in SAP", ig));
                    }
                }
            }

            if (sWhsLctn != null && sWhsLctn.Count() > 0)
            {
                // The match on "By Location" is an exact, case-sensitive string comparison. Any
                // other value, including null, validates the entries as warehouse codes.
                if (_sSearchMethod == "By Location")
                {
                    List<string> lstLctns = null;
                    XElement wareHouses = null;

                    if (_useSLForSAPSQL)
                    {
                        JObject jObjectLocations = ExecuteSQLQuery("TRCGetLocations", string.Empty);
                        wareHouses = GetSQLQueryXElementByJO(jObjectLocations, "location");
                    }
                    else if (!_useSemantic)
                    {
                        string sUrlGetLocations = _sXSURL + string.Format("GETLOCATIONSParm(tempParam='')/Results?$format=json");

                        wareHouses = GetXElementByXS(sUrlGetLocations, "location");
                    }
                    else
                    {
                        //Semantic Layer Method:
                        string sUrlGetLocations = string.Format(_sSemURL, _sSLServer, "GETLOCATIONS", "tempParam=''");

                        wareHouses = GetXElementBySL(sUrlGetLocations, "location");
                    }

                    // Location names come from the Location element of each row and are compared
                    // after uppercasing both sides.
                    lstLctns = wareHouses.Elements().Select(e => e.Element("Location").Value.ToString().Trim()).ToList();

                    foreach (string whs in sWhsLctn)
                    {
                        if (!lstLctns.Select(e => e.ToUpper()).ToList().Contains(whs.ToUpper()))
                        {
                            throw new Exception(string.Format("Cannot find Location '{0}' in SAP", whs));
                        }
                    }
                }
                else
                {
                    List<string> lstWhs = null;
                    XElement wareHouses = null;

                    if (_useSLForSAPSQL)
                    {
                        JObject jObjectWhs = ExecuteSQLQuery("TRCGetWarehouses", string.Empty);
                        wareHouses = GetSQLQueryXElementByJO(jObjectWhs, "wareHouse");
                    }
                    else if (!_useSemantic)
                    {
                        string sUrlGetWarehouses = _sXSURL + string.Format("GETWAREHOUSESParm(tempParam='')/Results?$format=json");

                        wareHouses = GetXElementByXS(sUrlGetWarehouses, "wareHouse");
                    }
                    else
                    {
                        //Sem Method:
                        string sUrlGetWarehouses = string.Format(_sSemURL, _sSLServer, "GETWAREHOUSES", "tempParam=''");

                        wareHouses = GetXElementBySL(sUrlGetWarehouses, "wareHouse");
                    }

                    // Warehouse codes are trimmed here, but the inactive lookup below matches rows
                    // separately by WhsCode.
                    lstWhs = wareHouses.Elements().Select(e => e.Element("WhsCode").Value.ToString().Trim()).ToList();

                    foreach (string whs in sWhsLctn)
                    {
                        if (!lstWhs.Select(e => e.ToUpper()).ToList().Contains(whs.ToUpper()))
                        {
                            throw new Exception(string.Format("Cannot find Warehouse '{0}' in SAP", whs));
                        }

                        // This lookup compares WhsCode to the configured entry exactly and
                        // case-sensitively. An entry that differs only in case passes the
                        // existence check, finds no row here, and sInactive stays null.
                        string sInactive= wareHouses.Elements().Cast<XElement>().ToList().Where(e => e.Element("WhsCode").Value.ToString().Trim() == whs).Select(e => e.Element("Inactive").Value.ToString().Trim()).FirstOrDefault();

                        // Only the exact value "Y" counts as inactive; an empty or missing
                        // Inactive element lets the warehouse through.
                        if (!string.IsNullOrEmpty(sInactive) && sInactive == "Y")
                        {
                            throw new Exception(string.Format("Warehouse '{0}' is inactive in SAP", whs));
                        }
                               
                    }
                }
            }

            // Price lists are always checked through the Service Layer PriceLists endpoint,
            // whatever _useSLForSAPSQL and _useSemantic are set to.
            if (!string.IsNullOrEmpty(_sPriceLists) && _bAdditionalItemAndPricingData)
            {
                List<string> priceListFromConfigure = _sPriceLists.Split(new char[] { ';' }).Where(e => !string.IsNullOrEmpty(e.Trim())).Select(e => e.Trim()).ToList();
                string sUrlAll = "https://" + _sSLServer + "/b1s/v1/PriceLists?";
                // SAP names are uppercased once here, so each configured name only needs ToUpper
                // before Contains.
                List<string> lstPriceListsNamesFromQuery = GetXElementBySL(sUrlAll, "PriceLists").Elements().Select(p => p.Element("PriceListName").Value.ToUpper()).ToList();
                // The exception thrown inside the lambda ends ForEach, so later names are not
                // checked.
                priceListFromConfigure.ForEach(price =>
                {
                    if (!lstPriceListsNamesFromQuery.Contains(price.ToUpper()))
                    {
                        throw new Exception(string.Format("Cannot find Price list name '{0}' in SAP", price));
                    }
                });
            }
        }
        /// <summary>
        /// Maps the setting to the frozenFor value that report rows must equal: "ACTIVE" gives "N"
        /// and "INACTIVE" gives "Y". Any other value, including lowercase text, returns an empty
        /// string, which callers read as "no active filter".
        /// </summary>
        private string GetActiveFilter()
        {
            string sActiveFilter=string.Empty;
            if (!string.IsNullOrEmpty(_sActiveInactive))
            {
                switch (_sActiveInactive)
                {
                    case "ACTIVE":
                        sActiveFilter = "N";
                        break;

                    case "INACTIVE":
                        sActiveFilter = "Y";
                        break;
                }
            }

            return sActiveFilter;
        }
        /// <summary>
        /// Applies the filters in sequence: active flag, item group, warehouse or location (or the
        /// drop-ship rule alone), the sync UDF flag, and the update interval. Each stage replaces
        /// lstMatchedInventory, so later stages only see rows that survived earlier ones.
        /// </summary>
        private List<XElement> DoInventoryReportFilter(XElement inventoryReport)
        {
            Boolean bMatch = false;
            string sItemGroups = _sItemGroups;
            string sWhsLctns = _sWhsLctns;

            string[] arrItemGoups = string.IsNullOrEmpty(sItemGroups)? null :sItemGroups.Split(new char[] { ';' });
            string[] arrWhsLctns = string.IsNullOrEmpty(sWhsLctns) ? null :sWhsLctns.Split(new char[] { ';' });

            string[] sItemGp = arrItemGoups != null ? arrItemGoups.Where(e => !string.IsNullOrEmpty(e.Trim())).Select(e => e.Trim()).ToArray() : null;
            string[] sWhsLctn = arrWhsLctns != null ? arrWhsLctns.Where(e => !string.IsNullOrEmpty(e.Trim())).Select(e => e.Trim()).ToArray() : null;

            // This writes the default back into the field, so after the call _sSearchMethod holds
            // "By Warehouse" rather than null.
            _sSearchMethod = string.IsNullOrEmpty(_sSearchMethod) ? "By Warehouse" : _sSearchMethod;
            string sActiveFilter = GetActiveFilter();

            List<XElement> lstMatchedInventory = inventoryReport.Elements().Select(e => e).ToList();
            if (!string.IsNullOrEmpty(sActiveFilter))
            {
                // Each row needs a frozenFor element; its absence throws NullReferenceException
                // here.
                lstMatchedInventory = lstMatchedInventory.Where(e => e.Element("frozenFor").Value == sActiveFilter).ToList();
            }

            if (sItemGp != null && sItemGp.Count() > 0)
            {
                List<XElement> lstInvFilteredItemGroups = new List<XElement>();
                foreach (XElement inv in lstMatchedInventory)
                {
                    foreach (string ig in sItemGp)
                    {
                        // The break after the first match keeps a row from being added twice when
                        // the same group is listed twice.
                        bMatch = inv.Element("ItemGroup").Value.ToString().Trim().ToUpper() == ig.ToString().Trim().ToUpper();
                        if(bMatch == true)
                        {
                            lstInvFilteredItemGroups.Add(inv);
                            break;
                        }

                    }
                }
                lstMatchedInventory = lstInvFilteredItemGroups;
            }

            bMatch = false;

            // There is no break in this loop, so a row matching two entries is added once per
            // match. For example, "W1;w1" adds each W1 row twice.
            if (sWhsLctn != null && sWhsLctn.Count() > 0 )
            {
                List<XElement> lstInventoryFilteredLocationsOrWH = new List<XElement>();

                foreach (XElement inv in lstMatchedInventory)
                {
                    string sWhsCode = inv.Element("WhsCode").Value.ToString().Trim().ToUpper();
                    // Location and DropShip are read for every row even in warehouse mode, so
                    // these elements must exist in every report row.
                    string sWhsLctnInInvReport = string.IsNullOrEmpty(inv.Element("Location").Value) ? string.Empty : inv.Element("Location").Value.ToString().Trim().ToUpper();
                    string sDropShip = inv.Element("DropShip").Value.ToString().Trim().ToUpper();

                    foreach (string whs in sWhsLctn)
                    {
                        switch (_sSearchMethod)
                        {
                            case "By Location":
                                bMatch = sWhsLctnInInvReport == whs.ToString().Trim().ToUpper();

                                // In location mode, a row is kept only if its location matches and
                                // it is not drop-ship.
                                if (bMatch == true && sDropShip != "Y")
                                {
                                    lstInventoryFilteredLocationsOrWH.Add(inv);
                                }
                                break;

                            case "By Warehouse":
                            default:
                                bMatch = sWhsCode == whs.ToString().Trim().ToUpper();

                                if (bMatch == true)
                                {
                                    lstInventoryFilteredLocationsOrWH.Add(inv);
                                }
                                break;
                        }

                    }

                }

                lstMatchedInventory = lstInventoryFilteredLocationsOrWH;
            }
            else
            {
                // With no warehouse or location list, location mode still removes drop-ship rows,
                // while warehouse mode keeps every row.
                List<XElement> lstFilteredInventory = new List<XElement>();
                foreach (XElement inv in lstMatchedInventory)
                {
                    switch (_sSearchMethod)
                    {
                        case "By Location":
                            if (inv.Element("DropShip").Value.ToString().Trim() != "Y")
                            {
                                lstFilteredInventory.Add(inv);
                            }
                            break;

                        case "By Warehouse":
                        default:
                            lstFilteredInventory.Add(inv);
                            break;
                    }
                }

                lstMatchedInventory = lstFilteredInventory;
            }

            List<XElement> matchedItems = new List<XElement>();
            List<string> distinctItemCodeInv = lstMatchedInventory.Select(i => i.Element("ItemCode").Value).Distinct().ToList();

            string sUrlAllItemMaster = "https://" + _sSLServer + "/b1s/v1/Items?";
            string squalify = "$select=ItemCode,CreateDate,CreateTime,UpdateDate,UpdateTime,U_TRC_ItemMasterUDF";

            // A zero or unparsable OdataPageSize leaves _iCurrentDefaultPageSize unchanged; a
            // valid value holds until the reset at the end of this method.
            string iPageSize = _oConfigSettings.GetValue(@"OdataPageSize", String.Empty, false);
            if (!String.IsNullOrEmpty(iPageSize))
            {
                int intPageSize = 0;
                int.TryParse(iPageSize, out intPageSize);

                if (intPageSize != 0)
                {
                    _iCurrentDefaultPageSize = intPageSize;
                }
            }

            // Only item-master rows flagged 'Y' are requested. Their ItemCodes then limit the
            // report rows through the join below.
            if (_bAvailableForTrc)
            {
                squalify += "&$filter=U_TRC_ItemMasterUDF eq 'Y'";
                matchedItems = GetXElementBySL(sUrlAllItemMaster + squalify, "Items")?.Elements()?.ToList();
                // The join runs when no item is returned or when the first returned item carries
                // the U_TRC_ItemMasterUDF field. If the server omits that field, no sync-flag
                // filtering is applied and every row is kept.
                if (matchedItems.Count() == 0 || matchedItems.FirstOrDefault()?.Element("U_TRC_ItemMasterUDF")?.Value != null)
                {
                    // This is an inner join on ItemCode. Report rows with no flagged master row
                    // are dropped, and an empty matchedItems leaves no rows at all. A master
                    // ItemCode returned twice would duplicate the joined report rows.
                    lstMatchedInventory = lstMatchedInventory.Join(matchedItems, item => item.Element("ItemCode")?.Value, item_master => item_master.Element("ItemCode")?.Value, (item, item_master) => new { item, item_master })
                       .Where(b => b.item_master.Element("U_TRC_ItemMasterUDF")?.Value == "Y")
                       .Select(b => b.item)
                       .ToList();
                } 
            }

            // _iInterval is a number of days. It keeps only rows whose item master was updated, or
            // else created, within that many days of now.
            if (_iInterval > 0)
            {
                List<string> lstFilteredItemCodes = new List<string>();
                // Retrieve missing items from the above filter leve 1.
                if (matchedItems == null || (matchedItems != null && matchedItems.Count() == 0))
                {
                    // When _bAvailableForTrc is off, matchedItems is still the empty list created
                    // above, so the item master is fetched here. squalify still carries the UDF
                    // $filter whenever that flag is on.
                    matchedItems = GetXElementBySL(sUrlAllItemMaster + squalify, "Items")?.Elements()?.ToList();
                }

                matchedItems.ForEach(i => {

                    string sMaxUpdateDate = string.Empty;
                    //Filter indicates using updated date
                    if (!string.IsNullOrEmpty(i.Element("UpdateDate")?.Value) && !string.IsNullOrEmpty(i.Element("UpdateTime")?.Value))
                    {
                        // Date and time are joined with a space and read by DateTime.Parse under
                        // the current culture. Update stamps take precedence over creation stamps.
                        sMaxUpdateDate = i.Element("UpdateDate").Value + " " + i.Element("UpdateTime").Value;
                    }
                    else if (!string.IsNullOrEmpty(i.Element("CreateDate")?.Value) && !string.IsNullOrEmpty(i.Element("CreateTime")?.Value))
                    {
                        sMaxUpdateDate = i.Element("CreateDate").Value + " " + i.Element("CreateTime").Value;
                    }

                    // Items with neither a complete update stamp nor a complete create stamp are
                    // skipped, so their report rows are removed.
                    if (string.IsNullOrEmpty(sMaxUpdateDate))
                    {
                        return;
                    }
                    DateTime parsedDate = DateTime.Parse(sMaxUpdateDate);
                    // For example, with _iInterval = 3 the window is 72 hours: an item updated 50
                    // hours ago is kept and one updated 80 hours ago is dropped. A stamp later
                    // than now gives negative hours and is kept.
                    if (DateTime.Now.Subtract(parsedDate).TotalHours <= (this._iInterval * 24))
                    {
                        if (!string.IsNullOrEmpty(i.Element("ItemCode")?.Value))
                        {
                            lstFilteredItemCodes.Add(i.Element("ItemCode").Value);
                        }
                    }
                });

                List<XElement> lstTemp = new List<XElement>();
                // Report rows keep their order; List.Contains scans the filtered code list once
                // for each row.
                lstMatchedInventory.ForEach(i => {
                    if (lstFilteredItemCodes.Contains(i.Element("ItemCode").Value))
                    {
                        lstTemp.Add(i);
                    }
                });

                lstMatchedInventory = lstTemp;
            }

            // The page size is reset regardless of which branches ran, so a configured
            // OdataPageSize does not carry over to later calls.
            _iCurrentDefaultPageSize = 100000;
            return lstMatchedInventory;
        }

        /// <summary>
        /// Does no item-group or warehouse/location matching. It applies only the active flag, the
        /// drop-ship rule in location mode, and the update interval. The UDF flag only becomes part
        /// of the item-master query, so it has no effect when _iInterval is 0.
        /// </summary>
        private List<XElement> DoInventoryReportFilterAfterSqlFilter(XElement inventoryReport)
        {
            _sSearchMethod = string.IsNullOrEmpty(_sSearchMethod) ? "By Warehouse" : _sSearchMethod;
            string sActiveFilter = GetActiveFilter();

            List<XElement> lstMatchedInventory = inventoryReport.Elements().Select(e => e).ToList();
            if (!string.IsNullOrEmpty(sActiveFilter))
            {
                // The same frozenFor rule as in DoInventoryReportFilter applies; each row must
                // carry that element.
                lstMatchedInventory = lstMatchedInventory.Where(e => e.Element("frozenFor").Value == sActiveFilter).ToList();
            }

            List<XElement> lstInspectFilteredInventory = new List<XElement>();
            foreach (XElement inv in lstMatchedInventory)
            {
                switch (_sSearchMethod)
                {
                    case "By Location":
                        if (inv.Element("DropShip").Value.ToString().Trim() != "Y")
                        {
                            lstInspectFilteredInventory.Add(inv);
                        }
                        break;

                    case "By Warehouse":
                    default:
                        lstInspectFilteredInventory.Add(inv);
                        break;
                }
            }

            lstMatchedInventory = lstInspectFilteredInventory;

            List<XElement> matchedItems = new List<XElement>();
            List<XElement> itemsIterator = new List<XElement>();
            List<string> distinctItemCodeInv = lstMatchedInventory.Select(i => i.Element("ItemCode").Value).Distinct().ToList();

            string sUrlAllItemMaster = "https://" + _sSLServer + "/b1s/v1/Items?";
            string squalify = "$select=ItemCode,CreateDate,CreateTime,UpdateDate,UpdateTime,U_TRC_ItemMasterUDF";

            if (_bAvailableForTrc)
            {
                // The flag only narrows the item-master query here; report rows are never joined
                // against it directly.
                squalify += "&$filter=U_TRC_ItemMasterUDF eq 'Y'";
            }

            string iPageSize = _oConfigSettings.GetValue(@"OdataPageSize", String.Empty, false);
            int iOdataCount = 0;
            if (!String.IsNullOrEmpty(iPageSize))
            {
                int intPageSize = 0;
                int.TryParse(iPageSize, out intPageSize);

                if (intPageSize != 0)
                {
                    _iCurrentDefaultPageSize = intPageSize;
                }
            }

            if (_iInterval > 0)
            {
                List<string> lstFilteredItemCodes = new List<string>();

                string sPagination = string.Empty;

                // matchedItems and itemsIterator start as the same list; later pages are appended
                // to it while itemsIterator moves to each new page.
                itemsIterator = GetXElementBySL(sUrlAllItemMaster + squalify, "Items")?.Elements()?.ToList();
                matchedItems = itemsIterator;

                // Paging continues while a page is at least the page size. For example, with a
                // size of 500, a first page of 500 leads to $skip=500; if that page returns 120
                // rows, the loop stops.
                while (itemsIterator.Count() >= _iCurrentDefaultPageSize)
                {
                    iOdataCount += _iCurrentDefaultPageSize;
                    // iOdataCount accumulates the rows already requested, so each $skip points
                    // past every earlier page.
                    sPagination = String.Format("&$skip={0}", iOdataCount.ToString());
                    itemsIterator = GetXElementBySL(sUrlAllItemMaster + squalify + sPagination, "Items")?.Elements()?.ToList();
                    if (itemsIterator != null)
                    {
                        matchedItems.AddRange(itemsIterator);
                    }
                };
                
                // Each item uses the same date selection and day window as in
                // DoInventoryReportFilter, applied here to the fully paged item list.
                matchedItems.ForEach(i => {

                    string sMaxUpdateDate = string.Empty;
                    //Filter indicates using updated date
                    if (!string.IsNullOrEmpty(i.Element("UpdateDate")?.Value) && !string.IsNullOrEmpty(i.Element("UpdateTime")?.Value))
                    {
                        sMaxUpdateDate = i.Element("UpdateDate").Value + " " + i.Element("UpdateTime").Value;
                    }
                    else if (!string.IsNullOrEmpty(i.Element("CreateDate")?.Value) && !string.IsNullOrEmpty(i.Element("CreateTime")?.Value))
                    {
                        sMaxUpdateDate = i.Element("CreateDate").Value + " " + i.Element("CreateTime").Value;
                    }

                    if (string.IsNullOrEmpty(sMaxUpdateDate))
                    {
                        return;
                    }
                    DateTime parsedDate = DateTime.Parse(sMaxUpdateDate);
                    if (DateTime.Now.Subtract(parsedDate).TotalHours <= (this._iInterval * 24))
                    {
                        if (!string.IsNullOrEmpty(i.Element("ItemCode")?.Value))
                        {
                            lstFilteredItemCodes.Add(i.Element("ItemCode").Value);
                        }
                    }
                });

                List<XElement> lstTemp = new List<XElement>();
                lstMatchedInventory.ForEach(i => {
                    // Report rows whose ItemCode did not fall inside the window, or that were
                    // excluded by the UDF query, are removed here.
                    if (lstFilteredItemCodes.Contains(i.Element("ItemCode").Value))
                    {
                        lstTemp.Add(i);
                    }
                });

                lstMatchedInventory = lstTemp;
            }

            // The same reset to 100000 as in DoInventoryReportFilter applies, so any OdataPageSize
            // override is limited to this call.
            _iCurrentDefaultPageSize = 100000;
            return lstMatchedInventory;
        }

        #endregion
    }
}
