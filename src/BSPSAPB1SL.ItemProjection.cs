/*
 * Turns one item's XML element and the related lookup data into a tuple of LINQ projections:
 * scalar fields, user-defined fields, barcodes, prices, warehouse stock, partner catalog numbers,
 * group name, a selected price, special prices and calculated prices. Each projection other than
 * those returned as null is a deferred query, so it runs only when the caller enumerates it and
 * sees the lists as they are at that time.
 */
using System;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Xml.Schema;
using System.Collections.Generic;
using System.Linq;

using Obdalia.Int.Platform.BSPPlugin;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace Obdalia.Int.Platform.BSPSAPB1SL
{
    public partial class BSPSAPB1SL : Obdalia.Int.Platform.BSPPlugin.BSPBasePlugin
    {
        /// <summary>
        /// Optional sources come back as null rather than an empty sequence when their input is
        /// null, and for the last three also when it is empty, so callers must check each part for
        /// null before enumerating it.
        /// </summary>
        private (
                IEnumerable<XElement> item,
                IEnumerable<dynamic> item_udf,
                IEnumerable<dynamic> item_barcode,
                IEnumerable<dynamic> item_prices,
                IEnumerable<dynamic> item_warehouses_stock_data,
                IEnumerable<dynamic> item_bpcatalog,
                IEnumerable<string> item_itemgroup,
                IEnumerable<string> item_priceslist,
                IEnumerable<dynamic> item_specialprices_data,
                IEnumerable<dynamic> item_CalcPrice,
                IEnumerable<dynamic> item_CalcPrice_items
        ) BuildItemProjection(
            XElement item,
            IEnumerable<XElement> item_udf_group,
            IEnumerable<XElement> item_bpcatalog_group,
            IEnumerable<XElement> special_price_group,
            IEnumerable<XElement> calcprice_group,
            IEnumerable<XElement> lcalcprice_group,
            List<XElement> lstPriceListData,
            List<XElement> lstWarehouseData,
            List<XElement> lstXItemGroups,
            List<XElement> lstXChangedPrices,
            string sPriceListName,
            string sPriceListNumber)
        {
            // Keeps only the direct children that have no child elements, so nested collections
            // such as ItemPrices are left out of the plain field list.
            var item_fields = item.Elements().Where(@field => (@field.Elements() == null ? false : @field.Elements().Count() == 0));
            // Take(1) keeps only the first group, and within it only children whose names start
            // with "U_"; an empty group gives an empty sequence.
            var item_udf = item_udf_group.Select(udf => new { data = udf.Elements().Where(@field => @field.Name.ToString().StartsWith("U_")) }).Take(1);
            // A missing Barcode or FreeText child yields a null element in that slot rather than
            // skipping the entry.
            var item_barcode = item.Elements("ItemBarCodeCollection")?.Select(barcode => new { code = barcode.Element("Barcode"), notes = barcode.Element("FreeText") });
            // A GroupJoin yields one entry per price list even when the item has no price for it.
            // For example, with lists 1 and 2 and an item price only for list 1, list 2 still
            // appears with an empty Price sequence.
            var item_prices = ((item.Elements("ItemPrices") == null || lstPriceListData == null) ? null : lstPriceListData.GroupJoin(item.Elements("ItemPrices"),
                price_list => price_list.Element("PriceListNo").Value,
                price => price.Element("PriceList").Value,
                (price_list, price_group) => new
                {
                    PriceList = price_list.Element("PriceListNo"),
                    PriceListName = price_list.Element("PriceListName"),
                    Price = price_group.Where(price => price.Element("PriceList").Value == price_list.Element("PriceListNo").Value).Select(price => price.Element("Price")).Take(1)
                }));
            // An inner join keeps only warehouses present in both sources, taking stock from the
            // item and the name from the list; a code repeated in the list repeats the row.
            var item_warehouses_stock_data = ((item.Elements("ItemWarehouseInfoCollection") == null || lstWarehouseData == null) ? null : item.Elements("ItemWarehouseInfoCollection").
                Join(lstWarehouseData, warehouse => warehouse.Element("WarehouseCode").Value, warehouse_list => warehouse_list.Element("WarehouseCode").Value, (warehouse, warehouse_list) => new
                {
                    Warehouse = warehouse.Element("WarehouseCode"),
                    WarehouseName = warehouse_list.Element("WarehouseName"),
                    WarehouseStock = warehouse.Element("InStock")
                }));
            var item_bpcatalog = item_bpcatalog_group.Select(bpcatalog => new
            {
                business_partner_num = bpcatalog.Element("CardCode"),
                catalog_num = bpcatalog.Element("Substitute").Value
            });
            // Matches the item's ItemsGroupCode against each group's Number and yields the
            // matching group names.
            var item_itemgroup = lstXItemGroups.Where(itemgroup => item.Element("ItemsGroupCode").Value == itemgroup.Element("Number").Value).Select(itemgroup => itemgroup.Element("GroupName").Value);

            // "Last Purchase Price" and "Last Evaluated Price" read from the changed-price rows
            // with the same ItemCode. Any other name reads the item's own ItemPrices whose
            // PriceList equals sPriceListNumber, e.g. number "2" gives the Price values of list 2.
            // This result is null whenever lstXChangedPrices is null, even for ordinary lists.
            var item_priceslist = ((lstXChangedPrices == null) ? null : ((sPriceListName == "Last Purchase Price") ? lstXChangedPrices.Where(price => price.Element("ItemCode").Value == item.Element("ItemCode").Value).Select(price => price.Element("LastPurchasePrice").Value) : ((sPriceListName == "Last Evaluated Price") ? lstXChangedPrices.Where(price => price.Element("ItemCode").Value == item.Element("ItemCode").Value).Select(price => price.Element("LastEvaluatedPrice").Value) : (((sPriceListName == null || sPriceListNumber == null) || item.Elements("ItemPrices") == null) ? null : item.Elements("ItemPrices").Where(price => price.Element("PriceList").Value == sPriceListNumber).Select(price => price.Element("Price").Value)))));
            // Count() enumerates the group once more here just to decide between null and a
            // projection.
            var item_specialprices_data = ((special_price_group == null || special_price_group.Count() < 1) ? null : special_price_group.Select(specialprice_set => new
            {
                CardCode = specialprice_set.Element("CardCode").Value,
                Price = specialprice_set.Element("Price").Value,
                Currency = specialprice_set.Element("Currency").Value,
                Discount = specialprice_set.Element("Discount").Value,
                DiscountedPrice = specialprice_set.Element("DiscountedPrice").Value
            }));
            var item_CalcPrice = ((calcprice_group == null || calcprice_group.Count() < 1) ? null : calcprice_group.Select(CalcPrice_set => new
            {
                CalcPrice = CalcPrice_set.Element("CalcPrice").Value
            }));
            // Uses the same shape as item_CalcPrice but reads from lcalcprice_group.
            var item_CalcPrice_items = ((lcalcprice_group == null || lcalcprice_group.Count() < 1) ? null : lcalcprice_group.Select(CalcPrice_set => new
            {
                CalcPrice = CalcPrice_set.Element("CalcPrice").Value
            }));

            // The leaf-field sequence fills the tuple slot named item.
            return (item_fields, item_udf, item_barcode, item_prices, item_warehouses_stock_data, item_bpcatalog, item_itemgroup, item_priceslist, item_specialprices_data, item_CalcPrice, item_CalcPrice_items);
        }
    }
}
