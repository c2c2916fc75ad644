/*
 * Pushes per-company records to a remote service and then polls for their import results, keeping
 * two log tables in the database. The button handlers read the "SqlDbConnStr" connection string
 * and call DoTransData, which requests an access token and turns each company row into XML through
 * tmpXD. It can skip rows whose XML equals the last logged upload (ComparisonData), sends the rest
 * through tmpCP, and on success writes a CGSSLog row and inserts or updates the CGSSLogDistinct
 * row. After the loop DoSearchStatus takes a fresh token, asks for the result of each logged
 * UploadID and writes the status back into both tables, keyed by CustomID and UploadDateTime. The
 * three fields are shared by all these methods for the page's lifetime.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Transactions;
using System.Web.UI;
using System.Web.UI.WebControls;
using CGSSDataTransfer.DAT;
using Newtonsoft.Json;
using System.Configuration;
using System.Resources;

namespace CGSSWebTest
{
    public partial class WebForm1 : System.Web.UI.Page
    {
        /// <summary>
        /// XML helper: GetAPEntity maps a source DataRow to an Application, and TurnXMLString
        /// serializes a list of them into the string that is both sent and logged.
        /// </summary>
        XmlFormat tmpXD = new XmlFormat();
        /// <summary>
        /// Protocol client for the token request, the upload and the import-result query; its
        /// string responses are checked for the text "Message" to detect failure.
        /// </summary>
        CGSSProtocol tmpCP = new CGSSProtocol();
        /// <summary>
        /// Data-access helper used to read the source and log tables and to insert or update rows
        /// passed in as DataSets.
        /// </summary>
        CGSSDataTransferDAT01 TRD = new CGSSDataTransferDAT01();



        /// <summary>
        /// Nothing runs on load; all work starts from the button handlers.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
        }


        ///// <summary>
        ///// 傳送資料
        ///// </summary>
        ///// <param name="sender"></param>
        ///// <param name="e"></param>
        protected void Button1_Click(object sender, EventArgs e)
        {
            // If the "SqlDbConnStr" entry is missing, the indexer returns null and ToString throws
            // a NullReferenceException.
            String tmpconnectionText = ConfigurationManager.ConnectionStrings["SqlDbConnStr"].ToString();
            // Uses the defaults: year 0, no CustomID filter, comparison on. Only rows whose XML
            // differs from their last logged upload are sent.
            DoTransData(tmpconnectionText);

        }


        ///// <summary>
        ///// 查詢上傳結果狀態
        ///// </summary>
        ///// <param name="sender"></param>
        ///// <param name="e"></param>
        protected void Button3_Click(object sender, EventArgs e)
        {
            // Same connection string as the upload handler. DoTransData also calls DoSearchStatus
            // itself once an upload run finishes.
            String tmpconnectionText = ConfigurationManager.ConnectionStrings["SqlDbConnStr"].ToString();
            DoSearchStatus(tmpconnectionText);
        }

        /// <summary>
        /// Resends one company: only rows whose CustomID is in the list are processed, and
        /// comparison is off, so the XML is sent even if it equals the last upload.
        /// </summary>
        protected void Button4_Click(object sender, EventArgs e)
        {
            //同公司代號重發
            List<string> tmpLSCustomID = new List<string>();
            // Matching is exact and case-sensitive through List.Contains against
            // Application.CustomID.
            tmpLSCustomID.Add("Z10200002-10");

            String tmpconnectionText = ConfigurationManager.ConnectionStrings["SqlDbConnStr"].ToString();
            // 102 is passed on as the year to both GetTransCGSData and GetCGSSLogDistinct.
            DoTransData(tmpconnectionText, 102, tmpLSCustomID,false);
        }

        /// <summary>
        /// 傳送資料
        /// </summary>
        public void DoTransData(String tmpconnectionText, int tmpYear = 0, List<string> tmpLSCustomID = null,bool IsComparisonData = true)
        {
            //資料參數-公司-01
            DataTable tmpDT_GetCGSSParameter = getCGSSParameterDT(tmpconnectionText);
            //登入-資料參數-取得金鑰
            String AccessTokenJsonString = "";
            // The parameter table carries the login settings, and the reply is a raw JSON string.
            AccessTokenJsonString = tmpCP.getCGSSAccessToken(tmpDT_GetCGSSParameter);
            // Any reply containing "Message" counts as a login failure. The method returns quietly
            // with nothing sent and no status search.
            if (AccessTokenJsonString.Contains("Message"))
            {
                //不符合資料參數-請求登入(資料參數)=====
                return;
            }
            //符合資料參數-請求登入(資料參數)=====

            //收到的元件-登入-金鑰
            Response_AccessTokenStatus obj_Response_AccessTokenStatus = new Response_AccessTokenStatus();
            // The reply is parsed only after the "Message" check, so an error body is never read
            // as a token.
            obj_Response_AccessTokenStatus = JsonConvert.DeserializeObject<Response_AccessTokenStatus>(AccessTokenJsonString);
            // Only Status "0" continues. Any other status ends the run without sending or
            // searching.
            if (obj_Response_AccessTokenStatus.Status.Equals("0"))
            {
                //目標資料設定-公司設定(xml格式)
                DataTable tmpDT_GetTransCGSData = new DataTable();
                // The source rows and the upload log are read for the same year. The log snapshot
                // is read once here and is not reloaded inside the loop.
                tmpDT_GetTransCGSData = TRD.GetTransCGSData(tmpconnectionText, tmpYear);
                DataTable tmpDT_LogDistinct = new DataTable();
                // Later, its schema is cloned for the new log rows. It must therefore have
                // CustomID, UploadDateTime, UploadData, UploadID and UpLoadSuccessful columns.
                tmpDT_LogDistinct = TRD.GetCGSSLogDistinct(tmpconnectionText, tmpYear);
                //處理目標資料設定-公司設定(轉xml-傳送-存log)
                foreach (DataRow TransCGSData in tmpDT_GetTransCGSData.Rows)
                {
                    // This list holds at most one Application, so each company goes out in its own
                    // request and its own transaction.
                    List<Application> lsResponse_TransCGSData = new List<Application>();//一次只傳送一個公司
                    Application Application = new Application();
                    Application = tmpXD.GetAPEntity(TransCGSData);
                    // A null or empty filter list means every source row is sent.
                    if (tmpLSCustomID != null && tmpLSCustomID.Count > 0)
                    {
                        if (tmpLSCustomID.Contains(Application.CustomID))
                        {
                            lsResponse_TransCGSData.Add(Application);
                        }
                    }
                    else
                    {
                        lsResponse_TransCGSData.Add(Application);
                    }
                    // Rows dropped by the filter leave the list empty and are skipped entirely.
                    if (lsResponse_TransCGSData.Count > 0)
                    {

                        // The scope covers the send and both log writes for one company. Database
                        // work that enlists in it is rolled back if anything throws before
                        // Complete, but the remote send cannot be undone.
                        using (TransactionScope scope =
                               new TransactionScope())
                        {
                            try
                            {
                                //目標資料設定-依公司設定(xml格式)撈"傳送資料"
                                String tmpCGSSXMLData = "";
                                // This exact string is what ComparisonData compares and what is
                                // stored as UploadData, so any change in serialization makes every
                                // company look changed.
                                tmpCGSSXMLData = tmpXD.TurnXMLString(lsResponse_TransCGSData);

                                //串log-CustomID與值一致-不回傳token-直接顯示必須錯誤訊息即可==============
                                if (IsComparisonData)
                                {
                                    // True means no logged upload for this CustomID or different
                                    // data. False skips the send with nothing written.
                                    if (ComparisonData(tmpCGSSXMLData, TransCGSData, tmpDT_LogDistinct))
                                    {
                                        String tmpCGSSSendJST = "";
                                        tmpCGSSSendJST = tmpCP.CGSSSendData(tmpDT_GetCGSSParameter, tmpCGSSXMLData, obj_Response_AccessTokenStatus.AccessToken.ToString());
                                        // On failure no log row is written, so the log keeps its
                                        // previous state and the next run compares against it and
                                        // tries again.
                                        if (tmpCGSSSendJST.Contains("Message"))
                                        {
                                            //傳輸失敗
                                            Response_errorStatus obj_Response_errorStatus = new Response_errorStatus();
                                            obj_Response_errorStatus = JsonConvert.DeserializeObject<Response_errorStatus>(tmpCGSSSendJST);
                                        }
                                        else
                                        {
                                            Response_Successful tmpResponse_Successful = new Response_Successful();
                                            tmpResponse_Successful = JsonConvert.DeserializeObject<Response_Successful>(tmpCGSSSendJST);
                                            //傳輸成功
                                            DataSet dsLog = new DataSet();
                                            DataTable tmpDT_Log = new DataTable();
                                            // Clone copies only the schema, not the rows, giving a
                                            // one-row table with the log's column layout.
                                            tmpDT_Log = tmpDT_LogDistinct.Clone();
                                            tmpDT_Log.TableName = "CGSSLog";
                                            DataRow tmpDR_Log = tmpDT_Log.NewRow();
                                            tmpDR_Log["CustomID"] = TransCGSData["CustomID"].ToString();
                                            // This local timestamp later serves, together with
                                            // CustomID, as the key DoSearchStatus uses to update
                                            // both tables.
                                            tmpDR_Log["UploadDateTime"] = DateTime.Now;
                                            tmpDR_Log["UploadData"] = tmpCGSSXMLData;
                                            // The UploadID returned by the service is what
                                            // DoSearchStatus later queries.
                                            tmpDR_Log["UploadID"] = tmpResponse_Successful.UploadID;
                                            tmpDR_Log["UpLoadSuccessful"] = "1";
                                            tmpDT_Log.Rows.Add(tmpDR_Log);
                                            // The table is named CGSSLog before being wrapped,
                                            // while SaveLogDistinct_Import builds its own copy
                                            // named CGSSLogDistinct.
                                            dsLog.Tables.Add(tmpDT_Log);
                                            //寫log-目標資料設定-公司(儲存成功)
                                            SaveLog_Import(tmpconnectionText, dsLog);
                                            //寫機器準則log-目標資料設定-公司(儲存成功)
                                            SaveLogDistinct_Import(tmpconnectionText, tmpDT_Log, tmpDT_LogDistinct);
                                        }
                                    }
                                }
                                else
                                {
                                    // Same send-and-log steps as the comparison branch, without
                                    // the equality check.
                                    String tmpCGSSSendJST = "";
                                    tmpCGSSSendJST = tmpCP.CGSSSendData(tmpDT_GetCGSSParameter, tmpCGSSXMLData, obj_Response_AccessTokenStatus.AccessToken.ToString());
                                    if (tmpCGSSSendJST.Contains("Message"))
                                    {
                                        //傳輸失敗
                                        Response_errorStatus obj_Response_errorStatus = new Response_errorStatus();
                                        obj_Response_errorStatus = JsonConvert.DeserializeObject<Response_errorStatus>(tmpCGSSSendJST);
                                    }
                                    else
                                    {
                                        Response_Successful tmpResponse_Successful = new Response_Successful();
                                        tmpResponse_Successful = JsonConvert.DeserializeObject<Response_Successful>(tmpCGSSSendJST);
                                        //傳輸成功
                                        DataSet dsLog = new DataSet();
                                        DataTable tmpDT_Log = new DataTable();
                                        tmpDT_Log = tmpDT_LogDistinct.Clone();
                                        tmpDT_Log.TableName = "CGSSLog";
                                        DataRow tmpDR_Log = tmpDT_Log.NewRow();
                                        tmpDR_Log["CustomID"] = TransCGSData["CustomID"].ToString();
                                        tmpDR_Log["UploadDateTime"] = DateTime.Now;
                                        tmpDR_Log["UploadData"] = tmpCGSSXMLData;
                                        tmpDR_Log["UploadID"] = tmpResponse_Successful.UploadID;
                                        tmpDR_Log["UpLoadSuccessful"] = "1";
                                        tmpDT_Log.Rows.Add(tmpDR_Log);
                                        dsLog.Tables.Add(tmpDT_Log);
                                        //寫log-目標資料設定-公司(儲存成功)
                                        SaveLog_Import(tmpconnectionText, dsLog);
                                        //寫機器準則log-目標資料設定-公司(儲存成功)
                                        SaveLogDistinct_Import(tmpconnectionText, tmpDT_Log, tmpDT_LogDistinct);
                                    }


                                }

                                // This is reached after a successful send, a failed send or a
                                // skipped send, since none of them throw.
                                scope.Complete();
                            }
                            catch (Exception)
                            {
                                // The rethrow ends the whole loop. Later companies are not sent,
                                // and DoSearchStatus is not called.
                                throw;
                            }
                        }
                    }
                }
                //執行完上傳之後就執行搜尋
                DoSearchStatus(tmpconnectionText);
            }
        }

        /// <summary>
        /// 比對傳送資料和已上傳資料是否一致，決定是否傳送
        /// </summary>
        /// <param name="tmpSendXMLString"></param>
        /// <param name="tmpRow"></param>
        /// <param name="tmpDT_LogDistinct"></param>
        /// <returns></returns>
        public bool ComparisonData(string tmpSendXMLString, DataRow tmpRow, DataTable tmpDT_LogDistinct)
        {
            // Defaults to sending. It turns false only when a logged row exists for this CustomID
            // and its UploadData is identical.
            bool ISSend = true;
            if (tmpDT_LogDistinct.Rows.Count > 0)
            {
                // Single quotes are doubled to escape the DataTable.Select literal; for example
                // O'Neil becomes CustomID='O''Neil'.
                String strExpr = "CustomID='" + tmpRow["CustomID"].ToString().Replace("'", "''") + "'";
                DataRow[] foundRows = tmpDT_LogDistinct.Select(strExpr);
                if (foundRows != null && foundRows.Count() > 0)
                {
                    // Only the first match is compared, so one row per CustomID is expected in the
                    // snapshot.
                    String tmpUploadXMLString = foundRows[0]["UploadData"].ToString();
                    // Ordinal, case-sensitive comparison of the whole XML; any difference, even
                    // whitespace, counts as changed.
                    if (tmpSendXMLString.Equals(tmpUploadXMLString))
                    {

                        //已傳送過的資料和即將上傳的資料一致，不傳送	
                        ISSend = false;
                    }
                }
                else
                {
                    //LogDistinct.log與即將上傳的資料(公司代號)不一致，繼續上傳
                }
            }
            else
            {
                //log為空，繼續上傳
            }

            return ISSend;
        }


        /// <summary>
        /// 儲存log
        /// </summary>
        public void SaveLog_Import(String tmpConnectionTxt, DataSet tmpDataSet)
        {
            //目標資料設定-依公司(儲存成功)=========
            //tmpDataSet  CustomID ,UploadData ,UploadDateTime,UploadID ,UpLoadSuccessful 
            TRD.InsertDataFromDataTable(tmpConnectionTxt, tmpDataSet);
        }

        /// <summary>
        /// 儲存LogDistinct
        /// </summary>
        public void SaveLogDistinct_Import(String tmpConnectionTxt, DataTable tmpDT_Log, DataTable tmpDT_LogDistinct)
        {
            //目標資料設定-依公司(儲存成功)=========
            //寫機器準則log.log-目標資料設定-公司(儲存成功)
            //tmpDataSet  CustomID ,UploadData ,UploadDateTime,UploadID ,UpLoadSuccessful 

            String strExpr = "CustomID='" + tmpDT_Log.Rows[0]["CustomID"].ToString().Replace("'", "''") + "'";
            // Searches the in-memory snapshot taken before the loop, not the database. Only the
            // first row of tmpDT_Log is used; DoTransData always passes exactly one.
            DataRow[] foundRows = tmpDT_LogDistinct.Select(strExpr);
            // A found CustomID is updated in place. Otherwise a new row is inserted, keeping one
            // row per company.
            if (foundRows != null && foundRows.Count() > 0)
            {
                //如果有找到相同的公司代號，update相關欄位
                DataSet tmpUpdateDataset = new DataSet();
                DataTable tmpUpdateDatatable = new DataTable();
                // Cloned from the snapshot so column types match the stored table.
                tmpUpdateDatatable = tmpDT_LogDistinct.Clone();
                tmpUpdateDatatable.TableName = "CGSSLogDistinct";


                DataRow tmpUpdateDataRow = tmpUpdateDatatable.NewRow();
                List<string> tmpUpdateKey = new List<string>();

                tmpUpdateDataRow["CustomID"] = tmpDT_Log.Rows[0]["CustomID"];
                tmpUpdateDataRow["UploadDateTime"] = tmpDT_Log.Rows[0]["UploadDateTime"];
                tmpUpdateDataRow["UploadData"] = tmpDT_Log.Rows[0]["UploadData"];
                tmpUpdateDataRow["UploadID"] = tmpDT_Log.Rows[0]["UploadID"];
                // Stored as a string, matching the "1" written to CGSSLog.
                tmpUpdateDataRow["UpLoadSuccessful"] = tmpDT_Log.Rows[0]["UpLoadSuccessful"].ToString();

                tmpUpdateDatatable.Rows.Add(tmpUpdateDataRow);
                tmpUpdateDataset.Tables.Add(tmpUpdateDatatable);


                // CustomID is the only key, so the company's single row is overwritten with the
                // latest upload.
                tmpUpdateKey.Add("CustomID");
                TRD.UpdateDataFromDataTable(tmpConnectionTxt, tmpUpdateDataset, tmpUpdateKey);
            }
            else
            {
                // Insert path for a company with no row in the snapshot.
                DataSet tmpInsertDataset = new DataSet();
                DataTable tmpInsertDataTable = new DataTable();
                tmpInsertDataTable = tmpDT_LogDistinct.Clone();
                tmpInsertDataTable.TableName = "CGSSLogDistinct";


                DataRow tmpInsertDataRow = tmpInsertDataTable.NewRow();

                tmpInsertDataRow["CustomID"] = tmpDT_Log.Rows[0]["CustomID"];
                tmpInsertDataRow["UploadDateTime"] = tmpDT_Log.Rows[0]["UploadDateTime"];
                tmpInsertDataRow["UploadData"] = tmpDT_Log.Rows[0]["UploadData"];
                tmpInsertDataRow["UploadID"] = tmpDT_Log.Rows[0]["UploadID"];
                tmpInsertDataRow["UpLoadSuccessful"] = tmpDT_Log.Rows[0]["UpLoadSuccessful"].ToString();

                tmpInsertDataTable.Rows.Add(tmpInsertDataRow);
                tmpInsertDataset.Tables.Add(tmpInsertDataTable);

                // Insert goes through the same helper SaveLog_Import uses.
                TRD.InsertDataFromDataTable(tmpConnectionTxt, tmpInsertDataset);
            }
        }


        /// <summary>
        /// 查詢上傳結果狀態
        /// </summary>
        public void DoSearchStatus(String tmpconnectionText, int tmpYear=0)
        {
            //資料參數-公司-01
            DataTable tmpDT_GetCGSSParameter = getCGSSParameterDT(tmpconnectionText);
            //登入-資料參數-取得金鑰
            String AccessTokenJsonString = "";
            // Takes its own token, so it also works when called alone from Button3.
            AccessTokenJsonString = tmpCP.getCGSSAccessToken(tmpDT_GetCGSSParameter);
            if (AccessTokenJsonString.Contains("Message"))
            {
                //不符合資料參數-請求登入(資料參數)=====
                return;
            }
            //符合資料參數-請求登入(資料參數)=====

            //收到的元件-登入-金鑰
            Response_AccessTokenStatus obj_Response_AccessTokenStatus = new Response_AccessTokenStatus();
            obj_Response_AccessTokenStatus = JsonConvert.DeserializeObject<Response_AccessTokenStatus>(AccessTokenJsonString);
            // Any status other than "0" ends the search with nothing updated.
            if (obj_Response_AccessTokenStatus.Status.Equals("0"))
            {
                //目標資料設定-公司設定(xml格式)
                DataTable tmpDT_GetTransCGSData = new DataTable();
                tmpDT_GetTransCGSData = TRD.GetTransCGSData(tmpconnectionText, tmpYear);

                DataTable tmpDT_GetCGSSLogDistinct = new DataTable();
                //撈機器準則log(成功-To import)
                tmpDT_GetCGSSLogDistinct = TRD.GetCGSSLogDistinct_Search(tmpconnectionText, tmpYear);

                //搜尋查詢
                foreach (DataRow tmpCGSSLogDistinct_Row in tmpDT_GetCGSSLogDistinct.Rows)
                {
                    //呼叫webclient以透過程式方式傳送 HTTP 要求並從資源接收 HTTP 回應。
                    String[] textarray = tmpCP.SearchImportResult(tmpDT_GetCGSSParameter,
                        obj_Response_AccessTokenStatus.AccessToken.ToString(),
                        tmpCGSSLogDistinct_Row["UploadID"].ToString()
                        );

                    //修改log.log(Search Log)-搜尋查詢結果(成功)
                    //修改logDistinct.log(Search Log)-搜尋查詢結果(成功)

                    List<String> lsUpdateKey = new List<String>();
                    // One small DataSet per logged row, holding only the key and status columns
                    // that the update needs.
                    DataSet dsUpdateKey = new DataSet();
                    DataTable dtUpdateKey = new DataTable();
                    dtUpdateKey.Columns.Add("CustomID");
                    dtUpdateKey.Columns.Add("Status");
                    dtUpdateKey.Columns.Add("StatusSearchDateTime", typeof(DateTime));
                    dtUpdateKey.Columns.Add("UploadDateTime", typeof(DateTime));
                    // The name CGSSLogDistinct is set to match the table updated by the same call
                    // as CGSSLog.
                    dtUpdateKey.TableName = "CGSSLogDistinct";

                    DataRow drUpdateKey = dtUpdateKey.NewRow();
                    // CustomID and UploadDateTime come from the log-distinct row. The CGSSLog row
                    // written in the same upload has the same values, so one key finds both.
                    drUpdateKey["CustomID"] = tmpCGSSLogDistinct_Row["CustomID"].ToString();
                    drUpdateKey["UploadDateTime"] = tmpCGSSLogDistinct_Row["UploadDateTime"];

                    // These two strings are compared byte for byte with textarray[1]. Any other
                    // spacing or a non-empty Failures list falls to the last branch.
                    String tmpCompletedJST = "{\"Status\":0,\"IsCompleted\":true,\"Failures\":[\"\"]}";
                    String tmpNotCompletedJST = "{\"Status\":0,\"IsCompleted\":false,\"Failures\":[\"\"]}";
                    // Completed gives "OK", not completed leaves Status empty, and any other reply
                    // is stored as Status unchanged.
                    if (textarray[1].Equals(tmpCompletedJST))
                        drUpdateKey["Status"] = "OK";
                    else if (textarray[1].Equals(tmpNotCompletedJST))
                    {
                        //未扣完需要重查
                        drUpdateKey["Status"] = "";
                    }
                    else
                        drUpdateKey["Status"] = textarray[1];

                    // Records when this query ran, whatever the result.
                    drUpdateKey["StatusSearchDateTime"] = DateTime.Now;
                    dtUpdateKey.Rows.Add(drUpdateKey);
                    dsUpdateKey.Tables.Add(dtUpdateKey);

                    DataTable dtLogUpdateKey = new DataTable();
                    // Copy copies the schema and the row, so the same status also goes to CGSSLog
                    // under the other table name.
                    dtLogUpdateKey = dtUpdateKey.Copy();
                    dtLogUpdateKey.TableName = "CGSSLog";
                    dsUpdateKey.Tables.Add(dtLogUpdateKey);

                    // Composite key: rows in both tables are matched on CustomID and
                    // UploadDateTime together.
                    lsUpdateKey.Add("CustomID");
                    lsUpdateKey.Add("UploadDateTime");

                    SaveLogDistinct_Search(tmpconnectionText, dsUpdateKey, lsUpdateKey);
                }
            }
        }



        public void SaveLogDistinct_Search(String tmpConnectionTxt, DataSet tmpUpdateDataset, List<String> tmpUpdateKey)
        {
            // One call applies the same key list to every table in the DataSet.
            TRD.UpdateDataFromDataTable(tmpConnectionTxt, tmpUpdateDataset, tmpUpdateKey);
        }




        /// <summary>
        /// 傳送資料——套過前端封裝Code-取得資料參數
        /// </summary>
        /// <param name="tmpconnectionText"></param>
        /// <returns></returns>
        public DataTable getCGSSParameterDT(String tmpconnectionText)
        {
            // Uses a new data-access instance rather than the TRD field. The returned table is
            // passed to every tmpCP call.
            CGSSDataTransferDAT01 CGSSDataTransferDAT01 = new CGSSDataTransferDAT01();
            return CGSSDataTransferDAT01.GetCGSSParameter(tmpconnectionText);
        }

    }
}
