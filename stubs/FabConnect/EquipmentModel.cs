// Stand-in for the FabConnect SECS/GEM library: the equipment model and its loader. The model file
// is a plain XML format made for this stand-in:
//
// <EquipmentModel model="MDLN" softwareRev="SOFTREV">
//   <HSMS localIPAddress="127.0.0.1" port="5000" mode="Passive" deviceId="0" />
//   <StatusVariables>    <SVID id="1001" logicalName="Clock" valueType="ASCII" value="" /> ...
//   <DataVariables>      <DVID id="2001" logicalName="LotId" valueType="ASCII" /> ...
//   <EquipmentConstants> <EC id="3001" logicalName="SpoolEnabled" valueType="BOOLEAN" value="false" /> ...
//   <CollectionEvents>   <Event id="4001" name="CarrierReadID" enabled="true" dvids="EventName,PortID,LotId" /> ...
//   <Alarms>             <Alarm id="5001" name="DBFailed" enabled="true" description="..." /> ...
// </EquipmentModel>
//
// valueType is a SECSFormats name. Names must be unique within their section, and every DVID an
// event links must be declared.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace FabConnect.SecsGemInterface.Common.ToolModel
{
    public enum SECSFormats
    {
        ASCII,
        BOOLEAN,
        BINARY,
        ARRAY,
        U1,
        U2,
        U4,
        I4,
        F8,
    }

    public class VariableType
    {
        public int id;
        public string logicalName;
        public SECSFormats valueType;
        /// <summary>Initial value from the model file.</summary>
        public string value;
    }

    public class SVID : VariableType
    {
    }

    public class DVID : VariableType
    {
    }

    public class ECID : VariableType
    {
    }

    public class VariableCollection<T> : List<T> where T : VariableType
    {
        public bool IsExistLogicalName(string logicalName)
        {
            return this.Any(v => v.logicalName == logicalName);
        }

        public T this[string logicalName] => this.FirstOrDefault(v => v.logicalName == logicalName);
    }

    public class StatusVariables
    {
        public VariableCollection<SVID> SVIDCollection { get; } = new VariableCollection<SVID>();
    }

    public class DataVariables
    {
        public VariableCollection<DVID> DVIDCollection { get; } = new VariableCollection<DVID>();
    }

    public class EquipmentConstants
    {
        public VariableCollection<ECID> ECIDCollection { get; } = new VariableCollection<ECID>();
    }

    public class CollectionEvent
    {
        public int id;
        public string name;
        public bool enabled;
        public List<string> dvids = new List<string>();
    }

    public class Alarm
    {
        public int id;
        public string name;
        public bool enabled;
        /// <summary>Sent as ALTX when the alarm is set or cleared.</summary>
        public string description;
    }

    public class Nameable
    {
        public string model;
        public string softwareRev;
    }

    public class HSMS
    {
        public string localIPAddress;
        public int port;
        /// <summary>"Active" (the equipment connects) or "Passive" (it waits for the host).</summary>
        public string mode;
        public int deviceId;
    }

    public class GemConnection
    {
        public HSMS HSMS { get; } = new HSMS();
    }

    public class EquipmentModel
    {
        public Nameable Nameable { get; } = new Nameable();
        public GemConnection GemConnection { get; } = new GemConnection();
        public StatusVariables StatusVariables { get; } = new StatusVariables();
        public DataVariables DataVariables { get; } = new DataVariables();
        public EquipmentConstants EquipmentConstants { get; } = new EquipmentConstants();
        public Dictionary<string, CollectionEvent> Events { get; } = new Dictionary<string, CollectionEvent>();
        public Dictionary<string, Alarm> Alarms { get; } = new Dictionary<string, Alarm>();

        public static EquipmentModel Load(string file)
        {
            var doc = new XmlDocument();
            doc.Load(file);
            var root = doc.DocumentElement;
            if (root == null || root.Name != "EquipmentModel")
                throw new InvalidDataException(file + ": root element must be EquipmentModel");

            var m = new EquipmentModel();
            m.Nameable.model = Attr(root, "model");
            m.Nameable.softwareRev = Attr(root, "softwareRev");

            if (root.SelectSingleNode("HSMS") is XmlElement hsms)
            {
                m.GemConnection.HSMS.localIPAddress = Attr(hsms, "localIPAddress", "127.0.0.1");
                m.GemConnection.HSMS.port = int.Parse(Attr(hsms, "port", "5000"));
                m.GemConnection.HSMS.mode = Attr(hsms, "mode", "Passive");
                m.GemConnection.HSMS.deviceId = int.Parse(Attr(hsms, "deviceId", "0"));
            }

            ReadVariables(root, "StatusVariables/SVID", m.StatusVariables.SVIDCollection);
            ReadVariables(root, "DataVariables/DVID", m.DataVariables.DVIDCollection);
            ReadVariables(root, "EquipmentConstants/EC", m.EquipmentConstants.ECIDCollection);

            foreach (XmlElement e in root.SelectNodes("CollectionEvents/Event"))
            {
                var ev = new CollectionEvent { id = Id(e), name = Attr(e, "name"), enabled = Enabled(e) };
                ev.dvids.AddRange(Attr(e, "dvids").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()));
                foreach (var dv in ev.dvids)
                {
                    if (!m.DataVariables.DVIDCollection.IsExistLogicalName(dv))
                        throw new InvalidDataException($"{file}: event {ev.name} links unknown DVID {dv}");
                }
                AddUnique(m.Events, ev.name, ev, file);
            }

            foreach (XmlElement e in root.SelectNodes("Alarms/Alarm"))
            {
                var al = new Alarm { id = Id(e), name = Attr(e, "name"), enabled = Enabled(e), description = Attr(e, "description") };
                AddUnique(m.Alarms, al.name, al, file);
            }
            return m;
        }

        private static void ReadVariables<T>(XmlElement root, string path, VariableCollection<T> target) where T : VariableType, new()
        {
            foreach (XmlElement e in root.SelectNodes(path))
            {
                var v = new T
                {
                    id = Id(e),
                    logicalName = Attr(e, "logicalName"),
                    valueType = (SECSFormats)Enum.Parse(typeof(SECSFormats), Attr(e, "valueType", "ASCII"), true),
                    value = Attr(e, "value"),
                };
                if (string.IsNullOrEmpty(v.logicalName) || target.IsExistLogicalName(v.logicalName))
                    throw new InvalidDataException($"{path}: missing or repeated logicalName '{v.logicalName}'");
                target.Add(v);
            }
        }

        private static void AddUnique<T>(Dictionary<string, T> target, string name, T item, string file)
        {
            if (string.IsNullOrEmpty(name) || target.ContainsKey(name))
                throw new InvalidDataException($"{file}: missing or repeated name '{name}'");
            target.Add(name, item);
        }

        private static string Attr(XmlElement e, string name, string fallback = "")
        {
            return e.HasAttribute(name) ? e.GetAttribute(name) : fallback;
        }

        private static int Id(XmlElement e) => int.Parse(Attr(e, "id", "0"));

        private static bool Enabled(XmlElement e) => bool.Parse(Attr(e, "enabled", "true"));
    }
}
