/*
 * COM-visible interface through which COM clients call FPDKHelper. The setters (SetUrl,
 * SetTaxCode, SetPassword, SetPlatformPassword, SetProxy) only take configuration. The query and
 * submit methods mostly return an int code, and the detail is read afterwards through
 * GetLastResult or GetKey; the sample program follows this order around Login. Default parameter
 * values become COM optional parameters, so COM callers may leave them out.
 */
using System.Runtime.InteropServices;

namespace FPDKLib
{
    /// <summary>
    /// FPDKHelper 的 COM 接口：其全部公共实例方法。
    /// </summary>
    [ComVisible(true)]
    [Guid("5B0C7E64-2F3A-4D1B-9C6E-8A41F2D07B35")]
    public interface IFPDKHelper
    {
        string GetTime();

        int Login();

        int Quit();

        /// <summary>
        /// fpzt and hxzt default to text that includes parentheses and quotes, sent as strings
        /// rather than numbers.
        /// </summary>
        int Fpcx(string kprq_q = "", string kprq_z = "", string fphm = "", string fpdm = "", string xfsbh = "", string fpzt = "(0)", string hxzt = "('0')", string isqr = "N");

        int Fpgx(string fpdm, string fphm, string kprq, string zt);

        void SetTaxCode(string code);

        void SetPassword(string psw);

        void SetPlatformPassword(string psw);

        string GetLastResult();

        string Getdate();

        string decryptZCM(string filename);

        bool GetZCM();

        int checkMiWen(string filename);

        int Checkzcm();

        int Nsrcx();

        int Nsrtj(string name = "", string mail = "", string tel = "", string addr = "", string zipCode = "", string password = "");

        int Sbqrxx();

        void SetUrl(string url);

        int Sbqrxxcx();

        int Qrgycx();

        /// <summary>
        /// These filters are ints with -1 and 0 defaults, unlike the string filters of Fpcx, so COM
        /// callers pass them as numbers.
        /// </summary>
        int Gxcx(string fpdm = "", string fphm = "", string kprq_q = "", string kprq_z = "", string xfsbh = "", int glzt = -1, int gxzt = 0, int fpzt = -1, int fplx = -1);

        int Qrxx(string ssq);

        string GetKey(int i);

        string GetVersion();

        int FpcxEx(string kprq_q = "", string kprq_z = "", string fphm = "", string fpdm = "", string cxfw = "0");

        int Qrjg(int qrzt, string ssq);

        int Lsqrxx(string ssq);

        int Gxtj(string fpdm, string fphm, string kprq, string zt, string yxse);

        int Hqssq();

        int Qrgx(string ssq, string ljhzxx, string bchzxx);

        int Qrhz(string ssq);

        int Download(string kprq_q, string kprq_z, string xfsbh = "", string gxzt = "0");

        void SetProxy(string uri, int port, string proxyUserName, string proxyPassword);

        int Qrfpxx(string ssq);

        int Dktjdq();

        int Dktjwq(string tjyf);

        int Dktjmx(string zt, string tjyf="");

        int DownloadDktj(string tjyf);

        int QueryQrxx();

        int Sbzt();

        int Rollback();

        int Htssq();

        int Hqhtyf();

        int Sqtj();

        int Cxtj();

        int dkopenThisDevice(string userPin);

        int Qrqm();

        int TsGxcx(string fpdm = "", string fphm = "", string kprq_q = "", string kprq_z = "", string xfsbh = "", int qrzt = 0, int gxzt = -1, int fpzt = -1);

        int TsGxtj(string fpdm, string fphm, string kprq, string zt);

        int TsQrhz();

        int TsQrgx();

        int Tstjmx(string tjyf);

        int DownloadTs(string tjyf);

        int BdkGxcx(string fpdm = "", string fphm = "", string kprq_q = "", string kprq_z = "", string xfsbh = "", int glzt = 0, int gxzt = 0, int fplx = -1);

        int BdkGxtj(string fpdm, string fphm, string kprq, string zt, string se);
    }
}
