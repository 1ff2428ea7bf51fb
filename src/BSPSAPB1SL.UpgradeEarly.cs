/*
 * Upgrade steps that extend the database schema through the /b1s/v1 metadata endpoints, either
 * creating user tables and user fields or changing the allowed values of an existing field, and
 * each step returns a four-part version string that matches its method name. Steps that add
 * several objects collect ChildBatchRequest entries in a list, with indices counting up from 0 and
 * a fresh GUID string each. GenerateBatchRequestBody turns the list into one body, and
 * CallBatchRequest sends it. Steps that add a single field instead POST straight to a full https
 * URL built from _sSLServer through CallSLApiGetJObj, and they throw when that call returns null.
 * The 7.8.1 step PATCHes one field through SendDocumentRequest. Every step brackets its work with
 * LogMethodStarted and LogMethodEnded under _sCLASS_NAME, so the log shows where a failing step
 * stopped.
 */
using System;
using System.Collections.Generic;
using System.Xml.XPath;
using Obdalia.Int.Platform.BSPPlugin;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Obdalia.Int.Platform.BSPSAPB1SL
{
    public partial class BSPSAPB1SL : BSPBasePlugin
    {
        #region Create UDT and UDF
        /// <summary>
        /// Create Tables and Foemarted Serch Start From Version 2.3.0
        /// </summary>
        /// <returns></returns>
        private string CreateUDTandUDF_2_3_0()
        {
            // The method name is a hand-written literal that both log calls share, so the start
            // and end entries pair up in the log; keep it in step with the method name if that
            // changes.
            string sMETHOD_NAME = "CreateUDTandUDF_2_3_0";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);

            // Each entry's index argument equals its position in this list, 0 through 18 here for
            // 19 requests; keep the numbering consecutive when inserting or removing a request.
            List<ChildBatchRequest> requestIds = new List<ChildBatchRequest>();

            #region Add Tables

            //Create TRC_PackItems
            ChildBatchRequest request = new ChildBatchRequest(0, @"{""TableName"": ""TRC_PackItems"", ""TableDescription"": ""TRC_PACKITEMS"", ""TableType"": ""bott_NoObject""}", "/b1s/v1/UserTablesMD", Guid.NewGuid().ToString(), "POST");
            // The table request sits at index 0, ahead of the four field requests that name
            // @TRC_PackItems, so the table exists before its fields if the batch runs in list
            // order.
            requestIds.Add(request);

            // A field on a user table names that table with a leading "@" ("@TRC_PackItems"),
            // while the table itself was created with the plain name; without the "@" the request
            // would target a different table. Numeric fields give their width as EditSize (8
            // here), not Size.
            request = new ChildBatchRequest(1, @"{""Name"": ""TCKey"", ""Type"": ""db_Numeric"", ""EditSize"": 8, ""Description"": ""TCKey"", ""SubType"": ""st_None"", ""TableName"": ""@TRC_PackItems""}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            requestIds.Add(request);

            request = new ChildBatchRequest(2, @"{""Name"": ""ItemCode"", ""Type"": ""db_Alpha"", ""Size"": 20, ""Description"": ""Item Code"", ""SubType"": ""st_None"", ""TableName"": ""@TRC_PackItems""}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            requestIds.Add(request);

            request = new ChildBatchRequest(3, @"{""Name"": ""PkgCode"", ""Type"": ""db_Numeric"", ""EditSize"": 8, ""Description"": ""PkgCode"", ""SubType"": ""st_None"", ""TableName"": ""@TRC_PackItems""}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            requestIds.Add(request);

            // A float quantity field gives no Size; the SubType st_Quantity marks it as a quantity
            // value.
            request = new ChildBatchRequest(4, @"{""Name"": ""Quantity"", ""Type"": ""db_Float"", ""Description"": ""Quantity"", ""SubType"": ""st_Quantity"", ""TableName"": ""@TRC_PackItems""}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            requestIds.Add(request);

            // From here on some fields go onto system tables such as ODLN and DLN7, which are
            // named without the "@" prefix.
            request = new ChildBatchRequest(5, @"{""Name"": ""TRC_PkMt"", ""Type"": ""db_Alpha"", ""Size"": 30, ""Description"": ""Packing Method"", ""SubType"": ""st_None"", ""TableName"": ""ODLN""}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            requestIds.Add(request);

            request = new ChildBatchRequest(6, @"{""Name"": ""TRC_PkTy"", ""Type"": ""db_Alpha"", ""Size"": 30, ""Description"": ""Package Type"", ""SubType"": ""st_None"", ""TableName"": ""ODLN""}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            requestIds.Add(request);

            // No request in this file creates @TRC_PartnerData, so that table must already exist
            // before this batch runs, or this field and the next three have no table to attach to.
            request = new ChildBatchRequest(7, @"{""Name"": ""Routing"", ""Type"": ""db_Alpha"", ""Size"": 30, ""Description"": ""Routing"", ""SubType"": ""st_None"", ""TableName"": ""@TRC_PartnerData""}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            requestIds.Add(request);

            request = new ChildBatchRequest(8, @"{""Name"": ""PackMeth"", ""Type"": ""db_Alpha"", ""Size"": 30, ""Description"": ""Packing Method"", ""SubType"": ""st_None"", ""TableName"": ""@TRC_PartnerData""}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            requestIds.Add(request);

            request = new ChildBatchRequest(9, @"{""Name"": ""PackType"", ""Type"": ""db_Alpha"", ""Size"": 30, ""Description"": ""Package Type"", ""SubType"": ""st_None"", ""TableName"": ""@TRC_PartnerData""}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            requestIds.Add(request);

            // ValidValuesMD limits the one-character field to "Y" or "N", and the default "Y" is
            // one of those values, so new rows start with a valid entry.
            request = new ChildBatchRequest(10, @"{""Name"": ""PackRem"", ""Type"": ""db_Alpha"", ""Size"": 1, ""Description"": ""Auto-Pack Remainder"", ""SubType"": ""st_None"", ""TableName"": ""@TRC_PartnerData"",""ValidValuesMD"":[{""Value"":""Y"",""Description"":""Y""},{""Value"":""N"",""Description"":""N""}],""DefaultValue"":""Y""}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            requestIds.Add(request);

            // Alphanumeric field of width 30 on the system table DLN7.
            request = new ChildBatchRequest(11, @"{""Name"": ""TRC_UCC"", ""Type"": ""db_Alpha"", ""Size"": 30, ""Description"": ""UCC 128 #"", ""SubType"": ""st_None"", ""TableName"": ""DLN7""}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            requestIds.Add(request);

            //Create TRC_PartnerItems
            request = new ChildBatchRequest(12, @"{""TableName"": ""TRC_PartnerItems"", ""TableDescription"": ""TRC_PARTNERITEMS"", ""TableType"": ""bott_NoObject""}", "/b1s/v1/UserTablesMD", Guid.NewGuid().ToString(), "POST");
            // The second table is created at index 12, right before its fields at indices 13 to
            // 18, in the same table-then-fields order as above.
            requestIds.Add(request);

            request = new ChildBatchRequest(13, @"{""Name"": ""TCKey"", ""Type"": ""db_Numeric"", ""EditSize"": 8, ""Description"": ""TCKey"", ""SubType"": ""st_None"", ""TableName"": ""@TRC_PartnerItems""}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            requestIds.Add(request);

            request = new ChildBatchRequest(14, @"{""Name"": ""PrtnrNme"", ""Type"": ""db_Alpha"", ""Size"": 100, ""Description"": ""Partner Name"", ""SubType"": ""st_None"", ""TableName"": ""@TRC_PartnerItems""}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            requestIds.Add(request);

            request = new ChildBatchRequest(15, @"{""Name"": ""Type"", ""Type"": ""db_Alpha"", ""Size"": 30, ""Description"": ""Type"", ""SubType"": ""st_None"", ""TableName"": ""@TRC_PartnerItems""}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            requestIds.Add(request);

            request = new ChildBatchRequest(16, @"{""Name"": ""Document"", ""Type"": ""db_Alpha"", ""Size"": 30, ""Description"": ""Document"", ""SubType"": ""st_None"", ""TableName"": ""@TRC_PartnerItems""}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            requestIds.Add(request);

            request = new ChildBatchRequest(17, @"{""Name"": ""TRCField"", ""Type"": ""db_Alpha"", ""Size"": 30, ""Description"": ""TRC Field"", ""SubType"": ""st_None"", ""TableName"": ""@TRC_PartnerItems""}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            requestIds.Add(request);

            request = new ChildBatchRequest(18, @"{""Name"": ""SAPField"", ""Type"": ""db_Alpha"", ""Size"": 30, ""Description"": ""SAP Field"", ""SubType"": ""st_None"", ""TableName"": ""@TRC_PartnerItems""}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            requestIds.Add(request);

            #endregion

            // All 19 requests go out together as a single batch. CallBatchRequest gets the ETag of
            // the first entry, which needs a non-empty list; here it holds 19 entries.
            string body = GenerateBatchRequestBody(requestIds);
            CallBatchRequest(body, requestIds[0].ETag);

            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
            // The returned string is the version this step brings the schema to, in four-part
            // form.
            return "2.3.0.0";
        }
        /// <summary>
        /// Create Tables and Foemarted Serch Start From Version 2.4.0
        /// </summary>
        /// <returns></returns>
        private string CreateUDTandUDF_2_4_0()
        {
            string sMETHOD_NAME = "CreateUDTandUDF_2_4_0";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);

            // Only fields on the system tables ODLN and OITM are added here, so no table creation
            // has to come first; the indices run 0 to 3.
            List<ChildBatchRequest> requestIds = new List<ChildBatchRequest>();

            #region Add Tables
            ChildBatchRequest request = new ChildBatchRequest(0, @"{""Name"": ""TRC_PrGp"", ""Type"": ""db_Alpha"", ""Size"": 30, ""Description"": ""Product Group"", ""SubType"": ""st_None"", ""TableName"": ""ODLN""}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            requestIds.Add(request);
            request = new ChildBatchRequest(1, @"{""Name"": ""TRC_StAb"", ""Type"": ""db_Alpha"", ""Size"": 30, ""Description"": ""Store Abbreviation"", ""SubType"": ""st_None"", ""TableName"": ""ODLN""}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            requestIds.Add(request);
            request = new ChildBatchRequest(2, @"{""Name"": ""TRC_ClrDesc"", ""Type"": ""db_Alpha"", ""Size"": 30, ""Description"": ""Color Description"", ""SubType"": ""st_None"", ""TableName"": ""OITM""}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            requestIds.Add(request);
            request = new ChildBatchRequest(3, @"{""Name"": ""TRC_SzDesc"", ""Type"": ""db_Alpha"", ""Size"": 30, ""Description"": ""Size Description"", ""SubType"": ""st_None"", ""TableName"": ""OITM""}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            requestIds.Add(request);
            #endregion

            // The four field requests go out as one batch, and the ETag comes from entry 0.
            string body = GenerateBatchRequestBody(requestIds);
            CallBatchRequest(body, requestIds[0].ETag);

            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
            // Returns the version this step stands for.
            return "2.4.0.0";
        }
        /// <summary>
        /// Create Tables and Foemarted Serch Start From Version 2.7.0
        /// </summary>
        /// <returns></returns>
        private string CreateUDTandUDF_2_7_0()
        {
            string sMETHOD_NAME = "CreateUDTandUDF_2_7_0";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);
            // A single field does not go through the batch path: the full URL is built from
            // _sSLServer with an https scheme, whereas the batch entries carry only the relative
            // path.
            string sURLs = @"https://" + _sSLServer + @"/b1s/v1/UserFieldsMD";
            // Float quantity field on DLN7. Unlike the float field in the 2.3.0 step, it also
            // gives a Size of 10.
            string UDF = @"{""Name"": ""TRC_CARTONCT"", ""Type"": ""db_Float"", ""Size"": 10, ""Description"": ""Carton Count"", ""SubType"": ""st_Quantity"", ""TableName"": ""DLN7""}";

            // CallSLApiGetJObj posts the JSON body to the URL and returns the reply as a JObject;
            // a null reply counts as failure.
            JObject oMessage = CallSLApiGetJObj(sURLs, UDF, "POST");

            if (oMessage == null)
            {
                // The exception names both the field and the table. Because it is thrown before
                // LogMethodEnded, the log shows a start with no matching end, and this step's
                // version string is never returned.
                throw new Exception(string.Format("Add UDF {0} in Table {1} Failed.", "TRC_CARTONCT", "DLN7"));
            }

            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
            // Reached only when the POST produced a non-null reply.
            return "2.7.0.0";
        }

        /// <summary>
        /// Create Tables and Foemarted Serch Start From Version 2.9.0
        /// </summary>
        /// <returns></returns>
        private string CreateUDTandUDF_2_9_0()
        {
            string sMETHOD_NAME = "CreateUDTandUDF_2_9_0";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);

            // Three yes/no flag fields for @TRC_PartnerData, with indices 0 to 2.
            List<ChildBatchRequest> requestIds = new List<ChildBatchRequest>();

            ChildBatchRequest request = null;
            // A one-character Y/N field whose default is "Y", the same pattern as PackRem in the
            // 2.3.0 step.
            request = new ChildBatchRequest(0, @"{""Name"": ""InComPack"", ""Type"": ""db_Alpha"", ""Size"": 1, ""Description"": ""Include Com in Package"", ""SubType"": ""st_None"", ""TableName"": ""@TRC_PartnerData"",""ValidValuesMD"":[{""Value"":""Y"",""Description"":""Y""},{""Value"":""N"",""Description"":""N""}],""DefaultValue"":""Y""}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            requestIds.Add(request);

            request = new ChildBatchRequest(1, @"{""Name"": ""InComExInv"", ""Type"": ""db_Alpha"", ""Size"": 1, ""Description"": ""Include Invoice Com in Export"", ""SubType"": ""st_None"", ""TableName"": ""@TRC_PartnerData"",""ValidValuesMD"":[{""Value"":""Y"",""Description"":""Y""},{""Value"":""N"",""Description"":""N""}],""DefaultValue"":""Y""}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            requestIds.Add(request);

            // This field labels its values "Yes" and "No" while the two before it use "Y" and "N";
            // only the descriptions differ, and the stored values are "Y" or "N" in all three.
            request = new ChildBatchRequest(2, @"{""Name"": ""InComExAsn"", ""Type"": ""db_Alpha"", ""Size"": 1, ""Description"": ""Include ASN Com in Export"", ""SubType"": ""st_None"", ""TableName"": ""@TRC_PartnerData"",""ValidValuesMD"":[{""Value"":""Y"",""Description"":""Yes""},{""Value"":""N"",""Description"":""No""}],""DefaultValue"":""Y""}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            requestIds.Add(request);

            // The three flags go out as one batch with the ETag of entry 0.
            string body = GenerateBatchRequestBody(requestIds);
            CallBatchRequest(body, requestIds[0].ETag);

            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
            return "2.9.0.0";
        }

        /// <summary>
        /// Create Tables and Foemarted Serch Start From Version 3.0.0
        /// </summary>
        /// <returns></returns>
        private string CreateUDTandUDF_3_0_0()
        {
            string sMETHOD_NAME = "CreateUDTandUDF_3_0_0";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);

            List<ChildBatchRequest> requestIds = new List<ChildBatchRequest>();

            ChildBatchRequest request = null;
            // Alphanumeric field of width 16 on DLN7, placed ahead of the ODLN field in the batch.
            request = new ChildBatchRequest(0, @"{""Name"": ""TRC_BaseEntry"", ""Type"": ""db_Alpha"", ""Size"": 16, ""Description"": ""Sales Order"", ""SubType"": ""st_None"", ""TableName"": ""DLN7""}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            requestIds.Add(request);

            request = new ChildBatchRequest(1, @"{""Name"": ""TRC_ConsSt"", ""Type"": ""db_Alpha"", ""Size"": 30, ""Description"": ""Consol Store number"", ""SubType"": ""st_None"", ""TableName"": ""ODLN""}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            requestIds.Add(request);
            // The two field requests go out as one batch with the ETag of entry 0.
            string body = GenerateBatchRequestBody(requestIds);
            CallBatchRequest(body, requestIds[0].ETag);

            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
            return "3.0.0.0";
        }

        /// <summary>
        /// Create Tables and Foemarted Serch Start From Version 7.2.2
        /// </summary>
        /// <returns></returns>
        private string CreateUDTandUDF_7_2_2()
        {
            string sMETHOD_NAME = "CreateUDTandUDF_7_2_2";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);

            List<ChildBatchRequest> requestIds = new List<ChildBatchRequest>();
            // This is the largest step here: 20 requests, indices 0 to 19, mixing new fields on
            // existing user tables, two new tables with their fields, and new fields on DLN7 and
            // ODLN.
            ChildBatchRequest request = null;
            //Create TRC_PartnerConfig

            request = new ChildBatchRequest(0, @"{""Name"": ""CardName"", ""Type"": ""db_Alpha"", ""Size"": 100,  ""Description"": ""Business Partner Name"", ""SubType"": ""st_None"", ""TableName"": ""@TRC_PartnerConfig""}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            requestIds.Add(request);
            // FatherCard has the same width, 15, on both config tables, so a value copied from one
            // table to the other is not cut short.
            request = new ChildBatchRequest(1, @"{""Name"": ""FatherCard"", ""Type"": ""db_Alpha"", ""Size"": 15, ""Description"": ""Conl BP Code"", ""SubType"": ""st_None"", ""TableName"": ""@TRC_PartnerConfig""}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            requestIds.Add(request);
            //Create TRC_TempBPConfig
            request = new ChildBatchRequest(2, @"{""Name"": ""FatherCard"", ""Type"": ""db_Alpha"", ""Size"": 15, ""Description"": ""Conl BP Code"", ""SubType"": ""st_None"", ""TableName"": ""@TRC_TempBPConfig""}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            requestIds.Add(request);

            // Numeric field with EditSize 8, the same form as the TCKey fields in the 2.3.0 step.
            request = new ChildBatchRequest(3, @"{""Name"": ""SelectMark"", ""Type"": ""db_Numeric"", ""EditSize"":8, ""Description"": ""Select Mark"", ""SubType"": ""st_None"", ""TableName"": ""@TRC_TempBPConfig""}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            requestIds.Add(request);
            //Create TRC_AUTOPACK
            request = new ChildBatchRequest(4, @"{""TableName"": ""TRC_AUTOPACK"", ""TableDescription"": ""TRC_AUTOPACK"", ""TableType"": ""bott_NoObject""}", "/b1s/v1/UserTablesMD", Guid.NewGuid().ToString(), "POST");
            // TRC_AUTOPACK is created at index 4, ahead of its two fields at indices 5 and 6.
            requestIds.Add(request);

            request = new ChildBatchRequest(5, @"{""Name"": ""TemplateID"", ""Type"": ""db_Alpha"", ""Size"": 101, ""Description"": ""Template ID"", ""SubType"": ""st_None"", ""TableName"": ""@TRC_AUTOPACK""}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            // TemplateID uses width 101 here and also at indices 10 and 14 and in TRC_Temp at
            // index 17, so one template ID fits unchanged in every table that stores it.
            requestIds.Add(request);

            request = new ChildBatchRequest(6, @"{""Name"": ""TemplateDesc"",""Type"": ""db_Alpha"", ""Size"": 101, ""Description"": ""Template Description"", ""SubType"": ""st_None"", ""TableName"": ""@TRC_AUTOPACK""}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            requestIds.Add(request);
            //Create TRC_AUTOPACKITEMS
            request = new ChildBatchRequest(7, @"{""TableName"": ""TRC_AUTOPACKITEMS"", ""TableDescription"": ""TRC_AUTOPACKITEMS"", ""TableType"": ""bott_NoObject""}", "/b1s/v1/UserTablesMD", Guid.NewGuid().ToString(), "POST");
            // TRC_AUTOPACKITEMS is created at index 7, ahead of its five fields at indices 8 to
            // 12.
            requestIds.Add(request);

            // LineNum is stored as alphanumeric text of width 8, not as a number, so sorting by it
            // follows text order.
            request = new ChildBatchRequest(8, @"{""Name"": ""LineNum"", ""Type"": ""db_Alpha"", ""Size"": 8, ""Description"": ""Line Number"", ""SubType"": ""st_None"", ""TableName"": ""@TRC_AUTOPACKITEMS""}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            requestIds.Add(request);

            request = new ChildBatchRequest(9, @"{""Name"": ""ItemCode"", ""Type"": ""db_Alpha"", ""Size"": 30, ""Description"": ""Item Code"", ""SubType"": ""st_None"", ""TableName"": ""@TRC_AUTOPACKITEMS""}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            requestIds.Add(request);

            request = new ChildBatchRequest(10, @"{""Name"": ""TemplateID"", ""Type"": ""db_Alpha"", ""Size"": 101, ""Description"": ""Template ID"", ""SubType"": ""st_None"", ""TableName"": ""@TRC_AUTOPACKITEMS""}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            requestIds.Add(request);

            // Package size and, next, box number are numeric fields with EditSize 11.
            request = new ChildBatchRequest(11, @"{""Name"": ""PkSz"", ""Type"": ""db_Numeric"", ""EditSize"": 11, ""Description"": ""Package Size"", ""SubType"": ""st_None"", ""TableName"": ""@TRC_AUTOPACKITEMS""}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            requestIds.Add(request);

            request = new ChildBatchRequest(12, @"{""Name"": ""BoxNum"", ""Type"": ""db_Numeric"", ""EditSize"": 11, ""Description"": ""Box Number"",  ""SubType"": ""st_None"", ""TableName"": ""@TRC_AUTOPACKITEMS""}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            requestIds.Add(request);
            //Create AutoPackType and TemplateID in TRC_PARTNERData
            request = new ChildBatchRequest(13, @"{""Name"": ""AutoPackType"", ""Type"": ""db_Alpha"", ""Size"": 100, ""Description"": ""Auto Pack type"", ""SubType"": ""st_None"", ""TableName"": ""@TRC_PARTNERData""}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            requestIds.Add(request);

            // Here the table is spelled "@TRC_PARTNERData", while the 2.3.0 and 2.9.0 steps spell
            // it "@TRC_PartnerData".
            request = new ChildBatchRequest(14, @"{""Name"": ""TemplateID"", ""Type"": ""db_Alpha"", ""Size"": 101, ""Description"": ""Template ID"", ""SubType"": ""st_None"", ""TableName"": ""@TRC_PARTNERData""}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            requestIds.Add(request);
            //Create TRC_PalletID in DLN7
            request = new ChildBatchRequest(15, @"{""Name"": ""TRC_PalletID"", ""Type"": ""db_Alpha"", ""Size"": 25, ""Description"": ""Pallet ID"", ""SubType"": ""st_None"", ""TableName"": ""DLN7""}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            requestIds.Add(request);

            //Create TRC_SELECTMARK in DLN7
            request = new ChildBatchRequest(16, @"{""Name"": ""TRC_SELECTMARK"", ""Type"": ""db_Alpha"", ""Size"": 10, ""Description"": ""Select Mark"", ""SubType"": ""st_None"", ""TableName"": ""DLN7""}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            // Alphanumeric select mark of width 10 on DLN7; the select mark on @TRC_TempBPConfig
            // at index 3 is numeric instead.
            requestIds.Add(request);

            //Create TRC_Temp in ODLN
            request = new ChildBatchRequest(17, @"{""Name"": ""TRC_Temp"", ""Type"": ""db_Alpha"", ""Size"": 101, ""Description"": ""Template ID"", ""SubType"": ""st_None"", ""TableName"": ""ODLN""}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            requestIds.Add(request);

            //Create TRC_APkTp in ODLN
            request = new ChildBatchRequest(18, @"{""Name"": ""TRC_APkTp"", ""Type"": ""db_Alpha"", ""Size"": 100, ""Description"": ""Auto-Pack Type"", ""SubType"": ""st_None"", ""TableName"": ""ODLN"",""ValidValuesMD"":[{""Value"":""Pure Carton"",""Description"":""Pure Carton""},{""Value"":""Mixed Carton"",""Description"":""Mixed Carton""},{""Value"":""Drop-Ship"",""Description"":""Drop-Ship""}],""DefaultValue"":""Pure Carton""}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            // Three allowed values with "Pure Carton" as the default. Width 100 leaves room for
            // the longest value, "Mixed Carton" at 12 characters.
            requestIds.Add(request);

            //Create TRC_PackR in ODLN
            request = new ChildBatchRequest(19, @"{""Name"": ""TRC_PackR"", ""Type"": ""db_Alpha"", ""Size"": 1, ""Description"": ""Auto-Pack Remainder"", ""SubType"": ""st_None"", ""TableName"": ""ODLN"",""ValidValuesMD"":[{""Value"":""Y"",""Description"":""Yes""},{""Value"":""N"",""Description"":""No""}],""DefaultValue"":""Y""}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            // Y/N remainder flag on ODLN with default "Y", matching PackRem on the partner table.
            requestIds.Add(request);

            // All 20 requests go out as one batch, and the ETag comes from entry 0.
            string body = GenerateBatchRequestBody(requestIds);
            CallBatchRequest(body, requestIds[0].ETag);

            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
            // Returns the version this step stands for.
            return "7.2.2.0";
        }
        /// <summary>
        /// Create Tables and Foemarted Serch Start From Version 7.4.4
        /// </summary>
        /// <returns></returns>
        private string CreateUDTandUDF_7_4_4()
        {
            string sMETHOD_NAME = "CreateUDTandUDF_7_4_4";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);
            // Single-field step: it posts directly to the full https URL rather than through a
            // batch.
            string sURLs = @"https://" + _sSLServer + @"/b1s/v1/UserFieldsMD";
            string UDF = @"{""Name"": ""TRC_3PL"", ""Type"": ""db_Alpha"", ""Size"": 100, ""Description"": ""3PL"", ""SubType"": ""st_None"", ""TableName"": ""ODLN""}";

            // A null reply means the field was not added and leads to the exception below.
            JObject oMessage = CallSLApiGetJObj(sURLs, UDF, "POST");

            if (oMessage == null)
            {
                // Thrown before LogMethodEnded, so the log shows the start entry without a
                // matching end.
                throw new Exception(string.Format("Add UDF {0} in Table {1} Failed.", "TRC_3PL", "ODLN"));
            }

            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
            return "7.4.4.0";
        }

        /// <summary>
        /// Create Tables and Foemarted Serch Start From Version 7.8.1
        /// </summary>
        /// <returns></returns>
        private string CreateUDTandUDF_7_8_1()
        {
            string sMETHOD_NAME = "CreateUDTandUDF_7_8_1";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);
            // The URL picks out one existing ODLN field by its key, TableName plus FieldID 0,
            // rather than by name, and the call below updates it rather than creating a new field.
            string sURLs = @"https://" + _sSLServer + @"/b1s/v1/UserFieldsMD(TableName='ODLN',FieldID=0)";
            // The body carries only the list of six allowed values and a default. The default
            // "SOI" is one of the listed values; a default missing from the list would not match
            // any allowed value.
            string FldMD = @"{""ValidValuesMD"":[{ ""Value"":""SOI"",""Description"":""No Pack""},{ ""Value"":""SOIP"",""Description"":""Standard""},{""Value"":""SOPI"",""Description"":""Pick and Pack""},{""Value"":""SOITP"",""Description"":""Pallet Standard""},{""Value"":""SOTPI"",""Description"":""Pallet Pick and Pack""},{ ""Value"":""No ASN"",""Description"":""No ASN""}],""DefaultValue"":""SOI""}";
            // The literal is parsed into a JObject because that is what SendDocumentRequest takes;
            // malformed JSON here would throw from JsonConvert before any request is sent.
            JObject stJson = JsonConvert.DeserializeObject<JObject>(FldMD);
            // Unlike the POST steps, nothing here checks what this call returns before logging the
            // end and returning.
            SendDocumentRequest(sURLs, stJson, "PATCH");
            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
            return "7.8.1.0";
        }
        /// <summary>
        /// Create Tables and Foemarted Serch Start From Version 7.8.3-49
        /// </summary>
        /// <returns></returns>
        private string CreateUDTandUDF_7_8_3_49()
        {
            string sMETHOD_NAME = "CreateUDTandUDF_7_8_3_49";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);
            List<ChildBatchRequest> requestIds = new List<ChildBatchRequest>();
            ChildBatchRequest request = null;
            // These two Y/N fields go onto @TRC_AUTOPACKITEMS, which CreateUDTandUDF_7_2_2
            // creates, so that table must already exist when this batch runs.
            request = new ChildBatchRequest(0, @"{""Name"": ""BOM"", ""Type"": ""db_Alpha"", ""Size"": 1, ""Description"": ""BOM"", ""SubType"": ""st_None"", ""TableName"": ""@TRC_AUTOPACKITEMS"",""ValidValuesMD"":[{""Value"":""Y"",""Description"":""Yes""},{""Value"":""N"",""Description"":""No""}],""DefaultValue"":""Y""}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            requestIds.Add(request);

            request = new ChildBatchRequest(1, @"{""Name"": ""Component"", ""Type"": ""db_Alpha"", ""Size"": 1, ""Description"": ""Component"", ""SubType"": ""st_None"", ""TableName"": ""@TRC_AUTOPACKITEMS"",""ValidValuesMD"":[{""Value"":""Y"",""Description"":""Yes""},{""Value"":""N"",""Description"":""No""}],""DefaultValue"":""Y""}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            requestIds.Add(request);

            // A second field named "Component" goes onto DLN8. Field names only need to be unique
            // within one table, so the same name can sit here and on @TRC_AUTOPACKITEMS. This
            // request gives no Description and no allowed values.
            request = new ChildBatchRequest(2, @"{""Name"": ""Component"", ""Type"": ""db_Alpha"", ""Size"": 1, ""SubType"": ""st_None"", ""TableName"": ""DLN8""}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            requestIds.Add(request);

            // The three field requests go out as one batch with the ETag of entry 0.
            string body = GenerateBatchRequestBody(requestIds);
            CallBatchRequest(body, requestIds[0].ETag);

            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
            // The fourth part of this version string is 49 rather than 0, following the method
            // name.
            return "7.8.3.49";
        }
        /// <summary>
        /// Create Tables and Foemarted Serch Start From Version 7.8.4
        /// </summary>
        /// <returns></returns>
        private string CreateUDTandUDF_7_8_4()
        {
            string sMETHOD_NAME = "CreateUDTandUDF_7_8_4";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);
            string sURLs = @"https://" + _sSLServer + @"/b1s/v1/UserFieldsMD";
            // A date field gives no Size, and it also gives no allowed values or default.
            string UDF = @"{""Name"": ""TRC_PODt"", ""Type"": ""db_Date"",""Description"": ""PO Date"", ""SubType"": ""st_None"", ""TableName"": ""ODLN""}";

            JObject oMessage = CallSLApiGetJObj(sURLs, UDF, "POST");

            if (oMessage == null)
            {
                throw new Exception(string.Format("Add UDF {0} in Table {1} Failed.", "TRC_PODt", "ODLN"));
            }

            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
            return "7.8.4.0";
        }

        /// <summary>
        /// Create Tables and Foemarted Serch Start From Version 7.8.4.1
        /// </summary>
        /// <returns></returns>
        private string CreateUDTandUDF_7_8_4_1()
        {
            string sMETHOD_NAME = "CreateUDTandUDF_7_8_4_1";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);
            string sURLs = @"https://" + _sSLServer + @"/b1s/v1/UserFieldsMD";
            // Y/N field whose default is "N"; the allowed values are listed with "N" first.
            string UDF = @"{""Name"": ""TRC_NOEDI"", ""Type"": ""db_Alpha"", ""Size"": 1, ""Description"": ""No EDI"", ""SubType"": ""st_None"", ""TableName"": ""ODLN"",""ValidValuesMD"":[{""Value"":""N"",""Description"":""No""},{""Value"":""Y"",""Description"":""Yes""}],""DefaultValue"":""N""}";

            JObject oMessage = CallSLApiGetJObj(sURLs, UDF, "POST");

            if (oMessage == null)
            {
                // Thrown before LogMethodEnded, so this step's version string is not returned.
                throw new Exception(string.Format("Add UDF {0} in Table {1} Failed.", "TRC_NOEDI", "ODLN"));
            }

            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
            return "7.8.4.1";
        }


        /// <summary>
        /// Create Tables and Foemarted Serch Start From Version 7.8.2
        /// </summary>
        /// <returns></returns>
        private string CreateUDTandUDF_7_8_2()
        {
            string sMETHOD_NAME = "CreateUDTandUDF_7_8_2";
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);
            // Two alphanumeric fields of width 30, one on DLN1 and one on DLN7, sent together as
            // one batch.
            List<ChildBatchRequest> requestIds = new List<ChildBatchRequest>();
            //Create Track No. SOI  in DLN1(New Delivery)
            ChildBatchRequest request = new ChildBatchRequest(0, @"{""Name"": ""TRC_TRACK_SOI"", ""Type"": ""db_Alpha"", ""Size"": 30, ""Description"": ""Track No. SOI"", ""SubType"": ""st_None"", ""TableName"": ""DLN1""}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            requestIds.Add(request);


            //Create Tracking Number  in DLN7(Delivery)
            request = new ChildBatchRequest(1, @"{""Name"": ""TRC_TRACK"", ""Type"": ""db_Alpha"", ""Size"": 30, ""Description"": ""Tracking Number"", ""SubType"": ""st_None"", ""TableName"": ""DLN7""}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            // Index 1 follows the DLN1 field at index 0; the two requests are independent of each
            // other because both target system tables that already exist.
            requestIds.Add(request);

            // The two field requests go out as one batch with the ETag of entry 0.
            string body = GenerateBatchRequestBody(requestIds);
            CallBatchRequest(body, requestIds[0].ETag);

            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);
            return "7.8.2.0";
        }



        #endregion
    }
}
