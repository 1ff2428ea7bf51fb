/*
 * Lists SAP Business One documents for a transaction-list response and writes them as nested
 * Transactions XML elements. WriteTransaction chooses the entity sets to query from the requested
 * document type and builds Service Layer OData URLs through BuildTransactionSearchString. It
 * fetches posted and draft documents, screens each one through FilterByAddress and writes it with
 * a typed key through WriteTransactionElement. Pick tickets and inventory-transfer pick lists come
 * from a named query run through one of three sources, chosen by _useSLForSAPSQL and _useSemantic,
 * and are screened in memory by Match* checks that return true to reject a row. WriteInventory
 * writes one summary row for inventory or catalog requests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;
using System.Net;
using System.Data;
using System.Data.SqlClient;

using Obdalia.Int.Platform.BSPPlugin;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Obdalia.Int.Platform.BSPSAPB1SL
{
    public partial class BSPSAPB1SL : BSPBasePlugin
    {
        /// <summary>
        /// Writes one Transactions wrapper holding a child element for every matching document,
        /// draft, pick ticket and transfer pick list. When no source returns anything, nothing is
        /// written and no success status is added.
        /// </summary>
        private void WriteTransaction(XmlNode xmlRequest, XmlTextWriter xmlWriter)
        {
            string strMethodName = "WriteTransaction()";

            LogMethodStarted(_sCLASS_NAME, strMethodName);

            // Each entry names one document type to query. Its HeaderTable is substituted into the
            // URL format, and its ObjectType narrows the draft query.
            List<ImportTxnInfo> importItems = new List<ImportTxnInfo>();
            // Collects the URLs for posted documents. Their results are merged unchanged.
            List<String> transactionLinks = new List<string>();
            // Collects the URLs for draft documents. Their rows are tagged with a "-Draft" suffix
            // after fetching.
            List<String> transactionLinks1 = new List<string>();
            string sCookies = string.Empty;
            // The {0} placeholder receives the entity set name. For example, "Invoices" yields
            // .../b1s/v1/Invoices?$select=...
            string queryURLFormat = "https://" + _sSLServer + "/b1s/v1/{0}?$select=DocEntry,DocNum,DocDate,DocTotal,CardCode,DocObjectCode,AddressExtension,TransportationCode";
            // The drafts format has no placeholder, so string.Format returns it unchanged whatever
            // header table is passed. The document kind is then set only by the DocObjectCode
            // condition.
            string queryURLFormat2 = "https://" + _sSLServer + "/b1s/v1/Drafts?$select=DocEntry,DocNum,DocDate,DocTotal,CardCode,DocObjectCode,AddressExtension,TransportationCode";
            if (_sDocumentType.ToUpper() == "WAREHOUSESTOCKTRANSFERSHIPMENTADVICE")
            {
                // This select has no DocTotal, so the writer below substitutes "0.0" for these
                // rows.
                queryURLFormat = "https://" + _sSLServer + "/b1s/v1/{0}?$select=DocEntry,DocNum,DocDate,CardCode,DocObjectCode,ToWarehouse";
            }

            ReadRequestParams(xmlRequest);

            JArray sqlPTResult = null;
            JArray sqlInventoryTransferResult = null;

            // The document type is matched in upper case. Pick-ticket types do not add an import
            // item; they fill their own result arrays here instead.
            switch (_sDocumentType.ToUpper())
            {
                case "INVOICE":
                    importItems.Add(new ImportTxnInfo("Invoices", "INV1", 13, "Invoice", false, "Invoices"));
                    break;

                case "INVOICE-ALTERNATE":
                    importItems.Add(new ImportTxnInfo("Invoices", "INV1", 13, "Invoice-Alternate", false, "Invoices"));
                    break;

                case "SALESORDER":
                    importItems.Add(new ImportTxnInfo("Orders", "RDR1", 17, "Warehouse Shipping Order", false, "Orders"));
                    break;

                case "PURCHASEORDERACKNOWLEDGEMENT":
                    importItems.Add(new ImportTxnInfo("Orders", "RDR1", 17, "Purchase Order Acknowledgement", false, "Orders"));
                    break;

                case "ADVANCESHIPNOTICE":
                    importItems.Add(new ImportTxnInfo("DeliveryNotes", "DLN1", 15, "Delivery", false, "DeliveryNotes"));
                    break;

                 case "ADVANCESHIPNOTICE-ALTERNATE":
                    importItems.Add(new ImportTxnInfo("DeliveryNotes", "DLN1", 15, "Delivery-Alternate", false, "DeliveryNotes"));
                    break;

                case "CREDITMEMO":
                    importItems.Add(new ImportTxnInfo("CreditNotes", "RIN1", 14, "Credit Memo", false, "CreditNotes"));
                    break;

                case "PICKTICKET":
                    sqlPTResult = QueryPickTickets(_sDocumentStatus, sqlPTResult);
                    break;

                case "WAREHOUSESTOCKTRANSFERSHIPMENTADVICE-PICKLIST":
                    sqlInventoryTransferResult = QueryInventoryTransferPickTickets(_sDocumentStatus, sqlInventoryTransferResult);
                    break;

                case "PURCHASEORDER":
                    importItems.Add(new ImportTxnInfo("PurchaseOrders", "POR1", 22, "Purchase Order", false, "PurchaseOrders"));
                    break;
                case "INVOICE(ITEMINVOICESONLY)":
                    importItems.Add(new ImportTxnInfo("Invoices", "INV1", 13, "Invoice Item", false, "Invoices"));
                    break;
                case "INVOICE(SERVICEINVOICESONLY)":
                    importItems.Add(new ImportTxnInfo("Invoices", "INV1", 13, "Invoice Service", false, "Invoices"));
                    break;
                case "WAREHOUSESTOCKTRANSFERSHIPMENTADVICE":
                    importItems.Add(new ImportTxnInfo("InventoryTransferRequests", "INV1", 1250000001, "Warehouse Stock Transfer Shipment Advice", false, "InventoryTransferRequests"));
                    break;
                // Any type not listed above, including "ALL", queries all six entity sets plus
                // both pick-ticket sources.
                default: // "ALL"
                    importItems.Add(new ImportTxnInfo("Invoices", "INV1", 13, "Invoice", false, "Invoices"));
                    importItems.Add(new ImportTxnInfo("Orders", "RDR1", 17, "Warehouse Shipping Order", false, "Orders"));
                    importItems.Add(new ImportTxnInfo("DeliveryNotes", "DLN1", 15, "Delivery", false, "DeliveryNotes"));
                    importItems.Add(new ImportTxnInfo("CreditNotes", "RIN1", 14, "Credit Memo", false, "CreditNotes"));
                    importItems.Add(new ImportTxnInfo("PurchaseOrders", "POR1", 22, "Purchase Order", false, "PurchaseOrders"));
                    importItems.Add(new ImportTxnInfo("InventoryTransferRequests", "INV1", 1250000001, "Warehouse Stock Transfer Shipment Advice", false, "InventoryTransferRequests"));

                    sqlPTResult = QueryPickTickets(_sDocumentStatus, sqlPTResult);
                    sqlInventoryTransferResult = QueryInventoryTransferPickTickets(_sDocumentStatus, sqlInventoryTransferResult);
                    break;
            }

            foreach (ImportTxnInfo processtype in importItems)
            {
                // The copy built with true supplies the Suffix that BuildTransactionSearchString
                // checks before adding the DocObjectCode condition for the draft query.
                ImportTxnInfo processtypecopy = new ImportTxnInfo(processtype, true);
                // Posted documents are queried for every status except DRAFT. Transfer requests
                // are left out here because they use their own select below.
                if (!_sDocumentStatus.Equals("DRAFT") && processtype.TransactionType != "Warehouse Stock Transfer Shipment Advice")
                {
                    string searchLink = BuildTransactionSearchString(queryURLFormat, processtype.HeaderTable, processtype.ObjectType, sCookies, _sDocumentStatus, processtype.TransactionType);
                    transactionLinks.Add(searchLink);
                }
                
                // Transfer requests never take the drafts branch. Their posted query is kept only
                // when the status is not DRAFT, so a DRAFT request yields no transfer rows.
                if (processtype.TransactionType == "Warehouse Stock Transfer Shipment Advice")
                {
                    string queryURLFormat1 = "https://" + _sSLServer + "/b1s/v1/{0}?$select=DocEntry,DocNum,DocDate,CardCode,DocObjectCode,ToWarehouse";
                    string searchLink = BuildTransactionSearchString(queryURLFormat1, processtype.HeaderTable, processtype.ObjectType, sCookies, _sDocumentStatus, processtype.TransactionType);
                    if (!_sDocumentStatus.Equals("DRAFT")) transactionLinks.Add(searchLink);
                }
                else
                {
                    // An empty status queries both posted and draft documents. DRAFT queries
                    // drafts only.
                    if (string.IsNullOrEmpty(_sDocumentStatus) || _sDocumentStatus.Equals("DRAFT"))
                    {
                        string searchLink1 = BuildTransactionSearchString(queryURLFormat2, processtypecopy.HeaderTable, processtypecopy.ObjectType, sCookies, _sDocumentStatus, processtypecopy.TransactionType, processtypecopy.Suffix);
                        transactionLinks1.Add(searchLink1);
                    }
                }
            }

            // Stays null until a query returns at least one row. The null check below relies on
            // this to decide whether anything gets written.
            JArray sqlResult = null;
            foreach (String searchLink in transactionLinks)
            {
                HttpWebRequest reqSearch = WebRequest.Create(new Uri(EscapeUrl(searchLink))) as HttpWebRequest;
                // A GET request with no body. The JSON reply keeps its rows in the "value" array.
                JObject joSearch = SendRequest(reqSearch, null, "GET");

                if (searchLink.Contains("") && joSearch["value"] != null)
                {
                    JArray jArray = (JArray)joSearch["value"];
                    if (jArray.First != null)
                    {
                        if (sqlResult == null)
                        {
                            // The first non-empty reply's array becomes the merged result itself.
                            // Later replies append their rows to it.
                            sqlResult = (JArray)joSearch["value"];
                        }
                        else
                        {
                            foreach (JToken key in jArray)
                            {
                                sqlResult.Add(key);
                            }
                        }
                    }
                }
            }

            foreach (String searchLink in transactionLinks1)
            {
                HttpWebRequest reqSearch = WebRequest.Create(new Uri(EscapeUrl(searchLink))) as HttpWebRequest;
                JObject joSearch = SendRequest(reqSearch, null, "GET");
                if (joSearch["value"] != null)
                {
                    JArray jArray = (JArray)joSearch["value"];
                    if (jArray.First != null)
                    {
                        if (sqlResult == null)
                        {
                            // This branch is needed when only draft queries returned rows.
                            sqlResult = new JArray();
                        }

                        foreach (JToken key in jArray)
                        {
                            // Keeps draft keys apart from posted documents that share a number.
                            // For example, DocEntry 42 becomes "42-Draft", and the invoice branch
                            // below turns it into "42-Draft-INV".
                            key["DocEntry"] = key["DocEntry"]?.ToString() + "-Draft";
                            key["DocNum"] = key["DocNum"]?.ToString() + "-Draft";
                            sqlResult.Add(key);
                        }
                    }
                }
            }
            if ((sqlResult != null) || (sqlPTResult != null) || (sqlInventoryTransferResult != null))
            {
                // The outer wrapper is opened only when at least one source has rows. Each
                // document is then written as a nested element of the same name.
                xmlWriter.WriteStartElement("Transactions");
                if (sqlResult != null)
                {
                    string url;
                    JArray tplist;
                    // Loads the transportation code/name list that FilterByAddressType uses to map
                    // a document's TransportationCode to a name. The source is the same three-way
                    // choice that the pick-ticket queries use.
                    if (_useSLForSAPSQL)
                    {
                        var trnspArr = ExecuteSQLQuery("TRCGetTrnspNameCodeList", "");
                        tplist = GetSQLQueryJArrayByJO(trnspArr, "value");
                    }
                    else if (!_useSemantic)
                    {
                        //XsQuery
                        url = _sXSURL + "GetTPListarm(NoInput='')/Results?$format=json";
                        tplist = GetJArrayByXS(url);
                    }
                    else
                    {
                        //SemQuery
                        url = String.Format(_sSemURL, _sSLServer, "GetTrnspNameCodeList", String.Format("NoInput=''"));
                        tplist = GetJArrayBySL(url);
                    }

                    foreach (JObject key in sqlResult)
                    {
                        // Rows rejected by the ship-type or ship-address filters are skipped
                        // entirely, including the extra "ALL"-mode elements.
                        if (FilterByAddress(key, tplist))
                        {
                            string SqlTranId = key["DocEntry"].ToString().Trim();
                            // DocObjectCode is accepted in either numeric form ("13") or named
                            // form ("oInvoices"). The branches below test for both.
                            string SqlDocObjectCode = key["DocObjectCode"].ToString().Trim();

                            string SqlTranType = "";

                            // In "ALL" mode an order produces two elements. For example, DocEntry
                            // 105 yields "105-POA" here and then "105-WSO" from the common write
                            // below.
                            if (SqlDocObjectCode.Equals("17") || SqlDocObjectCode.Equals("oOrders"))
                            {
                                if (_sDocumentType.ToUpper().Equals("ALL"))
                                {
                                    WriteTransactionElement(xmlWriter, "Purchase Order Acknowledgement", SqlTranId + "-POA",
                                        key["DocNum"].ToString().Trim(), key["DocDate"].ToString().Trim(),
                                        key["DocTotal"].ToString().Trim(), key["CardCode"].ToString().Trim());
                                }

                                if (_sDocumentType.ToUpper().Equals("PURCHASEORDERACKNOWLEDGEMENT"))
                                {
                                    SqlTranId = SqlTranId + "-POA";
                                    SqlTranType = "Purchase Order Acknowledgement";
                                }
                                else
                                {
                                    SqlTranId = SqlTranId + "-WSO";
                                    SqlTranType = "Warehouse Shipping Order";
                                }
                            }
                            else if (SqlDocObjectCode.Equals("Pick Tickets"))
                            {
                                SqlTranId = SqlTranId + "-PT-WSO";
                            }
                            else if (_sDocumentType.ToUpper().Equals("ADVANCESHIPNOTICE-ALTERNATE"))
                            {
                                SqlTranId = SqlTranId + "-ASN-ALT";
                                SqlTranType = "Delivery-Alternate";
                            }
                            else if (SqlDocObjectCode.Equals("15") || SqlDocObjectCode.Equals("oDeliveryNotes"))
                            {
                                // In "ALL" mode a delivery is written twice as well: "-ASN-ALT" and then
                                // "-ASN".
                                if (_sDocumentType.ToUpper().Equals("ALL"))
                                {
                                    WriteTransactionElement(xmlWriter, "Delivery-Alternate", SqlTranId + "-ASN-ALT", key["DocNum"].ToString().Trim(),
                                        key["DocDate"].ToString().Trim(), key["DocTotal"].ToString().Trim(),
                                        key["CardCode"].ToString().Trim());
                                }

                                SqlTranId = SqlTranId + "-ASN";
                                SqlTranType = "Delivery";
                            }
                            else if (SqlDocObjectCode.Equals("14") || SqlDocObjectCode.Equals("oCreditNotes"))
                            {
                                SqlTranId = SqlTranId + "-CM";
                                SqlTranType = "Credit Memo";
                            }
                            else if (SqlDocObjectCode.Equals("13") || SqlDocObjectCode.Equals("oInvoices"))
                            {
                                // In "ALL" mode an invoice is also written twice: first as
                                // "-INV-ALT", then as "-INV".
                                if (_sDocumentType.ToUpper().Equals("ALL"))
                                {
                                    WriteTransactionElement(xmlWriter, "Invoice-Alternate", SqlTranId + "-INV-ALT", key["DocNum"].ToString().Trim(),
                                        key["DocDate"].ToString().Trim(), key["DocTotal"].ToString().Trim(),
                                        key["CardCode"].ToString().Trim());
                                }

                                if (_sDocumentType.ToUpper().Equals("INVOICE-ALTERNATE"))
                                {
                                    SqlTranId = SqlTranId + "-INV-ALT";
                                    SqlTranType = "Invoice-Alternate";
                                }
                                else
                                {
                                    SqlTranId = SqlTranId + "-INV";
                                    SqlTranType = "Invoice";
                                }
                            }
                            else if (SqlDocObjectCode.Equals("22") || SqlDocObjectCode.Equals("oPurchaseOrders"))
                            {
                                SqlTranId = SqlTranId + "-PO";
                                SqlTranType = "Purchase Order";
                            }
                            else if (SqlDocObjectCode.Equals("1250000001"))
                            {
                                SqlTranId = SqlTranId + "-TR";
                                SqlTranType = "Warehouse Stock Transfer Shipment Advice";
                            }

                            // For transfer requests, the destination warehouse fills CustomerName
                            // in place of the partner code.
                            string _cardCode = SqlTranType == "Warehouse Stock Transfer Shipment Advice" ? key["ToWarehouse"].ToString().Trim() : key["CardCode"].ToString().Trim();
                            // A missing or empty DocTotal is written as "0.0". Transfer request
                            // rows always take this path because their select has no DocTotal.
                            WriteTransactionElement(xmlWriter, SqlTranType, SqlTranId, key["DocNum"].ToString().Trim(), key["DocDate"].ToString().Trim(),
                                        string.IsNullOrEmpty(key["DocTotal"]?.ToString()) ? "0.0" : key["DocTotal"].ToString().Trim(), _cardCode);
                        }
                    }
                }

                if (sqlPTResult != null)
                {
                    foreach (JObject SqlResult in sqlPTResult)
                    {
                        if (_useSLForSAPSQL)
                        {
                            // Each pick ticket is keyed AbsEntry + "-PT-WSO", with AbsEntry also
                            // serving as TransactionID. The amount is always "0", and the
                            // U_TRC_3PL value fills CustomerName.
                            WriteTransactionElement(xmlWriter, "Pick Tickets", SqlResult["AbsEntry"].ToString() + "-PT-WSO",
                                            SqlResult["AbsEntry"].ToString(),
                                            Convert.ToDateTime(SqlResult["PickDate"].ToString().Length == 8 ? SqlResult["PickDate"].ToString().Substring(0, 4) + "-" + SqlResult["PickDate"].ToString().Substring(4, 2) + "-" + SqlResult["PickDate"].ToString().Substring(6, 2) : SqlResult["PickDate"].ToString()).ToString("yyyy-MM-dd"),
                                            "0", SqlResult["U_TRC_3PL"].ToString().Trim());
                        }
                        else
                        {
                            WriteTransactionElement(xmlWriter, "Pick Tickets", SqlResult["AbsEntry"].ToString() + "-PT-WSO",
                                            SqlResult["AbsEntry"].ToString(),
                                            Convert.ToDateTime(SqlResult["PickDate"].ToString()).ToString("yyyy-MM-dd"),
                                            "0", SqlResult["U_TRC_3PL"].ToString().Trim());
                        }
                    }
                }

                if (sqlInventoryTransferResult != null)
                {
                    foreach (JObject key in sqlInventoryTransferResult)
                    {
                        if (_useSLForSAPSQL)
                        {
                            // Transfer pick lists are keyed AbsEntry + "-TR-PT", and their
                            // warehouse code fills CustomerName. Date handling is the same as for
                            // pick tickets.
                            WriteTransactionElement(xmlWriter, "Warehouse Stock Transfer Shipment Advice - Pick List", key["AbsEntry"].ToString() + "-TR-PT",
                                                key["AbsEntry"].ToString(),
                                                Convert.ToDateTime(key["PickDate"].ToString().Length == 8 ? key["PickDate"].ToString().Substring(0, 4) + "-" + key["PickDate"].ToString().Substring(4, 2) + "-" + key["PickDate"].ToString().Substring(6, 2) : key["PickDate"].ToString()).ToString("yyyy-MM-dd"), "0", key["WhsCode"].ToString().Trim());
                        }
                        else
                        {
                            WriteTransactionElement(xmlWriter, "Warehouse Stock Transfer Shipment Advice - Pick List", key["AbsEntry"].ToString() + "-TR-PT",
                                                key["AbsEntry"].ToString(),
                                                Convert.ToDateTime(key["PickDate"].ToString()).ToString("yyyy-MM-dd"), "0", key["WhsCode"].ToString().Trim());
                        }
                    }
                }

                // A success status is recorded only on this path, after all rows are written.
                _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Successful, "Transaction Successful", TransactionMode.List, ""));
                xmlWriter.WriteEndElement();
            }

            LogMethodEnded(_sCLASS_NAME, strMethodName);
        }

        /// <summary>
        /// Writes a fixed placeholder row for inventory-report or catalog requests instead of
        /// querying documents. The caller sees one entry with key "0" and customer "ALL".
        /// </summary>
        private void WriteInventory(XmlNode Request, XmlTextWriter xmlWriter)
        {
            VerifyFilters();

            // The outer wrapper and the single row element share the name Transactions, matching
            // the shape that WriteTransactionElement produces.
            xmlWriter.WriteStartElement("Transactions");

            xmlWriter.WriteStartElement("Transactions");

            // TransactionType is written only for these two exact values. Any other inventory type
            // produces a row without that element.
            if (_sInventoryType == "Inventory Report")
            {
                xmlWriter.WriteElementString("TransactionType", "Inventory Report");
            }
            else if (_sInventoryType == "Catalog")
            {
                xmlWriter.WriteElementString("TransactionType", "Catalog");
            }
            xmlWriter.WriteElementString("TransactionKey", "0");
            xmlWriter.WriteElementString("TransactionID", "");
            // The row is dated with the local current date.
            xmlWriter.WriteElementString("TransactionDate", DateTime.Now.ToString("yyyy-MM-dd"));
            xmlWriter.WriteElementString("TransactionAmount", "0");
            xmlWriter.WriteElementString("CustomerName", "ALL");
            xmlWriter.WriteEndElement();

            xmlWriter.WriteEndElement();

            _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Successful, "Transaction Successful", TransactionMode.List, ""));
        }

        /// <summary>
        /// Returns true when the document's transportation method matches the requested ship type,
        /// or when no ship type is set.
        /// </summary>
        private bool FilterByAddressType(JObject tran, JArray tplist)
        {
            string strMethodName = "FilterByAddress()";

            LogMethodStarted(_sCLASS_NAME, strMethodName);

            bool flag = false;


            if (string.IsNullOrEmpty(_sShipType))
            {
                flag = true;
            }
            else
            {
                string transportCode = tran["TransportationCode"].ToString();
                // Finds the first entry in tplist whose TrnspCode equals the document's code. No
                // entry means no match.
                var transportInfo = tplist.Where(tp => tp["TrnspCode"].ToString().Equals(transportCode))
                    .Select(tp => tp["TrnspName"].ToString()).FirstOrDefault();

                // Only the looked-up name is upper-cased, so _sShipType matches only when it is
                // already in upper case. For example, the name "Ground" matches "GROUND" but not
                // "Ground".
                if (transportInfo != null && transportInfo.ToUpper().Equals(_sShipType))
                    flag = true;
                else
                    flag = false;
            }

            LogMethodEnded(_sCLASS_NAME, strMethodName);

            return flag;
        }

        /// <summary>
        /// Keeps a document when it passes both a ship-type check and a ship-to address check.
        /// Returns false as soon as either one fails.
        /// </summary>
        private bool FilterByAddress(JObject tran, JArray tplist)
        {
            string strMethodName = "FilterByAddress()";

            LogMethodStarted(_sCLASS_NAME, strMethodName);

            JToken ShipToAddress = tran["AddressExtension"];

            bool flag = false;

            if (!string.IsNullOrEmpty(_sShipType))
            {
                // Transfer requests skip the ship-type check, whether they are detected by their
                // object code or by the requested document type.
                if (tran["DocObjectCode"].ToString() != SAPConst.OBJECT_TYPE_INVENTORY_TRANSFER_REQUEST.ToString() && _sDocumentType.ToUpper() != "WAREHOUSESTOCKTRANSFERSHIPMENTADVICE")
                {
                    if (!FilterByAddressType(tran, tplist))
                    {
                        // flag is still false here, so the row is rejected.
                        return flag;
                    }
                }
            }

            // The address check is bypassed when no address value is set, and for transfer
            // requests.
            if (string.IsNullOrEmpty(_sShipAddrValue) || _sDocumentType.ToUpper() == "WAREHOUSESTOCKTRANSFERSHIPMENTADVICE" || tran["DocObjectCode"].ToString() == SAPConst.OBJECT_TYPE_INVENTORY_TRANSFER_REQUEST.ToString())
            {
                flag = true;
            }
            else if (ShipToAddress != null)
            {
                // The first of these five ship-to fields that matches accepts the document.
                string[] shipAddrFields = { "ShipToStreet", "ShipToAddress2", "ShipToAddress3", "ShipToStreetNo", "ShipToBlock" };
                for (int i = 0; i < shipAddrFields.Length; i++)
                {
                    string shipAddrField = shipAddrFields[i];
                    // Only the field value is upper-cased, not _sShipAddrValue. For example,
                    // CONTAINS with "MAIN" accepts ShipToStreet "12 Main St" because "12 MAIN ST"
                    // contains "MAIN". NONE or an unknown criterion matches no field, so the
                    // document is rejected.
                    switch (_sShipAddrCriteria)
                    {
                        case "NONE":
                            continue;
                        case "CONTAINS":
                            if (ShipToAddress[shipAddrField] != null && ShipToAddress[shipAddrField].ToString().ToUpper().Contains(_sShipAddrValue))
                                flag = true;
                            break;
                        case "STARTSWITH":
                            if (ShipToAddress[shipAddrField] != null && ShipToAddress[shipAddrField].ToString().ToUpper().StartsWith(_sShipAddrValue))
                                flag = true;
                            break;
                        case "ENDSWITH":
                            if (ShipToAddress[shipAddrField] != null && ShipToAddress[shipAddrField].ToString().ToUpper().EndsWith(_sShipAddrValue))
                                flag = true;
                            break;
                    }
                    if (flag)
                        break;
                }
            }
            
            LogMethodEnded(_sCLASS_NAME, strMethodName);

            return flag;
        }

        /// <summary>
        /// Writes one document as a Transactions element whose six children always appear in this
        /// order. The values are written exactly as given.
        /// </summary>
        private void WriteTransactionElement(XmlTextWriter xmlWriter, string docType, string docEntry, string docNum, string docDate, string docTotal, string cardCode)
        {
            xmlWriter.WriteStartElement("Transactions");
            xmlWriter.WriteElementString("TransactionType", docType);
            xmlWriter.WriteElementString("TransactionKey", docEntry);
            xmlWriter.WriteElementString("TransactionID", docNum);
            xmlWriter.WriteElementString("TransactionDate", docDate);
            xmlWriter.WriteElementString("TransactionAmount", docTotal);
            xmlWriter.WriteElementString("CustomerName", cardCode);

            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Loads all pick tickets from the chosen source and appends those that pass every filter
        /// to resArr. Returns resArr unchanged, possibly null, when none pass.
        /// </summary>
        private JArray QueryPickTickets(string sDocStatus, JArray resArr)
        {
            string strMethodName = " QueryPickTickets()";

            LogMethodStarted(_sCLASS_NAME, strMethodName);

            string url;
            JArray arr;

            if (_useSLForSAPSQL)
            {
                var toArr = ExecuteSQLQuery("TRCGetPickTicketList", "");
                arr = GetSQLQueryJArrayByJO(toArr, "value");
            }
            else if (!_useSemantic)
            {
                //XsQuery
                url = _sXSURL + "GetPickTicketListParm(tempParm='')/Results?$format=json";
                arr = GetJArrayByXS(url);
            }
            else
            {
                //SemQuery
                url = String.Format(_sSemURL, _sSLServer, "GetPickTicketList", String.Format("tempParm=''"));
                arr = GetJArrayBySL(url);
            }

            // Each Match* helper returns true for a mismatch, so its result is negated. The &&
            // stops at the first failed check, and later checks are skipped.
            foreach (JObject resObj in arr)
            {
                bool pass = true;

                pass = pass && !MatchStringForPT(resObj, _MatchCriteria, "U_TRC_3PL", _sMatchSearchString, _sMatchRangeFromName, _sMatchRangeToName);
                pass = pass && !MatchPickStatus(resObj, "Status", sDocStatus);
                pass = pass && !MatchDateForPT(resObj, "PickDate", _sDocumentStartDate, _sDocumentEndDate);
                pass = pass && !MatchStringForPT(resObj, _sDocumentCriteria, "AbsEntry", _sDocSearchString, _sDocRangeFromName, _sDocRangeToName);
                pass = pass && !MatchStringForPT(resObj, _sUDF1Criteria, "U_TRC_UDF1", _sUDF1SearchString, _sUDF1RangeFromName, _sUDF1RangeToName);
                pass = pass && !MatchStringForPT(resObj, _sUDF2Criteria, "U_TRC_UDF2", _sUDF2SearchString, _sUDF2RangeFromName, _sUDF2RangeToName);
                pass = pass && !MatchStringForPT(resObj, _sUDF3Criteria, "U_TRC_UDF3", _sUDF3SearchString, _sUDF3RangeFromName, _sUDF3RangeToName);
                pass = pass && !MatchStringForPT(resObj, _sUDF8Criteria, "U_TRC_UDF8", _sUDF8SearchString, _sUDF8RangeFromName, _sUDF8RangeToName);

                if (!pass)
                    continue;

                // The 3PL list filter applies only when the document type is exactly "PickTicket",
                // case-sensitive, unlike the upper-cased switch in WriteTransaction.
                if (_sDocumentType == "PickTicket" && !string.IsNullOrEmpty(_s3PLValues))
                {
                    // Splits on semicolons and drops blank entries. For example, "A; B;;" gives
                    // ["A", "B"], and a ticket is kept only if its U_TRC_3PL equals one of them
                    // exactly.
                    var _3PLList = _s3PLValues.Split(';').Where(i => !string.IsNullOrEmpty(i.Trim())).Select(i => i.Trim()).ToList();
                    if (_3PLList != null && _3PLList.Count() > 0)
                    {
                        if (!_3PLList.Contains(resObj["U_TRC_3PL"]?.ToString()))
                            continue;
                    }
                }

                // The array is created lazily, so a caller that passed null gets null back when
                // nothing passes.
                if (resArr == null)
                {
                    resArr = new JArray();
                }

                resArr.Add(resObj);
            }

            LogMethodEnded(_sCLASS_NAME, strMethodName);

            return resArr;
        }

        /// <summary>
        /// Loads inventory-transfer pick lists from the chosen source and keeps those that match
        /// the status, pick date, document key and ship-date filters. Results are appended to
        /// resArr the same way as in QueryPickTickets.
        /// </summary>
        private JArray QueryInventoryTransferPickTickets(string sDocStatus, JArray resArr)
        {
            string strMethodName = "QueryInventoryTransferPickTickets()";

            LogMethodStarted(_sCLASS_NAME, strMethodName);

            string url;
            JArray arr;

            if (_useSLForSAPSQL)
            {
                var toArr = ExecuteSQLQuery("TRCGetPickListForInventory", "");
                arr = GetSQLQueryJArrayByJO(toArr, "value");
            }
            else if (!_useSemantic)
            {
                //XsQuery
                url = _sXSURL + "GETPICKLISTFORINVENTORYParm(tempParm='')/Results?$format=json";
                arr = GetJArrayByXS(url);
            }
            else
            {
                //SemQuery
                url = String.Format(_sSemURL, _sSLServer, "GETPICKLISTFORINVENTORY", String.Format("tempParm=''"));
                arr = GetJArrayBySL(url);
            }

            foreach (JObject resObj in arr)
            {
                bool pass = true;

                pass = pass && !MatchPickStatus(resObj, "Status", sDocStatus);
                pass = pass && !MatchDateForPT(resObj, "PickDate", _sDocumentStartDate, _sDocumentEndDate);
                pass = pass && !MatchStringForPT(resObj, _sDocumentCriteria, "AbsEntry", _sDocSearchString, _sDocRangeFromName, _sDocRangeToName);
                // The ship-date check is applied only to transfer pick lists. It parses DocDueDate
                // for every row, even when no ship-date selection is set.
                pass = pass && !MatchShipDateForPT(resObj, "DocDueDate", _sShipDateStartDate, _sShipDateEndDate);

                if (pass)
                {
                    if (resArr == null)
                    {
                        resArr = new JArray();
                    }

                    resArr.Add(resObj);
                }
            }

            LogMethodEnded(_sCLASS_NAME, strMethodName);

            return resArr;
        }

        /// <summary>
        /// Builds the search URL of one document type: the entity set named by sHeaderTable (the
        /// draft format names Drafts itself and is narrowed by the object type), the document
        /// status, the document date range and the partner match criteria of the request.
        /// </summary>
        private string BuildTransactionSearchString(string sQueryURLFormat, string sHeaderTable, int iObjectType, string sCookies, string sDocumentStatus, string sTransactionType, string sSuffix = "")
        {
            // Conditions are joined with " and ". For example, OPEN with a start date gives
            // "DocumentStatus eq 'bost_Open' and DocDate ge 'yyyy-MM-dd'". Any other status, DRAFT
            // included, adds no status condition.
            var lstConditions = new List<string>();
            if (!string.IsNullOrEmpty(sSuffix)) lstConditions.Add(string.Format("DocObjectCode eq '{0}'", iObjectType));
            if (sDocumentStatus == "OPEN") lstConditions.Add("DocumentStatus eq 'bost_Open'");
            if (sDocumentStatus == "CLOSED") lstConditions.Add("DocumentStatus eq 'bost_Close'");
            // The dates go through DateTime.Parse, so an unparseable request date throws
            // FormatException. The result is reformatted as yyyy-MM-dd for the OData literal.
            if (!string.IsNullOrEmpty(_sDocumentStartDate)) lstConditions.Add(string.Format("DocDate ge '{0:yyyy-MM-dd}'", DateTime.Parse(_sDocumentStartDate)));
            if (!string.IsNullOrEmpty(_sDocumentEndDate)) lstConditions.Add(string.Format("DocDate le '{0:yyyy-MM-dd}'", DateTime.Parse(_sDocumentEndDate)));
            string sFilter = string.Join(" and ", lstConditions);
            // Appends the CardCode match condition for the partner criteria. The "and" connector
            // is passed only when earlier conditions exist, so the filter never starts with a
            // dangling "and".
            BuildSqlBasedOnMatchCriterial(ref sFilter, _MatchCriteria, "CardCode", AddQuote(_sMatchSearchString), AddQuote(_sMatchRangeFromName), AddQuote(_sMatchRangeToName), lstConditions.Count > 0 ? "and" : string.Empty);
            string sUrl = string.Format(sQueryURLFormat, sHeaderTable);
            // With no conditions the URL has no $filter. Otherwise the filter is appended after
            // the existing $select with "&".
            return string.IsNullOrEmpty(sFilter) ? sUrl : sUrl + "&$filter=" + sFilter;
        }

        /// <summary>
        /// Returns true when the field fails the criterion. The comparison is case-insensitive
        /// because both sides are upper-cased, and an empty or unknown criterion returns false,
        /// which keeps the row.
        /// </summary>
        private bool MatchStringForPT(JObject pt, string matchCri, string key, string searchstring, string fromString, string toString)
        {
            bool flag = false;

            switch (matchCri)
            {
                case "STARTSWITH":
                    if (!pt[key].ToString().ToUpper().StartsWith(searchstring.ToUpper()))
                    {
                        flag = true;
                        break;
                    }
                    break;

                case "CONTAINS":
                    if (!pt[key].ToString().ToUpper().Contains(searchstring.ToUpper()))
                    {
                        flag = true;
                        break;
                    }
                    break;

                case "ENDSWITH":
                    if (!pt[key].ToString().ToUpper().EndsWith(searchstring.ToUpper()))
                    {
                        flag = true;
                        break;
                    }
                    break;

                case "RANGE":
                    // Both range bounds are inclusive, using culture-aware string comparison. For
                    // example, from "A" to "M" keeps "k" (compared as "K") and rejects "N".
                    if (pt[key].ToString().ToUpper().CompareTo(fromString.ToUpper()) < 0
                             || pt[key].ToString().ToUpper().CompareTo(toString.ToUpper()) > 0)
                        flag = true;
                    break;
            }
            return flag;
        }

        /// <summary>
        /// Returns true when the ticket's status code differs from the one the requested status
        /// selects.
        /// </summary>
        private bool MatchPickStatus(JObject pt, string key, string sDocStatus)
        {
            bool flag = false;

            switch (sDocStatus)
            {
                case "PICKTICKET-RELEASED":
                    if (!pt[key].ToString().Equals("R"))
                    {
                        flag = true;
                    }
                    break;

                case "PICKTICKET-PICKED":
                    if (!pt[key].ToString().Equals("Y"))
                    {
                        flag = true;
                    }
                    break;

                case "PICKTICKET-CLOSED":
                    if (!pt[key].ToString().Equals("C"))
                    {
                        flag = true;
                    }
                    break;

                case "PICKTICKET-PARTIALLYPICKED":
                    if (!pt[key].ToString().Equals("P"))
                    {
                        flag = true;
                    }
                    break;

                case "PICKTICKET-PARTIALLYDELIVERY":
                    if (!pt[key].ToString().Equals("D"))
                    {
                        flag = true;
                    }
                    break;

                // Any other non-empty status rejects every ticket whose Status is non-empty. An
                // empty requested status keeps all tickets.
                default:
                    if (!string.IsNullOrEmpty(sDocStatus) && !string.IsNullOrEmpty(pt[key].ToString()))
                    {
                        flag = true;
                    }
                    break;
            }
            return flag;
        }

        /// <summary>
        /// Returns true when the due date falls outside the window set by _sShipDateSelection. An
        /// unknown or empty selection rejects nothing.
        /// </summary>
        private bool MatchShipDateForPT(JObject pt, string key, string startDate, string endDate)
        {
            bool flag = false;
            DateTime dtDate;

            if (_useSLForSAPSQL)
            {
                // The eight-digit yyyyMMdd form from the SQL source is rewritten as yyyy-MM-dd
                // before parsing, as in WriteTransaction.
                dtDate = Convert.ToDateTime(pt[key].ToString().Length == 8 ? pt[key].ToString().Substring(0, 4) + "-" + pt[key].ToString().Substring(4, 2) + "-" + pt[key].ToString().Substring(6, 2) : pt[key].ToString());
            }
            else
            {
                dtDate = Convert.ToDateTime(pt[key].ToString());
            }
            DateTime today = DateTime.Today;
            DateTime tomorrow = DateTime.Today.AddDays(1);
            // DayOfWeek counts Sunday as 0, so the week runs Sunday to Saturday. On a Wednesday
            // (3), the week begins three days back and ends three days ahead.
            DateTime this_week_begin = DateTime.Today.AddDays(0 - Convert.ToInt32(DateTime.Today.DayOfWeek));
            DateTime this_week_end = DateTime.Today.AddDays(6 - Convert.ToInt32(DateTime.Today.DayOfWeek));

            switch (_sShipDateSelection)
            {
                case "TODAY":
                    // This is an exact DateTime comparison against midnight today, so a due date
                    // carrying a time of day does not count as today.
                    if (dtDate != today)
                        flag = true;
                    break;
                case "TOMORROW":
                    if (dtDate != tomorrow)
                        flag = true;
                    break;
                case "TODAYANDTOMORROW":
                    if (dtDate < Convert.ToDateTime(today) || dtDate > Convert.ToDateTime(tomorrow))
                        flag = true;
                    break;
                case "THISWEEK":
                    if (dtDate < Convert.ToDateTime(this_week_begin) || dtDate > Convert.ToDateTime(this_week_end))
                        flag = true;
                    break;
                case "RANGE":
                    // RANGE needs at least one bound, and either bound alone is enough. With both
                    // empty it throws, aborting the whole listing.
                    if (string.IsNullOrEmpty(startDate) && string.IsNullOrEmpty(endDate))
                    {
                        throw new Exception("Please populate the \"Delivery Due/Date\".");
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(startDate) && dtDate < Convert.ToDateTime(startDate))
                            flag = true;

                        if (!string.IsNullOrEmpty(endDate) && dtDate > Convert.ToDateTime(endDate))
                            flag = true;
                    }
                    break;
            }
            return flag;
        }
    }
}
