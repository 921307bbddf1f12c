/*
 * Reads four arguments (URL, tax code, PIN, platform password) and passes them to the matching
 * FPDKHelper setters. It then calls Login once and prints the code and GetLastResult. A wrong
 * argument count exits with 2, while any login result still exits with 0.
 */
using System;
using FPDKLib;

namespace FPDKLib.Example
{
    /// <summary>
    /// 示例：用税控设备登录平台，打印返回码和 GetLastResult。
    /// dotnet run --project example -- &lt;url&gt; &lt;taxCode&gt; &lt;pin&gt; &lt;platformPassword&gt;
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- <url> <taxCode> <pin> <platformPassword>");
                return 2;
            }

            FPDKHelper helper = new FPDKHelper();
            helper.SetUrl(args[0]);
            helper.SetTaxCode(args[1]);
            helper.SetPassword(args[2]);
            helper.SetPlatformPassword(args[3]);

            int code = helper.Login();
            Console.WriteLine("Login: " + code);
            Console.WriteLine(helper.GetLastResult());
            return 0;
        }
    }
}
