using System;
using System.Linq;
using System.Xml;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Obdalia.Int.Platform.BSPSAPB1SL.Tests
{
    /// <summary>ExportTransactions of AR Invoice, Invoice (AP) and Warehouse Stock Transfer Receipt Advice.</summary>
    public class ExportInvoiceTransferTests : IDisposable
    {
        // Order 501 (lot LOT-9 allocated to its B100 line, serial SN-2 to its S100 line, a freight line), invoice INV-1 of store S10, PO 601 with
        // 6 of 10 received by GRPO 651, transfer request 701 (3 of its A100 line transferred already), pick list 3,
        // request 702 from warehouse 03 (its B100 line allocated B-1:2 and B-2:1), pick list 4 partially picked.
        private const string Data = @"{ ""CompanyDB"": ""SBODEMO"", ""Users"": { ""manager"": ""1234"" },
  ""Entities"": {
    ""BusinessPartners"": [ { ""CardCode"": ""C100"", ""CardType"": ""cCustomer"", ""PriceListNum"": 1 }, { ""CardCode"": ""V100"", ""CardType"": ""cSupplier"", ""PriceListNum"": 1 } ],
    ""Items"": [ { ""ItemCode"": ""A100"", ""ItemPrices"": [ { ""PriceList"": 1, ""Price"": 10 } ] }, { ""ItemCode"": ""B100"", ""ManageBatchNumbers"": ""tYES"" },
                 { ""ItemCode"": ""S100"", ""ManageSerialNumbers"": ""tYES"" } ],
    ""Warehouses"": [ { ""WarehouseCode"": ""01"", ""EnableBinLocations"": ""tNO"" }, { ""WarehouseCode"": ""02"", ""EnableBinLocations"": ""tYES"" } ],
    ""BinLocations"": [ { ""AbsEntry"": 5, ""BinCode"": ""02-A1"" } ],
    ""Orders"": [ { ""DocNum"": 501, ""CardCode"": ""C100"", ""DocumentLines"": [ { ""ItemCode"": ""A100"", ""Quantity"": 5, ""UnitPrice"": 10 }, { ""ItemCode"": ""B100"", ""Quantity"": 2, ""UnitPrice"": 20 },
        { ""ItemCode"": ""S100"", ""Quantity"": 1, ""UnitPrice"": 90 } ],
        ""DocumentAdditionalExpenses"": [ { ""LineNum"": 0, ""ExpenseCode"": 1, ""LineTotal"": 15, ""LineTotalFC"": 0, ""PaidToDate"": 0, ""Status"": ""bost_Open"" } ] } ],
    ""Invoices"": [ { ""CardCode"": ""C100"", ""NumAtCard"": ""INV-1"", ""U_TRC_ConsSt"": ""S10"" } ],
    ""PurchaseOrders"": [ { ""DocNum"": 601, ""CardCode"": ""V100"", ""DocumentLines"": [ { ""ItemCode"": ""A100"", ""Quantity"": 10, ""UnitPrice"": 4 } ] } ],
    ""PurchaseDeliveryNotes"": [ { ""DocNum"": 651, ""CardCode"": ""V100"", ""DocumentLines"": [ { ""ItemCode"": ""A100"", ""Quantity"": 6, ""BaseType"": 22, ""BaseEntry"": 1, ""BaseLine"": 0 } ] } ],
    ""InventoryTransferRequests"": [ { ""DocNum"": 701, ""FromWarehouse"": ""01"", ""ToWarehouse"": ""02"", ""StockTransferLines"": [
        { ""ItemCode"": ""A100"", ""Quantity"": 4 }, { ""ItemCode"": ""B100"", ""Quantity"": 3, ""BatchNumbers"": [ { ""BatchNumber"": ""B-1"", ""Quantity"": 3 } ] },
        { ""ItemCode"": ""S100"", ""Quantity"": 1, ""SerialNumbers"": [ { ""InternalSerialNumber"": ""SN-1"", ""Quantity"": 1 } ] } ] },
      { ""DocNum"": 702, ""FromWarehouse"": ""03"", ""ToWarehouse"": ""02"", ""StockTransferLines"": [ { ""ItemCode"": ""A100"", ""Quantity"": 2 },
        { ""ItemCode"": ""B100"", ""Quantity"": 4, ""BatchNumbers"": [ { ""BatchNumber"": ""B-1"", ""Quantity"": 2 }, { ""BatchNumber"": ""B-2"", ""Quantity"": 1 } ] } ] } ],
    ""StockTransfers"": [ { ""StockTransferLines"": [ { ""ItemCode"": ""A100"", ""Quantity"": 3, ""BaseType"": ""InventoryTransferRequest"", ""BaseEntry"": 1, ""BaseLine"": 0 } ] } ],
    ""PickLists"": [ { ""Absoluteentry"": 3, ""Status"": ""ps_Picked"", ""PickListsLines"": [ { ""OrderEntry"": 1, ""OrderRowID"": 1, ""PickStatus"": ""ps_Picked"", ""PickedQuantity"": 3 } ] },
      { ""Absoluteentry"": 4, ""Status"": ""ps_PartiallyPicked"", ""PickListsLines"": [ { ""OrderEntry"": 1, ""OrderRowID"": 0, ""PickStatus"": ""ps_Picked"", ""PickedQuantity"": 1 },
        { ""OrderEntry"": 2, ""OrderRowID"": 0, ""PickStatus"": ""ps_PartiallyPicked"", ""PickedQuantity"": 1 } ] } ] },
  ""Tables"": {
    ""OACT"": [ { ""AcctCode"": ""_SYS00000000120"", ""ActId"": 400010 } ],
    ""OITL"": [ { ""LogEntry"": 7, ""DocEntry"": 1, ""DocLine"": 1, ""DocType"": 17, ""ApplyType"": 17, ""ItemCode"": ""B100"" }, { ""LogEntry"": 8, ""DocEntry"": 1, ""DocLine"": 2, ""DocType"": 17, ""ApplyType"": 17, ""ItemCode"": ""S100"" } ],
    ""ITL1"": [ { ""LogEntry"": 7, ""ItemCode"": ""B100"", ""MdAbsEntry"": 1, ""SysNumber"": 1, ""AllocQty"": 2 }, { ""LogEntry"": 8, ""ItemCode"": ""S100"", ""MdAbsEntry"": 1, ""SysNumber"": 1, ""AllocQty"": 1 } ],
    ""OSRN"": [ { ""AbsEntry"": 1, ""ItemCode"": ""S100"", ""DistNumber"": ""SN-2"", ""SysNumber"": 1 } ], ""OSRI"": [ { ""ItemCode"": ""S100"", ""SysSerial"": 1, ""Status"": 0 } ],
    ""OBTN"": [ { ""AbsEntry"": 1, ""ItemCode"": ""B100"", ""DistNumber"": ""LOT-9"", ""SysNumber"": 1 } ] } }";

        /// <summary>
        /// This name is used both as the transaction type of the partner block and as the type of
        /// the exported transaction, so the two always agree.
        /// </summary>
        private const string Transfer = "Warehouse Stock Transfer Receipt Advice";
        private readonly StandIn _standIn = new StandIn(Data);
        private readonly ServiceLayerClient _sl;
        /// <summary>
        /// Stays null until Connect runs, and Dispose allows for that.
        /// </summary>
        private BSPSAPB1SL _plugin;

        public ExportInvoiceTransferTests()
        {
            // Field initializers run before the constructor body, so _standIn is already built
            // when its Port is read here.
            _sl = new ServiceLayerClient(_standIn.Port);
        }

        public void Dispose()
        {
            _plugin?.Disconnect();
            _standIn.Dispose();
        }

        /// <summary>Connects with company-level settings (partner level on) and one partner-level block.</summary>
        private void Connect(string account, string txnType, params string[] partnerSettings)
        {
            // With no company settings, UsePartnerLevelSettings is the only setting sent at
            // company level.
            Connect(new string[0], account, txnType, partnerSettings);
        }

        /// <summary>
        /// partnerSettings is a flat list of name, value pairs; a trailing name without a value is
        /// dropped, since the pair count is the length divided by two (5 strings give 2 pairs).
        /// </summary>
        private void Connect(string[] companySettings, string account, string txnType, params string[] partnerSettings)
        {
            var host = new XmlDocument();
            // One Parameters block keyed by account id and transaction type, with one Parameter of
            // Type Configuration for each pair; ("DuplicateInvoice", "true") gives <Parameter
            // Name='DuplicateInvoice' Type='Configuration'>true</Parameter>. Names and values go
            // in unescaped.
            host.LoadXml($"<Settings><Parameters AccountID='{account}' TransactionType='{txnType}'>"
                + string.Concat(Enumerable.Range(0, partnerSettings.Length / 2).Select(i =>
                    $"<Parameter Name='{partnerSettings[2 * i]}' Type='Configuration'>{partnerSettings[2 * i + 1]}</Parameter>"))
                + "</Parameters></Settings>");
            _plugin = new BSPSAPB1SL { HostSettings = host };
            // The password 1234 is the one Data gives user manager; UsePartnerLevelSettings true
            // always comes first, and any companySettings pairs follow it.
            _plugin.Connect(ConnectTests.ConnectRequest("localhost:" + _standIn.Port, "1234", new[] { "UsePartnerLevelSettings", "true" }.Concat(companySettings).ToArray()));
        }

        /// <summary>Exports one transaction and returns its statuses as "Severity: message".</summary>
        private string[] Export(string txnType, string header, string lines)
        {
            var request = new XmlDocument();
            // Header and line markup are inserted as given, so callers pass ready XML fragments.
            request.LoadXml($"<Request><Transactions><Transaction TransactionType='{txnType}'><Header>{header}</Header>{lines}</Transaction></Transactions></Request>");
            // Each Status element becomes one string, kept in response order, so a warning
            // followed by the closing Info status compares as a two-element array.
            return _plugin.ExportTransactions(request.DocumentElement).SelectNodes("ResponseStatus/Status").Cast<XmlElement>()
                .Select(s => s.GetAttribute("StatusSeverity") + ": " + s.GetAttribute("StatusMessage")).ToArray();
        }

        /// <summary>
        /// The extra markup follows Quantity inside the line; Line("A100", 5,
        /// "&lt;BaseLine&gt;0&lt;/BaseLine&gt;") gives
        /// &lt;Line&gt;&lt;ItemCode&gt;A100&lt;/ItemCode&gt;&lt;Quantity&gt;5&lt;/Quantity&gt;&lt;BaseLine&gt;0&lt;/BaseLine&gt;&lt;/Line&gt;.
        /// </summary>
        private static string Line(string item, int qty, string more) =>
            $"<Line><ItemCode>{item}</ItemCode><Quantity>{qty}</Quantity>{more}</Line>";

        /// <summary>
        /// The lines name the order by its DocNum 501 (BaseRef) and by line index. That order is
        /// the first Orders entity, so the lines are expected to link to entry 1 with type 17, the
        /// Orders code in OData.Docs. Each line invoices its order line in full (5, 2 and 1 of 5, 2
        /// and 1), and the order is expected to close.
        /// </summary>
        [Fact]
        public void ARInvoiceOnOrderLinesTakesTheOrdersLotsAndFreightAndClosesTheOrder()
        {
            // With this PRICEVERIFICATION value, the test expects a price difference to give a
            // warning and keep the EDI price.
            Connect("C100", "AR Invoice", "PRICEVERIFICATION", "Assign the EDI Unit Price (Warning)");
            // Only B100 differs from its order line (19 against 20), so exactly one price warning
            // is expected.
            var statuses = Export("AR Invoice", "<CardCode>C100</CardCode><NumAtCard>INV-2</NumAtCard><U_TRC_ASNT>No ASN</U_TRC_ASNT>",
                Line("A100", 5, "<UnitPrice>10</UnitPrice><BaseRef>501</BaseRef><BaseLine>0</BaseLine>")
                + Line("B100", 2, "<UnitPrice>19</UnitPrice><BaseRef>501</BaseRef><BaseLine>1</BaseLine>")
                + Line("S100", 1, "<UnitPrice>90</UnitPrice><BaseRef>501</BaseRef><BaseLine>2</BaseLine>"));
            Assert.Equal(new[] { "Warning: Price Difference for Item: B100 EDI price: 19 SAP price: 20. EDI price has been assigned.", "Info: Status OK" }, statuses);

            JObject invoice = _sl.Send("Invoices(2)");
            Assert.Equal(new[] { "1|17|0", "1|17|1", "1|17|2" }, invoice["DocumentLines"].Select(l => $"{l["BaseEntry"]}|{l["BaseType"]}|{l["BaseLine"]}"));
            Assert.Equal("LOT-9", (string)invoice["DocumentLines"][1]["BatchNumbers"][0]["BatchNumber"]);
            Assert.Equal("SN-2", (string)invoice["DocumentLines"][2]["SerialNumbers"][0]["InternalSerialNumber"]);
            // The order's freight line (expense 1, total 15) is expected to carry the order's
            // DocEntry 1 as its base.
            Assert.Equal(1, (int)invoice["DocumentAdditionalExpenses"][0]["BaseDocEntry"]);
            Assert.Equal("bost_Close", (string)_sl.Send("Orders(1)")["DocumentStatus"]);
        }

        [Fact]
        public void ServiceARInvoicePostsToTheLedgerAccount()
        {
            Connect("C100", "AR Invoice");
            // The ASN type SOI is accepted, as No ASN is in the test above, while the refusal
            // tests below show that an unknown or empty type is rejected.
            Assert.Equal(new[] { "Info: Status OK" }, Export("AR Invoice",
                "<CardCode>C100</CardCode><DocType>Service</DocType><U_TRC_ASNT>SOI</U_TRC_ASNT>",
                "<Line><AccountCode>400-010</AccountCode><LineTotal>120</LineTotal></Line>"));
            JObject invoice = _sl.Send("Invoices(2)");
            Assert.Equal("dDocument_Service", (string)invoice["DocType"]);
            // The EDI gives account 400-010, and the only OACT row has ActId 400010, the same
            // digits without the dash, so the line is expected to carry that row's AcctCode.
            Assert.Equal("_SYS00000000120", (string)invoice["DocumentLines"][0]["AccountCode"]);
            Assert.Null(invoice["DocumentLines"][0]["ItemCode"]);
        }

        /// <summary>
        /// Three flows on purchase order 601 (entry 1). By default the invoice is based on the
        /// order (type 22); with CreateAPInoviceDraft it becomes a draft with no base link; with
        /// APflow PO/GRPO/Inv it is based on GRPO 651 (type 20, entry 1). The first row sends an
        /// empty name and value, so no flow setting is given.
        /// </summary>
        [Theory]
        [InlineData("", "", "PurchaseInvoices", "Invoice", "1|22")]
        [InlineData("CreateAPInoviceDraft", "true", "Drafts", "Draft Invoice", "|")]
        [InlineData("APflow", "PO/GRPO/Inv", "PurchaseInvoices", "Invoice", "1|20")]
        public void APInvoiceOnThePurchaseOrderIsPostedAsTheSettingsSay(string setting, string value, string set, string type, string baseDoc)
        {
            Connect("V100", "Invoice", setting, value);
            var request = new XmlDocument();
            // The header names the purchase order by DocNum 601 and the line by BaseLine 0,
            // without a BaseEntry.
            request.LoadXml("<Request><Transactions><Transaction TransactionType='Invoice'><Header><CardCode>V100</CardCode><DocNum>601</DocNum><DocType>Item</DocType></Header>"
                + Line("A100", 6, "<UnitPrice>4</UnitPrice><BaseLine>0</BaseLine>") + "</Transaction></Transactions></Request>");
            // Only the first status is read; its TransactionType and TransactionKey tell which
            // kind of document was created and its key.
            var status = (XmlElement)_plugin.ExportTransactions(request.DocumentElement).SelectSingleNode("ResponseStatus/Status");
            Assert.Equal("Status OK", status.GetAttribute("StatusMessage"));
            Assert.Equal(type, status.GetAttribute("TransactionType"));

            JObject invoice = _sl.Send($"{set}({status.GetAttribute("TransactionKey")})");
            var line = invoice["DocumentLines"].Single();
            Assert.Equal(baseDoc, $"{line["BaseEntry"]}|{line["BaseType"]}");
            Assert.Equal(set == "Drafts" ? "18" : "oPurchaseInvoices", (string)invoice["DocObjectCode"]);
            // GRPO 651 received the 6 units that the invoice bills, so only the flow based on it
            // is expected to close it; the other two flows leave it open.
            Assert.Equal(baseDoc == "1|20" ? "bost_Close" : "bost_Open", (string)_sl.Send("PurchaseDeliveryNotes(1)")["DocumentStatus"]);
        }

        /// <summary>
        /// Two B100 lines share batch B-1 (2 on the first line, 1 on the second), and the second
        /// line adds B-2:2. Each line is expected to keep exactly its own lots, so B-1 totals 3
        /// across the invoice without being merged or repeated.
        /// </summary>
        [Fact]
        public void APInvoiceLinesOfABatchItemShareTheBatchesOfTheirLotsWithoutCountingOneTwice()
        {
            Connect("V100", "Invoice");
            Assert.Equal(new[] { "Info: Status OK" }, Export("Invoice", "<CardCode>V100</CardCode><DocType>Item</DocType>",
                Line("B100", 2, "<UnitPrice>5</UnitPrice><Lot type='batch'><BatchNumber>B-1</BatchNumber><Quantity>2</Quantity></Lot>")
                + Line("B100", 3, "<UnitPrice>5</UnitPrice><Lot type='batch'><BatchNumber>B-1</BatchNumber><Quantity>1</Quantity></Lot><Lot type='batch'><BatchNumber>B-2</BatchNumber><Quantity>2</Quantity></Lot>")));
            Assert.Equal(new[] { "B-1:2", "B-1:1,B-2:2" }, _sl.Values("PurchaseInvoices").Single()["DocumentLines"]
                .Select(l => string.Join(",", l["BatchNumbers"].Select(b => $"{b["BatchNumber"]}:{b["Quantity"]}"))));
        }

        [Fact]
        public void TransferReceiptOnTheRequestCarriesBatchesSerialsAndBinsAndLeavesTheRequestOpen()
        {
            Connect("02", Transfer);
            var statuses = Export(Transfer, "<DocNum>701</DocNum><ToWarehouse>02</ToWarehouse>",
                Line("A100", 1, "<BaseLine>0</BaseLine><BinAllocation><BinCode>02-A1</BinCode><Quantity>1</Quantity></BinAllocation>")
                + Line("B100", 2, "<BaseLine>1</BaseLine><Lot><BatchNumber>B-1</BatchNumber><Quantity>2</Quantity></Lot>")
                + Line("S100", 1, "<BaseLine>2</BaseLine><Lot><InternalSerialNumber>SN-1</InternalSerialNumber><Quantity>1</Quantity></Lot>"));
            // The message itself begins with Warning:, so the severity prefix repeats it.
            Assert.Equal(new[] { "Warning: Warning: Inventory Transfer Request '701' is partially received.", "Info: Status OK" }, statuses);

            JObject transfer = _sl.Send("StockTransfers(2)");
            // The EDI header gives only ToWarehouse, so the source warehouse 01 is expected to
            // come from the request.
            Assert.Equal("01|02", $"{transfer["FromWarehouse"]}|{transfer["ToWarehouse"]}");
            var lines = transfer["StockTransferLines"];
            Assert.Equal(new[] { "1|0", "1|1", "1|2" }, lines.Select(l => $"{l["BaseEntry"]}|{l["BaseLine"]}"));
            // In Data, bin 02-A1 is AbsEntry 5 and belongs to warehouse 02, which has bin
            // locations enabled; the allocation is expected as a to-warehouse entry.
            Assert.Equal("5|batToWarehouse", $"{lines[0]["StockTransferLinesBinAllocations"][0]["BinAbsEntry"]}|{lines[0]["StockTransferLinesBinAllocations"][0]["BinActionType"]}");
            Assert.Equal("B-1", (string)lines[1]["BatchNumbers"][0]["BatchNumber"]);
            Assert.Equal("SN-1", (string)lines[2]["SerialNumbers"][0]["InternalSerialNumber"]);
            JObject request = _sl.Send("InventoryTransferRequests(1)");
            Assert.Equal("bost_Open", (string)request["DocumentStatus"]);
            Assert.Equal(new[] { "bost_Close", "bost_Open", "bost_Close" }, request["StockTransferLines"].Select(l => (string)l["LineStatus"]));
        }

        /// <summary>
        /// Pick list 3's one line points at order entry 1, row 1, which is the B100 line of request
        /// 701 (3 allocated to B-1). The receipt names that line by BaseEntry and BaseLine and
        /// takes all 3. Only the last, closing status is checked.
        /// </summary>
        [Fact]
        public void TransferReceiptOnAPickListTakesTheRequestOfEachLine()
        {
            Connect("02", Transfer);
            Assert.Equal("Info: Status OK", Export(Transfer, "<PickIdNo>3</PickIdNo><ToWarehouse>02</ToWarehouse>",
                Line("B100", 3, "<BaseEntry>1</BaseEntry><BaseLine>1</BaseLine><Lot><BatchNumber>B-1</BatchNumber><Quantity>3</Quantity></Lot>")).Last());
            Assert.Equal("1|1|3", string.Join("|", _sl.Send("StockTransfers(2)")["StockTransferLines"].Select(l => $"{l["BaseEntry"]}|{l["BaseLine"]}|{l["Quantity"]}")));
        }

        /// <summary>
        /// Pick list 4 covers row 0 of request entry 1 (701, from warehouse 01) and row 0 of entry
        /// 2 (702, from 03). One transfer is expected for each request, each from its own request's
        /// warehouse.
        /// </summary>
        [Fact]
        public void TransferReceiptOnAPartiallyPickedListPostsEachRequestFromItsOwnWarehouse()
        {
            Connect("02", Transfer);
            Assert.Equal("Info: Status OK", Export(Transfer, "<PickIdNo>4</PickIdNo><ToWarehouse>02</ToWarehouse>",
                Line("A100", 1, "<BaseEntry>1</BaseEntry><BaseLine>0</BaseLine>") + Line("A100", 1, "<BaseEntry>2</BaseEntry><BaseLine>0</BaseLine>")).Last());
            // Skip(1) passes over the transfer already in Data; the new transfers follow in the
            // order 01, then 03.
            Assert.Equal(new[] { "01", "03" }, _sl.Values("StockTransfers").Skip(1).Select(t => (string)t["FromWarehouse"]));
        }

        /// <summary>
        /// Here the override is a company-level setting. Request 701's B100 line is allocated
        /// B-1:3. Receiving 1 of B-7 is expected to put B-7:1 first and cut B-1 to 2, which keeps
        /// the line's total of 3.
        /// </summary>
        [Fact]
        public void OverrideLotsAllocatedOnTransferRequestRewritesTheRequestsBatches()
        {
            Connect(new[] { "OverrideLotsAllocatedOnTransferRequest", "true" }, "02", Transfer);
            Assert.Equal("Info: Status OK", Export(Transfer, "<DocNum>701</DocNum><ToWarehouse>02</ToWarehouse>",
                Line("B100", 1, "<BaseLine>1</BaseLine><Lot><BatchNumber>B-7</BatchNumber><Quantity>1</Quantity></Lot>")).Last());
            Assert.Equal(new[] { "B-7:1", "B-1:2" }, _sl.Send("InventoryTransferRequests(1)")["StockTransferLines"][1]["BatchNumbers"].Select(b => $"{b["BatchNumber"]}:{b["Quantity"]}"));
            Assert.Equal("B-7", (string)_sl.Send("StockTransfers(2)")["StockTransferLines"][0]["BatchNumbers"][0]["BatchNumber"]);
        }

        /// <summary>
        /// Request 702 (entry 2) allocates B-1:2 and B-2:1 to its B100 line. Receiving 3 of B-1
        /// takes the 1 beyond B-1's 2 from B-2, the batch the EDI doesn't name, giving B-1:3 and
        /// one new transfer. Receiving 4 needs 2 beyond B-1's 2, but B-2 has only 1, so the receipt
        /// is refused and the request keeps its batches.
        /// </summary>
        [Theory]
        [InlineData(3, "Info: Status OK")]
        [InlineData(4, "Error: The quantity of Batch 'B-1' has exceeds the quantity in Inventory Transfer Request.")]
        public void OverrideLotsTakesTheExcessOfASharedBatchFromTheRequestOnlyBatches(int qty, string status)
        {
            Connect(new[] { "OverrideLotsAllocatedOnTransferRequest", "true" }, "02", Transfer);
            Assert.Equal(status, Export(Transfer, "<DocNum>702</DocNum><ToWarehouse>02</ToWarehouse>",
                Line("B100", qty, $"<BaseLine>1</BaseLine><Lot><BatchNumber>B-1</BatchNumber><Quantity>{qty}</Quantity></Lot>")).Last());
            Assert.Equal(qty == 3 ? "B-1:3" : "B-1:2|B-2:1", string.Join("|", _sl.Send("InventoryTransferRequests(2)")["StockTransferLines"][1]["BatchNumbers"].Select(b => $"{b["BatchNumber"]}:{b["Quantity"]}")));
            // Data holds one transfer, so a count of 2 means the receipt was posted and 1 means it
            // was not.
            Assert.Equal(qty == 3 ? 2 : 1, _sl.Values("StockTransfers").Count);
        }

        /// <summary>
        /// Data holds invoice INV-1 of store S10 for C100. Row one matches both the number and the
        /// store under the default check. In row two the store differs, but the check Customer Ref.
        /// NO. compares the number alone. Row three passes the duplicate check and fails on sales
        /// order 999. Rows four and five fail on the ASN type, where an absent type shows as ''.
        /// Row six refuses purchase order 999.
        /// </summary>
        [Theory]
        [InlineData("AR Invoice", "<NumAtCard>INV-1</NumAtCard><U_TRC_ConsSt>S10</U_TRC_ConsSt><U_TRC_ASNT>SOI</U_TRC_ASNT>", "", "Error: Duplicate NumAtCard: INV-1 and Store #: S10")]
        [InlineData("AR Invoice", "<NumAtCard>INV-1</NumAtCard><U_TRC_ConsSt>S20</U_TRC_ConsSt><U_TRC_ASNT>SOI</U_TRC_ASNT>", "Customer Ref. NO.", "Error: Duplicate NumAtCard: INV-1")]
        [InlineData("AR Invoice", "<NumAtCard>INV-1</NumAtCard><U_TRC_ConsSt>S20</U_TRC_ConsSt><U_TRC_ASNT>SOI</U_TRC_ASNT><DocNum>999</DocNum>", "", "Sales order 999 does not exist.")]
        [InlineData("AR Invoice", "<NumAtCard>INV-3</NumAtCard><U_TRC_ASNT>Express</U_TRC_ASNT>", "", "Invalid ASN Type: 'Express'")]
        [InlineData("AR Invoice", "<NumAtCard>INV-3</NumAtCard>", "", "Invalid ASN Type: ''")]
        [InlineData("Invoice", "<DocNum>999</DocNum><DocType>Item</DocType>", "", "Purchase order 999 does not exist.")]
        public void DuplicateInvoicesAndMissingBaseDocumentsAreRefused(string txnType, string header, string check, string message)
        {
            // The card code and the partner account follow the transaction type: V100 for the AP
            // Invoice, C100 for the AR Invoice.
            Connect(txnType == "Invoice" ? "V100" : "C100", txnType, "DuplicateInvoice", "true", "DuplicateInvoiceCheck", check);
            // A BaseEntry is added only when the header names no DocNum, so rows with a DocNum
            // give the base document only by its number.
            Assert.Equal(new[] { "Error: " + message }, Export(txnType, "<CardCode>" + (txnType == "Invoice" ? "V100" : "C100") + "</CardCode>" + header,
                Line("A100", 1, "<UnitPrice>10</UnitPrice><BaseLine>0</BaseLine>" + (header.Contains("DocNum") ? "" : "<BaseEntry>1</BaseEntry>"))));
            // A refusal writes nothing: Invoices still holds only Data's INV-1, and there are no
            // purchase invoices.
            Assert.Single(_sl.Values("Invoices"));
            Assert.Empty(_sl.Values("PurchaseInvoices"));
        }

        [Theory]
        [InlineData("<DocNum>799</DocNum>", "A100", 1, "0", "", "Error: Cannot find Inventory Transfer Request 799 in SAP.")]
        [InlineData("<DocNum>701</DocNum>", "A100", 1, "9", "", "Error: Unable to create Inventory Transfer. Inventory Transfer Request 701 does not contain Line 9.")]
        [InlineData("<DocNum>701</DocNum>", "B100", 1, "0", "", "Error: Unable to create Inventory Transfer. Inventory Transfer Request 701 does not contain B100 or BaseLine mismatched.")]
        [InlineData("<DocNum>701</DocNum>", "A100", 2, "0", "", "Error: Unable to create Inventory Transfer. Quantity for Item A100|BaseLine 0 is over received.")]
        [InlineData("<DocNum>701</DocNum>", "B100", 4, "1", "", "Error: Unable to create Inventory Transfer. Quantity for Item B100|BaseLine 1 is over received.")]
        [InlineData("<DocNum>701</DocNum>", "B100", 1, "1", "B-7", "Error: The Batch/Serial numbers allocated in the EDI don't match the Batch/Serial numbers allocated in Inventory Transfer Request 701!")]
        public void TransferReceiptLinesMustMatchTheRequestAndItsOpenQuantity(string header, string item, int qty, string baseLine, string batch, string message)
        {
            Connect("02", Transfer);
            // A lot is sent only when the row names a batch, and it carries the line's whole
            // quantity.
            string lot = batch == "" ? "" : $"<Lot><BatchNumber>{batch}</BatchNumber><Quantity>{qty}</Quantity></Lot>";
            Assert.Equal(new[] { "Error: " + message }, Export(Transfer, header + "<ToWarehouse>02</ToWarehouse>", Line(item, qty, $"<BaseLine>{baseLine}</BaseLine>" + lot)));
            // Only Data's transfer remains, so no refused receipt was posted.
            Assert.Single(_sl.Values("StockTransfers"));
        }
    }
}
