/*
 * Builds every brush the window uses from a theme key and the Windows light, dark and
 * high-contrast settings, all read once in the constructor. In high contrast every brush comes
 * from system colors and the constructor returns early. Otherwise fixed light or dark colors are
 * frozen into brushes, and tints are mixed from the card color toward the accent or a palette hue.
 * EntryTint and EntryInk apply the same rules to each entry color. TaskbarColors does the same for
 * the taskbar strip, but follows the system theme value instead of the apps one. The fields are
 * readonly, so a later change in Windows settings only shows in a newly built Theme.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Win32;

// ============================================================
// Theme : 画面の色（テーマカラーと Windows のライト/ダーク・ハイコントラスト）
// ============================================================

sealed class Theme
{
    /// <summary>
    /// Both the apps theme value and the system (taskbar) theme value are read from this one key
    /// under the current user.
    /// </summary>
    const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    public readonly Hue Hue;                     // テーマカラー
    public readonly bool Dark, HighContrast;
    public readonly SolidColorBrush Canvas, Sidebar, Card, Line, Ink, Muted;
    public readonly SolidColorBrush Accent, AccentInk, Tint, Hover;
    public readonly SolidColorBrush Warning, HighPriority;
    public readonly SolidColorBrush Saturday, Sunday, SaturdayTint, SundayTint;

    public Theme(string key)
    {
        Hue = Palette.Theme(key);
        HighContrast = SystemParameters.HighContrast;
        // ハイコントラストでは Windows の色だけを使う。
        Dark = !HighContrast && Personalize("AppsUseLightTheme") == 0;
        // Every readonly brush must be assigned before this return. The shared window brush also
        // stands in for the tints, so tinted areas look the same as the background.
        if (HighContrast)
        {
            Canvas = Sidebar = Card = SystemColors.WindowBrush;
            Line = Ink = Warning = HighPriority = Saturday = Sunday = SystemColors.WindowTextBrush;
            Muted = SystemColors.GrayTextBrush;
            Accent = SystemColors.HighlightBrush;
            AccentInk = SystemColors.HighlightTextBrush;
            Tint = Hover = SaturdayTint = SundayTint = SystemColors.WindowBrush;
            return;
        }
        // The card is kept as a Color, not only as a brush, because Tint, Hover and WashOf mix
        // from it.
        Color card = Dark ? Rgb("#262A33") : Colors.White;
        Color accent = Dark ? Hue.Dark : Hue.Light;
        Canvas = Paint(Dark ? "#1C1F26" : "#F4F6FA");
        Sidebar = Paint(Dark ? "#171A20" : "#EBEFF5");
        Card = Frozen(card);
        Line = Paint(Dark ? "#3A404C" : "#D8DEE8");
        Ink = Paint(Dark ? "#EEF2F9" : "#1A2233");
        Muted = Paint(Dark ? "#A9B5C9" : "#566074");
        Accent = Frozen(accent);
        // ライトでは濃い色、ダークでは明るい色の上に載せる文字。
        AccentInk = Paint(Dark ? "#10141C" : "#FFFFFF");
        // Mix moves the given share of the way from card to accent on each channel. With a white
        // card channel of 255, an accent channel of 55 and the light amount 0.14: 255 + (55 − 255)
        // × 0.14 = 227. Dark mode uses the stronger 0.24.
        Tint = Frozen(Mix(card, accent, Dark ? 0.24 : 0.14));
        Hover = Frozen(Mix(card, accent, Dark ? 0.14 : 0.08));
        Warning = Paint(Dark ? "#FF9B8F" : "#C42B1C");
        // High priority, Saturday and Sunday take their ink from the same palette hues that
        // entries can choose, in the light or dark variant to match the mode.
        HighPriority = InkOf(Palette.Find("red"));
        Saturday = InkOf(Palette.Find("blue"));
        Sunday = InkOf(Palette.Find("red"));
        SaturdayTint = WashOf(Palette.Find("blue"));
        SundayTint = WashOf(Palette.Find("red"));
    }

    /// <summary>予定の色の背景（色なし・不明なキーはテーマカラー）。</summary>
    public SolidColorBrush EntryTint(string key)
    {
        // In high contrast every entry shares the plain card and ink brushes, so entry colors
        // never replace system colors.
        if (HighContrast) return Card;
        // Each call builds a new frozen brush; nothing is cached per key.
        return WashOf(Palette.Find(key) ?? Hue);
    }

    /// <summary>予定の色の文字（色なし・不明なキーはテーマカラー）。</summary>
    public SolidColorBrush EntryInk(string key)
    {
        if (HighContrast) return Ink;
        return InkOf(Palette.Find(key) ?? Hue);
    }

    SolidColorBrush InkOf(Hue hue)
    {
        return Frozen(Dark ? hue.Dark : hue.Light);
    }

    SolidColorBrush WashOf(Hue hue)
    {
        // This reads Card.Color, so Card must already be set; the constructor assigns Card before
        // it calls this for the weekend tints.
        return Frozen(Mix(Card.Color, Dark ? hue.Dark : hue.Light, Dark ? 0.2 : 0.12));
    }

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

    /// <summary>ダークのときはタイトルバーも暗くする（ハンドルができてから呼ぶ）。</summary>
    public void ApplyCaption(Window window)
    {
        // The handle stays zero until the native window exists, so a call made before
        // SourceInitialized silently does nothing.
        IntPtr handle = new WindowInteropHelper(window).Handle;
        if (handle == IntPtr.Zero) return;
        // The attribute takes an int passed by reference: 1 for dark, 0 for light.
        int dark = Dark ? 1 : 0;
        // 20 は DWMWA_USE_IMMERSIVE_DARK_MODE。古い Windows では失敗するだけで害はない。
        try { DwmSetWindowAttribute(handle, 20, ref dark, sizeof(int)); }
        catch (DllNotFoundException) { }
    }

    /// <summary>Personalize の値（無ければ -1）。</summary>
    internal static int Personalize(string name)
    {
        try
        {
            // OpenSubKey returns null when the key is missing, which is handled on the next line.
            // Any exception, such as a denied read, also yields -1.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(PersonalizeKey))
            {
                object value = key == null ? null : key.GetValue(name);
                // Only a value stored as a DWORD comes back as int. Any other type gives -1, which
                // callers treat as not dark because they test for 0.
                return value is int ? (int)value : -1;
            }
        }
        catch (Exception) { return -1; }
    }

    static Color Rgb(string text)
    {
        // ColorConverter also accepts #AARRGGBB, which TaskbarColors uses for its translucent
        // frame and rest brushes.
        return (Color)ColorConverter.ConvertFromString(text);
    }

    static Color Mix(Color under, Color over, double amount)
    {
        // Each channel moves the given share of the way from under to over and is rounded. FromRgb
        // makes the result opaque, so any alpha in the inputs is dropped.
        Func<byte, byte, byte> blend = (a, b) => (byte)Math.Round(a + (b - a) * amount);
        return Color.FromRgb(blend(under.R, over.R), blend(under.G, over.G), blend(under.B, over.B));
    }

    static SolidColorBrush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        // A frozen brush is read-only, so one instance can be shared by many elements; it cannot
        // be changed afterwards.
        brush.Freeze();
        return brush;
    }

    /// <summary>"#RRGGBB" から固定したブラシを作る。</summary>
    public static SolidColorBrush Paint(string text)
    {
        return Frozen(Rgb(text));
    }
}

// タスクバーの帯の色（タスクバー自身のライト/ダークに合わせる）
sealed class TaskbarColors
{
    public bool Dark;
    public SolidColorBrush Ink, Muted, Accent, Frame, Rest;

    /// <summary>
    /// The system theme value is read again on every call, so the strip can follow the taskbar
    /// while the Theme object keeps its own values.
    /// </summary>
    public static TaskbarColors Current(Theme theme)
    {
        // In high contrast Dark stays false and the system brushes are used as they are.
        if (theme.HighContrast)
            return new TaskbarColors
            {
                Ink = SystemColors.WindowTextBrush, Muted = SystemColors.GrayTextBrush,
                Accent = SystemColors.HighlightBrush, Frame = SystemColors.WindowTextBrush,
                Rest = SystemColors.WindowBrush
            };
        bool dark = Theme.Personalize("SystemUsesLightTheme") == 0;
        return new TaskbarColors
        {
            Dark = dark,
            Ink = Theme.Paint(dark ? "#FFFFFF" : "#1A1A1A"),
            Muted = Theme.Paint(dark ? "#C8C8C8" : "#5A5A5A"),
            Accent = new SolidColorBrush(dark ? theme.Hue.Dark : theme.Hue.Light),
            // 枠と地は半透明にして、タスクバーの色を透かす。
            Frame = Theme.Paint(dark ? "#48FFFFFF" : "#30000000"),
            Rest = Theme.Paint(dark ? "#14FFFFFF" : "#0C000000")
        };
    }
}
