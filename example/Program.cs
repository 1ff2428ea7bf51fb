// The host's part, and no more: creates the plug-in, connects it with a settings file, runs one operation with a
// request file, prints the response and disconnects.
//   mono Example.exe SETTINGS OPERATION [REQUEST]
// SETTINGS is the host's settings document: its company-level Parameters block (no AccountID) is the Connect
// request, and the whole document is the host's store of partner-level settings and document numbers.
using System;
using System.Xml;
using Obdalia.Int.Platform.BSPSAPB1SL;

class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: Example.exe SETTINGS OPERATION [REQUEST]");
            return 2;
        }
        var settings = new XmlDocument();
        settings.Load(args[0]);
        var connectRequest = new XmlDocument();
        connectRequest.AppendChild(connectRequest.CreateElement("Request"))
            .AppendChild(connectRequest.ImportNode(settings.SelectSingleNode("/Settings/Parameters[not(@AccountID)]"), true));
        var request = new XmlDocument();
        if (args.Length > 2) request.Load(args[2]); else request.LoadXml("<Request/>");

        var plugin = new BSPSAPB1SL { HostSettings = settings };
        plugin.Connect(connectRequest.DocumentElement);
        try
        {
            XmlNode response = null;
            switch (args[1])
            {
                case "Connect": break;
                case "GetPartnerList": response = plugin.GetPartnerList(request.DocumentElement); break;
                case "GetItemList": response = plugin.GetItemList(request.DocumentElement); break;
                case "GetAddressList": response = plugin.GetAddressList(request.DocumentElement); break;
                case "GetTransactionList": response = plugin.GetTransactionList(request.DocumentElement); break;
                case "ImportTransactions": response = plugin.ImportTransactions(request.DocumentElement); break;
                case "ExportTransactions": response = plugin.ExportTransactions(request.DocumentElement); break;
                default: throw new ArgumentException("unknown operation " + args[1]);
            }
            Console.WriteLine(response?.OuterXml ?? "Connected.");
        }
        finally
        {
            plugin.Disconnect();
        }
        return 0;
    }
}
