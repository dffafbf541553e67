// Stand-in for the Android head (MainActivity) and the Xamarin.Forms renderer: it gives Forms its
// platform, starts the app, makes and shows its pages as text, and passes on a person's input
// (or a test's) as a renderer would. One command a call; each settles before it returns.
using System.Text;
using GptMate;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace FormsHost;

public sealed class AppHost : IDisposable
{
    readonly TextWriter output;
    readonly StringBuilder printed = new();
    readonly Func<string> readChoice;
    readonly MainLoop loop;
    readonly Dictionary<CollectionView, Dictionary<object, View>> itemViews = new();
    Page shown;
    string drawn;

    /// <param name="output">where pages, alerts and action sheets are printed</param>
    /// <param name="readChoice">the button chosen on an action sheet; empty or null cancels</param>
    public AppHost(TextWriter output, Func<string> readChoice)
    {
        this.output = output;
        this.readChoice = readChoice;
        loop = new MainLoop(Write);
    }

    public App App { get; private set; }

    /// <summary>The top modal page, else the current tab's top page.</summary>
    public Page ShownPage
    {
        get
        {
            var section = ((Shell)App.MainPage).CurrentItem.CurrentItem;
            if (section.Navigation.ModalStack.Count > 0)
                return section.Navigation.ModalStack[^1];
            if (section.Navigation.NavigationStack.Count > 1)
                return section.Navigation.NavigationStack[^1];
            return ((IShellContentController)section.CurrentItem).GetOrCreateContent();
        }
    }

    /// <summary>
    /// Gives Forms its platform, points the app at $GPTMATE_BACKEND, creates the app, sends start
    /// and shows the current page.
    /// </summary>
    public string Start()
    {
        Device.PlatformServices = new PlatformServices(loop);
        Device.Info = new PhoneScreen();
        DependencyService.Register<ISystemResourcesProvider, SystemResources>();
        var backend = Environment.GetEnvironmentVariable("GPTMATE_BACKEND");
        if (!string.IsNullOrEmpty(backend))
            Settings.BackendHost = Settings.ApiHost = backend.TrimEnd('/');
        MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, OnAlert);
        MessagingCenter.Subscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName, OnActionSheet);
        return Run(() =>
        {
            App = new App();
            App.MainPage.IsPlatformEnabled = true;
            App.SendStart();
        });
    }

    public string Sleep() => Run(App.SendSleep);

    /// <summary>Runs one command line and returns what it printed.</summary>
    public string Do(string line)
    {
        var words = line.Trim().Split(' ', 2);
        var rest = words.Length > 1 ? words[1] : "";
        switch (words[0])
        {
            case "show": return Run(() => drawn = null);
            case "type": return Run(() => TypeText(rest));
            case "tap": return Run(() => Tap(rest));
            case "tab": return Run(() => SwitchTab(rest));
            case "back": return Run(Back);
            case "sleep": return Sleep();
            case "resume": return Run(App.SendResume);
            case "pick":
                Xamarin.Essentials.FilePicker.NextFile = rest;
                return "";
            case "": return "";
            default:
                return Run(() => Write("commands: show | type NAME TEXT | tap NAME-or-TEXT | tab Chat|Image|Doc|Settings | back | pick PATH | sleep | resume"));
        }
    }

    /// <summary>Runs an action on the app's main thread, then shows what changed; returns what it printed.</summary>
    public string Run(Action action)
    {
        printed.Clear();
        loop.Pump(action);
        // Pages the app has pushed or popped meanwhile appear, and the shown page is drawn again
        // when what it shows has changed, as a renderer does.
        for (int i = 0; i < 5; i++)
        {
            Page page = null;
            loop.Pump(() => page = ShownPage, 0);
            if (page != shown)
            {
                var previous = shown;
                shown = page;
                // Disappearing and appearing are sent only when a command's pass finds a different
                // shown page, whereas a device's renderer sends them as a page is pushed, popped
                // or shown.
                loop.Pump(() =>
                {
                    ((IPageController)previous)?.SendDisappearing();
                    ((IPageController)page).SendAppearing();
                });
                drawn = null;
            }
            var text = new StringBuilder();
            Print(page, text);
            if (text.ToString() != drawn)
                Write((drawn = text.ToString()).TrimEnd());
            else
                break;
        }
        return printed.ToString();
    }

    void Write(string line)
    {
        printed.AppendLine(line);
        output.WriteLine(line);
        output.Flush();
    }

    void OnAlert(Page sender, AlertArguments args)
    {
        Write($"alert: {args.Message} " + string.Join(" ", new[] { args.Accept, args.Cancel }.Where(b => b != null).Select(b => $"[{b}]")));
        // Every alert resolves to true at once, as if its accept button were pressed, whereas a
        // device waits for the person to choose.
        args.SetResult(true);
    }

    void OnActionSheet(Page sender, ActionSheetArguments args)
    {
        Write($"sheet: {args.Title} " + string.Join(" ", args.Buttons.Select(b => $"[{b}]")) + $" [{args.Cancel}]");
        var choice = readChoice()?.Trim();
        // An empty choice, or one that is not among the buttons, gives the cancel text, whereas a
        // device's sheet offers only its own buttons.
        args.SetResult(string.IsNullOrEmpty(choice) || !args.Buttons.Contains(choice) ? args.Cancel : choice);
    }

    void SwitchTab(string title)
    {
        var shell = (Shell)App.MainPage;
        var section = shell.CurrentItem.Items.FirstOrDefault(s => string.Equals(s.Title, title, StringComparison.OrdinalIgnoreCase));
        if (shell.Navigation.ModalStack.Count > 0)
            Write("the tabs are covered by " + ShownPage.Title);
        else if (section == null)
            Write("no tab " + title);
        else
            shell.CurrentItem.CurrentItem = section;
    }

    void Back()
    {
        var navigation = ((Shell)App.MainPage).CurrentItem.CurrentItem.Navigation;
        if (navigation.ModalStack.Count > 0)
            navigation.PopModalAsync();
        else if (navigation.NavigationStack.Count > 1)
            navigation.PopAsync();
    }

    void TypeText(string rest)
    {
        var words = rest.Split(' ', 2);
        var view = Shown().FirstOrDefault(e => e.StyleId == words[0]);
        var text = words.Length > 1 ? words[1] : "";
        if (view is InputView input && Enabled(view))
            input.Text = text;
        else
            Write("no entry " + words[0]);
    }

    void Tap(string target)
    {
        var shownViews = Shown().ToList();
        var view = shownViews.FirstOrDefault(e => e.StyleId == target || TextOf(e) == target)
            ?? shownViews.FirstOrDefault(e => TextOf(e)?.Contains(target) == true);
        if (view == null || !Enabled(view))
        {
            Write(view == null ? "nothing shows " + target : target + " is disabled");
            return;
        }
        switch (view)
        {
            case Button button: ((IButtonController)button).SendClicked(); break;
            case RadioButton radio: radio.IsChecked = true; break;
            case CheckBox check: check.IsChecked = !check.IsChecked; break;
            default:
                for (Element e = view; e is View v; e = e.Parent)
                {
                    var tap = v.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault();
                    if (tap != null)
                    {
                        tap.SendTapped(v);
                        return;
                    }
                }
                Write(target + " does nothing when tapped");
                break;
        }
    }

    void Print(Page page, StringBuilder text)
    {
        text.AppendLine($"== {page.Title} ==");
        if (page is ContentPage content && content.Content != null)
            Print(content.Content, 1, text);
    }

    void Print(View view, int depth, StringBuilder text)
    {
        void Write(string line) => text.AppendLine(line);
        var indent = new string(' ', depth * 2); // deeper for list items only
        var name = string.IsNullOrEmpty(view.StyleId) ? "" : " " + view.StyleId;
        bool tappable = view.GestureRecognizers.OfType<TapGestureRecognizer>().Any();
        var state = Enabled(view) ? "" : " (disabled)";
        switch (view)
        {
            case Layout when tappable:
                Write($"{indent}row{name}: " + string.Join(" | ", Below(view).Select(v => v is Image { Source: UriImageSource uri } ? uri.Uri.ToString() : TextOf(v)).Where(t => !string.IsNullOrEmpty(t))));
                return;
            case Label label: Write($"{indent}label{name}{(tappable ? " (tap)" : "")}: {TextOf(label)}"); return;
            case Entry entry: Write($"{indent}entry{name}: \"{entry.Text}\" ({entry.Placeholder}){state}"); return;
            case Editor editor: Write($"{indent}editor{name}: \"{editor.Text}\" ({editor.Placeholder}){state}"); return;
            case Button button: Write($"{indent}button{name}: {button.Text}{state}"); return;
            case RadioButton radio: Write($"{indent}radio{name}: ({(radio.IsChecked ? "x" : " ")}){state}"); return;
            case CheckBox check: Write($"{indent}check{name}: [{(check.IsChecked ? "x" : " ")}]{state}"); return;
            case Image image: Write($"{indent}image{name}{(tappable ? " (tap)" : "")}: {SourceOf(image.Source)}"); return;
            case CollectionView list:
                Write($"{indent}list{name}:");
                foreach (var item in ItemViews(list))
                    Print(item, depth + 1, text);
                return;
        }
        foreach (var child in Children(view))
            Print(child, depth, text);
    }

    /// <summary>The visible views of the shown page, in the order they are printed.</summary>
    IEnumerable<View> Shown() => ShownPage is ContentPage page && page.Content != null ? Below(page.Content) : Enumerable.Empty<View>();

    IEnumerable<View> Below(View view)
    {
        if (!view.IsVisible)
            yield break;
        yield return view;
        foreach (var child in view is CollectionView list ? ItemViews(list) : Children(view))
            foreach (var below in Below(child))
                yield return below;
    }

    static IEnumerable<View> Children(View view) => view switch
    {
        Layout<View> layout => layout.Children.Where(c => c.IsVisible),
        ScrollView scroll when scroll.Content != null => new[] { scroll.Content },
        ContentView content when content.Content != null => new[] { content.Content },
        _ => Enumerable.Empty<View>(),
    };

    /// <summary>A view a list item, made from the ItemTemplate and kept as long as its item is listed.</summary>
    IEnumerable<View> ItemViews(CollectionView list)
    {
        if (!itemViews.TryGetValue(list, out var views))
            itemViews[list] = views = new Dictionary<object, View>();
        var items = list.ItemsSource?.Cast<object>().ToList() ?? new List<object>();
        foreach (var gone in views.Keys.Except(items).ToList())
        {
            list.RemoveLogicalChild(views[gone]);
            views.Remove(gone);
        }
        // A view is made for every listed item, whereas a CollectionView on a device makes views
        // only for items scrolled into view and recycles them.
        foreach (var item in items)
        {
            if (!views.TryGetValue(item, out var view))
            {
                var template = list.ItemTemplate is DataTemplateSelector selector ? selector.SelectTemplate(item, list) : list.ItemTemplate;
                views[item] = view = (View)template.CreateContent();
                view.BindingContext = item;
                list.AddLogicalChild(view);
            }
            yield return view;
        }
    }

    static bool Enabled(Element element)
    {
        for (var e = element; e != null; e = e.Parent)
            if (e is VisualElement visual && !visual.IsEnabled)
                return false;
        return true;
    }

    static string TextOf(View view) => view switch
    {
        Label label => label.FormattedText?.ToString() ?? label.Text,
        Button button => button.Text,
        InputView input => input.Text,
        _ => null,
    };

    static string SourceOf(ImageSource source) => source switch
    {
        FileImageSource file => file.File,
        UriImageSource uri => uri.Uri?.ToString(),
        null => "",
        _ => source.ToString(),
    };

    public void Dispose()
    {
        MessagingCenter.Unsubscribe<Page, AlertArguments>(this, Page.AlertSignalName);
        MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName);
    }
}
