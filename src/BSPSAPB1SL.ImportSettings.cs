/*
 * Fills zero item prices from a header's price list, attaches additional expenses, resolves
 * per-header import settings and attaches addresses to each document header, all by querying
 * remote endpoints and editing LINQ to XML elements in place. Three query paths recur, chosen by
 * _useSLForSAPSQL and _useSemantic: a named SQL query run once per key through ExecuteSQLQuery, a
 * single XS URL carrying a joined key list, or semantic-layer links. For price lookups in semantic
 * mode, long key lists are split into chunks of at most 200 characters by PartitionGetXElementBySL
 * and SubFirstStr. Settings are read from _oConfigSettings after GetPartnerLevelConfigSettings is
 * called for a customer (or TPL) and a transaction type, then copied onto each TxnHeader. Address
 * building joins AddressExtension nodes from the source XmlDocument with partner addresses and
 * appends ship-to, bill-to, ship-from and company address elements to every header.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Linq;

using Obdalia.Int.Platform.BSPPlugin;

using System.Collections;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Obdalia.Int.Platform.BSPSAPB1SL
{
    public partial class BSPSAPB1SL : BSPBasePlugin
    {
        #region Function for Price

        /// <summary>
        /// Fills only zero prices on item lines of each header's documents from that header's price
        /// list. A header with an empty code list or an empty list name is skipped.
        /// </summary>
        private void UpdatePriceByPriceListName(ref XElement xLines,List<TxnHeader> xheader)
        {
            // The method runs once per header, so a header whose DocEntry has several matching
            // lines still gets only one price lookup per distinct item code.
            string sMETHOD_NAME = "UpdatePriceByPriceListName()";
            LogMethodStarted(sMETHOD_NAME, _sCLASS_NAME);
            foreach (var xCurrHeader in xheader)
            {
                var docEntry = xCurrHeader.DocEntry;
                var listName = xCurrHeader.PriceListName;

                // Only lines of this header's document with TreeType S, T, A or P are priced.
                // Codes are escaped with the true flag only when semantic mode is on and the SQL
                // path is off, and duplicates are removed.
                var param = xLines.Elements()
                        .Where((line) => line.Element("DocEntry").Value == docEntry && (line.Element("TreeType").Value == "S" || line.Element("TreeType").Value == "T" || line.Element("TreeType").Value == "A" || line.Element("TreeType").Value == "P"))
                        .Select((line) => (!_useSLForSAPSQL && _useSemantic) ? EscapeCharacter(line.Element("ItemCode").Value,true) : EscapeCharacter(line.Element("ItemCode").Value,false)).Distinct().ToArray();
                
                // For example, codes A1 and B2 with no separator override give "A1_B2". No
                // matching lines give an empty string, which skips the header below.
                var codeArr = string.Join((_bOverrideSeparator) ? _sCalcSeparator : "_", param);

                if (string.IsNullOrEmpty(codeArr) || string.IsNullOrEmpty(listName))
                {
                    LogTrace("No need to update price.");
                    // continue moves on to the next header rather than ending the method.
                    continue;
                }

                var sLink = "";

                XElement xPrices = null;

                // On the SQL path, one TRCGetPriceList query runs per item code, and the child
                // elements of every non-empty result are merged under one PriceList element.
                if (_useSLForSAPSQL)
                {
                    xPrices = new XElement("PriceList");

                    foreach (string sSingleAge in param)
                    {
                        JObject oParamList = new JObject();
                        // For example, item A1 and list Retail give the parameter
                        // item='A1'&ListName='Retail'.
                        JProperty oItem = new JProperty("ParamList", "item='" + sSingleAge + "'&ListName='" + listName + "'");
                        oParamList.Add(oItem);

                        JObject oResolt = ExecuteSQLQuery("TRCGetPriceList", oParamList.ToString());
                        XElement xSingleEle = GetSQLQueryXElementByJO(oResolt, "PriceList");

                        if(xSingleEle != null && xSingleEle.Elements().Count() > 0)
                        {
                            foreach (XElement xSubEle in xSingleEle.Elements())
                            {
                                xPrices.Add(xSubEle);
                            }
                        }
                    }
                }
                else if (_bOverrideSeparator)
                {
                    if(!_useSemantic)
                    {
                        // The separator is sent with the request so the endpoint can split
                        // CodeArr, which was joined with _sCalcSeparator.
                        sLink = _sXSURL + "GetPL2Parm(CodeArr='{0}',ListName='{1}',Separator='{2}')/Results?$format=json";
                        sLink = string.Format(sLink, codeArr, listName, _sCalcSeparator);

                        xPrices = GetXElementByXS(sLink, "PriceList");
                    }
                    else
                    {
                        // The literal "{0}" is passed as an argument, so the format keeps a {0}
                        // slot for each chunk. For example, list Retail and separator ";" give
                        // CodeArr='{0}',ListName='Retail',Separator=';'.
                        xPrices = PartitionGetXElementBySL(codeArr, "GetPriceList2", string.Format("CodeArr='{0}',ListName='{1}',Separator='{2}'","{0}", listName, _sCalcSeparator), true);
                    }
                }
                else if (!_useSemantic)
                {
                    sLink = _sXSURL + "GetPLParm(CodeArr='{0}',ListName='{1}')/Results?$format=json";
                    sLink = string.Format(sLink, codeArr, listName);

                    xPrices = GetXElementByXS(sLink, "PriceList");
                }
                else
                {
                    xPrices = PartitionGetXElementBySL(codeArr, "GetPriceList", string.Format("CodeArr='{0}',ListName='{1}'", "{0}", listName),false);
                }
                
                // A null result returns from the whole method, so headers after this one are not
                // priced.
                if (xPrices == null)
                {
                    LogTrace("No mentioned pricelist name exsited.");
                    LogMethodEnded(_sCLASS_NAME,sMETHOD_NAME);
                    return;
                }
                
                // Each returned price overwrites Price only on lines of this document with the
                // same ItemCode whose current Price parses to zero. A Price that decimal.Parse
                // cannot read throws.
                foreach (XElement price in xPrices.Elements())
                {
                    xLines.Elements().Where(
                           x => x.Element("ItemCode").Value.Equals(price.Element("ItemCode").Value) && x.Element("DocEntry").Value.Equals(docEntry) && decimal.Parse(x.Element("Price").Value) == 0
                        ).ToList()
                        .ForEach(x => x.Element("Price").Value = price.Element("Price").Value);
                }
            }
            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
        }

        /// <summary>
        /// Splits longStr into chunks at separator boundaries, sends one semantic-layer request per
        /// chunk with the chunk put into paramFormat's {0} slot, and merges all returned child
        /// elements under a new "res" element. Empty or null responses add nothing, so the result
        /// is never null.
        /// </summary>
        private XElement PartitionGetXElementBySL(string longStr,string cmd, string paramFormat,bool bNeedOverrideSeperator = false)
        {
            XElement xResult = new XElement("res");
            // 200 is the largest chunk size, in characters, taken from the code list per request.
            int cutNum = 200;
            while (longStr.Length > cutNum)
            {
                // SubFirstStr shortens longStr through ref, so each pass leaves a shorter
                // remainder until the loop condition fails.
                string sPart = SubFirstStr(ref longStr, cutNum, bNeedOverrideSeperator);

                // _sSemURL is formatted with the server, the command name and the filled parameter
                // text.
                string semLink = string.Format(_sSemURL, _sSLServer, cmd, string.Format(paramFormat, sPart));

                XElement xPart = GetXElementBySL(semLink, "res");

                if (xPart != null && xPart.Elements().Count() > 0)
                {
                    foreach (var price in xPart.Elements())
                    {
                        xResult.Add(price);
                    }
                }
            }

            // The remainder, at most 200 characters, goes out as the last request. An empty
            // remainder sends nothing.
            if(longStr.Length > 0)
            {
                string semLink = string.Format(_sSemURL, _sSLServer, cmd, string.Format(paramFormat, longStr));

                XElement xPart = GetXElementBySL(semLink, "res");

                if (xPart != null && xPart.Elements().Count() > 0)
                {
                    foreach (var price in xPart.Elements())
                    {
                        xResult.Add(price);
                    }
                }
            }

            return xResult;
        }

        /// <summary>
        /// Removes and returns the leading part of longStr up to the last separator within the
        /// first cutNum characters. For example, "AAA_BBB_CCC" with cutNum 8 gives cutLeft
        /// "AAA_BBB_", the last "_" at index 7, a result of "AAA_BBB", and longStr becomes "_CCC"
        /// with the separator kept at its front.
        /// </summary>
        private string SubFirstStr(ref string longStr, int cutNum,bool bNeedOverrideSeparator)
        {
            string sResult = "";
            // A string shorter than cutNum is returned whole and longStr becomes empty.
            if (longStr.Length < cutNum)
            {
                sResult = longStr;
                longStr = "";
            }
            else
            {
                var cutLeft = longStr.Substring(0, cutNum);
                // With the override requested, an empty _sCalcSeparator throws before any split is
                // attempted.
                if(bNeedOverrideSeparator && string.IsNullOrEmpty(_sCalcSeparator))
                {
                    throw new Exception("Please choose a Calculation View Separator in company level setting.");
                }
                // If the first cutNum characters hold no separator, LastIndexOf gives -1 and the
                // Substring call below throws ArgumentOutOfRangeException.
                int iLastSeparatorIndex = (bNeedOverrideSeparator)? cutLeft.LastIndexOf(_sCalcSeparator) : cutLeft.LastIndexOf("_");

                sResult = longStr.Substring(0, iLastSeparatorIndex);
                var cutRight = longStr.Substring(iLastSeparatorIndex);
                longStr = cutRight;
            }
            return sResult;
        }

        #endregion

        #region Function for BOM
        private void QueryBOM(List<TxnHeader> lstHeaders, XElement xLines, ref XElement xBom)
        {
            string sMETHOD_NAME = "QueryBOM()";
            LogMethodStarted(sMETHOD_NAME, _sCLASS_NAME);
            
            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
        }

        #endregion
        #region Import Additional Expenses
        /// <summary>
        /// Loads header-level expenses, then line-level expenses, for the given document entries
        /// through the same three query paths, and attaches each match as an AdditionalExpenses
        /// child of the matching header or line element.
        /// </summary>
        private void QueryAdditionalExpenses(List<string> lstTxnIds,
                                     ImportTxnInfo txnInfo,
                                     ref XElement xHeader,
                                     ref XElement xLines)
        {
            string sMETHOD_NAME = "QueryAdditionalExpenses()";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);
            // An empty ID list returns before any query is made.
            if (!lstTxnIds.Any())
            {
                LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
                return;
            }
            // Used only by the XS and semantic paths. For example, IDs 12 and 15 give "12_15".
            var sDocEntries = String.Join("_", lstTxnIds);

            var sLink = "";
            XElement xFee = null;
            if (_useSLForSAPSQL)
            {
                xFee = new XElement("FreightHeader");

                foreach (string sSingleAge in lstTxnIds)
                {
                    JObject oParamList = new JObject();
                    JProperty oItem = new JProperty("ParamList", "docEntry='" + sSingleAge + "'");
                    oParamList.Add(oItem);

                    // The SQL query name is "TRC" followed by the table name from txnInfo, run
                    // once per document entry.
                    JObject oResolt = ExecuteSQLQuery("TRC" + txnInfo.AdditionalExpensesTable, oParamList.ToString());
                    XElement xSingleEle = GetSQLQueryXElementByJO(oResolt, "FreightHeader");

                    if (xSingleEle != null && xSingleEle.Elements().Count() > 0)
                    {
                        foreach (XElement xSubEle in xSingleEle.Elements())
                        {
                            xFee.Add(xSubEle);
                        }
                    }
                }
            }
            else
            {
                if (!_useSemantic)
                {
                    sLink = _sXSURL + txnInfo.AdditionalExpensesTable + "Parm(docArr='{0}')/Results?$format=json";

                    xFee = GetXElementByXS(string.Format(sLink, sDocEntries), "FreightHeader");
                }
                else
                {
                    sLink = string.Format(_sSemURL, _sSLServer, txnInfo.AdditionalExpensesTable, string.Format("docArr='{0}'", sDocEntries));

                    xFee = GetXElementBySL(sLink, "FreightHeader");
                }
            }

            if (xFee != null)
            {
                // Each header takes the first expense row with the same DocEntry, and copies of
                // that row's children go into a new AdditionalExpenses element.
                foreach (XElement element in xHeader.Elements())
                {
                    XElement fee = xFee.Elements().Where(expense => expense.Element("DocEntry").Value == element.Element("DocEntry").Value).FirstOrDefault();
                    if (fee != null)
                    {
                        element.Add(new XElement("AdditionalExpenses", fee.Elements()));
                    }
                }
            }

            // Line-level expenses are fetched separately, so a header with no header fee can still
            // have line fees.
            XElement xFeeLine = null;

            if (_useSLForSAPSQL)
            {
                xFeeLine = new XElement("FreightLine");

                foreach (string sSingleAge in lstTxnIds)
                {
                    JObject oParamList = new JObject();
                    JProperty oItem = new JProperty("ParamList", "docEntry='" + sSingleAge + "'");
                    oParamList.Add(oItem);

                    JObject oResolt = ExecuteSQLQuery("TRC" + txnInfo.AdditionalExpensesLineTable, oParamList.ToString());
                    XElement xSingleEle = GetSQLQueryXElementByJO(oResolt, "FreightLine");

                    if (xSingleEle != null && xSingleEle.Elements().Count() > 0)
                    {
                        foreach (XElement xSubEle in xSingleEle.Elements())
                        {
                            xFeeLine.Add(xSubEle);
                        }
                    }
                }
            }

            else if (!_useSemantic)
            {
                string sLink1 = _sXSURL + txnInfo.AdditionalExpensesLineTable + "Parm(docArr='{0}')/Results?$format=json";

                xFeeLine = GetXElementByXS(string.Format(sLink1, sDocEntries), "FreightLine");
            }
            else
            {
                sLink = string.Format(_sSemURL, _sSLServer, txnInfo.AdditionalExpensesLineTable, string.Format("docArr='{0}'", sDocEntries));

                xFeeLine = GetXElementBySL(sLink, "FreightLine");
            }

            if (xFeeLine != null)
            {
                foreach (XElement element in xLines.Elements())
                {
                    var sDocEntry = element.Element("DocEntry").Value;
                    // Line fees must match on both DocEntry and LineNum, and only the first match
                    // is used.
                    XElement feeline = xFeeLine.Elements().Where(expense => expense.Element("DocEntry").Value == element.Element("DocEntry").Value && expense.Element("LineNum").Value == element.Element("LineNum").Value).FirstOrDefault();
                    if (feeline != null)
                    {
                        element.Add(new XElement("AdditionalExpenses", feeline.Elements()));
                    }
                }
            }

            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);

        }
        #endregion

        #region Doc Settings
        /// <summary>
        /// Returns true when sType is recognized. sType is upper-cased first, so a null value
        /// throws NullReferenceException.
        /// </summary>
        private bool CheckAsnType(string sType, ref string sTransactionType)
        {
            bool bReturn = true;
            // Maps the descriptive name, ignoring case, or the code to the transaction type name.
            // On false, sTransactionType is left unchanged.
            switch (sType.ToUpper())
            {
                case "STANDARD":
                case "SOIP":
                    sTransactionType = "Advance Ship Notice SOIP";
                    break;

                case "PICK AND PACK":
                case "SOPI":
                    sTransactionType = "Advance Ship Notice SOPI";
                    break;

                case "NO PACK":
                case "SOI":
                    sTransactionType = "Advance Ship Notice SOI";
                    break;

                case "PALLET STANDARD":
                case "SOITP":
                    sTransactionType = "Advance Ship Notice SOITP";
                    break;

                case "PALLET PICK AND PACK":
                case "SOTPI":
                    sTransactionType = "Advance Ship Notice SOTPI";
                    break;

                // "NO ASN" is accepted only by its name; it has no short code.
                case "NO ASN":
                    sTransactionType = "Advance Ship Notice NoASN";
                    break;

                default:
                    bReturn = false;
                    break;
            }
            return bReturn;
        }

        /// <summary>
        /// Builds one TxnHeader per header element, then fills its settings. The ASN and warehouse
        /// shipping order types are delegated, and every other type uses customer-level settings.
        /// Each header element must have DocEntry, DocNum, CardCode and DocDate, or the .Value
        /// reads throw.
        /// </summary>
        private List<TxnHeader> GetImportTxnsSettings(XElement xHeader, ref ImportTxnInfo  txnInfo)
        {
            string sMETHOD_NAME = "GetImportTxnsSettings()";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);

            var lstHeadrs = xHeader.Elements().Select(hdr => new TxnHeader(hdr)
            {
                DocEntry = hdr.Element("DocEntry").Value,
                TxnId = hdr.Element("DocNum").Value,
                CustomerNo = hdr.Element("CardCode").Value,
                DocDate = hdr.Element("DocDate").Value
            }).ToList();
            
            if(txnInfo.TransactionType == "Advance Ship Notice" || txnInfo.TransactionType == "Advance Ship Notice-Alternate")
            {
                // The Alternate variant is passed as a flag so the ASN settings can look up an
                // "-Alternate" transaction type.
                bool isAlt = (txnInfo.TransactionType == "Advance Ship Notice-Alternate");
                GetImportAsnSettings(lstHeadrs,isAlt);
            }
            else if (txnInfo.TransactionType == "Warehouse Shipping Order")
            {
                GetImportWareHouseShippingOrderSettings(lstHeadrs,txnInfo);
            }
            else
            {
                // Settings are loaded once per distinct customer and then copied to every header
                // of that customer.
                foreach (string itm in lstHeadrs.Select(hdr => hdr.CustomerNo).Distinct().ToList())
                {
                    var sCust = itm;

                    // The reads that follow take their values from _oConfigSettings after this
                    // call for the customer and transaction type.
                    GetPartnerLevelConfigSettings(sCust, txnInfo.TransactionType);
                    // UsePartnerLevelSettings defaults to true here but to false in the ASN
                    // settings. Its value is passed to every read below.
                    var bUsePartner = _oConfigSettings.GetBoolValue("UsePartnerLevelSettings", true);
                    var bIncludeDraftConso = _oConfigSettings.GetBoolValue("IncludeDraftDocConso", false,bUsePartner);
                    var bIncludeComponents = _oConfigSettings.GetBoolValue("IncludeComponents", false, bUsePartner);
                    var sCnsldtdBy = _oConfigSettings.GetValue("ConsolidatedBy", string.Empty, bUsePartner);
                    var sPriceLstName = _oConfigSettings.GetValue("PriceListName", string.Empty, bUsePartner);

                    #region HDSNoNeedToDoAsForNow
                    var bExcludeSales = _oConfigSettings.GetBoolValue("ExcludeSales", false, bUsePartner);
                    var bExcludeProduction = _oConfigSettings.GetBoolValue("ExcludeProduction", false, bUsePartner);
                    var bExcludeAssmebly = _oConfigSettings.GetBoolValue("ExcludeAssmebly", false, bUsePartner);
                    var bExcludeTemplate = _oConfigSettings.GetBoolValue("ExcludeTemplate", false, bUsePartner);
                    var bIncludeInvPackage = _oConfigSettings.GetBoolValue("IncludeInvPackage", false, bUsePartner);
                    var bSkipCalcBOMPrice = _oConfigSettings.GetBoolValue("SkipCalcBOMPrice", false, bUsePartner);
                    var bCalcBOMTxDiscTtl = _oConfigSettings.GetBoolValue("CalcBOMTxDiscTtl", false, bUsePartner);

                    var sCompOptions = _oConfigSettings.GetValue("ComponentOptions", string.Empty, bUsePartner);
                    #endregion

                    foreach (var subItem in lstHeadrs.Where(hdr => hdr.CustomerNo == sCust).ToList())
                    {

                        // With IncludeInvPackage set, an AsnType that CheckAsnType does not
                        // recognize marks the header ErrorDoc and skips its remaining settings, so
                        // ConsolidatedBy, PriceListName and the rest stay unset for it.
                        if (bIncludeInvPackage)
                        {
                            var sMappedPackageType = string.Empty;
                            subItem.ErrorDoc = !CheckAsnType(subItem.AsnType, ref sMappedPackageType);
                            if (subItem.ErrorDoc)
                            {
                                continue;
                            }
                            subItem.AsnType = sMappedPackageType;
                            // The transaction-level flag is set only once at least one header of
                            // such a customer maps successfully.
                            txnInfo.bIncludeInvPackage = bIncludeInvPackage;
                        }
                        else
                        {
                            subItem.AsnType = string.Empty;
                        }

                        #region HDSNoNeedToDoAsForNow
                        subItem.ConsolidatedBy = sCnsldtdBy;
                        subItem.IncludeDraftConsolidation = bIncludeDraftConso;
                        subItem.IncludeComponents = bIncludeComponents;
                        subItem.PriceListName = sPriceLstName;

                        subItem.bExcludeSales = bExcludeSales;
                        subItem.bExcludeProduction = bExcludeProduction;
                        subItem.bExcludeAssmebly = bExcludeAssmebly;
                        subItem.bExcludeTemplate = bExcludeTemplate;
                        subItem.bSkipCalcBOMPrice = bSkipCalcBOMPrice;
                        subItem.bCalcBOMTxDiscTtl = bCalcBOMTxDiscTtl;

                        subItem.sComponentOptions = sCompOptions;
                        #endregion
                    }
                }

                // In this branch and the warehouse branch, each header's DocEntries gets its own
                // DocEntry. The ASN branch adds none.
                lstHeadrs.ForEach(x => x.DocEntries.Add(x.DocEntry));
            }

            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
            return lstHeadrs;
        }

        /// <summary>
        /// Groups headers by TPL. Settings are loaded for every header rather than once per
        /// distinct TPL, so headers sharing a TPL are overwritten with the same values once per
        /// group member.
        /// </summary>
        private void GetImportWareHouseShippingOrderSettings(List<TxnHeader> lstHeadrs, ImportTxnInfo txnInfo)
        {
            string sMETHOD_NAME = "GetImportWareHouseShippingOrderSettings()";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);

            foreach (var item in lstHeadrs)
            {
                GetPartnerLevelConfigSettings(item.TPL, txnInfo.TransactionType);
                var bUsePartner = _oConfigSettings.GetBoolValue("UsePartnerLevelSettings", true);
                var bIncludeDraftConso = _oConfigSettings.GetBoolValue("IncludeDraftDocConso", false, bUsePartner);
                var bIncludeComponents = _oConfigSettings.GetBoolValue("IncludeComponents", false, bUsePartner);
                var sCnsldtdBy = _oConfigSettings.GetValue("ConsolidatedBy", string.Empty, bUsePartner);


                #region HDSNoNeedToDoAsForNow
                var bExcludeSales = _oConfigSettings.GetBoolValue("ExcludeSales", false, bUsePartner);
                var bExcludeProduction = _oConfigSettings.GetBoolValue("ExcludeProduction", false, bUsePartner);
                var bExcludeAssmebly = _oConfigSettings.GetBoolValue("ExcludeAssmebly", false, bUsePartner);
                var bExcludeTemplate = _oConfigSettings.GetBoolValue("ExcludeTemplate", false, bUsePartner);

                var sCompOptions = _oConfigSettings.GetValue("ComponentOptions", string.Empty, bUsePartner);

                #endregion

                foreach (var subItem in lstHeadrs.Where(hdr => hdr.TPL == item.TPL).ToList())
                {
                    subItem.ConsolidatedBy = sCnsldtdBy;
                    subItem.IncludeDraftConsolidation = bIncludeDraftConso;
                    subItem.IncludeComponents = bIncludeComponents;

                    #region HDSNoNeedToDoAsForNow
                    subItem.bExcludeSales = bExcludeSales;
                    subItem.bExcludeProduction = bExcludeProduction;
                    subItem.bExcludeAssmebly = bExcludeAssmebly;
                    subItem.bExcludeTemplate = bExcludeTemplate;

                    subItem.sComponentOptions = sCompOptions;
                    #endregion
                }


            }

            lstHeadrs.ForEach(x => x.DocEntries.Add(x.DocEntry));
        }

      
        #endregion

        #region ImportTxn
        /// <summary>
        /// Gives every header an ASN type, using ASNTypeOnImport when the header has none, and maps
        /// it with CheckAsnType. A header that fails mapping is marked ErrorDoc and gets no further
        /// settings.
        /// </summary>
        private void GetImportAsnSettings(List<TxnHeader> lstHeadrs, bool isAlt)
        {
            string sMETHOD_NAME = "GetImportAsnType()";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);

            // Read with the third argument false, unlike the reads below, which pass bUsePartner.
            string defaultAsnType = _oConfigSettings.GetValue("ASNTypeOnImport", string.Empty, false);

            foreach (var item in lstHeadrs)
            {
                string sMappedPackageType = string.Empty;
                if (string.IsNullOrEmpty(item.AsnType))
                {
                    item.AsnType = defaultAsnType;
                }

                item.ErrorDoc = !CheckAsnType(item.AsnType, ref sMappedPackageType);
                if (!item.ErrorDoc)
                {
                    item.AsnType = sMappedPackageType;
                    // For example, "Advance Ship Notice SOIP" with isAlt true gives "Advance Ship
                    // Notice SOIP-Alternate" as the transaction type for the partner settings
                    // lookup.
                    var sTxnTyp = (isAlt) ? sMappedPackageType + "-Alternate" : sMappedPackageType;
                    GetPartnerLevelConfigSettings(item.CustomerNo,sTxnTyp);
                    var bUsePartner = _oConfigSettings.GetBoolValue("UsePartnerLevelSettings", false);
                    var bIncludeComponents = _oConfigSettings.GetBoolValue("IncludeComponents", false, bUsePartner);
                    var sCnsldtdBy = _oConfigSettings.GetValue("ConsolidatedBy", string.Empty, bUsePartner);
                    var bIncludeDraftConso = _oConfigSettings.GetBoolValue("IncludeDraftDocConso", false, bUsePartner);

                    var bExcludeSales = _oConfigSettings.GetBoolValue("ExcludeSales", false, bUsePartner);
                    var bExcludeProduction = _oConfigSettings.GetBoolValue("ExcludeProduction", false, bUsePartner);
                    var bExcludeAssmebly = _oConfigSettings.GetBoolValue("ExcludeAssmebly", false, bUsePartner);
                    var bExcludeTemplate = _oConfigSettings.GetBoolValue("ExcludeTemplate", false, bUsePartner);

                    var sCompOptions = _oConfigSettings.GetValue("ComponentOptions", string.Empty, bUsePartner);

                    var bAddBOMPackagestoFather = _oConfigSettings.GetBoolValue("AddBOMPackagestoFather", false, bUsePartner);
                    var bAddBOMPackagestoFatherForSalesKit = _oConfigSettings.GetBoolValue("AddBOMPackagestoFatherforSalesKit", false, bUsePartner);
                    var bIncludeConsoBP = _oConfigSettings.GetBoolValue("IncludeConsolidatedBP", false, bUsePartner);

                    item.IncludeComponents = bIncludeComponents;
                    item.ConsolidatedBy = sCnsldtdBy;
                    item.IncludeDraftConsolidation = bIncludeDraftConso;

                    item.bExcludeSales = bExcludeSales;
                    item.bExcludeProduction = bExcludeProduction;
                    item.bExcludeAssmebly = bExcludeAssmebly;
                    item.bExcludeTemplate = bExcludeTemplate;

                    item.sComponentOptions = sCompOptions;

                    item.bAddBOMPackagestoFather = bAddBOMPackagestoFather;
                    item.bAddBOMPackagestoFatherForSalesKit = bAddBOMPackagestoFatherForSalesKit;

                    item.bIncludeConsoBP = bIncludeConsoBP;
                    // FatherCard is fetched only when IncludeConsolidatedBP is set, at one remote
                    // call per such header.
                    if (bIncludeConsoBP)
                    {
                        item.FatherCard = GetFatherCard(item.CustomerNo);
                    }
                }
            }

            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
        }
        /// <summary>
        ///  GetFatherCard
        /// </summary>
        private string GetFatherCard(string cardCode)
        {
            // Issues a GET for the business partner selecting only FatherCard. It returns an empty
            // string when the response lacks that property.
            string sMETHOD_NAME = "GetFatherCard()";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);

            string select = string.Format("https://{0}/b1s/v1/BusinessPartners('{1}')?$select=FatherCard", _sSLServer, cardCode);

            var jObject = CallSLApiGetJObj(select, null, "GET");
            string FatherCard = "";
            if (jObject["FatherCard"] != null)
            {
                FatherCard = jObject["FatherCard"].ToString();
            }

            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
            return FatherCard;
        }
        #endregion

        #region Query Doc Addresses
        /// <summary>
        /// Works only when lstCustomers is non-empty. It gathers AddressExtension nodes from doc,
        /// tags each with its document's DocEntry and CardCode, builds ship-to and bill-to
        /// addresses from them, and appends those, a partner ship-from address (unless UseWarehouse
        /// is set) and the company address to each header.
        /// </summary>
        private void QueryDocAddress(XElement xHeader,
                                     List<string> lstTxnIds,
                                     List<string> lstCustomers,
                                     ImportTxnInfo  txnInfo,
                                     XmlDocument doc, XElement xLines)
        {
            string sMETHOD_NAME = "QueryDocAddress()";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);

            var bUseWareHouse = _oConfigSettings.GetBoolValue("UseWarehouse", false, false);

            #region Query Drop Ship Address
            if (lstCustomers.Any())
            {
                XElement xAddressCode = new XElement("Addr");

                // Every AddressExtension node must have an ancestor value element with DocEntry
                // and CardCode children. Otherwise SelectSingleNode returns null and the InnerText
                // read throws.
                foreach (XmlNode node in doc.SelectNodes("//AddressExtension"))
                {
                    XElement address = XElement.Load(new XmlNodeReader(node));
                    address.Add(new XElement("DocEntry", node.SelectSingleNode("ancestor::value/DocEntry").InnerText));
                    address.Add(new XElement("CardCode", node.SelectSingleNode("ancestor::value/CardCode").InnerText));

                    xAddressCode.Add(address);
                }
                //build address xml
                XElement xDropAddress = new XElement("Address");
                // AppendAddressXNode later searches xDropAddress by AdresType, which is the first
                // six characters of the type name given here.
                CreateAddressXml(xDropAddress, xAddressCode, "ShipToAddress");
                CreateAddressXml(xDropAddress, xAddressCode, "BillToAddress");

                XElement xPartnerAddress = null;
                if (!bUseWareHouse)
                {
                    // With UseWarehouse set, xPartnerAddress stays null and AppendAddressXNode
                    // uses no partner fallback.
                    xPartnerAddress = QueryBPAddress(lstCustomers);

                }

                XElement xComFromAddr = CreateComAddrXML();
                foreach (var hdr in xHeader.Elements())
                {
                    string docEntry = hdr.Element("DocEntry").Value;
                    string cardCode = hdr.Element("CardCode").Value;
                    
                    // A missing ShipToCode or PayToCode becomes an empty string, which is then
                    // compared with the partner's Address value.
                    string shipToCode = ((hdr.Element("ShipToCode") == null) ? string.Empty : hdr.Element("ShipToCode").Value);
                    string billToCode = ((hdr.Element("PayToCode") == null) ? string.Empty : hdr.Element("PayToCode").Value);

                    AppendAddressXNode(xDropAddress, xPartnerAddress, hdr, docEntry, cardCode, shipToCode, "ShipToAddress");
                    AppendAddressXNode(xDropAddress, xPartnerAddress, hdr, docEntry, cardCode, billToCode, "BillToAddress");
                    
                    if (!bUseWareHouse)
                    {
                        // Exactly one partner element per CardCode is expected. Two make
                        // SingleOrDefault throw, and none leaves null, whose Elements() call
                        // throws.
                        hdr.Add(new XElement("ShipFromAddress", xPartnerAddress.Elements().Where(address => address.Element("CardCode").Value == cardCode).SingleOrDefault().Elements()));
                    }

                    // The same xComFromAddr instance is added to every header. LINQ to XML clones
                    // an element that already has a parent, so each header after the first
                    // receives its own copy.
                    hdr.Add(xComFromAddr);
                }



            }
            #endregion

            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
        }

        /// <summary>
        /// QueryWarehouseAddress
        /// </summary>
        private XElement QueryWarehouseAddress(List<string> lstCustomers, string warehouseCode)
        {
            // Fetches one warehouse with selected address fields, strips odata.metadata, converts
            // the JSON to XML and copies each top-level field into a new ShipFromAddress element.
            // It returns null when the response yields no fields.
            string sMETHOD_NAME = "QueryWareAddress()";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);
            XElement xShipFromAddr = null;

            string condition = string.Format("('{0}')?$select=Street,ZipCode,Location,Block,WarehouseCode,State,City,Country,WarehouseName,County", warehouseCode);
            string link = "https://" + _sSLServer + "/b1s/v1/Warehouses" + condition;

            HttpWebRequest request = WebRequest.Create(new System.Uri(EscapeUrl(link))) as HttpWebRequest;

            var jObject = SendRequest(request, null, "GET");
            ((IDictionary<String, JToken>)jObject).Remove("odata.metadata");

            // DeserializeXmlNode wraps the JSON properties in a root element named
            // ShipFromAddress, which is FirstChild below.
            XmlDocument xdoc = JsonConvert.DeserializeXmlNode(jObject.ToString(), "ShipFromAddress");

            var childNodes = xdoc.FirstChild.ChildNodes;

            foreach (XmlNode subNode in childNodes)
            {
                // The result is created only on the first child, so a response with no children
                // returns null.
                if (xShipFromAddr == null)
                {
                    xShipFromAddr = new XElement("ShipFromAddress");
                }

                XElement singleShipFromAddrEle = XElement.Load(new XmlNodeReader(subNode));

                // Any WshAddr element inside a copied field is dropped.
                singleShipFromAddrEle.Elements("WshAddr").Remove();

                xShipFromAddr.Add(singleShipFromAddrEle);
            }

            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);

            return xShipFromAddr;
        }
        #endregion

        #region BIG Helpers
        /// <summary>
        /// Appends an address of sAddressType to hdr. A drop-ship address recorded for the document
        /// is preferred; otherwise the partner address matching the card code and address code is
        /// used. Nothing is added when neither exists.
        /// </summary>
        private void AppendAddressXNode(XElement xDropAddress, XElement xAddressCode, XElement hdr, string sDocEntry, string sCardCode, string sCodeValue, string sAddressType)
        {
            // For example, "ShipToAddress" gives "ShipTo" and "BillToAddress" gives "BillTo".
            string sAdresType = sAddressType.Substring(0, 6);

            // Two drop addresses of the same type for one document make SingleOrDefault throw.
            XElement eleDrop = xDropAddress.Elements()
                .Where((adr) => adr.Element("AdresType").Value == sAdresType && adr.Element("DocEntry") != null && adr.Element("DocEntry").Value == sDocEntry)
                .SingleOrDefault();

            if(eleDrop == null)
            {
                // The null-conditional operator leaves eleAddress null when xAddressCode is null,
                // as in warehouse mode.
                XElement eleAddress = xAddressCode?.Elements()
                .Where((adr) => adr.Element("AdresType").Value == sAdresType && adr.Element("CardCode").Value == sCardCode && adr.Element("Address") != null && adr.Element("Address").Value == sCodeValue)
                .SingleOrDefault();

                if (eleAddress != null)
                {
                    // The fallback is a new element named after sAddressType that holds copies of
                    // the partner address's children.
                    eleDrop = new XElement(sAddressType, eleAddress.Elements());
                }
            }

            if (eleDrop != null)
            {
                // A drop address taken from xDropAddress still has its parent, so AddressName is
                // added to the element inside xDropAddress as well, and hdr receives a copy of it.
                eleDrop.Add(new XElement("AddressName", sCodeValue));
                hdr.Add(eleDrop);
            }

        }

        #endregion



    }



}
