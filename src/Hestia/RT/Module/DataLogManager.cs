/*
 * Reads recipe run records from the RecipeRunHistory table and the samples logged while a run was
 * active. Every method builds SQL text, reads it through DB.ExecuteDataset, copies rows into plain
 * lists and then clears the DataSet. GetHistoryRecipeList and GetHistoryDataLogList filter runs by
 * begin time. GetHistoryData takes a RecipeRunGuid, such as one returned in a DataLogItem, looks
 * up that run's start and end, and reads the requested columns from the day table named after the
 * start date.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torrozo.Core.RT.DBCore;
using Torrozo.Core.Util;
using System.Reflection;
using System.Data;
using Torrozo.Hestia.Common;
using Torrozo.Core.RT.Log;
using Torrozo.Core.UI.ControlDataContext;
using Torrozo.Core.Common;

namespace Torrozo.Hestia.RT.Module
{
    /// <summary>
    /// Holds no fields, so all state lives in the database.
    /// </summary>
    class DataLogManager : Singleton<DataLogManager>
    {
        /// <summary>
        /// Names keep the order of their first run, since rows come sorted by begin time. Runs A,
        /// B, A give [A, B]. There is no try/catch here, so database errors reach the caller.
        /// </summary>
        public List<string> GetHistoryRecipeList(DateTime begin, DateTime end)
        {
            List<string> result = new List<string>();
            // Both ends of the window are inclusive, and the times are written as text to the
            // millisecond.
            string strcmd = string.Format("SELECT * FROM \"RecipeRunHistory\" where \"ProcessBeginTime\" >= '{0}' and \"ProcessBeginTime\" <= '{1}' order by \"ProcessBeginTime\" ASC;", begin.ToString("yyyy/MM/dd HH:mm:ss.fff"), end.ToString("yyyy/MM/dd HH:mm:ss.fff"));
            DataSet ds =  DB.ExecuteDataset(strcmd);

            // A null DataSet gives an empty list.
            if (ds == null)
                return result;

            for (int i = 0; i < ds.Tables[0].Rows.Count; ++i)
            {
                string recipeName = ds.Tables[0].Rows[i]["RecipeName"].ToString();
                if (!result.Contains(recipeName))
                {
                    result.Add(recipeName);
                }
            }
            // The names are already copied into result, so the rows can be dropped.
            ds.Clear();
            return result;
        }

        /// <summary>
        /// A null or empty recipeName adds no recipe filter. Each DBNull field becomes an empty
        /// string. On an exception the error is logged, and the items built so far are returned.
        /// </summary>
        public List<DataLogItem> GetHistoryDataLogList(DateTime from, DateTime to, string recipeName)
        {
            List<DataLogItem> dataLogList = new List<DataLogItem>();
            try
            {
                string strcmd = string.Format("SELECT * FROM \"RecipeRunHistory\" where \"ProcessBeginTime\" >= '{0}' and \"ProcessBeginTime\" <= '{1}' {2} order by \"ProcessBeginTime\" ASC;",
                                 from.ToString("yyyy/MM/dd HH:mm:ss.fff"), to.ToString("yyyy/MM/dd HH:mm:ss.fff"),
                                 string.IsNullOrEmpty(recipeName) ? "" : string.Format(" and \"RecipeName\" = '{0}'", recipeName.Replace("'", "''")));
                DataSet ds = DB.ExecuteDataset(strcmd);
                if (ds == null)
                    return dataLogList;

                for (int i = 0; i < ds.Tables[0].Rows.Count; ++i)
                {
                    // DataLogName comes from UserDefinedId and RecipeResult comes from
                    // SusceptorStatus. Times are stored as the column value's ToString form.
                    dataLogList.Add(new DataLogItem
                    {
                        RecipeRunGuid = ds.Tables[0].Rows[i]["RecipeRunGuid"] is DBNull ? "" : ds.Tables[0].Rows[i]["RecipeRunGuid"].ToString(),
                        ProcessBeginTime = ds.Tables[0].Rows[i]["ProcessBeginTime"] is DBNull ? "" : ds.Tables[0].Rows[i]["ProcessBeginTime"].ToString(),
                        ProcessEndTime = ds.Tables[0].Rows[i]["ProcessEndTime"] is DBNull ? "" : ds.Tables[0].Rows[i]["ProcessEndTime"].ToString(),
                        RecipeName = ds.Tables[0].Rows[i]["RecipeName"] is DBNull ? "" : ds.Tables[0].Rows[i]["RecipeName"].ToString(),
                        DataLogName = ds.Tables[0].Rows[i]["UserDefinedId"] is DBNull ? "" : ds.Tables[0].Rows[i]["UserDefinedId"].ToString(),
                        RecipeResult = ds.Tables[0].Rows[i]["SusceptorStatus"] is DBNull ? "" : ds.Tables[0].Rows[i]["SusceptorStatus"].ToString()
                    });
                }
                ds.Clear();
            }
            catch (Exception e)
            {
                LOG.Write(e);
            }

            return dataLogList;
        }

        /// <summary>
        /// Returns a flat list with one item for each key per sample row. For example, keys [a, b]
        /// and three rows give six items, ordered by time and then by key order.
        /// </summary>
        public List<HistoryDataItem> GetHistoryData(IEnumerable<string> keys, string recipeRunGuid)
        {
            List<HistoryDataItem> hisItems = new List<HistoryDataItem>();
            try
            {
                // A null guid is formatted as empty text, so the query compares against ''.
                string strcmd = string.Format("SELECT * FROM \"RecipeRunHistory\" where \"RecipeRunGuid\" = '{0}'", recipeRunGuid == null ? null : recipeRunGuid.Replace("'", "''"));
                DataSet ds = DB.ExecuteDataset(strcmd);
                if (ds == null)
                    return hisItems;

                if (ds.Tables[0].Rows.Count == 0)
                    return hisItems;

                // Only the first matching run row is used.
                object objStartTime = ds.Tables[0].Rows[0]["ProcessBeginTime"];
                object objEndTime = ds.Tables[0].Rows[0]["ProcessEndTime"];
                if (objStartTime is DBNull)
                {
                    LOG.Write(string.Format("{0} not set start time", recipeRunGuid));
                    return hisItems;
                }

                // The cast requires the column to hold a DateTime.
                DateTime startTime = (DateTime)objStartTime;
                if (objEndTime is DBNull)
                {
                    // With no end time, the run is read up to 23:59:59.999 of its start day.
                    objEndTime = new DateTime(startTime.Year, startTime.Month, startTime.Day, 23, 59, 59, 999);
                }
                DateTime endTime = (DateTime)objEndTime;

                // The time column is selected first, so column 0 is always the timestamp.
                strcmd = string.Format("select time AS InternalTimeStamp");
                foreach (string key in keys)
                {
                    // Double quotes in a key are doubled so the key stays one quoted identifier.
                    strcmd += "," + string.Format("\"{0}\"", key == null ? null : key.Replace("\"", "\"\""));
                }
                // Only the table for the start date is read, so samples after midnight are not
                // included. Time is compared as DateTime ticks. The start is exclusive and the end
                // is inclusive, and at most 2000 rows are returned.
                strcmd += string.Format(" from \"{0}\" where time > {1} and time <= {2} order by time asc LIMIT 2000;",
                                            startTime.ToString("yyyyMMdd") + "." + ModuleName.System.ToString(), startTime.Ticks, endTime.Ticks);
                DataSet dsData = DB.ExecuteDataset(strcmd);
                if (dsData == null)
                    return hisItems;

                if (dsData.Tables.Count == 0 || dsData.Tables[0].Rows.Count == 0)
                    return hisItems;

                // Set from column 0 of each row and reused for that row's value columns.
                DateTime currentTime = new DateTime();
                // Maps a column index to the name reported as dbName.
                Dictionary<int, string> mapColumns = new Dictionary<int, string>();
                for (int i = 0; i < dsData.Tables[0].Columns.Count; i++)
                    mapColumns.Add(i, dsData.Tables[0].Columns[i].ColumnName);

                for (int j = 0; j < dsData.Tables[0].Rows.Count; ++j)
                {
                    DataRow dr = dsData.Tables[0].Rows[j];
                    for (int i = 0; i < dsData.Tables[0].Columns.Count; i++)
                    {
                        HistoryDataItem hisItem = new HistoryDataItem();
                        // Column 0 must hold a long tick count. It produces no item.
                        if (i == 0)
                        {
                            long ticks = (long)dr[i];
                            currentTime = new DateTime(ticks);
                        }
                        else
                        {
                            // A missing value is charted as 0.
                            if (dr[i] is DBNull || dr[i] == null)
                            {
                                hisItem.dateTime = currentTime;
                                hisItem.dbName = mapColumns[i];
                                hisItem.value = 0;
                            }
                            else if (dr[i] is bool)
                            {
                                hisItem.dateTime = currentTime;
                                hisItem.dbName = mapColumns[i];
                                // true becomes 1 and false becomes 0.
                                hisItem.value = (bool)dr[i] ? 1 : 0;
                            }
                            else
                            {
                                hisItem.dateTime = currentTime;
                                hisItem.dbName = mapColumns[i];
                                // Any non-bool value goes through its string form. A value that
                                // doesn't parse is charted as 0, like a missing one.
                                float value;
                                float.TryParse(dr[i].ToString(), out value);
                                hisItem.value = value;
                            }
                            hisItems.Add(hisItem);
                        }
                    }
                }
                dsData.Clear();
            }
            catch (Exception e)
            {
                // The error is logged, and the items gathered before it are returned.
                LOG.Write(e);
            }

            return hisItems;
        }
    }
}
