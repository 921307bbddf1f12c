/*
 * Tests jobs that go through the local signing service. xUnit builds a new instance for each test
 * and disposes it afterwards, so each test gets its own fresh platform state and running service.
 * A Login result of 3 means success, which is also what LoggedIn checks for.
 */
using System;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace FPDKLib.Tests
{
    /// <summary>
    /// The jobs that go through the key's local signing service while it runs (cryptType 0).
    /// </summary>
    public class SigningServiceJobsTests : IDisposable
    {
        private readonly PlatformSession platform = new PlatformSession();
        private readonly WebApplication service = SignService.Program.Start();

        public void Dispose()
        {
            // Stops the service before the platform, the reverse of the order they start in.
            service.DisposeAsync().AsTask().Wait();
            platform.Dispose();
        }

        [Fact]
        public void LoginAndOpenTheKeyThroughTheService()
        {
            FPDKHelper helper = platform.Helper();
            Assert.Equal(3, helper.Login());
            Assert.Equal(1, helper.dkopenThisDevice(LibraryTests.Pin));
            Assert.Equal(-1, helper.dkopenThisDevice("12345678"));

            // With a wrong pin set beforehand, Login itself fails with the wrong-pin code.
            helper = platform.Helper(pin: "12345678");
            Assert.Equal(LibraryTests.WrongPinCode, helper.Login());
            Assert.Equal("系统异常，错误代码为:" + LibraryTests.WrongPinCode, helper.GetLastResult());
        }

        [Fact]
        public void StatisticsConfirmedWithTheServicesSignature()
        {
            FPDKHelper helper = platform.LoggedIn();
            Assert.Equal(1, helper.Gxtj("3300194130", "00100102", "2026-11-10", "1", "1040.00"));
            Assert.Equal(1, helper.Sqtj());

            Assert.Equal(1, helper.Qrqm());
            // The confirmed text repeats the 1040.00 amount passed to Gxtj.
            Assert.Equal("202611统计已确认签名：202611,1,8000.00,1040.00,1040.00", helper.GetLastResult());
        }
    }
}
