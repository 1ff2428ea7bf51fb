/*
 * Writes each shipment as a nested Transaction element into a caller-supplied XmlWriter, and for
 * each one adds a success entry to _ResponseStatusList. The element layout depends on two things:
 * whether the shipment is an ASN or an invoice, and which Advance Ship Notice variant its
 * U_TRC_ASNT string names. Under each order, packages, pallets (Tare), items, lots and line
 * expenses are nested differently for SOTPI, SOPI and the SOI/SOIP/SOITP family. For that family,
 * item details are first combined by MergeItemDetailsForSOIP, which sums duplicate lines and their
 * lots.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

using Obdalia.Int.Platform.BSPPlugin;
using Newtonsoft.Json;

namespace Obdalia.Int.Platform.BSPSAPB1SL
{
    public partial class BSPSAPB1SL : BSPBasePlugin
    {
        /// <summary>
        /// Writes only Transaction elements and never starts or ends the document, so the writer
        /// must already be inside a parent element. xHeaderUDF is written once for the shipment
        /// header and again for every order; xLineUDF is written for every item and xPackageUDF for
        /// every pack. isAlt only changes the key and element name of non-invoice shipments.
        /// </summary>
        private void WriteImportAsnXml(XmlWriter xmlWriter, List<Shipment> lstShipment, XElement xHeaderUDF, XElement xLineUDF, XElement xPackageUDF, bool isAlt)
        {
            string sMETHOD_NAME = "WriteImportAsnXml()";

            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME, null);

            foreach (Shipment Ship in lstShipment)
            {
                // The key and ID come from the first order, so every shipment needs at least one
                // order; an empty lstAsnOrder throws here. Example: DocEntry "123" becomes
                // "123-ASN", "123-ASN-ALT" when isAlt is set, or "123-INV" for an invoice.
                string sTranKey = Ship.lstAsnOrder[0].DocEntry;//tran key
                string sTranID = Ship.lstAsnOrder[0].DocNum; //sentry id
                string sTranType = Ship.U_TRC_ASNT;
                if (!Ship.isInvoice)
                {
                    sTranKey += "-ASN";
                    if (isAlt)
                    {
                        sTranKey += "-ALT";
                    }
                }
                else
                {
                    sTranKey += "-INV";
                }
                // Copies the suffixed key before the order loop reuses sTranKey, so the status
                // entry at the end reports the suffixed form.
                string sStatusKey = sTranKey;
                xmlWriter.WriteStartElement("Transaction");
                xmlWriter.WriteAttributeString("TransactionKey", sTranKey);
                xmlWriter.WriteAttributeString("TransactionID", sTranID);

                // ASN layout is Transaction > type element > Shipment > orders, with the type
                // element named from U_TRC_ASNT without spaces, e.g. "AdvanceShipNoticeSOPI" or
                // "AdvanceShipNoticeSOPI-Alternate". An invoice has only Transaction > Invoice, so
                // one fewer element is closed after the order loop.
                if (!Ship.isInvoice)
                {
                    xmlWriter.WriteStartElement(sTranType.Replace(" ", string.Empty) + (isAlt ? "-Alternate" : ""));
                    xmlWriter.WriteStartElement("Shipment");
                    WriteXmlElement(xmlWriter, "ShipToCode", Ship.ShipToCode);
                    WriteXmlElement(xmlWriter, "BPL_IDAssignedToInvoice", Ship.BPL_IDAssignedToInvoice);
                    WriteXmlElement(xmlWriter, "BPLName", Ship.BPLName);
                    WriteXmlElement(xmlWriter, "VATRegNum", Ship.VATRegNum);
                    WriteUDFXml(xmlWriter, xHeaderUDF, sTranKey, null);
                }
                else
                {
                    xmlWriter.WriteStartElement("Invoice");
                }

                // Shipment-level expenses are written before any order, each with its tax
                // jurisdictions nested inside it.
                foreach (AdditionalExpense asnExpense in Ship.lstAsnExpense)
                {
                    xmlWriter.WriteStartElement("DocumentAdditionalExpense");
                    CreateXmlFromObject(asnExpense, xmlWriter);
                    foreach (ExpenseTax asnExpenseTax in asnExpense.lstAsnExpenseTax)
                    {
                        xmlWriter.WriteStartElement("DocExpenseTaxJurisdiction");
                        CreateXmlFromObject(asnExpenseTax, xmlWriter);
                        xmlWriter.WriteEndElement();
                    }
                    xmlWriter.WriteEndElement();
                }
                foreach (ASNOrder asnOrder in Ship.lstAsnOrder)
                {
                    // From here on sTranKey holds a bare DocEntry; the response status takes the
                    // suffixed key kept in sStatusKey.
                    sTranKey = asnOrder.DocEntry;

                    // Each order gets its own element: Order for an ASN, or an inner Invoice with
                    // a Header for an invoice. The element stays open until the end of this loop
                    // body.
                    if (!Ship.isInvoice)
                    {
                        xmlWriter.WriteStartElement("Order");
                    }
                    else
                    {
                        xmlWriter.WriteStartElement("Invoice");
                        xmlWriter.WriteStartElement("Header");
                        LogTrace("Invoice");
                    }
                    CreateXmlFromObject(asnOrder, xmlWriter);
                    //write addresses
                    asnOrder.lstAddresses.ForEach(x => x.WriteTo(xmlWriter));
                    WriteUDFXml(xmlWriter, xHeaderUDF, sTranKey, null);

                    // Closing Header here puts the invoice lines written below beside the header
                    // rather than inside it.
                    if (Ship.isInvoice)
                    {
                        xmlWriter.WriteEndElement();
                    }

                    #region SOTPI_ALL
                    // Runs only when the type string matches exactly; a type matching none of the
                    // branches gets an order element with header data only. Packages are grouped
                    // into one Tare per distinct pallet ID, in the order each ID is first seen.
                    if (sTranType == "Advance Ship Notice SOTPI" && asnOrder.lstPackages != null)
                    {
                        //one Tare element for each pallet id
                        //create list of distinct ones
                        List<string> pallets = asnOrder.lstPackages.Select(p => p.U_TRC_PalletID).Distinct().ToList();

                        if (pallets.Any())
                        {
                            foreach (string pallet in pallets)
                            {
                                // Tracks whether the Tare for this pallet has been opened yet, so
                                // it is opened lazily by the first package that has items.
                                bool isFirstPackage = true;
                                // Pallet IDs are compared directly, so packages without a pallet
                                // ID are grouped together.
                                var packagestoConsider = asnOrder.lstPackages.Where(x => x.U_TRC_PalletID == pallet).ToList();

                                foreach (Package package in packagestoConsider)
                                {
                                    // Packages with no item details are skipped entirely, which
                                    // also keeps them from opening a Tare.
                                    if (package.lstItemDetails != null && package.lstItemDetails.Count > 0)
                                    {
                                        if (isFirstPackage)
                                        {
                                            xmlWriter.WriteStartElement("Tare");
                                            xmlWriter.WriteElementString("U_TRC_PalletID", pallet);
                                            isFirstPackage = false;
                                        }

                                        xmlWriter.WriteStartElement("Pack");
                                        CreateXmlFromObject(package, xmlWriter);
                                        WriteUDFXml(xmlWriter, xPackageUDF, sTranKey, null, package);


                                        foreach (ItemDetail asnItem in package.lstItemDetails)
                                        {
                                            xmlWriter.WriteStartElement("Item");
                                            CreateXmlFromObject(asnItem, xmlWriter);
                                            WriteUDFXml(xmlWriter, xLineUDF, sTranKey, asnItem);
                                            foreach (Lot asnLot in asnItem.lstLots)
                                            {
                                                xmlWriter.WriteStartElement("Lot");
                                                CreateXmlFromLot(asnLot, xmlWriter);
                                                xmlWriter.WriteEndElement();
                                            }

                                            foreach (AdditionalExpense asnExpense in asnItem.lstExpense)
                                            {
                                                xmlWriter.WriteStartElement("DocumentLineAdditionalExpense");
                                                CreateXmlFromObject(asnExpense, xmlWriter);
                                                foreach (ExpenseTax asnExpenseTax in asnExpense.lstAsnExpenseTax)
                                                {
                                                    xmlWriter.WriteStartElement("LineExpenseTaxJurisdiction");
                                                    CreateXmlFromObject(asnExpenseTax, xmlWriter);
                                                    xmlWriter.WriteEndElement();
                                                }
                                                xmlWriter.WriteEndElement();
                                            }

                                            xmlWriter.WriteEndElement();
                                        }

                                        xmlWriter.WriteEndElement();
                                    }
                                }

                                //end Tare element
                                if (!isFirstPackage)
                                {
                                    xmlWriter.WriteEndElement();
                                }
                            }
                        }
                    }
                    #endregion
                    #region SOPI
                    // SOPI writes packs directly under the order with no Tare, again skipping
                    // packages without items; items, lots and line expenses nest inside each pack.
                    if (sTranType == "Advance Ship Notice SOPI" && asnOrder.lstPackages != null)
                    {
                        foreach (Package package in asnOrder.lstPackages)
                        {
                            if (package.lstItemDetails != null && package.lstItemDetails.Count > 0)
                            {
                                xmlWriter.WriteStartElement("Pack");
                                CreateXmlFromObject(package, xmlWriter);
                                WriteUDFXml(xmlWriter, xPackageUDF, sTranKey, null, package);

                                foreach (ItemDetail asnItem in package.lstItemDetails)
                                {
                                    xmlWriter.WriteStartElement("Item");
                                    CreateXmlFromObject(asnItem, xmlWriter);
                                    WriteUDFXml(xmlWriter, xLineUDF, sTranKey, asnItem);
                                    foreach (Lot asnLot in asnItem.lstLots)
                                    {
                                        xmlWriter.WriteStartElement("Lot");
                                        CreateXmlFromLot(asnLot, xmlWriter);
                                        xmlWriter.WriteEndElement();
                                    }

                                    foreach (AdditionalExpense asnExpense in asnItem.lstExpense)
                                    {
                                        xmlWriter.WriteStartElement("DocumentLineAdditionalExpense");
                                        CreateXmlFromObject(asnExpense, xmlWriter);
                                        foreach (ExpenseTax asnExpenseTax in asnExpense.lstAsnExpenseTax)
                                        {
                                            xmlWriter.WriteStartElement("LineExpenseTaxJurisdiction");
                                            CreateXmlFromObject(asnExpenseTax, xmlWriter);
                                            xmlWriter.WriteEndElement();
                                        }
                                        xmlWriter.WriteEndElement();
                                    }

                                    xmlWriter.WriteEndElement();
                                }

                                xmlWriter.WriteEndElement();
                            }
                        }
                    }
                    #endregion
                    #region SOI/SOIP/SOITP
                    // In these variants items sit directly under the order and packages nest
                    // inside each item, the reverse of SOTPI and SOPI.
                    if (sTranType == "Advance Ship Notice SOI" || sTranType == "Advance Ship Notice SOIP" || sTranType == "Advance Ship Notice SOITP")
                    {
                        //Sum quantity of Items of Same ItemCode
                        //They will now have a lits of packages and
                        //the merged quanitty must be entered in the package element
                        if (asnOrder.lstItemDetails != null)
                        {
                            // The merged list may return the same item objects passed in, with
                            // quantities and package and lot lists already combined.
                            List<ItemDetail> mergedItemDetails = MergeItemDetailsForSOIP(asnOrder.lstItemDetails);

                            // Invoices wrap all lines in a single Lines element, closed after the
                            // loop; ASNs write Item elements straight into the order.
                            if (Ship.isInvoice)
                            {
                                xmlWriter.WriteStartElement("Lines");
                            }
                            foreach (ItemDetail asnItem in mergedItemDetails)
                            {
                                if (!Ship.isInvoice)
                                {
                                    xmlWriter.WriteStartElement("Item");

                                }
                                else
                                {
                                    xmlWriter.WriteStartElement("Line");

                                }

                                CreateXmlFromObject(asnItem, xmlWriter);
                                WriteUDFXml(xmlWriter, xLineUDF, sTranKey, asnItem);
                                foreach (Lot asnLot in asnItem.lstLots)
                                {
                                    xmlWriter.WriteStartElement("Lot");
                                    CreateXmlFromLot(asnLot, xmlWriter);
                                    xmlWriter.WriteEndElement();
                                }

                                foreach (AdditionalExpense asnExpense in asnItem.lstExpense)
                                {
                                    xmlWriter.WriteStartElement("DocumentLineAdditionalExpense");
                                    CreateXmlFromObject(asnExpense, xmlWriter);
                                    foreach (ExpenseTax asnExpenseTax in asnExpense.lstAsnExpenseTax)
                                    {
                                        xmlWriter.WriteStartElement("LineExpenseTaxJurisdiction");
                                        CreateXmlFromObject(asnExpenseTax, xmlWriter);
                                        xmlWriter.WriteEndElement();
                                    }
                                    xmlWriter.WriteEndElement();
                                }


                                // Unlike the SOTPI and SOPI branches, packages here are written
                                // even when they carry no item details.
                                if (asnItem.lstPackages != null)
                                {
                                    // Every distinct pallet ID opens a Tare, and each Tare holds
                                    // at least one pack because the IDs come from the same package
                                    // list.
                                    if (sTranType == "Advance Ship Notice SOITP")
                                    {
                                        //one Tare for each unique pallet element
                                        List<string> pallets = asnItem.lstPackages.Select(p => p.U_TRC_PalletID).Distinct().ToList();

                                        foreach (string pallet in pallets)
                                        {

                                            xmlWriter.WriteStartElement("Tare");
                                            xmlWriter.WriteElementString("U_TRC_PalletID", pallet);

                                            // Rescans the whole package list for each pallet, so
                                            // packs within a Tare keep their original relative
                                            // order.
                                            foreach (Package package in asnItem.lstPackages)
                                            {
                                                if (package.U_TRC_PalletID == pallet)
                                                {
                                                    xmlWriter.WriteStartElement("Pack");
                                                    CreateXmlFromObject(package, xmlWriter);
                                                    WriteUDFXml(xmlWriter, xPackageUDF, sTranKey, null, package);
                                                    xmlWriter.WriteEndElement();
                                                }
                                            }
                                            xmlWriter.WriteEndElement();
                                        }
                                    }
                                    else
                                    {
                                        foreach (Package package in asnItem.lstPackages)
                                        {

                                            xmlWriter.WriteStartElement("Pack");
                                            CreateXmlFromObject(package, xmlWriter);
                                            WriteUDFXml(xmlWriter, xPackageUDF, sTranKey, null, package);
                                            xmlWriter.WriteEndElement();

                                        }
                                    }
                                }

                                xmlWriter.WriteEndElement();
                            }

                            if (Ship.isInvoice)
                            {
                                xmlWriter.WriteEndElement();
                            }
                        }
                    }
                    #endregion
                    // Closes the per-order Order or inner Invoice element opened at the top of
                    // this loop.
                    xmlWriter.WriteEndElement();

                }

                // Closes Shipment for an ASN. The next two calls close the type element (or outer
                // Invoice) and then Transaction, keeping the start and end calls balanced for both
                // layouts.
                if (!Ship.isInvoice)
                {
                    xmlWriter.WriteEndElement();
                }
                xmlWriter.WriteEndElement();

                xmlWriter.WriteEndElement();

                // The status records the type label, the suffixed key and the first order's
                // DocNum. It is added once per shipment after all its XML has been written.
                if (!Ship.isInvoice)
                {
                    this._ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Info, "Transaction Successful", TransactionMode.Import, Ship.U_TRC_ASNT + (isAlt ? "-Alternate" : ""), sStatusKey, sTranID, ""));
                }
                else
                {
                    this._ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Info, "Transaction Successful", TransactionMode.Import, "Invoice", sStatusKey, sTranID, ""));
                }
            }
            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
        }
        /// <summary>
        /// Combines item details that share both ItemCode and LineNum, keeping the first occurrence
        /// of each pair in its original position. The first occurrence is the caller's own object,
        /// added by reference, so its Quantity, package list and lot list are changed in place.
        /// </summary>
        private List<ItemDetail> MergeItemDetailsForSOIP(List<ItemDetail> IDlist)
        {
            string sMETHOD_NAME = "MergeItemDetailsForSOIP()";

            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME, null);

            List<ItemDetail> mergedItemDetailsResult = new List<ItemDetail>();
            foreach (ItemDetail item in IDlist)
            {
                // A linear search over the results so far, so the cost grows quadratically with
                // the number of lines; ItemCode must not be null on earlier entries, or Equals
                // throws.
                ItemDetail existingItem = mergedItemDetailsResult.Where(id => id.ItemCode.Equals(item.ItemCode) && id.LineNum.Equals(item.LineNum)).FirstOrDefault();
                if (existingItem != null)
                {

                    // Quantities are strings parsed as decimals; a null or non-numeric value
                    // throws. Example: "2" and "3.5" give "5.5".
                    existingItem.Quantity = (decimal.Parse(existingItem.Quantity) + decimal.Parse(item.Quantity)).ToString();
                    foreach (Package p in item.lstPackages)
                    {
                        // Each package of the duplicate line gets that line's quantity, not its
                        // own. Example: a duplicate with Quantity "3" and two packages adds two
                        // packages that both have Quantity "3".
                        Package newPackage = new Package(p);
                        newPackage.Quantity = item.Quantity;
                        existingItem.lstPackages.Add(newPackage);
                    }
                    foreach (Lot sourceLot in item.lstLots)
                    {
                        // A lot merges only into an existing lot with the same BatchNumber and no
                        // serial number, so serial-numbered lots are never summed. The source
                        // lot's serial number is not checked.
                        Lot existingLot = existingItem.lstLots.FirstOrDefault(l => l.BatchNumber == sourceLot.BatchNumber && string.IsNullOrEmpty(l.SerialNumber));
                        if (existingLot != null)
                        {
                            // Lot quantities are parsed as decimals, like item quantities.
                            existingLot.Quantity = (decimal.Parse(existingLot.Quantity) + decimal.Parse(sourceLot.Quantity)).ToString();
                            // Passes the summed value to ManuallySetMember under the name
                            // "LotQuantity" as well as storing it in Quantity.
                            existingLot.ManuallySetMember("LotQuantity", existingLot.Quantity, false);
                        }
                        else
                        {
                            // Unmatched lots are appended as the same object, not a copy.
                            existingItem.lstLots.Add(sourceLot);
                        }
                    }
                }
                else
                {
                    // First occurrence of an ItemCode and LineNum pair; later duplicates are
                    // folded into this object.
                    mergedItemDetailsResult.Add(item);
                }
            }

            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);

            return mergedItemDetailsResult;

        }
    }
}
