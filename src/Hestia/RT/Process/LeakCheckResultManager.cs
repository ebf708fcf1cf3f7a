/*
 * Writes and deletes leak check rows through DB; each row is keyed by a new GUID string that Add
 * hands back to the caller.
 */
using System;
using Torrozo.Core.RT.DBCore;
using Torrozo.Core.RT.Log;

namespace Torrozo.Hestia.RT.Process
{
    /// <summary>
    /// Leak check results, one row each in the LeakCheckResult table.
    /// </summary>
    public class LeakCheckResultManager
    {
        public string Add(int checkSeconds, float beginPressure, float endPressure, float leakRate)
        {
            // The id is made before the insert, so it is returned even when the insert fails and
            // only a log line records that.
            string id = Guid.NewGuid().ToString();
            try
            {
                DB.ExecuteNonQuery("INSERT INTO \"LeakCheckResult\" (\"Id\", \"CheckTime\", \"CheckSeconds\", \"BeginPressure\", \"EndPressure\", \"LeakRate\") VALUES (@p0, @p1, @p2, @p3, @p4, @p5);",
                    id, DateTime.Now, checkSeconds, beginPressure, endPressure, leakRate);
            }
            catch (Exception ex)
            {
                LOG.Write("Leak check result not saved: " + ex.Message);
            }
            return id;
        }

        public void Delete(string id)
        {
            // No catch here: a database exception from Delete reaches the caller.
            DB.ExecuteNonQuery("DELETE FROM \"LeakCheckResult\" WHERE \"Id\" = @p0;", id);
        }
    }
}
