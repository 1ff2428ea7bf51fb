/*
 * Runs a batch of XML transaction requests through a fixed pool of worker threads and blocks the
 * caller until every request has been exported. RunMultiThreads builds and connects one SAPSub per
 * thread, hands each thread one starting request and its own SAPSub, and then waits on a manual
 * reset event. Each worker runs ConcurrentCallBack: it exports its current request, then takes the
 * next one from the head of the shared request list under sessionWriteLock. The last completion
 * sets the event, which releases the caller.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;
using System.Threading;
using Obdalia.Int.Platform.BSPPlugin;
using Obdalia.Int.Pub.Log;

namespace Obdalia.Int.Platform.BSPSAPB1SL
{
    public class MultiThreadControler
    {
        public int iCount;//count of handled transactions
        /// <summary>
        /// Worker pool size, parsed from the constructor's thread count and lowered by
        /// RunMultiThreads to the number of requests when fewer requests are supplied.
        /// </summary>
        public int iMaxCount;
        /// <summary>
        /// Number of requests in the current batch; a worker signals eventReset when iCount reaches
        /// this value.
        /// </summary>
        public int iTotal;

        public XmlNode ConnectionRequest { get; set; }

        /// <summary>
        /// Created unsignaled in RunMultiThreads; ConcurrentCallBack sets it once iCount equals
        /// iTotal.
        /// </summary>
        public ManualResetEvent eventReset = null;
        public AutoResetEvent B1CoreReset = null;
        public object UpdateLock = null;//lock every transaction processing to prevent multithreads update the same transaction
        public object ResponseWriteLock = null;//lock response writing
        public object QueryLock = null;//lock transaction processing query
        public object sessionCreationLock = new object();//lock session creation
        /// <summary>
        /// Guards the shared request list, iIndex, iCount, the merge into the global response list
        /// and the handing out of SAPSub instances.
        /// </summary>
        public object sessionWriteLock = new object();//lock session write to list

        public List<ResponseStatus> _ResponseStatusList { get; set; }
        public ConfigSettings _oConfigSettings { get; set; }
        public List<string> _WarningMessageList { get; set; }

        bool _useSemantic = false;
        bool _useSLForSAPSQL = false;
        bool _doubleEscapeQuoteForSem = false;
        String _sSemURL;
        public GetPartnerLevelConfigSettingsDel GetPartnerLevelConfigSettings { get; set; }
        public UpdateTransactionConfigurationDel UpdateTransactionConfiguration { get; set; }
        public RequestNextDocumentNumberDel RequestNextDocumentNumber { get; set; }
        public string LogStr { get; set; }
        public LogMgr _LogMgr { get; set; }
        public bool _IntegrationCloudLogging { get; set; }
        private SAPSub.LogTraceHandler _LogTraceHander;
        private SAPSub.LogMethodStartedHandler _LogMethodStartedHandler;
        private SAPSub.LogMethodEndedHandler _LogMethodEndedHandler;
        private SAPSub.LogExceptionHandler _LogExceptionHandler;

        /// <summary>
        /// Running sequence number that workers copy into SAPSub.Index before each export, so each
        /// export gets a distinct value.
        /// </summary>
        public int iIndex;

        public MultiThreadControler(string threadsCount,
            List<ResponseStatus> responseStatusList,
            List<string> warningMessageList,
            GetPartnerLevelConfigSettingsDel getPartnerLevelConfigSettings,
            XmlNode connectionRequest,
            ConfigSettings configSettings,
            LogMgr logMgr,
            UpdateTransactionConfigurationDel updateTransactionConfiguration,
            RequestNextDocumentNumberDel requestNextDocumentNumber,
            bool useSemantic,
            string semURL,
            String LogString,
            bool IntegrationCloudLogging,
            SAPSub.LogTraceHandler LogTraceHandler,
            SAPSub.LogMethodStartedHandler LogMethodStartedHandler,
            SAPSub.LogMethodEndedHandler LogMethodEndedHandler,
            SAPSub.LogExceptionHandler LogExceptionHandler,
            bool useSLForSAPSQL,
            bool doubleEscapeQuoteForSem)
        {
            // int.Parse throws if threadsCount is not an integer, so a bad value fails
            // construction before any thread exists.
            iMaxCount = int.Parse(threadsCount);
            _ResponseStatusList = responseStatusList;
            _WarningMessageList = warningMessageList;
            GetPartnerLevelConfigSettings = getPartnerLevelConfigSettings;
            UpdateTransactionConfiguration = updateTransactionConfiguration;
            ConnectionRequest = connectionRequest;
            _oConfigSettings = configSettings;
            _LogMgr = logMgr;
            RequestNextDocumentNumber = requestNextDocumentNumber;
            _useSemantic = useSemantic;
            _sSemURL = semURL;
            _IntegrationCloudLogging = IntegrationCloudLogging;
            LogStr = LogString;
            _LogTraceHander = LogTraceHandler;
            _LogMethodStartedHandler = LogMethodStartedHandler;
            _LogMethodEndedHandler = LogMethodEndedHandler;
            _LogExceptionHandler = LogExceptionHandler;
            _useSLForSAPSQL = useSLForSAPSQL;
            _doubleEscapeQuoteForSem = doubleEscapeQuoteForSem;
        }

        public List<XmlNode> RunMultiThreads(List<XmlNode> xmlRequestList)
        {
            // The event and the three locks are created anew on every call; each SAPSub built
            // below shares these instances.
            eventReset = new ManualResetEvent(false);
            UpdateLock = new object();
            ResponseWriteLock = new object();
            QueryLock = new object();
            // With threadsCount "8" and 3 requests, iMaxCount becomes 3, so no thread starts
            // without a first request.
            if (xmlRequestList.Count < iMaxCount)
            {
                iMaxCount = xmlRequestList.Count;
            }
            List<XmlNode> resultList = new List<XmlNode>();
            List<SAPSub> freeB1List = new List<SAPSub>();
            List<Thread> threadList = new List<Thread>();
            iTotal = xmlRequestList.Count;
            for (int j = 0; j < iMaxCount; j++)
            {
                // Threads are only created here; they are started after every SAPSub has
                // connected.
                Thread oThread = new Thread(new ParameterizedThreadStart(ConcurrentCallBack));
                SAPSub b1SAPSub = new SAPSub();
                b1SAPSub.ThreadName = "Thread" + j.ToString();
                b1SAPSub._ResponseStatusList = new List<ResponseStatus>();
                b1SAPSub._oConfigSettings = _oConfigSettings;
                b1SAPSub._WarningMessageList = new List<string>();
                b1SAPSub.GetPartnerLevelConfigSettings = GetPartnerLevelConfigSettings;
                b1SAPSub.UpdateTransactionConfiguration = UpdateTransactionConfiguration;
                b1SAPSub.RequestNextDocumentNumber = RequestNextDocumentNumber;
                b1SAPSub._LogMgr = _LogMgr;
                b1SAPSub.UpdateLoc = UpdateLock;
                b1SAPSub.QueryLock = QueryLock;
                b1SAPSub.ResponseWriteLoc = ResponseWriteLock;
                b1SAPSub._useSemantic = _useSemantic;
                b1SAPSub._useSLForSAPSQL = _useSLForSAPSQL;
                b1SAPSub._doubleEscapeQuoteForSem = _doubleEscapeQuoteForSem;
                b1SAPSub._sSemURL = _sSemURL;
                b1SAPSub.LogStr = LogStr;
                b1SAPSub._IntegrationCloudLogging = _IntegrationCloudLogging;
                b1SAPSub.LogTraceThread += _LogTraceHander;
                b1SAPSub.LogMethodStartedThread += _LogMethodStartedHandler;
                b1SAPSub.LogMethodEndedThread += _LogMethodEndedHandler;
                b1SAPSub.LogExceptionThread += _LogExceptionHandler;
                // Connections are opened one after another on the calling thread, once per worker,
                // all using the same ConnectionRequest.
                b1SAPSub.Connect(ConnectionRequest);
                freeB1List.Add(b1SAPSub);
                threadList.Add(oThread);
            }
            _LogMgr.LogMessage("Connect Compelete!");
            foreach (Thread thread in threadList)
            {
                MultiPackage mp = new MultiPackage();
                mp.resultList = resultList;
                // Each thread's first request is removed from the head of the shared list, so the
                // list holds only requests that no thread has taken yet.
                mp.xmlnode = GetFirstRequest(xmlRequestList);
                mp.xmlRequestList = xmlRequestList;
                mp.ResponseStatusListGlobal = _ResponseStatusList;
                lock (sessionWriteLock)
                {
                    mp.b1Core = GetFirstFreeB1Core(freeB1List);
                }
                thread.Start(mp);
            }
            // block until all requests have been processed
            if (iTotal > 0)
            {
                // Skipped when the batch is empty, because no worker would ever set the event.
                eventReset.WaitOne(Timeout.Infinite, true);
            }
            foreach (Thread thread in threadList)
            {
                // Workers end their loop once the list is empty; this runs only after the event
                // shows that all iTotal requests are done.
                thread.Abort();
            }
            return resultList;
        }
        public void ConcurrentCallBack(object obj)
        {
            MultiPackage mp = (MultiPackage)obj;
            // Runs on a pool thread; mp carries this thread's own SAPSub and current request,
            // together with references to the shared lists.
            _LogMgr.LogMessage(mp.b1Core.ThreadName + " started working!");
            // The worker loops over the shared queue until it is empty, holding the lock only
            // for the shared counters, the queue and the final merge.
            while (mp.xmlnode != null)
            {
                lock (sessionWriteLock)
                {
                    // The index is read and advanced in the same lock, so the first three exports
                    // in a batch receive "0", "1" and "2".
                    mp.b1Core.Index = iIndex.ToString();
                    Interlocked.Increment(ref iIndex);
                }
                // A fresh warning list per transaction keeps warnings from one export out of the
                // next.
                mp.b1Core._WarningMessageList = new List<string>();
                // The export runs outside sessionWriteLock, so workers can export in parallel.
                mp.b1Core.ExportTransactionsThread(mp.xmlnode);
                lock (sessionWriteLock)
                {
                    Interlocked.Increment(ref iCount);
                    // Taking the next request in the same lock as the counter update means no two
                    // workers take the same node.
                    mp.xmlnode = GetFirstRequest(mp.xmlRequestList);
                    _LogMgr.LogMessage(iCount.ToString()+" documents exported!");

                    // When the list is empty, this worker merges its own response statuses into
                    // the global list and disconnects its SAPSub; the null node then ends the
                    // while loop.
                    if (mp.xmlnode == null)
                    {
                        mp.ResponseStatusListGlobal.AddRange(mp.b1Core._ResponseStatusList);
                        mp.b1Core.Disconnect();
                        _LogMgr.LogMessage(mp.b1Core.ThreadName + " stop working!");
                    }
                    // With 5 requests and 2 threads, whichever worker finishes the fifth export
                    // raises iCount to 5 and releases RunMultiThreads.
                    if (iCount == iTotal)
                    {
                        eventReset.Set();
                    }
                }
            }
        }

        /// <summary>
        /// Removes and returns the head of the list, or returns null when the list is empty; a null
        /// result is the signal that stops a worker.
        /// </summary>
        private XmlNode GetFirstRequest(List<XmlNode> xmlRequestList)
        {
            XmlNode q_connectionRequest = null;
            if (xmlRequestList.Count > 0)
            {
                q_connectionRequest = xmlRequestList[0];
                xmlRequestList.Remove(q_connectionRequest);
            }
            return q_connectionRequest;
        }
        /// <summary>
        /// Hands out the first unused SAPSub and removes it from the list, so each thread gets its
        /// own instance; returns null when none are left.
        /// </summary>
        private SAPSub GetFirstFreeB1Core(List<SAPSub> freeB1List)
        {
            SAPSub sep = null;
            if (freeB1List.Count > 0)
            {
                sep = freeB1List[0];
                freeB1List.Remove(sep);
            }
            return sep;
        }
        /// <summary>
        /// Per-thread argument for ConcurrentCallBack; xmlnode and b1Core belong to one thread,
        /// while the three lists are shared among all workers.
        /// </summary>
        private class MultiPackage
        {
            public List<XmlNode> resultList;
            public XmlNode xmlnode;
            public SAPSub b1Core;
            public List<XmlNode> xmlRequestList;
            public List<ResponseStatus> ResponseStatusListGlobal;
        }
    }
}
