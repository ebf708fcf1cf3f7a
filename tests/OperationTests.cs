/*
 * Exercises the process module's manual operations through Rt.Do and Rt.DoUntil: pumping, gas,
 * cooling, RF, venting, purging, leak checks, recipe runs, settings, signal tower, magazine types
 * and mode switching. Each test resets the runtime and sets simulated analog inputs where an
 * operation ends on pressure. It then checks digital and analog outputs, the module state polled
 * from PM.PM_STATE, database rows, files or posted events. Several tests write changed settings
 * and files back at their end so later tests in the RT collection see the defaults.
 */
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using Torrozo.Common.Util;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Hestia.Common;
using Torrozo.Core.RT.DBCore;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.RT.RecipeCenter;
using Torrozo.Core.RT.SCCore;
using Torrozo.Hestia.RT.MaterialTracking;
using Torrozo.Hestia.RT.Module;
using Torrozo.Hestia.RT.Properties;
using Xunit;

namespace Torrozo.Tests
{
    [Collection("RT")]
    public class OperationTests
    {
        public OperationTests()
        {
            Rt.Reset();
        }

        private static PMState State()
        {
            // Same pattern as JobTests.State, but for the module state PM.PM_STATE.
            return (PMState)DATA.Poll("PM.PM_STATE");
        }

        private static bool DO(string name)
        {
            return IO.DO[name].Value;
        }

        [Fact]
        public void PumpDownRunsThePumpUntilStopped()
        {
            // DoUntil is given the output that shows the operation has started. The pump runs with
            // the pumping valve open until StopPumpDown, and a second stop, with nothing left to
            // stop, returns false.
            Assert.True(Rt.DoUntil("PumpDown", "DO_ChamberPump"));
            Assert.True(DO("DO_PumpingValve"));
            Assert.True(Rt.Do("StopPumpDown"));
            Assert.True(Wait.Until(() => !DO("DO_ChamberPump") && !DO("DO_PumpingValve")));
            Assert.False(Rt.Do("StopPumpDown"));
        }

        [Fact]
        public void GasCoolingAndRfSwitchTheirOutputs()
        {
            // Gas flow takes the setpoint as text and writes it to AO_GasFlowSetpoint with the
            // valve open. Only the outputs falling back are checked at the end, including the
            // setpoint returning to 0.
            Assert.True(Rt.Do("GasFlow", "50"));
            Assert.True(Wait.Until(() => DO("DO_GasValve") && IO.AO["AO_GasFlowSetpoint"].Value == 50));
            Assert.True(Rt.DoUntil("Cooling", "DO_CoolingWater"));
            Assert.True(Rt.Do("RfPower", "300"));
            Assert.True(Wait.Until(() => DO("DO_RfOn")));
            Rt.Do("RfPower", "0");
            Rt.Do("StopCooling");
            Rt.Do("StopGasFlow");
            Assert.True(Wait.Until(() => !DO("DO_RfOn") && !DO("DO_CoolingWater") && !DO("DO_GasValve") && IO.AO["AO_GasFlowSetpoint"].Value == 0));
        }

        [Fact]
        public void VentAndCyclePurgeEndOnTheirOwn()
        {
            // Vent starts from a low pressure of 1000 and ends on its own once the pressure input
            // reads 101000, leaving the module idle.
            IO.AI["AI_ChamberPressure"].Value = 1000;
            Assert.True(Rt.DoUntil("Vent", "DO_VentValve"));
            IO.AI["AI_ChamberPressure"].Value = 101000;
            Assert.True(Wait.Until(() => !DO("DO_VentValve") && PMEntity.Instance.IsIdle));

            // Pump and vent times of 0.3 let the cycle purge pass from pumping to venting and back
            // to idle within the default waits. Both times are set back to 5 afterwards.
            SC.SetItemValue("PM_PurgePumpTime", 0.3);
            SC.SetItemValue("PM_PurgeVentTime", 0.3);
            Assert.True(Rt.DoUntil("CyclePurge", "DO_PumpingValve"));
            Assert.True(Wait.Until(() => DO("DO_VentValve")));
            Assert.True(Wait.Until(() => PMEntity.Instance.IsIdle && !DO("DO_ChamberPump") && !DO("DO_VentValve")));
            SC.SetItemValue("PM_PurgePumpTime", 5);
            SC.SetItemValue("PM_PurgeVentTime", 5);
        }

        [Fact]
        public void LeakCheckStoresTheRateAndClearRemovesIt()
        {
            // Pumping down and stopping brings the module to idle before the check. The check
            // starts at a pressure of 10 with argument 1 and finishes after the input rises to 20.
            // For these numbers the stored rate is 600.
            Rt.DoUntil("PumpDown", "DO_PumpingValve");
            Rt.Do("StopPumpDown");
            Assert.True(Wait.Until(() => PMEntity.Instance.IsIdle));
            IO.AI["AI_ChamberPressure"].Value = 10;
            Assert.True(Rt.Do("LeakCheck", "1"));
            Assert.True(Wait.Until(() => !PMEntity.Instance.IsIdle));
            IO.AI["AI_ChamberPressure"].Value = 20;
            Assert.True(Wait.Until(() => PMEntity.Instance.IsIdle, 3000));

            // Reads the newest result by CheckTime. Its Id is passed to ClearLeakCheckReult, after
            // which a parameterized query finds no row with that Id.
            var rows = DB.ExecuteDataset("SELECT \"Id\", \"LeakRate\" FROM \"LeakCheckResult\" ORDER BY \"CheckTime\" DESC LIMIT 1;").Tables[0].Rows;
            Assert.Equal(600f, (float)rows[0]["LeakRate"], 0);
            string id = rows[0]["Id"].ToString();
            Assert.True(Rt.Do("ClearLeakCheckReult", id));
            Assert.Empty(DB.ExecuteDataset("SELECT * FROM \"LeakCheckResult\" WHERE \"Id\" = @p0;", id).Tables[0].Rows);
        }

        [Fact]
        public void LoadRecipeRunsValidStepsAndRefusesMissingOrInvalidOnes()
        {
            // Short has two 0.3 s steps. Bad has a non-numeric time in step 1 and no time in step
            // 2, which are reported with 1-based step numbers and an empty value for the missing
            // time.
            RecipeFileManager.Instance.SaveAsRecipe("", "Test\\Short", "<TableRecipeData><Step Name=\"One\" Time=\"0.3\" GasFlow=\"30\"/><Step Name=\"Two\" Time=\"0.3\" RfPower=\"100\"/></TableRecipeData>");
            RecipeFileManager.Instance.SaveAsRecipe("", "Test\\Bad", "<TableRecipeData><Step Name=\"One\" Time=\"x\"/><Step Name=\"Two\"/></TableRecipeData>");
            using (var events = new Events())
            {
                Assert.True(Rt.Do("LoadRecipe", "Test\\Short", "LOT1"));
                Assert.True(Wait.Until(() => PMEntity.Instance.IsProcessMode));
                Assert.True(Wait.Until(() => events.Has("DefaultInfo", string.Format(Resources.PMEntity_RecipeDone0, "Test\\Short"))));
                Assert.True(Wait.Until(() => PMEntity.Instance.IsIdle));
                // Step start events end with the step name after the last space, so the names come
                // out in run order, One then Two. RF is off again once the recipe is done.
                var steps = events.Items.Where(x => x.Description.Contains("Test\\Short step")).Select(x => x.Description).ToList();
                Assert.Equal(new[] { "One", "Two" }, steps.Select(x => x.Substring(x.LastIndexOf(' ') + 1)));
                Assert.False(DO("DO_RfOn"));

                // A missing recipe and an invalid one are both refused without running. The
                // invalid one raises a PopDialog that lists each bad step, and the module stays
                // idle.
                Assert.False(Rt.Do("LoadRecipe", "Test\\Missing", "LOT1"));
                Assert.False(Rt.Do("LoadRecipe", "Test\\Bad", "LOT1"));
                var dialog = events.Items.Last(x => x.EventEnum == "PopDialog");
                Assert.Contains("Step 1: invalid time 'x'", dialog.Description);
                Assert.Contains("Step 2: invalid time ''", dialog.Description);
                Assert.True(PMEntity.Instance.IsIdle);
            }
        }

        [Fact]
        public void RecipeAbortStopsARunAndWarningPausesIt()
        {
            // Step One lasts 1 s with gas at 30 and step Two lasts 30 s, so in this test the run
            // ends only through skip and abort.
            RecipeFileManager.Instance.SaveAsRecipe("", "Test\\Long", "<TableRecipeData><Step Name=\"One\" Time=\"1\" GasFlow=\"30\"/><Step Name=\"Two\" Time=\"30\"/></TableRecipeData>");
            Assert.True(Rt.Do("LoadRecipe", "Test\\Long", "LOT2"));
            Assert.True(Wait.Until(() => PMEntity.Instance.IsProcessMode));
            // A posted warning pauses the run. The gas valve is still expected open after 1200 ms,
            // longer than step One's 1 s.
            EV.PostMessage("Test", EventEnum.DefaultWarning, "warning");
            Assert.True(Wait.Until(() => State() == PMState.Paused));
            Thread.Sleep(1200);
            Assert.True(DO("DO_GasValve"));
            Assert.True(Rt.Do("RecipeResume"));
            Assert.True(Wait.Until(() => State() == PMState.Processing));
            Assert.Equal(0, IO.AO["AO_RfPowerSetpoint"].Value);
            // After resume, a skip is followed by the gas setpoint reading 30. Abort then closes
            // the valve and returns the module to idle.
            Assert.True(Rt.Do("RecipeSkipStep"));
            Assert.True(Wait.Until(() => IO.AO["AO_GasFlowSetpoint"].Value == 30));
            Assert.True(Rt.Do("RecipeAbort"));
            Assert.True(Wait.Until(() => PMEntity.Instance.IsIdle && !DO("DO_GasValve")));
        }

        [Fact]
        public void ModifySCChangesSettingAndLanguage()
        {
            // ModifySC changes the live value and writes it to System.sccfg. System_Language 2
            // switches the resources to zh-CN and 1 switches them back to the English text, and
            // PM_VentTime is set back to 60 at the end.
            Assert.True(Rt.Do("ModifySC", "PM_VentTime", "45"));
            Assert.Equal(45, SC.GetValue<double>("PM_VentTime"));
            Assert.Contains("PM_VentTime\" type=\"Double\" value=\"45\"", File.ReadAllText(PathManager.GetCfgDir() + "System.sccfg"));
            Assert.True(Rt.Do("ModifySC", "System_Language", "2"));
            Assert.Equal("zh-CN", Resources.Culture.Name);
            Assert.NotEqual("Material not cleared alarm", Resources.MaterialNotClearedAlarm);
            Assert.True(Rt.Do("ModifySC", "System_Language", "1"));
            Assert.Equal("Material not cleared alarm", Resources.MaterialNotClearedAlarm);
            Rt.Do("ModifySC", "PM_VentTime", "60");
        }

        [Fact]
        public void SignalTowerBuzzerSwitches()
        {
            // Switching off the buzzer leaves the red lamp on, so the test turns the lamp output
            // off itself.
            Assert.True(Rt.Do("SwitchOnBuzzerAndRed"));
            Assert.True(DO("DO_Buzzer") && DO("DO_LightRed"));
            Assert.True(Rt.Do("SwitchOffBuzzer"));
            Assert.False(DO("DO_Buzzer"));
            Assert.True(DO("DO_LightRed"));
            IO.DO["DO_LightRed"].Value = false;
        }

        [Fact]
        public void SaveMagazineTypeKeepsTheFile()
        {
            // A valid edit is saved to the magazine file exactly as given. An unclosed document is
            // refused and leaves the file unchanged, and the original content is written back at
            // the end.
            string file = MagazineManager.FileName;
            string old = File.ReadAllText(file);
            string content = old.Replace("name=\"Standard\"", "name=\"Wide\"");
            Assert.True(Rt.Do("SaveMagazineType", content));
            Assert.Equal(content, File.ReadAllText(file));
            Assert.False(Rt.Do("SaveMagazineType", "<Magazines>"));
            Assert.Equal(content, File.ReadAllText(file));
            File.WriteAllText(file, old);
        }

        [Fact]
        public void AutoModeRefusesManualOperations()
        {
            // In auto mode a manual operation such as PumpDown is refused, and an unknown
            // operation name is refused as well.
            Assert.True(Rt.Do("AutoMode"));
            Assert.True(Wait.Until(() => PMEntity.Instance.IsAutoMode));
            Assert.False(Rt.Do("PumpDown"));
            Assert.True(Rt.Do("ManualMode"));
            Assert.True(Wait.Until(() => !PMEntity.Instance.IsAutoMode));
            Assert.False(Rt.Do("NoSuchOperation"));
        }

        [Fact]
        public void OperationLogPrintsNullArguments()
        {
            using (var events = new Events())
            {
                // The operation log writes a null argument as NULL, giving RecipeSkipStep(a,
                // NULL).
                Rt.Do("RecipeSkipStep", "a", null);
                Assert.True(events.Has("DefaultInfo", "RecipeSkipStep(a, NULL)"));
            }
        }
    }
}
