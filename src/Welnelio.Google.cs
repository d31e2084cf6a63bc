/*
 * Builds the Google sync page, an event picker, and the task rows under events, and wires sync
 * timers and window events; it also turns "HH:mm" times into minutes for layout. StartGoogle must
 * run before EntriesChanged, Disconnect or DrawGoogle, because it creates syncStore, confirmGoogle
 * and the two timers they use. Edits go through EntriesChanged, which records changes in the
 * stored sync state and restarts a short timer; that timer, the two-minute timer, loading and
 * activation all call SyncLater. PlaceBlocks uses TryMinutes to turn events into minute ranges and
 * gives overlapping ones side-by-side columns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

internal sealed partial class Welnelio : Window
{
    /// <summary>
    /// Builds a "なし" button plus one button per event on the day that date() returns, and returns
    /// the redraw action so the caller can rebuild the buttons when the date changes. selected
    /// lives in the closure and changes on each click, so it always holds the current choice.
    /// </summary>
    private Action EventPickerField(Panel panel, Func<DateTime?> date,
        Guid? selected, Action<Guid?> change)
    {
        AddFieldLabel(panel, "予定（省略可）");
        var choices = new WrapPanel { Margin = new Thickness(0, 0, 0, 3) };
        panel.Children.Add(choices);

        var hint = Label("", 12, theme.Muted);
        hint.TextWrapping = TextWrapping.Wrap;
        hint.Margin = new Thickness(2, 0, 0, 9);
        panel.Children.Add(hint);

        // show is declared before it is assigned so the click handler inside it can call it to
        // redraw.
        Action show = null;
        show = () =>
        {
            choices.Children.Clear();
            DateTime? day = date();
            // Events without a Time sort as an empty string, so all-day events come before timed
            // ones.
            var events = day == null ? new List<Entry>()
                : EventsOn(day.Value).OrderBy(e => e.Time ?? "").ToList();
            // A choice that is no longer on the chosen day is cleared and reported through
            // change(null), so the caller never keeps an id that has no button.
            if (selected != null && !events.Any(e => e.Id == selected))
            {
                selected = null;
                change(null);
            }

            Action<string, Guid?, Entry> add = (text, value, ev) =>
            {
                // Guid? equality makes "なし" the highlighted button when nothing is selected, since
                // null equals null.
                bool chosen = selected == value;
                object caption = Label(text, 13, theme.Ink);
                if (ev != null)
                {
                    var line = new StackPanel { Orientation = Orientation.Horizontal };
                    var mark = Glyph(EntryGlyph(ev), theme.EntryInk(ev.Color), 12);
                    mark.Margin = new Thickness(0, 0, 5, 0);
                    line.Children.Add(mark);
                    // caption is typed object so it can later be swapped for the glyph-and-text
                    // row.
                    line.Children.Add((UIElement)caption);
                    caption = line;
                }
                var button = Button(caption, () =>
                {
                    selected = value;
                    change(value);
                    // The redraw moves the highlight to the clicked button and refreshes the
                    // automation names.
                    show();
                }, false, false, true);
                button.Margin = new Thickness(0, 0, 6, 5);
                button.Padding = new Thickness(9, 4, 9, 4);
                button.Background = chosen ? theme.Tint : theme.Card;
                button.BorderBrush = chosen ? theme.Accent : theme.Line;
                // Screen readers cannot see the tint, so the selected state is also added to the
                // name.
                AutomationProperties.SetName(button,
                    "予定 " + text + (chosen ? "（選択中）" : ""));
                choices.Children.Add(button);
            };
            add("なし", null, null);
            foreach (Entry ev in events)
                add((string.IsNullOrEmpty(ev.Time) ? "終日" : ev.Time) + " " + ev.Title,
                    ev.Id, ev);

            // Three cases: no date chosen yet, a date with no events, or a date with events to
            // pick from.
            hint.Text = day == null ? "日付を選ぶと、その日の予定に割り振れます。"
                : events.Count == 0 ? "この日の予定はありません。"
                : "選んだ予定の「やること」になります。";
        };
        // Draws once now; the same action is returned for later refreshes.
        show();
        return show;
    }

    // tasks belonging to an event, drawn under its row.
    private UIElement TaskRows(Entry ev)
    {
        List<Entry> tasks = TasksOf(ev, null);
        // Returns null rather than an empty panel, so callers must handle the case where nothing
        // is added.
        if (tasks.Count == 0) return null;

        // The negative top margin pulls the list up toward the event row above it, and the left
        // margin indents it.
        var stack = new StackPanel { Margin = new Thickness(56, -4, 14, 8) };
        foreach (Entry task in tasks)
        {
            Entry item = task;
            var row = new DockPanel { Margin = new Thickness(0, 1, 0, 1) };
            var check = Button(Glyph(item.Done ? "\uE73A" : "\uE739",
                item.Done ? theme.Accent : theme.Muted, 14),
                () => Toggle(item), false, false, false);
            check.Width = 26;
            check.Padding = new Thickness(0, 2, 0, 2);
            check.ToolTip = item.Done ? "未完了に戻す" : "完了にする";
            // The name joins the tooltip's action with the task title, so each check button is
            // told apart.
            AutomationProperties.SetName(check,
                check.ToolTip + " " + item.Title);
            row.Children.Add(check);

            var title = Label(item.Title, 13, item.Done ? theme.Muted : theme.Ink);
            title.VerticalAlignment = VerticalAlignment.Center;
            title.Margin = new Thickness(6, 0, 0, 0);
            title.TextTrimming = TextTrimming.CharacterEllipsis;
            if (item.Done) title.TextDecorations = TextDecorations.Strikethrough;
            row.Children.Add(title);
            stack.Children.Add(row);
        }
        return stack;
    }

    private void StartGoogle()
    {
        // Sync data is kept in the same folder as the local store.
        syncStore = new SyncStore(store.FolderPath);
        // The dialog defaults to No, so pressing Enter does not confirm.
        confirmGoogle = text =>
            MessageBox.Show(this, text, "Google 連携", MessageBoxButton.YesNo,
                MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;
        try
        {
            login = syncStore.LoadLogin();
            // a ledger that lost its identity because its folder was cleared
            // is treated as a new ledger, not deleted rows
            if (!store.Exists && syncStore.HasState)
            {
                SyncState fresh = syncStore.LoadState();
                // Only the records are cleared; the rest of the state is saved back unchanged.
                fresh.Records.Clear();
                syncStore.SaveState(fresh);
            }
        }
        catch (Exception error)
        {
            // A failed load leaves the app signed out and shows the reason on the Google page.
            login = null;
            syncError = "連携の情報を読み込めませんでした。" + error.Message;
        }

        // A periodic sync every two minutes; syncSoon is a one-shot delay after edits.
        syncTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(2) };
        syncTimer.Tick += (sender, args) => SyncLater();
        syncSoon = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(3),
        };
        syncSoon.Tick += (sender, args) =>
        {
            // Stopping inside the tick makes syncSoon fire once per restart instead of every three
            // seconds.
            syncSoon.Stop();
            SyncLater();
        };
        Loaded += (sender, args) => { syncTimer.Start(); SyncLater(); };
        Activated += (sender, args) =>
        {
            // Switching back to the window only triggers a sync if the last attempt was more than
            // 30 seconds ago.
            if (DateTime.UtcNow - lastAttempt > TimeSpan.FromSeconds(30)) SyncLater();
        };
        Closing += SyncBeforeClosing;
        Closed += (sender, args) =>
        {
            syncTimer.Stop();
            syncSoon.Stop();
            // A pending sign-in is cancelled so it does not keep running after the window is gone.
            if (signingIn != null) signingIn.Cancel();
        };
    }

    // ---- sync lifecycle ---------------------------------------------------

    // an edit is recorded at once so nothing is lost if the app closes;
    // the cloud is caught up a few seconds later, or at the next start
    private void EntriesChanged()
    {
        // The flag is set before the state update, so a failure below still leaves the edit marked
        // for syncing.
        syncDirty = true;
        try
        {
            if (syncStore.HasState)
            {
                // The stored records are replaced by what Detect returns for the current entries,
                // and saved straight away.
                SyncState state = syncStore.LoadState();
                state.Records = new List<SyncRecord>(
                    SyncMerge.Detect(state.Records, entries).Values);
                syncStore.SaveState(state);
            }
        }
        catch (Exception) { }
        // Stop then Start restarts the countdown, so a burst of edits leads to one sync three
        // seconds after the last one.
        syncSoon.Stop();
        syncSoon.Start();
    }

    private bool GoogleReady
    {
        // Needs a built-in client configuration, a loaded login and no load error.
        get { return googleClient != null && login != null && loadError == null; }
    }

    internal void Disconnect(string reason)
    {
        // The stored login is deleted first; if that fails, the in-memory login is kept and only
        // the error is shown.
        try { syncStore.DeleteLogin(); }
        catch (Exception error)
        {
            syncError = "連携を解除できませんでした。" + error.Message;
            RefreshGooglePage();
            return;
        }
        login = null;
        drive = null;
        // MinValue is what DrawGoogle reads as "not synced yet".
        lastSync = DateTime.MinValue;
        syncError = reason;
        RefreshGooglePage();
    }

    private void RefreshGooglePage()
    {
        // Redraws only while page 3 is on screen; on other pages the new state is picked up on the
        // next draw.
        if (page == 3) Draw();
    }

    private void DrawGoogle()
    {
        content.Children.Add(Label("Google 連携", 32, theme.Ink, FontWeights.SemiBold));
        TextBlock lead = Label("予定と To Do を、同じ Google アカウントの PC で共有", 14, theme.Muted);
        lead.Margin = new Thickness(0, 5, 0, 23);
        content.Children.Add(lead);

        var status = new StackPanel { Margin = new Thickness(20) };
        content.Children.Add(Card(status, new Thickness(0, 0, 0, 19)));
        string title, detail;
        // The checks run in priority order: missing configuration, sign-in in progress, signed
        // out, then signed in.
        if (googleClient == null)
        {
            title = "準備が必要です";
            detail = "この Welnelio には、Google 連携用の設定（google-client.json）が組み込まれていません。";
        }
        else if (signingIn != null)
        {
            title = "ブラウザーでログインしてください";
            detail = "開いた Google の画面でアカウントを選び、許可してください。";
        }
        else if (login == null)
        {
            title = "連携していません";
            detail = "連携すると、別の PC でも同じ予定と To Do を使えます。";
        }
        else
        {
            title = login.Email ?? "連携中";
            detail = syncing != null ? "同期しています…"
                : lastSync == DateTime.MinValue ? "まだ同期していません"
                : "最終同期：" + lastSync.ToString("M月d日 HH:mm", Ja);
        }
        status.Children.Add(Label(title, 18, theme.Ink, FontWeights.SemiBold));
        AddGoogleText(status, detail, theme.Muted);
        if (syncError != null) AddGoogleText(status, syncError, theme.Warning);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 14, 0, 0) };
        if (signingIn != null)
            buttons.Children.Add(Button("キャンセル", () => signingIn?.Cancel(), false, false, true));
        else if (login == null)
        {
            Button connect = Button("Google アカウントと連携",
                async () => await ConnectAsync(), true, false, false);
            // Connect stays disabled while a sync runs, or while configuration or loading has
            // failed.
            connect.IsEnabled = googleClient != null && loadError == null && syncing == null;
            buttons.Children.Add(connect);
        }
        else
        {
            Button sync = Button("今すぐ同期", SyncLater, true, false, false);
            sync.IsEnabled = GoogleReady && syncing == null;
            buttons.Children.Add(sync);
            Button leave = Button("連携を解除", () =>
            {
                if (confirmGoogle("この PC の連携を解除しますか？\n\n"
                    + "予定・To Do は、この PC にも Google にも残ります。"))
                    Disconnect(null);
            }, false, false, true);
            leave.Margin = new Thickness(8, 0, 0, 0);
            buttons.Children.Add(leave);
        }
        status.Children.Add(buttons);

        var about = new StackPanel { Margin = new Thickness(20, 12, 20, 20) };
        content.Children.Add(Card(about, new Thickness(0)));
        AddGoogleText(about, "・保存先は、Google ドライブの Welnelio 専用領域です。", theme.Ink);
        AddGoogleText(about,
            "・Google カレンダー、Gmail、ドライブのほかのファイルは読み取りません。", theme.Ink);
        AddGoogleText(about,
            "・変更の数秒後、起動時、2分ごとに自動で同期します。オフラインの間の変更は、接続後に同期します。", theme.Ink);
        AddGoogleText(about,
            "・同じ項目を複数の PC で変更したときは、新しい変更が残ります。", theme.Ink);

        var links = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
        AddGoogleLink(links, "プライバシーポリシー", PrivacyUrl);
        AddGoogleLink(links, "利用規約", TermsUrl);
        about.Children.Add(links);
    }

    private void AddGoogleLink(Panel panel, string caption, string url)
    {
        var line = new StackPanel { Orientation = Orientation.Horizontal };
        line.Children.Add(Label(caption, 13, theme.Accent));
        // the glyph keeps the link from reading as body text
        TextBlock external = Glyph("\uE8A7", theme.Accent, 12);
        external.Margin = new Thickness(7, 0, 0, 0);
        line.Children.Add(external);
        Button link = Button(line, () =>
        {
            // If the browser fails to open, the address is shown in the error so the user can open
            // it by hand.
            try { GoogleDrive.OpenBrowser(url); }
            catch (Exception error)
            {
                syncError = "ページを開けませんでした。" + url
                    + " をブラウザーで開いてください。" + error.Message;
                RefreshGooglePage();
            }
        }, false, false, true);
        link.Margin = new Thickness(0, 0, 8, 6);
        link.ToolTip = url;
        AutomationProperties.SetName(link, caption + "をブラウザーで開く");
        panel.Children.Add(link);
    }

    private static void AddGoogleText(Panel panel, string text, Brush color)
    {
        TextBlock line = Label(text, 13, color);
        line.TextWrapping = TextWrapping.Wrap;
        line.Margin = new Thickness(0, 8, 0, 0);
        panel.Children.Add(line);
    }

    // reads an "HH:mm" time as minutes after midnight.
    internal static bool TryMinutes(string text, out int minutes)
    {
        // minutes is 0 whenever parsing fails. The format needs a two-digit hour from 00 to 23, so
        // "13:45" gives 825 but "9:30" is rejected.
        minutes = 0;
        DateTime parsed;
        if (!DateTime.TryParseExact(text, "HH:mm", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out parsed)) return false;
        minutes = parsed.Hour * 60 + parsed.Minute;
        return true;
    }

    internal static string TimeRange(Entry entry)
    {
        if (string.IsNullOrEmpty(entry.Time)) return "終日";
        if (!string.IsNullOrEmpty(entry.EndTime)) return entry.Time + "–" + entry.EndTime;
        return entry.Time;
    }

    internal static int? DurationOf(string start, string end)
    {
        int from, to;
        // Returns null for an unreadable time or an end that is not after the start; "09:00" to
        // "10:30" gives 90.
        if (!TryMinutes(start, out from) || !TryMinutes(end, out to) || to <= from) return null;
        return to - from;
    }

    internal static string EndAfter(string start, int minutes)
    {
        int from;
        if (!TryMinutes(start, out from)) return "";
        // The end is capped at LastMinute so it stays on the same day; an unreadable start gives
        // an empty string.
        return Clock(Math.Min(from + minutes, LastMinute));
    }

    private static string Clock(int minutes)
    {
        // Pads both parts to two digits: 545 becomes "09:05".
        return (minutes / 60).ToString("00", CultureInfo.InvariantCulture) + ":"
            + (minutes % 60).ToString("00", CultureInfo.InvariantCulture);
    }

    private void ShowSchedule(DateTime day)
    {
        // The day and the jump flag are set before navigating, so page 4 is drawn with them.
        scheduleDay = day.Date;
        scheduleJump = true;
        Navigate(4);
    }

    // Where each one lands: its start, its end, its column and how many
    // columns its group has.
    internal static List<Tuple<Entry, int, int, int, int>> Arrange(
        IEnumerable<Entry> events)
    {
        // Each tuple holds the entry, start minute, end minute, column index and the column count
        // of its group.
        return PlaceBlocks(events).Select(block =>
            Tuple.Create(block.Entry, block.Start, block.End, block.Lane, block.Lanes)).ToList();
    }

    private static List<Block> PlaceBlocks(IEnumerable<Entry> events)
    {
        var blocks = new List<Block>();
        foreach (Entry ev in events)
        {
            int start;
            // Events whose start cannot be read are left out of the layout.
            if (!TryMinutes(ev.Time, out start)) continue;
            int end;
            // An event with no end, or with an end not after its start, is drawn ShortEvent long
            // and capped at LastMinute + 1.
            bool open = !TryMinutes(ev.EndTime, out end) || end <= start;
            if (open) end = Math.Min(start + ShortEvent, LastMinute + 1);
            blocks.Add(new Block { Entry = ev, Start = start, End = end, Open = open });
        }
        // Earlier starts come first and, for equal starts, longer events come first; title breaks
        // ties so the order is stable.
        blocks = blocks.OrderBy(b => b.Start).ThenByDescending(b => b.End)
                       .ThenBy(b => b.Entry.Title).ToList();

        // Walk in order of when things start, keeping one column per thing
        // still running. Two events can only share a column once one has
        // truly ended, so overlaps sit side by side instead of drawing on
        // top of each other. When a group closes, each of its blocks notes
        // how many columns the group needed.
        var group = new List<Block>();
        var laneEnds = new List<int>();
        int latestEnd = -1;
        Action close = () =>
        {
            foreach (Block block in group) block.Lanes = laneEnds.Count;
            group.Clear();
            laneEnds.Clear();
        };
        foreach (Block block in blocks)
        {
            // A block that starts at or after every end in the current group begins a new group,
            // and the finished group gets its column count.
            if (group.Count > 0 && block.Start >= latestEnd) close();

            // Takes the first column whose last event ended at or before this start. For example,
            // with 09:00–10:00 in column 0 and 09:30–10:30 in column 1, a 10:00–11:00 event reuses
            // column 0, and the group keeps 2 columns.
            int lane = laneEnds.FindIndex(end => end <= block.Start);
            if (lane < 0)
            {
                lane = laneEnds.Count;
                laneEnds.Add(block.End);
            }
            else
            {
                laneEnds[lane] = block.End;
            }
            block.Lane = lane;
            // For the first block of a group, latestEnd starts from that block's own end.
            latestEnd = Math.Max(group.Count == 0 ? block.End : latestEnd, block.End);
            group.Add(block);
        }
        // The last group is closed here, since no later block triggers it.
        close();
        return blocks;
    }

    // how many minutes of the day are taken by events with both a start and
    // an end; overlaps count once.
    internal static int BusyMinutes(IEnumerable<Entry> events)
    {
        // One flag per minute of the day; parsed times are at most 23:59, so every index is within
        // range.
        bool[] busy = new bool[24 * 60];
        foreach (Entry ev in events)
        {
            int start, end;
            if (!TryMinutes(ev.Time, out start) || !TryMinutes(ev.EndTime, out end)) continue;
            // An end not after the start marks nothing, and minutes shared by several events are
            // set only once.
            for (int m = start; m < end; m++) busy[m] = true;
        }
        return busy.Count(value => value);
    }
}
