/*
 * Drives each platform job through FPDKHelper against the platform that a PlatformSession
 * provides. Each test opens its own session, optionally seeded with JSON giving the version and
 * the taxpayers with their invoices. It then takes a helper from Helper(), with optional
 * overrides, or one from LoggedIn(), and checks the return codes and the text that GetLastResult
 * and GetKey hold after each call. Return codes vary by job, for example 1 or 200 on success, 0
 * when the platform refuses, 9 for a stale session and -10000 for a locked period, so each
 * assertion pins the code that job gives.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace FPDKLib.Tests
{
    /// <summary>
    /// The platform jobs, logged in through the key's control (the signing service is not running).
    /// </summary>
    public class PlatformJobsTests
    {
        /// <summary>
        /// Invoice code shared by every seeded invoice; each test picks an invoice by its number.
        /// </summary>
        private const string Fpdm = "3300194130";

        [Fact]
        public void LoginThroughTheKeysControlThenQuit()
        {
            using var platform = new PlatformSession();
            FPDKHelper helper = platform.Helper();

            // A successful Login returns 3. After Quit, the old token makes the next job return 9
            // with the timeout message.
            Assert.Equal(3, helper.Login());
            Assert.Equal("欢迎，杭州示例科技有限公司", helper.GetLastResult());
            Assert.Equal(1, helper.Quit());
            Assert.Equal(9, helper.Nsrcx());
            Assert.Equal("会话超时，请重新登录！", helper.GetLastResult());
        }

        [Fact]
        public void LoginErrorsGiveTheirMessages()
        {
            using var platform = new PlatformSession();

            FPDKHelper helper = platform.Helper(platformPassword: "wrong-password");
            // Login returns 4 for a wrong platform password and 2 for an unknown taxpayer; a
            // refused PIN passes the device's own code through.
            Assert.Equal(4, helper.Login());
            Assert.Equal("平台密码不正确！", helper.GetLastResult());

            helper = platform.Helper(taxCode: "91330100MA2NOBODY9");
            Assert.Equal(2, helper.Login());
            Assert.StartsWith("纳税人档案（税号：91330100MA2NOBODY9）信息不存在！", helper.GetLastResult());

            // A wrong PIN is not retried: each Login costs the key exactly one try.
            helper = platform.Helper(pin: "12345678");
            Assert.Equal(LibraryTests.WrongPinCode, helper.Login());
            Assert.StartsWith("打开加密设备时验证用户口令", helper.GetLastResult());
            // The refusal message ends with the tries left; the second wrong Login must report one
            // fewer, which shows the first call made only one attempt.
            int triesLeft = int.Parse(Regex.Match(helper.GetLastResult(), @"\d+$").Value);
            helper.Login();
            Assert.EndsWith("：" + (triesLeft - 1), helper.GetLastResult());
            // With the right PIN, Login still succeeds after the two wrong tries.
            Assert.Equal(3, platform.Helper().Login());
        }

        [Fact]
        public void ASecondLoginMakesTheFirstTokenStale()
        {
            using var platform = new PlatformSession();
            FPDKHelper first = platform.LoggedIn();
            FPDKHelper second = platform.LoggedIn();

            // Each login issues a new token and only the latest one is accepted, so the first
            // helper now gets 9.
            Assert.Equal(9, first.Gxcx());
            Assert.Equal("会话超时，请重新登录！", first.GetLastResult());
            Assert.Equal(1, second.Gxcx());
        }

        [Fact]
        public void TaxpayerQueryAndUpdate()
        {
            using var platform = new PlatformSession();
            FPDKHelper helper = platform.LoggedIn();

            Assert.Equal(1, helper.Nsrcx());
            // The taxpayer record comes back as '='-joined fields: tax code, name, mail, phone,
            // address, postcode.
            Assert.Equal("91330100MA2STUB01X=杭州示例科技有限公司=finance@example.com=0571-00000000=杭州市示例路1号=310000", helper.GetLastResult());
            // An update that gives only a password returns 0; one that gives name, mail and
            // address returns 200, and the phone and postcode stay as before.
            Assert.Equal(0, helper.Nsrtj(password: "123"));
            Assert.Equal(200, helper.Nsrtj(name: "杭州新名科技有限公司", mail: "new@example.com", addr: "杭州市新路 2 号"));
            Assert.Equal(1, helper.Nsrcx());
            Assert.Equal("91330100MA2STUB01X=杭州新名科技有限公司=new@example.com=0571-00000000=杭州市新路 2 号=310000", helper.GetLastResult());

            Assert.Equal(200, helper.Sbqrxxcx());
            // The confirmation query ends with the names of the fields changed by the update.
            Assert.EndsWith("=name,mail,addr", helper.GetLastResult());
        }

        [Fact]
        public void InvoiceQueryAndUpdate()
        {
            using var platform = new PlatformSession();
            FPDKHelper helper = platform.LoggedIn();

            Assert.Equal(200, helper.FpcxEx("2026-11-01", "2026-11-30"));
            // Invoice rows are ';'-separated with '='-joined fields, and the last field is the one
            // Fpgx sets.
            string[] rows = helper.GetLastResult().Split(';');
            Assert.Equal(6, rows.Length);
            Assert.Equal("3300194130=00100101=2026-11-03=91330100MA2SELL01A=20000.00=2600.00=杭州示例供应有限公司=0=0", rows[0]);

            Assert.Equal(200, helper.Fpgx(Fpdm, "00100101", "2026-11-03", "1"));
            Assert.Equal(200, helper.FpcxEx(fphm: "00100101"));
            Assert.EndsWith("=0=1", helper.GetLastResult());
            // An invoice number the platform does not hold returns 0.
            Assert.Equal(0, helper.Fpgx(Fpdm, "99999999", "2026-11-03", "1"));
        }

        [Fact]
        public void TaxPeriodsAndBackendMonth()
        {
            using var platform = new PlatformSession();
            FPDKHelper helper = platform.LoggedIn();

            Assert.Equal(1, helper.Hqssq());
            Assert.Equal("202611", helper.GetLastResult());
            Assert.Equal(1, helper.Qrgycx());
            // One ';'-separated entry per month, oldest first.
            Assert.Equal("202610=1=2=1=1;202611=1=0=0=0", helper.GetLastResult());
            Assert.Equal(1, helper.Hqhtyf());
            Assert.Equal("202611", helper.GetLastResult());

            // A taxpayer with no month on record yet.
            using var newcomer = new PlatformSession("{\"version\":\"3.0.12\",\"taxpayers\":[{\"nsrsbh\":\"91330100MA2STUB01X\",\"nsrmc\":\"N\",\"password\":\"Pt123456\"}]}");
            // The seed has no month for this taxpayer, so Hqhtyf still returns 1 but leaves the
            // result empty.
            helper = newcomer.LoggedIn();
            Assert.Equal(1, helper.Hqhtyf());
            Assert.Equal("", helper.GetLastResult());
        }

        [Fact]
        public void DeductionSelectionShowsInTheNextQuery()
        {
            using var platform = new PlatformSession();
            FPDKHelper helper = platform.LoggedIn();

            Assert.Equal(1, helper.Gxcx());
            Assert.Equal(6, helper.GetLastResult().Split(';').Length);
            Assert.Equal(1, helper.Gxtj(Fpdm, "00100101", "2026-11-03", "1", "2600.00"));
            // With gxzt 1 only the selected invoice is listed; its row carries the selected tax
            // amount 2600.00 and the flag 1.
            Assert.Equal(1, helper.Gxcx(gxzt: 1));
            Assert.Equal("3300194130,00100101,2026-11-03,91330100MA2SELL01A,20000.00,2600.00,杭州示例供应有限公司,2600.00,1,0,01,0", helper.GetLastResult());

            // The values go unencoded: a '+' reaches the platform as a space, so the sign no longer matches.
            Assert.Equal(0, helper.Gxtj(Fpdm, "00100102", "2026-11-10", "1", "1+2"));
            // The row for 00100102 shows it left unselected after the refused selection.
            Assert.Equal(1, helper.Gxcx(fphm: "00100102", gxzt: -1));
            Assert.Contains(",0,0,01,0", helper.GetLastResult());
        }

        [Fact]
        public void NonDeductionSelectionAndTheLockedPeriod()
        {
            using var platform = new PlatformSession();
            FPDKHelper helper = platform.LoggedIn();

            Assert.Equal(1, helper.BdkGxcx());
            Assert.Equal(6, helper.GetLastResult().Split(';').Length);
            Assert.Equal(1, helper.BdkGxtj(Fpdm, "00100103", "2026-11-15", "1", "390.00"));
            Assert.Equal(1, helper.BdkGxcx(gxzt: 1));
            Assert.StartsWith("3300194130,00100103,2026-11-15,", helper.GetLastResult());
            Assert.Equal(1, helper.Gxcx());
            // An invoice selected for non-deduction no longer appears in the deduction query.
            Assert.DoesNotContain("00100103", helper.GetLastResult());

            // Htssq locks the period, after which both kinds of selection return -10000 with the
            // lock message.
            Assert.Equal(200, helper.Htssq());
            Assert.Equal(-10000, helper.BdkGxtj(Fpdm, "00100104", "2026-11-20", "1", "156.00"));
            Assert.Equal(-10000, helper.Gxtj(Fpdm, "00100104", "2026-11-20", "1", "156.00"));
            Assert.Equal("您已完成当期勾选发票的统计，当期发票勾选已被锁定", helper.GetLastResult());
        }

        [Fact]
        public void ConfirmationWithTheSummarySignature()
        {
            using var platform = new PlatformSession();
            FPDKHelper helper = platform.LoggedIn();
            // Confirming with nothing selected returns 0.
            Assert.Equal(0, helper.Qrgx("202611", "", ""));

            Assert.Equal(1, helper.Gxtj(Fpdm, "00100101", "2026-11-03", "1", "2600.00"));
            Assert.Equal(1, helper.Gxtj(Fpdm, "00100102", "2026-11-10", "1", "1040.00"));
            Assert.Equal(1, helper.Qrxx("202611"));
            Assert.Equal(1, helper.QueryQrxx());
            Assert.Equal("202611=2=0", helper.GetLastResult());
            Assert.Equal(200, helper.Qrhz("202611"));
            // The totals cover the two selected invoices: 20000.00 + 8000.00 = 28000.00 in amount
            // and 2600.00 + 1040.00 = 3640.00 in tax.
            Assert.Equal("202611=2=28000.00=3640.00", helper.GetLastResult());
            Assert.Equal(200, helper.Qrgx("202611", "", ""));
            Assert.Equal("确认成功，共2份", helper.GetLastResult());

            Assert.Equal(200, helper.Qrjg(1, "202611"));
            // The confirmation results are '~'-separated, and the test expects two entries.
            Assert.Equal(2, helper.GetLastResult().Split('~').Length);
            Assert.Equal(200, helper.Qrfpxx("202611"));
            Assert.Equal("202611=2=0=0=0", helper.GetLastResult());
            Assert.Equal(200, helper.Lsqrxx("202611"));
            Assert.Equal("202611=2=28000.00=3640.00", helper.GetLastResult());
            Assert.Equal(200, helper.Rollback());
            Assert.Equal(200, helper.Qrjg(1, "202611"));
            // After Rollback, the confirmation results for the month are empty.
            Assert.Equal("", helper.GetLastResult());
            Assert.Equal(200, helper.Htssq());
            Assert.Equal(200, helper.Sbzt());
            Assert.Equal("202611=0=0=0=1", helper.GetLastResult());
        }

        [Fact]
        public void Downloads()
        {
            using var platform = new PlatformSession();
            FPDKHelper helper = platform.LoggedIn();

            Assert.Equal(1, helper.Download("2026-10-10", "2026-11-12", "", "('0')"));
            // The download returns a 16-digit hex key as its result and puts the rows, one per
            // line, in GetKey(2).
            Assert.Matches("^[0-9A-F]{16}$", helper.GetLastResult());
            // Issue dates from 2026-10-10 to 2026-11-12 leave out 00100001, issued 2026-10-08, and
            // keep the three invoices shown.
            Assert.Equal("3300194130,00100002,2026-10-12,91330100MA2SELL02B,5000.00,650.00\n3300194130,00100101,2026-11-03,91330100MA2SELL01A,20000.00,2600.00\n3300194130,00100102,2026-11-10,91330100MA2SELL01A,8000.00,1040.00", helper.GetKey(2));
            // A plain status code keeps the caller's range: issue dates for "0", selection dates for "1".
            Assert.Equal(1, helper.Download("2026-10-10", "2026-11-12"));
            Assert.Equal(3, helper.GetKey(2).Split('\n').Length);
            // Status "1" filters by selection date and the seller's tax code, so only 00100002
            // from October is left.
            Assert.Equal(1, helper.Download("2026-10-01", "2026-10-31", "91330100MA2SELL02B", "1"));
            Assert.Equal("3300194130,00100002,2026-10-12,91330100MA2SELL02B,5000.00,650.00", helper.GetKey(2));
            Assert.Equal(1, helper.DownloadDktj("202610"));
            // Rows here are ';'-separated and begin with a running number, while GetKey(2) holds
            // the same invoices in the download's line format.
            Assert.Equal("1,3300194130,00100001,2026-10-08,91330100MA2SELL01A,杭州示例供应有限公司,10000.00,1300.00,1300.00,2026-10-20;2,3300194130,00100002,2026-10-12,91330100MA2SELL02B,宁波示例材料有限公司,5000.00,650.00,650.00,2026-10-20", helper.GetLastResult());
            Assert.Equal("3300194130,00100001,2026-10-08,91330100MA2SELL01A,10000.00,1300.00\n3300194130,00100002,2026-10-12,91330100MA2SELL02B,5000.00,650.00", helper.GetKey(2));
            // A month with no statistics returns -1, and the session remains usable afterwards.
            Assert.Equal(-1, helper.DownloadDktj("202609"));
            Assert.Equal(1, helper.Nsrcx());
        }

        [Fact]
        public void DeductionStatisticsOfThisAndPastMonths()
        {
            using var platform = new PlatformSession();
            FPDKHelper helper = platform.LoggedIn();

            // Before anything is selected, both the current and the past statistics return -9000
            // with the no-records message.
            Assert.Equal(-9000, helper.Dktjdq());
            Assert.Equal("没有符合条件的记录！", helper.GetLastResult());
            Assert.Equal(1, helper.Gxtj(Fpdm, "00100101", "2026-11-03", "1", "2600.00"));
            Assert.Equal(1, helper.Dktjdq());
            Assert.Equal("统计月份：202611，份数：1，金额：20000.00，税额：2600.00，有效税额：2600.00", helper.GetLastResult());
            Assert.Equal(1, helper.Dktjwq("202610"));
            Assert.Equal(-9000, helper.Dktjwq("202609"));

            Assert.Equal(1, helper.Dktjmx("0"));
            // The last field is the selection date, which is today because the invoice was
            // selected during the test.
            Assert.Equal("1,3300194130,00100101,2026-11-03,91330100MA2SELL01A,杭州示例供应有限公司,20000.00,2600.00,2600.00," + DateTime.Now.ToString("yyyy-MM-dd"), helper.GetLastResult());
            Assert.Equal(1, helper.Dktjmx("1", "202610"));
            Assert.Equal(2, helper.GetLastResult().Split(';').Length);
            // Only "0" and "1" are accepted as the kind of detail; any other value returns -1 with
            // the parameter message.
            Assert.Equal(-1, helper.Dktjmx("2"));
            Assert.Equal("查询已认证数据输入参数有误", helper.GetLastResult());
        }

        [Fact]
        public void StatisticsApplyCancelAndConfirmSignedByTheControl()
        {
            using var platform = new PlatformSession();
            FPDKHelper helper = platform.LoggedIn();
            Assert.Equal(1, helper.Gxtj(Fpdm, "00100101", "2026-11-03", "1", "2600.00"));

            Assert.Equal(1, helper.Sqtj());
            // The applied statistics come back as month, count, amount, tax and effective tax.
            Assert.Equal("202611,1,20000.00,2600.00,2600.00", helper.GetLastResult());
            // While statistics are applied, selections are locked; Cxtj cancels the statistics and
            // lifts the lock.
            Assert.Equal(-10000, helper.Gxtj(Fpdm, "00100102", "2026-11-10", "1", "1040.00"));
            Assert.Equal(1, helper.Cxtj());
            Assert.Equal(1, helper.Dktjdq());
            Assert.Equal("21", helper.GetKey(3));

            Assert.Equal(1, helper.Sqtj());
            // Qrqm confirms the applied statistics with the key's signature, and its message
            // repeats the signed summary.
            Assert.Equal(1, helper.Qrqm());
            Assert.Equal("202611统计已确认签名：202611,1,20000.00,2600.00,2600.00", helper.GetLastResult());
            Assert.Equal(1, helper.Qrgycx());
            Assert.EndsWith("202611=1=1=1=1", helper.GetLastResult());
            // Once the statistics are confirmed, Cxtj returns 0.
            Assert.Equal(0, helper.Cxtj());
        }

        [Fact]
        public void ExportRebateSelection()
        {
            using var platform = new PlatformSession();
            FPDKHelper helper = platform.LoggedIn();

            Assert.Equal(1, helper.TsGxcx());
            Assert.Equal(6, helper.GetLastResult().Split(';').Length);
            Assert.Equal(200, helper.TsGxtj(Fpdm, "00100106", "2026-11-26", "1"));
            Assert.Equal(200, helper.TsQrhz());
            // The export rebate summary counts only 00100106: one invoice, 7000.00 in amount,
            // 910.00 in tax.
            Assert.Equal("202611=1=7000.00=910.00", helper.GetLastResult());
            Assert.Equal(200, helper.TsQrgx());
            Assert.Equal(1, helper.Tstjmx("202611"));
            Assert.Equal("202611=1=7000.00=910.00", helper.GetLastResult());
            // DownloadTs returns 0 here, yet GetKey(2) still holds the confirmed invoice.
            Assert.Equal(0, helper.DownloadTs("202611"));
            Assert.Equal("3300194130,00100106,2026-11-26,91330100MA2SELL01A,7000.00,910.00", helper.GetKey(2));
            Assert.Equal(1, helper.TsGxcx(qrzt: 1, gxzt: 1));
            // Filtering on confirmed and selected lists the invoice with both flags set to 1.
            Assert.Equal("3300194130=00100106=2026-11-26=91330100MA2SELL01A=7000.00=910.00=杭州示例供应有限公司=1=1=0=01", helper.GetLastResult());
        }

        [Fact]
        public void InterfaceVersion()
        {
            using var platform = new PlatformSession();
            // The version is the one given in the session's seed.
            Assert.Equal("3.0.12", platform.Helper().GetVersion());
        }

        [Fact]
        public void RequestsGoThroughTheProxy()
        {
            using var platform = new PlatformSession();
            FPDKHelper helper = platform.Helper();
            // The .invalid domain never resolves, so the requests below succeed only through the
            // proxy on the platform's port.
            helper.SetUrl("http://fpdk.invalid");
            try
            {
                helper.SetProxy("127.0.0.1", platform.Port, "proxy-user", "proxy-password");
                Assert.Equal(3, helper.Login());
                Assert.Equal(1, helper.Hqssq());
            }
            finally
            {
                // An empty host clears the proxy even when an assertion fails, so the final call
                // runs without it and returns -1.
                helper.SetProxy("", 0, null, null);
            }
            Assert.Equal(-1, helper.Hqssq());
        }

        [Fact]
        public void QueriesReadEveryPageOf2000()
        {
            // 4500 invoices numbered 00000001 to 00004500, so a full read takes three pages: 2000,
            // 2000 and 500.
            var invoices = Enumerable.Range(1, 4500).Select(n => string.Format("{{\"fpdm\":\"{0}\",\"fphm\":\"{1:D8}\",\"kprq\":\"2026-11-05\",\"xfsbh\":\"S\",\"xfmc\":\"M\",\"je\":1,\"se\":0.13}}", Fpdm, n));
            using var platform = new PlatformSession("{\"version\":\"3.0.12\",\"taxpayers\":[{\"nsrsbh\":\"91330100MA2STUB01X\",\"nsrmc\":\"N\",\"password\":\"Pt123456\",\"ssq\":\"202611\",\"invoices\":[" + string.Join(",", invoices) + "]}]}");
            FPDKHelper helper = platform.LoggedIn();

            Assert.Equal(1, helper.Gxcx());
            string[] rows = helper.GetLastResult().Split(';');
            Assert.Equal(4500, rows.Length);
            // All 4500 numbers are distinct, which shows each page was read once and none was
            // repeated.
            Assert.Equal(4500, rows.Select(r => r.Split(',')[1]).Distinct().Count());
        }
    }
}
