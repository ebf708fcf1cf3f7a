/*
 * Two devices built from a device-definition XML node: a chamber lid whose position is read from
 * an open and a close input, and a signal tower with a red lamp and a buzzer. Each takes its I/O
 * names from the node in its constructor, and both have empty Initialize, Monitor, Terminate and
 * Reset, so they act only when their methods are called.
 */
using System.Xml;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Device.Unit;
using Torrozo.Core.RT.IOCore;

namespace Torrozo.Hestia.RT.Device.Common
{
    /// <summary>
    /// The chamber lid: two outputs drive it, two inputs tell where it is.
    /// </summary>
    public class IoChamberLid : BaseDevice, IDevice
    {
        private readonly DIAccessor _diOpen;
        private readonly DIAccessor _diClose;
        private readonly DOAccessor _doOpen;
        private readonly DOAccessor _doClose;

        public IoChamberLid(string module, XmlElement node)
        {
            ParseCommon(node);
            _diOpen = ParseDiNode("diOpen", node);
            _diClose = ParseDiNode("diClose", node);
            _doOpen = ParseDoNode("doOpen", node);
            _doClose = ParseDoNode("doClose", node);
        }

        /// <summary>
        /// Open or Close only when exactly one of the two inputs is on.
        /// </summary>
        public LidState LidStatus
        {
            get
            {
                if (_diOpen.Value && !_diClose.Value)
                    return LidState.Open;
                if (_diClose.Value && !_diOpen.Value)
                    return LidState.Close;
                return LidState.Unknown;
            }
        }

        public bool SetLid(bool open, ref string reason)
        {
            // The two outputs are always set to opposite values, and the call reports success
            // without reading the inputs, so only LidStatus shows whether the lid actually moved.
            _doClose.Value = !open;
            _doOpen.Value = open;
            reason = open ? "Open chamber lid" : "Close chamber lid";
            return true;
        }

        public bool Initialize() { return true; }
        public void Monitor() { }
        public void Terminate() { }
        public void Reset() { }
    }

    public class IoSignalTower : BaseDevice, IDevice
    {
        private readonly DOAccessor _doRed;
        private readonly DOAccessor _doBuzzer;

        public IoSignalTower(string module, XmlElement node)
        {
            ParseCommon(node);
            _doRed = ParseDoNode("doRed", node);
            _doBuzzer = ParseDoNode("doBuzzer", node);
        }

        public void SwitchOffBuzzer()
        {
            // Only the buzzer is silenced; the red lamp keeps whatever state it has.
            _doBuzzer.Value = false;
        }

        public void SwitchOnBuzzerAndRed()
        {
            _doRed.Value = true;
            _doBuzzer.Value = true;
        }

        public bool Initialize() { return true; }
        public void Monitor() { }
        public void Terminate() { }
        public void Reset() { }
    }
}
