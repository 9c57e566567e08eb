/*
 * Keeps a bounded, numbered history of decoded log lines and can mirror it to a text file. Add
 * stamps each line with the next sequence number, writes it to any open recording, queues it and
 * then evicts the oldest lines until both limits hold. StartRecording first copies the retained
 * history into the new file, and Add appends from then on. Every member touching shared state
 * takes the same gate lock, and a write failure ends recording and leaves a message for
 * TakeRecordingError.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
namespace IxriRia.DebugViewer {
    internal sealed class StoredLine {
        internal readonly long Number;
        internal readonly String Text;
        internal readonly char Level;
        internal readonly bool Terminated;
        internal StoredLine(long number, LogLine line) {
            Number=number;
            Text=line.Text;
            Level=line.Level;
            Terminated=line.Terminated;
        }
    }
    internal sealed class LogBuffer : IDisposable {
        readonly object gate=new object();
        readonly Queue<StoredLine> lines=
            new Queue<StoredLine>();
        readonly int maximumLines;
        readonly int maximumCharacters;
        readonly Stopwatch flushClock=
            Stopwatch.StartNew();
        /// <summary>
        /// Sequence number of the most recently added line; Clear leaves it untouched, so numbering
        /// keeps rising across clears.
        /// </summary>
        long nextNumber;
        long trimmed;
        int characters;
        StreamWriter recording;
        String recordingPath;
        String recordingError;
        bool disposed;
        internal LogBuffer(int maximumLines=20000,
            int maximumCharacters=4000000) {
            this.maximumLines=maximumLines;
            this.maximumCharacters=maximumCharacters;
        }
        internal long LastNumber {
            get { lock (gate) return nextNumber; }
        }
        internal long Trimmed {
            get { lock (gate) return trimmed; }
        }
        internal String RecordingPath {
            get { lock (gate) return recordingPath; }
        }
        internal void Add(LogLine line) {
            lock (gate) {
                if (disposed)
                    return;
                StoredLine stored=new StoredLine(++nextNumber, line);
                if (recording!=null) {
                    try {
                        recording.Write(stored.Text);
                        if (stored.Terminated)
                            recording.WriteLine();
                        // Flushing only when a second has passed since the last flush keeps
                        // per-line writes cheap; text written in between stays in the writer's
                        // buffer until a later Add, StopRecording or Dispose.
                        if (flushClock.ElapsedMilliseconds>=1000L) {
                            recording.Flush();
                            flushClock.Restart();
                        }
                    } catch (Exception error) {
                        FailRecording(error);
                    }
                }
                lines.Enqueue(stored);
                characters+=stored.Text.Length;
                // The Count>1 guard keeps the newest line even if it alone exceeds the character
                // limit. Example with a limit of 10: lines of 6 and 3 characters plus a new
                // 5-character line give 14, so the 6-character line is dropped, leaving 8.
                while (lines.Count>maximumLines
                    || (characters>maximumCharacters && lines.Count>1)) {
                    characters-=lines.Dequeue().Text.Length;
                    trimmed++;
                }
            }
        }
        internal StoredLine[] Snapshot() {
            lock (gate)
                return lines.ToArray();
        }
        // The numbers and retained lines are captured in one critical
        // section. Reading Count separately can race with Add and misreport
        // trimming.
        internal StoredLine[] Snapshot(out long number, out long evicted) {
            lock (gate) {
                number=nextNumber;
                evicted=trimmed;
                return lines.ToArray();
            }
        }
        internal void Clear() {
            lock (gate) {
                lines.Clear();
                characters=0;
                trimmed=0;
            }
        }
        internal void StartRecording(String path) {
            lock (gate) {
                if (disposed)
                    throw new ObjectDisposedException("LogBuffer");
                if (recording!=null)
                    throw new InvalidOperationException(
                        "Recording is already active.");
                // The file is overwritten and written as UTF-8 without a byte order mark.
                StreamWriter writer=new StreamWriter(path, false,
                    new UTF8Encoding(false), 65536);
                try {
                    foreach (StoredLine line in lines) {
                        writer.Write(line.Text);
                        if (line.Terminated)
                            writer.WriteLine();
                    }
                    writer.Flush();
                } catch {
                    writer.Dispose();
                    throw;
                }
                recording=writer;
                recordingPath=path;
                recordingError=null;
                flushClock.Restart();
            }
        }
        internal void StopRecording() {
            lock (gate) {
                if (recording==null)
                    return;
                try {
                    // Disposing flushes the buffered text; a failure there is kept for
                    // TakeRecordingError while recording is still switched off.
                    recording.Dispose();
                } catch (Exception error) {
                    recordingError=error.Message;
                }
                recording=null;
                recordingPath=null;
            }
        }
        void FailRecording(Exception error) {
            recordingError=error.Message;
            try {
                recording.Dispose();
            } catch {
            }
            recording=null;
            recordingPath=null;
        }
        /// <summary>
        /// Returns the pending error message once and clears it, so each failure is reported a
        /// single time; null means none.
        /// </summary>
        internal String TakeRecordingError() {
            lock (gate) {
                String error=recordingError;
                recordingError=null;
                return error;
            }
        }
        public void Dispose() {
            lock (gate) {
                StopRecording();
                disposed=true;
            }
        }
    }
}
