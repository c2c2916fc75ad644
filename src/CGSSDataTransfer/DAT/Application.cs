/*
 * One company's ID, name and year as strings, built from a data row and serialized as XML.
 */
using System;

namespace CGSSDataTransfer.DAT
{
    /// <summary>
    /// 傳送資料-公司
    /// </summary>
    public class Application
    {
        public String CustomID { get; set; }
        public String CustomName { get; set; }
        public String Year { get; set; }
    }
}
