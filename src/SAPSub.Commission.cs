/*
 * Prepares and checks SAP Business One documents before they are posted. It handles EDI line price
 * checks, summing line quantities that share a line key, series lookup, the draft document number
 * counter, and duplicate PO or invoice checks against the Service Layer. It also fills commission
 * percentages on each line. Lookups take one of three routes: named SQLQueries through
 * ExecuteSQLQuery when _useSLForSAPSQL is set, an XS URL built on _sXSURL, or a semantic-layer URL
 * built from _sSemURL. Settings come from the shared _oConfigSettings, and warnings go into
 * _WarningMessageList. FixCommision calls QueryCommisstionSetting first; its flags decide which
 * per-source query runs and what each line receives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Xml;
using Newtonsoft.Json.Linq;
using Obdalia.Int.Platform.BSPPlugin;

namespace Obdalia.Int.Platform.BSPSAPB1SL
{
    public partial class SAPSub
    {
        #region private varable

        private readonly int _iCurrentDefaultPageSize = 100000;
        private string[] _sCriteriaArr = { "First Name", "Last Name", "E_Mail", "Phone1" };

        #endregion private varable

        #region private functions

        /// <summary>
        /// Compares the line's UnitPrice with the SAP price and acts on the PRICEVERIFICATION
        /// setting, which is read at partner level only when UsePartnerLevelSettings is true. An
        /// empty setting skips the check. Equal prices, or a setting text that matches no branch,
        /// leave the line unchanged. Example: EDI 10.50 and SAP 10.00 under "Assign the SAP Unit
        /// Price" sets UnitPrice to 10.00 and adds a warning. Under the Validate mode, the same
        /// prices throw.
        /// </summary>
        private void CheckDocumentUpdatePrice(XmlNode xmlLine, decimal dSAPPrice)
        {
            string sMethodName = "CheckDocumentUpdatePrice";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            string sPriceVerification = _oConfigSettings.GetValue("PRICEVERIFICATION", string.Empty, _oConfigSettings.GetBoolValue("UsePartnerLevelSettings", false));

            LogTrace("sPriceVerification:" + sPriceVerification);
            if (string.IsNullOrEmpty(sPriceVerification))
            {
                LogTrace("sPriceVerification is empty");
                return;
            }
            // A missing UnitPrice element gives a NullReferenceException. A non-numeric value
            // makes decimal.Parse throw, so the line must carry a valid price before this runs.
            decimal dEDIPrice = decimal.Parse(xmlLine["UnitPrice"].InnerText);
            string sItemCode = xmlLine["ItemCode"].InnerText;
            LogTrace("Check 0 SAP Price finished!");

            LogTrace("dSAPPrice:" + dSAPPrice.ToString());
            LogTrace("dEDIPrice:" + dEDIPrice.ToString());
            // Decimal equality ignores scale, so an EDI price of 10.0 and an SAP price of 10.00
            // count as equal and trigger no action.
            if (dSAPPrice != dEDIPrice)
            {
                if (sPriceVerification == "Assign the EDI Unit Price (Warning)")
                {
                    _WarningMessageList.Add(string.Format(@"Price Difference for Item: {0} EDI price: {1} SAP price: {2}. ", sItemCode, dEDIPrice, dSAPPrice) + "EDI price has been assigned.");
                }
                else if (sPriceVerification == "Assign the SAP Unit Price")
                {
                    // Replaces the UnitPrice text with the SAP value, so later steps that read the
                    // line see the SAP price.
                    CreateChildNode(xmlLine, "UnitPrice", dSAPPrice.ToString());
                    _WarningMessageList.Add(string.Format(@"Price Difference for Item: {0} EDI price: {1} SAP price: {2}. ", sItemCode, dEDIPrice, dSAPPrice) + "SAP price has been assigned.");
                }
                else if (sPriceVerification == "Validate EDI/SAP Price (Error if Different)")
                {
                    throw new Exception(string.Format(@"Price Difference for Item: {0} EDI price: {1} SAP price: {2}. ", sItemCode, dEDIPrice, dSAPPrice));
                }
            }

            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        /// <summary>
        /// Keeps one line node per line key in the dictionary. The first node for a key is stored
        /// as it is. A later node with the same key must have the same ItemCode, and its quantity
        /// is added to the stored one. Example: key "2" holds item A with quantity 3, and a new
        /// line for A with quantity 5 arrives; the entry becomes a copy with quantity 8. A
        /// different item throws instead.
        /// </summary>
        private void MergeLineNodeQtyByLineKey(XmlNode xmlLineNode, Dictionary<string, XmlNode> dicLineNodeByLineKey, string sLineKey)
        {
            if (!dicLineNodeByLineKey.ContainsKey(sLineKey))
            {
                dicLineNodeByLineKey.Add(sLineKey, xmlLineNode);
                return;
            }

            // Works on clones, so neither the stored node nor the incoming node is changed. The
            // dictionary then holds a detached copy with no parent, not the node from the source
            // document.
            XmlNode xmlExistLineNode = dicLineNodeByLineKey[sLineKey].Clone();
            XmlNode MergeLine = xmlLineNode.Clone();
            string sExistItem = GetElementValue(xmlExistLineNode, "ItemCode");
            string sMappingItem = GetElementValue(MergeLine, "ItemCode");
            if (sExistItem == sMappingItem)
            {
                // Quantities are parsed as integers, so a value such as "2.5" throws here rather
                // than being merged.
                int iExistQty = TryParseXmlToInt(xmlExistLineNode, "Quantity");
                int iMapingQty = TryParseXmlToInt(MergeLine, "Quantity");
                xmlExistLineNode.SelectNodes("Quantity").Item(0).InnerXml = (iExistQty + iMapingQty).ToString();
                dicLineNodeByLineKey[sLineKey] = xmlExistLineNode;
            }
            else
            {
                // Reports the key plus one as the line number, so key "2" appears as Line Number
                // 3. A key that is not an integer makes int.Parse throw a FormatException before
                // this message is built.
                throw new Exception(string.Format("Item {0} does not match the Line Number {1} in SAP", sMappingItem, (int.Parse(sLineKey) + 1).ToString()));
            }
        }

        /// <summary>
        /// Reads the inner XML of the first child named tagName. Empty text returns 0. Text that is
        /// not an integer throws an error naming the tag. A missing child makes Item(0) return
        /// null, which gives a NullReferenceException.
        /// </summary>
        private int TryParseXmlToInt(XmlNode currentItem, string tagName)
        {
            var currentQQ = currentItem.SelectNodes(tagName).Item(0).InnerXml;
            if (string.IsNullOrEmpty(currentQQ))
            {
                return 0;
            }
            else
            {
                int resultInt;

                if (int.TryParse(currentQQ, out resultInt))
                {
                    return resultInt;
                }
                else
                {
                    throw new Exception(string.Format("Invalid value {0}", tagName));
                }
            }
        }

        private decimal TryParseXmlToDecimal(XmlNode currentItem, string tagName)
        {
            // As TryParseXmlToInt, for quantities that may have decimals.
            var currentQQ = currentItem.SelectNodes(tagName).Item(0).InnerXml;
            decimal resultDecimal;
            if (string.IsNullOrEmpty(currentQQ))
            {
                return 0;
            }
            // decimal.TryParse uses the current culture, so a value like "1,5" can parse
            // differently depending on the machine's regional settings.
            if (decimal.TryParse(currentQQ, out resultDecimal))
            {
                return resultDecimal;
            }
            throw new Exception(string.Format("Invalid value {0}", tagName));
        }

        /// <summary>
        /// Builds an attribute in the parent's owner document, using that document's BaseURI as the
        /// namespace. The attribute is not attached, so the caller must add it. The parent must
        /// belong to a document, because OwnerDocument is null for an XmlDocument itself.
        /// </summary>
        private XmlNode CreateXmlAttributeNode(XmlNode xmlParentNode, string sName, string sValue)
        {
            XmlNode xmlNode = xmlParentNode.OwnerDocument.CreateNode(XmlNodeType.Attribute, sName, xmlParentNode.OwnerDocument.BaseURI);
            xmlNode.Value = sValue;
            return xmlNode;
        }

        /// <summary>
        /// SetNamedItem replaces any BaseEntry attribute already on the request node, so calling
        /// this twice keeps only the last value.
        /// </summary>
        private void AddBaseEntry(XmlNode xmlRequest, string BaseEntry)
        {
            string sMethodName = "AddBaseEntry()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            xmlRequest.Attributes.SetNamedItem(CreateXmlAttributeNode(xmlRequest, "BaseEntry", BaseEntry));
            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        /// <summary>
        /// Reads SOSeries without the partner-level flag. When it is empty, oDocument is left
        /// untouched. Otherwise it looks up the series by object code and series name through the
        /// configured route and copies the first row's Series into the document. No rows throws an
        /// error naming both the series and sSalesDocument.
        /// </summary>
        private void ProcessSeries(JObject oDocument, int iObjectCode, string sSalesDocument)
        {
            string sMethodName = "ProcessSeries()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            string series = _oConfigSettings.GetValue("SOSeries");
            if (!string.IsNullOrEmpty(series))
            {
                if (_useSLForSAPSQL)
                {
                    var param = new JObject();
                    // The SQLQuery route sends both parameters in one ParamList string joined by
                    // "&". Only the series name is escaped.
                    var ParamList = new JProperty("ParamList", string.Format("ObjectCode='{0}'&sSeriesName='{1}'", iObjectCode, EscapeCharacter(series)));
                    param.Add(ParamList);

                    var getSeriesResultsArr = GetSQLQueryJArrayByJO(ExecuteSQLQuery("TRCGetSeries", param.ToString()));
                    if (getSeriesResultsArr != null && getSeriesResultsArr.Count > 0)
                    {
                        SetJObjectValue(oDocument, "Series", getSeriesResultsArr.First["Series"].ToString());
                    }
                    else
                    {
                        throw new Exception(string.Format("Series: {0} does not exist in Sales Document: {1}.", series, sSalesDocument));
                    }
                }
                else
                {
                    JArray getSeriesResultsArr;
                    string url;
                    if (!_useSemantic)
                    {
                        url = _sXSURL + "GetSeriesParm(ObjectCode='{0}',SeriesName='{1}')/Results?$format=json";
                        url = string.Format(url, iObjectCode, EscapeCharacter(series));

                        getSeriesResultsArr = GetJArrayByXS(url);
                    }
                    else
                    {
                        // The semantic route calls EscapeCharacter with the extra true argument,
                        // while the XS and SQL routes use the single-argument form.
                        url = string.Format(_sSemURL, _sSLServer, "GetSeries", string.Format("ObjectCode='{0}',SeriesName='{1}'", iObjectCode, EscapeCharacter(series, true)));
                        getSeriesResultsArr = GetJArrayBySL(url);
                    }
                    if (getSeriesResultsArr != null && getSeriesResultsArr.Count > 0)
                    {
                        SetJObjectValue(oDocument, "Series", ((JObject)getSeriesResultsArr.First)["Series"].ToString());
                    }
                    else
                    {
                        throw new Exception(string.Format("Series: {0} does not exist in Sales Document: {1}.", series, sSalesDocument));
                    }
                }
            }

            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        /// <summary>
        /// Returns 0 when UseNextDraftDocumentNumber is off. Otherwise it reads
        /// NextDraftDocNo.NextDocumentNumber as a double and casts it to int, which drops any
        /// fraction, so 12.9 becomes 12. The counter is not advanced here.
        /// </summary>
        private int GetNextDraftDocNum()
        {
            string sMethodName = "GetNextDraftDocNum()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            bool bUseNextDocNo = _oConfigSettings.GetBoolValue("UseNextDraftDocumentNumber", false, true);
            if (!bUseNextDocNo)
            {
                return 0;
            }
            double dNextDocNo = _oConfigSettings.GetDoubleValue("NextDraftDocNo.NextDocumentNumber", 0, bUseNextDocNo);
            LogMethodEnded(_sCLASS_NAME, sMethodName);
            return (int)dNextDocNo;
        }

        /// <summary>
        /// Asks RequestNextDocumentNumber for a number for _sOldCardCode and writes it back to the
        /// setting before returning it. Convert.ToInt32 throws on a non-numeric string or one
        /// outside the int range. Returns 0 when the feature is off, and makes no request in that
        /// case.
        /// </summary>
        private int GetNextDraftDocNum(bool _bPrtnSetting)
        {
            string sMethodName = "GetNextDraftDocNum()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            bool bUseNextDocNo = _oConfigSettings.GetBoolValue("UseNextDraftDocumentNumber", false, true);
            LogTrace("bUseNextDocNo:" + bUseNextDocNo);
            if (!bUseNextDocNo)
            {
                return 0;
            }
            string sNextDocNo = RequestNextDocumentNumber(_sOldCardCode, _bPrtnSetting, "NextDraftDocNo.NextDocumentNumber");
            _oConfigSettings.SetValue("NextDraftDocNo.NextDocumentNumber", sNextDocNo, bUseNextDocNo);
            return Convert.ToInt32(sNextDocNo);
        }

        /// <summary>
        /// Stores the number after latestDocNum as the next draft number, so 41 becomes "42". When
        /// latestDocNum equals the ceiling 99999999999999999, it wraps to 1. It then writes changed
        /// configuration entries back through UpdateTransactionConfiguration.
        /// </summary>
        private void SetNextDraftDocNum(long latestDocNum)
        {
            string sMethodName = "SetNextDraftDocNum()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            bool bUseNextDocNo = _oConfigSettings.GetBoolValue("UseNextDraftDocumentNumber", false, true);
            if (!bUseNextDocNo)
            {
                return;
            }
            if (latestDocNum == 99999999999999999)
            {
                latestDocNum = 1;
            }
            else
            {
                latestDocNum++;
            }
            _oConfigSettings.SetValue("NextDraftDocNo.NextDocumentNumber", latestDocNum.ToString(), bUseNextDocNo);
            // Each entry from index 1 onward that IsUpdated reports is sent with its account id,
            // transaction type and XML. Entries that were not changed are skipped.
            for (int i = 1; i < _oConfigSettings.Count; i++)
            {
                if (_oConfigSettings.IsUpdated(i))
                {
                    LogTrace("DoExportTxns(): UpdateTransactionConfiguration; " + _oConfigSettings.GetAcctId(i) + ";" + _oConfigSettings.GetTxnType(i) + ";" + _oConfigSettings.GetXml(i).OuterXml);
                    UpdateTransactionConfiguration(_oConfigSettings.GetAcctId(i), _oConfigSettings.GetTxnType(i), _oConfigSettings.GetXml(i).OuterXml);
                }
            }
            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        /// <summary>
        /// When DuplicatePO is enabled, queries the sQueryOrder entity set for documents that are
        /// not cancelled and share the CardCode and PO number, and optionally the ship-to or store.
        /// It throws the built reason if any DocNum comes back. DuplicatePOCheck decides which
        /// header fields form the match.
        /// </summary>
        private void ProcessDuplicatePONum(XmlNode xmlHeader, string sQueryOrder, string sObjectCode, bool bDuplicatePOParterSetting)
        {
            string sMethodName = "ProcessDuplicatePONum()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            if (_oConfigSettings.GetBoolValue("DuplicatePO", false, bDuplicatePOParterSetting))
            {
                string sqlQueray = "https://" + _sSLServer + "/b1s/v1/{0}?$filter=(CardCode eq '{1}') and CancelStatus eq 'csNo'";
                string strShipCode = " and (ShipToCode eq '{0}')";
                string strPONum = " and (U_TRC_PONm eq '{0}')";
                string strDoc = " and (DocObjectCode eq '{0}')";
                string strSelect = " &$select=DocNum";
                string sErrorReason = "Error: Duplicate PO #: {0}";
                string strShipCode2 = " and Store #: {0}";

                string strPONumValue = xmlHeader["U_TRC_PONm"] == null ? string.Empty : xmlHeader["U_TRC_PONm"].InnerText;
                string strShipCodeValue = xmlHeader["ShipToCode"] == null ? string.Empty : xmlHeader["ShipToCode"].InnerText;
                string url = string.Empty;
                string sReason = string.Empty;
                string sPOCheck = _oConfigSettings.GetValue("DuplicatePOCheck");
                // Store-number modes match U_TRC_ConsSt instead of ShipToCode. Other modes keep
                // ShipToCode and relabel the message part as "ShipToCode".
                if ((sPOCheck.Equals("Purchase Order Number and Store Number") || sPOCheck.Equals("NumAtCard and Store Number")))
                {
                    strShipCode = " and (U_TRC_ConsSt eq '{0}')";
                    strShipCodeValue = xmlHeader["U_TRC_ConsSt"]?.InnerText;
                }
                else
                {
                    strShipCode2 = strShipCode2.Replace("Store #", "ShipToCode");
                }

                // NumAtCard modes swap the PO field for NumAtCard in both the filter and the
                // message. Example: "NumAtCard and Store Number" with NumAtCard A1 and store S9
                // gives the filter clauses "(NumAtCard eq 'A1') and (U_TRC_ConsSt eq 'S9')" and
                // the reason "Error: Duplicate NumAtCard: A1 and Store #: S9".
                if (sPOCheck.StartsWith("NumAtCard"))
                {
                    strPONum = strPONum.Replace("U_TRC_PONm", "NumAtCard");
                    strPONumValue = xmlHeader["NumAtCard"]?.InnerText;
                    sErrorReason = sErrorReason.Replace("PO #", "NumAtCard");
                }
                // An empty or missing PO value skips the query entirely, so documents without a PO
                // number never fail this check.
                if (!string.IsNullOrEmpty(strPONumValue))
                {
                    url = string.Format(sqlQueray, sQueryOrder, EscapeCharacter(xmlHeader["CardCode"].InnerText));
                    url += string.Format(strPONum, EscapeCharacter(strPONumValue));
                    sReason = string.Format(sErrorReason, strPONumValue);
                    // The ship-to or store clause is added only when the header has that value.
                    // Without it, any document with the same PO for the customer counts as a
                    // duplicate.
                    if (!string.IsNullOrEmpty(strShipCodeValue))
                    {
                        url += string.Format(strShipCode, EscapeCharacter(strShipCodeValue));
                        sReason += string.Format(strShipCode2, strShipCodeValue);
                    }

                    // Draft queries also filter on DocObjectCode 17, so only drafts of that object
                    // type are compared.
                    if (sQueryOrder == "Drafts")
                    {
                        url += string.Format(strDoc, "17");
                    }

                    // The filter is escaped before $select is appended, so the select option stays
                    // unescaped.
                    url = EscapeUrl(url) + strSelect;
                    var req = WebRequest.Create(new Uri(url)) as HttpWebRequest;

                    JObject oRet = this.SendRequest(req, null, "GET");

                    // Any row in the OData value array means a matching document exists.
                    if (oRet["value"].First != null)
                    {
                        throw new Exception(sReason);
                    }
                }
            }
            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        /// <summary>
        /// When DuplicateInvoice is enabled and NumAtCard is not empty, queries Invoices that are
        /// not cancelled and share the CardCode and NumAtCard. By default it also matches the
        /// store, and it throws if any invoice matches. Whether or not the check runs, it ends by
        /// making sure the header has a NumAtCard element holding the value read at the start.
        /// </summary>
        private void ProcessDuplicateInvNum(XmlNode xmlHeader, bool bPartnerSetting)
        {
            string sMethodName = "ProcessDuplicateInvNum()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            string sNumAtCard = string.Empty;
            XmlNode xmlSeriesNode = xmlHeader.SelectSingleNode("Series");
            string strSeries = null;
            if (xmlSeriesNode != null && !string.IsNullOrEmpty(xmlSeriesNode.InnerText))
            {
                strSeries = xmlSeriesNode.InnerText;                
            }
            else
            {
                strSeries = string.Empty;
            }

            sNumAtCard = xmlHeader.SelectSingleNode("NumAtCard") == null ? string.Empty : xmlHeader.SelectSingleNode("NumAtCard").InnerText;
            if (_oConfigSettings.GetBoolValue("DuplicateInvoice", false, bPartnerSetting))
            {
                string sqlQueray = "https://" + _sSLServer + "/b1s/v1/Invoices?$filter=(CardCode eq '{0}') and CancelStatus eq 'csNo'";
                string sNumAtCardCond = " and (NumAtCard eq '{0}')";
                string sFieldConsSt = " and (U_TRC_ConsSt eq '{0}')";
                string sSelect = " &$select=DocNum";
                string sErrorReason = "Error: Duplicate NumAtCard: {0}";
                string sFieldConsSt2 = " and Store #: {0}";

                string sNumAtCardValue = sNumAtCard;
                string sFieldConsVal = xmlHeader["U_TRC_ConsSt"]?.InnerText;
                string url = string.Empty;
                string sReason = string.Empty;
                
                if (!string.IsNullOrEmpty(sNumAtCardValue))
                {
                    url = string.Format(sqlQueray, EscapeCharacter(xmlHeader["CardCode"].InnerText)) + string.Format(sNumAtCardCond, EscapeCharacter(sNumAtCardValue));
                    sReason = string.Format(sErrorReason, sNumAtCard);

                    //Added to support "Duplicate Invoice Error Check Criteria" selection
                    var condition = _oConfigSettings.GetValue("DuplicateInvoiceCheck", "Customer Ref. NO. and Store Number", bPartnerSetting);
                    // An empty setting falls back to the default, which includes the store in the
                    // match.
                    condition = string.IsNullOrEmpty(condition) ? "Customer Ref. NO. and Store Number" : condition;
                    if (condition.Equals("Customer Ref. NO. and Store Number"))
                    {
                        // When the header has no store value, the clause is still added with an
                        // empty string. Matches are then limited to invoices whose store field
                        // equals ''.
                        url += string.Format(sFieldConsSt, string.IsNullOrEmpty(sFieldConsVal) ? string.Empty : EscapeCharacter(sFieldConsVal));
                        sReason += string.Format(sFieldConsSt2, sFieldConsVal);
                    }
                    
                    url = EscapeUrl(url) + sSelect;
                    var req = WebRequest.Create(new Uri(url)) as HttpWebRequest;
                    JObject oRet = this.SendRequest(req, null, "GET");

                    if (oRet["value"].First != null)
                    {
                        throw new Exception(sReason);
                    }
                }
            }
            // When absent, creates a NumAtCard element with no namespace and appends it at the end
            // of the header, so later steps can rely on the element being present.
            XmlNode xmlNumAtCardNew = xmlHeader.SelectSingleNode("NumAtCard");
            if (xmlNumAtCardNew == null)
            {
                xmlNumAtCardNew = xmlHeader.OwnerDocument.CreateNode(XmlNodeType.Element, "NumAtCard", null);
                xmlHeader.AppendChild(xmlNumAtCardNew);
            }
            xmlNumAtCardNew.InnerText = sNumAtCard;

            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        /// <summary>
        /// Adds a CommisionPercent child to each Line, or to each Item when there are no such
        /// Lines, that does not have one yet. The first commission flag that is set chooses the
        /// source: customer, then sales employee, then item. With no flag set, each line gets 0.00.
        /// </summary>
        private void FixCommision(XmlNode document)
        {
            CommissionFix cf = new CommissionFix();
            QueryCommisstionSetting(cf);
            XmlNodeList xmlLines = document.SelectNodes("descendant::Line[not(CommisionPercent)] ");
            XmlNodeList xmlItems = document.SelectNodes("descendant::Item[not(CommisionPercent)] ");
            // Lines take precedence. Example: two Line nodes and three Item nodes without
            // commission means only the two Lines are filled, and the Items are ignored. Both
            // searches use descendant, so nested nodes are included.
            XmlNodeList xmlUseLines = xmlLines.Count != 0 ? xmlLines : xmlItems;
            if (xmlUseLines.Count == 0)
            {
                return;
            }

            #region rewrite
            if (cf.useCustomerComm)
            {
                // Uses the first CardCode anywhere in the document. A document without one gives a
                // NullReferenceException.
                string CustomerCode = document.SelectSingleNode("//CardCode").InnerText;
                QueryCustomerCommPect(cf, CustomerCode);
                foreach (XmlNode xmlNode in xmlUseLines)
                {
                    XmlNode xmlCommisionNode = xmlNode.OwnerDocument.CreateElement("CommisionPercent");
                    xmlCommisionNode.InnerText = cf.CustomerCommPect.ToString();
                    xmlNode.AppendChild(xmlCommisionNode);
                }
            }
            else if (cf.useEmployeeComm)
            {
                // Without an SLPCode element, the customer query supplies EmployeeCommPect from
                // the customer's default employee column. With one, the employee's own Commission
                // is used, looked up by name.
                if (document.SelectSingleNode("//SLPCode") == null)
                {
                    string CustomerCode = document.SelectSingleNode("//CardCode").InnerText;
                    QueryCustomerCommPect(cf, CustomerCode);
                }
                else
                {
                    string EmployeeName = document.SelectSingleNode("//SLPCode").InnerText;
                    QueryEmployeeCommPect(cf, EmployeeName);
                }
                foreach (XmlNode xmlNode in xmlUseLines)
                {
                    XmlNode xmlCommisionNode = xmlNode.OwnerDocument.CreateElement("CommisionPercent");
                    xmlCommisionNode.InnerText = cf.EmployeeCommPect.ToString();
                    xmlNode.AppendChild(xmlCommisionNode);
                }
            }
            else if (cf.useItemComm)
            {
                // Collects every line's ItemCode, null when a line has none, so a single query can
                // cover all items. Lines whose code is not in the results get no CommisionPercent
                // node.
                List<string> ItemList = new List<string>();
                foreach (XmlNode xmlNode in xmlUseLines)
                {
                    XmlNode xmlItemCodeNode = xmlNode.SelectSingleNode("ItemCode");
                    ItemList.Add(xmlItemCodeNode?.InnerText);
                }
                QueryItemCommPect(cf, ItemList);
                foreach (XmlNode xmlNode in xmlUseLines)
                {
                    XmlNode xmlItemCodeNode = xmlNode.SelectSingleNode("ItemCode");
                    string ItemCode = xmlItemCodeNode?.InnerText;
                    XmlElement xmlCommisionNode = xmlNode.OwnerDocument.CreateElement("CommisionPercent");
                    if (ItemCode != null && cf.ItemCommPectDic.ContainsKey(ItemCode))
                    {
                        xmlCommisionNode.InnerText = cf.ItemCommPectDic[ItemCode].ToString();
                        xmlNode.AppendChild(xmlCommisionNode);
                    }
                }
            }
            else
            {
                foreach (XmlNode xmlNode in xmlUseLines)
                {
                    XmlNode xmlCommisionNode = xmlNode.OwnerDocument.CreateElement("CommisionPercent");
                    xmlCommisionNode.InnerText = "0.00";
                    xmlNode.AppendChild(xmlCommisionNode);
                }
            }
            #endregion rewrite
        }

        /// <summary>
        /// Fetches the administration row through the configured route and converts CrdCommUse,
        /// SlpCommUse and ItmCommUse from Y/N into the three flags on cf. An empty or null result
        /// leaves cf unchanged.
        /// </summary>
        private void QueryCommisstionSetting(CommissionFix cf)
        {
            string sMethodName = "QueryCommisstionSetting";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            JArray getCommisstionSettingResultsArr = null;
            if (_useSLForSAPSQL)
            {
                var getCommisstionSettingResultsJO = ExecuteSQLQuery("TRCGetAdmin", string.Empty);
                getCommisstionSettingResultsArr = GetSQLQueryJArrayByJO(getCommisstionSettingResultsJO);
            }
            else
            {
                if (!_useSemantic)
                {
                    string url = _sXSURL + "GetAdminParm(tmpParm='')/Results?$format=json";
                    getCommisstionSettingResultsArr = GetJArrayByXS(url);
                }
                else
                {
                    string url = string.Format(_sSemURL, _sSLServer, "GetAdmin", string.Format("tmpParm=''"));
                    getCommisstionSettingResultsArr = GetJArrayBySL(url);
                }
            }
            if (getCommisstionSettingResultsArr != null && getCommisstionSettingResultsArr.Count > 0)
            {
                LogTrace(ThreadName + ":result:" + getCommisstionSettingResultsArr[0].ToString());
                // Replace turns "Y" into "True" and "N" into "False" before Convert.ToBoolean. Any
                // other value makes Convert.ToBoolean throw a FormatException.
                cf.useCustomerComm = Convert.ToBoolean(getCommisstionSettingResultsArr[0]["CrdCommUse"].ToString().Replace("Y", "True").Replace("N", "False"));
                cf.useEmployeeComm = Convert.ToBoolean(getCommisstionSettingResultsArr[0]["SlpCommUse"].ToString().Replace("Y", "True").Replace("N", "False"));
                cf.useItemComm = Convert.ToBoolean(getCommisstionSettingResultsArr[0]["ItmCommUse"].ToString().Replace("Y", "True").Replace("N", "False"));
            }
            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        /// <summary>
        /// Fills both CustomerCommPect and EmployeeCommPect from the customer's row. If several
        /// rows come back, the last one wins. No rows leaves both values as they were.
        /// </summary>
        private void QueryCustomerCommPect(CommissionFix cf, string CustomerCode)
        {
            string sMethodName = "QueryCustomerCommPect";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            JArray getCommisstionSettingResultsArr;
            if (_useSLForSAPSQL)
            {
                var param = new JObject();
                var ParamList = new JProperty("ParamList", "sCardCode='" + EscapeCharacter(CustomerCode) + "'");
                param.Add(ParamList);

                var getCommisstionSettingResultsJO = ExecuteSQLQuery("TRCGetCusComPect", param.ToString());
                getCommisstionSettingResultsArr = GetSQLQueryJArrayByJO(getCommisstionSettingResultsJO);
            }
            else
            {
                string url;
                if (!_useSemantic)
                {
                    url = _sXSURL + "GetCusComPectParm(cardCode='{0}')/Results?$format=json";
                    url = string.Format(url, EscapeCharacter(CustomerCode));
                    getCommisstionSettingResultsArr = GetJArrayByXS(url);
                }
                else
                {
                    url = string.Format(_sSemURL, _sSLServer, "GetCusComPect", string.Format("cardCode='{0}'", EscapeCharacter(CustomerCode, true)));
                    getCommisstionSettingResultsArr = GetJArrayBySL(url);
                }
            }
            foreach (var b in getCommisstionSettingResultsArr)
            {
                // double.Parse uses the current culture, and throws when the column is missing or
                // not numeric.
                cf.CustomerCommPect = double.Parse(b["CustomerCommissionPect"].ToString());
                cf.EmployeeCommPect = double.Parse(b["D_EmployeeCommissionPect"].ToString());
            }
            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        /// <summary>
        /// Sets EmployeeCommPect from the first row's Commission column for the given sales
        /// employee name. An empty result keeps the earlier value, such as the one
        /// QueryCustomerCommPect may have set.
        /// </summary>
        private void QueryEmployeeCommPect(CommissionFix cf, string EmployeeName)
        {
            string sMethodName = "QueryEmployeeCommPect";
            JArray getCommisstionSettingResultsArr;
            if (_useSLForSAPSQL)
            {
                var param = new JObject();
                var ParamList = new JProperty("ParamList", "slpName='" + EscapeCharacter(EmployeeName) + "'");
                param.Add(ParamList);

                var getCommisstionSettingResultsJO = ExecuteSQLQuery("TRCGetEmp", param.ToString());
                getCommisstionSettingResultsArr = GetSQLQueryJArrayByJO(getCommisstionSettingResultsJO);
            }
            else
            {
                string url;
                if (!_useSemantic)
                {
                    url = _sXSURL + "GetEmpParm(slpName='{0}')/Results?$format=json";
                    url = string.Format(url, EscapeCharacter(EmployeeName));
                    getCommisstionSettingResultsArr = GetJArrayByXS(url);
                }
                else
                {
                    url = string.Format(_sSemURL, _sSLServer, "GetEmp", string.Format("slpName='{0}'", EscapeCharacter(EmployeeName, true)));
                    getCommisstionSettingResultsArr = GetJArrayBySL(url);
                }
            }
            if (getCommisstionSettingResultsArr.Count > 0)
            {
                cf.EmployeeCommPect = double.Parse(getCommisstionSettingResultsArr[0]["Commission"].ToString());
            }
            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }


        /// <summary>
        /// Removes duplicate item codes, then fetches commission rows for them. The SQL route runs
        /// one query per item. The XS route sends all codes in one call. The semantic route splits
        /// the list through PartitionGetJArrayBySL. Each row's CommisPcnt is stored in
        /// ItemCommPectDic under its ItemCode.
        /// </summary>
        private void QueryItemCommPect(CommissionFix cf, List<string> ItemList)
        {
            string sMethodName = "QueryItemCommPect";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            ItemList = ItemList.Distinct().ToList();
            LogTrace("already optimized!");
            string sUrlFormat, sItemCodes;
            JArray getCommisstionSettingResultsArr;
            int amount = ItemList.Count();
            LogTrace(amount.ToString());
            // Joins the codes with "_" unless _bOverrideSeparator selects _sCalcSeparator.
            // Example: A1 and B2 become "A1_B2" by default.
            sItemCodes = string.Join(_bOverrideSeparator ? _sCalcSeparator : "_", ItemList);

            if (_useSLForSAPSQL)
            {
                getCommisstionSettingResultsArr = new JArray();
                foreach (var item in ItemList)
                {
                    var param = new JObject();
                    // Null or empty codes are passed through unescaped. A null code concatenates
                    // as empty, giving item=''.
                    var ParamList = new JProperty("ParamList", "item='" + (string.IsNullOrEmpty(item) ? item : EscapeCharacter(item)) + "'");
                    param.Add(ParamList);

                    var getCommisstionSettingResultsJO = ExecuteSQLQuery("TRCGetItemComm", param.ToString());
                    var sqlResultsArr = GetSQLQueryJArrayByJO(getCommisstionSettingResultsJO);
                    if ((sqlResultsArr != null) && (sqlResultsArr.Count() > 0))
                    {
                        foreach (var res in sqlResultsArr)
                        {
                            getCommisstionSettingResultsArr.Add(res);
                        }
                    }
                }
            }
            else
            {
                if (_bOverrideSeparator)
                {
                    if (!_useSemantic)
                    {
                        // The "2" variants take the separator as an extra parameter, so the server
                        // splits on _sCalcSeparator instead of "_".
                        sUrlFormat = _sXSURL + "GetItemComm2Parm(ItmArr='{0}',Separator='{1}')/Results?$format=json";
                        getCommisstionSettingResultsArr = GetJArrayByXS(string.Format(sUrlFormat, EscapeCharacter(sItemCodes), _sCalcSeparator));
                    }
                    else
                    {
                        getCommisstionSettingResultsArr = PartitionGetJArrayBySL(EscapeCharacter(sItemCodes, true), "GetItemComm2", "ItmArr='{0}',Separator='{1}'");
                    }
                }
                else
                {
                    if (!_useSemantic)
                    {
                        sUrlFormat = _sXSURL + "GetItemCommParm(ItmArr='{0}')/Results?$format=json";
                        getCommisstionSettingResultsArr = GetJArrayByXS(string.Format(sUrlFormat, EscapeCharacter(sItemCodes)));
                    }
                    else
                    {
                        getCommisstionSettingResultsArr = PartitionGetJArrayBySL(EscapeCharacter(sItemCodes, true), "GetItemComm", "ItmArr='{0}'");
                    }
                }
            }

            if (getCommisstionSettingResultsArr != null && getCommisstionSettingResultsArr.Count > 0)
            {
                foreach (var b in getCommisstionSettingResultsArr)
                {
                    if (b != null && b["ItemCode"] != null)
                    {
                        // Dictionary.Add throws if two rows share an ItemCode. A missing
                        // CommisPcnt passes null to double.Parse, which throws.
                        cf.ItemCommPectDic.Add(b["ItemCode"].ToString(), double.Parse(b["CommisPcnt"]?.ToString()));
                    }
                }
            }
            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        /// <summary>
        /// Splits a separator-joined list into pieces of at most 200 characters and calls the
        /// semantic endpoint once per piece, adding all rows to one JArray. Each cut is made at the
        /// last separator within the first 200 characters. Example: for a 450-character list whose
        /// last "_" before position 200 is at index 195, the first call sends characters 0 to 194
        /// and the rest starts at that separator. A first 200 characters with no separator make
        /// LastIndexOf return -1, and Substring then throws.
        /// </summary>
        private JArray PartitionGetJArrayBySL(string longStr, string cmd, string paramFormat)
        {
            JArray itemsArray = new JArray();
            int num;
            string left, right;
            while (longStr.Length > 200)
            {
                num = longStr.Substring(0, 200).LastIndexOf(_bOverrideSeparator ? _sCalcSeparator : "_");
                left = longStr.Substring(0, num);
                // The right part keeps the separator, so every piece after the first begins with
                // it.
                right = longStr.Substring(num);
                string url;
                JArray result;
                url = string.Format(_sSemURL, _sSLServer, cmd, _bOverrideSeparator ? string.Format(paramFormat, left, _sCalcSeparator) : string.Format(paramFormat, left));
                result = GetJArrayBySL(url);
                if (result != null && result.Count > 0)
                {
                    foreach (var b in result)
                    {
                        itemsArray.Add(b);
                    }
                }
                longStr = right;
            }
            // Sends whatever remains after the loop, including the whole string when it was 200
            // characters or fewer.
            if (longStr.Length > 0)
            {
                string url;
                JArray result;
                url = string.Format(_sSemURL, _sSLServer, cmd, _bOverrideSeparator ? string.Format(paramFormat, longStr, _sCalcSeparator) : string.Format(paramFormat, longStr));
                result = GetJArrayBySL(url);
                if (result != null && result.Count > 0)
                {
                    foreach (var b in result)
                    {
                        itemsArray.Add(b);
                    }
                }
            }
            return itemsArray;
        }
        /// <summary>
        /// Normalizes an ASN type, matched case-insensitively, to its code, accepting either the
        /// descriptive name or the code. Example: "pick and pack" becomes "SOPI". "No ASN" is
        /// returned in mixed case. An unknown value returns false and leaves sType unchanged. A
        /// null sType throws at ToUpper.
        /// </summary>
        private bool CheckAsnType(ref string sType)
        {
            bool bReturn = true;
            switch (sType.ToUpper())
            {
                case "STANDARD":
                case "SOIP":
                    sType = "SOIP";
                    break;

                case "PICK AND PACK":
                case "SOPI":
                    sType = "SOPI";
                    break;

                case "NO PACK":
                case "SOI":
                    sType = "SOI";
                    break;

                case "PALLET STANDARD":
                case "SOITP":
                    sType = "SOITP";
                    break;

                case "PALLET PICK AND PACK":
                case "SOTPI":
                    sType = "SOTPI";
                    break;

                case "NO ASN":
                    sType = "No ASN";
                    break;

                default:
                    bReturn = false;
                    break;
            }
            return bReturn;
        }

        /// <summary>
        /// Maps the same accepted names and codes to an "Advance Ship Notice" transaction type.
        /// Example: "Pallet Standard" gives "Advance Ship Notice SOITP". An unknown value returns
        /// false and leaves sTransactionType unchanged.
        /// </summary>
        private bool CheckAsnType(string sType, ref string sTransactionType)
        {
            bool bReturn = true;
            switch (sType.ToUpper())
            {
                case "STANDARD":
                case "SOIP":
                    sTransactionType = "Advance Ship Notice SOIP";
                    break;

                case "PICK AND PACK":
                case "SOPI":
                    sTransactionType = "Advance Ship Notice SOPI";
                    break;

                case "NO PACK":
                case "SOI":
                    sTransactionType = "Advance Ship Notice SOI";
                    break;

                case "PALLET STANDARD":
                case "SOITP":
                    sTransactionType = "Advance Ship Notice SOITP";
                    break;

                case "PALLET PICK AND PACK":
                case "SOTPI":
                    sTransactionType = "Advance Ship Notice SOTPI";
                    break;

                case "NO ASN":
                    sTransactionType = "Advance Ship Notice NoASN";
                    break;

                default:
                    bReturn = false;
                    break;
            }
            return bReturn;
        }

        /// <summary>
        /// POSTs sParam to the named SQLQueries List action on the Service Layer. A null response
        /// throws with the query name. Callers pass the returned object to GetSQLQueryJArrayByJO to
        /// read the rows.
        /// </summary>
        private JObject ExecuteSQLQuery(string sQuery, string sParam)
        {
            string sMethodName = "ExecuteSQLQuery";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            string url = "https://" + _sSLServer + "/b1s/v1/SQLQueries('" + sQuery + "')/List ";
            JObject getSLResultsJO = CallSLApiGetJObj(url, sParam, "POST");
            if (getSLResultsJO == null)
            {
                throw new Exception(string.Format("Create SQL Query {0} Failed.", sQuery));
            }
            // Strips the metadata and the echoed SqlText so that only result data remains in the
            // returned object.
            getSLResultsJO.Remove("odata.metadata");
            getSLResultsJO.Remove("SqlText");
            LogMethodEnded(_sCLASS_NAME, sMethodName);
            return getSLResultsJO;
        }
        #endregion private functions

    }
}
