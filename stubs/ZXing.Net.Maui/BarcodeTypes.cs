// Stand-in for the package ZXing.Net.Maui (not served here): the option, format, result and
// event-argument types that the app's camera page uses.
namespace ZXing.Net.Maui
{
    [Flags]
    public enum BarcodeFormat
    {
        QrCode = 1
    }

    public class BarcodeReaderOptions
    {
        public BarcodeFormat Formats { get; set; }
        public bool AutoRotate { get; set; }
        public bool Multiple { get; set; }
        public bool TryInverted { get; set; }
        public bool TryHarder { get; set; }
    }

    public class BarcodeResult
    {
        public string Value { get; init; }
    }

    public class BarcodeDetectionEventArgs : EventArgs
    {
        public BarcodeDetectionEventArgs(BarcodeResult[] results) => Results = results;

        public BarcodeResult[] Results { get; }
    }
}
