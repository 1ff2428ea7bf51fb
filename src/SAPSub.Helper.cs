/*
 * Prepares outbound document XML and SAP Business One data before posting: it checks tracking
 * numbers for duplicates, tags kit header and component lines with tree-type, kit-path and lot
 * attributes from product-tree data, creates customers, and builds card codes and document numbers
 * from numbering series. Each lookup picks its route from shared flags: _useSLForSAPSQL (Service
 * Layer SQL queries) is tested first, then _useSemantic chooses between XS endpoints and semantic
 * views. MarkKitItem walks the line list and hands each kit to MarkChildKitItem, which recurses
 * and moves a shared index by ref, so component lines it claims are skipped by the caller.
 * CreateCustomer loads partner-level settings and stores the customer series in a field before any
 * card code is generated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using Newtonsoft.Json.Linq;
using Obdalia.Int.Platform.BSPPlugin;

namespace Obdalia.Int.Platform.BSPSAPB1SL
{
    public partial class SAPSub
    {
        #region Functions
        /// <summary>
        /// Returns true when any row from the duplicate check has a DUPNUM other than "0", and
        /// false when no rows come back. isSOI picks the plain tracking-number query; otherwise the
        /// tracking-pack query is used. The nodes' inner texts are de-duplicated first, so repeats
        /// in the request are not reported as duplicates of each other.
        /// </summary>
        private bool hasDuplicatedTrackNum(List<System.Xml.XmlNode> xmlTrackNum, bool isSOI = false)
        {
            string sPROCEDURE_NAME = "hasDuplicatedTrackNum()";
            LogMethodStarted(_sCLASS_NAME, sPROCEDURE_NAME);
            string[] itemArr = xmlTrackNum.Select(x => x.InnerText).Distinct().ToArray();
            // Joins the distinct numbers into one list string; for example "A1","A1","B2" gives
            // itemArr {"A1","B2"} and item "A1_B2" when the separator is not overridden. Only the
            // XS and semantic routes send this joined value.
            string item = string.Join(_bOverrideSeparator ? _sCalcSeparator : "_", itemArr);
            string sURL = null;
            JArray jArray = null;
            // The SQL-query route sends one query per distinct number and merges every returned
            // row into jArray, while the other routes send the whole joined list in a single call.
            if (_useSLForSAPSQL)
            {
                jArray = new JArray();
                string procName = string.Empty;
                if (!isSOI)
                {
                    procName = "TRCGetDupTrackPackNo";
                }
                else
                {
                    procName = "TRCGetDupTrackNo";
                }
                foreach (string track in itemArr)
                {
                    JObject oCriteria = new JObject();
                    // Each number goes in as a quoted Item parameter with embedded single quotes
                    // doubled, so O'Hara is sent as 'O''Hara'.
                    JProperty oCriteriaList = new JProperty("ParamList", "Item='" + EscapeQuotes(track) + "'");
                    oCriteria.Add(oCriteriaList);
                    JObject SQOnBP = ExecuteSQLQuery(procName, oCriteria.ToString());
                    JArray SQOnBPList = GetSQLQueryJArrayByJO(SQOnBP, "value");
                    // Null or empty results for a number add nothing, so a number with no rows
                    // counts as not duplicated.
                    if (SQOnBPList != null && SQOnBPList.Count() > 0)
                    {
                        foreach (JToken jToken in SQOnBPList)
                        {
                            jArray.Add(jToken);
                        }

                    }
                }
            }
            else if (_bOverrideSeparator)
            {
                if (!_useSemantic)
                {
                    if (!isSOI)
                    {
                        sURL = string.Format(_sXSURL + "GetDupPackTNo2Parm(itemArr='{0}',Separator='{1}')/Results?$format=json", EscapeQuotes(item), _sCalcSeparator);
                    }
                    else
                    {
                        sURL = string.Format(_sXSURL + "GetDupTNo2Parm(itemArr='{0}',Separator='{1}')/Results?$format=json", EscapeQuotes(item), _sCalcSeparator);
                    }
                    sURL = string.Format(sURL, item);
                    jArray = GetJArrayByXS(sURL);
                }
                else
                {
                    if (!isSOI)
                    {
                        // The semantic route passes the escaped joined list and a parameter
                        // template to PartitionGetJArrayBySL instead of building the URL here.
                        jArray = PartitionGetJArrayBySL(EscapeCharacter(item, true), "GetDupTrackPackNo2", "itemArr='{0}',Separator='{1}'");
                    }
                    else
                    {
                        jArray = PartitionGetJArrayBySL(EscapeCharacter(item, true), "GetDupTrackNo2", "itemArr='{0}',Separator='{1}'");
                    }
                }
            }
            else
            {
                if (!_useSemantic)
                {
                    if (!isSOI)
                    {
                        sURL = string.Format(_sXSURL + "GetDupPackTNoParm(itemArr='{0}')/Results?$format=json", EscapeQuotes(item));
                    }
                    else
                    {
                        sURL = string.Format(_sXSURL + "GetDupTNoParm(itemArr='{0}')/Results?$format=json", EscapeQuotes(item));
                    }
                    sURL = string.Format(sURL, item);
                    jArray = GetJArrayByXS(sURL);
                }
                else
                {
                    if (!isSOI)
                    {
                        jArray = PartitionGetJArrayBySL(EscapeCharacter(item, true), "GetDupTrackPackNo", "itemArr='{0}'");
                    }
                    else
                    {
                        jArray = PartitionGetJArrayBySL(EscapeCharacter(item, true), "GetDupTrackNo", "itemArr='{0}'");
                    }
                }
            }
            // A row whose DUPNUM is "0" is not a duplicate, so all rows must report "0" for the
            // result to be false.
            if (jArray != null && jArray.Count > 0)
            {
                return jArray.Any(t => !t["DUPNUM"].ToString().Equals("0"));
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Walks the line items in order and, for every line whose ItemCode is a product-tree code
        /// in pt, tags it and its components through MarkChildKitItem. itemIndex is passed by ref,
        /// so lines MarkChildKitItem consumes as components are skipped here instead of being
        /// treated as top-level kits. Config lookups honour partner-level values when bPrtnSetting
        /// is true.
        /// </summary>
        private Dictionary<string, double> MarkKitItem(List<System.Xml.XmlNode> xmlItems, bool bIncludeComponents, string baseEntry, bool bPrtnSetting, XElement pt)
        {
            string sPROCEDURE_NAME = "MarkKitItem()";
            LogMethodStarted(_sCLASS_NAME, sPROCEDURE_NAME);
            int itemIndex = 0;
            Dictionary<string, double> st = new Dictionary<string, double>();
            // When ComponentOptions is "Include Only Component", fixForHKProject excludes
            // top-level production and assembly kits exactly as their own Exclude flags would, and
            // it is also passed down to stop recursion into such kits.
            bool exSales = _oConfigSettings.GetBoolValue("ExcludeSales", false, bPrtnSetting),
                 exProduction = _oConfigSettings.GetBoolValue("ExcludeProduction", false, bPrtnSetting),
                 exAssembly = _oConfigSettings.GetBoolValue("ExcludeAssmebly", false, bPrtnSetting),
                 exTemplate = _oConfigSettings.GetBoolValue("ExcludeTemplate", false, bPrtnSetting),
                 fixForHKProject = _oConfigSettings.GetValue("ComponentOptions", string.Empty, bPrtnSetting).Equals("Include Only Component");
            while (itemIndex < xmlItems.Count)
            {
                System.Xml.XmlNode currentItem = xmlItems[itemIndex];
                string itemCode = CheckNullNode(currentItem.SelectSingleNode("ItemCode"), "ItemCode");
                // Every line gets the base entry, whether or not it turns out to be a kit.
                AddBaseEntry(currentItem, baseEntry);
                // Finds the value element whose TreeCode text equals the item code; a null result
                // means the item has no product tree and the line is left as an ordinary item.
                XElement currentElement = pt.XPathSelectElement("//value/TreeCode[text() = '" + itemCode + "']/ancestor::value");
                if (currentElement != null)
                {
                    // Excluded kit types fall into this empty branch, so they get no kit
                    // attributes and their following component lines are visited as ordinary lines
                    // by this loop.
                    if ((exSales && currentElement.Element("TreeType").Value.Equals("iSalesTree"))
                        || ((exProduction || fixForHKProject) && currentElement.Element("TreeType").Value.Equals("iProductionTree"))
                        || ((exAssembly || fixForHKProject) && currentElement.Element("TreeType").Value.Equals("iAssemblyTree")))
                    { //exculde sales/production/assembly kit
                    }
                    else
                    {
                        // exTmp is true only for template trees with ExcludeTemplate set, and it
                        // is passed as addTemplateComp, which makes MarkChildKitItem generate
                        // component lines itself rather than match the lines that follow.
                        bool exTmp = exTemplate && currentElement.Element("TreeType").Value.Equals("iTemplateTree");
                        MarkChildKitItem(xmlItems, currentItem, pt, itemCode, null, null, ref itemIndex, itemCode, false,
                                                    bIncludeComponents, false, false, baseEntry, exTmp, fixForHKProject, currentElement);
                    }
                }
                // After MarkChildKitItem, itemIndex points at the last component it consumed, so
                // this step moves to the first line after the kit.
                itemIndex++;
            }
            LogMethodEnded(_sCLASS_NAME, sPROCEDURE_NAME);
            return st;
        }

        /// <summary>
        /// Doubles single quotes so a value can sit inside a quoted literal; null is returned
        /// unchanged.
        /// </summary>
        private static string EscapeQuotes(string value)
        {
            return value == null ? value : value.Replace("'", "''");
        }

        /// <summary>
        /// Returns the node text, or throws an exception naming the missing node so the caller
        /// reports which field was absent.
        /// </summary>
        private string CheckNullNode(System.Xml.XmlNode node, string nodeName)
        {
            if (node == null)
            {
                throw new Exception(string.Format("{0} cannot be null.", nodeName));
            }
            else
            {
                return node.InnerText;
            }
        }
        /// <summary>
        /// Writes kit attributes on a line. treeType, kitPath and directFather are always set, with
        /// empty strings standing in for missing paths or fathers, so later reads find the
        /// attribute; topFather is written only when non-empty. noLot and ignoreLot are only ever
        /// added as "true", never cleared, and SetNamedItem replaces an attribute of the same name
        /// already on the node.
        /// </summary>
        private void AddKitAtt(System.Xml.XmlNode xmlRequest, string treeType, string kitPath, string topFather, string directFather, bool markNoLot, bool markIgnoreLot)
        {
            string sPROCEDURE_NAME = "AddKitAtt()";
            LogMethodStarted(_sCLASS_NAME, sPROCEDURE_NAME);
            xmlRequest.Attributes.SetNamedItem(CreateXmlAttributeNode(xmlRequest, "treeType", treeType));
            if (!string.IsNullOrEmpty(kitPath))
            {
                xmlRequest.Attributes.SetNamedItem(CreateXmlAttributeNode(xmlRequest, "kitPath", kitPath));
            }
            else
            {
                xmlRequest.Attributes.SetNamedItem(CreateXmlAttributeNode(xmlRequest, "kitPath", ""));
            }
            if (!string.IsNullOrEmpty(topFather))
            {
                xmlRequest.Attributes.SetNamedItem(CreateXmlAttributeNode(xmlRequest, "topFather", topFather));
            }
            if (!string.IsNullOrEmpty(directFather))
            {
                xmlRequest.Attributes.SetNamedItem(CreateXmlAttributeNode(xmlRequest, "directFather", directFather));
            }
            else
            {
                xmlRequest.Attributes.SetNamedItem(CreateXmlAttributeNode(xmlRequest, "directFather", ""));
            }
            if (markNoLot)
            {
                xmlRequest.Attributes.SetNamedItem(CreateXmlAttributeNode(xmlRequest, "noLot", "true"));
            }
            if (markIgnoreLot)
            {
                xmlRequest.Attributes.SetNamedItem(CreateXmlAttributeNode(xmlRequest, "ignoreLot", "true"));
            }
            LogMethodEnded(_sCLASS_NAME, sPROCEDURE_NAME);
        }

        /// <summary>
        /// Maps a tree type to its one-letter code: "iAssemblyTree" gives "A", "iSalesTree" "S",
        /// "iProductionTree" "P", "iTemplateTree" "T", and anything else "N". forceChildI overrides
        /// the type and returns "I", which marks a line as a component rather than a kit.
        /// </summary>
        private string GetTreeTypeforFather(string type, bool forceChildI)
        {
            string sPROCEDURE_NAME = "GetTreeTypeforFather()";
            LogMethodStarted(_sCLASS_NAME, sPROCEDURE_NAME);
            if (forceChildI)
            {
                return "I";
            }
            string typeKitNoLot;
            switch (type)
            {
                case "iAssemblyTree":
                    typeKitNoLot = "A";
                    break;
                case "iSalesTree":
                    typeKitNoLot = "S";
                    break;
                case "iProductionTree":
                    typeKitNoLot = "P";
                    break;
                case "iTemplateTree":
                    typeKitNoLot = "T";
                    break;
                default:
                    typeKitNoLot = "N";
                    break;
            }
            LogMethodEnded(_sCLASS_NAME, sPROCEDURE_NAME);
            return typeKitNoLot;
        }
        /// <summary>
        /// Returns one [ItemCode, quantity] pair per ProductTreeLines entry, with the tree quantity
        /// scaled by the father's line quantity; a component quantity of 2 under a father line of 3
        /// gives "6". Entries keep the tree's order.
        /// </summary>
        private List<string[]> StoreComoponentsToArrayWithQuantity(XElement currentFather, double fatherQty)
        {
            List<string[]> itemsCompo = new List<string[]>(currentFather.Elements("ProductTreeLines").Count());
            foreach (XElement componElement in currentFather.Elements("ProductTreeLines"))
            { //calculate component quantity by multplying current father quantity
                string itemCode = componElement.Element("ItemCode").Value;
                string itemQty = (double.Parse(componElement.Element("Quantity").Value) * (fatherQty)).ToString();
                string[] unitArr = { itemCode, itemQty };
                itemsCompo.Add(unitArr);
            }
            return itemsCompo;
        }
        /// <summary>
        /// Chooses the tree-type code written on a component line. Components of assembly, sales
        /// and production kits get "I"; components of a template get the code of their own type
        /// cType; any other father gives "N". Both callers in this file pass "iNotATree", so a
        /// template component ends up as "N".
        /// </summary>
        private string GetTreeTypeforChild(string fType, string cType, bool forceChildI)
        {
            if (forceChildI)
            {
                return "I";
            }
            string suffix;
            switch (fType)
            {
                case "iAssemblyTree":
                case "iSalesTree":
                case "iProductionTree":
                    suffix = "I";
                    break;
                case "iTemplateTree":
                    suffix = GetTreeTypeforFather(cType, forceChildI);
                    break;
                default:
                    suffix = "N";
                    break;
            }
            return suffix;
        }
        /// <summary>
        /// Returns the first pair whose code equals itemCode, or null. On a match the list is
        /// rebuilt without every pair carrying that code, so each code can be matched only once;
        /// the list is passed by ref because a new list replaces the caller's.
        /// </summary>
        private string[] FindComponentQtyByCode(ref List<string[]> cArray, string itemCode)
        {
            string[] item = cArray.Where(c => c[0].Equals(itemCode)).FirstOrDefault();
            //remove from component Arrary once find a match
            if (item != null)
            {
                cArray = cArray.Where(val => val[0] != item[0]).ToList();
            }
            return item;

        }
        /// <summary>
        /// Records an over-shipped component under the kit line: an OvershipItem container is
        /// created once and each call appends an OverItem with the component code and the quantity
        /// difference. When the line carries a Pack descendant, a copy of it is attached to the
        /// OverItem with its Lot and Quantity children removed, so only the packing details travel
        /// with the over-ship entry.
        /// </summary>
        private void AddOvershipItem(XmlNode lineItem, string childItemCode, string qty)
        {
            if (lineItem["OvershipItem"] == null)
            {
                lineItem.AppendChild(lineItem.OwnerDocument.CreateElement("OvershipItem"));
            }
            XmlNode overItem = lineItem["OvershipItem"].AppendChild(lineItem.OwnerDocument.CreateElement("OverItem"));
            overItem.AppendChild(lineItem.OwnerDocument.CreateElement("ItemCode")).InnerText = childItemCode;
            overItem.AppendChild(lineItem.OwnerDocument.CreateElement("Quantity")).InnerText = qty;
            //support pack conversion
            XmlNode pack = lineItem.SelectSingleNode("descendant::Pack");
            if (pack != null)
            {
                XmlNode packClone = pack.Clone();//clone the node to avoid quanity change to the original ponumber item
                XmlNodeList packLot = packClone.SelectNodes("descendant::Lot");
                if (packLot.Count > 0)
                {
                    foreach (XmlNode node in packLot)
                    {
                        packClone.RemoveChild(node);
                    }
                }
                XmlNode packQty = packClone.SelectSingleNode("descendant::Quantity");
                if (packQty != null)
                {
                    packClone.RemoveChild(packQty);
                }
                overItem.AppendChild(packClone);
            }

        }

        /// <summary>
        /// Tags a kit line and claims its components. The line gets baseTreeType (its real type
        /// code), the kit attributes and the base entry; assembly kits pass noLot and production
        /// kits pass ignoreLot down to every descendant. Unless components are included or the kit
        /// is a template, it stops there. Otherwise it either generates component lines after the
        /// kit (template with addTemplateComp) or matches the following lines in xmlItems against
        /// the tree, advancing the shared itemIndex and recursing into nested kits.
        /// </summary>
        private void MarkChildKitItem(List<System.Xml.XmlNode> xmlItems, System.Xml.XmlNode lineItem, XElement pt, string itemCode, string path, string directFater, ref int itemIndex, string topFather, bool forceChildI, bool bIncludeComponents, bool markNoLot, bool markIgnoreLot, string baseEntry, bool addTemplateComp, bool isFixForHK, XElement currentFather)
        {
            string sPROCEDURE_NAME = "MarkChildKitItem()";
            LogMethodStarted(_sCLASS_NAME, sPROCEDURE_NAME);
            //verify if current element is a kit
            string currentType = currentFather.Element("TreeType").Value;
            // typeKitNoLot is "I" when forceChildI is set, so a nested kit under a non-template
            // father is tagged as a component and isTemplate is false for it.
            string typeKitNoLot = GetTreeTypeforFather(currentType, forceChildI);
            bool isTemplate = typeKitNoLot.Equals("T");
            string currentDocType = GetTreeTypeforFather(currentFather.Element("TreeType").Value, false); // try to use it to determine line over-ship flag instead of isTemplate
            lineItem.Attributes.SetNamedItem(CreateXmlAttributeNode(lineItem, "baseTreeType", currentDocType));
            AddKitAtt(lineItem, typeKitNoLot, path, topFather, directFater, markNoLot, markIgnoreLot);
            AddBaseEntry(lineItem, baseEntry);
            bool markedNotLot = false, markedIgnoreLot = false;
            // markedNotLot and markedIgnoreLot are the values handed to components; once set on a
            // father they stay set for the whole subtree because children receive them as
            // markNoLot and markIgnoreLot.
            if (markNoLot || currentType.Equals("iAssemblyTree"))
            {
                markedNotLot = true;
            }
            if (markIgnoreLot || currentType.Equals("iProductionTree"))
            {
                markedIgnoreLot = true;
            }
            // Only a template line without its own BaseLine is flagged as an over-ship template.
            if (typeKitNoLot.Equals("T") && lineItem["BaseLine"] == null)
            {
                lineItem.Attributes.SetNamedItem(CreateXmlAttributeNode(lineItem, "isOverShipT", "True"));
            }
            //continue to explore kit if bIncludeComponents(include components) or isTemplate(template assemply) is true
            if (!bIncludeComponents && !isTemplate)
            {
                return;
            }
            // existsComponents is the number of tree lines and caps how many following lines the
            // matching loop may claim.
            int existsComponents = currentFather.Elements("ProductTreeLines").Count();
            // The kit line must have a Quantity element; its value scales the tree quantities used
            // for the mismatch checks below.
            List<string[]> itemAndComQty = StoreComoponentsToArrayWithQuantity(currentFather, double.Parse(lineItem["Quantity"].InnerText));
            if ((typeKitNoLot.Equals("T") && addTemplateComp))
            {
                if (itemAndComQty.Count > 0)
                {
                    // tempNode tracks the last inserted node so generated components are placed
                    // after the kit in tree order rather than in reverse.
                    System.Xml.XmlNode tempNode = lineItem;
                    int baseLine = 0;
                    // A Tare node is preferred over a Pack node, and a copy of whichever exists is
                    // attached to every generated component.
                    System.Xml.XmlNode packNode = lineItem.SelectSingleNode("Tare") != null?lineItem.SelectSingleNode("Tare"): lineItem.SelectSingleNode("Pack");

                    foreach (string[] unitItem in itemAndComQty)
                    {
                        System.Xml.XmlNode newItem = lineItem.OwnerDocument.CreateElement("Item");
                        System.Xml.XmlNode newItemCode = lineItem.OwnerDocument.CreateElement("ItemCode");
                        newItemCode.InnerText = unitItem[0];
                        System.Xml.XmlNode newItemQty = lineItem.OwnerDocument.CreateElement("Quantity");
                        newItemQty.InnerText = unitItem[1];
                        newItem.AppendChild(newItemCode);
                        newItem.AppendChild(newItemQty);
                        //Generate  BaseLine
                        if (lineItem["BaseLine"] != null)
                        {
                            System.Xml.XmlNode newLineBase = lineItem.OwnerDocument.CreateElement("BaseLine");
                            // Generated BaseLine values follow the kit's own: with the kit at
                            // BaseLine 4 and three components they become 5, 6 and 7.
                            if (baseLine == 0)
                            {
                                baseLine = int.Parse(lineItem["BaseLine"].InnerText) + 1;
                            }
                            else
                            {
                                baseLine++;
                            }
                            newLineBase.InnerText = baseLine.ToString();
                            newItem.AppendChild(newLineBase);

                        }                        
                        if(packNode != null)
                        {
                            newItem.AppendChild(packNode.Clone());
                        }
                        
                        // Generated lines go into the kit's parent XML but not into xmlItems, so
                        // MarkKitItem's loop never visits them.
                        lineItem.ParentNode.InsertAfter(newItem, tempNode);
                        tempNode = newItem;
                        string tempKitPath;
                        // A component's kitPath is the father's kitPath plus "|" and the father
                        // code: father path "K1" and father "K2" give "K1|K2", and an empty father
                        // path gives just "K2".
                        if (lineItem.Attributes.GetNamedItem("kitPath") != null && !string.IsNullOrEmpty(lineItem.Attributes.GetNamedItem("kitPath").Value))
                        {
                            tempKitPath = lineItem.Attributes.GetNamedItem("kitPath").Value + "|" + itemCode;
                        }
                        else
                        {
                            tempKitPath = itemCode;
                        }
                        // In this branch the kit is a template, so forceChildI is false and
                        // GetTreeTypeforChild returns "N" for each generated line, which also
                        // inherits the lot flags and names this kit as directFather.
                        AddKitAtt(newItem, GetTreeTypeforChild(currentType, "iNotATree", !isTemplate), tempKitPath, topFather, itemCode, markedNotLot, markedIgnoreLot);
                        AddBaseEntry(newItem, baseEntry);
                    }
                }
            }
            else
            {
                // Claims following lines one at a time until every tree component is accounted for
                // or the list ends.
                while (existsComponents > 0 && itemIndex + 1 < xmlItems.Count)
                {
                    // Pre-increment moves the shared index onto the candidate component, which the
                    // caller then treats as consumed.
                    System.Xml.XmlNode nextItem = xmlItems[++itemIndex];
                    string nextItemCode = nextItem.SelectSingleNode("ItemCode").InnerText;
                    string[] unitItem = FindComponentQtyByCode(ref itemAndComQty, nextItemCode);
                    if (unitItem == null)
                    {//if there is no item match to this kit in current kit explosion
                        lineItem.Attributes.SetNamedItem(CreateXmlAttributeNode(lineItem, "comMisMatch", "true"));
                        // After the step back, the caller's next increment lands on the unmatched
                        // line, so it is examined again as a sibling or top-level line.
                        itemIndex--;//move index bakc to current item and add components as MD line
                        existsComponents = 0;//forec to stop, avoid nullpoint exception 
                        continue;
                    }
                    // For example, a component line of 8 against a scaled tree quantity of 6 gives
                    // compQty 2.
                    double compQty = double.Parse(nextItem.SelectSingleNode("Quantity").InnerText) - double.Parse(unitItem[1]);//component mismath quantity in BOM Item, SAP Component Count vs BOM doc component count
                    if (compQty != 0)
                    {
                        //if the mismatch is on production overship
                        if (currentDocType.Equals("P") || (currentDocType.Equals("A") && compQty > 0))// add overship construct to kit
                        {//add overship child item to parent item.
                            AddOvershipItem(lineItem, nextItemCode, compQty.ToString());
                        }
                        else
                        {//set kit &  corresponding child item for mis match
                            lineItem.Attributes.SetNamedItem(CreateXmlAttributeNode(lineItem, "comMisMatch", "true"));
                            nextItem.Attributes.SetNamedItem(CreateXmlAttributeNode(nextItem, "qtyMisMatch", "true"));
                        }
                    }
                    string nextKitPath;
                    if (lineItem.Attributes.GetNamedItem("kitPath") != null && !string.IsNullOrEmpty(lineItem.Attributes.GetNamedItem("kitPath").Value))
                    {
                        nextKitPath = lineItem.Attributes.GetNamedItem("kitPath").Value + "|" + itemCode;
                    }
                    else
                    {
                        nextKitPath = itemCode;
                    }
                    // Checks whether the claimed component is itself a kit, using the same
                    // TreeCode lookup as MarkKitItem.
                    XElement nextElement = pt.XPathSelectElement("//value/TreeCode[text() = '" + nextItemCode + "']/ancestor::value");
                    if (nextElement != null)
                    {
                        if ((isFixForHK && (nextElement.Element("TreeType").Value.Equals("iProductionTree") || nextElement.Element("TreeType").Value.Equals("iAssemblyTree"))))
                        {
                            //do nothing, component is a kit however isFixForHK is true so we don't want to go any depper
                        }
                        else
                        {
                            // The recursive call tags the nested kit with "I" unless this father
                            // is a template, and it may advance itemIndex past the nested kit's
                            // own components; the continue skips the plain tagging below.
                            MarkChildKitItem(xmlItems, nextItem, pt, nextItemCode, nextKitPath, itemCode, ref itemIndex, topFather, !isTemplate, bIncludeComponents, markedNotLot, markedIgnoreLot, baseEntry, addTemplateComp, isFixForHK, nextElement);
                            existsComponents--;
                            continue;
                        }

                    }//if not a valid kit to explore....             
                    //just set as kit
                    AddKitAtt(nextItem, GetTreeTypeforChild(currentType, "iNotATree", !isTemplate), nextKitPath, topFather, itemCode, markedNotLot, markedIgnoreLot);
                    AddBaseEntry(nextItem, baseEntry);
                    existsComponents--;
                }
            }//kit componets generation end
            LogMethodEnded(_sCLASS_NAME, sPROCEDURE_NAME);
        }
        /// <summary>
        /// When customer creation on export is enabled, creates or updates the customer described
        /// under Header/Customer and writes the returned ID into every CardCode in the request.
        /// Partner-level settings are loaded for the incoming CardCode first, and the configured
        /// customer series is kept in _sCustSeries for GetCustomerIdBySeriesNum. Failures are
        /// logged, added to _ResponseStatusList and rethrown.
        /// </summary>
        private void CreateCustomer(ref XmlNode xmlRequest)
        {
            string sPROCEDURE_NAME = "CreateCustomer()";
            LogMethodStarted(_sCLASS_NAME, sPROCEDURE_NAME);

            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            doc.LoadXml(xmlRequest.OuterXml);
            XmlNode BPNode = xmlRequest.SelectSingleNode(string.Format("descendant::{0}", "Header"));
            XmlNode CustomerNode = BPNode["Customer"];
            // The incoming card code is kept in _sOldCardCode before it can be replaced; Header
            // and its CardCode must exist here.
            _sOldCardCode = BPNode["CardCode"].InnerText;
            GetPartnerLevelConfigSettings(BPNode["CardCode"].InnerText, "Purchase Order");
            bool bUsePartnerLevelSetting = _oConfigSettings.GetBoolValue("UsePartnerLevelSettings", false);

            _sCustSeries = _oConfigSettings.GetValue("CUSTOMERSERIES", string.Empty, bUsePartnerLevelSetting);

            string sCustID = string.Empty;
            _sCustName = string.Empty;

            try
            {
                if (_oConfigSettings.GetBoolValue("ENABLECUSTOMERCREATIONONEXPORT", false, bUsePartnerLevelSetting))
                {
                    bool bAssignNextSAPBusinessPartner = _oConfigSettings.GetBoolValue("ASSIGNNEXTSAPBUSSINESSPARTNER", false, bUsePartnerLevelSetting);

                    string sCustomerVerification = _oConfigSettings.GetValue("CUSTOMERVERIFICATIONONEXPORT", string.Empty, bUsePartnerLevelSetting);

                    if (string.IsNullOrEmpty(sCustomerVerification))
                    {
                        throw new Exception("Please select a value for customer criteria");
                    }

                    // Name-based criteria go straight to CreateOrUpdateCustomer; any other
                    // criterion must pass ValidateCustomerByCriteria, and if it fails sCustID
                    // stays empty and no CardCode changes.
                    if (sCustomerVerification.Equals("Customer Name") || sCustomerVerification.Equals("Customer Name And Password"))
                    {
                        sCustID = CreateOrUpdateCustomer(CustomerNode, sCustomerVerification, 0, bAssignNextSAPBusinessPartner);
                    }
                    else if (ValidateCustomerByCriteria(ref CustomerNode, sCustomerVerification))
                    {
                        GenerateCustomerNameByCriteria(ref CustomerNode, sCustomerVerification);
                        sCustID = CreateOrUpdateCustomer(CustomerNode, sCustomerVerification, 0, bAssignNextSAPBusinessPartner);
                    }

                    if (!string.IsNullOrEmpty(sCustID))
                    {
                        // Every CardCode descendant is overwritten, so header and line-level card
                        // codes all point at the new customer.
                        foreach (XmlNode BPToBeUpdated in xmlRequest.SelectNodes(string.Format("descendant::{0}", "CardCode")))
                        {
                            BPToBeUpdated.InnerText = sCustID;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogTrace("ts error" + ex.ToString());
                LogException(ex);
                // The inner exception's message is preferred for the status entry when one exists.
                if (ex.InnerException != null)
                {
                    _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Error, ex.InnerException.Message, TransactionMode.Export, Index));
                }
                else
                {
                    _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Error, ex.Message, TransactionMode.Export, Index));
                }

                throw ex;
            }

            LogMethodEnded(_sCLASS_NAME, sPROCEDURE_NAME);
        }

        /// <summary>
        /// Builds a customer ID from the numbering series assigned to the current user, falling
        /// back to the company default when the user has none, and stores the chosen Series on
        /// oDocument. A user series that is manual (IsManual other than "N") or an empty company
        /// result throws. The same three-way route choice as the other lookups decides how the rows
        /// are fetched.
        /// </summary>
        private string GetCustomerIdByAssignNextCustomerNum(JObject oDocument)
        {
            string sPROCEDURE_NAME = " GetCustomerIdByAssignNextCustomerNum()";
            LogMethodStarted(_sCLASS_NAME, sPROCEDURE_NAME);

            string sSeries = string.Empty, sNextNumber = string.Empty, sBeginStr = string.Empty, sEndStr = string.Empty;
            int iNumSize = 0;
            string sErrMsg = string.Empty;
            bool bError = false;

            string sURL;
            JArray joArray;
            if (_useSLForSAPSQL)
            {
                JObject oCriteria = new JObject();
                JProperty oCriteriaList = new JProperty("ParamList", "sUserName='" + _sUsername + "'");
                oCriteria.Add(oCriteriaList);

                joArray = GetSQLQueryJArrayByJO(ExecuteSQLQuery("TRCGetNextCustomNumByUser", oCriteria.ToString()));
            }
            else if (!_useSemantic)
            {
                sURL = _sXSURL + "GetNextCustomerNumByUserParm" +
                        string.Format("(sUserName='{0}')/Results?$format=json", _sUsername);
                joArray = GetJArrayByXS(sURL);
            }
            else
            {
                sURL = string.Format(_sSemURL, _sSLServer, "GetNextCustomerNumByUser", string.Format("sUserName='{0}'", _sUsername));
                joArray = GetJArrayBySL(sURL, "value");
            }

            // An empty user result means no per-user series, so the company default is queried
            // next.
            if (joArray.Count == 0) //SAP default partner number
            {
                if (_useSLForSAPSQL)
                {
                    joArray = GetSQLQueryJArrayByJO(ExecuteSQLQuery("TRCGetNextCustomerNumByCompany", string.Empty));
                }
                else if (!_useSemantic)
                {
                    sURL = _sXSURL + "GetNextCustomerNumByCompanyParm" +
                                         string.Format("(NoInput='{0}')/Results?$format=json", string.Empty);
                    joArray = GetJArrayByXS(sURL);
                }
                else
                {
                    sURL = string.Format(_sSemURL, _sSLServer, "GetNextCustomerNumByCompany", string.Format("NoInput='{0}'", string.Empty));
                    joArray = GetJArrayBySL(sURL, "value");
                }

                if (joArray.Count > 0)
                {
                    sSeries = joArray[0]["Series"].ToString();
                    sNextNumber = joArray[0]["NextNumber"].ToString();
                    iNumSize = int.Parse(joArray[0]["NumSize"].ToString());
                    sBeginStr = joArray[0]["BeginStr"].ToString();
                    sEndStr = joArray[0]["EndStr"].ToString();

                }
                else
                {
                    bError = true;
                }
            }
            else
            {
                // Only the first row returned for the user is considered.
                if (joArray[0]["IsManual"].ToString() == "N")
                {
                    sSeries = joArray[0]["Series"].ToString();
                    sNextNumber = joArray[0]["NextNumber"].ToString();
                    iNumSize = int.Parse(joArray[0]["NumSize"].ToString());
                    sBeginStr = joArray[0]["BeginStr"].ToString();
                    sEndStr = joArray[0]["EndStr"].ToString();
                }
                else
                {
                    bError = true;
                }
            }

            if (bError)
            {
                throw new Exception(string.Format("Unable to assign customer number.  SAP default business partner settings are not enabled."));
            }
            else
            {
                // For example BeginStr "C", NextNumber "42", NumSize 5 and EndStr "" give
                // "C00042"; a number already as long as NumSize is not padded or shortened.
                string sCustID = sBeginStr + sNextNumber.PadLeft(iNumSize, '0') + sEndStr;
                SetJObjectValue(oDocument, "Series", sSeries);

                LogMethodEnded(_sCLASS_NAME, sPROCEDURE_NAME);

                return sCustID;
            }

        }

        /// <summary>
        /// Builds a customer ID from a numbering series fetched through the Service Layer. The
        /// series comes from the Customer node's Series element first, else from _sCustSeries set
        /// in CreateCustomer, and must parse as an integer. The series must be of type
        /// stBusinessPartner; the result is prefix, zero-padded next number and suffix, and Series
        /// is written to oDocument.
        /// </summary>
        private string GetCustomerIdBySeriesNum(JObject oDocument, XmlNode CustomerNode)
        {
            string sPROCEDURE_NAME = " GetCustomerIdBySeriesNum()";
            LogMethodStarted(_sCLASS_NAME, sPROCEDURE_NAME);


            string sSeries = string.Empty, sNextNumber = string.Empty, sErrMsg = string.Empty;
            int iNumSize = 0;
            string sBeginStr = string.Empty, sEndStr = string.Empty;

            string sCardCode = string.Empty;
            string sCustID = string.Empty;

            XmlNode nodeSeries = CustomerNode.SelectSingleNode("Series");

            if (nodeSeries != null && !string.IsNullOrEmpty(nodeSeries.InnerText))
            {

                string sAssignedSeries = nodeSeries.InnerText;

                int iSeries;
                if (int.TryParse(sAssignedSeries, out iSeries))
                {
                    sSeries = sAssignedSeries;
                }
                else
                {
                    throw new Exception(string.Format("'{0}' is not a valid numeric value. Please assign a valid Series ID", sAssignedSeries));
                }

            }
            else if (!string.IsNullOrEmpty(_sCustSeries))
            {
                int iSeries;
                if (int.TryParse(_sCustSeries, out iSeries))
                {
                    sSeries = _sCustSeries;
                }
                else
                {
                    throw new Exception(string.Format("'{0}' is not a valid numeric value. Please assign a valid Series ID", _sCustSeries));
                }
            }

            // The series is placed unquoted as a JSON number in the request body, which is why it
            // has to be a valid integer.
            string sURL = "https://" + _sSLServer + "/b1s/v1/" + "SeriesService_GetSeries";
            string sData = "{ \"SeriesParams\": {" +
                                "\t\"Series\": " + sSeries +
                                " } }";

            JObject joSeries = CallSLApiGetJObj(sURL, sData, "POST");
            if (joSeries != null)
            {
                if (joSeries["SeriesType"].ToString() == "stBusinessPartner")
                {
                    sNextNumber = joSeries["NextNumber"].ToString();
                    iNumSize = Int32.TryParse(joSeries["DigitNumber"].ToString(), out iNumSize) ? iNumSize : 0; //some series do not have number format so it has to be TryParse

                    string sPrefix = joSeries["Prefix"].ToString();
                    string sSuffix = joSeries["Suffix"].ToString();

                    // With a DigitNumber that does not parse, iNumSize is 0 and the next number is
                    // used without padding.
                    sCustID = sPrefix + sNextNumber.PadLeft(iNumSize, '0') + sSuffix;

                    if (string.IsNullOrEmpty(sCustID))
                    {
                        throw new Exception(string.Format("Fail to create customer. Series '{0}' is not confiured correctly to generate a valid card code number.", sSeries));
                    }

                    SetJObjectValue(oDocument, "Series", sSeries);
                }
                else
                {
                    throw new Exception(string.Format("Fail to create customer. Series '{0}' is not a Bussiness Partner Series.", sSeries));
                }
            }
            else
            {
                throw new Exception(string.Format("Fail to create customer. Series '{0}' cannot be found in SAP.", sSeries));
            }

            LogMethodEnded(_sCLASS_NAME, sPROCEDURE_NAME);

            return sCustID;

        }

        /// <summary>
        /// Returns the next formatted document number for the object type. With an explicit series,
        /// that series is read through the Service Layer. Without one, the user's default series
        /// for ObjectCode is queried first, and when no row comes back the Service Layer default
        /// series is used, which must be non-manual. Failures throw with sDocumentName in the
        /// message.
        /// </summary>
        private string GetNextSAPDocNumber(string sDocumentName, int ObjectCode, string sSeriesNo = "")
        {
            string sPROCEDURE_NAME = " GetNextSAPDocNumber()";
            LogMethodStarted(_sCLASS_NAME, sPROCEDURE_NAME);


            string sSeries = string.Empty, sNextNumber = string.Empty;
            string sBeginStr = string.Empty, sEndStr = string.Empty;
            int iNumSize = 0;

            if (!string.IsNullOrEmpty(sSeriesNo))
            {
                int ivalue;
                if (int.TryParse(sSeriesNo, out ivalue))
                {
                    sSeries = sSeriesNo;
                }
                else
                {
                    throw new Exception(string.Format("'{0}' is not a valid numeric value. Please assign a valid Series ID", sSeriesNo));
                }

                string sURL = "https://" + _sSLServer + "/b1s/v1/" + "SeriesService_GetSeries";
                string sData = "{ \"SeriesParams\": {" +
                                    "\t\"Series\": " + sSeries +
                                    " } }";

                JObject joNextSeries = CallSLApiGetJObj(sURL, sData, "POST");
                if (joNextSeries != null)
                {
                    sNextNumber = joNextSeries["NextNumber"].ToString();
                    // Unlike the customer series lookup, DigitNumber is parsed strictly here, so a
                    // non-numeric value throws.
                    iNumSize = Int32.Parse(joNextSeries["DigitNumber"].ToString());
                    sBeginStr = joNextSeries["Prefix"].ToString();
                    sEndStr = joNextSeries["Suffix"].ToString();
                    sNextNumber = sBeginStr + sNextNumber.PadLeft(iNumSize, '0') + sEndStr;
                }
                else
                {
                    throw new Exception(string.Format("Fail to create customer. Series '{0}' cannot be found in SAP.", sSeries));
                }
            }
            else
            {
                string sURL = string.Empty;
                JArray joBP = null;

                if (_useSLForSAPSQL)
                {
                    JObject oCriteria = new JObject();
                    // The two query parameters are joined with "&" inside a single ParamList
                    // string.
                    JProperty oCriteriaList = new JProperty("ParamList",
                        "ObjectCode='" + ObjectCode.ToString() + "'&" + "UserName='" + _sUsername + "'");
                    oCriteria.Add(oCriteriaList);
                    JObject joSequence = ExecuteSQLQuery("TRCGetDefaultSeriesByUser", oCriteria.ToString());
                    joBP = GetSQLQueryJArrayByJO(joSequence, "value");
                }
                else if (!_useSemantic)
                {
                    sURL = _sXSURL + "GETDEFAULTSERIESBYUSERParm" + string.Format("(ObjectCode='{0}',UserName='{1}')/Results?$format=json", ObjectCode.ToString(), _sUsername);
                    joBP = GetJArrayByXS(sURL);
                }
                else
                {
                    sURL = string.Format(_sSemURL, _sSLServer, "GETDEFAULTSERIESBYUSER", string.Format("ObjectCode='{0}',UserName='{1}'", ObjectCode.ToString(), _sUsername));
                    joBP = GetJArrayBySL(sURL, "value");
                }

                // Only the first returned row is used; a null or empty result falls through to the
                // Service Layer default series.
                if (joBP != null && joBP.Count > 0 && joBP[0] != null)
                {
                    JObject joBPData = joBP[0] as JObject;
                    sNextNumber = joBPData["NextNumber"].ToString();
                    iNumSize = Int32.Parse(joBPData["DigitNumber"].ToString());
                    sBeginStr = joBPData["Prefix"].ToString();
                    sEndStr = joBPData["Suffix"].ToString();
                    sNextNumber = sBeginStr + sNextNumber.PadLeft(iNumSize, '0') + sEndStr;
                }
                else
                {
                    sURL = "https://" + _sSLServer + "/b1s/v1/" + "SeriesService_GetDefaultSeries";
                    string sData = "{ \"DocumentTypeParams\": {" +
                                   "\t\"Document\": " + ObjectCode.ToString() +
                                   " } }";

                    JObject joDefaultSeries = CallSLApiGetJObj(sURL, sData, "POST");
                    if (joDefaultSeries != null)
                    {
                        sNextNumber = joDefaultSeries["NextNumber"].ToString();
                        iNumSize = int.Parse(joDefaultSeries["DigitNumber"].ToString());
                        sBeginStr = joDefaultSeries["Prefix"].ToString();
                        sEndStr = joDefaultSeries["Suffix"].ToString();

                        // Only a default series whose IsManual is "tNO" yields a number; a manual
                        // series throws instead.
                        if (joDefaultSeries["IsManual"].ToString() == "tNO")
                        {
                            sNextNumber = sBeginStr + sNextNumber.PadLeft(iNumSize, '0') + sEndStr;
                        }
                        else
                        {
                            throw new Exception(string.Format("Unable to get next {0} number.  SAP {0} default Document Numbering are not enabled.", sDocumentName));
                        }
                    }
                    else
                    {
                        throw new Exception(string.Format("Unable to get next {0} number.  SAP {0} default Document Numbering are not enabled.", sDocumentName));
                    }
                }

            }

            LogMethodEnded(_sCLASS_NAME, sPROCEDURE_NAME);

            return sNextNumber;
        }
        #endregion
    }
}
