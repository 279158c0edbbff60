/*
 * Tests the recorder and the GIF writer end to end on a live desktop. A solid-coloured form is put
 * on screen, an area of it is recorded with the message loop pumped, and the file is decoded back
 * through System.Drawing to check pixels, frame count and delays. The palette and the LZW table
 * reset are also tested directly, and the static helpers are shared with the UI tests.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace SyroVia
{
    public class GifTests
    {
        /// <summary>
        /// Keeps the message loop running for ms milliseconds, so forms paint and timers on this
        /// thread fire while a test waits.
        /// </summary>
        internal static void Pump(int ms) { var sw = Stopwatch.StartNew(); while (sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(10); } }
        /// <summary>
        /// Goes depth first, putting each control before its own children.
        /// </summary>
        internal static Control[] All(Control c) { return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x))).ToArray(); }

        internal static Form Paper(Color c)
        {
            // The form covers screen 100..400 × 100..300, and each recorded area lies inside it;
            // the pump lets it paint before any capture.
            var f = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(100, 100, 300, 200), BackColor = c };
            f.Show(); Pump(300);
            return f;
        }

        // Frames of a GIF file with each frame's delay in hundredths.
        internal static Tuple<Bitmap, int>[] Decode(string path)
        {
            // libgdiplus gives each frame's own delay once that frame is active.
            using (var im = Image.FromFile(path))
                return Enumerable.Range(0, im.GetFrameCount(FrameDimension.Time)).Select(i => { im.SelectActiveFrame(FrameDimension.Time, i); return Tuple.Create(new Bitmap(im), BitConverter.ToInt32(im.GetPropertyItem(0x5100).Value, 0)); }).ToArray();
        }

        static Recorder Record(Rectangle area, bool cursor, int ms, string path)
        {
            var r = new Recorder(area, 10, cursor, path);
            r.Start(); Pump(ms); r.Finish();
            Assert.Null(r.Error);
            return r;
        }

        [Fact]
        public void Start()
        {
            // Main runs on its own STA thread, as Windows Forms needs, and the loop below waits up
            // to 10 s for its form's handle.
            var t = new Thread(() => typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null));
            t.SetApartmentState(ApartmentState.STA); t.Start();
            MainForm f = null;
            for (int i = 0; i < 100 && (f == null || !f.IsHandleCreated); i++) { Thread.Sleep(100); f = Application.OpenForms.OfType<MainForm>().FirstOrDefault(); }
            // Invoke runs the checks on the form's thread; closing the form lets Main return, so
            // the join can succeed.
            f.Invoke((Action)(() =>
            {
                Assert.True(f.Visible);
                var c = All(f);
                Assert.Contains(c, x => x is Button && x.Text.StartsWith("● 範囲を選んで録画"));
                var fps = c.OfType<ComboBox>().Single();
                Assert.Equal(4, fps.Items.Count);
                Assert.Equal("10 コマ/秒", fps.Text);
                Assert.True(c.OfType<CheckBox>().Single(x => x.Text == "マウスも写す").Checked);
                f.Close();
            }));
            Assert.True(t.Join(5000));
        }

        [Fact]
        public void RecordsArea()
        {
            var path = Path.GetTempFileName();
            using (var f = Paper(Color.Red))
            {
                var r = Record(new Rectangle(150, 150, 120, 80), false, 1000, path);
                Assert.True(r.Frames > 0);
                var fr = Decode(path);
                Assert.Equal(r.Frames, fr.Length);
                // Picture point 60,40 is screen 210,190, well inside the red form.
                Assert.All(fr, x => Assert.Equal(Color.Red.ToArgb(), x.Item1.GetPixel(60, 40).ToArgb()));
                // The first frame gets the nominal 10 hundredths; the rest add up to the time
                // recorded after it.
                Assert.Equal(10, fr[0].Item2);
                // Hundredths times 10 give milliseconds; the sum may fall 200 ms under the elapsed
                // time or go 5 ms per frame over it.
                Assert.InRange(fr.Skip(1).Sum(x => x.Item2) * 10, r.Elapsed.TotalMilliseconds - 200, r.Elapsed.TotalMilliseconds + 5 * fr.Length);
            }
            File.Delete(path);
        }

        [Theory]
        [InlineData(true, 200, true)]
        [InlineData(false, 200, false)]
        [InlineData(true, 50, false)]
        public void MouseInPicture(bool cursor, int at, bool seen)
        {
            var path = Path.GetTempFileName();
            using (var f = Paper(Color.Red))
            {
                Cursor.Position = new Point(at, at); Pump(100);
                Record(new Rectangle(150, 150, 120, 80), cursor, 300, path);
                // Picture point 53,53 is screen 203,203, a little down and right of the cursor's
                // hotspot at 200,200. At 50,50 the cursor is outside the area, so the pixel stays
                // red even when the cursor is recorded.
                var px = Decode(path).Last().Item1.GetPixel(200 - 150 + 3, 200 - 150 + 3).ToArgb();
                Assert.Equal(seen, px != Color.Red.ToArgb());
            }
            File.Delete(path);
        }

        [Fact]
        public void PaletteMapsFewColoursExactlyAndManyToTheNearest()
        {
            var few = new[] { 0x102030, 0x102031, 0xff0000, 0x102030 };
            // Three distinct colours, fewer than max, come back as the palette itself, so each one
            // maps exactly.
            var pal = Palette.Build(few, 255);
            var map = Palette.Mapper(pal, 255);
            Assert.Equal(3, pal.Length);
            Assert.All(few, c => Assert.Equal(c, pal[map(c)]));
            // The mapper masks off the top byte, so an alpha byte changes nothing.
            Assert.Equal(map(0x102031), map(unchecked((int)0xff102031)));

            var rnd = new Random(1);
            var many = Enumerable.Range(0, 3000).Select(i => rnd.Next(1 << 24)).ToArray();
            pal = Palette.Build(many, 255);
            map = Palette.Mapper(pal, 255);
            Func<int, int, int> dist = (a, b) => Enumerable.Range(0, 3).Select(k => (a >> k * 8 & 255) - (b >> k * 8 & 255)).Sum(d => d * d);
            Assert.Equal(255, pal.Length);
            // Ties are allowed: only the chosen entry's distance has to be the least.
            Assert.All(many, c => Assert.Equal(pal.Min(q => dist(c, q)), dist(c, pal[map(c)])));
        }

        [Fact]
        public void FrameLongerThanTheCodeTableDecodes()
        {
            var rnd = new Random(2);
            // These are 256 distinct colours, so each index decodes to a colour of its own.
            var pal = Enumerable.Range(0, 256).Select(i => i * 0x010101 ^ 0x00ff00).ToArray();
            // Runs of 50 with every seventh byte random give many new pairs, so the code table
            // fills and is started afresh within this one frame.
            var px = Enumerable.Range(0, 200 * 150).Select(i => (byte)(i % 7 == 0 ? rnd.Next(256) : i / 50 % 256)).ToArray();
            var ms = new MemoryStream();
            // Disposing writes the trailer before the bytes are read back.
            using (var g = new GifWriter(ms, 200, 150, pal)) g.Add(px, 10);
            using (var b = new Bitmap(new MemoryStream(ms.ToArray())))
                for (int i = 0; i < px.Length; i++) Assert.Equal(pal[px[i]], b.GetPixel(i % 200, i / 200).ToArgb() & 0xffffff);
        }
    }
}
