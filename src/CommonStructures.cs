/*
 * Plain value types and small classes that carry import results and settings: a response status,
 * index-tagged error and warning messages, the table names and query command for one kind of
 * import transaction, a pick ticket with its document list, and commission settings. No state is
 * shared between them and none needs calls in a set order. ImportTxnInfo holds the only real
 * logic: it picks fixed draft table names or derives related table names from the lines table.
 * ComparerTest supplies an ordinal string comparison for sorted collections.
 */
using System;
using System.Collections.Generic;

namespace Obdalia.Int.Platform.BSPSAPB1SL
{
    public struct ResponseStatus
    {
        public StatusSeverity Severity;
        public string Message;
        public TransactionMode TransactionStatusMode;

        public string TransactionType;
        public string TransactionKey;
        public string TransactionID;//this is for multiple orders one xml, one order one transaction

        public string Index; //this is for multiple orders one xml, one order one transaction

        /// <summary>
        /// Yields "1" only when the mode is TransactionMode.List; every other mode gives "0".
        /// </summary>
        public string Code { get { return TransactionStatusMode == TransactionMode.List ? "1" : "0"; } }
        /// <summary>
        /// ReferenceType and ReferenceKey only read back TransactionType and TransactionKey, so
        /// they always agree with those fields.
        /// </summary>
        public string ReferenceType { get { return TransactionType; } }
        public string ReferenceKey { get { return TransactionKey; } }


        /// <summary>
        /// Chains to the full constructor with empty type, key and ID, so those fields are
        /// string.Empty rather than null.
        /// </summary>
        public ResponseStatus(StatusSeverity statusSeverity, string sMessage, TransactionMode transactionMode, string index = "")
            : this(statusSeverity, sMessage, transactionMode, string.Empty, string.Empty, string.Empty, index)
        { }

        public ResponseStatus(StatusSeverity statusSeverity, string sMessage, TransactionMode transactionMode,
            string sTransactionType, string sTransactionKey, string sTransactionID, string index = "")
        {
            this.Severity = statusSeverity;
            this.Message = sMessage;
            this.TransactionStatusMode = transactionMode;
            //transaction key and required is not required
            this.TransactionType = sTransactionType;
            this.TransactionKey = sTransactionKey;
            this.TransactionID = sTransactionID;

            //for multiple order in one xml, one order one transaction
            this.Index = index;


        }

    }

    // A struct of error message, use when write error into xml
    public struct ErrorMessage
    {
        /// <summary>
        /// An int position here, unlike the string Index kept by ResponseStatus.
        /// </summary>
        public int TransactionIndex;
        public string Message;

        public ErrorMessage(int iIndex, string sMsg)
        {
            this.TransactionIndex = iIndex;
            this.Message = sMsg;
        }
    }


    // A struct of WarningMessage, use when write Warning into xml
    public struct WarningMessage
    {
        public int TransactionIndex;
        public string Message;

        public WarningMessage(int iIndex, string sMsg)
        {
            this.TransactionIndex = iIndex;
            this.Message = sMsg;
        }
    }

    public struct ImportTxnInfo
    {
        public string HeaderTable;
        public string LinesTable;
        public string AddressTable;
        public string PkgHeaderTable;
        public string PkgDetailTable;
        public string AdditionalExpensesTable;
        public string AdditionalExpensesLineTable;
        public int ObjectType;
        public string TransactionType;
        public bool Draft;
        public string Suffix;

        public string QueryCmd;

	    public bool bIncludeInvPackage;

	    /// <summary>
	    /// With bDraft set, sHeaderTable, sLinesTable and queryCmd are ignored and fixed draft
	    /// names are used. Otherwise the other tables are built from the first three characters of
	    /// sLinesTable, so it must be non-null and at least three characters long or Substring
	    /// throws.
	    /// </summary>
	    public ImportTxnInfo(string sHeaderTable, string sLinesTable, int iObjectType, string sTransactionType, bool bDraft, string queryCmd)
        {
            if (bDraft)
            {
                this.HeaderTable = "ODRF";
                this.LinesTable = "DRF1";
                this.Suffix = "-Draft";

                this.AddressTable = "DRF12";
                this.PkgHeaderTable = "DRF7";
                this.PkgDetailTable = "DRF8";

                this.AdditionalExpensesTable = "DRF3";
                this.AdditionalExpensesLineTable = "DRF2";
                this.QueryCmd = "Drafts";
            }
            else
            {
                this.HeaderTable = sHeaderTable;
                this.LinesTable = sLinesTable;
                this.Suffix = string.Empty;

                // build address table name based on line table
                string sTable = sLinesTable.Substring(0, 3);
                this.AddressTable = sTable + "12";
                this.PkgHeaderTable = sTable + "7";
                this.PkgDetailTable = sTable + "8";
                this.AdditionalExpensesTable = sTable + "3";
                this.AdditionalExpensesLineTable = sTable + "2";
                this.QueryCmd = queryCmd;
            }

            this.ObjectType = iObjectType;
            this.TransactionType = sTransactionType;
            this.Draft = bDraft;
            // Always starts false; a caller that needs it must set it after construction.
            bIncludeInvPackage = false;
        }
        /// <summary>
        /// Rebuilds from the source's stored names with a new draft flag. If the source was a
        /// draft, its lines table is already "DRF1", so a non-draft copy derives its names from the
        /// prefix "DRF". bIncludeInvPackage is reset to false, not copied.
        /// </summary>
        public ImportTxnInfo(ImportTxnInfo oldTxnInfo, bool bDraft)
        {
            this = new ImportTxnInfo(oldTxnInfo.HeaderTable, oldTxnInfo.LinesTable, oldTxnInfo.ObjectType, oldTxnInfo.TransactionType, bDraft, oldTxnInfo.QueryCmd);
        }
    }

    public struct PickTicket
    {
        public string sPickId;
        public string s3PL;
        public string sStatus;
        public List<string> lstDocs;

        public PickTicket(string sPickId, string s3PL, string sStatus, List<string> lstDocs)
        {
            this.sPickId = sPickId;
            this.s3PL = s3PL;
            this.sStatus = sStatus;
            // Stores the caller's list reference, so later changes to that list show through this
            // ticket.
            this.lstDocs = lstDocs;
        }
    }

    public class CommissionFix
    {
        /// <summary>
        /// Starts with all three commission sources off, both percentages zero and an empty per-key
        /// dictionary, so the dictionary is never null after construction.
        /// </summary>
        public CommissionFix()
        {
            this.useCustomerComm = false;
            this.useEmployeeComm = false;
            this.useItemComm = false;
            this.CustomerCommPect = 0.0;
            this.EmployeeCommPect = 0.0;
            this.ItemCommPectDic = new Dictionary<string, double>();
        }

        public bool useCustomerComm { get; set; }
        public bool useEmployeeComm { get; set; }
        public bool useItemComm { get; set; }
        public double CustomerCommPect { get; set; }
        public double EmployeeCommPect { get; set; }
        public Dictionary<string, double> ItemCommPectDic { get; set; }
    }

    public class ComparerTest : IComparer<string>
    {
        public int Compare(string x, string y)
        {
            // Compares UTF-16 code units one by one, so the order is case-sensitive and
            // independent of culture; a null string sorts before any non-null string and two nulls
            // compare equal.
            return string.CompareOrdinal(x, y);
        }
    }
}
