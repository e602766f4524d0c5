// Device stand-in: plays the phone that hosts the app on this machine, where no phone or MAUI
// platform runs. It starts the app as a phone does (MauiProgram, the App, its window), gives the
// application, window, shell and each page a stand-in handler holding the MauiContext, makes the
// page of the current Shell item as a renderer would, prints and answers alerts, and hands on the
// user's input. The tests host the app through this class too.
using System.Collections;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Internals;
using RenbeMex.Controls;

namespace RenbeMex.Device;

public sealed class Phone
{
    private const string AlertKey = "Microsoft.Maui.Controls.DisplayAlert";
    private readonly TextWriter _output;
    private readonly List<string> _opened = new();
    private readonly List<string> _alerts = new();
    private IMauiContext _context;

    public Phone(TextWriter output)
    {
        _output = output;
        Ui = new UiThread(ex => Print($"ERROR {ex.GetType().Name}: {ex.Message}"));
        var essentials = new Essentials(url =>
        {
            lock (_opened) _opened.Add(url);
            Print($"OPEN {url}");
        });
        essentials.Install(() => Ui.IsCurrent, action => Ui.Dispatch(action));
        DispatcherProvider.SetCurrent(Ui);
    }

    public UiThread Ui { get; }
    public App App { get; private set; }
    public Window Window { get; private set; }
    public Shell Shell => (Shell)Window.Page;
    public Page CurrentPage => Ui.Invoke(() => Shell.CurrentPage);

    /// <summary>How the next alerts are answered: the accept button when true.</summary>
    public bool AnswerYes { get; set; } = true;

    public IReadOnlyList<string> Opened
    {
        get { lock (_opened) return _opened.ToList(); }
    }

    /// <summary>Each alert shown so far, as "title: message".</summary>
    public IReadOnlyList<string> Alerts
    {
        get { lock (_alerts) return _alerts.ToList(); }
    }

    /// <summary>Starts the app as a phone does, so that App.OnStart runs.</summary>
    public static Phone Start(TextWriter output)
    {
        var phone = new Phone(output);
        phone.Ui.Invoke(phone.Boot);
        phone.Settle();
        return phone;
    }

    private void Boot()
    {
        var mauiApp = MauiProgram.CreateMauiApp();
        Func<Page, AlertArguments, Task<bool>> alert = ShowAlert;
        _context = new MauiContext(new PhoneServices(mauiApp.Services, alert));
        App = (App)mauiApp.Services.GetRequiredService<IApplication>();
        App.Handler = new StandInHandler(_context);
        Window = (Window)((IApplication)App).CreateWindow(new ActivationState(_context));
        Window.DescendantAdded += (_, e) => GiveHandler(e.Element);
        Window.Handler = new StandInHandler(_context);
        GiveHandler(Shell);
        Shell.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(Shell.CurrentItem)) MakeCurrentPage();
        };
        MakeCurrentPage();
        ((IWindow)Window).Created();
        ((IWindow)Window).Activated();
    }

    private void GiveHandler(Element element)
    {
        if (element is Page page && page.Handler == null)
            page.Handler = new StandInHandler(_context);
    }

    private void MakeCurrentPage()
    {
        if (Shell.CurrentItem?.CurrentItem?.CurrentItem is IShellContentController content)
            GiveHandler(content.GetOrCreateContent());
    }

    /// <summary>
    /// MAUI's DisplayAlert waits for the user's choice, but here the alert is answered at once from
    /// AnswerYes, and an alert with no accept button always answers false.
    /// </summary>
    private Task<bool> ShowAlert(Page page, AlertArguments alert)
    {
        var yes = AnswerYes && alert.Accept != null;
        lock (_alerts) _alerts.Add($"{alert.Title}: {alert.Message}");
        Print($"ALERT {alert.Title}: {alert.Message} [{alert.Accept}/{alert.Cancel}] -> {(yes ? alert.Accept : alert.Cancel)}");
        return Task.FromResult(yes);
    }

    private void Print(string line)
    {
        lock (_output) _output.WriteLine(line);
    }

    /// <summary>Lets the app work until its UI thread has been quiet for a while.</summary>
    public void Settle(int quietMs = 600, int maxMs = 15000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(maxMs);
        while (DateTime.UtcNow < until && !(Ui.IsIdle && (DateTime.UtcNow - Ui.LastWork).TotalMilliseconds > quietMs))
            Thread.Sleep(50);
    }

    /// <summary>Polls the condition on the UI thread until it holds or the time is up.</summary>
    public bool WaitFor(Func<bool> condition, int maxMs = 15000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(maxMs);
        while (!Ui.Invoke(condition))
        {
            if (DateTime.UtcNow > until) return false;
            Thread.Sleep(50);
        }
        return true;
    }

    // The user's input, as the device's commands give it.

    public void Go(string route) => Ui.Invoke(() => Shell.GoToAsync(route).ContinueWith(
        task => Print($"ERROR {task.Exception!.InnerException!.Message}"), TaskContinuationOptions.OnlyOnFaulted));

    public void Link(string uri) => Ui.Invoke(() => App.SendOnAppLinkRequestReceived(new Uri(uri)));

    public void Type(string name, string text) => Ui.Invoke(() => { Find<Entry>(name).Text = text; });

    public void Enter(string name) => Ui.Invoke(() => ((IEntryController)Find<Entry>(name)).SendCompleted());

    /// <summary>Picks an item by its text, once the picker lists it.</summary>
    public void Pick(string name, string text)
    {
        WaitFor(() => Find<Picker>(name).Items.Contains(text));
        Ui.Invoke(() =>
        {
            var picker = Find<Picker>(name);
            var index = picker.Items.IndexOf(text);
            if (index < 0) throw new InvalidOperationException($"{name} has no item {text}");
            picker.SelectedIndex = index;
        });
    }

    /// <summary>Selects the numbered item of the page's list, once the list holds it.</summary>
    public void Select(int number)
    {
        CollectionView List() => Visible(CurrentPage).Select(v => v.Element).OfType<CollectionView>().First();
        WaitFor(() => Items(List()).Count >= number);
        Ui.Invoke(() => { List().SelectedItem = Items(List())[number - 1]; });
    }

    public void Scroll(double y) => Ui.Invoke(() =>
        Visible(CurrentPage).Select(v => v.Element).OfType<ScrollView>().First().SetScrolledPosition(0, y));

    /// <summary>Taps a button, image button, check box or tappable label, by x:Name or text.</summary>
    public void Tap(string nameOrText) => Ui.Invoke(() =>
    {
        var element = Find<View>(nameOrText, v => v is Button or ImageButton or CheckBox
            || v.GestureRecognizers.OfType<TapGestureRecognizer>().Any());
        switch (element)
        {
            case VisualElement { IsEnabled: false }:
                Print($"({nameOrText} is disabled)");
                break;
            case Button button:
                button.SendClicked();
                break;
            case ImageButton imageButton:
                ((IButtonController)imageButton).SendClicked();
                break;
            case CheckBox checkBox:
                checkBox.IsChecked = !checkBox.IsChecked;
                break;
            default:
                var sendTapped = typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic)!;
                foreach (var gesture in element.GestureRecognizers.OfType<TapGestureRecognizer>().ToList())
                    sendTapped.Invoke(gesture, new object[] { element, null });
                break;
        }
    });

    private T Find<T>(string nameOrText, Func<T, bool> fits = null) where T : Element
    {
        var candidates = Visible(CurrentPage, intoLists: true).Concat(Visible(Shell.FlyoutFooter as Element))
            .Where(v => v.Element is T element && (fits == null || fits(element))).ToList();
        return (T)(candidates.FirstOrDefault(v => v.Name == nameOrText).Element
            ?? candidates.FirstOrDefault(v => TextOf(v.Element) == nameOrText).Element
            ?? throw new InvalidOperationException($"nothing to use named or showing '{nameOrText}'"));
    }

    // What the user sees.

    public string Screen() => Ui.Invoke(() =>
    {
        var page = CurrentPage;
        var lines = new List<string> { $"PAGE {page?.GetType().Name} \"{page?.Title}\"" };
        foreach (var (element, name) in Visible(page))
        {
            var label = name == null ? "" : $"[{name}] ";
            switch (element)
            {
                case LoadingView:
                    lines.Add("(loading)");
                    break;
                case Entry entry:
                    lines.Add($"entry {label}{entry.Text}" + (string.IsNullOrEmpty(entry.Text) ? $"({entry.Placeholder})" : "")
                        + (entry.IsPassword ? " *hidden*" : ""));
                    break;
                case Button button:
                    lines.Add($"button {label}{TextOf(button)}" + (button.IsEnabled ? "" : " (disabled)"));
                    break;
                case ImageButton:
                    lines.Add($"imagebutton {label}".TrimEnd());
                    break;
                case Picker picker:
                    lines.Add($"picker {label}{(picker.SelectedIndex >= 0 ? picker.Items[picker.SelectedIndex] : $"({picker.Title})")}"
                        + $" of {picker.Items.Count}" + (picker.IsEnabled ? "" : " (disabled)"));
                    break;
                case CheckBox checkBox:
                    lines.Add($"checkbox {label}[{(checkBox.IsChecked ? "x" : " ")}]");
                    break;
                case Label text when !string.IsNullOrEmpty(text.Text):
                    lines.Add($"label {label}{TextOf(text)}");
                    break;
                case CollectionView list:
                    var items = Items(list);
                    for (var i = 0; i < items.Count; i++)
                        lines.Add($"  {i + 1}. " + string.Join(" | ", Visible(Materialize(list, items[i]), intoLists: true).Select(v => TextOf(v.Element)).Where(t => !string.IsNullOrEmpty(t))));
                    break;
            }
        }
        return string.Join(Environment.NewLine, lines);
    });

    /// <summary>The flyout's visible items, each with the route that "go" takes.</summary>
    public string Flyout() => Ui.Invoke(() => string.Join(Environment.NewLine,
        Shell.Items.SelectMany(item => item.Items).SelectMany(section => section.Items)
            .Where(content => content.IsVisible && Shell.GetFlyoutItemIsVisible(content) && content.Parent is BaseShellItem { IsVisible: true })
            .Select(content => $"flyout {content.Title} -> //{content.Route}")
            .Concat(Visible(Shell.FlyoutFooter as Element).Select(v => TextOf(v.Element)).Where(t => !string.IsNullOrEmpty(t)).Select(t => $"footer {t}"))));

    /// <summary>
    /// An icon font's glyph shows as its \u code, and a button's command parameter follows its
    /// text, so that each can be told apart and typed.
    /// </summary>
    private static string TextOf(Element element) => element switch
    {
        Button button => Glyphs(button.Text) + (button.CommandParameter == null ? "" : $" {button.CommandParameter}"),
        Label label => Glyphs(label.Text),
        Entry entry => entry.Placeholder,
        _ => null
    };

    private static string Glyphs(string text) =>
        text == null ? null : string.Concat(text.Select(c => c >= '\uE000' && c <= '\uF8FF' ? $"\\u{(int)c:X4}" : c.ToString()));

    private static IList Items(CollectionView list) => (list.ItemsSource as IEnumerable)?.Cast<object>().ToList() ?? new List<object>();

    /// <summary>
    /// Unlike a MAUI CollectionView, which builds views only for items on screen and reuses them,
    /// one view is built for every item and kept while the item object lives, so reading a list
    /// again reuses the same views.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<object, View> ItemViews = new();

    /// <summary>An item's view, made from the list's template as a renderer would.</summary>
    private static View Materialize(CollectionView list, object item) => ItemViews.GetValue(item, _ =>
    {
        var template = list.ItemTemplate is DataTemplateSelector selector ? selector.SelectTemplate(item, list) : list.ItemTemplate;
        var view = (View)template.CreateContent();
        view.BindingContext = item;
        return view;
    });

    /// <summary>
    /// The visible elements under root in order, each with the x:Name its page or control gave it;
    /// with intoLists, a list's item views come after the list.
    /// </summary>
    private static IEnumerable<(Element Element, string Name)> Visible(Element root, bool intoLists = false) =>
        root == null ? Enumerable.Empty<(Element, string)>() : Walk(root, new Dictionary<Element, string>(), intoLists);

    private static IEnumerable<(Element Element, string Name)> Walk(Element element, Dictionary<Element, string> names, bool intoLists)
    {
        if (element is VisualElement { IsVisible: false }) yield break;
        if (element is Page or TemplatedView)
            foreach (var field in element.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                if (field.DeclaringType!.Assembly == typeof(App).Assembly && field.GetValue(element) is Element named)
                    names.TryAdd(named, field.Name);
        yield return (element, names.GetValueOrDefault(element));
        var children = element is CollectionView list
            ? (intoLists ? Items(list).Cast<object>().Select(item => Materialize(list, item)) : Enumerable.Empty<Element>())
            : ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>().ToList();
        foreach (var child in children)
            foreach (var inner in Walk(child, names, intoLists))
                yield return inner;
    }

    private sealed class PhoneServices : IServiceProvider, IKeyedServiceProvider
    {
        private readonly IServiceProvider _services;
        private readonly object _alert;

        public PhoneServices(IServiceProvider services, object alert)
        {
            _services = services;
            _alert = alert;
        }

        public object GetService(Type serviceType) => _services.GetService(serviceType);

        public object GetKeyedService(Type serviceType, object serviceKey) =>
            Equals(serviceKey, AlertKey) ? _alert : ((IKeyedServiceProvider)_services).GetKeyedService(serviceType, serviceKey);

        public object GetRequiredKeyedService(Type serviceType, object serviceKey) =>
            GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"no service {serviceType} keyed {serviceKey}");
    }

    /// <summary>The handler a platform would give: it holds the MauiContext and draws nothing.</summary>
    private sealed class StandInHandler : IViewHandler
    {
        public StandInHandler(IMauiContext context)
        {
            MauiContext = context;
        }

        public IMauiContext MauiContext { get; private set; }
        /// <summary>
        /// A plain object stands where a platform's native view would be.
        /// </summary>
        public object PlatformView { get; } = new();
        public IElement VirtualView { get; private set; }
        IView IViewHandler.VirtualView => VirtualView as IView;
        public bool HasContainer { get; set; }
        public object ContainerView => null;

        public void SetMauiContext(IMauiContext mauiContext) => MauiContext = mauiContext;
        public void SetVirtualView(IElement view) => VirtualView = view;
        /// <summary>
        /// Property updates and commands are ignored here, unlike MAUI's handlers, which map each
        /// one onto the native control.
        /// </summary>
        public void UpdateValue(string property) { }
        public void Invoke(string command, object args = null) { }
        public void DisconnectHandler() => VirtualView = null;
        /// <summary>
        /// Every view measures as zero size and arranging does nothing, so layout gives no real
        /// sizes or positions.
        /// </summary>
        public Size GetDesiredSize(double widthConstraint, double heightConstraint) => Size.Zero;
        public void PlatformArrange(Rect frame) { }
    }
}
