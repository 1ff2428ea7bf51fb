using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Xml.Linq;
using System.Xml;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.IO;
using Obdalia.Int.Platform.BSPPlugin;

namespace Obdalia.Int.Platform.BSPSAPB1SL
{
    public partial class BSPSAPB1SL : BSPBasePlugin
    {
        #region private methods
        private XmlDocument CreateInventoryPickListDoc(ImportTxnInfo txnInfo, string lstTxnId)
        {
            XmlElement header = null;
            List<XmlNode> inventoryLines = null;
            XmlDocument destDoc = new XmlDocument();

            //Get Pick List from SAP B1 Using the Pick List Document Entry 
            //which is the transaction id passed into the method
            XmlDocument destPickLinesDoc = GetOrdersByKeyField(txnInfo, lstTxnId);
            XmlNodeList pickLinesLines = destPickLinesDoc.DocumentElement.SelectNodes("//PickListsLines");
            List<XmlNode> pickLinesListLines = pickLinesLines.Cast<XmlNode>().ToList();

            //If No Lines exists do not execute the business logic and send the empty destDoc back 
            if (pickLinesListLines.Count <= 0)
            {
                // An empty XmlDocument with no DocumentElement is returned. Callers must handle
                // that shape.
                return destDoc;
            }

            //Create a list of ids of the Inventory Transfer Requests associated to the pick list lines
            //We store it this way because each line could be associated with different inventory Transfer request
            List<string> lstTicketIds = new List<string>();

            //Create a list of the inventory transfers requests to query
            List<XmlDocument> inventoryDocs = new List<XmlDocument>();

            //Create a unique list by Order Entry of the pick list lines
            pickLinesListLines.ToList().ForEach(line =>
            {
                // Duplicates are skipped so each transfer request is queried once, even when
                // several pick lines point to it.
                if (!lstTicketIds.Contains(line.SelectSingleNode("OrderEntry").InnerText))
                {
                    lstTicketIds.Add(line.SelectSingleNode("OrderEntry").InnerText);
                }
            });

            //Create TxnInfo to query Inventory Transfer Request from SAP B1
            ImportTxnInfo inventoryTxnInfo = txnInfo;
            // inventoryTxnInfo is the same object as txnInfo, so setting QueryCmd here also
            // changes the caller's txnInfo. From here on, every use of txnInfo queries the header
            // table.
            inventoryTxnInfo.QueryCmd = txnInfo.HeaderTable;

            //Query Inventory Transfer Request and add them to the list to use later
            foreach (string ticketId in lstTicketIds)
            {
                inventoryDocs.Add(GetOrdersByKeyField(inventoryTxnInfo, ticketId));
            }

            //Use the first queried Inventory Transfer Request as the header
            destDoc.LoadXml(inventoryDocs.FirstOrDefault().InnerXml);

            header = destDoc.DocumentElement;
            // The request's own lines give way to the pick lines that are appended below.
            header.SelectNodes("StockTransferLines").Cast<XmlNode>().ToList().ForEach(line => header.RemoveChild(line));

            var rootElement = destPickLinesDoc.DocumentElement;

            //Append the Pick List header fields to the header
            XmlNode pickListAbsolute = CreateDocumentNode(destDoc, rootElement, "Absoluteentry", "PickIdNo");
            XmlNode pickListDate = CreateDocumentNode(destDoc, rootElement, "PickDate", "PickDate");
            // Name is read twice from the pick list root to fill both User and Picker.
            XmlNode pickListUser = CreateDocumentNode(destDoc, rootElement, "Name", "User");
            XmlNode pickListPicker = CreateDocumentNode(destDoc, rootElement, "Name", "Picker");
            XmlNode pickListStatus = CreateDocumentNode(destDoc, rootElement, "Status", "PickStatus");
            XmlNode pickListRemarks = CreateDocumentNode(destDoc, rootElement, "Remarks", "Remarks");

            header.AppendChild(pickListAbsolute);
            header.AppendChild(pickListDate);
            header.AppendChild(pickListUser);
            header.AppendChild(pickListPicker);
            header.AppendChild(pickListStatus);
            header.AppendChild(pickListRemarks);

            //Gather the lines of all queried Inventory Transfer Requests
            inventoryLines = new List<XmlNode>();
            inventoryDocs.ToList().ForEach(input =>
            {
                // The path "//StockTransferLines" is absolute, so it selects from each document's
                // whole tree, not only the direct children of the root.
                input.DocumentElement.SelectNodes("//StockTransferLines").Cast<XmlNode>().ToList().ForEach(line =>
                {
                    inventoryLines.Add(line);
                });
            });

            //per line of the pick list find the matching inventory transfer request line
            XElement binAllocations = null;
            // PickIdNo has already been filled from the pick list's Absoluteentry, so this is the
            // pick list key.
            string sPickTicket = pickListAbsolute.InnerText;
            QueryBinAllocations(sPickTicket, ref binAllocations);
            pickLinesListLines.ForEach(pickLine =>
            {
                //store the pick line number to later use it to get the pick IdLine Binallocation Details
                string pickLineNum = pickLine.SelectSingleNode("OrderRowID")?.InnerText;
                string pickLineTicketId = pickLine.SelectSingleNode("OrderEntry")?.InnerText;

                //Find the Inventory Transfer Request of the pick line
                XmlDocument ticketXmlDocument = new XmlDocument();
                foreach (var doc in inventoryDocs)
                {
                    // ticketXmlDocument is only used as a factory for new elements. If no request
                    // matches, a fresh empty document is used and the result is the same, because
                    // everything is imported into destDoc at the end.
                    if (doc.DocumentElement.SelectSingleNode("DocEntry")?.InnerText == pickLineTicketId)
                    {
                        ticketXmlDocument = doc;
                        break;
                    }
                }
                //Find and copy the inventory Request line to extend it with the pick data
                var mutatedInventoryLine =
                    inventoryLines
                    .FirstOrDefault(hg =>
                    {
                        // Matching is on the request that the pick line names (OrderEntry) and its LineNum.
                        var pickLineNumberInInventorytTransferRequest = hg.SelectSingleNode("LineNum").InnerText;
                        return hg.SelectSingleNode("DocEntry")?.InnerText == pickLineTicketId && pickLineNumberInInventorytTransferRequest == pickLineNum;
                    })
                    ?.Clone();

                if (mutatedInventoryLine == null)
                {
                    throw new Exception("Line number " + pickLineNum + " of the Pick List doesn't exist in the Inventory Transfer Request");
                }
                //only executes if the tag is present
                // Each SerialNumbers or BatchNumbers element of a line is one serial or batch entry.
                //Serial Section that appends a bin allocation per serial number
                mutatedInventoryLine.SelectNodes("SerialNumbers").Cast<XmlNode>().ToList().ForEach(batch =>
                {
                    batch.SelectNodes(".").Cast<XmlNode>().ToList().ForEach(batchItem =>
                    {
                        XmlElement batchAllocation = ticketXmlDocument.CreateElement("BinAllocation");

                        XmlElement binCode = ticketXmlDocument.CreateElement("BinCode");
                        XmlElement binQty = ticketXmlDocument.CreateElement("Quantity");
                        XmlElement binSerial = ticketXmlDocument.CreateElement("SerialNumber");
                        XmlElement binBatch = ticketXmlDocument.CreateElement("BatchNumber");

                        binCode.InnerText = batchItem.SelectSingleNode("BinCode")?.InnerText;
                        // A serial-numbered item always counts as one unit per serial.
                        binQty.InnerText = "1"; //in serial 1 is the default
                        binSerial.InnerText = batchItem.SelectSingleNode("InternalSerialNumber")?.InnerText;
                        // The pick line number is put in the BatchNumber slot so the serial
                        // allocation can be traced to its line. A serial item has no real batch.
                        binBatch.InnerText = pickLineNum; //just adding the line number to know what line is processing

                        batchAllocation.AppendChild(binCode);
                        batchAllocation.AppendChild(binQty);
                        batchAllocation.AppendChild(binSerial);
                        batchAllocation.AppendChild(binBatch);

                        mutatedInventoryLine.AppendChild(batchAllocation);
                    });
                });

                //Batch Section that appends a bin allocation per batch number
                mutatedInventoryLine.SelectNodes("BatchNumbers").Cast<XmlNode>().ToList().ForEach(batch =>
                {
                    batch.SelectNodes(".").Cast<XmlNode>().ToList().ForEach(batchItem =>
                    {
                        XmlElement batchAllocation = ticketXmlDocument.CreateElement("BinAllocation");

                        XmlElement binCode = ticketXmlDocument.CreateElement("BinCode");
                        XmlElement binQty = ticketXmlDocument.CreateElement("Quantity");
                        XmlElement binSerial = ticketXmlDocument.CreateElement("SerialNumber");
                        XmlElement binBatch = ticketXmlDocument.CreateElement("BatchNumber");

                        binCode.InnerText = batchItem.SelectSingleNode("BinCode")?.InnerText;
                        binQty.InnerText = batchItem.SelectSingleNode("Quantity")?.InnerText;
                        binSerial.InnerText = batchItem.SelectSingleNode("InternalSerialNumber")?.InnerText;
                        binBatch.InnerText = batchItem.SelectSingleNode("BatchNumber")?.InnerText;

                        batchAllocation.AppendChild(binCode);
                        batchAllocation.AppendChild(binQty);
                        batchAllocation.AppendChild(binSerial);
                        batchAllocation.AppendChild(binBatch);

                        mutatedInventoryLine.AppendChild(batchAllocation);
                    });
                });

                // Reserve
                //Extract the data from the BinAllocations
                // The XS road answers rows under "results", the SQL and semantic roads under "value"; the
                // SQL query names the request line BaseLineNumber and its request OrderEntry.
                foreach (var binAllocation in (!_useSemantic && !_useSLForSAPSQL ? binAllocations.Elements("results").Where(binAllocationLine => binAllocationLine.Element("PickLine").Value.ToString() == pickLineNum) :
                    binAllocations.Elements("value").Where(binAllocationLine => (binAllocationLine.Element("PickLine") ?? binAllocationLine.Element("BaseLineNumber")).Value.ToString() == pickLineNum && binAllocationLine.Element("OrderEntry")?.Value == pickLineTicketId)))
                {
                    XmlElement binAllocationElement = ticketXmlDocument.CreateElement("BinAllocation");

                    XmlElement binCode = ticketXmlDocument.CreateElement("BinCode");
                    XmlElement binQty = ticketXmlDocument.CreateElement("Quantity");
                    XmlElement binSerial = ticketXmlDocument.CreateElement("SerialNumber");
                    XmlElement binBatch = ticketXmlDocument.CreateElement("BatchNumber");

                    binCode.InnerText = binAllocation.Element("BinCode")?.Value;
                    binQty.InnerText = binAllocation.Element("PickQuantity")?.Value;
                    binSerial.InnerText = binAllocation.Element("SerialNumber")?.Value;
                    binBatch.InnerText = binAllocation.Element("BatchNumber")?.Value;

                    binAllocationElement.AppendChild(binCode);
                    binAllocationElement.AppendChild(binQty);
                    binAllocationElement.AppendChild(binSerial);
                    binAllocationElement.AppendChild(binBatch);

                    mutatedInventoryLine.AppendChild(binAllocationElement);
                }

                // Passing an empty new name keeps the source tag names ReleasedQuantity and
                // PickedQuantity.
                XmlNode releasedQty = CreateDocumentNode(ticketXmlDocument, pickLine, "ReleasedQuantity", "");
                XmlNode pickedQty = CreateDocumentNode(ticketXmlDocument, pickLine, "PickedQuantity", "");

                mutatedInventoryLine.AppendChild(releasedQty);
                mutatedInventoryLine.AppendChild(pickedQty);

                //Append the idBin Allocation data
                XmlElement idPickIdNo = ticketXmlDocument.CreateElement("PickIdNo");
                idPickIdNo.InnerText = sPickTicket;
                mutatedInventoryLine.AppendChild(idPickIdNo);

                //Serial numbers of the pick line
                List<XmlNode> serials = pickLine.SelectNodes("SerialNumbers").Cast<XmlNode>().ToList();
                //Batch numbers of the pick line
                List<XmlNode> batches = pickLine.SelectNodes("BatchNumbers").Cast<XmlNode>().ToList();
                // The pick line's own SerialNumbers and BatchNumbers are appended after the
                // request line's allocations. The line may then carry two sets of these tags.
                foreach (XmlNode serial in serials)
                {
                    XmlNode firstSerialNode = ticketXmlDocument.ImportNode(serial, true);
                    mutatedInventoryLine.AppendChild(firstSerialNode);
                }
                foreach (XmlNode batch in batches)
                {
                    XmlNode firstBatchNode = ticketXmlDocument.ImportNode(batch, true);
                    mutatedInventoryLine.AppendChild(firstBatchNode);
                }

                // The node was built in ticketXmlDocument, so it must be imported before it can be
                // appended to destDoc's header.
                XmlNode importedInventoryLine = destDoc.ImportNode(mutatedInventoryLine, true);
                header.AppendChild(importedInventoryLine);
            });

            return destDoc;
        }

        /// <summary>
        /// Copies the text of the child nodeName of oldXmlNode into a new element named
        /// newNodeName, or nodeName when that is empty. If the child is absent, the element is
        /// created with empty text.
        /// </summary>
        private XmlNode CreateDocumentNode(XmlDocument xmlDocument, XmlNode oldXmlNode, string nodeName, string newNodeName = "")
        {
            string nodeNameToUse = String.IsNullOrEmpty(newNodeName) ? nodeName : newNodeName;
            XmlElement newNode = xmlDocument.CreateElement(nodeNameToUse);

            var innerTextValRequest = oldXmlNode.SelectSingleNode(nodeName)?.InnerText;
            newNode.InnerText = innerTextValRequest;
            return (XmlNode)newNode;
        }
        /// <summary>
        /// Get bin allocation
        /// </summary>
        /// <param name="sPickTicket">Pick ticket</param>
        /// <param name="xBinAllocation">Bin allocations</param>
        private void QueryBinAllocations(string sPickTicket, ref XElement xBinAllocation)
        {
            string sMethodName = "GetBinAllocations()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            xBinAllocation = new XElement("BinAllocations");
            string sUri = string.Empty;
            if (_useSLForSAPSQL)
            {
                //Use new sap sql query by service layer
                JObject joQueryParam = new JObject { new JProperty("ParamList", "pickIdNo='" + sPickTicket?.Replace("'", "''") + "'") };
                JObject joResult = ExecuteSQLQuery("TRCGetBinAllocation", joQueryParam.ToString());
                xBinAllocation = GetSQLQueryXElementByJO(joResult, "BinAllocations");
            }
            else if (!_useSemantic)
            {
                // The XS and semantic paths put the ticket into the URI as it stands, without
                // doubling quotes.
                sUri = _sXSURL + "GETBINALLOCATIONParm(pickIdNo='" + sPickTicket + "')/Results?$format=json";
                xBinAllocation = GetXElementByXS(sUri, "BinAllocations");
            }
            else
            {
                sUri = string.Format(_sSemURL, _sSLServer, "GETBINALLOCATION", "pickIdNo='" + sPickTicket + "'");
                xBinAllocation = GetXElementBySL(sUri, "BinAllocations");
            }
            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        /// <summary>
        /// Get Price List By Id
        /// </summary>
        /// <param name="id">Price List Id</param>
        /// <returns>Price List Name</returns>
        private string GetPriceListByID(string id)
        {
            // "-1" is treated like an empty id and returns an empty name without a service call.
            if (String.IsNullOrEmpty(id) || id.Equals("-1"))
            {
                return string.Empty;
            }
            string uri = "https://" + _sSLServer + "/b1s/v1/PriceLists(" + id + ")?$select=PriceListNo,PriceListName";
            XElement xlResult = GetXElementBySL(uri, "PriceList");
            string sPriceListName = xlResult.Element("PriceListName")?.Value;
            return sPriceListName;
        }

        /// <summary>
        /// Get Sales Person Name By Id
        /// </summary>
        /// <param name="id">Sales Person Employee Code</param>
        /// <returns>Sales Person Name</returns>
        private string GetSalesPersonNameByID(string id)
        {
            // "-1" is treated like an empty id and returns an empty name without a service call.
            if (String.IsNullOrEmpty(id) || id.Equals("-1"))
            {
                return string.Empty;
            }
            string uri = "https://" + _sSLServer + "/b1s/v1/SalesPersons(" + id + ")?$select=SalesEmployeeCode,SalesEmployeeName";
            XElement xlResult = GetXElementBySL(uri, "SalesEmployee");
            string sSalesName = xlResult.Element("SalesEmployeeName")?.Value;
            return sSalesName;
        }

        /// <summary>
        /// Get tax info for invoices
        /// </summary>
        /// <param name="xLinesEle">Invoice lines</param>
        private void GetInvoiceLineTaxInfo(ref XElement xLinesEle)
        {
            string sMethodName = "GetInvoiceLineTaxInfo()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            string sSalesTaxUri = "https://" + _sSLServer + "/b1s/v1/SalesTaxCodes?$select=Name,Code,SalesTaxCodes_Lines";
            string sSalesTaxAuthorityUri = "https://" + _sSLServer + "/b1s/v1/SalesTaxAuthorities?$select=Type,Rate,Name,Code";
            string sSalesTaxAuthorityTypeUri = "https://" + _sSLServer + "/b1s/v1/SalesTaxAuthoritiesTypes?$select=Name,Numerator";
            string sVatGroupUri = "https://" + _sSLServer + "/b1s/v1/VatGroups?$select=Code,Name,Category,TaxRegion,VatGroups_Lines";
            string sTaxFilterCriteria = string.Empty;
            string sKeyFieldName = string.Empty;
            List<string> lstTaxCodes = new List<string>();
            XElement xTaxCodesEle = null, xTaxAuthoritiesEle = null, xTaxAuthorityTypesEle = null, xVatGroupsEle = null;

            try
            {
                //Check if the passed param has descendants and get the TaxCodes that can be searched from SAP Business One
                if (xLinesEle != null && xLinesEle.Elements().Any())
                {
                    // If any line has a TaxCode, the whole set is keyed by TaxCode. Lines that
                    // only have a VatGroup then get no match by code.
                    sKeyFieldName = xLinesEle.Elements().Where(xLineEle => !string.IsNullOrEmpty(xLineEle.Element("TaxCode")?.Value)).Any() ?
                        "TaxCode" : "VatGroup";
                    lstTaxCodes = xLinesEle.Elements().Where(xLineEle => !string.IsNullOrEmpty(xLineEle.Element(sKeyFieldName)?.Value)).Select(xLineEle => xLineEle.Element(sKeyFieldName).Value).Distinct().ToList();
                }

                if (lstTaxCodes.Any())
                {
                    // For example, codes A and B give "&$filter=(Code eq 'A') or (Code eq 'B')".
                    // EscapeCharacter is applied to each code first.
                    sTaxFilterCriteria = "&$filter=" + string.Join(" or ", lstTaxCodes.Select(sCode => "(Code eq '" + EscapeCharacter(sCode, false) + "')"));

                    //Check if we need to query SalesTaxCodes or VatGroups in SAP Business One
                    if (sKeyFieldName == "TaxCode")
                    {
                        xTaxCodesEle = GetXElementBySL(sSalesTaxUri + sTaxFilterCriteria, "TaxCodes");
                        // The authority and authority-type tables are fetched without a filter.
                        // They are joined in memory by STAType and STACode.
                        xTaxAuthorityTypesEle = GetXElementBySL(sSalesTaxAuthorityTypeUri, "TaxAuthorityTypes");
                        xTaxAuthoritiesEle = GetXElementBySL(sSalesTaxAuthorityUri, "TaxAuthorities");
                    }
                    else
                    {
                        xVatGroupsEle = GetXElementBySL(sVatGroupUri + sTaxFilterCriteria, "VatGroups");
                    }

                    //Create a list of Matched Taxes/Vat Groups with the input XML
                    var lstMatchedTax = (sKeyFieldName == "TaxCode" ? xTaxCodesEle.Elements() : xVatGroupsEle.Elements()).Select(xTaxEle =>
                        new
                        {
                            xEle = xTaxEle,
                            code = xTaxEle.Element("Code").Value,
                            lstObjTaxLines = xTaxEle.Elements("SalesTaxCodes_Lines").Select(xTaxLineEle => new
                            {
                                code = xTaxLineEle.Element("STACode")?.Value,
                                effectiveRate = xTaxLineEle.Element("EffectiveRate")?.Value,
                                jurisdictionType = xTaxAuthorityTypesEle != null ? xTaxAuthorityTypesEle.Elements().Where(xTaxAuthorityTypeEle => xTaxAuthorityTypeEle.Element("Numerator")?.Value == xTaxLineEle.Element("STAType")?.Value).Select(xTaxAuthorityTypeEle => xTaxAuthorityTypeEle.Element("Name").Value) : null,
                                authority = xTaxAuthoritiesEle != null ? xTaxAuthoritiesEle.Elements().Where(xTaxAuthorityEle => xTaxAuthorityEle.Element("Code")?.Value == xTaxLineEle.Element("STACode")?.Value && xTaxAuthorityEle.Element("Type")?.Value == xTaxLineEle.Element("STAType")?.Value).Select(xTaxAuthorityEle => new { rate = xTaxAuthorityEle.Element("Rate").Value, name = xTaxAuthorityEle.Element("Name").Value }) : null
                            }),
                            lstObjVatGroupLines = xTaxEle.Elements("VatGroups_Lines").OrderByDescending(xVatGroupLineEle => DateTime.Parse(xVatGroupLineEle.Element("Effectivefrom").Value)).Take(1)
                        });

                    //Iterate each line to add the tax details
                    foreach (var xLineEle in xLinesEle.Elements())
                    {
                        // Any LineTaxJurisdictions already on the line are dropped, so TaxDetails
                        // is the only tax data left on it.
                        xLineEle.Elements("LineTaxJurisdictions").Remove();

                        // A line without the key element throws here. So every line must carry a
                        // sKeyFieldName element, even an empty one.
                        if (!string.IsNullOrEmpty(xLineEle.Element(sKeyFieldName).Value))
                        {
                            //Find the Tax Definition for the current Line that has the TaxCode/VatGroup
                            var objMatchedTax = lstMatchedTax.Where(objTax => objTax.code.Equals(xLineEle.Element(sKeyFieldName).Value)).FirstOrDefault();

                            xLineEle.Add(new XElement("TaxDetails",
                                    (sKeyFieldName == "TaxCode" ? objMatchedTax.lstObjTaxLines.Select(objTaxLine => new XElement("TaxDetail",
                                        new XElement("Code", objTaxLine.code),
                                        new XElement("Name", objTaxLine.authority.FirstOrDefault().name),
                                        new XElement("Rate", objTaxLine.authority.FirstOrDefault().rate),
                                        new XElement("EffectiveRate", objTaxLine.effectiveRate),
                                        new XElement("Type", objTaxLine.jurisdictionType)))
                                        : objMatchedTax.lstObjVatGroupLines.Select(xVatGroupLineEle => new XElement("TaxDetail",
                                        new XElement("Code", xVatGroupLineEle.Element("VATCode").Value),
                                        new XElement("Name", xVatGroupLineEle.Element("VATName").Value),
                                        new XElement("Rate", xVatGroupLineEle.Element("Rate").Value),
                                        new XElement("EffectiveRate", xVatGroupLineEle.Element("EffectiveRate").Value),
                                        new XElement("Type", xVatGroupLineEle.Element("VatType").Value)))
                                        )
                                    )
                            ); ;
                        }
                        else
                        {
                            xLineEle.Add(new XElement("TaxDetails"));
                        }
                    }
                }
            }
            catch (Exception) { throw; }

            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }
        
        /// <summary>
        /// Sum up all the expenses of the freight table to the document
        /// </summary>
        /// <param name="xHeader">Headers</param>
        /// <param name="xLines">Lines</param>
        private void SumTotalFreight(XElement xHeader, XElement xLines)
        {
            foreach (XElement element in xHeader.Elements())
            {
                // Adds the LineTotalSys values under the header itself to those under every line
                // with the same DocEntry. For example, header 10 with lines 5 and 7 gives
                // TotalExpns 22.
                IEnumerable<XElement> priceLists = element.Descendants("LineTotalSys").Concat(xLines.Elements()
                                                                 .Where(l => l.Element("DocEntry").Value == element.Element("DocEntry").Value)
                                                                 .Descendants("LineTotalSys"));
                decimal sum = new decimal();
                foreach (var price in priceLists)
                {
                    // The service writes amounts with a dot, whatever the host locale.
                    sum += Convert.ToDecimal(price.Value, System.Globalization.CultureInfo.InvariantCulture);
                }

                element.Add(new XElement("TotalExpns", sum));
                // Foreign currency expenses are always 0, and the system currency total equals
                // TotalExpns.
                element.Add(new XElement("TotalExpFC", 0));
                element.Add(new XElement("TotalExpSC", sum));

            }
        }

        /// <summary>
        /// Add Payment Terms Types
        /// </summary>
        /// <param name="xHeader">Headers</param>
        private void AddPaymentTermsTypes(XElement xHeader)
        {
            string sMethodName = "AddPaymentTermsTypes()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            string sPaymentGroup = string.Empty;
            foreach (var xHeaderEle in xHeader.Elements())
            {
                if (xHeaderEle.Element("PaymentGroupCode") != null)
                {
                    // sPaymentGroup is not reset between headers. A header without
                    // PaymentGroupCode reuses the previous header's code.
                    sPaymentGroup = xHeaderEle.Element("PaymentGroupCode").Value;
                }
                if (!string.IsNullOrEmpty(sPaymentGroup))
                {
                    xHeaderEle.Add(CreatePaymentTerm(sPaymentGroup));
                }
            }
            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        /// <summary>
        /// Merge the text lines of the documents into their lines
        /// </summary>
        /// <param name="txnInfo">Transaction info</param>
        /// <param name="lstTxnIds">Transaction ids</param>
        /// <param name="xLines">Lines</param>
        private void MergeLineText(ImportTxnInfo txnInfo, List<string> lstTxnIds, ref XElement xLines)
        {
            string sMethodName = "MergeLineText()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            //Only handle documents of object type 22.
            if (txnInfo.ObjectType == SAPConst.OBJECT_TYPE_PURCHASEORDER)
            {
                foreach (string sTxnId in lstTxnIds)
                {
                    string uri = "https://" + _sSLServer + "/b1s/v1/" + txnInfo.QueryCmd + "(" + sTxnId + ")";
                    HttpWebRequest request = WebRequest.Create(new Uri(uri)) as HttpWebRequest;
                    // Each document is fetched again in full only to read DocumentSpecialLines. If
                    // the array is missing, textLines is null and Count throws.
                    JArray textLines = SendRequest(request, null, "GET")["DocumentSpecialLines"] as JArray;

                    //Merge text lines with document lines, using "After Line Number" to write comments on the lines
                    if (textLines.Count > 0)
                    {
                        // Only the lines of this document are compared against its text lines;
                        // draft lines carry the "-Draft" suffix on their DocEntry.
                        foreach (XElement line in xLines.Elements().Where(l => l.Element("DocEntry").Value.Equals(sTxnId + txnInfo.Suffix)))
                        {
                            string lineNum = line.Element("LineNum").Value.ToString();

                            var txt = (from txtl in textLines
                                      where txtl["AfterLineNumber"].ToString().Equals(lineNum)
                                      select txtl["LineText"].ToString()).ToArray();

                            if (txt.Count() > 0)
                            {
                                // Several text lines after the same line are joined with spaces
                                // into one LineText element.
                                string combinedText = string.Join(" ", txt);
                                line.Add(new XElement("LineText", combinedText));
                            }
                        }
                    }
                }
            }

            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }
        #endregion
    }
}
