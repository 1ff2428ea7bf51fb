/*
 * Enriches order-document XML in place with data pulled from the server at _sSLServer and from
 * query routes: item U_ fields and stock figures, pick-list release quantities, base sales-order
 * quantities, package and lot details, and a copied 3PL header field. GetItemUDF drives the item
 * path. GetItemUDFList samples one item to learn the U_ field names, and SplitItemUDFQuery fetches
 * item codes in batches, using ContactFilterArr to build the OData filter. When a URL grows too
 * long, GetRemainItemFields fetches the leftover fields in extra calls. Most methods add child
 * elements to each line or header of the XElement they are given, while QueryDocLots and
 * QueryDocLotsSO assign a new lot element to the caller's reference. The query methods pick a
 * SQL-query, _sXSURL or semantic route from the _useSLForSAPSQL and _useSemantic flags.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Obdalia.Int.Platform.BSPSAPB1SL
{
    public partial class BSPSAPB1SL : BSPPlugin.BSPBasePlugin
    {
        #region ContactFilterArr
        /// <summary>
        /// Builds an OData OR filter of equality tests on key. For example, ("ItemCode", ["A","B"])
        /// gives "ItemCode eq 'A' or ItemCode eq 'B'", and an empty array gives an empty string.
        /// </summary>
        private string ContactFilterArr(string key, string[] values)
        {
            string sMethodName = "ContactFilterArr()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            string query = "";
            // The flag puts " or " only between terms, never before the first one.
            bool bFirstWord = true;
            foreach (string val in values)
            {
                if (!bFirstWord)
                {
                    query += " or ";
                }
                else
                {
                    bFirstWord = false;
                }
                query += String.Format("{0} eq '{1}'", key, val);
            }
            LogMethodEnded(_sCLASS_NAME, sMethodName);
            return query;
        }
        #endregion

		/// <summary>
		/// Adds item U_ fields, stock and packaging values and a computed Available element to each
		/// line whose ItemCode is returned by the Items endpoint.
		/// </summary>
		private void GetItemUDF(ref XElement xLines)
		{
			string sMETHOD_NAME = "GetItemUDF()";
			LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);
			// The U_ names come from one sampled item, and the standard fields are appended so
			// that a single $select pulls both kinds.
			List<string> itemUDFList = GetItemUDFList();
			itemUDFList.Add("QuantityOnStock");
			itemUDFList.Add("QuantityOrderedByCustomers");
			itemUDFList.Add("QuantityOrderedFromVendors");
			itemUDFList.Add("SalesUnitVolume");
			itemUDFList.Add("SalesVolumeUnit");
			itemUDFList.Add("SalesUnit");
			itemUDFList.Add("SalesItemsPerUnit");
			itemUDFList.Add("SalesQtyPerPackUnit");
			itemUDFList.Add("SalesPackagingUnit");
			itemUDFList.Add("PurchaseItemsPerUnit");
			itemUDFList.Add("PurchaseQtyPerPackUnit");
			itemUDFList.Add("PurchasePackagingUnit");
			// Descendants searches at any depth, and Distinct makes each code queried once even
			// when several lines share it.
			var queryItemCodes = xLines.Descendants("ItemCode").Select(x => x.Value).Distinct().ToArray();
			Newtonsoft.Json.Linq.JArray jsonArr = new Newtonsoft.Json.Linq.JArray();
			// The batch size defaults to 20 codes per request. A configured SLItemBatchNum
			// replaces it through int.Parse, which throws on a non-integer value.
			int splitNum = 20;
			if (!string.IsNullOrEmpty(_oConfigSettings.GetValue("SLItemBatchNum")))
			{
				splitNum = int.Parse(_oConfigSettings.GetValue("SLItemBatchNum"));
			}
			// The loop ends only because SplitItemUDFQuery removes each batch from the array
			// through ref. For example, 45 codes with a batch of 20 make three passes of 20, 20
			// and 5.
			while (queryItemCodes != null && queryItemCodes.Count() != 0)
			{
				// JArray.Merge with default settings concatenates, so jsonArr collects the item
				// objects of every batch.
				jsonArr.Merge(SplitItemUDFQuery(ref queryItemCodes, itemUDFList, splitNum));
			}
			foreach (XElement line in xLines.Elements())
			{
				var itemCode = line.Element("ItemCode").Value;
				// Only the first object with this ItemCode is used. A line whose code was not
				// returned gets no added fields and no Available element.
				var item = jsonArr.Where(xi => xi["ItemCode"].ToString().Equals(itemCode)).Select(xi => xi as Newtonsoft.Json.Linq.JObject).FirstOrDefault();
				if (item != null)
				{
					// These hold QuantityOnStock, QuantityOrderedFromVendors and
					// QuantityOrderedByCustomers respectively, and each stays 0 when the item
					// lacks that property.
					double stockUOMSalesFactor = 0d;
					double stockUOMPurchaseFactor = 0d;
					double stockUOMBOMFactor = 0d;
					foreach (var p in item.Properties().Select(p => p.Name).ToList())
					{
						// U_ properties keep their own name as the element name. The mapped
						// standard properties below are renamed to the target element names.
						if (p.ToString().StartsWith("U_"))
						{
							line.Add(new XElement(p, item[p].ToString()));
						}
						else if (p.ToString().Equals("QuantityOnStock"))
						{
							XElement xNew = new XElement("InStock");
							xNew.Value = item[p].ToString();
							stockUOMSalesFactor = double.Parse(item[p].ToString());
							line.Add(xNew);
						}
						else if (p.ToString().Equals("QuantityOrderedByCustomers"))
						{
							XElement xNew = new XElement("Committed");
							xNew.Value = item[p].ToString();
							stockUOMBOMFactor = double.Parse(item[p].ToString());
							line.Add(xNew);
						}
						else if (p.ToString().Equals("QuantityOrderedFromVendors"))
						{
							XElement xNew = new XElement("Ordered");
							xNew.Value = item[p].ToString();
							stockUOMPurchaseFactor = double.Parse(item[p].ToString());
							line.Add(xNew);
						}

						else if (p.ToString().Equals("SalesItemsPerUnit"))
						{
							XElement xNew = new XElement("SalPackUn");
							xNew.Value = item[p].ToString();
							line.Add(xNew);
						}
						else if (p.ToString().Equals("SalesPackagingUnit"))
						{
							XElement xNew = new XElement("SalPackMsr");
							xNew.Value = item[p].ToString();
							line.Add(xNew);
						}
						else if (p.ToString().Equals("SalesQtyPerPackUnit"))
						{
							XElement xNew = new XElement("NumInSale");
							xNew.Value = item[p].ToString();
							line.Add(xNew);
						}
						else if (p.ToString().Equals("PurchaseItemsPerUnit"))
						{
							XElement xNew = new XElement("PurPackUn");
							xNew.Value = item[p].ToString();
							line.Add(xNew);
						}
						else if (p.ToString().Equals("PurchasePackagingUnit"))
						{
							XElement xNew = new XElement("PurPackMsr");
							xNew.Value = item[p].ToString();
							line.Add(xNew);
						}
						else if (p.ToString().Equals("PurchaseQtyPerPackUnit"))
						{
							XElement xNew = new XElement("NumInBuy");
							xNew.Value = item[p].ToString();
							line.Add(xNew);
						}
					}

					var Available = new XElement("Available");
					// Available is InStock plus Ordered minus Committed. For example, 10 on stock,
					// 5 ordered from vendors and 3 ordered by customers give 12.
					Available.Value = (stockUOMSalesFactor + stockUOMPurchaseFactor - stockUOMBOMFactor).ToString();
					line.Add(Available);
				}
			}
			LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
		}

		/// <summary>
		/// Fetches one batch of at most splitNum codes, then replaces itmCodeArr with the codes not
		/// yet fetched. It returns one JSON object per item, carrying every requested field.
		/// </summary>
		private Newtonsoft.Json.Linq.JArray SplitItemUDFQuery(ref string[] itmCodeArr, List<string> udfList, int splitNum)
		{
			string sMETHOD_NAME = "SplitItemQuery()";
			LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);
			// Placeholder {0} receives the filter and {1} the select list, although {1} appears
			// first in the URL.
			string cmd = "https://" + this._sSLServer + "/b1s/v1/Items?$select={1}&$filter={0}";
			string filter = "";
			string selectStm = "ItemCode," + string.Join(",", udfList);
			var subItemArr = itmCodeArr.Take(splitNum).ToArray();
			filter = ContactFilterArr("ItemCode", subItemArr);
			Newtonsoft.Json.Linq.JArray itemArr = new Newtonsoft.Json.Linq.JArray();
			// When the full URL stays under 2000 characters, one request carries every field.
			if (string.Format(cmd, filter, selectStm).Length < 2000)
			{
				itemArr = this.GetJArrayBySL(string.Format(cmd, filter, selectStm));
			}
            else
            {
				var commDict = new List<string>();
				udfList = new List<string>(udfList);
				// The base length counts the template with its placeholders and leaves out the
				// "ItemCode," prefix, so the 2000 test is an estimate.
				int iItemCodeLength = ((cmd + filter).Length);
				var sLength = string.Empty;
				foreach (string udf in udfList)
				{
					sLength = sLength + udf + ",";
					// The first field that would push the length past the limit stops the loop,
					// and every later field is left for GetRemainItemFields.
					if ((sLength.Length + iItemCodeLength) >= 2000)
                    {
						break;
					}
                    else
                    {
						commDict.Add(udf);
					}					
				}
				selectStm = "ItemCode," + string.Join(",", commDict);
				itemArr = this.GetJArrayBySL(string.Format(cmd, filter, selectStm));
				// Fields already fetched are removed from a copy of udfList, so every batch
				// still selects the full field list.
				commDict.ForEach(e =>
				{
					udfList.Remove(e);
				});
				// GetRemainItemFields writes the leftover fields into the objects already in
				// itemArr, so the caller gets complete items.
				this.GetRemainItemFields(itemArr, selectStm, udfList, iItemCodeLength, cmd, filter);
			}
			// Except removes this batch, and because the codes are already distinct nothing else
			// is dropped.
			itmCodeArr = itmCodeArr.Except(subItemArr).ToArray();
			LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
			return itemArr;
		}

		/// <summary>
		/// Requests leftover fields in groups kept under 1000 characters. It copies each returned
		/// property onto the itemArr object with the same ItemCode and ignores items absent from
		/// itemArr.
		/// </summary>
		private void GetRemainItemFields(Newtonsoft.Json.Linq.JArray itemArr, string selectStm, List<string> udfList, int iCommonLength, string cmd, string filter)
        {
			// This loop ends because each pass removes at least one field, even when that
			// field alone breaks the limit.
			while (udfList.Count > 0)
				{
				List<string> subUDFs = new List<string>();
				var sLength = string.Empty;
				foreach (string udf in udfList)
				{
					sLength = sLength + udf + ",";
					if ((sLength.Length + iCommonLength) >= 1000)
                    {
						break;
					}
                    else
                    {
						subUDFs.Add(udf);
					}
				}
				// When even the first field exceeds the limit, it is requested alone.
				if (subUDFs.Count == 0)
				{
					subUDFs.Add(udfList[0]);
				}
				Newtonsoft.Json.Linq.JArray subItemArr = new Newtonsoft.Json.Linq.JArray();
				selectStm = "ItemCode," + string.Join(",", subUDFs);
				subItemArr = this.GetJArrayBySL(string.Format(cmd, filter, selectStm));
				subUDFs.ForEach(e =>
				{
					udfList.Remove(e);
				});
				// The returned properties overwrite same-named keys. ItemCode is rewritten with
				// its identical value.
				foreach (Newtonsoft.Json.Linq.JObject iObj in itemArr)
				{
					string sItemCode = iObj["ItemCode"].ToString();
					var newItemObj = subItemArr.Where(e => e["ItemCode"].ToString() == sItemCode).FirstOrDefault() as Newtonsoft.Json.Linq.JObject;
					if (newItemObj != null)
					{
						foreach (var ele in newItemObj)
						{
							iObj[ele.Key] = ele.Value;
						}
					}
				}
			}
		}

		/// <summary>
		/// Copies PickDate and the pick list's key (AbsId) from the pick list onto every header
		/// value. Each line gets the pick list's key (AbsEntry), the key again as PickListIdNumber
		/// when a pick-list row's OrderRowID and OrderEntry match the line's LineNum and DocEntry
		/// (empty otherwise), and that row's ReleasedQuantity.
		/// </summary>
		private void GetRelQtyForPickTicket(ref XElement xLines, ref XElement xHeader, string sPickTicket)
        {
			string sMETHOD_NAME = "GetRelQtyForPickTicket()";
			LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);
			string cmd = "https://" + _sSLServer + "/b1s/v1/PickLists({0})";
			XElement xPickList = GetXElementBySL(string.Format(cmd, sPickTicket), "PickList");
			// The same Absoluteentry value becomes AbsId on the headers and AbsEntry on the lines.
			string sAbsEntry = xPickList.Element("Absoluteentry").Value;
			// PickDate already has a parent, so each Add copies it into the header. A missing
			// PickDate yields null, which Add ignores.
			xHeader.Elements("value").ToList().ForEach(x => x.Add(xPickList.Element("PickDate"), new XElement("AbsId", sAbsEntry)));
			foreach (XElement line in xLines.Elements())
			{
				string lineNum = line.Element("LineNum").Value;
				string orderEntry = line.Element("DocEntry").Value;
				// The match is plain string equality, so the values must have identical text, such
				// as "1" and "1".
				XElement xPickListLine = xPickList.Elements("PickListsLines").Where(xi => xi.Element("OrderRowID").Value.Equals(lineNum) && xi.Element("OrderEntry").Value.Equals(orderEntry)).FirstOrDefault();
				line.Add(new XElement("AbsEntry", sAbsEntry), new XElement("PickListIdNumber", xPickListLine != null ? sAbsEntry : string.Empty));
				if (xPickListLine != null)
				{
					// Only the first ReleasedQuantity child is taken, and it is copied because it
					// still belongs to the pick list.
					foreach (XElement xQty in xPickListLine.Elements())
					{
						if (xQty.Name.ToString().Equals("ReleasedQuantity"))
						{
							line.Add(xQty);
							break;
						}
					}
				}
			}
			LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
		}

		/// <summary>
		/// Reads the first item from Items?$top=1 and returns its property names that start with
		/// U_. If no item exists, the list is empty.
		/// </summary>
		private List<string> GetItemUDFList()
		{
			var urlCommand = "https://" + _sSLServer + "/b1s/v1/Items?$top=1";
			var _requestObj = this.CallSLApiGetJObj(urlCommand, null, "GET");
            List<String> returnList = new List<String>();
            if (_requestObj["value"].First != null)
            {
                foreach (var v in _requestObj["value"].First.Children())
                {
                    Newtonsoft.Json.Linq.JProperty p = (Newtonsoft.Json.Linq.JProperty)v;
                    if (p.Name.StartsWith("U_"))
                    {
                        returnList.Add(p.Name);
                    }
                }
            }
            return returnList;
		}

        /// <summary>
        /// Splits every DocumentPackages node under the document's value nodes into a header list
        /// and a detail list, stamping each element with its document's DocEntry.
        /// </summary>
        private void QueryDocPackages(List<String> lstTxnIds, ImportTxnInfo txnInfo, List<TxnHeader> lstHeaders,
            ref XElement xPackageHeader, ref XElement xPackageDetail, XmlDocument doc)
        {
            const string sMETHOD_NAME = "QueryDocPackages()";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);

			if (!lstTxnIds.Any())
			{
				LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
				return;
			}

            try
            {
                // Every value node in the document is scanned, and each one's first DocEntry
                // descendant tags all of its packages.
                var xmlNodeList = doc.SelectNodes("//value");
                foreach (XmlNode o in xmlNodeList)
                {
                    string sDocEntry = o.SelectSingleNode("descendant::DocEntry").InnerText;
                    XmlNodeList docPackages = o.SelectNodes("descendant::DocumentPackages");

                    // The containers are created only when the caller passed null, so existing
                    // contents are kept and appended to.
                    if (xPackageHeader == null)
                    { xPackageHeader = new XElement("PackageHeaders"); }

                    if (xPackageDetail == null)
                    { xPackageDetail = new XElement("PackageDetail"); }

                    foreach (XmlNode node in docPackages)
                    {
                        // The node is loaded as a separate copy, so removing its item children
                        // below leaves the source document intact for the item query at the next
                        // step.
                        XElement xLoad_Pkg = XElement.Load(new XmlNodeReader(node));

                        // **Add DocEntry
                        xLoad_Pkg.Add(new XElement("DocEntry", sDocEntry));
                        // DocEntry and InitialEntry carry the same value on both headers and
                        // details.
                        xLoad_Pkg.Add(new XElement("InitialEntry", sDocEntry));

                        //Strip off all Package Detail info
                        var xv_PkgDetail = xLoad_Pkg.Elements("DocumentPackageItems");
                        // Elements matches direct children only, so the header copy keeps
                        // everything except its immediate item list.
                        xv_PkgDetail.Remove();

                        //Add Package
                        xPackageHeader.Add(xLoad_Pkg);
                        // Items are read from the original XmlNode, which still has them after the
                        // copy was stripped.
                        var itemNodeArr = node.SelectNodes("descendant::DocumentPackageItems");
                        foreach (XmlNode itemNode in itemNodeArr)
                        {
                            XElement xLoad_PkgDetail = XElement.Load(new XmlNodeReader(itemNode));
                            xLoad_PkgDetail.Add(new XElement("DocEntry", sDocEntry));
                            xLoad_PkgDetail.Add(new XElement("InitialEntry", sDocEntry));
                            xPackageDetail.Add(xLoad_PkgDetail);
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }

            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
        }

        /// <summary>
        /// Adds an OrderedQuantity element to every line. It holds the base sales-order line's
        /// Quantity when found and is empty otherwise.
        /// </summary>
        private void QueryBaseDocs(ref XElement xLines)
        {
            const string sMETHOD_NAME = "QueryBaseDocs()";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);

			if (xLines != null)
			{

				// Only lines based on a sales order contribute base entries, and duplicates are
				// removed.
				var lstBaseEntry = xLines.Elements()
					.Where(line => line.Element("BaseType").Value == SAPConst.OBJECT_TYPE_SALESORDER.ToString())
					.Select(line => line.Element("BaseEntry").Value).ToList().Distinct().ToList();


				// The underscore-joined list feeds the _sXSURL and semantic routes. For example,
				// entries 101 and 205 give "101_205".
				var sBaseEntries = string.Join("_", lstBaseEntry);

				if (lstBaseEntry.Any())
				{

					string sSLQUERY = null;

					XElement xBaseDocs = null;
					// The SQL-query route runs TRCGetBaseDocLine once per entry and gathers every
					// returned row under one baseLine element.
					if (_useSLForSAPSQL)
					{
						xBaseDocs = new XElement("baseLine");

						foreach (string entry in lstBaseEntry)
						{
							var reqObj = new Newtonsoft.Json.Linq.JObject();
							var reqParam = new Newtonsoft.Json.Linq.JProperty("ParamList", "docEntry='" + entry + "'");
							reqObj.Add(reqParam);
							var queryObj = this.ExecuteSQLQuery("TRCGetBaseDocLine", reqObj.ToString());
							var baseLineXEle = this.GetSQLQueryXElementByJO(queryObj, "baseLine");
							if (baseLineXEle != null && baseLineXEle.Elements().Count() > 0)
							{
								foreach (var ele in baseLineXEle.Elements())
								{
									xBaseDocs.Add(ele);
								}
							}
						}
					}
					else if (!_useSemantic)
					{
						sSLQUERY = this._sXSURL + "GetBLParm(IDArr='{0}')/Results?$format=json";
						sSLQUERY = string.Format(sSLQUERY, sBaseEntries);
						xBaseDocs = GetXElementByXS(sSLQUERY, "baseLine");
					}
					else
					{
						// _sSemURL is filled with the server, the query name and the IDArr
						// parameter.
						sSLQUERY = string.Format(this._sSemURL, this._sSLServer, "GetBaseDocLine", string.Format("IDArr = '{0}'", sBaseEntries));
						xBaseDocs = GetXElementBySL(sSLQUERY, "baseLine");
					}


					foreach (XElement line in xLines.Elements())
					{
						// The base row's DocEntry passes through RemoveSuffix before being
						// compared, and the row must also match the line's BaseLine against its
						// LineNum.
						var sQty = xBaseDocs.Elements()
										.Where(baseLine => line.Element("BaseType").Value == SAPConst.OBJECT_TYPE_SALESORDER.ToString() &&
														   line.Element("BaseEntry").Value == RemoveSuffix(baseLine.Element("DocEntry").Value) &&
														   line.Element("BaseLine").Value == baseLine.Element("LineNum").Value)
										.Select(baseLine => baseLine.Element("Quantity").Value).FirstOrDefault();

						// Without a match sQty is null, and XElement then creates an empty
						// OrderedQuantity element, so every line still receives one.
						line.Add(new XElement("OrderedQuantity", sQty));

					}
				}
			}

			LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);

		}

		/// <summary>
		/// Assigns to xItemLot the lot rows for the given documents. When PullSerialNumberUDF is
		/// set, it also appends U_ fields from the serial and batch detail records.
		/// </summary>
		private void QueryDocLots(List<String> lstTxnIds, ref XElement xItemLot)
        {
            const string sMETHOD_NAME = "QueryDocLots()";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);

			if (!lstTxnIds.Any())
			{
				LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
				return;
			}

            string cmd = null;
            if (_useSLForSAPSQL)
			{
				// A new element replaces whatever the caller passed, and each per-document SQL
				// result is appended to it.
				xItemLot = new XElement("Lot");
				foreach (string entry in lstTxnIds)
				{
					var reqObj = new Newtonsoft.Json.Linq.JObject();
					var reqParam = new Newtonsoft.Json.Linq.JProperty("ParamList", "docEntry='" + entry + "'");
					reqObj.Add(reqParam);
					var queryObj = this.ExecuteSQLQuery("TRCGetLotDelivery", reqObj.ToString());
					var lotXEle = this.GetSQLQueryXElementByJO(queryObj, "Lot");
					if (lotXEle != null && lotXEle.Elements().Count() > 0)
					{
						foreach (var ele in lotXEle.Elements())
						{
							xItemLot.Add(ele);
						}
					}
				}
			}
			else if (!_useSemantic)
			{
				cmd = this._sXSURL + "GetLotDelParm(IDArr='{0}')/Results?$format=json";
				cmd = string.Format(cmd, string.Join("_", lstTxnIds));
				xItemLot = GetXElementByXS(cmd, "Lot");
			}
			else
			{
				cmd = string.Format(this._sSemURL, this._sSLServer, "GetLotDelivery", string.Format("IDArr='{0}'", string.Join("_", lstTxnIds)));
				xItemLot = GetXElementBySL(cmd, "Lot");
			}

			// The partner-level setting is passed to the PullSerialNumberUDF lookup as its third
			// argument.
			var blnPullUDF = _oConfigSettings.GetBoolValue("UsePartnerLevelSettings", false);
			if (_oConfigSettings.GetBoolValue("PullSerialNumberUDF", false, blnPullUDF))
            {
				// These select non-empty SerialNumber and BatchNumber values from the children of
				// each lot row. They are evaluated again at each use.
				var serialNoArr = xItemLot.Elements().Elements("SerialNumber").Select(e => e.Value.ToString()).Where(e => !string.IsNullOrEmpty(e));
				var batchNumArr = xItemLot.Elements().Elements("BatchNumber").Select(e => e.Value.ToString()).Where(e => !string.IsNullOrEmpty(e));
				XElement SerialDetail = null;
				XElement BatchDetail = null;
				if (serialNoArr.Any())
                {
					string uriString = "https://" + this._sSLServer + "/b1s/v1/SerialNumberDetails";
					string filter = string.Empty;
                    foreach (var serialNo in serialNoArr)
                    {
						if (string.IsNullOrEmpty(filter))
						{
							// Single quotes are doubled as OData string literals require. For
							// example, serials A1 and B'2 give "?$filter=(SerialNumber eq 'A1') or
							// (SerialNumber eq 'B''2')".
							filter = string.Format("?$filter=(SerialNumber eq '{0}')", serialNo.Replace("'", "''"));
						}
                        else
                        {
							filter += string.Format(" or (SerialNumber eq '{0}')", serialNo.Replace("'", "''"));
						}
					}
					var cmdSN = string.Format("{0}/{1}", uriString, string.Format(filter));
					SerialDetail = GetXElementBySL(cmdSN, "Lot");
				}
				if (batchNumArr.Any())
				{
					string uriString = "https://" + this._sSLServer + "/b1s/v1/BatchNumberDetails";
					string filter = string.Empty;
					foreach (var serialNo in batchNumArr)
					{
						if (string.IsNullOrEmpty(filter))
						{
							filter = string.Format("?$filter=(Batch eq '{0}')", serialNo.Replace("'", "''"));
						}
						else
						{
							filter += string.Format(" or (Batch eq '{0}')", serialNo.Replace("'", "''"));
						}
					}
					var cmdBatch = string.Format("{0}/{1}", uriString, string.Format(filter));
					BatchDetail = GetXElementBySL(cmdBatch, "Lot");
				}
				// Each lot row receives the children whose names contain U_ from the first detail
				// record with the same serial or batch. Those children are copied because they
				// still belong to the detail element.
				foreach (var ele in xItemLot.Elements())
                {
					var serailNumber = ele.Element("SerialNumber") == null ? string.Empty : ele.Element("SerialNumber").Value.ToString();
					var BatchNumber = ele.Element("BatchNumber") == null ? string.Empty : ele.Element("BatchNumber").Value.ToString();
					if (!string.IsNullOrEmpty(serailNumber))
                    {
						var eleCollection = SerialDetail.Elements().Where(s => s.Element("SerialNumber").Value.ToString() == serailNumber).FirstOrDefault().Elements().Where(x => x.Name.ToString().Contains("U_"));
						ele.Add(eleCollection);
                    }
					if (!string.IsNullOrEmpty(BatchNumber))
					{
						var eleCollection = BatchDetail.Elements().Where(s => s.Element("Batch").Value.ToString() == BatchNumber).FirstOrDefault().Elements().Where(x => x.Name.ToString().Contains("U_"));
						ele.Add(eleCollection);
					}
				}
			}

			LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
		}

		/// <summary>
		/// In SQL mode, only lots from the newest inventory log entry per document line are taken. Rows
		/// with zero allocated quantity are skipped.
		/// </summary>
		private void QueryDocLotsSO(List<String> lstTxnIds, ref XElement xItemLot)
		{
			const string sMETHOD_NAME = "QueryDocLotsSO()";
			LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);

            if (!lstTxnIds.Any())
            {
                LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
                return;
            }

            string cmd = null;
			// Only this route applies the newest-log-entry and zero-quantity rules. The other two
			// routes return rows as the endpoint sends them.
			if (_useSLForSAPSQL)
			{
				xItemLot = new XElement("Lot");
				foreach (string entry in lstTxnIds)
				{
					var reqObj = new Newtonsoft.Json.Linq.JObject();
					var reqParam = new Newtonsoft.Json.Linq.JProperty("ParamList", "docEntry='" + entry + "'");
					reqObj.Add(reqParam);
					var queryObj = this.ExecuteSQLQuery("TRCGetMaxITLEntry", reqObj.ToString());
					var xMaxLogEntry = this.GetSQLQueryXElementByJO(queryObj, "OITL");
					if (xMaxLogEntry != null)
					foreach (var xLogEntry in xMaxLogEntry.Elements("value"))
					{
						var logEntry = xLogEntry.Element("LogEntry").Value.ToString();
						reqObj = new Newtonsoft.Json.Linq.JObject();
						// Both parameters travel in one ParamList string, joined by '&'.
						reqParam = new Newtonsoft.Json.Linq.JProperty("ParamList", "docEntry='" + entry + "'&logEntry='" + logEntry + "'");
						reqObj.Add(reqParam);
						queryObj = this.ExecuteSQLQuery("TRCGetSOLot", reqObj.ToString());
						var lotXEle = this.GetSQLQueryXElementByJO(queryObj, "Lot");
						if (lotXEle != null && lotXEle.Elements().Count() > 0)
						{
							foreach (var ele in lotXEle.Elements())
							{
								// Decimal.Parse throws when AllocQty is not numeric.
								if (Decimal.Parse(ele.Element("AllocQty").Value) != Decimal.Zero)
								{
									xItemLot.Add(ele);
								}
							}
						}
					}
				}
			}
			else if (!_useSemantic)
			{
				cmd = this._sXSURL + "GetLotParm(IDArr='{0}')/Results?$format=json";
				cmd = string.Format(cmd, string.Join("_", lstTxnIds));
				xItemLot = GetXElementByXS(cmd, "Lot");
			}
			else
			{
				cmd = string.Format(this._sSemURL, this._sSLServer, "GetLot", string.Format("IDArr='{0}'", string.Join("_", lstTxnIds)));
				xItemLot = GetXElementBySL(cmd, "Lot");
			}

			LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
		}

		/// <summary>
		/// Copies the header field named by TPLFiled into U_TRC_3PL on each header where it exists.
		/// When the target is missing, it is added to the header.
		/// </summary>
		private void Replace3PL(ref XElement xHeader)
		{
			string sMETHOD_NAME = "Replace3PL()";
			LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);
			// An empty setting makes the check below fail for every header, so no header changes.
			string sField = _oConfigSettings.GetValue("TPLFiled", "U_TRC_3PL", false);
			foreach (XElement xValue in xHeader.Elements("value"))
			{
				if (!string.IsNullOrEmpty(sField) && xValue.Element(sField) != null)
				{
					if (xValue.Element("U_TRC_3PL") != null)
					{
						xValue.Element("U_TRC_3PL").Value = xValue.Element(sField).Value;
					}
					else
					{
						xValue.Add(new XElement("U_TRC_3PL", xValue.Element(sField).Value));
					}
				}
			}
			LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
		}
	}
}
