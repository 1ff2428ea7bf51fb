/*
 * Nested helper classes of the plugin that hold document line data. ItemDetail carries an item
 * line together with its packages, lots and expenses, can total its quantity from its packages,
 * and can clone itself by reflection. Lot keeps typed fields alongside a free-form key/value bag
 * that ManuallySetMember can keep in step for three keys. LotSerialNumber gives lot, serial and
 * batch triples value equality. Package is filled from an XML element or copied from another
 * Package, and ComponentPackDetial records parent and component data for a component line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Reflection;
using System.Web;
using Obdalia.Int.Platform.BSPPlugin;


namespace Obdalia.Int.Platform.BSPSAPB1SL
{
    public partial class BSPSAPB1SL : BSPBasePlugin
    {

        #region UtilityClass
        internal partial class ItemDetail
        {

            public string NumInSale { get; set; }

            public string PurPackUn { get; set; }

            public string PurPackMsr { get; set; }

            public string NumInBuy { get; set; }

            public string SlpCode { get; set; }

            public string VolUnit { get; set; }

            public string BackOrdr { get; set; }

			public string CostingCode { get; set; }

			public string CostingCode2 { get; set; }

			public string CostingCode3 { get; set; }

			public string CostingCode4 { get; set; }

			public string CostingCode5 { get; set; }

			public string COGSCostingCode { get; set; }

			public string COGSCostingCode2 { get; set; }

			public string COGSCostingCode3 { get; set; }

			public string COGSCostingCode4 { get; set; }

			public string COGSCostingCode5 { get; set; }

			public string Project { get; set; }


			/// <summary>
			/// CalculateTotalQty reads this list, and Clone copies only the list reference, so a
			/// clone and its source share the same Package objects.
			/// </summary>
			public List<Package> lstPackages { get; set; }

            public List<Lot> lstLots { get; set; }

            public List<AdditionalExpense> lstExpense { get; set; }

            /// <summary>
            /// Sums each package's Quantity string as a decimal, rounds to 6 places and stores the
            /// result as a string in Quantity. For example, "1.5" and "2.25" give 3.75 and Quantity
            /// "3.75". An empty list leaves Quantity unchanged, but lstPackages must not be null
            /// because Any would throw.
            /// </summary>
            public void CalculateTotalQty()
            {
                if (lstPackages.Any())
                {
                    decimal totalQty = default(decimal);

                    lstPackages.ForEach(pack =>
                    {
                        // Convert.ToDecimal turns a null string into 0, but it throws
                        // FormatException on an empty or non-numeric string and parses with the
                        // current culture.
                        totalQty = totalQty + Convert.ToDecimal(pack.Quantity);
                    });
                    // Math.Round uses banker's rounding here, so a seventh-place midpoint goes to
                    // the even digit.
                    Quantity = Math.Round(totalQty, 6).ToString();
                }
            }

            /// <summary>
            /// Builds a new ItemDetail and copies every public property value from this instance by
            /// name through reflection, including properties declared in other parts of the partial
            /// class. The copy is shallow: list and other reference values are shared, not
            /// duplicated.
            /// </summary>
            public ItemDetail Clone()
            {
                ItemDetail itemDetail = new ItemDetail();
                var properties = itemDetail.GetType().GetProperties();
                foreach (var item in properties)
                {
                    item.SetValue(itemDetail, GetType().GetProperty(item.Name).GetValue(this, null), null);
                }
                return itemDetail;
            }
        }

        /// <summary>
        /// Keeps typed lot fields plus a separate dictionary of members. The typed setters never
        /// write to the dictionary, so the two can differ unless callers go through
        /// ManuallySetMember.
        /// </summary>
        internal class Lot
        {
            public string ItemCode { get; set; }

            /// <summary>
            /// '-1' for manage batch item
            /// </summary>
            public string LotNumber { get; set; }

            public string SerialNumber { get; set; }

            /// <summary>
            /// '-1' for not manage batch item
            /// </summary>
            public string BatchNumber { get; set; }

            /// <summary>
            /// Validate that it is expired batch
            /// </summary>
            public string ExpirationDate { get; set; }

            public string Quantity { get; set; }

            /// <summary>
            /// Adds or overwrites key in the dictionary. When isUpdateObj is true, it also copies
            /// value.ToString() into the typed property for ItemCode, SerialNumber or BatchNumber
            /// only, so value must not be null for those keys. Other keys, including LotNumber and
            /// Quantity, reach only the dictionary.
            /// </summary>
            public void ManuallySetMember(string key, object value, bool isUpdateObj)
            {
                if (Properties.ContainsKey(key))
                    Properties[key] = value;
                else
                    Properties.Add(key, value);

                if (isUpdateObj)
                    switch (key)
                    {
                        case "ItemCode":
                            ItemCode = value.ToString();
                            break;
                        case "SerialNumber":
                            SerialNumber = value.ToString();
                            break;
                        case "BatchNumber":
                            BatchNumber = value.ToString();
                            break;
                    }
            }

            /// <summary>
            /// Returns the live dictionary, not a copy, so changes a caller makes to it change this
            /// Lot.
            /// </summary>
            public Dictionary<string, object> GetProperties()
            {
                return Properties;
            }

            private Dictionary<string, object> Properties = new Dictionary<string, object>();
        }

        //get RDR1.SerialAndBatchNumbersBaseLine,"'&','<','>'" cannot belong to the content
        internal class LotSerialNumber : IEquatable<LotSerialNumber>
        {
            public string LotNumber { get; set; }

            public string SerialNumber { get; set; }

            public string BatchNumber { get; set; }

            /// <summary>
            /// Quantiy plays no part in Equals or GetHashCode, so two entries with the same numbers
            /// but different quantities count as equal, and Distinct or a HashSet keeps only the
            /// first.
            /// </summary>
            public double Quantiy { get; set; }

            /// <summary>
            /// Returns false for null or any non-LotSerialNumber object and otherwise defers to the
            /// typed Equals.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (obj == null)
                {
                    return false;
                }
 
                var objAsLotSerializeNumber = obj as LotSerialNumber;
                if (objAsLotSerializeNumber == null)
                {
                    return false;
                }
                else
                {
                    return Equals(objAsLotSerializeNumber);
                }
            }

            /// <summary>
            /// Null and empty strings are mapped to "" before hashing, matching how Equals treats
            /// them, so equal objects hash alike. The XOR gives the same hash when values are
            /// swapped between fields, which only causes a collision that Equals then resolves.
            /// </summary>
            public override int GetHashCode()
            {
                return (string.IsNullOrEmpty(SerialNumber) ? "" : SerialNumber).GetHashCode()
                    ^ (string.IsNullOrEmpty(LotNumber) ? "" : LotNumber).GetHashCode()
                    ^ (string.IsNullOrEmpty(BatchNumber) ? "" : BatchNumber).GetHashCode();
            }

            /// <summary>
            /// Compares the three numbers after turning null into "", so a null SerialNumber equals
            /// an empty one. string.Equals is ordinal and case-sensitive, so "A" and "a" differ.
            /// </summary>
            public bool Equals(LotSerialNumber other)
            {
                if (other == null)
                {
                    return false;
                }
                var serialNumber = string.IsNullOrEmpty(SerialNumber) ? "" : SerialNumber;
                var lotNumber = string.IsNullOrEmpty(LotNumber) ? "" : LotNumber;
                var batchNumber = string.IsNullOrEmpty(BatchNumber) ? "" : BatchNumber;

                var otherSerialNumber = string.IsNullOrEmpty(other.SerialNumber) ? "" : other.SerialNumber;
                var otherLotNumber = string.IsNullOrEmpty(other.LotNumber) ? "" : other.LotNumber;
                var otherBatchNumber = string.IsNullOrEmpty(other.BatchNumber) ? "" : other.BatchNumber;

                if (serialNumber.Equals(otherSerialNumber) && lotNumber.Equals(otherLotNumber) && batchNumber.Equals(otherBatchNumber))
                {
                    return true;
                }
                return false;
            }
        }

        internal class Package
        {

            /// <summary>
            /// Delegates to FillObjectFromXElement with this instance, so the element's content
            /// decides which properties are set.
            /// </summary>
            public Package(XElement xPackHeader)
            {
                FillObjectFromXElement(this, xPackHeader);
            }

            /// <summary>
            /// Copy constructor: a null source leaves every property at its default. Otherwise it
            /// copies each public instance property by reflection, so PackageUDF and lstItemDetails
            /// end up shared with the source rather than duplicated.
            /// </summary>
            public Package(Package pack)
            {
                if (pack == null) return;
                PropertyInfo[] propertys = pack.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
                if (propertys.Length == 0) return;
                foreach (PropertyInfo property in propertys)
                    property.SetValue(this, property.GetValue(pack, null), null);
            }

            /// <summary>
            /// User-defined field values for the package, keyed by field name and kept apart from
            /// the fixed U_TRC_ properties below.
            /// </summary>
            public Dictionary<string, string> PackageUDF { get; set; }

            public string InitialEntry { get; set; }

            public string DocEntry { get; set; }

            public string PackageNum { get; set; }

            public string PackageTyp { get; set; }

            public string Weight { get; set; }

            public string WeightUnit { get; set; }

            public string ObjType { get; set; }

            public string U_TRC_PalletID { get; set; }

            public string U_TRC_UCC { get; set; }

            public string U_TRC_CARTONCT { get; set; }

            public string U_TRC_BaseEntry { get; set; }

            public string PkgCode { get; set; }

            public string Length1 { get; set; }

            public string Len1Unit { get; set; }

            public string length2 { get; set; }

            public string Len2Unit { get; set; }

            public string Width1 { get; set; }

            public string Wdth1Unit { get; set; }

            public string Width2 { get; set; }

            public string Wdth2Unit { get; set; }

            public string Height1 { get; set; }

            public string Hght1Unit { get; set; }

            public string Height2 { get; set; }

            public string Hght2Unit { get; set; }

            public string Volume { get; set; }

            public string VolUnit { get; set; }

            public string Weight1 { get; set; }

            public string WghtUnit { get; set; }

            public string Weight2 { get; set; }

            public string Wght2Unit { get; set; }

            /// <summary>
            /// Kept as a string, and ItemDetail.CalculateTotalQty converts it to decimal, so it has
            /// to hold a number, or be null, which counts as 0.
            /// </summary>
            public string Quantity { get; set; }

            public List<ItemDetail> lstItemDetails { get; set; }

        }

        /// <summary>
        /// One record per child component that links it to its parent item line, its package and
        /// the quantity or ratio the field notes describe.
        /// </summary>
        internal class ComponentPackDetial
        {
            /// <summary>
            /// fatherCode : The father item component children item
            /// </summary>
            public string fatherCode { get; set; }

            /// <summary>
            /// fatherLineNo: save for prduction order components(PurchaseDeliveryNotes / Delivery) not need to pass
            /// </summary>
            public string fatherLineNo { get; set; }

            /// <summary>
            /// packNum:  if DI line has Pack force Backflush component.Children Item need to save Pack too.get form PackageDetail
            /// </summary>
            public string packNum { get; set; }

            /// <summary>
            /// componentCode:    The children item  need to SysTransaction
            /// </summary>
            public string componentCode { get; set; }

            /// <summary>
            /// fatherTreeType : The father item is KTT(Kit) or POT(Production order)
            /// </summary>
            public string fatherTreeType { get; set; }

            /// <summary>
            /// dcomponentQty: save for prduction order components(PurchaseDeliveryNotes / Delivery)
            /// </summary>
            public decimal dcomponentQty { get; set; }

            /// <summary>
            /// dComponentRatio: save for produciton order components(Goods Receipt)
            /// </summary>
            public decimal dComponentRatio { get; set; }
        }

        #endregion

    }
}
