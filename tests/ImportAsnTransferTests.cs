/*
 * Runs the plug-in's ImportTransactions for deliveries, stock transfer requests, a transfer draft
 * and transfer pick lists, against a StandIn seeded with Data. xUnit builds a new instance for
 * every test, so each test gets a fresh StandIn and a plug-in connected to its port, and Dispose
 * tears both down afterwards. Each test builds one request: optional Configuration parameters,
 * then a single TransactionKey parameter whose Values hold type/key pairs. It then reads the XML
 * response with XPath. In the expected values, the leading number of a key matches the position in
 * Data of the record it returns.
 */
using System;
using System.Linq;
using System.Xml;
using Xunit;

namespace Obdalia.Int.Platform.BSPSAPB1SL.Tests
{
    /// <summary>ImportTransactions of deliveries (Advance Ship Notice) and stock transfer requests with their pick lists.</summary>
    public class ImportAsnTransferTests : IDisposable
    {
        /// <summary>
        /// Seeded records: one customer with SHIP and BILL addresses, sales kits K100 (A100 plus
        /// B100) and K200 (A100), three deliveries with packages, two transfer requests, one
        /// transfer draft and two pick lists. The Tables rows tie batch BT-7 (quantity 2) to B100
        /// of delivery 1, and tie pick list rows to bin 01-A-1.
        /// </summary>
        private const string Data = @"{ ""CompanyDB"": ""SBODEMO"", ""Users"": { ""manager"": ""1234"" },
  ""AdminInfo"": { ""CompanyName"": ""Demo Inc"" },
  ""Entities"": {
    ""BusinessPartners"": [ { ""CardCode"": ""C100"", ""CardName"": ""Acme"", ""CardType"": ""cCustomer"", ""ShipToDefault"": ""SHIP"", ""BilltoDefault"": ""BILL"",
      ""BPAddresses"": [ { ""AddressName"": ""SHIP"", ""AddressType"": ""bo_ShipTo"", ""Street"": ""5 Dock Rd"", ""StreetNo"": """", ""State"": ""NJ"" },
                         { ""AddressName"": ""BILL"", ""AddressType"": ""bo_BillTo"", ""Street"": ""1 Main St"", ""StreetNo"": """", ""State"": ""MA"" } ] } ],
    ""Items"": [ { ""ItemCode"": ""A100"", ""ItemWarehouseInfoCollection"": [ { ""WarehouseCode"": ""01"" } ] }, { ""ItemCode"": ""B100"", ""ItemWarehouseInfoCollection"": [ { ""WarehouseCode"": ""01"" } ] },
      { ""ItemCode"": ""K100"" }, { ""ItemCode"": ""K200"" } ],
    ""ProductTrees"": [ { ""TreeCode"": ""K100"", ""TreeType"": ""iSalesTree"", ""Quantity"": 1, ""ProductTreeLines"": [ { ""ItemCode"": ""A100"", ""Quantity"": 1, ""Warehouse"": ""01"" },
        { ""ItemCode"": ""B100"", ""Quantity"": 1, ""Warehouse"": ""01"" } ] },
      { ""TreeCode"": ""K200"", ""TreeType"": ""iSalesTree"", ""Quantity"": 1, ""ProductTreeLines"": [ { ""ItemCode"": ""A100"", ""Quantity"": 1, ""Warehouse"": ""01"" } ] } ],
    ""PriceLists"": [ { ""PriceListNo"": 1, ""PriceListName"": ""Retail"" } ],
    ""SalesPersons"": [ { ""SalesEmployeeCode"": 3, ""SalesEmployeeName"": ""Dana Ortiz"" } ],
    ""Orders"": [ { ""CardCode"": ""C100"", ""DocumentLines"": [ { ""ItemCode"": ""A100"", ""Quantity"": 3 }, { ""ItemCode"": ""B100"", ""Quantity"": 2 } ] } ],
    ""DeliveryNotes"": [ { ""CardCode"": ""C100"", ""DocDate"": ""2026-12-05"", ""ShipToCode"": ""SHIP"", ""PayToCode"": ""BILL"", ""U_TRC_ASNT"": ""SOIP"",
      ""AddressExtension"": { ""ShipToStreet"": ""5 Dock Rd"", ""BillToStreet"": ""1 Main St"" },
      ""DocumentLines"": [
        { ""ItemCode"": ""A100"", ""Quantity"": 3, ""WarehouseCode"": ""01"", ""Weight1"": 3, ""Volume"": 1, ""BaseType"": 17, ""BaseEntry"": 1, ""BaseLine"": 0 },
        { ""ItemCode"": ""B100"", ""Quantity"": 2, ""WarehouseCode"": ""01"", ""Weight1"": 2, ""Volume"": 1, ""BaseType"": 17, ""BaseEntry"": 1, ""BaseLine"": 1 } ],
      ""DocumentPackages"": [
        { ""Number"": 1, ""U_TRC_PalletID"": ""P1"", ""DocumentPackageItems"": [ { ""PackageNumber"": 1, ""ItemCode"": ""A100"", ""Quantity"": 3 } ] },
        { ""Number"": 2, ""U_TRC_PalletID"": ""P2"", ""DocumentPackageItems"": [ { ""PackageNumber"": 2, ""ItemCode"": ""B100"", ""Quantity"": 2 } ] } ] },
      { ""CardCode"": ""C100"", ""DocDate"": ""2026-12-05"", ""ShipToCode"": ""SHIP"", ""PayToCode"": ""BILL"", ""AddressExtension"": { },
        ""DocumentLines"": [ { ""ItemCode"": ""A100"", ""Quantity"": 3, ""WarehouseCode"": ""01"", ""Weight1"": 3, ""Volume"": 1, ""BaseType"": 17, ""BaseEntry"": 1, ""BaseLine"": 0 },
          { ""ItemCode"": ""B100"", ""Quantity"": 2, ""WarehouseCode"": ""01"", ""Weight1"": 2, ""Volume"": 1, ""BaseType"": 17, ""BaseEntry"": 1, ""BaseLine"": 1 } ],
        ""DocumentPackages"": [ { ""Number"": 1, ""DocumentPackageItems"": [ { ""PackageNumber"": 1, ""ItemCode"": ""A100"", ""Quantity"": 3 }, { ""PackageNumber"": 1, ""ItemCode"": ""B100"", ""Quantity"": 2 } ] } ] },
      { ""CardCode"": ""C100"", ""DocDate"": ""2026-12-06"", ""ShipToCode"": ""SHIP"", ""PayToCode"": ""BILL"", ""AddressExtension"": { },
        ""DocumentLines"": [ { ""ItemCode"": ""K100"", ""Quantity"": 1, ""TreeType"": ""iSalesTree"", ""WarehouseCode"": ""01"", ""Weight1"": 0, ""Volume"": 0, ""BaseType"": -1 },
          { ""ItemCode"": ""A100"", ""Quantity"": 1, ""TreeType"": ""iIngredient"", ""WarehouseCode"": ""01"", ""Weight1"": 1, ""Volume"": 1, ""BaseType"": -1 },
          { ""ItemCode"": ""B100"", ""Quantity"": 1, ""TreeType"": ""iIngredient"", ""WarehouseCode"": ""01"", ""Weight1"": 1, ""Volume"": 1, ""BaseType"": -1 },
          { ""ItemCode"": ""K200"", ""Quantity"": 1, ""TreeType"": ""iSalesTree"", ""WarehouseCode"": ""01"", ""Weight1"": 0, ""Volume"": 0, ""BaseType"": -1 },
          { ""ItemCode"": ""A100"", ""Quantity"": 1, ""TreeType"": ""iIngredient"", ""WarehouseCode"": ""01"", ""Weight1"": 1, ""Volume"": 1, ""BaseType"": -1 } ],
        ""DocumentPackages"": [ { ""Number"": 1, ""DocumentPackageItems"": [ { ""PackageNumber"": 1, ""ItemCode"": ""A100"", ""Quantity"": 1 }, { ""PackageNumber"": 1, ""ItemCode"": ""B100"", ""Quantity"": 1 } ] },
          { ""Number"": 2, ""DocumentPackageItems"": [ { ""PackageNumber"": 2, ""ItemCode"": ""A100"", ""Quantity"": 1 } ] } ] } ],
    ""InventoryTransferRequests"": [ { ""DocDate"": ""2026-12-07"", ""CardCode"": ""C100"", ""PriceList"": 1, ""SalesPersonCode"": 3,
      ""StockTransferLines"": [ { ""ItemCode"": ""A100"", ""Quantity"": 8 }, { ""ItemCode"": ""B100"", ""Quantity"": 2 } ] },
      { ""DocDate"": ""2026-12-08"", ""CardCode"": ""C100"", ""PriceList"": 1, ""SalesPersonCode"": 3, ""StockTransferLines"": [ { ""ItemCode"": ""A100"", ""Quantity"": 4 } ] } ],
    ""Drafts"": [ { ""DocObjectCode"": ""1250000001"", ""DocDate"": ""2026-12-08"", ""CardCode"": ""C100"", ""PriceList"": 1, ""SalesPersonCode"": 3,
      ""StockTransferLines"": [ { ""ItemCode"": ""B100"", ""Quantity"": 1 } ] } ],
    ""PickLists"": [ { ""Absoluteentry"": 1, ""Name"": ""picker1"", ""Status"": ""ps_Released"",
      ""PickListsLines"": [ { ""LineNumber"": 0, ""OrderEntry"": 1, ""OrderRowID"": 0, ""BaseObjectType"": 1250000001, ""ReleasedQuantity"": 8, ""PickedQuantity"": 5 } ] },
      { ""Absoluteentry"": 2, ""PickListsLines"": [ { ""LineNumber"": 0, ""OrderEntry"": 2, ""OrderRowID"": 0 }, { ""LineNumber"": 1, ""OrderEntry"": 1, ""OrderRowID"": 0 } ] } ] },
  ""Tables"": {
    ""OITL"": [ { ""LogEntry"": 1, ""DocEntry"": 1, ""DocType"": 15, ""ItemCode"": ""B100"", ""StockEff"": 1 } ],
    ""ITL1"": [ { ""LogEntry"": 1, ""ItemCode"": ""B100"", ""MdAbsEntry"": 1, ""SysNumber"": 1, ""Quantity"": 2 } ],
    ""OBTN"": [ { ""AbsEntry"": 1, ""ItemCode"": ""B100"", ""DistNumber"": ""BT-7"", ""SysNumber"": 1 } ],
    ""OBIN"": [ { ""AbsEntry"": 1, ""BinCode"": ""01-A-1"", ""WhsCode"": ""01"" } ],
    ""OIBQ"": [ { ""BinAbs"": 1, ""ItemCode"": ""A100"", ""OnHandQty"": 50 } ],
    ""PKL2"": [ { ""AbsEntry"": 1, ""PickEntry"": 0, ""ItemCode"": ""A100"", ""BinAbs"": 1, ""SnBEntry"": 0, ""RelQtty"": 8, ""PickQtty"": 5 },
      { ""AbsEntry"": 2, ""PickEntry"": 0, ""ItemCode"": ""A100"", ""BinAbs"": 1, ""SnBEntry"": 0, ""PickQtty"": 1 },
      { ""AbsEntry"": 2, ""PickEntry"": 1, ""ItemCode"": ""A100"", ""BinAbs"": 1, ""SnBEntry"": 0, ""PickQtty"": 3 } ] } }";

        /// <summary>
        /// Field initializers run before the constructor body, so Port is already known when the
        /// constructor connects.
        /// </summary>
        private readonly StandIn _standIn = new StandIn(Data);
        private readonly BSPSAPB1SL _plugin = new BSPSAPB1SL();

        public ImportAsnTransferTests()
        {
            // Connects with the stock ConnectTests request pointed at this instance's port, so
            // every test starts with a connected plug-in.
            _plugin.Connect(ConnectTests.ConnectRequest("localhost:" + _standIn.Port));
        }

        public void Dispose()
        {
            // Disconnects while the StandIn is still listening, and only then disposes it.
            _plugin.Disconnect();
            _standIn.Dispose();
        }

        /// <summary>Imports the keys (type, key pairs), with settings of Type Configuration ahead of them.</summary>
        private XmlNode Import(string[] keys, params string[] settings)
        {
            // Builds the same request shape as Host.Request, but also adds the TransactionKey
            // parameter with a nested Values list.
            var doc = new XmlDocument();
            var parameters = doc.AppendChild(doc.CreateElement("Request")).AppendChild(doc.CreateElement("Parameters"));
            // Settings come as name/value pairs. An odd trailing entry is dropped because the loop
            // needs both i and i+1.
            for (int i = 0; i + 1 < settings.Length; i += 2)
            {
                var p = (XmlElement)parameters.AppendChild(doc.CreateElement("Parameter"));
                p.SetAttribute("Name", settings[i]);
                p.SetAttribute("Type", "Configuration");
                p.InnerText = settings[i + 1];
            }
            var key = (XmlElement)parameters.AppendChild(doc.CreateElement("Parameter"));
            key.SetAttribute("Name", "TransactionKey");
            key.SetAttribute("Type", "Transaction");
            // Key values go under a Values element of the one TransactionKey parameter, each Value
            // tagged with its transaction type.
            var values = key.AppendChild(doc.CreateElement("Values"));
            for (int i = 0; i + 1 < keys.Length; i += 2)
            {
                var v = (XmlElement)values.AppendChild(doc.CreateElement("Value"));
                v.SetAttribute("Type", keys[i]);
                v.InnerText = keys[i + 1];
            }
            // The response is the only thing returned. The request document itself is not kept.
            return _plugin.ImportTransactions(doc.DocumentElement);
        }

        private static string[] Values(XmlNode node, string xpath)
        {
            // Returns the InnerText of every match in document order, so array assertions also
            // check ordering.
            return node.SelectNodes(xpath).Cast<XmlNode>().Select(n => n.InnerText).ToArray();
        }

        [Fact]
        public void DeliveryComesBackAsAnAdvanceShipNoticeWithItsPackagesAddressesAndLot()
        {
            // Two keys of different types in one request. The second key asks for the Alternate
            // form of the same delivery 1.
            var response = Import(new[] { "Delivery", "1-ASN", "Delivery-Alternate", "1-ASN-ALT" });
            // The Alternate type shows up in the root element name as the suffix -Alternate.
            Assert.NotNull(response.SelectSingleNode("//Transaction[@TransactionKey='1-ASN-ALT']/AdvanceShipNoticeSOIP-Alternate/Shipment/Order/Item"));
            // No ASNTypeOnImport setting is passed here. The SOIP layout expected for 1-ASN
            // matches the U_TRC_ASNT value stored on delivery 1.
            var order = response.SelectSingleNode("//Transaction[@TransactionKey='1-ASN']/AdvanceShipNoticeSOIP/Shipment/Order");
            Assert.Equal(new[] { "A100", "B100" }, Values(order, "Item/ItemCode"));
            // Package numbers come from DocumentPackages: A100 sits in package 1 and B100 in
            // package 2.
            Assert.Equal(new[] { "1", "2" }, Values(order, "Item/Pack/PackageNum"));
            Assert.Equal(new[] { "3", "2" }, Values(order, "Item/OrderedQuantity"));
            // Trace: OITL log 1 points at B100, ITL1 log 1 gives SysNumber 1 with quantity 2, and
            // OBTN SysNumber 1 is BT-7. Only B100 gets a Lot.
            Assert.Equal(new[] { "BT-7" }, Values(order, "Item[ItemCode='B100']/Lot/BatchNumber"));
            Assert.Equal(new[] { "2" }, Values(order, "Item[ItemCode='B100']/Lot/Quantity"));
            Assert.Equal("SHIP", order.SelectSingleNode("ShipToAddress/AddressName").InnerText);
            Assert.Equal("BILL", order.SelectSingleNode("BillToAddress/AddressName").InnerText);
            Assert.Equal("C100", order.SelectSingleNode("ShipFromAddress/CardCode").InnerText);
            // One status per key, in the same order as the keys in the request.
            Assert.Equal(new[] { "1-ASN", "1-ASN-ALT" }, Values(response, "ResponseStatus/Status/@TransactionKey"));
        }

        [Fact]
        public void TransferRequestAndItsDraftComeBackWithLinesPriceListAndSalesPerson()
        {
            // Both keys use the same type. The Draft in the second key is expected to select the
            // Drafts entry rather than a transfer request.
            var response = Import(new[] { "Warehouse Stock Transfer Shipment Advice", "1-TR", "Warehouse Stock Transfer Shipment Advice", "1-Draft-TR" });
            // Trace: request 1 has PriceList 1, which resolves to the name Retail. SalesPersonCode
            // 3 resolves to the sales employee's name, not the number.
            var request = response.SelectSingleNode("//Transaction[@TransactionKey='1-TR']/WarehouseStockTransferShipmentAdvice/WarehouseStockTransferShipmentAdvice");
            Assert.Equal("Retail", request.SelectSingleNode("Header/PriceList").InnerText);
            Assert.Equal("Dana Ortiz", request.SelectSingleNode("Header/SalesPersonCode").InnerText);
            Assert.Equal(new[] { "A100", "B100" }, Values(request, "Lines/Line/ItemCode"));
            // Header/.. finds the parent of Header wherever it sits, so the test does not fix the
            // draft's root element names.
            var draft = response.SelectSingleNode("//Transaction[@TransactionKey='1-Draft-TR']//Header/..");
            Assert.Equal("Dana Ortiz", draft.SelectSingleNode("Header/SalesPersonCode").InnerText);
            Assert.Equal(new[] { "B100" }, Values(draft, "Lines/Line/ItemCode"));
        }

        [Fact]
        public void TransferPickListComesBackWithThePickedLinesOfItsRequestsAndTheirBins()
        {
            // Pick list 1 covers one line of request 1. Pick list 2 covers lines from requests 2
            // and 1.
            var response = Import(new[] { "Warehouse Stock Transfer Shipment Advice - Pick List", "1-TR-PT", "Warehouse Stock Transfer Shipment Advice - Pick List", "2-TR-PT" });
            // PickIdNo 1 is expected to come from Absoluteentry 1 of the first pick list.
            var pick = response.SelectSingleNode("//Transaction[@TransactionKey='1-TR-PT']//Header/..");
            Assert.Equal("1", pick.SelectSingleNode("Header/PickIdNo").InnerText);
            Assert.Equal("picker1", pick.SelectSingleNode("Header/Picker").InnerText);
            Assert.Equal(new[] { "A100" }, Values(pick, "Lines/Line/ItemCode"));
            // ReleasedQuantity 8 comes from the pick list line. PickedQuantity 5 shows up as the
            // bin quantity instead.
            Assert.Equal(new[] { "8" }, Values(pick, "Lines/Line/ReleasedQuantity"));
            Assert.Equal(new[] { "01-A-1" }, Values(pick, "Lines/Line/BinAllocation/BinCode"));
            // Trace: PKL2 row AbsEntry 1, PickEntry 0 has BinAbs 1 and PickQtty 5, and OBIN 1 is
            // bin 01-A-1.
            Assert.Equal(new[] { "5" }, Values(pick, "Lines/Line/BinAllocation/Quantity"));
            var overTwo = response.SelectSingleNode("//Transaction[@TransactionKey='2-TR-PT']//Header/..");
            Assert.Equal(new[] { "4", "8" }, Values(overTwo, "Lines/Line/Quantity"));
            // Bin quantities follow PKL2 rows of AbsEntry 2 by PickEntry: 0 gives 1 and 1 gives 3.
            Assert.Equal(new[] { "1", "3" }, Values(overTwo, "Lines/Line/BinAllocation/Quantity"));
        }

        [Fact]
        public void ItemsSharingAPackageKeepTheirOwnPackQuantityInTheSoipLayout()
        {
            // Delivery 2 packs A100 (3) and B100 (2) together in package 1. The setting forces the
            // SOIP layout.
            var order = Import(new[] { "Delivery", "2-ASN" }, "ASNTypeOnImport", "SOIP")
                .SelectSingleNode("//Transaction[@TransactionKey='2-ASN']/AdvanceShipNoticeSOIP/Shipment/Order");
            // Each item's Pack shows its own quantity, 3 and 2, and not the package total of 5.
            Assert.Equal(new[] { "3", "2" }, Values(order, "Item/Pack/Quantity"));
        }

        [Fact]
        public void KitFathersGoIntoThePackagesOfTheirOwnComponents()
        {
            // K100 (A100 + B100) is packed in package 1, K200 (A100) in package 2.
            var response = Import(new[] { "Delivery", "3-ASN" }, "ASNTypeOnImport", "SOPI", "AddBOMPackagestoFatherforSalesKit", "true");
            // With the father setting on, the SOPI layout is expected to put each kit father under
            // the packages that hold its components.
            var order = response.SelectSingleNode("//Transaction[@TransactionKey='3-ASN']/AdvanceShipNoticeSOPI/Shipment/Order");
            // K100 is in package 1 only, although A100, one of its components, also sits in
            // package 2 under K200.
            Assert.Equal(new[] { "K100" }, Values(order, "Pack[PackageNum='1']/Item/ItemCode"));
            Assert.Equal(new[] { "K200" }, Values(order, "Pack[PackageNum='2']/Item/ItemCode"));
        }

        [Theory]
        [InlineData("SOI", "Item[not(Pack)]/ItemCode")]
        [InlineData("SOIP", "Item/Pack/../ItemCode")]
        [InlineData("SOPI", "Pack/Item/ItemCode")]
        [InlineData("SOITP", "Item/Tare/Pack/../../ItemCode")]
        [InlineData("SOTPI", "Tare/Pack/Item/ItemCode")]
        public void EachAsnTypeNestsItemsPacksAndTaresInItsOwnOrder(string asnType, string itemPath)
        {
            // Clears U_TRC_ASNT on delivery 1 so that the ASNTypeOnImport setting decides the
            // layout. The PATCH goes through the same StandIn port, and the fresh instance per
            // test keeps it from reaching other tests.
            new ServiceLayerClient(_standIn.Port).Send("DeliveryNotes(1)", "PATCH", "{ \"U_TRC_ASNT\": \"\" }");
            // The root element name is AdvanceShipNotice plus the layout code, as given in
            // asnType.
            var order = Import(new[] { "Delivery", "1-ASN" }, "ASNTypeOnImport", asnType)
                .SelectSingleNode("//Transaction[@TransactionKey='1-ASN']/AdvanceShipNotice" + asnType + "/Shipment/Order");
            // Each itemPath reaches ItemCode only through the nesting of its layout. For example,
            // SOTPI needs Tare, then Pack, then Item under Order, so a wrong nesting yields an
            // empty array.
            Assert.Equal(new[] { "A100", "B100" }, Values(order, itemPath));
        }
    }
}
