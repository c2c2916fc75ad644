/*
 * Reads the parameter, company-setting and upload-log tables into DataTables, and writes DataSets
 * back as one INSERT or UPDATE per row. Every read goes through GetDataTable, which binds one
 * integer @Year parameter, so the filtering queries share the rule that 0 means all years. Every
 * write goes through ExecuteDataSet. It opens one connection for the whole DataSet and asks the
 * supplied builder for one SQL text per DataTable, using the table name and column names. It then
 * runs that text once per row, binding each column as a parameter of the same name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Npgsql;

namespace CGSSDataTransfer.DAT
{
    /// <summary>
    /// CGSS資料存取(PostgreSQL)，連線在TransactionScope內開啟時自動加入交易
    /// </summary>
    public class CGSSDataTransferDAT01
    {
        //機器準則log-依年度(0=全部)找目標資料設定的公司代號
        const String tmpLogDistinctSQL = "SELECT * FROM CGSSLogDistinct WHERE (@Year = 0 OR CustomID IN (SELECT CustomID FROM TransCGSData WHERE Year = @Year))";

        /// <summary>
        /// 資料參數(ServiceUrl, Account, Password)
        /// </summary>
        public DataTable GetCGSSParameter(String tmpconnectionText)
        {
            return GetDataTable(tmpconnectionText, "SELECT * FROM CGSSParameter", 0);
        }

        /// <summary>
        /// 目標資料設定-公司設定(年度，0=全部)
        /// </summary>
        public DataTable GetTransCGSData(String tmpconnectionText, int tmpYear)
        {
            // With 102, only rows whose Year is 102 come back; with 0, the first test is true, so
            // every row comes back.
            return GetDataTable(tmpconnectionText, "SELECT * FROM TransCGSData WHERE @Year = 0 OR Year = @Year", tmpYear);
        }

        /// <summary>
        /// 機器準則log(每家公司最後一次上傳)
        /// </summary>
        public DataTable GetCGSSLogDistinct(String tmpconnectionText, int tmpYear)
        {
            return GetDataTable(tmpconnectionText, tmpLogDistinctSQL, tmpYear);
        }

        /// <summary>
        /// 機器準則log(上傳成功-尚無查詢結果或未扣完)
        /// </summary>
        public DataTable GetCGSSLogDistinct_Search(String tmpconnectionText, int tmpYear)
        {
            // Narrows the same log query to uploads marked successful whose Status is still null
            // or empty; COALESCE treats both of those alike.
            return GetDataTable(tmpconnectionText, tmpLogDistinctSQL + " AND UpLoadSuccessful = '1' AND COALESCE(Status, '') = ''", tmpYear);
        }

        /// <summary>
        /// 新增-每個DataTable的每一列新增到TableName的資料表
        /// </summary>
        public void InsertDataFromDataTable(String tmpconnectionText, DataSet tmpDataSet)
        {
            // For table T with columns CustomID and Year, the builder gives INSERT INTO T
            // (CustomID,Year) VALUES (@CustomID,@Year). Names are concatenated into the text,
            // while values travel only as parameters.
            ExecuteDataSet(tmpconnectionText, tmpDataSet, (tmpTableName, tmpColumns) =>
                "INSERT INTO " + tmpTableName + " (" + String.Join(",", tmpColumns) + ") VALUES (" + String.Join(",", tmpColumns.Select(c => "@" + c)) + ")");
        }

        /// <summary>
        /// 修改-依tmpUpdateKey欄位找到資料列，修改其他欄位
        /// </summary>
        public void UpdateDataFromDataTable(String tmpconnectionText, DataSet tmpDataSet, List<String> tmpUpdateKey)
        {
            ExecuteDataSet(tmpconnectionText, tmpDataSet, (tmpTableName, tmpColumns) =>
            {
                // Keys are matched against tmpUpdateKey without regard to case, but they keep the
                // DataTable's spelling, so they match the parameter names that ExecuteDataSet
                // binds.
                List<String> tmpKeys = tmpColumns.Where(c => tmpUpdateKey.Contains(c, StringComparer.OrdinalIgnoreCase)).ToList();
                // With columns UploadID and Status and key UploadID, this gives UPDATE T SET
                // Status = @Status WHERE UploadID = @UploadID. Every non-key column is set, and a
                // key name missing from the columns is ignored.
                return "UPDATE " + tmpTableName + " SET " + String.Join(",", tmpColumns.Except(tmpKeys).Select(c => c + " = @" + c))
                    + " WHERE " + String.Join(" AND ", tmpKeys.Select(c => c + " = @" + c));
            });
        }

        private DataTable GetDataTable(String tmpconnectionText, String tmpSQL, int tmpYear)
        {
            DataTable tmpDT = new DataTable();
            using (NpgsqlConnection tmpConn = new NpgsqlConnection(tmpconnectionText))
            using (NpgsqlDataAdapter tmpDA = new NpgsqlDataAdapter(tmpSQL, tmpConn))
            {
                // The name Year binds @Year in the SQL. Fill opens and closes the connection
                // itself, so no Open call is needed here.
                tmpDA.SelectCommand.Parameters.AddWithValue("Year", tmpYear);
                tmpDA.Fill(tmpDT);
            }
            return tmpDT;
        }

        private void ExecuteDataSet(String tmpconnectionText, DataSet tmpDataSet, Func<String, List<String>, String> tmpGetSQL)
        {
            using (NpgsqlConnection tmpConn = new NpgsqlConnection(tmpconnectionText))
            {
                tmpConn.Open();
                foreach (DataTable tmpDT in tmpDataSet.Tables)
                {
                    List<String> tmpColumns = tmpDT.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();
                    // The SQL is built once per table and reused for each row; a table with no
                    // rows executes nothing.
                    String tmpSQL = tmpGetSQL(tmpDT.TableName, tmpColumns);
                    foreach (DataRow tmpRow in tmpDT.Rows)
                    {
                        // A new command per row keeps each row's parameters apart. An exception
                        // from any row ends the loop, and the remaining rows are never sent.
                        using (NpgsqlCommand tmpCmd = new NpgsqlCommand(tmpSQL, tmpConn))
                        {
                            foreach (String tmpColumn in tmpColumns)
                                tmpCmd.Parameters.AddWithValue(tmpColumn, tmpRow[tmpColumn]);
                            tmpCmd.ExecuteNonQuery();
                        }
                    }
                }
            }
        }
    }
}
