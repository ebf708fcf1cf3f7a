/*
 * Holds the process-wide IO image as four fixed arrays and names their slots through accessors
 * loaded from an IO definition file. DI and AI accessors set their values under InputLock, which
 * the PLC entity also holds while it reads the device and copies the inputs into the arrays. Each
 * PLC cycle then copies DOValues and AOValues into the buffer's output and writes it to the
 * device, so setting an output accessor takes effect at the next exchange.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using Torrozo.Core.RT.Fsm;
using Torrozo.Core.RT.Log;

namespace Torrozo.Core.RT.IOCore
{
    public class IOAccessor
    {
        public string Name { get; private set; }
        /// <summary>
        /// Slot in the matching array; it is checked only when Value is read or set, and an index
        /// past the array throws there.
        /// </summary>
        public int Index { get; private set; }

        public IOAccessor(string name, int index)
        {
            Name = name;
            Index = index;
        }
    }

    public class DIAccessor : IOAccessor
    {
        public DIAccessor(string name, int index) : base(name, index) { }

        public bool Value
        {
            get { return IO.DIValues[Index]; }
            set
            {
                // Taking InputLock keeps this write from landing in the middle of an exchange that
                // reads and copies inputs.
                lock (IO.InputLock)
                    IO.DIValues[Index] = value;
            }
        }
    }

    public class DOAccessor : IOAccessor
    {
        public DOAccessor(string name, int index) : base(name, index) { }

        public bool Value
        {
            get { return IO.DOValues[Index]; }
            set { IO.DOValues[Index] = value; }
        }
    }

    public class AIAccessor : IOAccessor
    {
        public AIAccessor(string name, int index) : base(name, index) { }

        public float Value
        {
            get { return IO.AIValues[Index]; }
            set
            {
                lock (IO.InputLock)
                    IO.AIValues[Index] = value;
            }
        }
    }

    public class AOAccessor : IOAccessor
    {
        public AOAccessor(string name, int index) : base(name, index) { }

        public float Value
        {
            get { return IO.AOValues[Index]; }
            set { IO.AOValues[Index] = value; }
        }
    }

    /// <summary>
    /// The system's IO arrays and one accessor per name of the IO definition file; each accessor
    /// is an index into its array.
    /// </summary>
    public static class IO
    {
        /// <summary>
        /// Held while an input is set and while the PLC exchange reads and copies the inputs, so
        /// a set input is never overwritten by an older read.
        /// </summary>
        public static readonly object InputLock = new object();
        /// <summary>
        /// The sizes are fixed: 500 slots for each digital array and 200 for each analog array.
        /// </summary>
        public static readonly bool[] DIValues = new bool[500];
        public static readonly bool[] DOValues = new bool[500];
        public static readonly float[] AIValues = new float[200];
        public static readonly float[] AOValues = new float[200];

        public static readonly Dictionary<string, DIAccessor> DI = new Dictionary<string, DIAccessor>();
        public static readonly Dictionary<string, DOAccessor> DO = new Dictionary<string, DOAccessor>();
        public static readonly Dictionary<string, AIAccessor> AI = new Dictionary<string, AIAccessor>();
        public static readonly Dictionary<string, AOAccessor> AO = new Dictionary<string, AOAccessor>();

        public static void Load(string file)
        {
            var doc = new XmlDocument();
            doc.Load(file);
            // Only element children of the root are read; comments and text nodes are skipped.
            foreach (XmlElement node in doc.DocumentElement.ChildNodes.OfType<XmlElement>())
            {
                string name = node.GetAttribute("Name");
                // Index is parsed before the element name is checked, so every child element, even
                // one of an unknown kind, needs an integer Index attribute or Load throws.
                int index = int.Parse(node.GetAttribute("Index"), CultureInfo.InvariantCulture);
                // Unknown element names are ignored, and a repeated name within one kind replaces
                // the earlier accessor.
                switch (node.Name)
                {
                    case "DI_ITEM":
                        DI[name] = new DIAccessor(name, index);
                        break;
                    case "DO_ITEM":
                        DO[name] = new DOAccessor(name, index);
                        break;
                    case "AI_ITEM":
                        AI[name] = new AIAccessor(name, index);
                        break;
                    case "AO_ITEM":
                        AO[name] = new AOAccessor(name, index);
                        break;
                }
            }
        }

        public static T Get<T>(Dictionary<string, T> list, string name) where T : class
        {
            T accessor;
            // A null or empty name, or one that was not loaded, is logged and returns null, so
            // callers must check the result before using Value.
            if (string.IsNullOrEmpty(name) || !list.TryGetValue(name, out accessor))
            {
                LOG.Write("IO not defined: " + name);
                return null;
            }
            return accessor;
        }
    }
}

namespace Torrozo.Core.RT.PLC
{
    public interface IDataBuffer<TIn, TOut>
    {
        TIn Input { get; set; }
        TOut Output { get; set; }
        void UpdateDI(bool[] values);
        void UpdateAI(float[] values);
        void UpdateDO(bool[] values);
        void UpdateAO(float[] values);
    }

    public interface IDataDevice<TIn, TOut>
    {
        bool Connect();
        void Close();
        bool Read(TIn data);
        bool Write(TOut data);
    }

    /// <summary>
    /// Every cycle reads the device into the buffer's Input, copies it to the system inputs,
    /// copies the system outputs into the buffer's Output and writes that to the device.
    /// </summary>
    public class PLCEntityT<TDevice, TBuffer, TIn, TOut> : Entity, IEntity
        where TDevice : IDataDevice<TIn, TOut>, new()
        where TBuffer : IDataBuffer<TIn, TOut>, new()
    {
        private enum STATE
        {
            Run
        }

        private readonly TDevice _device = new TDevice();
        private readonly TBuffer _buffer = new TBuffer();

        public PLCEntityT()
        {
            // A single state with a 50 ms interval; the only work is the TIMER transition
            // registered below.
            fsm = new StateMachine<PLCEntityT<TDevice, TBuffer, TIn, TOut>>("PLC", (int)STATE.Run, 50);
            Transition(STATE.Run, FSM_MSG.TIMER, Exchange, STATE.Run);
        }

        public TDevice Device
        {
            get { return _device; }
        }

        public bool Check(int msg, out string reason, object[] args)
        {
            reason = "";
            // Accepts every message.
            return true;
        }

        protected override bool Init()
        {
            // If Connect fails, Initialize returns false, so no exchange thread starts.
            return _device.Connect();
        }

        protected override void Term()
        {
            _device.Close();
        }

        private bool Exchange(object[] param)
        {
            lock (Torrozo.Core.RT.IOCore.IO.InputLock)
            {
                // When Read fails the input arrays keep their last values, yet the outputs below
                // are still written.
                if (_device.Read(_buffer.Input))
                {
                    _buffer.UpdateDI(Torrozo.Core.RT.IOCore.IO.DIValues);
                    _buffer.UpdateAI(Torrozo.Core.RT.IOCore.IO.AIValues);
                }
            }
            // The outputs are copied outside InputLock.
            _buffer.UpdateDO(Torrozo.Core.RT.IOCore.IO.DOValues);
            _buffer.UpdateAO(Torrozo.Core.RT.IOCore.IO.AOValues);
            _device.Write(_buffer.Output);
            // Returning false keeps the state, so no enter or exit runs on any cycle.
            return false;
        }
    }
}
