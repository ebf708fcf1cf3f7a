using System.Collections.Generic;

namespace Torrozo.RT.FactoryAutomation
{
    public interface IFaHost
    {
        void Initialize(IHostCallback equipment, string modelFile);
        void Invoke(string method, object[] args);
        void NotifyEvent(string eventName, Dictionary<string, string> dvid);
        void NotifyAlarm(string alarmName, Dictionary<string, string> dvid, string text);
        void ClearAlarm(string alarmTag);
        void Terminate();
    }

    /// <summary>
    /// What the host asks of the equipment. For PP-SELECT FaHost hands the RecipeId value as the
    /// recipe id and the sequence name, and the LotId value as the lot id.
    /// </summary>
    public interface IHostCallback
    {
        bool RunRecipe(string recipeId, string lotId, string sequenceName, out string reason);
        bool Start(out string reason);
        bool EnterStart(out string reason);
        bool EnterEnd(out string reason);
        bool Abort(out string reason);
        string GetSvidValue(string name);
        List<string> GetListSvidValue(string name);
    }

    public class FaEventItem
    {
        public string EventName;
        public bool IsAlarm;
        public string Text;
        public Dictionary<string, string> dvid;
        public Dictionary<string, object> objDvid;
    }
}
