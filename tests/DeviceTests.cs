/*
 * Tests the transfer platform device through RT commands and simulated IO: alarm inputs and reset,
 * the reset pulse, request outputs with feedback, switch and value operations, rail stop sensors,
 * and the barcode scanner reached over a socat pty pair served by ScannerSim. Inputs are set with
 * Wait.Set and results polled with Wait.Until, and every test starts from Rt.Reset. Tests that
 * change SC settings or start processes undo them in finally.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using Torrozo.Common.Util;
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.RT.SCCore;
using Torrozo.Hestia.RT.Module;
using Torrozo.Hestia.RT.Properties;
using Xunit;
using static Torrozo.Hestia.RT.Device.DeviceModel;

namespace Torrozo.Tests
{
    [Collection("RT")]
    public class DeviceTests
    {
        public DeviceTests()
        {
            Rt.Reset();
        }

        [Fact]
        public void AlarmInputPostsItsEventOnceAndResetReArmsIt()
        {
            // The input stays high after the first post; the pause and second check show it is not
            // posted again on each poll.
            Wait.Set("DI_Material_not_cleared_alarm", true);
            Assert.True(Wait.Until(() => Rt.Alarms(Resources.MaterialNotClearedAlarm) == 1));
            Thread.Sleep(300);
            Assert.Equal(1, Rt.Alarms(Resources.MaterialNotClearedAlarm));
            // The alarm also marks the platform in error and drives the PM into error.
            Assert.True(TransferPlatform.HasError);
            Assert.True(Wait.Until(() => PMEntity.Instance.IsError));

            using (var events = new Events())
            {
                // With the input still high, the full reset re-arms the alarm and it is posted
                // again exactly once.
                Rt.Do("AlarmResetFull");
                Assert.True(Wait.Until(() => Rt.Alarms(Resources.MaterialNotClearedAlarm) == 1));
                Thread.Sleep(300);
                // The platform is reset once: its reset and the job's each drop the scan signals.
                Assert.Equal(2, events.Items.Count(x => x.Description.Contains("PLC扫码 信号复位")));
            }
            Wait.Set("DI_Material_not_cleared_alarm", false);
            // Dropping the input clears HasError.
            Assert.False(TransferPlatform.HasError);
        }

        [Fact]
        public void ResetPulseDropsAfterThreeSeconds()
        {
            var watch = Stopwatch.StartNew();
            Rt.Do("AlarmResetFull");
            Assert.True(Wait.Until(() => IO.DO["DO_TM_reset_PC_"].Value));
            // The 5000 ms wait covers the 3 s pulse; the 2900 to 4500 ms range allows for polling
            // delay.
            Assert.True(Wait.Until(() => !IO.DO["DO_TM_reset_PC_"].Value, 5000));
            Assert.InRange(watch.ElapsedMilliseconds, 2900, 4500);
        }

        [Fact]
        public void RequestOutputDropsWhenItsFeedbackRises()
        {
            Rt.Do("DeviceOps", "TransferPlatform", "Init", "true");
            Assert.True(Wait.Until(() => IO.DO["DO_TM_Init"].Value));
            // Still high after 200 ms, so the request is not a timed pulse; only DI_Init_Completed
            // lowers it.
            Thread.Sleep(200);
            Assert.True(IO.DO["DO_TM_Init"].Value);
            Wait.Set("DI_Init_Completed", true);
            Assert.True(Wait.Until(() => !IO.DO["DO_TM_Init"].Value));
        }

        [Fact]
        public void PlatformDataIsPublished()
        {
            Wait.Set("DI_Feeding_complete", true);
            // The platform publishes its data as one object under this key.
            var data = (AITTransferPlatformData)DATA.Poll("Device.TM.TransferPlatform");
            Assert.True(data.DI_Feeding_complete);
            Assert.Equal("TransferPlatform", data.DeviceName);
        }

        [Theory]
        [InlineData("ChamberClosed", "DO_chamber_closed")]
        [InlineData("ChamberOpened", "DO_chamber_opened")]
        [InlineData("AskAutoModel", "DO_TM_Ask_auto_model")]
        [InlineData("AskManualModel", "DO_TM_Ask_manual_model")]
        [InlineData("AskAutoStart", "DO_TM_Ask__auto_start")]
        [InlineData("AskAutoStop", "DO_TM_Ask__auto_stop")]
        [InlineData("ConfirmMaterialCleared", "DO_Confirm_material_has_been_cleared")]
        [InlineData("Init", "DO_TM_Init")]
        public void SwitchOperationsSetTheirOutput(string operation, string output)
        {
            // Cleared first so the true check proves the operation set it.
            IO.DO[output].Value = false;
            Assert.True(Rt.Do("DeviceOps", "TransferPlatform", operation, "true"));
            Assert.True(IO.DO[output].Value);
            Assert.True(Rt.Do("DeviceOps", "TransferPlatform", operation, "false"));
            Assert.False(IO.DO[output].Value);
        }

        [Fact]
        public void ValueOperationsWriteTheirOutputs()
        {
            Assert.True(Rt.Do("DeviceOps", "TransferPlatform", "WaitUnload", "true"));
            // A slot change writes the target count to the AO and raises the change request
            // output.
            Rt.Do("DeviceOps", "TransferPlatform", "ChangeLoadStationInSlot", "5");
            Assert.Equal(5, IO.AO["AO_LS_IN_target_number_of_plies"].Value);
            Assert.True(IO.DO["DO_change_LS_IN_number_of_plies"].Value);
            Rt.Do("DeviceOps", "TransferPlatform", "ChangeLoadStationOutSlot", "7");
            Assert.Equal(7, IO.AO["AO_LS_OUT_target_number_of_plies"].Value);

            // The expected 100, 300 and 150 come from Magazine.xml in the config directory.
            Rt.Do("DeviceOps", "TransferPlatform", "RecipeUploaded", File.ReadAllText(PathManager.GetCfgDir() + "Magazine.xml"), "1");
            Assert.Equal(100, IO.AO["AO_Product_width"].Value);
            Assert.Equal(300, IO.AO["AO_LS_IN_Motor_work_place"].Value);
            Assert.Equal(150, IO.AO["AO_PB_CHB_scan_position"].Value);
            Assert.True(IO.DO["DO_recipe__uploaded"].Value);
            // An unknown operation is refused.
            Assert.False(Rt.Do("DeviceOps", "TransferPlatform", "NoSuchOperation", "true"));
        }

        [Fact]
        public void AskFeedingNeedsTheLidOpen()
        {
            // With DI_LidOpen low the request is refused and the output stays low.
            Rt.Do("DeviceOps", "TransferPlatform", "AskFeeding", "true");
            Assert.False(IO.DO["DO_ask__feeding_"].Value);
            Wait.Set("DI_LidOpen", true);
            Rt.Do("DeviceOps", "TransferPlatform", "AskFeeding", "true");
            Assert.True(IO.DO["DO_ask__feeding_"].Value);
            // Dropped so the output does not carry into later tests.
            Rt.Do("DeviceOps", "TransferPlatform", "AskFeeding", "false");
        }

        [Fact]
        public void StopSensorSetsAndClearsStopSignal()
        {
            Wait.Set("DI_Rail2_StopBit", true);
            // Rail2 is index 1 of _Rails; a stop also triggers scanning.
            Assert.True(Wait.Until(() => TransferPlatform._Rails[1].StopSignal));
            Assert.True(Wait.Until(() => TransferPlatform.IsScanningTriggered));
            Wait.Set("DI_Rail2_StopBit", false);
            Assert.True(Wait.Until(() => !TransferPlatform._Rails[1].StopSignal));
        }

        [Fact]
        public void StopSensorBlipRaisesNoDelayedStopSignal()
        {
            // Both settings enable the barcode path the stop delay belongs to.
            SC.SetItemValue("System_IsSendEAPBeforeEnter", true);
            SC.SetItemValue("BarcodeConfig_EnableBarcode", true);
            try
            {
                var doc = new XmlDocument();
                doc.Load(PathManager.GetCfgDir() + "DeviceModel.xml");
                // The rail is built straight from DeviceModel.xml and Monitor is called by hand,
                // so timing is under the test's control.
                var rail = new Rail("TM", (XmlElement)doc.SelectSingleNode("//Rail[@id='Rail1']"));
                Wait.Set("DI_Rail1_StopBit", true);
                rail.Monitor();
                Thread.Sleep(500);
                Wait.Set("DI_Rail1_StopBit", false);
                rail.Monitor();
                // The input was high only about 500 ms; 1.7 s later Monitor must still raise no
                // StopSignal.
                Thread.Sleep(1700);
                rail.Monitor();
                Assert.False(rail.StopSignal);
            }
            finally
            {
                SC.SetItemValue("System_IsSendEAPBeforeEnter", false);
                SC.SetItemValue("BarcodeConfig_EnableBarcode", false);
            }
        }

        private static Process Start(string file, string args)
        {
            // UseShellExecute must be false to redirect stdin; the redirected stdin is never
            // written, so ScannerSim's stdin loop waits and its barcode stays unchanged.
            return Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardInput = true });
        }

        [Fact]
        public void ScannerReturnsTheStandInBarcodeAndTagIsSplitOverPositions()
        {
            // The process id keeps the link paths apart between test processes.
            string port = "/tmp/rt-test-scan" + Process.GetCurrentProcess().Id;
            // socat links the two paths: the RT opens port, ScannerSim opens port + "sim".
            var socat = Start("socat", $"pty,raw,echo=0,link={port} pty,raw,echo=0,link={port}sim");
            Process sim = null;
            try
            {
                // socat creates the links asynchronously.
                Assert.True(Wait.Until(() => File.Exists(port) && File.Exists(port + "sim")));
                // ScannerSim.exe is one directory above the config directory and answers every LON
                // with x;A;B.
                sim = Start("mono", $"{PathManager.GetCfgDir()}../ScannerSim.exe {port}sim x;A;B");
                SC.SetItemValue("BarcodeConfig_PortName1", port);
                SC.SetItemValue("System_IsSendEAPBeforeEnter", true);
                SC.SetItemValue("BarcodeConfig_EnableBarcode", true);
                var doc = new XmlDocument();
                doc.Load(PathManager.GetCfgDir() + "DeviceModel.xml");
                var rail = new Rail("TM", (XmlElement)doc.SelectSingleNode("//Rail[@id='Rail1']"));

                Wait.Set("DI_Rail1_Pos1", true);
                Wait.Set("DI_Rail1_Pos3", true);
                // The scan is repeated every 200 ms until ScannerSim is listening and a tag is
                // read.
                Assert.True(Wait.Until(() =>
                {
                    rail.TrigScan();
                    Thread.Sleep(200);
                    return rail.ReadTag();
                }));
                // With positions 1 and 3 occupied and 2 empty, the three-part barcode becomes
                // x;A;N/A;B, N/A standing for the empty position.
                Assert.Equal("x;A;N/A;B", rail.MaterialTag);
                // The tag is still there when read again.
                Assert.True(rail.ReadTag());
                Assert.Equal("x;A;N/A;B", rail.MaterialTag);

                // After Clear, with only position 1 occupied, a new scan of the same barcode is
                // not accepted.
                rail.Clear();
                Wait.Set("DI_Rail1_Pos3", false);
                rail.TrigScan();
                Thread.Sleep(300);
                Assert.False(rail.ReadTag());
            }
            finally
            {
                // Settings are restored, and ScannerSim is killed before the socat pair it uses.
                SC.SetItemValue("BarcodeConfig_PortName1", "");
                SC.SetItemValue("System_IsSendEAPBeforeEnter", false);
                SC.SetItemValue("BarcodeConfig_EnableBarcode", false);
                sim?.Kill();
                socat.Kill();
            }
        }
    }
}
