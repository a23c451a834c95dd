using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace MasterpieceSaver.Tests
{
    public class JobTests
    {
        private static bool Near(Color c, int r, int g, int b)
        {
            return Math.Abs(c.R - r) < 12 && Math.Abs(c.G - g) < 12 && Math.Abs(c.B - b) < 12;
        }

        [Fact]
        public void FirstRunSeedsArtJsonAndImages()
        {
            TestData.NewRoot();
            Seeder.EnsureSeeded();

            List<Artwork> coll = Program.LoadArtworks();
            Assert.Equal(3, coll.Count);
            Assert.All(coll, a => Assert.Contains("Placeholder", a.Title));
            Assert.All(coll, a => Assert.True(File.Exists(Path.Combine(Program.ImagesDir, a.File))));
        }

        [Fact]
        public void ShotWritesFrameWithPaintingAndCaption()
        {
            string root = TestData.NewRoot();
            string png = Path.Combine(root, "out.png");
            TestData.RunExe(root, "/shot \"" + png + "\" 0");

            using (var bmp = new Bitmap(png))
            {
                Assert.Equal(new Size(1920, 1080), bmp.Size);
                // The first seed (brown) fills the middle; its caption is white text below it.
                Assert.True(Near(bmp.GetPixel(960, 470), 107, 79, 58), bmp.GetPixel(960, 470).ToString());
                bool text = false;
                for (int x = 60; x < 900 && !text; x++)
                    for (int y = 950; y < 1070 && !text; y++)
                        text = bmp.GetPixel(x, y).R > 200;
                Assert.True(text, "no caption drawn");
            }
        }

        [Fact]
        public void FrameInsideFadeBlendsTheTwoPaintings()
        {
            TestData.NewRoot();
            Seeder.EnsureSeeded();
            int hold = Settings.IntervalMs();
            using (var form = new SaverForm(new Rectangle(0, 0, 1920, 1080), Program.LoadArtworks()))
            {
                Func<int, Color> at = ms => { using (Bitmap b = form.RenderShot(1920, 1080, ms)) return b.GetPixel(960, 470); };
                Color before = at(hold - 500), mid = at(hold + Program.FadeMs / 2), after = at(hold + Program.FadeMs + 500);
                Assert.True(Near(before, 107, 79, 58), before.ToString());
                Assert.True(Near(after, 58, 90, 107), after.ToString());
                Assert.False(Near(mid, before.R, before.G, before.B) || Near(mid, after.R, after.G, after.B), mid.ToString());
            }
        }

        [Fact]
        public void SaverCoversScreenAndKeyPressEndsIt()
        {
            string root = TestData.NewRoot();
            Func<string[]> windows = () => TestData.Tool("xdotool", "search --onlyvisible --name \"\"").Split('\n');
            string[] before = windows();
            using (Process p = TestData.StartExe(root, "/s"))
            {
                string win = "";
                for (int i = 0; i < 100 && win.Length == 0; i++)
                {
                    Thread.Sleep(100);
                    win = windows().Except(before).FirstOrDefault() ?? "";
                }
                Assert.NotEqual("", win);
                string[] screen = TestData.Tool("xdotool", "getdisplaygeometry").Split(' ');
                string geo = TestData.Tool("xdotool", "getwindowgeometry --shell " + win);
                Assert.Contains("X=0\nY=0\nWIDTH=" + screen[0] + "\nHEIGHT=" + screen[1], geo);

                TestData.Tool("xdotool", "key space");
                bool ended = p.WaitForExit(10000);
                if (!ended) p.Kill();
                Assert.True(ended, "a key press did not end the saver");
            }
        }

        [Fact]
        public void SettingsOkSavesAndCancelDoesNot()
        {
            TestData.NewRoot();
            Action<string> setAndClick = button =>
            {
                using (var form = new SettingsForm())
                {
                    form.Show();
                    form.Controls.OfType<NumericUpDown>().Single().Value = 30;
                    form.Controls.OfType<Button>().Single(b => b.Text == button).PerformClick();
                }
            };

            setAndClick("Cancel");
            Assert.False(File.Exists(Program.SettingsPath));
            setAndClick("OK");
            Assert.Equal(30, Settings.LoadSec());
        }

        [Fact]
        public void PreviewReturnsAtOnce()
        {
            string root = TestData.NewRoot();
            var clock = Stopwatch.StartNew();
            TestData.RunExe(root, "/p");
            Assert.True(clock.ElapsedMilliseconds < 10000);
            Assert.False(File.Exists(Program.ArtJsonPath));
        }
    }
}
