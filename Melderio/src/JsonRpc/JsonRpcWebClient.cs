/*
 * Sends each JSON-RPC request as an HTTP POST of its JSON to a fixed URL and deserializes the
 * reply text. While the app reports being connected to the device network, the call is skipped and
 * null is returned. Constructing a client also registers a certificate validation callback that
 * accepts only certificates with no SSL policy errors.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace Melderio.JsonRpc
{
    public class JsonRpcWebClient : JsonRpcClient
    {
        /// <summary>
        /// The remote URL to POST to
        /// </summary>
        /// <value>A fully qualified URL</value>
        public Uri Endpoint { get; private set; }

        /// <param name="endpoint">A fully qualified URL</param>
        public JsonRpcWebClient(Uri endpoint)
        {
            Endpoint = endpoint;

            // ServicePointManager is process-wide, so this callback applies to every request in
            // the app. Each constructed client adds one more callback.
            ServicePointManager.ServerCertificateValidationCallback +=
                (sender, certificate, chain, sslPolicyErrors) =>
                {
                    return sslPolicyErrors == SslPolicyErrors.None;
                };
        }

        /// <param name="endpoint">A fully qualified URL</param>
        public JsonRpcWebClient(string endpoint) : this(new Uri(endpoint)) { }

        public override async Task<JsonRpcResponse<T>> Invoke<T>(JsonRpcRequest req)
        {
            WebRequest web = WebRequest.Create(Endpoint);
            web.Method = "POST";
            web.ContentType = "application/json";

            DateTime before = DateTime.Now;

            // Checked after the request object is created but before anything is sent, so callers
            // must handle a null result.
            if (((App)App.Current).WifiConfig.ConnectedToDeviceNetwork)
            {
                Log.WriteLine(string.Format("skipping cloud invoke {0}", req.Method));
                return null;
            }

            // The using block disposes the response once its body has been read.
            using (WebResponse res = await SendRequest(web, req))
            {
                String resp = await GetResponse(res);
                DateTime after = DateTime.Now;
                Log.WriteLine(string.Format("cloud invoke {0} {1}ms", req.Method, (after - before).TotalMilliseconds));
                // A JSON-RPC error reply still deserializes, and it arrives in the Error property
                // rather than as an exception.
                return await Deserialize<T>(resp);
            }
        }

        private async Task<WebResponse> SendRequest(WebRequest web, JsonRpcRequest req)
        {
            string json = JsonConvert.SerializeObject(req);
            // The writer is disposed before GetResponseAsync is called. Disposing flushes the body
            // and closes the request stream, so the server receives the whole request.
            using (Stream request = await web.GetRequestStreamAsync())
            using (StreamWriter stream = new StreamWriter(request))
            {
                await stream.WriteAsync(json);
            }

            // Exceptions from the request or the response are not caught here, so they reach the
            // caller of Invoke.
            return await web.GetResponseAsync();
        }

        private async Task<string> GetResponse(WebResponse res)
        {
            using (StreamReader stream = new StreamReader(res.GetResponseStream()))
            {
                return await stream.ReadToEndAsync();
            }
        }
    }
}
