/*
 * Builds the Today, To Do and Calendar views of the window by filling the shared `content` panel
 * from the `entries` list. Each Draw method rebuilds its view from fields such as `filter`,
 * `priorityFilter`, `month` and `selectedDay`. Buttons change those fields and then call Draw,
 * Navigate or ShowDay, so the view is rebuilt from the new state. AddSection and EntryRow render
 * entry lists for all three views. The calendar grid comes from CalendarDays, which yields
 * week-aligned cells that DayCell turns into clickable day buttons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

sealed partial class Welnelio : Window {
  /// <summary>
  /// Draws three metric buttons, today's schedule, a task list and today's events; the OpenTasks
  /// arguments 1 and 3 are the open and overdue indices of the filter row in DrawTasks.
  /// </summary>
  private void DrawToday() {
    var today = DateTime.Today;
    Header("今日", today.ToString("yyyy年M月d日（dddd）", Ja), "タスクを追加", delegate { Edit(null, false, today); });
    var metrics = new UniformGrid{ Columns = 3, Margin = new Thickness(-4, 0, -4, 22) };
    AddMetric(metrics, "未完了の To Do", entries.Count(e => !e.IsEvent && !e.Done), "\uE73A", delegate { OpenTasks(1); });
    AddMetric(metrics, "今日の予定", EventsOn(today).Count(), "\uE787", delegate { ShowDay(today); });
    // A task with no Date is never overdue, because the lifted comparison `null < today` is false.
    AddMetric(metrics, "期限切れ", entries.Count(e => !e.IsEvent && !e.Done && e.Date < today), "\uE7BA", delegate { OpenTasks(3); });
    content.Children.Add(metrics);
    AddTodaySchedule(today);
    // Undated tasks are left out here for the same reason; when nothing is due by today, the
    // fallback lists every open task and sorts undated ones last by treating them as
    // DateTime.MaxValue.
    var todayTasks = entries.Where(e => !e.IsEvent && !e.Done && e.Date <= today)
      .OrderBy(e => e.Date).ThenByDescending(e => e.Priority).ThenBy(e => e.Title);
    // No empty message is passed because this branch runs only when the query has at least one
    // row.
    if (todayTasks.Any()) AddSection(content, "今日までの To Do", todayTasks, null);
    else AddSection(content, "全体の To Do", entries.Where(e => !e.IsEvent && !e.Done)
      .OrderBy(e => e.Date ?? DateTime.MaxValue).ThenByDescending(e => e.Priority).ThenBy(e => e.Title), "未完了の To Do はありません。");
    AddSection(content, "今日の予定", EventsOn(today).OrderBy(e => e.Time), "今日の予定はありません。",
      Button("＋  予定を追加", delegate { Edit(null, true, today); })); }
  /// <summary>
  /// Wraps an icon tile and a count-over-caption stack in one left-aligned button that runs action
  /// when clicked.
  /// </summary>
  private void AddMetric(Panel panel, string caption, int count, string glyph, Action action) {
    var metric = new DockPanel();
    var mark = new Border{ Width = 34, Height = 34, CornerRadius = new CornerRadius(8), Background = theme.Tint,
      Child = Glyph(glyph, theme.Accent, 16), Margin = new Thickness(0, 0, NowMarkSize, 0), VerticalAlignment = VerticalAlignment.Center };
    DockPanel.SetDock(mark, Dock.Left);
    metric.Children.Add(mark);
    var text = new StackPanel();
    text.Children.Add(Label(count.ToString(Ja), 25, theme.Ink, FontWeights.SemiBold));
    text.Children.Add(Label(caption, 12, theme.Muted));
    metric.Children.Add(text);
    var button = Button(metric, action, false, false, true);
    // The automation name carries the count as well as the caption, so it is announced without
    // reading the visual text.
    AutomationProperties.SetName(button, caption + " " + count);
    button.HorizontalContentAlignment = HorizontalAlignment.Left;
    button.Margin = new Thickness(4, 0, 4, 0); button.Padding = new Thickness(12, 12, NowMarkSize, 12);
    panel.Children.Add(button); }
  private void DrawTasks() {
    Header("To Do", "やることや期限を管理", "タスクを追加", delegate { Edit(null, false, null); });
    var filterRow = new StackPanel{ Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
    // value is the label's position in the same array, so 0 = all, 1 = open, 2 = done, 3 =
    // overdue, matching the predicate in the rows query and the OpenTasks arguments; each
    // iteration captures its own value.
    foreach (string label in new[] { "すべて", "未完了", "完了", "期限切れ" }) { int value = Array.IndexOf(new[] { "すべて", "未完了", "完了", "期限切れ" }, label);
      var button = Button(label, delegate { filter = value; Draw(); }, false, filter == value, false); button.Margin = new Thickness(0, 0, 6, 0); filterRow.Children.Add(button); }
    content.Children.Add(filterRow);
    var priorityRow = new StackPanel{ Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 16) };
    var priorityLabel = Label("重要度", 12, theme.Muted, FontWeights.SemiBold); priorityLabel.Margin = new Thickness(0, 0, 8, 0); priorityRow.Children.Add(priorityLabel);
    // null stands for "all priorities" and is compared with the nullable priorityFilter, so the
    // "すべて" button shows as active when no filter is set.
    foreach (Priority? priority in new Priority?[] { null, Priority.High, Priority.Normal, Priority.Low }) {
      string label = priority is Priority value ? PriorityName(value) : "すべて";
      var button = Button(label, delegate { priorityFilter = priority; Draw(); }, false, priorityFilter == priority, false);
      button.Margin = new Thickness(0, 0, 6, 0); AutomationProperties.SetName(button, "重要度 " + button.Content);
      priorityRow.Children.Add(button); }
    content.Children.Add(priorityRow);
    // Filter 3 needs a Date before today, so undated tasks never show as overdue; ordering puts
    // open before done (false sorts first), then descending Priority, then date with undated last,
    // then title.
    var rows = entries.Where(e => !e.IsEvent
      && (!priorityFilter.HasValue || e.Priority == priorityFilter.Value)
      && (filter == 0 || (filter == 1 && !e.Done) || (filter == 2 && e.Done) || (filter == 3 && !e.Done && e.Date < DateTime.Today)))
      .OrderBy(e => e.Done).ThenByDescending(e => e.Priority).ThenBy(e => e.Date ?? DateTime.MaxValue).ThenBy(e => e.Title);
    AddSection(content, null, rows, "表示する To Do はありません。"); }
  /// <summary>
  /// Clears the priority filter so the list matches the metric count, which ignores priority.
  /// </summary>
  private void OpenTasks(int status) { filter = status; priorityFilter = null; Navigate(1); }
  private static string PriorityName(Priority value) { return value == Priority.High ? "高" : value == Priority.Low ? "低" : "通常"; }
  /// <summary>
  /// month is always kept at the first of a month, while selectedDay holds the highlighted day.
  /// </summary>
  private void ShowDay(DateTime day) { month = FirstOfMonth(day); selectedDay = day; Navigate(2); }
  /// <summary>
  /// Keeps the selected day number, clamped to the target month's length; a selected 31st moved
  /// into a 30-day month lands on the 30th.
  /// </summary>
  private void MoveMonth(int offset) { var next = month.AddMonths(offset); int day = Math.Min(selectedDay.Day, DateTime.DaysInMonth(next.Year, next.Month)); ShowDay(next.AddDays(day - 1)); }
  private void DrawCalendar() {
    Header("カレンダー", "予定と To Do の期限を確認。日付を右クリックすると、その日の予定を表示します", "予定を追加", delegate { Edit(null, true, selectedDay); });
    var card = new StackPanel{ Margin = new Thickness(13) };
    content.Children.Add(Card(card, new Thickness(0, 0, 0, 19)));
    var nav = new DockPanel{ Margin = new Thickness(2, 0, 2, NowMarkSize) };
    var buttons = new StackPanel{ Orientation = Orientation.Horizontal };
    buttons.Children.Add(CalendarButton("今日", "今日へ移動", delegate { ShowDay(DateTime.Today); }));
    // Disabling at the first and last representable months stops MoveMonth from calling AddMonths
    // outside the DateTime range, which would throw.
    var previous = CalendarButton("‹", "前の月", delegate { MoveMonth(-1); }); previous.IsEnabled = month > new DateTime(1, 1, 1);
    buttons.Children.Add(previous);
    var next = CalendarButton("›", "次の月", delegate { MoveMonth(1); }); next.IsEnabled = month < new DateTime(9999, 12, 1);
    buttons.Children.Add(next);
    DockPanel.SetDock(buttons, Dock.Right); nav.Children.Add(buttons);
    nav.Children.Add(Label(month.ToString("yyyy年 M月", Ja), 22, theme.Ink, FontWeights.SemiBold));
    card.Children.Add(nav);
    card.Children.Add(WeekdayHeaders());
    var grid = new UniformGrid{ Columns = 7 };
    // A null cell is a day outside the DateTime range; an empty Border still fills its slot so
    // later days stay in the right weekday column.
    foreach (DateTime? date in CalendarDays(month)) {
      if (date == null) { grid.Children.Add(new Border()); continue; }
      // Done tasks are hidden in grid cells, and an empty list becomes null, which DayCell reads
      // as "nothing on this day".
      var items = DayItems(date.Value).Where(e => e.IsEvent || !e.Done).ToList();
      if (items.Count == 0) items = null;
      grid.Children.Add(DayCell(date.Value, items));
    }
    card.Children.Add(grid);
    // The list below the grid shows done tasks too, after events and open tasks.
    var rows = DayItems(selectedDay).OrderBy(e => !e.IsEvent).ThenBy(e => e.Done)
      .ThenByDescending(e => e.Priority).ThenBy(e => e.Time);
    var addTask = Button("＋  To Do", delegate { Edit(null, false, selectedDay); });
    // Copies the field so the button opens the day this view was drawn for, not whatever
    // selectedDay holds when it is clicked.
    var shown = selectedDay;
    var scheduleButton = Button("スケジュールで見る", delegate { ShowSchedule(shown); });
    AddSection(content, selectedDay.ToString("M月d日（ddd）", Ja), rows, "この日の予定・To Do はありません。", addTask, scheduleButton); }
  // 月カレンダーの曜日見出し。
  private UniformGrid WeekdayHeaders() {
    var headers = new UniformGrid { Columns = 7, Margin = new Thickness(0, 2, 0, 4) };
    string[] names = { "日", "月", "火", "水", "木", "金", "土" };
    for (int day = 0; day < names.Length; day++) {
      // Casting the index works because DayOfWeek.Sunday is 0, so names must stay Sunday-first to
      // match CalendarDays.
      var header = Label(names[day], 12, WeekendInk((DayOfWeek)day, theme.Muted), FontWeights.SemiBold);
      header.HorizontalAlignment = HorizontalAlignment.Center; headers.Children.Add(header);
    }
    return headers; }
  private Brush WeekendInk(DayOfWeek day, Brush weekday) {
    if (day == DayOfWeek.Saturday) return theme.Saturday;
    if (day == DayOfWeek.Sunday) return theme.Sunday;
    return weekday; }
  // その月に属さない日の前後を含む（日曜始まりの週単位）。表せない日付は null。
  private static IEnumerable<DateTime?> CalendarDays(DateTime first) {
    // Yields leading days back to Sunday, the month, then trailing days up to Saturday, so the
    // total is always a multiple of 7; a month starting on Wednesday (3) gets three leading cells.
    int leading = (int)first.DayOfWeek;
    for (int offset = leading; offset > 0; offset--)
      yield return (first - DateTime.MinValue).TotalDays >= offset ? first.AddDays(-offset) : (DateTime?)null;
    int count = DateTime.DaysInMonth(first.Year, first.Month);
    for (int day = 0; day < count; day++) yield return first.AddDays(day);
    var last = first.AddDays(count - 1);
    // A last day on Thursday (4) gets 6 - 4 = 2 trailing cells; the check mirrors the MinValue
    // guard at DateTime.MaxValue.
    for (int offset = 1; offset <= 6 - (int)last.DayOfWeek; offset++)
      yield return (DateTime.MaxValue - last).TotalDays >= offset ? last.AddDays(offset) : (DateTime?)null; }
  private Button CalendarButton(string caption, string accessibleName, Action action) {
    var button = Button(caption, action); button.Margin = new Thickness(4, 0, 0, 0);
    AutomationProperties.SetName(button, accessibleName); return button; }
  /// <summary>
  /// items is either null or non-empty; up to three chips are shown, events first and then by Time
  /// with empty times first, so five items give three chips and "ほか 2 件".
  /// </summary>
  private Button DayCell(DateTime date, List<Entry> items) {
    var inner = new StackPanel();
    // inMonth compares only the month number, enough to dim the leading and trailing days of
    // neighbouring months.
    bool today = date == DateTime.Today; bool inMonth = date.Month == month.Month;
    var dayInk = today ? theme.Accent : inMonth ? theme.Ink : theme.Muted;
    inner.Children.Add(Label(date.Day.ToString(Ja), 13, WeekendInk(date.DayOfWeek, dayInk), today ? FontWeights.Bold : FontWeights.Normal));
    if (items != null) {
      var sorted = items.OrderBy(e => !e.IsEvent).ThenBy(e => string.IsNullOrEmpty(e.Time) ? "" : e.Time).ToList();
      foreach (var entry in sorted.Take(3)) {
        var row = new DockPanel{ Margin = new Thickness(-3, 2, 0, 0) };
        var chip = new Border {
          CornerRadius = new CornerRadius(4), Background = theme.EntryTint(entry.Color),
          Padding = new Thickness(3, 1, 3, 1), Child = row };
        var icon = EntryGlyph(entry);
        if (icon != null) {
          var glyph = Glyph(icon, theme.EntryInk(entry.Color), 10);
          glyph.Margin = new Thickness(0, 0, 3, 0);
          row.Children.Add(glyph);
        }
        var text = Label((entry.IsEvent && !string.IsNullOrEmpty(entry.Time) ? entry.Time + " " : "") + entry.Title, 11, theme.Ink);
        text.TextTrimming = TextTrimming.CharacterEllipsis;
        row.Children.Add(text);
        inner.Children.Add(chip);
      }
      if (items.Count > 3) inner.Children.Add(Label("ほか " + (items.Count - 3) + " 件", 10, theme.Muted));
    }
    var button = Button(inner, delegate { ShowDay(date); }, false, date == selectedDay);
    // Lists all items, not just the three chips, followed by the usage hint on its own line.
    button.ToolTip = (items == null ? "" : string.Join("\n", items.OrderBy(e => !e.IsEvent).ThenBy(e => e.Time ?? "")
      .Select(e => (e.IsEvent ? TimeRange(e) : "To Do") + "　" + e.Title)) + "\n")
      + "ダブルクリックでスケジュールを開く・右クリックでこの日の予定を表示";
    // The first press of a double click still selects the day through the button's action; the
    // second press is marked handled so it opens the schedule instead of clicking again.
    button.PreviewMouseLeftButtonDown += delegate(object sender, MouseButtonEventArgs args) {
      if (args.ClickCount != 2) return;
      args.Handled = true;
      ShowSchedule(date); };
    button.MouseRightButtonUp += delegate(object sender, MouseButtonEventArgs args) {
      args.Handled = true;
      OpenDayPeek(button, date, true); };
    button.PreviewKeyDown += delegate(object sender, KeyEventArgs args) {
      // Both the context-menu key and Shift+F10 open the preview from the keyboard, mirroring
      // right-click; the false argument tells OpenDayPeek that the mouse did not open it. F10
      // arrives as a system key, so it is read from SystemKey.
      if (args.Key == Key.Apps || (args.Key == Key.System && args.SystemKey == Key.F10 && Keyboard.Modifiers == ModifierKeys.Shift)) {
        args.Handled = true;
        OpenDayPeek(button, date, false); } };

    // Border and weekend tint apply only to unselected cells, and the tint only to days of the
    // shown month.
    if (date != selectedDay) {
      button.BorderBrush = today ? theme.Accent : theme.Line;
      if (inMonth && date.DayOfWeek == DayOfWeek.Saturday) button.Background = theme.SaturdayTint;
      if (inMonth && date.DayOfWeek == DayOfWeek.Sunday) button.Background = theme.SundayTint; }

    button.Height = CalendarDayHeight;
    button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
    button.VerticalContentAlignment = VerticalAlignment.Top;
    button.Padding = new Thickness(7, 4, 6, 2);
    button.Margin = new Thickness(1);
    AutomationProperties.SetName(button, date.ToString("M月d日", Ja) + (items == null ? "" : "、" + items.Count + "件"));
    return button; }
  /// <summary>
  /// Compares only the date parts, so an entry's time of day does not matter; an entry with no Date
  /// never matches.
  /// </summary>
  private static bool IsDay(Entry entry, DateTime date) { return entry.Date.HasValue && entry.Date.Value.Date == date.Date; }
  // 見出しと操作ボタンはカードの外に置き、各行を 1 枚のカードで囲む。
  private void AddSection(Panel panel, string title, IEnumerable<Entry> items, string empty, Button action = null, Button second = null) {
    if (title != null) {
      var heading = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
      // action is docked right first so it sits at the far right; second is docked after it and
      // lands to its left.
      if (action != null) { DockPanel.SetDock(action, Dock.Right); heading.Children.Add(action); }
      if (second != null) { second.Margin = new Thickness(0, 0, 6, 0); DockPanel.SetDock(second, Dock.Right); heading.Children.Add(second); }
      heading.Children.Add(Label(title, 18, theme.Ink, FontWeights.SemiBold)); panel.Children.Add(heading);
    }
    var stack = new StackPanel();
    foreach (var entry in items) {
      // The separator is added only once a row exists, so it appears between rows and never above
      // the first.
      if (stack.Children.Count > 0) stack.Children.Add(new Border{ Height = 1, Background = theme.Line, Margin = new Thickness(13, 0, 13, 0) });
      stack.Children.Add(EntryRow(entry));
      // An event is followed by the rows returned by TaskRows, when there are any.
      UIElement taskRows = entry.IsEvent ? TaskRows(entry) : null;
      if (taskRows != null) stack.Children.Add(taskRows);
    }
    // Children is still empty only when items yielded nothing, so the note replaces an empty card.
    if (stack.Children.Count == 0) { var note = Label(empty, 13, theme.Muted); note.Margin = new Thickness(15); stack.Children.Add(note); }
    panel.Children.Add(Card(stack, new Thickness(0, 0, 0, 20))); }
  /// <summary>
  /// Right-docked edit and priority controls are added before the text so the text stack, added
  /// last, fills the remaining width.
  /// </summary>
  private UIElement EntryRow(Entry entry) {
    var grid = new DockPanel { Margin = new Thickness(12, 6, 8, 6), MinHeight = 46 };
    if (entry.IsEvent) {
      var mark = IconBadge(entry, 32, 16);
      grid.Children.Add(mark); }
    else { var completed = Button(Glyph(entry.Done ? "\uE73A" : "\uE739", entry.Done ? theme.Accent : theme.Muted, 17), delegate { Toggle(entry); }, false, false, false); completed.Width = 32; completed.Padding = new Thickness(0); completed.ToolTip = entry.Done ? "未完了に戻す" : "完了にする"; AutomationProperties.SetName(completed, completed.ToolTip + " " + entry.Title); grid.Children.Add(completed);
      // Tasks get a badge only when they have a known icon or palette colour; events always get
      // one.
      if (EntryIcons.For(entry) != null || Palette.Find(entry.Color) != null) {
        var mark = IconBadge(entry, 26, 13); mark.Margin = new Thickness(4, 0, 0, 0);
        if (entry.Done) mark.Opacity = 0.55;
        grid.Children.Add(mark); } }
    var edit = Button(Glyph("\uE70F", theme.Muted, 15), delegate { Edit(entry, entry.IsEvent, entry.Date); }, false, false, false); edit.ToolTip = "編集"; AutomationProperties.SetName(edit, "編集 " + entry.Title); DockPanel.SetDock(edit, Dock.Right); grid.Children.Add(edit);
    if (!entry.IsEvent) { var priority = PriorityBadge(entry.Priority); DockPanel.SetDock(priority, Dock.Right); grid.Children.Add(priority); }
    var text = new StackPanel { Margin = new Thickness(9, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center };
    var title = Label(entry.Title, 14, entry.Done ? theme.Muted : theme.Ink, FontWeights.SemiBold);
    title.TextWrapping = TextWrapping.Wrap;
    if (entry.Done) title.TextDecorations = TextDecorations.Strikethrough;
    text.Children.Add(title);
    // Builds the grey meta line by appending segments after the date: time range, repeat rule,
    // calendar-only flag, task count, linked event and overdue marker.
    string meta = entry.Date == null ? "期限なし" : entry.Date.Value.ToString("M月d日（ddd）", Ja);
    if (entry.IsEvent) meta = meta + "  " + TimeRange(entry);
    if (entry.IsEvent && entry.Repeat != RepeatKind.None) meta = meta + "  ・" + RepeatKind.Text(entry);
    if (entry.IsEvent && entry.NotInSchedule) meta += "  ・カレンダーだけ";
    string taskCount = entry.IsEvent ? TaskCount(entry) : "";
    if (taskCount.Length > 0) meta = meta + "  ・" + taskCount;
    var linked = entry.IsEvent ? null : EventOf(entry);
    if (linked != null) meta = meta + "  ・予定：" + (string.IsNullOrEmpty(linked.Time) ? "" : linked.Time + " ") + linked.Title;
    // Same overdue rule as the Today metric: an open task whose Date is before today, never an
    // undated one.
    bool late = !entry.IsEvent && !entry.Done && entry.Date < DateTime.Today;
    if (late) meta += "  ・期限切れ";
    text.Children.Add(Label(meta, 12, late ? theme.Warning : theme.Muted));
    if (!string.IsNullOrWhiteSpace(entry.Notes)) { 
      var note = Label(entry.Notes, 12, theme.Muted);
      note.TextWrapping = TextWrapping.Wrap;
      // MaxHeight caps long notes so one entry cannot stretch its row indefinitely.
      note.MaxHeight = 48;
      text.Children.Add(note); }
    grid.Children.Add(text);
    return grid; }
  // 重要度バッジの見た目。高 = 強調色と背景付き・通常 = 文字だけ・低 = 薄い文字。
  private Border PriorityBadge(Priority value) {
    // Any value other than High or Normal falls through to the muted ink.
    var ink = value == Priority.High ? theme.HighPriority : value == Priority.Normal ? theme.Ink : theme.Muted;
    var label = Label(PriorityName(value), 11, ink, FontWeights.SemiBold);
    label.HorizontalAlignment = HorizontalAlignment.Center;
    AutomationProperties.SetName(label, "重要度 " + label.Text);
    return new Border { Child = label, Background = value == Priority.High ? theme.Hover : theme.Card, BorderBrush = theme.Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(5), Padding = new Thickness(7, 3, 7, 3), Margin = new Thickness(5, 0, 3, 0), MinWidth = 39, VerticalAlignment = VerticalAlignment.Center };
  }
}
