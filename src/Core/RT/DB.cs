using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Npgsql;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.DBCore;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;

namespace Torrozo.Core.RT.DBCore
{
    /// <summary>
    /// PostgreSQL access; the connection comes from the settings and the database name from the
    /// data collection callback.
    /// </summary>
    public static class DB
    {
        /// <summary>
        /// Set by Configure; every call below opens its own connection with it.
        /// </summary>
        public static string ConnectionString { get; set; }

        public static void Configure(string database)
        {
            // Settings are read only here, so a changed database setting takes effect only when
            // Configure runs again. Timeout=3 is the connect timeout in seconds.
            ConnectionString = string.Format("Host={0};Port={1};Username={2};Password={3};Database={4};Timeout=3",
                SC.GetValue<string>("System_DBAddress"), SC.GetValue<int>("System_DBPort"),
                SC.GetValue<string>("System_DBUser"), SC.GetValue<string>("System_DBPassword"), database);
        }

        private static NpgsqlCommand Command(NpgsqlConnection conn, string sql, object[] values)
        {
            var cmd = new NpgsqlCommand(sql, conn);
            // Parameters are named p0, p1, ... in order, matching @p0, @p1, ... in the SQL; a null
            // value is sent as SQL NULL.
            for (int i = 0; values != null && i < values.Length; i++)
                cmd.Parameters.AddWithValue("p" + i, values[i] ?? DBNull.Value);
            return cmd;
        }

        /// <summary>
        /// Returns null when the query fails; the failure is logged.
        /// </summary>
        public static DataSet ExecuteDataset(string sql, params object[] values)
        {
            try
            {
                // Fill opens and closes the connection itself, so no Open is needed here.
                using (var conn = new NpgsqlConnection(ConnectionString))
                using (var adapter = new NpgsqlDataAdapter(Command(conn, sql, values)))
                {
                    var ds = new DataSet();
                    adapter.Fill(ds);
                    return ds;
                }
            }
            catch (Exception ex)
            {
                LOG.Write("DB query failed: " + sql + " " + ex.Message);
                // Callers must check for null before using the result.
                return null;
            }
        }

        /// <summary>
        /// Values are passed as parameters @p0, @p1, ...; throws when the database fails.
        /// </summary>
        public static int ExecuteNonQuery(string sql, params object[] values)
        {
            using (var conn = new NpgsqlConnection(ConnectionString))
            {
                // A command, unlike the adapter, needs an open connection.
                conn.Open();
                using (var cmd = Command(conn, sql, values))
                    return cmd.ExecuteNonQuery();
            }
        }
    }
}

namespace Torrozo.Core.RT.DataCollection
{
    public interface IDataCollectionCallback
    {
        void PostDBFailedEvent();
        string GetSqlUpdateFile();
        string GetDataTablePrefix();
        string GetDBName();
    }

    /// <summary>
    /// Connects to the database, runs the update script, then records every SaveDB value into the
    /// day's "yyyyMMdd.System" table, one row per period with time in DateTime ticks.
    /// </summary>
    public class DataCollectionManager : Singleton<DataCollectionManager>
    {
        /// <summary>
        /// Milliseconds: one row about every 2 s, i.e. about 43,200 rows per day.
        /// </summary>
        private const int Period = 2000;
        private IDataCollectionCallback _callback;
        private PeriodicJob _job;
        /// <summary>
        /// Makes PostDBFailedEvent fire once per outage; a successful insert clears it.
        /// </summary>
        private bool _dbFailed;
        private string _table;
        private readonly HashSet<string> _columns = new HashSet<string>();

        public void Initialize(IDataCollectionCallback callback)
        {
            _callback = callback;
            // Must come before the update script, because it sets the connection string the script
            // runs on.
            DB.Configure(callback.GetDBName());
            try
            {
                // The whole script runs as one command; if it fails, the failure is posted but
                // collection still starts.
                DB.ExecuteNonQuery(File.ReadAllText(callback.GetSqlUpdateFile()));
            }
            catch (Exception ex)
            {
                LOG.Write("Database update failed: " + ex.Message);
                Failed();
            }
            _job = new PeriodicJob(Period, Record, "Data Collection", true);
        }

        public void Terminate()
        {
            // Does nothing when Initialize was never called.
            if (_job != null)
                _job.Stop();
        }

        private void Failed()
        {
            if (_dbFailed)
                return;
            _dbFailed = true;
            _callback.PostDBFailedEvent();
        }

        private static string Quote(string name)
        {
            // Quoting keeps the dot in a table name like "yyyyMMdd.System" from being read as
            // schema.table; an embedded quote is doubled.
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        private bool Record()
        {
            var values = new Dictionary<string, object>();
            foreach (var key in DATA.GetSaveDBKeys())
            {
                object value = DATA.Poll(key);
                // Only bool, numeric and enum values are recorded; strings and the null of an
                // unknown key are skipped. Numbers are stored as float, so an int above 2^24 is
                // rounded: 16,777,217 becomes 16,777,216.
                if (value is bool || value is int || value is float || value is double || value is Enum)
                    values[key] = value is bool ? value : (object)Convert.ToSingle(value);
            }

            try
            {
                // Local date, so a new table starts at local midnight.
                string table = DateTime.Now.ToString("yyyyMMdd") + ".System";
                // Runs on the first record of a new day or after a failure; clearing _columns
                // makes every column be checked again in the new table.
                if (table != _table)
                {
                    DB.ExecuteNonQuery(string.Format("CREATE TABLE IF NOT EXISTS {0} (time bigint);", Quote(table)));
                    _columns.Clear();
                    _table = table;
                }
                // A column's type comes from the first value seen for that key: boolean for bool,
                // real for everything else.
                foreach (var item in values.Where(x => !_columns.Contains(x.Key)))
                {
                    DB.ExecuteNonQuery(string.Format("ALTER TABLE {0} ADD COLUMN IF NOT EXISTS {1} {2};", Quote(table), Quote(item.Key), item.Value is bool ? "boolean" : "real"));
                    _columns.Add(item.Key);
                }
                var keys = values.Keys.ToList();
                // E.g. keys A and B give INSERT INTO "t" (time,"A","B") VALUES (@p0,@p1,@p2); @p0
                // is always the time.
                string sql = string.Format("INSERT INTO {0} (time{1}) VALUES (@p0{2});", Quote(table),
                    string.Concat(keys.Select(k => "," + Quote(k))), string.Concat(keys.Select((k, i) => ",@p" + (i + 1))));
                // Time is stored as local DateTime ticks, 100 ns units, in the bigint column.
                DB.ExecuteNonQuery(sql, new object[] { DateTime.Now.Ticks }.Concat(keys.Select(k => values[k])).ToArray());
                _dbFailed = false;
            }
            catch (Exception ex)
            {
                LOG.Write("Data collection failed: " + ex.Message);
                // Forgetting the table makes the next period run CREATE TABLE and the column
                // checks again, in case the failure left them missing.
                _table = null;
                Failed();
            }
            return true;
        }
    }
}

namespace Torrozo.Core.UI.ControlDataContext
{
    public class DataLogItem
    {
        public string RecipeRunGuid { get; set; }
        public string ProcessBeginTime { get; set; }
        public string ProcessEndTime { get; set; }
        public string RecipeName { get; set; }
        public string DataLogName { get; set; }
        public string RecipeResult { get; set; }
    }

    public class HistoryDataItem
    {
        public DateTime dateTime { get; set; }
        public string dbName { get; set; }
        public float value { get; set; }
    }
}

namespace Torrozo.Core.RT.Core
{
    /// <summary>
    /// Deletes FA log files older than a month from the log folder, once at start and then every
    /// hour.
    /// </summary>
    public class FALogFileCleaner
    {
        private PeriodicJob _job;

        public void Run()
        {
            // 3600 * 1000 ms is one hour between runs.
            _job = new PeriodicJob(3600 * 1000, Clean, "FA Log Cleaner", true);
        }

        public void Stop()
        {
            if (_job != null)
                _job.Stop();
        }

        private bool Clean()
        {
            // Only files whose names start with "FabConnect" are touched.
            foreach (var file in Directory.GetFiles(Torrozo.Common.Util.PathManager.GetLogDir(), "FabConnect*"))
            {
                // Age is checked only hourly, so a file can stay up to 30 days plus one hour after
                // its last write.
                if (File.GetLastWriteTime(file) < DateTime.Now.AddDays(-30))
                    File.Delete(file);
            }
            return true;
        }
    }
}
