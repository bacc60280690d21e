/*
 * Supplies button icon bitmaps and recolours them to a single theme colour. LoadResourceBitmap
 * tries an embedded resource, then a file in the Resources folder, then a drawn icon, and may
 * still return null for names it does not know. Each loaded image is copied, so the result no
 * longer depends on the stream or file it came from. CreateThemedBitmap scales any image into a
 * square and replaces its colour while keeping its alpha. It can also harden the edges, and
 * CreateThemedBitmapAtNativeSize picks the square size from the source.
 * CreateDefaultModuleButtonIcon draws its own triangle without using the loaders.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace PropertyTools.Utilities
{
    /// <summary>
    /// Loads theme button images. Embedded resources ending in ".Resources.&lt;fileName&gt;" are tried first,
    /// then the Resources folder beside the assembly. If neither has the image, a drawn stand-in is used
    /// for the arrow, "fx" and coffee icons.
    /// </summary>
    internal static class ThemeImageHelper
    {
        /// <summary>
        /// Returns a new bitmap that the caller owns, or null when no source has the file and no
        /// drawn version exists for that name.
        /// </summary>
        internal static Bitmap LoadResourceBitmap(string fileName)
        {
            // For Fx1515.png the Resources folder is never read, so only the embedded resource or
            // the drawn "fx" glyph can be returned, and a file of that name beside the assembly is
            // ignored.
            if (string.Equals(fileName, "Fx1515.png", StringComparison.OrdinalIgnoreCase))
            {
                return LoadEmbeddedResourceBitmap(fileName) ?? CreateFallbackBitmap(fileName);
            }

            Bitmap embedded = LoadEmbeddedResourceBitmap(fileName);
            if (embedded != null)
            {
                return embedded;
            }

            // When GetDirectoryName yields null, the application base directory is used instead.
            string appDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? AppContext.BaseDirectory;
            string path = Path.Combine(appDir, "Resources", fileName);
            if (!File.Exists(path))
            {
                return CreateFallbackBitmap(fileName);
            }

            // A Bitmap built from a file keeps the file locked while it lives, so the image is
            // copied into a new Bitmap and the source is disposed, which releases the file while
            // the copy stays usable.
            using (var source = new Bitmap(path))
            {
                return new Bitmap(source);
            }
        }

        private static Bitmap LoadEmbeddedResourceBitmap(string fileName)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            // Matching on the suffix ignores whatever namespace prefix comes before the resource
            // name, so any name ending in ".Resources.Up.png" matches Up.png, ignoring case, and
            // the first match in enumeration order wins.
            string suffix = ".Resources." + fileName;
            foreach (string resourceName in assembly.GetManifestResourceNames())
            {
                if (!resourceName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                {
                    // A null stream ends the search with null rather than trying a later matching
                    // name.
                    if (stream == null)
                    {
                        return null;
                    }

                    // GDI+ needs the stream open for as long as a bitmap made from it lives, so
                    // the image is copied before the using blocks dispose the stream.
                    using (var source = new Bitmap(stream))
                    {
                        return new Bitmap(source);
                    }
                }
            }

            return null;
        }

        private static Bitmap CreateFallbackBitmap(string fileName)
        {
            // Matching here is exact and case-sensitive, and any other name returns null.
            switch (fileName)
            {
                case "Up.png":
                    return CreateArrowBitmap(up: true);
                case "Down.png":
                    return CreateArrowBitmap(up: false);
                case "Fx1515.png":
                    return CreateFxBitmap();
                case "coffee.png":
                    return CreateCoffeeBitmap();
                default:
                    return null;
            }
        }

        private static Bitmap CreateCoffeeBitmap()
        {
            // Each drawn icon is a 16x16 ARGB bitmap cleared to transparent, so only the strokes
            // carry alpha, which is the part CreateThemedBitmap keeps when it recolours.
            var bmp = new Bitmap(16, 16, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Transparent);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (var pen = new Pen(Color.Black, 1.4f)
                       {
                           LineJoin = LineJoin.Round,
                           StartCap = LineCap.Round,
                           EndCap = LineCap.Round
                       })
                {
                    // Strokes in pixel coordinates: an arc on the right, four lines that form the
                    // cup, a wider line below it, and two small arcs above.
                    g.DrawArc(pen, 9.5f, 5.5f, 4f, 4f, -60f, 210f);
                    g.DrawLine(pen, 4f, 4f, 10f, 4f);
                    g.DrawLine(pen, 3.5f, 4f, 4.5f, 11f);
                    g.DrawLine(pen, 10f, 4f, 9.5f, 11f);
                    g.DrawLine(pen, 4.5f, 11f, 10f, 11f);
                    g.DrawLine(pen, 2f, 12.5f, 12f, 12.5f);
                    g.DrawArc(pen, 4.5f, 1.5f, 1.8f, 3.2f, 180f, 180f);
                    g.DrawArc(pen, 7f, 1f, 1.8f, 3.6f, 180f, 180f);
                    // Returning inside the using blocks leaves bmp alive, because only the pen and
                    // the Graphics are disposed.
                    return bmp;
                }
            }
        }

        private static Bitmap CreateFxBitmap()
        {
            var bmp = new Bitmap(16, 16, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Transparent);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                // The size is given in pixels rather than points, so the glyph keeps the same
                // pixel height on any screen DPI.
                using (var font = new Font("Segoe UI", 8f, FontStyle.Bold, GraphicsUnit.Pixel))
                using (var brush = new SolidBrush(Color.Black))
                {
                    g.DrawString("fx", font, brush, new PointF(1f, 2f));
                    return bmp;
                }
            }
        }

        private static Bitmap CreateArrowBitmap(bool up)
        {
            var bmp = new Bitmap(16, 16, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Transparent);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // Up has its apex at (8,4) and its base along y=11 from x=3 to x=13, and down
                // mirrors it with the base at y=5 and the apex at (8,12).
                var points = up
                    ? new[] { new Point(8, 4), new Point(3, 11), new Point(13, 11) }
                    : new[] { new Point(3, 5), new Point(13, 5), new Point(8, 12) };
                using (var brush = new SolidBrush(Color.Black))
                {
                    g.FillPolygon(brush, points);
                    return bmp;
                }
            }
        }

        internal static Bitmap CreateThemedBitmap(Bitmap sourceImage, int targetHeight, Color iconColor, bool forceOpaque = false)
        {
            if (sourceImage == null)
            {
                return null;
            }

            // The output is always square, and zero or negative heights give 1x1. A non-square
            // source is stretched to fill it, so a 32x16 image at height 20 becomes 20x20.
            int targetSize = Math.Max(1, targetHeight);
            Bitmap themedBitmap = new Bitmap(targetSize, targetSize, PixelFormat.Format32bppArgb);

            using (Graphics graphics = Graphics.FromImage(themedBitmap))
            using (var attributes = new ImageAttributes())
            {
                graphics.Clear(Color.Transparent);
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                graphics.SmoothingMode = SmoothingMode.HighQuality;

                // The matrix zeroes the source RGB and adds the icon colour through the
                // translation row while passing alpha through. With iconColor (255,128,0) every
                // pixel becomes about (1, 0.502, 0) in matrix terms with its original alpha, so
                // only the shape's alpha survives.
                var colorMatrix = new ColorMatrix();
                colorMatrix.Matrix00 = 0f;
                colorMatrix.Matrix11 = 0f;
                colorMatrix.Matrix22 = 0f;
                colorMatrix.Matrix33 = 1f;
                colorMatrix.Matrix40 = iconColor.R / 255f;
                colorMatrix.Matrix41 = iconColor.G / 255f;
                colorMatrix.Matrix42 = iconColor.B / 255f;
                colorMatrix.Matrix44 = 1f;

                attributes.SetColorMatrix(colorMatrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
                graphics.DrawImage(
                    sourceImage,
                    new Rectangle(0, 0, targetSize, targetSize),
                    0,
                    0,
                    sourceImage.Width,
                    sourceImage.Height,
                    GraphicsUnit.Pixel,
                    attributes);
            }

            // Every pixel with nonzero alpha, including anti-aliased edge pixels, becomes the icon
            // colour at alpha 255, which gives hard edges. Fully transparent pixels stay
            // untouched, and iconColor's own alpha is ignored here.
            if (forceOpaque)
            {
                for (int y = 0; y < themedBitmap.Height; y++)
                {
                    for (int x = 0; x < themedBitmap.Width; x++)
                    {
                        Color pixel = themedBitmap.GetPixel(x, y);
                        if (pixel.A == 0)
                        {
                            continue;
                        }

                        themedBitmap.SetPixel(x, y, Color.FromArgb(255, iconColor));
                    }
                }
            }

            return themedBitmap;
        }

        internal static Bitmap CreateThemedBitmapAtNativeSize(Bitmap sourceImage, Color iconColor, bool forceOpaque = false)
        {
            if (sourceImage == null)
            {
                return null;
            }

            // The larger side sets the size, so a 24x16 source becomes 24x24 and is stretched
            // vertically.
            int outputSize = Math.Max(sourceImage.Width, sourceImage.Height);
            return CreateThemedBitmap(sourceImage, outputSize, iconColor, forceOpaque);
        }

        internal static Bitmap CreateDefaultModuleButtonIcon(int size, Color color)
        {
            var bitmap = new Bitmap(size, size, PixelFormat.Format32bppArgb);

            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.Transparent);
                graphics.SmoothingMode = SmoothingMode.AntiAlias;

                // The inset is a fifth of the size and at least 1: size 16 gives a padding of 3
                // and a right-pointing triangle at (3,3), (13,8), (3,13).
                int padding = Math.Max(1, size / 5);
                var points = new[]
                {
                    new PointF(padding, padding),
                    new PointF(size - padding, size / 2f),
                    new PointF(padding, size - padding)
                };

                using (var brush = new SolidBrush(color))
                {
                    graphics.FillPolygon(brush, points);
                }
            }

            return bitmap;
        }
    }
}
