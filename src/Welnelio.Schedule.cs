/*
 * Builds the one-day schedule view: a header with day navigation and a summary line, a list of
 * untimed events and that day's to-dos, and a 24-hour timeline inside its own scroll viewer.
 * DrawSchedule gathers the day's entries, splits timed from untimed ones and passes the timed ones
 * to Timeline, which lays out hour labels, clickable hour slots, rules and one button per block
 * from PlaceBlocks. AttachEventDrag turns presses on a block into a click, an edge resize or a
 * long-press move, previews each step through ShowEventBlock with times from DragTimes, and saves
 * through CommitEdit. The fields scheduleOffset, scheduleJump, nowLine and nowLineDay carry the
 * scroll position and the current-time marker between redraws, and a one-minute timer moves that
 * marker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

// エントリ ── 日付つきの予定と、日付のない予定（To Do）
sealed partial class Welnelio
{
    // ─────────────────────────────────────────── スケジュール ──
    // 1 日の時刻軸に、日付のついた予定を並べる。日付のないものは軸の外に出す。

    void DrawSchedule()
    {
        // The delegates below capture the local day, so they keep acting on the day that was drawn
        // even if scheduleDay changes later.
        DateTime day = scheduleDay, today = DateTime.Today;
        // Cleared before Timeline runs so the timer and the layer's SizeChanged handler never
        // touch a marker from an earlier draw; Timeline sets it again only when the day is today.
        nowLine = null;
        Header("スケジュール", "1日の予定を時間ごとに管理", "予定を追加", delegate
        {
            Edit(null, true, day, null, null);
        });

        DockPanel nav = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
        StackPanel move = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        move.Children.Add(CalendarButton("今日", "今日へ移動", delegate { ShowSchedule(DateTime.Today); }));
        Button back = CalendarButton("‹", "前の日", delegate { ShowSchedule(day.AddDays(-1)); });
        // AddDays(-1) on the first representable date would throw ArgumentOutOfRangeException, so
        // the button is disabled there; the same holds for AddDays(+1) on the last date below.
        back.IsEnabled = day > DateTime.MinValue.Date;
        move.Children.Add(back);
        Button next = CalendarButton("›", "次の日", delegate { ShowSchedule(day.AddDays(+1)); });
        next.IsEnabled = day < DateTime.MaxValue.Date;
        move.Children.Add(next);
        DockPanel.SetDock(move, Dock.Right);
        nav.Children.Add(move);

        // Events flagged NotInSchedule are dropped from both the timeline and the all-day list;
        // they are only counted further down.
        List<Entry> events = EventsOn(day).Where(delegate(Entry e) { return !e.NotInSchedule; }).ToList();
        List<Entry> timed = events.Where(delegate(Entry e) { return !string.IsNullOrEmpty(e.Time); }).ToList();
        StackPanel heading = new StackPanel();
        StackPanel dayRow = new StackPanel { Orientation = Orientation.Horizontal };
        dayRow.Children.Add(Label(day.ToString("M月d日（dddd）", Ja), 22, WeekendInk(day.DayOfWeek, theme.Ink), FontWeights.SemiBold));
        if (day == today)
        {
            Border stamp = new Border
            {
                Background = theme.Tint,
                BorderBrush = theme.Accent,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(7, 1, 7, 2),
                Margin = new Thickness(NowMarkSize, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = Label("今日", 12, theme.Accent, FontWeights.SemiBold)
            };
            dayRow.Children.Add(stamp);
        }
        heading.Children.Add(dayRow);
        int busy = BusyMinutes(timed);
        // For example, 3 timed events covering 90 busy minutes give "時間の決まった予定 3 件・予定が入っている時間
        // 1時間30分"; the busy part is left out when BusyMinutes returns 0.
        string timedText = timed.Count == 0 ? "時間の決まった予定はありません" : "時間の決まった予定 " + timed.Count + " 件" + (busy > 0 ? "・予定が入っている時間 " + Duration(busy) : "");
        string routine = RoutineText(day);
        heading.Children.Add(Label(timedText + (routine == null ? "" : "　" + routine), 13, theme.Muted, FontWeights.Normal));
        nav.Children.Add(heading);
        content.Children.Add(nav);

        // Untimed events come first in their original order; the sort applies only to the
        // non-event entries for the day, putting not-done ones first (false sorts before true)
        // and, within each group, higher priority first.
        List<Entry> allDay = events.Where(delegate(Entry e) { return string.IsNullOrEmpty(e.Time); })
            .Concat(entries.Where(delegate(Entry e) { return !e.IsEvent && IsDay(e, day); })
            .OrderBy(delegate(Entry e) { return e.Done; })
            .ThenByDescending(delegate(Entry e) { return e.Priority; })).ToList();
        // EventsOn is queried again here because the events list above has already lost the hidden
        // entries.
        int masked = EventsOn(day).Count(delegate(Entry e) { return e.NotInSchedule; });
        if (masked > 0)
        {
            TextBlock note = Label("カレンダーだけに表示する予定が " + masked + " 件あります。", 12, theme.Muted, FontWeights.Normal);
            note.Margin = new Thickness(2, -6, 0, 12);
            content.Children.Add(note);
        }
        if (allDay.Count > 0)
        {
            AddSection(content, "終日の予定・この日の To Do", allDay, null,
                Button("＋  To Do", delegate { Edit(null, false, day, null, null); }, false, false, false), null);
        }

        // Horizontal scrolling is disabled so the timeline's width follows the card, which the
        // lane layout in Timeline depends on.
        Grid timeline = Timeline(day, timed);
        ScrollViewer frame = new ScrollViewer
        {
            Content = timeline,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false
        };
        // Keyed by the ScrollBar type, so the style applies implicitly to the scroll bars inside
        // this viewer.
        frame.Resources.Add(typeof(System.Windows.Controls.Primitives.ScrollBar), scrollbarStyle);
        Border card = Card(frame, new Thickness(0));
        content.Children.Add(card);
        if (allDay.Count == 0)
        {
            TextBlock hint = Label("空いている時間を押すと、その時刻から予定を追加できます。", 12, theme.Muted, FontWeights.Normal);
            hint.Margin = new Thickness(2, 8, 0, 0);
            content.Children.Add(hint);
        }
        ScrollViewer outer = scroll;
        // Sizes the inner viewer to fill what is left of the outer viewport below target, never
        // under 300. For example, a viewport of 800 with the card at 200 and extra 26 gives 574,
        // or 548 when the hint line is shown under the card.
        Action<FrameworkElement, FrameworkElement, double> fit = delegate(FrameworkElement target, FrameworkElement host, double extra)
        {
            if (!target.IsLoaded || outer.ViewportHeight <= 0) return;
            double top = target.TranslatePoint(new Point(0, 0), host).Y;
            frame.Height = Math.Max(300, outer.ViewportHeight - top - extra - (allDay.Count == 0 ? 26 : 0));
        };
        outer.SizeChanged += delegate { fit(card, content, 26); };
        // Offsets are recorded only after the frame has loaded, so scroll changes during
        // construction do not overwrite the remembered position.
        frame.ScrollChanged += delegate { if (frame.IsLoaded) scheduleOffset = frame.VerticalOffset; };
        // The jump request is consumed here so it applies to this draw only, and keep is read now,
        // before any scrolling during load can change scheduleOffset.
        bool jump = scheduleJump;
        scheduleJump = false;
        double keep = scheduleOffset;
        card.Loaded += delegate
        {
            // UpdateLayout forces a layout pass after the height change, so the scroll extent
            // exists before ScrollToVerticalOffset is called.
            fit(card, content, 26);
            frame.UpdateLayout();
            if (!jump)
            {
                // ほかの画面から戻ったあとは、開いたところに戻す
                frame.ScrollToVerticalOffset(keep);
                return;
            }
            // Today opens one hour before the current hour (14:20 gives 13); another day opens at
            // the earliest timed start (09:45 is 585 minutes, giving 9), or at 8 when nothing is
            // timed.
            int hour = day == today ? Math.Max(0, DateTime.Now.Hour - 1)
                      : (timed.Count > 0 ? timed.Min(delegate(Entry e) { int m; TryMinutes(e.Time, out m); return m; }) / 60 : 8);
            frame.ScrollToVerticalOffset(hour * HourHeight);
        };

        // 現在時刻と日付が変わったことに合わせて時刻線を動かす
        if (nowTimer == null)
        {
            nowTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
            nowTimer.Tick += delegate
            {
                // The tick does nothing unless page 4 is shown and a marker exists; after midnight
                // the whole page is redrawn so the marker, the "today" stamp and the enabled days
                // move on.
                if (page != 4 || nowLine == null) return;
                if (nowLineDay != DateTime.Today) { Draw(); return; }   // 日付の変更はここで受ける
                Canvas.SetTop(nowLine, NowTop());
            };
            nowTimer.Start();
            Closed += delegate { nowTimer.Stop(); };
        }
    }

    /// <summary>
    /// 45 gives "45分", 90 gives "1時間30分" and 120 gives "2時間", with the minute part dropped when it
    /// is zero.
    /// </summary>
    static string Duration(int minutes)
    {
        return minutes < 60 ? minutes + "分" : (minutes / 60) + "時間" + (minutes % 60 > 0 ? (minutes % 60) + "分" : "");
    }

    /// <summary>
    /// Converts minutes since midnight to the same vertical scale as the timeline (14:30 is 870
    /// minutes), then lifts the result by 5 so the marker sits on the exact time rather than below
    /// it.
    /// </summary>
    static double NowTop()
    {
        DateTime now = DateTime.Now;
        return (now.Hour * 60 + now.Minute) * HourHeight / 60 - 5;
    }

    // 1 日の時刻軸。左に時刻、時間ごとの罫線、予定をその分の位置に置く
    Grid Timeline(DateTime day, List<Entry> timed)
    {
        // The grid is exactly 24 hours tall; column 0 holds the hour labels and column 1 the
        // slots, rules and event layer.
        Grid grid = new Grid { Height = 24 * HourHeight, Margin = new Thickness(0, 12, 14, 12) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(62) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());

        for (int hour = 0; hour < 24; hour++)
        {
            double top = hour * HourHeight;
            TextBlock label = Label(Clock(hour * 60), 12, theme.Muted, FontWeights.Normal);
            label.VerticalAlignment = VerticalAlignment.Top;
            label.HorizontalAlignment = HorizontalAlignment.Right;
            // Raising each label by 8 centres its text on the hour rule; hour 0 is clamped to 0 so
            // its label is not pushed above the grid.
            label.Margin = new Thickness(0, Math.Max(0, top - 8), 12, 0);
            grid.Children.Add(label);

            // 空いている時間を押すと、その時刻から予定を足せる。終了時刻は 1 時間後とし、
            // 23 時台だけは 23:59 までにとどめる
            int begin = hour * 60;
            int finish = hour == 23 ? LastMinute : begin + 60;
            // begin and finish are declared inside the loop body, so each slot's delegate captures
            // its own hour rather than the last one.
            Button slot = Button(null, delegate { Edit(null, true, day, Clock(begin), Clock(finish)); }, false, false, false);
            slot.Height = HourHeight; slot.MinHeight = 0; slot.VerticalAlignment = VerticalAlignment.Top;
            slot.Margin = new Thickness(0, top, 0, 0);
            slot.ToolTip = Clock(begin) + " から予定を追加";
            System.Windows.Automation.AutomationProperties.SetName(slot, day.ToString("M月d日", Ja) + " " + Clock(begin) + " から予定を追加");  // ToolTip だけでは読み上げられない
            Grid.SetColumn(slot, 1);
            grid.Children.Add(slot);

            // 時刻の区切りの線は強めに、30 分の区切りはうすく置く
            grid.Children.Add(Rule(top, theme.Line, 1.0));
            grid.Children.Add(Rule(top + HourHeight / 2, theme.Line, 0.45));
        }
        // A closing rule at the bottom, since the loop draws only the top edge of each hour.
        grid.Children.Add(Rule(24 * HourHeight - 1, theme.Line, 1.0));

        // The canvas is added after the slots, so blocks sit above them; a Canvas with no
        // background is not hit-testable where it is empty, so clicks between blocks still reach
        // the hour slots.
        Canvas layer = new Canvas();
        Grid.SetColumn(layer, 1);
        grid.Children.Add(layer);
        // AddRoutineMarks registers width callbacks here; they run whenever the layer is resized,
        // along with the blocks.
        List<Action<double>> routineSizes = new List<Action<double>>();
        AddRoutineMarks(day, layer, routineSizes);

        List<Block> blocks = PlaceBlocks(timed);
        List<KeyValuePair<FrameworkElement, Block>> placed = new List<KeyValuePair<FrameworkElement, Block>>();
        foreach (Block block in blocks)
        {
            FrameworkElement element = EventBlock(block);
            // The top is set from the block's start minute; ShowEventBlock sets it again so a drag
            // preview moves the block.
            Canvas.SetTop(element, block.Start * HourHeight / 60.0 + 1);
            layer.Children.Add(element);
            placed.Add(new KeyValuePair<FrameworkElement, Block>(element, block));
        }

        if (day == DateTime.Today)
        {
            Grid nowMark = new Grid { Height = NowMarkSize, IsHitTestVisible = false };
            nowMark.Children.Add(new Border { Height = 2, Background = theme.Warning, Margin = new Thickness(4, 0, 0, 0) });
            nowMark.Children.Add(new Ellipse { Width = NowMarkSize, Height = NowMarkSize, Fill = theme.Warning, HorizontalAlignment = HorizontalAlignment.Left });
            Canvas.SetTop(nowMark, NowTop());
            Canvas.SetLeft(nowMark, -5);
            layer.Children.Add(nowMark);
            nowLine = nowMark;
            nowLineDay = day;
            System.Windows.Automation.AutomationProperties.SetName(nowMark, "現在の時刻");
        }

        // Widths are only known after layout, so lanes are placed here. For example, a width of
        // 300 with 3 lanes gives 100 each; lane 1 starts at 102 and is 97 wide, leaving a 3-unit
        // gap between blocks.
        layer.SizeChanged += delegate
        {
            double width = Math.Max(0, layer.ActualWidth - 2);
            foreach (KeyValuePair<FrameworkElement, Block> item in placed)
            {
                double each = width / item.Value.Lanes;
                Canvas.SetLeft(item.Key, item.Value.Lane * each + 2);
                item.Key.Width = Math.Max(0, each - 3);
            }
            // The marker starts 5 units left of the layer, so it is widened by the same amount to
            // reach the right edge.
            if (nowLine != null) nowLine.Width = width + 5;
            foreach (Action<double> fit in routineSizes) fit(width);
        };
        return grid;
    }

    Border Rule(double top, Brush color, double opacity)
    {
        // Hit testing is off so rules lying over a slot never swallow its click.
        Border line = new Border { Height = 1, Background = color, Opacity = opacity, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, top, 0, 0), IsHitTestVisible = false };
        Grid.SetColumn(line, 1);
        return line;
    }

    FrameworkElement EventBlock(Block block)
    {
        Entry entry = block.Entry;
        // The block opens its entry for editing; the click itself is decided in AttachEventDrag,
        // which handles the mouse events first.
        Button button = Button(null, delegate { Edit(entry, true, entry.Date, null, null); }, false, false, true);
        button.Background = theme.EntryTint(entry.Color);
        button.MinHeight = 0;
        button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        ShowEventBlock(button, entry, block.Start, block.End, block.Open);     // 内容・縁・頭の大きさを決めるのは 1 か所にする
        System.Windows.Automation.AutomationProperties.SetName(button, (block.Open ? entry.Time : TimeRange(entry)) + " " + entry.Title + "、編集");  // 時刻の区切りが線だと読み上げで分からないので言葉でも出す
        AttachEventDrag(button, block);
        return button;
    }

    // ブロックの内容。大きいときは題と時刻、細いときは見える行だけを出す
    void ShowEventBlock(Button button, Entry entry, int start, int end, bool open)
    {
        // The height follows the block's length minus a 2-unit gap, but never drops below 20, so
        // very short events stay visible and clickable.
        double height = Math.Max(20, (end - start) * HourHeight / 60 - 2);
        // An open block has no end time, so only its start is shown and no length.
        string range = open ? Clock(start) : Clock(start) + "–" + Clock(end);
        string length = open ? "" : "（" + DurationText(end - start) + "）";
        List<Entry> tasks = TasksOf(entry, null);
        string count = TaskCount(entry);
        // The separator is added only when TaskCount returned text, so blocks without tasks show
        // no stray dot.
        if (count.Length > 0) count = "・" + count;

        StackPanel text = new StackPanel();
        // Under 40 high everything goes on one trimmed line; from 40 up the title and time get
        // their own lines, and from 80 up the notes are added, capped at the height left after the
        // first two lines.
        if (height < 40)
        {
            TextBlock line = Label(range + length + "  " + entry.Title + (count.Length > 0 ? "  " + count : ""), 12, theme.Ink, FontWeights.SemiBold);
            line.TextTrimming = TextTrimming.CharacterEllipsis;
            text.Children.Add(WithIcon(entry, line, 12));
        }
        else
        {
            TextBlock title = Label(entry.Title, 13, theme.Ink, FontWeights.SemiBold);
            title.TextTrimming = TextTrimming.CharacterEllipsis;
            text.Children.Add(WithIcon(entry, title, 13));
            text.Children.Add(Label(range + length + count, 11, theme.Muted, FontWeights.Normal));
            if (height >= 80 && !string.IsNullOrWhiteSpace(entry.Notes))
            {
                TextBlock notes = Label(entry.Notes, 11, theme.Muted, FontWeights.Normal);
                notes.TextWrapping = TextWrapping.Wrap;
                notes.TextTrimming = TextTrimming.CharacterEllipsis;
                notes.MaxHeight = height - 48;
                text.Children.Add(notes);
            }
        }

        Border stripe = new Border { Width = 3, Background = theme.EntryInk(entry.Color), CornerRadius = new CornerRadius(2), Margin = new Thickness(0, 0, 7, 0) };
        DockPanel dock = new DockPanel();
        dock.Children.Add(stripe);
        dock.Children.Add(text);
        button.Content = dock;
        button.Height = height;
        // Compact blocks get less top padding and centred content so the single line fits in the
        // smaller height.
        button.Padding = new Thickness(5, height < 40 ? 1 : 4, 6, 2);
        button.VerticalContentAlignment = height < 40 ? VerticalAlignment.Center : VerticalAlignment.Top;
        button.ToolTip = entry.Title + "\n"
            + (open ? range + "（終了時刻なし）" : range + length)
            + (string.IsNullOrWhiteSpace(entry.Notes) ? "" : "\n" + entry.Notes)
            + string.Concat(tasks.Select(delegate(Entry task) { return "\n" + (task.Done ? "☑ " : "☐ ") + task.Title; }))
            + "\n上下の端をドラッグして長さを、長押ししてから上下に動かして時刻を変えられます。";
        // Setting the top here as well lets every preview during a drag move the block on the
        // canvas, not just resize it.
        Canvas.SetTop(button, start * HourHeight / 60 + 1);
    }

    // 長押ししてから上下へ動かすと、その予定を別の時刻へ動かせる。上下の端をドラッグする
    // とその端の時刻だけが変わって長さが変わる。時刻は 5 分単位でそろえる
    internal static Tuple<int, int> DragTimes(int kind, int start, int end, double movedMinutes)
    {
        // Moves are rounded to 5-minute steps with Math.Round's default round-half-to-even: 17
        // minutes gives 15, and 12.5 minutes becomes 2.5 steps, rounded to 2, giving 10.
        int shift = ((int)Math.Round(movedMinutes / 5)) * 5;
        // Top moves only the start: it never goes below 0 and always stays at least 5 minutes
        // before the end, so a top-edge drag cannot invert or empty the block.
        if (kind == (int)DragKind.Top) return Tuple.Create(Math.Max(0, Math.Min(start + shift, end - 5)), end);
        // Bottom moves only the end: it stays at least 5 minutes after the start and never passes
        // LastMinute.
        if (kind == (int)DragKind.Bottom) return Tuple.Create(start, Math.Min(LastMinute, Math.Max(end + shift, start + 5)));
        // A whole-block move keeps the length and clamps the start so the block stays between 0
        // and LastMinute; for example, a 60-minute block pushed past the end of the day stops with
        // its end on LastMinute.
        int length = end - start;
        int moved = Math.Max(0, Math.Min(start + shift, LastMinute - length));
        return Tuple.Create(moved, moved + length);
    }

    void AttachEventDrag(Button button, Block block)
    {
        // kind holds the gesture state: None when idle, Waiting for a press in the middle, Top or
        // Bottom for an edge drag, and Move once a long press has started.
        Entry entry = block.Entry;
        // ペンや指の長押しで右クリックの動作が出ないようにする
        System.Windows.Input.Stylus.SetIsPressAndHoldEnabled(button, false);
        DragKind kind = DragKind.None;
        double downY = 0;
        Point downPoint = new Point();
        int dragStart = block.Start, dragEnd = block.End;
        // 長押しはタイマーのほか、経過時間を Stopwatch でも測る
        System.Windows.Threading.DispatcherTimer hold = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        System.Diagnostics.Stopwatch held = new System.Diagnostics.Stopwatch();
        // The button's visual parent is the event canvas; positions are measured against it so
        // that autoscrolling the timeline also counts as movement.
        Func<FrameworkElement> layer = delegate { return VisualTreeHelper.GetParent(button) as FrameworkElement; };

        // Starts a move: the block is lifted above its neighbours and made slightly transparent
        // while it follows the pointer.
        Action beginMove = delegate
        {
            hold.Stop();
            kind = DragKind.Move;
            button.Opacity = 0.85;
            Panel.SetZIndex(button, 5);
            button.Cursor = System.Windows.Input.Cursors.SizeAll;
        };
        // Puts the block back at its stored times and normal layering, undoing any preview.
        Action restore = delegate
        {
            button.Opacity = 1;
            Panel.SetZIndex(button, 0);
            ShowEventBlock(button, entry, block.Start, block.End, block.Open);
        };
        hold.Tick += delegate
        {
            hold.Stop();
            // The timer promotes the press to a move only if it is still waiting and the left
            // button is still held.
            if (kind != DragKind.Waiting || System.Windows.Input.Mouse.LeftButton != System.Windows.Input.MouseButtonState.Pressed) return;
            beginMove();
        };
        button.PreviewMouseLeftButtonDown += delegate(object sender, System.Windows.Input.MouseButtonEventArgs args)
        {
            if (layer() == null) return;
            Point point = args.GetPosition(button);
            // A press within 7 units of the top or bottom edge starts a resize at once; anywhere
            // else waits for a long press.
            kind = point.Y <= 7 ? DragKind.Top : (point.Y >= button.ActualHeight - 7 ? DragKind.Bottom : DragKind.Waiting);
            if (kind == DragKind.Waiting) { hold.Start(); held.Restart(); }
            else Panel.SetZIndex(button, 5);
            downY = args.GetPosition(layer()).Y;
            downPoint = point;
            dragStart = block.Start; dragEnd = block.End;
            // Capturing the mouse keeps move and up events coming when the pointer leaves the
            // block; marking the event handled keeps the Button from running its own click.
            button.CaptureMouse(); args.Handled = true;
        };
        button.PreviewMouseMove += delegate(object sender, System.Windows.Input.MouseEventArgs args)
        {
            Point point = args.GetPosition(button);
            if (kind == DragKind.None)
            {
                // While idle, the cursor only hints at the resize zones.
                button.Cursor = point.Y <= 7 || point.Y >= button.ActualHeight - 7 ? System.Windows.Input.Cursors.SizeNS : null;
                return;
            }
            if (kind == DragKind.Waiting)
            {
                // The stopwatch covers the case where a move arrives after 400 ms but before the
                // timer's tick has run.
                if (held.ElapsedMilliseconds >= 400) { beginMove(); }
                else
                {
                    // More than 10 units of movement before the hold ends cancels the gesture and
                    // releases the mouse.
                    if (Math.Abs(point.Y - downPoint.Y) > 10 || Math.Abs(point.X - downPoint.X) > 10)
                    {
                        // 長押しになる前に大きく動いたら、ドラッグにはしない
                        hold.Stop(); kind = DragKind.None; button.ReleaseMouseCapture();
                    }
                    return;
                }
            }
            FrameworkElement parent = layer();
            if (parent == null) return;
            // Pointer distance is converted to minutes using HourHeight per 60 minutes.
            double moved = (args.GetPosition(parent).Y - downY) * 60 / HourHeight;
            // DragTimes tells the edges apart by the DragKind value (Top or Bottom; anything else
            // moves the block).
            Tuple<int, int> range = DragTimes((int)kind, block.Start, block.End, moved);
            dragStart = range.Item1; dragEnd = range.Item2;
            // A block without an end time stays open while being moved; only a bottom drag gives
            // it an end.
            ShowEventBlock(button, entry, dragStart, dragEnd, block.Open && kind != DragKind.Bottom);
            ScrollWhileDragging(button, args);              // スクロールの中でも、画面の端に近づけば行き先の時刻まで運べる
            args.Handled = true;
        };
        button.PreviewMouseLeftButtonUp += delegate(object sender, System.Windows.Input.MouseButtonEventArgs args)
        {
            hold.Stop();
            // A long press released without any move or tick since the hold ended is still treated
            // as a move to the release point.
            if (kind == DragKind.Waiting && held.ElapsedMilliseconds >= 400 && layer() != null)
            {
                // Move is neither edge, so DragTimes takes the whole-block move path.
                Tuple<int, int> range = DragTimes((int)DragKind.Move, block.Start, block.End, (args.GetPosition(layer()).Y - downY) * 60 / HourHeight);
                dragStart = range.Item1; dragEnd = range.Item2;
                kind = DragKind.Move;
            }
            DragKind finished = kind;
            kind = DragKind.None;
            if (button.IsMouseCaptured) button.ReleaseMouseCapture();
            args.Handled = true;
            if (finished == DragKind.Waiting)       // ほんのクリック。編集を開く
            {
                restore();
                Edit(entry, true, entry.Date, null, null);
                return;
            }
            if (finished == DragKind.None) return;
            // An unchanged result saves nothing and just restores the original look.
            if (dragStart == block.Start && dragEnd == block.End) { restore(); return; }
            Entry changed = entry.Copy();              // 終了時刻のないものは、動かしても終了時刻を決めない
            changed.Time = Clock(dragStart);
            // Only the start changes for an open block moved or resized from the top; otherwise
            // the dragged end is saved.
            changed.EndTime = (block.Open && finished != DragKind.Bottom) ? entry.EndTime : Clock(dragEnd);
            if (!CommitEdit(entry, changed, this)) restore();   // 変更できなかったときは元の表示に戻す
        };
        button.LostMouseCapture += delegate(object sender, System.Windows.Input.MouseEventArgs args)
        {
            if (kind == DragKind.None) return;             // 操作の外から奪われただけ。戻さない
            hold.Stop();
            kind = DragKind.None;
            restore();
        };
        button.MouseLeave += delegate(object sender, System.Windows.Input.MouseEventArgs args)
        {
            if (kind == DragKind.None) button.Cursor = null;
        };
    }

    // ドラッグしたまま表示の上下の端へ持って行くと、そちらへスクロールする
    static void ScrollWhileDragging(FrameworkElement element, System.Windows.Input.MouseEventArgs args)
    {
        // Walks up the visual tree to the nearest ScrollViewer, which for a block is the
        // timeline's frame.
        DependencyObject node = element;
        while (node != null && !(node is ScrollViewer)) node = VisualTreeHelper.GetParent(node);
        ScrollViewer viewer = node as ScrollViewer;
        if (viewer == null) return;
        double y = args.GetPosition(viewer).Y;
        // Within 24 units of either edge, each mouse move scrolls by 12, so scrolling only
        // continues while the pointer keeps moving.
        if (y < 24) viewer.ScrollToVerticalOffset(viewer.VerticalOffset - 12);
        else if (y > viewer.ViewportHeight - 24) viewer.ScrollToVerticalOffset(viewer.VerticalOffset + 12);
    }

    FrameworkElement WithIcon(Entry entry, TextBlock text, double size)
    {
        // Without a matching icon the text is returned unchanged, so callers always get something
        // to add.
        EntryIcon pick = EntryIcons.For(entry);
        if (pick == null) return text;
        DockPanel dock = new DockPanel();
        TextBlock glyph = Glyph(pick.Glyph, theme.EntryInk(entry.Color), size);
        glyph.Margin = new Thickness(0, 0, 5, 0);
        dock.Children.Add(glyph);
        dock.Children.Add(text);
        return dock;
    }

    bool InSchedule(Entry entry, DateTime day)
    {
        // True only for dated events on the given day that are not hidden from the schedule, the
        // same filter DrawSchedule applies to the timeline.
        return entry.IsEvent && !entry.NotInSchedule && IsDay(entry, day);
    }
}
