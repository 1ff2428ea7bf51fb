/*
 * Adds user-defined tables and fields to the company database through the Service Layer, and keeps
 * the stored schema version in a configuration table. Each CreateUDTandUDF method either posts one
 * field definition directly or fills a list of ChildBatchRequest items. A batched method turns
 * that list into a multipart body with GenerateBatchRequestBody, sends it to the $batch endpoint
 * through CallBatchRequest, and returns the version string its name ends with. In every batch the
 * item with Id 0 is sent as its own part and Ids 1 onward go into one changeset, so Ids must equal
 * the list positions, start at 0 and cover at least two items. GetDBVersion and UpdateDBVersion
 * read and patch the DBVersion row with Code "1" that CreatePRIVARAConfigValuesReocord inserts,
 * and CheckUDTExist tests whether a table is already defined.
 */
using System;
using System.Text;
using System.Net;
using System.Xml.Linq;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Obdalia.Int.Platform.BSPPlugin;

namespace Obdalia.Int.Platform.BSPSAPB1SL
{
    public partial class BSPSAPB1SL : BSPBasePlugin
    {

        #region Private Methods

        private string CreateUDTandUDF_7_8_4_52()
        {
            // The method name is passed to the start and end log calls; if the batch call throws,
            // the end log line is not written.
            string sac_CONSTNAME = "CreateUDTandUDF_7_8_4_52";
            LogMethodStarted(_sCLASS_NAME, sac_CONSTNAME);

            // The table is created at Id 0, outside the changeset, so it exists before any field
            // in the changeset refers to "@PRIVARA_labelConfig". Tables are created by the name
            // without the prefix, and their fields refer to them with a leading "@".
            List<ChildBatchRequest> batchRequest = new List<ChildBatchRequest>();
            ChildBatchRequest requestItem = new ChildBatchRequest(0, "{\"TableName\": \"PRIVARA_labelConfig\", \"TableDescription\": \"PRIVARA_LABELCONFIG\", \"TableType\": \"bott_NoObject\"}", "/b1s/v1/UserTablesMD", Guid.NewGuid().ToString(), "POST");
            batchRequest.Add(requestItem);
            // Flag fields are one character wide, with Y and N as their listed values and Y as the
            // default.
            requestItem = new ChildBatchRequest(1, "{\"Name\": \"UseCloudLabeling\", \"Type\": \"db_Alpha\", \"Size\": 1, \"Description\": \"Print labeling by APM\", \"SubType\": \"st_None\", \"TableName\": \"@PRIVARA_labelConfig\",\"ValidValuesMD\":[{\"Value\":\"Y\",\"Description\":\"Y\"},{\"Value\":\"N\",\"Description\":\"N\"}],\"DefaultValue\":\"Y\"}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            batchRequest.Add(requestItem);
            requestItem = new ChildBatchRequest(2, "{\"Name\": \"PrtSpcLbl\", \"Type\": \"db_Alpha\", \"Size\": 1, \"Description\": \"Print Specific Label\", \"SubType\": \"st_None\", \"TableName\": \"@PRIVARA_labelConfig\",\"ValidValuesMD\":[{\"Value\":\"Y\",\"Description\":\"Y\"},{\"Value\":\"N\",\"Description\":\"N\"}],\"DefaultValue\":\"Y\"}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            batchRequest.Add(requestItem);
            requestItem = new ChildBatchRequest(3, "{\"Name\": \"SortCol1\", \"Type\": \"db_Alpha\", \"Size\": 30, \"Description\": \"Sort Column 1\", \"SubType\":\"st_None\", \"TableName\": \"@PRIVARA_labelConfig\"}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            batchRequest.Add(requestItem);
            requestItem = new ChildBatchRequest(4, "{\"Name\": \"SortCol2\", \"Type\": \"db_Alpha\", \"Size\": 30, \"Description\": \"Sort Column 2\", \"SubType\":\"st_None\", \"TableName\": \"@PRIVARA_labelConfig\"}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            batchRequest.Add(requestItem);
            requestItem = new ChildBatchRequest(5, "{\"Name\": \"SortCol3\", \"Type\": \"db_Alpha\", \"Size\": 30, \"Description\": \"Sort Column 3\", \"SubType\":\"st_None\", \"TableName\": \"@PRIVARA_labelConfig\"}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            batchRequest.Add(requestItem);
            requestItem = new ChildBatchRequest(6, "{\"Name\": \"SortPrtVal\", \"Type\": \"db_Alpha\", \"Size\": 10, \"Description\": \"Partner Sort Value\", \"SubType\": \"st_None\", \"TableName\": \"@PRIVARA_labelConfig\"}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            batchRequest.Add(requestItem);
            requestItem = new ChildBatchRequest(7, "{\"Name\": \"SortShpVal\", \"Type\": \"db_Alpha\", \"Size\": 10, \"Description\": \"Shipment ID Sort Value\", \"SubType\": \"st_None\", \"TableName\": \"@PRIVARA_labelConfig\"}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            batchRequest.Add(requestItem);
            requestItem = new ChildBatchRequest(8, "{\"Name\": \"SortVal1\", \"Type\": \"db_Alpha\", \"Size\": 10, \"Description\": \"Column 1 Sort Value\", \"SubType\": \"st_None\", \"TableName\": \"@PRIVARA_labelConfig\"}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            batchRequest.Add(requestItem);
            requestItem = new ChildBatchRequest(9, "{\"Name\": \"SortVal2\", \"Type\": \"db_Alpha\", \"Size\": 10, \"Description\": \"Column 2 Sort Value\", \"SubType\": \"st_None\", \"TableName\": \"@PRIVARA_labelConfig\"}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            batchRequest.Add(requestItem);
            requestItem = new ChildBatchRequest(10, "{\"Name\": \"SortVal3\", \"Type\": \"db_Alpha\", \"Size\": 10, \"Description\": \"Column 3 Sort Value\", \"SubType\": \"st_None\", \"TableName\": \"@PRIVARA_labelConfig\"}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            batchRequest.Add(requestItem);
            requestItem = new ChildBatchRequest(11, "{\"Name\": \"Profile\", \"Type\": \"db_Alpha\", \"Size\": 6, \"Description\": \"Profile ID\", \"SubType\": \"st_None\", \"TableName\": \"@PRIVARA_labelConfig\"}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            batchRequest.Add(requestItem);
            // Id 12 creates the second table inside the changeset, and its two fields follow at
            // Ids 13 and 14, so the table is requested before the fields that point at it.
            requestItem = new ChildBatchRequest(12, "{\"TableName\": \"PRIVARA_labelPrinted\", \"TableDescription\": \"PRIVARA_LABELPRINTED\", \"TableType\": \"bott_NoObject\"}", "/b1s/v1/UserTablesMD", Guid.NewGuid().ToString(), "POST");
            batchRequest.Add(requestItem);
            requestItem = new ChildBatchRequest(13, "{\"Name\": \"UCC\", \"Type\": \"db_Alpha\", \"Size\": 30, \"Description\": \"UCC 128\", \"SubType\": \"st_None\", \"TableName\": \"@PRIVARA_labelPrinted\"}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            batchRequest.Add(requestItem);
            // Date fields carry no Size, unlike the Alpha fields above.
            requestItem = new ChildBatchRequest(14, "{\"Name\": \"PrintedDate\", \"Type\": \"db_Date\", \"Description\": \"Printed Date\", \"SubType\": \"st_None\", \"TableName\": \"@PRIVARA_labelPrinted\"}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            batchRequest.Add(requestItem);

            // Ids 0 to 14 match the list positions. GenerateBatchRequestBody relies on this to
            // keep Id 0 outside the changeset and to close both boundaries after Id 14.
            string body = GenerateBatchRequestBody(batchRequest);
            // The Id 0 ETag is the GUID the body uses as its batch boundary, so that same value is
            // passed along with the body.
            CallBatchRequest(body, batchRequest[0].ETag);

            LogMethodEnded(_sCLASS_NAME, sac_CONSTNAME);
            return "7.8.4.52";
        }

        /// <summary>
        /// Adds three 30-character text fields to ODLN and to OPKL, and an AgreementNo field to
        /// OOAT. No table is created, so Id 0 is a field request that is still sent as its own part
        /// ahead of the changeset.
        /// </summary>
        private string CreateUDTandUDF_7_8_6_16()
        {
            string sac_CONSTNAME = "CreateUDTandUDF_7_8_6_16";
            LogMethodStarted(_sCLASS_NAME, sac_CONSTNAME);

            List<ChildBatchRequest> batchRequest = new List<ChildBatchRequest>();
            ChildBatchRequest requestItem = new ChildBatchRequest(0, "{\"Name\": \"PRIVARA_UDF1\", \"Type\": \"db_Alpha\", \"Size\": 30, \"Description\": \"UDF1\", \"SubType\": \"st_None\", \"TableName\": \"ODLN\"}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            batchRequest.Add(requestItem);
            requestItem = new ChildBatchRequest(1, "{\"Name\": \"PRIVARA_UDF2\", \"Type\": \"db_Alpha\", \"Size\": 30, \"Description\": \"UDF2\", \"SubType\": \"st_None\", \"TableName\": \"ODLN\"}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            batchRequest.Add(requestItem);
            requestItem = new ChildBatchRequest(2, "{\"Name\": \"PRIVARA_UDF3\", \"Type\": \"db_Alpha\", \"Size\": 30, \"Description\": \"UDF3\", \"SubType\": \"st_None\", \"TableName\": \"ODLN\"}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            batchRequest.Add(requestItem);
            // The field names of Ids 0 to 2 are reused here; TableName decides which table each
            // request adds its field to.
            requestItem = new ChildBatchRequest(3, "{\"Name\": \"PRIVARA_UDF1\", \"Type\": \"db_Alpha\", \"Size\": 30, \"Description\": \"UDF1\", \"SubType\": \"st_None\", \"TableName\": \"OPKL\"}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            batchRequest.Add(requestItem);
            requestItem = new ChildBatchRequest(4, "{\"Name\": \"PRIVARA_UDF2\", \"Type\": \"db_Alpha\", \"Size\": 30, \"Description\": \"UDF2\", \"SubType\": \"st_None\", \"TableName\": \"OPKL\"}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            batchRequest.Add(requestItem);
            requestItem = new ChildBatchRequest(5, "{\"Name\": \"PRIVARA_UDF3\", \"Type\": \"db_Alpha\", \"Size\": 30, \"Description\": \"UDF3\", \"SubType\": \"st_None\", \"TableName\": \"OPKL\"}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            batchRequest.Add(requestItem);
            requestItem = new ChildBatchRequest(6, "{\"Name\": \"PRIVARA_AgreementNo\", \"Type\": \"db_Alpha\", \"Size\": 30, \"Description\": \"AgreementNo\", \"SubType\": \"st_None\", \"TableName\": \"OOAT\"}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            batchRequest.Add(requestItem);

            string body = GenerateBatchRequestBody(batchRequest);
            CallBatchRequest(body, batchRequest[0].ETag);

            LogMethodEnded(_sCLASS_NAME, sac_CONSTNAME);
            return "7.8.6.16";
        }

        /// <summary>
        /// Adds one 40-character field to ODLN with a single POST to UserFieldsMD rather than a
        /// batch.
        /// </summary>
        private string CreateUDTandUDF_8_2_0_1()
        {
            string sac_CONSTNAME = "CreateUDTandUDF_8_2_0_1";
            LogMethodStarted(_sCLASS_NAME, sac_CONSTNAME);

            string sUrl = "https://" + _sSLServer + "/b1s/v1/UserFieldsMD";
            string sBody = "{\"Name\": \"PRIVARA_DocLookupID\", \"Type\": \"db_Alpha\", \"Size\": 40, \"Description\": \"Doc Lookup ID\", \"SubType\": \"st_None\", \"TableName\": \"ODLN\"}";
            // A null result is treated as failure and turned into an exception naming the field
            // and table, so the version string is returned only when the call produced a result.
            JObject objResult = CallSLApiGetJObj(sUrl, sBody, "POST");
            if (objResult == null)
            {
                throw new Exception(string.Format("Add UDF {0} in Table {1} Failed.", "PRIVARA_DocLookupID", "ODLN"));
            }

            LogMethodEnded(_sCLASS_NAME, sac_CONSTNAME);
            return "8.2.0.1";
        }
        /// <summary>
        /// Adds a label type field and a Y/N ValRF flag to the labelConfig table. That table is
        /// created by CreateUDTandUDF_7_8_4_52, which must have run first for these field requests
        /// to have a target.
        /// </summary>
        private string CreateUDTandUDF_8_2_0_68()
        {
            string sac_CONSTNAME = "CreateUDTandUDF_8_2_0_68";
            LogMethodStarted(_sCLASS_NAME, sac_CONSTNAME);

            List<ChildBatchRequest> batchRequest = new List<ChildBatchRequest>();
            // Id 0 is a field request here, so it travels in its own part before the changeset
            // that holds ValRF.
            ChildBatchRequest requestItem = new ChildBatchRequest(0, "{\"Name\": \"LblType\", \"Type\": \"db_Alpha\", \"Size\": 10, \"Description\": \"Label Type\", \"SubType\":\"st_None\", \"TableName\": \"@PRIVARA_labelConfig\"}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            batchRequest.Add(requestItem);
            requestItem = new ChildBatchRequest(1, "{\"Name\": \"ValRF\", \"Type\": \"db_Alpha\", \"Size\": 1, \"Description\": \"Validate Required Fields\", \"SubType\": \"st_None\", \"TableName\": \"@PRIVARA_labelConfig\",\"ValidValuesMD\":[{\"Value\":\"Y\",\"Description\":\"Y\"},{\"Value\":\"N\",\"Description\":\"N\"}],\"DefaultValue\":\"Y\"}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            batchRequest.Add(requestItem);

            string body = GenerateBatchRequestBody(batchRequest);
            CallBatchRequest(body, batchRequest[0].ETag);

            LogMethodEnded(_sCLASS_NAME, sac_CONSTNAME);
            return "8.2.0.68";
        }

        /// <summary>
        /// Creates the ShipmentAuto table at Id 0, then adds its date range, option list and error
        /// message fields inside the changeset.
        /// </summary>
        private string CreateUDTandUDF_8_4_1_43()
        {
            string sac_CONSTNAME = "CreateUDTandUDF_8_4_1_43";
            LogMethodStarted(_sCLASS_NAME, sac_CONSTNAME);

            List<ChildBatchRequest> batchRequest = new List<ChildBatchRequest>();
            ChildBatchRequest requestItem = new ChildBatchRequest(0, "{\"TableName\": \"PRIVARA_ShipmentAuto\", \"TableDescription\": \"PRIVARA_SHIPMENTAUTO\", \"TableType\": \"bott_NoObject\"}", "/b1s/v1/UserTablesMD", Guid.NewGuid().ToString(), "POST");
            batchRequest.Add(requestItem);
            requestItem = new ChildBatchRequest(1, "{\"Name\": \"formDate\", \"Type\": \"db_Date\", \"Description\": \"From Date\", \"SubType\": \"st_None\", \"TableName\": \"@PRIVARA_ShipmentAuto\"}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            batchRequest.Add(requestItem);
            requestItem = new ChildBatchRequest(2, "{\"Name\": \"toDate\", \"Type\": \"db_Date\", \"Description\": \"To Date\", \"SubType\": \"st_None\", \"TableName\": \"@PRIVARA_ShipmentAuto\"}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            batchRequest.Add(requestItem);
            // Size 55 leaves room for the longest listed value, "Create Delivery & Auto - Pack",
            // which has 29 characters; the stored value is the full text.
            requestItem = new ChildBatchRequest(3, "{\"Name\": \"autoPack\", \"Type\": \"db_Alpha\", \"Size\": 55, \"Description\": \"Auto Pack\", \"SubType\": \"st_None\", \"TableName\": \"@PRIVARA_ShipmentAuto\",\"ValidValuesMD\":[{\"Value\":\"Create Delivery\",\"Description\":\"Create Delivery\"},{\"Value\":\"Create Delivery & Auto - Pack\",\"Description\":\"Create Delivery & Auto - Pack\"}],\"DefaultValue\":\"Create Delivery\"}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            batchRequest.Add(requestItem);
            requestItem = new ChildBatchRequest(4, "{\"Name\": \"docType\", \"Type\": \"db_Alpha\", \"Size\": 14, \"Description\": \"Doc Type\", \"SubType\": \"st_None\", \"TableName\": \"@PRIVARA_ShipmentAuto\",\"ValidValuesMD\":[{\"Value\":\"Sales Order\",\"Description\":\"Sales Order\"},{\"Value\":\"Delivery\",\"Description\":\"Delivery\"}],\"DefaultValue\":\"Sales Order\"}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            batchRequest.Add(requestItem);
            // Here the stored Values are the phrases and the Descriptions are "1", "2" and "3".
            // The longest value, "Pack the entire delivery", has 24 characters against a size of
            // 35.
            requestItem = new ChildBatchRequest(5, "{\"Name\": \"packMth\", \"Type\": \"db_Alpha\", \"Size\": 35, \"Description\": \"Pack Method\", \"SubType\": \"st_None\", \"TableName\": \"@PRIVARA_ShipmentAuto\",\"ValidValuesMD\":[{\"Value\":\"Pack available items\",\"Description\":\"1\"},{\"Value\":\"Pack the entire delivery\",\"Description\":\"2\"},{\"Value\":\"Ignore\",\"Description\":\"3\"}],\"DefaultValue\":\"Pack available items\"}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            batchRequest.Add(requestItem);
            // At 254 characters this is the widest Alpha field created in this file.
            requestItem = new ChildBatchRequest(6, "{\"Name\": \"errorMsg\", \"Type\": \"db_Alpha\", \"Size\": 254, \"Description\": \"Error Message\", \"SubType\": \"st_None\", \"TableName\": \"@PRIVARA_ShipmentAuto\"}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            batchRequest.Add(requestItem);

            string body = GenerateBatchRequestBody(batchRequest);
            CallBatchRequest(body, batchRequest[0].ETag);

            LogMethodEnded(_sCLASS_NAME, sac_CONSTNAME);
            return "8.4.1.43";
        }

        /// <summary>
        /// Adds a one-character N/Y flag to OITM, defaulting to N, with a single POST. A null
        /// result raises an exception, as in CreateUDTandUDF_8_2_0_1.
        /// </summary>
        private string CreateUDTandUDF_8_5_1_112()
        {
            string sac_CONSTNAME = "CreateUDTandUDF_8_5_1_112";
            LogMethodStarted(_sCLASS_NAME, sac_CONSTNAME);

            string sUrl = "https://" + _sSLServer + "/b1s/v1/UserFieldsMD";
            string sBody = "{\"Name\": \"PRIVARA_ItemMasterUDF\", \"Type\": \"db_Alpha\", \"Size\": 1, \"Description\": \"Available For AllaDex\", \"SubType\": \"st_None\", \"TableName\": \"OITM\",\"ValidValuesMD\":[{\"Value\":\"N\",\"Description\":\"No\"},{\"Value\":\"Y\",\"Description\":\"Yes\"}],\"DefaultValue\":\"N\"}";
            JObject objResult = CallSLApiGetJObj(sUrl, sBody, "POST");
            if (objResult == null)
            {
                throw new Exception(string.Format("Add UDF {0} in Table {1} Failed.", "PRIVARA_ItemMasterUDF", "OITM"));
            }

            LogMethodEnded(_sCLASS_NAME, sac_CONSTNAME);
            return "8.5.1.112";
        }

        /// <summary>
        /// Adds the same UDF8 field to ODLN and OPKL. With only two items, Id 1 is both the first
        /// and the last changeset part, so GenerateBatchRequestBody opens and closes the changeset
        /// around that one item.
        /// </summary>
        private string CreateUDTandUDF_8_12_0_19()
        {
            string sac_CONSTNAME = "CreateUDTandUDF_8_12_0_19";
            LogMethodStarted(_sCLASS_NAME, sac_CONSTNAME);

            List<ChildBatchRequest> batchRequest = new List<ChildBatchRequest>();
            ChildBatchRequest requestItem = new ChildBatchRequest(0, "{\"Name\": \"PRIVARA_UDF8\", \"Type\": \"db_Alpha\", \"Size\": 30, \"Description\": \"UDF8\", \"SubType\": \"st_None\", \"TableName\": \"ODLN\"}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            batchRequest.Add(requestItem);
            requestItem = new ChildBatchRequest(1, "{\"Name\": \"PRIVARA_UDF8\", \"Type\": \"db_Alpha\", \"Size\": 30, \"Description\": \"UDF8\", \"SubType\": \"st_None\", \"TableName\": \"OPKL\"}", "/b1s/v1/UserFieldsMD", Guid.NewGuid().ToString(), "POST");
            batchRequest.Add(requestItem);

            string body = GenerateBatchRequestBody(batchRequest);
            CallBatchRequest(body, batchRequest[0].ETag);

            LogMethodEnded(_sCLASS_NAME, sac_CONSTNAME);
            return "8.12.0.19";
        }

        /// <summary>
        /// Inserts twelve rows into the configuration table in one batch: the DBVersion row holding
        /// the given version, plus eleven other parameters with fixed starting values.
        /// </summary>
        private void CreatePRIVARAConfigValuesReocord(string sDBVersion)
        {
            string sac_CONSTNAME = "CreatePRIVARAConfigValuesReocord";
            LogMethodStarted(_sCLASS_NAME, sac_CONSTNAME);

            List<ChildBatchRequest> batchRequest = new List<ChildBatchRequest>();
            // Code "1" is the row that UpdateDBVersion patches by key and that GetDBVersion finds
            // by U_PrmName. The version is spliced into the JSON text as it stands, so it has to
            // be plain text without quotes or backslashes.
            ChildBatchRequest requestItem = new ChildBatchRequest(0, "{\"Code\":\"1\", \"Name\":\"1\", \"U_PrmName\":\"DBVersion\", \"U_PrmValue\":\"" + sDBVersion + "\"}", "/b1s/v1/U_TRC_CONFIGVALUES", Guid.NewGuid().ToString(), "POST");
            batchRequest.Add(requestItem);
            requestItem = new ChildBatchRequest(1, "{\"Code\":\"2\", \"Name\":\"2\", \"U_PrmName\":\"Path\", \"U_PrmValue\":\"\"}", "/b1s/v1/U_TRC_CONFIGVALUES", Guid.NewGuid().ToString(), "POST");
            batchRequest.Add(requestItem);
            requestItem = new ChildBatchRequest(2, "{\"Code\":\"3\", \"Name\":\"3\", \"U_PrmName\":\"PrivaraASN\", \"U_PrmValue\":\"Y\"}", "/b1s/v1/U_TRC_CONFIGVALUES", Guid.NewGuid().ToString(), "POST");
            batchRequest.Add(requestItem);
            requestItem = new ChildBatchRequest(3, "{\"Code\":\"4\", \"Name\":\"4\", \"U_PrmName\":\"DPaneLID\", \"U_PrmValue\":\"16\"}", "/b1s/v1/U_TRC_CONFIGVALUES", Guid.NewGuid().ToString(), "POST");
            batchRequest.Add(requestItem);
            requestItem = new ChildBatchRequest(4, "{\"Code\":\"5\", \"Name\":\"5\", \"U_PrmName\":\"IPaneLID\", \"U_PrmValue\":\"18\"}", "/b1s/v1/U_TRC_CONFIGVALUES", Guid.NewGuid().ToString(), "POST");
            batchRequest.Add(requestItem);
            // Each separator is written as four backslashes in C#. That becomes two in the JSON
            // text and one in the stored value.
            requestItem = new ChildBatchRequest(5, "{\"Code\":\"6\", \"Name\":\"6\", \"U_PrmName\":\"LabelExportPath\", \"U_PrmValue\":\"C:\\\\AllaDex\\\\Transaction Manager\\\\Label_Export\"}", "/b1s/v1/U_TRC_CONFIGVALUES", Guid.NewGuid().ToString(), "POST");
            batchRequest.Add(requestItem);
            requestItem = new ChildBatchRequest(6, "{\"Code\":\"7\", \"Name\":\"7\", \"U_PrmName\":\"LabelUtilityPath\", \"U_PrmValue\":\"C:\\\\AllaDex\\\\Transaction Manager\\\\Labeling Utility\\\\PrivaraLabelingUtility.exe\"}", "/b1s/v1/U_TRC_CONFIGVALUES", Guid.NewGuid().ToString(), "POST");
            batchRequest.Add(requestItem);
            requestItem = new ChildBatchRequest(7, "{\"Code\":\"8\", \"Name\":\"8\", \"U_PrmName\":\"Tracing\", \"U_PrmValue\":\"N\"}", "/b1s/v1/U_TRC_CONFIGVALUES", Guid.NewGuid().ToString(), "POST");
            batchRequest.Add(requestItem);
            requestItem = new ChildBatchRequest(8, "{\"Code\":\"9\", \"Name\":\"9\", \"U_PrmName\":\"APMUrl\", \"U_PrmValue\":\"http://localhost:30000\"}", "/b1s/v1/U_TRC_CONFIGVALUES", Guid.NewGuid().ToString(), "POST");
            batchRequest.Add(requestItem);
            // Codes jump from 9 to 11 here, so from this item on the batch Id and the row Code
            // differ: Id 9 carries Code "11" and Id 11 carries Code "13".
            requestItem = new ChildBatchRequest(9, "{\"Code\":\"11\", \"Name\":\"11\", \"U_PrmName\":\"PdfFilePath\", \"U_PrmValue\":\"C:\\\\AllaDex\\\\Transaction Manager\\\\PDF\"}", "/b1s/v1/U_TRC_CONFIGVALUES", Guid.NewGuid().ToString(), "POST");
            batchRequest.Add(requestItem);
            requestItem = new ChildBatchRequest(10, "{\"Code\":\"12\", \"Name\":\"12\", \"U_PrmName\":\"RequestTimeout(s)\", \"U_PrmValue\":\"60\"}", "/b1s/v1/U_TRC_CONFIGVALUES", Guid.NewGuid().ToString(), "POST");
            batchRequest.Add(requestItem);
            requestItem = new ChildBatchRequest(11, "{\"Code\":\"13\", \"Name\":\"13\", \"U_PrmName\":\"GroupName\", \"U_PrmValue\":\"AllaDex\"}", "/b1s/v1/U_TRC_CONFIGVALUES", Guid.NewGuid().ToString(), "POST");
            batchRequest.Add(requestItem);

            string body = GenerateBatchRequestBody(batchRequest);
            CallBatchRequest(body, batchRequest[0].ETag);

            LogMethodEnded(_sCLASS_NAME, sac_CONSTNAME);
        }

        /// <summary>
        /// Builds the multipart text posted to $batch. Id 0 becomes a lone batch part, and every
        /// later item becomes a part of one changeset. The changeset boundary is the ETag of the
        /// item at position 1, and each changeset part carries its Id as Content-ID.
        /// </summary>
        private string GenerateBatchRequestBody(List<ChildBatchRequest> lstChildRequests)
        {
            StringBuilder sbBatchRequestBody = new StringBuilder();
            foreach (var lcr in lstChildRequests)
            {
                // The item with Id 0 opens the batch, using its own ETag as the boundary.
                if (lcr.Id == 0)
                    sbBatchRequestBody.AppendLine("--batch_" + lcr.ETag);
                else
                {
                    // Id 1 writes the changeset Content-Type header once. It comes right after the
                    // batch delimiter that Id 0 wrote after its request, so it serves as the
                    // header of the changeset part.
                    if (lcr.Id == 1)
                    {
                        sbBatchRequestBody.AppendLine("Content-Type: multipart/mixed;boundary=changeset_" + lcr.ETag);
                    }
                    // Every changeset item, including Id 1, opens with the boundary built from
                    // position 1's ETag, not from its own.
                    sbBatchRequestBody.AppendLine("--changeset_" + lstChildRequests[1].ETag);
                }

                sbBatchRequestBody.AppendLine("Content-Type: application/http");
                sbBatchRequestBody.AppendLine("Content-Transfer-Encoding:binary");

                // Only changeset items get a Content-ID; the Id 0 part has none.
                if (lcr.Id != 0)
                    sbBatchRequestBody.AppendLine(string.Format("Content-ID: {0}", lcr.Id));

                // Blank lines separate the part headers from the embedded request, and the
                // request's header from its JSON body.
                sbBatchRequestBody.AppendLine();
                sbBatchRequestBody.AppendLine(lcr.Method + " " + lcr.Url);
                sbBatchRequestBody.AppendLine("Content-Type: application/json");
                sbBatchRequestBody.AppendLine();
                sbBatchRequestBody.AppendLine(lcr.Body);
                sbBatchRequestBody.AppendLine();

                // After Id 0 the batch delimiter is written again, which opens the next batch
                // part, the changeset.
                if (lcr.Id == 0)
                    sbBatchRequestBody.AppendLine("--batch_" + lcr.ETag);
                else
                {
                    // Closing happens only for the item whose Id equals the list size minus one.
                    // Example with Ids 0, 1, 2 and GUIDs A, B, C: --batch_A, part 0, --batch_A,
                    // changeset header with boundary changeset_B, --changeset_B, part 1,
                    // --changeset_B, part 2, --changeset_B--, --batch_A--. GUID C never appears.
                    if (lcr.Id == lstChildRequests.Count - 1)
                    {
                        sbBatchRequestBody.AppendLine("--changeset_" + lstChildRequests[1].ETag + "--");
                        sbBatchRequestBody.AppendLine("--batch_" + lstChildRequests[0].ETag + "--");
                    }
                }
            }

            string sBatchRequestBody = sbBatchRequestBody.ToString();
            return sBatchRequestBody;
        }

        /// <summary>
        /// Returns true when a GET of the table's metadata succeeds, and false when it fails with
        /// exactly the no-matching-records message. Any other failure, including that error worded
        /// differently, is rethrown.
        /// </summary>
        private bool CheckUDTExist(string sTableName)
        {
            bool bIsExist = true;
            try
            {
                // The name goes between the key quotes exactly as passed, and the whole URL goes
                // through EscapeUrl before the Uri is built.
                string sUrl = "https://" + _sSLServer + "/b1s/v1/UserTablesMD('" + sTableName + "')";
                HttpWebRequest oReqUDTTable = WebRequest.Create(new Uri(EscapeUrl(sUrl))) as HttpWebRequest;
                SendRequest(oReqUDTTable, null, "GET");
            }
            catch (Exception exOuter)
            {
                if (exOuter.Message == "No matching records found (ODBC -2028)")
                {
                    bIsExist = false;
                }
                else
                {
                    throw exOuter;
                }
            }

            return bIsExist;
        }

        /// <summary>
        /// Reads the DBVersion row by its U_PrmName rather than by its Code. If the answer has no
        /// "value" element, or that element has no U_PrmValue, the null-conditional operators yield
        /// null. Null is then returned and logged as an empty version.
        /// </summary>
        private string GetDBVersion()
        {
            string sac_CONSTNAME = "GetDBVersion()";
            LogMethodStarted(_sCLASS_NAME, sac_CONSTNAME);

            string sUrl = "https://" + _sSLServer + "/b1s/v1/U_TRC_CONFIGVALUES?$filter=U_PrmName eq 'DBVersion'";
            XElement xeConfigValue = GetXElementBySL(sUrl, "ConfigValue");
            // Element returns the first child with the given name, so if several rows matched,
            // only the first one's value is used.
            string sDBVersion = xeConfigValue.Element("value")?.Element("U_PrmValue")?.Value;
            LogTrace("Current DB v." + sDBVersion);

            LogMethodEnded(_sCLASS_NAME, sac_CONSTNAME);
            return sDBVersion;
        }

        /// <summary>
        /// Changes only U_PrmValue on the row with Code "1", the DBVersion row, using PATCH so the
        /// row's other columns keep their values.
        /// </summary>
        private void UpdateDBVersion(string sDBVersion)
        {
            string sac_CONSTNAME = "UpdateDBVersion()";
            LogMethodStarted(_sCLASS_NAME, sac_CONSTNAME);

            string sUrl = "https://" + _sSLServer + "/b1s/v1/U_TRC_CONFIGVALUES('1')";
            // The JSON is built by concatenation and then parsed, so a version containing a quote
            // makes the parse throw before any request is sent.
            JObject jsonObj = JsonConvert.DeserializeObject<JObject>("{\"U_PrmValue\":\"" + sDBVersion + "\"}");
            SendDocumentRequest(sUrl, jsonObj, "PATCH");

            LogMethodEnded(_sCLASS_NAME, sac_CONSTNAME);
        }

        /// <summary>
        /// Posts a prepared multipart body to the $batch endpoint. sGuid is the batch boundary
        /// GUID, the ETag of the item with Id 0, and is handed to SendBatchRequest together with
        /// the body.
        /// </summary>
        private void CallBatchRequest(string body, string sGuid)
        {
            string sUrl = "https://" + _sSLServer + "/b1s/v1/$batch";
            HttpWebRequest outer = WebRequest.Create(new Uri(EscapeUrl(sUrl))) as HttpWebRequest;

            SendBatchRequest(outer, body, "Post", sGuid);
        }


        #endregion

    }

}
