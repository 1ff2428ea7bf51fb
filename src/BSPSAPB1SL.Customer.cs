/*
 * Finds, creates and updates SAP Business One customers through the Service Layer, and marks the
 * kit (product tree) structure of order line XML. Customer lookup takes contact fields named by a
 * criteria string and sends one of three query kinds, chosen by the _useSLForSAPSQL and
 * _useSemantic flags. GetNextCustomerId builds a ten-character prefix from the customer name and
 * asks CheckCustNameExist for the highest existing code with that prefix, then adds a five-digit
 * counter. MarkChildKitItem walks xmlItems in order through a shared itemIndex cursor and recurses
 * into nested trees. It tags lines through AddKitAtt, AddBaseEntry and CreateAtt, and records
 * extra quantities through AddOvershipItem.
 */
using System;
using System.IO;
using System.Xml;
using System.Net;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace Obdalia.Int.Platform.BSPSAPB1SL
{
    public partial class BSPSAPB1SL : BSPPlugin.BSPBasePlugin
    {
        /// <summary>
        /// Check Customer Exist By Criteira Calculation
        /// </summary> 
        private XElement CheckCustomerExistByCriteriaCalc(XmlNode CustomerNode, string sCustomerCriteria)
        {
            // Returns the partner element found for the contact fields named in sCustomerCriteria,
            // or null when the criteria is blank. When _bCustNodeExist is set, the criteria fields
            // are not read, and the lookup goes by _sCustName through CheckCustomerExistCalc.
            const string _sMETHOD_NAME = "CheckCustomerExistByCriteriaCalc()";
            LogMethodStarted(_sCLASS_NAME, _sMETHOD_NAME); 
      
            XElement xCustomer = null;

            string sFirstName = string.Empty ;
            string sLastName = string.Empty ;
            string sEmail = string.Empty ;
            string sPhone = string.Empty ;
            string strRequestCmd = string.Empty;

            // A blank criteria is only logged, so xCustomer stays null and the caller gets null.
            if (string.IsNullOrEmpty(sCustomerCriteria))
            {
                LogTrace(string.Format("Framework Setting or Field '{0}' is blank or lost in BSP.", string.Format("Customer Criteria")));
            }
            else if (!(_bCustNodeExist))
            {
                // A field is read when the first five characters of its name, with underscores
                // removed, appear anywhere in the upper-cased criteria. For example "E_Mail"
                // becomes "EMail", and its prefix "EMAIL" matches "FIRST NAME, LAST NAME, EMAIL".
                // Each entry must have at least five characters after underscores are removed, or
                // Substring throws.
                foreach (string sField in _sCriteriaArr)
                {
                    if (sCustomerCriteria.ToUpper().IndexOf(sField.Replace("_", string.Empty).Substring(0,5).Trim().ToUpper()) != -1)
                    {
                        // The XPath starts with "//", so it searches the whole owner document for
                        // Contact children, not only below CustomerNode. Spaces are removed from
                        // the field name, so "First Name" looks for "//Contact/FirstName".
                        XmlNode oNode = CustomerNode.SelectSingleNode(string.Format("//Contact/{0}", sField.Replace(" ", string.Empty)));
                        switch (sField.Replace(" ", string.Empty).ToUpper())
                        {
                            case "FIRSTNAME":
                                // Single quotes are doubled so the value can sit inside the
                                // single-quoted literals built below. For example, O'Neil becomes
                                // O''Neil.
                                sFirstName = oNode.InnerText.Trim().Replace("'", "''");
                                break;
                            case "LASTNAME":
                                sLastName = oNode.InnerText.Trim().Replace("'", "''");
                                break;
                            case "E_MAIL":
                                sEmail = oNode.InnerText.Trim().Replace("'", "''");
                                break;
                            case "PHONE1":
                                sPhone = oNode.InnerText.Trim().Replace("'", "''");
                                break;
                        }
                    }
                }
                string sSQLItemCode = string.Empty;
                string sSQLParamlist = string.Empty; 
                // The criteria must equal one of these four strings exactly. Any other wording or
                // spacing matches no case, and the query strings stay empty. Each case fills
                // either a stored query code with a parameter list, an XS OData function URL, or a
                // semantic-layer URL built from the _sSemURL format with the server, a view name
                // and the parameter text.
                switch (sCustomerCriteria)
                {
                    case "First Name, Last Name":
                        if (_useSLForSAPSQL)
                        {
                            sSQLItemCode = "TRCGetCustomerByCondition1";
                            // The stored query parameters are name='value' pairs joined by '&'.
                            // They are sent as one string in the ParamList property below.
                            sSQLParamlist = "sFirstName='" + sFirstName + "'&sLastName='" + sLastName +"'";
                        }else if(!_useSemantic)
                            {
                                // The {0} and {1} placeholders are filled on the next line, and
                                // $format=json asks the service to answer in JSON.
                                strRequestCmd = _sXSURL + "GetCustomerByCondition1Parm(sFirstName='{0}',sLastName = '{1}')/Results?$format=json";
                                strRequestCmd = string.Format(strRequestCmd, sFirstName, sLastName);
                            }
                            else
                            {
                                // Use Service Layer
                                strRequestCmd =  string.Format(_sSemURL ,_sSLServer,"GETCUSTOMERBYCONDITION1",string.Format("sFirstName='{0}',sLastName = '{1}'", sFirstName, sLastName));
                            }
                        break;
                    case "First Name, Last Name, Email":
                        if (_useSLForSAPSQL)
                        {
                            sSQLItemCode = "TRCGetCustomerByCondition2";
                            sSQLParamlist = "sFirstName='" + sFirstName + "'&sLastname='" + sLastName + "'&sEmail='" + sEmail + "'";
                        }
                        else if(!_useSemantic)
                            {
                                strRequestCmd = _sXSURL + "GetCustomerByCondition2Parm(sFirstName='{0}',sLastName = '{1}', sEmail = '{2}')/Results?$format=json";
                                strRequestCmd = string.Format(strRequestCmd, sFirstName, sLastName, sEmail);
                            }
                            else
                            {
                                // Use Service Layer
                                strRequestCmd = string.Format(_sSemURL, _sSLServer, "GETCUSTOMERBYCONDITION2", string.Format("sFirstName='{0}',sLastName = '{1}', sEmail = '{2}'", sFirstName, sLastName, sEmail));
                            }
                        break;
                    case "First Name, Last Name, Phone":
                        if (_useSLForSAPSQL)
                        {
                            sSQLItemCode = "TRCGetCustomerByCondition3";
                            sSQLParamlist = "sFirstName='" + sFirstName + "'&sLastname='" + sLastName + "'&sPhone='" + sPhone + "'";
                        }
                        else if (!_useSemantic)
                        {   
                            strRequestCmd = _sXSURL + "GetCustomerByCondition3Parm(sFirstName='{0}',sLastName = '{1}', sPhone = '{2}')/Results?$format=json";
                                strRequestCmd = string.Format(strRequestCmd, sFirstName, sLastName, sPhone);
                            }
                            else
                            {
                                // Use Service Layer
                                strRequestCmd = string.Format(_sSemURL, _sSLServer, "GETCUSTOMERBYCONDITION3", string.Format("sFirstName='{0}',sLastName = '{1}', sPhone = '{2}'", sFirstName, sLastName, sPhone));
                            }
                        break;
                    case "Last Name, Email":
                        if (_useSLForSAPSQL)
                        {
                            sSQLItemCode = "TRCGetCustomerByCondition4";
                            sSQLParamlist = "sLastname='" + sLastName + "'&sEmail='" + sEmail + "'";
                        }
                        else if (!_useSemantic)
                        {
                            strRequestCmd = _sXSURL + "GetCustomerByCondition4Parm(sLastName = '{0}', sEmail = '{1}')/Results?$format=json";
                                strRequestCmd = string.Format(strRequestCmd, sLastName, sEmail);
                            }
                            else
                            {
                                // Use Service Layer
                                strRequestCmd = string.Format(_sSemURL, _sSLServer,"GETCUSTOMERBYCONDITION4", string.Format("sLastName = '{0}', sEmail = '{1}'", sLastName, sEmail));
                            }
                        break;
                }

                // These checks test the flags in the same order as the switch above, so each route
                // uses the request text built for it. All three routes ask for the result under a
                // "Partner" element.
                if (_useSLForSAPSQL)
                {
                    // The request body is a JSON object with a single ParamList property, for
                    // example {"ParamList": "sFirstName='Ann'&sLastName='Lee'"}. It is sent
                    // together with the stored query code chosen above.
                    var paramJO = new JObject();

                    JProperty jpItemCode = new JProperty("ParamList", sSQLParamlist);
                    paramJO.Add(jpItemCode);
                    var JOResult = ExecuteSQLQuery(sSQLItemCode, paramJO.ToString());

                    xCustomer = GetSQLQueryXElementByJO(JOResult, "Partner");
                }
                else if (!_useSemantic)
                {
                    // ODATA1.0 Query
                    var JOResult = DoODataQuery(strRequestCmd);
                    xCustomer = GetQueryXElementByJO(JOResult, "Partner");
                }
                else
                {
                    // Use Service Layer
                    xCustomer = GetXElementBySL(strRequestCmd, "Partner");
                }
            }
            else
            {
                // The customer node is already known, so the lookup goes by the stored customer
                // name instead of the contact fields.
                xCustomer = CheckCustomerExistCalc(_sCustName);
            }

            LogMethodEnded(_sCLASS_NAME, _sMETHOD_NAME); 
            return xCustomer;
        }

        private JObject UpdateCustomer(JObject oDocument, string sCardCode)
        {
            // Sends oDocument as a PATCH to BusinessPartners('sCardCode') through
            // SendDocumentRequest, which escapes the URL, so only the properties present in the
            // document are sent for update. The response comes back as a JObject from SendRequest.
            const string _sMETHOD_NAME = "UpdateCustomer()";
            LogMethodStarted(_sCLASS_NAME, _sMETHOD_NAME);

            string strRequestCmd = string.Format("https://" + _sSLServer + "/b1s/v1/BusinessPartners('{0}')", sCardCode);
     
            JObject oResult = SendDocumentRequest(strRequestCmd, oDocument, "PATCH");

            LogMethodEnded(_sCLASS_NAME, _sMETHOD_NAME);

            return oResult;

           
        }

        /// <summary>
        /// Create SAP Customer in B1
        /// </summary> 
        private JObject CreateSAPCustomer(JObject oDocument)
        {
            // Serializes the new partner document and POSTs it to the BusinessPartners collection.
            // It builds the request itself rather than through SendDocumentRequest, so the URL is
            // not passed through EscapeUrl, although the headers are the same.
            const string _sMETHOD_NAME = "CreateSAPCustomer()";
            LogMethodStarted(_sCLASS_NAME, _sMETHOD_NAME);

            StringWriter sw = new StringWriter();
            JsonWriter writer = new JsonTextWriter(sw);
            oDocument.WriteTo(writer);
            string documentStr = sw.GetStringBuilder().ToString();

            HttpWebRequest Request = WebRequest.Create(new System.Uri("https://" + _sSLServer + "/b1s/v1/BusinessPartners")) as HttpWebRequest;

            // These OData headers declare protocol version 3.0, and the same header set is used by
            // SendDocumentRequest.
            Request.Headers.Add("DataServiceVersion", "3.0;NetFx");
            Request.Headers.Add("MaxDataServiceVersion", "3.0;NetFx");
            Request.Headers.Add("Accept-Charset", "UTF-8");
            Request.UserAgent = "Microsoft ADO.NET Data Services";

            JObject oResult = SendRequest(Request, documentStr, "POST");

            LogMethodEnded(_sCLASS_NAME, _sMETHOD_NAME);

            return oResult;
        }

        /// <summary>
        /// Get Next Customer ID
        /// </summary> 
        private string GetNextCustomerId(string sCustomerName)
        {
            // Builds a new card code of ten name characters plus a five-digit counter. For
            // example, "Acme Co" becomes "AcmeCo", is padded to "AcmeCo0000" and is upper-cased to
            // "ACMECO0000". With no existing code the result is "ACMECO000000001". A null name
            // throws at Replace.
            const string _sMETHOD_NAME = "GetNextCustomerId()";
            LogMethodStarted(_sCLASS_NAME, _sMETHOD_NAME);

            string sResult = string.Empty;
            
            // Use the first 10 digits of the name as a new customer ID
            // Any spaces in the name will be removed, and if the resulting string is less
            // than 10 characters, pad with 0s to expand the length to 10 characters.
            string sCardCode = sCustomerName.Replace(" ", string.Empty).PadRight(10, '0').Substring(0,10).ToUpper();

            // Then look at existing customer IDs for this name
            string existingMaxCardCode = this.CheckCustNameExist(sCardCode);

            // If any existing customer IDs are found, then add 1 to the 5-digit postfix
            if (!string.IsNullOrEmpty(existingMaxCardCode))
            {
                // Find the actual digits in the 5-character postfix of the existing Card Code and increment (moved codes into here)
                string postfixDigits = (Int32.Parse(System.Text.RegularExpressions.Regex.Replace(existingMaxCardCode.Substring(Math.Max(0, existingMaxCardCode.Length - 5)), "[^0-9]+", string.Empty)) + 1).ToString().PadLeft(5, '0');
                // The last five characters of the counter are taken, so 99999 + 1 = 100000 is
                // written as "00000".
                sResult = (sCardCode.Trim().ToUpper()) + postfixDigits.Substring(postfixDigits.Length - 5, 5);
            }
            else
            {
                // Otherwise, create new customer ID with 00001 as postfix
                sResult = (sCardCode.Trim().ToUpper()) + "00001";
            }

            LogMethodEnded(_sCLASS_NAME, _sMETHOD_NAME);
      
            return sResult;
        }

        private string CheckCustNameExist(string sCustName)
        {
            // Asks the Service Layer for customer codes that start with the given prefix, sorted
            // descending, keeping only the first. This gives the lexically highest code, or an
            // empty string when none exists. Because the codes in the sample have a fixed width,
            // the lexical order equals the numeric order of the suffix.
            const string _sMETHOD_NAME = "CheckCustomerExist()";
            LogMethodStarted(_sCLASS_NAME, _sMETHOD_NAME);
            string existingMaxCardCode = string.Empty;

            // Sample data in B1 BusinesPartners
            // C000000001
            // C000000002
            // C000000003
            // C000000004
            // C000000005
            // C0000M0001   // Last set of 5-digits is 00001
            // C0000M0002   // Last set of 5-digits is 00002
            string strRequestCmd = "https://" + _sSLServer + "/b1s/v1/BusinessPartners?$select=CardCode&$filter=CardType eq 'cCustomer' and startswith(CardCode, '{0}')&$top=1&$orderby=CardCode desc";
            // Quotes are doubled for the OData string literal, and a null prefix is treated as
            // empty.
            strRequestCmd = string.Format(strRequestCmd, (sCustName ?? string.Empty).Replace("'", "''"));
            XElement odataResult = GetXElementBySL(strRequestCmd, "PartnerList");

            // Each child of the PartnerList element is one partner, and only the first (highest)
            // one is read.
            if (odataResult.Elements().Count() != 0)
            {
                existingMaxCardCode = odataResult.Elements().FirstOrDefault().Element("CardCode").Value.ToString().Trim();
            }

            LogMethodEnded(_sCLASS_NAME, _sMETHOD_NAME);
            
            return existingMaxCardCode;
        }

        private JObject SendDocumentRequest(string strRequstCmd, JObject oDocument, string sendMethod)
        {
            // Shared by UpdateCustomer. It serializes the document, escapes the URL, sets the
            // OData 3.0 headers and passes the HTTP method through to SendRequest.
            StringWriter sw = new StringWriter();
            JsonWriter writer = new JsonTextWriter(sw);
            oDocument.WriteTo(writer);
            string oDocStr = sw.GetStringBuilder().ToString();

            HttpWebRequest Request = WebRequest.Create(new System.Uri(EscapeUrl(strRequstCmd))) as HttpWebRequest;

            Request.Headers.Add("DataServiceVersion", "3.0;NetFx");
            Request.Headers.Add("MaxDataServiceVersion", "3.0;NetFx");
            Request.Headers.Add("Accept-Charset", "UTF-8");
            Request.UserAgent = "Microsoft ADO.NET Data Services";

            return SendRequest(Request, oDocStr, sendMethod);
        }

        /// <summary>
        /// Adds up the quantities of all components of a tree, recursively
        /// </summary>
        private void RecursiveAllKit(string lineItemCode, XElement pt, Dictionary<string, double> removeItemDic, double lineItemQty, bool needLoopTemplate)
        {
            // Adds up the quantities of every component below lineItemCode into removeItemDic.
            // Each quantity is multiplied by the accumulated parent quantity, then the method
            // recurses into components that are trees themselves. For example, kit K ordered 2
            // with line A at 3, where A is a tree with line B at 4, adds 6 to A and 24 to B. Codes
            // that are not trees stop the recursion.
            XElement thisElement = pt.Elements().Where(f => f.Element("TreeCode").Value.Equals(lineItemCode)).FirstOrDefault();

            if (thisElement != null)
            {
                foreach (XElement childPTItem in thisElement.Elements("ProductTreeLines"))
                {
                    string childItemCode = childPTItem.Element("ItemCode").Value;
                    double childItemQty = Double.Parse(childPTItem.Element("Quantity").Value);
                    if (removeItemDic.ContainsKey(childItemCode))
                    {
                        // Components met more than once, in one tree or across several, are added
                        // together rather than overwritten.
                        removeItemDic[childItemCode] += childItemQty * lineItemQty;
                    }
                    else
                    {
                        removeItemDic[childItemCode] = childItemQty * lineItemQty;
                    }

                    RecursiveAllKit(childItemCode, pt, removeItemDic, childItemQty * lineItemQty, needLoopTemplate);
                }
            }
        }

        /// <summary>
        /// Mark all item in kit recursively. Mismatching components are marked on the items.
        /// </summary>
        /// <param name="path"></param>
        private void MarkChildKitItem(List<XmlNode> xmlItems, XmlNode lineItem, XElement pt, string itemCode, string path, string directFater,
            ref int itemIndex, string topFather, bool forceChildI, bool bIncludeComponents, bool markNoLot, bool markIgnoreLot, string baseEntry, bool addTemplateComp, bool isFixForHK, XElement currentFather)
        {
            // Tags lineItem with its tree attributes, then handles its components. For a template
            // tree with addTemplateComp set, new Item nodes are inserted after the line. Otherwise
            // the items that follow in xmlItems are consumed as components, and nested trees are
            // marked recursively. itemIndex is shared with the caller, so on return it points at
            // the last item consumed.
            const string _sMETHOD_NAME = "MarkChildKitItem()";
            LogMethodStarted(_sCLASS_NAME, _sMETHOD_NAME);

            XmlNode xmlFaterItem = null;
            string treeType = currentFather.Element("TreeType").Value;
            //Validate the current father and update the fater treeType to the lineItem
            string curTreeType = GetTreeTypeforFather(treeType, forceChildI);
            bool bTemplete = curTreeType.Equals("T");

            string fTreeType = GetTreeTypeforFather(currentFather.Element("TreeType").Value, false);

            lineItem.Attributes.SetNamedItem(CreateAtt(lineItem, "baseTreeType", fTreeType));

            AddKitAtt(lineItem, curTreeType, path, topFather, directFater, markNoLot, markIgnoreLot);
            AddBaseEntry(lineItem, baseEntry);

            bool childNoLot = false;

            // The lot flags flow down the recursion. Everything below an assembly tree is marked
            // noLot, and everything below a production tree is marked ignoreLot, once either flag
            // has been set above.
            if (markNoLot || treeType.Equals("iAssemblyTree"))
            {
                childNoLot = true;
            }
            bool childIgnLot = false;
            if (markIgnoreLot || treeType.Equals("iProductionTree"))
            {
                childIgnLot = true;
            }

            // lineItem["BaseLine"] tests for a BaseLine child element. Template lines without one
            // are flagged isOverShipT.
            if (curTreeType.Equals("T") && lineItem["BaseLine"] == null)
            {
                lineItem.Attributes.SetNamedItem(CreateAtt(lineItem, "isOverShipT", "True"));
            }

            // Without bIncludeComponents, only template trees go on to process components, and all
            // other lines keep just their attributes.
            if (!bIncludeComponents && !bTemplete)
                return;

            // 1) Process regular assembly tree, production tree, sales tree
            //           Generate overship quantity for Sales Tree
            //           Mark mismatch quantity in Assembly Tree

            // 2) Process bTemplate Tree
            int componentsInTree = currentFather.Elements("ProductTreeLines").Count();
            // Component quantities are scaled by the ordered quantity. A tree line of 2 on an
            // order line of 3 is stored as "6".
            List<string[]> components = StoreComoponentsToArrayWithQuantity(currentFather, Double.Parse(lineItem["Quantity"].InnerText));

            //   2.1) Template Tree, Add template components to the this tree (v.s. to father tree)
            if (bTemplete && addTemplateComp)
            {
                // components exist: change lineItem to be regular tree
                // components not exist: do nothing
                if (components.Count > 0)
                {
                    // xmlFaterItem tracks the last inserted node, so the generated items keep the
                    // tree line order after lineItem.
                    xmlFaterItem = lineItem;

                    // Generated items are numbered on from the father's BaseLine. A father at 4
                    // gives its components the numbers 5, 6, 7 and so on.
                    int modBaseLine = 0;

                    // A Tare element is preferred over Pack, and a copy of it is attached to each
                    // generated item.
                    XmlNode mLot = lineItem.SelectSingleNode("Tare") != null ? lineItem.SelectSingleNode("Tare") : lineItem.SelectSingleNode("Pack");
                    foreach (string[] cArr in components)
                    {
                        // Add child nodes
                        XmlNode xmlFatherTemplate = lineItem.OwnerDocument.CreateElement("Item");
                       
                        XmlNode xmlItemCode1 = lineItem.OwnerDocument.CreateElement("ItemCode");
                        xmlItemCode1.InnerText = cArr[0];
                        XmlNode xmlQty1 = lineItem.OwnerDocument.CreateElement("Quantity");
                        xmlQty1.InnerText = cArr[1];

                        xmlFatherTemplate.AppendChild(xmlItemCode1);
                        xmlFatherTemplate.AppendChild(xmlQty1);
                        if (lineItem["BaseLine"] != null)
                        {
                            XmlNode xBaseLine = lineItem.OwnerDocument.CreateElement("BaseLine");
                            if (modBaseLine == 0)
                                modBaseLine = int.Parse(lineItem["BaseLine"].InnerText) + 1;
                            else
                                modBaseLine++;
                            xBaseLine.InnerText = modBaseLine.ToString();
                            xmlFatherTemplate.AppendChild(xBaseLine);
                        }
                        //if Tare exist, add tare, skip pack here
                        if (mLot != null)
                        {
                            xmlFatherTemplate.AppendChild(mLot.Clone());
                        }
                        
                        // The new items go into the XML document only. xmlItems is not changed, so
                        // the caller's cursor is not affected by them.
                        lineItem.ParentNode.InsertAfter(xmlFatherTemplate, xmlFaterItem);

                        xmlFaterItem = xmlFatherTemplate;
                        string childPath;
                        // AddKitAtt above has already set kitPath on lineItem from path. The child
                        // path is therefore path + "|" + itemCode, for example "K1|K2", or just
                        // itemCode when path is empty.
                        if (lineItem.Attributes.GetNamedItem("kitPath") != null && !String.IsNullOrEmpty(lineItem.Attributes.GetNamedItem("kitPath").Value))
                        {
                            childPath = lineItem.Attributes.GetNamedItem("kitPath").Value + "|" + itemCode;
                        }
                        else
                        {
                            childPath = itemCode;
                        }
                        // In this branch treeType is iTemplateTree and !bTemplete is false, so
                        // GetTreeTypeforChild maps "iNotATree" and the generated items get type
                        // "N".
                        AddKitAtt(xmlFatherTemplate, GetTreeTypeforChild(treeType, "iNotATree", !bTemplete), childPath, topFather, itemCode, childNoLot, childIgnLot);
                        AddBaseEntry(xmlFatherTemplate, baseEntry);
                    }
                }
            }
            else
            {
                // 2.2) Process regular items, check for components and mark children of tree
                while (componentsInTree > 0 && itemIndex + 1 < xmlItems.Count)
                {
                    XmlNode childItem = xmlItems[++itemIndex];
                    string childItemCode = childItem.SelectSingleNode("ItemCode").InnerText;
                    // A match removes that code from components, so a later item with the same
                    // code no longer matches it.
                    string[] childComponent = FindComponentQtyByCode(ref components, childItemCode);
                    // An item that is not a component of this tree ends the kit. The cursor steps
                    // back so the caller processes that item itself, and the father is flagged
                    // comMisMatch.
                    if (childComponent == null)
                    {
                        lineItem.Attributes.SetNamedItem(CreateAtt(lineItem, "comMisMatch", "true"));
                        itemIndex--;
                        componentsInTree = 0;
                        break;
                    }
                    else
                    {
                        // The difference is the ordered child quantity minus the expected
                        // quantity, for example 7 - 6 = 1. Under a production father, any nonzero
                        // difference, even a negative one, is recorded as overship. Under an
                        // assembly father, only a positive difference is. Every other case flags
                        // both lines as mismatched.
                        double lineOverQty = Double.Parse(childItem.SelectSingleNode("Quantity").InnerText) - Double.Parse(childComponent[1]);
                        if (lineOverQty != 0)
                        {
                            if (fTreeType.Equals("P") || (fTreeType.Equals("A") && lineOverQty > 0))
                            {
                                AddOvershipItem(lineItem, childItemCode, lineOverQty.ToString());
                            }
                            else
                            {
                                lineItem.Attributes.SetNamedItem(CreateAtt(lineItem, "comMisMatch", "true"));
                                childItem.Attributes.SetNamedItem(CreateAtt(childItem, "qtyMisMatch", "true"));
                            }
                        }
                        string childPath;
                        if (lineItem.Attributes.GetNamedItem("kitPath") != null && !String.IsNullOrEmpty(lineItem.Attributes.GetNamedItem("kitPath").Value))
                        {
                            childPath = lineItem.Attributes.GetNamedItem("kitPath").Value + "|" + itemCode;
                        }
                        else
                        {
                            childPath = itemCode;
                        }

                        // The XPath finds the tree whose TreeCode equals the child code, so a
                        // non-null result means the child is a tree itself.
                        XElement childLinePT = pt.XPathSelectElement("//value/TreeCode[text() = '" + childItemCode + "']/ancestor::value");

                        if (childLinePT != null)
                        {
                            // With isFixForHK set, child production and assembly trees are not
                            // recursed into and are tagged like plain components. All other child
                            // trees are marked recursively with forceChildI = !bTemplete.
                            bool isIPProductTree = !((childLinePT.Element("TreeType").Value.Equals("iProductionTree") || childLinePT.Element("TreeType").Value.Equals("iAssemblyTree")) && isFixForHK);

                            if (isIPProductTree)
                            {
                                MarkChildKitItem(xmlItems, childItem, pt, childItemCode, childPath, itemCode, ref itemIndex, topFather, !bTemplete, bIncludeComponents,
                                    childNoLot, childIgnLot, baseEntry, addTemplateComp, isFixForHK, childLinePT);
                            }
                            else
                            {
                                AddKitAtt(childItem, GetTreeTypeforChild(treeType, "iNotATree", !bTemplete), childPath, topFather, itemCode, childNoLot, childIgnLot);
                                AddBaseEntry(childItem, baseEntry);
                            }
                        }
                        else
                        {
                            AddKitAtt(childItem, GetTreeTypeforChild(treeType, "iNotATree", !bTemplete), childPath, topFather, itemCode, childNoLot, childIgnLot);
                            AddBaseEntry(childItem, baseEntry);
                        }
                        // Only matched items count down, and an unmatched one has already ended
                        // the loop.
                        componentsInTree--;
                    }
                }
            }

            LogMethodEnded(_sCLASS_NAME, _sMETHOD_NAME);

        }

        /// <summary>
        /// Method Added to handle addtion of OvershipItem node in the XML
        /// Anything over the tree line qty MUST come under the OvershipItem node.
        /// </summary>
        /// <param name="lineItem"></param>
        /// <param name="childItemCode"></param>
        /// <param name="qty"></param>
        private void AddOvershipItem(XmlNode lineItem, string childItemCode, string qty)
        {
            // Check for the existence of OvershipItem node and create one if needed...
            if (lineItem["OvershipItem"] == null)
            {
                // The OvershipItem container is created once per line. Every later call adds
                // another OverItem to it.
                lineItem.AppendChild(lineItem.OwnerDocument.CreateElement("OvershipItem"));
            }

            // Add and OverItem node to encapsulate itemCode and qty, nested under the OvershipItem node
            XmlNode oOverItem = lineItem["OvershipItem"].AppendChild(lineItem.OwnerDocument.CreateElement("OverItem"));

            // Create and assing value to itemCode and qty nodes
            oOverItem.AppendChild(lineItem.OwnerDocument.CreateElement("ItemCode")).InnerText = childItemCode;
            // qty is the signed difference worked out by MarkChildKitItem, so it can be negative
            // for production trees.
            oOverItem.AppendChild(lineItem.OwnerDocument.CreateElement("Quantity")).InnerText = qty;

            // check for the existence of Pack node in incoming line item
            XmlNode packCheck = lineItem.SelectSingleNode("descendant::Pack");
            // if Pack node exists => create deep clone of this node (copy with child nodes) ; 
            if (packCheck != null)
            {
                // set the OV Serial/Lot node = original Pack node subset of the incoming line item
                XmlNode OvPack = packCheck.Clone();

                // Search for Lot nodes
                XmlNodeList oList = OvPack.SelectNodes("descendant::Lot");

                // if the the OV Serial/Lot node contains the Lot nodes => remove original Lot nodes from the  OV Serial/Lot node
                if (oList.Count > 0)
                {
                    // The copied Pack loses its Lot entries, so only its remaining lot or serial
                    // details are copied into the OverItem.
                    foreach (XmlNode oNode in oList)
                    {
                        OvPack.RemoveChild(oNode);
                    }
                }

                // search for the remaining Quantity nodes within the OV Serial/Lot node
                XmlNode oQtyNode = OvPack.SelectSingleNode("descendant::Quantity");

                // if the Quantity node exists => remove this node from the the OV SerialLot node, since it has been repopulated
                //       through the OverItem node => Quantity
                if (oQtyNode != null)
                {
                    // The Quantity inside the Pack is dropped because the OverItem already has its
                    // own Quantity.
                    OvPack.RemoveChild(oQtyNode);
                }

                // Assign the the OV Serial/Lot node as a child node to the OveItem node
                oOverItem.AppendChild(OvPack);
            }




        }

        /// <summary>
        /// Find bTemplate comonent by item's itemCode
        /// </summary>
        /// <param name="cArray"></param>
        /// <param name="itemCode"></param>
        /// <returns>An array of 2 strings: component itemCode, component Qty</returns>
        private string[] FindComponentQtyByCode(ref List<string[]> cArray, string itemCode)
        {
            // Returns the first component whose code equals itemCode, or null. On a match, cArray
            // is replaced by a new list without any entry of that code, which is why it is passed
            // by ref.
            string[] cReturn = cArray.Where(c => c[0].Equals(itemCode)).FirstOrDefault();
            if (cReturn != null)
            {
                cArray = cArray.Where(val => val[0] != cReturn[0]).ToList();
            }
            return cReturn;
        }

        /// <summary>
        /// Set current tree type to child's type
        /// </summary>
        /// <param name="fType"></param>
        /// <param name="cType"></param>
        /// <returns></returns>
        private string GetTreeTypeforChild(string fType, string cType, bool forceChildI)
        {
            // forceChildI gives "I". A template father maps the child's own tree type through
            // GetTreeTypeforFather, so "iNotATree" becomes "N". Assembly, sales and production
            // fathers give "I", and any other father gives "N".
            string tType;
            if (forceChildI)
            {
                return "I";
            }
            switch (fType)
            {
                case "iTemplateTree":
                    tType = GetTreeTypeforFather(cType, false);
                    break;
                case "iAssemblyTree":
                case "iSalesTree":
                case "iProductionTree":
                    tType = "I";
                    break;
                default:
                    tType = "N";
                    break;
            }
            return tType;
        }

        /// <summary>
        /// Store child components into a List of array as list of objects
        /// </summary>
        /// <param name="currentFather"></param>
        /// <param name="fatherQty"></param>
        /// <returns></returns>
        private List<string[]> StoreComoponentsToArrayWithQuantity(XElement currentFather, double fatherQty)
        {
            // Each entry is {ItemCode, Quantity x fatherQty}, with the quantity held as a string.
            // This list is what FindComponentQtyByCode matches items against.
            List<string[]> cArray = new List<string[]>(currentFather.Elements("ProductTreeLines").Count());
            foreach (XElement cp in currentFather.Elements("ProductTreeLines"))
            {
                string[] c = new string[2];
                c[0] = cp.Element("ItemCode").Value;
                c[1] = (Double.Parse(cp.Element("Quantity").Value) * fatherQty).ToString();
                cArray.Add(c);
            }
            return cArray;
        }
        private string GetTreeTypeforFather(string type, bool forceChildI)
        {
            const string _sMETHOD_NAME = "GetTreeTypeforFather()";
            LogMethodStarted(_sCLASS_NAME, _sMETHOD_NAME);

            string returnResult;
     
            // Forcing returns "I" before the switch, so the method-ended log line is skipped on
            // this path.
            if (forceChildI)
            {
                return "I";  // is overshiped component
            }
            // Maps the tree type name to a letter: assembly "A", sales "S", production "P",
            // template "T", and any other value "N".
            switch (type)
            {
                case "iAssemblyTree":
                    returnResult = "A";
                    break;
                case "iSalesTree":
                    returnResult = "S";
                    break;
                case "iProductionTree":
                    returnResult = "P";
                    break;
                case "iTemplateTree":
                    returnResult = "T";
                    break;
                default:
                    returnResult = "N";
                    break;
            }

            LogMethodEnded(_sCLASS_NAME, _sMETHOD_NAME);

            return returnResult;
        }

        /// <summary>
        /// Add kit type, kit path, bTemplete top father item code and bTemplete direct father item code toEntry
        /// </summary>
        /// <param name="xmlRequest"></param>
        /// <param name="kitPath"></param>
        /// <param name="topFather"></param>
        /// <param name="directFather"></param>

            private void AddKitAtt(XmlNode xmlRequest, string treeType, string kitPath, string topFather, string directFather, bool markNoLot, bool markIgnoreLot)
        {
            // treeType and directFather are always written, with an empty string when directFather
            // is blank, and kitPath is always written too. topFather is written only when it is
            // non-empty, so a blank value leaves any earlier one in place. noLot and ignoreLot are
            // only ever set to true and are never cleared.
            const string _sMETHOD_NAME = "AddKitAtt()";
            LogMethodStarted(_sCLASS_NAME, _sMETHOD_NAME);
               
            xmlRequest.Attributes.SetNamedItem(CreateAtt(xmlRequest, "treeType", treeType));
            if (!String.IsNullOrEmpty(kitPath))
            {
                xmlRequest.Attributes.SetNamedItem(CreateAtt(xmlRequest, "kitPath", kitPath));
            }
            else
            {
                xmlRequest.Attributes.SetNamedItem(CreateAtt(xmlRequest, "kitPath", ""));
            }
            if (!String.IsNullOrEmpty(topFather))
            {
                xmlRequest.Attributes.SetNamedItem(CreateAtt(xmlRequest, "topFather", topFather));
            }

            if (!string.IsNullOrEmpty(directFather))
            {
                xmlRequest.Attributes.SetNamedItem(CreateAtt(xmlRequest, "directFather", directFather));
            }
            else
            {
                xmlRequest.Attributes.SetNamedItem(CreateAtt(xmlRequest, "directFather", ""));
            }

            if (markNoLot)
            {
                xmlRequest.Attributes.SetNamedItem(CreateAtt(xmlRequest, "noLot", "true"));
            }
            if (markIgnoreLot)
            {
                xmlRequest.Attributes.SetNamedItem(CreateAtt(xmlRequest, "ignoreLot", "true"));
            }

            LogMethodEnded(_sCLASS_NAME, _sMETHOD_NAME);
        }

        private void AddBaseEntry(XmlNode xmlRequest, string BaseEntry)
        {
            const string _sMETHOD_NAME = "AddBaseEntry()";
            LogMethodStarted(_sCLASS_NAME, _sMETHOD_NAME);

            // BaseEntry is written on every call, replacing any earlier value.
            xmlRequest.Attributes.SetNamedItem(CreateAtt(xmlRequest, "BaseEntry", BaseEntry));

            LogMethodEnded(_sCLASS_NAME, _sMETHOD_NAME);
        }
        private XmlNode CreateAtt(XmlNode xmlRequest, string attName, string value)
        {
            // Creates a detached attribute in the node's owner document, with the document's
            // BaseURI as its namespace URI. Callers attach it with SetNamedItem, which replaces an
            // existing attribute of the same name and namespace.
            XmlNode att = xmlRequest.OwnerDocument.CreateNode(XmlNodeType.Attribute, attName, xmlRequest.OwnerDocument.BaseURI);
            att.Value = value;
            return att;
        }


    }
}
