/*
 * Runs system start as a routine: Start asks the transfer platform to initialise and arms the
 * timer, then Monitor is polled until the completion input edges or the time runs out.
 */
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using Torrozo.Hestia.RT.Properties;
using static Torrozo.Hestia.RT.Device.DeviceModel;

namespace Torrozo.Hestia.RT.Routine.RT
{
    /// <summary>
    /// System start: asks the transfer platform to initialise; DONE when DI_Init_Completed rises,
    /// FAIL after System_InitTimeout seconds.
    /// </summary>
    public class InitRoutine : IRoutine
    {
        private readonly string _module;
        private readonly string _name;
        private readonly RD_TRIG _trigCompleted = new RD_TRIG();
        private readonly DeviceTimer _timer = new DeviceTimer();

        public InitRoutine(string module, string name)
        {
            _module = module;
            _name = name;
        }

        public void Initialize()
        {
        }

        public void Terminate()
        {
        }

        public RoutineResult Start(params object[] objs)
        {
            string reason;
            _trigCompleted.RST = true;
            // The result and reason of InitDevice are not checked; Start returns RUN either way,
            // and a refused request ends only by timeout.
            TransferPlatform.InitDevice(true, out reason);
            // The setting is in seconds and the timer takes milliseconds, so a setting of 30
            // becomes 30000.
            _timer.Start(SC.GetValue<double>("System_InitTimeout") * 1000);
            return RoutineResult.RUN;
        }

        public RoutineResult Monitor()
        {
            _trigCompleted.CLK = TransferPlatform.DI_Init_Completed.Value;
            // Completion is tested before the timeout, so a rise on the scan where the timer
            // expires still gives DONE.
            if (_trigCompleted.R)
                return RoutineResult.DONE;
            if (_timer.IsTimeout())
            {
                EV.PostMessage(_module, EventEnum.DefaultWarning, Resources.InitRoutine_Timeout);
                return RoutineResult.FAIL;
            }
            return RoutineResult.RUN;
        }
    }
}
