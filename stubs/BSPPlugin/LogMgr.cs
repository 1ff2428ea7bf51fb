// Stand-in for the integration platform's library (the host): only what the plug-in calls.
//
// Appends to Obdalia.Int.Platform.log in the folder named by OBDALIA_LOG_DIR, or in the temp folder.
using System;
using System.IO;
using System.Threading;

namespace Obdalia.Int.Pub.Log
{
    public class LogMgr
    {
        private static readonly object _oLock = new object();
        private readonly string _sFile = Path.Combine(Environment.GetEnvironmentVariable("OBDALIA_LOG_DIR") ?? Path.GetTempPath(), "Obdalia.Int.Platform.log");

        public void LogMessage(string sMessage)
        {
            string sLine = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}", DateTime.Now, Thread.CurrentThread.ManagedThreadId, sMessage, Environment.NewLine);
            lock (_oLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_sFile));
                File.AppendAllText(_sFile, sLine);
            }
        }

        public void LogException(Exception ex)
        {
            LogMessage(ex.ToString());
        }
    }
}
