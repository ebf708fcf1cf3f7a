using Torrozo.Core.RT.Fsm;

namespace Torrozo.Hestia.RT.Module
{
    /// <summary>
    /// The transfer module; Reset leaves the transfer platform to DeviceEntity, which resets every
    /// device, so one alarm reset resets the platform once.
    /// </summary>
    public class TMEntity : Entity, IEntity
    {
        public enum STATE
        {
            Idle
        }

        public enum MSG
        {
            Reset
        }

        public TMEntity()
        {
            fsm = new StateMachine<TMEntity>("TM", (int)STATE.Idle, 100);
            Transition(STATE.Idle, MSG.Reset, null, STATE.Idle);
        }

        public bool Check(int msg, out string reason, object[] args)
        {
            reason = "";
            return fsm.FindTransition(fsm.State, msg);
        }
    }
}
