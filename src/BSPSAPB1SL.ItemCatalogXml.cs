/*
 * Builds the item catalog XML from Service Layer and query data, and checks business partners and
 * fetches their item prices. ConcurrentProcessItemCatalogResultXML spreads item elements over
 * parallel tasks, and each task calls ProcessItemCatalogResultXML, which reshapes one item and
 * adds it to a shared result list under a lock. GetItemPricesForBp and SplitSpecialPriceQuery add
 * price elements to a caller-owned list passed by ref, and SplitSpecialPriceQuery calls itself
 * until every item code has been sent. WriteImportItemCatalogXml then wraps a finished catalog
 * element in a Transaction element and records a status entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Net.Sockets;
using Obdalia.Int.Platform.BSPPlugin;
using Newtonsoft.Json.Linq;

namespace Obdalia.Int.Platform.BSPSAPB1SL
{
    public partial class BSPSAPB1SL : BSPBasePlugin
    {
        private bool ValidateBPs(List<string> lstBPs)
        {
            bool validationResult = false;
            // Each code gets its own equality test, with quotes escaped by EscapeCharacter; the
            // tests are joined with "or" below, so one request checks the whole list.
            List<string> lstBPFilters = lstBPs.Select(e => $"CardCode eq '{EscapeCharacter(e, false)}'").ToList();

            string sBPFilter = string.Join(" or ", lstBPFilters);
            string url = "https://" + _sSLServer + "/b1s/v1/BusinessPartners?$format=json&$select=CardCode&$filter=" + sBPFilter;

            XElement xBPs = GetXElementBySL(url, "BPs");
            if (xBPs != null)
            {
                List<string> lstBPNumbers = xBPs.Elements().Where(e => e.Element("CardCode") != null).Select(e => e.Element("CardCode").Value).ToList();
                // Every requested code must appear in the response. The test is an exact string
                // match, so a code that differs only in case counts as missing and the method
                // returns false.
                foreach (string sCardCode in lstBPs)
                {
                    if (!lstBPNumbers.Contains(sCardCode))
                    {
                        return validationResult;
                    }
                }
                validationResult = true;
            }

            // Also false when GetXElementBySL returns null, so a failed request reads the same as
            // an unknown partner.
            return validationResult;
        }

        private List<string> GetBPList()
        {
            List<string> lstBPNumbers = new List<string>();
            string url = "https://" + _sSLServer + "/b1s/v1/BusinessPartners?$format=json&$select=CardCode";
            XElement xBPs = GetXElementBySL(url, "BPs");
            if (xBPs != null)
            {
                // Rows without a CardCode element are skipped. A null response gives an empty list
                // rather than null.
                lstBPNumbers = xBPs.Elements().Where(e => e.Element("CardCode") != null).Select(e => e.Element("CardCode").Value).ToList();
            }
            return lstBPNumbers;
        }

        // Include Special Price in Item Catalog
        private void GetItemPricesForBp(List<string> lstItemIds, List<string> lstBPs, ref List<XElement> xSpecialPrice)
        {
            // Sends one POST per item and partner pair, so 10 items and 3 partners make 30 calls,
            // with results in item-major order.
            foreach (string sItemCode in lstItemIds)
            {
                foreach (string sCardCode in lstBPs)
                {
                    JObject requestBodyForPrices = new JObject();
                    JObject requestBodyForPricesParams = new JObject();
                    requestBodyForPricesParams.Add("CardCode", sCardCode);
                    requestBodyForPricesParams.Add("ItemCode", sItemCode);
                    requestBodyForPrices.Add("ItemPriceParams", requestBodyForPricesParams);
                    string urlItemPrices = "https://" + _sSLServer + "/b1s/v1/CompanyService_GetItemPrice";
                    JObject joItemPrices = CallSLApiGetJObj(urlItemPrices, requestBodyForPrices.ToString(), "POST");

                    XElement xItemPrice = new XElement("SpecialPrice");

                    XElement xCardCode = new XElement("CardCode");
                    xCardCode.Value = sCardCode;
                    xItemPrice.Add(xCardCode);

                    XElement xItemCode = new XElement("ItemCode");
                    xItemCode.Value = sItemCode;
                    xItemPrice.Add(xItemCode);

                    XElement xPrice = new XElement("Price");
                    // A null response or a missing field leaves the value empty instead of
                    // failing, so the SpecialPrice element is still added.
                    xPrice.Value = joItemPrices != null && joItemPrices["Price"] != null ? joItemPrices["Price"].ToString() : string.Empty;
                    xItemPrice.Add(xPrice);

                    XElement xCurrency = new XElement("Currency");
                    xCurrency.Value = joItemPrices != null && joItemPrices["Currency"] != null ? joItemPrices["Currency"].ToString() : string.Empty;
                    xItemPrice.Add(xCurrency);

                    XElement xDiscount = new XElement("Discount");
                    xDiscount.Value = joItemPrices != null && joItemPrices["Discount"] != null ? joItemPrices["Discount"].ToString() : string.Empty;
                    xItemPrice.Add(xDiscount);

                    XElement xDiscountedPrice = new XElement("DiscountedPrice");
                    string sPrice = xPrice.Value;
                    string sDiscount = xDiscount.Value;
                    // Empty or unparsable text becomes 0. Parsing uses the current culture,
                    // matching the culture of the ToString call that produced the text.
                    double dblPrice = double.TryParse(sPrice, out dblPrice) ? dblPrice : 0;
                    double dblDiscount = double.TryParse(sDiscount, out dblDiscount) ? dblDiscount : 0;
                    // Treats Discount as a percentage: Price 200 with Discount 15 gives 200 * (1 -
                    // 0.15) = "170.00"; with no price the result is "0.00".
                    xDiscountedPrice.Value = (dblPrice * (1 - dblDiscount / 100)).ToString("0.00");
                    xItemPrice.Add(xDiscountedPrice);

                    xSpecialPrice.Add(xItemPrice);
                }
            }
        }

        private void ConcurrentProcessItemCatalogResultXML(List<XElement> list, List<XElement> lstItemCatalogResultXML, List<XElement> lstXItemGroups, List<XElement> lstXChangedPrices, List<string> lstWarehouseCodes, List<string> lstPriceListsNamesInput, XElement xWarehouses, XElement xPriceList, string sPriceListNumber, string sPriceListName)
        {
            const string METHOD_NAME = "ConcurrentProcessItemCatalogResultXML()";
            LogMethodStarted(_sCLASS_NAME, METHOD_NAME);
            ConcurrentQueue<XElement> cqQueue;
            try
            {
                // Sets the number of worker tasks, not the items per task. For 250 items and
                // _iProcessRecordEachTime 100, 250 / 100 + 1 = 3 tasks. A value of 0 throws
                // DivideByZeroException.
                int iCount = list.Count() / (_iProcessRecordEachTime) + 1;

                // All tasks drain this one queue, so each item is processed exactly once. Tasks
                // that start after it is empty finish at once.
                cqQueue = new ConcurrentQueue<XElement>(list);
                Task[] tasks = new Task[iCount];
                for (int i = 0; i < iCount; i++)
                {
                    tasks[i] = Task.Run(() =>
                    {
                        XElement xItem = null;

                        while (cqQueue.TryDequeue(out xItem) && xItem != null)
                        {
                            ProcessItemCatalogResultXML(xItem, lstItemCatalogResultXML, lstXItemGroups, lstXChangedPrices, lstWarehouseCodes, lstPriceListsNamesInput, xWarehouses, xPriceList, sPriceListNumber, sPriceListName);
                        }
                    });
                }
                // Blocks until every task ends. A failure in any task surfaces here as an
                // AggregateException. Because tasks finish in any order, result items are not in
                // input order.
                Task.WaitAll(tasks);
            }
            catch (Exception e)
            {
                throw e;
            }
            LogMethodEnded(_sCLASS_NAME, METHOD_NAME);
        }

        private void ProcessItemCatalogResultXML(XElement xItem, List<XElement> lstItemCatalogResultXML, List<XElement> lstXItemGroups, List<XElement> lstXChangedPrices, List<string> lstWarehouseCodes, List<string> lstPriceListsNamesInput, XElement xWarehouses, XElement xPriceList, string sPriceListNumber, string sPriceListName)
        {
            XElement xItemNode = new XElement("Item");

            // Throws if the item has no ItemCode element. The ItemsGroupCode and ItemName lookups
            // below have the same requirement.
            string sItemCode = xItem.Element("ItemCode").Value.ToString();

            if (xItem.Element("U_PRIVARA_ItemMasterUDF") != null && xItem.Element("U_PRIVARA_ItemMasterUDF").Value != null)
            {
                // Items are dropped only when the filter is on and the field holds "N". Any other
                // value, including empty, keeps the item.
                if (_bAvailableForTrc && (xItem.Element("U_PRIVARA_ItemMasterUDF").Value == null || xItem.Element("U_PRIVARA_ItemMasterUDF").Value == "N"))
                {
                    return;
                }
            }
            else
            {
                if (_bAvailableForTrc)
                {
                    LogTrace("Database does not have the field named 'Available for AllaDex', filter 'Available for AllaDex' will be ignored at this time.");
                }
            }

            // Copies only leaf fields whose names do not contain "Properties". The collections are
            // rebuilt by hand further down. Adding an element that already has a parent adds a
            // copy, so the source item is left unchanged.
            xItem.Elements().ToList().ForEach(field =>
            {
                if (field.Elements().Count() == 0 && !field.Name.ToString().Contains("Properties"))
                {
                    xItemNode.Add(field);
                }
            });

            // The group name is looked up by matching Number to the item's group code. If nothing
            // matches, the new element is empty.
            xItemNode.Element("ItemsGroupCode").AddAfterSelf(new XElement("ItemsGroupName", lstXItemGroups.Where(g => g.Element("Number").Value == xItem.Element("ItemsGroupCode").Value)?.FirstOrDefault()?.Element("GroupName")?.Value));

            // The two named price lists use values from lstXChangedPrices. Any other name reads
            // the price from the item's own ItemPrices entry whose PriceList equals
            // sPriceListNumber.
            if (sPriceListName == "Last Purchase Price")
            {
                xItemNode.Element("ItemName").AddAfterSelf(new XElement("Price", lstXChangedPrices.Where(p => p.Element("ItemCode").Value == sItemCode)?.FirstOrDefault()?.Element("LastPurchasePrice")?.Value));
                xItemNode.Element("ItemName").AddAfterSelf(new XElement("PriceList", sPriceListName));
            }
            else if (sPriceListName == "Last Evaluated Price")
            {
                xItemNode.Element("ItemName").AddAfterSelf(new XElement("Price", lstXChangedPrices.Where(p => p.Element("ItemCode").Value == sItemCode)?.FirstOrDefault()?.Element("LastEvaluatedPrice")?.Value));
                xItemNode.Element("ItemName").AddAfterSelf(new XElement("PriceList", sPriceListName));
            }
            else
            {
                List<XElement> lstXItemPrices = xItem.Elements("ItemPrices")?.ToList();

                // Each AddAfterSelf inserts directly after ItemName, so later calls land first.
                // The final order is ItemName, PriceList, PriceListNumber, Price.
                xItemNode.Element("ItemName").AddAfterSelf(new XElement("Price", lstXItemPrices.Where(p => p.Element("PriceList").Value == sPriceListNumber)?.FirstOrDefault()?.Element("Price")?.Value));
                xItemNode.Element("ItemName").AddAfterSelf(new XElement("PriceListNumber", sPriceListNumber));
                xItemNode.Element("ItemName").AddAfterSelf(new XElement("PriceList", sPriceListName));
            }

            List<XElement> lstXItemsBarCode = xItem.Elements("ItemBarCodeCollection")?.ToList();
            XElement xBarCodesNode = new XElement("BarCodes");
            // BarCodes and Warehouses are added even when empty, so every Item has the same shape.
            xItemNode.Add(xBarCodesNode);
            if (lstXItemsBarCode.Count() > 0)
            {
                foreach (XElement xBarcode in lstXItemsBarCode)
                {
                    XElement xBarCodeNode = new XElement("BarCode");
                    xBarCodeNode.Add(xBarcode.Element("Barcode"));
                    xBarCodeNode.Add(xBarcode.Element("FreeText"));
                    xBarCodesNode.Add(xBarCodeNode);
                }
            }

            // Keeps only warehouse rows whose code is in lstWarehouseCodes. The comparison is
            // exact and case-sensitive.
            List<XElement> lstXItemsWarehouseInfo = xItem.Elements("ItemWarehouseInfoCollection")?.ToList()
                                                        .Where(i => lstWarehouseCodes.Contains(i.Element("WarehouseCode").Value))?.ToList();

            XElement xWarehousesNode = new XElement("Warehouses");
            xItemNode.Add(xWarehousesNode);
            if (lstXItemsWarehouseInfo.Count() > 0)
            {
                lstXItemsWarehouseInfo.ForEach(warehouse =>
                {
                    XElement xWarehouseNode = new XElement("Warehouse");
                    xWarehouseNode.Add(new XElement("InStock", warehouse.Element("InStock")?.Value?.ToString()));
                    xWarehouseNode.Add(warehouse.Element("WarehouseCode"));
                    // The name comes from xWarehouses by code. If no row matches, nothing is added
                    // and the Warehouse element has no WarehouseName.
                    xWarehouseNode.Add(xWarehouses.Elements()?.Where(w => w.Element("WarehouseCode").Value == warehouse.Element("WarehouseCode").Value)?.FirstOrDefault()?.Element("WarehouseName"));
                    xWarehousesNode.Add(xWarehouseNode);
                });
            }

            // Item catalog multiple price list
            if (_bAdditionalItemAndPricingData)
            {
                List<XElement> lstXItemPrices = xItem.Elements("ItemPrices")?.ToList();
                XElement xPricingListNode = new XElement("PriceLists");
                xItemNode.Add(xPricingListNode);
                if (lstXItemPrices != null && lstXItemPrices != null && lstXItemPrices.Count() > 0)
                {
                    lstXItemPrices.ForEach(pricing =>
                    {
                        XElement xpricingNode = new XElement("PriceList");
                        xpricingNode.Add(new XElement("PriceListName",
                            xPriceList.Elements().Where(p => p.Element("PriceListNo").Value == pricing.Element("PriceList").Value).FirstOrDefault().Element("PriceListName").Value));
                        xpricingNode.Add(new XElement("PriceListNo", pricing.Element("PriceList")?.Value));
                        xpricingNode.Add(pricing.Element("Price"));
                        if (!string.IsNullOrEmpty(_sPriceLists))
                        {
                            // Names are split on ';', trimmed and upper-cased, with blank entries
                            // dropped, so " Retail; ;Wholesale" becomes RETAIL and WHOLESALE.
                            // Matching is therefore case-insensitive. This replaces the
                            // lstPriceListsNamesInput argument.
                            lstPriceListsNamesInput = _sPriceLists.Split(';').Where(e => !string.IsNullOrEmpty(e.Trim())).Select(e => e.Trim().ToUpper()).ToList();
                            if (lstPriceListsNamesInput.Contains(xPriceList.Elements().Where(p => p.Element("PriceListNo").Value == pricing.Element("PriceList").Value).FirstOrDefault().Element("PriceListName").Value.ToUpper()))
                            {
                                xPricingListNode.Add(xpricingNode);
                            }
                        }
                        else
                        {
                            // With no _sPriceLists configured, every price list on the item is
                            // kept.
                            xPricingListNode.Add(xpricingNode);
                        }
                    });
                }
            }

            // Needed because several tasks from ConcurrentProcessItemCatalogResultXML add to this
            // List, which is not thread-safe.
            lock (lstItemCatalogResultXML)
            {
                lstItemCatalogResultXML.Add(xItemNode);
            }
        }

        /// <summary>
        /// The writer must already be positioned where a Transaction element may start. The method
        /// writes a complete element and closes it.
        /// </summary>
        private void WriteImportItemCatalogXml(XmlTextWriter xmlWriter, XElement xCatalog)
        {
            const string METHOD_NAME = "WriteImportItemCatalogXml()";
            LogMethodStarted(_sCLASS_NAME, METHOD_NAME);
            try
            {
                string sErrorMessage = "";
                string sOrderNumber = "0";
                xmlWriter.WriteStartElement("Transaction");
                // TransactionKey is "0" joined with an empty error text, so it is always "0". The
                // same "0" is the order number in the status entry.
                xmlWriter.WriteAttributeString("TransactionKey", sOrderNumber + sErrorMessage);
                xmlWriter.WriteAttributeString("TransactionID", "");
                xCatalog.WriteTo(xmlWriter);
                xmlWriter.WriteEndElement();
                // Adds an Info status only after the catalog element has been fully written. An
                // exception skips the status.
                _ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Info, "Transaction Successful", TransactionMode.Import, "Catalog", sOrderNumber, sOrderNumber, ""));
            }
            catch (Exception e)
            {
                throw e;
            }
            LogMethodEnded(_sCLASS_NAME, METHOD_NAME);
        }

        // Error return 'solicitud' too large.
        // API call throws error expected to be thrown for item only, now all item affected
        private void SplitSpecialPriceQuery(ref List<XElement> xSpecialPrices, List<string> lstItemCodes)
        {
            const string METHOD_NAME = "SplitSpecialPriceQuery()";
            LogMethodStarted(_sCLASS_NAME, METHOD_NAME);

            string sUrl = string.Empty;
            string sValue = string.Empty;

            XElement xSpecialPriceTemp = null;

            List<string> lstTempItemCodes = new List<string>();
            // Works on a copy, so removing codes below never changes the caller's list.
            lstTempItemCodes.AddRange(lstItemCodes);

            if (_useSLForSAPSQL)
            {
                xSpecialPriceTemp = new XElement("SpecialPrices");
                foreach (string item in lstTempItemCodes)
                {
                    JObject requestBody = new JObject();
                    // Single quotes are doubled for the SQL parameter, so AB'1 is sent as
                    // Item='AB''1'.
                    JProperty paramList = new JProperty("ParamList", "Item='" + (item ?? string.Empty).Replace("'", "''") + "'");
                    requestBody.Add(paramList);
                    // One query per item code, so all codes are handled here. Clearing the list
                    // afterwards stops the recursion at the end.
                    JObject queryResult = ExecuteSQLQuery("TRCGetSpecialPrices", requestBody.ToString());

                    XElement queryResultSQL = GetSQLQueryXElementByJO(queryResult, "SpecialPrices");
                    if (queryResultSQL != null && queryResultSQL.Elements().Count() > 0)
                    {
                        foreach (XElement queryResultElement in queryResultSQL.Elements())
                        {
                            xSpecialPriceTemp.Add(queryResultElement);
                        }
                    }
                }
                lstTempItemCodes.Clear();
            }
            else
            {
                if (!_useSemantic)
                {
                    sUrl = _sXSURL + "GETSPECIALPRICESParm(ItmArr='{0}')/Results?$format=json";
                }
                else
                {
                    sUrl = string.Format(_sSemURL, _sSLServer, "GETSPECIALPRICES", "ItmArr='{0}'");
                }

                // Packs codes into one request while the URL built from the codes gathered so far
                // is under 200 characters. The check runs before each code is added, so the final
                // URL can go past 200 by one code. Codes are joined with "_", for example A1 and
                // B2 give "A1_B2".
                while (lstTempItemCodes.Count > 0 && string.Format(sUrl, (_useSemantic ? EscapeCharacter(sValue, true) : EscapeCharacter(sValue, false))).Length < 200)
                {
                    string sTempItemCode = lstTempItemCodes.FirstOrDefault();
                    sValue = string.IsNullOrEmpty(sValue) ? sTempItemCode : string.Join("_", sValue, sTempItemCode);
                    // Removes the first occurrence only, so duplicate codes are each sent once per
                    // occurrence.
                    lstTempItemCodes.Remove(sTempItemCode);
                }
                if (!_useSemantic)
                {
                    sUrl = string.Format(sUrl, EscapeCharacter(sValue, false));
                }
                else
                {
                    sUrl = string.Format(sUrl, EscapeCharacter(sValue, true));
                }

                if (!_useSemantic)
                {
                    xSpecialPriceTemp = GetXElementByXS(sUrl, "SpecialPrices");
                }
                else
                {
                    xSpecialPriceTemp = GetXElementBySL(sUrl, "SpecialPrices");
                }

            }
            // Results from every batch accumulate in the caller's list through the ref parameter.
            xSpecialPrices.AddRange(xSpecialPriceTemp.Elements().ToList());

            if (lstTempItemCodes.Count > 0)
            {
                // Each recursive call sends one more batch of the remaining codes, so the call
                // depth equals the number of batches.
                SplitSpecialPriceQuery(ref xSpecialPrices, lstTempItemCodes);
            }

            LogMethodEnded(_sCLASS_NAME, METHOD_NAME);
        }
    }
}
