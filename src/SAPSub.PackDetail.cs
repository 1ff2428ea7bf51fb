/*
 * Turns XML shipment items into Service Layer JSON package-detail lines and lot, serial and batch
 * assignments. The field names allowed on packs and pack lines are read once from the Service
 * Layer user-field metadata for DLN7 and DLN8 and cached in two shared lists, which then filter
 * the XML child elements copied into each JObject. MergeLineItems groups items by a composite key,
 * sums their quantities and spreads an item's quantity over Packs that lack one. Kit components
 * are totalled recursively from the product-tree element into a dictionary passed in by the
 * caller. ProcessLot merges batch nodes and then either consumes lots queried from the sales order
 * or matches XML lot and batch nodes to the document lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace Obdalia.Int.Platform.BSPSAPB1SL
{
    public partial class SAPSub
    {
        /// <summary>
        /// according to the total quantity of pack and the count of packs to calculate the quantity per pack.
        /// </summary>
        /// <param name="totalQty"></param>
        /// <param name="PackCount"></param>
        /// <param name="curQty"></param>
        /// <returns></returns>
        private double CalculateQuantityInPack(double totalQty, int PackCount, double curQty)
        {
            // The incoming curQty is ignored and overwritten. Convert.ToInt16 rounds to the
            // nearest integer, ties to even, so adding 0.49 rounds almost any fraction up: 10 over
            // 3 packs gives 3.333+0.49=3.823, which becomes 4. A whole share such as 3.0 stays 3.
            // A zero PackCount or a share beyond Int16 range makes the conversion throw
            // OverflowException.
            curQty = Convert.ToInt16(totalQty / PackCount + 0.49);
            // Caps the rounded-up share at the total, so a fractional total is kept: 0.5 over 1
            // pack rounds to 1 and is cut back to 0.5.
            if (curQty > totalQty)
            {
                curQty = totalQty; // cst minus with integer below will>=0;
            }

            return curQty;
        }
        /// <summary>
        /// Lazy getter. One ReadUDFintoPackList call fills both cached lists, so whichever getter
        /// runs first loads both.
        /// </summary>
        private List<string> GetPackFieldArr()
        {
            if (_packFieldArr == null)
            {
                ReadUDFintoPackList();
            }

            return _packFieldArr;
        }
        private List<string> GetPackDetailFieldArr()
        {
            if (_packDetailFieldArr == null)
            {
                ReadUDFintoPackList();
            }

            return _packDetailFieldArr;
        }
        /// <summary>
        /// Each call rebuilds both lists from scratch: the fixed base fields first, then the
        /// user-defined field names returned by the metadata query.
        /// </summary>
        private void ReadUDFintoPackList()
        {
            string udfUrl = "https://" + _sSLServer + "/b1s/v1/UserFieldsMD?$select=Name,Type,TableName&$filter=TableName eq 'DLN7' or TableName eq 'DLN8'";
            // Each child of the returned element is read as one user field with TableName and Name
            // elements. A child without either of them throws when it is read below.
            XElement ele = GetXElementBySL(udfUrl, "UDF");
            _packFieldArr = new List<string>();
            _packFieldArr.Add("Number");
            _packFieldArr.Add("Type");
            _packFieldArr.Add("TotalWeight");
            _packFieldArr.Add("Units");

            _packDetailFieldArr = new List<string>();
            _packDetailFieldArr.Add("PackageNumber");
            _packDetailFieldArr.Add("ItemCode");
            _packDetailFieldArr.Add("Quantity");
            _packDetailFieldArr.Add("UoMEntry");
            _packDetailFieldArr.Add("MeasureUnit");
            foreach (XElement item in ele.Elements())
            {
                // Any field whose table is not DLN7 goes to the pack-line list, which with this
                // filter means DLN8.
                if (item.Element("TableName").Value.Equals("DLN7"))
                {
                    _packFieldArr.Add(item.Element("Name").Value);
                }
                else
                {
                    _packDetailFieldArr.Add(item.Element("Name").Value);
                }
            }
        }

        /// <summary>
        /// Builds one pack-line JObject per merged item in the package and appends it to
        /// PackDetailArr. The quantity of each copied line is added to the caller's catCount
        /// through ref. Kit components of each copied line are added to allComponent. Only fields
        /// in the pack-line list or starting with U_TRC are copied, and PackageNumber is always set
        /// from packNum.
        /// </summary>
        private void ProcessPackDetailSOPI(XmlNode package, ref double catCount, JArray PackDetailArr, string packNum, bool bIncludeComponents, XElement pt, Dictionary<string, double> allComponent)
        {
            string sMETHOD_NAME = "ProcessPackDetailSOPI()";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);
            List<string> lstPackDetailField = GetPackDetailFieldArr();

            // With mergeAll set, items are keyed by item code only, plus a noLot or ignoreLot
            // suffix. The merge also changes the package XML: it adds a Quantity element where one
            // is missing and gives Pack children their quantities.
            foreach (XmlNode lineItem in MergeLineItems(package.SelectNodes("Item").Cast<XmlNode>().ToList(), true).Values)
            {
                JObject ele = new JObject();
                // Lines with zero quantity or flagged noLot, ignoreLot or SkipPack are left out.
                // Because the merge keys noLot and ignoreLot items apart, they cannot be folded
                // into a counted line.
                if (double.Parse(lineItem["Quantity"].InnerText) != 0 && lineItem.Attributes.GetNamedItem("noLot") == null && lineItem.Attributes.GetNamedItem("ignoreLot") == null && lineItem.Attributes.GetNamedItem("SkipPack") == null)
                {
                    bool bBeSetQuantity = false;
                    SetJObjectValue(ele, "PackageNumber", packNum);
                    foreach (XmlNode node in lineItem.ChildNodes)
                    {
                        if (lstPackDetailField.Contains(node.Name) || node.Name.StartsWith("U_TRC"))
                        {
                            SetJObjectValue(ele, node.Name, node.InnerText);

                            if (node.Name.Equals("Quantity"))
                            {
                                bBeSetQuantity = true;
                                catCount = catCount + double.Parse(node.InnerText);
                            }
                        }
                    }

                    // Guarantees that every appended line carries a Quantity, even when no
                    // Quantity child was copied.
                    if (!bBeSetQuantity)
                    {
                        SetJObjectValue(ele, "Quantity", "0");
                    }

                    PackDetailArr.Add(ele);
                    // Kit components are expanded only for lines that passed the filter above,
                    // using the item's own quantity.
                    FindSalesComponent(lineItem, bIncludeComponents, pt, allComponent);
                }
            }

            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
        }

        /// <summary>
        /// Adds one detail line for the package node itself. Its Quantity comes from the quantity
        /// argument, while the node's own Quantity element is kept only as the multiplier for kit
        /// components. Every entry in allComponent is then folded into PackDetailArr, including
        /// entries from earlier calls that share the same dictionary.
        /// </summary>
        private void ProcessPackDetailSOIP(XmlNode package, JArray PackDetailArr, string packNum,
            XElement pt, bool bIncludeComponents, Dictionary<string, double> allComponent, string quantity)
        {
            string sMETHOD_NAME = "ProcessPackDetailSOIP()";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);

            JObject ele = new JObject();
            double dQuantity = 0;
            SetJObjectValue(ele, "PackageNumber", packNum);
            List<string> lstPackDetailField = GetPackDetailFieldArr();

            // Set before the field loop. The loop skips Quantity, so this value is the one that
            // stays.
            SetJObjectValue(ele, "Quantity", quantity);
            // Enumerating an XmlNode walks its direct child nodes.
            foreach (XmlNode node in package)
            {
                if (lstPackDetailField.Contains(node.Name) || node.Name.StartsWith("U_TRC"))
                {
                    if (node.Name != "Quantity")
                    {
                        SetJObjectValue(ele, node.Name, node.InnerText);
                    }
                    else
                    {
                        // If several Quantity children exist, the last one wins. Text that is not
                        // numeric makes double.Parse throw.
                        dQuantity = Double.Parse(node.InnerText);
                    }
                }
            }
            PackDetailArr.Add(ele);

            AddComponentToPackageSOIP(package, dQuantity, bIncludeComponents, pt, allComponent);
            foreach (var component in allComponent.Keys)
            {
                bool isContain = false;
                // Scans every line in PackDetailArr, including lines added by earlier calls. A
                // line without ItemCode throws here.
                foreach (JToken packLine in PackDetailArr)
                {
                    if (packLine["ItemCode"].ToString().Equals(component))
                    {
                        // Adds the component total to the first line with the same item code. For
                        // example, a line of 2 plus a component total of 6 gives 8.
                        packLine["Quantity"] = (double)packLine["Quantity"] + allComponent[component];
                        isContain = true;
                        break;
                    }
                }

                // A component with no line yet gets a new line that carries only ItemCode and
                // Quantity, with no PackageNumber.
                if (!isContain)
                {
                    JObject componentItem = new JObject();
                    componentItem["ItemCode"] = component;
                    componentItem["Quantity"] = allComponent[component];
                    PackDetailArr.Add(componentItem);
                }
            }
            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
        }

        /// <summary>
        /// Expands a sales kit (treeType "S") into allComponent only when components are not
        /// already included. The given quantity multiplies the tree quantities.
        /// </summary>
        private void AddComponentToPackageSOIP(XmlNode xmlItem, double quantity, bool bIncludeComponents, XElement pt, Dictionary<string, double> allComponent)
        {
            string sItemCode = xmlItem.SelectSingleNode("ItemCode").InnerXml;
            string sTreeType = (xmlItem.Attributes.GetNamedItem("treeType") != null) ? xmlItem.Attributes.GetNamedItem("treeType").Value : "";

            if (!bIncludeComponents && sTreeType != null && sTreeType.Equals("S"))
            {
                RecursiveAllKit(sItemCode, pt, allComponent, quantity, true);
            }
        }

        /// <summary>
        /// Does the same as AddComponentToPackageSOIP, but the multiplier is the item's own
        /// Quantity element, read through TryParseXmlToInt.
        /// </summary>
        private void FindSalesComponent(XmlNode xmlItem, bool bIncludeComponents, XElement pt, Dictionary<string, double> allComponent)
        {
            string sItemCode = xmlItem.SelectSingleNode("ItemCode").InnerXml;
            string sTreeType = (xmlItem.Attributes.GetNamedItem("treeType") != null) ? xmlItem.Attributes.GetNamedItem("treeType").Value : "";

            if (!bIncludeComponents && sTreeType != null && sTreeType.Equals("S"))
            {
                RecursiveAllKit(sItemCode, pt, allComponent, TryParseXmlToInt(xmlItem, "Quantity"), true);
            }
        }

        /// <summary>
        /// go throug the recipe template to get all the component of the kit
        /// </summary>
        /// <param name="lineItemCode"></param>
        /// <param name="pt"></param>
        ///  <param name="removeItemDic"></param>
        /// <param name="lineItemQty"></param>
        /// <returns></returns>
        private void RecursiveAllKit(string lineItemCode, XElement pt, Dictionary<string, double> removeItemDic, double lineItemQty, bool needLoopTemplate)
        {
            // Uses the first tree whose TreeCode matches. A tree element without TreeCode throws
            // in the predicate. An item with no tree ends the recursion.
            XElement productTemplate = pt.Elements().Where(f => f.Element("TreeCode").Value.Equals(lineItemCode)).FirstOrDefault();
            if (productTemplate != null)
            {
                foreach (XElement templateLine in productTemplate.Elements("ProductTreeLines"))
                {
                    string componentItemCode = templateLine.Element("ItemCode").Value;
                    double templateItemQty = double.Parse(templateLine.Element("Quantity").Value);
                    if (removeItemDic.ContainsKey(componentItemCode))
                    {
                        // Totals build up across lines and calls. For example, with line quantity
                        // 5, kit K holding 2 of A, and A itself a tree of 3 of B, the dictionary
                        // gets A += 10 and B += 30.
                        removeItemDic[componentItemCode] += templateItemQty * lineItemQty;
                    }
                    else
                    {
                        removeItemDic[componentItemCode] = (templateItemQty * lineItemQty);
                    }

                    // Recurses with the multiplied quantity. Sub-kits are therefore counted both
                    // as a component and through their own parts.
                    RecursiveAllKit(componentItemCode, pt, removeItemDic, templateItemQty * lineItemQty, needLoopTemplate);
                }
            }
        }

        /// <summary>
        /// Start process the items of the AR Invoice document items
        /// The process will merge the items and add allocated pack element into the items as pack
        /// </summary>
        /// <param name="xmlItems"></param>
        /// <returns></returns>
        private Dictionary<string, XmlNode> MergeLineItems(List<XmlNode> xmlItems, bool mergeAll = false)
        {
            // Returns the merged items keyed by a composite key. The first item with a key is
            // stored as the input node itself; later duplicates replace it with a parentless deep
            // copy. The input nodes are also changed: a missing Quantity is added, and Packs
            // without quantities are filled.
            string sMETHOD_NAME = "MergeLineItems()";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);

            Dictionary<string, XmlNode> mergedItems = new Dictionary<string, XmlNode>();
            foreach (XmlNode xmlItem in xmlItems)
            {
                string ukey = GetElementValue(xmlItem, "ItemCode");

                // Adds Quantity = 0 to the input node so that the parsing and summing below always
                // find the element.
                if (xmlItem.SelectNodes("Quantity").Count == 0)
                {
                    XmlNode nodeAdded = xmlItem.OwnerDocument.CreateElement("Quantity");
                    nodeAdded.InnerXml = "0";
                    xmlItem.AppendChild(nodeAdded);
                }

                // merge the items to combinate the packs
                if (!mergeAll)
                {
                    // A BaseEntry attribute is required when not merging everything; without it
                    // this throws. For example, kitPath K1, item A, BaseEntry 12 and BaseLine 3
                    // give the key K1|A|12|3.
                    ukey = ukey + "|" + xmlItem.Attributes.GetNamedItem("BaseEntry").Value;
                    if (xmlItem.SelectSingleNode("BaseLine") != null && !string.IsNullOrEmpty(xmlItem.SelectSingleNode("BaseLine").InnerXml))
                    {
                        ukey = ukey + "|" + xmlItem.SelectSingleNode("BaseLine").InnerXml;
                    }
                    if (xmlItem.Attributes.GetNamedItem("kitPath") != null && !string.IsNullOrEmpty(xmlItem.Attributes.GetNamedItem("kitPath").Value))
                    {
                        ukey = xmlItem.Attributes.GetNamedItem("kitPath").Value + "|" + ukey;
                    }
                }
                
                // The suffixes keep flagged items apart from unflagged items with the same key,
                // for example A|12|3|noLot.
                if (xmlItem.Attributes.GetNamedItem("noLot") != null)
                {
                    ukey += "|noLot";
                }
                if (xmlItem.Attributes.GetNamedItem("ignoreLot") != null)
                {
                    ukey += "|ignoreLot";
                }

                // if the Quantity element of Pack is null, alloc the item quantiy equally for all pack
                if (xmlItem.SelectNodes("descendant::Pack").Cast<XmlNode>().ToList().Where(pack => pack.SelectSingleNode("Quantity") == null).ToList().Count == xmlItem.SelectNodes("descendant::Pack").Cast<XmlNode>().ToList().Count)
                {
                    int iPackCount = xmlItem.SelectNodes("descendant::Pack").Cast<XmlNode>().ToList().Count();
                    double dSumQty = xmlItem.SelectSingleNode("Quantity") == null ? 0 : Double.Parse(xmlItem.SelectSingleNode("Quantity").InnerText);
                    xmlItem.SelectNodes("descendant::Pack").Cast<XmlNode>().ToList().ForEach(pack =>
                    {
                        double dQty = 0;
                        // The post-decrement passes the current pack count, then lowers it, so
                        // each pack gets a share of what remains: 10 over 3 packs gives 4, then 6
                        // over 2 gives 3, then 3 over 1 gives 3.
                        dQty = CalculateQuantityInPack(dSumQty, iPackCount--, dQty);
                        dSumQty -= dQty;
                        XmlNode qtyEle = pack.OwnerDocument.CreateElement("Quantity");
                        qtyEle.InnerText = dQty.ToString();
                        pack.AppendChild(qtyEle);
                    });
                }

                if (!mergedItems.ContainsKey(ukey))
                {
                    mergedItems.Add(ukey, xmlItem);
                }
                else
                {
                    // Works on a deep clone, so the first input node keeps its own quantity and
                    // children. The dictionary then holds the copy.
                    XmlNode exsitedItem = mergedItems[ukey].Clone();
                    XmlNode cItem = xmlItem.Clone();


                    decimal dItemQty = TryParseXmlToDecimal(exsitedItem, "Quantity");
                    decimal dCItemQty = TryParseXmlToDecimal(cItem, "Quantity");
                    // The sum is taken in decimal, to avoid double rounding, and written as text
                    // into the first Quantity child.
                    exsitedItem.SelectNodes("Quantity").Item(0).InnerXml = (dItemQty + dCItemQty).ToString();

                    // Tare children are copied when there are any; direct Pack children are copied
                    // only when there is no Tare. Pack quantities above were filled over all
                    // descendants.
                    if (xmlItem.SelectNodes("Tare").Cast<XmlNode>().ToList().Count() > 0)
                    {
                        xmlItem.SelectNodes("Tare").Cast<XmlNode>().ToList().ForEach(tare =>
                        {
                            exsitedItem.AppendChild(tare.Clone());
                        });
                    }
                    else if (xmlItem.SelectNodes("Pack").Cast<XmlNode>().ToList().Count() > 0)
                    {
                        xmlItem.SelectNodes("Pack").Cast<XmlNode>().ToList().ForEach(pack =>
                        {
                            exsitedItem.AppendChild(pack.Clone());
                        });
                    }

                    mergedItems[ukey] = exsitedItem;
                }
            }

            return mergedItems;
        }

        /// <summary>
        /// start process of the serial number or lot number from the XML element to JSON document
        /// </summary>
        /// <param name="oDocument"></param>
        /// <param name="xmlLots"></param>
        private void ProcessLot(XmlNode xmlHeader, List<XmlNode> xmlLots, JObject oDocument, string sDocumentType, bool bLotOverride, string sBaseEntry = "")
        {
            // Does nothing but log unless the document type is one of the four shipping or invoice
            // types. xmlLots is the caller's list and is rewritten in place. serialGroupId is
            // shared by every serial and lot assignment made in one run.
            string sMETHOD_NAME = "ProcessLot()";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);

            if (sDocumentType == "WAREHOUSE SHIPPING ADVICE" || sDocumentType == "ADVANCE SHIP NOTICE" || sDocumentType == "Invoice" || sDocumentType == "AR Invoice")
            {
                string serialGroupId = GetUniqueSerialNo();

                JArray assignedTranDocs = null;

                // Every node must have a type attribute, or this throws. Nodes of any type other
                // than L or batch are dropped when xmlLots is rebuilt.
                List<XmlNode> lotXmlArr = xmlLots.Where(l => l.Attributes.GetNamedItem("type").Value == "L").ToList();
                List<XmlNode> batchXmlArr = xmlLots.Where(bat => bat.Attributes.GetNamedItem("type").Value == "batch").ToList();
                Dictionary<string, XmlNode> mergedBatchXmlArr = new Dictionary<string, XmlNode>();
                // merge the items to combinate the packs
                CheckDuplicatedLotBatchNo(lotXmlArr);

                foreach (var batchNo in batchXmlArr)
                {
                    // Takes the nearest Item ancestor, else the nearest Line. A batch node with
                    // neither throws at the BaseEntry check.
                    XmlNode packItem = batchNo.SelectSingleNode("ancestor::Item");
                    if (packItem == null)
                    {
                        packItem = batchNo.SelectSingleNode("ancestor::Line");
                    }
                    string ukey = "";
                    ukey = batchNo["BatchNumber"].InnerText;
                    if (packItem.Attributes.GetNamedItem("BaseEntry") != null)
                    {
                        ukey = ukey + "|" + packItem.Attributes.GetNamedItem("BaseEntry").Value;
                    }
                    if(packItem.SelectSingleNode("BaseLine") != null && !string.IsNullOrEmpty(packItem.SelectSingleNode("BaseLine").InnerXml))
                    {
                        // Writes BaseLine onto the caller's batch node before merging, so merged
                        // clones carry it too. The key becomes BatchNumber|BaseEntry|BaseLine,
                        // prefixed by kitPath when one is present.
                        batchNo.Attributes.SetNamedItem(CreateXmlAttributeNode(batchNo, "BaseLine", packItem.SelectSingleNode("BaseLine").InnerXml));
                        ukey = ukey + "|" + packItem.SelectSingleNode("BaseLine").InnerXml;
                    }

                    if (packItem.Attributes.GetNamedItem("kitPath") != null && !string.IsNullOrEmpty(packItem.Attributes.GetNamedItem("kitPath").Value))
                    {
                        ukey = packItem.Attributes.GetNamedItem("kitPath").Value + "|" + ukey;
                    }

                    if (!mergedBatchXmlArr.ContainsKey(ukey))
                    {
                        mergedBatchXmlArr.Add(ukey, batchNo);
                    }
                    else
                    {
                        // Sums like MergeLineItems: the dictionary then holds a clone with the
                        // decimal total, and the originals stay unchanged.
                        XmlNode exsitedItem = mergedBatchXmlArr[ukey].Clone();
                        XmlNode batchItem = batchNo.Clone();

                        decimal dItemQty = TryParseXmlToDecimal(exsitedItem, "Quantity");
                        decimal dBatchItemQty = TryParseXmlToDecimal(batchItem, "Quantity");
                        exsitedItem.SelectNodes("Quantity").Item(0).InnerXml = (dItemQty + dBatchItemQty).ToString();
                        mergedBatchXmlArr[ukey] = exsitedItem;
                    }
                }
                // The rebuilt list holds the lots, plus the merged batches for shipping advice and
                // ship notices, plus the unmerged batches for Invoice. For AR Invoice it holds no
                // batches.
                xmlLots.Clear();
                xmlLots.AddRange(lotXmlArr);
                if (sDocumentType == "WAREHOUSE SHIPPING ADVICE" || sDocumentType == "ADVANCE SHIP NOTICE")
                {
                    xmlLots.AddRange(mergedBatchXmlArr.Values.ToList());
                }
                else if (sDocumentType == "Invoice")
                {
                    xmlLots.AddRange(batchXmlArr);
                }

                JArray lineArr = oDocument["DocumentLines"] as JArray;
                string[] docItemCodesToDist = lineArr.Select(Line => (string)Line["ItemCode"]).Distinct().ToArray();
                JArray itemsInSaleJArr = null;
                // The sales-order lines loaded here feed GetItemPerUoM, which uses them only for
                // shipping advice. For other types the field keeps whatever an earlier call left.
                if (sDocumentType == "WAREHOUSE SHIPPING ADVICE")
                {
                    string getSOLinesUrlFormat = "https://" + _sSLServer + "/b1s/v1/Orders({0})?$select=DocumentLines";
                    _jSOLines = GetJArrayBySL(string.Format(getSOLinesUrlFormat, sBaseEntry), "DocumentLines");
                }
                // Queried lots from the sales order are used when override is off, or for an AR
                // Invoice that has a base entry. Otherwise the XML lot and batch nodes are matched
                // to the lines.
                if (!bLotOverride || (sDocumentType == "AR Invoice" && !string.IsNullOrEmpty(sBaseEntry)))
                {
                    List<JObject> templateRows = new List<JObject>();
                    assignedTranDocs = QueryLotBySalesOrder(sBaseEntry);
                    // the LOT/Serial already been confirmed, no need following process;
                    if (assignedTranDocs != null)
                    {
                        foreach (var serLineDoc in assignedTranDocs)
                        {
                            // Collects the document lines whose item code appears among the
                            // queried lots. JObject equality is by reference, so Distinct here and
                            // below removes only the same line object seen twice.
                            List<JObject> distinctTempRow = lineArr.Where(assignTranRow => (string)assignTranRow["ItemCode"] == (string)serLineDoc["ItemCode"]).Select(assignTranRow => (JObject)assignTranRow).Distinct().ToList();
                            templateRows.AddRange(distinctTempRow);
                        }
                        templateRows = templateRows.Distinct().ToList();
                        foreach (var assignTranDoc in templateRows)
                        {
                            double dItemQuantity = (double)assignTranDoc["Quantity"];
                            // Take limits the lots to the line's quantity, rounded up, so at most
                            // that many serials or lots are used per line.
                            foreach (var lot in assignedTranDocs.Where(serLineDoc => (string)serLineDoc["ItemCode"] == (string)assignTranDoc["ItemCode"]).Select(lot => (JObject)lot).Take((int)Math.Ceiling(dItemQuantity)).ToList())
                            {

                                // Uses one serial per lot record, with quantity 1 unless the
                                // record gives one. Removing the record from assignedTranDocs
                                // stops a later line of the same item from reusing it. The ToList
                                // above keeps the enumeration valid after removal.
                                if (lot["ManageBy"].ToString().Equals("SerialNumber"))
                                {
                                    string lotDistNumber = lot["LotNumber"].ToString();
                                    string distNumber = lot["DistNumber"].ToString();
                                    double quantity = 1;
                                    if (lot["Quantity"] != null)
                                    {
                                        quantity = double.Parse(lot["Quantity"].ToString());
                                    }
                                    SetSerialNumber(lotDistNumber, distNumber, assignTranDoc, quantity, serialGroupId);
                                    lot.Remove();
                                }
                                else if (dItemQuantity > 0)
                                {
                                    double itemPerUoM = GetItemPerUoM(assignTranDoc, sDocumentType);
                                    string distNumber = lot["DistNumber"].ToString();
                                    string quantityStr;
                                    // Compares in sales units and assigns in inventory units. For
                                    // example, 5 units with a factor of 12 and AllocQty 100 gives
                                    // 60 assigned, 40 left and the line done. With AllocQty 36,
                                    // all 36 is assigned, 2 units stay open and the record is
                                    // removed.
                                    if (dItemQuantity <= (double.Parse(lot["AllocQty"].ToString()) / itemPerUoM))
                                    {
                                        quantityStr = (dItemQuantity * itemPerUoM).ToString();
                                        dItemQuantity = 0;
                                    }
                                    else
                                    {
                                        quantityStr = lot["AllocQty"].ToString();
                                        dItemQuantity -= double.Parse(quantityStr) / itemPerUoM;
                                    }
                                    // The remaining allocation is stored back as text, so the next
                                    // line of the same item draws from what is left.
                                    lot["AllocQty"] = (double.Parse(lot["AllocQty"].ToString()) - double.Parse(quantityStr)).ToString();
                                    SetBatchNumber(distNumber, quantityStr, assignTranDoc);
                                    if (double.Parse(lot["AllocQty"].ToString()) <= 0)
                                    {
                                        lot.Remove();
                                    }
                                }
                            }
                        }
                    }

                }
                else
                {
                    foreach (JObject lineItem in lineArr)
                    {
                        string itemCode = lineItem["ItemCode"].ToString();
                        // itemsInSaleJArr stays null here, so each line's call to GetNumInSale
                        // queries the Service Layer again. For example, 2 on the line times 6
                        // items per sales unit gives 12. An item missing from the result gives 0.
                        double dItemQuantity = ((double)lineItem["Quantity"] * GetNumInSale(itemCode, docItemCodesToDist, itemsInSaleJArr));
                        if (bLotOverride && xmlLots != null)
                        {
                            // Picks the lot nodes whose quantity equals the line quantity exactly
                            // and whose enclosing Item or Line has the same item code.
                            XmlNode[] lotNodes = lotXmlArr.Where(lot => TryParseXmlToInt(lot, "Quantity") == dItemQuantity && (lot.SelectSingleNode("ancestor::Item") ?? lot.SelectSingleNode("ancestor::Line")).SelectSingleNode("ItemCode").InnerText == itemCode).ToArray();
                            SetLotSerNumber(lineItem, lotNodes, dItemQuantity, lotXmlArr, "LotSer", serialGroupId);

                            // Batch lot handle lot process, there will be issue if one lot merge from multiple batch number 
                            if (lotNodes.Length == 0)
                            {
                                // Batches are tried only when no whole lot matched the line
                                // quantity.
                                XmlNode[] batchXmlArrtolot = batchXmlArr.Where(batchItem => (batchItem.SelectSingleNode("ancestor::Item") ?? batchItem.SelectSingleNode("ancestor::Line")).SelectSingleNode("ItemCode").InnerText == itemCode).ToArray();

                                List<XmlNode> changedBatchNodes = new List<XmlNode>();
                                var itemPerUoM = GetItemPerUoM(lineItem, sDocumentType);
                                // Converts to inventory units, matching the factor passed to
                                // SetLotSerNumber below.
                                dItemQuantity = dItemQuantity * itemPerUoM;
                                foreach (var batchNode in batchXmlArrtolot)
                                {
                                    // Looks for a batch already kept for this item with the same
                                    // LotNumber or BatchNumber, so that duplicates fold into one
                                    // node before assignment.
                                    XmlNode existedBatch = changedBatchNodes
                                        .Where(eNode => (eNode.SelectSingleNode("ancestor::Item") ?? eNode.SelectSingleNode("ancestor::Line")).SelectSingleNode("ItemCode").InnerText == itemCode
                                        && ((eNode.SelectSingleNode("LotNumber") != null && eNode.SelectSingleNode("LotNumber").InnerText == batchNode.SelectSingleNode("LotNumber").InnerText)
                                        || (eNode.SelectSingleNode("BatchNumber") != null && eNode.SelectSingleNode("BatchNumber").InnerText == batchNode.SelectSingleNode("BatchNumber").InnerText)))
                                        .Select(eNode => eNode).FirstOrDefault();
                                    if (existedBatch != null)
                                    {
                                        // A batch node that does not parse is counted as 0. The
                                        // sum is written into the first node, and that changes the
                                        // caller's XML. The summed node leaves the list, so a later
                                        // line does not count it again.
                                        double existedQty = double.TryParse(existedBatch["Quantity"].InnerText, out existedQty) ? existedQty : 0;
                                        double batchNodeQty = double.TryParse(batchNode["Quantity"].InnerText, out batchNodeQty) ? batchNodeQty : 0;
                                        existedBatch["Quantity"].InnerText = (existedQty + batchNodeQty).ToString();
                                        batchXmlArr.Remove(batchNode);
                                    }
                                    else
                                    {
                                        changedBatchNodes.Add(batchNode);
                                    }
                                }
                                // batchXmlArr is passed as the pool, without the nodes folded away
                                // above.
                                SetLotSerNumber(lineItem, changedBatchNodes.ToArray(), dItemQuantity, batchXmlArr, "Batch", serialGroupId, itemPerUoM);
                            }
                        }
                    }
                }
            }
            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
        }

        /// <summary>
        /// Returns 1 unless this is shipping advice and sales-order lines are loaded. It then takes
        /// UnitsOfMeasurment from the order line whose ItemCode matches and whose LineNum equals
        /// the document line's BaseLine. An absent or non-numeric value makes double.Parse throw.
        /// </summary>
        private double GetItemPerUoM(JObject assignTranDoc, string sDocumentType)
        {
            string sMETHOD_NAME = "GetItemPerUoM()";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);
            double dItemsPerUnit = 1;
            if (_jSOLines != null && _jSOLines.Count > 0 && sDocumentType == "WAREHOUSE SHIPPING ADVICE")
            {
                JToken jItem = _jSOLines.AsEnumerable()
                .Where(r => r["ItemCode"]?.ToString() == assignTranDoc["ItemCode"]?.ToString()
                && r["LineNum"]?.ToString() == assignTranDoc["BaseLine"]?.ToString()).FirstOrDefault();
                if (jItem != null)
                {
                    dItemsPerUnit = double.Parse(jItem["UnitsOfMeasurment"]?.ToString());
                }
            }
            
            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
            return dItemsPerUnit;
        }
        /// <summary>
        /// Returns SalesItemsPerUnit for itemCode, or 0 when the item is not in the array. A list
        /// loaded here is stored only in the parameter, so the caller does not get it back.
        /// </summary>
        private double GetNumInSale(string itemCode, string[] itemcodeArr, JArray numInSaleArr)
        {
            string sMETHOD_NAME = "GetNumInSale()";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);

            // Go through the SL to get the Items data
            if (numInSaleArr == null)
            {
                string getLotDataUrl = "https://" + _sSLServer + "/b1s/v1/Items?$select=ItemCode,SalesItemsPerUnit&$filter=ItemCode eq ";
                // Single quotes are doubled for OData. For example, codes A and B'C give ItemCode
                // eq 'A' or ItemCode eq 'B''C'.
                string filters = "'" + String.Join("' or ItemCode eq '", itemcodeArr.Select(code => code?.Replace("'", "''"))) + "'";
                numInSaleArr = GetJArrayBySL(getLotDataUrl + filters, "value");
            }

            double dNumInSale = numInSaleArr.Where(num => num["ItemCode"].ToString().Equals(itemCode)).Select(num => Double.Parse(num["SalesItemsPerUnit"].ToString())).FirstOrDefault();
            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);

            return dNumInSale;
        }
    }
}
