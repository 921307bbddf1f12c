// Stand-in for the USB key's local signing service, which the key's installer runs on Windows at
// https://127.0.0.1:28000/api/. It takes form posts and answers JSON {code, msg, ...} (code "0" on
// success), doing the work through the same key as the COM control stand-in (stubs/Cryp_Ctl), so
// its PIN, hello, answers and signatures are that key's. Its certificate for IP 127.0.0.1 ships
// beside it (signservice.crt); add it to the system trust as the installer would:
//   cp stubs/SignService/signservice.crt /usr/local/share/ca-certificates/ && update-ca-certificates
//   dotnet run --project stubs/SignService
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Cryp_Ctl;

namespace SignService
{
    public class Program
    {
        public static void Main(string[] args)
        {
            WebApplication app = Start();
            Console.WriteLine("Signing service listening on " + app.Urls.First());
            app.WaitForShutdown();
        }

        public static WebApplication Start()
        {
            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            string folder = AppContext.BaseDirectory;
            var certificate = X509Certificate2.CreateFromPemFile(Path.Combine(folder, "signservice.crt"), Path.Combine(folder, "signservice.key"));
            builder.WebHost.UseKestrelHttpsConfiguration().ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 28000, l => l.UseHttps(certificate)));
            WebApplication app = builder.Build();

            var key = new CryptCtl();
            app.MapPost("/api/{name}", async (string name, HttpContext context) =>
            {
                IFormCollection form = await context.Request.ReadFormAsync();
                lock (key)
                {
                    return Results.Json(Call(key, name, form));
                }
            });
            app.Start();
            return app;
        }

        private static Dictionary<string, string> Call(CryptCtl key, string name, IFormCollection form)
        {
            switch (name)
            {
                case "getVersion":
                    return new Dictionary<string, string> { ["code"] = "0", ["msg"] = "", ["version"] = typeof(Program).Assembly.GetName().Version.ToString() };
                case "clientHello":
                    key.ClientHello(0);
                    return Answer(key, "clientHello", key.strResult);
                case "readCertInfo":
                    // certInfoNo 71: the taxpayer's number, the subject of the key's certificate.
                    key.ClientHello(0);
                    var certificate = X509CertificateLoader.LoadCertificate(Convert.FromHexString(key.strResult));
                    return Answer(key, "certInfo", certificate.GetNameInfo(X509NameType.SimpleName, false));
                case "verifyPin":
                    return WithPin(key, form, () => Answer(key));
                case "clientAuth":
                    return WithPin(key, form, () =>
                    {
                        key.ClientAuth(form["serverHello"]);
                        return Answer(key, "clientAuth", key.strResult);
                    });
                case "signData":
                    return WithPin(key, form, () =>
                    {
                        string data = form["data"];
                        key.SignData(data, data.Length, form["signAlgId"], "", 0);
                        return Answer(key, "p7Signature", key.strResult);
                    });
                default:
                    return new Dictionary<string, string> { ["code"] = "-1", ["msg"] = "未知接口：" + name };
            }
        }

        /// <summary>Opens the key with the form's password, runs the call on it, and closes it again.</summary>
        private static Dictionary<string, string> WithPin(CryptCtl key, IFormCollection form, Func<Dictionary<string, string>> call)
        {
            key.OpenDeviceEx(form["password"]);
            if (key.ErrCode != 0)
            {
                return Answer(key);
            }
            Dictionary<string, string> answer = call();
            key.CloseDevice();
            return answer;
        }

        private static Dictionary<string, string> Answer(CryptCtl key, string field = null, string value = null)
        {
            var answer = new Dictionary<string, string> { ["code"] = key.ErrCode.ToString(), ["msg"] = key.ErrMsg };
            if (field != null && key.ErrCode == 0)
            {
                answer[field] = value;
            }
            return answer;
        }
    }
}
