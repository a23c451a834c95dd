/*
 * Runs as a Windows screensaver that shows locally stored paintings and grows the collection by at
 * most one painting per day. Main picks a mode from the first argument, and every mode except
 * preview first calls Seeder.EnsureSeeded so that art.json exists. The saver loads the list
 * through LoadArtworks, shuffles it and hands the same list to one form per screen. It also starts
 * Updater.RunDailyGrow on a low-priority thread. The grow reads and rewrites the same files
 * (art.json, state.json, images and tmp under DataDir), so a painting it adds appears only from
 * the next launch.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace MasterpieceSaver
{
    /// <summary>
    /// One painting entry, as read from or written to art.json. File is either a name relative to
    /// ImagesDir or a rooted path; the directory-scan fallback in LoadArtworks stores full paths.
    /// Added orders entries for EnforceCap, so the seeds, with 0, count as the oldest.
    /// </summary>
    internal class Artwork
    {
        public string File;   // file name inside DataDir\images\
        public string Title;
        public string Artist;
        public string Date;
        public string Id;     // Met objectID ("" for seeds)
        public long Added;    // unix ms; 0 for seeds
    }

    internal static class Typo
    {
        /// <summary>
        /// True when any char is at or above U+3000. That takes in the CJK blocks and every UTF-16
        /// code unit above them, including surrogate halves. Null or empty gives false.
        /// </summary>
        public static bool HasCjk(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            foreach (char c in s) { if (c >= 0x3000) return true; }
            return false;
        }
        /// <summary>
        /// Returns a new Font that the caller owns and must dispose. Text with CJK chars gets the
        /// CJK family, so those glyphs do not fall back to another face.
        /// </summary>
        public static Font Heading(string text, float size, GraphicsUnit unit)
        {
            return new Font(HasCjk(text) ? "游明朝 Demibold" : "Sitka Heading", size, FontStyle.Regular, unit);
        }
        /// <summary>
        /// Same choice as Heading, but with the regular-weight families for body text.
        /// </summary>
        public static Font Body(string text, float size, GraphicsUnit unit)
        {
            return new Font(HasCjk(text) ? "游明朝" : "Sitka Text", size, FontStyle.Regular, unit);
        }
    }

    internal static class Program
    {
        /// <summary>
        /// Every path below hangs off %AppData%\MasterpieceSaver. These are static fields
        /// initialised in declaration order, so DataDir is set before the paths that use it.
        /// </summary>
        public static string DataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MasterpieceSaver");
        public static string ImagesDir = Path.Combine(DataDir, "images");
        public static string ArtJsonPath = Path.Combine(DataDir, "art.json");
        public static string StatePath = Path.Combine(DataDir, "state.json");
        public static string SettingsPath = Path.Combine(DataDir, "settings.json");
        public static string TmpDir = Path.Combine(DataDir, "tmp");

        public const int DisplayMs = 8000;
        public const int FadeMs = 1500;
        /// <summary>
        /// Upper bound on collection size; Updater.EnforceCap trims to it after each add.
        /// </summary>
        public const int MaxCollection = 90;

        /// <summary>
        /// Marks the process DPI-aware so that Screen.Bounds and rendering use physical pixels
        /// rather than scaled ones. The call sits in a try/catch because the entry point may be
        /// missing.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        /// <summary>
        /// Windows launches screensavers with /s (run), /c (configure) or /p (preview), sometimes
        /// with a suffix such as "/c:1234". Prefix matching maps these to one mode, and no argument
        /// or an unknown one runs the saver.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            try { SetProcessDPIAware(); } catch { }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            string mode = "/s";
            if (args != null && args.Length > 0)
            {
                // Lower-casing first lets "/S" and "/C" match as well.
                string a = args[0].Trim().ToLowerInvariant();
                if (a.StartsWith("/c")) mode = "/c";
                else if (a.StartsWith("/p")) mode = "/p";
                else if (a.StartsWith("/grow")) mode = "/grow";
                else if (a.StartsWith("/shot")) mode = "/shot"; // internal: render one PNG frame for preview review
                else mode = "/s";
            }

            // /grow does one grow pass synchronously and exits, with no window.
            if (mode == "/grow")
            {
                Seeder.EnsureSeeded();
                Updater.RunDailyGrow();
                return;
            }

            if (mode == "/shot")
            {
                // internal review hook: render a frame to PNG and exit
                Seeder.EnsureSeeded();
                List<Artwork> shotColl = LoadArtworks();
                if (shotColl.Count == 0) return;
                // Optional args: args[1] is the output PNG path (default DataDir\shot.png) and
                // args[2] is the time offset in ms. A non-numeric offset makes TryParse leave atMs
                // at 0.
                string outPath = args.Length > 1 ? args[1] : Path.Combine(DataDir, "shot.png");
                int atMs = 0;
                if (args.Length > 2) int.TryParse(args[2], out atMs);
                // Renders at a fixed 1920x1080 regardless of the attached screens.
                using (var sf = new SaverForm(new Rectangle(0, 0, 1920, 1080), shotColl))
                using (Bitmap bmp = sf.RenderShot(1920, 1080, atMs))
                {
                    if (bmp != null) bmp.Save(outPath, ImageFormat.Png);
                }
                return;
            }

            // The settings dialog runs after seeding, so it has a collection on disk to work with.
            if (mode == "/c")
            {
                Seeder.EnsureSeeded();
                Application.Run(new SettingsForm());
                return;
            }

            if (mode == "/p")
            {
                return; // no lightweight preview needed
            }

            // ----- /s : run the saver -----
            Seeder.EnsureSeeded();
            // Loaded before the grow thread starts, so this run's list never includes what the
            // grow adds.
            List<Artwork> coll = LoadArtworks();

            // kick the daily grow in the background so screen startup is never blocked
            try
            {
                // The grow rewrites art.json and images on disk while this run keeps the list
                // already loaded above, so a newly added painting appears from the next launch.
                // IsBackground lets the process exit without waiting for a slow download. With
                // nothing to show, a foreground thread keeps the process alive until the grow ends.
                var t = new Thread(delegate() { Updater.RunDailyGrow(); });
                t.IsBackground = coll.Count > 0;
                t.Priority = ThreadPriority.BelowNormal;
                t.Start();
            }
            catch { }

            // Returns only after the grow thread has started, so a first run with no images can
            // still fetch one.
            if (coll.Count == 0) return;

            // Shuffles in place once; every screen's form gets the same shuffled list.
            Shuffle(coll);

            var forms = new List<Form>();
            // One form per screen, each sized to that screen's full bounds.
            foreach (Screen s in Screen.AllScreens)
                forms.Add(new SaverForm(s.Bounds, coll));
            if (forms.Count == 0) return;   // never hold a desktop-owning app without visible faces
            try { Cursor.Hide(); } catch { }
            Application.Run(new MultiFormContext(forms));
        }

        // ---------- data ----------
        public static List<Artwork> LoadArtworks()
        {
            // Reads art.json and keeps only entries with a non-empty "file" whose image exists on
            // disk. Any parse or IO error is swallowed. Entries added before the error are kept,
            // and the directory scan below then runs only if none were.
            var coll = new List<Artwork>();

            if (File.Exists(ArtJsonPath))
            {
                try
                {
                    string json = File.ReadAllText(ArtJsonPath, Encoding.UTF8);
                    object root = MiniJson.Parse(json);
                    // A top-level value that is not an array is treated like an empty file.
                    List<object> arr = root as List<object>;
                    if (arr != null)
                    {
                        foreach (object o in arr)
                        {
                            var row = o as Dictionary<string, object>;
                            if (row == null) continue;
                            string file = Str(row, "file");
                            if (string.IsNullOrEmpty(file)) continue;
                            var art = new Artwork();
                            art.File = file;
                            art.Title = Str(row, "title");
                            art.Artist = Str(row, "artist");
                            art.Date = Str(row, "date");
                            art.Id = Str(row, "id");
                            art.Added = (long)Num(row, "added", 0);
                            // A rooted path is used as is; a bare name is looked up under
                            // ImagesDir.
                            string full = Path.IsPathRooted(art.File) ? art.File : Path.Combine(ImagesDir, art.File);
                            if (File.Exists(full)) coll.Add(art);
                        }
                    }
                }
                catch { /* fall through to directory scan */ }
            }

            // Fallback: if art.json is missing or yields nothing,
            // scan the images dir and synthesize minimal entries.
            if (coll.Count == 0 && Directory.Exists(ImagesDir))
            {
                // The scan keeps only .jpg, .jpeg and .png, compared case-insensitively. It stores
                // the full path and leaves title, artist, date and id null, with Added at 0.
                foreach (string p in Directory.GetFiles(ImagesDir))
                {
                    string ext = Path.GetExtension(p).ToLowerInvariant();
                    if (ext == ".jpg" || ext == ".jpeg" || ext == ".png")
                    {
                        var art = new Artwork();
                        art.File = p;
                        coll.Add(art);
                    }
                }
            }

            return coll;
        }

        /// <summary>
        /// Reads a field as text. Numbers are written without decimals, e.g. 436535.0 becomes
        /// "436535", so numeric ids match the string ids the grow stores. A missing key or a null
        /// value gives null.
        /// </summary>
        private static string Str(Dictionary<string, object> row, string key)
        {
            object v;
            if (row.TryGetValue(key, out v) && v != null)
            {
                if (v is string) return (string)v;
                if (v is double) return ((double)v).ToString("0", CultureInfo.InvariantCulture);
                return v.ToString();
            }
            return null;
        }
        /// <summary>
        /// Returns the number only when the parsed value is a double; anything else, including a
        /// missing key, gives dflt.
        /// </summary>
        private static double Num(Dictionary<string, object> row, string key, double dflt)
        {
            object v;
            if (row.TryGetValue(key, out v) && v is double) return (double)v;
            return dflt;
        }

        // ---------- misc ----------
        private static Random _rng = new Random();
        /// <summary>
        /// Fisher–Yates shuffle in place: each position from the end swaps with a random index at
        /// or below it. With 3 items, index 2 swaps with one of 0..2, then index 1 swaps with 0 or
        /// 1.
        /// </summary>
        public static void Shuffle<T>(List<T> list)
        {
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = _rng.Next(i + 1);
                T tmp = list[i]; list[i] = list[j]; list[j] = tmp;
            }
        }
    }

    // ------------------------------------------------------------------
    // Daily growth: pull one public-domain painting from The Met into the
    // local collection (<= 90). Never blocks screen start. One pull per day max.
    // ------------------------------------------------------------------
    internal static class Updater
    {
        // MET_API_BASE, when set, points the grow at another server (the stand-in in stubs/MetApi).
        private static readonly string MetBase = Environment.GetEnvironmentVariable("MET_API_BASE")
            ?? "https://collectionapi.metmuseum.org/public/collection/v1";
        /// <summary>
        /// Longest edge, in pixels, that a downloaded image is scaled down to before it is stored.
        /// </summary>
        private const int MaxEdge = 1920;

        private static string LogPath { get { return Path.Combine(Program.DataDir, "update.log"); } }

        /// <summary>
        /// Appends one line with a local timestamp to update.log. Write errors are dropped, so
        /// logging can never break a grow.
        /// </summary>
        private static void Log(string msg)
        {
            try
            {
                File.AppendAllText(LogPath,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + msg + "\r\n",
                    new UTF8Encoding(false));
            }
            catch { }
        }

        // no dialogs; entire body wrapped in try/catch
        public static void RunDailyGrow()
        {
            // Every failure ends in the catch below, so callers on a background thread see no
            // exception.
            try
            {
                Directory.CreateDirectory(Program.DataDir);
                Directory.CreateDirectory(Program.ImagesDir);
                CleanTmp();   // always scrub leftover partials FIRST, even if not due

                Log("grow: start");
                // Local calendar date. The once-per-day check compares this string exactly with
                // lastAdd in state.json.
                string today = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                string last = ReadLastAdd();
                // ReadLastAdd gives null when state.json is missing or bad, so such a state lets
                // the grow run.
                if (last == today)
                {
                    Log("grow: already added today, skip");
                    return; // already added today
                }

                List<Artwork> coll = Program.LoadArtworks();
                var known = new HashSet<string>();
                // Only non-empty ids are tracked. Seed entries with no id, and scanned files,
                // cannot block a fetched object.
                foreach (Artwork a in coll) { if (!string.IsNullOrEmpty(a.Id)) known.Add(a.Id); }
                Log("grow: collection=" + coll.Count + " knownIds=" + known.Count);

                // Re-reads art.json rather than using any list already in memory, so the saved
                // result starts from what is on disk.
                Artwork added = FetchOneNew(known);
                if (added != null)
                {
                    coll.Add(added);
                    // The new entry is appended before trimming. With 91 entries, one is removed,
                    // the oldest by Added.
                    EnforceCap(coll);
                    SaveCollection(coll);
                    Log("grow: ADDED id=" + added.Id + " file=" + added.File + " title=" + added.Title);
                }
                else
                {
                    Log("grow: no artwork added (fetch returned null)");
                }

                // Mark today consumed even on failure so we don't hammer the API all day.
                WriteLastAdd(today);
                Log("grow: done, lastAdd=" + today);
            }
            catch (Exception ex)
            {
                // An exception skips WriteLastAdd, so the next launch on the same day tries again.
                Log("grow: EXCEPTION " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        // Returns a new Artwork (file/title/artist/date/id) or null.
        private static Artwork FetchOneNew(HashSet<string> knownIds)
        {
            try
            {
                // This sets the protocols for the whole process so that HTTPS to the API can
                // negotiate TLS 1.2 on older framework defaults. It is in a try/catch in case a
                // protocol is not supported.
                System.Net.ServicePointManager.SecurityProtocol =
                    System.Net.SecurityProtocolType.Tls
                  | System.Net.SecurityProtocolType.Tls11
                  | System.Net.SecurityProtocolType.Tls12;
            }
            catch { }

            var rnd = new Random();
            // One random search term per call, so successive days search different result sets.
            string q = MetQueries[rnd.Next(MetQueries.Length)];
            string searchUrl = MetBase + "/search?hasImages=true&q=" + Uri.EscapeDataString(q);
            Log("fetch: q='" + q + "' search...");
            string searchJson = HttpGetString(searchUrl);
            if (searchJson == null) { Log("fetch: search returned null (no network?)"); return null; }

            var sroot = MiniJson.Parse(searchJson) as Dictionary<string, object>;
            if (sroot == null) { Log("fetch: search json not object"); return null; }

            object idsObj;
            // A missing or non-array "objectIDs" is treated as no results.
            if (!sroot.TryGetValue("objectIDs", out idsObj)) { Log("fetch: no objectIDs"); return null; }
            List<object> ids = idsObj as List<object>;
            if (ids == null || ids.Count == 0) { Log("fetch: empty objectIDs"); return null; }
            Log("fetch: " + ids.Count + " candidate ids");

            // try a bounded number of random ids for the first isPublicDomain && primaryImage
            const int SCAN_CAP = 20;
            // At most 20 draws. Each skip (non-number, known id, failed request, not public
            // domain, no image, failed save) uses up one draw. Draws are with replacement, so the
            // same id can come up twice.
            for (int scanned = 0; scanned < SCAN_CAP; scanned++)
            {
                int idx = rnd.Next(ids.Count);
                object v = ids[idx];
                // The JSON parser yields numbers as doubles, so the id is formatted without
                // decimals to match Artwork.Id strings.
                if (!(v is double)) continue;
                string objIdStr = ((double)v).ToString("0", CultureInfo.InvariantCulture);
                if (knownIds.Contains(objIdStr)) continue;

                string itemUrl = MetBase + "/objects/" + objIdStr;
                string itemJson = HttpGetString(itemUrl);
                if (itemJson == null) continue;
                var row = MiniJson.Parse(itemJson) as Dictionary<string, object>;
                if (row == null) continue;

                object pdObj;
                // Accepts only a JSON true. A missing key or any non-bool value is skipped.
                bool isPd = row.TryGetValue("isPublicDomain", out pdObj) && pdObj is bool && (bool)pdObj;
                if (!isPd) continue;

                string primaryImage = AsString(row, "primaryImage");
                if (string.IsNullOrEmpty(primaryImage)) continue;

                Log("fetch: PD hit id=" + objIdStr + " downloading " + primaryImage);
                byte[] imgBytes = HttpGetBytes(primaryImage);
                // Bodies under 1 KB are rejected before any decode is tried.
                if (imgBytes == null || imgBytes.Length < 1024) { Log("fetch: image download failed/too small"); continue; }
                Log("fetch: downloaded " + (imgBytes.Length / 1024) + " KB");

                // The ".jpg" name fits whatever format was downloaded, because SaveScaledJpeg
                // always re-encodes as JPEG.
                string fileName = "met" + objIdStr + ".jpg";
                string finalPath = Path.Combine(Program.ImagesDir, fileName);
                string tmpOut = Path.Combine(Program.TmpDir, fileName);

                Directory.CreateDirectory(Program.TmpDir);
                // The encode goes to tmp first, so a partial file never lands in ImagesDir;
                // CleanTmp clears any leftover on the next grow.
                if (!SaveScaledJpeg(imgBytes, tmpOut)) continue;

                // replace into images dir
                if (File.Exists(finalPath)) File.Delete(finalPath);
                // File.Move fails when the target exists, hence the delete just before it.
                File.Move(tmpOut, finalPath);

                // Unix epoch milliseconds in UTC, the value EnforceCap sorts on.
                long nowMs = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
                var art = new Artwork();
                art.File = fileName;
                art.Title = AsString(row, "title");
                art.Artist = AsString(row, "artistDisplayName");
                art.Date = AsString(row, "objectDate");
                art.Id = objIdStr;
                art.Added = nowMs;
                return art;
            }
            return null;
        }

        /// <summary>
        /// Decodes the bytes, scales so the longest edge is at most MaxEdge while keeping the
        /// aspect ratio, and writes a 24-bit JPEG. It returns false on any decode or write error.
        /// </summary>
        private static bool SaveScaledJpeg(byte[] bytes, string outPath)
        {
            try
            {
                using (var ms = new MemoryStream(bytes))
                using (Image src = Image.FromStream(ms))
                {
                    int sw = src.Width, sh = src.Height;
                    double scale = 1.0;
                    int maxEdge = Math.Max(sw, sh);
                    // For example, 4000x3000 gives scale 1920/4000 = 0.48 and an output of
                    // 1920x1440. An 800x600 image keeps scale 1.0 and its size.
                    if (maxEdge > MaxEdge) scale = (double)MaxEdge / maxEdge;

                    // Truncation can round a very thin side down to 0; Math.Max keeps each side at
                    // least 1 pixel.
                    int nw = Math.Max(1, (int)(sw * scale));
                    int nh = Math.Max(1, (int)(sh * scale));

                    // Drawing into a 24bpp RGB bitmap drops any alpha and keeps the JPEG encoder
                    // to plain RGB.
                    using (var bmp = new Bitmap(nw, nh, PixelFormat.Format24bppRgb))
                    {
                        using (var g = Graphics.FromImage(bmp))
                        {
                            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                            g.DrawImage(src, 0, 0, nw, nh);
                        }

                        // JPEG via the GDI+ encoder at quality 88.
                        ImageCodecInfo enc = GetJpegEncoder();
                        // Without the JPEG codec, the image is saved with the default JPEG
                        // settings instead of quality 88.
                        if (enc == null) { bmp.Save(outPath, ImageFormat.Jpeg); return true; }
                        using (var encParams = new EncoderParameters(1))
                        {
                            encParams.Param[0] = new EncoderParameter(
                                System.Drawing.Imaging.Encoder.Quality, 88L);
                            bmp.Save(outPath, enc, encParams);
                        }
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Looks up the installed GDI+ JPEG encoder by format GUID, or returns null if there is
        /// none.
        /// </summary>
        private static ImageCodecInfo GetJpegEncoder()
        {
            foreach (ImageCodecInfo ici in ImageCodecInfo.GetImageEncoders())
            {
                if (ici.FormatID == ImageFormat.Jpeg.Guid)
                    return ici;
            }
            return null;
        }

        // Cap = 90. Remove oldest by added over cap, deleting its file.
        private static void EnforceCap(List<Artwork> coll)
        {
            // Does nothing at or below 90 entries, so the list keeps its existing order on disk.
            if (coll.Count <= Program.MaxCollection) return;
            // sort ascending by added (seeds have added=0 -> oldest, removed first)
            coll.Sort(delegate(Artwork a, Artwork b) { return a.Added.CompareTo(b.Added); });
            // After sorting, the excess entries sit at the front. The front one is removed each
            // pass, deleting its image file too; delete errors are ignored.
            int removeCount = coll.Count - Program.MaxCollection;
            for (int i = 0; i < removeCount; i++)
            {
                // Ties on Added, such as several seeds at 0, can be removed in any order, because
                // List.Sort is not stable.
                Artwork old = coll[0];
                coll.RemoveAt(0);
                try
                {
                    string p = Path.IsPathRooted(old.File) ? old.File : Path.Combine(Program.ImagesDir, old.File);
                    if (File.Exists(p)) File.Delete(p);
                }
                catch { }
            }
        }

        // Write art.json via art.json.tmp, then move it into place.
        public static void SaveCollection(List<Artwork> coll)
        {
            // Builds the JSON by hand, one object per line, writing the same six keys that
            // LoadArtworks and MiniJson read back.
            var sb = new StringBuilder();
            sb.Append("[\n");
            for (int i = 0; i < coll.Count; i++)
            {
                Artwork a = coll[i];
                sb.Append("  {");
                sb.Append("\"file\":").Append(JsonStr(a.File)).Append(",");
                sb.Append("\"title\":").Append(JsonStr(a.Title)).Append(",");
                sb.Append("\"artist\":").Append(JsonStr(a.Artist)).Append(",");
                sb.Append("\"date\":").Append(JsonStr(a.Date)).Append(",");
                sb.Append("\"id\":").Append(JsonStr(a.Id)).Append(",");
                // Added is written as a plain integer in invariant culture, so it parses back as a
                // number.
                sb.Append("\"added\":").Append(a.Added.ToString(CultureInfo.InvariantCulture));
                sb.Append("}");
                if (i < coll.Count - 1) sb.Append(",");
                sb.Append("\n");
            }
            sb.Append("]\n");

            // The full text is written to art.json.tmp before the old file is removed and the new
            // one moved into place.
            string tmp = Program.ArtJsonPath + ".tmp";
            File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
            if (File.Exists(Program.ArtJsonPath)) File.Delete(Program.ArtJsonPath);
            File.Move(tmp, Program.ArtJsonPath);
        }

        /// <summary>
        /// Deletes every file in TmpDir and ignores failures one file at a time. The directory
        /// itself is kept.
        /// </summary>
        private static void CleanTmp()
        {
            try
            {
                if (Directory.Exists(Program.TmpDir))
                {
                    foreach (string f in Directory.GetFiles(Program.TmpDir))
                    {
                        try { File.Delete(f); } catch { }
                    }
                }
            }
            catch { }
        }

        // ---------- state helpers ----------
        private static string ReadLastAdd()
        {
            // Any read or parse problem, or a lastAdd that is not a string, gives null.
            try
            {
                if (!File.Exists(Program.StatePath)) return null;
                object root = MiniJson.Parse(File.ReadAllText(Program.StatePath, Encoding.UTF8));
                var d = root as Dictionary<string, object>;
                if (d == null) return null;
                object v;
                if (d.TryGetValue("lastAdd", out v) && v is string) return (string)v;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Replaces state.json with a single-key object. Errors are ignored, which leaves the grow
        /// free to run again on a later launch.
        /// </summary>
        private static void WriteLastAdd(string today)
        {
            try
            {
                File.WriteAllText(Program.StatePath, "{\"lastAdd\":" + JsonStr(today) + "}",
                    new UTF8Encoding(false));
            }
            catch { }
        }

        // ---------- http ----------
        private static System.Net.HttpWebRequest MakeReq(string url)
        {
            // Both request timeouts are 15 seconds, so a stalled connection gives up rather than
            // holding the grow thread for long.
            var req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
            req.UserAgent = "MasterpieceSaver/1.0 (+https://gallery-app.example)";
            req.Timeout = 15000;
            req.ReadWriteTimeout = 15000;
            req.AllowAutoRedirect = true;
            return req;
        }

        /// <summary>
        /// Reads the whole body as UTF-8. Any failure, including the WebException that GetResponse
        /// throws for error status codes, gives null.
        /// </summary>
        private static string HttpGetString(string url)
        {
            try
            {
                var req = MakeReq(url);
                using (var resp = (System.Net.HttpWebResponse)req.GetResponse())
                using (var stream = resp.GetResponseStream())
                using (var sr = new StreamReader(stream, Encoding.UTF8))
                {
                    return sr.ReadToEnd();
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Buffers the whole response in memory in 16 KB reads and returns null on any failure.
        /// </summary>
        private static byte[] HttpGetBytes(string url)
        {
            try
            {
                var req = MakeReq(url);
                using (var resp = (System.Net.HttpWebResponse)req.GetResponse())
                using (var stream = resp.GetResponseStream())
                using (var ms = new MemoryStream())
                {
                    byte[] buf = new byte[16384];
                    int n;
                    while ((n = stream.Read(buf, 0, buf.Length)) > 0) ms.Write(buf, 0, n);
                    return ms.ToArray();
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns the value only when it is a JSON string; numbers and other types give null.
        /// </summary>
        private static string AsString(Dictionary<string, object> row, string key)
        {
            object v;
            if (row.TryGetValue(key, out v) && v is string) return (string)v;
            return null;
        }

        /// <summary>
        /// Like AsString, but also accepts a number and formats it without decimals.
        /// </summary>
        private static string AsIntString(Dictionary<string, object> row, string key)
        {
            object v;
            if (row.TryGetValue(key, out v))
            {
                if (v is double) return ((double)v).ToString("0", CultureInfo.InvariantCulture);
                if (v is string) return (string)v;
            }
            return null;
        }

        // ---------- json output ----------
        private static string JsonStr(string s)
        {
            // Null becomes the JSON literal null, not an empty string.
            if (s == null) return "null";
            var sb = new StringBuilder();
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
            return sb.ToString();
        }

        // curated public-domain painting searches
        private static readonly string[] MetQueries = new string[]
        {
            "painting", "portrait", "landscape", "masterpiece", "still life"
        };
    }

    // ------------------------------------------------------------------
    // Settings: display interval read from DataDir\settings.json
    //   { "intervalSec": 8 }   clamp to 3..120, default 8
    // A missing/bad file yields the default. The settings dialog writes it.
    // ------------------------------------------------------------------
    internal static class Settings
    {
        /// <summary>
        /// Used whenever settings.json is missing, unreadable or lacks a numeric intervalSec.
        /// </summary>
        public const int DefaultSec = 8;
        public const int MinSec = 3;
        public const int MaxSec = 120;

        /// <summary>
        /// Reads intervalSec and clamps it into 3..120. For example, 200 becomes 120 and 1 becomes
        /// 3.
        /// </summary>
        public static int LoadSec()
        {
            try
            {
                if (File.Exists(Program.SettingsPath))
                {
                    object root = MiniJson.Parse(File.ReadAllText(Program.SettingsPath, Encoding.UTF8));
                    var d = root as Dictionary<string, object>;
                    if (d != null)
                    {
                        object v;
                        // The double is truncated toward zero before clamping, so 7.9 becomes 7.
                        if (d.TryGetValue("intervalSec", out v) && v is double)
                            return Clamp((int)(double)v);
                    }
                }
            }
            catch { }
            return DefaultSec;
        }

        /// <summary>
        /// Seconds to milliseconds; for example, 8 gives 8000.
        /// </summary>
        public static int IntervalMs() { return LoadSec() * 1000; }

        /// <summary>
        /// Clamps before writing, so settings.json holds only values in 3..120. Creates DataDir if
        /// needed and ignores write errors.
        /// </summary>
        public static void SaveSec(int sec)
        {
            try
            {
                Directory.CreateDirectory(Program.DataDir);
                File.WriteAllText(Program.SettingsPath,
                    "{\"intervalSec\":" + Clamp(sec) + "}", new UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>
        /// Returns MinSec below the range, MaxSec above it and s itself inside it.
        /// </summary>
        private static int Clamp(int s) { return s < MinSec ? MinSec : (s > MaxSec ? MaxSec : s); }
    }

    // ------------------------------------------------------------------
    // First-run seeder: copy the bundled seed JPEGs from embedded resources
    // into DataDir\images\ and write an initial art.json (from the embedded
    // seed.json manifest) when art.json doesn't exist yet.
    // ------------------------------------------------------------------
    internal static class Seeder
    {
        /// <summary>
        /// Seeding runs only while art.json is absent. Once it has written the file, later calls
        /// return at once.
        /// </summary>
        public static void EnsureSeeded()
        {
            try
            {
                if (File.Exists(Program.ArtJsonPath)) return;

                Directory.CreateDirectory(Program.DataDir);
                Directory.CreateDirectory(Program.ImagesDir);

                Assembly asm = Assembly.GetExecutingAssembly();

                // Read the embedded manifest (bundled via resource "seed.json").
                string manifest;
                // A missing manifest resource leaves nothing written, so the next call tries
                // again.
                using (Stream s = asm.GetManifestResourceStream("seed.json"))
                {
                    if (s == null) return;
                    using (var sr = new StreamReader(s, Encoding.UTF8)) manifest = sr.ReadToEnd();
                }

                var coll = new List<Artwork>();
                // Parse manifest BEFORE extracting seed jpegs so we know filenames.
                List<object> marr = MiniJson.Parse(manifest) as List<object>;
                // A manifest that is not a JSON array ends seeding with no art.json written.
                if (marr == null) return;

                // The jpegs are embedded as individual resources at "seed/xxx.jpg".
                foreach (object o in marr)
                {
                    var row = o as Dictionary<string, object>;
                    if (row == null) continue;
                    string file = Get(row, "file");
                    if (string.IsNullOrEmpty(file)) continue;

                    // A row whose image resource is missing is skipped and gets no entry.
                    // File.Create overwrites any existing file of the same name.
                    using (Stream src = asm.GetManifestResourceStream("seed/" + file))
                    {
                        if (src == null) continue;
                        string dst = Path.Combine(Program.ImagesDir, file);
                        using (FileStream fs = File.Create(dst))
                        {
                            src.CopyTo(fs);
                        }
                    }

                    var art = new Artwork();
                    art.File = file;
                    art.Title = Get(row, "title");
                    art.Artist = Get(row, "artist");
                    art.Date = Get(row, "date");
                    art.Id = Get(row, "id");
                    // A zero Added puts every seed first in line for removal by EnforceCap.
                    art.Added = 0;
                    coll.Add(art);
                }

                // art.json is written only when at least one image was copied; with none, the next
                // call runs seeding again.
                if (coll.Count > 0) Updater.SaveCollection(coll);
            }
            catch { }
        }

        /// <summary>
        /// Unlike Program.Str, numbers here use the default ToString, so a numeric id keeps
        /// whatever text that formatting produces.
        /// </summary>
        private static string Get(Dictionary<string, object> row, string key)
        {
            object v;
            if (row.TryGetValue(key, out v) && v != null)
            {
                if (v is string) return (string)v;
                return v.ToString();
            }
            return null;
        }
    }
}
