// Stands in for the Omron PLC: runs the FINS/UDP server on 127.0.0.1 until Enter or Ctrl-C.
using System;
using System.Threading;

namespace Torrozo.Stubs.PlcServer
{
    public static class Program
    {
        /// <summary>
        /// Usage: mono PlcServer.exe [port], port 9600 by default.
        /// </summary>
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 9600;
            using (FinsServer server = new FinsServer(port))
            {
                server.Start();
                // Printed before the reader starts: under Mono a pending ReadLine blocks console output.
                Console.WriteLine("PlcServer: FINS/UDP listening on 127.0.0.1:" + port);

                ManualResetEvent stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                // Without a console input (end of stdin) only Ctrl-C or a kill ends it.
                new Thread(() => { if (Console.ReadLine() != null) stop.Set(); }) { IsBackground = true }.Start();
                stop.WaitOne();
            }
        }
    }
}
