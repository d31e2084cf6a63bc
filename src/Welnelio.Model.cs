/*
 * Holds the window's fixed data and small model helpers. It includes a cached Japanese culture, a
 * priority order, names of Windows shell window classes and processes, and release notes grouped
 * by version, each note optionally building a picture from the window. Small holder classes carry
 * state for strip lines, placed blocks and the setup guide. The helpers lay out a month grid, list
 * one day's events with repeating ones copied per day, and sync once more before the window
 * closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

internal sealed partial class Welnelio : Window
{
    /// <summary>
    /// Looked up once and shared by the whole class.
    /// </summary>
    static readonly CultureInfo Ja = CultureInfo.GetCultureInfo("ja-JP");
    /// <summary>
    /// Ordered from highest to lowest.
    /// </summary>
    static readonly Priority[] Priorities = { Priority.High, Priority.Normal, Priority.Low };
    /// <summary>
    /// Window class names belonging to the Windows desktop shell, taskbar and related system
    /// surfaces.
    /// </summary>
    static readonly string[] ShellClasses = {
        "Progman", "WorkerW", "Shell_TrayWnd", "Shell_SecondaryTrayWnd",
        "MultitaskingViewFrame", "XamlExplorerHostIslandWindow", "ForegroundStaging",
        "Windows.UI.Core.CoreWindow", "TopLevelWindowForOverflowXamlIsland",
        "NotifyIconOverflowWindow", "Shell_InputSwitchTopLevelWindow",
        "LockScreenControllerProxyWindow" };
    /// <summary>
    /// Process names of the same shell components, without the .exe extension.
    /// </summary>
    static readonly string[] ShellProcesses = {
        "explorer", "StartMenuExperienceHost", "ShellExperienceHost", "SearchHost",
        "SearchApp", "ShellHost", "TextInputHost", "LockApp" };

    // ===================================================================== model

    sealed class Change
    {
        public string Version, Glyph, Title, Text;
        public Func<Welnelio, FrameworkElement> Picture;
    }

    /// <summary>
    /// Several notes share one Version string, so a version's notes are every entry with that
    /// value. Picture is null on some entries, and each Picture call builds a new element from the
    /// given window.
    /// </summary>
    static readonly Change[] Changes =
    {
        new Change
        {
            Version = "2.3.1",
            Glyph = "\uE740",
            Title = "画面の左に、空いている幅で開きます",
            Text = "起動すると、Welnelio は画面の左端に、タスクバーを除いた高さいっぱいで開きます。"
                + "幅は右側にあるほかのアプリのウィンドウの手前まで広がるので、並べたまま使えます。",
            Picture = w => w.PlacementPicture()
        },
        new Change
        {
            Version = "2.3.1",
            Glyph = "\uE946",
            Title = "アップデートの内容をお知らせします",
            Text = "アップデートのあと最初に開いたときに、そのバージョンで変わったところだけをこのように紹介します。\n"
                + "あとから左の「設定」の「Welnelio について」で、もう一度見られます。"
        },
        new Change
        {
            Version = "2.4.0",
            Glyph = "\uE787",
            Title = "カレンダーが大きくなり、右クリックでその日の予定が見られます",
            Text = "カレンダーの 1 日の欄を縦に広げ、1 日に 3 件まで、色とアイコンつきで表示します。\n"
                + "日付を右クリックすると、その日の予定と To Do がその場で開きます。"
                + "そこから予定の編集や追加、スケジュールへの移動もできます。\n"
                + "日付をダブルクリックすると、その日のスケジュールが開きます。",
            Picture = w => w.SampleRows("右クリックで表示する例", w.SampleEntries())
        },
        new Change
        {
            Version = "2.4.0",
            Glyph = "\uE8EE",
            Title = "予定をくり返せます",
            Text = "予定の編集画面の「繰り返し」で、毎日・毎週・毎月・曜日を選ぶ"
                + "（平日だけ、月・水・金など）から選べます。\n"
                + "くり返す予定を変えたり削除したりするときは、「この予定だけ」「これ以降の予定」"
                + "「すべての予定」から選べます。",
            Picture = w => w.RepeatPicture()
        },
        new Change
        {
            Version = "2.4.0",
            Glyph = "\uED39",
            Title = "起きる時刻と寝る時刻を、曜日ごとに決められます",
            Text = "「設定」の「起きる・寝る時刻」で、曜日ごとに何時に起きて何時に寝るかを設定できます。"
                + "スケジュールに「起きる」「寝る」の印と、寝ている時間の色で表示します。"
                + "印を押すと、その日だけ変えることもできます。"
        },
        new Change
        {
            Version = "2.4.0",
            Glyph = "\uE790",
            Title = "予定や To Do に色をつけられます",
            Text = "予定や To Do を編集するときに、赤・オレンジ・黄・黄緑・緑・水色・青・紫・ピンク・茶"
                + "の 10 色から選べます。"
                + "色はスケジュール、カレンダー、今日の画面、タスクバーの一覧に出ます。"
                + "色を選ばない予定は、テーマカラーになります。",
            Picture = w => w.ColorPicture()
        },
        new Change
        {
            Version = "2.4.0",
            Glyph = "\uE76E",
            Title = "予定の名前に合わせて、アイコンが自動でつきます",
            Text = "「宿題」「パソコン」「ゲーム」「ランチ」「歯医者」など、"
                + "たくさんの言葉から、勉強・パソコン・ゲーム・食事・病院・ペット・天気"
                + "など約 80 種類のアイコンを自動で選びます。アイコンは名前つきの一覧から選べます。\n"
                + "合わないときは、編集画面の「アイコン」から手で選んだり、"
                + "なしにしたりできます。",
            Picture = w => w.SampleRows("自動でついたアイコンの例", w.SampleEntries().Skip(1).ToArray())
        },
        new Change
        {
            Version = "2.4.0",
            Glyph = "\uE713",
            Title = "テーマカラーを選べます",
            Text = "アプリ全体の色を 10 色から選べます。下の色を押すと、すぐにその色になります。"
                + "あとから左の「設定」の「見た目」でも変えられます。",
            Picture = w => w.ThemePicture()
        },
        new Change
        {
            Version = "2.4.0",
            Glyph = "\uE823",
            Title = "タスクバーの表示を、もっと細かく選べます",
            Text = "「設定」の「タスクバーの表示」に、次のものを加えました。\n"
                + "・今の予定だけ（そのあとの予定は出さない）、今の予定と次の予定だけ\n"
                + "・同時に 2 つ以上の予定があるとき：すべて、あとから始まった予定だけ、"
                + "先に始まった予定だけ、1 行にまとめる\n"
                + "・表示できるもの：時計、色の印、終日の予定、メモ\n"
                + "・予定のアイコンを表示するかどうか\n"
                + "・文字の大きさ、太字、切り替える間隔（3〜20 秒）"
        },
        new Change
        {
            Version = "2.4.1",
            Glyph = "\uE73A",
            Title = "予定の中に、やること（To Do）を作れます",
            Text = "予定の編集画面の「やること（To Do）」に書くと、その予定の日の "
                + "To Do になります。今日の画面では予定の下に並び、その場でチェックできます。"
                + "予定の一覧やスケジュールには「To Do 1/3」のように、終わった数が出ます。\n"
                + "反対に、To Do の編集画面の「予定」で、その日の予定に割り振ることもできます。"
        },
        new Change
        {
            Version = "2.4.1",
            Glyph = "\uED39",
            Title = "起きる・寝る時刻は、スケジュールの専用の印になりました",
            Text = "起きる時刻と寝る時刻は、ふつうの予定ではなく、スケジュールの右側の印と、"
                + "寝ている時間の色で表示します。予定の一覧やカレンダーには出ません。\n"
                + "印を押すと、その日だけ、または毎週の時刻を変えられます。"
                + "時刻はこのパソコンの設定に保存します（Google 連携では同期しません）。"
        }
    };

    internal sealed class StripLine
    {
        public string Text;
        public Entry Entry;
    }

    sealed class Block
    {
        public Entry Entry;
        public int Start, End;
        public int Lane, Lanes;
        public bool Open;
    }

    sealed class GuideState
    {
        public AppSettings Draft;
        public bool Left, AutoStart, CurrentAutoStart;
        public int Step;
        public string[] Wake, Sleep;
    }

    /// 月の 1 日から、週の頭にそろえた日付のマスを返す（日付にできないマスは null）
    static IEnumerable<DateTime?> MonthCells(DateTime first)
    {
        // Sunday is 0, so the grid starts on Sunday and lead counts the cells before the 1st.
        int lead = (int)first.DayOfWeek;
        // Rounds up to whole weeks. A 31-day month starting on Wednesday gives (3 + 31 + 6) / 7 *
        // 7 = 35 cells, and one starting on Saturday gives (6 + 31 + 6) / 7 * 7 = 42.
        int count = (lead + DateTime.DaysInMonth(first.Year, first.Month) + 6) / 7 * 7;
        for (int i = 0; i < count; i++)
        {
            // Lead cells go back into the previous month. Working in long ticks lets a date before
            // DateTime.MinValue, as for January of year 1, become null instead of throwing.
            long ticks = first.Ticks + (i - lead) * TimeSpan.TicksPerDay;
            yield return ticks >= DateTime.MinValue.Ticks && ticks <= DateTime.MaxValue.Ticks
                ? new DateTime(ticks) : (DateTime?)null;
        }
    }

    /// その日にある予定。くり返す予定は、その日の分の写しにして返す
    IEnumerable<Entry> EventsOn(DateTime day)
    {
        // Drops any time of day so that the occurrence test and the copies use midnight.
        day = day.Date;
        foreach (var e in entries)
        {
            // Skips non-events, entries with a Routine, and entries that don't fall on this day.
            if (!e.IsEvent || e.Routine != null || !RepeatKind.Occurs(e, day)) continue;
            if (e.Repeat == RepeatKind.None)
            {
                // A one-off event is returned as the stored object itself, not a copy.
                yield return e;
                continue;
            }
            // Each repeating event gets its own copy dated to this day, with Occurrence recording
            // which instance it is.
            var copy = e.Copy();
            copy.Date = day;
            copy.Occurrence = day;
            yield return copy;
        }
    }

    /// <summary>
    /// Starts a sync that nobody awaits. Because the method is async void, an exception from
    /// SyncAsync is raised on the dispatcher, not returned to the caller.
    /// </summary>
    async void SyncLater()
    {
        await SyncAsync();
    }

    /// 同期していない変更があれば、閉じる前に同期する（10 秒まで待つ）
    async void SyncBeforeClosing(object sender, CancelEventArgs args)
    {
        // Lets the close go ahead on the second pass, when another handler has already cancelled,
        // when nothing is unsynced, or when Google isn't ready.
        if (closeAllowed || args.Cancel || !syncDirty || !GoogleReady) return;
        args.Cancel = true;
        // Blocks input while the window waits.
        IsEnabled = false;
        Title = "Welnelio - 同期しています…";
        // Whichever finishes first ends the wait. WhenAny does not throw if the sync fails, so the
        // window still closes.
        await Task.WhenAny(SyncAsync(), Task.Delay(10000));
        // Set before Close, so the Closing event this raises returns at the first check instead of
        // waiting again.
        closeAllowed = true;
        Close();
    }
}
