// Stand-in for the phone platform: it starts the app as the platform does (services, app,
// window, Shell, first page), runs the app's work on one UI thread until the app is idle, shows
// the page as text and passes the user's taps and typing to it, one input line at a time.
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Platform;
using ZXing.Net.Maui.Controls;

namespace Host;

public sealed class PhoneHost : IDisposable
{
    static readonly TimeSpan QuietTime = TimeSpan.FromMilliseconds(10);
    static readonly TimeSpan BusyLimit = TimeSpan.FromSeconds(60);

    readonly TextWriter output;
    readonly UiThread ui = new();
    readonly ItemViews itemViews = new();
    readonly Queue<Func<string, bool>> questions = new();
    MauiApp mauiApp;
    MauiContext context;
    Window window;
    Screen screen;

    public PhoneHost(TextWriter output) => this.output = output;

    /// <summary>Starts the app as the phone does and prints its first screen.</summary>
    public void Start()
    {
        ui.Enter(() =>
        {
            Boot();
            RunUntilIdle();
            Draw();
        });
    }

    /// <summary>Takes one input line: the answer to a waiting alert or file picker, else a command.</summary>
    public void Send(string line)
    {
        ui.Enter(() =>
        {
            line = line ?? "";
            RunUntilIdle();
            if (questions.Count > 0)
                Answer(line);
            else
                Command(line.Trim());
            RunUntilIdle();
            Draw();
        });
    }

    public void Dispose()
    {
        if (mauiApp == null)
            return;
        ui.Enter(() =>
        {
            if (window?.Handler != null)
            {
                ((IWindow)window).Deactivated();
                ((IWindow)window).Stopped();
                ((IWindow)window).Destroying();
            }
            RunUntilIdle();
        });
        Application.Current = null;
        DispatcherProvider.SetCurrent(null);
        Essentials.Uninstall();
        mauiApp.Dispose();
        mauiApp = null;
    }

    internal void Print(string line) => output.WriteLine(line);

    /// <summary>Prints the prompt; the next input line is the answer.</summary>
    internal Task<string> Ask(string prompt)
    {
        var answer = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        Print(prompt);
        questions.Enqueue(line =>
        {
            answer.SetResult(line);
            return true;
        });
        return answer.Task;
    }

    void Boot()
    {
        string data = Environment.GetEnvironmentVariable("STANDIN_DATA");
        if (string.IsNullOrEmpty(data))
            data = "data";
        Directory.CreateDirectory(data);

        // A fresh start of the app's process: its own singleton starts empty.
        typeof(pkteachers.MauiProgram).Assembly.GetType("pkteachers.GlobalData")
            ?.GetField("_instance", BindingFlags.Static | BindingFlags.NonPublic)?.SetValue(null, null);

        Essentials.Install(this, data);
#pragma warning disable CS0612, CS0618
        DependencyService.Register<IFontNamedSizeService, FontNamedSizes>();
#pragma warning restore CS0612, CS0618
        DispatcherProvider.SetCurrent(new UiDispatcherProvider(ui));

        mauiApp = pkteachers.MauiProgram.CreateMauiApp();
        var handlers = mauiApp.Services.GetRequiredService<IMauiHandlersFactory>().GetCollection();
        handlers.AddHandler<Window, WindowStubHandler>();
        handlers.AddHandler<Page, PageStubHandler>();
        handlers.AddHandler<Shell, PageStubHandler>();

        context = new MauiContext(new PlatformServices(mauiApp.Services, Alert));
        var app = mauiApp.Services.GetRequiredService<IApplication>();
        window = (Window)app.CreateWindow(new ActivationState(context));
        window.ToHandler(context);
        window.DescendantAdded += (_, e) =>
        {
            if (e.Element is Page page)
                Show(page);
        };

        Show(window.Page);
        // The Shell makes its first page only when asked for it, as its platform renderer does.
        if (window.Page is Shell { CurrentItem.CurrentItem.CurrentItem: IShellContentController content })
            Show(content.GetOrCreateContent());

        ((IWindow)window).Created();
        ((IWindow)window).Activated();
    }

    /// <summary>Gives a page that is shown (or about to be) its handler, as the platform does.</summary>
    void Show(Page page)
    {
        if (page != null && page.Handler == null)
            page.ToHandler(context);
    }

    Page CurrentPage()
    {
        var modal = window.Navigation.ModalStack;
        if (modal.Count > 0)
            return modal[^1];
        return window.Page switch
        {
            Shell shell => shell.CurrentPage,
            NavigationPage navigation => navigation.CurrentPage,
            var page => page
        };
    }

    void Draw()
    {
        var page = CurrentPage();
        Show(page);
        screen = Screen.Draw(page, itemViews);
        output.Write(screen.Text);
    }

    /// <summary>
    /// Runs the app's queued work until none is left and no async void method of the app is still
    /// running, except those waiting for the user's answer to an alert or file picker.
    /// </summary>
    void RunUntilIdle()
    {
        var clock = Stopwatch.StartNew();
        while (true)
        {
            bool busy = ui.Operations > questions.Count;
            if (ui.TryTake(busy ? TimeSpan.FromMilliseconds(100) : QuietTime, out var work))
            {
                Run(work);
                continue;
            }
            if (ui.Operations <= questions.Count)
                return;
            // On a phone the app's work keeps running; here the host stops running it after 60 s
            // and prints an error, and the queued work resumes only when the next input line
            // arrives.
            if (clock.Elapsed > BusyLimit)
            {
                Print($"error: the app is still busy after {BusyLimit.TotalSeconds:0} s");
                return;
            }
        }
    }

    void Run(Action work)
    {
        try
        {
            work();
        }
        catch (Exception e)
        {
            Print($"error: unhandled {e.GetType().Name}: {e.Message}");
        }
    }

    /// <summary>The alert dialog: one button closes it at once; two wait for `yes` or `no`.</summary>
    Task<bool> Alert(Page page, AlertArguments alert)
    {
        var buttons = new[] { alert.Accept, alert.Cancel }.Where(b => b != null).Select(b => $"[{b}]");
        string line = $"alert: {alert.Title} | {alert.Message} | {string.Join(" ", buttons)}";
        if (alert.Accept == null || alert.Cancel == null)
        {
            Print(line);
            // On a phone a one-button dialog stays until it is tapped; here it is only printed,
            // and the call returns at once. The result is false when the one button is the cancel
            // button.
            return Task.FromResult(alert.Accept != null);
        }
        var answer = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        Print(line);
        questions.Enqueue(reply =>
        {
            switch (reply.Trim().ToLowerInvariant())
            {
                case "yes":
                    answer.SetResult(true);
                    return true;
                case "no":
                    answer.SetResult(false);
                    return true;
                default:
                    return false;
            }
        });
        return answer.Task;
    }

    void Answer(string line)
    {
        if (questions.Peek()(line))
            questions.Dequeue();
        else
            Print("error: the alert waits for yes or no");
    }

    void Command(string line)
    {
        var words = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        string verb = words.Length > 0 ? words[0] : "";
        try
        {
            switch (verb)
            {
                case "quit":
                    return;
                case "back":
                    if (!((IWindow)window).BackButtonClicked())
                        Print("error: no page to go back to");
                    return;
                case "tap" when words.Length == 2:
                    Tap(Control(words[1]));
                    return;
                case "type" when words.Length >= 2:
                    Type(Control(words[1]), words.Length == 3 ? words[2] : "");
                    return;
                case "pick" when words.Length == 3:
                    Pick(Control(words[1]), words[2]);
                    return;
                case "date" when words.Length == 3:
                    SetDate(Control(words[1]), words[2]);
                    return;
                case "check" when words.Length == 2:
                    Check(Control(words[1]));
                    return;
                case "camera" when words.Length == 3:
                    Camera(Control(words[1]), words[2]);
                    return;
                default:
                    Print("error: unknown command: " + line);
                    return;
            }
        }
        catch (CommandException e)
        {
            Print("error: " + e.Message);
        }
        catch (Exception e)
        {
            if (e is TargetInvocationException { InnerException: not null })
                e = e.InnerException;
            Print($"error: unhandled {e.GetType().Name}: {e.Message}");
        }
    }

    View Control(string number)
    {
        if (!int.TryParse(number, NumberStyles.None, CultureInfo.InvariantCulture, out int n) || n < 1 || n > screen.Controls.Count)
            throw new CommandException($"no control [{number}] on this screen");
        var (view, enabled) = screen.Controls[n - 1];
        if (!enabled)
            throw new CommandException($"[{n}] is disabled");
        return view;
    }

    static void Tap(View view)
    {
        if (view is Button button)
        {
            button.SendClicked();
            return;
        }
        var taps = view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList();
        if (taps.Count == 0)
            throw new CommandException("that control is not a button or tappable view");
        var sendTapped = typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic);
        foreach (var tap in taps)
            sendTapped.Invoke(tap, new object[] { view, null });
    }

    /// <summary>Typing as a user types: the field takes focus, gets the text, and loses focus.</summary>
    static void Type(View view, string text)
    {
        if (view is not (Entry or Editor))
            throw new CommandException("that control is not an entry or editor");
        var input = (InputView)view;
        ((IView)input).IsFocused = true;
        // On a phone the text changes once per keystroke; here the whole text is set in one step,
        // so handlers on text changes run once with the final text.
        input.Text = text;
        ((IView)input).IsFocused = false;
    }

    static void Pick(View view, string item)
    {
        if (view is not Picker picker)
            throw new CommandException("that control is not a picker");
        int index = picker.Items.IndexOf(item);
        if (index < 0)
            index = picker.Items.ToList().FindIndex(i => string.Equals(i, item, StringComparison.OrdinalIgnoreCase));
        if (index < 0)
            throw new CommandException($"the picker has no item '{item}'");
        picker.SelectedIndex = index;
    }

    static void SetDate(View view, string text)
    {
        if (view is not DatePicker datePicker)
            throw new CommandException("that control is not a date picker");
        if (!DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            throw new CommandException("a date is written yyyy-MM-dd");
        datePicker.Date = date;
    }

    static void Check(View view)
    {
        if (view is not CheckBox checkBox)
            throw new CommandException("that control is not a check box");
        checkBox.IsChecked = !checkBox.IsChecked;
    }

    static void Camera(View view, string file)
    {
        if (view is not CameraBarcodeReaderView camera)
            throw new CommandException("that control is not a camera");
        if (!File.Exists(file))
            throw new CommandException("no file " + file);
        camera.ReadFrame(Path.GetFullPath(file));
    }

    sealed class CommandException : Exception
    {
        public CommandException(string message) : base(message)
        {
        }
    }
}

/// <summary>
/// The services that the platform hands to the app's window and pages: the app's own, plus the
/// alert dialog under MAUI's key for it.
/// </summary>
sealed class PlatformServices : IServiceProvider, IKeyedServiceProvider
{
    const string AlertKey = "Microsoft.Maui.Controls.DisplayAlert";

    readonly IServiceProvider services;
    readonly Func<Page, AlertArguments, Task<bool>> alert;

    public PlatformServices(IServiceProvider services, Func<Page, AlertArguments, Task<bool>> alert)
    {
        this.services = services;
        this.alert = alert;
    }

    public object GetService(Type serviceType) => services.GetService(serviceType);

    public object GetKeyedService(Type serviceType, object serviceKey)
    {
        if (serviceType == typeof(Func<Page, AlertArguments, Task<bool>>) && Equals(serviceKey, AlertKey))
            return alert;
        return ((IKeyedServiceProvider)services).GetKeyedService(serviceType, serviceKey);
    }

    public object GetRequiredKeyedService(Type serviceType, object serviceKey)
    {
        return GetKeyedService(serviceType, serviceKey)
            ?? throw new InvalidOperationException($"No service for type '{serviceType}' has been registered under key '{serviceKey}'.");
    }
}
