/*
 * Builds a settings window over one FCLSerial instance and feeds machine readings into it. Each
 * control starts from the matching fcl property and writes back to it on every change. The
 * constructor tries Open once and shows the outcome in the status label instead of throwing. A
 * one-second timer then drives Sample, which pushes CPU load and free memory into the same object
 * as fractions.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.VisualBasic.Devices;

namespace FluxCapacitorCPUMeterWFA
{
    /// <summary>
    /// Shows the link's settings and samples the CPU load and free memory once a second. The link
    /// is not disposed: it saves its settings on its finalizer path, at exit.
    /// </summary>
    public class Form1 : Form
    {
        private readonly FCLSerial fcl = new FCLSerial();
        private readonly PerformanceCounter cpu = new PerformanceCounter("Processor", "% Processor Time", "_Total");
        private readonly ComputerInfo computerInfo = new ComputerInfo();
        /// <summary>
        /// This is a Windows Forms timer, so Sample runs on the UI thread, the same thread as the
        /// control handlers that write to fcl.
        /// </summary>
        private readonly Timer timer = new Timer();

        public Form1() {
            TextBox comPort = new TextBox { Text = fcl.COMPort, Width = 200 };
            CheckBox useCPUActivity = new CheckBox { Text = "Use CPU activity", Checked = fcl.UseCPUActivity, AutoSize = true };
            CheckBox useMemoryFree = new CheckBox { Text = "Use memory free", Checked = fcl.UseMemoryFree, AutoSize = true };
            CheckBox customRedLEDs = new CheckBox { Text = "Red LEDs", Checked = fcl.CustomRedLEDs, AutoSize = true };
            // The control accepts only 0 to 127, so the byte cast in its handler always fits.
            NumericUpDown customPulseSpeed = new NumericUpDown { Maximum = 127, Value = fcl.CustomPulseSpeed };
            Label status = new Label { AutoSize = true };

            // Handlers are attached only after the controls have their starting values, so filling
            // them in writes nothing back to fcl.
            comPort.TextChanged += (sender, e) => fcl.COMPort = comPort.Text;
            useCPUActivity.CheckedChanged += (sender, e) => fcl.UseCPUActivity = useCPUActivity.Checked;
            useMemoryFree.CheckedChanged += (sender, e) => fcl.UseMemoryFree = useMemoryFree.Checked;
            customRedLEDs.CheckedChanged += (sender, e) => fcl.CustomRedLEDs = customRedLEDs.Checked;
            customPulseSpeed.ValueChanged += (sender, e) => fcl.CustomPulseSpeed = (byte)customPulseSpeed.Value;

            try {
                // Open runs only here, so a COMPort edited later is stored but used only when the
                // program next starts.
                fcl.Open();
                status.Text = "Open: " + fcl.PortName;
            } catch (Exception ex) {
                status.Text = fcl.PortName + ": " + ex.Message;
            }

            FlowLayoutPanel panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown };
            panel.Controls.AddRange(new Control[] {
                new Label { Text = "COM port (used from the next start)", AutoSize = true }, comPort,
                useCPUActivity, useMemoryFree,
                new Label { Text = "Custom pulse speed", AutoSize = true }, customPulseSpeed,
                customRedLEDs, status });
            Controls.Add(panel);
            Text = "Flux Capacitor CPU Meter";

            timer.Interval = 1000;
            timer.Tick += Sample;
            timer.Start();
        }

        internal FCLSerial Link {
            get {
                return fcl;
            }
        }

        /// <summary>
        /// The counter gives a percentage, so 37.5 becomes 0.375. Both memory figures are integers,
        /// so the double cast makes 4 GiB free of 16 GiB give 0.25 instead of 0.
        /// </summary>
        internal void Sample(Object sender, EventArgs e) {
            fcl.CPUActivity = cpu.NextValue() / 100;
            fcl.MemoryFree = (double)computerInfo.AvailablePhysicalMemory / computerInfo.TotalPhysicalMemory;
        }
    }
}
