/*
 * Unit tests for LogDecoder and LogBuffer. The decoder tests collect lines through a callback that
 * appends to a list and check text, level and Terminated: colour escapes, overlong lines chunked
 * at MaximumLineLength, UTF-8 split across feeds, and how FlushPartial differs from Flush. The
 * buffer tests cover trimming by line and character limits, numbering across Clear, recording to a
 * file and a write failure reported once. Parallel runs are turned off for the whole assembly,
 * which matters to the tests that change the process's current directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxriRia.DebugViewer.Tests {
    /// <summary>
    /// xUnit makes a new instance for each test, so lines starts empty every time.
    /// </summary>
    public class LogDecoderTests {
        readonly List<LogLine> lines = new List<LogLine>();
        readonly LogDecoder decoder;
        public LogDecoderTests() { decoder = new LogDecoder(lines.Add); }
        /// <summary>
        /// Encodes the whole string as UTF-8 and feeds it in one call.
        /// </summary>
        void Feed(string text) { Feed(Encoding.UTF8.GetBytes(text)); }
        void Feed(params byte[] bytes) { decoder.Feed(bytes, bytes.Length); }

        [Fact]
        public void ColourEscapesAreDroppedAndLevelsFound() {
            // Both SGR sequences are dropped, CR LF ends a line without leaving '\r' in the text,
            // and a line with no level prefix gets '\0'.
            Feed("\x1b[0;32mI (29) boot: ESP-IDF\x1b[0m\r\nW (30) app: careful\r\nplain text\r\n");
            Assert.Equal(new[] { "I (29) boot: ESP-IDF", "W (30) app: careful", "plain text" }, lines.ConvertAll(l => l.Text));
            Assert.Equal(new[] { 'I', 'W', '\0' }, lines.ConvertAll(l => l.Level));
            Assert.All(lines, l => Assert.True(l.Terminated));
        }

        [Fact]
        public void OverlongLineComesInChunksWithTheFirstLevel() {
            // The text is MaximumLineLength + 9 characters long, so the first chunk is exactly
            // MaximumLineLength characters and unterminated, and the last 9 arrive when CR LF ends
            // the line.
            Feed("E (1) t: " + new string('x', LogDecoder.MaximumLineLength) + "\r\n");
            Assert.Equal(2, lines.Count);
            Assert.Equal(LogDecoder.MaximumLineLength, lines[0].Text.Length);
            Assert.False(lines[0].Terminated);
            Assert.Equal("E (1) t: ".Length, lines[1].Text.Length);
            Assert.True(lines[1].Terminated);
            // The second chunk is only x's with no prefix, yet it keeps the first chunk's 'E'.
            Assert.All(lines, l => Assert.Equal('E', l.Level));
        }

        [Fact]
        public void Utf8SequenceSplitAcrossFeeds() {
            // The bytes spell "I (1) x: " followed by 0xC3, the lead byte of the two-byte é. 0xA9
            // completes it in the next feed, so the decoder has to hold the lone lead byte. A bare
            // LF also ends the line.
            Feed(0x49, 0x20, 0x28, 0x31, 0x29, 0x20, 0x78, 0x3A, 0x20, 0xC3);
            Feed(0xA9, 0x0A);
            Assert.Equal("I (1) x: é", Assert.Single(lines).Text);
        }

        [Fact]
        public void FlushPartialKeepsTheLineFlushEndsIt() {
            // FlushPartial emits "first" as an unterminated line, and " part" continues that same
            // line, keeping level W.
            Feed("W (5) a: first");
            decoder.FlushPartial();
            Feed(" part\n");
            Assert.Equal(new[] { "W (5) a: first", " part" }, lines.ConvertAll(l => l.Text));
            Assert.Equal(new[] { false, true }, lines.ConvertAll(l => l.Terminated));
            Assert.Equal('W', lines[1].Level);
            lines.Clear();
            // This time the pending text ends in a lone 0xC3. Flush emits it as U+FFFD and ends
            // the line, so the following "\n" gives an empty line with no level.
            Feed(0x45, 0x20, 0x28, 0x32, 0x29, 0x20, 0x62, 0x3A, 0x20, 0xC3);
            decoder.Flush();
            Feed("\n");
            Assert.Equal("E (2) b: \uFFFD", lines[0].Text);
            Assert.False(lines[0].Terminated);
            Assert.Equal('E', lines[0].Level);
            Assert.Equal("", lines[1].Text);
            Assert.Equal('\0', lines[1].Level);
        }
    }

    public class LogBufferTests {
        /// <summary>
        /// Every helper line has level 'I'; only the termination varies.
        /// </summary>
        static LogLine Line(string text, bool terminated = true) { return new LogLine(text, 'I', terminated); }

        [Fact]
        public void TrimsByLinesAndCharactersKeepingOneLine() {
            // With a 2-line limit, adding a, b, c drops a. Numbers start at 1, so 2 and 3 remain
            // and Trimmed counts the one dropped line.
            var byLines = new LogBuffer(2, 1000);
            foreach (string text in new[] { "a", "b", "c" }) byLines.Add(Line(text));
            Assert.Equal(new long[] { 2, 3 }, Array.ConvertAll(byLines.Snapshot(), l => l.Number));
            Assert.Equal(1, byLines.Trimmed);
            // With a 10-character limit, 5 + 6 = 11 exceeds it, so "12345" goes. The 50-character
            // line alone exceeds the limit yet is kept, because one line always stays.
            var byCharacters = new LogBuffer(100, 10);
            byCharacters.Add(Line("12345"));
            byCharacters.Add(Line("123456"));
            Assert.Equal("123456", Assert.Single(byCharacters.Snapshot()).Text);
            byCharacters.Add(Line(new string('x', 50)));
            Assert.Equal(50, Assert.Single(byCharacters.Snapshot()).Text.Length);
        }

        [Fact]
        public void ClearKeepsTheNumbering() {
            // Numbers keep rising across Clear: a is 1 and b is 2, so c is 3. Clear also resets
            // Trimmed to 0, even though adding b had trimmed a.
            var buffer = new LogBuffer(1, 1000);
            buffer.Add(Line("a"));
            buffer.Add(Line("b"));
            buffer.Clear();
            Assert.Empty(buffer.Snapshot());
            Assert.Equal(0, buffer.Trimmed);
            buffer.Add(Line("c"));
            Assert.Equal(3, Assert.Single(buffer.Snapshot()).Number);
        }

        [Fact]
        public void RecordingWritesHistoryThenNewLines() {
            // StartRecording first writes the lines already held. The unterminated "two" and the
            // next " more" form one file line, so Terminated decides where newlines go. Lines
            // added after StopRecording are not written.
            string path = Path.GetTempFileName();
            var buffer = new LogBuffer();
            buffer.Add(Line("one"));
            buffer.Add(Line("two", false));
            buffer.StartRecording(path);
            Assert.Equal(path, buffer.RecordingPath);
            Assert.Throws<InvalidOperationException>(() => buffer.StartRecording(path));
            buffer.Add(Line(" more"));
            buffer.StopRecording();
            buffer.Add(Line("after"));
            Assert.Null(buffer.RecordingPath);
            string n = Environment.NewLine;
            Assert.Equal("one" + n + "two more" + n, File.ReadAllText(path));
            File.Delete(path);
        }

        [Fact]
        public void WriteFailureIsReportedOnce() {
            var buffer = new LogBuffer();
            // Every write to Linux's /dev/full fails for lack of space. The failed write stops
            // recording (RecordingPath becomes null) but keeps the line in the buffer, and it
            // leaves one error that TakeRecordingError hands out once and then clears.
            buffer.StartRecording("/dev/full");
            buffer.Add(Line(new string('x', 100000)));
            Assert.Null(buffer.RecordingPath);
            Assert.NotNull(buffer.TakeRecordingError());
            Assert.Null(buffer.TakeRecordingError());
            Assert.Single(buffer.Snapshot());
        }
    }
}
