// Stand-in for the phone platform: the device services (Essentials) that the app uses, with only
// what it calls: Preferences kept in a file, Launcher, FilePicker and AppInfo. A platform's own
// code sets them through internal setters; the host calls those by reflection. The plain net10.0
// build of Essentials leaves two platform pieces that the app needs unimplemented (the picker's
// file types and reading a picked file); the host supplies them as a platform build has them.
using System.Reflection;
using System.Text.Json;
using HarmonyLib;

namespace Host;

static class Essentials
{
    static bool patched;

    public static void Install(PhoneHost host, string dataFolder)
    {
        Set(typeof(Preferences), "SetDefault", new FilePreferences(Path.Combine(dataFolder, "preferences.json")));
        Set(typeof(Launcher), "SetDefault", new PrintingLauncher(host));
        Set(typeof(FilePicker), "SetDefault", new LinePicker(host));
        Set(typeof(AppInfo), "SetCurrent", new AssemblyAppInfo(typeof(pkteachers.MauiProgram).Assembly));
        Patch();
    }

    public static void Uninstall()
    {
        Set(typeof(Preferences), "SetDefault", null);
        Set(typeof(Launcher), "SetDefault", null);
        Set(typeof(FilePicker), "SetDefault", null);
        Set(typeof(AppInfo), "SetCurrent", null);
    }

    static void Set(Type type, string setter, object implementation)
    {
        type.GetMethod(setter, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new[] { implementation });
    }

    static void Patch()
    {
        if (patched)
            return;
        patched = true;
        var harmony = new Harmony("pkteachers.host");
        var fileTypes = new HarmonyMethod(typeof(Essentials), nameof(FileTypes));
        foreach (var name in new[] { "PlatformImageFileType", "PlatformPngFileType", "PlatformJpegFileType", "PlatformVideoFileType", "PlatformPdfFileType" })
            harmony.Patch(AccessTools.Method(typeof(FilePickerFileType), name), prefix: fileTypes);
        harmony.Patch(AccessTools.Method(typeof(FileBase), "PlatformOpenReadAsync"), prefix: new HarmonyMethod(typeof(Essentials), nameof(OpenRead)));
    }

    static bool FileTypes(ref FilePickerFileType __result)
    {
        __result = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
        {
            [DevicePlatform.Android] = new[] { "*/*" }
        });
        return false;
    }

    static bool OpenRead(FileBase __instance, ref Task<Stream> __result)
    {
        try
        {
            __result = Task.FromResult<Stream>(File.OpenRead(__instance.FullPath));
        }
        catch (Exception e)
        {
            __result = Task.FromException<Stream>(e);
        }
        return false;
    }
}

/// <summary>Preferences as a phone keeps them: they outlive the app, here in a JSON file.</summary>
sealed class FilePreferences : IPreferences
{
    readonly string path;
    readonly Dictionary<string, string> values;

    public FilePreferences(string path)
    {
        this.path = path;
        values = File.Exists(path)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path))
            : new Dictionary<string, string>();
    }

    static string Key(string key, string sharedName) => sharedName == null ? key : sharedName + "/" + key;

    public bool ContainsKey(string key, string sharedName = null) => values.ContainsKey(Key(key, sharedName));

    public void Remove(string key, string sharedName = null)
    {
        values.Remove(Key(key, sharedName));
        Save();
    }

    public void Clear(string sharedName = null)
    {
        foreach (var key in values.Keys.Where(k => sharedName == null ? !k.Contains('/') : k.StartsWith(sharedName + "/")).ToList())
            values.Remove(key);
        Save();
    }

    public void Set<T>(string key, T value, string sharedName = null)
    {
        if (value == null)
            values.Remove(Key(key, sharedName));
        else
            values[Key(key, sharedName)] = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        Save();
    }

    public T Get<T>(string key, T defaultValue, string sharedName = null)
    {
        if (!values.TryGetValue(Key(key, sharedName), out var text))
            return defaultValue;
        var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        return (T)Convert.ChangeType(text, type, System.Globalization.CultureInfo.InvariantCulture);
    }

    void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        File.WriteAllText(path, JsonSerializer.Serialize(values));
    }
}

/// <summary>Opening a link hands it to another app; here it is printed, and nothing is fetched.</summary>
sealed class PrintingLauncher : ILauncher
{
    readonly PhoneHost host;

    public PrintingLauncher(PhoneHost host) => this.host = host;

    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);

    public Task<bool> OpenAsync(Uri uri)
    {
        host.Print("open: " + uri.OriginalString);
        return Task.FromResult(true);
    }

    public Task<bool> OpenAsync(OpenFileRequest request)
    {
        host.Print("open: " + request.File.FullPath);
        return Task.FromResult(true);
    }

    public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);
}

/// <summary>The file picker: the user names the file on the next input line; an empty line cancels.</summary>
sealed class LinePicker : IFilePicker
{
    readonly PhoneHost host;

    public LinePicker(PhoneHost host) => this.host = host;

    public async Task<FileResult> PickAsync(PickOptions options = null)
    {
        string line = await host.Ask("file picker: " + (options?.PickerTitle ?? "Pick a file"));
        return string.IsNullOrWhiteSpace(line) ? null : new FileResult(Path.GetFullPath(line.Trim()));
    }

    public async Task<IEnumerable<FileResult>> PickMultipleAsync(PickOptions options = null)
    {
        var file = await PickAsync(options);
        return file == null ? Array.Empty<FileResult>() : new[] { file };
    }
}

/// <summary>The installed app's name and version, as the app's project file gives them.</summary>
sealed class AssemblyAppInfo : IAppInfo
{
    readonly AssemblyName name;

    public AssemblyAppInfo(Assembly assembly) => name = assembly.GetName();

    public string PackageName => name.Name;
    public string Name => name.Name;
    public string VersionString => Version.ToString(3);
    public Version Version => name.Version;
    public string BuildString => Version.Revision.ToString();
    public AppTheme RequestedTheme => AppTheme.Light;
    public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;
    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
    public void ShowSettingsUI() { }
}
