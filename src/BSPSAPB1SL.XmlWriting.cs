/*
 * Turns lots and plain objects into XML elements, copies user-defined "U_" fields for a document
 * into an XML writer, builds XPath string literals that may contain quotes, and runs the schema
 * setup or upgrade steps. CreateXmlFromLot and CreateXmlFromObject pick names and values and pass
 * each one to WriteXmlElement or WriteXmlElementCheckEmpty. WriteUDFXml uses RemoveSuffix so that
 * a suffixed document key still matches its UDF record. CreateUDTAndUDF takes the fresh-install
 * path or the upgrade path depending on whether the TRC_CONFIGVALUES table exists, and in both
 * paths runs its steps from oldest to newest version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Policy;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Obdalia.Int.Platform.BSPPlugin;
using System.Xml.Linq;
using XmlNode = System.Xml.XmlNode;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;
using static System.Collections.Specialized.BitVector32;
using System.Security.Cryptography;
using System.CodeDom;
using System.CodeDom.Compiler;


namespace Obdalia.Int.Platform.BSPSAPB1SL {
    public partial class BSPSAPB1SL : BSPBasePlugin {

        /// <summary>
        /// Keeps the text before the first hyphen, trimmed, so "123-2" becomes "123"; a string with
        /// no hyphen comes back whole but trimmed.
        /// </summary>
        string RemoveSuffix(string sId) {
            return sId.Split('-')[0].Trim();
        }

        void WriteXmlElement(XmlWriter xmlWriter, string sName, string sValue) {
            xmlWriter.WriteStartElement(sName);
            xmlWriter.WriteString(sValue);
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Writes the value only if it is non-empty once trimmed, so a whitespace-only value
        /// produces no element at all.
        /// </summary>
        void WriteXmlElementCheckEmpty(XmlWriter xmlWriter, string sName, string sValue) {
            if (!String.IsNullOrEmpty(sValue.Trim())) {
                WriteXmlElement(xmlWriter, sName, sValue.Trim());
            }
        }

        /// <summary>
        /// Writes one element per entry of the lot's property dictionary. When LineNodeNames is
        /// given it acts as a case-insensitive whitelist and also supplies the element name's
        /// spelling, so key "itemcode" with list entry "ItemCode" writes &lt;ItemCode&gt;. Elements
        /// follow the dictionary's order, not the list's.
        /// </summary>
        internal void CreateXmlFromLot(Lot t, XmlWriter xmlWriter, List<string> LineNodeNames = null, bool bWriteNodeIfNull = true) {
            if (t == null) { return; }

            Dictionary<string, object> dict = t.GetProperties();
            if (dict.Count() == 0) { return; }

            int n = -1;

            foreach (KeyValuePair<string, object> d in dict) {
                // The rename happens before the whitelist match, so a caller's list must contain
                // "Quantity", not "LotQuantity".
                string sName = d.Key == "LotQuantity" ? "Quantity" : d.Key;

                if (LineNodeNames != null) {
                    if ((n = LineNodeNames.FindIndex(x => x.ToUpper().Equals(sName.ToUpper()))) < 0) { continue; }
                }

                object o = d.Value;

                if (bWriteNodeIfNull) {
                    // Convert.ToString turns null into "", so in this branch a null value still
                    // yields an empty element.
                    WriteXmlElement(xmlWriter, LineNodeNames == null ? sName : LineNodeNames[n], Convert.ToString(o).Trim());
                } else {
                    WriteXmlElementCheckEmpty(xmlWriter, LineNodeNames == null ? sName : LineNodeNames[n], Convert.ToString(o).Trim());
                }
            }
        }

        /// <summary>
        /// Same scheme as CreateXmlFromLot but driven by reflection over public instance
        /// properties, with no renaming. Reflection does not promise declaration order, so element
        /// order should not be relied on.
        /// </summary>
        public void CreateXmlFromObject<T>(T t, XmlWriter xmlWriter, List<string> LineNodeNames = null, bool bWriteNodeIfNull = true) {

            if (t == null) { return; }

            PropertyInfo[] props = t.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
            if (props.Length == 0) { return; }

            int n = -1;

            foreach (PropertyInfo prop in props) {

                string sName = prop.Name;

                if (LineNodeNames != null) {
                    if ((n = LineNodeNames.FindIndex(x => x.ToUpper().Equals(sName.ToUpper()))) < 0) { continue; }
                }

                object o = prop.GetValue(t, null);

                // Only value types and types whose name starts with "String" are written; other
                // reference-type properties are skipped. Nullable properties count as value types,
                // and a null one becomes "".
                if (prop.PropertyType.IsValueType || prop.PropertyType.Name.StartsWith("String")) {
                    if (bWriteNodeIfNull) {
                        WriteXmlElement(xmlWriter, LineNodeNames == null ? sName : LineNodeNames[n], Convert.ToString(o).Trim());
                    } else {
                        WriteXmlElementCheckEmpty(xmlWriter, LineNodeNames == null ? sName : LineNodeNames[n], Convert.ToString(o).Trim());
                    }
                }
            }
        }

        /// <summary>
        /// Each child of xUDF is a record holding DocEntry, ItemCode and Number children plus "U_"
        /// fields. The method selects the matching records and writes the "U_" children of the
        /// first match straight into the writer.
        /// </summary>
        void WriteUDFXml(XmlWriter xmlWriter, XElement xUDF, string sDocEntry, ItemDetail item = null, Package pkg = null) {
            string sMethodName = "WriteUDFXml()";

            LogMethodStarted(_sCLASS_NAME, sMethodName);

            if (xUDF != null) {
                List<XElement> udfElements = new List<XElement>();

                // Strips the suffix so a key such as "123-1" matches a record whose DocEntry is
                // "123".
                sDocEntry = RemoveSuffix(sDocEntry);

                if (item != null) {
                    udfElements = xUDF.Elements().Where(udf => udf.Element("DocEntry").Value == sDocEntry && udf.Element("ItemCode").Value == item.ItemCode).ToList();
                } else {
                    udfElements = xUDF.Elements().Where(udf => udf.Element("DocEntry").Value == sDocEntry).ToList();
                }

                // A package selection replaces the item selection above rather than narrowing it,
                // matching on DocEntry and package Number only.
                if (pkg != null) {
                    udfElements = xUDF.Elements().Where(udf => udf.Element("DocEntry").Value == sDocEntry && udf.Element("Number").Value  == pkg.PackageNum).ToList();

                    // Packing detail doesn't need to load these fields so delete them.
                    if (udfElements.Count > 0) {
                        // These removals change the XElements inside xUDF itself, so the fields
                        // stay gone for any later call that is passed the same xUDF.
                        if(udfElements[0].Element("U_TRC_PalletID") != null) { udfElements[0].Element("U_TRC_PalletID").Remove(); }
                        if (udfElements[0].Element("U_TRC_UCC") != null) { udfElements[0].Element("U_TRC_UCC").Remove(); }
                        if (udfElements[0].Element("U_TRC_CARTONCT") != null) { udfElements[0].Element("U_TRC_CARTONCT").Remove(); }
                        if (udfElements[0].Element("U_TRC_BaseEntry") != null) { udfElements[0].Element("U_TRC_BaseEntry").Remove();}
                    }
                }

                // Counts the child fields of all matched records, not the number of records.
                LogTrace("UDF count: " + udfElements.Elements().Count().ToString());

                if (udfElements.Count != 0) {
                    // Only the first matching record is written; further matches are ignored.
                    foreach (XElement child in udfElements[0].Elements()) {
                        if (child.Name.ToString().StartsWith("U_")) {
                            child.WriteTo(xmlWriter);
                        }
                    }
                }
            }
            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }

        /// <summary>
        /// XPath 1.0 string literals cannot escape quotes. Text without quotes is simply wrapped in
        /// single quotes. Otherwise the text is split at each quote, and every quote is supplied by
        /// a literal of the other quote kind inside concat(). For example, O'Brien gives
        /// concat('O', "'", 'Brien'). A leading or trailing quote yields an empty '' piece.
        /// </summary>
        string GenerateConcatForXPath(string a_xPathQueryString) {
            string sResult = string.Empty;

            string sqs = a_xPathQueryString;
            char[] delims = { (char)39 /* single quote */, (char)34 /* double quote */ };
            int index = sqs.IndexOfAny(delims);
            if (index == -1) {
                sResult = (char)39 /* single quote */ + sqs + (char)39 /* single quote */;
            } else {
                sResult = "concat(";
                while (index != -1) {
                    string sub = sqs.Substring(0, index);
                    sResult += "'" + sub + "', ";
                    if (sqs.Substring(index, 1) == "'") {
                        sResult += "\"'\", ";
                    } else {
                        sResult += "'\"', ";
                    }
                    // Drops the consumed prefix and the quote itself, so the next search starts
                    // after it.
                    sqs = sqs.Substring(index + 1, sqs.Length - index - 1);
                    index = sqs.IndexOfAny(delims);
                }
                sResult += "'" + sqs + "')";
            }

            return sResult;
        }

        /// <summary>
        /// On a fresh install every step runs and the version is recorded through
        /// CreatePRIVARAConfigValuesReocord. On an upgrade, a step runs when Validate("&lt;", …)
        /// holds between the stored version and that step's version, so several steps can run in
        /// one pass. The string returned by the last step that ran is then stored.
        /// </summary>
        void CreateUDTAndUDF() {
            string sMethodName = "CreateUDTAndUDF()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);

            if (!CheckUDTExist("TRC_CONFIGVALUES")) {
                LogTrace("Fresh Install");
                // Steps run oldest to newest. A new step has to be added here, in the upgrade
                // chain below, and in the version literal at the end of this path.
                CreateUDTandUDF_2_0_0();
                CreateUDTandUDF_2_3_0();
                CreateUDTandUDF_2_4_0();
                CreateUDTandUDF_2_7_0();
                CreateUDTandUDF_2_9_0();
                CreateUDTandUDF_3_0_0();

                CreateUDTandUDF_7_2_2();
                CreateUDTandUDF_7_4_4();
                CreateUDTandUDF_7_8_1();
                CreateUDTandUDF_7_8_2();
                CreateUDTandUDF_7_8_3_49();
                CreateUDTandUDF_7_8_4();
                CreateUDTandUDF_7_8_4_1();
                CreateUDTandUDF_7_8_4_52();
                CreateUDTandUDF_7_8_6_16();

                CreateUDTandUDF_8_2_0_1();
                CreateUDTandUDF_8_2_0_68();
                CreateUDTandUDF_8_4_1_43();

                CreateUDTandUDF_8_5_1_112();
                CreateUDTandUDF_8_12_0_19();
                
                // The fresh path never calls UpdateDBVersion; this literal is the version it
                // records, so it must match the newest step.
                CreatePRIVARAConfigValuesReocord("8.12.0.19");
            }else {
                LogTrace("Upgrade");
                // Version.Parse throws if the stored value is not a dotted version string, which
                // stops the upgrade before any step runs.
                System.Version dbv = System.Version.Parse(GetDBVersion());

                string sDBVersion = string.Empty;

                if (dbv.Validate("<", "2.0.0.0")) {
                    sDBVersion = CreateUDTandUDF_2_0_0();
                }
                if (dbv.Validate("<", "2.3.0.0")) {
                    sDBVersion = CreateUDTandUDF_2_3_0();
                }
                if (dbv.Validate("<", "2.4.0.0")) {
                    sDBVersion = CreateUDTandUDF_2_4_0();
                }
                if (dbv.Validate("<", "2.7.0.0")) {
                    sDBVersion = CreateUDTandUDF_2_7_0();
                }
                if (dbv.Validate("<", "2.9.0.0")) {
                    sDBVersion = CreateUDTandUDF_2_9_0();
                }
                if (dbv.Validate("<", "3.0.0.0")) {
                    sDBVersion = CreateUDTandUDF_3_0_0();
                }

                if (dbv.Validate("<", "7.2.2.0")) {
                    sDBVersion = CreateUDTandUDF_7_2_2();
                }
                if (dbv.Validate("<", "7.4.4.0")) {
                    sDBVersion = CreateUDTandUDF_7_4_4();
                }
                if (dbv.Validate("<", "7.8.1.0")) {
                    sDBVersion = CreateUDTandUDF_7_8_1();
                }
                if (dbv.Validate("<", "7.8.2.0")) {
                    sDBVersion = CreateUDTandUDF_7_8_2();
                }
                if (dbv.Validate("<", "7.8.3.49")) {
                    sDBVersion = CreateUDTandUDF_7_8_3_49();
                }
                if (dbv.Validate("<", "7.8.4.0")) {
                    sDBVersion = CreateUDTandUDF_7_8_4();
                }
                if (dbv.Validate("<", "7.8.4.1")) {
                    sDBVersion = CreateUDTandUDF_7_8_4_1();
                }
                if (dbv.Validate("<", "7.8.4.52")) {
                    sDBVersion = CreateUDTandUDF_7_8_4_52();
                }
                if (dbv.Validate("<", "7.8.6.16")) {
                    sDBVersion = CreateUDTandUDF_7_8_6_16();
                }
                if (dbv.Validate("<", "8.2.0.1")) {
                    sDBVersion = CreateUDTandUDF_8_2_0_1();
                }
                if (dbv.Validate("<", "8.2.0.68")) {
                    sDBVersion = CreateUDTandUDF_8_2_0_68();
                }
                if (dbv.Validate("<", "8.4.1.43")) {
                    sDBVersion = CreateUDTandUDF_8_4_1_43();
                }
                if (dbv.Validate("<", "8.5.1.112")) {
                    sDBVersion = CreateUDTandUDF_8_5_1_112();
                }
                if (dbv.Validate("<", "8.12.0.19")) {
                    sDBVersion = CreateUDTandUDF_8_12_0_19();
                }

                // If no step ran, or the last step returned an empty string, the stored version is
                // left unchanged.
                if (!string.IsNullOrEmpty(sDBVersion)) {
                    UpdateDBVersion(sDBVersion);
                }
            }
            LogMethodEnded(_sCLASS_NAME, sMethodName);
        }


        }
    }
