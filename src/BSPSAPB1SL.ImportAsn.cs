/*
 * Builds shipment objects for an advance ship notice import from XML row sets: headers, lines,
 * package headers and details, item lots and a bill of materials. For each header row, the other
 * rows are matched by DocEntry. Item details are made by splitting line quantities across package
 * detail rows. They are then nested either as items inside packages or as packages inside items,
 * chosen by the header's ASN type string. Lots are allocated to items by using up lot quantities
 * in order, and the leftover is written back into the shared lot XML. Several steps change the
 * incoming lists and XElements in place (line quantities, removed lines, removed package details),
 * so the call order matters and the inputs are not reusable afterwards.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Xml;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Obdalia.Int.Platform.BSPPlugin;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Collections;

namespace Obdalia.Int.Platform.BSPSAPB1SL
{
    public partial class BSPSAPB1SL : BSPBasePlugin
    {
        /// <summary>
        /// Returns true when the date under key falls outside the range, so the caller can exclude
        /// it. When _useSLForSAPSQL is set, an eight-character value is read as yyyyMMdd and
        /// rewritten to yyyy-MM-dd before conversion; any other length is passed to
        /// Convert.ToDateTime as is.
        /// </summary>
        private bool MatchDateForPT(JObject pt, string key, string startDate, string endDate)
        {
            bool bExclude = false;
            DateTime dtPT;
            if (_useSLForSAPSQL)
            {
                dtPT = Convert.ToDateTime(pt[key].ToString().Length == 8 ? pt[key].ToString().Substring(0, 4) + "-" + pt[key].ToString().Substring(4, 2) + "-" + pt[key].ToString().Substring(6, 2) : pt[key].ToString());
            }
            else
            {
                dtPT = Convert.ToDateTime(pt[key].ToString());
            }

            // Both bounds are inclusive, and an empty or null bound is ignored. A non-empty bound
            // that is not a date makes Convert.ToDateTime throw.
            if (!string.IsNullOrEmpty(startDate) && dtPT < Convert.ToDateTime(startDate))
            {
                bExclude = true;
            }
            if (!string.IsNullOrEmpty(endDate) && dtPT > Convert.ToDateTime(endDate))
            {
                bExclude = true;
            }
            return bExclude;
        }

        #region Process ImportASN

        /// <summary>
        /// Returns one Shipment per header row, each holding a single ASNOrder whose content is
        /// shaped by the matching TxnHeader.
        /// </summary>
        private List<Shipment> BuildImportAsnResponseData(XElement xHeader, XElement xLines, XElement xPackageHeader, XElement xPackageDetail, XElement xItemLot, XElement xBom, List<TxnHeader> lstHeaders, bool isInvoice = false)
        {
            string sMthd = "BuildImportAsnResponseData()";
            LogMethodStarted(_sCLASS_NAME, sMthd);

            List<Shipment> lstShipments = new List<Shipment>();
            foreach (var asnHeader in xHeader.Elements())
            {
                List<XElement> lstPackageHeaderForEachHdr = new List<XElement>();
                List<XElement> lstPackageDetailForEachHdr = new List<XElement>();
                List<XElement> lstItemLotForEachHdr = new List<XElement>();

                string sDocEntry = asnHeader.Element("DocEntry").Value;

                // lstHeaders must hold a TxnHeader whose InitialEntry equals each header's
                // DocEntry, because hdrOb is used below without a null check.
                var hdrOb = lstHeaders.Where(hdr => hdr.InitialEntry == sDocEntry).FirstOrDefault();

                List<XElement> lstLinesForEachHdr = xLines.Elements().Where(lines => lines.Element("DocEntry").Value == sDocEntry).ToList();

                // Package rows are used only when both package sets are present. Otherwise the
                // lists stay empty, and GetItemDetailList falls back to one item per line.
                if (xPackageHeader != null && xPackageDetail != null)
                {
                    lstPackageHeaderForEachHdr = xPackageHeader.Elements().Where(pkgHdr => pkgHdr.Element("DocEntry").Value == sDocEntry).ToList();
                    lstPackageDetailForEachHdr = xPackageDetail.Elements().Where(pkgDetail => pkgDetail.Element("DocEntry").Value == sDocEntry).ToList();
                }

                if (xItemLot != null)
                {
                    lstItemLotForEachHdr = xItemLot.Elements().Where(lot => lot.Element("DocEntry").Value == sDocEntry).ToList<XElement>();
                }

                List<ItemDetail> lstItemDetailForEachHdr = GetItemDetailList(lstLinesForEachHdr, lstPackageDetailForEachHdr, xBom, hdrOb);
                Shipment shipment = new Shipment(asnHeader);
                shipment.isInvoice = isInvoice;
                // This override happens after GetItemDetailList has run with the original type.
                // Only the nesting step sees SOIP. The change is also made on the shared TxnHeader
                // object itself.
                if (shipment.isInvoice)
                {
                    hdrOb.AsnType = "Advance Ship Notice SOIP";
                }
                shipment.U_TRC_ASNT = hdrOb.AsnType;
                lstShipments.Add(shipment);

                ASNOrder asnOrder = new ASNOrder(asnHeader);
                shipment.lstAsnOrder.Add(asnOrder);

                // Each package header row becomes a Package, which BuildImportAsnNode links to
                // item details by PackageNum.
                BuildImportAsnNode(asnOrder, lstPackageHeaderForEachHdr.Select(pack => new Package(pack)).ToList(), lstItemDetailForEachHdr, lstItemLotForEachHdr, hdrOb);
            }
            LogMethodEnded(_sCLASS_NAME, sMthd);
            return lstShipments;
        }

        private void BuildImportAsnNode(ASNOrder asnOrder, List<Package> lstPackages, List<ItemDetail> lstItems, List<XElement> lstItemLot, TxnHeader txnHeader)
        {
            string sMthd = "BuildImportAsnNode()";
            LogMethodStarted(_sCLASS_NAME, sMthd);

            List<ItemDetail> lstProcessedItems = new List<ItemDetail>();
            // SOI puts items straight on the order and ignores packages. SOPI/SOTPI hang items
            // under packages. SOIP/SOITP hang packages under items. Any other type leaves the
            // order unfilled and lstProcessedItems empty.
            switch (txnHeader.AsnType)
            {
                case "Advance Ship Notice SOI":
                    // With no second list, BuildLoopNode only assigns lstItems to
                    // asnOrder.lstItemDetails.
                    BuildLoopNode<ItemDetail, Package>(string.Empty, "lstItemDetails", asnOrder, lstItems);
                    lstProcessedItems = asnOrder.lstItemDetails;
                    break;

                case "Advance Ship Notice SOPI":
                case "Advance Ship Notice SOTPI":
                    BuildLoopNode<Package, ItemDetail>("lstItemDetails", "lstPackages", asnOrder, lstPackages, lstItems);
                    // Items are collected back out of the packages for lot allocation. Under this
                    // type, an item whose PackageNum matches no package header is attached
                    // nowhere.
                    asnOrder.lstPackages.ForEach(pack => lstProcessedItems.AddRange(pack.lstItemDetails));
                    break;

                case "Advance Ship Notice SOIP":
                case "Advance Ship Notice SOITP":
                    BuildLoopNode<ItemDetail, Package>("lstPackages", "lstItemDetails", asnOrder, lstItems, lstPackages);
                    lstProcessedItems = asnOrder.lstItemDetails;
                    break;

                default:
                    break;
            }

            //Add Lot info to asnOrder
            if (!asnOrder.DocEntry.EndsWith("-Draft"))
            {
                // Orders whose DocEntry ends with "-Draft" get no lots. Lot rows are filtered per
                // item by ItemCode and a non-zero LotQuantity. BuildImportAsnItemLot writes the
                // remainder back into these shared XML rows, so items with the same code draw on
                // the lots in turn. For example, with a lot of 5 and items of 3 and 4, the second
                // item sees only 2 left in that lot.
                foreach (var item in lstProcessedItems)
                {
                    var lstFilteredLotWithItemCode = lstItemLot.Where(lot => lot.Element("ItemCode").Value == item.ItemCode && lot.Element("LotQuantity").Value != "0").ToList();
                    this.BuildImportAsnItemLot(item, lstFilteredLotWithItemCode);
                }
            }

            if (txnHeader.AsnType == "Advance Ship Notice SOIP" || txnHeader.AsnType == "Advance Ship Notice SOITP")
            {
                // Runs after lot allocation, so it works on items that already carry their lots.
                this.FormatStandardpackages(asnOrder, txnHeader.IncludeComponents);
            }
            LogMethodEnded(_sCLASS_NAME, sMthd);
        }

        private void FormatStandardpackages(ASNOrder asnOrder, bool bIncludeComponents)
        {
            //Formatting Standard packaging for SOIP/SOITP asn type
            string sMthd = "FormatStandardpackages()";
            LogMethodStarted(_sCLASS_NAME, sMthd);

            // Item codes are taken once, in first-seen order, and each group of items with that
            // code is then handled in turn.
            var lstItemCodes = asnOrder.lstItemDetails.Select(item => item.ItemCode).Distinct().ToList();

            CheckKitItemStructure(asnOrder.lstItemDetails, bIncludeComponents);

            foreach (var itemCode in lstItemCodes)
            {
                // ToList takes a snapshot so that removing entries from asnOrder.lstItemDetails
                // inside the loop does not break the enumeration.
                foreach (var itemDetail in asnOrder.lstItemDetails.Where(item => item.ItemCode == itemCode).ToList())
                {
                    ItemDetail combinedItemDetail = null;
                    if (itemDetail.lstPackages.Any())
                    {
                        // The package is copied so the quantity change below does not touch a
                        // Package object that other items in the same package also reference.
                        Package existingPackage = new Package(itemDetail.lstPackages[0]);

                        // The copied package takes the item's own quantity, so the package entry
                        // shows this item's share rather than the package header's figure.
                        existingPackage.Quantity = itemDetail.Quantity;

                        if (combinedItemDetail == null)
                        {
                            combinedItemDetail = itemDetail;
                            // Clearing and then re-adding leaves the item with exactly one
                            // package, the adjusted copy of its first. Items with no packages are
                            // left as they were.
                            combinedItemDetail.lstPackages.Clear();
                        }
                        else
                        {
                            asnOrder.lstItemDetails.Remove(itemDetail);
                            if (itemDetail.lstLots.Any())
                            {
                                combinedItemDetail.lstLots.AddRange(itemDetail.lstLots);
                            }
                        }
                        combinedItemDetail.lstPackages.Add(existingPackage);
                    }
                    // Update total quantity
                    if (combinedItemDetail != null)
                    {
                        combinedItemDetail.CalculateTotalQty();

                        //The Item Package Number will not be captured
                        combinedItemDetail.PackageNum = string.Empty;
                    }
                }
            }
            LogMethodEnded(_sCLASS_NAME, sMthd);
        } 

        private void CheckKitItemStructure(List<ItemDetail> lstItems, bool includeComponents)
        {
        }

        /// <summary>
        /// Allocates lot quantities to one item greedily, in the order of lstItemLot, and records
        /// every lot it touches on the item.
        /// </summary>
        private void BuildImportAsnItemLot(ItemDetail itemDetail, List<XElement> lstItemLot)
        {
            //Do not update the lot for father item in the kit
            if (itemDetail.FatherType == "P")
            {
                // Kit fathers marked "P" get no lots, so the lot stock stays available for their
                // components.
                return;
            }

            // The item quantity is truncated to a whole number, so "7.9" allocates 7.
            int itemQuantity = (int)Convert.ToDecimal(itemDetail.Quantity);

            int restItemQuantity = 0;

            foreach (var lot in lstItemLot)
            {
                Lot asnItemLot = new Lot();

                foreach (var element in lot.Elements())
                {
                    element.Name.ToString();
                    // Every child element of the lot row is copied onto the Lot by name before its
                    // quantity is settled.
                    asnItemLot.ManuallySetMember(element.Name.ToString(), element.Value.ToString(), true);
                }
                itemDetail.lstLots.Add(asnItemLot);

                // The lot quantity is cut to a whole number and read as an absolute value, so a negative lot still counts as
                // stock.
                int lotQty = (int)Math.Abs(Convert.ToDecimal(lot.Element("LotQuantity").Value));

                // For example, an item of 10 with lots of 4 and 8: the first lot gives rest 6, so
                // the Lot gets 4, the item needs 6 more, and the XML lot is set to 0. The second
                // gives rest -2, so the Lot gets 6, the XML lot keeps 2, and the loop stops.
                restItemQuantity = itemQuantity - lotQty;

                // A rest of exactly zero takes the else branch: the lot covers what is left, its
                // XML quantity becomes "0", and allocation stops. If the lots run out first, every
                // lot is taken in full and the item stays short without an error.
                if (restItemQuantity > 0)
                {
                    asnItemLot.Quantity = lotQty.ToString();
                    asnItemLot.ManuallySetMember("LotQuantity", lotQty.ToString(), false);
                    itemQuantity -= lotQty;
                    lot.Element("LotQuantity").Value = "0";
                }
                else 
                {
                    asnItemLot.Quantity = itemQuantity.ToString();
                    asnItemLot.ManuallySetMember("LotQuantity", itemQuantity.ToString(), false);
                    lot.Element("LotQuantity").Value = (-restItemQuantity).ToString();
                    break;
                }
            }
        }

        /// <summary>
        /// Pas last parameter when match and add the entity of last parameter list to first parameter list entity passed in.
        /// e.g. i) BuildLoopNode<Package, ItemDetail>("lstItemDetails", "lstPackages", asnOrder, lstPackages, lstItems);
        /// Output: Package entity added with matched ItemDeatil entity
        /// ii) BuildLoopNode<ItemDetail,Package>("lstPackages", "lstItemDetails",  asnOrder, lstItems, lstPackages);
        /// Output: ItemDetail entity added with matched Package entity
        /// </summary>
        private void BuildLoopNode<T1,T2>(string sProperty, string sAsnProperty, ASNOrder asnOrder, List<T1> lstFirstLoop, List<T2> lstSecondLoop = null)
        {
            // Matching uses reflection. Both types need a public PackageNum whose value is not
            // null, and T1 needs a property named sProperty that accepts a List<T2>; otherwise
            // GetProperty, ToString or SetValue fails at run time.
            if (lstSecondLoop != null)
            {
                foreach (var firstItem in lstFirstLoop)
                {
                    PropertyInfo pinProperty = firstItem.GetType().GetProperty(sProperty);
                    string sPackageNumFromPkgList = firstItem.GetType().GetProperty("PackageNum").GetValue(firstItem, null).ToString();
                    List<T2> lstItemOrPkg = new List<T2>();
                    foreach (var secondItem in lstSecondLoop)
                    {
                        PropertyInfo pinPackageNum = secondItem.GetType().GetProperty("PackageNum");
                        if (sPackageNumFromPkgList == pinPackageNum.GetValue(secondItem, null).ToString())
                        {
                            lstItemOrPkg.Add(secondItem);
                        }
                    }
                    // Each first-list entry gets its own new list, so one second-list entry can be
                    // attached under several first-list entries that share its PackageNum.
                    pinProperty.SetValue(firstItem, lstItemOrPkg, null);
                }
            }
            PropertyInfo pinAsnProperty = asnOrder.GetType().GetProperty(sAsnProperty);
            // The first list itself is stored on the order, so later changes to that list show on
            // asnOrder.
            pinAsnProperty.SetValue(asnOrder, lstFirstLoop, null);
        }

        /// <summary>
        /// Turns lines and package details into item details. Each package detail's quantity is
        /// taken from the matching lines in order, and lines are reduced or removed in lstLines as
        /// they are used up.
        /// </summary>
        private List<ItemDetail> GetItemDetailList(List<XElement> lstLines, List<XElement> lstPackageDetail, XElement xBom, TxnHeader txnHeader)
        {
            string sMthd = "GetItemDetailList()";
            LogMethodStarted(_sCLASS_NAME, sMthd);

            List<ItemDetail> lstItems = new List<ItemDetail>();

            List<ComponentPackDetial> lstCompPackDetail = null;
            // Unpacked father rows are added only when a BOM-to-father option is on, components
            // are excluded, and the type is SOIP or SOPI. lstCompPackDetail becomes non-null only
            // if such a father exists, and that is what makes the removal step record component
            // packs.
            if (txnHeader.bAddBOMPackagestoFather || txnHeader.bAddBOMPackagestoFatherForSalesKit)
            {
                if (!txnHeader.IncludeComponents)
                {
                    if (txnHeader.AsnType.Equals("Advance Ship Notice SOIP") || txnHeader.AsnType.Equals("Advance Ship Notice SOPI"))
                    {
                        if (this.AddUnPackedTemplateFatherDetail(lstLines, lstPackageDetail, txnHeader))
                        {
                            lstCompPackDetail = new List<ComponentPackDetial>();
                        }
                    }
                }
            }

            // When lstCompPackDetail is null, the component rows are only dropped and not
            // recorded.
            if (!txnHeader.IncludeComponents && xBom != null)
            {
                this.DeleteComponentsFromPackageDetial(xBom, lstPackageDetail, lstCompPackDetail);
            }

            // SOI, or the absence of any package detail, gives one ItemDetail per line with no
            // splitting.
            if (lstPackageDetail.Any() && txnHeader.AsnType != "Advance Ship Notice SOI")
            {
                foreach (XElement packageDetail in lstPackageDetail)
                {
                    string itemCode = packageDetail.Element("ItemCode").Value;
                    // Lines used below must match the ItemCode, must not be components under a top
                    // father of type "P" or "A", and must not carry hiddenItem.
                    decimal decimalQuantity = decimal.Parse(packageDetail.Element("Quantity").Value);

                    //Get the IT item list from SAP
                    var linesForItemCode = lstLines.Where(line =>
                        line.Element("ItemCode").Value == itemCode &&
                        (line.Attribute("isComponent")?.Value != "true" || line.Attribute("topFatherTreeType")?.Value != "P") &&
                        (line.Attribute("isComponent")?.Value != "true" || line.Attribute("topFatherTreeType")?.Value != "A") &&
                        line.Attribute("hiddenItem") == null
                    ).ToArray();

                    // A package detail whose item has no usable line is skipped and produces no
                    // ItemDetail.
                    if (linesForItemCode.Count() == 0)
                    {
                        continue;
                    }

                    foreach (var asnLine in linesForItemCode)
                    {
                        // Stops drawing from further lines once this package detail's quantity is
                        // fully covered.
                        if (decimalQuantity == 0M)
                        {
                            break;
                        }

                        //Add ASN item detail
                        //Adding ItemCode, 
                        ItemDetail itemDetail = new ItemDetail(packageDetail, asnLine);

                        lstItems.Add(itemDetail);

                        //Sustraction.
                        decimal qty = 0;

                        //Attempt to get the "orig" qty, before any modification to quantity.
                        string lineQty = asnLine.Element("Quantity").Value;

                        // OrigalQty is set only the first time a line is touched, so the ratio
                        // below always uses the line's starting quantity even after earlier
                        // package details have reduced it.
                        if (asnLine.Attribute("OrigalQty") == null)
                        {
                            asnLine.SetAttributeValue("OrigalQty", lineQty);
                        }

                        decimal deQty = decimal.Parse(lineQty);

                        // For example, a package detail of 5 against lines of 3 then 4: the first
                        // line gives 3 and is removed, leaving 2 to cover. The second gives 2 and
                        // keeps 2, so its ratio is 2 / 4 = 0.5.
                        if (deQty >= decimalQuantity)
                        {
                            deQty -= decimalQuantity;
                            qty = decimalQuantity;
                            decimalQuantity = default(decimal);
                        }
                        else
                        {
                            qty = deQty;
                            deQty = default(decimal);
                            decimalQuantity -= qty;
                        }

                        // Removing from lstLines is safe here because linesForItemCode is an array
                        // snapshot. The removed line is no longer offered to later package details
                        // or to AddNestedComponentsToPackage.
                        if (deQty == decimal.Zero)
                        {
                            //Removed the line if there is not more material
                            lstLines.Remove(asnLine);
                        }
                        else
                        {
                            //Update the line remaining quantity
                            asnLine.Element("Quantity").Value = deQty.ToString();
                        }

                        itemDetail.Quantity = qty.ToString();

                        //The ratio is determined by how much of item in the package detail, has been taken by the current line item.
                        //Quantity represents the total quantity in the ASN
                        var ratio = qty / decimal.Parse(asnLine.Attribute("OrigalQty")?.Value);

                        // Only when components are included are the kit's nested lines added under
                        // this package, scaled by the ratio. For example, a ratio of 0.5 and a
                        // component line of 6 give 3.
                        if (txnHeader.IncludeComponents)
                        {
                            if (itemDetail.TreeType == "P" || itemDetail.TreeType == "A")
                            {
                                //Find reference
                                AddNestedComponentsToPackage(lstItems, lstLines, packageDetail, asnLine, ratio);
                            }
                        }
                    }
                }
            }
            else
            {
                foreach (var element in lstLines)
                {
                    ItemDetail itemDetail = new ItemDetail(null, element);
                    lstItems.Add(itemDetail);
                }
            }

            // Father copies are placed into the packages where their components were found; see
            // AssignLineNumForCompPackDetail.
            if (lstCompPackDetail != null && lstCompPackDetail.Count > 0)
            {
                this.AssignLineNumForCompPackDetail(lstItems, lstCompPackDetail, xBom, txnHeader.AsnType.Equals("Advance Ship Notice SOPI"), lstPackageDetail, txnHeader.bAddBOMPackagestoFatherForSalesKit);
            }
            LogMethodEnded(_sCLASS_NAME, sMthd);
            // OrderBy is stable, so item details from the same LineNum keep the order of their
            // package details.
            return lstItems.OrderBy(x => x.LineNum).ToList();
        }

        /// <summary>
        /// Returns true when any line of the selected father tree types exists, even if all of them
        /// already have package rows. Fathers that have no package detail get a synthetic
        /// "UnPacked" row carrying the full line quantity.
        /// </summary>
        private bool AddUnPackedTemplateFatherDetail(List<XElement> lstLines, List<XElement> lstPackageDetail, TxnHeader txnHeader)
        {
            string sMthd = "AddUnPackedTemplateFatherDetail()";
            LogMethodStarted(_sCLASS_NAME, sMthd);

            bool bExistBomParent = false;
            IEnumerable<XElement> bomParentOrSalesKitOrSalesKitWithTemplates;

            // "T" alone, "S" alone, or both are chosen from the two flags. The else branch covers
            // both flags being set; the caller guarantees at least one is set.
            if (txnHeader.bAddBOMPackagestoFather && !txnHeader.bAddBOMPackagestoFatherForSalesKit)
            {
                bomParentOrSalesKitOrSalesKitWithTemplates = lstLines.Where(line => line.Element("TreeType").Value.Equals("T"));
            }
            else if (!txnHeader.bAddBOMPackagestoFather && txnHeader.bAddBOMPackagestoFatherForSalesKit)
            {
                bomParentOrSalesKitOrSalesKitWithTemplates = lstLines.Where(line => line.Element("TreeType").Value.Equals("S"));
            }
            else
            {
                bomParentOrSalesKitOrSalesKitWithTemplates = lstLines.Where(line => line.Element("TreeType").Value.Equals("T") || line.Element("TreeType").Value.Equals("S"));
            }

            // The Where query is lazy, so Count and the foreach below each run the filter over
            // lstLines.
            if (bomParentOrSalesKitOrSalesKitWithTemplates.Count() > 0)
            {
                bExistBomParent = true;
            }

            foreach (XElement bomParent in bomParentOrSalesKitOrSalesKitWithTemplates)
            {
                if (lstPackageDetail.Where(pd => pd.Element("ItemCode").Value.Equals(bomParent.Element("ItemCode").Value)).FirstOrDefault() == null)
                {
                    XElement unPackedElements = new XElement("row");
                    unPackedElements.Add(new XElement("DocEntry", bomParent.Element("DocEntry")));
                    unPackedElements.Add(new XElement("PackageNum", "UnPacked"));
                    unPackedElements.Add(new XElement("ItemCode", bomParent.Element("ItemCode").Value));
                    unPackedElements.Add(new XElement("Quantity", bomParent.Element("Quantity").Value));
                    lstPackageDetail.Add(unPackedElements);
                }
            }
            LogMethodEnded(_sCLASS_NAME, sMthd);
            return bExistBomParent;
        }

        /// <summary>
        /// Takes the BOM components out of the package details. When lstCompPackDetail is given,
        /// each removed row is kept there with its package and quantity, so that the father can
        /// be placed in those packages later.
        /// </summary>
        private void DeleteComponentsFromPackageDetial(XElement xBom, List<XElement> lstPackageDetail, List<ComponentPackDetial> lstCompPackDetail)
        {
            // For each BOM row, every package detail with that component code is removed, whatever
            // its father. If a code appears under two fathers, the first BOM row records all of
            // its pack rows and the second finds none.
            foreach (XElement component in xBom.Elements())
            {
                string sCmpItemCode = component.Element("ItemCode").Value;
                // ToList takes a snapshot so that removing from lstPackageDetail does not break
                // the enumeration.
                foreach (XElement packageDetail in lstPackageDetail.Where(p => p.Element("ItemCode")?.Value == sCmpItemCode).ToList())
                {
                    lstCompPackDetail?.Add(new ComponentPackDetial
                    {
                        fatherCode = component.Element("Father").Value,
                        componentCode = sCmpItemCode,
                        packNum = packageDetail.Element("PackageNumber")?.Value,
                        dcomponentQty = decimal.Parse(packageDetail.Element("Quantity").Value)
                    });
                    lstPackageDetail.Remove(packageDetail);
                }
            }
        }

        /// <summary>
        /// For each father item of tree type "T" or "S", draws its component needs from the
        /// recorded component packs and adds one copy of the father per package it drew from. The
        /// copies are appended to lstItems.
        /// </summary>
        private void AssignLineNumForCompPackDetail(List<ItemDetail> lstItems, List<ComponentPackDetial> lstCompPackDetail, XElement xBom, bool isSOPI, List<XElement> lstPackageDetail, bool bAddBOMPackagestoFatherForSalesKit)
        {
            string sMthd = "AssignLineNumForCompPackDetail()";
            LogMethodStarted(_sCLASS_NAME, sMthd);

            List<ItemDetail> lstItem = new List<ItemDetail>();

            // Copies go into lstItem and are added only after the loop, so lstItems is not changed
            // while it is being enumerated.
            foreach (ItemDetail fitem in lstItems)
            {
                if (fitem.TreeType.Equals("T") || fitem.TreeType.Equals("S"))
                {
                    IEnumerable<XElement> components = xBom.Elements().Where(c => c.Element("Father").Value.Equals(fitem.ItemCode));
                    List<string> lstPackNum = new List<string>();
                    foreach (XElement component in components)
                    {
                        string sCmpItemCode = component.Element("ItemCode").Value;
                        // The component need equals the BOM quantity per father times the father
                        // quantity, for example 2 × 3 = 6. It is drawn from this component's pack
                        // entries in order until it is met.
                        decimal dCompQty = decimal.Parse(component.Element("Quantity").Value) * decimal.Parse(fitem.Quantity);

                        foreach (ComponentPackDetial cmpPackDetail in lstCompPackDetail.Where(p => p.componentCode == sCmpItemCode))
                        {
                            // Used-up pack entries are skipped, and once the need reaches zero the
                            // remaining entries are passed over. dcomponentQty is shared, so a
                            // later father with the same component draws only what is left.
                            if (cmpPackDetail.dcomponentQty == 0 || dCompQty == 0)
                            {
                                continue;
                            }
                            // For example, a need of 6 against entries of 4 and 5: the first entry
                            // goes to 0 and the need drops to 2; the second goes to 3 and the need
                            // to 0. Both package numbers are recorded.
                            if (cmpPackDetail.dcomponentQty >= dCompQty)
                            {
                                cmpPackDetail.dcomponentQty = cmpPackDetail.dcomponentQty - dCompQty;
                                dCompQty = 0;
                            }
                            else
                            {
                                dCompQty -= cmpPackDetail.dcomponentQty;
                                cmpPackDetail.dcomponentQty = 0;
                            }
                            // Every pack entry drawn on is recorded, so the father is cloned into
                            // each of those packages.
                            lstPackNum.Add(cmpPackDetail.packNum);
                        }
                    }

                    // Distinct keeps to one father copy per package when several components were
                    // drawn from the same package.
                    foreach (string packNum in lstPackNum.Distinct())
                    {
                        bool bExistingElem = false;

                        ItemDetail fitemClone = fitem.Clone();
                        fitemClone.PackageNum = packNum;

                        //set parent quantity accoding to isSOPI or SOITP
                        List<XElement> origPackageDetails = lstPackageDetail.Where(e => e.Element("PackageNumber") != null && e.Element("PackageNumber").Value == packNum).ToList();
                        if (origPackageDetails != null)
                        {
                            foreach (XElement xelem in origPackageDetails)
                            {
                                // Records whether the father itself already has a detail row in
                                // this package.
                                if (xelem.Element("ItemCode").Value == fitem.ItemCode)
                                {
                                    bExistingElem = true;
                                    break;
                                }
                            }
                        }

                        // Under SOPI the copy carries the father's full quantity; otherwise it
                        // carries 0, so the copy marks placement without adding quantity.
                        if (isSOPI)
                        {
                            fitemClone.Quantity = fitem.Quantity;
                        }
                        else
                        {
                            fitemClone.Quantity = "0";
                        }

                        // With the sales-kit option, a copy is skipped when the father already has
                        // a row in that package. Without the option, every copy is added.
                        if ((bAddBOMPackagestoFatherForSalesKit && !bExistingElem) || !bAddBOMPackagestoFatherForSalesKit)
                        {
                            lstItem.Add(fitemClone);
                        }
                    }

                }
            }
            // The original father items remain in lstItems alongside their per-package copies.
            lstItems.AddRange(lstItem);
            LogMethodEnded(_sCLASS_NAME, sMthd);
        }

        /// <summary>
        /// Adds item details for the components one level below the father, and recurses through
        /// kit levels with the same ratio.
        /// </summary>
        private void AddNestedComponentsToPackage(List<ItemDetail> lstItems, List<XElement> lstLines, XElement xEachPkgDetail, XElement sFatherItem, decimal dRatio)
        {
            string sMthd = "AddComponentsToPackage()";
            LogMethodStarted(_sCLASS_NAME, sMthd);

            // Children are lines sharing the father's fatherTop, whose fatherDirect is the
            // father's ItemCode, at kitDeepLevel one deeper. Every line in lstLines needs these
            // three attributes, as they are read without null checks.
            List<XElement> lstCompOnCompLevelInLine = lstLines.Where(component => component.Attribute("fatherTop").Value.Equals(sFatherItem.Attribute("fatherTop").Value) && component.Attribute("fatherDirect").Value.Equals(sFatherItem.Element("ItemCode").Value) && int.Parse(component.Attribute("kitDeepLevel").Value) == (int.Parse(sFatherItem.Attribute("kitDeepLevel").Value) + 1)).ToList();

            if (lstCompOnCompLevelInLine.Any())
            {
                decimal deTotalPkgDetailQty = Convert.ToDecimal(xEachPkgDetail.Element("Quantity").Value);

                foreach (XElement element in lstCompOnCompLevelInLine)
                {
                    // The package detail element is reused for each child: its ItemCode is
                    // overwritten so ItemDetail picks up the child's code. After the call it holds
                    // the last component visited.
                    xEachPkgDetail.Element("ItemCode").Value = element.Element("ItemCode").Value;

                    ItemDetail pkgItemDetail = new ItemDetail(xEachPkgDetail, element);

                    // The child's line quantity is scaled by the father's taken share and rounded
                    // to six places. For example, a ratio of 1/3 and a line of 2 give 0.666667.
                    decimal newQuantity = dRatio * Convert.ToDecimal(element.Element("Quantity").Value);
                    pkgItemDetail.Quantity = Math.Round(newQuantity,6).ToString();
                    lstItems.Add(pkgItemDetail);

                    // Children other than "I" or "N" are treated as kits themselves, and their own
                    // children are added with the same ratio.
                    if (!element.Element("TreeType").Value.Equals("I") && !element.Element("TreeType").Value.Equals("N"))
                    {
                        AddNestedComponentsToPackage(lstItems, lstLines, xEachPkgDetail, element, dRatio);
                    }
                }
            }
            LogMethodEnded(_sCLASS_NAME, sMthd);
        }

        #endregion

    }
}
