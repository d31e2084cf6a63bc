/*
 * Runs the first-run setup guide, builds the shared setting rows, and decides whether the taskbar
 * mini strip should hide behind a full-screen window. StartGuide copies the live settings into a
 * GuideState draft. DrawGuide rebuilds the whole window from that state each time: every choice
 * writes into the draft or into GuideState fields and then redraws. EndGuide either saves and
 * applies the draft or drops it. IsFullscreen uses Win32 and DWM calls to test whether the
 * foreground window covers the monitor that holds the taskbar, and KeepMiniVisible adds a 700 ms
 * delay on top of that test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using Button = System.Windows.Controls.Button;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using ScrollBar = System.Windows.Controls.Primitives.ScrollBar;

    sealed partial class Welnelio
    {
        /// <summary>
        /// Builds a radio-style group with a title, a wrapped description and one button per
        /// option. The selected state is fixed when the buttons are made, so the choose callback
        /// must redraw for a new selection to show.
        /// </summary>
        void SettingRow(Panel group, string title, string description, string[] options, int selected, Action<int> choose)
        {
            // A separator goes in only when the group already has rows, so the first row has no
            // line above it.
            if (group.Children.Count > 0)
                group.Children.Add(new Border { Height = 1, Background = theme.Line, Margin = new Thickness(16, 0, 16, 0) });
            StackPanel panel = new StackPanel { Margin = new Thickness(16, 12, 16, 14) };
            panel.Children.Add(Label(title, 14, theme.Ink, FontWeights.SemiBold));
            TextBlock caption = Label(description, 12, theme.Muted);
            caption.TextWrapping = TextWrapping.Wrap;
            caption.Margin = new Thickness(0, 2, 0, 9);
            panel.Children.Add(caption);
            WrapPanel row = new WrapPanel();
            for (int o = 0; o < options.Length; o++)
            {
                // Copies the loop index so each lambda captures its own value. All iterations of a
                // C# for loop share one variable, so without the copy every button would pass
                // options.Length.
                int value = o;
                // Clicking the option that is already selected does nothing, so it does not
                // trigger a needless save or redraw.
                Button choice = Button(options[o], () => { if (value != selected) choose(value); },
                    primary: false, selected: o == selected, card: true);
                choice.Margin = new Thickness(0, 0, 6, 4);
                choice.MinWidth = 76;
                // The screen-reader name carries the selection, for example "表示する位置 左側（選択中）" for
                // the chosen option and "表示する位置 右側" for the other.
                AutomationProperties.SetName(choice, title + " " + options[o] + (o == selected ? "（選択中）" : ""));
                row.Children.Add(choice);
            }
            panel.Children.Add(row);
            group.Children.Add(panel);
        }

        // 下の行は、いまの状態が積み重なるラジオではなく「入か切か」を押すスイッチ。
        // 予定と To Do のように互いに関係しない字面を並べ、それぞれの ✓ で示す。
        void ToggleRow(Panel group, string title, string description, string[] options, bool[] on,
            Action<int> toggle)
        {
            // Uses the same separator rule as SettingRow: there is no line before the first row.
            if (group.Children.Count > 0)
                group.Children.Add(new Border { Height = 1, Background = theme.Line, Margin = new Thickness(16, 0, 16, 0) });
            StackPanel panel = new StackPanel { Margin = new Thickness(16, 12, 16, 14) };
            panel.Children.Add(Label(title, 14, theme.Ink, FontWeights.SemiBold));
            TextBlock caption = Label(description, 12, theme.Muted);
            caption.TextWrapping = TextWrapping.Wrap;
            caption.Margin = new Thickness(0, 2, 0, 9);
            panel.Children.Add(caption);
            WrapPanel row = new WrapPanel();
            for (int o = 0; o < options.Length; o++)
            {
                int value = o;
                // Each option flips on its own, and the ✓ prefix and selected look come from on[o]
                // at build time. on must be at least as long as options, and toggle must redraw
                // for a change to show.
                Button choice = Button((on[o] ? "✓ " : "") + options[o], () => toggle(value),
                    primary: false, selected: on[o], card: true);
                choice.Margin = new Thickness(0, 0, 6, 4);
                choice.MinWidth = 76;
                // The accessible name states the shown or hidden state of each option rather than
                // which one is chosen.
                AutomationProperties.SetName(choice, title + " " + options[o] + (on[o] ? "（表示中）" : "（非表示）"));
                row.Children.Add(choice);
            }
            panel.Children.Add(row);
            group.Children.Add(panel);
        }

        /// <summary>
        /// Only another window can count. If the foreground window is this app's own mini window,
        /// the result is false even when it covers the screen.
        /// </summary>
        static bool FullscreenInFront(IntPtr own)
        {
            // Returns true only when the foreground window is not own and IsFullscreen accepts it.
            IntPtr front = GetForegroundWindow();
            return front != own && IsFullscreen(front);
        }

        // デスクトップもタスクバーもそれ自身が画面を埋めているので、枠だけの判定では「全画面」
        // になってしまう。アプリが決めたクラス名と、そこに住むプロセスの名前で除く。中を確かめる
        // ので、似た名前で始めただけの別のプロセスは対象にならない。
        static bool IsShellWindow(IntPtr window, string kind)
        {
            // A class-name match returns at once, with no process lookup.
            if (Array.IndexOf(ShellClasses, kind) >= 0) return true;
            uint process;
            // Fills in the owning process id. The thread id return value is not used.
            GetWindowThreadProcessId(window, out process);
            try
            {
                // Compares the process name, which has no extension, with ShellProcesses and
                // disposes the Process object afterwards.
                using (Process owner = Process.GetProcessById((int)process))
                    return Array.IndexOf(ShellProcesses, owner.ProcessName) >= 0;
            }
            catch (Exception)
            {
                // If the lookup fails, for example because the process has exited or access is
                // denied, the window is not treated as shell, so it can still count as
                // full-screen.
                return false;
            }
        }

        internal static bool IsFullscreen(IntPtr front)
        {
            // No foreground window, or an invisible one, is never full-screen.
            if (front == IntPtr.Zero || !IsWindowVisible(front)) return false;
            // クローキングされている窓は見えていないので除く。
            int cloaked;
            // Queries the cloaked attribute as a 4-byte int. A nonzero return means the query
            // failed, and then the window is kept instead of being rejected.
            if (DwmGetWindowAttribute(front, 14 /* DWMWA_CLOAKED */, out cloaked, 4) == 0 && cloaked != 0)
                return false;

            // The buffer holds 64 characters, so a longer class name is cut off before the
            // ShellClasses check.
            StringBuilder text = new StringBuilder(64);
            GetClassName(front, text, text.Capacity);
            string kind = text.ToString();
            if (IsShellWindow(front, kind)) return false;

            // タスクバーがあるモニターで全画面になるのを基準にする。
            IntPtr bar = FindWindow("Shell_TrayWnd", null);
            // Nearest-monitor lookup means even an off-screen window maps to some monitor.
            IntPtr onScreen = MonitorFromWindow(front, 2 /* MONITOR_DEFAULTTONEAREST */);
            // If no taskbar is found, or the window is on a different monitor from the taskbar,
            // the answer is false. A full-screen window on a monitor without the taskbar does not
            // hide the strip.
            if (bar == IntPtr.Zero || onScreen != MonitorFromWindow(bar, 2 /* MONITOR_DEFAULTTONEAREST */))
                return false;
            ScreenRect frame;
            // Size must be set before GetMonitorInfo fills the struct.
            MonitorInfo area = new MonitorInfo { Size = Marshal.SizeOf(typeof(MonitorInfo)) };
            // If either rectangle cannot be read, the window is not treated as full-screen.
            if (!GetWindowRect(front, out frame) || !GetMonitorInfo(onScreen, ref area)) return false;
            // The frame is compared with the whole monitor rectangle, not the work area. With a
            // 0,0–1920,1080 monitor, a window whose bottom edge is at 1032 fails the test.
            return frame.Left <= area.Monitor.Left && frame.Top <= area.Monitor.Top
                && frame.Right >= area.Monitor.Right && frame.Bottom >= area.Monitor.Bottom;
        }

        /// <summary>
        /// Shows or hides the mini strip as a side effect and returns whether it is now meant to be
        /// visible. fullscreenSince holds the first moment a covering full-screen window was seen,
        /// and MinValue means none is covering.
        /// </summary>
        bool KeepMiniVisible()
        {
            bool coverFullScreen = !settings.KeepOnFullscreen && FullscreenInFront(
                new System.Windows.Interop.WindowInteropHelper(mini).Handle);
            // 出たり入ったりを止める。全画面になってから 700 ミリ秒たつまでは、表示中の帯を隠さない。
            if (!coverFullScreen) fullscreenSince = DateTime.MinValue;
            else if (fullscreenSince == DateTime.MinValue) fullscreenSince = DateTime.UtcNow;
            // Settled means the covering has lasted at least 700 ms since fullscreenSince.
            bool settled = fullscreenSince != DateTime.MinValue
                && DateTime.UtcNow - fullscreenSince >= TimeSpan.FromMilliseconds(700);
            // An already hidden strip stays hidden from the first detection. A visible one waits
            // out the delay. For example, with cover detected at t=0, calls at 300 ms return true
            // and keep the strip shown, and a call at 700 ms or later hides it.
            bool hide = coverFullScreen && (!mini.IsVisible || settled);
            if (hide)
            {
                if (mini.IsVisible)
                {
                    // Closes the popup first so it does not stay open without its strip.
                    if (miniPopup != null) miniPopup.IsOpen = false;
                    mini.Hide();
                }
                return false;
            }

            // Once the cover ends, fullscreenSince was already reset above, so the next cover
            // starts a new 700 ms wait.
            if (!mini.IsVisible) mini.Show();
            return true;
        }

        void OfferSetupGuide()
        {
            // The guide starts only when no settings file exists yet. Because EndGuide saves on
            // skip too, the guide does not come back on the next launch.
            if (File.Exists(AppSettings.PathIn(store.FolderPath))) return;
            StartGuide();
        }

        internal void StartGuide()
        {
            bool launching;
            // If reading AutoStart throws, it is treated as off, so the guide still opens.
            try { launching = AutoStart; }
            catch (Exception) { launching = false; }
            // Draft is a copy, so edits during the guide leave the live settings untouched until
            // EndGuide(true). CurrentAutoStart keeps the starting value so a change can be
            // detected later.
            guide = new GuideState
            {
                Draft = settings.Copy(),
                Left = miniOnLeft,
                AutoStart = launching,
                CurrentAutoStart = launching,
                Wake = Routine.Week(settings, Routine.Wake),
                Sleep = Routine.Week(settings, Routine.Sleep),
            };
            Draw();
        }

        /// <summary>
        /// apply=true commits the draft, apply=false keeps the current settings. Both paths clear
        /// guide and redraw, except an apply whose save fails.
        /// </summary>
        void EndGuide(bool apply)
        {
            GuideState state = guide;
            if (apply)
            {
                // Wake and sleep times are edited as separate week values and are written back
                // into the draft only when applying.
                Routine.SetWeek(state.Draft, Routine.Wake, state.Wake);
                Routine.SetWeek(state.Draft, Routine.Sleep, state.Sleep);
            }
            AppSettings chosen = apply ? state.Draft : settings;
            try
            {
                // Applying always saves. Skipping saves the unchanged settings only when no file
                // exists yet, so the first run still leaves a file behind.
                if (apply || !File.Exists(AppSettings.PathIn(store.FolderPath))) chosen.Save(store.FolderPath);
            }
            catch (Exception problem)
            {
                MessageBox.Show(this, "設定を保存できませんでした。\n" + problem.Message, "Welnelio",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                // When applying, a save failure returns with guide still set, so the draft
                // survives and the user can try again. A failure while skipping still closes the
                // guide.
                if (apply) return;
            }

            guide = null;
            if (apply)
            {
                // The live settings are replaced only after a successful save.
                settings = chosen;
                // Side and autostart change only if they differ from their starting values. An
                // autostart failure is reported, but the other settings stay applied.
                if (state.Left != miniOnLeft) ChooseMiniSide(state.Left);
                if (state.AutoStart != state.CurrentAutoStart)
                {
                    try { SetAutoStart(state.AutoStart); }
                    catch (Exception problem) { MessageBox.Show(this, "自動起動の設定を変更できませんでした。\n" + problem.Message, "Welnelio"); }
                }
            }

            // Resets the page and scroll, then applies the taskbar mode so the strip matches the
            // chosen mode before the normal view is drawn.
            page = 0;
            scroll = null;
            ApplyTaskbarMode();
            Draw();
        }

        /// <summary>
        /// Rebuilds the whole window from guide on every call. Steps 0 to 3 have their own pages,
        /// and every other value shows the summary, which is step 4 in practice.
        /// </summary>
        void DrawGuide()
        {
            GuideState state = guide;
            AppSettings draft = state.Draft;
            int step = state.Step;

            StackPanel body = new StackPanel { Width = 560, Margin = new Thickness(28, 36, 28, 28),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

            // 画面が低いときでも最後まで届くよう、縦にスクロールできるようにする。
            ScrollViewer pane = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Background = theme.Canvas };
            // Registers the shared scrollbar style for ScrollBar inside this pane only.
            pane.Resources.Add(typeof(ScrollBar), scrollbarStyle);
            Content = pane;
            Action redraw = Draw;

            // 進み具合の印。
            StackPanel dots = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 18) };
            // Marks progress with dots. At step 2, dots 0 and 1 are narrow accent, dot 2 is wide
            // accent, dots 3 and 4 use the line color, and the label reads "3 / 5".
            for (int i = 0; i < 5; i++)
                dots.Children.Add(new Border { Width = i == step ? 22 : 8, Height = 8, CornerRadius = new CornerRadius(4),
                    Margin = new Thickness(0, 0, 6, 0), Background = i <= step ? theme.Accent : theme.Line });
            TextBlock count = Label((step + 1) + " / " + 5, 12, theme.Muted);
            count.Margin = new Thickness(6, 0, 0, 0);
            dots.Children.Add(count);
            body.Children.Add(dots);

            switch (step)
            {
                case 0:
                    GuideWelcome(body);
                    break;

                case 1:
                    GuideHeading(body, "タスクバーの表示", "今日の予定と To Do を、タスクバーの上に小さく表示します。");
                    body.Children.Add(GuideStripPreview(draft.TaskbarMode, state.Left));

                    StackPanel place = new StackPanel();
                    SettingRow(place, "表示するとき", "「常に表示」にすると、Welnelio を開いている間も閉じている間も表示します。",
                        new[] { "最小化したとき", "常に表示", "表示しない" }, draft.TaskbarMode,
                        value => { draft.TaskbarMode = value; redraw(); });
                    SettingRow(place, "表示する位置", "タスクバーの左側か右側を選べます。",
                        new[] { "左側", "右側" }, state.Left ? 0 : 1, value => { state.Left = value == 0; redraw(); });
                    // The mapping is inverted: KeepOnFullscreen true selects index 1, "隠さない".
                    SettingRow(place, "全画面表示のとき", "動画、ゲーム、スライドショーなどを全画面で表示している間は隠します。",
                        new[] { "隠す", "隠さない" }, draft.KeepOnFullscreen ? 1 : 0,
                        value => { draft.KeepOnFullscreen = value == 1; redraw(); });
                    body.Children.Add(Card(place, new Thickness(0)));
                    break;

                // 終了と自動起動をまとめる。どちらも「閉じたあとも動かすか」の話なので、一つのカードに置くと順番が読める。
                case 2:
                    GuideHeading(body, "起動と終了", "Welnelio を閉じたときと、Windows を起動したときの動きを選びます。");

                    StackPanel startup = new StackPanel();
                    SettingRow(startup, "閉じるボタン（×）", "通知領域に残すと、画面を閉じている間も Google 連携の同期とタスクバーの表示が続きます。",
                        new[] { "通知領域に残す", "終了する" }, draft.QuitOnClose ? 1 : 0,
                        value => { draft.QuitOnClose = value == 1; redraw(); });
                    // The autostart choice stays in GuideState and is applied only in EndGuide,
                    // when it differs from CurrentAutoStart.
                    SettingRow(startup, "Windows の起動時", "自動で起動すると、画面は開かずに通知領域だけで動きます。",
                        new[] { "自動で起動する", "起動しない" }, state.AutoStart ? 0 : 1,
                        value => { state.AutoStart = value == 0; redraw(); });
                    body.Children.Add(Card(startup, new Thickness(0)));
                    break;

                case 3:
                    GuideHeading(body, "起きる・寝る時刻", "毎日何時に起きて何時に寝るかを、曜日ごとに設定できます。"
                        + "スケジュールに「起きる」「寝る」の印と、寝ている時間の色で表示します（予定とは別です）。"
                        + "設定しないときは「なし」のまま次へ進んでください。あとから「設定」やスケジュールで変えられます。");
                    StackPanel routines = new StackPanel { Margin = new Thickness(16, 12, 16, NowMarkSize) };
                    // state.Wake and state.Sleep are handed to the editor with an empty callback.
                    // Whatever they hold at EndGuide(true) is written into the draft.
                    RoutineEditor(routines, state.Wake, state.Sleep, () => { });
                    body.Children.Add(Card(routines, new Thickness(0)));
                    break;

                default:
                    GuideHeading(body, "準備ができました", "次の設定で始めます。あとから左の「設定」でいつでも変えられます。");
                    StackPanel summary = new StackPanel { Margin = new Thickness(16, NowMarkSize, 16, NowMarkSize) };
                    // Indexes the mode names by TaskbarMode, so the mode must be 0, 1 or 2. The
                    // side is added only when the strip is shown, for example "常に表示・左側".
                    GuideSummary(summary, "タスクバーの表示", new[] { "最小化したとき", "常に表示", "表示しない" }[draft.TaskbarMode]
                        + (draft.TaskbarMode == AppSettings.TaskbarNever ? "" : "・" + (state.Left ? "左側" : "右側")));
                    GuideSummary(summary, "全画面表示のとき", draft.KeepOnFullscreen ? "隠さない" : "隠す");
                    GuideSummary(summary, "閉じるボタン（×）", draft.QuitOnClose ? "終了する" : "通知領域に残す");
                    GuideSummary(summary, "Windows の起動時", state.AutoStart ? "自動で起動する" : "起動しない");
                    GuideSummary(summary, "起きる時刻", Routine.Summary(state.Wake));
                    GuideSummary(summary, "寝る時刻", Routine.Summary(state.Sleep));
                    body.Children.Add(Card(summary, new Thickness(0, 0, 0, 14)));
                    TextBlock note = Label("ほかの PC と予定や To Do を共有したいときは、左の「Google 連携」から設定できます（任意）。", 13, theme.Muted);
                    note.TextWrapping = TextWrapping.Wrap;
                    body.Children.Add(note);
                    break;
            }

            DockPanel footer = new DockPanel { Margin = new Thickness(0, 22, 0, 0), LastChildFill = false };
            // Skip appears on steps 0 to 3. The last step offers only back and start.
            if (step < 4)
            {
                Button skip = Button("スキップ", () => EndGuide(false));
                skip.ToolTip = "今の設定のまま始めます";
                footer.Children.Add(skip);
            }
            // step is captured at draw time. On step 4 the button commits, and otherwise it
            // advances and redraws.
            Button next = Button(step == 0 ? "設定を始める" : step == 4 ? "始める" : "次へ",
                () => { if (step == 4) EndGuide(true); else { state.Step++; redraw(); } }, primary: true);
            next.MinWidth = 96;
            // With LastChildFill off, next is docked right first, so it sits rightmost and back
            // lands to its left.
            DockPanel.SetDock(next, Dock.Right);
            footer.Children.Add(next);
            if (step > 0)
            {
                Button back = Button("戻る", () => { state.Step--; redraw(); }, card: true);
                back.Margin = new Thickness(0, 0, 8, 0);
                back.MinWidth = 76;
                DockPanel.SetDock(back, Dock.Right);
                footer.Children.Add(back);
            }
            body.Children.Add(footer);

            // Focus waits until input priority, after the new content exists. It is given only
            // while the window is active, so focus is not taken while another window is active.
            Dispatcher.BeginInvoke((Action)(() => { if (IsActive) next.Focus(); }), DispatcherPriority.Input);
        }

        /// <summary>
        /// Draws the welcome page: a header with the brand mark and titles, a card of feature rows,
        /// each with an icon, a name and a short description, and a lead text.
        /// </summary>
        void GuideWelcome(Panel body)
        {
            DockPanel header = new DockPanel { Margin = new Thickness(0, 0, 0, 16) };
            Border mark = BrandMark(48, 24);
            mark.Margin = new Thickness(0, 0, 14, 0);
            header.Children.Add(mark);
            StackPanel titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            titles.Children.Add(Label("Welnelio へようこそ", 26, theme.Ink, FontWeights.SemiBold));
            titles.Children.Add(Label("予定と To Do を、ひとつの画面で。", 14, theme.Muted));
            header.Children.Add(titles);
            body.Children.Add(header);

            StackPanel features = new StackPanel { Margin = new Thickness(16, NowMarkSize, 16, NowMarkSize) };
            string[][] summary = {
                new[] { "\uE80F", "今日", "今日の予定、未完了の To Do、期限切れをまとめて確認" },
                new[] { "\uE823", "スケジュール", "1日を時間ごとに組み立てる" },
                new[] { "\uE787", "カレンダー", "月の予定と To Do の期限を一覧" },
                new[] { "\uE7C4", "タスクバー", "今日の予定をタスクバーの上に小さく表示" },
            };
            foreach (string[] item in summary)
            {
                DockPanel row = new DockPanel { Margin = new Thickness(0, 6, 0, 6) };
                TextBlock icon = Glyph(item[0], theme.Accent, 16);
                icon.Width = 26;
                icon.Margin = new Thickness(0, 0, NowMarkSize, 0);
                row.Children.Add(icon);
                TextBlock name = Label(item[1], 14, theme.Ink, FontWeights.SemiBold);
                name.Width = 96;
                row.Children.Add(name);
                TextBlock caption = Label(item[2], 13, theme.Muted);
                caption.TextWrapping = TextWrapping.Wrap;
                row.Children.Add(caption);
                features.Children.Add(row);
            }
            body.Children.Add(Card(features, new Thickness(0, 0, 0, 14)));
            TextBlock lead = Label("最初に、この PC での動作をいくつか選びます。1 分ほどで終わります。"
                + "あとから「設定」でいつでも変えられます。", 13, theme.Muted);
            lead.TextWrapping = TextWrapping.Wrap;
            body.Children.Add(lead);
        }

        /// <summary>
        /// Adds a large title and a wrapped description with space below, used at the top of steps
        /// 1 to 4.
        /// </summary>
        void GuideHeading(Panel body, string title, string description)
        {
            body.Children.Add(Label(title, 24, theme.Ink, FontWeights.SemiBold));
            TextBlock caption = Label(description, 13, theme.Muted);
            caption.TextWrapping = TextWrapping.Wrap;
            caption.Margin = new Thickness(0, 4, 0, 14);
            body.Children.Add(caption);
        }

        /// <summary>
        /// One summary line, with a fixed 150-wide muted label so the values line up in a column.
        /// </summary>
        void GuideSummary(Panel rows, string name, string value)
        {
            DockPanel row = new DockPanel { Margin = new Thickness(0, 5, 0, 5) };
            TextBlock label = Label(name, 13, theme.Muted);
            label.Width = 150;
            row.Children.Add(label);
            row.Children.Add(Label(value, 13, theme.Ink, FontWeights.SemiBold));
            rows.Children.Add(row);
        }

        // タスクバーに帯が出る様子を示す見本。
        FrameworkElement GuideStripPreview(int mode, bool left)
        {
            // Mimics a taskbar with three columns: app squares in the auto-width middle, a clock
            // in the right column, and the band in the left or right column. The band is left out
            // for TaskbarNever.
            TaskbarColors colors = TaskbarColors.Current(theme);
            Grid bar = new Grid { Height = 40 };
            // High contrast uses the system window brush. Otherwise the fill follows the taskbar's
            // dark or light colors.
            Border strip = new Border { CornerRadius = new CornerRadius(8), BorderBrush = theme.Line, BorderThickness = new Thickness(1),
                Background = theme.HighContrast ? System.Windows.SystemColors.WindowBrush
                    : Theme.Paint(colors.Dark ? "#1C1C1C" : "#EEF0F4") };
            // The rounded background spans all three columns behind the other parts.
            Grid.SetColumnSpan(strip, 3);
            bar.Children.Add(strip);
            bar.ColumnDefinitions.Add(new ColumnDefinition());
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            bar.ColumnDefinitions.Add(new ColumnDefinition());

            // タスクバーに並ぶアプリを模した四角。
            StackPanel apps = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 8, 0) };
            for (int i = 0; i < 4; i++)
                apps.Children.Add(new Border { Width = 18, Height = 18, CornerRadius = new CornerRadius(4),
                    Margin = new Thickness(4, 0, 4, 0), Background = i == 0 ? theme.Accent : colors.Muted, Opacity = i == 0 ? 1 : 0.45 });
            Grid.SetColumn(apps, 1);
            bar.Children.Add(apps);

            TextBlock clock = Label("10:40", 11, colors.Ink);
            clock.HorizontalAlignment = HorizontalAlignment.Right;
            clock.Margin = new Thickness(0, 0, 12, 0);
            Grid.SetColumn(clock, 2);
            bar.Children.Add(clock);

            if (mode != AppSettings.TaskbarNever)
            {
                StackPanel band = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = left ? HorizontalAlignment.Left : HorizontalAlignment.Right,
                    Margin = left ? new Thickness(12, 0, 0, 0) : new Thickness(0, 0, 50, 0) };
                Grid.SetColumn(band, left ? 0 : 2);
                Border swatch = BrandMark(18, 10);
                swatch.Margin = new Thickness(0, 0, 6, 0);
                band.Children.Add(swatch);
                TextBlock today = Label("今日", 11, colors.Accent, FontWeights.SemiBold);
                today.Margin = new Thickness(0, 0, 6, 0);
                band.Children.Add(today);
                band.Children.Add(Label("10:00　打ち合わせ", 11, colors.Ink));
                bar.Children.Add(band);
            }

            // 選んだ表示のしかたの説明。
            TextBlock note = Label(mode == AppSettings.TaskbarNever ? "タスクバーには表示しません。" : mode == AppSettings.TaskbarAlways ? "いつも表示します。"
                : "Welnelio を最小化している間だけ表示します。", 12, theme.Muted);
            note.Margin = new Thickness(2, 6, 0, 14);
            return new StackPanel { Children = { bar, note } };
        }

        /// <summary>
        /// Five entries dated today, four timed events and one to-do. ColorPicture uses only the
        /// first three.
        /// </summary>
        Entry[] SampleEntries()
        {
            DateTime today = DateTime.Today;
            return new[] {
                new Entry { Title = "数学の宿題", IsEvent = true, Date = today, Time = "17:00", EndTime = "18:00", Color = "green" },
                new Entry { Title = "パソコンのバックアップ", IsEvent = true, Date = today, Time = "19:00", EndTime = "19:30", Color = "teal" },
                new Entry { Title = "ゲームのイベント周回", IsEvent = true, Date = today, Time = "21:00", EndTime = "22:00", Color = "purple" },
                new Entry { Title = "友達とランチ", IsEvent = true, Date = today, Time = "12:00", EndTime = "13:00", Color = "orange" },
                new Entry { Title = "歯医者の予約", IsEvent = false, Date = today, Color = "red" },
            };
        }

        /// <summary>
        /// Each entry gets a badge, a title and a detail line. Events show the time range plus the
        /// repeat note, to-dos show "To Do", and an icon name is added when EntryIcons finds one.
        /// </summary>
        FrameworkElement SampleRows(string caption, Entry[] items)
        {
            StackPanel list = new StackPanel { Margin = new Thickness(14, NowMarkSize, 14, NowMarkSize) };
            foreach (Entry entry in items)
            {
                DockPanel line = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
                Border mark = IconBadge(entry, 30, 15);
                mark.Margin = new Thickness(0, 0, NowMarkSize, 0);
                line.Children.Add(mark);
                StackPanel text = new StackPanel();
                text.Children.Add(Label(entry.Title, 13, theme.Ink, FontWeights.SemiBold));
                EntryIcon glyph = EntryIcons.For(entry);
                text.Children.Add(Label((entry.IsEvent ? TimeRange(entry) + RepeatNote(entry) : "To Do")
                    + (glyph == null ? "" : "・アイコン：" + glyph.Name), 11, theme.Muted));
                line.Children.Add(text);
                list.Children.Add(line);
            }
            StackPanel wrap = new StackPanel();
            wrap.Children.Add(Card(list, new Thickness(0)));
            TextBlock legend = Label(caption, 12, theme.Muted);
            legend.Margin = new Thickness(2, 6, 0, 0);
            wrap.Children.Add(legend);
            return wrap;
        }

        /// <summary>
        /// Shows one swatch and its name for each hue in Palette.Hues, followed by sample rows in
        /// several colors.
        /// </summary>
        FrameworkElement ColorPicture()
        {
            StackPanel stack = new StackPanel();
            WrapPanel palette = new WrapPanel { Margin = new Thickness(0, 0, 0, 12) };
            foreach (Hue hue in Palette.Hues)
            {
                StackPanel item = new StackPanel { Margin = new Thickness(0, 0, NowMarkSize, 6), Width = 44 };
                FrameworkElement dot = Swatch(hue.Key, 26);
                dot.HorizontalAlignment = HorizontalAlignment.Center;
                item.Children.Add(dot);
                TextBlock name = Label(hue.Name, 11, theme.Muted);
                name.HorizontalAlignment = HorizontalAlignment.Center;
                item.Children.Add(name);
                palette.Children.Add(item);
            }
            stack.Children.Add(palette);
            // Take(3) keeps the first three sample events.
            stack.Children.Add(SampleRows("色をつけた予定の例", SampleEntries().Take(3).ToArray()));
            return stack;
        }
    }
