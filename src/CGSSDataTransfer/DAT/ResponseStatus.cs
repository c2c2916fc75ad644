/*
 * Shapes of the service's JSON replies: a login token, an upload ID and an error message;
 * CGSSProtocol also serializes the error shape itself when no reply arrives.
 */
using System;

namespace CGSSDataTransfer.DAT
{
    /// <summary>
    /// 收到的元件-登入-金鑰
    /// </summary>
    public class Response_AccessTokenStatus
    {
        public String Status { get; set; }
        public String AccessToken { get; set; }
    }

    /// <summary>
    /// 收到的元件-傳輸成功
    /// </summary>
    public class Response_Successful
    {
        public String Status { get; set; }
        public String UploadID { get; set; }
    }

    /// <summary>
    /// 收到的元件-傳輸失敗
    /// </summary>
    public class Response_errorStatus
    {
        public String Message { get; set; }
    }
}
