/*
 * Holds two plain data records for a debug connection: a port entry whose display text falls back
 * from label to port name to a fixed default, and an immutable status message with its port and
 * connection flags.
 */
using System;
namespace IxriRia.DebugViewer {
    internal sealed class DebugPort {
        internal String Port;
        internal String Label;
        internal String Identity;
        internal int ErrorCode;
        public override String ToString() {
            // The null-coalescing chain means ToString never returns null.
            return Label ?? Port ?? "CH340";
        }
    }
    internal sealed class DebugStatus {
        internal readonly String Message;
        internal readonly String Port;
        internal readonly bool Connected;
        internal readonly bool CanInstallDriver;
        internal readonly bool StreamBoundary;
        internal DebugStatus(String message, String port, bool connected,
            bool canInstallDriver, bool streamBoundary=false) {
            Message=message;
            Port=port;
            Connected=connected;
            CanInstallDriver=canInstallDriver;
            StreamBoundary=streamBoundary;
        }
    }
}
