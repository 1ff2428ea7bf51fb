/*
 * Builds SAP Business One Service Layer documents from XML requests, with A/P invoice creation as
 * the main path. CreateAPInvoice reads partner-level settings and checks the order number against
 * purchase orders. It then reshapes the Line nodes for item or service documents, fills a JObject
 * through the shared header, line and lot processors, and posts it to PurchaseInvoices or Drafts.
 * The result, or the error, is recorded in the shared _ResponseStatusList. The helpers copy data
 * from base order lines, number lines across packs, query item lot or serial flags, and link
 * additional expenses to a base sales order.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Obdalia.Int.Platform.BSPPlugin;

using static Obdalia.Int.Platform.BSPSAPB1SL.SAPConst;

namespace Obdalia.Int.Platform.BSPSAPB1SL
{
    public partial class SAPSub
    {
        #region Copy Sales Person Code

        /// <summary>
        /// For every item node that has a BaseLine, looks up the order line whose LineNum equals
        /// that BaseLine and writes its SalesPersonCode onto the item. Items without BaseLine are
        /// left untouched.
        /// </summary>
        private void CopySalesPersonCode(List<XmlNode> lstItemNode, string sDocEntry)
        {
            string METHOD_NAME = "CopySalesPersonCode()";
            LogMethodStarted(_sCLASS_NAME, METHOD_NAME); 

            // Only DocumentLines is selected, so the returned RDR1 element holds just the base
            // order's lines to match against.
            string sURL = "https://" + _sSLServer + "/b1s/v1/Orders(" + sDocEntry + ")?$select=DocumentLines";
            XElement xOriginLineEle = GetXElementBySL(sURL, "RDR1");
            lstItemNode.Where(xmlItemNode => xmlItemNode["BaseLine"] != null).ToList().ForEach(xmlItemNode =>
            {
                // Takes the first matching line; if no LineNum equals the BaseLine, the result is
                // null and the item is skipped below.
                string sSalesPersonCode = xOriginLineEle.Elements()
                                                        .Where(xLineEle => xLineEle.Element("LineNum").Value == xmlItemNode["BaseLine"].InnerText)
                                                        .Select(xLineEle => xLineEle.Element("SalesPersonCode").Value).FirstOrDefault();
                // An empty code is not copied, so an existing SalesPersonCode on the item survives
                // when the base line has none.
                if (!string.IsNullOrEmpty(sSalesPersonCode))
                {
                    CreateChildNode(xmlItemNode, "SalesPersonCode", sSalesPersonCode);
                }
            });

            LogMethodEnded(_sCLASS_NAME, METHOD_NAME);
        }

        #endregion

        #region Add "sortPackNum" to keep the sequence of Lines when InsertOuboundDelivery

        /// <summary>
        /// Numbers every Item under every Pack with one running counter, so the original line order
        /// can be restored later.
        /// </summary>
        private void AddSortPackNumNode(XmlNode xmlOrderNode)
        {
            string METHOD_NAME = "AddSortPackNumNode()";
            LogMethodStarted(_sCLASS_NAME, METHOD_NAME);

            // The counter is not reset per pack. With two items in the first pack and one in the
            // second, the values are 0, 1 and 2.
            int iSortPackNum = 0;
            xmlOrderNode.SelectNodes("descendant::Pack")
                .Cast<XmlNode>().ToList()
                .ForEach(xmlPackNode =>
                {
                    xmlPackNode.SelectNodes("descendant::Item")
                    .Cast<XmlNode>().ToList()
                    .ForEach(xmlItemNode =>
                    {
                        // CreateChildNode already appends the node. Appending it again to the same
                        // parent only moves it to the last position.
                        xmlItemNode.AppendChild(CreateChildNode(xmlItemNode, "sortPackNum", (iSortPackNum++).ToString()));
                    });
                });

            LogMethodEnded(_sCLASS_NAME, METHOD_NAME);
        }

        #endregion

        #region Common functions

        /// <summary>
        /// Upserts a named child element. An existing child with that name is reused instead of
        /// duplicated, its text is overwritten, and AppendChild moves it to the end of the parent.
        /// </summary>
        private XmlNode CreateChildNode(XmlNode node, string name, string value)
        {
            string METHOD_NAME = "CreateChildNode()";
            LogMethodStarted(_sCLASS_NAME, METHOD_NAME);
            XmlNode xmlNode = node[name];
            if (xmlNode == null)
            {
                xmlNode = node.OwnerDocument.CreateElement(name);
            }
            xmlNode.InnerText = value;
            node.AppendChild(xmlNode);
            LogMethodEnded(_sCLASS_NAME, METHOD_NAME);
            return xmlNode;
        }

        /// <summary>
        /// Replaces the attributes of each item carrying AttCopyTo with those of the first item
        /// whose AttCopyFrom text equals that value. When no source item is found, the target keeps
        /// its own attributes.
        /// </summary>
        private void CopyAttbySaleFather(List<XmlNode> xmlItems)
        {
            // ToArray snapshots the matching items before any attributes are changed inside the
            // loop.
            foreach (var xmlItem in xmlItems.Where(i => i["AttCopyTo"] != null).ToArray())
            {
                var CopyTo = xmlItem["AttCopyTo"].InnerText;
                var itemCopyFrom = xmlItems.Where(i => i["AttCopyFrom"] != null && i["AttCopyFrom"].InnerXml.Equals(CopyTo)).FirstOrDefault();
                if (itemCopyFrom != null)
                {
                    xmlItem.Attributes.RemoveAll();
                    // The attributes are copied into an array first, so the source collection is
                    // not enumerated while its attribute objects are appended elsewhere.
                    XmlAttribute[] XDe = new XmlAttribute[itemCopyFrom.Attributes.Count];
                    itemCopyFrom.Attributes.CopyTo(XDe, 0);
                    foreach (var j in XDe)
                    {
                        xmlItem.Attributes.Append(j);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the codes of components of matching sales trees that are managed by serial
        /// number or batch. Each request item's ItemCode is matched against product trees whose
        /// TreeType is iSalesTree, and the components of every match are collected.
        /// </summary>
        private List<string> CheckSChildisLot(XElement pt, List<XmlNode> xmlItems)
        {
            var ChildItems = new List<string>();
            var Result = new List<string>();
            foreach (var item in xmlItems)
            {
                // Every tree element must have TreeType and TreeCode, and every request item an
                // ItemCode; otherwise Element or the indexer returns null and .Value or .InnerText
                // throws.
                var pt_Service = pt.Elements().Where(p => p.Element("TreeType").Value.Equals("iSalesTree") && p.Element("TreeCode").Value.Equals(item["ItemCode"].InnerText)).FirstOrDefault();
                if (pt_Service != null)
                {
                    var Child = pt_Service.Element("ProductTreeLines").Elements();
                    foreach (var i in Child)
                    {
                        ChildItems.Add(i.Element("ItemCode").Value);
                    }
                }
            }
            // The distinct child codes are joined with underscores for the single-call query
            // routes. For children A, B, A the parameter is "A_B".
            var ItemCode = string.Join("_", ChildItems.Distinct());
            JArray GetvalueArray;
            // One of three query routes is chosen by configuration: a saved SQL query per item
            // through the Service Layer, an XS endpoint, or a semantic layer view.
            if (_useSLForSAPSQL)
            {
                GetvalueArray = new JArray();
                foreach (var C in ChildItems.Distinct())
                {
                    // Single quotes are doubled before the code is placed in the SQL parameter, so
                    // an item code such as O'Neil becomes O''Neil.
                    JObject JoParams = new JObject(new JProperty("ParamList", $"item='{C.Replace("'", "''")}'"));
                    JObject joChild = ExecuteSQLQuery("TRCGetItemInfoByItem", JoParams.ToString());
                    JArray GetvalueChild = GetSQLQueryJArrayByJO(joChild, "value");
                    // Items the query does not return add nothing, so the merged array holds only
                    // what the queries returned.
                    if (GetvalueChild != null && GetvalueChild.Count() > 0)
                    {
                        foreach (JToken i in GetvalueChild)
                        {
                            GetvalueArray.Add(i);
                        }
                    }
                }
            }
            else if (!_useSemantic)
            {
                string sXSQuery = _sXSURL + "GetItemInfoParm(itemArr='{0}',codeArr='{1}')/Results?$format=json";
                GetvalueArray = GetJArrayByXS(string.Format(sXSQuery, ItemCode, ""));
            }
            else
            {
                string sSemQuery = string.Format(_sSemURL, _sSLServer, "GetItemInfo", $"itemArr='{ItemCode}',codeArr=''");
                GetvalueArray = GetJArrayBySL(sSemQuery, "value");
            }
            foreach (JToken item in GetvalueArray)
            {
                // An item qualifies when either its serial flag or its batch flag is "Y".
                if (item["ManSerNum"].ToString().Equals("Y") || item["ManBtchNum"].ToString().Equals("Y"))
                {
                    Result.Add(item["ItemCode"].ToString());
                }
            }
            return Result;
        }

        #endregion

        #region Create AP invoice with SAP OPCH OPDN

        /// <summary>
        /// Creates an A/P invoice, or an invoice draft, from one request. Errors are logged,
        /// recorded as a response status and then rethrown to the caller.
        /// </summary>
        private void CreateAPInvoice(XmlNode xmlRequest, string sTransactionType)
        {
            string METHOD_NAME = "CreateAPInvoice()";
            string sDocNum = "";
            string sDocEntry = "";
            LogMethodStarted(_sCLASS_NAME, METHOD_NAME);
            try
            {
                var oDocument = new JObject();
                var xmlHeader = xmlRequest.SelectSingleNode("descendant::Header");
                var xmlLines = xmlRequest.SelectNodes("descendant::Line").Cast<XmlNode>().ToList();
                var xmlLots = xmlRequest.SelectNodes("descendant::Lot").Cast<XmlNode>().ToList();
                XElement eBaseDocLines = null;


                //Read parameters
                GetPartnerLevelConfigSettings(xmlHeader["CardCode"].InnerText, "Invoice");
                // Partner-level settings are loaded first; bUsePartner then tells the following
                // reads whether to use them.
                var bUsePartner = _oConfigSettings.GetBoolValue("UsePartnerLevelSettings", false);
                var bDraft = _oConfigSettings.GetBoolValue("CreateAPInoviceDraft", false, bUsePartner);
                var targetAPI = "PurchaseInvoices";
                #region Check exists AP invoice with DocNum
                //Get Orders DocEntry with order number(DocNum)
                string sDocNumA = "";
                if (xmlHeader.SelectSingleNode("DocNum") != null)
                {
                    sDocNumA = xmlHeader.SelectSingleNode("DocNum").InnerXml;
                }
                // isEmpty is taken from the DocNum as received, before CheckOrderNumber may
                // rewrite sDocNumA by reference.
                bool isEmpty = string.IsNullOrEmpty(sDocNumA);
                string sSODocEntry = "";
                bool bMultiSO = false;
                // In the PO/GRPO/Inv flow, the order number, the item codes and the receipts are
                // checked even when DocNum is empty. In the other flow, the order is checked only
                // when a DocNum is present.
                var bApGRPOInvItem = _oConfigSettings.GetValue("APflow", "", bUsePartner).Equals("PO/GRPO/Inv");
                if (!bDraft)
                {
                    if (bApGRPOInvItem)
                    {
                        CheckOrderNumber(ref sDocNumA, ref sSODocEntry, "PurchaseOrders", oDocument);
                        CheckAllItemsCode(xmlLines, "Invoice", sSODocEntry, bUsePartner);
                        CheckItemGRPO(sDocNumA, xmlLines);
                    }
                    else if (!isEmpty)
                        bMultiSO = CheckOrderNumber(ref sDocNumA, ref sSODocEntry, "PurchaseOrders", oDocument);
                    // Base document lines are fetched only for non-draft invoices with a DocNum.
                    // Otherwise eBaseDocLines stays null.
                    if (!isEmpty)
                        eBaseDocLines = GetBaseDocLines("Invoice", sDocNumA, !isEmpty, false);
                }

                #endregion

                #region Service doc handle
                //Service doc with GL account
                bool isService = false;
                // Service documents post against G/L accounts instead of items, so ItemCode and
                // Quantity are stripped from each line. Item documents drop AccountCode instead.
                if (xmlHeader.SelectSingleNode("DocType") != null && xmlHeader["DocType"].InnerText.Equals("Service"))
                {
                    isService = true;
                    SetJObjectValue(oDocument, "DocType", "dDocument_Service");
                    if (xmlRequest.SelectSingleNode("descendant::Line/AccountCode") != null)
                    {
                        foreach (XmlNode glCode in xmlRequest.SelectNodes("descendant::Line/AccountCode"))
                        {
                            // Hyphens are removed before the lookup, so "4000-100" is searched as
                            // "4000100". The resolved code then replaces the line's text.
                            var sAccountCode = QueryGLAccount(glCode.InnerText.Replace("-", ""));
                            if (string.IsNullOrEmpty(sAccountCode))
                            {
                                // A single unresolved account aborts the whole invoice through the
                                // catch block below.
                                throw new Exception("AccountCode doesn't exsit!");
                            }
                            glCode.InnerText = sAccountCode;
                        }
                    }
                    RemoveChildrenNode(xmlRequest, "descendant::Line/ItemCode");
                    RemoveChildrenNode(xmlRequest, "descendant::Line/Quantity");
                }
                else
                {
                    RemoveChildrenNode(xmlRequest, "descendant::Line/AccountCode");
                }
                #endregion
                //when not draft, remove unitprice because  it will copy from base doc
                if (!isEmpty && !bDraft)
                {
                    RemoveChildrenNode(xmlRequest, "descendant::Line/UnitPrice");
                }
                ProcessHeader(xmlHeader, "Invoice", oDocument);

                if (bDraft)
                {
                    targetAPI = "Drafts";
                    // 18 is the object code passed as DocObjectCode for draft documents; the draft
                    // is then posted to the Drafts endpoint.
                    SetJObjectValue(oDocument, "DocObjectCode", "18");
                }

                // Lines are linked to the base order only for a non-draft invoice with a DocNum
                // that was not flagged as multi-order. Otherwise they are processed without a base
                // entry or number.
                if (bDraft || bMultiSO || isEmpty)
                {
                    ProcessLines(xmlHeader, xmlLines, oDocument, "Invoice", "", "", isService, "");
                }
                else
                    ProcessLines(xmlHeader, xmlLines, oDocument, "Invoice", sSODocEntry, "", isService, sDocNumA, null, false, eBaseDocLines);

                var bProject = true;
                // Lots are processed only when DocType exists and is not Service. A request
                // without DocType skips lot processing.
                if (xmlHeader["DocType"] != null && !xmlHeader["DocType"].InnerText.Equals("Service"))
                {
                    ProcessLot(xmlRequest, xmlLots, oDocument, "Invoice", bProject, sSODocEntry);
                }
                string sURL = "https://" + _sSLServer + "/b1s/v1/" + targetAPI;
                // A null reply records no status at all, neither success nor error.
                var Jinvoice = SendDocumentRequest(sURL, oDocument, "POST");
                if (Jinvoice != null)
                {
                    sDocEntry = Jinvoice["DocEntry"].ToString();
                    sDocNum = Jinvoice["DocNum"].ToString();
                    if (bDraft)
                    {
                        // The draft and the posted invoice are reported the same way, differing
                        // only in the label.
                        WriteDocWarningMessage(_WarningMessageList, "Draft Invoice", sDocEntry.ToString(), sDocNum.ToString());
                        _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Info, "Status OK", TransactionMode.Export, "Draft Invoice", sDocEntry.ToString(), sDocNum.ToString(), this.Index));
                    }
                    else
                    {
                        WriteDocWarningMessage(_WarningMessageList, "Invoice", sDocEntry.ToString(), sDocNum.ToString());
                        _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Info, "Status OK", TransactionMode.Export, "Invoice", sDocEntry.ToString(), sDocNum.ToString(), this.Index));
                    }
                }
            }
            catch (Exception ex)
            {
                LogException(ex);
                // The inner exception's message is preferred, since it usually carries the Service
                // Layer error text rather than a wrapper message.
                if (ex.InnerException != null)
                    _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Error, ex.InnerException.Message, TransactionMode.Export, this.Index));
                else
                    _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Error, ex.Message, TransactionMode.Export, this.Index));
                throw ex;
            }
            LogMethodEnded(_sCLASS_NAME, METHOD_NAME);
        }
        #endregion

        #region Additional expenses
        /// <summary>
        /// Links the document's additional expenses to the open expense lines of a base sales
        /// order. Any open order expense that is not already on the document is appended too.
        /// </summary>
        private void ProcessExpensesARInvoice(JObject oDocument, string sSODocEntry, bool bMultiSO)
        {
            var sExpensesURL = string.Format("https://" + _sSLServer + "/b1s/v1/Orders({0})?$select=DocumentAdditionalExpenses", sSODocEntry);
            var jSOExpenses = GetJArrayBySL(sExpensesURL, "DocumentAdditionalExpenses");
            List<string> expenseCodeList = new List<string>();
            // Matching runs only when the document already has expenses and the order's expenses
            // were read.
            if (oDocument["DocumentAdditionalExpenses"] != null && (oDocument["DocumentAdditionalExpenses"] as JArray).Count > 0 && jSOExpenses != null)
            {
                for (int i = 0; i < (oDocument["DocumentAdditionalExpenses"] as JArray).Count; i++)
                {
                    JObject JExpense = (oDocument["DocumentAdditionalExpenses"] as JArray)[i] as JObject;
                    string sBaseEntry = JExpense["BaseDocEntry"] == null ? string.Empty : (JExpense["BaseDocEntry"]).ToString();
                    // In a multi-order document, an expense that already points at another order
                    // is left alone. Because its code is not recorded, a matching open expense of
                    // this order is appended in the second pass.
                    if (bMultiSO && !string.IsNullOrEmpty(sBaseEntry) && sBaseEntry != sSODocEntry)
                    {
                        continue;
                    }

                    LogTrace("oDocument.Expenses.ExpenseCode:" + (JExpense["ExpenseCode"] != null ? JExpense["ExpenseCode"].ToString() : string.Empty) + ".");
                    // Only the first order expense with the same code whose Status is not
                    // bost_Close is used as the base.
                    JObject baseFreightLine = jSOExpenses
                        .Children()
                        .Where(baseExpen => baseExpen["ExpenseCode"] != null && baseExpen["ExpenseCode"].ToString().Equals(JExpense["ExpenseCode"] != null ? JExpense["ExpenseCode"].ToString() : string.Empty) && baseExpen["Status"] != null && !baseExpen["Status"].ToString().Equals("bost_Close"))
                        .Select(baseExpen => baseExpen as JObject)
                        .FirstOrDefault();
                    if (baseFreightLine != null)
                    {
                        decimal baseFreightTotal = (decimal)(baseFreightLine["LineTotal"]) - (decimal)(baseFreightLine["PaidToDate"]);
                        string sExpenseCode = (JExpense["ExpenseCode"]).ToString();
                        expenseCodeList.Add(sExpenseCode);
                        // Each base field is overwritten if present and added if absent, so the
                        // expense always ends up pointing at this order's expense line.
                        if (JExpense["BaseDocEntry"] != null)
                        {
                            JExpense["BaseDocEntry"] = int.Parse(sSODocEntry);
                        }
                        else
                        {
                            JExpense.Add("BaseDocEntry", int.Parse(sSODocEntry));
                        }
                        if (JExpense["BaseDocType"] != null)
                            JExpense["BaseDocType"] = OBJECT_TYPE_SALESORDER;
                        else
                            JExpense.Add("BaseDocType", OBJECT_TYPE_SALESORDER);
                        if (JExpense["BaseDocLine"] != null)
                        {
                            // A missing LineNum is written as -1.
                            JExpense["BaseDocLine"] = (baseFreightLine["LineNum"] != null ? int.Parse((baseFreightLine["LineNum"]).ToString()) : -1);
                        }
                        else
                        {
                            JExpense.Add("BaseDocLine", (baseFreightLine["LineNum"] != null ? int.Parse((baseFreightLine["LineNum"]).ToString()) : -1));
                        }
                    }
                    else
                    {
                        // An unmatched expense stays on the document unlinked and is sent as a new
                        // expense.
                        LogTrace("find freight failed. a new freight");
                    }
                }
            }

            //If original open expense lines of the order are missing, add them; otherwise an error occurs
            if (jSOExpenses != null)
            {
                JArray jOriginalFreightLine = new JArray();
                foreach (JObject baseFreightLine in jSOExpenses.Children())
                {
                    string sExpenseCode = (baseFreightLine["ExpenseCode"]).ToString();
                    // Closed order expenses and codes already matched above are skipped. Every
                    // other order expense is copied with base fields pointing at itself; for
                    // example, an open code 2 not on the invoice is added with BaseDocLine equal
                    // to its own LineNum.
                    if (baseFreightLine["Status"] != null && !(baseFreightLine["Status"].ToString()).Equals("bost_Close") && !expenseCodeList.Contains(sExpenseCode))
                    {
                        if (baseFreightLine["BaseDocEntry"] != null)
                        {
                            baseFreightLine["BaseDocEntry"] = int.Parse(sSODocEntry);
                        }
                        else
                        {
                            baseFreightLine.Add("BaseDocEntry", int.Parse(sSODocEntry));
                        }
                        if (baseFreightLine["BaseDocType"] != null)
                            baseFreightLine["BaseDocType"] = OBJECT_TYPE_SALESORDER;
                        else
                            baseFreightLine.Add("BaseDocType", OBJECT_TYPE_SALESORDER);
                        if (baseFreightLine["BaseDocLine"] != null)
                        {
                            baseFreightLine["BaseDocLine"] = (baseFreightLine["LineNum"] != null ? int.Parse((baseFreightLine["LineNum"]).ToString()) : -1);
                        }
                        else
                        {
                            baseFreightLine.Add("BaseDocLine", (baseFreightLine["LineNum"] != null ? int.Parse((baseFreightLine["LineNum"]).ToString()) : -1));
                        }
                        jOriginalFreightLine.Add(baseFreightLine);
                    }
                }

                if (jOriginalFreightLine.Count > 0)
                {
                    // The copied lines are appended to an existing expense array, or become the
                    // array when the document had none.
                    if (oDocument["DocumentAdditionalExpenses"] != null)
                    {
                        foreach (var newFreight in jOriginalFreightLine)
                        {
                            (oDocument["DocumentAdditionalExpenses"] as JArray).Add(newFreight);
                        }
                    }
                    else
                    {
                        oDocument.Add("DocumentAdditionalExpenses", jOriginalFreightLine);
                    }
                }
            }
        }
        #endregion
    }
}
