/*
 * Keeps a table of event definitions keyed by name, loaded from the event definition file at first
 * use of EventManager.Instance and extendable through Subscribe. PostMessage and Notify look up a
 * definition, fill its description template with the arguments, and hand the built item to Post,
 * which stamps the time, writes the log and raises FireEvent. Only PostMessage posts as alarmable,
 * so only its Warn and Alarm events reach the active alarm list and OnAlarmEvent. EV wraps the
 * singleton in static calls, and its log and dialog helpers build items directly without
 * consulting any definition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Torrozo.Common.Util;
using Torrozo.Core.RT.Log;
using Torrozo.Core.Util;

namespace Torrozo.Core.RT.Event
{
    /// <summary>
    /// Every event the program posts; each name has its entry in the event definition file.
    /// </summary>
    public enum EventEnum
    {
        /// <summary>
        /// The Id of a posted item is the member's position here, so inserting or reordering
        /// members shifts the Ids of every member after it.
        /// </summary>
        DefaultInfo,
        DefaultInformation,
        DefaultShow,
        DefaultChangeRequest,
        DefaultWarning,
        DefaultError,
        DefaultOPError,
        DefaultAlarm,
        DBFailed,
        PMRecipeErrorMessage,
        Hestia_ChamberPlatform_OnlineWaitLoad,
    }

    public enum EventLevel
    {
        Info,
        Warn,
        Alarm,
        Error
    }

    public enum EventType
    {
        EventUI_Notify,
        Dialog_Nofity
    }

    public enum UiLogLevel
    {
        Lv1 = 1,
        Lv2,
        Lv3
    }

    public class EventItem
    {
        public int Id { get; set; }
        public string Source { get; set; }
        /// <summary>
        /// The event's name as text.
        /// </summary>
        public string EventEnum { get; set; }
        public string Description { get; set; }
        public EventLevel Level { get; set; }
        public EventType Type { get; set; }
        public DateTime OccuringTime { get; set; }
        /// <summary>
        /// Data variable values passed in through Notify; items posted any other way leave this
        /// null.
        /// </summary>
        public Dictionary<string, string> dvid { get; set; }

        public EventItem()
        {
        }

        public EventItem(string source, string eventEnum, string description, EventLevel level = EventLevel.Info, EventType type = EventType.EventUI_Notify)
        {
            Source = source;
            EventEnum = eventEnum;
            Description = description;
            Level = level;
            Type = type;
        }
    }

    /// <summary>
    /// Defines events, posts them to the log and to FireEvent; Warn and Alarm events also raise
    /// OnAlarmEvent and stay in the active alarm list until ClearAlarmEvent.
    /// </summary>
    public class EventManager : Singleton<EventManager>
    {
        /// <summary>
        /// Keyed by event name; every access takes a lock on the dictionary itself.
        /// </summary>
        private readonly Dictionary<string, EventItem> _definitions = new Dictionary<string, EventItem>();
        /// <summary>
        /// Active alarms in posting order, kept until ClearAlarmEvent and guarded by a lock on the
        /// list.
        /// </summary>
        private readonly List<EventItem> _alarms = new List<EventItem>();

        public event Action<EventItem> OnAlarmEvent;
        public event Action<EventItem> FireEvent;

        public EventManager()
        {
            // A missing file leaves the table empty, so every lookup falls back to the default
            // definition built in Definition.
            string file = PathManager.GetCfgDir() + "EventDefine.xml";
            if (!System.IO.File.Exists(file))
                return;
            var doc = new XmlDocument();
            doc.Load(file);
            foreach (XmlElement node in doc.SelectNodes("/Events/Event"))
            {
                // The level attribute must match an EventLevel name exactly, since this Enum.Parse
                // is case-sensitive and throws on anything else, including an empty attribute,
                // which ends construction of the singleton.
                Subscribe(new EventItem(node.GetAttribute("source"), node.GetAttribute("name"), node.GetAttribute("description"),
                    (EventLevel)Enum.Parse(typeof(EventLevel), node.GetAttribute("level"))));
            }
        }

        public void Subscribe(EventItem item)
        {
            // A second definition with the same name replaces the first.
            lock (_definitions)
                _definitions[item.EventEnum] = item;
        }

        private EventItem Definition(string name)
        {
            lock (_definitions)
            {
                EventItem def;
                // An unknown name gets an Info, EventUI_Notify item with template "{0}", so only
                // the first argument becomes the text: Notify of an unknown name with args 5 and
                // "x" yields "5", and with no args the text stays "{0}".
                return _definitions.TryGetValue(name, out def) ? def : new EventItem("", name, "{0}");
            }
        }

        private static string Format(string text, object[] args)
        {
            // Without arguments the template is used verbatim, braces included.
            if (args == null || args.Length == 0)
                return text;
            try
            {
                return string.Format(text, args);
            }
            catch (FormatException)
            {
                // A template that does not fit its arguments keeps the raw text and appends the
                // arguments separated by spaces: "Flow {2}" with 3 and 4 becomes "Flow {2} 3 4".
                return text + " " + string.Join(" ", args);
            }
        }

        public void PostMessage(string module, EventEnum ev, params object[] args)
        {
            var def = Definition(ev.ToString());
            // Source is the calling module rather than the definition's source, and this is the
            // only path that posts as alarmable.
            Post(new EventItem(module, ev.ToString(), Format(def.Description, args), def.Level, def.Type) { Id = (int)ev }, true);
        }

        public void Post(EventItem item, bool alarmable)
        {
            // The time is set at posting, overwriting any value the caller put in.
            item.OccuringTime = DateTime.Now;
            LOG.Write(string.Format("[{0}] [{1}] {2} {3}", item.Level, item.Source, item.EventEnum, item.Description));
            // Handlers run synchronously on the posting thread, before the alarm list is touched.
            FireEvent?.Invoke(item);
            // Error level never enters the alarm list, even when alarmable.
            if (alarmable && (item.Level == EventLevel.Warn || item.Level == EventLevel.Alarm))
            {
                lock (_alarms)
                    _alarms.Add(item);
                OnAlarmEvent?.Invoke(item);
            }
        }

        public void Notify(string source, string name, Dictionary<string, string> dvid, object[] args)
        {
            var def = Definition(name);
            // A null source falls back to the definition's source, which is empty for undefined
            // names.
            Post(new EventItem(source ?? def.Source, name, Format(def.Description, args), def.Level, def.Type) { dvid = dvid }, false);
        }

        public List<EventItem> GetAlarmEvents()
        {
            // Returns a copy, so callers can enumerate it while other threads post.
            lock (_alarms)
                return _alarms.ToList();
        }

        public void ClearAlarmEvent()
        {
            lock (_alarms)
                _alarms.Clear();
        }
    }

    public static class EV
    {
        public static void PostMessage(string module, EventEnum ev, params object[] args)
        {
            EventManager.Instance.PostMessage(module, ev, args);
        }

        public static void PostInfoLog(string module, string text, int level = (int)UiLogLevel.Lv1)
        {
            // Posted under the fixed name InfoLog at Info level and not alarmable; no definition
            // is consulted.
            EventManager.Instance.Post(new EventItem(module, "InfoLog", text), false);
        }

        public static void PostWarningLog(string module, string text)
        {
            EventManager.Instance.Post(new EventItem(module, "WarningLog", text, EventLevel.Warn), false);
        }

        public static void PostPopDialogMessage(EventLevel level, string title, string message)
        {
            // Title and message travel together in Description, separated by CRLF.
            EventManager.Instance.Post(new EventItem("System", "PopDialog", title + "\r\n" + message, level, EventType.Dialog_Nofity), false);
        }

        public static void Subscribe(EventItem item)
        {
            EventManager.Instance.Subscribe(item);
        }

        /// <summary>
        /// Fires a subscribed event with its data variables.
        /// </summary>
        public static void Notify(string name, Dictionary<string, string> dvid)
        {
            // With null arguments the definition's description is used without formatting.
            EventManager.Instance.Notify(null, name, dvid, null);
        }

        public static void Notify(string source, string name, params object[] args)
        {
            EventManager.Instance.Notify(source, name, null, args);
        }

        public static List<EventItem> GetAlarmEvents()
        {
            return EventManager.Instance.GetAlarmEvents();
        }

        public static void ClearAlarmEvent()
        {
            EventManager.Instance.ClearAlarmEvent();
        }
    }
}
