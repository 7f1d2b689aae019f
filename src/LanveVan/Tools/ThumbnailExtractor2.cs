/*
 * Makes a fixed-size thumbnail from an image file. The picture is scaled to fit inside the
 * requested box without being enlarged, then centred on a white background. The result is returned
 * as a 24-bit bitmap, or null if loading or drawing fails. Start and Stop do nothing.
 */
using System;
using System.Runtime.InteropServices;				// For DllImport
using System.Collections.Specialized;				// For NameValueCollection
using System.Reflection;							// For MethodInfo
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

using Gardalia.Interfaces;
using System.Runtime.CompilerServices;

namespace LanveVan.Tools
{
	/// <summary>
	/// Summary description for ThumbnailExtractor.
	/// </summary>
    public class ThumbnailExtractor2 : IRunnable
    {
        public ThumbnailExtractor2() { }

        private bool _running = false;
        public bool Running
        {
            get { return _running; }
        }
        public event Action<bool> OnComplete;

        public Image GenerateFromShell(string filePath, int Width, int Height)
        {
            Image img = null;
            Graphics grph = null;

            try
            {
                img = Image.FromFile(filePath);
                int Twidth = img.Width;
                int Theight = img.Height;
                int cropX = 0;
                int cropY = 0;
                int shiftX = 0;
                int shiftY = 0;
                float factor = 0f;
                float factorW = 0f;
                float factorH = 0f;
                // Each factor is capped at 1, so an image smaller than the box keeps its size, and
                // the smaller factor is used so both sides fit. For 800x600 into 100x100, factorW
                // is 0.125 and factorH is about 0.167, so factor is 0.125.
                factorW = (Width <= Twidth) ? (float)Width / (float)Twidth : 1f;
                factorH = (Height <= Theight) ? (float)Height / (float)Theight : 1f;
                if (factorH < factorW)
                {
                    factor = factorH;
                    shiftX = System.Convert.ToInt16((Width - Twidth * factor) / 2);
                }
                else
                {
                    factor = factorW;
                    shiftY = System.Convert.ToInt16((Height - Theight * factor) / 2);
                }

                // Continuing that example, the drawn area is 100x75.
                int crpWidth = (int)(Twidth * factor);
                int crpHeight = (int)(Theight * factor);

                Bitmap Timg = new Bitmap(Width, Height, PixelFormat.Format24bppRgb);
                // Copying the source resolution keeps the thumbnail's DPI matching the original.
                Timg.SetResolution(img.HorizontalResolution, img.VerticalResolution);

                // These offsets centre the drawn area in the box. With 100x75 in 100x100, 75 / 2
                // is 37, so shiftX is 0 and shiftY is 50 - 37 = 13.
                shiftX = (Width / 2) - (crpWidth / 2);
                shiftY = (Height / 2) - (crpHeight / 2);

                grph = Graphics.FromImage(Timg);
                // White fills the bands left where the image's aspect ratio differs from the box.
                grph.Clear(Color.White);
                grph.InterpolationMode = InterpolationMode.HighQualityBicubic;
                grph.DrawImage(img,
                    new Rectangle(shiftX, shiftY, crpWidth, crpHeight),
                    new Rectangle(cropX, cropY, Twidth, Theight),
                    System.Drawing.GraphicsUnit.Pixel);
                return Timg;
            }
            catch
            {
                return null;
            }
            finally
            {
                // Only the source image and the Graphics are disposed here; the returned bitmap
                // belongs to the caller.
                if (img != null) img.Dispose();
                if (grph != null) grph.Dispose();
            }
        }

        public void Start()
        {
        }

        public void Stop()
        {
        }
    }
}
