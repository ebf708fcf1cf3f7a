/*
 * Checks IO exchange with a PLC, first over a FINS server stub and then through the dummy
 * simulator. The first test swaps the simulator for a PLCEntity on port 19600, and its finally
 * block undoes every change (port, outputs, simulator) so the second test and later RT collection
 * tests find the simulator running.
 */
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using Torrozo.Hestia.RT.PLC;
using Torrozo.Stubs.PlcServer;
using Xunit;
using static Torrozo.Hestia.RT.Device.DeviceModel;

namespace Torrozo.Tests
{
    [Collection("RT")]
    public class PlcTests
    {
        [Fact]
        public void PlcEntityExchangesSignalsWithThePlc()
        {
            var dummy = Singleton<PLCDummyEntity>.Instance;
            dummy.Terminate();
            // The port is set before the entity is created and initialised, so that it matches the
            // stub server's port.
            SC.SetItemValue("System_PlcPort", 19600);
            var plc = new PLCEntity();
            using (var server = new FinsServer(19600))
            {
                server.Start();
                plc.Initialize();
                try
                {
                    int feeding = IO.DI["DI_Feeding_complete"].Index;
                    // Digital inputs are packed 16 to a word from word 0, so index 35 goes to word
                    // 2, bit 3.
                    server.SetBit(feeding / 16, feeding % 16, true);
                    // Analog inputs start at word 100 and take two words each, so index 3 sits at
                    // word 106.
                    server.SetFloat(100 + 2 * IO.AI["AI_ChamberPressure"].Index, 12.5f);
                    Assert.True(Wait.Until(() => TransferPlatform.IsFeeded));
                    Assert.True(Wait.Until(() => IO.AI["AI_ChamberPressure"].Value == 12.5f));

                    int buzzer = IO.DO["DO_Buzzer"].Index;
                    IO.DO["DO_Buzzer"].Value = true;
                    IO.AO["AO_GasFlowSetpoint"].Value = 42;
                    // Digital outputs are read back from word 1000 on with the same packing, so
                    // index 20 is word 1001, bit 4.
                    Assert.True(Wait.Until(() => server.GetBit(1000 + buzzer / 16, buzzer % 16)));
                    // Analog outputs start at word 1100, two words per float.
                    Assert.True(Wait.Until(() => server.GetFloat(1100 + 2 * IO.AO["AO_GasFlowSetpoint"].Index) == 42));

                    server.SetBit(feeding / 16, feeding % 16, false);
                    Assert.True(Wait.Until(() => !TransferPlatform.IsFeeded));
                }
                finally
                {
                    plc.Terminate();
                    SC.SetItemValue("System_PlcPort", 9600);
                    IO.DO["DO_Buzzer"].Value = false;
                    IO.AO["AO_GasFlowSetpoint"].Value = 0;
                    dummy.Initialize();
                }
            }
        }

        [Fact]
        public void SimulatorHoldsInputsAndKeepsOutputs()
        {
            Wait.Set("DI_Safe_Interlock", true);
            IO.DO["DO_LightRed"].Value = true;
            Assert.True(Wait.Until(() => Singleton<PLCDummyEntity>.Instance.Device.Output.DO[IO.DO["DO_LightRed"].Index] == 1));
            Assert.True(IO.DI["DI_Safe_Interlock"].Value);
            Assert.False(TransferPlatform.IsSafeDoorOpen);
            Wait.Set("DI_Safe_Interlock", false);
            Assert.True(Wait.Until(() => TransferPlatform.IsSafeDoorOpen));
            IO.DO["DO_LightRed"].Value = false;
        }
    }
}
