/*
 * Holds the main window's state and start-up: the constants, the fields shared across the partial
 * class, the Win32 imports, the entry point, the constructor, window placement and the save path.
 * Main hands off to an already running copy through a named event. Otherwise the constructor loads
 * settings and entries from the local data folder, builds the theme, sets up the Google client and
 * draws the first page. Changes to the list from CommitEdit, CommitDelete and Toggle go through
 * Save. Save writes a new list first and swaps it into entries only after the write succeeds, then
 * redraws the window and the taskbar strip. A failed load blocks saving for the whole run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;
using Microsoft.Win32;
using Drawing = System.Drawing;

// 窓そのもの：持っているもの、起動、保存
internal sealed partial class Welnelio : Window
{
    // ----- 定数 -----
    const double HourHeight = 60;                // スケジュールの 1 時間の高さ
    const double NowMarkSize = 10;               // 「いま」の印の直径。余白にも使う
    const int ShortEvent = 30;                   // 終わりのない予定の長さ（分）
    const int LastMinute = 23 * 60 + 59;         // 23:59
    const double CalendarDayHeight = 100;        // 日付と 3 件の予定が入る高さ
    const string StripSeparator = "　／　";      // 帯に並べるときの区切り
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string ApprovedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
    const string LegacyRunName = "Daybook";      // 以前の名前での自動起動
    /// <summary>
    /// These names are shared by running copies; Main opens ShowSignal to reach a copy that is
    /// already running. The Local prefix limits the name to the current session.
    /// </summary>
    const string ShowSignal = @"Local\Welnelio-Show";
    const string QuitSignal = @"Local\Welnelio-Quit";
    /// <summary>
    /// The assembly version, shown in What's New as three parts.
    /// </summary>
    static readonly Version AppVersion = typeof(Welnelio).Assembly.GetName().Version;
    // 同梱のページ（Google 連携の画面から開く）
    static readonly string PrivacyUrl = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "privacy.html");
    static readonly string TermsUrl = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "terms.html");

    // ----- データと設定 -----
    List<Entry> entries;
    AppSettings settings;
    readonly Ledger store;
    string loadError;                            // 読めなかった理由。あればこの起動中は保存しない

    // ----- 画面 -----
    Theme theme;
    Style scrollbarStyle;
    Grid shell;
    StackPanel sidebar, content;
    ScrollViewer scroll;
    int page;                                    // 0 今日、1 To Do、2 カレンダー、3 Google、4 スケジュール、5 設定
    int filter;
    Priority? priorityFilter;
    DateTime month, selectedDay, scheduleDay;
    bool scheduleJump;
    double scheduleOffset;
    FrameworkElement nowLine;
    DateTime nowLineDay;
    DispatcherTimer nowTimer;
    Popup dayPeek;
    List<Entry> editorTasks;
    internal Func<Window, string, int?> askRepeatScope;   // テスト用。プログラムでは null のまま
    GuideState guide;
    ItemsControl index;                          // 一覧の窓（このプログラムでは開かない）
    Window readableWindow;

    // ----- タスクバーの帯 -----
    Window mini;
    Popup miniPopup;
    TextBlock miniSummary, miniClock;
    int miniIndex;
    bool miniOnLeft;
    double stripNeed;
    TaskbarSpace.Span?[] stripRoom;
    DateTime stripRoomRead;
    bool stripRoomReading;
    DispatcherTimer stripTimer;
    WinEventProc foregroundHook;
    DateTime fullscreenSince;

    // ----- 通知領域と終了 -----
    Action hiddenInTray;
    bool closeAllowed, quitting;

    // ----- Google 連携 -----
    GoogleClient googleClient;
    GoogleLogin login;
    GoogleDrive drive;
    SyncStore syncStore;
    Task<bool> syncing;
    CancellationTokenSource signingIn;
    bool syncDirty;
    string syncError;
    DateTime lastSync, lastAttempt;
    DispatcherTimer syncTimer, syncSoon;
    Func<string, bool> confirmGoogle;

    // 帯で「いま」とする時刻
    static DateTime? WorkDay { get { return DateTime.Now; } }

    // ----- Win32 -----
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr FindWindow(string className, string title);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr FindWindowEx(IntPtr parent, IntPtr after, string className, string title);
    [DllImport("user32.dll")]
    static extern bool GetWindowRect(IntPtr window, out ScreenRect rect);
    [DllImport("user32.dll")]
    static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);
    [DllImport("user32.dll")]
    static extern IntPtr WindowFromPoint(Drawing.Point point);
    [DllImport("user32.dll")]
    static extern IntPtr GetAncestor(IntPtr window, uint flags);
    [DllImport("user32.dll")]
    static extern IntPtr SetWinEventHook(uint min, uint max, IntPtr module, WinEventProc proc, uint process, uint thread, uint flags);
    [DllImport("user32.dll")]
    static extern bool UnhookWinEvent(IntPtr hook);
    [DllImport("user32.dll")]
    static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")]
    static extern bool IsWindowVisible(IntPtr window);
    [DllImport("user32.dll")]
    internal static extern bool IsWindowEnabled(IntPtr window);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int GetClassName(IntPtr window, StringBuilder text, int capacity);
    [DllImport("user32.dll")]
    static extern uint GetWindowThreadProcessId(IntPtr window, out uint process);
    [DllImport("user32.dll")]
    static extern IntPtr MonitorFromWindow(IntPtr window, uint flags);
    [DllImport("user32.dll")]
    static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);
    [DllImport("user32.dll")]
    static extern bool EnumWindows(EnumWindowsProc proc, IntPtr data);
    [DllImport("dwmapi.dll")]
    static extern int DwmGetWindowAttribute(IntPtr window, int attribute, out int value, int size);

    /// <summary>
    /// WPF windows need a single-threaded apartment on the UI thread.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        // すでに動いていれば、その窓を開いてもらって終わる。
        EventWaitHandle running;
        // A second launch finds the event by name, sets it and exits before any data is read.
        if (EventWaitHandle.TryOpenExisting(ShowSignal, out running))
        {
            using (running) running.Set();
            return;
        }
        new Welnelio().RunWithTray(args.Contains("--startup"));
    }

    Welnelio()
    {
        // 予定と設定はこの PC のもの。
        store = new Ledger(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Welnelio"));
        // Settings are loaded before the theme because the theme color comes from them.
        settings = AppSettings.Load(store.FolderPath);
        // A broken file does not stop start-up. The message is kept in loadError and an empty list
        // is shown, and Save then refuses to write, so the file on disk stays as it is.
        try { entries = store.Load(); }
        catch (Exception error)
        {
            loadError = error.Message;
            entries = new List<Entry>();
        }
        // Only the exact trimmed text Left puts the strip on the left. A missing or unreadable
        // file leaves miniOnLeft false.
        try { miniOnLeft = File.Exists(store.MiniSidePath) && File.ReadAllText(store.MiniSidePath).Trim() == "Left"; }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        theme = new Theme(settings.ThemeColor);
        scrollbarStyle = ScrollbarStyle();
        googleClient = GoogleDrive.LoadClient();
        StartGoogle();
        MoveRoutineEvents();
        // month holds the first day of the calendar month being shown; the selected day and the
        // schedule day both start at today.
        month = FirstOfMonth(DateTime.Today);
        selectedDay = scheduleDay = DateTime.Today;

        Title = "Welnelio";
        FontFamily = new FontFamily("Segoe UI, Yu Gothic UI");
        Background = theme.Canvas;
        Foreground = theme.Ink;
        MinWidth = 760;
        MinHeight = 520;
        Width = 1000;
        Height = 720;
        // Placement needs the native handle and the monitor, so it runs in SourceInitialized,
        // before the window is first shown.
        SourceInitialized += (sender, args) => { theme.ApplyCaption(this); PlaceAtLeft(); };
        // These are static events, which keep a reference to this window; removing the handlers on
        // Closed lets the window be released.
        SystemEvents.UserPreferenceChanged += PreferencesChanged;
        SystemParameters.StaticPropertyChanged += SystemParametersChanged;
        Closed += (sender, args) =>
        {
            SystemEvents.UserPreferenceChanged -= PreferencesChanged;
            SystemParameters.StaticPropertyChanged -= SystemParametersChanged;
        };
        Draw();
    }

    // 画面の左端に、作業領域の高さいっぱいで、右にあるほかの窓の手前までの幅で開く。
    void PlaceAtLeft()
    {
        IntPtr own = new WindowInteropHelper(this).Handle;
        var area = new MonitorInfo { Size = Marshal.SizeOf(typeof(MonitorInfo)) };
        var source = HwndSource.FromHwnd(own);
        // Without a composition target there is no DPI scale, and without monitor info there is no
        // work area, so the window keeps its default size and position.
        if (source == null || source.CompositionTarget == null || !GetMonitorInfo(MonitorFromWindow(own, 2 /* MONITOR_DEFAULTTONEAREST */), ref area)) return;
        ScreenRect work = area.Work;
        // ページが収まる幅より手前にある窓は、重なっても構わないものとして見ない。
        int least = work.Left + (int)Math.Ceiling(MinWidth * source.CompositionTarget.TransformToDevice.M11);
        // right only moves left, because each counted window sets it to its own left edge, which
        // is already less than right. The result is the edge of the nearest such window.
        int right = work.Right;
        EnumWindows((window, data) =>
        {
            ScreenRect frame;
            int cloaked;
            // Skips this window, hidden windows, windows whose left edge is left of least or at or
            // past the current right, windows outside the work area vertically, and empty
            // rectangles. Returning true keeps the enumeration going.
            if (window == own || !IsWindowVisible(window) || !GetWindowRect(window, out frame) || frame.Left < least || frame.Left >= right
                || frame.Top >= work.Bottom || frame.Bottom <= work.Top || frame.Right <= frame.Left) return true;
            // 隠れている（クローキングされた）窓と、デスクトップやタスクバーは数えない。
            if (DwmGetWindowAttribute(window, 14 /* DWMWA_CLOAKED */, out cloaked, 4) == 0 && cloaked != 0) return true;
            var kind = new StringBuilder(64);
            GetClassName(window, kind, kind.Capacity);
            if (!IsShellWindow(window, kind.ToString())) right = frame.Left;
            return true;
        }, IntPtr.Zero);
        // 0x14 は SWP_NOZORDER と SWP_NOACTIVATE。
        SetWindowPos(own, IntPtr.Zero, work.Left, work.Top, right - work.Left, work.Bottom - work.Top, 0x14);
    }

    void CloseTrayApplication(object sender, EventArgs args)
    {
        Application.Current.Shutdown();
    }

    // CommitEdit・CommitDelete・Toggle の保存はここを通る。保存できたときだけ entries を入れ替える。
    bool Save(List<Entry> list, Window owner)
    {
        try
        {
            // Throwing here sends the refusal through the same message box as a real write
            // failure.
            if (loadError != null) throw new IOException("保存データを読み込めなかったため、この起動中は保存できません。");
            store.Save(list);
        }
        catch (Exception error)
        {
            MessageBox.Show(owner, "保存できませんでした。\n" + error.Message, "Welnelio", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
        // entries is replaced only after the write succeeds. If the write fails, the caller's list
        // is dropped and entries stays as it was.
        entries = list;
        EntriesChanged();
        Draw();
        // The taskbar strip is redrawn only when it exists.
        if (mini != null) DrawMini();
        return true;
    }

    // To Do の完了・未完了を切り替える。
    void Toggle(Entry entry)
    {
        // Both the list and the entry are copied before the change, so entries is untouched if
        // Save fails. The item is found by Id, and if it is not found nothing happens.
        var list = new List<Entry>(entries);
        int at = list.FindIndex(e => e.Id == entry.Id);
        if (at < 0) return;
        Entry changed = list[at].Copy();
        changed.Done = !changed.Done;
        list[at] = changed;
        Save(list, this);
    }

    // ----- 通知領域とタスクバーのボタン -----

    string ScheduleSummary(DateTime date)
    {
        return string.Join("\n", StripLines(date));
    }

    void SetScheduleSummary(string text)
    {
        // TaskbarItemInfo is created on first use.
        if (TaskbarItemInfo == null) TaskbarItemInfo = new TaskbarItemInfo();
        TaskbarItemInfo.Description = text;
    }

    // NotifyIcon.Text は 63 文字を超えると例外になる。
    string TrayLabel(DateTime date)
    {
        string text = "Welnelio（" + StripCountText(date) + "）";
        // Long labels are cut to their first 63 characters. A 70-character label keeps characters
        // 0 to 62, which can cut off the closing bracket.
        return text.Length > 63 ? text.Substring(0, 63) : text;
    }

    void RefreshList()
    {
        index.Items.Refresh();
    }
}
