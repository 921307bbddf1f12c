/*
 * Sends one synchronous HttpWebRequest per call and deserializes the reply text with
 * Newtonsoft.Json into ResponseModel or ResponseDataModel. Send adds GET parameters to the URL and
 * writes POST parameters as a UTF-8 body. It logs the request line and the whole response through
 * Logger.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using FPDKLib.Definition;
using Newtonsoft.Json;

namespace FPDKLib.WebUtils
{
    /// <summary>
    /// 向平台发送请求并读取 JSON 应答。参数按原样以 key=value 用 &amp; 连接，不再编码。
    /// </summary>
    public static class HttpHelper
    {
        private static readonly string moduleName = "HttpHelper";

        /// <summary>
        /// Static and shared by every caller and thread; while it is null, requests keep
        /// WebRequest's default proxy.
        /// </summary>
        private static IWebProxy proxy = null;

        public static ResponseModel SendRequest(string url, IDictionary<string, string> getParams, IDictionary<string, string> postParams, string method, string contentType)
        {
            return JsonConvert.DeserializeObject<ResponseModel>(Send(url, getParams, postParams, method, contentType));
        }

        public static ResponseDataModel SendDataRequest(string url, IDictionary<string, string> getParams, IDictionary<string, string> postParams, string method, string contentType)
        {
            return JsonConvert.DeserializeObject<ResponseDataModel>(Send(url, getParams, postParams, method, contentType));
        }

        /// <summary>
        /// 之后的请求都经过该代理；host 为空时不再使用代理。
        /// </summary>
        public static void SetProxy(string host, int port, string userName, string password)
        {
            proxy = string.IsNullOrEmpty(host) ? null : new WebProxy(host, port) { Credentials = new NetworkCredential(userName, password) };
        }

        private static string Join(IDictionary<string, string> parameters)
        {
            // Pairs appear in the dictionary's enumeration order, unescaped, and an empty
            // dictionary gives an empty string. A value holding & or = reads as extra parameters
            // at the server.
            return string.Join("&", parameters.Select(p => p.Key + "=" + p.Value));
        }

        private static string Send(string url, IDictionary<string, string> getParams, IDictionary<string, string> postParams, string method, string contentType)
        {
            if (getParams != null && getParams.Count > 0)
            {
                // With URL U/fpcx and {a:1, b:2} this gives U/fpcx?a=1&b=2; a URL already holding
                // ? gets &a=1&b=2 instead.
                url += (url.Contains("?") ? "&" : "?") + Join(getParams);
            }

            Logger.Info(method + " " + url, moduleName);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.ContentType = contentType;
            if (proxy != null)
            {
                request.Proxy = proxy;
            }

            // Any non-null postParams, even an empty one, writes a body (0 bytes when empty).
            // GetRequestStream throws for GET, so GET calls pass null here.
            if (postParams != null)
            {
                byte[] body = Encoding.UTF8.GetBytes(Join(postParams));
                // The length counts UTF-8 bytes, not characters, and is set before
                // GetRequestStream; a Chinese character counts 3.
                request.ContentLength = body.Length;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
            }

            // GetResponse throws WebException for error statuses and network failures. The
            // exception passes to the caller and never reaches the deserializer.
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                string text = reader.ReadToEnd();
                Logger.Info("response=" + text, moduleName);
                return text;
            }
        }
    }
}
