/*
 * Registers a fixed set of named SQL queries, one per name, each guarded so it is created only
 * when CheckSQLQueryExist reports that name as absent. Nothing is updated or deleted, so a query
 * text edited here reaches only systems where that name does not exist yet; an existing query
 * keeps its old text. The texts use bracketed identifiers and colon-prefixed named placeholders,
 * and this code binds no values into them. The queries read item and warehouse stock, prices, pick
 * lists and bin allocations, serial and batch details, document lines, customers, numbering
 * series, commission settings and field definitions.
 */
using Obdalia.Int.Platform.BSPPlugin;

namespace Obdalia.Int.Platform.BSPSAPB1SL
{
    public partial class BSPSAPB1SL : BSPBasePlugin

    {
        /// <summary>
        /// Runs each check-then-create pair in turn, and no pair depends on another's result.
        /// Nothing here catches exceptions, so if a check or create call throws, the later names
        /// are skipped. Because every name is checked first, running the method again only creates
        /// names that are still absent. The name string is the key in both calls, so renaming one
        /// registers a second query and leaves the first in place.
        /// </summary>
        private void CreateALLSQLQuery()
        {

            // The RIGHT OUTER JOIN keeps the group row even when no item points at it. A group
            // name with three items returns its code three times, a group with no items returns
            // one row with a null ItmsGrpCod, and an unknown name returns no rows.
            if (!CheckSQLQueryExist("TRCGetItmGroupName"))
            {
                // :ItmsGrpNam is a named placeholder that stays in the stored text as written. The
                // same holds for every colon-prefixed token below, and no value is substituted
                // anywhere in this method.
                var sqlQuery = @"SELECT [OITM].[ItmsGrpCod] FROM [OITM] RIGHT OUTER JOIN [OITB] ON [OITM].[ItmsGrpCod]=[OITB].[ItmsGrpCod] WHERE [OITB].[ItmsGrpNam] = :ItmsGrpNam";
                CreateSQLQuery("TRCGetItmGroupName", sqlQuery);
            }
            // Returns one row per [OITW] item and warehouse pair. The inner joins to [OITW] and
            // [OWHS] drop items that have no warehouse row, while the left joins to [OWGT], [OITB]
            // and [OLCT] keep the row with nulls when nothing matches. Under standard SQL,
            // [Inactive] <> 'Y' also drops warehouses whose flag is null. Sorting by ItemCode then
            // WhsCode keeps all of one item's rows together.
            if (!CheckSQLQueryExist("TRCGetInventoryReport"))
            {
                var sqlQuery = @"SELECT [OITM].[ItemCode],[OITW].[WhsCode],[OITM].[ItemName] ,[OITB].[ItmsGrpNam] AS [ItemGroup] ,[OITM].[LastPurPrc] AS [LastPurchasePrice] ,[OITM].[LstEvlPric] AS [LastEvaluatedPrice] ,[OWGT].[UnitDisply] AS [WeightUom] ,[OITM].[ItmsGrpCod] ,[OITW].[OnHand] AS [InStock] ,[OITW].[IsCommited] AS [Committed] ,[OITW].[OnOrder] AS [Ordered] ,[OLCT].[Location] ,[OWHS].[DropShip] ,[OITM].[InvntItem] ,[OITM].[InvntryUom] AS [InventoryUom] ,[OITM].[frozenFor] FROM [OITM] LEFT JOIN [OWGT] ON [OITM].[BWght1Unit] = [OWGT].[UnitCode] LEFT JOIN [OITB] ON [OITM].[ItmsGrpCod] = [OITB].[ItmsGrpCod] inner join [OITW] ON [OITW].[ItemCode] = [OITM].[ItemCode] inner JOIN [OWHS] ON [OWHS].WhsCode = [OITW].[WhsCode] left JOIN [OLCT] ON  [OLCT].[Code] = [OWHS].[Location] where  [OITM].[InvntItem] = 'Y' AND [OWHS].[Inactive] <> 'Y' ORDER BY [OITM].[ItemCode],[OITW].[WhsCode]";
                CreateSQLQuery("TRCGetInventoryReport", sqlQuery);
            }
            // Copies the select list, joins and sort order of TRCGetInventoryReport and adds the
            // [U_TRC_ItemMasterUDF] = 'Y' filter. A column change made to one of the two texts
            // leaves the other unchanged.
            if (!CheckSQLQueryExist("TRCGetInventoryReportUDF"))
            {
                var sqlQuery = @"SELECT [OITM].[ItemCode],[OITW].[WhsCode],[OITM].[ItemName] ,[OITB].[ItmsGrpNam] AS [ItemGroup] ,[OITM].[LastPurPrc] AS [LastPurchasePrice] ,[OITM].[LstEvlPric] AS [LastEvaluatedPrice] ,[OWGT].[UnitDisply] AS [WeightUom] ,[OITM].[ItmsGrpCod] ,[OITW].[OnHand] AS [InStock] ,[OITW].[IsCommited] AS [Committed] ,[OITW].[OnOrder] AS [Ordered] ,[OLCT].[Location] ,[OWHS].[DropShip] ,[OITM].[InvntItem] ,[OITM].[InvntryUom] AS [InventoryUom] ,[OITM].[frozenFor] FROM [OITM] LEFT JOIN [OWGT] ON [OITM].[BWght1Unit] = [OWGT].[UnitCode] LEFT JOIN [OITB] ON [OITM].[ItmsGrpCod] = [OITB].[ItmsGrpCod] inner join [OITW] ON [OITW].[ItemCode] = [OITM].[ItemCode] inner JOIN [OWHS] ON [OWHS].WhsCode = [OITW].[WhsCode] left JOIN [OLCT] ON  [OLCT].[Code] = [OWHS].[Location] where  [OITM].[InvntItem] = 'Y' AND [OWHS].[Inactive] <> 'Y' AND [OITM].[U_TRC_ItemMasterUDF] = 'Y' ORDER BY [OITM].[ItemCode],[OITW].[WhsCode]";
                CreateSQLQuery("TRCGetInventoryReportUDF", sqlQuery);
            }
            // MAX is taken per column, so TransNum and DocDate can come from different rows. If an
            // item has TransNum 5 dated later and TransNum 9 dated earlier, the result pairs 9
            // with the later date. Only rows with nonzero OpenQty and positive OpenValue count.
            if (!CheckSQLQueryExist("TRCGetMaxINMNum"))
            {
                var sqlQuery = @"select [ItemCode], MAX([TransNum]) as [TransNum],MAX([DocDate]) as [DocDate] from [OINM] where[ItemCode] in (select[ItemCode]  from OITM where [InvntItem] = 'Y') and [OpenQty] <> 0 and [OpenValue] > 0 GROUP BY [ItemCode]";
                CreateSQLQuery("TRCGetMaxINMNum", sqlQuery);
            }
            // Mirrors TRCGetMaxINMNum with MIN and identical filters, so the two give each item's
            // lowest and highest qualifying TransNum under the same rules.
            if (!CheckSQLQueryExist("TRCGetMinINMNum"))
            {
                var sqlQuery = @"select [ItemCode], MIN([TransNum]) as [TransNum], MIN([DocDate]) as [DocDate] from [OINM] where[ItemCode] in (select[ItemCode]  from OITM where [InvntItem] = 'Y') and [OpenQty] <> 0 and [OpenValue] > 0 GROUP BY [ItemCode]";
                CreateSQLQuery("TRCGetMinINMNum", sqlQuery);
            }
            // Applies the same OpenQty and OpenValue filters as the min and max queries. A
            // TransNum returned by either of them for an item therefore also matches here for that
            // item. The TOP clause caps how many rows can come back.
            if (!CheckSQLQueryExist("TRCGetCalcPrice"))
            {
                var sqlQuery = @"select top 200000 [ItemCode],[OpenValue], [OpenQty] from [OINM]  where [OpenQty] <> 0 and [OpenValue] > 0 and [ItemCode] = :itemCode and [TransNum] = :transNum";
                CreateSQLQuery("TRCGetCalcPrice", sqlQuery);
            }
            // The LEFT JOIN keeps a special price whose ListNum has no [OPLN] row, with ListName
            // null. An item can return several rows, one per card and list combination stored for
            // it.
            if (!CheckSQLQueryExist("TRCGetSpecialPrices"))
            {
                var sqlQuery = @"select [OSPP].[ItemCode],[OSPP].[CardCode],[OSPP].[Price],[OSPP].[Currency],[OSPP].[Discount],[OSPP].[ListNum],[OPLN].[ListName],[OSPP].[SrcPrice] from [OSPP] LEFT JOIN [OPLN] ON [OSPP].[ListNum] = [OPLN].[ListNum] where [OSPP].[ItemCode] = :Item";
                CreateSQLQuery("TRCGetSpecialPrices", sqlQuery);
            }
            // Filters on ItemCode only, so one item may return several CardCode and Substitute
            // pairs.
            if (!CheckSQLQueryExist("TRCGetItemByBPCatNew"))
            {
                var sqlQuery = @"SELECT [ItemCode],[CardCode],[Substitute] FROM [OSCN] WHERE [ItemCode] = :code";
                CreateSQLQuery("TRCGetItemByBPCatNew", sqlQuery);
            }
            // The inner joins drop price rows whose list has no [OPLN] row and prices for items
            // not flagged InvntItem 'Y'. Output is sorted by ItemCode then PriceList.
            if (!CheckSQLQueryExist("TRCGetItemPrices"))
            {
                var sqlQuery = @"SELECT [ITM1].[ItemCode],[ITM1].[PriceList],[OPLN].[ListName],[ITM1].[Price] FROM [ITM1] INNER JOIN [OPLN] ON [ITM1].[PriceList] = [OPLN].[ListNum] INNER JOIN [OITM] ON [OITM].[ItemCode] = [ITM1].[ItemCode] AND [OITM].[InvntItem] = 'Y' WHERE [ITM1].[ItemCode] IS NOT NULL ORDER BY [ITM1].[ItemCode],[ITM1].[PriceList]";
                CreateSQLQuery("TRCGetItemPrices", sqlQuery);
            }
            // Has no parameters. It returns every group name in name order, including groups that
            // no item uses.
            if (!CheckSQLQueryExist("TRCGETItemsGroups"))
            {
                var sqlQuery = @"SELECT [OITB].[ItmsGrpNam] FROM [OITB] ORDER BY [OITB].[ItmsGrpNam]";
                CreateSQLQuery("TRCGETItemsGroups", sqlQuery);
            }
            // Has no parameters and returns every location in name order.
            if (!CheckSQLQueryExist("TRCGetLocations"))
            {
                var sqlQuery = @"SELECT [OLCT].[Location] FROM [OLCT] ORDER BY [OLCT].[Location]";
                CreateSQLQuery("TRCGetLocations", sqlQuery);
            }
            if (!CheckSQLQueryExist("TRCGetWarehouses"))
            {
                // Unlike the inventory report, this query does not filter on [Inactive]. Inactive
                // warehouses are listed and carry their flag.
                var sqlQuery = @"SELECT [OWHS].[WhsCode],[OWHS].[Inactive] FROM [OWHS] ORDER BY [OWHS].[WhsCode]";
                CreateSQLQuery("TRCGetWarehouses", sqlQuery);
            }
            // The status test keeps lines whose PickStatus is not 'C' while the header Status is
            // not 'C', and keeps every line once the header Status is 'C'. A closed line under an
            // open header is dropped. DISTINCT collapses repeats for the same order, and the LEFT
            // JOIN gives a null U_TRC_3PL when no [ORDR] row matches.
            if (!CheckSQLQueryExist("TRCGetSOinPT"))
            {
                var sqlQuery = @"SELECT DISTINCT [PKL1].[OrderEntry],[ORDR].[U_TRC_3PL],[PKL1].[AbsEntry],[OPKL].[Status] FROM [PKL1] LEFT JOIN [ORDR] ON [ORDR].[DocEntry] = [PKL1].[OrderEntry] INNER JOIN [OPKL] ON [OPKL].[AbsEntry] = [PKL1].[AbsEntry] where [PKL1].[AbsEntry] = :docEntry  AND (([PKL1].[PickStatus] <> 'C' AND [OPKL].[Status] <>'C') OR [OPKL].[Status] ='C') ORDER BY [ORDR].[U_TRC_3PL]";
                CreateSQLQuery("TRCGetSOinPT", sqlQuery);
            }
            // Combines three branches for one pick list. The first takes allocations with SnBEntry
            // 0 and no serial or batch. The second matches SnBEntry and ItemCode to [OSRN] for
            // serial and lot numbers. The third matches them to [OBTN] for batch numbers. Every
            // branch requires a bin row in [OBIN] and a quantity row in [OIBQ].
            if (!CheckSQLQueryExist("TRCGetBinAllocation"))
            {
                // The '' literals keep the three select lists the same width and order, as UNION
                // requires. Because this is UNION rather than UNION ALL, identical rows from any
                // branch collapse into one. :pickIdNo appears in every branch and so carries one
                // value for all three.
                var sqlQuery = @"SELECT [PKL2].[AbsEntry],[PKL2].[ItemCode],[PKL2].[SnBEntry],[PKL2].[BinAbs] AS BinAbsEntry,[OBIN].[WhsCode],[OBIN].[BinCode],[PKL2].[AllowNeg] AS AllowNegtiveQuantity,[PKL2].[RelQtty] AS Quantity,[PKL2].[PickQtty] AS [PickQuantity],[PKL1].[OrderEntry],[PKL1].[OrderLine] AS BaseLineNumber, [OIBQ].[OnHandQty], [OIBQ].[Freezed],'' AS SerialNumber, '' AS LotNumber,'' AS BatchNumber FROM [PKL2] INNER JOIN [PKL1] ON [PKL2].[AbsEntry] = [PKL1].[AbsEntry] AND [PKL2].[PickEntry] = [PKL1].[PickEntry] INNER JOIN [OBIN] ON [PKL2].[BinAbs] = [OBIN].[AbsEntry] INNER JOIN [OIBQ] ON [OIBQ].[ItemCode] = [PKL2].[ItemCode] AND [OIBQ].[BinAbs] = [PKL2].[BinAbs] WHERE [PKL1].[AbsEntry] = :pickIdNo AND [PKL2].[SnBEntry] = 0 UNION SELECT [PKL2].[AbsEntry],[PKL2].[ItemCode],[PKL2].[SnBEntry],[PKL2].[BinAbs] AS BinAbsEntry,[OBIN].[WhsCode],[OBIN].[BinCode], [PKL2].[AllowNeg] AS AllowNegtiveQuantity,[PKL2].[RelQtty] AS Quantity, [PKL2].[PickQtty] AS PickQuantity,[PKL1].[OrderEntry], [PKL1].[OrderLine] AS BaseLineNumber, [OIBQ].[OnHandQty],[OIBQ].[Freezed],[OSRN].[DistNumber] AS SerialNumber, [OSRN].[LotNumber],'' AS BatchNumber FROM [PKL2] INNER JOIN [PKL1] ON [PKL2].[AbsEntry] = [PKL1].[AbsEntry] AND [PKL2].[PickEntry] = [PKL1].[PickEntry] INNER JOIN [OBIN] ON [PKL2].[BinAbs] = [OBIN].[AbsEntry] INNER JOIN [OIBQ] ON [OIBQ].[ItemCode] = [PKL2].[ItemCode] AND [OIBQ].[BinAbs] = [PKL2].[BinAbs], [OSRN] WHERE [PKL1].[AbsEntry] = :pickIdNo AND [PKL2].[SnBEntry] = [OSRN].[AbsEntry] AND [PKL2].[ItemCode] = [OSRN].[ItemCode] UNION SELECT [PKL2].[AbsEntry],[PKL2].[ItemCode],[PKL2].[SnBEntry],[PKL2].[BinAbs] AS BinAbsEntry,[OBIN].[WhsCode],[OBIN].[BinCode],[PKL2].[AllowNeg] AS AllowNegtiveQuantity,[PKL2].[RelQtty] AS Quantity, [PKL2].[PickQtty] AS PickQuantity,[PKL1].[OrderEntry], [PKL1].[OrderLine] AS BaseLineNumber, [OIBQ].[OnHandQty], [OIBQ].[Freezed], '' AS SerialNumber, '' AS LotNumber,[OBTN].[DistNumber] AS BatchNumber FROM [PKL2] INNER JOIN [PKL1] ON [PKL2].[AbsEntry] = [PKL1].[AbsEntry] AND [PKL2].[PickEntry] = [PKL1].[PickEntry] INNER JOIN [OBIN] ON [PKL2].[BinAbs] = [OBIN].[AbsEntry] INNER JOIN [OIBQ] ON [OIBQ].[ItemCode] = [PKL2].[ItemCode] AND [OIBQ].[BinAbs] = [PKL2].[BinAbs],[OBTN] WHERE [PKL1].[AbsEntry] = :pickIdNo AND [PKL2].[SnBEntry] = [OBTN].[AbsEntry] AND [PKL2].[ItemCode] = [OBTN].[ItemCode]";
                CreateSQLQuery("TRCGetBinAllocation", sqlQuery);
            }
            // Uses the same thirteen columns, keyed by DocEntry, as the TRCGetLineDetailDelivery
            // and TRCGetLineDetailInvocie queries below; only the source table differs. Each row
            // is one line of the document.
            if (!CheckSQLQueryExist("TRCGetLineDetailDF"))
            {
                var sqlQuery = @"select [DocEntry],[LineNum],[SubCatNum] ,[TaxDistSum],[TaxDistSFC],[TaxDistSSC],[PostTax],[ItmTaxType],[TaxRelev],[DeferrTax],[TaxStatus],[TaxOnly],[SlpCode] from [DRF1] where [DocEntry] = :docEntry";
                CreateSQLQuery("TRCGetLineDetailDF", sqlQuery);
            }
  
            if (!CheckSQLQueryExist("TRCGetLineDetailDelivery"))
            {
                var sqlQuery = @"select [DocEntry],[LineNum],[SubCatNum],[TaxDistSum],[TaxDistSFC],[TaxDistSSC],[PostTax],[ItmTaxType],[TaxRelev],[DeferrTax],[TaxStatus],[TaxOnly],[SlpCode] from [DLN1] where [DocEntry] = :docEntry";
                CreateSQLQuery("TRCGetLineDetailDelivery", sqlQuery);
            }

            if (!CheckSQLQueryExist("TRCGetLineDetailInvocie"))
            {
                var sqlQuery = @"select [DocEntry],[LineNum],[SubCatNum] ,[TaxDistSum],[TaxDistSFC],[TaxDistSSC],[PostTax],[ItmTaxType],[TaxRelev],[DeferrTax],[TaxStatus],[TaxOnly],[SlpCode] from [INV1] where [DocEntry] = :docEntry";
                CreateSQLQuery("TRCGetLineDetailInvocie", sqlQuery);
            }
         
            // Differs from the three queries above by adding DelivrdQty and TargetType after
            // SubCatNum. Code that reads columns by position sees them shifted.
            if (!CheckSQLQueryExist("TRCGetLineDetailSO"))
            {
                var sqlQuery = @"select [DocEntry],[LineNum],[SubCatNum],[DelivrdQty],[TargetType],[TaxDistSum],[TaxDistSFC],[TaxDistSSC],[PostTax],[ItmTaxType],[TaxRelev],[DeferrTax],[TaxStatus],[TaxOnly],[SlpCode]from [RDR1] where [DocEntry] = :docEntry";
                CreateSQLQuery("TRCGetLineDetailSO", sqlQuery);
            }
            // Has no filter and returns every [OSHP] row's name and code.
            if (!CheckSQLQueryExist("TRCGetTrnspNameCodeList"))
            {
                var sqlQuery = @"SELECT [TrnspName],[TrnspCode] FROM [OSHP]";
                CreateSQLQuery("TRCGetTrnspNameCodeList", sqlQuery);
            }
            // Reads the same table and key as TRCGetSOItemQty, but returns Quantity instead of
            // OpenQty and omits ItemCode.
            if (!CheckSQLQueryExist("TRCGetBaseDocLine"))
            {
                var sqlQuery = @"select [DocEntry],[LineNum],[Quantity] from [RDR1] where [DocEntry] = :docEntry";
                CreateSQLQuery("TRCGetBaseDocLine", sqlQuery);
            }
            if (!CheckSQLQueryExist("TRCGetSOLFreight"))
            {
                // Connect patches this query to its full column list once the assembly reaches
                // 8.12.2.61, so it has to exist first.
                var sqlQuery = @"select [DocEntry],[LineNum],[ExpnsCode],[LineTotal] from [RDR2] where [DocEntry] = :docEntry";
                CreateSQLQuery("TRCGetSOLFreight", sqlQuery);
            }
            // The serial branch counts one unit per serial with SUM(1) and groups by serial. The
            // batch branch takes [ITL1].[Quantity] per row without grouping, so one batch logged
            // on two rows appears twice unless the values match and UNION merges them. Both
            // branches take only stock-affecting rows of a single document type for the given
            // DocEntry.
            if (!CheckSQLQueryExist("TRCGetLotDelivery"))
            {
                var sqlQuery = @"SELECT [OITL].[DocEntry], [OSRN].[ItemCode], [OSRN].[DistNumber] as SerialNumber, [OSRN].[LotNumber], '' as BatchNumber, SUM(1) AS LotQuantity, [OSRN].[ExpDate] AS ExpirationDate FROM [OSRN], [OITL], [ITL1] WHERE [OITL].[DocEntry] = :docEntry AND [OITL].[ItemCode] = [ITL1].[ItemCode] AND [OSRN].[ItemCode] = [OITL].[ItemCode] AND [OSRN].[AbsEntry] = [ITL1].[MdAbsEntry] AND [OSRN].[SysNumber] = [ITL1].[SysNumber] AND [OITL].[LogEntry] = [ITL1].[LogEntry] AND [OITL].[StockEff] = 1 AND [OITL].[DocType] = 15 GROUP BY [OSRN].[ItemCode],[OSRN].[DistNumber],[OSRN].[LotNumber],[OSRN].[ExpDate], [OITL].[DocEntry] UNION SELECT [OITL].[DocEntry], [OBTN].[ItemCode], '' as SerialNumber, [OBTN].[LotNumber], [OBTN].[DistNumber] as BatchNumber, [ITL1].[Quantity] AS LotQuantity, [OBTN].[ExpDate] AS ExpirationDate FROM [OBTN], [OITL], [ITL1] WHERE [OITL].[DocEntry] = :docEntry AND [OITL].[ItemCode] = [ITL1].[ItemCode] AND [OBTN].[ItemCode] = [OITL].[ItemCode] AND [OBTN].[AbsEntry] = [ITL1].[MdAbsEntry] AND [OBTN].[SysNumber] = [ITL1].[SysNumber] AND [OITL].[LogEntry] = [ITL1].[LogEntry] AND [OITL].[StockEff] = 1 AND [OITL].[DocType] = 15";
                CreateSQLQuery("TRCGetLotDelivery", sqlQuery);
            }
            // Groups by DocEntry and DocLine, so the result holds one highest LogEntry per
            // document line, not one per document. A three-line document returns three rows.
            if (!CheckSQLQueryExist("TRCGetMaxITLEntry"))
            {
                var sqlQuery = @"select max([OITL].[LogEntry]) as LogEntry from [OITL] WHERE [OITL].[DocEntry] = :docEntry AND [OITL].[ApplyType] = 17 GROUP BY [OITL].[DocEntry],[OITL].[DocLine]";
                CreateSQLQuery("TRCGetMaxITLEntry", sqlQuery);
            }
            // Needs both :docEntry and :logEntry. Serial rows count units with SUM(1). Batch rows
            // keep [ITL1].[AllocQty] as-is, and because AllocQty is in the GROUP BY, a batch
            // logged with two different allocation amounts gives two rows. Both branches also
            // return LineNum and MnfSerial.
            if (!CheckSQLQueryExist("TRCGetLot"))
            {
                var sqlQuery = @"SELECT [OITL].[DocEntry],[OITL].[DocLine] as LineNum,[OSRN].[ItemCode],[OSRN].[DistNumber] as SerialNumber,[OSRN].[LotNumber],'' as BatchNumber,sum(1) as LotQuantity, [OSRN].[ExpDate] AS ExpirationDate, [OSRN].[MnfSerial] FROM [OSRN], [OITL], [ITL1] WHERE [OITL].[DocEntry] = :docEntry AND [OITL].[ItemCode] = [ITL1].[ItemCode] AND [OSRN].[ItemCode] = [OITL].[ItemCode] AND [OSRN].[AbsEntry] = [ITL1].[MdAbsEntry] AND [OSRN].[SysNumber] = [ITL1].[SysNumber] AND [OITL].[LogEntry] = [ITL1].[LogEntry] AND [OITL].[ApplyType] = 17 AND [OITL].[LogEntry] = :logEntry GROUP BY [OITL].[DocEntry] ,[OSRN].[ItemCode],[OSRN].[DistNumber],[OSRN].[LotNumber],[OSRN].[ExpDate],[OITL].[DocLine],[OSRN].[MnfSerial] UNION SELECT [OITL].[DocEntry],[OITL].[DocLine] as LineNum,[OBTN].[ItemCode], '' as SerialNumber, [OBTN].[LotNumber], [OBTN].[DistNumber] as BatchNumber,[ITL1].[AllocQty] as LotQuantity, [OBTN].[ExpDate] AS ExpirationDate, [OBTN].[MnfSerial] FROM [OBTN] , [OITL], [ITL1] WHERE [OITL].[DocEntry] = :docEntry AND [OITL].[ItemCode] = [ITL1].[ItemCode] AND [OBTN].[ItemCode] = [OITL].[ItemCode] AND [OBTN].[AbsEntry] = [ITL1].[MdAbsEntry] AND [OBTN].[SysNumber] = [ITL1].[SysNumber] AND [OITL].[LogEntry] = [ITL1].[LogEntry] AND [OITL].[DocType] = 17 AND [OITL].[LogEntry] = :logEntry Group BY [OITL].[DocEntry],[OBTN].[ItemCode],[OBTN].[LotNumber],[OBTN].[DistNumber],[OBTN].[ExpDate],[OITL].[DocLine],[ITL1].[AllocQty],[OBTN].[MnfSerial]";
                CreateSQLQuery("TRCGetLot", sqlQuery);
            }
            // The WHERE test on [OPLN].[ListName] discards rows with no matching list, so the LEFT
            // JOIN behaves as an inner join. An item returns at most the prices of lists with that
            // exact name.
            if (!CheckSQLQueryExist("TRCGetPriceList"))
            {
                var sqlQuery = @"select [ITM1].[ItemCode], [ITM1].[Price] from [ITM1] left join [OPLN] on [ITM1].[PriceList] = [OPLN].[ListNum] where [ITM1].[ItemCode] =:item and [OPLN].[ListName] = :ListName";
                CreateSQLQuery("TRCGetPriceList", sqlQuery);
            }
        
            if (!CheckSQLQueryExist("TRCGetComAddr"))
            {
                var sqlQuery = @"select [OADM].[CompnyName],[OADM].[CompnyAddr],[ADM1].[Street],[ADM1].[StreetNo],[ADM1].[Block],[ADM1].[Building],[ADM1].[City],[ADM1].[ZipCode],[ADM1].[County],[OADM].[State],[ADM1].[Country],[ADM1].[IntrntAdrs],[OADM].[PrintHeadr],[OADM].[Manager],[OADM].[AliasName],[OADM].[Phone1],[OADM].[Phone2],[OADM].[Fax],[OADM].[E_Mail],[ADM1].[GlblLocNum] from [OADM] left join [ADM1] on [OADM].[Code] = [ADM1].[Code] and [OADM].[CompnyName] = :comName";
                CreateSQLQuery("TRCGetComAddr", sqlQuery);
            }
            // Returns the single CurSource value for one [OINV] document, or no row when DocEntry
            // does not exist.
            if (!CheckSQLQueryExist("TRCGetAddInv"))
            {
                var sqlQuery = @"select [CurSource] from [OINV] where [DocEntry] = :docEntry";
                CreateSQLQuery("TRCGetAddInv", sqlQuery);
            }
            // The inner join to [OITW] uses both the child code and the child's Warehouse, so a
            // child with no stock row for that warehouse is left out. Stock columns come back
            // twice, as raw InStock, Committed and Ordered, and as OnHand, OnOrder and IsCommited
            // with nulls turned into 0. Rows follow ChildNum order.
            if (!CheckSQLQueryExist("TRCGetBOMChildren"))
            {
                var sqlQuery = @"SELECT [ITT1].[Father], [ITT1].[Code] as ItemCode ,[ITT1].[Quantity], [ITT1].[Price], [ITT1].[Warehouse] As WhsCode, [ITT1].[Quantity] AS [OpenQty], [OITM].[ItemName] as Dscription, [OITW].[OnHand] As InStock,[OITW].[IsCommited] As Committed,[OITW].[OnOrder] As Ordered ,isnull([OITW].[OnHand],0) as OnHand, isnull([OITW].[OnOrder],0) as OnOrder, isnull([OITW].[IsCommited],0) as IsCommited, [OITM].[SVolume], [OITM].[SVolUnit], [OITM].[SalUnitMsr] FROM [ITT1] inner join [OITW] on [ITT1].[Code] = [OITW].[ItemCode] and [ITT1].[Warehouse] = [OITW].[WhsCode] inner join [OITM] on [ITT1].[Code] = [OITM].[ItemCode] and [OITM].[ItemCode] = [OITW].[ItemCode] WHERE [ITT1].[Father] = :father ORDER BY [ITT1].[ChildNum]";
                CreateSQLQuery("TRCGetBOMChildren", sqlQuery);
            }
            // Has no parameters and returns every [OITT] row.
            if (!CheckSQLQueryExist("TRCGetProductTree"))
            {
                var sqlQuery = @"select [Code],[TreeType],[Qauntity] from [OITT]";
                CreateSQLQuery("TRCGetProductTree", sqlQuery);
            }
            // Returns the lines of one pick list by AbsEntry, with released and picked quantities
            // side by side.
            if (!CheckSQLQueryExist("TRCGetPickLine"))
            {
                var sqlQuery = @"select [OrderEntry],[OrderLine],[PickStatus],[PickQtty],[RelQtty] from [PKL1] where [AbsEntry] = :absEntry";
                CreateSQLQuery("TRCGetPickLine", sqlQuery);
            }
            // Matches CardName exactly. Two cards with the same name both come back.
            if (!CheckSQLQueryExist("TRCGetCustomerByName"))
            {
                var sqlQuery = @"select [OCRD].[CardCode] from [OCRD] where [OCRD].[CardName] = :sCustName";
                CreateSQLQuery("TRCGetCustomerByName", sqlQuery);
            }
            // The four condition queries all join contacts and limit cards to CardType 'C'. A card
            // with two contacts that both match returns its CardCode twice. This one matches first
            // and last name only.
            if (!CheckSQLQueryExist("TRCGetCustomerByCondition1"))
            {
                var sqlQuery = @"select [OCRD].[CardCode] from [OCRD] join [OCPR] on [OCRD].[CardCode]=[OCPR].[CardCode] where [OCRD].[CardType] = 'C' and [OCPR].[FirstName] = :sFirstName and [OCPR].[LastName] = :sLastName";
                CreateSQLQuery("TRCGetCustomerByCondition1", sqlQuery);
            }
            if (!CheckSQLQueryExist("TRCGetCustomerByCondition2"))
            {
                // Adds a match on the contact's [E_MailL] to the first and last name test.
                var sqlQuery = @"select [OCRD].[CardCode] from [OCRD] join [OCPR] on [OCRD].[CardCode]= [OCPR].[CardCode] where [OCRD].[CardType] = 'C' and [OCPR].[FirstName] = :sFirstName and [OCPR].[LastName] = :sLastname and [OCPR].[E_MailL] = :sEmail";
                CreateSQLQuery("TRCGetCustomerByCondition2", sqlQuery);
            }
            if (!CheckSQLQueryExist("TRCGetCustomerByCondition3"))
            {
                // Adds a match on the contact's [Tel1] to the first and last name test.
                var sqlQuery = @"select [OCRD].[CardCode] from [OCRD] join [OCPR] on [OCRD].[CardCode]=[OCPR].[CardCode] where [OCRD].[CardType] = 'C' and [OCPR].[FirstName] = :sFirstName and [OCPR].[LastName] = :sLastname and [OCPR].[Tel1] = :sPhone";
                CreateSQLQuery("TRCGetCustomerByCondition3", sqlQuery);
            }
            if (!CheckSQLQueryExist("TRCGetCustomerByCondition4"))
            {
                // Drops the first name and matches last name plus email.
                var sqlQuery = @"select [OCRD].[CardCode] from [OCRD] join [OCPR] on [OCRD].[CardCode]=[OCPR].[CardCode] where [OCRD].[CardType] = 'C' and [OCPR].[LastName] = :sLastname and [OCPR].[E_MailL] = :sEmail";
                CreateSQLQuery("TRCGetCustomerByCondition4", sqlQuery);
            }
            // DISTINCT works over every selected column. A pick list whose lines point at orders
            // with two different U_TRC_3PL values gives two rows, and a line with no [ORDR] match
            // gives a null U_TRC_3PL. ObjType is fixed to one value.
            if (!CheckSQLQueryExist("TRCGetPickTicketList"))
            {
                var sqlQuery = @"select distinct [OPKL].[AbsEntry], [OPKL].[PickDate],[ORDR].[U_TRC_3PL] ,[OPKL].[Status] ,[OPKL].[U_TRC_UDF1] ,[OPKL].[U_TRC_UDF2] ,[OPKL].[U_TRC_UDF3] FROM [OPKL] INNER JOIN [PKL1] ON [PKL1].[AbsEntry]=[OPKL].[AbsEntry] LEFT JOIN [ORDR] ON [ORDR].[DocEntry] = [PKL1].[OrderEntry] WHERE [OPKL].[ObjType] = 156";
                CreateSQLQuery("TRCGetPickTicketList", sqlQuery);
            }
            // Both joins to the request tables are LEFT, so lines without a match keep null
            // WhsCode and DocDueDate. After DISTINCT, a pick list spanning two warehouses returns
            // one row per warehouse.
            if (!CheckSQLQueryExist("TRCGetPickListForInventory"))
            {
                var sqlQuery = @"select distinct [OPKL].[AbsEntry], [OPKL].[PickDate] ,[OPKL].[Status] ,[OPKL].[U_TRC_UDF1] ,[OPKL].[U_TRC_UDF2] ,[OPKL].[U_TRC_UDF3] ,[WTQ1].[WhsCode] ,[OWTQ].[DocDueDate] FROM [OPKL] INNER JOIN [PKL1] ON [PKL1].[AbsEntry]=[OPKL].[AbsEntry] LEFT JOIN [OWTQ] ON [OWTQ].[DocEntry] = [PKL1].[OrderEntry] LEFT JOIN [WTQ1] ON [WTQ1].[DocEntry] = [PKL1].[OrderEntry] WHERE [OPKL].[ObjType] = 156 and [PKL1].[BaseObject] = 1250000001";
                CreateSQLQuery("TRCGetPickListForInventory", sqlQuery);
            }
            // Joins the two @-prefixed tables on [U_PrtnrNme] and renames the output columns to
            // U_TRC_PkTy and U_TRC_APkTp. Readers see those names, not the source column names.
            if (!CheckSQLQueryExist("TRCGetDefaultAutoPack"))
            {
                var sqlQuery = @"SELECT [@TRC_PARTNERDATA].[U_PackType] AS [U_TRC_PkTy], [@TRC_PARTNERDATA].[U_AutoPackType] AS [U_TRC_APkTp] FROM [@TRC_PARTNERDATA] JOIN [@TRC_PARTNERCONFIG] ON [@TRC_PARTNERCONFIG].[U_PrtnrNme] = [@TRC_PARTNERDATA].[U_PrtnrNme] WHERE [@TRC_PARTNERCONFIG].[U_CardCode] = :cardCode";
                CreateSQLQuery("TRCGetDefaultAutoPack", sqlQuery);
            }
            // Returns every line of the document with its open quantity, including lines whose
            // OpenQty is 0.
            if (!CheckSQLQueryExist("TRCGetSOItemQty"))
            {
                var sqlQuery = @"select [ItemCode],[OpenQty],[LineNum] from [RDR1] where [DocEntry] = :docEntry";
                CreateSQLQuery("TRCGetSOItemQty", sqlQuery);
            }
            // Same shape and filter as TRCGetSOItemQty, read from [POR1].
            if (!CheckSQLQueryExist("TRCGetPOItemQty"))
            {
                var sqlQuery = @"select [ItemCode],[OpenQty],[LineNum] from [POR1] where [DocEntry] = :docEntry";
                CreateSQLQuery("TRCGetPOItemQty", sqlQuery);
            }
            // Because of GROUP BY, an item with no [ITM1] rows returns no row at all, where a
            // plain MIN would return a single null.
            if (!CheckSQLQueryExist("TRCGetMinPriceList"))
            {
                var sqlQuery = @"select Min([PriceList]) as [PriceList] from [ITM1] where [ItemCode] = :item group by [ItemCode]";
                CreateSQLQuery("TRCGetMinPriceList", sqlQuery);
            }
        
            // OrderNum tags the branch. Branch '1' walks from the card's ListNum to that list's
            // BASE_NUM and prices the item there. Branch '2' prices it in :priceList. If the card
            // or its list is absent, the subquery yields null and branch 1 returns nothing. If
            // both branches give identical values apart from OrderNum, the tag still keeps them as
            // two rows.
            if (!CheckSQLQueryExist("TRCGetBasePriceList"))
            {
                var sqlQuery = @"select '1' as OrderNum,[ITM1].[ItemCode], [ITM1].[Price],[ITM1].[PriceList] from [ITM1] left join [OPLN] on [ITM1].[PriceList] = [OPLN].[ListNum]  where [ITM1].[ItemCode] =:itemCode and [OPLN].[ListNum] =  (select [BASE_NUM] from [OPLN] where [ListNum] = (select [ListNum] from [OCRD] where [CardCode] = :cardCode)) union select '2' as OrderNum, [ItemCode], [Price],[PriceList] from [ITM1] where [ItemCode] = :itemCode and [PriceList] = :priceList";
                CreateSQLQuery("TRCGetBasePriceList", sqlQuery);
            }
          
            // The WHERE tests on [OUOM].[UomName] and [OCRD].[CardCode] discard unmatched rows, so
            // both LEFT JOINs act as inner joins. Prices come only from the list assigned to that
            // card, for that unit name.
            if (!CheckSQLQueryExist("TRCGetUomPrice"))
            {
                var sqlQuery = @"select [ITM9].[ItemCode],[ITM9].[PriceList], [OUOM].[UomName],[ITM9].[Price],[OCRD].[ListNum],[ITM9].[UomEntry] from [ITM9] left join [OUOM] on [ITM9].[UomEntry] = [OUOM].[UomEntry] left join [OCRD] on [ITM9].[PriceList] = [OCRD].[ListNum] where  [OUOM].[UomName] = :sUomName and [ITM9].[ItemCode] = :sItem and [OCRD].[CardCode] = :sCardCode";
                CreateSQLQuery("TRCGetUomPrice", sqlQuery);
            }  
            // Looks up the branch id by exact name. An unknown name returns no rows.
            if (!CheckSQLQueryExist("TRCGetBranchId"))
            {
                var sqlQuery = @"select [BPLId] from [OBPL] where [BPLName] = :BName";
                CreateSQLQuery("TRCGetBranchId", sqlQuery);
            }
            // The single :item value is compared with both ItemCode and SuppCatNum. One input can
            // return two different items, one matched by code and one by catalog number. The
            // Available column repeats IsCommited.
            if (!CheckSQLQueryExist("TRCGetItemInfoByItem"))
            {
                var sqlQuery = @"SELECT [ItemCode], [CodeBars], [SuppCatNum], [DfltWH], [CardCode], [OnHand] as InStock, [IsCommited] as Committed, [OnOrder] As Ordered, [IsCommited] as Available, [ManSerNum], [ManBtchNum], [SalPackUn], [SalPackMsr], [NumInSale], [PurPackUn], [PurPackMsr], [NumInBuy] FROM [OITM] WHERE [ItemCode] = :item OR [SuppCatNum] = :item";
                CreateSQLQuery("TRCGetItemInfoByItem", sqlQuery);
            }
        
            // Same columns as TRCGetItemInfoByItem, matched on [CodeBars] only.
            if (!CheckSQLQueryExist("TRCGetItemInfoByCode"))
            {
                var sqlQuery = @"SELECT [ItemCode], [CodeBars], [SuppCatNum], [DfltWH], [CardCode], [OnHand] as InStock, [IsCommited] as Committed,[OnOrder] As Ordered, [IsCommited] as Available, [ManSerNum], [ManBtchNum], [SalPackUn], [SalPackMsr], [NumInSale], [PurPackUn], [PurPackMsr], [NumInBuy] FROM [OITM] WHERE [CodeBars] = :code";
                CreateSQLQuery("TRCGetItemInfoByCode", sqlQuery);
            }
            // Returns the narrower column set, without the sales and purchase pack fields, and
            // matches ItemCode only.
            if (!CheckSQLQueryExist("TRCGetItemInfo2ByItem"))
            {
                var sqlQuery = @"SELECT [OITM].[ItemCode], [CodeBars], [SuppCatNum], [DfltWH], [CardCode], [OnHand] as InStock, [IsCommited] as Committed,[OnOrder] As Ordered, [IsCommited] as Available, [ManSerNum], [ManBtchNum] FROM [OITM] WHERE [OITM].[ItemCode] = :item";
                CreateSQLQuery("TRCGetItemInfo2ByItem", sqlQuery);
            }
            // Same narrower column set, matched on [CodeBars].
            if (!CheckSQLQueryExist("TRCGetItemInfo2ByCode"))
            {
                var sqlQuery = @"SELECT [OITM].[ItemCode], [CodeBars], [SuppCatNum], [DfltWH], [CardCode], [OnHand] as InStock, [IsCommited] as Committed,[OnOrder] As Ordered, [IsCommited] as Available, [ManSerNum], [ManBtchNum] FROM [OITM] WHERE [CodeBars] = :code";
                CreateSQLQuery("TRCGetItemInfo2ByCode", sqlQuery);
            }
            // Searches [OSCN] in the opposite direction to TRCGetItemByBPCatNew. Given a card and
            // its substitute code, it returns the item codes.
            if (!CheckSQLQueryExist("TRCGetItemByCat2"))
            {
                var sqlQuery = @"SELECT [ItemCode],[Substitute] FROM [OSCN] WHERE [CardCode] = :cardCode AND [Substitute] = :code";
                CreateSQLQuery("TRCGetItemByCat2", sqlQuery);
            }
            // Reads barcodes from [OBCD] instead of [OITM].[CodeBars], so it can match codes that
            // the CodeBars lookups miss.
            if (!CheckSQLQueryExist("TRCGetItemInforBarCode"))
            {
                var sqlQuery = @"SELECT [ItemCode], [BcdCode] FROM [OBCD] WHERE [BcdCode] = :code";
                CreateSQLQuery("TRCGetItemInforBarCode", sqlQuery);
            }
            // ManageBy is a literal that tells serial rows ('SerialNumber') from batch rows
            // ('Batch'). The serial branch also requires an [OSRI] row with Status 0. Both
            // branches sum AllocQty per document line and number for the given :logEntry.
            if (!CheckSQLQueryExist("TRCGetSOLot"))
            {
                var sqlQuery = @"SELECT [OITL].[DocEntry],[OITL].[DocLine] as [LineNum], [OSRN].[ItemCode], [OSRN].[DistNumber], [OSRN].[LotNumber],'SerialNumber' AS ManageBy , SUM([ITL1].[AllocQty]) AS AllocQty FROM [OSRN], [OSRI], [OITL], [ITL1] WHERE [OITL].[DocEntry] = :docEntry AND [OITL].[ItemCode] = [ITL1].[ItemCode] AND [OSRN].[ItemCode] = [OITL].[ItemCode] AND [OSRN].[AbsEntry] = [ITL1].[MdAbsEntry] AND [OSRN].[SysNumber] = [ITL1].[SysNumber] AND [OITL].[LogEntry] = [ITL1].[LogEntry] AND [OSRN].[ItemCode] = [OSRI].[ItemCode] AND [OSRN].[SysNumber] = [OSRI].[SysSerial] AND [OSRI].[Status] = 0 AND [OITL].[DocType] = 17 AND [OITL].[LogEntry] = :logEntry GROUP BY [OITL].[DocEntry],[OITL].[DocLine],[OSRN].[ItemCode], [OSRN].[DistNumber], [OSRN].[LotNumber] UNION SELECT [OITL].[DocEntry],[OITL].[DocLine] as LineNum,[OBTN].[ItemCode], [OBTN].[DistNumber],[OBTN].[LotNumber], 'Batch' AS ManageBy, SUM([ITL1].[AllocQty]) AS AllocQty FROM [OBTN], [OITL], [ITL1] WHERE [OITL].[DocEntry] = :docEntry AND [OITL].[ItemCode] = [ITL1].[ItemCode] AND [OBTN].[ItemCode] = [OITL].[ItemCode] AND [OBTN].[AbsEntry] = [ITL1].[MdAbsEntry] AND [OBTN].[SysNumber] = [ITL1].[SysNumber] AND [OITL].[LogEntry] = [ITL1].[LogEntry] AND [OITL].[DocType] = 17 AND [OITL].[LogEntry] =:logEntry GROUP BY  [OITL].[DocEntry],[OITL].[DocLine],[OBTN].[ItemCode], [OBTN].[DistNumber], [OBTN].[LotNumber]";
                CreateSQLQuery("TRCGetSOLot", sqlQuery);
            }
            // GROUP BY ItemCode caps the result at one row. An item with five unfrozen bin rows in
            // the warehouse returns one row, and an item with none returns no rows.
            if (!CheckSQLQueryExist("TRCGetAvailableItem"))
            {
                var sqlQuery = @"select [ItemCode] from [OIBQ] where [Freezed] = 'N' And [ItemCode] = :Item and [WhsCode] = :WhsCode GROUP BY [ItemCode]";
                CreateSQLQuery("TRCGetAvailableItem", sqlQuery);
            }
            // Returns at most one bin with stock above zero and [Freezed] 'N'. There is no ORDER
            // BY, so the database chooses which bin that is.
            if (!CheckSQLQueryExist("TRCGetAvailableQty"))
            {
                var sqlQuery = @"SELECT TOP 1 [ItemCode],[BinAbs] AS BinAbsEntry, [OnHandQty], [WhsCode] FROM [OIBQ] WHERE [Freezed] = 'N' AND [ItemCode] = :Item AND [WhsCode] = :WhsCode AND [OnHandQty] > 0";
                CreateSQLQuery("TRCGetAvailableQty", sqlQuery);
            }
            // Returns the bin rows holding stock of the item in the warehouse whose serial
            // [DistNumber] equals :SnB. Quantity is the literal 1 per row.
            if (!CheckSQLQueryExist("TRCGetNewSerialBinAllocation"))
            {
                var sqlQuery = @"SELECT [OSBQ].[ItemCode],[OSBQ].[BinAbs] AS BinAbsEntry, [OSBQ].[SnBMDAbs] AS SnBAbsEntry, [OSRN].[DistNumber] AS SerialNumber, [OSRN].[LotNumber], 1 as Quantity, [OSBQ].[OnHandQty], [OSBQ].[WhsCode] FROM [OSBQ],[OSRN] WHERE [OSBQ].[ItemCode] = :Item AND [OSBQ].[WhsCode] = :WhsCode AND [OSBQ].[OnHandQty] > 0 AND [OSBQ].[SnBMDAbs] = [OSRN].[AbsEntry] AND [OSRN].[DistNumber] = :SnB";
                CreateSQLQuery("TRCGetNewSerialBinAllocation", sqlQuery);
            }
            // The batch counterpart matches [OBTN].[DistNumber] to :SnB. It has no Quantity
            // column, so OnHandQty is the only quantity returned.
            if (!CheckSQLQueryExist("TRCGetNewBatchBinAllocation"))
            {
                var sqlQuery = @"SELECT [OBBQ].[ItemCode],[OBBQ].[BinAbs] AS BinAbsEntry, [OBBQ].[SnBMDAbs] AS SnBAbsEntry, [OBTN].[DistNumber] AS BatchNumber, [OBBQ].[OnHandQty], [OBBQ].[WhsCode] FROM [OBBQ],[OBTN] WHERE [OBBQ].[ItemCode] = :Item AND [OBBQ].[WhsCode] = :WhsCode AND [OBBQ].[OnHandQty] > 0 AND [OBBQ].[SnBMDAbs] = [OBTN].[AbsEntry] AND [OBTN].[DistNumber] = :SnB";
                CreateSQLQuery("TRCGetNewBatchBinAllocation", sqlQuery);
            }
            // Chooses the newest document by DocEntry, not DocNum, and returns no row when the
            // table is empty.
            if (!CheckSQLQueryExist("TRCGetLastReceipt"))
            {
                var sqlQuery = @"select top 1 [DocNum],[DocEntry] from [OPDN] order by [DocEntry] desc";
                CreateSQLQuery("TRCGetLastReceipt", sqlQuery);
            }
            // Same rule as TRCGetLastReceipt, applied to [ODLN].
            if (!CheckSQLQueryExist("TRCGetLastDelivery"))
            {
                var sqlQuery = @"select top 1 [DocNum],[DocEntry] from [ODLN] order by [DocEntry] desc";
                CreateSQLQuery("TRCGetLastDelivery", sqlQuery);
            }
            // Takes the order by its DocNum, not DocEntry. The WHERE test on [OPOR].[DocNum] makes
            // the LEFT JOIN act as an inner join, and only lines with LineStatus 'O' are returned.
            if (!CheckSQLQueryExist("TRCGetGR"))
            {
                var sqlQuery = @"SELECT [PDN1].[DocEntry],[PDN1].[BaseLine],[PDN1].[ItemCode],[PDN1].[LineNum],[PDN1].[Quantity] FROM [PDN1] left join [OPOR] on [PDN1].[BaseEntry] = [OPOR].[DocEntry] WHERE [OPOR].[DocNum] = :docNum and [PDN1].[LineStatus] = 'O'";
                CreateSQLQuery("TRCGetGR", sqlQuery);
            }
            // Maps an [ActId] value to its [AcctCode].
            if (!CheckSQLQueryExist("TRCGetGLAcc"))
            {
                var sqlQuery = @"select [AcctCode] from [OACT] where [ActId] = :actID";
                CreateSQLQuery("TRCGetGLAcc", sqlQuery);
            }
            // The answer depends on whether a row comes back. Any open line yields exactly one row
            // holding 1, and no open lines yields an empty result.
            if (!CheckSQLQueryExist("TRCGetSOPartial"))
            {
                var sqlQuery = @"SELECT top 1 1 as 'Partial' from [RDR1] WHERE [LineStatus] = 'O' and [DocEntry] = :docEntry";
                CreateSQLQuery("TRCGetSOPartial", sqlQuery);
            }
            // Same row-or-empty rule as TRCGetSOPartial, applied to [POR1].
            if (!CheckSQLQueryExist("TRCGetPOPartial"))
            {
                var sqlQuery = @"SELECT top 1 1 as 'Partial' from [POR1] WHERE [LineStatus] = 'O' and [DocEntry] = :docEntry";
                CreateSQLQuery("TRCGetPOPartial", sqlQuery);
            }
            // BaseType is fixed, so only lines drawn from that one base type and :BaseEntry are
            // returned.
            if (!CheckSQLQueryExist("TRCGetStockTransferlines"))
            {
                var sqlQuery = @"SELECT [DocEntry], [LineNum], [BaseLine], [Quantity] FROM [WTR1] WHERE [BaseEntry] = :BaseEntry AND [BaseType] = 1250000001";
                CreateSQLQuery("TRCGetStockTransferlines", sqlQuery);
            }
            // Converts a DocNum to DocEntry, for queries such as TRCGetPOItemQty that are keyed by
            // DocEntry.
            if (!CheckSQLQueryExist("TRCGetPOEntry"))
            {
                var sqlQuery = @"SELECT [DocEntry] FROM [OPOR] WHERE [DocNum] = :docNum";
                CreateSQLQuery("TRCGetPOEntry", sqlQuery);
            }
            // COUNT without GROUP BY always returns exactly one row, so DUPNUM is 0 when the
            // tracking value is unused.
            if (!CheckSQLQueryExist("TRCGetDupTrackPackNo"))
            {
                var sqlQuery = @"select count(1) as DUPNUM from [DLN7] where [U_TRC_TRACK] = :Item";
                CreateSQLQuery("TRCGetDupTrackPackNo", sqlQuery);
            }
            // Same single-row count as TRCGetDupTrackPackNo, taken over the line-level field in
            // [DLN1].
            if (!CheckSQLQueryExist("TRCGetDupTrackNo"))
            {
                var sqlQuery = @"select count(1) as DUPNUM from [DLN1] where [U_TRC_TRACK_SOI] = :Item";
                CreateSQLQuery("TRCGetDupTrackNo", sqlQuery);
            }
            // ObjectCode is fixed to 2. A user linked through [NNM2] to several series gets one
            // row per series, and IsManual is returned so automatic and manual series can be told
            // apart.
            if (!CheckSQLQueryExist("TRCGetNextCustomNumByUser"))
            {
                var sqlQuery = @"SELECT [NNM1].[Series],[NNM1].[NextNumber],[NNM1].[NumSize],[NNM1].[BeginStr],[NNM1].[EndStr],[NNM1].[IsManual] FROM [NNM1] INNER JOIN [NNM2] ON [NNM2].[ObjectCode]=[NNM1].[ObjectCode] AND [NNM2].[Series] = [NNM1].[Series] INNER JOIN [OUSR] ON [OUSR].[USERID] = [NNM2].[UserSign] WHERE [NNM1].[ObjectCode] = 2 AND [OUSR].[USER_CODE] = :sUserName";
                CreateSQLQuery("TRCGetNextCustomNumByUser", sqlQuery);
            }
            // Ignores the user. It takes the default series for object code 2 from [ONNM], and
            // only if that series is not manual. Otherwise it returns no rows.
            if (!CheckSQLQueryExist("TRCGetNextCustomerNumByCompany"))
            {
                var sqlQuery = @"SELECT [NNM1].[Series],[NNM1].[NextNumber],[NNM1].[NumSize],[NNM1].[BeginStr],[NNM1].[EndStr] FROM [NNM1] INNER JOIN [ONNM] ON [ONNM].[ObjectCode]=[NNM1].[ObjectCode] AND [ONNM].[DfltSeries] = [NNM1].[Series] WHERE [NNM1].[ObjectCode] = 2 AND [NNM1].[IsManual] = 'N'";
                CreateSQLQuery("TRCGetNextCustomerNumByCompany", sqlQuery);
            }
            // Same joins as TRCGetNextCustomNumByUser, with the object code passed as :ObjectCode
            // instead of fixed.
            if (!CheckSQLQueryExist("TRCGetDefaultSeriesByUser"))
            {
                var sqlQuery = @"SELECT [NNM1].[Series],[NNM1].[NextNumber],[NNM1].[NumSize],[NNM1].[BeginStr],[NNM1].[EndStr],[NNM1].[IsManual] FROM [NNM1] INNER JOIN [NNM2] ON [NNM2].[ObjectCode]=[NNM1].[ObjectCode] AND [NNM2].[Series] = [NNM1].[Series] INNER JOIN [OUSR] on [OUSR].[USERID] = [NNM2].[UserSign] WHERE [NNM1].[ObjectCode] = :ObjectCode AND [OUSR].[USER_CODE] = :UserName";
                CreateSQLQuery("TRCGetDefaultSeriesByUser", sqlQuery);
            }
            if (!CheckSQLQueryExist("TRCGetCustomerByNameAndPassword"))
            {
                var sqlQuery = @"select [OCRD].[CardCode] from [OCRD] where [OCRD].[CardName] = :sCustName and [OCRD].[Password] = :sPassword";
                CreateSQLQuery("TRCGetCustomerByNameAndPassword", sqlQuery);
            }
            // Contacts and addresses are joined to the card independently, so rows multiply. Two
            // contacts and three addresses give six rows, and no contacts with three addresses
            // give three rows with null contact columns.
            if (!CheckSQLQueryExist("TRCGetContractAndAddressInfoByCustomer"))
            {
                var sqlQuery = @"select [OCRD].[CardCode],[CRD1].[Address],[CRD1].[LineNum],[CRD1].[AdresType],[OCPR].[Name],[OCPR].[CntctCode] from [OCRD] left join [OCPR] on [OCRD].[CardCode]=[OCPR].[CardCode] left join [CRD1] on [OCRD].[CardCode]=[CRD1].[CardCode] where [OCRD].CardCode = :sCardCode";
                CreateSQLQuery("TRCGetContractAndAddressInfoByCustomer", sqlQuery);
            }
            // Resolves a series by object code and series name, and returns one row per matching
            // series.
            if (!CheckSQLQueryExist("TRCGetSeries"))
            {
                var sqlQuery = @"SELECT [Series] FROM [NNM1] WHERE [ObjectCode] = :ObjectCode AND [SeriesName] = :sSeriesName";
                CreateSQLQuery("TRCGetSeries", sqlQuery);
            }
            // Has no filter and returns the three commission switches from every [OADM] row.
            if (!CheckSQLQueryExist("TRCGetAdmin"))
            {
                var sqlQuery = @"select [CrdCommUse], [SlpCommUse], [ItmCommUse] from [OADM]";
                CreateSQLQuery("TRCGetAdmin", sqlQuery);
            }
            // The LEFT JOIN gives a null employee commission when the card's SlpCode matches no
            // [OSLP] row. The customer commission still comes back.
            if (!CheckSQLQueryExist("TRCGetCusComPect"))
            {
                var sqlQuery = @"select [OCRD].[Commission] as CustomerCommissionPect, [OSLP].[Commission] as D_EmployeeCommissionPect from [OCRD] left join [OSLP] on [OCRD].[SlpCode] = [OSLP].[SlpCode] where [OCRD].[CardCode] = :sCardCode";
                CreateSQLQuery("TRCGetCusComPect", sqlQuery);
            }
            // Matches the sales employee by exact name, and returns one row per employee with that
            // name.
            if (!CheckSQLQueryExist("TRCGetEmp"))
            {
                var sqlQuery = @"select [Commission] from [OSLP] where [SlpName] = :slpName";
                CreateSQLQuery("TRCGetEmp", sqlQuery);
            }
            // Returns the commission percent for one item, or no row when the item does not exist.
            if (!CheckSQLQueryExist("TRCGetItemComm"))
            {
                var sqlQuery = @"select [ItemCode],[CommisPcnt] from [OITM] where [ItemCode] = :item";
                CreateSQLQuery("TRCGetItemComm", sqlQuery);
            }
            // Keeps only fields that have a non-null default and whose alias does not start with
            // 'TRC'. For example, 'TRC_X' is excluded while 'XTRC' is kept.
            if (!CheckSQLQueryExist("GETUDFDEFINITION"))
            {
                var sqlQuery = @"SELECT [TableID], [AliasID] FROM [CUFD] WHERE [TableID] = :TableID AND [Dflt] IS NOT NULL AND [AliasID] NOT LIKE 'TRC%'";
                CreateSQLQuery("GETUDFDEFINITION", sqlQuery);
            }
        }
    }
}
