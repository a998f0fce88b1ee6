/*
 * Lets the user supply four values (company, pincode, address number and withdrawal) and then
 * moves on to OptionsPage. At construction it reads the four values from Preferences, and if all
 * are present it copies them into the shared GlobalData singleton and navigates on. The browse
 * handler decodes a QR code from a picked image with ZXing over SkiaSharp, splits its text on
 * dashes and checks the company field. It then writes the fields both to GlobalData and to the
 * same Preferences keys, so later launches can skip straight ahead. The other buttons push the
 * scan page or open the help link.
 */
using System;
using System.Linq;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Controls;
using ZXing;
using ZXing.Common;
using ZXing.SkiaSharp;

namespace pkteachers
{
    public partial class MainPage : ContentPage
    {
        public MainPage()
        {
            InitializeComponent();
            // The method is async void, so the constructor does not wait for it, and any exception
            // it throws is not caught here.
            CheckPreferencesAndNavigate();
        }

        private async void CheckPreferencesAndNavigate()
        {
            var company = Preferences.Get("Company", null);
            var pincode = Preferences.Get("Pincode", null);
            var address = Preferences.Get("AddressNumber", null);
            var withdrawal = Preferences.Get("Withdrawal", null);

            // All four keys must exist. If any is missing, nothing is copied and the page stays
            // shown.
            if (company != null && pincode != null &&
                address != null && withdrawal != null)
            {
                // All data exists, populate and navigate
                var globalData = GlobalData.Instance;
                globalData.Company = company;
                globalData.Pincode = pincode;
                globalData.AddressNumber = address;
                globalData.Withdrawal = withdrawal;

                await Navigation.PushAsync(new OptionsPage());
            }
        }

        private async void OnScanButtonClicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new ScanQRCodePage());
        }

        private async void OnHelpButtonClicked(object sender, EventArgs e)
        {
            try
            {
                // If the link cannot be opened, the exception message is shown as an alert instead
                // of escaping the handler.
                await Launcher.OpenAsync("https://www.help-site.example");
            }
            catch(Exception ex)
            {
                await DisplayAlert("Error", ex.Message, "OK");
            }
        }

        private async void OnBrowseButtonClicked(object sender, EventArgs e)
        {
            try
            {
                var result = await FilePicker.PickAsync(new PickOptions
                {
                    PickerTitle = "Pick QR Code Image",
                    FileTypes = FilePickerFileType.Images
                });

                // PickAsync gives null when the user cancels, which ends the handler silently.
                if (result == null)
                    return;

                using var stream = await result.OpenReadAsync();
                using var memoryStream = new System.IO.MemoryStream();
                await stream.CopyToAsync(memoryStream);
                // CopyToAsync leaves the position at the end. Rewinding lets Skia read the whole
                // image from a seekable in-memory copy.
                memoryStream.Seek(0, System.IO.SeekOrigin.Begin);

                using var skStream = new SkiaSharp.SKManagedStream(memoryStream);
                using var bitmap = SkiaSharp.SKBitmap.Decode(skStream);
                
                // Decode returns null for data it cannot read as an image.
                if (bitmap == null)
                {
                    await DisplayAlert("Error", "Could not decode the image.", "OK");
                    return;
                }

                var reader = new ZXing.SkiaSharp.BarcodeReader
                {
                    AutoRotate = true,
                    Options = new DecodingOptions
                    {
                        TryHarder = true,
                        PossibleFormats = new[] { BarcodeFormat.QR_CODE }
                    }
                };

                var decodeResult = reader.Decode(bitmap);

                if (decodeResult != null)
                {
                    // For example, "A-1-2-3" gives four fields. "A-1-2-3-9" also passes, and the
                    // extra part is ignored. "A-1-2" gives three fields and reaches the
                    // invalid-format alert. A dash inside a field shifts every later field.
                    var parts = decodeResult.Text.Split('-');
                    if (parts.Length >= 4)
                    {
                        var company = parts[0];
                        var pincode = parts[1];
                        var addressNumber = parts[2];
                        var withdrawal = parts[3];

                        // The comparison ignores case. On a mismatch, nothing is stored in
                        // GlobalData or Preferences.
                        if (!company.Equals("Drareno", StringComparison.OrdinalIgnoreCase))
                        {
                            await DisplayAlert("Invalid QR Code", "This card is not produced by Drareno. Please scan a valid ID card.", "OK");
                            return;
                        }

                        var globalData = GlobalData.Instance;
                        globalData.Company = company;
                        globalData.Pincode = pincode;
                        globalData.AddressNumber = addressNumber;
                        globalData.Withdrawal = withdrawal;

                        // These are the keys CheckPreferencesAndNavigate reads, so the next start
                        // goes directly to OptionsPage.
                        Preferences.Set("Company", company);
                        Preferences.Set("Pincode", pincode);
                        Preferences.Set("AddressNumber", addressNumber);
                        Preferences.Set("Withdrawal", withdrawal);

                        // Removing any earlier OptionsPage leaves only the new one on the stack
                        // after the push.
                        var existingOptions = Navigation.NavigationStack.OfType<OptionsPage>().FirstOrDefault();
                        if (existingOptions != null)
                        {
                            Navigation.RemovePage(existingOptions);
                        }
                        await Navigation.PushAsync(new OptionsPage());
                    }
                    else
                    {
                        await DisplayAlert("Invalid Format", "QR code data format is invalid.", "OK");
                    }
                }
                else
                {
                    await DisplayAlert("Not Found", "No QR code found in the image.", "OK");
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", ex.Message, "OK");
            }
        }
    }
}
