/*
 * Runs a background worker thread that finds USB serial devices matching the vendor and product
 * IDs in the query, opens the chosen or only match, and streams bytes read from it to the onBytes
 * callback while reporting progress through the status callback. Public calls such as Configure,
 * Connect, Disconnect, Restart and InstallDriver only change shared fields under the gate lock,
 * increment generation where the target changes, and signal wake. The worker snapshots generation
 * each loop and calls Current(version) after each slow step, so a stale attempt is abandoned and
 * the port reopened. Start must be called once before anything connects, and Dispose stops the
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading;
using IxriRia.SerialReader;

namespace IxriRia.DebugViewer
{
internal sealed class DebugSerialSession : IDisposable
{
    /// <summary>
    /// Both callbacks run on the worker thread.
    /// </summary>
    private readonly Action<DebugStatus> status;
    private readonly Action<byte[], int> onBytes;
    /// <summary>
    /// The three injected functions let the session run against a device list, port and installer
    /// other than the real WMI, SerialPort and driver installer.
    /// </summary>
    private readonly Func<List<DebugPort>> enumerate;
    private readonly Func<string, int, IDebugSerialPort> createPort;
    private readonly Func<DriverInstallResult> installDriver;
    private readonly object gate = new object();
    private readonly AutoResetEvent wake = new AutoResetEvent(false);
    private readonly ManualResetEvent stop = new ManualResetEvent(false);
    private Thread worker;
    private bool disposed, wantConnection = true;
    private string selectedPort;
    private int baud = 921600;
    /// <summary>
    /// generation increments on every change of target or intent; connectedGeneration equals it
    /// only while a port opened for that generation is live; the connection ids let a port's Error
    /// handler tell whether it still belongs to the current connection.
    /// </summary>
    private long generation, connectedGeneration = -1, nextConnectionId, currentConnectionId = -1;
    /// <summary>
    /// Set to the current generation by Restart and consumed by the worker, so a restart request
    /// lapses when the configuration changes first.
    /// </summary>
    private long restartGeneration = -1;
    /// <summary>
    /// driverAttempted is not cleared by Configure, Disconnect or Connect, so the automatic driver
    /// install happens at most once per session; later attempts need driverRequested from
    /// InstallDriver.
    /// </summary>
    private bool restarting, driverRequested, driverBusy, driverAttempted;
    private string driverMessage, pendingError;
    /// <summary>
    /// Cumulative across connections, so the count shown with a USB error keeps growing after
    /// reconnects.
    /// </summary>
    private int errorCount;
    private DebugStatus lastStatus;

    internal DebugSerialSession(Action<DebugStatus> status, Action<byte[], int> onBytes)
        : this(status, onBytes, EnumerateDevices, (port, speed) => new NativePort(port, speed),
            Ch340Driver.Install) { }

    internal DebugSerialSession(Action<DebugStatus> status, Action<byte[], int> onBytes,
        Func<List<DebugPort>> enumerate, Func<string, int, IDebugSerialPort> createPort,
        Func<DriverInstallResult> installDriver)
    {
        if (status == null || onBytes == null || enumerate == null || createPort == null || installDriver == null)
            throw new ArgumentNullException("Session callbacks must be supplied.");
        this.status = status; this.onBytes = onBytes; this.enumerate = enumerate;
        this.createPort = createPort; this.installDriver = installDriver;
    }
    internal void Start()
    {
        lock (gate)
        {
            if (disposed) throw new ObjectDisposedException("DebugSerialSession");
            // A second call is ignored, so only one worker ever reads the port.
            if (worker != null) return;
            worker = new Thread(Run) { IsBackground = true, Name = "IxriRia Debug USB" };
            worker.Start();
        }
    }
    internal void Configure(string portOrNull, int speed)
    {
        // For example " com3 " becomes "COM3"; blank or null means automatic selection.
        string normalized = string.IsNullOrWhiteSpace(portOrNull) ? null : portOrNull.Trim().ToUpperInvariant();
        // The pattern rejects "COM0" and zero-padded names such as "COM03".
        if (normalized != null && !Regex.IsMatch(normalized, @"^COM[1-9][0-9]*$")) throw new ArgumentException("Invalid COM port.");
        if (speed < 1200 || speed > 3000000) throw new ArgumentOutOfRangeException("speed");
        lock (gate)
        {
            if (disposed) return;
            // Returning before incrementing generation means repeating the same settings does not
            // drop a live connection.
            if (selectedPort == normalized && baud == speed) return;
            selectedPort = normalized; baud = speed; ++generation;
            // Clearing these prevents a pending restart or the connected state of the old port
            // from applying to the new target.
            connectedGeneration = -1; restartGeneration = -1;
            driverRequested = false;
        }
        wake.Set();
    }
    internal void Connect()
    {
        // generation only moves when connection was previously off, so calling Connect while
        // connected does not force a reconnect.
        lock (gate) if (disposed) return; else if (!wantConnection) { wantConnection = true; ++generation; }
        wake.Set();
    }
    internal void Disconnect()
    {
        lock (gate) { if (disposed) return; wantConnection = false; ++generation;
            connectedGeneration = -1; restartGeneration = -1; driverRequested = false; }
        wake.Set();
    }
    internal void Restart()
    {
        // A restart is accepted only while a port for the current generation is open and no
        // restart is already running; otherwise the call does nothing.
        lock (gate) { if (disposed || !wantConnection || connectedGeneration != generation || restarting) return; restartGeneration = generation; }
        wake.Set();
    }
    internal void InstallDriver()
    {
        lock (gate) { if (disposed || driverBusy) return; driverRequested = true; }
        wake.Set();
    }
    /// <summary>
    /// Only devices without a Config Manager error and with a COM name in their label are returned.
    /// </summary>
    internal static List<DebugPort> GetPorts() { return EnumerateDevices().FindAll(p => p.ErrorCode == 0 && p.Port != null); }
    private static List<DebugPort> EnumerateDevices()
    {
        const string query = @"SELECT Name, PNPDeviceID, ConfigManagerErrorCode, Present FROM Win32_PnPEntity WHERE PNPDeviceID LIKE 'USB%VID_1A86&PID_7523%'";
        var result = new List<DebugPort>();
        using (var searcher = new ManagementObjectSearcher(query))
        using (var devices = searcher.Get())
            foreach (ManagementObject device in devices)
                using (device)
                {
                    string identity = Convert.ToString(device["PNPDeviceID"]);
                    // The WQL LIKE can match more loosely, so the identity is rechecked to start
                    // with exactly this vendor and product pair followed by & or a backslash.
                    if (!Regex.IsMatch(identity, @"^USB\\VID_1A86&PID_7523(?:&|\\)", RegexOptions.IgnoreCase)) continue;
                    // A missing error code becomes -1, which later counts as an error and blocks
                    // opening.
                    int code = device["ConfigManagerErrorCode"] == null ? -1 : Convert.ToInt32(device["ConfigManagerErrorCode"]);
                    // Devices with error code 45 or marked not present are left out.
                    if (code == 45 || (device["Present"] != null && !Convert.ToBoolean(device["Present"]))) continue;
                    string label = Convert.ToString(device["Name"]);
                    Match match = Regex.Match(label, @"\((COM[1-9][0-9]*)\)", RegexOptions.IgnoreCase);
                    string port = match.Success ? match.Groups[1].Value.ToUpperInvariant() : null;
                    // Duplicate identities are kept only once, first one wins.
                    if (result.Exists(p => string.Equals(p.Identity, identity, StringComparison.OrdinalIgnoreCase))) continue;
                    result.Add(new DebugPort { Port = port, Label = label, Identity = identity, ErrorCode = code });
                }
        // Ordinal comparison sorts "COM10" before "COM9" because '1' is less than '9', and a
        // device with no port name sorts before named ones.
        result.Sort((a, b) => string.Compare(a.Port, b.Port, StringComparison.OrdinalIgnoreCase));
        return result;
    }
    /// <summary>
    /// Every slow step of the worker is followed by this check so that a Configure, Disconnect or
    /// Dispose made meanwhile abandons the attempt.
    /// </summary>
    private bool Current(long version) { lock (gate) return !disposed && wantConnection && generation == version; }
    private void Publish(string message, string port, bool connected, bool canInstall, bool boundary = false)
    {
        var value = new DebugStatus(message, port, connected, canInstall, boundary);
        // Repeated identical statuses are dropped so the 1-second retry loop does not flood the
        // UI; boundary statuses are always emitted.
        if (!boundary && lastStatus != null && lastStatus.Message == message && lastStatus.Port == port
            && lastStatus.Connected == connected && lastStatus.CanInstallDriver == canInstall) return;
        lastStatus = value;
        // A throwing status callback is ignored so it cannot kill the worker.
        try { status(value); } catch { }
    }
    /// <summary>
    /// Sleeps for the backoff period but returns early when Dispose sets stop or any public call
    /// sets wake, so user changes take effect immediately.
    /// </summary>
    private void Pause(int milliseconds) { WaitHandle.WaitAny(new WaitHandle[] { stop, wake }, milliseconds); }
    private void Run()
    {
        IDebugSerialPort port = null; string openedPort = null; long openedGeneration = -1;
        // The same buffer is reused on every read, so onBytes must consume the first count bytes
        // before returning.
        byte[] buffer = new byte[4096];
        try
        {
            while (!stop.WaitOne(0))
            {
                long version; string selection; int speed; bool want;
                lock (gate) { version = generation; selection = selectedPort; speed = baud; want = wantConnection; }
                // Any change of generation, including a new port or baud rate, closes the open
                // port so the next pass reopens with the new settings.
                if (port != null && (!want || openedGeneration != version))
                {
                    ClosePort(port); port = null; openedPort = null;
                    lock (gate){ connectedGeneration=-1; pendingError=null; restartGeneration=-1;}
                }
                if (!want) { Publish("Disconnected", selection, false, false); Pause(1000); continue; }
                if (port == null)
                {
                    openedPort = null;
                    try
                    {
                        List<DebugPort> devices = enumerate(); if (!Current(version)) continue;
                        DebugPort candidate = null;
                        if (selection == null)
                        {
                            // Automatic selection only opens a device when exactly one is present;
                            // with zero or several it asks the user and retries.
                            if (devices.Count == 1) candidate = devices[0];
                            else Publish(devices.Count == 0 ? "Connect IxriRia via USB" : "Select a COM port: multiple CH340 devices are connected.", null, false, false);
                        }
                        else candidate = devices.Find(p => string.Equals(p.Port, selection, StringComparison.OrdinalIgnoreCase));
                        if (candidate == null)
                        {
                            if (selection != null) Publish(selection + ": CH340 is not connected", selection, false, false);
                            Pause(1000); continue;
                        }
                        // Error code 28 is sent to the driver install path instead of being
                        // reported as a plain device error.
                        if (candidate.ErrorCode == 28)
                        {
                            HandleDriver(version, selection); Pause(1000); continue;
                        }
                        if (candidate.ErrorCode != 0 || candidate.Port == null)
                        {
                            Publish(
                                candidate.ErrorCode == 0
                                    ? "Windows has not assigned a CH340 COM port yet."
                                    : "CH340 error: " + candidate.ErrorCode + ". Reconnect the USB cable.",
                                candidate.Port,
                                false, false);
                            Pause(1000); continue;
                        }
                        if (!Current(version)) continue;
                        // Reaching an openable device clears any outstanding driver request.
                        openedPort = candidate.Port; lock (gate) driverRequested = false;
                        Publish("Connecting to " + openedPort + "…", openedPort, false, false);
                        port = createPort(openedPort, speed); openedGeneration = version;
                        // Each opened port gets a fresh id so Error events from an earlier, closed
                        // port are discarded by the handler below.
                        long openedConnectionId; lock (gate){openedConnectionId = ++nextConnectionId; currentConnectionId = openedConnectionId; pendingError = null; }
                        // The handler runs on whatever thread the port raises errors on, so it
                        // only records the message and count under the lock for the worker to
                        // publish.
                        port.Error += message => { lock(gate){ if(disposed||!wantConnection||currentConnectionId!=openedConnectionId||generation!=version) return; pendingError = message; ++errorCount; } };
                        if (!Current(version)) { ClosePort(port); port = null; continue; }
                        port.Open(); if (!Current(version)) { ClosePort(port); port = null; continue; }
                        lock (gate)
                        {
                            // connectedGeneration is set only if the target is still unchanged,
                            // which is what lets Restart accept requests for this port.
                            if(generation!=version||!wantConnection||disposed){connectedGeneration=-1;}else{connectedGeneration=version;restartGeneration=-1;}
                        }
                        if(!Current(version)){ClosePort(port);port=null;continue;}
                        Publish(openedPort + " · " + speed + " baud · connected", openedPort, true, false, true);
                    }
                    catch (Exception error)
                    {
                        // A port that failed to open is closed so the next attempt can create a
                        // new one.
                        if (port != null) { ClosePort(port); port = null; }
                        lock(gate){connectedGeneration=-1;restartGeneration=-1;}
                        // UnauthorizedAccessException is reported as the port being held by
                        // another program; other failures show their shortened message.
                        if (Current(version))
                            Publish(error is UnauthorizedAccessException ? (openedPort ?? selection ?? "COM port") + " is busy. Close the other serial monitor." : "Could not connect to USB: " + ShortError(error),
                                openedPort ?? selection, false, false);
                        Pause(1000);
                        continue;
                    }
                }
                if (!Current(version)) continue;
                try
                {
                    bool restartNow;
                    // The request is claimed and cleared in one locked step, and restarting blocks
                    // further Restart calls until the finally below clears it.
                    lock(gate){ restartNow=!disposed&&wantConnection&&generation==version&&connectedGeneration==version&&restartGeneration==version; if(restartNow){restarting=true;restartGeneration=-1;} }
                    if(restartNow)
                    {
                        try
                        {
                            lock(gate)
                            {
                                if(!disposed&&wantConnection&&generation==version)
                                {
                                    // Publish runs inside the lock here, so a status callback that
                                    // calls back into the session does so on the same thread and
                                    // re-enters the lock without blocking.
                                    Publish("Restarting IxriRia…",openedPort,true,false,true);
                                    if(!Current(version)) continue;
                                    port.DtrEnable=false;
                                    port.RtsEnable=true;
                                    port.DtrEnable=false;
                                }
                            }
                            Stopwatch timer=Stopwatch.StartNew();
                            // Holds RTS high for about 100 ms, polling in steps of up to 10 ms so
                            // a configuration change or Dispose cuts the pulse short.
                            while(Current(version)){int remain=100-(int)timer.ElapsedMilliseconds;if(remain<=0||stop.WaitOne(Math.Min(10,remain)))break;}
                        }
                        finally
                        { try{port.RtsEnable=false;} finally { try{port.DtrEnable=false;} finally { lock(gate){restarting=false;restartGeneration=-1;} } } }
                        if(Current(version)) Publish("IxriRia restarted · " + openedPort,openedPort,true,false,false);
                    }
                    if(!Current(version)) continue;
                    // Takes and clears the pending error, so each recorded error is shown once,
                    // for example "USB: UART framing error; check the baud rate (3)".
                    string publishedError; int publishedCount; lock(gate){publishedError=pendingError;pendingError=null;publishedCount=errorCount;}
                    if(publishedError!=null) Publish("USB: " + publishedError + " (" + publishedCount + ")",openedPort,true,false,false);
                    int count = 0;
                    try { count = port.Read(buffer, 0, buffer.Length); }
                    catch (TimeoutException) { continue; }
                    if (count > 0 && Current(version))
                        try { onBytes(buffer, count); } catch (Exception error) { Publish("Could not process the log: " + ShortError(error), openedPort, true, false); }
                }
                catch (Exception error)
                {
                    // Any other failure during restart or read is treated as a lost connection;
                    // the port is closed and reopened after a 750 ms pause.
                    ClosePort(port); port = null;
                    lock(gate){connectedGeneration=-1;restartGeneration=-1;restarting=false;pendingError=null;}
                    if (Current(version)) Publish("USB connection lost: " + ShortError(error), openedPort, false, false);
                    Pause(750);
                }
            }
        }
        finally { if (port != null) ClosePort(port); lock(gate){connectedGeneration=-1;restarting=false;restartGeneration=-1;} }
    }
    private void HandleDriver(long version, string selection)
    {
        bool attempt;
        lock(gate)
        {
            if(disposed||!wantConnection||version!=generation){return;}
            // The first driver-needed event installs automatically; after that, installs happen
            // only when the user called InstallDriver, e.g. after a cancelled prompt.
            attempt = !driverAttempted || driverRequested;
            driverRequested = false;
            if(attempt){driverAttempted=true;driverBusy=true;}
        }
        // Without an attempt, the last install result stays on screen with the install option
        // enabled.
        if(!attempt){Publish(driverMessage??"The CH340 driver is required. Click \"CH340 driver\".",selection,false,true);return;}
        Publish("Installing CH340… Approve the Windows UAC prompt.",selection,false,false);
        DriverInstallResult result=DriverInstallResult.Failed;
        // Status stays Failed if the target changed before the install starts; driverBusy is
        // cleared in finally so InstallDriver accepts requests again even after an exception.
        try{if(Current(version))result=installDriver();}
        finally{lock(gate){driverBusy=false;driverRequested=false;}}
        driverMessage=result==DriverInstallResult.Success || result==DriverInstallResult.NotNeeded
            ? "Waiting for the CH340 COM port…"
            : result==DriverInstallResult.ExistingDevice ? "Disconnect other CH340 / CH341 devices before installing the driver."
            : result==DriverInstallResult.Cancelled ? "Installation cancelled. Click \"CH340 driver\" to retry."
            : result==DriverInstallResult.RebootRequired ? "Restart Windows to finish installing the driver."
            : result==DriverInstallResult.Unsupported ? "Automatic driver installation requires Windows 10 / 11."
            : "Could not install the CH340 driver. Click \"CH340 driver\" to retry.";
        if(Current(version))Publish(driverMessage,selection,false,true);
    }
    private static string ShortError(Exception error)
    {
        // Line breaks are flattened and the text cut to 200 characters so an error fits on a
        // single status line.
        string text = error.Message.Replace('\r', ' ').Replace('\n', ' ');
        return text.Length > 200 ? text.Substring(0, 200) : text;
    }
    /// <summary>
    /// Clearing currentConnectionId first makes late Error events from this port be ignored;
    /// exceptions from disposing are swallowed so cleanup continues.
    /// </summary>
    private void ClosePort(IDebugSerialPort port) { lock(gate){currentConnectionId=-1;connectedGeneration=-1;pendingError=null;} try { port.Dispose(); } catch { } }
    public void Dispose()
    {
        // Incrementing generation makes every Current check in the worker fail, so any in-progress
        // step stops.
        lock (gate) { if (disposed) return; disposed = true; wantConnection = false; ++generation;
            restartGeneration=-1; driverRequested=false; connectedGeneration=-1; }
        // The join is bounded to 400 ms and skipped when Dispose is called from the worker itself,
        // for example inside a callback, because that thread cannot finish while it waits on
        // itself.
        stop.Set(); wake.Set(); if (worker != null && worker != Thread.CurrentThread) worker.Join(400);
    }
    private sealed class NativePort : IDebugSerialPort
    {
        private readonly SerialPort port;
        /// <summary>
        /// ErrorReceived fires on a thread-pool thread; a field-like event's add and remove are
        /// thread-safe.
        /// </summary>
        public event Action<string> Error;
        internal NativePort(string name, int speed)
        {
            // The port is 8 data bits, no parity, one stop bit.
            port = new SerialPort(name, speed, Parity.None, 8, StopBits.One);
            // Handshake is off and DTR and RTS start low, so opening the port does not drive the
            // control lines the restart sequence uses.
            port.Handshake = Handshake.None; port.DtrEnable = false; port.RtsEnable = false;
            // The 100 ms timeout sets how often the worker's Read returns when the device is
            // silent; the driver buffer is 65536 bytes.
            port.ReadTimeout = 100; port.ReadBufferSize = 1 << 16;
            port.ErrorReceived += OnError;
        }
        public bool DtrEnable { set { port.DtrEnable = value; } }
        public bool RtsEnable { set { port.RtsEnable = value; } }
        public void Open() { port.Open(); }
        public int Read(byte[] buffer, int offset, int count) { return port.Read(buffer, offset, count); }
        private void OnError(object sender, SerialErrorReceivedEventArgs args)
        {
            string message;
            switch (args.EventType)
            {
                case SerialError.RXOver: message = "receive buffer overflow; log data may have been lost"; break;
                case SerialError.Overrun: message = "UART hardware overrun; log data may have been lost"; break;
                case SerialError.RXParity: message = "UART parity error"; break;
                case SerialError.Frame: message = "UART framing error; check the baud rate"; break;
                // Other error types are reported by their enum name.
                default: message = args.EventType.ToString(); break;
            }
            // The delegate is copied to a local first so a concurrent unsubscribe cannot null it
            // between the check and the call.
            var callback = Error; if (callback != null) callback(message);
        }
        /// <summary>
        /// Unsubscribing before disposing stops error events from arriving during or after
        /// disposal.
        /// </summary>
        public void Dispose() { port.ErrorReceived -= OnError; port.Dispose(); }
    }
}
}
