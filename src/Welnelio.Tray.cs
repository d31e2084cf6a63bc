/*
 * Runs the program with a notification-area icon and keeps the main window, the taskbar strip and
 * the tray label current while it lives. RunWithTray builds the tray menu and hooks named wait
 * handles, so another process can ask this one to show itself or to quit. It starts a one-minute
 * timer that reloads entries and refreshes the summary, tray label and mini view, and a strip
 * timer that rotates the line on the strip. OnClosing hides the window into the tray unless the
 * quitting, closeAllowed or QuitOnClose flags let it close, and Quit and QuitForUpdate set
 * quitting before calling Close. StripItems builds the strip lines from events, tomorrow's events
 * and To Dos under the strip settings, and FillStripText draws them into a TextBlock.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using FontFamily = System.Windows.Media.FontFamily;
using IOPath = System.IO.Path;
using MessageBox = System.Windows.MessageBox;

internal sealed partial class Welnelio : Window
{
    /// <summary>
    /// Sets up the tray, runs the WPF application until it ends, then unregisters the wait
    /// callbacks and hides the icon. When atStartup is true the window is never shown and the
    /// application runs until an explicit shutdown.
    /// </summary>
    private void RunWithTray(bool atStartup)
    {
        var app = new Application();
        // During logoff or shutdown this lets OnClosing close the window for real instead of
        // hiding it into the tray.
        app.SessionEnding += (sender, args) => closeAllowed = true;
        using (var stream = typeof(Welnelio).Assembly.GetManifestResourceStream("Welnelio.ico"))
        {
            // Without the icon resource there is no tray, so the window runs as a plain
            // application. hiddenInTray is not set on this path, so OnClosing does not cancel the
            // close.
            if (stream == null)
            {
                app.Run(this);
                return;
            }

            // The show event is auto-reset, so each Set wakes the waiting callback once. The quit
            // event is manual-reset, so once set it stays signalled for any process that opens it
            // by QuitSignal.
            using (var showRequest = new EventWaitHandle(false, EventResetMode.AutoReset, ShowSignal))
            using (var quitRequest = new EventWaitHandle(false, EventResetMode.ManualReset, QuitSignal))
            using (var icon = new Icon(stream, SystemInformation.SmallIconSize))
            using (var menu = new ContextMenuStrip())
            {
                // The icon is created before the try so the finally block can dispose it even if
                // menu setup or app.Run throws.
                var tray = new NotifyIcon { Icon = icon, Text = "Welnelio", ContextMenuStrip = menu };
                try
                {
                    menu.Items.Add("今日のミニ表示", null, (sender, args) => ShowMini());
                    menu.Items.Add("Welnelio を開く", null, (sender, args) => OpenFromTray());
                    menu.Items.Add(new ToolStripSeparator());
                    // 意識して付け外しする項目。常に表示しておき、状態を先に変えずに
                    // 変更を試してから表す。
                    var autoStart = new ToolStripMenuItem("Windows の起動時に自動で起動");
                    // Flips the state read from the registry, not the check mark. On failure the
                    // message is shown, and the mark is read again the next time the menu opens.
                    autoStart.Click += (sender, args) =>
                    {
                        try
                        {
                            SetAutoStart(!AutoStart);
                        }
                        catch (Exception error)
                        {
                            MessageBox.Show(
                                "自動起動の設定を変更できませんでした。\n" + error.Message,
                                "Welnelio");
                        }
                    };
                    // The check mark is read from the registry each time the menu opens, so
                    // changes made outside the program also show.
                    menu.Opening += (sender, args) => autoStart.Checked = AutoStart;
                    menu.Items.Add(autoStart);
                    menu.Items.Add("終了", null, (sender, args) => Quit());

                    // The callback runs on a thread-pool thread, so the window is opened through
                    // the dispatcher. With executeOnlyOnce false it fires again every time the
                    // auto-reset event is set.
                    RegisteredWaitHandle notification = ThreadPool.RegisterWaitForSingleObject(
                        showRequest,
                        (state, timedOut) =>
                            Dispatcher.BeginInvoke((Action)OpenFromTray),
                        null,
                        Timeout.Infinite,
                        false);
                    // executeOnlyOnce is true here: the manual-reset event stays set, so a
                    // repeating wait would keep firing.
                    RegisteredWaitHandle quitNotification = ThreadPool.RegisterWaitForSingleObject(
                        quitRequest,
                        (state, timedOut) =>
                            Dispatcher.BeginInvoke((Action)QuitForUpdate),
                        null,
                        Timeout.Infinite,
                        true);
                    // OnClosing calls this after hiding the window. Its being non-null is also
                    // what lets OnClosing keep the window in the tray.
                    hiddenInTray = () => ShowTrayHint(tray);
                    tray.MouseClick += (sender, args) =>
                    {
                        // ミニ表示は左クリック一回で出す。
                        if (args.Button == MouseButtons.Left) ShowMini();
                    };
                    // 日付が変わったら予定を読み直す。開きっぱなしの画面が昨日のままでは困る。
                    var timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
                    string lastSummary = null;
                    string lastStrip = null;
                    DateTime lastDate = DateTime.MinValue;
                    // Runs once right away and then on every minute tick. It also sets the strip
                    // count text, which is kept in lastStrip.
                    Action refresh = () =>
                    {
                        // Entries are reloaded on every tick, so edits made elsewhere show up
                        // within a minute. The date is read after loading, so the summary, the
                        // tray label and the strip count all use the same day. A ledger that could
                        // not be read at start stays unread for this run, as its page says.
                        if (loadError == null) entries = store.Load().ToList();
                        var date = DateTime.Today;
                        SetScheduleSummary(lastSummary = ScheduleSummary(date));
                        tray.Text = TrayLabel(date);
                        lastStrip = StripCountText(date);
                        lastDate = date;
                        // index is non-null only while the list is open, so a closed list is not
                        // rebuilt.
                        if (index != null) RefreshList();
                        // 開いている画面の予定だけは直す。期限つきの予定は就寝まで生かしておくので、
                        // 一回つないだままだと昨日の件数のまま残ってしまう。毎分描き直すが、ふきだしを
                        // 開いている間は閉じてしまうので、次の回に回す。
                        if (mini != null && miniSummary.IsVisible && !miniPopup.IsOpen) DrawMini();
                    };
                    timer.Tick += (sender, args) => refresh();
                    // The interval comes from the settings' StripInterval index, looked up in the
                    // StripIntervals table by StripSeconds.
                    stripTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(StripSeconds) };
                    stripTimer.Tick += (sender, args) =>
                    {
                        // Nothing to rotate when no strip window exists.
                        if (mini == null) return;
                        var host = mini.Content as Button;
                        // マウスが乗っている間や、ふきだしを開いている間は換えない。
                        if (host == null || host.IsMouseOver || miniPopup.IsOpen) return;
                        // 出し方や広さが設定で変わったときも、ここで位置を合わせ直す。
                        PositionMini();
                        // Advances one line per tick and wraps with the modulo, so with 3 items
                        // miniIndex goes 0, 1, 2, 0. A shrunken list also lands back in range.
                        // With one item or side-by-side display the text is left as it is.
                        var items = StripItems(DateTime.Today);
                        if (items.Count > 1 && !settings.StripSideBySide)
                        {
                            miniIndex = (miniIndex + 1) % items.Count;
                            FillStripText(miniSummary, new[] { items[miniIndex] }, TaskbarColors.Current(theme));
                        }
                    };
                    // The window then leaves the taskbar and comes back only through the tray or a
                    // show signal.
                    StateChanged += (sender, args) =>
                    {
                        // 最小化はせず、しまえる窓として扱う。
                        if (WindowState == WindowState.Minimized) Hide();
                    };
                    // Closes the mini view, the list window and the readable window whenever the
                    // main window comes forward.
                    Activated += (sender, args) =>
                    {
                        // 通常ウィンドウが前に出たら、ミニ表示と一覧はしまう。
                        var host = mini != null ? mini.Content as Button : null;
                        // While the pointer is over the strip button, the activation does not
                        // close it from under the cursor.
                        if (host != null && host.IsMouseOver) return;
                        CloseMiniOrList();
                        // 開き直したときに、前に出した一覧が残っていないようにする。
                        var listWindow = index != null ? index.Parent as Window : null;
                        if (listWindow != null) listWindow.Close();
                        readableWindow?.Close();
                    };
                    // The main window takes the mini, list and readable windows down with it.
                    Closed += (sender, args) =>
                    {
                        readableWindow?.Close();
                        CloseMiniOrList();
                        (index != null ? index.Parent as Window : null)?.Close();
                    };
                    // The first refresh runs before the timers start, so the tray label and
                    // summary are right before the first tick a minute later.
                    refresh();
                    timer.Start();
                    stripTimer.Start();
                    // 常設帯は開いた瞬間から帯にする。設定とウィンドウが両方揃ったここで行う。
                    if (settings.TaskbarMode == AppSettings.TaskbarAlways)
                        Dispatcher.BeginInvoke((Action)ApplyTaskbarMode);
                    tray.Visible = true;
                    OfferSetupGuide();
                    OfferWhatsNew();
                    // The marker file wins over the registry: while it exists, autostart is
                    // switched off at every launch. A failure here is retried at the next start
                    // because the marker stays.
                    if (File.Exists(AutoStartOffPath))
                    {
                        try
                        {
                            SetAutoStart(false);
                        }
                        catch (Exception)
                        {
                            // 次の起動で、もう一度外す。
                        }
                    }

                    // Closing the main window ends the program on either start, even while the
                    // strip window stays open in TaskbarMode 1.
                    Closed += CloseTrayApplication;
                    if (atStartup)
                    {
                        // When started with Windows, the window is never shown, so the app must
                        // not end when the window closes; CloseTrayApplication on Closed, hooked
                        // above, does the shutdown instead.
                        app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                        // 起動時に開かないが、準備まで止めない。
                        new WindowInteropHelper(this).EnsureHandle();
                        // The sync timer and the first sync are started here because on this path
                        // the window is never shown.
                        syncTimer.Start();
                        Dispatcher.BeginInvoke((Action)SyncLater);
                        // Returns only on an explicit Shutdown, which CloseTrayApplication makes
                        // when the window closes.
                        app.Run();
                    }
                    else app.Run(this);
                    // Runs after the application has ended. Unregistering stops the wait callbacks
                    // from posting to the finished dispatcher, and the icon is hidden before the
                    // finally block disposes it.
                    notification.Unregister(null);
                    quitNotification.Unregister(null);
                    tray.Visible = false;
                }
                finally
                {
                    tray.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// When this file exists, autostart is treated as switched off by the user, whatever the
    /// registry holds.
    /// </summary>
    private string AutoStartOffPath => IOPath.Combine(store.FolderPath, "autostart-off.txt");

    /// <summary>
    /// On only if the Run value exists and the approved value is missing, empty or has an even
    /// first byte. For example, a first byte of 2 reads as on and 3 as off.
    /// </summary>
    private static bool AutoStart
    {
        get
        {
            using (var run = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey))
            using (var approved = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(ApprovedKey))
            {
                var state = approved == null ? null : approved.GetValue("Welnelio") as byte[];
                return run != null && run.GetValue("Welnelio") != null
                    && (state == null || state.Length == 0 || state[0] % 2 == 0);
            }
        }
    }

    /// <summary>
    /// Turning on writes the Run value with the quoted assembly path and --startup, drops the
    /// legacy name and the approved value, then deletes the marker. Turning off writes the marker
    /// before touching the registry, so a registry failure still leaves the marker for the startup
    /// check to retry. Exceptions reach the caller.
    /// </summary>
    private void SetAutoStart(bool on)
    {
        if (on)
        {
            using (var run = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey))
            {
                run.SetValue(
                    "Welnelio",
                    "\"" + typeof(Welnelio).Assembly.Location + "\" --startup");
                // 旧名では起動しない。名前が残ると同じ方法で二重に立ち上がる。
                run.DeleteValue(LegacyRunName, false);
            }
            // 以前に無効にしていたら、その印が外さない限り起動しない。
            using (var approved = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(ApprovedKey, true))
                if (approved != null) approved.DeleteValue("Welnelio", false);
            // The marker is removed last, so it stays if any registry step above throws.
            if (File.Exists(AutoStartOffPath)) File.Delete(AutoStartOffPath);
        }
        else
        {
            // 起動印だけでは、他の端末で設定を渡したときに戻る。
            Directory.CreateDirectory(store.FolderPath);
            File.WriteAllText(AutoStartOffPath, "1");
            // OpenSubKey returns null when the Run key does not exist, and then there is nothing
            // to remove.
            using (var run = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey, true))
                if (run != null)
                {
                    run.DeleteValue("Welnelio", false);
                    run.DeleteValue(LegacyRunName, false);
                }
        }
    }

    /// <summary>
    /// Cancels the close and hides the window only when the tray exists, no quit is under way, the
    /// session is not ending and QuitOnClose is off. Every other case closes normally.
    /// </summary>
    protected override void OnClosing(CancelEventArgs args)
    {
        // トレイに残って動く場合だけ、手動の終了（やイベント信号）では閉じる。
        if (hiddenInTray != null && !quitting && !closeAllowed && !settings.QuitOnClose)
        {
            args.Cancel = true;
            Hide();
            // 未送信の変更があれば、しまったあとに同期する。
            if (syncDirty) SyncLater();
            hiddenInTray();
            return;
        }
        base.OnClosing(args);
    }

    /// <summary>
    /// Quits only when no owned window is visible and the main window is enabled. Otherwise it
    /// brings the main window forward so the open input can be seen.
    /// </summary>
    private void Quit()
    {
        // 出しっぱなしのウィンドウや設定が開いている間は、落とさない。編集中の入力を
        // 保存されずに捨てないため。開いている窓を出して見せる。
        if (OwnedWindows.Cast<Window>().Any(w => w.IsVisible)
            || !IsWindowEnabled(new WindowInteropHelper(this).Handle))
        {
            OpenFromTray();
            return;
        }
        // quitting guards against running twice and is set before Close, so OnClosing lets the
        // close through.
        if (quitting) return;
        quitting = true;
        Close();
    }

    /// <summary>
    /// Run from the quit signal, it does not wait for open editors the way Quit does.
    /// </summary>
    private void QuitForUpdate()
    {
        if (quitting) return;
        quitting = true;
        // 編集用の窓が生かしたままだと、待っている側がいつまでも使い続けてしまう。
        foreach (var window in OwnedWindows.Cast<Window>().ToList()) window.Close();
        Close();
    }

    /// <summary>
    /// Shows the tray hint at most once per store folder. The marker is written before the balloon,
    /// and if the marker can't be read or written the balloon is skipped so it cannot appear on
    /// every hide.
    /// </summary>
    private void ShowTrayHint(NotifyIcon tray)
    {
        var marker = IOPath.Combine(store.FolderPath, "tray-hint.txt");
        try
        {
            if (File.Exists(marker)) return;
            Directory.CreateDirectory(store.FolderPath);
            File.WriteAllText(marker, "1");
        }
        catch (IOException)
        {
            return;
        }
        catch (UnauthorizedAccessException)
        {
            return;
        }
        // The balloon is asked to stay 5000 ms.
        tray.ShowBalloonTip(
            5000,
            "Welnelio は起動しています",
            "終了するときは、通知領域のアイコンを右クリックして「終了」を選びます。",
            ToolTipIcon.None);
    }

    /// <summary>
    /// In always-on mode the strip stays and only its popup closes. In the other modes the whole
    /// mini window closes.
    /// </summary>
    private void CloseMiniOrList()
    {
        if (mini == null) return;
        if (settings.TaskbarMode == AppSettings.TaskbarAlways)
        {
            if (miniPopup != null) miniPopup.IsOpen = false;   // 帯版はふきだしだけ畳み、帯には残す
        }
        else mini.Close();              // 通常ウィンドウ版・一時表示は画面ごと消す
    }

    // 帯に出す体裁。設定は一覧の番号として持ち、ここで秒数に直して使う。
    private int StripSeconds { get { return AppSettings.StripIntervals[settings.StripInterval]; } }

    private IEnumerable<string> MiniLines(DateTime date)
    {
        return MiniItems(date).Select(item => item.Text);
    }

    /// <summary>
    /// Builds strip items with a time derived from WorkDay shifted back by DayStartHour as the
    /// current time instead of the clock. It runs lazily, only when enumerated.
    /// </summary>
    private IEnumerable<StripLine> MiniItems(DateTime date)
    {
        var items = StripItems(date, WorkDay.Value.AddHours(-settings.DayStartHour));
        foreach (var item in items) yield return item;
    }

    private IEnumerable<string> StripLines(DateTime date)
    {
        // Uses the clock as the current time.
        return StripLines(date, DateTime.Now);
    }

    // 通知領域の説明文と帯に出している分は、同じ計算で決める。
    internal IEnumerable<string> StripLines(DateTime date, DateTime now)
    {
        // Returns only the text of each line, without the entry it came from.
        return StripItems(date, now).Select(item => item.Text);
    }

    private List<StripLine> StripItems(DateTime date)
    {
        // Uses the clock as the current time.
        return StripItems(date, DateTime.Now);
    }

    // 帯に出す行を、予定・翌日の予定・To Do の順に組み立てる。
    internal List<StripLine> StripItems(DateTime date, DateTime now)
    {
        var items = new List<StripLine>();
        // Minutes since midnight when now falls on date, for example 14:05 gives 845. A future
        // date gives -1, so no event there has started. A past date gives 1440, so every timed
        // event there has ended.
        var minute = now.Date == date ? now.Hour * 60 + now.Minute
            : now.Date < date ? -1 : 24 * 60;
        if (!settings.StripNoEvents)
        {
            // 時刻の読めないものは終日扱いにし、終わりが読めないものは始まりと同じにする。
            var events = new List<Tuple<Entry, int, int, bool>>();
            // Sorted by the time string. An unreadable start makes the event untimed (-1, -1). An
            // unreadable end, or one before the start, becomes the start: 10:00 to 09:00 gives 600
            // to 600.
            foreach (var item in EventsOn(date).OrderBy(e => e.Time))
            {
                int starts;
                int ends;
                bool timed = TryMinutes(item.Time, out starts);
                if (!timed) starts = ends = -1;
                else if (!TryMinutes(item.EndTime, out ends)
                    || ends < starts) ends = starts;
                if (!timed && settings.StripNoAllDay) continue;
                // An event ending exactly at the current minute is still kept.
                if (settings.StripNoPast && timed && ends < minute) continue;
                events.Add(Tuple.Create(item, starts, ends, timed));
            }
            // 時刻が読み取れないものは、「今」かどうかを決めようがない。
            Func<Tuple<Entry, int, int, bool>, bool> current = (e) =>
                e.Item4 && e.Item2 <= minute && minute < (e.Item3 > e.Item2 ? e.Item3 : e.Item2 + ShortEvent);
            // 範囲を絞るときは、終日のもの・いまのもの・（指定により）次の予定だけを残す。
            if (settings.StripRange != AppSettings.RangeAll)
            {
                // An event counts as current when it is timed and start ≤ minute < end, or start +
                // ShortEvent when it has no length. In a narrowed range, untimed and current
                // events stay. With RangeNowAndNext, every timed event starting at the earliest
                // later start also stays, including ties.
                var later = events.Where(e => e.Item4 && e.Item2 > minute).ToList();
                int next = later.Count == 0 ? -1 : later.Min(e => e.Item2);
                events = events.Where(e => !e.Item4 || current(e)
                    || (settings.StripRange == AppSettings.RangeNowAndNext && e.Item4 && e.Item2 == next)).ToList();
            }
            // Taken after range filtering, so only current events that survived it can overlap.
            var nowEvents = events.Where(current).ToList();
            List<StripLine> overlap = null;
            // With OverlapLatest the latest start wins, with OverlapEarliest the earliest, and
            // ties go to the earlier end. Any other mode merges all current events into one line.
            // For example, [all-day A, B 9:00–11:00, C 10:00–12:00, D 13:00] at 10:30 becomes [A,
            // null, D], and the null is later replaced by "B ＋ C".
            if (nowEvents.Count > 1 && settings.StripOverlap != AppSettings.OverlapAll)
            {
                // 重なったときに、帯の並びにも出す分を一件に絞る。
                Tuple<Entry, int, int, bool> keep = null;
                if (settings.StripOverlap == AppSettings.OverlapLatest) keep = nowEvents
                    .OrderByDescending(e => e.Item2).ThenBy(e => e.Item3).First();
                else if (settings.StripOverlap == AppSettings.OverlapEarliest) keep = nowEvents
                    .OrderBy(e => e.Item2).ThenBy(e => e.Item3).First();
                // Found before the current events are removed, so the merged line takes the first
                // current event's place.
                int at = events.IndexOf(nowEvents[0]);
                events = events.Where(e => !nowEvents.Contains(e) || e == keep).ToList();
                if (keep == null)
                {
                    // 重なった予定はまとめて一行にする。
                    overlap = new List<StripLine>
                    {
                        new StripLine
                        {
                            Text = string.Join("　＋　",
                                nowEvents.Select(e => StripEventText(e.Item1, e.Item2, e.Item3, true, minute))),
                            Entry = nowEvents[0].Item1,
                        },
                    };
                    // まとめた一行は、重なりの最初の予定があった位置に入れる。
                    events.Insert(Math.Min(at, events.Count), null);
                }
            }
            // The null placeholder stands for the merged overlap line.
            foreach (var item in events)
            {
                if (item == null) { items.AddRange(overlap); continue; }
                items.Add(new StripLine { Text = StripEventText(item.Item1, item.Item2, item.Item3, item.Item4, minute), Entry = item.Item1 });
            }
            // 翌日の予定も出す設定なら、続けて並べる。
            if (settings.StripTomorrow && settings.StripRange == AppSettings.RangeAll)
                foreach (var item in EventsOn(date.AddDays(1))
                    .Where(e => !settings.StripNoAllDay || !string.IsNullOrEmpty(e.Time))
                    .OrderBy(e => e.Time))
                    items.Add(new StripLine
                    {
                        Text = "明日　" + (settings.StripNoTimes ? "" : TimeRange(item) + "　") + item.Title + StripNote(item),
                        Entry = item,
                    });
        }
        // Open To Dos due on or before the date, overdue ones included. Highest priority first,
        // then earliest date, then title.
        if (!settings.StripNoTodos)
            foreach (var item in entries
                .Where(e => !e.IsEvent && !e.Done && e.Date <= date)
                .OrderByDescending(e => e.Priority)
                .ThenBy(e => e.Date)
                .ThenBy(e => e.Title))
            {
                var tags = new List<string>();
                if (item.Date < date) tags.Add("期限切れ");
                if (!settings.StripNoPriority) tags.Add(PriorityName(item.Priority));
                items.Add(new StripLine
                {
                    Text = "To Do　" + (tags.Count == 0 ? "" : string.Join("・", tags) + "　")
                        + item.Title + StripNote(item),
                    Entry = item,
                });
            }
        return items;
    }

    /// <summary>
    /// Before the start it shows the time left until the start, and during the event the time
    /// remaining. For example, a start of 600 at minute 570 gives 30 minutes. After the end, or for
    /// an event with no length once it starts, no countdown appears.
    /// </summary>
    private string StripEventText(Entry item, int start, int end, bool timed, int minute)
    {
        var countdown = "";
        if (settings.StripCountdown && timed)
        {
            if (start > minute) countdown = "（あと" + DurationText(start - minute) + "）";
            else if (end > minute) countdown = "（いま・残り" + DurationText(end - minute) + "）";
        }
        return (settings.StripNoTimes ? "" : TimeRange(item) + "　") + item.Title + countdown + StripNote(item);
    }

    /// <summary>
    /// Takes the first line of the trimmed notes, and the inner Trim also drops a trailing carriage
    /// return. Longer than ShortEvent characters, it is cut to ShortEvent − 1 characters plus an
    /// ellipsis.
    /// </summary>
    private string StripNote(Entry item)
    {
        if (!settings.StripNotes || string.IsNullOrWhiteSpace(item.Notes)) return "";
        // メモは一行めだけを、長ければ切り詰めて添える。
        var first = item.Notes.Trim().Split('\n')[0].Trim();
        return "・" + (first.Length > ShortEvent ? first.Substring(0, ShortEvent - 1) + "…" : first);
    }

    // 通知領域の説明に出す、予定と To Do の件数。
    private string StripCountText(DateTime date)
    {
        // Counts all events on the date, not only those the strip filters keep. To Dos use the
        // same rule as StripItems.
        var events = EventsOn(date).Count();
        var todos = entries.Count(e => !e.IsEvent && !e.Done && e.Date <= date);
        var parts = new List<string>();
        if (!settings.StripNoEvents) parts.Add("予定 " + events);
        if (!settings.StripNoTodos) parts.Add("To Do " + todos);
        // Empty when both events and To Dos are hidden.
        return string.Join("・", parts);
    }

    /// <summary>
    /// Text for a strip with no lines, naming only the kinds the settings show.
    /// </summary>
    private string StripEmptyText
    {
        get
        {
            // いま・次を選んでいるときは、その指定を残して答える。
            var range = settings.StripRange == AppSettings.RangeNow ? "いまの予定"
                : settings.StripRange == AppSettings.RangeNowAndNext ? "これからの予定" : "予定";
            if (!settings.StripNoEvents)
                return settings.StripNoTodos ? range + "なし" : range + "・To Do なし";
            return "To Do なし";
        }
    }

    // 文字の大きさも、設定の番号から引く。
    private double StripFontSize { get { return AppSettings.StripFontSizes[settings.StripFontSize]; } }

    /// <summary>
    /// Creates the strip TextBlock once. When the lines don't fit, it cuts them with a character
    /// ellipsis.
    /// </summary>
    private TextBlock StripText(IList<StripLine> lines, TaskbarColors bar)
    {
        var text = Label("", StripFontSize, bar.Ink,
            settings.StripBold ? FontWeights.SemiBold : FontWeights.Normal);
        text.TextTrimming = TextTrimming.CharacterEllipsis;
        FillStripText(text, lines, bar);
        return text;
    }

    // 中身だけ置き換える。変わるたびに作り直すのではない。読み上げ用の名前は、
    // 印やアイコンを除いた文だけをつないで付ける。
    private void FillStripText(TextBlock block, IList<StripLine> lines, TaskbarColors bar)
    {
        // Clearing first makes each refill replace the old lines instead of adding to them.
        block.Inlines.Clear();
        var names = new List<string>();
        for (int i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            // Separators go only between lines, drawn in the muted color.
            if (i > 0) block.Inlines.Add(new Run(StripSeparator) { Foreground = bar.Muted });
            if (line.Entry != null && settings.StripColorMark)
            {
                // 色の印は読み上げ用の名前には含めない。
                var hue = Palette.Find(line.Entry.Color) ?? theme.Hue;
                // The entry's palette color is used, or the theme hue when Find returns nothing.
                // High contrast uses the accent brush instead.
                block.Inlines.Add(new Run("● ") { Foreground = theme.HighContrast ? bar.Accent : new SolidColorBrush(bar.Dark ? hue.Dark : hue.Light) });
            }
            var glyph = line.Entry == null || !settings.StripIcon ? null : EntryGlyph(line.Entry);
            if (glyph != null)
            {
                block.Inlines.Add(new Run(glyph)
                {
                    FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    FontSize = StripFontSize - 1,
                    FontWeight = FontWeights.Normal,
                    BaselineAlignment = BaselineAlignment.Center,
                });
                block.Inlines.Add(new Run(" "));
            }
            block.Inlines.Add(new Run(line.Text));
            names.Add(line.Text);
        }
        // Joined from the line texts only, so screen readers skip the color marks and glyphs.
        AutomationProperties.SetName(block, string.Join(StripSeparator, names));
    }
}
