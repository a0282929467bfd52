// Stand-in for the phone itself: starts the app as Android would (MauiProgram.CreateMauiApp, its
// application and window), gives the application, the window and every page shown a headless
// handler, shows the app's alerts to the user, prints the screen as text and runs the user's
// typed commands.
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Text;
using Android.Appwidget;
using Android.Content;
using CommunityToolkit.Maui.Core;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Handlers;
using ResourceId = _Microsoft.Android.Resource.Designer.ResourceConstant.Id;

namespace Tempores.Host;

public sealed class Phone : IDisposable
{
    static readonly Looper Main = new();
    static readonly CultureInfo DeviceCulture = CultureInfo.CurrentCulture;
    static readonly MethodInfo SendTapped = typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic)!;
    static int _requestsInFlight;
    static int _widgetId;

    readonly List<object> _prompts = new();
    IMauiContext _context = null!;
    Window _window = null!;

    static Phone() => DiagnosticListener.AllListeners.Subscribe(new RequestWatch());

    public Phone(string deviceFolder)
    {
        Device = new Device(deviceFolder);
        Device.Install();
        DispatcherProvider.SetCurrent(Main);
        Main.Crashed = e =>
        {
            Crashes.Add(e);
            Console.Error.WriteLine("crash: " + e);
        };
        Main.Invoke(() =>
        {
            CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = DeviceCulture;
            var mauiApp = MauiProgram.CreateMauiApp();
            var context = _context = new MauiContext(new Services(mauiApp.Services, this));
            var application = mauiApp.Services.GetRequiredService<IApplication>();
            // Only the Terminate command is mapped, and it does nothing but set HasQuit. Unlike
            // MAUI on Android, no property of the application reaches a platform object, and
            // Application.Quit ends no process here.
            application.Handler = Handler(new ElementHandlerFor<IApplication>(new PropertyMapper<IApplication, ElementHandlerFor<IApplication>>(),
                new CommandMapper<IApplication, ElementHandlerFor<IApplication>> { ["Terminate"] = (h, a, arg) => HasQuit = true }), context);
            var window = _window = (Window)application.CreateWindow(new ActivationState(context));
            // Content is the only mapped property of the window, so a new page just gets headless
            // handlers through ShowPage. Unlike MAUI on Android, no native view is made for the
            // window or its page.
            window.Handler = Handler(new ElementHandlerFor<IWindow>(new PropertyMapper<IWindow, ElementHandlerFor<IWindow>>
            {
                [nameof(IWindow.Content)] = (h, w) => ShowPage(),
            }), context);
            IWindow events = window;
            events.Created();
            events.Activated();
            events.Resumed();
        });
        WaitUntilIdle();
    }

    public Device Device { get; }

    /// <summary>Exceptions that escaped the app's UI work: on a phone, the app would have crashed.</summary>
    public List<Exception> Crashes { get; } = new();

    /// <summary>The app quit (Application.Quit), or the user ended the host.</summary>
    public bool HasQuit { get; private set; }

    /// <summary>The page on the screen: the shell's current page, or the window's page.</summary>
    Page CurrentPage => _window.Page is Shell shell ? shell.CurrentPage : _window.Page!;

    void ShowPage()
    {
        Attach(_window.Page!);
        if (_window.Page is Shell shell)
            Attach(((IShellContentController)shell.CurrentItem.CurrentItem.CurrentItem).GetOrCreateContent());
    }

    void Attach(Element element)
    {
        if (element.Handler == null)
            element.Handler = Handler(new ViewHandlerFor(), _context);
    }

    static IElementHandler Handler(IElementHandler handler, IMauiContext context)
    {
        handler.SetMauiContext(context);
        return handler;
    }

    /// <summary>Runs one typed command, waits until the app is idle and gives what the phone shows.</summary>
    public string Run(string command)
    {
        var words = command.Trim().Split(' ', 2);
        var rest = words.Length > 1 ? words[1].Trim() : "";
        string? message;
        try
        {
            message = words[0] switch
            {
                "tap" => Main.Invoke(() => Tap(rest)),
                "type" => Main.Invoke(() => Type(rest)),
                "pick" => Main.Invoke(() => Pick(rest)),
                "date" => Main.Invoke(() => Date(rest)),
                "answer" => Main.Invoke(() => Answer(rest)),
                "back" => Main.Invoke(Back),
                "camera" => Camera(rest),
                "gps" => Gps(rest),
                "network" => Network(rest),
                "widget" => Widget(),
                "wait" => Wait(rest),
                "quit" => Quit(),
                _ => "unknown command: " + command,
            };
        }
        catch (Exception e) when (e is FormatException or IndexOutOfRangeException)
        {
            message = "not understood: " + command;
        }
        catch (Exception e)
        {
            Main.Crashed(e);
            message = "the app crashed: " + e.Message;
        }
        if (words[0] is not ("widget" or "wait" or "quit"))
            WaitUntilIdle();
        return (message == null ? "" : message + "\n") + (HasQuit ? "(the app has quit)\n" : Screen());
    }

    /// <summary>Waits, at most a few seconds, until nothing is dispatched or due and no request is in flight.</summary>
    public void WaitUntilIdle()
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        var quietSince = DateTime.UtcNow;
        while (DateTime.UtcNow < deadline)
        {
            bool waitingForUser = Main.Invoke(() => _prompts.Count > 0 || Onscreen.Popup != null);
            if (!Main.IsIdle(waitingForUser) || Volatile.Read(ref _requestsInFlight) > 0)
                quietSince = DateTime.UtcNow;
            else if (DateTime.UtcNow - quietSince > TimeSpan.FromMilliseconds(150))
                return;
            Thread.Sleep(10);
        }
    }

    string? Tap(string target)
    {
        if (Onscreen.Snackbar is { } snackbar && snackbar.ActionButtonText == target)
        {
            snackbar.TapAction();
            return null;
        }
        var element = Find(target);
        if (element == null)
            return NotOnScreen(target);
        if (element is Button button)
        {
            if (!button.IsEnabled)
                return target + " is disabled";
            // SendClicked raises Clicked alone. A finger on a real Android button also raises
            // Pressed and then Released around the click.
            button.SendClicked();
            return null;
        }
        var owner = Walk(element).Concat(Ancestors(element)).OfType<View>().FirstOrDefault(v => v.GestureRecognizers.OfType<TapGestureRecognizer>().Any());
        if (owner == null)
            return target + " can't be tapped";
        if (!owner.IsEnabled)
            return target + " is disabled";
        // Only the first TapGestureRecognizer fires, once, and with no position. On a phone, each
        // recognizer whose NumberOfTapsRequired matches would fire, and one needing two taps would
        // not fire on a single tap.
        SendTapped.Invoke(owner.GestureRecognizers.OfType<TapGestureRecognizer>().First(), [owner, null]);
        return null;
    }

    string? Type(string rest)
    {
        var (target, text) = Split(rest);
        var entry = Walk(Shown()).OfType<Entry>().FirstOrDefault(e => NameOf(e) == target || e.Placeholder == target);
        if (entry == null)
            return NotOnScreen(target);
        // The whole text lands in one assignment, so TextChanged fires once and Completed never
        // fires. A real keyboard raises TextChanged for each key.
        entry.Text = text;
        return null;
    }

    string? Pick(string rest)
    {
        var (target, item) = Split(rest);
        if (Find(target) is not Picker picker)
            return NotOnScreen(target);
        int index = picker.Items.IndexOf(item);
        if (index < 0 && (!int.TryParse(item, out index) || index >= picker.Items.Count))
            return $"{target} has no item {item}";
        picker.SelectedIndex = index;
        return null;
    }

    string? Date(string rest)
    {
        var (target, date) = Split(rest);
        if (Find(target) is not DatePicker picker)
            return NotOnScreen(target);
        // The date is set directly, without the date dialog a real DatePicker opens for the user.
        picker.Date = DateTime.ParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        return null;
    }

    string? Answer(string button)
    {
        switch (_prompts.LastOrDefault())
        {
            case AlertArguments alert when button == alert.Accept || button == alert.Cancel:
                _prompts.Remove(alert);
                alert.SetResult(button == alert.Accept);
                return null;
            case ActionSheetArguments sheet when sheet.Buttons.Contains(button) || button == sheet.Cancel || button == sheet.Destruction:
                _prompts.Remove(sheet);
                sheet.SetResult(button);
                return null;
            default:
                return NotOnScreen(button);
        }
    }

    string? Back()
    {
        if (!((IWindow)_window).BackButtonClicked())
            HasQuit = true;
        return null;
    }

    string? Camera(string file)
    {
        if (!File.Exists(file))
            return "no such file: " + file;
        Device.CameraPhoto = Path.GetFullPath(file);
        return null;
    }

    string? Gps(string rest)
    {
        var parts = rest.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        Device.Position = new Microsoft.Maui.Devices.Sensors.Location(double.Parse(parts[0], CultureInfo.InvariantCulture), double.Parse(parts[1], CultureInfo.InvariantCulture));
        Device.Place = parts.Length > 2 ? parts[2] : null;
        return null;
    }

    string? Network(string state)
    {
        Device.NetworkAccess = state == "off" ? NetworkAccess.None : NetworkAccess.Internet;
        return null;
    }

    string? Wait(string seconds)
    {
        Main.Pass(TimeSpan.FromSeconds(double.Parse(seconds, CultureInfo.InvariantCulture)));
        WaitUntilIdle();
        return null;
    }

    string? Quit()
    {
        HasQuit = true;
        return null;
    }

    /// <summary>
    /// The launcher: places the home-screen widget once, sends it the system's update, then taps
    /// it (its click intent) and shows its text at each step, the last once the tap's answer is shown.
    /// </summary>
    string Widget()
    {
        var context = global::Android.App.Application.Context;
        var manager = AppWidgetManager.GetInstance(context);
        var provider = new ComponentName(context, Java.Lang.Class.FromType(typeof(Tempores.Android.MyWidgetProvider)));
        if (_widgetId == 0)
            _widgetId = manager.AllocateAppWidgetId(provider);
        var update = new Intent(AppWidgetManager.ActionAppwidgetUpdate) { Component = provider }.PutExtra(AppWidgetManager.ExtraAppwidgetIds, [_widgetId]);
        Main.Invoke(() => context.SendBroadcast(update));
        var shown = new StringBuilder("widget: " + WidgetText() + "\n");
        var tapped = Main.Invoke(() =>
        {
            manager.GetAppWidgetViews(_widgetId)!.ClickIntents[ResourceId.widgetContainer].Send();
            return manager.GetAppWidgetViews(_widgetId);
        });
        shown.Append("widget tapped: " + WidgetText() + "\n");
        // The provider fetches off the main thread: wait, at most 10 s, until it shows its answer.
        for (var deadline = DateTime.UtcNow.AddSeconds(10); manager.GetAppWidgetViews(_widgetId) == tapped && DateTime.UtcNow < deadline;)
            Thread.Sleep(10);
        WaitUntilIdle();
        return shown.Append("widget: " + WidgetText()).ToString();
    }

    static string? WidgetText() => AppWidgetManager.GetInstance(global::Android.App.Application.Context).GetAppWidgetViews(_widgetId)?.Texts[ResourceId.widgetText];

    static (string Target, string Value) Split(string rest)
    {
        int space = rest.IndexOf(' ');
        return space < 0 ? (rest, "") : (rest[..space], rest[(space + 1)..]);
    }

    static string NotOnScreen(string target) => "not on the screen: " + target;

    /// <summary>What the user sees: the open popup over the page.</summary>
    Element Shown() => Onscreen.Popup ?? (Element)CurrentPage;

    /// <summary>The visible element with that x:Name, else the first one showing that text.</summary>
    Element? Find(string target)
    {
        var visible = Walk(Shown()).ToList();
        return visible.FirstOrDefault(e => NameOf(e) == target) ?? visible.FirstOrDefault(e => TextOf(e) == target);
    }

    static IEnumerable<Element> Walk(Element element)
    {
        if (element is VisualElement { IsVisible: false })
            yield break;
        yield return element;
        foreach (var child in Children(element))
            foreach (var descendant in Walk(child))
                yield return descendant;
    }

    static IEnumerable<Element> Ancestors(Element element)
    {
        for (var parent = element.Parent; parent != null; parent = parent.Parent)
            yield return parent;
    }

    static IEnumerable<Element> Children(Element element)
    {
        if (element is not ItemsView items)
            return ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>();
        var list = items.ItemsSource?.Cast<object>().ToList() ?? [];
        if (list.Count == 0)
            return items.EmptyView switch
            {
                View view => [view],
                string text => [new Label { Text = text }],
                _ => [],
            };
        var made = (List<View>?)items.GetValue(MadeItemsProperty);
        if (made == null || made.Count != list.Count || !made.Select(v => v.BindingContext).SequenceEqual(list))
        {
            made = list.Select(item =>
            {
                // A view is made for every item at once from ItemTemplate, whereas CollectionView
                // on Android creates views only for the rows scrolled into sight.
                var view = (View)items.ItemTemplate.CreateContent();
                view.BindingContext = item;
                view.Parent = items;
                return view;
            }).ToList();
            items.SetValue(MadeItemsProperty, made);
        }
        return made;
    }

    static readonly BindableProperty MadeItemsProperty = BindableProperty.CreateAttached("MadeItems", typeof(List<View>), typeof(Phone), null);

    static string? NameOf(Element element) => string.IsNullOrEmpty(element.StyleId) ? null : element.StyleId;

    static string? TextOf(Element element) => element switch
    {
        Label label => label.Text,
        Button button => button.Text,
        Entry entry => entry.Text,
        _ => null,
    };

    /// <summary>The current page as text, in tree order, then what is shown over it.</summary>
    public string Screen() => Main.Invoke(() =>
    {
        var screen = new StringBuilder();
        var page = CurrentPage;
        screen.AppendLine($"== {page.GetType().Name} ==");
        Render(page, screen, 0);
        if (Onscreen.Popup is { } popup)
        {
            screen.AppendLine($"-- popup {popup.GetType().Name} --");
            Render(popup, screen, 1);
        }
        foreach (var prompt in _prompts)
            screen.AppendLine((prompt switch
            {
                AlertArguments a => $"[alert] {a.Title}: {a.Message} " + Buttons(a.Accept, a.Cancel),
                ActionSheetArguments s => $"[action sheet] {s.Title}: " + Buttons([.. s.Buttons, s.Destruction, s.Cancel]),
                _ => "",
            }).Replace("\n", " / "));
        if (Onscreen.Snackbar is { } snackbar)
            screen.AppendLine($"[snackbar] {snackbar.Text} [{snackbar.ActionButtonText}]");
        if (Onscreen.Toast is { } toast)
            screen.AppendLine($"[toast] {toast.Text}");
        return screen.ToString();
    });

    static string Buttons(params string?[] buttons) => string.Join(" ", buttons.Where(b => !string.IsNullOrEmpty(b)).Select(b => $"[{b}]"));

    static void Render(Element element, StringBuilder screen, int depth)
    {
        if (element is VisualElement { IsVisible: false })
            return;
        if (element.Parent is ItemsView)
        {
            screen.Append(' ', depth * 2).AppendLine("- " + string.Join(" | ", Walk(element).Select(TextOf).Where(t => !string.IsNullOrEmpty(t))));
            return;
        }
        if (Describe(element) is { } line)
            screen.Append(' ', depth++ * 2).AppendLine(line);
        foreach (var child in Children(element))
            Render(child, screen, depth);
    }

    static string? Describe(Element element)
    {
        string? text = element switch
        {
            Label label => label.Text,
            Button button => button.Text,
            Entry entry => string.IsNullOrEmpty(entry.Text) ? $"({entry.Placeholder})" : entry.Text,
            Picker picker => $"{picker.Title} [{string.Join(" | ", picker.Items)}]".TrimStart() + (picker.SelectedIndex >= 0 ? $" selected: {picker.Items[picker.SelectedIndex]}" : ""),
            DatePicker date => date.Date?.ToString("yyyy-MM-dd"),
            Image image => image.Source switch { FileImageSource file => file.File, null => null, _ => "(photo)" },
            ProgressBar bar => bar.Progress.ToString("0.00", CultureInfo.InvariantCulture),
            ActivityIndicator activity => activity.IsRunning ? "running" : "stopped",
            _ => null,
        };
        bool tappable = element is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().Any();
        if (text == null && NameOf(element) == null && !tappable && element is not (Label or Button or Entry or Picker))
            return null;
        var line = new StringBuilder(element.GetType().Name);
        if (NameOf(element) is { } name)
            line.Append(" #").Append(name);
        if (text != null)
            line.Append(": ").Append(text.Replace("\n", " / "));
        if (tappable)
            line.Append(" (tap)");
        if (element is VisualElement { IsEnabled: false })
            line.Append(" (disabled)");
        return line.ToString();
    }

    Task<bool> Alert(Page page, AlertArguments alert)
    {
        _prompts.Add(alert);
        return alert.Result.Task;
    }

    Task<string> ActionSheet(Page page, ActionSheetArguments sheet)
    {
        _prompts.Add(sheet);
        return sheet.Result.Task;
    }

    /// <summary>The app's process ends: its queued work and what it showed go.</summary>
    public void Dispose()
    {
        HasQuit = true;
        Main.Clear();
        Onscreen.Popup = null;
        Onscreen.Snackbar = null;
        Onscreen.Toast = null;
    }

    /// <summary>The app's services, and the alert and action sheet shown to the user.</summary>
    sealed class Services(IServiceProvider services, Phone phone) : IKeyedServiceProvider
    {
        public object? GetService(Type serviceType) => services.GetService(serviceType);

        public object? GetKeyedService(Type serviceType, object? serviceKey) => serviceKey switch
        {
            "Microsoft.Maui.Controls.DisplayAlert" => (Func<Page, AlertArguments, Task<bool>>)phone.Alert,
            "Microsoft.Maui.Controls.DisplayActionSheet" => (Func<Page, ActionSheetArguments, Task<string>>)phone.ActionSheet,
            _ => (services as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey),
        };

        public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
            GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No service {serviceType} for {serviceKey}");
    }

    sealed class ElementHandlerFor<TElement>(IPropertyMapper mapper, CommandMapper? commands = null) : ElementHandler<TElement, object>(mapper, commands)
        where TElement : class, IElement
    {
        protected override object CreatePlatformElement() => new();
    }

    /// <summary>
    /// The platform view is a bare object and the mapper is empty, so no property (text, colour,
    /// size) reaches anything native and no layout runs. MAUI's Android handlers instead create and
    /// update real Android views.
    /// </summary>
    sealed class ViewHandlerFor() : ViewHandler<IView, object>(new PropertyMapper<IView, ViewHandlerFor>())
    {
        protected override object CreatePlatformView() => new();
    }

    /// <summary>Counts the app's HTTP requests in flight.</summary>
    sealed class RequestWatch : IObserver<DiagnosticListener>, IObserver<KeyValuePair<string, object?>>
    {
        public void OnNext(DiagnosticListener listener)
        {
            if (listener.Name == "HttpHandlerDiagnosticListener")
                listener.Subscribe(this);
        }

        public void OnNext(KeyValuePair<string, object?> e)
        {
            if (e.Key == "System.Net.Http.HttpRequestOut.Start")
                Interlocked.Increment(ref _requestsInFlight);
            else if (e.Key == "System.Net.Http.HttpRequestOut.Stop")
                Interlocked.Decrement(ref _requestsInFlight);
        }

        public void OnCompleted() { }

        public void OnError(Exception error) { }
    }
}
