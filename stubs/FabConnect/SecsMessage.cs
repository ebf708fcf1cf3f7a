// Stand-in for the FabConnect SECS/GEM library: SECS-II messages, items, transactions and the
// message builders that FaHost uses. No wire encoding is done; messages stay objects.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using FabConnect.SecsGemInterface.Common;

namespace FabConnect.SecsGemInterface
{
    public enum SECsFormat
    {
        LIST,
        ARRAY,
        ASCII,
        BINARY,
        BOOLEAN,
        SINGLE_1BYTE_UNSIGNED_INTEGER,
        SINGLE_2BYTE_UNSIGNED_INTEGER,
        SINGLE_4BYTE_UNSIGNED_INTEGER,
        SINGLE_4BYTE_SIGNED_INTEGER,
        SINGLE_8BYTE_FLOAT,
    }

    /// <summary>
    /// One SECS-II item. LIST and ARRAY items hold children, reached by position or by name (the
    /// first child with that name); other items hold a Value.
    /// </summary>
    public class SECsDataItem : IEnumerable<SECsDataItem>
    {
        private readonly List<SECsDataItem> _items = new List<SECsDataItem>();

        public SECsDataItem() : this(SECsFormat.LIST)
        {
        }

        public SECsDataItem(SECsFormat format)
        {
            Format = format;
        }

        public SECsDataItem(string name, object value, SECsFormat format)
        {
            Name = name;
            Value = value;
            Format = format;
        }

        public string Name { get; set; }
        public object Value { get; set; }
        public SECsFormat Format { get; set; }
        public int Count => _items.Count;
        public bool IsList => Format == SECsFormat.LIST || Format == SECsFormat.ARRAY;

        public SECsDataItem this[int index] => _items[index];

        public SECsDataItem this[string name]
        {
            get
            {
                var item = _items.FirstOrDefault(i => i.Name == name);
                if (item == null)
                    throw new KeyNotFoundException("No item named " + name);
                return item;
            }
        }

        public SECsDataItem Add(string name, object value, SECsFormat format)
        {
            var item = new SECsDataItem(name, value, format);
            _items.Add(item);
            return item;
        }

        /// <summary>
        /// The format follows the value's type: text is ASCII, byte[] BINARY, bool BOOLEAN, int I4,
        /// double F8; anything else goes as its text.
        /// </summary>
        public SECsDataItem Add(string name, object value)
        {
            if (value is byte[])
                return Add(name, value, SECsFormat.BINARY);
            if (value is bool)
                return Add(name, value, SECsFormat.BOOLEAN);
            if (value is int)
                return Add(name, value, SECsFormat.SINGLE_4BYTE_SIGNED_INTEGER);
            if (value is double)
                return Add(name, value, SECsFormat.SINGLE_8BYTE_FLOAT);
            return Add(name, value is string ? value : Convert.ToString(value, CultureInfo.InvariantCulture), SECsFormat.ASCII);
        }

        public SECsDataItem AddList(string name = null)
        {
            return Add(name, null, SECsFormat.LIST);
        }

        public void Clear()
        {
            _items.Clear();
        }

        /// <summary>
        /// A value item gives its value as text (byte[] as hex bytes joined by spaces). A LIST gives
        /// its name or "", an ARRAY its children's texts joined by ",".
        /// </summary>
        public override string ToString()
        {
            if (Format == SECsFormat.ARRAY)
                return string.Join(",", _items.Select(i => i.ToString()));
            if (Format == SECsFormat.LIST)
                return Name ?? string.Empty;
            if (Value is byte[] bytes)
                return string.Join(" ", bytes.Select(b => b.ToString("X2")));
            return Convert.ToString(Value, CultureInfo.InvariantCulture) ?? string.Empty;
        }

        /// <summary>
        /// SML-like text used in the log, e.g. &lt;L [2] &lt;B HCACK=0&gt; &lt;A CPVALUE="x"&gt;&gt;.
        /// </summary>
        public string ToSml()
        {
            var label = Name == null ? "" : " " + Name;
            if (IsList)
                return "<L [" + Count + "]" + label + string.Concat(_items.Select(i => " " + i.ToSml())) + ">";
            var text = Format == SECsFormat.ASCII ? "\"" + ToString() + "\"" : ToString();
            return "<" + Format + label + "=" + text + ">";
        }

        public IEnumerator<SECsDataItem> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }

    /// <summary>
    /// A message is its stream, function, W-bit and a root item whose children are the message
    /// body: DataItem[0] is the first top-level item.
    /// </summary>
    public class SECsMessage
    {
        public SECsMessage(int stream, int function, bool wbit)
        {
            Stream = stream;
            Function = function;
            WBit = wbit;
        }

        public int Stream { get; set; }
        public int Function { get; set; }
        public bool WBit { get; set; }
        public SECsDataItem DataItem { get; } = new SECsDataItem();
        /// <summary>Event or alarm name behind a report the controller built, else null.</summary>
        public string Tag { get; set; }

        public override string ToString()
        {
            var sb = new StringBuilder("S" + Stream + "F" + Function + (WBit ? " W" : ""));
            foreach (var item in DataItem)
                sb.Append(' ').Append(item.ToSml());
            return sb.ToString();
        }
    }

    public class SECsTransaction
    {
        public long Id { get; set; }
        public SECsMessage Primary { get; set; }
        public SECsMessage Secondary { get; set; }
    }

    public class SECsEventArgs : EventArgs
    {
        public SECsEventArgs(string description)
        {
            Description = description;
        }

        public string Description { get; }
    }

    public class SECsPrimaryInEventArgs : SECsEventArgs
    {
        public SECsPrimaryInEventArgs(SECsMessage inputs, long transactionId) : base(inputs.ToString())
        {
            Inputs = inputs;
            TransactionID = transactionId;
        }

        public SECsMessage Inputs { get; }
        public long TransactionID { get; }
    }

    /// <summary>
    /// Handles a remote command transaction; the handler replies through GEMController.SendReply.
    /// </summary>
    public delegate bool RemoteCommandHandler(SECsTransaction trans);

    public class GemServices
    {
        public CustomMessageService CustomMessage { get; } = new CustomMessageService();
        public ProcessProgramService ProcessProgram { get; } = new ProcessProgramService();
        public TerminalDisplayService TerminalDisplay { get; } = new TerminalDisplayService();
    }

    public class CustomMessageService
    {
        public SECsMessage CreateMessage(int stream, int function, bool wbit)
        {
            return new SECsMessage(stream, function, wbit);
        }
    }

    public class ProcessProgramService
    {
        /// <summary>S7F4 with ACKC7.</summary>
        public SECsMessage ProcessProgramAcknowledge(byte ackc7)
        {
            var m = new SECsMessage(7, 4, false);
            m.DataItem.Add("ACKC7", ackc7, SECsFormat.BINARY);
            return m;
        }

        /// <summary>S7F18 with ACKC7.</summary>
        public SECsMessage DeleteProcessProgramAcknowledge(byte ackc7)
        {
            var m = new SECsMessage(7, 18, false);
            m.DataItem.Add("ACKC7", ackc7, SECsFormat.BINARY);
            return m;
        }
    }

    public class TerminalDisplayService
    {
        /// <summary>S10F2 with ACKC10; the caller sets Function to answer S10F3 or S10F5.</summary>
        public SECsMessage TerminalDisplayAcknowledge(byte ackc10)
        {
            var m = new SECsMessage(10, 2, false);
            m.DataItem.Add("ACKC10", ackc10, SECsFormat.BINARY);
            return m;
        }

        /// <summary>S10F1 terminal request: L,2 &lt;TID 0&gt; &lt;TEXT&gt;.</summary>
        public SECsMessage TerminalRequest(string text)
        {
            var m = new SECsMessage(10, 1, true);
            var list = m.DataItem.AddList();
            list.Add("TID", (byte)0, SECsFormat.BINARY);
            list.Add("TEXT", text ?? string.Empty, SECsFormat.ASCII);
            return m;
        }
    }
}

namespace FabConnect.SecsGemInterface.Common
{
    /// <summary>
    /// ACKC7 codes (S7F4). ACKC7 has no plain "cannot perform"; 1 (permission not granted) is the
    /// nearest refusal.
    /// </summary>
    public enum ProcessProgramAcknowledgeCode : byte
    {
        ProgramDataOK = 0,
        CantPerform = 1,
        LengthError = 2,
        NoMoreSpace = 3,
        PPIDNotFound = 4,
        ModeUnsupported = 5,
    }

    /// <summary>ACKC7 codes as used by S7F18.</summary>
    public enum DeletePPAcknowledge : byte
    {
        OK = 0,
        CANT_PERFORM = 1,
        PPID_NOT_FOUND = 4,
    }

    /// <summary>ACKC10 codes (S10F2/F4/F6).</summary>
    public enum TerminalDisplayAcknowledgement : byte
    {
        ACCEPTED = 0,
        DENIED = 1,
        TERMINAL_NOT_AVAILABLE = 2,
    }
}
