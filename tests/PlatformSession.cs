using System;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Builder;

namespace FPDKLib.Tests
{
    /// <summary>
    /// Starts the platform stand-in in this process on a free port, with its own fresh state: that
    /// of platform.json, or of the data given in the same shape.
    /// </summary>
    internal sealed class PlatformSession : IDisposable
    {
        internal const string TaxCode = "91330100MA2STUB01X";
        internal const string PlatformPassword = "Pt123456";

        private readonly WebApplication app;

        internal PlatformSession(string data = null)
        {
            if (data == null)
            {
                app = Platform.Program.Start(0);
            }
            else
            {
                // The platform reads its data file once, at start.
                string dataFile = Path.GetTempFileName();
                File.WriteAllText(dataFile, data);
                app = Platform.Program.Start(0, dataFile);
                File.Delete(dataFile);
            }
            Url = app.Urls.First();
        }

        internal string Url { get; }

        internal int Port => new Uri(Url).Port;

        internal FPDKHelper Helper(string taxCode = TaxCode, string pin = LibraryTests.Pin, string platformPassword = PlatformPassword)
        {
            FPDKHelper helper = LibraryTests.Licensed();
            helper.SetUrl(Url);
            helper.SetTaxCode(taxCode);
            helper.SetPassword(pin);
            helper.SetPlatformPassword(platformPassword);
            return helper;
        }

        /// <summary>A helper logged in as the key's taxpayer.</summary>
        internal FPDKHelper LoggedIn()
        {
            FPDKHelper helper = Helper();
            if (helper.Login() != 3)
            {
                throw new InvalidOperationException("login failed: " + helper.GetLastResult());
            }
            return helper;
        }

        public void Dispose()
        {
            app.DisposeAsync().AsTask().Wait();
        }
    }
}
