using System;
using System.IO;
using System.Net;
using Newtonsoft.Json.Linq;

namespace Obdalia.Int.Platform.BSPSAPB1SL.Tests
{
    /// <summary>A session of its own on the Service Layer stand-in, to look at what the plug-in left there.</summary>
    public class ServiceLayerClient
    {
        private readonly string _sBaseUrl;
        private string _sSession;

        public ServiceLayerClient(int port, string user = "manager", string password = "1234")
        {
            _sBaseUrl = "https://localhost:" + port + "/b1s/v1/";
            _sSession = (string)Send("Login", "POST", new JObject { { "CompanyDB", "SBODEMO" }, { "UserName", user }, { "Password", password } }.ToString())["SessionId"];
        }

        /// <summary>Calls the stand-in with a session id; an error reply throws a WebException.</summary>
        public JObject Send(string path, string method = "GET", string body = null, string session = null)
        {
            var request = (HttpWebRequest)WebRequest.Create(_sBaseUrl + path);
            request.Method = method;
            // Asks for pages large enough that a collection read comes back in one reply.
            request.Headers.Add("Prefer", "odata.maxpagesize=100000");
            if ((session ?? _sSession) != null) request.Headers.Add("Cookie", "B1SESSION=" + (session ?? _sSession));
            if (body != null) using (var writer = new StreamWriter(request.GetRequestStream())) writer.Write(body);
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                string text = reader.ReadToEnd();
                // An empty reply body gives null rather than a parse error.
                return text.Length == 0 ? null : JObject.Parse(text);
            }
        }

        public JArray Values(string path)
        {
            // Takes the value array of a collection reply.
            return (JArray)Send(path)["value"];
        }
    }
}
