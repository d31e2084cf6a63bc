/*
 * Builds two parts of the main window's content panel: today's schedule card and the settings
 * page. AddTodaySchedule turns today's events into time blocks and picks the current and next
 * block against the clock. It then draws a timeline bar whose boxes are placed only once the bar's
 * real width is known. DrawSettings adds one group after another, and every choice goes through
 * ChangeSettings, which saves an edited copy and only then replaces the live settings and redraws.
 * ApplyTaskbarMode then opens or closes the small taskbar window to match the new mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

// Welnelio ─ 予定とメモの帳
    // 予定とメモの帳。
    sealed partial class Welnelio : Window
    {
        // ----- 今日の予定表 -----
        void AddTodaySchedule(DateTime today)
        {
            // Events flagged NotInSchedule are dropped before placement; each block's Start and
            // End are minutes of the day, compared below against the current minute.
            var blocks = PlaceBlocks(EventsOn(today).Where(e => !e.NotInSchedule));

            // 見出しとスケジュールを見る導線
            var head = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            var open = Button("スケジュールを開く", () => ShowSchedule(today), false, false, false);
            // The button is docked right and added before the heading label, so the label, as the
            // last child, fills the space left of it.
            DockPanel.SetDock(open, Dock.Right);
            head.Children.Add(open);
            head.Children.Add(Label("今日のスケジュール", 18, theme.Ink, FontWeights.SemiBold));
            content.Children.Add(head);

            var body = new StackPanel { Margin = new Thickness(15, 13, 15, 13) };
            content.Children.Add(Card(body, new Thickness(0, 0, 0, 20)));

            // RoutineText returns null when there is no wake or sleep text to show, and the line
            // is then left out.
            string routine = RoutineText(today);
            if (routine != null)
            {
                var routineLine = Label(routine, 12, theme.Muted);   // 起きる時刻・寝る時刻
                routineLine.Margin = new Thickness(0, 0, 0, 8);
                body.Children.Add(routineLine);
            }

            // Returning early here also matters below, because blocks.Min and blocks.Max throw on
            // an empty sequence.
            if (blocks.Count == 0)
            {
                body.Children.Add(Label("時間の決まった予定はありません。", 13, theme.Muted));
                var hint = Label("スケジュールで、時間ごとに予定を入れられます。", 12, theme.Muted);
                hint.Margin = new Thickness(0, 3, 0, 0);
                body.Children.Add(hint);
                return;
            }

            var now = DateTime.Now;
            // For example, 14:35 gives 14 * 60 + 35 = 875.
            int minute = now.Hour * 60 + now.Minute;   // 今の時刻

            // End is exclusive: a block from 840 to 875 is no longer current at minute 875. If
            // blocks overlap, the one that ends first is taken.
            var current = blocks.Where(b => b.Start <= minute && minute < b.End)
                                .OrderBy(b => b.End).FirstOrDefault();   // 重なっていたら先に終わる予定
            // A block that starts exactly now counts as current, not next, because this test is
            // strictly greater.
            var next = blocks.Where(b => b.Start > minute)
                                .OrderBy(b => b.Start).FirstOrDefault();

            // When the block is Open, no remaining time is shown. Otherwise, a block ending at 900
            // at minute 875 shows Duration(25).
            if (current != null)
                body.Children.Add(StatusLine("いま", TimeRange(current.Entry) + "　" + current.Entry.Title,
                    current.Open ? null : "あと " + Duration(current.End - minute)));
            if (next != null)
                body.Children.Add(StatusLine("次", TimeRange(next.Entry) + "　" + next.Entry.Title,
                    Duration(next.Start - minute) + "後"));
            // Neither block exists only when every block has already reached its End.
            if (current == null && next == null)
                body.Children.Add(Label("今日の時間の決まった予定は、すべて終わりました。", 13, theme.Muted));

            // ---- 時間帯の帯 ----
            int startHour = Math.Min(8, blocks.Min(b => b.Start) / 60);
            // The bar always covers at least 8:00 to 20:00 and widens to fit every block. The
            // start hour rounds down and the end hour rounds up: blocks from 6:30 (390) to 21:10
            // (1270) give startHour = min(8, 6) = 6 and endHour = max(20, 1329 / 60 = 22) = 22.
            int endHour = Math.Max(20, (blocks.Max(b => b.End) + 59) / 60);
            // Kept as a double so the position maths in the size handler is floating-point; with
            // an int, (Start - offset) / span would drop to 0.
            double span = (endHour - startHour) * 60;

            var bar = new Canvas { Height = 18, Background = theme.Hover,
                                    Margin = new Thickness(0, 12, 0, 4), ClipToBounds = true };

            var marks = new List<KeyValuePair<FrameworkElement, Block>>();
            foreach (Block b in blocks)
            {
                // A block that has already ended is drawn in the muted colour at 45% opacity. This
                // is the same test the summary uses to count finished blocks.
                var box = new Border
                {
                    Height = 18, CornerRadius = new CornerRadius(3),
                    Background = b.End <= minute ? theme.Muted : theme.EntryInk(b.Entry.Color),
                    Opacity = b.End <= minute ? 0.45 : 1,
                    ToolTip = TimeRange(b.Entry) + " " + b.Entry.Title
                };
                bar.Children.Add(box);
                // Each box is paired with its block so the size handler can place it later; no
                // position is known yet.
                marks.Add(new KeyValuePair<FrameworkElement, Block>(box, b));
            }

            // ---- 今の時刻の線（時間内のときだけ）----
            Border line = null;
            // The now-line is drawn only when the current minute lies within the bar's hour range,
            // both ends included.
            if (minute >= startHour * 60 && minute <= endHour * 60)
            {
                line = new Border { Width = 2, Height = 18, Background = theme.Warning };
                bar.Children.Add(line);
            }

            // ---- 幅が決まってから、位置と長さを決める ----
            bar.SizeChanged += (sender, args) =>
            {
                // Canvas children are not laid out by width, so every position is recomputed from
                // the bar's actual width each time it changes.
                double width = bar.ActualWidth;
                foreach (var pair in marks)
                {
                    // With startHour 6, span 960 and width 480, a block starting at 9:00 gets (540
                    // - 360) / 960 * 480 = 90, drawn from 91. Its width is reduced by 2 to leave a
                    // 1px gap on each side, but never below 3 so short blocks stay visible.
                    double left = (pair.Value.Start - startHour * 60) / span * width;
                    Canvas.SetLeft(pair.Key, left + 1);
                    pair.Key.Width = Math.Max(3, (pair.Value.End - pair.Value.Start) / span * width - 2);
                }
                // The 2px line is moved left by 1 to centre it on the current minute. The minute
                // was captured when the card was drawn, so the line moves only on a redraw.
                if (line != null)
                    Canvas.SetLeft(line, (minute - startHour * 60) / span * width - 1);
            };

            // The outer border with ClipToBounds applies the rounded corners to the bar and its
            // boxes.
            var wrap = new Border { CornerRadius = new CornerRadius(4), ClipToBounds = true, Child = bar };
            body.Children.Add(wrap);

            // 目盛り：時刻
            var scale = new Grid();
            // Start, middle (integer midpoint) and end hours. All three labels share one Grid cell
            // and are told apart only by alignment. They never coincide, because the bar spans at
            // least 12 hours: 6 and 22 give a middle of 14.
            int[] marksAt = { startHour, (startHour + endHour) / 2, endHour };
            foreach (int mark in marksAt)
            {
                var label = Label(Clock(mark * 60), 11, theme.Muted);
                label.HorizontalAlignment = mark == startHour ? HorizontalAlignment.Left
                        : mark == endHour ? HorizontalAlignment.Right : HorizontalAlignment.Center;
                scale.Children.Add(label);
            }
            body.Children.Add(scale);

            // Counts the same ended blocks that were drawn muted above.
            int done = blocks.Count(b => b.End <= minute);
            var summary = Label("時間の決まった予定 " + blocks.Count + " 件のうち " + done + " 件が終了", 12, theme.Muted);
            summary.Margin = new Thickness(0, 6, 0, 0);
            body.Children.Add(summary);
        }

        // 今の予定・次の予定 1 行（「いま」などの印と、右に補足）
        UIElement StatusLine(string caption, string text, string note)
        {
            // The chip docks left by default and the note docks right. Both are added before the
            // title, so the title fills the middle and is trimmed with an ellipsis when space runs
            // out.
            var line = new DockPanel { Margin = new Thickness(0, 0, 0, 5) };

            var chip = new Border
            {
                Background = theme.Tint, BorderBrush = theme.Accent, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(5), Padding = new Thickness(7, 1, 7, 2),
                Margin = new Thickness(0, 0, NowMarkSize, 0), MinWidth = 40,
                VerticalAlignment = VerticalAlignment.Center,
                Child = Label(caption, 12, theme.Accent, FontWeights.SemiBold)
            };
            ((TextBlock)chip.Child).HorizontalAlignment = HorizontalAlignment.Center;
            line.Children.Add(chip);

            // A null note, as for an Open current block, leaves the right side empty.
            if (note != null)
            {
                var rest = Label(note, 12, theme.Muted);
                rest.Margin = new Thickness(8, 0, 0, 0);
                DockPanel.SetDock(rest, Dock.Right);
                line.Children.Add(rest);
            }

            var title = Label(text, 14, theme.Ink, FontWeights.SemiBold);
            title.TextTrimming = TextTrimming.CharacterEllipsis;
            line.Children.Add(title);

            return line;
        }

        // ----- 設定 -----

        // この PC だけの設定を変えて、すぐ保存する。テーマカラーを変えたときは全体を作り直す。
        void ChangeSettings(Action<AppSettings> change)
        {
            // The change is applied to a copy, so a failed save leaves the live settings
            // untouched.
            AppSettings next = settings.Copy();
            change(next);
            try
            {
                next.Save(store.FolderPath);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "設定を保存できませんでした。\n" + ex.Message, "Welnelio", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // Compared before settings is replaced, since the old value is lost afterwards.
            bool colorChanged = settings.ThemeColor != next.ThemeColor;
            settings = next;
            // The strip timer interval is set again after the new settings are in place, so a
            // changed switch interval takes effect at once.
            if (stripTimer != null) stripTimer.Interval = TimeSpan.FromSeconds(StripSeconds);
            ApplyTaskbarMode();

            // A theme colour change rebuilds everything through RefreshTheme. Otherwise the small
            // window, if open, is redrawn and repositioned, and then the main view is drawn.
            if (colorChanged) RefreshTheme();
            else { if (mini != null) { DrawMini(); PositionMini(); } Draw(); }
        }

        // タスクバーに出す設定が変わったとき、画面の出し方を合わせ直す。
        void ApplyTaskbarMode()
        {
            if (hiddenInTray == null) return;   // 通知領域に片づけていないときは、次に片づけるときに合わせる
            // In Always mode the small window is opened if it is missing. In other modes it stays
            // open only while the main window is visible and minimized, and Never closes it at
            // once.
            if (settings.TaskbarMode == AppSettings.TaskbarAlways) { if (mini == null) ShowMini(); }
            else if (mini != null && (settings.TaskbarMode == AppSettings.TaskbarNever || !IsVisible || WindowState != WindowState.Minimized))
                mini.Close();
        }

        /// <summary>
        /// Each SettingsGroup call adds its heading and card to the content panel, so groups appear
        /// in the order they are made here.
        /// </summary>
        void DrawSettings()
        {
            var title = new StackPanel { Margin = new Thickness(0, 0, 0, 23) };
            title.Children.Add(Label("設定", 32, theme.Ink, FontWeights.SemiBold));
            var lead = Label("この PC での Welnelio の動作を設定します。設定は Google 連携では同期されません。", 14, theme.Muted);
            lead.TextWrapping = TextWrapping.Wrap;
            lead.Margin = new Thickness(0, 5, 0, 0);
            title.Children.Add(lead);
            content.Children.Add(title);

            // ---------- 見た目 ----------
            StackPanel appearance = SettingsGroup("見た目");
            var colorPane = new StackPanel { Margin = new Thickness(16, 12, 16, NowMarkSize) };
            colorPane.Children.Add(Label("テーマカラー", 14, theme.Ink, FontWeights.SemiBold));
            var colorHint = Label("ボタン、選んでいる項目、予定の色などに使う色です。色をつけていない予定もこの色になります。いまの色：" + theme.Hue.Name, 12, theme.Muted);
            colorHint.TextWrapping = TextWrapping.Wrap;
            colorHint.Margin = new Thickness(0, 2, 0, 9);
            colorPane.Children.Add(colorHint);
            // Choosing the palette's default key stores null rather than the key itself.
            ColorChoices(colorPane, "テーマカラー", theme.Hue.Key, false,
                value => ChangeSettings(s => s.ThemeColor = value == Palette.DefaultKey ? null : value),
                new Thickness(-1, 0, 0, 0));
            appearance.Children.Add(colorPane);

            // ---------- 起きる・寝る時刻 ----------
            StackPanel routineGroup = SettingsGroup("起きる・寝る時刻");
            var routinePane = new StackPanel { Margin = new Thickness(16, 12, 16, NowMarkSize) };
            var routineHint = Label("毎日何時に起きて何時に寝るかを、曜日ごとに設定します。スケジュールに「起きる」「寝る」の印と、寝ている時間の色で表示します（予定とは別です）。スケジュールの印を押すと、1 日だけ変えることもできます。", 12, theme.Muted);
            routineHint.TextWrapping = TextWrapping.Wrap;
            routineHint.Margin = new Thickness(0, 0, 0, NowMarkSize);
            routinePane.Children.Add(routineHint);
            // Both weekly arrays are written back together on every edit, so changing one day
            // saves the whole week for both wake and sleep.
            string[] wake = Routine.Week(settings, Routine.Wake);
            string[] sleep = Routine.Week(settings, Routine.Sleep);
            RoutineEditor(routinePane, wake, sleep,
                delegate
                {
                    ChangeSettings(s => { Routine.SetWeek(s, Routine.Wake, wake); Routine.SetWeek(s, Routine.Sleep, sleep); });
                });
            routineGroup.Children.Add(routinePane);

            // ---------- タスクバーの表示 ----------
            StackPanel taskbar = SettingsGroup("タスクバーの表示");
            // The option index is stored directly as TaskbarMode, so the order of the labels must
            // match the stored values.
            SettingRow(taskbar, "表示するとき", "今日の予定と To Do を、タスクバーの上に小さく表示します。",
                new[] { "最小化したとき", "常に表示", "表示しない" }, settings.TaskbarMode,
                value => ChangeSettings(s => s.TaskbarMode = value));
            // Index 1, "do not hide", corresponds to KeepOnFullscreen being true.
            SettingRow(taskbar, "全画面表示のとき", "動画、ゲーム、スライドショーなどを全画面で表示している間は、タスクバーの表示を隠します。",
                new[] { "隠す", "隠さない" }, settings.KeepOnFullscreen ? 1 : 0,
                value => ChangeSettings(s => s.KeepOnFullscreen = value == 1));
            // The side is stored through ChooseMiniSide and not ChangeSettings, so the page is
            // redrawn here directly.
            SettingRow(taskbar, "表示する位置", "タスクバーの左側か右側を選べます。",
                new[] { "左側", "右側" }, miniOnLeft ? 0 : 1,
                value => { ChooseMiniSide(value == 0); Draw(); });
            // StripWidth 0 means "full free width" and is shown as the last option; stored values
            // 1 to 3 map to indexes 0 to 2. For example, stored 2 shows "広め", and picking index 3
            // stores 0.
            int widthPick = settings.StripWidth == 0 ? 3 : settings.StripWidth - 1;
            SettingRow(taskbar, "表示の広さ",
                "タスクバーのアイコンや通知領域と重ならない範囲で、文字の長さに合わせて広がります。ここで選んだ広さより広くはなりません。空きが少ないときは、表示する位置を反対側にすると広く使えることがあります。",
                new[] { "標準", "広め", "とても広く", "空いている幅いっぱい" }, widthPick,
                value => ChangeSettings(s => s.StripWidth = value == 3 ? 0 : value + 1));
            // Flags named No... are shown ticked when false, and each click simply flips the
            // stored flag.
            ToggleRow(taskbar, "表示する内容",
                "選んだものをタスクバーに表示します。クリックで開く今日の一覧には、すべて表示されます。「色の印」は、それぞれの予定や To Do の色です。",
                new[] { "ロゴ", "「今日」", "日付", "件数", "時計", "色の印" },
                new[] { !settings.StripNoMark, !settings.StripNoToday, settings.StripDate, settings.StripCount, settings.StripClock, settings.StripColorMark },
                index => ChangeSettings(s =>
                {
                    // Index 5, the colour mark, is handled by the final else.
                    if (index == 0) s.StripNoMark = !s.StripNoMark;
                    else if (index == 1) s.StripNoToday = !s.StripNoToday;
                    else if (index == 2) s.StripDate = !s.StripDate;
                    else if (index == 3) s.StripCount = !s.StripCount;
                    else if (index == 4) s.StripClock = !s.StripClock;
                    else s.StripColorMark = !s.StripColorMark;
                }));
            SettingRow(taskbar, "予定のアイコン", "予定や To Do の名前の前に、それぞれのアイコン（勉強、ゲーム、食事など）を表示します。",
                new[] { "表示しない", "表示する" }, settings.StripIcon ? 1 : 0,
                value => ChangeSettings(s => s.StripIcon = value == 1));
            SettingRow(taskbar, "表示する予定", "「今の予定だけ」にすると、いま行っている予定だけを表示し、そのあとの予定は表示しません。終日の予定は、表示するときはいつも表示します。",
                new[] { "今日の予定すべて", "今の予定と次の予定", "今の予定だけ" }, settings.StripRange,
                value => ChangeSettings(s => s.StripRange = value));
            SettingRow(taskbar, "同時に複数の予定があるとき", "時間が重なっている予定が、いま 2 つ以上あるときの表示です。",
                new[] { "すべて表示", "あとから始まった予定だけ", "先に始まった予定だけ", "1 行にまとめる" }, settings.StripOverlap,
                value => ChangeSettings(s => s.StripOverlap = value));
            ToggleRow(taskbar, "予定と To Do", "「残り時間」は、始まるまでの時間と、いまの予定が終わるまでの時間です。「メモ」はメモの 1 行目です。予定と To Do のどちらかは表示されます。",
                new[] { "予定", "予定の時刻", "残り時間", "終わった予定", "明日の予定", "To Do", "To Do の重要度", "終日の予定", "メモ" },
                new[] { !settings.StripNoEvents, !settings.StripNoTimes, settings.StripCountdown, !settings.StripNoPast, settings.StripTomorrow, !settings.StripNoTodos, !settings.StripNoPriority, !settings.StripNoAllDay, settings.StripNotes },
                index => ChangeSettings(s =>
                {
                    // Index 6, the To Do priority, falls through to the final else, so the checks
                    // skip from 5 to 7.
                    if (index == 0) s.StripNoEvents = !s.StripNoEvents;
                    else if (index == 1) s.StripNoTimes = !s.StripNoTimes;
                    else if (index == 2) s.StripCountdown = !s.StripCountdown;
                    else if (index == 3) s.StripNoPast = !s.StripNoPast;
                    else if (index == 4) s.StripTomorrow = !s.StripTomorrow;
                    else if (index == 5) s.StripNoTodos = !s.StripNoTodos;
                    else if (index == 7) s.StripNoAllDay = !s.StripNoAllDay;
                    else if (index == 8) s.StripNotes = !s.StripNotes;
                    else s.StripNoPriority = !s.StripNoPriority;
                    // 予定と To Do の両方を消せない（それをするとタスクバーに出るものがなくなる）
                    if (s.StripNoEvents && s.StripNoTodos)
                    {
                        // If both would be hidden, the other one is turned back on: hiding events
                        // while To Dos are off re-enables To Dos, and hiding To Dos re-enables
                        // events.
                        if (index == 0) s.StripNoTodos = false; else s.StripNoEvents = false;
                    }
                }));
            SettingRow(taskbar, "予定や To Do が複数あるとき",
                "1 件ずつ切り替える（間隔は下の「切り替える間隔」で選べます）か、広さに入るだけ並べて表示するかを選べます。時間が重なった予定の扱いは「同時に複数の予定があるとき」で選べます。",
                new[] { "1 件ずつ切り替える", "入るだけ並べる" }, settings.StripSideBySide ? 1 : 0,
                value => ChangeSettings(s => s.StripSideBySide = value == 1));
            SettingRow(taskbar, "切り替える間隔", "1 件ずつ切り替えるときに、次の予定や To Do に変わるまでの時間です。",
                new[] { "3 秒", "5 秒", "10 秒", "20 秒" }, settings.StripInterval == 1 ? 0 : settings.StripInterval == 0 ? 1 : settings.StripInterval,
                value => ChangeSettings(s => s.StripInterval = value == 0 ? 1 : value == 1 ? 0 : value));    // 内部では 1 が「3 秒」、0 が「5 秒」
            SettingRow(taskbar, "文字の大きさ", "タスクバーに表示する予定や To Do の文字の大きさです。",
                new[] { "小さめ", "標準", "大きめ" }, settings.StripFontSize == 1 ? 0 : settings.StripFontSize == 0 ? 1 : 2,
                value => ChangeSettings(s => s.StripFontSize = value == 0 ? 1 : value == 1 ? 0 : 2)); // 内部では 1 が「小さめ」、0 が「標準」、2 が「大きめ」
            SettingRow(taskbar, "文字の太さ", "太字にすると、タスクバーの上で読みやすくなります。",
                new[] { "標準", "太字" }, settings.StripBold ? 1 : 0,
                value => ChangeSettings(s => s.StripBold = value == 1));

            // ---------- 起動と終了 ----------
            StackPanel startup = SettingsGroup("起動と終了");
            SettingRow(startup, "閉じるボタン（×）", "通知領域に残すと、画面を閉じている間も Google 連携の同期とタスクバーの表示が続きます。",
                new[] { "通知領域に残す", "終了する" }, settings.QuitOnClose ? 1 : 0,
                value => ChangeSettings(s => s.QuitOnClose = value == 1));
            // A failure reading the auto-start state is treated as off, so the page still renders.
            bool autoStarts;
            try { autoStarts = AutoStart; }
            catch (Exception) { autoStarts = false; }
            SettingRow(startup, "Windows の起動時", "自動で起動すると、画面は開かずに通知領域だけで動きます。",
                new[] { "自動で起動する", "起動しない" }, autoStarts ? 0 : 1,
                value =>
                {
                    // Draw runs even after a failure, so the row shows the auto-start state as it
                    // really is.
                    try { SetAutoStart(value == 0); }
                    catch (Exception ex) { MessageBox.Show(this, "自動起動の設定を変更できませんでした。\n" + ex.Message, "Welnelio"); }
                    Draw();
                });

            // ---------- データ ----------
            StackPanel data = SettingsGroup("データ");
            var folder = Label("予定と To Do の保存先：" + store.FolderPath, 13, theme.Muted);
            folder.TextWrapping = TextWrapping.Wrap;
            folder.Margin = new Thickness(16, 12, 16, 14);
            data.Children.Add(folder);

            // ---------- このアプリについて ----------
            StackPanel about = SettingsGroup("Welnelio について");
            var aboutLine = new DockPanel { Margin = new Thickness(16, 12, 16, 14), LastChildFill = false };
            // ToString(3) shows three parts of the version: major, minor and build.
            var versionText = Label("バージョン " + AppVersion.ToString(3), 13, theme.Muted);
            versionText.VerticalAlignment = VerticalAlignment.Center;
            aboutLine.Children.Add(versionText);
            var changesButton = Button("このバージョンの新しいところを見る", ShowWhatsNew, false, false, true);
            DockPanel.SetDock(changesButton, Dock.Right);
            aboutLine.Children.Add(changesButton);
            about.Children.Add(aboutLine);
        }

        // 設定の 1 まとまり（見出し ＋ 箱）を作って、入れるところを返す
        StackPanel SettingsGroup(string title)
        {
            // The heading goes straight into content and the returned pane is already inside its
            // card, so whatever callers add later appears under this heading.
            var caption = Label(title, 18, theme.Ink, FontWeights.SemiBold);
            caption.Margin = new Thickness(0, 0, 0, 8);
            content.Children.Add(caption);

            var pane = new StackPanel();
            content.Children.Add(Card(pane, new Thickness(0, 0, 0, 22)));
            return pane;
        }
    }
