/*
 * Prepares consolidated transactions, builds the host response XML, sorts transaction keys into
 * per-type ID lists, and creates or updates SAP Business One customers.
 * ConsolidateDocHeaderPerCustomer links follower headers to a leader through ConsolidatedDocEntry,
 * and ConsolidateAsn reads those links to fold follower shipments into the leader's shipment.
 * WriteFrameworkResponseXml writes ResponseData through a caller-supplied delegate, then
 * ResponseStatus and SkipUpdateConfiguration. The status step empties both the status list and
 * _WarningMessageList, which customer creation appends to. ParseTransactionKeyValues rebuilds the
 * ID list fields on every call. CreateOrUpdateCustomer runs the partner lookup first and passes
 * its rows to the address and contact steps, which also read the shared _sCustName.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Obdalia.Int.Platform.BSPPlugin;

namespace Obdalia.Int.Platform.BSPSAPB1SL
{
    public partial class BSPSAPB1SL : BSPBasePlugin
    {
        #region Multiple Consolidation

        /// <summary>
        /// Splits customer numbers into groups that are consolidated together. Each distinct
        /// non-empty FatherCard yields one array holding every distinct CustomerNo whose header
        /// names that father, plus the father itself when it appears as a CustomerNo. Customers
        /// left over after all father groups each get a one-element array. Example: headers C1 (no
        /// father), C2 (father P), P, C3 (father P) give [[C2, P, C3], [C1]]. Groups follow each
        /// father's first appearance, and members keep header order.
        /// </summary>
        private List<string[]> GroupCustomerwithFatherCode(List<TxnHeader> lstConsoHeaders)
        {
            string sMETHOD_NAME = "GroupCustomerwithFatherCode()";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);
            List<string[]> TempCustomerList = new List<string[]>();

            IEnumerable<string> FatherCardList = lstConsoHeaders.Where(h => !string.IsNullOrEmpty(h.FatherCard))
                           .Select(h => h.FatherCard)
                           .Distinct();

            // Starts as every distinct customer number; names claimed by a father group are
            // removed below, so what remains are customers outside any group.
            List<string> OtherCodeList = lstConsoHeaders.Select(h => h.CustomerNo).Distinct().ToList();
            foreach (string father in FatherCardList)
            {
                var TempCustomerData = new List<string>();
                // Matches on either side of the relationship so the father's own headers join its
                // children's group.
                List<string> FatherCardItem = lstConsoHeaders.Where(h => h.CustomerNo.Equals(father) || ((h.FatherCard != null && h.FatherCard.Equals(father))))
                                                              .Select(h => h.CustomerNo)
                                                              .Distinct().ToList();
                foreach (string custItem in FatherCardItem)
                {
                    TempCustomerData.Add(custItem);
                    OtherCodeList.Remove(custItem);
                }
                TempCustomerList.Add(TempCustomerData.ToArray());
            }

            foreach(string item in OtherCodeList)
            {
                TempCustomerList.Add(new string[] { item });
            }

            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
            return TempCustomerList;
        }

        /// <summary>
        /// Walks the headers in list order and links each header to the group leader it continues,
        /// by copying the leader's InitialEntry into ConsolidatedDocEntry. Only adjacent headers
        /// chain: the keys compared are those of the last header that fell into the else branch, so
        /// equal keys separated by a different one start a new group. Leaders themselves get no
        /// ConsolidatedDocEntry here.
        /// </summary>
        private void ConsolidateDocHeaderPerCustomer(List<TxnHeader> lstDocHeader)
        {
            string sMETHOD_NAME = "ConsolidateDocHeaderPerCustomer()";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);
            if (lstDocHeader.Any())
            {
                // Tracked keys of the current leader. They start empty, so a first header whose
                // compared fields are empty strings matches and gets an empty
                // ConsolidatedDocEntry.
                string PONum = string.Empty;
                string ConsoStoreNum = string.Empty;
                string BOLNum = string.Empty;
                string prevDocEntry = string.Empty;

                foreach (TxnHeader header in lstDocHeader)
                {
                    // Each header's own ConsolidatedBy chooses which keys must equal the leader's.
                    // Example with Purchase Order Number: A (PO 1, entry 10), B (PO 1, entry 11),
                    // C (PO 2, entry 12). A becomes leader, B gets 10, and C becomes a new leader
                    // with 12.
                    if ((header.ConsolidatedBy == "Purchase Order Number" && header.PONum == PONum) || (header.ConsolidatedBy == "PO Number and Consol Store Number" && header.PONum == PONum && header.ConsoStoreNum == ConsoStoreNum))
                    {
                        header.ConsolidatedDocEntry = prevDocEntry;
                        // Copies the leader's store number to the follower; under the PO-and-store
                        // rule the two already match, so this only changes headers consolidated by
                        // PO number alone.
                        header.ConsoStoreNum = ConsoStoreNum;
                    }
                    else if ((header.ConsolidatedBy == "Consol Store Number" && header.ConsoStoreNum == ConsoStoreNum) || (header.ConsolidatedBy == "Bill of Lading number" && header.BOLNum == BOLNum))
                    {
                        header.ConsolidatedDocEntry = prevDocEntry;
                    }
                    else if (header.ConsolidatedBy == "Bill of Lading No. and Consol Store NO." && header.ConsoStoreNum == ConsoStoreNum && header.ConsoStoreNum == ConsoStoreNum && header.BOLNum == BOLNum)
                    {
                        header.ConsolidatedDocEntry = prevDocEntry;
                    }
                    else
                    {
                        // No rule matched: this header becomes the leader whose keys and
                        // InitialEntry later headers are compared against.
                        PONum = header.PONum;
                        ConsoStoreNum = header.ConsoStoreNum;
                        BOLNum = header.BOLNum;
                        prevDocEntry = header.InitialEntry;
                    }

                }
            }
            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
        }

        /// <summary>
        /// Merges the ASN orders of follower headers into their leader's shipment and removes the
        /// followers' shipments from lstShipments, so the caller's list shrinks in place. A header
        /// counts as leader when its ConsolidatedDocEntry equals its own InitialEntry.
        /// </summary>
        private void ConsolidateAsn(List<TxnHeader> lstConsolidatedHeaders, List<Shipment> lstShipments)
        {
            string sMETHOD_NAME = "ConsolidateAsn()";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);

            if (!lstConsolidatedHeaders.Any())
            {
                LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
                return;
            }

            foreach (string sDocEntry in lstConsolidatedHeaders.Where(h => h.ConsolidatedDocEntry == h.InitialEntry).Select(h => h.ConsolidatedDocEntry).ToList())
            {
                // SingleOrDefault throws when two shipments share the leader's entry; a leader
                // needs its shipment whenever a follower has shipments to move into it.
                Shipment sConsolidatedShipment = lstShipments.Where(m => m.hDocEntry == sDocEntry)
                                                             .SingleOrDefault();

                foreach (string sConsolOrder in lstConsolidatedHeaders.Where(h => h.ConsolidatedDocEntry == sDocEntry && h.InitialEntry != sDocEntry).Select(h => h.InitialEntry).ToList())
                {
                    // ToList snapshots the matches so each shipment can be removed from
                    // lstShipments inside the loop without breaking the enumeration.
                    foreach (Shipment sShipment in lstShipments.Where(m => m.hDocEntry == sConsolOrder).ToList())
                    {
                        sConsolidatedShipment.lstAsnOrder.AddRange(sShipment.lstAsnOrder);
                        lstShipments.Remove(sShipment);
                    }
                }
            }

            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
        }
        #endregion

        #region RemoteSSLTLSCertificateValidate

        /// <summary>
        /// Certificate callback shaped like RemoteCertificateValidationCallback: accepts the server
        /// certificate only when the platform reports no SSL policy errors, so a name mismatch,
        /// chain error or missing certificate fails the handshake.
        /// </summary>
        private static bool RemoteSSLTLSCertificateValidate(Object sender, X509Certificate cert, X509Chain chain, System.Net.Security.SslPolicyErrors ssl)
        {
            return ssl == System.Net.Security.SslPolicyErrors.None;
        }
        #endregion RemoteSSLTLSCertificateValidate

        #region WriteFrameworkResponseXml
        /// <summary>
        /// Builds the complete response: ResponseData (filled by the optional operation), then
        /// ResponseStatus, then SkipUpdateConfiguration, under a TcBspFrameworkResponse root. The
        /// output is written into memory, reloaded as an XmlDocument, and its root element
        /// returned. Because status writing clears lstResponseStatus and _WarningMessageList, the
        /// caller's list is empty after this returns.
        /// </summary>
        private XmlNode WriteFrameworkResponseXml(
            XmlNode xmlRequest,
            string sXmlAttr,
            List<ResponseStatus> lstResponseStatus,
            Action<XmlNode, XmlTextWriter> operation = null)
        {
            string sMETHOD_NAME = "WriteFrameworkResponseXml()";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);
            // The password-masked copy is used only for the trace log; the operation below still
            // receives the unmodified request.
            XmlNode xmlTransactions = EncryptPwdInXml(xmlRequest);
            LogTrace(xmlTransactions.OuterXml);
            XmlDocument newDoc = new XmlDocument();
            MemoryStream ms = new MemoryStream();
            XmlTextWriter xmlWriter = new XmlTextWriter(ms, System.Text.Encoding.UTF8);

            try
            {
                xmlWriter.WriteStartElement("TcBspFrameworkResponse");

                #region SAP B1 SQL Response Data
                WriteResponseDataXml(xmlRequest, xmlWriter, sXmlAttr, operation);
                #endregion

                #region SAP B1 SQL Response Status
                WriteResponseStatusXml(xmlRequest, xmlWriter, lstResponseStatus);
                #endregion SAP B1 SQL Response Status

                #region SkipUpdateConfigurationNode

                WriteSkipUpdateConfigurationNode(xmlWriter);
                #endregion

                xmlWriter.WriteEndElement();
                // Flush pushes buffered output into the stream, and rewinding to position 0 lets
                // Load read from the start; without either step Load finds no root element and
                // throws.
                xmlWriter.Flush();
                ms.Position = 0;
                newDoc.Load(ms);
                LogTrace(newDoc.DocumentElement.OuterXml);
                LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
                return newDoc.DocumentElement;
            }
            catch (Exception ex)
            {
                LogException(ex);
                throw ex;
            }
        }
        #endregion WriteFrameworkResponseXml

        /// <summary>
        /// Tells the host to leave the transaction configuration alone: the plug-in writes back
        /// the settings it changed itself, through UpdateTransactionConfiguration.
        /// </summary>
        private void WriteSkipUpdateConfigurationNode(XmlTextWriter xmlWriter)
        {
            xmlWriter.WriteElementString("SkipUpdateConfiguration", "true");
        }

        /// <summary>
        /// Parses an XML fragment under a root element named sRootName.
        /// </summary>
        private XmlNode StringToXmlNode(string sXml, string sRootName)
        {
            XmlDocument xDoc = new XmlDocument();
            // sXml is inserted unescaped, so it must be a well-formed fragment; wrapping lets
            // several sibling elements parse as one document. Example: two Value elements with
            // root Values become <Values><Value .../><Value .../></Values>. LoadXml throws
            // XmlException on malformed input.
            xDoc.LoadXml(string.Format("<{0}>{1}</{0}>", sRootName, sXml));
            return xDoc.DocumentElement;
        }

        #region WriteResponseStatusXml, WriteResponseDataXml and WriteInvoicesElement Methods

        /// <summary>
        /// Writes one Status child per entry inside a ResponseStatus element, then empties the
        /// passed list and the shared warning list so the same messages are not carried into the
        /// next response.
        /// </summary>
        private void WriteResponseStatusXml(XmlNode xmlRequest, XmlTextWriter xmlWriter,
            List<ResponseStatus> ResponseStatusList)
        {
            string sMETHOD_NAME = "WriteResponseStatusXml()";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);
            xmlWriter.WriteStartElement("ResponseStatus");
            foreach (var status in ResponseStatusList)
            {
                ResponseStatus responseStatus = status;
                LogTrace(responseStatus.Index);
                LogTrace(responseStatus.Message);
                xmlWriter.WriteStartElement("Status");
                // List mode reports StatusCode 1 without transaction details. Import and Export
                // modes report 0 with type, key and ID. Any other mode writes an empty Status
                // element.
                switch (responseStatus.TransactionStatusMode)
                {
                    case TransactionMode.List:
                        xmlWriter.WriteAttributeString("StatusCode", "1");
                        xmlWriter.WriteAttributeString("StatusSeverity", responseStatus.Severity.ToString());
                        xmlWriter.WriteAttributeString("StatusMessage", responseStatus.Message);
                        break;
                    case TransactionMode.Import:
                    case TransactionMode.Export:
                        xmlWriter.WriteAttributeString("StatusCode", "0");
                        xmlWriter.WriteAttributeString("StatusSeverity", responseStatus.Severity.ToString());
                        xmlWriter.WriteAttributeString("StatusMessage", responseStatus.Message);
                        xmlWriter.WriteAttributeString("TransactionType", responseStatus.TransactionType);
                        xmlWriter.WriteAttributeString("TransactionKey", responseStatus.TransactionKey);
                        xmlWriter.WriteAttributeString("TransactionID", responseStatus.TransactionID);
                        // Index is optional and written only when non-empty, so consumers must
                        // tolerate its absence.
                        if (!String.IsNullOrEmpty(responseStatus.Index))
                        {
                            xmlWriter.WriteAttributeString("Index", responseStatus.Index);
                        }
                        break;
                }
                xmlWriter.WriteEndElement();
            }
            xmlWriter.WriteEndElement();
            ResponseStatusList.Clear();
            _WarningMessageList.Clear();
            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
        }

        /// <summary>
        /// Wraps whatever the operation writes in a ResponseData element tagged with Mode. The
        /// operation must close every element it opens, otherwise the following WriteEndElement
        /// closes the wrong element. With no operation the element is written empty.
        /// </summary>
        private void WriteResponseDataXml(XmlNode xmlRequest, XmlTextWriter xmlWriter, string sAttribute,
            Action<XmlNode, XmlTextWriter> operation = null)
        {
            string sMETHOD_NAME = "WriteResponseDataXml()";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);
            xmlWriter.WriteStartElement("ResponseData");
            xmlWriter.WriteAttributeString("Mode", sAttribute);
            if (operation != null)
            {
                operation(xmlRequest, xmlWriter);
            }
            xmlWriter.WriteEndElement();
            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
        }

        #endregion WriteResponseStatusXml, WriteResponseDataXml and WriteInvoicesElement Methods

        #region ParseTransactionKeyValues
        /// <summary>
        /// Replaces every per-type ID list with a fresh empty one, then sorts each Value element of
        /// the key string into at most one list, chosen by its first attribute's value and by
        /// whether its text contains -Draft. Values with an unrecognised type are ignored, and
        /// stored IDs pass through RemoveSuffix. Example: a Value whose first attribute is Invoice
        /// and whose text is 123-Draft goes, after RemoveSuffix, into _InvoiceDraftTxnIds.
        /// </summary>
        private void ParseTransactionKeyValues(string sTransactionKeys)
        {
            string sMETHOD_NAME = "ParseTransactionKeyValues()";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);
            _InvoiceTxnIds = new List<string>();
            _InvoiceDraftTxnIds = new List<string>();
            _InvoiceAltTxnIds = new List<string>();
            _InvoiceAltDraftTxnIds = new List<string>();
            _CreditMemoTxnIds = new List<string>();
            _CreditMemoDraftTxnIds = new List<string>();
            _DeliveryTxnIds = new List<string>();
            _DeliveryDraftTxnIds = new List<string>();
            _DeliveryAltTxnIds = new List<string>();
            _DeliveryAltDraftTxnIds = new List<string>();
            _PurchaseOrderAcknowledgementIds = new List<string>();
            _PurchaseOrderAcknowledgementDraftIds = new List<string>();
            _WarehouseShippingOrderIds = new List<string>();
            _WarehouseShippingOrderDraftIds = new List<string>();
            _PickTicketIds = new List<string>();
            _PurchaseOrderIds = new List<string>();
            _PurchaseOrderDraftIds = new List<string>();
            _InventoryTransferRequestIds = new List<string>();
            _InventoryTransferRequestDraftIds = new List<string>();
            _InventoryPickTicketIds = new List<string>();

            try
            {
                // //Value matches Value elements at any depth under the wrapping Values root.
                XmlNodeList xmlNl = StringToXmlNode(sTransactionKeys, "Values").SelectNodes(string.Format("//{0}", "Value"));
                foreach (XmlNode xmlNode in xmlNl)
                {
                    // The type is read by position, so every Value needs at least one attribute
                    // and the type must be its first.
                    switch (xmlNode.Attributes[0].Value)
                    {
                        case "Credit Memo":
                            if (xmlNode.InnerText.Contains("-Draft"))
                                _CreditMemoDraftTxnIds.Add(RemoveSuffix(xmlNode.InnerXml));
                            else _CreditMemoTxnIds.Add(RemoveSuffix(xmlNode.InnerXml));
                            break;

                        case "Invoice":
                            if (xmlNode.InnerText.Contains("-Draft"))
                                _InvoiceDraftTxnIds.Add(RemoveSuffix(xmlNode.InnerXml));
                            else _InvoiceTxnIds.Add(RemoveSuffix(xmlNode.InnerXml));
                            break;

                        case "Invoice-Alternate":
                            if (xmlNode.InnerText.Contains("-Draft"))
                                _InvoiceAltDraftTxnIds.Add(RemoveSuffix(xmlNode.InnerXml));
                            else _InvoiceAltTxnIds.Add(RemoveSuffix(xmlNode.InnerXml));
                            break;

                        case "Delivery":
                            if (xmlNode.InnerText.Contains("-Draft"))
                                _DeliveryDraftTxnIds.Add(RemoveSuffix(xmlNode.InnerXml));
                            else _DeliveryTxnIds.Add(RemoveSuffix(xmlNode.InnerXml));
                            break;

                        case "Delivery-Alternate":
                            if (xmlNode.InnerText.Contains("-Draft"))
                                _DeliveryAltDraftTxnIds.Add(RemoveSuffix(xmlNode.InnerXml));
                            else
                                _DeliveryAltTxnIds.Add(RemoveSuffix(xmlNode.InnerXml));
                            break;

                        // Sales orders and purchase order acknowledgements share the same two
                        // lists.
                        case "Sales Order":
                        case "Purchase Order Acknowledgement":
                            if (xmlNode.InnerText.Contains("-Draft"))
                            {
                                _PurchaseOrderAcknowledgementDraftIds.Add(RemoveSuffix(xmlNode.InnerXml));
                            }
                            else
                            {
                                _PurchaseOrderAcknowledgementIds.Add(RemoveSuffix(xmlNode.InnerXml));
                            }
                            break;

                        case "Warehouse Shipping Order":
                            // Warehouse shipping order values whose text lacks -WSO are dropped
                            // entirely.
                            if (!xmlNode.InnerText.Contains("-WSO")) break;
                            if (xmlNode.InnerText.Contains("-Draft"))
                                _WarehouseShippingOrderDraftIds.Add(RemoveSuffix(xmlNode.InnerXml));
                            else _WarehouseShippingOrderIds.Add(RemoveSuffix(xmlNode.InnerXml));
                            break;

                        case "Pick Tickets":
                            // Pick tickets have no draft split; a value is skipped when its raw
                            // text is already in the list.
                            if (_PickTicketIds.Contains(xmlNode.InnerXml)) break;
                            _PickTicketIds.Add(RemoveSuffix(xmlNode.InnerXml));
                            break;

                        case "Purchase Order":
                            if (xmlNode.InnerText.Contains("-Draft"))
                                _PurchaseOrderDraftIds.Add(RemoveSuffix(xmlNode.InnerXml));
                            else _PurchaseOrderIds.Add(RemoveSuffix(xmlNode.InnerXml));
                            break;

                        case "Warehouse Stock Transfer Shipment Advice":
                            if (xmlNode.InnerText.Contains("-Draft"))
                                _InventoryTransferRequestDraftIds.Add(RemoveSuffix(xmlNode.InnerXml));
                            else
                                _InventoryTransferRequestIds.Add(RemoveSuffix(xmlNode.InnerXml));
                            break;

                        // Pick-list values likewise have no draft split and skip raw text already
                        // listed.
                        case "Warehouse Stock Transfer Shipment Advice - Pick List":
                            if (!_InventoryPickTicketIds.Contains(xmlNode.InnerXml))
                                _InventoryPickTicketIds.Add(RemoveSuffix(xmlNode.InnerXml));
                            break;

                    }
                }
            }
            catch (Exception ex)
            {
                LogException(ex);
                throw ex;
            }
            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
        }

        #endregion ParseTransactionKeyValues

        #region Business Logic

        /// <summary>
        /// Creates the customer in SAP Business One when the lookup finds no match, otherwise
        /// updates the first match, and returns its CardCode. The JSON body holds the Customer's
        /// scalar children plus BPAddresses and ContactEmployees, and matching lookup rows
        /// contribute their keys (BPCode, RowNum, InternalCode). time counts duplicate-code
        /// retries.
        /// </summary>
        private string CreateOrUpdateCustomer(XmlNode CustomerNode, string sCustomerCriteria, int time)
        {

            #region Method_1

            string sMETHOD_NAME = "CreateOrUpdateCustomer()";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);
            string sSAPCustomerCode = string.Empty;
            XElement oCustomerQueryElement = null;
            JObject oCustomerDocument = new JObject();

            XmlNode SAPCustomerNode = CustomerNode.SelectSingleNode("CardName");

            // A missing CardName fails before the try block, so this exception is thrown without
            // LogException.
            if (SAPCustomerNode == null)
            {
                throw new Exception(string.Format("Framework Setting or Field '{0}' is blank or lost in BSP.", "CardName"));
            }
            try
            {
                // Only the Customer Name criterion refreshes _sCustName; other criteria keep its
                // earlier value, which GetNextCustomerId and the contact Name still use.
                if (sCustomerCriteria.Equals("Customer Name"))
                {
                    _sCustName = SAPCustomerNode.InnerText;
                    oCustomerQueryElement = CheckCustomerExistCalc(_sCustName);
                }
                else
                {
                    oCustomerQueryElement = CheckCustomerExistByCriteriaCalc(CustomerNode, sCustomerCriteria);
                }

                // The leading // searches the whole owner document, not just CustomerNode, so the
                // first Customer element in document order supplies the fields; the address and
                // contact lookups search the same way.
                foreach (XmlNode xmlCustomer in CustomerNode.SelectSingleNode(string.Format("//{0}", "Customer")).ChildNodes)
                {
                    if (!xmlCustomer.Name.Equals("ShipToAddress") && !xmlCustomer.Name.Equals("BillToAddress") && !xmlCustomer.Name.Equals("Contact"))
                    {
                        SetJObjectValue(oCustomerDocument, xmlCustomer.Name, xmlCustomer.InnerText);
                    }
                }

                JArray oCustomerArray = new JArray();

                ProcessCustomerAddressCalc(CustomerNode, "ShipToAddress", oCustomerArray, oCustomerQueryElement);
                ProcessCustomerAddressCalc(CustomerNode, "BillToAddress", oCustomerArray, oCustomerQueryElement);

                // BPAddresses is added only when at least one address block exists, so a document
                // without addresses sends no address array.
                if (oCustomerArray.Count > 0)
                {
                    oCustomerDocument.Add("BPAddresses", oCustomerArray);
                }

                ProcessCustomerContactCalc(CustomerNode, oCustomerDocument, oCustomerQueryElement);

                // An empty lookup result means no existing partner: a new CardCode is generated
                // and the customer is created, with a warning queued for the response.
                if (oCustomerQueryElement.Elements().Count() == 0)
                {
                    try
                    {
                        sSAPCustomerCode = GetNextCustomerId(_sCustName);
                        SetJObjectValue(oCustomerDocument, "CardCode", sSAPCustomerCode);
                        CreateSAPCustomer(oCustomerDocument);
                        LogTrace("Customer Create Success");
                        _WarningMessageList.Add(string.Format("Customer Creation Warning: '{0}' has been created in SAP Business One.", sSAPCustomerCode));
                    }
                    catch (Exception ex)
                    {
                        // A duplicate-code rejection reruns the whole method, including the lookup
                        // and ID generation. Starting from time 0 the calls go 0, 1, 2, so at most
                        // three attempts are made before the error is rethrown.
                        if (ex.Message.EndsWith("already assigned to a business partner; enter a unique business partner code"))
                        {
                            LogTrace("Add Customer failed for duplicate CardCode");
                            if (time < 2)
                            {
                                time++;
                                LogTrace(string.Format("Add Customer {0} time", time.ToString()));
                                sSAPCustomerCode = CreateOrUpdateCustomer(CustomerNode, sCustomerCriteria, time);
                            }
                            else
                            {
                                LogTrace("Add Customer failed.");
                                throw ex;
                            }
                        }
                        else
                        {
                            throw ex;
                        }
                    }
                }
                else
                {
                    // With one or more matches, the first row's trimmed CardCode identifies the
                    // partner to update.
                    sSAPCustomerCode = oCustomerQueryElement.Elements().FirstOrDefault().Element("CardCode").Value.ToString().Trim();
                    UpdateCustomer(oCustomerDocument, sSAPCustomerCode);
                    LogTrace("Customer Update Success");
                }
            }
            catch (Exception ex)
            {
                LogException(ex);
                throw ex;
            }
            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
            return sSAPCustomerCode;

            #endregion
        }

        /// <summary>
        /// Builds one address object from the named block and appends it to addressArray; any name
        /// other than ShipToAddress is treated as a bill-to address. A lookup row whose AdresType
        /// (S or B) and Address equal this block's AddressName supplies BPCode and RowNum. Example:
        /// ShipToAddress named Main matching a row with AdresType S, Address Main, CardCode ' C001
        /// ', LineNum '0' sets BPCode C001 and RowNum 0.
        /// </summary>
        private void ProcessCustomerAddressCalc(XmlNode CustomerNode, string addressInfo, JArray addressArray, XElement xPartner)
        {
            #region Method_1
            string sMETHOD_NAME = "ProcessCustomerAddressCalc()";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);
            string addressType = addressInfo == "ShipToAddress" ? "bo_ShipTo" : "bo_BillTo";
            XmlNode xmlAddress = CustomerNode.SelectSingleNode(string.Format("//{0}", addressInfo));
            if (xmlAddress != null)
            {
                JObject oAddresses = new JObject();
                foreach (XmlNode objChild in xmlAddress.ChildNodes)
                {
                    SetJObjectValue(oAddresses, objChild.Name, objChild.InnerText);
                }

                SetJObjectValue(oAddresses, "AddressType", addressType);
                // Rows must carry AdresType, Address, CardCode and LineNum elements, and the block
                // must have an AddressName child, or the element lookups throw.
                if (xPartner.Elements().Count() > 0)
                {
                    IEnumerable<XElement> xCPtner = xPartner.Elements().Where(
                     p => (p.Element("AdresType").Value.ToString()) == (addressInfo == "ShipToAddress" ? "S" : "B")
                     && (p.Element("Address").Value.ToString()) == xmlAddress.SelectSingleNode("AddressName").InnerText);
                    if (xCPtner.Count() > 0)
                    {
                        SetJObjectValue(oAddresses, "BPCode", xCPtner.ElementAt(0).Element("CardCode").Value.ToString().Trim());
                        // LineNum text must parse as an integer; Convert.ToInt32 throws
                        // FormatException otherwise.
                        SetJObjectValue(oAddresses, "RowNum", Convert.ToInt32(xCPtner.ElementAt(0).Element("LineNum").Value.ToString().Trim()));
                    }
                }
                addressArray.Add(oAddresses);
            }

            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
            #endregion Method_1
        }

        /// <summary>
        /// Adds a ContactEmployees array holding a single contact built from the Contact block,
        /// with Name set from _sCustName after the children are copied. A lookup row whose Name
        /// equals _sCustName supplies InternalCode; without a match none is set.
        /// </summary>
        private void ProcessCustomerContactCalc(XmlNode CustomerNode, JObject oDocument, XElement xPartner)
        {
            #region Method_1
            string sMETHOD_NAME = "ProcessCustomerContactCalc()";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);

            XmlNode xmlContact = CustomerNode.SelectSingleNode(string.Format("//{0}", "Contact"));
            if (xmlContact != null)
            {
                JArray oContactArray = new JArray();
                JObject oContactDocument = new JObject();
                foreach (XmlNode objChild in xmlContact.ChildNodes)
                {
                    SetJObjectValue(oContactDocument, objChild.Name, objChild.InnerText);
                }

                SetJObjectValue(oContactDocument, "Name", _sCustName);

                if (xPartner.Elements().Count() > 0)
                {
                    IEnumerable<XElement> xCPtner = xPartner.Elements().Where(p =>
                    (p.Element("Name").Value.ToString()) == _sCustName);
                    if (xCPtner.Count() > 0)
                    {
                        SetJObjectValue(oContactDocument, "InternalCode", xCPtner.ElementAt(0).Element("CntctCode").Value.ToString().Trim());
                    }
                }

                oContactArray.Add(oContactDocument);
                oDocument.Add("ContactEmployees", oContactArray);
            }
            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
            #endregion Method_1
        }

        /// <summary>
        /// Looks up partner rows by customer name through one of three back ends, chosen by
        /// _useSLForSAPSQL and then _useSemantic: a stored SQL query run through ExecuteSQLQuery,
        /// an OData service at _sXSURL, or a semantic-layer URL built from _sSemURL. Each path
        /// returns the rows under a Partner element, which callers treat as no match when it has no
        /// children.
        /// </summary>
        private XElement CheckCustomerExistCalc(string sCustName)
        {
            string sMETHOD_NAME = "CheckCustomerExistCalc()";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);
            XElement xCustPartner;
            // Doubling single quotes keeps the name inside its quoted literal, so Jo's Shop
            // becomes Jo''s Shop. A null name stays null and formats as empty text.
            string sSafeCustName = sCustName?.Replace("'", "''");
            if (_useSLForSAPSQL)
            {
                JObject oParamList = new JObject();
                oParamList.Add(new JProperty("ParamList", $"sCustName='{sSafeCustName}'"));
                JObject oJson = ExecuteSQLQuery("TRCGetCustomerByName", oParamList.ToString());
                xCustPartner = GetSQLQueryXElementByJO(oJson, "Partner");
            }
            else if (!_useSemantic)
            {
                string sQuery = _sXSURL + "GetCustomerByNameParm(sCustName='{0}')/Results?$format=json";
                JObject oJO = DoODataQuery(string.Format(sQuery, sSafeCustName));
                xCustPartner = GetQueryXElementByJO(oJO, "Partner");
            }
            else
            {
                string sQuery = string.Format(_sSemURL, _sSLServer, "GetCustomerByName", string.Format("sCustName='{0}'", sSafeCustName));
                xCustPartner = GetXElementBySL(sQuery, "Partner");
            }
            return xCustPartner;
        }

        #endregion Business Logic
    }
}
