using System;
using System.Linq;
using System.Xml;
using Xunit;

namespace Obdalia.Int.Platform.BSPSAPB1SL.Tests
{
    /// <summary>One stand-in for the class (the tests only read); each test connects its own plug-in.</summary>
    public sealed class TransactionData : IDisposable
    {
        // The transfer request's ship date is today, for the ShipDateSelection branches.
        public readonly StandIn StandIn = new StandIn(@"{ ""CompanyDB"": ""SBODEMO"", ""Users"": { ""manager"": ""1234"" },
  ""Entities"": {
    ""ItemGroups"": [ { ""Number"": 101, ""GroupName"": ""Hardware"" } ],
    ""Warehouses"": [ { ""WarehouseCode"": ""01"", ""Inactive"": ""tNO"" }, { ""WarehouseCode"": ""02"", ""Inactive"": ""tNO"" } ],
    ""ShippingTypes"": [ { ""Code"": 1, ""Name"": ""UPS Ground"" }, { ""Code"": 2, ""Name"": ""FedEx"" } ],
    ""Orders"": [ { ""CardCode"": ""C100"", ""DocDate"": ""2026-11-02"", ""DocTotal"": 50, ""U_TRC_3PL"": ""3PLA"", ""DocumentLines"": [ { ""ItemCode"": ""A100"", ""Quantity"": 5 } ] } ],
    ""Invoices"": [ { ""CardCode"": ""C100"", ""DocDate"": ""2026-11-05"", ""DocTotal"": 100, ""TransportationCode"": 1 },
                   { ""CardCode"": ""C200"", ""DocDate"": ""2026-12-01"", ""DocTotal"": 200, ""TransportationCode"": 2, ""DocumentStatus"": ""bost_Close"" } ],
    ""DeliveryNotes"": [ { ""CardCode"": ""C100"", ""DocDate"": ""2026-11-06"", ""DocTotal"": 50 } ],
    ""InventoryTransferRequests"": [ { ""DocDate"": ""2026-11-07"", ""DocDueDate"": """ + DateTime.Today.ToString("yyyy-MM-dd") + @""", ""ToWarehouse"": ""02"",
        ""StockTransferLines"": [ { ""ItemCode"": ""A100"", ""Quantity"": 3, ""WarehouseCode"": ""02"" } ] } ],
    ""Drafts"": [ { ""DocObjectCode"": ""oInvoices"", ""CardCode"": ""C100"", ""DocDate"": ""2026-11-08"", ""DocTotal"": 40, ""TransportationCode"": 1 } ],
    ""PickLists"": [
      { ""PickDate"": ""2026-11-10"", ""Status"": ""ps_Released"", ""U_TRC_UDF1"": ""RUSH"", ""PickListsLines"": [ { ""BaseObjectType"": ""17"", ""OrderEntry"": 1 } ] },
      { ""PickDate"": ""2026-11-21"", ""Status"": ""ps_Picked"", ""U_TRC_UDF1"": ""NORMAL"", ""PickListsLines"": [ { ""BaseObjectType"": ""17"", ""OrderEntry"": 1 } ] },
      { ""PickDate"": ""2026-11-11"", ""Status"": ""ps_Released"", ""PickListsLines"": [ { ""BaseObjectType"": ""1250000001"", ""OrderEntry"": 1 } ] } ] } }");

        public void Dispose() => StandIn.Dispose();
    }

    public class TransactionListTests : IClassFixture<TransactionData>, IDisposable
    {
        private readonly BSPSAPB1SL _plugin = new BSPSAPB1SL();

        public TransactionListTests(TransactionData data)
        {
            _plugin.Connect(ConnectTests.ConnectRequest("localhost:" + data.StandIn.Port));
        }

        /// <summary>
        /// Runs after each test, pairing the Connect in the constructor.
        /// </summary>
        public void Dispose() => _plugin.Disconnect();

        /// <summary>Lists with the request's "Name=Value" pairs, separated by '|'.</summary>
        private XmlNode List(string parameters) =>
            _plugin.GetTransactionList(Host.Request("Search", parameters.Split('|').SelectMany(p => p.Split(new[] { '=' }, 2)).ToArray()));

        /// <summary>
        /// Collects the text of every matching field under Transactions/Transactions in document
        /// order, joined with commas. When nothing matches, the result is an empty string, which is
        /// what the Tomorrow and year-2000 range cases expect.
        /// </summary>
        private static string Values(XmlNode response, string field) =>
            string.Join(",", response.SelectNodes("//Transactions/Transactions/" + field).Cast<XmlNode>().Select(n => n.InnerText));

        [Fact]
        public void DocumentsOfATypeComeWithTheirDrafts()
        {
            var response = List("DocumentType=Invoice");
            Assert.Equal("Transaction Successful", response.SelectSingleNode("ResponseStatus/Status/@StatusMessage").Value);
            // Both invoices come first, then the one draft whose DocObjectCode is oInvoices. The
            // draft's key and ID carry -Draft, and its date 2026-11-08 and total 40 come from the
            // draft data.
            Assert.Equal("1-INV,2-INV,1-Draft-INV", Values(response, "TransactionKey"));
            Assert.Equal("1,2,1-Draft", Values(response, "TransactionID"));
            Assert.Equal("2026-11-05,2026-12-01,2026-11-08", Values(response, "TransactionDate"));
            Assert.Equal("100,200,40", Values(response, "TransactionAmount"));
            Assert.Equal("C100,C200,C100", Values(response, "CustomerName"));
        }

        [Theory]
        [InlineData("DocumentType=SalesOrder", "1-WSO")]
        [InlineData("DocumentType=PurchaseOrderAcknowledgement", "1-POA")]
        [InlineData("DocumentType=AdvanceShipNotice-Alternate", "1-ASN-ALT")]
        [InlineData("DocumentType=WarehouseStockTransferShipmentAdvice", "1-TR")]
        [InlineData("", "1-INV-ALT,1-INV,2-INV-ALT,2-INV,1-POA,1-WSO,1-ASN-ALT,1-ASN,1-TR,1-Draft-INV-ALT,1-Draft-INV,1-PT-WSO,2-PT-WSO,3-PT-WSO,3-TR-PT")]
        public void EachDocumentTypeHasItsKeys(string parameters, string keys)
        {
            // An empty parameters string splits into a single empty name, so no type is chosen.
            // The expectation then holds keys for every type in the data, with the invoices and
            // the draft invoice each also listed under an -ALT key.
            Assert.Equal(keys, Values(List(parameters), "TransactionKey"));
        }

        [Fact]
        public void PickTicketsComeFromThePickLists()
        {
            var response = List("DocumentType=PickTicket");
            Assert.Equal("1-PT-WSO,2-PT-WSO,3-PT-WSO", Values(response, "TransactionKey"));
            Assert.Equal("2026-11-10,2026-11-21,2026-11-11", Values(response, "TransactionDate"));
            // The third pick list, whose line has BaseObjectType 1250000001 rather than 17, is
            // still expected here. 3PLA is the U_TRC_3PL of order 1, the OrderEntry that all three
            // lines name.
            Assert.Equal("3PLA,3PLA,3PLA", Values(response, "CustomerName"));
        }

        [Fact]
        public void TransferPickListsComeFromThePickListsOfTransferRequests()
        {
            var response = List("DocumentType=WarehouseStockTransferShipmentAdvice-PickList");
            Assert.Equal("3-TR-PT", Values(response, "TransactionKey"));
            Assert.Equal("Warehouse Stock Transfer Shipment Advice - Pick List", Values(response, "TransactionType"));
            // 02 is the transfer request's ToWarehouse.
            Assert.Equal("02", Values(response, "CustomerName"));
        }

        [Fact]
        public void InventoryModeListsTheOneEntryOnceTheFiltersAreInSap()
        {
            // ItemGroups keeps a trailing '; ', and both warehouses exist and are active in the
            // data. The expected answer is a single entry with key 0 and customer ALL.
            var response = List("InventoryType=Inventory Report|ItemGroups=Hardware; |WarehousesOrLocations=01;02|SearchMethod=By Warehouse");
            Assert.Equal("Inventory Report", Values(response, "TransactionType"));
            Assert.Equal("0", Values(response, "TransactionKey"));
            Assert.Equal("ALL", Values(response, "CustomerName"));
        }

        /// <summary>
        /// Traced against the data: Open keeps only invoice 1, since invoice 2 is bost_Close. Dates
        /// 2026-11-06 to 2026-12-31 keep invoice 2 (12-01) and the draft (11-08) but drop invoice 1
        /// (11-05). FedEx is shipping type 2. 'rus' is expected to match RUSH. Today and This Week
        /// are expected to match and Tomorrow not, because the transfer request's due date is
        /// written as today.
        /// </summary>
        [Theory]
        [InlineData("DocumentType=Invoice|DocumentStatus=Open", "1-INV")]
        [InlineData("DocumentType=Invoice|DocumentStatus=Closed", "2-INV")]
        [InlineData("DocumentType=Invoice|DocumentStatus=Draft", "1-Draft-INV")]
        [InlineData("DocumentStatus=Draft", "1-Draft-INV-ALT,1-Draft-INV")]
        [InlineData("DocumentType=Invoice|DocumentDate.StartDate=2026-11-06|DocumentDate.EndDate=2026-12-31", "2-INV,1-Draft-INV")]
        [InlineData("DocumentType=Invoice|ShipType=FedEx", "2-INV")]
        [InlineData("DocumentType=PickTicket|DocumentStatus=PickTicket - Picked", "2-PT-WSO")]
        [InlineData("DocumentType=PickTicket|UDF1.Criteria=Contains|UDF1.Value=rus", "1-PT-WSO")]
        [InlineData("DocumentType=WarehouseStockTransferShipmentAdvice-PickList|ShipDateSelection=Today", "3-TR-PT")]
        [InlineData("DocumentType=WarehouseStockTransferShipmentAdvice-PickList|ShipDateSelection=Tomorrow", "")]
        [InlineData("DocumentType=WarehouseStockTransferShipmentAdvice-PickList|ShipDateSelection=This Week", "3-TR-PT")]
        [InlineData("DocumentType=WarehouseStockTransferShipmentAdvice-PickList|ShipDateSelection=Range|ShipDate.StartDate=2000-01-01|ShipDate.EndDate=2000-12-31", "")]
        public void FiltersNarrowTheList(string parameters, string keys)
        {
            Assert.Equal(keys, Values(List(parameters), "TransactionKey"));
        }

        [Theory]
        [InlineData("ItemGroups=Gadgets", "Cannot find Item Group Name 'Gadgets' in SAP")]
        [InlineData("WarehousesOrLocations=07", "Cannot find Warehouse '07' in SAP")]
        public void InventoryModeRefusesFiltersThatSapDoesNotHold(string filter, string message)
        {
            // Only the exception's message is compared, whatever its type. Gadgets is not among
            // the item groups, and 07 is not among warehouses 01 and 02.
            Assert.Equal(message, Assert.ThrowsAny<Exception>(() => List("InventoryType=Catalog|" + filter)).Message);
        }
    }
}
