/*
 * Wraps the three HTTP calls to the CGSS service: a form-encoded login that returns the token
 * JSON, an XML upload, and a GET of one upload's result. Each call takes the base URL from the
 * first row of the parameter table and appends a path to it, so ServiceUrl needs a trailing slash.
 * All three go through DoRequest, which sets UTF-8, adds a Bearer header when a token is given,
 * and returns a WebException as a string instead of throwing it.
 */
using System;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace CGSSDataTransfer.DAT
{
    /// <summary>
    /// 呼叫CGSS web service(網址、帳號、密碼取自資料參數CGSSParameter)
    /// </summary>
    public class CGSSProtocol
    {
        /// <summary>
        /// 登入-資料參數-取得金鑰(json)
        /// </summary>
        public String getCGSSAccessToken(DataTable tmpDT_CGSSParameter)
        {
            DataRow tmpRow = tmpDT_CGSSParameter.Rows[0];
            NameValueCollection tmpForm = new NameValueCollection();
            tmpForm.Add("Account", tmpRow["Account"].ToString());
            tmpForm.Add("Password", tmpRow["Password"].ToString());
            // A null token means no Authorization header is sent. UploadValues posts Account and
            // Password as form fields and returns raw bytes, which are decoded with the client's
            // UTF-8.
            return DoRequest(null, tmpWC => tmpWC.Encoding.GetString(tmpWC.UploadValues(tmpRow["ServiceUrl"] + "token", tmpForm)));
        }

        /// <summary>
        /// 傳送資料(xml)，回傳UploadID(json)
        /// </summary>
        public String CGSSSendData(DataTable tmpDT_CGSSParameter, String tmpXMLData, String tmpToken)
        {
            return DoRequest(tmpToken, tmpWC =>
            {
                tmpWC.Headers[HttpRequestHeader.ContentType] = "application/xml";
                return tmpWC.UploadString(tmpDT_CGSSParameter.Rows[0]["ServiceUrl"] + "import", tmpXMLData);
            });
        }

        /// <summary>
        /// 查詢上傳結果，回傳 { UploadID, 結果(json) }
        /// </summary>
        public String[] SearchImportResult(DataTable tmpDT_CGSSParameter, String tmpToken, String tmpUploadID)
        {
            // The UploadID is returned next to the reply so the caller can match each result to
            // its upload.
            return new String[] { tmpUploadID, DoRequest(tmpToken, tmpWC => tmpWC.DownloadString(tmpDT_CGSSParameter.Rows[0]["ServiceUrl"] + "import/" + tmpUploadID)) };
        }

        private String DoRequest(String tmpToken, Func<WebClient, String> tmpRequest)
        {
            using (WebClient tmpWC = new WebClient())
            {
                tmpWC.Encoding = Encoding.UTF8;
                if (tmpToken != null)
                    tmpWC.Headers[HttpRequestHeader.Authorization] = "Bearer " + tmpToken;
                try
                {
                    return tmpRequest(tmpWC);
                }
                catch (WebException ex)
                {
                    //有錯誤回應就回傳其內容，沒有(服務未啟動)就回傳Message
                    String tmpBody = ex.Response == null ? "" : new StreamReader(ex.Response.GetResponseStream(), Encoding.UTF8).ReadToEnd();
                    // An error reply that has a body, such as a 401 JSON message, is returned
                    // unchanged. With no reply at all, the exception message is wrapped as
                    // {"Message":...} so the caller still gets JSON text.
                    if (tmpBody.Length > 0)
                        return tmpBody;
                    Response_errorStatus tmpError = new Response_errorStatus();
                    tmpError.Message = ex.Message;
                    return JsonConvert.SerializeObject(tmpError);
                }
            }
        }
    }
}
