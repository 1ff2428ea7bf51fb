using System;
using System.Collections.Generic;
using Obdalia.Int.Platform.BSPPlugin;

namespace Obdalia.Int.Platform.BSPSAPB1SL
{
    public partial class BSPSAPB1SL : BSPBasePlugin
    {
        /// <summary>
        /// Builds the whole batch, sends it, and returns a version literal; it takes no input and
        /// reads no state apart from the logging members. Everything it builds lives in a local
        /// list that is dropped once the call returns. If building the body or sending it throws,
        /// the exception leaves the method before the end log and before the return, so the caller
        /// gets no version string in that case.
        /// </summary>
        private string CreateUDTandUDF_2_0_0()
        {
            // nameof gives the method's own name at compile time, so the log entries keep matching
            // if the method is renamed.
            string sMETHOD_NAME = nameof(CreateUDTandUDF_2_0_0);
            // Pairs with LogMethodEnded near the end; the end entry is written only when every
            // step between the two completes without throwing.
            LogMethodStarted(_sCLASS_NAME, sMETHOD_NAME);

            // The list keeps children in the order they are added, and GenerateBatchRequestBody
            // receives them in that order. Each table's creation comes before every field that
            // names it: table 0 before fields 1–2, table 3 before 4–71, table 72 before 73–82,
            // table 83 before 84–86 and table 87 before 88–91. Keep that order when entries are
            // moved or added.
            List<ChildBatchRequest> oChildBatchRequests = new List<ChildBatchRequest>();
            // The first child creates the configuration table at index 0. Its body names the table
            // without a leading "@", but every field added to a user table below names it with
            // one, as in "@TRC_ConfigValues". A fresh GUID string is made for every child, so no
            // two children share that argument. In this method only child 0's ETag is read again,
            // at the send.
            ChildBatchRequest oCreateUdtChild = new ChildBatchRequest(0, "{\"TableName\": \"TRC_ConfigValues\", \"TableDescription\": \"TRC_CONFIGVALUES\", \"TableType\": \"bott_NoObject\"}", "/b1s/v1/UserTablesMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            // The config table gets just two db_Alpha fields, PrmName at 30 characters and
            // PrmValue at 200. The same variable is reassigned for every child; the list already
            // holds the reference to each earlier object, so reusing the variable loses nothing.
            oCreateUdtChild = new ChildBatchRequest(1, "{\"Name\": \"PrmName\", \"Type\": \"db_Alpha\", \"Size\": 30, \"Description\": \"PrmName\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ConfigValues\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            // For db_Alpha fields, Size gives the text length. 200 is the largest size in the
            // batch; the partner-name fields come next at 100.
            oCreateUdtChild = new ChildBatchRequest(2, "{\"Name\": \"PrmValue\", \"Type\": \"db_Alpha\", \"Size\": 200, \"Description\": \"PrmValue\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ConfigValues\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            // Second user table, index 3. Indexes 4 through 71 all target "@TRC_ADDRESS", which
            // makes 68 fields for this one table.
            oCreateUdtChild = new ChildBatchRequest(3, "{\"TableName\": \"TRC_ADDRESS\", \"TableDescription\": \"TRC_ADDRESS\", \"TableType\": \"bott_NoObject\"}", "/b1s/v1/UserTablesMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            // The address fields form seven blocks that repeat nine suffixes with the same sizes:
            // Name 60, Addr1 60, Addr2 60, City 30, St 2, Zip 15, Ctry 30, AdCdQl 30, AdCd 30. The
            // blocks start at ST 4, BT 17, By 27, Db 36, MF 45, Sd 54 and S 63, each nine indexes
            // long. Worked out, 4+9 plus four extra fields gives 17, and 17+9 plus one extra gives
            // 27.
            oCreateUdtChild = new ChildBatchRequest(4, "{\"Name\": \"STName\", \"Type\": \"db_Alpha\", \"Size\": 60, \"Description\": \"STName\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ADDRESS\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            // Addr1 and Addr2 are separate 60-character fields in every block, so a long street
            // line has to be split across them by whatever writes the table.
            oCreateUdtChild = new ChildBatchRequest(5, "{\"Name\": \"STAddr1\", \"Type\": \"db_Alpha\", \"Size\": 60, \"Description\": \"STAddr1\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ADDRESS\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            oCreateUdtChild = new ChildBatchRequest(6, "{\"Name\": \"STAddr2\", \"Type\": \"db_Alpha\", \"Size\": 60, \"Description\": \"STAddr2\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ADDRESS\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            // City is 30 characters in each of the seven blocks.
            oCreateUdtChild = new ChildBatchRequest(7, "{\"Name\": \"STCity\", \"Type\": \"db_Alpha\", \"Size\": 30, \"Description\": \"STCity\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ADDRESS\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            // St at Size 2 is the narrowest address field. All seven St fields (8, 21, 31, 40, 49,
            // 58, 67) share this 2-character limit.
            oCreateUdtChild = new ChildBatchRequest(8, "{\"Name\": \"STSt\", \"Type\": \"db_Alpha\", \"Size\": 2, \"Description\": \"STSt\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ADDRESS\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            // Zip is 15 characters in all seven blocks. The CardCode fields at 86 and 90 and the
            // DLN1 line field at 112 use the same width.
            oCreateUdtChild = new ChildBatchRequest(9, "{\"Name\": \"STZip\", \"Type\": \"db_Alpha\", \"Size\": 15, \"Description\": \"STZip\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ADDRESS\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            // Ctry is 30-character text in each block, not a short fixed code like St.
            oCreateUdtChild = new ChildBatchRequest(10, "{\"Name\": \"STCtry\", \"Type\": \"db_Alpha\", \"Size\": 30, \"Description\": \"STCtry\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ADDRESS\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            // AdCdQl and AdCd sit next to each other in every block, both 30 characters. The pair
            // closes each nine-field block.
            oCreateUdtChild = new ChildBatchRequest(11, "{\"Name\": \"STAdCdQl\", \"Type\": \"db_Alpha\", \"Size\": 30, \"Description\": \"STAdCdQl\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ADDRESS\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            oCreateUdtChild = new ChildBatchRequest(12, "{\"Name\": \"STAdCd\", \"Type\": \"db_Alpha\", \"Size\": 30, \"Description\": \"STAdCd\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ADDRESS\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            // Four fields fall between the ST and BT blocks and follow no block pattern: PrSTAdCd
            // at 50 characters, then CntcPrsn, PhNumbr1 and FaxNumbr at 30 each. In total they add
            // 140 characters of declared width.
            oCreateUdtChild = new ChildBatchRequest(13, "{\"Name\": \"PrSTAdCd\", \"Type\": \"db_Alpha\", \"Size\": 50, \"Description\": \"PrSTAdCd\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ADDRESS\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            // CntcPrsn, PhNumbr1 and FaxNumbr appear only once in the table, not once per block,
            // so the address table holds a single contact name, phone and fax.
            oCreateUdtChild = new ChildBatchRequest(14, "{\"Name\": \"CntcPrsn\", \"Type\": \"db_Alpha\", \"Size\": 30, \"Description\": \"CntcPrsn\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ADDRESS\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            oCreateUdtChild = new ChildBatchRequest(15, "{\"Name\": \"PhNumbr1\", \"Type\": \"db_Alpha\", \"Size\": 30, \"Description\": \"PhNumbr1\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ADDRESS\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            oCreateUdtChild = new ChildBatchRequest(16, "{\"Name\": \"FaxNumbr\", \"Type\": \"db_Alpha\", \"Size\": 30, \"Description\": \"FaxNumbr\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ADDRESS\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            // The BT block starts here. Apart from the prefix and the index, its nine bodies match
            // the ST block field for field, including sizes and descriptions.
            oCreateUdtChild = new ChildBatchRequest(17, "{\"Name\": \"BTName\", \"Type\": \"db_Alpha\", \"Size\": 60, \"Description\": \"BTName\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ADDRESS\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            oCreateUdtChild = new ChildBatchRequest(18, "{\"Name\": \"BTAddr1\", \"Type\": \"db_Alpha\", \"Size\": 60, \"Description\": \"BTAddr1\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ADDRESS\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            oCreateUdtChild = new ChildBatchRequest(19, "{\"Name\": \"BTAddr2\", \"Type\": \"db_Alpha\", \"Size\": 60, \"Description\": \"BTAddr2\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ADDRESS\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            oCreateUdtChild = new ChildBatchRequest(20, "{\"Name\": \"BTCity\", \"Type\": \"db_Alpha\", \"Size\": 30, \"Description\": \"BTCity\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ADDRESS\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            // BTSt repeats the 2-character state limit of the ST block.
            oCreateUdtChild = new ChildBatchRequest(21, "{\"Name\": \"BTSt\", \"Type\": \"db_Alpha\", \"Size\": 2, \"Description\": \"BTSt\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ADDRESS\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            oCreateUdtChild = new ChildBatchRequest(22, "{\"Name\": \"BTZip\", \"Type\": \"db_Alpha\", \"Size\": 15, \"Description\": \"BTZip\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ADDRESS\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            oCreateUdtChild = new ChildBatchRequest(23, "{\"Name\": \"BTCtry\", \"Type\": \"db_Alpha\", \"Size\": 30, \"Description\": \"BTCtry\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ADDRESS\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            oCreateUdtChild = new ChildBatchRequest(24, "{\"Name\": \"BTAdCdQl\", \"Type\": \"db_Alpha\", \"Size\": 30, \"Description\": \"BTAdCdQl\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ADDRESS\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            // The space before the closing brace, also found at 118 and 122, is ordinary JSON
            // whitespace and leaves the request unchanged.
            oCreateUdtChild = new ChildBatchRequest(25, "{\"Name\": \"BTAdCd\", \"Type\": \"db_Alpha\", \"Size\": 30, \"Description\": \"BTAdCd\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ADDRESS\" }", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            // PrBTAdCd follows the BT block as its only extra field, at 30 characters. From here
            // on, the By, Db, MF, Sd and S blocks run back to back with no extras between them.
            oCreateUdtChild = new ChildBatchRequest(26, "{\"Name\": \"PrBTAdCd\", \"Type\": \"db_Alpha\", \"Size\": 30, \"Description\": \"PrBTAdCd\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ADDRESS\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            // The By block covers 27–35. Its bodies match the ST pattern exactly, so a size change
            // to one block's field does not carry over to the others unless each copy is edited.
            oCreateUdtChild = new ChildBatchRequest(27, "{\"Name\": \"ByName\", \"Type\": \"db_Alpha\", \"Size\": 60, \"Description\": \"ByName\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ADDRESS\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            oCreateUdtChild = new ChildBatchRequest(28, "{\"Name\": \"ByAddr1\", \"Type\": \"db_Alpha\", \"Size\": 60, \"Description\": \"ByAddr1\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ADDRESS\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            oCreateUdtChild = new ChildBatchRequest(29, "{\"Name\": \"ByAddr2\", \"Type\": \"db_Alpha\", \"Size\": 60, \"Description\": \"ByAddr2\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ADDRESS\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            oCreateUdtChild = new ChildBatchRequest(30, "{\"Name\": \"ByCity\", \"Type\": \"db_Alpha\", \"Size\": 30, \"Description\": \"ByCity\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ADDRESS\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            oCreateUdtChild = new ChildBatchRequest(31, "{\"Name\": \"BySt\", \"Type\": \"db_Alpha\", \"Size\": 2, \"Description\": \"BySt\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ADDRESS\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            oCreateUdtChild = new ChildBatchRequest(32, "{\"Name\": \"ByZip\", \"Type\": \"db_Alpha\", \"Size\": 15, \"Description\": \"ByZip\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ADDRESS\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            oCreateUdtChild = new ChildBatchRequest(33, "{\"Name\": \"ByCtry\", \"Type\": \"db_Alpha\", \"Size\": 30, \"Description\": \"ByCtry\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ADDRESS\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            oCreateUdtChild = new ChildBatchRequest(34, "{\"Name\": \"ByAdCdQl\", \"Type\": \"db_Alpha\", \"Size\": 30, \"Description\": \"ByAdCdQl\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ADDRESS\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            oCreateUdtChild = new ChildBatchRequest(35, "{\"Name\": \"ByAdCd\", \"Type\": \"db_Alpha\", \"Size\": 30, \"Description\": \"ByAdCd\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ADDRESS\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            // The Db block covers 36–44, following the same nine-field layout and sizes.
            oCreateUdtChild = new ChildBatchRequest(36, "{\"Name\": \"DbName\", \"Type\": \"db_Alpha\", \"Size\": 60, \"Description\": \"DbName\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ADDRESS\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            oCreateUdtChild = new ChildBatchRequest(37, "{\"Name\": \"DbAddr1\", \"Type\": \"db_Alpha\", \"Size\": 60, \"Description\": \"DbAddr1\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ADDRESS\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            oCreateUdtChild = new ChildBatchRequest(38, "{\"Name\": \"DbAddr2\", \"Type\": \"db_Alpha\", \"Size\": 60, \"Description\": \"DbAddr2\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ADDRESS\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            oCreateUdtChild = new ChildBatchRequest(39, "{\"Name\": \"DbCity\", \"Type\": \"db_Alpha\", \"Size\": 30, \"Description\": \"DbCity\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ADDRESS\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            oCreateUdtChild = new ChildBatchRequest(40, "{\"Name\": \"DbSt\", \"Type\": \"db_Alpha\", \"Size\": 2, \"Description\": \"DbSt\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ADDRESS\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            oCreateUdtChild = new ChildBatchRequest(41, "{\"Name\": \"DbZip\", \"Type\": \"db_Alpha\", \"Size\": 15, \"Description\": \"DbZip\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ADDRESS\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            // DbCtry closes the country slot of the Db block at 30 characters, the same as every
            // other Ctry field.
            oCreateUdtChild = new ChildBatchRequest(42, "{\"Name\": \"DbCtry\", \"Type\": \"db_Alpha\", \"Size\": 30, \"Description\": \"DbCtry\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ADDRESS\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            oCreateUdtChild = new ChildBatchRequest(43, "{\"Name\": \"DbAdCdQl\", \"Type\": \"db_Alpha\", \"Size\": 30, \"Description\": \"DbAdCdQl\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ADDRESS\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            oCreateUdtChild = new ChildBatchRequest(44, "{\"Name\": \"DbAdCd\", \"Type\": \"db_Alpha\", \"Size\": 30, \"Description\": \"DbAdCd\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ADDRESS\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            // The MF block covers 45–53.
            oCreateUdtChild = new ChildBatchRequest(45, "{\"Name\": \"MFName\", \"Type\": \"db_Alpha\", \"Size\": 60, \"Description\": \"MFName\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ADDRESS\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            oCreateUdtChild = new ChildBatchRequest(46, "{\"Name\": \"MFAddr1\", \"Type\": \"db_Alpha\", \"Size\": 60, \"Description\": \"MFAddr1\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ADDRESS\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            oCreateUdtChild = new ChildBatchRequest(47, "{\"Name\": \"MFAddr2\", \"Type\": \"db_Alpha\", \"Size\": 60, \"Description\": \"MFAddr2\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ADDRESS\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            oCreateUdtChild = new ChildBatchRequest(48, "{\"Name\": \"MFCity\", \"Type\": \"db_Alpha\", \"Size\": 30, \"Description\": \"MFCity\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ADDRESS\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            oCreateUdtChild = new ChildBatchRequest(49, "{\"Name\": \"MFSt\", \"Type\": \"db_Alpha\", \"Size\": 2, \"Description\": \"MFSt\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ADDRESS\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            oCreateUdtChild = new ChildBatchRequest(50, "{\"Name\": \"MFZip\", \"Type\": \"db_Alpha\", \"Size\": 15, \"Description\": \"MFZip\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ADDRESS\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            // The spaces just inside both braces are JSON whitespace. This body parses exactly
            // like its neighbours, which have none.
            oCreateUdtChild = new ChildBatchRequest(51, "{ \"Name\": \"MFCtry\", \"Type\": \"db_Alpha\", \"Size\": 30, \"Description\": \"MFCtry\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ADDRESS\" }", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            oCreateUdtChild = new ChildBatchRequest(52, "{\"Name\": \"MFAdCdQl\", \"Type\": \"db_Alpha\", \"Size\": 30, \"Description\": \"MFAdCdQl\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ADDRESS\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            // MFAdCd closes the MF block; it is the second body in that block with a trailing
            // space before the brace.
            oCreateUdtChild = new ChildBatchRequest(53, "{\"Name\": \"MFAdCd\", \"Type\": \"db_Alpha\", \"Size\": 30, \"Description\": \"MFAdCd\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ADDRESS\" }", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            // The Sd block covers 54–62.
            oCreateUdtChild = new ChildBatchRequest(54, "{\"Name\": \"SdName\", \"Type\": \"db_Alpha\", \"Size\": 60, \"Description\": \"SdName\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ADDRESS\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            oCreateUdtChild = new ChildBatchRequest(55, "{\"Name\": \"SdAddr1\", \"Type\": \"db_Alpha\", \"Size\": 60, \"Description\": \"SdAddr1\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ADDRESS\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            oCreateUdtChild = new ChildBatchRequest(56, "{\"Name\": \"SdAddr2\", \"Type\": \"db_Alpha\", \"Size\": 60, \"Description\": \"SdAddr2\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ADDRESS\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            oCreateUdtChild = new ChildBatchRequest(57, "{\"Name\": \"SdCity\", \"Type\": \"db_Alpha\", \"Size\": 30, \"Description\": \"SdCity\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ADDRESS\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            oCreateUdtChild = new ChildBatchRequest(58, "{\"Name\": \"SdSt\", \"Type\": \"db_Alpha\", \"Size\": 2, \"Description\": \"SdSt\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ADDRESS\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            oCreateUdtChild = new ChildBatchRequest(59, "{\"Name\": \"SdZip\", \"Type\": \"db_Alpha\", \"Size\": 15, \"Description\": \"SdZip\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ADDRESS\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            oCreateUdtChild = new ChildBatchRequest(60, "{\"Name\": \"SdCtry\", \"Type\": \"db_Alpha\", \"Size\": 30, \"Description\": \"SdCtry\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ADDRESS\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            oCreateUdtChild = new ChildBatchRequest(61, "{\"Name\": \"SdAdCdQl\", \"Type\": \"db_Alpha\", \"Size\": 30, \"Description\": \"SdAdCdQl\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ADDRESS\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            oCreateUdtChild = new ChildBatchRequest(62, "{\"Name\": \"SdAdCd\", \"Type\": \"db_Alpha\", \"Size\": 30, \"Description\": \"SdAdCd\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ADDRESS\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            // The S block covers 63–71, the last fields of the address table. Summing sizes, each
            // block declares 60+60+60+30+2+15+30+30+30 = 317 characters. Seven blocks give 2219,
            // plus 170 for the five extra fields, for 2389 across the table's 68 fields.
            oCreateUdtChild = new ChildBatchRequest(63, "{\"Name\": \"SName\", \"Type\": \"db_Alpha\", \"Size\": 60, \"Description\": \"SName\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ADDRESS\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            oCreateUdtChild = new ChildBatchRequest(64, "{\"Name\": \"SAddr1\", \"Type\": \"db_Alpha\", \"Size\": 60, \"Description\": \"SAddr1\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ADDRESS\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            oCreateUdtChild = new ChildBatchRequest(65, "{\"Name\": \"SAddr2\", \"Type\": \"db_Alpha\", \"Size\": 60, \"Description\": \"SAddr2\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ADDRESS\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            oCreateUdtChild = new ChildBatchRequest(66, "{\"Name\": \"SCity\", \"Type\": \"db_Alpha\", \"Size\": 30, \"Description\": \"SCity\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ADDRESS\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            oCreateUdtChild = new ChildBatchRequest(67, "{\"Name\": \"SSt\", \"Type\": \"db_Alpha\", \"Size\": 2, \"Description\": \"SSt\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ADDRESS\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            oCreateUdtChild = new ChildBatchRequest(68, "{\"Name\": \"SZip\", \"Type\": \"db_Alpha\", \"Size\": 15, \"Description\": \"SZip\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ADDRESS\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            oCreateUdtChild = new ChildBatchRequest(69, "{\"Name\": \"SCtry\", \"Type\": \"db_Alpha\", \"Size\": 30, \"Description\": \"SCtry\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ADDRESS\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            oCreateUdtChild = new ChildBatchRequest(70, "{\"Name\": \"SAdCdQl\", \"Type\": \"db_Alpha\", \"Size\": 30, \"Description\": \"SAdCdQl\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ADDRESS\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            // SAdCd at index 71 is the last address field. The next child starts a new table, so
            // any new address field should go before it to keep the table and its fields together.
            oCreateUdtChild = new ChildBatchRequest(71, "{\"Name\": \"SAdCd\", \"Type\": \"db_Alpha\", \"Size\": 30, \"Description\": \"SAdCd\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_ADDRESS\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            // Third user table, index 72, with ten fields at 73–82. Like the other four tables, it
            // uses TableType bott_NoObject. Its field descriptions are readable phrases such as
            // "Partner Name", while the address fields reuse their own names as descriptions.
            oCreateUdtChild = new ChildBatchRequest(72, "{\"TableName\": \"TRC_PartnerData\", \"TableDescription\": \"TRC_PARTNERDATA\", \"TableType\": \"bott_NoObject\"}", "/b1s/v1/UserTablesMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            // PrtnrNme at 100 characters also appears in two other tables, at 85 and 89. All three
            // copies share the size and description.
            oCreateUdtChild = new ChildBatchRequest(73, "{\"Name\": \"PrtnrNme\", \"Type\": \"db_Alpha\", \"Size\": 100, \"Description\": \"Partner Name\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_PartnerData\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            // UCCExtsn is a single character, the same width as UseUCC at 77.
            oCreateUdtChild = new ChildBatchRequest(74, "{\"Name\": \"UCCExtsn\", \"Type\": \"db_Alpha\", \"Size\": 1, \"Description\": \"UCC Extension\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_PartnerData\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            // UCCCmpny and UCCNtSNm are both 12-character text.
            oCreateUdtChild = new ChildBatchRequest(75, "{\"Name\": \"UCCCmpny\", \"Type\": \"db_Alpha\", \"Size\": 12, \"Description\": \"UCC Company\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_PartnerData\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            // UCCNtSNm is declared db_Alpha with size 12, so it holds text even though its
            // description speaks of a serial number. Code that counts with it has to convert the
            // string.
            oCreateUdtChild = new ChildBatchRequest(76, "{\"Name\": \"UCCNtSNm\", \"Type\": \"db_Alpha\", \"Size\": 12, \"Description\": \"UCC Next Serial #\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_PartnerData\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            // UseUCC is the only field in the batch with ValidValuesMD. The allowed values are "Y"
            // and "N", each described by itself, and DefaultValue sets "Y" as the field's default.
            // The list and default sit inside the same JSON object as the other properties.
            oCreateUdtChild = new ChildBatchRequest(77, "{\"Name\": \"UseUCC\", \"Type\": \"db_Alpha\", \"Size\": 1, \"Description\": \"Use UCC\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_PartnerData\",\"ValidValuesMD\":[{\"Value\":\"Y\",\"Description\":\"Y\"},{\"Value\":\"N\",\"Description\":\"N\"}],\"DefaultValue\":\"Y\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            // The missing space after the comma following 30 is fine; JSON allows any whitespace,
            // or none, between tokens.
            oCreateUdtChild = new ChildBatchRequest(78, "{\"Name\": \"ASNType\", \"Type\": \"db_Alpha\", \"Size\": 30,\"Description\": \"ASN Type\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_PartnerData\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            // ShpToTyp, OrdPkTyp, TranpMtd and VendrNum here, and ASNType above, each have a
            // counterpart on ODLN at 92–96. The counterparts carry the same description and size,
            // 30.
            oCreateUdtChild = new ChildBatchRequest(79, "{\"Name\": \"ShpToTyp\", \"Type\": \"db_Alpha\", \"Size\": 30, \"Description\": \"Ship To Type\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_PartnerData\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            oCreateUdtChild = new ChildBatchRequest(80, "{\"Name\": \"OrdPkTyp\", \"Type\": \"db_Alpha\", \"Size\": 30, \"Description\": \"Order Packaging Type\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_PartnerData\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            oCreateUdtChild = new ChildBatchRequest(81, "{\"Name\": \"TranpMtd\", \"Type\": \"db_Alpha\", \"Size\": 30, \"Description\": \"Transportation Method\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_PartnerData\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            // VendrNum, index 82, is the last partner-data field; the next child opens another
            // table.
            oCreateUdtChild = new ChildBatchRequest(82, "{\"Name\": \"VendrNum\", \"Type\": \"db_Alpha\", \"Size\": 30, \"Description\": \"Vendor #\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_PartnerData\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            // Fourth user table, index 83, with three fields at 84–86.
            oCreateUdtChild = new ChildBatchRequest(83, "{\"TableName\": \"TRC_PartnerConfig\", \"TableDescription\": \"TRC_PARTNERCONFIG\", \"TableType\": \"bott_NoObject\"}", "/b1s/v1/UserTablesMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            // TCBPKey is db_Numeric, so its width is set by EditSize (8) rather than Size, which
            // every db_Alpha field uses. The same definition is repeated for the temporary table
            // at 88.
            oCreateUdtChild = new ChildBatchRequest(84, "{\"Name\": \"TCBPKey\", \"Type\": \"db_Numeric\", \"EditSize\":8, \"Description\": \"TCBPKey\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_PartnerConfig\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            // Same name, size and description as the partner-data field at 73. The TableName
            // property alone decides which table receives it.
            oCreateUdtChild = new ChildBatchRequest(85, "{\"Name\": \"PrtnrNme\", \"Type\": \"db_Alpha\", \"Size\": 100, \"Description\": \"Partner Name\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_PartnerConfig\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            // CardCode is 15-character text here and in the temporary table at 90.
            oCreateUdtChild = new ChildBatchRequest(86, "{\"Name\": \"CardCode\", \"Type\": \"db_Alpha\", \"Size\": 15, \"Description\": \"CardCode\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_PartnerConfig\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            // Fifth user table, index 87. Its fields at 88–90 repeat the three fields of the
            // config table at 84–86, and 91 adds CardName.
            oCreateUdtChild = new ChildBatchRequest(87, "{\"TableName\": \"TRC_TempBPConfig\", \"TableDescription\": \"TRC_TEMPBPCONFIG\", \"TableType\": \"bott_NoObject\"}", "/b1s/v1/UserTablesMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            oCreateUdtChild = new ChildBatchRequest(88, "{\"Name\": \"TCBPKey\", \"Type\": \"db_Numeric\", \"EditSize\":8, \"Description\": \"TCBPKey\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_TempBPConfig\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            oCreateUdtChild = new ChildBatchRequest(89, "{\"Name\": \"PrtnrNme\", \"Type\": \"db_Alpha\", \"Size\": 100, \"Description\": \"Partner Name\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_TempBPConfig\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            // The missing space after the comma before SubType is JSON whitespace only; the body
            // matches index 86 except for its table.
            oCreateUdtChild = new ChildBatchRequest(90, "{\"Name\": \"CardCode\", \"Type\": \"db_Alpha\", \"Size\": 15, \"Description\": \"CardCode\",\"SubType\": \"st_None\", \"TableName\": \"@TRC_TempBPConfig\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            // CardName, 100 characters, exists only in the temporary table. It is the one field
            // that sets the temporary table apart from the partner config table.
            oCreateUdtChild = new ChildBatchRequest(91, "{\"Name\": \"CardName\", \"Type\": \"db_Alpha\", \"Size\": 100, \"Description\": \"Business Partner Name\", \"SubType\": \"st_None\", \"TableName\": \"@TRC_TempBPConfig\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            // From here the fields target system tables, named without "@": ODLN gets 20 fields
            // (92–111), DLN1 one (112) and OITM three (113–115). These field names carry a TRC_
            // prefix themselves, while the user-table fields above rely on the TRC_ in their table
            // names.
            oCreateUdtChild = new ChildBatchRequest(92, "{\"Name\": \"TRC_ASNT\", \"Type\": \"db_Alpha\", \"Size\": 30, \"Description\": \"ASN Type\", \"SubType\": \"st_None\", \"TableName\": \"ODLN\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            oCreateUdtChild = new ChildBatchRequest(93, "{\"Name\": \"TRC_STTp\", \"Type\": \"db_Alpha\", \"Size\": 30, \"Description\": \"Ship To Type\", \"SubType\": \"st_None\", \"TableName\": \"ODLN\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            oCreateUdtChild = new ChildBatchRequest(94, "{\"Name\": \"TRC_OPTp\", \"Type\": \"db_Alpha\", \"Size\": 30, \"Description\": \"Order Packaging Type\", \"SubType\": \"st_None\", \"TableName\": \"ODLN\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            oCreateUdtChild = new ChildBatchRequest(95, "{\"Name\": \"TRC_TrMt\", \"Type\": \"db_Alpha\", \"Size\": 30, \"Description\": \"Transportation Method\", \"SubType\": \"st_None\", \"TableName\": \"ODLN\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            // TRC_VdrN mirrors VendrNum at 82 in size and description.
            oCreateUdtChild = new ChildBatchRequest(96, "{\"Name\": \"TRC_VdrN\", \"Type\": \"db_Alpha\", \"Size\": 30, \"Description\": \"Vendor #\", \"SubType\": \"st_None\", \"TableName\": \"ODLN\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            // TRC_BOL, TRC_DpNm, TRC_RlNm, TRC_CrPr and TRC_Rtng are all 30-character text fields
            // on ODLN.
            oCreateUdtChild = new ChildBatchRequest(97, "{\"Name\": \"TRC_BOL\", \"Type\": \"db_Alpha\", \"Size\": 30, \"Description\": \"Bill of Lading #\", \"SubType\": \"st_None\", \"TableName\": \"ODLN\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            // TRC_WGHT, TRC_OrdW and the unit field TRC_GWGU are all db_Alpha of size 30, so
            // weights on ODLN are stored as text, not numbers.
            oCreateUdtChild = new ChildBatchRequest(98, "{\"Name\": \"TRC_WGHT\", \"Type\": \"db_Alpha\", \"Size\": 30, \"Description\": \"Weight\", \"SubType\": \"st_None\", \"TableName\": \"ODLN\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            oCreateUdtChild = new ChildBatchRequest(99, "{\"Name\": \"TRC_DpNm\", \"Type\": \"db_Alpha\", \"Size\": 30, \"Description\": \"Department # (Division #)\", \"SubType\": \"st_None\", \"TableName\": \"ODLN\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            oCreateUdtChild = new ChildBatchRequest(100, "{\"Name\": \"TRC_RlNm\", \"Type\": \"db_Alpha\", \"Size\": 30, \"Description\": \"Release #\", \"SubType\": \"st_None\", \"TableName\": \"ODLN\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            oCreateUdtChild = new ChildBatchRequest(101, "{\"Name\": \"TRC_CrPr\", \"Type\": \"db_Alpha\", \"Size\": 30, \"Description\": \"Carrier Pro #\", \"SubType\": \"st_None\", \"TableName\": \"ODLN\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            oCreateUdtChild = new ChildBatchRequest(102, "{\"Name\": \"TRC_Rtng\", \"Type\": \"db_Alpha\", \"Size\": 30, \"Description\": \"Routing\", \"SubType\": \"st_None\", \"TableName\": \"ODLN\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            // TRC_SCAC is 30-character text like its neighbours; no shorter limit is set for it.
            oCreateUdtChild = new ChildBatchRequest(103, "{\"Name\": \"TRC_SCAC\", \"Type\": \"db_Alpha\", \"Size\": 30, \"Description\": \"SCAC\", \"SubType\": \"st_None\", \"TableName\": \"ODLN\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            oCreateUdtChild = new ChildBatchRequest(104, "{\"Name\": \"TRC_OrdW\", \"Type\": \"db_Alpha\", \"Size\": 30, \"Description\": \"Order Weight\", \"SubType\": \"st_None\", \"TableName\": \"ODLN\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            // Index 105 comes right before the blank line. The sequence picks up again at 106 with
            // no gap.
            oCreateUdtChild = new ChildBatchRequest(105, "{\"Name\": \"TRC_GWGU\", \"Type\": \"db_Alpha\", \"Size\": 30, \"Description\": \"Gross Weight UOM\", \"SubType\": \"st_None\", \"TableName\": \"ODLN\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);

            // Indexes run from 0 to 115 without gaps or repeats, and each one equals the child's
            // position in the list. An entry inserted in the middle breaks that match unless every
            // later number is shifted too.
            oCreateUdtChild = new ChildBatchRequest(106, "{\"Name\": \"TRC_CrTr\", \"Type\": \"db_Alpha\", \"Size\": 30, \"Description\": \"Carrier Trailer #\", \"SubType\": \"st_None\", \"TableName\": \"ODLN\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            oCreateUdtChild = new ChildBatchRequest(107, "{\"Name\": \"TRC_TrIn\", \"Type\": \"db_Alpha\", \"Size\": 30, \"Description\": \"Trailer Initial\", \"SubType\": \"st_None\", \"TableName\": \"ODLN\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            // TRC_Stat is free 30-character text with no ValidValuesMD, so it places no limit on
            // which status strings are accepted.
            oCreateUdtChild = new ChildBatchRequest(108, "{\"Name\": \"TRC_Stat\", \"Type\": \"db_Alpha\", \"Size\": 30, \"Description\": \"Status\", \"SubType\": \"st_None\", \"TableName\": \"ODLN\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            // TRC_EDDt is db_Date with SubType st_None and no Size or EditSize; it is one of only
            // two date-typed fields in the batch.
            oCreateUdtChild = new ChildBatchRequest(109, "{\"Name\": \"TRC_EDDt\", \"Type\": \"db_Date\", \"Description\": \"Estimated Delivery Date\", \"SubType\": \"st_None\", \"TableName\": \"ODLN\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            // TRC_TmSh is also db_Date, but with SubType st_Time, the only time subtype here. It
            // is therefore the one field whose body differs from TRC_EDDt's layout in its subtype.
            oCreateUdtChild = new ChildBatchRequest(110, "{\"Name\": \"TRC_TmSh\", \"Type\": \"db_Date\", \"Description\": \"Time Shipped\", \"SubType\": \"st_Time\", \"TableName\": \"ODLN\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            // TRC_PONm at 50 characters is the widest ODLN field; every other text field on ODLN
            // is 30.
            oCreateUdtChild = new ChildBatchRequest(111, "{\"Name\": \"TRC_PONm\", \"Type\": \"db_Alpha\", \"Size\": 50, \"Description\": \"Customer PO #\", \"SubType\": \"st_None\", \"TableName\": \"ODLN\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            // The single line-level field: DLN1 gets TRC_LNum as 15-character text, not a number.
            oCreateUdtChild = new ChildBatchRequest(112, "{\"Name\": \"TRC_LNum\", \"Type\": \"db_Alpha\", \"Size\": 15, \"Description\": \"PO Line Num\", \"SubType\": \"st_None\", \"TableName\": \"DLN1\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            // OITM gets two db_Numeric fields, TRC_PkSz and TRC_InPk, each with EditSize 11. The
            // 30-character text unit field TRC_PUOM sits between them.
            oCreateUdtChild = new ChildBatchRequest(113, "{\"Name\": \"TRC_PkSz\", \"Type\": \"db_Numeric\", \"EditSize\": 11, \"Description\": \"Pack Size\", \"SubType\": \"st_None\", \"TableName\": \"OITM\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            oCreateUdtChild = new ChildBatchRequest(114, "{\"Name\": \"TRC_PUOM\", \"Type\": \"db_Alpha\", \"Size\": 30, \"Description\": \"Pack UOM\", \"SubType\": \"st_None\", \"TableName\": \"OITM\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);
            // Index 115 is the last child, so the list holds 116 entries: 5 table creations and
            // 111 field creations.
            oCreateUdtChild = new ChildBatchRequest(115, "{\"Name\": \"TRC_InPk\", \"Type\": \"db_Numeric\", \"EditSize\": 11, \"Description\": \"Inner Packs per Outer Pack\", \"SubType\": \"st_None\", \"TableName\": \"OITM\"}", "/b1s/v1/UserFieldsMD", System.Guid.NewGuid().ToString(), "POST");
            oChildBatchRequests.Add(oCreateUdtChild);

            // Turns all 116 children into one request body. GenerateBatchRequestBody gets them in
            // the order built above, so the table-before-field ordering carries into the body.
            string sRequestBody = GenerateBatchRequestBody(oChildBatchRequests);

            // Sends the whole schema step in one call. The second argument is only the first
            // child's ETag. Nothing the call might return is checked here, so the method goes on
            // to the end log unless the call throws.
            CallBatchRequest(sRequestBody, oChildBatchRequests[0].ETag);

            // Reached only when building the body and sending it both finish without an exception.
            LogMethodEnded(_sCLASS_NAME, sMETHOD_NAME);

            return "2.0.0.0";
        }
    }
}
