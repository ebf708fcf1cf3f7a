/*
 * Runs the chamber platform's automatic cycle as a singleton state machine with the states
 * Offline, OnlineWaitLoad, OnlineProcess and Error. On each timer tick in OnlineWaitLoad, the
 * monitor has the transfer platform feed and opens the chamber lid. It then waits for fed
 * material, a selected recipe, a closed safe door and the door-close interlock, and moves to
 * OnlineProcess. Entering OnlineProcess loads and checks the recipe and posts it to PMEntity. The
 * process monitor returns to OnlineWaitLoad when process mode ends. When the EAP and barcode flags
 * are both on, feeding waits for _needContinue or _finalFlag, with a 30 s limit that raises Error.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Collections.Generic;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Device.Unit;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Fsm;
using Torrozo.Core.RT.RecipeCenter;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using Torrozo.Core.Utilities;
using Torrozo.Hestia.Common;
using static Torrozo.Hestia.RT.Device.DeviceModel;
using Torrozo.Hestia.RT.Module;
using Torrozo.Hestia.RT.Properties;

namespace Torrozo.Hestia.RT.Module
{
    public class ChamberPlatformEntity : Entity, IEntity
    {
        public enum MSG
        {
            Online,
            Offline,
            Error,
            ProcessDone
        }

        /// <summary>
        /// Shared instance comes from Singleton&lt;ChamberPlatformEntity&gt;, so all callers drive
        /// the same state machine.
        /// </summary>
        public static ChamberPlatformEntity Instance
        {
            get { return Singleton<ChamberPlatformEntity>.Instance; }
        }

        private string _recipeName;
        /// <summary>
        /// Every state except Offline counts as online, Error included.
        /// </summary>
        public bool IsOnline
        {
            get
            {
                return fsm.State != (int)ChamberPlatformState.Offline;
            }
        }

        public int ProcessedCount { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Set through EapSetContinue, it lets one gated feed start in OnlineWaitLoad, and the
        /// wait-load monitor clears it once it has used it.
        /// </summary>
        public bool _needContinue { get; set; } = false;

        // record the lotid for auto recipe.
        private string _lotid = "";

        /// <summary>
        /// Reset on entering OnlineProcess and clocked with PMEntity.IsProcessMode, so Q marks the
        /// tick on which process mode goes from true to false.
        /// </summary>
        private F_TRIG _trigRecipeFinished = new F_TRIG();

        /// <summary>
        /// Both flags are read from SC once in the constructor; only when both are true does
        /// feeding wait for _needContinue or _finalFlag.
        /// </summary>
        public bool System_IsSendEAPBeforeEnter = false;
        public bool BarcodeConfig_EnableBarcode = false;

        /// <summary>
        /// Set at recipe end when no rail holds StopSignal, so the next wait-load can feed without
        /// waiting for _needContinue; cleared when that feed is requested.
        /// </summary>
        private bool _finalFlag = false;

        /// <summary>
        /// Times the gated wait in OnlineWaitLoad: restarted on entry, and past 30000 ms the
        /// monitor posts MSG.Error.
        /// </summary>
        private Stopwatch _eapStopwatch = new Stopwatch();

        public ChamberPlatformEntity()
        {
            Running = false;
            Name = "ChamberPlatform";

            // The machine starts in Offline, so MSG.Online must be posted before any feeding or
            // processing happens.
            fsm = new StateMachine<ChamberPlatformEntity>("PmPlatformEntityFSM",
                (int)ChamberPlatformState.Offline,
                100);

            EnterExitTransition<ChamberPlatformState, FSM_MSG>(ChamberPlatformState.Offline,
                FsmEnterOffline,
                FSM_MSG.NONE,
                null);

            // The exit handler for wait-load withdraws the feed request on every way out, whether
            // to OnlineProcess, Error or Offline.
            EnterExitTransition<ChamberPlatformState, FSM_MSG>(ChamberPlatformState.OnlineWaitLoad,
                FsmEnterOnlineWaitLoad,
                FSM_MSG.NONE,
                FsmExitOnlineWaitLoad
            );

            EnterExitTransition<ChamberPlatformState, FSM_MSG>(ChamberPlatformState.OnlineProcess,
                FsmEnterOnlineProcess,
                FSM_MSG.NONE,
                FsmExitOnlineProcess
                );

            // acceept and transit to offline state no matter current //
            // state is (any state)
            AnyStateTransition(MSG.Offline, FsmEnterOffline,
                ChamberPlatformState.Offline);

            // bring platform online
            Transition(ChamberPlatformState.Offline,
                MSG.Online,
                FsmOnline,
                ChamberPlatformState.OnlineWaitLoad);

            // monitor state
            Transition(ChamberPlatformState.OnlineWaitLoad,
                FSM_MSG.TIMER,
                this.FsmMonitorOnlineWaitLoad,
                ChamberPlatformState.OnlineProcess);

            // A true result from FsmMonitorOnlineProcess ends the run and re-enters
            // OnlineWaitLoad, where FsmEnterOnlineWaitLoad asks for the next feed.
            Transition(ChamberPlatformState.OnlineProcess,
                FSM_MSG.TIMER,
                this.FsmMonitorOnlineProcess,
                ChamberPlatformState.OnlineWaitLoad);

            Transition(ChamberPlatformState.OnlineProcess,
                MSG.Error,
                null,
                ChamberPlatformState.Error);

            // The permission timeout of the wait-load monitor.
            Transition(ChamberPlatformState.OnlineWaitLoad,
                MSG.Error,
                null,
                ChamberPlatformState.Error);

            // Apart from MSG.Offline, this is the only way out of Error, and FsmProcessDone can
            // refuse it by returning false.
            Transition(ChamberPlatformState.Error,
                MSG.ProcessDone,
                FsmProcessDone,
                ChamberPlatformState.OnlineWaitLoad);

            // Publishes the current state number under the PM module so it can be read and saved
            // with the other data.
            Torrozo.Core.RT.DataCenter.DATA.Subscribe(
                ModuleName.PM.ToString(),
                StateData.CHA_PLATFORM_STATE.ToString(),
                () => fsm.State,
                SubscriptionAttribute.FLAG.SaveDB);

            // Registers each state and message name with its number, so the machine can report
            // names rather than bare integers.
            EnumLoop<ChamberPlatformState>.ForEach(item =>
            {
                fsm.MapState((int)item, item.ToString());
            });
            EnumLoop<MSG>.ForEach(item =>
            {
                fsm.MapMessage((int)item, item.ToString());
            });

            // Later changes to these two settings do not change the branches until the entity is
            // rebuilt.
            System_IsSendEAPBeforeEnter = SC.GetValue<bool>("System_IsSendEAPBeforeEnter");
            BarcodeConfig_EnableBarcode = SC.GetValue<bool>("BarcodeConfig_EnableBarcode");
        }

        #region FSM functions
        /// <summary>
        /// Guard for leaving Error: it collects every unmet condition (auto mode, lid open, PM
        /// idle, recipe selected) and then posts a single alarm. For example, a closed lid and no
        /// recipe give a two-line message joined with CRLF, and the transition is refused.
        /// </summary>
        private bool FsmProcessDone(object[] param)
        {
            List<string> errMsg = new List<string>();
            if (!PMEntity.Instance.IsAutoMode)
                errMsg.Add(Resources.ChamberPlatformEntity_FsmProcessDone_ChamberShouldBeInAutoMode);
            if (ChamberLid.LidStatus != Torrozo.Core.RT.Device.Unit.LidState.Open)
                errMsg.Add(Resources.ChamberPlatformEntity_FsmProcessDone_LidShouldBeOpen);
            if (!PMEntity.Instance.IsIdle)
                errMsg.Add(Resources.ChamberPlatformEntity_FsmProcessDone_ChamberShouldBeIdle);
            if (string.IsNullOrEmpty(_recipeName))
                errMsg.Add(Resources.PMRecipeNotSelected);
            if (errMsg.Count > 0)
            {
                EV.PostMessage(ModuleName.ChamberPlatform.ToString(), EventEnum.DefaultAlarm, string.Join("\r\n", errMsg));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sets the recipe and lot id for the next run; an empty recipe name keeps OnlineWaitLoad
        /// from advancing and makes FsmProcessDone refuse.
        /// </summary>
        public void SetAutoRecipe(string recipeName, string lotid)
        {
            _recipeName = recipeName;
            _lotid = lotid;
        }

        /// <summary>
        /// Answers whether msg would be accepted in the current state by looking up a transition,
        /// without posting it; on refusal, reason names the entity, the state and the message.
        /// </summary>
        public bool Check(int msg, out string reason, params object[] args)
        {
            if (fsm.FindTransition(fsm.State, msg) == false)
            {
                reason = string.Format(Resources._0IsIn1CanNotDo2, Name, (ChamberPlatformState)fsm.State, (MSG)msg);
                return false;
            }
            reason = "";
            return true;
        }

        public void ResetProcessCount()
        {
            ProcessedCount = 0;
        }

        /// <summary>
        /// Marks the entity running; no hardware or state is touched here.
        /// </summary>
        protected override bool Init()
        {
            Running = true;
            return true;
        }

        /// <summary>
        /// Clears the alarm events, loads the recipe text, then validates it. Either failure posts
        /// an error and returns false before PMEntity is told anything. On a failed check, the
        /// check messages are concatenated without separators into the pop-up text.
        /// </summary>
        private bool RunRecipe(string recipeName)
        {
            EV.ClearAlarmEvent();
            string content = RecipeFileManager.Instance.LoadRecipe(ModuleName.ChamberPlatform.ToString(), recipeName, true);
            if (string.IsNullOrEmpty(content))
            {
                // error 
                EV.PostMessage(ModuleName.ChamberPlatform.ToString(), EventEnum.PMRecipeErrorMessage, ModuleName.ChamberPlatform.ToString(), string.Format(Resources.RTEntity_Invoke_ErrorDuringReadRecipeFile0, recipeName));
                return false;
            }
            List<string> checkResult;
            if (!RecipeFileManager.Instance.CheckRecipe(ModuleName.ChamberPlatform.ToString(), content, out checkResult))
            {
                EV.PostMessage(ModuleName.ChamberPlatform.ToString(), EventEnum.PMRecipeErrorMessage, ModuleName.ChamberPlatform.ToString(), string.Format(Resources.RTEntity_Invoke_RecipeFileContentNotValid0, recipeName));
                string errorMessage = "";
                foreach (var newMessage in checkResult)
                    errorMessage += newMessage;
                EV.PostPopDialogMessage(EventLevel.Error, string.Format(Resources.RTEntity_Invoke_RecipeFileNotValid0, recipeName), errorMessage);
                return false;
            }
            // The recipe content and the current _lotid go with the request, so SetAutoRecipe must
            // be called before the run starts.
            PMEntity.Instance.PostMsg(PMEntity.MSG.RunRecipe, recipeName, content, _lotid);
            return true;
        }

        /// <summary>
        /// Feeding must stop whenever wait-load is left, or the transfer platform would keep
        /// feeding during processing or after an error.
        /// </summary>
        private bool FsmExitOnlineWaitLoad(object[] param)
        {
            // DONT forget closing the feed signal.
            TransferPlatform.AskFeed(false);
            return true;
        }

        public void EapSetContinue(bool _continuechange)
        {
            EV.PostInfoLog("EAP", "_needContinue turn true");
            _needContinue = _continuechange;
        }

        /// <summary>
        /// The logged values are read from SC afresh, but the branch uses the copies cached in the
        /// constructor. In gated mode only the timer starts here, and the feed request waits for
        /// the monitor.
        /// </summary>
        private bool FsmEnterOnlineWaitLoad(object[] param)
        {
            EV.PostMessage(ModuleName.ChamberPlatform.ToString(), EventEnum.Hestia_ChamberPlatform_OnlineWaitLoad, $"{SC.GetValue<bool>("System_IsSendEAPBeforeEnter")}/{SC.GetValue<bool>("BarcodeConfig_EnableBarcode")}/{_needContinue}");
            if (System_IsSendEAPBeforeEnter && BarcodeConfig_EnableBarcode)
            {
                _eapStopwatch.Restart();
                return true;
            }
            TransferPlatform.AskFeed(true);
            return true;
        }

        private bool FsmEnterOffline(object[] param)
        {
            return true;
        }

        /// <summary>
        /// Timer handler for OnlineWaitLoad; returning true moves to OnlineProcess and false stays
        /// put. The EAP block can hold the cycle before the lid and material checks run.
        /// </summary>
        private bool FsmMonitorOnlineWaitLoad(object[] param)
        {
            //DONT Modify the signal after Feeded signal formed.

            //从两个单扫进行对EAP的判断，以确定料盒能不能继续做。
            #region EAP控制准许信号判断
            if (System_IsSendEAPBeforeEnter && BarcodeConfig_EnableBarcode)
            {
                if (TransferPlatform.IsFeeded == false)
                {
                    // The error is posted but the check goes on, so a _needContinue or _finalFlag
                    // arriving in the same tick still requests the feed.
                    if (_eapStopwatch.ElapsedMilliseconds > 30000)
                    {
                        PostMsg(MSG.Error);
                        _eapStopwatch.Stop();
                    }
                    // Either flag releases the feed once and is then cleared, so every later
                    // carrier needs a new release.
                    if (_needContinue || _finalFlag)
                    {
                        _eapStopwatch.Stop();
                        TransferPlatform.AskFeed(true);
                        if (_needContinue)
                        {
                            _needContinue = false;
                        }
                        if (_finalFlag)
                        {
                            _finalFlag = false;
                        }
                        EV.PostInfoLog("工艺", "进料/出料");
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            #endregion
            //没有EAP&条码的情况下使用此判断。
            string wreason = null;
            // While the lid is not open, opening is commanded only if the safe door is closed or
            // the safe-interlock check is switched off, and the tick ends with false.
            if (ChamberLid.LidStatus != Torrozo.Core.RT.Device.Unit.LidState.Open)
            {
                if (TransferPlatform.IsSafeDoorOpen == false || SC.GetValue<bool>("System_IsCheckSafeInterlockBeforeAutoRun") == false)
                {
                    ChamberLid.SetLid(true, ref wreason);
                }
                return false;
            }
            // All four conditions must hold together with the door-close interlock sensor; if any
            // one fails, the machine stays in wait-load until a later tick.
            if (TransferPlatform.IsFeeded && string.IsNullOrEmpty(_recipeName) == false
                && TransferPlatform.IsSafeDoorOpen == false
                && ChamberLid.LidStatus == LidState.Open)
            {

                if (SensorChamberDoorCloseInterlock.Value)
                {
                    return true;
                }
            }
            return false;
        }

        private bool FsmOnline(object[] param)
        {
            return true;
        }

        private bool FsmExitOnlineProcess(object[] param)
        {
            return true;
        }

        /// <summary>
        /// Runs when OnlineProcess is entered: a failed recipe start posts MSG.Error, which the
        /// state table sends to Error.
        /// </summary>
        private bool FsmEnterOnlineProcess(object[] param)
        {

            // we have material, start recipe
            if (!RunRecipe(_recipeName))
            {
                PostMsg(MSG.Error);
            }
            // The count goes up on every entry and the finish trigger is re-armed, so an earlier
            // falling edge cannot end this run.
            ProcessedCount++;
            _trigRecipeFinished.RST = true;
            return true;
        }

        /// <summary>
        /// Timer handler for OnlineProcess: a PMEntity error posts MSG.Error, and the end of
        /// process mode returns true to go back to wait-load.
        /// </summary>
        private bool FsmMonitorOnlineProcess(object[] param)
        {
            if (PMEntity.Instance.IsError)
            {
                PostMsg(MSG.Error);
                return false;
            }
            // Example: IsProcessMode reads true during the run and then false; on the tick it
            // turns false, Q is true and the run ends.
            _trigRecipeFinished.CLK = PMEntity.Instance.IsProcessMode;
            if (_trigRecipeFinished.Q)
            {
                EV.PostInfoLog("工艺", "工艺结束");
                // Null rails are counted as not stopped; if no rail shows StopSignal, _finalFlag
                // lets the next feed start without waiting for an EAP continue.
                if (TransferPlatform._Rails.Where(x => x?.StopSignal ?? false).Count() > 0)
                {
                    _finalFlag = false;
                }
                else
                {
                    _finalFlag = true;
                }
                return true;
            }
            return false;
        }
        #endregion
    }
}
