/*
 * View models that WPF bindings read for server rows, groups, race and radar bars, traffic flows,
 * app routing, checks and palette entries, plus a static Ui class of shared brushes and formatting
 * helpers. ServerVm reads a Server once in its constructor, using Ui.SplitFlag and Ui.Flag to turn
 * a leading flag emoji into a cached image and a cleaned title. Properties derived from mutable
 * state (ping, route, check state) are recomputed on every read, so each setter calls Raise with
 * the names of every property that depends on it. RaceVm, RadarVm, FlowVm and PaletteVm raise
 * nothing, so their values must be set before they are shown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BrasaVel
{
    // ── item view models ──────────────────────────────────────────────
    public class ServerVm : Vm
    {
        public Server S;
        public string  SubId;
        public string  Id => S.Id;

        public ImageSource Flag { get; }
        public string NoFlagGlyph { get; }
        public string Title { get; }
        public string Label { get; }
        public string Tip { get; }

        public bool IsNotice     => S.Notice;
        public TextWrapping TitleWrap => S.Notice ? TextWrapping.Wrap : TextWrapping.NoWrap;
        public Visibility   LabelVisibility => S.Notice ? Visibility.Collapsed : Visibility.Visible;
        /// <summary>
        /// Unsupported servers are dimmed to half opacity, but notice rows always stay fully opaque
        /// whatever their Supported flag.
        /// </summary>
        public double RowOpacity => (!S.Supported && !S.Notice) ? 0.5 : 1;

        bool selected;
        public bool IsSelected { get => selected; set => Set(ref selected, value); }

        int? ping;
        bool running;
        /// <summary>
        /// Ping feeds PingText, PingFg and PingBg, so all three are raised; Running only affects
        /// text and foreground, so PingBg is not raised there.
        /// </summary>
        public int? Ping { get => ping; set { ping = value; Raise("PingText"); Raise("PingFg"); Raise("PingBg"); } }
        public bool Running { get => running; set { running = value; Raise("PingText"); Raise("PingFg"); } }
        /// <summary>
        /// While a measurement is running the text shows dots and a cyan colour in place of the
        /// last result.
        /// </summary>
        public string PingText => running ? "···" : Ui.PingText(ping);
        public Brush PingFg => running ? Ui.Cyan : Ui.PingColors(ping).Fg;
        public Brush PingBg => Ui.PingColors(ping).Bg;

        public ServerVm(Server s, string subId)
        {
            S = s; SubId = subId;
            // Example: "🇳🇱 Amsterdam" gives flag "nl" and name "Amsterdam"; a name with no flag
            // gives an empty code, so Flag is null.
            var (flag, name) = Ui.SplitFlag(s.Name);
            Flag = Ui.Flag(flag);
            // Notices get the info glyph, rows whose flag image is missing get a diamond, and rows
            // with an image get no glyph.
            NoFlagGlyph = s.Notice ? "ℹ" : Flag == null ? "◆" : "";
            // A name that was only a flag leaves an empty remainder, so the full name is used
            // instead.
            Title = s.Notice ? s.Name : (name != "" ? name : s.Name);
            Label = s.Supported ? s.Label : s.Why;
            // The tooltip adds address and port only when Address is non-empty; unsupported
            // servers show the reason instead.
            Tip = s.Supported ? s.Label + (s.Address != "" ? " · " + s.Address + ":" + s.Port : "") : s.Why;
        }
    }

    public class GroupVm : Vm
    {
        public string Id;
        public string Title { get; set; }
        public string Subtitle { get; set; }
        public string Announce { get; set; }
        public Brush SubtitleBrush { get; set; } = Ui.Muted;
        public Visibility AnnounceVisibility => !string.IsNullOrEmpty(Announce) ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// Header actions appear only for groups backed by a Sub.
        /// </summary>
        public Visibility HeadActions => Sub != null ? Visibility.Visible : Visibility.Collapsed;
        public ObservableCollection<ServerVm> Servers { get; } = new ObservableCollection<ServerVm>();
        public Sub Sub;
        public bool IsJson;

        /// <summary>
        /// The links and JSON toggles mirror each other: exactly one of the pair is highlighted,
        /// chosen by IsJson.
        /// </summary>
        public Brush LinksBg => IsJson ? Ui.Clear   : Ui.CyanBg;
        public Brush LinksFg => IsJson ? Ui.Muted   : Ui.Text;
        public Brush JsonBg  => IsJson ? Ui.CyanBg  : Ui.Clear;
        public Brush JsonFg  => IsJson ? Ui.Text    : Ui.Muted;

        bool busy;
        public bool   Busy { get => busy; set { busy = value; Raise("Busy"); Raise("RefreshGlyph"); } }
        public string RefreshGlyph => "⟳";
    }

    public class RaceVm
    {
        public ImageSource Flag { get; set; }
        public string Title { get; set; }
        public double BarWidth { get; set; }
        public string Result { get; set; }
        public Brush TitleBrush { get; set; } = Ui.Soft;
        public Brush ResultBrush { get; set; } = Ui.Muted;
        public double RowOpacity { get; set; } = 1;
    }

    public class RadarVm
    {
        public string Name { get; set; }
        public double BarWidth { get; set; }
        public string Count { get; set; }
    }

    public class FlowVm
    {
        public Flow F;
        public string Time => F.T.ToString("HH:mm:ss");
        /// <summary>
        /// Only "vpn" and "block" are recognised; any other route, null included, is shown as
        /// DIRECT.
        /// </summary>
        public string Badge => F.Route == "vpn" ? "VPN" : F.Route == "block" ? "BLOCK" : "DIRECT";
        public Brush BadgeFg => F.Route == "vpn" ? Ui.Cyan : F.Route == "block" ? Ui.Red : Ui.Soft;
        public Brush BadgeBg => F.Route == "vpn" ? Ui.CyanBg : F.Route == "block" ? Ui.RedBg : Ui.SoftBg;
        public string Host => F.Host + ":" + F.Port + (F.Net == "udp" ? " · udp" : "");
        public string Via => F.Via;
    }

    public class AppVm : Vm
    {
        public string Exe { get; set; }
        public string Name { get; set; }
        public ImageSource Icon { get; set; }

        string route = "auto";
        public string Route
        {
            get => route;
            // All six segment brushes are raised because a route change can switch the highlight
            // between any two of the three buttons; a value other than "vpn", "auto" or "direct"
            // leaves all three muted.
            set { route = value; foreach (var p in new[] { "VpnBg", "VpnFg", "AutoBg", "AutoFg", "DirectBg", "DirectFg" }) Raise(p); }
        }
        public Brush VpnBg => route == "vpn" ? Ui.CyanBg : Ui.Clear;
        public Brush VpnFg => route == "vpn" ? Ui.Cyan : Ui.Muted;
        public Brush AutoBg => route == "auto" ? Ui.VioletBg : Ui.Clear;
        public Brush AutoFg => route == "auto" ? Ui.Text : Ui.Muted;
        public Brush DirectBg => route == "direct" ? Ui.SoftBg : Ui.Clear;
        public Brush DirectFg => route == "direct" ? Ui.Soft : Ui.Muted;
    }

    public class CheckVm : Vm
    {
        public string Id;
        public string Title { get; set; }

        string state = "run";
        public string State
        {
            get => state;
            set { state = value; foreach (var p in new[] { "Icon", "IconFg", "IconBg", "Border" }) Raise(p); }
        }
        /// <summary>
        /// Any state other than "ok", "warn" or "bad", including the initial "run", shows the
        /// pending ellipsis in cyan.
        /// </summary>
        public string Icon => state == "ok" ? "✓" : state == "warn" ? "!" : state == "bad" ? "✕" : "…";
        public Brush IconFg => state == "ok" ? Ui.Green : state == "warn" ? Ui.Gold : state == "bad" ? Ui.Red : Ui.Cyan;
        public Brush IconBg => state == "ok" ? Ui.GreenBg : state == "warn" ? Ui.GoldBg : state == "bad" ? Ui.RedBg : Ui.NeutralBg;
        /// <summary>
        /// Only warning and failure states get a coloured border; the rest use the neutral line.
        /// </summary>
        public Brush Border => state == "warn" ? Ui.GoldLine : state == "bad" ? Ui.RedLine : Ui.Line;

        string text = "проверяю…";
        public string Text { get => text; set => Set(ref text, value); }
    }

    public class PaletteVm
    {
        public string Title { get; set; }
        public string Hint { get; set; }
        public ImageSource Flag { get; set; }
        public Visibility FlagVisibility => Flag != null ? Visibility.Visible : Visibility.Collapsed;
        public Brush Bg { get; set; } = Ui.Clear;
        public Action Run;
    }

    public class Ports { public int Socks, Http, Metrics; }

    // ── tokens + helpers ──────────────────────────────────────────────
    public static class Ui
    {
        /// <summary>
        /// Parses a #RRGGBB or #AARRGGBB string and freezes the brush, so the shared static
        /// instances are immutable and usable from any thread.
        /// </summary>
        static SolidColorBrush B(string hex) { var b = (SolidColorBrush)new BrushConverter().ConvertFromString(hex); b.Freeze(); return b; }

        public static readonly Brush Text = B("#EEF4FE"), Soft = B("#BCCADF"), Muted = B("#8DA1C0");
        public static readonly Brush Green = B("#2EE6A0"), Cyan = B("#38D4DE"), Violet = B("#7C6CFF"), Gold = B("#FFCF5C"), Red = B("#FF6B6B"), Orange = B("#FF7A1A");
        public static readonly Brush Clear = B("#00000000");
        /// <summary>
        /// Background and line brushes use an alpha prefix so they tint over the base colour rather
        /// than cover it.
        /// </summary>
        public static readonly Brush GreenBg = B("#1A2EE6A0"), GoldBg = B("#1AFFCF5C"), OrangeBg = B("#1AFF7A1A"), RedBg = B("#1AFF6B6B"), NeutralBg = B("#80141E32"), CyanBg = B("#2E38D4DE"), VioletBg = B("#2E7C6CFF"), SoftBg = B("#298CA1C0");
        public static readonly Brush Line = B("#248CA1C0"), GoldLine = B("#4DFFCF5C"), RedLine = B("#59FF6B6B");

        /// <summary>
        /// Matches a pair of regional indicator symbols, each stored in UTF-16 as the high
        /// surrogate D83C followed by a low surrogate from DDE6 to DDFF for A through Z.
        /// </summary>
        static readonly Regex Ri = new Regex(@"\uD83C([\uDDE6-\uDDFF])\uD83C([\uDDE6-\uDDFF])");
        static readonly Dictionary<string, ImageSource> flags = new Dictionary<string, ImageSource>();
        public static readonly string FlagsDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "flags");

        // lowercase ISO code from the row's flag emoji → ("nl", rest of the name)
        public static (string flag, string rest) SplitFlag(string name)
        {
            // Null becomes empty, so a null name returns two empty strings.
            name = name ?? "";
            var m = Ri.Match(name);
            if (!m.Success) return ("", name.Trim());
            // Subtracting DDE6 maps each low surrogate to 0–25; for 🇳🇱 the low surrogates DDF3 and
            // DDF1 give 13 and 11, which are "n" and "l".
            var flag = new string(new[] { (char)('a' + m.Groups[1].Value[0] - 0xDDE6), (char)('a' + m.Groups[2].Value[0] - 0xDDE6) });
            // Only the first matched flag is removed, then runs of whitespace collapse to single
            // spaces.
            var rest = Regex.Replace(name.Remove(m.Index, m.Length), @"\s+", " ").Trim();
            return (flag, rest);
        }

        // flag images from the flags folder, cached; a missing file gives null
        public static ImageSource Flag(string code)
        {
            if (string.IsNullOrEmpty(code)) return null;
            // Null results are cached too, so a missing file is checked on disk only once per
            // code.
            if (flags.TryGetValue(code, out var cached)) return cached;
            var path = Path.Combine(FlagsDir, code + ".png");
            ImageSource img = null;
            if (File.Exists(path))
            {
                var bi = new BitmapImage();
                // OnLoad reads the whole file during EndInit, so the file is not held open, and
                // freezing lets the cached image be shared.
                bi.BeginInit(); bi.CacheOption = BitmapCacheOption.OnLoad; bi.UriSource = new Uri(path); bi.EndInit(); bi.Freeze();
                img = bi;
            }
            return flags[code] = img;
        }

        public static (Brush Fg, Brush Bg) PingColors(int? ms)
        {
            // Null means not measured and a negative value means failure; otherwise under 150 is
            // green, 150–349 gold, and 350 or more orange, so 200 ms is gold.
            if (ms == null) return (Muted, NeutralBg);
            if (ms < 0) return (Red, RedBg);
            if (ms < 150) return (Green, GreenBg);
            if (ms < 350) return (Gold, GoldBg);
            return (Orange, OrangeBg);
        }

        public static string PingText(int? ms) => ms == null ? "—" : ms >= 0 ? ms + " мс" : "✕";

        // Russian numeral agreement: 1 · 2-4 · 5+ (11-14 count as 5+)
        public static string Plural(long n, string one, string few, string many)
        {
            // Examples: 21 gives one, 22 gives few, 12 and 111 give many because the last two
            // digits fall in 11–14; negative n yields negative remainders and so always gives
            // many.
            long t = n % 10, h = n % 100;
            if (t == 1 && h != 11) return one;
            if (t >= 2 && t <= 4 && (h < 10 || h >= 20)) return few;
            return many;
        }

        public static string Ago(long ms)
        {
            // Zero means never; ms is a Unix timestamp in milliseconds, and a future value gives a
            // negative age that reads as just now.
            if (ms == 0) return "никогда";
            // Each unit is truncated, so 5400 seconds is shown as 1 hour ago.
            var s = (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - ms) / 1000.0;
            return s < 60 ? "только что"
                 : s < 3600 ? ((int)(s / 60)) + " мин назад"
                 : s < 86400 ? ((int)(s / 3600)) + " ч назад"
                 : ((int)(s / 86400)) + " дн назад";
        }

        // decimal units: "97.2 МБ", "0.28 ГБ" style
        public static string Bytes(long b)
        {
            // Thresholds are decimal powers of ten: 1,500,000,000 gives "1.50 ГБ", 97,200,000
            // gives "97.2 МБ", and anything under 500 bytes rounds to "0 КБ"; the decimal
            // separator follows the current culture.
            return b >= 1e9 ? (b / 1e9).ToString("0.00") + " ГБ"
                 : b >= 1e6 ? (b / 1e6).ToString("0.0") + " МБ"
                 : (b / 1e3).ToString("0") + " КБ";
        }
    }
}
