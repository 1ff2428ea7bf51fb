using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using Obdalia.Int.Platform.BSPPlugin;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Xml;
using System.IO;
using System.Threading.Tasks;

namespace Obdalia.Int.Platform.BSPSAPB1SL
{
    public partial class BSPSAPB1SL : BSPBasePlugin
    {
        #region private methods

        /// <summary>
        /// Get the item's Item UDF data and Business Partner's catalog num data,
        /// get the Price Lists data that the system is configured to retrieve from, if given the XElement of fetched items.
        /// </summary>
        /// <param name="xItems">
        /// The item we fetched from _ds. (it is filtered by DateFrom and UDF merch filtering)
        /// </param>
        /// <param name="lstItemUDFData"></param>
        /// <param name="lstBPCatalogData"></param>
        /// <param name="lstPriceListData"></param>
        private void GetAdditionalItemAndPricingData(ref XElement xItems,
            ref List<XElement> lstItemUDFData, 
            ref List<XElement> lstBPCatalogData,
            ref List<XElement> lstPriceListData,
            string sHighLevelItemQueryFilter = null)
        {
            string sMethodName = "GetAdditionalItemAndPricingData()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            XElement _items = new XElement("Items"); 
            XElement xBPCatalogNumbersData = new XElement("BPCatalogNumbers");
            XElement xPriceListData = new XElement("PriceLists");
            
            //sales layer query url
            string sSLQueryUrl = @"https://" + _sSLServer + @"/b1s/v1/Items?";
            string sBPCatalogQueryUrl = _bOverrideSeparator ? "GetItemByBPCatNew" : "GetItemByBPCat";
            
            //b1 url for query the priceLists
            string sPriceListsQueryUrl = @"https://" + _sSLServer + @"/b1s/v1/PriceLists?$select=PriceListNo,PriceListName";
            
            //the strings in the _sPriceList that we get from the config
            List<string> lstPriceLists = new List<string>();
            
            //list to stores the price lists names that we need
            List<string> lstPriceListsNamesInNeed = new List<string>();

            //list to stores the unique itemIDs from the _ds
            List<string> lstItemIDs = new List<string>();

            //list to stores the fetched items that we need, store there so that we can get only one time
            List<XElement> lstXItems = new List<XElement>();

            // These are reset before the try block, so callers always get non-null, empty lists on
            // early return or when a NullReferenceException is caught.
            lstItemUDFData = new List<XElement>();
            lstBPCatalogData = new List<XElement>();
            lstPriceListData = new List<XElement>();
            
            try
            {
                // This returns for a null or empty xItems. The out lists have already been reset
                // to empty, and LogMethodEnded is skipped.
                if (!(xItems?.Elements().Count() > 0))
                {  
                    return;
                }

                xItems.Elements().ToList().ForEach(i => lstItemIDs.Add(i.Element("ItemCode").Value));
                
                // The codes are made distinct so each item is queried only once for catalog
                // numbers, and so the last-item check below fires exactly once.
                lstItemIDs = lstItemIDs.Distinct().ToList();

                lstXItems = xItems.Elements().ToList();
                
                LogTrace("Query on additional data");

                string sItemQueryFilter = sHighLevelItemQueryFilter;

                //query the SL for the items getting item code
                //if manually adding item master data to LPR report, sItemQueryFilter will be null
                if (!(String.IsNullOrEmpty(sItemQueryFilter)))
                {
                    sItemQueryFilter += @"&$select=ItemCode," + string.Join(",", GetItemUDFList());
                }
                else
                {
                    sItemQueryFilter = @"$select=ItemCode,ItemBarCodeCollection,ItemPrices,ItemWarehouseInfoCollection," + string.Join(",", GetItemUDFList());
                }
                _items = GetXElementBySL(sSLQueryUrl + sItemQueryFilter, "Items");

                //query the SL for the priceLists
                xPriceListData = GetXElementBySL(sPriceListsQueryUrl, "PriceLists");

                /* get the PriceLists that the user setup,
                 * if no priceLists are setup, it means we will pull data from
                 * all the priceLists in the SL:
                 */
                if (!String.IsNullOrEmpty(_sPriceLists))
                {
                                                             
                    lstPriceLists = _sPriceLists.Split(';')
                                                .Where(e => !string.IsNullOrEmpty(e.Trim()))
                                                .Select(e => e.Trim())
                                                .ToList();

                    /* if user entered special price
                     * we can only get special data from UDF, not from SL if we dont have semantic layer
                     * so need to extract special price from the PriceLists and store it
                     * we won't store it as priceLists
                     */
                    string sSpecialPrice = lstPriceLists.Where(e => e.ToUpper().Replace(" ", "") == "SPECIALPRICE").Select(e => e).FirstOrDefault();

                    if (!String.IsNullOrEmpty(sSpecialPrice))
                    {
                        _bPullSpecialPrice = true;
                        lstPriceLists.Remove(sSpecialPrice);
                    }
 
                    // Names are upper-cased on both sides so configured names match B1 price list
                    // names regardless of case. Configured names that B1 does not return are
                    // dropped silently.
                    List<string> lstPriceListsNamesAfterQuery = xPriceListData.Elements()?.Select(p => p.Element("PriceListName").Value.ToUpper()).ToList();

                    lstPriceLists.ForEach(p =>
                    {
                        //store the priceLists we need to get the data from
                        if (lstPriceListsNamesAfterQuery.Contains(p.ToUpper()))
                        {
                            //priceListsnames are case in-sensitive
                            lstPriceListsNamesInNeed.Add(p.ToUpper());
                        }
                    });

                    //pass the needed priceListdata as the input variable
                    lstPriceListData = xPriceListData.Elements()?.Where(p => lstPriceListsNamesInNeed.Contains(p.Element("PriceListName").Value.ToUpper()))?.ToList();
                }
                else
                {
                    //assign all the priceLists data if user doesn't specify
                    lstPriceListData = xPriceListData.Elements()?.ToList();
                };
                
                string sQueryFilter = string.Empty;

                lstItemIDs.ForEach(i =>
                {
                    if (_useSLForSAPSQL)
                    {
                        // Single quotes are doubled so an item code containing a quote stays
                        // inside the quoted SQL parameter.
                        var JO = new JObject { new JProperty("ParamList", "code='" + i.Replace("'", "''") + "'") };
                        JObject jxBPCatalogNumbersData = ExecuteSQLQuery("TRCGetItemByBPCatNew", JO.ToString());

                        var xBPCatalogNumbers = GetSQLQueryXElementByJO(jxBPCatalogNumbersData, "BPCatalogNumbers");   

                        if(xBPCatalogNumbers != null && xBPCatalogNumbers.Elements().Count() > 0)
                        {
                            foreach(XElement x in xBPCatalogNumbers.Elements())
                            {
                                xBPCatalogNumbersData.Add(x);
                            }
                        }               
                    }
                    else
                    {
                        // The separator goes only between codes, never before the first one. The
                        // separator used here must match the Separator parameter sent in the query
                        // below.
                        if (!string.IsNullOrEmpty(sQueryFilter))
                        {
                            sQueryFilter += _bOverrideSeparator ? _sCalcSeparator : "_";
                        }

                        if (!_useSemantic)
                        {
                            sQueryFilter += EscapeCharacter(i);
                        }
                        else
                        {
                            sQueryFilter += EscapeCharacter(i, true);
                        }

                        //if we have more then 200 items or reach at the last item to query
                        if (sQueryFilter.Length >= 200 || lstItemIDs.IndexOf(i) == lstItemIDs.Count() - 1)
                        {                
                            XElement xBPCatalogNumbers = new XElement("BPCatalogNumbers");

                            if (_bOverrideSeparator)
                            {
                                if (!_useSemantic)
                                {
                                    sBPCatalogQueryUrl = _sXSURL + sBPCatalogQueryUrl + "Parm(codeArr='" + sQueryFilter + "',Separator='" + _sCalcSeparator + "')/Results?$format=json";
                                    //get data from XS query:
                                    xBPCatalogNumbers = GetXElementByXS(sBPCatalogQueryUrl, "BPCatalogNumbers");
                                }
                                else 
                                {
                                    sBPCatalogQueryUrl = String.Format(_sSemURL, _sSLServer, sBPCatalogQueryUrl, ("codeArr='" + sQueryFilter + "',Separator='" + _sCalcSeparator + "'"));
                                    //get data from SL query:
                                    xBPCatalogNumbers = GetXElementBySL(sBPCatalogQueryUrl, "BPCatalogNumbers"); 
                                }
                            }
                            else
                            {
                                if (!_useSemantic)
                                {
                                    sBPCatalogQueryUrl = _sXSURL + sBPCatalogQueryUrl + "Parm(codeArr='" + sQueryFilter + "')/Results?$format=json";
                                    //get data from XS query:
                                    xBPCatalogNumbers = GetXElementByXS(sBPCatalogQueryUrl, "BPCatalogNumbers");
                                }
                                else
                                {
                                    sBPCatalogQueryUrl = String.Format(_sSemURL, _sSLServer, sBPCatalogQueryUrl, ("codeArr='" + sQueryFilter + "'"));
                                    //get data from sales layer:
                                    xBPCatalogNumbers = GetXElementBySL(sBPCatalogQueryUrl, "BPCatalogNumbers");
                                }
                            }

                            xBPCatalogNumbersData.Add(xBPCatalogNumbers.Elements());

                            sQueryFilter = string.Empty;

                            // The URL is rebuilt by appending to this base name. It must be reset
                            // after each batch, or the next batch would append to the previous
                            // full URL.
                            sBPCatalogQueryUrl = _bOverrideSeparator ? "GetItemByBPCatNew" : "GetItemByBPCat";
                        }
                    }
                });

                LogTrace("Query on additional data end");
                
                //if some data is found in SL:
                if (lstXItems != null && lstXItems != null && lstXItems.Count() > 0)
                {   
                    LogTrace(string.Format("lstXItems's records count: {0}", lstXItems?.Count()));

                    // Results are handed out only when xItems had entries. Otherwise the lists
                    // stay empty even if queries returned data.
                    lstBPCatalogData = xBPCatalogNumbersData?.Elements()?.ToList();

                    lstItemUDFData = _items?.Elements()?.ToList();
                }
        
            }
            catch(NullReferenceException nre)
            {
                LogTrace("Error: Cannot find some of the data in the DB. " 
                                        + nre.Message);
            }
            catch(Exception e)
            {
                throw e; 
            }

            LogMethodEnded(_sCLASS_NAME, sMethodName);
            return;
        }

        /// <summary>
        /// bring the rest of the info inside the item XElement
        /// </summary>
        /// <param name="item"></param>
        /// <param name="xBPCatalogNumbersData"></param>
        /// <param name="xItemData"></param>
        /// <param name="xPriceListsData"></param>
        /// <returns></returns>
        private XElement ProcessAdditionalItemAndPricingDataXML(    XElement item, 
                                                                    XElement xBPCatalogNumbersData,
                                                                    XElement xItemData,
                                                                    XElement xPriceListsData,
                                                                    List<string> lstPriceListsNamesInNeed)
        {
            string sItemCode = item.Element("ItemCode").Value;
            
            // Barcodes and prices are merged only for this inventory type. BP catalog numbers are
            // added for every type.
            if (_sInventoryType == "Inventory Report")
            {
                /// Get Item and Pricing Data from _items
                XElement xItem = xItemData.Elements().Where(x => x.Descendants("ItemCode").Where(p => p.Value == sItemCode).Any()).FirstOrDefault();


                if (xItem == null)
                {
                    return item;
                }

                if (xItem != null)
                {
                    xItem.Elements()?.ToList().ForEach(i => item.Add(i));
                }

                /// Barcode
                XElement xBarCodes = new XElement("BarCodes");
                item.Add(xBarCodes);

                // ItemBarCodeCollection is a direct child of the item returned by the service
                // layer. Each entry must have a Barcode child, or .Value throws.
                xItem?.Elements("ItemBarCodeCollection")?.ToList().ForEach(i =>
                {
                    xBarCodes.Add(new XElement("BarCode",
                                                new XElement("BarCode", i.Element("Barcode").Value),
                                                new XElement("UOMEntry", null)));
                });

                /// Pricing
                XElement xPricings = new XElement("PriceLists");
                item.Add(xPricings);
                /// Query all possible pricelists from source B1
                xItem?.Elements("ItemPrices")?.ToList().ForEach(p => 
                {
                    // Prices are linked to names by PriceListNo. A price whose list number is
                    // missing from xPriceListsData makes FirstOrDefault return null and throws.
                    // lstPriceListsNamesInNeed is not used to filter here.
                    xPricings.Add(new XElement("PriceList",
                                                new XElement("PriceListName",
                                                                xPriceListsData.Elements().Where(g => g.Element("PriceListNo").Value == 
                                                                                                        p.Element("PriceList").Value).FirstOrDefault().Element("PriceListName").Value),
                                                new XElement("Currency", p.Element("Currency").Value),
                                                new XElement("Price", p.Element("Price").Value)));
                });
            } 

            /// BPCatalog Numbers
            XElement xBPCatalogNumbers = new XElement("BPCatalogNums");
            item.Add(xBPCatalogNumbers);

            // All catalog rows for this item code are moved under BPCatalogNums. The element must
            // carry an ItemCode child, or .Value throws.
            xBPCatalogNumbersData?.Elements().Where(x => x.Element("ItemCode").Value == sItemCode).ToList().ForEach(i =>
            {
                xBPCatalogNumbers.Add(i);
            });
            return item;
        }

        /// <summary>
        /// Concurrently process and bring  the rest of the info inside the item XElement
        /// </summary>
        /// <param name="item"></param>
        /// <param name="xBPCatalogNumbersData"></param>
        /// <param name="xItemData"></param>
        /// <param name="xPriceListsData"></param>
        /// <returns></returns>
        private void ConcurrentProcessAdditionalItemAndPricingDataXML(  List<XElement> list,
                                                                        XElement xDefaultParam1, 
                                                                        XElement xDefaultParam2, 
                                                                        XElement xDefaultParam3, 
                                                                        List<string> lstDefaultParam4)
        {
            string sMethodName = "ConcurrentProcessItemAdditionalDataXML";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            try
            {
                // Integer division plus one always yields at least one worker, even for an empty
                // list. With 450 items and _iProcessRecordEachTime = 200, 450 / 200 + 1 = 3 tasks.
                // _iProcessRecordEachTime must be nonzero or this divides by zero.
                int iBatchCount = list.Count() / _iProcessRecordEachTime + 1;
                
                ConcurrentQueue<XElement> cqQueue = new ConcurrentQueue<XElement>(list);
                Task<List<XElement>>[] tasks = new Task<List<XElement>>[iBatchCount];

                for (int i = 0; i < iBatchCount; i++)
                {
                    tasks[i] = Task.Run(() =>
                    {
                        List<XElement> lstResultData = new List<XElement>();

                        XElement xX;

                        // The workers share one queue, so each item is processed by exactly one
                        // task. Which task takes which item, and the order of results, vary
                        // between runs.
                        while(cqQueue.TryDequeue(out xX) && xX != null)
                        {
                            // ProcessAdditionalItemAndPricingDataXML adds children to the dequeued
                            // element itself, so the callers' elements are changed in place. The
                            // per-task result lists are not read after WaitAll.
                            lstResultData.Add(ProcessAdditionalItemAndPricingDataXML(   xX, 
                                                                                        xDefaultParam1, 
                                                                                        xDefaultParam2, 
                                                                                        xDefaultParam3, 
                                                                                        lstDefaultParam4));
                        }

                        return lstResultData;
                    });
                }

                Task[] tArray = tasks;
                Task.WaitAll(tArray);
            }
            catch (Exception e)
            {
                throw e;
            }
            LogMethodEnded(_sCLASS_NAME, sMethodName);

        }
        

        /// <summary>
        /// Writes xml nodes recursively.
        /// </summary>
        /// <param name="xmlWriter">The XML writer.</param>
        /// <param name="ChildElement">The child element.</param>
        private void ProccessChildNode(XmlTextWriter xmlWriter, XElement ChildElement)
        {
            xmlWriter.WriteStartElement(ChildElement.Name.ToString());
            foreach (XElement xElement in ChildElement.Elements())
            {
                // Leaf elements, and elements whose only child is itself a leaf, are flattened to
                // a single text element holding the combined value. Deeper nesting recurses.
                if( xElement.Elements().Count() == 0 ||
                    ( xElement.Elements().Count() == 1 && xElement.Elements().FirstOrDefault().HasElements == false ) )
                {
                    xmlWriter.WriteElementString(xElement.Name.ToString(), xElement.Value);
                }
                else
                {
                    ProccessChildNode(xmlWriter, xElement);
                }
            }
            xmlWriter.WriteEndElement();
        }
        
        #endregion

        /// <summary>
        /// Streamline the elements returned in JSON by the given service layer request
        /// and wrap each entry of "value" in an element named elem under root.
        /// </summary>
        /// <param name="sRequest">The sRequest.</param>
        /// <param name="root">The root.</param>
        /// <param name="elem">The elem.</param>
        /// <returns>Stream lined CV data.</returns>
        private XElement GetCVData(string sRequest, string root, string elem)
        {
            XElement xResult = new XElement(root); // Returns an XElement initialized with the specified name.
            string url = @"https://" + _sSLServer + sRequest;
            HttpWebRequest myRequest = (HttpWebRequest)WebRequest.Create(new Uri(EscapeUrl(url)));
            JObject o = SendRequest(myRequest, null, "GET");

            XElement xReturn = null;

            // This expects the service layer response to hold a "value" array of objects. Each
            // object becomes one element named elem under root.
            foreach (JObject j in o["value"])
            {
                XmlDocument xCVAttributes = JsonConvert.DeserializeXmlNode(j.ToString(), elem);
                if (xCVAttributes != null)
                {
                    xReturn = XElement.Load(new XmlNodeReader(xCVAttributes));
                    xResult.Add(xReturn);
                }
            }

            return xResult;
        }
    }
}
