/*
 * Entry point that fixes both default cultures to en-US. It then either runs the CH340 helper and
 * returns its exit code, or starts the debug window. With no arguments it runs normally;
 * "--preview <path>" opens preview mode, and anything else is rejected. A separate named mutex per
 * mode allows one normal and one preview instance at a time.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using IxriRia.SerialReader;

namespace IxriRia.DebugViewer {
    internal static class Program {
        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [STAThread]
        private static void Main(string[] args) {
            CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.GetCultureInfo("en-US");
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.GetCultureInfo("en-US");

            if (args.Length == 1 && args[0] == "--install-ch340") {
                Environment.ExitCode = Ch340Driver.RunElevatedHelper();
                return;
            }
            // If user32 lacks this export, the exception is swallowed and startup continues
            // without it.
            try {
                SetProcessDPIAware();
            }
            catch (EntryPointNotFoundException) {
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // The preview path is made absolute against the current directory.
            string preview = args.Length == 2 && args[0] == "--preview" ? Path.GetFullPath(args[1]) : null;
            if (args.Length != 0 && preview == null) {
                MessageBox.Show("Unknown command-line arguments.", "IxriRia Debug");
                return;
            }
            bool created;
            // The mutex stays owned until Application.Run returns and the using block disposes it.
            using (new Mutex(true, preview == null ? "Local\\IxriRiaDebug" : "Local\\IxriRiaDebugPreview", out created)) {
                if (!created) {
                    MessageBox.Show("IxriRia Debug is already running.", "IxriRia Debug");
                    return;
                }
                Application.Run(new DebugWindow(preview));
            }
        }
    }
}
