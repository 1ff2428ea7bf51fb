// Stands in for the SAP Business One Service Layer: the one mapping table between entity sets and the SAP tables that
// SQL reads, under SAP's column names and codes.
using System.Text.Json.Nodes;
using static OData;

static class Company
{
    // Entity set, its collection (null: the entity itself) and the table that each entry is a row of.
    public static readonly (string Set, string Lines, string Table)[] Map =
    {
        ("BusinessPartners", null, "OCRD"), ("BusinessPartners", "BPAddresses", "CRD1"), ("BusinessPartners", "ContactEmployees", "OCPR"),
        ("Items", null, "OITM"), ("Items", "ItemPrices", "ITM1"), ("Items", "ItemWarehouseInfoCollection", "OITW"),
        ("Orders", null, "ORDR"), ("Orders", "DocumentLines", "RDR1"),
        ("PurchaseOrders", null, "OPOR"), ("PurchaseOrders", "DocumentLines", "POR1"),
        ("DeliveryNotes", null, "ODLN"), ("DeliveryNotes", "DocumentLines", "DLN1"), ("DeliveryNotes", "DocumentPackages", "DLN7"),
        ("PurchaseDeliveryNotes", null, "OPDN"), ("PurchaseDeliveryNotes", "DocumentLines", "PDN1"),
        ("Invoices", null, "OINV"), ("Invoices", "DocumentLines", "INV1"),
        ("CreditNotes", null, "ORIN"), ("CreditNotes", "DocumentLines", "RIN1"),
        ("PurchaseInvoices", null, "OPCH"), ("PurchaseInvoices", "DocumentLines", "PCH1"),
        ("Quotations", null, "OQUT"), ("Quotations", "DocumentLines", "QUT1"),
        ("Drafts", null, "ODRF"), ("Drafts", "DocumentLines", "DRF1"),
        ("StockTransfers", null, "OWTR"), ("StockTransfers", "StockTransferLines", "WTR1"),
        ("InventoryTransferRequests", null, "OWTQ"), ("InventoryTransferRequests", "StockTransferLines", "WTQ1"),
        ("PickLists", null, "OPKL"), ("PickLists", "PickListsLines", "PKL1"),
        ("ProductTrees", null, "OITT"), ("ProductTrees", "ProductTreeLines", "ITT1"),
        ("Series", null, "NNM1"), ("Warehouses", null, "OWHS"), ("ShippingTypes", null, "OSHP"), ("ItemGroups", null, "OITB"),
        ("PriceLists", null, "OPLN"), ("SalesPersons", null, "OSLP"), ("UnitOfMeasurements", null, "OUOM"), ("SpecialPrices", null, "OSPP"),
    };

    // SAP column (or TABLE.column) -> the entity's property names, first one present wins; a column not named here
    // takes the property of its own name. A line takes what it lacks from its entity (DocEntry, CardCode, ItemCode, ...).
    static readonly Dictionary<string, string[]> Columns = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["CodeBars"] = "BarCode", ["ItmsGrpCod"] = "ItemsGroupCode|Number", ["ItmsGrpNam"] = "GroupName", ["Price"] = "UnitPrice|Price",
        ["WhsCode"] = "WarehouseCode", ["OpenQty"] = "RemainingOpenQuantity", ["DocStatus"] = "DocumentStatus", ["CANCELED"] = "Cancelled",
        ["ObjType"] = "DocObjectCode", ["VisOrder"] = "VisualOrder", ["ListNum"] = "PriceListNum|PriceListNo|PriceList",
        ["ListName"] = "PriceListName", ["BASE_NUM"] = "BasePriceList", ["SlpCode"] = "SalesPersonCode|SalesEmployeeCode",
        ["SlpName"] = "SalesEmployeeName", ["Commission"] = "CommissionPercent|CommissionForSalesEmployee", ["CommisPcnt"] = "CommissionPercent",
        ["Address"] = "AddressName", ["AdresType"] = "AddressType", ["CntctCode"] = "InternalCode", ["E_MailL"] = "E_Mail", ["Tel1"] = "Phone1",
        ["OnHand"] = "QuantityOnStock|InStock", ["IsCommited"] = "QuantityOrderedByCustomers|Committed", ["OnOrder"] = "QuantityOrderedFromVendors|Ordered",
        ["CardCode"] = "CardCode|Mainsupplier", ["InvntItem"] = "InventoryItem", ["ManBtchNum"] = "ManageBatchNumbers", ["ManSerNum"] = "ManageSerialNumbers",
        ["DfltWH"] = "DefaultWarehouse", ["frozenFor"] = "Frozen", ["InvntryUom"] = "InventoryUOM", ["NumInBuy"] = "PurchaseItemsPerUnit",
        ["NumInSale"] = "SalesItemsPerUnit", ["PurPackMsr"] = "PurchasePackagingUnit", ["PurPackUn"] = "PurchaseQtyPerPackUnit",
        ["SalPackMsr"] = "SalesPackagingUnit", ["SalPackUn"] = "SalesQtyPerPackUnit", ["SalUnitMsr"] = "SalesUnit", ["SuppCatNum"] = "SupplierCatalogNo",
        ["SVolume"] = "SalesUnitVolume", ["SVolUnit"] = "SalesVolumeUnit", ["BWght1Unit"] = "SalesWeightUnit", ["LastPurPrc"] = "LastPurchasePrice",
        ["DelivrdQty"] = "DeliveredQuantity", ["Currency"] = "Currency|PriceCurrency", ["Discount"] = "DiscountPercent",
        ["AbsEntry"] = "Absoluteentry|AbsoluteEntry", ["PickEntry"] = "LineNumber|LineNum", ["OrderLine"] = "OrderRowID",
        ["BaseObject"] = "BaseObjectType", ["PickQtty"] = "PickedQuantity", ["RelQtty"] = "ReleasedQuantity",
        ["ObjectCode"] = "Document", ["NumSize"] = "DigitNumber", ["BeginStr"] = "Prefix", ["EndStr"] = "Suffix", ["SeriesName"] = "Name",
        ["TrnspCode"] = "Code", ["TrnspName"] = "Name", ["UomEntry"] = "AbsEntry", ["UomName"] = "Name",
        ["OITT.Code"] = "TreeCode", ["OITT.Qauntity"] = "Quantity", ["ITT1.Code"] = "ItemCode", ["ITT1.Father"] = "TreeCode", ["ITT1.Warehouse"] = "Warehouse|WarehouseCode",
        ["DLN7.PackageNum"] = "Number", ["CRD1.LineNum"] = "RowNum",
    }.ToDictionary(kv => kv.Key, kv => kv.Value.Split('|'), StringComparer.OrdinalIgnoreCase);

    // The Service Layer's enumerations as SAP stores them.
    static readonly Dictionary<string, string> Codes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["bost_Open"] = "O", ["bost_Close"] = "C", ["bost_Paid"] = "C", ["bost_Delivered"] = "C", ["tYES"] = "Y", ["tNO"] = "N",
        ["cCustomer"] = "C", ["cSupplier"] = "S", ["cLid"] = "L", ["bo_ShipTo"] = "S", ["bo_BillTo"] = "B",
        ["iNotATree"] = "N", ["iSalesTree"] = "S", ["iAssemblyTree"] = "A", ["iProductionTree"] = "P", ["iTemplateTree"] = "T", ["iIngredient"] = "I",
        ["ps_Released"] = "R", ["ps_Picked"] = "Y", ["ps_PartiallyPicked"] = "P", ["ps_PartiallyDelivered"] = "D", ["ps_Closed"] = "C",
        ["dDocument_Items"] = "I", ["dDocument_Service"] = "S", ["InventoryTransferRequest"] = "1250000001",
    };

    // The value of a table's column for an entity, or for a line of it.
    public static object Value(string table, string column, JsonObject row, JsonObject entity)
    {
        var names = (Columns.GetValueOrDefault(table + "." + column) ?? Columns.GetValueOrDefault(column) ?? []).Append(column);
        var node = names.Select(n => row[n]).FirstOrDefault(n => n != null) ?? names.Select(n => entity?[n]).FirstOrDefault(n => n != null);
        var v = Val(node);
        return v is string s && (Codes.TryGetValue(s, out var c) || (c = Docs.FirstOrDefault(d => d.Name.Equals(s, StringComparison.OrdinalIgnoreCase)).Code) != null) ? c : v;
    }
}
