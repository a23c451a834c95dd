using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace MasterpieceSaver.Tests
{
    /// <summary>The stand-in Met API (stubs/MetApi), started once on a free port.</summary>
    public class MetStub : IDisposable
    {
        private readonly Process _process;
        public readonly string Base;

        public MetStub()
        {
            ProcessStartInfo psi = TestData.Mono("MetApi.exe", FreePort().ToString());
            psi.RedirectStandardOutput = true;
            _process = Process.Start(psi);
            // It prints its base address once it listens.
            Base = _process.StandardOutput.ReadLine().Replace("listening on ", "");
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public Dictionary<string, object> Get(string path)
        {
            using (var wc = new WebClient()) return (Dictionary<string, object>)MiniJson.Parse(wc.DownloadString(Base + path));
        }

        public void Dispose() { _process.Kill(); }
    }

    public class GrowTests : IClassFixture<MetStub>
    {
        private readonly MetStub _met;
        private static readonly string Today = DateTime.Now.ToString("yyyy-MM-dd");

        public GrowTests(MetStub met) { _met = met; }

        private static void SeedWithExtraRows(IEnumerable<string> ids)
        {
            Seeder.EnsureSeeded();
            List<Artwork> coll = Program.LoadArtworks();
            foreach (string id in ids)
            {
                var a = new Artwork();
                a.File = "old" + id + ".jpg";
                a.Id = id;
                a.Added = coll.Count;
                File.WriteAllBytes(Path.Combine(Program.ImagesDir, a.File), new byte[1]);
                coll.Add(a);
            }
            Updater.SaveCollection(coll);
        }

        [Fact]
        public void GrowAddsOnePublicDomainPaintingOnceADay()
        {
            string root = TestData.NewRoot();
            TestData.RunExe(root, "/grow", _met.Base);

            List<Artwork> coll = Program.LoadArtworks();
            Assert.Equal(4, coll.Count);
            Artwork added = coll.Single(a => !string.IsNullOrEmpty(a.Id));
            Assert.Equal("met" + added.Id + ".jpg", added.File);
            Dictionary<string, object> obj = _met.Get("/objects/" + added.Id);
            Assert.Equal(true, obj["isPublicDomain"]);
            Assert.Equal(new[] { obj["title"], obj["artistDisplayName"], obj["objectDate"] },
                new object[] { added.Title, added.Artist, added.Date });
            using (var img = new Bitmap(Path.Combine(Program.ImagesDir, added.File)))
                Assert.Equal(1920, Math.Max(img.Width, img.Height));
            Assert.Contains(Today, File.ReadAllText(Program.StatePath));

            string before = File.ReadAllText(Program.ArtJsonPath);
            TestData.RunExe(root, "/grow", _met.Base);
            Assert.Equal(before, File.ReadAllText(Program.ArtJsonPath));
        }

        [Fact]
        public void GrowAtCapDropsTheOldestSeedWithItsFile()
        {
            string root = TestData.NewRoot();
            SeedWithExtraRows(Enumerable.Range(1, Program.MaxCollection - 3).Select(i => "9" + i));
            TestData.RunExe(root, "/grow", _met.Base);

            List<Artwork> coll = Program.LoadArtworks();
            Assert.Equal(Program.MaxCollection, coll.Count);
            Assert.Single(coll, a => a.File.StartsWith("met"));
            Assert.Equal(2, coll.Count(a => a.File.StartsWith("placeholder")));
            Assert.Equal(2, Directory.GetFiles(Program.ImagesDir, "placeholder*").Length);
        }

        [Fact]
        public void SaverWithNothingToShowStillGrowsBeforeItEnds()
        {
            string root = TestData.NewRoot();
            Seeder.EnsureSeeded();
            foreach (string f in Directory.GetFiles(Program.ImagesDir)) File.Delete(f);

            TestData.RunExe(root, "/s", _met.Base);
            Assert.StartsWith("met", Program.LoadArtworks().Single().File);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void GrowAddsNothingButMarksTheDayWhenApiIsDownOrFindsNothingNew(bool apiDown)
        {
            string root = TestData.NewRoot();
            // Every object the stand-in holds is already in the collection.
            SeedWithExtraRows(apiDown ? new string[0]
                : ((List<object>)_met.Get("/search?q=")["objectIDs"]).Select(id => ((double)id).ToString()));
            string before = File.ReadAllText(Program.ArtJsonPath);

            TestData.RunExe(root, "/grow",
                apiDown ? "http://127.0.0.1:" + MetStub.FreePort() + "/public/collection/v1" : _met.Base);
            Assert.Equal(before, File.ReadAllText(Program.ArtJsonPath));
            Assert.Contains(Today, File.ReadAllText(Program.StatePath));
        }
    }
}
