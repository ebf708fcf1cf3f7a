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
