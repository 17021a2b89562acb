// Stand-in for the phone: starts the app as its platform would, shows the current screen as text
// and takes taps and typing. Program reads these actions from standard input; tests call them.
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Cyrirel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.Communication;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Storage;

namespace PhoneStandIn;

public sealed class Phone
{
    private static readonly MethodInfo SendTapped = typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic)!;
    private readonly MainThreadLoop _loop = MainThreadLoop.Instance;
    private readonly TextWriter _output;
    private readonly List<OpenDialog> _dialogs = new();
    private readonly ConditionalWeakTable<object, View> _rows = new();
    private Application _app = null!;
    private IServiceProvider _services = null!;

    private Phone(TextWriter output, MemorySecureStorage storage)
    {
        _output = output;
        Storage = storage;
    }

    /// <summary>
    /// The phone's secure storage; it outlives the app, so a restart finds what was stored.
    /// </summary>
    public MemorySecureStorage Storage { get; }

    /// <summary>
    /// The app's container, as the app itself sees it.
    /// </summary>
    public IServiceProvider Services => _services;

    /// <summary>
    /// The open dialog as printed when it opened, or null.
    /// </summary>
    public string? Dialog => _loop.Invoke(() => _dialogs.LastOrDefault()?.Text);

    /// <summary>
    /// Starts the app: the main thread, the platform's services, the application and its window.
    /// </summary>
    public static Phone Start(TextWriter output, MemorySecureStorage? storage = null)
    {
        var phone = new Phone(output, storage ?? new MemorySecureStorage());
        DispatcherProvider.SetCurrent(MainThreadLoop.Instance);
        MainThreadLoop.Instance.Renew();
        MainThreadLoop.Instance.Unhandled = ex => phone.Print($"EXCEPTION {ex.GetType().Name}: {ex.Message}");
        MainThreadLoop.Instance.Invoke(phone.Boot);
        return phone;
    }

    private void Boot()
    {
        var launcher = new PrintingLauncher(Print);
        var mauiApp = MauiProgram.CreateMauiApp(builder =>
        {
            builder.Services.AddSingleton<ISecureStorage>(Storage);
            builder.Services.AddSingleton<ILauncher>(launcher);
            builder.Services.AddSingleton<IPhoneDialer>(launcher);
            builder.Services.AddSingleton<IDeviceInfo>(new AndroidPhoneInfo());
            builder.Services.AddKeyedSingleton<Func<Page, AlertArguments, Task<bool>>>("Microsoft.Maui.Controls.DisplayAlert",
                (_, _) => (_, alert) => Open($"ALERT {alert.Title}: {alert.Message} [{string.Join("|", new[] { alert.Accept, alert.Cancel }.Where(b => b != null))}]",
                    answer => answer == alert.Accept && answer != null));
            builder.Services.AddKeyedSingleton<Func<Page, ActionSheetArguments, Task<string>>>("Microsoft.Maui.Controls.DisplayActionSheet",
                (_, _) => (_, sheet) => Open($"SHEET {sheet.Title}: {string.Join(" | ", sheet.Buttons.Append(sheet.Destruction).Append(sheet.Cancel).Where(b => b != null))}",
                    answer => answer!));
            builder.Services.AddKeyedSingleton<Func<Page, PromptArguments, Task<string>>>("Microsoft.Maui.Controls.DisplayPrompt",
                (_, _) => (_, prompt) => Open($"PROMPT {prompt.Title}: {prompt.Message}", answer => answer!));
        });

        _services = mauiApp.Services;
        _app = (Application)_services.GetRequiredService<IApplication>();
        _app.PageAppearing += (_, page) => GiveHandler(page, new PageHandler());
        GiveHandler(_app, new PlainElementHandler());
        var window = (Window)((IApplication)_app).CreateWindow(null);
        GiveHandler(window, new PlainElementHandler());
        GiveHandler(window.Page!, new PageHandler());
        ((IWindow)window).Created();
        ((IWindow)window).Activated();
    }

    private void GiveHandler(Element element, IElementHandler handler)
    {
        if (element.Handler != null)
        {
            return;
        }

        handler.SetMauiContext(new MauiContext(_services));
        element.Handler = handler;
    }

    private Task<T> Open<T>(string text, Func<string?, T> result)
    {
        var dialog = new OpenDialog(text, answer => result(answer));
        _dialogs.Add(dialog);
        Print(text);
        return dialog.Answered.Task.ContinueWith(t => (T)t.Result!, TaskScheduler.FromCurrentSynchronizationContext());
    }

    private void Print(string line)
    {
        lock (_output)
        {
            _output.WriteLine(line);
            _output.Flush();
        }
    }

    // ----- what the screen shows -----

    public string Screen() => _loop.Invoke(() =>
    {
        var text = new StringBuilder();
        var page = CurrentPage(out var tabs);
        text.AppendLine($"== {page.Title} ==");
        if (tabs != null)
        {
            text.AppendLine(string.Join(" | ", tabs.Children.Select(c => c == tabs.CurrentPage ? $"[{c.Title}]" : c.Title)));
        }

        var names = NamesOf(page);
        var slider = 0;
        foreach (var element in VisibleElements(page))
        {
            // Images, frames, layouts and other views that hold no text give no line here, unlike
            // a phone's screen, which draws every visible view.
            var line = element switch
            {
                Label label => LabelText(label),
                Entry { IsPassword: true } entry => $"[{NameOf(entry, names)}] {new string('•', entry.Text?.Length ?? 0)}",
                InputView input => $"[{NameOf(input, names)}] {input.Text}",
                Button button => $"({button.Text}){(button.IsEnabled ? "" : " disabled")}",
                Picker picker => $"[{NameOf(picker, names)}] {picker.SelectedItem ?? "-"} ({picker.Items.Count} choices){(picker.IsEnabled ? "" : " disabled")}",
                CheckBox box => $"[{NameOf(box, names)}] {(box.IsChecked ? "checked" : "unchecked")}",
                Slider s => $"slider {++slider}: {s.Value.ToString("0.##", CultureInfo.InvariantCulture)}",
                _ => null
            };
            if (!string.IsNullOrEmpty(line))
            {
                text.AppendLine(line);
            }
        }

        return text.ToString();
    });

    /// <summary>
    /// Waits until the text is on screen or in the open dialog.
    /// </summary>
    public bool Wait(string text, double seconds = 10)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        do
        {
            if (Screen().Contains(text) || Dialog?.Contains(text) == true)
            {
                return true;
            }

            Thread.Sleep(50);
        }
        while (DateTime.UtcNow < until);
        return false;
    }

    private Page CurrentPage(out TabbedPage? tabs)
    {
        tabs = null;
        var window = _app.Windows[0];
        var page = window.Navigation.ModalStack.LastOrDefault() ?? window.Page!;
        while (true)
        {
            switch (page)
            {
                case NavigationPage navigation:
                    page = navigation.CurrentPage;
                    break;
                case TabbedPage tabbed:
                    tabs = tabbed;
                    page = tabbed.CurrentPage;
                    break;
                default:
                    return page;
            }
        }
    }

    private IEnumerable<Element> VisibleElements(Page page)
    {
        // The title bar first, then the page's content.
        var titleView = NavigationPage.GetTitleView(page);
        var content = ((IVisualTreeElement)page).GetVisualChildren().OfType<Element>().Where(e => e != titleView);
        return (titleView == null ? content : content.Prepend(titleView)).SelectMany(Walk);
    }

    private IEnumerable<Element> Walk(Element element)
    {
        if (element is VisualElement { IsVisible: false })
        {
            yield break;
        }

        yield return element;
        var children = element is CollectionView list ? Rows(list) : ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>();
        foreach (var child in children.ToList())
        {
            foreach (var descendant in Walk(child))
            {
                yield return descendant;
            }
        }
    }

    /// <summary>
    /// A collection view's rows, each built once from its item template with the item as binding
    /// context; its empty view when it has no items.
    /// </summary>
    private IEnumerable<Element> Rows(CollectionView list)
    {
        var items = (list.ItemsSource as IEnumerable)?.Cast<object>().ToList() ?? new List<object>();
        if (items.Count == 0)
        {
            return list.EmptyView is View empty ? new[] { empty } : Array.Empty<Element>();
        }

        // Every item gets its own row, built once and kept per item object, and all rows are
        // walked whether or not they would fit on screen. A CollectionView on a phone only creates
        // rows near the visible area and reuses them while scrolling.
        return items.Select(item => _rows.GetValue(item, _ =>
        {
            var row = (View)list.ItemTemplate.CreateContent();
            row.BindingContext = item;
            return row;
        }));
    }

    private static string? LabelText(Label label) =>
        label.FormattedText != null ? string.Concat(label.FormattedText.Spans.Select(s => s.Text)) : label.Text;

    private static Dictionary<Element, string> NamesOf(Page page) => page.GetType()
        .GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
        .Where(f => typeof(Element).IsAssignableFrom(f.FieldType))
        .Select(f => (Element: f.GetValue(page) as Element, f.Name))
        .Where(f => f.Element != null)
        .GroupBy(f => f.Element!)
        .ToDictionary(g => g.Key, g => g.First().Name);

    private static string NameOf(Element element, Dictionary<Element, string> names) =>
        names.TryGetValue(element, out var name) ? name : element switch
        {
            InputView input => input.Placeholder,
            Picker picker => picker.Title,
            _ => element.GetType().Name
        };

    /// <summary>
    /// Reads something off the current page on the main thread, for what text does not show.
    /// </summary>
    public T Read<T>(Func<Page, T> read) => _loop.Invoke(() => read(CurrentPage(out _)));

    // ----- what the user does -----

    public void Type(string name, string text) => _loop.Invoke(() => Find<InputView>(name).Text = text);

    public void Pick(string name, string item) => _loop.Invoke(() =>
    {
        var picker = Find<Picker>(name);
        var index = picker.Items.IndexOf(item);
        // A disabled picker throws here, while on a phone a tap on it just does nothing.
        if (!picker.IsEnabled || index < 0)
        {
            throw new InvalidOperationException($"{name} has no choice {item}");
        }

        picker.SelectedIndex = index;
    });

    public void Check(string name) => _loop.Invoke(() => Find<CheckBox>(name).IsChecked ^= true);

    public void Slide(int number, double value) => _loop.Invoke(() =>
    {
        var page = CurrentPage(out _);
        VisibleElements(page).OfType<Slider>().ElementAt(number - 1).Value = value;
    });

    public void Tab(string title) => _loop.Invoke(() =>
    {
        CurrentPage(out var tabs);
        tabs!.CurrentPage = tabs.Children.First(c => c.Title == title);
    });

    public void Back() => _loop.Invoke(() => ((IWindow)_app.Windows[0]).BackButtonClicked());

    public void Link(string url) => _loop.Invoke(() => _app.SendOnAppLinkRequestReceived(new Uri(url)));

    /// <summary>
    /// Answers the open dialog: the button's text, or a prompt's text; null cancels.
    /// </summary>
    public void Answer(string? text) => _loop.Invoke(() =>
    {
        var dialog = _dialogs.Last();
        _dialogs.Remove(dialog);
        dialog.Answered.SetResult(dialog.Result(text));
    });

    /// <summary>
    /// Taps the Nth element on screen whose x:Name is what, or whose text is what: a button, or a
    /// label, span or image (by file name) that has a tap gesture itself or in a container around it.
    /// </summary>
    public void Tap(string what, int number = 1) => _loop.Invoke(() =>
    {
        var page = CurrentPage(out _);
        var names = NamesOf(page);
        var actions = VisibleElements(page)
            .SelectMany(e => e is Label { FormattedText: { } text } ? text.Spans.Cast<Element>().Prepend(e) : new[] { e })
            .Where(e => names.GetValueOrDefault(e) == what || TapText(e) == what)
            .Select(TapActionOf)
            .OfType<Action>()
            .ToList();
        if (actions.Count < number)
        {
            throw new InvalidOperationException($"nothing to tap: {what}");
        }

        actions[number - 1]();
    });

    /// <summary>
    /// What tapping the element does, or null when it does not react to a tap.
    /// </summary>
    private static Action? TapActionOf(Element target)
    {
        switch (target)
        {
            case RefreshView refresh:
                return () => refresh.IsRefreshing = true; // a pull on a refresh view
            case Button button:
                return () =>
                {
                    if (button.IsEnabled) ((IButton)button).Clicked();
                };
        }

        for (var element = target; element != null; element = element.Parent)
        {
            var recognizers = element is Span span ? span.GestureRecognizers : (element as View)?.GestureRecognizers;
            var tap = recognizers?.OfType<TapGestureRecognizer>().FirstOrDefault();
            if (tap != null)
            {
                var sender = element as View ?? target.Parent as View;
                return () => SendTapped.Invoke(tap, new object?[] { sender, null });
            }
        }

        return null;
    }

    private static string? TapText(Element element) => element switch
    {
        Button button => button.Text,
        Label label => LabelText(label),
        Span span => span.Text,
        Image { Source: FileImageSource file } => file.File,
        _ => null
    };

    private T Find<T>(string name) where T : Element
    {
        var page = CurrentPage(out _);
        var names = NamesOf(page);
        return VisibleElements(page).OfType<T>().FirstOrDefault(e => NameOf(e, names) == name)
            ?? throw new InvalidOperationException($"no {typeof(T).Name} {name} on screen");
    }

    /// <summary>
    /// Runs one command line of the device's command set; false for quit.
    /// </summary>
    public bool Run(string line)
    {
        var parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
        {
            return true;
        }

        var rest = parts.Length > 1 ? parts[1] : "";
        string First(out string remainder)
        {
            var split = rest.Split(' ', 2);
            remainder = split.Length > 1 ? split[1] : "";
            return split[0];
        }

        try
        {
            switch (parts[0])
            {
                case "show": _output.Write(Screen()); break;
                case "type": Type(First(out var text), text); break;
                case "tap":
                    var words = rest.Split(' ');
                    if (words.Length > 1 && int.TryParse(words[^1], out var number)) Tap(string.Join(' ', words[..^1]), number);
                    else Tap(rest);
                    break;
                case "pick": Pick(First(out var item), item); break;
                case "check": Check(rest); break;
                case "slide": Slide(int.Parse(First(out var value)), double.Parse(value, CultureInfo.InvariantCulture)); break;
                case "tab": Tab(rest); break;
                case "back": Back(); break;
                case "answer": Answer(rest.Length > 0 ? rest : null); break;
                case "link": Link(rest); break;
                case "wait":
                    var waitWords = rest.Split(' ');
                    var found = waitWords.Length > 1 && double.TryParse(waitWords[^1], CultureInfo.InvariantCulture, out var seconds)
                        ? Wait(string.Join(' ', waitWords[..^1]), seconds)
                        : Wait(rest);
                    if (!found) Print($"NOT SEEN {rest}");
                    break;
                case "quit": return false;
                default: Print($"unknown command: {parts[0]}"); break;
            }
        }
        catch (Exception ex)
        {
            Print($"ERROR {ex.Message}");
        }

        return true;
    }

    private sealed record OpenDialog(string Text, Func<string?, object?> Result)
    {
        public TaskCompletionSource<object?> Answered { get; } = new();
    }
}
