/*
 * Narrows the rows of an inventory report XML element in successive stages, each replacing the
 * working list: rows whose frozenFor matches the active filter, then configured item groups, then
 * warehouse codes or locations according to the search method, with drop-ship rows dropped in
 * location mode. When an interval of days is configured, it then reads the item master from the
 * Service Layer page by page and keeps only rows whose item was updated, or else created, within
 * that window. It reads the plugin's filter, server and interval fields and writes back
 * _sSearchMethod and _iCurrentDefaultPageSize.
 */
#region Directives
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Web;
using System.Security;

using Obdalia.Int.Platform.BSPPlugin;

#endregion

namespace Obdalia.Int.Platform.BSPSAPB1SL
{
	public partial class BSPSAPB1SL : BSPBasePlugin
    {
        #region ENUMERABLES

        #endregion

        #region PROPERTIES

        #endregion

        #region LOCAL VARIABLES

        #endregion

        #region CONSTRUCTORS
        #endregion  

        #region PLUGIN ENTRY METHODS        
        #endregion

        #region OVERRIDES

        /// <summary>
        /// The method retrieves inventory information from source database and filters by ItemGroup and WhsLocation values.
        /// </summary>
        /// <param name="inventoryReport">The inventory information retrieved from source database.</param>
        /// <returns>A xml element list of filtered inventory information.</returns>
        private List<XElement> DoInventoryReportFilterForSQLServer(XElement inventoryReport)
        {
            bool toBeFrozen = false;
            string activeFilter = string.Empty;
            // Both lists are semicolon-separated; a null or empty setting yields null, which later
            // skips that stage entirely.
            string[] itemGroups = string.IsNullOrEmpty(_sItemGroups) ? null : _sItemGroups.Split(';');
            string[] whsLctns = string.IsNullOrEmpty(_sWhsLctns) ? null : _sWhsLctns.Split(';');
            // Entries are trimmed and blanks dropped, so "A; ;B " becomes ["A","B"]; a setting of
            // only separators yields an empty array, which also skips the stage.
            string[] arrayFilteredItemGroups = itemGroups != null
                                               ? ((from e in itemGroups
                                                   where !string.IsNullOrEmpty(e.Trim())
                                                         select e.Trim()).ToArray())
                                               : null;
            string[] arrayFilteredWhsLctns = whsLctns != null
                                               ? ((from e in whsLctns
                                                   where !string.IsNullOrEmpty(e.Trim())
                                                   select e.Trim()).ToArray())
                                               : null;
            // The default is written back to the field, so later calls also see "By Warehouse"
            // when nothing was configured.
            _sSearchMethod = (string.IsNullOrEmpty(_sSearchMethod))
                                ? "By Warehouse"
                                : _sSearchMethod;

            // Get the active filter
            activeFilter = this.GetActiveFilter();

            List<XElement> items = (from e in inventoryReport.Elements()
                                    select e).ToList();

            if (!string.IsNullOrEmpty(activeFilter))
            {
                // Only an exact, case-sensitive match on frozenFor survives; an empty active
                // filter leaves every row in.
                items = (from e in items
                         where e.Element("frozenFor").Value == activeFilter
                         select e).ToList();
            }

            // If filtered by item group - only
            if (arrayFilteredItemGroups != null && arrayFilteredItemGroups.Count() > 0)
            {
                List<XElement> itemGroupsOnly = new List<XElement>();
                foreach (XElement element in items)
                {
                    bool includedInItemGroupList = false;
                    foreach (string sItemGroup in arrayFilteredItemGroups)
                    {
                        // Group names are compared trimmed and upper-cased, so "raw " matches
                        // "RAW"; the break stops after the first matching group so a row is added
                        // once.
                        includedInItemGroupList |= ((element.Element("ItemGroup").Value.ToString().Trim().ToUpper())
                                        == (sItemGroup.ToString().Trim().ToUpper()));
                        if (includedInItemGroupList)
                        { 
                            itemGroupsOnly.Add(element);
                            break;
                        }
                    }
                }
                items = itemGroupsOnly;
            }

            // If filtered by WhsLctn
            if (arrayFilteredWhsLctns != null && arrayFilteredWhsLctns.Count() > 0)
            {
                List<XElement> whsLctnsOnly = new List<XElement>();
                foreach (XElement element in items)
                {
                    string sWhsCode = element.Element("WhsCode").Value.ToString().Trim().ToUpper();
                    // An empty Location stays empty rather than being trimmed, so it only matches
                    // a configured entry that is itself empty after trimming, which the earlier
                    // filtering removes.
                    string sLocation = (element.Element("Location").Value == string.Empty)
                                            ? string.Empty
                                            : element.Element("Location").Value.ToString().Trim().ToUpper();
                    string sDropShip = element.Element("DropShip").Value.ToString().Trim().ToUpper();

                    foreach (string sWhsLocation in arrayFilteredWhsLctns)
                    {
                        // Because && binds tighter than ||, the location case reads as toBeFrozen
                        // or (location matches and not drop-ship); toBeFrozen is false here, so
                        // the match decides.
                        switch (_sSearchMethod)
                        {
                            case "By Location":
                                // Location filter should always ignore DropShip locations
                                if (toBeFrozen || (sLocation == sWhsLocation.ToString().Trim().ToUpper()) && (sDropShip != "Y"))
                                    whsLctnsOnly.Add(element);
                                break;
                            case "By Warehouse":
                            default:
                                // filter by warehouse
                                if (toBeFrozen || (sWhsCode == sWhsLocation.ToString().Trim().ToUpper()))
                                    whsLctnsOnly.Add(element);
                                break;
                        }
                    }
                }
                items = whsLctnsOnly;
            }
            else
            {
                // With no warehouse or location list, location mode still drops rows flagged
                // DropShip "Y", while warehouse mode keeps every row.
                List<XElement> ignoreDropShip = new List<XElement>();
                foreach (XElement element in items)
                {
                    switch (_sSearchMethod)
                    {
                        case "By Location":
                            // Location filter should always ignore DropShip locations
                            if (element.Element("DropShip").Value.ToString().Trim() != "Y")
                                ignoreDropShip.Add(element);
                            break;
                        case "By Warehouse":
                        default:
                            ignoreDropShip.Add(element);
                            break;
                    }
                }
                items = ignoreDropShip;
            }

            //We need to query the warehouse details to see if the user wants to include DropShip as a trackable location
            List<XElement> lstWhsWithDropShip = new List<XElement>();
            List<XElement> lstWhsDetails = new List<XElement>();

            //Getting distinct item codes
            var query = (from i in items
                         select i.Element("ItemCode").Value).Distinct().ToList();

            //we need to determine if the Item master udf for tracking is requried. If yes, we need to get those filtered records and return or not,
            //we'll include the items with the INVETORYITEM = Y
            string sUrl = "https://" + _sSLServer + "/b1s/v1/Items?";
            string sOptions = "$select=ItemCode,CreateDate,CreateTime,UpdateDate,UpdateTime,U_TRC_ItemMasterUDF";
            if (_bAvailableForTrc)
            {
                // When tracking availability is on, only items whose U_TRC_ItemMasterUDF is 'Y'
                // are returned, so other items cannot pass the interval stage.
                sOptions += "&$filter=U_TRC_ItemMasterUDF eq 'Y'";
            }

            const string kodataPageSize = "OdataPageSize";
            // A missing, non-numeric or zero setting leaves _iCurrentDefaultPageSize as it was; a
            // valid value replaces it for this and later calls.
            string sDefaultPageSize = _oConfigSettings.GetValue(kodataPageSize, string.Empty, false);
            int iSkipVal = 0;
            if (!string.IsNullOrEmpty(sDefaultPageSize))
            {
                int iDPS = 0;
                Int32.TryParse(sDefaultPageSize, out iDPS);
                if (iDPS != 0)
                {
                    _iCurrentDefaultPageSize = iDPS;
                }
            }
            // A non-positive interval skips the date stage and returns the rows as filtered so
            // far.
            if (_iInterval > 0)
            {
                // get the items modified for the last n days
                List<string> lstFilteredItemCodes = new List<string>();
                string sStackedOptions = string.Empty;

                lstWhsWithDropShip = GetXElementBySL(sUrl + sOptions, "Items")?.Elements()?.ToList();

                // Both names start on the same first page, so the loop test first checks whether
                // that page was full.
                lstWhsDetails = lstWhsWithDropShip;
                // Paging continues while a page comes back full: with a page size of 20, pages of
                // 20, 20 and 7 rows request skip=20 and then skip=40, and stop after the 7.
                while (lstWhsDetails.Count() >= _iCurrentDefaultPageSize)
                {
                    iSkipVal += _iCurrentDefaultPageSize;
                    sStackedOptions = string.Format("&$skip={0}", iSkipVal.ToString());
                    lstWhsDetails = GetXElementBySL(sUrl + sOptions + sStackedOptions, "Items")?.Elements()?.ToList();
                    if (lstWhsDetails != null)
                    {
                        lstWhsWithDropShip.AddRange(lstWhsDetails);
                    }
                }
                // The timestamp is taken from UpdateDate plus UpdateTime when both are present,
                // otherwise from CreateDate plus CreateTime when both are present; an item with
                // neither pair is skipped.
                lstWhsWithDropShip.ForEach(i =>
                {
                    string mSLUpdateD2T = string.Empty;
                    if (!string.IsNullOrEmpty(i.Element("UpdateDate")?.Value) && !string.IsNullOrEmpty(i.Element("UpdateTime")?.Value))
                    {
                        mSLUpdateD2T = i.Element("UpdateDate").Value + " " + i.Element("UpdateTime").Value;
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(i.Element("CreateDate")?.Value))
                        {
                            if (!string.IsNullOrEmpty(i.Element("CreateTime")?.Value))
                            {
                                mSLUpdateD2T = i.Element("CreateDate").Value + " " + i.Element("CreateTime").Value;
                            }
                        }
                    }
                    if (string.IsNullOrEmpty(mSLUpdateD2T))
                    {
                        return;
                    }
                    // The date and time strings are joined with a space and parsed with the
                    // current culture's rules.
                    DateTime dxtUpdateDate = DateTime.Parse(mSLUpdateD2T);
                    // An interval of 3 keeps items whose timestamp is at most 72 hours before the
                    // local current time.
                    if (DateTime.Now.Subtract(dxtUpdateDate).TotalHours <= _iInterval * 24)
                    {
                        if (!string.IsNullOrEmpty(i.Element("ItemCode")?.Value))
                        {
                            lstFilteredItemCodes.Add(i.Element("ItemCode").Value);
                        }
                    }
                });

                // add the filtered items to the list
                List<XElement> lstTemp = new List<XElement>();
                // Report rows are kept only if their ItemCode was collected above, so the item
                // master query also acts as the tracking filter.
                items.ForEach(i =>
                {
                    if (lstFilteredItemCodes.Contains(i.Element("ItemCode").Value))
                    {
                        lstTemp.Add(i);
                    }
                });
                items = lstTemp;
            }
            
            // The result holds the report's own elements, not copies, in their original order.
            return items;
        }

        #endregion
    }
}
