namespace Torrozo.Hestia.RT.PLC
{
    /// <summary>
    /// One byte per digital input, one float per analog input.
    /// </summary>
    public class PLC_INPUT_DATA
    {
        public byte[] DI;
        public float[] AI;
    }

    public class PLC_OUTPUT_DATA
    {
        public byte[] DO;
        public float[] AO;
    }
}
