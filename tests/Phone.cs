using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using SkiaSharp;
using ZXing;
using ZXing.Common;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// One school on new databases in a new STANDIN_DATA folder, and the app on the phone host:
/// commands go in as a user types them, and each returns what the host printed for it.
/// </summary>
sealed class Phone : IDisposable
{
    public const string Pincode = "12345";
    public const string School = Pincode + "_myschool";
    public const string Central = "school_directory";
    public const string Local = "myschool";
    public const string Card = "Drareno-" + Pincode + "-7-admission";

    readonly StringWriter output = new();
    Host.PhoneHost host;

    public string Data { get; } = Directory.CreateTempSubdirectory("pkteachers").FullName;

    public string Screen { get; private set; } = "";

    public Phone()
    {
        Environment.SetEnvironmentVariable("STANDIN_DATA", Data);
        // Port 9 on this machine refuses at once: the update check finds no version file.
        Environment.SetEnvironmentVariable("UPDATE_INFO_URL", "http://127.0.0.1:9/version.json");
        Script(Central, "central.sql");
        Script(School, "school.sql");
        Script(Local, "local.sql");

        Sql(Central, "INSERT INTO pincode (Pincode, SCHOOL_NAME, server_ip, password) VALUES ('12345', 'Green Valley School', '127.0.0.1', 'pw')");
        const string classes = "class1, subject1, class2, subject2, class3, subject3";
        const string taught = "'5A', 'Math', '5A', 'English', '6B', 'Urdu'";
        Sql(Central, $"INSERT INTO pincode_teacher_accounts (Pincode, number, picture_path, {classes}) VALUES ('12345', '7', 'http://pics.example/7.png', {taught})");
        Sql(School, "INSERT INTO teacher_accounts (number, name, father, address, designation, nic, admin, picture_path, " + classes + ") " +
            "VALUES ('7', 'Amina Khan', 'Rashid Khan', '12 Mall Road', 'Senior Teacher', '35202-1', 'N', 'https://pics.example/7.png', " + taught + ")");
    }

    static void Script(string database, string file) =>
        Sql(database, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "db", file)));

    public static void Sql(string database, string sql, params (string Name, object Value)[] parameters)
    {
        using var connection = new SqlConnection($"Server=localhost;Database={database};");
        connection.Open();
        using var command = new SqlCommand(sql, connection);
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value);
        command.ExecuteNonQuery();
    }

    public static string Value(string database, string sql)
    {
        using var connection = new SqlConnection($"Server=localhost;Database={database};");
        connection.Open();
        using var command = new SqlCommand(sql, connection);
        return command.ExecuteScalar()?.ToString();
    }

    /// <summary>Starts the app as the phone does (closing the one started before); returns the first screen.</summary>
    public string Start()
    {
        host?.Dispose();
        host = new Host.PhoneHost(output);
        return Run(host.Start);
    }

    /// <summary>Starts the app and identifies the teacher with the ID card's QR code from the gallery.</summary>
    public string SignIn()
    {
        Start();
        Tap("Browse Gallery / PC");
        return Send(QrImage(Card));
    }

    public string Send(string line) => Run(() => host.Send(line));

    string Run(Action action)
    {
        int start = output.GetStringBuilder().Length;
        action();
        Screen = output.ToString()[start..];
        return Screen;
    }

    /// <summary>The number of the control of this kind ("button", "tap", "entry", "picker", ...) whose text starts with this, on the last screen.</summary>
    public int Number(string kind, string text = "", int skip = 0)
    {
        var matches = Regex.Matches(Screen, @"\[(\d+)\] " + kind + ": " + Regex.Escape(text));
        Assert.True(matches.Count > skip, $"no {kind} '{text}' on the screen:\n{Screen}");
        return int.Parse(matches[skip].Groups[1].Value);
    }

    /// <summary>Shows the camera view on the screen the picture in this file.</summary>
    public string Camera(string image)
    {
        var match = Regex.Match(Screen, @"\[(\d+)\] camera\n");
        Assert.True(match.Success, $"no camera on the screen:\n{Screen}");
        return Send($"camera {match.Groups[1].Value} {image}");
    }

    public string Tap(string text) => Send($"tap {Number("(?:button|tap)", text)}");

    public string Pick(string picker, string item, int skip = 0) => Send($"pick {Number("picker", picker, skip)} {item}");

    /// <summary>Ticks the check box in the list row that shows this text.</summary>
    public string Check(string row)
    {
        var match = Regex.Match(Screen, @"\[(\d+)\] check: \[.\] \| " + Regex.Escape(row));
        Assert.True(match.Success, $"no row '{row}' on the screen:\n{Screen}");
        return Send($"check {match.Groups[1].Value}");
    }

    /// <summary>A PNG file in the data folder holding this text as a QR code.</summary>
    public string QrImage(string text)
    {
        var writer = new BarcodeWriterPixelData
        {
            Format = BarcodeFormat.QR_CODE,
            Options = new EncodingOptions { Width = 240, Height = 240, Margin = 2 }
        };
        var pixels = writer.Write(text);
        using var bitmap = new SKBitmap(pixels.Width, pixels.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
        Marshal.Copy(pixels.Pixels, 0, bitmap.GetPixels(), pixels.Pixels.Length);
        string path = Path.Combine(Data, $"qr{Directory.GetFiles(Data, "*.png").Length}.png");
        using (var png = bitmap.Encode(SKEncodedImageFormat.Png, 100))
            File.WriteAllBytes(path, png.ToArray());
        return path;
    }

    public void Dispose()
    {
        host?.Dispose();
        try { Directory.Delete(Data, true); } catch (IOException) { }
    }
}
