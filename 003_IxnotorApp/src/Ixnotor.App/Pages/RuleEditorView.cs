/*
 * Lists the session's organization rules, lets one at a time expand into a full editor, and writes
 * every edit back to the session as a whole-rule transform. Render rebuilds the entire tree from
 * Session.Rules on each call. Edits pass through Save, which raises _saving so the session's
 * Changed event does not redraw; the caller then renders itself. Typing is batched differently:
 * EditText chains updates into _pendingText behind a 500 ms one-shot timer, and FlushText runs
 * them before any other edit, navigation, unload or focus loss. Hit counts for the open rule come
 * from a background task and are cached in _reach until the next save or open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Ixnotor.App.Controls;
using Ixnotor.Core.Models;
using Ixnotor.Core.Rules;
using Ixnotor.Platform.Session;
using Windows.Storage.Pickers;
using Color = Windows.UI.Color;

namespace Ixnotor.App.Pages;

public sealed class RuleEditorView : Grid
{
	/// <summary>
	/// Read through App.Session on every access rather than held in a field.
	/// </summary>
	static IxnotorSession Session => App.Session;
	/// <summary>
	/// Null hides the back button and sets a larger top margin on the page, 18 instead of 10.
	/// </summary>
	readonly Action? _back;
	/// <summary>
	/// Id of the single expanded rule; null means every row is collapsed.
	/// </summary>
	Guid? _open;
	/// <summary>
	/// True only while a Save runs, so OnChanged can ignore notifications caused by this view's own
	/// writes.
	/// </summary>
	bool _saving;
	/// <summary>
	/// Last import or export message, kept across renders and drawn under the header until another
	/// import or export replaces it.
	/// </summary>
	string? _status;
	/// <summary>
	/// One-shot timer restarted on every keystroke, so it fires only after 500 ms without typing.
	/// </summary>
	readonly DispatcherQueueTimer _typing;
	/// <summary>
	/// Queued text updates composed into one chain, oldest first; null when nothing is waiting.
	/// </summary>
	Action? _pendingText;
	(Guid Id, int Reach, int Claimed, int Measured)? _reach;
	/// <summary>
	/// Rule whose reach count is currently running. It stops each Render of the same rule from
	/// launching another task while the count is in flight; the finished result goes into the tuple
	/// above.
	/// </summary>
	Guid? _reachCounting;
	/// <summary>
	/// Width of the left column that holds the AND/OR label; scoped exclusions use it as their
	/// indent so they line up with the condition rows.
	/// </summary>
	const double GutterWidth = 48.0;

	/// <summary>
	/// A newRule view adds a default rule before it is shown and opens it at once. The timer comes
	/// from the current thread's DispatcherQueue, so the view has to be constructed on a UI thread
	/// that has one.
	/// </summary>
	public RuleEditorView(Action? back, Guid? open = null, bool newRule = false)
	{
		_back = back;
		_open = open;
		_typing = DispatcherQueue.GetForCurrentThread().CreateTimer();
		_typing.Interval = TimeSpan.FromMilliseconds(500);
		_typing.IsRepeating = false;
		// The timer only flushes; the actual writes happen inside the queued closures.
		_typing.Tick += (_, _) => FlushText();

		if (newRule)
		{
			var rule = RuleEditing.NewRule(L.P("新规则"), L.P("文档/PDF"));
			// Nothing is subscribed to Changed yet, and Save suppresses it anyway; the first draw
			// happens in Loaded.
			Save(() => Session.AddRule(rule));
			_open = rule.Id;
		}
		Loaded += (_, _) =>
		{
			// Subscribing on Loaded and unsubscribing on Unloaded keeps the session from holding a
			// detached view that still redraws.
			Session.Changed += OnChanged;
			Render();
		};
		Unloaded += (_, _) =>
		{
			// Flush before unsubscribing so typing done in the last half second still reaches the
			// session.
			FlushText();
			Session.Changed -= OnChanged;
		};
		// Brushes are looked up from the theme when each element is built, so a theme switch needs
		// a full rebuild.
		ActualThemeChanged += (_, _) => Render();
	}
	/// <summary>
	/// Redraws for session changes made outside this view. Its own writes come in while _saving is
	/// true and are skipped, because the caller renders afterwards.
	/// </summary>
	void OnChanged()
	{
		if (!_saving)
			App.OnUi(Render);
	}
	void Save(Action change)
	{
		// Any write can change what the rule matches, so the cached reach result is dropped here
		// and recounted on the next render.
		_saving = true;
		_reach = null;
		// The finally block resets the flag even when the change throws; otherwise the view would
		// stop reacting to the session.
		try { change(); }
		finally { _saving = false; }
	}
	/// <summary>
	/// Immediate edits for pickers, menus and buttons. Typing queued earlier is flushed first
	/// because many transforms are positional. Typed text for condition 2 followed by "move up"
	/// must land before the move; if it ran after, it would overwrite the condition that moved into
	/// slot 2.
	/// </summary>
	void Edit(Guid id, Func<OrganizationRule, OrganizationRule> change)
	{
		FlushText();
		Save(() => Session.UpdateRule(id, change));
		// Save suppressed the Changed redraw, so the new state is drawn here.
		Render();
	}
	// Switches apply immediately; the hints, health notes and switches that
	// read their flags are drawn again.
	void Toggle(Guid id, Func<OrganizationRule, OrganizationRule> change)
	{
		FlushText();
		Save(() => Session.UpdateRule(id, change));
		Render();
	}

	// Typing saves on a short timer instead of per key.
	void EditText(Guid id, Func<OrganizationRule, OrganizationRule> change)
	{
		// Each keystroke queues a full snapshot of the box's text, so for one field the latest
		// closure wins. Chaining onto the previous closure still keeps edits to other fields made
		// in the same window: a name typed and then a condition value within 500 ms are both
		// applied, in order.
		var previous = _pendingText;
		_pendingText = () =>
		{
			previous?.Invoke();
			// The typing path saves but never renders. A redraw would rebuild the TextBox under
			// the cursor and lose focus mid-word; this is why text uses a timer instead of Edit.
			Save(() => Session.UpdateRule(id, change));
		};
		// Stop then Start restarts the countdown, so the save waits for 500 ms of quiet after the
		// last key.
		_typing.Stop();
		_typing.Start();
	}
	/// <summary>
	/// Runs the queued chain at most once.
	/// </summary>
	void FlushText()
	{
		_typing.Stop();
		var pending = _pendingText;
		// Cleared before invoking, so a flush reached while the chain runs finds nothing queued
		// and nothing is applied twice.
		_pendingText = null;
		pending?.Invoke();
	}
	/// <summary>
	/// Linear search over the session's rules; returns null when the id is absent.
	/// </summary>
	static OrganizationRule? Find(Guid id) =>
		Session.Rules.FirstOrDefault(r => r.Id == id);
	void Render()
	{
		// Everything, including the scroller, is rebuilt from scratch, so no element or control
		// state survives a render. Only the fields of this class carry state from one render to
		// the next.
		Children.Clear();
		var content = new StackPanel
		{
			MaxWidth = 760,
			Margin = new Thickness(40, _back == null ? 18 : 10, 40, 40),
			Spacing = 4,
		};
		if (_back != null)
		{
			// Leaving flushes first, so the last typed text is saved before the page goes away.
			var back = Buttons.Text(this, "", (_, _) => { FlushText(); _back(); });
			back.Content = new StackPanel
			{
				Orientation = Orientation.Horizontal,
				Spacing = 6,
				Children =
				{
					new TablerIcon
					{
						Symbol = "chevron-left",
						Size = 14,
						Foreground = Theme.Brush(this, "IxnotorSecondaryText"),
					},
					new TextBlock
					{
						Text = L.P("整理"),
						Style = Theme.TextStyle("IxnotorBody"),
						FontWeight = FontWeights.SemiBold,
						Foreground = Theme.Brush(this, "IxnotorSecondaryText"),
					},
				},
			};
			back.Height = 28;
			back.Padding = new Thickness(0, 0, 8, 0);
			back.HorizontalAlignment = HorizontalAlignment.Left;
			content.Children.Add(back);
		}
		var header = new Grid
		{
			Margin = new Thickness(0, 14, 0, 12),
			ColumnSpacing = 8,
		};
		// Three columns: the title stretches, the new-rule and more buttons size to their content.
		header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		header.Children.Add(new TextBlock
		{
			Text = L.P("自定义条件和动作"),
			Style = Theme.TextStyle("IxnotorTitle"),
			VerticalAlignment = VerticalAlignment.Center,
		});
		var add = Buttons.Secondary(this, L.P("新建规则"), (_, _) => AddRule(), 30);
		Grid.SetColumn(add, 1);
		header.Children.Add(add);
		var more = IconButton("dots", L.P("更多操作"), null);
		var menu = new MenuFlyout();
		menu.Items.Add(MenuItem(L.P("导入规则"), async () => await ImportAsync()));
		var export = MenuItem(L.P("导出规则"), async () => await ExportAsync());
		// Export is offered only when there is something to write, meaning at least one rule or
		// one global exclusion.
		export.IsEnabled = Session.Rules.Count > 0 || Session.Exclusions.Count > 0;
		menu.Items.Add(export);
		menu.Items.Add(new MenuFlyoutSeparator());
		var templates = new MenuFlyoutSubItem { Text = L.P("从模板新建") };
		// Templates() is enumerated again on every render, so each draw builds fresh template rule
		// objects.
		foreach (var template in Templates())
		{
			var item = MenuItem(template.Title, () => AddRule(template.Rule));
			ToolTipService.SetToolTip(item, template.Subtitle);
			templates.Items.Add(item);
		}
		menu.Items.Add(templates);
		more.Flyout = menu;
		Grid.SetColumn(more, 2);
		header.Children.Add(more);
		content.Children.Add(header);

		if (_status is { } status)
		{
			content.Children.Add(new TextBlock
			{
				Text = status,
				Style = Theme.TextStyle("IxnotorCaption"),
				Foreground = Theme.Brush(this, "IxnotorSubtleText"),
				TextWrapping = TextWrapping.Wrap,
				Margin = new Thickness(0, -4, 0, 8),
			});
		}

		// Negative side margins cancel the rows' 16 px padding: row text lines up with the header
		// while the hover and open backgrounds reach past it.
		var list = new StackPanel
		{
			Spacing = 2,
			Margin = new Thickness(-16, 0, -16, 0),
		};
		foreach (var rule in Session.Rules)
			list.Children.Add(rule.Id == _open ? OpenRule(rule) : ClosedRule(rule));
		content.Children.Add(list);
		Children.Add(PageScroller.Wrap(content));
	}
	/// <summary>
	/// With no template argument, this creates the same default rule the constructor uses. The new
	/// rule becomes the open one, which collapses whatever was open before.
	/// </summary>
	void AddRule(OrganizationRule? from = null)
	{
		FlushText();
		var rule = from ?? RuleEditing.NewRule(L.P("新规则"), L.P("文档/PDF"));
		Save(() => Session.AddRule(rule));
		_open = rule.Id;
		Render();
	}
	/// <summary>
	/// Four fixed presets built through Preset. The installer preset passes an extra msi condition,
	/// so Preset switches it to match-any: exe or msi. The large-file and duplicate presets turn
	/// background execution off, so they only act on explicit runs.
	/// </summary>
	static IEnumerable<Template> Templates()
	{
		yield return new(L.P("PDF 归档"), L.P("扩展名 pdf -> 文档/PDF"),
			Preset(L.P("PDF 归档"), RuleConditionKind.FileExtension, "pdf", RuleActionKind.MoveToFolder, L.P("文档/PDF")));
		yield return new(L.P("安装包归档"), "exe / msi -> " + L.P("归档/安装包"),
			Preset(L.P("安装包归档"), RuleConditionKind.FileExtension, "exe", RuleActionKind.CopyToFolder,
				L.P("归档/安装包"),
				[new() { Kind = RuleConditionKind.FileExtension, Value = "msi" }]));
		yield return new(L.P("大文件复查"), L.P("大于 500 MB -> 待复查标签"),
			Preset(L.P("大文件复查"), RuleConditionKind.LargerThanMB, "500", RuleActionKind.AssignLocalTag,
				L.P("待复查")) with
			{ AllowsBackgroundExecution = false });
		yield return new(L.P("重复文件复查"), L.P("重复文件 -> 待复查标签"),
			Preset(L.P("重复文件复查"), RuleConditionKind.IsDuplicateFile, "", RuleActionKind.AssignLocalTag,
				L.P("待复查"), strategy: RuleConflictStrategy.StopAfterMatch) with
			{ AllowsBackgroundExecution = false });
	}
	// A rule wears its own name; the condition summary takes the subtitle.
	// An untitled rule has no honest name, so it says so.
	string DisplayName(OrganizationRule rule) =>
		string.IsNullOrWhiteSpace(rule.Name) ? L.P("未命名规则") : rule.Name.Trim();
	/// <summary>
	/// Collapsed row: name, natural-language summary (also the tooltip, since the line is trimmed),
	/// an unsupported note when needed, an expand chevron and the enable switch. Both the text and
	/// the chevron open the rule.
	/// </summary>
	Grid ClosedRule(OrganizationRule rule)
	{
		var row = new Grid
		{
			ColumnSpacing = 4,
			MinHeight = 56,
			Padding = new Thickness(16, 8, 16, 8),
			CornerRadius = new CornerRadius(10),
			Background = Clear,
		};
		row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		var text = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
		text.Children.Add(new TextBlock
		{
			Text = DisplayName(rule),
			Style = Theme.TextStyle("IxnotorBody"),
			FontWeight = FontWeights.SemiBold,
			TextTrimming = TextTrimming.CharacterEllipsis,
			Foreground = Theme.Brush(this, "IxnotorText"),
		});
		var subtitle = RuleSummary.Natural(rule);
		text.Children.Add(new TextBlock
		{
			Text = subtitle,
			Style = Theme.TextStyle("IxnotorCaption"),
			TextTrimming = TextTrimming.CharacterEllipsis,
			Foreground = Theme.Brush(this, "IxnotorSubtleText"),
		});
		ToolTipService.SetToolTip(text, subtitle);
		UnsupportedNote(rule, text);
		row.Children.Add(text);
		var expand = IconButton("chevron-down", L.P("展开规则"),
			() => Open(rule.Id));
		Grid.SetColumn(expand, 1);
		row.Children.Add(expand);
		var enabled = EnabledSwitch(rule);
		Grid.SetColumn(enabled, 2);
		row.Children.Add(enabled);
		// Hover is drawn by hand because the row is a plain Grid with no pointer-over visual
		// state.
		row.PointerEntered += (_, _) =>
			row.Background = Theme.Brush(this, "IxnotorControlFill");
		row.PointerExited += (_, _) => row.Background = Clear;
		text.Tapped += (_, _) => Open(rule.Id);
		return row;
	}
	/// <summary>
	/// Switching rules flushes first, so typing in the rule being collapsed still lands. It also
	/// drops the cached reach result so the newly opened rule gets its own count.
	/// </summary>
	void Open(Guid? id)
	{
		FlushText();
		_open = id;
		_reach = null;
		Render();
	}

	ToggleSwitch EnabledSwitch(OrganizationRule rule)
	{
		// The switch saves through Toggle. Its enabled state follows the rule: supported rules can
		// always be switched, an unsupported rule that is off is locked, and an unsupported rule
		// that is on stays live so it can still be turned off.
		var toggle = Switches.Make(this, rule.IsEnabled,
			on => Toggle(rule.Id, r => r with { IsEnabled = on }),
			DisplayName(rule));
		// A rule this machine can never run can't be switched on either.
		toggle.IsEnabled = rule.IsSupportedOnWindows || rule.IsEnabled;
		return toggle;
	}
	/// <summary>
	/// Adds nothing for supported rules; otherwise lists, comma-joined, what this machine cannot
	/// run.
	/// </summary>
	void UnsupportedNote(OrganizationRule rule, Panel into)
	{
		if (rule.IsSupportedOnWindows) return;
		into.Children.Add(new TextBlock
		{
			Text = L.F("此电脑不支持：%@",
				string.Join(", ", RuleSummary.Unsupported(rule))),
			Style = Theme.TextStyle("IxnotorCaption"),
			Foreground = Theme.Brush(this, "IxnotorWarning"),
			TextWrapping = TextWrapping.Wrap,
		});
	}
	/// <summary>
	/// Expanded editor. Its header row has the name field in a star column, followed by auto
	/// columns for dry run, collapse, delete and the switch. A modified preset gets one more column
	/// for the restore button. Below the header come the unsupported note, health notes, WHEN, THEN
	/// and the options.
	/// </summary>
	Grid OpenRule(OrganizationRule rule)
	{
		var row = new Grid
		{
			Padding = new Thickness(16),
			CornerRadius = new CornerRadius(10),
			Background = Tint(),
		};
		var content = new StackPanel { Spacing = 22 };
		// The name reads as a title; everything else here is a control.
		var top = new Grid { ColumnSpacing = 4 };
		top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		// The name is typed text, so it goes through EditText and the 500 ms timer.
		var name = Field(rule.Name, L.P("规则名称"),
			text => EditText(rule.Id, r => r with { Name = text }));
		// The name is the one thing that identifies a rule, so it reads as
		// a title rather than another field.
		name.FontSize = 16;
		name.Margin = new Thickness(0, 0, 8, 0);
		top.Children.Add(name);
		if (Session.IsModifiedPreset(rule))
		{
			// The button's own click handler is empty; clicking it opens the confirmation flyout
			// assigned to it below.
			var revert = Buttons.Secondary(this, L.P("恢复默认"), (_, _) => { }, 30);
			var panel = new StackPanel { Spacing = 10, MaxWidth = 280 };
			panel.Children.Add(new TextBlock
			{
				Text = L.P("恢复为默认设置？"),
				Style = Theme.TextStyle("IxnotorBody"),
				FontWeight = FontWeights.SemiBold,
				TextWrapping = TextWrapping.Wrap,
			});
			panel.Children.Add(new TextBlock
			{
				Text = L.P("你对这条规则做的修改会被覆盖，之后仍然可以再改。"),
				Style = Theme.TextStyle("IxnotorCaption"),
				TextWrapping = TextWrapping.Wrap,
			});
			var flyout = new Flyout { Content = panel };
			// It rewrites the rule, which is what makes it worth being asked
			// first; the confirming action is the button's filled form.
			var confirm = Buttons.Primary(this, L.P("恢复默认"), (_, _) =>
			{
				// Hide the flyout, flush any queued typing so it is not applied over the restored
				// rule afterwards, restore the default, then redraw.
				flyout.Hide();
				FlushText();
				Save(() => Session.RestoreDefault(rule.Id));
				Render();
			});
			confirm.HorizontalAlignment = HorizontalAlignment.Right;
			panel.Children.Add(confirm);
			revert.Flyout = flyout;
			revert.Margin = new Thickness(0, 0, 4, 0);
			revert.VerticalAlignment = VerticalAlignment.Center;
			var group = new StackPanel { Orientation = Orientation.Horizontal };
			group.Children.Add(revert);
			// A new column goes in at index 1. Any header child already at column 1 or beyond
			// moves one place to the right to make room.
			top.ColumnDefinitions.Insert(1, new ColumnDefinition { Width = GridLength.Auto });
			foreach (var child in top.Children.OfType<FrameworkElement>())
			{
				if (Grid.GetColumn(child) >= 1)
					Grid.SetColumn(child, Grid.GetColumn(child) + 1);
			}
			Grid.SetColumn(group, 1);
			top.Children.Add(group);
		}
		// Always lands on the column after the name, and after the restore group when there is
		// one. With 5 columns this gives 1, so the controls sit in 1 to 4; with 6 it gives 2, so
		// they sit in 2 to 5.
		var column = top.ColumnDefinitions.Count - 4;
		var dryRun = Buttons.Secondary(this, L.P("Dry Run"),
			(_, _) => { FlushText(); App.Window.ShowOverlay(new DryRunPanel(rule.Id)); }, 36);
		dryRun.Margin = new Thickness(0, 0, 4, 0);
		dryRun.VerticalAlignment = VerticalAlignment.Center;
		ToolTipService.SetToolTip(dryRun, L.P("生成 Dry Run 复查"));
		Grid.SetColumn(dryRun, column);
		top.Children.Add(dryRun);
		var collapse = IconButton("chevron-up", L.P("收起规则"), () => Open(null));
		Grid.SetColumn(collapse, column + 1);
		top.Children.Add(collapse);
		var delete = IconButton("trash", L.P("删除规则"),
			() => { _pendingText = null; _typing.Stop(); Save(() => Session.RemoveRule(rule.Id)); _open = null; Render(); }, "IxnotorDanger");
		Grid.SetColumn(delete, column + 2);
		top.Children.Add(delete);
		var enabled = EnabledSwitch(rule);
		// The switch reaches the edge its padding sets.
		enabled.Margin = new Thickness(8, -3, -12, -3);
		Grid.SetColumn(enabled, column + 3);
		top.Children.Add(enabled);
		content.Children.Add(top);
		if (!rule.IsSupportedOnWindows)
		{
			// The toggle already says no; here is why.
			var unsupported = new StackPanel { Margin = new Thickness(0, -14, 0, 0) };
			UnsupportedNote(rule, unsupported);
			content.Children.Add(unsupported);
		}
		if (Health(rule) is { } health)
			content.Children.Add(health);
		content.Children.Add(When(rule));
		content.Children.Add(Then(rule));
		content.Children.Add(Options(rule));
		row.Children.Add(content);
		return row;
	}

	/// <summary>
	/// Builds the notes panel from two sources: structural issues reported by RuleHealth, and two
	/// notes derived from the cached reach count. When no count is cached for this rule, it starts
	/// one in the background and the reach notes appear on the render that follows. Returns null
	/// when there is nothing to show.
	/// </summary>
	StackPanel? Health(OrganizationRule rule)
	{
		var issues = new List<(string, string, string, string)>(
			from issue in RuleHealth.Structural(rule)
			let words = Words(issue)
			select (issue.Severity == RuleHealthSeverity.Danger ? "alert-triangle" : "info-circle",
			words.Heading, words.Detail,
			issue.Severity == RuleHealthSeverity.Danger ? "IxnotorDanger" : "IxnotorWarning"));
		if (_reach is { } reach && reach.Id == rule.Id)
		{
			// The no-hits note needs a scan that measured at least one file; with Measured 0
			// nothing is known, so nothing is said.
			if (rule.IsEnabled &&
				reach.Measured > 0 && reach.Reach == 0)
				issues.Add(("info-circle", L.P("当前没有命中文件"),
					L.P("规则结构有效，但当前扫描结果中没有文件满足条件。"),
					"IxnotorSubtleText"));
			// Files that match but are claimed by a higher rule. Reach 12 and Claimed 9 gives a
			// warning about 3 files.
			if (rule.IsEnabled && reach.Reach > reach.Claimed)
				issues.Add(("alert-triangle", L.P("存在优先级拦截"),
					L.F("有 %d 个文件命中更高优先级的停止规则，当前规则不会处理这些文件。",
						reach.Reach - reach.Claimed), "IxnotorWarning"));
		}
		else if (_reachCounting != rule.Id)
		{
			// Set before starting the task, so every render during the count falls into neither
			// branch and launches nothing more.
			_reachCounting = rule.Id;
			var subject = rule.Id;
			Task.Run(() => Session.RuleReach(subject)).ContinueWith(task =>
				App.OnUi(() =>
				{
					_reachCounting = null;
					// The result is kept only if the task succeeded and the same rule is still
					// open. _reachCounting is cleared either way, so after a failure a later
					// render starts a new count.
					if (task.IsCompletedSuccessfully && _open == subject)
					{
						_reach = (subject, task.Result.Reach,
							task.Result.Claimed, task.Result.Measured);
						// This render finds _reach for the rule and draws the reach notes without
						// starting another task.
						Render();
					}
				}));
		}
		if (issues.Count == 0) return null;
		// The negative top margin tightens the gap to the header above.
		var panel = new StackPanel { Spacing = 8, Margin = new Thickness(0, -8, 0, 0) };
		foreach (var (icon, heading, detail, tone) in issues)
		{
			var note = new Grid { ColumnSpacing = 10 };
			note.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			note.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			note.Children.Add(new TablerIcon
			{
				Symbol = icon,
				Size = 15,
				Foreground = Theme.Brush(this, tone),
				VerticalAlignment = VerticalAlignment.Top,
				Margin = new Thickness(0, 2, 0, 0),
			});
			var stack = new StackPanel { Spacing = 1 };
			stack.Children.Add(new TextBlock
			{
				Text = heading,
				Style = Theme.TextStyle("IxnotorBody"),
				FontWeight = FontWeights.SemiBold,
				Foreground = Theme.Brush(this, "IxnotorText"),
				TextWrapping = TextWrapping.Wrap,
			});
			stack.Children.Add(new TextBlock
			{
				Text = detail,
				Style = Theme.TextStyle("IxnotorCaption"),
				Foreground = Theme.Brush(this, "IxnotorSubtleText"),
				TextWrapping = TextWrapping.Wrap,
			});
			Grid.SetColumn(stack, 1);
			note.Children.Add(stack);
			panel.Children.Add(note);
		}
		return panel;
	}

	// The structural facts, in the editor's own terms: what is missing
	// and where, never the engine's terse RuleHealthCode names.
	static (string Heading, string Detail) Words(RuleHealthIssue issue)
	{
		// Multi-step actions name the step by number; a single action is simply called the action.
		string step() => issue.StepCount > 1
			? L.F("第 %d 步", issue.Number) : L.P("动作");
		// Empty when the issue carries no condition kind.
		string kind() => issue.Kind is { } k ? L.P(RuleSummary.Raw(k)) : "";
		// Any code not matched by a named arm falls to the last one.
		return issue.Code switch
		{
			RuleHealthCode.EmptyName => (L.P("规则名称为空"),
				L.P("补充名称后更容易在 Dry Run、日志和菜单栏中识别这条规则。")),
			RuleHealthCode.ConditionMissingValue => (L.F("%@ 条件缺少值", kind()),
				L.P("空条件不会命中文件，补全后再执行整理。")),
			RuleHealthCode.InvalidRegex => (L.P("正则表达式无效"),
				L.F("无法解析：%@。这些值不会命中文件。", issue.Values ?? "")),
			RuleHealthCode.NeedsNumber => (L.F("%@ 需要数字", kind()),
				L.P("请输入纯数字，例如 30 或 500。")),
			RuleHealthCode.EmptyGroup =>
				(L.F("条件组 %d 为空", issue.Number),
				L.P("空条件组永远不会满足，请添加条件或移除该条件组。")),
			RuleHealthCode.UnsafeAction =>
				(L.F("%@目标为空", step()),
				L.P("移动或复制动作需要明确目标文件夹。")),
			RuleHealthCode.EmptyAction =>
				(L.F("%@缺少自动化内容", step()),
				L.P("请填写脚本内容或快捷指令名称。")),
			_ => (L.P("后台允许高风险动作"),
				L.P("监听命中后会直接执行废纸篓、永久删除或自动化动作，请确认条件足够精确。")),
		};
	}
	/// <summary>
	/// A title cell shared by the WHEN label and a right-aligned match-mode picker. After it come
	/// the top-level conditions, then each group, then the add buttons and any scoped exclusions.
	/// The rule's match mode picks the AND or OR label shown between top-level items.
	/// </summary>
	StackPanel When(OrganizationRule rule)
	{
		var section = new StackPanel { Spacing = 8 };
		var title = new Grid();
		title.Children.Add(SectionTitle("WHEN"));
		var mode = MatchMode(rule.MatchMode,
			value => Edit(rule.Id, r => r with { MatchMode = value }));
		mode.HorizontalAlignment = HorizontalAlignment.Right;
		title.Children.Add(mode);
		section.Children.Add(title);
		var relation = rule.MatchMode == RuleMatchMode.All ? "AND" : "OR";
		var conditions = RuleEditing.Conditions(rule);
		// Top-level conditions pass group -1. The first has no relation label; every later one
		// shows the rule's AND or OR.
		for (var index = 0; index < conditions.Count; index++)
		{
			section.Children.Add(ConditionRow(rule.Id, -1, index, conditions.Count,
				conditions[index], index == 0 ? null : relation));
		}
		for (var group = 0; group < rule.ConditionGroups.Count; group++)
		{
			// Each group is one more operand of the rule's relation, so every group gets the
			// label, including the first one.
			section.Children.Add(Gutter(relation, GroupPanel(rule, group)));
		}
		var add = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 4,
			Margin = new Thickness(38, 2, 0, 0),
		};
		// New conditions start as NameContains, with no value.
		add.Children.Add(AddButton(L.P("添加条件"),
			() => Edit(rule.Id, r => RuleEditing.WithConditions(r,
				[.. RuleEditing.Conditions(r), new() { Kind = RuleConditionKind.NameContains }]))));
		add.Children.Add(AddButton(L.P("添加条件组"),
			() => Edit(rule.Id, r => r with { ConditionGroups =
				[.. r.ConditionGroups, new RuleConditionGroup()] })));
		add.Children.Add(AddButton(L.P("添加此规则排除"),
			() => Edit(rule.Id, r => r with { Exclusions =
				[.. r.Exclusions, new ExclusionRule { Kind = ExclusionKind.NameContains }] })));
		section.Children.Add(add);
		// Scoped exclusions appear only once there is at least one, indented to the conditions'
		// column.
		if (rule.Exclusions.Count > 0)
		{
			var scoped = new StackPanel
			{
				Spacing = 6,
				Margin = new Thickness(GutterWidth, 10, 0, 0),
			};
			scoped.Children.Add(new TextBlock
			{
				Text = L.P("此规则排除"),
				Style = Theme.TextStyle("IxnotorBody"),
				FontWeight = FontWeights.SemiBold,
				Foreground = Theme.Brush(this, "IxnotorText"),
			});
			scoped.Children.Add(Caption(L.P("只影响当前规则。命中后会跳过当前规则，但其他规则仍可继续匹配。")));
			for (var index = 0; index < rule.Exclusions.Count; index++)
				scoped.Children.Add(ExclusionRow(rule, index));
			section.Children.Add(scoped);
		}
		return section;
	}
	/// <summary>
	/// Two columns, a fixed 48 px gutter and the content. A null relation leaves the gutter empty
	/// but keeps the indent.
	/// </summary>
	static Grid Gutter(string? relation, FrameworkElement content)
	{
		var grid = new Grid();
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(GutterWidth) });
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		if (relation is not null)
		{
			grid.Children.Add(new TextBlock
			{
				Text = relation,
				Style = Theme.TextStyle("IxnotorLabel"),
				VerticalAlignment = VerticalAlignment.Top,
				Margin = new Thickness(0, 8, 0, 0),
			});
		}
		Grid.SetColumn(content, 1);
		grid.Children.Add(content);
		return grid;
	}
	/// <summary>
	/// One row serves both lists: group -1 is the rule's top-level conditions, and 0 or more is an
	/// index into ConditionGroups. Index and count decide which menu items are enabled, and the row
	/// writes back to the same list through ConditionList and WithConditionList.
	/// </summary>
	Grid ConditionRow(Guid id, int group, int index, int count, RuleCondition condition, string? relation)
	{
		var grid = new Grid { ColumnSpacing = 8 };
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		// The current kind stays in the list even when it is no longer offered. Without it IndexOf
		// would return -1 and the picker would show no selection.
		var kinds = Enum.GetValues<RuleConditionKind>()
			.Where(k => RuleSummary.Offered(k) || k == condition.Kind).ToList();
		var kind = Picker(kinds.Select(k => L.P(RuleSummary.Raw(k))), kinds.IndexOf(condition.Kind), L.P("条件"), 150);
		// Picker sets SelectedIndex before this handler is attached, so drawing the row does not
		// save anything.
		kind.SelectionChanged += (_, _) => Change(c => c with { Kind = kinds[kind.SelectedIndex] });
		grid.Children.Add(kind);
		var op = Picker([RuleSummary.Positive(condition.Kind), RuleSummary.Negative(condition.Kind)],
			condition.IsNegated == true ? 1 : 0, L.P("条件"), minWidth: 120);
		op.SelectionChanged += (_, _) => Change(c => c with { IsNegated = op.SelectedIndex == 1 });
		Grid.SetColumn(op, 1);
		grid.Children.Add(op);
		// Kinds that take no value show their placeholder as plain text instead of an input.
		FrameworkElement value = RuleKindSupport.RequiresValue(condition.Kind)
			? Field(condition.Value, RuleSummary.Placeholder(condition.Kind),
				text => Change(c => c with { Value = text }, typing: true))
			: Caption(RuleSummary.Placeholder(condition.Kind));
		value.VerticalAlignment = VerticalAlignment.Center;
		Grid.SetColumn(value, 2);
		grid.Children.Add(value);
		var menu = new MenuFlyout();
		var up = MenuItem(L.P("上移"), () => Edit(id,
			r => WithConditionList(r, group, RuleEditing.Move(ConditionList(r, group), index, -1))));
		up.IsEnabled = index > 0;
		var down = MenuItem(L.P("下移"), () => Edit(id,
			r => WithConditionList(r, group, RuleEditing.Move(ConditionList(r, group), index, 1))));
		// Up and down are disabled at the ends of the list, e.g. with count 3, index 2 cannot move
		// down.
		down.IsEnabled = index < count - 1;
		var remove = MenuItem(L.P("移除条件"), () => Edit(id,
			r => WithConditionList(r, group, RuleEditing.RemoveAt(ConditionList(r, group), index))));
		// The last top-level condition cannot be removed. A group's conditions can all go, after
		// which the group draws its empty caption.
		remove.IsEnabled = group >= 0 || count > 1;
		menu.Items.Add(up);
		menu.Items.Add(down);
		menu.Items.Add(MenuItem(L.P("复制条件"), () => Edit(id,
			r => WithConditionList(r, group, RuleEditing.Duplicate(ConditionList(r, group), index, RuleEditing.Copy)))));
		menu.Items.Add(new MenuFlyoutSeparator());
		menu.Items.Add(remove);
		var more = IconButton("dots", L.P("更多操作"), null);
		more.Flyout = menu;
		Grid.SetColumn(more, 3);
		grid.Children.Add(more);
		// Group rows are not wrapped in a gutter, since the group panel already sits in one.
		return group >= 0 ? grid : Gutter(relation, grid);

		// The transform reads the list at the moment it is applied and does nothing if the index
		// has gone out of range. A flush that arrives after the list shrank then leaves the rule
		// unchanged instead of throwing.
		void Change(Func<RuleCondition, RuleCondition> change, bool typing = false)
		{
			var mutate = new Func<OrganizationRule, OrganizationRule>(r =>
			{
				var list = ConditionList(r, group);
				return index >= list.Count ? r :
					WithConditionList(r, group, RuleEditing.Replace(list, index, change(list[index])));
			});
			if (typing) EditText(id, mutate);
			else Edit(id, mutate);
		}
	}
	/// <summary>
	/// Group conditions are copied into a new list; the top-level list comes from
	/// RuleEditing.Conditions.
	/// </summary>
	static List<RuleCondition> ConditionList(OrganizationRule rule, int group) =>
		group >= 0 ? [.. rule.ConditionGroups[group].Conditions] : RuleEditing.Conditions(rule);
	/// <summary>
	/// The inverse of ConditionList: replaces the group's conditions via a with-copy, or stores the
	/// top-level list through RuleEditing.WithConditions.
	/// </summary>
	static OrganizationRule WithConditionList(OrganizationRule rule, int group, List<RuleCondition> conditions) =>
		group >= 0
			? rule with
			{
				ConditionGroups = RuleEditing.Replace(rule.ConditionGroups, group,
					rule.ConditionGroups[group] with { Conditions = conditions }),
			}
			: RuleEditing.WithConditions(rule, conditions);
	/// <summary>
	/// Inset panel for group g. Its header has the one-based label, the group's own match mode and
	/// a menu. Below come its conditions, which write back through ConditionRow with this group's
	/// index, and an add button.
	/// </summary>
	Grid GroupPanel(OrganizationRule rule, int g)
	{
		var group = rule.ConditionGroups[g];
		var panel = new Grid
		{
			Padding = new Thickness(12, 10, 10, 10),
			CornerRadius = new CornerRadius(10),
			Background = Theme.Brush(this, "IxnotorInsetPanel"),
		};
		var content = new StackPanel { Spacing = 8 };
		// The group's own label, its relation and its menu share one header
		// row instead of being three separate rows.
		var title = new Grid { ColumnSpacing = 8 };
		title.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		title.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		title.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		var name = new TextBlock
		{
			Text = L.F("条件组 %d", g + 1),
			Style = Theme.TextStyle("IxnotorBody"),
			FontWeight = FontWeights.SemiBold,
			VerticalAlignment = VerticalAlignment.Center,
			Foreground = Theme.Brush(this, "IxnotorText"),
		};
		title.Children.Add(name);
		var mode = MatchMode(group.MatchMode, modeValue => Edit(rule.Id, r => r with
		{
			ConditionGroups = RuleEditing.Replace(r.ConditionGroups, g, r.ConditionGroups[g] with { MatchMode = modeValue }),
		}));
		Grid.SetColumn(mode, 1);
		title.Children.Add(mode);
		var menu = new MenuFlyout();
		var up = MenuItem(L.P("上移"), () => Edit(rule.Id, r => r with
		{
			ConditionGroups = RuleEditing.Move(r.ConditionGroups, g, -1),
		}));
		up.IsEnabled = g > 0;
		var down = MenuItem(L.P("下移"), () => Edit(rule.Id, r => r with
		{
			ConditionGroups = RuleEditing.Move(r.ConditionGroups, g, 1),
		}));
		// Removing a group is always allowed; moving is bounded like condition rows.
		down.IsEnabled = g < rule.ConditionGroups.Count - 1;
		menu.Items.Add(up);
		menu.Items.Add(down);
		menu.Items.Add(MenuItem(L.P("复制条件组"), () => Edit(rule.Id, r => r with
		{
			ConditionGroups = RuleEditing.Duplicate(r.ConditionGroups, g, RuleEditing.Copy),
		})));
		menu.Items.Add(new MenuFlyoutSeparator());
		menu.Items.Add(MenuItem(L.P("移除此条件组"), () => Edit(rule.Id, r => r with
		{
			ConditionGroups = RuleEditing.RemoveAt(r.ConditionGroups, g),
		})));
		var more = IconButton("dots", L.P("更多操作"), null);
		more.Flyout = menu;
		Grid.SetColumn(more, 2);
		title.Children.Add(more);
		content.Children.Add(title);
		// An empty group still renders, with the same wording as the health note for it.
		if (group.Conditions.Count == 0)
			content.Children.Add(Caption(L.F("条件组 %d 为空", g + 1)));
		for (var index = 0; index < group.Conditions.Count; index++)
		{
			content.Children.Add(ConditionRow(rule.Id, g, index,
				group.Conditions.Count, group.Conditions[index], null));
		}
		var add = AddButton(L.P("添加条件"), () => Edit(rule.Id, r => r with
		{
			ConditionGroups = RuleEditing.Replace(r.ConditionGroups, g,
				r.ConditionGroups[g] with
				{
					Conditions =
					[
						.. ConditionList(r, g),
						new RuleCondition { Kind = RuleConditionKind.NameContains },
					],
				}),
		}));
		add.HorizontalAlignment = HorizontalAlignment.Left;
		// Pulled back into the panel's left padding, so the glassy button's
		// label lines up with the content above it.
		add.Margin = new Thickness(-10, 0, 0, 0);
		content.Children.Add(add);
		panel.Children.Add(content);
		return panel;
	}
	/// <summary>
	/// Every ExclusionKind is offered, with no filter, and the value field is always shown. Remove
	/// is immediate through Edit.
	/// </summary>
	Grid ExclusionRow(OrganizationRule rule, int index)
	{
		var exclusion = rule.Exclusions[index];
		var grid = new Grid { ColumnSpacing = 8 };
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		var kinds = Enum.GetValues<ExclusionKind>().ToList();
		var kind = Picker(kinds.Select(k => L.P(RuleSummary.Raw(k))), kinds.IndexOf(exclusion.Kind), L.P("此规则排除"), 110);
		kind.SelectionChanged += (_, _) => Change(e => e with { Kind = kinds[kind.SelectedIndex] });
		grid.Children.Add(kind);
		var value = Field(exclusion.Value, RuleSummary.Placeholder(exclusion.Kind),
			text => Change(e => e with { Value = text }, typing: true));
		Grid.SetColumn(value, 1);
		grid.Children.Add(value);
		var remove = IconButton("trash", L.P("移除排除规则"), () => Edit(rule.Id,
			r => r with { Exclusions = RuleEditing.RemoveAt(r.Exclusions, index) }), "IxnotorSubtleText");
		Grid.SetColumn(remove, 2);
		grid.Children.Add(remove);
		return grid;

		// Same bounds check as condition rows: an index past the end returns the rule unchanged.
		void Change(Func<ExclusionRule, ExclusionRule> change, bool typing = false)
		{
			var mutate = new Func<OrganizationRule, OrganizationRule>(r =>
				index >= r.Exclusions.Count ? r :
				r with { Exclusions = RuleEditing.Replace(r.Exclusions, index, change(r.Exclusions[index])) });
			if (typing) EditText(rule.Id, mutate);
			else Edit(rule.Id, mutate);
		}
	}
	/// <summary>
	/// Steps are joined by AND. Every folder-picking step is followed by notes on choosing a folder
	/// and on placeholder segments in paths.
	/// </summary>
	StackPanel Then(OrganizationRule rule)
	{
		var section = new StackPanel { Spacing = 8 };
		section.Children.Add(SectionTitle("THEN"));
		var actions = RuleEditing.Actions(rule);
		for (var index = 0; index < actions.Count; index++)
		{
			section.Children.Add(Gutter(index == 0 ? null : "AND",
				ActionRow(rule.Id, index, actions.Count, actions[index])));
			if (RuleSummary.PicksFolder(actions[index].Kind))
			{
				var note = new StackPanel { Spacing = 2 };
				note.Children.Add(Caption(
					L.P("可选择系统文件夹，也可手动输入相对路径。")));
				note.Children.Add(Caption(
					L.P("路径里可用 {date}、{year}、{month}、{day}、{category}、{kind}，按文件放进来的日期和类型分文件夹；{kind} 再把文档分成表格、PDF、文字等。")));
				section.Children.Add(Gutter(null, note));
			}
		}
		// New steps start as MoveToFolder.
		var add = AddButton(L.P("添加动作"), () => Edit(rule.Id, r => RuleEditing.WithActions(r,
			[.. RuleEditing.Actions(r), new RuleActionStep { Kind = RuleActionKind.MoveToFolder }])));
		add.HorizontalAlignment = HorizontalAlignment.Left;
		add.Margin = new Thickness(38, 2, 0, 0);
		section.Children.Add(add);
		return section;
	}
	/// <summary>
	/// A single action step with kind, value or placeholder, an optional folder browser and a menu.
	/// All writes go through RuleEditing.Actions and WithActions.
	/// </summary>
	Grid ActionRow(Guid id, int index, int count, RuleActionStep action)
	{
		var grid = new Grid { ColumnSpacing = 8 };
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		var kinds = Enum.GetValues<RuleActionKind>().Where(k => RuleSummary.Offered(k) || k == action.Kind).ToList();
		var kind = Picker(kinds.Select(k => L.P(RuleSummary.Raw(k))), kinds.IndexOf(action.Kind), L.P("动作"), 150);
		kind.SelectionChanged += (_, _) => Change(a => a with { Kind = kinds[kind.SelectedIndex] });
		grid.Children.Add(kind);
		FrameworkElement value = RuleSummary.TakesValue(action.Kind)
			? Field(action.Value, RuleSummary.Placeholder(action.Kind),
				text => Change(a => a with { Value = text }, typing: true))
			: Caption(RuleSummary.Placeholder(action.Kind));
		value.VerticalAlignment = VerticalAlignment.Center;
		Grid.SetColumn(value, 1);
		grid.Children.Add(value);
		if (RuleSummary.PicksFolder(action.Kind))
		{
			// A picked folder replaces the value through the non-typing path, which flushes, saves
			// and redraws at once. Cancelling the picker changes nothing.
			var browse = IconButton("folder", L.P("选择目标文件夹"), async () =>
			{
				if (await PickFolderAsync() is { } path)
					Change(a => a with { Value = path });
			});
			Grid.SetColumn(browse, 2);
			grid.Children.Add(browse);
		}
		var menu = new MenuFlyout();
		var up = MenuItem(L.P("上移"), () => Edit(id,
			r => RuleEditing.WithActions(r, RuleEditing.Move(RuleEditing.Actions(r), index, -1))));
		up.IsEnabled = index > 0;
		var down = MenuItem(L.P("下移"), () => Edit(id,
			r => RuleEditing.WithActions(r, RuleEditing.Move(RuleEditing.Actions(r), index, 1))));
		down.IsEnabled = index < count - 1;
		var remove = MenuItem(L.P("移除此动作"), () => Edit(id,
			r => RuleEditing.WithActions(r, RuleEditing.RemoveAt(RuleEditing.Actions(r), index))));
		// At least one action is kept; with a single step the remove item is disabled.
		remove.IsEnabled = count > 1;
		menu.Items.Add(up);
		menu.Items.Add(down);
		menu.Items.Add(MenuItem(L.P("复制动作"), () => Edit(id,
			r => RuleEditing.WithActions(r, RuleEditing.Duplicate(RuleEditing.Actions(r), index, RuleEditing.Copy)))));
		menu.Items.Add(new MenuFlyoutSeparator());
		menu.Items.Add(remove);
		var more = IconButton("dots", L.P("更多操作"), null);
		more.Flyout = menu;
		Grid.SetColumn(more, 3);
		grid.Children.Add(more);
		return grid;

		void Change(Func<RuleActionStep, RuleActionStep> change, bool typing = false)
		{
			var mutate = new Func<OrganizationRule, OrganizationRule>(r =>
			{
				var list = RuleEditing.Actions(r);
				return index >= list.Count ? r :
					RuleEditing.WithActions(r, RuleEditing.Replace(list, index, change(list[index])));
			});
			if (typing) EditText(id, mutate);
			else Edit(id, mutate);
		}
	}
	/// <summary>
	/// Three switches and the conflict-strategy picker. Project protection is shown inverted:
	/// switching protection on stores AllowsProjectFiles = false, and the switch starts on when the
	/// flag is false.
	/// </summary>
	StackPanel Options(OrganizationRule rule)
	{
		var panel = new StackPanel { Spacing = 6 };
		panel.Children.Add(OptionRow("bolt", L.P("后台执行"),
			L.P(rule.AllowsBackgroundExecution
				? "监听到匹配文件后自动执行此规则"
				: "命中后不会后台自动整理"),
			Switches.Make(this, rule.AllowsBackgroundExecution, on =>
				Toggle(rule.Id, r => r with { AllowsBackgroundExecution = on }), L.P("后台执行"))));
		panel.Children.Add(OptionRow("shield-half-filled", L.P("项目保护"),
			L.P(rule.AllowsProjectFiles
				? "允许此规则作用于项目目录内文件"
				: "项目目录内文件只进入 Dry Run，不执行移动、重命名或删除"),
			Switches.Make(this, !rule.AllowsProjectFiles, on =>
				Toggle(rule.Id, r => r with { AllowsProjectFiles = !on }), L.P("项目保护"))));
		// Said in the options' own words, so when to turn this on is not
		// something the user has to go and translate.
		panel.Children.Add(OptionRow("folder", L.P("也整理子文件夹"),
			L.P("关闭时只整理文件夹最外层的零散文件，子文件夹里的不会动"),
			Switches.Make(this, rule.IncludesSubfolders, on =>
				Toggle(rule.Id, r => r with { IncludesSubfolders = on }), L.P("也整理子文件夹"))));
		// Every strategy value is listed, in enum order, so SelectedIndex maps straight back to
		// the value.
		var strategies = Enum.GetValues<RuleConflictStrategy>().ToList();
		var strategy = Picker(strategies.Select(s => L.P(RuleSummary.Raw(s))), strategies.IndexOf(rule.ConflictStrategy),
			L.P("同一文件命中后"), 150);
		strategy.SelectionChanged += (_, _) => Edit(rule.Id,
			r => r with { ConflictStrategy = strategies[strategy.SelectedIndex] });
		// No hint is passed, so OptionRow sets no tooltip on this label.
		panel.Children.Add(OptionRow("adjustments-horizontal", L.P("同一文件命中后"), "", strategy));
		return panel;
	}
	/// <summary>
	/// Fixed 20 px icon column, a stretching label and the control on the right; the hint becomes
	/// the label's tooltip only when non-empty.
	/// </summary>
	Grid OptionRow(string icon, string title, string hint, FrameworkElement control)
	{
		var grid = new Grid
		{
			ColumnSpacing = 10,
			MinHeight = 32,
		};
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		grid.Children.Add(new TablerIcon
		{
			Symbol = icon,
			Size = 15,
			Foreground = Theme.Brush(this, "IxnotorSubtleText"),
			VerticalAlignment = VerticalAlignment.Center,
		});
		var label = new TextBlock
		{
			Text = title,
			Style = Theme.TextStyle("IxnotorBody"),
			Foreground = Theme.Brush(this, "IxnotorText"),
			VerticalAlignment = VerticalAlignment.Center,
		};
		if (hint.Length > 0) ToolTipService.SetToolTip(label, hint);
		Grid.SetColumn(label, 1);
		grid.Children.Add(label);
		control.VerticalAlignment = VerticalAlignment.Center;
		Grid.SetColumn(control, 2);
		grid.Children.Add(control);
		return grid;
	}
	/// <summary>
	/// Flushes, asks for a .json file and hands its text to the session. Cancelling returns without
	/// redrawing and leaves the old status. Only JSON, I/O and access errors turn into a status
	/// message; any other exception propagates.
	/// </summary>
	async Task ImportAsync()
	{
		FlushText();
		var picker = new FileOpenPicker { FileTypeFilter = { ".json" } };
		// Desktop WinUI pickers need the owning window's handle before they can show.
		WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.Window));
		if (await picker.PickSingleFileAsync() is { } file)
		{
			try
			{
				var json = await File.ReadAllTextAsync(file.Path);
				int rules = 0, exclusions = 0;
				// The counts come out of the session call through the tuple assignment inside the
				// Save lambda; Save keeps the import from triggering its own redraw.
				Save(() => (rules, exclusions) = Session.ImportRules(json));
				_status = L.F("已导入 %d 条规则和 %d 条排除", rules, exclusions);
			}
			catch (Exception e) when (e is System.Text.Json.JsonException or IOException or UnauthorizedAccessException)
			{
				_status = L.F("无法导入规则包：%@", e.Message);
			}
			// One render shows both the new rules and the status, whether the import succeeded or
			// failed.
			Render();
		}
	}
	/// <summary>
	/// Same shape as import: flush, pick, write the session's export text, report the result in
	/// _status, redraw. Cancelling does nothing.
	/// </summary>
	async Task ExportAsync()
	{
		FlushText();
		var picker = new FileSavePicker { SuggestedFileName = "Ixnotor Rules" };
		picker.FileTypeChoices.Add("JSON", [".json"]);
		WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.Window));
		if (await picker.PickSaveFileAsync() is { } file)
		{
			try
			{
				await File.WriteAllTextAsync(file.Path, Session.ExportRules());
				_status = L.F("已导出规则包：%@", file.Path);
			}
			catch (Exception e) when (e is IOException or UnauthorizedAccessException)
			{
				_status = L.F("无法导出规则包：%@", e.Message);
			}
			Render();
		}
	}
	/// <summary>
	/// Returns the chosen folder's path, or null when the picker is cancelled.
	/// </summary>
	static async Task<string?> PickFolderAsync()
	{
		var picker = new FolderPicker
			{ SuggestedStartLocation = PickerLocationId.DocumentsLibrary, FileTypeFilter = { "*" } };
		WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.Window));
		return (await picker.PickSingleFolderAsync())?.Path;
	}
	/// <summary>
	/// A new transparent brush on every access.
	/// </summary>
	static SolidColorBrush Clear => new(Colors.Transparent);
	SolidColorBrush Tint()
	{
		// Half strength, like the row behind it — one shade deeper, not two.
		var c = Theme.Color(this, "IxnotorControlFill");
		// Only alpha is halved; e.g. a fill with A = 200 becomes 100, with the same RGB.
		return new SolidColorBrush(Color.FromArgb((byte)(c.A * 0.5), c.R, c.G, c.B));
	}
	TextBlock SectionTitle(string text) => new()
	{
		Text = text,
		Style = Theme.TextStyle("IxnotorLabel"),
		FontWeight = FontWeights.SemiBold,
		Foreground = Theme.Brush(this, "IxnotorSecondaryText"),
		VerticalAlignment = VerticalAlignment.Center,
	};
	TextBlock Caption(string text) => new()
	{
		Text = text,
		Style = Theme.TextStyle("IxnotorCaption"),
		Foreground = Theme.Brush(this, "IxnotorSubtleText"),
		TextWrapping = TextWrapping.Wrap,
	};
	ComboBox MatchMode(RuleMatchMode selected, Action<RuleMatchMode> changed)
	{
		// Titled, so a screen reader says what this controls rather than
		// just announcing its current value.
		var picker = Picker(["MATCH ALL", "MATCH ANY"], selected == RuleMatchMode.All ? 0 : 1, L.P("条件组合"), minWidth: 110);
		// Index 0 maps to All and anything else to Any; any selected mode other than All shows as
		// the second item.
		picker.SelectionChanged += (_, _) => changed(picker.SelectedIndex == 0 ? RuleMatchMode.All : RuleMatchMode.Any);
		return picker;
	}
	// Every selector in the editor shares one look — the same compact height,
	// the system's control chrome dropped for a filled panel — so a name and
	// a footer's switch sit on the same line.
	ComboBox Picker(IEnumerable<string> items, int selected, string name, double minWidth)
	{
		var picker = new ComboBox
		{
			MinWidth = minWidth,
			Height = 30,
			FontFamily = Theme.Font,
			FontSize = 13,
			CornerRadius = new CornerRadius(8),
			Background = Theme.Brush(this, "IxnotorControlFill"),
			BorderThickness = new Thickness(0),
			VerticalAlignment = VerticalAlignment.Center,
		};
		foreach (var item in items) picker.Items.Add(item);
		// Set before returning, so a caller's SelectionChanged handler attached afterwards does
		// not fire for the initial value.
		picker.SelectedIndex = selected;
		AutomationProperties.SetName(picker, name);
		return picker;
	}
	// The state backgrounds are named too, or WinUI keeps its default
	// pointer-over tint and the panel would flash on hover.
	TextBox Field(string text, string placeholder, Action<string> changed)
	{
		var fill = Theme.Brush(this, "IxnotorControlFill");
		// Text is set before the TextChanged handler is attached, so building the box queues no
		// edit.
		var box = new TextBox { Text = text, PlaceholderText = placeholder };
		box.MinHeight = 30;
		box.FontFamily = Theme.Font;
		box.FontSize = 13;
		box.CornerRadius = new CornerRadius(8);
		box.Background = fill;
		box.BorderThickness = new Thickness(0, 0, 0, 1);
		// No rest-state border: the panel reads as a filled input without one.
		box.BorderBrush = Clear;
		box.VerticalAlignment = VerticalAlignment.Center;
		foreach (var state in new[] { "", "PointerOver", "Focused" })
			box.Resources["TextControlBackground" + state] = fill;
		box.Resources["TextControlBorderBrush"] = Clear;
		box.Resources["TextControlBorderBrushPointerOver"] = Clear;
		box.Resources["TextControlBorderBrushFocused"] = Theme.Brush(this, "IxnotorAccent");
		// Fires on every keystroke; callers route it to EditText, which defers the save.
		box.TextChanged += (_, _) => changed(box.Text);
		// Leaving the box saves at once instead of waiting for the timer.
		box.LostFocus += (_, _) => FlushText();
		AutomationProperties.SetName(box, placeholder);
		return box;
	}
	/// <summary>
	/// A null click is used for buttons whose only job is to open the Flyout assigned to them
	/// afterwards.
	/// </summary>
	Button IconButton(string icon, string name, Action? click, string color = "IxnotorSubtleText")
	{
		var button = new Button
		{
			Width = 34,
			Height = 34,
			Padding = new Thickness(0),
			Background = Clear,
			BorderThickness = new Thickness(0),
			VerticalAlignment = VerticalAlignment.Center,
			Content = new TablerIcon
			{
				Symbol = icon,
				Size = 15,
				Foreground = Theme.Brush(this, color),
			},
		};
		button.Resources["ButtonBackgroundPointerOver"] = Theme.Brush(this, "IxnotorControlFill");
		button.Resources["ButtonBackgroundPressed"] = Theme.Brush(this, "IxnotorControlFill");
		ToolTipService.SetToolTip(button, name);
		AutomationProperties.SetName(button, name);
		if (click != null) button.Click += (_, _) => click();
		return button;
	}
	Button AddButton(string text, Action click)
	{
		var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
		content.Children.Add(new TablerIcon
		{
			Symbol = "plus",
			Size = 13,
			Foreground = Theme.Brush(this, "IxnotorText"),
		});
		content.Children.Add(new TextBlock
		{
			Text = text,
			FontFamily = Theme.Font,
			FontSize = 13,
			Foreground = Theme.Brush(this, "IxnotorText"),
		});
		var button = new Button
		{
			Content = content,
			Height = 30,
			Padding = new Thickness(11, 0, 11, 0),
			// A compact 30pt height still wants 8pt corners, not half — round
			// enough to drop the sharp square.
			CornerRadius = new CornerRadius(8),
		};
		// Click is attached to whatever Buttons.Glassy returns, since that is the button that ends
		// up in the tree.
		button = Buttons.Glassy(button);
		button.Click += (_, _) => click();
		return button;
	}
	static MenuFlyoutItem MenuItem(string text, Action click)
	{
		var item = new MenuFlyoutItem { Text = text };
		item.Click += (_, _) => click();
		return item;
	}
	/// <summary>
	/// Builds a template rule on top of RuleEditing.NewRule. Extra conditions switch the rule to
	/// match-any, so the installer preset reads exe or msi rather than both. The target serves both
	/// as NewRule's argument and as the action value.
	/// </summary>
	internal static OrganizationRule Preset(string name, RuleConditionKind kind, string value,
		RuleActionKind action, string target,
		IReadOnlyList<RuleCondition>? more = null,
		RuleConflictStrategy strategy = RuleConflictStrategy.StopAfterMatch) => RuleEditing.NewRule(name, target) with
	{
		ConditionKind = kind,
		ConditionValue = value,
		MatchMode = more is null ? RuleMatchMode.All : RuleMatchMode.Any,
		AdditionalConditions = more ?? [],
		ActionKind = action,
		ActionValue = target,
		ConflictStrategy = strategy,
	};
	/// <summary>
	/// Menu label, tooltip text and the rule that the template's menu item adds.
	/// </summary>
	sealed record Template(string Title, string Subtitle, OrganizationRule Rule);
}
