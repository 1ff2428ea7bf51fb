/*
 * Holds the shared constants of the integration layer, all compile-time values: framework setting
 * keys, option texts read back from those settings, document and transaction type labels, table
 * names, XML node, attribute and field names, SQL and log templates, and user-facing message
 * formats. Every member is const, so callers reach it through the type name and never need an
 * instance. C# copies each const value into every compiled assembly that uses it, so changing a
 * value only takes effect in callers that are rebuilt. Texts with braces are composite format
 * strings whose numbered slots are filled by position. Several different names hold the same
 * literal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Obdalia.Int.Platform.BSPSAPB1SL
{
    /// <summary>
    ///  SAP Constant Class
    /// </summary>
    public class SAPConst
    {
        // Version of SAP-Integration DLL
        public const String INTEGRATION_VERSION = "SL DLL v.{0}";

        // SQL Server Login, User, Password
        public const String FRAMEWORK_PARAM_SQLSERVER = "SQLSERVER.SERVERNAME";
        /// <summary>
        /// Only the string value reaches a settings lookup. Renaming an identifier changes nothing
        /// at run time, but editing a literal changes which setting is read. Default .NET string
        /// equality is ordinal and case-sensitive, so keep each key's spelling and case exactly as
        /// it stands.
        /// </summary>
        public const String FRAMEWORK_PARAM_SQLUSER = "SQLSERVER.USERNAME";
        public const String FRAMEWORK_PARAM_SQLPASSWORD = "SQLSERVER.PASSWORD";
        /// <summary>
        /// The SQL_TYPE_ constants further down are literal texts that can be compared with the
        /// value of this setting. For example, "MSSQL2012" and "MSSQL" are different strings, so an
        /// equality test does not treat one as the other.
        /// </summary>
        public const String FRAMEWORK_PARAM_SQLTYPE = "SQLTYPE";

        // SAP Login, CompanyCode, User, Password
        public const String FRAMEWORK_PARAM_COMPANYCODE = "SAPDATABASE";
        /// <summary>
        /// SAP sign-in keys are bare upper-case words, while the SQL Server keys above use a
        /// GROUP.FIELD form with a dot. Both styles occur throughout this class, so check the
        /// existing literal before adding a related key.
        /// </summary>
        public const String FRAMEWORK_PARAM_SAPUSERNAME = "SAPUSERNAME";
        public const String FRAMEWORK_PARAM_SAPPASSWORD = "SAPPASSWORD";
        /// <summary>
        /// The key text is "LICENSESERVER". The identifier is spelled differently, but only the
        /// literal is used at run time.
        /// </summary>
        public const String FRAMEWORK_PARAM_LICENSESEVER = "LICENSESERVER";

        // SL Login
        public const String FRAMEWORK_PARAM_SLSEVER = "SLSERVER";

        // ScondaryFactot
        public const String FRAMEWORK_PARAM_SAPUSERNAME_SECONDARY = "SAPUSERNAMESEC";
        /// <summary>
        /// Each secondary key is its primary key with "SEC" appended: "SAPUSERNAME" plus "SEC"
        /// gives "SAPUSERNAMESEC", and the password key follows the same pattern.
        /// </summary>
        public const String FRAMEWORK_PARAM_SAPPASSWORD_SECONDARY = "SAPPASSWORDSEC";

        // Search Filter Criteria and Transaction Search Range Period
        public const String FRAMEWORK_PARAM_SOFILTERRANGE_NUMBER = "SOFILTERRANGE.TXNSEARCHPERIODNUMBER";
        /// <summary>
        /// Forms a pair with the period-number key just above. The interval texts that appear as
        /// values, "DAY(S)", "WEEK(S)" and "MONTH(S)", are defined under the Period Interval
        /// region.
        /// </summary>
        public const String FRAMEWORK_PARAM_SOFILTERRANGE_INTERVAL = "SOFILTERRANGE.TXNSEARCHPERIODINTERVAL";

        // For export xml translator
        public const String FRAMEWORK_PARAM_TRANSACTIONKEY = "TRANSACTIONKEY";
        /// <summary>
        /// Names the settings whose values correspond by name to the DOCUMENTTYPE_ and
        /// DOCUMENTSTATUS_ groups defined later. Those groups mix upper-case and spaced mixed-case
        /// texts, so compare values exactly.
        /// </summary>
        public const String FRAMEWORK_PARAM_DOCUMENT_TYPE = "DOCUMENTTYPE";
        public const String FRAMEWORK_PARAM_DOCUMENT_STATUS = "DOCUMENTSTATUS";
        /// <summary>
        /// Starts the MATCHNAME family of four keys sharing one prefix: .CRITERIA here, then
        /// .VALUE, .RANGEFROM and .RANGETO further down. DOCUMENTNUMBER, EXMATCHNAME,
        /// CONSOLIDATEDBPSYNC and each UDFn group use the same layout, so a new family needs all
        /// four suffixes.
        /// </summary>
        public const String FRAMEWORK_PARAM_MATCHCRITERIA = "MATCHNAME.CRITERIA";

        /// <summary>
        /// The ship-address filter has only a criteria key and a value key, with no range pair. The
        /// SHIPADDR option texts defined later are the same strings as the matching MATCHCRITERIA_
        /// values.
        /// </summary>
        public const String FRAMEWORK_PARAM_SHIPADDR_CRITERIA = "SHIPADDR.CRITERIA";
        public const String FRAMEWORK_PARAM_SHIPADDR_VALUE = "SHIPADDR.VALUE";
        public const String FRAMEWORK_PARAM_SHIPTYPE = "SHIPTYPE";
        /// <summary>
        /// The selection key is a separate setting from the start and end date pair that follows.
        /// Its option texts (TODAY, TOMORROW, TODAYANDTOMORROW, THISWEEK and RANGE) are listed
        /// under ShipDueDate Selection.
        /// </summary>
        public const String FRAMEWORK_PARAM_SHIP_DATE_SELECTION = "SHIPDATESELECTION";
        public const String FRAMEWORK_PARAM_SHIPDUEDATE_STARTDATE = "SHIPDUEDATE.STARTDATE";
        public const String FRAMEWORK_PARAM_SHIPDUEDATE_ENDDATE = "SHIPDUEDATE.ENDDATE";

        // Inactive Customers
        public const String FRAMEWORK_PARAM_ACTIVE_INACTIVE = "ACTIVEINACTIVE";
        /// <summary>
        /// Holds "DOCUMENTNUMBER.CRITERIA", the same literal as FRAMEWORK_PARAM_DOCUMENT_CRITERIA
        /// further down, so both names read one setting. Two case labels with equal constant values
        /// cannot share a switch statement; it would not compile.
        /// </summary>
        public const String FRAMEWORK_PARAM_DOCCRITERIA = "DOCUMENTNUMBER.CRITERIA";
        public const String FRAMEWORK_PARAM_EXMATCHCRITERIA = "EXMATCHNAME.CRITERIA";
        // Trading Partners and Transactions
        public const String FRAMEWORK_PARAM_PARTNERTYPE = "PARTNERTYPE";
        /// <summary>
        /// CONSOLIDATEDBPSYNC follows the four-key layout of criteria, value, range start and range
        /// end. Its field names differ from MATCHNAME's only in the prefix.
        /// </summary>
        public const String FRAMEWORK_PARAM_CONSOBPMATCH_CRITERIA = "CONSOLIDATEDBPSYNC.CRITERIA";
        public const String FRAMEWORK_PARAM_CONSOBPMATCH_VALUE = "CONSOLIDATEDBPSYNC.VALUE";
        public const String FRAMEWORK_PARAM_CONSOBPMATCH_RANGE_FROMNAME = "CONSOLIDATEDBPSYNC.RANGEFROM";
        public const String FRAMEWORK_PARAM_CONSOBPMATCH_RANGE_TONAME = "CONSOLIDATEDBPSYNC.RANGETO";
        // For import xml translator
        public const String FRAMEWORK_PARAM_DocumentNumbering = "DocumentNumbering";
        /// <summary>
        /// The key contains a dot and is in mixed case, unlike the upper-case keys around it.
        /// Case-sensitive comparison sees "NextDraftDocNo.NextDocumentNumber" and an upper-cased
        /// copy of it as different keys.
        /// </summary>
        public const String FRAMEWORK_PARAM_NEXT_DRAFT_DOC_NUM = "NextDraftDocNo.NextDocumentNumber";
        public const String FRAMEWORK_PARAM_USE_NEXT_DRAFT_DOC_NO = "UseNextDraftDocumentNumber";
        public const String FRAMEWORK_PARAM_ITEMTYPE = "ITEMTYPE";
        public const String FRAMEWORK_PARAM_ITEMGROUPTYPE = "ITEMGRPTYPENAM";
        public const String FRAMEWORK_PARAM_MATCH_SEARCHSTRING = "MATCHNAME.VALUE";
        public const String FRAMEWORK_PARAM_MATCH_RANGE_FROMNAME = "MATCHNAME.RANGEFROM";
        public const String FRAMEWORK_PARAM_MATCH_RANGE_TONAME = "MATCHNAME.RANGETO";
        /// <summary>
        /// Holds "DOCUMENTNUMBER.VALUE", the same literal as FRAMEWORK_PARAM_DOCUMENT_VALUE further
        /// down. Changing one of them without the other makes the two names read different
        /// settings.
        /// </summary>
        public const String FRAMEWORK_PARAM_DOC_SEARCHSTRING = "DOCUMENTNUMBER.VALUE";
        /// <summary>
        /// These two keys hold the same literals as FRAMEWORK_PARAM_DOCUMENT_STARTNUMBER and
        /// FRAMEWORK_PARAM_DOCUMENT_ENDNUMBER: "DOCUMENTNUMBER.RANGEFROM" and
        /// "DOCUMENTNUMBER.RANGETO".
        /// </summary>
        public const String FRAMEWORK_PARAM_DOC_RANGE_FROMNAME = "DOCUMENTNUMBER.RANGEFROM";
        public const String FRAMEWORK_PARAM_DOC_RANGE_TONAME = "DOCUMENTNUMBER.RANGETO";
        public const String FRAMEWORK_PARAM_EXMATCH_SEARCHSTRING = "EXMATCHNAME.VALUE";
        public const String FRAMEWORK_PARAM_EXMATCH_RANGE_FROMNAME = "EXMATCHNAME.RANGEFROM";
        public const String FRAMEWORK_PARAM_EXMATCH_RANGE_TONAME = "EXMATCHNAME.RANGETO";
        /// <summary>
        /// BUYERID has only a value key here. No criteria or range keys sit beside it, unlike the
        /// MATCHNAME-style families.
        /// </summary>
        public const String FRAMEWORK_PARAM_BUYERID_SEARCHSTRING = "BUYERID.VALUE";

        /// <summary>
        /// The DOCUMENTDATE and SHIPDATE start and end pairs are distinct from the SHIPDUEDATE pair
        /// above. "SHIPDATE.STARTDATE" and "SHIPDUEDATE.STARTDATE" name different settings.
        /// </summary>
        public const String FRAMEWORK_PARAM_DOCUMENT_STARTDATE = "DOCUMENTDATE.STARTDATE";
        public const String FRAMEWORK_PARAM_DOCUMENT_ENDDATE = "DOCUMENTDATE.ENDDATE";
        public const String FRAMEWORK_PARAM_SHIPDATE_STARTDATE = "SHIPDATE.STARTDATE";
        public const String FRAMEWORK_PARAM_SHIPDATE_ENDDATE = "SHIPDATE.ENDDATE";

        /// <summary>
        /// These four names repeat literals already held by the DOCUMENTNUMBER keys above, for
        /// example "DOCUMENTNUMBER.RANGEFROM". Either name reads the same setting, and they cannot
        /// both appear as case labels in one switch.
        /// </summary>
        public const String FRAMEWORK_PARAM_DOCUMENT_STARTNUMBER = "DOCUMENTNUMBER.RANGEFROM";
        public const String FRAMEWORK_PARAM_DOCUMENT_ENDNUMBER = "DOCUMENTNUMBER.RANGETO";
        public const String FRAMEWORK_PARAM_DOCUMENT_VALUE = "DOCUMENTNUMBER.VALUE";
        public const String FRAMEWORK_PARAM_DOCUMENT_CRITERIA = "DOCUMENTNUMBER.CRITERIA";
        /// <summary>
        /// The three PRICE_ texts under Update Existing Open Sales Order are full sentences,
        /// including the "(Warning)" and "(Error if Different)" endings. Any comparison against
        /// them must match that whole text.
        /// </summary>
        public const String FRAMEWORK_PARAM_PRICE_VERIFICATION = "PRICEVERIFICATION";

        public const String FRAMEWORK_PARAM_DUPLICATE_PO = "DuplicatePO";
        public const String FRAMEWORK_PARAM_DUPLICATE_INV = "DuplicateInvoice";
        /// <summary>
        /// Key names in this block use mixed case ("DuplicatePO", "CreatePOas"), unlike the
        /// upper-case filter keys above.
        /// </summary>
        public const String FRAMEWORK_PARAM_CREATE_SALES_DOCUMENT = "CreatePOas";   // Draft Sales Order, Sales Order Deliveries
        public const String FRAMEWORK_PARAM_SO_SERIES = "SOSeries";
        public const String FRAMEWORK_PARAM_PARTNER_LEVEL = "UsePartnerLevelSettings";
        public const String FRAMEWORK_PARAM_CREATE_DROP_SHIP_PO = "CreateDropShipPO";

        // For Consolidating Delivery/ASN Order
        public const String FRAMEWORK_PARAM_CONSOLIDATEDBY = "ConsolidatedBy";
        public const String FRAMEWORK_PARAM_INCLUDEDRAFTDOCCONSO = "IncludeDraftDocConso";

        // For use warehouse address for Shipping
        public const String FRAMEWORK_PARAM_USEWAREHOUSEADDRESS = "UseWarehouse";

        // For Include Component
        public const String FRAMEWORK_PARAM_INCLUDE_COMPONENTS = "IncludeComponents";
        // For Assign ASN Type
        public const String FRAMEWORK_PARAM_ASN_TYPE_ON_IMPORT = "ASNTypeOnImport";
        // For Lot Override
        public const String FRAMEWORK_PARAM_LOTOVERRIDE = "OverrideLotsAllocatedOnSalesOrder";
        // For create Draft Delivery
        public const String FRAMEWORK_PARAM_CREATE_DRAFT_DELIVERY = "Create945Draft";
        // For copy sales person code
        public const String FRAMEWORK_PARAM_COPY_SALES_PERSON_CODE = "CopySlp";
        public const String FRAMEWORK_PARAM_ENABLE_BIN_ALLOC = "EnableBinAllocation";
        public const String FRAMEWORK_PARAM_COPY_ADD_COM = "CopyAddCom";
        /// <summary>
        /// Like the other keys in this block, this is a single mixed-case word with no dotted group
        /// prefix.
        /// </summary>
        public const String FRAMEWORK_PARAM_ASSIGN_FATHER_TO_ALL_PACK = "AssignFatherToAllPack";
        public const String FRAMEWORK_PARAM_SORT_BASE_LINE = "SortBaseLine";

        // For Allow Duplicate Track
        public const String FRAMEWORK_PARAM_ALLOW_DUPLICATE_TRACK = "AllowDuplicateTrack";

        // For Not Allow Overship
        public const String FRAMEWORK_PARAM_NOTALLOWOVERSHIP = "N";

        // Search Filter Criteria and Transaction Search Range Period
        public const String FRAMEWORK_PARAM_UDF1_CRITERIA = "UDF1.CRITERIA";
        /// <summary>
        /// The UDF1 group follows the four-key layout. Groups exist for UDF1, UDF2, UDF3 and UDF8,
        /// and only these four are defined in this class.
        /// </summary>
        public const String FRAMEWORK_PARAM_UDF1_SEARCHSTRING = "UDF1.VALUE";
        public const String FRAMEWORK_PARAM_UDF1_RANGE_FROMNAME = "UDF1.RANGEFROM";
        public const String FRAMEWORK_PARAM_UDF1_RANGE_TONAME = "UDF1.RANGETO";
        /// <summary>
        /// The keys from here on are plural, upper-case names for item, group, partner and
        /// warehouse selections. They differ from the singular ITEMTYPE and ITEMGRPTYPENAM keys
        /// above, so "ITEMTYPE" and "ITEMTYPES" are different settings.
        /// </summary>
        public const String FRAMEWORK_PARAM_ITEM_TYPES = "ITEMTYPES";
        public const String FRAMEWORK_PARAM_ITEM_GROUPS = "ITEMGROUPS";
        public const String FRAMEWORK_PARAM_TRADING_PARTNERS = "TRADINGPARTNERS";
        public const String FRAMEWORK_PARAM_WAREHOUSES_LOCATIONS = "WAREHOUSESORLOCATIONS";
        /// <summary>
        /// SEARCHMETHOD pairs by name with the two SEARCH_METHDO_ texts, "By Location" and "By
        /// Warehouse". PRICESOURCE pairs with the two PRICE_SOURCE_ texts defined later.
        /// </summary>
        public const String FRAMEWORK_PARAM_SEARCH_METHOD = "SEARCHMETHOD";
        public const String FRAMEWORK_PARAM_PRICE_SOURCE = "PRICESOURCE";
        public const String FRAMEWORK_PARAM_SUM_QTY = "SUMQTY";
        public const String FRAMEWORK_PARAM_INVENTORY_TYPE = "INVENTORYTYPE";
        /// <summary>
        /// The key is the bare word "INTERVAL", with no group prefix. It differs from the
        /// SOFILTERRANGE interval key, which is "SOFILTERRANGE.TXNSEARCHPERIODINTERVAL".
        /// </summary>
        public const String FRAMEWORK_PARAM_CATALOG_INTERVAL = "INTERVAL";
        public const String FRAMEWORK_PARAM_CATALOG_AVAILABLE_FOR_TRC = "AVAILABLEFORTRC";
        public const String FRAMEWORK_PARAM_INVENTORY_REPORT_CATALOG_PERFORMANCE = "FILTERBYSQLFORINVENTORYREPORT";
        public const String FRAMEWORK_PARAM_ADDITIONAL_ITEM_AND_PRICING_DATA = "ADDITIONALITEMANDPRICINGDATA";
        public const String FRAMEWORK_PARAM_INCLUDE_SPECIAL_PRICING = "INCLUDESPECIALPRICING";
        public const String FRAMEWORK_PARAM_SPECIAL_PRICING_BP = "SPECIALPRICINGBP";
        public const String FRAMEWORK_PARAM_PRICE_LISTS = "PRICELISTS";
        public const String FRAMEWORK_PARAM_PROCESSRECORDEACHTIME = "PROCESSRECORDEACHTIME";
        /// <summary>
        /// The literal "OverrideLotsAllocatedOnTransferRequest" differs from
        /// FRAMEWORK_PARAM_LOTOVERRIDE's "OverrideLotsAllocatedOnSalesOrder" only in the ending.
        /// The two names read separate settings.
        /// </summary>
        public const String FRAMEWORK_PARAM_LOTOVERWRITE = "OverrideLotsAllocatedOnTransferRequest";

        // User define field
        public const String FRAMEWORK_PARAM_UDF2_CRITERIA = "UDF2.CRITERIA";
        /// <summary>
        /// UDF2 repeats the UDF1 layout with "UDF2." as the prefix.
        /// </summary>
        public const String FRAMEWORK_PARAM_UDF2_SEARCHSTRING = "UDF2.VALUE";
        public const String FRAMEWORK_PARAM_UDF2_RANGE_FROMNAME = "UDF2.RANGEFROM";
        public const String FRAMEWORK_PARAM_UDF2_RANGE_TONAME = "UDF2.RANGETO";

        /// <summary>
        /// The UDF3 and UDF8 groups follow the same four suffixes: .CRITERIA, .VALUE, .RANGEFROM
        /// and .RANGETO.
        /// </summary>
        public const String FRAMEWORK_PARAM_UDF3_CRITERIA = "UDF3.CRITERIA";
        public const String FRAMEWORK_PARAM_UDF3_SEARCHSTRING = "UDF3.VALUE";
        public const String FRAMEWORK_PARAM_UDF3_RANGE_FROMNAME = "UDF3.RANGEFROM";
        public const String FRAMEWORK_PARAM_UDF3_RANGE_TONAME = "UDF3.RANGETO";
        public const String FRAMEWORK_PARAM_UDF8_CRITERIA = "UDF8.CRITERIA";
        public const String FRAMEWORK_PARAM_UDF8_SEARCHSTRING = "UDF8.VALUE";
        public const String FRAMEWORK_PARAM_UDF8_RANGE_FROMNAME = "UDF8.RANGEFROM";
        public const String FRAMEWORK_PARAM_UDF8_RANGE_TONAME = "UDF8.RANGETO";

        /// <summary>
        /// The literal "3PL" begins with a digit. That is allowed in a string key, though it could
        /// not begin a C# identifier, which is why the constant's name spells it after a prefix.
        /// </summary>
        public const String FRAMEWORK_PARAM_3PL = "3PL";

        /// <summary>
        /// These three keys are upper-case words with no dotted prefix, in the same style as the
        /// catalog keys above.
        /// </summary>
        public const String FRAMEWORK_PARAM_ENABLE_CUSTOMER_CREATION = "ENABLECUSTOMERCREATIONONEXPORT";
        public const String FRAMEWORK_PARAM_CUSTOMER_CRITRIA = "CUSTOMERVERIFICATIONONEXPORT";
        public const String FRAMEWORK_PARAM_ASSIGN_NEXT_BUSSINESS_PARTNER = "ASSIGNNEXTSAPBUSSINESSPARTNER";

        // Pull Serial Number from UDF
        public const string FRAMEWORK_PARAM_PULL_SERIAL_NUMBER_UDF = "PullSerialNumberUDF";
        /// <summary>
        /// The keys in this block mix lowercase `string` and `String`; both are aliases of
        /// System.String, so the choice has no effect.
        /// </summary>
        public const string FRAMEWORK_PARAM_CUSTOMER_SERIES = "CUSTOMERSERIES";
        public const string FRAMEWORK_PARAM_EXPLODE_PICK_TICKET = "ExplodePickTicket";

        // Disable creating Supplier Catalog Number.
        public const string FRAMEWORK_PARAM_DISABLESUPPCATNUM = "DisableSuppCatNum";
        /// <summary>
        /// The option texts for this setting are SO_UPDATE_OPTION_REPLACE_ALL and
        /// SO_UPDATE_OPTION_UPDATE_CHANGED, both mixed-case phrases with spaces.
        /// </summary>
        public const String FRAMEWORK_SO_UPDATE_OPTION = "SOUpdateOptions";
        /// <summary>
        /// The two MATCH_BASE_ON_OPTION_ texts that follow are the phrases compared with this
        /// setting's value. Each is a full English phrase, so a change in wording changes which
        /// option matches.
        /// </summary>
        public const String FRAMEWORK_MATCH_BASE_ON = "MatchBaseOn";

        public const String MATCH_BASE_ON_OPTION_MEMBER_PO_NUM_AND_STORE_NUM = "Purchase Order Number and Store Number";
        public const String MATCH_BASE_ON_OPTION_MEMBER_NUM_AT_CARD_AND_STORE_NUM = "NumAtCard and Store Number";

        public const String FRAMEWORK_PARAM_CALCULATION_VIEW_SEPARATOR = "CALCULATIONVIEWSEPARATOR";
        /// <summary>
        /// The 860 keys are in camel case ("blockAdd"), Pascal case ("Process860ItemsOnly") and a
        /// bare word ("CancelItem"). Keep each one exactly as written.
        /// </summary>
        public const String FRAMEWORK_PARAM_860_BLOCK_ADD = "blockAdd";
        public const string FRAMEWORK_PARAM_860_PROCESS_ITEM_FROM_860_ONLY = "Process860ItemsOnly";
        public const String FRAMEWORK_PARAM_860_CLOSE_LINE_ITEM_OPTION = "CancelItem";
        /// <summary>
        /// "Close Line Item" is an option text for the CancelItem setting just above, not a key.
        /// </summary>
        public const String CLOSE_LINE_ITEM_OPTION_MEMBER_CLOSE_LINE_ITEM = "Close Line Item";

        // Assign UDF From Based Document
        public const string FRAMEWORK_PARAM_COPY_DEFAULT_UDF_FROM_BASE_DOC = "CopyDefaultUDFFromBaseDocument";

        // Dynamic Discount logic in AP Invoice
        public const string FRAMEWORK_PARAM_CREATE_DRAFT_AP_INVOICE = "CreateAPInoviceDraft";

        // Price Source Constants
        public const String PRICE_SOURCE_LAST_PURCHASE = "Last Purchase Price";
        /// <summary>
        /// The two price-source texts are display names with spaces, such as "Last Purchase Price".
        /// They cannot be used interchangeably with the upper-case key style.
        /// </summary>
        public const String PRICE_SOURCE_LAST_EVALUATED = "Last Evaluated Price";

        /// <summary>
        /// The value texts are "By Location" and "By Warehouse". The identifiers are spelled
        /// differently from these words, but only the values matter at run time.
        /// </summary>
        public const String SEARCH_METHDO_BY_LOACTION = "By Location";
        public const String SEARCH_METHDO_BY_WAREHOUSE = "By Warehouse";

        #region Constants of SQLType
        /// <summary>
        /// Database kind texts, all upper-case. "MSSQL" is a separate value from the versioned
        /// forms "MSSQL2005" through "MSSQL2014".
        /// </summary>
        public const String SQL_TYPE_MSSQL = "MSSQL";
        public const String SQL_TYPE_DB_2 = "DB_2";
        public const String SQL_TYPE_SYBASE = "SYBASE";
        public const String SQL_TYPE_MSSQL2005 = "MSSQL2005";
        public const String SQL_TYPE_MAXDB = "MAXDB";
        public const String SQL_TYPE_MSSQL2008 = "MSSQL2008";
        public const String SQL_TYPE_MSSQL2012 = "MSSQL2012";
        public const String SQL_TYPE_MSSQL2014 = "MSSQL2014";
        /// <summary>
        /// "HANADB" ends the list. An equality check against any one of these texts does not match
        /// the others.
        /// </summary>
        public const String SQL_TYPE_HANADB = "HANADB";
        #endregion

        #region Constants of Transaction PartnerType
        /// <summary>
        /// The two partner kinds are upper-case single words, matching the upper-case style of the
        /// PARTNERTYPE key's other values.
        /// </summary>
        public const String PARTNERTYPE_CUSTOMER = "CUSTOMER";
        public const String PARTNERTYPE_VENDOR = "VENDOR";
        #endregion

        #region Constants of TransactionType

        /// <summary>
        /// The document kinds mix styles: some are joined upper-case words ("SALESORDER"), some
        /// contain spaces ("ADVANCE SHIP NOTICE"), and some are mixed case ("Purchase Order").
        /// Exact comparison treats each style as a separate value.
        /// </summary>
        public const String DOCUMENTTYPE_ALL = "ALL";
        public const String DOCUMENTTYPE_INVOICE = "INVOICE";
        public const String DOCUMENTTYPE_INVOICE_ALTERNATE = "INVOICE-ALTERNATE";
        public const String DOCUMENTTYPE_SALES_ORDER = "SALESORDER";
        public const String DOCUMENTTYPE_DRAFT_SALES_ORDER = "DRAFTSALESORDER";
        public const String DOCUMENTTYPE_QUOTATION = "QUOTATION";
        public const String DOCUMENTTYPE_PO_ACKNOWLEDGMENT = "PURCHASEORDERACKNOWLEDGEMENT";
        public const String DOCUMENTTYPE_ASN = "ADVANCESHIPNOTICE";
        public const String DOCUMENTTYPE_ASN_ALTERNATE = "ADVANCESHIPNOTICE-ALTERNATE";
        /// <summary>
        /// "Purchase Order" and DOCUMENTTYPE_PURCHASE_ORDER_IMPORT's "PURCHASEORDER" differ in case
        /// and spacing. They only compare equal if both the space and the case are ignored.
        /// "Purchase Order" is also the literal of TRANSACTION_PURCHASE_ORDER.
        /// </summary>
        public const String DOCUMENTTYPE_PURCHASE_ORDER = "Purchase Order";
        public const String DOCUMENTTYPE_PURCHASE_ORDER_IMPORT = "PURCHASEORDER";
        public const String DOCUMENTTYPE_CREDIT_MEMO = "CREDITMEMO";
        public const String DOCUMENTTYPE_WAREHOUSE_SHIPPING_ORDER = "WAREHOUSESHIPPINGORDER";
        /// <summary>
        /// "WAREHOUSE SHIPPING ADVICE" contains spaces, while the shipping order kind above it is
        /// written without them. A value written in one form does not equal the other.
        /// </summary>
        public const String DOCUMENTTYPE_WAREHOUSE_SHIPPING_ADVICE = "WAREHOUSE SHIPPING ADVICE";
        public const String DOCUMENTTYPE_PICK_TICKET = "PICKTICKET";
        public const String DOCUMENTTYPE_PURCHASE_ORDER_ACKNOWLEDGEMENT = "Purchase Order Acknowledgement";
        public const String DOCUMENTTYPE_ADVANCE_SHIP_NOTICE = "ADVANCE SHIP NOTICE";
        /// <summary>
        /// "Invoice" and "Draft Invoice" are the same literals as TRANSACTION_INVOICE_DEBIT and
        /// TRANSACTION_DRAFT_INVOICE_DEBIT. They are different from "INVOICE" in
        /// DOCUMENTTYPE_INVOICE, which differs only in case.
        /// </summary>
        public const String DOCUMENTTYPE_AP_INVOICE = "Invoice";
        public const String DOCUMENTTYPE_DRAFT_AP_INVOICE = "Draft Invoice";

        /// <summary>
        /// "AR Invoice" has no slash, whereas TRANSACTION_AR_INVOICE is "A/R Invoice", so the two
        /// never compare equal.
        /// </summary>
        public const String DOCUMENTTYPE_AR_INVOICE = "AR Invoice";
        /// <summary>
        /// These values include parentheses and no spaces, for example "INVOICE(ITEMINVOICESONLY)".
        /// Both start with "INVOICE", so a StartsWith("INVOICE") test also matches "INVOICE" and
        /// "INVOICE-ALTERNATE".
        /// </summary>
        public const String DOCUMENTTYPE_INVOICEFORITEM = "INVOICE(ITEMINVOICESONLY)";
        public const String DOCUMENTTYPE_INVOICEFORSERVICE = "INVOICE(SERVICEINVOICESONLY)";
        public const String DOCUMENTTYPE_PURCHASE_ORDER_CHANGE = "Purchase Order Change";
        /// <summary>
        /// The pick-list kind is this text with "-PICKLIST" appended, so a StartsWith test on this
        /// value matches both kinds.
        /// </summary>
        public const String DOCUMENTTYPE_INVENTORY_TRANSFER_REQUEST = "WAREHOUSESTOCKTRANSFERSHIPMENTADVICE";
        public const String DOCUMENTTYPE_WAREHOUSE_STOCK_TRANSFER_RECEIPT_ADVICE = "Warehouse Stock Transfer Receipt Advice";
        public const String DOCUMENTTYPE_INVENTORY_TRANSFER_PICK_TICKET = "WAREHOUSESTOCKTRANSFERSHIPMENTADVICE-PICKLIST";
        #endregion

        #region Constants of SAP Transaction Type

        /// <summary>
        /// The transaction labels are mixed-case phrases with spaces. Several repeat literals from
        /// the DOCUMENTTYPE_ group, such as "Purchase Order" and "Invoice".
        /// </summary>
        public const String TRANSACTION_SALES_ORDER = "Sales Order";
        public const String TRANSACTION_INVENTORY_REPORT = "InventoryReport";
        public const String TRANSACTION_CREDIT_MEMO = "Credit Memo";
        public const String TRANSACTION_INVOICE_DEBIT = "Invoice";
        public const String TRANSACTION_DRAFT_INVOICE_DEBIT = "Draft Invoice";
        /// <summary>
        /// "A/R Invoice" contains a slash and is distinct from DOCUMENTTYPE_AR_INVOICE's "AR
        /// Invoice".
        /// </summary>
        public const String TRANSACTION_AR_INVOICE = "A/R Invoice";
        public const String TRANSACTION_INVOICE_ALTERNATE = "Invoice-Alternate";
        public const String TRANSACTION_DELIVERY = "Delivery";
        public const String TRANSACTION_DELIVERY_ALTERNATE = "Delivery-Alternate";
        public const String TRANSACTION_DRAFT_DELIVERY = "Draft Delivery";
        public const String TRANSACTION_PURCHASE_ORDER = "Purchase Order";
        /// <summary>
        /// Each ASN variant below is this base label, a space, and a suffix: "Advance Ship Notice"
        /// plus " " plus "SOPI" gives "Advance Ship Notice SOPI". These suffixes equal the
        /// ASN_SUFFIX_ values, so the labels line up with them.
        /// </summary>
        public const String TRANSACTION_ADVANCE_SHIP_NOTICE = "Advance Ship Notice"; // SOI
        public const String TRANSACTION_ADVANCE_SHIP_NOTICE_SOI = "Advance Ship Notice SOI";
        public const String TRANSACTION_ADVANCE_SHIP_NOTICE_SOPI = "Advance Ship Notice SOPI";
        public const String TRANSACTION_ADVANCE_SHIP_NOTICE_SOIP = "Advance Ship Notice SOIP";
        public const String TRANSACTION_ADVANCE_SHIP_NOTICE_SOTPI = "Advance Ship Notice SOTPI";
        public const String TRANSACTION_ADVANCE_SHIP_NOTICE_SOITP = "Advance Ship Notice SOITP";
        /// <summary>
        /// The alternate label joins with a hyphen and no spaces ("Advance Ship Notice-Alternate"),
        /// unlike the space-joined suffix variants.
        /// </summary>
        public const String TRANSACTION_ADVANCE_SHIP_NOTICE_ALTERNATE = "Advance Ship Notice-Alternate";
        /// <summary>
        /// The suffix here is "NoASN", which has no ASN_SUFFIX_ counterpart in this class.
        /// </summary>
        public const String TRANSACTION_ADVANCE_SHIP_NOTICE_NOASN = "Advance Ship Notice NoASN";
        public const String TRANSACTION_PURCHASE_ORDER_ACKNOWLEDGEMENT = "Purchase Order Acknowledgement";
        public const String TRANSACTION_WAREHOUSE_SHIPPING_ORDER = "Warehouse Shipping Order";
        public const String TRANSACTION_WAREHOUSE_SHIPPING_ADVICE = "Warehouse Shipping Advice";
        public const String TRANSACTION_PICKTICKET = "Pick Tickets";
        public const String TRANSACTION_INVOICE_ITEM = "Invoice Item";
        public const String TRANSACTION_INVOICE_SERVICE = "Invoice Service";
        /// <summary>
        /// The pick-list label is this base text followed by " - Pick List", with spaces around the
        /// hyphen. That differs from the DOCUMENTTYPE_ form, which uses "-PICKLIST".
        /// </summary>
        public const String TRANSACTION_INVENTORY_TRANSFER = "Warehouse Stock Transfer Shipment Advice";
        public const String TRANSACTION_INVENTORY_TRANSFER_PICKTICKET = "Warehouse Stock Transfer Shipment Advice - Pick List";
        #endregion

        #region Constants of ShipDueDate Selection
        /// <summary>
        /// Option texts for the ship-date selection setting. They are upper-case with no spaces, so
        /// "TODAYANDTOMORROW" is a single token, not two options.
        /// </summary>
        public const String SHIPDUEDATE_TODAY = "TODAY";
        public const String SHIPDUEDATE_TOMORROW = "TOMORROW";
        public const String SHIPDUEDATE_TODAYANDTOMORROW = "TODAYANDTOMORROW";
        public const String SHIPDUEDATE_THISWEEK = "THISWEEK";
        public const String SHIPDUEDATE_RANGE = "RANGE";

        /// <summary>
        /// These three values are the same literals as MATCHCRITERIA_STARTSWITH,
        /// MATCHCRITERIA_ENDSWITH and MATCHCRITERIA_CONTAINS. The ship-address and match-criteria
        /// names are interchangeable at run time.
        /// </summary>
        public const String SHIPADDRSTARTSWITH = "STARTSWITH";
        public const String SHIPADDRENDSWITH = "ENDSWITH";
        public const String SHIPADDRCONTAINS = "CONTAINS";
        #endregion

        #region ASN Type
        /// <summary>
        /// Each ASN type name pairs by constant name with a suffix: ASN_SOPI "PICK AND PACK" goes
        /// with ASN_SUFFIX_SOPI "SOPI". ASN_NOASN has no suffix constant.
        /// </summary>
        public const String ASN_SOI = "NO PACK";
        public const String ASN_SOPI = "PICK AND PACK";
        public const String ASN_SOIP = "STANDARD";
        public const String ASN_SOTPI = "PALLET PICK AND PACK";
        public const String ASN_SOITP = "PALLET STANDARD";
        public const String ASN_NOASN = "NO ASN";
        #endregion

        #region ASN Type Suffix
        /// <summary>
        /// Each suffix value equals the part of its own constant name after ASN_SUFFIX_. This is
        /// the text that follows the base label in the TRANSACTION_ADVANCE_SHIP_NOTICE_ variants.
        /// </summary>
        public const String ASN_SUFFIX_SOI = "SOI";
        public const String ASN_SUFFIX_SOPI = "SOPI";
        public const String ASN_SUFFIX_SOIP = "SOIP";
        public const String ASN_SUFFIX_SOTPI = "SOTPI";
        public const String ASN_SUFFIX_SOITP = "SOITP";
        #endregion

        #region Constants of Transaction DocumentStatus
        /// <summary>
        /// Status texts are upper-case. "OPEN-PRINTED" starts with "OPEN", so a StartsWith("OPEN")
        /// test matches both open statuses, while an equality test matches only one.
        /// </summary>
        public const String DOCUMENTSTATUS_OPEN = "OPEN";
        public const String DOCUMENTSTATUS_OPEN_PRINTED = "OPEN-PRINTED";
        public const String DOCUMENTSTATUS_CANCELLED = "CANCELLED";
        public const String DOCUMENTSTATUS_CLOSED = "CLOSED";
        public const String DOCUMENTSTATUS_DRAFT = "DRAFT";
        public const String DOCUMENTSTATUS_UNAPPROVED = "UNAPPROVED";

        #region PickTicket Status
        /// <summary>
        /// All five pick-ticket statuses share the "PICKTICKET-" prefix. A bare "PICKTICKET" prefix
        /// would also match DOCUMENTTYPE_PICK_TICKET, while the prefix with the hyphen matches only
        /// these five.
        /// </summary>
        public const String PICKTICKETSTATUS_RELEASED = "PICKTICKET-RELEASED";
        public const String PICKTICKETSTATUS_PICKED = "PICKTICKET-PICKED";
        public const String PICKTICKETSTATUS_CLOSED = "PICKTICKET-CLOSED";
        public const String PICKTICKETSTATUS_PARTIALLYPICKED = "PICKTICKET-PARTIALLYPICKED";
        public const String PICKTICKETSTATUS_PARTIALLYDELIVERY = "PICKTICKET-PARTIALLYDELIVERY";
        #endregion

        #endregion

        #region Document_ObjectType
        /// <summary>
        /// Integer codes, not strings, so they compare numerically. The numbers are kept exactly as
        /// written and nothing in this class derives them.
        /// </summary>
        public const int OBJECT_TYPE_INVOICE = 13;
        public const int OBJECT_TYPE_CREDITMEMO = 14;
        public const int OBJECT_TYPE_DELIVERY = 15;
        public const int OBJECT_TYPE_SALESORDER = 17;
        public const int OBJECT_TYPE_GOODRCPPO = 20;
        public const int OBJECT_TYPE_PURCHASEORDER = 22;
        public const int OBJECT_TYPE_QUOTATION = 23;
        /// <summary>
        /// 1250000001 is below Int32's maximum of 2147483647, so it fits in int alongside the small
        /// codes above.
        /// </summary>
        public const int OBJECT_TYPE_INVENTORY_TRANSFER_REQUEST = 1250000001;
        #endregion

        #region Item Type
        /// <summary>
        /// Item kinds, upper-case single words.
        /// </summary>
        public const String ITEM_TYPE_ITEMS = "ITEMS";
        public const String ITEM_TYPE_LABOR = "LABOR";
        public const String ITEM_TYPE_TRAVEL = "TRAVEL";
        #endregion

        #region SAP Table Constants
        /// <summary>
        /// Header and detail table names follow one pattern. The header is "O" plus a stem and the
        /// detail is the stem plus "1": "OINV" pairs with "INV1", and "ORDR" with "RDR1".
        /// </summary>
        public const String SAP_TABLE_DRAFT = "ODRF";
        public const String SAP_TABLE_DRAFT_DETAIL = "DRF1";
        public const String SAP_TABLE_INVOICE = "OINV";
        public const String SAP_TABLE_INVOICE_DETAIL = "INV1";
        public const String SAP_TABLE_SALESORDER = "ORDR";
        public const String SAP_TABLE_SALESORDER_DETAIL = "RDR1";
        public const String SAP_TABLE_DELIVERY = "ODLN";
        public const String SAP_TABLE_DELIVERY_DETAIL = "DLN1";
        /// <summary>
        /// The serial pair "OITL" and "ITL1" follows the same header and detail naming pattern as
        /// the document tables.
        /// </summary>
        public const String SAP_TABLE_SERIAL_HEAD = "OITL";
        public const String SAP_TABLE_SERIAL_DETAIL = "ITL1";
        public const String SAP_TABLE_QUOTATION = "OQUT";
        public const String SAP_TABLE_QUOTATION_DETAIL = "QUT1";
        public const String SAP_TABLE_CREDITMEMO = "ORIN";
        public const String SAP_TABLE_CREDITMEMO_DETAIL = "RIN1";
        public const String SAP_TABLE_PURCHASEORDER = "OPOR";
        /// <summary>
        /// Goods receipt PO has only its header name here, "OPDN", with no detail constant beside
        /// it.
        /// </summary>
        public const String SAP_TABLE_GOODRECEIPTSPO = "OPDN";
        public const String SAP_TABLE_PURCHASEORDER_DETAIL = "POR1";
        public const String SAP_TABLE_BUSINESSPARTNER = "OCRD";
        public const String SAP_TABLE_BP_ADDRESS = "CRD1";
        /// <summary>
        /// The package tables "DLN7" and "DLN8" share the delivery stem "DLN" and take other digits
        /// in place of "1".
        /// </summary>
        public const String SAP_TABLE_PACKAGE = "DLN7";
        public const String SAP_TABLE_PACKAGE_ITEM = "DLN8";
        public const String SAP_TABLE_ITEM_LOT = "OSRN";
		public const String SAP_TABLE_ITEM_BATCH = "OBTN";
        /// <summary>
        /// The tax extension names are the stem plus "12": "POR12", "DRF12", "RDR12", "QUT12". Each
        /// has the same stem as its detail table.
        /// </summary>
        public const String SAP_TABLE_PURCHASEORDER_TAX_EXTENSION = "POR12";
        public const String SAP_TABLE_DRAFT_TAX_EXTENSION = "DRF12";
        public const String SAP_TABLE_SALESORDER_TAX_EXTENSION = "RDR12";
        public const String SAP_TABLE_QUOTATION_TAX_EXTENSION = "QUT12";
        /// <summary>
        /// The inventory transfer table has only a header name here.
        /// </summary>
        public const String SAP_TABLE_INVENTORY_TRANSFER = "OWTQ";
        #endregion

        #region SAP Table Suffix
        /// <summary>
        /// Each suffix starts with a hyphen, so appending one to a base label gives, for example,
        /// "Sales Order" plus "-Draft" = "Sales Order-Draft".
        /// </summary>
        public const String SUFFIX_DRAFT = "-Draft";
        public const String SUFFIX_WSO = "-WSO";
        public const String SUFFIX_PT = "-PT";
        public const String SUFFIX_ASN = "-ASN";
        /// <summary>
        /// "-ASN-ALT" does not end with "-ASN", so an EndsWith("-ASN") test matches only the plain
        /// ASN suffix, while Contains("-ASN") matches both. The same holds for "-INV" and
        /// "-INV-ALT".
        /// </summary>
        public const String SUFFIX_ASN_ALT = "-ASN-ALT";
        public const String SUFFIX_PO = "-PO";
        /// <summary>
        /// A label ending in "-POA" does not end in "-PO", but it does contain "-PO". Choose the
        /// test to suit the case.
        /// </summary>
        public const String SUFFIX_POA = "-POA";
        public const String SUFFIX_CM = "-CM";
        public const String SUFFIX_INV = "-INV";
        public const String SUFFIX_INV_ALT = "-INV-ALT"; // New Consolidation Label
        public const String SUFFIX_SO = "-SO";
        /// <summary>
        /// The inventory transfer request suffix is "-TR", not "-ITR".
        /// </summary>
        public const String SUFFIX_ITR = "-TR";
        #endregion

        #region Transaction MatchCriteria
        /// <summary>
        /// Match criteria values are upper-case. Three of them are the same literals as the
        /// SHIPADDR option texts, so they count as duplicates in a single switch.
        /// </summary>
        public const String MATCHCRITERIA_NONE = "NONE";
        public const String MATCHCRITERIA_STARTSWITH = "STARTSWITH";
        public const String MATCHCRITERIA_CONTAINS = "CONTAINS";
        public const String MATCHCRITERIA_ENDSWITH = "ENDSWITH";
        public const String MATCHCRITERIA_RANGE = "RANGE";
        #endregion

        #region Constants of Framework XML
        // BSP XML Response Constants
        public const String FRAMEWORK_RESPONSE_NODE = "TcBspFrameworkResponse";
        /// <summary>
        /// XML element and attribute names are case-sensitive under the XML standard, so these
        /// texts must keep their exact case ("StatusCode", not "statuscode") for any XML lookup to
        /// find them.
        /// </summary>
        public const String RESPONSE_STATUS_ATTRIBUTE = "Status";
        public const String RESPONSE_DATA_NODE = "ResponseData";
        public const String RESPONSE_DATA_MODE_ATTRIBUTE = "Mode";
        public const String RESPONSE_STATUS_NODE = "ResponseStatus";
        public const String STATUSCODE_ATTRIBUTE = "StatusCode";
        public const String STATUSSEVERITY_ATTRIBUTE = "StatusSeverity";
        /// <summary>
        /// Status code, severity and message are three separate attribute names on the status node
        /// named above.
        /// </summary>
        public const String STATUSMESSAGE_ATTRIBUTE = "StatusMessage";
        #endregion

        #region Constants of Consolidated by Options
        /// <summary>
        /// Consolidation option texts are full phrases, abbreviations included ("Bill of Lading No.
        /// and Consol Store NO."), and must be matched character for character.
        /// </summary>
        public const String CONSOLIDATED_BY_PO_NUM = "Purchase Order Number";
        public const String CONSOLIDATED_BY_PO_STORE_NUM = "PO Number and Consol Store Number";
        public const String CONSOLIDATED_BY_STORE_NUM = "Consol Store Number";
        public const String CONSOLIDATED_BY_BOL_NUM = "Bill of Lading number";
        public const String CONSOLIDATED_BY_BOL_STORE_NUM = "Bill of Lading No. and Consol Store NO.";
        #endregion

        #region Constants of Exception Message
        /// <summary>
        /// The format has one slot: filling it with "SAPUSERNAME" gives "SAP integration setting
        /// SAPUSERNAME is empty."
        /// </summary>
        public const String MSG_SAP_INTEGRATION_SETTING_ENPTY = "SAP integration setting {0} is empty.";

        #endregion

        #region Constants of XML
        /// <summary>
        /// "Line" and "Lines" differ only by a trailing "s". A lookup by one name does not find
        /// nodes carrying the other.
        /// </summary>
        public const String XML_HEADER = "Header";
        public const String XML_LINE = "Line";
        public const String XML_LINES = "Lines";
        public const String XML_LINE_TYPE = "LineType";

        public const String XML_SHIPMENT = "Shipment";
        public const String XML_ORDER = "Order";
        /// <summary>
        /// "Item" here and XML_ITEM's "ITEM" differ only in case, so case-sensitive XML lookups
        /// treat them as different element names.
        /// </summary>
        public const String XML_ITEM_ASN = "Item";
        public const String XML_PACK = "Pack";
        public const String XML_TARE = "Tare";
        public const String XML_LOT = "Lot";
        /// <summary>
        /// "Quantity" and "AllowOvership" hold the same literals as BSP_FIELD_QUANTITY and
        /// BSP_FIELD_ALLOW_OVERSHIP.
        /// </summary>
        public const String XML_QUANTITY = "Quantity";
        public const String XML_ALLOWOVERSHIP = "AllowOvership";
        public const String XML_SHIP_TO_ADDRESS = "ShipToAddress";
        public const String XML_BILL_TO_ADDRESS = "BillToAddress";
        public const String XML_SHIP_FROM_ADDRESS = "ShipFromAddress";

        /// <summary>
        /// The expense names come in plural and singular forms differing only by a trailing "s",
        /// for example "DocumentAdditionalExpenses" and "DocumentAdditionalExpense". The tax names
        /// differ the same way ("Jurisdictions" and "Jurisdiction").
        /// </summary>
        public const String XML_ADDITIONAL_EXPENSES = "AdditionalExpenses";
        public const String XML_DOC_ADDITIONAL_EXPENSES = "DocumentAdditionalExpenses";
        public const String XML_DOC_LINE_ADDITIONAL_EXPENSES = "DocumentLineAdditionalExpenses";
        public const String XML_DOC_ADDITIONAL_EXPENSE_TAXES = "DocExpenseTaxJurisdictions";
        public const String XML_DOC_LINE_ADDITIONAL_EXPENSE_TAXES = "LineExpenseTaxJurisdictions";
        public const String XML_DOC_ADDITIONAL_EXPENSE = "DocumentAdditionalExpense";
        public const String XML_DOC_LINE_ADDITIONAL_EXPENSE = "DocumentLineAdditionalExpense";
        public const String XML_DOC_ADDITIONAL_EXPENSE_TAX = "DocExpenseTaxJurisdiction";
        public const String XML_DOC_LINE_ADDITIONAL_EXPENSE_TAX = "LineExpenseTaxJurisdiction";

        /// <summary>
        /// The item import and partner names are mostly upper-case ("ITEM_IMPORT", "CUSTNMBR"),
        /// while "SOLine" and "Partner" are mixed case. XML matching keeps them distinct from
        /// differently cased forms.
        /// </summary>
        public const String XML_SOLine = "SOLine";
        public const String XML_ITEM_IMPORT = "ITEM_IMPORT";
        public const String XML_ITEM = "ITEM";
        public const String XML_ITEM_TYPE = "ITEM_TYPE";
        public const String XML_SAP_ITEM_NUMBER = "SAP_ITEM_NUMBER";
        public const String XML_DESCRIPTION = "DESCRIPTION";
        public const String XML_UPC = "UPC";
        public const String XML_PARTNER = "Partner";
        public const String XML_PARTNER_NUMBER = "CUSTNMBR";
        public const String XML_PARTNER_NAME = "CUSTNAME";
        public const String XML_DISPLAY_NAME = "DISPLAYNAME";
        public const String XML_ADDRESS_CODE = "ADRSCODE";
        public const String XML_ADDRESS1 = "ADDRESS1";
        public const String XML_ADDRESS2 = "ADDRESS2";
        public const String XML_ADDRESS3 = "ADDRESS3";
        public const String XML_CITY = "CITY";
        public const String XML_STATE = "STATE";
        public const String XML_ZIP = "ZIP";
        public const String XML_COUNTRY = "COUNTRY";

        // Get Transactions
        public const String XML_TRANSACTIONS = "Transactions";
        /// <summary>
        /// The transaction list names use Pascal case, with the singular "Transaction" nested by
        /// name under the plural "Transactions".
        /// </summary>
        public const String XML_TRANSACTION = "Transaction";
        public const String XML_TRANSACTION_TYPE = "TransactionType";
        public const String XML_TRANSACTION_KEY = "TransactionKey";
        public const String XML_TRANSACTION_ID = "TransactionID";
        public const String XML_TRANSACTION_DATE = "TransactionDate";
        public const String XML_TRANSACTION_AMOUNT = "TransactionAmount";
        public const String XML_CUSTOMER_NAME = "CustomerName";

        // UDF
        public const String XML_PALLET_ID = "U_TRC_PalletID";

        // Inventory Report
        public const String XML_INVENTORY_REPORT = "Inventory Report";

        // Root Child of Catalog
        public const String XML_CATALOG = "Catalog";

        // Catalog Customer Elements
        public const String XML_ELEMENT_CUSTOMER_FIRSTNAME = "First Name";
        /// <summary>
        /// Three of the customer names contain a space ("First Name", "Last Name"), while "E_Mail"
        /// and "Phone1" do not.
        /// </summary>
        public const String XML_ELEMENT_CUSTOMER_LASTNAME = "Last Name";
        public const String XML_ELEMENT_CUSTOMER_EMAIL = "E_Mail";
        public const String XML_ELEMENT_CUSTOMER_PHONE = "Phone1";

        #endregion

        #region Constants of Transaction SAP Validation
        // Message Constants
        public const String STATUS_MESSAGE_CONNECTION_SUCCESSFUL = "Connection Successful";
        /// <summary>
        /// Status message texts. "Item Successful" is also the literal of
        /// MESSAGE_ITEM_SYNC_SUCCESSFUL.
        /// </summary>
        public const String STATUS_MESSAGE_ADDRESS_SUCCESSFUL = "Address Successful";
        public const String STATUS_MESSAGE_PARTNER_SUCCESSFUL = "Parnter Successful";
        public const String STATUS_MESSAGE_ITEM_SUCCESSFUL = "Item Successful";
        public const String STATUS_MESSAGE_TRANSACTION_SUCCESSFUL = "Transaction Successful";
        public const String STATUS_MESSAGE_FAILURE = "Transaction Failed";
        public const String STATUS_MESSAGE_OK = "Status OK";
        /// <summary>
        /// The log templates take two slots each, a leading label and then a payload: "{0}
        /// xmlRequest : {1}" with "Import" and "&lt;x/&gt;" gives "Import xmlRequest : &lt;x/&gt;".
        /// </summary>
        public const String REQUEST_STRING = "{0} xmlRequest : {1}";
        public const String RESPONSE_STRING = "{0} xmlResponse : {1}";
        public const String EXCUTE_SQL_STRING = "{0} Excute SQL : {1}";
        public const String EXCUTE_SP_STRING = "{0} Excute Stored Procedure : {1}";
        public const String SQL_RESULT_STRING = "{0} SQL result : {1}";
        /// <summary>
        /// Fills column list, table and trailing clause. For example, "DocNum", "OINV" and "WHERE
        /// DocEntry = 1" give "SELECT DocNum FROM OINV WITH (NOLOCK) WHERE DocEntry = 1". WITH
        /// (NOLOCK) is SQL Server syntax. An empty third slot leaves a trailing space.
        /// </summary>
        public const String SQL_SELECT_STRING = "SELECT {0} FROM {1} WITH (NOLOCK) {2}";
        /// <summary>
        /// Same three-slot shape as the template above but without the table hint, so its output
        /// carries no SQL Server-only syntax.
        /// </summary>
        public const String SQL_SELECT_ITEM_STRING = "SELECT {0} FROM {1} {2}";
        /// <summary>
        /// The keywords have no surrounding spaces, so any code joining them into a clause must add
        /// its own separators.
        /// </summary>
        public const String SQL_WHERE = "WHERE";
        public const String SQL_AND = "AND";
        //Common Constant
        public const String BSP_FIELD_CARD_CODE = "CardCode";
        /// <summary>
        /// Field names are in Pascal case. Some constants carry the BSP_FIELD_ prefix and some
        /// ("ITEM_CODE", "LINE_NUM", "DOC_ENTRY") do not; the prefix has no effect on the value.
        /// </summary>
        public const String ITEM_CODE = "ItemCode";
        public const String BSP_FIELD_ITEM_GROUP = "ItemGroup";
        public const String BSP_FIELD_WHS_CODE = "WhsCode";
        public const String BSP_FIELD_CODE_BARS = "CodeBars";
        public const String LINE_NUM = "LineNum";
        public const String BSP_FIELD_IN_STOCK = "InStock";
        public const String BSP_FIELD_COMMITTED = "Committed";
        public const String BSP_FIELD_ORDERED = "Ordered";
        public const String BSP_FIELD_SUPPCATNUM = "SuppCatNum";
        public const String BSP_FIELD_UNIT_PRICE = "UnitPrice";
        public const String BSP_FIELD_DOC_DATE = "DocDate";
        public const String BSP_FIELD_SHIP_TO_CODE = "ShipToCode";
        public const String BSP_FIELD_PAY_TO_CODE = "PayToCode";
        public const String BSP_FIELD_QUANTITY = "Quantity";
        public const String BSP_FIELD_ON_HAND_QUANTITY = "OnHandQty";
        public const String BSP_FIELD_ORDERED_QUANTITY = "OrderedQuantity";
        /// <summary>
        /// "U_TRC_PONm" has the same "U_TRC_" prefix as the other U_TRC_ field names below, with a
        /// mixed-case ending that must be kept.
        /// </summary>
        public const String U_TRC_PONM = "U_TRC_PONm";
        public const String BSP_FIELD_DOC_DUE_DATE = "DocDueDate";
        public const String BSP_FIELD_PAYMENT_GROUP_CODE = "PaymentGroupCode";
        public const String BSP_FIELD_TAX_CODE = "TaxCode";
        public const String BSP_FIELD_SERIES = "Series";
        public const String BSP_FIELD_NUM_AT_CARD = "NumAtCard";
        public const String BSP_FIELD_DROPSHIP_CODE = "DropShipCode";
        public const String DOC_ENTRY = "DocEntry";
        /// <summary>
        /// "OrderEntry" is also the literal of SQL_FIELD_ORDER.
        /// </summary>
        public const String BSP_FIELD_ORDER_ENTRY = "OrderEntry";
        public const String BSP_FIELD_INITIAL_ENTRY = "InitialEntry";
        public const String DOC_NUM = "DocNum";
        public const String BSP_FIELD_LOT_NUMBER = "LotNumber";
        public const String BSP_FIELD_LOT_QUANTITY = "LotQuantity";
        public const String BSP_FIELD_U_TRC_ConsSt = "U_TRC_ConsSt"; //BillToState
        public const String BSP_FIELD_U_TRC_ASNT = "U_TRC_ASNT"; //ASN Type
        public const String BSP_FIELD_U_TRC_3PL = "U_TRC_3PL"; //3PL
        public const String BSP_FIELD_ALLOW_OVERSHIP = "AllowOvership"; //Allow Overship
        public const String BSP_FIELD_U_TRC_UCC = "U_TRC_UCC"; // UCC Number
        public const String BSP_FIELD_U_TRC_TRACK = "U_TRC_TRACK"; // Tracking Number
        public const String BSP_FIELD_U_TRC_TRACK_SOI = "U_TRC_TRACK_SOI"; // Tracking Number in SOI
        public const String BSP_FIELD_U_TRC_CARTONCT = "U_TRC_CARTONCT"; // Carton Count
        public const String BSP_FIELD_U_TRC_DOCLOOKUPID = "U_TRC_DocLookupID";
        /// <summary>
        /// "TreeType" values compared in code are the one-letter TREE_TYPE_ strings at the end of
        /// the class.
        /// </summary>
        public const String BSP_FIELD_TREE_TYPE = "TreeType";
        public const String BSP_FIELD_PACKAGE_NUM = "PackageNum";
        public const String BSP_FIELD_SN_NUMBER = "SerialNumber";
        public const String BSP_FIELD_BATCH_NUMBER = "BatchNumber";
        public const String BSP_FIELD_BASE_ENTRY = "BaseEntry";
        /// <summary>
        /// "sortPackNum" is camel case, unlike the Pascal-case names around it.
        /// </summary>
        public const String SORT_PACK_NUM = "sortPackNum";
        /// <summary>
        /// "BaseLine" and "BaseLineNumber" are different field names. A lookup by one does not
        /// return the other.
        /// </summary>
        public const String BASE_LINE = "BaseLine";
        public const String BASE_LINE_NUM = "BaseLineNumber";
        // For Bin allocation
        public const String BSP_FIELD_BIN_ABS_ENTRY = "BinAbsEntry";
        public const String BSP_FIELD_BIN_CODE = "BinCode";
        public const String BSP_FIELD_ALLOW_NEG = "AllowNegtiveQuantity";
        public const String BSP_FIELD_REL_QTY = "RelQtty";
        public const String BSP_FIELD_SNB_ENTRY = "SnBEntry";
        public const String BSP_FIELD_SNB_BASE_LINE = "SerialAndBatchNumbersBaseLine";
        //For BOM
        public const String BSP_FIELD_FATHER = "Father";
        public const String BSP_FIELD_WHSCODE = "WarehouseCode";
        //PickTicket ID
        public const String BSP_FIELD_PICK_ID_NO = "PickIdNo";
        public const String U_TRC_LNUM = "U_TRC_LNum";
        public const String SALES_PERSON_CODE = "SalesPersonCode";
        public const String ALIAS_ID = "AliasID";

        #region  Xml Attributes Constant
        /// <summary>
        /// Attribute names are camel case except the last two, which are Pascal case
        /// ("OriginLineMatched"). XML attribute lookups are case-sensitive.
        /// </summary>
        public const string CONST_XMLATTR_KITPATH = "kitPath";
        public const string CONST_XMLATTR_TOPFATHER = "topFather";
        public const string CONST_XMLATTR_BASETREETYPE = "baseTreeType";
        public const string CONST_XMLATTR_DIRECTFATHER = "directFather";
        public const string CONST_XMLATTR_NOLOT = "noLot";
        public const string CONST_XMLATTR_IGNORELOT = "ignoreLot";
        public const string XML_ATTR_ORIGIN_LINE_MATCHED = "OriginLineMatched";
        public const string XML_ATTR_ITEM_CODE_FOUND_IN_ORIGIN_LINE = "ItemCodeFoundInOriginLine";

        #endregion

        #region  Update Existing Open Sales Order
        /// <summary>
        /// The update options "Replace All" and "Update Changed" are mixed-case phrases with a
        /// space, so they must be matched as written.
        /// </summary>
        public const String SO_UPDATE_OPTION_REPLACE_ALL = "Replace All";
        public const string SO_UPDATE_OPTION_UPDATE_CHANGED = "Update Changed";
        /// <summary>
        /// The three pricing option texts are full sentences; the EDI one ends with " (Warning)"
        /// and the validate one with "(Error if Different)".
        /// </summary>
        public const String PRICE_SAP_PRICE = "Assign the SAP Unit Price";
        public const String PRICE_EDI_PRICE = "Assign the EDI Unit Price (Warning)";
        public const String PRICE_VALIDATE = "Validate EDI/SAP Price (Error if Different)";
        /// <summary>
        /// Takes three slots (item, EDI price, SAP price) and ends with a period and a space, so a
        /// message appended after it is separated by a space. With "A1", "2.5" and "3.0" it gives
        /// "Price Difference for Item: A1 EDI price: 2.5 SAP price: 3.0. ".
        /// </summary>
        public const String MESSAGE_PRICE_DIFFERENCE = "Price Difference for Item: {0} EDI price: {1} SAP price: {2}. ";
        public const String MESSAGE_ASSIGN_SAP_PRICE = "SAP price has been assigned.";
        public const String MESSAGE_ASSIGN_EDI_PRICE = "EDI price has been assigned.";
        public const String MESSAGE_ITEM_SYNC_SUCCESSFUL = "Item Successful";

        #endregion

        #region Error Message Constatns
        /// <summary>
        /// Error texts in this region are composite formats. String.Format throws FormatException
        /// when a slot index is at or above the number of arguments given, so each call must supply
        /// every slot the text uses.
        /// </summary>
        public const String MESSAGE_DUPLICATE_ORDER_ERROR = "Duplicate order found - <{0}>.";
        /// <summary>
        /// Two slots, ending with "\n", a newline escape, so each formatted message ends its own
        /// line.
        /// </summary>
        public const String MESSAGE_EXPORT_TXN_NUMBER_ERROR = "Error Parsing {0} {1} Export XML... \n";
        public const String MESSAGE_LOT_NUMBER_ERROR = "The Lot/Serial Number {0} for Item {1} does not exist, Please check and imput an existing Lot/Serial Number.";
        public const String MESSAGE_SOLOT_NUMBER_ERROR = "There are items not be assigned within Sales order, please check.";
        /// <summary>
        /// Three slots: a prefix, a line number and an item code. The text ends in a space and a
        /// newline.
        /// </summary>
        public const string MESSAGE_ITEM_MISSING_ERROR = "{0} Item Line {1}: {2} does not exist in SAP. \n";
        /// <summary>
        /// The text contains a single ellipsis character, not three periods, so output encodings
        /// must handle a non-ASCII character.
        /// </summary>
        public const string MESSAGE_WAREHOUSE_ERROR = "Error dropship transaction {0}… \n";
        public const string MESSAGE_SETUP_WAREHOUSE_ERROR = "Please setup a dropship warehouse for {0} either in Transaction Manager or SAP Business One.";
        public const string MESSAGE_NOT_DROPSHIP_WAREHOUSE_ERROR = "Warehouse for item {0} is not a dropship warehouse.";
        /// <summary>
        /// Two slots: the order first, then the item. It ends with a space so further text can be
        /// appended.
        /// </summary>
        public const string MESSAGE_MISSING_VENDOR_ERROR = "Sales Order {0}: {1} did not have a default vendor set up. The dropship purchase order for this item was not created. ";
        public const String MESSAGE_DROPSHIP_FAIL = "Unable to create DropShip PO: {0}"; //735
        public const String MESSAGE_DROPSHIP_SUCCESS = "Created Drop Ship PO based on SO #{0}"; //748
        public const string MESSAGE_INVALID_ASN_TYPE = "Delivery {0} can not be imported, invalid ASN Type: '{1}'"; //1004
        public const string MESSAGE_INVALID_ASN_TYPE_EXPORT = "Invalid ASN Type: '{0}'"; //1004
        public const String MESSAGE_EMPTY_SALES_ORDER_EXISTS = "Empty sales order number exists."; //480
        /// <summary>
        /// The first slot is the order kind and the second is its number: "Sales" and "42" give
        /// "Sales order 42 does not exist."
        /// </summary>
        public const String MESSAGE_SALES_ORDER_DOESNOT_EXIST = "{0} order {1} does not exist."; //533
        public const String MESSAGE_SALES_ORDER_CANCELED_CLOSED = "{0} order {1} has been closed or cancelled."; //559
        public const String MESSAGE_SALES_ORDER_CANCELED = "{0} order {1} has been  cancelled."; //559
        public const string MESSAGE_PARTIAL_SHIPMENT = "Partial Delivery/Shipment: There may be items and/or quantities from the Sales Order that are unfulfilled."; //1067
        public const string MESSAGE_PARTIAL_SHIPMENT_PurchaseOrder = "Partial Goods Receipt PO: There may be items and/or quantities from the Purchase Order that are unfulfilled."; //1067
        /// <summary>
        /// The slot is wrapped in single quotes, so a ticket "PT1" appears as 'PT1'.
        /// </summary>
        public const string MESSAGE_PARTIAL_ALLOCATION = "There may be quantities partially fulfilled to the pick ticket '{0}'."; //1067
        public const string MESSAGE_OVER_ALLOCATION = "There may be quantities over fulfilled to the pick ticket '{0}'."; //1067
        public const string MESSAGE_INVALID_PACKAGE = "Invalid package.";
        public const String MESSAGE_OVERSHIP_ERROR = "Quantity shipped exceeds the remaining quantity. To override this you must enable overship. "; // 1660
        public const String MESSAGE_ITEM_OVERSHIP_ERROR = "The item {0} does not exist on the corresponding sales order. To override this you must enable overship.";
        public const String MESSAGE_INVALID_UCC = "UCC number should be unique.";
        public const String MESSAGE_INVALID_TRACK = "Tracking number has exsited.";
        public const String MESSAGE_PARSE_NUMBER = "Invalid value {0}";
        public const String MESSAGE_NOT_ASSIGN_LOTNUMBER = "You didn't assign Serial Number or lot Number.";
        /// <summary>
        /// The two literals joined with + form one compile-time constant; the first part ends in a
        /// space, so the sentences stay separated.
        /// </summary>
        public const String MESSAGE_LOT_MORE_LESS = "Quantity mismatch for Item {0} between item quantity and serial/lot quantity. " +
                                                      "Please ensure item quantity is equal to the lot/serial quantity.";
        public const String MESSAGE_LOTSN_EXISTED = "Lot/Serial number {0} already exists for item {1}.";
        public const String MESSAGE_ASSMBELY_WARNING = "{0} cannot be overwritten by the Warehouse Shipping Advice due to limitations.";
        public const String MESSAGE_PURCHASE_ORDER_DOESNOT_EXIST = "Cannot find Purchase Order number {0}.";
        public const String MESSAGE_PURCHASE_ORDER_CANNOT_UPDATE = "Purchase order {0} is closed and cannot be updated.";
        public const String MESSAGE_NOTPURCHASE_WARNING = "{0} cannot be export for it is not a purchase item.";
        /// <summary>
        /// The error and warning texts are identical after their "Error:" and "Warning:" prefixes,
        /// each with one slot for the receipt.
        /// </summary>
        public const String MESSAGE_ERRORONOVERSHIPMENT_ERROR = "Error: Goods Receipt PO {0} has received more quantity than what was ordered.";
        public const String MESSAGE_ERRORONOVERSHIPMENT_WARNING = "Warning: Goods Receipt PO {0} has received more quantity than what was ordered.";
        public const String MESSAGE_ITEMMISMATCHWITHLINENUMBER = "Item {0} does not match the Line Number {1} in SAP";
        public const string MESSAGE_NULL_OBJECT = "{0} cannot be null.";


        /// <summary>
        /// One slot, wrapped in single quotes, for the setting or field name.
        /// </summary>
        public const string MESSAGE_ERROR_BSP_NODE_BLANK = "Framework Setting or Field '{0}' is blank or lost in BSP.";
        public const string MESSAGE_ERROR_CUSTOMER_INFO_BLANK = "Please provide {0} for customer creation.";
        public const string MESSAGE_LOG_CUSTOMER_INFO_NOT_MATCH = "SAP customer {0} is not same to Export xml: {1}, {2}";
        public const string MESSAGE_WARNING_CUSTOMER_CREATED = "Customer Creation Warning: '{0}' has been created in SAP Business One.";
        /// <summary>
        /// Joined at compile time from two literals. The first slot is the chosen source and the
        /// second is the default.
        /// </summary>
        public const String MESSAGE_INVALID_PRICE_SOURCE = "Selected price source '{0}' doesn't exist in SAP, already used default price source '{1}' instead. " +
                                                           "If you want to change it please select valid price source in company level intergration configuration";
        public const String MESSAGE_INVALID_PRICE_SOURCE_ERROR = "Cannot find Price Source Name '{0}' in SAP";
        public const String MESSAGE_INVALID_ITEM_GOURP = "Cannot find Item Group Name '{0}' in SAP";
        public const string MESSAGE_INVALID_WAREHOUSE = "Cannot find Warehouse '{0}' in SAP";
        public const string MESSAGE_INACTIVE_WAREHOUSE = "Warehouse '{0}' is inactive in SAP";
        public const string MESSAGE_INVALID_LOCATION = "Cannot find Location '{0}' in SAP";

        /// <summary>
        /// This text contains two spaces after the first sentence's period.
        /// </summary>
        public const string MESSAGE_ASSIGN_CUSTOMER_NUMBER_ERROR = "Unable to assign customer number.  SAP default business partner settings are not enabled.";
        public const string MESSAGE_ERROR_SERIES_NOT_FOUND = "Fail to create customer. Series '{0}' cannot be found in SAP.";
        public const string MESSAGE_ERROR_INVALID_BP_SERIES = "Fail to create customer. Series '{0}' is not a Bussiness Partner Series.";
        public const string MESSAGE_ERROR_EMPTY_SERIES = "Fail to create customer. Series '{0}' is not confiured correctly to generate a valid card code number.";
        /// <summary>
        /// {0} appears twice and both take the same first argument: "Sales Order" gives "Unable to
        /// get next Sales Order number.  SAP Sales Order default Document Numbering are not
        /// enabled."
        /// </summary>
        public const string MESSAGE_ERROR_GET_NEXT_DOCUMENT_NUMBER = "Unable to get next {0} number.  SAP {0} default Document Numbering are not enabled.";
        public const string MESSAGE_ERROR_INVALID_SERIES_NUMBER = "'{0}' is not a valid numeric value. Please assign a valid Series ID";
        /// <summary>
        /// One slot for the item code. The two item-code-empty texts for sales and purchase orders
        /// hold identical literals.
        /// </summary>
        public const String MESSAGE_SO_ITEM_EXIST_TWO_LINES_WITH_NONUM_ERROR = "Error: Multiple Item {0} is found. Please fill the line number.";
        public const String MESSAGE_SO_ITEM_CODE_CANNOT_BE_EMPTY = "Error:Item Code cannot be empty!";

        /// <summary>
        /// Two slots: the order first, then the item.
        /// </summary>
        public const String MESSAGE_SO_MULTIPLE_ITEM_FOUND_ON_PO = "Error: Order {0} Multiple Item {1} is found on the order. Please fill the line Number.";

        public const String MESSAGE_PO_ITEM_CODE_CANNOT_BE_EMPTY = "Error:Item Code cannot be empty!";
        public const String MESSAGE_PO_PLEASE_ENTER_ITEM_QUANTITY = "Error: Please enter quantity for item {0}.";
        public const String MESSAGE_PO_UNIT_COST_ERROR_MESSAGE = "Error: Please assign the unit cost for Item {0}.";

        /// <summary>
        /// The second text adds a store-number slot after the PO-number slot.
        /// </summary>
        public const String MESSAGE_SO_PO_NOT_FOUND_MESSAGE = "Error: Could not find Sales Order which PO Number is {0} in SAP.";
        public const String MESSAGE_SO_PO_AND_STORE_NOT_FOUND_MESSAGE = "Error: Could not find Sales Order which PO Number is {0} and Store number is {1} in SAP.";
        public const string MESSAGE_MISS_EDI_PO_NBR = "PO Number is needed to find matching Sales Order.";
        public const string MESSAGE_MISS_EDI_STORE_NBR = "EDI Store Number is needed to find matching Sales Order.";
        public const String MESSAGE_SALES_ORDER_CANNOT_UPDATE = "Sales order {0} is closed and cannot be updated.";
        /// <summary>
        /// The duplicate-PO texts quote each slot in single quotes; the second one takes the PO
        /// number and then the store number.
        /// </summary>
        public const String MESSAGE_DUP_PO_NBR = "Purchase Order Number '{0}' was used multiple times in more than 1 Sales Orders.";
        public const String MESSAGE_DUP_PO_EDI_NBR = "Purchase Order Number '{0}' and EDI Store number '{1}' was used multiple times in more than 1 Sales Orders.";
        public const string MESSAGE_STATUS_ERROR = "PO Change Request # '{0}' could not be exported successfully due to the status of the Sales Order is not Open.";
        public const String MESSAGE_SO_CUSTOMER_MISMATCH = "Error: Customer in 860 is mismatch with the Customer in the sales order";
        /// <summary>
        /// Two slots: the item first, then the line number.
        /// </summary>
        public const string MESSAGE_ORDER_ITEM_NOTFOUND_WITHLINENUM = "Cannot find Item {0} with LineNum {1} in the Sales Order.";
        public const string MESSAGE_ORDER_ITEM_ZERO_ERROR = "Error: Item {0} Qty should greater than 0 when Item is not cancel Item.";
        public const string MESSAGE_REMOVE_CANCELITEM = "Item {0} is removed from Sales Order. ";
        public const string MESSAGE_BLOCK_ADDITEM = "Item {0} is not added into Sales Order. ";
        /// <summary>
        /// The two duplicate-item texts differ only in naming the Sales Order or the Transaction as
        /// the place of the duplicate.
        /// </summary>
        public const string MESSAGE_ORDER_ITEM_DUPLICATE_ERROR = "Error: Duplicate item {0} exists in the Sales Order, please pass the PO Line Num for the item.";
        public const string MESSAGE_ORDER_ITEM_DUPLICATE_IN_860_ERROR = "Error: Duplicate item {0} exists in the Transaction, please pass the PO Line Num for the item.";
        public const string MESSAGE_CANCEL_ORDER_IN_860 = "The sales order {0} has been successfully cancelled.";
        /// <summary>
        /// The inventory transfer and pick list messages each take one slot for the document number
        /// or entry and start with "Error:".
        /// </summary>
        public const string MESSAGE_ITR_NOT_FOUND_ERROR = "Error: Cannot find Inventory Transfer Request {0} in SAP.";
        public const string MESSAGE_ITR_ENTRY_NOT_FOUND_ERROR = "Error: Cannot find Inventory Transfer Request by entry {0} in SAP.";
        public const string MESSAGE_PT_NOT_FOUND_ERROR = "Error: Cannot find Pick List {0} in SAP.";
        public const string MESSAGE_ITR_NOT_OPEN_ERROR = "Error: Inventory Transfer Request {0} is not in Open status in SAP.";
        public const string MESSAGE_PT_NOT_PICKED_ERROR = "Error: Pick List {0} is not in Picked or Partially picked or Partially Delivered status in SAP.";
        public const string MESSAGE_IT_PARTIAL_WARNING = "Warning: Inventory Transfer Request '{0}' is partially received.";
        public const string MESSAGE_IT_LINE_NO_MISSING_ERROR = "Error: BaseLine field is required for Item '{0}'!";
        public const string MESSAGE_IT_ITEM_CODE_MISSING_ERROR = "Error:ItemCode is required!";
        public const string MESSAGE_IT_QTY_MISSING_ERROR = "Error: Quantity is required for item {0}!";
        public const string MESSAGE_IT_BATCH_NO_MISSING_ERROR = "Error:BatchNumber is required!";
        public const string MESSAGE_IT_SERIAL_NO_MISSING_ERROR = "Error:InternalSerialNumber is required!";
        public const string MESSAGE_IT_SNB_NO_MISSING_ERROR = "Error: InternalSerialNumber or BatchNumber is required!";
        public const string MESSAGE_IT_LINE_NOT_FOUND_ERROR = "Error: Unable to create Inventory Transfer. Inventory Transfer Request {0} does not contain Line {1}.";
        public const string MESSAGE_IT_ITEM_NOT_FOUND_ERROR = "Error: Unable to create Inventory Transfer. Inventory Transfer Request {0} does not contain {1} or BaseLine mismatched.";
        /// <summary>
        /// The slots are joined by a pipe with no spaces: "X1" and "3" give "Item X1|BaseLine 3".
        /// </summary>
        public const string MESSAGE_IT_OVER_RECEIVE_ERROR = "Error: Unable to create Inventory Transfer. Quantity for Item {0}|BaseLine {1} is over received.";
        public const string MESSAGE_IT_LOT_SERIAL_NOT_MATCH_ERROR = "Error: The Batch/Serial numbers allocated in the EDI don't match the Batch/Serial numbers allocated in Inventory Transfer Request {0}!";
        public const string MESSAGE_IT_LOT_SERIAL_FAIL_UPDATE_ERROR = "Error: Unable to Override Inventory Transfer Request Batch/Serial numbers for Line {0} due to the allocated quantity doesn't match.";
        public const string MESSAGE_IT_SERIAL_NOT_FOUND_ERROR = "Error: Unable to create Inventory Transfer. SerialNumber is required for item {0} Bin Allocation!";
        public const string MESSAGE_IT_BATCH_NOT_FOUND_ERROR = "Error: Unable to create Inventory Transfer. BatchNumber is required for item {0} Bin Allocation!";
        public const string MESSAGE_IT_SNB_NOT_MATCH_ERROR = "Error: Unable to create Inventory Transfer. Cannot find matching BatchNumber or InternalSerialNumber in 944 Lots for item {0} Bin Allocation!";
        public const string MESSAGE_IT_BIN_NOT_FOUND_ERROR = "Error: Unable to create Inventory Transfer. BinCode is required for item {0} Bin Allocation!";
        public const string MESSAGE_IT_BIN_QTY_NOT_FOUND_ERROR = "Error: Unable to create Inventory Transfer. Quantity is required for item {0} Bin Allocation!";
        public const string MESSAGE_IT_BIN_TYPE_NOT_FOUND_ERROR = "Error: Unable to create Inventory Transfer. BinActionType is required for item {0} Bin Allocation!";
        /// <summary>
        /// The slot order is reversed from the neighbouring texts: {0} is the rejected action type
        /// and {1} is the item.
        /// </summary>
        public const string MESSAGE_IT_BIN_TYPE_NOT_VALID_ERROR = "Error: Unable to create Inventory Transfer. BinActionType '{0}' is invalid for item {1} Bin Allocation! Please use 'batFromWarehouse' or 'batToWarehouse' as value.";
        public const string MESSAGE_IT_FROM_BIN_NO_PT_ERROR = "Error: Unable to create Inventory Transfer. Do not support from bin allocation for item '{0}' in 944 not based on Pick Ticket.";
        public const string MESSAGE_IT_NO_TO_BIN_ERROR = "Error: Unable to create Inventory Transfer. Bin allocation is required for item '{0}' in To Warehouse.";

        /// <summary>
        /// The UDF text has two slots, field first and table second; the query text has one.
        /// </summary>
        public const String MESSAGE_ERROR_ADD_UDF_ERROR = "Add UDF {0} in Table {1} Failed.";
        public const String MESSAGE_ERROR_CREATE_SQLQUERY_ERROR = "Create SQL Query {0} Failed.";


        #endregion

        #region Period Interval

        /// <summary>
        /// The interval texts include parentheses, such as "DAY(S)". The last two are flags whose
        /// values differ only by the "NOT_" prefix.
        /// </summary>
        public const string TRANSACTION_SEARCH_PERIOD_INTERVAL_DAYS = "DAY(S)";
        public const string TRANSACTION_SEARCH_PERIOD_INTERVAL_MONTHS = "MONTH(S)";
        public const string TRANSACTION_SEARCH_PERIOD_INTERVAL_WEEKS = "WEEK(S)";
        public const string TRANSACTION_SEARCH_PERIOD_USESEARCHPRIOD = "USESEARCHPRIOD";
        public const string TRANSACTION_SEARCH_PERIOD_NOT_USESEARCHPRIOD = "NOT_USESEARCHPRIOD";
        #endregion

        #region SQL Field Filter Condition Names

        /// <summary>
        /// Column names for filter conditions. "OrderEntry" equals BSP_FIELD_ORDER_ENTRY.
        /// </summary>
        public const string SQL_FIELD_PICKTICKET = "AbsEntry";
        public const string SQL_FIELD_ORDER = "OrderEntry";
        #endregion
        /// <summary>
        /// The tree types are one-character strings, not char constants, so they are compared as
        /// strings.
        /// </summary>
        public const string TREE_TYPE_CHILDITEM = "I";     // Child item
        public const string TREE_TYPE_ASSEMBLY = "A";      // Assembly component
        public const string TREE_TYPE_PRODUCTION = "P";    // Production component
        public const string TREE_TYPE_TEMPLATE = "T";      // Template
        public const string TREE_TYPE_SALES = "S";         // Sales kit component
        public const string TREE_TYPE_TEMPLATECHILDITEM = "N";     // Template Child Item

        /// <summary>
        /// The closed document status is the one-letter string "C", unlike the upper-case word
        /// DOCUMENTSTATUS_CLOSED ("CLOSED").
        /// </summary>
        public const string DOC_STATUS_CLOSED = "C";

        /// <summary>
        /// The endpoint name is one upper-case token.
        /// </summary>
        public const string ENDPOINT_GET_UDF_DEFINITION = "GETUDFDEFINITION";

        /// <summary>
        /// HTTP method tokens are case-sensitive under the HTTP standard; the four standard methods
        /// are written here in upper case.
        /// </summary>
        public const String HTTP_METHOD_POST = "POST";
        public const String HTTP_METHOD_GET = "GET";
        public const String HTTP_METHOD_PUT = "PUT";
        public const String HTTP_METHOD_DELETE = "DELETE";
        #endregion
    }

}
