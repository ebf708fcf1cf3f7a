/*
 * Holds one PLC input packet and one output packet. The DI and AI arrays are copied out into
 * caller arrays, and caller arrays are copied into DO and AO. Each copy stops at the shorter of
 * the two arrays, so extra elements on either side are left untouched. The constructor sizes the
 * packets at 500 digital bytes and 200 analog floats. Replacing Input or Output swaps in a whole
 * packet along with its arrays.
 */
using Torrozo.Core.RT.PLC;


namespace Torrozo.Hestia.RT.PLC
{
    public class CPLCBuffer : IDataBuffer<PLC_INPUT_DATA, PLC_OUTPUT_DATA>
    {
        /// <summary>
        /// PLC输入数据包
        /// </summary>
        private PLC_INPUT_DATA input;

        /// <summary>
        /// PLC输出数据包
        /// </summary>
        private PLC_OUTPUT_DATA output;

        /// <summary>
        /// PLC输入数据包
        /// </summary>
        public PLC_INPUT_DATA Input
        {
            get { return this.input; }
            set { this.input = value; }
        }

        /// <summary>
        /// PLC输出数据包
        /// </summary>
        public PLC_OUTPUT_DATA Output
        {
            get { return this.output; }
            set { this.output = value; }
        }

        /// <summary>
        /// 更新系统中的数字量输入信号
        /// </summary>
        /// <param name="values">数字量输入信号数组</param>
        public void UpdateDI(bool[] values)
        {
            // Fills the caller's array from the input packet, so the data flows from the PLC to
            // the caller. Any nonzero byte reads as true. A caller array of 600 gets only its
            // first 500 entries written.
            for (int i = 0; i < this.input.DI.Length && i < values.Length; i++)
            {
                values[i] = this.input.DI[i] != 0;
            }
        }

        /// <summary>
        /// 更新系统中的模拟量量输入信号
        /// </summary>
        /// <param name="values">模拟量输入信号数组</param>
        public void UpdateAI(float[] values)
        {
            // Copies the analog inputs as they are, up to the shorter length.
            for (int i = 0; i < this.input.AI.Length && i < values.Length; i++)
            {
                values[i] = this.input.AI[i];
            }
        }

        /// <summary>
        /// 更新系统中的数字量输出信号
        /// </summary>
        /// <param name="values">数字量输出信号数组</param>
        public void UpdateDO(bool[] values)
        {
            for (int i = 0; i < this.output.DO.Length && i < values.Length; i++)
            {
                // true is stored as 1 and false as 0.
                this.output.DO[i] = values[i] ? (byte)1 : (byte)0;
            }
        }

        /// <summary>
        /// 更新系统中的模拟量输出信号
        /// </summary>
        /// <param name="values">模拟量输出信号数组</param>
        public void UpdateAO(float[] values)
        {
            for (int i = 0; i < this.output.AO.Length && i < values.Length; i++)
            {
                this.output.AO[i] = values[i];
            }
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        public CPLCBuffer()
        {
            // The Update methods index these arrays, so they are created up front.
            this.input = new PLC_INPUT_DATA();
            this.input.DI = new byte[500];
            this.input.AI = new float[200];

            this.output = new PLC_OUTPUT_DATA();
            this.output.DO = new byte[500];
            this.output.AO = new float[200];
        }
    }

}
