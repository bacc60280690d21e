using System;
using System.Drawing;
using System.Windows.Forms;

namespace PropertyTools.Utilities
{
    /// <summary>
    /// Turns an image into the OLE picture Inventor's button icons take. Where the runtime has no OLE
    /// pictures (Mono), a copy of the image is handed on, as the OLE picture is one.
    /// </summary>
    internal static class PictureDispConverter
    {
        internal static object ToIPictureDisp(Image image)
        {
            if (image == null)
            {
                return null;
            }

            try
            {
                return AxHostConverter.ToPictureDisp(image);
            }
            catch (NotImplementedException)
            {
                return new Bitmap(image);
            }
        }

        private sealed class AxHostConverter : AxHost
        {
            private AxHostConverter() : base(string.Empty)
            {
            }

            internal static object ToPictureDisp(Image image)
            {
                return GetIPictureDispFromPicture(image);
            }
        }
    }
}
