using System;
using System.Collections.Generic;
using System.Xml;
using System.Security;
using System.Security.Policy;
using System.Runtime.Remoting;
using System.Runtime.InteropServices;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Obdalia.Int.Platform.BSPSAPB1SL
{
    /// <summary>
    /// This delegate allows the business logic to get some specific configuration settings. Below is a list of
    /// all the settings that will be requested from this delegate:
    /// BEFORE_SALES_ORDER_UPDATE
    /// AFTER_SALES_ORDER_UPDATE
    /// </summary>
    public delegate void GetPartnerLevelConfigSettingsDel(string sAcctId, string sDocument);

    /// <summary>
    /// This XML string indicator enumerator is used so that the user can specify which way the xml string the get
    /// request will be returning is supposed to look. In some cases, the client wants the Xml that is returned to be
    /// the native Xml that the ERP package supplies. In other cases, the user will want to manipulate the XML returned
    /// and make it look like the EDI Xml.
    /// </summary>
    public enum XmlAttributeString {
        /// <summary>
        /// The member order fixes the numbers as Xml 0 and Native 1, so a default
        /// XmlAttributeString is Xml and reordering would change stored or serialized values.
        /// </summary>
        Xml, /* The xml that the ERP package returns will have XML Attribute strings thrown in with the sFunctionCode element. Below is
			      an example relevant to Sales Order:
			      <sFunctionCode Value="NEW"/> */
        Native /* The XML that the ERP package returns will do its best to look native. This means the XML that the ERP package returns
				    will be 100% native.
				    <sFunctionCode>NEW</sFunctionCode> */
    }

    /// <summary>
    /// This is the type of status enumeration
    /// </summary>
    public enum StatusSeverity {
        /// <summary>
        /// Numbering starts at 1, so a default or zeroed StatusSeverity holds no named value; code
        /// that switches on it should treat 0 as unset rather than as Successful.
        /// </summary>
        Successful = 1, /* Action was done successfully, no other information like error, warning or info was generated*/
        Info, /* Information only */
        /// <summary>
        /// Values follow declaration order: Info is 2, Error 3, Warning 4, so Error sorts below
        /// Warning and a numeric comparison does not rank severity.
        /// </summary>
        Error, /* Error */
        Warning /* Warning */
    };

    /// <summary>
    /// This is the mode that a transaction can be in. 
    /// </summary>
    public enum TransactionMode {
        /// <summary>
        /// Also starts at 1, which makes Import 2 and Export 3; a zero TransactionMode means no
        /// mode was set.
        /// </summary>
        List = 1, /* when the transaction is getting a list */
        Import, /* when the transaction is doing an import */
        Export /* when the transaction is doing an export */
    }

    /// <summary>
    /// This delegate allows the business logic to request the next document number.
    /// </summary>
    public delegate string RequestNextDocumentNumberDel(string AccountID, bool UsePartnerLevelSettings, string NextDocumentControl);

    /// <summary>
    /// This delegate allows the business logic to update the configuration of a transaction.
    /// </summary>
    public delegate void UpdateTransactionConfigurationDel(string AccountID, string TransactionFormat, string Configuration);

    /// <summary>
    /// This class is used to send on to SAPSub to connect to SAP.
    /// the SAPSub will create method call to SAP and execute SAP in
    /// SAP.
    /// </summary>
    
    public partial class SAPSub
    {
        
        #region Delegate Definition
        /// <summary>
        /// subThreadName defaults to null, so callers that omit it log without a sub-thread name.
        /// </summary>
        public delegate void LogTraceHandler(string sMessage, string subThreadName = null);

        public delegate void LogExceptionHandler(Exception ex, string subThreadName = null);

        /// <summary>
        /// A C# params array must be the last parameter, which is why it follows the optional
        /// subThreadName; a caller that passes args positionally must also supply subThreadName.
        /// </summary>
        public delegate void LogMethodStartedHandler(string sFullClassName, string sMethodName, string subThreadName = null, params object[] args);

        public delegate void LogMethodEndedHandler(string sFullClassName, string sMethodName, string subThreadName = null, params object[] args);

        
        #endregion
    }
}
