/*
 * Bridges the FA host and the equipment: Initialize creates the FaHost from FaModel.xml and routes
 * eight FA operations to it, the notify and clear methods pass events and alarms on, and the
 * IHostCallback methods act on the chamber platform and the transfer rails. Before Initialize,
 * _host is null and the notify and clear calls do nothing.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Torrozo.Common.Util;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.Util;
using Torrozo.Hestia.Common;
using Torrozo.Hestia.RT.Device.Custom;
using Torrozo.Hestia.RT.Module;
using static Torrozo.Hestia.RT.Device.DeviceModel;

namespace Torrozo.RT.FactoryAutomation
{
    /// <summary>
    /// Creates the FA host with the equipment model file and answers its host commands on the
    /// chamber platform.
    /// </summary>
    public class FaManager : Singleton<FaManager>, IHostCallback
    {
        private static readonly string[] Operations = { "FAEnable", "FAOnline", "FARemote", "FADisable", "FAOffline", "FALocal", "FAEnableSpooling", "FADisableSpooling" };

        private IFaHost _host;

        public void Initialize()
        {
            _host = new FaHost();
            _host.Initialize(this, PathManager.GetCfgDir() + "FaModel.xml");
            foreach (var name in Operations)
            {
                // Each operation is forwarded with its own name as the method and always reports
                // success to OP, whatever the host does with it.
                OP.Subscribe(name, (method, args) =>
                {
                    _host.Invoke(method, args);
                    return true;
                });
            }
        }

        public void NotifyEvent(string eventName, Dictionary<string, string> dvid)
        {
            _host?.NotifyEvent(eventName, dvid);
        }

        public void NotifyAlarm(string alarmName, Dictionary<string, string> dvid, string text)
        {
            _host?.NotifyAlarm(alarmName, dvid, text);
        }

        public void ClearAlarm(string alarmTag)
        {
            _host?.ClearAlarm(alarmTag);
        }

        /// <summary>
        /// Selects the recipe and lot on the chamber platform and marks the rails waiting for the
        /// host Successful with that recipe.
        /// </summary>
        public bool RunRecipe(string recipeId, string lotId, string sequenceName, out string reason)
        {
            reason = string.Empty;
            ChamberPlatformEntity.Instance.SetAutoRecipe(sequenceName, lotId);
            for (int i = 0; TransferPlatform != null && i < TransferPlatform._Rails.Length; i++)
            {
                var rail = TransferPlatform._Rails[i];
                // Only rails that carry material and have no host answer yet are taken; a rail
                // whose status is already anything but Unknown keeps its recipe.
                if (rail == null || rail.HostStatus != HostRespStatus.Unknown || string.IsNullOrEmpty(rail.MaterialTag))
                    continue;
                // The HostRecipe arrays are indexed like the rails; Level[i] is passed on
                // unchanged, and only the name, process flag and response flag are set.
                Fa.HostRecipe.RecipeName[i] = sequenceName;
                Fa.HostRecipe.NeedProcess[i] = true;
                Fa.HostRecipe.HasResponse[i] = true;
                TransferPlatform.SetHostInfo(i, HostRespStatus.Successful, Fa.HostRecipe.RecipeName[i], Fa.HostRecipe.Level[i], Fa.HostRecipe.NeedProcess[i]);
            }
            return true;
        }

        private static bool Post(ChamberPlatformEntity.MSG msg, out string reason)
        {
            // A message that Check refuses is not posted, and Check's reason goes back to the
            // host.
            if (!ChamberPlatformEntity.Instance.Check((int)msg, out reason))
                return false;
            ChamberPlatformEntity.Instance.PostMsg(msg);
            return true;
        }

        public bool Start(out string reason)
        {
            return Post(ChamberPlatformEntity.MSG.Online, out reason);
        }

        public bool Abort(out string reason)
        {
            return Post(ChamberPlatformEntity.MSG.Offline, out reason);
        }

        public bool EnterStart(out string reason)
        {
            reason = string.Empty;
            // EnterStart and EnterEnd only set the continue flag, true here and false in EnterEnd,
            // and always succeed.
            ChamberPlatformEntity.Instance.EapSetContinue(true);
            return true;
        }

        public bool EnterEnd(out string reason)
        {
            reason = string.Empty;
            ChamberPlatformEntity.Instance.EapSetContinue(false);
            return true;
        }

        public string GetSvidValue(string name)
        {
            // A null value from Poll gives null, not an empty string.
            return DATA.Poll(name)?.ToString();
        }

        public List<string> GetListSvidValue(string name)
        {
            // A value that is not IEnumerable gives null; a string is IEnumerable, so "AB" becomes
            // the list "A", "B".
            var list = DATA.Poll(name) as IEnumerable;
            return list?.Cast<object>().Select(x => x.ToString()).ToList();
        }
    }
}
