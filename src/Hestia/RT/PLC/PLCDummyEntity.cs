/*
 * Binds PLCEntityT to the simulator FINS device and CPLCBuffer packets.
 */
using Torrozo.Core.RT.PLC;
using Torrozo.Hestia.RT.Simulator;
namespace Torrozo.Hestia.RT.PLC
{
    public class PLCDummyEntity : PLCEntityT<SimulatorFinsDataDevice, CPLCBuffer, PLC_INPUT_DATA, PLC_OUTPUT_DATA>
    {
    }
}
