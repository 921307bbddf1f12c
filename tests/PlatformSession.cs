using System;
using System.Linq;
using Microsoft.AspNetCore.Builder;

namespace FPDKLib.Tests
{
    /// <summary>
    /// Starts the platform stand-in in this process on a free port, with its own fresh state.
    /// </summary>
    internal sealed class PlatformSession : IDisposable
    {
        internal const string TaxCode = "91330100MA2STUB01X";
        internal const string PlatformPassword = "Pt123456";

        private readonly WebApplication app;

        internal PlatformSession(string dataFile = null)
        {
            app = Platform.Program.Start(0, dataFile);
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
