/*
 * Runs WebForm1's upload and search jobs against a local PostgreSQL cgss database and the
 * in-process CGSSServer, then inspects CGSSLog and CGSSLogDistinct. The static constructor starts
 * the server once on a background thread and waits until port 8091 accepts connections. The
 * instance constructor runs before each test: it empties the company and log tables and points
 * CGSSParameter at that server with the correct password. xUnit runs the tests of one class one at
 * a time, so each test starts from this reset state.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Net.Sockets;
using System.Threading;
using Npgsql;
using Xunit;

namespace CGSSWebTest.Tests
{
    /// <summary>
    /// 透過WebForm1測試三個工作(PostgreSQL cgss資料庫 + CGSS替代服務在127.0.0.1:8091)
    /// </summary>
    public class WebForm1Tests
    {
        const String tmpconnectionText = "Host=127.0.0.1;Database=cgss;Username=cgss;Password=cgss";

        static WebForm1Tests()
        {
            new Thread(() => CGSSServer.Program.Main(new[] { "http://127.0.0.1:8091/", "cgss", "cgss" })) { IsBackground = true }.Start();
            while (true)
            {
                // A successful connect-and-close proves the listener is up; each refusal waits 100
                // ms and tries again, with no limit on attempts.
                try { new TcpClient("127.0.0.1", 8091).Close(); break; }
                catch (SocketException) { Thread.Sleep(100); }
            }
        }

        public WebForm1Tests()
        {
            // CGSSParameter is only updated, never cleared, so it must already hold a row. The
            // reset also undoes the wrong password and unused port that the login test leaves
            // behind.
            Execute("DELETE FROM TransCGSData; DELETE FROM CGSSLog; DELETE FROM CGSSLogDistinct; UPDATE CGSSParameter SET ServiceUrl = 'http://127.0.0.1:8091/', Password = 'cgss'");
        }

        [Fact]
        public void DoTransData_SendsEachCompanyOnceAndAgainWhenChanged()
        {
            // No column list is given, so the values follow the table's own column order, with the
            // year first.
            Execute("INSERT INTO TransCGSData VALUES (102, 'A01', '甲公司'), (103, 'A02', '乙公司')");
            new WebForm1().DoTransData(tmpconnectionText);
            DataTable tmpDT = Query("SELECT * FROM CGSSLogDistinct ORDER BY CustomID");
            Assert.Equal(2, tmpDT.Rows.Count);
            foreach (DataRow tmpRow in tmpDT.Rows)
            {
                Assert.Equal("OK", tmpRow["Status"]);
                Assert.Equal(1, Query("SELECT * FROM CGSSLog WHERE UploadID = '" + tmpRow["UploadID"] + "' AND Status = 'OK'").Rows.Count);
            }

            // A second run over unchanged data adds no log rows, because each company's XML equals
            // its last upload.
            new WebForm1().DoTransData(tmpconnectionText);
            Assert.Equal(2, Query("SELECT * FROM CGSSLog").Rows.Count);

            // Only A02 is resent, which gives three log rows. A01 keeps its UploadID, and A02 gets
            // a new one whose UploadData holds the new name, with still one distinct row per
            // company.
            Execute("UPDATE TransCGSData SET CustomName = '丙公司' WHERE CustomID = 'A02'");
            new WebForm1().DoTransData(tmpconnectionText);
            Assert.Equal(3, Query("SELECT * FROM CGSSLog").Rows.Count);
            DataTable tmpDT2 = Query("SELECT * FROM CGSSLogDistinct ORDER BY CustomID");
            Assert.Equal(tmpDT.Rows[0]["UploadID"], tmpDT2.Rows[0]["UploadID"]);
            Assert.NotEqual(tmpDT.Rows[1]["UploadID"], tmpDT2.Rows[1]["UploadID"]);
            Assert.Contains("丙公司", tmpDT2.Rows[1]["UploadData"].ToString());
            Assert.Equal(2, tmpDT2.Rows.Count);
        }

        [Fact]
        public void DoTransData_SendsOnlyThatYear()
        {
            Execute("INSERT INTO TransCGSData VALUES (102, 'A01', '甲公司'), (103, 'A02', '乙公司')");
            // Year 102 limits the run to A01, the only company set for that year.
            new WebForm1().DoTransData(tmpconnectionText, 102);
            Assert.Equal("A01", Query("SELECT CustomID FROM CGSSLog").Rows[0][0]);
            Assert.Equal(1, Query("SELECT * FROM CGSSLogDistinct").Rows.Count);
        }

        [Fact]
        public void DoSearchStatus_WritesFailures()
        {
            Execute("INSERT INTO TransCGSData VALUES (102, 'A03', NULL)");
            new WebForm1().DoTransData(tmpconnectionText);
            // Clearing Status makes the uploads match GetCGSSLogDistinct_Search, which picks
            // successful uploads whose Status is null or empty.
            Execute("UPDATE CGSSLog SET Status = NULL; UPDATE CGSSLogDistinct SET Status = NULL");
            new WebForm1().DoSearchStatus(tmpconnectionText);
            // The null name reaches the server as an empty CustomName, so the result holds one
            // failure for A03; the reply text is expected verbatim in both log tables.
            String tmpFailures = "{\"Status\":0,\"IsCompleted\":true,\"Failures\":[\"A03: CustomName is empty\"]}";
            Assert.Equal(tmpFailures, Query("SELECT Status FROM CGSSLogDistinct").Rows[0][0]);
            Assert.Equal(tmpFailures, Query("SELECT Status FROM CGSSLog").Rows[0][0]);
        }

        [Fact]
        public void DoTransData_ResendsSameCustomIDWithoutComparison()
        {
            Execute("INSERT INTO TransCGSData VALUES (102, 'Z10200002-10', '甲公司'), (102, 'A04', '乙公司')");
            new WebForm1().DoTransData(tmpconnectionText);
            // With year 102, a list holding only Z10200002-10, and false, the run sends that
            // company again despite unchanged data and leaves A04 at one log row.
            new WebForm1().DoTransData(tmpconnectionText, 102, new List<string> { "Z10200002-10" }, false);
            Assert.Equal(2, Query("SELECT * FROM CGSSLog WHERE CustomID = 'Z10200002-10' AND Status = 'OK'").Rows.Count);
            Assert.Equal(1, Query("SELECT * FROM CGSSLog WHERE CustomID = 'A04'").Rows.Count);
        }

        [Fact]
        public void DoTransData_RefusedLogInWritesNothing()
        {
            Execute("INSERT INTO TransCGSData VALUES (102, 'A05', '甲公司')");
            //密碼錯誤
            Execute("UPDATE CGSSParameter SET Password = 'wrong'");
            // A wrong password gets a 401, and port 8099 has no listener; in both cases the login
            // fails and neither log table gains a row.
            new WebForm1().DoTransData(tmpconnectionText);
            //服務未啟動
            Execute("UPDATE CGSSParameter SET ServiceUrl = 'http://127.0.0.1:8099/', Password = 'cgss'");
            new WebForm1().DoTransData(tmpconnectionText);
            Assert.Equal(0, Query("SELECT * FROM CGSSLog").Rows.Count);
            Assert.Equal(0, Query("SELECT * FROM CGSSLogDistinct").Rows.Count);
        }

        [Fact]
        public void DoTransData_LogDistinctFailureThrowsAndRollsBackLog()
        {
            Execute("INSERT INTO TransCGSData VALUES (102, 'A06', '甲公司')");
            // This constraint makes the distinct-log write for A06 fail, while inserts into
            // CGSSLog are still allowed.
            Execute("ALTER TABLE CGSSLogDistinct ADD CONSTRAINT tmpFail CHECK (CustomID <> 'A06')");
            try
            {
                //失敗不可被吞掉
                Assert.Throws<PostgresException>(() => new WebForm1().DoTransData(tmpconnectionText));
            }
            finally
            {
                // The constraint is dropped in finally so that later tests are not blocked by it
                // even when the assertion fails.
                Execute("ALTER TABLE CGSSLogDistinct DROP CONSTRAINT tmpFail");
            }
            // No CGSSLog row is left, so the log insert was rolled back together with the failed
            // distinct write.
            Assert.Equal(0, Query("SELECT * FROM CGSSLog").Rows.Count);
        }

        [Fact]
        public void ComparisonData_SendsUnlessSameXML()
        {
            DataTable tmpDT = new DataTable();
            tmpDT.Columns.Add("CustomID");
            tmpDT.Columns.Add("UploadData");
            DataRow tmpRow = tmpDT.NewRow();
            // An apostrophe in the ID checks that the lookup in the log table copes with a quote
            // character.
            tmpRow["CustomID"] = "A'07";
            WebForm1 tmpWebForm1 = new WebForm1();
            //log為空
            Assert.True(tmpWebForm1.ComparisonData("<a/>", tmpRow, tmpDT));
            tmpDT.Rows.Add("A'07", "<a/>");
            //已上傳資料一致
            Assert.False(tmpWebForm1.ComparisonData("<a/>", tmpRow, tmpDT));
            //已上傳資料不一致
            Assert.True(tmpWebForm1.ComparisonData("<b/>", tmpRow, tmpDT));
        }

        static DataTable Query(String tmpSQL)
        {
            DataTable tmpDT = new DataTable();
            new NpgsqlDataAdapter(tmpSQL, tmpconnectionText).Fill(tmpDT);
            return tmpDT;
        }

        /// <summary>
        /// One command can carry several statements separated by semicolons, as the constructor's
        /// reset does.
        /// </summary>
        static void Execute(String tmpSQL)
        {
            using (NpgsqlConnection tmpConn = new NpgsqlConnection(tmpconnectionText))
            {
                tmpConn.Open();
                new NpgsqlCommand(tmpSQL, tmpConn).ExecuteNonQuery();
            }
        }
    }
}
