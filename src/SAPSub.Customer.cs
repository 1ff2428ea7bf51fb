/*
 * Creates or updates a customer business partner in SAP Business One from a Customer XML node. The
 * name comes from CardName or is built from contact fields, and the required contact fields can be
 * checked first. Existing partners are looked up either through Service Layer OData queries or
 * through one of three configurable query back ends: SQL queries run through the Service Layer, XS
 * endpoints or semantic-layer URLs. The customer's fields, ShipTo and BillTo addresses and a
 * single contact are then turned into a JSON document that is posted as a new partner or as an
 * update. The methods share state through fields: GenerateCustomerNameByCriteria sets _sCustName
 * and _bCustNodeExist, and CheckCustomerExistByCriteria and the contact builders read them.
 * Several methods replace the caller's node through ref with the Customer root of a freshly parsed
 * document.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;

//Newtonsoft.Json
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System.Linq;
using Obdalia.Int.Platform.BSPPlugin;

namespace Obdalia.Int.Platform.BSPSAPB1SL
{
    public partial class SAPSub
    {
        #region Methods

        /// <summary>
        /// Returns false only when the criteria setting is blank. Otherwise it returns true, or
        /// throws with one message that lists every selected contact field that is missing or
        /// empty.
        /// </summary>
        private bool ValidateCustomerByCriteria(ref XmlNode CustomerNode, string sCustomerCriteria)
        {
            string METHODNAME = "CheckCustomerExist()";
            LogMethodStarted(_sCLASS_NAME, METHODNAME);
            Boolean result = true;

            if (string.IsNullOrEmpty(sCustomerCriteria))
            {
                LogTrace(string.Format("Framework Setting or Field '{0}' is blank or lost in BSP.", "Customer Criteria"));
                result = false;
            }
            else
            {
                string sMessage = string.Empty;
                // A criterion is selected when the setting contains its first five characters with
                // underscores removed, compared in upper case. For example, "E_Mail" becomes
                // "EMAIL" and "First Name" becomes "FIRST". Each entry must therefore be at least
                // five characters long once underscores are removed, or Substring throws.
                foreach (string sCriteria in _sCriteriaArr)
                {
                    if (sCustomerCriteria.ToUpper().IndexOf(sCriteria.Replace("_", string.Empty).Substring(0, 5).Trim().ToUpper()) != -1)
                    {
                        // The element name is the criterion with its spaces removed, so "First
                        // Name" is looked up as Contact/FirstName under any descendant Contact.
                        XmlNode cNode = CustomerNode.SelectSingleNode(string.Format("descendant::Contact/{0}", sCriteria.Replace(" ", string.Empty)));
                        if (cNode == null || string.IsNullOrEmpty(cNode.InnerText))
                        {
                            // Builds a comma-separated list. For example, missing First Name and
                            // E_Mail give "First Name, E_Mail".
                            if (sMessage == string.Empty)
                            {
                                sMessage += sCriteria;
                            }
                            else
                            {
                                sMessage = sMessage + ", " + sCriteria;
                            }
                        }
                    }
                }

                if (!string.IsNullOrEmpty(sMessage))
                {
                    LogTrace(string.Format("Please provide {0} for customer creation.", sMessage));
                    result = false;
                    // Setting result to false has no effect here, because the throw means callers
                    // never receive false for missing fields.
                    throw new Exception(string.Format("Please provide {0} for customer creation.", sMessage));
                }
            }
            LogMethodEnded(_sCLASS_NAME, METHODNAME);
            return result;
        }

        /// <summary>
        /// Decides the customer name, stores it in _sCustName, and writes it back into the node's
        /// CardName. CustomerNode is then replaced with the node from a new document.
        /// </summary>
        private void GenerateCustomerNameByCriteria(ref XmlNode CustomerNode, string sCustomerCriteria)
        {
            string METHODNAME = "GenerateCustomerNameByCriteria()";
            LogMethodStarted(_sCLASS_NAME, METHODNAME);

            if (string.IsNullOrEmpty(sCustomerCriteria))
            {
                LogTrace(string.Format("Framework Setting or Field '{0}' is blank or lost in BSP.", "Customer Criteria"));
            }
            else
            {
                XmlNode node_CardName = CustomerNode.SelectSingleNode("CardName");
                // With no usable CardName, _bCustNodeExist becomes false.
                // CheckCustomerExistByCriteria then matches on contact fields instead of on the
                // name alone.
                if (node_CardName == null || string.IsNullOrEmpty(node_CardName.InnerText))
                {
                    _bCustNodeExist = false;
                    // Selected contact values are trimmed, upper-cased and joined with single
                    // spaces in _sCriteriaArr order. For example, "john " and "Smith" give "JOHN
                    // SMITH". _sCustName is not cleared first, so any value it already holds is
                    // kept at the front.
                    foreach (string sCriteria in _sCriteriaArr)
                    {
                        if (sCustomerCriteria.ToUpper().IndexOf(sCriteria.Replace("_", string.Empty).Substring(0, 5).Trim().ToUpper()) != -1)
                        {
                            XmlNode node = CustomerNode.SelectSingleNode(string.Format("descendant::Contact/{0}", sCriteria.Replace(" ", string.Empty)));
                            if (node != null && !string.IsNullOrEmpty(node.InnerText))
                            {
                                if (string.IsNullOrEmpty(_sCustName))
                                {
                                    _sCustName = node.InnerText.Trim().ToUpper();
                                }
                                else
                                {
                                    _sCustName = _sCustName + " " + node.InnerText.Trim().ToUpper();
                                }
                            }
                        }
                    }
                }
                else
                {
                    _bCustNodeExist = true;
                    // An existing CardName is used exactly as given, without the trimming and
                    // upper-casing applied to generated names.
                    _sCustName = node_CardName.InnerText;
                }

                // Runs in both branches so that CardName is always present in the node after this
                // call, including when the name was generated.
                RelocateCustName(CustomerNode.OuterXml, ref CustomerNode, _sCustName);
            }
            LogMethodEnded(_sCLASS_NAME, METHODNAME);
        }

        /// <summary>
        /// Parses sCustomerNode into a new document and sets or appends its CardName. It then
        /// points the ref node at that document's Customer root, so later edits no longer reach the
        /// original document.
        /// </summary>
        private void RelocateCustName(string sCustomerNode, ref XmlNode CustomerNode, string sCustName)
        {
            string METHODNAME = "RelocateCustName()";
            LogMethodStarted(_sCLASS_NAME, METHODNAME);
            XmlDocument xmlDocCust = new XmlDocument();
            xmlDocCust.LoadXml(sCustomerNode);
            if (xmlDocCust != null)
            {
                // The path is evaluated from the document, so the serialized node must have
                // Customer as its root element. Otherwise the append below has no parent and
                // fails.
                XmlNode node = xmlDocCust.SelectSingleNode("Customer/CardName");

                if (node != null)
                {
                    node.InnerText = sCustName;
                }
                else
                {
                    XmlNode newNode = xmlDocCust.CreateElement("CardName");
                    newNode.InnerText = sCustName;
                    xmlDocCust.SelectSingleNode("Customer").AppendChild(newNode);
                }
            }
            // After this assignment the caller's variable refers to an element of xmlDocCust, not
            // the node that was passed in.
            CustomerNode = xmlDocCust.SelectSingleNode("Customer");
            LogMethodEnded(_sCLASS_NAME, METHODNAME);
        }

        /// <summary>
        /// Looks the customer up according to sCustomerCriteria and builds the JSON body. It either
        /// creates the partner with a newly chosen CardCode or updates the one found. It returns
        /// the CardCode. The time argument counts retries after a duplicate-CardCode error.
        /// </summary>
        private string CreateOrUpdateCustomer(XmlNode CustomerNode, string sCustomerCriteria, int time, bool bAssignNextSAPCustomerNum)
        {
            string METHODNAME = "CreateOrUpdateCustomer()";
            LogMethodStarted(_sCLASS_NAME, METHODNAME);

            string _sCustId = string.Empty;
            Boolean isExist = false;
            XElement xPartner = null;
            XElement xIContact = null;

            JObject oDocument = new JObject();

            // CardName is searched among all descendants, not only direct children. A present but
            // empty CardName passes this check.
            XmlNode node_CardName = CustomerNode.SelectSingleNode(string.Format("descendant::{0}", "CardName"));
            if (node_CardName == null)
            {
                throw new Exception(string.Format("Please provide {0} for customer creation.", "Customer Name"));
            }

            XmlNode node_Series = CustomerNode.SelectSingleNode("Series");
            // A Series value in the node or a configured _sCustSeries means the new CardCode is
            // derived from a numbering series.
            _bSeriesAssigned = ((node_Series != null && !string.IsNullOrEmpty(node_Series.InnerText)) || !string.IsNullOrEmpty(_sCustSeries));

            try
            {
                // The two name criteria are compared exactly, including case. Any other value,
                // including a field-based criteria list, goes to the criteria lookup.
                if (sCustomerCriteria.Equals("Customer Name"))
                {
                    _sCustName = node_CardName.InnerText;
                    xPartner = CheckCustomerExistCalc(_sCustName);
                }
                else if (sCustomerCriteria.Equals("Customer Name And Password"))
                {
                    XmlNode node_Password = CustomerNode.SelectSingleNode("Password");
                    if (node_Password == null)
                    {
                        throw new Exception(string.Format("Please provide {0} for customer creation.", "Password"));
                    }

                    _sCustName = node_CardName.InnerText;
                    _sPsw = node_Password.InnerText;

                    xPartner = CheckCustomerExistCalc(_sCustName, _sPsw);
                }
                else
                {
                    xPartner = CheckCustomerExistByCriteriaCalc(CustomerNode, sCustomerCriteria);
                }

                // The lookup result is a container. An existing partner is one with at least one
                // child element, and the first child's CardCode identifies it.
                if (System.Linq.Enumerable.Count(xPartner.Elements()) > 0)
                {
                    isExist = true;
                    // The address and contact rows fetched here let the builders below attach
                    // RowNum and InternalCode, so existing lines are updated rather than added.
                    xIContact = GetAddressAndContactInfo(System.Linq.Enumerable.FirstOrDefault(xPartner.Elements()).Element("CardCode").Value.ToString().Trim());
                }

                // Every other child element is copied as a top-level property by its element name.
                // Address and contact elements are built separately below.
                foreach (XmlNode cNode in CustomerNode.ChildNodes)
                {
                    if (!cNode.Name.Equals("ShipToAddress") && !cNode.Name.Equals("BillToAddress") && !cNode.Name.Equals("Contact"))
                    {
                        //Creation of BP, Series attribute is offered but Series is not defined in SAP
                        if (isExist && cNode.Name == "Series")
                        {
                            // Series is sent only when a partner is being created. An update never
                            // carries it.
                            continue;
                        }
                        SetJObjectValue(oDocument, cNode.Name, cNode.InnerText);
                    }
                }

                // ShipTo is added before BillTo, and the BPAddresses property is added only when
                // at least one of them is present.
                JArray addressArray = new JArray();
                ProcessCustomerAddressCalc(CustomerNode, "ShipToAddress", addressArray, xIContact);
                ProcessCustomerAddressCalc(CustomerNode, "BillToAddress", addressArray, xIContact);

                if (addressArray.Count > 0)
                {
                    oDocument.Add("BPAddresses", addressArray);
                }

                // This must run after _sCustName is set, because the contact Name, and with it the
                // InternalCode match, defaults to it.
                ProcessCustomerContactCalc(CustomerNode, oDocument, xIContact);

                if (System.Linq.Enumerable.Count(xPartner.Elements()) == 0)
                {
                    try
                    {
                        // The CardCode source is chosen in this order of priority: numbering
                        // series, then the next SAP customer number when requested, then
                        // GetNextCustomerId based on the name.
                        if (_bSeriesAssigned)
                        {
                            _sCustId = GetCustomerIdBySeriesNum(oDocument, CustomerNode);
                        }
                        else if (bAssignNextSAPCustomerNum)
                        {
                            _sCustId = GetCustomerIdByAssignNextCustomerNum(oDocument);
                        }
                        else
                        {
                            _sCustId = GetNextCustomerId(_sCustName);
                        }

                        SetJObjectValue(oDocument, "CardCode", _sCustId);
                        CreateSAPCustomer(oDocument);
                        LogTrace(@"Customer Create Success");

                        // A successful creation is also reported as a warning so the new CardCode
                        // reaches the caller's message list.
                        _WarningMessageList.Add(string.Format("Customer Creation Warning: '{0}' has been created in SAP Business One.", _sCustId));
                    }
                    catch (Exception ex)
                    {
                        // Only a duplicate CardCode is retried. The whole method runs again,
                        // including the lookup and a fresh CardCode. Starting from time 0, the
                        // creation is tried at time 0, 1 and 2, which makes three attempts, and
                        // then the error is rethrown. Each nested level also logs the exception in
                        // its outer catch.
                        if (ex.Message.EndsWith("already assigned to a business partner; enter a unique business partner code"))
                        {
                            LogTrace("Add Customer failed for duplicate CardCode");
                            if (time < 2)
                            {
                                time = time + 1;
                                LogTrace(string.Format("Add Customer {0} time", time.ToString()));
                                _sCustId = this.CreateOrUpdateCustomer(CustomerNode, sCustomerCriteria, time, bAssignNextSAPCustomerNum);
                            }
                            else
                            {
                                LogTrace("Add Customer failed.");
                                throw ex;
                            }
                        }
                        else
                        {
                            LogTrace("Add Customer failed.");
                            throw ex;
                        }
                    }
                }
                else
                {
                    // When updating, the CardCode is read from the lookup result again rather than
                    // from _sCustId.
                    _sCustId = System.Linq.Enumerable.FirstOrDefault(xPartner.Elements()).Element("CardCode").Value.ToString().Trim();
                    UpdateCustomer(oDocument, _sCustId);
                    LogTrace(@"Customer Update Success");
                }
            }
            catch (Exception ex)
            {
                LogException(ex);
                throw ex;
            }
            LogMethodEnded(_sCLASS_NAME, METHODNAME);
            return _sCustId;
        }

        /// <summary>
        /// Builds one address entry of type bo_ShipTo or bo_BillTo from the named address element
        /// and appends it to addressArray. An address that matches a BPAddresses line in xPartner
        /// gets the BPCode and RowNum of that line.
        /// </summary>
        private void ProcessCustomerAddress(XmlNode CustomerNode, string addressInfo, JArray addressArray, XElement xPartner = null)
        {
            string METHODNAME = "ProcessCustomerAddress()";
            LogMethodStarted(_sCLASS_NAME, METHODNAME);

            string sAddressType = addressInfo == "ShipToAddress" ? "bo_ShipTo" : "bo_BillTo";
            // An XPath starting with "//" searches the whole owner document, not just this
            // customer node, so the first such address anywhere in the document is used.
            XmlNode cAddress = CustomerNode.SelectSingleNode(string.Format("//{0}", addressInfo));

            if (cAddress != null)
            {
                JObject jAddress = new JObject();
                foreach (XmlNode cNode in cAddress.ChildNodes)
                {
                    SetJObjectValue(jAddress, cNode.Name, cNode.InnerText);
                }

                SetJObjectValue(jAddress, "AddressType", sAddressType);

                if (xPartner != null)
                {
                    // A line matches on the trimmed AddressName and the AddressType. Matching
                    // requires the input address to have an AddressName child whenever xPartner
                    // has BPAddresses.
                    var iEnum = from p in xPartner.Elements("BPAddresses")
                                where ((p.Element("AddressName").Value.ToString().Trim() == cAddress.SelectSingleNode("AddressName").InnerText) &&
                                        (p.Element("AddressType").Value.ToString().Trim() == sAddressType))
                                select p;

                    if (iEnum.Count() > 0)
                    {
                        SetJObjectValue(jAddress, "BPCode", xPartner.Element("CardCode").Value.ToString().Trim());
                        // RowNum is converted to an integer so that the JSON carries a number.
                        SetJObjectValue(jAddress, "RowNum", Convert.ToInt32(iEnum.First().Element("RowNum").Value.ToString().Trim()));
                    }
                }

                addressArray.Add(jAddress);
            }
            LogMethodEnded(_sCLASS_NAME, METHODNAME);
        }

        /// <summary>
        /// Builds the same address entry as ProcessCustomerAddress. Existing lines are matched
        /// against the rows of GetAddressAndContactInfo, using the S and B address type codes and
        /// the LineNum column.
        /// </summary>
        private void ProcessCustomerAddressCalc(XmlNode CustomerNode, string addressInfo, JArray addressArray,
                                                XElement xCustomerInfo)
        {
            string METHODNAME = "ProcessCustomerAddressCalc()";
            LogMethodStarted(_sCLASS_NAME, METHODNAME);

            string sAddressType = addressInfo == "ShipToAddress" ? "bo_ShipTo" : "bo_BillTo";
            // Only addresses inside this customer node are considered. The descendant axis limits
            // the search to the node's subtree.
            XmlNode cAddress = CustomerNode.SelectSingleNode(string.Format("descendant::{0}", addressInfo));

            if (cAddress != null)
            {
                JObject jAddress = new JObject();
                foreach (XmlNode cNode in cAddress.ChildNodes)
                {
                    SetJObjectValue(jAddress, cNode.Name, cNode.InnerText);
                }

                SetJObjectValue(jAddress, "AddressType", sAddressType);

                if (xCustomerInfo != null)
                {
                    // Each row is compared on AdresType and Address, without trimming. Every row
                    // examined needs both children, and the input address needs an AddressName
                    // child.
                    IEnumerable<XElement> _element = from p in xCustomerInfo.Elements()
                                                     where ((p.Element("AdresType").Value.ToString() == (addressInfo == "ShipToAddress" ? "S" : "B")) &&
                                                                (p.Element("Address").Value.ToString() == cAddress.SelectSingleNode("AddressName").InnerText))
                                                     select p;

                    if (_element.Count() > 0)
                    {
                        SetJObjectValue(jAddress, "BPCode", _element.ElementAt(0).Element("CardCode").Value.ToString().Trim());
                        // The row's LineNum becomes RowNum and its CardCode becomes BPCode.
                        SetJObjectValue(jAddress, "RowNum", Convert.ToInt32(_element.ElementAt(0).Element("LineNum").Value.ToString().Trim()));
                    }
                }

                addressArray.Add(jAddress);
            }
            LogMethodEnded(_sCLASS_NAME, METHODNAME);
        }

        /// <summary>
        /// Builds a single ContactEmployees entry from the first descendant Contact and always
        /// names it _sCustName. An xPartner contact with that exact trimmed Name supplies the
        /// InternalCode.
        /// </summary>
        private void ProcessCustomerContact(XmlNode CustomerNode, JObject oDocument, XElement xPartner)
        {
            string METHODNAME = "ProcessCustomerContact()";
            LogMethodStarted(_sCLASS_NAME, METHODNAME);

            XmlNode cContact = CustomerNode.SelectSingleNode(string.Format("descendant::{0}", "Contact"));
            if (cContact != null)
            {
                JArray contactArray = new JArray();
                JObject jContact = new JObject();
                foreach (XmlNode cNode in cContact.ChildNodes)
                {
                    SetJObjectValue(jContact, cNode.Name, cNode.InnerText);
                }

                // Overwrites any Name copied from the Contact children with the customer name.
                SetJObjectValue(jContact, "Name", _sCustName);

                if (xPartner != null)
                {
                    var iEnum = from c in xPartner.Elements("ContactEmployees")
                                where (c.Element("Name").Value.ToString().Trim() == _sCustName)
                                select c;

                    if (iEnum.Count() > 0)
                    {
                        SetJObjectValue(jContact, "InternalCode", iEnum.FirstOrDefault().Element("InternalCode").Value.ToString().Trim());
                    }
                }

                contactArray.Add(jContact);

                // JObject.Add throws if oDocument already has a ContactEmployees property, so this
                // can run only once per document.
                oDocument.Add("ContactEmployees", contactArray);
            }
            LogMethodEnded(_sCLASS_NAME, METHODNAME);
        }

        /// <summary>
        /// Normalizes the contact name first and then builds the entry. The Name sent is the
        /// rebuilt contact name. Existing contacts are matched on the untrimmed Name against it.
        /// </summary>
        private void ProcessCustomerContactCalc(XmlNode CustomerNode, JObject oDocument, XElement xCustomerInfo)
        {
            string METHODNAME = "ProcessCustomerContactCalc()";
            LogMethodStarted(_sCLASS_NAME, METHODNAME);

            // CustomerNode is a value parameter here, so the rebuilt node replaces only this
            // method's local variable. The caller's node keeps the original contact name.
            RebuildContact(ref CustomerNode);

            XmlNode cContact = CustomerNode.SelectSingleNode(string.Format("descendant::{0}", "Contact"));
            if (cContact != null)
            {
                JArray contactArray = new JArray();
                JObject jContact = new JObject();
                foreach (XmlNode cNode in cContact.ChildNodes)
                {
                    SetJObjectValue(jContact, cNode.Name, cNode.InnerText);
                }

                // RebuildContact guarantees a Name child whenever a Contact exists, so this lookup
                // finds one.
                string sContactName = cContact.SelectSingleNode("Name").InnerText;
                SetJObjectValue(jContact, "Name", sContactName);

                if (xCustomerInfo != null)
                {
                    IEnumerable<XElement> _element = from p in xCustomerInfo.Elements()
                                                     where p.Element("Name").Value.ToString() == sContactName
                                                     select p;

                    if (_element.Count() > 0)
                    {
                        // The row's CntctCode becomes InternalCode, so the contact is updated
                        // instead of added.
                        SetJObjectValue(jContact, "InternalCode", _element.ElementAt(0).Element("CntctCode").Value.ToString().Trim());
                    }
                }

                contactArray.Add(jContact);

                oDocument.Add("ContactEmployees", contactArray);
            }

            LogMethodEnded(_sCLASS_NAME, METHODNAME);
        }
        /// <summary>
        /// Makes sure the first Contact has a Name no longer than 50 characters, defaulting it to
        /// _sCustName. When a Contact exists, the ref node is replaced by the Customer root of a
        /// new document.
        /// </summary>
        private void RebuildContact(ref XmlNode customerNode)
        {
            string METHODNAME = "RebuildContact()";
            LogMethodStarted(_sCLASS_NAME, METHODNAME);

            XmlNode node_Contact = customerNode.SelectSingleNode(string.Format("descendant::{0}", "Contact"));
            if (node_Contact != null)
            {

                // The edits are made on a parsed copy, so the document that held the original node
                // is left unchanged.
                XmlDocument custNodeDoc = new XmlDocument();
                custNodeDoc.LoadXml(customerNode.OuterXml);
                XmlNode node_ContactName = custNodeDoc.SelectSingleNode("//Contact/Name");

                //add ContactName or fill Default value if the node exists but the ContactName node doesn't
                if (node_ContactName == null)
                {
                    node_ContactName = custNodeDoc.CreateElement("Name");
                    node_ContactName.InnerText = _sCustName;

                    // "//Contact" picks the first Contact in the copied document, which is the
                    // element found by the descendant check above.
                    custNodeDoc.SelectSingleNode("//Contact").AppendChild(node_ContactName);
                }
                else
                {
                    if (string.IsNullOrEmpty(node_ContactName.InnerText))
                    {
                        node_ContactName.InnerText = _sCustName;
                    }
                }

                //Adjust length
                string sCntctName = node_ContactName.InnerText;
                // Over 50 characters, spaces are removed first and the result is cut to 50 only if
                // still too long. For example, 60 characters with 12 spaces gives 48 characters
                // kept whole, while 60 characters with 5 spaces gives 55, which is cut to 50.
                if (sCntctName.Length > 50)
                {
                    sCntctName = sCntctName.Replace(" ", "");
                    if (sCntctName.Length > 50)
                    {
                        sCntctName = sCntctName.Substring(0, 50);
                    }
                }
                node_ContactName.InnerText = sCntctName;

                // The copy must have Customer as its root; otherwise customerNode becomes null.
                customerNode = custNodeDoc.SelectSingleNode("Customer"); ;
            }

            LogMethodEnded(_sCLASS_NAME, METHODNAME);
        }

        /// <summary>
        /// Queries the Service Layer for customer business partners with exactly this CardName. It
        /// returns the first match or null when there is none.
        /// </summary>
        private XElement CheckCustomerExist(string sCustName)
        {
            XElement xPartner = null;

            string METHODNAME = "CheckCustomerExist()";
            LogMethodStarted(_sCLASS_NAME, METHODNAME);

            // Single quotes are doubled to escape them inside the OData string literal. For
            // example, O'Brien becomes O''Brien.
            string xmlRequest = string.Format("https://" + _sSLServer + "/b1s/v1/BusinessPartners?$select=CardCode,BPAddresses,ContactEmployees&$filter=CardType eq 'cCustomer' and CardName eq '{0}'", sCustName?.Replace("'", "''"));
            LogTrace(string.Format("{0} xmlRequest : {1}", METHODNAME, xmlRequest));

            XElement xPList = GetXElementBySL(xmlRequest, "PartnerList");

            // When several customers share the name, only the first returned partner is used.
            if (System.Linq.Enumerable.Count(xPList.Elements()) != 0)
            {
                xPartner = System.Linq.Enumerable.FirstOrDefault(xPList.Elements());
            }

            LogMethodEnded(_sCLASS_NAME, METHODNAME);
            return xPartner;
        }

        /// <summary>
        /// Looks up a customer by name, or by name and password when a password is given. It
        /// returns the query's Partner container, whose child elements are the matches.
        /// </summary>
        private XElement CheckCustomerExistCalc(string sCustName, string sPassword = null)
        {
            string METHODNAME = "CheckCustomerExistCalc()";
            LogMethodStarted(_sCLASS_NAME, METHODNAME);

            string xmlRequest = null;
            XElement xPartner = null;
            // Quotes are doubled before the name goes into any of the three query forms. A null
            // name throws here.
            sCustName = sCustName.Replace("'", "''");

            if (string.IsNullOrEmpty(sPassword))
            {
                // The back end is chosen by configuration: SQL queries run through the Service
                // Layer, XS endpoints when the semantic layer is off, or the semantic URL template
                // otherwise.
                if (_useSLForSAPSQL)
                {
                    JObject paramObj = new JObject();
                    // The SQL query form receives its parameters as a single ParamList string of
                    // name='value' pairs.
                    JProperty jParam = new JProperty("ParamList", "sCustName='" + sCustName + "'");
                    paramObj.Add(jParam);
                    JObject jObj = ExecuteSQLQuery("TRCGetCustomerByName", paramObj.ToString());
                    xPartner = GetSQLQueryXElementByJO(jObj, "Partner");
                }
                else if (!_useSemantic)
                {
                    xmlRequest = string.Format(_sXSURL + "GetCustomerByNameParm(sCustName='{0}')/Results?$format=json", sCustName);
                    xPartner = GetXElementByXS(xmlRequest, "Partner");
                }
                else
                {
                    // The semantic URL template is filled with the server, the query name and the
                    // parameter list in that order.
                    xmlRequest = string.Format(_sSemURL, _sSLServer, "GetCustomerByName", string.Format("sCustName='{0}'", sCustName));
                    xPartner = GetXElementBySL(xmlRequest, "Partner");
                }
            }
            else
            {
                sPassword = sPassword.Replace("'", "''");

                if (_useSLForSAPSQL)
                {
                    JObject paramObj = new JObject();
                    // In the SQL query form the two parameters are joined with "&". The URL forms
                    // below separate them with ", ".
                    JProperty jParam = new JProperty("ParamList", "sCustName='" + sCustName + "'&sPassword='" + sPassword + "'");
                    paramObj.Add(jParam);
                    JObject jObj = ExecuteSQLQuery("TRCGetCustomerByNameAndPassword", paramObj.ToString());
                    xPartner = GetSQLQueryXElementByJO(jObj, "Partner");
                }
                else if (!_useSemantic)
                {
                    xmlRequest = string.Format(_sXSURL + "GETCUSTOMERBYNAMEANDPASSWORDParm(sCustName='{0}', sPassword='{1}')/Results?$format=json", sCustName, sPassword);
                    xPartner = GetXElementByXS(xmlRequest, "Partner");
                }
                else
                {
                    xmlRequest = string.Format(_sSemURL, _sSLServer, "GETCUSTOMERBYNAMEANDPASSWORD", string.Format("sCustName='{0}', sPassword='{1}'", sCustName, sPassword));
                    xPartner = GetXElementBySL(xmlRequest, "Partner");
                }
            }
            LogMethodEnded(_sCLASS_NAME, METHODNAME);
            return xPartner;
        }

        /// <summary>
        /// Fetches the address and contact rows of one partner through the same three back ends. It
        /// returns the CustomerInfo container whose rows the Calc address and contact builders
        /// match against.
        /// </summary>
        private XElement GetAddressAndContactInfo(string sCardCode)
        {
            string METHODNAME = "GetAddressAndContactInfo()";
            LogMethodStarted(_sCLASS_NAME, METHODNAME);

            string xmlRequest = null;
            XElement xCustomerInfo = null;

            if (_useSLForSAPSQL)
            {
                JObject paramObj = new JObject();
                JProperty jParam = new JProperty("ParamList", "sCardCode='" + sCardCode + "'");
                paramObj.Add(jParam);
                JObject jObj = ExecuteSQLQuery("TRCGetContractAndAddressInfoByCustomer", paramObj.ToString());
                xCustomerInfo = GetSQLQueryXElementByJO(jObj, "CustomerInfo");
            }
            else if (!_useSemantic)
            {
                xmlRequest = string.Format(_sXSURL + "GetContractAndAddressInfoByCustomerParm(sCardCode='{0}')/Results?$format=json", sCardCode);
                xCustomerInfo = GetXElementByXS(xmlRequest, "CustomerInfo");
            }
            else
            {
                xmlRequest = string.Format(_sSemURL, _sSLServer, "GetContractAndAddressInfoByCustomer", string.Format("sCardCode='{0}'", sCardCode));
                xCustomerInfo = GetXElementBySL(xmlRequest, "CustomerInfo");
            }
            LogMethodEnded(_sCLASS_NAME, METHODNAME);
            return xCustomerInfo;
        }

        /// <summary>
        /// Finds an existing customer for a field-based criteria setting. If CardName was supplied,
        /// the lookup is by name only. If the name was generated, it takes the first same-named
        /// customer whose contacts match every selected field. It returns null when nothing matches
        /// or the setting is blank.
        /// </summary>
        private XElement CheckCustomerExistByCriteria(XmlNode CustomerNode, string sCustomerCriteria)
        {
            string METHODNAME = "CheckCustomerExistByCriteria()";
            LogMethodStarted(_sCLASS_NAME, METHODNAME);
            XElement xPartner = null;

            string sFirstName = string.Empty;
            string sLastName = string.Empty;
            string sEmail = string.Empty;
            string sPhone1 = string.Empty;

            if (string.IsNullOrEmpty(sCustomerCriteria))
            {
                LogTrace(string.Format("Framework Setting or Field '{0}' is blank or lost in BSP.", "Customer Criteria"));
            }
            else
            {
                // _bCustNodeExist is set by GenerateCustomerNameByCriteria, which must run first
                // for this branch to reflect the current node.
                if (!_bCustNodeExist)
                {
                    foreach (string sCriteria in _sCriteriaArr)
                    {
                        if (sCustomerCriteria.ToUpper().IndexOf(sCriteria.Replace("_", string.Empty).Substring(0, 5).Trim().ToUpper()) != -1)
                        {
                            // Each selected field must exist here, because its InnerText is read
                            // without a null check. ValidateCustomerByCriteria ensures this when
                            // it runs first.
                            XmlNode node = CustomerNode.SelectSingleNode(string.Format("//Contact/{0}", sCriteria.Replace(" ", string.Empty)));

                            // Only FIRSTNAME, LASTNAME, E_MAIL and PHONE1 are kept. Any other
                            // selected field is read but ignored.
                            switch (sCriteria.Replace(" ", string.Empty).ToUpper())
                            {
                                case "FIRSTNAME":
                                    sFirstName = node.InnerText.Trim();
                                    continue;
                                case "LASTNAME":
                                    sLastName = node.InnerText.Trim();
                                    continue;
                                case "E_MAIL":
                                    sEmail = node.InnerText.Trim();
                                    continue;
                                case "PHONE1":
                                    sPhone1 = node.InnerText.Trim();
                                    continue;
                                default:
                                    continue;
                            }
                        }
                    }

                    // Candidates are ordered by CardCode, so when several share the name, the
                    // lowest matching CardCode wins.
                    string xmlRequest = "https://" + _sSLServer + "/b1s/v1/BusinessPartners?$select=CardCode,BPAddresses,ContactEmployees&$filter=CardType eq 'cCustomer' and CardName eq '{0}'&$orderby=CardCode";
                    xmlRequest = string.Format(xmlRequest, _sCustName?.Replace("'", "''"));
                    LogTrace(string.Format("{0} xmlRequest : {1}", METHODNAME, xmlRequest));

                    XElement xPList = GetXElementBySL(xmlRequest, "PartnerList");

                    if (xPList != null)
                    {
                        foreach (XElement p in xPList.Elements())
                        {
                            bool isMatch = true;
                            // These checks use their own substrings: "FIRST NAME", "LAST NAME",
                            // "EMAIL" and "PHONE". The full-name ones need the space that the
                            // five-character selection above does not.
                            if (sCustomerCriteria.ToUpper().IndexOf("First Name".ToUpper()) != -1)
                            {
                                isMatch = MatchByTag(p.Elements("ContactEmployees"), sFirstName, "First Name") && isMatch;
                            }
                            if (sCustomerCriteria.ToUpper().IndexOf("Last Name".ToUpper()) != -1)
                            {
                                isMatch = MatchByTag(p.Elements("ContactEmployees"), sLastName, "Last Name") && isMatch;
                            }
                            if (sCustomerCriteria.ToUpper().IndexOf("E_Mail".ToUpper().Replace("_", string.Empty)) != -1)
                            {
                                isMatch = MatchByTag(p.Elements("ContactEmployees"), sEmail, "E_Mail") && isMatch;
                            }
                            if (sCustomerCriteria.ToUpper().IndexOf("Phone1".ToUpper().Substring(0, 5)) != -1)
                            {
                                isMatch = MatchByTag(p.Elements("ContactEmployees"), sPhone1, "Phone1") && isMatch;
                            }
                            // isMatch starts true, so when no field check applies, the first
                            // candidate is taken.
                            if (isMatch == true)
                            {
                                xPartner = p;
                                LogTrace(@"In GetCustomer Method, get customer object.");
                                break;
                            }
                        }
                    }
                }
                else
                {
                    // With a supplied CardName, the partner found by name alone is returned, even
                    // if other fields differ.
                    xPartner = CheckCustomerExist(_sCustName);
                }
            }
            LogMethodEnded(_sCLASS_NAME, METHODNAME);
            return xPartner;
        }
        #endregion
    }
}
