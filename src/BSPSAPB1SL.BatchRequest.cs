/*
 * Sends a multipart batch request through an HttpWebRequest and parses the reply as a JObject.
 * Session state is shared with other calls through fields: _sCurrentSessionGUID and
 * _sCurrentRouteID become the outgoing cookie, and _sCurrentRouteID is refreshed from the reply's
 * Set-Cookie header so later requests carry the new route. Gzip-encoded replies are decompressed
 * before parsing. When a WebException carries an HTTP response, the error body is read and the
 * text after "value" : becomes the message of a new exception. The returned object stays null
 * unless a reply was parsed.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Obdalia.Int.Platform.BSPPlugin;

namespace Obdalia.Int.Platform.BSPSAPB1SL
{
    public partial class BSPSAPB1SL : BSPBasePlugin
    {
        /// <summary>
        /// The Content-Type boundary is "batch_" + sGuid, so the parts inside ParamBody must be
        /// delimited with that same boundary. For example, sGuid "abc" gives boundary=batch_abc,
        /// and each part starts with --batch_abc.
        /// </summary>
        public JObject SendBatchRequest(HttpWebRequest request, string ParamBody, string requestMethod, string sGuid)
        {
            var sMethodName = nameof(SendBatchRequest) + "()";
            LogMethodStarted(_sCLASS_NAME, sMethodName);
            JObject Response = null;
            try
            {
                // Send SAPB1 web request
                if (request != null)
                {
                    request.Accept = "*/*";
                    request.KeepAlive = true;
                    request.ServicePoint.Expect100Continue = false;
                    // This is process-wide and affects every ServicePoint created afterwards, not
                    // only this request.
                    ServicePointManager.DefaultConnectionLimit = int.MaxValue;
                    request.AllowAutoRedirect = true;
                    request.ContentType = "multipart/mixed;boundary=batch_" + sGuid;
                    request.Timeout = 10000000;
                    // The cookie is sent only when a session exists, and the stored route is
                    // appended to it as is. For example, session "xyz" with route "ROUTEID=.node1"
                    // gives "B1SESSION=xyz; ROUTEID=.node1".
                    if (!string.IsNullOrEmpty(_sCurrentSessionGUID))
                    {
                        string sCookie = $"B1SESSION={_sCurrentSessionGUID}";
                        if (!string.IsNullOrEmpty(_sCurrentRouteID))
                        {
                            sCookie = sCookie + "; " + _sCurrentRouteID;
                        }

                        request.Headers.Add("Cookie", sCookie);
                    }

                    // All headers and the method are set before GetRequestStream, because
                    // HttpWebRequest rejects header changes once the body stream has been opened.
                    request.Method = requestMethod;
                    request.Headers.Add("Prefer", "odata.maxpagesize=" + _iCurrentDefaultPageSize.ToString());
                    request.Headers.Add("Accept-Encoding", "gzip, deflate, br");
                    // Header required by SAPB1 version 9.3.1600.95
                    request.Headers.Add("OData-Version", "4.0");
                    // With an empty body no request stream is opened, and the request goes out
                    // with headers only.
                    if (!string.IsNullOrEmpty(ParamBody))
                    {
                        using (StreamWriter streamWriter = new StreamWriter(request.GetRequestStream()))
                        {
                            streamWriter.Write(ParamBody);
                            streamWriter.Flush();
                        }
                    }

                    // To hide B1 content from trace
                    BuildRequestStringContent(request);

                    HttpWebResponse response = request.GetResponse() as HttpWebResponse;
                    string retValue = response.GetResponseHeader("Set-Cookie");
                    LogTrace(@"response got!");
                    if (!string.IsNullOrEmpty(retValue))
                    {
                        // The stored route keeps its "ROUTEID=" prefix so it can be appended to
                        // the cookie unchanged. For example, "B1SESSION=a; ROUTEID=.node2; path=/"
                        // gives "ROUTEID=.node2". When no ';' follows, the route is cleared.
                        int nRouteIdIndex = retValue.IndexOf("ROUTEID=");
                        if (nRouteIdIndex > 0)
                        {
                            string sRouteCookie = retValue.Substring(nRouteIdIndex);
                            int nIndex = sRouteCookie.IndexOf(";");
                            if (nIndex > 0)
                            {
                                _sCurrentRouteID = sRouteCookie.Substring(0, nIndex);
                            }
                            else
                            {
                                _sCurrentRouteID = string.Empty;
                            }
                        }
                    }

                    //before reposon, we need try to judge what's type of the response

                    if (response.ContentEncoding.ToLower().Contains("gzip"))
                    {
                        LogTrace(@"unzip response!");
                        using (System.IO.Compression.GZipStream stream = new System.IO.Compression.GZipStream(response.GetResponseStream(), System.IO.Compression.CompressionMode.Decompress))
                        {
                            using (StreamReader reader = new StreamReader(stream))
                            {
                                Response = JObject.Parse(reader.ReadToEnd());
                            }
                        }
                    }
                    else
                    {
                        LogTrace(@"no need unzip response!");
                        StreamReader streamReader = new StreamReader(response.GetResponseStream());
                        Response = JObject.Parse(streamReader.ReadToEnd());
                    }
                }
                else
                {
                    throw new Exception("Failed to intercept the sending request");
                }
            }
            catch (WebException ex)
            {
                // ex.Response is null when the failure produced no HTTP reply, such as a timeout
                // or a connection failure; those cases take the else branch.
                HttpWebResponse response = ex.Response as HttpWebResponse;
                LogTrace(@"error request url:" + request.RequestUri);
                LogTrace(@"error request method:" + requestMethod);
                LogTrace(@"error request body:" + EncryptPwdInStr(ParamBody));

                string responselog = "";
                if (response != null)
                {
                    if (response.ContentEncoding != null)
                    {
                        LogTrace(@"response.ContentEncoding" + response.ContentEncoding);
                    }

                    if (response.ContentEncoding.ToLower().Contains("gzip"))
                    {
                        LogTrace(@"unzip response!");
                        using (System.IO.Compression.GZipStream stream = new System.IO.Compression.GZipStream(response.GetResponseStream(), System.IO.Compression.CompressionMode.Decompress))
                        {
                            using (var reader = new StreamReader(stream))
                            {
                                responselog = reader.ReadToEnd();
                            }
                        }
                    }
                    else
                    {
                        LogTrace(@"no need unzip response!");
                        responselog = new StreamReader(response.GetResponseStream()).ReadToEnd();
                    }

                    LogTrace(@"error:" + responselog);
                    // The pattern's .* stops at the end of the line, so only the rest of the first
                    // "value" : line is used. Quotes and carriage returns are then stripped. For
                    // example, "value" : "Item not found", gives the message Item not found, with
                    // the trailing comma kept.
                    if (string.IsNullOrEmpty(Regex.Match(responselog, "\"value\" : .*").Value))
                    {
                        throw new Exception("Error occured in SendRequest,check the log file for more information");
                    }
                    else
                    {
                        throw new Exception(Regex.Match(responselog, "\"value\" : .*").Value.Replace("\"value\" : ", "").Replace("\"", "").Replace("\r", ""));
                    }
                }
                else
                {
                    throw ex;
                }
            }
            catch (Exception) { }
            // This point is reached after a successful parse, or after an exception is absorbed by
            // the final catch, in which case Response is still null.
            LogMethodEnded(_sCLASS_NAME, sMethodName);
            return Response;
        }
    }
}
