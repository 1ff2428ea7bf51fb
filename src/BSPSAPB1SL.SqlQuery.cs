/*
 * Creates, updates, checks and runs stored SQL queries over the Service Layer's SQLQueries
 * endpoint, and reads or writes a version record in the U_TRC_CONFIGVALUES table. Every URL is
 * built from _sSLServer, and most calls go through CallSLApiGetJObj, which escapes the URL, sends
 * it through SendRequest and strips OData bookkeeping properties from the reply. Replies are then
 * handed back as a JObject, as a JArray of rows, or as an XElement built by Json.NET's JSON-to-XML
 * conversion. A second path, DoODataQuery, sends XS OData queries with the database credentials
 * and unwraps their "d"/"results" envelope. GetSQLQueryLastModified must run before
 * SetSQLQueryLastModified, because its result decides whether the record is created or replaced.
 * The nested wrapper classes turn document XML into typed header, shipment, order, line and
 * expense objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Obdalia.Int.Platform.BSPPlugin;


namespace Obdalia.Int.Platform.BSPSAPB1SL
{
    public partial class BSPSAPB1SL : BSPBasePlugin
    {
        #region SQL Query SQL
        /// <summary>
        /// Create SQL Query In SAP B1
        /// </summary>
        /// <param name="queryName"></param>
        /// <param name="sqlText"></param>
        private void CreateSQLQuery(string queryName, string sqlText)
        {
            const string sMETHOD_NAME = "CreateSQLQuery";

            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);
            
            // The collection URL takes no key; the new entry's key comes from the SqlCode in the
            // body.
            string secondURL = "https://" + _sSLServer + "/b1s/v1/SQLQueries";
            
            JObject joBody = new JObject();
            // SqlCode and SqlName both get queryName, so the entry can later be addressed as
            // SQLQueries('queryName') by the patch, check and execute methods.
            joBody.Add(new JProperty("SqlCode", queryName));
            joBody.Add(new JProperty("SqlName", queryName));
            joBody.Add(new JProperty("SqlText", sqlText));

            // Only a null reply counts as failure; when the reply is non-null its content is not
            // used.
            JObject result = CallSLApiGetJObj(secondURL, joBody.ToString(), "POST");
            if (result == null)
            {
                throw new Exception(string.Format("Create SQL Query {0} Failed.", queryName));
            }

            
            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
        }

        private void PatchSQLQuery(string queryName, string sqlText)
        {
            const string sMETHOD_NAME = "CreateSQLQuery";

            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);

            // Addresses the existing entry by its name in quotes, the same key that CreateSQLQuery
            // stored as SqlCode.
            string secondURL = "https://" + _sSLServer + "/b1s/v1/SQLQueries('" + queryName + "')";

            JObject joBody = new JObject();
            // SqlCode is left out of the body, so the entry keeps its key and only its name and
            // text are changed.
            joBody.Add(new JProperty("SqlName", queryName));
            joBody.Add(new JProperty("SqlText", sqlText));

            // This goes through SendDocumentRequest instead of CallSLApiGetJObj, and no reply is
            // inspected here.
            SendDocumentRequest(secondURL, joBody, "PATCH");       

            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
        }

        private bool CheckSQLQueryExist(string queryName)
        {
            // Stays false when SendRequest returns null without throwing.
            bool bExist = false;

            const string sMETHOD_NAME = "CheckSQLQueryExist";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);
            
            try
            {          
                System.Net.HttpWebRequest httpWebRequest = WebRequest.Create(new Uri("https://" + _sSLServer + "/b1s/v1/SQLQueries('" + queryName + "') ")) as System.Net.HttpWebRequest;
                // A GET on the entity with no body; any non-null reply means the query exists.
                if (SendRequest(httpWebRequest, null, "GET") != null)
                {
                    bExist = true;
                }
            }
            catch (Exception ex)
            {
                // Only this exact message text is treated as "not found"; any other exception,
                // including one with different wording for the same condition, is rethrown to the
                // caller.
                if (ex.Message == "No matching records found (ODBC -2028)")
                {
                    bExist = false;
                }
                else
                {
                    throw ex;
                }
            }
            
            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
            return bExist;
        }

        /// <summary>
        /// Execute SQL Queries
        /// </summary>
        /// <param name="queryName"></param>
        /// <param name="param"></param>
        /// <returns></returns>
        public JObject ExecuteSQLQuery(string queryName, string param)
        {
            const string sMETHOD_NAME = "ExecuteSQLQuery";

            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);

            // The /List action runs the stored query; param is sent unchanged as the POST body and
            // carries whatever parameter values the query needs.
            string secondURL = "https://" + _sSLServer + "/b1s/v1/SQLQueries('" + queryName + "')/List ";

            JObject result = CallSLApiGetJObj(secondURL, param, "POST");
            // A null reply raises an exception, so callers never receive null from this method.
            if (result == null)
            {
                throw new Exception(string.Format("Create SQL Query {0} Failed.", queryName));
            }

            result.Remove("odata.metadata");
            // Removes the echoed SQL text, so the caller gets the result properties (such as the
            // row array) without the query itself.
            result.Remove("SqlText");
            
            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);

            return result;
        }

        /// <summary>
        /// Execute SQL Queries By OFFSET
        /// </summary>
        /// <param name="queryName"></param>
        /// <param name="param"></param>
        /// <param name="sStartIndex"></param>
        /// <returns></returns>
        public JObject ExecuteSQLQueryByOFFSET(string queryName, string param, string sStartIndex)
        {
            const string sMETHOD_NAME = "ExecuteSQLQuery";

            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);

            // $top is the class page size and $skip is the caller's start index, passed through as
            // text. For example, a page size of 100 with sStartIndex "200" asks for rows 201 to
            // 300 of the result.
            string secondURL = string.Format("https://{0}/b1s/v1/SQLQueries('{1}')/List?$top={2}&$skip={3}", _sSLServer, queryName, _iCurrentDefaultPageSize, sStartIndex); 
                
            JObject result = CallSLApiGetJObj(secondURL, param, "POST");
            if (result == null)
            {
                throw new Exception(string.Format("Create SQL Query {0} Failed.", queryName));
            }

            // Same clean-up as ExecuteSQLQuery, so paged and unpaged results have the same shape.
            result.Remove("odata.metadata");
            result.Remove("SqlText");

            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);

            return result;
        }

        /// <summary>
        /// Get SQL Query XElement By JO
        /// </summary>
        /// <param name="jo"></param>
        /// <param name="headerNode"></param>
        /// <returns></returns>
        private XElement GetSQLQueryXElementByJO(JObject jo, string headerNode)
        {

            const string sMETHOD_NAME = "GetSQLQueryXElementByJO";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);
            
            XElement xResult = null;
            // Json.NET wraps the JSON under a root element named headerNode and turns each array
            // item into a repeated element named after its property. For example,
            // {"value":[{"A":1},{"A":2}]} with headerNode "X" becomes
            // <X><value><A>1</A></value><value><A>2</A></value></X>. jo must be non-null, because
            // it is serialized first.
            XmlDocument xDoc = JsonConvert.DeserializeXmlNode(jo.ToString(), headerNode);
            if (xDoc != null)
            {
                // Converts the XmlDocument into an XElement so callers can use LINQ to XML queries
                // such as Element("value").
                xResult = XElement.Load(new XmlNodeReader(xDoc));
            }

            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
            return xResult;
        }

        /// <summary>
        /// Get SQL Query JArray From JO
        /// </summary>
        /// <param name="jo"></param>
        /// <param name="arrName"></param>
        /// <returns></returns>
        private JArray GetSQLQueryJArrayByJO(JObject jo,string arrName="value") {

            const string sMETHOD_NAME = "GetSQLQueryJArrayByJO";

            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);

            // The default empty array is kept unless a non-empty token is found, so callers can
            // enumerate the result without a null check.
            JArray result = new JArray();
            if (jo != null && jo[arrName] != null && jo[arrName].Count() > 0) {
                // If the token exists but is not a JSON array, the as-cast yields null rather than
                // an empty array.
                result = jo[arrName] as JArray;
            }

            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);

            return result;
        }

        /// <summary>
        /// Runs a Service Layer GET and turns the reply into XML under headerNode, each row of
        /// "value" becoming a "value" element.
        /// </summary>
        private XElement GetXElementBySL(string cmd, string headerNode)
        {
            return GetSQLQueryXElementByJO(CallSLApiGetJObj(cmd, null, "GET"), headerNode);
        }

        /// <summary>
        /// Returns an empty JArray, never null, when the reply lacks arrName.
        /// </summary>
        private JArray GetJArrayBySL(string cmd, string arrName = "value")
        {
            return GetSQLQueryJArrayByJO(CallSLApiGetJObj(cmd, null, "GET"), arrName);
        }

        /// <summary>
        /// Runs an XS OData query; its rows come back as "results" elements under headerNode.
        /// </summary>
        private XElement GetXElementByXS(string cmd, string headerNode)
        {
            return GetQueryXElementByJO(DoODataQuery(cmd), headerNode);
        }

        private JArray GetJArrayByXS(string cmd)
        {
            // XS replies nest their rows as d.results. If the reply has no "d" object, the helper
            // receives null and returns an empty JArray.
            return GetSQLQueryJArrayByJO(DoODataQuery(cmd)["d"] as JObject, "results");
        }

        private JObject DoODataQuery(string cmd)
        {
            // The URL is escaped first, and the XS call authenticates with the database user and
            // password rather than the Service Layer session used by SendRequest.
            return B1SLSupport.DoODataQuery(EscapeUrl(cmd), _sDatabaseUser, _sDatabasePassword);
        }

        private XElement GetQueryXElementByJO(JObject jo, string headerNode)
        {
            // Unwraps the "d" envelope before conversion, so the XML root holds the payload
            // properties directly. The reply must contain a "d" object, because the helper
            // serializes what it is given.
            return GetSQLQueryXElementByJO(jo["d"] as JObject, headerNode);
        }

        /// <summary>
        /// Escapes the URL before use, then strips odata.metadata and odata.nextLink so callers see
        /// only the payload properties.
        /// </summary>
        private JObject CallSLApiGetJObj(string sUrl, string sBody = null, string sHttpMethod = "POST")
        {
            // The URL is escaped before the Uri is built, so callers pass raw text such as filters
            // containing spaces and quotes.
            var httpReq = WebRequest.Create(new Uri(EscapeUrl(sUrl))) as HttpWebRequest;
            JObject jResult = SendRequest(httpReq, sBody, sHttpMethod);
            // The null-conditional calls let a null reply pass through unchanged, so callers
            // decide how to handle it.
            jResult?.Remove("odata.metadata");
            jResult?.Remove("odata.nextLink");
            return jResult;
        }

        private void SetJObjectValue(JObject jo, string key, JToken value)
        {
            // The JObject indexer adds the key when it is missing and replaces the value when it
            // is present.
            jo[key] = value;
        }
        #endregion

        #region SQL Query Version
        /// <summary>
        /// Get SQL Query Last Modified
        /// </summary>
        /// <returns></returns>
        private Version GetSQLQueryLastModified() {

            const string sMETHOD_NAME = "GetSQLQueryLastModified()";

            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);

            // Filters the config table to the single parameter row named CreateSQLQueryVersion.
            string sRequest = "https://" + _sSLServer + "/b1s/v1/U_TRC_CONFIGVALUES?$filter=U_PrmName eq 'CreateSQLQueryVersion'";
            // Rows of the reply's "value" array become "value" elements under a ConfigValue root.
            XElement xVersion = GetXElementBySL(sRequest, "ConfigValue");
            string sVersion = xVersion.Element("value")?.Element("U_PrmValue")?.Value;

            Version result = string.IsNullOrEmpty(sVersion) ? new Version("0.0.0.0") : new Version(sVersion);
            LogTrace(string.Format("Last Modified by v.{0}", result));

            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);

            return result;

        }

        /// <summary>
        /// Set SQL Query Last Modified
        /// </summary>
        /// <returns></returns>
        private void SetSQLQueryLastModified(Version vLastModified,Version vCurrentAssembly)
        {

            const string sMETHOD_NAME = "SetSQLQueryLastModified()";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);

            // This fixed value is used as the record's Code, as its Name and as the key in the PUT
            // URL, so the POST and the later PUTs refer to the same row.
            int iCode = 14;

            string urlPatch = "https://" + _sSLServer + "/b1s/v1/U_TRC_CONFIGVALUES" + (vLastModified.ToString() == "0.0.0.0" ? string.Empty : string.Format("(Code='{0}')", iCode));
            string method = vLastModified.ToString() == "0.0.0.0" ? "POST" : "PUT";


            // The stored version is taken from the executing assembly; vCurrentAssembly is only
            // written to the trace.
            JObject joBody = new JObject() { { "Code", iCode }, { "Name", iCode }, { "U_PrmName", "CreateSQLQueryVersion" }, { "U_PrmValue", Assembly.GetExecutingAssembly().GetName().Version.ToString() } };

            // The reply is discarded and is not checked for null.
            CallSLApiGetJObj(urlPatch, joBody.ToString(), method);

            LogTrace(string.Format("Modified by: v.{0}", vCurrentAssembly));

            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
        }
        #endregion

        #region Header Field Adapter
        /// <summary>
        /// Header Field Adapter for IPP/OPP
        /// key: IPP/OPP
        /// value: SAP
        /// </summary>
        public static Dictionary<string, string> _dicHeaderFields = new Dictionary<string, string>() {
             { "VatSumFC", "VatSumFc" }
            ,{"DiscPrcnt","DiscountPercent"}
            ,{"DiscSumFC","TotalDiscountFC"}
            ,{"DiscSum","TotalDiscount"}
            ,{"DocCur","DocCurrency"}
            ,{"DocTotalFC","DocTotalFc"}
            ,{"Ref1","Reference1"}
            ,{"Ref2","Reference2"}
            ,{"GroupNum","GroupNumber"}
            ,{"SlpCode","SalesPersonCode"}
            ,{"TrnspCode","TransportationCode"}
            ,{"CntctCode","ContactPersonCode"}
            ,{"CreateDate","CreationDate"}
            ,{"TrackNo","TrackingNumber"}
            ,{"VatSumSy","VatSumSys"}
            ,{"DiscSumSy","TotalDiscountSC"}
            ,{"ReqDate","RequriedDate"}
            ,{"TotalExpFC","TotalEqualizationTaxFC"}
            ,{"TotalExpns","TotalEqualizationTax"}
            ,{"TotalExpSC","TotalEqualizationTaxSC"}
        };

        /// <summary>
        /// Line Field Adapter for IPP/OPP
        /// </summary>
        public static Dictionary<string, string> _dicLineFields = new Dictionary<string, string>()
        { {"Dscription","ItemDescription"}
            ,{"OpenQty","RemainingOpenQuantity"}
            ,{"unitMsr","MeasureUnit"}
            ,{"DiscPrcnt","DiscountPercent"}
            ,{"TrnsCode","ShippingMethod"}
            ,{"WhsCode","WarehouseCode"}
            ,{"CodeBars","BarCode"}
            ,{"VatPrcnt","TaxPercentagePerRow"}
            ,{"Hght1Unit","Hight1Unit"}
            ,{"Hght2Unit","Hight2Unit"}
            ,{"Wdth1Unit","Width1Unit"}
            ,{"Wdth2Unit","Width2Unit"}
            ,{"Length1","Lengh1"}
            ,{"Len1Unit","Lengh1Unit"}
            ,{"length2","Lengh2"}
            ,{"Len2Unit","Lengh2Unit"}
            ,{"VolUnit","VolumeUnit"}
            ,{"Wght1Unit","Weight1Unit"}
            ,{"PackQty","PackageQuantity"}
            ,{"ActDelDate","ActualDeliveryDate"}
            ,{"SVolume","SalesUnitVolume"}
            ,{"SVolUnit","SalesVolumeUnit"}
            ,{"SalUnitMsr","SalesUnit"}
            ,{"UomEntry","UoMEntry"}
            ,{"UomCode","UoMCode"}
            ,{"PickIdNo","PickListIdNumber"}
            ,{"BackOrdr","BackOrder"}
        };
        #endregion

        #region wrapper
        /// <summary>
        /// TxnHeader Wrapper
        /// </summary>
        internal class TxnHeader
        {
            /// <summary>
            /// Builds the header from one document element. DocEntry must be present, because its
            /// Value is read before any null check; every other missing element becomes an empty
            /// string. Properties not assigned here keep their defaults (null or false), apart from
            /// DocEntries, which starts as an empty list.
            /// </summary>
            public TxnHeader(XElement ele)
            {
                // DocEntry keeps only the part before the first '-', so "123-2" becomes "123".
                var DocEntryValue = ParseDraftId(ele.Element("DocEntry").Value);
                this.DocEntry = DocEntryValue;
                // InitialEntry and ConsolidatedDocEntry keep the raw text with any suffix, for
                // example "123-2".
                this.InitialEntry = ele.Element("DocEntry") == null ? "" : ele.Element("DocEntry").Value;
                this.ConsolidatedDocEntry = ele.Element("DocEntry") == null ? "" : ele.Element("DocEntry").Value;
                this.CustomerNo = ele.Element("CardCode") == null ? "" : ele.Element("CardCode").Value;
                this.PONum = ele.Element("U_TRC_PONm") == null ? "" : ele.Element("U_TRC_PONm").Value;
                this.DocNum = ele.Element("DocNum") == null ? "" : ele.Element("DocNum").Value;
                this.ConsoStoreNum = ele.Element("U_TRC_ConsSt") == null ? "" : ele.Element("U_TRC_ConsSt").Value;
                this.AsnType = ele.Element("U_TRC_ASNT") == null ? "" : ele.Element("U_TRC_ASNT").Value;
                this.TPL = ele.Element("U_TRC_3PL") == null ? "" : ele.Element("U_TRC_3PL").Value;
                this.PriceListName = ele.Element("PriceListName") == null ? "" : ele.Element("PriceListName").Value;
                this.BOLNum = ele.Element("U_TRC_BOL") == null ? "": ele.Element("U_TRC_BOL").Value;
                // These two flags are set explicitly to false here; the other option flags rely on
                // the bool default.
                this.bAddBOMPackagestoFather = false;
                this.ErrorDoc = false;
            }
            public string ConsolidatedDocEntry { get; set; }
            public string DocEntry { get; set; }
            public string TxnId { get; set; }
            public string DocDate { get; set; }
            /// <summary>
            /// Starts empty, so entries can be appended without a null check.
            /// </summary>
            public List<string> DocEntries { get; set; } = new List<string>();
            public string DocNum { get; set; }
            public string InitialEntry { get; set; }
            public string PONum { get; set; }
            public string ConsoStoreNum { get; set; }
            public string CustomerNo { get; set; }
            public string FatherCard { get; set; }
            public string AsnType { get; set; }
            public string TPL { get; set; }
            public string ConsolidatedBy { get; set; }
            public string PriceListName { get; set; }
            public string BOLNum { get; set; }
            public bool IncludeDraftConsolidation { get; set; }
            public bool IncludeComponents { get; set; }
            public bool ErrorDoc { get; set; }
            public bool bPrtnSetting { get; set; }
            public bool bExcludeSales { get; set; }
            public bool bExcludeProduction { get; set; }
            public bool bExcludeAssmebly { get; set; }
            public bool bExcludeTemplate { get; set; }
            public string sComponentOptions { get; set; }
            public bool bAddBOMPackagestoFather { get; set; }
            public bool bAddBOMPackagestoFatherForSalesKit { get; set; }
            public bool bIncludeInvPackage { get; set; }
            public bool bIncludeConsoBP { get; set; }
            public bool bSkipCalcBOMPrice { get; set; }
            public bool bCalcBOMTxDiscTtl { get; set; }

            #region private
            private string ParseDraftId(string sId)
            {
                // Values without a dash, including null, are returned unchanged. For "45-7-1",
                // Split gives ["45","7","1"] and "45" is returned with surrounding spaces trimmed.
                if (sId != null && sId.Contains('-'))
                {
                    string[] tmp = sId.Split('-');
                    {
                        if (tmp.Length >= 1)
                            return tmp[0].Trim();
                        else
                            return "";
                    }
                }
                else
                {
                    return sId;
                }
            }
            #endregion

        }



        internal class Shipment
        {
            public Shipment(XElement xOrder)
            {                
                // The wrapper properties are filled first. hDocEntry and the lists are assigned
                // afterward, so their values come from the lines below.
                FillObjectFromXElement<Shipment>(this, xOrder);
                // The null-conditional leaves hDocEntry null when the element has no DocEntry
                // child.
                hDocEntry = xOrder.Element("DocEntry")?.Value;

                // lstAsnOrder starts empty here; orders are not read from xOrder by this
                // constructor.
                lstAsnOrder = new List<ASNOrder>();
                lstAsnExpense = new List<AdditionalExpense>();

                // Each header-level expense is built with isLine false, so its taxes are read from
                // DocExpenseTaxJurisdictions children.
                foreach (XElement xExpense in xOrder.Elements("DocumentAdditionalExpenses"))
                {
                    AdditionalExpense asnExpense = new AdditionalExpense(xExpense, false);
                    lstAsnExpense.Add(asnExpense);
                }
            }

            public Dictionary<string,string> HeaderUDF { get; set; }
            public string hDocEntry { get; set; }
            public string U_TRC_SCAC { get; set; }
            public string U_TRC_CrPr { get; set; }
            public string U_TRC_BOL { get; set; }
            public string U_TRC_EDDt { get; set; }
            public string U_TRC_Rtng { get; set; }
            public string U_TRC_STTp { get; set; }
            public string U_TRC_PkTy { get; set; }
            public string U_TRC_GWGU { get; set; }
            public string U_TRC_CrTr { get; set; }
            public string U_TRC_TrIn { get; set; }
            public string U_TRC_VdrN { get; set; }
            public string U_TRC_TrMt { get; set; }
            public string U_TRC_PrGp { get; set; }
            public string ShipToCode { get; set; }
            public string U_TRC_Stat { get; set; }
            public string U_TRC_TmSh { get; set; }
            public string U_TRC_ASNT { get; set; }
            public bool isInvoice { get; set; }
            public string BPL_IDAssignedToInvoice { get; set; }
            public string BPLName { get; set; }
            public string VATRegNum { get; set; }
            public List<ASNOrder> lstAsnOrder { get; set; }
            public List<AdditionalExpense> lstAsnExpense { get; set; }
        }

        internal class AdditionalExpense
        {
            /// <summary>
            /// isLine selects which child elements hold the taxes: Shipment passes false for header
            /// expenses and ItemDetail passes true for line expenses.
            /// </summary>
            public AdditionalExpense(XElement xExpense, Boolean isLine=false)
            {
                FillObjectFromXElement<AdditionalExpense>(this, xExpense);
                // Assigned after FillObjectFromXElement, so the list holds exactly the tax
                // children found below, and stays empty when there are none.
                lstAsnExpenseTax = new List<ExpenseTax>();

                foreach (XElement xTax in xExpense.Elements(isLine ? "LineExpenseTaxJurisdictions" : "DocExpenseTaxJurisdictions"))
                {
                    ExpenseTax expTax = new ExpenseTax(xTax);
                    lstAsnExpenseTax.Add(expTax);
                }
            }

            public string ExpenseCode { get; set; }
            public string LineTotal { get; set; }
            public string LineTotalFC { get; set; }
            public string LineTotalSys { get; set; }
            public string PaidToDate { get; set; }
            public string PaidToDateFC { get; set; }
            public string PaidToDateSys { get; set; }
            public string Remarks { get; set; }
            public string DistributionMethod { get; set; }
            public string TaxLiable { get; set; }
            public string VatGroup { get; set; }
            public string TaxPercent { get; set; }
            public string TaxSum { get; set; }
            public string TaxSumFC { get; set; }
            public string TaxSumSys { get; set; }
            public string DeductibleTaxSum { get; set; }
            public string DeductibleTaxSumFC { get; set; }
            public string DeductibleTaxSumSys { get; set; }
            public string AquisitionTax { get; set; }
            public string TaxCode { get; set; }
            public string TaxType { get; set; }
            public string TaxPaid { get; set; }
            public string TaxPaidFC { get; set; }
            public string TaxPaidSys { get; set; }
            public string EqualizationTaxPercent { get; set; }
            public string EqualizationTaxSum { get; set; }
            public string EqualizationTaxFC { get; set; }
            public string EqualizationTaxSys { get; set; }
            public string TaxTotalSum { get; set; }
            public string TaxTotalSumFC { get; set; }
            public string TaxTotalSumSys { get; set; }
            public string BaseDocEntry { get; set; }
            public string BaseDocLine { get; set; }
            public string BaseDocType { get; set; }
            public string BaseDocumentReference { get; set; }
            public string LineNum { get; set; }
            public string LastPurchasePrice { get; set; }
            public string Status { get; set; }
            public string Stock { get; set; }
            public string TargetAbsEntry { get; set; }
            public string TargetType { get; set; }
            public string WTLiable { get; set; }
            public string DistributionRule { get; set; }
            public string Project { get; set; }
            public string DistributionRule2 { get; set; }
            public string DistributionRule3 { get; set; }
            public string DistributionRule4 { get; set; }
            public string DistributionRule5 { get; set; }
            public string LineGross { get; set; }
            public string LineGrossSys { get; set; }
            public string LineGrossFC { get; set; }
            public string ExternalCalcTaxRate { get; set; }
            public string ExternalCalcTaxAmount { get; set; }
            public string ExternalCalcTaxAmountFC { get; set; }
            public string ExternalCalcTaxAmountSC { get; set; }
            public string CUSplit { get; set; }
            public List<ExpenseTax> lstAsnExpenseTax { get; set; }
        }

        internal class ExpenseTax
        {
            public ExpenseTax(XElement xExpenseTax)
            {
                FillObjectFromXElement<ExpenseTax>(this, xExpenseTax);

            }
            public string JurisdictionCode { get; set; }
            public string JurisdictionType { get; set; }
            public string TaxAmount { get; set; }
            public string TaxAmountSC { get; set; }
            public string TaxAmountFC { get; set; }
            public string TaxRate { get; set; }
            public string DocEntry { get; set; }
            public string LineNumber { get; set; }
            public string RowSequence { get; set; }
            public string ExternalCalcTaxRate { get; set; }
            public string ExternalCalcTaxAmount { get; set; }
            public string ExternalCalcTaxAmountFC { get; set; }
            public string ExternalCalcTaxAmountSC { get; set; }

        }

        internal class ASNOrder
        {
            public ASNOrder(XElement xOrder)
            {

                FillObjectFromXElement<ASNOrder>(this, xOrder);
                lstAddresses = new List<XElement>();
                // The list always has three entries, in fixed order: index 0 ship-to, 1 bill-to, 2
                // ship-from. An entry is null when that address element is missing, so consumers
                // must check each one.
                lstAddresses.Add(xOrder.Element("ShipToAddress"));
                lstAddresses.Add(xOrder.Element("BillToAddress"));
                lstAddresses.Add(xOrder.Element("ShipFromAddress"));
            }

            public string DocEntry { get; set; }
            public string DocNum { get; set; }
            public string DocType { get; set; }
            public string DocDate { get; set; }
            public string DocDueDate { get; set; }
            public string CardCode { get; set; }
            public string NumAtCard { get; set; }
            public string VatPercent { get; set; }
            public string VatSum { get; set; }
            public string VatSumFC { get; set; }
            public string DiscPrcnt { get; set; }
            public string DiscSum { get; set; }
            public string DiscSumFC { get; set; }
            public string DocCur { get; set; }
            public string DocRate { get; set; }
            public string DocTotalFC { get; set; }
            public string Ref1 { get; set; }
            public string Ref2 { get; set; }
            public string Comments { get; set; }
            public string DocTime { get; set; }
            public string GroupNum { get; set; }
            public string PaymentGroupCode { get; set; }
            public string PaymentTermsGroupName { get; set; }
            public string TrackingNumber { get; set; }
            public string SlpCode { get; set; }

            public string TrnspCode { get; set; }
            public string CntctCode { get; set; }
            public string Confirmed { get; set; }
            public string TrackNo { get; set; }
            public string VatSumSy { get; set; }
            public string DiscSumSy { get; set; }
            public string CreateDate { get; set; }
            public string Volume { get; set; }
            public string VolUnit { get; set; }
            public string Weight { get; set; }
            public string WeightUnit { get; set; }
            public string TaxDate { get; set; }
            public string ReqDate { get; set; }
            public string CancelDate { get; set; }
            public string TotalExpns { get; set; }
            public string TotalExpFC { get; set; }
            public string TotalExpSC { get; set; }
            public string ShipToCode { get; set; }
            public string PayToCode { get; set; }
            public string Address2 { get; set; }
            public string Address { get; set; }
            public string TrnspName { get; set; }

            public string BPL_IDAssignedToInvoice { get; set; }
            public string BPLName { get; set; }
            public string VATRegNum { get; set; }
            public List<XElement> lstAddresses { get; set; }
            public List<Package> lstPackages { get; set; }
            public List<ItemDetail> lstItemDetails { get; set; }
            public Dictionary<string, string> HeaderUDF { get; set; }
        }


        internal partial class ItemDetail
        {

            public ItemDetail(XElement xPackDetail, XElement xLine)
            {
                XElement xitem = null;
                //if the line is packdetail
                if (xPackDetail != null)
                {
                    // The copy constructor deep-copies the pack-detail element, so adding the
                    // line's fields below never changes the caller's element.
                    xitem = new XElement(xPackDetail);
                    // Line elements that already have a parent are cloned by Add, so xLine is left
                    // intact. The merged element then holds both the pack-detail fields and the
                    // line fields.
                    xitem.Add(xLine.Elements());
                }
                else
                {
                    // With no pack detail, the line element is used directly. xLine must be
                    // non-null in both branches, because its expenses are read below.
                    xitem = xLine;                    
                }
                FillObjectFromXElement<ItemDetail>(this, xitem);

                //if InitialEntry is null,set the it same as DocEntry
                if (string.IsNullOrEmpty(InitialEntry))
                {
                    // InitialEntry takes precedence. For example, InitialEntry "57" with DocEntry
                    // "60" sets DocEntry to "57", while an empty InitialEntry with DocEntry "60"
                    // sets InitialEntry to "60".
                    InitialEntry = DocEntry;
                }
                else
                {
                    DocEntry = InitialEntry;
                }

                lstLots = new List<Lot>();
                lstExpense = new List<AdditionalExpense>();
                // Expenses are read from xLine rather than the merged element, and with isLine
                // true, so their taxes come from LineExpenseTaxJurisdictions.
                foreach (XElement xExpense in xLine.Elements("DocumentLineAdditionalExpenses"))
                {
                    AdditionalExpense lineAsnExpense = new AdditionalExpense(xExpense, true);
                    lstExpense.Add(lineAsnExpense);
                }
            }

            /// <summary>
            /// Default constructor
            /// </summary>
            private ItemDetail()
            {

            }

            public Dictionary<string, string> LineUDF { get; set; }
            /// <summary>
            /// Once the XML constructor finishes, InitialEntry and DocEntry hold the same value.
            /// </summary>
            public string InitialEntry { get; set; }
            public string DocEntry { get; set; }
            public string PackageNum { get; set; }
            public string ItemCode { get; set; }
            public string Quantity { get; set; }
            public string InventoryQuantity { get; set; }
            public string ObjType { get; set; }
            public string UomEntry { get; set; }
            public string unitMsr { get; set; }
            public string UnitsOfMeasurment { get; set; }
            public string LineNum { get; set; }
            public string BaseEntry { get; set; }
            public string BaseType { get; set; }
            public string BaseLine { get; set; }
            public string BaseDocNum { get; set; }
            public string Dscription { get; set; }
            public string ShipDate { get; set; }
            public string OpenQty { get; set; }
            public string Price { get; set; }
            public string Rate { get; set; }
            public string DiscPrcnt { get; set; }
            public string VendorNum { get; set; }
            public string SerialNum { get; set; }
            public string TrnsCode { get; set; }
            public string WhsCode { get; set; }
            public string CodeBars { get; set; }
            public string VatPrcnt { get; set; }
            public string Length1 { get; set; }
            public string Len1Unit { get; set; }
            public string length2 { get; set; }
            public string Len2Unit { get; set; }
            public string Width1 { get; set; }
            public string Wdth1Unit { get; set; }
            public string Width2 { get; set; }
            public string Wdth2Unit { get; set; }
            public string Height1 { get; set; }
            public string Hght1Unit { get; set; }
            public string Height2 { get; set; }
            public string Hght2Unit { get; set; }
            public string Weight1 { get; set; }
            public string Wght1Unit { get; set; }
            public string Weight2 { get; set; }
            public string Wght2Unit { get; set; }
            public string PackQty { get; set; }
            public string ShipToCode { get; set; }
            public string ActDelDate { get; set; }
            public string TreeType { get; set; }
            public string Father { get; set; }
            public string FatherType { get; set; }
            public string SVolume { get; set; }
            public string SVolUnit { get; set; }
            public string SalUnitMsr { get; set; }
            public string OrderedQuantity { get; set; }

            public string UomEntry2 { get; set; }
            public string UomCode { get; set; }
            public string UomCode2 { get; set; }
            public string PickIdNo { get; set; }
            public string U_TRC_PkSz { get; set; }
            public string U_TRC_PUOM { get; set; }
            public string U_TRC_InPk { get; set; }

            public string SubCatNum { get; set; }
            public string Factor1 { get; set; }
            public string Factor2 { get; set; }
            public string Factor3 { get; set; }
            public string Factor4 { get; set; }
            public string TaxStatus { get; set; }
            public string TaxCode { get; set; }
            public string TaxType { get; set; }
            public string DeferrTax { get; set; }
            public string TaxPerUnit { get; set; }
            public string TotalInclTax { get; set; }
            public string TaxOnly { get; set; }

            public string TaxDistSum { get; set; }
            public string TaxDistSFC { get; set; }
            public string TaxDistSSC { get; set; }
            public string PostTax { get; set; }
            public string TaxRelev { get; set; }
            public string ItmTaxType { get; set; }

            public string SalPackUn { get; set; }
            public string SalPackMsr { get; set; }
        }

        #endregion
    }
}
