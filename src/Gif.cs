/*
 * Records a dragged rectangle of the screen into an animated GIF file from a small desktop window.
 * MainForm drives the flow: StartPick minimizes it and shows PickForm as a full-screen overlay
 * whose Result holds the chosen area in screen coordinates. StartRec then opens a RecForm frame
 * around that area and starts a Recorder on a background thread. The worker captures frames on a
 * schedule, builds one palette from the first frame and passes indexed pixels to GifWriter, while
 * publishing Frames, Bytes and Elapsed for the UI timer to show. StopRec, reached from the Stop
 * button or the Ctrl+Alt+G hotkey, joins the worker before reading its results, then either
 * previews the file or deletes it.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace SyroVia
{
    /// <summary>
    /// Translucent overlay spanning the whole virtual screen, so a drag can cover any monitor;
    /// ShowDialog returns OK with Result set, or Cancel on Esc.
    /// </summary>
    internal class PickForm : Form
    {
        /// <summary>
        /// Drag start point, in the form's client coordinates.
        /// </summary>
        private Point a;
        /// <summary>
        /// Current selection, normalized by Min/Max so dragging up or left still gives a positive
        /// width and height.
        /// </summary>
        private Rectangle sel;
        /// <summary>
        /// Set on MouseDown so MouseMove only updates sel while a button is held.
        /// </summary>
        private bool down;
        public Rectangle Result;

        public PickForm()
        {
            var vs = SystemInformation.VirtualScreen;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            Bounds = vs;
            TopMost = true;
            ShowInTaskbar = false;
            BackColor = Color.Black;
            Opacity = 0.35;
            Cursor = Cursors.Cross;
            DoubleBuffered = true;
            KeyPreview = true;
            MouseDown += (s, e) => { down = true; a = e.Location; };
            MouseMove += (s, e) => { if (!down) return; sel = Rectangle.FromLTRB(Math.Min(a.X, e.X), Math.Min(a.Y, e.Y), Math.Max(a.X, e.X), Math.Max(a.Y, e.Y)); Invalidate(); };
            MouseUp += (s, e) =>
            {
                down = false;
                // Selections under 16 pixels on either side are ignored and the overlay stays
                // open, so the user can drag again.
                if (sel.Width >= 16 && sel.Height >= 16)
                {
                    // The borderless form sits exactly on the virtual screen, so adding its origin
                    // turns client coordinates into screen coordinates; & ~1 rounds each side down
                    // to an even size, e.g. 101 becomes 100.
                    Result = new Rectangle(sel.X + vs.X, sel.Y + vs.Y, sel.Width & ~1, sel.Height & ~1);
                    DialogResult = DialogResult.OK;
                }
            };
            // KeyPreview is set above so Esc reaches this handler whatever control has focus.
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) DialogResult = DialogResult.Cancel; };
            Paint += (s, e) =>
            {
                using (var f = new Font("Yu Gothic UI", 14, FontStyle.Bold))
                    e.Graphics.DrawString("録画したい所をドラッグ（Esc でやめる）", f, Brushes.White, 24f, 24f);
                // Nothing is outlined until the first drag gives the selection a width.
                if (sel.Width > 0)
                {
                    using (var p = new Pen(MainForm.Amber, 3)) e.Graphics.DrawRectangle(p, sel);
                    using (var f = new Font("Consolas", 11))
                        e.Graphics.DrawString(sel.Width + " × " + sel.Height, f, Brushes.White, sel.X, Math.Max(0, sel.Y - 20));
                }
            };
        }
    }

    // 録画枠と「止める／一時停止」だけの小窓
    internal class RecForm : Form
    {
        /// <summary>
        /// Width in pixels of the amber border drawn around the recorded area.
        /// </summary>
        private const int M = 4;
        private readonly Rectangle r;
        public Label Info = new Label { AutoSize = true, ForeColor = Color.White, Font = new Font("Yu Gothic UI", 10, FontStyle.Bold), Margin = new Padding(6, 6, 6, 0) };
        public Button Stop = new Button { Text = "■ 止めて保存（Ctrl+Alt+G）", AutoSize = true, BackColor = MainForm.Amber, FlatStyle = FlatStyle.Flat };
        public Button Pause = new Button { Text = "⏸ 一時停止", AutoSize = true, FlatStyle = FlatStyle.Flat, ForeColor = Color.White };
        public RecForm(Rectangle area)
        {
            r = area;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            ShowInTaskbar = false;
            // Magenta is the transparency key, so the unpainted interior shows the screen beneath
            // and the frame lies just outside the captured rectangle.
            BackColor = Color.Magenta; TransparencyKey = Color.Magenta;
            // The form grows by M on every side plus 40 pixels at the bottom for the 36-pixel
            // button bar, so the area's top-left lands at client point (M, M).
            Bounds = new Rectangle(r.X - M, r.Y - M, r.Width + M * 2, r.Height + M * 2 + 40);
            var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36, BackColor = Color.FromArgb(30, 30, 30), Padding = new Padding(4, 3, 4, 0) };
            bar.Controls.AddRange(new Control[] { Stop, Pause, Info });
            Controls.Add(bar);
            Paint += (s, e) =>
            {
                using (var b = new SolidBrush(MainForm.Amber))
                {
                    // Top, left, right and bottom strips; the side and bottom strips stop at
                    // r.Height + M * 2 so the button bar below stays unpainted.
                    e.Graphics.FillRectangle(b, 0, 0, Width, M);
                    e.Graphics.FillRectangle(b, 0, 0, M, r.Height + M * 2);
                    e.Graphics.FillRectangle(b, Width - M, 0, M, r.Height + M * 2);
                    e.Graphics.FillRectangle(b, 0, r.Height + M, Width, M);
                }
            };
        }
        /// <summary>
        /// Showing the frame does not take focus from the window the user is about to record.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }
    }

    // 画面の一部を GIF に録画する
    internal class Recorder
    {
        /// <summary>
        /// Flag bit in the CURSORINFO flags that marks the cursor as visible.
        /// </summary>
        private const int CursorShowing = 1;
        private readonly Rectangle r;
        private readonly int fps;
        private readonly bool cursor;
        private readonly string path;
        /// <summary>
        /// Written by the UI thread through Finish and Toggle and read by the worker loop, hence
        /// volatile.
        /// </summary>
        private volatile bool stop, paused;
        private Thread th;
        /// <summary>
        /// Frames, Bytes and Elapsed are written by the worker after each frame and polled by the
        /// UI timer.
        /// </summary>
        public int Frames;
        public long Bytes;
        public TimeSpan Elapsed;
        /// <summary>
        /// Set when Run throws; read once Finish has joined the thread.
        /// </summary>
        public Exception Error;
        public Recorder(Rectangle area, int fps, bool cursor, string path) { r = area; this.fps = fps; this.cursor = cursor; this.path = path; }
        public void Start() { th = new Thread(Run) { IsBackground = true, Priority = ThreadPriority.AboveNormal }; th.Start(); }
        public void Toggle() { paused = !paused; }
        public bool Paused { get { return paused; } }
        /// <summary>
        /// Blocks until Run returns, so Frames, Error and the file are final afterwards; Start must
        /// come first or th is null.
        /// </summary>
        public void Finish() { stop = true; th.Join(); }

        /// <summary>
        /// Worker loop: waits for each due time, captures, maps the frame to palette indices and
        /// appends it, for at most 10 minutes of stopwatch time.
        /// </summary>
        private void Run()
        {
            try
            {
                using (var bmp = new Bitmap(r.Width, r.Height, PixelFormat.Format32bppRgb))
                using (var g = Graphics.FromImage(bmp))
                using (var fs = File.Create(path))
                {
                    GifWriter gif = null;
                    Func<int, byte> map = null;
                    // Buffers are allocated once and reused for every frame.
                    var px = new int[r.Width * r.Height];
                    var idx = new byte[px.Length];
                    var sw = Stopwatch.StartNew();
                    long due = 0, last = 0, pausedAt = 0;
                    // Target interval in milliseconds, e.g. 15 fps gives 66.
                    int want = 1000 / fps;
                    while (!stop && sw.Elapsed.TotalMinutes < 10)
                    {
                        long now = sw.ElapsedMilliseconds;
                        // No frames are taken while paused; pausedAt records when the pause began.
                        if (paused) { if (pausedAt == 0) pausedAt = now; Thread.Sleep(50); continue; }
                        // On resume both schedule marks move forward by the pause length, so the
                        // next frame's delay leaves out the paused time.
                        if (pausedAt > 0) { due += now - pausedAt; last += now - pausedAt; pausedAt = 0; }
                        // Sleeps at most 20 ms at a time so stop and pause are noticed quickly.
                        if (now < due) { Thread.Sleep((int)Math.Min(20, due - now)); continue; }
                        g.CopyFromScreen(r.Location, Point.Empty, r.Size, CopyPixelOperation.SourceCopy);
                        if (cursor) DrawCursor(g);
                        var d = bmp.LockBits(new Rectangle(0, 0, r.Width, r.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
                        // With Format32bppRgb each int is 0xXXRRGGBB on a little-endian machine,
                        // and its top byte is unused.
                        Marshal.Copy(d.Scan0, px, 0, px.Length);
                        bmp.UnlockBits(d);
                        // The palette is built only from the first frame, and every later frame is
                        // mapped to the same colors.
                        if (gif == null)
                        {
                            // Every third pixel is sampled, with the unused top byte masked off.
                            var rgb = px.Where((p, i) => i % 3 == 0).Select(p => p & 0xffffff).ToArray();
                            var pal = Palette.Build(rgb, 255);
                            map = Palette.Mapper(pal, 255);
                            gif = new GifWriter(fs, r.Width, r.Height, pal);
                        }
                        for (int i = 0; i < px.Length; i++) idx[i] = map(px[i]);
                        // GIF delays are in hundredths of a second: 73 ms since the last frame
                        // gives 7, and anything below 2 is raised to 2.
                        int delay = Math.Max(2, (int)Math.Round((now - last) / 10.0));
                        last = now;
                        // The first frame has no previous capture to measure against, so it gets
                        // the nominal interval, e.g. 66 / 10 = 6.
                        gif.Add(idx, Frames == 0 ? want / 10 : delay);
                        Frames++; Bytes = fs.Position; Elapsed = sw.Elapsed;
                        due += want;
                        // After falling behind, the schedule restarts from now instead of firing a
                        // burst of catch-up frames.
                        if (due < now) due = now + want;
                    }
                    // Finishes the writer while fs is still open, since the using block closes the
                    // stream right after.
                    if (gif != null) gif.Dispose();
                }
            }
            catch (Exception e) { Error = e; }
        }

        /// <summary>
        /// Stamps the system cursor onto the captured frame at its screen position minus the area
        /// origin and the cursor's hotspot.
        /// </summary>
        private void DrawCursor(Graphics g)
        {
            var ci = new Native.CURSORINFO { cbSize = Marshal.SizeOf(typeof(Native.CURSORINFO)) };
            if (!Native.GetCursorInfo(ref ci) || (ci.flags & CursorShowing) == 0) return;
            Native.ICONINFO ii;
            int hx = 0, hy = 0;
            if (Native.GetIconInfo(ci.hCursor, out ii))
            {
                hx = ii.xHot; hy = ii.yHot;
                // GetIconInfo hands back bitmap handles that the caller has to delete.
                if (ii.hbmMask != IntPtr.Zero) Native.DeleteObject(ii.hbmMask);
                if (ii.hbmColor != IntPtr.Zero) Native.DeleteObject(ii.hbmColor);
            }
            int x = ci.pt.x - r.X - hx, y = ci.pt.y - r.Y - hy;
            // The -32 margin keeps a cursor that is partly off the left or top edge, so it is
            // still drawn clipped.
            if (x < -32 || y < -32 || x > r.Width || y > r.Height) return;
            // DrawIconEx needs a device context, which is released before the Graphics is used
            // again.
            var hdc = g.GetHdc();
            Native.DrawIconEx(hdc, x, y, ci.hCursor, 0, 0, 0, IntPtr.Zero, 0x3);
            g.ReleaseHdc(hdc);
        }
    }

    internal class MainForm : Form
    {
        /// <summary>
        /// Window message Windows posts when the registered hotkey is pressed.
        /// </summary>
        private const int WM_HOTKEY = 0x0312;
        /// <summary>
        /// MOD_NOREPEAT keeps a held key from firing the hotkey repeatedly.
        /// </summary>
        private const uint MOD_ALT = 0x0001, MOD_CONTROL = 0x0002, MOD_NOREPEAT = 0x4000;
        internal static readonly Color Amber = Color.FromArgb(245, 158, 11);
        private static readonly Color Paper = Color.FromArgb(255, 251, 240);
        private static readonly Color Ink = Color.FromArgb(18, 18, 18);
        /// <summary>
        /// Recordings are saved into a subfolder of the user's Videos folder.
        /// </summary>
        public static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "ネコGIF");
        /// <summary>
        /// Remembered so the "again" button can record the same area without picking it again.
        /// </summary>
        private Rectangle lastArea;
        private Recorder rec;
        private RecForm rf;
        private string lastFile;
        private readonly ComboBox fps = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 90 };
        private readonly CheckBox cur = new CheckBox { Text = "マウスも写す", AutoSize = true, Checked = true };
        private readonly PictureBox view = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White };
        private readonly Label info = new Label { Dock = DockStyle.Bottom, Height = 26, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.DimGray, Padding = new Padding(6, 0, 0, 0) };
        private readonly FlowLayoutPanel after = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 38, Padding = new Padding(6, 4, 6, 0), Visible = false };
        private readonly Button again = new Button { Text = "↻ 前と同じ範囲", AutoSize = true, FlatStyle = FlatStyle.Flat, Enabled = false };
        /// <summary>
        /// A WinForms timer raises Tick on the UI thread, so it can write rf.Info directly.
        /// </summary>
        private Timer tick = new Timer { Interval = 250 };

        public MainForm()
        {
            Text = "ネコGIF（画面の一部を録画して GIF に）";
            BackColor = Paper; Font = new Font("Yu Gothic UI", 9.5f);
            AutoScaleDimensions = new SizeF(96, 96); AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(660, 420); MinimumSize = new Size(560, 300); KeyPreview = true;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            var top = new Panel { Dock = DockStyle.Top, Height = 34, BackColor = Amber };
            var sup = new LinkLabel { Text = "♥ 応援", Dock = DockStyle.Right, Width = 60, TextAlign = ContentAlignment.MiddleCenter, LinkColor = Ink, ActiveLinkColor = Ink };
            sup.LinkClicked += (s, e) => Open("https://gifmaker-site.example/tools/screen-gif/#support");
            top.Controls.Add(new Label { Text = "＝・ω・＝  ネコGIF", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 0, 0), Font = new Font("Yu Gothic UI", 10.5f, FontStyle.Bold) });
            top.Controls.Add(sup); sup.BringToFront();
            fps.Items.AddRange(new object[] { "5 コマ/秒（軽い）", "10 コマ/秒", "15 コマ/秒", "20 コマ/秒（なめらか）" });
            fps.SelectedIndex = 1;
            var pick = new Button { Text = "● 範囲を選んで録画（Ctrl+Alt+G）", AutoSize = true, BackColor = Amber, FlatStyle = FlatStyle.Flat, Font = new Font("Yu Gothic UI", 10, FontStyle.Bold) };
            pick.Click += (s, e) => StartPick();
            // Width 0 means no area has been picked yet.
            again.Click += (s, e) => { if (lastArea.Width > 0) StartRec(lastArea); };
            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 42, Padding = new Padding(6, 6, 6, 0) };
            bar.Controls.AddRange(new Control[] { pick, again, new Label { Text = "なめらかさ", AutoSize = true, Margin = new Padding(10, 8, 2, 0) }, fps, cur });
            var open = new Button { Text = "📂 フォルダで見る", AutoSize = true, FlatStyle = FlatStyle.Flat };
            // The /select switch opens Explorer with the file highlighted.
            open.Click += (s, e) => { if (lastFile != null) Process.Start("explorer.exe", "/select,\"" + lastFile + "\""); };
            var copy = new Button { Text = "📋 ファイルをコピー（貼り付けで送れる）", AutoSize = true, FlatStyle = FlatStyle.Flat };
            // Copies the file as a file-drop list, so pasting into another app attaches the GIF
            // itself.
            copy.Click += (s, e) => { if (lastFile == null) return; Clipboard.SetFileDropList(new StringCollection { lastFile }); info.Text = "コピーしました。チャットやメールに貼り付けると、GIF を送れます"; };
            var del = new Button { Text = "🗑 消す", AutoSize = true, FlatStyle = FlatStyle.Flat };
            del.Click += (s, e) =>
            {
                if (lastFile == null) return;
                // Image.FromFile keeps the file locked, so the preview is disposed before the
                // delete.
                var im = view.Image; view.Image = null; if (im != null) im.Dispose();
                try { File.Delete(lastFile); } catch { }
                lastFile = null; after.Visible = false; info.Text = "消しました";
            };
            after.Controls.AddRange(new Control[] { open, copy, del });
            Controls.Add(view); Controls.Add(after); Controls.Add(info); Controls.Add(bar); Controls.Add(top);
            info.Text = "「範囲を選んで録画」→ 録画したい所をドラッグ → 終わったら「止めて保存」";
            tick.Tick += (s, e) =>
            {
                // Reads values the worker thread is updating; rec is null when no recording is
                // running.
                if (rec != null) rf.Info.Text = (rec.Paused ? "⏸ " : "● ") + rec.Elapsed.ToString("m\\:ss") + "　" + rec.Frames + "コマ　" + SizeText(rec.Bytes);
            };
        }

        /// <summary>
        /// Ctrl+Alt+G toggles: it stops a running recording, otherwise it starts picking.
        /// </summary>
        public void HotKey()
        {
            if (rec != null) StopRec(); else StartPick();
        }

        private void StartPick()
        {
            if (rec != null) return;
            // The main window is minimized and given 250 ms to get out of the way before the
            // overlay appears.
            WindowState = FormWindowState.Minimized;
            Thread.Sleep(250);
            Rectangle area;
            using (var p = new PickForm())
            {
                // On cancel the window is restored and nothing is recorded.
                if (p.ShowDialog() != DialogResult.OK) { WindowState = FormWindowState.Normal; return; }
                area = p.Result;
            }
            StartRec(area);
        }

        private void StartRec(Rectangle area)
        {
            if (rec != null) return;
            lastArea = area; again.Enabled = true;
            WindowState = FormWindowState.Minimized;
            Directory.CreateDirectory(Dir);
            // File names use the start time down to the second.
            lastFile = Path.Combine(Dir, "ネコGIF_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".gif");
            // The index follows the order of the items added to the fps box, e.g. index 1 gives
            // 10.
            int n = new[] { 5, 10, 15, 20 }[fps.SelectedIndex];
            rf = new RecForm(area);
            rf.Stop.Click += (s, e) => StopRec();
            rf.Pause.Click += (s, e) => { rec.Toggle(); rf.Pause.Text = rec.Paused ? "▶ 続ける" : "⏸ 一時停止"; };
            // The frame is shown before the recorder starts.
            rf.Show();
            rec = new Recorder(area, n, cur.Checked, lastFile);
            rec.Start();
            tick.Start();
        }

        private void StopRec()
        {
            if (rec == null) return;
            // The timer stops first so Tick cannot touch rf after it is disposed, and Finish joins
            // the worker before its results are read.
            tick.Stop(); rec.Finish();
            rf.Close(); rf.Dispose(); rf = null;
            var r = rec; rec = null;
            WindowState = FormWindowState.Normal; Activate();
            // A recording with an error or no frames leaves nothing useful, so its file is
            // deleted.
            if (r.Error != null || r.Frames == 0)
            {
                info.Text = "録画できませんでした" + (r.Error != null ? "（" + r.Error.Message + "）" : "");
                try { File.Delete(lastFile); } catch { }
                lastFile = null; return;
            }
            // The new image is set before the old one is disposed, so the PictureBox never holds a
            // disposed image.
            var old = view.Image; view.Image = Image.FromFile(lastFile); if (old != null) old.Dispose();
            after.Visible = true;
            info.Text = "保存しました: " + Path.GetFileName(lastFile) + "（" + r.Elapsed.ToString("m\\:ss") + "・" + r.Frames + "コマ・" + SizeText(new FileInfo(lastFile).Length) + "）";
            Program.Trim();
        }

        /// <summary>
        /// Binary units: 1572864 bytes gives "1.5 MB", 500000 gives "488 KB".
        /// </summary>
        private static string SizeText(long n) { return n >= 1048576 ? (n / 1048576.0).ToString("0.0") + " MB" : (n / 1024.0).ToString("0") + " KB"; }
        private static void Open(string u) { try { Process.Start(u); } catch { } }

        /// <summary>
        /// The hotkey is handled here, and the message then goes on to the base class as usual.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_HOTKEY) HotKey();
            base.WndProc(ref m);
        }

        /// <summary>
        /// RegisterHotKey needs the window handle, so it is called once the handle exists; id 1 is
        /// the only hotkey.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Native.RegisterHotKey(Handle, 1, MOD_ALT | MOD_CONTROL | MOD_NOREPEAT, (uint)Keys.G);
        }
    }

    internal static class Program
    {
        /// <summary>
        /// Forces a collection and then asks Windows to trim the working set, passing -1 for both
        /// sizes; any failure is ignored.
        /// </summary>
        public static void Trim()
        {
            try { GC.Collect(); Native.SetProcessWorkingSetSize(Process.GetCurrentProcess().Handle, (IntPtr)(-1), (IntPtr)(-1)); } catch { }
        }

        [STAThread]
        private static void Main()
        {
            // Any exception from the DPI call is swallowed so startup continues.
            try { Native.SetProcessDpiAwarenessContext((IntPtr)(-4)); } catch { }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            var f = new MainForm();
            // BeginInvoke queues the trim to run after the first show has been processed.
            f.Shown += (s, e) => f.BeginInvoke((Action)Trim);
            Application.Run(f);
        }
    }
}
