/*
 * Runs the plug-in's ImportTransactions for invoices, credit memos, purchase orders, sales orders,
 * warehouse shipping orders, pick tickets and drafts, against a StandIn seeded with Data. Each
 * test gets a fresh StandIn and a plug-in connected with host settings naming account C100 and
 * price list Retail. Tests that need other Configuration settings connect a second plug-in through
 * Connect and disconnect it right after their import. Keys are sent as Value children of one
 * TransactionKey parameter built by Host.Request. Responses are read through Txn and Values, whose
 * arrays keep document order.
 */
using System;
using System.Linq;
using System.Xml;
using Xunit;

namespace Obdalia.Int.Platform.BSPSAPB1SL.Tests
{
    public class ImportTransactionsTests : IDisposable
    {
        /// <summary>
        /// Warehouse 01 with zero weight and volume, shared by most document lines.
        /// </summary>
        private const string Lines = @"""WarehouseCode"": ""01"", ""Weight1"": 0, ""Volume"": 0";
        /// <summary>
        /// Kit father line with price 0. The price list is expected to fill in its price for the
        /// host's account.
        /// </summary>
        private const string Kit = @"{ ""ItemCode"": ""K100"", ""Quantity"": 1, ""Price"": 0, ""TreeType"": ""iSalesTree"", " + Lines + " }";
        /// <summary>
        /// Component line of K100, quantity 2, matching the K100 tree line.
        /// </summary>
        private const string Ingredient = @"{ ""ItemCode"": ""A100"", ""Quantity"": 2, ""Price"": 0, ""TreeType"": ""iIngredient"", " + Lines + " }";
        /// <summary>
        /// Header fields shared by most documents: default address codes plus street overrides in
        /// AddressExtension.
        /// </summary>
        private const string Addr = @"""DocDate"": ""2026-12-01"", ""ShipToCode"": ""SHIP"", ""PayToCode"": ""BILL"", ""AddressExtension"": { ""ShipToStreet"": ""7 Pier St"", ""BillToStreet"": ""1 Main St"" }";
        /// <summary>
        /// Seeded records: four customers, one of them with a quote in its code, and one supplier.
        /// It also holds a sales kit, a production tree, six invoices, one credit note, three
        /// orders, two purchase orders, four drafts of various object codes and one pick list. The
        /// Tables rows link lot LOT-7 to B100 and serial SN-1 to S100 on lines of order 1.
        /// </summary>
        private const string Data = @"{ ""CompanyDB"": ""SBODEMO"", ""Users"": { ""manager"": ""1234"" }, ""AdminInfo"": { ""CompanyName"": ""Demo Inc"" },
  ""Entities"": {
    ""BusinessPartners"": [
      { ""CardCode"": ""C100"", ""CardName"": ""Acme"", ""CardType"": ""cCustomer"", ""ShipToDefault"": ""SHIP"", ""BilltoDefault"": ""BILL"", ""ShippingType"": 1,
        ""BPAddresses"": [ { ""AddressName"": ""SHIP"", ""AddressType"": ""bo_ShipTo"", ""State"": ""NJ"" } ] },
      { ""CardCode"": ""C200"", ""CardName"": ""Bay"", ""CardType"": ""cCustomer"" },
      { ""CardCode"": ""O'NEIL"", ""CardName"": ""O'Neil"", ""CardType"": ""cCustomer"", ""ShipToDefault"": ""SHIP"", ""BilltoDefault"": ""BILL"",
        ""BPAddresses"": [ { ""AddressName"": ""SHIP"", ""AddressType"": ""bo_ShipTo"", ""State"": ""NY"" } ] },
      { ""CardCode"": ""V100"", ""CardName"": ""Parts"", ""CardType"": ""cSupplier"", ""ShipToDefault"": ""SHIP"", ""BilltoDefault"": ""BILL"" } ],
    ""Items"": [ { ""ItemCode"": ""A100"", ""ItemWarehouseInfoCollection"": [ { ""WarehouseCode"": ""01"" } ] }, { ""ItemCode"": ""B100"" }, { ""ItemCode"": ""S100"" }, { ""ItemCode"": ""P100"" }, { ""ItemCode"": ""K100"", ""ItemPrices"": [ { ""PriceList"": 2, ""Price"": 25 } ] } ],
    ""PriceLists"": [ { ""PriceListNo"": 2, ""PriceListName"": ""Retail"" } ],
    ""ProductTrees"": [ { ""TreeCode"": ""K100"", ""TreeType"": ""iSalesTree"", ""Quantity"": 1, ""ProductTreeLines"": [ { ""ItemCode"": ""A100"", ""Quantity"": 2, ""Warehouse"": ""01"" } ] },
      { ""TreeCode"": ""P100"", ""TreeType"": ""iProductionTree"", ""Quantity"": 1, ""ProductTreeLines"": [ { ""ItemCode"": ""A100"", ""Quantity"": 3, ""Warehouse"": ""01"" } ] } ],
    ""PaymentTermsTypes"": [ { ""GroupNumber"": 1, ""PaymentTermsGroupName"": ""Net 30"" } ],
    ""ShippingTypes"": [ { ""Code"": 1, ""Name"": ""Ground"", ""U_TRC_Carrier"": ""UPS"" } ],
    ""Invoices"": [ { ""CardCode"": ""C100"", ""PaymentGroupCode"": 1, ""TransportationCode"": 1, ""SalesPersonCode"": 4, " + Addr + @",
        ""DocumentLines"": [ { ""ItemCode"": ""A100"", ""Quantity"": 2, ""Price"": 10, " + Lines + @" },
          " + Kit + @",
          " + Ingredient + @" ] },
      { ""CardCode"": ""C200"", " + Addr + @", ""DocumentLines"": [ " + Kit + @" ] }, { ""CardCode"": ""C100"", " + Addr + @", ""DocumentLines"": [ " + Kit + @" ] },
      { ""CardCode"": ""C200"", " + Addr + @", ""DocumentLines"": [ { ""ItemCode"": ""P100"", ""Quantity"": 1, ""RemainingOpenInventoryQuantity"": 1, " + Lines + @" },
          { ""ItemCode"": ""P100"", ""Quantity"": 2, ""RemainingOpenInventoryQuantity"": 2, " + Lines + @" }, { ""ItemCode"": ""P100"", ""Quantity"": 1, ""RemainingOpenInventoryQuantity"": 1, " + Lines + @" } ] },
      { ""CardCode"": ""C200"", " + Addr + @", ""DocumentAdditionalExpenses"": [ { ""ExpenseCode"": 1, ""LineTotalSys"": 12.5 } ],
        ""DocumentLines"": [ { ""ItemCode"": ""B100"", ""Quantity"": 1, ""Price"": 20, ""WarehouseCode"": ""01"", ""Weight1"": 1.5, ""Volume"": 0.25 } ] },
      { ""CardCode"": ""O'NEIL"", " + Addr + @", ""DocumentLines"": [ { ""ItemCode"": ""A100"", ""Quantity"": 1, ""Price"": 10, " + Lines + @" } ] } ],
    ""CreditNotes"": [ { ""CardCode"": ""C100"", " + Addr + @", ""DocumentLines"": [ { ""ItemCode"": ""A100"", ""Quantity"": 1, ""Price"": 10, " + Lines + @" } ] } ],
    ""Orders"": [ { ""CardCode"": ""C100"", ""U_TRC_3PL"": ""3PLA"", ""U_WhsPartner"": ""WP1"", " + Addr + @",
        ""DocumentLines"": [ { ""ItemCode"": ""A100"", ""Quantity"": 5, ""Price"": 10, " + Lines + @" }, { ""ItemCode"": ""B100"", ""Quantity"": 3, ""Price"": 20, " + Lines + @" },
          { ""ItemCode"": ""S100"", ""Quantity"": 1, ""Price"": 90, " + Lines + @" } ] },
      { ""CardCode"": ""C100"", ""U_TRC_3PL"": ""3PLA"", ""U_WhsPartner"": ""WP2"", " + Addr + @",
        ""DocumentLines"": [ { ""ItemCode"": ""A100"", ""Quantity"": 1, ""Price"": 10, " + Lines + @" }, { ""ItemCode"": ""B100"", ""Quantity"": 1, ""Price"": 20, " + Lines + @" } ] },
      { ""CardCode"": ""C200"", " + Addr + @", ""DocumentLines"": [ " + Kit + @", " + Ingredient + @" ] } ],
    ""PurchaseOrders"": [ { ""CardCode"": ""V100"", " + Addr + @", ""DocumentSpecialLines"": [ { ""AfterLineNumber"": 0, ""LineText"": ""Rush"" } ],
        ""DocumentLines"": [ { ""ItemCode"": ""A100"", ""Quantity"": 2, ""Price"": 6, ""BaseType"": 17, ""BaseEntry"": 1, ""BaseLine"": 0, " + Lines + @" } ] },
      { ""CardCode"": ""V100"", " + Addr + @",
        ""DocumentLines"": [ { ""ItemCode"": ""B100"", ""Quantity"": 4, ""Price"": 12, ""BaseType"": -1, ""BaseEntry"": null, " + Lines + @" } ] } ],
    ""Drafts"": [ { ""DocObjectCode"": ""oInvoices"", ""CardCode"": ""C100"", ""SalesPersonCode"": 4, " + Addr + @",
        ""DocumentLines"": [ { ""ItemCode"": ""A100"", ""Quantity"": 3, ""Price"": 10, ""TaxOnly"": ""tNO"", " + Lines + @" } ] },
      { ""DocObjectCode"": ""oOrders"", ""CardCode"": ""C100"", " + Addr + @", ""DocumentLines"": [ { ""ItemCode"": ""B100"", ""Quantity"": 2, ""Price"": 20, " + Lines + @" } ] },
      { ""DocObjectCode"": ""oInvoices"", ""CardCode"": ""C200"", " + Addr + @", ""DocumentLines"": [ { ""ItemCode"": ""P100"", ""Quantity"": 2, ""RemainingOpenInventoryQuantity"": 2, " + Lines + @" } ] },
      { ""DocObjectCode"": ""oOrders"", ""CardCode"": ""C200"", " + Addr + @", ""DocumentLines"": [ " + Kit + @", " + Ingredient + @" ] } ],
    ""PickLists"": [ { ""PickDate"": ""2026-12-09"", ""Status"": ""ps_Released"", ""PickListsLines"": [
        { ""OrderEntry"": 1, ""OrderRowID"": 0, ""ReleasedQuantity"": 4, ""PickStatus"": ""ps_Released"" },
        { ""OrderEntry"": 1, ""OrderRowID"": 1, ""ReleasedQuantity"": 3, ""PickStatus"": ""ps_Released"" },
        { ""OrderEntry"": 2, ""OrderRowID"": 1, ""ReleasedQuantity"": 1, ""PickStatus"": ""ps_Released"" } ] } ] },
  ""Tables"": {
    ""OADM"": [ { ""Code"": ""1"", ""CompnyName"": ""Demo Inc"" } ], ""ADM1"": [ { ""Code"": ""1"", ""City"": ""Albany"" } ],
    ""OITL"": [ { ""LogEntry"": 10, ""DocEntry"": 1, ""DocLine"": 1, ""DocType"": 17, ""ApplyType"": 17, ""ItemCode"": ""B100"" }, { ""LogEntry"": 11, ""DocEntry"": 1, ""DocLine"": 2, ""DocType"": 17, ""ApplyType"": 17, ""ItemCode"": ""S100"" } ],
    ""ITL1"": [ { ""LogEntry"": 10, ""ItemCode"": ""B100"", ""MdAbsEntry"": 1, ""SysNumber"": 1, ""AllocQty"": 3 }, { ""LogEntry"": 11, ""ItemCode"": ""S100"", ""MdAbsEntry"": 1, ""SysNumber"": 1, ""AllocQty"": 1 } ],
    ""OSRN"": [ { ""AbsEntry"": 1, ""ItemCode"": ""S100"", ""SysNumber"": 1, ""DistNumber"": ""SN-1"" } ], ""OSRI"": [ { ""ItemCode"": ""S100"", ""SysSerial"": 1, ""Status"": 0 } ],
    ""OBTN"": [ { ""AbsEntry"": 1, ""ItemCode"": ""B100"", ""SysNumber"": 1, ""DistNumber"": ""LOT-7"" } ] } }";

        /// <summary>
        /// Initialized before the constructor body, so Connect can read its Port.
        /// </summary>
        private readonly StandIn _standIn = new StandIn(Data);
        private readonly BSPSAPB1SL _plugin;

        public ImportTransactionsTests()
        {
            // The shared plug-in uses no extra settings. Tests that need settings connect their
            // own.
            _plugin = Connect();
        }

        public void Dispose()
        {
            // Disconnects the shared plug-in before its StandIn goes away.
            _plugin.Disconnect();
            _standIn.Dispose();
        }

        private BSPSAPB1SL Connect(params string[] settings)
        {
            var host = new XmlDocument();
            // AccountID C100 and the PriceListName Retail are the host settings. Only C100's kit
            // gets its Retail price of 25 in the invoice test.
            host.LoadXml(@"<Settings><Parameters AccountID=""C100"" TransactionType=""Invoice"">
                <Parameter Name=""PriceListName"" Type=""Configuration"">Retail</Parameter></Parameters></Settings>");
            // HostSettings is set before Connect, so it is present when the connection is made.
            var plugin = new BSPSAPB1SL { HostSettings = host };
            // Extra settings are passed with password 1234, which matches the manager user in
            // Data.
            plugin.Connect(ConnectTests.ConnectRequest("localhost:" + _standIn.Port, "1234", settings));
            return plugin;
        }

        /// <summary>ImportTransactions with TransactionKey values, given as type/key pairs.</summary>
        private static XmlNode Import(BSPSAPB1SL plugin, params string[] typeKeys)
        {
            // Starts from one Search parameter named TransactionKey with empty text. Its Value
            // children are appended directly under it, with no Values wrapper.
            var request = Host.Request("Search", "TransactionKey", "");
            var param = request.SelectSingleNode("//Parameter");
            // Type/key pairs: an odd trailing entry is dropped.
            for (int i = 0; i + 1 < typeKeys.Length; i += 2)
            {
                var value = (XmlElement)param.AppendChild(param.OwnerDocument.CreateElement("Value"));
                value.SetAttribute("Type", typeKeys[i]);
                value.InnerText = typeKeys[i + 1];
            }
            // The plug-in answers with ResponseStatus and ResponseData sections, which the tests
            // read separately.
            return plugin.ImportTransactions(request);
        }

        private static string[] Values(XmlNode node, string xpath)
        {
            return node.SelectNodes(xpath).Cast<XmlNode>().Select(n => n.InnerText).ToArray();
        }

        private static XmlNode Txn(XmlNode response, string key)
        {
            // Finds one Transaction under ResponseData by its TransactionKey attribute. Returns
            // null when the key did not come back.
            return response.SelectSingleNode("ResponseData/Transaction[@TransactionKey='" + key + "']");
        }

        [Fact]
        public void InvoiceAndCreditMemoComeBackWithAddressesTermsShippingAndPriceListedKit()
        {
            // Statuses come back in request order, credit memo last.
            var response = Import(_plugin, "Invoice", "1-INV", "Invoice", "2-INV", "Invoice", "3-INV", "Credit Memo", "1-CM");
            Assert.Equal(new[] { "1-INV", "2-INV", "3-INV", "1-CM" }, Values(response, "ResponseStatus/Status/@TransactionKey"));
            // 2-INV belongs to C200 and keeps the kit price 0. 3-INV belongs to C100, the host's
            // account, and gets 25 from K100's price in list 2, Retail.
            Assert.Equal(new[] { "0", "25" }, Values(response, "ResponseData/Transaction[@TransactionKey='2-INV' or @TransactionKey='3-INV']//Line/Price"));
            var header = Txn(response, "1-INV").SelectSingleNode("Invoice/Invoice/Header");
            Assert.Equal("7 Pier St", header.SelectSingleNode("ShipToAddress/ShipToStreet").InnerText);
            Assert.Equal("1 Main St", header.SelectSingleNode("BillToAddress/BillToStreet").InnerText);
            // State1 NJ comes from C100's SHIP address record, while the ship-to street comes from
            // the document's AddressExtension.
            Assert.Equal("NJ", header.SelectSingleNode("ShipFromAddress/State1").InnerText);
            // The company address comes from the ADM1 row with City Albany.
            Assert.Equal("Albany", header.SelectSingleNode("CompanyAddress/value/City").InnerText);
            Assert.Equal("Net 30", header.SelectSingleNode("PaymentTermsGroupName").InnerText);
            // TransportationCode 1 resolves to shipping type 1, giving both the name Ground and
            // its U_TRC_Carrier UPS.
            Assert.Equal("Ground", header.SelectSingleNode("TrnspName").InnerText);
            Assert.Equal("UPS", header.SelectSingleNode("U_TRC_Carrier").InnerText);
            var lines = Txn(response, "1-INV").SelectSingleNode("Invoice/Invoice/Lines");
            // The A100 ingredient line is absent because this plug-in was connected without
            // IncludeComponents.
            Assert.Equal(new[] { "A100", "K100" }, Values(lines, "Line/ItemCode"));
            Assert.Equal(new[] { "10", "25" }, Values(lines, "Line/Price"));
            // Both lines take the header's SalesPersonCode 4.
            Assert.Equal(new[] { "4", "4" }, Values(lines, "Line/SlpCode"));
            // A credit memo is found by the same key scheme, in its own CreditMemo wrapper.
            Assert.Equal(new[] { "A100" }, Values(Txn(response, "1-CM"), "CreditMemo/CreditMemo/Lines/Line/ItemCode"));
        }

        [Fact]
        public void IncludedComponentsOfAProductionTreeTakeEachFatherLinesQuantity()
        {
            // A separate plug-in with IncludeComponents on, against the same StandIn.
            var including = Connect("IncludeComponents", "true");
            var response = Import(including, "Invoice", "4-INV");
            // Disconnected at once, so only the shared plug-in is left for Dispose.
            including.Disconnect();
            var lines = Txn(response, "4-INV").SelectSingleNode("Invoice/Invoice/Lines");
            Assert.Equal(new[] { "P100", "A100", "P100", "A100", "P100", "A100" }, Values(lines, "Line/ItemCode"));
            // Each P100 line is followed by A100 at 3 per father unit (tree quantity 1).
            // Quantities 1, 2 and 1 give 3, 6 and 3.
            Assert.Equal(new[] { "1", "3", "2", "6", "1", "3" }, Values(lines, "Line/Quantity"));
        }

        [Fact]
        public void ACustomerWhoseCodeHoldsAQuoteComesBackWithItsShipFromAddress()
        {
            // Invoice 6 belongs to O'NEIL. The single quote in the code must still match the
            // business partner record.
            var header = Txn(Import(_plugin, "Invoice", "6-INV"), "6-INV").SelectSingleNode("Invoice/Invoice/Header");
            Assert.Equal("O'NEIL", header.SelectSingleNode("CardCode").InnerText);
            // NY comes from O'NEIL's own SHIP address, not C100's NJ.
            Assert.Equal("NY", header.SelectSingleNode("ShipFromAddress/State1").InnerText);
        }

        [Fact]
        public void FreightWeightAndVolumeKeepTheirDecimalsUnderACommaDecimalCulture()
        {
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            // de-DE writes 12,5. The assertions check that values still come out with a dot.
            System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.GetCultureInfo("de-DE");
            try
            {
                var header = Txn(Import(_plugin, "Invoice", "5-INV"), "5-INV").SelectSingleNode("Invoice/Invoice/Header");
                // Trace: invoice 5's only expense has LineTotalSys 12.5. Weight 1.5 and Volume
                // 0.25 come from its single B100 line.
                Assert.Equal("12.5", header.SelectSingleNode("TotalExpns").InnerText);
                Assert.Equal("1.5", header.SelectSingleNode("Weight").InnerText);
                Assert.Equal("0.25", header.SelectSingleNode("Volume").InnerText);
            }
            finally
            {
                // Restores the culture even when an assertion fails, so later code on the thread
                // is not left in de-DE.
                System.Globalization.CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void PurchaseOrdersCarryTheirBaseOrderAndOnlyTheirOwnTextLines()
        {
            // PO 1 has a base line on order 1 and a text line. PO 2 has no base document and no
            // text lines.
            var response = Import(_plugin, "Purchase Order", "1-PO", "Purchase Order", "2-PO");
            var po1 = Txn(response, "1-PO").SelectSingleNode("PurchaseOrder/PurchaseOrder");
            Assert.Equal("Ground", po1.SelectSingleNode("Header/ShipName").InnerText);
            // Trace: BaseType 17 with BaseEntry 1 leads to order 1, whose customer is C100.
            Assert.Equal(new[] { "C100" }, Values(po1, "Lines/Line/BaseCardCode"));
            Assert.Equal(new[] { "Rush" }, Values(po1, "Lines/Line/LineText"));
            // The Rush text of PO 1 must not show up on PO 2.
            Assert.Empty(Values(Txn(response, "2-PO"), "PurchaseOrder/PurchaseOrder/Lines/Line/LineText"));
        }

        [Fact]
        public void ShippingOrderLotGoesToItsOwnLineAndEachOrderTakesTheTPLFiledField()
        {
            // Order 1 has lines A100, B100 and S100, and OITL has log rows only for DocLine 1 and
            // 2.
            var order = Txn(Import(_plugin, "Warehouse Shipping Order", "1-WSO"), "1-WSO").SelectSingleNode("WarehouseShippingOrder/WarehouseShippingOrder/Order");
            Assert.Equal("3PLA", order.SelectSingleNode("Header/U_TRC_3PL").InnerText);
            // A100 is DocLine 0 and has no log row, so it gets no Lot element.
            Assert.Empty(Values(order, "Lines/Line[ItemCode='A100']/Lot"));
            // Trace: log 10 (DocLine 1, B100) leads to ITL1 AllocQty 3 and SysNumber 1, and OBTN
            // gives LOT-7.
            Assert.Equal(new[] { "LOT-7" }, Values(order, "Lines/Line[ItemCode='B100']/Lot/DistNumber"));
            Assert.Equal(new[] { "3" }, Values(order, "Lines/Line[ItemCode='B100']/Lot/AllocQty"));
            // The serial number takes the same Lot element: log 11 (S100) leads to OSRN SysNumber
            // 1, which is SN-1.
            Assert.Equal(new[] { "SN-1" }, Values(order, "Lines/Line[ItemCode='S100']/Lot/DistNumber"));

            // TPLFiled names the order field to read into U_TRC_3PL in place of U_TRC_3PL itself.
            var tpl = Connect("TPLFiled", "U_WhsPartner");
            var response = Import(tpl, "Warehouse Shipping Order", "1-WSO", "Warehouse Shipping Order", "2-WSO");
            tpl.Disconnect();
            // Orders 1 and 2 both have U_TRC_3PL 3PLA, but their U_WhsPartner values are WP1 and
            // WP2.
            Assert.Equal(new[] { "WP1", "WP2" }, Values(response, "ResponseData/Transaction//Order/Header/U_TRC_3PL"));
        }

        [Fact]
        public void PickTicketHoldsEachOrderWithItsPickedLinesAndExplodedOneTransactionPerOrder()
        {
            // Pick list 1 releases rows of orders 1 and 2. Without the explode setting, both
            // orders sit in one transaction.
            var ticket = Txn(Import(_plugin, "Pick Tickets", "1-PT-WSO"), "1-PT-WSO").SelectSingleNode("WarehouseShippingOrder/WarehouseShippingOrder");
            // ps_Released shows up as R. One status per order is expected here, although it
            // appears under Order.
            Assert.Equal(new[] { "R" }, Values(ticket, "Order/Header/Status"));
            Assert.Equal(new[] { "A100", "B100" }, Values(ticket, "Order[Header/DocEntry='1']/Lines/Line/ItemCode"));
            // Quantities are the pick list's released quantities, 4 and 3, not the order
            // quantities 5 and 3.
            Assert.Equal(new[] { "4", "3" }, Values(ticket, "Order[Header/DocEntry='1']/Lines/Line/Quantity"));
            // Only order 1's B100 line has an OITL row, so exactly one lot is expected across both
            // orders.
            Assert.Equal(new[] { "LOT-7" }, Values(ticket, "Order/Lines/Line/Lot/DistNumber"));
            // Order 2 contributes only its row 1, which is B100.
            Assert.Equal(new[] { "B100" }, Values(ticket, "Order[Header/DocEntry='2']/Lines/Line/ItemCode"));

            // With ExplodePickTicket on, each order of the pick list becomes its own transaction.
            var exploding = Connect("ExplodePickTicket", "true");
            var response = Import(exploding, "Pick Tickets", "1-PT-WSO");
            exploding.Disconnect();
            // Transaction IDs are numbered 1 and 2 in order: order 1 first, then order 2.
            Assert.Equal(new[] { "1", "2" }, Values(response, "ResponseData/Transaction/@TransactionID"));
            Assert.Equal(new[] { "B100" }, Values(response, "ResponseData/Transaction[@TransactionID='2']//Line/ItemCode"));
        }

        [Fact]
        public void DraftLinesGetTheirDraftDetails()
        {
            // The key's number picks the Drafts entry. Draft 1 is an invoice draft, and draft 2 is
            // an order draft read as a purchase order acknowledgement.
            var response = Import(_plugin, "Invoice", "1-Draft-INV", "Purchase Order Acknowledgement", "2-Draft-POA");
            Assert.Equal(new[] { "1-Draft-INV", "2-Draft-POA" }, Values(response, "ResponseStatus/Status/@TransactionKey"));
            // The second TaxOnly element of the line is expected to carry N, derived from the
            // draft's tNO.
            Assert.Equal("N", Txn(response, "1-Draft-INV").SelectSingleNode("Invoice/Invoice/Lines/Line/TaxOnly[2]").InnerText);
            // Draft 2's only line is B100.
            Assert.Equal(new[] { "B100" }, Values(Txn(response, "2-Draft-POA"), "PurchaseOrderAcknowledgement/PurchaseOrderAcknowledgement/Lines/Line/ItemCode"));
        }

        [Fact]
        public void DraftsGetTheirComponentsAsTheirDocumentsDo()
        {
            // Draft 3 holds P100 quantity 2 and is expected to expand like invoice 4.
            var including = Connect("IncludeComponents", "true");
            var invoice = Txn(Import(including, "Invoice", "3-Draft-INV"), "3-Draft-INV").SelectSingleNode("Invoice/Invoice/Lines");
            including.Disconnect();
            Assert.Equal(new[] { "P100", "A100" }, Values(invoice, "Line/ItemCode"));
            // 2 fathers times 3 per tree line gives 6 of A100.
            Assert.Equal(new[] { "2", "6" }, Values(invoice, "Line/Quantity"));

            // With Include Only Component, the father line is dropped and only its components
            // remain.
            var onlyComponents = Connect("IncludeComponents", "true", "ComponentOptions", "Include Only Component");
            var response = Import(onlyComponents, "Warehouse Shipping Order", "3-WSO", "Warehouse Shipping Order", "4-Draft-WSO");
            onlyComponents.Disconnect();
            foreach (var key in new[] { "3-WSO", "4-Draft-WSO" })
            {
                var lines = Txn(response, key).SelectSingleNode("WarehouseShippingOrder/WarehouseShippingOrder/Order/Lines");
                Assert.Equal(new[] { "A100" }, Values(lines, "Line/ItemCode"));
                // The dropped father's code is kept on the component line as U_S_Father, for both
                // the order and the draft.
                Assert.Equal(new[] { "K100" }, Values(lines, "Line/U_S_Father"));
            }
        }

        [Fact]
        public void AnAlternateInvoiceKeyOfTheAllTypesListIsImportedWithItsListedType()
        {
            // Reads the type listed for 1-INV-ALT in the full transaction list and imports the key
            // under that type, unchanged.
            var type = _plugin.GetTransactionList(Host.Request("Search")).SelectSingleNode("//Transactions[TransactionKey='1-INV-ALT']/TransactionType").InnerText;
            // The status reports the type as Invoice-Alternate.
            Assert.Equal(new[] { "Invoice-Alternate" }, Values(Import(_plugin, type, "1-INV-ALT"), "ResponseStatus/Status[@TransactionKey='1-INV-ALT']/@TransactionType"));
        }

        [Theory]
        [InlineData("Credit Memo", "1-CM", "1-CM")]
        [InlineData("Sales Order", "1", "1-POA")]
        [InlineData("Warehouse Shipping Order", "1", "")]
        [InlineData("Invoice", "1-Draft-INV,2-Draft-INV", "1-Draft-INV")]
        [InlineData("Credit Memo", "9-CM", "")]
        public void TransactionKeysPickTypeAndDraftAndAMissingKeyComesBackEmpty(string type, string keys, string expected)
        {
            // Expands the comma list into type/key pairs, all sharing one type.
            var response = Import(_plugin, keys.Split(',').SelectMany(key => new[] { type, key }).ToArray());
            // Expected keys: Sales Order key 1 returns 1-POA, a bare Warehouse Shipping Order key
            // 1 returns nothing, draft 2 is an order and so is not an invoice, and credit memo 9
            // does not exist. A missing key leaves both sections empty.
            Assert.Equal(expected, string.Join(",", Values(response, "ResponseData/Transaction/@TransactionKey")));
            Assert.Equal(expected, string.Join(",", Values(response, "ResponseStatus/Status/@TransactionKey")));
        }
    }
}
