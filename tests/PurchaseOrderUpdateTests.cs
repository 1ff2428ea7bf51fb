/*
 * Runs Purchase Order Change against the seeded sales order 301 and Purchase Order Acknowledgement
 * against purchase order 501, then compares the lines of both documents as read back. Export
 * builds the partner settings, connects with up to three export threads, exports one request on a
 * fresh StandIn and returns the statuses with both documents. Each call seeds its own server from
 * Data, so every test starts from Unchanged and PoUnchanged.
 */
using System.Linq;
using System.Xml;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Obdalia.Int.Platform.BSPSAPB1SL.Tests
{
    /// <summary>ExportTransactions of Purchase Order Change (the sales order) and Purchase Order Acknowledgement (the purchase order).</summary>
    public class PurchaseOrderUpdateTests
    {
        /// <summary>
        /// Sales order 301 is found by customer C100, PO-4711 and store ST01, and its lines carry
        /// EDI line numbers 1 to 3. Purchase order 501 belongs to V100, which has no settings
        /// block.
        /// </summary>
        private const string Data = @"{ ""CompanyDB"": ""SBODEMO"", ""Users"": { ""manager"": ""1234"" }, ""Entities"": {
  ""BusinessPartners"": [
    { ""CardCode"": ""C100"", ""CardType"": ""cCustomer"", ""PriceListNum"": 1, ""BPAddresses"": [
        { ""AddressName"": ""SHIP-EAST"", ""AddressType"": ""bo_ShipTo"" }, { ""AddressName"": ""SHIP-WEST"", ""AddressType"": ""bo_ShipTo"" } ] },
    { ""CardCode"": ""V100"", ""CardType"": ""cSupplier"", ""PriceListNum"": 1 } ],
  ""Items"": [
    { ""ItemCode"": ""A100"", ""ItemPrices"": [ { ""PriceList"": 1, ""Price"": 5 } ] }, { ""ItemCode"": ""A200"", ""ItemPrices"": [ { ""PriceList"": 1, ""Price"": 8 } ] },
    { ""ItemCode"": ""B100"", ""ItemPrices"": [ { ""PriceList"": 1, ""Price"": 3 } ] }, { ""ItemCode"": ""B200"", ""ItemPrices"": [ { ""PriceList"": 1, ""Price"": 2 } ] } ],
  ""Orders"": [ { ""DocNum"": 301, ""CardCode"": ""C100"", ""U_TRC_PONm"": ""PO-4711"", ""U_TRC_ConsSt"": ""ST01"", ""ShipToCode"": ""SHIP-EAST"", ""DocumentLines"": [
    { ""ItemCode"": ""A100"", ""Quantity"": 10, ""UnitPrice"": 5, ""U_TRC_LNum"": ""1"" }, { ""ItemCode"": ""A200"", ""Quantity"": 4, ""UnitPrice"": 8, ""U_TRC_LNum"": ""2"" },
    { ""ItemCode"": ""B100"", ""Quantity"": 2, ""UnitPrice"": 3, ""U_TRC_LNum"": ""3"" } ] } ],
  ""PurchaseOrders"": [ { ""DocNum"": 501, ""CardCode"": ""V100"", ""DocumentLines"": [
    { ""ItemCode"": ""A100"", ""Quantity"": 20, ""UnitPrice"": 4 }, { ""ItemCode"": ""B100"", ""Quantity"": 5, ""UnitPrice"": 2 } ] } ] } }";

        private const string Unchanged = "A100 10 5 Open|A200 4 8 Open|B100 2 3 Open";
        private const string PoUnchanged = "A100 20 4 Open|B100 5 2 Open";

        private static string Change(string header, string a200Qty = "0")
        {
            return @"<Request><Transactions><Transaction TransactionType=""Purchase Order Change""><Header><CardCode>C100</CardCode><U_TRC_PONm>PO-4711</U_TRC_PONm>"
                + header + "</Header><Lines>"
                + "<Line><ItemCode>A100</ItemCode><U_TRC_LNum>1</U_TRC_LNum><Quantity>12</Quantity><UnitPrice>5.5</UnitPrice></Line>"
                + "<Line><ItemCode>A200</ItemCode><U_TRC_LNum>2</U_TRC_LNum><Quantity>" + a200Qty + "</Quantity><UnitPrice>8</UnitPrice></Line>"
                + "<Line><ItemCode>B200</ItemCode><U_TRC_LNum>4</U_TRC_LNum><Quantity>6</Quantity><UnitPrice>2.5</UnitPrice></Line>"
                + "</Lines></Transaction></Transactions></Request>";
        }

        /// <summary>
        /// Lines are matched by LineNum 0 and 1. A100 drops from 20 at 4 to 18 at 4.25, while B100
        /// stays the same.
        /// </summary>
        private static string Ack(string docNum, string asnType)
        {
            return @"<Request><Transactions><Transaction TransactionType=""Purchase Order Acknowledgement""><Header><DocNum>" + docNum
                + "</DocNum><CardCode>V100</CardCode><U_TRC_ASNT>" + asnType + "</U_TRC_ASNT><DocDueDate>2026-12-22</DocDueDate></Header><Lines>"
                + "<Line><LineNum>0</LineNum><ItemCode>A100</ItemCode><Quantity>18</Quantity><UnitPrice>4.25</UnitPrice></Line>"
                + "<Line><LineNum>1</LineNum><ItemCode>B100</ItemCode><Quantity>5</Quantity><UnitPrice>2</UnitPrice></Line>"
                + "</Lines></Transaction></Transactions></Request>";
        }

        /// <summary>
        /// Exports the request through the plug-in as the example does, with up to 3 workers and the partner settings of C100
        /// (the change; V100, the acknowledgement's partner, has none), and returns the statuses ("Severity Key: Message"),
        /// the sales order and the purchase order that the stand-in then holds.
        /// </summary>
        private static (string[] Statuses, JObject Order, JObject PO) Export(string request, params string[] partnerSettings)
        {
            using (var standIn = new StandIn(Data))
            {
                var settings = new XmlDocument();
                settings.LoadXml("<Settings/>");
                foreach (var (account, type) in new[] { ("C100", "Purchase Order Change"), ("V100", "Purchase Order Acknowledgement") })
                {
                    // Host.Request returns the Request element, so its FirstChild is the
                    // Parameters block. That block is imported into the settings document and
                    // tagged with an account and transaction type.
                    var block = (XmlElement)settings.DocumentElement.AppendChild(settings.ImportNode(Host.Request("Configuration", account == "C100" ? partnerSettings : new string[0]).FirstChild, true));
                    block.SetAttribute("AccountID", account);
                    block.SetAttribute("TransactionType", type);
                }
                var plugin = new BSPSAPB1SL { HostSettings = settings };
                plugin.Connect(ConnectTests.ConnectRequest("localhost:" + standIn.Port, "1234", "UsePartnerLevelSettings", "true", "exportThreads", "3"));
                var doc = new XmlDocument();
                doc.LoadXml(request);
                var response = plugin.ExportTransactions(doc.DocumentElement);
                plugin.Disconnect();
                // Only the transaction key is kept, so a status with no key reads "Error : " plus
                // the message.
                var statuses = response.SelectNodes("ResponseStatus/Status").Cast<XmlElement>()
                    .Select(s => s.GetAttribute("StatusSeverity") + " " + s.GetAttribute("TransactionKey") + ": " + s.GetAttribute("StatusMessage")).ToArray();
                var sl = new ServiceLayerClient(standIn.Port);
                // Both documents are read by entity key 1, whatever the request did, so unchanged
                // documents can also be checked.
                return (statuses, sl.Send("Orders(1)"), sl.Send("PurchaseOrders(1)"));
            }
        }

        /// <summary>The document's lines as "ItemCode Quantity UnitPrice Open|Close", joined by "|".</summary>
        private static string Lines(JObject document)
        {
            return string.Join("|", document["DocumentLines"].Select(l =>
                $"{l["ItemCode"]} {l["Quantity"]} {l["UnitPrice"]} {l["LineStatus"].ToString().Replace("bost_", "")}"));
        }

        [Fact]
        public void PurchaseOrderChangeClosesAddsAndRepricesTheLinesOfTheSalesOrderWithThePartnersSettings()
        {
            // With Close Line Item, A200 at quantity 0 and B100, which the change omits, are both
            // closed. With the EDI price kept as a warning, A100 and new B200 take 5.5 and 2.5,
            // one warning each.
            var (statuses, order, _) = Export(Change("<U_TRC_ConsSt>ST01</U_TRC_ConsSt><ShipToCode>SHIP-WEST</ShipToCode><DocDueDate>2026-12-28</DocDueDate>"),
                "CancelItem", "Close Line Item", "PRICEVERIFICATION", "Assign the EDI Unit Price (Warning)");
            Assert.Equal(new[] {
                "Warning 301: Price Difference for Item: A100 EDI price: 5.5 SAP price: 5. EDI price has been assigned.",
                "Warning 301: Price Difference for Item: B200 EDI price: 2.5 SAP price: 2. EDI price has been assigned.",
                "Info 301: Status OK" }, statuses);
            Assert.Equal("A100 12 5.5 Open|A200 4 8 Close|B100 2 3 Close|B200 6 2.5 Open", Lines(order));
            Assert.Equal("SHIP-WEST", (string)order["ShipToCode"]);
            Assert.Equal("2026-12-28", (string)order["DocDueDate"]);
        }

        [Fact]
        public void PurchaseOrderAcknowledgementWritesQuantitiesPricesAndDatesBackToThePurchaseOrderFoundByDocNum()
        {
            // The acknowledgement overwrites quantity, price and due date on the matched lines.
            // Its ASN type is stored as the value asserted below.
            var (statuses, _, po) = Export(Ack("501", "Standard"));
            Assert.Equal(new[] { "Info 501: Status OK" }, statuses);
            Assert.Equal("A100 18 4.25 Open|B100 5 2 Open", Lines(po));
            Assert.Equal("2026-12-22", (string)po["DocDueDate"]);
            Assert.Equal("SOIP", (string)po["U_TRC_ASNT"]);
        }

        [Theory]
        [InlineData("", "", "", "3", "A100 12 5.5 Open|A200 3 8 Open|B100 2 3 Open|B200 6 2.5 Open", "Info 301: Status OK")]
        [InlineData("Close Line Item", "true", "", "0", "A100 12 5.5 Open|A200 4 8 Close|B100 2 3 Open|B200 6 2.5 Open", "Info 301: Status OK")]
        [InlineData("Delete Line Item", "", "", "0", "A100 12 5.5 Open|B200 6 2.5 Open", "Info 301: Status OK")]
        [InlineData("Close Line Item", "", "<CancelOrder>true</CancelOrder>", "0", "A100 10 5 Close|A200 4 8 Close|B100 2 3 Close",
            "Warning 301: The sales order 301 has been successfully cancelled.")]
        public void CancelItemModesAndCancelOrderChangeTheSalesOrderLines(string cancelItem, string only860Items, string header, string a200Qty,
            string lines, string firstStatus)
        {
            var (statuses, order, _) = Export(Change("<U_TRC_ConsSt>ST01</U_TRC_ConsSt>" + header, a200Qty), "CancelItem", cancelItem, "Process860ItemsOnly", only860Items);
            Assert.Equal(firstStatus, statuses.First());
            Assert.Equal("Info 301: Status OK", statuses.Last());
            Assert.Equal(lines, Lines(order));
            Assert.Equal(header == "" ? "tNO" : "tYES", (string)order["Cancelled"]);
        }

        [Theory]
        [InlineData("change", "", "EDI Store Number is needed to find matching Sales Order.")]
        [InlineData("change", "<U_TRC_ConsSt>ST01</U_TRC_ConsSt><U_TRC_ASNT>Bogus</U_TRC_ASNT>", "Invalid ASN Type: 'Bogus'")]
        [InlineData("999", "Standard", "Cannot find Purchase Order number 999.")]
        [InlineData("501", "Bogus", "Invalid ASN Type: 'Bogus'")]
        public void NotFoundAndInvalidTypeAreReportedAndNothingChanges(string docNum, string value, string message)
        {
            // Each failure must report one error and leave both documents exactly as seeded.
            var (statuses, order, po) = Export(docNum == "change" ? Change(value) : Ack(docNum, value), "CancelItem", "Close Line Item");
            Assert.Equal(new[] { "Error : " + message }, statuses);
            Assert.Equal(Unchanged, Lines(order));
            Assert.Equal(PoUnchanged, Lines(po));
        }

        /// <summary>Two transactions in one request go through MultiThreadControler: each worker exports its own transaction with its own partner's settings.</summary>
        [Fact]
        public void SeveralTransactionsInOneRequestAreEachExportedAsIfTheyCameAlone()
        {
            // The acknowledgement's Transaction element is cut from "<Transaction " up to
            // "</Transactions>" and appended inside the change request, so one request carries
            // both.
            string ack = Ack("501", "Standard"), transaction = ack.Substring(ack.IndexOf("<Transaction "), ack.IndexOf("</Transactions>") - ack.IndexOf("<Transaction "));
            var (statuses, order, po) = Export(Change("<U_TRC_ConsSt>ST01</U_TRC_ConsSt>").Replace("</Transactions>", transaction + "</Transactions>"), "CancelItem", "Close Line Item");
            // Statuses are sorted because the order in which the workers finish is not fixed.
            Assert.Equal(new[] { "Info 301: Status OK", "Info 501: Status OK" }, statuses.OrderBy(s => s));
            Assert.Equal("A100 12 5.5 Open|A200 4 8 Close|B100 2 3 Close|B200 6 2.5 Open", Lines(order));
            Assert.Equal("A100 18 4.25 Open|B100 5 2 Open", Lines(po));
        }
    }
}
