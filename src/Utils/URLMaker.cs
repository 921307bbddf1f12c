/*
 * Builds each platform endpoint address by appending a fixed path to the base given at
 * construction, so base B gives B/login for LoginURL. Every property read concatenates afresh. The
 * base is used unchanged, so one ending in / gives B//login.
 */
namespace FPDKLib.Utils
{
    /// <summary>
    /// 平台各接口的地址；*_ALTER 以 ? 结尾，调用方在后面拼接参数。
    /// </summary>
    public class URLMaker
    {
        /// <summary>
        /// Null is kept as is; string concatenation treats it as empty, so every property then
        /// returns a bare path such as /login.
        /// </summary>
        private readonly string urlBase;

        public URLMaker(string urlBase)
        {
            this.urlBase = urlBase;
        }

        public string LoginURL { get { return urlBase + "/login"; } }

        public string QUERYMMURL { get { return urlBase + "/querymm"; } }

        public string QuitURL { get { return urlBase + "/quit"; } }

        public string TEST { get { return urlBase + "/test"; } }

        public string FPGXURL { get { return urlBase + "/fpgx"; } }

        public string FPCXURL { get { return urlBase + "/fpcx"; } }

        public string NSRCXURL { get { return urlBase + "/nsrcx"; } }

        public string SBQRXXCXURL { get { return urlBase + "/sbqrxxcx"; } }

        public string QRGYCXURL { get { return urlBase + "/qrgycx"; } }

        public string GXCXURL { get { return urlBase + "/gxcx"; } }

        public string GXTJURL { get { return urlBase + "/gxtj"; } }

        public string HQSSQURL { get { return urlBase + "/hqssq"; } }

        public string QRGXURL { get { return urlBase + "/qrgx"; } }

        public string DOWNLOADURL { get { return urlBase + "/download"; } }

        /// <summary>
        /// These addresses end in ?, and HttpHelper.Send looks for ? in the URL. It therefore joins
        /// any GET parameters with &amp;, so base B with a=1 gives B/download/file?&amp;a=1.
        /// </summary>
        public string DOWNLOADURL_ALTER { get { return urlBase + "/download/file?"; } }

        public string DKTJURL { get { return urlBase + "/dktj"; } }

        public string DOWNLOADTJSJ { get { return urlBase + "/downloadtjsj"; } }

        public string DOWNLOADTJSJ_ALTER { get { return urlBase + "/downloadtjsj/file?"; } }

        public string DKRZSBURL { get { return urlBase + "/dkrzsb"; } }

        public string TSGXCXURL { get { return urlBase + "/tsgxcx"; } }

        public string TSGXURL { get { return urlBase + "/tsgx"; } }

        public string TSQRGXURL { get { return urlBase + "/tsqrgx"; } }

        public string TSTJURL { get { return urlBase + "/tstj"; } }

        public string DOWNLOADTS { get { return urlBase + "/downloadts"; } }

        public string DOWNLOADTS_ALTER { get { return urlBase + "/downloadts/file?"; } }

        public string BDKGXCXURL { get { return urlBase + "/bdkgxcx"; } }

        public string BDKGXTJURL { get { return urlBase + "/bdkgxtj"; } }
    }
}
