/*
 * Connects to the Service Layer over HTTP, reads query results through one of three paths chosen
 * by the flags _useSLForSAPSQL and _useSemantic, and routes each inbound transaction to the
 * matching document writer. Every call goes through CallSLApiGetJObj or SendDocumentRequest into
 * SendRequest, which shares the session cookie (_sCurrentSessionGUID) and route id
 * (_sCurrentRouteID) held on the instance. Connect must run before any request so that SendRequest
 * has a session to send, and Disconnect clears both values afterwards. The helpers in the second
 * half copy address, date, boolean and default values from the request XML into JSON documents and
 * check shipped quantities against open quantities.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Obdalia.Int.Platform.BSPPlugin;


namespace Obdalia.Int.Platform.BSPSAPB1SL
{
    public partial class SAPSub
    {
        #region Query methods
        /// <summary>
        /// cmd must hold a {0} placeholder for the filter. Values are joined as "field eq 'v1' or
        /// field eq 'v2'…" (quoted only when filterType is "string", case-insensitive) until the
        /// query string after "?" would pass 2048 characters. Each full batch is run through
        /// GetXElementBySL, and the child elements of later batches are appended to the first
        /// batch's root. The caller's list is emptied by this method. If the list is empty on
        /// entry, null is returned.
        /// </summary>
        private XElement GetXElementBySLWithLongFilter(string cmd, string headerNode, string filterField, string filterType, List<string> lstFilterValues)
        {
            string sMethodName = "GetXElementBySLWithLongFilter";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            XElement result = null;
            string curFilter = string.Empty;
            while(lstFilterValues.Count > 0)
            {
                string temp = curFilter;
                string filterValue = lstFilterValues.FirstOrDefault();
                if (string.IsNullOrEmpty(curFilter))
                {
                    temp = string.Format(filterType.ToLower() == "string" ? "{0} eq '{1}'" : "{0} eq {1}", filterField, filterValue);
                }else
                {
                    temp = temp + " or " + string.Format(filterType.ToLower() == "string" ? "{0} eq '{1}'" : "{0} eq {1}", filterField, filterValue);
                }

                string newCMD = string.Format(cmd, temp);
                // When "?" is absent, IndexOf gives -1, so the whole command is measured.
                if (newCMD.Substring(newCMD.IndexOf("?") + 1).Length > 2048)
                {
                    // The value that overflowed is not removed here, so the next pass starts a
                    // fresh filter with it.
                    newCMD = string.Format(cmd, curFilter);
                    XElement curResult = GetXElementBySL(newCMD, headerNode);
                    if (result == null)
                    {
                        result = curResult;
                    }else
                    {
                        result.Add(curResult.Elements());
                    }
                    curFilter = string.Empty;
                }else
                {
                    // Only a value that fits is committed and removed. Remove drops the first
                    // equal entry, which is the one FirstOrDefault just read, so duplicate values
                    // each become their own term.
                    curFilter = temp;
                    lstFilterValues.Remove(filterValue);
                }
            }

            // Sends the last partial batch that never reached the length limit.
            if (!string.IsNullOrEmpty(curFilter))
            {
                string newCMD = string.Format(cmd, curFilter);
                XElement curResult = GetXElementBySL(newCMD, headerNode);
                if (result == null)
                {
                    result = curResult;
                }else
                {
                    result.Add(curResult.Elements());
                }
            }

            LogMethodEnded(_sCLASS_NAME, sMethodName);
            return result;
        }

        /// <summary>
        /// Returns an empty JArray, not null, when the reply is missing, lacks arrName, or has no
        /// items.
        /// </summary>
        private JArray GetJArrayBySL(string cmd, string arrName = "value")
        {
            string sMethodName = "GetJArrayBySL";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            JArray jResults = new JArray();
            JObject xObj = CallSLApiGetJObj(cmd, null, "GET");
            if(xObj != null && xObj[arrName] != null && xObj[arrName].Count() > 0)
            {
                jResults = xObj[arrName] as JArray;
            }

            LogMethodEnded(_sCLASS_NAME, sMethodName);
            return jResults;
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
        /// Runs an XS OData query; its rows come back as "results" elements under headerNode.
        /// </summary>
        private XElement GetXElementByXS(string cmd, string headerNode)
        {
            return GetQueryXElementByJO(DoODataQuery(cmd), headerNode);
        }

        /// <summary>
        /// XS OData replies wrap their rows as d.results, so the "d" object is unwrapped first.
        /// </summary>
        private JArray GetJArrayByXS(string cmd)
        {
            return GetSQLQueryJArrayByJO(DoODataQuery(cmd)["d"] as JObject, "results");
        }

        /// <summary>
        /// The command is escaped before it is sent, and the database credentials from Connect are
        /// passed along with it.
        /// </summary>
        private JObject DoODataQuery(string cmd)
        {
            return B1SLSupport.DoODataQuery(EscapeUrl(cmd), _sDatabaseUser, _sDatabasePassword);
        }

        /// <summary>
        /// Unwraps the OData "d" envelope before converting, unlike GetSQLQueryXElementByJO, which
        /// takes the object as it is.
        /// </summary>
        private XElement GetQueryXElementByJO(JObject jo, string headerNode)
        {
            return GetSQLQueryXElementByJO(jo["d"] as JObject, headerNode);
        }

        private XElement GetSQLQueryXElementByJO(JObject jo, string headerNode)
        {
            return B1SLSupport.ToXElement(jo, headerNode);
        }

        /// <summary>
        /// Returns an empty JArray, never null, when the object, the property or its contents are
        /// missing.
        /// </summary>
        private JArray GetSQLQueryJArrayByJO(JObject jo, string arrName = "value")
        {
            return jo != null && jo[arrName] != null && jo[arrName].Count() > 0 ? jo[arrName] as JArray : new JArray();
        }
        
        #endregion

        #region Use SL methods

        /// <summary>
        /// Escapes the URL before use, then strips odata.metadata and odata.nextLink so callers see
        /// only the payload properties.
        /// </summary>
        private JObject CallSLApiGetJObj(string sUrl, string sBody = null, string sHttpMethod = "POST")
        {
            string sMethodName = "CallSLApiGetJObj()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            // The default method is POST, so query callers pass "GET" explicitly.
            var httpReq = WebRequest.Create(new Uri(EscapeUrl(sUrl))) as HttpWebRequest;
            
            JObject jResult = SendRequest(httpReq, sBody, sHttpMethod);

            if (jResult != null)
            {
                // Without odata.nextLink, callers see only the first page, whose size is set by
                // the Prefer header in SendRequest.
                jResult.Remove("odata.metadata");
                jResult.Remove("odata.nextLink");
            }

            LogMethodEnded(_sCLASS_NAME, sMethodName);
            return jResult;
        }

        /// <summary>
        /// Sets the headers, sends the body, and records any ROUTEID cookie for later calls. It
        /// returns the parsed JSON reply, or null when the reply body is empty. On an HTTP error it
        /// reads the error body and throws an Exception whose message is the text after "value" : ,
        /// with quotes and carriage returns removed.
        /// </summary>
        public JObject SendRequest(HttpWebRequest httpReq, string sBody, string sHttpMethod)
        {
            string sMethodName = "SendRequest()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            JObject jResult = null;

            try
            {
                HttpWebResponse xWebResponse = null;
                if (httpReq != null)
                {
                    httpReq.Accept = "application/json;odata=minimalmetadata";
                    httpReq.KeepAlive = true;
                    httpReq.ServicePoint.Expect100Continue = false;
                    httpReq.AllowAutoRedirect = true;
                    httpReq.ContentType = "application/json;odata=minimalmetadata;charset=utf8";

                    httpReq.Timeout = 10000000;
                    // These ServicePointManager settings are process-wide and affect every request
                    // made afterwards, not just this one.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    ServicePointManager.DefaultConnectionLimit = Int32.MaxValue;

                    // Sends B1SESSION from Connect, plus the stored "ROUTEID=..." pair when one
                    // was captured, so requests stay on the same session and route.
                    if (!string.IsNullOrEmpty(_sCurrentSessionGUID))
                    {
                        string cookieString = "B1SESSION=" + _sCurrentSessionGUID;
                        if (!string.IsNullOrEmpty(_sCurrentRouteID))
                        {
                            cookieString += "; " + _sCurrentRouteID;
                        }

                        httpReq.Headers.Add("Cookie", cookieString);
                    }

                    // Method and all headers are set before GetRequestStream is called, because
                    // HttpWebRequest does not allow headers to be changed once the body stream is
                    // open.
                    httpReq.Method = sHttpMethod;
                    httpReq.Headers.Add("Prefer", "odata.maxpagesize=" + _iCurrentDefaultPageSize);
                    // gzip is requested by hand and no automatic decompression is set, so both the
                    // success and error paths check ContentEncoding and unzip the reply
                    // themselves.
                    httpReq.Headers.Add("Accept-Encoding", "gzip");

                    if (!string.IsNullOrEmpty(sBody))
                    {
                        using (var streamWriter = new StreamWriter(httpReq.GetRequestStream()))
                        {
                            streamWriter.Write(sBody);
                            streamWriter.Flush();
                        }
                    }
                    BuildRequestStringContent(httpReq);

                    LogTrace(string.Format("REQ {0}({1}) BODY({2})", sHttpMethod, httpReq.RequestUri, sBody));

                    xWebResponse = httpReq.GetResponse() as HttpWebResponse;

                    string sSetCookie = xWebResponse.GetResponseHeader("Set-Cookie");

                    if (!string.IsNullOrEmpty(sSetCookie))
                    {
                        // Keeps "ROUTEID=value" up to the next semicolon. Without a semicolon
                        // after it, the stored route becomes empty. A ROUTEID at position 0 is not
                        // captured, because the check is > 0.
                        int iRouteIDIndex = sSetCookie.IndexOf("ROUTEID=");
                        if (iRouteIDIndex > 0)
                        {
                            string sRouteCookie = sSetCookie.Substring(iRouteIDIndex);
                            int iIndexofSemicoln = sRouteCookie.IndexOf(";");
                            _sCurrentRouteID = iIndexofSemicoln > 0 ? sRouteCookie.Substring(0, iIndexofSemicoln) : string.Empty;
                        }

                    }


                    LogTrace(string.Format("RESP STATUS({0}) ENCODING ({1})", xWebResponse.StatusCode, xWebResponse.ContentEncoding));

                    if (xWebResponse.ContentEncoding.ToLower().Contains("gzip"))
                    {
                        using (GZipStream stream = new GZipStream(xWebResponse.GetResponseStream(), CompressionMode.Decompress))
                        {
                            using (StreamReader reader = new StreamReader(stream))
                            {
                                string body = reader.ReadToEnd();

                                if (!string.IsNullOrEmpty(body))
                                {
                                    jResult = JObject.Parse(body);
                                }
                            }
                        }
                    }
                    else
                    {
                        Stream xResponseDataPart = xWebResponse.GetResponseStream();
                        string sResDataResult = new StreamReader(xResponseDataPart).ReadToEnd();
                        if (!string.IsNullOrEmpty(sResDataResult))
                        {
                            jResult = JObject.Parse(sResDataResult);
                        }
                    }
                }
                else
                {
                    throw new Exception("Failed to intercept the sending request");
                }
            }
            catch (WebException exOnSring)
            {
                LogTrace(string.Format("ERROR WHEN {0}({1}) BODY({2})", sHttpMethod, httpReq.RequestUri, sBody));

                HttpWebResponse xResponseOnString = exOnSring.Response as HttpWebResponse;
                if (xResponseOnString != null)
                {
                    string response = string.Empty;

                    LogTrace("RESP ENCODING " + xResponseOnString.ContentEncoding);

                    if (xResponseOnString.ContentEncoding.ToLower().Contains("gzip"))
                    {
                        using (GZipStream stream = new GZipStream(xResponseOnString.GetResponseStream(), CompressionMode.Decompress))
                        {
                            using (StreamReader reader = new StreamReader(stream))
                            {
                                response = reader.ReadToEnd();
                            }
                        }
                    }else
                    {
                        response = new StreamReader(xResponseOnString.GetResponseStream()).ReadToEnd();
                    }

                    LogTrace(response);

                    // Matches from "value" : to the end of that line. For example, "value" : "Item
                    // not found", becomes Item not found, once the quotes are stripped.
                    string strMatchPattern = "\"value\" : .*";

                    string sRes = Regex.Match(response, strMatchPattern).Value;

                    if (string.IsNullOrEmpty(sRes))
                    {
                        throw new Exception("Error occured in SendRequest(), check log file for detail.");
                    }
                    else
                    {
                        throw new Exception(sRes.Replace("\"value\" : ", "").Replace("\"", "").Replace("\r", ""));
                    }

                }
                // Reached only when the WebException carries no HTTP response, such as a
                // connection failure.
                throw exOnSring;

            }
            catch (Exception ex)
            {
                throw;
            }

            LogMethodEnded(_sCLASS_NAME, sMethodName);
            return jResult;
        }

        /// <summary>
        /// Formats one line as "name : value\n".
        /// </summary>
        string CreateHeaderItem(string strName, string strValue)
        {
            return string.Format("{0} : {1}\n", strName, strValue);
        }

        private void BuildRequestStringContent(HttpWebRequest request)
        {
            StringBuilder strRequest = new StringBuilder();
            strRequest.Clear();
            if (request != null)
            {
                strRequest.Append(CreateHeaderItem("Method", request.Method.ToString()));
                strRequest.Append(CreateHeaderItem("RequestUri", request.RequestUri.ToString()));
                strRequest.Append(CreateHeaderItem("Accept", request.Accept));
                strRequest.Append(CreateHeaderItem("Keep-Alive", request.KeepAlive.ToString()));
                strRequest.Append(CreateHeaderItem("ContentType", request.ContentType));
                strRequest.Append(CreateHeaderItem("ContentLength", request.ContentLength.ToString()));
                strRequest.Append(CreateHeaderItem("Connection", request.Connection));
                strRequest.Append(CreateHeaderItem("UserAgent", request.UserAgent));
                strRequest.Append(CreateHeaderItem("Timeout", request.Timeout.ToString()));
                strRequest.Append(CreateHeaderItem("ProtocolVersion", request.ProtocolVersion.ToString()));
                strRequest.Append(CreateHeaderItem("Cookie", request.Headers["Cookie"]));
                strRequest.Append(CreateHeaderItem("Prefer", request.Headers["Prefer"]));

                strRequest.Append("\n\n");
            }

        }
        #endregion

        #region Write Transactions

        /// <summary>
        /// Reads the calculation-view separator before exporting. The override flag is true only
        /// when a separator other than "_" is configured. The returned node is always null.
        /// </summary>
        public XmlNode ExportTransactionsThread(XmlNode xmlRequest)
        {
            string sMethodName = "ExportTransactionsThread()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            _sCalcSeparator = _oConfigSettings.GetValue("CALCULATIONVIEWSEPARATOR");
            _bOverrideSeparator = !(string.IsNullOrEmpty(_sCalcSeparator) || _sCalcSeparator == "_");
            XmlNode xmlReturn = null;

            try
            {
                LogTrace(string.Format("{0} xmlRequest : {1}", sMethodName, xmlRequest.OuterXml));
                DoExportTxns(xmlRequest);
            }
            catch (Exception ex)
            {
            }


            LogMethodEnded(_sCLASS_NAME, sMethodName);
            return xmlReturn;
        }

        private void DoExportTxns(XmlNode xmlRequest)
        {
            string sMethodName = "DoExportTxns()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            try
            {

                // The type comes from the TransactionType attribute of the first Transaction
                // element anywhere in the request. A missing element or attribute raises a null
                // reference, which is logged below.
                string documentType = xmlRequest.SelectSingleNode(string.Format("//{0}", "Transaction")).Attributes["TransactionType"].Value;

                // Comparisons are case-insensitive. "Purchase Order" must match exactly, so
                // "Purchase Order Change" falls through to its own StartsWith branch further down.
                // A type that matches no branch does nothing.
                if (documentType.ToUpper() == "Purchase Order".ToUpper())
                {
                    int iITPDocEntry = -1, iDocEntry = -1;
                    // CreateCustomer takes the request by ref and may change it, so the special
                    // lines are read from the updated XML.
                    CreateCustomer(ref xmlRequest);
                    List<XmlNode> xylDropShipLines = GetSpecialLines(xmlRequest);

                    LogTrace("After Create Customer:" + xmlRequest.OuterXml);

                    XmlNode xyCreateBlanketAgreement = xmlRequest.SelectSingleNode("descendant::CreateBlanketAgreement");
                    // A blanket agreement is created only when CreateBlanketAgreement holds
                    // exactly "Y". Any other text, or no element at all, creates a sales document.
                    if (xyCreateBlanketAgreement == null || !xyCreateBlanketAgreement.InnerText.Equals("Y"))
                    {
                        bool bIs818 = false;
                        JObject jITP = CreateSalesDocument(xmlRequest, ref iITPDocEntry, ref iDocEntry, ref bIs818, xylDropShipLines);
                        // The setting is normalised by removing spaces and upper-casing it, so
                        // "Sales Order" compares equal to "SALESORDER". bIs818 is set by
                        // CreateSalesDocument and selects the settings for that variant.
                        string docType = _oConfigSettings.GetValue("CreatePOas", "SALESORDER", bIs818).Replace(" ", string.Empty).ToUpper();
                        // _bDropShip is set by ProcessAddress when DropShipCode is EDIDROP. All
                        // three conditions must hold before a drop-ship purchase order is created
                        // from the sales document's entries.
                        if (_bDropShip && docType == "SALESORDER" && _oConfigSettings.GetBoolValue("CreateDropShipPO", false, bIs818))
                        {
                            // DropShip flow: creating PO
                            CreateDropShipPurchaseOrder(xmlRequest, iITPDocEntry, iDocEntry, bIs818, jITP);
                        }
                    }
                    else
                    {
                        CreateBlanketAgreement(xmlRequest);
                    }
                }
                else if (documentType.ToUpper() == "Purchase Order Acknowledgement".ToUpper())
                {
                    UpdatePurchaseOrder(xmlRequest);
                }
                else if (documentType.ToUpper().StartsWith("WAREHOUSE SHIPPING ADVICE"))
                {
                    CreateShipment(xmlRequest, documentType);
                }
                else if (documentType.ToUpper().StartsWith("ADVANCE SHIP NOTICE"))
                {
                    CreateShipment(xmlRequest, documentType);
                }
                else if (documentType.ToUpper() == "AR Invoice".ToUpper())
                {
                    CreateARInvoice(xmlRequest, documentType);
                }
                else if (documentType.ToUpper().StartsWith("Invoice".ToUpper()))
                {
                    CreateAPInvoice(xmlRequest, documentType);
                }
                else if (documentType.ToUpper().StartsWith("Purchase Order Change".ToUpper()))
                {
                    UpdateDocument(xmlRequest);
                }
                else if (documentType.ToUpper().StartsWith("Warehouse Stock Transfer Receipt Advice".ToUpper()))
                {
                    CreateInventoryTransfer(xmlRequest);
                }
    
            }
            catch (Exception ex1)
            {
                LogException(ex1);
                throw ex1;
            }

            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        /// <summary>
        /// Passes this worker's ThreadName with every entry, as do LogMethodEnded, LogTrace and
        /// LogException.
        /// </summary>
        private void LogMethodStarted(string sFullClassName, string sMethodName, params object[] args)
        {
            LogMethodStartedThread(sFullClassName, sMethodName, ThreadName, args);
        }

        private void LogMethodEnded(string sFullClassName, string sMethodName, params object[] args)
        {
            LogMethodEndedThread(sFullClassName, sMethodName, ThreadName, args);
        }

        /// <summary>
        /// Reports the warnings gathered while the document was written as warning statuses of
        /// that document, then empties the list.
        /// </summary>
        private void WriteDocWarningMessage(List<string> lstWarnings, string sTransactionType, string sDocEntry, string sDocNum)
        {
            foreach (string sWarning in lstWarnings)
            {
                _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Warning, sWarning, TransactionMode.Export, sTransactionType, sDocEntry, sDocNum, Index));
            }
            lstWarnings.Clear();
        }

        /// <summary>
        /// Opens this worker's own Service Layer session with the connection settings held in
        /// the global configuration.
        /// </summary>
        public void Connect(XmlNode xmlRequest)
        {
            string sMethodName = "Connect()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            _sSLServer = _oConfigSettings.GetValue("SLSERVER");
            _sCompanyCode = _oConfigSettings.GetValue("SAPDATABASE");
            _sUsername = _oConfigSettings.GetValue("SAPUSERNAME");
            _sPassword = _oConfigSettings.GetValue("SAPPASSWORD");
            _sDatabaseServer = _oConfigSettings.GetValue("DatabaseURL");
            _sDatabaseUser = _oConfigSettings.GetValue("DBUserName");
            _sDatabasePassword = _oConfigSettings.GetValue("DBPassword");
            _sDBInsatnceNo = _oConfigSettings.GetValue("DBInstanceNO");
            // The XS OData base URL is built from the database server and the configured instance
            // number; GetXElementByXS and GetJArrayByXS use it.
            _sXSURL = "https://" + _sDatabaseServer + ":43" + _sDBInsatnceNo + "/sap/sbo/TRC/odata/context.xsodata/";
            JObject jLogin = new JObject(new JProperty("CompanyDB", _sCompanyCode), new JProperty("UserName", _sUsername), new JProperty("Password", _sPassword));
            // Login is a POST with no session cookie yet. The returned SessionId becomes the
            // B1SESSION cookie for every later request. A reply without SessionId raises a null
            // reference.
            _sCurrentSessionGUID = CallSLApiGetJObj("https://" + _sSLServer + "/b1s/v1/Login", jLogin.ToString())["SessionId"].ToString();
            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        /// <summary>
        /// Logs out with the current cookie, then clears the session and route so later requests go
        /// out without a cookie.
        /// </summary>
        public void Disconnect()
        {
            CallSLApiGetJObj("https://" + _sSLServer + "/b1s/v1/Logout");
            _sCurrentSessionGUID = null;
            _sCurrentRouteID = null;
        }

        private void LogTrace(string sMessage)
        {
            LogTraceThread(sMessage, ThreadName);
        }


        private void LogException(Exception ex)
        {
            LogExceptionThread(ex, ThreadName);
        }

        /// <summary>
        /// Doubles single quotes for use inside quoted query values, so O'Neil becomes O''Neil. On
        /// the semantic path with _doubleEscapeQuoteForSem set, each quote becomes four
        /// (O''''Neil), because that value is quoted twice. Null input gives an empty string.
        /// </summary>
        private string EscapeCharacter(string sValue, bool bUseSemantic = false)
        {
            string sResult = string.Empty;
            if (sValue != null)
            {
                if(bUseSemantic && _doubleEscapeQuoteForSem)
                {
                    sResult = sValue.Replace("'", "''''");
                }else
                {
                    sResult = sValue.Replace("'", "''");
                }
            }
            return sResult;
        }

        private string EscapeUrl(string cmd)
        {
            // % is replaced first so the %xx codes added by the later replacements are not escaped
            // again. For example, "a+b%" becomes "a+b%25" and then "a%2bb%25".
            return cmd.Replace("%", "%25").Replace("#", "%23").Replace("+", "%2b").Replace("\\", "%5c");
        }

        /// <summary>
        /// Adds the key when it is absent and replaces the value when it is present, so it never
        /// fails on an existing key.
        /// </summary>
        private void SetJObjectValue(JObject jo, string key, JToken value)
        {
            if (jo[key] == null)
            {
                jo.Add(key, value);
            }
            else
                jo[key] = value;
        }


        /// <summary>
        /// Serialises the document to compact JSON and adds the OData version headers before
        /// handing off to SendRequest.
        /// </summary>
        JObject SendDocumentRequest(string strRequstCmd, JObject oDocument, string sendMethod, bool bDeleteLine = false)
        {

            string sMethodName = "SendDocumentRequest()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            StringWriter strWriter = new StringWriter();
            JsonWriter writer = new JsonTextWriter(strWriter);
            oDocument.WriteTo(writer);
            string json = strWriter.GetStringBuilder().ToString();

            var httpReq = WebRequest.Create(new Uri(EscapeUrl(strRequstCmd))) as HttpWebRequest;
            httpReq.Headers.Add("DataServiceVersion", "3.0;NetFx");
            httpReq.Headers.Add("MaxDataServiceVersion", "3.0;NetFx");
            httpReq.Headers.Add("Accept-Charset", "UTF-8");
            if (bDeleteLine)
            {
                // bool.ToString gives "True", so this header is sent only for line-replacing
                // updates and never with a false value.
                httpReq.Headers.Add("B1S-ReplaceCollectionsOnPatch", bDeleteLine.ToString());
            }
            httpReq.UserAgent = "Microsoft ADO.NET Data Services";

            JObject jo = SendRequest(httpReq, json, sendMethod);

            LogMethodEnded(_sCLASS_NAME, sMethodName);
            return jo;
        }

        /// <summary>
        /// Rewrites the node's date as yyyy-MM-dd on the JSON field, then detaches the node from
        /// its parent so later passes over the XML no longer see it. Convert.ToDateTime uses the
        /// current culture and throws on text it cannot parse.
        /// </summary>
        private void SetDateforBlanketAgreement(XmlNode node, JObject jobj, string fieldName)
        {
            if (node == null)
            {
                return;
            }
            DateTime dt = Convert.ToDateTime(node.InnerText);
            string n_dt = dt.ToString("yyyy-MM-dd");
            SetJObjectValue(jobj, fieldName, n_dt);
            node.ParentNode.RemoveChild(node);
        }

        /// <summary>
        /// Built once and cached in BAHFieldList. Every call returns the same list instance, so a
        /// caller that changes it changes it for all later callers.
        /// </summary>
        private List<string> GetBAHLineFieldList()
        {
            if(BAHFieldList == null)
            {
                BAHFieldList = new List<string>();
                BAHFieldList.Add("AgreementNo");
                BAHFieldList.Add("BPCode");
                BAHFieldList.Add("BPName");
                BAHFieldList.Add("ContactPersonCode");
                BAHFieldList.Add("StartDate");
                BAHFieldList.Add("EndDate");
                BAHFieldList.Add("TerminateDate");
                BAHFieldList.Add("Description");
                BAHFieldList.Add("AgreementType");
                BAHFieldList.Add("Status");
                BAHFieldList.Add("Owner");
                BAHFieldList.Add("IgnorePricesInAgreement");
                BAHFieldList.Add("Renewal");
                BAHFieldList.Add("RemindUnit");
                BAHFieldList.Add("RemindTime");
                BAHFieldList.Add("Remarks");
                BAHFieldList.Add("AttachmentEntry");
                BAHFieldList.Add("SettlementProbability");
                BAHFieldList.Add("AgreementMethod");
                BAHFieldList.Add("PaymentTerms");
                BAHFieldList.Add("PriceList");
                BAHFieldList.Add("SigningDate");
                BAHFieldList.Add("AmendmentTo");
                BAHFieldList.Add("Series");
                BAHFieldList.Add("DocNum");
                BAHFieldList.Add("HandWritten");
                BAHFieldList.Add("PeriodIndicator");
                BAHFieldList.Add("PaymentMethod");
            }
            
            return BAHFieldList;
        }

        /// <summary>
        /// Cached the same way in BAFieldList, and holds the line-level field names.
        /// </summary>
        private List<string> GetBALineFieldList()
        {
            if (BAFieldList == null)
            {
                BAFieldList = new List<string>();
                BAFieldList.Add("AgreementNo");
                BAFieldList.Add("AgreementRowNumber");
                BAFieldList.Add("ItemNo");
                BAFieldList.Add("ItemDescription");
                BAFieldList.Add("ItemGroup");
                BAFieldList.Add("PlannedQuantity");
                BAFieldList.Add("UnitPrice");
                BAFieldList.Add("PriceCurrency");
                BAFieldList.Add("CumulativeQuantity");
                BAFieldList.Add("CumulativeAmountLC");
                BAFieldList.Add("CumulativeAmountFC");
                BAFieldList.Add("FreeText");
                BAFieldList.Add("InventoryUoM");
                BAFieldList.Add("PortionOfReturns");
                BAFieldList.Add("EndOfWarranty");
                BAFieldList.Add("PlannedAmountLC");
                BAFieldList.Add("PlannedAmountFC");
                BAFieldList.Add("LineDiscount");
                BAFieldList.Add("UoMEntry");
                BAFieldList.Add("UoMCode");
                BAFieldList.Add("UnitsOfMeasurement");
            }

            return BAFieldList;
        }

        /// <summary>
        /// Only "0" is written, as "tNO". Any other non-empty value, such as "1", leaves the JSON
        /// field unset.
        /// </summary>
        private void SetSAPBoolean(XmlNode node, JObject jobj, string fieldName)
        {
            if (node == null || string.IsNullOrEmpty(node.InnerText))
            {
                return;
            }
            if (node.InnerText.Equals("0"))
            {
                SetJObjectValue(jobj, fieldName, "tNO");
            } 
        }

        /// <summary>
        /// Looks up the partner's default values by CardCode through the active query path. It
        /// copies each non-empty field of the first row, except ID, as a new child element of the
        /// header. When the lookup returns no rows, the method returns before its end log entry.
        /// </summary>
        private void ProcessDefaultAutoPack(XmlNode xmlHeader)
        {
            string sMethodName = "ProcessDefaultAutoPack()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            XElement xYResults;

            string sCardCode = xmlHeader["CardCode"].InnerText;
            if (_useSLForSAPSQL)
            {
                JObject oQuery = new JObject();
                // ParamList carries the quoted, escaped card code as name='value' for the named
                // SQL query.
                JProperty qP = new JProperty("ParamList", "cardCode='" + EscapeCharacter(sCardCode) + "'");
                oQuery.Add(qP);
                JObject jRes = ExecuteSQLQuery("TRCGetDefaultAutoPack", oQuery.ToString());
                xYResults = GetSQLQueryXElementByJO(jRes, "TRC_PARTNERDATA");

            }else if (!_useSemantic)
            {
                string url = _sXSURL + "GetDefaultAutoPackParm(cardCode='{0}')/Results?$format=json";
                xYResults = GetXElementByXS(string.Format(url, EscapeCharacter(sCardCode)), "TRC_PARTNERDATA");
            }else
            {
                // _sSemURL is formatted with the server, the view name and the parameter text; the
                // card code is escaped for the semantic path.
                string url = string.Format(_sSemURL,
                    _sSLServer, "GetDefaultAutoPack", string.Format("cardCode='{0}'", EscapeCharacter(sCardCode, true)));
                xYResults = GetXElementBySL(url, "TRC_PARTNERDATA");
            }
            
            if (xYResults.Elements().FirstOrDefault() == null)
                return;
            foreach (XElement property in xYResults.Elements().First().Elements())
            {
                if (property.Name.ToString().Equals("ID"))
                {
                    continue;
                }
                // Elements are appended without checking whether the header already has one with
                // the same name.
                XmlElement ele = xmlHeader.OwnerDocument.CreateElement(property.Name.ToString());
                if (!string.IsNullOrEmpty(property.Value))
                {
                    ele.InnerText = property.Value;
                    xmlHeader.AppendChild(ele);
                }
            }
            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        /// <summary>
        /// Cached in _addressFieldArr. The names are full Service Layer keys, so
        /// SetAddressValue(XmlNode) matches them after adding the ShipTo or BillTo prefix to each
        /// child element's name.
        /// </summary>
        private List<string> GetAddressFieldList()
        {
            if (_addressFieldArr == null)
            {
                _addressFieldArr = new List<string>();
                _addressFieldArr.Add("ShipToStreet");
                _addressFieldArr.Add("ShipToStreetNo");
                _addressFieldArr.Add("ShipToBlock");
                _addressFieldArr.Add("ShipToBuilding");
                _addressFieldArr.Add("ShipToCity");
                _addressFieldArr.Add("ShipToZipCode");
                _addressFieldArr.Add("ShipToCounty");
                _addressFieldArr.Add("ShipToState");
                _addressFieldArr.Add("ShipToCountry");
                _addressFieldArr.Add("ShipToAddressType");

                _addressFieldArr.Add("BillToStreet");
                _addressFieldArr.Add("BillToStreetNo");
                _addressFieldArr.Add("BillToBlock");
                _addressFieldArr.Add("BillToBuilding");
                _addressFieldArr.Add("BillToCity");
                _addressFieldArr.Add("BillToZipCode");
                _addressFieldArr.Add("BillToCounty");
                _addressFieldArr.Add("BillToState");
                _addressFieldArr.Add("BillToCountry");
                _addressFieldArr.Add("BillToAddressType");

                _addressFieldArr.Add("BillToAddressType");
                _addressFieldArr.Add("ShipToGlobalLocationNumber");
                _addressFieldArr.Add("BillToGlobalLocationNumber");

                _addressFieldArr.Add("ShipToAddress2");
                _addressFieldArr.Add("ShipToAddress3");
                _addressFieldArr.Add("BillToAddress2");
                _addressFieldArr.Add("BillToAddress3");
            }

            return _addressFieldArr;
        }

        /// <summary>
        /// A missing element returns sDefault when one is given, where an empty string counts as
        /// given, and throws otherwise. The element's own text is returned even when it is empty.
        /// </summary>
        private string GetElementValue(XmlNode xmlRoot, string sElement, string sDefault = null)
        {
            XmlNode xmlElement = xmlRoot[sElement];
            if(xmlElement == null)
            {
                if (sDefault != null)
                {
                    return sDefault;
                }
                else
                    throw new Exception(string.Format("Element {0} does not exist.", sElement));
            }

            return xmlElement.InnerText;
        }



        /// <summary>
        /// Copies only the properties whose names start with sAddressType into a new object. That
        /// object replaces any AddressExtension already on the document, unlike the XmlNode
        /// overload, which merges into it. A null source changes nothing.
        /// </summary>
        private void SetAddressValue(JObject oDocument, string sAddressType, JObject sourceAddress)
        {
            string sMethodName = "SetAddressValue()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            JObject jAddress = new JObject();
            if (sourceAddress != null)
            {
                foreach (JProperty property in sourceAddress.Children())
                {
                    if (property.Name.StartsWith(sAddressType))
                    {
                        SetJObjectValue(jAddress, property.Name, property.Value);
                    }
                }

                SetJObjectValue(oDocument, "AddressExtension", jAddress);
            }
            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        /// <summary>
        /// Throws only when bErroronOverShipmentsIR is set; otherwise an overship passes silently.
        /// The last parameter is shown in the message as given; CheckOverShip passes DocNum.
        /// </summary>
        private void ValidOverShip(Boolean is945, bool bErroronOverShipmentsIR, string DocEntry)
        {
            if (bErroronOverShipmentsIR)
            {
                if (!is945)
                {
                    throw new Exception(string.Format("Error: Goods Receipt PO {0} has received more quantity than what was ordered.", DocEntry));
                }
                else
                {
                    throw new Exception("Quantity shipped exceeds the remaining quantity. To override this you must enable overship. ");
                }
            }
        }
        /// <summary>
        /// Returns true when any line overships. A line without BaseLine counts as an overship at
        /// once when overshipping is not allowed. Otherwise each open line from the source document
        /// is matched to an item whose BaseLine equals its LineNum, and the item's Quantity is
        /// compared with OpenQty. An empty or null allowOvership is treated as "N".
        /// </summary>
        private bool CheckOverShip(List<XmlNode> ItemList, string allowOvership, string DocEntry, Boolean is945, bool bErroronOverShipmentsIR, string DocNum)
        {
            string sMethodName = "CheckOverShip()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            Boolean overShip = false;
            XmlNode notInPO = ItemList.Where(i => i["BaseLine"] == null).FirstOrDefault();
            allowOvership = string.IsNullOrEmpty(allowOvership) ? "N" : allowOvership;
            if (notInPO != null && allowOvership.Equals("N"))
            {
                overShip = true;
            }
            else
            {
                JArray jArray;
                if (_useSLForSAPSQL)
                {
                    // The 945 flag switches the source of the open quantities between the sales
                    // order and purchase order queries on each of the three query paths.
                    string sqlCode = is945 ? "TRCGetSOItemQty" : "TRCGetPOItemQty";
                    JObject oQuery = new JObject();
                    JProperty qP = new JProperty("ParamList", "docEntry='" + EscapeCharacter(DocEntry) + "'");
                    oQuery.Add(qP);
                    JObject jRes = ExecuteSQLQuery(sqlCode, oQuery.ToString());
                    jArray = GetSQLQueryJArrayByJO(jRes, "value");
                }else if (!_useSemantic)
                {
                    string url = _sXSURL + (is945 ? "GetSOItemQtyParm" : "GetPOItemQtyParm") +
                   string.Format("(docEntry='{0}')/Results?$format=json", EscapeCharacter(DocEntry));
                    jArray = GetJArrayByXS(url);
                }else
                {
                    string url = string.Format(_sSemURL,
                    _sSLServer, (is945 ? "GetSOItemQty" : "GetPOItemQty"), string.Format("docEntry='{0}'", EscapeCharacter(DocEntry, true)));
                    jArray = GetJArrayBySL(url, "value");
                }
                foreach (JObject item in jArray)
                {
                    XmlNode i = ItemList.Where(x => x["BaseLine"] != null && x["BaseLine"].InnerText.Equals(item["LineNum"].ToString())).FirstOrDefault();
                    if (i != null)
                    {
                        double remQty = double.Parse(item["OpenQty"].ToString());

                        // For example, Quantity 12 against OpenQty 10 is an overship. With "N",
                        // the first such line stops the scan.
                        if (double.Parse(i["Quantity"].InnerText) > remQty)
                        {
                            overShip = true;
                            if (allowOvership.Equals("N"))
                            {
                                break;
                            }
                            else if (i.Attributes["treeType"] != null && i.Attributes["treeType"].Value.Equals("I") &&
                                     i.Attributes["qtyMisMatch"] == null)
                            {
                                i.Attributes.SetNamedItem(CreateXmlAttributeNode(i, "qtyMisMatch", "true"));
                            }
                        }
                    }
                }
            }

            LogTrace("DocNum is :" + DocNum);
            // Both operands are bool, so & gives the same result as &&. Validation runs only when
            // overshipping is disallowed.
            if (allowOvership == "N" & overShip == true)
            {
                ValidOverShip(is945, bErroronOverShipmentsIR, DocNum);
            }

            LogMethodEnded(_sCLASS_NAME, sMethodName);
            return overShip;
        }

        /// <summary>
        /// Fills AddressExtension from the ShipToAddress and BillToAddress XML. Each is used only
        /// for a drop ship or when the header has no ShipToCode or PayToCode. _bDropShip is only
        /// ever set to true here, never cleared, and it stays set for the rest of the export.
        /// </summary>
        private void ProcessAddress(XmlNode xmlHeader, JObject oDocument, string headerNode)
        {
            string sMethodName = "ProcessAddress()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            if (xmlHeader["DropShipCode"] != null && xmlHeader["DropShipCode"].InnerText == "EDIDROP")
            {
                _bDropShip = true;
            }

            // ShipToAddress is looked up under headerNode, while BillToAddress below is always
            // looked up under "Header".
            XmlNode ShipToAddress = xmlHeader.SelectSingleNode(string.Format("descendant-or-self::{0}/{1}", headerNode, "ShipToAddress"));
            if (_bDropShip || string.IsNullOrEmpty(GetElementValue(xmlHeader, "ShipToCode", string.Empty)))
            {
                if (ShipToAddress != null)
                    SetAddressValue(oDocument, "ShipTo", ShipToAddress);
            }

            XmlNode BillToAddress = xmlHeader.SelectSingleNode(string.Format("descendant-or-self::{0}/{1}", "Header", "BillToAddress"));
            if(_bDropShip || string.IsNullOrEmpty(GetElementValue(xmlHeader, "PayToCode", string.Empty)))
            {
                // PayToCode is removed only when this call created AddressExtension. If ShipTo ran
                // first and created it, the BillTo call returns false and PayToCode is kept.
                if (BillToAddress != null && SetAddressValue(oDocument, "BillTo", BillToAddress) && xmlHeader["PayToCode"] != null)
                {
                    xmlHeader.RemoveChild(xmlHeader["PayToCode"]);
                }
            }

            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        /// <summary>
        /// Appends the prefixed fields that appear in the address field list into the existing
        /// AddressExtension, or into a new one, which it then attaches. It returns true only in the
        /// new case. JObject.Add throws if the same key is already present.
        /// </summary>
        private bool SetAddressValue(JObject oDocument, string sAddressType, XmlNode xmlAddress)
        {
            string sMethodName = "SetAddressValue()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            bool bIsCreatedAddressExtension = false;

            List<string> addressFieldList = GetAddressFieldList();
            JObject jAddress = (JObject)oDocument["AddressExtension"];
            if(jAddress == null)
            {
                jAddress = new JObject();
                bIsCreatedAddressExtension = true;
            }
            foreach (XmlNode p in xmlAddress.ChildNodes)
            {
                string key = sAddressType + p.Name;
                if (addressFieldList.Contains(key))
                {
                    jAddress.Add(key, p.InnerText);
                }
            }

            if(bIsCreatedAddressExtension)
            {
                SetJObjectValue(oDocument, "AddressExtension", jAddress);
            }    
            
            LogMethodEnded(_sCLASS_NAME, sMethodName);
            return bIsCreatedAddressExtension;
        }
        #endregion
    }
}
