using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Torrozo.Core.RT.Log;

namespace Torrozo.Core.Util
{
    /// <summary>
    /// One lazily created instance per T, shared by the whole process.
    /// </summary>
    public class Singleton<T> where T : class, new()
    {
        private static readonly Lazy<T> _instance = new Lazy<T>(() => new T());

        public static T Instance
        {
            get { return _instance.Value; }
        }
    }

    /// <summary>
    /// Rising and falling edge trigger: after CLK is set, R is true on a rising edge and T on a
    /// falling edge. RST forgets the last input, so the next true input counts as rising.
    /// </summary>
    public class RD_TRIG
    {
        private bool _last;

        public bool R { get; private set; }
        public bool T { get; private set; }

        public bool CLK
        {
            get { return _last; }
            set
            {
                R = value && !_last;
                T = !value && _last;
                _last = value;
            }
        }

        public bool RST
        {
            set
            {
                if (!value)
                    return;
                _last = false;
                R = false;
                T = false;
            }
        }
    }

    /// <summary>
    /// Falling edge trigger: Q is true only when CLK goes from true to false.
    /// </summary>
    public class F_TRIG
    {
        private bool _last;

        public bool Q { get; private set; }

        public bool CLK
        {
            get { return _last; }
            set
            {
                Q = !value && _last;
                _last = value;
            }
        }

        public bool RST
        {
            set
            {
                if (!value)
                    return;
                _last = false;
                Q = false;
            }
        }
    }

    /// <summary>
    /// Millisecond timer; Start(timeout) restarts it, IsTimeout is true once the timeout has
    /// passed.
    /// </summary>
    public class DeviceTimer
    {
        private readonly Stopwatch _watch = new Stopwatch();
        private double _timeout;

        public void Start(double timeout)
        {
            _timeout = timeout;
            _watch.Restart();
        }

        public void Stop()
        {
            _watch.Stop();
        }

        public double GetElapseTime()
        {
            return _watch.Elapsed.TotalMilliseconds;
        }

        public bool IsTimeout()
        {
            return _watch.IsRunning && GetElapseTime() > _timeout;
        }
    }

    /// <summary>
    /// Calls the function on a background thread every interval until it returns false or the job
    /// is stopped.
    /// </summary>
    public class PeriodicJob
    {
        private readonly int _interval;
        private readonly Func<bool> _func;
        private readonly Thread _thread;
        private volatile bool _stop;

        public PeriodicJob(int interval, Func<bool> func, string name, bool isStartNow = false, bool isBackground = true)
        {
            _interval = interval;
            _func = func;
            _thread = new Thread(Run) { Name = name, IsBackground = isBackground };
            if (isStartNow)
                Start();
        }

        public void Start()
        {
            if (!_thread.IsAlive)
                _thread.Start();
        }

        public void Stop()
        {
            _stop = true;
        }

        private void Run()
        {
            while (!_stop)
            {
                try
                {
                    if (!_func())
                        break;
                }
                catch (Exception ex)
                {
                    LOG.Write(ex);
                }
                Thread.Sleep(_interval);
            }
        }
    }

    /// <summary>
    /// Thread-safe queue of at most the given size; enqueueing into a full queue drops the oldest
    /// item.
    /// </summary>
    public class FixSizeQueue<T>
    {
        private readonly ConcurrentQueue<T> _queue = new ConcurrentQueue<T>();
        private readonly int _size;

        public FixSizeQueue(int size)
        {
            _size = size;
        }

        public int Count
        {
            get { return _queue.Count; }
        }

        public void Enqueue(T item)
        {
            _queue.Enqueue(item);
            T dropped;
            while (_queue.Count > _size)
                _queue.TryDequeue(out dropped);
        }

        public bool TryDequeue(ref T item)
        {
            return _queue.TryDequeue(out item);
        }
    }

    [Serializable]
    public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>
    {
    }
}

namespace Torrozo.Core.Utilities
{
    public static class EnumLoop<T> where T : struct
    {
        public static void ForEach(Action<T> action)
        {
            foreach (T item in Enum.GetValues(typeof(T)))
                action(item);
        }
    }
}

namespace Torrozo.Common.Util
{
    /// <summary>
    /// Folders beside the program; every returned path ends with a separator.
    /// </summary>
    public static class PathManager
    {
        private static string GetDir(string name)
        {
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string GetCfgDir()
        {
            return GetDir("Config");
        }

        public static string GetLogDir()
        {
            return GetDir("Log");
        }
    }
}

namespace Torrozo.Core.RT.Log
{
    /// <summary>
    /// Appends lines to the day's log file in the log folder.
    /// </summary>
    public static class LOG
    {
        private static readonly object _lock = new object();

        public static void Write(string message)
        {
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1}", DateTime.Now, message);
            lock (_lock)
            {
                try
                {
                    File.AppendAllText(Torrozo.Common.Util.PathManager.GetLogDir() + DateTime.Now.ToString("yyyyMMdd") + ".log", line + Environment.NewLine);
                }
                catch (IOException)
                {
                }
            }
        }

        public static void Write(Exception ex)
        {
            Write(ex.ToString());
        }

        public static void Error(string message, Exception ex)
        {
            Write(message + " " + ex);
        }
    }
}

namespace Torrozo.Core.RT.Routine
{
    public enum RoutineResult
    {
        RUN,
        DONE,
        FAIL
    }

    public interface IRoutine
    {
        RoutineResult Start(params object[] objs);
        RoutineResult Monitor();
    }
}
