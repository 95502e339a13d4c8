/*
 * Drives a serial-attached meter by packing a pulse speed and a red-LED flag into single bytes
 * written to the port, using either live readings or user-chosen values. The constructor loads the
 * port name, source selections and custom values from fcl.cfg in a FluxCapacitorLink folder under
 * the roaming application-data folder. Disposal writes them back in the same "Key value" line
 * format. Setting CPUActivity or MemoryFree derives the system pulse speed or LED flag, and every
 * property setter then calls SendUpdate, which sends a byte only while the port is open. Text
 * arriving from the device is echoed to debug output.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Runtime.InteropServices;
using IO = System.IO;

namespace FluxCapacitorCPUMeterWFA
{
    public class FCLSerial : SerialPort
    {
        /// <summary>
        /// Port name handed to PortName by the constructor; it is COM3 unless the config file has a
        /// COMPort line.
        /// </summary>
        private string comPort;
        private bool useCPUActivity;
        private bool useMemoryFree;
        /// <summary>
        /// Pulse speeds travel in bits 0-6 of the sent byte, so only 0..127 reach the device.
        /// </summary>
        private byte customPulseSpeed;
        private bool customRedLEDs;
        /// <summary>
        /// The system pulse speed and red-LED flag are derived from CPUActivity and MemoryFree and
        /// are never written to the config file.
        /// </summary>
        private byte systemPulseSpeed;
        private bool systemRedLEDs;
        private Double memoryFree;
        private Double cpuActivity;

        public FCLSerial() {
            String filename;
            String line = null;
            IO.StreamReader file = null;

            // These defaults stay in force for any key the config file omits, or for every key
            // when the file does not exist.
            this.comPort = "COM3";
            this.useCPUActivity = true;
            this.useMemoryFree = true;
            this.customPulseSpeed = 0x40;
            this.customRedLEDs = false;
            this.systemPulseSpeed = 0x40;
            this.systemRedLEDs = false;
            this.memoryFree = 1.0;
            this.cpuActivity = 0.0;

            filename = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            filename = IO.Path.Combine(filename, "FluxCapacitorLink");
            filename = IO.Path.Combine(filename, "fcl.cfg");

            if (IO.File.Exists(filename)) {
                file = new System.IO.StreamReader(filename);
                if (file != null) {
                    try {
                        while (file.Peek() != -1) {
                            line = file.ReadLine();
                            // Each recognised line is "Key value", and each Substring offset skips
                            // the key plus one space, so "COMPort COM5" yields "COM5" from offset
                            // 8. Unrecognised lines are ignored.
                            if (line.StartsWith("COMPort")) {
                                this.comPort = line.Substring(8);
                            } else if (line.StartsWith("UseCPUActivity")) {
                                // Boolean.Parse accepts the True/False text FCLSerial_Shutdown
                                // writes; text it cannot parse throws out of the constructor after
                                // the finally closes the file.
                                this.useCPUActivity = Boolean.Parse(line.Substring(15));
                            } else if (line.StartsWith("UseMemoryFree")) {
                                this.useMemoryFree = Boolean.Parse(line.Substring(14));
                            } else if (line.StartsWith("CustomPulseSpeed")) {
                                // The byte is saved as a decimal number, so Int32.Parse reads it
                                // back before the cast.
                                this.customPulseSpeed = (Byte)Int32.Parse(line.Substring(17));
                            } else if (line.StartsWith("CustomRedLEDs")) {
                                this.customRedLEDs = Boolean.Parse(line.Substring(14));
                            }
                        }
                    } finally {
                        file.Close();
                    }
                }
            }

            // The port is configured but not opened here, so SendUpdate sends nothing until a
            // caller opens it.
            this.DtrEnable = true;
            this.PortName = this.comPort;
            this.DataReceived += new SerialDataReceivedEventHandler(DataReceivedHandler);
        }

        /// <summary>
        /// Saves the five user-facing settings in exactly the format the constructor parses,
        /// creating the folder first so StreamWriter can create the file.
        /// </summary>
        private void FCLSerial_Shutdown() {
            String filename;
            IO.StreamWriter file = null;
            
            filename = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            filename = IO.Path.Combine(filename, "FluxCapacitorLink");
            if (!(IO.Directory.Exists(filename))) {
                IO.Directory.CreateDirectory(filename);
            }
            filename = IO.Path.Combine(filename, "fcl.cfg");

            file = new System.IO.StreamWriter(filename);
            file.WriteLine("COMPort " + this.comPort);
            file.WriteLine("UseCPUActivity " + this.useCPUActivity);
            file.WriteLine("UseMemoryFree " + this.useMemoryFree);
            file.WriteLine("CustomPulseSpeed " + this.customPulseSpeed);
            file.WriteLine("CustomRedLEDs " + this.customRedLEDs);
            file.Close();
        }

        /// <summary>
        /// Both the explicit and the finalizer path save the settings before the base port is
        /// released; the finally makes base disposal run even if saving throws.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing) {
                try {
                    this.DisposeManagedResources();
                } finally {
                    base.Dispose(true);
                }
            } else {
                try {
                    this.FCLSerial_Shutdown();
                } finally {
                    base.Dispose(false);
                }
            }
        }

        private void DisposeManagedResources() {
            this.FCLSerial_Shutdown();
        }

        private void SendUpdate() {
            Byte[] target = null;

            // Setters called while the port is closed only store their values; the first setter
            // after opening sends the combined state.
            if (!(this.IsOpen)) {
                return;
            }

            target = new Byte[1];
            target[0] = 0;

            // Bits 0-6 carry the pulse speed: the live value when UseCPUActivity is set, otherwise
            // the custom one. The mask clears bit 7 so the speed cannot overwrite the LED flag.
            if (this.UseCPUActivity) {
                target[0] = (Byte)(target[0] | (this.systemPulseSpeed & 0xFFFFFF7F));
            } else {
                target[0] = (Byte)(target[0] | (this.customPulseSpeed & 0xFFFFFF7F));
            }

            // Bit 7 carries the red-LED flag, chosen the same way by UseMemoryFree. For example,
            // system speed 95 (0x5F) with the system LEDs on sends 0xDF.
            if (this.UseMemoryFree) {
                target[0] = (Byte)(target[0] | ((this.systemRedLEDs) ? 0x80 : 0));
            } else {
                target[0] = (Byte)(target[0] | ((this.customRedLEDs) ? 0x80 : 0));
            }

            this.Write(target, 0, 1);
        }

        private void DataReceivedHandler(Object sender, SerialDataReceivedEventArgs e)
        {
            // Reads whatever text has arrived so far and writes it to the debug output.
            Debug.Write(this.ReadExisting());
        }

        public string COMPort {
            get {
                return this.comPort;
            }
            set {
                this.comPort = value;
                this.SendUpdate();
            }
        }

        public Boolean UseCPUActivity
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get {
                return this.useCPUActivity;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set {
                this.useCPUActivity = value;
                this.SendUpdate();
            }
        }

        public Boolean UseMemoryFree
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get {
                return this.useMemoryFree;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set {
                this.useMemoryFree = value;
                this.SendUpdate();
            }
        }

        public Byte CustomPulseSpeed {
            get {
                return this.customPulseSpeed;
            }
            set {
                this.customPulseSpeed = value;
                if (this.customPulseSpeed < 0) {
                    this.customPulseSpeed = 0;
                }
                // Clamping to 127 keeps bit 7 of the sent byte free for the LED flag.
                if (this.customPulseSpeed > 127) {
                    this.customPulseSpeed = 127;
                }
                this.SendUpdate();
            }
        }

        public Byte SystemPulseSpeed {
            get {
                return this.systemPulseSpeed;
            }
            set {
                this.systemPulseSpeed = value;
                this.SendUpdate();
            }
        }

        public Boolean CustomRedLEDs
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get {
                return this.customRedLEDs;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set {
                this.customRedLEDs = value;
                this.SendUpdate();
            }
        }

        public Boolean SystemRedLEDs {
            [return: MarshalAs(UnmanagedType.U1)]
            get {
                return this.systemRedLEDs;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set {
                this.systemRedLEDs = value;
                this.SendUpdate();
            }
        }

        public double MemoryFree {
            get
            {
                return this.memoryFree;
            }
            set
            {
                this.memoryFree = value;
                // Free memory below 0.2 turns the system red LEDs on, so 0.15 sets them and 0.2
                // clears them. They reach the device only while UseMemoryFree is set.
                this.systemRedLEDs = this.memoryFree < 0.2;
                this.SendUpdate();
            }
        }

        public double CPUActivity
        {
            get
            {
                return this.cpuActivity;
            }
            set
            {
                this.cpuActivity = value;
                // Higher activity gives a lower speed value, 127 * (1 - activity) truncated: 0.25
                // gives 95.25 and so 95, 0 gives 127, and 1 gives 0.
                this.systemPulseSpeed = (byte)(uint)(127 * (1 - this.cpuActivity));
                this.SendUpdate();
            }
        }

    }
}
