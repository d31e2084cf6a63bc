/*
 * Builds the parts of a WPF calendar window that handle daily wake and sleep times and the to-do
 * items attached to events. The input builders (RepeatField, RoutineEditor, TaskListField) keep
 * their state in captured locals, report edits through callbacks, and redraw through small "show"
 * actions. Routine marks are added to a day column's canvas; their width-dependent layout is put
 * off into a resize list that the caller runs once the column width is known. EditRoutineDay opens
 * a modal dialog built by RoutineDayContent and writes the result through ChangeSettings. The task
 * helpers filter, move and replace to-do entries in an entry list, matching them by EventId and
 * calendar date.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

internal sealed partial class Welnelio : Window
{
    // 繰り返しの入力部品: 種類ボタン + 週の曜日ボタン + 説明。戻り値はホストへ渡す再表示の動作。
    Action RepeatField(Panel panel, int kind, int days, Func<DateTime?> date, Action<int, int> change)
    {
        // Each label's array index is stored as the kind code, so this order must line up with the
        // RepeatKind constants that show compares against.
        AddFieldLabel(panel, "繰り返し");
        var types = new[] { "しない", "毎日", "毎週", "毎月", "曜日を選ぶ" };
        // The negative right margin cancels the 6px right margin of the last button, so the row
        // ends flush; the day row does the same with 4px.
        var kindRow = new UniformGrid { Columns = types.Length, Margin = new Thickness(0, 0, -6, 6) };
        var dayRow = new UniformGrid { Columns = 7, Margin = new Thickness(0, 0, -4, 4) };
        var hint = Label("", 12, theme.Muted);
        hint.Margin = new Thickness(2, 0, 0, 9);
        hint.TextWrapping = TextWrapping.Wrap;
        var typeButtons = new List<Button>();
        var dayButtons = new List<Button>();
        Action show = null;
        show = () =>
        {
            // kind and days are captured parameters that the button handlers reassign, so every
            // call reads the latest selection.
            for (int i = 0; i < typeButtons.Count; i++)
            {
                bool sel = i == kind;
                typeButtons[i].Background = sel ? theme.Tint : theme.Card;
                typeButtons[i].BorderBrush = sel ? theme.Accent : theme.Line;
                AutomationProperties.SetName(typeButtons[i], "繰り返し " + types[i] + (sel ? "（選択中）" : ""));
            }
            for (int i = 0; i < 7; i++)
            {
                // days is a bit mask indexed by DayOfWeek, with bit 0 for Sunday. For example,
                // 0b0000010 selects Monday only, and DayNames uses the same index.
                bool on = (days >> i & 1) == 1;
                dayButtons[i].Background = on ? theme.Accent : theme.Card;
                dayButtons[i].Foreground = on ? theme.AccentInk : theme.Ink;
                dayButtons[i].BorderBrush = on ? theme.Accent : theme.Line;
                AutomationProperties.SetName(dayButtons[i], "曜日 " + RepeatKind.DayNames[i] + (on ? "（選択中）" : ""));
            }
            dayRow.Visibility = kind == RepeatKind.Days ? Visibility.Visible : Visibility.Collapsed;
            // When the host has no date yet, today is used. The temporary Entry exists only so
            // RepeatKind.Text can phrase the rule.
            var day = date() ?? DateTime.Today;
            var e = new Entry { IsEvent = true, Date = day, Repeat = kind, RepeatDays = days };
            // There are three cases: no repeat, a day-pick with an empty mask, and any other rule,
            // which is described together with its start date.
            hint.Text = kind == RepeatKind.None ? "この日だけの予定です。"
                : kind == RepeatKind.Days && (days & RepeatKind.AllDays) == 0 ? "繰り返す曜日を選んでください。"
                : RepeatKind.Text(e) + "、" + day.ToString("M月d日", Ja) + "から繰り返します。変更や削除のときに、その日だけかどうかを選べます。";
        };
        for (int i = 0; i < types.Length; i++)
        {
            int value = i;
            var b = Button(types[i], () =>
            {
                kind = value;
                // 曜日を選ぶときは、選ばれていなければ日付の曜日から始める
                if (kind == RepeatKind.Days && (days & RepeatKind.AllDays) == 0) days = 1 << (int)(date() ?? DateTime.Today).DayOfWeek;
                // The host is told first, so its state is current before the field redraws.
                change(kind, days);
                show();
            }, false, false, true);
            b.Margin = new Thickness(0, 0, 6, 0);
            b.Padding = new Thickness(2, 6, 2, 6);
            typeButtons.Add(b);
            kindRow.Children.Add(b);
        }
        for (int i = 0; i < 7; i++)
        {
            int d = i;
            // XOR toggles one day. Clearing the last day leaves the mask at 0, and the hint then
            // asks the user to choose days.
            var b = Button(RepeatKind.DayNames[i], () => { days ^= 1 << d; change(kind, days); show(); }, false, false, true);
            b.Margin = new Thickness(0, 0, 4, 0);
            b.Padding = new Thickness(0, 5, 0, 5);
            dayButtons.Add(b);
            dayRow.Children.Add(b);
        }
        panel.Children.Add(kindRow);
        panel.Children.Add(dayRow);
        panel.Children.Add(hint);
        show();
        // The host calls this after changing the date, because the hint text reads date() again.
        return show;
    }

    // 設定に起床・就寝の時刻がなく、予定だけがある項目（いつもの時刻の予定）は、
    // 設定へ移して予定から消す。読み込みに失敗しているときは何もしない。
    internal void MoveRoutineEvents()
    {
        // Also returns when no entry carries a Routine, so nothing is rewritten when there is
        // nothing to move.
        if (loadError != null || !entries.Any(e => e.Routine != null)) return;
        // Changes go to a copy, so the live settings stay untouched unless both saves succeed.
        var now = settings.Copy();
        bool changed = false;
        foreach (var kind in new[] { Routine.Wake, Routine.Sleep })
        {
            if (Routine.Week(settings, kind).Any(t => t != null)) continue;     // 設定にあるものが優先
            // Builds the weekly times for one kind from the routine entries, relative to today.
            var moved = Routine.FromEvents(entries, kind, DateTime.Today);
            if (moved.All(t => t == null)) continue;
            Routine.SetWeek(now, kind, moved);
            changed = true;
        }
        try
        {
            // Settings are saved before the entries. The fields are replaced only after both saves
            // have finished without throwing.
            if (changed) now.Save(store.FolderPath);
            // Every routine entry is dropped, including those of a kind skipped because settings
            // already had times for it.
            var left = entries.Where(e => e.Routine == null).ToList();
            store.Save(left);
            entries = left;
            settings = now;
        }
        catch (Exception) { }                // 保存できなければ、予定はそのまま残る
    }

    // 日付の列に、いつもの時刻と夜（寝てから次に起きるまで）の帯を添える。
    void AddRoutineMarks(DateTime day, Canvas layer, List<Action<double>> resize)
    {
        int wake, sleep, before;
        bool hasWake = TryMinutes(Routine.On(settings, Routine.Wake, day), out wake);
        bool hasSleep = TryMinutes(Routine.On(settings, Routine.Sleep, day), out sleep);
        // A bedtime before noon (720 minutes) counts as after midnight. For example, 01:30 is 90
        // minutes and is drawn in the next day's column instead.
        bool wrapsSleep = hasSleep && sleep < 12 * 60;       // 日付をまたいで寝る日の就寝は、次の日の列に出す
        // The previous day's bedtime falls after midnight, so it belongs to this column.
        bool hadSleep = TryMinutes(Routine.On(settings, Routine.Sleep, day.AddDays(-1)), out before) && before < 12 * 60;
        Action<int, int> span = (from, to) =>
        {
            // Empty or inverted ranges are skipped, for example a bedtime at 02:00 with a wake
            // time of 01:00.
            if (to <= from) return;
            // Minutes convert to pixels as minutes × HourHeight / 60; a 360-minute span is six
            // hour heights tall.
            var night = new Border { Background = theme.Hover, Opacity = 0.75, IsHitTestVisible = false, Height = (to - from) * HourHeight / 60 };
            Canvas.SetTop(night, from * HourHeight / 60);
            // Inserting at index 0 keeps the bands behind everything else already on the layer.
            layer.Children.Insert(0, night);
            // The column width is known only at layout time. The +2 lets the band overrun the
            // column slightly.
            resize.Add(width => night.Width = width + 2);
        };
        // 夜の帯は、前の夜の就寝（なければ0時）から起床まで、そして就寝から24時まで。
        if (hasWake) span(hadSleep ? before : 0, wake);
        if (hasSleep && !wrapsSleep) span(sleep, 24 * 60);
        if (hasWake) RoutineMark(day, Routine.Wake, wake, layer, resize);
        if (hasSleep && !wrapsSleep) RoutineMark(day, Routine.Sleep, sleep, layer, resize);
        // The mark for an after-midnight bedtime belongs to the previous day, so its tag opens
        // that day's editor.
        if (hadSleep) RoutineMark(day.AddDays(-1), Routine.Sleep, before, layer, resize);
    }

    // いつもの時刻の線と、タグ（アイコンと時刻。押すと編集画面）。
    void RoutineMark(DateTime day, string kind, int minute, Canvas layer, List<Action<double>> resize)
    {
        bool wake = kind == Routine.Wake;
        var ink = wake ? theme.Warning : theme.Accent;
        var line = new Border { Height = 2, Background = ink, Opacity = 0.7, IsHitTestVisible = false };
        // The -1 centres the 2px line on the minute.
        Canvas.SetTop(line, minute * HourHeight / 60 - 1);
        layer.Children.Add(line);
        // 線の上のタグは左端に置かず、右端へ寄せる（左の予定と重なって見えにくい）。押せば編集。
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        var mark = Glyph(wake ? "\uED39" : "\uE708", ink, 12);
        mark.Margin = new Thickness(0, 0, 5, 0);
        content.Children.Add(mark);
        content.Children.Add(Label(Routine.Title(kind) + "  " + Clock(minute), 12, theme.Ink, FontWeights.SemiBold));
        var tag = Button(content, () => EditRoutineDay(day, kind), false, false, true);
        tag.MinHeight = 0;
        tag.Height = 22;
        tag.Padding = new Thickness(8, 0, 9, 0);
        tag.BorderBrush = ink;
        tag.ToolTip = Routine.Title(kind) + "時刻（" + day.ToString("M月d日", Ja) + "）。押すと、この日だけ、または毎週の時刻を変えられます。";
        AutomationProperties.SetName(tag, Routine.Title(kind) + " " + Clock(minute) + "、変更");
        // The -11 centres the 22px tag on the line, and the result is clamped so the tag stays
        // inside the 24-hour canvas. For example, minute 0 gives -11, which becomes 0.
        Canvas.SetTop(tag, Math.Max(0, Math.Min(24 * HourHeight - 22, minute * HourHeight / 60 - 11)));
        // Z-index 6 raises the tag and line above children left at the default of 0, such as the
        // night bands.
        Panel.SetZIndex(tag, 6);
        Panel.SetZIndex(line, 6);
        layer.Children.Add(tag);
        resize.Add(width =>
        {
            line.Width = width + 2;
            // Measuring with unbounded width yields the tag's natural width. The tag is then
            // right-aligned 4px from the edge, or at 0 when the column is too narrow.
            tag.Measure(new Size(double.PositiveInfinity, 22));
            Canvas.SetLeft(tag, Math.Max(0, width - tag.DesiredSize.Width - 4));
        });
    }

    // 押した日の「起きる・寝る時刻」を編集する。「この日だけ」と「毎週」を選べ、
    // 毎週の時刻に戻すこともできる。
    void EditRoutineDay(DateTime day, string kind)
    {
        // An empty string stands for "no time".
        string time = Routine.On(settings, kind, day) ?? "";
        // Both time and scope are updated by the content callbacks and read only when save runs.
        int scope = 0;                       // 0 この日だけ、1 毎週
        var dialog = new Window
        {
            Owner = this, Title = Routine.Title(kind) + "時刻", Width = 400,
            SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false,
            Background = theme.Canvas, Foreground = theme.Ink, FontFamily = FontFamily,
        };
        // The caption theme is applied once the window's native handle exists.
        dialog.SourceInitialized += (sender, args) => theme.ApplyCaption(dialog);
        var panel = RoutineDayContent(dialog, day, kind, time, value => time = value, value => scope = value,
            () =>
            {
                ChangeSettings(s =>
                {
                    // An empty time is passed as null for this one day.
                    if (scope == 0) Routine.SetDay(s, kind, day, time.Length == 0 ? null : time);
                    else
                    {
                        var week = Routine.Week(s, kind);
                        // The week array is indexed by DayOfWeek, so only this weekday changes.
                        week[(int)day.DayOfWeek] = time.Length == 0 ? null : time;
                        Routine.SetWeek(s, kind, week);
                        Routine.ClearDay(s, kind, day);      // 重なった日の時刻は消し、毎週の時刻で表す
                    }
                });
                // Setting DialogResult closes the modal dialog, and ShowDialog then returns.
                dialog.DialogResult = true;
            },
            () =>
            {
                // Only this day's override is removed; the weekly array is left as it is.
                ChangeSettings(s => Routine.ClearDay(s, kind, day));
                dialog.DialogResult = true;
            });
        dialog.Content = panel;
        dialog.ShowDialog();
    }

    // 日ごとの編集画面の中身。保存・戻す・範囲の変更は呼び出し側から渡す。
    internal StackPanel RoutineDayContent(Window dialog, DateTime day, string kind, string time,
        Action<string> timeChanged, Action<int> scopeChanged, Action save, Action reset)
    {
        var panel = new StackPanel { Margin = new Thickness(22) };
        panel.Children.Add(Label(Routine.Title(kind) + "時刻", 21, theme.Ink, FontWeights.SemiBold));
        var date = Label(day.ToString("M月d日（dddd）", Ja), 13, WeekendInk(day.DayOfWeek, theme.Muted));
        date.Margin = new Thickness(0, 2, 0, 14);
        panel.Children.Add(date);
        // The picker is given a starting time of 07:00 for wake and 23:00 otherwise.
        TimePickerField(panel, Routine.Title(kind) + "時刻", "なし", time, timeChanged,
            () => DateTime.Today.AddHours(kind == Routine.Wake ? 7 : 23), null);
        string dayName = RepeatKind.DayNames[(int)day.DayOfWeek] + "曜日";
        // The initial index 0 matches the default scope of 0 held by the caller.
        ChoiceField(panel, "変える範囲", new[] { "この日だけ", "毎週" + dayName }, 0, scopeChanged);
        string describe = "「毎週" + dayName + "」にすると、設定の「起きる・寝る時刻」の" + dayName + "も変わります。";
        var explain = Label(describe, 12, theme.Muted);
        explain.TextWrapping = TextWrapping.Wrap;
        explain.Margin = new Thickness(0, 0, 0, 12);
        panel.Children.Add(explain);
        var footer = new DockPanel { LastChildFill = false };
        // The reset button appears only when Routine.Changed reports that this day differs.
        if (Routine.Changed(settings, kind, day))
            footer.Children.Add(Button("毎週の時刻に戻す", reset));
        var accept = Button("保存", save, true);
        // Enter triggers save through IsDefault, and Esc triggers cancel through IsCancel.
        accept.IsDefault = true;
        // With LastChildFill off, right-docked children stack from the right edge, so Save sits
        // rightmost with Cancel to its left. The reset button keeps the default left dock.
        DockPanel.SetDock(accept, Dock.Right);
        footer.Children.Add(accept);
        var cancel = Button("キャンセル", () => dialog.DialogResult = false);
        cancel.IsCancel = true;
        cancel.Margin = new Thickness(0, 0, 8, 0);
        DockPanel.SetDock(cancel, Dock.Right);
        footer.Children.Add(cancel);
        panel.Children.Add(footer);
        return panel;
    }

    // 日付の列に出す文言（起きる・寝る）。どちらの時刻もない日は null。
    string RoutineText(DateTime day)
    {
        var parts = new List<string>();
        string wake = Routine.On(settings, Routine.Wake, day);
        string sleep = Routine.On(settings, Routine.Sleep, day);
        if (wake != null) parts.Add("起きる " + wake);
        if (sleep != null) parts.Add("寝る " + sleep);
        // For example, this gives "起きる 7:00・寝る 23:00", or null when the day has neither time.
        return parts.Count == 0 ? null : string.Join("・", parts);
    }

    // 毎週の時刻の編集部品（設定の画面）。「毎日」の行と、曜日ごとの起床・就寝を入れる。
    void RoutineEditor(Panel panel, string[] wake, string[] sleep, Action changed)
    {
        var table = new Grid();
        // The columns are the row label (76px), wake times, a 12px gap, and sleep times.
        table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(76) });
        table.ColumnDefinitions.Add(new ColumnDefinition());
        table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        table.ColumnDefinitions.Add(new ColumnDefinition());
        int row = 0;
        // Rows are created on demand, so an element can be placed at any row index.
        Action<UIElement, int, int> place = (element, r, column) =>
        {
            while (table.RowDefinitions.Count <= r)
                table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(element, r);
            Grid.SetColumn(element, column);
            table.Children.Add(element);
        };
        var wakeHead = Label("起きる時刻", 12, theme.Muted, FontWeights.SemiBold);
        var sleepHead = Label("寝る時刻", 12, theme.Muted, FontWeights.SemiBold);
        wakeHead.Margin = sleepHead.Margin = new Thickness(2, 0, 0, 5);
        place(wakeHead, row, 1);
        place(sleepHead, row, 3);
        row++;
        // 各欄を表示し直す動作。「毎日」を変えたら曜日の欄へ、曜日を変えたら「毎日」の欄へ反映する。
        var wakeShows = new Action<string>[7];
        var sleepShows = new Action<string>[7];
        var everyShows = new Action<string>[2];
        Func<string, string[], Action<string>[], int, int, Action<string>> column = null;
        // A negative day marks the "every day" field for that column.
        column = (caption, times, shows, day, r) =>
        {
            var box = new StackPanel();
            bool every = day < 0;
            // The every-day field starts with the value shared by all seven days, or empty when
            // they differ.
            string initial = every ? Common(times) : times[day] ?? "";
            var show = TimePickerField(box, caption, "なし", initial ?? "", value =>
            {
                // An every-day edit overwrites all seven days and redraws each day field, so shows
                // must already be filled.
                if (every) for (int i = 0; i < 7; i++) { times[i] = value.Length == 0 ? null : value; shows[i](value); }
                else
                {
                    times[day] = value.Length == 0 ? null : value;
                    // The reference comparison with wake picks the matching every-day slot.
                    var shown = everyShows[times == wake ? 0 : 1];     // 曜日ごとへ変えたら、「毎日」の欄も「曜日ごと」にする
                    // The null check covers an every-day slot that has not been assigned yet.
                    if (shown != null) shown(Common(times));
                }
                changed();
            }, () => DateTime.Today.AddHours(times == wake ? 7 : 23), every ? (Func<string>)(() => times.Any(t => t != null) ? "曜日ごと" : null) : null);
            // 見出しは列の上に一つだけ置き、欄の中の見出しは隠す。
            box.Children[0].Visibility = Visibility.Collapsed;
            ((FrameworkElement)box.Children[1]).Margin = new Thickness(0, 0, 0, 5);
            if (!every) shows[day] = show;
            place(box, r, times == wake ? 1 : 3);
            return show;
        };
        var everyLabel = Label("毎日", 13, theme.Ink, FontWeights.SemiBold);
        everyLabel.VerticalAlignment = VerticalAlignment.Center;
        everyLabel.Margin = new Thickness(0, 0, 0, 5);
        place(everyLabel, row, 0);
        int everyRow = row++;
        var bar = new Border { Height = 1, Background = theme.Line, Margin = new Thickness(0, 3, 0, 8) };
        Grid.SetColumnSpan(bar, 4);
        place(bar, row++, 0);
        // DayOrder sets only the display order; array indices remain DayOfWeek values.
        foreach (int i in Routine.DayOrder)                       // 曜日ごとの行
        {
            var label = Label(RepeatKind.DayNames[i] + "曜日", 13, WeekendInk((DayOfWeek)i, theme.Ink));
            label.VerticalAlignment = VerticalAlignment.Center;
            label.Margin = new Thickness(0, 0, 0, 5);
            place(label, row, 0);
            wakeShows[i] = column(RepeatKind.DayNames[i] + "曜日 起きる", wake, wakeShows, i, row);
            sleepShows[i] = column(RepeatKind.DayNames[i] + "曜日 寝る", sleep, sleepShows, i, row);
            row++;
        }
        // The every-day fields are built last, so wakeShows and sleepShows are complete before
        // their callbacks loop over them.
        everyShows[0] = column("毎日 起きる", wake, wakeShows, -1, everyRow);
        everyShows[1] = column("毎日 寝る", sleep, sleepShows, -1, everyRow);
        panel.Children.Add(table);
    }

    static string Common(string[] times)
    {
        // Null counts as empty. All "07:00" gives "07:00", any difference gives "", and all null
        // gives "".
        string first = times[0] ?? "";
        return times.All(t => (t ?? "") == first) ? first : "";
    }

    // 予定に付いたやること（To Do）。その日の分だけを、未完了を先に、優先度の高い順に並べる。
    internal List<Entry> TasksOf(Entry ev, IEnumerable<Entry> list = null)
    {
        // Returns an empty list for a null event, a to-do item, or an undated event.
        if (ev == null || !ev.IsEvent || !ev.Date.HasValue) return new List<Entry>();
        // Tasks must match both the EventId and the calendar date, so each dated occurrence keeps
        // its own list. Open tasks sort first, then higher priority, then title in ordinal order.
        return (list ?? entries).Where(e => !e.IsEvent && e.EventId == ev.Id && e.Date.HasValue && e.Date.Value.Date == ev.Date.Value.Date)
            .OrderBy(e => e.Done).ThenByDescending(e => e.Priority)
            .ThenBy(e => e.Title, StringComparer.Ordinal).ToList();
    }

    // To Do に付いている予定。その日の予定一覧（EventsOn）から引く。
    internal Entry EventOf(Entry task)
    {
        if (task == null || task.IsEvent || !task.EventId.HasValue || !task.Date.HasValue) return null;
        // Matches by Id among the events that EventsOn returns for the task's date; returns null
        // when none match.
        return EventsOn(task.Date.Value).FirstOrDefault(e => e.Id == task.EventId.Value);
    }

    string TaskCount(Entry ev)
    {
        var all = TasksOf(ev);
        // For example, 2 done out of 5 gives "To Do 2/5"; there is no text when the event has no
        // tasks.
        return all.Count == 0 ? "" : "To Do " + all.Count(t => t.Done) + "/" + all.Count;
    }

    // 予定に付いた To Do のうち、moved が真の日付のものを別の予定へ移す（to が null なら予定から外す）。
    static void MoveTasks(List<Entry> list, Guid from, Func<DateTime, bool> moved, Guid? to, int days)
    {
        for (int i = 0; i < list.Count; i++)
        {
            var t = list[i];
            // Only tasks of the from event whose date satisfies moved are touched.
            if (t.IsEvent || t.EventId != from || !t.Date.HasValue || !moved(t.Date.Value.Date)) continue;
            // The list slot receives an edited copy, so the original object is not modified.
            var copy = t.Copy();
            copy.EventId = to;
            // The date shifts only when moving to another event; a detached task keeps its date.
            if (to.HasValue) copy.Date = t.Date.Value.Date.AddDays(days);
            list[i] = copy;
        }
    }

    // 予定に付いていた To Do を置き換える。消された To Do は外し、残すものは同じ Id の項目を書き換える。
    static void PutTasks(List<Entry> list, IEnumerable<Guid> before, List<Entry> tasks, Guid eventId, DateTime day)
    {
        // before holds the Ids that were attached when editing began, and tasks holds the final
        // set.
        var keep = new HashSet<Guid>(tasks.Select(t => t.Id));
        // Only tasks that were in before and are no longer kept are removed; tasks of other events
        // stay.
        list.RemoveAll(e => !e.IsEvent && before.Contains(e.Id) && !keep.Contains(e.Id));
        foreach (var copy in tasks.Select(t => t.Copy()))
        {
            // Each copy is forced to be a task of eventId on that date. An existing Id is replaced
            // in place, and a new Id is appended.
            copy.IsEvent = false;
            copy.EventId = eventId;
            copy.Date = day.Date;
            int index = list.FindIndex(e => e.Id == copy.Id);
            if (index < 0) list.Add(copy); else list[index] = copy;
        }
    }

    // 予定の編集ウィンドウの「やること」欄。この予定に書き付けた To Do の、追加・完了・削除。
    // その場では台帳を読み書きしない。決めたら、予定の保存と一緒に台帳へ入る（editorTasks）。
    void TaskListField(Panel panel, Entry existing)
    {
        // Copies mean that toggling Done or deleting here leaves the stored entries unchanged
        // until the event is saved.
        var tasks = existing == null ? new List<Entry>() : TasksOf(existing).Select(t => t.Copy()).ToList();   // 編集ウィンドウの間だけ持つ
        // editorTasks shares this list, so later adds and removals are visible to the save.
        editorTasks = tasks;
        AddFieldLabel(panel, "やること（To Do）");
        var rows = new StackPanel();
        var view = new ScrollViewer { Content = rows, MaxHeight = 160, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        view.Resources.Add(typeof(ScrollBar), scrollbarStyle);
        panel.Children.Add(view);
        var box = new TextBox
        {
            MaxLength = 120, Foreground = theme.Ink, Background = theme.Card, BorderBrush = theme.Line,
            CaretBrush = theme.Ink, SelectionBrush = theme.Accent, Padding = new Thickness(8, 5, 8, 4), FontSize = 13,
        };
        AutomationProperties.SetName(box, "やることを入力");
        Action show = null;
        Action add = () =>
        {
            string title = box.Text.Trim();
            if (title.Length == 0) return;
            // The new task has no EventId or Date yet; PutTasks fills them in when it is stored.
            tasks.Add(new Entry { Id = Guid.NewGuid(), Title = title, Notes = "", Time = "", IsEvent = false });
            box.Text = "";
            show();
            box.Focus();
        };
        show = () =>
        {
            rows.Children.Clear();
            foreach (var item in tasks)
            {
                var row = new DockPanel { Margin = new Thickness(0, 0, 0, 3) };
                // The glyph and colour switch with Done; the handler toggles the captured item and
                // rebuilds every row.
                var check = Button(Glyph(item.Done ? "\uE73A" : "\uE739", item.Done ? theme.Accent : theme.Muted, 15), () =>
                {
                    item.Done = !item.Done;                        // その場だけの変更。予定の保存と一緒に台帳へ入る
                    show();
                });
                check.Width = 28;
                check.Padding = new Thickness(0, 3, 0, 3);
                check.ToolTip = item.Done ? "未完了に戻す" : "完了にする";
                AutomationProperties.SetName(check, check.ToolTip + " " + item.Title);
                row.Children.Add(check);
                // Removal works on the captured item reference, not an index, so it is unaffected
                // by redraws.
                var remove = Button(Glyph("\uE711", theme.Muted, 11), () => { tasks.Remove(item); show(); });
                remove.Padding = new Thickness(6, 3, 6, 3);
                remove.ToolTip = "このやることを削除";
                AutomationProperties.SetName(remove, "削除 " + item.Title);
                DockPanel.SetDock(remove, Dock.Right);
                row.Children.Add(remove);
                var text = Label(item.Title, 13, item.Done ? theme.Muted : theme.Ink);
                text.VerticalAlignment = VerticalAlignment.Center;
                text.Margin = new Thickness(6, 0, 4, 0);
                text.TextTrimming = TextTrimming.CharacterEllipsis;
                if (item.Done) text.TextDecorations = TextDecorations.Strikethrough;
                row.Children.Add(text);
                rows.Children.Add(row);
            }
        };
        var entryRow = new DockPanel { Margin = new Thickness(0, 2, 0, 3) };
        var addButton = Button("追加", add, false, false, true);
        addButton.Margin = new Thickness(6, 0, 0, 0);
        AutomationProperties.SetName(addButton, "やることを追加");
        DockPanel.SetDock(addButton, Dock.Right);
        entryRow.Children.Add(addButton);
        entryRow.Children.Add(box);
        panel.Children.Add(entryRow);
        // The preview handler catches Return before the TextBox does, adds the task, and marks the
        // key handled so it goes no further.
        box.PreviewKeyDown += (sender, args) =>
        {
            if (args.Key == Key.Return) { args.Handled = true; add(); }
        };
        var help = Label("ここに書いたことは、この日の To Do になります（To Do の一覧にも出ます）。", 12, theme.Muted);
        help.TextWrapping = TextWrapping.Wrap;
        help.Margin = new Thickness(2, 0, 0, 9);
        panel.Children.Add(help);
        show();
    }
}
