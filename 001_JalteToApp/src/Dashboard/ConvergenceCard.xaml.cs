/*
 * Builds a WPF card for one convergence cube and one run of it. The card stacks, from top to
 * bottom, a header with the status and move, a summary line for entry, target and deadline, an
 * optional view toolbar, the cube map (L1, each filled L2 set with THEN/OR labels between them,
 * then L3), the rules, a chart from ConvergenceChart scaled by a Viewbox, and an outcome box
 * tinted by status. Build calls BackfillMarks on the run before it reads any marks. In clear view
 * it works on a clone of the style and swaps in fixed brushes. The toolbar changes nothing itself:
 * it hands the new clear and fit flags to the host's callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using JalteTo.Core.Files;
using JalteTo.Core.Market;
using WpfImg = System.Windows.Media.Imaging;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using WpfControls = System.Windows.Controls;

namespace JalteTo.App.Dashboard;

/// <summary>Draws one Convergence cube as a card: the map (L1 -&gt; L2 sets -&gt; L3, then the rules), then what the
/// price did, then the verdict. Colors come from the saved style. The optional toolbar above the card
/// (Clear / Fit:Price / All levels / Larger) drives the view.</summary>
public static class ConvergenceCard
{
	/// <summary>The fixed card width for full-size views.</summary>
	public const double FullWidth = 440;

	// Clear-view (accessibility high-contrast) palette, one place, as frozen shared instances.
	private static readonly SolidColorBrush ClearInk = Freeze("#E8EEF5");
	private static readonly SolidColorBrush ClearMuted = Freeze("#8B9BB0");
	private static readonly SolidColorBrush ClearLine = Freeze("#2A3A44");

	// Freeze the brushes we build once: a frozen Brush shares one instance across every consumer and is cheaper
	// to composite.
	private static SolidColorBrush Freeze(string hex) { var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); b.Freeze(); return b; }

	/// <summary>
	/// Public, unlike the other clear-view brushes, so code outside this class can read it.
	/// </summary>
	public static readonly SolidColorBrush ClearBack = Freeze("#131B22");

	// A fixed Windows zone id so the clock reads Eastern time.
	private static readonly TimeZoneInfo Eastern = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
	/// <summary>
	/// Null gives a dash. Otherwise the time is shown in Eastern as h:mm with no AM/PM, so 14:05
	/// UTC on a winter day reads "9:05".
	/// </summary>
	private static string Clock(DateTimeOffset? t) => t is null ? "—" : TimeZoneInfo.ConvertTime(t.Value, Eastern).ToString("h:mm", CultureInfo.InvariantCulture);
	private static string Money(decimal? v) => v is null ? "—" : v.Value.ToString("$0.00", CultureInfo.InvariantCulture);
	/// <summary>
	/// Zero gets "+" and negatives get a Unicode minus before the absolute value. For example,
	/// -1.234 reads "−1.23", and -0.004 reads "−0.00".
	/// </summary>
	private static string Pct(decimal v) => (v >= 0 ? "+" : "−") + Math.Abs(v).ToString("0.00", CultureInfo.InvariantCulture) + "%";

	// A style color, falling back when it's empty or malformed; an optional alpha replaces the color's own.
	private static SolidColorBrush Hex(string hex, string fallback, byte? alpha = null)
	{
		// Blank input goes straight to the fallback, and a string that throws FormatException
		// falls back as well, so the fallback itself must parse.
		Color c; try { c = (Color)ColorConverter.ConvertFromString(string.IsNullOrWhiteSpace(hex) ? fallback : hex); } catch (FormatException) { c = (Color)ColorConverter.ConvertFromString(fallback); }
		if (alpha is byte a) c = Color.FromArgb(a, c.R, c.G, c.B);
		var b = new SolidColorBrush(c); b.Freeze(); return b;   // shared instance, no repaint cost (see Freeze)
	}

	public static FrameworkElement Build(ConvergenceCube cube, ConvergenceRun r, IReadOnlyList<OhlcBar>? bars, SetupWidgetStyle style, Brush ink, Brush muted, Brush line, Brush? back, bool full, ConvergenceCardView? view = null)
	{
		// The style is cloned before the clear-view overrides, so the caller's saved style object
		// is left unchanged.
		if (view?.Clear == true)
		{
			// accessibility high-contrast view: override the style colors and the card brushes
			style = style.Clone();
			style.ConvMetFont = "#2EE6C5";
			style.ConvWaitFont = "#F2C94C";
			style.MoveUpColor = "#5FE0A0";
			style.MoveDownColor = "#FF8A8A";
			ink = ClearInk; muted = ClearMuted; line = ClearLine; back = ClearBack;
		}
		// Marks are read only after this call, and their list order is used below as the render
		// number.
		r.BackfillMarks(cube);
		// The alpha values are out of 255: 34 (about 13%) is the faint fill of a counted face, and
		// 136 (about 53%) is its outline.
		var met = Hex(style.ConvMetFont, "#3DDC84"); var metFill = Hex(style.ConvMetFont, "#3DDC84", 34); var metLine = Hex(style.ConvMetFont, "#3DDC84", 136);
		var moveUp = Hex(style.MoveUpColor, "#3DDC84");
		var moveDown2 = Hex(style.MoveDownColor, "#FF6666");
		// Statuses other than Hit, Miss and Expired use the muted brush. This brush also tints the
		// outcome box at the bottom.
		var statusColor = r.Status == ConvergenceStatus.Hit ? moveUp : r.Status == ConvergenceStatus.Miss ? moveDown2 : r.Status == ConvergenceStatus.Expired ? Hex("#C9A6FF", "#C9A6FF") : muted;
		var stack = new WpfControls.StackPanel();

		var header = new WpfControls.DockPanel();
		var sideBox = new WpfControls.TextBlock { FontWeight = FontWeights.Bold, FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
		// Expired reads "EXP": the target was not reached after entry. NoSetup reads "EXPIRED": L3
		// never came within the window. The outcome text keeps the same split.
		sideBox.Inlines.Add(new Run(r.Status switch { ConvergenceStatus.Hit => "HIT", ConvergenceStatus.Miss => "MISS", ConvergenceStatus.Expired => "EXP", ConvergenceStatus.NoSetup => "EXPIRED", ConvergenceStatus.Pin => "PIN", _ => "WAIT" }) { Foreground = statusColor });
		// The move is shown only for finished results, and a missing MovePct reads "+0.00%".
		if (r.Status is ConvergenceStatus.Hit or ConvergenceStatus.Miss or ConvergenceStatus.Expired) sideBox.Inlines.Add(new Run(" " + Pct(r.MovePct ?? 0)) { Foreground = (r.MovePct ?? 0) < 0 ? moveDown2 : moveUp });
		WpfControls.DockPanel.SetDock(sideBox, WpfControls.Dock.Right);
		header.Children.Add(sideBox);
		header.Children.Add(new WpfControls.TextBlock { Text = "$" + r.Ticker + " · " + cube.Name, FontWeight = FontWeights.Bold, FontSize = 14, Foreground = ink, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center });
		stack.Children.Add(header);
		// The expected move, signed by direction. A Down cube with ExpectedPct 1.5 shows "−1.50%".
		var entryN = cube.Direction == ConvergenceDirection.Down ? -cube.ExpectedPct : cube.ExpectedPct;
		// A null or non-positive trigger price counts as no entry. This also keeps the
		// fail-percent division below away from zero.
		decimal? entry = r.TriggerPrice is > 0 ? r.TriggerPrice : null;
		// The date comes from the first mark's time, or from now when there are no marks yet.
		var cutoffEt = TimeZoneInfo.ConvertTime(r.Marks.Count > 0 ? r.Marks[0].At : DateTimeOffset.Now, Eastern);
		var cutoff = cutoffEt.ToString("ddd MMM d", CultureInfo.InvariantCulture);
		// The fail distance is relative to entry. With entry 50 and fail 49, (49/50 − 1) × 100 =
		// −2, which shows as "−2.00%".
		var line1 = cutoff + (entry is null ? " · no entry yet" : " · entry " + Money(entry) + " at " + Clock(r.TriggerAt) + " · target " + Money(r.Target) + (r.Target2 is decimal t2n ? " / " + Money(t2n) : "") + " (" + Pct(entryN) + ") by " + Clock(r.Deadline) + (r.FailPrice is decimal f ? " · fails @ " + Money(f) + " (" + Pct((f / entry.Value - 1) * 100m) + ")" : ""));
		stack.Children.Add(new WpfControls.TextBlock { Text = line1, FontSize = 11, Foreground = muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 6) });

		// The view toolbar only when the host can react to it.
		if (view?.Changed is { } flips) stack.Children.Add(Toolbar(view, flips, ink, muted, line));
		stack.Children.Add(Section("THE CUBE", "how it's built · this run painted on", muted));

		// Each mark is keyed by its instance and numbered 1, 2, … in list order. These numbers
		// appear in the circle badges.
		var nums = new Dictionary<ConvergenceMark, int> { }; for (var n = 0; n < r.Marks.Count; n++) nums[r.Marks[n]] = n + 1;   // chronological render number
		// When a set index is given, the match is by Set alone and the level is ignored. Otherwise
		// the match is by Level name. Only the first match is used.
		ConvergenceMark? L(string level, int? set = null) => r.Marks.FirstOrDefault(m => set is null ? m.Level == level : m.Set == set.Value);
		var l1 = L("L1");
		stack.Children.Add(Level(l1 is null ? null : nums[l1], "L1 · Start", null, l1 is not null ? "met " + Clock(l1.At) : "waiting", new[] { cube.Top }, l1?.Met, single: true));
		var steps = cube.Steps();
		var links = cube.NormLinks();
		// Holds the previous met stage's time, so each met set can show "+N min" from it. It moves
		// forward only when a set is met.
		DateTimeOffset? chain = l1?.At;      // each set's action moment: just after the PREVIOUS stage's last-counting filter met
		var shown = false;
		for (var i = 0; i < cube.Sets.Count; i++)
		{
			var s = cube.Sets[i];
			var filled = s.Filled.Select(s.Face).ToList();
			// A set with no filled faces is skipped entirely and gets no link label.
			if (filled.Count == 0) continue;
			// Labels go only between displayed sets, and each reads the link just before set i.
			if (shown && i > 0)
				stack.Children.Add(new WpfControls.TextBlock { Text = links[i - 1] == "next" ? "THEN (NEXT)" : "OR", FontSize = 10.5, FontWeight = FontWeights.Bold, Foreground = Hex("#9B8CFF", "#9B8CFF"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, -2, 0, 4) });
			shown = true;
			var hit = L("", i);
			var N = false; string state;
			// The minutes are truncated: 9:30:00 to 9:47:50 shows "+17 min". A reconstructed mark
			// with an empty Met list gets a note instead of showing no faces as counted.
			if (hit is not null) { state = "met " + Clock(hit.At) + (chain is { } pre ? " (+" + (int)(hit.At - pre).TotalMinutes + " min)" : "") + (hit.Reconstructed && hit.Met.Count == 0 ? " · which ones counted wasn't recorded" : ""); chain = hit.At; }
			else
			{
				// The step that holds this set, or -1 when no step lists it.
				var step = steps.ToList().FindIndex(s2 => s2.Contains(i));
				// A mark on any set in the same step means that peer resolved this step, so this
				// set is dimmed as not needed. Failing that, the set shows "working" only while
				// the run is Pending in L1ToL2 at this step. Otherwise it shows "not reached",
				// dimmed only once the run is no longer Pending.
				if ((step >= 0 ? r.Marks.FirstOrDefault(m => m.Set is int k && steps[step].Contains(k)) : null) is { } protectedBy)
				{
					// same-step peer resolved first: this path wasn't needed.
					state = "not needed (set " + (protectedBy.Set!.Value + 1) + " met first)";
					N = true;
				}
				else if (r.Phase == ConvergencePhase.L1ToL2 && r.Step == step && r.Status == ConvergenceStatus.Pending) state = "working";
				else { state = "not reached"; N = r.Status != ConvergenceStatus.Pending; }
			}
			// "need X of Y" counts only the filled faces, so Y is the number of chips drawn.
			var row = Level(hit is null ? null : (int?)nums[hit], "L2 · Set " + (i + 1), "need " + s.EffectiveRequired + " of " + filled.Count, state, filled, hit?.Met, false);
			// Clear view dims less, 0.8 against 0.55, so dimmed rows stay readable.
			if (N) row.Opacity = view?.Clear == true ? 0.8 : 0.55;
			stack.Children.Add(row);
		}
		var l3 = L("L3");
		// L3 also shows the price at which it was met.
		stack.Children.Add(Level(l3 is null ? null : nums[l3], "L3 · Entry", null, l3 is not null ? "met " + Clock(l3.At) + " @ " + Money(l3.Price) : "not reached", new[] { cube.Bottom }, l3?.Met, single: true));

		var dir = cube.Direction == ConvergenceDirection.Up ? "↑ up" : cube.Direction == ConvergenceDirection.Down ? "↓ down" : "↕ either way";
		// The fail level sits opposite the move: an Up cube with FailPct 1 shows "−1.00% from
		// entry". It reads "none" for a Both cube or when FailPct is 0.
		var rules = new[] { ("Direction", dir), ("Expected move", Pct(entryN) + " in " + cube.EvalMinutes + " min"),
			("Fail level", cube.FailPct > 0 && cube.Direction != ConvergenceDirection.Both ? Pct(cube.Direction == ConvergenceDirection.Down ? cube.FailPct : -cube.FailPct) + " from entry" : "none"),
			("L1 → L3 window", cube.WindowMinutes + " min"), ("Counting", cube.Counting == ConvergenceCounting.Order ? "adds up over the step" : "at the same time"),
			("After a result", cube.Rearm ? "watches again" : "once a day") };
		// The hours row is added only when a start or stop time is set. A missing side falls back
		// to the schedule's own.
		if (cube.StartTime is not null || cube.StopTime is not null) rules = [.. rules, ("Hours (ET)", (cube.StartTime is not null ? "from " + SetupSchedule.Label(cube.StartTime) : "schedule start") + " · " + (cube.StopTime is not null ? "stop " + SetupSchedule.Label(cube.StopTime) : "schedule stop"))];
		stack.Children.Add(Section("RULES", null, muted));
		// Full size lays the rules out as a boxed two-column grid. The inline card joins them into
		// one muted line separated by " · ".
		if (full)
		{
			var grid = new WpfControls.Primitives.UniformGrid { Columns = 2 };
			foreach (var (p, v) in rules)
			{
				var tb = new WpfControls.TextBlock { FontSize = 11.5, Foreground = ink, Margin = new Thickness(0, 1, 8, 1), TextWrapping = TextWrapping.Wrap };
				tb.Inlines.Add(new Run(p + "  ") { Foreground = muted }); tb.Inlines.Add(v);
				grid.Children.Add(tb);
			}
			stack.Children.Add(Boxed(grid, line));
		}
		else stack.Children.Add(new WpfControls.TextBlock { Text = string.Join(" · ", rules.Select(p => p.Item1 + " " + p.Item2)), FontSize = 11, Foreground = muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 0, 2, 0) });

		stack.Children.Add(Section("WHAT PRICE DID", null, muted));

		// The Viewbox scales the chart to the card width. The fit flag is true only in Fit: Price.
		stack.Children.Add(new WpfControls.Viewbox { Stretch = Stretch.Uniform, StretchDirection = WpfControls.StretchDirection.Both, Child = ConvergenceChart.Build(cube, r, bars, style, ink, muted, view?.FitPrice == true) });

		// The result price is rebuilt from entry and move: entry 50 with +2% gives 51.00. If
		// either value is missing, it shows a dash.
		var outcome = r.Status switch
		{
			ConvergenceStatus.Hit => "✓ HIT · reached " + Money(entry is decimal e && r.MovePct is decimal mv ? e * (1 + mv / 100) : null) + " (" + Pct(r.MovePct ?? 0) + ") at " + Clock(r.ResultAt) + (r.TriggerAt is { } a && r.ResultAt is { } b ? ", " + (int)(b - a).TotalMinutes + " min after entry" : ""),
			ConvergenceStatus.Miss => "✕ MISS · " + (cube.Direction == ConvergenceDirection.Down ? "rose to " : "fell to ") + Money(entry is decimal e && r.MovePct is decimal mv ? e * (1 + mv / 100) : null) + " (" + Pct(r.MovePct ?? 0) + ") at " + Clock(r.ResultAt) + " · hit the fail level before the target",
			ConvergenceStatus.Expired => "⏱ EXP · ended at " + Money(entry is decimal e && r.MovePct is decimal mv ? e * (1 + mv / 100) : null) + " (" + Pct(r.MovePct ?? 0) + ") when the window closed at " + Clock(r.ResultAt) + " · target not reached in time (not a MISS)",
			ConvergenceStatus.NoSetup => "⏱ EXPIRED " + Clock(r.ExpiredAt) + " · L3 wasn't reached within " + cube.WindowMinutes + " min of L1",
			ConvergenceStatus.Pin => "● PIN · waiting for the target until " + Clock(r.Deadline),
			_ => "● WAIT · working through the levels",
		};
		// Gray is used when the status brush isn't a SolidColorBrush, which the muted brush
		// parameter may not be.
		var bg = (statusColor as SolidColorBrush)?.Color ?? Colors.Gray;

		// The same hue is reused at alpha 102 for the border and alpha 24 for the fill.
		stack.Children.Add(new WpfControls.Border { Margin = new Thickness(0, 6, 0, 0), Padding = new Thickness(8, 6, 8, 6), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), BorderBrush = new SolidColorBrush(Color.FromArgb(102, bg.R, bg.G, bg.B)), Background = new SolidColorBrush(Color.FromArgb(24, bg.R, bg.G, bg.B)), Child = new WpfControls.TextBlock { Text = outcome, FontSize = 11.5, Foreground = ink, TextWrapping = TextWrapping.Wrap } });

		// The viral loop: every posted picture names what made it. (Only on the big view - the inline card stays clean.)
		if (full) stack.Children.Add(new WpfControls.TextBlock { Text = "JalteTo · Convergence · Use this cube from the post to try it", FontSize = 9.5, Foreground = muted, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 6, 0, 0) });

		// Full size gets the fixed width and roomier padding; the inline mini-card sizes to its content.
		return new WpfControls.Border { Width = full ? FullWidth : double.NaN, Padding = new Thickness(full ? 12 : 8), CornerRadius = new CornerRadius(full ? 12 : 8), Background = back ?? Brushes.Transparent, BorderBrush = line, BorderThickness = new Thickness(1), Child = stack, Margin = full ? new Thickness(0) : new Thickness(2, 2, 2, 6) };

		// Draws one stage. It captures met, metFill, metLine, ink, muted and line from Build. A
		// null number draws a hollow badge with a dash and an unmet title. A number fills the
		// badge with the met color and uses TextOn for text that stays readable.
		FrameworkElement Level(int? number, string title, string? rule, string state, IReadOnlyList<string> faces, List<string>? metIds, bool single)
		{
			var body = new WpfControls.StackPanel();
			var titleRow = new WpfControls.DockPanel { Margin = new Thickness(0, 0, 0, 5) };
			var stateText = new WpfControls.TextBlock { Text = state, FontSize = 11, Foreground = muted, VerticalAlignment = VerticalAlignment.Center };
			WpfControls.DockPanel.SetDock(stateText, WpfControls.Dock.Right);
			titleRow.Children.Add(stateText);
			var leftRow = new WpfControls.StackPanel { Orientation = WpfControls.Orientation.Horizontal };
			leftRow.Children.Add(new WpfControls.Border
			{
				Width = 16, Height = 16, CornerRadius = new CornerRadius(8), Margin = new Thickness(0, 0, 6, 0), Background = number is null ? Brushes.Transparent : met, BorderBrush = number is null ? muted : met, BorderThickness = new Thickness(number is null ? 1.5 : 0),
				Child = new WpfControls.TextBlock { Text = number?.ToString(CultureInfo.InvariantCulture) ?? "–", FontSize = 9.5, FontWeight = FontWeights.Bold, Foreground = number is null ? muted : ConvergenceChart.TextOn(met), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
			});
			leftRow.Children.Add(new WpfControls.TextBlock { Text = (number is null ? "" : "✓ ") + title, FontWeight = FontWeights.SemiBold, FontSize = 12, Foreground = number is null ? ink : met, VerticalAlignment = VerticalAlignment.Center });
			if (rule is not null) leftRow.Children.Add(new WpfControls.TextBlock { Text = "  " + rule, FontSize = 11, Foreground = muted, VerticalAlignment = VerticalAlignment.Center });
			titleRow.Children.Add(leftRow);
			body.Children.Add(titleRow);

			// Single stages (L1, L3) show their one face full-width, and sets show four faces per
			// row.
			var grid = new WpfControls.Primitives.UniformGrid { Columns = single ? 1 : 4 };
			foreach (var f in faces)
			{
				// A face counts only when its id is in metIds, so a null list leaves every face
				// uncounted.
				var hit = f is not null && metIds?.Contains(f) == true;
				var col = new WpfControls.StackPanel();
				col.Children.Add(new WpfControls.TextBlock { Text = ConvergenceIndicators.Label(f), FontSize = 11, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Foreground = hit ? met : muted });
				// The group line appears only when the group label isn't empty.
				var group = ConvergenceIndicators.Group(f); if (group.Length > 0) col.Children.Add(new WpfControls.TextBlock { Text = group, FontSize = 9, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Foreground = hit ? met : muted, Opacity = 0.8 });
				grid.Children.Add(new WpfControls.Border { Margin = new Thickness(2), Padding = new Thickness(4, 3, 4, 3), CornerRadius = new CornerRadius(7), BorderThickness = new Thickness(1), BorderBrush = hit ? metLine : line, Background = hit ? metFill : Brushes.Transparent, Child = col, ToolTip = (hit ? "Counted: " : "Didn't count: ") + ConvergenceIndicators.Label(f) });
			}
			body.Children.Add(grid);
			return new WpfControls.Border { Margin = new Thickness(0, 0, 0, 6), Padding = new Thickness(7, 6, 7, 5), CornerRadius = new CornerRadius(9), BorderBrush = number is null ? line : metLine, BorderThickness = new Thickness(number is null ? 1 : 1.5), Child = body };
		}
	}

	// The card's own view buttons (no new settings - they're the user's visual choice; "Larger" opens it full size).
	private static FrameworkElement Toolbar(ConvergenceCardView view, Action<bool, bool> changed, Brush ink, Brush muted, Brush line)
	{
		var panel = new WpfControls.WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
		// These two brushes are built and frozen again on each toolbar build.
		var on = Freeze("#2EE6C5"); var onBack = Freeze("#0F3A35");
		WpfControls.Border pill(string text, bool active, string tip, Action click)
		{
			var b = new WpfControls.Border { CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(1), Padding = new Thickness(8, 2, 8, 3), Margin = new Thickness(0, 0, 6, 0), Cursor = System.Windows.Input.Cursors.Hand, ToolTip = tip };
			b.BorderBrush = active ? on : line; b.Background = active ? onBack : Brushes.Transparent;
			b.Child = new WpfControls.TextBlock { Text = text, FontSize = 11.5, Foreground = active ? on : ink };
			// The click is marked handled so it doesn't also reach handlers on the card's parent
			// elements.
			b.MouseLeftButtonUp += (_, e) => { e.Handled = true; click(); };
			return b;
		}
		// Clear toggles and keeps the fit choice. Fit: Price and All levels both set the same
		// flag, to true and to false, so exactly one of them shows active.
		panel.Children.Add(pill("◐ Clear view", view.Clear, "High-contrast view, whatever the color scheme (remembered)", () => changed(!view.Clear, view.FitPrice)));
		panel.Children.Add(pill("Fit: Price", view.FitPrice, "Scale the chart to the price action; target / fail off the chart show as edge tags", () => changed(view.Clear, true)));
		panel.Children.Add(pill("All levels", !view.FitPrice, "Always show the target and fail lines (flatter price line)", () => changed(view.Clear, false)));
		// Larger is shown only when the host supplies an action, and it never shows as active.
		if (view.Larger is { } larger) panel.Children.Add(pill("⤢ Larger", false, "Open this card full size", larger));
		return panel;
	}

	private static FrameworkElement Section(string title, string? note, Brush muted)
	{
		// The note is docked right first, so the title takes the remaining space on the left.
		var d = new WpfControls.DockPanel { Margin = new Thickness(0, 8, 0, 5) };
		if (note is not null) { var n = new WpfControls.TextBlock { Text = note, FontSize = 10.5, Foreground = muted }; WpfControls.DockPanel.SetDock(n, WpfControls.Dock.Right); d.Children.Add(n); }
		d.Children.Add(new WpfControls.TextBlock { Text = title, FontSize = 10.5, FontWeight = FontWeights.SemiBold, Foreground = muted });
		return d;
	}

	private static WpfControls.Border Boxed(UIElement child, Brush line)
	{
		// Gives a child the card's standard thin rounded frame, used here around the full-size
		// rules grid.
		return new WpfControls.Border { Padding = new Thickness(8, 6, 8, 6), CornerRadius = new CornerRadius(9), BorderBrush = line, BorderThickness = new Thickness(1), Child = child };
	}
}
