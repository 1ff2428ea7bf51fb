/*
 * Builds the import side of an SAP integration plugin: it checks connection settings, maps XML
 * elements onto objects by reflection, escapes values placed in query strings, writes one
 * transaction response per document type, and fetches the inventory report and item catalog. Flags
 * choose the inventory source: SQL queries through the Service Layer, an XS endpoint, or a
 * semantic-layer URL. Each source is paged by repeating the request while the latest page comes
 * back full, and later pages are appended to the first one. Before paging, the OdataPageSize
 * setting can replace the shared _iCurrentDefaultPageSize, which is set back to 100000 after the
 * loop. Results are filtered, built into an XElement and written to the caller's XmlTextWriter
 * inside a Transaction element.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Xml.Linq;

using Obdalia.Int.Platform.BSPPlugin;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Obdalia.Int.Platform.BSPSAPB1SL
{
    public partial class BSPSAPB1SL : BSPBasePlugin
    {
        /// <summary>
        /// Throws on the first missing connection setting. The server is checked before the other
        /// three, so a configuration missing everything reports "SQL Server". Company code,
        /// username and password share one message, "SAP Database", so the text does not say which
        /// of the three is empty.
        /// </summary>
        private void CheckSAPConCredentials()
        {
            if (string.IsNullOrEmpty(_sDatabaseServer))
            {
                throw new Exception(string.Format("SAP integration setting {0} is empty.", "SQL Server"));
            }

            if (string.IsNullOrEmpty(_sCompanyCode) ||
                string.IsNullOrEmpty(_sUsername) ||
                string.IsNullOrEmpty(_sPassword))
            {
                throw new Exception(string.Format("SAP integration setting {0} is empty.", "SAP Database"));
            }
        }

        #region Common method
        /// <summary>
        /// Copies child element text into each public instance property of t. A property normally
        /// reads the child whose name matches its own, but the field dictionaries, only for
        /// ASNOrder or ItemDetail, and PackageNum can redirect it to another element. A found value
        /// is assigned as a string, so a property filled this way must be string-typed. When no
        /// element is found, string properties become "" and other types keep their current value.
        /// A null t is ignored.
        /// </summary>
        private static void FillObjectFromXElement<T>(T t, XElement element)
        {
            if (t == null)
            {
                return;
            }

            var properties = t.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
            if (properties.Length == 0)
            {
                return;
            }

            foreach (var p in properties)
            {
                var valueElement = element.Element(p.Name);
                // A mapped name replaces the default lookup even when the mapped element is
                // absent. In that case valueElement becomes null and the property is blanked, even
                // if an element named after the property exists.
                if (typeof(T) == typeof(ASNOrder) && _dicHeaderFields.Keys.Contains(p.Name))
                {
                    valueElement = element.Element(_dicHeaderFields[p.Name]);
                }

                if (typeof(T) == typeof(ItemDetail) && _dicLineFields.Keys.Contains(p.Name))
                {
                    valueElement = element.Element(_dicLineFields[p.Name]);
                }


                // PackageNum takes "Number" if present, then "PackageNumber" overrides it, so with
                // both present PackageNumber wins. With neither present, the earlier lookup by
                // property name stands.
                if (p.Name.Equals("PackageNum"))
                {
                    if (element.Element(XName.Get("Number")) != null)
                    {
                        valueElement = element.Element(XName.Get("Number"));
                    }

                    if (element.Element(XName.Get("PackageNumber")) != null)
                    {
                        valueElement = element.Element(XName.Get("PackageNumber"));
                    }
                }

                if (valueElement != null)
                {
                    p.SetValue(t, valueElement.Value, null);
                    continue;
                }

                if (p.PropertyType == typeof(string))
                {
                    p.SetValue(t, string.Empty, null);
                }
            }
        }

        /// <summary>
        /// Make sure single quote is escaped.
        /// </summary>
        private string EscapeCharacter(string sValue, bool bUseSemantic = false)
        {
            string sReturn = null;
            if (sValue != null)
            {
                // Doubles single quotes so the value can sit inside a quoted literal: O'Neil
                // becomes O''Neil. When the caller asks for semantic escaping and
                // _doubleEscapeQuoteForSem is set, each quote becomes four instead: O''''Neil. A
                // null input returns null.
                if (bUseSemantic && _doubleEscapeQuoteForSem)
                {
                    sReturn = sValue.Replace("'", "''''");
                }
                else
                {
                    sReturn = sValue.Replace("'", "''");
                }
            }
            return sReturn;
        }

        /// <summary>
        /// Percent-encodes %, #, + and backslash. '%' is replaced first so the '%' signs added by
        /// later replacements are not encoded again. For example, "a#b" becomes "a%23b"; encoding
        /// '%' last would have produced "a%2523b".
        /// </summary>
        private string EscapeUrl(string cmd)
        {
            return cmd.Replace("%", "%25").Replace("#", "%23").Replace("+", "%2b").Replace("\\", "%5c");
        }

        /// <summary>
        /// Walks the document types in a fixed order. A type is written only when its posted or
        /// draft ID list is non-empty, so types with nothing imported add no output. Each written
        /// type gets an ImportTxnInfo describing it, passed to WriteImportTxnsResponseData together
        /// with both ID lists. The ID lists are fields filled elsewhere before this runs.
        /// </summary>
        private void WriteImportTransactionResponseData(XmlNode xmlRequest, XmlTextWriter xmlWriter)
        {
            string sMethod = "WriteImportTransactionResponseData()";
            LogMethodStarted(_sCLASS_NAME, sMethod);

            if (_InvoiceTxnIds.Any() || _InvoiceDraftTxnIds.Any())
            {
                var importTxnInfo = new ImportTxnInfo("OINV", "INV1", 13,
                    "Invoice", false, "Invoices");

                WriteImportTxnsResponseData(xmlWriter, _InvoiceTxnIds, _InvoiceDraftTxnIds,
                    importTxnInfo, "", "");
            }

            // The alternate invoice lists reuse the invoice table settings but carry their own
            // label, so their responses stay separate from the regular invoices.
            if (_InvoiceAltTxnIds.Any() || _InvoiceAltDraftTxnIds.Any())
            {
                var importTxnInfo = new ImportTxnInfo("OINV", "INV1", 13,
                    "Invoice-Alternate", false, "Invoices");

                WriteImportTxnsResponseData(xmlWriter, _InvoiceAltTxnIds, _InvoiceAltDraftTxnIds,
                    importTxnInfo, "", "");
            }

            if (_CreditMemoTxnIds.Any() || _CreditMemoDraftTxnIds.Any())
            {
                var importTxnInfo = new ImportTxnInfo("CreditNotes", "RIN1", 14,
                    "Credit Memo", false, "CreditNotes");

                WriteImportTxnsResponseData(xmlWriter, _CreditMemoTxnIds, _CreditMemoDraftTxnIds,
                    importTxnInfo, "", "");
            }

            if (_DeliveryTxnIds.Any() || _DeliveryDraftTxnIds.Any())
            {
                var importTxnInfo = new ImportTxnInfo("DeliveryNotes", "DLN1", 15,
                    "Advance Ship Notice", false, "DeliveryNotes");

                WriteImportTxnsResponseData(xmlWriter, _DeliveryTxnIds, _DeliveryDraftTxnIds,
                    importTxnInfo, "", "");
            }

            // The alternate delivery entry passes "ODLN" where the regular delivery entry passes
            // "DeliveryNotes"; the other values match apart from the label.
            if (_DeliveryAltTxnIds.Any() || _DeliveryAltDraftTxnIds.Any())
            {
                var importTxnInfo = new ImportTxnInfo("ODLN", "DLN1", 15,
                    "Advance Ship Notice-Alternate", false, "DeliveryNotes");

                WriteImportTxnsResponseData(xmlWriter, _DeliveryAltTxnIds, _DeliveryAltDraftTxnIds,
                    importTxnInfo, "", "");
            }

            if (_PurchaseOrderAcknowledgementIds.Any() || _PurchaseOrderAcknowledgementDraftIds.Any())
            {
                var importTxnInfo = new ImportTxnInfo("ORDR", "RDR1", 17,
                    "Purchase Order Acknowledgement", false, "Orders");

                WriteImportTxnsResponseData(xmlWriter, _PurchaseOrderAcknowledgementIds,
                    _PurchaseOrderAcknowledgementDraftIds,
                    importTxnInfo, "", "");
            }

            if (_WarehouseShippingOrderIds.Any() || _WarehouseShippingOrderDraftIds.Any())
            {
                var importTxnInfo = new ImportTxnInfo("ORDR", "RDR1", 17,
                    "Warehouse Shipping Order", false, "Orders");

                WriteImportTxnsResponseData(xmlWriter, _WarehouseShippingOrderIds, _WarehouseShippingOrderDraftIds,
                    importTxnInfo, "",
                    "");
            }

            // Pick tickets are grouped by GetDocFromPickTicket, and each group is written on its
            // own with its pick ID and status. An empty list stands in for drafts because pick
            // tickets have none here. The type info is the same as for warehouse shipping orders.
            if (_PickTicketIds.Any())
            {
                var importTxnInfo = new ImportTxnInfo("ORDR", "RDR1", 17,
                    "Warehouse Shipping Order", false, "Orders");

                var pickTicket = GetDocFromPickTicket(_PickTicketIds);
                foreach (var ticket in pickTicket)
                {
                    WriteImportTxnsResponseData(xmlWriter, ticket.lstDocs, new List<string>(), importTxnInfo, ticket.sPickId,
                        ticket.sStatus);
                }
            }

            // Inventory pick tickets have no draft list, so only the posted IDs and an empty list
            // are passed.
            if (_InventoryPickTicketIds.Any())
            {
                var importTxnInfo = new ImportTxnInfo("InventoryTransferRequests", "OWTQ", 1250000001,
                    "Warehouse Stock Transfer Shipment Advice - Pick List", false, "PickLists");

                WriteImportTxnsResponseData(xmlWriter, _InventoryPickTicketIds, new List<string>(), importTxnInfo, "", "");
            }

            if (_PurchaseOrderIds.Any() || _PurchaseOrderDraftIds.Any())
            {
                var importTxnInfo = new ImportTxnInfo("PurchaseOrders", "POR1", 22,
                    "Purchase Order", false, "PurchaseOrders");

                WriteImportTxnsResponseData(xmlWriter, _PurchaseOrderIds, _PurchaseOrderDraftIds,
                    importTxnInfo, "", "");
            }

            if (_InventoryTransferRequestIds.Any() || _InventoryTransferRequestDraftIds.Any())
            {
                var importTxnInfo = new ImportTxnInfo("InventoryTransferRequests", "OWTQ", 1250000001,
                    "Warehouse Stock Transfer Shipment Advice", false, "InventoryTransferRequests");

                WriteImportTxnsResponseData(xmlWriter, _InventoryTransferRequestIds, _InventoryTransferRequestDraftIds,
                importTxnInfo, "", "");
            }

            LogMethodEnded(_sCLASS_NAME, sMethod);
        }
        #endregion

        #region Import Inventory Report

        /// <summary>
        /// Picks the data source in three steps: first by _useSLForSAPSQL, then by
        /// _bFilterByCalculationView, then (outside SQL) by _useSemantic. The
        /// SQL-with-calculation-view path builds xInventory directly. Every other path first
        /// collects raw rows in rootInventory, and the filtering block near the end turns them into
        /// xInventory. Either way, the result is written as one Transaction.
        /// </summary>
        private void WriteImportInventoryReport(XmlNode xmlRequest, XmlTextWriter xmlWriter)
        {
            string sMethod = "WriteImportInventoryReport()";
            LogMethodStarted(_sCLASS_NAME, sMethod);
            XElement rootInventory = null;
            XElement inventory = null;
            string sResource;
            int iPaginateCounter = 0;
            XElement xInventory = null;

            if (_useSLForSAPSQL)
            {
                if (_bFilterByCalculationView)
                {
                    // When _bAvailableForTrc is set, the UDF variant of the query is run. Both
                    // variants page and filter inside GetInventoryReportDetailBySQL.
                    if (_bAvailableForTrc)
                    {
                        xInventory = BuildInventoryReport(GetInventoryReportDetailBySQL("TRCGetInventoryReportUDF", _bAvailableForTrc));
                    }
                    else
                    {
                        xInventory = BuildInventoryReport(GetInventoryReportDetailBySQL("TRCGetInventoryReport", _bAvailableForTrc));
                    }
                }
                else
                {
                    // The SQL path without the calculation view makes a single request with no
                    // paging. The rows are filtered later by DoInventoryReportFilter.
                    JObject jObj = ExecuteSQLQuery("TRCGetInventoryReport", "");
                    rootInventory = GetSQLQueryXElementByJO(jObj, "inventoryReport");
                }
            }
            else
            {
                if (_bFilterByCalculationView)
                {
                    // Normalises the ';'-separated item group setting by splitting, trimming,
                    // dropping blanks and rejoining: " A ; ;B" becomes "A;B". An empty setting
                    // sends the placeholder "NoItemGroups". A setting made only of separators,
                    // such as ";;", leaves nothing to join, so the raw value is kept.
                    string sItemGroups = string.IsNullOrEmpty(_sItemGroups) ? "NoItemGroups" : _sItemGroups;
                    if (!string.IsNullOrEmpty(_sItemGroups))
                    {
                        List<string> itemGroupsArr =
                            _sItemGroups.Split(';').ToList().Where(g => !string.IsNullOrEmpty(g.Trim())).Select(g => g.Trim())
                                .ToList();
                        string itemGroups = string.Empty;
                        foreach (string itemGroup in itemGroupsArr)
                        {
                            if (string.IsNullOrEmpty(itemGroups))
                            {
                                itemGroups = itemGroup;
                            }
                            else
                            {
                                // The format puts ';' in front of each group after the first, so
                                // the groups are joined with no separator at either end.
                                itemGroups += string.Format("{0}" + itemGroup, ';');
                            }
                        }
                        if (!string.IsNullOrEmpty(itemGroups))
                        {
                            sItemGroups = itemGroups;
                        }
                    }

                    // An empty setting defaults to "By Warehouse". Any other value is treated as a
                    // location search, and only one of warehouses or locations carries real values
                    // while the other keeps its placeholder.
                    string sSearchMethod = string.IsNullOrEmpty(_sSearchMethod) ? "By Warehouse" : _sSearchMethod;

                    string sWarehouses = "NoWarehouses";
                    string sLocations = "NoLocations";
                    if (sSearchMethod == "By Warehouse")
                    {
                        // Warehouse codes are uppercased before being normalised the same way as
                        // item groups. Location values keep their case.
                        sWarehouses = string.IsNullOrEmpty(_sWhsLctns) ? "NoWarehouses" : _sWhsLctns.ToUpper();
                        if (!string.IsNullOrEmpty(_sWhsLctns))
                        {
                            List<string> warehousesArr =
                                sWarehouses.Split(';').ToList().Where(e => !string.IsNullOrEmpty(e.Trim())).Select(e => e.Trim())
                                    .ToList();
                            string warehouses = string.Empty;
                            foreach (string warehouse in warehousesArr)
                            {
                                if (string.IsNullOrEmpty(warehouses))
                                {
                                    warehouses = warehouse;
                                }
                                else
                                {
                                    warehouses += string.Format("{0}" + warehouse, ';');
                                }
                            }
                            if (!string.IsNullOrEmpty(warehouses))
                            {
                                sWarehouses = warehouses;
                            }
                        }
                    }
                    else
                    {
                        sLocations = string.IsNullOrEmpty(_sWhsLctns) ? "NoLocations" : _sWhsLctns;
                        if (!string.IsNullOrEmpty(_sWhsLctns))
                        {
                            List<string> locationsArr =
                                sLocations.Split(';').ToList().Where(e => !string.IsNullOrEmpty(e.Trim())).Select(e => e.Trim())
                                    .ToList();
                            string locations = string.Empty;
                            foreach (string location in locationsArr)
                            {
                                if (string.IsNullOrEmpty(locations))
                                {
                                    locations = location;
                                }
                                else
                                {
                                    locations += string.Format("{0}" + location, ';');
                                }
                            }
                            if (!string.IsNullOrEmpty(locations))
                            {
                                sLocations = locations;
                            }
                        }
                    }

                    // The TRC flag is sent as "1" or "0" inside the quoted bTRCItem parameter.
                    var sbTrcItem = _bAvailableForTrc ? "1" : "0";

                    if (!_useSemantic)
                    {
                        // The first XS request starts at index 0. All three lists are escaped
                        // without the semantic flag because this URL is not the semantic one.
                        sResource = _sXSURL + string.Format("{0}Parm(startIndex={1},ItemGrps='{2}',whsArr='{3}',locArr='{4}',bTRCItem='{5}')/Results?$format=json", "GETINVENTORYREPORTNEW", iPaginateCounter.ToString(), EscapeCharacter(sItemGroups, false), EscapeCharacter(sWarehouses, false), EscapeCharacter(sLocations, false), sbTrcItem);
                        inventory = GetXElementByXS(sResource, "inventoryReport");
                        rootInventory = inventory;

                        // The XS and semantic endpoints are paged with a fixed page size of
                        // 100000, independent of _iCurrentDefaultPageSize. For 250000 rows,
                        // requests start at 0, 100000 and 200000, and the third returns 50000
                        // rows, which ends the loop. An exact multiple costs one extra request
                        // that returns an empty page. The loop tests the latest page, and rows are
                        // appended to the first page element, which serves as the container.
                        while (inventory.Elements().Count() == 100000)
                        {
                            iPaginateCounter = iPaginateCounter + inventory.Elements().Count();
                            sResource = _sXSURL + string.Format("{0}Parm(startIndex= {1},ItemGrps='{2}',whsArr='{3}',locArr='{4}',bTRCItem='{5}')/Results?$format=json", "GETINVENTORYREPORTNEW", iPaginateCounter.ToString(), EscapeCharacter(sItemGroups, false), EscapeCharacter(sWarehouses, false), EscapeCharacter(sLocations, false), sbTrcItem);
                            inventory = GetXElementByXS(sResource, "inventoryReport");
                            rootInventory.Add(inventory.Elements());
                        }
                    }
                    else
                    {
                        // _sSemURL is a format string filled with the server, the function name
                        // and the parameter list. Values are escaped with semantic=true so the
                        // double-escape setting can apply.
                        sResource = string.Format(_sSemURL, _sSLServer, "GETINVENTORYREPORTNEW", string.Format("startIndex={0},ItemGrps='{1}',whsArr='{2}',locArr='{3}',bTRCItem='{4}'", iPaginateCounter.ToString(), EscapeCharacter(sItemGroups, true), EscapeCharacter(sWarehouses, true), EscapeCharacter(sLocations, true), sbTrcItem));
                        inventory = GetXElementBySL(sResource, "inventoryReport");
                        rootInventory = inventory;

                        while (inventory.Elements().Count() == 100000)
                        {
                            iPaginateCounter = iPaginateCounter + inventory.Elements().Count();
                            sResource = string.Format(_sSemURL, _sSLServer, "GETINVENTORYREPORTNEW", string.Format("startIndex={0},ItemGrps='{1}',whsArr='{2}',locArr='{3}',bTRCItem='{4}'", iPaginateCounter.ToString(), EscapeCharacter(sItemGroups, true), EscapeCharacter(sWarehouses, true), EscapeCharacter(sLocations, true), sbTrcItem));
                            inventory = GetXElementBySL(sResource, "inventoryReport");
                            rootInventory.Add(inventory.Elements());
                        }
                    }
                }
                else
                {
                    if (!_useSemantic)
                    {
                        // Without the calculation view, a single unpaged request is made with an
                        // empty tempParam. Filtering happens afterwards in
                        // DoInventoryReportFilter.
                        sResource = _sXSURL + string.Format("{0}Parm(tempParam='')/Results?$format=json", "GETINVENTORYREPORT");
                        rootInventory = GetXElementByXS(sResource, "inventoryReport");
                    }
                    else
                    {
                        sResource = string.Format(_sSemURL, _sSLServer, "GETINVENTORYREPORT", "tempParam=''");
                        rootInventory = GetXElementBySL(sResource, "inventoryReport");
                    }
                }
            }
            
            // The SQL-with-calculation-view case is skipped here because its rows were already
            // filtered and built above. The other calculation-view paths get the post-SQL filter,
            // and every non-calculation-view path gets the general filter.
            if (_bFilterByCalculationView)
            {
                if (!_useSLForSAPSQL)
                {
                    xInventory = BuildInventoryReport(DoInventoryReportFilterAfterSqlFilter(rootInventory));
                }
            }
            else
            {
                xInventory = BuildInventoryReport(DoInventoryReportFilter(rootInventory));
            }
            WriteImportInventoryReportXml(xmlWriter, xInventory);
        }

        /// <summary>
        /// Reads the OdataPageSize setting. A value that fails to parse, or parses to 0, leaves the
        /// current page size. Each page is fetched by offset and filtered by
        /// DoInventoryReportFilterForSQLServer, and the filtered rows are concatenated. The loop
        /// continues while the raw page, not the filtered one, is full. With a page size of 500 and
        /// 1200 rows, offsets 0, 500 and 1000 are requested.
        /// </summary>
        private List<XElement> GetInventoryReportDetailBySQL(string sSQLQuery, bool bUDFMaster)
        {
            string sMethod = "GetInventoryReportDetailBySQL()";
            LogMethodStarted(_sCLASS_NAME, sMethod);

            XElement inventory = null;
            int iPaginateCounter = 0;
            string sPageNum = iPaginateCounter.ToString();
            List<XElement> xInventory = new List<XElement>();
            List<XElement> xTransactionInventory = new List<XElement>();

            string odataPageSize = _oConfigSettings.GetValue("OdataPageSize", string.Empty, false);

            if (!string.IsNullOrEmpty(odataPageSize))
            {
                int iPageSize = 0;
                int.TryParse(odataPageSize, out iPageSize);
                if (iPageSize != 0)
                {
                    _iCurrentDefaultPageSize = iPageSize;
                }
            }

            JObject jObj = ExecuteSQLQueryByOFFSET(sSQLQuery, "", sPageNum);
            inventory = GetSQLQueryXElementByJO(jObj, "inventoryReport");
            xInventory = DoInventoryReportFilterForSQLServer(inventory);

            while (inventory.Elements().Count() == _iCurrentDefaultPageSize)
            {
                iPaginateCounter = iPaginateCounter + inventory.Elements().Count();
                sPageNum = iPaginateCounter.ToString();
                jObj = ExecuteSQLQueryByOFFSET(sSQLQuery, "", sPageNum);
                inventory = GetSQLQueryXElementByJO(jObj, "inventoryReport");
                xTransactionInventory = DoInventoryReportFilterForSQLServer(inventory);
                xInventory.AddRange(xTransactionInventory);
            }
            // The page size is a shared field, so it is set back to 100000 after the loop for the
            // next caller that reads it.
            _iCurrentDefaultPageSize = 100000;

            LogMethodEnded(_sCLASS_NAME, sMethod);
            return xInventory;
        }

        /// <summary>
        /// Uses the same offset paging as GetInventoryReportDetailBySQL but returns the raw rows
        /// unfiltered. The first page's element becomes the container and later pages are appended
        /// to it, while the loop tests only the newest page.
        /// </summary>
        private XElement GetInventoryReportDetailBySQLForCatalog(string sSQLQuery, bool bUDFMaster)
        {
            string sMethod = "GetInventoryReportDetailBySQL()";
            LogMethodStarted(_sCLASS_NAME, sMethod);

            XElement inventory = null;
            int iPaginateCounter = 0;
            string sPageNum = iPaginateCounter.ToString();
            XElement xInventory = null;
            XElement xTransactionInventory = null;

            string odataPageSize = _oConfigSettings.GetValue("OdataPageSize", string.Empty, false);

            if (!string.IsNullOrEmpty(odataPageSize))
            {
                int iPageSize = 0;
                int.TryParse(odataPageSize, out iPageSize);
                if (iPageSize != 0)
                {
                    _iCurrentDefaultPageSize = iPageSize;
                }
            }

            JObject jObj = ExecuteSQLQueryByOFFSET(sSQLQuery, "", sPageNum);
            xTransactionInventory = GetSQLQueryXElementByJO(jObj, "inventoryReport");
            
            xInventory = xTransactionInventory;

            while (xTransactionInventory.Elements().Count() == _iCurrentDefaultPageSize)
            {
                iPaginateCounter = iPaginateCounter + xTransactionInventory.Elements().Count();
                sPageNum = iPaginateCounter.ToString();
                jObj = ExecuteSQLQueryByOFFSET(sSQLQuery, "", sPageNum);
                xTransactionInventory = GetSQLQueryXElementByJO(jObj, "inventoryReport");
                xInventory.Add(xTransactionInventory.Elements());
            }
            _iCurrentDefaultPageSize = 100000;

            LogMethodEnded(_sCLASS_NAME, sMethod);
            return xInventory;
        }

        /// <summary>
        /// Wraps the report in one Transaction element. The key is "0" followed by the empty schema
        /// ID, and the TransactionID attribute is empty. An Info status for the inventory report is
        /// then recorded in _ResponseStatusList.
        /// </summary>
        private void WriteImportInventoryReportXml(XmlTextWriter xmlWriter, XElement xInventory)
        {
            string sMethod = "WriteImportInventoryReportXml()";
            LogMethodStarted(_sCLASS_NAME, sMethod);

            string sSchemaId = "";
            string sROferenceID = "0";
            var childRowData = new List<XElement>();
          
            xmlWriter.WriteStartElement("Transaction");
            xmlWriter.WriteAttributeString("TransactionKey", sROferenceID + sSchemaId);
            xmlWriter.WriteAttributeString("TransactionID", string.Empty);
            xInventory.WriteTo(xmlWriter);
            xmlWriter.WriteEndElement();
            _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Info, "Transaction Successful", TransactionMode.Import, "Inventory Report", sROferenceID, sROferenceID, ""));

            LogMethodEnded(_sCLASS_NAME, sMethod);
        }
        #endregion

        #region Import Item Catalog

        /// <summary>
        /// Builds an OData query on the Service Layer Items collection. The query combines a
        /// frozen-state filter, an optional change-date window and optional item groups, and keeps
        /// only inventory items. It then pages through the results with $skip, passes every item to
        /// BuildItemCatalog and writes the result.
        /// </summary>
        private void WriteImportItemCatalog(XmlNode xmlRequest, XmlTextWriter xmlWriter)
        {
            string sMethod = "WriteImportItemCatalog()";
            LogMethodStarted(_sCLASS_NAME, sMethod);
            
            try
            {
                string sResource = "https://" + _sSLServer + "/b1s/v1/Items";
                string sFilter = "?$filter=";
                string sItemDetailFilter = string.Empty;
                string sActiveInactive = string.Empty;


                // "ACTIVE" keeps non-frozen items and "INACTIVE" keeps frozen ones. An empty
                // setting matches both values of Frozen, so every item passes this clause.
                if (!string.IsNullOrEmpty(_sActiveInactive))
                {
                    if (_sActiveInactive == "ACTIVE")
                    {
                        sActiveInactive = "(Frozen eq 'N')";
                    }
                    else if (_sActiveInactive == "INACTIVE")
                    {
                        sActiveInactive = "(Frozen eq 'Y')";
                    }
                }
                else
                {
                    sActiveInactive = "(Frozen eq 'N' or Frozen eq 'Y')";
                }

                sFilter += sActiveInactive;

                string sIntervalFilter = string.Empty;
                if (_iInterval > 0)
                {
                    // sDateNow is today minus (interval-1) days and sDateFrom is today minus
                    // interval days. With interval 1, an item passes if it was updated today, or
                    // updated yesterday at or after the current time of day. That makes roughly a
                    // 24-hour window. With interval 3 on day D, it passes if updated on or after
                    // D-2, or on D-3 at or after the current time.
                    string sDateNow = DateTime.Now.AddDays((_iInterval - 1) * -1).ToString("yyyy-MM-dd");
                    string sDateFrom = DateTime.Now.AddDays(_iInterval * -1).ToString("yyyy-MM-dd");
                    // The "HH" format gives a 24-hour clock, so this time string needs no AM/PM
                    // part.
                    string sTimeFrom = DateTime.Now.ToString("HH:mm:ss");
                    // Items never updated fall back to the same test on CreateDate and CreateTime,
                    // which is why each pair of clauses checks "UpdateDate eq null".
                    sIntervalFilter = "((UpdateDate ge '" + sDateNow + "') or (UpdateDate le '" + sDateNow + "' and UpdateDate ge '" + sDateFrom + "' and UpdateTime ge '" + sTimeFrom + "') or (UpdateDate eq null and CreateDate ge '" + sDateNow + "') or (UpdateDate eq null and CreateDate le '" + sDateNow + "' and CreateDate ge '" + sDateFrom + "' and CreateTime ge '" + sTimeFrom + "'))";
                }

                if (!string.IsNullOrEmpty(sIntervalFilter))
                {
                    sFilter = sFilter + " and " + sIntervalFilter;
                }

                // Items are filtered by numeric ItemsGroupCode, but the setting holds group names.
                // The names are first looked up on the ItemGroups endpoint with an or-chain such
                // as "(GroupName eq 'A') or (GroupName eq 'B')". Only Number and GroupName are
                // selected.
                string sItemGroupChecker = string.Empty;
                if (!string.IsNullOrEmpty(_sItemGroups))
                {
                    List<string> itemGroupsArr =
                        _sItemGroups.Split(';').ToList().Where(g => !string.IsNullOrEmpty(g.Trim())).Select(g => g.Trim())
                            .ToList();
                    if (itemGroupsArr.Count > 0)
                    {
                        string sItemGroupResource = "https://" + _sSLServer + "/b1s/v1/ItemGroups";
                        var sItemGroupQueryFilter = string.Empty;

                        itemGroupsArr.ForEach(delegate (string g)
                        {
                            if (string.IsNullOrEmpty(sItemGroupQueryFilter))
                            {
                                sItemGroupQueryFilter += "?$filter=";
                            }
                            else
                            {
                                sItemGroupQueryFilter += " or ";
                            }
                            sItemGroupQueryFilter += "(GroupName eq '" + EscapeCharacter(g, false) + "')";
                        });

                        sItemGroupResource += sItemGroupQueryFilter + "&$select=Number,GroupName";
                        
                        var xItemGroups = GetXElementBySL(sItemGroupResource, "ItemGroups");

                        // Each returned group number becomes an "(ItemsGroupCode eq N)" clause
                        // joined by " or ". Groups with an empty Number are skipped. The whole
                        // chain is wrapped in parentheses so it binds as one term when and-ed into
                        // the main filter.
                        xItemGroups.Elements().ToList().ForEach(delegate (XElement g) {
                            if (!string.IsNullOrEmpty(g.Element("Number").Value.ToString()))
                            {
                                if (!string.IsNullOrEmpty(sItemGroupChecker))
                                {
                                    sItemGroupChecker += " or ";
                                }
                                sItemGroupChecker += "(ItemsGroupCode eq " + g.Element("Number").Value + ")";
                            }
                        });

                        sItemGroupChecker = "(" + sItemGroupChecker + ")";
                    }
                }

                if (!string.IsNullOrEmpty(sItemGroupChecker))
                {
                    sFilter = sFilter + " and " + sItemGroupChecker;
                }

                // sItemDetailFilter keeps the filter without its leading '?' and without the
                // $select part, so BuildItemCatalog can reuse the same conditions.
                sFilter += " and (InventoryItem eq 'Y')";
                sItemDetailFilter = sFilter.TrimStart('?');
                // Optional fields are added with a leading comma so the $select list stays well
                // formed. ItemPrices needs _bAdditionalItemAndPricingData, and the TRC UDF needs
                // _bAvailableForTrc.
                sFilter += "&$select=ItemCode,ItemName,ForeignName,ItemsGroupCode,CustomsGroupCode,BarCode,PurchaseItem,SalesItem,InventoryItem,SupplierCatalogNo,DesiredInventory,MinInventory,QuantityOnStock,QuantityOrderedFromVendors,QuantityOrderedByCustomers,SalesUnitLength,SalesLengthUnit,SalesUnitWidth,SalesWidthUnit,SalesUnitHeight,SalesHeightUnit,SalesUnitVolume,SalesVolumeUnit,SalesUnitWeight,SalesWeightUnit,PurchaseUnitLength,PurchaseLengthUnit,PurchaseUnitWidth,PurchaseWidthUnit,PurchaseUnitHeight,PurchaseHeightUnit,PurchaseUnitVolume,PurchaseVolumeUnit,PurchaseUnitWeight,PurchaseWeightUnit,SalesFactor1,SalesFactor2,SalesFactor3,SalesFactor4,PurchaseFactor1,PurchaseFactor2,PurchaseFactor3,PurchaseFactor4,PurchaseHeightUnit1,PurchaseUnitHeight1,PurchaseLengthUnit1,PurchaseUnitLength1,PurchaseWeightUnit1,PurchaseUnitWeight1,PurchaseWidthUnit1,PurchaseUnitWidth1,SalesHeightUnit1,SalesUnitHeight1,SalesLengthUnit1,SalesUnitLength1,SalesWeightUnit1,SalesUnitWeight1,SalesWidthUnit1,SalesUnitWidth1,AvgStdPrice,ShipType,MaxInventory,InventoryWeight,InventoryWeightUnit,InventoryWeight1,InventoryWeightUnit1,InventoryUOM,ProdStdCost,GSTTaxCategory,PricingUnit,UpdateDate,UpdateTime,CreateDate,CreateTime,ItemWarehouseInfoCollection,ItemBarCodeCollection,User_Text"; // Select Fields
                if (_bAdditionalItemAndPricingData)
                {
                    sFilter += ",ItemPrices";
                }
                if (_bAvailableForTrc)
                {
                    sFilter += ",U_TRC_ItemMasterUDF";
                }
                sResource += sFilter;

                string odataPageSize = _oConfigSettings.GetValue("OdataPageSize", string.Empty, false);

                int iPaginateCounter = 0;
                string sPageNum = string.Empty;

                if (!string.IsNullOrEmpty(odataPageSize))
                {
                    int iPageSize = 0;
                    int.TryParse(odataPageSize, out iPageSize);
                    if (iPageSize != 0)
                    {
                        _iCurrentDefaultPageSize = iPageSize;
                    }
                }

                // $skip is appended after $select with '&'. Each loop pass advances by the
                // configured page size, not by the number of rows returned. With a page size of 20
                // and 45 items, requests use skip 0, 20 and 40, and the last one returns 5, which
                // stops the loop. Rows from later pages are appended to the first page element.
                var rootItems = GetXElementBySL(sResource, "Items");

                var itms = rootItems;

                while (rootItems.Elements().Count() >= _iCurrentDefaultPageSize)
                {
                    iPaginateCounter = iPaginateCounter + _iCurrentDefaultPageSize;
                    sPageNum = string.Format("&$skip={0}", iPaginateCounter.ToString());
                    rootItems = GetXElementBySL(sResource + sPageNum, "Items");
                    itms.Add(rootItems.Elements());
                }

                // The shared page size is set back to 100000 before the catalog is built, matching
                // the inventory paging methods.
                _iCurrentDefaultPageSize = 100000;

                var items = BuildItemCatalog(itms, sItemDetailFilter);

                WriteImportItemCatalogXml(xmlWriter, items);
            }
            catch (Exception e)
            {
                // Any failure is rethrown to the caller. As a result, the LogMethodEnded call
                // below runs only when the catalog was written without error.
                throw(e);
            }
            LogMethodEnded(_sCLASS_NAME, sMethod);
        }

        #endregion
    }
}
