/*
 * Posts a warehouse shipping advice or advance ship notice, received as XML, to the Service Layer
 * (b1s/v1) as a delivery note or a purchase delivery note, or as a draft of one. CreateShipment
 * drives the flow. It loads partner settings through the GetPartnerLevelConfigSettings delegate,
 * resolves the base order, and lets helpers rewrite the XML order while filling one JSON body that
 * is then POSTed. For a dissolution it creates a draft, patches packages and lots into it,
 * converts it to a document under QueryLock, reads the new document back and deletes the draft.
 * ProcessExpensesLine945 carries the open line expenses of base order lines onto the posted lines.
 * Results go to _ResponseStatusList and _WarningMessageList, which must be set before any call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Obdalia.Int.Platform.BSPPlugin;
using Obdalia.Int.Pub.Log;
using System.Configuration;
using System.Collections.Concurrent;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data;

namespace Obdalia.Int.Platform.BSPSAPB1SL
{
    public partial class SAPSub
    {
        /// <summary>
        /// Class name passed with each method name to LogMethodStarted and LogMethodEnded.
        /// </summary>
        private const string _sCLASS_NAME = "BSPSAPB1SL.SAPSub";
        /// <summary>
        /// Used only when _useSLForSAPSQL is false, to choose how CreateShipment reads back the
        /// last created document. When true, the query goes through a semantic view URL built from
        /// _sSemURL; when false, through the _sXSURL service.
        /// </summary>
        public bool _useSemantic = false;
        /// <summary>
        /// This configure flag control the SAP query method.When it is marked with true, the SAP query will be implemented with Semantic Layer Query. 
        /// Otherwise, it will be mplemented with SAP Business Prospective ODATA Query.
        /// </summary>
        public bool _useSLForSAPSQL = false;

        /// <summary>
        /// this is mainly used for copy default UDF from baseDocument to the document to be posted
        /// </summary>
        private JObject _jBaseDoc = null;
        /// <summary>
        /// Cached base order lines that ProcessExpensesLine945 reuses for sales documents instead
        /// of querying the order again; CreateShipment resets it to null on entry so one request
        /// never sees another's lines.
        /// </summary>
        private JArray _jSOLines = null;

        #region Definition of public Properties

        /// <summary>
        /// Represents the response status issued by CART API in Export
        /// </summary>
        public List<ResponseStatus> _ResponseStatusList { get; set; }

        /// <summary>
        /// Represents the configuration settings used in Export 
        /// </summary>
        public ConfigSettings _oConfigSettings { get; set; }

        /// <summary>
        /// Represents the warning message to the web services caller 
        /// </summary>
        public List<string> _WarningMessageList { get; set; }

        /// <summary>
        /// Invoked by CreateShipment with a partner or warehouse code and the transaction type
        /// before any setting is read; it must be assigned, or the call throws a
        /// NullReferenceException.
        /// </summary>
        public GetPartnerLevelConfigSettingsDel GetPartnerLevelConfigSettings { get; set; }

        public UpdateTransactionConfigurationDel UpdateTransactionConfiguration { get; set; }

        public RequestNextDocumentNumberDel RequestNextDocumentNumber { get; set; }

        public LogMgr _LogMgr { get; set; }

        public string ThreadName { get; set; }

        public string LogStr { get; set; }

        public bool _IntegrationCloudLogging { get; set; }

        public event LogTraceHandler LogTraceThread;
        public event LogExceptionHandler LogExceptionThread;
        public event LogMethodStartedHandler LogMethodStartedThread;
        public event LogMethodEndedHandler LogMethodEndedThread;

        public string Index { get; set; }

        #endregion

        #region Definition of public fields
        public string _sSLServer { get; set; }
        /// <summary>
        /// Prefix to which CreateShipment appends a view name and "$format=json" when it reads back
        /// the last created document without the semantic layer.
        /// </summary>
        public string _sXSURL { get; set; }
        /// <summary>
        /// Format string filled by CreateShipment with {0} = server, {1} = view name and {2} =
        /// parameter text.
        /// </summary>
        public string _sSemURL { get; set; }
        /// <summary>
        /// Lock object held while a draft is converted to a document and the last document is read
        /// back, so that callers sharing it cannot post between those two steps.
        /// </summary>
        public object QueryLock { get; set; }
        public object UpdateLoc { get; set; }
        public object ResponseWriteLoc { get; set; }
        public string _sCurrentSessionGUID;
        public string _sDatabaseServer;
        public string _sDatabaseUser;
        public string _sDatabasePassword;
        public string _sCompanyCode;
        public string _sUsername;
        public string _sPassword;
        public string _sDBInsatnceNo;
        public bool _doubleEscapeQuoteForSem;
        private string _sCurrentRouteID;
        private string _sCalcSeparator;
        private bool _bOverrideSeparator;
        private string _sCustName;
        private string _sCustSeries;
        private string _sOldCardCode;
        private string _sPsw;
        private bool _bCustNodeExist;
        private bool _bSeriesAssigned;
        private bool _bDropShip;
        private XElement _ItemInfoDataTable;
        private Dictionary<string, JArray> _dicITRLotsUpdate;
        private List<string> _addressFieldArr;
        private List<string> _packFieldArr;
        private List<string> _packDetailFieldArr;
        private List<string> BAFieldList;
        private List<string> BAHFieldList;
        #endregion

        #region Private method
        /// <summary>
        /// Writes one bin allocation field into oBinAlloc, parsed according to the field name, and
        /// replaces any value already present. BinAbsEntry and BaseLineNumber must parse as
        /// integers, Quantity as a double, or an exception is thrown. A bad
        /// SerialAndBatchNumbersBaseLine falls back to "-1". Any field name not listed is ignored.
        /// </summary>
        private void SetBinAllocationValue(string sFieldName, string sFieldValue, JObject oBinAlloc)
        {
            const string LOG_METHOD_NAME = "SetBinAllocationValue()"; LogMethodStarted(_sCLASS_NAME, LOG_METHOD_NAME);
            switch (sFieldName)
            {
                case "BinAbsEntry":
                case "BaseLineNumber":
                    // Values are stored in normalised form, so an input of "007" is written as
                    // "7".
                    if (Int32.TryParse(sFieldValue, out int num))
                    {
                        // JObject.Add throws when the key already exists, so a field that is
                        // present is overwritten through the indexer.
                        if (oBinAlloc[sFieldName] == null)
                        {
                            oBinAlloc.Add(sFieldName, num.ToString());
                        }
                        else
                        {
                            oBinAlloc[sFieldName] = num.ToString();
                        }
                    }
                    else
                    {
                        // The throw skips LogMethodEnded, so the started entry for this call has
                        // no matching end.
                        throw new Exception($"Vaule '{sFieldValue}' for field '{sFieldName}' is not a valid integer value.");
                    }
                    break;
                case "Quantity":
                    // Double.TryParse and ToString both use the current culture; for example,
                    // "5.50" is written back as "5.5".
                    if (Double.TryParse(sFieldValue, out double db))
                    {
                        if (oBinAlloc[sFieldName] == null)
                        {
                            oBinAlloc.Add(sFieldName, db.ToString());
                        }
                        else
                        {
                            oBinAlloc[sFieldName] = db.ToString();
                        }
                    }
                    else
                    {
                        throw new Exception($"Vaule '{sFieldValue}' for field '{sFieldName}' is not a valid double value.");
                    }
                    break;
                case "SerialAndBatchNumbersBaseLine":
                    if (Int32.TryParse(sFieldValue, out int lnNum))
                    {
                        if (oBinAlloc[sFieldName] == null)
                        {
                            oBinAlloc.Add(sFieldName, lnNum.ToString());
                        }
                        else
                        {
                            oBinAlloc[sFieldName] = lnNum.ToString();
                        }
                    }
                    else
                    {
                        // A missing or non-numeric serial/batch base line is stored as "-1"
                        // instead of failing the request.
                        if (oBinAlloc[sFieldName] == null)
                        {
                            oBinAlloc.Add(sFieldName, "-1");
                        }
                        else
                        {
                            oBinAlloc[sFieldName] = "-1";
                        }
                    }
                    break;
                case "AllowNegtiveQuantity":
                    List<string> vYes = new List<string> { "tYES", "Y", "1" };
                    // Only "tYES", "Y" or "1" match, and the comparison is case-sensitive; for
                    // example, "y" or "true" counts as no.
                    string boolVal = vYes.Contains(sFieldValue) ? "tYES" : "tNO";
                    // A value outside the yes list leaves the field untouched, so an existing
                    // value stays and a missing one stays missing.
                    if (vYes.Contains(sFieldValue))
                    {
                        if (oBinAlloc[sFieldName] == null)
                        {
                            oBinAlloc.Add(sFieldName, boolVal.ToString());
                        }
                        else
                        {
                            oBinAlloc[sFieldName] = boolVal.ToString();
                        }
                    }
                    break;
            }
            LogMethodEnded(_sCLASS_NAME, LOG_METHOD_NAME);
        }

        #region Service Proxy
        /// <summary>
        /// Create sales shipment to SAP database via SAP B1 SL service proxy
        /// </summary>
        /// <param name="xmlRequest">Shipment request</param>
        /// <param name="sTransactionType">Transaction type</param>
        /// <returns>Entry of the created document</returns>
        private int CreateShipment(XmlNode xmlRequest, string sTransactionType)
        {
            const string LOG_METHOD_NAME = "CreateShipment()";
            LogMethodStarted(_sCLASS_NAME, LOG_METHOD_NAME);
            // Holds the draft's DocEntry while the draft exists; the catch block deletes the draft
            // whenever this is not -1.
            int iDraftDocEntry = -1;
            // Set by Process945LinePackage. When true, the document is first saved as a draft and
            // then completed in a second pass.
            bool isDis = false;
            // The line expenses of a draft are read before ProcessLot reads this order's lines.
            _jSOLines = null;

            try
            {
                // The prefix test ignores case, so "Advance Ship Notice SOPI" selects the purchase
                // document type. The case-sensitive suffix tests further down read the last word
                // of the same string.
                bool isASN = sTransactionType.ToUpper().StartsWith("ADVANCE SHIP NOTICE");
                string documentType = isASN ? "PurchaseDeliveryNotes" : "DeliveryNotes";
                int iDocEntry = -1; string sDocNum = string.Empty;
                // Both nodes are searched at any depth under the request. xShipment must exist,
                // because its children are read without a null check.
                XmlNode xShipment = xmlRequest.SelectSingleNode("descendant::Shipment");
                XmlNode xOrder = xmlRequest.SelectSingleNode("descendant::Order");

                #region bin allocation color sales shipment

                // A non-empty pick ticket number turns on bin allocation lookup later on and sets
                // IsFromPickNo.
                string sPickID = xShipment.SelectSingleNode("PickIdNo") == null ? String.Empty : xShipment.SelectSingleNode("PickIdNo").InnerText;

                #endregion

                #region using user define asn type

                string sASNType = xShipment.SelectSingleNode("U_TRC_ASNT") == null ? string.Empty :
                                            xShipment.SelectSingleNode("U_TRC_ASNT").InnerText;
                // CheckAsnType may rewrite sASNType through ref. A valid type is copied onto the
                // order as U_TRC_ASNT, and an invalid one removes any U_TRC_ASNT the order already
                // has.
                bool isvalid = CheckAsnType(ref sASNType);
                if (!isvalid && xOrder.SelectSingleNode("U_TRC_ASNT") != null)
                {
                    xOrder.RemoveChild(xOrder.SelectSingleNode("U_TRC_ASNT"));
                }
                else if (isvalid)
                {
                    if (xOrder.SelectSingleNode("U_TRC_ASNT") != null)
                    {
                        xOrder.SelectSingleNode("U_TRC_ASNT").InnerText = sASNType;
                    }
                    else
                    {
                        XmlNode xnASNType = xOrder.OwnerDocument.CreateNode(XmlNodeType.Element, "U_TRC_ASNT", null);
                        xnASNType.InnerText = sASNType;
                        xOrder.AppendChild(xnASNType);
                    }
                }

                #endregion

                bool IsFromPickNo = !string.IsNullOrEmpty(sPickID);

                // All of the processing below depends on the order node; without it the request
                // fails with an error.
                if (xOrder != null)
                {
                    // Initial item list. It is selected again after AddOverShipPA changes the
                    // order tree.
                    List<XmlNode> lstItemNode = xOrder.SelectNodes("descendant::Item").Cast<XmlNode>().ToList<XmlNode>();
                    XmlNode xmlPartnerNode = xmlRequest.SelectSingleNode("descendant::CardCode");
                    // Settings are loaded for the CardCode given in the request. That node is
                    // later overwritten with the base order's CardCode, but the settings are not
                    // reloaded.
                    GetPartnerLevelConfigSettings(CheckNullNode(xmlPartnerNode, "Customer CardCode"), sTransactionType);

                    // get partner config setting by whscode
                    if (_oConfigSettings.GetBoolValue("GetPartnerSettingByWhscode", false))
                    {
                        // Only the first WarehouseCode under Shipment/Order/Pack/Item is used, and
                        // its settings replace those loaded for the partner.
                        XmlNode xmlItmWhCodeNode = xmlRequest.SelectSingleNode("descendant-or-self::Shipment//Order//Pack/Item//WarehouseCode");
                        if (xmlItmWhCodeNode != null)
                        {
                            LogTrace("Get Partner Setting by WarehouseCode");
                            GetPartnerLevelConfigSettings(xmlItmWhCodeNode.InnerText, sTransactionType);
                        }
                    }

                    #region Get partner configureation before using configuration

                    // When UsePartnerLevelSettings is on, the reads that pass isUPLS take the
                    // partner-level value; the other reads ignore it.
                    bool isUPLS = _oConfigSettings.GetBoolValue("UsePartnerLevelSettings", false);

                    bool isInclubeComponents = _oConfigSettings.GetBoolValue("IncludeComponents", false, isUPLS);
                    bool isCreate945Draft = _oConfigSettings.GetBoolValue("Create945Draft", false, isUPLS);
                    bool isOverrideLotsAllocatedOnSalesOrder = _oConfigSettings.GetBoolValue("OverrideLotsAllocatedOnSalesOrder", false);
                    bool isAllowDuplicateTrack = _oConfigSettings.GetBoolValue("AllowDuplicateTrack", false);
                    bool isCopySlp = _oConfigSettings.GetBoolValue("CopySlp", false);

                    #endregion

                    #region bin allocation color sales shipment

                    bool isEnableBinAllocation = _oConfigSettings.GetBoolValue("EnableBinAllocation", false);

                    #endregion

                    #region Copy EnableAdditionalCommission to document
                    bool isCopyAddCom = _oConfigSettings.GetBoolValue("CopyAddCom", false);
                    #endregion

                    #region assign Sales Quotation Father overshipment and overdelivery

                    bool isProcessOverBySaleFather = _oConfigSettings.GetBoolValue("AssignFatherToAllPack", false);

                    #endregion

                    #region legacy client Additional reference field

                    bool isCopyDefaultUDFFromBaseDocument = _oConfigSettings.GetBoolValue("CopyDefaultUDFFromBaseDocument", false, isUPLS);

                    #endregion

                    #region BA support non-sort

                    bool isProcessBaseSort = _oConfigSettings.GetBoolValue("SortBaseLine", false);

                    #endregion

                    #region Get SO Additional expenses when Create ASN, update BaseLine
                    // DocEntry and DocNum of the base order may be empty here. CheckOrderNumber
                    // receives them by ref and may fill them in.
                    string docEntry = GetElementValue(xOrder, "DocEntry", string.Empty);
                    string docNum = GetElementValue(xOrder, "DocNum", string.Empty);

                    JObject adExpenses = new JObject();
                    // adExpenses is the JSON body of the document to post. It starts empty and is
                    // filled by the calls below up to the POST.
                    ProcessAdditionalExpenses(xOrder, adExpenses, true);
                    // get partner by SO for ASN
                    CheckOrderNumber(ref docNum, ref docEntry, isASN ? "PurchaseOrders" : "Orders", adExpenses, false, false, true, isCopyAddCom);
                    // Reads _jBaseDoc, which must hold a query result with a non-empty "value"
                    // array by now. Its first row's CardCode replaces the request's partner, so
                    // later steps work with the base order's customer or vendor.
                    xmlPartnerNode.InnerText = _jBaseDoc["value"].First["CardCode"].ToString();

                    #endregion

                    // The product tree is fetched once and shared by the sales-father, kit and
                    // package steps that follow.
                    XElement xmlProductTree = GetProductTree();
                    AddSalesFather(xmlRequest, xmlProductTree, isProcessOverBySaleFather, sTransactionType);

                    #region bin allocation color sales shipment
                    // Reorders the order's items by base line, and for pack-based types by pack
                    // first, before kits and packages are processed.
                    if (isProcessBaseSort)
                    {
                        SortBaseLine(xOrder, lstItemNode, sTransactionType);
                    }
                    #endregion

                    if (isCopySlp)
                    {
                        CopySalesPersonCode(lstItemNode, docEntry);
                    }

                    // Kit and component marking must run before CopyAttbySaleFather and
                    // CheckUnSupportKit, which read the marked items.
                    MarkKitItem(lstItemNode, isInclubeComponents, docEntry, isUPLS, xmlProductTree);

                    // Get sales father's attribution
                    CopyAttbySaleFather(lstItemNode);

                    CheckUnSupportKit(xOrder, false);
                    Dictionary<string, XmlNode> addPack = null;
                    // Snapshot of the order taken before AddOverShipPA edits it. The dissolution
                    // pass reads Pack and unmerged OverItem nodes from this copy for some
                    // transaction types.
                    XmlNode xOrderOri = xOrder.Clone();

                    #region using user define asn type

                    AddOverShipPA(xOrder, docEntry);

                    #endregion

                    // Items, lots and packs are selected again so that nodes added or removed by
                    // AddOverShipPA are included.
                    lstItemNode = xOrder.SelectNodes("descendant::Item").Cast<XmlNode>().ToList<XmlNode>();
                    List<XmlNode> lstLotNode = xOrder.SelectNodes("descendant::Lot").Cast<XmlNode>().ToList<XmlNode>();
                    List<XmlNode> lstPackNode = xOrder.SelectNodes("descendant::Pack").Cast<XmlNode>().ToList<XmlNode>();
                    FixCommision(xmlRequest);

                    // legacy client Additional reference field
                    if (isCopyDefaultUDFFromBaseDocument)
                    {
                        // Header UDF defaults come from the base document before ProcessHeader
                        // writes the request's own header values.
                        ProcessHeaderDefaultUDF(adExpenses, docEntry);
                    }

                    // SAP takes absolute value for service.
                    ProcessHeader(xOrder, "WAREHOUSE SHIPPING ADVICE", adExpenses, null, "", isCopyAddCom);

                    string sAllowOvership = GetElementValue(xShipment, "AllowOvership", string.Empty);
                    // Builds the document lines from packages and items. It may set isDis and fill
                    // addPack, and both are used in the dissolution pass.
                    Process945LinePackage(sTransactionType, ref isDis, isCreate945Draft, ref addPack, xmlRequest, isAllowDuplicateTrack,
                        lstItemNode, xOrder, adExpenses, isUPLS, docEntry, sAllowOvership, xShipment,
                        lstPackNode, xmlProductTree, isInclubeComponents, docNum, IsFromPickNo);

                    #region using user define asn type
                    // An ASN type is added by rule only when the request did not carry a valid
                    // U_TRC_ASNT.
                    if (!isvalid)
                    {
                        AddASNType(sTransactionType, adExpenses);
                    }
                    #endregion

                    #region if it is a ASN, it has to save into draft
                    // A dissolution or a configured 945 draft posts to Drafts. DocObjectCode,
                    // chosen by isASN, tells the draft which document it stands for.
                    if (isDis || isCreate945Draft)
                    {
                        documentType = "Drafts";
                        SetJObjectValue(adExpenses, "DocObjectCode", isASN ? "20" : "15");
                    }
                    #endregion

                    // For a dissolution, lots are applied later, against oDelivery and after the
                    // draft exists, not to the first POST; line expenses go on every based line here.
                    if (!isDis)
                    {
                        // An ASN always overrides the lots allocated on the base order; a sales
                        // shipment does so only when OverrideLotsAllocatedOnSalesOrder is set.
                        ProcessLot(xOrder, lstLotNode, adExpenses, isASN ? "ADVANCE SHIP NOTICE" : "WAREHOUSE SHIPPING ADVICE", isASN ? true : isOverrideLotsAllocatedOnSalesOrder, docEntry);
                    }
                    // Must run after the lines exist, since it matches each line's BaseLine
                    // against the base order's lines.
                    ProcessExpensesLine945(adExpenses, docEntry, isASN);

                    #region ProcessBinAllocation
                    if (isEnableBinAllocation)
                    {
                        // Bin allocations are read for the pick ticket and written into the body.
                        // Without a ticket the document is posted without them.
                        if (!string.IsNullOrEmpty(sPickID))
                        {
                            XElement xResult = null;
                            QueryBinAllocations(sPickID, ref xResult);
                            ProcessBinAllocation(sPickID, xResult, adExpenses);
                        }
                        else
                        {
                            LogTrace("Pick ticket number is not provided, bin allocation will not be processed.");
                        }
                    }
                    #endregion

                    string sLink = "https://" + _sSLServer + "/b1s/v1/" + documentType;
                    JObject jResponseD = SendDocumentRequest(sLink, adExpenses, "POST", false);
                    // When the response has no DocNum, iDocEntry stays -1. No success status is
                    // added, but the warning message is still written with -1.
                    if (jResponseD["DocNum"] != null)
                    {
                        iDocEntry = int.Parse(jResponseD["DocEntry"].ToString());
                        sDocNum = jResponseD["DocNum"].ToString();
                    }

                    #region Action for 945 draft
                    if (isDis)
                    {
                        // Recorded so that any failure from here on deletes the draft in the catch
                        // block.
                        iDraftDocEntry = iDocEntry;

                        // If is Disolution, use rule create ASN to add new line
                        lstItemNode = xOrder.SelectNodes(string.Format("//{0}", "Item")).Cast<XmlNode>().ToList();
                        // Paths that start with "//" search the whole owning document, not only
                        // under xOrder.
                        lstLotNode = xOrder.SelectNodes("//Lot").Cast<XmlNode>().ToList();
                        // Packs come from the snapshot taken before AddOverShipPA, not from the
                        // edited order.
                        lstPackNode = xOrderOri.SelectNodes("//Pack").Cast<XmlNode>().ToList();

                        JObject oDelivery = new JObject();

                        // The suffix test is case-sensitive. For SOTPI, SOPI and SOI types, the
                        // pack nodes collected in addPack replace the item list when there are
                        // any.
                        if (!sTransactionType.EndsWith("SOTPI") && !sTransactionType.EndsWith("SOPI") && !sTransactionType.EndsWith("SOI"))
                        {
                            AdjustAutoComponent(jResponseD, lstItemNode, oDelivery);
                        }
                        else
                        {
                            AdjustAutoComponent(jResponseD, addPack == null ? lstItemNode : addPack.Values.ToList(), oDelivery);
                        }

                        // BA support non-sort
                        switch (sTransactionType.Split(' ').Last())
                        {
                            // The last word of the transaction type picks the node list that
                            // ProcessPackage works on. A type ending in any other word gets no
                            // package pass.
                            case "SOTPI":
                                ProcessPackage(xmlRequest, lstPackNode, oDelivery, "WAREHOUSE SHIPPING ADVICE", sTransactionType, xmlProductTree, true,
                                    bIncludeComponents: isInclubeComponents || _oConfigSettings.GetBoolValue("ExcludeSales", false, isUPLS));
                                break;
                            case "SOITP":
                                // Overshipped items not yet merged are taken from the snapshot and
                                // appended to the current items.
                                List<XmlNode> addOvershipPack = xOrderOri.SelectNodes("descendant::OverItem[not(@haveMerged)]").Cast<XmlNode>().ToList<XmlNode>();
                                lstItemNode.AddRange(addOvershipPack);
                                ProcessPackage(xmlRequest, lstItemNode, oDelivery, "WAREHOUSE SHIPPING ADVICE", sTransactionType,
                                    xmlProductTree, true,
                                    bIncludeComponents: isInclubeComponents || _oConfigSettings.GetBoolValue("ExcludeSales", false, isUPLS));
                                break;
                            case "SOPI":
                                ProcessPackage(xmlRequest, lstPackNode, oDelivery, "WAREHOUSE SHIPPING ADVICE", sTransactionType, xmlProductTree, false,
                                    bIncludeComponents: isInclubeComponents || _oConfigSettings.GetBoolValue("ExcludeSales", false, isUPLS));
                                break;
                            // Unlike SOITP, SOIP takes the unmerged OverItem nodes from the
                            // current order rather than the snapshot.
                            case "SOIP":
                                List<XmlNode> addOvershipPackOri = xOrder.SelectNodes("descendant::OverItem[not(@haveMerged)]").Cast<XmlNode>().ToList<XmlNode>();
                                lstItemNode.AddRange(addOvershipPackOri);
                                ProcessPackage(xmlRequest, lstItemNode, oDelivery, "WAREHOUSE SHIPPING ADVICE", sTransactionType,
                                    xmlProductTree, false,
                                    bIncludeComponents: isInclubeComponents || _oConfigSettings.GetBoolValue("ExcludeSales", false, isUPLS));
                                break;
                        }

                        // Lots are applied here, to the patch body, because the first POST skipped
                        // them for a dissolution.
                        ProcessLot(xOrder, lstLotNode, oDelivery, isASN ? "ADVANCE SHIP NOTICE" : "WAREHOUSE SHIPPING ADVICE", isASN ? true : isOverrideLotsAllocatedOnSalesOrder, docEntry);

                        sLink = string.Format("https://" + _sSLServer + "/b1s/v1/Drafts({0})", iDocEntry);
                        // The draft is patched in place, so the draft keeps its DocEntry.
                        SendDocumentRequest(sLink, oDelivery, "PATCH", false);

                        // When Create945Draft is set, the patched draft is the end result and is
                        // neither converted nor deleted.
                        if (!isCreate945Draft)
                        {
                            sLink = string.Format("https://" + _sSLServer + "/b1s/v1/Drafts({0})/SaveDraftToDocument", iDocEntry);

                            // Conversion and the read-back of the newest document happen under one
                            // lock. Otherwise another caller sharing QueryLock could post a
                            // document in between, and the read-back would return that one.
                            lock (QueryLock)
                            {
                                // The draft's own SaveDraftToDocument action is tried first. Any
                                // exception falls back to the DraftsService action, which takes
                                // the DocEntry inside a "Document" object.
                                try
                                {
                                    SendDocumentRequest(sLink, oDelivery, "POST", false);
                                }
                                catch (Exception)
                                {
                                    sLink = "https://" + _sSLServer + "/b1s/v1/DraftsService_SaveDraftToDocument";
                                    JObject oSaveDraft = JObject.Parse($@"{{""Document"": {{""DocEntry"": ""{iDocEntry.ToString()}""}}}}");
                                    SendDocumentRequest(sLink, oSaveDraft, "POST", false);
                                }

                                #region Avoid inconsistent when post Incoming Provider GR/SO Delivery
                                JArray jLastDocs;
                                // Three query paths, tried in this order: the SQL query when
                                // _useSLForSAPSQL is set, otherwise the XS view unless
                                // _useSemantic is set, otherwise the semantic view. Each path
                                // queries the receipt variant for an ASN and the delivery variant
                                // otherwise.
                                if (_useSLForSAPSQL)
                                {
                                    string sSqlCode = isASN ? "TRCGetLastReceipt" : "TRCGetLastDelivery";
                                    string sSqlppstrs = String.Empty;
                                    JObject oRetJson = ExecuteSQLQuery(sSqlCode, sSqlppstrs);
                                    jLastDocs = GetSQLQueryJArrayByJO(oRetJson, "value");
                                }
                                else if (!_useSemantic)
                                {
                                    string sXSLink = _sXSURL + "GetLastDeliveryParm(tempParam='Primary')/Results?$format=json";
                                    string sXSLinkForGR = _sXSURL + "GetLastReceiptParm(tempParam='Primary')/Results?$format=json";

                                    jLastDocs = GetJArrayByXS(isASN ? sXSLinkForGR : sXSLink);
                                }
                                else
                                {
                                    string sSLLink = string.Format(_sSemURL, _sSLServer, "GetLastDelivery", string.Format($@"tempParam='Primary'"));
                                    string sSLLinkForGR = string.Format(_sSemURL, _sSLServer, "GetLastReceipt", string.Format($@"tempParam='Primary'"));

                                    jLastDocs = GetJArrayBySL(isASN ? sSLLinkForGR : sSLLink, "value");
                                }
                                // Only the first row is used. An empty result throws here, while
                                // iDraftDocEntry is still set, so the catch block deletes the
                                // draft.
                                iDocEntry = int.Parse(jLastDocs[0]["DocEntry"].ToString());
                                #endregion

                                sDocNum = jLastDocs[0]["DocNum"].ToString();
                            }

                            // After conversion the draft is no longer needed. iDraftDocEntry is
                            // cleared right after, so a later failure does not try to delete it a
                            // second time.
                            sLink = string.Format("https://" + _sSLServer + "/b1s/v1/Drafts({0})", iDraftDocEntry);

                            SendDocumentRequest(sLink, new JObject(), "DELETE", false);

                            iDraftDocEntry = -1;
                        }
                    }
                    #endregion
                    // Name reported in the status and warning messages. It becomes "Goods Receipt
                    // PO" for an ASN.
                    string documentName = "Delivery";

                    #region Auto Check partial shipments
                    // No partial shipment check runs when only a draft was created. The second
                    // argument is true for sales orders and false for purchase orders.
                    if (!isCreate945Draft)
                    {
                        if (isASN)
                        {
                            CheckPartialShipment(docEntry, false);
                            documentName = "Goods Receipt PO";
                        }
                        else
                        {
                            CheckPartialShipment(docEntry, true);
                        }
                    }
                    #endregion

                    #region Fill warning message and response status
                    // A 945 draft is reported as "Draft Delivery", with the draft's number, rather
                    // than under documentName.
                    if (iDocEntry > -1)
                    {
                        if (!isCreate945Draft)
                        {
                            _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Info, "Status OK", TransactionMode.Export, documentName, iDocEntry.ToString(), sDocNum.ToString(), Index));
                        }
                        else
                        {
                            _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Info, "Status OK", TransactionMode.Export, "Draft Delivery", iDocEntry.ToString(), sDocNum.ToString(), Index));
                        }
                    }

                    if (!isCreate945Draft)
                    {
                        WriteDocWarningMessage(_WarningMessageList, documentName, iDocEntry.ToString(), sDocNum.ToString());
                    }
                    else
                    {
                        WriteDocWarningMessage(_WarningMessageList, "Draft Delivery", iDocEntry.ToString(), sDocNum.ToString());
                    }
                    #endregion
                }
                else
                {
                    // Reached when the request has no Order node. The catch block below records
                    // this message as an error status.
                    throw new Exception("Empty sales order number exists.");
                }

                return iDocEntry;
            }
            catch (Exception exc)
            {
                // Every failure is logged, reported in _ResponseStatusList and rethrown, so the
                // caller sees both the status and the exception.
                LogException(exc);

                #region Exception actions
                // Deletes a draft left behind by a failed dissolution, so that no half-filled
                // draft remains in the database.
                if (iDraftDocEntry != -1)
                {
                    string sLink = string.Format("https://" + _sSLServer + "/b1s/v1/Drafts({0})", iDraftDocEntry);

                    SendDocumentRequest(sLink, new JObject(), "DELETE", false);
                }
                #endregion

                // The inner exception's message is preferred, because it usually carries the
                // service's own error text.
                if (exc.InnerException != null)
                {
                    _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Error, exc.InnerException.Message, TransactionMode.Export, Index));
                }
                else
                {
                    _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Error, exc.Message, TransactionMode.Export, Index));
                }

                throw exc;
            }
        }

        /// <summary>
        /// Copy SO and ASN additional expenses and modify base additional expenses field
        /// </summary>
        /// <param name="oDocument"></param>
        /// <param name="sDocEntry"></param>
        /// <param name="isASN"></param>
        private void ProcessExpensesLine945(JObject oDocument, string sDocEntry, bool isASN)
        {
            // Each line of oDocument is matched to its base order line by BaseLine = LineNum.
            // Every base expense that is not fully paid is then added to or updated on that line.
            // The base lines come from _jSOLines for a sales document when the cache is filled,
            // and otherwise from a Service Layer query.
            const string LOG_METHOD_NAME = "ProcessExpensesLine945()"; LogMethodStarted(_sCLASS_NAME, LOG_METHOD_NAME);

            string sDocType = isASN ? "PurchaseOrders" : "Orders";
            string strQueryExistDocumentLines = "https://" + _sSLServer + "/b1s/v1/" + sDocType + "({0})?$select=DocumentLines";
            JArray jDocumentLines = new JArray();

            // The cached lines are used only for sales orders. An ASN's base is a purchase order,
            // which is always queried.
            if (!isASN && _jSOLines != null && _jSOLines.Count > 0)
            {
                jDocumentLines = _jSOLines;
            }
            else
            {
                jDocumentLines = GetJArrayBySL(string.Format(strQueryExistDocumentLines, sDocEntry), "DocumentLines");
            }

            foreach (JToken jDocumentLine in oDocument["DocumentLines"] as JArray)
            {
                string sItemCode = jDocumentLine["ItemCode"].ToString();
                // A line without BaseLine gives null, which matches no base line, so its expenses
                // are left as they are.
                string sBaseLine = jDocumentLine["BaseLine"]?.ToString();
                JObject oExistDocumentLine = jDocumentLines.Where((JToken l) =>
                {
                    return l["LineNum"].ToString().Equals(sBaseLine);
                }).Select((JToken l) => { return l as JObject; }).FirstOrDefault();
                JArray oBaseExpensesArray = jDocumentLine["DocumentLineAdditionalExpenses"] as JArray;
                if (oBaseExpensesArray == null)
                {
                    oBaseExpensesArray = new JArray();
                }

                // consistent with other markets +>
                if (oExistDocumentLine != null && !oExistDocumentLine["LineStatus"].ToString().Equals("bost_Close"))
                {
                    // The base expenses of a closed base line are not carried over.
                    List<JToken> oriExpensesArray = (oExistDocumentLine["DocumentLineAdditionalExpenses"] as JArray).ToList();
                    foreach (JToken oriExpense in oriExpensesArray)
                    {
                        // Remaining amount = LineTotal - PaidToDate; for example, 50 - 20 = 30.
                        // Any non-zero value is carried, negative ones included.
                        decimal dResultLineTotal = (decimal)oriExpense["LineTotal"] - (decimal)oriExpense["PaidToDate"];

                        if (dResultLineTotal != 0)
                        {
                            LogTrace("Start override Line Expense");
                            JObject oDelLineExpense = null;
                            if (oBaseExpensesArray.Count > 0)
                            {
                                oDelLineExpense = oBaseExpensesArray.Where((JToken de) =>
                                {
                                    return de["ExpenseCode"].ToString().Equals(oriExpense["ExpenseCode"].ToString());
                                }).Select((JToken de) => { return de as JObject; }).FirstOrDefault();
                            }

                            bool isAdd = false;
                            // A new expense entry gets the remaining amount as LineTotal. An entry
                            // the request already has keeps its own LineTotal.
                            if (oDelLineExpense == null)
                            {
                                oDelLineExpense = new JObject();
                                isAdd = true;
                                LogTrace("delExpense == null");
                                SetJObjectValue(oDelLineExpense, "LineTotal", dResultLineTotal.ToString());
                            }
                            SetJObjectValue(oDelLineExpense, "ExpenseCode", oriExpense["ExpenseCode"].ToString());
                            // The base expense's GroupCode is written to the line as BaseGroup.
                            SetJObjectValue(oDelLineExpense, "BaseGroup", oriExpense["GroupCode"].ToString());
                            LogTrace("delExpense:" + oDelLineExpense.ToString());
                            if (isAdd)
                            {
                                oBaseExpensesArray.Add(oDelLineExpense);
                            }
                        }
                    }
                }
                // Assigned back for each line, so every line ends with a
                // DocumentLineAdditionalExpenses array, empty if nothing applies.
                jDocumentLine["DocumentLineAdditionalExpenses"] = oBaseExpensesArray;
                // consistent with other markets <+
            }


            LogMethodEnded(_sCLASS_NAME, LOG_METHOD_NAME);
        }

        /// <summary>
        /// Carries open base order line expenses onto document lines, as ProcessExpensesLine945
        /// does, but only for lines whose BaseEntry equals sDocEntry. It always queries the order
        /// instead of using _jSOLines, carries only positive remaining amounts, and copies the
        /// remaining fields of each base expense as well.
        /// </summary>
        private void ProcessExpensesLineARInvoice(JObject oDocument, string sDocEntry)
        {
            const string LOG_METHOD_NAME = "ProcessExpensesLine945()"; LogMethodStarted(_sCLASS_NAME, LOG_METHOD_NAME);

            string strQueryExistDocumentLines = "https://" + _sSLServer + "/b1s/v1/Orders({0})?$select=DocumentLines";
            JArray jDocumentLines = GetJArrayBySL(string.Format(strQueryExistDocumentLines, sDocEntry), "DocumentLines");

            foreach (JToken jDocumentLine in oDocument["DocumentLines"] as JArray)
            {
                // A line with no BaseEntry, or based on another document, is skipped and keeps its
                // expenses unchanged.
                if (jDocumentLine["BaseEntry"]?.ToString() != sDocEntry) { continue; }

                string sItemCode = jDocumentLine["ItemCode"].ToString();
                string sBaseLine = jDocumentLine["BaseLine"]?.ToString();
                JObject oExistDocumentLine = jDocumentLines.Where((JToken l) =>
                {
                    return l["LineNum"].ToString().Equals(sBaseLine);
                }).Select((JToken l) => { return l as JObject; }).FirstOrDefault();
                JArray oBaseExpensesArray = jDocumentLine["DocumentLineAdditionalExpenses"] as JArray;
                if (oBaseExpensesArray == null)
                {
                    oBaseExpensesArray = new JArray();
                }


                if (oExistDocumentLine != null && !oExistDocumentLine["LineStatus"].ToString().Equals("bost_Close"))
                {
                    List<JToken> oriExpensesArray = (oExistDocumentLine["DocumentLineAdditionalExpenses"] as JArray).ToList();

                    foreach (JToken oriExpense in oriExpensesArray)
                    {
                        decimal dResultLineTotal = (decimal)oriExpense["LineTotal"] - (decimal)oriExpense["PaidToDate"];

                        // Only a positive remaining amount is carried over; for example, LineTotal
                        // 40 with PaidToDate 40 gives 0 and is skipped.
                        if (dResultLineTotal > 0)
                        {
                            LogTrace("Start override Line Expense");
                            JObject oDelLineExpense = null;
                            if (oBaseExpensesArray.Count > 0)
                            {
                                oDelLineExpense = oBaseExpensesArray.Where((JToken de) =>
                                {
                                    return de["ExpenseCode"].ToString().Equals(oriExpense["ExpenseCode"].ToString());
                                }).Select((JToken de) => { return de as JObject; }).FirstOrDefault();
                            }

                            bool isAdd = false;
                            if (oDelLineExpense == null)
                            {
                                isAdd = true;
                                oDelLineExpense = new JObject();
                                LogTrace("delExpense == null");
                                SetJObjectValue(oDelLineExpense, "LineTotal", dResultLineTotal.ToString());
                            }
                            // An entry the request already has keeps its own LineTotal, and gets
                            // the remaining amount only when it has no LineTotal.
                            if (oDelLineExpense["LineTotal"] == null)
                            {
                                SetJObjectValue(oDelLineExpense, "LineTotal", dResultLineTotal.ToString());
                            }
                            SetJObjectValue(oDelLineExpense, "ExpenseCode", oriExpense["ExpenseCode"].ToString());
                            SetJObjectValue(oDelLineExpense, "BaseGroup", oriExpense["GroupCode"].ToString());

                            // All other fields of the base expense, GroupCode and PaidToDate among
                            // them, overwrite the entry as strings. Tax jurisdictions are copied
                            // as a JSON token so they keep their array structure.
                            foreach (KeyValuePair<string, JToken> line in (JObject)(oriExpense))
                            {
                                if (line.Key != "LineNumber" && line.Key != "ExpenseCode" && line.Key != "BaseGroup" && line.Key != "LineTotal" && line.Key != "LineExpenseTaxJurisdictions")
                                {
                                    SetJObjectValue(oDelLineExpense, line.Key, line.Value.ToString());
                                }
                                if (line.Key == "LineExpenseTaxJurisdictions")
                                {
                                    SetJObjectValue(oDelLineExpense, line.Key, line.Value);
                                }
                            }
                            LogTrace("delExpense:" + oDelLineExpense.ToString());
                            if (isAdd)
                            {
                                oBaseExpensesArray.Add(oDelLineExpense);
                            }
                        }

                    }

                }

                jDocumentLine["DocumentLineAdditionalExpenses"] = oBaseExpensesArray;
            }


            LogMethodEnded(_sCLASS_NAME, LOG_METHOD_NAME);
        }


        /// <summary>
        /// BA support non-sort
        /// </summary>
        /// <param name="xmlOrderNode"></param>
        /// <param name="lstItemNode"></param>
        /// <param name="sTxnType"></param>
        private void SortBaseLine(XmlNode xmlOrderNode, List<XmlNode> lstItemNode, string sTxnType)
        {
            // Orders items by base line; for SOPI and SOTPI types it orders them by pack first.
            // Items missing a value are ranked as "-1".
            const string LOG_METHOD_NAME = "SortBaseLine()"; LogMethodStarted(_sCLASS_NAME, LOG_METHOD_NAME);

            if (sTxnType.EndsWith("SOPI") || sTxnType.EndsWith("SOTPI"))
            {
                // Adds sortPackNum nodes to the order's items, so that the pack sort key can be
                // read from each item.
                AddSortPackNumNode(xmlOrderNode);
                // The keys are strings, so the order is textual: BaseLine "10" sorts before "2".
                lstItemNode = lstItemNode.OrderBy(xmlItemNode =>
                {
                    return xmlItemNode.SelectSingleNode("sortPackNum") == null ? "-1" : xmlItemNode.SelectSingleNode("sortPackNum").InnerText;
                }).ThenBy(xmlItemNode =>
                {
                    return (xmlItemNode.SelectSingleNode("BaseLine") == null ? "-1" : xmlItemNode.SelectSingleNode("BaseLine").InnerText);
                }).ToList<XmlNode>();
            }
            else
            {
                lstItemNode = lstItemNode.OrderBy(xmlItemNode =>
                {
                    return (xmlItemNode.SelectSingleNode("BaseLine") == null ? "-1" : xmlItemNode.SelectSingleNode("BaseLine").InnerText);
                }).ToList<XmlNode>();
            }

            LogMethodEnded(_sCLASS_NAME, LOG_METHOD_NAME);
        }
        #endregion

        #endregion
    }
}
