/*
 * Drives the process chamber through a state machine whose states are the PMState values. Commands
 * accepted in Idle switch the pump, valve, gas, cooling and RF outputs or enter states that timer
 * handlers end. Abort and ERR, accepted in any state, end an open recipe run and switch every
 * output off; SetAutoMode and SetManualMode, also accepted in any state, only set IsAutoMode. A
 * recipe run loads its steps from XML, times each step with a stopwatch that pausing stops, and
 * applies each step's gas flow and RF power. The start and end of each run are written to
 * RecipeRunHistory under a new GUID. The state, chamber pressure, gas flow and RF power are
 * published to the data center.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Xml;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.DBCore;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Fsm;
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using Torrozo.Hestia.Common;
using Torrozo.Hestia.RT.Process;
using Torrozo.Hestia.RT.Properties;

namespace Torrozo.Hestia.RT.Module
{
    /// <summary>
    /// The process chamber: manual operations on its pump, valves, gas, cooling and RF outputs,
    /// and recipe runs whose steps each last their Time in seconds.
    /// </summary>
    public class PMEntity : Entity, IEntity
    {
        /// <summary>
        /// SetAutoMode must stay 1: the FA host posts 1 when the host takes remote control.
        /// </summary>
        public enum MSG
        {
            Reset = 0,
            SetAutoMode = 1,
            SetManualMode,
            PumpDown,
            StopPumpDown,
            Vent,
            CyclePurge,
            GasFlow,
            StopGasFlow,
            Cooling,
            StopCooling,
            RfPower,
            LeakCheck,
            Abort,
            RunRecipe,
            RecipeSkipStep,
            RecipeResume,
            RecipeAbort
        }

        /// <summary>
        /// One Step element of the recipe. The element itself is kept so that StartStep can read
        /// its optional GasFlow and RfPower attributes.
        /// </summary>
        private class RecipeStep
        {
            public string Name;
            public double Time;
            public XmlElement Node;
        }

        public static PMEntity Instance
        {
            get { return Singleton<PMEntity>.Instance; }
        }

        /// <summary>
        /// Each accessor is looked up by its I/O name when the instance is created; fAllOff sets
        /// every one of these outputs back to off or zero.
        /// </summary>
        private readonly DOAccessor _doPump = IO.Get(IO.DO, "DO_ChamberPump");
        private readonly DOAccessor _doPumpingValve = IO.Get(IO.DO, "DO_PumpingValve");
        private readonly DOAccessor _doVentValve = IO.Get(IO.DO, "DO_VentValve");
        private readonly DOAccessor _doGasValve = IO.Get(IO.DO, "DO_GasValve");
        private readonly DOAccessor _doCooling = IO.Get(IO.DO, "DO_CoolingWater");
        private readonly DOAccessor _doRfOn = IO.Get(IO.DO, "DO_RfOn");
        private readonly AOAccessor _aoGasFlow = IO.Get(IO.AO, "AO_GasFlowSetpoint");
        private readonly AOAccessor _aoRfPower = IO.Get(IO.AO, "AO_RfPowerSetpoint");
        private readonly AIAccessor _aiPressure = IO.Get(IO.AI, "AI_ChamberPressure");

        /// <summary>
        /// _stepIndex can equal _steps.Count once the last step is skipped, and both StartStep and
        /// fProcessMonitor handle that case.
        /// </summary>
        private List<RecipeStep> _steps = new List<RecipeStep>();
        private int _stepIndex;
        private readonly Stopwatch _stepWatch = new Stopwatch();
        private string _recipeName;
        /// <summary>
        /// Holds a value only while a run has a history row to close; EndRecipe clears it, so a
        /// later abort or error does not update that row again.
        /// </summary>
        private string _recipeRunGuid;
        private double _leakCheckTime;
        private float _leakBeginPressure;

        public bool IsAutoMode { get; private set; }

        public bool IsIdle
        {
            get { return fsm.State == (int)PMState.Idle; }
        }

        public bool IsError
        {
            get { return fsm.State == (int)PMState.Error; }
        }

        /// <summary>
        /// Paused counts as process mode because a paused recipe keeps its step and its stopped
        /// stopwatch.
        /// </summary>
        public bool IsProcessMode
        {
            get { return fsm.State == (int)PMState.Processing || fsm.State == (int)PMState.Paused; }
        }

        public PMEntity()
        {
            fsm = new StateMachine<PMEntity>("PM", (int)PMState.Idle, 100);

            AnyStateTransition(FSM_MSG.ERR, fError, PMState.Error);
            AnyStateTransition(MSG.Abort, fAbort, PMState.Idle);
            AnyStateTransition(MSG.SetAutoMode, fSetAutoMode, PMState.Idle);
            AnyStateTransition(MSG.SetManualMode, fSetManualMode, PMState.Idle);
            Transition(PMState.Error, MSG.Reset, null, PMState.Idle);
            // Reset is also accepted in Idle, so it can be sent without checking the state first.
            Transition(PMState.Idle, MSG.Reset, null, PMState.Idle);

            Transition(PMState.Idle, MSG.PumpDown, fPumpDown, PMState.PumpingDown);
            Transition(PMState.PumpingDown, MSG.StopPumpDown, fAllOff, PMState.Idle);
            Transition(PMState.Idle, MSG.Vent, fVent, PMState.Venting);
            Transition(PMState.Venting, FSM_MSG.TIMER, fVentMonitor, PMState.Idle);
            Transition(PMState.Idle, MSG.CyclePurge, null, PMState.CyclePurging);
            Transition(PMState.CyclePurging, FSM_MSG.TIMER, fCyclePurgeMonitor, PMState.Idle);
            Transition(PMState.Idle, MSG.LeakCheck, fLeakCheck, PMState.LeakChecking);
            Transition(PMState.LeakChecking, FSM_MSG.TIMER, fLeakCheckMonitor, PMState.Idle);

            // Gas, cooling and RF switch their outputs and keep the state.
            foreach (var state in new[] { PMState.Idle, PMState.PumpingDown })
            {
                // Only Idle and PumpingDown accept these; during a recipe, StartStep sets gas and
                // RF from the step instead.
                Transition(state, MSG.GasFlow, fGasFlow, state);
                Transition(state, MSG.StopGasFlow, fStopGasFlow, state);
                Transition(state, MSG.Cooling, fCooling, state);
                Transition(state, MSG.StopCooling, fStopCooling, state);
                Transition(state, MSG.RfPower, fRfPower, state);
            }

            Transition(PMState.Idle, MSG.RunRecipe, fRunRecipe, PMState.Processing);
            Transition(PMState.Processing, FSM_MSG.TIMER, fProcessMonitor, PMState.Idle);
            Transition(PMState.Processing, MSG.RecipeSkipStep, fSkipStep, PMState.Processing);
            // A WARN during Processing pauses the recipe; no other state has a WARN transition
            // here.
            Transition(PMState.Processing, FSM_MSG.WARN, fPause, PMState.Paused);
            Transition(PMState.Paused, MSG.RecipeResume, fResume, PMState.Processing);
            Transition(PMState.Processing, MSG.RecipeAbort, fRecipeAbort, PMState.Idle);
            Transition(PMState.Paused, MSG.RecipeAbort, fRecipeAbort, PMState.Idle);

            DATA.Subscribe(ModuleName.PM.ToString(), StateData.PM_STATE.ToString(), () => fsm.State, SubscriptionAttribute.FLAG.SaveDB);
            DATA.Subscribe(ModuleName.PM.ToString(), "ChamberPressure", () => _aiPressure.Value, SubscriptionAttribute.FLAG.SaveDB);
            DATA.Subscribe(ModuleName.PM.ToString(), "GasFlow", () => _aoGasFlow.Value, SubscriptionAttribute.FLAG.SaveDB);
            DATA.Subscribe(ModuleName.PM.ToString(), "RfPower", () => _aoRfPower.Value, SubscriptionAttribute.FLAG.SaveDB);
        }

        public bool Check(int msg, out string reason, object[] args)
        {
            if (fsm.FindTransition(fsm.State, msg))
            {
                reason = "";
                return true;
            }
            // Messages below FSM_MSG.NONE are named as MSG values and others as FSM_MSG values;
            // e.g. a refused PumpDown while Venting reports PM, Venting and PumpDown.
            reason = string.Format(Resources._0IsIn1CanNotDo2, ModuleName.PM, (PMState)fsm.State, msg < (int)FSM_MSG.NONE ? ((MSG)msg).ToString() : ((FSM_MSG)msg).ToString());
            return false;
        }

        private static float Arg(object[] args)
        {
            // The first argument may be a number or a numeric string; strings are parsed with the
            // invariant culture, so "12.5" is 12.5 in any locale, and an empty argument array
            // throws.
            return Convert.ToSingle(args[0], CultureInfo.InvariantCulture);
        }

        private bool fAllOff(object[] param)
        {
            _doPumpingValve.Value = false;
            _doPump.Value = false;
            _doVentValve.Value = false;
            _doGasValve.Value = false;
            _aoGasFlow.Value = 0;
            _doRfOn.Value = false;
            _aoRfPower.Value = 0;
            _doCooling.Value = false;
            return true;
        }

        private bool fError(object[] param)
        {
            // EndRecipe writes nothing when no run is open, so an error outside a recipe only
            // turns the outputs off.
            EndRecipe("Failed");
            return fAllOff(param);
        }

        private bool fAbort(object[] param)
        {
            EndRecipe("Aborted");
            return fAllOff(param);
        }

        private bool fSetAutoMode(object[] param)
        {
            IsAutoMode = true;
            return false;
        }

        private bool fSetManualMode(object[] param)
        {
            IsAutoMode = false;
            return false;
        }

        private bool fPumpDown(object[] param)
        {
            // The vent valve is closed before the pump and the pumping valve are opened.
            _doVentValve.Value = false;
            _doPump.Value = true;
            _doPumpingValve.Value = true;
            return true;
        }

        private bool fVent(object[] param)
        {
            _doPumpingValve.Value = false;
            _doVentValve.Value = true;
            return true;
        }

        /// <summary>
        /// Venting ends at atmosphere or after the vent time.
        /// </summary>
        private bool fVentMonitor(object[] param)
        {
            // E.g. with PM_VentTime set to 60 and a pressure that never reaches PM_AtmPressure,
            // the valve still closes once 60000 ms have passed.
            if (_aiPressure.Value < SC.GetValue<double>("PM_AtmPressure") && fsm.ElapsedTime < SC.GetValue<double>("PM_VentTime") * 1000)
                return false;
            _doVentValve.Value = false;
            return true;
        }

        /// <summary>
        /// Each purge cycle pumps for the pump time, then vents for the vent time.
        /// </summary>
        private bool fCyclePurgeMonitor(object[] param)
        {
            double pump = SC.GetValue<double>("PM_PurgePumpTime") * 1000;
            double cycle = pump + SC.GetValue<double>("PM_PurgeVentTime") * 1000;
            // E.g. a pump time of 10 s, a vent time of 5 s and 3 cycles give a cycle of 15000 ms,
            // and all outputs go off once 45000 ms have passed.
            if (fsm.ElapsedTime >= cycle * SC.GetValue<int>("PM_PurgeCycles"))
                return fAllOff(param);
            // The position within the current cycle picks the phase: at 22000 ms, 22000 % 15000 =
            // 7000 < 10000, so the chamber pumps; at 27000 ms, 12000 is past the pump time, so it
            // vents. The pump runs through both phases, and only the valves swap.
            bool pumping = fsm.ElapsedTime % cycle < pump;
            _doPump.Value = true;
            _doVentValve.Value = !pumping;
            _doPumpingValve.Value = pumping;
            return false;
        }

        private bool fGasFlow(object[] param)
        {
            // The gas valve opens only for a positive setpoint; 0 writes the setpoint and closes
            // the valve.
            _aoGasFlow.Value = Arg(param);
            _doGasValve.Value = _aoGasFlow.Value > 0;
            return false;
        }

        private bool fStopGasFlow(object[] param)
        {
            _doGasValve.Value = false;
            _aoGasFlow.Value = 0;
            return false;
        }

        private bool fCooling(object[] param)
        {
            _doCooling.Value = true;
            return false;
        }

        private bool fStopCooling(object[] param)
        {
            _doCooling.Value = false;
            return false;
        }

        private bool fRfPower(object[] param)
        {
            _aoRfPower.Value = Arg(param);
            // As with gas, RF is switched on only for a positive setpoint.
            _doRfOn.Value = _aoRfPower.Value > 0;
            return false;
        }

        /// <summary>
        /// The chamber is closed off for the given seconds; the pressure rise over that time is the
        /// leak rate in Pa per minute.
        /// </summary>
        private bool fLeakCheck(object[] param)
        {
            _leakCheckTime = Arg(param);
            // The pump is left running while its valve closes, which isolates the chamber; the
            // start pressure is sampled now for fLeakCheckMonitor.
            _doPumpingValve.Value = false;
            _doVentValve.Value = false;
            _doGasValve.Value = false;
            _leakBeginPressure = _aiPressure.Value;
            return true;
        }

        private bool fLeakCheckMonitor(object[] param)
        {
            if (fsm.ElapsedTime < _leakCheckTime * 1000)
                return false;
            float end = _aiPressure.Value;
            // E.g. a 60 s check that goes from 10.0 to 13.0 Pa gives (13.0 - 10.0) / 60 * 60 = 3.0
            // Pa per minute.
            float rate = (float)((end - _leakBeginPressure) / _leakCheckTime * 60);
            // The time is stored as whole seconds, so 30.5 s is recorded as 30.
            Singleton<LeakCheckResultManager>.Instance.Add((int)_leakCheckTime, _leakBeginPressure, end, rate);
            EV.PostMessage(ModuleName.PM.ToString(), EventEnum.DefaultInfo, string.Format(Resources.PMEntity_LeakCheckResult0, rate));
            return true;
        }

        /// <summary>
        /// Arguments: recipe name, recipe content, lot id. The run is one row of RecipeRunHistory.
        /// </summary>
        private bool fRunRecipe(object[] param)
        {
            var doc = new XmlDocument();
            // param[1] is the recipe XML; a malformed document, or a Step whose Time is missing or
            // not a number, throws here before any history row is written or any step starts.
            doc.LoadXml((string)param[1]);
            _steps = doc.SelectNodes("/TableRecipeData/Step").Cast<XmlElement>().Select(x => new RecipeStep
            {
                Name = x.GetAttribute("Name"),
                Time = double.Parse(x.GetAttribute("Time"), CultureInfo.InvariantCulture),
                Node = x
            }).ToList();
            _recipeName = (string)param[0];
            _recipeRunGuid = Guid.NewGuid().ToString();
            try
            {
                // A failed insert is only logged, and the recipe runs on without a history row.
                DB.ExecuteNonQuery("INSERT INTO \"RecipeRunHistory\" (\"RecipeRunGuid\", \"RecipeName\", \"UserDefinedId\", \"ProcessBeginTime\") VALUES (@p0, @p1, @p2, @p3);",
                    _recipeRunGuid, _recipeName, param.Length > 2 ? Convert.ToString(param[2]) : "", DateTime.Now);
            }
            catch (Exception ex)
            {
                LOG.Write("Recipe run history failed: " + ex.Message);
            }
            StartStep(0);
            return true;
        }

        private void StartStep(int index)
        {
            _stepIndex = index;
            // The watch is restarted before the bounds check, so an index past the last step still
            // leaves a running watch, but no step settings change.
            _stepWatch.Restart();
            if (index >= _steps.Count)
                return;
            var step = _steps[index];
            EV.PostMessage(ModuleName.PM.ToString(), EventEnum.DefaultInfo, string.Format(Resources.PMEntity_RecipeStep012, _recipeName, index + 1, step.Name));
            // An attribute missing from a step leaves the previous step's gas or RF setting in
            // place.
            if (step.Node.HasAttribute("GasFlow"))
                fGasFlow(new object[] { step.Node.GetAttribute("GasFlow") });
            if (step.Node.HasAttribute("RfPower"))
                fRfPower(new object[] { step.Node.GetAttribute("RfPower") });
        }

        private bool fProcessMonitor(object[] param)
        {
            // Stays in the step until its Time has passed on the stopwatch, which leaves out
            // paused time; an index already past the last step goes straight to finishing. E.g.
            // steps of 5 s and 10 s finish after 15000 ms of unpaused running.
            if (_stepIndex < _steps.Count && _stepWatch.ElapsedMilliseconds < _steps[_stepIndex].Time * 1000)
                return false;
            if (_stepIndex + 1 < _steps.Count)
            {
                StartStep(_stepIndex + 1);
                return false;
            }
            EV.PostMessage(ModuleName.PM.ToString(), EventEnum.DefaultInfo, string.Format(Resources.PMEntity_RecipeDone0, _recipeName));
            EndRecipe("Succeed");
            // At the end, gas and RF are turned off, but the pump, valves and cooling stay as they
            // are.
            fStopGasFlow(param);
            fRfPower(new object[] { 0 });
            return true;
        }

        private bool fSkipStep(object[] param)
        {
            // Skipping the last step moves the index past the end, and the next timer tick in
            // fProcessMonitor finishes the recipe.
            StartStep(_stepIndex + 1);
            return false;
        }

        private bool fPause(object[] param)
        {
            _stepWatch.Stop();
            return true;
        }

        private bool fResume(object[] param)
        {
            _stepWatch.Start();
            return true;
        }

        private bool fRecipeAbort(object[] param)
        {
            EV.PostMessage(ModuleName.PM.ToString(), EventEnum.DefaultInfo, string.Format(Resources.PMEntity_RecipeAborted0, _recipeName));
            EndRecipe("Aborted");
            return fAllOff(param);
        }

        private void EndRecipe(string result)
        {
            if (_recipeRunGuid == null)
                return;
            try
            {
                // The result passed in by the callers, Succeed, Failed or Aborted, is written to
                // SusceptorStatus.
                DB.ExecuteNonQuery("UPDATE \"RecipeRunHistory\" SET \"ProcessEndTime\" = @p1, \"SusceptorStatus\" = @p2 WHERE \"RecipeRunGuid\" = @p0;",
                    _recipeRunGuid, DateTime.Now, result);
            }
            catch (Exception ex)
            {
                LOG.Write("Recipe run history failed: " + ex.Message);
            }
            _recipeRunGuid = null;
        }
    }
}
