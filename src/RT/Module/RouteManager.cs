/*
 * Runs a system-level state machine that starts in INIT, polls an initialization routine until it
 * ends, then rests in IDLE. From any state, RESET sends a reset to the device and process-module
 * entities and returns to IDLE after a wait, and any error message lands in ERROR. The constructor
 * wires the transitions to the hook methods, Init and Term create and release the init routine,
 * and Check gates incoming messages against the current state.
 */
using Torrozo.Core.Util;
using System.Collections.Generic;

using Torrozo.Core.RT.Fsm;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.Routine;
using Torrozo.Hestia.Common;
using static Torrozo.Hestia.RT.Device.DeviceModel;
using Torrozo.Hestia.RT.Module;
using Torrozo.Hestia.RT.MaterialTracking;
using Torrozo.Hestia.RT.Device;
using Torrozo.Hestia.RT.Properties;
using Torrozo.Hestia.RT.Routine.RT;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.DataCollection;

namespace Torrozo.RT.Module
{
    public class RouteManager : Entity, IEntity
    {
        #region Variables
        private InitRoutine initRoutine = null;
        private RD_TRIG plcSync = new RD_TRIG();
        private Queue<IRoutine> steps = null;
        #endregion

        public RouteManager()
        {
            Name = "系统";
            fsm = new StateMachine<RouteManager>(Name, (int)STATE.INIT, 50);

            // fStartInit is tied to INIT together with the framework RESET message, so the init
            // routine is started from the state machine rather than from the constructor.
            EnterExitTransition(STATE.INIT, fStartInit, FSM_MSG.RESET);

            // In INIT each timer tick calls fInit, and the move to IDLE happens only when fInit
            // returns true.
            Transition(STATE.INIT, FSM_MSG.TIMER, fInit, STATE.IDLE);
            Transition(STATE.INIT, MSG.ERROR, fError, STATE.ERROR);

            // MSG.RESET from any state runs fStartReset and enters Reset, where timer ticks poll
            // fReset until enough time has passed.
            AnyStateTransition(MSG.RESET, fStartReset, STATE.Reset);

            Transition(STATE.Reset, FSM_MSG.TIMER, fReset, STATE.IDLE);

            // Both the module's own ERROR and the framework ERR send any state to ERROR, and
            // fError always accepts.
            AnyStateTransition(MSG.ERROR, fError, STATE.ERROR);
            AnyStateTransition(FSM_MSG.ERR, fError, STATE.ERROR);

            steps = new Queue<IRoutine>();
            Running = true;
        }

        #region RS

        #region FSM Define
        public enum STATE
        {
            INIT,
            IDLE,
            ERROR,
            Reset,
        }

        public enum MSG
        {
            Auto,
            AutoStop,
            RESET,
            ABORT,
            ERROR
        }

        public bool IsAutoMode
        {
            get;
            private set;
        }

        public string Name { get; set; }

        public string Status
        {
            get
            {
                return State2String(fsm.State);
            }
        }
        #endregion

        /// <summary>
        /// Only MSG.Auto is gated, and it is refused unless the machine is in IDLE, with the
        /// current state named in the reason; every other message passes with an empty reason.
        /// </summary>
        public bool Check(int msg, out string reason, object[] objs)
        {
            bool ret = true;
            reason = "";
            switch (msg)
            {
                case (int)MSG.Auto:
                    {
                        if (fsm.State != (int)STATE.IDLE)
                        {
                            reason = $"{Name}正在处理{State2String(fsm.State)}，不能执行{Msg2String(msg)}";
                            return false;
                        }
                    }
                    break;
            }
            return ret;
        }
        string Msg2String(int msg)
        {
            string ret = "";
            switch (msg)
            {
                case (int)MSG.RESET:
                    ret = "复位";
                    break;
                case (int)MSG.ABORT:
                    ret = "终止";
                    break;
            }
            return ret;
        }
        /// <summary>
        /// INIT and Reset share one label, so Status cannot tell them apart; an unknown code gives
        /// an empty string.
        /// </summary>
        string State2String(int state)
        {
            string ret = "";
            switch (state)
            {
                case (int)STATE.INIT:
                case (int)STATE.Reset:
                    ret = "初始化";
                    break;
                case (int)STATE.IDLE:
                    ret = "就绪";
                    break;
                case (int)STATE.ERROR:
                    ret = "错误";
                    break;
            }
            return ret;
        }

        protected override bool Init()
        {
            // fStartInit and fInit dereference initRoutine, so this must run before the state
            // machine enters INIT.
            initRoutine = new InitRoutine(ModuleName.System.ToString(), "初始化");
            initRoutine.Initialize();

            return true;
        }

        protected override void Term()
        {
            // Nulling the routine after terminating it makes a second Term call do nothing.
            if (initRoutine != null)
            {
                initRoutine.Terminate();
                initRoutine = null;
            }
        }
        #endregion

        #region FSM Hook

        bool fStartInit(object[] objs)
        {
            // Running stays false through the whole init, and only a DONE result in fInit sets it
            // back to true.
            Running = false;
            RoutineResult rVal = initRoutine.Start(objs);

            if (rVal == RoutineResult.DONE)
            {
                return false;
            }
            else if (rVal == RoutineResult.FAIL)
            {
                return false;
            }

            return true;
        }

        bool fInit(object[] objs)
        {
            // DONE and FAIL both return true, so either one moves INIT to IDLE, but only DONE
            // restores Running.
            RoutineResult rVal = initRoutine.Monitor();

            if (rVal == RoutineResult.DONE)
            {
                Running = true;
                return true;
            }
            else if (rVal == RoutineResult.FAIL)
            {
                return true;
            }

            return false;
        }

        bool fError(object[] objs)
        {
            return true;
        }    
    
        bool fStartReset(object[] objs)
        {
            // Both messages are posted straight to the singletons without their Check, so neither
            // entity can refuse the reset here.
            Singleton<DeviceEntity>.Instance.PostMsg(DeviceEntity.MSG.Reset);
            Singleton<PMEntity>.Instance.PostMsg(PMEntity.MSG.Reset);
            return true;
        }

        /// <summary>
        /// Waits more than 500 ms in Reset, then moves to IDLE.
        /// </summary>
        bool fReset(object[] objs)
        {
            int ticks = fsm.ElapsedTime;
            if (ticks > 500)
            {
                return true;
            }
            return false;
        }
        #endregion
    }
}
