/*
 * Keeps a per-user SQLite database file under the local application data folder and offers three
 * query helpers. Each helper opens its own connection, registers the REGEXP function on it, binds
 * any parameters, runs the query and disposes everything before returning. The only thing the
 * calls share is the fixed file path. The constructor creates the file and the report table only
 * when the file is missing. It then runs the error-table, message-table and message-prefill
 * scripts from resources on every construction, including against an existing database.
 */
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Runtime.CompilerServices;
using Welletec.AU.DiagnosticNotificationPlugin.Properties;

namespace Welletec.AU.DiagnosticNotificationPlugin
{
    /// <summary>
    /// Класс базы данных
    /// </summary>
    public class DiagnosticSQLiteEngine
    {
        /// <summary>
        /// Built on each access from DatabasePath alone, so the SQLite provider's defaults apply to
        /// every other connection setting.
        /// </summary>
        private string DatabaseConnectionString => "Data Source=" + DatabasePath;
        /// <summary>
        /// Computed once per instance as LocalApplicationData, then a metadata subfolder, then the
        /// database file name.
        /// </summary>
        private string DatabasePath { get; } = Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
            "Welletec.AU.MetaData",
            "DiagnosticReport_Database.sqlite");

        public DiagnosticSQLiteEngine()
        {
            // Only a missing file triggers creation, so the report table script runs only for a
            // brand-new database and an existing file is reused as it is.
            if (!File.Exists(DatabasePath))
            {
                // CreateDirectory does nothing when the folder already exists, and it must run
                // before CreateFile, which needs the folder to be there.
                Directory.CreateDirectory(Path.GetDirectoryName(DatabasePath));
                SQLiteConnection.CreateFile(DatabasePath);
                ExecuteNonQuery(Resources.Database_CreateReportTable);
            }

            // These three scripts run on every construction, whether the file is new or old, so
            // they execute repeatedly over the life of the database.
            ExecuteNonQuery(Resources.Database_CreateErrorTable);
            ExecuteNonQuery(Resources.Database_CreateMessageTable);
            ExecuteNonQuery(Resources.Database_PreFillMessageTable);
        }

        /// <summary>
        /// Адаптер для запросов к базе данных не возвращающих запрашиваемые данные
        /// </summary>
        /// <param name="Query">Запрос к базе данных</param>
        public int ExecuteNonQuery(string Query, params SQLiteParameter[] QueryParameters)
        {
            using (var connection = new SQLiteConnection(DatabaseConnectionString))
            {
                connection.Open();
                // The binding belongs to this connection only, so it is repeated on every new
                // connection after Open; queries may then use the "x REGEXP pattern" syntax.
                connection.BindFunction(new RegExSQLiteFunction());
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = Query;
                    // An empty params array, which is what a call with no extra arguments gives,
                    // passes this check, and AddRange then simply adds nothing.
                    if (QueryParameters != null)
                    {
                        command.Parameters.AddRange(QueryParameters);
                    }

                    return command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Адаптер для запросов к базе данных, возвращающих записи таблицы
        /// </summary>
        /// <param name="Query">Запрос к базе данных</param>
        public DataTable ExecuteReader(string Query, params SQLiteParameter[] QueryParameters)
        {
            using (var connection = new SQLiteConnection(DatabaseConnectionString))
            {
                connection.Open();
                connection.BindFunction(new RegExSQLiteFunction());
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = Query;
                    if (QueryParameters != null)
                    {
                        command.Parameters.AddRange(QueryParameters);
                    }

                    // The reader is loaded completely into the DataTable before the command and
                    // connection are disposed, so the returned table stays usable after the
                    // connection closes.
                    var reader = command.ExecuteReader();
                    var dataTable = new DataTable();
                    dataTable.Load(reader);
                    return dataTable;
                }
            }
        }

        /// <summary>
        /// Адаптер для запросов к базе данных, возвращающих одно значение
        /// </summary>
        /// <param name="Query">Запрос к базе данных</param>
        public object ExecuteScalar(string Query, params SQLiteParameter[] QueryParameters)
        {
            using (var connection = new SQLiteConnection(DatabaseConnectionString))
            {
                connection.Open();
                connection.BindFunction(new RegExSQLiteFunction());
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = Query;
                    if (QueryParameters != null)
                    {
                        command.Parameters.AddRange(QueryParameters);
                    }

                    // Returns the first column of the first row, or null when the query yields no
                    // rows; callers convert the result themselves.
                    return command.ExecuteScalar();
                }
            }
        }
    }
}
