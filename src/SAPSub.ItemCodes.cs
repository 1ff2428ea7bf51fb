/*
 * Checks that each transaction line's item reference exists in SAP and rewrites the line's
 * ItemCode to SAP's own code. CheckAllItemsCode first collects ItemCode, CodeBars/BarCode and
 * SubCatNum values from all lines. It then loads matching item rows in bulk into the shared
 * _ItemInfoDataTable field, plus a catalogue table for SubCatNum, by one of three routes: per-code
 * SQL queries, one GetXElementByXS URL, or chunked calls through PartitionGetXElementBySL and
 * PartitionGetItemInfo, which use SubFirstStr to split separator-joined lists. A second pass
 * matches each line against those tables, marks lot-managed lines and gathers every miss into one
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using System.Xml;
using System.Xml.Linq;
using Newtonsoft.Json;
using Obdalia.Int.Platform.BSPPlugin;

namespace Obdalia.Int.Platform.BSPSAPB1SL
{
    public partial class SAPSub
    {
        /// <summary>
        /// Runs in two passes over xmlLine: the first builds the code lists and loads lookup
        /// tables, the second matches lines against them. Matched lines are changed in place:
        /// ItemCode is set to SAP's code and lot attributes are added. The method returns nothing
        /// on success and throws one exception listing every line that could not be matched.
        /// cardCode is needed for SubCatNum lookups, and specialLines, if given, are other nodes
        /// whose ItemCode attribute follows the change made to the line they refer to.
        /// </summary>
        private void CheckAllItemsCode(List<XmlNode> xmlLine, String sTxnType, String sTxnNum, bool bDisableSuppCatNumParterSetting, String cardCode = null, List<XmlNode> specialLines = null)
        {
            const string sMETHOD_NAME = "CheckAllItemsCode()";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);

            // config is the DisableSuppCatNum setting as resolved by GetBoolValue with the
            // partner-level flag. When true, the "2" query variants are used and an ItemCode line
            // matches only on ItemCode, not also on SuppCatNum.
            bool config = _oConfigSettings.GetBoolValue("DisableSuppCatNum", false, bDisableSuppCatNumParterSetting);

            List<ErrorMessage> notFoundItems = new List<ErrorMessage>();
            List<String> lItemCodes = new List<String>();
            List<String> lCodeBars = new List<String>();
            List<String> lSubCatNum = new List<String>();
            for (int i = 0; i < xmlLine.Count; i++)
            {
                XmlNode line = xmlLine[i];
                // Values are escaped with the true flag only when semantic calls are used without
                // the SQL route. Matching in the second pass compares the line's raw text, not
                // these escaped forms.
                if (line["ItemCode"] != null)  //ItemCode or BP Catalog Number
                {
                    if (!_useSLForSAPSQL && _useSemantic)
                    { lItemCodes.Add(EscapeCharacter(line["ItemCode"].InnerText, true)); }//For Semantic use
                    else
                    { lItemCodes.Add(EscapeCharacter(line["ItemCode"].InnerText, false)); }
                }
                // CodeBars and BarCode both feed the same list, so one line may add two entries.
                if (line["CodeBars"] != null) // UPC or BarCode
                {
                    if (!_useSLForSAPSQL && _useSemantic)
                    { lCodeBars.Add(EscapeCharacter(line["CodeBars"].InnerText, true)); } //For Semantic use
                    else
                    { lCodeBars.Add(EscapeCharacter(line["CodeBars"].InnerText, false)); }
                }
                if (line["BarCode"] != null) // UPC or BarCode
                {
                    if (!_useSLForSAPSQL && _useSemantic)
                    { lCodeBars.Add(EscapeCharacter(line["BarCode"].InnerText, true)); } //For Semantic use
                    else
                    { lCodeBars.Add(EscapeCharacter(line["BarCode"].InnerText, false)); }
                }
                if (line["SubCatNum"] != null)
                {
                    if (!_useSLForSAPSQL && _useSemantic)
                    { lSubCatNum.Add(EscapeCharacter(line["SubCatNum"].InnerText, true)); }//For Semantic use
                    else
                    { lSubCatNum.Add(EscapeCharacter(line["SubCatNum"].InnerText, false)); }
                }
            }

            // Throws only when no line at all carries any of the four fields. Lines missing all
            // four are otherwise reported one by one in the second pass.
            if (lItemCodes.Count == 0 && lCodeBars.Count == 0 && lSubCatNum.Count == 0)
            {
                throw new Exception(String.Format("Error Parsing {0} {1} Export XML... \n", sTxnType, sTxnNum)
                                   + " Please at least fill 1 field in ItemCode/CodeBars(BarCode)/SubCatNum.");
            }

            // subItem stays null unless SubCatNum values and a cardCode are both present.
            // itemForBarCodeTable is filled lazily, at most once, in the matching pass.
            XElement subItem = null;
            XElement itemForBarCodeTable = null;
            //EXECUTE XS3 Request if itemCodes or UPCs exists
            string codeBars = "";
            // Only an ItemCode or barcode value triggers this load. When lines carry only
            // SubCatNum, _ItemInfoDataTable is not reassigned here.
            if (lItemCodes.Count != 0 || lCodeBars.Count != 0)
            {
                String url = String.Empty;
                //remove duplicate itemcode and UPC
                List<string> lItemCodesCompact = lItemCodes.Distinct().ToList<String>();
                List<string> lCodeBarsCompact = lCodeBars.Distinct().ToList<String>();

                String itemCodes = "";
                if (lItemCodes.Count != 0)
                {
                    // Duplicates are removed before joining, for example codes A, B, A give "A_B"
                    // with the default separator, or use _sCalcSeparator when the override is on.
                    itemCodes = String.Join((_bOverrideSeparator ? _sCalcSeparator : "_"), lItemCodesCompact);
                }
                if (lCodeBars.Count != 0)
                {
                    codeBars = String.Join((_bOverrideSeparator ? _sCalcSeparator : "_"), lCodeBarsCompact);
                }
                // When DisableSuppCatNum is off, the GetItemInfo family is queried. Otherwise the
                // GetItemInfo2 / TRCGetItemInfo2 family is queried. Each side picks SQL, semantic
                // chunking or a single URL.
                if (!config)
                {
                    if (_useSLForSAPSQL)
                    {
                        // In the SQL route, one query runs per distinct code, and every returned
                        // row is appended to a fresh ItemInfo element.
                        _ItemInfoDataTable = new XElement("ItemInfo");

                        if (lItemCodesCompact.Count > 0)
                        {
                            foreach (String itemCode in lItemCodesCompact)
                            {
                                JObject queryPara = new JObject();
                                JProperty jpItemCode = new JProperty("ParamList", "item='" + itemCode + "'");
                                queryPara.Add(jpItemCode);
                                // Each call sends a JSON body whose ParamList holds item='code'.
                                // Rows under the ItemInfo element of the result are copied, and an
                                // empty or null result adds nothing.
                                JObject queryCmd = ExecuteSQLQuery("TRCGetItemInfoByItem", queryPara.ToString());
                                XElement itemXList = GetSQLQueryXElementByJO(queryCmd, "ItemInfo");
                                if (itemXList != null && itemXList.Elements().Count() > 0)
                                {
                                    foreach (XElement item in itemXList.Elements())
                                    {
                                        _ItemInfoDataTable.Add(item);
                                    }
                                }
                            }
                        }
                        if (lCodeBarsCompact.Count > 0)
                        {
                            foreach (String codeBar in lCodeBarsCompact)
                            {
                                JObject queryPara = new JObject();
                                JProperty jpCode = new JProperty("ParamList", "code='" + codeBar + "'");
                                queryPara.Add(jpCode);
                                JObject queryCmd = ExecuteSQLQuery("TRCGetItemInfoByCode", queryPara.ToString());
                                XElement itemXList = GetSQLQueryXElementByJO(queryCmd, "ItemInfo");
                                if (itemXList != null && itemXList.Elements().Count() > 0)
                                {
                                    foreach (XElement item in itemXList.Elements())
                                    {
                                        _ItemInfoDataTable.Add(item);
                                    }
                                }
                            }
                        }
                    }
                    else if (_bOverrideSeparator)
                    {
                        if (!_useSemantic)
                        { url = _sXSURL + "GetItemInfoNewParm(itemArr='{0}',codeArr='{1}',Separator='{2}')/Results?$format=json"; }
                        else
                        {
                            // PartitionGetItemInfo reads _bOverrideSeparator itself to decide
                            // whether the third placeholder is filled.
                            _ItemInfoDataTable = PartitionGetItemInfo(itemCodes, codeBars, "GetItemInfoNew", "itemArr='{0}',codeArr='{1}',Separator='{2}'");
                        }
                    }
                    else
                    {
                        if (!_useSemantic)
                        { url = _sXSURL + "GetItemInfoParm(itemArr='{0}',codeArr='{1}')/Results?$format=json"; }
                        else
                        {
                            _ItemInfoDataTable = PartitionGetItemInfo(itemCodes, codeBars, "GetItemInfo", "itemArr='{0}',codeArr='{1}'");
                        }

                    }
                    // url is filled only on the non-semantic, non-SQL paths above, so this call
                    // never runs with an empty url.
                    if (!_useSLForSAPSQL && !_useSemantic)
                    { _ItemInfoDataTable = GetXElementByXS(_bOverrideSeparator ? String.Format(url, itemCodes.ToString(), codeBars.ToString(), _sCalcSeparator) : String.Format(url, itemCodes.ToString(), codeBars.ToString()), "ItemInfo"); }
                }
                else
                {
                    if (_useSLForSAPSQL)
                    {
                        _ItemInfoDataTable = new XElement("ItemInfo");
                        if (lItemCodesCompact.Count > 0)
                        {
                            foreach (String itemCode in lItemCodesCompact)
                            {
                                JObject queryPara = new JObject();
                                JProperty jpItemCode = new JProperty("ParamList", "item='" + itemCode + "'");
                                queryPara.Add(jpItemCode);
                                JObject queryCmd = ExecuteSQLQuery("TRCGetItemInfo2ByItem", queryPara.ToString());
                                XElement itemXList = GetSQLQueryXElementByJO(queryCmd, "ItemInfo");
                                if (itemXList != null && itemXList.Elements().Count() > 0)
                                {
                                    foreach (XElement item in itemXList.Elements())
                                    {
                                        _ItemInfoDataTable.Add(item);
                                    }
                                }
                            }
                        }
                        if (lCodeBarsCompact.Count > 0)
                        {
                            foreach (String codeBar in lCodeBarsCompact)
                            {
                                JObject queryPara = new JObject();
                                JProperty jpCode = new JProperty("ParamList", "code='" + codeBar + "'");
                                queryPara.Add(jpCode);
                                JObject queryCmd = ExecuteSQLQuery("TRCGetItemInfo2ByCode", queryPara.ToString());
                                XElement itemXList = GetSQLQueryXElementByJO(queryCmd, "ItemInfo");
                                if (itemXList != null && itemXList.Elements().Count() > 0)
                                {
                                    foreach (XElement item in itemXList.Elements())
                                    {
                                        _ItemInfoDataTable.Add(item);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        if (_bOverrideSeparator)
                        {
                            if (!_useSemantic)
                            { url = _sXSURL + "GetItemInfo2NewParm(ItemArr='{0}',codeArr='{1}',Separator='{2}')/Results?$format=json"; }
                            else
                            {
                                // The inner Format bakes the separator into the template while
                                // putting "{0}" and "{1}" back, so the chunker can still fill both
                                // lists. For example, separator "|" gives
                                // itemArr='{0}',codeArr='{1}',Separator='|'.
                                _ItemInfoDataTable = PartitionGetXElementBySL(itemCodes, "GetItemInfo1New", String.Format("itemArr='{0}',codeArr='{1}',Separator='{2}'", "{0}", "{1}", _sCalcSeparator), codeBars, true, true);
                            }
                        }
                        else
                        {
                            if (!_useSemantic)
                            { url = _sXSURL + "GetItemInfo2Parm(ItemArr='{0}',codeArr='{1}')/Results?$format=json"; }
                            else
                            {
                                // has2Arr is true, so codeBars is chunked into the second slot
                                // alongside the item codes.
                                _ItemInfoDataTable = PartitionGetXElementBySL(itemCodes, "GetItemInfo1", "itemArr='{0}',codeArr='{1}'", codeBars, true);
                            }
                        }
                        if (!_useSemantic)
                        { _ItemInfoDataTable = GetXElementByXS(_bOverrideSeparator ? String.Format(url, itemCodes.ToString(), codeBars.ToString(), _sCalcSeparator) : String.Format(url, itemCodes.ToString(), codeBars.ToString()), "ItemInfo"); }
                    }
                }
            }
            // Catalogue numbers are looked up only when a business-partner code is supplied.
            // Without it, SubCatNum-only lines end up not found.
            if (lSubCatNum.Count != 0 && cardCode != null)
            {
                String url = string.Empty;
                // Catalogue numbers are de-duplicated only for the per-code SQL queries.
                String subItemCodes = String.Join((_bOverrideSeparator ? _sCalcSeparator : "_"), lSubCatNum);
                if (_useSLForSAPSQL)
                {
                    // Each distinct number is queried with both cardCode and code in ParamList,
                    // and the rows are gathered under one element.
                    subItem = new XElement("TRCGETITEMBYBPCAT2");
                    foreach (String itemCode in lSubCatNum.Distinct().ToList<String>())
                    {
                        JObject queryPara = new JObject();
                        JProperty jpItemCode = new JProperty("ParamList", "cardCode='" + cardCode + "'&code='" + itemCode + "'");
                        queryPara.Add(jpItemCode);
                        JObject queryCmd = ExecuteSQLQuery("TRCGetItemByCat2", queryPara.ToString());
                        XElement itemXList = GetSQLQueryXElementByJO(queryCmd, "GETITEMBYBPCAT2");
                        if (itemXList != null && itemXList.Elements().Count() > 0)
                        {
                            foreach (XElement item in itemXList.Elements())
                            {
                                subItem.Add(item);
                            }
                        }
                    }
                }
                else if (_bOverrideSeparator)
                {
                    if (!_useSemantic)
                    {
                        url = _sXSURL + "GETITEMBYBPCAT2NEWParm(cardCode='{0}',codeArr='{1}',Separator='{2}')/Results?$format=json";
                        subItem = GetXElementByXS(String.Format(url, cardCode, subItemCodes, _sCalcSeparator), "GETITEMBYBPCAT2NEW");
                    }
                    else
                    {
                        // cardCode and the separator are fixed in the template, leaving only {0}
                        // for the number list. An empty second list with has2Arr false means no
                        // second slot is filled.
                        subItem = PartitionGetXElementBySL(subItemCodes, "GETITEMBYBPCAT2NEW", String.Format("cardCode='{0}',codeArr='{1}',Separator='{2}'", cardCode, "{0}", _sCalcSeparator), "", false, true);
                    }
                }
                else
                {
                    if (!_useSemantic)
                    {
                        url = _sXSURL + "GETITEMBYBPCAT2Parm(cardCode='{0}',codeArr='{1}')/Results?$format=json";
                        subItem = GetXElementByXS(String.Format(url, cardCode, subItemCodes), "GETITEMBYBPCAT2");
                    }
                    else
                    {
                        subItem = PartitionGetXElementBySL(subItemCodes, "GETITEMBYBPCAT2", String.Format("cardCode='{0}',codeArr='{1}'", cardCode, "{0}"), "", false);
                    }
                }
            }
            // Second pass: each line is matched by SubCatNum first, then ItemCode, then CodeBars
            // or BarCode, and only the first applicable field is used.
            for (int i = 0; i < xmlLine.Count; i++)
            {
                XmlNode line = xmlLine[i];
                List<XmlNode> specLineByItemCode = null;
                if (line["ItemCode"] == null && line["CodeBars"] == null
                    && line["BarCode"] == null && line["SubCatNum"] == null)
                {
                    // The index is one-based and the message is empty, so the final error names
                    // the line with no code.
                    notFoundItems.Add(new ErrorMessage(i + 1, String.Empty));
                }
                else
                {
                    string sItemCode = "";
                    string sCodeBars = "";
                    IEnumerable<XElement> table;
                    // SubCatNum wins only when the catalogue table was loaded. Otherwise a line
                    // with both SubCatNum and ItemCode falls through to ItemCode.
                    if (subItem != null && line["SubCatNum"] != null)
                    {
                        //if subcat number is not empty, don't do search by other field
                        if (specialLines != null)
                        {
                            // Picks the special lines whose SubCatNum attribute equals this line's
                            // number. Their ItemCode attributes are rewritten later if SAP's code
                            // differs.
                            specLineByItemCode = specialLines.Where(e => e.Attributes["SubCatNum"] != null && !String.IsNullOrEmpty(e.Attributes["SubCatNum"].Value) && e.Attributes["SubCatNum"].Value == line["SubCatNum"].InnerText).ToList();
                        }
                        // errorDup is true, so two catalogue rows with the same Substitute value
                        // raise a duplicate error instead of picking one.
                        table = TryGetIteminItemInforTable(subItem, "Substitute", line["SubCatNum"].InnerText, true);
                    }
                    else if (line["ItemCode"] != null)
                    {
                        //if item code is not empty, don't do search by other field
                        sItemCode = line["ItemCode"].InnerText;
                        if (specialLines != null)
                        {
                            specLineByItemCode = specialLines.Where(e => e.Attributes["ItemCode"] != null && !String.IsNullOrEmpty(e.Attributes["ItemCode"].Value) && e.Attributes["ItemCode"].Value == sItemCode).ToList();
                        }
                        if (!config)
                        {
                            // A line's code can match either SAP's ItemCode or SuppCatNum. In the
                            // second case, SAP's ItemCode then replaces the line's value.
                            table = _ItemInfoDataTable.Elements().Where(item => item.Element("ItemCode").Value == sItemCode || item.Element("SuppCatNum").Value == sItemCode);
                        }
                        else
                        {
                            table = _ItemInfoDataTable.Elements().Where(item => item.Element("ItemCode").Value == sItemCode);
                        }
                    }
                    else if (line["CodeBars"] == null && line["BarCode"] == null)
                    {
                        // Reached by a line that has only SubCatNum while no catalogue table was
                        // loaded. Both code strings stay empty, so its error text reads UPC # ''.
                        table = Enumerable.Empty<XElement>();
                    }
                    else
                    {
                        //CodeBars or Barcode
                        sCodeBars = line["CodeBars"] != null ? line["CodeBars"].InnerText : (line["BarCode"] != null ? line["BarCode"].InnerText : string.Empty);
                        if (specialLines != null)
                        {
                            specLineByItemCode = specialLines.Where(e => e.Attributes["BarCode"] != null && !String.IsNullOrEmpty(e.Attributes["BarCode"].Value) && e.Attributes["BarCode"].Value == sCodeBars).ToList();
                        }
                        table = _ItemInfoDataTable.Elements().Where(item => item.Element("CodeBars").Value == sCodeBars);
                        // When the main table has no CodeBars match, a second table keyed by
                        // BcdCode is tried. It is fetched once for the whole barcode list and
                        // reused by later lines.
                        if (table != null && table.Count() == 0)
                        {
                            if (itemForBarCodeTable == null)
                            {
                                String url;
                                if (_useSLForSAPSQL)
                                {
                                    itemForBarCodeTable = new XElement("TRCGetItemInforBarCode");
                                    // The SQL route queries each distinct barcode. The other
                                    // routes send the joined codeBars string built during the bulk
                                    // load.
                                    foreach (String itemCode in lCodeBars.Distinct().ToList<String>())
                                    {
                                        JObject queryPara = new JObject();
                                        JProperty jpItemCode = new JProperty("ParamList", "code='" + itemCode + "'");
                                        queryPara.Add(jpItemCode);
                                        JObject queryCmd = ExecuteSQLQuery("TRCGetItemInforBarCode", queryPara.ToString());
                                        XElement itemXList = GetSQLQueryXElementByJO(queryCmd, "GetItemInforBarCode");
                                        if (itemXList != null && itemXList.Elements().Count() > 0)
                                        {
                                            foreach (XElement item in itemXList.Elements())
                                            {
                                                itemForBarCodeTable.Add(item);
                                            }
                                        }
                                    }
                                }
                                else if (_bOverrideSeparator)
                                {
                                    if (!_useSemantic)
                                    {
                                        url = _sXSURL + "GetItemInforBarCode2Parm(codeArr='{0}',Separator='{1}')/Results?$format=json";
                                        itemForBarCodeTable = GetXElementByXS(String.Format(url, codeBars.ToString(), _sCalcSeparator), "GetItemInforBarCode2");
                                    }
                                    else
                                    {
                                        itemForBarCodeTable = PartitionGetXElementBySL(codeBars.ToString(), "GetItemInforBarCode2", String.Format("codeArr='{0}',Separator='{1}'", "{0}", _sCalcSeparator), "", false, true);
                                    }
                                }
                                else
                                {
                                    if (!_useSemantic)
                                    {
                                        url = _sXSURL + "GetItemInforBarCodeParm(codeArr='{0}')/Results?$format=json";
                                        itemForBarCodeTable = GetXElementByXS(String.Format(url, codeBars.ToString()), "GetItemInforBarCode");
                                    }
                                    else
                                    {
                                        itemForBarCodeTable = PartitionGetXElementBySL(codeBars.ToString(), "GetItemInforBarCode", "codeArr='{0}'", "", false);
                                    }
                                }
                            }
                            // Matches on BcdCode without a duplicate check. If several rows match,
                            // the first is used below.
                            table = TryGetIteminItemInforTable(itemForBarCodeTable, "BcdCode", sCodeBars);
                            // The returned enumerable is never null, so CreateChildNode runs with
                            // the barcode whenever the line lacks a BarCode element, whether or
                            // not a row matched.
                            if (table != null && line["BarCode"] == null) //supply barCode,escape function could not handle this case
                            {
                                CreateChildNode(line, "BarCode", sCodeBars);
                            }
                        }
                    }
                    // table is a deferred query, so Count and FirstOrDefault each evaluate it
                    // against the current element tree.
                    if (table.Count() != 0)
                    {
                        XElement tableRow = table.FirstOrDefault();
                        String itemCode = tableRow.Element("ItemCode").Value;
                        //update lines, make sure itemcode is same as SAP's
                        if (!itemCode.Equals(sItemCode))
                        {
                            if (line["ItemCode"] == null)
                            {
                                // The new element is created in the line's own document and
                                // appended after the existing children.
                                XmlNode itemCodeNode = line.OwnerDocument.CreateElement("ItemCode");
                                itemCodeNode.InnerText = "";
                                line.AppendChild(itemCodeNode);
                            }

                            // Overwriting with SAP's code keeps later processing aligned with SAP
                            // even when the line was found via SuppCatNum, a barcode or a
                            // catalogue number.
                            line["ItemCode"].InnerText = itemCode;
                            if (specLineByItemCode != null)
                            {
                                foreach (XmlNode l in specLineByItemCode)
                                {
                                    if (l.Attributes["ItemCode"] != null)
                                    {
                                        l.Attributes["ItemCode"].Value = itemCode;
                                    }
                                }
                            }
                        }

                        // && binds tighter than ||, so the line is lot-managed when either
                        // ManSerNum or ManBtchNum is "Y". A missing element counts as not set.
                        if (tableRow.Element("ManSerNum") != null && tableRow.Element("ManSerNum").Value.Equals("Y")
                            || tableRow.Element("ManBtchNum") != null && tableRow.Element("ManBtchNum").Value.Equals("Y"))
                        {
                            // IsLot is set on every lot-managed line, and MarkComLot then decides
                            // whether needUpdateLot is also set.
                            line.Attributes.SetNamedItem(CreateXmlAttributeNode(line, "IsLot", "Y"));
                            MarkComLot(line);
                        }
                    }
                    else
                    {
                        notFoundItems.Add(new ErrorMessage(i + 1, sItemCode != "" ? ("Item # '" + sItemCode + "'") : ("UPC # '" + sCodeBars + "'")));
                    }
                }
            }

            // All misses are reported together, one sentence per line with its one-based index, so
            // one run lists every bad line. LogMethodEnded is reached only on success.
            if (notFoundItems.Count != 0)
            {
                StringBuilder sb = new StringBuilder(string.Format("Error Parsing {0} {1} Export XML... \n", sTxnType, sTxnNum));
                foreach (ErrorMessage item in notFoundItems)
                {
                    sb.AppendFormat("{0} Item Line {1}: {2} does not exist in SAP. \n", sTxnType, item.TransactionIndex, item.Message);
                }

                throw new Exception(sb.ToString());
            }
            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
        }
        /// <summary>
        /// Splits a long separator-joined list, and optionally a second one, into chunks that each
        /// fit one request built from _sSemURL, _sSLServer and cmd. All result rows are merged
        /// under one res element. paramFormat uses {0} for the first list and {1} for the second.
        /// </summary>
        private XElement PartitionGetXElementBySL(String longStr, string cmd, string paramFormat, String longStr2, Boolean has2Arr, bool bNeedOverrideSeparator = false)
        {
            XElement res = new XElement("res");
            // Chunk size is 400 characters for one list and 200 when a second list shares the
            // request.
            int splitN = String.IsNullOrEmpty(longStr2) ? 400 : 200;
            // Loops while either list is still longer than the chunk size. Each iteration sends
            // one request and shrinks the lists through SubFirstStr by reference.
            while (longStr.Length > splitN || longStr2.Length > splitN)
            {
                string param = paramFormat;
                if (has2Arr)
                {
                    // The second list is cut first and written into {1}, while "{0}" is kept so
                    // the first list's chunk can still be inserted.
                    string arr2 = SubFirstStr(ref longStr2, splitN, bNeedOverrideSeparator);
                    param = String.Format(param, "{0}", arr2);
                }
                // A chunk of the first list is taken each iteration even when only the second list
                // is long. A short first list is sent whole once and is empty afterwards.
                string arr1 = SubFirstStr(ref longStr, splitN, bNeedOverrideSeparator);
                String url = String.Format(_sSemURL, _sSLServer, cmd, String.Format(param, arr1));
                XElement result = GetXElementBySL(url, "res");
                if (result != null && result.Elements().Count() > 0)
                {
                    foreach (XElement item in result.Elements())
                    {
                        res.Add(item);
                    }
                }
                // Once either list is used up, the remaining one may use the full 400-character
                // chunk.
                if (String.IsNullOrEmpty(longStr) || String.IsNullOrEmpty(longStr2))
                {
                    splitN = 400;
                }
            }
            // This sends the last piece, which is shorter than the limit. When the second list is
            // empty and has2Arr is false, its slot is not filled, so the format must already carry the second value
            // (for example cardCode) or leave no slot for it.
            if (longStr.Length > 0 || longStr2.Length > 0)
            {
                //begin Item Brand override
                if (has2Arr || !String.IsNullOrEmpty(longStr2))
                {
                    // Fills {1} with the rest of the second list, possibly empty, and keeps {0}
                    // for the first list's remainder.
                    paramFormat = String.Format(paramFormat, "{0}", longStr2);
                }
                //end
                String url = String.Format(_sSemURL, _sSLServer, cmd, String.Format(paramFormat, longStr));
                XElement result = GetXElementBySL(url, "res");
                if (result != null && result.Elements().Count() > 0)
                {
                    foreach (XElement item in result.Elements())
                    {
                        res.Add(item);
                    }
                }
            }
            return res;
        }
        /// <summary>
        /// Chunks two joined lists under a shared 200-character budget per request, with the item
        /// list filled first and any room left going to the code list. The optional third
        /// placeholder takes _sCalcSeparator when the override is on.
        /// </summary>
        private XElement PartitionGetItemInfo(String longStr1, String longStr2, string cmd, string paramFormat)
        {
            XElement res = new XElement("res");
            int splitN = 200;
            while (longStr1.Length > splitN || longStr2.Length > splitN)
            {
                // lNum is the room left after the item list. For example, 150 item characters and
                // a 500-character code list give lNum 50: all items plus up to 50 characters of
                // codes. An item list of 200 or more gives lNum 0 or less and sends no codes.
                int lNum = splitN - longStr1.Length;
                string arr1 = SubFirstStr(ref longStr1, splitN, _bOverrideSeparator);
                string arr2 = lNum > 0 ? SubFirstStr(ref longStr2, lNum, _bOverrideSeparator) : "";
                String url = String.Format(_sSemURL, _sSLServer, cmd, _bOverrideSeparator ? String.Format(paramFormat, arr1, arr2, _sCalcSeparator) : String.Format(paramFormat, arr1, arr2));
                XElement result = GetXElementBySL(url, "res");
                if (result != null && result.Elements().Count() > 0)
                {
                    foreach (XElement item in result.Elements())
                    {
                        res.Add(item);
                    }
                }
            }
            // The last request sends whatever is left of both lists, once both are no longer than
            // 200 characters.
            if (longStr1.Length > 0 || longStr2.Length > 0)
            {
                String url = String.Format(_sSemURL, _sSLServer, cmd, _bOverrideSeparator ? String.Format(paramFormat, longStr1, longStr2, _sCalcSeparator) : String.Format(paramFormat, longStr1, longStr2));
                XElement result = GetXElementBySL(url, "res");
                if (result != null && result.Elements().Count() > 0)
                {
                    foreach (XElement item in result.Elements())
                    {
                        res.Add(item);
                    }
                }
            }
            return res;
        }
        /// <summary>
        /// Removes and returns the leading part of longStr that fits in cutNum characters, cut at
        /// the last separator inside that window. A string shorter than cutNum is returned whole
        /// and longStr becomes empty.
        /// </summary>
        private string SubFirstStr(ref String longStr, int cutNum, Boolean bNeedOverrideSeparator = false)
        {
            string arr = "";
            if (longStr.Length < cutNum)
            {
                arr = longStr;
                longStr = "";
            }
            else
            {
                string cutStr = longStr.Substring(0, cutNum);
                // The separator setting is checked only when a cut is needed, so short lists never
                // require it.
                if (bNeedOverrideSeparator && String.IsNullOrEmpty(_sCalcSeparator))
                {
                    throw new Exception("Please choose a Calculation View Separator in company level setting.");
                }
                // For example, "AAA_BBB_CCC" with cutNum 6 gives window "AAA_BB" and index 3. It
                // returns "AAA" and leaves "_BBB_CCC", so the rest starts with the separator. If
                // the window holds no separator, index is -1 and Substring throws.
                int index = bNeedOverrideSeparator ? cutStr.LastIndexOf(_sCalcSeparator) : cutStr.LastIndexOf("_");
                arr = longStr.Substring(0, index);
                string remain = longStr.Substring(index);
                longStr = remain;
            }
            return arr;
        }

        /// <summary>
        /// Returns the rows of ifTable whose key child equals value. Rows without that child are
        /// skipped by the null-conditional. The query is deferred, so callers re-evaluate it each
        /// time they enumerate it.
        /// </summary>
        private IEnumerable<XElement> TryGetIteminItemInforTable(XElement ifTable, String key, String value, Boolean errorDup = false)
        {
            const string sMETHOD_NAME = "TryGetIteminItemInforTable()";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);
            IEnumerable<XElement> query = ifTable.Elements().Where(item => value.Equals(item.Element(key)?.Value));
            // Count forces a full evaluation only when duplicates must be rejected. More than one
            // match then throws.
            if (errorDup && query.Count() > 1)
            {
                throw new Exception(String.Format("Error: Duplicate BP Catalog numbers found for {0}.", value));
            }
            return query;
        }
        /// <summary>
        /// Adds needUpdateLot="Y" to a lot line whose treeType attribute is "I", or is "N" with no
        /// BaseLine child. Any other treeType, or none, leaves the line unchanged.
        /// </summary>
        private void MarkComLot(XmlNode line)
        {
            if (line.Attributes.GetNamedItem("treeType") != null && line.Attributes.GetNamedItem("treeType").Value.Equals("I"))
            {
                line.Attributes.SetNamedItem(CreateXmlAttributeNode(line, "needUpdateLot", "Y"));
            }
            else if (line.Attributes.GetNamedItem("treeType") != null && line.Attributes.GetNamedItem("treeType").Value.Equals("N")
                  && line["BaseLine"] == null)
            {
                line.Attributes.SetNamedItem(CreateXmlAttributeNode(line, "needUpdateLot", "Y"));
            }
        }
    }
}
