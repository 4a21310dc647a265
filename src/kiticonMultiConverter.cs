/*
 * Builds a recoloured icon for a multi-binding: the first value picks an embedded PNG by number,
 * and the next two colours replace its dark and light opaque pixels. Convert supplies defaults,
 * ProcessColors decodes the resource, rewrites the pixel bytes and wraps them in a
 * WriteableBitmap, and ToPNGBitmapImage re-encodes that into a frozen BitmapImage.
 */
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
            // Values of the wrong type fall back to icon 0 and white, so an unset colour gives a
            // white fill; for example, icon type 3 loads resources/3.png.
            byte aIconType = values[0] is byte ? (byte)values[0] : (byte)0;
            Color aColor1 = values[1] is Color ? (Color)values[1] : Colors.White;
            Color aColor2 = values[2] is Color ? (Color)values[2] : Colors.White;

            return ProcessColors(aIconType,aColor1,aColor2);
        }


        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }


        private BitmapImage ProcessColors(byte aIconType, Color aColor1,Color aColor2)
        {
            StreamResourceInfo streamInfo = Application.GetResourceStream(new Uri(String.Format("/Kit%20Studio%202017;component/resources/{0}.png", aIconType), UriKind.RelativeOrAbsolute));
            BitmapDecoder decoder = BitmapDecoder.Create(streamInfo.Stream, BitmapCreateOptions.None, BitmapCacheOption.Default );
            BitmapFrame frame = decoder.Frames[0];

            //get intensities
            byte[] imageBGRA = new byte[frame.PixelWidth * frame.PixelHeight * 4];
            // The stride is four bytes per pixel times the width, matching the buffer size of
            // width × height × 4.
            frame.CopyPixels(imageBGRA, frame.PixelWidth * 4, 0);

            // go through pixels
            for (int i = 0; i < imageBGRA.Length / 4; i++)
            {
                // Example: (B,G,R,A) = (30,40,50,255) takes colour 1, (200,200,200,255) takes
                // colour 2, and a pixel with any channel at exactly 128 or alpha below 255 keeps
                // its original colour.
                byte B = imageBGRA[i * 4];
                byte G = imageBGRA[i * 4 + 1];
                byte R = imageBGRA[i * 4 + 2];
                byte A = imageBGRA[i * 4 + 3];

                // Only fully opaque pixels are recoloured; dark ones (each channel under 128) take
                // colour 1 and light ones (each channel over 128) colour 2.
                if (A == 255 && R < 128 && G < 128 && B < 128)
                {
                    // Bytes are laid out B, G, R, A, so red sits at offset 2 and blue at offset 0.
                    imageBGRA[i * 4 + 2] = aColor1.R;
                    imageBGRA[i * 4 + 1] = aColor1.G;
                    imageBGRA[i * 4] = aColor1.B;
                }
                else if (A == 255 && R > 128 && G > 128 && B > 128)
                {
                    imageBGRA[i * 4 + 2] = aColor2.R;
                    imageBGRA[i * 4 + 1] = aColor2.G;
                    imageBGRA[i * 4] = aColor2.B;
                }

            }

            // create writeablebitmap
            WriteableBitmap recolouredBitmap = new WriteableBitmap(frame.PixelWidth, frame.PixelHeight, frame.DpiX, frame.DpiY, PixelFormats.Pbgra32, null);

            // write pixels with intensities
            recolouredBitmap.WritePixels(new Int32Rect(0, 0, frame.PixelWidth, frame.PixelHeight), imageBGRA, frame.PixelWidth * 4, 0);
            // The resource stream is disposed only after the frame's pixels have been copied out.
            streamInfo.Stream.Dispose();

            // freeze so it can be seen in the many places

            return ToPNGBitmapImage(recolouredBitmap);
        }

        private BitmapImage ToPNGBitmapImage(WriteableBitmap wbm)
        {
            BitmapImage bitmapImage = new BitmapImage();
            // OnLoad caching makes the bitmap read the whole PNG at EndInit, so the memory stream
            // can be disposed when the using block ends.
            using (MemoryStream stream = new MemoryStream())
            {
                PngBitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(wbm));
                encoder.Save(stream);
                bitmapImage.BeginInit();
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                stream.Seek(0, SeekOrigin.Begin);
                bitmapImage.StreamSource = stream;
                bitmapImage.EndInit();
                bitmapImage.Freeze();
            }
            return bitmapImage;
        }

    }
}
