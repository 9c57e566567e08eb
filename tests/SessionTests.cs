using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using IxriRia.SerialReader;
using Xunit;

namespace IxriRia.DebugViewer.Tests {
    public sealed class SessionTests : IDisposable {
        /// <summary>
        /// Never delivers data: each Read sleeps 10 ms and throws TimeoutException, except the one
        /// read after ReadFailure is set, which throws that exception. DTR and RTS writes are
        /// logged in order.
        /// </summary>
        sealed class FakePort : IDebugSerialPort {
            internal readonly List<string> Lines = new List<string>();
            internal Exception ReadFailure;
            /// <summary>
            /// Subscriptions are dropped and the event is never raised.
            /// </summary>
            public event Action<string> Error { add { } remove { } }
            public void Open() { }
            public int Read(byte[] buffer, int offset, int count) {
                Thread.Sleep(10);
                // Read and cleared so the failure is thrown once, and the reopened connection sees
                // only timeouts again.
                Exception failure = ReadFailure;
                ReadFailure = null;
                if (failure != null) throw failure;
                throw new TimeoutException();
            }
            public bool DtrEnable { set { lock (Lines) Lines.Add("DTR " + value); } }
            public bool RtsEnable { set { lock (Lines) Lines.Add("RTS " + value); } }
            public void Dispose() { }
        }

        readonly List<string> statuses = new List<string>();
        readonly List<string> opened = new List<string>();
        readonly Queue<DriverInstallResult> results = new Queue<DriverInstallResult>();
        /// <summary>
        /// Tests add to it before Start and later swap in a whole new list while the session runs;
        /// the lister copies whichever list is current.
        /// </summary>
        List<DebugPort> devices = new List<DebugPort>();
        /// <summary>
        /// Holds the FakePort most recently made by the factory, so after a reconnect it is the new
        /// one.
        /// </summary>
        FakePort port;
        int installs;
        readonly DebugSerialSession session;

        /// <summary>
        /// A new session per test, disposed by Dispose after each one.
        /// </summary>
        public SessionTests() {
            session = new DebugSerialSession(s => { lock (statuses) statuses.Add(s.Message); }, (b, n) => { },
                () => new List<DebugPort>(devices),
                (name, speed) => { lock (opened) opened.Add(name + " " + speed); return port = new FakePort(); },
                () => { Interlocked.Increment(ref installs); lock (results) return results.Dequeue(); });
        }
        public void Dispose() { session.Dispose(); }

        /// <summary>
        /// Error code defaults to 0; a null port gives a device with no COM name, like a CH340
        /// without its driver.
        /// </summary>
        static DebugPort Device(string port, int code = 0) {
            return new DebugPort { Port = port, Label = "USB-SERIAL CH340 (" + port + ")", Identity = "USB\\" + port, ErrorCode = code };
        }
        /// <summary>
        /// Polls 500 × 10 ms = 5 s. On a match it clears every collected status, so a duplicate
        /// from earlier cannot satisfy a later wait. On timeout, the final Assert.Contains fails
        /// and shows what arrived.
        /// </summary>
        void WaitFor(string message) {
            for (int i = 0; i < 500; i++) {
                lock (statuses) if (statuses.Contains(message)) { statuses.Clear(); return; }
                Thread.Sleep(10);
            }
            lock (statuses) Assert.Contains(message, statuses);
        }

        [Fact]
        public void ConfigureNormalisesAndRefuses() {
            devices.Add(Device("COM3"));
            // " com3 " is trimmed and upper-cased, so the factory records "COM3 115200".
            session.Configure(" com3 ", 115200);
            session.Start();
            WaitFor("COM3 · 115200 baud · connected");
            Assert.Equal(new[] { "COM3 115200" }, opened);
            // COM0 and LPT1 are refused as names. Speeds 1199 and 3000001 are refused even with a
            // null port, which otherwise means auto-select.
            Assert.Throws<ArgumentException>(() => session.Configure("COM0", 115200));
            Assert.Throws<ArgumentException>(() => session.Configure("LPT1", 115200));
            Assert.Throws<ArgumentOutOfRangeException>(() => session.Configure(null, 1199));
            Assert.Throws<ArgumentOutOfRangeException>(() => session.Configure(null, 3000001));
        }

        [Fact]
        public void AutoSelectNeedsExactlyOneDevice() {
            // No devices gives the connect prompt, and two devices make auto-select refuse. Asking
            // for COM3 while only COM4 and COM5 exist reports it missing. With one device and a
            // null port, COM4 is picked at 921600.
            session.Start();
            WaitFor("Connect IxriRia via USB");
            devices = new List<DebugPort> { Device("COM4"), Device("COM5") };
            WaitFor("Select a COM port: multiple CH340 devices are connected.");
            session.Configure("COM3", 921600);
            WaitFor("COM3: CH340 is not connected");
            devices = new List<DebugPort> { Device("COM4") };
            session.Configure(null, 921600);
            WaitFor("COM4 · 921600 baud · connected");
        }

        [Fact]
        public void MissingDriverInstallsOnceThenOnRequest() {
            // One device with error code 28 and no port. Keys and pairs come from the same
            // unchanged dictionary, so the results are queued in the order their messages are
            // awaited.
            devices.Add(Device(null, 28));
            var messages = new Dictionary<DriverInstallResult, string> {
                { DriverInstallResult.Unsupported, "Automatic driver installation requires Windows 10 / 11." },
                { DriverInstallResult.Success, "Waiting for the CH340 COM port…" },
                { DriverInstallResult.NotNeeded, "Waiting for the CH340 COM port…" },
                { DriverInstallResult.ExistingDevice, "Disconnect other CH340 / CH341 devices before installing the driver." },
                { DriverInstallResult.Cancelled, "Installation cancelled. Click \"CH340 driver\" to retry." },
                { DriverInstallResult.RebootRequired, "Restart Windows to finish installing the driver." },
                { DriverInstallResult.Failed, "Could not install the CH340 driver. Click \"CH340 driver\" to retry." },
            };
            foreach (var result in messages.Keys) results.Enqueue(result);
            session.Start();
            bool first = true;
            foreach (var pair in messages) {
                // The first install happens without a request when the session meets the
                // driverless device; every later one comes only through InstallDriver.
                if (!first) session.InstallDriver();
                WaitFor(pair.Value);
                // The 2.5 s pause gives the session time to install again on its own; the final
                // count shows it did not, since any extra call would consume a result.
                if (first) Thread.Sleep(2500);
                first = false;
            }
            // Seven results, seven installs: one automatic, six requested.
            Assert.Equal(messages.Count, installs);
        }

        [Fact]
        public void RestartPulsesRtsWithDtrLow() {
            devices.Add(Device("COM3"));
            session.Start();
            WaitFor("COM3 · 921600 baud · connected");
            session.Restart();
            WaitFor("IxriRia restarted · COM3");
            // DTR stays low throughout while RTS goes high then low. The list holds every pin
            // write since the port was made, so writes made on opening count too.
            Assert.Equal(new[] { "DTR False", "RTS True", "DTR False", "RTS False", "DTR False" }, port.Lines);
        }

        [Fact]
        public void ReadFailureReportsAndReconnects() {
            devices.Add(Device("COM3"));
            session.Start();
            WaitFor("COM3 · 921600 baud · connected");
            // The next Read throws this, the session reports its message and reopens, so the
            // factory is called a second time.
            port.ReadFailure = new IOException("cable pulled");
            WaitFor("USB connection lost: cable pulled");
            WaitFor("COM3 · 921600 baud · connected");
            Assert.Equal(2, opened.Count);
        }
    }

    public class PortListTests {
        [Fact]
        public void GetPortsListsWorkingCh340sByPort() {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // Of these rows, only COM7 and com3 qualify. Both have the 1A86/7523 id (com3's with
            // an MI_00 suffix) and error code 0, and they are present or have an empty Present.
            // Rows with code 28, 45 or an empty code, with Present False, with no COM name, with
            // PID 75231, with another vendor, or the lower-case copy of COM7's id are left out.
            File.WriteAllLines(Path.Combine(folder, "Win32_PnPEntity.txt"), new[] {
                "Name\tPNPDeviceID\tConfigManagerErrorCode\tPresent",
                "USB-SERIAL CH340 (COM7)\tUSB\\VID_1A86&PID_7523\\A\t0\tTrue",
                "USB-SERIAL CH340 (com3)\tUSB\\VID_1A86&PID_7523&MI_00\\B\t0\t",
                "USB-SERIAL CH340 (COM4)\tUSB\\VID_1A86&PID_7523\\C\t28\tTrue",
                "USB-SERIAL CH340 (COM10)\tUSB\\VID_1A86&PID_7523\\D\t\tTrue",
                "USB-SERIAL CH340\tUSB\\VID_1A86&PID_7523\\E\t0\tTrue",
                "USB-SERIAL CH340 (COM5)\tUSB\\VID_1A86&PID_7523\\F\t0\tFalse",
                "USB-SERIAL CH340 (COM6)\tUSB\\VID_1A86&PID_7523\\G\t45\tTrue",
                "USB-SERIAL CH340 (COM8)\tUSB\\VID_1A86&PID_75231\\H\t0\tTrue",
                "USB-SERIAL CH340 (COM9)\tusb\\vid_1a86&pid_7523\\a\t0\tTrue",
                "FTDI (COM2)\tUSB\\VID_0403&PID_6001\\I\t0\tTrue",
            });
            string previous = Environment.CurrentDirectory;
            Environment.CurrentDirectory = folder;
            try {
                var ports = DebugSerialSession.GetPorts();
                // Ordered by port, with the name upper-cased, while ToString keeps the label
                // exactly as listed.
                Assert.Equal(new[] { "COM3", "COM7" }, ports.ConvertAll(p => p.Port));
                Assert.Equal("USB-SERIAL CH340 (com3)", ports[0].ToString());
            } finally {
                Environment.CurrentDirectory = previous;
                Directory.Delete(folder, true);
            }
        }
    }

    public class Ch340DriverTests {
        /// <summary>
        /// The arguments alternate a device id string and an error code int.
        /// </summary>
        static DriverInstallResult Evaluate(params object[] pairs) {
            var devices = new List<KeyValuePair<string, int>>();
            for (int i = 0; i < pairs.Length; i += 2) devices.Add(new KeyValuePair<string, int>((string)pairs[i], (int)pairs[i + 1]));
            return Ch340Driver.EvaluateDevices(devices);
        }

        [Fact]
        public void EvaluateDevicesNeedsOneDriverlessCh340() {
            const string ch340 = @"USB\VID_1A86&PID_7523\5&1A86&0&3";
            // The error-28 CH340 is enough alone; another CH340 with code 45 does not block it.
            Assert.Equal(DriverInstallResult.Success, Evaluate(ch340, 28));
            Assert.Equal(DriverInstallResult.Success, Evaluate(ch340, 28, @"USB\VID_1A86&PID_7523\OLD", 45));
            // Nothing to install when the CH340 already works (code 0) or when the only id has PID
            // 75231.
            Assert.Equal(DriverInstallResult.NotNeeded, Evaluate(ch340, 0));
            Assert.Equal(DriverInstallResult.NotNeeded, Evaluate(@"USB\VID_1A86&PID_75231\X", 28));
            // A second working CH340, or another device with a different vendor and product id
            // that is also counted, blocks the install.
            Assert.Equal(DriverInstallResult.ExistingDevice, Evaluate(ch340, 28, @"USB\VID_1A86&PID_7523\OTHER", 0));
            Assert.Equal(DriverInstallResult.ExistingDevice, Evaluate(ch340, 28, @"USB\VID_4348&PID_5523\Y", 28));
        }

        [Fact]
        public void DecodeExitCodeMapsUnknownToFailed() {
            // Every enum value decodes from its own integer; 2 and -1 give Failed.
            foreach (DriverInstallResult result in Enum.GetValues(typeof(DriverInstallResult)))
                Assert.Equal(result, Ch340Driver.DecodeExitCode((int)result));
            Assert.Equal(DriverInstallResult.Failed, Ch340Driver.DecodeExitCode(2));
            Assert.Equal(DriverInstallResult.Failed, Ch340Driver.DecodeExitCode(-1));
        }
    }
}
