/*
 * Reads QR codes from the camera. It expects hyphen-separated text whose first field must match a
 * fixed company name. It stores the first four fields in GlobalData and Preferences, then opens a
 * fresh OptionsPage. The isProcessing flag makes the page act only on the first detection until it
 * is reset, either by a rejected code or by the page appearing again. The handler is attached in
 * OnAppearing and detached in OnDisappearing and before navigating away.
 */
namespace pkteachers
{
    public partial class ScanQRCodePage : ContentPage
    {
        private bool isProcessing;

        public ScanQRCodePage()
        {
            InitializeComponent();
            // Multiple detection is on, but the handler only uses the first result of each event.
            barcodeReader.Options = new ZXing.Net.Maui.BarcodeReaderOptions
            {
                Formats = ZXing.Net.Maui.BarcodeFormat.QrCode,
                AutoRotate = true,
                Multiple = true,
                TryInverted = true,
                TryHarder = true
            };
        }

        private async void barcodeReader_BarcodesDetected(object sender, ZXing.Net.Maui.BarcodeDetectionEventArgs e)
        {
            // Frames that arrive while an earlier code is still being handled are dropped.
            if (isProcessing) return;

            var first = e.Results?.FirstOrDefault();
            if (first == null) return;

            // Set before the dispatched work runs, so detections during its awaits are ignored.
            isProcessing = true;

            await Dispatcher.DispatchAsync(async () =>
            {
                string data = first.Value;
                QRCodeResultLabel.Text = data;

                // For input "X-1-2-3" there are four parts; fields after the fourth are ignored,
                // and a field containing a hyphen shifts the ones after it.
                string[] parts = data.Split('-');
                if (parts.Length >= 4)
                {
                    string company = parts[0];
                    string pincode = parts[1];
                    string addressNumber = parts[2];
                    string withdrawal = parts[3];

                    // Check if company is "Drareno"
                    if (!company.Equals("Drareno", StringComparison.OrdinalIgnoreCase))
                    {
                        // The name match ignores case; clearing the flag lets the camera keep
                        // scanning after the alert.
                        await DisplayAlert("Invalid QR Code", "This card is not produced by Drareno. Please scan a valid ID card.", "OK");
                        isProcessing = false;
                        return;
                    }

                    // Save to GlobalData singleton
                    GlobalData.Instance.Company = company;
                    // GlobalData holds the values for this run, while Preferences keeps them
                    // across restarts.
                    GlobalData.Instance.Pincode = pincode;
                    GlobalData.Instance.AddressNumber = addressNumber;
                    GlobalData.Instance.Withdrawal = withdrawal;

                    // Save to persistent storage
                    Preferences.Set("Company", company);
                    Preferences.Set("Pincode", pincode);
                    Preferences.Set("AddressNumber", addressNumber);
                    Preferences.Set("Withdrawal", withdrawal);

                    // Remove an existing OptionsPage instance
                    var existingOptions = Navigation.NavigationStack.OfType<OptionsPage>().FirstOrDefault();
                    // Dropping an earlier OptionsPage from the stack leaves only one after the
                    // push below.
                    if (existingOptions != null)
                    {
                        Navigation.RemovePage(existingOptions);
                    }

                    // Unsubscribe camera event
                    barcodeReader.BarcodesDetected -= barcodeReader_BarcodesDetected;

                    // isProcessing stays true here and is cleared by OnAppearing when the user
                    // navigates back.
                    await Navigation.PushAsync(new OptionsPage());
                }
                else
                {
                    // A code with fewer than four fields is shown as invalid, and scanning
                    // resumes.
                    await DisplayAlert("Invalid QR Code", "Invalid QR code format", "OK");
                    QRCodeResultLabel.Text = "Invalid QR code format";
                    isProcessing = false;
                }
            });
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Coming back from the options page: scan again.
            isProcessing = false;
            // Detaching first keeps repeated appearances from attaching the handler twice, which
            // would make it run twice per detection.
            barcodeReader.BarcodesDetected -= barcodeReader_BarcodesDetected;
            barcodeReader.BarcodesDetected += barcodeReader_BarcodesDetected;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // Stops detections while another page is on top.
            barcodeReader.BarcodesDetected -= barcodeReader_BarcodesDetected;
        }
    }
}
