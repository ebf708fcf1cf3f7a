using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using Torrozo.Common.Util;
using Torrozo.Core.RT.Log;

namespace Torrozo.Core.RT.DataCenter
{
    public class SubscriptionAttribute : Attribute
    {
        public enum FLAG
        {
            SaveDB,
            IgnoreSaveDB
        }
    }

    /// <summary>
    /// Named getters; SaveDB ones are what data collection records.
    /// </summary>
    public static class DATA
    {
        /// <summary>
        /// _getters and _saveDb are both guarded by the lock on _getters.
        /// </summary>
        private static readonly Dictionary<string, Func<object>> _getters = new Dictionary<string, Func<object>>();
        private static readonly HashSet<string> _saveDb = new HashSet<string>();

        public static void Subscribe(string key, Func<object> getter, SubscriptionAttribute.FLAG flag = SubscriptionAttribute.FLAG.IgnoreSaveDB)
        {
            lock (_getters)
            {
                // Subscribing a key again replaces its getter, but the SaveDB mark is only ever
                // added: once recorded, a key stays recorded even if re-subscribed with
                // IgnoreSaveDB.
                _getters[key] = getter;
                if (flag == SubscriptionAttribute.FLAG.SaveDB)
                    _saveDb.Add(key);
            }
        }

        public static void Subscribe(string module, string name, Func<object> getter, SubscriptionAttribute.FLAG flag)
        {
            // The key is "module.name", e.g. module "PM1" and name "Pressure" give "PM1.Pressure".
            // This overload has no default flag.
            Subscribe(module + "." + name, getter, flag);
        }

        public static object Poll(string key)
        {
            Func<object> getter;
            lock (_getters)
            {
                if (!_getters.TryGetValue(key, out getter))
                    return null;
            }
            // The getter runs outside the lock, so a slow getter does not block Subscribe or Poll;
            // an exception from it reaches the caller. An unknown key gives null.
            return getter();
        }

        public static List<string> GetSaveDBKeys()
        {
            // Returns a copy in no fixed order, so callers can iterate while keys are being added.
            lock (_getters)
                return _saveDb.ToList();
        }
    }
}

namespace Torrozo.Core.RT.SCCore
{
    /// <summary>
    /// Reads the setting's current value on every access.
    /// </summary>
    public class SCItem<T>
    {
        public string Name { get; private set; }

        public SCItem(string name)
        {
            Name = name;
        }

        public T Value
        {
            // Not cached: every read parses the setting again, and a missing setting gives
            // default(T).
            get { return SC.GetValue<T>(Name); }
        }
    }

    /// <summary>
    /// Settings from the settings file in the config folder; a changed value is written back to
    /// it.
    /// </summary>
    public static class SC
    {
        private static readonly object _lock = new object();
        private static XmlDocument _doc;

        private static string FileName
        {
            get { return PathManager.GetCfgDir() + "System.sccfg"; }
        }

        private static XmlDocument Document()
        {
            lock (_lock)
            {
                // The file is loaded on first access and kept; later changes to the file on disk
                // are not seen.
                if (_doc == null)
                {
                    _doc = new XmlDocument();
                    _doc.Load(FileName);
                }
                return _doc;
            }
        }

        private static XmlElement Node(string name)
        {
            lock (_lock)
            {
                var node = Document().SelectSingleNode(string.Format("/root/config[@name='{0}']", name)) as XmlElement;
                // A missing setting is logged on every lookup and returns null.
                if (node == null)
                    LOG.Write("Setting not defined: " + name);
                return node;
            }
        }

        public static List<string> GetNames()
        {
            lock (_lock)
                return Document().SelectNodes("/root/config").Cast<XmlElement>().Select(x => x.GetAttribute("name")).ToList();
        }

        private static object Parse(string type, string value)
        {
            switch (type)
            {
                case "Bool":
                    // bool.Parse accepts only "true" or "false" in any letter case; anything else
                    // throws.
                    return bool.Parse(value);
                case "Integer":
                    return int.Parse(value, CultureInfo.InvariantCulture);
                case "Double":
                    return double.Parse(value, CultureInfo.InvariantCulture);
                // An unknown type returns the raw text.
                default:
                    return value;
            }
        }

        public static object GetItemValue(string name)
        {
            var node = Node(name);
            return node == null ? null : Parse(node.GetAttribute("type"), node.GetAttribute("value"));
        }

        public static T GetValue<T>(string name)
        {
            object value = GetItemValue(name);
            // A missing setting gives default(T): 0, false or null. Otherwise the value is
            // converted, e.g. Integer "3" read as double gives 3.0.
            return value == null ? default(T) : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }

        public static SCItem<string> GetSCString(string name)
        {
            return new SCItem<string>(name);
        }

        /// <summary>
        /// The value is converted to the setting's type, so "2" and 2 both set an Integer to 2.
        /// </summary>
        public static void SetItemValue(string name, object value)
        {
            var node = Node(name);
            if (node == null)
                return;
            // Parse runs before anything is written, so text that is invalid for the type throws
            // and the file stays unchanged.
            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            object parsed = Parse(node.GetAttribute("type"), text);
            lock (_lock)
            {
                // The normalised form is stored, e.g. Double "1.50" is saved as "1.5" and a Bool
                // as "True".
                node.SetAttribute("value", Convert.ToString(parsed, CultureInfo.InvariantCulture));
                // The whole file is written on every change; _doc is already loaded because Node
                // found the setting.
                _doc.Save(FileName);
            }
            LOG.Write(string.Format("Setting {0} changed to {1}", name, text));
        }
    }
}

namespace Torrozo.Core.RT.OperationCenter
{
    public delegate bool OperationFunction(string name, object[] args);

    /// <summary>
    /// Operations by name; invoking one returns its handler's result.
    /// </summary>
    public static class OP
    {
        private static readonly Dictionary<string, OperationFunction> _operations = new Dictionary<string, OperationFunction>();

        public static void Subscribe(string name, OperationFunction function)
        {
            lock (_operations)
                _operations[name] = function;
        }

        public static bool DoOperation(string name, params object[] args)
        {
            OperationFunction function;
            lock (_operations)
            {
                if (!_operations.TryGetValue(name, out function))
                {
                    LOG.Write("Operation not defined: " + name);
                    return false;
                }
            }
            // The handler runs outside the lock; an exception from it reaches the caller.
            return function(name, args);
        }
    }
}
