/*
 * Checks the JSON reader, the interval setting and the artwork loader. File-based tests first call
 * TestData.NewRoot, which points Program's static paths at a fresh temporary folder, then write
 * their inputs there.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace MasterpieceSaver.Tests
{
    public class RuleTests
    {
        [Fact]
        public void MiniJsonReadsNestingNumbersAsDoubleAndEscapes()
        {
            var root = (Dictionary<string, object>)MiniJson.Parse(
                " {\"a\": [436121, -2.5e1, true, false, null, {\"s\": \"q\\\"b\\\\s\\/n\\nt\\tu\\u00e9\\u65e5\"}], \"e\": {}} ");
            var a = (List<object>)root["a"];
            // Every number comes back as a double, so 436121 is 436121.0 and -2.5e1 is -25.0.
            Assert.Equal(new object[] { 436121.0, -25.0, true, false, null }, a.GetRange(0, 5));
            Assert.Equal("q\"b\\s/n\nt\tu\u00e9\u65e5", ((Dictionary<string, object>)a[5])["s"]);
            Assert.Empty((Dictionary<string, object>)root["e"]);
        }

        /// <summary>
        /// Each case is malformed once: empty input, trailing comma, missing colon, cut-off
        /// literal, trailing text, unknown escape, short unicode escape, bare minus; Parse returns
        /// null rather than throwing.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("[1,]")]
        [InlineData("{\"a\" 1}")]
        [InlineData("tru")]
        [InlineData("[1] x")]
        [InlineData("\"\\q\"")]
        [InlineData("\"\\u12\"")]
        [InlineData("-")]
        public void MiniJsonGivesNullForBadInput(string json)
        {
            Assert.Null(MiniJson.Parse(json));
        }

        /// <summary>
        /// Values are clamped to 3..120 and 7.9 drops to 7; a missing file, missing key, string
        /// value or unparsable file gives 8.
        /// </summary>
        [Theory]
        [InlineData(null, 8)]
        [InlineData("{\"intervalSec\":1}", 3)]
        [InlineData("{\"intervalSec\":500}", 120)]
        [InlineData("{\"intervalSec\":7.9}", 7)]
        [InlineData("{\"intervalSec\":\"20\"}", 8)]
        [InlineData("{}", 8)]
        [InlineData("not json", 8)]
        public void SettingsClampAndFallBackToDefault(string json, int expected)
        {
            TestData.NewRoot();
            if (json != null) File.WriteAllText(Program.SettingsPath, json);
            Assert.Equal(expected, Settings.LoadSec());
        }

        [Fact]
        public void LoadArtworksDropsRowsWhoseImageIsGone()
        {
            TestData.NewRoot();
            // A one-byte file is enough for its row to be kept.
            File.WriteAllBytes(Path.Combine(Program.ImagesDir, "met1.jpg"), new byte[1]);
            File.WriteAllText(Program.ArtJsonPath,
                "[{\"file\":\"met1.jpg\",\"title\":\"Kept\",\"id\":1,\"added\":5}," +
                "{\"file\":\"gone.jpg\",\"title\":\"Gone\"}]");

            List<Artwork> coll = Program.LoadArtworks();
            Assert.Single(coll);
            Assert.Equal("Kept", coll[0].Title);
            // The numeric id 1 is read back as the string "1".
            Assert.Equal("1", coll[0].Id);
            Assert.Equal(5, coll[0].Added);
        }

        [Fact]
        public void LoadArtworksScansImagesWhenArtJsonYieldsNothing()
        {
            TestData.NewRoot();
            string jpg = Path.Combine(Program.ImagesDir, "a.jpg");
            File.WriteAllBytes(jpg, new byte[1]);
            File.WriteAllBytes(Path.Combine(Program.ImagesDir, "notes.txt"), new byte[1]);
            // The only row names a missing file, so loading falls back to scanning images: a.jpg
            // is found by full path and notes.txt is skipped.
            File.WriteAllText(Program.ArtJsonPath, "[{\"file\":\"gone.jpg\"}]");

            List<Artwork> coll = Program.LoadArtworks();
            Assert.Single(coll);
            Assert.Equal(jpg, coll[0].File);
        }
    }
}
