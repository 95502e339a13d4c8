/*
 * Checks that FCLSerial loads its settings from fcl.cfg and keeps the default for a missing key.
 * It also checks that FCLSerial saves on finalization and on Dispose, and writes one byte per
 * change to a serial port. A last test checks that Form1 samples values in range. Saving is
 * checked by reading the settings back through a fresh instance.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using FluxCapacitorCPUMeterWFA;
using Xunit;

/// <summary>
/// Each test points ApplicationData (XDG_CONFIG_HOME under Mono) at a new temporary folder.
/// </summary>
public class FCLSerialTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own random folder.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    public FCLSerialTests()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
        Directory.CreateDirectory(Path.Combine(folder, "FluxCapacitorLink"));
    }

    private string ConfigFile
    {
        get { return Path.Combine(folder, "FluxCapacitorLink", "fcl.cfg"); }
    }

    [Fact]
    public void ReadsTheSettingsAndKeepsTheDefaultOfAMissingKey()
    {
        // The file holds one key and value per line. UseCPUActivity is left out, so it must keep
        // its default of true.
        File.WriteAllText(ConfigFile, "COMPort /dev/ttyUSB1\nUseMemoryFree False\nCustomPulseSpeed 20\nCustomRedLEDs True\n");
        using (FCLSerial fcl = new FCLSerial())
        {
            Assert.Equal("/dev/ttyUSB1", fcl.COMPort);
            Assert.Equal("/dev/ttyUSB1", fcl.PortName);
            Assert.True(fcl.UseCPUActivity);
            Assert.False(fcl.UseMemoryFree);
            Assert.Equal(20, fcl.CustomPulseSpeed);
            Assert.True(fcl.CustomRedLEDs);
        }
    }

    [Fact]
    public void SavesTheSettingsWhenFinalizedOrDisposed()
    {
        // Removing the folder checks that saving creates it again.
        Directory.Delete(Path.Combine(folder, "FluxCapacitorLink"));
        // Made on a thread of its own, so that no stack still points at it.
        Thread thread = new Thread(() => new FCLSerial { COMPort = "/dev/ttyS7", UseCPUActivity = false, CustomPulseSpeed = 99, CustomRedLEDs = true });
        thread.Start();
        thread.Join();
        // Collects the unreachable instance and waits for its finalizer, which must write the
        // file.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        using (FCLSerial fcl = new FCLSerial())
        {
            Assert.Equal("/dev/ttyS7", fcl.COMPort);
            Assert.False(fcl.UseCPUActivity);
            Assert.Equal(99, fcl.CustomPulseSpeed);
            Assert.True(fcl.CustomRedLEDs);
            // The value changes inside the using block, so only Dispose can have saved the 5 that
            // is read back below.
            fcl.CustomPulseSpeed = 5;
        }
        using (FCLSerial fcl = new FCLSerial())
        {
            Assert.Equal(5, fcl.CustomPulseSpeed);
        }
    }

    [Fact]
    public async Task SendsOneByteForEachChange()
    {
        string port = Path.Combine(folder, "com");
        // socat makes a pseudo-terminal, links it at port, and copies whatever is written to it to
        // its standard output, one way only.
        Process device = Process.Start(new ProcessStartInfo("socat", "-u pty,raw,echo=0,link=" + port + " STDOUT")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
        });
        try
        {
            // Polls every 50 ms until socat has made the link.
            while (!File.Exists(port))
            {
                Thread.Sleep(50);
            }
            File.WriteAllText(ConfigFile, "COMPort " + port + "\n");
            using (FCLSerial fcl = new FCLSerial())
            {
                fcl.Open();
                fcl.CPUActivity = 0.5;
                fcl.MemoryFree = 0.1;
                fcl.UseCPUActivity = false;
                fcl.CustomPulseSpeed = 200;
                fcl.UseMemoryFree = false;
                fcl.CustomRedLEDs = true;
                fcl.MemoryFree = 0.5;
            }
            byte[] received = new byte[7];
            for (int count = 0; count < received.Length;)
            {
                var read = device.StandardOutput.BaseStream.ReadAsync(received, count, received.Length - count);
                // Each read gets five seconds; if the delay finishes first, Assert.Same fails.
                Assert.Same(read, await Task.WhenAny(read, Task.Delay(5000)));
                count += await read;
            }
            // Each of the seven assignments yields one byte, in order. All but the first and fifth
            // byte carry the high bit 0x80.
            Assert.Equal(new byte[] { 63, 63 | 0x80, 64 | 0x80, 127 | 0x80, 127, 127 | 0x80, 127 | 0x80 }, received);
        }
        finally
        {
            // Kills socat even when an assertion fails.
            device.Kill();
        }
    }

    [Fact]
    public void MainWindowSamplesTheMachine()
    {
        using (Form1 form = new Form1())
        {
            form.Sample(null, EventArgs.Empty);
            Assert.InRange(form.Link.MemoryFree, 0.0001, 0.9999);
            Assert.InRange(form.Link.CPUActivity, 0.0, 1.0);
            // Form1 never disposes its link, so the test does it.
            form.Link.Dispose();
        }
    }
}
