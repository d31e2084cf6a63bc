/*
 * Shows a What's New page for the running version once after an update. OfferWhatsNew compares a
 * marker file with the current three-part version and writes the new version first. Only then does
 * it show the page, and only when guide is null. ShowWhatsNew collects this version's Change items
 * into tour and redraws. DrawWhatsNew builds the page from tour and replaces the window's whole
 * content with it, and its close button clears tour and redraws. The picture methods return small
 * previews that Change items can attach.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

internal sealed partial class Welnelio : Window
{
    // 見せている「新しいところ」（見せていなければ null）
    Change[] tour;

    // アップデートのあと最初の起動で、そのバージョンの分だけを見せる。
    // 初めての起動は設定の案内を出すので、バージョンを控えるだけにする。
    void OfferWhatsNew()
    {
        // The marker sits next to the data files in the local folder.
        var marker = Path.Combine(store.FolderPath, "seen-version.txt");
        string current = AppVersion.ToString(3);
        try
        {
            // 控えを書けないときは、毎回出さないように見せずに終わる。
            if (File.Exists(marker) && File.ReadAllText(marker).Trim() == current) return;
            // The folder may not exist yet on a first run, so it is created before writing.
            Directory.CreateDirectory(store.FolderPath);
            File.WriteAllText(marker, current);
        }
        catch (IOException)
        {
            return;
        }
        catch (UnauthorizedAccessException)
        {
            return;
        }
        // The marker is already written at this point, so the page comes up once per version even
        // if it is closed right away.
        if (guide == null) ShowWhatsNew();
    }

    void ShowWhatsNew()
    {
        string current = AppVersion.ToString(3);
        // Only changes tagged with exactly this version are shown. When there are none, tour
        // becomes null rather than an empty array.
        tour = Changes.Where(change => change.Version == current).ToArray();
        if (tour.Length == 0) tour = null;
        scroll = null;
        Draw();
    }

    void DrawWhatsNew()
    {
        // The fixed 560 width is centred in the window. Horizontal scrolling is disabled, so a
        // long list only scrolls up and down.
        StackPanel body = new StackPanel { Width = 560, Margin = new Thickness(28, 36, 28, 28),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        ScrollViewer pane = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Background = theme.Canvas };
        pane.Resources.Add(typeof(ScrollBar), scrollbarStyle);
        // This replaces the window's whole content, so the sidebar and the pages are gone until
        // something sets Content again.
        Content = pane;

        DockPanel header = new DockPanel { Margin = new Thickness(0, 0, 0, 18) };
        Border mark = BrandMark(48, 24);
        mark.Margin = new Thickness(0, 0, 14, 0);
        header.Children.Add(mark);
        StackPanel titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        titles.Children.Add(Label("Welnelio " + AppVersion.ToString(3) + " の新しいところ", 26, theme.Ink, FontWeights.SemiBold));
        titles.Children.Add(Label("このバージョンで変わったところを紹介します。", 14, theme.Muted));
        header.Children.Add(titles);
        body.Children.Add(header);

        // tour must be non-null here, because the loop reads it directly.
        foreach (Change change in tour)
        {
            StackPanel item = new StackPanel { Margin = new Thickness(18, 16, 18, 18) };
            DockPanel line = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            // The glyph column is 28 wide plus a NowMarkSize gap of 10. The text and picture below
            // are indented 38 so they line up with the title.
            TextBlock glyph = Glyph(change.Glyph, theme.Accent, 18);
            glyph.Width = 28;
            glyph.Margin = new Thickness(0, 0, NowMarkSize, 0);
            line.Children.Add(glyph);
            TextBlock name = Label(change.Title, 16, theme.Ink, FontWeights.SemiBold);
            name.TextWrapping = TextWrapping.Wrap;
            line.Children.Add(name);
            item.Children.Add(line);
            TextBlock text = Label(change.Text, 13, theme.Muted);
            text.TextWrapping = TextWrapping.Wrap;
            text.Margin = new Thickness(38, 0, 0, 0);
            item.Children.Add(text);
            // Picture is an optional factory that receives this window, so a preview can use the
            // current theme and helpers.
            if (change.Picture != null)
            {
                FrameworkElement picture = change.Picture(this);
                picture.Margin = new Thickness(38, 12, 0, 0);
                item.Children.Add(picture);
            }
            body.Children.Add(Card(item, new Thickness(0, 0, 0, 12)));
        }

        DockPanel footer = new DockPanel { Margin = new Thickness(0, 10, 0, 0), LastChildFill = false };
        // Clearing tour and redrawing is the way the page is left.
        Button close = Button("閉じる", () => { tour = null; Draw(); }, primary: true);
        close.MinWidth = 96;
        DockPanel.SetDock(close, Dock.Right);
        footer.Children.Add(close);
        body.Children.Add(footer);
        // Focus is deferred to Input priority so the button is in the visual tree first. It is
        // skipped when the window is not active, so the page does not pull focus.
        Dispatcher.BeginInvoke((Action)(() => { if (IsActive) close.Focus(); }), DispatcherPriority.Input);
    }

    // 2.3.1：画面の左端に、高さいっぱいで、右のほかの窓の手前まで開く様子。
    FrameworkElement PlacementPicture()
    {
        // A 300 by 150 sketch with two rows, the desktop and a 14-high taskbar, and columns split
        // 3 to 2. This window gets 180 of the 300 width and the other app gets 120.
        Grid screen = new Grid { Width = 300, Height = 150, HorizontalAlignment = HorizontalAlignment.Left };
        screen.RowDefinitions.Add(new RowDefinition());
        screen.RowDefinitions.Add(new RowDefinition { Height = new GridLength(14) });
        screen.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
        screen.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
        Border desk = new Border { Background = theme.Canvas, BorderBrush = theme.Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6) };
        // The desk spans every cell as the background.
        Grid.SetRowSpan(desk, 2);
        Grid.SetColumnSpan(desk, 2);
        screen.Children.Add(desk);
        // own fills the left column above the taskbar, showing the window at full height.
        Border own = new Border { Background = theme.Tint, BorderBrush = theme.Accent, BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(4), Margin = new Thickness(2, 2, 1, 1), Child = Label("Welnelio", 12, theme.Accent, FontWeights.SemiBold) };
        ((TextBlock)own.Child).HorizontalAlignment = HorizontalAlignment.Center;
        screen.Children.Add(own);
        // other sits in the right column with margins at top and bottom, so it looks shorter than
        // this window.
        Border other = new Border { Background = theme.Card, BorderBrush = theme.Muted, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4), Margin = new Thickness(1, 14, 8, 10), Child = Label("ほかのアプリ", 11, theme.Muted) };
        ((TextBlock)other.Child).HorizontalAlignment = HorizontalAlignment.Center;
        Grid.SetColumn(other, 1);
        screen.Children.Add(other);
        Border taskbar = new Border { Background = theme.Line, CornerRadius = new CornerRadius(0, 0, 6, 6) };
        Grid.SetRow(taskbar, 1);
        Grid.SetColumnSpan(taskbar, 2);
        screen.Children.Add(taskbar);
        return screen;
    }

    // 2.4.0：選べる繰り返しの例。
    FrameworkElement RepeatPicture()
    {
        DateTime today = DateTime.Today;
        // Shows daily, weekly, an all-day monthly item with no time, and two day-set cases, all
        // dated today so the preview stays current.
        return SampleRows("繰り返しの例", new[] {
            new Entry { Title = "ジョギング", IsEvent = true, Date = today, Time = "06:30", EndTime = "07:00", Repeat = RepeatKind.Daily },
            new Entry { Title = "英会話", IsEvent = true, Date = today, Time = "19:00", EndTime = "20:00", Repeat = RepeatKind.Weekly },
            new Entry { Title = "家賃の支払い", IsEvent = true, Date = today, Repeat = RepeatKind.Monthly },
            new Entry { Title = "部活", IsEvent = true, Date = today, Time = "16:00", EndTime = "18:00", Repeat = RepeatKind.Days, RepeatDays = 2 + 8 + 32 },
            new Entry { Title = "ゴミ出し", IsEvent = true, Date = today, Time = "08:00", Repeat = RepeatKind.Days, RepeatDays = RepeatKind.Weekdays },
        });
    }

    // 2.4.0：テーマカラー。押すとすぐにその色になる。
    FrameworkElement ThemePicture()
    {
        StackPanel panel = new StackPanel();
        // The current theme key is passed as the selection. Picking the default key stores null
        // instead of the key.
        ColorChoices(panel, "テーマカラー", theme.Hue.Key, false,
            value => ChangeSettings(s => s.ThemeColor = value == Palette.DefaultKey ? null : value),
            new Thickness(-1, 0, 0, 0));
        return panel;
    }
}
