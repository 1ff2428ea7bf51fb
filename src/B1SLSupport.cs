using System.IO;
using System.Net;
using System.Xml;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Obdalia.Int.Platform.BSPSAPB1SL
{
    /// <summary>
    /// Query support shared by BSPSAPB1SL and SAPSub, which keep their own sessions.
    /// </summary>
    public static class B1SLSupport
    {
        /// <summary>
        /// Runs a GET on the XS OData service of the database server with the database user's
        /// credentials and returns the parsed reply, whose rows stand under d.results.
        /// </summary>
        public static JObject DoODataQuery(string sUrl, string sUser, string sPassword)
        {
            var httpReq = WebRequest.Create(sUrl) as HttpWebRequest;
            httpReq.Method = "GET";
            httpReq.Accept = "application/json";
            httpReq.Credentials = new NetworkCredential(sUser, sPassword);
            using (var response = httpReq.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return JObject.Parse(reader.ReadToEnd());
            }
        }

        /// <summary>
        /// headerNode becomes the XML root element because the JSON object can hold several
        /// top-level properties; an array property gives one element per entry.
        /// </summary>
        public static XElement ToXElement(JObject jo, string headerNode)
        {
            XmlDocument xDoc = JsonConvert.DeserializeXmlNode(jo.ToString(), headerNode);
            return xDoc == null ? null : XElement.Load(new XmlNodeReader(xDoc));
        }
    }
}
