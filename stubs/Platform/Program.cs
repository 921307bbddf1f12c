// Stand-in for the tax authority's invoice-selection platform, which these machines cannot reach.
// A small Kestrel server on http://127.0.0.1:PORT holding taxpayers and invoices in memory, loaded
// from platform.json beside it (or the file named by the second argument). It answers each URL of
// FPDKLib's URLMaker in the keys FPDKHelper reads, and computes every answer from its state and the
// request: the key's login handshake, a fresh token in each answer, selections, confirmations and
// statistics signed with the key.
//   dotnet run --project stubs/Platform -- 8080 [data.json]
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace Platform
{
    public class Program
    {
        public static void Main(string[] args)
        {
            WebApplication app = Start(int.Parse(args[0]), args.Length > 1 ? args[1] : null);
            Console.WriteLine("Platform listening on " + app.Urls.First());
            app.WaitForShutdown();
        }

        /// <summary>Starts the platform; port 0 takes a free port (see the app's Urls).</summary>
        public static WebApplication Start(int port, string dataFile = null)
        {
            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls("http://127.0.0.1:" + port);
            WebApplication app = builder.Build();
            var platform = new TaxPlatform(dataFile ?? Path.Combine(AppContext.BaseDirectory, "platform.json"));
            app.Run(platform.HandleAsync);
            app.Start();
            return app;
        }
    }

    public class Invoice
    {
        public string fpdm, fphm, kprq, xfsbh, xfmc, fplx = "01", fpzt = "0", glzt = "0";
        public decimal je, se, yxse;
        /// <summary>What the invoice is selected for: "" none, "dk" deduction, "bdk" non-deduction, "ts" export rebate.</summary>
        public string gx = "";
        /// <summary>The tax period it was selected in, and whether that selection is confirmed.</summary>
        public string ssq = "", gxrq = "";
        public bool qr;
    }

    public class Taxpayer
    {
        public string nsrsbh, nsrmc, password, mail, tel, addr, zipcode, ssq;
        /// <summary>Months whose deduction statistics are confirmed and signed.</summary>
        public List<string> signed = new List<string>();
        public List<Invoice> invoices = new List<Invoice>();

        internal HashSet<string> applied = new HashSet<string>();
        internal List<string> modifications = new List<string>();
        internal string token, previousToken, randomKey, qrsbRandom;
        /// <summary>The invoices of the file that randomKey fetches.</summary>
        internal List<Invoice> download = new List<Invoice>();
        /// <summary>The last summary signature handed out, by purpose ("dk" or "ts").</summary>
        internal Dictionary<string, string> summarySignatures = new Dictionary<string, string>();
        internal bool locked;
        internal X509Certificate2 keyCertificate;

        internal bool Applied(string month) => applied.Contains(month) || signed.Contains(month);
    }

    public class PlatformData
    {
        public string version;
        public List<Taxpayer> taxpayers;
    }

    public class TaxPlatform
    {
        private delegate Dictionary<string, object> Operation(Taxpayer tp, Dictionary<string, string> p);

        /// <summary>An operation on a session: the key its fresh token goes in (none where the caller reads none), and whether it answers a table.</summary>
        private record SessionOperation(string TokenKey, bool Table, Operation Run);

        private readonly PlatformData data;
        private readonly Dictionary<string, SessionOperation> operations;
        private readonly Dictionary<string, (string serverHello, X509Certificate2 cert)> hellos = new();
        private readonly Dictionary<string, (string ts, string funType, string token)> issuedTs = new();
        private readonly byte[] secret = RandomNumberGenerator.GetBytes(32);

        public TaxPlatform(string dataFile)
        {
            data = JsonSerializer.Deserialize<PlatformData>(System.IO.File.ReadAllText(dataFile), new JsonSerializerOptions { IncludeFields = true });
            operations = new Dictionary<string, SessionOperation>
            {
                ["/quit"] = new(null, false, Quit),
                ["/nsrcx"] = new("key3", false, Nsrcx),
                ["/fpcx:xgbz"] = new("key3", false, Nsrtj),
                ["/sbqrxxcx"] = new("key4", false, Sbqrxxcx),
                ["/fpcx"] = new("key2", true, Fpcx),
                ["/fpgx"] = new("key2", false, Fpgx),
                ["/hqssq"] = new("key2", false, (tp, p) => Answer("200", null, tp.ssq)),
                ["/qrgycx:qrgycx"] = new("key4", false, Qrgycx),
                ["/qrgycx:querylsqrxx"] = new("key3", false, (tp, p) => Answer("200", Summary(tp, "dk", p["ssq"], true))),
                ["/gxcx:dkgxquery"] = new("key2", true, (tp, p) => Table("200", Selectable(tp, p, "dk", "rzzt").Select(i => Row(i, i.xfmc, Money(i.yxse), Flag(i.gx == "dk"), i.fpzt, i.fplx, i.glzt, i.gxrq, i.ssq)), p)),
                ["/gxtj:dkgxcommit"] = new("key2", false, Gxtj),
                ["/bdkgxcx:fpquery"] = new("key2", true, (tp, p) => Table("200", Selectable(tp, p, "bdk", "rzzt").Select(i => Row(i, i.xfmc, Flag(i.gx == "bdk"), i.fpzt, i.fplx, i.glzt, i.gxrq, i.ssq)), p)),
                ["/bdkgxtj:bdkgxcommit"] = new("key2", false, BdkGxtj),
                ["/tsgxcx"] = new("key2", true, (tp, p) => Table("1", Selectable(tp, p, "ts", "gxzt").Where(i => Matches(p, "qrzt", Flag(i.qr))).Select(i => Row(i, i.xfmc, Flag(i.gx == "ts"), Flag(i.qr), i.fpzt, i.fplx)), p)),
                ["/tsgx"] = new("key2", false, TsGxtj),
                ["/fpgx:queryqrxx"] = new("key3", false, Qrxx),
                ["/qrgx:queryqrxx"] = new("key3", false, Qrxx),
                ["/qrgx:queryqrjg"] = new("key2", true, (tp, p) => Table("200", Period(tp, "dk", tp.ssq).Where(i => Flag(i.qr) == p["qrzt"]).Select(i => Row(i, Money(i.yxse), i.gxrq)), p)),
                ["/qrgx:queryqrhz"] = new("key3", false, (tp, p) => Qrhz(tp, "dk")),
                ["/qrgx:commitqrxx"] = new("key3", false, (tp, p) => Commit(tp, p, "dk")),
                ["/qrgx:querysbzt"] = new("key3", false, (tp, p) => Answer("200", string.Join("=", tp.ssq, Period(tp, "dk", tp.ssq).Count(i => i.qr), Flag(tp.Applied(tp.ssq)), Flag(tp.signed.Contains(tp.ssq)), Flag(tp.locked)))),
                ["/qrgx:rollback"] = new("key3", false, Rollback),
                ["/qrgx:htssq"] = new("key3", false, (tp, p) => { tp.locked = true; return Answer("200", tp.ssq); }),
                ["/tsqrgx:queryqrhz"] = new("key3", false, (tp, p) => Qrhz(tp, "ts")),
                ["/tsqrgx:commitqrxx"] = new("key3", false, (tp, p) => Commit(tp, p, "ts")),
                ["/tstj"] = new("key2", true, Tstj),
                ["/dktj:dktj"] = new("key2", false, (tp, p) => Dktj(tp, tp.ssq)),
                ["/dktj:wqdktj"] = new("key2", false, (tp, p) => Dktj(tp, p["tjyf"])),
                ["/dktj:dkmx"] = new("key2", true, (tp, p) => Table("200", Period(tp, "dk", p["tjyf"]).Select(i => new[] { i.fpdm, i.fphm, i.kprq, i.xfsbh, i.xfmc, Money(i.je), Money(i.se), Money(i.yxse), i.gxrq, i.ssq }), p)),
                ["/dkrzsb:sqscdktjbb"] = new("key2", false, Sqtj),
                ["/dkrzsb:qxsb"] = new("key2", false, Cxtj),
                ["/dkrzsb:qrsb"] = new(null, false, Qrsb),
                ["/download"] = new("key3", false, Download),
                ["/download/file"] = new(null, false, (tp, p) => File(p["randomKey"] == tp.randomKey, tp.download)),
                ["/downloadtjsj"] = new(null, false, (tp, p) => Answer("200")),
                ["/downloadtjsj:dkfpmxxzsl"] = new(null, false, (tp, p) => Answer("200", null, Period(tp, "dk", p["tjyf"]).Any() ? "0" : "1")),
                ["/downloadtjsj/file"] = new(null, false, (tp, p) => File(p["randomKey"] == "0", Period(tp, "dk", p["tjyf"]))),
                ["/downloadts"] = new(null, false, (tp, p) => Answer(tp.invoices.Any(i => i.gx == "ts" && i.qr) ? "01" : "00")),
                ["/downloadts/file"] = new(null, false, (tp, p) => File(p["randomKey"] == tp.token, Period(tp, "ts", p["tjyf"]).Where(i => i.qr))),
            };
        }

        public async Task HandleAsync(HttpContext context)
        {
            var p = new Dictionary<string, string>();
            foreach (var q in context.Request.Query)
            {
                p[q.Key] = q.Value.ToString();
            }
            if (context.Request.HasFormContentType)
            {
                foreach (var f in await context.Request.ReadFormAsync())
                {
                    p[f.Key] = f.Value.ToString();
                }
            }

            string path = context.Request.Path.Value;
            if (path == "/js/cookies.js")
            {
                await context.Response.WriteAsync("var jsVersion = \"" + data.version + "\";\n");
                return;
            }

            Dictionary<string, object> answer;
            lock (this)
            {
                answer = Handle(path, p);
            }
            await context.Response.WriteAsJsonAsync(answer);
        }

        private Dictionary<string, object> Handle(string path, Dictionary<string, string> p)
        {
            string op = path + (p.TryGetValue("id", out string id) || p.TryGetValue("method", out id) ? ":" + id : p.ContainsKey("xgbz") ? ":xgbz" : "");
            if (path == "/login")
            {
                return p.GetValueOrDefault("type") == "CLIENT-HELLO" ? ClientHello(p) : ClientAuth(p);
            }
            if (path == "/querymm")
            {
                string ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
                issuedTs[p["cert"]] = (ts, p["funType"], data.taxpayers.FirstOrDefault(t => t.nsrsbh == p["cert"])?.token);
                return new Dictionary<string, object> { ["ts"] = ts, ["page"] = data.version };
            }
            if (!operations.TryGetValue(op, out SessionOperation operation))
            {
                return Answer("0", "未知请求：" + op);
            }

            string cert = p.GetValueOrDefault("cert") ?? p.GetValueOrDefault("key1");
            string token = p.GetValueOrDefault("token") ?? p.GetValueOrDefault("key2");
            Taxpayer tp = data.taxpayers.FirstOrDefault(t => t.nsrsbh == cert);
            // A query's further pages come with the token its first page was asked with.
            bool nextPage = operation.Table && tp != null && tp.previousToken != null && token == tp.previousToken && Window(p).start > 0;
            Dictionary<string, object> answer;
            if (tp == null || tp.token == null || (token != tp.token && !nextPage))
            {
                answer = Answer("9", "会话超时，请重新登录！");
            }
            else
            {
                answer = p.ContainsKey("publickey") && !PublicKeyMatches(tp, p) ? Answer("0", "校验失败") : operation.Run(tp, p);
                if (operation.TokenKey != null)
                {
                    if (!nextPage)
                    {
                        tp.previousToken = tp.token;
                        tp.token = RandomHex(16);
                    }
                    answer[operation.TokenKey] = tp.token;
                }
            }
            if (operation.Table && !answer.ContainsKey("key3"))
            {
                answer["key3"] = new { aaData = new List<string[]>(), iTotalRecords = 0 };
            }
            return answer;
        }

        private Dictionary<string, object> ClientHello(Dictionary<string, string> p)
        {
            X509Certificate2 cert;
            try
            {
                cert = X509CertificateLoader.LoadCertificate(Convert.FromHexString(p["clientHello"]));
            }
            catch (Exception)
            {
                return Answer("0", "客户端认证请求无效");
            }
            string serverRandom = RandomHex(16), serverHello = Convert.ToBase64String(RandomNumberGenerator.GetBytes(256));
            hellos[serverRandom] = (serverHello, cert);
            return Answer("1", serverHello, serverRandom);
        }

        private Dictionary<string, object> ClientAuth(Dictionary<string, string> p)
        {
            string cert = p["cert"];
            if (!hellos.Remove(p["serverRandom"], out var hello))
            {
                return Answer("0", "握手已失效，请重新登录");
            }
            if (!KeySigned(hello.cert, hello.serverHello, FromHex(p["clientAuthCode"])))
            {
                return Answer("0", "客户端认证失败");
            }
            if (!issuedTs.TryGetValue(cert, out var issued) || issued.ts != p["ts"] || p["publickey"] != Md5(cert + issued.ts + data.version + p["serverRandom"]))
            {
                return Answer("0", "校验失败");
            }
            Taxpayer tp = data.taxpayers.FirstOrDefault(t => t.nsrsbh == cert);
            if (tp == null)
            {
                return Answer("2", null, cert);
            }
            if (p["password"] != tp.password)
            {
                return Answer("4");
            }
            tp.token = RandomHex(16);
            tp.previousToken = null;
            tp.keyCertificate = hello.cert;
            return Answer("3", tp.token, Uri.EscapeDataString("欢迎，" + tp.nsrmc), tp.ssq);
        }

        /// <summary>publickey is jm_md5 of the fields the page script joins for the ts last issued to this taxpayer, with the token current when it was issued.</summary>
        private bool PublicKeyMatches(Taxpayer tp, Dictionary<string, string> p)
        {
            if (!issuedTs.TryGetValue(tp.nsrsbh, out var issued) || issued.ts != p.GetValueOrDefault("ts"))
            {
                return false;
            }
            string fields = issued.funType == "02" ? tp.nsrsbh + issued.token + issued.ts + data.version : tp.nsrsbh + issued.ts + data.version + issued.token;
            return p["publickey"] == Md5(fields);
        }

        private Dictionary<string, object> Quit(Taxpayer tp, Dictionary<string, string> p)
        {
            tp.token = tp.previousToken = null;
            return Answer("200");
        }

        private Dictionary<string, object> Nsrcx(Taxpayer tp, Dictionary<string, string> p)
        {
            return Answer("200", string.Join("=", tp.nsrsbh, tp.nsrmc, tp.mail, tp.tel, tp.addr, tp.zipcode));
        }

        /// <summary>Taxpayer update: name and address come escaped once more than the form undoes.</summary>
        private Dictionary<string, object> Nsrtj(Taxpayer tp, Dictionary<string, string> p)
        {
            string password = p.GetValueOrDefault("password") ?? "";
            if (p.GetValueOrDefault("qybz") == "1" && (password.Length <= 6 || password.IndexOfAny(new[] { '\'', '"' }) >= 0))
            {
                return Answer("0", "口令需大于6位且不得包含'、\"等字符");
            }
            var changed = new List<string>();
            void Set(string field, string value, Action<string> assign)
            {
                if (!string.IsNullOrEmpty(value))
                {
                    assign(value);
                    changed.Add(field);
                }
            }
            Set("name", Uri.UnescapeDataString(p.GetValueOrDefault("name") ?? ""), v => tp.nsrmc = v);
            Set("mail", p.GetValueOrDefault("mail"), v => tp.mail = v);
            Set("tel", p.GetValueOrDefault("tel"), v => tp.tel = v);
            Set("addr", Uri.UnescapeDataString(p.GetValueOrDefault("addr") ?? ""), v => tp.addr = v);
            Set("zipcode", p.GetValueOrDefault("zipcode"), v => tp.zipcode = v);
            Set("password", p.GetValueOrDefault("qybz") == "1" ? password : null, v => tp.password = v);
            tp.modifications.Add(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "=" + string.Join(",", changed));
            return Answer("200", "修改成功：" + string.Join(",", changed));
        }

        private Dictionary<string, object> Sbqrxxcx(Taxpayer tp, Dictionary<string, string> p)
        {
            return Answer("200", string.Join(";", tp.modifications), tp.modifications.Count.ToString());
        }

        private Dictionary<string, object> Fpcx(Taxpayer tp, Dictionary<string, string> p)
        {
            var found = tp.invoices.Where(i => Within(i.kprq, p.GetValueOrDefault("kprq_q"), p.GetValueOrDefault("kprq_z")) && Matches(p, "fpdm", i.fpdm) && Matches(p, "fphm", i.fphm));
            return Table("200", found.Select(i => Row(i, i.xfmc, i.fpzt, i.glzt)), p);
        }

        private Dictionary<string, object> Fpgx(Taxpayer tp, Dictionary<string, string> p)
        {
            Invoice invoice = Find(tp, p);
            if (invoice == null)
            {
                return Answer("0");
            }
            invoice.glzt = p["zt"];
            return Answer("200");
        }

        private Dictionary<string, object> Qrgycx(Taxpayer tp, Dictionary<string, string> p)
        {
            var months = tp.invoices.Where(i => i.gx == "dk" && i.ssq != "").Select(i => i.ssq).Concat(tp.signed).Append(tp.ssq).Where(m => !string.IsNullOrEmpty(m)).Distinct().OrderBy(m => m).ToList();
            string list = string.Join(";", months.Select(m => string.Join("=", m, "1", Period(tp, "dk", m).Count(), Flag(tp.Applied(m)), Flag(tp.signed.Contains(m)))));
            return Answer("200", null, list, null, months.LastOrDefault());
        }

        /// <summary>Prepares the file the request asks for: the invoices issued in kprq_q..kprq_z, or with hxzt 1 those selected in hxrq_q..hxrq_z, of the seller given.</summary>
        private Dictionary<string, object> Download(Taxpayer tp, Dictionary<string, string> p)
        {
            bool selected = p["hxzt"].Trim('(', '\'', ')') == "1";
            tp.download = tp.invoices.Where(i => (selected ? Within(i.gxrq, p["hxrq_q"], p["hxrq_z"]) : Within(i.kprq, p["kprq_q"], p["kprq_z"])) && Matches(p, "xfsbh", i.xfsbh)).ToList();
            return Answer("1", tp.randomKey = RandomHex(8));
        }

        private Dictionary<string, object> Gxtj(Taxpayer tp, Dictionary<string, string> p)
        {
            if (p.GetValueOrDefault("sign") != Md5(p["fpdm"] + p["fphm"] + p["kprq"] + p["zt"] + p["yxse"]))
            {
                return Answer("0", "签名校验失败");
            }
            if (Locked(tp))
            {
                return Answer("n4100004");
            }
            Invoice invoice = Select(tp, p, "dk");
            if (invoice == null)
            {
                return Answer("0");
            }
            invoice.yxse = p["zt"] == "1" ? decimal.Parse(p["yxse"]) : 0;
            return Answer("200");
        }

        private Dictionary<string, object> BdkGxtj(Taxpayer tp, Dictionary<string, string> p)
        {
            if (p.GetValueOrDefault("sign") != Md5(p["fpdm"] + p["fphm"] + p["kprq"] + p["zt"]))
            {
                return Answer("0", "签名校验失败");
            }
            if (Locked(tp))
            {
                return Answer("200", null, "ysd");
            }
            return Select(tp, p, "bdk") == null ? Answer("0") : Answer("200", null, "wsd");
        }

        private Dictionary<string, object> TsGxtj(Taxpayer tp, Dictionary<string, string> p)
        {
            return Select(tp, p, "ts") == null ? Answer("0") : Answer("200");
        }

        private Dictionary<string, object> Qrxx(Taxpayer tp, Dictionary<string, string> p)
        {
            string month = p.GetValueOrDefault("ssq") ?? tp.ssq;
            var selected = Period(tp, "dk", month);
            return Answer("1", string.Join("=", month, selected.Count(), selected.Count(i => i.qr)));
        }

        /// <summary>The selection's summary, signed by the platform; the commit must bring that signature back.</summary>
        private Dictionary<string, object> Qrhz(Taxpayer tp, string purpose)
        {
            string summary = Summary(tp, purpose, tp.ssq, false);
            string signature = Convert.ToHexString(HMACSHA256.HashData(secret, Encoding.UTF8.GetBytes(tp.nsrsbh + summary)));
            tp.summarySignatures[purpose] = signature;
            return Answer("200", summary + "*" + signature);
        }

        private Dictionary<string, object> Commit(Taxpayer tp, Dictionary<string, string> p, string purpose)
        {
            string expected = tp.summarySignatures.GetValueOrDefault(purpose);
            if (expected == null || p.GetValueOrDefault("signature") != expected)
            {
                return Answer("0", "汇总签名不符，请重新汇总");
            }
            var selected = Period(tp, purpose, tp.ssq).ToList();
            selected.ForEach(i => i.qr = true);
            return Answer("200", "确认成功，共" + selected.Count + "份");
        }

        private Dictionary<string, object> Rollback(Taxpayer tp, Dictionary<string, string> p)
        {
            if (tp.Applied(tp.ssq))
            {
                return Answer("0", "已申请统计，不能回退");
            }
            var confirmed = Period(tp, "dk", tp.ssq).Where(i => i.qr).ToList();
            confirmed.ForEach(i => i.qr = false);
            return Answer("200", confirmed.Count.ToString());
        }

        private Dictionary<string, object> Tstj(Taxpayer tp, Dictionary<string, string> p)
        {
            var confirmed = Period(tp, "ts", p["tjyf"]).Where(i => i.qr);
            Dictionary<string, object> answer = Table("1", confirmed.Select(i => Row(i, i.xfmc)), p);
            answer["key6"] = Summary(tp, "ts", p["tjyf"], true);
            return answer;
        }

        /// <summary>The deduction statistics of a month: key3 is 22 with nothing selected, 20 once applied, 21 before.</summary>
        private Dictionary<string, object> Dktj(Taxpayer tp, string month)
        {
            var selected = Period(tp, "dk", month).ToList();
            string state = selected.Count == 0 ? "22" : tp.Applied(month) ? "20" : "21";
            string display = string.Format("统计月份：{0}，份数：{1}，金额：{2}，税额：{3}，有效税额：{4}", month, selected.Count, Money(selected.Sum(i => i.je)), Money(selected.Sum(i => i.se)), Money(selected.Sum(i => i.yxse)));
            var answer = Answer("200", null, state, display);
            answer["key9"] = Statistics(tp, month);
            answer["key10"] = month;
            return answer;
        }

        private Dictionary<string, object> Sqtj(Taxpayer tp, Dictionary<string, string> p)
        {
            string month = p["tjyf"];
            if (p.GetValueOrDefault("sign") != Md5(month) || month != tp.ssq)
            {
                return Answer("0", "签名校验失败");
            }
            if (!Period(tp, "dk", month).Any())
            {
                return Answer("0", "没有可统计的发票");
            }
            tp.applied.Add(month);
            return Answer("200", null, Statistics(tp, month));
        }

        private Dictionary<string, object> Cxtj(Taxpayer tp, Dictionary<string, string> p)
        {
            string month = p["tjyf"];
            if (p.GetValueOrDefault("sign") != Md5(month) || tp.signed.Contains(month))
            {
                return Answer("0", "已确认签名或签名校验失败，不能撤销");
            }
            tp.applied.Remove(month);
            return Answer("200");
        }

        /// <summary>
        /// Confirms the applied statistics: rtype 0 hands out a random, rtype 1 brings the statistics
        /// signed with the key (over the statistics and that random) and closes the month.
        /// </summary>
        private Dictionary<string, object> Qrsb(Taxpayer tp, Dictionary<string, string> p)
        {
            string month = p["tjyf"];
            if (month != tp.ssq || !tp.applied.Contains(month) || tp.signed.Contains(month))
            {
                return Answer("0", "当期未申请统计或已确认");
            }
            if (p["rtype"] == "0")
            {
                if (p.GetValueOrDefault("sign") != Md5(month + "0"))
                {
                    return Answer("0", "签名校验失败");
                }
                return Answer("200", tp.qrsbRandom = RandomHex(16));
            }
            string tjsjsign = p.GetValueOrDefault("tjsjsign") ?? "", tjsjstr = p.GetValueOrDefault("tjsjstr") ?? "";
            if (p.GetValueOrDefault("sign") != Md5(month + tjsjsign + "1" + tjsjstr) || tjsjstr != Statistics(tp, month) || tp.qrsbRandom == null)
            {
                return Answer("0", "签名校验失败");
            }
            byte[] signature;
            try
            {
                signature = Convert.FromBase64String(tjsjsign);
            }
            catch (FormatException)
            {
                return Answer("0", "统计签名无效");
            }
            if (!KeySigned(tp.keyCertificate, tjsjstr + tp.qrsbRandom, signature))
            {
                return Answer("0", "统计签名无效");
            }
            tp.signed.Add(month);
            tp.qrsbRandom = null;
            return Answer("200", null, month + "统计已确认签名：" + tjsjstr);
        }

        private static bool KeySigned(X509Certificate2 cert, string data, byte[] signature)
        {
            using RSA rsa = cert?.GetRSAPublicKey();
            return rsa != null && signature != null && rsa.VerifyData(Encoding.UTF8.GetBytes(data), signature, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
        }

        private static bool Locked(Taxpayer tp) => tp.locked || tp.Applied(tp.ssq);

        private static Invoice Find(Taxpayer tp, Dictionary<string, string> p) => tp.invoices.FirstOrDefault(i => i.fpdm == p["fpdm"] && i.fphm == p["fphm"]);

        /// <summary>Selects (zt 1) or releases (zt 0) an invoice of the open period for one purpose.</summary>
        private static Invoice Select(Taxpayer tp, Dictionary<string, string> p, string purpose)
        {
            Invoice invoice = Find(tp, p);
            if (invoice == null || invoice.kprq != p["kprq"] || invoice.qr || (invoice.gx != "" && invoice.gx != purpose))
            {
                return null;
            }
            bool select = p["zt"] == "1";
            invoice.gx = select ? purpose : "";
            invoice.ssq = select ? tp.ssq : "";
            invoice.gxrq = select ? DateTime.Now.ToString("yyyy-MM-dd") : "";
            return invoice;
        }

        /// <summary>The open period's invoices for a selection query, filtered by the fields sent.</summary>
        private static IEnumerable<Invoice> Selectable(Taxpayer tp, Dictionary<string, string> p, string purpose, string stateField)
        {
            return tp.invoices.Where(i => (i.ssq == "" || i.ssq == tp.ssq)
                && Matches(p, stateField, i.gx == purpose ? "1" : i.gx == "" ? "0" : "other")
                && Matches(p, "fpdm", i.fpdm) && Matches(p, "fphm", i.fphm) && Matches(p, "xfsbh", i.xfsbh)
                && Matches(p, "glzt", i.glzt) && Matches(p, "fpzt", i.fpzt) && Matches(p, "fplx", i.fplx)
                && Within(i.kprq, p.GetValueOrDefault("rq_q"), p.GetValueOrDefault("rq_z")));
        }

        private static IEnumerable<Invoice> Period(Taxpayer tp, string purpose, string month) => tp.invoices.Where(i => i.gx == purpose && i.ssq == month);

        private static string Statistics(Taxpayer tp, string month)
        {
            var selected = Period(tp, "dk", month).ToList();
            return string.Join(",", month, selected.Count, Money(selected.Sum(i => i.je)), Money(selected.Sum(i => i.se)), Money(selected.Sum(i => i.yxse)));
        }

        private static string Summary(Taxpayer tp, string purpose, string month, bool confirmedOnly)
        {
            var selected = Period(tp, purpose, month).Where(i => i.qr || !confirmedOnly).ToList();
            return string.Join("=", month, selected.Count, Money(selected.Sum(i => i.je)), Money(selected.Sum(i => i.se)));
        }

        private static Dictionary<string, object> File(bool allowed, IEnumerable<Invoice> invoices)
        {
            return allowed ? Answer("200", string.Join("\n", invoices.Select(i => string.Join(",", i.fpdm, i.fphm, i.kprq, i.xfsbh, Money(i.je), Money(i.se))))) : Answer("0", "下载凭据无效");
        }

        /// <summary>A table row: the invoice's number, date, seller and amounts, then the given columns.</summary>
        private static string[] Row(Invoice i, params string[] more) => new[] { i.fpdm, i.fphm, i.kprq, i.xfsbh, Money(i.je), Money(i.se) }.Concat(more).ToArray();

        /// <summary>The page of rows, each numbered, that aoData's iDisplayStart and iDisplayLength ask for.</summary>
        private static Dictionary<string, object> Table(string code, IEnumerable<string[]> rows, Dictionary<string, string> p)
        {
            var all = rows.ToList();
            (int start, int length) = Window(p);
            var answer = Answer(code);
            answer["key3"] = new { aaData = all.Skip(start).Take(length).Select((row, n) => row.Prepend((start + n + 1).ToString()).ToArray()), iTotalRecords = all.Count };
            return answer;
        }

        /// <summary>aoData's iDisplayStart and iDisplayLength; without aoData, every row.</summary>
        private static (int start, int length) Window(Dictionary<string, string> p)
        {
            int start = 0, length = int.MaxValue;
            if (p.TryGetValue("aoData", out string aoData))
            {
                foreach (JsonElement field in JsonDocument.Parse(aoData).RootElement.EnumerateArray())
                {
                    string name = field.GetProperty("name").GetString();
                    if (name == "iDisplayStart" || name == "iDisplayLength")
                    {
                        int value = int.Parse(field.GetProperty("value").ToString());
                        start = name == "iDisplayStart" ? value : start;
                        length = name == "iDisplayLength" ? value : length;
                    }
                }
            }
            return (start, length);
        }

        private static bool Matches(Dictionary<string, string> p, string field, string value)
        {
            string wanted = p.GetValueOrDefault(field);
            return string.IsNullOrEmpty(wanted) || wanted == "-1" || wanted == value;
        }

        private static bool Within(string date, string from, string to) => (string.IsNullOrEmpty(from) || string.CompareOrdinal(date, from) >= 0) && (string.IsNullOrEmpty(to) || string.CompareOrdinal(date, to) <= 0);

        private static string Flag(bool value) => value ? "1" : "0";

        private static string Money(decimal value) => value.ToString("0.00");

        private static string RandomHex(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes));

        private static byte[] FromHex(string hex)
        {
            try
            {
                return Convert.FromHexString(hex ?? "");
            }
            catch (FormatException)
            {
                return null;
            }
        }

        private static string Md5(string s) => Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(s)));

        private static Dictionary<string, object> Answer(string code, string key2 = null, string key3 = null, string key4 = null, string key5 = null)
        {
            var answer = new Dictionary<string, object> { ["key1"] = code };
            foreach (var (key, value) in new[] { ("key2", key2), ("key3", key3), ("key4", key4), ("key5", key5) })
            {
                if (value != null)
                {
                    answer[key] = value;
                }
            }
            return answer;
        }
    }
}
