/*
 * Binds PLCEntityT to the group FINS device and CPLCBuffer packets.
 */
using Torrozo.Core.RT.PLC;

namespace Torrozo.Hestia.RT.PLC
{
    public class PLCEntity : PLCEntityT<GroupFinsDataDevice, CPLCBuffer, PLC_INPUT_DATA, PLC_OUTPUT_DATA>
    {

    }
}
