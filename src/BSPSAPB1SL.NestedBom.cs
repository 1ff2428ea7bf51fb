/*
 * Expands bill-of-materials items on document lines into hidden component lines. It also fetches
 * orders and BOM data through the SAP Business One Service Layer or its alternate query routes,
 * and merges transactions that share a consolidated key. FindChildrenItems matches each line
 * against the father list from GetFatherBOM and caches the child rows that GetChildBOM fetches in
 * a shared BOM element. It then either inserts new lines built by createChildElement or steps onto
 * component lines already present after the father. The walk stamps tree attributes such as
 * fatherDirect, kitDeepLevel, isTopFather and hiddenSaleFather, which FixForPriraTo reads
 * afterwards to drop or relink father lines. ConsolidateTxn removes merged headers and folds their
 * lines, and WriteCosolidatedTxnsXml records which initial entries went into each consolidated
 * key.
 */
using System;
using System.IO;
using System.Net;
using System.Xml;
using System.Xml.Linq;
using System.Linq;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Obdalia.Int.Platform.BSPPlugin;

namespace Obdalia.Int.Platform.BSPSAPB1SL
{
    public partial class BSPSAPB1SL : BSPBasePlugin
    {
        /// <summary>
        /// Removes top-father and extra sale-father lines whose document entry, with "-Draft"
        /// stripped, is in both id lists. With is940 set, each father first hands its ItemCode,
        /// LineNum and Quantity down to its direct children as U_S_Father fields; otherwise the
        /// lines are simply dropped. It reads attributes set by FindChildrenItems, so it must run
        /// after that walk.
        /// </summary>
        private void FixForPriraTo(XElement xDocumentLine, List<string> lstInclCompTxnIds, List<string> lstNestbomTxnIds, bool is940)
        {
            string mName = "FixForPriraTo" ;
            LogMethodStarted(_sCLASS_NAME, mName);
            // A line qualifies only with isTopFather="true" and an id held by both lists; "-Draft"
            // is removed before the test, so "12-Draft" matches "12".
            List<XElement> lstChildren = xDocumentLine.Elements().Where(l => l.Attribute("isTopFather") != null && l.Attribute("isTopFather").Value.Equals("true")
                                                                                                               && lstInclCompTxnIds.Contains(l.Element("DocEntry").Value.Replace("-Draft", ""))
                                                                                                               && lstNestbomTxnIds.Contains(l.Element("DocEntry").Value.Replace("-Draft", ""))
                                                                                          ).ToList();

            // The same filter is applied to the lines that createChildElement flags as
            // hiddenSaleFather.
            List<XElement> lstSFathers = xDocumentLine.Elements().Where(l => l.Attribute("hiddenSaleFather") != null && l.Attribute("hiddenSaleFather").Value.Equals("true")
                                                                                                               && lstInclCompTxnIds.Contains(l.Element("DocEntry").Value.Replace("-Draft", ""))
                                                                                                               && lstNestbomTxnIds.Contains(l.Element("DocEntry").Value.Replace("-Draft", ""))
                                                                                          ).ToList();
            if (is940)
            {
                // Both lists were materialized by ToList, so removing a father inside the loop
                // does not disturb the iteration, while the child search below rereads the current
                // document on each pass.
                foreach (XElement lstAllItems in lstChildren.Concat(lstSFathers))
                {
                    string cItemCode = lstAllItems.Element("ItemCode").Value;
                    string cLineNum = lstAllItems.Element("LineNum").Value;
                    string cQty = lstAllItems.Element("Quantity").Value;
                    string DocEntry = lstAllItems.Element("DocEntry").Value.Replace("-Draft", "");
                    // Direct children sit exactly one level deeper, so a father at kitDeepLevel 1
                    // selects children at level 2. Every line must carry kitDeepLevel and
                    // fatherDirect attributes, because the filter below reads them without a null
                    // check.
                    string childrenDeeplevel = (Int32.Parse(lstAllItems.Attribute("kitDeepLevel").Value) + 1).ToString();
                    // Children are matched by direct father code, by the next tree level and by
                    // the same document. The document match drops "-Draft" on both sides.
                    List<XElement> lstChildrenForFather = xDocumentLine.Elements().Where(l => l.Attribute("fatherDirect").Value.Equals(cItemCode)
                                                                                                                && l.Attribute("kitDeepLevel").Value.Equals(childrenDeeplevel)
                                                                                                                && l.Element("DocEntry").Value.Replace("-Draft", "").Equals(DocEntry)
                                                                                         ).ToList();
                    // These three elements are built once per father; adding an XElement that
                    // already has a parent to a further line adds a copy, so each child receives
                    // its own set.
                    XElement UFather = new XElement("U_S_Father", cItemCode);
                    XElement UFatherLnum = new XElement("U_S_Father_LineNo", cLineNum);
                    XElement UFatherQty = new XElement("U_S_Father_Quantity", cQty);

                    lstChildrenForFather.ForEach(x => { x.Add(UFather); x.Add(UFatherLnum); x.Add(UFatherQty); });

                    // The father line is removed only after its data has been copied down; its
                    // children stay in the document.
                    lstAllItems.Remove();
                }
            }
            else
            {
                // Without is940 the fathers are removed and nothing is copied to their children.
                lstChildren.ForEach(x => x.Remove());
                lstSFathers.ForEach(x => x.Remove());
            }

            LogTrace("After removement for northwind pantry:" + xDocumentLine.ToString());

            LogMethodEnded(_sCLASS_NAME, mName);

          
        }


        /// <summary>
        /// Find and Update XElement processItem recursively
        /// </summary>
        /// <param name="xFahters">The parent to be comapre with, value is BOM_CLEAN</param>
        /// <param name="processItem">The element be search children item, value is current XElement of SArow or ARINV row with children.</param>
        /// <param name="needAdd">Parent item is product, need add sub node flag</param>
        /// <param name="lastBrother">The last sub node</param>
        /// <param name="qtyFather">The parent qty</param>
        /// <param name="kitDeepLevel">Parameter showing how deep the component item is, it always starts with 0 for the top row</param>
        /// <param name="isComponent">true or false, 1 level item is false</param>
        /// <returns></returns>
        private Boolean FindChildrenItems(XElement xFahters, ref XElement xChildren, XElement processItem, Boolean needAdd, ref XElement lastBrother,  
            double qtyFather, String fatherTop, String fatherDirect, int kitDeepLevel, String isComponent, String topFatherTreeType, String directFatherTreeType, 
            bool fixForHK, string[] xSaleFathers)
        {

            string mName = "FindChildrenItems";

            LogMethodStarted(_sCLASS_NAME, mName);
            Boolean hasChildren = false;

            try
            {
                // Each visited line records its place in the tree first, so a line whose item has
                // no BOM entry still carries fatherTop, fatherDirect, kitDeepLevel and the tree
                // types when the method returns false.
                processItem.SetAttributeValue("fatherTop", fatherTop);
                processItem.SetAttributeValue("fatherDirect", fatherDirect);
                processItem.SetAttributeValue("kitDeepLevel", kitDeepLevel);
                processItem.SetAttributeValue("isComponent", isComponent);
                processItem.SetAttributeValue("topFatherTreeType", topFatherTreeType);
                processItem.SetAttributeValue("directFatherTreeType", directFatherTreeType);

                // A line has children only if its ItemCode matches a Code row in the father list;
                // otherwise hasChildren stays false and only the attributes and the processed flag
                // are set.
                XElement fahterItem = xFahters.Elements().Where(l => l.Element("Code").Value.Equals(processItem.Element("ItemCode").Value)).FirstOrDefault();
                if (fahterItem != null)
                {
                    LogTrace("has children");

                    // The line's TreeType is overwritten with the BOM tree type, which the
                    // isTopFather test below reads.
                    processItem.Element("TreeType").Value = fahterItem.Element("TreeType").Value;

                    // Quantities multiply down the tree. With qtyFather 3 and a BOM Qauntity of 2,
                    // nexQty is 6; a child row Quantity of 4 then gives cQty 24, which becomes
                    // qtyFather for that child's own walk.
                    double nexQty = double.Parse(fahterItem.Element("Qauntity").Value) * qtyFather;
                    string nextTreeType = fahterItem.Element("TreeType").Value;
                    string nextFatherCode = fahterItem.Element("Code").Value;
                    // When both tree types arrive empty, they take this line's own tree type, and
                    // the recursive calls below receive them already filled in.
                    if (String.IsNullOrEmpty(topFatherTreeType) && String.IsNullOrEmpty(directFatherTreeType))
                    {
                        topFatherTreeType = nextTreeType;
                        directFatherTreeType = nextTreeType;
                        processItem.SetAttributeValue("topFatherTreeType", topFatherTreeType);
                        processItem.SetAttributeValue("directFatherTreeType", directFatherTreeType);
                    }

                    // xChildren is shared by ref across every call, so one BOM element caches the
                    // child rows of each father met during the walk, and later fathers reuse them.
                    if (xChildren == null)
                    {
                        xChildren = new XElement("BOM");
                    }


                    // Cached rows are matched by their Father element, so each cached row must
                    // carry one.
                    var children = xChildren.Elements().Where(c => c.Element("Father").Value.Equals(fahterItem.Element("Code").Value)).ToList();



                    if (children == null || children.Count == 0)
                    {
                        //Call SP to get child list

                        children = GetChildBOM(fahterItem.Element("Code").Value, nextTreeType).Elements().ToList();
                        // Because the fetched rows already have a parent, the cache receives
                        // copies, while the loop below works on the fetched rows themselves. A
                        // father whose lookup returns no rows adds nothing to the cache and is
                        // fetched again each time it is met.
                        xChildren.Add(children);

                    }

                    if (children != null && children.Count > 0)
                    {
                        hasChildren = true;
                    }

                    // The level is raised before the loop, so every child walked below gets its
                    // father's level plus one, for example 1 under a line at level 0.
                    kitDeepLevel ++;
                    foreach (XElement child in children)
                    {
                        double cQty = double.Parse(child.Element("Quantity").Value) * nexQty;
                        string childItemCode = child.Element("ItemCode").Value;
                        string fatherItemCode = processItem.Element("DocEntry").Value;

                        // A father of tree type P or A switches needAdd on; it stays on for the
                        // remaining children and is passed to every deeper call.
                        if (fahterItem.Element("TreeType").Value.Equals("P") || fahterItem.Element("TreeType").Value.Equals("A"))
                        {
                            needAdd = true;
                        }

                        XElement createChild = null;
                        bool isExtraFather = false;
                        // A child becomes an extra father when it is at least two levels down, the
                        // direct father tree type as received is S, and its ItemCode is in
                        // xSaleFathers. Such a line is always inserted, whatever needAdd and
                        // fixForHK hold.
                        if ((kitDeepLevel > 1) && directFatherTreeType.Equals("S") && xSaleFathers.Contains(childItemCode))
                        {
                            isExtraFather = true;
                        }


                        // With fixForHK set, a child that needAdd would insert is skipped: no line
                        // is created, lastBrother stays put and the child is not walked further.
                        if(!isExtraFather && needAdd && fixForHK)
                        {
                        }else if (needAdd | isExtraFather)
                        {
                         
                            // New lines go directly after lastBrother, which then moves to the new
                            // line, so siblings and their descendants come out in depth-first
                            // order after the father. lastBrother must be non-null here.
                            XElement tmp = createChildElement(childItemCode, cQty, processItem, child, isExtraFather);
                            lastBrother.AddAfterSelf(tmp);
                            lastBrother = tmp;
                            createChild = tmp;
                        }
                        else if (lastBrother != null)
                        {

                            // Without insertion, the component lines must already follow in the
                            // document. lastBrother advances one sibling per child even when the
                            // ItemCode does not match, and a mismatched line is not walked.
                            XElement nextNode = lastBrother.ElementsAfterSelf().FirstOrDefault();
                            if (nextNode == null)
                            {
                                LogTrace("nextNodeis empty!");
                            }

                            if (nextNode != null)
                            {
                                lastBrother = nextNode;

                                LogTrace("nextNode:" + nextNode.Element("ItemCode").Value);
                                LogTrace("child:" + childItemCode);

                                if (nextNode.Element("ItemCode").Value.Equals(childItemCode))
                                {

                                    createChild = nextNode;
                                }
                            }

                        }

                        if (createChild != null)
                        {
                            // The walk recurses into the created or matched line. It passes this
                            // line's BOM tree type as the child's direct father tree type and cQty
                            // as qtyFather, and it shares the same cache and lastBrother.
                            FindChildrenItems(xFahters, ref xChildren, createChild, needAdd, ref lastBrother, cQty, fatherTop, nextFatherCode, kitDeepLevel,
                             "true", topFatherTreeType, nextTreeType, fixForHK, xSaleFathers);
                            // Only the top father of type S or T is flagged isTopFather.
                            // FixForPriraTo later selects lines by this flag.
                            if (processItem.Attribute("fatherTop").Value.Equals(processItem.Element("ItemCode").Value))
                            {
                                if (processItem.Element("TreeType").Value.Equals("S") || processItem.Element("TreeType").Value.Equals("T"))
                                {

                                    processItem.SetAttributeValue("isTopFather", "true");

                                }
                            }
                        }
                    }

                }

                // This flag is set only when no exception escapes; the catch rethrows unchanged.
                processItem.SetAttributeValue("processed", "true");
                LogMethodEnded(_sCLASS_NAME, mName);
            }
            catch (Exception)
            {
                throw;
            }

            // Returns true when the BOM lookup produced rows, whether or not any line was created
            // or matched.
            return hasChildren;
        }

        private XElement CloneElement(XElement element)
        {
            // Copies the name and child nodes, recursing into child elements. Attributes are not
            // copied, so a clone starts without the tree attributes that FindChildrenItems later
            // sets on it.
            return new XElement(element.Name,
                element.Nodes().Select(n =>
                {
                    XElement e = n as XElement;
                    if (e != null)
                        return CloneElement(e);
                    return n;
                }));
        }
        /// <summary>
        /// Create sub elements
        /// </summary>
        /// <param name="ItemCode"></param>
        /// <param name="quantiy"></param>
        /// <param name="fahterItem"></param>
        /// <param name="componentItem"></param>
        /// <returns></returns>
        private XElement createChildElement(String ItemCode, double quantiy, XElement fahterItem, XElement componentItem, bool needAddSFather)
        {
            string mName = "createChildElement";
            LogMethodStarted(_sCLASS_NAME, mName);
            
            // The new line starts as a copy of the father line, so fields such as DocEntry carry
            // over unless the component row has a field of the same name.
            XElement newChildNode = CloneElement(fahterItem);

            newChildNode.Element("ItemCode").Value = ItemCode;


            // The value is formatted in the current culture; the component's scaled Quantity below
            // replaces it whenever the row has a Quantity field.
            newChildNode.Element("Quantity").Value = quantiy.ToString();
            newChildNode.Element("TreeType").Value = "I";

            // Component fields override same-named father fields, and fields the father lacks are
            // added. Quantity and OpenQty are scaled first. For example, a component Quantity of 4
            // on a father Quantity of 2 becomes 8. This Quantity replaces the value written just
            // above. A copy of the component is scaled, so the cached BOM row keeps its quantity.
            new XElement(componentItem).Elements().ToList().ForEach(x =>
            {
                if (x.Name.LocalName.Equals("Quantity"))
                {
                    x.Value = (double.Parse(x.Value) * double.Parse(fahterItem.Element("Quantity").Value)).ToString();
                }
                else if (x.Name.LocalName.Equals("OpenQty"))
                {
                    // OpenQty is scaled by the father's RemainingOpenInventoryQuantity, which the
                    // father line must hold whenever the component row has OpenQty.
                    x.Value = (double.Parse(x.Value) * double.Parse(fahterItem.Element("RemainingOpenInventoryQuantity").Value)).ToString();
                }
                if (newChildNode.Element(x.Name.LocalName) != null)
                {
                    newChildNode.Element(x.Name.LocalName).Value = x.Value;
                }
                else
                {
                    newChildNode.Add(x);
                }
            });

            // hiddenItem marks every generated line. hiddenSaleFather marks only the extra fathers
            // that FixForPriraTo may remove.
            newChildNode.SetAttributeValue("hiddenItem", "true");
            if (needAddSFather)
            {
                newChildNode.SetAttributeValue("hiddenSaleFather", "true");
            }
            

            LogMethodEnded(_sCLASS_NAME, mName);

            return newChildNode;
        }

        /// <summary>
        /// Retrieve childre XElement of fatherCode, this is used to get children of angthing except fahters of the first level
        /// </summary>
        /// <param name="fatherCode"></param>
        /// <returns></returns>
        private XElement GetChildBOM(string fatherCode, string treeType)
        {
            string mName = "GetChildBOM";
            LogMethodStarted(_sCLASS_NAME, mName);
            XElement xml = null;
            
            // All three lookup routes return a GetBOMCParm root with one element per child row;
            // with no rows, the SQL route returns an empty root rather than null.
            if (_useSLForSAPSQL)
            {
                xml = new XElement("GetBOMCParm");

                JObject joParam = new JObject();
                // Single quotes in the father code are doubled, so A'B is sent as father='A''B'.
                // The treeType is not sent on this route and is stamped onto each row instead.
                JProperty jpParamList = new JProperty("ParamList", $"father='{fatherCode?.Replace("'", "''")}'");
                joParam.Add(jpParamList);
                JObject SQLResponse = ExecuteSQLQuery("TRCGetBOMChildren", joParam.ToString());
                XElement SQLResult = GetSQLQueryXElementByJO(SQLResponse, "GetBOMCParm");
                if (SQLResult != null && SQLResult.Elements().Count() > 0)
                {
                    foreach (var el in SQLResult.Elements())
                    {
                        el.SetElementValue("TreeType", treeType);
                        // Available is OnHand plus OnOrder minus IsCommited, in decimal, so 10, 5
                        // and 3 give 12; each row must hold all three fields.
                        el.SetElementValue("Available", decimal.Parse(el.Element("OnHand").Value) + decimal.Parse(el.Element("OnOrder").Value) - decimal.Parse(el.Element("IsCommited").Value));
                        xml.Add(el);
                    }
                }
            }
            else
            {
                string sUrl = null;
                if (!_useSemantic)
                {
                    // The XS route passes father and tree type as view parameters and reads JSON
                    // results; on this route no TreeType or Available is set here.
                    sUrl = String.Format(_sXSURL + "GetBOMCParm(father='{0}',treeType='{1}')/Results?$format=json",
                        fatherCode, treeType);
                    xml = GetXElementByXS(sUrl, "GetBOMCParm");
                }
                else
                {
                    // The semantic route passes the father code through EscapeCharacter before
                    // formatting it, with the server name, into _sSemURL.
                    sUrl = String.Format(_sSemURL, _sSLServer, "GetBOMChildren",
                        String.Format("father='{0}',treeType='{1}'", EscapeCharacter(fatherCode, true), treeType));
                    xml = GetXElementBySL(sUrl, "GetBOMCParm");
                }
            }

            LogMethodEnded(_sCLASS_NAME, mName);
            return xml;
        }

        /// <summary>
        /// Get the BOM tree via SP call.
        /// </summary>
        /// <returns></returns>
        private XElement GetFatherBOM()
        {
            string mName = "GetFatherBOM"; 
            LogMethodStarted(_sCLASS_NAME, mName);
            XElement xFahters = null;
            string sUrl = null;
            // Fetches the father list in one call with an empty parameter; FindChildrenItems
            // searches it by Code and reads TreeType and Qauntity from the matched row. The root
            // element name depends on the route.
            if (_useSLForSAPSQL)
            {
                JObject SQLResponse = ExecuteSQLQuery("TRCGetProductTree", string.Empty);
                xFahters = GetSQLQueryXElementByJO(SQLResponse, "FreightLine");
            }
            else if (!_useSemantic)
            {
                sUrl = _sXSURL + "GetProductTreeParm(tmpParm='')/Results?$format=json";
                xFahters = GetXElementByXS(sUrl, "GetProductTreeParm");
            }
            else
            {
                sUrl = String.Format(_sSemURL, _sSLServer, "GetProductTree", "tmpParm=''");
                xFahters = GetXElementBySL(sUrl, "FreightLine");
            }


            LogMethodEnded(_sCLASS_NAME, mName);
            return xFahters;
        }


        private XmlDocument GetOrdersBySL(ImportTxnInfo txnInfo, List<string> lstTxnIds)
        {
            bool first = true;
            // Builds one filter for all keys. For example, ids 5 and 7 give "DocObjectCode eq '13'
            // and (DocEntry eq 5 or DocEntry eq 7)". An empty list leaves a trailing " and ()".
            string whereClause = $"?$filter=DocObjectCode eq '{txnInfo.ObjectType}' and (";
            foreach (string sTxnId in lstTxnIds)
            {
                if (!first)
                {
                    whereClause += " or ";
                }
                else
                {
                    first = false;
                }
                whereClause += $"DocEntry eq {sTxnId}";
            }
            whereClause += ")";

            // The filter is appended to the Service Layer path of the object's query command, and
            // the whole URL goes through EscapeUrl before the GET.
            string sUrl = "https://" + _sSLServer + "/b1s/v1/" + txnInfo.QueryCmd + whereClause;

            HttpWebRequest request = WebRequest.Create(new Uri(EscapeUrl(sUrl))) as HttpWebRequest;
            JObject jResult = SendRequest(request, null, "GET");

            // The OData metadata property is dropped so it does not become an element; the
            // remaining JSON is converted under an Order root.
            jResult.Remove("odata.metadata");

            XmlDocument xResult = JsonConvert.DeserializeXmlNode(jResult.ToString(), "Order");

            return xResult;
        }

        private XmlDocument GetOrdersByKeyField(ImportTxnInfo txnInfo, string lstTxnId)
        {
            XmlDocument xResult = null;
            // A null or empty key returns null without sending a request, so callers must handle
            // null.
            if (String.IsNullOrEmpty(lstTxnId))
            {
                return xResult;
            }

            // The key goes in parentheses after the query command, so id 5 gives QueryCmd(5), an
            // OData single-entity read rather than a filtered list.
            string sUrl = "https://" + _sSLServer + "/b1s/v1/" + txnInfo.QueryCmd +  "(" + lstTxnId + ")";
            
            HttpWebRequest request = WebRequest.Create(new Uri(EscapeUrl(sUrl))) as HttpWebRequest;
            JObject jResult = SendRequest(request, null, "GET");

            jResult.Remove("odata.metadata");

            xResult = JsonConvert.DeserializeXmlNode(jResult.ToString(), "Order");

            return xResult;
        }


        /// <summary>
        /// Transactions with the same consolidated key are still coming seperatly, so needs to consolidate the into ones
        /// </summary>
        private void ConsolidateTxn(List<TxnHeader> lstConsolidatedHeaders, ref XElement xHeader, ref XElement xLines)
        {
            string mName = "ConsolidateTxn()";
            LogMethodStarted(_sCLASS_NAME, mName);
            // Headers are merged before lines; with an empty list both steps are skipped and the
            // elements are left unchanged.
            if (lstConsolidatedHeaders.Any())
            {
                ConsolidateXHeader(lstConsolidatedHeaders, ref xHeader);
                ConsolidateXLines(lstConsolidatedHeaders, ref xLines);
            }
            LogMethodEnded(_sCLASS_NAME, mName);
        }

        private void ConsolidateXHeader(List<TxnHeader> lstConsolidatedHeaders, ref XElement xHeader)
        {
            string mName = "ConsolidateXHeader()";
            LogMethodStarted(_sCLASS_NAME, mName);
            //delete the consolidated headers
            foreach (string sDocEntry in lstConsolidatedHeaders.Where(hdr => (hdr.ConsolidatedDocEntry != hdr.InitialEntry)).Select(hdr => hdr.InitialEntry).ToList())
            {
                // The header whose InitialEntry equals its consolidated key survives, and every
                // other merged header is removed: entries 5 and 7 consolidated under 5 leave only
                // header 5. The Remove extension collects the matches before removing them.
                xHeader.Elements().Where(hdr => hdr.Element("DocEntry").Value == sDocEntry).Remove();
            }
            LogMethodEnded(_sCLASS_NAME, mName);
        }

        private void ConsolidateXLines(List<TxnHeader> lstConsolidatedHeaders, ref XElement xLines)
        {
            string mName = "ConsolidateXLines()";
            LogMethodStarted(_sCLASS_NAME, mName);
            // Maps each consolidated key to the lines of every header merged into it, in the order
            // the headers are listed.
            Dictionary<string, List<XElement>> dicHeaderLines = new Dictionary<string, List<XElement>>();

            foreach (TxnHeader hdr in lstConsolidatedHeaders)
            {
                List<XElement> lines = xLines.Elements().Where(line => line.Element("DocEntry").Value == hdr.InitialEntry).ToList();
                if (dicHeaderLines.ContainsKey(hdr.ConsolidatedDocEntry))
                {
                    dicHeaderLines[hdr.ConsolidatedDocEntry].AddRange(lines);
                }
                else
                {
                    dicHeaderLines.Add(hdr.ConsolidatedDocEntry, lines);
                }
            }

            // Within one key, the first line of each ItemCode is kept, and later lines with that
            // code add their Quantity to it and are removed. Item A with 2 on entry 5 and 3 on
            // entry 7 ends as one line A with 5 under DocEntry 5. Only Quantity is summed, and
            // lines under different keys are never merged.
            foreach (var item in dicHeaderLines)
            {
                Dictionary<string, XElement> dicLines = new Dictionary<string, XElement>();
                decimal newQty;
                for (int i = 0; i < item.Value.Count(); i++)
                {
                    XElement line = item.Value[i];
                    // DocEntry is rewritten on every line, kept or removed, so the surviving lines
                    // of other headers move under the consolidated key.
                    line.Element("DocEntry").Value = item.Key;
                    string sItemCode = line.Element("ItemCode").Value;
                    if (dicLines.ContainsKey(sItemCode))
                    {
                        newQty = Convert.ToDecimal(dicLines[sItemCode].Element("Quantity").Value) + Convert.ToDecimal(line.Element("Quantity").Value);
                        dicLines[sItemCode].Element("Quantity").Value = Convert.ToString(newQty);
                        line.Remove();
                    }
                    else
                    {
                        dicLines.Add(sItemCode, line);
                    }
                }
            }

            LogMethodEnded(_sCLASS_NAME, mName);
        }


        /// <summary>
        /// Create consolidated elements
        /// </summary>
        private void WriteCosolidatedTxnsXml(XmlWriter xmlWriter, List<TxnHeader> lstSubConsolidatedHeaders, string prefix = null)
        {
            string mName = "WriteCosolidatedTxnsXml()";
            LogMethodStarted(_sCLASS_NAME, mName);
            // Nothing is written for an empty list; otherwise one ConsolidatedTransactions element
            // is written, even if no key ends up with two headers.
            if (lstSubConsolidatedHeaders.Count > 0)
            {
                xmlWriter.WriteStartElement("ConsolidatedTransactions");
                // Keys are taken in first-seen order; a key held by a single header is not
                // consolidated and gets no Transaction element.
                foreach (string sConsoKey in lstSubConsolidatedHeaders.Select(hdr1 => hdr1.ConsolidatedDocEntry).Distinct().ToList())
                {
                    List<TxnHeader> consolidatedHeadersSubTxn = lstSubConsolidatedHeaders.Where(hdr2 => hdr2.ConsolidatedDocEntry == sConsoKey).ToList();
                    if (consolidatedHeadersSubTxn.Count >= 2)
                    {
                        xmlWriter.WriteStartElement("Transaction");
                        // A null prefix adds nothing, so key 5 gives TransactionKey "5", while
                        // prefix P gives "5P". The same prefix is appended to each initial entry
                        // below, with its DocNum written as TransactionID.
                        xmlWriter.WriteAttributeString("TransactionKey", sConsoKey + prefix);
                        foreach (TxnHeader hdr in consolidatedHeadersSubTxn)
                        {
                            xmlWriter.WriteStartElement("ConsolidatedTransaction");
                            xmlWriter.WriteElementString("TransactionKey", hdr.InitialEntry + prefix);
                            xmlWriter.WriteElementString("TransactionID", hdr.DocNum);
                            xmlWriter.WriteEndElement();
                        }

                        xmlWriter.WriteEndElement();
                    }
                }

                xmlWriter.WriteEndElement();
            }
            LogMethodEnded(_sCLASS_NAME, mName);
        }
    }
}
