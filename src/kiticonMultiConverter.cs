using System;
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Resources;

namespace Kit_Studio_2017
{
    class kiticonMultiConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Anything that is not a byte selects icon 0; missing colours default to opaque white.
            byte aIconType = values[0] is byte ? System.Convert.ToByte(values[0]) : (byte)0;
            Color aColor1 = values[1] is Color ? (Color)values[1] : new Color() { R=255,G=255,B=255,A=255 };
            Color aColor2 = values[2] is Color ? (Color)values[2] : new Color() { R = 255, G = 255, B = 255, A = 255 };

            return ProcessColors(aIconType,aColor1,aColor2);
        }


        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }


        private BitmapImage ProcessColors(byte aIconType, Color aColor1,Color aColor2)
        {
            // Icon type picks the resource file by number, so every byte value in use needs a
            // matching png.
            StreamResourceInfo streamInfo = Application.GetResourceStream(new Uri(String.Format("/Kit%20Studio%202017;component/resources/{0}.png", aIconType), UriKind.RelativeOrAbsolute));
            BitmapDecoder image = BitmapDecoder.Create(streamInfo.Stream, BitmapCreateOptions.None, BitmapCacheOption.Default );
            BitmapFrame frametest = image.Frames[0];

            //get intensities
            byte[] imageBGRA = new byte[frametest.PixelWidth * frametest.PixelHeight * 4];
            // Stride is width times 4 because pixels are copied as four bytes each, stored B, G,
            // R, A.
            frametest.CopyPixels(imageBGRA, frametest.PixelWidth * 4, 0);

            // go through pixels
            for (int i = 0; i < imageBGRA.Length / 4; i++)
            {
                byte B = imageBGRA[i * 4];
                byte G = imageBGRA[i * 4 + 1];
                byte R = imageBGRA[i * 4 + 2];
                byte A = imageBGRA[i * 4 + 3];

                // Only fully opaque pixels are recoloured; dark ones (each channel under 128) take
                // colour 1. The exact-black test is already covered by the range test.
                if ((R == 0 && G == 0 && B == 0 && A == 255)||(A==255 && R<128 && G<128 && B<128))
                {
                    R = aColor1.R;
                    G = aColor1.G;
                    B = aColor1.B;
                    imageBGRA[i * 4 + 2] = R;
                    imageBGRA[i * 4 + 1] = G;
                    imageBGRA[i * 4] = B;
                }
                else if ((R == 255 && G == 255 && B == 255 && A == 255)||(A==255 && R>128 && G>128 && B>128))
                {
                    R = aColor2.R;
                    G = aColor2.G;
                    B = aColor2.B;
                    imageBGRA[i * 4 + 2] = R;
                    imageBGRA[i * 4 + 1] = G;
                    imageBGRA[i * 4] = B;
                }

            }

            // create writeablebitmap
            WriteableBitmap newone = new WriteableBitmap(frametest.PixelWidth, frametest.PixelHeight, frametest.DpiX, frametest.DpiY, PixelFormats.Pbgra32, null);

            // write pixels with intensities
            newone.WritePixels(new Int32Rect(0, 0, frametest.PixelWidth, frametest.PixelHeight), imageBGRA, frametest.PixelWidth * 4, 0);
            streamInfo.Stream.Dispose();

            // freeze so it can be seen in the many places

            return ToPNGBitmapImage(newone);
        }

        /// <summary>
        /// Re-encoding to PNG and loading with OnLoad copies the pixels out before the stream is
        /// disposed; freezing lets the image be shared across threads and bindings.
        /// </summary>
        private BitmapImage ToPNGBitmapImage(WriteableBitmap wbm)
        {
            BitmapImage o = new BitmapImage();
            using (MemoryStream stream = new MemoryStream())
            {
                PngBitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(wbm));
                encoder.Save(stream);
                o.BeginInit();
                o.CacheOption = BitmapCacheOption.OnLoad;
                // Rewind after saving, otherwise the decoder would read from the end of the
                // stream.
                stream.Seek(0, SeekOrigin.Begin);
                o.StreamSource = stream;
                o.EndInit();
                o.Freeze();
            }
            return o;
        }

    }
}
