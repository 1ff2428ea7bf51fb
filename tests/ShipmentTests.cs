/*
 * Runs the plug-in's ExportTransactions end to end against a StandIn process seeded with Data,
 * then reads the resulting documents back through a ServiceLayerClient on the same port. Each test
 * builds a shipment request with Ship and Item and checks the returned statuses. It then inspects
 * the deliveries, drafts or goods receipts that were created, and the quantities still open on the
 * base order through Open. Key reads the _response kept by the last Ship, so it means something
 * only after a Ship call. xUnit builds a new instance for each test, so each test gets its own
 * process, data and plug-in connection.
 */
using System;
using System.Linq;
using System.Xml;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Obdalia.Int.Platform.BSPSAPB1SL.Tests
{
    /// <summary>ExportTransactions of Warehouse Shipping Advices and Advance Ship Notices (SAPSub.CreateShipment).</summary>
    public class ShipmentTests : IDisposable
    {
        private const string Data = @"{ ""CompanyDB"": ""SBODEMO"", ""Users"": { ""manager"": ""1234"" }, ""AdminInfo"": { ""UniqueSerialNo"": ""usn_None"" },
  ""Entities"": {
    ""BusinessPartners"": [ { ""CardCode"": ""C100"", ""CardType"": ""cCustomer"", ""SalesPersonCode"": 1, ""CommissionPercent"": 0 }, { ""CardCode"": ""V100"", ""CardType"": ""cSupplier"", ""SalesPersonCode"": 1, ""CommissionPercent"": 0 } ],
    ""SalesPersons"": [ { ""SalesEmployeeCode"": 1, ""SalesEmployeeName"": ""Jane"", ""CommissionForSalesEmployee"": 3 } ],
    ""Items"": [ { ""ItemCode"": ""A100"", ""CommissionPercent"": 7 }, { ""ItemCode"": ""B100"", ""ManageBatchNumbers"": ""tYES"" }, { ""ItemCode"": ""K100"" }, { ""ItemCode"": ""S100"", ""ManageSerialNumbers"": ""tYES"" } ],
    ""ProductTrees"": [ { ""TreeCode"": ""K100"", ""TreeType"": ""iSalesTree"", ""Quantity"": 1, ""ProductTreeLines"": [ { ""ItemCode"": ""A100"", ""Quantity"": 2 } ] } ],
    ""Orders"": [
      { ""CardCode"": ""C100"", ""DocumentLines"": [ { ""ItemCode"": ""A100"", ""Quantity"": 10 }, { ""ItemCode"": ""B100"", ""Quantity"": 5, ""UnitsOfMeasurment"": 1 } ] },
      { ""CardCode"": ""C100"", ""DocumentLines"": [ { ""ItemCode"": ""K100"", ""Quantity"": 1, ""TreeType"": ""iSalesTree"", ""DocumentLineAdditionalExpenses"": [ { ""ExpenseCode"": 5, ""GroupCode"": 1, ""LineTotal"": 9, ""PaidToDate"": 0 } ] },
          { ""ItemCode"": ""A100"", ""Quantity"": 2, ""TreeType"": ""iIngredient"" },
          { ""ItemCode"": ""B100"", ""Quantity"": 2, ""UnitsOfMeasurment"": 1, ""DocumentLineAdditionalExpenses"": [ { ""ExpenseCode"": 2, ""GroupCode"": 1, ""LineTotal"": 3, ""PaidToDate"": 0 } ] },
          { ""ItemCode"": ""S100"", ""Quantity"": 1 } ] } ],
    ""PurchaseOrders"": [ { ""CardCode"": ""V100"", ""DocumentLines"": [ { ""ItemCode"": ""A100"", ""Quantity"": 6 }, { ""ItemCode"": ""B100"", ""Quantity"": 4 } ] } ] },
  ""Tables"": {
    ""OADM"": [ { ""CrdCommUse"": ""N"", ""SlpCommUse"": ""Y"", ""ItmCommUse"": ""N"" } ],
    ""OITL"": [ { ""LogEntry"": 7, ""DocEntry"": 1, ""DocLine"": 1, ""DocType"": 17, ""ApplyType"": 17, ""ItemCode"": ""B100"" },
              { ""LogEntry"": 8, ""DocEntry"": 2, ""DocLine"": 2, ""DocType"": 17, ""ApplyType"": 17, ""ItemCode"": ""B100"" },
              { ""LogEntry"": 9, ""DocEntry"": 2, ""DocLine"": 3, ""DocType"": 17, ""ApplyType"": 17, ""ItemCode"": ""S100"" } ],
    ""ITL1"": [ { ""LogEntry"": 7, ""ItemCode"": ""B100"", ""MdAbsEntry"": 1, ""SysNumber"": 1, ""AllocQty"": 2 }, { ""LogEntry"": 7, ""ItemCode"": ""B100"", ""MdAbsEntry"": 2, ""SysNumber"": 2, ""AllocQty"": 3 },
              { ""LogEntry"": 8, ""ItemCode"": ""B100"", ""MdAbsEntry"": 2, ""SysNumber"": 2, ""AllocQty"": 2 }, { ""LogEntry"": 9, ""ItemCode"": ""S100"", ""MdAbsEntry"": 1, ""SysNumber"": 1, ""AllocQty"": 1 } ],
    ""OSRN"": [ { ""AbsEntry"": 1, ""ItemCode"": ""S100"", ""DistNumber"": ""SN-1"", ""SysNumber"": 1 } ], ""OSRI"": [ { ""ItemCode"": ""S100"", ""SysSerial"": 1, ""Status"": 0 } ],
    ""OBTN"": [ { ""AbsEntry"": 1, ""ItemCode"": ""B100"", ""DistNumber"": ""LOT-7"", ""SysNumber"": 1 }, { ""AbsEntry"": 2, ""ItemCode"": ""B100"", ""DistNumber"": ""LOT-8"", ""SysNumber"": 2 } ] } }";

        /// <summary>
        /// Field initializers run before the constructor body, so the process is already started
        /// and its Port known when the constructor connects.
        /// </summary>
        private readonly StandIn _standIn = new StandIn(Data);
        private readonly BSPSAPB1SL _plugin = new BSPSAPB1SL();
        private readonly ServiceLayerClient _sl;

        public ShipmentTests()
        {
            // Connects with the option pair IncludeComponents = true; the draft test reconnects
            // with a different pair.
            _plugin.Connect(ConnectTests.ConnectRequest("localhost:" + _standIn.Port, "1234", "IncludeComponents", "true"));
            // Separate client used only to read back what the plug-in wrote, apart from the
            // plug-in's own connection.
            _sl = new ServiceLayerClient(_standIn.Port);
        }

        public void Dispose()
        {
            // The plug-in is disconnected before the process is stopped and its data file deleted.
            _plugin.Disconnect();
            _standIn.Dispose();
        }

        /// <summary>
        /// Written by every Ship and read by Key, so it always reflects the most recent export.
        /// </summary>
        private XmlNode _response;

        /// <summary>The TransactionType and TransactionKey of the first status of the last export.</summary>
        private string Key()
        {
            // Only the first Status element is read; a partial warning after it does not affect
            // the key.
            var status = (XmlElement)_response.SelectSingleNode("ResponseStatus/Status");
            return status.GetAttribute("TransactionType") + " " + status.GetAttribute("TransactionKey");
        }

        /// <summary>Exports one shipment of the given type against order DocNum and returns its statuses as "Severity: message".</summary>
        private string[] Ship(string type, int docNum, string card, string items, string shipment = "")
        {
            var doc = new XmlDocument();
            // DocNum and CardCode name the base order. The shipment string goes ahead of
            // ShipmentID for fields such as AllowOvership. The items string is inserted raw, so it
            // may hold Item, Pack or Tare markup.
            doc.LoadXml($@"<Request><Transactions><Transaction TransactionType=""{type}""><Shipment>{shipment}<ShipmentID>S1</ShipmentID>
                <Order><DocNum>{docNum}</DocNum><CardCode>{card}</CardCode>{items}</Order></Shipment></Transaction></Transactions></Request>");
            _response = _plugin.ExportTransactions(doc.DocumentElement);
            // Each status becomes "Severity: message", so a test compares the whole list, trailing
            // warning included, in one assertion.
            return _response.SelectNodes("ResponseStatus/Status").Cast<XmlElement>()
                .Select(s => s.GetAttribute("StatusSeverity") + ": " + s.GetAttribute("StatusMessage")).ToArray();
        }

        private static string Item(string code, decimal qty, int baseLine, string more = "")
        {
            // BaseLine is the zero-based line of the base order. The more string goes inside the
            // Item element for lots, tracking numbers, packs or overship.
            return $"<Item><ItemCode>{code}</ItemCode><Quantity>{qty}</Quantity><BaseLine>{baseLine}</BaseLine>{more}</Item>";
        }

        /// <summary>
        /// Expected second status whenever a delivery leaves some order quantity open.
        /// </summary>
        private const string Partial = "Warning: Partial Delivery/Shipment: There may be items and/or quantities from the Sales Order that are unfulfilled.";

        private JArray Open(string set, int docEntry)
        {
            // Fetches the document by DocEntry and returns each line's RemainingOpenQuantity as a
            // double, in line order, so expectations are written as doubles such as 7.0.
            return new JArray(((JArray)_sl.Send($"{set}({docEntry})")["DocumentLines"]).Select(l => (double)l["RemainingOpenQuantity"]));
        }

        [Fact]
        public void AShippingAdviceWithPackagesAndALotBecomesADeliveryOfTheOrder()
        {
            Assert.Equal(new[] { "Info: Status OK", Partial }, Ship("Warehouse Shipping Advice SOPI", 1, "C100",
                "<Pack><U_TRC_UCC>0001</U_TRC_UCC><U_TRC_TRACK>1Z1</U_TRC_TRACK>" + Item("A100", 2, 0) + Item("B100", 3, 1) + "</Pack>" +
                "<Pack><U_TRC_UCC>0002</U_TRC_UCC><U_TRC_TRACK>1Z2</U_TRC_TRACK>" + Item("A100", 1, 0) + "</Pack>"));
            var delivery = (JObject)_sl.Values("DeliveryNotes").Single();
            Assert.Equal("SOPI", (string)delivery["U_TRC_ASNT"]);
            // The two A100 entries merge into one line of 3 on BaseLine 0, and B100 keeps 3 on
            // BaseLine 1. Both lines point at BaseEntry 1.
            Assert.Equal(new[] { "A100 3 0 1 3", "B100 3 1 1 3" }, delivery["DocumentLines"].Select(l => $"{l["ItemCode"]} {l["Quantity"]} {l["BaseLine"]} {l["BaseEntry"]} {l["CommisionPercent"]}"));
            // B100 3 draws on the line's allocations in order: LOT-7 supplies all of its 2 and
            // LOT-8 the remaining 1.
            Assert.Equal("LOT-7 2,LOT-8 1", string.Join(",", delivery["DocumentLines"][1]["BatchNumbers"].Select(b => $"{b["BatchNumber"]} {b["Quantity"]}")));
            // Packages are numbered from 1, and U_TRC_CARTONCT is the sum of a pack's items: 2 + 3
            // = 5 for the first pack and 1 for the second.
            Assert.Equal(new[] { "1 0001 1Z1 5 A100:2,B100:3", "2 0002 1Z2 1 A100:1" }, delivery["DocumentPackages"].Select(p =>
                $"{p["Number"]} {p["U_TRC_UCC"]} {p["U_TRC_TRACK"]} {p["U_TRC_CARTONCT"]} " + string.Join(",", p["DocumentPackageItems"].Select(i => $"{i["ItemCode"]}:{i["Quantity"]}"))));
            Assert.Equal(new JArray(7.0, 2.0), Open("Orders", 1));
        }

        [Fact]
        public void ASecondShipmentTakesWhatTheFirstLeftOpenAndClosesTheOrder()
        {
            Assert.Equal(new[] { "Info: Status OK", Partial }, Ship("Warehouse Shipping Advice SOI", 1, "C100", Item("A100", 4, 0)));
            // 7 exceeds the 6 still open, so the whole shipment is rejected and no delivery is
            // made, not even for the B100 line that would fit.
            Assert.Equal(new[] { "Error: Quantity shipped exceeds the remaining quantity. To override this you must enable overship. " },
                Ship("Warehouse Shipping Advice SOI", 1, "C100", Item("A100", 7, 0) + Item("B100", 5, 1)));
            // 6 and 5 use up both lines exactly, so no partial warning follows.
            Assert.Equal(new[] { "Info: Status OK" }, Ship("Warehouse Shipping Advice SOI", 1, "C100", Item("A100", 6, 0) + Item("B100", 5, 1)));
            // Only two deliveries exist, so the rejected shipment left nothing behind.
            Assert.Equal(new[] { "4", "6" }, _sl.Values("DeliveryNotes").Select(d => (string)d["DocumentLines"][0]["Quantity"]));
            Assert.Equal("bost_Close", (string)_sl.Send("Orders(1)")["DocumentStatus"]);
        }

        /// <summary>Each line of the delivery as "ItemCode Quantity BaseLine ExpenseCode:LineTotal,...".</summary>
        private static string[] KitLines(JObject delivery)
        {
            // A line without expenses still gets the trailing space, so it reads like "A100 1 1 ".
            return delivery["DocumentLines"].Select(l => $"{l["ItemCode"]} {l["Quantity"]} {l["BaseLine"]} "
                + string.Join(",", l["DocumentLineAdditionalExpenses"].Select(x => $"{x["ExpenseCode"]}:{x["LineTotal"]}"))).ToArray();
        }

        [Fact]
        public void AKitWhoseComponentsDifferGoesThroughADraftThatIsSavedAsTheDelivery()
        {
            // Ships A100 1 although the product tree puts 2 under one K100, so the shipped
            // components differ from the tree.
            Assert.Equal(new[] { "Info: Status OK", Partial }, Ship("Warehouse Shipping Advice SOI", 2, "C100", Item("K100", 1, 0) + Item("A100", 1, 1) + Item("B100", 2, 2) + Item("S100", 1, 3)));
            var delivery = (JObject)_sl.Values("DeliveryNotes").Single();
            // The transaction key names the final delivery, not the draft it passed through.
            Assert.Equal("Delivery " + delivery["DocEntry"], Key());
            // The draft does not remain once it has been saved as the delivery.
            Assert.Empty(_sl.Values("Drafts"));
            // Each line keeps its base line and its own additional expenses from order 2: 5:9 on
            // the kit and 2:3 on B100.
            Assert.Equal(new[] { "K100 1 0 5:9", "A100 1 1 ", "B100 2 2 2:3", "S100 1 3 " }, KitLines(delivery));
            Assert.Equal("SN-1", (string)delivery["DocumentLines"][3]["SerialNumbers"][0]["InternalSerialNumber"]);
            Assert.Equal("LOT-8 2", string.Join(",", delivery["DocumentLines"][2]["BatchNumbers"].Select(b => $"{b["BatchNumber"]} {b["Quantity"]}")));
            // Only the component line stays open, with 2 - 1 = 1.
            Assert.Equal(new JArray(0.0, 1.0, 0.0, 0.0), Open("Orders", 2));
        }

        [Fact]
        public void AKitWhoseComponentsMatchIsDeliveredWithTheComponentLinesThatSAPAdds()
        {
            // A100 2 matches the tree's 2 per K100 1.
            Assert.Equal(new[] { "Info: Status OK", Partial }, Ship("Warehouse Shipping Advice SOI", 2, "C100", Item("K100", 1, 0) + Item("A100", 2, 1)));
            var delivery = (JObject)_sl.Values("DeliveryNotes").Single();
            Assert.Equal(new[] { "K100 1 0 5:9", "A100 2 1 " }, KitLines(delivery));
            Assert.Empty(_sl.Values("Drafts"));
            // Kit and component are closed, while B100 2 and S100 1 stay open because they were
            // not shipped.
            Assert.Equal(new JArray(0.0, 0.0, 2.0, 1.0), Open("Orders", 2));
        }

        [Fact]
        public void WithCreate945DraftTheShipmentStaysADraft()
        {
            // Connects again on the same plug-in with Create945Draft set, replacing the connection
            // the constructor opened.
            _plugin.Connect(ConnectTests.ConnectRequest("localhost:" + _standIn.Port, "1234", "Create945Draft", "true"));
            Assert.Equal(new[] { "Info: Status OK" }, Ship("Warehouse Shipping Advice SOI", 1, "C100", Item("A100", 3, 0)));
            var draft = (JObject)_sl.Values("Drafts").Single();
            Assert.Equal("Draft Delivery " + draft["DocEntry"], Key());
            Assert.Equal("15 A100 3", $"{draft["DocObjectCode"]} {draft["DocumentLines"][0]["ItemCode"]} {draft["DocumentLines"][0]["Quantity"]}");
            Assert.Empty(_sl.Values("DeliveryNotes"));
            // Order 1 is untouched because the draft does not reduce open quantities.
            Assert.Equal(new JArray(10.0, 5.0), Open("Orders", 1));
        }

        [Fact]
        public void AnAdvanceShipNoticeBecomesAGoodsReceiptOfThePurchaseOrderWithTheGivenLot()
        {
            // The Advance Ship Notice works against purchase order 1 and supplier V100. B100
            // carries its lot, LOT-9 3, in the request, since no allocation rows exist for
            // purchase orders.
            Assert.Equal(new[] { "Info: Status OK", "Warning: Partial Goods Receipt PO: There may be items and/or quantities from the Purchase Order that are unfulfilled." },
                Ship("Advance Ship Notice SOI", 1, "V100", Item("A100", 6, 0) + Item("B100", 3, 1, @"<Lot type=""batch""><BatchNumber>LOT-9</BatchNumber><Quantity>3</Quantity></Lot>")));
            var receipt = (JObject)_sl.Values("PurchaseDeliveryNotes").Single();
            Assert.Equal("Goods Receipt PO " + receipt["DocEntry"], Key());
            // Both lines point at purchase order 1 through BaseEntry 1 and carry the same
            // BaseType.
            Assert.Equal(new[] { "A100 6 22 1", "B100 3 22 1" }, receipt["DocumentLines"].Select(l => $"{l["ItemCode"]} {l["Quantity"]} {l["BaseType"]} {l["BaseEntry"]}"));
            Assert.Equal("LOT-9 3", string.Join(",", receipt["DocumentLines"][1]["BatchNumbers"].Select(b => $"{b["BatchNumber"]} {b["Quantity"]}")));
            Assert.Equal(new JArray(0.0, 1.0), Open("PurchaseOrders", 1));
            Assert.Empty(_sl.Values("DeliveryNotes"));
        }

        /// <summary>The lines of a document as "ItemCode Quantity Batch:Quantity,...", joined by "|".</summary>
        private static string BatchLines(JObject document)
        {
            // Quantities are cast to double, so a whole value prints as 3 rather than with
            // trailing decimal places.
            return string.Join("|", document["DocumentLines"].Select(l => $"{l["ItemCode"]} {(double)l["Quantity"]} "
                + string.Join(",", l["BatchNumbers"].Select(b => $"{b["BatchNumber"]}:{(double)b["Quantity"]}"))));
        }

        [Fact]
        public void FractionalQuantitiesKeepTheirDecimalsWhenLinesAndBatchesAreMergedAndLotsAssigned()
        {
            string lot = @"<Lot type=""batch""><BatchNumber>LOT-9</BatchNumber><Quantity>1.5</Quantity></Lot>";
            // Two B100 lines of 1.5 on the same base line, each with LOT-9 1.5.
            Assert.Equal("Info: Status OK", Ship("Advance Ship Notice SOI", 1, "V100", Item("B100", 1.5m, 1, lot) + Item("B100", 1.5m, 1, lot)).First());
            // They merge into one line of 3 carrying a single LOT-9 batch of 3, not 1 + 1 rounded.
            Assert.Equal("B100 3 LOT-9:3", BatchLines((JObject)_sl.Values("PurchaseDeliveryNotes").Single()));
            Assert.Equal("Info: Status OK", Ship("Warehouse Shipping Advice SOI", 1, "C100", Item("B100", 2.5m, 1)).First());
            Assert.Equal("B100 2.5 LOT-7:2,LOT-8:0.5", BatchLines((JObject)_sl.Values("DeliveryNotes").Single()));
        }

        /// <summary>
        /// Each row gives a layout name, the markup under Order, and the expected packages as "UCC
        /// Track CartonCount Items [Pallet]" joined by "|".
        /// </summary>
        [Theory]
        [InlineData("SOI", "<Item><ItemCode>A100</ItemCode><Quantity>3</Quantity><BaseLine>0</BaseLine><U_TRC_TRACK_SOI>1Z9</U_TRC_TRACK_SOI></Item>", "")]
        [InlineData("SOPI", "<Pack><U_TRC_UCC>01</U_TRC_UCC><U_TRC_TRACK>1Z1</U_TRC_TRACK><Item><ItemCode>A100</ItemCode><Quantity>3</Quantity><BaseLine>0</BaseLine></Item></Pack>", "01 1Z1 3 A100:3")]
        [InlineData("SOIP", "<Item><ItemCode>A100</ItemCode><Quantity>3</Quantity><BaseLine>0</BaseLine><Pack><U_TRC_UCC>01</U_TRC_UCC><U_TRC_TRACK>1Z1</U_TRC_TRACK><Quantity>2</Quantity></Pack><Pack><U_TRC_UCC>02</U_TRC_UCC><U_TRC_TRACK>1Z2</U_TRC_TRACK><Quantity>1</Quantity></Pack></Item>", "01 1Z1 2 A100:2|02 1Z2 1 A100:1")]
        [InlineData("SOTPI", "<Tare><U_TRC_PalletID>P1</U_TRC_PalletID><Pack><U_TRC_UCC>01</U_TRC_UCC><U_TRC_TRACK>1Z1</U_TRC_TRACK><Item><ItemCode>A100</ItemCode><Quantity>3</Quantity><BaseLine>0</BaseLine></Item></Pack></Tare>", "01 1Z1 3 A100:3 P1")]
        [InlineData("SOIP", "<Item><ItemCode>A100</ItemCode><Quantity>3</Quantity><BaseLine>0</BaseLine><Pack><U_TRC_UCC>01</U_TRC_UCC></Pack><Pack><U_TRC_UCC>02</U_TRC_UCC><Quantity>1</Quantity></Pack></Item>", "01  2 A100:2|02  1 A100:1")]
        [InlineData("SOITP", "<Item><ItemCode>A100</ItemCode><Quantity>3</Quantity><BaseLine>0</BaseLine><Tare><U_TRC_PalletID>P1</U_TRC_PalletID><Pack><U_TRC_UCC>01</U_TRC_UCC><U_TRC_TRACK>1Z1</U_TRC_TRACK><Quantity>3</Quantity></Pack></Tare></Item>", "01 1Z1 3 A100:3 P1")]
        public void EachPackageTypeBuildsItsLinesAndPackages(string type, string items, string packages)
        {
            // Every layout ships A100 3 of order 1's 10, so the partial warning always follows.
            Assert.Equal(new[] { "Info: Status OK", Partial }, Ship("Warehouse Shipping Advice " + type, 1, "C100", items));
            var delivery = (JObject)_sl.Values("DeliveryNotes").Single();
            Assert.Equal(type, (string)delivery["U_TRC_ASNT"]);
            // However the packs divide the quantity, the delivery has one line of 3 on BaseLine 0.
            Assert.Equal("A100 3 0", string.Join(",", delivery["DocumentLines"].Select(l => $"{l["ItemCode"]} {l["Quantity"]} {l["BaseLine"]}")));
            // SOI leaves DocumentPackages null, and the empty array turns that into "". In the
            // SOIP row whose first Pack has no Quantity, that pack gets 3 - 1 = 2, and the missing
            // tracking leaves an empty field between two spaces.
            Assert.Equal(packages, string.Join("|", (delivery["DocumentPackages"] ?? new JArray()).Select(p => $"{p["U_TRC_UCC"]} {p["U_TRC_TRACK"]} {p["U_TRC_CARTONCT"]} "
                + string.Join(",", p["DocumentPackageItems"].Select(i => $"{i["ItemCode"]}:{i["Quantity"]}")) + (p["U_TRC_PalletID"] == null ? "" : " " + p["U_TRC_PalletID"]))));
        }

        /// <summary>
        /// Each row gives the layout, the order DocNum, the markup under Order, extra shipment
        /// fields, and either the expected error or "12" for the one row that must succeed. In the
        /// "Invalid package" row the packs hold 2 and 1 against an item of 4, and order 99 does not
        /// exist in Data.
        /// </summary>
        [Theory]
        [InlineData("SOI", 1, "<Item><ItemCode>A100</ItemCode><Quantity>11</Quantity><BaseLine>0</BaseLine></Item>", "", "Quantity shipped exceeds the remaining quantity. To override this you must enable overship. ")]
        [InlineData("SOI", 1, "<Item><ItemCode>A100</ItemCode><Quantity>10</Quantity><BaseLine>0</BaseLine><OvershipItem><OverItem><ItemCode>A100</ItemCode><Quantity>2</Quantity></OverItem></OvershipItem></Item>", "<AllowOvership>Y</AllowOvership>", "12")]
        [InlineData("SOI", 1, "<Item><ItemCode>A100</ItemCode><Quantity>1</Quantity><BaseLine>0</BaseLine><U_TRC_TRACK_SOI>1Z0</U_TRC_TRACK_SOI></Item>", "", "Tracking number has exsited.")]
        [InlineData("SOPI", 1, "<Pack><U_TRC_TRACK>1Z0</U_TRC_TRACK><Item><ItemCode>A100</ItemCode><Quantity>1</Quantity><BaseLine>0</BaseLine></Item></Pack>", "", "Tracking number has exsited.")]
        [InlineData("SOPI", 1, "<Pack><U_TRC_TRACK>1Z5</U_TRC_TRACK><Item><ItemCode>A100</ItemCode><Quantity>1</Quantity><BaseLine>0</BaseLine></Item></Pack><Pack><U_TRC_TRACK>1Z0</U_TRC_TRACK><Item><ItemCode>A100</ItemCode><Quantity>1</Quantity><BaseLine>0</BaseLine></Item></Pack>", "", "Tracking number has exsited.")]
        [InlineData("SOPI", 1, "<Pack><U_TRC_UCC>7</U_TRC_UCC><Item><ItemCode>A100</ItemCode><Quantity>1</Quantity><BaseLine>0</BaseLine></Item></Pack><Pack><U_TRC_UCC>7</U_TRC_UCC><Item><ItemCode>A100</ItemCode><Quantity>1</Quantity><BaseLine>0</BaseLine></Item></Pack>", "", "UCC number should be unique.")]
        [InlineData("SOIP", 1, "<Item><ItemCode>A100</ItemCode><Quantity>4</Quantity><BaseLine>0</BaseLine><Pack><Quantity>2</Quantity></Pack><Pack><Quantity>1</Quantity></Pack></Item>", "", "Invalid package.")]
        [InlineData("SOI", 99, "<Item><ItemCode>A100</ItemCode><Quantity>1</Quantity><BaseLine>0</BaseLine></Item>", "", "Sales order 99 does not exist.")]
        public void OvershipAndTrackingChecks(string type, int docNum, string items, string shipment, string expected)
        {
            // An earlier delivery holds tracking number 1Z0 on a line and on a package.
            Assert.Equal("Info: Status OK", Ship("Warehouse Shipping Advice SOPI", 2, "C100", "<Pack><U_TRC_TRACK>1Z0</U_TRC_TRACK>"
                + Item("K100", 1, 0, "<U_TRC_TRACK_SOI>1Z0</U_TRC_TRACK_SOI>") + "</Pack>").First());
            // Runs after the setup delivery, so tracking number 1Z0 is already in use on a line
            // and on a package.
            var statuses = Ship("Warehouse Shipping Advice " + type, docNum, "C100", items, shipment);
            var deliveries = _sl.Values("DeliveryNotes");
            // "12" marks the overship row: with AllowOvership Y, A100 10 plus an OverItem of 2
            // gives one line of 12.
            if (expected == "12")
            {
                Assert.Equal("Info: Status OK", statuses.First());
                Assert.Equal("12", (string)deliveries.Last["DocumentLines"][0]["Quantity"]);
                Assert.Equal(new JArray(0.0, 5.0), Open("Orders", 1));
            }
            else
            {
                // A rejected shipment returns only the error, without a partial warning.
                Assert.Equal(new[] { "Error: " + expected }, statuses);
                // Only the setup delivery exists, so a failing shipment creates no delivery.
                Assert.Single(deliveries);
            }
        }
    }
}
