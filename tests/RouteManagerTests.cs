/*
 * Checks that RouteManager's state machine reaches IDLE after startup and comes back to IDLE after
 * a RESET message.
 */
using System.Reflection;
using Torrozo.Core.Util;
using Torrozo.RT.Module;
using Xunit;

namespace Torrozo.Tests
{
    [Collection("RT")]
    public class RouteManagerTests
    {
        private static string State()
        {
            // Reads the private fsm field declared on RouteManager's base class by reflection and
            // returns the name of its current state.
            var fsm = typeof(RouteManager).BaseType.GetField("fsm", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Singleton<RouteManager>.Instance);
            return ((Torrozo.Core.RT.Fsm.StateMachine)fsm).StateName(((Torrozo.Core.RT.Fsm.StateMachine)fsm).State);
        }

        [Fact]
        public void ReachesIdleAfterStartAndAgainAfterReset()
        {
            Assert.True(Wait.Until(() => State() == "IDLE"));
            Assert.True(Singleton<RouteManager>.Instance.Running);

            Singleton<RouteManager>.Instance.PostMsg(RouteManager.MSG.RESET);
            // The Reset state must show within 1 s, then IDLE within 3 s.
            Assert.True(Wait.Until(() => State() == "Reset", 1000));
            Assert.True(Wait.Until(() => State() == "IDLE", 3000));
        }
    }
}
