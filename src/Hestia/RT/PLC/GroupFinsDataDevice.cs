using System;
using System.Net;
using System.Net.Sockets;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.PLC;
using Torrozo.Core.RT.SCCore;

namespace Torrozo.Hestia.RT.PLC
{
    /// <summary>
    /// Omron FINS client over UDP: reads the inputs from and writes the outputs to the DM area with
    /// memory area read (0x0101) and write (0x0102). Words are big-endian on the wire.
    /// Layout, from the base word address in the settings:
    ///   DI/DO: signal i is bit (i % 16) of word base + i / 16, bit 0 the lowest (500 -> 32 words).
    ///   AI/AO: value i is a 32-bit IEEE float, low 16 bits in word base + 2i, high 16 bits in
    ///          word base + 2i + 1 (200 -> 400 words).
    /// </summary>
    public class GroupFinsDataDevice : IDataDevice<PLC_INPUT_DATA, PLC_OUTPUT_DATA>
    {
        private const byte AreaDM = 0x82;

        private UdpClient client;
        private byte plcNode;
        private byte pcNode;
        private byte sid;
        private int diAddress;
        private int aiAddress;
        private int doAddress;
        private int aoAddress;

        /// <summary>
        /// An error is logged once; the flag is cleared by the next successful exchange.
        /// </summary>
        private bool errorLogged;

        public bool Connect()
        {
            Close();
            try
            {
                IPAddress ip = IPAddress.Parse(SC.GetValue<string>("System_PlcAddress"));
                int port = SC.GetValue<int>("System_PlcPort");
                diAddress = SC.GetValue<int>("System_PlcDiAddress");
                aiAddress = SC.GetValue<int>("System_PlcAiAddress");
                doAddress = SC.GetValue<int>("System_PlcDoAddress");
                aoAddress = SC.GetValue<int>("System_PlcAoAddress");

                client = new UdpClient(ip.AddressFamily);
                client.Client.ReceiveTimeout = 1000;
                client.Connect(ip, port);

                // FINS node numbers: the last byte of each side's IP address.
                byte[] plcBytes = ip.GetAddressBytes();
                byte[] pcBytes = ((IPEndPoint)client.Client.LocalEndPoint).Address.GetAddressBytes();
                plcNode = plcBytes[plcBytes.Length - 1];
                pcNode = pcBytes[pcBytes.Length - 1];
                return true;
            }
            catch (Exception ex)
            {
                Close();
                Fail("connect: " + ex.Message);
                return false;
            }
        }

        public void Close()
        {
            if (client != null)
            {
                client.Close();
                client = null;
            }
        }

        public bool Read(PLC_INPUT_DATA data)
        {
            byte[] bits = Exchange(0x0101, diAddress, (data.DI.Length + 15) / 16, null);
            if (bits == null)
                return false;
            byte[] analog = Exchange(0x0101, aiAddress, data.AI.Length * 2, null);
            if (analog == null)
                return false;

            for (int i = 0; i < data.DI.Length; i++)
            {
                data.DI[i] = (byte)((GetWord(bits, i / 16) >> (i % 16)) & 1);
            }
            for (int i = 0; i < data.AI.Length; i++)
            {
                uint raw = (uint)(GetWord(analog, 2 * i) | (GetWord(analog, 2 * i + 1) << 16));
                data.AI[i] = BitConverter.ToSingle(BitConverter.GetBytes(raw), 0);
            }
            errorLogged = false;
            return true;
        }

        public bool Write(PLC_OUTPUT_DATA data)
        {
            ushort[] bits = new ushort[(data.DO.Length + 15) / 16];
            for (int i = 0; i < data.DO.Length; i++)
            {
                if (data.DO[i] != 0)
                    bits[i / 16] |= (ushort)(1 << (i % 16));
            }
            ushort[] analog = new ushort[data.AO.Length * 2];
            for (int i = 0; i < data.AO.Length; i++)
            {
                uint raw = BitConverter.ToUInt32(BitConverter.GetBytes(data.AO[i]), 0);
                analog[2 * i] = (ushort)raw;
                analog[2 * i + 1] = (ushort)(raw >> 16);
            }

            if (Exchange(0x0102, doAddress, bits.Length, bits) == null
                || Exchange(0x0102, aoAddress, analog.Length, analog) == null)
                return false;
            errorLogged = false;
            return true;
        }

        private static int GetWord(byte[] data, int index)
        {
            return (data[2 * index] << 8) | data[2 * index + 1];
        }

        /// <summary>
        /// Sends one memory area command on DM and returns the response data (the words read, empty
        /// for a write), or null on any error.
        /// </summary>
        private byte[] Exchange(ushort command, int address, int count, ushort[] values)
        {
            if (client == null)
            {
                Fail("not connected");
                return null;
            }
            try
            {
                sid++;
                int n = values == null ? 0 : values.Length;
                byte[] frame = new byte[18 + 2 * n];
                frame[0] = 0x80;            // ICF: command, response required
                frame[2] = 0x02;            // GCT
                frame[4] = plcNode;         // DNA 0, DA1, DA2 0
                frame[7] = pcNode;          // SNA 0, SA1, SA2 0
                frame[9] = sid;
                frame[10] = (byte)(command >> 8);
                frame[11] = (byte)command;
                frame[12] = AreaDM;
                frame[13] = (byte)(address >> 8);
                frame[14] = (byte)address;
                frame[15] = 0;              // bit position
                frame[16] = (byte)(count >> 8);
                frame[17] = (byte)count;
                for (int i = 0; i < n; i++)
                {
                    frame[18 + 2 * i] = (byte)(values[i] >> 8);
                    frame[19 + 2 * i] = (byte)values[i];
                }
                client.Send(frame, frame.Length);

                // Skip late replies to earlier requests that timed out.
                IPEndPoint from = null;
                byte[] reply = client.Receive(ref from);
                while (reply.Length >= 10 && reply[9] != sid)
                    reply = client.Receive(ref from);

                if (reply.Length < 14 || reply[10] != frame[10] || reply[11] != frame[11])
                {
                    Fail("bad response");
                    return null;
                }
                // Masked out: the flag bits (0x8000 relay error, 0x00C0 CPU unit error) that do not fail the command.
                int end = (reply[12] << 8) | reply[13];
                if ((end & 0x7F3F) != 0)
                {
                    Fail(string.Format("end code 0x{0:X4}", end));
                    return null;
                }
                int length = command == 0x0101 ? 2 * count : 0;
                if (reply.Length < 14 + length)
                {
                    Fail("short response");
                    return null;
                }
                byte[] result = new byte[length];
                Array.Copy(reply, 14, result, 0, length);
                return result;
            }
            catch (Exception ex)
            {
                Fail(ex.Message);
                return null;
            }
        }

        private void Fail(string reason)
        {
            if (errorLogged)
                return;
            errorLogged = true;
            LOG.Write("PLC FINS communication failed, " + reason);
        }
    }
}
