// STAND-IN for The Met's public collection API, which these machines cannot reach. Not the real
// service: a small HTTP server with its own made-up catalogue that answers the three requests the
// saver's daily grow (Updater) makes. Run: mono MetApi.exe PORT, then point the saver at it with
// MET_API_BASE=http://127.0.0.1:PORT/public/collection/v1
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;

namespace MetApi
{
    internal class MetObject
    {
        public int Id;
        public string Title;
        public string Artist;
        public string Date;
        public string Terms;          // words the search matches besides the title
        public bool PublicDomain;
        public bool HasImage;
        public int Width, Height;     // of the drawn image, above 1920 on the long edge
        public Color Color;
    }

    internal static class Program
    {
        private static readonly MetObject[] Catalogue = new MetObject[]
        {
            Obj(1001, "Still Life with Lemons", "Stand-in Painter A", "ca. 1650", "still life painting", true, true, 2400, 1800, Color.Goldenrod),
            Obj(1002, "Portrait of a Young Woman", "Stand-in Painter B", "1665", "portrait painting masterpiece", true, true, 1800, 2400, Color.SteelBlue),
            Obj(1003, "River Landscape at Dusk", "Stand-in Painter C", "1825", "landscape painting", true, true, 3000, 2000, Color.SeaGreen),
            Obj(1004, "Harbour Study", "Stand-in Painter D", "1962", "landscape painting", false, true, 2400, 1600, Color.Firebrick),
            Obj(1005, "Portrait of a Sculptor", "Stand-in Painter E", "1958", "portrait", false, true, 1600, 2400, Color.Orchid),
            Obj(1006, "Lost Masterpiece", "Stand-in Painter F", "1710", "painting masterpiece", true, false, 0, 0, Color.Black),
        };

        private static MetObject Obj(int id, string title, string artist, string date, string terms,
            bool pd, bool hasImage, int w, int h, Color color)
        {
            var o = new MetObject();
            o.Id = id; o.Title = title; o.Artist = artist; o.Date = date; o.Terms = terms;
            o.PublicDomain = pd; o.HasImage = hasImage; o.Width = w; o.Height = h; o.Color = color;
            return o;
        }

        private static void Main(string[] args)
        {
            int port = int.Parse(args[0], CultureInfo.InvariantCulture);
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("listening on http://127.0.0.1:" + port + "/public/collection/v1");
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                try { Answer(ctx); }
                catch (Exception ex) { Console.Error.WriteLine(ex); }
                finally { ctx.Response.Close(); }
            }
        }

        private static void Answer(HttpListenerContext ctx)
        {
            string path = ctx.Request.Url.AbsolutePath;
            HttpListenerResponse resp = ctx.Response;
            if (path.EndsWith("/search"))
            {
                string q = (ctx.Request.QueryString["q"] ?? "").ToLowerInvariant();
                bool needImage = ctx.Request.QueryString["hasImages"] == "true";
                var ids = new List<string>();
                foreach (MetObject o in Catalogue)
                {
                    if ((o.Title + " " + o.Terms).ToLowerInvariant().Contains(q) && (o.HasImage || !needImage))
                        ids.Add(o.Id.ToString(CultureInfo.InvariantCulture));
                }
                Send(resp, "application/json", Encoding.UTF8.GetBytes("{\"total\":" + ids.Count + ",\"objectIDs\":"
                    + (ids.Count == 0 ? "null" : "[" + string.Join(",", ids) + "]") + "}"));
                return;
            }

            int slash = path.LastIndexOf('/');
            string last = path.Substring(slash + 1);
            bool image = path.Contains("/images/") && last.EndsWith(".jpg");
            MetObject found = Find(image ? last.Substring(0, last.Length - 4) : last);
            if (found == null || !(image ? found.HasImage : path.Contains("/objects/")))
            {
                resp.StatusCode = 404;
                return;
            }
            if (image)
            {
                Send(resp, "image/jpeg", Draw(found));
                return;
            }
            string imageUrl = found.HasImage ? "http://" + ctx.Request.Url.Authority + "/images/" + found.Id + ".jpg" : "";
            Send(resp, "application/json", Encoding.UTF8.GetBytes("{\"objectID\":" + found.Id
                + ",\"isPublicDomain\":" + (found.PublicDomain ? "true" : "false")
                + ",\"primaryImage\":" + Json(imageUrl)
                + ",\"title\":" + Json(found.Title)
                + ",\"artistDisplayName\":" + Json(found.Artist)
                + ",\"objectDate\":" + Json(found.Date) + "}"));
        }

        private static MetObject Find(string id)
        {
            foreach (MetObject o in Catalogue)
            {
                if (o.Id.ToString(CultureInfo.InvariantCulture) == id) return o;
            }
            return null;
        }

        // A picture of the object: its colour, a pale frame and its title.
        private static byte[] Draw(MetObject o)
        {
            using (var bmp = new Bitmap(o.Width, o.Height))
            using (Graphics g = Graphics.FromImage(bmp))
            using (var frame = new Pen(Color.Beige, o.Width / 40f))
            using (var font = new Font(FontFamily.GenericSerif, o.Width / 24f))
            using (var ms = new MemoryStream())
            {
                g.Clear(o.Color);
                g.DrawRectangle(frame, o.Width / 20, o.Height / 20, o.Width * 9 / 10, o.Height * 9 / 10);
                g.DrawString(o.Title, font, Brushes.White, o.Width / 10f, o.Height / 2f);
                bmp.Save(ms, ImageFormat.Jpeg);
                return ms.ToArray();
            }
        }

        private static void Send(HttpListenerResponse resp, string type, byte[] body)
        {
            resp.ContentType = type;
            resp.ContentLength64 = body.Length;
            resp.OutputStream.Write(body, 0, body.Length);
        }

        private static string Json(string s)
        {
            return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }
    }
}
