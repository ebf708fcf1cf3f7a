/*
 * Starts the RT program: Initialize builds the runtime in a fixed order, the login window runs the
 * message loop until it closes, and then RTEntity is terminated and the process exits.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using Torrozo.Common.Util;
using Torrozo.Core.Backend;
using Torrozo.Core.RT.DataCollection;
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using Torrozo.Hestia.RT.Device;
using Torrozo.Hestia.RT.Module;
using Torrozo.Hestia.RT.PLC;
using Torrozo.Hestia.RT.Properties;
using Torrozo.RT.FactoryAutomation;
using Torrozo.RT.Module;

namespace Torrozo.RT
{
    /// <summary>
    /// The start of the RT program.
    /// </summary>
    public static class RtApplication
    {
        [STAThread]
        public static void Main()
        {
            Initialize();
            Application.Run(new UserLoginView());
            Singleton<RTEntity>.Instance.Terminate();
            // Exit ends the process even if other foreground threads are still running.
            Environment.Exit(0);
        }

        /// <summary>
        /// Everything but the window: settings, IO, the PLC entity (the simulator in simulator
        /// mode), the devices, the entities, data collection, the FA host and RTEntity.
        /// </summary>
        public static void Initialize()
        {
            // Culture is set first so text loaded from Resources later uses it; a System_Language
            // of 2 picks zh-CN and any other value en-US.
            UpdateCultureResource((int)SC.GetItemValue("System_Language") == 2 ? "zh-CN" : "en-US");
            IO.Load(PathManager.GetCfgDir() + "IODefine.xml");

            // Only one PLC entity is initialised: the dummy one in simulator mode, the real one
            // otherwise.
            if (SC.GetValue<bool>("System_IsSimulatorMode"))
                Singleton<PLCDummyEntity>.Instance.Initialize();
            else
                Singleton<PLCEntity>.Instance.Initialize();

            Singleton<DeviceEntity>.Instance.Initialize();
            Singleton<PMEntity>.Instance.Initialize();
            Singleton<TMEntity>.Instance.Initialize();
            Singleton<JobEntity>.Instance.Initialize();
            ChamberPlatformEntity.Instance.Initialize();

            Singleton<DataCollectionManager>.Instance.Initialize(new RtDataCollectionCallback());
            FaManager.Instance.Initialize();

            // RTEntity is initialised last, after all the other entities and the FA host.
            Singleton<RTEntity>.Instance.Initialize();
        }

        public static void UpdateCultureResource(string culture)
        {
            Resources.Culture = new CultureInfo(culture);
            // Only the calling thread's UI culture changes; other threads keep theirs.
            Thread.CurrentThread.CurrentUICulture = Resources.Culture;
        }
    }
}
