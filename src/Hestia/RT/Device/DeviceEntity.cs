/*
 * Builds the device set at startup and then polls it. Init reads DeviceModel.xml from the config
 * directory, creates one device per child element by matching the element name to an IDevice type
 * in the loaded Torrozo assemblies, registers and initializes it, and then publishes the first
 * transfer platform, lid and signal tower, plus one named interlock sensor, through DeviceModel
 * for the modules to use. After that a state machine with a single Idle state calls every device's
 * Monitor on each timer tick and every device's Reset on a Reset message.
 */
using System;
using System.Linq;
using System.Xml;
using Torrozo.Common.Util;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Device.Unit;
using Torrozo.Core.RT.Fsm;
using Torrozo.Core.RT.Log;
using Torrozo.Hestia.RT.Device.Common;
using Torrozo.Hestia.RT.Device.Custom;

namespace Torrozo.Hestia.RT.Device
{
    /// <summary>
    /// The devices that the modules use, set when DeviceEntity creates them.
    /// </summary>
    public static class DeviceModel
    {
        public static IoTransferPlatform TransferPlatform { get; set; }
        public static IoChamberLid ChamberLid { get; set; }
        public static IoSensor SensorChamberDoorCloseInterlock { get; set; }
        public static IoSignalTower SignalTower { get; set; }
    }

    /// <summary>
    /// Creates the devices of the device definition file in file order (a device names only
    /// devices above it), then runs every device's Monitor each cycle.
    /// </summary>
    public class DeviceEntity : Entity, IEntity
    {
        public enum STATE
        {
            Idle
        }

        public enum MSG
        {
            Reset
        }

        public DeviceEntity()
        {
            fsm = new StateMachine<DeviceEntity>("Device", (int)STATE.Idle, 50);
            Transition(STATE.Idle, FSM_MSG.TIMER, Monitor, STATE.Idle);
            Transition(STATE.Idle, MSG.Reset, Reset, STATE.Idle);
        }

        public bool Check(int msg, out string reason, object[] args)
        {
            reason = "";
            return fsm.FindTransition(fsm.State, msg);
        }

        protected override bool Init()
        {
            var doc = new XmlDocument();
            doc.Load(PathManager.GetCfgDir() + "DeviceModel.xml");
            // A node whose name matches none of these types makes First throw, which stops Init.
            var types = AppDomain.CurrentDomain.GetAssemblies().Where(a => a.FullName.StartsWith("Torrozo")).SelectMany(a => a.GetTypes()).ToList();
            foreach (XmlElement node in doc.DocumentElement.ChildNodes.OfType<XmlElement>())
            {
                var type = types.First(t => t.Name == node.Name && typeof(IDevice).IsAssignableFrom(t));
                // Each device type needs a constructor that takes the module attribute and the XML
                // node, as IoChamberLid and IoSignalTower have.
                var device = (IDevice)Activator.CreateInstance(type, node.GetAttribute("module"), node);
                DEVICE.AddDevice(device);
                // The result of Initialize is ignored, so a device that fails to start is still
                // registered and monitored.
                device.Initialize();
            }

            DeviceModel.TransferPlatform = DEVICE.GetDevices().OfType<IoTransferPlatform>().FirstOrDefault();
            DeviceModel.ChamberLid = DEVICE.GetDevices().OfType<IoChamberLid>().FirstOrDefault();
            DeviceModel.SignalTower = DEVICE.GetDevices().OfType<IoSignalTower>().FirstOrDefault();
            DeviceModel.SensorChamberDoorCloseInterlock = DEVICE.GetDevice<IoSensor>("SensorChamberDoorCloseInterlock");
            return true;
        }

        private bool Monitor(object[] param)
        {
            foreach (var device in DEVICE.GetDevices())
            {
                try
                {
                    device.Monitor();
                }
                catch (Exception ex)
                {
                    // A device that throws is logged, and the loop goes on to the remaining
                    // devices.
                    LOG.Write(ex);
                }
            }
            return false;
        }

        private bool Reset(object[] param)
        {
            foreach (var device in DEVICE.GetDevices())
                device.Reset();
            return false;
        }
    }
}
