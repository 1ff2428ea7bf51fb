/*
 * Turns stock rows into an item-import XML document with a unit price, an available quantity and a
 * stock value for each row. First it settles the price source: last purchase price, last evaluated
 * price, or a named price list fetched through one of three query routes. It then prices each row
 * and, when _sSumQty is "true", merges rows that share an item code. Optionally it adds item UDFs,
 * barcodes, BP catalog numbers, price lists and per-BP special prices, and it adds warnings to
 * _WarningMessageList. The price source and ItemPricesXML must be resolved before the row loop,
 * which reads both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Obdalia.Int.Platform.BSPPlugin;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Obdalia.Int.Platform.BSPSAPB1SL
{
    public partial class BSPSAPB1SL : BSPBasePlugin
    {
        /// <summary>
        /// Each element of result must carry InStock, Committed, Ordered, ItemCode,
        /// LastPurchasePrice and LastEvaluatedPrice children, plus WhsCode and Location when
        /// summing; a missing child makes Element(...).Value throw. The method returns an
        /// ITEM_IMPORT element that wraps a second ITEM_IMPORT element holding the items.
        /// </summary>
        private XElement BuildInventoryReport(List<XElement> result)
        {
            XElement ItemsXML = new XElement("Items");
            XElement ItemImportXML = new XElement("ITEM_IMPORT");
            // Holds only the rows of the selected price list; it stays empty when the source is
            // one of the two built-in price fields.
            List<XElement> ItemPricesXML = new List<XElement>();
            XElement ItemPricelstXML = null;
            // Distinct, non-empty item codes collected from the unsummed rows; they are the item
            // set for the special-price lookup.
            List<string> lstItemCode = new List<string>();
            // A null source becomes empty, and an empty source matches neither built-in name. It
            // therefore goes through the price-list lookup and, unless some list name is empty,
            // falls back to Last Purchase Price with a warning.
            String priceSource = string.IsNullOrEmpty(this._sPriceSource) ? string.Empty : this._sPriceSource;
            if (priceSource != "Last Purchase Price" && priceSource != "Last Evaluated Price")
            {
                // All three routes produce an element named ItemPriceList, so the filtering below
                // does not depend on the route.
                if (_useSLForSAPSQL)
                {
                    // Runs the named query TRCGetItemPrices with no parameters.
                    JObject joPR = ExecuteSQLQuery("TRCGetItemPrices", string.Empty);
                    ItemPricelstXML = GetSQLQueryXElementByJO(joPR, "ItemPriceList");
                }
                else if (!_useSemantic)
                {
                    // Appends the query call with an empty tempParam and asks for JSON output.
                    string url = this._sXSURL + "GETITEMPRICESParm(tempParam='')/Results?$format=json";
                    ItemPricelstXML = GetXElementByXS(url, "ItemPriceList"); ;
                }
                else
                {
                    // _sSemURL is a format string filled with the server, the query name and the
                    // parameter text.
                    string queryString = string.Format(this._sSemURL, this._sSLServer, "GETITEMPRICES", "tempParam=''");
                    ItemPricelstXML = GetXElementBySL(queryString, "ItemPriceList");
                }

                // Distinct, trimmed names of the price lists; each row must have a ListName child.
                List<string> lstPriceLists = ItemPricelstXML.Elements().Select(e => e.Element("ListName").Value.ToString().Trim()).Distinct().ToList();
                // The match ignores case, so a configured "retail" matches a list named "Retail".
                if (!lstPriceLists.Select(e => e.ToUpper()).ToList().Contains(priceSource.ToUpper()))
                {
                    this._WarningMessageList.Add(string.Format("Selected price source '{0}' doesn't exist in SAP, already used default price source '{1}' instead. If you want to change it please select valid price source in company level intergration configuration", priceSource, "Last Purchase Price"));
                    // Setting the built-in name here sends every row to the LastPurchasePrice case
                    // of the switch below.
                    priceSource = "Last Purchase Price";
                }
                else
                {
                    // Replaces the configured text with the list's exact spelling, because the
                    // comparisons on the next line and in the switch's default case are
                    // case-sensitive.
                    priceSource = lstPriceLists.Where(e => e.ToUpper() == priceSource.ToUpper()).Select(e => e).FirstOrDefault();
                    // Pre-filters the price rows so the per-item lookup in the loop scans only the
                    // selected list.
                    ItemPricesXML = ItemPricelstXML.Elements().Where(e => e.Element("ListName").Value.ToString().Trim() == priceSource).Select(e => e).ToList();
                }
            }

            foreach (var e in result)
            {
                var ItemXML = new XElement("Item");
                var PriceXML = new XElement("ItemPrice");
                var AvailableXML = new XElement("Available");
                var TotalXML = new XElement("Total");

                // A blank quantity counts as 0, and non-blank text goes through Double.Parse with
                // the current culture. The same pattern is used for Committed and Ordered.
                var InStockQty = string.IsNullOrEmpty(e.Element("InStock").Value.ToString().Trim()) ? 0 : Double.Parse(e.Element("InStock").Value.ToString().Trim());
                var CommittedQty = string.IsNullOrEmpty(e.Element("Committed").Value.ToString().Trim()) ? 0 : Double.Parse(e.Element("Committed").Value.ToString().Trim());
                var OrderedQty = string.IsNullOrEmpty(e.Element("Ordered").Value.ToString().Trim()) ? 0 : Double.Parse(e.Element("Ordered").Value.ToString().Trim());
                var ItemCode = e.Element("ItemCode").Value.ToString().Trim();
                // List.Contains is a linear scan, so rows from several warehouses add the item
                // code only once.
                if (!string.IsNullOrEmpty(ItemCode) && !lstItemCode.Contains(ItemCode))
                {
                    lstItemCode.Add(ItemCode);
                }

                // Available is InStock minus Committed plus Ordered, formatted with no decimals;
                // for example, 10 - 3 + 5 gives "12".
                AvailableXML.Value = ((InStockQty - CommittedQty + OrderedQty).ToString("0"));
                switch (priceSource)
                {
                    case "Last Purchase Price":
                        PriceXML.Value = (string.IsNullOrEmpty(e.Element("LastPurchasePrice").Value.ToString().Trim()) ? 0 : Double.Parse(e.Element("LastPurchasePrice").Value.ToString().Trim())).ToString("0.00");
                        break;
                    case "Last Evaluated Price":
                        PriceXML.Value = (string.IsNullOrEmpty(e.Element("LastEvaluatedPrice").Value.ToString().Trim()) ? 0 : Double.Parse(e.Element("LastEvaluatedPrice").Value.ToString().Trim())).ToString("0.00");
                        break;
                    default:
                        // An item with no row in the chosen list gets a null price, which the next
                        // line turns into "0.00".
                        string price = ItemPricesXML.Where(p => p.Element("ItemCode").Value.ToString().Trim() == e.Element("ItemCode").Value.ToString().Trim() && p.Element("ListName").Value.ToString().Trim() == priceSource).Select(p => p.Element("Price").Value.ToString().Trim()).FirstOrDefault();
                        PriceXML.Value = (string.IsNullOrEmpty(price) ? 0 : Double.Parse(price)).ToString("0.00");
                        break;
                }
                // The price is read back from its two-decimal string, so the rounded price is
                // multiplied by the unrounded InStock; a price of 2.50 and a stock of 4 give
                // "10.00".
                TotalXML.Value = ((string.IsNullOrEmpty(PriceXML.Value) ? 0 : Double.Parse(PriceXML.Value)) * InStockQty).ToString("0.00");

                // The three quantity fields are rewritten as whole-number text on the source
                // element itself before it is added, so the elements in result are changed too.
                // Every source field is kept, and the computed ItemPrice, Available and Total
                // follow it.
                foreach (var element in e.Elements())
                {
                    string s = string.Empty;
                    if (element.Name == "InStock" || element.Name == "Committed" || element.Name == "Ordered")
                    {
                        s = element.Value;
                        element.Value = (string.IsNullOrEmpty(s.ToString().Trim()) ? 0 : Double.Parse(s.ToString().Trim())).ToString("0");
                    }
                    ItemXML.Add(element);
                }
                ItemXML.Add(PriceXML);
                ItemXML.Add(AvailableXML);
                ItemXML.Add(TotalXML);
                ItemsXML.Add(ItemXML);
            }
            // The defaults are written back to the fields. Only _sSumQty is read again in this
            // method.
            this._sSearchMethod = string.IsNullOrEmpty(this._sSearchMethod) ? "By Warehouse" : this._sSearchMethod;
            this._sSumQty = string.IsNullOrEmpty(this._sSumQty) ? "False" : this._sSumQty;

            // The check trims and ignores case, so " true " enables summing and any other text
            // leaves one entry per input row.
            if (this._sSumQty.Trim().ToUpper() == "TRUE")
            {
                var SumResultXML = new XElement("Items");
                // The first row for each item code is kept and later rows are merged into it, so
                // items stay in order of first appearance and keep that row's other fields,
                // including ItemPrice.
                foreach (var item in ItemsXML.Elements())
                {
                    var exitItem = SumResultXML.Elements().Where(e => e.Element("ItemCode").Value.ToString() == item.Element("ItemCode").Value.ToString()).Select(e => e).FirstOrDefault();
                    if (exitItem != null)
                    {
                        // Warehouse codes are joined with commas without removing duplicates; rows
                        // from W1 and W2 give "W1,W2".
                        exitItem.Element("WhsCode").Value = exitItem.Element("WhsCode").Value.ToString() + "," + item.Element("WhsCode").Value.ToString();
                        // A location is added only when its trimmed text does not already occur in
                        // the merged value. It is appended after a comma when a location already
                        // exists, and it replaces an empty one.
                        if (!string.IsNullOrEmpty(item.Element("Location").Value))
                        {
                            if (!string.IsNullOrEmpty(exitItem.Element("Location").Value) && exitItem.Element("Location").Value.ToString().IndexOf(item.Element("Location").Value.ToString().Trim()) == -1)
                            {
                                exitItem.Element("Location").Value = exitItem.Element("Location").Value.ToString() + "," + item.Element("Location").Value.ToString();
                            }
                            else if (exitItem.Element("Location").Value.ToString().IndexOf(item.Element("Location").Value.ToString().Trim()) == -1)
                            {
                                exitItem.Element("Location").Value = item.Element("Location").Value.ToString();
                            }
                        }

                        // The sums are reparsed from the already-rounded strings, so two rows with
                        // InStock 4 and 6 become "10". Total is summed with two decimals, not
                        // recomputed from price.
                        exitItem.Element("InStock").Value = (Double.Parse(exitItem.Element("InStock").Value.ToString()) + Double.Parse(item.Element("InStock").Value.ToString())).ToString("0");
                        exitItem.Element("Committed").Value = (Double.Parse(exitItem.Element("Committed").Value.ToString()) + Double.Parse(item.Element("Committed").Value.ToString())).ToString("0");
                        exitItem.Element("Ordered").Value = (Double.Parse(exitItem.Element("Ordered").Value.ToString()) + Double.Parse(item.Element("Ordered").Value.ToString())).ToString("0");
                        exitItem.Element("Available").Value = (Double.Parse(exitItem.Element("Available").Value.ToString()) + Double.Parse(item.Element("Available").Value.ToString())).ToString("0");
                        exitItem.Element("Total").Value = (Double.Parse(exitItem.Element("Total").Value.ToString()) + Double.Parse(item.Element("Total").Value.ToString())).ToString("0.00");
                    }
                    else
                    {
                        SumResultXML.Add(item);
                    }
                }
                // Later steps, including the join below, work on the merged set once summing is
                // on.
                ItemsXML = SumResultXML;
            }

            List<XElement> lstItemUDFData = new List<XElement>();
            List<XElement> lstPriceListData = new List<XElement>();

            List<XElement> lstItemCatalogNumberData = new List<XElement>();
            List<XElement> lstBPPriceData = new List<XElement>();
            // Passed by ref so the helper can fill the UDF, catalog-number and price-list
            // collections and may rework ItemsXML itself.
            if (_bAdditionalItemAndPricingData == true)
            {
                GetAdditionalItemAndPricingData(ref ItemsXML, ref lstItemUDFData, ref lstItemCatalogNumberData, ref lstPriceListData, null);
            }

            if (_bPullSpecialPrice == true)
            {
                string SapDBVersoin = GetSapDbVersion();
                // The last three characters of the version string are parsed as an integer. A
                // value starting with "93" whose tail is below 150 only adds a warning, and no
                // special prices are pulled.
                if (SapDBVersoin.StartsWith("93") && Int32.Parse(SapDBVersoin.Substring(SapDBVersoin.Length - 3, 3)) < 150)
                {
                    _WarningMessageList.Add("Current SAP version do not support to pull special pricing.");
                }
                else
                {
                    List<String> lstBP = new List<string>();

                    if (!string.IsNullOrEmpty(_sSpecialPriceBP))
                    {
                        // Entries are separated by semicolons and trimmed; a trailing ";" leaves
                        // an empty entry that still goes to ValidateBPs.
                        lstBP = _sSpecialPriceBP.Split(';').Select(e => e.Trim()).ToList();                        
                        if (!ValidateBPs(lstBP))
                        {
                            // One invalid partner aborts the whole report instead of only skipping
                            // special prices.
                            throw new Exception("There's invalid Business Partners in 'Special Pricing Business Patners'.");
                        }
                    }
                    else
                    {
                        // With no partners configured, the full list from GetBPList is used.
                        lstBP = GetBPList();
                    }
                    LogTrace(string.Format("BP count: {0}", lstBP.Count()), null);

                    // Special prices are requested for every collected item code and partner, and
                    // they land in lstBPPriceData for the join below.
                    GetItemPricesForBp(lstItemCode, lstBP, ref lstBPPriceData);
                }


            }

            // Group joins on ItemCode leave an item with no UDF, catalog or special-price match
            // with empty groups, so each item still appears exactly once.
            var ItemImportData = from item in ItemsXML.Elements()
                                 join item_udf_group in lstItemUDFData on item.Element("ItemCode").Value equals item_udf_group.Element("ItemCode").Value
                                 into item_udf
                                 join item_bpcatalog_group in lstItemCatalogNumberData on item.Element("ItemCode").Value equals item_bpcatalog_group.Element("ItemCode").Value
                                 into item_bpcatalog
                                 join special_price_group in lstBPPriceData on item.Element("ItemCode").Value equals special_price_group.Element("ItemCode").Value
                                 into specialprice
                                 select new
                                 {
                                     // Only leaf children without child elements become plain item
                                     // fields, so nested collections on the item row are left out
                                     // here.
                                     item = item.Elements().Where(field => field.Elements() != null && field.Elements().Count() == 0),
                                     udfs = item_udf.Take(1).Select(udf => udf.Elements().Where(field => field.Name.ToString().StartsWith("U_"))),
                                     barcodes = lstItemUDFData?.Where(field => field.Element("ItemCode").Value == item.Element("ItemCode").Value)?.FirstOrDefault()?.Elements("ItemBarCodeCollection").Select(barcode => new {
                                         code = barcode.Element("Barcode").Value,
                                         text = barcode.Element("FreeText").Value
                                     }),
                                     bpcatalogs = item_bpcatalog.Select(bpcatalog => new
                                     {
                                         cardcode = bpcatalog.Element("CardCode").Value,
                                         substitute = bpcatalog.Element("Substitute").Value
                                     }),
                                     prices = lstItemUDFData?.Where(field => field.Element("ItemCode").Value == item.Element("ItemCode").Value)?.FirstOrDefault()?.Elements("ItemPrices") == null || lstPriceListData == null ? null :
                                         from price_list in lstPriceListData
                                         join price in lstItemUDFData.Where(field => field.Element("ItemCode").Value == item.Element("ItemCode").Value).FirstOrDefault().Elements("ItemPrices")
                                         on price_list.Element("PriceListNo").Value equals price.Element("PriceList").Value
                                         into price_group
                                         select new
                                         {
                                             // Every price list in lstPriceListData gives an entry
                                             // even when the item has no price in it; its price
                                             // sequence is then empty.
                                             number = price_list.Element("PriceListNo").Value,
                                             name = price_list.Element("PriceListName").Value,
                                             price = from price in price_group
                                                     where price.Element("PriceList").Value == price_list.Element("PriceListNo").Value
                                                     select price.Element("Price").Value
                                         },
                                     specialprice_sets = specialprice.Count() > 0 ? specialprice.Select(specialprice_set => new
                                     {
                                         cardcode = specialprice_set.Element("CardCode").Value,
                                         price = specialprice_set.Element("Price").Value,
                                         currency = specialprice_set.Element("Currency").Value,
                                         discount = specialprice_set.Element("Discount").Value,
                                         discountedprice = specialprice_set.Element("DiscountedPrice").Value
                                     }) : null
                                 };

            // XElement skips null content, so a disabled section is left out entirely. BarCodes,
            // BPCatalogNums and PriceLists depend on _bAdditionalItemAndPricingData and
            // SpecialPrices on _bPullSpecialPrice. An enabled section with no data still appears
            // as an empty element, and the UDFs come only from the first matching UDF row and only
            // its "U_" fields.
            var root = new XElement("ITEM_IMPORT",
                // Basic items account xml element
                new XElement("AccountID", "ALL"),

                // Basic items xml element(s)
                from item in ItemImportData
                select new XElement("Item",
                    from field in item.item
                    select field,
                    // Items udfs xml element
                    item.udfs != null && item.udfs.Count() > 0 ? from field in item.udfs.FirstOrDefault()
                                                                 select field : null,
                    // Items barcodes xml element
                    this._bAdditionalItemAndPricingData == true ? new XElement("BarCodes",
                        item.barcodes != null && item.barcodes.Count() > 0 ? from barcode in item.barcodes
                                                                             select new XElement("BarCode",
                                                                                 new XElement("Code", barcode.code),
                                                                                 new XElement("FreeText", barcode.text)) : null) : null,
                    // Items business partners catalog number xml element
                    this._bAdditionalItemAndPricingData == true ? new XElement("BPCatalogNums",
                        item.bpcatalogs != null && item.bpcatalogs.Count() > 0 ? from bpcatalog in item.bpcatalogs
                                                                                 select new XElement("BPCatalogNum",
                                                                                    new XElement("CardCode", bpcatalog.cardcode),
                                                                                    new XElement("SubCatNum", bpcatalog.substitute)) : null) : null,
                    // Items prices xml element
                    this._bAdditionalItemAndPricingData == true ? new XElement("PriceLists",
                        item.prices != null && item.prices.Count() > 0 ? from price in item.prices
                                                                         select new XElement("PriceList",
                                                                             new XElement("PriceListNo", price.number),
                                                                             new XElement("PriceListName", price.name),
                                                                             new XElement("Price", price.price)) : null) : null,

                    // Items special price xml element
                    (this._bPullSpecialPrice == true) ? new XElement("SpecialPrices",
                        item.specialprice_sets != null ? item.specialprice_sets.Select(specialprice_set => new XElement("SpecialPrice",
                          new XElement("CardCode", specialprice_set.cardcode),
                          new XElement("Price", specialprice_set.price),
                          new XElement("Currency", specialprice_set.currency),
                          new XElement("Discount", specialprice_set.discount),
                          new XElement("DiscountedPrice", specialprice_set.discountedprice))) : null) : null
                                                      )
                );


            // The second ITEM_IMPORT element is nested under the first, so callers see
            // ITEM_IMPORT/ITEM_IMPORT/Item.
            ItemImportXML.Add(root);

            // The returned tree reuses elements from result that were changed above and is not a
            // separate copy of the input.
            return ItemImportXML;
        }

    }
}
