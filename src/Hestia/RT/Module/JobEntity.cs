/*
 * Runs the scan cycle from Idle to Scanning to WaitHost and back to Idle. Idle waits for the
 * platform's scanning trigger and starts a scan on each stopped rail. Scanning reads the result
 * after ScanTime. WaitHost tells the PLC pass or fail, first waiting for the host when
 * System_IsSendEAPBeforeEnter is set. _scanSucceeded carries the result from Scanning to WaitHost.
 * ERR or WARN from any state leads to Error, which only Reset leaves; Reset also clears the PLC
 * scan signal. The constructor subscribes the Job operations, which forward to
 * ChamberPlatformEntity.
 */
using System;
using System.Linq;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Fsm;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using Torrozo.Hestia.Common;
using Torrozo.Hestia.RT.Properties;
using static Torrozo.Hestia.RT.Device.DeviceModel;

namespace Torrozo.Hestia.RT.Module
{
    /// <summary>
    /// The scan and host cycle: when the platform's scanning is triggered the stopped rails are
    /// scanned, the result goes to the host when it must allow entry, and then to the PLC.
    /// </summary>
    public class JobEntity : Entity, IEntity
    {
        public enum STATE
        {
            Idle,
            Scanning,
            WaitHost,
            Error
        }

        public enum MSG
        {
            Reset
        }

        private const int ScanTime = 1000;
        /// <summary>
        /// fIdle feeds the trigger input to _trigScanning on every tick, and its R output decides
        /// whether a cycle starts.
        /// </summary>
        private readonly RD_TRIG _trigScanning = new RD_TRIG();
        private bool _scanSucceeded;

        public JobEntity()
        {
            fsm = new StateMachine<JobEntity>("Job", (int)STATE.Idle, 100);
            Transition(STATE.Idle, FSM_MSG.TIMER, fIdle, STATE.Scanning);
            Transition(STATE.Scanning, FSM_MSG.TIMER, fScanning, STATE.WaitHost);
            Transition(STATE.WaitHost, FSM_MSG.TIMER, fWaitHost, STATE.Idle);
            AnyStateTransition(FSM_MSG.ERR, null, STATE.Error);
            AnyStateTransition(FSM_MSG.WARN, null, STATE.Error);
            AnyStateTransition(MSG.Reset, fReset, STATE.Idle);

            OP.Subscribe("JobStart", (name, args) =>
            {
                try
                {
                    // args[0] must be a string; the second argument is optional and defaults to an
                    // empty string.
                    ChamberPlatformEntity.Instance.SetAutoRecipe((string)args[0], args.Length > 1 ? (string)args[1] : "");
                }
                catch (Exception ex)
                {
                    // A missing or wrongly typed argument is logged and the call fails.
                    LOG.Error(string.Format(Resources.RTEntity_Invoke_Invoke0Exception, name), ex);
                    return false;
                }
                // The platform is asked to go online only after the recipe is stored, and only if
                // it accepts Online in its present state.
                return PostChamberPlatform(ChamberPlatformEntity.MSG.Online);
            });
            OP.Subscribe("JobStop", (name, args) => PostChamberPlatform(ChamberPlatformEntity.MSG.Offline));
            OP.Subscribe("JobContinue", (name, args) =>
            {
                ChamberPlatformEntity.Instance.EapSetContinue(true);
                return true;
            });
            OP.Subscribe("JobProcessDone", (name, args) => PostChamberPlatform(ChamberPlatformEntity.MSG.ProcessDone));
        }

        private static bool PostChamberPlatform(ChamberPlatformEntity.MSG msg)
        {
            string reason;
            // A message the platform cannot take in its present state is refused, and the reason
            // is posted as a JOB error event.
            if (!ChamberPlatformEntity.Instance.Check((int)msg, out reason))
            {
                EV.PostMessage(ModuleName.JOB.ToString(), EventEnum.DefaultError, reason);
                return false;
            }
            ChamberPlatformEntity.Instance.PostMsg(msg);
            return true;
        }

        public bool Check(int msg, out string reason, object[] args)
        {
            reason = "";
            return fsm.FindTransition(fsm.State, msg);
        }

        private bool fIdle(object[] param)
        {
            _trigScanning.CLK = TransferPlatform.IsScanningTriggered;
            if (!_trigScanning.R)
                return false;
            // Null slots in _Rails are skipped, and only rails showing their stop signal are
            // triggered.
            foreach (var rail in TransferPlatform._Rails.Where(r => r != null && r.StopSignal))
                rail.TrigScan();
            return true;
        }

        /// <summary>
        /// After the scan time the tags are read; a failed read is reported at once, a good one
        /// is asked of the host first when the host must allow entry.
        /// </summary>
        private bool fScanning(object[] param)
        {
            if (fsm.ElapsedTime < ScanTime)
                return false;
            // Only a result of exactly 1 counts as success; any other value is a failed scan.
            _scanSucceeded = TransferPlatform.GetScanResult() == 1;
            if (!_scanSucceeded)
            {
                EV.PostMessage("ScanFail", EventEnum.DefaultAlarm, Resources.JobEntity_ScanFailed);
                TransferPlatform.NotifyPLC(false);
            }
            else if (SC.GetValue<bool>("System_IsSendEAPBeforeEnter"))
            {
                TransferPlatform.RequestRecipeFromHost();
            }
            return true;
        }

        private bool fWaitHost(object[] param)
        {
            // A failed scan was already reported to the PLC in fScanning, so nothing more is sent
            // here.
            if (!_scanSucceeded)
                return true;
            if (SC.GetValue<bool>("System_IsSendEAPBeforeEnter") && !TransferPlatform.IsHostRequestDone())
            {
                // System_HostRequestTimeout is in seconds; e.g. 30 allows 30000 ms in this state
                // before the host is treated as failed.
                if (fsm.ElapsedTime < SC.GetValue<double>("System_HostRequestTimeout") * 1000)
                    return false;
                EV.PostMessage("HostFail", EventEnum.DefaultAlarm, Resources.JobEntity_HostTimeout);
                TransferPlatform.NotifyPLC(false);
                return true;
            }
            // Reached when no host answer is needed or the host request is done.
            TransferPlatform.NotifyPLC(true);
            return true;
        }

        private bool fReset(object[] param)
        {
            TransferPlatform.ResetPLCScanSignal();
            return true;
        }
    }
}
