/*
 * Runs saved recipes through the RT and checks what the data log manager returns for the time
 * window of those runs. A second test points the database at an unreachable port and checks that
 * DBFailed is posted, queries return null and the RT still runs. It then restores the connection
 * for later tests. xUnit builds a new instance for each test, so the constructor resets the RT
 * every time.
 */
using System;
using System.Linq;
using Torrozo.Core.RT.DataCollection;
using Torrozo.Core.RT.DBCore;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using Torrozo.Core.RT.RecipeCenter;
using Torrozo.Hestia.RT.Module;
using Torrozo.RT.Module;
using Xunit;

namespace Torrozo.Tests
{
    [Collection("RT")]
    public class DbTests
    {
        public DbTests()
        {
            Rt.Reset();
        }

        /// <summary>
        /// Waiting for process mode before idle keeps the idle check from passing before the run
        /// has started; the run itself may take up to 8000 ms.
        /// </summary>
        private static void Run(string recipe, string lot)
        {
            Assert.True(Rt.Do("LoadRecipe", recipe, lot));
            Assert.True(Wait.Until(() => PMEntity.Instance.IsProcessMode));
            Assert.True(Wait.Until(() => PMEntity.Instance.IsIdle, 8000));
        }

        [Fact]
        public void RecipeRunsAreKeptWithTheirRecordedData()
        {
            // The Ticks suffix gives each test run new recipe names.
            string a = "Test\\A" + DateTime.Now.Ticks, b = "Test\\B" + DateTime.Now.Ticks;
            // The Gas step's GasFlow of 30 is the value checked later as PM.GasFlow.
            RecipeFileManager.Instance.SaveAsRecipe("", a, "<TableRecipeData><Step Name=\"Gas\" Time=\"4.5\" GasFlow=\"30\"/></TableRecipeData>");
            RecipeFileManager.Instance.SaveAsRecipe("", b, "<TableRecipeData><Step Name=\"Short\" Time=\"0.2\"/></TableRecipeData>");
            DateTime begin = DateTime.Now;
            Run(a, "LOT-A1");
            Run(b, "LOT-B");
            Run(b, "LOT-B2");
            DateTime end = DateTime.Now;

            var manager = Singleton<DataLogManager>.Instance;
            // Recipe b ran twice but is listed once, after a.
            Assert.Equal(new[] { a, b }, manager.GetHistoryRecipeList(begin, end));
            var runs = manager.GetHistoryDataLogList(begin, end, b);
            Assert.Equal(new[] { "LOT-B", "LOT-B2" }, runs.Select(x => x.DataLogName));
            Assert.All(runs, x => Assert.Equal("Succeed", x.RecipeResult));
            // A null recipe filter returns all three runs.
            Assert.Equal(3, manager.GetHistoryDataLogList(begin, end, null).Count);

            var run = manager.GetHistoryDataLogList(begin, end, a).Single();
            var data = manager.GetHistoryData(new[] { "PM.GasFlow", "PM.PM_STATE" }, run.RecipeRunGuid);
            Assert.Contains(data, x => x.dbName == "PM.GasFlow" && x.value == 30);
            Assert.All(data, x => Assert.InRange(x.dateTime, begin, end));
            // An unknown run id yields an empty list, not an exception.
            Assert.Empty(manager.GetHistoryData(new[] { "PM.GasFlow" }, "no such run"));
        }

        [Fact]
        public void UnreachableDatabasePostsDBFailedAndTheRtGoesOn()
        {
            // Port 1 makes the connection fail.
            SC.SetItemValue("System_DBPort", 1);
            var collection = new DataCollectionManager();
            try
            {
                // Events is opened before Initialize so the DBFailed event posted during it is
                // captured.
                using (var events = new Events())
                {
                    collection.Initialize(new RtDataCollectionCallback());
                    Assert.True(Wait.Until(() => events.Has("DBFailed")));
                }
                Assert.Null(DB.ExecuteDataset("SELECT 1;"));
                // The RT keeps working without a database.
                Assert.True(Rt.DoUntil("PumpDown", "DO_ChamberPump"));
            }
            finally
            {
                // Restoring the port and reconfiguring the database lets the final query and later
                // tests reach it again.
                collection.Terminate();
                SC.SetItemValue("System_DBPort", 5432);
                DB.Configure(new RtDataCollectionCallback().GetDBName());
            }
            Assert.NotNull(DB.ExecuteDataset("SELECT 1;"));
        }
    }
}
