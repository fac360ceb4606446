// Stands in for the phone: starts the app as the Android head would, keeps the pages' lifecycle as a
// renderer would, draws the page on screen as text and runs the user's commands on it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LordeTor.Services;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using ZXing.Net.Mobile.Forms;

namespace LordeTor.Stubs.Phone;

/// <summary>The phone: Start() boots the app, Screen() draws it as text, Run(command) works it.</summary>
public sealed class Phone
{
    public const string Help = "tap N, type N TEXT, pick N I, select N I, menu N I TEXT, refresh N, tab I, goto ROUTE, scan CODE, camera CODE, answer [TEXT], back, wait SECONDS, sleep, quit";

    sealed record Row(object Data, BindableObject Content, string Text);

    sealed record Item(Element Element, string Text, List<Row> Rows);

    sealed record TabSet(List<string> Titles, int Current, Action<int> Go);

    static readonly object StartLock = new object();
    static Phone current;

    readonly List<object> dialogs = new List<object>();
    readonly List<Exception> errors = new List<Exception>();
    readonly HashSet<ScrollView> hooked = new HashSet<ScrollView>();
    List<Page> shown = new List<Page>();
    HashSet<Page> rendered = new HashSet<Page>();
    bool detached;

    /// <summary>How long nothing may happen before the app counts as settled (it waits 0.2 s in places).</summary>
    public static int QuietMs { get; set; } = 300;

    public App App { get; private set; }

    public ScannerStandIn Scanner { get; } = new ScannerStandIn();

    public BluetoothStandIn Bluetooth { get; } = new BluetoothStandIn();

    public bool QuitRequested { get; private set; }

    /// <summary>The page on screen: the top modal page, else the main page's current page.</summary>
    public Page CurrentPage => Ui.Invoke(() => Chain().LastOrDefault());

    /// <summary>The dialog waiting for an answer: AlertArguments, PromptArguments, ActionSheetArguments or null.</summary>
    public object Dialog
    {
        get
        {
            lock (dialogs)
                return dialogs.LastOrDefault();
        }
    }

    public AlertArguments Alert => Dialog as AlertArguments;

    /// <summary>Exceptions that escaped the app since the last command.</summary>
    public IReadOnlyList<Exception> Errors
    {
        get
        {
            lock (errors)
                return errors.ToList();
        }
    }

    /// <summary>
    /// Boots Forms and the app on the UI thread as the Android head would, then waits until it
    /// settles. Callable again in the same process: the previous phone is let go.
    /// </summary>
    public static Phone Start()
    {
        lock (StartLock)
        {
            Ui.EnsureStarted();
            if (current != null)
            {
                Ui.Invoke(current.Detach);
                Ui.Settle(QuietMs, 2000);
            }
            Ui.ClearTimers();
            var phone = current = new Phone();
            Ui.Crashed = phone.OnCrash;
            Ui.Idle = phone.Sync;
            Ui.Invoke(phone.Boot);
            phone.Settle();
            return phone;
        }
    }

    /// <summary>Runs app-touching code of a test on the UI thread.</summary>
    public T OnUi<T>(Func<T> function) => Ui.Invoke(function);

    public void OnUi(Action action) => Ui.Invoke(action);

    public bool Settle(int maxMs = 5000) => Ui.Settle(QuietMs, maxMs);

    void Boot()
    {
        Device.PlatformServices = new PlatformServices();
        Device.Info = new PhoneInfo();
        Device.SetIdiom(TargetIdiom.Phone);
        Device.SetFlags(Array.Empty<string>());
        DependencyService.RegisterSingleton<ISystemResourcesProvider>(new SystemResources());
        DependencyService.RegisterSingleton<IConnectionManager>(Bluetooth);
        MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, OnDialog);
        MessagingCenter.Subscribe<Page, PromptArguments>(this, Page.PromptSignalName, OnDialog);
        MessagingCenter.Subscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName, OnDialog);
        LordeTor.App.Scanner = Scanner;
        App = new App();
        App.SendStart();
        Sync();
    }

    void Detach()
    {
        detached = true;
        Scanner.Destroy();
        MessagingCenter.Unsubscribe<Page, AlertArguments>(this, Page.AlertSignalName);
        MessagingCenter.Unsubscribe<Page, PromptArguments>(this, Page.PromptSignalName);
        MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName);
    }

    void OnDialog(Page sender, object args)
    {
        lock (dialogs)
            dialogs.Add(args);
    }

    void OnCrash(Exception ex)
    {
        lock (errors)
            errors.Add(ex);
        Console.Error.WriteLine("phone: unhandled exception: " + ex);
    }

    void Guard(Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            OnCrash(ex);
        }
    }

    // ---- lifecycle, as a renderer keeps it ----

    /// <summary>The pages from the screen's root (top modal, else main page) down to the page on screen.</summary>
    List<Page> Chain()
    {
        var chain = new List<Page>();
        var main = App?.MainPage;
        for (var page = main?.Navigation.ModalStack.LastOrDefault() ?? main; page != null && !chain.Contains(page);)
        {
            chain.Add(page);
            page = page is Shell shell ? ShellPage(shell) : (page as IPageContainer<Page>)?.CurrentPage;
        }
        return chain;
    }

    static Page ShellPage(Shell shell)
    {
        (shell.CurrentItem?.CurrentItem?.CurrentItem as IShellContentController)?.GetOrCreateContent();
        return shell.CurrentPage;
    }

    static void AddRendered(Page page, HashSet<Page> pages)
    {
        if (page == null || !pages.Add(page))
            return;
        var children = page switch
        {
            Shell shell => shell.Items.SelectMany(i => i.Items).SelectMany(s => s.Items.Select(c => ((IShellContentController)c).Page).Concat(s.Navigation.NavigationStack)),
            NavigationPage navigation => navigation.Navigation.NavigationStack,
            MultiPage<Page> multi => multi.Children,
            _ => Enumerable.Empty<Page>()
        };
        foreach (var child in children.ToList())
            AddRendered(child, pages);
    }

    /// <summary>
    /// Runs on the UI thread whenever it goes idle: the pages in the navigation get
    /// IsPlatformEnabled (pages that left lose it); when the page on screen changes, the old
    /// pages disappear and the new ones appear.
    /// </summary>
    void Sync()
    {
        for (var round = 0; round < 10 && !detached && App?.MainPage != null; round++)
        {
            var chain = Chain();
            var now = new HashSet<Page>();
            AddRendered(App.MainPage, now);
            foreach (var modal in App.MainPage.Navigation.ModalStack)
                AddRendered(modal, now);
            foreach (var page in now)
                page.IsPlatformEnabled = true;
            foreach (var page in rendered.Where(p => !now.Contains(p)))
                page.IsPlatformEnabled = false;
            rendered = now;
            HookScrollViews(chain.LastOrDefault());
            // A Shell stays shown under its modal pages (it sends their Appearing itself); its
            // Disappearing would reach the modal page through Shell.CurrentPage.
            if (App.MainPage is Shell main && chain.FirstOrDefault() != main)
                chain.Insert(0, main);
            if (chain.SequenceEqual(shown))
                return;
            var old = shown;
            shown = chain;
            foreach (var page in Enumerable.Reverse(old).Where(p => !chain.Contains(p)))
                Guard(page.SendDisappearing);
            foreach (var page in chain.Where(p => !old.Contains(p)))
                Guard(page.SendAppearing);
        }
    }

    // A ScrollView's ScrollToAsync finishes when the renderer has scrolled.
    void HookScrollViews(Element element)
    {
        if (element is ScrollView scrollView && hooked.Add(scrollView))
            ((IScrollViewController)scrollView).ScrollToRequested += (s, e) => Ui.Post(((IScrollViewController)scrollView).SendScrollFinished);
        foreach (var child in (element as IElementController)?.LogicalChildren ?? Enumerable.Empty<Element>())
            HookScrollViews(child);
    }

    // ---- the screen ----

    /// <summary>The screen as text: page, tabs, numbered elements, crashes and the waiting dialog.</summary>
    public string Screen() => Ui.Invoke(() =>
    {
        var chain = Chain();
        var page = chain.LastOrDefault();
        if (page == null)
            return "== (no page) ==\n";
        var text = new StringBuilder();
        var names = chain.Where(p => p != page && !(p is NavigationPage) && !(p is Shell)).Append(page).Select(p => p.GetType().Name);
        text.Append($"== {string.Join(" > ", names)}: {page.Title}{(page.IsBusy ? " (busy)" : "")} ==\n");
        if (Tabs(chain) is TabSet tabs)
            text.Append("tabs: " + string.Join(" ", tabs.Titles.Select((t, i) => i == tabs.Current ? "[" + t + "]" : t)) + "\n");
        var items = Walk();
        for (var i = 0; i < items.Count; i++)
            text.Append($"{i + 1} {items[i].Text}\n").Append(string.Concat(items[i].Rows?.Select(r => "    " + r.Text + "\n") ?? Enumerable.Empty<string>()));
        foreach (var error in Errors)
            text.Append($"! crash: {error.GetType().Name}: {error.Message}\n");
        lock (dialogs)
        {
            text.Append(dialogs.LastOrDefault() switch
            {
                AlertArguments a => $"alert {Q(a.Title)}: {Q(a.Message)}{Buttons(a.Accept, a.Cancel)}\n",
                PromptArguments p => $"prompt {Q(p.Title)}: {Q(p.Message)}{Buttons(p.Accept, p.Cancel)} placeholder {Q(p.Placeholder)} text {Q(p.InitialValue)}\n",
                ActionSheetArguments s => $"action sheet {Q(s.Title)}:{Buttons((s.Buttons ?? Enumerable.Empty<string>()).Append(s.Destruction).Append(s.Cancel).ToArray())}\n",
                _ => ""
            });
            if (dialogs.Count > 1)
                text.Append($"({dialogs.Count - 1} more dialog(s) underneath)\n");
        }
        return text.ToString();
    });

    static string Q(string s) => "\"" + s + "\"";

    static string Buttons(params string[] buttons) => string.Concat(buttons.Where(b => b != null).Select(b => " [" + b + "]"));

    static string LabelText(Label label) => label.FormattedText != null ? string.Concat(label.FormattedText.Spans.Select(s => s.Text)) : label.Text;

    static TabSet Tabs(List<Page> chain)
    {
        if (chain.OfType<TabbedPage>().LastOrDefault() is TabbedPage tabbed)
        {
            var pages = tabbed.Children.ToList();
            return new TabSet(pages.Select(p => p.Title).ToList(), pages.IndexOf(tabbed.CurrentPage), i => tabbed.CurrentPage = pages[i]);
        }
        if (!(chain.FirstOrDefault() is Shell shell) || !(shell.CurrentItem is ShellItem item) || ((IShellItemController)item).GetItems().Count < 2)
            return null;
        var sections = ((IShellItemController)item).GetItems().ToList();
        return new TabSet(sections.Select(s => s.Title).ToList(), sections.IndexOf(item.CurrentItem), i => ((IShellItemController)item).ProposeSection(sections[i], true));
    }

    List<Item> Walk()
    {
        var items = new List<Item>();
        if (Chain().LastOrDefault() is Page page)
            Walk(page, items);
        return items;
    }

    static void Walk(Element element, List<Item> items)
    {
        if (element is VisualElement { IsVisible: false } || (element is Image && !(element is ZXingBarcodeImageView)))
            return;
        var rows = element switch
        {
            ListView list => Rows(list, list.ItemsSource, list.ItemTemplate, data => Equals(list.SelectedItem, data)),
            ItemsView view => Rows(view, view.ItemsSource, view.ItemTemplate, data => view is SelectableItemsView s && (Equals(s.SelectedItem, data) || s.SelectedItems?.Contains(data) == true)),
            _ => null
        };
        var text = element switch
        {
            ZXingBarcodeImageView qr => "qr " + Q(qr.BarcodeValue),
            ZXingScannerView camera => "camera" + (camera.IsScanning && camera.IsAnalyzing ? "" : " (off)"),
            Label label => string.IsNullOrEmpty(LabelText(label)) ? "" : "label " + Q(LabelText(label)),
            Button button => "button " + Q(button.Text),
            ImageButton _ => "image button",
            InputView input => (input is Editor ? "editor " : "entry ") + Q(input.Placeholder) + " = " + Q(input is Entry { IsPassword: true } ? new string('*', input.Text?.Length ?? 0) : input.Text),
            Picker picker => "picker " + Q(picker.Title) + ": " + (picker.Items.Count == 0 ? "(empty)" : string.Join(" | ", picker.Items.Select((t, i) => i == picker.SelectedIndex ? "[" + t + "]" : t))),
            ProgressBar bar => "progress " + Math.Round(bar.Progress * 100).ToString(CultureInfo.InvariantCulture) + "%",
            ListView list => "list" + (rows.Count == 0 ? " (empty)" : "") + (list.IsRefreshing ? " (refreshing)" : ""),
            ItemsView _ => "collection" + (rows.Count == 0 ? " (empty)" : ""),
            RefreshView refresh => "refresh" + (refresh.IsRefreshing ? " (refreshing)" : ""),
            _ => null
        };
        if (text == "")
            return;
        if (text != null)
            items.Add(new Item(element, text + (element is VisualElement { IsEnabled: false } ? " (disabled)" : ""), rows));
        if (text == null || element is RefreshView)
        {
            foreach (var child in ((IElementController)element).LogicalChildren.ToList())
                Walk(child, items);
        }
    }

    /// <summary>A list's rows, each drawn from the template made for it (its labels joined, its context actions).</summary>
    static List<Row> Rows(BindableObject list, IEnumerable source, DataTemplate template, Func<object, bool> selected)
    {
        var rows = new List<Row>();
        List<object> data;
        try
        {
            data = source?.Cast<object>().ToList() ?? new List<object>();
        }
        catch (InvalidOperationException)
        {
            data = new List<object>();
        }
        foreach (var item in data)
        {
            var content = template?.CreateContent(item, list) as BindableObject ?? (list is ListView ? new TextCell { Text = item?.ToString() } : null);
            if (content != null)
                content.BindingContext = item;
            var text = content switch
            {
                ViewCell cell => RowText(cell.View),
                TextCell cell => string.Join(" | ", new[] { cell.Text, cell.Detail }.Where(t => !string.IsNullOrEmpty(t))),
                View view => RowText(view),
                _ => item?.ToString()
            };
            var actions = (content as Cell)?.ContextActions.Select(m => m.Text).ToList() ?? new List<string>();
            rows.Add(new Row(item, content, (selected(item) ? "*" : " ") + rows.Count + ") " + text + (actions.Count > 0 ? "  {" + string.Join(", ", actions) + "}" : "")));
        }
        return rows;
    }

    static string RowText(Element content)
    {
        var texts = new List<string>();
        void Collect(Element e)
        {
            if (e is VisualElement { IsVisible: false })
                return;
            if (e is Label label && !string.IsNullOrEmpty(LabelText(label)))
                texts.Add(LabelText(label));
            else if (e is Button button)
                texts.Add("[" + button.Text + "]");
            else
            {
                foreach (var child in ((IElementController)e).LogicalChildren)
                    Collect(child);
            }
        }
        Collect(content);
        return string.Join(" | ", texts);
    }

    // ---- commands ----

    /// <summary>Runs one command (see Help), then waits until the app settles. Returns the reply, "" when none.</summary>
    public string Run(string command)
    {
        lock (errors)
            errors.Clear();
        var reply = "";
        Guard(() => reply = Do((command ?? "").Trim()));
        Settle();
        return reply;
    }

    string Do(string line)
    {
        var verb = line.Split(' ')[0].ToLowerInvariant();
        var rest = line.Substring(verb.Length).Trim();
        var args = rest.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        var index = args.Length > 1 && Number(args[1], out var n) ? n : -1;
        // A dialog is only recorded, never drawn over the page. This check keeps the element
        // commands off the page while a dialog waits, as an Android dialog would block touches on
        // the page underneath. The goto, scan, camera, wait and sleep commands still run.
        if (Dialog != null && new[] { "tap", "type", "pick", "select", "menu", "refresh", "tab" }.Contains(verb))
            return "a dialog is waiting: answer it first (or back)";
        switch (verb)
        {
            case "":
                return "";
            case "tap" when args.Length == 1:
                return OnElement(args[0], verb, item => item.Element is IButtonController button ? Act(item.Element, () =>
                {
                    button.SendPressed();
                    button.SendReleased();
                    button.SendClicked();
                }) : null);
            case "type" when args.Length >= 1:
                var text = rest.Substring(args[0].Length).TrimStart();
                return OnElement(args[0], verb, item => item.Element is InputView input && !input.IsReadOnly
                    ? Act(input, () => input.Text = input.MaxLength >= 0 && text.Length > input.MaxLength ? text.Substring(0, input.MaxLength) : text) : null);
            case "pick" when args.Length == 2 && index >= 0:
                return OnElement(args[0], verb, item => !(item.Element is Picker picker) ? null
                    : index < picker.Items.Count ? Act(picker, () => picker.SelectedIndex = index) : "the picker has no item " + index);
            case "select" when args.Length == 2 && index >= 0:
                return OnElement(args[0], verb, item => item.Rows == null || item.Element is SelectableItemsView { SelectionMode: SelectionMode.None } ? null
                    : index < item.Rows.Count ? Act(item.Element, () => Select(item.Element, item.Rows[index], index)) : "the list has no row " + index);
            case "menu" when args.Length == 3 && index >= 0:
                return OnElement(args[0], verb, item => item.Rows == null ? null : index >= item.Rows.Count ? "the list has no row " + index
                    : (item.Rows[index].Content as Cell)?.ContextActions.FirstOrDefault(m => string.Equals(m.Text, args[2], StringComparison.OrdinalIgnoreCase)) is MenuItem menu
                        ? Act(item.Element, ((IMenuItemController)menu).Activate) : "row " + index + " has no action " + Q(args[2]));
            case "refresh" when args.Length == 1:
                return OnElement(args[0], verb, Refresh);
            case "tab" when args.Length == 1 && Number(args[0], out var tab):
                return Ui.Invoke(() => !(Tabs(Chain()) is TabSet tabs) ? "no tabs on screen" : tab < tabs.Titles.Count ? Act(null, () => tabs.Go(tab)) : "there is no tab " + tab);
            case "goto" when args.Length == 1:
                return Ui.Invoke(() => GoTo(args[0]));
            case "scan" when rest.Length > 0:
                return Scanner.Scan(rest);
            case "camera" when rest.Length > 0:
                return Ui.Invoke(() => Walk().Select(i => i.Element).OfType<ZXingScannerView>().FirstOrDefault() is ZXingScannerView camera
                    ? Act(null, () => camera.RaiseScanResult(new ZXing.Result(rest, null, null, ZXing.BarcodeFormat.QR_CODE))) : "no camera on screen");
            case "answer":
                return Ui.Invoke(() => Answer(rest));
            case "back" when args.Length == 0:
                return Ui.Invoke(Back);
            case "wait" when args.Length == 1 && double.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds) && seconds >= 0 && seconds <= 3600:
                Thread.Sleep(TimeSpan.FromSeconds(seconds));
                return "";
            case "sleep" when args.Length == 0:
                Console.Out.Flush();
                // Only OnSleep is sent. Nothing here sends OnResume afterwards, as returning to
                // the app on a phone would.
                Ui.Invoke(() => App.SendSleep());
                return "";
            case "quit" when args.Length == 0:
                QuitRequested = true;
                return "";
            default:
                return "unknown command: " + line + " (" + Help + ")";
        }
    }

    static bool Number(string text, out int n) => int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out n);

    /// <summary>Runs action on element N of the screen; a null answer means the element cannot do the verb.</summary>
    string OnElement(string number, string verb, Func<Item, string> action) => Ui.Invoke(() =>
    {
        var items = Walk();
        if (!Number(number, out var n) || n < 1 || n > items.Count)
            return "no element " + number + " on screen";
        return action(items[n - 1]) ?? "cannot " + verb + " the " + items[n - 1].Text.Split(' ')[0] + " there";
    });

    static string Act(Element element, Action action)
    {
        if (element is VisualElement { IsEnabled: false })
            return "that " + element.GetType().Name + " is disabled";
        action();
        return "";
    }

    static void Select(Element list, Row row, int index)
    {
        if (list is ListView listView)
            listView.NotifyRowTapped(index, (Cell)row.Content);
        else if (list is SelectableItemsView { SelectionMode: SelectionMode.Single } single)
            single.SelectedItem = row.Data;
        else if (list is SelectableItemsView multiple)
        {
            var selected = multiple.SelectedItems.ToList();
            if (!selected.Remove(row.Data))
                selected.Add(row.Data);
            multiple.SelectedItems = selected;
        }
    }

    static string Refresh(Item item)
    {
        var element = item.Element;
        while (element != null && !(element is RefreshView))
            element = element.Parent;
        if (element is RefreshView refresh)
            return Act(refresh, () => refresh.IsRefreshing = true);
        return item.Element is ListView { IsPullToRefreshEnabled: true } list ? Act(list, list.BeginRefresh) : null;
    }

    string GoTo(string route)
    {
        if (Shell.Current == null)
            return "the main page is not a Shell";
        var task = Shell.Current.GoToAsync(route);
        if (task.IsFaulted)
            return "goto failed: " + task.Exception.InnerException.Message;
        task.ContinueWith(t => OnCrash(t.Exception.InnerException), TaskContinuationOptions.OnlyOnFaulted);
        return "";
    }

    /// <summary>Alert: the button with that text (none: cancel). Prompt: the text typed (none: cancel). Action sheet: the button.</summary>
    string Answer(string text)
    {
        var dialog = Dialog;
        bool Is(string button) => button != null && string.Equals(button, text, StringComparison.OrdinalIgnoreCase);
        Action answer = dialog switch
        {
            AlertArguments alert when text.Length == 0 || Is(alert.Accept) || Is(alert.Cancel) => () => alert.SetResult(text.Length > 0 && Is(alert.Accept)),
            PromptArguments prompt => () => prompt.SetResult(text.Length == 0 ? null : text),
            ActionSheetArguments sheet when text.Length == 0 => () => sheet.SetResult(sheet.Cancel),
            ActionSheetArguments sheet when (sheet.Buttons ?? Enumerable.Empty<string>()).Append(sheet.Cancel).Append(sheet.Destruction).FirstOrDefault(Is) is string button => () => sheet.SetResult(button),
            _ => null
        };
        if (answer == null)
            return dialog == null ? "no dialog waiting" : "the dialog has no button " + Q(text);
        lock (dialogs)
            dialogs.Remove(dialog);
        answer();
        return "";
    }

    /// <summary>Android's back key: closes a dialog, else asks the top page, else pops the modal or navigation page.</summary>
    string Back()
    {
        if (Dialog != null)
            return Answer("");
        var main = App.MainPage;
        var modal = main.Navigation.ModalStack.LastOrDefault();
        if ((modal ?? main).SendBackButtonPressed())
            return "";
        if (modal != null)
            main.Navigation.PopModalAsync();
        else if (main is NavigationPage navigation && navigation.Navigation.NavigationStack.Count > 1)
            navigation.PopAsync();
        else
            return "nothing to go back to (the app would go to the background)";
        return "";
    }
}
