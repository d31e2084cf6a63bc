/*
 * Saves and deletes calendar entries and builds the small pickers and popups used by the edit and
 * month views. Edits and deletes work on a copy of the entry list that is handed to Save; nothing
 * in it is mutated in place. For a single occurrence of a repeating event, the user first picks a
 * scope in AskRepeatScope: 0 is this occurrence, 1 is this and later ones, and 2 is the whole
 * series. ChangeSeries and DeleteFromSeries then rewrite the series and use MoveTasks to shift or
 * re-link its tasks. The day peek lists one day's items, and each item opens the editor after
 * closing the shared dayPeek popup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

internal sealed partial class Welnelio : Window {
    /// <summary>
    /// Builds a row of swatch buttons, one per palette hue, with a leading "no colour" swatch when
    /// withNone is set. Clicking a swatch highlights it and reports the key through change.
    /// </summary>
    void ColorChoices(Panel panel, string caption, string selected, bool withNone, Action<string> change, Thickness margin) {
        var row = new WrapPanel { Margin = margin };
        // A Dictionary cannot hold a null key, so the "no colour" entry (key null) is stored under
        // "" here and looked up the same way in show.
        var buttons = new Dictionary<string, Button>();
        var keys = (withNone ? new[] { (string)null } : new string[0]).Concat(Palette.Hues.Select(h => h.Key)).ToList();
        Action<string> choose = null;
        // Repaints every swatch on each call: only the one whose key equals value gets the ink
        // border and hover fill. The accessible name gains a "selected" suffix, so screen readers
        // hear the current choice.
        Action<string> show = value => {
            foreach (var key in keys) {
                var button = buttons[key ?? ""];
                var on = key == value;
                button.BorderBrush = on ? theme.Ink : Brushes.Transparent;
                button.Background = on ? theme.Hover : Brushes.Transparent;
                AutomationProperties.SetName(button, caption + " " + (key == null ? "テーマの色" : ColorName(key)) + (on ? "（選択中）" : ""));
            }
        };
        // choose is declared first and assigned here because the click handlers below capture it;
        // it is set before any button exists, so no click can see it null.
        choose = value => { show(value); change(value); };
        foreach (var key in keys) {
            // Copied into a fresh local per iteration so that each click lambda keeps its own key.
            var value = key;
            var swatch = Button(Swatch(key, 20), () => choose(value), false, false);
            swatch.Padding = new Thickness(4);
            swatch.MinHeight = 0;
            swatch.Margin = new Thickness(0, 0, 3, 4);
            swatch.ToolTip = key == null ? "テーマの色（色をつけない）" : ColorName(key);
            buttons[key ?? ""] = swatch;
            row.Children.Add(swatch);
        }
        panel.Children.Add(row);
        // The initial highlight comes from selected without calling change, so building the row
        // reports nothing back.
        show(selected);
    }

    // One button that opens a light picker: Automatic /
    // none, then six choices in each row. Returns the
    // function that refreshes the button from the
    // current state.
    Action IconPickerField(Panel panel, Func<string> title, string selected, Action<string> change, Func<string> color) {
        AddFieldLabel(panel, "アイコン");
        var content = new StackPanel { Width = 372, Margin = new Thickness(12) };
        var picker = new Popup();
        // chosen tracks the current pick inside this field: null means automatic (icon taken from
        // the title), EntryIcons.NoneKey means no icon, and anything else is an icon key.
        var chosen = selected;
        var anchor = Button(null, () => picker.IsOpen = true, false, false, true);
        anchor.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        anchor.Margin = new Thickness(0, 0, 0, 9);
        // Rebuilds the anchor's content from chosen and from the title and color callbacks, which
        // are read again on every call. That is why the caller gets show back, to refresh after
        // the title or color changes.
        Action show = () => {
            var auto = EntryIcons.Auto(title());
            // With an explicit key that EntryIcons.Find cannot resolve, current falls back to the
            // automatic icon. The caption then still takes the automatic wording, because it also
            // tests Find.
            var current = chosen == EntryIcons.NoneKey ? null : (EntryIcons.Find(chosen) ?? auto);
            var caption = chosen == EntryIcons.NoneKey ? "なし" : EntryIcons.Find(chosen) != null ? current.Name : auto != null ? "自動：" + auto.Name : "自動（タイトルに合うアイコンはまだありません）";
            var grid = new DockPanel();
            var tile = new Border {
                Width = 26, Height = 26,
                CornerRadius = new CornerRadius(6),
                Margin = new Thickness(0, 0, 9, 0),
                Background = theme.EntryTint(color()),
                Child = Glyph(current == null ? "" : current.Glyph, theme.EntryInk(color()), 14)
            };
            grid.Children.Add(tile);
            var arrow = Glyph("\uE70D", theme.Muted, 11); // ChevronDown
            // The chevron is docked right and added before the label, so the label, added last,
            // fills the space left between tile and arrow.
            DockPanel.SetDock(arrow, Dock.Right);
            grid.Children.Add(arrow);
            grid.Children.Add(Label(caption, 14, theme.Ink));
            anchor.Content = grid;
            AutomationProperties.SetName(anchor, "アイコン " + caption);
        };
        // Stores the pick, reports it, redraws the anchor and closes the popup, in that order, so
        // the anchor already shows the new icon when focus returns to it.
        Action<string> pick = value => {
            chosen = value;
            change(value);
            show();
            ClosePicker(picker, anchor);
        };
        var specials = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        var automatic = Button("自動（タイトルから）", () => pick(null), false, false, true);
        AutomationProperties.SetName(automatic, "アイコン 自動");
        specials.Children.Add(automatic);
        var none = Button("なし", () => pick(EntryIcons.NoneKey), false, false, true);
        none.Margin = new Thickness(6, 0, 0, 0);
        AutomationProperties.SetName(none, "アイコン なし");
        specials.Children.Add(none);
        content.Children.Add(specials);
        var list = new UniformGrid { Columns = 6 };
        foreach (var icon in EntryIcons.All) {
            var key = icon.Key;
            var cell = new StackPanel();
            var glyph = Glyph(icon.Glyph, theme.Ink, 20);
            glyph.HorizontalAlignment = HorizontalAlignment.Center;
            cell.Children.Add(glyph);
            // the name's first word is what fits the button;
            // full name in the tooltip and in its name
            var abbr = icon.Name.Split('・')[0];
            var caption = Label(abbr, 10, theme.Muted);
            caption.HorizontalAlignment = HorizontalAlignment.Center;
            caption.TextTrimming = TextTrimming.CharacterEllipsis;
            caption.Margin = new Thickness(0, 3, 0, 0);
            cell.Children.Add(caption);
            // The highlight uses selected, the value passed in when the field was built.
            var item = Button(cell, () => pick(key), false, key == selected, false);
            item.Padding = new Thickness(1, 7, 1, 5);
            item.Margin = new Thickness(1);
            item.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            item.ToolTip = icon.Name;
            AutomationProperties.SetName(item, "アイコン " + icon.Name);
            list.Children.Add(item);
        }
        // Caps the grid at 330 pixels and scrolls beyond that, styled like the app's other
        // scrollbars.
        var scroller = new ScrollViewer { Content = list, MaxHeight = 330, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        scroller.Resources.Add(typeof(ScrollBar), scrollbarStyle);
        content.Children.Add(scroller);
        var note = Label("自動にすると、予定の名前に合わせてアイコンが決まります。", 12, theme.Muted);
        note.TextWrapping = TextWrapping.Wrap;
        note.Margin = new Thickness(2, 8, 0, 0);
        content.Children.Add(note);
        panel.Children.Add(anchor);
        ConfigurePicker(panel, picker, anchor, content);
        // Focus lands on the Automatic button each time the picker opens, so the keyboard starts
        // at the top.
        picker.Opened += (sender, args) => automatic.Focus();
        show();
        return show;
    }

    // One day's content, for the day peek and the
    // overflow peek alike: the day's items, each
    // reachable by click (so edits reach cramped cells
    // too), and the two popup jumps.
    internal Border DayPeekContent(DateTime day) {
        var column = new StackPanel { Width = 320, Margin = new Thickness(14, 12, 14, 12) };
        var heading = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        // Guards against dayPeek being null, because this content can be built and shown by more
        // than one caller.
        var close = Button("×", () => { if (dayPeek != null) dayPeek.IsOpen = false; });
        close.ToolTip = "閉じる";
        AutomationProperties.SetName(close, "閉じる");
        DockPanel.SetDock(close, Dock.Right);
        heading.Children.Add(close);
        // The weekday is formatted with the Ja culture, and weekend days take their own ink colour
        // from WeekendInk.
        heading.Children.Add(Label(day.ToString("M月d日（ddd）", Ja), 18, WeekendInk(day.DayOfWeek, theme.Ink), FontWeights.SemiBold));
        column.Children.Add(heading);
        // Events come first (false sorts before true), then by time with untimed items first
        // (empty string), then open before done, then higher priority first.
        var items = DayItems(day).OrderBy(e => !e.IsEvent).ThenBy(e => string.IsNullOrEmpty(e.Time) ? "" : e.Time).ThenBy(e => e.Done).ThenByDescending(e => e.Priority).ToList();
        var records = new StackPanel();
        foreach (var entry in items) {
            var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
            var badge = IconBadge(entry, 26, 13);
            badge.Margin = new Thickness(0, 0, 9, 0);
            row.Children.Add(badge);
            var texts = new StackPanel();
            var title = Label(entry.Title, 13, entry.Done ? theme.Muted : theme.Ink, FontWeights.SemiBold);
            title.TextTrimming = TextTrimming.CharacterEllipsis;
            if (entry.Done) title.TextDecorations = TextDecorations.Strikethrough;
            texts.Children.Add(title);
            // Events show their task count and to-dos show the event they are linked to; each is
            // computed only for the kind that uses it.
            var counts = entry.IsEvent ? TaskCount(entry) : "";
            var link = entry.IsEvent ? null : EventOf(entry);
            var details = entry.IsEvent
                ? TimeRange(entry) + RepeatNote(entry) + (entry.NotInSchedule ? "・カレンダーだけ" : "") + (counts.Length > 0 ? "・" + counts : "")
                : "To Do・重要度 " + PriorityName(entry.Priority) + (entry.Done ? "・完了" : "") + (link == null ? "" : "・予定：" + link.Title);
            texts.Children.Add(Label(details, 11, theme.Muted));
            row.Children.Add(texts);
            // The whole row is the button, so even a cramped item is one click target. The peek
            // closes before Edit opens the editor.
            var opener = Button(row, () => { dayPeek.IsOpen = false; Edit(entry, entry.IsEvent, entry.Date); });
            opener.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            opener.Padding = new Thickness(6, 4, 6, 4);
            opener.ToolTip = "編集";
            // The accessible name puts the details before the title and ends with the edit verb,
            // so the purpose of the button is announced last.
            AutomationProperties.SetName(opener, details + " " + entry.Title + "、編集");
            records.Children.Add(opener);
        }
        // An empty day still shows a line, so the scroller never renders as a blank gap.
        if (items.Count == 0) {
            var empty = Label("この日の予定・To Do はありません。", 13, theme.Muted);
            empty.Margin = new Thickness(2, 4, 0, 6);
            records.Children.Add(empty);
        }
        var scroller = new ScrollViewer { Content = records, MaxHeight = 300, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        scroller.Resources.Add(typeof(ScrollBar), scrollbarStyle);
        column.Children.Add(scroller);
        column.Children.Add(new Border { Height = 1, Background = theme.Line, Margin = new Thickness(0, 8, 0, 8) });
        var actions = new WrapPanel();
        var add = Button("＋  予定を追加", () => { dayPeek.IsOpen = false; Edit(null, true, day); }, false, false, true);
        add.Margin = new Thickness(0, 0, 6, 0);
        actions.Children.Add(add);
        var jump = Button("スケジュールで見る", () => { dayPeek.IsOpen = false; ShowSchedule(day); }, false, false, true);
        actions.Children.Add(jump);
        column.Children.Add(actions);
        var card = Card(column, new Thickness(0));
        card.BorderBrush = theme.Muted;
        // A Popup's subtree sits outside the window's visual tree and does not inherit its font,
        // so the window's FontFamily is set on the card explicitly.
        card.SetValue(TextElement.FontFamilyProperty, FontFamily);
        // The card is the Popup's subtree: plain Tab/Shift+Tab wrap among
        // its buttons, and Escape closes it beside Esc-anywhere.
        KeyboardNavigation.SetTabNavigation(card, KeyboardNavigationMode.Cycle);
        // PreviewKeyDown catches Escape before any button inside handles it and marks it handled,
        // so the key does not also reach other handlers.
        card.PreviewKeyDown += (sender, args) => {
            if (args.Key != Key.Escape || dayPeek == null) return;
            args.Handled = true;
            dayPeek.IsOpen = false;
        };
        return card;
    }

    void OpenDayPeek(Button cell, DateTime day, bool atPointer) {
        // Only one day peek exists at a time: any open one is closed before dayPeek is replaced.
        if (dayPeek != null) dayPeek.IsOpen = false;
        // StaysOpen false makes a click outside dismiss the popup. atPointer chooses between
        // opening at the mouse and opening under the cell.
        dayPeek = new Popup {
            PlacementTarget = cell,
            Placement = atPointer ? PlacementMode.MousePoint : PlacementMode.Bottom,
            StaysOpen = false,
            AllowsTransparency = true,
            Child = DayPeekContent(day)
        };
        // Focus came from this cell; hand it back if the popup
        // closes another way (a button inside it, or Escape).
        dayPeek.Closed += (sender, args) => { if (cell.IsVisible) cell.Focus(); };
        dayPeek.IsOpen = true;
        // Focus goes to the first card button, like any other popup.
        dayPeek.Child.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
    }

    /// <summary>
    /// Returns "" for non-repeating entries, otherwise the repeat text prefixed with the same
    /// separator used by the other detail parts.
    /// </summary>
    static string RepeatNote(Entry entry) {
        var repeat = RepeatKind.Text(entry);
        return repeat.Length == 0 ? "" : "・" + repeat;
    }

    /// <summary>
    /// Events for the day come from EventsOn, which may include repeat occurrences. To-dos come
    /// straight from entries filtered by IsDay.
    /// </summary>
    IEnumerable<Entry> DayItems(DateTime day) {
        return EventsOn(day).Concat(entries.Where(e => !e.IsEvent && IsDay(e, day)));
    }

    // 繰り返しの予定を編集/削除するとき、この予定だけ・これ以降・すべてを聞く。
    // テストは askRepeatScope を差して、選んだ範囲の経路を動かす。
    int? AskRepeatScope(Window owner, string verb) {
        // When the injected askRepeatScope is set, no dialog is shown and its answer is returned
        // as is.
        if (askRepeatScope != null) return askRepeatScope(owner, verb);
        // answer stays null unless an option is clicked, so the Cancel button, Escape (IsCancel)
        // or the window's close box all return null, meaning "do nothing".
        int? answer = null;
        Window dialog = new Window {
            Owner = owner, Title = "繰り返しの予定", Width = 380,
            SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false,
            Background = theme.Canvas, Foreground = theme.Ink, FontFamily = FontFamily
        };
        // The caption theme is applied on SourceInitialized, the first point at which the window
        // has a native handle.
        dialog.SourceInitialized += (sender, args) => theme.ApplyCaption(dialog);
        var panel = new StackPanel { Margin = new Thickness(22) };
        panel.Children.Add(Label("繰り返しの予定を" + verb, 19, theme.Ink, FontWeights.SemiBold));
        var text = Label("どの予定を" + verb + "かを選んでください。", 13, theme.Muted);
        text.Margin = new Thickness(0, 4, 0, 14);
        text.TextWrapping = TextWrapping.Wrap;
        panel.Children.Add(text);
        // 既定はこの予定だけ。一つを変えるのが普通で、まとめて触る範囲は意識的に
        // 選ばせる（とりわけ「すべての予定」は件数が多いこともある）。
        string[] labels = { "この予定だけ", "これ以降の予定", "すべての予定" };
        for (int i = 0; i < labels.Length; i++) {
            // Copies the loop index so that each option's lambda returns its own scope number: 0,
            // 1 or 2, matching the order of the labels.
            int value = i;
            var option = Button(labels[i], () => { answer = value; dialog.Close(); }, i == 0, false, i != 0);
            option.Margin = new Thickness(0, 0, 0, 6);
            option.HorizontalContentAlignment = HorizontalAlignment.Left;
            panel.Children.Add(option);
        }
        var cancel = Button("キャンセル", () => dialog.Close());
        cancel.IsCancel = true;
        cancel.HorizontalAlignment = HorizontalAlignment.Right;
        cancel.Margin = new Thickness(0, 6, 0, 0);
        panel.Children.Add(cancel);
        dialog.Content = panel;
        dialog.ShowDialog();
        return answer;
    }

    // 編集ダイアログの結果を保存する。繰り返しの予定の一回を編集していたなら、
    // 変える範囲を聞く。
    bool CommitEdit(Entry original, Entry edited, Window owner) {
        // The saved entry must not carry an occurrence marker; only expanded occurrences have one.
        edited.Occurrence = null;
        // Only events own tasks, so the editor's task list is applied only when the edited entry
        // is an event.
        var childrenSource = edited.IsEvent ? editorTasks : null;
        // どの予定に付いていたかを、日を動かす前に控えておく。
        var oldLinks = TasksOf(original, null).Select(t => t.Id).ToList();
        // 繰り返しの予定の一回を編集していたなら、その繰り返しの予定。
        var occurrence = original != null && original.Occurrence != null
            ? entries.FirstOrDefault(e => e.Id == original.Id) : null;
        // タスクを付ける予定の Id。
        var id = edited.Id;
        List<Entry> result;
        // Plain entry: replace it by Id, or append it when it is new. When an existing dated event
        // gets a new date, its tasks shift by the same number of days; an event moved from the
        // 10th to the 13th moves its tasks by 3.
        if (occurrence == null) {
            result = new List<Entry>(entries);
            var index = result.FindIndex(item => item.Id == edited.Id);
            if (index < 0) result.Add(edited);
            else result[index] = edited;
            // Using index on entries is valid because result is a straight copy of entries, so the
            // indices still match.
            if (index >= 0 && entries[index].IsEvent && entries[index].Date != null && edited.Date != null)
                MoveTasks(result, edited.Id, d => true, edited.Id, (int)(edited.Date.Value.Date - entries[index].Date.Value.Date).TotalDays);
        } else {
            var scope = AskRepeatScope(owner, "変更する");
            // Cancelling the scope dialog leaves everything untouched and reports false.
            if (scope == null) return false;
            result = ChangeSeries(occurrence, original.Occurrence.Value, edited, scope.Value, out id);
        }
        // PutTasks receives the Id chosen above, so with a split series the editor's tasks attach
        // to the new entry rather than the old series.
        if (childrenSource != null && edited.Date != null)
            PutTasks(result, oldLinks, childrenSource, id, edited.Date.Value);
        // The result of Save becomes the result of the commit.
        return Save(result, owner);
    }

    // この予定だけ・これ以降・すべてを、編集した内容に置き替える。結果の予定の
    // Id は eventId に返す（タスクを付けるとき、そこから始める）。
    internal List<Entry> ChangeSeries(Entry series, DateTime day, Entry edited, int scope) {
        // Convenience overload for callers that do not need the Id of the resulting event.
        Guid eventId;
        return ChangeSeries(series, day, edited, scope, out eventId);
    }

    internal List<Entry> ChangeSeries(Entry series, DateTime day, Entry edited, int scope, out Guid eventId) {
        var result = new List<Entry>(entries);
        day = day.Date;
        // daysMoved is how far the edited occurrence moved from its own day; an edit from the 12th
        // to the 14th gives 2, and 0 when the edit has no date.
        var daysMoved = edited.Date != null ? (int)(edited.Date.Value.Date - day).TotalDays : 0;
        var index = result.FindIndex(e => e.Id == series.Id);
        // A one-event series has no "following" to keep.
        if (scope == 1 && day <= series.Date.Value.Date) scope = 2;
        if (scope == 0) {
            // skipping a day keeps the series
            var moved = series.Copy();
            // The skip key is added once; Distinct keeps a repeated skip from piling up.
            moved.Skip = (moved.Skip ?? new List<string>()).Concat(new[] { RepeatKind.Key(day) }).Distinct().ToList();
            result[index] = moved;
            // the occurrence becomes its own entry: the repeat is not copied onto it
            var occurrence = edited.Copy();
            occurrence.Id = Guid.NewGuid();
            // All repeat fields are cleared, so the lifted occurrence is a one-off entry with a
            // new Id.
            occurrence.Repeat = RepeatKind.None; occurrence.RepeatDays = 0; occurrence.RepeatEnd = null; occurrence.Skip = null;
            result.Add(occurrence);
            // この回のタスクだけが新しい予定へ移る。
            MoveTasks(result, series.Id, d => d == day, occurrence.Id, daysMoved);
            eventId = occurrence.Id;
        } else if (scope == 1) {
            // the old series stops the day before this one, this one
            // and the days after it start a new series
            var head = series.Copy();
            // The head ends the day before the split, and keeps its earlier skips through Copy.
            head.RepeatEnd = RepeatKind.Key(day.AddDays(-1));
            result[index] = head;
            var tail = edited.Copy();
            tail.Id = Guid.NewGuid();
            // A tail that still repeats inherits the series' end and those skips whose keys
            // compare ordinally at or after this day's key. When no skips remain, Skip is null
            // rather than an empty list.
            if (tail.Repeat != RepeatKind.None) {
                tail.RepeatEnd = series.RepeatEnd;
                var skips = series.Skip ?? new List<string>();
                tail.Skip = skips.Where(key => string.CompareOrdinal(key, RepeatKind.Key(day)) >= 0).ToList();
                if (tail.Skip.Count == 0) tail.Skip = null;
            }
            result.Add(tail);
            // この回以降のタスクが新しい方の予定へ移る。
            MoveTasks(result, series.Id, d => d >= day, tail.Id, daysMoved);
            eventId = tail.Id;
        } else {
            var changed = edited.Copy();
            changed.Id = series.Id;
            // The series start moves by the same amount as the occurrence. For a series starting
            // on the 5th, with the occurrence on the 12th edited to the 14th, the series now
            // starts on the 7th.
            changed.Date = series.Date.Value.Date.AddDays((edited.Date.Value.Date - day).TotalDays);
            if (changed.Repeat != RepeatKind.None) {
                changed.RepeatEnd = series.RepeatEnd;
                // A new skip list is made so that the changed entry and the old series do not
                // share one list instance.
                changed.Skip = series.Skip == null ? null : new List<string>(series.Skip);
            }
            result[index] = changed;
            // すべての回のタスクを、動かした日数だけずらす。
            MoveTasks(result, series.Id, d => true, series.Id, daysMoved);
            eventId = series.Id;
        }
        return result;
    }

    // この予定だけ・これ以降・すべてを削除する（繰り返しの予定なら範囲に応じて）。
    bool CommitDelete(Entry original, Window owner) {
        // Only an expanded occurrence (Occurrence set) asks for a scope; any other entry gets a
        // plain Yes/No confirmation, with No as the default.
        var series = original.Occurrence != null ? entries.FirstOrDefault(e => e.Id == original.Id) : null;
        if (series == null) {
            if (MessageBox.Show(owner, "「" + original.Title + "」を削除しますか？", "削除の確認",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return false;
            var removed = entries.Where(item => item.Id != original.Id).ToList();
            // Tasks linked to the deleted entry are passed to MoveTasks with a null target and no
            // day shift.
            MoveTasks(removed, original.Id, d => true, null, 0);
            return Save(removed, owner);
        }
        var scope = AskRepeatScope(owner, "削除する");
        if (scope == null) return false;
        return Save(DeleteFromSeries(series, original.Occurrence.Value, scope.Value), owner);
    }

    internal List<Entry> DeleteFromSeries(Entry series, DateTime day, int scope) {
        var result = new List<Entry>(entries);
        var index = result.FindIndex(e => e.Id == series.Id);
        // A one-event series has no "following" to keep.
        if (scope == 1 && day <= series.Date.Value.Date) scope = 2;
        day = day.Date;
        // The task filter follows the scope: every day for 2, this day and later for 1, and this
        // day alone for 0. Tasks are handled before the series entry is changed.
        MoveTasks(result, series.Id, scope == 2 ? (Func<DateTime, bool>)(d => true) : scope == 1 ? (Func<DateTime, bool>)(d => d >= day) : d => d == day, null, 0);
        if (scope == 2) {
            // Scope 2 removes the series entry at the index found above.
            result.RemoveAt(index);
            return result;
        }
        // Scope 0 keeps the series and skips this day; scope 1 ends it the day before, as the head
        // does in ChangeSeries.
        var limited = series.Copy();
        if (scope == 0) {
            limited.Skip = (limited.Skip ?? new List<string>()).Concat(new[] { RepeatKind.Key(day) }).Distinct().ToList();
        } else {
            limited.RepeatEnd = RepeatKind.Key(day.AddDays(-1));
        }
        result[index] = limited;
        return result;
    }
}
