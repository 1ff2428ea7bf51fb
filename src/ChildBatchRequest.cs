/*
 * Holds one request's id, method, URL, body and ETag as plain settable properties, plus a JSON
 * header object for callers to assign.
 */
using Newtonsoft.Json.Linq;

using System.Net.Http;

namespace Obdalia.Int.Platform.BSPSAPB1SL
{
    internal class ChildBatchRequest
    {
        public string Body { get; set; }

        public string Url { get; set; }

        public string ETag { get; set; }

        public JObject Header { get; set; }

        public int Id { get; set; }

        public string Method { get; set; }

        /// <summary>
        /// Header is not set here, so it stays null until a caller assigns it.
        /// </summary>
        public ChildBatchRequest(int id, string body, string url, string eTag, string method)
        {
            Id = id;
            Body = body;
            Url = url;
            Method = method;
            ETag = eTag;
        }
    }
}
