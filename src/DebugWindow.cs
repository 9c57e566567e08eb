/*
 * Displays a live text log received as bytes from a serial device, with connect, restart, record,
 * save and filter controls. Bytes from the session callback go through a LogDecoder under
 * decoderGate, and each decoded line is added to the shared history buffer. Status changes are
 * parked in pendingStatus under statusGate. A 100 ms timer applies them on the UI thread, flushes
 * a stale partial line and rebuilds the filtered `visible` list whenever the buffer has changed.
 * With a preview path, the form feeds built-in sample text instead of opening USB, saves a
 * screenshot of itself to that path and closes.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace IxriRia.DebugViewer
{
    internal sealed class DebugWindow : Form
    {
        /// <summary>
        /// This holds up to 20000 lines and about 4000000 characters. The Trimmed count in
        /// the footer reports lines that have been dropped from this buffer.
        /// </summary>
        private readonly LogBuffer history = new LogBuffer(20000, 4000000);
        /// <summary>
        /// Turns raw bytes into LogLines and pushes each one into history through the delegate
        /// given in the constructor, so decoded output always lands in the buffer.
        /// </summary>
        private readonly LogDecoder decoder;
        /// <summary>
        /// Guards the decoder together with lastReceiveTicks, streamConnected and
        /// lastTransportMessage, because Feed, OnTransportStatus, Tick and OnFormClosed all touch
        /// that state.
        /// </summary>
        private readonly object decoderGate = new object();
        /// <summary>
        /// Holds the filtered lines in display order. Virtual list index N maps to visible[N], and
        /// RetrieveVirtualItem, DrawLine, CopyLines and RebuildLog all rely on that mapping.
        /// </summary>
        private readonly List<StoredLine> visible = new List<StoredLine>();
        private readonly LogList log = new LogList();
        private readonly ComboBox ports = new DarkComboBox();
        private readonly ComboBox baud = new DarkComboBox();
        private readonly ComboBox level = new DarkComboBox();
        private readonly TextBox search = new TextBox();
        private readonly Button connect = MakeButton("Disconnect", 125);
        private readonly Button restart = MakeButton("Restart", 140);
        private readonly Button record = MakeButton("● Record…", 123);
        private readonly Button save = MakeButton("Save…", 127);
        private readonly Button clear = MakeButton("Clear", 108);
        private readonly Button driver = MakeButton("CH340 driver", 153);
        private readonly Button refresh = MakeButton("↻", 36);
        private readonly CheckBox pause = new CheckBox();
        private readonly CheckBox follow = new CheckBox();
        private readonly Label status = new Label();
        private readonly Label counter = new Label();
        private readonly Label identity = new Label();
        private readonly Label recordingLabel = new Label();
        private readonly ToolTip tips = new ToolTip();
        private readonly Timer timer = new Timer { Interval = 100 };
        private readonly Bitmap logo;
        private readonly object statusGate = new object();
        private readonly string preview;
        /// <summary>
        /// Stays null until OnShown, and stays null for the whole run in preview mode. The handlers
        /// check for null before using it.
        /// </summary>
        private DebugSerialSession session;
        /// <summary>
        /// Keeps only the latest status, handed from OnTransportStatus to Tick. A newer status
        /// overwrites an older one that Tick has not yet consumed.
        /// </summary>
        private DebugStatus pendingStatus;
        /// <summary>
        /// `refreshing` stops overlapping port scans, `populating` keeps Configure from reacting
        /// while the port list is rebuilt, and `closing` tells a pending scan not to touch the
        /// form.
        /// </summary>
        private bool wantConnection = true, connected, closing, refreshing, populating;
        /// <summary>
        /// Repeated transport messages with the same text are logged only once, because
        /// OnTransportStatus compares against this value.
        /// </summary>
        private string lastTransportMessage;
        private Font logFont;
        /// <summary>
        /// Count and trim totals seen at the last RebuildLog. Tick compares them with history to
        /// decide whether a rebuild is needed, and -1 makes the first comparison differ.
        /// </summary>
        private long shownNumber = -1, shownTrimmed = -1;
        /// <summary>
        /// Set whenever the filter text, level, font or buffer contents change, so the next Tick,
        /// or an explicit call, rebuilds `visible`.
        /// </summary>
        private bool filterDirty = true;
        private bool streamConnected;
        /// <summary>
        /// UTC ticks of the last received chunk, or 0 when no partial-line flush is pending.
        /// </summary>
        private long lastReceiveTicks;
        /// <summary>
        /// Earliest time of the next automatic port scan. RefreshPorts pushes it 2 seconds ahead.
        /// </summary>
        private DateTime nextPortRefresh = DateTime.MinValue;
        private static readonly Color Background = Color.FromArgb(23, 24, 27);
        private static readonly Color PanelColor = Color.FromArgb(32, 34, 39);
        private static readonly Color Muted = Color.FromArgb(158, 165, 177);
        private static readonly Color Accent = Color.FromArgb(242, 145, 77);

        internal DebugWindow(string preview)
        {
            this.preview = preview;
            // The decoder writes straight into history, so every decoded line is stored whatever
            // the display filters or pause state.
            decoder = new LogDecoder(delegate(LogLine line) { history.Add(line); });
            using (Stream logoStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("IxriRia.Logo"))
            using (Bitmap original = new Bitmap(logoStream))
            {
                // The image is copied into a new Bitmap so the resource stream can be disposed.
                // GDI+ needs the source stream to stay open for the life of a Bitmap built from
                // it.
                logo = new Bitmap(original);
            }
            using (Stream icon = Assembly.GetExecutingAssembly().GetManifestResourceStream("IxriRia.Icon"))
                Icon = new Icon(icon);
            // A non-null preview path switches the whole form into sample-data mode, and the title
            // marks it.
            Text = preview == null ? "IxriRia Debug" : "IxriRia Debug · PREVIEW";
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(1160, 740);
            MinimumSize = new Size(950, 540);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Background;
            ForeColor = Color.White;
            Font = new Font("Segoe UI", 10F);
            KeyPreview = true;

            // Six rows: banner, connection bar, log controls, status line, log list and footer.
            // Only the log row stretches, by taking the 100% row.
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6, Padding = new Padding(18, 8, 18, 10) };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            foreach (int height in new int[] { 70, 48, 43, 36 })
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
            Controls.Add(root);

            Panel banner = new Panel { Dock = DockStyle.Fill };
            banner.Controls.Add(new PictureBox { Image = logo, SizeMode = PictureBoxSizeMode.Zoom, Location = new Point(0, 0), Size = new Size(190, 64), TabStop = false });
            banner.Controls.Add(new Label { Text = "DEBUG", Location = new Point(208, 9), Size = new Size(160, 28), Font = new Font("Segoe UI", 16F, FontStyle.Bold), ForeColor = Accent });
            banner.Controls.Add(new Label { Text = "USB • STARTUP LOG", Location = new Point(210, 39), Size = new Size(240, 20), Font = new Font("Segoe UI", 9F), ForeColor = Muted });
            identity.Dock = DockStyle.Right;
            identity.Width = 620;
            identity.TextAlign = ContentAlignment.MiddleRight;
            identity.ForeColor = Muted;
            identity.Font = new Font("Consolas", 10F);
            identity.Text = "ESP32  /  USB UART";
            banner.Controls.Add(identity);
            root.Controls.Add(banner, 0, 0);

            FlowLayoutPanel first = Bar();
            first.Controls.Add(Caption("Port", 42));
            SetupCombo(ports, 200);
            ports.Items.Add("Auto · IxriRia USB");
            // Index 0 is always the automatic entry. Configure and RefreshPorts treat an index of
            // 0 or less as no explicit port.
            ports.SelectedIndex = 0;
            first.Controls.Add(ports);
            first.Controls.Add(refresh);
            SetupCombo(baud, 115);
            baud.Items.AddRange(new object[] { "921600", "460800", "115200" });
            baud.SelectedIndex = 0;
            first.Controls.Add(baud);
            first.Controls.Add(Caption("baud", 44));
            first.Controls.Add(connect);
            restart.BackColor = Accent;
            restart.ForeColor = Color.FromArgb(27, 23, 20);
            // Restart stays disabled until a connected status arrives in Tick. In preview mode
            // OnShown enables it instead.
            restart.Enabled = false;
            first.Controls.Add(restart);
            // Hidden until a status reports that a driver can be installed.
            driver.Visible = false;
            first.Controls.Add(driver);
            root.Controls.Add(first, 0, 1);

            FlowLayoutPanel second = Bar();
            second.Controls.Add(record);
            second.Controls.Add(save);
            second.Controls.Add(clear);
            SetupCheck(pause, "Pause view", false, 122);
            SetupCheck(follow, "Auto-scroll", true, 116);
            second.Controls.Add(pause);
            second.Controls.Add(follow);
            SetupCombo(level, 118);
            level.Items.AddRange(new object[] { "All levels", "W + E", "Errors only" });
            level.SelectedIndex = 0;
            second.Controls.Add(level);
            second.Controls.Add(Caption("Filter", 64));
            search.Width = 180;
            search.BackColor = PanelColor;
            search.ForeColor = Color.White;
            search.BorderStyle = BorderStyle.FixedSingle;
            search.Margin = new Padding(3, 8, 3, 0);
            second.Controls.Add(search);
            root.Controls.Add(second, 0, 2);

            status.Dock = DockStyle.Fill;
            status.ForeColor = Muted;
            status.TextAlign = ContentAlignment.MiddleLeft;
            status.Text = "Connect IxriRia via USB, then click Restart to view the startup log.";
            root.Controls.Add(status, 0, 3);

            log.Dock = DockStyle.Fill;
            log.BackColor = Color.FromArgb(16, 18, 21);
            log.ForeColor = Color.FromArgb(220, 224, 231);
            logFont = new Font("Consolas", 13F);
            log.Font = logFont;
            log.RetrieveVirtualItem += delegate(object sender, RetrieveVirtualItemEventArgs args)
            {
                // VirtualListSize can briefly exceed `visible` while a rebuild is in progress, so
                // an out-of-range index yields an empty item instead of throwing.
                args.Item = new ListViewItem(args.ItemIndex < visible.Count ? visible[args.ItemIndex].Text : "");
            };
            log.DrawColumnHeader += delegate(object sender, DrawListViewColumnHeaderEventArgs args) { args.DrawDefault = true; };
            // Painting is done per cell in DrawLine, so the whole-item draw is left empty.
            log.DrawItem += delegate { };
            log.DrawSubItem += DrawLine;
            // Any manual scroll by the user turns off auto-scroll, so new lines no longer pull the
            // view to the end.
            log.ManualScroll = delegate { follow.Checked = false; };
            root.Controls.Add(log, 0, 4);

            Panel footer = new Panel { Dock = DockStyle.Fill };
            counter.Dock = DockStyle.Left;
            counter.Width = 480;
            counter.ForeColor = Muted;
            counter.TextAlign = ContentAlignment.MiddleLeft;
            counter.Font = new Font("Segoe UI", 9F);
            recordingLabel.Dock = DockStyle.Fill;
            recordingLabel.ForeColor = Muted;
            recordingLabel.TextAlign = ContentAlignment.MiddleRight;
            recordingLabel.Font = new Font("Segoe UI", 9F);
            footer.Controls.Add(recordingLabel);
            footer.Controls.Add(counter);
            root.Controls.Add(footer, 0, 5);

            tips.SetToolTip(restart, "Restart IxriRia via USB and capture the startup log · Ctrl+R");
            tips.SetToolTip(record, "Save buffered lines and keep recording new lines, regardless of filters or view pause");
            tips.SetToolTip(pause, "Pause display updates. USB reading and file recording continue.");
            tips.SetToolTip(save, "Save all lines still in the buffer, without display filters");
            tips.SetToolTip(search, "Display filter · Ctrl+F. File recording still includes all received lines.");
            tips.SetToolTip(baud, "IxriRia firmware: 921600. The ESP32 ROM bootloader normally uses 115200.");
            tips.SetToolTip(log, "Select lines and press Ctrl+C. Ctrl+ / Ctrl− adjusts the font size. Esc clears the selection.");
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("Copy lines", null, delegate { CopyLines(); });
            menu.Items.Add("Save log…", null, delegate { SaveLog(); });
            log.ContextMenuStrip = menu;

            connect.Click += delegate
            {
                // The toggle is recorded even before a session exists. Once a session exists, it
                // is connected or disconnected at once.
                wantConnection = !wantConnection;
                connect.Text = wantConnection ? "Disconnect" : "Connect";
                if (session != null)
                {
                    if (wantConnection) session.Connect();
                    else session.Disconnect();
                }
            };
            restart.Click += delegate { RestartDevice(); };
            // The button is disabled on click so the install can't be started twice. Tick
            // re-enables it only when a later status still allows installation.
            driver.Click += delegate { driver.Enabled = false; if (session != null) session.InstallDriver(); };
            refresh.Click += delegate { RefreshPorts(); };
            ports.SelectedIndexChanged += delegate { Configure(); };
            baud.SelectedIndexChanged += delegate { Configure(); };
            record.Click += delegate { ToggleRecording(); };
            save.Click += delegate { SaveLog(); };
            // Clearing empties the shared buffer, not only the view, so Save and Record no longer
            // see the removed lines.
            clear.Click += delegate { history.Clear(); filterDirty = true; RebuildLog(); };
            // Filter edits only mark the view dirty. The next Tick does the rebuild, so each
            // keystroke costs at most one rebuild per 100 ms.
            search.TextChanged += delegate { filterDirty = true; };
            level.SelectedIndexChanged += delegate { filterDirty = true; };
            // While paused, Tick skips rebuilds. Unpausing rebuilds at once so the view catches up
            // with everything buffered meanwhile.
            pause.CheckedChanged += delegate { if (!pause.Checked) { filterDirty = true; RebuildLog(); } };
            // Turning auto-scroll back on jumps to the last visible line straight away instead of
            // waiting for new input.
            follow.CheckedChanged += delegate { if (follow.Checked && visible.Count > 0) log.EnsureVisible(visible.Count - 1); };
            timer.Tick += Tick;
            Shown += OnShown;
        }

        private static FlowLayoutPanel Bar()
        {
            // Toolbar rows don't wrap, so they scroll horizontally when the window is too narrow.
            return new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, AutoScroll = true, Margin = Padding.Empty };
        }

        private static Label Caption(string text, int width)
        {
            return new Label { Text = text, Width = width, Height = 33, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Muted, Margin = new Padding(0, 2, 0, 0) };
        }

        private static Button MakeButton(string text, int width)
        {
            Button button = new Button
            {
                Text = text,
                Width = width,
                Height = 34,
                FlatStyle = FlatStyle.Flat,
                BackColor = PanelColor,
                ForeColor = Color.White,
                Margin = new Padding(0, 2, 8, 0),
                Cursor = Cursors.Hand
            };
            button.FlatAppearance.BorderColor = Color.FromArgb(65, 68, 76);
            button.FlatAppearance.MouseOverBackColor = Color.FromArgb(58, 61, 68);
            return button;
        }

        private static void SetupCombo(ComboBox box, int width)
        {
            box.Width = width;
            box.DropDownStyle = ComboBoxStyle.DropDownList;
            box.BackColor = PanelColor;
            box.ForeColor = Color.White;
            box.FlatStyle = FlatStyle.Flat;
            box.Margin = new Padding(0, 5, 8, 0);
            // Owner drawing lets the drop-down keep the dark panel colour, which the standard flat
            // combo box would not.
            box.DrawMode = DrawMode.OwnerDrawFixed;
            box.ItemHeight = 23;
            box.DrawItem += delegate(object sender, DrawItemEventArgs args)
            {
                using (Brush background = new SolidBrush(PanelColor)) args.Graphics.FillRectangle(background, args.Bounds);
                // A negative index is the edit area with no item, so the current text is drawn
                // instead.
                string text = args.Index >= 0 ? box.GetItemText(box.Items[args.Index]) : box.Text;
                TextRenderer.DrawText(args.Graphics, text, box.Font, args.Bounds, Color.White,
                    TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                if ((args.State & DrawItemState.Focus) != 0) args.DrawFocusRectangle();
            };
        }

        private static void SetupCheck(CheckBox box, string text, bool value, int width)
        {
            box.Text = text;
            box.Checked = value;
            box.Width = width;
            box.Height = 33;
            box.Margin = new Padding(2, 2, 8, 0);
        }

        private void OnShown(object sender, EventArgs args)
        {
            // The timer starts in both modes, so the preview also goes through Tick and
            // RebuildLog.
            timer.Start();
            if (preview != null)
            {
                status.Text = "PREVIEW · Sample data · USB is not used";
                restart.Enabled = true;
                // The sample bytes go through the same decoder path as USB data, so the preview
                // shows real level colouring and line splitting.
                Feed(Encoding.UTF8.GetBytes("[IxriRia Debug] Device restart — startup log\r\n" +
                    "ets Jul 29 2019 12:21:46\r\n" +
                    "rst:0x1 (POWERON_RESET),boot:0x13 (SPI_FAST_FLASH_BOOT)\r\n" +
                    "I (29) boot: ESP-IDF v5.5.4 2nd stage bootloader\r\n" +
                    "I (41) boot: SPI Speed : 40MHz\r\n" +
                    "I (428) MAIN: IxriRia startup\r\n" +
                    "I (440) NVS: Model: BM01R09\r\n" +
                    "I (441) NVS: Serial: 0000AB12CD34\r\n" +
                    "I (502) CAN: CAN1 initialized\r\n" +
                    "I (516) CAN: CAN2 initialized\r\n" +
                    "W (702) APP: Example warning\r\n" +
                    "E (810) TEST: Example error message\r\n" +
                    "I (982) BTDM_INIT: Bluetooth MAC: aa:bb:cc:11:22:33\r\n" +
                    "I (1102) MAIN: Initialization complete\r\n"));
                // Rebuilt at once rather than on the next Tick, so the screenshot taken 350 ms
                // later already shows the lines.
                RebuildLog();
                Timer snapshot = new Timer { Interval = 350 };
                snapshot.Tick += delegate
                {
                    // The one-shot timer stops itself first so the capture runs only once. It is
                    // then disposed and the form closes, ending preview mode.
                    snapshot.Stop();
                    using (Bitmap image = new Bitmap(Width, Height))
                    {
                        DrawToBitmap(image, new Rectangle(0, 0, Width, Height));
                        image.Save(preview);
                    }
                    snapshot.Dispose();
                    Close();
                };
                snapshot.Start();
                return;
            }
            // Bytes from the session go to Feed and status changes go to OnTransportStatus.
            // Neither touches controls directly, because Tick applies their effects.
            session = new DebugSerialSession(OnTransportStatus, delegate(byte[] bytes, int count) { Feed(bytes, count); });
            session.Start();
            // The first port scan runs right after the session starts, and Tick repeats it every 2
            // seconds.
            RefreshPorts();
        }

        private void Feed(byte[] bytes) { Feed(bytes, bytes.Length); }

        private void Feed(byte[] bytes, int count)
        {
            // Every chunk resets the quiet-period clock that Tick uses to flush an unterminated
            // line.
            lock (decoderGate) { decoder.Feed(bytes, count); lastReceiveTicks = DateTime.UtcNow.Ticks; }
        }

        private void OnTransportStatus(DebugStatus state)
        {
            lock (decoderGate)
            {
                // The decoder is flushed at a stream boundary or when a connected stream drops, so
                // a half-received line is not joined to bytes from the next connection.
                if (state.StreamBoundary || (streamConnected && !state.Connected))
                    decoder.Flush();
                streamConnected = state.Connected;
                if (lastTransportMessage != state.Message)
                {
                    // Transport messages go into the same history as device output, with a '\0'
                    // level so DrawLine gives them the default colour. They are also saved and
                    // recorded.
                    history.Add(new LogLine("[IxriRia Debug · " + DateTime.Now.ToString("HH:mm:ss") + "] " + state.Message, '\0', true));
                    lastTransportMessage = state.Message;
                }
            }
            // Taken outside decoderGate, so the handoff lock is never held while the decoder lock
            // is held.
            lock (statusGate) pendingStatus = state;
        }

        private void Tick(object sender, EventArgs args)
        {
            // Port scans are skipped while the drop-down is open, so the list isn't replaced under
            // the user's mouse.
            if (session != null && !ports.DroppedDown && DateTime.UtcNow >= nextPortRefresh) RefreshPorts();
            lock (decoderGate)
            {
                // 5000000 ticks is 0.5 s, since a tick is 100 ns. A partial line with no newline
                // is emitted after half a second of silence. Resetting to 0 makes it happen once
                // per quiet period.
                if (lastReceiveTicks != 0 && DateTime.UtcNow.Ticks - lastReceiveTicks >= 5000000) { decoder.FlushPartial(); lastReceiveTicks = 0; }
            }
            DebugStatus state;
            // The pending status is taken and cleared in one locked step, so each status is
            // applied only once.
            lock (statusGate) { state = pendingStatus; pendingStatus = null; }
            if (state != null)
            {
                connected = state.Connected;
                restart.Enabled = connected;
                driver.Visible = state.CanInstallDriver;
                driver.Enabled = state.CanInstallDriver;
                status.Text = state.Message;
                status.ForeColor = connected ? Color.FromArgb(144, 208, 163) : Muted;
            }
            // A recording error reported by the buffer overrides the normal status text for this
            // tick.
            string recordingError = history.TakeRecordingError();
            if (recordingError != null)
            {
                status.Text = "Recording error: " + recordingError;
                status.ForeColor = Color.Salmon;
            }
            record.Text = history.RecordingPath == null ? "● Record…" : "■ Stop";
            record.ForeColor = history.RecordingPath == null ? Color.White : Color.Salmon;
            recordingLabel.Text = history.RecordingPath == null ? "Ctrl+R restart  ·  Ctrl+ / Ctrl− font size" : "● " + Path.GetFileName(history.RecordingPath);
            tips.SetToolTip(recordingLabel, history.RecordingPath);
            // A rebuild happens only when not paused and when the filter changed, a new line
            // arrived or lines were trimmed, so an idle tick does no list work.
            if (!pause.Checked && (filterDirty || history.LastNumber != shownNumber || history.Trimmed != shownTrimmed))
                RebuildLog();
            // The count shown is the filtered `visible` count, not the buffer size. The trimmed
            // total appears only after the buffer has dropped lines.
            counter.Text = (pause.Checked ? "View paused · " : "") + visible.Count.ToString("N0") + " lines" +
                (history.Trimmed > 0 ? " · removed from buffer: " + history.Trimmed.ToString("N0") : "");
        }

        private void RebuildLog()
        {
            long count, trimmed;
            // The snapshot and its counts are taken together, so shownNumber and shownTrimmed
            // match exactly the lines that were filtered.
            StoredLine[] snapshot = history.Snapshot(out count, out trimmed);
            int first = log.TopItem != null ? log.TopItem.Index : 0;
            // The top row and the selection are remembered by line Number, not by index. That way
            // they survive filtering and trimming, which shift indices.
            long anchor = first < visible.Count ? visible[first].Number : 0L;
            HashSet<long> selected = new HashSet<long>();
            foreach (int index in log.SelectedIndices)
                if (index < visible.Count) selected.Add(visible[index].Number);
            string search = this.search.Text;
            int levelFilter = level.SelectedIndex;
            log.BeginUpdate();
            try
            {
                log.SelectedIndices.Clear();
                visible.Clear();
                int width = log.ClientSize.Width - 2;
                int anchorIndex = -1;
                foreach (StoredLine line in snapshot)
                {
                    // Level index 1 keeps only 'W' and 'E' lines, and index 2 keeps only 'E'.
                    // Lines with any other level, including transport messages, are filtered out
                    // by both.
                    if (levelFilter == 1 && line.Level != 'W' && line.Level != 'E') continue;
                    if (levelFilter == 2 && line.Level != 'E') continue;
                    if (search.Length > 0 && line.Text.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    if (line.Number == anchor) anchorIndex = visible.Count;
                    visible.Add(line);
                    // The column width is estimated from text length, because measuring every line
                    // would be slow. For example, 100 characters at 13 pt give 100·13·0.86 + 28 =
                    // 1146 px. The cap of 32000 keeps very long lines within limits.
                    width = Math.Max(width, Math.Min(32000, (int)(line.Text.Length * logFont.SizeInPoints * 0.86) + 28));
                }
                // The width is assigned only when it changes, which avoids needless relayout on
                // every rebuild.
                if (log.Columns[0].Width != Math.Max(50, width)) log.Columns[0].Width = Math.Max(50, width);
                log.VirtualListSize = visible.Count;
                for (int index = 0; index < visible.Count; index++)
                    if (selected.Contains(visible[index].Number)) log.SelectedIndices.Add(index);
                if (visible.Count > 0)
                {
                    // Auto-scroll wins only when nothing is selected. Otherwise the remembered top
                    // line is restored, so a user's selection isn't scrolled away by new input.
                    if (follow.Checked && selected.Count == 0) log.EnsureVisible(visible.Count - 1);
                    else if (anchorIndex >= 0) log.TopItem = log.Items[anchorIndex];
                }
            }
            finally { log.EndUpdate(); }
            log.Invalidate();
            // The counts are stored only after a complete rebuild, so a thrown exception leaves
            // the view marked stale for the next Tick.
            shownNumber = count;
            shownTrimmed = trimmed;
            filterDirty = false;
        }

        private void DrawLine(object sender, DrawListViewSubItemEventArgs args)
        {
            bool selected = log.SelectedIndices.Contains(args.ItemIndex);
            using (Brush background = new SolidBrush(selected ? Color.FromArgb(58, 71, 92) : log.BackColor))
                args.Graphics.FillRectangle(background, args.Bounds);
            // The colour comes from the stored Level character. A missing row falls back to '\0',
            // the default colour.
            char marker = args.ItemIndex < visible.Count ? visible[args.ItemIndex].Level : '\0';
            Color color = marker == 'E' ? Color.FromArgb(248, 119, 126)
                : marker == 'W' ? Color.FromArgb(242, 191, 101)
                : marker == 'I' ? Color.FromArgb(142, 207, 165)
                : marker == 'D' || marker == 'V' ? Muted
                : Color.FromArgb(216, 222, 231);
            Rectangle bounds = args.Bounds;
            // The 9 px inset keeps the text off the left edge of the selection highlight.
            bounds.X += 9;
            TextRenderer.DrawText(args.Graphics, args.SubItem.Text, logFont, bounds, color,
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        private void Configure()
        {
            // Selection changes fired while the port list is being rebuilt, or before the session
            // exists, are ignored so the session isn't reconfigured with interim values.
            if (populating || session == null) return;
            string port = ports.SelectedIndex <= 0 ? null : ((DebugPort)ports.SelectedItem).Port;
            // The baud list holds only numeric strings, so the selected text always parses to an
            // int.
            session.Configure(port, int.Parse(Convert.ToString(baud.SelectedItem)));
        }

        private void RefreshPorts()
        {
            if (refreshing || preview != null) return;
            nextPortRefresh = DateTime.UtcNow.AddSeconds(2);
            refreshing = true;
            refresh.Enabled = false;
            ThreadPool.QueueUserWorkItem(delegate
            {
                List<DebugPort> result = null;
                // Any exception during enumeration leaves the result null, which the UI callback
                // reports as a failed refresh.
                try { result = DebugSerialSession.GetPorts(); } catch { }
                // A scan that finishes after the form started closing does nothing. BeginInvoke
                // can still throw if the handle is already gone, and the catch below absorbs that.
                if (closing) return;
                try
                {
                    BeginInvoke((Action)delegate
                    {
                        // If the user opened the drop-down while the scan ran, the result is
                        // discarded. The flags are reset so the next scan can run.
                        if (ports.DroppedDown) { refreshing = false; refresh.Enabled = true; return; }
                        if (result == null) { status.Text = "Unable to refresh COM ports. Click the refresh button to retry."; refreshing = false; refresh.Enabled = true; return; }
                        populating = true;
                        // The explicit port choice is read before the items are cleared, so it can
                        // be reselected after the rebuild.
                        string selected = ports.SelectedIndex <= 0 ? null : ((DebugPort)ports.SelectedItem).Port;
                        ports.Items.Clear();
                        ports.Items.Add("Auto · IxriRia USB");
                        int selectedIndex = 0;
                        if (result != null)
                        {
                            foreach (DebugPort port in result)
                            {
                                ports.Items.Add(port);
                                if (port.Port == selected) selectedIndex = ports.Items.Count - 1;
                            }
                        }
                        // A chosen port that has disappeared is kept as a '· disconnected' entry.
                        // The selection stays on it, and no automatic switch to another port
                        // happens.
                        if (selected != null && selectedIndex == 0)
                        {
                            ports.Items.Add(new DebugPort { Port = selected, Label = selected + " · disconnected" });
                            selectedIndex = ports.Items.Count - 1;
                        }
                        // This assignment fires SelectedIndexChanged while populating is still
                        // true, so Configure ignores it.
                        ports.SelectedIndex = selectedIndex;
                        populating = false;
                        refreshing = false;
                        refresh.Enabled = true;
                    });
                }
                catch (InvalidOperationException) { }
            });
        }

        private void RestartDevice()
        {
            // Restart is ignored without a live connection, for both the button and Ctrl+R.
            if (session == null || !connected) return;
            // Unpausing and enabling auto-scroll make the startup output appear and follow as it
            // arrives. Clearing the selection lets RebuildLog scroll to the end.
            pause.Checked = false;
            follow.Checked = true;
            log.SelectedIndices.Clear();
            session.Restart();
        }

        private void ToggleRecording()
        {
            // The same button stops an active recording without showing a dialog.
            if (history.RecordingPath != null) { history.StopRecording(); return; }
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = "Record USB log";
                dialog.Filter = "USB log (*.log)|*.log|Text (*.txt)|*.txt";
                dialog.FileName = "IxriRia-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log";
                dialog.OverwritePrompt = true;
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // Starting can fail, for example on an unwritable path. The error is shown and no
                // recording starts.
                try { history.StartRecording(dialog.FileName); }
                catch (Exception exception) { MessageBox.Show(this, exception.Message, "Unable to start recording", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            }
        }

        private void SaveLog()
        {
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = "Save USB log";
                dialog.Filter = "USB log (*.log)|*.log|Text (*.txt)|*.txt";
                dialog.FileName = "IxriRia-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log";
                dialog.OverwritePrompt = true;
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // Saving onto the file being recorded is refused, because both would write the
                // same file.
                if (string.Equals(dialog.FileName, history.RecordingPath, StringComparison.OrdinalIgnoreCase))
                {
                    MessageBox.Show(this, "This file is currently being recorded. Choose a different name.", "IxriRia Debug");
                    return;
                }
                try
                {
                    // The save takes a snapshot of the whole buffer, ignoring filters and pause,
                    // as the tooltip promises.
                    StoredLine[] snapshot = history.Snapshot();
                    // UTF-8 without a byte order mark. The file is truncated when it already
                    // exists.
                    using (StreamWriter writer = new StreamWriter(dialog.FileName, false, new UTF8Encoding(false)))
                        foreach (StoredLine line in snapshot)
                        {
                            writer.Write(line.Text);
                            // A newline is written only after terminated lines, so a trailing
                            // partial line is saved exactly as received.
                            if (line.Terminated) writer.WriteLine();
                        }
                }
                catch (Exception exception) { MessageBox.Show(this, exception.Message, "Unable to save log", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            }
        }

        private void CopyLines()
        {
            StringBuilder sb = new StringBuilder();
            // SelectedIndices are positions in `visible`, so only the filtered lines the user sees
            // are copied, one per line.
            foreach (int index in log.SelectedIndices)
                if (index < visible.Count) sb.AppendLine(visible[index].Text);
            if (sb.Length == 0) return;
            // Clipboard.SetText throws ExternalException when another process holds the clipboard.
            // That case is reported in the status line.
            try { Clipboard.SetText(sb.ToString()); }
            catch (ExternalException) { status.Text = "The clipboard is busy. Try copying again."; }
        }

        protected override bool ProcessCmdKey(ref Message message, Keys key)
        {
            if (key == (Keys.R | Keys.Control)) { RestartDevice(); return true; }
            if (key == (Keys.F | Keys.Control)) { search.Focus(); search.SelectAll(); return true; }
            if (key == (Keys.S | Keys.Control)) { SaveLog(); return true; }
            // Ctrl+C and Esc are taken only when the log has focus, so copy and escape still work
            // normally in the search box.
            if (key == (Keys.C | Keys.Control) && log.Focused) { CopyLines(); return true; }
            if (key == Keys.Escape && log.Focused) { log.SelectedIndices.Clear(); return true; }
            if ((key & Keys.Control) != 0)
            {
                Keys basic = key & Keys.KeyCode;
                if (basic == Keys.Oemplus || basic == Keys.Add || basic == Keys.OemMinus || basic == Keys.Subtract || basic == Keys.D0 || basic == Keys.NumPad0)
                {
                    // Ctrl+0 resets to 13 pt. Ctrl+plus and Ctrl+minus step by 1 pt within 9–26.
                    // For example, 26 + 1 stays 26, and 9 − 1 stays 9.
                    float size = basic == Keys.D0 || basic == Keys.NumPad0 ? 13F : Math.Max(9F, Math.Min(26F, logFont.Size + (basic == Keys.Oemplus || basic == Keys.Add ? 1F : -1F)));
                    Font previous = logFont;
                    logFont = new Font("Consolas", size);
                    log.Font = logFont;
                    // The old font is disposed only after the list switches to the new one, so the
                    // list never holds a disposed font.
                    previous.Dispose();
                    // A rebuild follows because the column width estimate depends on the font
                    // size.
                    filterDirty = true;
                    RebuildLog();
                    return true;
                }
            }
            // Jumping up with PageUp, Home or Ctrl+Home turns off auto-scroll, like a manual
            // scroll, so the view isn't pulled back down.
            if (log.Focused && (key == Keys.PageUp || key == Keys.Home || key == (Keys.Control | Keys.Home))) follow.Checked = false;
            return base.ProcessCmdKey(ref message, key);
        }

        protected override void OnFormClosed(FormClosedEventArgs args)
        {
            // `closing` is set first so a port scan still running sees it and skips BeginInvoke.
            closing = true;
            timer.Stop();
            if (session != null) session.Dispose();
            // After the session is disposed, the decoder is flushed so any buffered partial line
            // is handed to history before history is disposed.
            lock (decoderGate) decoder.Flush();
            history.Dispose();
            timer.Dispose();
            tips.Dispose();
            logo.Dispose();
            logFont.Dispose();
            base.OnFormClosed(args);
        }
    }
}
