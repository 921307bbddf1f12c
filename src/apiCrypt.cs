using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Net;
using FPDKLib.Definition;
using Newtonsoft.Json;

namespace FPDKLib
{
    /// <summary>
    /// Has no instance state. The only shared state is the process-wide security protocol setting
    /// that Post writes on every call.
    /// </summary>
    class apiCrypt
    {
        /// <summary>
        /// Passed as the source tag on every log line written here.
        /// </summary>
        public static readonly string moduleName = "apiCrypt";
        /// <summary>
        /// Message paired with code -2 in every API method's WebException handler.
        /// </summary>
        private const string ERROR_NETWORK = "网络连接错误";

        /// <summary>
        /// Returns the response body. A network or HTTP error reaches the caller as its
        /// WebException; any other failure gives null.
        /// </summary>
        public static string Post(string uri, string post_data)
        {
            try
            {
                Logger.Info("Enter Post", moduleName);
                Logger.Info("uri=" + uri, moduleName);

                // SecurityProtocol is a static ServicePointManager setting, so this assignment
                // limits every later HttpWebRequest in the process to TLS 1.2 alone, not just this
                // one.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                HttpWebRequest request = (HttpWebRequest) HttpWebRequest.Create(uri);
                // Together with HTTP/1.0 below, this asks the server to close the connection after
                // each reply, so no connection is reused between calls.
                request.KeepAlive = false;
                request.ProtocolVersion = HttpVersion.Version10;
                request.Method = "POST";
                // The body is UTF-8. Values are appended as the callers give them, so each caller
                // form-encodes a value that may hold '&', '+', '=' or non-ASCII text.
                byte[] postData = Encoding.UTF8.GetBytes(post_data);
                request.ContentType = "application/x-www-form-urlencoded";
                // ContentLength is the UTF-8 byte count, not the string length; a raw 3-character
                // Chinese value, for example, takes 9 bytes.
                request.ContentLength = postData.Length;
                // All ContentLength bytes must be written, and the stream closed, before
                // GetResponse sends the request.
                Stream myRequestStream = request.GetRequestStream();
                myRequestStream.Write(postData, 0, postData.Length);
                myRequestStream.Close();

                // GetResponse throws WebException both for a failed connection and for an HTTP
                // error status, so only success responses reach the reader.
                HttpWebResponse respon = (HttpWebResponse) request.GetResponse();
                // The reply is decoded as UTF-8 whatever charset the response headers declare.
                StreamReader mySr = new StreamReader(respon.GetResponseStream(), Encoding.UTF8);
                string retString = mySr.ReadToEnd();
                mySr.Close();

                Logger.Info("retString=" + retString, moduleName);

                return retString;
            }
            catch (WebException e)
            {
                Logger.Error(e, moduleName);
                // A bare throw keeps the original stack and lets the callers' WebException
                // handlers turn the failure into code -2.
                throw;
            }
            catch (Exception e)
            {
                Logger.Error(e, moduleName);
                return null;
            }
        }


        /// <summary>
        /// Sends the fixed body crosFlag=0, takes no PIN or flag, and returns version as the third
        /// item only when the code is 0.
        /// </summary>
        public static Tuple<int, string, string> GetVersionApi()
        {
            Logger.Info("Enter GetVersionApi", moduleName);

            try
            {
                string url = "https://127.0.0.1:28000/api/getVersion";
                string parameters = "crosFlag=0";

                string retString = Post(url, parameters);

                // A network error from Post is caught below as -2. If Post failed otherwise,
                // retString is null and DeserializeObject throws, which returns -1.
                var response = JsonConvert.DeserializeObject<ResponseInterfaceModel>(retString);

                // int.Parse throws on a missing or non-numeric code (null gives
                // ArgumentNullException), and the generic handler then returns -1; the same holds
                // in every method below.
                var retCode = int.Parse(response.code);

                Logger.Info("retCode=" + retCode, moduleName);

                if (retCode != 0) return new Tuple<int, string, string>(retCode, response.msg, null);

                return new Tuple<int, string, string>(retCode, response.msg, response.version);
            }
            catch (WebException e)
            {
                Logger.Error(e, moduleName);
                return new Tuple<int, string, string>(-2, ERROR_NETWORK, null);
            }
            catch (Exception e)
            {
                Logger.Error(e, moduleName);
                return new Tuple<int, string, string>(-1, e.Message, null);
            }
        }

        /// <summary>
        /// Returns only code and msg. There is no payload, so success and failure codes come back
        /// the same way.
        /// </summary>
        public static Tuple<int, string> verifyPinApi(string userPin, int flag = 0)
        {
            Logger.Info("Enter verifyPinApi", moduleName);

            try
            {
                string url = "https://127.0.0.1:28000/api/verifyPin";

                Dictionary<string, string> parameters = new Dictionary<string, string>();

                // Only 0 selects provider type 1; every other value, not just 1, selects 2050 and
                // adds the fixed container name.
                if (flag== 0)
                {
                    // EscapeDataString percent-encodes reserved characters, so the PIN a&b=1
                    // becomes a%26b%3D1 and cannot split into extra form fields; a null PIN throws
                    // ArgumentNullException and yields -1.
                    parameters.Add("password", Uri.EscapeDataString(userPin));
                    parameters.Add("dwProvType", "1");
                }
                else
                {
                    parameters.Add("password", Uri.EscapeDataString(userPin));
                    parameters.Add("dwProvType", "2050");
                    parameters.Add("strContainer", "//SM2/SM2CONTAINER0002");
                }

                // Each pair is written with a leading '&', so &a=1&b=2 is built first and the
                // Remove below turns it into a=1&b=2.
                var postParams = new StringBuilder();

                foreach (var param in parameters)
                    postParams.AppendFormat("&{0}={1}", param.Key, param.Value);

                // Remove(0, 1) needs at least one pair in the builder, which both branches always
                // add.
                postParams.Remove(0, 1);

                string retString = Post(url, postParams.ToString());

                var response = JsonConvert.DeserializeObject<ResponseInterfaceModel>(retString);

                var retCode = int.Parse(response.code);

                Logger.Info("retCode=" + retCode, moduleName);

                return new Tuple<int, string>(retCode, response.msg);
            }
            catch (WebException e)
            {
                Logger.Error(e, moduleName);
                return new Tuple<int, string>(-2, ERROR_NETWORK);
            }
            catch (Exception e)
            {
                Logger.Error(e, moduleName);
                return new Tuple<int, string>(-1, e.Message);
            }
        }

        /// <summary>
        /// Sends the fixed body certInfoNo=71 with no PIN or flag, and returns certInfo as the
        /// third item when the code is 0.
        /// </summary>
        public static Tuple<int, string, string> readCertInfoApi()
        {
            Logger.Info("Enter readCertInfoApi", moduleName);

            try
            {
                string url = "https://127.0.0.1:28000/api/readCertInfo";
                string parameters = "certInfoNo=71";

                string retString = Post(url, parameters);

                var response = JsonConvert.DeserializeObject<ResponseInterfaceModel>(retString);

                var retCode = int.Parse(response.code);

                Logger.Info("retCode=" + retCode, moduleName);

                if (retCode != 0) return new Tuple<int, string, string>(retCode, response.msg, null);

                return new Tuple<int, string, string>(retCode, response.msg, response.certInfo);
            }
            catch (WebException e)
            {
                Logger.Error(e, moduleName);
                return new Tuple<int, string, string>(-2, ERROR_NETWORK, null);
            }
            catch (Exception e)
            {
                Logger.Error(e, moduleName);
                return new Tuple<int, string, string>(-1, e.Message, null);
            }
        }

        /// <summary>
        /// Returns clientHello as the third item; ClientAuthApi later takes the server's answer to
        /// it, so this call comes first in that exchange.
        /// </summary>
        public static Tuple<int, string, string> ClientHelloApi(int flag = 0)
        {
            Logger.Info("Enter ClientHelloApi", moduleName);

            try
            {
                string url = "https://127.0.0.1:28000/api/clientHello";

                Dictionary<string, string> parameters = new Dictionary<string, string>();

                // authType is 0 in both branches; only the provider type and container differ with
                // flag.
                if (flag == 0)
                {
                    parameters.Add("authType", "0");
                    parameters.Add("dwProvType", "1");
                }
                else
                {
                    parameters.Add("authType", "0");
                    parameters.Add("dwProvType", "2050");
                    parameters.Add("strContainer", "//SM2/SM2CONTAINER0002");
                }

                var postParams = new StringBuilder();
                foreach (var param in parameters)
                    postParams.AppendFormat("&{0}={1}", param.Key, param.Value);
                postParams.Remove(0, 1);

                // Only this method logs its request body, which carries no password; Post logs the
                // uri and reply but not the body.
                Logger.Info("Body parameters: " + postParams, moduleName);

                string retString = Post(url, postParams.ToString());

                var response = JsonConvert.DeserializeObject<ResponseInterfaceModel>(retString);

                var retCode = int.Parse(response.code);

                Logger.Info("retCode=" + retCode, moduleName);

                if (retCode != 0) return new Tuple<int, string, string>(retCode, response.msg, null);

                return new Tuple<int, string, string>(retCode, response.msg, response.clientHello);
            }
            catch (WebException e)
            {
                Logger.Error(e, moduleName);
                return new Tuple<int, string, string>(-2, ERROR_NETWORK, null);
            }
            catch (Exception e)
            {
                Logger.Error(e, moduleName);
                return new Tuple<int, string, string>(-1, e.Message, null);
            }
        }

        /// <summary>
        /// serverpacket is the server's answer to the client hello; it is form-encoded, as the password
        /// is. The third item returned is the clientAuth value, or null when the code is not 0.
        /// </summary>
        public static Tuple<int, string, string> ClientAuthApi(string certpassword, string serverpacket , int flag = 0)
        {
            Logger.Info("Enter ClientAuthApi", moduleName);

            try
            {
                string url = "https://127.0.0.1:28000/api/clientAuth";

                // The password and serverHello are escaped with Uri.EscapeDataString; the other
                // values are fixed.
                string escapedPassword = Uri.EscapeDataString(certpassword);

                // The keys are distinct, so Dictionary.Add never throws here; adding a key twice
                // would throw and end as -1.
                Dictionary<string, string> parameters = new Dictionary<string, string>();

                if (flag == 0)
                {
                    parameters.Add("password", escapedPassword);
                    parameters.Add("serverHello", Uri.EscapeDataString(serverpacket));
                    parameters.Add("dwProvType", "1");
                }
                else
                {
                    parameters.Add("password", escapedPassword);
                    parameters.Add("serverHello", Uri.EscapeDataString(serverpacket));
                    parameters.Add("dwProvType", "2050");
                    parameters.Add("strContainer", "//SM2/SM2CONTAINER0002");
                }

                var postParams = new StringBuilder();
                foreach (var param in parameters)
                    postParams.AppendFormat("&{0}={1}", param.Key, param.Value);
                postParams.Remove(0, 1);

                string retString = Post(url, postParams.ToString());

                var response = JsonConvert.DeserializeObject<ResponseInterfaceModel>(retString);

                var retCode = int.Parse(response.code);

                Logger.Info("retCode=" + retCode, moduleName);

                // A non-zero code drops clientAuth from the result even if the reply carries one.
                if (retCode != 0) return new Tuple<int, string, string>(retCode, response.msg, null);

                return new Tuple<int, string, string>(retCode, response.msg, response.clientAuth);
            }
            catch (WebException e)
            {
                Logger.Error(e, moduleName);
                return new Tuple<int, string, string>(-2, ERROR_NETWORK, null);
            }
            catch (Exception e)
            {
                Logger.Error(e, moduleName);
                return new Tuple<int, string, string>(-1, e.Message, null);
            }
        }

        /// <summary>
        /// Signs data and returns p7Signature as the third item. RSA uses SHA1withRSA and SM2 uses
        /// GBECSM3. Both send the same dwFlag, and both use the flag-to-provider mapping of
        /// verifyPinApi. data goes into the body as given: the caller form-encodes it.
        /// </summary>
        public static Tuple<int, string, string> SignDataApi(string certPass, string data , int flag = 0)
        {
            Logger.Info("Enter SignDataApi", moduleName);

            try
            {
                string url = "https://127.0.0.1:28000/api/signData";

                Dictionary<string, string> parameters = new Dictionary<string, string>();

                // The two branches differ in signature algorithm, provider type and container,
                // while password, data and dwFlag are built the same way.
                if (flag == 0)
                {
                    parameters.Add("password", Uri.EscapeDataString(certPass));
                    // data must already be form-encoded by the caller: a raw '+' in it would be
                    // read as a space by a form decoder, and a raw '&' would start a new field.
                    parameters.Add("data", data);
                    parameters.Add("signAlgId", "SHA1withRSA");
                    parameters.Add("dwFlag", "0x400000");
                    parameters.Add("dwProvType", "1");
                }
                else
                {
                    parameters.Add("password", Uri.EscapeDataString(certPass));
                    parameters.Add("data", data);
                    parameters.Add("signAlgId", "GBECSM3");
                    parameters.Add("dwFlag", "0x400000");
                    parameters.Add("dwProvType", "2050");
                    parameters.Add("strContainer", "//SM2/SM2CONTAINER0002");
                }

                var postParams = new StringBuilder();
                foreach (var param in parameters)
                    postParams.AppendFormat("&{0}={1}", param.Key, param.Value);
                postParams.Remove(0, 1);

                string retString = Post(url, postParams.ToString());

                var response = JsonConvert.DeserializeObject<ResponseInterfaceModel>(retString);

                var retCode = int.Parse(response.code);

                Logger.Info("retCode=" + retCode, moduleName);

                // On a non-zero code the result carries null in place of p7Signature, so callers
                // test the code before using the third item.
                if (retCode != 0) return new Tuple<int, string, string>(retCode, response.msg, null);
                return new Tuple<int, string, string>(retCode, response.msg, response.p7Signature);
            }
            catch (WebException e)
            {
                Logger.Error(e, moduleName);
                return new Tuple<int, string, string>(-2, ERROR_NETWORK, null);
            }
            catch (Exception e)
            {
                // Also reached when data, certPass or the reply is null, since escaping, parsing
                // or reading the code then throws.
                Logger.Error(e, moduleName);
                return new Tuple<int, string, string>(-1, e.Message, null);
            }
        }
    }
}
