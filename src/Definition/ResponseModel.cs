/*
 * Property bags that HttpHelper fills with Newtonsoft.Json from the platform's JSON replies.
 * ResponseModel takes ordinary answers, ResponseDataModel with its nested ResponseTableModel takes
 * paged tables, and ResponseInterfaceModel takes the local signing service's answers. A key absent
 * from a reply leaves its property null, or 0 for iTotalRecords.
 */
using System.Collections.Generic;

namespace FPDKLib.Definition
{
    /// <summary>
    /// 平台应答：key1 多为返回码，其余各键的含义由接口决定（GetKey 按名称反射读取）。
    /// </summary>
    public class ResponseModel
    {
        public string key1 { get; set; }
        public string key2 { get; set; }
        public string key3 { get; set; }
        public string key4 { get; set; }
        public string key5 { get; set; }
        public string key6 { get; set; }
        public string key7 { get; set; }
        public string key8 { get; set; }
        public string key9 { get; set; }
        public string key10 { get; set; }
        public string ts { get; set; }
        public string page { get; set; }
    }

    /// <summary>
    /// 分页查询的应答：key1 返回码，key2 令牌，key3 表格数据。
    /// </summary>
    public class ResponseDataModel
    {
        public string key1 { get; set; }
        public string key2 { get; set; }
        /// <summary>
        /// Unlike ResponseModel's key3, this key3 is an object, so a reply whose key3 is a table
        /// has to be read through SendDataRequest.
        /// </summary>
        public ResponseTableModel key3 { get; set; }
        public string key6 { get; set; }
    }

    public class ResponseTableModel
    {
        /// <summary>
        /// Each inner list is one row of cell strings; iTotalRecords is a separate field, not taken
        /// from aaData's length.
        /// </summary>
        public List<List<string>> aaData { get; set; }
        public int iTotalRecords { get; set; }
    }

    /// <summary>
    /// 本地签名服务的应答。
    /// </summary>
    public class ResponseInterfaceModel
    {
        public string code { get; set; }
        public string msg { get; set; }
        public string version { get; set; }
        public string certInfo { get; set; }
        public string clientHello { get; set; }
        public string clientAuth { get; set; }
        public string p7Signature { get; set; }
    }
}
