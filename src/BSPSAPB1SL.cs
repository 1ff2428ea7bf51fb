/*
 * Connects the integration platform to a remote REST service under /b1s/v1, exports transactions
 * to it and lists addresses, items and partners from it. Connect must run first: it reads the
 * request parameters into the private fields, loads configuration flags, opens a session (retrying
 * with the secondary login after a failure when both secondary credentials are set) and, when SQL
 * runs through the service, refreshes stored queries once per newer assembly version.
 * ExportTransactions hands the transactions to SAPSub workers, either through MultiThreadControler
 * when there are several or directly when there is one. All workers append to the shared
 * _ResponseStatusList, which is sorted by index before WriteFrameworkResponseXml builds the reply.
 * The list methods pass WriteAddress, WriteItem or WritePartner to WriteFrameworkResponseXml as
 * callbacks, and each callback re-reads the request, builds an OData $filter, fetches the results
 * and writes framework elements.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Obdalia.Int.Platform.BSPPlugin;
using static Obdalia.Int.Platform.BSPSAPB1SL.B1SLSupport;
using static Obdalia.Int.Platform.BSPSAPB1SL.SAPSub;

namespace Obdalia.Int.Platform.BSPSAPB1SL
{
    public partial class BSPSAPB1SL : BSPBasePlugin
    {
        const string _sCLASS_NAME = "BSPSAPB1SL";
        private Obdalia.Int.Pub.Log.LogMgr _LogMgr;
        /// <summary>
        /// Both batch flags are constant true, so the base plugin is told this plugin takes batches
        /// for export and import alike.
        /// </summary>
        public override bool BatchExportProcessing
        {
            get
            {
                return true;
            }
        }
        public override bool BatchImportProcessing
        {
            get
            {
                return true;
            }
        }
        private string _sInventoryType = "Inventory Report";
        /// <summary>
        /// The default page size is set here and is not changed by any code shown in this file.
        /// </summary>
        private int _iProcessRecordEachTime = 500;

        private int _iCurrentDefaultPageSize = 100000;

        private string _sDatabaseServer;
        private string _sDatabaseUser;
        private string _sDatabasePassword;
        private string _sCompanyCode;
        private string _sUsername;
        private string _sPassword;
        private string _sSLServer;
        private string _sDBInsatnceNo;
        private string _sXSURL;
        private string _sSemURL;
        /// <summary>
        /// The next three flags are loaded from configuration in Connect and copied into every
        /// SAPSub worker. Together they choose how lookups reach the database: through stored SQL
        /// queries, the XS URL or the semantic URL.
        /// </summary>
        private bool _useSemantic;
        private bool _useSLForSAPSQL;
        private bool _doubleEscapeQuoteForSem;

        private string[] _sCriteriaArr = new string[] { "First Name", "Last Name", "E_Mail", "Phone1" };

        /// <summary>
        /// Secondary credentials are public. Connect uses them only when both are non-empty, and
        /// only after the primary connection path has thrown.
        /// </summary>
        public string _sUsernameSecondary;
        public string _sPasswordSecondary;
        private string _sSOFilterRangeNumber;
        private string _sSOFilterRangeInterval;

        private string _sDocumentType;
        private string _sDocSearchString;
        private string _sDocRangeFromName;
        private string _sDocRangeToName;
        private string _sDocumentCriteria;
        private string _sDocumentStartDate;
        private string _sDocumentEndDate;
        private string _sShipDateStartDate;
        private string _sShipDateEndDate;
        private string _sDocumentStartNumber;
        private string _sDocumentEndNumber;
        private string _sDocumentContains;
        private string _sDocumentStatus;
        private string _sTransactionKeys;
        private string _sItemTypes;
        private string _sItemGroups;
        private string _sTradingPartners;
        private string _sSearchMethod;
        private string _sWhsLctns;
        private string _sPriceSource;
        private string _sSumQty;
        private bool _bAvailableForTrc;
        private bool _bFilterByCalculationView;
        private int _iInterval;
        private bool _bAdditionalItemAndPricingData;
        private bool _bPullPriceByWarehouse;
        private bool _bPullStockPriceByWarehouse;
        private bool _useValue;

        private bool _bPullSpecialPrice;
        private string _sSpecialPriceBP;
        private string _sPriceLists;
        private string _sUDF1SearchString;
        private string _sUDF1RangeFromName;
        private string _sUDF1RangeToName;
        private string _sUDF1Criteria;
        private string _sUDF2SearchString;
        private string _sUDF2RangeFromName;
        private string _sUDF2RangeToName;
        private string _sUDF2Criteria;
        private string _sUDF3SearchString;
        private string _sUDF3RangeFromName;
        private string _sUDF3RangeToName;
        private string _sUDF3Criteria;
        private string _sUDF8SearchString;
        private string _sUDF8RangeFromName;
        private string _sUDF8RangeToName;
        private string _sUDF8Criteria;
        private string _s3PLValues;
        private string _sShipAddrCriteria;
        private string _sShipAddrValue;

        private string _sShipType;
        private string _sShipDateSelection;
        private string _sShipDueDateStartDate;
        private string _sShipDueDateEndDate;
        private string _sActiveInactive;

        private string _sConsoBPMatchCriteria;
        private string _sConsoBPMatchString;
        private string _sConsoBPMatchRangeFromName;
        private string _sConsoBPMatchRangeToName;

        private string _sPartnerType;
        private string _partnerId;
        private string _sMatchSearchString;
        private string _sMatchRangeFromName;
        private string _sMatchRangeToName;
        private string _MatchCriteria;

        private string _sExMatchSearchString;
        private string _sExMatchRangeFromName;
        private string _sExMatchRangeToName;
        private string _ExMatchCriteria;
        private string _sDocumentNumbering;
        private string _sItemType;
        private string _sItemGroupType;

        /// <summary>
        /// Holds the configuration read during Connect. The same instance is handed to every
        /// worker, so all transactions in one export see the same settings.
        /// </summary>
        private ConfigSettings _oConfigSettings;

        /// <summary>
        /// Shared with the workers by reference: statuses that SAPSub adds land directly in this
        /// list. The list callbacks also append their success status here.
        /// </summary>
        private List<ResponseStatus> _ResponseStatusList;
        private List<string> _WarningMessageList;

        private List<string> _InvoiceTxnIds;
        private List<string> _InvoiceDraftTxnIds;
        private List<string> _InvoiceAltTxnIds;
        private List<string> _InvoiceAltDraftTxnIds;

        private List<string> _CreditMemoTxnIds;
        private List<string> _CreditMemoDraftTxnIds;

        private List<string> _DeliveryTxnIds;
        private List<string> _DeliveryDraftTxnIds;
        private List<string> _DeliveryAltTxnIds;
        private List<string> _DeliveryAltDraftTxnIds;

        private List<string> _PurchaseOrderAcknowledgementIds;
        private List<string> _PurchaseOrderAcknowledgementDraftIds;

        private List<string> _WarehouseShippingOrderIds;
        private List<string> _WarehouseShippingOrderDraftIds;

        private List<string> _PurchaseOrderIds;
        private List<string> _PurchaseOrderDraftIds;

        private List<string> _InventoryTransferRequestIds;
        private List<string> _InventoryTransferRequestDraftIds;

        private List<string> _PickTicketIds;
        private List<string> _InventoryPickTicketIds;

        /// <summary>
        /// The session GUID is copied into the single-transaction worker. Disconnect clears it and
        /// the route ID after logging out.
        /// </summary>
        private string _sCurrentSessionGUID;
        private string _sCurrentRouteID;
        private string _sCurrentODataCookie;
        private string _sCustName;
        private bool _bCustNodeExist;

        /// <summary>
        /// True only when a calculation separator was supplied and it differs from "_". It is set
        /// in Connect right after the request parameters are read.
        /// </summary>
        private bool _bOverrideSeparator;
        private string _sCalcSeparator;

        public System.Collections.Generic.List<string> _packFieldArr;
        public System.Collections.Generic.List<string> _packDetailFieldArr;
        public System.Collections.Generic.List<string> _addressFieldArr;

        /// <summary>
        /// Public lock object that callers outside this class can synchronise on; nothing in this
        /// file takes it.
        /// </summary>
        public object PartnerLock = new object();

        /// <summary>
        /// The log manager and the configuration settings are created before
        /// InitializeLocalVariables runs, so both exist when it starts.
        /// </summary>
        public BSPSAPB1SL()
        {
            _LogMgr = new Obdalia.Int.Pub.Log.LogMgr();

            _oConfigSettings = new ConfigSettings();
            InitializeLocalVariables();
        }
        public string ThreadName { get; set; }
        /// <summary>
        /// Sets up the session and the query store. It returns the request node itself as the
        /// response, both on success and after a successful secondary login.
        /// </summary>
        public override XmlNode Connect(XmlNode xmlRequest)
        {
            var strMethodName = "Connect()";
            LogMethodStarted(_sCLASS_NAME, strMethodName);

            // This assignment is process-wide: it sets ServicePointManager's static protocol, so
            // every later HttpWebRequest in the process is limited to TLS 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            LogTrace(string.Format("Dns.GetHostName(): {0}", System.Net.Dns.GetHostName()));
            LogTrace(string.Format("Environment.MachineName: {0}", System.Environment.MachineName));

            XmlNode xmlResponse;
            bool bHasSecondSAPLogin = false;

            try
            {
                // The logged copy has its password parameters encrypted. The original request
                // stays unchanged and is what ReadRequestParams reads next, so the plain values
                // reach the connection fields.
                XmlNode xmlRequestEncrypted = EncryptPwdInXml(xmlRequest);
                LogTrace(string.Format("{0} xmlRequest : {1}", strMethodName, xmlRequestEncrypted.OuterXml));

                ReadRequestParams(xmlRequest);


                _bOverrideSeparator = !string.IsNullOrEmpty(_sCalcSeparator) && _sCalcSeparator != "_";
                GetCommonConfigSettings();
                
                // Decided before any connection attempt, because the catch block needs it. A
                // missing or empty value on either secondary field means no fallback.
                bHasSecondSAPLogin = !string.IsNullOrEmpty(_sUsernameSecondary) && !string.IsNullOrEmpty(_sPasswordSecondary);

                // Any exception raised later in this try block, not only one from this call, sends
                // control to the catch. With secondary credentials set, that catch opens the
                // secondary connection. Flags assigned after the failing step then keep whatever
                // values they already had.
                OpenConnection(false);

                xmlResponse = xmlRequest;

                _useSemantic = _oConfigSettings.GetBoolValue("UseSemLayer", false);
                _useSLForSAPSQL = _oConfigSettings.GetBoolValue("UseServiceLayerForSQL", false);
                _doubleEscapeQuoteForSem = _oConfigSettings.GetBoolValue("DoubleEscapeSingleQuoteForSem",false);

                // The executing assembly's version is compared with the version recorded for the
                // stored queries, so each new build refreshes them once.
                Version currentDLLVersion = Assembly.GetExecutingAssembly().GetName().Version;
                LogTrace(string.Format("SL DLL v.{0}", currentDLLVersion.ToString()));

                CreateUDTAndUDF();

                if (_useSLForSAPSQL)
                {
                    var queryLastModified = GetSQLQueryLastModified();
                    if (queryLastModified < currentDLLVersion)
                    {
                        // Every query is recreated first. The patches below then overwrite single
                        // named queries with newer SQL for builds at or above their version.
                        CreateALLSQLQuery();
                        if (currentDLLVersion >= new Version("8.12.0.19"))
                        {
                            // The first half of the union returns one row per serial number, with
                            // a quantity of 1 summed per group. The second half returns batch rows
                            // with the logged quantity. The shared :docEntry parameter feeds both
                            // halves.
                            var TRCGetLotDeliverySql = "SELECT [OITL].[DocEntry], [OSRN].[ItemCode], [OSRN].[DistNumber] as SerialNumber, [OSRN].[LotNumber], '' as BatchNumber, SUM(1) AS LotQuantity, [OSRN].[ExpDate] AS ExpirationDate, [OSRN].[InDate] AS AdmissionDate FROM [OSRN], [OITL], [ITL1] " +
                                "WHERE [OITL].[DocEntry] = :docEntry AND [OITL].[ItemCode] = [ITL1].[ItemCode] AND [OSRN].[ItemCode] = [OITL].[ItemCode] AND [OSRN].[AbsEntry] = [ITL1].[MdAbsEntry] AND [OSRN].[SysNumber] = [ITL1].[SysNumber] AND [OITL].[LogEntry] = [ITL1].[LogEntry] AND [OITL].[StockEff] = 1 AND [OITL].[DocType] = 15 " +
                                "GROUP BY [OSRN].[ItemCode],[OSRN].[DistNumber],[OSRN].[LotNumber],[OSRN].[ExpDate],[OSRN].[InDate], [OITL].[DocEntry]" +
                                " UNION " +
                                "SELECT [OITL].[DocEntry], [OBTN].[ItemCode], '' as SerialNumber, [OBTN].[LotNumber], [OBTN].[DistNumber] as BatchNumber, [ITL1].[Quantity] AS LotQuantity, [OBTN].[ExpDate] AS ExpirationDate, [OBTN].[InDate] AS AdmissionDate FROM [OBTN], [OITL], [ITL1] WHERE [OITL].[DocEntry] = :docEntry AND [OITL].[ItemCode] = [ITL1].[ItemCode] AND [OBTN].[ItemCode] = [OITL].[ItemCode] AND [OBTN].[AbsEntry] = [ITL1].[MdAbsEntry] AND [OBTN].[SysNumber] = [ITL1].[SysNumber] AND [OITL].[LogEntry] = [ITL1].[LogEntry] AND [OITL].[StockEff] = 1 AND [OITL].[DocType] = 15";
                            PatchSQLQuery("TRCGetLotDelivery", TRCGetLotDeliverySql);

                            // fix with UDF_1, UDF_2. UDF_3, UDF_8 column names
                            var TRCGetPickTicketListSql = "select distinct [OPKL].[AbsEntry], [OPKL].[PickDate],[ORDR].[U_TRC_3PL],[OPKL].[Status],[OPKL].[U_TRC_UDF1],[OPKL].[U_TRC_UDF2],[OPKL].[U_TRC_UDF3],[OPKL].[U_TRC_UDF8] FROM [OPKL] INNER JOIN [PKL1] ON [PKL1].[AbsEntry]=[OPKL].[AbsEntry] LEFT JOIN [ORDR] ON [ORDR].[DocEntry] = [PKL1].[OrderEntry] WHERE [OPKL].[ObjType] = 156";
                            PatchSQLQuery("TRCGetPickTicketList", TRCGetPickTicketListSql);
                        }
                        if (currentDLLVersion >= new Version("8.12.2.61"))
                        {
                            var TRCGetSOLFreightSql = "select [DocEntry],[LineNum],[GroupNum],[ExpnsCode],[LineTotal],[TotalFrgn],[TotalSumSy],[PaidToDate],[PaidFC],[PaidSys],[ObjType],[LogInstanc],[TaxStatus],[VatGroup],[VatPrcnt],[VatSum],[VatSumFrgn],[VatSumSy],[DedVatSum],[DedVatSumF],[DedVatSumS],[IsAcquistn],[TaxCode],[TaxType],[VatApplied],[VatAppldFC],[VatAppldSC],[EquVatPer],[EquVatSum],[EquVatSumF],[EquVatSumS],[lineVat],[lineVatlF],[lineVatS],[WtLiable],[BaseMethod],[Stock],[LstPchPrce],[AnalysRpt],[BaseGroup],[Status],[TrgGroup],[VisOrder],[FixCurr],[VatDscntPr],[OcrCode],[OcrCode2],[OcrCode3],[OcrCode4],[OcrCode5],[Project],[VatGrpSrc],[DrawnTotal],[DrawnFC],[DrawnSC] from RDR2 where [DocEntry] = :docEntry";
                            PatchSQLQuery("TRCGetSOLFreight", TRCGetSOLFreightSql);
                        }
                        // Recording the current version makes the check above false on later
                        // connects, so rebuilding and patching run once per version.
                        SetSQLQueryLastModified(queryLastModified, currentDLLVersion);
                    }
                }
            }
            catch (Exception exConnection)
            {
                // The fallback replaces the error: when the secondary login succeeds, Connect
                // returns normally and the first exception is neither logged nor rethrown.
                if (bHasSecondSAPLogin)
                {
                    OpenConnection(true);
                    xmlResponse = xmlRequest;
                }
                else
                {
                    LogTrace("Connect() ERROR " + exConnection.Message);
                    LogException(exConnection);
                    throw exConnection;
                }
            }
            LogMethodEnded(_sCLASS_NAME, strMethodName);
            return xmlResponse;
        }
        
        /// <summary>
        /// Works on a deep clone, so the password parameters are replaced only in the copy. Both
        /// SAPPassword and DBPassword parameters are matched at any depth.
        /// </summary>
        private XmlNode EncryptPwdInXml(XmlNode xmlRequest)
        {
            XmlNode xmlRequestClone = xmlRequest.Clone();
            System.Xml.XmlNodeList xnlSAPPwd = xmlRequestClone.SelectNodes("descendant::Parameter[@Name='SAPPassword']|descendant::Parameter[@Name='DBPassword']");
            if (xnlSAPPwd != null)
            {
                foreach (System.Xml.XmlNode nSAPPwd in xnlSAPPwd)
                {
                    nSAPPwd.InnerText = Obdalia.Pub.Utils.EncryptDecrypt.Encrypt(nSAPPwd.InnerText);
                }
            }
            return xmlRequestClone;
        }
        /// <summary>
        /// Posts an empty logout to the server, then drops the session identifiers so that no later
        /// call presents the closed session.
        /// </summary>
        public override void Disconnect()
        {
            var request = WebRequest.Create(
            new Uri("https://" + _sSLServer + "/b1s/v1/Logout")) as HttpWebRequest;
            SendRequest(request, null, "POST");

            _sCurrentSessionGUID = null;
            _sCurrentRouteID = null;
        }

        /// <summary>
        /// Returns null at once when the request holds no Transaction element carrying a
        /// TransactionType attribute. Otherwise it returns the assembled status response, or null
        /// when no status was recorded.
        /// </summary>
        public override XmlNode ExportTransactions(XmlNode xmlRequest)
        {
            var strMethodName = "ExportTransactions()";
            LogMethodStarted(_sCLASS_NAME, strMethodName); ;
            XmlNode xmlResponse = null;
            LogTrace(string.Format("{0} xmlRequest : {1}", strMethodName, xmlRequest.OuterXml));
            if (xmlRequest.SelectSingleNode("//Transaction[@TransactionType]") == null)
            {
                LogMethodEnded(_sCLASS_NAME, strMethodName);
                return null;
            }

            LogTrace("TXN COUNT" + xmlRequest.SelectNodes("//Transaction[@TransactionType]").Count);
            // Cleared at the start of each export so statuses from a previous call are not written
            // into this response.
            _ResponseStatusList.Clear();

            // With two or more transactions the work goes to MultiThreadControler. The thread
            // limit comes from the "exportThreads" setting, which defaults to "1" and is passed as
            // a string.
            if (xmlRequest.SelectNodes("//Transaction[@TransactionType]").Count > 1)

            {
                MultiThreadControler controller = new MultiThreadControler(
                    _oConfigSettings.GetValue("exportThreads", "1"), //max threads
                    _ResponseStatusList,
                    _WarningMessageList,
                    GetPartnerLevelConfigSettings,
                    xmlRequest,
                    _oConfigSettings,
                    _LogMgr,
                    this.UpdateTransactionConfiguration,
                    RequestNextDocumentNumberMethod,
                    _useSemantic,
                    _sSemURL,
                    LogStr,
                    IntegrationCloudLogging,
                    LogTrace,
                    LogMethodStarted,
                    LogMethodEnded,
                    LogException,
                    _useSLForSAPSQL,
                    _doubleEscapeQuoteForSem
                    );


                // Workers append statuses in completion order, which is why the list is sorted by
                // the index each worker stamped on its status before the response is written.
                // Each worker is handed a request that holds its own transaction alone, as a single transaction comes.
                controller.RunMultiThreads(xmlRequest.SelectNodes("//Transaction[@TransactionType]").Cast<XmlNode>().Select((transaction, i) =>
                {
                    var request = new XmlDocument();
                    request.LoadXml(xmlRequest.OuterXml);
                    // Each lambda reloads the full request into a fresh document. Both queries
                    // match the same nodes in the same order, so index j lines up with the outer
                    // index i. Example: with three transactions, the worker for i = 1 keeps only
                    // the second one.
                    request.SelectNodes("//Transaction[@TransactionType]").Cast<XmlNode>().Where((other, j) => j != i).ToList().ForEach(other => other.ParentNode.RemoveChild(other));
                    return (XmlNode)request.DocumentElement;
                }).ToList());
                //re-assemble
                _ResponseStatusList = _ResponseStatusList.OrderBy(x => int.Parse(x.Index)).ToList();

                try
                {

                    //assemble and return xmlResponse Object
                    if (_ResponseStatusList.Count > 0)
                    {
                        // When no worker recorded a status, this is skipped and the method returns
                        // null.
                        xmlResponse = WriteFrameworkResponseXml(xmlRequest, XmlAttributeString.Xml.ToString(), _ResponseStatusList);
                        LogTrace("Response:" + xmlResponse.OuterXml);
                    }
                }
                catch (Exception)
                {
                    throw;
                }
            }
            else
            {
                // A single transaction runs on the calling thread. It gets index "0" and its own
                // fresh lock objects, and it receives the same status and warning lists, so its
                // results land in this instance's lists.
                SAPSub sub = new SAPSub()
                {
                    //Read only/precycled/precreated
                    _ResponseStatusList = _ResponseStatusList,
                    _oConfigSettings = _oConfigSettings,
                    _WarningMessageList = _WarningMessageList,
                    //Methods
                    GetPartnerLevelConfigSettings = GetPartnerLevelConfigSettings,
                    UpdateTransactionConfiguration = UpdateTransactionConfiguration,
                    RequestNextDocumentNumber = RequestNextDocumentNumberMethod,
                    _LogMgr = _LogMgr,
                    _sCurrentSessionGUID = _sCurrentSessionGUID,

                    _sDatabaseServer = _sDatabaseServer,
                    _sDatabaseUser = _sDatabaseUser,
                    _sDatabasePassword = _sDatabasePassword,
                    _sCompanyCode = _sCompanyCode,
                    _sUsername = _sUsername,
                    _sPassword = _sPassword,
                    _sSLServer = _sSLServer,
                    _sDBInsatnceNo = _sDBInsatnceNo,
                    _sXSURL = _sXSURL,
                    Index = "0",
                    UpdateLoc = new object(),
                    ResponseWriteLoc = new object(),
                    QueryLock = new object(),
                    _sSemURL = this._sSemURL,
                    _useSemantic = this._useSemantic,
                    _useSLForSAPSQL = this._useSLForSAPSQL,
                    _doubleEscapeQuoteForSem = this._doubleEscapeQuoteForSem,
                    LogStr = LogStr,
                    _IntegrationCloudLogging = IntegrationCloudLogging
                };

                //attach logging evets for worker thread
                sub.LogExceptionThread += new LogExceptionHandler(LogException);
                // These handlers send the worker's log calls back through this plugin's logging
                // methods.
                sub.LogMethodEndedThread += new LogMethodEndedHandler(LogMethodEnded);
                sub.LogMethodStartedThread += new LogMethodStartedHandler(LogMethodStarted);
                sub.LogTraceThread += new LogTraceHandler(LogTrace);
                // Given the whole request, because it holds only one matching transaction.
                sub.ExportTransactionsThread(xmlRequest);

                //re-assemble
                _ResponseStatusList = _ResponseStatusList.OrderBy(x => int.Parse(x.Index)).ToList();

                //assemble and return xmlResponse Object
                if (_ResponseStatusList.Count > 0)
                {
                    xmlResponse = WriteFrameworkResponseXml(xmlRequest, XmlAttributeString.Xml.ToString(), _ResponseStatusList);
                    LogTrace("Response:" + xmlResponse.OuterXml);
                }
            }

            LogMethodEnded(_sCLASS_NAME, strMethodName);
            return xmlResponse;
        }

        /// <summary>
        /// Builds the response through WriteFrameworkResponseXml, which calls WriteAddress to write
        /// the body. The exception is logged before it is rethrown to the caller.
        /// </summary>
        public override XmlNode GetAddressList(XmlNode xmlRequest)
        {
            const string Method_Name = "GetAddressList()";
            LogMethodStarted(_sCLASS_NAME, Method_Name);
            XmlNode xmlResponse;

            try
            {
                xmlResponse = WriteFrameworkResponseXml(xmlRequest, XmlAttributeString.Xml.ToString(), _ResponseStatusList, WriteAddress);
            }
            catch (Exception ex)
            {
                LogException(ex);
                throw ex;
            }
            LogMethodEnded(_sCLASS_NAME, Method_Name);

            return xmlResponse;
        }

        /// <summary>
        /// Request parameters are re-read here because the list call does not pass through
        /// Connect's parsing.
        /// </summary>
        private void WriteAddress(XmlNode xmlRequest, XmlTextWriter xmlWriter)
        {
            string strMethodName = "WriteAddress()";
            LogMethodStarted(_sCLASS_NAME, strMethodName);

            ReadRequestParams(xmlRequest);
            var url = $"https://{_sSLServer}/b1s/v1/BusinessPartners?$select=CardCode,CardType,BPAddresses";
            var sql = "&$filter=";
            // The comparison ignores case: "vendor" or "VENDOR" filters to cSupplier, and any
            // other partner type filters to cCustomer. Example: "Vendor" gives "&$filter=CardType
            // eq 'cSupplier'".
            if (_sPartnerType.ToUpper() == "VENDOR")
            {
                sql = string.Format("{0}CardType eq 'cSupplier'", sql);
            }
            else
            {
                sql = string.Format("{0}CardType eq 'cCustomer'", sql);
            }
            
            // The CardType condition already stands in the filter, so the match criterion on
            // CardCode is joined with "and".
            this.BuildSqlBasedOnMatchCriterial(ref sql, this._MatchCriteria, "CardCode", this.AddQuote(this._sMatchSearchString), this.AddQuote(this._sMatchRangeFromName), this.AddQuote(this._sMatchRangeToName), "and");
            
            if (!sql.Equals("&$filter="))
            {
                url += sql;
            }

            XElement xelementRoot = GetXElementBySL(url, "AddressList");
            if (xelementRoot != null)
            {
                xmlWriter.WriteStartElement("Partner");
                foreach (XElement xdoc in xelementRoot.Elements())
                {
                    foreach (XElement xItem in xdoc.Elements("BPAddresses"))
                    {
                        // Only addresses whose type is not bo_BillTo are written, so each
                        // partner's billing addresses are left out.
                        if (!xItem.Element("AddressType").Value.Equals("bo_BillTo"))
                        {
                            var iAdrsCode = xItem.Element("AddressName").Value.Trim();
                            // True means the address is dropped. Each case drops addresses that do
                            // not meet the criterion, so only matching ones are written. An empty
                            // search string, or a criterion outside the four cases, keeps every
                            // address.
                            bool bExMatchResult = false;

                            switch (_ExMatchCriteria)
                            {
                                case "STARTSWITH":
                                    if (!string.IsNullOrEmpty(_sExMatchSearchString) && !iAdrsCode.StartsWith(_sExMatchSearchString))
                                        bExMatchResult = true;
                                    break;
                                case "CONTAINS":
                                    if (!string.IsNullOrEmpty(_sExMatchSearchString) && !iAdrsCode.Contains(_sExMatchSearchString))
                                        bExMatchResult = true;
                                    break;
                                case "ENDSWITH":
                                    if (!string.IsNullOrEmpty(_sExMatchSearchString) && !iAdrsCode.EndsWith(_sExMatchSearchString))
                                        bExMatchResult = true;
                                    break;
                                case "RANGE":
                                    // Uses culture-sensitive string comparison and bounds the
                                    // range at both ends. Example: from "B" and to "D" keeps "C1"
                                    // and drops "A9" and "E2". An empty bound leaves that side
                                    // open.
                                    if ((!string.IsNullOrEmpty(_sExMatchRangeFromName.ToString()) && iAdrsCode.CompareTo(_sExMatchRangeFromName) < 0) ||
                                        (!string.IsNullOrEmpty(_sExMatchRangeToName.ToString()) && iAdrsCode.CompareTo(_sExMatchRangeToName) > 0))
                                        bExMatchResult = true;
                                    break;
                            }

                            if (!bExMatchResult)
                            {
                                // Each kept address becomes a Partner element nested inside the
                                // outer Partner element opened above. Every field element read
                                // below must be present in the address, or Value on a missing
                                // element throws.
                                xmlWriter.WriteStartElement("Partner");
                                xmlWriter.WriteElementString("CUSTNMBR", xdoc.Element("CardCode").Value.ToString().Trim());
                                // DISPLAYNAME repeats the card code, and ADDRESS3 below is always
                                // empty.
                                xmlWriter.WriteElementString("DISPLAYNAME", xdoc.Element("CardCode").Value.ToString().Trim());
                                xmlWriter.WriteElementString("ADRSCODE", iAdrsCode);

                                xmlWriter.WriteElementString("ADDRESS1", xItem.Element("Street").Value.ToString().Trim());
                                xmlWriter.WriteElementString("ADDRESS2", xItem.Element("Block").Value.ToString().Trim());
                                xmlWriter.WriteElementString("ADDRESS3", "".Trim());
                                xmlWriter.WriteElementString("CITY", xItem.Element("City").Value.ToString().Trim());
                                xmlWriter.WriteElementString("STATE", xItem.Element("State").Value.ToString().Trim());
                                xmlWriter.WriteElementString("ZIP", xItem.Element("ZipCode").Value.ToString().Trim());
                                xmlWriter.WriteElementString("COUNTRY", xItem.Element("Country").Value.ToString().Trim());
                                xmlWriter.WriteEndElement();
                            }
                        }
                    }
                }
                xmlWriter.WriteEndElement();
            }

            // The success status is added even when no result root came back and no Partner
            // element was written.
            _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Successful, "Address Successful", TransactionMode.List, ""));
            LogMethodEnded(_sCLASS_NAME, strMethodName);
            
        }

        /// <summary>
        /// Follows the same pattern as GetAddressList, with WriteItem writing the body.
        /// </summary>
        public override XmlNode GetItemList(XmlNode xmlRequest)
        {
            const string Method_Name = "GetItemList()";
            LogMethodStarted(_sCLASS_NAME, Method_Name);
            XmlNode xmlResponse;

            try
            {
                xmlResponse = WriteFrameworkResponseXml(xmlRequest, XmlAttributeString.Xml.ToString(), _ResponseStatusList, WriteItem);

            }
            catch (Exception ex)
            {
                LogException(ex);
                throw ex;
            }
            LogMethodEnded(_sCLASS_NAME, Method_Name);

            return xmlResponse;
        }

        private void WriteItem(XmlNode xmlRequest, XmlTextWriter xmlWriter)
        {
            string strMethodName = " WriteItem()";
            LogMethodStarted(_sCLASS_NAME, strMethodName);
            List<string> itemIdList = new List<string>();

            string sItemType = string.Empty;
            ReadRequestParams(xmlRequest);
            // Requests five fields. Only type, code, name and bar code are written out, so
            // ItemsGroupCode serves the filter request alone.
            string url = "https://" + _sSLServer + "/b1s/v1/Items?$select=ItemCode,ItemName,ItemType,BarCode,ItemsGroupCode";

            if (_sItemType != "ALL")
            {
                // Example: "LABOR" maps to itLabor and "TRAVEL" to itTravel. "ITEMS", a null value
                // or any other value falls to itItems, so only "ALL" skips the type filter.
                switch (_sItemType)
                {
                    case "LABOR":
                        sItemType = "itLabor";
                        break;
                    case "TRAVEL":
                        sItemType = "itTravel";
                        break;
                    case "ITEMS":
                    default:
                        sItemType = "itItems";
                        break;
                }
            } 
            var sql = "&$filter=";
            string anyWhereFilter = "";

            if(!string.IsNullOrEmpty(sItemType))
            {
                sql += String.Format("ItemType eq '{0}'", sItemType);
                // The connector for the match criteria is "and" once a type or group condition
                // stands in the filter; the item group filter below adds its own "and" separately.
                anyWhereFilter = "and";
            }
            if (!string.IsNullOrEmpty(_sItemGroupType))
            {
                // Single quotes are doubled before the name is placed in a quoted value. Example:
                // Raw 'A' becomes Raw ''A''.
                var itemGroupName = _sItemGroupType.Replace("'", "''");
                JArray jarrItemGroup;
                // The source is chosen in this order: the stored SQL query when SQL goes through
                // the service, then the XS endpoint when the semantic layer is off, otherwise the
                // semantic URL. The first of these flags wins over the second.
                if (_useSLForSAPSQL)
                {
                    var paramJo = new JObject();
                    var paramInJo = new JProperty("ParamList", "ItmsGrpNam='" + itemGroupName + "'");
                    paramJo.Add(paramInJo);
                    var queryResultJo = ExecuteSQLQuery("TRCGetItmGroupName", paramJo.ToString());
                    jarrItemGroup = GetSQLQueryJArrayByJO(queryResultJo);
                }
                else if (!_useSemantic)
                {
                    var xsUrlGetIG = _sXSURL + $"GetIGName(ItmsGrpNam='{itemGroupName}')/Results?$format=json";
                    jarrItemGroup = GetJArrayByXS(xsUrlGetIG);
                }
                else
                {
                    // _sSemURL is a format string. Its three slots receive the server, the query
                    // name and the parameter list.
                    var xsUrlGetIG = string.Format(_sSemURL, _sSLServer, "GetItmGroupName", $"ItmsGrpNam='{itemGroupName}'");
                    jarrItemGroup = GetJArrayBySL(xsUrlGetIG);
                }
                // When the group name matches nothing, no group condition is added and the
                // connector stays as it was. Only the first matching row's code is used.
                if (jarrItemGroup.Count > 0)
                {
                    var itemGroupCode = jarrItemGroup.Select(n => n["ItmsGrpCod"].ToString()).FirstOrDefault();
                    if (!sql.Equals("&$filter="))
                    {
                        sql += " and ";
                    }
                    // The group code is inserted without quotes. Example: type ITEMS with group
                    // code 105 gives "&$filter=ItemType eq 'itItems' and ItemsGroupCode eq 105".
                    sql += string.Format("ItemsGroupCode eq {0}", itemGroupCode);
                    anyWhereFilter = "and";
                }
            }
            // anyWhereFilter is empty when no type or group condition precedes the match
            // criterion, and "and" when one does.
            this.BuildSqlBasedOnMatchCriterial(ref sql, _MatchCriteria, "ItemCode", this.AddQuote(this._sMatchSearchString), this.AddQuote(this._sMatchRangeFromName), this.AddQuote(this._sMatchRangeToName), anyWhereFilter);
            // The filter is appended only when at least one condition was written after the
            // "&$filter=" prefix.
            if (!sql.Equals("&$filter="))
            {
                url = url + sql;
            }

            XElement xelementRoot = GetXElementBySL(url, "ItemList");
            if (xelementRoot != null)
            {
                xmlWriter.WriteStartElement("ITEM_IMPORT");

                foreach (XElement xdoc in xelementRoot.Elements())
                {
                    xmlWriter.WriteStartElement("ITEM");

                
                    xmlWriter.WriteElementString("ITEM_TYPE", xdoc.Element("ItemType").Value.ToString().Trim());
                    xmlWriter.WriteElementString("SAP_ITEM_NUMBER", xdoc.Element("ItemCode").Value.ToString().Trim());
                    xmlWriter.WriteElementString("DESCRIPTION",  xdoc.Element("ItemName").Value.ToString().Trim());
                    xmlWriter.WriteElementString("UPC", xdoc.Element("BarCode").Value.ToString().Trim());

                    xmlWriter.WriteEndElement();
                }
                xmlWriter.WriteEndElement();
            }

            // A success status is recorded even when the lookup returned no root and the response
            // holds no ITEM_IMPORT element.
            _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Successful, "Item Successful", TransactionMode.List, ""));
            LogMethodEnded(_sCLASS_NAME, strMethodName);

        }

        /// <summary>
        /// Uses the same WriteFrameworkResponseXml callback pattern as the address and item lists,
        /// with WritePartner writing the body. Any exception is logged and then rethrown.
        /// </summary>
        public override XmlNode GetPartnerList(XmlNode xmlRequest)
        {
            const string Method_Name = "GetPartnerList()";
            LogMethodStarted(_sCLASS_NAME, Method_Name);
            XmlNode xmlResponse;

            try
            {
                xmlResponse = WriteFrameworkResponseXml(xmlRequest, XmlAttributeString.Xml.ToString(), _ResponseStatusList,   WritePartner);
            }
            catch (Exception ex)
            {
                LogException(ex);
                throw ex;
            }
            LogMethodEnded(_sCLASS_NAME, Method_Name);

            return xmlResponse;
        }
    }
}
