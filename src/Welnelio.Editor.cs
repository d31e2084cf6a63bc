/*
 * Builds the add and edit dialog for events and To Do items in code and runs it modally. All edits
 * go to a draft: a copy of the entry, or a new entry with a fresh Guid. The original stays as it
 * was unless CommitEdit accepts the draft, and Cancel just closes. The fields talk to each other
 * through closures. The date picker runs a list of refresh actions, the three time fields keep
 * start, end and length in step, and the color choice redraws the icon picker. ChoiceField
 * supplies the rows of exclusive buttons used for options.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

internal sealed partial class Welnelio : Window
{
    // 予定・To Do の追加と編集。保存は CommitEdit、削除は CommitDelete に渡す。
    // 新しい項目は引数の日付（スケジュールの枠からなら時刻も）から始める。
    void Edit(Entry existing, bool isEvent, DateTime? date, string time = null, string endTime = null)
    {
        // Copy keeps edits off the entry held in the list. A new entry takes Time and EndTime from
        // the caller, for example from a schedule slot.
        Entry draft = existing != null ? existing.Copy()
            : new Entry { Id = Guid.NewGuid(), IsEvent = isEvent, Date = date, Time = time, EndTime = endTime };
        string kind = isEvent ? "予定" : "To Do";
        var dialog = new Window
        {
            Owner = this, Title = kind + (existing == null ? "を追加" : "を編集"), Width = 460,
            SizeToContent = SizeToContent.Height, MaxHeight = SystemParameters.WorkArea.Height * 0.9,
            ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false,
            Background = theme.Canvas, Foreground = theme.Ink, FontFamily = FontFamily,
        };
        // The caption can only be darkened once the native handle exists.
        dialog.SourceInitialized += (sender, args) => theme.ApplyCaption(dialog);
        var panel = new StackPanel { Margin = new Thickness(22) };
        var scroller = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Adding the style keyed by type makes every ScrollBar inside the dialog use the themed
        // look.
        scroller.Resources.Add(typeof(ScrollBar), scrollbarStyle);
        var heading = Label(dialog.Title, 21, theme.Ink, FontWeights.SemiBold);
        heading.Margin = new Thickness(0, 0, 0, 14);
        panel.Children.Add(heading);

        var title = Field(panel, "タイトル", draft.Title ?? "", 120);
        var notes = Field(panel, "メモ", draft.Notes ?? "", 2000);
        notes.AcceptsReturn = true;
        notes.TextWrapping = TextWrapping.Wrap;
        notes.MinHeight = 56;

        // 日付を変えたら、繰り返しの説明や予定の選択肢を作り直す。
        var dateChanged = new List<Action>();
        var day = new DatePicker { SelectedDate = draft.Date, Margin = new Thickness(0, 0, 0, 9), FontSize = 14 };
        AutomationProperties.SetLabeledBy(day, AddFieldLabel(panel, isEvent ? "日付" : "期限（空のままなら期限なし）"));
        panel.Children.Add(day);
        // draft.Date is updated before every registered refresh action runs.
        day.SelectedDateChanged += (sender, args) =>
        {
            draft.Date = day.SelectedDate;
            foreach (Action show in dateChanged) show();
        };

        if (isEvent)
        {
            // 開始・終了・所要時間は、どれを変えてもほかの二つを合わせる。
            int? length = DurationOf(draft.Time, draft.EndTime);
            // setEnd and setLength start as null and are filled by the field calls below. The
            // start handler only runs after the user changes a value, and by then both are set.
            Action<string> setEnd = null;
            Action<int?> setLength = null;
            // The suggested start when none is set is the next whole hour today, capped at 23:00.
            // So 22:40 suggests 23:00, and 23:30 also gives 23:00.
            Func<DateTime> nextHour = () => DateTime.Today.AddHours(Math.Min(23, DateTime.Now.Hour + 1));
            TimePickerField(panel, "開始時刻", "終日", draft.Time ?? "", value =>
            {
                // Clearing the start makes the event all-day and drops its end. Otherwise a known
                // length carries the end along with the new start.
                draft.Time = value.Length == 0 ? null : value;
                if (draft.Time == null) draft.EndTime = null;
                else if (length.HasValue) draft.EndTime = EndAfter(draft.Time, length.Value);
                // The length is worked out again from the stored start and end pair, and both
                // other fields are redrawn to match it.
                length = DurationOf(draft.Time, draft.EndTime);
                setEnd(draft.EndTime);
                setLength(length);
            }, nextHour);
            // Changing the end only recomputes the length; the start is left as it is.
            setEnd = TimePickerField(panel, "終了時刻", "なし", draft.EndTime ?? "", value =>
            {
                draft.EndTime = value.Length == 0 ? null : value;
                length = DurationOf(draft.Time, draft.EndTime);
                setLength(length);
            }, () =>
            {
                int start;
                // The suggested end is one hour after a readable start, capped at LastMinute. For
                // example, a start of 23:30 is 1410 minutes, and min(1470, 1439) gives 23:59.
                // Without a start it falls back to the next hour.
                return TryMinutes(draft.Time, out start) ? DateTime.Today.AddMinutes(Math.Min(start + 60, LastMinute)) : nextHour();
            });
            setLength = DurationPickerField(panel, length, value =>
            {
                length = value;
                // 開始時刻がなければ長さだけ覚えておき、開始を選んだときに終わりを決める。
                if (draft.Time != null) draft.EndTime = value.HasValue ? EndAfter(draft.Time, value.Value) : null;
                // The end field is redrawn even when only the length was stored, so a cleared
                // length also clears the shown end.
                setEnd(draft.EndTime);
            });
            // The date is read through a lambda at refresh time, so the registered action always
            // sees the latest pick.
            dateChanged.Add(RepeatField(panel, draft.Repeat, draft.RepeatDays, () => day.SelectedDate, (repeat, days) =>
            {
                draft.Repeat = repeat;
                draft.RepeatDays = days;
            }));
            // Option 1 sets NotInSchedule and option 0 clears it.
            ChoiceField(panel, "表示する場所", new[] { "スケジュールとカレンダー", "カレンダーだけ" }, draft.NotInSchedule ? 1 : 0,
                value => draft.NotInSchedule = value == 1);
            TaskListField(panel, existing);
        }
        else
        {
            // The selected index is the priority's place in Priorities. A value not in the array
            // gives -1, and then no button shows as selected.
            ChoiceField(panel, "重要度", Priorities.Select(PriorityName).ToArray(), Array.IndexOf(Priorities, draft.Priority),
                value => draft.Priority = Priorities[value]);
            // For a To Do, the event choices depend on the date, so this field's refresh action is
            // registered too.
            dateChanged.Add(EventPickerField(panel, () => day.SelectedDate, draft.EventId, value => draft.EventId = value));
        }

        // showIcon is declared before the color field so that field's handler can call it. It is
        // assigned right after, before any click can happen.
        Action showIcon = null;
        AddFieldLabel(panel, "色");
        ColorChoices(panel, "色", draft.Color, true, value =>
        {
            draft.Color = value;
            showIcon();
        }, new Thickness(-1, 0, 0, 9));
        showIcon = IconPickerField(panel, () => title.Text, draft.Icon, value => draft.Icon = value, () => draft.Color);
        // IconPickerField reads the title text, so the icon suggestion is redrawn on each title
        // change.
        title.TextChanged += (sender, args) => showIcon();

        // 足りないものがあれば保存せず、ここに書いて開いたままにする。
        var problem = Label("", 13, theme.Warning);
        problem.TextWrapping = TextWrapping.Wrap;
        problem.Visibility = Visibility.Collapsed;
        problem.Margin = new Thickness(0, 4, 0, 0);
        panel.Children.Add(problem);

        var footer = new DockPanel { LastChildFill = false, Margin = new Thickness(0, 14, 0, 0) };
        if (existing != null)
            footer.Children.Add(Button("削除", () => { if (CommitDelete(existing, dialog)) dialog.Close(); }, false, false, true));
        var accept = Button("保存", () =>
        {
            string name = title.Text.Trim();
            // The checks run in order and show only the first problem: first an empty trimmed
            // title, then a missing date on an event. A To Do may have no date.
            problem.Text = name.Length == 0 ? "タイトルを入力してください。"
                : isEvent && day.SelectedDate == null ? "予定の日付を選んでください。" : "";
            problem.Visibility = problem.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            if (problem.Text.Length > 0) return;
            // The text fields and the date are copied into the draft only here, after the checks
            // pass. The other fields were written as they changed.
            draft.Title = name;
            draft.Notes = notes.Text;
            draft.Date = day.SelectedDate;
            // CommitEdit also receives the original, which is null for a new item. A false result
            // keeps the dialog open with the user's input.
            if (CommitEdit(existing, draft, dialog)) dialog.Close();
        }, true);
        // IsDefault lets Enter save, and IsCancel on the Cancel button lets Escape close. In the
        // notes box, Enter adds a line because AcceptsReturn is on.
        accept.IsDefault = true;
        accept.MinWidth = 88;
        // With LastChildFill off, children docked Right stack from the right edge in the order
        // they are added. Save sits rightmost, Cancel to its left, and the undocked Delete stays
        // at the left.
        DockPanel.SetDock(accept, Dock.Right);
        footer.Children.Add(accept);
        var cancel = Button("キャンセル", () => dialog.Close());
        cancel.IsCancel = true;
        cancel.Margin = new Thickness(0, 0, 8, 0);
        DockPanel.SetDock(cancel, Dock.Right);
        footer.Children.Add(cancel);
        panel.Children.Add(footer);

        dialog.Content = scroller;
        dialog.Loaded += (sender, args) => title.Focus();
        // ShowDialog blocks until the dialog closes, so the line below runs after every way of
        // closing it.
        dialog.ShowDialog();
        // 閉じたら作業用の一覧は手放す。ドラッグでの移動などが、前の編集の一覧を使わないように。
        editorTasks = null;
    }

    // ラベルつきの選択ボタンの並び。押したものの番号を知らせる。
    void ChoiceField(Panel panel, string caption, string[] options, int selected, Action<int> change)
    {
        AddFieldLabel(panel, caption);
        // Each option gets an equal column. The -6 right margin cancels the 6 right margin of the
        // last button, so the row ends flush.
        var row = new UniformGrid { Columns = options.Length, Margin = new Thickness(0, 0, -6, 9) };
        var buttons = new List<Button>();
        // show repaints every button from the captured selected value and updates each accessible
        // name with the selected marker.
        Action show = () =>
        {
            for (int i = 0; i < buttons.Count; i++)
            {
                bool sel = i == selected;
                buttons[i].Background = sel ? theme.Tint : theme.Card;
                buttons[i].BorderBrush = sel ? theme.Accent : theme.Line;
                AutomationProperties.SetName(buttons[i], caption + " " + options[i] + (sel ? "（選択中）" : ""));
            }
        };
        for (int i = 0; i < options.Length; i++)
        {
            // Copying i gives each click handler its own index instead of the loop's final value.
            int value = i;
            // The local selected is set before change runs and show repaints, so the row reflects
            // the click on its own.
            var b = Button(options[i], () => { selected = value; change(value); show(); }, false, false, true);
            b.Margin = new Thickness(0, 0, 6, 0);
            b.Padding = new Thickness(2, 6, 2, 6);
            buttons.Add(b);
            row.Children.Add(b);
        }
        panel.Children.Add(row);
        // Draws the starting selection once all buttons exist.
        show();
    }
}
