/*
 * Builds the WPF pieces of a window's forms from the window's theme brushes: time and duration
 * picker fields, text fields, labelled themed buttons, icon badges and colour swatches. Each
 * picker field adds a caption, an anchor button that opens a popup, and a clearing button beside
 * it. The popup holds two list boxes (hours and minutes), preset buttons, and cancel and confirm
 * buttons. The picker builders keep their current value in captured locals shared by their
 * closures. Each returns a setter delegate so the caller can push a new value in later; the setter
 * redraws the anchor without raising the change callback.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using FontFamily = System.Windows.Media.FontFamily;

sealed partial class Welnelio : Window {
	/// <summary>
	/// Holds the value as "HH:mm" text or an empty string, where empty means the emptyCaption
	/// choice. The locals time and lastTime are shared by the anchor, the clearing button, the
	/// confirm action and the returned setter. Every commit calls change and then showValue, in
	/// that order.
	/// </summary>
	Action<string> TimePickerField(Panel panel, string caption, string emptyCaption, string time, Action<string> change, Func<DateTime> suggested, Func<string> blank = null) {
		AddFieldLabel(panel, caption);
		var anchorWrap = new DockPanel { Margin = new Thickness(0, 0, 0, 9) };
		var options = new StackPanel { Width = 246, Margin = new Thickness(12) };
		var popup = new Popup();
		var columns = new UniformGrid { Columns = 2 };
		var optionStyle = TimeOptionStyle();
		// The lists hold "00".."23" and "00".."59", so a SelectedIndex equals the hour or minute
		// it shows, and the code relies on this throughout.
		var hours = TimeOptions(columns, "時", 24, optionStyle);
		var minutes = TimeOptions(columns, "分", 60, optionStyle);
		options.Children.Add(columns);
		DateTime lastTime;
		// TryParseExact needs exactly two digit hours, so "9:05" fails and falls back to
		// suggested(), as do an empty string and any other text.
		if (!DateTime.TryParseExact(time, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out lastTime))
			lastTime = suggested();
		var anchor = Button(null, () => {
			// When no time is set, the suggestion is asked for again at each opening; a set time
			// keeps the lastTime left by the last confirm or by the setter.
			if (time.Length == 0)
				lastTime = suggested();
			hours.SelectedIndex = lastTime.Hour;
			minutes.SelectedIndex = lastTime.Minute;
			popup.IsOpen = true;
		}, card: true);
		anchor.HorizontalContentAlignment = HorizontalAlignment.Stretch;
		// The button is declared as null first because showValue captures it and is defined before
		// it, while its own click handler calls showValue.
		Button allDay = null;
		Action showValue = () => {
			// When blank supplies text, that text is shown in the anchor but the clearing button
			// is not highlighted. Only an empty time with no blank text counts as empty and shows
			// the placeholder.
			var emptyValue = time.Length == 0 && blank != null ? blank() : null;
			var empty = time.Length == 0 && emptyValue == null;
			SetPickerValue(anchor, caption, "\uE823", emptyValue ?? (empty ? "時刻を選択" : time));
			// The Tint fill and the Accent border mark the clearing button as the current choice.
			// The automation name adds a marker for screen readers.
			allDay.Background = empty ? theme.Tint : theme.Card;
			allDay.BorderBrush = empty ? theme.Accent : theme.Line;
			AutomationProperties.SetName(allDay, caption + " " + emptyCaption + (empty ? "（選択中）" : ""));
		};
		allDay = Button(emptyCaption, () => {
			time = "";
			change(time);
			showValue();
		}, card: true);
		allDay.Margin = new Thickness(7, 0, 0, 0);
		allDay.MinWidth = 64;
		DockPanel.SetDock(allDay, Dock.Right);
		anchorWrap.Children.Add(allDay);
		anchorWrap.Children.Add(anchor);
		panel.Children.Add(anchorWrap);
		showValue();
		var presets = new UniformGrid { Columns = 4, Margin = new Thickness(0, 7, 0, 0) };
		// A preset only moves the minute selection and scrolls to it; nothing is committed until
		// the confirm button or Enter runs choose. Each iteration captures its own minute.
		foreach (var minute in new[] { 0, 15, ShortEvent, 45 }) {
			var preset = Button(minute.ToString("00", CultureInfo.InvariantCulture) + "分", () => {
				minutes.SelectedIndex = minute;
				minutes.ScrollIntoView(minutes.SelectedItem);
			});
			preset.Padding = new Thickness(2, 5, 2, 5);
			preset.Margin = new Thickness(2, 0, 2, 0);
			presets.Children.Add(preset);
		}
		options.Children.Add(presets);
		var actions = new DockPanel { LastChildFill = false, Margin = new Thickness(3, 8, 3, 0) };
		Action choose = () => {
			// If either list has no selection, choose does nothing and the popup stays open.
			if (hours.SelectedIndex < 0 || minutes.SelectedIndex < 0)
				return;
			// Today's date serves only as a carrier for formatting. For example, hour index 7 and
			// minute index 5 give "07:05".
			lastTime = DateTime.Today.AddHours(hours.SelectedIndex).AddMinutes(minutes.SelectedIndex);
			time = lastTime.ToString("HH:mm", CultureInfo.InvariantCulture);
			change(time);
			showValue();
			ClosePicker(popup, anchor);
		};
		var done = Button("決定", choose, true);
		DockPanel.SetDock(done, Dock.Right);
		actions.Children.Add(done);
		var cancel = Button("キャンセル", () => ClosePicker(popup, anchor));
		cancel.Margin = new Thickness(0, 0, 5, 0);
		DockPanel.SetDock(cancel, Dock.Right);
		actions.Children.Add(cancel);
		options.Children.Add(actions);
		ConfigurePicker(panel, popup, anchor, options);
		// The first UpdateLayout lets ScrollIntoView work on measured lists. The second makes sure
		// the scrolled item's container exists, so ContainerFromIndex can return it and focus can
		// land on the selected hour. Focus falls back to the list itself.
		popup.Opened += (sender, args) => {
			options.UpdateLayout();
			hours.ScrollIntoView(hours.SelectedItem);
			minutes.ScrollIntoView(minutes.SelectedItem);
			options.UpdateLayout();
			var selected = hours.ItemContainerGenerator.ContainerFromIndex(hours.SelectedIndex) as ListBoxItem;
			if (selected != null)
				selected.Focus();
			else
				hours.Focus();
		};
		// PreviewKeyDown tunnels, so Enter is caught before the ListBox handles it. Enter counts
		// only when it comes from a list or a list item, so Enter on the buttons still clicks
		// them.
		options.PreviewKeyDown += (_, args) => {
			if (args.Key != Key.Enter || (!(args.OriginalSource is ListBox) && !(args.OriginalSource is ListBoxItem)))
				return;
			args.Handled = true;
			choose();
		};
		// A null value is stored as empty. A non-empty value that fails to parse is still shown as
		// typed, but lastTime keeps its previous value for the next opening.
		return value => {
			time = value ?? "";
			DateTime parsed;
			if (DateTime.TryParseExact(time, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
				lastTime = parsed;
			showValue();
		};
	}

	/// <summary>
	/// Gives 45 → "45分", 90 → "1時間30分" and 120 → "2時間"; whole hours drop the minute part.
	/// </summary>
	internal static string DurationText(int minutes) {
		return minutes < 60 ? minutes + "分" : minutes / 60 + "時間" + (minutes % 60 > 0 ? minutes % 60 + "分" : "");
	}

	/// <summary>
	/// A null duration means none. The minute list steps in fives, so index i stands for i*5
	/// minutes.
	/// </summary>
	Action<int?> DurationPickerField(Panel panel, int? duration, Action<int?> change) {
		AddFieldLabel(panel, "所要時間");
		var anchorWrap = new DockPanel { Margin = new Thickness(0, 0, 0, 9) };
		var options = new StackPanel { Width = 246, Margin = new Thickness(12) };
		var popup = new Popup();
		var columns = new UniformGrid { Columns = 2 };
		var optionStyle = TimeOptionStyle();
		var hours = TimeOptions(columns, "時間", Enumerable.Range(0, 24).Select(value => value.ToString(CultureInfo.InvariantCulture)).ToArray(), optionStyle);
		var minutes = TimeOptions(columns, "分", Enumerable.Range(0, 12).Select(value => (value * 5).ToString("00", CultureInfo.InvariantCulture)).ToArray(), optionStyle);
		options.Children.Add(columns);
		Button none = null;
		var anchor = Button(null, () => {
			// With no duration the popup opens at one hour. For 95 minutes the hour index is 1 and
			// the minute index is 35/5 = 7; 97 minutes also lands on index 7, which is 35.
			var value = duration ?? 60;
			hours.SelectedIndex = value / 60;
			minutes.SelectedIndex = value % 60 / 5;
			popup.IsOpen = true;
		}, card: true);
		anchor.HorizontalContentAlignment = HorizontalAlignment.Stretch;
		Action showValue = () => {
			SetPickerValue(anchor, "所要時間", "\uE916", duration.HasValue ? DurationText(duration.Value) : "時間を選択");
			none.Background = duration.HasValue ? theme.Card : theme.Tint;
			none.BorderBrush = duration.HasValue ? theme.Line : theme.Accent;
			AutomationProperties.SetName(none, "所要時間 なし" + (duration.HasValue ? "" : "（選択中）"));
		};
		// Clearing sets the duration to null and passes null straight to change.
		none = Button("なし", () => {
			duration = null;
			change(null);
			showValue();
		}, card: true);
		none.Margin = new Thickness(7, 0, 0, 0);
		none.MinWidth = 64;
		DockPanel.SetDock(none, Dock.Right);
		anchorWrap.Children.Add(none);
		anchorWrap.Children.Add(anchor);
		panel.Children.Add(anchorWrap);
		showValue();
		// Shared by the presets and choose, so a preset commits and closes at once, unlike the
		// minute presets of the time picker.
		Action<int> pick = value => {
			duration = value;
			change(value);
			showValue();
			ClosePicker(popup, anchor);
		};
		var presets = new UniformGrid { Columns = 4, Margin = new Thickness(0, 7, 0, 0) };
		foreach (var length in new[] { 15, ShortEvent, 60, 90 }) {
			var preset = Button(DurationText(length), () => pick(length));
			preset.Padding = new Thickness(2, 5, 2, 5);
			preset.Margin = new Thickness(2, 0, 2, 0);
			AutomationProperties.SetName(preset, "所要時間 " + DurationText(length));
			presets.Children.Add(preset);
		}
		options.Children.Add(presets);
		var actions = new DockPanel { LastChildFill = false, Margin = new Thickness(3, 8, 3, 0) };
		Action choose = () => {
			if (hours.SelectedIndex < 0 || minutes.SelectedIndex < 0)
				return;
			var value = hours.SelectedIndex * 60 + minutes.SelectedIndex * 5;
			// Zero hours and zero minutes is refused: nothing changes and the popup stays open,
			// since none is chosen with the separate button.
			if (value == 0)
				return;
			pick(value);
		};
		var done = Button("決定", choose, true);
		DockPanel.SetDock(done, Dock.Right);
		actions.Children.Add(done);
		var cancel = Button("キャンセル", () => ClosePicker(popup, anchor));
		cancel.Margin = new Thickness(0, 0, 5, 0);
		DockPanel.SetDock(cancel, Dock.Right);
		actions.Children.Add(cancel);
		options.Children.Add(actions);
		ConfigurePicker(panel, popup, anchor, options);
		popup.Opened += (sender, args) => {
			options.UpdateLayout();
			hours.ScrollIntoView(hours.SelectedItem);
			minutes.ScrollIntoView(minutes.SelectedItem);
			options.UpdateLayout();
			var selected = hours.ItemContainerGenerator.ContainerFromIndex(hours.SelectedIndex) as ListBoxItem;
			if (selected != null)
				selected.Focus();
			else
				hours.Focus();
		};
		options.PreviewKeyDown += (_, args) => {
			if (args.Key != Key.Enter || (!(args.OriginalSource is ListBox) && !(args.OriginalSource is ListBoxItem)))
				return;
			args.Handled = true;
			choose();
		};
		// The setter only stores and redraws; it does not call change.
		return value => {
			duration = value;
			showValue();
		};
	}

	/// <summary>
	/// Fills the list with two digit, zero padded numbers from 0 to count-1.
	/// </summary>
	ListBox TimeOptions(Panel columns, string caption, int count, Style itemStyle) {
		return TimeOptions(columns, caption, Enumerable.Range(0, count).Select(value => value.ToString("00", CultureInfo.InvariantCulture)).ToArray(), itemStyle);
	}

	ListBox TimeOptions(Panel columns, string caption, string[] items, Style itemStyle) {
		var wrap = new StackPanel { Margin = new Thickness(3, 0, 3, 0) };
		var label = AddFieldLabel(wrap, caption);
		label.Margin = new Thickness(4, 0, 0, 4);
		var options = new ListBox {
			Height = 196, Background = theme.Canvas, Foreground = theme.Ink, BorderBrush = theme.Line, FontSize = 14,
			ItemContainerStyle = itemStyle, ItemsSource = items
		};
		ScrollViewer.SetHorizontalScrollBarVisibility(options, ScrollBarVisibility.Disabled);
		// With virtualization off, a container exists for every item. This lets the Opened
		// handlers find the selected item's container wherever it sits in the list.
		VirtualizingPanel.SetIsVirtualizing(options, false);
		// Used as the implicit ScrollBar style for this list only.
		options.Resources.Add(typeof(ScrollBar), scrollbarStyle);
		// Links the column caption to the list so it is read as the list's name.
		AutomationProperties.SetLabeledBy(options, label);
		wrap.Children.Add(options);
		columns.Children.Add(wrap);
		return options;
	}

	/// <summary>
	/// Replaces the item chrome with a rounded border. DynamicResource defers lookup of the three
	/// brush keys, so the parse works before they are added just below.
	/// </summary>
	Style TimeOptionStyle() {
		var style = (Style)XamlReader.Parse(@"
<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='ListBoxItem'>
  <Setter Property='Template'>
    <Setter.Value>
      <ControlTemplate TargetType='ListBoxItem'>
        <Border Name='Item' Background='Transparent' BorderBrush='Transparent' BorderThickness='1' CornerRadius='4' Margin='3,1' Padding='6,3'>
          <ContentPresenter HorizontalAlignment='Center'/>
        </Border>
        <ControlTemplate.Triggers>
          <Trigger Property='IsMouseOver' Value='True'>
            <Setter TargetName='Item' Property='Background' Value='{DynamicResource TimeOptionHover}'/>
          </Trigger>
          <Trigger Property='IsSelected' Value='True'>
            <Setter TargetName='Item' Property='Background' Value='{DynamicResource TimeOptionSelected}'/>
            <Setter TargetName='Item' Property='BorderBrush' Value='{DynamicResource TimeOptionAccent}'/>
          </Trigger>
          <Trigger Property='IsKeyboardFocused' Value='True'>
            <Setter TargetName='Item' Property='BorderBrush' Value='{DynamicResource TimeOptionAccent}'/>
          </Trigger>
        </ControlTemplate.Triggers>
      </ControlTemplate>
    </Setter.Value>
  </Setter>
</Style>");
		// These keys must match the DynamicResource names in the template text above.
		style.Resources.Add("TimeOptionHover", theme.Hover);
		style.Resources.Add("TimeOptionSelected", theme.Tint);
		style.Resources.Add("TimeOptionAccent", theme.Accent);
		return style;
	}

	/// <summary>
	/// Builds new content on each call: the glyph sits left and the chevron right. The value label
	/// is added last, so it fills the rest of the DockPanel.
	/// </summary>
	void SetPickerValue(Button anchor, string caption, string glyph, string value) {
		var content = new DockPanel();
		var leading = Glyph(glyph, theme.Accent, 15);
		leading.Margin = new Thickness(0, 0, 9, 0);
		content.Children.Add(leading);
		var chevron = Glyph("\uE70D", theme.Muted, 11);
		DockPanel.SetDock(chevron, Dock.Right);
		content.Children.Add(chevron);
		content.Children.Add(Label(value, 14, theme.Ink));
		anchor.Content = content;
		AutomationProperties.SetName(anchor, caption + " " + value);
	}

	/// <summary>
	/// With StaysOpen false, a click outside closes the popup. AllowsTransparency lets the card's
	/// rounded corners show. Tab cycles inside the drop-down, and Escape closes it and returns
	/// focus to the anchor.
	/// </summary>
	void ConfigurePicker(Panel panel, Popup popup, Button anchor, Panel options) {
		popup.PlacementTarget = anchor;
		popup.Placement = PlacementMode.Bottom;
		popup.VerticalOffset = 4;
		popup.StaysOpen = false;
		popup.AllowsTransparency = true;
		var dropDown = Card(options, new Thickness(0));
		dropDown.BorderBrush = theme.Muted;
		KeyboardNavigation.SetTabNavigation(dropDown, KeyboardNavigationMode.Cycle);
		dropDown.PreviewKeyDown += (_, args) => {
			if (args.Key != Key.Escape)
				return;
			args.Handled = true;
			ClosePicker(popup, anchor);
		};
		popup.Child = dropDown;
		panel.Children.Add(popup);
	}

	/// <summary>
	/// Focus goes back to the anchor so keyboard focus is not left in the closed popup.
	/// </summary>
	static void ClosePicker(Popup popup, Button anchor) {
		popup.IsOpen = false;
		anchor.Focus();
	}

	TextBlock AddFieldLabel(Panel panel, string caption) {
		var label = Label(caption, 13, theme.Ink, FontWeights.SemiBold);
		label.Margin = new Thickness(0, 0, 0, 4);
		panel.Children.Add(label);
		return label;
	}

	/// <summary>
	/// MaxLength limits what can be typed, and the label is linked as the box's accessible name.
	/// </summary>
	TextBox Field(Panel panel, string caption, string value, int maxLength) {
		var label = AddFieldLabel(panel, caption);
		var box = new TextBox { Text = value, MaxLength = maxLength, Foreground = theme.Ink,
			Background = theme.Card, BorderBrush = theme.Line, CaretBrush = theme.Ink, SelectionBrush = theme.Accent,
			Padding = new Thickness(8, 6, 8, 5), FontSize = 14, Margin = new Thickness(0, 0, 0, 9) };
		AutomationProperties.SetLabeledBy(box, label);
		panel.Children.Add(box);
		return box;
	}

	Border Card(UIElement child, Thickness margin) {
		return new Border {
			Background = theme.Card, BorderBrush = theme.Line, BorderThickness = new Thickness(1),
			CornerRadius = new CornerRadius(9), Margin = margin, Child = child
		};
	}

	/// <summary>
	/// The page buttons are transparent and cannot take focus, so only the rounded thumb is drawn.
	/// A reversed vertical track puts the minimum at the top.
	/// </summary>
	Style ScrollbarStyle() {
		var style = (Style)XamlReader.Parse(@"
<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='ScrollBar'>
  <Style.Resources>
    <Style TargetType='RepeatButton'>
      <Setter Property='Focusable' Value='False'/>
      <Setter Property='Template'>
        <Setter.Value><ControlTemplate TargetType='RepeatButton'><Border Background='Transparent'/></ControlTemplate></Setter.Value>
      </Setter>
    </Style>
  </Style.Resources>
  <Setter Property='Width' Value='12'/>
  <Setter Property='Template'>
    <Setter.Value>
      <ControlTemplate TargetType='ScrollBar'>
        <Border Background='{TemplateBinding Background}'>
          <Track Name='PART_Track' Orientation='Vertical' IsDirectionReversed='True'>
            <Track.DecreaseRepeatButton><RepeatButton Command='ScrollBar.PageUpCommand'/></Track.DecreaseRepeatButton>
            <Track.Thumb>
              <Thumb MinHeight='18'>
                <Thumb.Template>
                  <ControlTemplate TargetType='Thumb'>
                    <Border Background='{DynamicResource WelnelioScrollbarThumb}' CornerRadius='3' Margin='3,1'/>
                  </ControlTemplate>
                </Thumb.Template>
              </Thumb>
            </Track.Thumb>
            <Track.IncreaseRepeatButton><RepeatButton Command='ScrollBar.PageDownCommand'/></Track.IncreaseRepeatButton>
          </Track>
        </Border>
      </ControlTemplate>
    </Setter.Value>
  </Setter>
</Style>");
		style.Resources.Add("WelnelioScrollbarThumb", theme.Muted);
		// The Background setter is added after parsing so the template's TemplateBinding picks up
		// theme.Canvas.
		style.Setters.Add(new Setter(BackgroundProperty, theme.Canvas));
		return style;
	}

	/// <summary>
	/// Colour precedence is primary, then selected, then card, then transparent. The template is
	/// built in code with a Border named "Frame", which the triggers target. Hover and keyboard
	/// focus change the frame's border; focus also thickens it to 2; disabled buttons fade to 0.45
	/// opacity. Click runs action.
	/// </summary>
	Button Button(object caption, Action action, bool primary = false, bool selected = false, bool card = false) {
		var background = primary ? theme.Accent : selected ? theme.Tint : card ? theme.Card : Brushes.Transparent;
		var border = primary || selected ? theme.Accent : card ? theme.Line : Brushes.Transparent;
		var foreground = primary ? theme.AccentInk : theme.Ink;
		var button = new Button { Content = caption, Background = background, BorderBrush = border,
			Foreground = foreground, Padding = new Thickness(11, 6, 11, 6), MinHeight = 34, FontSize = 13,
			FontWeight = primary ? FontWeights.SemiBold : FontWeights.Normal };
		var frameFactory = new FrameworkElementFactory(typeof(Border), "Frame");
		frameFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
		frameFactory.SetValue(Border.BorderThicknessProperty, new Thickness(1));
		frameFactory.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(BorderBrushProperty));
		frameFactory.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
		var presenterFactory = new FrameworkElementFactory(typeof(ContentPresenter));
		presenterFactory.SetValue(ContentPresenter.MarginProperty, new TemplateBindingExtension(PaddingProperty));
		presenterFactory.SetValue(HorizontalAlignmentProperty, new TemplateBindingExtension(HorizontalContentAlignmentProperty));
		presenterFactory.SetValue(VerticalAlignmentProperty, new TemplateBindingExtension(VerticalContentAlignmentProperty));
		frameFactory.AppendChild(presenterFactory);
		var template = new ControlTemplate(typeof(Button)) { VisualTree = frameFactory };
		var hover = new Trigger { Property = IsMouseOverProperty, Value = true };
		// Primary buttons keep their accent fill on hover; only the border changes, to Ink.
		if (!primary)
			hover.Setters.Add(new Setter(Border.BackgroundProperty, theme.Hover, "Frame"));
		hover.Setters.Add(new Setter(Border.BorderBrushProperty,
			primary ? theme.Ink : theme.Accent, "Frame"));
		template.Triggers.Add(hover);
		var focus = new Trigger { Property = IsKeyboardFocusedProperty, Value = true };
		focus.Setters.Add(new Setter(Border.BorderBrushProperty, primary ? theme.Ink : theme.Accent, "Frame"));
		focus.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(2), "Frame"));
		template.Triggers.Add(focus);
		var disabled = new Trigger { Property = IsEnabledProperty, Value = false };
		disabled.Setters.Add(new Setter(OpacityProperty, 0.45));
		template.Triggers.Add(disabled);
		button.Template = template;
		button.Click += (sender, args) => action();
		return button;
	}

	static TextBlock Label(string text, double size, Brush color, FontWeight weight = default(FontWeight)) {
		return new TextBlock { Text = text, FontSize = size, Foreground = color, FontWeight = weight,
			VerticalAlignment = VerticalAlignment.Center };
	}

	/// <summary>
	/// Renders one character from the Segoe MDL2 Assets icon font, centred.
	/// </summary>
	static TextBlock Glyph(string glyph, Brush color, double size) {
		return new TextBlock {
			Text = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = size,
			Foreground = color, HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Center };
	}

	/// <summary>
	/// An entry's own icon wins. Otherwise event entries get a fixed glyph and other entries get
	/// null, so the caller chooses its own fallback.
	/// </summary>
	static string EntryGlyph(Entry entry) {
		var icon = EntryIcons.For(entry);
		if (icon != null)
			return icon.Glyph;
		return entry.IsEvent ? "\uE787" : null;
	}

	/// <summary>
	/// The corner radius scales with size, and the glyph is the larger of glyphSize and 56% of the
	/// size, rounded. For example, size 30 and glyphSize 14 give 16.8, so 17. An accessible name is
	/// set only when an icon exists.
	/// </summary>
	Border IconBadge(Entry entry, double size, double glyphSize) {
		var glyph = EntryGlyph(entry) ?? "\uE73A";
		var badge = new Border { Width = size, Height = size, CornerRadius = new CornerRadius(size / 4.2),
			Background = theme.EntryTint(entry.Color),
			Child = Glyph(glyph, theme.EntryInk(entry.Color), Math.Round(Math.Max(glyphSize, size * 0.56))),
			VerticalAlignment = VerticalAlignment.Center };
		var icon = EntryIcons.For(entry);
		if (icon != null)
			AutomationProperties.SetName(badge, "アイコン " + icon.Name);
		return badge;
	}

	/// <summary>
	/// An unknown or missing palette key is named as the theme colour.
	/// </summary>
	static string ColorName(string key) {
		var hue = Palette.Find(key);
		return hue == null ? "テーマの色" : hue.Name;
	}

	/// <summary>
	/// A known hue fills a circle with its dark or light variant to match the theme. An unknown key
	/// gives an accent dot at half size inside a 2-pixel accent ring: for size 20, a dot of 10 with
	/// radius 5 inside a ring of 20. In high contrast the ring is dropped and a plain accent circle
	/// is returned.
	/// </summary>
	FrameworkElement Swatch(string key, double size) {
		var hue = Palette.Find(key);
		var brush = hue == null ? (Brush)theme.Accent : new SolidColorBrush(theme.Dark ? hue.Dark : hue.Light);
		var swatch = new Border { Width = size, Height = size, CornerRadius = new CornerRadius(size / 2), Background = brush };
		if (hue != null || theme.HighContrast)
			return swatch;
		swatch.Width = swatch.Height = size * 0.5;
		swatch.CornerRadius = new CornerRadius(size / 4.0);
		return new Border { Width = size, Height = size, CornerRadius = new CornerRadius(size / 2.0),
			BorderBrush = theme.Accent, BorderThickness = new Thickness(2), Child = swatch };
	}
}
