/*
 * Drives ImportTransactions in inventory mode against a _standIn built from the Data JSON and
 * checks the Item nodes of the XML response. Each test connects the plugin to localhost at
 * _standIn's Port, sometimes with a page size of two. It then calls Import with name/value pairs.
 * Rows flattens the response into one slash-joined string per Item, so a whole result fits in one
 * assertion. Dispose disconnects the plugin and then disposes _standIn.
 */
using System;
using System.Linq;
using System.Xml;
using System.Xml.XPath;
using Xunit;

namespace Obdalia.Int.Platform.BSPSAPB1SL.Tests
{
    /// <summary>ImportTransactions in inventory mode: the inventory report and the item catalog.</summary>
    public class InventoryTests : IDisposable
    {
        /// <summary>
        /// The fixture has four items across two warehouses. A100 has stock in both, B100 only in
        /// 01, F100 is frozen and stocked only in 02, and G100 has no warehouse rows, prices or
        /// name. A100 and F100 carry U_TRC_ItemMasterUDF "Y", B100 has "N" and G100 has none. C100
        /// has one special price and one OSCN substitute, both for A100.
        /// </summary>
        private const string Data = @"{ ""CompanyDB"": ""SBODEMO"", ""Users"": { ""manager"": ""1234"" }, ""CompanyInfo"": { ""Version"": ""1000190"" },
  ""Entities"": {
    ""BusinessPartners"": [ { ""CardCode"": ""C100"", ""CardName"": ""Acme"", ""CardType"": ""cCustomer"", ""PriceListNum"": 2 } ],
    ""ItemGroups"": [ { ""Number"": 101, ""GroupName"": ""Hardware"" }, { ""Number"": 102, ""GroupName"": ""Bearings"" } ],
    ""PriceLists"": [ { ""PriceListNo"": 1, ""PriceListName"": ""Base"" }, { ""PriceListNo"": 2, ""PriceListName"": ""Retail"" } ],
    ""Warehouses"": [ { ""WarehouseCode"": ""01"", ""WarehouseName"": ""Main"", ""Inactive"": ""tNO"", ""DropShip"": ""tNO"" },
                     { ""WarehouseCode"": ""02"", ""WarehouseName"": ""East"", ""Inactive"": ""tNO"", ""DropShip"": ""tNO"" } ],
    ""Items"": [
      { ""ItemCode"": ""A100"", ""ItemName"": ""Anchor bolt"", ""ItemsGroupCode"": 101, ""InventoryItem"": ""tYES"", ""Frozen"": ""tNO"", ""U_TRC_ItemMasterUDF"": ""Y"", ""UpdateDate"": ""2026-11-30"", ""UpdateTime"": ""09:00:00"",
        ""LastPurchasePrice"": 3.5, ""QuantityOnStock"": 14, ""ItemBarCodeCollection"": [ { ""Barcode"": ""0001001"", ""FreeText"": ""each"" } ],
        ""ItemPrices"": [ { ""PriceList"": 1, ""Price"": 4.0 }, { ""PriceList"": 2, ""Price"": 5.5 } ],
        ""ItemWarehouseInfoCollection"": [ { ""WarehouseCode"": ""01"", ""InStock"": 10, ""Committed"": 3, ""Ordered"": 5 }, { ""WarehouseCode"": ""02"", ""InStock"": 4 } ] },
      { ""ItemCode"": ""B100"", ""ItemName"": ""Bearing"", ""ItemsGroupCode"": 102, ""InventoryItem"": ""tYES"", ""Frozen"": ""tNO"", ""U_TRC_ItemMasterUDF"": ""N"", ""CreateDate"": ""2026-10-01"", ""CreateTime"": ""08:00:00"",
        ""LastPurchasePrice"": 6.0, ""ItemBarCodeCollection"": [], ""ItemPrices"": [ { ""PriceList"": 2, ""Price"": 8.25 } ],
        ""ItemWarehouseInfoCollection"": [ { ""WarehouseCode"": ""01"", ""InStock"": 2, ""Committed"": 1 } ] },
      { ""ItemCode"": ""F100"", ""ItemName"": ""Flange"", ""ItemsGroupCode"": 101, ""InventoryItem"": ""tYES"", ""Frozen"": ""tYES"", ""U_TRC_ItemMasterUDF"": ""Y"", ""UpdateDate"": ""2015-01-05"", ""UpdateTime"": ""09:00:00"",
        ""LastPurchasePrice"": 2.0, ""ItemBarCodeCollection"": [], ""ItemPrices"": [], ""ItemWarehouseInfoCollection"": [ { ""WarehouseCode"": ""02"", ""InStock"": 7 } ] },
      { ""ItemCode"": ""G100"", ""ItemsGroupCode"": 101, ""InventoryItem"": ""tYES"", ""Frozen"": ""tNO"", ""CreateDate"": ""2026-11-01"", ""CreateTime"": ""08:00:00"" } ],
    ""SpecialPrices"": [ { ""CardCode"": ""C100"", ""ItemCode"": ""A100"", ""Price"": 4.8, ""DiscountPercent"": 10 } ] },
  ""Tables"": {
    ""OSCN"": [ { ""CardCode"": ""C100"", ""ItemCode"": ""A100"", ""Substitute"": ""ACME-A1"" } ],
    ""OINM"": [ { ""ItemCode"": ""A100"", ""TransNum"": 11, ""OpenQty"": 10, ""OpenValue"": 30 }, { ""ItemCode"": ""A100"", ""TransNum"": 12, ""OpenQty"": 4, ""OpenValue"": 16 } ] } }";

        /// <summary>
        /// Built from Data for each test instance; the plugin reaches it through its Port.
        /// </summary>
        private readonly StandIn _standIn = new StandIn(Data);
        private readonly BSPSAPB1SL _plugin = new BSPSAPB1SL();

        /// <summary>
        /// Disconnects the plugin before disposing _standIn, the object whose port the plugin was
        /// connected to.
        /// </summary>
        public void Dispose()
        {
            _plugin.Disconnect();
            _standIn.Dispose();
        }

        /// <summary>
        /// Sends an "Inventory" request built from alternating names and values, as in
        /// Import("InventoryType", "Catalog", ...), and returns the plugin's XML response.
        /// </summary>
        private XmlNode Import(params string[] nameValues)
        {
            return _plugin.ImportTransactions(Host.Request("Inventory", nameValues));
        }

        /// <summary>One line per Item: the values of the XPath expressions, joined by '/' (several nodes by '+').</summary>
        private static string[] Rows(XmlNode response, params string[] fields)
        {
            // A path field evaluates to a node iterator, and its values are joined by '+'. B100's
            // two PriceList nodes, one without a price, therefore give "+8.25". A concat(...)
            // field evaluates to a string, which is evaluated again and cast. An absent node gives
            // an empty string, which still keeps its slot between the slashes.
            return response.SelectNodes("//Item").Cast<XmlNode>().Select(i => string.Join("/", fields.Select(f =>
                i.CreateNavigator().Evaluate(f) is XPathNodeIterator nodes ? string.Join("+", nodes.Cast<XPathNavigator>().Select(n => n.Value)) : (string)i.CreateNavigator().Evaluate(f)))).ToArray();
        }

        [Fact]
        public void InventoryReportGivesQuantitiesAndPricesPerItemAndWarehouse()
        {
            _plugin.Connect(ConnectTests.ConnectRequest("localhost:" + _standIn.Port));
            var response = Import("InventoryType", "Inventory Report", "PriceSource", "Retail", "FilterBySQLForInventoryReport", "true",
                "ItemGroups", "Hardware;Bearings", "WarehousesOrLocations", "01;02", "ActiveInactive", "Active",
                "AdditionalItemAndPricingData", "true", "PriceLists", "Base;Retail", "IncludeSpecialPricing", "true", "SpecialPricingBP", "C100");
            Assert.Equal("Inventory Report", response.SelectSingleNode("ResponseStatus/Status/@TransactionType").Value);
            // Available matches InStock less Committed plus Ordered: 10 - 3 + 5 = 12 for A100 in
            // 01. Total is InStock times the Retail price: 10 × 5.50 = 55.00. A warehouse row
            // without Committed or Ordered reports 0 for both, as A100 in 02 does. F100 is frozen
            // and G100 has no warehouse rows, so neither appears.
            Assert.Equal(new[] { "A100/01/10/3/5/12/5.50/55.00", "A100/02/4/0/0/4/5.50/22.00", "B100/01/2/1/0/1/8.25/16.50" },
                Rows(response, "ItemCode", "WhsCode", "InStock", "Committed", "Ordered", "Available", "ItemPrice", "Total"));
            // The same item values repeat on each of A100's warehouse rows. 4.32 is A100's special
            // price 4.8 less its 10 percent discount. B100 has no special price and shows its
            // Retail price 8.25. It also has no Base price, which is why its first price value is
            // empty.
            Assert.Equal(new[] { "4+5.5/ACME-A1/0001001/4.32", "4+5.5/ACME-A1/0001001/4.32", "+8.25///8.25" },
                Rows(response, "PriceLists/PriceList/Price", "BPCatalogNums/BPCatalogNum/SubCatNum", "BarCodes/BarCode/Code", "SpecialPrices/SpecialPrice/DiscountedPrice"));
        }

        [Fact]
        public void CatalogGivesTheReportAndCalculatedPricesPerItem()
        {
            // The items are read in pages of two; A100, B100 and G100 match.
            _plugin.Connect(ConnectTests.ConnectRequest("localhost:" + _standIn.Port, "1234", "OdataPageSize", "2"));
            var response = Import("InventoryType", "Catalog", "PriceSource", "Last Purchase Price", "FilterBySQLForInventoryReport", "true",
                "ItemGroups", "Hardware;Bearings", "ActiveInactive", "Active", "AvailableForTrc", "true",
                "AdditionalItemAndPricingData", "true", "PriceLists", "Retail");
            Assert.Equal("Catalog", response.SelectSingleNode("ResponseStatus/Status/@TransactionType").Value);
            // Of the active items only A100 carries U_TRC_ItemMasterUDF "Y", so it alone is
            // returned when AvailableForTrc is set. Only Retail was asked for, so its PriceLists
            // hold one entry.
            Assert.Equal(new[] { "A100/Hardware/14/3.5/4/3/Retail:5.5/0001001/ACME-A1" },
                Rows(response, "ItemCode", "ItemsGroupName", "QuantityOnStock", "LastPurchasePrice", "FirstCalcPrice", "LastCalcPrice",
                    "concat(PriceLists/PriceList/PriceListName, ':', PriceLists/PriceList/Price)", "BarCodes/BarCode/Code", "BPCatalogNums/BPCatalogNum/SubCatNum"));
        }

        /// <summary>
        /// Most cases run with both values of sqlFilter and expect identical rows from either path.
        /// Without ActiveInactive the frozen F100 is included. SumQty merges A100's warehouses into
        /// "01,02": InStock 10 + 4 = 14, Available 12 + 4 = 16 and Total 14 × 3.50 = 49.00.
        /// </summary>
        [Theory]
        [InlineData(false, "SumQty", "True", "A100/01,02/14/16/3.50/49.00", "B100/01/2/1/6.00/12.00", "F100/02/7/7/2.00/14.00")]
        [InlineData(true, "SumQty", "True", "A100/01,02/14/16/3.50/49.00", "B100/01/2/1/6.00/12.00", "F100/02/7/7/2.00/14.00")]
        [InlineData(false, "ActiveInactive", "Inactive", "F100/02/7/7/2.00/14.00")]
        [InlineData(true, "ActiveInactive", "Inactive", "F100/02/7/7/2.00/14.00")]
        [InlineData(false, "AvailableForTrc", "true", "A100/01/10/12/3.50/35.00", "A100/02/4/4/3.50/14.00", "F100/02/7/7/2.00/14.00")]
        [InlineData(true, "AvailableForTrc", "true", "A100/01/10/12/3.50/35.00", "A100/02/4/4/3.50/14.00", "F100/02/7/7/2.00/14.00")]
        [InlineData(true, "Interval", "3650", "A100/01/10/12/3.50/35.00", "A100/02/4/4/3.50/14.00", "B100/01/2/1/6.00/12.00")]
        [InlineData(false, "IncludeSpecialPricing", "true", "A100/01/10/12/3.50/35.00/C100:4.32", "A100/02/4/4/3.50/14.00/C100:4.32",
            "B100/01/2/1/6.00/12.00/C100:8.25", "F100/02/7/7/2.00/14.00/C100:0.00")]
        public void InventoryReportFilters(bool sqlFilter, string name, string value, params string[] expected)
        {
            // The SQL filter reads the report query in pages of two rows.
            _plugin.Connect(ConnectTests.ConnectRequest("localhost:" + _standIn.Port, "1234", "OdataPageSize", "2"));
            // With PriceSource "Last Purchase Price", ItemPrice is the item's LastPurchasePrice
            // and Total is InStock times it. For A100 in 01 that is 10 × 3.50 = 35.00, and for
            // B100 it is 2 × 6.00 = 12.00.
            var response = Import("InventoryType", "Inventory Report", "PriceSource", "Last Purchase Price",
                "FilterBySQLForInventoryReport", sqlFilter.ToString(), name, value);
            // An item without special prices makes the concat give ":", leaving a trailing "/:".
            // TrimEnd strips it so the expected rows can omit that column.
            Assert.Equal(expected, Rows(response, "ItemCode", "WhsCode", "InStock", "Available", "ItemPrice", "Total",
                "concat(SpecialPrices/SpecialPrice/CardCode, ':', SpecialPrices/SpecialPrice/DiscountedPrice)").Select(r => r.TrimEnd('/', ':')).ToArray());
        }

        [Fact]
        public void InventoryReportBySyncFlagGivesNoRowWhenNoItemIsFlagged()
        {
            var sl = new ServiceLayerClient(_standIn.Port);
            // A100 and F100 are set to "N" before connecting. B100 is already "N" and G100 has no
            // flag, so no item is left flagged.
            foreach (var item in new[] { "A100", "F100" }) sl.Send("Items('" + item + "')", "PATCH", "{ \"U_TRC_ItemMasterUDF\": \"N\" }");
            _plugin.Connect(ConnectTests.ConnectRequest("localhost:" + _standIn.Port));
            var response = Import("InventoryType", "Inventory Report", "PriceSource", "Last Purchase Price", "FilterBySQLForInventoryReport", "false", "AvailableForTrc", "true");
            // An empty report still answers with the Inventory Report status rather than an error.
            Assert.Equal("Inventory Report", response.SelectSingleNode("ResponseStatus/Status/@TransactionType").Value);
            Assert.Empty(Rows(response, "ItemCode"));
        }

        [Fact]
        public void CatalogByLocationWithoutConfiguredLocationsGivesTheItems()
        {
            _plugin.Connect(ConnectTests.ConnectRequest("localhost:" + _standIn.Port));
            var response = Import("InventoryType", "Catalog", "PriceSource", "Last Purchase Price", "SearchMethod", "By Location");
            Assert.Equal("Catalog", response.SelectSingleNode("ResponseStatus/Status/@TransactionType").Value);
            // No WarehousesOrLocations are given, yet the catalog lists all four items, including
            // the frozen F100 and G100, which has no warehouse rows.
            Assert.Equal(new[] { "A100", "B100", "F100", "G100" }, Rows(response, "ItemCode"));
        }

        [Fact]
        public void SpecialPricingForAPartnerThatSapDoesNotHoldIsRefused()
        {
            _plugin.Connect(ConnectTests.ConnectRequest("localhost:" + _standIn.Port));
            // C999 is not among Data's business partners, so the import throws, and the assertion
            // pins the exact message text.
            var ex = Assert.ThrowsAny<Exception>(() => Import("InventoryType", "Catalog", "IncludeSpecialPricing", "true", "SpecialPricingBP", "C999"));
            Assert.Equal("There's invalid Business Partners in 'Special Pricing Business Patners'.", ex.Message);
        }
    }
}
