/*
 * Turns a raw byte stream into log lines. Feed decodes bytes as UTF-8 incrementally and passes
 * each character through Consume, which strips terminal escape sequences, then ConsumePlain, which
 * splits on CR, LF or CRLF and drops control characters. Text reaches the emit callback in chunks
 * of at most MaximumLineLength characters, and the level found on a line's first chunk is repeated
 * on its later chunks. Flush ends the stream and resets all state; FlushPartial only pushes out
 * pending text.
 */
using System;
using System.Text;

namespace IxriRia.DebugViewer {
    internal sealed class LogLine {
        internal readonly string Text;
        internal readonly char Level;
        internal readonly bool Terminated;
        internal LogLine(string text, char level, bool terminated = true) {
            Text = text;
            Level = level;
            Terminated = terminated;
        }
    }
    internal sealed class LogDecoder {
        internal const int MaximumLineLength = 16384;
        private const int MaximumEscapeLength = 4096;
        readonly Action<LogLine> emit;
        /// <summary>
        /// Invalid bytes do not throw; they decode to the U+FFFD replacement character, and the
        /// Decoder object carries incomplete sequences between Feed calls.
        /// </summary>
        readonly Decoder utf8 = new UTF8Encoding(false, false).GetDecoder();
        readonly char[] characters = new char[1024];
        readonly StringBuilder line = new StringBuilder(256);
        enum EscapeState {
            None,
            Start,
            Intermediate,
            Csi,
            Osc,
            OscEscape
        }
        EscapeState escape;
        int escapeLength;
        bool lastWasCarriageReturn;
        /// <summary>
        /// True once part of the current line was emitted, by the length limit or FlushPartial, so
        /// later chunks reuse its level.
        /// </summary>
        bool lineHasChunks;
        char logicalLineLevel;
        internal LogDecoder(Action<LogLine> emit) {
            if (emit == null)
                throw new ArgumentNullException("emit");
            this.emit=emit;
        }
        internal void Feed(byte[] buffer, int count) {
            if (buffer == null)
                throw new ArgumentNullException("buffer");
            if (count<0 || count>buffer.Length)
                throw new ArgumentOutOfRangeException("count");
            int started=0;
            while (started<count) {
                int consumed;
                int produced;
                bool completed;
                utf8.Convert(buffer, started, count-started,
                    characters, 0, characters.Length, false,
                    out consumed, out produced, out completed);
                started+=consumed;
                for (int offset=0; offset<produced; offset++)
                    Consume(characters[offset]);
            }
        }
        internal void Flush() {
            byte[] buffer=new byte[0];
            bool completed;
            do {
                int used;
                int produced;
                // Passing flush as true makes the decoder emit a replacement for any trailing
                // incomplete byte sequence, looping until it reports completion.
                utf8.Convert(buffer, 0, 0, characters, 0,
                    characters.Length, true, out used, out produced,
                    out completed);
                for (int offset=0; offset<produced; offset++)
                    Consume(characters[offset]);
            } while (!completed);
            escape=EscapeState.None;
            escapeLength=0;
            if (line.Length>0)
                EmitChunk(false);
            lineHasChunks=false;
            logicalLineLevel='\0';
            lastWasCarriageReturn=false;
        }
        /// <summary>
        /// Unlike Flush, the line state survives, so text that follows continues the same logical
        /// line and inherits its level.
        /// </summary>
        internal void FlushPartial() {
            if (line.Length>0)
                EmitChunk(false);
        }
        void Consume(char value) {
            if (escape!=EscapeState.None) {
                // A line break always terminates an incomplete control sequence.
                if (value=='\r' || value=='\n') {
                    escape=EscapeState.None;
                    escapeLength=0;
                    ConsumePlain(value);
                    return;
                }
                if (++escapeLength>MaximumEscapeLength) {
                    // Drop the malformed remainder and ordinary scanning
                    // resumes at this byte.
                    escape=EscapeState.None;
                    escapeLength=0;
                    ConsumePlain(value);
                    return;
                }
                // Strings begun by ESC ], P, X, ^ or _ or by the single OSC byte run until BEL,
                // the single ST byte or ESC then backslash; an ESC followed by anything else
                // leaves the string open.
                if (escape==EscapeState.Osc || escape==EscapeState.OscEscape) {
                    // BEL and ST are OSC terminators; ESC may introduce ST.
                    if (value=='\u0007' || value=='\u009c'
                        || (escape==EscapeState.OscEscape && value=='\\')) {
                        escape=EscapeState.None;
                    }
                    else
                        escape=value==(char)27 ? EscapeState.OscEscape
                            : EscapeState.Osc;
                    return;
                }
                if (value==(char)27) {
                    escape=EscapeState.Start;
                    escapeLength=1;
                    return;
                }
                if (escape==EscapeState.Start) {
                    if (value=='[') {
                        escape=EscapeState.Csi;
                        return;
                    }
                    if (value==']' || value=='P' || value=='X'
                        || value=='^' || value=='_') {
                        escape=EscapeState.Osc;
                        return;
                    }
                    if (value>=' ' && value<='/') {
                        escape=EscapeState.Intermediate;
                        return;
                    }
                    // Bytes from '0' to '~' end a two-character sequence, so ESC c is removed
                    // entirely, while a non-ASCII character after ESC is kept as text.
                    escape=EscapeState.None;
                    // C0/C1 commands cancel the sequence. Other bytes after a
                    // lone introducer begin normal log text.
                    if (value<'0' || value>'~')
                        ConsumePlain(value);
                    return;
                }
                // Bytes from space to '?' keep the sequence open and a byte from '@' to '~' ends
                // it; in ESC [ 3 1 m, 3 and 1 are skipped and m closes it.
                if (escape==EscapeState.Csi) {
                    if (value>='@' && value<='~')
                        escape=EscapeState.None;
                    else if (value<' ' || value>'?') {
                        escape=EscapeState.None;
                        ConsumePlain(value);
                    }
                    return;
                }
                // Intermediate state: further bytes from space to '/' are skipped, a byte from '0'
                // to '~' ends the sequence, and anything else aborts it and is treated as text.
                if (value>='0' && value<='~')
                    escape=EscapeState.None;
                else if (value<' ' || value>'/') {
                    escape=EscapeState.None;
                    ConsumePlain(value);
                }
                return;
            }
            // CSI is ESC [, including the single-byte C1 form.
            if (value==(char)27 || value==(char)0x9b
                || value==(char)0x9d) {
                escape=value==(char)0x9b ? EscapeState.Csi
                    : value==(char)27 ? EscapeState.Start
                    : EscapeState.Osc;
                escapeLength=1;
                return;
            }
            ConsumePlain(value);
        }
        void ConsumePlain(char value) {
            // A CRLF pair is one line.
            if (value=='\n' && lastWasCarriageReturn) {
                lastWasCarriageReturn=false;
                return;
            }
            // An empty line still produces an empty LogLine. A line of exactly 16384 characters
            // followed by LF yields a full unterminated chunk, then an empty terminated one
            // carrying that line's level.
            if (value=='\r' || value=='\n') {
                if (line.Length>0) {
                    EmitChunk(true);
                } else {
                    emit(new LogLine(String.Empty,
                        lineHasChunks ? logicalLineLevel : '\0', true));
                }
                lineHasChunks=false;
                logicalLineLevel='\0';
                lastWasCarriageReturn=value=='\r';
                return;
            }
            // DEL and the C1 range are non-display bytes from arbitrary
            // terminal streams. Other non-ASCII scalars are ordinary text.
            if ((value<' ' && value!='\t') || (value>=127 && value<=159))
                return;
            lastWasCarriageReturn=false;
            // A high surrogate arriving at position 16383 would be the last character of a full
            // chunk, splitting its pair; emitting the 16383 characters first keeps the pair
            // together in the next chunk.
            if (char.IsHighSurrogate(value)
                && line.Length==MaximumLineLength-1)
                EmitChunk(false);
            line.Append(value);
            if (line.Length==MaximumLineLength)
                EmitChunk(false);
        }
        void EmitChunk(bool terminated) {
            String text=line.ToString();
            // An ordinary oversize chunk does not invent a log level.
            if (!lineHasChunks)
                logicalLineLevel=DetectLevel(text);
            line.Length=0;
            lineHasChunks=true;
            emit(new LogLine(text, logicalLineLevel, terminated));
        }
        /// <summary>
        /// Recognises optional blanks, one of I, W, E, D or V, at least one blank, parenthesised
        /// digits, at least one blank and further text. For example, I (1234) wifi: up gives 'I',
        /// while I(12) x and E (5) followed only by blanks give '\0'.
        /// </summary>
        static char DetectLevel(String text) {
            int index=0;
            while (index<text.Length && (text[index]==' ' || text[index]=='\t'))
                index++;
            if (index==text.Length)
                return '\0';
            char level=text[index++];
            if (level!='I' && level!='W' && level!='E'
                && level!='D' && level!='V')
                return '\0';
            int levelEnd=index;
            while (index<text.Length && (text[index]==' ' || text[index]=='\t'))
                index++;
            if (index==levelEnd || index==text.Length || text[index++]!='(')
                return '\0';
            int digits=index;
            while (index<text.Length && text[index]>='0' && text[index]<='9')
                index++;
            if (index==digits || index==text.Length || text[index++]!=')')
                return '\0';
            int separatorStart=index;
            while (index<text.Length && (text[index]==' ' || text[index]=='\t'))
                index++;
            if (index<=separatorStart || index>=text.Length)
                return '\0';
            return level;
        }
    }
}
