/*
 * Models one conveyor rail as a device built from an XML node: a barcode scanner, two cylinders,
 * entrance, stop and output sensors and three slot position sensors. Monitor is meant to run
 * repeatedly. It turns the stop sensor's edges into StopSignal and clears the tags on each
 * entrance rising edge. With the EAP and barcode flags both on, StopSignal rises only after the
 * stop sensor has been held for over 2 s. ReadTag builds MaterialTag from the scanner text,
 * RequestHost sends it to Fa with the rail's zero-based index, and SetHostInfo stores the reply.
 */
using System.Diagnostics;
using System.Linq;
using System.Xml;
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Device.Unit;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using Torrozo.Hestia.RT.Device.Custom;
using static Torrozo.Hestia.RT.Device.DeviceModel;

namespace Torrozo.Hestia.RT.Module
{
    public class Rail : BaseDevice, IDevice
    {
        private readonly DIAccessor _diFeedTimeoutAlarmFront;
        private readonly DIAccessor _diReceiveTimeoutAlarmBack;

        private readonly IoBarcodeScanner _scanner;

        private readonly IoCylinder _cylinderInUpDown;
        private readonly IoCylinder _cylinderPushBarUpDown;

        private readonly IoSensor _sensorInEntrance;
        private readonly IoSensor _sensorStopBit;
        private readonly IoSensor _sensorOutLeft;
        private readonly IoSensor _sensorOutStop;

        private readonly IoSensor _sensorPOS1;
        private readonly IoSensor _sensorPOS2;
        private readonly IoSensor _sensorPOS3;

        /// <summary>
        /// One-based rail number taken from the id; it selects the scanner port setting and gives
        /// the index sent to Fa.
        /// </summary>
        public int Number { get; }
        /// <summary>
        /// Raised by Monitor on the stop sensor's rising edge, at once or after a delay; cleared on
        /// its falling edge or by Clear.
        /// </summary>
        public bool StopSignal { get; set; }
        public string MaterialTag { get; set; }

        /// <summary>
        /// Set to Unknown by RequestHost and overwritten by SetHostInfo.
        /// </summary>
        public HostRespStatus HostStatus { get; set; }
        public int Level { get; set; }
        public bool NeedProcess { get; set; }

        /// <summary>
        /// R is read as the rising edge and T as the falling edge of the clocked sensor value.
        /// </summary>
        private readonly RD_TRIG _trigStopSig = new RD_TRIG();
        private readonly RD_TRIG _trigStartSig = new RD_TRIG();

        /// <summary>
        /// Indexed by Number - 1, so only rails 1 to 4 have a scanner port setting.
        /// </summary>
        private readonly static string[] SCANNER_PORT_NAME = {
            "BarcodeConfig_PortName1",
            "BarcodeConfig_PortName2",
            "BarcodeConfig_PortName3",
            "BarcodeConfig_PortName4"
        };

        private bool System_IsSendEAPBeforeEnter = false;
        private bool BarcodeConfig_EnableBarcode = false;

        /// <summary>
        /// Measures how long the stop sensor has been held in EAP mode; Reset leaves it stopped at
        /// zero, so the 2000 ms test fires only once per rising edge.
        /// </summary>
        private readonly Stopwatch _stopwatch;


        /// <summary>
        /// Takes every setting from the node's attributes; the module argument is not used for
        /// Module.
        /// </summary>
        public Rail(string module, XmlElement node)
        {
            Module = node.GetAttribute("module");
            Name = node.GetAttribute("id");
            Display = node.GetAttribute("display");
            DeviceID = node.GetAttribute("schematicId");
            // The id must have at least four leading characters before the number, for example an
            // id of "Rail3" gives Number 3 and port setting index 2.
            Number = int.Parse(Name.Substring(4));

            var portName = SC.GetItemValue(SCANNER_PORT_NAME[Number - 1]) as string;
            _scanner = new IoBarcodeScanner(0, portName, 15000, 1);
            if (_scanner != null)
            {
                _scanner.Initialize();
            }

            _diFeedTimeoutAlarmFront = ParseDiNode("diFeedTimeoutAlarmFront", node);
            _diReceiveTimeoutAlarmBack = ParseDiNode("diReceiveTimeoutAlarmBack", node);
            _sensorInEntrance = ParseDeviceNode<IoSensor>("sensorInEntrance", node);
            _sensorStopBit = ParseDeviceNode<IoSensor>("sensorInRight", node);
            _sensorOutLeft = ParseDeviceNode<IoSensor>("sensorOutLeft", node);
            _sensorOutStop = ParseDeviceNode<IoSensor>("sensorOutStop", node);
            _cylinderInUpDown = ParseDeviceNode<IoCylinder>("cylinderInUpDown", node);
            _cylinderPushBarUpDown = ParseDeviceNode<IoCylinder>("cylinderPushBar", node);
            _sensorPOS1 = ParseDeviceNode<IoSensor>("sensorPos1", node);
            _sensorPOS2 = ParseDeviceNode<IoSensor>("sensorPos2", node);
            _sensorPOS3 = ParseDeviceNode<IoSensor>("sensorPos3", node);

            System_IsSendEAPBeforeEnter = SC.GetValue<bool>("System_IsSendEAPBeforeEnter");
            BarcodeConfig_EnableBarcode = SC.GetValue<bool>("BarcodeConfig_EnableBarcode");
            _stopwatch = new Stopwatch();
        }

        private const string EventCarrierReadID = "CarrierReadID";

        internal static object GetRailData()
        {
            return new AITRailData();
        }

        /// <summary>
        /// Registers the carrier-read event and publishes the rail data under
        /// "Device.&lt;Module&gt;.&lt;Name&gt;", with saving to the database turned off.
        /// </summary>
        public bool Initialize()
        {
            EV.Subscribe(new EventItem("Event", EventCarrierReadID, "Event Carrier ReadID"));

            DATA.Subscribe(
                "Device." + Module + "." + Name,
                GetRailData, SubscriptionAttribute.FLAG.IgnoreSaveDB);

            return true;
        }

        /// <summary>
        /// Edge-driven, so it has to be called each cycle to keep StopSignal and the tag reset
        /// current.
        /// </summary>
        public void Monitor()
        {
            _trigStopSig.CLK = _sensorStopBit.Value;
            // Example in EAP mode: the stop sensor rises at 0 ms, and on the first call after 2000
            // ms StopSignal becomes true. If the sensor falls first, the falling edge resets the
            // timer and StopSignal stays false.
            if (System_IsSendEAPBeforeEnter && BarcodeConfig_EnableBarcode)
            {
                //这段等待2个单扫反馈后启动定时器到时启动保持下去给EAP。另一个在2个单扫中获取到数据后，停止和保持。
                if (_trigStopSig.R)
                {
                    _stopwatch.Restart();
                    EV.PostMessage(Module, EventEnum.DefaultInformation, $"轨道 {Number} 停止位触发");
                }
                if (_stopwatch.ElapsedMilliseconds > 2000)
                {
                    _stopwatch.Reset();
                    StopSignal = true;
                }
            }
            else
            {
                if (_trigStopSig.R)
                {
                    StopSignal = true;
                    EV.PostMessage(Module, EventEnum.DefaultInformation, $"轨道 {Number} 停止位触发");
                }
            }

            // A falling edge clears StopSignal at once in both modes, and stops a pending delay.
            if (_trigStopSig.T)
            {
                _stopwatch.Reset();
                StopSignal = false;
                EV.PostMessage(Module, EventEnum.DefaultInformation, $"轨道 {Number} 停止位消失");
            }

            _trigStartSig.CLK = _sensorInEntrance.Value;
            // A new carrier at the entrance wipes both the scanner text and the last MaterialTag,
            // so an old barcode cannot be used for it.
            if (_trigStartSig.R)
            {
                EV.PostMessage(Module, EventEnum.DefaultInformation, $"轨道 {Number} 起始位触发");
                _scanner.Tag = string.Empty;
                MaterialTag = string.Empty;
            }
        }

        public void Terminate()
        {
            Clear();
        }


        /// <summary>
        /// Resets only the stop trigger; StopSignal is left as it is.
        /// </summary>
        public void Reset()
        {
            _trigStopSig.RST = true;
        }

        public void TrigScan()
        {
            _scanner.PerformTriggerScan();
        }

        public void StopTrigScan()
        {
            _scanner.PerformStopTriggerScan();
        }

        /// <summary>
        /// Returns true only when a non-empty MaterialTag results. In EAP mode, the scanner text
        /// must have one more ";"-separated field than there are occupied slots, and each empty
        /// slot is filled with "N/A" at its position.
        /// </summary>
        internal bool ReadTag()
        {
            //这是在EAP开，条码开的情况下会用的一个专属的逻辑。这里只适用于2个单扫。
            //先收集下2个单扫的触发情况以计算有料还是无料。然后将扫码器收到的字符串按“；”分开的制作出下一个run卡盒发送给EAP的条码.
            //数据也支持？变？，因为他PM要求数据还不能统一有时候为9:；？有时为9：；
            if (System_IsSendEAPBeforeEnter && BarcodeConfig_EnableBarcode)
            {
                // SlotNum counts occupied slots from the three position sensors and ranges from 0
                // to 3.
                int SlotNum = 0;
                if (_sensorPOS1.Value)
                {
                    SlotNum++;
                }
                if (_sensorPOS2.Value)
                {
                    SlotNum++;
                }
                if (_sensorPOS3.Value)
                {
                    SlotNum++;
                }
                EV.PostMessage(Module, EventEnum.DefaultInformation, $"获取到轨道 {Number} 位置信息{_sensorPOS1.Value},{_sensorPOS2.Value},{_sensorPOS3.Value},数据{_scanner.Tag}");
                if (string.IsNullOrEmpty(_scanner.Tag))
                {
                    MaterialTag = "";
                    return false;
                }
                // Example: POS1 and POS3 set, POS2 clear, tag "A;B;C" gives three fields, which
                // match SlotNum 2. "N/A" is inserted at index 2, giving "A;B;N/A;C".
                var strArray = _scanner.Tag.Split(';').ToList();
                // A field count that does not match leaves the tag empty, so ReadTag returns
                // false.
                if (SlotNum == strArray.Count - 1)
                {

                    // Insert at 1, then at 2, then append keeps the slot order, because each
                    // insert shifts the later fields right.
                    if (!_sensorPOS1.Value)
                    {
                        strArray.Insert(1, "N/A");
                    }
                    if (!_sensorPOS2.Value)
                    {
                        strArray.Insert(2, "N/A");

                    }
                    if (!_sensorPOS3.Value)
                    {
                        strArray.Add("N/A");
                    }
                    // The tag is built from this scan only, the fields rejoined with ";".
                    MaterialTag = string.Empty;
                    for (int i = 0; i < strArray.Count; i++)
                    {
                        if (i == strArray.Count - 1)
                        {
                            MaterialTag += strArray[i];
                        }
                        else
                        {
                            MaterialTag += strArray[i];
                            MaterialTag += ";";
                        }
                    }
                }
                else
                {
                    MaterialTag = "";
                }
            }
            else
            {
                //也是强制判断，如果扫码器有数据就判断为有料。
                MaterialTag = _scanner.Tag;
            }

            return !string.IsNullOrEmpty(MaterialTag);
        }

        public void SetProductCode(float priorityCode)
        {
            //do nothing now
        }

        /// <summary>
        /// Returns the rail to no material: tag, level, process flag, scanner text and StopSignal
        /// are all cleared. Terminate ends with this too.
        /// </summary>
        public void Clear()
        {
            MaterialTag = string.Empty;
            Level = 0;
            NeedProcess = false;

            _scanner.Tag = string.Empty;
            _scanner.barcode = "";

            StopSignal = false;
        }

        internal void SetHostInfo(HostRespStatus respRes, string recipeName, int level, bool needProcess)
        {
            HostStatus = respRes;
            Level = level;
            NeedProcess = needProcess;
        }

        /// <summary>
        /// Sends the current MaterialTag with index Number - 1 and marks the reply as Unknown until
        /// SetHostInfo is called.
        /// </summary>
        public void RequestHost()
        {
            Fa.RequestRecipe(Number - 1, MaterialTag);
            HostStatus = HostRespStatus.Unknown;
            EV.PostMessage(Module, EventEnum.DefaultInformation, $"向HOST 发送轨道 {Number} 条码信息 {MaterialTag}");
        }
    }
}
