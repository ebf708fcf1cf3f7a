using System;
using System.Diagnostics;
using System.Threading;
using Torrozo.Core.RT.IOCore;
using Xunit;

namespace Torrozo.Tests
{
    /// <summary>
    /// Starts the RT once, as the program does, for every test of the collection.
    /// </summary>
    public class RtFixture
    {
        public RtFixture()
        {
            Torrozo.RT.RtApplication.Initialize();
            // The PLC reports the transfer platform initialised, so the init routine ends DONE
            // whatever test runs first.
            Wait.Set("DI_Init_Completed", true);
            Wait.Until(() => Torrozo.Core.Util.Singleton<Torrozo.RT.Module.RouteManager>.Instance.Running);
            Wait.Set("DI_Init_Completed", false);
        }
    }

    [CollectionDefinition("RT")]
    public class RtCollection : ICollectionFixture<RtFixture>
    {
    }

    public static class Wait
    {
        public static bool Until(Func<bool> condition, int timeout = 5000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeout)
                    return false;
                Thread.Sleep(20);
            }
            return true;
        }

        public static void Set(string di, bool value)
        {
            IO.DI[di].Value = value;
        }
    }
}

namespace Torrozo.Tests
{
    using System.Linq;
    using Torrozo.Core.RT.Event;
    using Torrozo.Core.RT.OperationCenter;
    using Torrozo.Hestia.RT.Module;

    public static class Rt
    {
        /// <summary>
        /// Clears every input and resets alarms, chamber, devices, job and TM as the operator does.
        /// </summary>
        public static void Reset()
        {
            foreach (var di in IO.DI.Values)
                di.Value = false;
            OP.DoOperation("JobStop");
            OP.DoOperation("Abort");
            OP.DoOperation("AlarmResetFull");
            Assert.True(Wait.Until(() => PMEntity.Instance.IsIdle));
            Thread.Sleep(300);
        }

        public static bool Do(string name, params object[] args)
        {
            return OP.DoOperation(name, args);
        }

        public static bool DoUntil(string name, string output)
        {
            return OP.DoOperation(name) && Wait.Until(() => IO.DO[output].Value);
        }

        /// <summary>
        /// The rail's scanner answers with the tag.
        /// </summary>
        public static void SetTag(int rail, string tag)
        {
            var scanner = typeof(Rail).GetField("_scanner", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(Torrozo.Hestia.RT.Device.DeviceModel.TransferPlatform._Rails[rail]);
            ((Torrozo.Hestia.RT.Device.Custom.IoBarcodeScanner)scanner).Tag = tag;
        }

        public static int Alarms(string text)
        {
            return EV.GetAlarmEvents().Count(x => x.Description.Contains(text));
        }
    }
}

namespace Torrozo.Tests
{
    using System.Collections.Generic;
    using Torrozo.Core.RT.Event;

    /// <summary>
    /// Collects the events fired while it is alive.
    /// </summary>
    public class Events : System.IDisposable
    {
        public readonly List<EventItem> Items = new List<EventItem>();

        public Events()
        {
            EventManager.Instance.FireEvent += Add;
        }

        private void Add(EventItem item)
        {
            lock (Items)
                Items.Add(item);
        }

        public bool Has(string name, string text = "")
        {
            lock (Items)
                return Items.Exists(x => x.EventEnum == name && x.Description.Contains(text));
        }

        public void Dispose()
        {
            EventManager.Instance.FireEvent -= Add;
        }
    }
}
