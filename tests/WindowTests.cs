/*
 * Exercises DebugWindow without showing it: private fields and methods are reached by reflection.
 * Feed passes UTF-8 bytes to the window's Feed and then runs Tick once, so new lines and filter
 * changes reach the visible list only through a tick. The tests cover filters, clearing, pausing,
 * copying selected lines and the font-size keys, and run the --preview screenshot in a child
 * process. Each test gets a new window, disposed after it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace IxriRia.DebugViewer.Tests {
    // Needs a display (Xvfb). A null preview never reaches OnShown here, so no USB is opened.
    public sealed class WindowTests : IDisposable {
        readonly DebugWindow window = new DebugWindow(null);
        public void Dispose() { window.Dispose(); }

        /// <summary>
        /// If a field is renamed, GetField returns null and the call throws NullReferenceException,
        /// so these names must follow DebugWindow's.
        /// </summary>
        T Get<T>(string name) {
            return (T)typeof(DebugWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window);
        }
        /// <summary>
        /// The parameter types pick the overload to invoke.
        /// </summary>
        void Call(string name, Type[] types, params object[] args) {
            typeof(DebugWindow).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance, null, types, null).Invoke(window, args);
        }
        /// <summary>
        /// Feed("") adds nothing and serves only to run a tick after a filter changes.
        /// </summary>
        void Feed(string text) {
            Call("Feed", new[] { typeof(byte[]) }, Encoding.UTF8.GetBytes(text));
            Call("Tick", new[] { typeof(object), typeof(EventArgs) }, null, EventArgs.Empty);
        }
        List<string> Shown() { return Get<List<StoredLine>>("visible").ConvertAll(l => l.Text); }
        const string Sample = "I (1) boot: one\r\nW (2) app: Two\r\nE (3) app: three\r\n";

        [Fact]
        public void FedLinesAreShown() {
            Feed(Sample);
            Assert.Equal(new[] { "I (1) boot: one", "W (2) app: Two", "E (3) app: three" }, Shown());
            // The list is virtual: its size follows the visible lines.
            Assert.Equal(3, Get<LogList>("log").VirtualListSize);
        }

        [Fact]
        public void LevelAndSearchFilters() {
            Feed(Sample);
            var level = Get<ComboBox>("level");
            // Index 1 keeps W and E, index 2 only E, and index 0 all levels. The search "tWO"
            // matches "Two" without regard to case.
            level.SelectedIndex = 1;
            Feed("");
            Assert.Equal(new[] { "W (2) app: Two", "E (3) app: three" }, Shown());
            level.SelectedIndex = 2;
            Feed("");
            Assert.Equal(new[] { "E (3) app: three" }, Shown());
            level.SelectedIndex = 0;
            Get<TextBox>("search").Text = "tWO";
            Feed("");
            Assert.Equal(new[] { "W (2) app: Two" }, Shown());
        }

        [Fact]
        public void ClearEmptiesTheView() {
            Feed(Sample);
            // PerformClick needs a shown form; the click handler is raised directly.
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(Get<Button>("clear"), new object[] { EventArgs.Empty });
            Assert.Empty(Shown());
            // After the clear only the new line shows.
            Feed("I (4) x: again\n");
            Assert.Equal(new[] { "I (4) x: again" }, Shown());
        }

        [Fact]
        public void PauseHoldsTheViewUntilUnchecked() {
            Feed(Sample);
            var pause = Get<CheckBox>("pause");
            // While paused, a tick does not change the visible lines and the counter says so.
            // Unchecking refreshes at once, with no tick, to 4 lines.
            pause.Checked = true;
            Feed("I (4) x: later\r\n");
            Assert.Equal(3, Shown().Count);
            Assert.StartsWith("View paused", Get<Label>("counter").Text);
            pause.Checked = false;
            Assert.Equal(4, Shown().Count);
        }

        [Fact]
        public void CopyLinesPutsTheSelectedLinesOnTheClipboard() {
            Feed(Sample);
            var log = Get<LogList>("log");
            // Mono's list view keeps no selection until its handle exists.
            _ = log.Handle;
            // Rows 0 and 2 are copied in index order, each followed by a newline.
            log.SelectedIndices.Add(0);
            log.SelectedIndices.Add(2);
            Call("CopyLines", Type.EmptyTypes);
            Assert.Equal("I (1) boot: one" + Environment.NewLine + "E (3) app: three" + Environment.NewLine, Clipboard.GetText());
        }

        [Fact]
        public void PreviewWritesAScreenshotOfTheWindow() {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
            // The built viewer has to sit next to the test assembly.
            string viewer = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "IxriRiaDebug.exe");
            // The built viewer runs under the Mono that runs the tests, in the same display.
            var process = Process.Start(new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName,
                "\"" + viewer + "\" --preview \"" + file + "\"") { UseShellExecute = false });
            try {
                Assert.True(process.WaitForExit(30000));
                Assert.Equal(0, process.ExitCode);
                // The screenshot must match the size of a newly made, unshown window, with the
                // process exiting with code 0 within 30 s.
                using (var image = new Bitmap(file)) Assert.Equal(window.Size, image.Size);
            } finally {
                if (!process.HasExited) process.Kill();
                File.Delete(file);
            }
        }

        [Fact]
        public void FontKeysStayWithinBounds() {
            var log = Get<LogList>("log");
            // Sends Ctrl+key through ProcessCmdKey with an empty Message and returns the list's
            // font size.
            Func<Keys, float> press = key => {
                var message = new Message();
                typeof(DebugWindow).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(window, new object[] { message, Keys.Control | key });
                return log.Font.Size;
            };
            // From the start, one Ctrl+= gives 14. After twenty Ctrl+NumPad+ presses the size
            // stops at 26, and twenty Ctrl+- presses stop it at 9. Plus keys and minus keys act
            // alike, and Ctrl+0 sets 13.
            Assert.Equal(14F, press(Keys.Oemplus));
            for (int i = 0; i < 20; i++) press(Keys.Add);
            Assert.Equal(26F, press(Keys.Oemplus));
            for (int i = 0; i < 20; i++) press(Keys.OemMinus);
            Assert.Equal(9F, press(Keys.Subtract));
            Assert.Equal(13F, press(Keys.D0));
        }
    }
}
