/*
 * Turns an Inventor document's thumbnail into a GDI+ bitmap and derives a text key for a document,
 * swallowing failures and returning null or an empty string instead of throwing.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PropertyTools.Utilities
{
    internal static class DocumentThumbnailHelper
    {
        /// <summary>
        /// Subclassing AxHost is only a way to reach its protected static GetPictureFromIPicture;
        /// the private constructor means no instance is ever created.
        /// </summary>
        private class AxHostConverter : AxHost
        {
            private AxHostConverter() : base(string.Empty)
            {
            }

            public static System.Drawing.Image Convert(object ipic)
            {
                return ipic as System.Drawing.Image ?? GetPictureFromIPicture(ipic);
            }
        }

        internal static System.Drawing.Bitmap ReadThumbnail(Inventor.Document document)
        {
            if (document == null)
                return null;

            try
            {
                var image = AxHostConverter.Convert(document.Thumbnail);
                if (image == null)
                    return null;

                // An existing Bitmap is handed back as is, so the caller owns it; any other Image
                // is copied onto a 32-bit ARGB bitmap and the source is disposed.
                if (image is System.Drawing.Bitmap existingBitmap)
                    return existingBitmap;

                var bitmap = new System.Drawing.Bitmap(image.Width, image.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
                {
                    graphics.DrawImage(image, 0, 0, image.Width, image.Height);
                }

                image.Dispose();
                return bitmap;
            }
            catch
            {
                return null;
            }
        }

        internal static string GetDocumentKey(Inventor.Document document)
        {
            if (document == null)
                return string.Empty;

            try
            {
                // A saved document's full path is preferred; an empty or whitespace path, or a COM
                // or invalid-operation failure while reading it, falls back to DisplayName.
                if (!string.IsNullOrWhiteSpace(document.FullFileName))
                    return document.FullFileName;
            }
            catch (COMException)
            {
            }
            catch (InvalidOperationException)
            {
            }

            try
            {
                return document.DisplayName ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
