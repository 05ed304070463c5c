/*
 * Drives the whole desktop interface from a single WPF window. The constructor first merges the
 * style dictionary and loads the layout from embedded XAML, then binds the observable collections
 * to their named lists. It next wires each panel's handlers, subscribes to the events of C and
 * C.Engine, and starts the timers. Every callback from C is posted to the window's dispatcher with
 * BeginInvoke, so the fields and controls here are touched only on the UI thread. Rendering is
 * pull-based: RenderAll rereads current state and redraws the status, the home panel and whichever
 * panel is open. Hiding or minimizing stops the animations and trims memory, and ShowWindow or
 * Wake starts them again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;

namespace BrasaVel
{
    /// <summary>
    /// Окно программы. Весь интерфейс живёт в одном WPF-окне и меняет вид
    /// переключением панелей.
    /// </summary>
    public class Shell
    {
        /// <summary>
        /// The window parsed from the embedded Main.xaml. Every named control is looked up in it
        /// through F, so a renamed element in the XAML fails only at the moment its lookup runs.
        /// </summary>
        public readonly Window W;
        private readonly Controller C;
        /// <summary>
        /// Taken from W after it is loaded, so it is the dispatcher that owns every control here.
        /// All handlers for events from C and C.Engine post their work through it.
        /// </summary>
        private readonly Dispatcher D;

        /// <summary>
        /// The order of steps matters here. The styles must be merged before Main.xaml is parsed.
        /// The collections must be bound before the Wire methods run, and the subscriptions to C
        /// come after wiring, so the first callback finds every handler in place. RenderAll at the
        /// end makes the window open showing the current state.
        /// </summary>
        public Shell(Controller c)
        {
            C = c;
            // Стили подключаются до загрузки окна, которое на них ссылается.
            Application.Current.Resources.MergedDictionaries.Add(
                (ResourceDictionary)LoadXaml("Styles.xaml"));
            W = (Window)LoadXaml("Main.xaml");
            D = W.Dispatcher;
            // Ширина карточки сервера; пересчитывается по ширине списка.
            W.Resources["SrvWidth"] = 340.0;
            // LoadImage returns null for a missing file, so an absent asset leaves the icon or
            // image empty instead of throwing during startup.
            W.Icon = LoadImage(System.IO.Path.Combine(App.AssetsDir, "icon.ico"));

            F<Image>("LogoImage").Source = LoadImage(System.IO.Path.Combine(App.AssetsDir, "logo-64.png"));
            // One frozen bitmap is shared by three Image controls and by the shine mask. Freezing
            // it in LoadImage is what allows the same instance to be used by several elements.
            var mark = LoadImage(System.IO.Path.Combine(App.AssetsDir, "mark.png"));
            F<Image>("CoreMark").Source = mark;
            F<Image>("NavMark").Source = mark;
            F<Image>("EmptyMark").Source = mark;
            F<Image>("CoreMarkInk").Source = LoadImage(System.IO.Path.Combine(App.AssetsDir, "mark-ink.png"));

            { // блик через маску формы: узкая белая полоса проезжает по знаку
                var sh = F<Rectangle>("CoreShine");
                // A horizontal band: transparent at 30% and 70% of the width, with alpha 200 white
                // at the centre. The relative transform starts at X = -1, one full width to the
                // left, so the band stays off the shape until StartRings animates X from -1 to 1.
                shineBrush = new LinearGradientBrush
                {
                    StartPoint = new Point(0, .5), EndPoint = new Point(1, .5),
                    RelativeTransform = new TranslateTransform(-1, 0),
                };
                shineBrush.GradientStops.Add(new GradientStop(Color.FromArgb(0, 255, 255, 255), .30));
                shineBrush.GradientStops.Add(new GradientStop(Color.FromArgb(200, 255, 255, 255), .50));
                shineBrush.GradientStops.Add(new GradientStop(Color.FromArgb(0, 255, 255, 255), .70));
                sh.Fill = shineBrush;
                // The mask clips the shine to the opaque pixels of the mark. Without the mark
                // image no mask is set, and the rectangle shows its fill over its whole area.
                if (mark != null)
                    sh.OpacityMask = new ImageBrush(mark) { Stretch = Stretch.Uniform };
            }

            // Bindings are made once. Later renders only clear and refill these collections, so
            // the controls never need their ItemsSource set again.
            F<ItemsControl>("Groups").ItemsSource = groups;
            F<ItemsControl>("RaceList").ItemsSource = race;
            F<ListBox>("FeedList").ItemsSource = feed;
            F<ListBox>("AppList").ItemsSource = apps;
            F<ItemsControl>("Checks").ItemsSource = checks;
            F<ListBox>("PaletteList").ItemsSource = palette;

            // Each Wire method finds its controls by name and attaches handlers. StartRings runs
            // after them because it reads the engine status and the racing flag to pick the ring
            // speeds.
            WireWindow();
            WireHome();
            WireServers();
            WireApps();
            WireFeed();
            WireDoctor();
            WireSettings();
            WirePalette();
            StartRings();

            // Each Changed event queues its own RenderAll on the dispatcher, so a burst of changes
            // produces a burst of full renders rather than one merged render.
            C.Changed += () => D.BeginInvoke(new Action(RenderAll));
            C.Toast += (t, k) => D.BeginInvoke(new Action(() => Toast(t, k)));
            // Updates the cards for the pinged server in place through byId, without rebuilding
            // the server list.
            C.Pinged += (s, ms, kind) => D.BeginInvoke(new Action(() => OnPing(s.Id, ms)));
            // Marks as busy only the group whose id matches and clears the flag on all the others,
            // so at most one group shows the busy state. An unknown id clears them all.
            C.SubBusy += id => D.BeginInvoke(new Action(() =>
            {
                foreach (var g in groups) g.Busy = g.Id == id;
            }));
            // The async lambda runs as an async void Action on the dispatcher. The try-catch keeps
            // a failed quiet ping from escaping as an unhandled exception there.
            C.SubRefreshed += sub => D.BeginInvoke(new Action(async () =>
            {
                // После обновления подписки тихо пингуем её серверы.
                try { await RunPing(sub.Id, true); } catch { }
            }));
            // Only the number of lanes is kept, for the "done / total" counter of the race panel.
            C.RaceStarted += lanes => D.BeginInvoke(new Action(() => RaceStart(lanes.Count)));
            C.RaceLane += (s, ms, at) => D.BeginInvoke(new Action(() => RaceLane(s, ms, at)));
            C.RaceWinner += (s, ms, at) => D.BeginInvoke(new Action(() => RaceWin(s, ms, at)));
            C.Engine.TrafficTick += t => D.BeginInvoke(new Action(() => OnTraffic(t)));
            C.Engine.FlowsTick += flows => D.BeginInvoke(new Action(() => OnFlows(flows)));
            C.Engine.LogAdded += l => D.BeginInvoke(new Action(() => OnLog(l)));
            // Stage text replaces the subtitle under the core button only while the engine is
            // starting. In every other state RenderStatus owns that text.
            C.Engine.Stage += t => D.BeginInvoke(new Action(() =>
            {
                if (C.Engine.Status == "starting") F<TextBlock>("CoreSub").Text = t;
            }));
            // This is a callback that returns a value, not an event. D.Invoke blocks the calling
            // thread until the user answers, then returns the answer as a string. Yes maps to
            // "retry", No maps to "proxy", and Cancel or closing the box maps to "cancel".
            C.ConfirmOtherVpn = names => D.Invoke(new Func<string>(() =>
                MessageBox.Show(W,
                    "Сейчас работает другой VPN со своим туннелем: " + string.Join(", ", names) + "." +
                    Environment.NewLine + Environment.NewLine +
                    "Два туннеля на одном компьютере не работают вместе: трафик уйдёт в чужой, и YouTube с Telegram не откроются. " +
                    "Закройте его (например, Happ: значок в трее → «Выход»)." +
                    Environment.NewLine + Environment.NewLine +
                    "«Да» — я закрыл, подключить через TUN" + Environment.NewLine +
                    "«Нет» — подключить CALVOTOR app через системный прокси" + Environment.NewLine +
                    "«Отмена» — не подключать",
                    "CALVOTOR app — мешает другой VPN",
                    MessageBoxButton.YesNoCancel, MessageBoxImage.Warning) switch
                    {
                        MessageBoxResult.No => "proxy",
                        MessageBoxResult.Yes => "retry",
                        _ => "cancel",
                    }));

            // Losing focus schedules a collection and working-set trim two seconds later.
            W.Deactivated += (s, e) => Trim(2000);

            // Несколько таймеров вместо одного: частоты несовместимы.
            var t10 = new DispatcherTimer { Interval = TimeSpan.FromMinutes(10) };
            // Every ten minutes AutoPing pings quietly. It skips the run when no servers exist or
            // a manual ping is already in progress.
            t10.Tick += async (s, e) => await AutoPing();
            t10.Start();

            var t15 = new DispatcherTimer { Interval = TimeSpan.FromMinutes(15) };
            t15.Tick += async (s, e) =>
            {
                // The periodic refresh runs only when the refresh setting is on and at least one
                // subscription exists. Failures are swallowed because nobody asked for this
                // refresh.
                if (C.S.RefreshOnStart && C.Data.Subs.Count > 0)
                    try { await C.RefreshAll(); } catch { }
            };
            t15.Start();

            // Спарклайн рисуется через CompositionTarget.Rendering — на каждом кадре окна.
            CompositionTarget.Rendering += (s, e) => DrawSpark();

            // Раз в полминуты отдаём системе неиспользуемые страницы памяти.
            var tTrim = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            // The timer only schedules the work. Trim(0) runs the collection on a thread-pool
            // continuation, so the UI thread is not held by it.
            tTrim.Tick += (s, e) => Trim(0);
            tTrim.Start();
            // After the first frame is shown, the memory left over from startup is released three
            // seconds later.
            W.ContentRendered += (s, e) => Trim(3000);

            // While the engine is on, the elapsed connection time is redrawn once per second.
            // RenderStatus puts a dash in the field for every other state.
            secTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            secTimer.Tick += (s, e) =>
            {
                if (C.Engine.Status == "on")
                    F<TextBlock>("MTime").Text = Elapsed(DateTime.Now - C.Engine.Since);
            };
            secTimer.Start();

            RenderAll();
        }

        /// <summary>
        /// Windows API from psapi that removes as many pages as possible from the given process's
        /// working set. Its boolean result is not checked.
        /// </summary>
        [DllImport("psapi.dll")] static extern bool EmptyWorkingSet(IntPtr h);

        /// <summary>
        /// Returns a frozen bitmap, or null when the file is missing. OnLoad makes EndInit decode
        /// the whole image at once, so no file handle stays open. Freeze makes the bitmap immutable
        /// and shareable across elements and threads.
        /// </summary>
        static ImageSource LoadImage(string file)
        {
            if (!File.Exists(file)) return null;
            var b = new BitmapImage();
            b.BeginInit();
            b.CacheOption = BitmapCacheOption.OnLoad; // не держим открытым файл и декодер
            b.UriSource = new Uri(file);
            b.EndInit();
            b.Freeze();
            return b;
        }

        /// <summary>
        /// Formats as H:MM:SS from one hour up and as M:SS below that. For example, 1 h 5 min 7 s
        /// gives 1:05:07 and 4 min 9 s gives 4:09. Hours come from TotalHours, so 26 hours shows as
        /// 26:00:00 rather than wrapping to days.
        /// </summary>
        static string Elapsed(TimeSpan t) => t.TotalHours >= 1
            ? (int)t.TotalHours + ":" + t.Minutes.ToString("00") + ":" + t.Seconds.ToString("00")
            : t.Minutes + ":" + t.Seconds.ToString("00");

        /// <summary>
        /// Parses a XAML file embedded in the assembly under the "BrasaVel.ui." prefix. The name
        /// must match an embedded resource exactly, including case and extension.
        /// </summary>
        static object LoadXaml(string name)
        {
            using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("BrasaVel.ui." + name);
            return XamlReader.Load(s);
        }

        /// <summary>
        /// Looks up a named element in the window's namescope and casts it. A name of the wrong
        /// type throws InvalidCastException, and an unknown name gives null.
        /// </summary>
        T F<T>(string name) where T : class => (T)W.FindName(name);

        /// <summary>
        /// Key of the panel on screen. RenderAll, DrawSpark, OnTraffic, OnKey and OnLog check it to
        /// skip work for panels that are not shown.
        /// </summary>
        string view = "home";

        readonly ObservableCollection<GroupVm> groups = new();
        /// <summary>
        /// Maps a server id to the cards showing it. It holds a list because Make adds every card
        /// it builds under its id. RenderServers rebuilds the map, and the ping callbacks use it to
        /// update cards without a rebuild.
        /// </summary>
        readonly Dictionary<string, List<ServerVm>> byId = new();
        readonly ObservableCollection<RaceVm> race = new();
        readonly ObservableCollection<FlowVm> feed = new();
        /// <summary>
        /// Unfiltered store of the newest 600 flows, kept so the feed can be rebuilt when the
        /// filter changes. The visible feed holds at most 300.
        /// </summary>
        readonly List<Flow> allFlows = new();
        readonly ObservableCollection<AppVm> apps = new();
        /// <summary>
        /// Full result of the last app scan, including apps that have rules but are not running.
        /// apps holds only the subset that matches the search.
        /// </summary>
        List<AppVm> allApps = new();
        readonly ObservableCollection<CheckVm> checks = new();
        readonly ObservableCollection<PaletteVm> palette = new();
        List<PaletteVm> paletteAll = new();
        /// <summary>
        /// Ring buffers of the last 90 smoothed traffic samples, oldest first. OnTraffic shifts
        /// each one left and writes the newest value into the last slot.
        /// </summary>
        readonly double[] histDown = new double[90], histUp = new double[90];
        readonly StringBuilder logText = new();
        /// <summary>
        /// Time of the last app scan. LoadApps reuses allApps for 30 seconds after it unless asked
        /// to force a rescan.
        /// </summary>
        DateTime appsAt = DateTime.MinValue;
        int paletteSel;
        /// <summary>
        /// Observatory snapshot from the last traffic tick. RenderRadar lists its entries for a
        /// balanced profile.
        /// </summary>
        Dictionary<string, object> lastObs;
        long totalVpn;
        string feedFilter = "all";
        bool feedPaused;
        /// <summary>
        /// Running totals of VPN and direct flows since startup. They keep counting while the feed
        /// is paused.
        /// </summary>
        int cntVpn, cntDirect;
        /// <summary>
        /// Number of lines held in logText. OnLog trims the text once this passes 400.
        /// </summary>
        int logLines;
        readonly DispatcherTimer secTimer;

        public Action QuitRequested = () => { };
        /// <summary>
        /// Both hooks start as empty delegates, so they can be called without a null check. Hidden
        /// is called each time the window goes to the tray.
        /// </summary>
        public Action Hidden = () => { };

        /// <summary>
        /// sparkClock drives the pulse of the spark head. shownMax is the vertical scale, eased
        /// toward its target on each frame. gridFor records the canvas size the grid was built for.
        /// </summary>
        readonly Stopwatch sparkClock = Stopwatch.StartNew();
        double shownMax = 5, gridFor = -1;
        /// <summary>
        /// Set once a still, disconnected frame has been drawn, so later identical frames can
        /// return early.
        /// </summary>
        bool sparkDrawnIdle;

        void WireWindow()
        {
            F<Button>("MinBtn").Click += (s, e) => W.WindowState = WindowState.Minimized;
            F<Button>("MaxBtn").Click += (s, e) => W.WindowState = W.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            F<Button>("CloseBtn").Click += (s, e) => HideToTray();
            W.StateChanged += (s, e) =>
            {
                // The root gets a 7-pixel margin only while maximized. Minimizing stops animations
                // and trims memory, and any other state restarts them through Wake.
                F<Grid>("Root").Margin = W.WindowState == WindowState.Maximized ? new Thickness(7) : new Thickness(0);
                if (W.WindowState == WindowState.Minimized) Sleep(); else Wake();
            };
            // Closing the window by any means other than a real quit only hides it to the tray.
            // The close goes through only when App.Quitting is set.
            W.Closing += (s, e) =>
            {
                if (!App.Quitting)
                {
                    e.Cancel = true;
                    HideToTray();
                }
            };
            // The Tag of each nav button holds its view key, for example "servers". Checking a
            // button calls Show with that key.
            foreach (var name in new[] { "NavHome", "NavServers", "NavApps", "NavFeed", "NavDoctor", "NavSettings" })
            {
                var rb = F<RadioButton>(name);
                rb.Checked += (s, e) => Show((string)rb.Tag);
            }
            W.PreviewKeyDown += OnKey;
        }

        /// <summary>
        /// The window is hidden, not closed, so its state and bindings survive until it is shown
        /// again.
        /// </summary>
        void HideToTray()
        {
            W.Hide();
            Sleep();
            Hidden();
        }

        /// <summary>
        /// Stops every animation, then trims after 400 ms so the freed animation clocks can be
        /// collected in the same pass.
        /// </summary>
        void Sleep()
        {
            StopRings();
            Trim(400);
        }

        /// <summary>Через заданную задержку собирает мусор и отдаёт системе рабочий набор процесса.</summary>
        public static void Trim(int delayMs) => Task.Delay(delayMs).ContinueWith(_ =>
        {
            // A non-blocking, optimized generation-2 collection, followed by emptying the working
            // set. It runs on a thread-pool continuation and touches no controls.
            GC.Collect(2, GCCollectionMode.Optimized, false);
            using var p = Process.GetCurrentProcess();
            EmptyWorkingSet(p.Handle);
        });

        /// <summary>
        /// Restarts the animations and rereads all state, since OnTraffic skipped label updates
        /// while the window was hidden or minimized. Clearing shownStatus lets RenderStatus restart
        /// the pulse and halo that StopRings cleared.
        /// </summary>
        public void Wake()
        {
            StartRings();
            shownStatus = null;
            RenderAll();
        }

        /// <summary>
        /// Wake is called directly because showing a hidden window that was already in Normal state
        /// raises no StateChanged.
        /// </summary>
        public void ShowWindow()
        {
            if (!W.IsVisible) W.Show();
            if (W.WindowState == WindowState.Minimized) W.WindowState = WindowState.Normal;
            W.Activate();
            Wake();
        }

        /// <summary>
        /// Switches the visible panel, syncs the nav radio button and refreshes the new panel's
        /// data. Setting IsChecked raises Checked, which calls Show once more with the same key. On
        /// that second pass the button is already checked, so the recursion stops there.
        /// </summary>
        void Show(string v)
        {
            view = v;
            var panels = new Dictionary<string, string>
            {
                { "home", "ViewHome" }, { "servers", "ViewServers" }, { "apps", "ViewApps" },
                { "feed", "ViewFeed" }, { "doctor", "ViewDoctor" }, { "settings", "ViewSettings" },
            };
            foreach (var kv in panels)
                F<FrameworkElement>(kv.Value).Visibility = kv.Key == v ? Visibility.Visible : Visibility.Collapsed;
            // The button name is built from the key: "doctor" becomes "NavDoctor". Every view key
            // therefore needs a matching Nav button.
            var rb = F<RadioButton>("Nav" + char.ToUpper(v[0]) + v.Substring(1));
            if (rb.IsChecked != true) rb.IsChecked = true;
            if (v == "servers") RenderServers();
            if (v == "apps") LoadApps(false);
            if (v == "feed") RenderRules();
            if (v == "settings") { RenderSettings(); var box = F<TextBox>("LogsBox"); box.Text = logText.ToString(); box.ScrollToEnd(); }
        }

        public void GoTo(string v) => Show(v);

        /// <summary>
        /// Window-wide shortcuts are handled in the preview phase, so they run before focused
        /// controls see the key. Ctrl+K opens the palette everywhere. Ctrl+V and Space act only
        /// when no text box has focus, so typing and pasting into fields keep working.
        /// </summary>
        void OnKey(object s, KeyEventArgs e)
        {
            bool inText = Keyboard.FocusedElement is TextBox;
            if (e.Key == Key.K && Keyboard.Modifiers == ModifierKeys.Control)
            {
                OpenPalette();
                e.Handled = true;
                return;
            }
            // Escape is not marked handled, so the focused control still receives it after the
            // overlays close.
            if (e.Key == Key.Escape)
            {
                ClosePalette();
                F<Grid>("AddModal").Visibility = Visibility.Collapsed;
                F<Grid>("AdminModal").Visibility = Visibility.Collapsed;
                // Окно обновления закрывается по Escape, только если его можно отложить.
                if (F<Grid>("UpdateModal").Visibility == Visibility.Visible
                    && F<Button>("UpdLater").Visibility == Visibility.Visible) CloseUpdate();
                return;
            }
            if (!inText && e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control)
            {
                e.Handled = true;
                PasteClipboard();
                return;
            }
            // Space toggles the connection only on the home panel. Elsewhere it goes to the
            // focused control.
            if (!inText && e.Key == Key.Space && view == "home")
            {
                e.Handled = true;
                Toggle();
            }
        }

        // =====================================================================
        // Уведомления
        // =====================================================================

        public void Toast(string text, string kind = "")
        {
            // kind picks the accent colour: "ok" is green, "warn" is gold, "bad" is red, and
            // anything else, including empty, is cyan.
            var color = kind == "ok" ? Ui.Green : kind == "warn" ? Ui.Gold : kind == "bad" ? Ui.Red : Ui.Cyan;
            var card = new Border
            {
                Background = (Brush)new BrushConverter().ConvertFromString("#F20D1526"),
                BorderBrush = color,
                BorderThickness = new Thickness(3, 0, 0, 0),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 8, 0, 0),
                Child = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Foreground = Ui.Soft, FontSize = 12.5 },
            };
            // The stack keeps at most four cards. The oldest card, at index 0, goes first.
            var host = F<StackPanel>("Toasts");
            host.Children.Add(card);
            while (host.Children.Count > 4) host.Children.RemoveAt(0);

            card.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)));
            // Each card owns its own timer. After 5.5 seconds it fades out over 350 ms and removes
            // itself. Removing a card that the limit above already dropped does nothing.
            var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5.5) };
            t.Tick += (s, e) =>
            {
                t.Stop();
                var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(350));
                fade.Completed += (a, z) => host.Children.Remove(card);
                card.BeginAnimation(UIElement.OpacityProperty, fade);
            };
            t.Start();
        }

        /// <summary>
        /// Shared error path for actions run through Do. A NeedAdminException opens the admin
        /// prompt. A TUN start failure offers proxy mode instead. Anything else becomes a red toast
        /// with the exception message.
        /// </summary>
        void HandleError(Exception e)
        {
            if (e is NeedAdminException)
            {
                F<Grid>("AdminModal").Visibility = Visibility.Visible;
                return;
            }
            // Туннель не поднялся — предлагаем подключиться через системный прокси.
            if (C.S.Mode == "tun" && e.Message.StartsWith("туннель не поднялся"))
            {
                // Matching is done on the start of the message text, so this branch depends on the
                // exact wording of that error. Only on Yes is the mode switched to proxy and a
                // connection started, with failures routed back through Do.
                if (MessageBox.Show(W,
                        e.Message + "." + Environment.NewLine + Environment.NewLine +
                        "Подключиться сейчас через системный прокси? Браузеры и большинство программ заработают сразу.",
                        "CALVOTOR app", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                    _ = Do(async () => { await C.SetSettings(x => x.Mode = "proxy", false); await C.Connect(); });
                return;
            }
            Toast(e.Message, "bad");
        }

        /// <summary>
        /// Runs an async action and hands any exception to HandleError, so handlers can await it
        /// without their own try-catch.
        /// </summary>
        async Task Do(Func<Task> act)
        {
            try { await act(); }
            catch (Exception e) { HandleError(e); }
        }

        // Открываем только http(s) и tg-ссылки, чтобы произвольная строка не
        // запускала программы.
        public static bool OpenExternal(string url)
        {
            // Only strings starting with http:, https: or tg: pass, in any letter case. A null URL
            // is tested as empty, which fails.
            if (!Regex.IsMatch(url ?? "", @"^(https?|tg):", RegexOptions.IgnoreCase))
                return false;
            // The URL is passed to explorer.exe inside double quotes, so a quote in the URL would
            // end that argument early. Such URLs are refused.
            if (url.IndexOf('"') >= 0) return false;
            try
            {
                // explorer.exe opens the URL with its registered handler. Any failure to start the
                // process returns false instead of throwing.
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + url + "\"") { UseShellExecute = false });
                return true;
            }
            catch { return false; }
        }

        // =====================================================================
        // Кольца ядра
        // =====================================================================

        readonly List<(RotateTransform r, double speed, bool cw)> rings = new();
        DoubleAnimation shineAnim;
        /// <summary>
        /// Created in the constructor. StartRings animates the X offset of its relative transform
        /// to sweep the band across the mark.
        /// </summary>
        LinearGradientBrush shineBrush;

        /// <summary>
        /// Fills the ring list on the first call, with each entry giving a base period in seconds
        /// and a direction. Calling BeginAnimation replaces any earlier animation on the same
        /// property, so calling this again after a status change applies the new speeds without
        /// stacking clocks.
        /// </summary>
        void StartRings()
        {
            if (rings.Count == 0)
            {
                // Each ring's RenderTransform must be a RotateTransform in the XAML. Otherwise the
                // entry holds null and BeginAnimation throws below.
                rings.Add((F<Ellipse>("Ring1").RenderTransform as RotateTransform, 60, false));
                rings.Add((F<Ellipse>("Ring2").RenderTransform as RotateTransform, 26, true));
                rings.Add((F<Ellipse>("Ring3").RenderTransform as RotateTransform, 90, false));
                rings.Add((F<Ellipse>("Ring4").RenderTransform as RotateTransform, 1.1, false));
            }
            // While connecting or racing, ring 2 turns once per 3 s instead of 26 s. While
            // connected, ring 1 turns once per 30 s instead of 60 s.
            bool at = C.Engine.Status == "starting" || racing;
            for (int i = 0; i < rings.Count; i++)
            {
                var (r, sp, cw) = rings[i];
                if (at && i == 1) sp = 3;
                if (C.Engine.Status == "on" && i == 0) sp = 30;
                // Clockwise entries animate the angle from 360 down to 0 and the rest from 0 up to
                // 360, each repeating forever.
                r.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(cw ? 360 : 0, cw ? 0 : 360, TimeSpan.FromSeconds(sp)) { RepeatBehavior = RepeatBehavior.Forever });
            }
            if (shineBrush != null)
            {
                // Блик проезжает за 1,2 с и ждёт до конца четырёхсекундного цикла.
                var a = new DoubleAnimationUsingKeyFrames { RepeatBehavior = RepeatBehavior.Forever, Duration = TimeSpan.FromSeconds(4) };
                // Key frames: X is -1 at the start, eases to 1 by 1.2 s and holds at 1 until 4 s.
                // The repeat then jumps back to -1, off the left edge, where the jump cannot be
                // seen.
                a.KeyFrames.Add(new LinearDoubleKeyFrame(-1, KeyTime.FromTimeSpan(TimeSpan.Zero)));
                a.KeyFrames.Add(new EasingDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(1.2)), new SineEase()));
                a.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(4))));
                shineBrush.RelativeTransform.BeginAnimation(TranslateTransform.XProperty, a);
            }
        }

        /// <summary>
        /// Passing null removes each animation clock, so the properties fall back to their base
        /// values and stop costing frame time while hidden.
        /// </summary>
        void StopRings()
        {
            foreach (var (r, _, _) in rings)
                r.BeginAnimation(RotateTransform.AngleProperty, null);
            if (shineBrush != null) shineBrush.RelativeTransform.BeginAnimation(TranslateTransform.XProperty, null);
            F<ScaleTransform>("CoreScale").BeginAnimation(ScaleTransform.ScaleXProperty, null);
            F<ScaleTransform>("CoreScale").BeginAnimation(ScaleTransform.ScaleYProperty, null);
            F<Ellipse>("Halo").BeginAnimation(UIElement.OpacityProperty, null);
        }

        // =====================================================================
        // Главная: статус
        // =====================================================================

        string shownStatus;

        void RenderStatus()
        {
            string st = C.Engine.Status;
            var sel = C.Store.Find(C.Data.Selected);
            // The rest of the split name is the country text. It is empty when no server is selected.
            string country = sel == null ? "" : Ui.SplitFlag(sel.Name).rest;

            F<Ellipse>("TitleDot").Fill = st == "on" ? Ui.Green : (st == "starting" || st == "stopping") ? Ui.Cyan : (Brush)new BrushConverter().ConvertFromString("#3A465C");
            F<TextBlock>("TitleStatus").Text = st switch
            {
                "on" => country + " · " + (C.Engine.Mode == "tun" ? "TUN" : "прокси"),
                "starting" => "подключаю…",
                "stopping" => "отключаю…",
                _ => "не подключено",
            };
            F<TextBlock>("TitleStatus").Foreground = st == "on" ? Ui.Soft : Ui.Muted;

            F<TextBlock>("CoreLabel").Text = st switch { "on" => "Защищено", "starting" => "Подключаю…", "stopping" => "Отключаю…", _ => "Подключить" };
            // When connected, shows the country and server label. When off after an error, shows
            // the last error with a warning sign in gold. Otherwise shows the shortcut hint.
            F<TextBlock>("CoreSub").Text = st == "on" && sel != null ? country + " · " + sel.Label
                : st == "off" && C.LastError != "" ? "⚠ " + C.LastError
                : "пробел или Ctrl+Alt+V";
            F<TextBlock>("CoreSub").Foreground = st == "off" && C.LastError != "" ? Ui.Gold : Ui.Muted;

            // The texts above are refreshed on every call, but the animations below run only when
            // the status string changes. EndRace clears shownStatus to force them to run again.
            if (shownStatus == st) return;
            shownStatus = st;

            // Анимации меняем только при смене состояния: дерганье при каждом
            // перерисовывании даёт ненужную нагрузку на графический процессор.
            var nuc = F<Ellipse>("NucleusDim");
            var halo = F<Ellipse>("Halo");
            var scale = F<ScaleTransform>("CoreScale");
            var ring4 = F<Ellipse>("Ring4");
            var dur = TimeSpan.FromMilliseconds(600);

            // The dim nucleus is hidden when connected, partly visible at 0.35 while starting, and
            // fully visible otherwise. The plain and ink marks cross-fade the same way over 600
            // ms.
            nuc.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(st == "on" ? 0 : st == "starting" ? .35 : 1, dur));
            ring4.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(st == "starting" || st == "stopping" ? 1 : 0, TimeSpan.FromMilliseconds(300)));
            F<Image>("CoreMarkInk").BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(st == "on" ? 1 : 0, dur));
            F<Image>("CoreMark").BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(st == "on" ? 0 : 1, dur));

            if (st == "on" && W.IsVisible)
            {
                // The core breathes between 97.5% and 102% scale over 2.6 s each way, and the halo
                // swings between 0.7 and 1 opacity in step with it.
                var pulseAnim = new DoubleAnimation(0.975, 1.02, TimeSpan.FromSeconds(2.6)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase() };
                scale.BeginAnimation(ScaleTransform.ScaleXProperty, pulseAnim);
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, pulseAnim);
                halo.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(.7, 1, TimeSpan.FromSeconds(2.6)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
            }
            else
            {
                scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                // Without the pulse, the halo settles at 0.6 while starting and at 0.22 in any
                // other state.
                halo.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(st == "starting" ? .6 : .22, dur));
            }
            if (W.IsVisible) StartRings(); // кольца крутятся и когда ядро выключено — ждут подключения
            // Arrows run along the wire only while connected. Any other status clears them.
            SetWire(st == "on");

            // Resets the metrics whenever the engine is not on. OnTraffic overwrites them while it
            // is.
            if (st != "on")
            {
                F<TextBlock>("MTime").Text = "—";
                F<TextBlock>("MDown").Text = "0";
                F<TextBlock>("MUp").Text = "0";
            }
            // The tray is told about every status change made here.
            App.UpdateTray();
        }

        /// <summary>
        /// Clears the wire and, when live, adds three arrows that each slide from -18 to the wire
        /// width in 1.3 s, started 0.43 s apart. The width is read once here, so the floor of 40
        /// keeps them moving if layout has not yet given the canvas a width. The overload that
        /// takes a fraction draws the update progress bar instead.
        /// </summary>
        void SetWire(bool live)
        {
            var wire = F<Canvas>("Wire");
            wire.Children.Clear();
            if (!live) return;
            for (int i = 0; i < 3; i++)
            {
                var arrow = new Rectangle { Width = 18, Height = 2, Fill = (Brush)Application.Current.Resources["Grad"] };
                wire.Children.Add(arrow);
                var a = new DoubleAnimation(-18, Math.Max(40, wire.ActualWidth), TimeSpan.FromSeconds(1.3))
                { RepeatBehavior = RepeatBehavior.Forever, BeginTime = TimeSpan.FromSeconds(i * .43) };
                arrow.BeginAnimation(Canvas.LeftProperty, a);
            }
        }

        // =====================================================================
        // Действия
        // =====================================================================

        async Task Toggle()
        {
            // Clicks during a transition are ignored. With nothing selected, the user is sent to
            // the servers panel instead of trying to connect.
            string st = C.Engine.Status;
            if (st == "starting" || st == "stopping") return;
            if (st == "off" && C.Data.Selected == null)
            {
                Show("servers");
                Toast("Сначала выберите сервер или добавьте подписку.", "warn");
                return;
            }
            // Do passes any failure from C.Toggle to HandleError, which may open the admin prompt
            // or offer proxy mode.
            await Do(C.Toggle);
        }

        /// <summary>
        /// Lets code outside the window, such as a tray or hotkey handler, use the same checks as
        /// the core button.
        /// </summary>
        public Task ToggleFromOutside() => Toggle();

        void WireHome()
        {
            F<Button>("CoreButton").Click += async (s, e) => await Toggle();
            F<Button>("PickServer").Click += (s, e) => Show("servers");

            F<RadioButton>("ModeTun").Click += async (s, e) => await SetMode("tun");
            F<RadioButton>("ModeProxy").Click += async (s, e) => await SetMode("proxy");
            F<RadioButton>("RouteGlobal").Click += async (s, e) => await Do(() => C.SetSettings(x => x.Route = "global"));
            F<RadioButton>("RouteSmart").Click += async (s, e) => await Do(() => C.SetSettings(x => x.Route = "smart"));

            // The race runs over the subscription of the currently selected server. On failure
            // EndRace hides the race panel, which RaceWin otherwise closes after its delay.
            F<Button>("FastestBtn").Click += async (s, e) =>
            {
                string subId = C.Store.SubIdOf(C.Data.Selected);
                try { await C.Fastest(subId); }
                catch (Exception ex) { HandleError(ex); EndRace(); }
            };

            F<Button>("SupTg").Click += (s, e) => Support("tg");
            F<Button>("SupWeb").Click += (s, e) => Support("web");
            F<Button>("SupSite").Click += (s, e) => Support("site");
            F<Button>("SubRefresh").Click += async (s, e) =>
            {
                var sub = CurrentSub();
                if (sub == null) return;
                try { int n = await C.RefreshSub(sub); Toast("Подписка обновлена: " + n + " " + Ui.Plural(n, "профиль", "профиля", "профилей") + ".", "ok"); }
                catch (Exception ex) { Toast(ex.Message, "bad"); }
            };

            // When ElevateForSetup returns true, this instance quits. When it returns false, the
            // modal closes and the toast says work continues through the system proxy.
            F<Button>("AdminGo").Click += (s, e) =>
            {
                if (Sys.ElevateForSetup()) App.Quit();
                else { F<Grid>("AdminModal").Visibility = Visibility.Collapsed; Toast("Отменено. Работаем через системный прокси — TUN включится, когда разрешите.", "warn"); }
            };
            // Declining admin rights also moves a saved TUN mode back to proxy.
            F<Button>("AdminCancel").Click += async (s, e) =>
            {
                F<Grid>("AdminModal").Visibility = Visibility.Collapsed;
                if (C.S.Mode == "tun") await Do(() => C.SetSettings(x => x.Mode = "proxy"));
            };
        }

        /// <summary>
        /// TUN without admin rights only opens the admin prompt. RenderHome then resets the radio
        /// buttons, undoing the click that had already checked ModeTun.
        /// </summary>
        async Task SetMode(string mode)
        {
            if (mode == "tun" && !C.IsAdmin)
            {
                F<Grid>("AdminModal").Visibility = Visibility.Visible;
                RenderHome();
                return;
            }
            await Do(async () =>
            {
                await C.SetSettings(x => x.Mode = mode);
                Toast(mode == "tun" ? "TUN: весь компьютер идёт через ядро — игры, Telegram, всё."
                    : "Системный прокси: браузеры и программы, которые его слушают.", "ok");
            });
        }

        /// <summary>
        /// Subscription of the selected server. When SubOf gives null, the first subscription is
        /// used, and the result is null only when no subscription exists.
        /// </summary>
        Sub CurrentSub() => C.Store.SubOf(C.Data.Selected) ?? C.Data.Subs.FirstOrDefault();

        void Support(string how)
        {
            var sub = CurrentSub();
            string raw = sub?.Meta?.SupportUrl ?? "";
            var m = Regex.Match(raw, @"(?:domain=|t\.me/)([A-Za-z0-9_]{4,})");
            string username = m.Success ? m.Groups[1].Value : "example_support";
            string site = !string.IsNullOrEmpty(sub?.Meta?.WebPageUrl) ? sub.Meta.WebPageUrl : "https://www.support-site.example";
            if (how == "tg")
            {
                // Есть ли Telegram, проверяем по зарегистрированному протоколу tg:.
                bool hasTg;
                using (var k = Registry.ClassesRoot.OpenSubKey(@"tg\shell\open\command")) hasTg = k != null;
                // If the tg: handler is missing or the launch fails, the same username opens as a
                // web link instead.
                if (hasTg && OpenExternal("tg://resolve?domain=" + username))
                    Toast("Открываю @" + username + " в Telegram…", "ok");
                else
                {
                    Toast("Telegram на компьютере не найден — открываю бота в браузере.", "warn");
                    OpenExternal("https://t.me/" + username);
                }
                return;
            }
            if (how == "web") { OpenExternal("https://t.me/" + username); return; }
            OpenExternal(site);
        }

        string trayMode;

        void RenderHome()
        {
            F<RadioButton>("ModeTun").IsChecked = C.S.Mode == "tun";
            F<RadioButton>("ModeProxy").IsChecked = C.S.Mode != "tun";
            // The tray menu carries the mode checkmarks too.
            if (trayMode != C.S.Mode) { trayMode = C.S.Mode; App.UpdateTray(); }
            F<RadioButton>("RouteGlobal").IsChecked = C.S.Route != "smart";
            F<RadioButton>("RouteSmart").IsChecked = C.S.Route == "smart";
            // У сервера с готовой маршрутизацией «Россия напрямую» уже внутри:
            // переключатель маршрута ничего не делает, поэтому он приглушён.
            var sel = C.Store.Find(C.Data.Selected);
            bool svRouted = sel != null && sel.Kind == "json";
            // Both route buttons drop to half opacity for JSON profiles and stay clickable.
            F<RadioButton>("RouteSmart").Opacity = F<RadioButton>("RouteGlobal").Opacity = svRouted ? .5 : 1;
            F<RadioButton>("RouteSmart").ToolTip = svRouted ? "У JSON-профиля своя маршрутизация — «Россия напрямую» уже внутри него" : null;

            if (sel != null)
            {
                var (flag, label) = Ui.SplitFlag(sel.Name);
                var flagImg = Ui.Flag(flag);
                F<Image>("PickFlag").Source = flagImg;
                F<TextBlock>("PickName").Text = label;
                var sub = C.Store.SubOf(sel.Id);
                F<TextBlock>("PickLabel").Text = sel.Label + (sub != null ? " · " + sub.Name : "");
                // Without a stored ping result, pr stays null, so ms is null and shows as no data.
                C.Data.Pings.TryGetValue(sel.Id, out var pr);
                int? ms = pr?.Ms;
                F<TextBlock>("PickPing").Text = Ui.PingText(ms);
                F<TextBlock>("PickPing").Foreground = Ui.PingColors(ms).Fg;

                F<Image>("RouteFlag").Source = flagImg;
                F<TextBlock>("RouteName").Text = label;
                F<TextBlock>("RouteLabel").Text = sel.Label;
                // A negative delay marks a failed ping and shows as a dash, the same as a missing
                // result.
                F<TextBlock>("MPing").Text = ms == null || ms < 0 ? "—" : ms + " мс";
            }
            else
            {
                F<Image>("PickFlag").Source = null;
                F<TextBlock>("PickName").Text = "Сервер не выбран";
                F<TextBlock>("PickLabel").Text = "добавьте подписку на вкладке «Серверы»";
                F<TextBlock>("PickPing").Text = "—";
                F<Image>("RouteFlag").Source = null;
                F<TextBlock>("RouteName").Text = "—";
                F<TextBlock>("RouteLabel").Text = "";
                F<TextBlock>("MPing").Text = "—";
            }
            F<TextBlock>("RouteMode").Text = C.S.Mode == "tun" ? "TUN · весь компьютер" : "системный прокси";
            // The chip shows a dash when disconnected, "profile" for JSON servers, and otherwise
            // the chosen route.
            F<TextBlock>("RouteChip").Text = C.Engine.Status != "on" ? "—"
                : svRouted ? "профиль"
                : C.S.Route == "smart" ? "умный" : "всё через VPN";

            RenderSubCard(CurrentSub());
            RenderRadar();
        }

        /// <summary>
        /// Hides the card when there is no subscription. Otherwise it shows days left, quota use,
        /// the last update time and any announcement from the subscription metadata, with a missing
        /// Meta treated as empty.
        /// </summary>
        void RenderSubCard(Sub sub)
        {
            var card = F<Border>("SubCard");
            if (sub == null) { card.Visibility = Visibility.Collapsed; return; }
            card.Visibility = Visibility.Visible;
            var m = sub.Meta ?? new SubMeta();
            F<TextBlock>("SubTitle").Text = sub.Name;

            string days; Brush dayColor;
            var lines = new List<string>();
            if (m.Expire > 0)
            {
                // Days are rounded up, so 2.1 days left shows as 3. More than 3650 counts as
                // unlimited and a negative number counts as expired. The colour is red at 3 days
                // or fewer, gold up to 7, and green above that. For example, 0.4 days left gives 1
                // in red.
                int d = (int)Math.Ceiling((DateTimeOffset.FromUnixTimeSeconds(m.Expire) - DateTimeOffset.UtcNow).TotalDays);
                // The date is always written in Russian long form, whatever the system locale is.
                string ds = DateTimeOffset.FromUnixTimeSeconds(m.Expire).LocalDateTime.ToString("d MMMM yyyy", new System.Globalization.CultureInfo("ru-RU"));
                if (d > 3650) { days = "бессрочно"; dayColor = Ui.Green; }
                else if (d < 0) { days = "срок закончился"; dayColor = Ui.Red; lines.Add("закончилась " + ds); }
                else { days = d + " " + Ui.Plural(d, "день", "дня", "дней"); dayColor = d <= 3 ? Ui.Red : d <= 7 ? Ui.Gold : Ui.Green; lines.Add("до " + ds); }
            }
            else { days = sub.Servers.Count + " серв."; dayColor = Ui.Soft; }
            // The traffic line appears only when a quota is reported. Use is upload plus download.
            if (m.Total > 0) lines.Add("трафик " + Ui.Bytes(m.Upload + m.Download) + " из " + Ui.Bytes(m.Total));
            lines.Add("обновлена " + Ui.Ago(sub.UpdatedAt));

            F<TextBlock>("SubDays").Text = days;
            F<TextBlock>("SubDays").Foreground = dayColor;
            F<TextBlock>("SubLine").Text = string.Join(" · ", lines);
            // The announcement box shows only when the subscription carries announcement text.
            F<Border>("SubAnnounceBox").Visibility = string.IsNullOrEmpty(m.Announce) ? Visibility.Collapsed : Visibility.Visible;
            F<TextBlock>("SubAnnounce").Text = m.Announce ?? "";
        }

        // =====================================================================
        // Гонка
        // =====================================================================

        bool racing;
        /// <summary>
        /// raceClock measures time since the race started, and raceTimer shows it every 40 ms.
        /// raceDone counts lanes reported so far out of raceTotal.
        /// </summary>
        Stopwatch raceClock;
        DispatcherTimer raceTimer;
        int raceDone, raceTotal;

        /// <summary>
        /// Resets the list and counter, shows the panel and starts the clock. racing is set before
        /// StartRings, so ring 2 picks up its fast 3-second period.
        /// </summary>
        void RaceStart(int total)
        {
            racing = true;
            race.Clear();
            raceDone = 0;
            raceTotal = total;
            F<Border>("RacePanel").Visibility = Visibility.Visible;
            F<TextBlock>("RaceCount").Text = "0 / " + total;
            raceClock = Stopwatch.StartNew();
            // A timer left from an earlier race is stopped, so two timers never write to the clock
            // at once.
            raceTimer?.Stop();
            raceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
            raceTimer.Tick += (s, e) => F<TextBlock>("RaceClock").Text = raceClock.ElapsedMilliseconds + " мс";
            raceTimer.Start();
            F<Ellipse>("Ring4").BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(200)));
            StartRings();
        }

        /// <summary>
        /// Every lane counts toward progress and updates its server cards, but only the first eight
        /// successful lanes get a row. Bar width is 120 - ms/5 with a floor of 10: 200 ms gives 80,
        /// and 550 ms or more gives 10.
        /// </summary>
        void RaceLane(Server s, int ms, long at)
        {
            raceDone++;
            F<TextBlock>("RaceCount").Text = raceDone + " / " + raceTotal;
            OnPing(s.Id, ms);
            if (ms < 0 || race.Count >= 8) return;
            var (flag, label) = Ui.SplitFlag(s.Name);
            race.Add(new RaceVm
            {
                Flag = Ui.Flag(flag),
                Title = label + "  ·  " + s.Label,
                BarWidth = Math.Max(10, 120 - ms / 5.0),
                Result = ms + " мс",
            });
        }

        /// <summary>
        /// Stops the clock at the winner's time and marks the winner's row by its title prefix
        /// "name  ·". Replacing the item at that index makes the list redraw the row. The panel
        /// stays 2.8 s before EndRace closes it.
        /// </summary>
        void RaceWin(Server s, int ms, long at)
        {
            raceTimer?.Stop();
            F<TextBlock>("RaceClock").Text = at + " мс";
            string name = Ui.SplitFlag(s.Name).rest;
            for (int i = 0; i < race.Count; i++)
            {
                if (race[i].Title.StartsWith(name + "  ·"))
                    race[i] = new RaceVm { Flag = race[i].Flag, Title = race[i].Title, BarWidth = race[i].BarWidth, Result = "✓ " + ms + " мс", ResultBrush = Ui.Green, TitleBrush = Ui.Text };
            }
            Toast("Победил " + name + " — " + ms + " мс. Подключаю.", "ok");
            var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.8) };
            t.Tick += (a, b) => { t.Stop(); EndRace(); };
            t.Start();
        }

        /// <summary>
        /// Clearing shownStatus makes RenderStatus run its animations again, which restores the
        /// ring speeds used outside a race.
        /// </summary>
        void EndRace()
        {
            racing = false;
            raceTimer?.Stop();
            F<Border>("RacePanel").Visibility = Visibility.Collapsed;
            shownStatus = null;
            RenderStatus();
        }

        // =====================================================================
        // Трафик, лента, радар
        // =====================================================================

        void OnTraffic(Traffic t)
        {
            // Exponential smoothing: each new point is 45% of the previous point plus 55% of the
            // sample. For example, a previous point of 10 and a sample of 20 give 15.5.
            double sDown = histDown[histDown.Length - 1] * .45 + t.Down * .55;
            double sUp = histUp[histUp.Length - 1] * .45 + t.Up * .55;
            // Shifts the whole history one slot to the left, dropping the oldest value, and writes
            // the smoothed value last.
            Array.Copy(histDown, 1, histDown, 0, histDown.Length - 1);
            histDown[histDown.Length - 1] = sDown;
            Array.Copy(histUp, 1, histUp, 0, histUp.Length - 1);
            histUp[histUp.Length - 1] = sUp;
            // DrawSpark uses this time to slide the line smoothly between samples.
            lastSampleAt = DateTime.Now;
            totalVpn = t.TotalDown + t.TotalUp;
            lastObs = t.Observatory;

            // History, totals and the observatory snapshot are kept while hidden. Only the labels
            // and radar are skipped.
            if (!W.IsVisible || W.WindowState == WindowState.Minimized) return;
            F<TextBlock>("MDown").Text = t.Down.ToString("0.0");
            F<TextBlock>("MUp").Text = t.Up.ToString("0.0");
            F<TextBlock>("MTotal").Text = Ui.Bytes(totalVpn);
            if (lastObs != null && view == "home") RenderRadar();
        }

        // Спарклайн перерисовывается на каждом кадре, а не по секундному тику:
        // между отсчётами линия плавно сдвигается.
        DateTime lastSampleAt = DateTime.Now;

        /// <summary>
        /// Runs on every rendered frame, so it returns at once unless the home panel is visible.
        /// When disconnected, it stops redrawing once the scale has settled.
        /// </summary>
        void DrawSpark()
        {
            if (view != "home" || !W.IsVisible || W.WindowState == WindowState.Minimized) return;
            var cv = F<Canvas>("Spark");
            double w = cv.ActualWidth, h = cv.ActualHeight;
            if (w <= 0) return;

            // Потолок приближается к цели, а не прыгает: резкая смена масштаба каждую
            // секунду выглядела бы рывком.
            double target = Math.Max(5, Math.Max(histDown.Max(), histUp.Max())) * 1.25;
            // still means disconnected with the scale within 0.05 of its target. The first still
            // frame is drawn and flagged, and later still frames return early.
            bool on = C.Engine.Status == "on";
            bool still = !on && Math.Abs(shownMax - target) < 0.05;
            if (still && sparkDrawnIdle) return;
            sparkDrawnIdle = still;
            // Each frame closes 6% of the gap to the target. The target is the larger peak, or at
            // least 5, times 1.25, so a peak of 20 gives 25. From 5, the first frame gives 6.2.
            shownMax += (target - shownMax) * 0.06;

            // w*1000+h folds the canvas size into one number, so 300 by 60 gives 300060. The grid
            // geometry is rebuilt only when this number changes.
            if (Math.Abs(gridFor - w * 1000 - h) > .5)
            {
                gridFor = w * 1000 + h;
                var grid = new StreamGeometry();
                using (var c = grid.Open())
                    for (int i = 1; i <= 3; i++)
                    {
                        // Three lines at quarter heights, rounded and offset by half a pixel so
                        // one-pixel strokes fall on a single pixel row.
                        double y = Math.Round(h * i / 4) + .5;
                        c.BeginFigure(new Point(0, y), false, false);
                        c.LineTo(new Point(w, y), true, false);
                    }
                grid.Freeze();
                F<System.Windows.Shapes.Path>("SparkGrid").Data = grid;
            }

            // frac is the part of a second since the last sample, from 0 to 1. The points shift
            // left by frac steps, so the line slides between samples. When disconnected it is
            // fixed at 1.
            double frac = on ? Math.Min(1, Math.Max(0, (DateTime.Now - lastSampleAt).TotalSeconds)) : 1;
            // 90 points spaced w/88 apart. For a width of 880 the step is 10: at frac 0 the points
            // span 0 to 890, and at frac 1 they span -10 to 880.
            double step = w / (histDown.Length - 2);
            Point[] Pts(double[] arr)
            {
                var p = new Point[arr.Length];
                for (int i = 0; i < arr.Length; i++)
                    p[i] = new Point((i - frac) * step, Math.Max(2, h - arr[i] / shownMax * (h - 10) - 4));
                return p;
            }
            var down = Pts(histDown);
            F<System.Windows.Shapes.Path>("SparkDown").Data = Curve(down, h, false);
            F<System.Windows.Shapes.Path>("SparkUp").Data = Curve(Pts(histUp), h, false);
            // The fill reuses the download points and closes the shape down to the baseline.
            F<System.Windows.Shapes.Path>("SparkFill").Data = Curve(down, h, true);

            // Головка стоит на последней точке, ореол вокруг неё пульсирует.
            var head = down[down.Length - 1];
            // The pulse swings from 0 to 1 about 0.64 times per second, since the sine argument is
            // 4 times the elapsed seconds. The halo grows from 12 to 22 px and fades from 0.9 to
            // 0.3 as it grows.
            double pulse = on ? 0.5 + 0.5 * Math.Sin(sparkClock.Elapsed.TotalSeconds * 4) : 0;
            var haloEl = F<Ellipse>("SparkHalo");
            var dot = F<Ellipse>("SparkHead");
            haloEl.Visibility = dot.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            double d = 12 + 10 * pulse;
            haloEl.Width = haloEl.Height = d;
            haloEl.Opacity = .9 - .6 * pulse;
            Canvas.SetLeft(haloEl, head.X - d / 2);
            Canvas.SetTop(haloEl, head.Y - d / 2);
            Canvas.SetLeft(dot, head.X - 3.5);
            Canvas.SetTop(dot, head.Y - 3.5);
        }

        // Сглаженная линия: точки соединяются через контрольные точки по Кэтмул-Рому,
        // прижатые по вертикали к полю — так выброс не уходит за пределы сетки.
        static Geometry Curve(Point[] p, double h, bool closed)
        {
            // Each segment from p1 to p2 is a cubic Bezier whose control points sit one sixth of
            // the neighbour differences away, which turns Catmull-Rom spline segments into Bezier
            // form. At the ends, a missing neighbour is replaced by the end point itself.
            var g = new StreamGeometry();
            using (var c = g.Open())
            {
                // A closed fill starts on the baseline under the first point, rises to it with an
                // unstroked line, and drops back to the baseline at the end, so only the curve
                // itself is stroked.
                c.BeginFigure(closed ? new Point(p[0].X, h) : p[0], closed, closed);
                if (closed) c.LineTo(p[0], false, false);
                for (int i = 0; i < p.Length - 1; i++)
                {
                    var p0 = p[Math.Max(0, i - 1)];
                    var p1 = p[i];
                    var p2 = p[i + 1];
                    var p3 = p[Math.Min(p.Length - 1, i + 2)];
                    // Control Y values are clamped to 0..h. For example, p0.Y = 50, p1.Y = 10 and
                    // p2.Y = 10 give c1.Y of about 3.3, which stays. A steeper rise would be
                    // clipped at 0.
                    var c1 = new Point(p1.X + (p2.X - p0.X) / 6, Math.Min(h, Math.Max(0, p1.Y + (p2.Y - p0.Y) / 6)));
                    var c2 = new Point(p2.X - (p3.X - p1.X) / 6, Math.Min(h, Math.Max(0, p2.Y - (p3.Y - p1.Y) / 6)));
                    c.BezierTo(c1, c2, p2, true, true);
                }
                if (closed) c.LineTo(new Point(p[p.Length - 1].X, h), false, false);
            }
            g.Freeze();
            return g;
        }

        /// <summary>
        /// Puts a server into a transport bucket for the radar, with the first match winning. A
        /// name mentioning white lists beats the protocol, and trojan beats its network type.
        /// Otherwise the bucket is the label text before its first "·".
        /// </summary>
        static string TransportClass(Server s)
        {
            if (Regex.IsMatch(s.Name, @"бел\w* спис|white", RegexOptions.IgnoreCase)) return "Белые списки";
            if (s.Proto == "trojan") return "Trojan";
            if (s.Network == "xhttp") return "XHTTP";
            if (s.Security == "reality") return s.Network == "grpc" ? "Reality gRPC" : "Reality";
            if (s.Network == "ws") return s.Security == "tls" ? "WS + TLS" : "WS";
            if (s.Network == "grpc") return "gRPC";
            return s.Label.Split('·')[0].Trim();
        }

        /// <summary>
        /// Works in two modes. For a balanced profile while connected, it lists the observatory
        /// entries. Otherwise it tallies stored ping results per transport bucket and writes a
        /// verdict on which kinds pass.
        /// </summary>
        void RenderRadar()
        {
            var rows = new List<RadarVm>();
            // У профиля с балансировкой показываем, что видит наблюдатель ядра.
            var selB = C.Store.Find(C.Data.Selected);
            // This mode needs all of: a live connection, a selected balanced profile, and a
            // non-empty observatory snapshot.
            if (C.Engine.Status == "on" && selB != null && selB.Balanced && lastObs != null && lastObs.Count > 0)
            {
                F<TextBlock>("RadarTitle").Text = "АВТОВЫБОР СЕЙЧАС";
                // For each entry it reads outbound_tag (falling back to the dictionary key), alive
                // compared as the text "True", and delay.
                var items = lastObs.Select(kv => (tag: Json.Str(kv.Value, "outbound_tag", kv.Key),
                    alive: Json.Str(kv.Value, "alive", "") == "True", delay: Json.Int(kv.Value, "delay"))).ToList();
                // Live entries come first, fastest on top, with six rows shown. The bar is 150 -
                // delay/6 with a floor of 8, so 300 ms gives 100. Dead entries get no bar and a
                // cross.
                var order = items.OrderByDescending(x => x.alive).ThenBy(x => x.delay).ToList();
                int aliveCount = order.Count(x => x.alive);
                foreach (var it in order.Take(6))
                    rows.Add(new RadarVm { Name = it.tag, BarWidth = it.alive ? Math.Max(8, 150 - it.delay / 6.0) : 0, Count = it.alive ? it.delay + " мс" : "✕" });
                F<TextBlock>("RadarChip").Text = "живы " + aliveCount + " из " + order.Count;
                F<TextBlock>("RadarChip").Foreground = aliveCount > 0 ? Ui.Green : Ui.Red;
                F<TextBlock>("RadarText").Text = aliveCount > 0
                    ? "Ядро держит лучший живой вход само и переключит без обрыва, если он умрёт."
                    : "Наблюдатель ещё не измерил входы — первая проба через минуту.";
                F<ItemsControl>("RadarRows").ItemsSource = rows;
                return;
            }
            F<TextBlock>("RadarTitle").Text = "РАДАР СЕТИ";
            // Only supported servers that have a stored ping result are counted.
            var sel = C.Store.All().Where(s => s.Supported && C.Data.Pings.ContainsKey(s.Id)).ToList();
            if (sel.Count == 0)
            {
                F<ItemsControl>("RadarRows").ItemsSource = null;
                F<TextBlock>("RadarChip").Text = "нет данных";
                F<TextBlock>("RadarChip").Foreground = Ui.Soft;
                F<TextBlock>("RadarText").Text = "Нажмите «Пинг всех» на вкладке «Серверы» — радар покажет, какие виды подключения живы у вашего оператора.";
                return;
            }
            string kind = "tcp";
            var tally = new Dictionary<string, (int ok, int all)>();
            foreach (var s in sel)
            {
                var r = C.Data.Pings[s.Id];
                // kind ends up as the kind of the last result read. The TCP note at the end
                // depends on it.
                kind = r.Kind;
                string key = TransportClass(s);
                tally.TryGetValue(key, out var t);
                // ok counts results with a delay of 0 or more. For example, three Reality servers
                // with one answering give "1/3" and a bar of 50.
                tally[key] = (t.ok + (r.Ms >= 0 ? 1 : 0), t.all + 1);
            }
            // Buckets with the most servers come first.
            foreach (var kv in tally.OrderByDescending(x => x.Value.all))
            {
                rows.Add(new RadarVm { Name = kv.Key, BarWidth = 150.0 * kv.Value.ok / kv.Value.all, Count = kv.Value.ok + "/" + kv.Value.all });
            }
            F<ItemsControl>("RadarRows").ItemsSource = rows;

            var block = tally.Where(x => x.Value.ok == 0).Select(x => x.Key).ToList();
            var alive = tally.Where(x => x.Value.ok > 0).Select(x => x.Key).ToList();
            int okSel = sel.Count(s => C.Data.Pings[s.Id].Ms >= 0);
            F<TextBlock>("RadarChip").Text = okSel + "/" + sel.Count + " живы";
            F<TextBlock>("RadarChip").Foreground = okSel == 0 ? Ui.Red : block.Count > 0 ? Ui.Gold : Ui.Green;

            string verdict;
            // Checked in order and the first match wins: nothing alive, then only white lists
            // alive, then WS + TLS silent while Reality answers, then plain Reality silent while
            // Reality gRPC answers, then nothing blocked, and finally a plain list of the silent
            // buckets.
            if (okSel == 0) verdict = "Не ответил ни один сервер: пропал интернет или оператор закрыл адреса целиком.";
            else if (alive.Count == 1 && alive[0] == "Белые списки") verdict = "Живы только «Белые списки» — у оператора включён режим белых списков. Берите их.";
            else if (block.Contains("WS + TLS") && alive.Any(a => a.StartsWith("Reality"))) verdict = "Похоже, оператор режет по имени (WS + TLS молчит), а Reality проходит — берите Reality.";
            else if (block.Contains("Reality") && alive.Contains("Reality gRPC")) verdict = "Reality по TCP молчит, а gRPC жив — берите профили с gRPC.";
            else if (block.Count == 0) verdict = "Всё живо — оператор ничего не режет. Берите самый быстрый.";
            else verdict = "Молчат: " + string.Join(", ", block) + ". Остальное живо.";
            // TCP pings (stored as "tls") reach only the server, so the note points to the proxy
            // ping for a full check.
            if (kind == "tls") verdict += " (Пинг — до ответа самого сервера; полная проверка с открытием сайта — «Через прокси».)";
            F<TextBlock>("RadarText").Text = verdict;
        }

        // =====================================================================
        // Серверы
        // =====================================================================

        void WireServers()
        {
            // Клик по серверу — обработчик на самом ItemsControl: по одному на
            // сотни кнопок дороже.
            var groupsCtl = F<ItemsControl>("Groups");
            // Click events from any card button bubble up to this one handler. OnGroupsClick tells
            // them apart by the button's Tag.
            groupsCtl.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnGroupsClick));
            // The first click of a double click has already run the single-click path in
            // OnGroupsClick. The second press connects if the engine is off, and marking it
            // handled keeps the button from raising a second Click.
            groupsCtl.PreviewMouseLeftButtonDown += async (s, e) =>
            {
                if (e.ClickCount != 2) return;
                if ((e.OriginalSource as FrameworkElement)?.DataContext is not ServerVm vm || !vm.S.Supported) return;
                e.Handled = true;
                await Do(async () =>
                {
                    await C.Select(vm.S);
                    if (C.Engine.Status == "off") await C.Connect();
                });
            };
            // Right click opens the server menu for real servers only, not for notice cards.
            groupsCtl.PreviewMouseRightButtonUp += (s, e) =>
            {
                if ((e.OriginalSource as FrameworkElement)?.DataContext is ServerVm vm && !vm.IsNotice) { ServerMenu(vm); e.Handled = true; }
            };
            F<ScrollViewer>("ServersScroll").SizeChanged += (s, e) =>
            {
                // Колонки не уже 320 пикселей; строка делится между ними поровну.
                double inner = e.NewSize.Width - 24 - 16;
                // 40 px of padding and scrollbar are taken off first. Width 1000 leaves 960,
                // giving 3 columns of 320. Width 900 leaves 860, giving 2 columns of 430.
                int cols = Math.Max(1, (int)(inner / 320));
                W.Resources["SrvWidth"] = Math.Floor(inner / cols);
            };
            // Opening the modal clears the previous report and puts the caret in the input box.
            F<Button>("AddBtn").Click += (s, e) => { F<Grid>("AddModal").Visibility = Visibility.Visible; F<TextBlock>("AddReport").Text = ""; F<TextBox>("AddText").Focus(); };
            F<Button>("AddCancel").Click += (s, e) => F<Grid>("AddModal").Visibility = Visibility.Collapsed;
            // The button is disabled while adding, so a second click cannot start a parallel add.
            // The modal closes after 0.9 s only when something was added and there were no errors.
            // Otherwise it stays open with the report shown.
            F<Button>("AddGo").Click += async (s, e) =>
            {
                var btn = F<Button>("AddGo");
                btn.IsEnabled = false;
                btn.Content = "Добавляю…";
                try
                {
                    var rep = await C.AddText(F<TextBox>("AddText").Text);
                    ShowReport(rep);
                    if (rep.Errors.Count == 0 && rep.Total > 0)
                    {
                        F<TextBox>("AddText").Text = "";
                        await Task.Delay(900);
                        F<Grid>("AddModal").Visibility = Visibility.Collapsed;
                        Show("servers");
                    }
                }
                catch (Exception ex) { F<TextBlock>("AddReport").Text = "✕ " + ex.Message; }
                finally { btn.IsEnabled = true; btn.Content = "Добавить"; }
            };
            F<Button>("PasteBtn").Click += async (s, e) => await PasteClipboard();
            F<Button>("EmptyPaste").Click += async (s, e) => await PasteClipboard();

            F<Button>("RefreshAllBtn").Click += async (s, e) =>
            {
                var (ok, bad) = await C.RefreshAll();
                Toast(bad > 0 ? "Обновлено " + ok + ", не получилось " + bad + "." : "Все подписки обновлены (" + ok + ").", bad > 0 ? "warn" : "ok");
            };

            // Changing the ping type only saves the setting. The existing results stay until the
            // next ping.
            F<RadioButton>("PingTcp").Click += async (s, e) => await C.SetSettings(x => x.PingType = "tcp", false);
            F<RadioButton>("PingProxy").Click += async (s, e) => await C.SetSettings(x => x.PingType = "proxy", false);
            F<Button>("PingAllBtn").Click += async (s, e) => await RunPing();
            // The sort flag is not part of what triggers a rebuild here, so the list is redrawn
            // explicitly.
            F<Button>("SortBtn").Click += async (s, e) => { await C.SetSettings(x => x.SortByPing = !x.SortByPing, false); RenderServers(); };
            F<TextBox>("ServerSearch").TextChanged += (s, e) => RenderServers();
        }

        /// <summary>
        /// Writes one line per added subscription, one for loose keys, and one per error, shown as
        /// the message followed by the input piece when there is one. The text turns gold when any
        /// error occurred.
        /// </summary>
        void ShowReport(AddReport r)
        {
            var lines = new List<string>();
            foreach (var kv in r.Subs) lines.Add("✓ Подписка «" + kv.Key + "»: " + kv.Value + " " + Ui.Plural(kv.Value, "профиль", "профиля", "профилей"));
            if (r.Added > 0) lines.Add("✓ Добавлено ключей: " + r.Added);
            foreach (var kv in r.Errors) lines.Add("✕ " + kv.Value + (string.IsNullOrEmpty(kv.Key) ? "" : " — " + kv.Key));
            if (lines.Count == 0) lines.Add("✕ Ничего не нашлось: ни адреса подписки, ни ключей.");
            var t = F<TextBlock>("AddReport");
            t.Text = string.Join("\n", lines);
            t.Foreground = r.Errors.Count > 0 ? Ui.Gold : Ui.Green;
        }

        async Task PasteClipboard()
        {
            string text = "";
            // A failure to read the clipboard is treated the same as an empty clipboard.
            try { text = Clipboard.GetText(); } catch { }
            if (string.IsNullOrWhiteSpace(text)) { Toast("В буфере обмена пусто.", "warn"); return; }
            try
            {
                var rep = await C.AddText(text);
                // Success means anything was added. Otherwise the toast shows the first error, or
                // a generic warning when there is none.
                if (rep.Total > 0)
                {
                    var parts = rep.Subs.Select(x => "«" + x.Key + "» — " + x.Value).ToList();
                    if (rep.Added > 0) parts.Add(rep.Added + " " + Ui.Plural(rep.Added, "ключ", "ключа", "ключей"));
                    Toast("Добавлено: " + string.Join(", ", parts), "ok");
                    Show("servers");
                }
                else Toast(rep.Errors.Count > 0 ? rep.Errors[0].Value : "В буфере нет ни ключей, ни адреса подписки.", "warn");
            }
            catch (Exception e) { Toast(e.Message, "bad"); }
        }

        /// <summary>
        /// Dispatches by the clicked button's Tag: "server" selects a card, "refresh" reloads a
        /// subscription, "fmt:&lt;format&gt;" switches its format, and "more" opens the
        /// subscription menu. Each branch catches its own errors because this is an async void
        /// handler.
        /// </summary>
        async void OnGroupsClick(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource is not Button b) return;
            string act = b.Tag as string ?? "";
            if (act == "server" && b.DataContext is ServerVm vm)
            {
                if (vm.IsNotice) return;
                // An unsupported server shows its reason instead of being selected.
                if (!vm.S.Supported) { Toast(vm.S.Why, "warn"); return; }
                await Do(async () =>
                {
                    // The status is read before switching, so the toast appears only when a live
                    // connection moves to another server.
                    bool was = C.Engine.Status == "on";
                    await C.Select(vm.S);
                    if (was) Toast("Переключено на " + vm.Title + ".", "ok");
                });
                return;
            }
            if (b.DataContext is not GroupVm vmg || vmg.Sub == null) return;
            if (act == "refresh")
            {
                try { int n = await C.RefreshSub(vmg.Sub); Toast("Обновлено: " + n + " " + Ui.Plural(n, "профиль", "профиля", "профилей") + ".", "ok"); }
                catch (Exception ex) { Toast(ex.Message, "bad"); }
            }
            else if (act.StartsWith("fmt:"))
            {
                // Переключает формат подписки и перезагружает её.
                string fmt = act.Substring(4);
                // A Tag of "fmt:json" gives "json", and the toast then names config mode.
                try { int n = await C.SetSubFormat(vmg.Sub, fmt); Toast("Подписка перезагружена " + (fmt == "json" ? "конфигами (с автовыбором)" : "ссылками") + ": " + n + " " + Ui.Plural(n, "профиль", "профиля", "профилей") + ".", "ok"); }
                catch (Exception ex) { Toast(ex.Message, "bad"); }
            }
            else if (act == "more") SubMenu(vmg.Sub, b);
        }

        /// <summary>
        /// Builds a context menu from text and action pairs. The text "-" adds a separator and its
        /// action is never used.
        /// </summary>
        ContextMenu Menu(params (string text, Action act)[] items)
        {
            var m = new ContextMenu();
            foreach (var (text, act) in items)
            {
                if (text == "-") { m.Items.Add(new Separator()); continue; }
                var mi = new MenuItem { Header = text };
                mi.Click += (s, e) => act();
                m.Items.Add(mi);
            }
            return m;
        }

        void ServerMenu(ServerVm vm)
        {
            // active is fixed when the menu opens. The first item then either disconnects or
            // selects and, if off, connects.
            bool active = C.Engine.Status == "on" && C.Data.Selected == vm.Id;
            var items = new List<(string, Action)> {
                (active ? "Отключить" : "Подключиться", async () => await Do(async () =>
                {
                    if (active) await C.Disconnect();
                    else { await C.Select(vm.S); if (C.Engine.Status == "off") await C.Connect(); }
                })),
                (vm.S.Kind == "json" ? "Скопировать конфиг JSON" : "Скопировать ключ", () =>
                {
                    try { Clipboard.SetText(vm.S.Kind == "json" ? Json.Stringify(vm.S.Config) : vm.S.Raw); Toast("Скопировано в буфер обмена.", "ok"); }
                    catch { }
                }),
            };
            // Only keys in the manual group can be deleted one by one.
            if (vm.SubId == "manual")
            {
                items.Add(("-", null));
                items.Add(("Удалить ключ", () => C.RemoveServer(vm.S)));
            }
            Menu(items.ToArray()).IsOpen = true;
        }

        void SubMenu(Sub sub, Button anchor)
        {
            // The fastest-server entry switches to home first, so the race panel is on screen.
            var m = Menu(
                ("Пинг этой подписки", async () => await RunPing(sub.Id)),
                ("⚡ Самый быстрый из неё", async () => { Show("home"); try { await C.Fastest(sub.Id); } catch (Exception e) { HandleError(e); EndRace(); } }),
                ("Скопировать адрес подписки", () => { try { Clipboard.SetText(sub.Url); Toast("Адрес подписки скопирован.", "ok"); } catch { } }),
                ("-", null),
                ("Удалить подписку", () => { if (MessageBox.Show(W, "Удалить подписку «" + sub.Name + "»?", "CALVOTOR app", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes) C.RemoveSub(sub); })
            );
            m.PlacementTarget = anchor;
            m.Placement = PlacementMode.Bottom;
            m.IsOpen = true;
        }

        /// <summary>Тихий пинг по таймеру, если серверы есть и ручной пинг сейчас не идёт.</summary>
        public async Task AutoPing()
        {
            // A disabled ping button means a ping is already running.
            if (C.Store.All().Count == 0 || !F<Button>("PingAllBtn").IsEnabled) return;
            await RunPing(null, true);
        }

        /// <summary>
        /// Marks each target card as running, disables the button, pings, then counts targets whose
        /// stored delay is 0 or more. The finally block clears the running flag on every card and
        /// re-enables the button even after a failure.
        /// </summary>
        async Task RunPing(string subId = null, bool quiet = false)
        {
            string type = C.S.PingType;
            // Targets are supported servers of the given subscription, or of all of them when
            // subId is null.
            var targets = C.Store.AllWithSub()
                .Where(kv => (subId == null || kv.Key == subId) && kv.Value.Supported)
                .Select(kv => kv.Value.Id).ToHashSet();
            foreach (var id in targets)
                if (byId.TryGetValue(id, out var vms)) foreach (var vm in vms) vm.Running = true;
            F<Button>("PingAllBtn").IsEnabled = false;
            try
            {
                int n = await C.Ping(subId, type);
                int ok = C.Store.All().Count(s => targets.Contains(s.Id) && C.Data.Pings.TryGetValue(s.Id, out var v) && v.Ms >= 0);
                if (!quiet) Toast("Проверено " + n + ": отвечают " + ok + ".", ok > 0 ? "ok" : "bad");
            }
            catch (Exception e) { if (!quiet) Toast(e.Message, "warn"); }
            finally
            {
                foreach (var vms in byId.Values) foreach (var vm in vms) vm.Running = false;
                F<Button>("PingAllBtn").IsEnabled = true;
                // RenderHome always runs, so the home panel shows the new delay of the selected
                // server.
                if (C.S.SortByPing) RenderServers(); // без сортировки список не перестраиваем, чтобы он не прыгал
                RenderHome();
            }
        }

        /// <summary>
        /// A ping for a server with no card in the current list is ignored.
        /// </summary>
        void OnPing(string id, int ms)
        {
            if (!byId.TryGetValue(id, out var vms)) return;
            foreach (var vm in vms) { vm.Ping = ms; vm.Running = false; }
        }

        /// <summary>
        /// Full rebuild: clears groups and byId and builds new view models for every subscription
        /// plus a manual group. The name and label are lowercased before matching the query, and
        /// the address is matched as stored.
        /// </summary>
        void RenderServers()
        {
            F<RadioButton>("PingTcp").IsChecked = C.S.PingType != "proxy";
            F<RadioButton>("PingProxy").IsChecked = C.S.PingType == "proxy";
            F<Button>("SortBtn").BorderBrush = C.S.SortByPing ? Ui.Cyan : (Brush)Application.Current.Resources["Line2"];

            string q = (F<TextBox>("ServerSearch").Text ?? "").Trim().ToLowerInvariant();
            IEnumerable<Server> Filter(IEnumerable<Server> list) => list.Where(s =>
                q == "" || s.Name.ToLowerInvariant().Contains(q) || s.Label.ToLowerInvariant().Contains(q) || (s.Address ?? "").Contains(q));
            // With sorting on, notices come first at -1, then servers by delay, then unpinged
            // servers at MaxValue - 1, then failed ones at MaxValue. OrderBy is stable, so ties
            // keep their list order.
            IEnumerable<Server> Sort(IEnumerable<Server> list) => !C.S.SortByPing ? list :
                list.OrderBy(s => s.Notice ? -1 : (C.Data.Pings.TryGetValue(s.Id, out var r) ? (r.Ms < 0 ? int.MaxValue : r.Ms) : int.MaxValue - 1));

            ServerVm Make(Server s, string subId)
            {
                var vm = new ServerVm(s, subId) { IsSelected = s.Id == C.Data.Selected };
                if (C.Data.Pings.TryGetValue(s.Id, out var r)) vm.Ping = r.Ms;
                // Registers the card so ping callbacks can find it by server id.
                if (!byId.TryGetValue(s.Id, out var list)) byId[s.Id] = list = new List<ServerVm>();
                list.Add(vm);
                return vm;
            }

            groups.Clear();
            byId.Clear();
            foreach (var sub in C.Data.Subs)
            {
                var m = sub.Meta ?? new SubMeta();
                int n = sub.Servers.Count(s => s.Supported);
                string days = "";
                if (m.Expire > 0)
                {
                    // Uses the same day rules as the subscription card: over 3650 days is
                    // unlimited, a negative count is expired, and the count is rounded up.
                    var left = DateTimeOffset.FromUnixTimeSeconds(m.Expire) - DateTimeOffset.UtcNow;
                    int d = (int)Math.Ceiling(left.TotalDays);
                    days = d > 3650 ? " · бессрочно" : d < 0 ? " · срок закончился" : " · " + d + " " + Ui.Plural(d, "день", "дня", "дней");
                }
                var g = new GroupVm
                {
                    Id = sub.Id, Sub = sub, Title = sub.Name,
                    // Необновившаяся подписка остаётся на экране с ключами из кэша —
                    // об этом пишем прямо в строке с названием.
                    Subtitle = (sub.Error != ""
                                 ? "⚠ не обновилась " + Ui.Ago(sub.ErrorAt > 0 ? sub.ErrorAt : sub.UpdatedAt)
                                   + " (" + sub.Error + ") — повторю сама · " : "")
                             + n + " " + Ui.Plural(n, "сервер", "сервера", "серверов") + days + " · обновлена " + Ui.Ago(sub.UpdatedAt),
                    SubtitleBrush = sub.Error != "" ? Ui.Gold : Ui.Muted,
                    Announce = m.Announce,
                    // Подписка в формате JSON — по сохранённому формату или по fmt=json в адресе.
                    IsJson = sub.Format == "json" || Regex.IsMatch(sub.Url, @"[?&]fmt=json"),
                };
                foreach (var s in Sort(Filter(sub.Servers))) g.Servers.Add(Make(s, sub.Id));
                groups.Add(g);
            }
            if (C.Data.Manual.Count > 0)
            {
                var g = new GroupVm { Id = "manual", Title = "Мои ключи", Subtitle = C.Data.Manual.Count + " " + Ui.Plural(C.Data.Manual.Count, "ключ", "ключа", "ключей") + " добавлено вручную" };
                foreach (var s in Sort(Filter(C.Data.Manual))) g.Servers.Add(Make(s, "manual"));
                groups.Add(g);
            }
            // The empty-state block depends only on whether any subscriptions or manual keys
            // exist, not on the search.
            F<StackPanel>("EmptyAdd").Visibility = C.Data.Subs.Count + C.Data.Manual.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Quick path used by RenderAll: moves only the selection highlight without rebuilding
        /// cards.
        /// </summary>
        void RefreshSelection()
        {
            foreach (var vms in byId.Values)
                foreach (var vm in vms) vm.IsSelected = vm.Id == C.Data.Selected;
        }

        // =====================================================================
        // Приложения
        // =====================================================================

        void WireApps()
        {
            // Route buttons carry their route in Tag. The view model is set first, so the row
            // shows the choice before the setting is saved.
            F<ListBox>("AppList").AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(async (s, e) =>
            {
                if (e.OriginalSource is not Button b) return;
                if (b.DataContext is not AppVm vm) return;
                vm.Route = (string)b.Tag;
                await Do(() => C.SetAppRule(vm.Exe, vm.Route));
            }));
            F<TextBox>("AppSearch").TextChanged += (s, e) => FilterApps();
            F<Button>("AppsReload").Click += (s, e) => LoadApps(true);
            F<Button>("AppsTun").Click += async (s, e) => await SetMode("tun");
            // Games go direct and the listed chat and media apps go through the VPN. Apps that
            // match neither pattern keep their current rule.
            F<Button>("PresetGames").Click += async (s, e) => await ApplyPreset(a => games.IsMatch(a.Exe) ? "direct" : null);
            F<Button>("PresetSocial").Click += async (s, e) => await ApplyPreset(a => social.IsMatch(a.Exe) ? "vpn" : null);
            F<Button>("PresetReset").Click += async (s, e) => await Do(() => C.SetSettings(st => { st.AppRules.Clear(); foreach (var a in allApps) a.Route = "auto"; }));
        }

        /// <summary>
        /// Matched against the whole executable file name, in any letter case.
        /// </summary>
        readonly Regex games = new(@"^(steam|steamwebhelper|cs2|dota2|epicgameslauncher|battle\.net|riotclientservices|valorant|leagueclient|origin|eadesktop|ubisoftconnect|upc|wargaming|lgc|javaw|robloxplayerbeta|genshinimpact)\.exe$", RegexOptions.IgnoreCase);
        readonly Regex social = new(@"^(telegram|discord|whatsapp|chatgpt|claude|signal|slack|zoom|spotify)\.exe$", RegexOptions.IgnoreCase);

        /// <summary>
        /// All changes are made inside a single SetSettings call. A route of "auto" removes the
        /// rule and null leaves the app alone. Only apps from the last scan are touched, and closed
        /// apps that have rules are part of that scan.
        /// </summary>
        async Task ApplyPreset(Func<AppVm, string> pick)
        {
            await Do(async () =>
            {
                await C.SetSettings(st =>
                {
                    foreach (var a in allApps)
                    {
                        var r = pick(a);
                        if (r == null) continue;
                        a.Route = r;
                        if (r == "auto") st.AppRules.Remove(a.Exe);
                        else st.AppRules[a.Exe] = r;
                    }
                });
                Toast("Готово. Правило уже действует.", "ok");
            });
        }

        /// <summary>
        /// Scans running apps on a worker thread and extracts each icon. Icons are frozen so the UI
        /// thread can use them. Within 30 s of the last scan the cached list is only refiltered
        /// unless force is set.
        /// </summary>
        async void LoadApps(bool force)
        {
            // The banner shows whenever the mode is not TUN.
            F<Border>("AppsBanner").Visibility = C.S.Mode == "tun" ? Visibility.Collapsed : Visibility.Visible;
            if (!force && allApps.Count > 0 && (DateTime.Now - appsAt).TotalSeconds < 30)
            {
                FilterApps();
                return;
            }
            var found = await Task.Run(() =>
            {
                var list = new List<AppVm>();
                foreach (var a in Sys.RunningApps())
                {
                    ImageSource icon = null;
                    try
                    {
                        // An icon that cannot be extracted stays null, and the app is still
                        // listed.
                        using var ico = System.Drawing.Icon.ExtractAssociatedIcon(a.Path);
                        var src = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                            ico.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                        src.Freeze();
                        icon = src;
                    }
                    catch { }
                    list.Add(new AppVm { Exe = a.Exe, Name = a.Name, Icon = icon });
                }
                return list;
            });
            // Правило на приложение, которое сейчас закрыто, терять нельзя.
            foreach (var k in C.S.AppRules.Keys.Where(k => !found.Any(a => a.Exe.Equals(k, StringComparison.OrdinalIgnoreCase))))
                found.Add(new AppVm { Exe = k, Name = System.IO.Path.GetFileNameWithoutExtension(k) });
            // Every entry gets its saved rule, or "auto" when it has none.
            foreach (var a in found)
                a.Route = C.S.AppRules.TryGetValue(a.Exe, out var r) ? r : "auto";
            allApps = found;
            appsAt = DateTime.Now;
            FilterApps();
        }

        void FilterApps()
        {
            // The query matches the display name or the executable name, in any letter case.
            string q = (F<TextBox>("AppSearch").Text ?? "").Trim().ToLowerInvariant();
            apps.Clear();
            foreach (var a in allApps.Where(a => q == "" || a.Name.ToLowerInvariant().Contains(q) || a.Exe.ToLowerInvariant().Contains(q))) apps.Add(a);
        }

        // =====================================================================
        // Лента
        // =====================================================================

        void WireFeed()
        {
            // Pausing freezes the list, but the counters keep running.
            F<Button>("FeedPause").Click += (s, e) => { feedPaused = !feedPaused; F<Button>("FeedPause").Content = feedPaused ? "Дальше" : "Пауза"; };
            // Each tuple supplies its own f, so every radio button sets its own filter.
            foreach (var (name, f) in new[] { ("FeedAll", "all"), ("FeedVpn", "vpn"), ("FeedDirect", "direct") })
                F<RadioButton>(name).Checked += (s, e) => { feedFilter = f; RebuildFeed(); };
            var list = F<ListBox>("FeedList");
            MouseButtonEventHandler menu = (s, e) =>
            {
                if ((e.OriginalSource as FrameworkElement)?.DataContext is not FlowVm vm) return;
                string host = Regex.Replace(vm.F.Host, @"^www\.", "");
                // Правило ставится только на имя сайта, не на голый адрес.
                if (Regex.IsMatch(host, @"^\d+\.\d+\.\d+\.\d+$|:")) { Toast("Это голый адрес, а не сайт — правило по нему не поставить.", "warn"); return; }
                Menu(
                    (host + " — всегда через VPN", async () => await Do(() => C.SetDomainRule(host, "vpn"))),
                    (host + " — всегда напрямую", async () => await Do(() => C.SetDomainRule(host, "direct")))
                ).IsOpen = true;
                e.Handled = true;
            };
            list.PreviewMouseRightButtonUp += menu;
            list.MouseDoubleClick += (s, e) => menu(s, e);
        }

        void OnFlows(List<Flow> flows)
        {
            // The counters take every flow, but while paused the flows are neither stored nor
            // shown, so they never appear in the feed later.
            foreach (var f in flows) if (f.Route == "vpn") cntVpn++; else cntDirect++;
            F<System.Windows.Documents.Run>("CntVpn").Text = cntVpn.ToString();
            F<System.Windows.Documents.Run>("CntDirect").Text = cntDirect.ToString();
            if (feedPaused) return;
            allFlows.AddRange(flows);
            // Only the newest 600 flows are kept for rebuilding the feed.
            if (allFlows.Count > 600) allFlows.RemoveRange(0, allFlows.Count - 600);
            F<TextBlock>("FeedEmpty").Visibility = Visibility.Collapsed;
            // Each flow is inserted at the top, so a batch A, B, C ends with C first. The tail is
            // cut back to 300.
            foreach (var f in flows)
                if (feedFilter == "all" || f.Route == feedFilter) feed.Insert(0, new FlowVm { F = f });
            while (feed.Count > 300) feed.RemoveAt(feed.Count - 1);
        }

        void RebuildFeed()
        {
            feed.Clear();
            // Последние 300 подходящих записей, новые сверху.
            foreach (var f in allFlows.Where(f => feedFilter == "all" || f.Route == feedFilter).Reverse().Take(300))
                feed.Add(new FlowVm { F = f });
        }

        /// <summary>
        /// Rebuilds the rule chips from the saved domain rules. With no rules, the panel is left
        /// empty without its caption.
        /// </summary>
        void RenderRules()
        {
            var panel = F<WrapPanel>("Rules");
            panel.Children.Clear();
            if (C.S.DomainRules.Count == 0) return;
            panel.Children.Add(new TextBlock { Text = "Ваши правила:", Foreground = Ui.Muted, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 6) });
            foreach (var kv in C.S.DomainRules.ToList())
            {
                // Copied into a local so each delete button removes its own rule.
                string host = kv.Key;
                var del = new Button { Content = "✕", Style = (Style)Application.Current.Resources["Bare"], Foreground = Ui.Muted, Margin = new Thickness(6, 0, 0, 0) };
                del.Click += async (s, e) => await Do(() => C.SetDomainRule(host, null));
                panel.Children.Add(new Border
                {
                    Style = (Style)Application.Current.Resources["Chip"],
                    Margin = new Thickness(0, 0, 6, 6), Padding = new Thickness(10, 3, 8, 3),
                    Child = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Children =
                        {
                            new TextBlock { Text = (kv.Value == "vpn" ? "🛡 " : "↗ ") + host, FontFamily = new FontFamily("Cascadia Mono, Consolas"), FontSize = 11.5, Foreground = Ui.Soft },
                            del,
                        },
                    },
                });
            }
        }

        // =====================================================================
        // Проверка
        // =====================================================================

        void WireDoctor()
        {
            // The progress callback posts each step through BeginInvoke. Steps are matched by Id,
            // so a repeated step updates its row instead of adding a new one. The engine's live
            // HTTP port is used when known, and the configured port otherwise.
            F<Button>("RunDiag").Click += async (s, e) =>
            {
                var btn = F<Button>("RunDiag");
                btn.IsEnabled = false;
                btn.Content = "Проверяю…";
                checks.Clear();
                F<Border>("DiagFoot").Visibility = Visibility.Collapsed;
                var sw = Stopwatch.StartNew();
                try
                {
                    await Diag.RunAll(C.Store.All(), C.Engine.Ports?.Http ?? C.S.HttpPort, step =>
                    {
                        D.BeginInvoke(new Action(() =>
                        {
                            var vm = checks.FirstOrDefault(x => x.Id == step.Id);
                            if (vm == null) checks.Add(vm = new CheckVm { Id = step.Id, Title = step.Title });
                            vm.State = step.State;
                            if (step.Text != null) vm.Text = step.Text;
                        }));
                    });
                }
                catch (Exception ex) { Toast(ex.Message, "bad"); }
                // Даём диспетчеру применить последние шаги перед подсчётом.
                await Task.Delay(50);
                // Counts are taken after the short delay, so the final posted steps are included.
                int bad = checks.Count(x => x.State == "bad"), warn = checks.Count(x => x.State == "warn");
                F<TextBlock>("DiagSum").Text = (bad + warn > 0 ? (bad > 0 ? "Серьёзных проблем: " + bad + ". " : "") + (warn > 0 ? "Замечаний: " + warn + ". " : "") + "Подробности выше. " : "Всё в порядке. ")
                    + "За " + (sw.ElapsedMilliseconds / 1000.0).ToString("0.0") + " с.";
                F<Border>("DiagFoot").Visibility = Visibility.Visible;
                btn.IsEnabled = true;
                btn.Content = "Проверить ещё раз";
            };
            F<Button>("DiagCopy").Click += (s, e) =>
            {
                var sel = C.Store.Find(C.Data.Selected);
                // The report is plain text: a header with versions, mode and status, then the
                // selected server, then one line per check.
                string text = "CALVOTOR app " + App.Version + " · xray " + App.XrayVersion + " · " + C.S.Mode + " · " + C.Engine.Status
                    + "\n" + (sel != null ? "Сервер: " + sel.Name + " (" + sel.Label + ")" : "Сервер не выбран")
                    + "\n" + string.Join("\n", checks.Select(x => x.Icon + " " + x.Title + ": " + x.Text));
                try { Clipboard.SetText(text); Toast("Отчёт скопирован — вставьте его в чат поддержки.", "ok"); } catch { }
            };
        }

        // =====================================================================
        // Настройки
        // =====================================================================

        bool settingsSync;

        /// <summary>
        /// Checkbox handlers write changes into the settings, and the buttons here handle
        /// elevation, quitting, logs and updates.
        /// </summary>
        void WireSettings()
        {
            // Один обработчик на флажок: переносит его состояние в настройки.
            void Bind(string name, Action<Settings, bool> set)
            {
                F<CheckBox>(name).Click += async (s, e) =>
                {
                    // Ignored while RenderSettings is setting the boxes.
                    if (settingsSync) return;
                    bool on = F<CheckBox>(name).IsChecked == true;
                    await Do(() => C.SetSettings(st => set(st, on)));
                };
            }
            Bind("SetAutoConnect", (st, v) => st.AutoConnect = v);
            Bind("SetAutoSwitch", (st, v) => st.AutoSwitch = v);
            Bind("SetRefresh", (st, v) => st.RefreshOnStart = v);
            Bind("SetLan", (st, v) => st.AllowLan = v);

            F<CheckBox>("SetAutostart").Click += async (s, e) =>
            {
                // Without admin rights the click is undone and the admin prompt opens. The system
                // change runs first, and the setting is saved only if it succeeds. A failure
                // undoes the checkbox.
                bool on = F<CheckBox>("SetAutostart").IsChecked == true;
                if (!C.IsAdmin)
                {
                    F<CheckBox>("SetAutostart").IsChecked = !on;
                    F<Grid>("AdminModal").Visibility = Visibility.Visible;
                    return;
                }
                // Автозапуск меняем в фоне, чтобы не подвешивать окно.
                var ok = await Task.Run(() => Sys.SetAutostart(on));
                if (!ok)
                {
                    Toast("Не удалось изменить автозапуск.", "bad");
                    F<CheckBox>("SetAutostart").IsChecked = !on;
                    return;
                }
                await C.SetSettings(st => st.Autostart = on, false);
                Toast(on ? "CALVOTOR app будет запускаться вместе с Windows — сразу в трей." : "Автозапуск выключен.", "ok");
            };

            F<Button>("AdminBtn").Click += (s, e) =>
            {
                if (Sys.ElevateForSetup()) App.Quit();
                else Toast("Отменено.", "warn");
            };
            F<Button>("QuitBtn").Click += (s, e) => App.Quit();
            // Opens the log folder, ignoring any failure to start the process.
            F<Button>("LogsFolder").Click += (s, e) => { try { Process.Start(new ProcessStartInfo("explorer.exe", "\"" + Store.LogDir + "\"")); } catch { } };
            F<Button>("LogsCopy").Click += (s, e) => { try { Clipboard.SetText(F<TextBox>("LogsBox").Text); Toast("Журнал скопирован.", "ok"); } catch { } };

            F<Button>("UpdChip").Click += (s, e) => OpenUpdate();
            F<Button>("UpdLater").Click += (s, e) => CloseUpdate();

            F<Button>("UpdCheck").Click += async (s, e) =>
            {
                // A missing updater, or updates switched off, only shows a warning. "ready" opens
                // the modal. Otherwise a check runs and its resulting phase picks the toast.
                var u = App.Updates;
                if (u == null || !Updater.Enabled) { Toast("Это сборка для проверки — она не обновляется.", "warn"); return; }
                if (u.Phase == "ready") { OpenUpdate(); return; }
                await u.Run(true);
                if (u.Phase == "latest") Toast("У вас последняя версия — " + App.Version + ".", "ok");
                else if (u.Phase == "error") Toast("Не удалось проверить обновления: " + u.Error, "bad");
                else if (u.Phase == "ready") OpenUpdate();
            };
            F<Button>("UpdGo").Click += async (s, e) =>
            {
                // After an update, this button only closes the what's-new screen. Otherwise it
                // acts only in the "ready" phase, and the argument passed tells whether the window
                // is hidden.
                if (updDone) { CloseUpdate(); return; }
                var u = App.Updates;
                if (u == null || u.Phase != "ready") return;
                // Если обновление не встало, работает прежняя версия — сообщаем об этом.
                if (!await u.ApplyNow(!W.IsVisible)) Toast("Обновление не встало: " + u.Error + ". Работает прежняя версия.", "bad");
            };
        }

        // =====================================================================
        // Обновление
        // =====================================================================

        bool updDone;
        /// <summary>
        /// Version whose notes are in the panel, so the notes are refilled only when the offered
        /// version changes.
        /// </summary>
        string updNotesFor;
        /// <summary>
        /// Last update phase sent to the tray, so the tray is told only when the phase changes.
        /// </summary>
        string trayPhase;

        /// <summary>Показывает окно обновления, если о нём есть данные.</summary>
        public void OpenUpdate()
        {
            // Leaves the after-update mode before rendering. Without update info, only the chip
            // and the settings line are refreshed and the modal stays closed.
            updDone = false;
            RenderUpdate();
            if (App.Updates?.Info == null) return;
            F<Grid>("UpdateModal").Visibility = Visibility.Visible;
            // Шкалу перерисовываем после раскладки: до неё ширина дорожки нулевая.
            W.Dispatcher.BeginInvoke(new Action(RenderUpdate), DispatcherPriority.Loaded);
        }

        void CloseUpdate()
        {
            // After the what's-new screen, closing resets the flags and redraws, so the next
            // opening shows normal update mode.
            F<Grid>("UpdateModal").Visibility = Visibility.Collapsed;
            if (updDone) { updDone = false; updNotesFor = null; RenderUpdate(); }
        }

        /// <summary>Первый запуск новой версии: показывает, что нового.</summary>
        public void ShowUpdated(string from)
        {
            // updDone stops RenderUpdate from overwriting this screen. Later is hidden, so Escape
            // does not close it, and the bar fills to full after layout.
            updDone = true;
            F<TextBlock>("UpdEyebrow").Text = "ОБНОВЛЕНО";
            F<TextBlock>("UpdFromLabel").Text = "БЫЛА"; F<TextBlock>("UpdToLabel").Text = "ТЕПЕРЬ";
            F<TextBlock>("UpdFrom").Text = from; F<TextBlock>("UpdTo").Text = App.Version;
            F<TextBlock>("UpdSize").Text = "готово";
            FillNotes(C.Data.UpdateNotes, "Исправления и ускорение.");
            updNotesFor = null;
            F<TextBlock>("UpdStatus").Text = "Подписки, серверы и настройки на месте.";
            F<Button>("UpdLater").Visibility = Visibility.Collapsed;
            F<Button>("UpdGo").Content = "Отлично";
            F<Button>("UpdGo").IsEnabled = true;
            F<Grid>("UpdateModal").Visibility = Visibility.Visible;
            // At Loaded priority the track already has its width, so the animation runs to the
            // real end.
            W.Dispatcher.BeginInvoke(new Action(() => SetWire(1, true)), DispatcherPriority.Loaded);
        }

        void FillNotes(IEnumerable<string> notes, string empty)
        {
            var panel = F<StackPanel>("UpdNotes");
            panel.Children.Clear();
            // At most six notes are shown, and the placeholder text is used when there are none.
            var items = (notes ?? Enumerable.Empty<string>()).Take(6).ToList();
            if (items.Count == 0) items.Add(empty);
            foreach (var n in items)
            {
                // Пункт списка: цветная точка слева от текста.
                var row = new DockPanel { Margin = new Thickness(0, 0, 0, 7) };
                var dot = new Border { Width = 6, Height = 6, CornerRadius = new CornerRadius(3),
                    Background = (Brush)W.FindResource("Grad"), Margin = new Thickness(1, 6, 11, 0), VerticalAlignment = VerticalAlignment.Top };
                DockPanel.SetDock(dot, Dock.Left);
                row.Children.Add(dot);
                row.Children.Add(new TextBlock { Text = n, TextWrapping = TextWrapping.Wrap, Foreground = Ui.Soft, FontSize = 13 });
                panel.Children.Add(row);
            }
        }

        /// <summary>
        /// Sets the bar to frac of the track width, clamped to 0..1. A track of 400 with frac 0.25
        /// gives a bar of 100 and the head at 96. Running animations are cleared first, because an
        /// animated value overrides a directly set one.
        /// </summary>
        void SetWire(double frac, bool animate = false)
        {
            var wire = F<Grid>("UpdWire");
            double w = Math.Max(0, wire.ActualWidth) * Math.Max(0, Math.Min(1, frac));
            var bar = F<Border>("UpdBar");
            var head = F<Ellipse>("UpdHead");
            // С анимацией шкала заполняется с нуля; без неё ширина ставится сразу.
            if (animate)
            {
                var d = new Duration(TimeSpan.FromMilliseconds(900));
                var ease = new CubicEase { EasingMode = EasingMode.EaseInOut };
                bar.BeginAnimation(FrameworkElement.WidthProperty, new DoubleAnimation(0, w, d) { EasingFunction = ease });
                head.BeginAnimation(Canvas.LeftProperty, new DoubleAnimation(-4, w - 4, d) { EasingFunction = ease });
                return;
            }
            bar.BeginAnimation(FrameworkElement.WidthProperty, null);
            head.BeginAnimation(Canvas.LeftProperty, null);
            bar.Width = w;
            Canvas.SetLeft(head, w - 4);
        }

        /// <summary>
        /// Brings every update element in line with the updater's phase: the chip, the settings
        /// line, the check button and the tray. The modal content is refreshed only outside
        /// after-update mode.
        /// </summary>
        public void RenderUpdate()
        {
            var u = App.Updates;
            if (u == null) return;
            var info = u.Info;
            var ph = u.Phase;
            bool ready = ph == "ready" && info != null;

            // The chip shows only while an update is ready, downloading or being applied.
            F<Button>("UpdChip").Visibility = info != null && (ready || ph == "downloading" || ph == "applying")
                ? Visibility.Visible : Visibility.Collapsed;
            if (info != null) F<TextBlock>("UpdChipText").Text = (ph == "downloading" ? "↓ " : "⬆ ") + info.Version;
            F<Ellipse>("UpdChipDot").Fill = ready ? Ui.Green : Ui.Cyan;

            string verNote = ph == "latest" ? "последняя версия"
                : ready ? "готово обновление " + info.Version
                : ph == "downloading" && info != null ? "скачивается " + info.Version
                : ph == "checking" ? "проверяю обновления…"
                : ph == "error" ? "обновления: " + u.Error : "";
            F<TextBlock>("AboutLine").Text = "Версия " + App.Version
                + (verNote == "" ? "" : " · " + verNote)
                + " · ядро Xray " + (App.XrayVersion == "" ? "…" : App.XrayVersion)
                + " · журналы: " + Store.LogDir;
            var btn = F<Button>("UpdCheck");
            btn.Content = ready ? "Обновить до " + info.Version
                : ph == "checking" ? "Проверяю…"
                : ph == "downloading" ? "Скачиваю…" : "Проверить обновления";
            // The check button is disabled during checking, downloading and applying, and hidden
            // when updates are switched off.
            btn.IsEnabled = ph != "checking" && ph != "downloading" && ph != "applying";
            btn.Visibility = Updater.Enabled ? Visibility.Visible : Visibility.Collapsed;

            // Смена фазы обновления меняет и меню в трее.
            if (ph != trayPhase)
            {
                trayPhase = ph;
                App.UpdateTray();
            }

            if (updDone || info == null) return; // экран после обновления рисует ShowUpdated
            F<TextBlock>("UpdEyebrow").Text = info.Critical ? "ВАЖНОЕ ОБНОВЛЕНИЕ" : "ОБНОВЛЕНИЕ";
            F<TextBlock>("UpdFromLabel").Text = "СЕЙЧАС"; F<TextBlock>("UpdToLabel").Text = "НОВАЯ";
            F<TextBlock>("UpdFrom").Text = App.Version; F<TextBlock>("UpdTo").Text = info.Version;
            // "only new" is added when fewer files need downloading than the release holds.
            F<TextBlock>("UpdSize").Text = Ui.Bytes(info.NeedBytes) + (info.Need.Count < info.Files.Count ? " · только новое" : "");
            if (updNotesFor != info.Version) { FillNotes(info.Notes, "Исправления и ускорение."); updNotesFor = info.Version; }

            // While downloading, the bar shows done divided by total, so 3 of 12 MB gives 0.25. It
            // is full while applying or ready, and empty otherwise.
            double frac = ph == "downloading" && u.Total > 0 ? (double)u.Done / u.Total : ph == "applying" || ready ? 1 : 0;
            SetWire(frac);
            F<TextBlock>("UpdStatus").Text = ph == "downloading"
                ? "Скачиваю: " + Ui.Bytes(u.Done) + " из " + Ui.Bytes(u.Total) + " — можно пользоваться, VPN не трогаю."
                : ph == "applying" ? "Ставлю и перезапускаю…"
                : ph == "error" ? "Не вышло: " + u.Error + ". Попробую сам позже."
                : ready && u.Error != "" ? u.Error + ". Можно попробовать ещё раз."
                : ready && C.Engine.Status == "on" ? "Готово. VPN выключится на пару секунд и включится сам — на том же сервере."
                : ready ? "Готово. Перезапуск займёт пару секунд. Не сейчас — поставится само при следующем запуске." : "";
            // Critical updates hide Later, and OnKey then leaves the modal open on Escape.
            F<Button>("UpdLater").Visibility = info.Critical ? Visibility.Collapsed : Visibility.Visible;
            F<Button>("UpdGo").Content = ph == "applying" ? "Обновляю…" : "Перезапустить и обновить";
            F<Button>("UpdGo").IsEnabled = ready;
        }

        void RenderSettings()
        {
            // settingsSync brackets the checkbox updates made in code, so the click handlers
            // ignore them.
            settingsSync = true;
            F<CheckBox>("SetAutostart").IsChecked = C.S.Autostart;
            F<CheckBox>("SetAutoConnect").IsChecked = C.S.AutoConnect;
            F<CheckBox>("SetAutoSwitch").IsChecked = C.S.AutoSwitch;
            F<CheckBox>("SetRefresh").IsChecked = C.S.RefreshOnStart;
            F<CheckBox>("SetLan").IsChecked = C.S.AllowLan;
            settingsSync = false;
            var p = C.Engine.Ports;
            // Shows the live ports while connected and the configured ones otherwise.
            F<TextBlock>("PortsLine").Text = p != null && C.Engine.Status == "on"
                ? p.Socks + " / " + p.Http : C.S.SocksPort + " / " + C.S.HttpPort;
            F<TextBlock>("AdminLine").Text = C.IsAdmin ? "Разрешено — TUN работает, запуск без вопросов." : "Не разрешено. Нужно один раз для режима TUN.";
            F<Button>("AdminBtn").Visibility = C.IsAdmin ? Visibility.Collapsed : Visibility.Visible;
            // RenderUpdate below rewrites this line with the update note when an updater exists.
            // This text stays only when there is none.
            F<TextBlock>("AboutLine").Text = "Версия " + App.Version + " · ядро Xray " + (App.XrayVersion == "" ? "…" : App.XrayVersion) + " · журналы: " + Store.LogDir;
            RenderUpdate();
        }

        void OnLog(LogLine l)
        {
            // logLines is zero only before the first line, so the builder is cleared once.
            if (logLines == 0) logText.Clear();
            logText.AppendLine(l.T.ToString("HH:mm:ss") + "  " + l.Text);
            logLines++;
            // Past 400 lines, everything up to the first line break after one third of the text is
            // dropped. The count is then set to 260 rather than recounted.
            if (logLines > 400)
            {
                string all = logText.ToString();
                logText.Clear().Append(all.Substring(all.IndexOf('\n', all.Length / 3) + 1));
                logLines = 260;
            }
            // The box is refreshed only while the settings panel is open.
            if (view == "settings")
            {
                var box = F<TextBox>("LogsBox");
                box.Text = logText.ToString();
                box.ScrollToEnd();
            }
        }

        // =====================================================================
        // Палитра команд
        // =====================================================================

        void WirePalette()
        {
            F<Button>("PaletteBtn").Click += (s, e) => OpenPalette();
            // Only a click on the backdrop itself closes the palette. Clicks inside its content
            // have a different OriginalSource.
            F<Grid>("Palette").MouseLeftButtonDown += (s, e) => { if (e.OriginalSource == F<Grid>("Palette")) ClosePalette(); };

            var input = F<TextBox>("PaletteInput");
            // Typing moves the selection back to the first match.
            input.TextChanged += (s, e) => { paletteSel = 0; FilterPalette(true); };
            input.PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Down) { paletteSel = Math.Min(paletteSel + 1, palette.Count - 1); FilterPalette(false); e.Handled = true; }
                if (e.Key == Key.Up) { paletteSel = Math.Max(paletteSel - 1, 0); FilterPalette(false); e.Handled = true; }
                if (e.Key == Key.Return && palette.Count > 0)
                {
                    // The action is taken before the palette closes and runs after it, so panels
                    // it opens are not covered.
                    var act = palette[paletteSel].Run;
                    ClosePalette();
                    act();
                    e.Handled = true;
                }
            };
            F<ListBox>("PaletteList").PreviewMouseLeftButtonUp += (s, e) =>
            {
                if ((e.OriginalSource as FrameworkElement)?.DataContext is PaletteVm pv)
                {
                    ClosePalette();
                    pv.Run();
                }
            };
        }

        /// <summary>
        /// The list is rebuilt on each opening, so the toggle title and server entries match the
        /// current state. srv is a per-loop copy, so each entry selects its own server.
        /// </summary>
        void OpenPalette()
        {
            paletteAll = new List<PaletteVm>
            {
                new PaletteVm { Title = C.Engine.Status == "on" ? "Отключить" : "Подключить", Hint = "пробел", Run = async () => await Toggle() },
                new PaletteVm { Title = "⚡ Самый быстрый сервер", Hint = "гонка", Run = () => F<Button>("FastestBtn").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent)) },
                new PaletteVm { Title = "Режим: TUN — весь компьютер", Run = async () => await SetMode("tun") },
                new PaletteVm { Title = "Режим: системный прокси", Run = async () => await SetMode("proxy") },
                new PaletteVm { Title = "Маршрут: всё через VPN", Run = async () => await Do(() => C.SetSettings(x => x.Route = "global")) },
                new PaletteVm { Title = "Маршрут: умный (Россия напрямую)", Run = async () => await Do(() => C.SetSettings(x => x.Route = "smart")) },
                new PaletteVm { Title = "Добавить из буфера", Hint = "Ctrl+V", Run = async () => await PasteClipboard() },
                new PaletteVm { Title = "Пинг всех серверов", Run = async () => { Show("servers"); await RunPing(); } },
                new PaletteVm { Title = "Проверить, что мешает", Hint = "диагностика", Run = () => { Show("doctor"); F<Button>("RunDiag").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent)); } },
                new PaletteVm { Title = "Поддержка в Telegram", Run = () => Support("tg") },
            };
            foreach (var s in C.Store.All().Where(x => x.Supported))
            {
                var (flag, label) = Ui.SplitFlag(s.Name);
                var srv = s;
                paletteAll.Add(new PaletteVm { Title = label, Hint = s.Label, Flag = Ui.Flag(flag), Run = async () => await Do(async () => { await C.Select(srv); if (C.Engine.Status == "off") await C.Connect(); }) });
            }
            F<TextBox>("PaletteInput").Text = "";
            paletteSel = 0;
            FilterPalette(true);
            F<Grid>("Palette").Visibility = Visibility.Visible;
            F<TextBox>("PaletteInput").Focus();
        }

        void ClosePalette() => F<Grid>("Palette").Visibility = Visibility.Collapsed;

        void FilterPalette(bool refilter = true)
        {
            // Показываем не больше 60 совпадений.
            string q = (F<TextBox>("PaletteInput").Text ?? "").Trim().ToLowerInvariant();
            // Matches title and hint together, in any letter case.
            var found = paletteAll.Where(p => q == "" || (p.Title + " " + p.Hint).ToLowerInvariant().Contains(q)).Take(60).ToList();
            // The selection is clamped to the matches: 5 matches with a selection of 9 gives 4,
            // and no matches gives 0.
            paletteSel = Math.Max(0, Math.Min(paletteSel, found.Count - 1));
            palette.Clear();
            for (int i = 0; i < found.Count; i++)
            {
                // Only the selected row gets the tinted background, and all others are cleared.
                found[i].Bg = i == paletteSel ? (Brush)new BrushConverter().ConvertFromString("#1A38D4DE") : Ui.Clear;
                palette.Add(found[i]);
            }
            if (palette.Count > 0) F<ListBox>("PaletteList").ScrollIntoView(palette[paletteSel]);
        }

        // =====================================================================

        public void RenderAll()
        {
            // Status and home are always redrawn. The server list is rebuilt only when its
            // signature changed, and otherwise only the selection highlight moves.
            RenderStatus();
            RenderHome();
            if (view == "servers")
            {
                // groupsDirty stores the new signature as it checks, so it is called only where a
                // rebuild follows. When the list is empty it is skipped, and the next check then
                // reports a change.
                if (groups.Count == 0 || groupsDirty()) RenderServers();
                else RefreshSelection();
            }
            if (view == "settings") RenderSettings();
            if (view == "feed") RenderRules();
            if (view == "apps") F<Border>("AppsBanner").Visibility = C.S.Mode == "tun" ? Visibility.Collapsed : Visibility.Visible;
        }

        string groupsSig;

        /// <summary>
        /// The signature joins each subscription's id, update time and server count, then the
        /// manual count and the sort flag, for example "a:100:5|b:200:3|2|False". Pings and
        /// selection are not part of it.
        /// </summary>
        bool groupsDirty()
        {
            string sig = string.Join("|", C.Data.Subs.Select(s => s.Id + ":" + s.UpdatedAt + ":" + s.Servers.Count)) + "|" + C.Data.Manual.Count + "|" + C.S.SortByPing;
            if (sig == groupsSig) return false;
            groupsSig = sig;
            return true;
        }
    }
}
