// Stands in for the Omron PLC: a FINS/UDP server on 127.0.0.1 holding the DM area as words and
// answering memory area read (0x0101) and write (0x0102).
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Torrozo.Stubs.PlcServer
{
    /// <summary>
    /// PLC memory: DM words 0..32767. Same layout as GroupFinsDataDevice: a bit signal is bit n of
    /// a word (bit 0 the lowest); a float takes two words, low 16 bits first.
    /// </summary>
    public class FinsServer : IDisposable
    {
        private const byte AreaDM = 0x82;

        private readonly ushort[] dm = new ushort[32768];
        private readonly int port;
        private UdpClient udp;
        private Thread thread;
        private volatile bool running;

        public FinsServer(int port)
        {
            this.port = port;
        }

        public void Start()
        {
            udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            running = true;
            thread = new Thread(Run) { IsBackground = true, Name = "FinsServer" };
            thread.Start();
        }

        public void Stop()
        {
            if (udp == null)
                return;
            running = false;
            udp.Close();
            thread.Join();
            udp = null;
        }

        public void Dispose()
        {
            Stop();
        }

        public ushort GetWord(int address)
        {
            lock (dm)
                return dm[address];
        }

        public void SetWord(int address, ushort value)
        {
            lock (dm)
                dm[address] = value;
        }

        public bool GetBit(int wordAddress, int bit)
        {
            return ((GetWord(wordAddress) >> bit) & 1) != 0;
        }

        public void SetBit(int wordAddress, int bit, bool value)
        {
            lock (dm)
            {
                if (value)
                    dm[wordAddress] |= (ushort)(1 << bit);
                else
                    dm[wordAddress] &= (ushort)~(1 << bit);
            }
        }

        public float GetFloat(int wordAddress)
        {
            uint raw;
            lock (dm)
                raw = (uint)(dm[wordAddress] | (dm[wordAddress + 1] << 16));
            return BitConverter.ToSingle(BitConverter.GetBytes(raw), 0);
        }

        public void SetFloat(int wordAddress, float value)
        {
            uint raw = BitConverter.ToUInt32(BitConverter.GetBytes(value), 0);
            lock (dm)
            {
                dm[wordAddress] = (ushort)raw;
                dm[wordAddress + 1] = (ushort)(raw >> 16);
            }
        }

        private void Run()
        {
            UdpClient socket = udp;
            while (running)
            {
                try
                {
                    IPEndPoint from = null;
                    byte[] request = socket.Receive(ref from);
                    byte[] reply = Handle(request);
                    if (reply != null)
                        socket.Send(reply, reply.Length, from);
                }
                catch (SocketException)
                {
                    // A closed socket ends the loop; other errors only drop the request.
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Answers one FINS command; unknown commands and bad parameters get an error end code.
        /// </summary>
        private byte[] Handle(byte[] request)
        {
            // Too short for a command code, or itself a response.
            if (request.Length < 12 || (request[0] & 0x40) != 0)
                return null;

            int command = (request[10] << 8) | request[11];
            int end = 0;
            byte[] data = new byte[0];
            if (command != 0x0101 && command != 0x0102)
                end = 0x0401;                               // undefined command
            else if (request.Length < 18)
                end = 0x1002;                               // command too short
            else if (request[12] != AreaDM)
                end = 0x1101;                               // area not supported
            else
            {
                int address = (request[13] << 8) | request[14];
                int count = (request[16] << 8) | request[17];
                if (address + count > dm.Length)
                    end = 0x1103;                           // address range exceeded
                else if (command == 0x0101)
                {
                    data = new byte[2 * count];
                    lock (dm)
                    {
                        for (int i = 0; i < count; i++)
                        {
                            data[2 * i] = (byte)(dm[address + i] >> 8);
                            data[2 * i + 1] = (byte)dm[address + i];
                        }
                    }
                }
                else if (request.Length != 18 + 2 * count)
                    end = 0x1003;                           // data does not match the count
                else
                {
                    lock (dm)
                    {
                        for (int i = 0; i < count; i++)
                            dm[address + i] = (ushort)((request[18 + 2 * i] << 8) | request[19 + 2 * i]);
                    }
                }
            }

            // Response header: source and destination swapped, same SID.
            byte[] reply = new byte[14 + data.Length];
            reply[0] = 0xC0;
            reply[2] = 0x02;
            reply[3] = request[6];
            reply[4] = request[7];
            reply[5] = request[8];
            reply[6] = request[3];
            reply[7] = request[4];
            reply[8] = request[5];
            reply[9] = request[9];
            reply[10] = request[10];
            reply[11] = request[11];
            reply[12] = (byte)(end >> 8);
            reply[13] = (byte)end;
            Array.Copy(data, 0, reply, 14, data.Length);
            return reply;
        }
    }
}
