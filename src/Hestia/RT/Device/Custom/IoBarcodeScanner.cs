using System;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using Torrozo.Core.RT.Log;

namespace Torrozo.Hestia.RT.Device.Custom
{
    /// <summary>
    /// A barcode scanner on a serial port (9600 8N1, lines end with "\r"). "LON" starts a read and
    /// "LOFF" stops it; the scanner answers a read with the barcode, or "ERROR" when it read nothing.
    /// </summary>
    public class IoBarcodeScanner
    {
        private const string TriggerCommand = "LON";
        private const string StopTriggerCommand = "LOFF";
        private const string ErrorReply = "ERROR";

        private readonly object _locker = new object();
        private readonly string _portName;
        private readonly int _timeout;
        private readonly int _openRetries;
        private Stream _input;
        private Stream _output;
        private Thread _readThread;
        private string _tag = string.Empty;
        private string _barcode = string.Empty;

        public int Id { get; }

        /// <summary>
        /// The last barcode read; cleared by the owner when a new carrier arrives.
        /// </summary>
        public string Tag
        {
            get { lock (_locker) { return _tag; } }
            set { lock (_locker) { _tag = value; } }
        }

        public string barcode
        {
            get { lock (_locker) { return _barcode; } }
            set { lock (_locker) { _barcode = value; } }
        }

        /// <param name="id">Number of the scanner, used in log lines.</param>
        /// <param name="portName">Serial port name, e.g. "COM3" or "/tmp/scan1"; empty means no scanner.</param>
        /// <param name="timeout">Read and write timeout of the port in ms.</param>
        /// <param name="openRetries">How many times Initialize tries to open the port.</param>
        public IoBarcodeScanner(int id, string portName, int timeout, int openRetries)
        {
            Id = id;
            _portName = portName;
            _timeout = timeout;
            _openRetries = Math.Max(1, openRetries);
        }

        /// <summary>
        /// Opens the port and starts reading replies. A missing port is logged, not thrown, so the
        /// program still runs without the scanner.
        /// </summary>
        public bool Initialize()
        {
            if (string.IsNullOrEmpty(_portName))
            {
                return false;
            }

            for (int i = 0; i < _openRetries; i++)
            {
                try
                {
                    Open();
                    // A read loop instead of DataReceived: Mono does not raise that event reliably.
                    _readThread = new Thread(ReadLoop) { IsBackground = true, Name = "Scanner" + Id };
                    _readThread.Start();
                    return true;
                }
                catch (Exception ex)
                {
                    LOG.Write($"Barcode scanner {Id}: cannot open {_portName}: {ex.Message}");
                }
            }

            return false;
        }

        private void Open()
        {
            try
            {
                var port = new SerialPort(_portName, 9600, Parity.None, 8, StopBits.One)
                {
                    ReadTimeout = _timeout,
                    WriteTimeout = _timeout,
                };
                port.Open();
                _input = port.BaseStream;
                _output = port.BaseStream;
            }
            catch (IOException) when (File.Exists(_portName))
            {
                // Mono's SerialPort refuses a pty (e.g. one end of a socat pair with the scanner
                // stand-in) because it cannot set the modem lines there: use it as a plain file.
                _input = new FileStream(_portName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
                _output = new FileStream(_portName, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
            }
        }

        public void PerformTriggerScan()
        {
            Send(TriggerCommand);
        }

        public void PerformStopTriggerScan()
        {
            Send(StopTriggerCommand);
        }

        private void Send(string command)
        {
            lock (_locker)
            {
                if (_output == null)
                {
                    return;
                }

                try
                {
                    var bytes = Encoding.ASCII.GetBytes(command + "\r");
                    _output.Write(bytes, 0, bytes.Length);
                    _output.Flush();
                }
                catch (Exception ex)
                {
                    LOG.Write($"Barcode scanner {Id}: cannot send {command}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Collects bytes into lines ending with "\r" (a "\n" ends a line too).
        /// </summary>
        private void ReadLoop()
        {
            var line = new StringBuilder();
            var buffer = new byte[256];
            while (true)
            {
                int count;
                try
                {
                    count = _input.Read(buffer, 0, buffer.Length);
                }
                catch (TimeoutException)
                {
                    continue;
                }
                catch (Exception ex) when (!(ex is ThreadAbortException))
                {
                    LOG.Write($"Barcode scanner {Id}: read stopped: {ex.Message}");
                    return;
                }

                if (count <= 0)
                {
                    // End of the stream: the far end has gone; wait before polling again.
                    Thread.Sleep(200);
                    continue;
                }

                for (int i = 0; i < count; i++)
                {
                    char c = (char)buffer[i];
                    if (c == '\r' || c == '\n')
                    {
                        OnLine(line.ToString().Trim());
                        line.Clear();
                    }
                    else
                    {
                        line.Append(c);
                    }
                }
            }
        }

        private void OnLine(string line)
        {
            // "ERROR" means the scanner read nothing: Tag stays as it is (empty for a new carrier).
            if (line.Length == 0 || line == ErrorReply)
            {
                return;
            }

            lock (_locker)
            {
                _barcode = line;
                _tag = line;
            }
        }
    }
}
