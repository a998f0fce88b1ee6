// Stand-in for the camera view of the package ZXing.Net.Maui (not served here). A camera is a
// device: this view takes each frame from an image file that the host hands to ReadFrame, decodes
// it with ZXing.Net as its Options say, and raises BarcodesDetected with what it found.
using Microsoft.Maui.Controls;
using SkiaSharp;
using ZXing.Common;
using ZXing.Net.Maui;

namespace ZXing.Net.Maui.Controls
{
    public class CameraBarcodeReaderView : View
    {
        public BarcodeReaderOptions Options { get; set; } = new BarcodeReaderOptions();

        public event EventHandler<BarcodeDetectionEventArgs> BarcodesDetected;

        public void ReadFrame(string imagePath)
        {
            using var bitmap = SKBitmap.Decode(imagePath);
            if (bitmap == null)
                return;

            var formats = new List<ZXing.BarcodeFormat>();
            if (Options.Formats.HasFlag(BarcodeFormat.QrCode))
                formats.Add(ZXing.BarcodeFormat.QR_CODE);

            var reader = new ZXing.SkiaSharp.BarcodeReader
            {
                AutoRotate = Options.AutoRotate,
                Options = new DecodingOptions
                {
                    PossibleFormats = formats,
                    TryHarder = Options.TryHarder,
                    TryInverted = Options.TryInverted
                }
            };

            var found = Options.Multiple
                ? reader.DecodeMultiple(bitmap) ?? Array.Empty<Result>()
                : new[] { reader.Decode(bitmap) }.Where(r => r != null).ToArray();
            if (found.Length == 0)
                return;

            var results = found.Select(r => new BarcodeResult { Value = r.Text }).ToArray();
            BarcodesDetected?.Invoke(this, new BarcodeDetectionEventArgs(results));
        }
    }
}
