/*
 * Looks up, creates and updates customers (business partners) in SAP Business One and prepares
 * incoming order lines for sales order creation or change. A customer lookup picks contact fields
 * from the customer XML according to a criteria string. It then queries partners in one of three
 * ways, chosen by the `_useSLForSAPSQL` and `_useSemantic` flags: a named Service Layer SQL query,
 * a semantic-layer URL, or an XS OData URL. Creation, update, ship-to validation and new-code
 * generation call the Service Layer on `_sSLServer` directly. The line-grouping methods mark each
 * XML line with an `OriginLineMatched` attribute, merge lines into keyed dictionaries, price the
 * new ones through `ProcessUnitPrice` and add notes to the shared `_WarningMessageList`.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Obdalia.Int.Platform.BSPSAPB1SL
{
    public partial class SAPSub
    {
        #region " Methods "

        #region "Framework function part"

        /// <summary>
        /// Returns a partner list for the customer in `CustomerNode`, or null when
        /// `sCustomerCriteria` is blank. When `_bCustNodeExist` is set, the contact fields are
        /// ignored and the lookup is delegated to `CheckCustomerExistCalc` with `_sCustName`.
        /// Otherwise it runs one of four fixed criteria queries.
        /// </summary>
        private XElement CheckCustomerExistByCriteriaCalc(XmlNode CustomerNode, string sCustomerCriteria)
        {
            string sMethodName = "CheckCustomerExistByCriteriaCalc()";
            this.LogMethodStarted(_sCLASS_NAME, sMethodName, new object[0] { });

            #region Set return value
            XElement oPartnerList = null;
            #endregion

            if (string.IsNullOrEmpty(sCustomerCriteria))
            {
                this.LogTrace(string.Format("Framework Setting or Field '{0}' is blank or lost in BSP.", new object[] { "Customer Criteria" }));
            }
            else if (!this._bCustNodeExist)
            {
                string sFirstname = string.Empty;
                string sLastname = string.Empty;
                string sEmail = string.Empty;
                string sPhone = string.Empty;
                string sUrl = string.Empty;

                foreach (string st in _sCriteriaArr)
                {
                    // An entry of `_sCriteriaArr` is used when the first five characters of its
                    // underscore-free form appear in the criteria, compared without case. For
                    // example, "E_Mail" becomes "EMail", then "EMAIL", which is found in "Last
                    // Name, Email". An entry shorter than five characters after removing
                    // underscores makes `Substring` throw.
                    if (sCustomerCriteria.ToUpper().IndexOf(st.Replace("_", string.Empty).Substring(0, 5).Trim().ToUpper()) != -1)
                    {
                        // The XPath uses the entry with spaces removed but underscores kept.
                        // "First Name" therefore reads `Contact/FirstName` and "E_Mail" reads
                        // `Contact/E_Mail`, which matches the `E_MAIL` case below.
                        XmlNode oNode = CustomerNode.SelectSingleNode(string.Format(@"descendant::Contact/{0}", st.Replace(" ", string.Empty)));
                        switch (st.Replace(" ", string.Empty).ToUpper())
                        {
                            case "FIRSTNAME":
                                // Single quotes are doubled because each value is embedded inside
                                // a quoted literal in the query or URL. For example, O'Neil
                                // becomes O''Neil.
                                sFirstname = oNode.InnerText.Trim().Replace("'", "''");
                                break;

                            case "LASTNAME":
                                sLastname = oNode.InnerText.Trim().Replace("'", "''");
                                break;

                            case "E_MAIL":
                                sEmail = oNode.InnerText.Trim().Replace("'", "''");
                                break;

                            case "PHONE1":
                                sPhone = oNode.InnerText.Trim().Replace("'", "''");
                                break;

                            default:
                                break;
                        }
                        continue;
                    }
                }
                this.LogTrace("sCustomerCriteria:" + sCustomerCriteria);
                // The match is exact and case-sensitive, so the criteria text must equal one of
                // these four strings character for character, including the comma and space.
                switch (sCustomerCriteria)
                {
                    case "First Name, Last Name":
                         // In SQL mode the result is produced here, and the fetch after the switch
                         // is skipped. The other two modes only build `sUrl` here.
                         if (this._useSLForSAPSQL)
                        {
                            JObject oPara = new JObject();
                            // The named query receives its arguments as one `ParamList` string of
                            // name='value' pairs joined by '&'.
                            JProperty oParaList = new JProperty("ParamList", "sFirstName='" + sFirstname + "'&sLastName='" + sLastname + "'");
                            oPara.Add(oParaList);
                            JObject oRslt = ExecuteSQLQuery("TRCGetCustomerByCondition1", oPara.ToString());
                            oPartnerList = GetSQLQueryXElementByJO(oRslt, "Partner");
                        }
                        else
                        {
                            // `_sSemURL` is a format string filled with the server, the view name
                            // and the parameter list. The XS form appends the parameter call and a
                            // JSON results path to `_sXSURL`.
                            if (this._useSemantic)
                                sUrl = string.Format(this._sSemURL, this._sSLServer, "GETCUSTOMERBYCONDITION1", string.Format("sFirstName='{0}',sLastName = '{1}'", sFirstname, sLastname));
                            else
                                sUrl = string.Format(this._sXSURL + "GetCustomerByCondition1Parm(sFirstName='{0}',sLastName = '{1}')/Results?$format=json", sFirstname, sLastname);
                        }

                        break;

                    case "First Name, Last Name, Email":
                        if (this._useSLForSAPSQL)
                        {
                            JObject oPara = new JObject();
                            JProperty oParaList = new JProperty("ParamList", "sFirstName='" + sFirstname + "'&sLastname='" + sLastname + "'&sEmail='" + sEmail + "'");
                            oPara.Add(oParaList);
                            JObject oRslt = ExecuteSQLQuery("TRCGetCustomerByCondition2", oPara.ToString());
                            oPartnerList = GetSQLQueryXElementByJO(oRslt, "Partner");
                        }
                        else
                        {
                            if (this._useSemantic)
                                sUrl = string.Format(this._sSemURL, this._sSLServer, "GETCUSTOMERBYCONDITION2", string.Format("sFirstName='{0}',sLastName = '{1}', sEmail = '{2}'", sFirstname, sLastname, sEmail));
                            else
                                sUrl = string.Format(this._sXSURL + "GetCustomerByCondition2Parm(sFirstName='{0}',sLastName = '{1}', sEmail = '{2}')/Results?$format=json", sFirstname, sLastname, sEmail);
                        }
                        break;

                    case "First Name, Last Name, Phone":
                        if (this._useSLForSAPSQL)
                        {
                            JObject oPara = new JObject();
                            JProperty oParaList = new JProperty("ParamList", "sFirstName='" + sFirstname + "'&sLastname='" + sLastname + "'&sPhone='" + sPhone + "'");
                            oPara.Add(oParaList);
                            JObject oRslt = ExecuteSQLQuery("TRCGetCustomerByCondition3", oPara.ToString());
                            oPartnerList = GetSQLQueryXElementByJO(oRslt, "Partner");
                        }
                        else
                        {
                            if (this._useSemantic)
                                sUrl = string.Format(this._sSemURL, this._sSLServer, "GETCUSTOMERBYCONDITION3", string.Format("sFirstName='{0}',sLastName = '{1}', sPhone = '{2}'", sFirstname, sLastname, sPhone));
                            else
                                sUrl = string.Format(this._sXSURL + "GetCustomerByCondition3Parm(sFirstName='{0}',sLastName = '{1}', sPhone = '{2}')/Results?$format=json", sFirstname, sLastname, sPhone);
                        }
                        break;

                    case "Last Name, Email":
                        if (this._useSLForSAPSQL)
                        {
                            JObject oPara = new JObject();
                            JProperty oParaList = new JProperty("ParamList", "sLastname='" + sLastname + "'&sEmail='" + sEmail + "'");
                            oPara.Add(oParaList);
                            JObject oRslt = ExecuteSQLQuery("TRCGetCustomerByCondition4", oPara.ToString());
                            oPartnerList = GetSQLQueryXElementByJO(oRslt, "Partner");
                        }
                        else
                        {
                            if (this._useSemantic)
                                sUrl = string.Format(this._sSemURL, this._sSLServer, "GetCustomerByCondition4", string.Format("sLastName = '{0}', sEmail = '{1}'", sLastname, sEmail));
                            else
                                sUrl = string.Format(this._sXSURL + "GetCustomerByCondition4Parm(sLastName = '{0}', sEmail = '{1}')/Results?$format=json", sLastname, sEmail);
                        }
                        break;

                    // Any other criteria text builds no query, so `oPartnerList` stays null in SQL
                    // mode and `sUrl` stays empty for the fetch below.
                    default:
                        break;
                }

                // Runs the URL built in the switch. The semantic layer is read directly as XML.
                // OData returns JSON, which is converted into a `Partner` element.
                if (!(this._useSLForSAPSQL))
                {
                    if (this._useSemantic)
                    {
                        oPartnerList = GetXElementBySL(sUrl, "Partner");
                    }
                    else
                    {
                        JObject oRslt = DoODataQuery(sUrl);
                        oPartnerList = GetQueryXElementByJO(oRslt, "Partner");
                    }
                }                    
                  
            }
            else
            {
                // With an existing customer node, the match is by the stored customer name instead
                // of by contact fields.
                oPartnerList = CheckCustomerExistCalc(this._sCustName);
            }

            this.LogMethodEnded(_sCLASS_NAME, sMethodName, new object[0] { });
            return oPartnerList;
        }

        /// <summary>
        /// Returns true as soon as any element in `persons` has a child whose value equals
        /// `sInfoTM`, ignoring case. It returns false for an empty sequence.
        /// </summary>
        private bool MatchByTag(IEnumerable<XElement> persons, string sInfoTM, string sCustomerInfo)
        {
            string sMethodName = "MatchByTag()";
            this.LogMethodStarted(_sCLASS_NAME, sMethodName, new object[0] { });
            bool bResult = false;
            this.LogTrace("MatchByTag method Element:" + sCustomerInfo + "Values:" + sInfoTM);

            foreach (XElement el in persons)
            {
                // The child name is the field label with spaces removed; for example, "Last Name"
                // looks up `LastName`. Each element must have that child, otherwise `.Value` is
                // read from null.
                if (el.Element(sCustomerInfo.Replace(" ", "")).Value.ToString().ToUpper() == sInfoTM.ToUpper())
                {
                    bResult = true;
                    break;
                }
            }

            this.LogMethodEnded(_sCLASS_NAME, sMethodName, new object[0] { });
            return bResult;
        }
        #endregion

        #region "SAP B1 SL methods"

        /// <summary>
        /// Sends a PATCH of `oDocument` to the business partner addressed by `sCardCode`, so only
        /// the fields present in the document are sent. Quotes in the code are doubled because the
        /// key sits inside an OData string literal, for example `('O''B01')`.
        /// </summary>
        private JObject UpdateCustomer(JObject oDocument, string sCardCode)
        {
            string sMethodName = "UpdateCustomer()";
            this.LogMethodStarted(_sCLASS_NAME, sMethodName, new object[0] { });

            // push data to SAP in real time using Service Layer
            string sUrl = string.Format("https://" + this._sSLServer + "/b1s/v1/BusinessPartners('{0}')", sCardCode.Replace("'", "''"));
            JObject oResult = SendDocumentRequest(sUrl, oDocument, "PATCH", false);

            this.LogMethodEnded(_sCLASS_NAME, sMethodName, new object[0] { });
            return oResult;
        }


        private JObject CreateSAPCustomer(JObject oDocument)
        {
            string sMethodName = "CreateSAPCustomer()";
            this.LogMethodStarted(_sCLASS_NAME, sMethodName, new object[0] { });

            // The `JObject` is written out as compact JSON text to form the POST body.
            StringWriter oStringWriter = new StringWriter();
            JsonWriter oJsonWriter = new JsonTextWriter(oStringWriter);
            oDocument.WriteTo(oJsonWriter, new JsonConverter[0] { });
            string sBodyJSON = oStringWriter.GetStringBuilder().ToString();

           // push data to SAP in real time using Service Layer
            string sUrl = "https://" + this._sSLServer + "/b1s/v1/BusinessPartners";
            // OData version headers and the data-services user agent are set before `SendRequest`
            // posts the body to the `BusinessPartners` collection.
            HttpWebRequest oRequest = HttpWebRequest.Create(new Uri(sUrl)) as HttpWebRequest;
            oRequest.Headers.Add("DataServiceVersion", "3.0;NetFx");
            oRequest.Headers.Add("MaxDataServiceVersion", "3.0;NetFx");
            oRequest.Headers.Add("Accept-Charset", "UTF-8");
            oRequest.UserAgent = "Microsoft ADO.NET Data Services";
            JObject oResult = SendRequest(oRequest, sBodyJSON, "POST");

            this.LogMethodEnded(_sCLASS_NAME, sMethodName, new object[0] { });
            return oResult;
        }

        /// <summary>
        /// Builds a new customer code: a ten-character name prefix followed by a five-digit
        /// counter. The counter continues from the highest existing customer code that starts with
        /// the same prefix.
        /// </summary>
        private string GetNextCustomerId(string sCustomerName)
        {
            string sMethodName = "GetNextCustomerId()";
            this.LogMethodStarted(_sCLASS_NAME, sMethodName, new object[0] { });

            #region " Set return value"
            string sResult = string.Empty;
            #endregion

            // Spaces are removed, short names are padded with '0' and long names are cut to ten
            // characters. For example, "Acme Co" gives "AcmeCo", then "AcmeCo0000", then
            // "ACMECO0000".
            string sLeftCustomerName = sCustomerName.Replace(" ", string.Empty).PadRight(10, '0').Substring(0, 10).ToUpper();
            string sCardCode = this.CheckCustNameExist(sLeftCustomerName);
            if (!string.IsNullOrEmpty(sCardCode))
            {
                // Every digit in the code is kept, including any digits inside the name prefix, so
                // "AB1C000000" followed by "00007" yields "100000000007" and its final five digits
                // drive the increment. Only those final five digits are parsed.
                string sCardCodeNum = Regex.Replace(sCardCode, "[^0-9]+", string.Empty);
                // For example, "ACMECO000000012" has the final five digits "00012", which become
                // 13 and then "00013". At 99999 the sum 100000 keeps only its last five digits,
                // "00000".
                string sNextCode = (int.Parse(sCardCodeNum.Substring(Math.Max(0, sCardCodeNum.Length - 5))) + 1).ToString().PadLeft(5, '0');
                sResult = sLeftCustomerName.Trim().ToUpper() + sNextCode.Substring(sNextCode.Length - 5, 5);
            }
            else
            {
                // The first customer for a prefix gets counter 00001, for example
                // "ACMECO000000001".
                sResult = sLeftCustomerName.Trim().ToUpper() + "00001";
            }

            this.LogMethodEnded(_sCLASS_NAME, sMethodName, new object[0] { });
            return sResult;
        }

        /// <summary>
        /// Returns the highest `CardCode` among customers whose code starts with `sCustName`, or an
        /// empty string if there is none. Descending order with `$top=1` gives the greatest code as
        /// text. Because the suffixes are fixed-width, this is also the highest counter among codes
        /// of equal length.
        /// </summary>
        private string CheckCustNameExist(string sCustName)
        {
            string sMethodName = "CheckCustomerExist()";
            this.LogMethodStarted(_sCLASS_NAME, sMethodName, new object[0] { });

            #region " Set return value"
            string sResult = string.Empty;
            #endregion
            string sUrl1 = string.Empty;
            sUrl1 = "https://" + this._sSLServer + "/b1s/v1/BusinessPartners?$select=CardCode&$filter=CardType eq 'cCustomer' and startswith(CardCode, '{0}')&$top=1&$orderby=CardCode desc";
            // The prefix is placed inside the `startswith` string literal, so its quotes are
            // doubled.
            sUrl1 = string.Format(sUrl1, sCustName.Replace("'", "''"));
            XElement oElm = GetXElementBySL(sUrl1, "PartnerList");
            // `GetXElementBySL` wraps results in a `PartnerList` element, and no children means no
            // match.
            if (oElm.Elements().Count() != 0)
            {
                sResult = oElm.Elements().FirstOrDefault().Element("CardCode").Value.ToString().Trim();
            }

            this.LogMethodEnded(_sCLASS_NAME, sMethodName, new object[0] { });
            return sResult;
        }

        /// <summary>
        /// Throws unless the customer has exactly one ship-to address whose name equals
        /// `sShipToCode`. Having none and having duplicates both fail.
        /// </summary>
        private void ValidateShipToCode(string sCustomer, string sShipToCode)
        {
            string sMethodName = "ValidateShipToCode()";
            this.LogMethodStarted(_sCLASS_NAME, sMethodName, new object[0] { });

            //concatenate Url
            string sUrl = "https://" + this._sSLServer + "/b1s/v1/BusinessPartners('{0}')?$select=BPAddresses";
            // The comparison of `AddressType` to `bo_ShipTo` and of `AddressName` is exact and
            // case-sensitive.
            if (CallSLApiGetJObj(string.Format(sUrl, sCustomer.Replace("'", "''")), null, "GET")["BPAddresses"].Where(s => s["AddressType"].ToString() == "bo_ShipTo" && s["AddressName"].ToString() == sShipToCode).Count() != 1)
            {
                throw new Exception("Invalid value[ORDR.ShipToCode]");
            }

            this.LogMethodEnded(_sCLASS_NAME, sMethodName, new object[0] { });
        }

        /// <summary>
        /// Sorts order lines into those tied to an existing line and new ones, and returns both in
        /// one dictionary. Existing lines come from `jExistedLines` in a change, or from
        /// `lstExistedLineNum` otherwise. New lines are priced, or only reported when `blockAdd` is
        /// set.
        /// </summary>
        private Dictionary<string, XmlNode> MergeLineItemsByLineNum(
            XmlNode xmlHeader,
            List<XmlNode> xmlItems,
            bool bIncludeComponents,
            List<string> lstExistedLineNum,
            bool bPriceVerificationParterSetting,
            JArray jExistedLines = null,
            bool bAllowDelete = false,
            bool blockAdd = false)
        {
            string sMethodName = "MergeLineItemsByLineNum()";
            this.LogMethodStarted(_sCLASS_NAME, sMethodName, new object[0] { });

            Dictionary<string, XmlNode> dictOutputResult_MatchProk = new Dictionary<string, XmlNode>();
            Dictionary<string, XmlNode> dictOutputResult_All = new Dictionary<string, XmlNode>();

            foreach (XmlNode item in xmlItems)
            {
                var LineNum = this.GetElementValue(item, "LineNum", string.Empty);
                string sItemCode = this.CheckNullNode(item.SelectSingleNode("ItemCode"), "ItemCode");
                string sQuantity = this.CheckNullNode(item.SelectSingleNode("Quantity"), "Quantity");
                // In a change without delete permission, a zero quantity is rejected before any
                // matching. With `bAllowDelete`, zero is treated as removal of the line.
                if ((jExistedLines != null) && (!bAllowDelete) && (Convert.ToDecimal(sQuantity) == (decimal)0))
                    throw new Exception(string.Format("Error: Item {0} Qty should greater than 0 when Item is not cancel Item.", sItemCode));

                this.CheckNullNode(item.SelectSingleNode("UnitPrice"), "UnitPrice");
                JObject oMatchedOrderLine = null;

                if (!string.IsNullOrEmpty(LineNum) && (jExistedLines != null))
                {
                    // A line that carries a `LineNum` in a change must match an existing line on
                    // both `ItemCode` and `LineNum`, otherwise the whole call throws.
                    oMatchedOrderLine = jExistedLines.Where(l => l["ItemCode"].ToString() == item["ItemCode"].InnerText && l["LineNum"].ToString() == LineNum).FirstOrDefault() as JObject;

                    if (oMatchedOrderLine == null)
                    {
                        throw new Exception(string.Format("Cannot find Item {0} with LineNum {1} in the Sales Order.", sItemCode, LineNum));
                    }
                }

                var directFather = String.Empty;
                if (item.Attributes.GetNamedItem("directFather") != null)
                {
                    directFather = item.Attributes.GetNamedItem("directFather").Value;
                }

                if (item.SelectNodes("Quantity").Count == 0)
                {
                    XmlNode oNode = item.OwnerDocument.CreateElement("Quantity");
                    oNode.InnerXml = "0";
                    item.AppendChild(oNode);
                }

                // When components are included, any line with a `directFather` attribute is left
                // out of both dictionaries and out of the result.
                if (!bIncludeComponents || string.IsNullOrEmpty(directFather))
                {
                    if (jExistedLines != null)
                    {
                        if (oMatchedOrderLine != null)
                        {
                            // A nonzero quantity is checked against the existing line's price. A
                            // zero quantity with deletion allowed only records a removal warning.
                            if (Convert.ToDecimal(sQuantity) != 0)
                            {
                                this.CheckDocumentUpdatePrice(item, Convert.ToDecimal(oMatchedOrderLine["UnitPrice"].ToString()));
                            }
                            else if (bAllowDelete && Convert.ToDecimal(sQuantity) == (decimal)0)
                            {
                                this._WarningMessageList.Add(string.Format("Item {0} is removed from Sales Order. ", sItemCode));
                            }

                            item.Attributes.SetNamedItem(CreateXmlAttributeNode(item, "OriginLineMatched", "True"));
                            // Matched lines are keyed by the sales order's `LineNum`, so lines
                            // pointing at the same order line share one key.
                            this.MergeLineNodeQtyByLineKey(item, dictOutputResult_MatchProk, oMatchedOrderLine["LineNum"].ToString());
                        }
                        else
                        {
                            item.Attributes.SetNamedItem(CreateXmlAttributeNode(item, "OriginLineMatched", "False"));
                            // Unmatched lines in a change have no usable line number, so they are
                            // keyed by `ItemCode`, and lines of the same item share a key.
                            this.MergeLineNodeQtyByLineKey(item, dictOutputResult_All, item["ItemCode"].InnerText);
                        }
                    }
                    else if (lstExistedLineNum.Contains(LineNum))
                    {
                        // Outside a change, a line is an existing one when its `LineNum` appears
                        // in `lstExistedLineNum`. New lines stay keyed by `LineNum`, so several
                        // lines with an empty `LineNum` share the "" key.
                        item.Attributes.SetNamedItem(CreateXmlAttributeNode(item, "OriginLineMatched", "True"));
                        this.MergeLineNodeQtyByLineKey(item, dictOutputResult_MatchProk, LineNum);
                    }
                    else
                    {
                        item.Attributes.SetNamedItem(CreateXmlAttributeNode(item, "OriginLineMatched", "False"));
                        this.MergeLineNodeQtyByLineKey(item, dictOutputResult_All, LineNum);

                    }
                }
            }
            // Only the new lines go to `ProcessUnitPrice`. The label passed depends on whether
            // this is a change (`jExistedLines` given) or an acknowledgement.
            if (!blockAdd)
                this.ProcessUnitPrice(xmlHeader, dictOutputResult_All.Values.ToList(), (jExistedLines == null) ? "Purchase Order Acknowledgement" : "Purchase Order Change", bPriceVerificationParterSetting);
            else
            {
                // Blocked lines are only reported. They are still part of the dictionary returned
                // below.
                foreach (XmlNode node in dictOutputResult_All.Values.ToList())
                {
                    this._WarningMessageList.Add(string.Format("Item {0} is not added into Sales Order. ", node["ItemCode"].InnerText));
                }
            }

            // The matched and new entries are joined into one dictionary. `ToDictionary` throws if
            // the same key appears in both, for example an item code equal to a matched line
            // number.
            return dictOutputResult_MatchProk.Concat(dictOutputResult_All).ToDictionary(k => k.Key, v => v.Value);
        }

        /// <summary>
        /// Groups change lines against the original order lines in `jArrOriginOrderLine`, which
        /// must not be null because both branches query it. Lines are keyed by `ItemCode`, or by
        /// "ItemCode - U_TRC_LNum" when a line number is given. With the close-line option set,
        /// only positive quantities are grouped. Otherwise each line is split into matched (keyed
        /// by order `LineNum`) and unmatched.
        /// </summary>
        private Dictionary<string, XmlNode> Group860LineNodeByLineKey(XmlNode xmlHeaderNode,
                                                  List<XmlNode> lstLineNode,
                                                  bool bUserPartnerSetting,
                                                  JArray jArrOriginOrderLine = null,
                                                  bool bCloseLineItemOptionNotEmpty = false,
                                                  bool bBlockAdditionLine = false)
        {

            string sMethodName = "Group860LineNodeByLineKey()";
            this.LogMethodStarted(_sCLASS_NAME, sMethodName, new object[0] { });

            Dictionary<string, XmlNode> dictProcOrderLines = new Dictionary<string, XmlNode>();
            Dictionary<string, XmlNode> dictExistOrderLines = new Dictionary<string, XmlNode>();
            Dictionary<string, XmlNode> dictNonExistOrderLines = new Dictionary<string, XmlNode>();

            foreach (XmlNode item in lstLineNode)
            {
                string sUTRCLineNum = this.GetElementValue(item, "U_TRC_LNum", string.Empty);
                string sItemCode = this.CheckNullNode(item.SelectSingleNode("ItemCode"), "ItemCode");
                string sQuantity = this.CheckNullNode(item.SelectSingleNode("Quantity"), "Quantity");
                this.CheckNullNode(item.SelectSingleNode("UnitPrice"), "UnitPrice");
                JObject oMatchedOrderLine = null;

                if (bCloseLineItemOptionNotEmpty)
                {
                    // Lines with zero or negative quantity are skipped here and are not returned
                    // in this mode.
                    if ((decimal.Parse(sQuantity) > 0))
                    {
                        item.Attributes.SetNamedItem(CreateXmlAttributeNode(item, "OriginLineMatched", false.ToString()));

                        // `OriginLineMatched` is always False in this mode.
                        // `ItemCodeFoundInOriginLine` records whether the item exists anywhere on
                        // the order, ignoring line numbers.
                        bool bItemCodeFoundInOriginLine = jArrOriginOrderLine.Where(jLine => jLine["ItemCode"].ToString() == sItemCode).Count() >= 1;

                        item.Attributes.SetNamedItem(CreateXmlAttributeNode(item, "ItemCodeFoundInOriginLine", bItemCodeFoundInOriginLine.ToString()));
                        // A line is grouped if its item is already on the order, or if additions
                        // are not blocked.
                        if (bItemCodeFoundInOriginLine || ((!bItemCodeFoundInOriginLine) && (!bBlockAdditionLine)))
                        {
                            // For example, item A100 with `U_TRC_LNum` 3 gets the key "A100 - 3",
                            // and without a line number just "A100".
                            string sItemKey = sItemCode + (string.IsNullOrEmpty(sUTRCLineNum) ? string.Empty : " - " + sUTRCLineNum);
                            this.MergeLineNodeQtyByLineKey(item, dictProcOrderLines, sItemKey);
                        }

                        // Without `U_TRC_LNum`, the first origin line with the same item matches.
                        // With it, the origin line's `U_TRC_LNum` must also be equal.
                        oMatchedOrderLine = jArrOriginOrderLine.Where(jLine => jLine["ItemCode"].ToString() == sItemCode
                                                                                && (string.IsNullOrEmpty(sUTRCLineNum)
                                                                                    || ((!string.IsNullOrEmpty(sUTRCLineNum))
                                                                                        && jLine["U_TRC_LNum"].ToString() == sUTRCLineNum))).FirstOrDefault() as JObject;
                        if (oMatchedOrderLine != null)
                        {
                            decimal iRefUnitPrice = decimal.Parse(oMatchedOrderLine["UnitPrice"].ToString());
                            this.CheckDocumentUpdatePrice(item, iRefUnitPrice);
                        }
                        else
                        {
                            // Lines with no origin match are also collected separately. Only this
                            // set is priced later in this mode.
                            string sItemKey = sItemCode + (string.IsNullOrEmpty(sUTRCLineNum) ? string.Empty : " - " + sUTRCLineNum);
                            this.MergeLineNodeQtyByLineKey(item, dictNonExistOrderLines, sItemKey);
                        }
                    }
                }
                else
                {
                    //gather the origin line 
                    oMatchedOrderLine = jArrOriginOrderLine.Where(jLine => jLine["ItemCode"].ToString() == sItemCode
                                                                            && (string.IsNullOrEmpty(sUTRCLineNum)
                                                                                || ((!string.IsNullOrEmpty(sUTRCLineNum))
                                                                                    && jLine["U_TRC_LNum"].ToString() == sUTRCLineNum))).FirstOrDefault() as JObject;
                    // The matched order line's price is checked only for a nonzero quantity.
                    if (oMatchedOrderLine != null)
                    {
                        if (decimal.Parse(sQuantity) != 0)
                        {
                            this.CheckDocumentUpdatePrice(item, Convert.ToDecimal(oMatchedOrderLine["UnitPrice"].ToString()));
                        }
                        else if (bCloseLineItemOptionNotEmpty && decimal.Parse(sQuantity) == 0)
                        {
                            this._WarningMessageList.Add(string.Format("Item {0} is removed from Sales Order. ", sItemCode));
                        }

                        item.Attributes.SetNamedItem(CreateXmlAttributeNode(item, "OriginLineMatched", true.ToString()));
                        // Matched lines are keyed by the order's `LineNum`. An `SOLine` child
                        // carries that number on the node itself.
                        this.MergeLineNodeQtyByLineKey(item, dictExistOrderLines, oMatchedOrderLine["LineNum"].ToString());

                        XmlNode oNode = item.OwnerDocument.CreateElement("SOLine");
                        oNode.InnerXml = oMatchedOrderLine["LineNum"].ToString();
                        item.AppendChild(oNode);
                    }
                    else
                    {
                        // Unmatched lines use the item key, so repeated new lines of one item
                        // share a key.
                        item.Attributes.SetNamedItem(CreateXmlAttributeNode(item, "OriginLineMatched", false.ToString()));
                        string sItemKey = sItemCode + (string.IsNullOrEmpty(sUTRCLineNum) ? string.Empty : " - " + sUTRCLineNum);
                        this.MergeLineNodeQtyByLineKey(item, dictProcOrderLines, sItemKey);

                    }
                }

                // A line without a `Quantity` element gets one set to 0, after it has been
                // grouped.
                if (item["Quantity"] == null)
                {
                    XmlNode oNode = item.OwnerDocument.CreateElement("Quantity");
                    oNode.InnerXml = 0.ToString();
                    item.AppendChild(oNode);
                }
            }

            // With the close-line option set, only lines with no origin match are priced, and
            // blocked additions produce no warning. Without it, blocked new lines are reported
            // instead of priced.
            if (bCloseLineItemOptionNotEmpty)
            {
                if (!bBlockAdditionLine)
                    this.ProcessUnitPrice(xmlHeaderNode, dictNonExistOrderLines.Values.ToList(), "Purchase Order Change", bUserPartnerSetting);
            }
            else
            {

                if (!bBlockAdditionLine)
                    this.ProcessUnitPrice(xmlHeaderNode, dictProcOrderLines.Values.ToList(), "Purchase Order Change", bUserPartnerSetting);
                else
                {
                    foreach (XmlNode node in dictProcOrderLines.Values.ToList())
                    {
                        this._WarningMessageList.Add(string.Format("Item {0} is not added into Sales Order. ", node["ItemCode"].InnerText));
                    }
                }
            }

            // The matched entries come first, followed by the item-keyed entries. With the
            // close-line option set, the matched dictionary is empty.
            return dictExistOrderLines.Concat(dictProcOrderLines).ToDictionary(k => k.Key, v => v.Value);
        }

        /// <summary>
        /// Checks change lines before grouping, and throws on the first line that breaks a rule.
        /// </summary>
        private void Validate860Line(List<XmlNode> lstLineNode, JArray jArrOriginLine, bool bCloseLineItemOptionEmpty)
        {
            string sMethodName = "Validate860Line()";
            this.LogMethodStarted(_sCLASS_NAME, sMethodName, new object[0] { });
            foreach (XmlNode xmlLnNode in lstLineNode)
            {
                string sUTRCLineNum = this.GetElementValue(xmlLnNode, "U_TRC_LNum", "");
                string sItemCode = this.CheckNullNode(xmlLnNode.SelectSingleNode("ItemCode"), "ItemCode");
                string sQuantity = this.CheckNullNode(xmlLnNode.SelectSingleNode("Quantity"), "Quantity");
                this.CheckNullNode(xmlLnNode.SelectSingleNode("UnitPrice"), "UnitPrice");

                // A zero quantity is rejected when `bCloseLineItemOptionEmpty` is true.
                if ((decimal.Parse(sQuantity) == 0) & bCloseLineItemOptionEmpty)
                    throw new Exception(string.Format("Error: Item {0} Qty should greater than 0 when Item is not cancel Item.", sItemCode));
                // Without `U_TRC_LNum`, an item may appear at most once on the order and once in
                // the transaction. This keeps an item-code-only match pointing at a single line.
                if (string.IsNullOrEmpty(sUTRCLineNum))
                {
                    if (jArrOriginLine.Where(jLine => jLine["ItemCode"].ToString() == sItemCode).Count() > 1)
                        throw new Exception(string.Format("Error: Duplicate item {0} exists in the Sales Order, please pass the PO Line Num for the item.", sItemCode));
                    if (lstLineNode.Where(xmlLnNode1 => xmlLnNode1["ItemCode"].InnerText == sItemCode).Count() > 1)
                        throw new Exception(string.Format("Error: Duplicate item {0} exists in the Transaction, please pass the PO Line Num for the item.", sItemCode));
                }


            }
            this.LogMethodEnded(_sCLASS_NAME, sMethodName, new object[0] { });
        }
        #endregion
        #endregion
    }
}
