/*
 * Drives a real MainForm through its buttons; xUnit builds a new instance, and so a new form, for
 * each test. Mouse and key input reach the picker by calling its protected On methods through
 * reflection. Results are read from button texts, the bottom status label and the recording bar's
 * bounds, and the tests that save a file remove it from MainForm.Dir.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;
using Timer = System.Windows.Forms.Timer;

namespace SyroVia
{
    public class UiTests : IDisposable
    {
        readonly MainForm f = new MainForm();
        public UiTests() { f.Show(); GifTests.Pump(200); }
        /// <summary>
        /// Clicking the bar's stop button ends any recording a test left running, so the next test
        /// starts with no bar.
        /// </summary>
        public void Dispose() { if (Bar() != null) Btn(Bar(), "■").PerformClick(); f.Dispose(); }

        /// <summary>
        /// Finds OnMouseDown and the like on the runtime type, so the form's own handlers run as
        /// they would for real input.
        /// </summary>
        static void Raise(Control c, string ev, EventArgs e) { c.GetType().GetMethod("On" + ev, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { e }); }
        static MouseEventArgs At(int x, int y) { return new MouseEventArgs(MouseButtons.Left, 1, x, y, 0); }
        /// <summary>
        /// The points are client coordinates: the button goes down at x,y and comes up w,h further
        /// on.
        /// </summary>
        static void Drag(PickForm p, int x, int y, int w, int h) { Raise(p, "MouseDown", At(x, y)); Raise(p, "MouseMove", At(x + w, y + h)); Raise(p, "MouseUp", At(x + w, y + h)); }
        /// <summary>
        /// Matches by prefix, so a caption can carry more text after it; the first match wins.
        /// </summary>
        Button Btn(Control c, string text) { return GifTests.All(c).OfType<Button>().First(b => b.Text.StartsWith(text)); }
        /// <summary>
        /// The status is the last bottom-docked label in depth-first order.
        /// </summary>
        string Info() { return GifTests.All(f).OfType<Label>().Last(l => l.Dock == DockStyle.Bottom).Text; }
        /// <summary>
        /// Returns null when no recording bar is open; more than one bar would throw.
        /// </summary>
        static RecForm Bar() { return Application.OpenForms.OfType<RecForm>().SingleOrDefault(); }
        /// <summary>
        /// Polls up to 50 times, about 5 s, and returns either way, so callers assert afterwards.
        /// </summary>
        static void Until(Func<bool> c) { for (int i = 0; i < 50 && !c(); i++) GifTests.Pump(100); }

        // The picker is modal, so what the user does in it is queued on a timer before it opens.
        static void InPicker(Action<PickForm> a)
        {
            var t = new Timer { Interval = 100 };
            // Ticks run inside the modal loop. The timer is disposed before acting, so the action
            // runs once, on the first tick that finds a picker.
            t.Tick += (s, e) => { var p = Application.OpenForms.OfType<PickForm>().FirstOrDefault(); if (p == null) return; t.Dispose(); a(p); };
            t.Start();
        }

        // Picks 101 × 57 at 200,150 with the pick button and records for a while.
        RecForm Record()
        {
            // The drag is queued first because the picker is modal.
            InPicker(p => Drag(p, 200, 150, 101, 57));
            Btn(f, "● 範囲を選んで録画").PerformClick();
            GifTests.Pump(800);
            return Bar();
        }

        string Save()
        {
            Btn(Bar(), "■ 止めて保存").PerformClick();
            // Without a match the group is empty and the path becomes the folder itself.
            var name = Regex.Match(Info(), "^保存しました: (ネコGIF_\\d{8}_\\d{6}\\.gif)（").Groups[1].Value;
            return Path.Combine(MainForm.Dir, name);
        }

        [Fact]
        public void PickerTakesEvenAreaOfABigEnoughDragAndEscCancels()
        {
            using (var p = new PickForm())
            {
                p.Show();
                // A 15 × 40 drag is too small, so the picker stays open.
                Drag(p, 10, 10, 15, 40);
                Assert.Equal(DialogResult.None, p.DialogResult);
                Drag(p, 10, 20, 101, 57);
                Assert.Equal(DialogResult.OK, p.DialogResult);
                var vs = SystemInformation.VirtualScreen;
                // 101 × 57 rounds down to the even 100 × 56, and the client points are offset by
                // the virtual screen's origin.
                Assert.Equal(new Rectangle(10 + vs.X, 20 + vs.Y, 100, 56), p.Result);
            }
            InPicker(p => Raise(p, "KeyDown", new KeyEventArgs(Keys.Escape)));
            Btn(f, "● 範囲を選んで録画").PerformClick();
            // After Esc the main window is back to normal and no recording starts.
            Assert.Equal(FormWindowState.Normal, f.WindowState);
            Assert.Null(Bar());
        }

        [Fact]
        public void RecordingBarStandsAroundTheAreaAndCounts()
        {
            var rf = Record();
            // The bar surrounds the area at 200,150, 100 × 56, with 4 px on the left, top and
            // right and 44 px below.
            Assert.Equal(new Rectangle(196, 146, 108, 104), rf.Bounds);
            Assert.True(Btn(rf, "⏸ 一時停止").Visible);
            Assert.Matches("^● 0:00　[1-9]\\d*コマ　\\d+ KB$", rf.Info.Text);
            File.Delete(Save());
        }

        [Fact]
        public void PauseStopsFramesUntilResumed()
        {
            var rf = Record();
            var pause = Btn(rf, "⏸ 一時停止");
            pause.PerformClick(); GifTests.Pump(500);
            Assert.Equal("▶ 続ける", pause.Text);
            var n = Regex.Match(rf.Info.Text, "(\\d+)コマ").Value;
            GifTests.Pump(600);
            // While paused, the status starts with ⏸ and the frame count stays put; after
            // resuming, the count moves on.
            Assert.StartsWith("⏸ ", rf.Info.Text);
            Assert.Equal(n, Regex.Match(rf.Info.Text, "(\\d+)コマ").Value);
            pause.PerformClick(); GifTests.Pump(600);
            Assert.Equal("⏸ 一時停止", pause.Text);
            Assert.NotEqual(n, Regex.Match(rf.Info.Text, "(\\d+)コマ").Value);
            File.Delete(Save());
        }

        [Fact]
        public void StopSavesAndShowsTheGif()
        {
            Record();
            var path = Save();
            Assert.Null(Bar());
            Assert.True(File.Exists(path));
            Assert.NotNull(GifTests.All(f).OfType<PictureBox>().Single().Image);
            Assert.Matches("（0:0\\d・[1-9]\\d*コマ・\\d+ KB）$", Info());
            Assert.True(Btn(f, "🗑 消す").Visible);
            Btn(f, "🗑 消す").PerformClick();
        }

        [Fact]
        public void FailedRecordingSaysSoAndLeavesNoFile()
        {
            // A folder in the way of the next few seconds' file names makes the file fail to open.
            var now = DateTime.Now;
            // Covers now and the next three seconds in the same name format as saves, so whichever
            // of those seconds names the file finds a folder there.
            var dirs = Enumerable.Range(0, 4).Select(i => Path.Combine(MainForm.Dir, "ネコGIF_" + now.AddSeconds(i).ToString("yyyyMMdd_HHmmss") + ".gif")).ToArray();
            foreach (var d in dirs) Directory.CreateDirectory(d);
            try
            {
                Record();
                Btn(Bar(), "■ 止めて保存").PerformClick();
                Assert.StartsWith("録画できませんでした（", Info());
                Assert.False(Btn(f, "🗑 消す").Visible);
                Assert.DoesNotContain(Directory.GetFiles(MainForm.Dir), x => dirs.Contains(x));
            }
            finally { foreach (var d in dirs) Directory.Delete(d); }
        }

        [Fact]
        public void AgainRecordsTheSameAreaWithoutThePicker()
        {
            var again = Btn(f, "↻ 前と同じ範囲");
            // Disabled before any area has been recorded.
            Assert.False(again.Enabled);
            var first = Record().Bounds;
            File.Delete(Save());
            Assert.True(again.Enabled);
            again.PerformClick();
            Assert.Empty(Application.OpenForms.OfType<PickForm>());
            // The bar comes back at the same bounds and no picker is shown.
            Assert.Equal(first, Bar().Bounds);
            GifTests.Pump(300);
            File.Delete(Save());
        }

        /// <summary>
        /// These are libc calls; file descriptor 1 is standard output.
        /// </summary>
        [DllImport("libc")] static extern int dup(int fd);
        [DllImport("libc")] static extern int dup2(int fd, int to);

        [Fact]
        public void ShowInFolderAsksExplorerForTheFile()
        {
            Record();
            var path = Save();
            var log = Path.GetTempFileName();
            // The stand-in prints on the standard output it inherits, so ours goes to a file for a while.
            using (var fs = new FileStream(log, FileMode.Append))
            {
                // Keeps a copy of the current standard output so it can be put back.
                int keep = dup(1);
                // Points descriptor 1 at the log file until the restore below.
                dup2((int)fs.SafeFileHandle.DangerousGetHandle(), 1);
                Btn(f, "📂 フォルダで見る").PerformClick();
                // Waits for the click's output to reach the log.
                Until(() => new FileInfo(log).Length > 0);
                dup2(keep, 1);
            }
            // Expects the exact command line that opens the folder with the file selected.
            Assert.Equal("explorer /select," + path, File.ReadAllText(log).Trim());
            Btn(f, "🗑 消す").PerformClick();
        }

        [Fact]
        public void CopyPutsTheFileOnTheClipboard()
        {
            Record();
            var path = Save();
            Btn(f, "📋 ファイルをコピー").PerformClick();
            // The clipboard holds exactly the saved file as a file drop list.
            Assert.Equal(new[] { path }, Clipboard.GetFileDropList().Cast<string>());
            Assert.StartsWith("コピーしました", Info());
            Btn(f, "🗑 消す").PerformClick();
        }

        [Fact]
        public void DeleteRemovesTheFileAndTheButtons()
        {
            Record();
            var path = Save();
            Btn(f, "🗑 消す").PerformClick();
            Assert.False(File.Exists(path));
            Assert.Null(GifTests.All(f).OfType<PictureBox>().Single().Image);
            Assert.False(Btn(f, "📂 フォルダで見る").Visible);
            Assert.Equal("消しました", Info());
        }

        [Fact]
        public void HotKeyStartsAPickAndThenStopsAndSaves()
        {
            // Ctrl+Alt+G is pressed through X, as a user would, so it passes through RegisterHotKey.
            Action press = () => Process.Start("xdotool", "key ctrl+alt+g");
            InPicker(p => Drag(p, 200, 150, 101, 57));
            press();
            // The first press opens the picker, and its queued drag starts the recording.
            Until(() => Bar() != null);
            Assert.NotNull(Bar());
            GifTests.Pump(300);
            // A press while recording stops and saves.
            press();
            Until(() => Bar() == null);
            Assert.Null(Bar());
            Assert.StartsWith("保存しました", Info());
            Btn(f, "🗑 消す").PerformClick();
        }
    }
}
