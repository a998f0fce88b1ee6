using System.Net;
using System.Net.Sockets;
using System.Text;
using SkiaSharp;

namespace Tests;

/// <summary>The start page (scan, browse, help) and the options page that a signed-in teacher reaches.</summary>
public class SignInTests
{
    const string ApkLink = "open: https://updates.example/install_hybrid/com.drareno.pkteachers.apk";

    // Jobs 3 and 1: a browsed image without a code is refused; the card's image signs in, and the
    // next start goes straight to the options page.
    [Fact]
    public void BrowsedCardOpensOptionsAndNextStartGoesStraightThere()
    {
        using var phone = new Phone();
        phone.Start();
        phone.Tap("Browse Gallery / PC");
        string screen = phone.Send(BlankImage(phone));
        Assert.Contains("alert: Not Found | No QR code found in the image.", screen);
        Assert.StartsWith("== MainPage ==", LastScreen(screen));

        phone.Tap("Browse Gallery / PC");
        screen = phone.Send(phone.QrImage(Phone.Card));
        Assert.StartsWith("== OptionsPage", LastScreen(screen));
        Assert.Contains("Green Valley School", screen);

        screen = phone.Start();
        Assert.StartsWith("== OptionsPage", screen);
        Assert.Contains("Green Valley School", screen);
    }

    // Job 2: the camera refuses another company's card, then takes the school's card, which is kept.
    [Fact]
    public void ScannedCardOpensOptionsAndForeignCardIsRefused()
    {
        using var phone = new Phone();
        phone.Start();
        phone.Tap("Scan");
        string screen = phone.Camera(phone.QrImage("Acme-12345-7-x"));
        Assert.Contains("alert: Invalid QR Code | This card is not produced by Drareno.", screen);
        Assert.StartsWith("== ScanQRCodePage", LastScreen(screen));

        screen = phone.Camera(phone.QrImage(Phone.Card));
        Assert.StartsWith("== OptionsPage", LastScreen(screen));
        Assert.Contains("Green Valley School", screen);

        // Back on the scan page, the camera scans again.
        Assert.StartsWith("== ScanQRCodePage", LastScreen(phone.Send("back")));
        Assert.StartsWith("== OptionsPage", LastScreen(phone.Camera(phone.QrImage(Phone.Card))));

        Assert.StartsWith("== OptionsPage", phone.Start());
    }

    // Job 4.
    [Fact]
    public void HelpOpensTheHelpSite()
    {
        using var phone = new Phone();
        phone.Start();
        Assert.Contains("open: https://www.help-site.example\n", phone.Tap("Help"));
    }

    // Job 5: the options page names the school and offers a newer version; Update opens the APK.
    [Fact]
    public void OptionsShowsSchoolAndNewerVersionOpensTheApk()
    {
        using var phone = new Phone();
        using var server = ServeVersion(() => Version("2.0.0", force: false));
        string screen = phone.SignIn();
        Assert.Contains("Green Valley School", screen);
        Assert.Contains("alert: Update Available | New version (2.0.0) available!", screen);
        Assert.DoesNotContain("open:", screen);
        Assert.Contains(ApkLink, phone.Send("yes"));
    }

    // Branches of the QR card rule: fewer than four parts is refused by the gallery and by the camera.
    [Fact]
    public void CardWithFewerThanFourPartsIsRefused()
    {
        using var phone = new Phone();
        phone.Start();
        phone.Tap("Browse Gallery / PC");
        string screen = phone.Send(phone.QrImage("Drareno-12345-7"));
        Assert.Contains("alert: Invalid Format | QR code data format is invalid.", screen);
        Assert.StartsWith("== MainPage ==", LastScreen(screen));

        phone.Tap("Scan");
        screen = phone.Camera(phone.QrImage("Drareno-12345-7"));
        Assert.Contains("alert: Invalid QR Code | Invalid QR code format", screen);
        Assert.StartsWith("== ScanQRCodePage", LastScreen(screen));
    }

    // Branches of the update check: the same version asks nothing, Later opens nothing, and a
    // forced update opens the APK without asking. The check runs each time the options page appears.
    [Fact]
    public void UpdateAsksOnlyForNewerVersionAndForcedUpdateOpensAtOnce()
    {
        using var phone = new Phone();
        string served = Version("1.0.0", force: false);
        using var server = ServeVersion(() => served);
        string screen = phone.SignIn();
        Assert.StartsWith("== OptionsPage", LastScreen(screen));
        Assert.DoesNotContain("alert:", screen);

        served = Version("2.0.0", force: false);
        phone.Tap("Mark Me!");
        Assert.Contains("alert: Update Available", phone.Send("back"));
        Assert.DoesNotContain("open:", phone.Send("no"));

        served = Version("2.0.0", force: true);
        phone.Tap("Mark Me!");
        screen = phone.Send("back");
        Assert.Contains("alert: Update Required | New version (2.0.0) available!", screen);
        Assert.Contains(ApkLink, screen);
    }

    /// <summary>Shows the camera this image (the camera's line has no text, which Phone.Number looks for).</summary>
    /// <summary>The last screen printed in this output: from its last "== Page" title on.</summary>
    static string LastScreen(string output) => output[output.LastIndexOf("== ", StringComparison.Ordinal)..];

    static string Version(string name, bool force) =>
        $$"""{"version_code":2,"version_name":"{{name}}","changelog":["x"],"force_update":{{(force ? "true" : "false")}}}""";

    static string BlankImage(Phone phone)
    {
        string path = Path.Combine(phone.Data, "blank.png");
        using var bitmap = new SKBitmap(240, 240);
        bitmap.Erase(SKColors.White);
        using var png = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        File.WriteAllBytes(path, png.ToArray());
        return path;
    }

    /// <summary>Serves the version file on a free local port and points the app's update check at it.</summary>
    static HttpListener ServeVersion(Func<string> json)
    {
        int port;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
                byte[] body = Encoding.UTF8.GetBytes(json());
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body);
                context.Response.Close();
            }
        });
        Environment.SetEnvironmentVariable("UPDATE_INFO_URL", $"http://127.0.0.1:{port}/version.json");
        return listener;
    }
}
