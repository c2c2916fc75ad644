// 替代品(stand-in)：CGSS web service 是外部服務，在此無法取得，本程式以 HttpListener 代替它，
// 提供 POST token、POST import、GET import/{UploadID}，金鑰與上傳資料只存在記憶體。
// 用法：mono CGSSServer.exe http://127.0.0.1:8081/ 帳號 密碼
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using System.Xml;
using System.Xml.Linq;
using Newtonsoft.Json;

namespace CGSSServer
{
    public class Program
    {
        public static void Main(String[] args)
        {
            HashSet<String> tmpTokens = new HashSet<String>();
            Dictionary<String, String> tmpUploads = new Dictionary<String, String>();
            HttpListener tmpListener = new HttpListener();
            tmpListener.Prefixes.Add(args[0]);
            tmpListener.Start();
            while (true)
            {
                HttpListenerContext tmpContext = tmpListener.GetContext();
                HttpListenerRequest tmpRequest = tmpContext.Request;
                String tmpPath = tmpRequest.Url.AbsolutePath.Substring(new Uri(args[0]).AbsolutePath.Length);
                String tmpBody = new StreamReader(tmpRequest.InputStream, Encoding.UTF8).ReadToEnd();
                String tmpToken = (tmpRequest.Headers["Authorization"] ?? "").Replace("Bearer ", "");
                String tmpXML;
                int tmpStatusCode = 200;
                Object tmpAnswer;
                if (tmpPath == "token" && tmpRequest.HttpMethod == "POST")
                {
                    //登入-帳號密碼正確才發金鑰
                    NameValueCollection tmpForm = HttpUtility.ParseQueryString(tmpBody);
                    if (tmpForm["Account"] == args[1] && tmpForm["Password"] == args[2])
                    {
                        tmpToken = Guid.NewGuid().ToString("N");
                        tmpTokens.Add(tmpToken);
                        tmpAnswer = new { Status = 0, AccessToken = tmpToken };
                    }
                    else
                    {
                        tmpStatusCode = 401;
                        tmpAnswer = new { Message = "Account or Password is incorrect." };
                    }
                }
                else if (!tmpTokens.Contains(tmpToken))
                {
                    tmpStatusCode = 401;
                    tmpAnswer = new { Message = "Authorization has been denied for this request." };
                }
                else if (tmpPath == "import" && tmpRequest.HttpMethod == "POST")
                {
                    //傳送資料-須為xml，存下後回傳新的UploadID
                    try
                    {
                        XDocument.Parse(tmpBody);
                        String tmpUploadID = Guid.NewGuid().ToString();
                        tmpUploads.Add(tmpUploadID, tmpBody);
                        tmpAnswer = new { Status = 0, UploadID = tmpUploadID };
                    }
                    catch (XmlException ex)
                    {
                        tmpStatusCode = 400;
                        tmpAnswer = new { Message = "The request is invalid: " + ex.Message };
                    }
                }
                else if (tmpPath.StartsWith("import/") && tmpUploads.TryGetValue(tmpPath.Substring(7), out tmpXML))
                {
                    //上傳結果-每個沒有CustomName的Application一筆Failures，沒有就是[""]
                    List<String> tmpFailures = XDocument.Parse(tmpXML).Descendants("Application")
                        .Where(a => String.IsNullOrEmpty((String)a.Element("CustomName")))
                        .Select(a => (String)a.Element("CustomID") + ": CustomName is empty").ToList();
                    if (tmpFailures.Count == 0)
                        tmpFailures.Add("");
                    tmpAnswer = new { Status = 0, IsCompleted = true, Failures = tmpFailures };
                }
                else
                {
                    tmpStatusCode = 404;
                    tmpAnswer = new { Message = "No upload found: " + tmpPath };
                }
                byte[] tmpBytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(tmpAnswer));
                tmpContext.Response.StatusCode = tmpStatusCode;
                tmpContext.Response.ContentType = "application/json; charset=utf-8";
                tmpContext.Response.OutputStream.Write(tmpBytes, 0, tmpBytes.Length);
                tmpContext.Response.Close();
            }
        }
    }
}
