/*
 * Connects to the Service Layer over HTTPS, reads request parameters into shared fields, and
 * writes the partner, transaction and inventory XML responses. GetCommonConfigSettings fills the
 * server, company and credential fields from configuration. OpenConnection logs in and stores the
 * session id, which SendRequest then sends as a cookie on each call. ReadRequestParams copies each
 * named request parameter into a field, and WritePartner and the BuildSqlBasedOnMatchCriterial
 * helper turn those fields into an OData query string. The Initialize methods restore the field
 * defaults, and the logging helpers write either to the base logger or to the in-memory LogStr
 * buffer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using System.Net.Security;
using System.IO.Compression;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

// Custom Integration DLL
using Obdalia.Int.Platform.BSPPlugin;
using Obdalia.Pub.Utils;

namespace Obdalia.Int.Platform.BSPSAPB1SL
{
    public partial class BSPSAPB1SL : BSPBasePlugin
    {
        # region "Import/Export Item Master, Price List Partner
        /// <summary>
        /// Lists customers or vendors as XML. It builds an OData query on BusinessPartners from the
        /// partner type and the two match-criteria groups, fetches the result as XElement, and
        /// writes one Partner child per record inside an outer Partner element.
        /// </summary>
        private void WritePartner(XmlNode xmlRequest, XmlTextWriter xmlWriter)
        {
            string sFunctionName = "WritePartner()";
            LogMethodStarted(_sCLASS_NAME, sFunctionName);

            // The {0} slot is filled by the CardType below, and further filter conditions are
            // appended to the end of this string, so the $filter clause must stay last before
            // $orderby is added.
            string _sMyQuery = "https://" + _sSLServer + "/b1s/v1/BusinessPartners?$select=CardCode,CardName,CardType&$filter=CardType eq '{0}'";

            // Fills _sPartnerType and the match fields from the request. Nothing is reset first,
            // so any parameter the request omits keeps the value it had from
            // InitializeNameSearchFilterVars or from an earlier request.
            ReadRequestParams(xmlRequest);

            // Only "VENDOR", in any casing, selects suppliers. Every other value, including the
            // default "CUSTOMER", selects customers.
            if (_sPartnerType.ToUpper() == "VENDOR")
            {
                _sMyQuery = string.Format(_sMyQuery, "cSupplier");
            }
            else
            {
                _sMyQuery = string.Format(_sMyQuery, "cCustomer");
            }

            // The match groups are appended with "and" after the CardType condition. Example: a
            // MATCHNAME STARTSWITH request with value C1 gives "...$filter=CardType eq 'cCustomer'
            // and startswith(CardCode, 'C1')".
            BuildSqlBasedOnMatchCriterial(ref _sMyQuery, _MatchCriteria, "CardCode", AddQuote(_sMatchSearchString), AddQuote(_sMatchRangeFromName), AddQuote(_sMatchRangeToName), "and");
            // Adds a second, optional condition on FatherCard from the CONSOLIDATEDBPSYNC
            // parameters. Its criteria defaults to empty, which matches no case, so by default
            // this adds nothing.
            BuildSqlBasedOnMatchCriterial(ref _sMyQuery, _sConsoBPMatchCriteria, "FatherCard", AddQuote(_sConsoBPMatchString), AddQuote(_sConsoBPMatchRangeFromName), AddQuote(_sConsoBPMatchRangeToName), "and");

            // Appended after all filter conditions. The final URL is, for example, "...CardType eq
            // 'cSupplier'&$orderby=CardCode".
            _sMyQuery = string.Format("{0}&$orderby=CardCode", _sMyQuery);

            LogTrace(string.Format("{0} xmlRequest : {1}", sFunctionName, _sMyQuery));

            // Returns null when there is no result, and then no Partner element is written at all.
            // The success status below is still added in that case.
            XElement partnerResultXml = GetXElementBySL(_sMyQuery, "PartnerList");

            if (partnerResultXml != null)
            {
                xmlWriter.WriteStartElement("Partner");

                foreach (XElement oGetInfo in partnerResultXml.Elements())
                {
                    xmlWriter.WriteStartElement("Partner");
                    // Every returned element must have CardCode and CardName children, because
                    // Element() returns null for a missing one and .Value then throws. Both fields
                    // are in the $select above.
                    xmlWriter.WriteElementString("CUSTNMBR", oGetInfo.Element("CardCode").Value.ToString().Trim());
                    xmlWriter.WriteElementString("CUSTNAME", oGetInfo.Element("CardName").Value.ToString().Trim());
                    xmlWriter.WriteEndElement();
                }

                xmlWriter.WriteEndElement();
            }

            // Each call adds a List-mode success entry to the shared _ResponseStatusList, whatever
            // the number of partners written.
            _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Successful, "Parnter Successful", TransactionMode.List, ""));

            LogMethodEnded(_sCLASS_NAME, sFunctionName);
        }
        #endregion

        #region Helper Functions

        #region Match Criteria
        /// <summary>
        /// Quotes a value for an OData filter; an empty value stays empty, so that no condition
        /// is built from it.
        /// </summary>
        private string AddQuote(string sValue)
        {
            return string.IsNullOrEmpty(sValue) ? string.Empty : "'" + sValue + "'";
        }

        /// <summary>
        /// Appends the match condition on sField to the filter in sql, joined by sConnector when
        /// one is given. STARTSWITH, CONTAINS and ENDSWITH use sValue; RANGE uses either bound
        /// or both. An empty value, or any other criteria, adds nothing.
        /// </summary>
        private void BuildSqlBasedOnMatchCriterial(ref string sql, string sCriteria, string sField, string sValue, string sRangeFrom, string sRangeTo, string sConnector)
        {
            // Stays empty for any criteria outside the four cases, such as "NONE", and also when
            // the needed values are empty, so nothing is appended.
            string sCondition = string.Empty;
            switch (sCriteria)
            {
                case "STARTSWITH":
                    if (!string.IsNullOrEmpty(sValue)) sCondition = string.Format("startswith({0}, {1})", sField, sValue);
                    break;
                case "CONTAINS":
                    if (!string.IsNullOrEmpty(sValue)) sCondition = string.Format("contains({0}, {1})", sField, sValue);
                    break;
                case "ENDSWITH":
                    if (!string.IsNullOrEmpty(sValue)) sCondition = string.Format("endswith({0}, {1})", sField, sValue);
                    break;
                // Each bound is optional. A from-only range gives "Field ge 'A'", and a to-only
                // range gives "Field le 'Z'".
                case "RANGE":
                    var lstBounds = new List<string>();
                    if (!string.IsNullOrEmpty(sRangeFrom)) lstBounds.Add(string.Format("{0} ge {1}", sField, sRangeFrom));
                    if (!string.IsNullOrEmpty(sRangeTo)) lstBounds.Add(string.Format("{0} le {1}", sField, sRangeTo));
                    // Example: field CardCode with from 'C100' and to 'C200' gives "CardCode ge
                    // 'C100' and CardCode le 'C200'". With both bounds empty, Join returns an
                    // empty string and nothing is appended.
                    sCondition = string.Join(" and ", lstBounds);
                    break;
            }
            if (!string.IsNullOrEmpty(sCondition))
            {
                // Without a connector the condition is glued on with no space. With "and", the
                // text " and <condition>" is appended to the existing filter.
                sql += string.IsNullOrEmpty(sConnector) ? sCondition : string.Format(" {0} {1}", sConnector, sCondition);
            }
        }
        #endregion

        #region GetTransactionList

        /// <summary>
        /// Returns the native-format transaction or inventory list. It resets the transaction
        /// fields before reading the request, so an earlier request's document filters are not
        /// carried over, then lets WriteFrameworkResponseXml call the matching writer.
        /// </summary>
        public override XmlNode GetTransactionList(XmlNode xmlRequest)
        {
            string sFunctionName = "GetTransactionList()";
            LogMethodStarted(_sCLASS_NAME, sFunctionName);

            // Must run before ReadRequestParams, because that method only overwrites the fields
            // whose parameters appear in the request.
            InitializeTransactionVars();
            ReadRequestParams(xmlRequest);

            XmlNode xmlResponse = null;
            ProcessingMode = GetProcessingMode(xmlRequest);

            // Strips each CRLF together with the spaces that follow it from the caller's request
            // node. This happens after the parameters and the processing mode have been read, and
            // it changes the XmlNode that the caller passed in.
            xmlRequest.InnerXml = Regex.Replace(xmlRequest.InnerXml, @"\r\n *", "");
            try
            {
                // Any processing mode other than these two leaves xmlResponse null, and null is
                // returned.
                switch (ProcessingMode)
                {
                    case ImportProcessingMode.ProcessTransaction:
                        {
                            xmlResponse = WriteFrameworkResponseXml(xmlRequest, XmlAttributeString.Native.ToString(), _ResponseStatusList, WriteTransaction);
                            break;
                        }

                    case ImportProcessingMode.ProcessInventory:
                        {
                            xmlResponse = WriteFrameworkResponseXml(xmlRequest, XmlAttributeString.Native.ToString(), _ResponseStatusList, WriteInventory);
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                LogException(ex);
                // Logs first, then throws the same exception object on to the caller.
                throw ex;
            }

            LogMethodEnded(_sCLASS_NAME, sFunctionName);
            return xmlResponse;
        }
        #endregion

        #region ImportTransaction

        /// <summary>
        /// Imports transactions or inventory data and returns the XML-format response. The
        /// inventory branch is chosen by the INVENTORYTYPE parameter that ReadRequestParams stores.
        /// </summary>
        public override XmlNode ImportTransactions(XmlNode xmlRequest)
        {
            string sFunctionName = "ImportTransactions()";
            LogMethodStarted(_sCLASS_NAME, sFunctionName);

            ReadRequestParams(xmlRequest);

            // determine the seperator character to use on Calc View
            _sCalcSeparator = _oConfigSettings.GetValue("CALCULATIONVIEWSEPARATOR");
            // This runs after ReadRequestParams, so the configured value replaces any
            // CALCULATIONVIEWSEPARATOR the request parameters set. The override is on only for a
            // non-empty separator other than "_". For example, "." turns it on, while "_" or an
            // empty value turns it off.
            _bOverrideSeparator = !string.IsNullOrEmpty(_sCalcSeparator) && _sCalcSeparator != "_";

            XmlNode xmlResponse = null;
            ProcessingMode = GetProcessingMode(xmlRequest);
            try
            {
                switch (ProcessingMode)
                {
                    case ImportProcessingMode.ProcessTransaction:
                        {
                            xmlResponse = WriteFrameworkResponseXml(xmlRequest, XmlAttributeString.Xml.ToString(), _ResponseStatusList, WriteImportTransactionResponseData);
                            break;
                        }

                    // The match is exact and case-sensitive. Any other inventory type, including
                    // one that differs only in case, returns a null response.
                    case ImportProcessingMode.ProcessInventory:
                        {
                            // inventory maintenance > inventory report
                            if (_sInventoryType == "Inventory Report") xmlResponse = WriteFrameworkResponseXml(xmlRequest, XmlAttributeString.Xml.ToString(), _ResponseStatusList, WriteImportInventoryReport);
                            // item master > Item Catalog
                            else if (_sInventoryType == "Catalog") xmlResponse = WriteFrameworkResponseXml(xmlRequest, XmlAttributeString.Xml.ToString(), _ResponseStatusList, WriteImportItemCatalog);
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                LogException(ex);
                throw ex;
            }

            LogMethodEnded(_sCLASS_NAME, sFunctionName);
            return xmlResponse;
        }
        #endregion

        #region Logging

        #region Log Method Started
        /// <summary>
        /// Writes a START entry. With cloud logging on, it is appended to LogStr, otherwise it goes
        /// to the base logger. A given subThreadName replaces ThreadName in the entry, and args is
        /// not used in the message.
        /// </summary>
        private void LogMethodStarted(string sFullClassName, string sMethodName, string subThreadName = null, params object[] args)
        {
            if (IntegrationCloudLogging) BuildIntCloudLogMsg($"{sFullClassName}: {(subThreadName == null ? ThreadName : subThreadName)} {sMethodName} START");
            else base.LogMethodStarted(new object[] { (subThreadName != null ? subThreadName : ThreadName) + " " + sFullClassName, sMethodName + " START" });
        }
        #endregion

        #region Log Method Ended
        /// <summary>
        /// Writes the END entry that pairs with LogMethodStarted. Methods that throw skip it, so a
        /// START without an END in the log marks the point of failure.
        /// </summary>
        private void LogMethodEnded(string sFullClassName, string sMethodName, string subThreadName = null, params object[] args)
        {
            if (IntegrationCloudLogging) BuildIntCloudLogMsg($"{(subThreadName == null ? ThreadName : subThreadName)} {sFullClassName}: {sMethodName} END");
            else base.LogMessageEnded(new object[] { (subThreadName != null ? subThreadName : ThreadName) + " " + sFullClassName, sMethodName + " END" });
        }
        #endregion

        #region Log Trace
        /// <summary>
        /// Writes a free-text trace line, to LogStr when cloud logging is on, otherwise to _LogMgr
        /// with the thread name and a fixed class tag.
        /// </summary>
        private void LogTrace(string sMessage, string subThreadName = null)
        {
            if (IntegrationCloudLogging) BuildIntCloudLogMsg($"{_sCLASS_NAME}: {sMessage}");
            else _LogMgr.LogMessage(((subThreadName == null ? ThreadName : subThreadName) + " BSPSAPB1SL: " + sMessage));
        }
        #endregion

        #region Build Integration Cloud Log Message
        /// <summary>
        /// Appends one line to LogStr: the time, a space, the short date, a tab, the message and a
        /// newline. LogStr only grows here, and nothing in this code clears it.
        /// </summary>
        private void BuildIntCloudLogMsg(string sLog)
        {
            LogStr += string.Format("{0} {1}{2}{3}{4}",
                                    DateTime.Now.ToString("h:mm:ss tt"),
                                    DateTime.Now.ToShortDateString(),
                                    "\t",
                                    sLog,
                                    Environment.NewLine);
        }
        #endregion

        #region LogException
        /// <summary>
        /// Logs the message, the inner exception and the full exception in three separately guarded
        /// steps. A failure in one step, such as reading InnerException when it is null, is
        /// swallowed and does not stop the later steps or replace the original exception.
        /// </summary>
        private void LogException(Exception ex, string subThreadName = null)
        {
            try { LogTrace(ex.Message); } catch { }
            try { LogTrace((subThreadName == null ? ThreadName : subThreadName) + ":Inner Exception: " + ex.InnerException.Message); } catch { }
            try
            {
                _LogMgr.LogMessage((subThreadName == null ? ThreadName : subThreadName) + ":");
                _LogMgr.LogException(ex);
                if (IntegrationCloudLogging) BuildIntCloudLogMsg("Inner Exception: " + (subThreadName == null ? ThreadName : subThreadName) + " " + ex.InnerException.Message);
            }
            catch { }
        }
        #endregion

        #endregion

        #region Initialization

        #region InitializeLocalVariables()
        /// <summary>
        /// Restores every shared field to its default and creates new, empty status and warning
        /// lists, dropping any results collected before.
        /// </summary>
        private void InitializeLocalVariables()
        {
            string sFunctionName = "InitializeLocalVariables()";
            LogMethodStarted(_sCLASS_NAME, sFunctionName);

            InitializeConnectionVars();
            InitializeNameSearchFilterVars();
            InitializeTransactionVars();

            _ResponseStatusList = new List<ResponseStatus>();
            _WarningMessageList = new List<string>();

            LogMethodEnded(_sCLASS_NAME, sFunctionName);
        }
        #endregion

        #region InitializeConnectionVars()
        /// <summary>
        /// Clears the connection and credential fields. GetCommonConfigSettings must run
        /// afterwards, before any URL is built or a login is attempted.
        /// </summary>
        private void InitializeConnectionVars()
        {
            string sFunctionName = "InitializeConnectionVars()";
            LogMethodStarted(_sCLASS_NAME, sFunctionName);

            _sDatabaseServer = string.Empty;
            _sCompanyCode = string.Empty;
            _sDatabaseUser = string.Empty;
            _sDatabasePassword = string.Empty;
            _sDBInsatnceNo = string.Empty;

            _sUsername = string.Empty;
            _sPassword = string.Empty;
            _sCompanyCode = string.Empty;
            LogMethodEnded(_sCLASS_NAME, sFunctionName);
        }
        #endregion

        #region InitializeNameSearchFilterVars()
        private void InitializeNameSearchFilterVars()
        {
            string sFunctionName = "InitializeNameSearchFilterVars()";
            LogMethodStarted(_sCLASS_NAME, sFunctionName);

            // "NONE" matches no case in BuildSqlBasedOnMatchCriterial, so by default no name
            // filter is applied.
            _MatchCriteria = "NONE";
            _sMatchSearchString = string.Empty;
            _sMatchRangeFromName = string.Empty;
            _sMatchRangeToName = string.Empty;

            _sDocumentCriteria = string.Empty;
            _sDocSearchString = string.Empty;
            _sDocRangeFromName = string.Empty;
            _sDocRangeToName = string.Empty;

            _sUDF1Criteria = string.Empty;
            _sUDF1SearchString = string.Empty;
            _sUDF1RangeFromName = string.Empty;
            _sUDF1RangeToName = string.Empty;

            _sUDF2Criteria = string.Empty;
            _sUDF2SearchString = string.Empty;
            _sUDF2RangeFromName = string.Empty;
            _sUDF2RangeToName = string.Empty;

            _sUDF3Criteria = string.Empty;
            _sUDF3SearchString = string.Empty;
            _sUDF3RangeFromName = string.Empty;
            _sUDF3RangeToName = string.Empty;

            _sUDF8Criteria = string.Empty;
            _sUDF8SearchString = string.Empty;
            _sUDF8RangeFromName = string.Empty;
            _sUDF8RangeToName = string.Empty;

            _ExMatchCriteria = "NONE";
            _sExMatchSearchString = string.Empty;
            _sExMatchRangeFromName = string.Empty;
            _sExMatchRangeToName = string.Empty;

            // With this default, WritePartner queries customers unless the request names a vendor
            // type.
            _sPartnerType = "CUSTOMER";

            _sConsoBPMatchCriteria = string.Empty;
            _sConsoBPMatchString = string.Empty;
            _sConsoBPMatchRangeFromName = string.Empty;
            _sConsoBPMatchRangeToName = string.Empty;

            LogMethodEnded(_sCLASS_NAME, sFunctionName);
        }
        #endregion

        #region InitializeTransactionVars()
        private void InitializeTransactionVars()
        {
            string sFunctionName = "InitializeTransactionVars()";
            LogMethodStarted(_sCLASS_NAME, sFunctionName);

            // The document type defaults to "ALL", and the start and end filters default to empty.
            _sDocumentType = "ALL";
            _sTransactionKeys = string.Empty;
            _sDocumentStatus = string.Empty;
            _sDocumentStartDate = string.Empty;
            _sDocumentEndDate = string.Empty;
            _sShipDateStartDate = string.Empty;
            _sShipDateEndDate = string.Empty;
            _sDocumentContains = string.Empty;
            _sDocumentStartNumber = string.Empty;
            _sDocumentEndNumber = string.Empty;

            LogMethodEnded(_sCLASS_NAME, sFunctionName);
        }
        #endregion

        #region ReadRequestParams

        /// <summary>
        /// Copies each child of the first Parameters element into the field chosen by its Name
        /// attribute. The name is upper-cased with spaces removed, so "Match Name.Criteria" becomes
        /// "MATCHNAME.CRITERIA". Names that match no case are ignored.
        /// </summary>
        private void ReadRequestParams(XmlNode xmlRequest)
        {
            string sFunctionName = "ReadRequestParams()";
            LogMethodStarted(_sCLASS_NAME, sFunctionName);

            // The request is logged through EncryptPwdInXml rather than as raw text.
            LogTrace(EncryptPwdInXml(xmlRequest).OuterXml);

            // The "//" path searches the whole document, and only the first Parameters element
            // found is used. If there is none, the method returns before LogMethodEnded runs.
            XmlNode oRequestParams = xmlRequest.SelectSingleNode("//Parameters");

            if (oRequestParams == null)
                return;

            // When the first parameter's Type is "Configuration", the whole Parameters block is
            // also added to the configuration settings. This happens before the loop below reads
            // the individual values.
            if (oRequestParams.HasChildNodes)
                if (oRequestParams.FirstChild.Attributes["Type"] != null) //No transaction node
                    if (oRequestParams.FirstChild.Attributes["Type"].Value == "Configuration")
                        _oConfigSettings.Add(oRequestParams.OuterXml, string.Empty, string.Empty);

            foreach (XmlNode param in oRequestParams.ChildNodes)
            {
                // Every child node must carry Type and Name attributes, because indexing a missing
                // attribute returns null and reading .Value then throws.
                string attrType = param.Attributes["Type"].Value;
                string attrName = param.Attributes["Name"].Value;
                string value = param.InnerText;
                attrName = attrName.Replace(" ", string.Empty).ToUpper();

                switch (attrName)
                {
                    //Sales Order
                    case "SOFILTERRANGE.TXNSEARCHPERIODNUMBER": _sSOFilterRangeNumber = value; break;
                    case "SOFILTERRANGE.TXNSEARCHPERIODINTERVAL": _sSOFilterRangeInterval = value.Trim().ToUpper(); break;

                    //Import Item Transaction
                    case "PARTNERTYPE": _sPartnerType = value; break;

                    // Each criteria value is upper-cased with spaces removed, so "Starts With"
                    // becomes "STARTSWITH", which is the form BuildSqlBasedOnMatchCriterial
                    // matches on.
                    case "CONSOLIDATEDBPSYNC.CRITERIA": _sConsoBPMatchCriteria = value.Replace(" ", string.Empty).ToUpper(); break;
                    case "CONSOLIDATEDBPSYNC.VALUE": _sConsoBPMatchString = value; break;
                    // Range bounds pass through EscapeCharacter, while plain search values are
                    // stored as given.
                    case "CONSOLIDATEDBPSYNC.RANGEFROM": _sConsoBPMatchRangeFromName = EscapeCharacter(value); break;
                    case "CONSOLIDATEDBPSYNC.RANGETO": _sConsoBPMatchRangeToName = EscapeCharacter(value); break;

                    case "MATCHNAME.CRITERIA": _MatchCriteria = value.Replace(" ", string.Empty).ToUpper(); break;
                    case "MATCHNAME.VALUE": _sMatchSearchString = value; break;
                    case "MATCHNAME.RANGEFROM": _sMatchRangeFromName = EscapeCharacter(value); break;
                    case "MATCHNAME.RANGETO": _sMatchRangeToName = EscapeCharacter(value); break;

                    case "DOCUMENTNUMBER.CRITERIA": _sDocumentCriteria = value.Replace(" ", string.Empty).ToUpper(); break;
                    case "DOCUMENTNUMBER.VALUE": _sDocSearchString = value; break;
                    case "DOCUMENTNUMBER.RANGEFROM": _sDocRangeFromName = EscapeCharacter(value); break;
                    case "DOCUMENTNUMBER.RANGETO": _sDocRangeToName = EscapeCharacter(value); break;

                    case "EXMATCHNAME.CRITERIA": _ExMatchCriteria = value.Replace(" ", string.Empty).ToUpper(); break;
                    case "EXMATCHNAME.VALUE": _sExMatchSearchString = value; break;
                    case "EXMATCHNAME.RANGEFROM": _sExMatchRangeFromName = EscapeCharacter(value); break;
                    case "EXMATCHNAME.RANGETO": _sExMatchRangeToName = EscapeCharacter(value); break;

                    case "DOCUMENTTYPE": _sDocumentType = value.Replace(" ", string.Empty); break;
                    case "DOCUMENTSTATUS": _sDocumentStatus = value.Replace(" ", string.Empty).ToUpper(); break;

                    case "DOCUMENTDATE.STARTDATE": _sDocumentStartDate = value; break;
                    case "DOCUMENTDATE.ENDDATE": _sDocumentEndDate = value; break;

                    case "SHIPDATE.STARTDATE": _sShipDateStartDate = value; break;
                    case "SHIPDATE.ENDDATE": _sShipDateEndDate = value; break;

                    case "ITEMTYPES": _sItemTypes = value; break;
                    case "ITEMGROUPS": _sItemGroups = value; break;
                    case "TRADINGPARTNERS": _sTradingPartners = value; break;
                    case "WAREHOUSESORLOCATIONS": _sWhsLctns = value; break;

                    case "SEARCHMETHOD": _sSearchMethod = value; break;
                    case "PRICESOURCE": _sPriceSource = value; break;
                    case "SUMQTY": _sSumQty = value; break;
                    case "TRANSACTIONKEY":

                        // The whole TRANSACTIONKEY element, not just its text, is stored and
                        // passed to ParseTransactionKeyValues.
                        _sTransactionKeys = param.OuterXml;

                        if (_sTransactionKeys != string.Empty)
                            ParseTransactionKeyValues(_sTransactionKeys);

                        break;

                    case "DOCUMENTNUMBERING": _sDocumentNumbering = value; break;

                    case "ITEMTYPE": _sItemType = value.Replace(" ", string.Empty).ToUpper(); break;
                    case "ITEMGRPTYPENAM": _sItemGroupType = value.Trim(); break;

                    case "UDF1.CRITERIA": _sUDF1Criteria = value.Replace(" ", string.Empty).ToUpper(); break;
                    case "UDF1.VALUE": _sUDF1SearchString = value; break;
                    case "UDF1.RANGEFROM": _sUDF1RangeFromName = EscapeCharacter(value); break;
                    case "UDF1.RANGETO": _sUDF1RangeToName = EscapeCharacter(value); break;

                    case "UDF2.CRITERIA": _sUDF2Criteria = value.Replace(" ", string.Empty).ToUpper(); break;
                    case "UDF2.VALUE": _sUDF2SearchString = value; break;
                    case "UDF2.RANGEFROM": _sUDF2RangeFromName = EscapeCharacter(value); break;
                    case "UDF2.RANGETO": _sUDF2RangeToName = EscapeCharacter(value); break;

                    case "UDF3.CRITERIA": _sUDF3Criteria = value.Replace(" ", string.Empty).ToUpper(); break;
                    case "UDF3.VALUE": _sUDF3SearchString = value; break;
                    case "UDF3.RANGEFROM": _sUDF3RangeFromName = EscapeCharacter(value); break;
                    case "UDF3.RANGETO": _sUDF3RangeToName = EscapeCharacter(value); break;

                    case "UDF8.CRITERIA": _sUDF8Criteria = value.Replace(" ", string.Empty).ToUpper(); break;
                    case "UDF8.VALUE": _sUDF8SearchString = value; break;
                    case "UDF8.RANGEFROM": _sUDF8RangeFromName = EscapeCharacter(value); break;
                    case "UDF8.RANGETO": _sUDF8RangeToName = EscapeCharacter(value); break;

                    case "SHIPADDR.CRITERIA": _sShipAddrCriteria = value.Replace(" ", string.Empty).ToUpper(); break;
                    case "SHIPADDR.VALUE": _sShipAddrValue = value.ToUpper(); break;

                    case "SHIPDATESELECTION": _sShipDateSelection = value.Replace(" ", string.Empty).ToUpper(); break;
                    case "SHIPDUEDATE.STARTDATE": _sShipDueDateStartDate = value; break;
                    case "SHIPDUEDATE.ENDDATE": _sShipDueDateEndDate = value; break;

                    case "SHIPTYPE": _sShipType = value.ToUpper(); break;
                    case "ACTIVEINACTIVE": _sActiveInactive = value.ToUpper(); break;
                    case "INVENTORYTYPE": _sInventoryType = value; break;
                    // bool.Parse accepts only "true" or "false", ignoring case and surrounding
                    // spaces. Any other text throws and stops reading the remaining parameters.
                    case "AVAILABLEFORTRC": _bAvailableForTrc = bool.Parse(value); break;

                    case "INTERVAL":
                        // A non-integer value stops the request with a message that names the UI
                        // textbox it came from.
                        if (!int.TryParse(value, out _iInterval)) throw new Exception("Error: Please enter an integer in the 'Pull Items that have changed within the last X day(s)' textbox!");
                        break;

                    case "ADDITIONALITEMANDPRICINGDATA": _bAdditionalItemAndPricingData = bool.Parse(value); break;
                    case "INCLUDESPECIALPRICING": _bPullSpecialPrice = bool.Parse(value); break;
                    case "SPECIALPRICINGBP": _sSpecialPriceBP = value; break;
                    case "PRICELISTS": _sPriceLists = value; break;

                    case "PROCESSRECORDEACHTIME":
                        if (!int.TryParse(value, out _iProcessRecordEachTime)) throw new Exception("Error: Please enter an integer in the 'Process Record Each Time' textbox!");
                        break;

                    case "3PL": _s3PLValues = value; break; // maintenance setting

                    // inventory maintenance setting
                    case "CALCULATIONVIEWSEPARATOR": _sCalcSeparator = value; break;
                    case "FILTERBYSQLFORINVENTORYREPORT": _bFilterByCalculationView = bool.Parse(value); break;
                }
            }

            LogMethodEnded(_sCLASS_NAME, sFunctionName);
        }

        #endregion ReadRequestParams

        #endregion

        #region Database Related

        #region GetCommonConfigSettings
        /// <summary>
        /// Reads the server, company, database and credential settings from the configuration. It
        /// must run before WritePartner, GetSapDbVersion or OpenConnection, since they all build
        /// URLs from _sSLServer.
        /// </summary>
        private void GetCommonConfigSettings()
        {
            _sSLServer = _oConfigSettings.GetValue("SLSERVER");
            _sCompanyCode = _oConfigSettings.GetValue("SAPDATABASE");
            _sUsername = _oConfigSettings.GetValue("SAPUSERNAME");
            _sPassword = _oConfigSettings.GetValue("SAPPASSWORD");
            _sDatabaseServer = _oConfigSettings.GetValue("DatabaseURL");
            _sDatabaseUser = _oConfigSettings.GetValue("DBUserName");
            _sDatabasePassword = _oConfigSettings.GetValue("DBPassword");
            _sDBInsatnceNo = _oConfigSettings.GetValue("DBInstanceNO");
            _sUsernameSecondary = _oConfigSettings.GetValue("SAPUSERNAMESEC");
            _sPasswordSecondary = _oConfigSettings.GetValue("SAPPASSWORDSEC");
            // The database instance number is appended directly after ":43" to form the port.
            _sXSURL = "https://" + _sDatabaseServer + ":43" + _sDBInsatnceNo + "/sap/sbo/TRC/odata/context.xsodata/";
            _sSemURL = "https://{0}/b1s/v1/sml.svc/{1}Parameters({2})/{1}";
        }
        #endregion

        #region GetSAPDbVersion
        /// <summary>
        /// Posts to CompanyService_GetCompanyInfo with no body. It returns the Version value as
        /// text, or an empty string when there is no response object or it has no Version key.
        /// </summary>
        private string GetSapDbVersion()
        {
            string sUrl = "https://" + _sSLServer + "/b1s/v1/CompanyService_GetCompanyInfo";
            JObject jData = CallSLApiGetJObj(sUrl, null, "POST");

            if (jData == null || jData["Version"] == null)
            {
                return string.Empty;
            }
            else
            {
                return jData["Version"].ToString();
            }
        }
        #endregion

        #region OpenConnection()
        /// <summary>
        /// Logs in to the Service Layer and keeps the returned SessionId for SendRequest to use.
        /// With isRetry set, it first switches to the secondary credentials.
        /// </summary>
        private void OpenConnection(bool isRetry)
        {
            string sFunctionName = "OpenConnection()";
            LogMethodStarted(_sCLASS_NAME, sFunctionName);

            // Adds the validation handler to the process-wide ServicePointManager callback. It
            // runs on each call and is never removed here.
            ServicePointManager.ServerCertificateValidationCallback += new RemoteCertificateValidationCallback(RemoteSSLTLSCertificateValidate);

            string sBody = "    {{\"CompanyDB\": \"{0}\", \"UserName\": \"{1}\", \"Password\": \"{2}\"}}";

            // The secondary credentials overwrite the primary fields themselves, so every later
            // login in this instance also uses them until GetCommonConfigSettings runs again.
            if (isRetry)//If this is a retry, use secondary users
            {
                _sUsername = _sUsernameSecondary;
                _sPassword = _sPasswordSecondary;
            }

            // JsonEscape keeps quotes or backslashes in the credentials from breaking the JSON
            // body.
            sBody = string.Format(sBody, JsonEscape(_sCompanyCode), JsonEscape(_sUsername), JsonEscape(_sPassword));

            string sUrl = "https://" + _sSLServer + "/b1s/v1/Login";

            HttpWebRequest oHttpReq = WebRequest.Create(new Uri(EscapeUrl(sUrl))) as HttpWebRequest;
            JObject jPlainTextData;
            try
            {
                jPlainTextData = SendRequest(oHttpReq, sBody, "POST");
            }
            catch (Exception)
            {
                // Only the retry attempt replaces the error with a message about both logins. A
                // first failure is rethrown unchanged.
                if (isRetry)
                {
                    throw new Exception("After attempting to connect to SAP with both provided logins, a connection could not be made. Please select users that are not currently in use.");
                }
                else
                {
                    throw;
                }
            }
            
            // Login Successfully, will store SessionID for furth operation
            _sCurrentSessionGUID = jPlainTextData["SessionId"].ToString();

            LogMethodEnded(_sCLASS_NAME, sFunctionName);
        }


        /// <summary>
        /// Sends one HTTP request and returns the JSON response as a JObject, or null when the
        /// response body is empty. Before sending, it sets the JSON content type, the session
        /// cookie, a page-size preference and gzip acceptance. It also captures the ROUTEID cookie
        /// for later calls.
        /// </summary>
        public JObject SendRequest(HttpWebRequest httpReq, string sBody, string sHttpMethod)
        {
            string sFunctionName = "SendRequest()";
            LogMethodStarted(_sCLASS_NAME, sFunctionName);

            JObject result = null;

            try
            {
                if (httpReq != null)
                {
                    //Set basic configuration
                    httpReq.Accept = "application/json;odata=minimalmetadata";
                    httpReq.KeepAlive = true;
                    httpReq.ServicePoint.Expect100Continue = false;
                    // Sets the process-wide protocol and connection limit, so the change affects
                    // every other request in the same process.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    ServicePointManager.DefaultConnectionLimit = int.MaxValue;
                    httpReq.AllowAutoRedirect = true;
                    httpReq.ContentType = "application/json;odata=minimalmetadata;charset=utf8";
                    httpReq.Timeout = 10000000;

                    //Add cookie if it is not empty
                    if (!string.IsNullOrEmpty(_sCurrentSessionGUID))
                    {
                        // The session id from OpenConnection goes into a B1SESSION cookie. A
                        // ROUTEID captured from an earlier response is added after it, so later
                        // calls reach the same server node.
                        string sCookieString = "B1SESSION=" + _sCurrentSessionGUID;
                        if (!string.IsNullOrEmpty(_sCurrentRouteID))
                        {
                            sCookieString = sCookieString + "; " + _sCurrentRouteID;
                        }
                        httpReq.Headers.Add("Cookie", sCookieString);
                    }

                    httpReq.Method = sHttpMethod;

                    //Set and default request header
                    httpReq.Headers.Add("Prefer", "odata.maxpagesize=" + _iCurrentDefaultPageSize.ToString());

                    httpReq.Headers.Add("Accept-Encoding", "gzip");

                    //Add body if it is not empty
                    if (!string.IsNullOrEmpty(sBody))
                    {
                        // The body must be written before GetResponse. A GET with a non-empty body
                        // throws a ProtocolViolationException when GetRequestStream is called.
                        using (var streamWriter = new StreamWriter(httpReq.GetRequestStream()))
                        {
                            streamWriter.Write(sBody);
                            streamWriter.Flush();
                        }
                    }

                    BuildRequestStringContent(httpReq);
                    LogTrace(string.Format("REQ {0}({1}) BODY({2})", sHttpMethod, httpReq.RequestUri, EncryptPwdInStr(sBody)));
                    HttpWebResponse httpResponse = httpReq.GetResponse() as HttpWebResponse;
                    // The value is the Set-Cookie header text, not yet a route id. The route id is
                    // taken from it below.
                    string sRouteID = httpResponse.GetResponseHeader("Set-Cookie");

                    if (!string.IsNullOrEmpty(sRouteID))
                    {
                        // When ROUTEID= appears after the start of the header, the text from it up
                        // to the next semicolon is stored. For example, "B1SESSION=x; path=/,
                        // ROUTEID=.n1; path=/" gives "ROUTEID=.n1". If no semicolon follows, the
                        // stored route is cleared.
                        int iIndex = sRouteID.IndexOf("ROUTEID=");
                        if (iIndex > 0)
                        {
                            string s2 = sRouteID.Substring(iIndex);
                            int iIndex2 = s2.IndexOf(";");
                            _sCurrentRouteID = iIndex2 > 0 ? s2.Substring(0, iIndex2) : string.Empty;
                        }
                    }

                    LogTrace(string.Format("RESP STATUS({0}) ENCODING ({1})", httpResponse.StatusCode, httpResponse.ContentEncoding));

                    // Decompresses only when the server reports gzip, since the gzip requested
                    // above is only a preference.
                    if (httpResponse.ContentEncoding.ToLower().Contains("gzip"))
                    {
                        using (GZipStream stream = new GZipStream(httpResponse.GetResponseStream(), CompressionMode.Decompress))
                        {
                            using (StreamReader reader = new StreamReader(stream))
                            {
                                string sRespText = reader.ReadToEnd();
                                if (!string.IsNullOrEmpty(sRespText))
                                {
                                    result = JObject.Parse(sRespText);
                                }
                            }
                        }
                    }
                    else
                    {
                        string sRespText = new StreamReader(httpResponse.GetResponseStream()).ReadToEnd();

                        if (!string.IsNullOrEmpty(sRespText))
                        {
                            result = JObject.Parse(sRespText);
                        }
                    }

                }
                else
                {
                    throw new Exception("Failed to intercept the sending request");
                }
            }
            catch (WebException wex)
            {
                // Runs when the server answers with an error status or the connection fails.
                LogTrace(string.Format("ERROR WHEN {0}({1}) BODY({2})", sHttpMethod, httpReq.RequestUri, EncryptPwdInStr(sBody)));
                HttpWebResponse httpResponse = wex.Response as HttpWebResponse;

                if (httpResponse != null)
                {
                    string sRespText = string.Empty;

                    LogTrace("RESP ENCODING " + httpResponse.ContentEncoding);

                    if (httpResponse.ContentEncoding.ToLower().Contains("gzip"))
                    {
                        using (GZipStream stream = new GZipStream(httpResponse.GetResponseStream(), CompressionMode.Decompress))
                        {
                            using (StreamReader reader = new StreamReader(stream))
                            {
                                sRespText = reader.ReadToEnd();
                            }
                        }
                    }
                    else
                    {
                        sRespText = new StreamReader(httpResponse.GetResponseStream()).ReadToEnd();
                    }

                    LogTrace(sRespText);
                    // Takes the text after the first "value" : in the error body as the exception
                    // message, removing quotes and CR characters. For example, a line "value" :
                    // "Bad filter" becomes the message Bad filter. Without such a line, a generic
                    // message points to the log.
                    if (string.IsNullOrEmpty(Regex.Match(sRespText, "\"value\" : .*").Value))
                    {
                        throw new Exception("Error occured in SendRequest(), check log file for detail.");
                    }
                    else
                    {
                        throw new Exception(Regex.Match(sRespText, "\"value\" : .*").Value.Replace("\"value\" : ", "").Replace("\"", "").Replace("\r", ""));
                    }
                }
                else
                {
                    // With no HTTP response, as on a timeout or DNS failure, the WebException
                    // itself is rethrown.
                    throw wex;
                }

            }
            catch (Exception)
            {
                throw;
            }

            LogMethodEnded(_sCLASS_NAME, sFunctionName);

            return result;
        }

        /// <summary>
        /// Returns a copy of a JSON body for logging, with the text after "Password": encrypted.
        /// For example, in ..."Password": "p"} the part " "p"" up to the closing brace or next
        /// comma is replaced. It returns null for empty input, such as the GET calls that have no
        /// body.
        /// </summary>
        private string EncryptPwdInStr(string sPlainText)
        {
            if (String.IsNullOrEmpty(sPlainText))
            {
                return null;
            }

            string sPattern = @"(?<=\""Password\"":)[^,}]+";

            string sEncrypted = Regex.Replace(sPlainText, sPattern, EncryptDecrypt.Encrypt(Regex.Match(sPlainText, sPattern).Value));

            return sEncrypted;
        }


        /// <summary>
        /// Formats the request method, URI and selected headers as "Name : value" lines followed by
        /// a blank line, using the values set on the request before it is sent.
        /// </summary>
        private void BuildRequestStringContent(HttpWebRequest request)
        {
            StringBuilder sbBuilder = new StringBuilder();

            sbBuilder.Clear();

            if (request != null)
            {
                sbBuilder.Append(CreateHeaderItem("Method", request.Method.ToString()));

                // Build URI 
                sbBuilder.Append(CreateHeaderItem("RequestUri", request.RequestUri.ToString()));

                sbBuilder.Append(CreateHeaderItem("Accept", request.Accept));

                sbBuilder.Append(CreateHeaderItem("Keep-Alive", request.KeepAlive.ToString()));
                sbBuilder.Append(CreateHeaderItem("ContentType", request.ContentType));
                sbBuilder.Append(CreateHeaderItem("ContentLength", request.ContentLength.ToString()));
                sbBuilder.Append(CreateHeaderItem("Connection", request.Connection));
                sbBuilder.Append(CreateHeaderItem("UserAgent", request.UserAgent));
                sbBuilder.Append(CreateHeaderItem("Timeout", request.Timeout.ToString()));
                sbBuilder.Append(CreateHeaderItem("ProtocolVersion", request.ProtocolVersion.ToString()));
                sbBuilder.Append(CreateHeaderItem("Cookie", request.Headers["Cookie"]));
                sbBuilder.Append(CreateHeaderItem("Prefer", request.Headers["Prefer"]));

                sbBuilder.Append("\n\n");
            }
        }

        /// <summary>
        /// Formats one header line as "Name : value" followed by a newline. A null value leaves the
        /// part after the colon empty.
        /// </summary>
        private string CreateHeaderItem(string strName, string strValue)
        {
            return string.Format("{0} : {1}\n", strName, strValue);
        }

        /// <summary>
        /// JSON-escapes a value for insertion inside existing quotes. JsonConvert.ToString returns
        /// the value quoted, and the first and last characters are cut off. For example, a"b
        /// becomes a\"b, and null is treated as an empty string.
        /// </summary>
        private static string JsonEscape(string sValue)
        {
            string sQuoted = Newtonsoft.Json.JsonConvert.ToString(sValue ?? string.Empty);
            return sQuoted.Substring(1, sQuoted.Length - 2);
        }

        #endregion

        #endregion

        #endregion
    }
}
