// Stand-in for the FabConnect SECS/GEM library: the GEM controller. It keeps the equipment model,
// the attribute values, the GEM states and everything it sends, but opens no HSMS socket: a test
// or example plays the host through the Host* methods and reads back what the equipment sent.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using FabConnect.SecsGemInterface.Common.ToolModel;
using FabConnect.SecsGemInterface.GemModel;

namespace FabConnect.SecsGemInterface
{
    public enum CommunicationState
    {
        DISABLED,
        NOT_CONNECTED,
        CONNECT_FAIL,
        ESTABLISHED,
    }

    /// <summary>Values are the GEM ControlState SV codes.</summary>
    public enum ControlState
    {
        EQUIPMENT_OFFLINE = 1,
        ATTEMPT_ONLINE = 2,
        HOST_OFFLINE = 3,
        ONLINE_LOCAL = 4,
        ONLINE_REMOTE = 5,
    }

    public enum ControlRemoteSwitch
    {
        LOCAL,
        REMOTE,
    }

    public enum SpoolingState
    {
        INACTIVE = 0,
        ACTIVE = 1,
        FULL = 2,
    }

    /// <summary>
    /// SV and ECV both address status variables (ECV is a value the equipment writes); DV data
    /// variables; EC equipment constants.
    /// </summary>
    public enum AttributeType
    {
        SV,
        ECV,
        DV,
        EC,
    }

    public class GEMController
    {
        private readonly object _sync = new object();
        private readonly Dictionary<string, string> _sv = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _dv = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _ec = new Dictionary<string, string>();
        private readonly Dictionary<string, SECsDataItem> _svLists = new Dictionary<string, SECsDataItem>();
        private readonly List<string> _setAlarms = new List<string>();
        private readonly List<SECsMessage> _sent = new List<SECsMessage>();
        private readonly List<SECsMessage> _spool = new List<SECsMessage>();
        private readonly Dictionary<long, SECsTransaction> _transactions = new Dictionary<long, SECsTransaction>();
        private long _lastTransactionId;
        private int _dataId;
        private int _spoolTotal;
        private string _spoolStartTime = string.Empty;
        private string _spoolFullTime = string.Empty;
        private string _logDir;

        public event EventHandler<SECsEventArgs> CommunicationStateChanged;
        public event EventHandler<SECsEventArgs> ControlStateChanged;
        public event EventHandler<SECsPrimaryInEventArgs> PrimaryMessageIn;
        public event RemoteCommandHandler RemoteCommandS2F41In;
        public event RemoteCommandHandler RemoteCommandS2F49In;

        /// <summary>Accepted for the caller; the stand-in shows no window.</summary>
        public bool ShowTrialMessageBox { get; set; }
        /// <summary>Accepted for the caller; stream 7 primaries always go to PrimaryMessageIn.</summary>
        public bool AutoPPDataReply { get; set; }
        public GemServices Services { get; } = new GemServices();
        public EquipmentModel EquipmentModel { get; private set; }
        public CommunicationState CommunicationState { get; private set; } = CommunicationState.DISABLED;
        public ControlState ControlState { get; private set; } = ControlState.EQUIPMENT_OFFLINE;
        public ControlRemoteSwitch ControlRemoteSwitch { get; private set; } = ControlRemoteSwitch.LOCAL;
        public SpoolingState SpoolingState { get; private set; } = SpoolingState.INACTIVE;
        public bool IsConnected => CommunicationState == CommunicationState.ESTABLISHED;
        /// <summary>"address:port (mode)" of the HSMS link as last set up by Initialize/ReInitialize.</summary>
        public string LinkAddress { get; private set; }

        private bool IsOnline => ControlState == ControlState.ONLINE_LOCAL || ControlState == ControlState.ONLINE_REMOTE;

        private EquipmentModel Model => EquipmentModel ?? throw new InvalidOperationException("GEMController is not initialized");

        /// <summary>
        /// Loads the model file and resets every value to the model's initial value. The SECS log
        /// is written to logDir as FabConnect_yyyyMMdd.log.
        /// </summary>
        public void Initialize(string modelFile, string logDir)
        {
            var model = EquipmentModel.Load(modelFile);
            lock (_sync)
            {
                EquipmentModel = model;
                _logDir = logDir;
                _sv.Clear();
                _dv.Clear();
                _ec.Clear();
                _svLists.Clear();
                _setAlarms.Clear();
                _spool.Clear();
                foreach (var v in model.StatusVariables.SVIDCollection)
                    _sv[v.logicalName] = v.value;
                foreach (var v in model.DataVariables.DVIDCollection)
                    _dv[v.logicalName] = v.value;
                foreach (var v in model.EquipmentConstants.ECIDCollection)
                    _ec[v.logicalName] = v.value;
                SetUpLink();
                Log("Initialize " + modelFile + " MDLN=" + model.Nameable.model + " SOFTREV=" + model.Nameable.softwareRev);
            }
        }

        /// <summary>
        /// Sets the HSMS link up again from the (possibly edited) model; values are kept. An enabled
        /// link is reopened, so it is NOT_CONNECTED until the host connects again.
        /// </summary>
        public void ReInitialize()
        {
            lock (_sync)
                SetUpLink();
            if (CommunicationState != CommunicationState.DISABLED)
                ChangeCommunication(CommunicationState.NOT_CONNECTED);
        }

        private void SetUpLink()
        {
            var h = Model.GemConnection.HSMS;
            LinkAddress = h.localIPAddress + ":" + h.port + " (" + h.mode + ")";
            Log("HSMS " + LinkAddress);
        }

        // ---- attributes ----

        /// <summary>Looks the name up among status variables, then constants, then data variables.</summary>
        public string GetAttribute(string name)
        {
            lock (_sync)
            {
                if (_sv.ContainsKey(name) || BuiltIn(name) != null)
                    return GetAttribute(name, AttributeType.SV);
                return GetAttribute(name, _ec.ContainsKey(name) ? AttributeType.EC : AttributeType.DV);
            }
        }

        public string GetAttribute(string name, AttributeType type)
        {
            lock (_sync)
            {
                if (type == AttributeType.SV || type == AttributeType.ECV)
                {
                    var builtIn = BuiltIn(name);
                    if (builtIn != null)
                        return builtIn;
                    if (_svLists.TryGetValue(name, out var list))
                        return list.ToString();
                }
                if (Store(type).TryGetValue(name, out var value))
                    return value;
                throw new ArgumentException(name + " is not a " + type + " of the equipment model");
            }
        }

        public void SetAttribute(string name, AttributeType type, string value)
        {
            lock (_sync)
            {
                var store = Store(type);
                if (!store.ContainsKey(name))
                    throw new ArgumentException(name + " is not a " + type + " of the equipment model");
                store[name] = value ?? string.Empty;
                if (store == _sv)
                    _svLists.Remove(name);
            }
        }

        /// <summary>Sets a list (ARRAY) value; an empty item clears it.</summary>
        public void SetListAttribute(string name, AttributeType type, SECsDataItem item)
        {
            lock (_sync)
            {
                if (!Store(type).ContainsKey(name))
                    throw new ArgumentException(name + " is not a " + type + " of the equipment model");
                if (type == AttributeType.SV || type == AttributeType.ECV)
                    _svLists[name] = item;
                else
                    Store(type)[name] = item.ToString();
            }
        }

        private Dictionary<string, string> Store(AttributeType type)
        {
            return type == AttributeType.DV ? _dv : type == AttributeType.EC ? _ec : _sv;
        }

        /// <summary>Status variables the controller keeps itself; null for any other name.</summary>
        private string BuiltIn(string name)
        {
            switch (name)
            {
                case GEMVariables.Clock: return Clock();
                case GEMVariables.ControlState: return ((int)ControlState).ToString();
                case GEMVariables.SpoolState: return ((int)SpoolingState).ToString();
                case GEMVariables.SpoolCountActual: return _spool.Count.ToString();
                case GEMVariables.SpoolCountTotal: return _spoolTotal.ToString();
                case GEMVariables.SpoolStartTime: return _spoolStartTime;
                case GEMVariables.SpoolFullTime: return _spoolFullTime;
                case GEMVariables.AlarmsSet: return string.Join(",", _setAlarms.Select(a => Model.Alarms[a].id));
                case GEMVariables.AlarmsEnabled: return string.Join(",", Model.Alarms.Values.Where(a => a.enabled).Select(a => a.id));
                case GEMVariables.EventsEnabled: return string.Join(",", Model.Events.Values.Where(e => e.enabled).Select(e => e.id));
                default: return null;
            }
        }

        /// <summary>TimeFormat EC: 0 gives YYMMDDhhmmss, 2 ISO 8601, anything else YYYYMMDDhhmmsscc.</summary>
        private string Clock()
        {
            var now = DateTime.Now;
            _ec.TryGetValue(GEMVariables.TimeFormat, out var format);
            if (format == "0")
                return now.ToString("yyMMddHHmmss", CultureInfo.InvariantCulture);
            if (format == "2")
                return now.ToString("yyyy-MM-ddTHH:mm:ss.ffzzz", CultureInfo.InvariantCulture);
            return now.ToString("yyyyMMddHHmmssff", CultureInfo.InvariantCulture);
        }

        private bool EcBool(string name)
        {
            return _ec.TryGetValue(name, out var v) && (v == "1" || string.Equals(v, "true", StringComparison.OrdinalIgnoreCase));
        }

        private int EcInt(string name)
        {
            return _ec.TryGetValue(name, out var v) && int.TryParse(v, out var n) ? n : 0;
        }

        // ---- states ----

        /// <summary>Opens the link: NOT_CONNECTED until the host connects (HostConnect).</summary>
        public void SetEnable()
        {
            if (CommunicationState == CommunicationState.DISABLED)
                ChangeCommunication(CommunicationState.NOT_CONNECTED);
        }

        public void SetDisable()
        {
            ChangeCommunication(CommunicationState.DISABLED);
        }

        /// <summary>Goes online (local or remote per the switch) only while the link is ESTABLISHED;
        /// otherwise the attempt fails and the state stays.</summary>
        public void SetOnline()
        {
            if (IsOnline)
                return;
            if (CommunicationState != CommunicationState.ESTABLISHED)
            {
                Log("Attempt online failed: host not connected");
                return;
            }
            ChangeControl(OnlineState());
        }

        public void SetOffline()
        {
            ChangeControl(ControlState.EQUIPMENT_OFFLINE);
        }

        public void SetLocal()
        {
            ControlRemoteSwitch = ControlRemoteSwitch.LOCAL;
            if (IsOnline)
                ChangeControl(ControlState.ONLINE_LOCAL);
        }

        public void SetRemote()
        {
            ControlRemoteSwitch = ControlRemoteSwitch.REMOTE;
            if (IsOnline)
                ChangeControl(ControlState.ONLINE_REMOTE);
        }

        private ControlState OnlineState()
        {
            return ControlRemoteSwitch == ControlRemoteSwitch.REMOTE ? ControlState.ONLINE_REMOTE : ControlState.ONLINE_LOCAL;
        }

        private void ChangeCommunication(CommunicationState state)
        {
            lock (_sync)
            {
                if (CommunicationState == state)
                    return;
                CommunicationState = state;
                Log("Communication " + state);
                if (state == CommunicationState.ESTABLISHED)
                    TransmitSpool();
            }
            CommunicationStateChanged?.Invoke(this, new SECsEventArgs(state.ToString()));
        }

        private void ChangeControl(ControlState state)
        {
            lock (_sync)
            {
                if (ControlState == state)
                    return;
                ControlState = state;
                Log("Control " + state);
            }
            ControlStateChanged?.Invoke(this, new SECsEventArgs(state.ToString()));
        }

        // ---- sending ----

        public bool Send(SECsMessage message)
        {
            return Transmit(message);
        }

        /// <summary>
        /// S6F11 L,3 &lt;DATAID&gt; &lt;CEID&gt; &lt;L "DV": one item per linked DVID, named by its
        /// logicalName, holding its current value&gt;. A disabled event is not sent.
        /// </summary>
        public bool SendCollectionEvent(string eventName)
        {
            lock (_sync)
            {
                if (!Model.Events.TryGetValue(eventName, out var ev))
                    throw new ArgumentException(eventName + " is not a collection event of the equipment model");
                if (!ev.enabled)
                    return false;
                var m = new SECsMessage(6, 11, true) { Tag = eventName };
                var body = m.DataItem.AddList();
                body.Add("DATAID", ++_dataId, SECsFormat.SINGLE_4BYTE_UNSIGNED_INTEGER);
                body.Add("CEID", ev.id, SECsFormat.SINGLE_4BYTE_UNSIGNED_INTEGER);
                var values = body.AddList("DV");
                foreach (var name in ev.dvids)
                    values.Add(name, _dv[name], Formats[Model.DataVariables.DVIDCollection[name].valueType]);
                return Transmit(m);
            }
        }

        /// <summary>Marks the alarm set and, when it is enabled, sends S5F1 with ALCD 128. Setting
        /// an alarm that is already set sends nothing.</summary>
        public bool SetAlarm(string alarmName)
        {
            return ChangeAlarm(alarmName, true);
        }

        public bool ClearAlarm(string alarmName)
        {
            return ChangeAlarm(alarmName, false);
        }

        private bool ChangeAlarm(string alarmName, bool set)
        {
            lock (_sync)
            {
                if (!Model.Alarms.TryGetValue(alarmName, out var alarm))
                    throw new ArgumentException(alarmName + " is not an alarm of the equipment model");
                if (_setAlarms.Contains(alarmName) == set)
                    return false;
                if (set)
                    _setAlarms.Add(alarmName);
                else
                    _setAlarms.Remove(alarmName);
                if (!alarm.enabled)
                    return false;
                var m = new SECsMessage(5, 1, true) { Tag = alarmName };
                var body = m.DataItem.AddList();
                body.Add("ALCD", (byte)(set ? 128 : 0), SECsFormat.BINARY);
                body.Add("ALID", alarm.id, SECsFormat.SINGLE_4BYTE_UNSIGNED_INTEGER);
                body.Add("ALTX", alarm.description ?? string.Empty, SECsFormat.ASCII);
                return Transmit(m);
            }
        }

        public ArrayList GetAllEnabledEvents()
        {
            lock (_sync)
                return new ArrayList(Model.Events.Values.Where(e => e.enabled).Select(e => e.name).ToList());
        }

        public ArrayList GetAllEnabledAlarms()
        {
            lock (_sync)
                return new ArrayList(Model.Alarms.Values.Where(a => a.enabled).Select(a => a.name).ToList());
        }

        public ArrayList GetAllSetAlarms()
        {
            lock (_sync)
                return new ArrayList(_setAlarms);
        }

        /// <summary>Answers an open host transaction; a second reply or an unknown id is refused.</summary>
        public bool SendReply(SECsMessage message, long transactionId)
        {
            lock (_sync)
            {
                if (!_transactions.TryGetValue(transactionId, out var trans) || trans.Secondary != null)
                {
                    Log("Reply refused, no open transaction " + transactionId + ": " + message);
                    return false;
                }
                trans.Secondary = message;
                Log("Reply " + transactionId + " " + message);
                return true;
            }
        }

        /// <summary>
        /// Reports go out only while online. When the link is ESTABLISHED the message is sent; when
        /// it is down (but enabled) and the SpoolEnabled EC is on, S5/S6 reports are spooled;
        /// otherwise the message is dropped.
        /// </summary>
        private bool Transmit(SECsMessage m)
        {
            lock (_sync)
            {
                if (!IsOnline)
                {
                    Log("Dropped (" + ControlState + ") " + m);
                    return false;
                }
                if (CommunicationState == CommunicationState.ESTABLISHED)
                {
                    _sent.Add(m);
                    Log("Sent " + m);
                    return true;
                }
                if (CommunicationState != CommunicationState.DISABLED && (m.Stream == 5 || m.Stream == 6) && EcBool(GEMVariables.SpoolEnabled))
                    return Spool(m);
                Log("Dropped (" + CommunicationState + ") " + m);
                return false;
            }
        }

        /// <summary>
        /// MaxSpoolCapacity 0 means no limit. At the limit the oldest message is overwritten when
        /// OverWriteSpool is on, else the new one is dropped.
        /// </summary>
        private bool Spool(SECsMessage m)
        {
            int capacity = EcInt(GEMVariables.MaxSpoolCapacity);
            if (_spool.Count == 0)
            {
                _spoolTotal = 0;
                _spoolStartTime = Clock();
                _spoolFullTime = string.Empty;
                SpoolingState = SpoolingState.ACTIVE;
            }
            if (capacity > 0 && _spool.Count >= capacity)
            {
                if (!EcBool(GEMVariables.OverWriteSpool))
                {
                    Log("Spool full, dropped " + m);
                    return false;
                }
                _spool.RemoveAt(0);
            }
            _spool.Add(m);
            _spoolTotal++;
            if (capacity > 0 && _spool.Count >= capacity && SpoolingState != SpoolingState.FULL)
            {
                SpoolingState = SpoolingState.FULL;
                _spoolFullTime = Clock();
            }
            Log("Spooled " + m);
            return true;
        }

        /// <summary>Spooled reports go to the host, oldest first, as soon as the link is established.</summary>
        private void TransmitSpool()
        {
            foreach (var m in _spool)
                Log("Sent from spool " + m);
            _sent.AddRange(_spool);
            _spool.Clear();
            SpoolingState = SpoolingState.INACTIVE;
        }

        private static readonly Dictionary<SECSFormats, SECsFormat> Formats = new Dictionary<SECSFormats, SECsFormat>
        {
            { SECSFormats.ASCII, SECsFormat.ASCII }, { SECSFormats.BOOLEAN, SECsFormat.BOOLEAN },
            { SECSFormats.BINARY, SECsFormat.BINARY }, { SECSFormats.ARRAY, SECsFormat.ARRAY },
            { SECSFormats.U1, SECsFormat.SINGLE_1BYTE_UNSIGNED_INTEGER }, { SECSFormats.U2, SECsFormat.SINGLE_2BYTE_UNSIGNED_INTEGER },
            { SECSFormats.U4, SECsFormat.SINGLE_4BYTE_UNSIGNED_INTEGER }, { SECSFormats.I4, SECsFormat.SINGLE_4BYTE_SIGNED_INTEGER },
            { SECSFormats.F8, SECsFormat.SINGLE_8BYTE_FLOAT },
        };

        private void Log(string text)
        {
            if (string.IsNullOrEmpty(_logDir))
                return;
            lock (_sync)
            {
                try
                {
                    Directory.CreateDirectory(_logDir);
                    var now = DateTime.Now;
                    File.AppendAllText(Path.Combine(_logDir, "FabConnect_" + now.ToString("yyyyMMdd") + ".log"),
                        now.ToString("HH:mm:ss.fff ") + text + Environment.NewLine);
                }
                catch (IOException)
                {
                }
            }
        }

        // ---- playing the host (tests and examples) ----

        /// <summary>The host connects: ESTABLISHED, spooled reports are sent. False while disabled.</summary>
        public bool HostConnect()
        {
            if (CommunicationState == CommunicationState.DISABLED)
                return false;
            ChangeCommunication(CommunicationState.ESTABLISHED);
            return true;
        }

        /// <summary>The host drops the link: NOT_CONNECTED, or CONNECT_FAIL when failed.</summary>
        public void HostDisconnect(bool failed = false)
        {
            if (CommunicationState != CommunicationState.DISABLED)
                ChangeCommunication(failed ? CommunicationState.CONNECT_FAIL : CommunicationState.NOT_CONNECTED);
        }

        /// <summary>
        /// Delivers a host primary message and returns its transaction id; read the answer with
        /// GetReply. The controller answers itself: S1F15 (OFLACK 0, to HOST_OFFLINE), S1F17
        /// (ONLACK 0 from HOST_OFFLINE, 1 from EQUIPMENT_OFFLINE, 2 if online), any other message
        /// while not online (SxF0), and S2F41/S2F49 outside ONLINE_REMOTE (HCACK 2) or with no
        /// handler or a handler that returns false without replying (HCACK 1). S2F41/S2F49 go to
        /// the RemoteCommand handlers, everything else to PrimaryMessageIn.
        /// </summary>
        public long HostSendPrimary(SECsMessage message)
        {
            var trans = new SECsTransaction { Primary = message };
            lock (_sync)
            {
                if (CommunicationState != CommunicationState.ESTABLISHED)
                    throw new InvalidOperationException("The host is not connected");
                trans.Id = ++_lastTransactionId;
                _transactions.Add(trans.Id, trans);
                Log("Received " + trans.Id + " " + message);
            }
            bool remoteCommand = message.Stream == 2 && (message.Function == 41 || message.Function == 49);
            if (message.Stream == 1 && message.Function == 15)
            {
                if (IsOnline)
                    ChangeControl(ControlState.HOST_OFFLINE);
                ReplyCode(trans, "OFLACK", 0);
            }
            else if (message.Stream == 1 && message.Function == 17)
            {
                var code = IsOnline ? 2 : ControlState == ControlState.HOST_OFFLINE ? 0 : 1;
                if (code == 0)
                    ChangeControl(OnlineState());
                ReplyCode(trans, "ONLACK", code);
            }
            else if (!IsOnline)
                SendReply(new SECsMessage(message.Stream, 0, false), trans.Id);
            else if (remoteCommand && ControlState != ControlState.ONLINE_REMOTE)
                ReplyHcack(trans, 2);
            else if (remoteCommand)
            {
                var handler = message.Function == 41 ? RemoteCommandS2F41In : RemoteCommandS2F49In;
                if ((handler == null || !handler(trans)) && trans.Secondary == null)
                    ReplyHcack(trans, 1);
            }
            else
                PrimaryMessageIn?.Invoke(this, new SECsPrimaryInEventArgs(message, trans.Id));
            return trans.Id;
        }

        private void ReplyCode(SECsTransaction trans, string name, int code)
        {
            var m = new SECsMessage(trans.Primary.Stream, trans.Primary.Function + 1, false);
            m.DataItem.Add(name, (byte)code, SECsFormat.BINARY);
            SendReply(m, trans.Id);
        }

        private void ReplyHcack(SECsTransaction trans, int hcack)
        {
            var m = new SECsMessage(2, trans.Primary.Function + 1, false);
            var body = m.DataItem.AddList();
            body.Add("HCACK", (byte)hcack, SECsFormat.BINARY);
            body.AddList();
            SendReply(m, trans.Id);
        }

        /// <summary>The reply to a host transaction, or null while none was sent.</summary>
        public SECsMessage GetReply(long transactionId)
        {
            lock (_sync)
                return _transactions.TryGetValue(transactionId, out var t) ? t.Secondary : null;
        }

        /// <summary>Every message sent to the host, in order (spooled ones once transmitted).</summary>
        public List<SECsMessage> GetSentMessages()
        {
            lock (_sync)
                return new List<SECsMessage>(_sent);
        }

        /// <summary>Names of the collection events sent (S6F11), in order.</summary>
        public List<string> GetSentEvents()
        {
            lock (_sync)
                return _sent.Where(m => m.Stream == 6 && m.Function == 11).Select(m => m.Tag).ToList();
        }

        /// <summary>Alarm reports sent (S5F1); Tag is the alarm name, ALCD 128 set, 0 cleared.</summary>
        public List<SECsMessage> GetSentAlarms()
        {
            lock (_sync)
                return _sent.Where(m => m.Stream == 5 && m.Function == 1).ToList();
        }
    }
}

namespace FabConnect.SecsGemInterface.GemModel
{
    /// <summary>Logical names of the GEM built-in variables and constants.</summary>
    public static class GEMVariables
    {
        public const string AlarmsEnabled = "AlarmsEnabled";
        public const string AlarmsSet = "AlarmsSet";
        public const string Clock = "Clock";
        public const string ControlState = "ControlState";
        public const string EventsEnabled = "EventsEnabled";
        public const string SpoolCountActual = "SpoolCountActual";
        public const string SpoolCountTotal = "SpoolCountTotal";
        public const string SpoolFullTime = "SpoolFullTime";
        public const string SpoolStartTime = "SpoolStartTime";
        public const string SpoolState = "SpoolState";
        public const string EstablishCommunicationsTimeout = "EstablishCommunicationsTimeout";
        public const string MaxSpoolTransmit = "MaxSpoolTransmit";
        public const string OverWriteSpool = "OverWriteSpool";
        public const string MaxSpoolCapacity = "MaxSpoolCapacity";
        public const string SpoolEnabled = "SpoolEnabled";
        public const string TimeFormat = "TimeFormat";
    }
}
