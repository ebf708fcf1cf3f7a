/*
 * Acts as the runtime's entry point for operator commands. Initialize brings up the route manager,
 * subscribes every operation name that does not start with Job to Invoke, hooks event and alarm
 * notifications, and registers backend views. Invoke logs the call, parses the name into an
 * RtOperation, refuses chamber operations while the process module is in auto mode, and dispatches
 * the rest to device commands, settings, recipe handling or messages posted to entity singletons.
 * Alarm events become state-machine messages for the job or process-module entity and are
 * forwarded, like ordinary events, to the factory-automation manager.
 */
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Fsm;
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.RecipeCenter;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Backend;
using Torrozo.Core.Util;
using Torrozo.Hestia.Common;
using Torrozo.Hestia.RT.Device;
using static Torrozo.Hestia.RT.Device.DeviceModel;
using Torrozo.Hestia.RT.MaterialTracking;
using Torrozo.Hestia.RT.Module;
using Torrozo.Hestia.RT.Process;
using Torrozo.Hestia.RT.Properties;
using Torrozo.RT.FactoryAutomation;
using Torrozo.RT.Module;
using System;
using System.Collections.Generic;
using System.Data;
using Torrozo.Core.RT.Routine;

namespace Torrozo.RT
{
    public partial class RTEntity : Singleton<RTEntity>
    {
        #region Private & Public Definition

        /// <summary>
        /// Holds the shared route manager so that Terminate can shut it down; Terminate does
        /// nothing if Initialize never ran.
        /// </summary>
        RouteManager rm = null;
        #endregion

        public RTEntity()
        {
        }

        public bool Initialize()
        {
            rm = Singleton<RouteManager>.Instance;
            rm.Initialize();

            RegisterMethod();
            Singleton<EventManager>.Instance.OnAlarmEvent += Instance_OnAlarmEvent;
            Singleton<EventManager>.Instance.FireEvent += InstanceOnOnEvent;

            UserLoginView.AddCustomView("IO",new IoDataView());
            UserLoginView.AddCustomView("Config",new SystemConfigView());
            UserLoginView.AddCustomView("Pump",new PumpView());
            UserLoginView.AddCustomView("Device", new DeviceConfigBackendView());
            UserLoginView.AddCustomView("License", new LicenseView());

            if (SC.GetValue<bool>("System_IsSimulatorMode"))
            {
            }

            return true;
        }

        private void InstanceOnOnEvent(EventItem obj)
        {
            // Non-alarm events reach the factory-automation manager as events, and alarms reach it
            // as alarms along with their description.
            if (obj.Level != EventLevel.Alarm)
            {
                FaManager.Instance.NotifyEvent(obj.EventEnum, obj.dvid);
            }
            else
            {
                FaManager.Instance.NotifyAlarm(obj.EventEnum, obj.dvid, obj.Description);
            }
        }

        public void Terminate()
        {
            if (rm != null)
            {
                rm.Terminate();
            }
        }

        public bool Invoke(string cmd, params object[] args)
        {
            bool result = true;
            string temp = "";
            // Builds a printable argument list for the log: the arguments (1, null) build "(1,
            // NULL, ", the trailing ", " is cut and ")" is added, giving "(1, NULL)"; no arguments
            // give "()".
            if (args.Length == 0)
                temp = "()";
            else
            {
                temp += "(";
                foreach (var arg in args)
                {
                    if (arg == null)
                    {
                        // A null argument prints as "NULL", separated like any other.
                        temp += "NULL, ";
                    }
                    else
                    {
                        temp += arg.ToString();
                        temp += ", ";
                    }
                }
                if (temp.Length > 2)
                    temp = temp.Remove(temp.Length - 2, 2);
                temp += ")";
            }

            // AlarmResetFull is left out of the operation log, and every other command is logged
            // before parsing, even an unknown one.
            if (cmd != RtOperation.AlarmResetFull.ToString())
                EV.PostMessage(ModuleName.RT.ToString(), EventEnum.DefaultInfo, string.Format(Resources.RTEntity_Invoke_Operation01, cmd, temp));

            RtOperation ops;
            // Parsing ignores case, so "pumpdown" matches PumpDown; an unknown name posts an info
            // message and returns false without reaching any entity.
            if (!Enum.TryParse(cmd, true, out ops))
            {
                EV.PostMessage(ModuleName.RT.ToString(), EventEnum.DefaultInfo, string.Format(Resources.RTEntity_Invoke_UndefinedOperation0, cmd));
                return false;
            }

            try
            {
                // In auto mode the chamber operations in the list below are refused with an error
                // event, while everything else, including Abort and the recipe commands, still
                // goes through.
                bool bAuto = Singleton<PMEntity>.Instance.IsAutoMode;
                string reason = string.Empty;
                if (bAuto)
                {
                    List<RtOperation> list = new List<RtOperation>()
                    {
                        RtOperation.GasFlow,
                        RtOperation.StopGasFlow,
                        RtOperation.Cooling,
                        RtOperation.StopCooling,
                        RtOperation.LeakCheck,
                        RtOperation.PumpDown,
                        RtOperation.CyclePurge,
                        RtOperation.RfPower,
                        RtOperation.StopPumpDown,
                        RtOperation.Vent
                    };
                    if (list.Contains(ops))
                    {
                        reason = string.Format(Resources.RTEntity_Invoke_ChamberInAutoModeCanNotDo0, ops.ToString());
                        EV.PostMessage(ModuleName.RT.ToString(), EventEnum.DefaultError, reason);
                        return false;
                    }
                }

                switch (ops)
                {
                    case RtOperation.DeviceOps:
                        // Expects args[0] as the device name and args[1] as the operation; fewer
                        // arguments or non-string values throw and end in the catch below.
                        string name = (string)args[0];
                        string operation = (string)args[1];
                        if (!CheckDeviceOperation(name, operation, out reason))
                        {
                            EV.PostMessage(ModuleName.RT.ToString(), EventEnum.DefaultError, reason);
                            return false;
                        }
                        // Any further arguments are passed on as strings, so the args ("Valve1",
                        // "Open", 5) give objs ["5"].
                        object[] objs = new object[args.Length - 2];
                        for (int i = 2; i < args.Length; i++)
                            objs[i - 2] = args[i].ToString();
                        DeviceCmd(name, operation, objs);
                        break;
                    case RtOperation.PumpDown:
                        // The checked PostMsg overload sets result, and when the entity refuses,
                        // the reason has already been posted as an error event.
                        result = this.PostMsg<PMEntity, PMEntity.MSG>(PMEntity.MSG.PumpDown, out reason);
                        break;
                    case RtOperation.StopPumpDown:
                        result = this.PostMsg<PMEntity, PMEntity.MSG>(PMEntity.MSG.StopPumpDown, out reason);
                        break;
                    case RtOperation.GasFlow:
                        result = this.PostMsg<PMEntity, PMEntity.MSG>(PMEntity.MSG.GasFlow, out reason, args);
                        break;
                    case RtOperation.StopGasFlow:
                        result = this.PostMsg<PMEntity, PMEntity.MSG>(PMEntity.MSG.StopGasFlow, out reason);
                        break;
                    case RtOperation.Cooling:
                        result = this.PostMsg<PMEntity, PMEntity.MSG>(PMEntity.MSG.Cooling, out reason, args);
                        break;
                    case RtOperation.StopCooling:
                        result = this.PostMsg<PMEntity, PMEntity.MSG>(PMEntity.MSG.StopCooling, out reason);
                        break;
                    case RtOperation.RfPower:
                        result = this.PostMsg<PMEntity, PMEntity.MSG>(PMEntity.MSG.RfPower, out reason, args);
                        break;
                    case RtOperation.CyclePurge:
                        result = this.PostMsg<PMEntity, PMEntity.MSG>(PMEntity.MSG.CyclePurge, out reason);
                        break;
                    case RtOperation.Vent:
                        result = this.PostMsg<PMEntity, PMEntity.MSG>(PMEntity.MSG.Vent, out reason);
                        break;
                    case RtOperation.Abort:
                        result = this.PostMsg<PMEntity, PMEntity.MSG>(PMEntity.MSG.Abort, out reason);
                        break;
                    case RtOperation.ModifySC:
                        // The setting is written first, and only a change to System_Language
                        // reloads the culture resources, choosing zh-CN when the stored value is 2
                        // and en-US otherwise.
                        SC.SetItemValue((string)args[0], args[1]);
                        if ((string)args[0] == "System_Language")
                        {
                            RtApplication.UpdateCultureResource((int)SC.GetItemValue("System_Language") == 2 ? "zh-CN" : "en-US");
                        }
                        break;
                    case RtOperation.LoadRecipe:
                        // Alarms are cleared first, even when the recipe then fails to load or
                        // check.
                        EV.ClearAlarmEvent();
                        string file = (string)args[0];
                        string chamberid = (string)args[1];
                        string content = RecipeFileManager.Instance.LoadRecipe(ModuleName.RT.ToString(), file, true);
                        // Empty content counts as a read failure and stops before the recipe
                        // check.
                        if (string.IsNullOrEmpty(content))
                        {
                            EV.PostMessage(ModuleName.RT.ToString(), EventEnum.DefaultChangeRequest, ModuleName.RT.ToString(), string.Format(Resources.RTEntity_Invoke_ErrorDuringReadRecipeFile0, file));
                            return false;
                        }

                        List<string> checkResult;
                        // The check messages are joined with no separator and shown in a pop-up
                        // alarm dialog, after the change-request event that names the file.
                        if (!RecipeFileManager.Instance.CheckRecipe(ModuleName.RT.ToString(), content, out checkResult))
                        {
                            EV.PostMessage(ModuleName.RT.ToString(), EventEnum.DefaultChangeRequest, ModuleName.RT.ToString(), string.Format(Resources.RTEntity_Invoke_RecipeFileContentNotValid0, file));
                            string message = "";
                            foreach (string item in checkResult)
                                message += item;
                            EV.PostPopDialogMessage(EventLevel.Alarm, string.Format(Resources.RTEntity_Invoke_RecipeFileNotValid0, file), message);
                            return false;
                        }

                        // Only a recipe that reads and checks cleanly is posted, carrying file
                        // name, content and chamber id in that order.
                        result = this.PostMsg<PMEntity, PMEntity.MSG>(PMEntity.MSG.RunRecipe, out reason, file, content, chamberid);
                        break;
                    case RtOperation.RecipeSkipStep:
                        result = this.PostMsg<PMEntity, PMEntity.MSG>(PMEntity.MSG.RecipeSkipStep, out reason);
                        break;
                    case RtOperation.RecipeResume:
                        result = this.PostMsg<PMEntity, PMEntity.MSG>(PMEntity.MSG.RecipeResume, out reason);
                        break;
                    case RtOperation.RecipeAbort:
                        result = this.PostMsg<PMEntity, PMEntity.MSG>(PMEntity.MSG.RecipeAbort, out reason);
                        break;
                    case RtOperation.LeakCheck:
                        result = this.PostMsg<PMEntity, PMEntity.MSG>(PMEntity.MSG.LeakCheck, out reason, args);
                        break;
                    case RtOperation.ClearLeakCheckReult:
                        Singleton<LeakCheckResultManager>.Instance.Delete(args[0].ToString());
                        break;
                    case RtOperation.SwitchOffBuzzer:
                        SignalTower.SwitchOffBuzzer();
                        break;
                    case RtOperation.SwitchOnBuzzerAndRed:
                        SignalTower.SwitchOnBuzzerAndRed();
                        break;
                    // Each entity is asked in turn; a refusal of any reset is posted as a message
                    // and makes the call fail, the other resets still go out.
                    case RtOperation.AlarmResetFull:
                        EV.ClearAlarmEvent();
                        result = this.PostMsg<PMEntity, PMEntity.MSG>(PMEntity.MSG.Reset, out reason);

                        result &= this.PostMsg<DeviceEntity, DeviceEntity.MSG>(DeviceEntity.MSG.Reset, out reason);
                        Singleton<JobEntity>.Instance.PostMsg(JobEntity.MSG.Reset);
                        // The job reset and the alarm clear are unconditional and do not affect
                        // result.
                        Singleton<FaManager>.Instance.ClearAlarm(null);

                        result &= this.PostMsg<TMEntity, TMEntity.MSG>(TMEntity.MSG.Reset, out reason);
                        break;

                    case RtOperation.SaveMagazineType:
                        Singleton<MagazineManager>.Instance.SaveType((string)args[0]);
                        break;
                    case RtOperation.AutoMode:
                        result = this.PostMsg<PMEntity, PMEntity.MSG>(PMEntity.MSG.SetAutoMode, out reason);
                        break;
                    case RtOperation.ManualMode:
                        result = this.PostMsg<PMEntity, PMEntity.MSG>(PMEntity.MSG.SetManualMode, out reason);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any exception in the dispatch, such as a bad cast on args, is logged with the
                // command name and turns into a false result.
                LOG.Error(string.Format(Resources.RTEntity_Invoke_Invoke0Exception, cmd), ex);
                result = false;
            }

            if (!result)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The unchecked overload posts straight to the entity singleton and bypasses its Check; it
        /// is used here for alarm events.
        /// </summary>
        void PostMsg<TEntity, TMsg>(TMsg msg, params object[] objs)
            where TEntity : class, IEntity, new()
            where TMsg : struct
        {
            Singleton<TEntity>.Instance.PostMsg(msg, objs);
        }

        /// <summary>
        /// The message is converted to int for Check, so its values must match the codes the
        /// entity's Check switches on; a refusal posts the reason as an error event and nothing is
        /// sent.
        /// </summary>
        bool PostMsg<TEntity, TMsg>(TMsg msg, out string reason, params object[] objs)
            where TEntity : class, IEntity, new()
            where TMsg : struct
        {
            if (!Singleton<TEntity>.Instance.Check(Convert.ToInt32(msg), out reason, objs))
            {
                EV.PostMessage(ModuleName.RT.ToString(), EventEnum.DefaultError, reason);
                return false;
            }

            Singleton<TEntity>.Instance.PostMsg(msg, objs);
            return true;
        }

        void DeviceCmd(string name, string cmd, params object[] args)
        {
            // Device commands are addressed as name.cmd, so "Valve1" and "Open" become
            // "Valve1.Open", and the remaining arguments are passed through.
            DEVICE.Do($"{name}.{cmd}", 0, true, args); 
        }

        #region Event
        void Instance_OnAlarmEvent(EventItem obj)
        {
            // Warn maps to WARN and Alarm maps to ERR; any other level becomes RESET.
            FSM_MSG levelEvent = FSM_MSG.RESET;
            if (obj.Level == EventLevel.Warn)
                levelEvent = FSM_MSG.WARN;
            else if (obj.Level == EventLevel.Alarm)
                levelEvent = FSM_MSG.ERR;

            // Scan and host failures go to the job entity, events sourced from the JOB module go
            // to no entity, and all others go to the process module.
            if (obj.Source == "ScanFail" || obj.Source=="HostFail")
            {
                this.PostMsg<JobEntity, FSM_MSG>(levelEvent, obj.Id, obj.Description);
            }
            else if (obj.Source != ModuleName.JOB.ToString())
            {
                this.PostMsg<PMEntity, FSM_MSG>(levelEvent, obj.Id, obj.Description);
            }

            // Every event arriving here is forwarded as an alarm, whatever its level.
            FaManager.Instance.NotifyAlarm(obj.EventEnum, obj.dvid, obj.Description);
        }
        #endregion

        void RegisterMethod()
        {
            // Each RtOperation name whose first three letters are Job is skipped, and every other
            // name is subscribed to Invoke, which receives that name back as cmd.
            string[] operationNames = Enum.GetNames(typeof(RtOperation));

            foreach (string name in operationNames)
            {
                if (name.Substring(0, 3) == "Job")
                {
                    continue;
                }

                OP.Subscribe(name, Invoke);
            }
        }
    }
}
