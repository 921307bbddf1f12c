/*
 * Tests for the helper that need no running platform: the licence refusal, the checks done before
 * any request, and the device PIN. Licensed() gives the licensed-path tests a helper past the
 * licence check, while the others use a plain FPDKHelper. The assembly attribute runs all test
 * classes one at a time, so tests that open the same device and count its PIN tries do not
 * interleave.
 */
using System;
using System.Reflection;
using FPDKLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FPDKLib.Tests
{
    public class LibraryTests
    {
        /// <summary>
        /// The device's PIN: opening with it returns 1.
        /// </summary>
        internal const string Pin = "88888888";
        /// <summary>
        /// The code that dkopenThisDevice and Login both return when the PIN is refused.
        /// </summary>
        internal const int WrongPinCode = 0x0A000024;

        /// <summary>
        /// A helper that starts behind the licence check, as only the tests may.
        /// </summary>
        internal static FPDKHelper Licensed()
        {
            var helper = new FPDKHelper();
            // Reflection sets a private field by its name; if that field is renamed, GetField
            // returns null and every licensed test fails here with a NullReferenceException.
            typeof(FPDKHelper).GetField("isCheck", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(helper, 1);
            return helper;
        }

        [Fact]
        public void LicenceRefusalStopsLoginAndCheckedJobs()
        {
            var helper = new FPDKHelper();
            // URL, tax code and password are all set, so the only refusal left is the licence one.
            helper.SetUrl("http://127.0.0.1:9");
            helper.SetTaxCode(PlatformSession.TaxCode);
            helper.SetPassword(Pin);

            Assert.Equal(-1, helper.Login());
            Assert.Equal("授权查询失败：无法连接授权服务器，未取得授权", helper.GetLastResult());
            Assert.Equal(-1, helper.Htssq());
            // Checkzcm reports the same refusal as -2, not -1.
            Assert.Equal(-2, helper.Checkzcm());
        }

        [Fact]
        public void GetdateFallsBackToTodayWhenTheLicenceServerRefuses()
        {
            Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), new FPDKHelper().Getdate());
        }

        [Fact]
        public void JobsNeedAUrlAndAToken()
        {
            var helper = Licensed();
            Assert.Equal(-1, helper.Nsrcx());
            Assert.Equal("未设置URL", helper.GetLastResult());

            helper.SetUrl("http://127.0.0.1:9/");
            helper.SetTaxCode(PlatformSession.TaxCode);
            // With a URL but no token, both a job and Login stop with the same message before any
            // request is sent.
            Assert.Equal(-1, helper.Gxcx());
            Assert.Equal("税号或者TOKEN为空", helper.GetLastResult());
            Assert.Equal(-1, helper.Login());
            Assert.Equal("税号或者TOKEN为空", helper.GetLastResult());
        }

        [Fact]
        public void DeviceOpensOnlyWithItsPin()
        {
            var helper = Licensed();
            Assert.Equal(WrongPinCode, helper.dkopenThisDevice("12345678"));
            Assert.Equal(1, helper.dkopenThisDevice(Pin));
        }
    }
}
