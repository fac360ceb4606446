// Stands in for the phone: starts the app as the Android head would, keeps the pages' lifecycle as a
// renderer would, draws the page on screen as text and runs the user's commands on it.
using System;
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

namespace LordeTor.Stubs.Phone
{
    public sealed class Phone
    {
        public const string Help = "commands: tap N, type N TEXT, pick N I, select N I, menu N I TEXT, refresh N, tab I, goto ROUTE, scan CODE, camera CODE, answer [TEXT], back, wait SECONDS, sleep, quit";

        sealed class Item
        {
            public Element Element;
            public string Text;
            public List<Row> Rows;
        }

        sealed class Row
        {
            public object Data;
            public BindableObject Content;
            public string Text;
        }

        static readonly object StartLock = new object();
        static Phone current;

        readonly List<object> dialogs = new List<object>();
        readonly List<Exception> errors = new List<Exception>();
        readonly HashSet<ScrollView> hooked = new HashSet<ScrollView>();
        List<Page> shown = new List<Page>();
        HashSet<Page> enabled = new HashSet<Page>();
        bool detached;

        Phone()
        {
        }

        public App App { get; private set; }

        public ScannerStandIn Scanner { get; } = new ScannerStandIn();

        public BluetoothStandIn Bluetooth { get; } = new BluetoothStandIn();

        public bool QuitRequested { get; private set; }

        /// <summary>The page on screen: the top modal page, else the main page's current page.</summary>
        public Page CurrentPage => Ui.Invoke(() => Chain().LastOrDefault());

        /// <summary>The dialog waiting for an answer (AlertArguments, PromptArguments or ActionSheetArguments), or null.</summary>
        public object Dialog
        {
            get
            {
                lock (dialogs)
                {
                    return dialogs.LastOrDefault();
                }
            }
        }

        public AlertArguments Alert => Dialog as AlertArguments;

        public PromptArguments Prompt => Dialog as PromptArguments;

        /// <summary>Exceptions that escaped the app since the last command.</summary>
        public IReadOnlyList<Exception> Errors
        {
            get
            {
                lock (errors)
                {
                    return errors.ToList();
                }
            }
        }

        /// <summary>
        /// Starts the app as the Android head would: Forms on the UI thread, the devices, App and
        /// SendStart; then waits until it settles. Callable again: the previous phone is let go.
        /// </summary>
        public static Phone Start()
        {
            lock (StartLock)
            {
                Ui.EnsureStarted();
                if (current != null)
                {
                    Ui.Invoke(current.Detach);
                    Ui.Settle(maxMs: 2000);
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

        public T OnUi<T>(Func<T> function) => Ui.Invoke(function);

        public void OnUi(Action action) => Ui.Invoke(action);

        /// <summary>Waits until the app's work has settled (UI queue, timers due, devices, HTTP).</summary>
        public bool Settle(int maxMs = 5000) => Ui.Settle(QuietMs, maxMs);

        /// <summary>How long nothing may happen before the app counts as settled (the app waits 0.2 s in places).</summary>
        public static int QuietMs { get; set; } = 300;

        /// <summary>The numbered elements of the screen, in order (element 1 first).</summary>
        public IReadOnlyList<Element> Elements() => Ui.Invoke(() => Walk().Select(i => i.Element).ToList());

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
            {
                dialogs.Add(args);
            }
        }

        void OnCrash(Exception ex)
        {
            lock (errors)
            {
                errors.Add(ex);
            }
            Console.Error.WriteLine("phone: unhandled exception: " + ex);
        }

        // ---- lifecycle, as a renderer keeps it ----

        /// <summary>The pages from the screen's root (top modal, else main page) down to the page on screen.</summary>
        List<Page> Chain()
        {
            var chain = new List<Page>();
            var main = App?.MainPage;
            var page = main == null ? null : main.Navigation.ModalStack.LastOrDefault() ?? main;
            while (page != null && !chain.Contains(page))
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

        static void AddRendered(Page page, HashSet<Page> rendered)
        {
            if (page == null || !rendered.Add(page))
            {
                return;
            }
            var children = page switch
            {
                Shell shell => shell.Items.SelectMany(i => i.Items).SelectMany(s =>
                    s.Items.Select(c => ((IShellContentController)c).Page).Concat(s.Navigation.NavigationStack)),
                NavigationPage navigation => navigation.Navigation.NavigationStack,
                MultiPage<Page> multi => multi.Children,
                _ => Enumerable.Empty<Page>()
            };
            foreach (var child in children.ToList())
            {
                AddRendered(child, rendered);
            }
        }

        /// <summary>
        /// Runs on the UI thread whenever it goes idle: pages in the navigation get IsPlatformEnabled
        /// (pages that left it lose it), and when the page on screen changes the old ones disappear
        /// and the new ones appear.
        /// </summary>
        void Sync()
        {
            for (var round = 0; round < 10 && !detached && App?.MainPage != null; round++)
            {
                var chain = Chain();
                var rendered = new HashSet<Page>();
                AddRendered(App.MainPage, rendered);
                foreach (var modal in App.MainPage.Navigation.ModalStack)
                {
                    AddRendered(modal, rendered);
                }
                foreach (var page in rendered)
                {
                    page.IsPlatformEnabled = true;
                }
                foreach (var page in enabled.Where(p => !rendered.Contains(p)))
                {
                    page.IsPlatformEnabled = false;
                }
                enabled = rendered;
                HookScrollViews(chain.LastOrDefault());
                if (App.MainPage is Shell shell && chain.FirstOrDefault() != shell)
                {
                    // A Shell stays shown under its modal pages (it sends their Appearing itself);
                    // its Disappearing would reach the modal through Shell.CurrentPage.
                    chain.Insert(0, shell);
                }
                if (chain.SequenceEqual(shown))
                {
                    return;
                }
                var old = shown;
                shown = chain;
                foreach (var page in Enumerable.Reverse(old).Where(p => !chain.Contains(p)))
                {
                    Trace("disappearing " + page.GetType().Name + " " + page.Title);
                    page.SendDisappearing();
                }
                foreach (var page in chain.Where(p => !old.Contains(p)))
                {
                    Trace("appearing " + page.GetType().Name + " " + page.Title);
                    page.SendAppearing();
                }
            }
        }

        static readonly bool Tracing = Environment.GetEnvironmentVariable("LORDETOR_PHONE_TRACE") == "1";

        internal static void Trace(string line)
        {
            if (Tracing)
            {
                Console.Error.WriteLine("phone: " + line);
            }
        }

        // A ScrollView's ScrollToAsync finishes when the renderer says it has scrolled.
        void HookScrollViews(Element element)
        {
            if (element is ScrollView scrollView && hooked.Add(scrollView))
            {
                ((IScrollViewController)scrollView).ScrollToRequested += (sender, args) =>
                    Ui.Post(() => ((IScrollViewController)scrollView).SendScrollFinished());
            }
            foreach (var child in ((IElementController)element)?.LogicalChildren ?? Enumerable.Empty<Element>())
            {
                HookScrollViews(child);
            }
        }

        // ---- the screen ----

        /// <summary>The screen as text: page, tabs, numbered elements, crashes and the waiting dialog.</summary>
        public string Screen() => Ui.Invoke(Draw);

        string Draw()
        {
            var text = new StringBuilder();
            var chain = Chain();
            var page = chain.LastOrDefault();
            if (page == null)
            {
                return "== (no page) ==\n";
            }
            var names = chain.Where(p => p != page && !(p is NavigationPage) && !(p is Shell)).Append(page).Select(p => p.GetType().Name);
            text.Append("== ").Append(string.Join(" > ", names)).Append(": ").Append(page.Title).Append(page.IsBusy ? " (busy)" : "").Append(" ==\n");
            var tabs = Tabs(chain);
            if (tabs != null)
            {
                text.Append("tabs: ").Append(string.Join(" ", tabs.Value.Titles.Select((t, i) => i == tabs.Value.Current ? "[" + t + "]" : t))).Append('\n');
            }
            var items = Walk();
            for (var i = 0; i < items.Count; i++)
            {
                text.Append(i + 1).Append(' ').Append(items[i].Text).Append('\n');
                foreach (var row in items[i].Rows ?? new List<Row>())
                {
                    text.Append("    ").Append(row.Text).Append('\n');
                }
            }
            foreach (var error in Errors)
            {
                text.Append("! crash: ").Append(error.GetType().Name).Append(": ").Append(error.Message).Append('\n');
            }
            lock (dialogs)
            {
                var dialog = dialogs.LastOrDefault();
                text.Append(dialog switch
                {
                    AlertArguments a => "alert " + Q(a.Title) + ": " + Q(a.Message) + Buttons(a.Accept, a.Cancel),
                    PromptArguments p => "prompt " + Q(p.Title) + ": " + Q(p.Message) + Buttons(p.Accept, p.Cancel) + (string.IsNullOrEmpty(p.Placeholder) ? "" : " placeholder " + Q(p.Placeholder)) + (string.IsNullOrEmpty(p.InitialValue) ? "" : " text " + Q(p.InitialValue)),
                    ActionSheetArguments s => "action sheet " + Q(s.Title) + ":" + Buttons((s.Buttons ?? Enumerable.Empty<string>()).Append(s.Destruction).Append(s.Cancel).ToArray()),
                    _ => ""
                });
                if (dialog != null)
                {
                    text.Append('\n');
                }
                if (dialogs.Count > 1)
                {
                    text.Append("(").Append(dialogs.Count - 1).Append(" more dialog(s) waiting underneath)\n");
                }
            }
            return text.ToString();
        }

        static string Q(string s) => "\"" + s + "\"";

        static string Buttons(params string[] buttons) => string.Concat(buttons.Where(b => b != null).Select(b => " [" + b + "]"));

        static string Disabled(Element element) => element is VisualElement { IsEnabled: false } ? " (disabled)" : "";

        static string LabelText(Label label) =>
            label.FormattedText != null ? string.Concat(label.FormattedText.Spans.Select(s => s.Text)) : label.Text;

        (List<string> Titles, int Current, Action<int> Go)? Tabs(List<Page> chain)
        {
            if (chain.OfType<TabbedPage>().LastOrDefault() is TabbedPage tabbed)
            {
                var pages = tabbed.Children.ToList();
                return (pages.Select(p => p.Title).ToList(), pages.IndexOf(tabbed.CurrentPage), i => tabbed.CurrentPage = pages[i]);
            }
            if (chain.FirstOrDefault() is Shell shell && shell.CurrentItem is ShellItem item)
            {
                var sections = ((IShellItemController)item).GetItems().ToList();
                if (sections.Count > 1)
                {
                    return (sections.Select(s => s.Title).ToList(), sections.IndexOf(item.CurrentItem), i => ((IShellItemController)item).ProposeSection(sections[i], true));
                }
            }
            return null;
        }

        List<Item> Walk()
        {
            var items = new List<Item>();
            if (Chain().LastOrDefault() is Page page)
            {
                Walk(page, items);
            }
            return items;
        }

        void Walk(Element element, List<Item> items)
        {
            if (element is VisualElement { IsVisible: false })
            {
                return;
            }
            string text = null;
            List<Row> rows = null;
            switch (element)
            {
                case ZXingBarcodeImageView qr:
                    text = "qr " + Q(qr.BarcodeValue);
                    break;
                case ZXingScannerView camera:
                    text = "camera" + (camera.IsScanning && camera.IsAnalyzing ? "" : " (off)");
                    break;
                case Image _:
                    return;
                case Label label:
                    var labelText = LabelText(label);
                    if (string.IsNullOrEmpty(labelText))
                    {
                        return;
                    }
                    text = "label " + Q(labelText);
                    break;
                case Button button:
                    text = "button " + Q(button.Text);
                    break;
                case ImageButton _:
                    text = "image button";
                    break;
                case InputView input:
                    var value = input is Entry { IsPassword: true } ? new string('*', input.Text?.Length ?? 0) : input.Text;
                    text = (input is Editor ? "editor " : "entry ") + Q(input.Placeholder) + " = " + Q(value);
                    break;
                case Picker picker:
                    var choices = picker.Items.Select((t, i) => i == picker.SelectedIndex ? "[" + t + "]" : t).ToList();
                    text = "picker " + Q(picker.Title) + ": " + (choices.Count == 0 ? "(empty)" : string.Join(" | ", choices));
                    break;
                case ProgressBar bar:
                    text = "progress " + Math.Round(bar.Progress * 100).ToString(CultureInfo.InvariantCulture) + "%";
                    break;
                case ListView list:
                    rows = ListRows(list);
                    text = "list" + (rows.Count == 0 ? " (empty)" : "") + (list.IsRefreshing ? " (refreshing)" : "");
                    break;
                case ItemsView collection:
                    rows = CollectionRows(collection);
                    text = "collection" + (rows.Count == 0 ? " (empty)" : "");
                    break;
                case RefreshView refresh:
                    items.Add(new Item { Element = element, Text = "refresh" + (refresh.IsRefreshing ? " (refreshing)" : "") + Disabled(element) });
                    break;
            }
            if (text != null)
            {
                items.Add(new Item { Element = element, Text = text + Disabled(element), Rows = rows });
                return;
            }
            foreach (var child in ((IElementController)element).LogicalChildren.ToList())
            {
                Walk(child, items);
            }
        }

        static string RowTexts(Element content)
        {
            var texts = new List<string>();
            void Collect(Element e)
            {
                if (e is VisualElement { IsVisible: false })
                {
                    return;
                }
                if (e is Label label)
                {
                    var t = LabelText(label);
                    if (!string.IsNullOrEmpty(t))
                    {
                        texts.Add(t);
                    }
                    return;
                }
                if (e is Button button)
                {
                    texts.Add("[" + button.Text + "]");
                    return;
                }
                foreach (var child in ((IElementController)e).LogicalChildren)
                {
                    Collect(child);
                }
            }
            Collect(content);
            return string.Join(" | ", texts);
        }

        static List<object> Source(System.Collections.IEnumerable source)
        {
            try
            {
                return source?.Cast<object>().ToList() ?? new List<object>();
            }
            catch (InvalidOperationException)
            {
                return new List<object>();
            }
        }

        static List<Row> ListRows(ListView list)
        {
            var rows = new List<Row>();
            foreach (var data in Source(list.ItemsSource))
            {
                var cell = list.ItemTemplate == null ? new TextCell { Text = data?.ToString() } : (Cell)list.ItemTemplate.CreateContent(data, list);
                cell.BindingContext = data;
                var text = cell switch
                {
                    ViewCell view => RowTexts(view.View),
                    TextCell textCell => string.Join(" | ", new[] { textCell.Text, textCell.Detail }.Where(t => !string.IsNullOrEmpty(t))),
                    _ => data?.ToString()
                };
                var actions = cell.ContextActions.Select(m => m.Text).ToList();
                var mark = Equals(list.SelectedItem, data) ? "*" : " ";
                rows.Add(new Row { Data = data, Content = cell, Text = mark + rows.Count + ") " + text + (actions.Count > 0 ? "  {" + string.Join(", ", actions) + "}" : "") });
            }
            return rows;
        }

        static List<Row> CollectionRows(ItemsView view)
        {
            var rows = new List<Row>();
            var selectable = view as SelectableItemsView;
            foreach (var data in Source(view.ItemsSource))
            {
                var content = view.ItemTemplate == null ? null : view.ItemTemplate.CreateContent(data, view) as View;
                string text;
                if (content != null)
                {
                    content.BindingContext = data;
                    text = RowTexts(content);
                }
                else
                {
                    text = data?.ToString();
                }
                var selected = selectable != null && (Equals(selectable.SelectedItem, data) || (selectable.SelectedItems?.Contains(data) ?? false));
                rows.Add(new Row { Data = data, Content = content, Text = (selected ? "*" : " ") + rows.Count + ") " + text });
            }
            return rows;
        }

        // ---- commands ----

        /// <summary>Runs one command (see Help), then waits until the app settles. Returns the reply ("" when none).</summary>
        public string Run(string command)
        {
            lock (errors)
            {
                errors.Clear();
            }
            string reply;
            try
            {
                reply = Do((command ?? "").Trim());
            }
            catch (Exception ex)
            {
                OnCrash(ex);
                reply = "";
            }
            Settle();
            return reply;
        }

        string Do(string line)
        {
            var verb = line.Split(' ', 2)[0];
            var rest = line.Substring(verb.Length).Trim();
            var args = rest.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            verb = verb.ToLowerInvariant();
            if (Dialog != null && new[] { "tap", "type", "pick", "select", "menu", "refresh", "tab" }.Contains(verb))
            {
                return "a dialog is waiting: answer it first (or back)";
            }
            switch (verb)
            {
                case "":
                    return "";
                case "tap" when args.Length == 1:
                    return OnElement(args[0], Tap);
                case "type" when args.Length >= 1:
                    return OnElement(args[0], item => Type(item, rest.Substring(args[0].Length).TrimStart()));
                case "pick" when args.Length == 2 && Number(args[1], out var pick):
                    return OnElement(args[0], item => Pick(item, pick));
                case "select" when args.Length == 2 && Number(args[1], out var row):
                    return OnElement(args[0], item => Select(item, row));
                case "menu" when args.Length == 3 && Number(args[1], out var menuRow):
                    return OnElement(args[0], item => Menu(item, menuRow, args[2]));
                case "refresh" when args.Length == 1:
                    return OnElement(args[0], Refresh);
                case "tab" when args.Length == 1 && Number(args[0], out var tab):
                    return Ui.Invoke(() => Tab(tab));
                case "goto" when args.Length == 1:
                    return Ui.Invoke(() => GoTo(args[0]));
                case "scan" when rest.Length > 0:
                    return Scanner.Scan(rest) ?? "";
                case "camera" when rest.Length > 0:
                    return Ui.Invoke(() => Camera(rest));
                case "answer":
                    return Ui.Invoke(() => Answer(rest));
                case "back" when args.Length == 0:
                    return Ui.Invoke(Back);
                case "wait" when args.Length == 1 && double.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds) && seconds >= 0 && seconds <= 3600:
                    Thread.Sleep(TimeSpan.FromSeconds(seconds));
                    return "";
                case "sleep" when args.Length == 0:
                    Console.Out.Flush();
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

        string OnElement(string number, Func<Item, string> action) => Ui.Invoke(() =>
        {
            var items = Walk();
            if (!Number(number, out var n) || n < 1 || n > items.Count)
            {
                return "no element " + number + " on screen";
            }
            return action(items[n - 1]);
        });

        static string Kind(Item item) => "the " + item.Text.Split(' ')[0] + " there";

        static string Tap(Item item)
        {
            if (!(item.Element is IButtonController button))
            {
                return "cannot tap " + Kind(item);
            }
            if (!((VisualElement)item.Element).IsEnabled)
            {
                return "that button is disabled";
            }
            button.SendPressed();
            button.SendReleased();
            button.SendClicked();
            return "";
        }

        static string Type(Item item, string text)
        {
            if (!(item.Element is InputView input))
            {
                return "cannot type into " + Kind(item);
            }
            if (!input.IsEnabled || input.IsReadOnly)
            {
                return "that field is disabled";
            }
            input.Text = input.MaxLength >= 0 && text.Length > input.MaxLength ? text.Substring(0, input.MaxLength) : text;
            return "";
        }

        static string Pick(Item item, int index)
        {
            if (!(item.Element is Picker picker))
            {
                return "cannot pick from " + Kind(item);
            }
            if (!picker.IsEnabled)
            {
                return "that picker is disabled";
            }
            if (index >= picker.Items.Count)
            {
                return "the picker has no item " + index;
            }
            picker.SelectedIndex = index;
            return "";
        }

        static string Select(Item item, int index)
        {
            if (item.Rows == null)
            {
                return "cannot select in " + Kind(item);
            }
            if (index >= item.Rows.Count)
            {
                return "the list has no row " + index;
            }
            if (!((VisualElement)item.Element).IsEnabled)
            {
                return "that list is disabled";
            }
            var row = item.Rows[index];
            switch (item.Element)
            {
                case ListView list:
                    list.NotifyRowTapped(index, (Cell)row.Content);
                    return "";
                case SelectableItemsView view when view.SelectionMode == SelectionMode.Single:
                    view.SelectedItem = row.Data;
                    return "";
                case SelectableItemsView view when view.SelectionMode == SelectionMode.Multiple:
                    var selected = view.SelectedItems.ToList();
                    if (!selected.Remove(row.Data))
                    {
                        selected.Add(row.Data);
                    }
                    view.SelectedItems = selected;
                    return "";
                default:
                    return "that list does not select";
            }
        }

        static string Menu(Item item, int index, string text)
        {
            if (!(item.Element is ListView) || index >= (item.Rows?.Count ?? 0))
            {
                return "no row " + index + " with a menu there";
            }
            var menu = ((Cell)item.Rows[index].Content).ContextActions.FirstOrDefault(m => string.Equals(m.Text, text, StringComparison.OrdinalIgnoreCase));
            if (menu == null)
            {
                return "row " + index + " has no action " + Q(text);
            }
            ((IMenuItemController)menu).Activate();
            return "";
        }

        static string Refresh(Item item)
        {
            var element = item.Element;
            while (element != null && !(element is RefreshView))
            {
                element = element.Parent;
            }
            if (element is RefreshView refresh)
            {
                if (!refresh.IsEnabled)
                {
                    return "that refresh is disabled";
                }
                refresh.IsRefreshing = true;
                return "";
            }
            if (item.Element is ListView { IsPullToRefreshEnabled: true } list)
            {
                list.BeginRefresh();
                return "";
            }
            return "cannot refresh " + Kind(item);
        }

        string Tab(int index)
        {
            var tabs = Tabs(Chain());
            if (tabs == null)
            {
                return "no tabs on screen";
            }
            if (index >= tabs.Value.Titles.Count)
            {
                return "there is no tab " + index;
            }
            tabs.Value.Go(index);
            return "";
        }

        string GoTo(string route)
        {
            if (Shell.Current == null)
            {
                return "the main page is not a Shell";
            }
            Shell.Current.GoToAsync(route).ContinueWith(t => OnCrash(t.Exception.InnerException), TaskContinuationOptions.OnlyOnFaulted);
            return "";
        }

        string Camera(string code)
        {
            var camera = Walk().Select(i => i.Element).OfType<ZXingScannerView>().FirstOrDefault();
            if (camera == null)
            {
                return "no camera on screen";
            }
            if (!camera.IsScanning || !camera.IsAnalyzing)
            {
                return "the camera is not scanning";
            }
            camera.RaiseScanResult(new ZXing.Result(code, null, null, ZXing.BarcodeFormat.QR_CODE));
            return "";
        }

        string Answer(string text)
        {
            object dialog;
            lock (dialogs)
            {
                dialog = dialogs.LastOrDefault();
            }
            bool Is(string button) => button != null && string.Equals(button, text, StringComparison.OrdinalIgnoreCase);
            switch (dialog)
            {
                case null:
                    return "no dialog waiting";
                case AlertArguments alert when text.Length == 0 || Is(alert.Cancel) || Is(alert.Accept):
                    Close(dialog, () => alert.SetResult(text.Length > 0 && Is(alert.Accept)));
                    return "";
                case PromptArguments prompt:
                    Close(dialog, () => prompt.SetResult(text.Length == 0 ? null : text));
                    return "";
                case ActionSheetArguments sheet when text.Length == 0:
                    Close(dialog, () => sheet.SetResult(sheet.Cancel));
                    return "";
                case ActionSheetArguments sheet when (sheet.Buttons ?? Enumerable.Empty<string>()).Append(sheet.Cancel).Append(sheet.Destruction).FirstOrDefault(Is) is string button:
                    Close(dialog, () => sheet.SetResult(button));
                    return "";
                default:
                    return "the dialog has no button " + Q(text);
            }
        }

        void Close(object dialog, Action answer)
        {
            lock (dialogs)
            {
                dialogs.Remove(dialog);
            }
            answer();
        }

        string Back()
        {
            if (Dialog != null)
            {
                return Answer("");
            }
            var main = App.MainPage;
            var modal = main.Navigation.ModalStack.LastOrDefault();
            if ((modal ?? main).SendBackButtonPressed())
            {
                return "";
            }
            if (modal != null)
            {
                main.Navigation.PopModalAsync();
                return "";
            }
            if (main is NavigationPage navigation && navigation.Navigation.NavigationStack.Count > 1)
            {
                navigation.PopAsync();
                return "";
            }
            return "nothing to go back to (the app would go to the background)";
        }
    }
}
