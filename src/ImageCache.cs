/*
 * Loads product pictures from an image folder, shrinks them to at most MaxSide pixels on the
 * longer side, and keeps them in a shared, case-insensitive cache. It also draws images scaled to
 * fit or to cover a rectangle. Get returns a cached bitmap, or uses Folder to pick the directory,
 * Resolve to find the file and Load to read and shrink it. Misses and failed loads are cached as
 * null until Clear, and all cache access takes a lock on the dictionary.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;

namespace OblaLin
{
    public static class ImageCache
    {
        /// <summary>
        /// Longest side of a cached bitmap; smaller images are not enlarged because Load caps the
        /// ratio at 1.
        /// </summary>
        private const int MaxSide = 420;
        private static readonly Dictionary<string, Bitmap> cache =
            new Dictionary<string, Bitmap>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Extensions tried in this order when looking up by product code; the first existing file
        /// wins.
        /// </summary>
        private static readonly string[] Exts = { ".jpg", ".jpeg", ".png", ".bmp", ".gif" };

        /// <summary>
        /// A configured ImageDir wins; otherwise "Resimler" beside the executable is used only if
        /// it holds at least one file, else Klasorler.ReklamPlu.
        /// </summary>
        public static string Folder(LocalConfig cfg)
        {
            string f = cfg?.ImageDir;
            if (string.IsNullOrWhiteSpace(f))
            {
                string local = Path.Combine(AppContext.BaseDirectory, "Resimler");
                f = (Directory.Exists(local) && Directory.EnumerateFiles(local).Any()) ? local : Klasorler.ReklamPlu;
            }
            return f.Trim();
        }

        public static Bitmap Get(Product p, LocalConfig cfg)
        {
            if (p == null) return null;
            // With both Image and Code empty the key is just "|", which is rejected below.
            string key = p.Image + "|" + p.Code;
            if (key == "|") return null;
            lock (cache)
            {
                // A cached null also returns here, so a missing picture is not searched for again.
                if (cache.TryGetValue(key, out Bitmap bmp)) return bmp;
                try
                {
                    string path = Resolve(p, Folder(cfg));
                    if (path != null) bmp = Load(path);
                }
                catch (Exception ex) { Log.Write("Ürün resmi okunamadı (" + p.Name + "): " + ex.Message); }
                cache[key] = bmp;   // bulunamayan da önbelleklenir
                return bmp;
            }
        }

        /// <summary>
        /// An explicit Image takes precedence: a relative name is combined with dir, and if that
        /// file is absent the code is not tried.
        /// </summary>
        public static string Resolve(Product p, string dir)
        {
            if (!string.IsNullOrWhiteSpace(p.Image))
            {
                string file = p.Image.Trim();
                if (!Path.IsPathRooted(file)) file = Path.Combine(dir, file);
                return File.Exists(file) ? file : null;
            }
            if (string.IsNullOrWhiteSpace(p.Code) || !Directory.Exists(dir)) return null;
            foreach (string ext in Exts)
            {
                string path = Path.Combine(dir, p.Code.Trim() + ext);
                if (File.Exists(path)) return path;
            }
            return null;
        }

        private static Bitmap Load(string path)
        {
            // Reading the bytes into memory first keeps the file from staying open while the Image
            // exists.
            using (var ms = new MemoryStream(File.ReadAllBytes(path)))
            using (var src = Image.FromStream(ms))
            {
                // Example: 1000x500 gives ratio 0.42 and a 420x210 bitmap; 300x200 keeps ratio 1.
                float ratio = Math.Min(1f, (float)MaxSide / Math.Max(src.Width, src.Height));
                int w = Math.Max(1, (int)(src.Width * ratio)), h = Math.Max(1, (int)(src.Height * ratio));
                var small = new Bitmap(w, h);
                using (Graphics g = Graphics.FromImage(small))
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    g.DrawImage(src, new Rectangle(0, 0, w, h));
                }
                return small;
            }
        }

        public static void Clear() { lock (cache) cache.Clear(); }

        public static Rectangle FitRect(Size img, Rectangle dest)
        {
            // An empty rectangle tells DrawFit to draw nothing.
            if (img.Width <= 0 || img.Height <= 0 || dest.Width <= 0 || dest.Height <= 0) return Rectangle.Empty;
            // Example: a 400x200 image into a 100x100 box at (0,0) gives ratio 0.25, size 100x50,
            // placed at (0,25).
            float ratio = Math.Min((float)dest.Width / img.Width, (float)dest.Height / img.Height);
            int w = Math.Max(1, (int)Math.Round(img.Width * ratio));
            int h = Math.Max(1, (int)Math.Round(img.Height * ratio));
            return new Rectangle(dest.X + (dest.Width - w) / 2, dest.Y + (dest.Height - h) / 2, w, h);
        }

        public static void DrawFit(Graphics g, Image img, Rectangle dest)
        {
            if (img == null) return;
            Rectangle r = FitRect(img.Size, dest);
            if (r.IsEmpty) return;
            // The caller's drawing modes are saved and restored afterwards.
            InterpolationMode mode = g.InterpolationMode;
            PixelOffsetMode pmode = g.PixelOffsetMode;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.DrawImage(img, r);
            g.InterpolationMode = mode;
            g.PixelOffsetMode = pmode;
        }

        public static void DrawCover(Graphics g, Image img, Rectangle dest)
        {
            if (img == null || dest.Width <= 0 || dest.Height <= 0) return;
            // The larger ratio fills dest and crops the source's centre. Example: 400x200 into
            // 100x100 gives ratio 0.5 and source 200x200 starting at (100,0).
            float ratio = Math.Max((float)dest.Width / img.Width, (float)dest.Height / img.Height);
            float sw = dest.Width / ratio, sh = dest.Height / ratio;
            var src = new RectangleF((img.Width - sw) / 2f, (img.Height - sh) / 2f, sw, sh);
            InterpolationMode mode = g.InterpolationMode;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.DrawImage(img, dest, src, GraphicsUnit.Pixel);
            g.InterpolationMode = mode;
        }
    }
}
