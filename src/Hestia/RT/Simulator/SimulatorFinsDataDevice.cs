using Torrozo.Core.RT.IOCore;
using Torrozo.Core.RT.PLC;
using Torrozo.Hestia.RT.PLC;

namespace Torrozo.Hestia.RT.Simulator
{
    /// <summary>
    /// In-memory PLC for simulator mode: the inputs read back are the system's own input values,
    /// so an input set from the IO view or its accessor holds until it is set again; the written
    /// outputs are kept.
    /// </summary>
    public class SimulatorFinsDataDevice : IDataDevice<PLC_INPUT_DATA, PLC_OUTPUT_DATA>
    {
        public PLC_OUTPUT_DATA Output { get; private set; } = new PLC_OUTPUT_DATA { DO = new byte[0], AO = new float[0] };

        public bool Connect()
        {
            return true;
        }

        public void Close()
        {
        }

        public bool Read(PLC_INPUT_DATA data)
        {
            for (int i = 0; i < data.DI.Length && i < IO.DIValues.Length; i++)
                data.DI[i] = IO.DIValues[i] ? (byte)1 : (byte)0;
            for (int i = 0; i < data.AI.Length && i < IO.AIValues.Length; i++)
                data.AI[i] = IO.AIValues[i];
            return true;
        }

        public bool Write(PLC_OUTPUT_DATA data)
        {
            Output = new PLC_OUTPUT_DATA { DO = (byte[])data.DO.Clone(), AO = (float[])data.AO.Clone() };
            return true;
        }
    }
}
