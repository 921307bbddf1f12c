/*
 * Runs a client session against a remote invoice platform over form-encoded HTTP, with a local
 * authorization check backed by the native JKSQ.dll. Callers first call SetUrl, SetTaxCode and
 * SetPassword (and SetPlatformPassword when the platform needs it). Login then runs a three-step
 * handshake (client hello, a key query, client auth) that ends with a session token. Most later
 * calls send the tax code, that token and the GetBB page value, then overwrite the token with a
 * key from the reply, so each call depends on the token the previous one left. Results come back
 * as int codes, while text results and error messages go into one shared lastResult string, read
 * through GetLastResult; GetKey reads raw keys of the last plain reply.
 */
using FPDKLib.Definition;
using FPDKLib.Utils;
using FPDKLib.WebUtils;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using FPDKLib;
using System.Web;

namespace FPDKLib
{
    /// <summary>
    /// GuidAttribute gives the class a fixed identity for COM interop; changing the value gives it
    /// a different identity, and anything registered against the old one no longer matches.
    /// </summary>
    [Guid("AC4062AA-D479-4133-A535-592381D3C2D8")]
    public class FPDKHelper : IFPDKHelper
    {
        /// <summary>
        /// 类名
        /// </summary>
        private static readonly string moduleName = "FPDKHelper";

        /// <summary>
        /// Path of the file named bb in the application base directory; GetBB reads only its first
        /// line, and the value is then sent as the ymbb field of almost every request.
        /// </summary>
        private static readonly string bbFile = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "bb");

        /// <summary>
        /// Static cache shared by every instance for the life of the process; an empty string means
        /// the bb file has not been read yet. Once it is filled, later edits to the file are not
        /// picked up until the process restarts.
        /// </summary>
        private static string bbno = "";

        /// <summary>
        /// 纳税人识别号
        /// </summary>
        private string taxCode = string.Empty;

        /// <summary>
        /// Session token, empty until LoginAuth receives code 3. Methods that need a session refuse
        /// to run while it is blank. Each request sends the current value and then replaces it with
        /// a key of the reply (key2, key3 or key4 depending on the endpoint), so the next call
        /// always uses the value handed back by the previous one.
        /// </summary>
        private string token = string.Empty;

        /// <summary>
        /// 用户口令
        /// </summary>
        private string password = string.Empty;

        /// <summary>
        /// 平台密码
        /// </summary>
        private string platformPassword = string.Empty;

        /// <summary>
        /// 资源文件
        /// </summary>
        private URLMaker urlMaker = null;

        /// <summary>
        /// The last query result
        /// </summary>
        private string lastResult = string.Empty;

        /// <summary>
        /// The url base
        /// </summary>
        private string urlBase = string.Empty;

        /// <summary>
        /// Last plain reply. GetKey reads its key properties by reflection, so after a data request
        /// GetKey still reports the last plain request, not the data one.
        /// </summary>
        private ResponseModel response = null;

        /// <summary>
        /// Last table-style reply; key3 carries the rows in aaData and the total row count in
        /// iTotalRecords, which the paging loops use to decide how many more pages to fetch.
        /// </summary>
        private ResponseDataModel dataResponse = null;

        /// <summary>
        /// Filled only by Qrhz and TsQrhz with the text after the last '*' in their reply, and sent
        /// as the signature field by Qrgx(string, string, string) and TsQrgx(). Until one of those
        /// queries has run, the commit sends an empty signature, so the query must come first.
        /// </summary>
        private string signature = "";

        /// <summary>
        /// Date part of the native server time, as produced by Getdate; it holds the local date
        /// instead when the native query fails.
        /// </summary>
        private string srvdate = string.Empty;

        /// <summary>
        /// Last plain text returned by DecryptSQ in decryptZCM; checkMiWen splits it into tax code,
        /// a two-character field and an expiry date.
        /// </summary>
        private string jzrqdate = string.Empty;

        /// <summary>
        /// Raw text from the native query with type "05"; Checkzcm strips a fixed prefix from it
        /// before writing the authorization file.
        /// </summary>
        private string ZCM = string.Empty;

        /// <summary>
        /// 0 until Checkzcm returns 0 on this instance, then 1 for the rest of the instance's life,
        /// so the gated methods run the file and native checks only once per instance.
        /// </summary>
        private int isCheck = 0;

        /// <summary>
        /// Chooses the crypto path: 0 uses the apiCrypt calls, 1 uses AuthMaker and FPDKCrypt.
        /// LoginEx sets it to 0 only when apiCrypt.GetVersionApi reports success. Because it starts
        /// at 1, dkopenThisDevice called before any login takes the FPDKCrypt path.
        /// </summary>
        private int cryptType = 1;

        /// <summary>
        /// Hello packet from the last Hello call; it is kept on the instance, though each Hello
        /// rebuilds it before sending.
        /// </summary>
        private string clientHello = string.Empty;

        /// <summary>
        /// Auth code built in the last LoginAuth from the server hello packet.
        /// </summary>
        private string clientAuthCode = string.Empty;

        /// <summary>
        /// URL-encoded statistics text saved by Qrqm; on the apiCrypt path it is the start of the
        /// data that gets signed.
        /// </summary>
        private string tjsjstr = string.Empty;

        /// <summary>
        /// Passed by reference to the native SetLocalTime, so the eight ushort fields must stay in
        /// this order and width (16 bytes in all); reordering or widening them would make the
        /// native side read the wrong values.
        /// </summary>
        public struct SystemTime
        {
            public ushort wYear;
            public ushort wMonth;
            public ushort wDayOfWeek;
            public ushort wDay;
            public ushort wHour;
            public ushort wMinute;
            public ushort wSecond;
            public ushort wMiliseconds;
        }

        /// <summary>
        /// These texts go into lastResult when a local precondition fails or a request cannot be
        /// sent or read; callers see them only through GetLastResult, because the methods return
        /// plain codes.
        /// </summary>
        private const string ERROR_HELLO = "握手失败";

        private const string ERROR_LOGIN = "登录失败";

        private const string ERROR_TAXCODE_TOKEN = "税号或者TOKEN为空";

        private const string ERROR_URL = "未设置URL";

        private const string ERROR_CONVERT_FAIL = "转换返回值发生错误";

        private const string ERROR_NETWORK = "网络连接错误";

        #region DLL

        /// <summary>
        /// The native side writes its answer into rtn, and the signature passes no buffer length,
        /// so every caller sets the StringBuilder capacity to 256 first. Callers treat a return of
        /// 0 as success: Getdate passes two empty strings to get the server time, and GetZCM passes
        /// the tax code with type "05".
        /// </summary>
        [DllImport("JKSQ.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int ZcQueryJc(string szNsrsbh, string type, StringBuilder rtn);

        /// <summary>
        /// Takes the ciphertext read from an authorization file and writes the plain text into rtn,
        /// which decryptZCM sizes to 256 characters beforehand.
        /// </summary>
        [DllImport("JKSQ.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int DecryptSQ(string MiWen, StringBuilder rtn);

        /// <summary>
        /// Sets the machine clock from a SystemTime value; SetLocalTimeByStr fills the fields and
        /// returns the bool result.
        /// </summary>
        [DllImport("Kernel32.dll")]
        public static extern bool SetLocalTime(ref SystemTime sysTime);


        #endregion
        /// <summary>
        /// Reads the first line of bbFile once and caches it in the static bbno. If the file is
        /// missing, the FileStream constructor throws FileNotFoundException, and that surfaces
        /// through whichever request builder called GetBB; those builders mostly turn it into a -1
        /// with the message in lastResult.
        /// </summary>
        private string GetBB()
        {
            if (bbno == "")
            {
                FileStream bbfs = new FileStream(bbFile, FileMode.Open);
                StreamReader bbs = new StreamReader(bbfs);
                bbno = bbs.ReadLine();
                bbs.Close();
            }
            Logger.Info(bbno, moduleName);
            return bbno;
        }

        /// <summary>
        /// Milliseconds since the Unix epoch in UTC, as a decimal string. Adding 0.5 before the
        /// cast rounds to the nearest millisecond: 1234.6 ms becomes 1235, and 1234.4 ms becomes
        /// 1234.
        /// </summary>
        public string GetTime()
        {
            long result = 0;
            DateTime dt_1970 = new DateTime(1970, 1, 1);
            TimeSpan tSpan = DateTime.Now.ToUniversalTime() - dt_1970;
            result = (long)(tSpan.TotalMilliseconds + 0.5);
            return result.ToString();
        }

        /// <summary>
        /// First login step. It builds a client hello with whichever crypto path cryptType selects
        /// and posts it with type CLIENT-HELLO. It returns (code, text, serverRandom): on success
        /// the code is the server's 1, the text is the server hello packet and the third item is
        /// the server random; on any failure the third item is null, and the text is the error.
        /// </summary>
        private Tuple<int, string, string> Hello(string loginURL, string pwd)
        {
            if (loginURL == null)
                throw new ArgumentNullException("loginURL");

            if (pwd == null)
                throw new ArgumentNullException("pwd");

            Logger.Info("Enter Hello", moduleName);

            try
            {
                // cryptType was already set by LoginEx from the version probe; the apiCrypt path
                // needs no password here, while AuthMaker builds the hello from the user password.
                if (cryptType == 0)
                {
                    Logger.Info("Invoke ClientHelloApi", moduleName);
                    Tuple<int, string, string> helloApi = apiCrypt.ClientHelloApi();
                    if (helloApi.Item1 != 0)
                    {
                        return new Tuple<int, string, string>(helloApi.Item1, helloApi.Item2, null);
                    }
                    clientHello = helloApi.Item3;
                }
                else
                {
                    Logger.Info("Invoke AuthMake.MakeHello", moduleName);
                    Tuple<int, string> hello = AuthMaker.MakeHello(pwd);
                    if (hello.Item1 != 0)
                    {
                        return new Tuple<int, string, string>(hello.Item1, hello.Item2, null);
                    }
                    clientHello = hello.Item2;
                }

                Dictionary<string, string> helloPostData = new Dictionary<string, string>()
                {
                    {"type", "CLIENT-HELLO"},
                    {"clientHello", clientHello},
                    {"ymbb", GetBB()}
                };

                Logger.Info("Invoke SendPostRequest", moduleName);
                ResponseModel model = HttpHelper.SendRequest(loginURL, null, helloPostData, "POST", "application/x-www-form-urlencoded;charset=UTF-8");
                // int.Parse throws FormatException when key1 is not a number; the last catch turns
                // that into -1 with the exception message.
                int retCode = int.Parse(model.key1);

                Logger.Info("retCode=" + retCode, moduleName);
                // Only 1 counts as success; LoginEx tests the same value, so any other server code
                // is passed up unchanged as the login result.
                if (retCode != 1)
                {
                    return new Tuple<int, string, string>(retCode, model.key2, null);
                }

                string serverHello = model.key2;
                string serverRandom = model.key3;

                return new Tuple<int, string, string>(retCode, serverHello, serverRandom);
            }
            catch (WebException ex)
            {
                Logger.Error(ex, moduleName);
                return new Tuple<int, string, string>(-2,ERROR_NETWORK,null);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, moduleName);
                return new Tuple<int, string, string>(-1, ex.Message, null);
            }
        }

        /// <summary>
        /// Second login step, also reused before each signed request. It posts the tax code with a
        /// function-type code and returns (1, ts, page) whenever the request and reply parse,
        /// whatever the server said. Callers treat a non-null third item as the sign that a public
        /// key can be computed; on network or other errors the third item is null, so they send an
        /// empty publickey instead.
        /// </summary>
        private Tuple<int, string, string> QueryMM(string querymmURL, string type)
        {
            if (querymmURL == null)
                throw new ArgumentNullException("querymmURL");

            if (type == null)
                throw new ArgumentNullException("querymmtype");

            Logger.Info("Enter QueryMM", moduleName);


            try
            {
                Dictionary<string, string> logindata = new Dictionary<string, string>
                    {
                        {"cert", taxCode},
                        {"funType", type}
                    };

                Logger.Info("Invoke SendPostRequest", moduleName);
                ResponseModel model = HttpHelper.SendRequest(querymmURL, null, logindata, "POST", "application/x-www-form-urlencoded;charset=UTF-8");

                string ts = model.ts;
                string ymbb = model.page;
                // The first item is fixed at 1 on every successful path; failures use -2 and -1.
                int jiamichoice = 1;
                Logger.Info("ts=" + ts, moduleName);
                Logger.Info("page=" + ymbb, moduleName);

                return new Tuple<int, string, string>(jiamichoice, ts, ymbb);
            }
            catch (WebException ex)
            {
                Logger.Error(ex, moduleName);
                return new Tuple<int, string, string>(-2, ERROR_NETWORK, null);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, moduleName);
                return new Tuple<int, string, string>(-1, ex.Message, null);
            }
        }

        /// <summary>
        /// Third login step. It builds the client auth code from the server hello, then posts it
        /// with the server random, the platform password, ts, publickey and the current time. A
        /// reply code of 3 means the session is open and key2 is stored as the token. Any numeric
        /// code is returned with key2 to key4; a non-numeric key1 becomes -40000 with the raw key1
        /// as text.
        /// </summary>
        private Tuple<int, string, string, string> LoginAuth(string loginURL, string serverPacket, string serverRandom, string ts, string publickey, string userPassword = "")
        {
            if (loginURL == null)
                throw new ArgumentNullException("loginURL");

            if (serverPacket == null)
                throw new ArgumentNullException("serverPacket");

            if (serverRandom == null)
                throw new ArgumentNullException("serverRandom");

            Logger.Info("Enter LoginAuth", moduleName);

            try
            {
                if (cryptType == 0)
                {
                    Logger.Info("Invoke ClientAuthApi", moduleName);
                    Tuple<int, string, string> authApi = apiCrypt.ClientAuthApi(password, serverPacket);
                    if (authApi.Item1 != 0)
                    {
                        return new Tuple<int, string, string, string>(authApi.Item1, authApi.Item2, "", "");
                    }

                    clientAuthCode = authApi.Item3;
                }
                else
                {
                    Logger.Info("Invoke AuthMaker.MakeAuth", moduleName);
                    clientAuthCode = AuthMaker.MakeAuth(serverPacket);
                }
                // Millisecond timestamp from GetTime, sent as currdate with the auth request.
                string currdate = GetTime();
                Dictionary<string, string> authPostData = new Dictionary<string, string>()
                    {
                        {"type", "CLIENT-AUTH"},
                        {"clientAuthCode", clientAuthCode},
                        {"serverRandom", serverRandom},
                        {"password", userPassword},
                        {"cert", taxCode},
                        {"ymbb", GetBB()},
                        {"ts", ts},
                        {"publickey", publickey},
                        {"currdate", currdate}
                    };

                Logger.Info("Invoke SendPostRequest", moduleName);

                int retCode = 0;
                ResponseModel model = HttpHelper.SendRequest(loginURL, null, authPostData, "POST",
                    "application/x-www-form-urlencoded;charset=UTF-8");

                Logger.Info("model.key1=" + model.key1, moduleName);
                // TryParse instead of Parse so that a text code from the server maps to -40000,
                // which ErrorDispatcher turns into a system-error message that carries the raw
                // code.
                if (int.TryParse(model.key1, out retCode))
                {
                    // Storing the token here lets later calls run even if a caller skips
                    // ErrorDispatcher, whose case 3 stores the same value again.
                    if (retCode == 3)
                    {
                        token = model.key2;
                        return new Tuple<int, string, string, string>(retCode, token, model.key3, model.key4);
                    }
                    else
                    {
                        return new Tuple<int, string, string, string>(retCode, model.key2, model.key3, model.key4);
                    }
                }
                else
                {
                    return new Tuple<int, string, string, string>(-40000, model.key1, "", "");
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, moduleName);
                return new Tuple<int, string, string, string>(-1, ex.Message, "", "");
            }
        }

        /// <summary>
        /// Evaluates one JScript expression after loading sCode into a COM script control, and
        /// returns its text. Only Eval is guarded: a failure there is logged and yields null. A
        /// failure in creating the control or loading the code propagates to the caller. A new
        /// control is created and the script file is loaded again on every call.
        /// </summary>
        private string ExecuteScript(string sExpression, string sCode)
        {
            // Looks the control up by class id first and by type name second; if neither resolves,
            // obj_type is null and Activator.CreateInstance throws.
            Type obj_type = Type.GetTypeFromCLSID(new Guid("0E59F1D5-1FBE-11D0-8FF2-00A0D10038BC")) ?? Type.GetType("MSScriptControl.ScriptControl, MSScriptControl");  //用com来执行js脚本
            dynamic c = Activator.CreateInstance(obj_type);
            c.UseSafeSubset = true;
            c.Language = "JScript";
            c.AddCode(sCode);
            try
            {
                // Callers paste their arguments inside single quotes, so an argument that contains
                // a quote makes the expression invalid; Eval then throws, and the caller gets
                // null.
                return c.Eval(sExpression).ToString();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, moduleName);
            }
            return null;
        }

        /// <summary>
        /// One login attempt. It probes apiCrypt to choose the crypto path, checks the URL, tax
        /// code and password, runs Hello, QueryMM with type "01", the checkTaxno script and
        /// LoginAuth, then maps the result through ErrorDispatcher. It returns -1 for local
        /// precondition failures, the Hello code if Hello fails, and otherwise the LoginAuth code,
        /// with the reason in lastResult.
        /// </summary>
        private int LoginEx()
        {
            // Runs before the precondition checks, so cryptType is updated even when the attempt
            // stops early.
            Tuple<int, string, string> getVersionResult = apiCrypt.GetVersionApi();
            if (getVersionResult.Item1 != 0)
            {
                cryptType = 1;
            }
            else
            {
                cryptType = 0;
            }
            Logger.Info("Enter Login", moduleName);
            if (urlMaker == null)
            {
                Logger.Warning("urlMaker is null", moduleName);
                lastResult = ERROR_URL;
                return -1;
            }

            if (string.IsNullOrWhiteSpace(taxCode) || string.IsNullOrWhiteSpace(password))
            {
                Logger.Warning("taxCode or passowrd is null or empty", moduleName);
                lastResult = ERROR_TAXCODE_TOKEN;
                return -1;
            }

            //获取LoginURL
            string loginURL = urlMaker.LoginURL;

            Logger.Info("Invoke Hello", moduleName);
            var hello = Hello(loginURL, password);
            // Hello returns 1 on success, so anything else is returned as the login result, with
            // its text already in lastResult.
            if (hello.Item1 != 1)
            {
                lastResult = hello.Item2;
                return hello.Item1;
            }

            //获取LoginURL2
            string querymmURL = urlMaker.QUERYMMURL;
            //01表示认证和发票信息
            string type = "01";
            Logger.Info("Invoke QueryMM", moduleName);
            var querymm = QueryMM(querymmURL, type);


            string publickey = "";
            //自定义方法获取当前路径调用jase加脚本
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "zzsfpV1.0.js");
            string jsStr = File.ReadAllText(path);
            
            Logger.Info("path:" + path, moduleName);
            // A null page from QueryMM means the key query failed; publickey then stays empty and
            // LoginAuth still runs. The script receives the tax code, ts, an empty string, the
            // page value and the server random.
            if (querymm.Item3 != null)
            publickey = ExecuteScript(string.Format("{0}('{1}','{2}','{3}','{4}','{5}')", "checkTaxno", taxCode, querymm.Item2, "", querymm.Item3, hello.Item3), jsStr);
            Logger.Info("publickey:" + publickey, moduleName);
            Logger.Info("Invoke LoginAuth", moduleName);
            // hello.Item2 is the server hello packet and hello.Item3 the server random;
            // platformPassword, not the user password, goes in the password field.
            var login = LoginAuth(loginURL, hello.Item2, hello.Item3, querymm.Item2, publickey, platformPassword);

            Logger.Info("Invoke ErrorDispatcher", moduleName);
            // ErrorDispatcher sets lastResult for every code, including success code 3, where it
            // also stores the token and the unescaped key3 text.
            ErrorDispatcher(login);
            // For codes in this fixed range, the server's own key2 text replaces the dispatcher's
            // generic message.
            if (login.Item1 >= 940598208 && login.Item1 <= 940598213)
            {
                lastResult = login.Item2;
            }
            return login.Item1;
        }

        /// <summary>
        /// 登录认证。
        /// </summary>
        /// <returns>The <see cref="int"/>.</returns>
        public int Login()
        {
            // Keeps -1 so that a failed authorization check, or three failed attempts, report -1.
            int returnValue = -1;
            Logger.Info("Login开始", moduleName);
            //授权检查
            if (isCheck == 0)
            {
                if (Checkzcm() != 0)
                {
                    return -1;
                }
            }
            // Up to three attempts. An attempt that returns anything other than -1, including a
            // server refusal code, ends the loop at once and is returned.
            for (int i = 0; i < 3; i++)
            {
                Logger.Info(string.Format("LoginTest - try Login i={0} time",i), moduleName);
                returnValue = LoginEx();
                string strSearch = "打开加密设备时验证用户口令";
                // IndexOf returning 0 means lastResult begins with the phrase. Those two
                // device-password messages stop the retries, because repeating a wrong password
                // would fail the same way.
                int index = lastResult.IndexOf(strSearch);
                string strSearch2 = "生成客户端认证请求失败，验证口令失败";
                int index2 = lastResult.IndexOf(strSearch2);
                if (index == 0 || index2 == 0)
                {
                    break;
                }
                // Only -1 (local precondition, network or parse failure) is retried; a third -1
                // falls through to the final return.
                if (returnValue == -1)
                {
                    continue;//重试3次
                }
                else
                {
                    Logger.Info("Login结束 正常", moduleName);
                    return returnValue;
                }
                       
            }
            Logger.Info("Login结束 -1", moduleName);
            return returnValue;
        }

        /// <summary>
        /// Maps a LoginAuth result to a user message in lastResult; every code, including unknown
        /// ones, gets some text. Some cases insert Item2 and others Item3, following how LoginAuth
        /// fills the tuple for that code.
        /// </summary>
        private void ErrorDispatcher(Tuple<int, string, string, string> result)
        {
            Logger.Info("Enter ErrorDispatcher", moduleName);
            switch (result.Item1)
            {
                case 0:
                    lastResult = ERROR_LOGIN + result.Item2;
                    break;
                case 1:
                    lastResult = "需要配置";
                    break;
                case 2:
                    lastResult = "纳税人档案（税号：" + result.Item3 + "）信息不存在！\r\n请确认本企业是否属于取消认证政策的纳税人。\r\n如是，则请联系主管税务机关进行核实和补录相关档案信息！";
                    break;
                case 3:
                    // For code 3 the message comes percent-escaped in key3; Uri.UnescapeDataString
                    // decodes it, and the token in Item2 is stored again.
                    lastResult = Uri.UnescapeDataString(result.Item3);
                    token = result.Item2;
                    break;
                case 4:
                    lastResult = "平台密码不正确！";
                    break;
                case 5:
                    lastResult = "平台密码错误次数超过十次，请联系税务机关解锁或明天再试！";
                    break;
                case 6:
                    lastResult = "纳税人档案（税号：" + result.Item2 + "）当前状态为已注销，请联系主管税务机关核实相关档案信息！";
                    break;
                case 12:
                    lastResult = "纳税人档案信息为（税号：" + result.Item3 + "请确认本企业是否属于取消认证政策的纳税人。\r\n如是，则请联系主管税务机关进行核实和修改相关档案信息！";
                    break;
                case 13:
                    lastResult = "纳税人档案信息为（税号：" + result.Item2 + "）为特定企业！特定企业不允许进行网上发票认证！\r\n如有疑问，请联系主管税务机关进行核实和修改相关档案信息！";
                    break;
                case -40000:
                    lastResult = "系统错误，错误代码为:" + result.Item2;
                    break;
                case 21:
                    lastResult = "本平台启用状态为：未启用,无权登录此系统，请联系主管税务机关开通权限！";
                    break;
                case 22:
                    lastResult = "始化期初数据出现数据库异常，请重新登录！";
                    break;
                case 23:
                    lastResult = "初始化期初数据出现内存数据库异常，请重新登录！";
                    break;
                case 400001:
                    lastResult = "您为转登记纳税人，未获取到您的认定时间起，请联系您的服务单位！";
                    break;
                case 400002:
                    lastResult = "您为转登记纳税人，未获取到您的认定时间止，请联系您的服务单位！";
                    break;
                case 400003:
                    lastResult = "未获取到您的原始纳税人性质，无法登录！";
                    break;
                case 400000:
                    lastResult = "系统异常，错误代码为:" + result.Item1 + "，请重新登录！";
                    break;
                case 400004:
                    lastResult = "您为非增值税纳税人，不允许登录！";
                    break;
                case 98:
                    lastResult = "网络调用异常，请重新登录！";
                    break;
                case 99:
                    lastResult = "网络调用超时，请重新登录！";
                    break;
                case 101:
                    lastResult = "数据库连接失败,请重新登录！";
                    break;
                default:
                    lastResult = "系统异常，错误代码为:" + result.Item1;
                    break;
            }

            Logger.Info(string.Format("ErrorCode:{0} ErrorMessage: {1}", result.Item1, lastResult), moduleName);
        }

        /// <summary>
        /// Maps a request result code to a message in lastResult. Codes 1 and 12321 leave
        /// lastResult untouched, which lets the paged queries keep their joined rows there after
        /// calling this. Every other unlisted code overwrites it with a generic system-error text.
        /// </summary>
        private void ErrorDispatcher(int result)
        {
            Logger.Info("Enter ErrorDispatcher", moduleName);
            switch (result)
            {
                case 0:
                    lastResult = "查询失败！";
                    break;
                // Success: whatever the caller already put into lastResult stays visible.
                case 1:
                    break;
                case 9:
                    lastResult = "会话超时，请重新登录！";
                    break;
                case 10:
                    lastResult = "超过最大请求数！";
                    break;
                case 20:
                    lastResult = "网络异常，提交失败，请重试！";
                    break;
                case -10000:
                    lastResult = "您已完成当期勾选发票的统计，当期发票勾选已被锁定";
                    break;
                case 98:
                    lastResult = "外网调用内网异常，请重试！";
                    break;
                case 99:
                    lastResult = "外网调用内网超时，请重试！";
                    break;
                case 101:
                    lastResult = "外网内存数据库连接失败！";
                    break;
                case 999:
                    lastResult = "请求过于频繁，请稍后再试！";
                    break;
                // Partial-page code set by the paged queries when a later page fails; the rows
                // gathered so far stay in lastResult.
                case 12321:
                    break;
                default:
                    lastResult = "系统异常！";
                    break;
            }
        }

        /// <summary>
        /// Quits this session.
        /// </summary>
        /// <returns>
        /// 1 for success, 0 for fail and -1 for other errors.
        /// </returns>
        public int Quit()
        {
            // Posts the tax code and token to end the session. It returns 1 for server code 200,
            // any other numeric code as is, -1 for a non-numeric code (with code and text in
            // lastResult) or another exception, and -2 for WebException. The token is not cleared.
            // urlMaker must be set, or the NullReferenceException lands in the general catch as
            // -1.
            try
            {
                Logger.Info("Enter Quit", moduleName);
                string quitURL = urlMaker.QuitURL;
                Dictionary<string, string> quit = new Dictionary<string, string>
                    {
                        {"cert", taxCode},
                        {"token", token},
                        {"_", CountNumber.Number.ToString()}
                    };

                response = HttpHelper.SendRequest(quitURL, null, quit, "POST", "application/x-www-form-urlencoded;charset=UTF-8");
                int retCode;

                if (int.TryParse(response.key1, out retCode))
                {
                    Logger.Info("retCode: " + retCode, moduleName);

                    //Code: 200 Description: 操作成功
                    if (retCode == 200)
                    {
                        retCode = 1;
                    }

                    return retCode;
                }
                else
                {
                    Logger.Error(string.Format("Convert error key1={0}", response.key1), moduleName);
                    lastResult = "错误码：" + response.key1 + ",描述：" + response.key2;
                    return -1;
                }
            }
            catch (WebException ex)
            {
                Logger.Error(ex, moduleName);
                return -2;
            }
            catch (Exception ex) 
            {
                Logger.Error(ex, moduleName);
                return -1;
            }
        }

        /// <summary>
        /// Posts only the page value and a counter to the test URL. Any reply that arrives gives 0,
        /// whatever it contains; only exceptions change the result, -2 for WebException and -1
        /// otherwise.
        /// </summary>
        private int DetectWebsite()
        {
            try
            {
                Logger.Info("Enter DetectWebsite", moduleName);
                string testURL = urlMaker.TEST;

                //post请求
                Dictionary<string, string> test = new Dictionary<string, string>
                    {
                        {"ymbb", GetBB()},
                        {"_", CountNumber.Number.ToString()}
                    };
                HttpHelper.SendRequest(testURL, null, test, "POST", "application/x-www-form-urlencoded;charset=UTF-8");
                return 0;
            }
            catch (WebException err)
            {
                Logger.Error(err, moduleName);
                return -2;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, moduleName);
                return -1;
            }
        }

        /// <summary>
        /// 查询发票。
        /// </summary>
        /// <param name="kprq_q">The kprq_q.</param>
        /// <param name="kprq_z">The kprq_z.</param>
        /// <param name="fphm">The fphm.</param>
        /// <param name="fpdm">The fpdm.</param>
        /// <param name="xfsbh">The xfsbh.</param>
        /// <param name="fpzt">The fpzt.</param>
        /// <param name="hxzt">The hxzt.</param>
        /// <param name="isqr">The isqr.</param>
        /// <returns>-1 表示发生错误。</returns>
        public int Fpcx(string kprq_q = "", string kprq_z = "", string fphm = "", string fpdm = "", string xfsbh = "", string fpzt = "(0)", string hxzt = "('0')", string isqr = "N")
        {
            return -1;
        }

        /// <summary>
        /// 更新发票
        /// </summary>
        /// <returns>0 成功，-1 参数设置错误 -2 网络通讯错误，1 网站不可达。</returns>
        public int Fpgx(string fpdm, string fphm, string kprq, string zt)
        {
            // Sends one invoice's code, number and state by GET. It returns the server code from
            // key1 as an int, and -1 for missing setup or any exception, including a non-numeric
            // key1. The token is replaced from key2 before key1 is parsed, so even a reply whose
            // code fails to parse updates the token.
            try
            {
                Logger.Info("Enter Fpgx", moduleName);
                if (urlMaker == null)
                {
                    Logger.Warning("urlMaker is null", moduleName);
                    lastResult = ERROR_URL;
                    return -1;
                }

                if (string.IsNullOrWhiteSpace(taxCode) || string.IsNullOrWhiteSpace(token))
                {
                    Logger.Warning("taxCode or token is null or empty", moduleName);
                    lastResult = ERROR_TAXCODE_TOKEN;
                    return -1;
                }

                string fpgxURL = urlMaker.FPGXURL;
                Dictionary<string, string> fpgx = new Dictionary<string, string>
                    {
                        {"fpdm", fpdm},
                        {"fphm", fphm},
                        {"zt", zt},
                        {"cert", taxCode},
                        {"token", token},
                        {"ymbb", GetBB()},
                        {"_", CountNumber.Number.ToString()}
                    };

                Logger.Info("Invoke SendGetRequest", moduleName);
                response = HttpHelper.SendRequest(fpgxURL, fpgx, null, "GET",
                    "application/x-www-form-urlencoded;charset=UTF-8");

                Logger.Info(string.Format("retCode: {0}", response.key1), moduleName);
                //Code: 200 Description: 操作成功
                //Code：999 Description：请求过于频繁，请稍后再试 
                //Code：21 Description：未登录
                token = response.key2;
                // Parse, not TryParse: a non-numeric code throws and reaches the catch, which puts
                // the exception message in lastResult and returns -1.
                return int.Parse(response.key1);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, moduleName);
                lastResult = ex.Message;
                return -1;
            }
        }

        /// <summary>
        /// 设置纳税人识别号
        /// </summary>
        /// <param name="code">纳税人识别号</param>
        public void SetTaxCode(string code)
        {
            Logger.Info("Enter SetTaxCode", moduleName);
            Logger.Info("Set taxcode to " + code, moduleName);
            taxCode = code;

            // Echoes the new tax code into lastResult, so GetLastResult right after this returns
            // the code instead of an older message.
            lastResult = taxCode;
        }

        /// <summary>
        /// 设置用户密码
        /// </summary>
        /// <param name="psw">用户密码</param>
        public void SetPassword(string psw)
        {
            Logger.Info("Enter SetPassword", moduleName);
            Logger.Info("Set password", moduleName);
            password = psw;
        }

        /// <summary>
        /// 设置平台的认证密码
        /// </summary>
        /// <param name="psw">平台密码</param>
        public void SetPlatformPassword(string psw)
        {
            Logger.Info("Enter SetPlatformPassword", moduleName);
            Logger.Info("Set platform password", moduleName);
            platformPassword = psw;
        }

        /// <summary>
        /// 获取最近一次的数据
        /// </summary>
        /// <returns>最近一次的数据</returns>
        public string GetLastResult()
        {
            Logger.Info("Enter GetLastResult", moduleName);
            Logger.Info("Last result: " + lastResult, moduleName);
            return lastResult;
        }

        /// <summary>
        /// 通过date类型的变量设置系统日期的信息。
        /// </summary>
        /// <param name="timestr">featureno</param>
        /// <returns>true 或 false</returns>
        public static bool SetLocalTimeByStr(string timestr)
        {
            // Expects fixed positions: year in characters 0-3, month 5-6, day 8-9, hour 11-12,
            // minute 14-15 and second 17-18, so any layout like yyyy-MM-dd HH:mm:ss works whatever
            // the separators are. Day of week and milliseconds stay zero.
            bool retBool = false;
            SystemTime st;
            st = new SystemTime();
            // Trim first so that surrounding spaces do not shift the fixed positions.
            string Str = timestr.Trim();
            // A string shorter than 19 characters, or a non-numeric field, throws here, before the
            // try, so the caller gets the exception instead of false.
            st.wYear = Convert.ToUInt16(Str.Substring(0, 4));
            st.wMonth = Convert.ToUInt16(Str.Substring(5, 2));
            st.wDay = Convert.ToUInt16(Str.Substring(8, 2));
            st.wHour = Convert.ToUInt16(Str.Substring(11, 2));
            st.wMinute = Convert.ToUInt16(Str.Substring(14, 2));
            st.wSecond = Convert.ToUInt16(Str.Substring(17, 2));
            // Only the native call is guarded; its bool result, false when the clock was not set,
            // is returned as is.
            try
            {
                retBool = SetLocalTime(ref st);
            }catch(Exception ex)
            { Logger.Error("SetLocalTime函数执行异常" + ex.Message, moduleName); }
            return retBool;
        }

        /// <summary>
        /// 获取服务器日期
        /// </summary>
        /// <returns>服务器日期</returns>
        public string Getdate()
        {
            Logger.Info("Enter Getdate", moduleName);
            int ret = -1;
            // The native query writes into this buffer, so its capacity must be set before the
            // call.
            StringBuilder out0 = new StringBuilder();            
            out0.Capacity = 256;
            // Empty tax code and type request the server time rather than an authorization code.
            ret = ZcQueryJc("", "", out0);
            Logger.Info("ZcQueryJc返回=" + ret+ ",Srvdate=" + out0, moduleName);
            if (ret == 0)
            {             
                srvdate = out0.ToString();
                // Keeps the text before the first space as the date. A reply with no space gives
                // -1 here, Substring(0, -1) throws, and that exception reaches the caller of
                // Getdate.
                int pos1 = srvdate.IndexOf(" ");
                srvdate = srvdate.Substring(0, pos1);
                // Sets the local clock from the full reply, so the machine time follows the server
                // after each successful Getdate. The bool result is ignored.
                SetLocalTimeByStr(out0.ToString());
            }
            else {               
                // If the native query fails, today's local date in yyyy-MM-dd form is used
                // instead.
                DateTime dt = System.DateTime.Now;
                srvdate = dt.ToString("yyyy-MM-dd");                
            }
            Logger.Info("Finish Getdate", moduleName);
            return srvdate;
        }

        /// <summary>
        /// Reads the whole file as ciphertext, decrypts it natively into a 256-character buffer and
        /// returns the plain text, also keeping it in jzrqdate. A missing file throws
        /// FileNotFoundException to the caller.
        /// </summary>
        public string decryptZCM(string filename)
        {
            StringBuilder out0 = new StringBuilder();
            string miwen = File.ReadAllText(filename);
            out0.Capacity = 256;
            DecryptSQ(miwen, out0);
            jzrqdate = out0.ToString();

            return jzrqdate;
        }

        /// <summary>
        /// Asks the native library for this tax code's authorization text with type "05". It
        /// returns true and stores the text in ZCM when the call returns 0. Otherwise the buffer
        /// text, or the exception message, goes into lastResult and it returns false.
        /// </summary>
        public bool GetZCM()
        {
            try
            {
                int ret = -1;
                //按税号查询
                Logger.Info("Enter GetZCM", moduleName);
                StringBuilder out0 = new StringBuilder();
                out0.Capacity = 256;
                string type = "05";
                ret = ZcQueryJc(taxCode, type, out0);
                Logger.Info("ZcQueryJc输入税号：" + taxCode + "；类型：" + type, moduleName);
                Logger.Info("ZcQueryJc返回码: ret:" + ret.ToString(), moduleName);
                // On failure the buffer holds the native error text, which is passed on to the
                // user through lastResult.
                if (ret != 0)
                {
                    lastResult = out0.ToString();
                    return false;
                }

                ZCM = out0.ToString();
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, moduleName);
                lastResult = ex.Message;
                return false;
            }

        }

        /// <summary>
        /// Checks one authorization file. It returns -3 if the file is missing, -1 if the tax code
        /// inside differs (and deletes the file), -2 if the expiry date is earlier than the server
        /// date (and deletes the file), and 0 otherwise. The file is deleted so that Checkzcm
        /// fetches a fresh one next time.
        /// </summary>
        public int checkMiWen(string filename)
        {
            if (File.Exists(filename))
            {
                Logger.Info("Enter checkMiWen", moduleName);
                // The plain text is the tax code, then two characters, then the expiry date. With
                // an 18-character tax code and 30 characters of text, characters 0-17 are compared
                // with the tax code, 18-19 are read but not checked, and the last 10 are parsed as
                // the expiry date.
                string zcm = decryptZCM(filename);
                int zcmlen = zcm.Length;
                int taxcodelen = taxCode.Length;
                // Text shorter than the tax code throws ArgumentOutOfRangeException, which this
                // method does not catch; it reaches the caller of Checkzcm.
                string taxcodelocal = zcm.Substring(0, taxcodelen);
                string gyrq = zcm.Substring(taxcodelen, 2);
                string jzrqlocal = zcm.Substring(taxcodelen + 2, zcmlen - taxcodelen - 2);
                if (taxcodelocal != taxCode)
                {
                    Logger.Warning("授权税号不一致，登陆税号：" + taxCode + ",授权税号：" + taxcodelocal, moduleName);
                    lastResult = "登陆税号与授权税号不一致，请联系服务单位处理";
                    File.Delete(filename);
                    return -1;
                }
                // Getdate also resets the machine clock from the server on success, and
                // Convert.ToDateTime parses both dates with the current culture, so both strings
                // must be in a form that culture accepts.
                if (Convert.ToDateTime(jzrqlocal) < Convert.ToDateTime(Getdate()))
                {
                    Logger.Warning("授权超期", moduleName);
                    lastResult = "您的授权已过期，请联系服务单位授权后继续使用";
                    File.Delete(filename);
                    return -2;
                }
            }
            else
            {
                Logger.Warning("不存在授权文件：" + filename, moduleName);
                lastResult = "不存在授权文件：" + filename;
                return -3;
            
            }
            Logger.Info("success checkMiWen", moduleName);
            return 0;
        }

        /// <summary>
        /// Authorization gate used by Login and the gated operations. It returns 0 when a valid
        /// file exists or can be fetched (and sets isCheck), -1 with no tax code, -2 when the
        /// native fetch fails, -3 on a tax code mismatch, and -4 when even the fetched file is
        /// expired. Callers only test for non-zero.
        /// </summary>
        public int Checkzcm()
        {
            int ret = -1;
            Logger.Info("Enter Checkzcm", moduleName);
            if (string.IsNullOrWhiteSpace(taxCode))
            {
                Logger.Warning("taxCode or passowrd is null or empty", moduleName);
                lastResult = "未登录，税号为空";                
                return -1;
            }
            //先判断是否存在
            string filename0 = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, taxCode, "zcm_GXRZ");
            string filename1 = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, taxCode, "zcm_TSGX");
            string filename2 = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, taxCode, "zcm_SQ");
            string filename = "";
            // Takes the first file that exists, in the order zcm_GXRZ, zcm_TSGX, zcm_SQ, under a
            // folder named after the tax code. If none exist, zcm_SQ is checked anyway so that
            // checkMiWen reports -3.
            if (File.Exists(filename0))
            {
                filename = filename0;
            }
            else if (File.Exists(filename1))
            {
                filename = filename1;
            }
            else
            {
                filename = filename2;
            }
            // A mismatched tax code stops at once; an expired or missing file falls through to a
            // native fetch.
            ret = checkMiWen(filename);
            switch (ret)
            {
                case 0:
                    isCheck = 1;
                    return 0;                    
                case -1://taxcode error
                    return -3;                    
                default:
                    if (GetZCM())
                    {
                        int zcmlen = ZCM.Length;
                        int taxcodelen = taxCode.Length;
                        // Drops the first tax-code-length-plus-12 characters of the fetched text.
                        // For an 18-character tax code and 50 characters of text, characters 30-49
                        // are kept, and those 20 characters become the new zcm_SQ content.
                        string zcmback = ZCM.Substring(taxcodelen + 12, zcmlen - taxcodelen - 12);
                        string filedir = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, taxCode);
                        // Written with a backslash, so this path form assumes Windows path
                        // separators, like the native DLL does.
                        string filename1x = filedir + @"\zcm_SQ";
                        if (!Directory.Exists(filedir))//如果不存在就创建文件夹
                            Directory.CreateDirectory(filedir);
                        // Overwrites any old zcm_SQ, then checks the file just written as if it
                        // had been there all along.
                        File.WriteAllText(filename1x, zcmback);
                        Logger.Info("success GetZCM", moduleName);                        
                        // The second check can only mismatch or expire, because the file now
                        // exists; anything else counts as authorized.
                        ret = checkMiWen(filename1x);
                        switch (ret)
                        {
                            case -2://授权超期:
                                return -4;                                
                            case -1://taxcode error:
                                return -3;
                        }
                    }
                    else
                    {
                        return -2;
                    }
                    // Reached after a successful fetch and re-check, so later gated calls on this
                    // instance skip the whole check.
                    isCheck = 1;
                    return 0;
            }
        }

        /// <summary>
        /// 纳税人查询。
        /// </summary>
        /// <returns>0 成功，-1 参数设置错误 -2 网络通讯错误，1 网站不可达。</returns>
        public int Nsrcx()
        {
            // Queries the taxpayer record. The whole key2 of the reply, read through GetKey, goes
            // into lastResult and key3 becomes the token. Server code 200 becomes 1, other numeric
            // codes are returned unchanged, and a non-numeric code gives -1 with code and text in
            // lastResult.
            try
            {
                if (urlMaker == null)
                {
                    lastResult = ERROR_URL;
                    return -1;
                }

                if (string.IsNullOrWhiteSpace(taxCode) || string.IsNullOrWhiteSpace(token))
                {
                    lastResult = ERROR_TAXCODE_TOKEN;
                    return -1;
                }

                string nsrcxURL = urlMaker.NSRCXURL;
                Dictionary<string, string> nsrcx = new Dictionary<string, string>
                    {
                        {"cert", taxCode},
                        {"token", token},
                        {"ymbb", GetBB()},
                        {"_", CountNumber.Number.ToString()}
                    };

                Logger.Info("Invoke SendPostRequest", moduleName);
                response = HttpHelper.SendRequest(nsrcxURL, null, nsrcx, "POST",
                    "application/x-www-form-urlencoded;charset=UTF-8");

                // The token is replaced before the code is checked, so even a refusal leaves the
                // reply's key3 as the next token.
                token = response.key3;
                // GetKey reads response, which was just set; on a reflection failure it returns
                // null and puts the exception message in lastResult.
                lastResult = GetKey(2);

                int retCode = -1;

                if (int.TryParse(response.key1, out retCode))
                {
                    Logger.Info("retCode: " + retCode, moduleName);

                    //Code: 200 Description: 操作成功
                    if (retCode == 200)
                    {
                        retCode = 1;
                    }
                }
                else
                {
                    Logger.Error(string.Format("Convert error key1={0}", response.key1), moduleName);
                    lastResult = "错误码：" + response.key1 + ",描述：" + response.key2;
                    retCode = -1;
                }
                return retCode;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, moduleName);
                lastResult = ex.Message;
                return -1;
            }
        }

        /// <summary>
        /// 纳税人维护。
        /// </summary>
        /// <param name="name">纳税人名称。</param>
        /// <param name="mail">纳税人邮箱。</param>
        /// <param name="tel">纳税人联系电话。</param>
        /// <param name="addr">纳税人地址。</param>
        /// <param name="zipCode">邮政编码。</param>
        /// <param name="password">口令。</param>
        /// <returns>0 成功，-1 参数设置错误，其他参见返回信息</returns>
        /// <remarks>口令需大于6位同时不得包含'，“等字符</remarks>
        public int Nsrtj(string name = "", string mail = "", string tel = "", string addr = "", string zipCode = "", string password = "")
        {
            // Sends taxpayer details by GET to the FPCX URL, with qybz "1" when a password is
            // given and "0" when it is empty. It returns the numeric code as is, and -1 with a
            // conversion message otherwise. There is no catch here, so network and parse
            // exceptions reach the caller.
            if (urlMaker == null)
            {
                lastResult = ERROR_URL;
                return -1;
            }

            if (string.IsNullOrWhiteSpace(taxCode) || string.IsNullOrWhiteSpace(token))
            {
                lastResult = ERROR_TAXCODE_TOKEN;
                return -1;
            }

            string fpcxURL = urlMaker.FPCXURL;
            // Name and address are escaped twice and mail once before the request layer sees them;
            // a space in name becomes %20 after one pass and %2520 after the second, because the
            // '%' itself gets escaped.
            Dictionary<string, string> fpcx = new Dictionary<string, string>
                    {
                        {"name", Uri.EscapeDataString(Uri.EscapeDataString(name))},
                        {"mail", Uri.EscapeDataString(mail)},
                        {"tel", tel},
                        {"addr", Uri.EscapeDataString(Uri.EscapeDataString(addr))},
                        {"zipcode", zipCode},
                        {"cert", taxCode},
                        {"token", token},
                        {"password", password},
                        {"qybz", string.IsNullOrEmpty(password) ? "0" : "1"},
                        {"xgbz", "1"},
                        {"ymbb", GetBB()},
                        {"_", CountNumber.Number.ToString()}
                    };

            // Key3 of the reply becomes the token and key2 becomes lastResult before the code is
            // parsed.
            response = HttpHelper.SendRequest(fpcxURL, fpcx, null, "GET", "application/x-www-form-urlencoded;charset=UTF-8");
            token = response.key3;
            lastResult = response.key2;

            int retCode = 0;
            if (int.TryParse(response.key1, out retCode))
            {
                return retCode;
            }
            else
            {
                lastResult = ERROR_CONVERT_FAIL;
                return -1;
            }
        }

        /// <summary>
        /// 上报签认信息。
        /// </summary>
        /// <returns>-1。</returns>
        public int Sbqrxx()
        {
            return -1;
        }

        /// <summary>
        /// 设置资源地址。
        /// </summary>
        /// <param name="url">资源地址</param>
        public void SetUrl(string url)
        {
            Logger.Info("Enter SetUrl", moduleName);
            Logger.Info(string.Format("Set url to: {0}", url), moduleName);
            urlBase = url.EndsWith("/") ? url.Substring(0, url.Length - 1) : url;
            urlMaker = new URLMaker(urlBase);
        }

        /// <summary>
        /// 上报修改信息查询。
        /// </summary>
        public int Sbqrxxcx()
        {
            // Sends the tax code and token by GET and returns the numeric code as is; unlike most
            // calls it takes the new token from key4. There is no catch, so exceptions reach the
            // caller.
            if (urlMaker == null)
            {
                lastResult = ERROR_URL;
                return -1;
            }

            if (string.IsNullOrWhiteSpace(taxCode) || string.IsNullOrWhiteSpace(token))
            {
                lastResult = ERROR_TAXCODE_TOKEN;
                return -1;
            }

            string sbqrXXCXURL = urlMaker.SBQRXXCXURL;
            Dictionary<string, string> sbqrcx = new Dictionary<string, string>
                    {
                        {"cert", taxCode},
                        {"token", token},
                        {"ymbb", GetBB()},
                        {"_", CountNumber.Number.ToString()}
                    };

            response = HttpHelper.SendRequest(sbqrXXCXURL, sbqrcx, null, "GET", "application/x-www-form-urlencoded;charset=UTF-8");
            token = response.key4;
            lastResult = response.key2;

            int retCode = 0;
            if (int.TryParse(response.key1, out retCode))
            {
                return retCode;
            }
            else
            {
                lastResult = ERROR_CONVERT_FAIL;
                return -1;
            }
        }

        /// <summary>
        /// 查询勾选认证结果。
        /// </summary>
        /// <returns>认证信息。</returns>
        public int Qrgycx()
        {
            // Retries QrgycxOnce up to three times and stops at the first 1; after three misses it
            // returns the last attempt's code, with that attempt's text in lastResult.
            try
            {
                int returnValue = -1;
                Logger.Info("Qrgycx开始", moduleName);
                for (int i = 0; i < 3; i++)
                {

                    Logger.Info(string.Format("QrgycxTest - try Qrgycx i={0} time", i), moduleName);
                    returnValue = QrgycxOnce();
                    if (returnValue == 1)
                    {
                        Logger.Info("Qrgycx结束 正常", moduleName);
                        return returnValue;
                    }                   
                }
                Logger.Info("Qrgycx结束 -1", moduleName);
                return returnValue;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, moduleName);
                lastResult = ex.Message;
                return -1;
            }
        }
        /// <summary>
        /// Posts a query with id qrgycx and an empty rznf. Key4 becomes the token and key3 becomes
        /// lastResult. Code 200 becomes 1, other numeric codes pass through, and a non-numeric code
        /// returns -1.
        /// </summary>
        private int QrgycxOnce()
        {
            try
            {
                if (urlMaker == null)
                {
                    lastResult = ERROR_URL;
                    return -1;
                }

                if (string.IsNullOrWhiteSpace(taxCode) || string.IsNullOrWhiteSpace(token))
                {
                    lastResult = ERROR_TAXCODE_TOKEN;
                    return -1;
                }

                string qrgycxURL = urlMaker.QRGYCXURL;
                Dictionary<string, string> qrgycx = new Dictionary<string, string>
                    {
                        {"cert", taxCode},
                        {"token", token},
                        {"ymbb", GetBB()},
                        {"rznf", ""},
                        {"id", "qrgycx"},
                        {"_", CountNumber.Number.ToString()}
                    };

                Logger.Info("Invoke SendPostRequest", moduleName);
                response = HttpHelper.SendRequest(qrgycxURL, null, qrgycx, "POST", "application/x-www-form-urlencoded;charset=UTF-8");

                // Both values are taken from the reply before the code is checked, so a failed
                // attempt still advances the token for the next retry.
                token = response.key4;
                lastResult = response.key3;

                int retCode = 0;

                if (int.TryParse(response.key1, out retCode))
                {
                    //Code: 200 Description: 操作成功
                    if (retCode == 200)
                    {
                        retCode = 1;
                    }

                    return retCode;
                }
                else
                {
                    // TryParse leaves retCode at 0 when parsing fails, so this always dispatches
                    // code 0, replacing the reply text in lastResult with the query-failed
                    // message.
                    ErrorDispatcher(retCode);
                    return -1;
                }

            }
            catch (Exception ex)
            {
                Logger.Error(ex, moduleName);
                lastResult = ex.Message;
                return -1;
            }
        }

        /// <summary>
        /// 勾选结果查询。
        /// </summary>
        /// <param name="fpdm"></param>
        /// <param name="fphm"></param>
        /// <param name="kprq_q"></param>
        /// <param name="kprq_z"></param>
        /// <param name="xfsbh"></param>
        /// <param name="glzt"></param>
        /// <param name="gxzt"></param>
        /// <param name="fpzt"></param>
        /// <param name="fplx"></param>
        /// <returns>勾选结果，空表示没查到相关数据，-1 表示发生错误。</returns>
        public int Gxcx(string fpdm = "", string fphm = "", string kprq_q = "", string kprq_z = "", string xfsbh = "", int glzt = -1, int gxzt = 0, int fpzt = -1, int fplx = -1)
        {            
            // Queries the invoice list in pages of 2000 rows and joins all rows into lastResult,
            // with fields separated by commas and rows by semicolons. It returns 1 for server code
            // 200 and the raw code otherwise, -1 on a setup or first-request failure, and 12321 if
            // a later page fails after earlier pages were gathered.
            int fycount = 0;
            int pageCounts = 2000;
            StringBuilder sb = new StringBuilder();
            int ret = 1;
            try
            {
                Logger.Info("Enter Gxcx", moduleName);
                if (urlMaker == null)
                {
                    Logger.Warning("urlMaker is null", moduleName);
                    lastResult = ERROR_URL;
                    return -1;
                }

                if (string.IsNullOrWhiteSpace(taxCode) || string.IsNullOrWhiteSpace(token))
                {
                    Logger.Warning("taxCode or token is null or empty", moduleName);
                    lastResult = ERROR_TAXCODE_TOKEN;
                    return -1;
                }

                //授权检查
                if (isCheck == 0)
                {
                    // Runs the authorization check only once per instance; a failure returns -1
                    // with the reason that Checkzcm left in lastResult.
                    if (Checkzcm() != 0)
                    {
                        return -1;
                    }
                }


                string gxURL = urlMaker.GXCXURL;                

                // Pre-encoded paging parameters for the first page; only the page size is spliced
                // in after the iDisplayLength name, so the first request asks for rows 0 to 1999.
                string aodata = "%5B%7B%22name%22%3A%22sEcho%22%2C%22value%22%3A1%7D%2C%7B%22name%22%3A%22iColumns%22%2C%22value%22%3A15%7D%2C%7B%22name%22%3A%22sColumns%22%2C%22value%22%3A%22%2C%2C%2C%2C%2C%2C%2C%2C%2C%2C%2C%2C%2C%22%7D%2C%7B%22name%22%3A%22iDisplayStart%22%2C%22value%22%3A0%7D%2C%7B%22name%22%3A%22iDisplayLength%22%2C%22value%22%3A" + System.Convert.ToString(pageCounts) + "%7D%2C%7B%22name%22%3A%22mDataProp_0%22%2C%22value%22%3A0%7D%2C%7B%22name%22%3A%22mDataProp_1%22%2C%22value%22%3A1%7D%2C%7B%22name%22%3A%22mDataProp_2%22%2C%22value%22%3A2%7D%2C%7B%22name%22%3A%22mDataProp_3%22%2C%22value%22%3A3%7D%2C%7B%22name%22%3A%22mDataProp_4%22%2C%22value%22%3A4%7D%2C%7B%22name%22%3A%22mDataProp_5%22%2C%22value%22%3A5%7D%2C%7B%22name%22%3A%22mDataProp_6%22%2C%22value%22%3A6%7D%2C%7B%22name%22%3A%22mDataProp_7%22%2C%22value%22%3A7%7D%2C%7B%22name%22%3A%22mDataProp_8%22%2C%22value%22%3A8%7D%2C%7B%22name%22%3A%22mDataProp_9%22%2C%22value%22%3A9%7D%2C%7B%22name%22%3A%22mDataProp_10%22%2C%22value%22%3A10%7D%2C%7B%22name%22%3A%22mDataProp_11%22%2C%22value%22%3A11%7D%2C%7B%22name%22%3A%22mDataProp_12%22%2C%22value%22%3A12%7D%2C%7B%22name%22%3A%22mDataProp_13%22%2C%22value%22%3A13%7D%2C%7B%22name%22%3A%22mDataProp_14%22%2C%22value%22%3A14%7D%5D";

                Dictionary<string, string> gx = new Dictionary<string, string>
                    {
                        {"id", "dkgxquery"},
                        {"fpdm", fpdm},
                        {"fphm", fphm},
                        {"rq_q", kprq_q},
                        {"rq_z", kprq_z},
                        {"xfsbh", xfsbh},
                        {"rzzt", gxzt.ToString(CultureInfo.InvariantCulture)},
                        {"glzt", glzt.ToString(CultureInfo.InvariantCulture)},
                        {"fpzt", fpzt.ToString(CultureInfo.InvariantCulture)},
                        {"fplx", fplx.ToString(CultureInfo.InvariantCulture)},
                        {"cert", taxCode},
                        {"token", token},
                        {"ymbb", GetBB()},
                        {"aoData", aodata},
                        {"_", CountNumber.Number.ToString()}
                    };

                Logger.Info("Invoke SendPostRequest", moduleName);
                Logger.Info("gxUrl:" + gxURL, moduleName);
                // A failure in this first request reaches the catch while fycount is still 0, so
                // the method returns -1 instead of partial data.
                dataResponse = HttpHelper.SendDataRequest(gxURL, null, gx, "POST", "application/x-www-form-urlencoded;charset=UTF-8");
                foreach (var data in dataResponse.key3.aaData)
                {
                    // Skips column 0 and the last two columns; a row of 10 columns contributes
                    // columns 1 to 7.
                    for (int i = 1; i < data.Count - 2; i++)
                    {
                        sb.AppendFormat("{0},", data[i]);
                    }
                    // Removes the comma after the last field before the row separator is added.
                    sb.Remove(sb.Length - 1, 1);
                    sb.Append(";");
                }
                Logger.Info("totlaFP:" + dataResponse.key3.iTotalRecords, moduleName);
                // Number of extra pages, by integer division: 4500 records give 2, so pages 1 and
                // 2 start at rows 2000 and 4000.
                fycount = dataResponse.key3.iTotalRecords / pageCounts;
                Logger.Info("fycount:" + fycount, moduleName);
                if (dataResponse.key3.iTotalRecords > pageCounts)
                {
                    for (int page = 1; page <= fycount; page++)
                    {
                        // For page p the echo counter is 2p+1 (3, 5, 7, ...) and the start row is
                        // 2000p; every other part of the parameter string matches the first
                        // request.
                        string aodataA = "%5B%7B%22name%22%3A%22sEcho%22%2C%22value%22%3A" + System.Convert.ToString(2 * page + 1) + "%7D%2C%7B%22name%22%3A%22iColumns%22%2C%22value%22%3A15%7D%2C%7B%22name%22%3A%22sColumns%22%2C%22value%22%3A%22%2C%2C%2C%2C%2C%2C%2C%2C%2C%2C%2C%2C%2C%22%7D%2C%7B%22name%22%3A%22";
                        aodataA += "iDisplayStart%22%2C%22value%22%3A" + System.Convert.ToString(pageCounts * page) + "%7D%2C%7B%22name%22%3A%22iDisplayLength%22%2C%22value%22%3A" + System.Convert.ToString(pageCounts) + "%7D%2C";
                        aodataA += "%7B%22name%22%3A%22mDataProp_0%22%2C%22value%22%3A0%7D%2C%7B%22name%22%3A%22mDataProp_1%22%2C%22value%22%3A1%7D%2C%7B%22name%22%3A%22mDataProp_2%22%2C%22value%22%3A2%7D%2C%7B%22name%22%3A%22mDataProp_3%22%2C%22value%22%3A3%7D%2C%7B%22name%22%3A%22mDataProp_4%22%2C%22value%22%3A4%7D%2C%7B%22name%22%3A%22mDataProp_5%22%2C%22value%22%3A5%7D%2C%7B%22name%22%3A%22mDataProp_6%22%2C%22value%22%3A6%7D%2C%7B%22name%22%3A%22mDataProp_7%22%2C%22value%22%3A7%7D%2C%7B%22name%22%3A%22mDataProp_8%22%2C%22value%22%3A8%7D%2C%7B%22name%22%3A%22mDataProp_9%22%2C%22value%22%3A9%7D%2C%7B%22name%22%3A%22mDataProp_10%22%2C%22value%22%3A10%7D%2C%7B%22name%22%3A%22mDataProp_11%22%2C%22value%22%3A11%7D%2C%7B%22name%22%3A%22mDataProp_12%22%2C%22value%22%3A12%7D%2C%7B%22name%22%3A%22mDataProp_13%22%2C%22value%22%3A13%7D%2C%7B%22name%22%3A%22mDataProp_14%22%2C%22value%22%3A14%7D%5D";
                        Logger.Info("aodata:" + aodataA, moduleName);
                        Dictionary<string, string> gxA = new Dictionary<string, string>
                    {
                        {"id", "dkgxquery"},
                        {"fpdm", fpdm},
                        {"fphm", fphm},
                        {"rq_q", kprq_q},
                        {"rq_z", kprq_z},
                        {"xfsbh", xfsbh},
                        {"rzzt", gxzt.ToString(CultureInfo.InvariantCulture)},
                        {"glzt", glzt.ToString(CultureInfo.InvariantCulture)},
                        {"fpzt", fpzt.ToString(CultureInfo.InvariantCulture)},
                        {"fplx", fplx.ToString(CultureInfo.InvariantCulture)},
                        {"cert", taxCode},
                        {"token", token},
                        {"ymbb", GetBB()},
                        {"aoData", aodataA},
                        {"_", CountNumber.Number.ToString()}
                    };
                        Logger.Info("Invoke SendPostRequest", moduleName);
                        gxURL = urlMaker.GXCXURL;
                        Logger.Info("gxUrl:" + gxURL, moduleName);
                        // dataResponse is overwritten by each page, so afterwards it holds only
                        // the last page's code and token.
                        dataResponse = HttpHelper.SendDataRequest(gxURL, null, gxA, "POST", "application/x-www-form-urlencoded;charset=UTF-8");
                        foreach (var data in dataResponse.key3.aaData)
                        {
                            for (int i = 1; i < data.Count - 2; i++)
                            {
                                sb.AppendFormat("{0},", data[i]);
                            }
                            sb.Remove(sb.Length - 1, 1);
                            sb.Append(";");
                        }
                        Logger.Info("page:" + page + " over", moduleName);
                    }
                }
            }
            catch (Exception ex)
            {
                // Once at least one extra page is planned, a failure keeps what was gathered and
                // marks it with 12321 instead of failing the whole call.
                Logger.Error(ex, moduleName);
                lastResult = ex.Message;
                if (fycount == 0)
                {
                    return -1;
                }
                else
                {
                    ret = 12321;
                }
            }
            // Drops the final semicolon; an empty result stays empty.
            if (sb.Length > 0)
                sb.Remove(sb.Length - 1, 1);
            lastResult = sb.ToString();
                Logger.Info(string.Format("retCode: {0}", dataResponse.key1), moduleName);
                // The token always comes from the last reply received, including a partial run.
                token = dataResponse.key2;
                // The code is parsed only when no extra pages were planned; otherwise ret stays 1,
                // or 12321 after a failure.
                if (fycount == 0)
                {
                    if (int.TryParse(dataResponse.key1, out ret))
                    {
                        Logger.Info("retCode: " + ret, moduleName);

                        //Code: 200 Description: 操作成功
                        if (ret == 200)
                        {
                            ret = 1;
                        }
                    }
                    else
                    {
                        Logger.Error(string.Format("Convert error key1={0}", dataResponse.key1), moduleName);
                        return -1;
                    }
                }
                // Codes 1 and 12321 leave the joined rows in lastResult, while other codes replace
                // them with a message.
                ErrorDispatcher(ret);
                return ret;
        }

        /// <summary>
        /// 确认信息。
        /// </summary>
        /// <param name="ssq">税款所属期</param>
        /// <returns>0 成功，-1 参数设置错误 -2 网络通讯错误，1 网站不可达。</returns>
        public int Qrxx(string ssq)
        {
            // Sends a queryqrxx request by GET to the FPGX URL, passing tax code and token as key1
            // and key2. Key3 of the reply becomes the token, and the code from key1 is dispatched
            // and returned as is.
            try
            {
                Logger.Info("Enter Qrxx", moduleName);
                if (urlMaker == null)
                {
                    Logger.Warning("urlMaker is null", moduleName);
                    lastResult = ERROR_URL;
                    return -1;
                }

                if (string.IsNullOrWhiteSpace(taxCode) || string.IsNullOrWhiteSpace(token))
                {
                    Logger.Warning("taxCode or token is null or empty", moduleName);
                    lastResult = ERROR_TAXCODE_TOKEN;
                    return -1;
                }

                string qrURL = urlMaker.FPGXURL;
                Dictionary<string, string> qr = new Dictionary<string, string>
                    {
                        {"id", "queryqrxx"},
                        {"ssq", ssq},
                        {"key1", taxCode},
                        {"key2", token},
                        {"ymbb", GetBB()},
                        {"_", CountNumber.Number.ToString()}
                    };

                Logger.Info("Invoke SendPostRequest", moduleName);
                response = HttpHelper.SendRequest(qrURL, qr, null, "GET",
                    "application/x-www-form-urlencoded;charset=UTF-8");

                Logger.Info(string.Format("retCode: {0}", response.key1), moduleName);
                token = response.key3;

                //Code: 200 Description: 操作成功
                //Code：999 Description：请求过于频繁，请稍后再试 
                //Code：21 Description：未登录
                int retCode = int.Parse(response.key1);
                ErrorDispatcher(retCode);
                return retCode;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, moduleName);
                lastResult = ex.Message;
                return -1;
            }
        }

        /// <summary>
        /// 根据索引获取查询结果中相应的值。
        /// </summary>
        /// <param name="i">索引。</param>
        /// <returns>值。</returns>
        public string GetKey(int i)
        {
            // Returns property key{i} of the last plain reply as text. Only response is read, so
            // after a data request it still reflects the previous plain request.
            try
            {
                Logger.Info(string.Concat("Enter GetKey(", i, ")"), moduleName);
                var r = response.GetType();
                string key = string.Format("key{0}", i);
                // An index with no matching property gives null here; the next line then throws,
                // and the catch returns null with that message in lastResult.
                var p = r.GetProperty(key);
                var cs = p.GetValue(response, null);
                
                string result = Convert.ToString(cs);

                Logger.Info("Value = " + result, moduleName);
                return result;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, moduleName);
                lastResult = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// 获取服务器端的接口版本号。
        /// </summary>
        /// <returns>服务器端的接口版本号。</returns>
        public string GetVersion()
        {
            // Downloads js/cookies.js from the base URL and returns the text between the first and
            // last double quotes before the first semicolon. For content 'var v = "abc";x' the
            // prefix is 'var v = "abc"', the quotes are at 8 and 12, and the result is abc. Any
            // failure, including a missing semicolon or no quotes, returns an empty string.
            try
            {
                WebClient wc = new WebClient();
                string requestURL = string.Format("{0}/js/cookies.js", urlBase);
                string content = wc.DownloadString(requestURL);
                // IndexOf returns -1 without a semicolon, and Substring(0, -1) then throws, which
                // the bare catch turns into an empty string.
                string p = content.Substring(0, content.IndexOf(";", StringComparison.Ordinal));
                int n1 = p.IndexOf("\"", StringComparison.Ordinal);
                int n2 = p.LastIndexOf("\"", StringComparison.Ordinal);
                int n = n2 - n1 - 1;
                string ver = p.Substring(n1 + 1, n);
                return ver;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// 查询发票信息。
        /// </summary>
        /// <param name="kprq_q"></param>
        /// <param name="kprq_z"></param>
        /// <param name="fphm"></param>
        /// <param name="fpdm"></param>
        /// <param name="cxfw">0-结果在页面展示，1-上传后台，默认0</param>
        /// <returns>0 查询成功，-1 网络错误，1 查询失败。</returns>
        public int FpcxEx(string kprq_q = "", string kprq_z = "", string fphm = "", string fpdm = "", string cxfw = "0")
        {
            // Posts an invoice query and joins the rows into lastResult, with fields separated by
            // '=' and rows by ';', skipping column 0 of each row. It returns the server code
            // unchanged (200 is not turned into 1), -1 for a non-numeric code, a setup failure or
            // any exception.
            try
            {
                Logger.Info("Enter Fpcx", moduleName);
                if (urlMaker == null)
                {
                    Logger.Warning("urlMaker is null", moduleName);
                    lastResult = ERROR_URL;
                    return -1;
                }

                if (string.IsNullOrWhiteSpace(taxCode) || string.IsNullOrWhiteSpace(token))
                {
                    Logger.Warning("taxCode or token is null or empty", moduleName);
                    lastResult = ERROR_TAXCODE_TOKEN;
                    return -1;
                }

                string fpcxurl = urlMaker.FPCXURL;
                Dictionary<string, string> fp = new Dictionary<string, string>
                    {
                        {"kprq_q", kprq_q},
                        {"kprq_z", kprq_z},
                        {"fphm", fphm},
                        {"fpdm", fpdm},
                        {"cxfw", cxfw},
                        {"cert", taxCode},
                        {"token", token},
                        {"ymbb", GetBB()},
                        {"_", CountNumber.Number.ToString()}
                    };

                Logger.Info("Invoke SendPostRequest", moduleName);
                dataResponse = HttpHelper.SendDataRequest(fpcxurl, null, fp, "POST", "application/x-www-form-urlencoded;charset=UTF-8");

                StringBuilder temp = new StringBuilder();

                foreach (var data in dataResponse.key3.aaData)
                {
                    // Keeps every column from 1 onward; a row of 5 columns yields four values
                    // joined by '='.
                    for (int i = 1; i < data.Count; i++)
                    {
                        temp.AppendFormat("{0}=", data[i]);
                    }
                    temp.Remove(temp.Length - 1, 1);
                    temp.Append(";");
                }

                if (temp.Length > 0)
                    temp.Remove(temp.Length - 1, 1);

                Logger.Info("Convert raw data to : " + temp.ToString(), "");
                lastResult = temp.ToString();

                token = dataResponse.key2;

                int retCode = -1;
                // The joined rows are already in lastResult at this point; only the non-numeric
                // branch replaces them, through ErrorDispatcher(0).
                if (int.TryParse(dataResponse.key1, out retCode))
                {
                    Logger.Info("retCode: " + retCode, moduleName);
                    return retCode;
                }
                else
                {
                    Logger.Error(string.Format("Convert error key1={0}", dataResponse.key1), moduleName);
                    ErrorDispatcher(retCode);
                    return -1;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, moduleName);
                lastResult = ex.Message;
                return -1;
            }
        }

        /// <summary>
        /// 齐认信息结果。
        /// </summary>
        /// <returns>认证信息。</returns>
        public int Qrjg(int qrzt, string ssq)
        {
            // Posts a queryqrjg request with the given state and fixed paging parameters in a
            // single request, with no further pages. Rows are joined like FpcxEx, except rows are
            // separated by '~'. It returns the server code unchanged. Here the token comes from
            // key2 before the rows are read.
            try
            {
                Logger.Info("Enter Qrjg", moduleName);
                if (urlMaker == null)
                {
                    Logger.Warning("urlMaker is null", moduleName);
                    lastResult = ERROR_URL;
                    return -1;
                }

                if (string.IsNullOrWhiteSpace(taxCode) || string.IsNullOrWhiteSpace(token))
                {
                    Logger.Warning("taxCode or token is null or empty", moduleName);
                    lastResult = ERROR_TAXCODE_TOKEN;
                    return -1;
                }

                string qrgxURL = urlMaker.QRGXURL;
                Dictionary<string, string> qrjg = new Dictionary<string, string>
                    {
                        {"id", "queryqrjg"},
                        {"qrzt", qrzt.ToString(CultureInfo.InvariantCulture)},
                        {"key1", taxCode},
                        {"key2", token},
                        {"ymbb", GetBB()},
                        {"aoData", "%5B%7B%22name%22%3A%22sEcho%22%2C%22value%22%3A3%7D%2C%7B%22name%22%3A%22iColumns%22%2C%22value%22%3A11%7D%2C%7B%22name%22%3A%22sColumns%22%2C%22value%22%3A%22%2C%2C%2C%2C%2C%2C%2C%2C%2C%2C%22%7D%2C%7B%22name%22%3A%22iDisplayStart%22%2C%22value%22%3A0%7D%2C%7B%22name%22%3A%22iDisplayLength%22%2C%22value%22%3A5000%7D%2C%7B%22name%22%3A%22mDataProp_0%22%2C%22value%22%3A0%7D%2C%7B%22name%22%3A%22mDataProp_1%22%2C%22value%22%3A1%7D%2C%7B%22name%22%3A%22mDataProp_2%22%2C%22value%22%3A2%7D%2C%7B%22name%22%3A%22mDataProp_3%22%2C%22value%22%3A3%7D%2C%7B%22name%22%3A%22mDataProp_4%22%2C%22value%22%3A4%7D%2C%7B%22name%22%3A%22mDataProp_5%22%2C%22value%22%3A5%7D%2C%7B%22name%22%3A%22mDataProp_6%22%2C%22value%22%3A6%7D%2C%7B%22name%22%3A%22mDataProp_7%22%2C%22value%22%3A7%7D%2C%7B%22name%22%3A%22mDataProp_8%22%2C%22value%22%3A8%7D%2C%7B%22name%22%3A%22mDataProp_9%22%2C%22value%22%3A9%7D%2C%7B%22name%22%3A%22mDataProp_10%22%2C%22value%22%3A10%7D%5D"},
                        {"_", CountNumber.Number.ToString()}
                    };

                Logger.Info("Invoke SendPostRequest", moduleName);
                dataResponse = HttpHelper.SendDataRequest(qrgxURL, null, qrjg, "POST", "application/x-www-form-urlencoded;charset=UTF-8");

                token = dataResponse.key2;
                StringBuilder temp = new StringBuilder();

                foreach (var data in dataResponse.key3.aaData)
                {
                    for (int i = 1; i < data.Count; i++)
                    {
                        temp.AppendFormat("{0}=", data[i]);
                    }
                    temp.Remove(temp.Length - 1, 1);
                    // '~' instead of ';' between rows; a reader must split on '~'.
                    temp.Append("~");
                }

                if (temp.Length > 0)
                    temp.Remove(temp.Length - 1, 1);

                lastResult = temp.ToString();

                int retCode;
                if (int.TryParse(dataResponse.key1, out retCode))
                {
                    Logger.Info("retCode: " + retCode, moduleName);
                    return retCode;
                }
                else
                {
                    Logger.Error(string.Format("Convert error key1={0}", dataResponse.key1), moduleName);
                    // retCode is 0 after a failed TryParse, so this sets the query-failed message
                    // and replaces the joined rows.
                    ErrorDispatcher(retCode);
                    return -1;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, moduleName);
                lastResult = ex.Message;
                return -1;
            }
        }

        /// <summary>
        /// 历史勾选结果
        /// </summary>
        /// <param name="ssq"></param>
        /// <returns></returns>
        public int Lsqrxx(string ssq)
        {
            // Sends querylsqrxx by GET to the QRGYCX URL, with tax code and token as key1 and
            // key2. Key3 becomes the token and key2 becomes lastResult, and the numeric code is
            // returned unchanged.
            try
            {
                Logger.Info("Enter Lsqrxx", moduleName);
                if (urlMaker == null)
                {
                    Logger.Warning("urlMaker is null", moduleName);
                    lastResult = ERROR_URL;
                    return -1;
                }

                if (string.IsNullOrWhiteSpace(taxCode) || string.IsNullOrWhiteSpace(token))
                {
                    Logger.Warning("taxCode or token is null or empty", moduleName);
                    lastResult = ERROR_TAXCODE_TOKEN;
                    return -1;
                }

                string qrgycxURL = urlMaker.QRGYCXURL;
                Dictionary<string, string> qrgycx = new Dictionary<string, string>
                    {
                        {"id", "querylsqrxx"},
                        {"ssq", ssq},
                        {"key1", taxCode},
                        {"key2", token},
                        {"ymbb", GetBB()},
                        {"_", CountNumber.Number.ToString()}
                    };

                Logger.Info("Invoke SendPostRequest", moduleName);
                response = HttpHelper.SendRequest(qrgycxURL, qrgycx, null, "GET", "application/x-www-form-urlencoded;charset=UTF-8");
                token = response.key3;
                lastResult = response.key2;
                int retCode;
                if (int.TryParse(response.key1, out retCode))
                {
                    Logger.Info("retCode: " + retCode, moduleName);
                    return retCode;
                }
                else
                {
                    Logger.Error(string.Format("Convert error key1={0}", response.key1), moduleName);
                    ErrorDispatcher(retCode);
                    return -1;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, moduleName);
                lastResult = ex.Message;
                return -1;
            }
        }

        /// <summary>
        /// 勾选提交。
        /// </summary>
        /// <param name="fpdm">The fpdm.</param>
        /// <param name="fphm">The fphm.</param>
        /// <param name="kprq">Yyyy-MM-dd格式，如2005-01-08</param>
        /// <param name="zt">The zt.</param>
        /// <param name="yxse">The yxse.</param>
        /// <returns>
        /// -10000：已产生申请统计数据，不能扫描非申请统计信息；
        /// -1：程序内部异常；
        /// 1：扫描成功；    
        /// </returns>
        public int Gxtj(string fpdm, string fphm, string kprq, string zt, string yxse)
        {
            // Submits one invoice selection. It runs the key query with type "02", computes
            // publickey with the checkInvConf script, and signs the fields with jm_md5. It returns
            // 1 for code 200, -10000 for the locked-period text code, the raw numeric code
            // otherwise, and -1 for other failures. ErrorDispatcher then sets the message for that
            // result.
            try
            {
                Logger.Info("Enter Gxtj", moduleName);
                if (urlMaker == null)
                {
                    Logger.Warning("urlMaker is null", moduleName);
                    lastResult = ERROR_URL;
                    return -1;
                }

                if (string.IsNullOrWhiteSpace(taxCode) || string.IsNullOrWhiteSpace(token))
                {
                    Logger.Warning("taxCode or token is null or empty", moduleName);
                    lastResult = ERROR_TAXCODE_TOKEN;
                    return -1;
                }

                //授权检查
                if (isCheck == 0)
                {
                    if (Checkzcm() != 0)
                    {
                        return -1;
                    }
                }

                //获取LoginURL2
                string querymmURL = urlMaker.QUERYMMURL;
                // Type "02" is the key-query type used before each selection submit here and in
                // BdkGxtj.
                string type = "02";
                Logger.Info("Invoke QueryMM", moduleName);
                var querymm = QueryMM(querymmURL, type);


                string publickey = "";
                //自定义方法获取当前路径调用jase加脚本
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "zzsfpV1.0.js");
                string jsStr = File.ReadAllText(path);
                // checkInvConf takes its arguments in a different order from the ck calls: tax
                // code, token, ts, an empty string, then the page value.
                if (querymm.Item3 != null)
                    publickey = ExecuteScript(string.Format("{0}('{1}','{2}','{3}','{4}','{5}')", "checkInvConf", taxCode, token, querymm.Item2, "", querymm.Item3), jsStr);
                Logger.Info("publickey:" + publickey, moduleName);

                // The signed text is the five fields joined with no separator, in the order code,
                // number, date, state, tax amount; the server can only verify the sign if it joins
                // them the same way.
                string forsignstr = fpdm + fphm + kprq + zt + yxse;
                string sign = ExecuteScript(string.Format("{0}('{1}')", "jm_md5", forsignstr), jsStr);

                string gxtjURL = urlMaker.GXTJURL;
                Dictionary<string, string> gxtj = new Dictionary<string, string>
                    {
                        {"id", "dkgxcommit"},
                        {"fphm", fphm},
                        {"fpdm", fpdm},
                        {"kprq", kprq},
                        {"zt", zt},
                        {"yxse", yxse},
                        {"cert", taxCode},
                        {"token", token},
                        {"ymbb", GetBB()},
                        {"ts",querymm.Item2 },
                        {"publickey", publickey },
                        {"sign", sign },
                        {"_", CountNumber.Number.ToString()}
                    };

                Logger.Info("Invoke SendPostRequest", moduleName);
                response = HttpHelper.SendRequest(gxtjURL, null, gxtj, "POST", "application/x-www-form-urlencoded;charset=UTF-8");
                token = response.key2;

                int retCode = -1;
                if (int.TryParse(response.key1, out retCode))
                {
                    Logger.Info("retCode: " + retCode, moduleName);

                    //Code: 200 Description: 操作成功
                    if (retCode == 200)
                    {
                        retCode = 1;
                    }
                }
                else
                {
                    Logger.Error(string.Format("Convert error key1={0}", response.key1), moduleName);
                    retCode = -1;
                    // This text code is the only non-numeric reply mapped to a specific result;
                    // ErrorDispatcher turns -10000 into the period-locked message.
                    if (response.key1 == "n4100004")
                    {
                        Logger.Info("retCode: " + response.key1, moduleName);
                        retCode = -10000;
                    }
                }
                Logger.Error(string.Format("Convert error key1={0}", response.key1), moduleName);
                // For 1 lastResult is left as it was; every other code, including -1, gets the
                // dispatcher's text.
                ErrorDispatcher(retCode);
                return retCode;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, moduleName);
                lastResult = ex.Message;
                return -1;
            }
        }

        //目前所属期的获取
        public int Hqssq()
        {
            // Asks for the current tax period. Key2 becomes the token and key3 becomes lastResult.
            // Code 200 becomes 1, other numeric codes pass through, and a non-numeric code gives
            // -1. Dktjmx, Sqtj and Cxtj call it first and then read key3 through GetKey.
            try
            {
                Logger.Info("Enter Hqssq", moduleName);
                if (urlMaker == null)
                {
                    Logger.Warning("urlMaker is null", moduleName);
                    lastResult = ERROR_URL;
                    return -1;
                }

                if (string.IsNullOrWhiteSpace(taxCode) || string.IsNullOrWhiteSpace(token))
                {
                    Logger.Warning("taxCode or token is null or empty", moduleName);
                    lastResult = ERROR_TAXCODE_TOKEN;
                    return -1;
                }

                string hqssqURL = urlMaker.HQSSQURL;
                Dictionary<string, string> hqssq = new Dictionary<string, string>
                    {
                        {"cert", taxCode},
                        {"token", token},
                        {"ymbb", GetBB()},
                        {"_", CountNumber.Number.ToString()}
                    };

                Logger.Info("Invoke SendPostRequest", moduleName);
                response = HttpHelper.SendRequest(hqssqURL, null, hqssq, "POST", "application/x-www-form-urlencoded;charset=UTF-8");
                //获取Token
                token = response.key2;
                lastResult = response.key3;

                int retCode;
                if (int.TryParse(response.key1, out retCode))
                {
                    Logger.Info("retCode: " + retCode, moduleName);

                    //Code: 200 Description: 操作成功
                    if (retCode == 200)
                    {
                        retCode = 1;
                    }

                    return retCode;
                }
                else
                {
                    Logger.Error(string.Format("Convert error key1={0}", response.key1), moduleName);
                    ErrorDispatcher(retCode);
                    return -1;
                }
            }            
            catch (Exception ex)
            {
                Logger.Error(ex, moduleName);
                lastResult = ex.Message;
                return -1;
            }
        }

        /// <summary>
        /// 确认勾选信息api04jc
        /// </summary>
        /// <param name="ssq">当前所属期</param>
        public int Qrgx(string ssq, string ljhzxx, string bchzxx)
        {
            //授权检查
            if (isCheck == 0)
            {
                // urlMaker is used right after this check without a null test, so SetUrl must have
                // been called or a NullReferenceException reaches the caller.
                if (Checkzcm() != 0)
                {
                    return -1;
                }
            }
            //获取LoginURL2
            string querymmURL = urlMaker.QUERYMMURL;
            //06表示认证结果统计通知（自定义）
            string type = "06";
            Logger.Info("Invoke QueryMM", moduleName);
            var querymm = QueryMM(querymmURL, type);


            string publickey = "";
            //自定义方法获取当前路径调用jase加脚本
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "zzsfpV1.0.js");
            string jsStr = File.ReadAllText(path);
            Logger.Info("path:" + path, moduleName);
            // The ck script takes the tax code, ts, an empty string, the page value and the token;
            // the same call prepares publickey for every other ck request here.
            if (querymm.Item3 != null)
                publickey = ExecuteScript(string.Format("{0}('{1}','{2}','{3}','{4}','{5}')", "ck", taxCode, querymm.Item2, "", querymm.Item3, token), jsStr);
            Logger.Info("publickey:" + publickey, moduleName);
            // signature is whatever Qrhz or TsQrhz left, so a query must run before this commit
            // for the field to be non-empty. The ssq and summary arguments are not put into the
            // request.
            Dictionary<string, string> qr = new Dictionary<string, string>
                    {
                        {"id", "commitqrxx"},
                        {"cert", taxCode},
                        {"token", token },
                        {"signature", signature},
                        {"ymbb", GetBB()},
                        {"ts",querymm.Item2},
                        {"publickey", publickey},
                        {"_", CountNumber.Number.ToString()}
                    };
            // Goes through the shared helper, which checks URL and token, posts to the QRGX URL
            // and takes the next token from key3.
            return Qrgx(qr);
        }

        /// <summary>
        /// 确认勾选信息api04jc
        /// </summary>
        /// <param name="ssq">当前所属期</param>
        public int Qrhz(string ssq)
        {
            // Posts a queryqrhz request, keeps the trailing signature for the next commit, and
            // puts the rest of key2 into lastResult. Key3 becomes the token. The numeric code is
            // returned unchanged, and a non-numeric code gives -1 with the query-failed message.
            try
            {
                Logger.Info("Enter Qrhz", moduleName);
                if (urlMaker == null)
                {
                    Logger.Warning("urlMaker is null", moduleName);
                    lastResult = ERROR_URL;
                    return -1;
                }

                if (string.IsNullOrWhiteSpace(taxCode) || string.IsNullOrWhiteSpace(token))
                {
                    Logger.Warning("taxCode or token is null or empty", moduleName);
                    lastResult = ERROR_TAXCODE_TOKEN;
                    return -1;
                }
                //获取LoginURL2
                string querymmURL = urlMaker.QUERYMMURL;
                //06表示认证结果统计通知（自定义）
                string type = "06";
                Logger.Info("Invoke QueryMM", moduleName);
                var querymm = QueryMM(querymmURL, type);


                string publickey = "";
                //自定义方法获取当前路径调用jase加脚本
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "zzsfpV1.0.js");
                string jsStr = File.ReadAllText(path);
                Logger.Info("path:" + path, moduleName);
                if (querymm.Item3 != null)
                    publickey = ExecuteScript(string.Format("{0}('{1}','{2}','{3}','{4}','{5}')", "ck", taxCode, querymm.Item2, "", querymm.Item3, token), jsStr);
                Logger.Info("publickey:" + publickey, moduleName);


                string qrgxURL = urlMaker.QRGXURL;
                Dictionary<string, string> qrgx = new Dictionary<string, string>
                    {
                        {"id", "queryqrhz"},
                        {"cert", taxCode},
                        {"token", token },
                        {"ymbb", GetBB()},


                        {"ts",querymm.Item2},
                        {"publickey", publickey},
                        {"_", CountNumber.Number.ToString()}
                    };

                Logger.Info("Invoke SendPostRequest", moduleName);
                response = HttpHelper.SendRequest(qrgxURL, null, qrgx, "POST", "application/x-www-form-urlencoded;charset=UTF-8");
                token = response.key3;

                string allresult = response.key2;
                // For key2 "a*b*s" the split yields three pieces, signature becomes "s", and
                // lastResult becomes "a*b".
                var split = allresult.Split(new char[] { '*' });

                // Without any '*', signature keeps its previous value, and a stale signature can
                // then be sent by the next commit.
                if (split.Length > 1)
                    signature = split[split.Length - 1];

                // Removes every occurrence of '*' plus the signature, not just the last one.
                lastResult = allresult.Replace("*" + signature, "");

                int retCode;
                if (int.TryParse(response.key1, out retCode))
                {
                    Logger.Info("retCode: " + retCode, moduleName);
                    return retCode;
                }
                else
                {
                    Logger.Error(string.Format("Convert error key1={0}", response.key1), moduleName);
                    ErrorDispatcher(retCode);
                    return -1;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, moduleName);
                lastResult = ex.Message;
                return -1;
            }

        }

        /// <summary>
        /// Downloads the specified kprq_q.
        /// </summary>
        /// <param name="kprq_q">The kprq_q.</param>
        /// <param name="kprq_z">The kprq_z.</param>
        /// <param name="xfsbh">The xfsbh.</param>
        /// <param name="gxzt">The gxzt.</param>
        /// <returns>0 成功，-1 网络错误，1 查询失败。</returns>
        public int Download(string kprq_q, string kprq_z, string xfsbh = "", string gxzt = "0")
        {
            // Asks the download endpoint for a key, then posts a second request to the alternate
            // URL with that key. It returns the first reply's numeric code, 1 when the second
            // request was sent, and -1 on setup failure, non-numeric code or exception. The second
            // reply is stored in response but its content does not change the result.
            try
            {
                Logger.Info("Enter Download", moduleName);
                if (urlMaker == null)
                {
                    Logger.Warning("urlMaker is null", moduleName);
                    lastResult = ERROR_URL;
                    return -1;
                }

                if (string.IsNullOrWhiteSpace(taxCode) || string.IsNullOrWhiteSpace(token))
                {
                    Logger.Warning("taxCode or token is null or empty", moduleName);
                    lastResult = ERROR_TAXCODE_TOKEN;
                    return -1;
                }

                //授权检查
                if (isCheck == 0)
                {
                    if (Checkzcm() != 0)
                    {
                        return -1;
                    }
                }
                //获取LoginURL2
                string querymmURL = urlMaker.QUERYMMURL;
                //06表示认证结果统计通知（自定义）
                string type = "06";
                Logger.Info("Invoke QueryMM", moduleName);
                var querymm = QueryMM(querymmURL, type);


                string publickey = "";
                //自定义方法获取当前路径调用jase加脚本
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "zzsfpV1.0.js");
                string jsStr = File.ReadAllText(path);
                Logger.Info("path:" + path, moduleName);
                if (querymm.Item3 != null)
                    publickey = ExecuteScript(string.Format("{0}('{1}','{2}','{3}','{4}','{5}')", "ck", taxCode, querymm.Item2, "", querymm.Item3, token), jsStr);
                Logger.Info("publickey:" + publickey, moduleName);


                string downloadURL = urlMaker.DOWNLOADURL;
                //状态可为 0 或 ('0') 两种写法
                string zt = gxzt.Trim('(', '\'', ')');
                // zt is gxzt with brackets and quotes stripped, so "0" and "('0')" both give "0".
                // State "0" uses the given range as issue dates and "1" as check dates; whichever
                // range does not match the state is filled with today's date, and any other state
                // gets today in all four fields.
                Dictionary<string, string> download = new Dictionary<string, string>
                    {
                        {"cert", taxCode},
                        {"type", "HELLO"},
                        {"token", token},
                        {"kprq_q", (zt == "0" ? kprq_q : DateTime.Now.ToString("yyyy-MM-dd"))},
                        {"kprq_z", (zt == "0" ? kprq_z : DateTime.Now.ToString("yyyy-MM-dd"))},
                        {"hxrq_q", (zt == "1" ? kprq_q : DateTime.Now.ToString("yyyy-MM-dd"))},
                        {"hxrq_z", (zt == "1" ? kprq_z : DateTime.Now.ToString("yyyy-MM-dd"))},
                        {"xfsbh", xfsbh},
                        {"hxzt", gxzt},
                        {"ymbb", GetBB()},
                        {"ts",querymm.Item2},
                        {"publickey", publickey},
                        {"_", CountNumber.Number.ToString()}
                    };
                Logger.Info("Invoke SendPostRequest", moduleName);
                response = HttpHelper.SendRequest(downloadURL, null, download, "POST", "application/x-www-form-urlencoded;charset=UTF-8");

                token = response.key3;
                lastResult = response.key2;

                int retCode = -1;
                if (int.TryParse(response.key1, out retCode))
                {
                    Logger.Info("retCode: " + retCode, moduleName);
                    // Only code 1 leads to the second request, with key2 of the first reply as
                    // randomKey.
                    if (retCode == 1)
                    {
                        string randomKey  = response.key2;
                        download = new Dictionary<string, string>
                    {
                        {"randomKey", randomKey},
                        {"token", token},
                        {"kprq_q", kprq_q},
                        {"kprq_z", kprq_z},
                        {"hxrq_q", kprq_q},
                        {"hxrq_z", kprq_z},
                        {"xfsbh", xfsbh},
                        {"hxzt", gxzt},
                        {"ymbb", GetBB()},
                        {"ts",querymm.Item2},
                        {"publickey", publickey},
                        {"_", CountNumber.Number.ToString()}
                    };
                        Logger.Info("Invoke SendPostRequest", "");
                        // The page value and tax code go in the URL query, so DOWNLOADURL_ALTER
                        // must end where a query parameter can start.
                        string downloadURL2 = urlMaker.DOWNLOADURL_ALTER + "ymbb=" + GetBB() + "&cert=" + taxCode;
                        // The form is passed in the query-parameter slot and the last argument is
                        // an accept-style list instead of a form content type, unlike the other
                        // posts.
                        response = HttpHelper.SendRequest(downloadURL2, download, null, "POST", "text/html, application/xhtml+xml, */*");
                        
                        return retCode;
                    }
                    else
                    {
                        return retCode;
                    }
                }
                else
                {
                    Logger.Error(string.Format("Convert error key1={0}", response.key1), moduleName);
                    ErrorDispatcher(retCode);
                    return -1;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, moduleName);
                lastResult = ex.Message;
                return -1;
            }
        }

        /// <summary>
        /// 给webclient设置proxy
        /// </summary>
        /// <param name="uri">代理服务器IP</param>
        /// <param name="port">代理服务器端口</param>
        /// <param name="proxyUserName">代理服务器账号</param>
        /// <param name="proxyPassword">代理服务器密码</param>
        public void SetProxy(string uri, int port, string proxyUserName, string proxyPassword)
		{
			// Only logs and forwards; the proxy setting lives in HttpHelper and so applies to
			// every request made through it, not just to this instance.
			Logger.Info(string.Format("Set proxy to http://{0}:{1}", uri, port), moduleName);
            HttpHelper.SetProxy(uri, port, proxyUserName, proxyPassword);
		}

        /// <summary>
        /// 确认发票信息api04jc
        /// </summary>
        /// <param name="ssq">当前所属期</param>
        public int Qrfpxx(string ssq)
        {
            // Sends querysbzt through the shared QRGX helper with tax code and token as key1 and
            // key2. The ssq argument is not put into the request.
            Dictionary<string, string> qr = new Dictionary<string, string>
                    {
                        {"id", "querysbzt"},
                        {"key1", taxCode},
                        {"key2", token},
                        {"ymbb", GetBB()},
                        {"_", CountNumber.Number.ToString()}
                    };
            return Qrgx(qr);
        }

        /// <summary>
        /// 抵扣统计查询
        /// </summary>
        public int Dktjdq()
        {
            // Current-period deduction statistics. Key2 becomes the token and key4 becomes
            // lastResult. Code 200 with key3 "22" gives -9000 with a no-records message, code 200
            // otherwise gives 1, and everything else gives -1 with code and text in lastResult.
            // Qrqm and Dktjmx rely on the 1 and then read more keys through GetKey.
            try
            {
                Logger.Info("Enter Dktjdq", moduleName);
                if (urlMaker == null)
                {
                    Logger.Warning("urlMaker is null", moduleName);
                    lastResult = ERROR_URL;
                    return -1;
                }

                if (string.IsNullOrWhiteSpace(taxCode) || string.IsNullOrWhiteSpace(token))
                {
                    Logger.Warning("taxCode or token is null or empty", moduleName);
                    lastResult = ERROR_TAXCODE_TOKEN;
                    return -1;
                }

                string dktjurl = urlMaker.DKTJURL;
                Dictionary<string, string> dktj = new Dictionary<string, string>
                    {
                        {"id", "dktj"},
                        {"cert", taxCode},
                        {"token", token},
                        {"ymbb", GetBB()},
                        {"qt", "dq"},
                        {"_", CountNumber.Number.ToString()}
                    };

                Logger.Info("Invoke SendPostRequest", moduleName);
                response = HttpHelper.SendRequest(dktjurl, null, dktj, "POST", "application/x-www-form-urlencoded;charset=UTF-8");

                token = response.key2;
                lastResult = response.key4;
                int retCode = -1;
                if (int.TryParse(response.key1, out retCode))
                {
                    Logger.Info("retCode: " + response.key1, moduleName);
                    // Any numeric code other than 200 also reaches the shared -1 path below, so
                    // only 200 can succeed.
                    if (response.key1 == "200")
                    {
                        if (response.key3 == "22")
                        {
                            lastResult = "没有符合条件的记录！";
                            return -9000;
                        }
                            
                        else
                            return 1;
                    }
                }
                Logger.Error(string.Format("Convert error key1={0}", response.key1), moduleName);
                lastResult = "错误码：" + response.key1 + ",描述：" + response.key2;
                return -1;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, moduleName);
                lastResult = ex.Message;
                return -1;
            }
        }

        /// <summary>
        /// 抵扣统计查询
        /// </summary>
        public int Dktjwq(string tjyf)
        {
            // Statistics for a past month given as tjyf. Key2 becomes the token and key4 becomes
            // lastResult. Code 200 with key3 "20" gives 1, code 200 with "21" or "22" gives -9000
            // with a no-records message, and any other numeric code, including 200 with another
            // key3, is returned unchanged.
            try
            {
                Logger.Info("Enter Dktjwq", moduleName);
                if (urlMaker == null)
                {
                    Logger.Warning("urlMaker is null", moduleName);
                    lastResult = ERROR_URL;
                    return -1;
                }

                if (string.IsNullOrWhiteSpace(taxCode) || string.IsNullOrWhiteSpace(token))
                {
                    Logger.Warning("taxCode or token is null or empty", moduleName);
                    lastResult = ERROR_TAXCODE_TOKEN;
                    return -1;
                }

                string dktjURL = urlMaker.DKTJURL;
                Dictionary<string, string> dktj = new Dictionary<string, string>
                    {
                        {"id", "wqdktj"},
                        {"cert", taxCode},
                        {"token", token},
                        {"tjyf", tjyf},
                        {"ymbb", GetBB()},
                        {"qt", "wq"},
                        {"_", CountNumber.Number.ToString()}
                    };

                Logger.Info("Invoke SendPostRequest", moduleName);
                response = HttpHelper.SendRequest(dktjURL, null, dktj, "POST", "application/x-www-form-urlencoded;charset=UTF-8");

                token = response.key2;
                lastResult = response.key4;
                int retCode = -1;
                if (int.TryParse(response.key1, out retCode))
                {
                    if (retCode == 200)
                    {
                        if (response.key3 == "20")
                        {
                            retCode = 1;
                        }
                        else if (response.key3 == "21" || response.key3 == "22" )
                        {
                            // Both state codes mean no matching records to Dktjmx, which passes
                            // -9000 on instead of failing.
                            retCode = -9000;
                            lastResult = "没有符合条件的记录！";
                            return retCode;
                        }

                    }

                    Logger.Info("retCode: " + retCode, moduleName);
                    return retCode;
                }
                else
                {
                    Logger.Error(string.Format("Convert error key1={0}", response.key1), moduleName);
                    ErrorDispatcher(retCode);
                    return -1;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, moduleName);
                lastResult = ex.Message;
                return -1;
            }
        }

        /// <summary>
        /// 抵扣统计明细查询_已认证
        /// </summary>
        public int Dktjmx(string zt,string tjyf="")
        {
            // Fetches deduction details, either for the current period (zt "0") or for the month
            // tjyf (zt "1"), in pages of 2000, and joins the rows into lastResult like Gxcx.
            // Before fetching it runs the matching statistics call, and -9000 from it is returned
            // as is. Two text codes from the detail query give -9999 and -9998 with the server
            // text.
            string tjyfstr = string.Empty, tjyfstr1 = string.Empty;
            string oper = "";
            //分页查询
             int fycount = 0;
             int pageCounts = 2000;
            StringBuilder sb = new StringBuilder();
            int ret = 1;
            try
            {
                Logger.Info("Enter Dktjmx", moduleName);
                if (urlMaker == null)
                {
                    Logger.Warning("urlMaker is null", moduleName);
                    lastResult = ERROR_URL;
                    return -1;
                }

                if (string.IsNullOrWhiteSpace(taxCode) || string.IsNullOrWhiteSpace(token))
                {
                    Logger.Warning("taxCode or token is null or empty", moduleName);
                    lastResult = ERROR_TAXCODE_TOKEN;
                    return -1;
                }
                //授权检查
                if (isCheck == 0)
                {
                    if (Checkzcm() != 0)
                    {
                        return -1;
                    }
                }
                // For the current period the month is not supplied by the caller; it comes from
                // the period reply.
                if (zt == "0")
                {
                    oper = "dq";
                    int gethqssq = Hqssq();
                    if (gethqssq != 1) return gethqssq;
                    // Hqssq stored its reply in response, so key3 here is the period text read
                    // through GetKey.
                    tjyfstr1 = GetKey(3);
                   //"{resultMsg=, resultCode=00, ssq=201908}"
                    tjyfstr = tjyfstr1.Split(new char[] { ';' })[0];
                    // Only the part before the first ';' is used as the month, and it replaces any
                    // tjyf the caller passed.
                    tjyf = tjyfstr;
                    // The statistics call must succeed before details are fetched; -9000 is passed
                    // through and every other failure becomes -1.
                    int ret1 = Dktjdq();
                    if (ret1 == -9000)
                    {
                        return -9000;
                    }
                    else if (ret1 != 1)
                    {
                        //获取当月日期的失败
                        return -1;
                    }
                }
                else if (zt == "1" && tjyf != "")
                {
                    // A past month needs a non-empty tjyf; zt "1" with an empty month falls to the
                    // parameter-error branch below.
                    oper = "wq";
                    int ret1 = Dktjwq(tjyf);
                    if (ret1 == -9000)
                    {
                        return -9000;
                    }
                    else if (ret1 != 1)
                    { return -1; }
                }
                else
                {
                    Logger.Warning("查询已认证数据输入参数有误", moduleName);
                    lastResult = "查询已认证数据输入参数有误";
                    return -1;
                }
                string dktjURL = urlMaker.DKTJURL;
                // Same paging parameters as Gxcx, but the aoData string is built for 14 columns
                // instead of 15, matching this table.
                string aodata = "%5B%7B%22name%22%3A%22sEcho%22%2C%22value%22%3A1%7D%2C%7B%22name%22%3A%22iColumns%22%2C%22value%22%3A14%7D%2C%7B%22name%22%3A%22sColumns%22%2C%22value%22%3A%22%2C%2C%2C%2C%2C%2C%2C%2C%2C%2C%2C%2C%2C%22%7D%2C%7B%22name%22%3A%22iDisplayStart%22%2C%22value%22%3A0%7D%2C%7B%22name%22%3A%22iDisplayLength%22%2C%22value%22%3A" + System.Convert.ToString(pageCounts) + "%7D%2C%7B%22name%22%3A%22mDataProp_0%22%2C%22value%22%3A0%7D%2C%7B%22name%22%3A%22mDataProp_1%22%2C%22value%22%3A1%7D%2C%7B%22name%22%3A%22mDataProp_2%22%2C%22value%22%3A2%7D%2C%7B%22name%22%3A%22mDataProp_3%22%2C%22value%22%3A3%7D%2C%7B%22name%22%3A%22mDataProp_4%22%2C%22value%22%3A4%7D%2C%7B%22name%22%3A%22mDataProp_5%22%2C%22value%22%3A5%7D%2C%7B%22name%22%3A%22mDataProp_6%22%2C%22value%22%3A6%7D%2C%7B%22name%22%3A%22mDataProp_7%22%2C%22value%22%3A7%7D%2C%7B%22name%22%3A%22mDataProp_8%22%2C%22value%22%3A8%7D%2C%7B%22name%22%3A%22mDataProp_9%22%2C%22value%22%3A9%7D%2C%7B%22name%22%3A%22mDataProp_10%22%2C%22value%22%3A10%7D%2C%7B%22name%22%3A%22mDataProp_11%22%2C%22value%22%3A11%7D%2C%7B%22name%22%3A%22mDataProp_12%22%2C%22value%22%3A12%7D%2C%7B%22name%22%3A%22mDataProp_13%22%2C%22value%22%3A13%7D%5D";
                Dictionary<string, string> dktj = new Dictionary<string, string>
                    {
                        {"id", "dkmx"},
                        {"cert", taxCode},
                        {"token", token},
                        {"tjyf", tjyf},
                        {"fpdm", ""},
                        {"fphm", ""},
                        {"xfsbh", ""},
                        {"qrrzrq_q", ""},
                        {"qrrzrq_z", ""},
                        {"fply", "0"},
                        {"aoData", aodata},
                        {"ymbb", GetBB()},
                        {"qt", oper},
                        {"_", CountNumber.Number.ToString()}
                    };
                Logger.Info("queryURL:" + dktjURL, moduleName);
                dataResponse = HttpHelper.SendDataRequest(dktjURL, null, dktj, "POST", "application/x-www-form-urlencoded;charset=UTF-8");
               
                // These two text codes are checked before the general code test, so they produce
                // their own results instead of -1.
                if (zt == "0" && dataResponse.key1 == "n4501122"  )
                {
                    lastResult = dataResponse.key2;
                    return -9999;
                }
                if (zt == "1" && dataResponse.key1 == "n4501111")
                {
                    lastResult = dataResponse.key2;
                    return -9998;
                }

                // Any other code ends here with -1, without setting lastResult or updating the
                // token.
                if (dataResponse.key1 != "200")
                {
                    return -1;
                }

              
                foreach (var data in dataResponse.key3.aaData)
                {
                    // Keeps columns 0 to Count-2, dropping only the last; unlike Gxcx, column 0 is
                    // included.
                    for (int i = 0; i < data.Count - 1; i++)
                    {
                        sb.AppendFormat("{0},", data[i]);
                    }
                    sb.Remove(sb.Length - 1, 1);
                    sb.Append(";");
                }
                Logger.Info("totlaFP:" + dataResponse.key3.iTotalRecords, moduleName);
                fycount = dataResponse.key3.iTotalRecords / pageCounts;
                Logger.Info("fycount:" + fycount, moduleName);
                // Paging works as in Gxcx: 4500 records give extra pages 1 and 2 at start rows
                // 2000 and 4000, and a failure on a later page yields 12321 with the rows so far.
                if (dataResponse.key3.iTotalRecords > pageCounts)
                {
                    for (int page = 1; page <= fycount; page++)
                    {
                        string aodataA = "%5B%7B%22name%22%3A%22sEcho%22%2C%22value%22%3A" + System.Convert.ToString(2 * page + 1) + "%7D%2C%7B%22name%22%3A%22iColumns%22%2C%22value%22%3A14%7D%2C%7B%22name%22%3A%22sColumns%22%2C%22value%22%3A%22%2C%2C%2C%2C%2C%2C%2C%2C%2C%2C%2C%2C%2C%22%7D%2C%7B%22name%22%3A%22";
                        aodataA += "iDisplayStart%22%2C%22value%22%3A" + System.Convert.ToString(pageCounts * page) + "%7D%2C%7B%22name%22%3A%22iDisplayLength%22%2C%22value%22%3A" + System.Convert.ToString(pageCounts) + "%7D%2C";
                        aodataA += "%7B%22name%22%3A%22mDataProp_0%22%2C%22value%22%3A0%7D%2C%7B%22name%22%3A%22mDataProp_1%22%2C%22value%22%3A1%7D%2C%7B%22name%22%3A%22mDataProp_2%22%2C%22value%22%3A2%7D%2C%7B%22name%22%3A%22mDataProp_3%22%2C%22value%22%3A3%7D%2C%7B%22name%22%3A%22mDataProp_4%22%2C%22value%22%3A4%7D%2C%7B%22name%22%3A%22mDataProp_5%22%2C%22value%22%3A5%7D%2C%7B%22name%22%3A%22mDataProp_6%22%2C%22value%22%3A6%7D%2C%7B%22name%22%3A%22mDataProp_7%22%2C%22value%22%3A7%7D%2C%7B%22name%22%3A%22mDataProp_8%22%2C%22value%22%3A8%7D%2C%7B%22name%22%3A%22mDataProp_9%22%2C%22value%22%3A9%7D%2C%7B%22name%22%3A%22mDataProp_10%22%2C%22value%22%3A10%7D%2C%7B%22name%22%3A%22mDataProp_11%22%2C%22value%22%3A11%7D%2C%7B%22name%22%3A%22mDataProp_12%22%2C%22value%22%3A12%7D%2C%7B%22name%22%3A%22mDataProp_13%22%2C%22value%22%3A13%7D%5D";
                        Logger.Info("aodata:" + aodataA, moduleName);
                        Dictionary<string, string> dktjA = new Dictionary<string, string>
                    {
                        {"id", "dkmx"},
                        {"cert", taxCode},
                        {"token", token},
                        {"tjyf", tjyf},
                        {"fpdm", ""},
                        {"fphm", ""},
                        {"xfsbh", ""},
                        {"qrrzrq_q", ""},
                        {"qrrzrq_z", ""},
                        {"fply", "0"},
                        {"aoData", aodataA},
                        {"ymbb", GetBB()},
                        {"qt", oper},
                        {"_", CountNumber.Number.ToString()}
                    };
                        Logger.Info("Invoke SendPostRequest", moduleName);
                        Logger.Info("queryURL:" + dktjURL, moduleName);
                        dataResponse = HttpHelper.SendDataRequest(dktjURL, null, dktjA, "POST", "application/x-www-form-urlencoded;charset=UTF-8");
                        foreach (var data in dataResponse.key3.aaData)
                        {
                            for (int i = 0; i < data.Count - 1; i++)
                            {
                                sb.AppendFormat("{0},", data[i]);
                            }
                            sb.Remove(sb.Length - 1, 1);
                            sb.Append(";");
                        }
                        Logger.Info("page:" + page + " over", moduleName);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, moduleName);
                lastResult = ex.Message;
                if (fycount == 0)
                {
                    return -1;
                }
                else
                {
                    ret = 12321;
                }
            }
            if (sb.Length > 0)
                sb.Remove(sb.Length - 1, 1);
            lastResult = sb.ToString();
            Logger.Info(string.Format("retCode: {0}", dataResponse.key1), moduleName);
            token = dataResponse.key2;
            // As in Gxcx, the final code is parsed only when no extra pages were planned.
            if (fycount == 0)
            {
                if (int.TryParse(dataResponse.key1, out ret))
                {
                    Logger.Info("retCode: " + ret, moduleName);

                    //Code: 200 Description: 操作成功
                    if (ret == 200)
                    {
                        ret = 1;
                    }
                }
                else
                {
                    Logger.Error(string.Format("Convert error key1={0}", dataResponse.key1), moduleName);
                    return -1;
                }
            }
            ErrorDispatcher(ret);
            return ret;
        }

        /// <summary>
        /// 抵扣勾选结果获取。
        /// </summary>
        /// <param name="tjyf">抵扣统计月份。</param>
        /// <returns>0 无数据，-1 错误。</returns>
        public int DownloadDktj(string tjyf)
        {
            // Downloads a past month's deduction data in three posts: a HELLO request, a request
            // for a key with id dkfpmxxzsl, then the download with that key. It first requires
            // Dktjmx("1", tjyf) to return 1. It returns -1 when a step fails or throws, 0 when the
            // key reply is not "0", and 1 once the last request is sent.
            try
            {
                Logger.Info("Enter DownloadDktj", moduleName);
                //授权检查
                if (isCheck == 0)
                {
                    if (Checkzcm() != 0)
                    {
                        return -1;
                    }
                }
                // Dktjmx also refreshes the token, which the following requests reuse.
                if (Dktjmx("1",tjyf) != 1) return -1;
                string dktjmx = GetLastResult();

                string downloadURL = urlMaker.DOWNLOADTJSJ;
                Dictionary<string, string> download = new Dictionary<string, string>
                    {
                        {"cert", taxCode},
                        {"type", "HELLO"},
                        {"token", token},
                        {"ymbb", GetBB()},
                        {"_", CountNumber.Number.ToString()}
                    };
                Logger.Info("Invoke SendPostRequest", moduleName);
                response = HttpHelper.SendRequest(downloadURL, null, download, "POST", "application/x-www-form-urlencoded;charset=UTF-8");

                // Only the HELLO reply's code is checked; its token is not taken.
                if (response.key1 != "200") return -1;
                download = new Dictionary<string, string>
                    {                        
                        {"id", "dkfpmxxzsl"},
                        {"cert", taxCode},
                        {"token", token},
                        {"tjyf", tjyf},
                        {"fpdm", ""},
                        {"fphm", ""},
                        {"xfsbh", ""},
                        {"fply", "0"},
                        {"qrrzrq_q", ""},
                        {"qrrzrq_z", ""},
                        {"ymbb", GetBB()},
                        {"qt", "wq"},//注意根据 dq  wq 
                        {"_", CountNumber.Number.ToString()}
                    };
                Logger.Info("Invoke SendPostRequest", moduleName);
                response = HttpHelper.SendRequest(downloadURL, null, download, "POST", "application/x-www-form-urlencoded;charset=UTF-8");
                //"{resultMsg=, resultCode=200, randomKey=0}"
                if (response.key1 != "200") return -1;
                // Returns 0 unless key3 of the key reply is "0", and that "0" is then sent as
                // randomKey.
                if (response.key3 != "0") return 0;

                // qt=wq is fixed in this URL and in the form above, so this path downloads only
                // the past-month data.
                string downloadURL2 = urlMaker.DOWNLOADTJSJ_ALTER + "qt=wq&ymbb=" + GetBB();
                download = new Dictionary<string, string>
                    {
                        {"randomKey", response.key3},
                        {"token", token},
                        {"tjyf", tjyf},
                        {"fpdm", ""},
                        {"fphm", ""},
                        {"fply", "0"},
                        {"qrrzrq_q", ""},
                        {"qrrzrq_z", ""},
                        {"xfsbh", ""},
                        {"cert", taxCode},
                        {"num", "1"},
                        {"_", CountNumber.Number.ToString()}
                    };
                Logger.Info("Invoke SendPostRequest", moduleName);
                response = HttpHelper.SendRequest(downloadURL2, download, null, "POST", "text/html, application/xhtml+xml, image/jxr, */*");

                // The third reply is stored in response but not checked, so 1 only means the
                // request returned without an exception.
                return 1;
            }
            catch(Exception ex)
            {
                lastResult = ex.Message;
                return -1;
            }
        }

        /// <summary>
        /// 确认信息查询
        /// </summary>
        public int QueryQrxx()
        {
            // Sends queryqrxx through the shared QRGX helper with tax code and token as key1 and
            // key2, with no ts or publickey.
            Dictionary<string, string> qr = new Dictionary<string, string>
                    {
                        {"id", "queryqrxx"},
                        {"key1", taxCode},
                        {"key2", token},
                        {"ymbb", GetBB()},
                        {"_", CountNumber.Number.ToString()}
                    };
            return Qrgx(qr);
        }

        /// <summary>
        /// 确认或者查询
        /// </summary>
        /// <param name="param">参数</param>
        private int Qrgx(IDictionary<string, string> param)
        {
            // Shared sender for QRGX requests. The caller's dictionary already holds the token,
            // and this checks URL and token only after the caller built it. Key3 becomes the token
            // and key2 becomes lastResult. The numeric code is returned unchanged, and a
            // non-numeric code gives -1 with the query-failed message.
            try
            {
                Logger.Info("Enter Qrgx", moduleName);
                if (urlMaker == null)
                {
                    Logger.Warning("urlMaker is null", moduleName);
                    lastResult = ERROR_URL;
                    return -1;
                }

                if (string.IsNullOrWhiteSpace(taxCode) || string.IsNullOrWhiteSpace(token))
                {
                    Logger.Warning("taxCode or token is null or empty", moduleName);
                    lastResult = ERROR_TAXCODE_TOKEN;
                    return -1;
                }
                string qrgxURL = urlMaker.QRGXURL;

                Logger.Info("Invoke SendPostRequest", moduleName);
                response = HttpHelper.SendRequest(qrgxURL, null, param, "POST", "application/x-www-form-urlencoded;charset=UTF-8");

                token = response.key3;
                lastResult = response.key2;

                int retCode;
                if (int.TryParse(response.key1, out retCode))
                {
                    Logger.Info("retCode: " + retCode, moduleName);
                    return retCode;
                }
                else
                {
                    Logger.Error(string.Format("Convert error key1={0}", response.key1), moduleName);
                    // retCode is 0 after a failed TryParse, so this sets the query-failed message
                    // over the reply text.
                    ErrorDispatcher(retCode);
                    return -1;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, moduleName);
                lastResult = ex.Message;
                return -1;
            }
        }

        /// <summary>
        /// 设备状态查询
        /// </summary>
        public int Sbzt()
        {
            // urlMaker is read with no null check and no try, so SetUrl must come first or a
            // NullReferenceException reaches the caller; the same holds for Rollback.
            string querymmURL = urlMaker.QUERYMMURL;
            //06表示认证结果统计通知（自定义）
            string type = "06";
            Logger.Info("Invoke QueryMM", moduleName);
            var querymm = QueryMM(querymmURL, type);


            string publickey = "";
            //自定义方法获取当前路径调用jase加脚本
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "zzsfpV1.0.js");
            string jsStr = File.ReadAllText(path);
            Logger.Info("path:" + path, moduleName);
            if (querymm.Item3 != null)
                publickey = ExecuteScript(string.Format("{0}('{1}','{2}','{3}','{4}','{5}')", "ck", taxCode, querymm.Item2, "", querymm.Item3, token), jsStr);
            Logger.Info("publickey:" + publickey, moduleName);
            Dictionary<string, string> qr = new Dictionary<string, string>
                    {
                        {"id", "querysbzt"},
                        {"cert", taxCode},
                        {"token", token},
                        {"ymbb", GetBB()},
                        {"ts",querymm.Item2},
                        {"publickey", publickey},
                        {"_", CountNumber.Number.ToString()}
                    };
            return Qrgx(qr);
        }

        /// <summary>
        /// 回滚请求
        /// </summary>
        public int Rollback()
        {
            // Same key query and ck script as Sbzt, sending id rollback through the shared QRGX
            // helper; it has no authorization check.
            string querymmURL = urlMaker.QUERYMMURL;
            //06表示认证结果统计通知（自定义）
            string type = "06";
            Logger.Info("Invoke QueryMM", moduleName);
            var querymm = QueryMM(querymmURL, type);


            string publickey = "";
            //自定义方法获取当前路径调用jase加脚本
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "zzsfpV1.0.js");
            string jsStr = File.ReadAllText(path);
            Logger.Info("path:" + path, moduleName);
            if (querymm.Item3 != null)
                publickey = ExecuteScript(string.Format("{0}('{1}','{2}','{3}','{4}','{5}')", "ck", taxCode, querymm.Item2, "", querymm.Item3, token), jsStr);
            Logger.Info("publickey:" + publickey, moduleName);
            Dictionary<string, string> qr = new Dictionary<string, string>
                    {
                        {"id", "rollback"},
                        {"cert", taxCode},
                        {"token", token},
                        {"ymbb", GetBB()},
                        {"ts",querymm.Item2},
                        {"publickey", publickey},
                        {"_", CountNumber.Number.ToString()}
                    };
            return Qrgx(qr);
        }


        /// <summary>
        /// 一键锁死发票请求
        /// </summary>
        public int Htssq()
        {
            //授权检查
            if (isCheck == 0)
            {
                if (Checkzcm() != 0)
                {
                    return -1;
                }
            }
            // Runs after the once-per-instance authorization check; it then builds the same ck
            // publickey as Sbzt and sends id htssq through the shared QRGX helper.
            string querymmURL = urlMaker.QUERYMMURL;
            //06表示认证结果统计通知（自定义）
            string type = "06";
            Logger.Info("Invoke QueryMM", moduleName);
            var querymm = QueryMM(querymmURL, type);


            string publickey = "";
            //自定义方法获取当前路径调用jase加脚本
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "zzsfpV1.0.js");
            string jsStr = File.ReadAllText(path);
            Logger.Info("path:" + path, moduleName);
            if (querymm.Item3 != null)
                publickey = ExecuteScript(string.Format("{0}('{1}','{2}','{3}','{4}','{5}')", "ck", taxCode, querymm.Item2, "", querymm.Item3, token), jsStr);
            Logger.Info("publickey:" + publickey, moduleName);
            Dictionary<string, string> qr = new Dictionary<string, string>
                    {
                        {"id", "htssq"},
                        {"cert", taxCode},
                        {"token", token},
                        {"ymbb", GetBB()},
                        {"ts",querymm.Item2},
                        {"publickey", publickey},
                        {"_", CountNumber.Number.ToString()}
                    };
            return Qrgx(qr);
        }

        /// <summary>
        /// 获取后台月份
        /// </summary>
        public int Hqhtyf()
        {
            // Runs one QrgycxOnce and, on success, replaces lastResult with the month whose record
            // matches the latest month from key5 and has fifth field "0", or with an empty string
            // if none does. The method returns QrgycxOnce's code, so 1 can come with an empty
            // lastResult.
            int qrgycxret = QrgycxOnce();
            string resultstr = "";
            if (qrgycxret != 1) return qrgycxret;
            //返回值形如 201908=1=0=1=1;201909=1=0=1=1;201910=1=0=1=1;201911=1=0=1=1
            string outresult = lastResult;
            // Each record is a month followed by four '='-separated fields, as the rows QrgycxOnce
            // left in lastResult.
            string[] tmp = outresult.Split(new char[] { ';' });
            //获取最大月份的日期
            // 0s {resultMsg=, resultCode=00, rznf=2019, yf=['201908']['201909']['201910']['201911']} 
            string maxyf = GetKey(5).Split(new char[] { ';' })[0];
            foreach (string yf in tmp)
            {
                // Only records whose first six characters equal the latest month are looked at;
                // shorter ones are skipped before Substring can throw.
                if (yf.Length < 6 || maxyf != yf.Substring(0, 6))
                {
                    continue;
                }
                string[] records = yf.Split(new char[] { '=' });
                // For latest month M, a record M=1=0=1=0 sets the result to M, while M=1=0=1=1
                // leaves the result empty; if several match, the last one wins.
                if (records.Length == 5)
                {
                    if (records[4] == "0")
                        resultstr = records[0];
                }
            }
            lastResult = resultstr;
            return qrgycxret;
        }

        /// <summary>
        /// 申请统计
        /// </summary>
        public int Sqtj()
        {
            // Requests the deduction statistics for the current period. It gets the period from
            // Hqssq, signs it with jm_md5 and posts id sqscdktjbb. Key2 becomes the token and key3
            // becomes lastResult. Code 200 becomes 1 and other numeric codes pass through. A
            // period failure returns Hqssq's code.
            try
            {
                if (urlMaker == null)
                {
                    Logger.Warning("urlMaker is null", moduleName);
                    lastResult = ERROR_URL;
                    return -1;
                }

                if (string.IsNullOrWhiteSpace(taxCode) || string.IsNullOrWhiteSpace(token))
                {
                    Logger.Warning("taxCode or token is null or empty", moduleName);
                    lastResult = ERROR_TAXCODE_TOKEN;
                    return -1;
                }
                String tjstr = "";

                int gethqssq = Hqssq();
                if (gethqssq != 1) return gethqssq;
                // Reads key3 of the Hqssq reply through GetKey and keeps the part before the first
                // ';' as the month sent in tjyf.
                tjstr = GetKey(3).Split(new char[] { ';' })[0];

                //加密认证信息 查询YF 此处YF作为随机数即可，可自定义生成
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "zzsfpV1.0.js");
                string jsStr = File.ReadAllText(path);

                // The sign covers only the month string, so the server check depends on tjyf
                // alone.
                string sign = ExecuteScript(string.Format("{0}('{1}')", "jm_md5", tjstr), jsStr);


                string dkrzsbURL = urlMaker.DKRZSBURL;
                Dictionary<string, string> sqtj = new Dictionary<string, string>
                    {
                        {"id", "sqscdktjbb"},
                        {"cert", taxCode},
                        {"token", token},
                        {"tjyf", tjstr},
                        {"ymbb", GetBB()},
                        {"sign", sign},
                        {"_", CountNumber.Number.ToString()}
                    };

                Logger.Info("Invoke SendPostRequest", moduleName);
                response = HttpHelper.SendRequest(dkrzsbURL, null, sqtj, "POST", "application/x-www-form-urlencoded;charset=UTF-8");
                token = response.key2;
                lastResult = response.key3;

                int retCode;
                if (int.TryParse(response.key1, out retCode))
                {
                    Logger.Info("retCode: " + retCode, moduleName);

                    //Code: 200 Description: 操作成功
                    if (retCode == 200)
                    {
                        retCode = 1;
                    }

                    return retCode;
                }
                else
                {
                    Logger.Error(string.Format("Convert error key1={0}", response.key1), moduleName);
                    lastResult = "错误码：" + response.key1 + ",描述：" + response.key2;
                    return -1;
                }
              
            }
            catch (Exception ex)
            {
                Logger.Error(ex, moduleName);
                lastResult = ex.Message;
                return -1;
            }
        }

        /// <summary>
        /// 取消申请统计
        /// </summary>
        public int Cxtj()
        {
            // Cancels the statistics request for the current period with id qxsb, using the same
            // period lookup and signing as Sqtj. Only the token is taken from the reply, so
            // lastResult keeps the Hqssq text on success.
            try
            {
                if (urlMaker == null)
                {
                    Logger.Warning("urlMaker is null", moduleName);
                    lastResult = ERROR_URL;
                    return -1;
                }

                if (string.IsNullOrWhiteSpace(taxCode) || string.IsNullOrWhiteSpace(token))
                {
                    Logger.Warning("taxCode or token is null or empty", moduleName);
                    lastResult = ERROR_TAXCODE_TOKEN;
                    return -1;
                }
                String tjstr = "";

                int gethqssq = Hqssq();
                if (gethqssq != 1) return gethqssq;
                tjstr = GetKey(3).Split(new char[] { ';' })[0];

                //加密认证信息 查询YF 此处YF作为随机数即可，可自定义生成
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "zzsfpV1.0.js");
                string jsStr = File.ReadAllText(path);

                string sign = ExecuteScript(string.Format("{0}('{1}')", "jm_md5", tjstr), jsStr);


                string dkrzsbURL = urlMaker.DKRZSBURL;
                Dictionary<string, string> cxtj = new Dictionary<string, string>
                    {
                        {"id", "qxsb"},
                        {"cert", taxCode},
                        {"token", token},
                        {"tjyf", tjstr},
                        {"ymbb", GetBB()},
                        {"sign", sign},
                        {"_", CountNumber.Number.ToString()}
                    };

                Logger.Info("Invoke SendPostRequest", moduleName);
                //"{resultMsg=, resultCode=00}"
                response = HttpHelper.SendRequest(dkrzsbURL, null, cxtj, "POST", "application/x-www-form-urlencoded;charset=UTF-8");
                token = response.key2;

                int retCode;
                if (int.TryParse(response.key1, out retCode))
                {
                    Logger.Info("retCode: " + retCode, moduleName);

                    //Code: 200 Description: 操作成功
                    if (retCode == 200)
                    {
                        retCode = 1;
                    }

                    return retCode;
                }
                else
                {
                    Logger.Error(string.Format("Convert error key1={0}", response.key1), moduleName);
                    lastResult = "错误码：" + response.key1 + ",描述：" + response.key2;
                    return -1;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, moduleName);
                lastResult = ex.Message;
                return -1;
            }
        }

        /// <summary>
        /// 以密码登录当前设备
        /// </summary>
        /// <returns>返回操作结果，1为成功，其他为失败</returns>
        public int dkopenThisDevice(string userPin)
        {
            // Opens the crypto device with a PIN. It returns 1 on success; on failure it returns
            // -1 on the apiCrypt path and FPDKCrypt.ErrorCode on the other path. The path follows
            // cryptType, which only LoginEx changes.
            int retCode = 0;
            if (cryptType == 0)
            {
                Tuple<int, string> openDevice = apiCrypt.verifyPinApi(userPin);
                if (openDevice.Item1 != 0)
                {
                    retCode = -1;
                }
                else
                {
                    retCode = 1;
                }
            }
            else
            {
                int openDevice = FPDKCrypt.OpenDevice(userPin);
                if (openDevice != 0)
                {
                    retCode = FPDKCrypt.ErrorCode;
                }
                else
                {
                    retCode = 1;
                }
            }
            return retCode;
        }
        /// <summary>
        /// 确认签名
        /// </summary>
        public int Qrqm()
        {
            // Confirms the period statistics in two posts. The first (rtype "0") asks the server
            // for text to sign, the device signs the statistics plus that text, and the second
            // (rtype "1") sends the signature and statistics. It returns 1 when the second post
            // answers 200, the raw numeric code otherwise, and -1 for any failed step.
            try
            {
                //授权检查
                if (isCheck == 0)
                {
                    if (Checkzcm() != 0)
                    {
                        return -1;
                    }
                }
                // Opens the device with the stored user password before signing; the result is not
                // checked, so a failure surfaces only as an empty signature later on.
                dkopenThisDevice(password);
                Tuple<int, string, string> cert = apiCrypt.readCertInfoApi();
                string rtype = "0";
                string tjsjsign = "";
                string tjstr = "";
                Logger.Info("Enter Qrqm", moduleName);
                if (urlMaker == null)
                {
                    Logger.Warning("urlMaker is null", moduleName);
                    lastResult = ERROR_URL;
                    return -1;
                }

                if (string.IsNullOrWhiteSpace(taxCode) || string.IsNullOrWhiteSpace(token))
                {
                    Logger.Warning("taxCode or token is null or empty", moduleName);
                    lastResult = ERROR_TAXCODE_TOKEN;
                    return -1;
                }
                //先查询
                int getdktjdq = Dktjdq();
                // The statistics must succeed and key3 must be "20"; both keys are read from the
                // Dktjdq reply still held in response.
                if (getdktjdq != 1) return -1;
                if (GetKey(3)!="20") return -1;
                // Key9 is the statistics text that gets signed and sent, and key10 the month; both
                // are read before the next request replaces response.
                string dktjstr = GetKey(9);
                tjsjstr = HttpUtility.UrlEncode(dktjstr, Encoding.UTF8);            
             
                tjstr = GetKey(10);
                // The first sign covers the month followed by the literal rtype "0".
                string forsignstr = tjstr + rtype;
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "zzsfpV1.0.js");
                string jsStr = File.ReadAllText(path);

                string sign = ExecuteScript(string.Format("{0}('{1}')", "jm_md5", forsignstr), jsStr);      
                string dkrzsbURL = urlMaker.DKRZSBURL;
                Dictionary<string, string> qrsb = new Dictionary<string, string>
                    {
                        {"id", "qrsb"},
                        {"cert", taxCode},
                        {"token", token},
                        {"tjyf", tjstr},
                        {"ymbb", GetBB()},
                        {"rtype",rtype },
                        {"sign", sign},
                        {"_", CountNumber.Number.ToString()}
                    };
                Logger.Info("Invoke SendPostRequest", moduleName);
                response = HttpHelper.SendRequest(dkrzsbURL, null, qrsb, "POST", "application/x-www-form-urlencoded;charset=UTF-8");
                if (response.key1 == "200")
                {
                    //签名
                    if (cryptType == 0)
                    {
                        // The apiCrypt path signs the URL-encoded statistics, the FPDKCrypt path
                        // the raw text; in both, key2 of the first reply is appended after
                        // trimming.
                        Tuple<int, string, string> qm = apiCrypt.SignDataApi(password, tjsjstr.Trim() + response.key2.Trim());
                        if (qm.Item1 == 0)
                        {
                            tjsjsign = qm.Item3;
                        }
                    }
                    else
                    {
                        if (FPDKCrypt.SignData(dktjstr.Trim() + response.key2.Trim(), "", FPDKCrypt.SignDataType.SignDataType_Detached) == 0)   //现在不使用userpin了
                        {
                            tjsjsign = FPDKCrypt.SignCode;
                        }
                    }
                    // An empty signature means neither path produced one, so the second post is
                    // not sent.
                    if (tjsjsign == "")
                    {
                        lastResult = "tjsjsign为空";
                        return -1;
                    }
                    rtype = "1";
                    // The second sign covers month, raw signature, rtype "1" and raw statistics in
                    // that order; the signature is URL-encoded only for the form field.
                    string forsignstr2 = tjstr + tjsjsign + rtype + dktjstr;
                    string sign2 = ExecuteScript(string.Format("{0}('{1}')", "jm_md5", forsignstr2), jsStr);
                    string tjsjsignA = HttpUtility.UrlEncode(tjsjsign, Encoding.UTF8);

                    Dictionary<string, string> qrsb2 = new Dictionary<string, string>
                        {
                            {"id", "qrsb"},
                            {"cert", taxCode},
                            {"token", token},
                            {"tjyf", tjstr},
                            {"tjsjsign", tjsjsignA},
                            {"tjsjstr", dktjstr},
                            {"ymbb", GetBB()},
                            {"rtype",rtype },
                            {"sign", sign2},
                            {"_", CountNumber.Number.ToString()}
                        };

                    Logger.Info("Invoke SendPostRequest", moduleName);
                    response = HttpHelper.SendRequest(dkrzsbURL, null, qrsb2, "POST", "application/x-www-form-urlencoded;charset=UTF-8");

                    int retCode;
                    if (int.TryParse(response.key1, out retCode))
                    {
                        Logger.Info("retCode: " + retCode, moduleName);
                        // Code 200 becomes 1 with key3 in lastResult; other numeric codes are
                        // returned unchanged without touching lastResult.
                        if (retCode == 200)
                        {
                            retCode = 1;
                            lastResult = response.key3;
                        }
                        return retCode;
                    }
                    else
                    {
                        Logger.Error(string.Format("Convert error key1={0}", response.key1), moduleName);
                        lastResult = "错误码：" + response.key1 + ",描述：" + response.key2;
                        return -1;
                    }


                }
                else
                { return -1; }

            }
            catch (Exception ex)
            {
                Logger.Error(ex, moduleName);
                lastResult = ex.Message;
                return -1;
            }
        }

        /// <summary>
        /// 勾选查询
        /// </summary>
        public int TsGxcx(string fpdm = "", string fphm = "", string kprq_q = "", string kprq_z = "", string xfsbh = "", int qrzt = 0, int gxzt = -1, int fpzt = -1)
        {
            // Posts an invoice query to the TSGXCX URL with a ck publickey and fixed parameters in
            // one request, and joins the rows like FpcxEx (columns from 1, '=' between fields, ';'
            // between rows). The code is parsed with int.Parse, dispatched and returned as is; a
            // non-numeric code throws into the catch and gives -1.
            try
            {
                Logger.Info("Enter TsGxcx", moduleName);
                if (urlMaker == null)
                {
                    Logger.Warning("urlMaker is null", moduleName);
                    lastResult = ERROR_URL;
                    return -1;
                }

                if (string.IsNullOrWhiteSpace(taxCode) || string.IsNullOrWhiteSpace(token))
                {
                    Logger.Warning("taxCode or token is null or empty", moduleName);
                    lastResult = ERROR_TAXCODE_TOKEN;
                    return -1;
                }

                //获取LoginURL2
                string querymmURL = urlMaker.QUERYMMURL;
                string type = "06";
                Logger.Info("Invoke QueryMM", moduleName);
                var querymm = QueryMM(querymmURL, type);


                string publickey = "";
                //自定义方法获取当前路径调用jase加脚本
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "zzsfpV1.0.js");
                string jsStr = File.ReadAllText(path);
                Logger.Info("path:" + path, moduleName);
                if (querymm.Item3 != null)
                    publickey = ExecuteScript(string.Format("{0}('{1}','{2}','{3}','{4}','{5}')", "ck", taxCode, querymm.Item2, "", querymm.Item3, token), jsStr);
                Logger.Info("publickey:" + publickey, moduleName);


                string tsgxcxURL = urlMaker.TSGXCXURL;
                Dictionary<string, string> gxcx = new Dictionary<string, string>
                    {
                        {"fpdm", fpdm},
                        {"fphm", fphm},
                        {"rq_q", kprq_q},
                        {"rq_z", kprq_z},
                        {"xfsbh", xfsbh},
                        {"qrzt", qrzt.ToString(CultureInfo.InvariantCulture)},
                        {"gxzt", gxzt.ToString(CultureInfo.InvariantCulture)},
                        {"fpzt", fpzt.ToString(CultureInfo.InvariantCulture)},
                        {"cert", taxCode},
                        {"token", token},
                        {"ymbb", GetBB()},
                        {"aoData", "%5B%7B%22name%22%3A%22sEcho%22%2C%22value%22%3A1%7D%2C%7B%22name%22%3A%22iColumns%22%2C%22value%22%3A12%7D%2C%7B%22name%22%3A%22sColumns%22%2C%22value%22%3A%22%2C%2C%2C%2C%2C%2C%2C%2C%2C%2C%22%7D%2C%7B%22name%22%3A%22iDisplayStart%22%2C%22value%22%3A0%7D%2C%7B%22name%22%3A%22iDisplayLength%22%2C%22value%22%3A5000%7D%2C%7B%22name%22%3A%22mDataProp_0%22%2C%22value%22%3A0%7D%2C%7B%22name%22%3A%22mDataProp_1%22%2C%22value%22%3A1%7D%2C%7B%22name%22%3A%22mDataProp_2%22%2C%22value%22%3A2%7D%2C%7B%22name%22%3A%22mDataProp_3%22%2C%22value%22%3A3%7D%2C%7B%22name%22%3A%22mDataProp_4%22%2C%22value%22%3A4%7D%2C%7B%22name%22%3A%22mDataProp_5%22%2C%22value%22%3A5%7D%2C%7B%22name%22%3A%22mDataProp_6%22%2C%22value%22%3A6%7D%2C%7B%22name%22%3A%22mDataProp_7%22%2C%22value%22%3A7%7D%2C%7B%22name%22%3A%22mDataProp_8%22%2C%22value%22%3A8%7D%2C%7B%22name%22%3A%22mDataProp_9%22%2C%22value%22%3A9%7D%2C%7B%22name%22%3A%22mDataProp_10%22%2C%22value%22%3A10%7D%2C%7B%22name%22%3A%22mDataProp_11%22%2C%22value%22%3A11%7D%5D"},
                        {"ts",querymm.Item2},
                        {"publickey", publickey},
                        {"_", CountNumber.Number.ToString()}
                    };

                Logger.Info("Invoke SendPostRequest", moduleName);
                dataResponse = HttpHelper.SendDataRequest(tsgxcxURL, null, gxcx, "POST", "application/x-www-form-urlencoded;charset=UTF-8");

                StringBuilder temp = new StringBuilder();

                foreach (var data in dataResponse.key3.aaData)
                {
                    for (int i = 1; i < data.Count; i++)
                    {
                        temp.AppendFormat("{0}=", data[i]);
                    }
                    temp.Remove(temp.Length - 1, 1);
                    temp.Append(";");

                }

                if (temp.Length > 0)
                    temp.Remove(temp.Length - 1, 1);

                Logger.Info("Convert raw data to : " + temp.ToString(), "");
                lastResult = temp.ToString();

                Logger.Info(string.Format("retCode: {0}", dataResponse.key1), moduleName);
                token = dataResponse.key2;
                //Code: 200 Description: 操作成功
                //Code：999 Description：请求过于频繁，请稍后再试 
                //Code：21 Description：未登录
                int retCode = int.Parse(dataResponse.key1);
                // Codes other than 1 replace the joined rows in lastResult with a message.
                ErrorDispatcher(retCode);
                return retCode;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, moduleName);
                lastResult = ex.Message;
                return -1;
            }
        }

        /// <summary>
        /// 勾选提交。
        /// </summary>
        /// <returns>0 成功，-1 参数设置错误 -2 网络通讯错误，1 网站不可达。</returns>
        public int TsGxtj(string fpdm, string fphm, string kprq, string zt)
        {
            // Submits one selection to the TSGX URL with a ck publickey. Key2 of the reply becomes
            // both the token and lastResult. The numeric code is returned unchanged, and a
            // non-numeric code gives -1 with the query-failed message.
            try
            {
                Logger.Info("Enter TsGxtj", moduleName);
                if (urlMaker == null)
                {
                    Logger.Warning("urlMaker is null", moduleName);
                    lastResult = ERROR_URL;
                    return -1;
                }

                if (string.IsNullOrWhiteSpace(taxCode) || string.IsNullOrWhiteSpace(token))
                {
                    Logger.Warning("taxCode or token is null or empty", moduleName);
                    lastResult = ERROR_TAXCODE_TOKEN;
                    return -1;
                }

                //获取LoginURL2
                string querymmURL = urlMaker.QUERYMMURL;
                //06表示认证结果统计通知（自定义）
                string type = "06";
                Logger.Info("Invoke QueryMM", moduleName);
                var querymm = QueryMM(querymmURL, type);


                string publickey = "";
                //自定义方法获取当前路径调用jase加脚本
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "zzsfpV1.0.js");
                string jsStr = File.ReadAllText(path);
                if (querymm.Item3 != null)
                    publickey = ExecuteScript(string.Format("{0}('{1}','{2}','{3}','{4}','{5}')", "ck", taxCode, querymm.Item2, "", querymm.Item3, token), jsStr);
                Logger.Info("publickey:" + publickey, moduleName);


                string tsgxURL = urlMaker.TSGXURL;
                Dictionary<string, string> gx = new Dictionary<string, string>
                    {
                        {"fphm", fphm},
                        {"fpdm", fpdm},
                        {"kprq", kprq},
                        {"zt", zt},
                        {"cert", taxCode},
                        {"token", token},
                        {"ymbb", GetBB()},
                        {"ts",querymm.Item2},
                        {"publickey", publickey},
                        {"_", CountNumber.Number.ToString()}
                    };

                Logger.Info("Invoke SendPostRequest", moduleName);
                response = HttpHelper.SendRequest(tsgxURL, null, gx, "POST", "application/x-www-form-urlencoded;charset=UTF-8");
                token = response.key2;

                lastResult = response.key2;
                int retCode;
                if (int.TryParse(response.key1, out retCode))
                {
                    Logger.Info("retCode: " + retCode, moduleName);
                    return retCode;
                }
                else
                {
                    Logger.Error(string.Format("Convert error key1={0}", response.key1), moduleName);
                    ErrorDispatcher(retCode);
                    return -1;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, moduleName);
                lastResult = ex.Message;
                return -1;
            }

        }

        /// <summary>
        /// 确认勾选信息api04jc
        /// </summary>
        public int TsQrhz()
        {
            // Same as Qrhz but against the TSQRGX URL: it keeps the trailing signature after the
            // last '*' for TsQrgx and puts the rest of key2 into lastResult.
            try
            {
                Logger.Info("Enter TsQrhz", moduleName);
                if (urlMaker == null)
                {
                    Logger.Warning("urlMaker is null", moduleName);
                    lastResult = ERROR_URL;
                    return -1;
                }

                if (string.IsNullOrWhiteSpace(taxCode) || string.IsNullOrWhiteSpace(token))
                {
                    Logger.Warning("taxCode or token is null or empty", moduleName);
                    lastResult = ERROR_TAXCODE_TOKEN;
                    return -1;
                }
                //获取LoginURL2
                string querymmURL = urlMaker.QUERYMMURL;
                //06表示认证结果统计通知（自定义）
                string type = "06";
                Logger.Info("Invoke QueryMM", moduleName);
                var querymm = QueryMM(querymmURL, type);


                string publickey = "";
                //自定义方法获取当前路径调用jase加脚本
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "zzsfpV1.0.js");
                string jsStr = File.ReadAllText(path);
                Logger.Info("path:" + path, moduleName);
                if (querymm.Item3 != null)
                    publickey = ExecuteScript(string.Format("{0}('{1}','{2}','{3}','{4}','{5}')", "ck", taxCode, querymm.Item2, "", querymm.Item3, token), jsStr);
                Logger.Info("publickey:" + publickey, moduleName);


                string qrgxURL = urlMaker.TSQRGXURL;
                Dictionary<string, string> qrgx = new Dictionary<string, string>
                    {
                        {"id", "queryqrhz"},
                        {"cert", taxCode},
                        {"token", token },
                        {"ymbb", GetBB()},


                        {"ts",querymm.Item2},
                        {"publickey", publickey},
                        {"_", CountNumber.Number.ToString()}
                    };

                Logger.Info("Invoke SendPostRequest", moduleName);
                response = HttpHelper.SendRequest(qrgxURL, null, qrgx, "POST", "application/x-www-form-urlencoded;charset=UTF-8");
                token = response.key3;

                string allresult = response.key2;
                var split = allresult.Split(new char[] { '*' });

                if (split.Length > 1)
                    signature = split[split.Length - 1];

                lastResult = allresult.Replace("*" + signature, "");

                int retCode;
                if (int.TryParse(response.key1, out retCode))
                {
                    Logger.Info("retCode: " + retCode, moduleName);
                    return retCode;
                }
                else
                {
                    Logger.Error(string.Format("Convert error key1={0}", response.key1), moduleName);
                    ErrorDispatcher(retCode);
                    return -1;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, moduleName);
                lastResult = ex.Message;
                return -1;
            }

        }

        /// <summary>
        /// 确认勾选信息api04jc
        /// </summary>
        public int TsQrgx()
        {
            // Commits with id commitqrxx and the signature left by TsQrhz (or Qrhz, since they
            // share the field) through the TSQRGX helper; urlMaker must already be set, because it
            // is read before the helper checks it.
            try
            {
                //获取LoginURL2
                string querymmURL = urlMaker.QUERYMMURL;
                //06表示认证结果统计通知（自定义）
                string type = "06";
                Logger.Info("Invoke QueryMM", moduleName);
                var querymm = QueryMM(querymmURL, type);

                string publickey = "";
                //自定义方法获取当前路径调用jase加脚本
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "zzsfpV1.0.js");
                string jsStr = File.ReadAllText(path);
                Logger.Info("path:" + path, moduleName);
                if (querymm.Item3 != null)
                    publickey = ExecuteScript(string.Format("{0}('{1}','{2}','{3}','{4}','{5}')", "ck", taxCode, querymm.Item2, "", querymm.Item3, token), jsStr);
                Logger.Info("publickey:" + publickey, moduleName);
                Dictionary<string, string> qr = new Dictionary<string, string>
                    {
                        {"id", "commitqrxx"},
                        {"cert", taxCode},
                        {"token", token},
                        {"signature", signature},
                        {"ymbb", GetBB()},
                        {"ts",querymm.Item2},
                        {"publickey", publickey},
                        {"_", CountNumber.Number.ToString()}
                    };
                return TsQrgx(qr);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, moduleName);
                lastResult = ex.Message;
                return -1;
            }
        }


        /// <summary>
        /// 确认或者查询
        /// </summary>
        private int TsQrgx(IDictionary<string, string> param)
        {
            // Same as the QRGX helper but posting to the TSQRGX URL: key3 becomes the token, key2
            // becomes lastResult, and the numeric code is returned unchanged.
            try
            {
                Logger.Info("Enter TsQrgx", moduleName);
                if (urlMaker == null)
                {
                    Logger.Warning("urlMaker is null", moduleName);
                    lastResult = ERROR_URL;
                    return -1;
                }

                if (string.IsNullOrWhiteSpace(taxCode) || string.IsNullOrWhiteSpace(token))
                {
                    Logger.Warning("taxCode or token is null or empty", moduleName);
                    lastResult = ERROR_TAXCODE_TOKEN;
                    return -1;
                }
                string qrgxURL = urlMaker.TSQRGXURL;

                Logger.Info("Invoke SendPostRequest", moduleName);
                response = HttpHelper.SendRequest(qrgxURL, null, param, "POST", "application/x-www-form-urlencoded;charset=UTF-8");

                token = response.key3;
                lastResult = response.key2;

                int retCode;
                if (int.TryParse(response.key1, out retCode))
                {
                    Logger.Info("retCode: " + retCode, moduleName);
                    return retCode;
                }
                else
                {
                    Logger.Error(string.Format("Convert error key1={0}", response.key1), moduleName);
                    ErrorDispatcher(retCode);
                    return -1;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, moduleName);
                lastResult = ex.Message;
                return -1;
            }
        }

        /// <summary>
        /// 统计明细查询_已认证
        /// </summary>
        public int Tstjmx(string tjyf)
        {
            // Posts a one-request statistics query for month tjyf with oper "cx" to the TSTJ URL.
            // Key2 becomes the token and key6 becomes lastResult. The numeric code is returned
            // unchanged, and a non-numeric code gives -1.
            try
            {
                Logger.Info("Enter Tstjmx", moduleName);
                if (urlMaker == null)
                {
                    Logger.Warning("urlMaker is null", moduleName);
                    lastResult = ERROR_URL;
                    return -1;
                }

                if (string.IsNullOrWhiteSpace(taxCode) || string.IsNullOrWhiteSpace(token))
                {
                    Logger.Warning("taxCode or token is null or empty", moduleName);
                    lastResult = ERROR_TAXCODE_TOKEN;
                    return -1;
                }
                //获取LoginURL2
                string querymmURL = urlMaker.QUERYMMURL;
                string type = "06";
                Logger.Info("Invoke QueryMM", moduleName);
                var querymm = QueryMM(querymmURL, type);


                string publickey = "";
                //自定义方法获取当前路径调用jase加脚本
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "zzsfpV1.0.js");
                string jsStr = File.ReadAllText(path);
                Logger.Info("path:" + path, moduleName);
                if (querymm.Item3 != null)
                    publickey = ExecuteScript(string.Format("{0}('{1}','{2}','{3}','{4}','{5}')", "ck", taxCode, querymm.Item2, "", querymm.Item3, token), jsStr);
                Logger.Info("publickey:" + publickey, moduleName);

                string tsqueryURL = urlMaker.TSTJURL;
                Logger.Info("queryURL:" + tsqueryURL, moduleName);
                 Dictionary<string, string> dktj = new Dictionary<string, string>
                    {
                        {"cert", taxCode},
                        {"token", token},
                        {"tjyf", tjyf},
                        {"oper", "cx" },
                        {"fpdm", ""},
                        {"fphm", ""},
                        {"xfsbh", ""},
                        {"qrrzrq_q", ""},
                        {"qrrzrq_z", ""},
                        {"aoData", "%5B%7B%22name%22%3A%22sEcho%22%2C%22value%22%3A1%7D%2C%7B%22name%22%3A%22iColumns%22%2C%22value%22%3A11%7D%2C%7B%22name%22%3A%22sColumns%22%2C%22value%22%3A%22%2C%2C%2C%2C%2C%2C%2C%2C%2C%2C%22%7D%2C%7B%22name%22%3A%22iDisplayStart%22%2C%22value%22%3A0%7D%2C%7B%22name%22%3A%22iDisplayLength%22%2C%22value%22%3A5000%7D%2C%7B%22name%22%3A%22mDataProp_0%22%2C%22value%22%3A0%7D%2C%7B%22name%22%3A%22mDataProp_1%22%2C%22value%22%3A1%7D%2C%7B%22name%22%3A%22mDataProp_2%22%2C%22value%22%3A2%7D%2C%7B%22name%22%3A%22mDataProp_3%22%2C%22value%22%3A3%7D%2C%7B%22name%22%3A%22mDataProp_4%22%2C%22value%22%3A4%7D%2C%7B%22name%22%3A%22mDataProp_5%22%2C%22value%22%3A5%7D%2C%7B%22name%22%3A%22mDataProp_6%22%2C%22value%22%3A6%7D%2C%7B%22name%22%3A%22mDataProp_7%22%2C%22value%22%3A7%7D%2C%7B%22name%22%3A%22mDataProp_8%22%2C%22value%22%3A8%7D%2C%7B%22name%22%3A%22mDataProp_9%22%2C%22value%22%3A9%7D%2C%7B%22name%22%3A%22mDataProp_10%22%2C%22value%22%3A10%7D%5D"},
                        {"ymbb", GetBB()},
                        {"ts",querymm.Item2},
                        {"publickey", publickey},
                        {"_", CountNumber.Number.ToString()}
                    };
                Logger.Info("Invoke SendGetRequest", moduleName);
                dataResponse = HttpHelper.SendDataRequest(tsqueryURL, null, dktj, "POST", "application/x-www-form-urlencoded;charset=UTF-8");

                token = dataResponse.key2;
                lastResult = dataResponse.key6;
                //Code: 200 Description: 操作成功
                //Code：999 Description：请求过于频繁，请稍后再试 
                //Code：21 Description：未登录
                int retCode;
                if (int.TryParse(dataResponse.key1, out retCode))
                {
                    Logger.Info("retCode: " + retCode, moduleName);
                    return retCode;
                }
                else
                {
                    Logger.Error(string.Format("Convert error key1={0}", dataResponse.key1), moduleName);
                    ErrorDispatcher(retCode);
                    return -1;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, moduleName);
                lastResult = ex.Message;
                return -1;
            }
        }

        /// <summary>
        /// 抵扣勾选结果获取。
        /// </summary>
        /// <param name="tjyf">抵扣统计月份。</param>
        /// <returns>0 无数据，-1 错误。</returns>
        public int DownloadTs(string tjyf)
        {
            // Downloads statistics for month tjyf: Tstjmx must return 1, then a HELLO post must
            // answer "01", then a second post is sent. It returns 0 in all these cases, including
            // success, and -1 only when an exception occurs, so the result cannot tell a download
            // from a skipped one.
            try
            {
                if (Tstjmx(tjyf)!=1) return 0;

                string tstjmx = GetLastResult();

                string downloadURL = urlMaker.DOWNLOADTS;
                //获取LoginURL2
                string querymmURL = urlMaker.QUERYMMURL;
                string type = "06";
                Logger.Info("Invoke QueryMM", moduleName);
                var querymm = QueryMM(querymmURL, type);


                string publickey = "";
                //自定义方法获取当前路径调用jase加脚本
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "zzsfpV1.0.js");
                string jsStr = File.ReadAllText(path);
                Logger.Info("path:" + path, moduleName);
                if (querymm.Item3 != null)
                    publickey = ExecuteScript(string.Format("{0}('{1}','{2}','{3}','{4}','{5}')", "ck", taxCode, querymm.Item2, "", querymm.Item3, token), jsStr);
                Logger.Info("publickey:" + publickey, moduleName);

                Dictionary<string, string> download = new Dictionary<string, string>
                    {
                        {"cert", taxCode},
                        {"type", "HELLO"},
                        {"token", token},
                        {"ymbb", GetBB()},
                        {"ts",querymm.Item2},
                        {"publickey", publickey},
                        {"_", CountNumber.Number.ToString()}
                    };
                Logger.Info("Invoke SendPostRequest", moduleName);
                response = HttpHelper.SendRequest(downloadURL, null, download, "POST", "application/x-www-form-urlencoded;charset=UTF-8");
                // Here the success code is the text "01", compared as a string, not 200.
                if (response.key1 != "01") return 0;
                // ts and publickey go in the URL query as raw text, so DOWNLOADTS_ALTER must end
                // where a parameter can start.
                string downloadURL2 = urlMaker.DOWNLOADTS_ALTER + "ymbb=" + GetBB() + "&ts=" + querymm.Item2 + "&publickey=" + publickey;

                // The current token is sent as randomKey as well as token.
                download = new Dictionary<string, string>
                    {
                        {"randomKey", token},
                        {"token", token}, 
                        {"tjyf", tjyf}, 
                        {"fpdm", ""},
                        {"fphm", ""},
                        {"qrrzrq_q", ""},
                        {"qrrzrq_z", ""},
                        {"xfsbh", ""},
                        {"cert", taxCode},
                        {"_", CountNumber.Number.ToString()}
                    };
                Logger.Info("Invoke SendPostRequest", moduleName);
                response = HttpHelper.SendRequest(downloadURL2, download, null, "POST",
                    "text/html, application/xhtml+xml, image/jxr, */*");
                return 0;
            }
            catch (Exception ex)
            {
                lastResult = ex.Message;
                return -1;
            }
        }

        /// <summary>
        /// 不抵扣勾选查询
        /// </summary>
        public int BdkGxcx(string fpdm = "", string fphm = "", string kprq_q = "", string kprq_z = "", string xfsbh = "", int glzt = 0, int gxzt = 0, int fplx = -1)
        {
			//分页查询
            int fycount = 0;
			// Non-deduction invoice query with the same 2000-row paging, 12321 partial result and
			// code handling as Gxcx, but it sends method fpquery to the BDKGXCX URL with 14-column
			// paging parameters. Rows keep columns 1 to Count-2, fields separated by commas and
			// rows by semicolons.
			int pageCounts = 2000;
            StringBuilder sb = new StringBuilder();
			int ret = 1;
			try
			{
				Logger.Info("Enter bdkGxcx", moduleName);
				if (urlMaker == null)
				{
					Logger.Warning("urlMaker is null", moduleName);
					lastResult = ERROR_URL;
					return -1;
				}

				if (string.IsNullOrWhiteSpace(taxCode) || string.IsNullOrWhiteSpace(token))
				{
					Logger.Warning("taxCode or token is null or empty", moduleName);
					lastResult = ERROR_TAXCODE_TOKEN;
					return -1;
				}

                //授权检查
                if (isCheck == 0)
                {
                    if (Checkzcm() != 0)
                    {
                        return -1;
                    }
                }

                string bdkGxcxURL = urlMaker.BDKGXCXURL; 
                string aodata = "%5B%7B%22name%22%3A%22sEcho%22%2C%22value%22%3A1%7D%2C%7B%22name%22%3A%22iColumns%22%2C%22value%22%3A14%7D%2C%7B%22name%22%3A%22sColumns%22%2C%22value%22%3A%22%2C%2C%2C%2C%2C%2C%2C%2C%2C%2C%2C%2C%2C%22%7D%2C%7B%22name%22%3A%22iDisplayStart%22%2C%22value%22%3A0%7D%2C%7B%22name%22%3A%22iDisplayLength%22%2C%22value%22%3A" + System.Convert.ToString(pageCounts) + "%7D%2C%7B%22name%22%3A%22mDataProp_0%22%2C%22value%22%3A0%7D%2C%7B%22name%22%3A%22mDataProp_1%22%2C%22value%22%3A1%7D%2C%7B%22name%22%3A%22mDataProp_2%22%2C%22value%22%3A2%7D%2C%7B%22name%22%3A%22mDataProp_3%22%2C%22value%22%3A3%7D%2C%7B%22name%22%3A%22mDataProp_4%22%2C%22value%22%3A4%7D%2C%7B%22name%22%3A%22mDataProp_5%22%2C%22value%22%3A5%7D%2C%7B%22name%22%3A%22mDataProp_6%22%2C%22value%22%3A6%7D%2C%7B%22name%22%3A%22mDataProp_7%22%2C%22value%22%3A7%7D%2C%7B%22name%22%3A%22mDataProp_8%22%2C%22value%22%3A8%7D%2C%7B%22name%22%3A%22mDataProp_9%22%2C%22value%22%3A9%7D%2C%7B%22name%22%3A%22mDataProp_10%22%2C%22value%22%3A10%7D%2C%7B%22name%22%3A%22mDataProp_11%22%2C%22value%22%3A11%7D%2C%7B%22name%22%3A%22mDataProp_12%22%2C%22value%22%3A12%7D%2C%7B%22name%22%3A%22mDataProp_13%22%2C%22value%22%3A13%7D%5D"; 
                Dictionary<string, string> gx = new Dictionary<string, string>
                    {
                        {"method", "fpquery"},
                        {"fpdm", fpdm},
                        {"fphm", fphm},
                        {"rq_q", kprq_q},
                        {"rq_z", kprq_z},
                        {"xfsbh", xfsbh},
                        {"rzzt", gxzt.ToString(CultureInfo.InvariantCulture)},
						{"glzt", glzt.ToString(CultureInfo.InvariantCulture)},
						{"fplx", fplx.ToString(CultureInfo.InvariantCulture)},
						{"cert", taxCode},
						{"token", token},
						{"ymbb", GetBB()},
						{"aoData", aodata},
						{"_", CountNumber.Number.ToString()}
					};

				Logger.Info("Invoke SendPostRequest", moduleName);
                Logger.Info("gxUrl:" + bdkGxcxURL, moduleName);
                dataResponse = HttpHelper.SendDataRequest(bdkGxcxURL, null, gx, "POST", "application/x-www-form-urlencoded;charset=UTF-8");

                foreach (var data in dataResponse.key3.aaData)
                {
                    for (int i = 1; i < data.Count - 1; i++)
                    {
                        sb.AppendFormat("{0},", data[i]);
                    }
                    sb.Remove(sb.Length - 1, 1);
                    sb.Append(";");
                }
                Logger.Info("totlaFP:" + dataResponse.key3.iTotalRecords, moduleName);
                // With 4500 records this gives 2 extra pages at start rows 2000 and 4000; with
                // 2000 or fewer, no extra page is requested.
                fycount = dataResponse.key3.iTotalRecords / pageCounts;
                Logger.Info("fycount:" + fycount, moduleName);
                if (dataResponse.key3.iTotalRecords > pageCounts)
                {
                    for (int page = 1; page <= fycount; page++)
                    {
                        string aodataA = "%5B%7B%22name%22%3A%22sEcho%22%2C%22value%22%3A" + System.Convert.ToString(2 * page + 1) + "%7D%2C%7B%22name%22%3A%22iColumns%22%2C%22value%22%3A14%7D%2C%7B%22name%22%3A%22sColumns%22%2C%22value%22%3A%22%2C%2C%2C%2C%2C%2C%2C%2C%2C%2C%2C%2C%2C%22%7D%2C%7B%22name%22%3A%22";
                        aodataA += "iDisplayStart%22%2C%22value%22%3A"+ System.Convert.ToString(pageCounts*page) + "%7D%2C%7B%22name%22%3A%22iDisplayLength%22%2C%22value%22%3A" + System.Convert.ToString(pageCounts) + "%7D%2C";
                        aodataA += "%7B%22name%22%3A%22mDataProp_0%22%2C%22value%22%3A0%7D%2C%7B%22name%22%3A%22mDataProp_1%22%2C%22value%22%3A1%7D%2C%7B%22name%22%3A%22mDataProp_2%22%2C%22value%22%3A2%7D%2C%7B%22name%22%3A%22mDataProp_3%22%2C%22value%22%3A3%7D%2C%7B%22name%22%3A%22mDataProp_4%22%2C%22value%22%3A4%7D%2C%7B%22name%22%3A%22mDataProp_5%22%2C%22value%22%3A5%7D%2C%7B%22name%22%3A%22mDataProp_6%22%2C%22value%22%3A6%7D%2C%7B%22name%22%3A%22mDataProp_7%22%2C%22value%22%3A7%7D%2C%7B%22name%22%3A%22mDataProp_8%22%2C%22value%22%3A8%7D%2C%7B%22name%22%3A%22mDataProp_9%22%2C%22value%22%3A9%7D%2C%7B%22name%22%3A%22mDataProp_10%22%2C%22value%22%3A10%7D%2C%7B%22name%22%3A%22mDataProp_11%22%2C%22value%22%3A11%7D%2C%7B%22name%22%3A%22mDataProp_12%22%2C%22value%22%3A12%7D%2C%7B%22name%22%3A%22mDataProp_13%22%2C%22value%22%3A13%7D%5D";
                        Logger.Info("aodata:" + aodataA, moduleName);
                        Dictionary<string, string> gxA = new Dictionary<string, string>
                    {
                        {"method", "fpquery"},
                        {"fpdm", fpdm},
                        {"fphm", fphm},
                        {"rq_q", kprq_q},
                        {"rq_z", kprq_z},
                        {"xfsbh", xfsbh},
                        {"rzzt", gxzt.ToString(CultureInfo.InvariantCulture)},
						{"glzt", glzt.ToString(CultureInfo.InvariantCulture)},
						{"fplx", fplx.ToString(CultureInfo.InvariantCulture)},
						{"cert", taxCode},
						{"token", token},
						{"ymbb", GetBB()},
						{"aoData", aodataA},
						{"_", CountNumber.Number.ToString()}
					};
                        Logger.Info("Invoke SendPostRequest", moduleName);
                        bdkGxcxURL = urlMaker.BDKGXCXURL;
                        Logger.Info("gxUrl:" + bdkGxcxURL, moduleName);
                        dataResponse = HttpHelper.SendDataRequest(bdkGxcxURL, null, gxA, "POST", "application/x-www-form-urlencoded;charset=UTF-8");
                        foreach (var data in dataResponse.key3.aaData)
                        {
                            for (int i = 1; i < data.Count - 1; i++)
                            {
                                sb.AppendFormat("{0},", data[i]);
                            }
                            sb.Remove(sb.Length - 1, 1);
                            sb.Append(";");
                        }
                        Logger.Info("page:" + page + " over", moduleName);
                    }
                }
			}
			catch (Exception ex)
			{
				Logger.Error(ex, moduleName);
				lastResult = ex.Message;
                if (fycount == 0)
                {
                    return -1;
                }
                else
                {
                    ret = 12321;
                }
			}
            if (sb.Length > 0)
                sb.Remove(sb.Length - 1, 1);
            lastResult = sb.ToString();

            Logger.Info(string.Format("retCode: {0}", dataResponse.key1), moduleName);
            token = dataResponse.key2;
            if (fycount == 0)
            {
                if (int.TryParse(dataResponse.key1, out ret))
                {
                    Logger.Info("retCode: " + ret, moduleName);
                    //Code: 200 Description: 操作成功
                    if (ret == 200)
                    {
                        ret = 1;
                    }
                }
                else
                {
                    Logger.Error(string.Format("Convert error key1={0}", dataResponse.key1), moduleName);
                    return -1;
                }
            }
            ErrorDispatcher(ret);
            return ret;
			
        }

        /// <summary>
        /// 不抵扣勾选提交。
        /// </summary>
        /// <param name="fpdm">The fpdm.</param>
        /// <param name="fphm">The fphm.</param>
        /// <param name="kprq">Yyyy-MM-dd格式，如2005-01-08</param>
        /// <param name="zt">The zt.</param>
        /// <param name="se">The se.</param>
        /// <returns>
        /// -10000：已锁定；
        /// -1：程序内部异常；
        /// 1：提交成功；    
        /// </returns>
        public int BdkGxtj(string fpdm, string fphm, string kprq, string zt, string se)
        {
            // Submits one non-deduction selection with the same key query (type "02"),
            // checkInvConf publickey and jm_md5 signing as Gxtj, but posts method bdkgxcommit to
            // the BDKGXTJ URL. Code 200 gives 1 when key3 is "wsd" and -10000 when it is "ysd";
            // any other numeric code, including 200 with another key3, is returned unchanged.
            try
            {
                Logger.Info("Enter BdkGxtj", moduleName);
                if (urlMaker == null)
                {
                    Logger.Warning("urlMaker is null", moduleName);
                    lastResult = ERROR_URL;
                    return -1;
                }

                if (string.IsNullOrWhiteSpace(taxCode) || string.IsNullOrWhiteSpace(token))
                {
                    Logger.Warning("taxCode or token is null or empty", moduleName);
                    lastResult = ERROR_TAXCODE_TOKEN;
                    return -1;
                }

                //授权检查
                if (isCheck == 0)
                {
                    if (Checkzcm() != 0)
                    {
                        return -1;
                    }
                }

                //提交前先获取LoginURL2
                string querymmURL = urlMaker.QUERYMMURL;
                string type = "02";
                Logger.Info("Invoke QueryMM", moduleName);
                var querymm = QueryMM(querymmURL, type);


                string publickey = "";
                //自定义方法获取当前路径调用jase加脚本
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "zzsfpV1.0.js");
                string jsStr = File.ReadAllText(path);
                if (querymm.Item3 != null)
                    publickey = ExecuteScript(string.Format("{0}('{1}','{2}','{3}','{4}','{5}')", "checkInvConf", taxCode, token, querymm.Item2, "", querymm.Item3), jsStr);
                Logger.Info("publickey:" + publickey, moduleName);

                // The tax amount se is sent but is not part of the signed text: only code, number,
                // date and state, joined with no separator.
                string forsignstr = fpdm + fphm + kprq + zt;
                string sign = ExecuteScript(string.Format("{0}('{1}')", "jm_md5", forsignstr), jsStr);

                string bdkgxtjURL = urlMaker.BDKGXTJURL;
                Dictionary<string, string> gxtj = new Dictionary<string, string>
                    {
                        {"method", "bdkgxcommit"},
                        {"fphm", fphm},
                        {"fpdm", fpdm},
                        {"kprq", kprq},
                        {"zt", zt},
                        {"se", se},
                        {"cert", taxCode},
                        {"token", token},
                        {"ymbb", GetBB()},
                        {"ts",querymm.Item2 },
                        {"publickey", publickey },
                        {"sign", sign },
                        {"_", CountNumber.Number.ToString()}
                    };

                Logger.Info("Invoke SendPostRequest", moduleName);
                response = HttpHelper.SendRequest(bdkgxtjURL, null, gxtj, "POST", "application/x-www-form-urlencoded;charset=UTF-8");
                token = response.key2;

                int retCode = -1;
                // Key2 of the reply already became the token before this parse, even when the code
                // fails to parse.
                if (int.TryParse(response.key1, out retCode))
                {
                    Logger.Info("retCode: " + retCode, moduleName);

                    //Code: 200 Description: 操作成功
                    if (retCode == 200 && response.key3 == "wsd")
                    {
                        retCode = 1;
                    }
                    if (retCode == 200 && response.key3 == "ysd")  //已锁定
                    {
                        retCode = -10000;
                    }
                }
                else
                {
                    Logger.Error(string.Format("Convert error key1={0}", response.key1), moduleName);
                    retCode = -1;
                }
                // 1 leaves lastResult unchanged, -10000 sets the locked message, and every other
                // code, including a raw 200, gets the generic system-error text.
                ErrorDispatcher(retCode);
                return retCode;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, moduleName);
                lastResult = ex.Message;
                return -1;
            }
        }
    }
}
