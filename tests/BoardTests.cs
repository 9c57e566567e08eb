/*
 * Drives a DebugSerialSession end to end against the board script, run in a fresh temporary
 * folder. The session's status messages and the LogDecoder's lines are collected under locks from
 * its callbacks, and a polling helper waits for a given status plus a line count. The test checks
 * that connecting replays boot.log with colour escapes stripped and the expected levels, and that
 * Restart yields its status and exactly one more copy of the log. In finally, the current
 * directory is restored, the board is killed and the folder removed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace IxriRia.DebugViewer.Tests {
    // Runs the board stand-in (stubs/board) and needs stubs/uart/uart.so preloaded, as the README's
    // test command does.
    public class BoardTests {
        [Fact]
        public void LiveLogAndRestartThroughTheBoardStandIn() {
            string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var board = Process.Start(new ProcessStartInfo("bash", "\"" + root + "/stubs/board/board.sh\"") { WorkingDirectory = folder, UseShellExecute = false });
            string previous = Environment.CurrentDirectory;
            var statuses = new List<string>();
            var lines = new List<LogLine>();
            var decoder = new LogDecoder(line => { lock (lines) lines.Add(line); });
            DebugSerialSession session = null;
            try {
                // Waits up to 5 s (100 × 50 ms) for the board to create COM3; if it never appears
                // the test carries on and fails on the connect status.
                for (int i = 0; i < 100 && !File.Exists(Path.Combine(folder, "COM3")); i++) Thread.Sleep(50);
                Environment.CurrentDirectory = folder;
                session = new DebugSerialSession(s => { lock (statuses) statuses.Add(s.Message); }, (bytes, count) => decoder.Feed(bytes, count));
                session.Start();
                string[] log = File.ReadAllLines(Path.Combine(root, "stubs/board/boot.log"));
                // Polls up to 500 × 10 ms = 5 s; with the eight-line boot.log, copies 2 needs at
                // least 16 lines. Both locks are held for one consistent read; each callback takes
                // only one of them, so no lock cycle can form.
                Func<string, int, bool> reached = (status, copies) => {
                    for (int i = 0; i < 500; i++) {
                        lock (statuses) lock (lines)
                            if (statuses.Contains(status) && lines.Count >= copies * log.Length) return true;
                        Thread.Sleep(10);
                    }
                    return false;
                };
                Assert.True(reached("COM3 · 921600 baud · connected", 1));
                lock (lines) {
                    // The expected text is boot.log with ANSI colour sequences (ESC [ digits and
                    // semicolons m) removed, as the decoder drops them.
                    Assert.Equal(Array.ConvertAll(log, l => Regex.Replace(l, "\x1b\\[[0-9;]*m", "")), lines.ConvertAll(l => l.Text));
                    // One level per line in order: the first two lines have none ('\0') and the
                    // rest are I, I, I, W, E, I, which also pins the count at eight lines.
                    Assert.Equal("\0\0IIIWEI", string.Concat(lines.ConvertAll(l => l.Level)));
                }
                session.Restart();
                Assert.True(reached("IxriRia restarted · COM3", 2));
                // Equality, not at least: after the restart the log must appear exactly twice.
                lock (lines) Assert.Equal(2 * log.Length, lines.Count);
            } finally {
                if (session != null) session.Dispose();
                Environment.CurrentDirectory = previous;
                // The board runs under bash, so it is stopped by process id through the kill
                // command, and the folder is deleted only after waiting up to 5 s for it to exit.
                Process.Start("kill", board.Id.ToString()).WaitForExit();
                board.WaitForExit(5000);
                Directory.Delete(folder, true);
            }
        }
    }
}
