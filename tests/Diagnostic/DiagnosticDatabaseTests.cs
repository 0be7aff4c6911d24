/*
 * Runs the SQL statements kept in the plugin's Resources through DiagnosticSQLiteEngine against a
 * real SQLite file in the local application data folder, with parameters built as the model's
 * methods build them. The constructor deletes that file before each test so the engine creates a
 * new database. Add inserts one report and Read selects reports between two times with an optional
 * row limit. The tests check the created tables, date filtering, newest-first order, the limit,
 * removal, the sent flag and the lookup from a crash log text to an error id and its message.
 * Times read back are compared at whole-second precision through WholeSeconds.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Welletec.AU.DiagnosticNotificationPlugin;
using Welletec.AU.DiagnosticNotificationPlugin.Properties;
using Xunit;

namespace Welletec.Tests.Diagnostic
{
    /// <summary>
    /// База отчетов плагина диагностики: запросы из ресурсов с параметрами так, как их передает модель
    /// </summary>
    public class DiagnosticDatabaseTests
    {
        /// <summary>
        /// On Unix .NET resolves LocalApplicationData from XDG_DATA_HOME, which the first test
        /// redirects for a while to check folder creation.
        /// </summary>
        private static readonly string DatabasePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Welletec.AU.MetaData", "DiagnosticReport_Database.sqlite");

        private readonly DiagnosticSQLiteEngine engine;

        public DiagnosticDatabaseTests()
        {
            // Папку создает оболочка; каждый тест начинает с новой базы
            Directory.CreateDirectory(Path.GetDirectoryName(DatabasePath));
            // File.Delete does nothing when the file is absent, so this also works on a first run.
            File.Delete(DatabasePath);
            // The engine is made after the delete so it has to build the schema itself.
            engine = new DiagnosticSQLiteEngine();
        }

        // Как DiagnosticNotificationModel.AddReport
        private void Add(DateTime time, string path, DiagnosticCollectionType collection = DiagnosticCollectionType.MiniDump, int errorId = 0)
        {
            engine.ExecuteNonQuery(Resources.ReportTable_Insert,
                new SQLiteParameter("@collectiontype", collection),
                new SQLiteParameter("@servertype", DiagnosticServerType.DiagnosticServer),
                new SQLiteParameter("@reportdatetime", time),
                new SQLiteParameter("@path", path),
                new SQLiteParameter("@errorid", errorId),
                new SQLiteParameter("@sentflag", false),
                new SQLiteParameter("@result", true),
                new SQLiteParameter("@processname", "kStudy"),
                new SQLiteParameter("@info", "Сбой приложения"),
                new SQLiteParameter("isdeleted", false));
        }

        // Как DiagnosticNotificationModel.ReadDatabaseReports
        private DataTable Read(DateTime start, DateTime end, int limit = -1)
        {
            // The default limit of -1 is expected to return every matching row; a positive value
            // caps the count.
            return engine.ExecuteReader(Resources.ReportTable_SelectAll,
                new SQLiteParameter("@limitsize", limit),
                new SQLiteParameter("@endreportdatetime", end),
                new SQLiteParameter("@startreportdatetime", start));
        }

        private static DateTime WholeSeconds(object value)
        {
            // Parsing the text works whether the column comes back as DateTime or as a string, and
            // dropping the fraction lets a stored time match one in memory, e.g. 10:15:20.734 and
            // 10:15:20.1 both become 10:15:20.
            var t = DateTime.Parse(value.ToString());
            return new DateTime(t.Year, t.Month, t.Day, t.Hour, t.Minute, t.Second);
        }

        [Fact]
        public void NewDatabase_GetsItsTables_AndStartsAgainCleanly()
        {
            // A second engine on an existing file must find the tables already there without
            // failing or seeding twice.
            var again = new DiagnosticSQLiteEngine();

            var tables = again.ExecuteReader("SELECT name FROM sqlite_master WHERE type='table'").Rows
                .Cast<DataRow>().Select(r => r[0].ToString()).ToList();
            Assert.Contains("Reports", tables);
            Assert.Contains("Errors", tables);
            Assert.Contains("Messages", tables);
            // Errors is expected to hold exactly one seeded row; count(*) comes back as a 64-bit
            // integer, hence 1L.
            Assert.Equal(1L, again.ExecuteScalar("SELECT count(*) FROM Errors"));

            // Первый запуск у пользователя, у которого еще нет папки Welletec.AU.MetaData
            string data = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // Points LocalApplicationData at a new folder that lacks the app data folder, so the
            // engine must create the directory as well as the file.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            try
            {
                new DiagnosticSQLiteEngine();
                Assert.True(File.Exists(Path.Combine(data, "Welletec.AU.MetaData", "DiagnosticReport_Database.sqlite")));
                Directory.Delete(data, true);
            }
            finally
            {
                // Setting the variable to null removes it, so later tests use the normal folder
                // again.
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            }
        }

        [Fact]
        public void StoredReports_ComeBackWithinDates_NewestFirst_UpToTheLimit()
        {
            // The window is 30 days back to now: the report 2 days back is inside, the one 40 days
            // back outside, and the one at exactly end shows the end bound is inclusive.
            DateTime end = DateTime.Now;
            DateTime start = end.AddDays(-30);
            Add(end.AddDays(-2), "older", DiagnosticCollectionType.SOLog);
            Add(end, "newest");
            Add(end.AddDays(-40), "outside");

            var all = Read(start, end);
            // Expected newest first, without the report outside the window.
            Assert.Equal(new[] { "newest", "older" }, all.Rows.Cast<DataRow>().Select(r => r["Path"].ToString()));
            // Rows[1] is the older SOLog report, so its own columns are checked below.
            DataRow row = all.Rows[1];
            // Booleans come back as 1 or 0, so they are compared through their text.
            Assert.Equal(1, int.Parse(row["Result"].ToString()));
            Assert.Equal(0, int.Parse(row["SentFlag"].ToString()));
            // Enum.Parse accepts either a name or a number, so the check holds however the enum
            // was stored.
            Assert.Equal(DiagnosticCollectionType.SOLog, Enum.Parse(typeof(DiagnosticCollectionType), row["CollectionType"].ToString()));
            Assert.Equal(DiagnosticServerType.DiagnosticServer, Enum.Parse(typeof(DiagnosticServerType), row["ServerType"].ToString()));
            Assert.Equal("kStudy", row["ProcessName"]);
            Assert.Equal("Сбой приложения", row["Info"]);
            Assert.Equal(WholeSeconds(end.AddDays(-2)), WholeSeconds(row["ReportDateTime"]));

            var limited = Read(start, end, 1);
            // A limit of 1 keeps only the first row of the newest-first order.
            Assert.Equal("newest", Assert.Single(limited.Rows.Cast<DataRow>())["Path"]);
        }

        [Fact]
        public void RemovedReport_IsGone_WhenMatchedByTheTimeReadBack()
        {
            // "removed" is the newest report, so Rows[0] below is that row.
            DateTime now = DateTime.Now;
            Add(now, "removed");
            Add(now.AddMinutes(-1), "kept");
            DataRow read = Read(now.AddDays(-30), now).Rows[0];

            // Как RemoveReport: время отчета прочитано из базы с точностью до секунды
            engine.ExecuteNonQuery(Resources.ReportTable_Remove,
                new SQLiteParameter("@isdeleted", true),
                new SQLiteParameter("@path", read["Path"].ToString()),
                new SQLiteParameter("@processname", read["ProcessName"].ToString()),
                new SQLiteParameter("@info", read["Info"].ToString()),
                new SQLiteParameter("@reportdatetime", WholeSeconds(read["ReportDateTime"])));

            // Matching on the seconds-only time read back is expected to hide the removed row from
            // Read, leaving the minute-older one.
            Assert.Equal("kept", Assert.Single(Read(now.AddDays(-30), now).Rows.Cast<DataRow>())["Path"]);
        }

        [Fact]
        public void UpdateReportSentFlag_SetsTheFlagAndTheTime()
        {
            DateTime now = DateTime.Now;
            Add(now, "report", DiagnosticCollectionType.SOLog);
            // Five minutes later than the report, so SendingDateTime read back cannot be confused
            // with ReportDateTime.
            DateTime sent = now.AddMinutes(5);
            // Не константы: константа 0 выбрала бы конструктор SQLiteParameter(string, DbType)
            var collection = DiagnosticCollectionType.SOLog;
            var server = DiagnosticServerType.DiagnosticServer;

            // Как UpdateReportSentFlag
            engine.ExecuteNonQuery(Resources.ReportTable_UpdateSentFlag,
                new SQLiteParameter("@sentflag", true),
                new SQLiteParameter("@sendingdatetime", sent),
                new SQLiteParameter("@collectiontype", (int)collection),
                new SQLiteParameter("@servertype", (int)server),
                new SQLiteParameter("@path", "report"),
                new SQLiteParameter("@result", true),
                new SQLiteParameter("@processname", "kStudy"),
                new SQLiteParameter("@info", "Сбой приложения"));

            // Read filters on report time, so the row is found although its sending time lies
            // after the end bound.
            DataRow row = Read(now.AddDays(-30), now).Rows[0];
            Assert.Equal(1, int.Parse(row["SentFlag"].ToString()));
            // Both sides are cut to whole seconds before comparing.
            Assert.Equal(WholeSeconds(sent), WholeSeconds(row["SendingDateTime"]));
        }

        [Fact]
        public void KnownErrorText_FindsItsSolution_UnknownFindsNone()
        {
            // Текст записи журнала о сбое, как его передает сервис (SendReportDispatcher)
            object id = engine.ExecuteScalar(Resources.ErrorTable_SelectErrorID, new[] { new SQLiteParameter("@errormsg",
                "Application: kStudy.exe\r\nFramework Version: v4.0.30319\r\nException Info: System.OutOfMemoryException\r\n   at kStudy.Main()") });
            // The scalar comes back as an object whose type depends on the column; parsing its
            // text yields an int either way.
            int errorId = int.Parse(id.ToString());

            // Как сеттер DiagnosticReportContainer.ErrorID: сообщение, заголовок, ссылка
            DataRow row = engine.ExecuteReader(Resources.MessageAndErrorTables_SelectMessage, new SQLiteParameter("@errorid", errorId)).Rows[0];
            // The row's columns are, in order, message text, header and link.
            Assert.EndsWith("по ссылке.", row.ItemArray[0].ToString());
            Assert.Equal("Нехватка оперативной памяти", row.ItemArray[1]);
            Assert.StartsWith("https://", row.ItemArray[2].ToString());

            // An exception text with no known error is expected to give a null scalar, not a
            // default id.
            Assert.Null(engine.ExecuteScalar(Resources.ErrorTable_SelectErrorID, new[] { new SQLiteParameter("@errormsg",
                "Exception Info: System.IO.FileNotFoundException") }));
        }
    }
}
