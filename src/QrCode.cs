using System.Collections;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QRCoder;

namespace ImageViewer
{
    // 휴대폰이 찍을 주소의 QR 코드. 부호화는 QRCoder가 한다.
    internal static class QrCode
    {
        // [행, 열], true = 검은 칸. 바깥 여백은 없다 (카드가 흰 테두리가 된다).
        public static bool[,] Encode(string text)
        {
            // Null or empty text gives a 0×0 array, and the encoder is never called.
            if (string.IsNullOrEmpty(text))
            {
                return new bool[0, 0];
            }
            using (QRCodeData data = QRCodeGenerator.GenerateQrCode(Encoding.UTF8.GetBytes(text), QRCodeGenerator.ECCLevel.M))
            {
                int size = 17 + 4 * data.Version;
                // ModuleMatrix may carry a quiet zone around the symbol. Pad is half the surplus,
                // so only the symbol is copied. For example, version 2 is 25 modules, so a 33-wide
                // matrix gives pad 4.
                int pad = (data.ModuleMatrix.Count - size) / 2;
                bool[,] modules = new bool[size, size];
                for (int y = 0; y < size; y++)
                {
                    BitArray row = data.ModuleMatrix[y + pad];
                    for (int x = 0; x < size; x++)
                    {
                        modules[y, x] = row[x + pad];
                    }
                }
                return modules;
            }
        }

        public static BitmapSource Render(bool[,] modules, int scale)
        {
            int width = modules.GetLength(1) * scale;
            int height = modules.GetLength(0) * scale;
            byte[] pixels = new byte[width * height];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // Gray8 has one byte per pixel, so the stride equals the width. A black module
                    // is 0 and a white one is 255.
                    pixels[y * width + x] = modules[y / scale, x / scale] ? (byte)0 : (byte)255;
                }
            }
            BitmapSource bmp = BitmapSource.Create(width, height, 96, 96, PixelFormats.Gray8, null, pixels, width);
            // Frozen, so the bitmap can be handed to another thread.
            bmp.Freeze();
            return bmp;
        }
    }
}
