/*
 * Checks the plugin's partner, item and address list lookups against a _standIn built from Data.
 * The constructor connects and Dispose disconnects, so each test instance uses one connection.
 * Values flattens a response into the inner text of every node an XPath selects, in document
 * order. AssertListed checks that the response severity is Successful.
 */
using System;
using System.Linq;
using System.Xml;
using Xunit;

namespace Obdalia.Int.Platform.BSPSAPB1SL.Tests
{
    public class ListTests : IDisposable
    {
        /// <summary>
        /// C110 is the only partner with a FatherCard (C100), C200 has no addresses and V100 is the
        /// only supplier. L100 and T100 are the non-stock items in group 103, whose name comes from
        /// the OITB table rather than the item.
        /// </summary>
        private const string Data = @"{ ""CompanyDB"": ""SBODEMO"", ""Users"": { ""manager"": ""1234"" },
  ""Entities"": {
    ""BusinessPartners"": [
      { ""CardCode"": ""C100"", ""CardName"": ""Acme Head Office"", ""CardType"": ""cCustomer"", ""BPAddresses"": [
          { ""AddressName"": ""BILL"", ""AddressType"": ""bo_BillTo"", ""Street"": ""1 Main St"", ""Block"": """", ""City"": ""Boston"", ""State"": ""MA"", ""ZipCode"": ""02101"", ""Country"": ""US"" },
          { ""AddressName"": ""SHIP-EAST"", ""AddressType"": ""bo_ShipTo"", ""Street"": ""5 Dock Rd"", ""Block"": ""Unit 2"", ""City"": ""Newark"", ""State"": ""NJ"", ""ZipCode"": ""07101"", ""Country"": ""US"" } ] },
      { ""CardCode"": ""C110"", ""CardName"": ""Acme Store 10"", ""CardType"": ""cCustomer"", ""FatherCard"": ""C100"", ""BPAddresses"": [
          { ""AddressName"": ""STORE10"", ""AddressType"": ""bo_ShipTo"", ""Street"": ""10 Elm St"", ""Block"": """", ""City"": ""Salem"", ""State"": ""MA"", ""ZipCode"": ""01970"", ""Country"": ""US"" } ] },
      { ""CardCode"": ""C200"", ""CardName"": ""Bolt Retail"", ""CardType"": ""cCustomer"", ""BPAddresses"": [] },
      { ""CardCode"": ""V100"", ""CardName"": ""Parts Supply"", ""CardType"": ""cSupplier"", ""BPAddresses"": [
          { ""AddressName"": ""DOCK"", ""AddressType"": ""bo_ShipTo"", ""Street"": ""9 Mill Rd"", ""Block"": """", ""City"": ""Austin"", ""State"": ""TX"", ""ZipCode"": ""73301"", ""Country"": ""US"" } ] } ],
    ""Items"": [
      { ""ItemCode"": ""A100"", ""ItemName"": ""Anchor bolt"", ""ItemType"": ""itItems"", ""BarCode"": ""0001001"", ""ItemsGroupCode"": 101 },
      { ""ItemCode"": ""A200"", ""ItemName"": ""Angle bracket"", ""ItemType"": ""itItems"", ""BarCode"": ""0001002"", ""ItemsGroupCode"": 102 },
      { ""ItemCode"": ""B100"", ""ItemName"": ""Bearing"", ""ItemType"": ""itItems"", ""BarCode"": ""0002001"", ""ItemsGroupCode"": 101 },
      { ""ItemCode"": ""L100"", ""ItemName"": ""Assembly labour"", ""ItemType"": ""itLabor"", ""BarCode"": """", ""ItemsGroupCode"": 103 },
      { ""ItemCode"": ""T100"", ""ItemName"": ""Travel"", ""ItemType"": ""itTravel"", ""BarCode"": """", ""ItemsGroupCode"": 103 } ] },
  ""Tables"": {
    ""OITB"": [ { ""ItmsGrpCod"": 101, ""ItmsGrpNam"": ""Hardware"" }, { ""ItmsGrpCod"": 102, ""ItmsGrpNam"": ""Brackets"" }, { ""ItmsGrpCod"": 103, ""ItmsGrpNam"": ""Services"" } ] } }";

        private readonly StandIn _standIn = new StandIn(Data);
        private readonly BSPSAPB1SL _plugin = new BSPSAPB1SL();

        /// <summary>
        /// xUnit builds a new instance for each test, so each test connects to its own _standIn.
        /// </summary>
        public ListTests()
        {
            _plugin.Connect(ConnectTests.ConnectRequest("localhost:" + _standIn.Port));
        }

        public void Dispose()
        {
            _plugin.Disconnect();
            _standIn.Dispose();
        }

        /// <summary>
        /// Keeps document order, so the assertions also fix the order of the listed entries.
        /// </summary>
        private static string[] Values(XmlNode response, string xpath)
        {
            return response.SelectNodes(xpath).Cast<XmlNode>().Select(n => n.InnerText).ToArray();
        }

        private static void AssertListed(XmlNode response)
        {
            Assert.Equal("Successful", response.SelectSingleNode("ResponseStatus/Status/@StatusSeverity").Value);
        }

        [Fact]
        public void GetPartnerListListsThePartnersOfTheTypeNarrowedByTheConsolidatedParent()
        {
            // The parent value C1 matches C100, the FatherCard of C110, so only C110 is listed.
            // C100 itself is not listed, because it has no parent.
            var response = _plugin.GetPartnerList(Host.Request("Search", "PartnerType", "Customer",
                "ConsolidatedBPSync.Criteria", "Starts With", "ConsolidatedBPSync.Value", "C1"));
            AssertListed(response);
            Assert.Equal(new[] { "C110" }, Values(response, "//Partner/Partner/CUSTNMBR"));
            Assert.Equal(new[] { "Acme Store 10" }, Values(response, "//Partner/Partner/CUSTNAME"));

            // An empty parent value with Starts With still lists V100, which has no parent at all.
            response = _plugin.GetPartnerList(Host.Request("Search", "PartnerType", "Vendor",
                "ConsolidatedBPSync.Criteria", "Starts With", "ConsolidatedBPSync.Value", ""));
            Assert.Equal(new[] { "V100" }, Values(response, "//Partner/Partner/CUSTNMBR"));
        }

        [Fact]
        public void GetItemListListsTheItemsOfTheTypeAndGroup()
        {
            // A200 starts with A but is in Brackets, so A100 is the only match left in Hardware.
            var response = _plugin.GetItemList(Host.Request("Search", "ItemType", "Items", "ItemGrpTypeNam", "Hardware",
                "MatchName.Criteria", "Starts With", "MatchName.Value", "A"));
            AssertListed(response);
            Assert.Equal(new[] { "A100" }, Values(response, "//ITEM/SAP_ITEM_NUMBER"));
            Assert.Equal(new[] { "0001001" }, Values(response, "//ITEM/UPC"));

            // With ItemType All and the Services group, both L100 (itLabor) and T100 (itTravel)
            // end with 100. A100 and B100 also do, but they are in Hardware.
            response = _plugin.GetItemList(Host.Request("Search", "ItemType", "All", "ItemGrpTypeNam", "Services",
                "MatchName.Criteria", "Ends With", "MatchName.Value", "100"));
            Assert.Equal(new[] { "L100", "T100" }, Values(response, "//ITEM/SAP_ITEM_NUMBER"));

            // An empty group and an empty match value leave only the type filter, which selects
            // T100.
            response = _plugin.GetItemList(Host.Request("Search", "ItemType", "Travel", "ItemGrpTypeNam", "",
                "MatchName.Criteria", "Starts With", "MatchName.Value", ""));
            Assert.Equal(new[] { "itTravel" }, Values(response, "//ITEM/ITEM_TYPE"));
        }

        [Fact]
        public void GetAddressListListsTheNonBillToAddressesNarrowedByTheExclusionMatch()
        {
            // Of the customers' non-bill-to addresses, only SHIP-EAST contains SHIP. BILL is a
            // bill-to address, and STORE10 does not match.
            var response = _plugin.GetAddressList(Host.Request("Search", "PartnerType", "Customer",
                "MatchName.Criteria", "Starts With", "MatchName.Value", "C",
                "ExMatchName.Criteria", "Contains", "ExMatchName.Value", "SHIP"));
            AssertListed(response);
            Assert.Equal(new[] { "SHIP-EAST" }, Values(response, "//Partner/Partner/ADRSCODE"));
            Assert.Equal(new[] { "Newark" }, Values(response, "//Partner/Partner/CITY"));

            // With an empty exclusion value, every customer address apart from BILL is listed:
            // SHIP-EAST for C100 and STORE10 for C110. C200 has no addresses.
            response = _plugin.GetAddressList(Host.Request("Search", "PartnerType", "Customer",
                "MatchName.Criteria", "Starts With", "MatchName.Value", "C",
                "ExMatchName.Criteria", "Contains", "ExMatchName.Value", ""));
            Assert.Equal(new[] { "C100", "C110" }, Values(response, "//Partner/Partner/CUSTNMBR"));
        }

        /// <summary>
        /// In a Range both bounds are inclusive: C101–C200 drops C100 and keeps C200, and an empty
        /// bound leaves that side open. An empty Starts With value matches every customer, and Is
        /// Anything ignores its value. V100 never appears because only customers are requested.
        /// </summary>
        [Theory]
        [InlineData("Starts With", "C1", "", "", "C100,C110")]
        [InlineData("Contains", "20", "", "", "C200")]
        [InlineData("Ends With", "10", "", "", "C110")]
        [InlineData("Range", "", "C101", "C200", "C110,C200")]
        [InlineData("Range", "", "C101", "", "C110,C200")]
        [InlineData("Range", "", "", "C150", "C100,C110")]
        [InlineData("Starts With", "", "", "", "C100,C110,C200")]
        [InlineData("Is Anything", "C1", "", "", "C100,C110,C200")]
        public void MatchCriteriaNarrowThePartnerList(string criteria, string value, string from, string to, string expected)
        {
            var response = _plugin.GetPartnerList(Host.Request("Search", "PartnerType", "Customer", "MatchName.Criteria", criteria,
                "MatchName.Value", value, "MatchName.RangeFrom", from, "MatchName.RangeTo", to));
            Assert.Equal(expected.Split(','), Values(response, "//Partner/Partner/CUSTNMBR"));
        }
    }
}
