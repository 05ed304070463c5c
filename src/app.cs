/*
 * Starts the tray client. Main first handles one-shot command-line modes (self-tests, uninstall,
 * task registration, applying an update package) and returns their exit codes. It then finishes a
 * pending move or update, hands off to the scheduler task when not elevated, and claims a named
 * mutex so only one instance per data space runs. The surviving instance builds the Controller,
 * Shell and tray icon, shows the window whenever a later launch sets the named event, and
 * registers a global hotkey. It schedules auto-connect, subscription refresh and update checks on
 * the WPF dispatcher. Static fields C, shell, tray and Updates are shared by every handler, and
 * shutdown happens only through Quit or RestartForUpdate.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Application = System.Windows.Application;

namespace BrasaVel;

public static class App
{
    public const string Version = "2.3.1";

    /// <summary>
    /// Set by Quit and RestartForUpdate just before shutdown starts; nothing here ever resets it.
    /// </summary>
    public static bool Quitting;
    /// <summary>
    /// True when launched with --after-update; Shots uses it to keep only the "updated" and
    /// "settings" views.
    /// </summary>
    public static bool AfterUpdate;

    static Controller C;
    static Shell shell;
    public static UpdateFlow Updates;
    static NotifyIcon tray;
    static Icon iconOn, iconOff;
    /// <summary>
    /// Held for the whole process lifetime; it is released early only before relaunching into a
    /// freshly applied update.
    /// </summary>
    static Mutex single;
    /// <summary>
    /// Auto-reset event that later launches set to bring this instance's window forward.
    /// </summary>
    static EventWaitHandle showSignal;
    /// <summary>
    /// Stays empty until the background read in ReadXrayVersion succeeds, and stays empty if it
    /// fails.
    /// </summary>
    public static string XrayVersion = "";
    public static readonly string AssetsDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets");

    [DllImport("user32.dll")] static extern bool RegisterHotKey(IntPtr hWnd, int id, uint mods, uint vk);
    [DllImport("user32.dll")] static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    [STAThread]
    public static int Main(string[] args)
    {
        // Режим самопроверки без GUI: --selftest ...
        if (args.Length > 1 && args[0] == "--selftest") return SelfTest.Run(args.Skip(1).ToArray());
        if (args.Contains("--tun-test")) return TunTest.Run();
        if (args.Contains("--chain-test")) return ChainTest.Run();

        // Деинсталляция: GUI-фаза и её подъём с правами — до всего остального
        int us = Array.IndexOf(args, "--uninstall-admin");
        // The argument after --uninstall-admin is parsed as an int and becomes 0 when it is
        // missing or not numeric.
        if (us >= 0) { Uninstaller.AdminPart(us + 1 < args.Length && int.TryParse(args[us + 1], out var par) ? par : 0); return 0; }
        if (args.Contains("--uninstall")) return Uninstaller.Run(args.Contains("--quiet"));
        if (args.Contains("--register-tasks")) return Sys.RegisterTasks();

        // Помощник обновления: применить пакет
        int apply = Array.IndexOf(args, "--apply-update");
        // An --apply-update with no path after it exits with code 1.
        if (apply >= 0) return apply + 1 < args.Length ? Updater.ApplyHelper(args[apply + 1]) : 1;

        // После обновления: дождаться выхода старого процесса и подчистить временное
        int aft = Array.IndexOf(args, "--after-update");
        AfterUpdate = aft >= 0;
        // Waits at most 20 seconds for the old process; if it has already exited, GetProcessById
        // throws and startup simply continues.
        if (aft >= 0 && aft + 1 < args.Length && int.TryParse(args[aft + 1], out var oldPid))
            try { using (var p = Process.GetProcessById(oldPid)) p.WaitForExit(20000); } catch { }
        Updater.Cleanup();
        Install.RemoveLegacy(Updater.InstallDir);

        // Переезд из старой папки в Program Files — здесь же, до запуска GUI
        bool admin = Sys.IsAdmin();
        // When elevated and still running from the legacy folder, the code moves itself, registers
        // tasks with the moved exe, and starts the moved copy. The copy gets --after-update with
        // this PID so it waits for this process to exit first. On any failure the move is logged
        // and startup continues from the legacy folder.
        if (admin && Install.Same(Updater.InstallDir, Install.LegacyDir))
        {
            try
            {
                Engine.KillOrphans();
                var moved = Install.MoveFromLegacy(Updater.InstallDir, Version);
                using (var reg = Process.Start(new ProcessStartInfo(moved, "--register-tasks") { UseShellExecute = false, CreateNoWindow = true })) reg.WaitForExit(30_000);
                // Only these three flags are forwarded; for example, "--hidden --foo --resume"
                // becomes "--hidden --resume".
                var keep = string.Join(" ", args.Where(a => a == "--setup-task" || a == "--hidden" || a == "--resume"));
                Process.Start(new ProcessStartInfo(moved, "--after-update " + Process.GetCurrentProcess().Id + (keep == "" ? "" : " " + keep)) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(moved)! });
                UpdateFlow.Log("переезд: " + Updater.InstallDir + " → " + Install.ProgramDir);
                return 0;
            }
            catch (Exception e) { UpdateFlow.Log("переезд в Program Files не вышел: " + e.Message); }
        }
        // После обновления задачи привязаны к новому пути
        if (admin) Sys.FixTasks();

        // Установочный прогон: привязал автозапуск по задаче и выходит
        if (args.Contains("--setup-task"))
        {
            Engine.KillOrphans();
            bool okTask = Sys.RegisterTask();
            if (okTask) { Thread.Sleep(300); Sys.RunTask(); }
            else Process.Start(new ProcessStartInfo(Sys.ExePath, "--no-task") { UseShellExecute = false });
            return okTask ? 0 : 1;
        }

        // Без прав: запуск через задачу планировщика, если она указывает на этот exe
        if (!admin && !args.Contains("--no-task"))
        {
            var target = Sys.TaskTarget("CALVOTOR app");
            if (target != null && Install.Same(target, Sys.ExePath) && Sys.RunTask()) return 0;
        }

        // AV_USERDATA выносит состояние в отдельное «пространство»
        // со своими мьютексом и событием показа.
        // Без переменной имя мьютекса то же, что прежде.
        string space = Environment.GetEnvironmentVariable("AV_USERDATA") == null ? "" : "." + Links.Sha(Store.Dir);
        // initiallyOwned is true, so "first" tells whether this process created the mutex or found
        // it already held.
        single = new Mutex(true, @"Local\BrasaVel.single" + space, out bool first);
        if (!first)
        {
            // A second launch only pokes the running instance to show its window; any error
            // opening the event is swallowed, and this launch exits either way.
            try { EventWaitHandle.OpenExisting(@"Local\BrasaVel.show" + space).Set(); } catch { }
            return 0;
        }
        showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\BrasaVel.show" + space);
        return Gui.RunWindow(args, admin);
    }

    /// <summary>
    /// The window's part of Main, in a class of its own: the cache of its lambdas holds WPF
    /// delegate types, so the command-line modes in Main start without loading WPF.
    /// </summary>
    static class Gui
    {
        internal static int RunWindow(string[] args, bool admin)
        {
            // With explicit shutdown, hiding or closing the window never ends the app; only Quit and
            // RestartForUpdate call Shutdown.
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };

            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                // Crashes are appended to app.log with a timestamp; logging errors are ignored so the
                // handler itself never throws.
                try { File.AppendAllText(Path.Combine(Store.LogDir, "app.log"), DateTime.Now + "  ПАДЕНИЕ  " + e.ExceptionObject + Environment.NewLine); } catch { }
            };
            TaskScheduler.UnobservedTaskException += (s, e) =>
            {
                try { File.AppendAllText(Path.Combine(Store.LogDir, "app.log"), DateTime.Now + "  задача  " + e.Exception + Environment.NewLine); } catch { }
                // Marking the exception observed keeps an unawaited failed task from escalating after
                // it has been logged.
                e.SetObserved();
            };
            app.DispatcherUnhandledException += (s, e) =>
            {
                try { File.AppendAllText(Path.Combine(Store.LogDir, "app.log"), DateTime.Now + "  " + e.Exception + Environment.NewLine); } catch { }
                // shell can still be null if a dispatcher exception happens before the Shell is
                // created, hence the null-conditional call.
                shell?.Toast("Ошибка: " + e.Exception.Message, "bad");
                // Marking it handled keeps the process running after a UI-thread exception.
                e.Handled = true;
            };

            C = new Controller { IsAdmin = admin };

            bool hidden = args.Contains("--hidden");

            // Готовый пакет ставим до показа окна
            var pending = Updater.StagedAtStart(C.Data.UpdateReady);

            // A staged package is applied before any window appears. On failure, UpdateReady is
            // cleared and saved and the package is dropped, so the next start does not retry it.
            if (pending != null)
            {
                try
                {
                    Updater.Apply(pending);
                    Updater.Drop();
                    UpdateFlow.Finish(C, pending, false);
                    // The mutex must be released before relaunching, or the new process would see it
                    // held and exit as a second instance.
                    single.ReleaseMutex();
                    Updater.Relaunch(hidden);
                    return 0;
                }
                catch (Exception e)
                {
                    UpdateFlow.Log("обновление при запуске не встало: " + e.Message);
                    C.Data.UpdateReady = null; C.Store.Save(); Updater.Drop();
                }
            }
            C.RecoverProxy();
            shell = new Shell(C);
            shell.Hidden = () =>
            {
                // TrayHinted is persisted, so the "still running in the tray" balloon appears only the
                // first time the window is hidden.
                if (!C.Data.TrayHinted) { C.Data.TrayHinted = true; C.Store.Save(false);
                    tray.ShowBalloonTip(5000, "AV app работает в трее",
                        "VPN не отключён. Иконка — возле часов; Ctrl+Alt+V — включить или выключить.",
                        ToolTipIcon.Info); }
            };
            SetupTray();
            ReadXrayVersion();
            SetupUpdates();

            // Background thread blocks on the show event and marshals ShowWindow to the UI thread on
            // each signal; IsBackground keeps it from holding the process open.
            new Thread(() =>
            {
                while (true)
                {
                    showSignal.WaitOne();
                    app.Dispatcher.BeginInvoke(new Action(() => shell.ShowWindow()));
                }
            }) { IsBackground = true }.Start();

            shell.W.SourceInitialized += (s, e) =>
            {
                IntPtr h = new WindowInteropHelper(shell.W).Handle;
                // Modifiers are Alt, Control and no-repeat from the Win32 RegisterHotKey flags, with
                // hotkey id 1.
                RegisterHotKey(h, 1, 0x0001 | 0x0002 | 0x4000, 0x56); // Ctrl+Alt+V
                HwndSource.FromHwnd(h).AddHook((IntPtr hwnd, int msg, IntPtr wp, IntPtr lp, ref bool handled) =>
                {
                    // 0x0312 is WM_HOTKEY; the id check makes sure only this app's hotkey toggles the
                    // connection.
                    if (msg == 0x0312 && wp.ToInt32() == 1) { shell.ToggleFromOutside(); handled = true; }
                    return IntPtr.Zero;
                });
            };
            // A hidden start still creates the window handle, so SourceInitialized fires and the
            // hotkey works without showing the window.
            if (hidden) new WindowInteropHelper(shell.W).EnsureHandle(); else shell.W.Show();

            // Runs at ApplicationIdle, after the window and tray are ready.
            app.Dispatcher.BeginInvoke(new Action(async () =>
            {
                // Первый запуск: чтобы не смотреть в пустой счётчик, сразу к серверам
                if (C.Data.Subs.Count + C.Data.Manual.Count == 0) shell.GoTo("servers");

                // The admin prompt appears only for a visible start in TUN mode without elevation; a
                // hidden start skips it.
                if (!admin && C.S.Mode == "tun" && !hidden)
                    ((FrameworkElement)shell.W.FindName("AdminModal")).Visibility = Visibility.Visible;

                _ = Autos();

                // После обновления — сводка релиза: на скрытом старте всплывающим сообщением в трее
                if (C.Data.UpdatedFrom != null)
                {
                    // UpdatedFrom is cleared and saved before anything is shown, so the release
                    // summary appears only once.
                    var from = C.Data.UpdatedFrom; C.Data.UpdatedFrom = null; C.Store.Save(false);
                    if (hidden) tray.ShowBalloonTip(6000, "AV app обновлён до " + Version, Clip(string.Join(" · ", C.Data.UpdateNotes ?? new()), 250), ToolTipIcon.Info);
                    else shell.ShowUpdated(from);
                }
                // Resume comes from the stored flag or from --resume, and the flag is cleared so it
                // applies to one start only.
                bool resume = C.Data.ResumeAfterUpdate || args.Contains("--resume");
                if (resume) { C.Data.ResumeAfterUpdate = false; C.Store.Save(false); }
                // Connects only when a server is selected, and in TUN mode only when elevated; the 800
                // ms delay comes before Connect, and failures become a toast.
                if (C.S.AutoConnect || resume)
                    if (C.Data.Selected != null && (admin || C.S.Mode != "tun"))
                    {
                        await Task.Delay(800);
                        try { await C.Connect(); } catch (Exception x) { shell.Toast(x.Message, "bad"); }
                    }
            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);

            // Every 10 minutes, a subscription is refreshed once its age exceeds its interval in
            // hours, or 12 hours when Meta is missing or the interval is not positive. For example, an
            // interval of 6 and UpdatedAt 7 hours ago gives 25,200,000 > 21,600,000, so it refreshes.
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(10) };
            timer.Tick += async (s, e) =>
            {
                // ToList iterates over a copy, so RefreshSub can change C.Data.Subs during the loop; a
                // failed refresh is retried on the next tick.
                foreach (var sub in C.Data.Subs.ToList())
                {
                    int hours = sub.Meta?.Interval > 0 ? sub.Meta.Interval : 12;
                    if (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - sub.UpdatedAt > (long)hours * 3600_000)
                        try { await C.RefreshSub(sub); } catch { }
                }
            };
            timer.Start();

            if (Environment.GetEnvironmentVariable("AV_SHOT") != null) Shots(app);

            app.Run();
            return 0;
        }
    }

    static void Shots(Application app)
    {
        string dir = Environment.GetEnvironmentVariable("AV_SHOT")!;
        // После обновления снимаем только «Обновлено» и настройки
        string[] views = (Environment.GetEnvironmentVariable("AV_SHOT_VIEWS") ?? "home,servers").Split(',');
        if (AfterUpdate) views = views.Where(v => v == "updated" || v == "settings").ToArray();
        app.Dispatcher.BeginInvoke(new Action(async () =>
        {
            string add = Environment.GetEnvironmentVariable("AV_SHOT_ADD");
            // The add report lists each subscription entry as key and value, then the added key
            // count and the error count.
            if (!string.IsNullOrEmpty(add))
            {
                var rep = await C.AddText(add);
                File.WriteAllText(Path.Combine(dir, "add-report.txt"),
                    string.Join(" | ", rep.Subs.Select(x => x.Key + ": " + x.Value)) + " | ключей: " + rep.Added + " | ошибок: " + rep.Errors.Count);
            }
            await Task.Delay(1500);
            foreach (var v in views)
            {
                if (v == "update" || v == "apply")
                {
                    // Waits up to 60 × 500 ms = 30 seconds for the update to reach "ready", then
                    // opens the panel regardless.
                    for (int i = 0; i < 60 && Updates?.Phase != "ready"; i++) await Task.Delay(500);
                    shell.OpenUpdate();
                    if (v == "apply")
                    {
                        ((System.Windows.Controls.Button)shell.W.FindName("UpdGo")).RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                        // Clicking UpdGo starts installing; the capture happens mid-install to
                        // show the progress frame.
                        await Task.Delay(300); // перехватили до завершения — нужен кадр «ставлю»
                    }
                }
                else if (v == "updated") { if (!AfterUpdate) shell.ShowUpdated("2.1.0"); /* после настоящего обновления панель уже открыта */ }
                else shell.GoTo(v);
                if (v == "doctor")
                    ((System.Windows.Controls.Button)shell.W.FindName("RunDiag")).RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                // The diagnostics view waits 9 s and "apps" waits 4 s so results can render; other
                // views wait 1.5 s.
                await Task.Delay(v == "doctor" ? 9000 : v == "apps" ? 4000 : 1500);
                var fe = (FrameworkElement)shell.W.Content;
                var dpi = VisualTreeHelper.GetDpi(fe);
                // The bitmap is sized in device pixels; for example, 800 units wide at DpiScaleX
                // 1.5 gives 1200 pixels.
                var bmp = new RenderTargetBitmap((int)(fe.ActualWidth * dpi.DpiScaleX), (int)(fe.ActualHeight * dpi.DpiScaleY),
                    dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
                bmp.Render(fe);
                var enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(bmp));
                using var f = File.Create(Path.Combine(dir, v + ".png"));
                enc.Save(f);
            }
            var me = Process.GetCurrentProcess(); me.Refresh();
            // Working set and private memory are reported in whole MB, with bytes divided by
            // 1048576 and truncated.
            File.WriteAllText(Path.Combine(dir, "memory.txt"), $"WS {me.WorkingSet64/1048576} MB, private {me.PrivateMemorySize64/1048576} MB");
            // The app quits after capturing unless AV_SHOT_EXIT is exactly "0".
            if (Environment.GetEnvironmentVariable("AV_SHOT_EXIT") != "0") Quit();
        }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    // ===== Автозадачи при старте: обновить подписки, затем пинг =====
    static async Task Autos()
    {
        // Subscriptions are refreshed before the auto-ping, so the ping runs against the refreshed
        // server list.
        if (C.S.RefreshOnStart && C.Data.Subs.Count > 0) await C.RefreshAll();
        await shell.AutoPing();
    }

    // ===== Обновление =====
    static void SetupUpdates()
    {
        Updates = new UpdateFlow(C);
        // The handler is marshalled onto the dispatcher, so rendering and tray calls run on the UI
        // thread whatever thread raises Changed.
        Updates.Changed += () => Application.Current.Dispatcher.BeginInvoke(new Action(() =>
        {
            shell.RenderUpdate();
            var info = Updates.Info;
            if (Updates.Phase == "ready" && info != null)
            {
                // A critical update opens the panel when the window is visible. When hidden, a
                // balloon appears once per version, tracked by UpdateNotified.
                if (shell.W.IsVisible && info.Critical) shell.OpenUpdate();
                else if (!shell.W.IsVisible && C.Data.UpdateNotified != info.Version)
                {
                    C.Data.UpdateNotified = info.Version; C.Store.Save(false);
                    tray.ShowBalloonTip(8000, "Обновление AV app " + info.Version,
                        "Скачано и готово. Нажмите, чтобы установить, — займёт пару секунд. Или само поставится при следующем запуске.",
                        ToolTipIcon.Info);
                }
            }
        }));
        // With updates disabled, the Changed handler stays wired but no checks are scheduled.
        if (!Updater.Enabled) return;
        // The first check is one-shot after 3 s when AV_UPDATE_URL is set, otherwise after 20 s;
        // after that, checks repeat every 6 hours.
        var first = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(Environment.GetEnvironmentVariable("AV_UPDATE_URL") != null ? 3 : 20) };
        first.Tick += (s, e) => { first.Stop(); Updates.Run(false); };
        first.Start();
        var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromHours(6) };
        t.Tick += (s, e) => Updates.Run(false);
        t.Start();
    }

    public static void RestartForUpdate(bool hidden)
    {
        Quitting = true;
        // A relaunch failure is only logged; the app still shuts down.
        try { Updater.Relaunch(hidden); } catch (Exception e) { UpdateFlow.Log("перезапуск: " + e.Message); }
        // Hiding the icon before disposing it removes it from the notification area right away.
        if (tray != null) { tray.Visible = false; tray.Dispose(); }
        Application.Current.Shutdown();
    }

    /// <summary>
    /// An empty string becomes a stock phrase. A longer string is cut to n−1 characters plus "…";
    /// for example, 300 characters with n = 250 yields 249 characters plus the ellipsis.
    /// </summary>
    static string Clip(string s, int n) => s.Length <= n ? (s == "" ? "Исправления и ускорение." : s) : s.Substring(0, n - 1) + "…";

    // ===== Трей =====
    static void SetupTray()
    {
        iconOn = LoadIcon("tray-on.ico"); iconOff = LoadIcon("tray-off.ico");
        tray = new NotifyIcon { Icon = iconOff, Visible = true, Text = "AV app — отключено" };
        tray.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) shell.ShowWindow(); };
        // A balloon click opens the window, and also the update panel when an update is ready.
        tray.BalloonTipClicked += (s, e) => { shell.ShowWindow(); if (Updates?.Phase == "ready") shell.OpenUpdate(); };
        UpdateTray();
    }
    static Icon LoadIcon(string name)
    {
        string p = Path.Combine(AssetsDir, name);
        // Falls back to the generic application icon when the file is missing or cannot be loaded
        // at 32×32.
        try { return File.Exists(p) ? new Icon(p, 32, 32) : SystemIcons.Application; } catch { return SystemIcons.Application; }
    }

    public static void UpdateTray()
    {
        // A no-op until SetupTray has created the icon.
        if (tray == null) return;
        bool on = C.Engine.Status == "on";
        tray.Icon = on ? iconOn : iconOff;
        Server sel = C.Store.Find(C.Data.Selected);
        // When connected, the second part of Ui.SplitFlag on the selected server's name goes on a
        // second line.
        string point = on ? "AV app — подключено" + (sel != null ? "\n" + Ui.SplitFlag(sel.Name).rest : "") : "AV app — отключено";
        // NotifyIcon text in .NET Framework is limited to 63 characters, so longer text is
        // truncated.
        tray.Text = point.Length > 63 ? point.Substring(0, 63) : point;

        // The menu is rebuilt on every call so the labels and checkmarks match the current state.
        var menu = new ContextMenuStrip();
        menu.Items.Add(on ? "Отключить" : "Подключить", null, (s, e) => shell.ToggleFromOutside());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Показать окно", null, (s, e) => shell.ShowWindow());

        var tun = new ToolStripMenuItem("Режим TUN — весь компьютер") { Checked = C.S.Mode == "tun" };
        tun.Click += async (s, e) =>
        {
            // Without elevation, TUN cannot be switched on here, so the window is shown instead.
            if (C.IsAdmin) await C.SetSettings(x => x.Mode = "tun");
            else shell.ShowWindow();
        };
        var prox = new ToolStripMenuItem("Режим системного прокси") { Checked = C.S.Mode != "tun" };
        prox.Click += async (s, e) => await C.SetSettings(x => x.Mode = "proxy");
        menu.Items.Add(tun); menu.Items.Add(prox);

        menu.Items.Add(new ToolStripSeparator());
        // The install item appears only when an update is ready and its info is known.
        if (Updates?.Phase == "ready" && Updates.Info != null)
            menu.Items.Add("⬆ Обновить до " + Updates.Info.Version, null, (s, e) => { shell.ShowWindow(); shell.OpenUpdate(); });
        menu.Items.Add("Выход", null, (s, e) => Quit());

        var old = tray.ContextMenuStrip;
        tray.ContextMenuStrip = menu;
        // The previous menu is disposed only after the new one is attached.
        old?.Dispose();
    }

    // Версия ядра читается в фоне один раз при запуске
    static void ReadXrayVersion()
    {
        Task.Run(() =>
        {
            try
            {
                using (var p = Process.Start(new ProcessStartInfo(Engine.Xray, "version") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true })!)
                {
                    // Takes the first token starting with a digit after "Xray "; for example,
                    // "Xray 1.2.3 (x)" gives "1.2.3".
                    var m = Regex.Match(p.StandardOutput.ReadToEnd(), @"Xray (\d[\w.]*)");
                    XrayVersion = m.Success ? m.Groups[1].Value : "";
                }
            }
            catch { }
        });
    }

    public static async void Quit()
    {
        Quitting = true;
        // Engine stop errors are ignored so the tray cleanup and shutdown always run.
        try { await C.Engine.Stop(); } catch { }
        if (tray != null) { tray.Visible = false; tray.Dispose(); }
        Application.Current.Shutdown();
    }
}
