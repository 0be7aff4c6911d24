/*
 * Turns a System.Drawing Bitmap into a WPF BitmapImage so that image bindings can show it. It
 * saves the bitmap as BMP into a memory stream and loads that stream into the BitmapImage. A null
 * value passes through unchanged, and converting back throws.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace Welletec.AU.DiagnosticNotificationPlugin
{
    public class BitmapToImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value != null)
            {
                Bitmap oBitmap = value as Bitmap;
                MemoryStream ms = new MemoryStream();
                oBitmap.Save(ms, ImageFormat.Bmp);
                BitmapImage Bi = new BitmapImage();
                Bi.BeginInit();
                // Save leaves the stream positioned at its end, so it is rewound here; otherwise
                // the BitmapImage would start reading at the end and find no image data.
                ms.Seek(0, SeekOrigin.Begin);
                Bi.StreamSource = ms;
                Bi.EndInit();
                return Bi;
            }
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
