// Stand-in for the package ZXing.Net.Bindings.SkiaSharp, which is not served here: a ZXing.Net
// barcode reader that takes SkiaSharp bitmaps. The decoding itself is ZXing.Net's.
using SkiaSharp;

namespace ZXing.SkiaSharp
{
    public class BarcodeReader : BarcodeReader<SKBitmap>
    {
        public BarcodeReader() : base(null, LuminanceSourceOf, null)
        {
        }

        private static LuminanceSource LuminanceSourceOf(SKBitmap bitmap)
        {
            using var pixels = bitmap.Copy(SKColorType.Bgra8888);
            return new RGBLuminanceSource(pixels.Bytes, pixels.Width, pixels.Height, RGBLuminanceSource.BitmapFormat.BGRA32);
        }
    }
}
