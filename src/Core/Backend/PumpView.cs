using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.RT.OperationCenter;

namespace Torrozo.Core.Backend
{
    /// <summary>
    /// The chamber pump's outputs and pressure, refreshed every 500 ms ("n/a" for an IO that is
    /// not defined), and buttons that start and stop pumping down.
    /// </summary>
    public class PumpView : UserControl
    {
        private readonly Label _pump = new Label { AutoSize = true };
        private readonly Label _valve = new Label { AutoSize = true };
        private readonly Label _pressure = new Label { AutoSize = true };
        /// <summary>
        /// A Windows Forms timer, so the labels are updated on the UI thread.
        /// </summary>
        private readonly Timer _timer = new Timer { Interval = 500 };

        public PumpView()
        {
            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(10) };
            var on = new Button { Text = "Pump on", Size = new Size(120, 30) };
            var off = new Button { Text = "Pump off", Size = new Size(120, 30) };
            // The result is not checked; an undefined operation is only logged by OP.
            on.Click += (s, e) => OP.DoOperation("PumpDown");
            off.Click += (s, e) => OP.DoOperation("StopPumpDown");
            panel.Controls.AddRange(new Control[] { _pump, _valve, _pressure, on, off });
            Controls.Add(panel);
            _timer.Tick += (s, e) => UpdateValues();
            _timer.Start();
            UpdateValues();
        }

        private void UpdateValues()
        {
            DOAccessor pump, valve;
            AIAccessor pressure;
            // The IO is looked up on every tick, so one defined later shows up without reopening
            // the view, and a missing one shows "n/a" instead of throwing.
            _pump.Text = "DO_ChamberPump: " + (IO.DO.TryGetValue("DO_ChamberPump", out pump) ? pump.Value.ToString() : "n/a");
            _valve.Text = "DO_PumpingValve: " + (IO.DO.TryGetValue("DO_PumpingValve", out valve) ? valve.Value.ToString() : "n/a");
            // Invariant culture, so the pressure always shows with '.' as decimal separator.
            _pressure.Text = "AI_ChamberPressure: " + (IO.AI.TryGetValue("AI_ChamberPressure", out pressure) ? pressure.Value.ToString(CultureInfo.InvariantCulture) : "n/a");
        }
    }
}
