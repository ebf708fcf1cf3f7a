/*
 * Runs integer-coded state machines: StateMachine holds transition tables keyed by state and
 * message plus enter and exit functions, and Handle moves between states. Entity owns one machine
 * and a dedicated thread that starts it, then every Interval milliseconds drains the messages
 * posted from any thread through PostMsg and finally handles FSM_MSG.TIMER. Subclasses register
 * transitions with enum values, which are converted to int, and their names are recorded for the
 * transition log. fsm and its tables must be set up before Initialize, since the worker thread
 * reads them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Torrozo.Core.RT.Log;

namespace Torrozo.Core.RT.Fsm
{
    /// <summary>
    /// Messages every state machine knows; their values stay clear of the entities' own MSG
    /// enums, which start at 0.
    /// </summary>
    public enum FSM_MSG
    {
        /// <summary>
        /// Starting at 10000 keeps these apart from entity messages; TIMER is 10001.
        /// </summary>
        NONE = 10000,
        TIMER,
        RESET,
        WARN,
        ERR
    }

    /// <summary>
    /// Returning false keeps the current state without running exit or enter.
    /// </summary>
    public delegate bool FsmFunc(object[] param);

    public interface IEntity
    {
        bool Check(int msg, out string reason, object[] args);
        void PostMsg<T>(T msg, params object[] args) where T : struct;
    }

    public class StateMachine
    {
        private class FsmTransition
        {
            public FsmFunc Func;
            public int Next;
        }

        /// <summary>
        /// Key packs the state into the high 32 bits and the message into the low 32.
        /// </summary>
        private readonly Dictionary<long, FsmTransition> _transitions = new Dictionary<long, FsmTransition>();
        /// <summary>
        /// Consulted only when the current state has no specific entry for the message.
        /// </summary>
        private readonly Dictionary<int, FsmTransition> _anyStateTransitions = new Dictionary<int, FsmTransition>();
        private readonly Dictionary<int, FsmFunc> _enter = new Dictionary<int, FsmFunc>();
        private readonly Dictionary<int, FsmFunc> _exit = new Dictionary<int, FsmFunc>();
        private readonly Dictionary<int, string> _stateNames = new Dictionary<int, string>();
        private readonly Dictionary<int, string> _msgNames = new Dictionary<int, string>();
        private readonly Stopwatch _elapsed = new Stopwatch();

        public string Name { get; private set; }
        public int State { get; private set; }
        public int Interval { get; private set; }

        /// <summary>
        /// Milliseconds spent in the current state.
        /// </summary>
        public int ElapsedTime
        {
            // Restarted by Start and on every state change, but not by transitions that keep the
            // state.
            get { return (int)_elapsed.ElapsedMilliseconds; }
        }

        public StateMachine(string name, int initialState, int interval)
        {
            Name = name;
            State = initialState;
            Interval = interval;
        }

        private static long Key(int state, int msg)
        {
            // The message is cast to uint first so a negative value does not sign-extend into the
            // state bits; state 1 with TIMER gives 4294967296 + 10001 = 4294977297.
            return ((long)state << 32) | (uint)msg;
        }

        public void MapState(int state, string name)
        {
            _stateNames[state] = name;
        }

        public void MapMessage(int msg, string name)
        {
            _msgNames[msg] = name;
        }

        public string StateName(int state)
        {
            string name;
            return _stateNames.TryGetValue(state, out name) ? name : state.ToString();
        }

        public void Transition(int state, int msg, FsmFunc func, int next)
        {
            // Registering the same state and message again replaces the earlier transition.
            _transitions[Key(state, msg)] = new FsmTransition { Func = func, Next = next };
        }

        public void AnyStateTransition(int msg, FsmFunc func, int next)
        {
            _anyStateTransitions[msg] = new FsmTransition { Func = func, Next = next };
        }

        public void EnterExitTransition(int state, FsmFunc enter, FsmFunc exit)
        {
            // A null enter or exit leaves any earlier registration for that state in place.
            if (enter != null)
                _enter[state] = enter;
            if (exit != null)
                _exit[state] = exit;
        }

        public bool FindTransition(int state, int msg)
        {
            return _transitions.ContainsKey(Key(state, msg)) || _anyStateTransitions.ContainsKey(msg);
        }

        /// <summary>
        /// Runs the initial state's enter function.
        /// </summary>
        public void Start()
        {
            _elapsed.Restart();
            FsmFunc enter;
            if (_enter.TryGetValue(State, out enter))
                enter(null);
        }

        /// <summary>
        /// A message with no transition in the current state is dropped; a transition function
        /// returning false keeps the state. Enter and exit run only when the state changes.
        /// </summary>
        public void Handle(int msg, object[] args)
        {
            FsmTransition tr;
            // The state-specific entry wins over an any-state entry for the same message.
            if (!_transitions.TryGetValue(Key(State, msg), out tr) && !_anyStateTransitions.TryGetValue(msg, out tr))
                return;

            if (tr.Func != null && !tr.Func(args))
                return;

            // With Next equal to the current state, as for a timer transition that stays in place,
            // neither exit nor enter runs and ElapsedTime is not reset.
            if (tr.Next == State)
                return;

            FsmFunc func;
            // Exit runs while State is still the old state; enter runs after the switch, and both
            // get the triggering message's args.
            if (_exit.TryGetValue(State, out func))
                func(args);

            string msgName;
            // The message name falls back to the FSM_MSG member name, or to the bare number when
            // the value is not one.
            LOG.Write(string.Format("{0}: {1} -> {2} ({3})", Name, StateName(State), StateName(tr.Next), _msgNames.TryGetValue(msg, out msgName) ? msgName : ((FSM_MSG)msg).ToString()));
            State = tr.Next;
            _elapsed.Restart();

            if (_enter.TryGetValue(State, out func))
                func(args);
        }
    }

    public class StateMachine<T> : StateMachine
    {
        public StateMachine(string name, int initialState, int interval)
            : base(name, initialState, interval)
        {
        }
    }

    /// <summary>
    /// A state machine on its own thread: every interval it handles the queued messages, then
    /// FSM_MSG.TIMER.
    /// </summary>
    public class Entity
    {
        /// <summary>
        /// Must be assigned by the subclass constructor; Initialize, Run and the registration
        /// helpers all dereference it.
        /// </summary>
        protected StateMachine fsm;
        private readonly ConcurrentQueue<KeyValuePair<int, object[]>> _queue = new ConcurrentQueue<KeyValuePair<int, object[]>>();
        private Thread _thread;
        /// <summary>
        /// volatile so the worker thread sees the write made by Terminate.
        /// </summary>
        private volatile bool _stop;

        public bool Running { get; set; }

        public bool Initialize()
        {
            // If Init fails, no thread is started and Initialize returns false.
            if (!Init())
                return false;

            _stop = false;
            _thread = new Thread(Run) { Name = fsm.Name, IsBackground = true };
            _thread.Start();
            return true;
        }

        public void Terminate()
        {
            _stop = true;
            // Skips Join when called from the entity's own thread, which would otherwise wait on
            // itself; it waits at most one second, and Term runs whether or not the thread has
            // ended.
            if (_thread != null && _thread != Thread.CurrentThread)
                _thread.Join(1000);
            Term();
        }

        protected virtual bool Init()
        {
            return true;
        }

        protected virtual void Term()
        {
        }

        public void PostMsg<T>(T msg, params object[] args) where T : struct
        {
            // The message must convert to int, as an enum value does; args are passed unchanged to
            // the transition function.
            _queue.Enqueue(new KeyValuePair<int, object[]>(Convert.ToInt32(msg), args));
        }

        protected void Transition<TState, TMsg>(TState state, TMsg msg, FsmFunc func, TState next)
        {
            MapNames(state, msg, next);
            fsm.Transition(Convert.ToInt32(state), Convert.ToInt32(msg), func, Convert.ToInt32(next));
        }

        protected void AnyStateTransition<TMsg, TState>(TMsg msg, FsmFunc func, TState next)
        {
            MapNames(next, msg, next);
            fsm.AnyStateTransition(Convert.ToInt32(msg), func, Convert.ToInt32(next));
        }

        protected void EnterExitTransition<TState, TMsg>(TState state, FsmFunc enter, TMsg msg, FsmFunc exit = null)
        {
            fsm.MapState(Convert.ToInt32(state), state.ToString());
            fsm.EnterExitTransition(Convert.ToInt32(state), enter, exit);
        }

        private void MapNames(object state, object msg, object next)
        {
            fsm.MapState(Convert.ToInt32(state), state.ToString());
            fsm.MapState(Convert.ToInt32(next), next.ToString());
            fsm.MapMessage(Convert.ToInt32(msg), msg.ToString());
        }

        private void Run()
        {
            // Start runs on the worker thread, so the initial state's enter function runs there
            // too.
            Call(fsm.Start);
            while (!_stop)
            {
                KeyValuePair<int, object[]> msg;
                // Messages posted while the queue is being drained are handled in the same pass.
                while (_queue.TryDequeue(out msg))
                {
                    var m = msg;
                    Call(() => fsm.Handle(m.Key, m.Value));
                }
                // TIMER follows the queued messages in every cycle, so any state change a message
                // caused has already happened when the timer is handled.
                Call(() => fsm.Handle((int)FSM_MSG.TIMER, null));
                // The cycle time is Interval plus the handling time, not a fixed period.
                Thread.Sleep(fsm.Interval);
            }
        }

        private void Call(Action action)
        {
            // An exception is logged and swallowed, so one failing handler does not end the loop.
            try
            {
                action();
            }
            catch (Exception ex)
            {
                LOG.Write(ex);
            }
        }
    }
}
