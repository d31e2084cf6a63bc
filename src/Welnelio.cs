/*
 * Shows today's items in a small borderless, topmost strip window laid over the Windows taskbar,
 * with a popup agenda, and rebuilds the main window's pages. ShowMini creates the strip, DrawMini
 * fills it and measures the width it wants into stripNeed, and PositionMini turns the taskbar's
 * rectangle into device-pixel geometry. ReadStripRoom finds free taskbar spans on a worker thread
 * and hands them back through the dispatcher. A 100 ms timer and a WinEvent hook keep calling
 * PositionMini, and closing the strip clears every mini field, stops the timer and unhooks. Draw
 * rebuilds the whole main window from page, Navigate switches page, and RefreshTheme redraws both
 * windows.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Drawing = System.Drawing;
using Primitives = System.Windows.Controls.Primitives;
using Microsoft.Win32;

internal sealed partial class Welnelio : Window {

  void ShowMini() {
    // A visible owned window, such as a dialog, takes focus instead, and no strip is created.
    var visible = OwnedWindows.Cast<Window>().FirstOrDefault(w => w.IsVisible);
    if (visible != null) { visible.Activate(); return; }
    // In TaskbarAlways mode the main window stays as it is next to the strip; otherwise a visible,
    // unminimized main window is minimized.
    if (settings.TaskbarMode != AppSettings.TaskbarAlways && IsVisible && WindowState != WindowState.Minimized)
      WindowState = WindowState.Minimized;
    if (mini != null) { mini.Activate(); return; }
    // A new strip starts again at the first line.
    miniIndex = 0;
    mini = new Window {
      Title = "Welnelio · 今日", Width = 250, Height = 32,
      AllowsTransparency = true, ShowActivated = false, WindowStyle = WindowStyle.None,
      ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false, Topmost = true,
      FontFamily = FontFamily
    };
    // Every strip field is cleared here, so the next ShowMini builds a fresh window rather than
    // activating a closed one.
    mini.Closed += (_, __) => { if (miniPopup != null) miniPopup.IsOpen = false; miniPopup = null; miniSummary = null; miniClock = null; mini = null; };
    mini.PreviewKeyDown += (_, args) => { if (args.Key == Key.Escape) CloseMiniOrList(); };
    // DrawMini must run before Show because it sets mini.Content. PositionMini must run after Show
    // because it returns early while the window handle is still zero.
    DrawMini(); mini.Show(); PositionMini();
    // Each tick re-places the strip only while the popup is closed, because moving it would move
    // the popup's placement target. The clock text is rewritten only when the minute text changes.
    var visibilityTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
    visibilityTimer.Tick += (_, __) => {
      if (mini != null && KeepMiniVisible() && !miniPopup.IsOpen) PositionMini();
      string now = DateTime.Now.ToString("H:mm", CultureInfo.InvariantCulture);
      if (miniClock != null && miniClock.Text != now) miniClock.Text = now;
    };
    // Keeping the callback in a field keeps the delegate from being garbage-collected while native
    // code can still call it.
    foregroundHook = (hook, kind, window, id, child, thread, time) => {
      if (mini != null && mini.IsVisible && miniPopup != null && !miniPopup.IsOpen) PositionMini();
    };
    var hookHandle = SetWinEventHook(3, 3, IntPtr.Zero, foregroundHook, 0, 0, 0);
    // A second Closed handler owns the timer and the hook. A zero hookHandle means no hook was
    // installed, so nothing is unhooked.
    mini.Closed += (_, __) => { visibilityTimer.Stop(); if (hookHandle != IntPtr.Zero) UnhookWinEvent(hookHandle); };
    visibilityTimer.Start();
  }

  /// <summary>
  /// Used when the strip is already where it should be: if the window found at its centre point has
  /// the taskbar as its ancestor, the strip is restacked with SetWindowPos.
  /// </summary>
  static void RestoreMiniAboveTaskbar(IntPtr miniHandle, IntPtr taskbar, Drawing.Point center) {
    if (GetAncestor(WindowFromPoint(center), 2) == taskbar)
      SetWindowPos(miniHandle, new IntPtr(-1), 0, 0, 0, 0, 19);
  }

  /// <summary>
  /// All coordinates are device pixels, and scale.M11 is the DPI factor. At 150%, start is bar.Left
  /// + 72 and end is bar.Right − 225.
  /// </summary>
  void PositionMini() {
    var handle = new WindowInteropHelper(mini).Handle;
    var taskbar = FindWindow("Shell_TrayWnd", null);
    ScreenRect bar;
    // Returns without moving anything while the strip has no handle or the taskbar rectangle
    // cannot be read.
    if (handle == IntPtr.Zero || !GetWindowRect(taskbar, out bar)) return;
    var source = HwndSource.FromHwnd(handle);
    if (source == null || source.CompositionTarget == null) return;
    Matrix scale = source.CompositionTarget.TransformToDevice;
    int start = bar.Left + (int)(48 * scale.M11), end = bar.Right - (int)(150 * scale.M11);
    ScreenRect tray;
    // The tray counts only if it begins right of start; the right limit then sits 4 px left of it.
    bool hasTray = GetWindowRect(FindWindowEx(taskbar, IntPtr.Zero, "TrayNotifyWnd", null), out tray)
      && tray.Left > start;
    if (hasTray) end = tray.Left - 4;
    // A bar taller than it is wide is treated as vertical. The strip then takes the bar's full
    // width, and the free-span logic is skipped.
    bool vertical = bar.Bottom - bar.Top > bar.Right - bar.Left;
    // Width is the smaller of 250 scaled and the available run, at least 1. At scale 1.0 with
    // start 48 and end 1770, width is 250, and on the right side left becomes 1520.
    int width = vertical ? bar.Right - bar.Left : Math.Min((int)(250 * scale.M11), Math.Max(1, end - start));
    int left = vertical ? bar.Left : miniOnLeft ? start : end - width;
    if (!vertical) {
      // This may return at once; fresh spans arrive later and call PositionMini again.
      ReadStripRoom(taskbar, bar, hasTray ? tray : (ScreenRect?)null, scale.M11);
      // stripRoom[0] is the left free span and stripRoom[1] the right one, matching the order
      // ReadStripRoom builds them in.
      TaskbarSpace.Span? room = stripRoom == null ? (TaskbarSpace.Span?)null : (miniOnLeft ? stripRoom[0] : stripRoom[1]);
      if (room.HasValue) {
        int referenceWidth = AppSettings.StripWidths[settings.StripWidth];
        // A reference width of 0 means no cap. With stripNeed 310, a reference of 0 and scale
        // 1.25, preferred is ceil(387.5) = 388.
        int preferred = Math.Max(1, (int)Math.Ceiling(Math.Min(stripNeed, referenceWidth == 0 ? double.MaxValue : referenceWidth) * scale.M11));
        int minimum = Math.Min(preferred, (int)(100 * scale.M11));
        // If the span is at least minimum wide, the width fits inside it. Otherwise the width is
        // up to 140 scaled, which can reach past the span.
        width = room.Value.Width >= minimum ? Math.Min(preferred, room.Value.Width) : Math.Min(preferred, (int)(140 * scale.M11));
        left = miniOnLeft ? room.Value.Left : room.Value.Right - width;
      }
    }
    int height = vertical ? Math.Min((int)(48 * scale.M22), bar.Bottom - bar.Top) : bar.Bottom - bar.Top;
    // These vertical offsets are scaled to device pixels, like the horizontal ones above.
    int top = vertical ? (miniOnLeft ? bar.Top + (int)(48 * scale.M22) : bar.Bottom - height - (int)(150 * scale.M22)) : bar.Top;
    ScreenRect current;
    // When the rectangle already matches, the move is skipped, so the 100 ms timer does not resize
    // the window on every tick.
    if (GetWindowRect(handle, out current) && current.Left == left && current.Top == top && current.Right == left + width && current.Bottom == top + height) {
      RestoreMiniAboveTaskbar(handle, taskbar, new Drawing.Point(left + width / 2, top + height / 2));
      return;
    }
    SetWindowPos(handle, new IntPtr(-1), left, top, width, height, 16);
  }

  void ReadStripRoom(IntPtr bar, ScreenRect bounds, ScreenRect? tray, double scale) {
    // At most one read runs at a time, and a new one starts only 2 s after the last one finished.
    if (stripRoomReading || DateTime.UtcNow - stripRoomRead < TimeSpan.FromSeconds(2)) return;
    stripRoomReading = true;
    Task.Run(() => {
      // The tray is added as occupied space. Free is then asked for a left span (true) and a right
      // span (false), each at least 100 scaled wide with 6 scaled gaps.
      var occupied = TaskbarSpace.Occupied(bar, bounds.Left, bounds.Top, bounds.Right, bounds.Bottom);
      // A null result clears stripRoom, so PositionMini falls back to its default geometry.
      if (occupied == null) return null;
      if (tray.HasValue) occupied.Add(new TaskbarSpace.Span(tray.Value.Left, tray.Value.Right));
      int minimum = (int)(100 * scale), gap = (int)(6 * scale);
      return new TaskbarSpace.Span?[] {
        TaskbarSpace.Free(occupied, bounds.Left, bounds.Right, true, minimum, gap),
        TaskbarSpace.Free(occupied, bounds.Left, bounds.Right, false, minimum, gap)
      };
    }).ContinueWith(read => Dispatcher.BeginInvoke(new Action(() => {
      stripRoomReading = false;
      stripRoomRead = DateTime.UtcNow;
      TaskbarSpace.Span?[] room = read.IsFaulted ? null : read.Result;
      // Repositions only on a real change. The PositionMini this triggers calls ReadStripRoom
      // again, and the 2 s throttle makes that call do nothing.
      bool changed = room == null ? stripRoom != null : stripRoom == null || !stripRoom.SequenceEqual(room);
      stripRoom = room;
      if (changed && mini != null) PositionMini();
    })));
  }

  void ChooseMiniSide(bool left) {
    try {
      string path = store.MiniSidePath;
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      // The choice is written to a uniquely named temporary file and then moved or swapped over
      // the target, so the target never holds half a write.
      string temporary = path + "." + Guid.NewGuid().ToString("N");
      try {
        File.WriteAllText(temporary, left ? "Left" : "Right");
        if (File.Exists(path)) File.Replace(temporary, path, null);
        else File.Move(temporary, path);
      } finally {
        // Removes the temporary file if writing or replacing threw before it was moved.
        if (File.Exists(temporary)) File.Delete(temporary);
      }
    } catch (Exception exception) {
      // On failure the current side stays in effect, and the message is owned by the strip when
      // one exists.
      MessageBox.Show(mini ?? this, "表示位置を保存できませんでした。\n" + exception.Message, "Welnelio");
      return;
    }
    miniOnLeft = left;
    if (mini != null) PositionMini();
  }

  void DrawMini() {
    var lines = StripItems(DateTime.Today);
    if (miniPopup != null) miniPopup.IsOpen = false;
    // Wraps the rotating index; an empty list gives 0. Index 5 with 3 lines gives 2.
    miniIndex = lines.Count == 0 ? 0 : miniIndex % lines.Count;
    var bar = TaskbarColors.Current(theme);
    var stripLines = lines.Count == 0 ? new[] { new StripLine { Text = StripEmptyText } }
      : settings.StripSideBySide ? lines.ToArray() : new[] { lines[miniIndex] };
    miniSummary = StripText(stripLines, bar);
    var row = new DockPanel(); miniClock = null;
    if (settings.StripClock) {
      miniClock = Label(DateTime.Now.ToString("H:mm", CultureInfo.InvariantCulture), StripFontSize, bar.Ink, FontWeights.SemiBold);
      miniClock.Margin = new Thickness(0, 0, 8, 0); row.Children.Add(miniClock);
    }
    if (!settings.StripNoMark) {
      var mark = BrandMark(22, 12);
      mark.Margin = new Thickness(0, 0, 7, 0); row.Children.Add(mark);
    }
    if (!settings.StripNoToday) {
      var today = Label("今日", 12, bar.Accent, FontWeights.SemiBold);
      today.Margin = new Thickness(0, 0, 7, 0); row.Children.Add(today);
    }
    if (settings.StripDate) {
      var date = Label(DateTime.Today.ToString("M/d（ddd）", Ja), 12, bar.Muted, FontWeights.Normal);
      date.Margin = new Thickness(0, 0, 7, 0); row.Children.Add(date);
    }
    var chevron = Glyph("\uE70e", bar.Muted, NowMarkSize);
    chevron.Margin = new Thickness(4, 0, 0, 0);
    // Chevron and badge dock right. Left-docked parts come first, and miniSummary is added last,
    // so it fills what remains.
    DockPanel.SetDock(chevron, Dock.Right); row.Children.Add(chevron);
    if (settings.StripCount) {
      var badge = Label(StripCountText(DateTime.Today), 11, bar.Muted, FontWeights.Normal);
      badge.Margin = new Thickness(7, 0, 0, 0);
      DockPanel.SetDock(badge, Dock.Right); row.Children.Add(badge);
    }
    row.SetValue(TextElement.FontFamilyProperty, FontFamily);
    // The row is measured before miniSummary joins it, so head is the width of the fixed parts
    // only.
    row.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
    double head = row.DesiredSize.Width;
    var alternatives = lines.Count == 0 || settings.StripSideBySide ? new[] { stripLines }
      : lines.Select(line => new StripLine[] { line }).ToArray();
    // The widest candidate text decides the width: each line on its own when lines rotate, or the
    // whole set side by side.
    double widest = alternatives.Max(text => { var sample = StripText(text, bar); sample.FontFamily = FontFamily; sample.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity)); return sample.DesiredSize.Width; });
    // The 6 and 8 match the button's left and right padding, plus 4 more. With head 120.3 and
    // widest 180, stripNeed is ceil(318.3) = 319.
    stripNeed = Math.Ceiling(head + widest + 6 + 8 + 4);
    row.Children.Add(miniSummary);
    miniPopup = new Primitives.Popup { Placement = Primitives.PlacementMode.Top, StaysOpen = false, AllowsTransparency = true };
    // The agenda is rebuilt on every open so it shows current items. Focus moves to its first
    // element for keyboard use.
    Action open = () => { miniPopup.Child = MiniAgenda(); miniPopup.IsOpen = true; miniPopup.Child.MoveFocus(new TraversalRequest(FocusNavigationDirection.First)); };
    var button = StripButton(row, open, bar);
    button.ToolTip = "今日の一覧と表示位置";
    // Right-click opens the same agenda and marks the event handled.
    button.MouseRightButtonUp += (_, args) => { args.Handled = true; open(); };
    miniPopup.PlacementTarget = button;
    mini.Background = Brushes.Transparent;
    mini.Content = button;
  }

  Button StripButton(UIElement content, Action action, TaskbarColors bar) {
    var button = new Button {
      Content = content, Foreground = bar.Ink,
      Background = Brushes.Transparent, BorderBrush = Brushes.Transparent,
      Padding = new Thickness(6, 0, 8, 0), FontSize = 13, MinHeight = 0,
      Focusable = true, HorizontalContentAlignment = HorizontalAlignment.Stretch,
      VerticalContentAlignment = VerticalAlignment.Center
    };
    var visual = new FrameworkElementFactory(typeof(Grid));
    // In a window with AllowsTransparency, pixels of alpha 0 get no mouse input; alpha 1 keeps the
    // whole strip clickable while it still looks empty.
    visual.SetValue(Panel.BackgroundProperty, new SolidColorBrush(Color.FromArgb(1, 0, 0, 0)));
    var frame = new FrameworkElementFactory(typeof(Border), "Frame");
    frame.SetValue(Border.CornerRadiusProperty, new CornerRadius(5));
    frame.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 4, 0, 4));
    frame.SetValue(Border.BorderThicknessProperty, new Thickness(1));
    frame.SetValue(Border.BorderBrushProperty, bar.Frame);
    frame.SetValue(Border.BackgroundProperty, bar.Rest);
    visual.AppendChild(frame);
    var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
    // TemplateBinding lets Padding and the content alignments set on the button reach the
    // presenter.
    presenter.SetValue(FrameworkElement.MarginProperty, new TemplateBindingExtension(Control.PaddingProperty));
    presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
    presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, new TemplateBindingExtension(Control.VerticalContentAlignmentProperty));
    visual.AppendChild(presenter);
    button.Template = new ControlTemplate(typeof(Button)) { VisualTree = visual };
    button.Click += (_, __) => action();
    return button;
  }

  Border BrandMark(int size, int glyphSize) {
    return new Border {
      Width = size, Height = size, CornerRadius = new CornerRadius(size / 4.0), Background = theme.Accent,
      Child = Glyph("\uE787", theme.AccentInk, glyphSize)
    };
  }

  Border MiniAgenda() {
    var panel = new StackPanel { Width = 300, Margin = new Thickness(13) };
    var header = new DockPanel();
    var close = Button("×", CloseMiniOrList, false, false, false);
    // The close button's tooltip text depends on whether the taskbar mode is TaskbarAlways.
    close.ToolTip = settings.TaskbarMode == AppSettings.TaskbarAlways ? "一覧を閉じる" : "ミニ表示を閉じる";
    DockPanel.SetDock(close, Dock.Right); header.Children.Add(close);
    header.Children.Add(Label(DateTime.Today.ToString("M月d日（ddd）", Ja), 18, theme.Ink, FontWeights.SemiBold));
    panel.Children.Add(header);
    var list = new StackPanel();
    var entries = MiniItems(DateTime.Today).ToList();
    if (entries.Count == 0) entries.Add(new StripLine { Text = "今日の予定・To Do はありません。" });
    foreach (var entry in entries) {
      var row = new DockPanel { Margin = new Thickness(2, 5, 2, 5) };
      // Items with an Entry get its icon badge; plain lines, including the empty placeholder, get
      // a generic glyph.
      FrameworkElement icon = entry.Entry != null ? (FrameworkElement)IconBadge(entry.Entry, 24, 12) : Glyph("\uE787", theme.Accent, 14);
      icon.Margin = new Thickness(0, 0, 9, 0); row.Children.Add(icon);
      var label = Label(entry.Text, 13, theme.Ink, FontWeights.Normal); label.TextWrapping = TextWrapping.Wrap;
      row.Children.Add(label);
      list.Children.Add(row);
    }
    var listScroll = new ScrollViewer { Content = list, MaxHeight = 230, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    listScroll.Resources.Add(typeof(Primitives.ScrollBar), scrollbarStyle);
    panel.Children.Add(listScroll);
    panel.Children.Add(new Border { Height = 1, Background = theme.Line, Margin = new Thickness(0, 8, 0, 8) });
    var footer = new DockPanel();
    var open = Button("本体を開く", OpenFromTray, false, false, true);
    DockPanel.SetDock(open, Dock.Right); footer.Children.Add(open);
    footer.Children.Add(Label("表示位置", 12, theme.Muted, FontWeights.Normal));
    foreach (bool left in new[] { true, false }) {
      // Each foreach iteration captures its own left. The side is saved first, then DrawMini
      // closes this popup and rebuilds the strip.
      Action choose = () => { ChooseMiniSide(left); DrawMini(); };
      var button = Button(left ? "左側" : "右側", choose, false, miniOnLeft == left, false);
      button.Margin = new Thickness(4, 0, 0, 0); button.HorizontalAlignment = HorizontalAlignment.Left;
      footer.Children.Add(button);
    }
    panel.Children.Add(footer);
    var card = Card(panel, new Thickness(0));
    card.SetValue(TextElement.FontFamilyProperty, FontFamily);
    // Escape closes only the popup and marks the key handled.
    card.PreviewKeyDown += (_, args) => { if (args.Key == Key.Escape) { miniPopup.IsOpen = false; args.Handled = true; } };
    return card;
  }

  void OpenFromTray() {
    // As in ShowMini, a visible dialog gets focus first.
    Window existing = OwnedWindows.Cast<Window>().FirstOrDefault(window => window.IsVisible);
    if (existing != null) { existing.Activate(); return; }
    if (!IsVisible) Show();
    if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
    // Outside TaskbarAlways mode the strip closes while the main window is open; in that mode only
    // the agenda popup closes.
    if (mini != null && settings.TaskbarMode != AppSettings.TaskbarAlways) mini.Close();
    else if (miniPopup != null) miniPopup.IsOpen = false;
    Activate();
  }

  void PreferencesChanged(object sender, UserPreferenceChangedEventArgs args) {
    // BeginInvoke queues the redraw on this window's dispatcher, so it runs on the UI thread after
    // the current work.
    Dispatcher.BeginInvoke(new Action(RefreshTheme));
  }

  void SystemParametersChanged(object sender, PropertyChangedEventArgs args) {
    // Only glass colour and high-contrast changes trigger a redraw.
    if (args.PropertyName == "WindowGlassColor" || args.PropertyName == "HighContrast")
      Dispatcher.BeginInvoke(new Action(RefreshTheme));
  }

  void RefreshTheme() {
    // The theme and scrollbar style are rebuilt before Draw and DrawMini, which use them.
    theme = new Theme(settings.ThemeColor);
    scrollbarStyle = ScrollbarStyle();
    Background = theme.Canvas;
    Foreground = theme.Ink;
    theme.ApplyCaption(this);
    Draw();
    if (mini != null) DrawMini();
  }

  static DateTime FirstOfMonth(DateTime date) {
    return new DateTime(date.Year, date.Month, 1);
  }

  void Navigate(int destination) {
    // Changing page drops the scroll viewer, so Draw starts at the top; redrawing the same page
    // keeps the offset.
    if (destination != page) scroll = null;
    // scheduleJump is set only on arrival at page 4 from another page.
    if (destination == 4 && destination != page) scheduleJump = true;
    page = destination;
    Draw();
  }

  void Draw() {
    // The guide and the what's-new tour replace the whole window and take precedence over pages,
    // in that order.
    if (guide != null) { DrawGuide(); return; }
    if (tour != null) { DrawWhatsNew(); return; }
    // The offset is read from the old viewer before a new one replaces it, then reapplied after
    // the page content is added.
    double offset = scroll == null ? 0 : scroll.VerticalOffset;
    shell = new Grid { Background = theme.Canvas };
    shell.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(204) });
    shell.ColumnDefinitions.Add(new ColumnDefinition());
    Content = shell;

    sidebar = new StackPanel { Margin = new Thickness(14, 24, 14, 14) };
    shell.Children.Add(new Border {
      Background = theme.Sidebar, BorderBrush = theme.Line,
      BorderThickness = new Thickness(0, 0, 1, 0), Child = sidebar
    });
    var brand = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 2, 0, 30) };
    brand.Children.Add(BrandMark(34, 16));
    var brandText = Label("Welnelio", 21, theme.Ink, FontWeights.SemiBold);
    brandText.Margin = new Thickness(NowMarkSize, 0, 0, 0); brand.Children.Add(brandText);
    sidebar.Children.Add(brand);
    AddNav("今日", "\uE823", 0);
    AddNav("スケジュール", "\uE8BF", 4);
    AddNav("To Do", "\uE73A", 1);
    AddNav("カレンダー", "\uE787", 2);
    AddNav("Google 連携", "\uE895", 3);
    AddNav("設定", "\uE713", 5);

    content = new StackPanel { Margin = new Thickness(26, 24, 26, 26) };
    scroll = new ScrollViewer {
      Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
      HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
    };
    scroll.Resources.Add(typeof(Primitives.ScrollBar), scrollbarStyle);
    Grid.SetColumn(scroll, 1);
    shell.Children.Add(scroll);

    if (loadError != null) {
      // While loadError is set, a warning leads every page, and its tooltip shows the full error.
      var error = Label("保存データを読み込めませんでした。データを保護するため、この起動中は編集できません。", 13, theme.Warning, FontWeights.Normal);
      error.ToolTip = loadError; content.Children.Add(error);
    }
    if (page == 0) DrawToday();
    if (page == 1) DrawTasks();
    if (page == 2) DrawCalendar();
    if (page == 3) DrawGoogle();
    if (page == 4) DrawSchedule();
    if (page == 5) DrawSettings();
    if (offset > 0) scroll.ScrollToVerticalOffset(offset);
  }

  void AddNav(string caption, string glyph, int destination) {
    var row = new StackPanel { Orientation = Orientation.Horizontal };
    row.Children.Add(Glyph(glyph, page == destination ? theme.Accent : theme.Muted, 16));
    var text = Label(caption, 14, theme.Ink, FontWeights.SemiBold);
    text.Margin = new Thickness(11, 0, 0, 0);
    row.Children.Add(text);
    var button = Button(row, () => Navigate(destination), false, page == destination, false);
    // The button's content is a panel, so the caption is set as its automation name for screen
    // readers.
    AutomationProperties.SetName(button, caption);
    button.HorizontalContentAlignment = HorizontalAlignment.Left;
    button.Margin = new Thickness(0, 0, 0, 4);
    sidebar.Children.Add(button);
  }

  /// <summary>
  /// Appends to content, so it only works during Draw, after content has been created. The button
  /// is docked right first so the title stack fills the rest.
  /// </summary>
  void Header(string title, string subtitle, string action, Action onClick) {
    var row = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 0, 0, 23) };
    var button = Button("＋  " + action, onClick, true, false, false);
    button.VerticalAlignment = VerticalAlignment.Center;
    DockPanel.SetDock(button, Dock.Right); row.Children.Add(button);
    var text = new StackPanel();
    text.Children.Add(Label(title, 32, theme.Ink, FontWeights.SemiBold));
    var detail = Label(subtitle, 14, theme.Muted, FontWeights.Normal); detail.Margin = new Thickness(0, 5, 0, 0);
    text.Children.Add(detail);
    row.Children.Add(text);
    content.Children.Add(row);
  }
}
