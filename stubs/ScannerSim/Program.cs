// Stand-in for the serial barcode scanner on each rail. It opens a serial device (for example the
// far end of a socat pty pair), answers each "LON" line with its barcode followed by "\r", and
// ignores "LOFF". A line typed on stdin becomes the new barcode.
//
//   socat -d -d pty,raw,echo=0,link=/tmp/scan1 pty,raw,echo=0,link=/tmp/scan1sim &
//   mono ScannerSim.exe /tmp/scan1sim "A1;B2;C3"
//   (the RT program's BarcodeConfig_PortName1 is then /tmp/scan1)
using System;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace Torrozo.Stubs.ScannerSim
{
    public static class Program
    {
        private static readonly object Locker = new object();
        private static string _barcode;

        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: ScannerSim <serial device> <barcode>");
                return 2;
            }

            _barcode = args[1];
            Stream input;
            Stream output;
            try
            {
                var port = new SerialPort(args[0], 9600, Parity.None, 8, StopBits.One);
                port.Open();
                input = port.BaseStream;
                output = port.BaseStream;
            }
            catch (IOException) when (File.Exists(args[0]))
            {
                // Mono's SerialPort refuses a pty (it cannot set the modem lines): use it as a file.
                input = new FileStream(args[0], FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
                output = new FileStream(args[0], FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
            }
            Console.WriteLine($"ScannerSim on {args[0]}, barcode \"{_barcode}\"");

            // Triggers are answered on a background thread; stdin only changes the barcode.
            var reader = new Thread(() => Serve(input, output)) { IsBackground = true };
            reader.Start();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                lock (Locker)
                {
                    _barcode = line.Trim();
                }
                Console.WriteLine($"barcode \"{line.Trim()}\"");
            }

            // Without stdin (started in the background) keep answering until the device goes away.
            reader.Join();
            return 0;
        }

        private static void Serve(Stream input, Stream output)
        {
            var line = new StringBuilder();
            var buffer = new byte[256];
            while (true)
            {
                int count;
                try
                {
                    count = input.Read(buffer, 0, buffer.Length);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("read stopped: " + ex.Message);
                    return;
                }

                if (count <= 0)
                {
                    Thread.Sleep(200);
                    continue;
                }

                for (int i = 0; i < count; i++)
                {
                    char c = (char)buffer[i];
                    if (c != '\r' && c != '\n')
                    {
                        line.Append(c);
                        continue;
                    }

                    if (line.ToString().Trim() == "LON")
                    {
                        string reply;
                        lock (Locker)
                        {
                            reply = _barcode;
                        }
                        var bytes = Encoding.ASCII.GetBytes(reply + "\r");
                        output.Write(bytes, 0, bytes.Length);
                        output.Flush();
                        Console.WriteLine($"LON -> \"{reply}\"");
                    }
                    line.Clear();
                }
            }
        }
    }
}
