/*
 * Writes SAP document data, held as XElement header, line and lot collections, into "Transaction"
 * XML on an XmlWriter, and orders transaction headers for consolidation. Each writer method walks
 * the header elements and joins lines to each header by key fields. It attaches matching lots,
 * writes the nested elements, and records a success ResponseStatus in the shared
 * _ResponseStatusList. Pick-ticket export first changes the header and line elements in place: it
 * adds a Status and replaces line quantities with the released quantities fetched for the pick.
 * ConsolidateDocHeader builds, per customer group and ASN type, header lists that
 * ConsolidateDocHeaderPerCustomer receives, one list per consolidation method.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Newtonsoft.Json;
using Obdalia.Int.Platform.BSPPlugin;
using Newtonsoft.Json.Linq;
using System.Linq;
using System.Xml.Serialization;
using System.Xml.Linq;
using System.Xml.XPath;


namespace Obdalia.Int.Platform.BSPSAPB1SL
{
	public partial class BSPSAPB1SL : BSPBasePlugin
	{
		#region EXPORT INXMLIT
		/// <summary>
		/// Writes one Transaction per child of xHeader. Each header, line and lot element needs
		/// DocEntry (lines and lots also LineNum), because .Value on a missing child throws
		/// NullReferenceException. Lines join to headers on DocEntry.
		/// </summary>
		private void WriteImportTxnsXml(
			XmlWriter xmlWriter,
			XElement xHeader,
			XElement xLines,
			string sTransactionType,
			XElement xItemLot)
		{
			const string sMethodName = "WriteImportTxnsXml()";
			LogMethodStarted(_sCLASS_NAME, sMethodName);

			foreach (var header in xHeader.Elements())
			{
				// DocEntry becomes the TransactionKey and DocNum the TransactionID. The key gets a
				// type suffix below; the ID does not.
				var sDocEntry = header.Element("DocEntry").Value;
				var sDocNum = header.Element("DocNum").Value;

				xmlWriter.WriteStartElement("Transaction");

				// The suffix keeps keys of different document types apart. For example, DocEntry
				// 1500 with "Delivery" becomes "1500-ASN", and with "Delivery-Alternate" it
				// becomes "1500-ASN-ALT". A type not listed here leaves the key as the bare
				// DocEntry.
				if (sTransactionType.Equals("Warehouse Shipping Order"))
				{
					sDocEntry = sDocEntry + "-WSO";
				}
				else if (sTransactionType.Equals("Delivery"))
				{
					sDocEntry = sDocEntry + "-ASN";
				}
				else if (sTransactionType.Equals("Delivery-Alternate"))
				{
					sDocEntry = sDocEntry + "-ASN-ALT";
				}
				else if (sTransactionType.Equals("Credit Memo"))
				{
					sDocEntry = sDocEntry + "-CM";
				}
				else if (sTransactionType.Equals("Invoice"))
				{
					sDocEntry = sDocEntry + "-INV";
				}
				else if (sTransactionType.Equals("Purchase Order"))
				{
					sDocEntry = sDocEntry + "-PO";
				}
				else if (sTransactionType.Equals("Purchase Order Acknowledgement"))
				{
					sDocEntry = sDocEntry + "-POA";
				}
				else if (sTransactionType.Equals("Invoice-Alternate"))
				{
					sDocEntry = sDocEntry + "-INV-ALT";
				}
				else if (sTransactionType.Equals("Warehouse Stock Transfer Shipment Advice"))
				{
					sDocEntry = sDocEntry + "-TR";
				}

				xmlWriter.WriteAttributeString("TransactionKey", sDocEntry);
				xmlWriter.WriteAttributeString("TransactionID", sDocNum);
				// The type name with spaces removed is opened twice, giving nested elements such
				// as <CreditMemo><CreditMemo>. Both are closed after Lines.
				xmlWriter.WriteStartElement(sTransactionType.Replace(" ", string.Empty));
				xmlWriter.WriteStartElement(sTransactionType.Replace(" ", string.Empty));

				// Only Warehouse Shipping Order wraps the header and lines in an extra Order
				// element. The matching close further down must test the same condition, or the
				// nesting goes out of step.
				if (sTransactionType.Equals("Warehouse Shipping Order"))
				{
					xmlWriter.WriteStartElement("Order");
				}

				// The source header's children are copied under a new element named Header, so the
				// source element's own name is not written.
				XElement xHdr = new XElement("Header", header.Elements());
				xHdr.WriteTo(xmlWriter);

				xmlWriter.WriteStartElement("Lines");

				// Every header filters the whole xLines set again, so the work grows with headers
				// times lines. ToList takes a snapshot of the matches before any are written.
				foreach (var line in xLines.Elements().Where(x => x.Element("DocEntry").Value.Equals(header.Element("DocEntry").Value)).ToList())
				{
					XElement xLine = new XElement("Line", line.Elements());

					if (xItemLot != null)
					{
						// Lots are matched on DocEntry and LineNum, so each lot goes to its own
						// line.
						foreach (var item in xItemLot.Elements().Where(x => x.Element("DocEntry").Value.Equals(line.Element("DocEntry").Value) && x.Element("LineNum").Value.Equals(line.Element("LineNum").Value)).ToList())
						{
							XElement xLot = new XElement("Lot", item.Elements());
							// Setting a child's value to null removes that child. This drops the
							// join keys from the Lot, so only lot data is written under the line.
							xLot.SetElementValue("DocEntry", null);
							xLot.SetElementValue("LineNum", null);

							xLine.Add(xLot);
						}
					}

					xLine.WriteTo(xmlWriter);
				}

				// Closes Lines.
				xmlWriter.WriteEndElement();

				if (sTransactionType.Equals("Warehouse Shipping Order"))
				{
					xmlWriter.WriteEndElement();
				}

				// These three closes end the two type elements and then Transaction, in that
				// order.
				xmlWriter.WriteEndElement();
				xmlWriter.WriteEndElement();
				xmlWriter.WriteEndElement();

				// Add successful status for response
				if (_ResponseStatusList
				.Where(status => status.ReferenceType == sTransactionType && status.ReferenceKey == sDocEntry)
				.Select(status => status.Code).FirstOrDefault() == null)
				{
					_ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Info, "Transaction Successful", TransactionMode.Import, sTransactionType,
					sDocEntry, sDocNum, ""));
				}
			}

			LogMethodEnded(_sCLASS_NAME, sMethodName);
		}
		#endregion
	
		#region Inventory Management

		/// <summary>
		/// For pick lists, PickIdNo serves as both key and ID and the key suffix is "-TR-PT". Other
		/// transfers use DocEntry and DocNum with "-TR". For example, PickIdNo 77 gives
		/// TransactionKey "77-TR-PT" and TransactionID "77".
		/// </summary>
		private void WriteInventoryTransferOrderXml(
			XmlWriter xmlWriter,
			XElement xHeader,
			XElement xLines,
			string sTransactionType,
			bool isPickList = false)
		{
			const string sMethodName = "WriteImportTxnsXml()";
			LogMethodStarted(_sCLASS_NAME, sMethodName);

			foreach (var header in xHeader.Elements())
			{
				var docIdField = isPickList ? "PickIdNo" : "DocEntry";
				var docNumField = isPickList ? "PickIdNo" : "DocNum";
				var sDocEntry = header.Element(docIdField).Value;
				var sDocNum = header.Element(docNumField).Value;
				// StockTransferLines is removed from the header before it is copied, which keeps
				// nested line data out of Header. This changes the caller's xHeader element.
				header.Elements("StockTransferLines").Remove();
				xmlWriter.WriteStartElement("Transaction");

				sDocEntry = isPickList ? sDocEntry + "-TR-PT" : sDocEntry + "-TR"; // If a Pick List then append it with "TR-PT"

				xmlWriter.WriteAttributeString("TransactionKey", sDocEntry);
				xmlWriter.WriteAttributeString("TransactionID", sDocNum);
				xmlWriter.WriteStartElement(sTransactionType.Replace(" ", string.Empty));
				xmlWriter.WriteStartElement(sTransactionType.Replace(" ", string.Empty));

				if (sTransactionType.Equals("Warehouse Shipping Order"))
				{
					xmlWriter.WriteStartElement("Order");
				}

				XElement xHdr = new XElement("Header", header.Elements());
				xHdr.WriteTo(xmlWriter);

				xmlWriter.WriteStartElement("Lines");

				// Pick lists join on PickIdNo. Other transfers join on DocEntry.
				foreach (var line in isPickList ? xLines.Elements().Where(x => x.Element("PickIdNo").Value.Equals(header.Element("PickIdNo").Value)).ToList() : xLines.Elements().Where(x => x.Element("DocEntry").Value.Equals(header.Element("DocEntry").Value)).ToList())
				{
					// Lines are written without lot data. Only their children are copied under the
					// name Line.
					XElement xLine = new XElement("Line", line.Elements());
					xLine.WriteTo(xmlWriter);
				}

				// Closes Lines, both type elements and Transaction.
				xmlWriter.WriteEndElement();
				xmlWriter.WriteEndElement();
				xmlWriter.WriteEndElement();
				xmlWriter.WriteEndElement();

				// Add successful status for response
				if (_ResponseStatusList
				.Where(status => status.ReferenceType == sTransactionType && status.ReferenceKey == sDocEntry)
				.Select(status => status.Code).FirstOrDefault() == null)
				{
					_ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Info, "Transaction Successful", TransactionMode.Import, sTransactionType,
					sDocEntry, sDocNum, ""));
				}
			}

			LogMethodEnded(_sCLASS_NAME, sMethodName);
		}
		/// <summary>
		/// Writes a single Transaction for the whole pick, keyed pickId plus "-PT-WSO" with pickId
		/// as its ID, and one Order per header inside it. AddPickStatus and AdjustPickedItem run
		/// first and change xHeader and xLines in place. As a result, the lines written already
		/// carry the released quantities, and lines without a pick match have been removed.
		/// </summary>
		private void WriteImportPickTicketsXml(
			XmlWriter xmlWriter,
			XElement xHeader,
			XElement xLines,
			string sTransactionType,
			XElement xItemLot,
			string pickId,
			string sPickStatus = "")
		{
			const string sMethodName = "WriteImportPickTicketsXml()";
			LogMethodStarted(_sCLASS_NAME, sMethodName);
			var sDocEntry = pickId + "-PT-WSO";
			AddPickStatus(pickId, xHeader, sPickStatus);
			AdjustPickedItem(pickId, xLines);
			xmlWriter.WriteStartElement("Transaction");

			xmlWriter.WriteAttributeString("TransactionKey", sDocEntry);
			xmlWriter.WriteAttributeString("TransactionID", pickId);
			xmlWriter.WriteStartElement(sTransactionType.Replace(" ", string.Empty));
			xmlWriter.WriteStartElement(sTransactionType.Replace(" ", string.Empty));

			foreach (var header in xHeader.Elements())
			{
				xmlWriter.WriteStartElement("Order");

				XElement xHdr = new XElement("Header", header.Elements());
				xHdr.WriteTo(xmlWriter);

				xmlWriter.WriteStartElement("Lines");

				// Lines join to a header only when both the line's AbsEntry equals the header's
				// AbsId and the DocEntry values agree.
				foreach (var line in xLines.Elements().Where(x => x.Element("AbsEntry").Value.Equals(header.Element("AbsId").Value) && x.Element("DocEntry").Value.Equals(header.Element("DocEntry").Value)).ToList())
				{
					XElement xLine = new XElement("Line", line.Elements());

					if (xItemLot != null)
					{
						foreach (var item in xItemLot.Elements().Where(x => x.Element("DocEntry").Value.Equals(line.Element("DocEntry").Value) && x.Element("LineNum").Value.Equals(line.Element("LineNum").Value)).ToList())
						{
							XElement xLot = new XElement("Lot", item.Elements());
							xLot.SetElementValue("DocEntry", null);
							xLot.SetElementValue("LineNum", null);

							xLine.Add(xLot);
						}
					}

					xLine.WriteTo(xmlWriter);
				}

				xmlWriter.WriteEndElement();

				// Closes this header's Order. The two type elements and Transaction stay open
				// until every header has been written.
				xmlWriter.WriteEndElement();
			}
			xmlWriter.WriteEndElement();
			xmlWriter.WriteEndElement();
			xmlWriter.WriteEndElement();
			// Unlike WriteImportTxnsXml, this adds the success status without checking for an
			// existing one, so each call adds one entry.
			_ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Info, "Transaction Successful", TransactionMode.Import, sTransactionType,
		sDocEntry, pickId, ""));
			LogMethodEnded(_sCLASS_NAME, sMethodName);
		}

		/// <summary>
		/// Writes one Transaction per header, each with its own Order. Every Transaction shares the
		/// key pickId plus "-PT-WSO" but takes the header's DocNum as its ID. This method neither
		/// adds a pick status nor adjusts quantities itself.
		/// </summary>
		private void WriteImportPickTicketsSplitAsSoXml(
			XmlWriter xmlWriter,
			XElement xHeader,
			XElement xLines,
			string sTransactionType,
			XElement xItemLot,
			string pickId)
		{
			const string sMethodName = "WriteImportPickTicketsSplitAsSoXml()";
			LogMethodStarted(_sCLASS_NAME, sMethodName);

			foreach (var header in xHeader.Elements())
			{
				var sDocEntry = pickId + "-PT-WSO";
				var sDocNum = header.Element("DocNum").Value;

				xmlWriter.WriteStartElement("Transaction");
				xmlWriter.WriteAttributeString("TransactionKey", sDocEntry);
				xmlWriter.WriteAttributeString("TransactionID", sDocNum);
				xmlWriter.WriteStartElement(sTransactionType.Replace(" ", string.Empty));
				xmlWriter.WriteStartElement(sTransactionType.Replace(" ", string.Empty));
				xmlWriter.WriteStartElement("Order");

				XElement xHdr = new XElement("Header", header.Elements());
				xHdr.WriteTo(xmlWriter);

				xmlWriter.WriteStartElement("Lines");

				foreach (var line in xLines.Elements().Where(x => x.Element("AbsEntry").Value.Equals(header.Element("AbsId").Value) && x.Element("DocEntry").Value.Equals(header.Element("DocEntry").Value)).ToList())
				{
					XElement xLine = new XElement("Line", line.Elements());

					if (xItemLot != null)
					{
						foreach (var item in xItemLot.Elements().Where(x => x.Element("DocEntry").Value.Equals(line.Element("DocEntry").Value) && x.Element("LineNum").Value.Equals(line.Element("LineNum").Value)).ToList())
						{
							XElement xLot = new XElement("Lot", item.Elements());
							xLot.SetElementValue("DocEntry", null);
							xLot.SetElementValue("LineNum", null);

							xLine.Add(xLot);
						}
					}

					xLine.WriteTo(xmlWriter);
				}

				// Five closes follow in turn: Lines, Order, the two type elements and Transaction.
				xmlWriter.WriteEndElement();

				xmlWriter.WriteEndElement();
				xmlWriter.WriteEndElement();
				xmlWriter.WriteEndElement();
				xmlWriter.WriteEndElement();

				// A success status is added for each header. The key is the same for all of them,
				// and only DocNum differs.
				_ResponseStatusList.Add(new ResponseStatus(StatusSeverity.Info, "Transaction Successful", TransactionMode.Import, sTransactionType,
					sDocEntry, sDocNum, ""));
			}

			LogMethodEnded(_sCLASS_NAME, sMethodName);
		}
		/// <summary>
		/// Appends a Status element holding sPickStatus to the first "value" child of xHeader. If
		/// there is no such child, Element returns null and Add throws.
		/// </summary>
		private void AddPickStatus(string pickId, XElement xHeader, string sPickStatus)
		{
			const string sMethodName = "AddPickStatus()";
			LogMethodStarted(_sCLASS_NAME, sMethodName);
			XElement XStatus = new XElement("Status");
			XStatus.Value = sPickStatus;
			xHeader.Element("value").Add(XStatus);
			LogMethodEnded(_sCLASS_NAME, sMethodName);

		}

		/// <summary>
		/// Fetches the pick's lines and matches each row to an xLines element on
		/// OrderEntry/OrderLine against DocEntry/LineNum. On a match, the line's Quantity becomes
		/// RelQtty. Lines with no match are removed, and only matched lines remain for the writers.
		/// </summary>
		private void AdjustPickedItem(string pickId, XElement xLines)
		{
			const string sMethodName = "AdjustPickedItem()";
			LogMethodStarted(_sCLASS_NAME, sMethodName);

			string sUrl = null;
			JArray value = null;

			// Quotes in the id are doubled so the value stays inside its string literal
			string sPickId = pickId?.Replace("'", "''");

			// The configuration flags choose the source: a named SQL query through the service
			// layer, an XS service URL, or the semantic-layer URL. Each one passes the same
			// absEntry parameter and is expected to return rows with OrderEntry, OrderLine and
			// RelQtty.
			if (_useSLForSAPSQL)
			{
				// Create JObject(json) with param list as properties and value for SQL Query Params
				JObject queryDetails = new JObject();
				JProperty sParamList = new JProperty("ParamList", $"absEntry='{sPickId}'");
				queryDetails.Add(sParamList);

				// Excecute SQLQuery and return a JObject.
				JObject sqlResultSetJObject = ExecuteSQLQuery("TRCGetPickLine", queryDetails.ToString());

				//Retrieve the value ( column names, and rows)
				value = GetSQLQueryJArrayByJO(sqlResultSetJObject,"value");

			}
			else if (!_useSemantic)
			{
				sUrl = _sXSURL + string.Format("GetPickLineParm(absEntry='{0}')/Results?$format=json", sPickId);
				value = GetJArrayByXS(sUrl);
			}
			else
			{
				sUrl = string.Format(_sSemURL, _sSLServer, "GetPickLine", string.Format("absEntry='{0}'", sPickId));
				value = GetJArrayBySL(sUrl);
			}


			// Removal waits until after the loop, because removing an element while Elements() is
			// being enumerated would cut the walk short over its following siblings.
			List<XElement> itemsToBeRemoved = new List<XElement>();

			foreach (var item in xLines.Elements())
			{
				// Values are compared as strings. For example, OrderEntry 42 and OrderLine 3 match
				// a line whose DocEntry is "42" and LineNum is "3", and that line's Quantity then
				// takes the row's RelQtty.
				var jline = value.Where(i =>
					i["OrderEntry"].ToString().Equals(item.Element("DocEntry").Value) &&
					i["OrderLine"].ToString().Equals(item.Element("LineNum").Value))
					.Select(i => (JObject)i).ToList().FirstOrDefault();

				if (jline != null)
				{
					item.Element("Quantity").Value = jline["RelQtty"].ToString();
				}
				else
				{
					if (item.Element("TreeType").Value.Equals("S"))
					{
						var afterStpNode = item.NextNode == null ? null : (XElement)item.NextNode;

						while (afterStpNode != null && afterStpNode.Element("TreeType").Value.Equals("I"))
						{
							var uSF = new XElement("U_S_Father");
							var uSF2 = new XElement("U_S_Father_LineNo");
							uSF.Value = item.Element("ItemCode").Value;
							uSF2.Value = item.Element("LineNum").Value;
							afterStpNode.Add(uSF);
							afterStpNode.Add(uSF2);
							afterStpNode = afterStpNode.NextNode == null ? null : (XElement)afterStpNode.NextNode;
						}


						itemsToBeRemoved.Add(item);
					}
					else
					{
						itemsToBeRemoved.Add(item);
					}
				}
			}

			if (itemsToBeRemoved.Count > 0)
			{
				foreach (XElement item in itemsToBeRemoved)
				{
					item.Remove();
				}
			}


			LogMethodEnded(_sCLASS_NAME, sMethodName);
		}
		#endregion
		#region Header consolidation and Consol logic
		/// <summary>
		/// Returns a new list rather than changing lstConsoHeaders. For each group from
		/// GroupCustomerwithFatherCode and each ASN type in it, five ConsolidatedBy values are
		/// selected, sorted, passed to ConsolidateDocHeaderPerCustomer, and appended in a fixed
		/// order: PO, PO plus store, store, BL, then BL plus store.
		/// </summary>
		private List<TxnHeader> ConsolidateDocHeader(List<TxnHeader> lstConsoHeaders, bool bMixConsolidation = false)
		{
			const string sMethodName = "ConsolidateDocHeader()";
			LogMethodStarted(_sCLASS_NAME, sMethodName);

			List<TxnHeader> lstHeaderToConsolidate = new List<TxnHeader>();
			List<string[]> lstCustomerFather;

			// Mixed consolidation: headers without draft consolidation are passed through as they are
			if (bMixConsolidation)
			{
				// In mixed mode, headers with IncludeDraftConsolidation false come first in the
				// result, ahead of all grouped headers.
				lstHeaderToConsolidate.AddRange(lstConsoHeaders.Where(hdr => hdr.IncludeDraftConsolidation == false).ToList());
				lstCustomerFather = GroupCustomerwithFatherCode(lstConsoHeaders);
			}
			else
			{
				lstCustomerFather = GroupCustomerwithFatherCode(lstConsoHeaders);
			}


			foreach (string[] sCustFather in lstCustomerFather)
			{

				// ASN types are taken only from headers whose CustomerNo is in the current group,
				// so no header is ever selected under a type it does not have.
				foreach (string sAsnType in lstConsoHeaders.Where(hdr => sCustFather.Contains(hdr.CustomerNo)).Select(hdr => hdr.AsnType).Distinct().ToList())
				{
					#region Consolidate by PO Number
					// ConsolidatedBy must equal the literal exactly (== is case-sensitive), and
					// PONum must be non-empty. Headers failing either test are left out of this
					// list. Sorting descending places equal PO numbers next to each other.
					var lstConsolidatedPO = lstConsoHeaders.Where(hdr =>
																   hdr.ConsolidatedBy == "Purchase Order Number"
																   && hdr.AsnType == sAsnType
																   && !string.IsNullOrEmpty(hdr.PONum)
																   && sCustFather.Contains(hdr.CustomerNo))
															.OrderByDescending(hdr => hdr.PONum).ToList();
					ConsolidateDocHeaderPerCustomer(lstConsolidatedPO);
					lstHeaderToConsolidate.AddRange(lstConsolidatedPO);
					#endregion

					#region Consolidate by PO Num and Set Store Number
					// Both PONum and ConsoStoreNum must be non-empty. The sort runs by PONum, then
					// ConsoStoreNum, both descending; for example, (PO2,S1), (PO1,S9), (PO1,S3)
					// keep that order.
					var lstConsolidatedPoAndSetStore = lstConsoHeaders.Where(hdr =>
																			  hdr.ConsolidatedBy == "PO Number and Consol Store Number"
																			  && sCustFather.Contains(hdr.CustomerNo)
																			  && hdr.AsnType == sAsnType
																			  && !string.IsNullOrEmpty(hdr.PONum)
																			  && !string.IsNullOrEmpty(hdr.ConsoStoreNum))
																		.OrderByDescending(hdr => hdr.PONum)
																		.ThenByDescending(hdr => hdr.ConsoStoreNum).ToList();
					ConsolidateDocHeaderPerCustomer(lstConsolidatedPoAndSetStore);
					lstHeaderToConsolidate.AddRange(lstConsolidatedPoAndSetStore);
					#endregion

					#region Consolidate by Store Number
					// Keyed on ConsoStoreNum alone. A header with an empty store number is not
					// selected.
					var lstConsolidatedByStore = lstConsoHeaders.Where(hdr =>
																		hdr.ConsolidatedBy == "Consol Store Number"
																		&& sCustFather.Contains(hdr.CustomerNo)
																		&& hdr.AsnType == sAsnType
																		&& !string.IsNullOrEmpty(hdr.ConsoStoreNum))
																	.OrderByDescending(hdr => hdr.ConsoStoreNum).ToList();
					ConsolidateDocHeaderPerCustomer(lstConsolidatedByStore);
					lstHeaderToConsolidate.AddRange(lstConsolidatedByStore);
					#endregion

					// BILL OF LADING

					#region Consolidate by BL
					var lstConsolidatedByBL = lstConsoHeaders.Where(hdr =>
																	  hdr.ConsolidatedBy == "Bill of Lading number"
																	  && sCustFather.Contains(hdr.CustomerNo)
																	  && hdr.AsnType == sAsnType
																	  && !string.IsNullOrEmpty(hdr.BOLNum))
																	.OrderByDescending(hdr => hdr.BOLNum).ToList();
					ConsolidateDocHeaderPerCustomer(lstConsolidatedByBL);
					lstHeaderToConsolidate.AddRange(lstConsolidatedByBL);
					#endregion

					#region Consolidate by BL and Set Store Number
					// Needs both BOLNum and ConsoStoreNum, sorted descending by BOLNum and then by
					// store number.
					var lstConsolidatedBLAndSetStore = lstConsoHeaders.Where(hdr =>
																				hdr.ConsolidatedBy == "Bill of Lading No. and Consol Store NO."
																				&& sCustFather.Contains(hdr.CustomerNo)
																				&& hdr.AsnType == sAsnType
																				&& !string.IsNullOrEmpty(hdr.BOLNum)
																				&& !string.IsNullOrEmpty(hdr.ConsoStoreNum))
																			.OrderByDescending(hdr => hdr.BOLNum)
																			.ThenByDescending(hdr => hdr.ConsoStoreNum).ToList();
					ConsolidateDocHeaderPerCustomer(lstConsolidatedBLAndSetStore);
					lstHeaderToConsolidate.AddRange(lstConsolidatedBLAndSetStore);
					#endregion
				}
			}
		

			LogMethodEnded(_sCLASS_NAME, sMethodName);
			// A header whose ConsolidatedBy matches none of the five literals, or whose key fields
			// are empty, is absent from the result unless it was added as a mixed-mode
			// pass-through.
			return lstHeaderToConsolidate;
		}
		#endregion

	}
}
