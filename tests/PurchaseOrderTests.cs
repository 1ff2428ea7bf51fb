/*
 * Runs Purchase Order transactions through ExportTransactions against a fresh StandIn seeded from
 * Data, then reads back what was posted. Plugin merges default partner settings for account HARBOR
 * with per-test overrides and connects with partner-level settings on. Order builds the request,
 * Export runs it, and Statuses and Column flatten the response and posted documents into strings
 * that assertions compare. The tests cover customer matching and creation, drop-ship purchase
 * orders, drafts, blanket agreements, validation errors and commission sources.
 */
using System.Linq;
using System.Xml;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Obdalia.Int.Platform.BSPSAPB1SL.Tests
{
    /// <summary>ExportTransactions of a customer's Purchase Order, as the example calls it, for the host's account HARBOR.</summary>
    public class PurchaseOrderTests
    {
        /// <summary>
        /// The seeded data drives several expected values. Series 10 has prefix W, next number 7
        /// and four digits, which gives created customers the code W0007. Each item names its main
        /// supplier, and the OADM flags choose where line commission comes from.
        /// </summary>
        private const string Data = @"{ ""CompanyDB"": ""SBODEMO"", ""Users"": { ""manager"": ""1234"" },
  ""Entities"": {
    ""BusinessPartners"": [
      { ""CardCode"": ""C300"", ""CardName"": ""Harbor Supply"", ""CardType"": ""cCustomer"", ""Password"": ""pw"", ""PriceListNum"": 1, ""CommissionPercent"": 2.5, ""SalesPersonCode"": 6,
        ""ContactEmployees"": [ { ""Name"": ""Harbor Supply"", ""FirstName"": ""Ann"", ""LastName"": ""Lee"", ""E_Mail"": ""ann@harbor.example"", ""Phone1"": ""555-0100"" } ] },
      { ""CardCode"": ""V300"", ""CardName"": ""Eastern Parts"", ""CardType"": ""cSupplier"" }, { ""CardCode"": ""V400"", ""CardName"": ""Western Parts"", ""CardType"": ""cSupplier"" } ],
    ""Items"": [ { ""ItemCode"": ""I100"", ""BarCode"": ""0100100"", ""Mainsupplier"": ""V300"", ""CommissionPercent"": 3, ""ItemPrices"": [ { ""PriceList"": 1, ""Price"": 10 } ] },
      { ""ItemCode"": ""I200"", ""BarCode"": ""0200200"", ""Mainsupplier"": ""V400"", ""CommissionPercent"": 6, ""ItemPrices"": [ { ""PriceList"": 1, ""Price"": 25 } ] } ],
    ""SalesPersons"": [ { ""SalesEmployeeCode"": 5, ""SalesEmployeeName"": ""Jane Seller"", ""CommissionForSalesEmployee"": 4 },
      { ""SalesEmployeeCode"": 6, ""SalesEmployeeName"": ""Joe Seller"", ""CommissionForSalesEmployee"": 8 } ],
    ""Series"": [ { ""Series"": 10, ""Document"": ""2"", ""SeriesType"": ""stBusinessPartner"", ""NextNumber"": 7, ""DigitNumber"": 4, ""Prefix"": ""W"", ""Suffix"": """", ""IsManual"": ""tNO"" } ] },
  ""Tables"": { ""OADM"": [ { ""CrdCommUse"": ""N"", ""SlpCommUse"": ""N"", ""ItmCommUse"": ""N"" } ] } }";

        private const string Customer = "<Customer><CardName>Harbor Supply</CardName></Customer>";
        /// <summary>
        /// The middle line is a text line with no item, and the last item is given only by barcode
        /// 0200200, which is item I200's BarCode. Both item lines carry an EDI line number.
        /// </summary>
        private const string Lines = "<Line><U_TRC_LNum>1</U_TRC_LNum><ItemCode>I100</ItemCode><Quantity>4</Quantity><UnitPrice>10</UnitPrice></Line>"
            + "<Line><LineType>Text</LineType><LineText>back door</LineText></Line>"
            + "<Line><U_TRC_LNum>2</U_TRC_LNum><BarCode>0200200</BarCode><Quantity>2</Quantity><UnitPrice>25</UnitPrice></Line>";

        /// <summary>
        /// HARBOR is the host's account that selects the partner settings block, not an SAP card
        /// code. The customer is found from the Customer element spliced in after the header
        /// fields.
        /// </summary>
        private static string Order(string customer, string header = "", string lines = Lines, string poNumber = "PO-1")
        {
            return "<Request><Transactions><Transaction TransactionType=\"Purchase Order\"><Header><CardCode>HARBOR</CardCode>"
                + "<U_TRC_ASNT>Standard</U_TRC_ASNT><U_TRC_PONm>" + poNumber + "</U_TRC_PONm>" + header + customer
                + "</Header><Lines>" + lines + "</Lines></Transaction></Transactions></Request>";
        }

        /// <summary>The plug-in with the host's settings: company level, and the HARBOR partner block with these name/value pairs.</summary>
        private static BSPSAPB1SL Plugin(StandIn standIn, params string[] partner)
        {
            var settings = new XmlDocument();
            var block = (XmlElement)settings.AppendChild(settings.CreateElement("Settings")).AppendChild(settings.CreateElement("Parameters"));
            block.SetAttribute("AccountID", "HARBOR");
            block.SetAttribute("TransactionType", "Purchase Order");
            // These defaults enable customer creation by name from series 10 and create a sales
            // order plus drop-ship purchase orders. Pairs passed in partner follow them.
            var all = new[] { "ENABLECUSTOMERCREATIONONEXPORT", "true", "CUSTOMERVERIFICATIONONEXPORT", "Customer Name", "CUSTOMERSERIES", "10",
                "CreatePOas", "Sales Order", "CreateDropShipPO", "true" }.Concat(partner).ToArray();
            for (int i = 0; i + 1 < all.Length; i += 2)
            {
                // Removing an existing Parameter of the same name lets a later pair replace a
                // default. For example, "CreatePOas", "Draft Sales Order" replaces "Sales Order"
                // instead of adding a second value.
                var old = block.SelectSingleNode("Parameter[@Name='" + all[i] + "']");
                if (old != null) block.RemoveChild(old);
                var p = (XmlElement)block.AppendChild(settings.CreateElement("Parameter"));
                p.SetAttribute("Name", all[i]);
                p.SetAttribute("Type", "Configuration");
                p.InnerText = all[i + 1];
            }
            var plugin = new BSPSAPB1SL { HostSettings = settings };
            plugin.Connect(ConnectTests.ConnectRequest("localhost:" + standIn.Port, "1234", "UsePartnerLevelSettings", "true"));
            return plugin;
        }

        private static XmlNode Export(BSPSAPB1SL plugin, string request)
        {
            var doc = new XmlDocument();
            doc.LoadXml(request);
            return plugin.ExportTransactions(doc.DocumentElement);
        }

        /// <summary>Severity, type, key and number of each status, then its message.</summary>
        private static string[] Statuses(XmlNode response)
        {
            // Empty attributes still add their separating spaces. An error with no type, key or
            // number therefore reads "Error   : " followed by the message.
            return response.SelectNodes("//Status").Cast<XmlElement>().Select(s => string.Join(" ", s.GetAttribute("StatusSeverity"),
                s.GetAttribute("TransactionType"), s.GetAttribute("TransactionKey"), s.GetAttribute("TransactionID")) + ": " + s.GetAttribute("StatusMessage")).ToArray();
        }

        private static string Column(JToken lines, string name)
        {
            return string.Join(",", lines.Select(l => (string)l[name]));
        }

        [Fact]
        public void SalesOrderWithOneDropShipPurchaseOrderPerVendor()
        {
            using (var standIn = new StandIn(Data))
            {
                // Drop-ship lines are grouped by each item's main supplier. I100 goes to V300 and
                // I200 goes to V400, so two purchase orders are expected, each with the header's
                // ship-to city.
                var response = Export(Plugin(standIn), Order(Customer, "<DropShipCode>EDIDROP</DropShipCode><ShipToAddress><City>Salem</City></ShipToAddress>"));
                Assert.Equal(new[] { "Info Sales Order 1 1: Status OK",
                    "Warning Purchase Order 1 1: Created Drop Ship PO based on SO #1", "Warning Purchase Order 2 2: Created Drop Ship PO based on SO #1" }, Statuses(response));
                var sl = new ServiceLayerClient(standIn.Port);
                var order = sl.Send("Orders(1)");
                Assert.Equal("C300", (string)order["CardCode"]);
                Assert.Equal("I100,I200", Column(order["DocumentLines"], "ItemCode"));
                // The text line is posted among the document's special lines, not its item lines.
                Assert.Equal("back door", (string)order["DocumentSpecialLines"][0]["LineText"]);
                var pos = sl.Values("PurchaseOrders");
                Assert.Equal("V300,V400", Column(pos, "CardCode"));
                Assert.Equal("I100|I200", string.Join("|", pos.Select(po => Column(po["DocumentLines"], "ItemCode"))));
                Assert.Equal("Salem,Salem", string.Join(",", pos.Select(po => (string)po["AddressExtension"]["ShipToCity"])));
            }
        }

        [Fact]
        public void NewCustomerFromTheSeriesWithABlanketAgreement()
        {
            using (var standIn = new StandIn(Data))
            {
                // No partner is named Lighthouse Co, so one is created from series 10 as W0007. An
                // AgreementHeader is inserted after the Header, and its HARBOR card code is
                // replaced by the created customer's code on the blanket agreement.
                var response = Export(Plugin(standIn), Order("<Customer><CardName>Lighthouse Co</CardName><CardType>cCustomer</CardType></Customer>",
                    "<CreateBlanketAgreement>Y</CreateBlanketAgreement>",
                    "<Line><ItemNo>I100</ItemNo><PlannedQuantity>500</PlannedQuantity><EndOfWarranty>2028-06-30</EndOfWarranty><FreeText>call first</FreeText></Line>")
                    .Replace("</Header>", "</Header><AgreementHeader><CardCode>HARBOR</CardCode><StartDate>2027-01-01</StartDate><EndDate>2027-12-31</EndDate></AgreementHeader>"));
                Assert.Equal(new[] { "Warning BlanketAgreement 1 1: Customer Creation Warning: 'W0007' has been created in SAP Business One.",
                    "Info BlanketAgreement 1 1: Status OK" }, Statuses(response));
                var sl = new ServiceLayerClient(standIn.Port);
                Assert.Equal("Lighthouse Co", (string)sl.Send("BusinessPartners('W0007')")["CardName"]);
                var agreement = sl.Send("BlanketAgreements(1)");
                Assert.Equal("W0007 2027-01-01 2027-12-31", string.Join(" ", agreement["BPCode"], agreement["StartDate"], agreement["EndDate"]));
                var line = agreement["BlanketAgreements_ItemsLines"][0];
                Assert.Equal("I100 500 2028-06-30 call first", string.Join(" ", line["ItemNo"], line["PlannedQuantity"], line["EndOfWarranty"], line["FreeText"]));
            }
        }

        [Fact]
        public void DraftSalesOrderTakesTheHostsNextNumber()
        {
            using (var standIn = new StandIn(Data))
            {
                // UseNextDraftDocumentNumber takes the draft's number from the host's counter at
                // 5000 and writes 5001 back into HostSettings. The drop-ship code then produces no
                // purchase orders.
                var plugin = Plugin(standIn, "CreatePOas", "Draft Sales Order", "UseNextDraftDocumentNumber", "true", "NextDraftDocNo.NextDocumentNumber", "5000");
                var response = Export(plugin, Order(Customer, "<DropShipCode>EDIDROP</DropShipCode>"));
                Assert.Equal(new[] { "Info Draft Sales Order 1 5000: Status OK" }, Statuses(response));
                Assert.Equal("5001", plugin.HostSettings.SelectSingleNode("Parameters/Parameter[@Name='NextDraftDocNo.NextDocumentNumber']").InnerText);
                var sl = new ServiceLayerClient(standIn.Port);
                var draft = sl.Send("Drafts(1)");
                Assert.Equal("5000 17 tYES C300", string.Join(" ", draft["DocNum"], draft["DocObjectCode"], draft["HandWritten"], draft["CardCode"]));
                Assert.Empty(sl.Values("Orders"));
                Assert.Empty(sl.Values("PurchaseOrders"));
            }
        }

        [Theory]
        [InlineData("Customer Name", "<CardName>Harbor Supply</CardName>", "C300")]
        [InlineData("Customer Name", "<CardName>Pier Market</CardName>", "W0007")]
        [InlineData("Customer Name And Password", "<CardName>Harbor Supply</CardName><Password>pw</Password>", "C300")]
        [InlineData("Customer Name And Password", "<CardName>Harbor Supply</CardName><Password>other</Password>", "W0007")]
        [InlineData("First Name, Last Name", "<Contact><FirstName>Ann</FirstName><LastName>Lee</LastName></Contact>", "C300")]
        [InlineData("First Name, Last Name", "<Contact><FirstName>Cy</FirstName><LastName>Lee</LastName></Contact>", "W0007")]
        [InlineData("First Name, Last Name, Email", "<Contact><FirstName>Ann</FirstName><LastName>Lee</LastName><E_Mail>ann@harbor.example</E_Mail></Contact>", "C300")]
        [InlineData("First Name, Last Name, Phone", "<Contact><FirstName>Ann</FirstName><LastName>Lee</LastName><Phone1>555-0100</Phone1></Contact>", "C300")]
        [InlineData("Last Name, Email", "<Contact><LastName>Lee</LastName><E_Mail>ann@harbor.example</E_Mail></Contact>", "C300")]
        public void CustomerIsFoundByTheVerificationModeOrCreatedAndFoundTheSecondTime(string mode, string customer, string cardCode)
        {
            using (var standIn = new StandIn(Data))
            {
                var plugin = Plugin(standIn, "CUSTOMERVERIFICATIONONEXPORT", mode);
                Export(plugin, Order("<Customer><CardType>cCustomer</CardType>" + customer + "</Customer>"));
                Export(plugin, Order("<Customer><CardType>cCustomer</CardType>" + customer + "</Customer>", poNumber: "PO-2"));
                var sl = new ServiceLayerClient(standIn.Port);
                Assert.Equal(cardCode + "," + cardCode, Column(sl.Values("Orders"), "CardCode"));
                Assert.Equal(cardCode == "C300" ? 3 : 4, sl.Values("BusinessPartners").Count);
            }
        }

        [Fact]
        public void WithoutASeriesTheCodeFromANameWithADigitFollowsItsHighestCode()
        {
            // An extra partner 7Seas with code 7SEAS0000000001 is seeded. CUSTOMERSERIES is blank,
            // so no series applies.
            using (var standIn = new StandIn(Data.Replace(@"""BusinessPartners"": [", @"""BusinessPartners"": [ { ""CardCode"": ""7SEAS0000000001"", ""CardName"": ""7Seas"", ""CardType"": ""cCustomer"" },")))
            {
                var response = Export(Plugin(standIn, "CUSTOMERSERIES", ""), Order("<Customer><CardName>7 Seas</CardName><CardType>cCustomer</CardType></Customer>"));
                // The created code is the next one after the highest existing code for that name:
                // 0000000001 becomes 0000000002.
                Assert.Contains("Warning Sales Order 1 1: Customer Creation Warning: '7SEAS0000000002' has been created in SAP Business One.", Statuses(response));
            }
        }

        [Theory]
        [InlineData("<ItemCode>I100</ItemCode>", "<ItemCode>NOPE</ItemCode>", "Error Parsing Purchase Order PO-1 Export XML... \nPurchase Order Item Line 1: Item # 'NOPE' does not exist in SAP. \n")]
        [InlineData("<U_TRC_ASNT>Standard</U_TRC_ASNT>", "", "Invalid ASN Type: ''")]
        [InlineData("<CardName>Harbor Supply</CardName>", "", "Please provide Customer Name for customer creation.")]
        public void MistakesAreReportedAndNothingIsPosted(string from, string to, string message)
        {
            using (var standIn = new StandIn(Data))
            {
                var response = Export(Plugin(standIn), Order(Customer).Replace(from, to));
                Assert.Equal(new[] { "Error   : " + message }, Statuses(response));
                var sl = new ServiceLayerClient(standIn.Port);
                Assert.Empty(sl.Values("Orders"));
                Assert.Empty(sl.Values("PurchaseOrders"));
            }
        }

        [Theory]
        [InlineData("Y", "N", "N", "<SLPCode>Jane Seller</SLPCode>", "2.5,2.5")]
        [InlineData("N", "Y", "N", "<SLPCode>Jane Seller</SLPCode>", "4,4")]
        [InlineData("N", "Y", "N", "", "8,8")]
        [InlineData("N", "N", "Y", "<SLPCode>Jane Seller</SLPCode>", "3,6")]
        [InlineData("N", "N", "N", "", "0.00,0.00")]
        [InlineData("Y", "Y", "N", "", "0,0", "<Customer><CardName>Pier Market</CardName><CardType>cCustomer</CardType></Customer>")]
        public void CommissionComesFromTheCompanysSetting(string customer, string employee, string item, string header, string expected, string bp = Customer)
        {
            using (var standIn = new StandIn(Data.Replace(@"""CrdCommUse"": ""N"", ""SlpCommUse"": ""N"", ""ItmCommUse"": ""N""",
                $@"""CrdCommUse"": ""{customer}"", ""SlpCommUse"": ""{employee}"", ""ItmCommUse"": ""{item}""")))
            {
                // The barcode line is switched to an item code so both lines name their item
                // directly.
                Export(Plugin(standIn), Order(bp, header, Lines.Replace("<BarCode>0200200</BarCode>", "<ItemCode>I200</ItemCode>")));
                Assert.Equal(expected, Column(new ServiceLayerClient(standIn.Port).Send("Orders(1)")["DocumentLines"], "CommisionPercent"));
            }
        }
    }
}
