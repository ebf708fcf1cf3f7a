/*
 * Runs the chamber platform's job cycle against simulated inputs. Each test resets the runtime and
 * saves a one-step recipe, Test\\Job, with a 0.5 s step. It then starts jobs, sets digital inputs
 * through Wait.Set, and watches outputs and the platform state. State reads the platform state
 * from the data center and is also used by the FA tests. ReadyToFeed sets the three inputs that a
 * feed waits on.
 */
using System.Reflection;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.RT.RecipeCenter;
using Torrozo.Core.RT.SCCore;
using Torrozo.Hestia.Common;
using Torrozo.Hestia.RT.Device.Custom;
using Torrozo.Hestia.RT.Module;
using Xunit;
using static Torrozo.Hestia.RT.Device.DeviceModel;

namespace Torrozo.Tests
{
    [Collection("RT")]
    public class JobTests
    {
        public JobTests()
        {
            Rt.Reset();
            // The recipe is saved fresh for every test so JobStart finds it, and its single 0.5 s
            // step keeps each feed cycle short.
            RecipeFileManager.Instance.SaveAsRecipe("", "Test\\Job", "<TableRecipeData><Step Name=\"One\" Time=\"0.5\"/></TableRecipeData>");
        }

        public static ChamberPlatformState State()
        {
            // Polls the data item PM.CHA_PLATFORM_STATE and unboxes it as the platform state enum.
            return (ChamberPlatformState)DATA.Poll("PM.CHA_PLATFORM_STATE");
        }

        private static void ReadyToFeed()
        {
            Wait.Set("DI_LidOpen", true);
            Wait.Set("DI_Safe_Interlock", true);
            Wait.Set("DI_ChamberDoorCloseInterlock", true);
        }

        /// <summary>
        /// Walks one full cycle. JobStart with a recipe and lot asks for feeding and opens the lid.
        /// With the lid, interlock and door inputs set, DI_Feeding_complete moves the platform to
        /// OnlineProcess and the module runs the recipe. Clearing that input lets the cycle return
        /// to OnlineWaitLoad and ask again, which is the wait for the next load.
        /// </summary>
        [Fact]
        public void JobFeedsRunsTheRecipeAndWaitsForTheNextLoad()
        {
            Wait.Set("DI_Safe_Interlock", true);
            Assert.True(Rt.Do("JobStart", "Test\\Job", "LOT9"));
            Assert.True(Wait.Until(() => State() == ChamberPlatformState.OnlineWaitLoad && IO.DO["DO_ask__feeding_"].Value));
            Assert.True(Wait.Until(() => IO.DO["DO_LidOpen"].Value));
            ReadyToFeed();
            Wait.Set("DI_Feeding_complete", true);
            Assert.True(Wait.Until(() => State() == ChamberPlatformState.OnlineProcess));
            Assert.False(IO.DO["DO_ask__feeding_"].Value);
            Assert.True(Wait.Until(() => PMEntity.Instance.IsProcessMode));
            Wait.Set("DI_Feeding_complete", false);
            Assert.True(Wait.Until(() => State() == ChamberPlatformState.OnlineWaitLoad && IO.DO["DO_ask__feeding_"].Value));
            Assert.True(PMEntity.Instance.IsIdle);

            // After JobStop, ProcessDone is refused because the platform is Offline, and the
            // refusal is posted as a DefaultError with that text.
            Assert.True(Rt.Do("JobStop"));
            Assert.True(Wait.Until(() => State() == ChamberPlatformState.Offline && !IO.DO["DO_ask__feeding_"].Value));
            using (var events = new Events())
            {
                Assert.False(Rt.Do("JobProcessDone"));
                Assert.True(events.Has("DefaultError", "ChamberPlatform is in Offline, can not do ProcessDone"));
            }
        }

        [Fact]
        public void JobStartWithoutRecipeFailsAndLeavesThePlatform()
        {
            // Without recipe and lot arguments, JobStart returns false and the platform stays
            // Offline.
            Assert.False(Rt.Do("JobStart"));
            Assert.Equal(ChamberPlatformState.Offline, State());
        }

        /// <summary>
        /// With these flags on and the private _finalFlag cleared, feeding waits for host
        /// permission. 500 ms after reaching OnlineWaitLoad no feed is asked for, and JobContinue
        /// releases it.
        /// </summary>
        [Fact]
        public void HostPermissionIsAwaitedAndItsAbsenceIsAnError()
        {
            ChamberPlatformEntity.Instance.System_IsSendEAPBeforeEnter = true;
            ChamberPlatformEntity.Instance.BarcodeConfig_EnableBarcode = true;
            typeof(ChamberPlatformEntity).GetField("_finalFlag", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(ChamberPlatformEntity.Instance, false);
            try
            {
                ReadyToFeed();
                Assert.True(Rt.Do("JobStart", "Test\\Job", "LOT9"));
                Assert.True(Wait.Until(() => State() == ChamberPlatformState.OnlineWaitLoad));
                System.Threading.Thread.Sleep(500);
                Assert.False(IO.DO["DO_ask__feeding_"].Value);
                Assert.True(Rt.Do("JobContinue"));
                Assert.True(Wait.Until(() => IO.DO["DO_ask__feeding_"].Value));
                Assert.True(Rt.Do("JobStop"));
                Assert.True(Wait.Until(() => State() == ChamberPlatformState.Offline));

                // A second start with no JobContinue ends in Error, and Wait.Until gets a longer
                // bound of 35000 here than the other waits.
                Assert.True(Rt.Do("JobStart", "Test\\Job", "LOT9"));
                Assert.True(Wait.Until(() => State() == ChamberPlatformState.Error, 35000));
                Assert.False(IO.DO["DO_ask__feeding_"].Value);
            }
            finally
            {
                // These are restored even when an assertion fails, and the job is stopped, so
                // later tests start from Offline with the flags off.
                ChamberPlatformEntity.Instance.System_IsSendEAPBeforeEnter = false;
                ChamberPlatformEntity.Instance.BarcodeConfig_EnableBarcode = false;
                Rt.Do("JobStop");
                Assert.True(Wait.Until(() => State() == ChamberPlatformState.Offline));
            }
        }

        [Fact]
        public void ScannedTagIsReportedToTheHostAndThePlc()
        {
            using (var events = new Events())
            {
                // Tag index 0 belongs to rail 1, so the read is reported with PortID
                // TransferPlatform and a LotId of Rail1:tag;, built from the rail number and the
                // tag.
                Rt.SetTag(0, "tag");
                Wait.Set("DI_Rail1_StopBit", true);
                Assert.True(Wait.Until(() => IO.DO["DO_ScanSucceeded"].Value));
                var read = events.Items.Find(x => x.EventEnum == "CarrierReadID");
                Assert.Equal("TransferPlatform", read.dvid["PortID"]);
                Assert.Equal("Rail1:tag;", read.dvid["LotId"]);
                Assert.False(IO.DO["DO_ScanFailed"].Value);
            }
        }

        [Fact]
        public void UnreadableTagIsAScanFailAlarm()
        {
            // No tag is set for rail 3 in this test, so the scan fails. DO_ScanFailed turns on and
            // a ScanFail alarm is raised without putting the module in error, and AlarmResetFull
            // clears the output.
            Wait.Set("DI_Rail3_StopBit", true);
            Assert.True(Wait.Until(() => IO.DO["DO_ScanFailed"].Value));
            Assert.Equal("ScanFail", Torrozo.Core.RT.Event.EV.GetAlarmEvents().Find(x => x.Source == "ScanFail").Source);
            Assert.False(PMEntity.Instance.IsError);
            Rt.Do("AlarmResetFull");
            Assert.True(Wait.Until(() => !IO.DO["DO_ScanFailed"].Value));
        }

        [Fact]
        public void HostSilenceIsAHostFailAlarm()
        {
            // Host requests are enabled with a timeout of 1. A tag sent to the host and left
            // unanswered therefore fails the scan within the 4000 bound and raises a HostFail
            // alarm. The timeout goes back to 30 in finally.
            SC.SetItemValue("System_IsSendEAPBeforeEnter", true);
            SC.SetItemValue("System_HostRequestTimeout", 1);
            try
            {
                Rt.SetTag(1, "late");
                Wait.Set("DI_Rail2_StopBit", true);
                Assert.True(Wait.Until(() => IO.DO["DO_ScanFailed"].Value, 4000));
                Assert.NotNull(Torrozo.Core.RT.Event.EV.GetAlarmEvents().Find(x => x.Source == "HostFail"));
            }
            finally
            {
                SC.SetItemValue("System_IsSendEAPBeforeEnter", false);
                SC.SetItemValue("System_HostRequestTimeout", 30);
            }
        }
    }
}
