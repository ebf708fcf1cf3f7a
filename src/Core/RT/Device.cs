using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;

namespace Torrozo.Core.RT.Device
{
    /// <summary>
    /// null is a valid result: DEVICE.Do counts only false as a failure.
    /// </summary>
    public delegate bool? OperationHandler(out string reason, int time, object[] param);

    public interface IDevice
    {
        string Module { get; set; }
        string Name { get; set; }
        bool Initialize();
        void Monitor();
        void Terminate();
        void Reset();
    }

    /// <summary>
    /// The created devices by id, and the device operations by "Device.Op" name.
    /// </summary>
    public static class DEVICE
    {
        private static readonly Dictionary<string, OperationHandler> _operations = new Dictionary<string, OperationHandler>();
        private static readonly List<IDevice> _devices = new List<IDevice>();

        public static void Register(string name, OperationHandler handler)
        {
            lock (_operations)
                _operations[name] = handler;
        }

        public static bool CanDo(string name)
        {
            lock (_operations)
                return _operations.ContainsKey(name);
        }

        /// <summary>
        /// time and args are passed on to the handler unchanged.
        /// </summary>
        public static bool Do(string name, int time, bool wait, params object[] args)
        {
            OperationHandler handler;
            lock (_operations)
            {
                if (!_operations.TryGetValue(name, out handler))
                {
                    LOG.Write("Device operation not defined: " + name);
                    return false;
                }
            }
            string reason;
            bool? result = handler(out reason, time, args);
            // The handler's reason is logged on every call, success or not.
            LOG.Write(string.Format("{0}: {1}", name, reason));
            // Both true and null give true.
            return result != false;
        }

        public static void AddDevice(IDevice device)
        {
            lock (_devices)
                _devices.Add(device);
        }

        public static List<IDevice> GetDevices()
        {
            // Returns a copy so callers can iterate without holding the lock.
            lock (_devices)
                return _devices.ToList();
        }

        public static T GetDevice<T>(string name) where T : class
        {
            // The first device added with that Name wins; no match, or a device of another type,
            // gives null.
            lock (_devices)
                return _devices.FirstOrDefault(x => x.Name == name) as T;
        }
    }

    /// <summary>
    /// Each Parse helper reads the node's attribute and looks the value up: an IO name, a device
    /// id or a setting name.
    /// </summary>
    public abstract class BaseDevice
    {
        public string Module { get; set; }
        public string Name { get; set; }
        public string Display { get; set; }
        public string DeviceID { get; set; }

        protected DIAccessor ParseDiNode(string name, XmlElement node)
        {
            return IO.Get(IO.DI, node.GetAttribute(name));
        }

        protected DOAccessor ParseDoNode(string name, XmlElement node)
        {
            return IO.Get(IO.DO, node.GetAttribute(name));
        }

        protected AIAccessor ParseAiNode(string name, XmlElement node)
        {
            return IO.Get(IO.AI, node.GetAttribute(name));
        }

        protected AOAccessor ParseAoNode(string name, XmlElement node)
        {
            return IO.Get(IO.AO, node.GetAttribute(name));
        }

        /// <summary>
        /// The lookup happens while parsing, so the referenced device must already have been added
        /// with AddDevice or this gives null.
        /// </summary>
        protected T ParseDeviceNode<T>(string name, XmlElement node) where T : class
        {
            return DEVICE.GetDevice<T>(node.GetAttribute(name));
        }

        /// <summary>
        /// Only the setting name is kept; the value is read on each access, so a setting changed
        /// later takes effect for the device.
        /// </summary>
        protected SCItem<double> ParseScNodeDouble(string name, XmlElement node)
        {
            return new SCItem<double>(node.GetAttribute(name));
        }

        protected SCItem<int> ParseScNodeInteger(string name, XmlElement node)
        {
            return new SCItem<int>(node.GetAttribute(name));
        }

        protected SCItem<bool> ParseScNodeBool(string name, XmlElement node)
        {
            return new SCItem<bool>(node.GetAttribute(name));
        }

        protected void ParseCommon(XmlElement node)
        {
            Module = node.GetAttribute("module");
            // Name is the "id" attribute, which DEVICE.GetDevice matches.
            Name = node.GetAttribute("id");
            Display = node.GetAttribute("display");
            DeviceID = node.GetAttribute("schematicId");
        }
    }
}

namespace Torrozo.Core.RT.Device.Unit
{
    public enum LidState
    {
        Open,
        Close,
        Unknown
    }

    public class IoSensor : BaseDevice, IDevice
    {
        private readonly DIAccessor _di;

        public IoSensor(string module, XmlElement node)
        {
            ParseCommon(node);
            _di = ParseDiNode("di", node);
        }

        public bool Value
        {
            // Reads the input on every access; nothing is cached.
            get { return _di.Value; }
        }

        public bool Initialize() { return true; }
        public void Monitor() { }
        public void Terminate() { }
        public void Reset() { }
    }

    public class IoCylinder : BaseDevice, IDevice
    {
        private readonly DIAccessor _diOrigin;
        private readonly DIAccessor _diDestination;
        private readonly DOAccessor _doDestination;

        public IoCylinder(string module, XmlElement node)
        {
            ParseCommon(node);
            _diOrigin = ParseDiNode("diOrigin", node);
            _diDestination = ParseDiNode("diDestination", node);
            _doDestination = ParseDoNode("doDestination", node);
        }

        public bool Initialize() { return true; }
        public void Monitor() { }
        public void Terminate() { }
        public void Reset() { }
    }
}

namespace Torrozo.Core.RT.Device.Common
{
    /// <summary>
    /// Alarm inputs of one device: each posts its event once on a rising edge; Reset re-arms
    /// them, so an input still on posts again.
    /// </summary>
    public class GroupDiTrigger
    {
        /// <summary>
        /// Item1 is the input, Item2 the message text, Item3 the event, Item4 the flag passed to
        /// Add and Item5 the edge detector.
        /// </summary>
        private readonly List<Tuple<DIAccessor, string, EventEnum, bool, RD_TRIG>> _members = new List<Tuple<DIAccessor, string, EventEnum, bool, RD_TRIG>>();

        public string Module { get; set; }
        public string ModuleDisplay { get; set; }

        /// <summary>
        /// The live list is returned; changes to it take effect in Monitor and Reset.
        /// </summary>
        public List<Tuple<DIAccessor, string, EventEnum, bool, RD_TRIG>> Members
        {
            get { return _members; }
        }

        public void Add(DIAccessor di, string text, EventEnum eventEnum = EventEnum.DefaultAlarm, bool flag = true)
        {
            _members.Add(Tuple.Create(di, text, eventEnum, flag, new RD_TRIG()));
        }

        public void Monitor()
        {
            foreach (var member in _members)
            {
                // Must be called every cycle so each change of the input reaches the detector.
                member.Item5.CLK = member.Item1.Value;
                if (member.Item5.R)
                    EV.PostMessage(Module, member.Item3, string.Format("{0}: {1}", ModuleDisplay, member.Item2));
            }
        }

        public void Reset()
        {
            foreach (var member in _members)
                member.Item5.RST = true;
        }
    }
}
