/*
 * Builds and runs a modal dialog that edits one filtering rule, returning a new RuleRecord on Save
 * or null on Cancel. RuleEditor.ShowAsync loads the controls from the existing rule or from
 * defaults, adds one ConditionRow per condition and one ActionRow per action, and lets Save close
 * the dialog only once Rules.Wrong has nothing to report. The rows keep their own controls, and
 * RuleEditor holds them in two lists and rebuilds their views whenever one is removed. Each
 * ConditionRow reshapes its operator list and value control from the chosen field, and reports
 * field changes back so the encrypted-mail warning can be recomputed from a freshly built rule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace Nail.WinUI;

/// <summary>
/// The editor for a filtering rule, built in code from hand-placed controls.
/// </summary>
internal sealed class RuleEditor(RuleRecord? existing, IReadOnlyList<FolderRecord> folders)
{
    /// <summary>
    /// Hosts the condition row views in the same order as conditionRows; Rebuild clears and refills
    /// it from that list.
    /// </summary>
    private readonly StackPanel conditions = new() { Spacing = 6 };
    private readonly StackPanel actions = new() { Spacing = 6 };
    /// <summary>
    /// Opened by the Save handler, with the message that Rules.Wrong returned for the attempted
    /// rule as its title.
    /// </summary>
    private readonly InfoBar problem = new() { Severity = InfoBarSeverity.Error, IsClosable = false, IsOpen = false };
    /// <summary>
    /// Opened or closed by WarnIfSealed, depending on whether Rules.SkipsEncrypted says the current
    /// rule would pass over encrypted mail.
    /// </summary>
    private readonly InfoBar sealedNote = new()
    {
        Severity = InfoBarSeverity.Warning,
        IsClosable = false,
        IsOpen = false,
        Title = "This rule will skip encrypted mail",
        Message = Rules.EncryptedWarning,
    };
    private readonly TextBox name = new() { Header = "Name" };
    private readonly ComboBox match = new() { Header = "Match" };
    private readonly CheckBox incoming = new() { Content = "On new mail as it arrives" };
    private readonly CheckBox manual = new() { Content = "When I ask, from “Run on this mailbox now”" };
    private readonly CheckBox stop = new() { Content = "Stop running rules after this one" };
    /// <summary>
    /// The row objects decide the rule's conditions and actions; the two panels above only show
    /// views of them.
    /// </summary>
    private readonly List<ConditionRow> conditionRows = [];
    private readonly List<ActionRow> actionRows = [];

    /// <summary>
    /// Null means a new rule is being created, which picks the dialog title and the defaults below.
    /// </summary>
    private RuleRecord? Existing { get; } = existing;

    /// <summary>The rule as saved, or null when the dialog was cancelled.</summary>
    internal async Task<RuleRecord?> ShowAsync(XamlRoot root)
    {
        name.Text = Existing?.Name ?? string.Empty;
        foreach (var (key, caption) in new[] { (Rules.MatchAll, "all of these"), (Rules.MatchAny, "any of these") })
        {
            var item = new ComboBoxItem { Content = caption, Tag = key };
            match.Items.Add(item);
            // Selects the entry whose key matches the saved match mode, or MatchAll for a new
            // rule; if a saved rule holds some other value, nothing matches and the next line
            // falls back to the first entry.
            if (key == (Existing?.Match ?? Rules.MatchAll)) match.SelectedItem = item;
        }
        if (match.SelectedItem is null) match.SelectedItem = match.Items[0];
        // A new rule starts with both triggers ticked, while an existing one ticks only those
        // listed in its AppliesTo.
        incoming.IsChecked = Existing?.AppliesTo.Contains(Rules.Incoming) ?? true;
        manual.IsChecked = Existing?.AppliesTo.Contains(Rules.Manual) ?? true;
        stop.IsChecked = Existing?.Stop ?? false;

        foreach (var condition in Existing?.Conditions ?? new List<ConditionRecord>()) AddCondition(condition);
        // Every rule opens with at least one condition row and one action row, which are blank
        // when there is nothing to load.
        if (conditionRows.Count == 0) AddCondition(null);
        foreach (var action in Existing?.Actions ?? new List<ActionRecord>()) AddAction(action);
        if (actionRows.Count == 0) AddAction(null);

        var body = new StackPanel
        {
            Spacing = 12,
            MinWidth = 560,
            Children =
            {
                name,
                Section("If", match, conditions, "Add a condition",
                    () => { AddCondition(null); WarnIfSealed(); }),
                sealedNote,
                Section("Then", null, actions, "Add an action", () => AddAction(null)),
                new StackPanel { Spacing = 4, Children = { new TextBlock { Text = "Run this rule", Opacity = 0.7 },
                    incoming, manual, stop } },
                problem,
            },
        };

        var dialog = new ContentDialog
        {
            XamlRoot = root,
            RequestedTheme = Chrome.ThemeOf(root),
            Title = Existing is null ? "New rule" : "Edit rule",
            Content = new ScrollViewer { Content = body, MaxHeight = 600 },
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            // Enter saves; the Save handler cancels the close when the rule would not run.
            DefaultButton = ContentDialogButton.Primary,
        };

        RuleRecord? answer = null;
        // Validation runs on Save: a non-empty string from Rules.Wrong keeps the dialog open by
        // setting Cancel, so answer stays null until a rule passes.
        dialog.PrimaryButtonClick += (_, args) =>
        {
            var rule = Build();
            var wrong = Rules.Wrong(rule);
            if (!string.IsNullOrEmpty(wrong))
            {
                problem.Title = wrong;
                problem.IsOpen = true;
                args.Cancel = true;
                return;
            }
            answer = rule;
        };
        // If the dialog closes through Cancel rather than a passing Save, answer is still null
        // here.
        await dialog.ShowAsync();
        return answer;
    }

    // The editor is modal and builds a fresh Rule, so reading the live controls
    // here is the whole job - there is no separate model to keep in sync.
    private RuleRecord Build() => new(name.Text.Trim())
    {
        Id = Existing?.Id ?? string.Empty,
        Enabled = Existing?.Enabled ?? true,
        Stop = stop.IsChecked == true,
        Match = match.SelectedItem is ComboBoxItem it ? it.Tag as string ?? Rules.MatchAll : Rules.MatchAll,
        AppliesTo = new[]
        {
            (incoming.IsChecked == true, Rules.Incoming),
            (manual.IsChecked == true, Rules.Manual),
        }.Where(entry => entry.Item1).Select(entry => entry.Item2).ToList(),
        Conditions = conditionRows.Select(row => row.Build()).ToList(),
        Actions = actionRows.Select(row => row.Build()).ToList(),
    };

    /// <summary>
    /// Appends a row and its view. The row's change callback, its remove callback and the final
    /// call all re-run WarnIfSealed, because adding, changing or dropping a condition can alter
    /// whether encrypted mail is skipped.
    /// </summary>
    private void AddCondition(ConditionRecord? existing)
    {
        var row = new ConditionRow(existing, () => WarnIfSealed());
        conditionRows.Add(row);
        conditions.Children.Add(row.View(() =>
        {
            // Taking the row out of the list is not enough on its own; Rebuild then redraws every
            // remaining view from the list.
            conditionRows.Remove(row);
            WarnIfSealed();
            Rebuild();
        }));
        WarnIfSealed();
    }

    private void AddAction(ActionRecord? existing)
    {
        var row = new ActionRow(existing, folders);
        actionRows.Add(row);
        actions.Children.Add(row.View(() => { actionRows.Remove(row); Rebuild(); }));
    }

    /// <summary>
    /// Recreates the views of all rows from the two lists, each with a fresh remove callback bound
    /// to its own row.
    /// </summary>
    private void Rebuild()
    {
        // The old views let go of the row controls first: an element has one parent at a time.
        foreach (var old in conditions.Children.Concat(actions.Children).OfType<Panel>()) old.Children.Clear();
        conditions.Children.Clear();
        foreach (var row in conditionRows) conditions.Children.Add(row.View(() =>
        {
            conditionRows.Remove(row); WarnIfSealed(); Rebuild();
        }));
        actions.Children.Clear();
        foreach (var row in actionRows) actions.Children.Add(row.View(() =>
        {
            actionRows.Remove(row); Rebuild();
        }));
    }

    /// <summary>
    /// Builds a throwaway rule from the live controls on each call, so the warning follows the
    /// current state of every control.
    /// </summary>
    private void WarnIfSealed() => sealedNote.IsOpen = Rules.SkipsEncrypted(Build());

    /// <summary>
    /// Lays out a titled block: a heading with an optional combo box beside the title, the host
    /// panel of rows, and a button that calls add.
    /// </summary>
    private static FrameworkElement Section(string title, ComboBox? qualifier, Panel host,
        string addLabel, Action add)
    {
        var addButton = new Button { Content = addLabel };
        addButton.Click += (_, _) => add();

        var heading = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { new TextBlock { Text = title, VerticalAlignment = VerticalAlignment.Center, Opacity = 0.7 } },
        };
        if (qualifier is not null) heading.Children.Add(qualifier);

        return new StackPanel { Spacing = 6, Children = { heading, host, addButton } };
    }
}

/// <summary>
/// One condition row. The operator list and the value control both follow the
/// field, so picking a boolean field swaps the text box for a switch rather
/// than leaving a box that does nothing.
/// </summary>
internal sealed class ConditionRow
{
    private readonly ComboBox field;
    private readonly ComboBox comparison;
    private readonly TextBox value;
    private readonly TextBox header;
    private readonly ToggleSwitch yesNo;
    /// <summary>
    /// Invoked only when the field selection changes; edits to the operator or the value do not
    /// call it.
    /// </summary>
    private readonly Action changed;

    internal ConditionRow(ConditionRecord? existing, Action changed)
    {
        this.changed = changed;
        field = new ComboBox { MinWidth = 180 };
        comparison = new ComboBox { MinWidth = 150 };
        value = new TextBox { MinWidth = 160, PlaceholderText = "Value" };
        header = new TextBox { MinWidth = 130, PlaceholderText = "Header name", Visibility = Visibility.Collapsed };
        yesNo = new ToggleSwitch { OnContent = "yes", OffContent = "no", Visibility = Visibility.Collapsed };

        foreach (var (key, caption) in Rules.Fields)
        {
            var item = new ComboBoxItem { Content = caption, Tag = key };
            field.Items.Add(item);
            // Selects the saved field, or "from" for a new row; if neither appears among
            // Rules.Fields, the next line picks the first field.
            if (key == (existing?.Field ?? "from")) field.SelectedItem = item;
        }
        field.SelectedItem ??= field.Items[0];

        AutomationProperties.SetName(field, "What this condition looks at");
        AutomationProperties.SetName(comparison, "How it is compared");
        AutomationProperties.SetName(value, "What it is compared against");
        AutomationProperties.SetName(header, "Which header");

        FillOperators(existing?.Operator);
        // For boolean fields the meaning lives in the switch, so their stored text is not copied
        // into the text box.
        value.Text = existing is not null && !Rules.IsBoolean(existing.Field) ? existing.Value : string.Empty;
        header.Text = existing?.Header ?? string.Empty;
        // The switch shows the effective yes or no. With "is", any value except "false" means on;
        // with any other operator, only "false" means on, and a new row starts on. Example: "is"
        // with "false" gives off, and Build turns off back into "is" with "false".
        yesNo.IsOn = existing is null || (existing.Operator == "is" ? existing.Value != "false" : existing.Value == "false");

        // Attached after the initial selection, so construction does not reset the operators or
        // call changed; a later field change drops the previous operator choice.
        field.SelectionChanged += (_, _) => { FillOperators(null); Fit(); changed(); };
        Fit();
    }

    /// <summary>
    /// The selected field's key, falling back to "from" when no item with a string tag is selected.
    /// </summary>
    private string Field => this.field.SelectedItem is ComboBoxItem it ? it.Tag as string ?? "from" : "from";

    private void FillOperators(string? wanted)
    {
        comparison.Items.Clear();
        foreach (var (key, caption) in Rules.OperatorsFor(Field))
        {
            var item = new ComboBoxItem { Content = caption, Tag = key };
            comparison.Items.Add(item);
            if (key == wanted) comparison.SelectedItem = item;
        }
        // When the wanted operator is not offered for this field, the first one is chosen; an
        // empty list leaves nothing selected.
        comparison.SelectedItem ??= comparison.Items.Count > 0 ? comparison.Items[0] : null;
    }

    /// <summary>One value control, chosen by the field rather than by the operator.</summary>
    private void Fit()
    {
        var boolean = Rules.IsBoolean(Field);
        value.Visibility = boolean ? Visibility.Collapsed : Visibility.Visible;
        yesNo.Visibility = boolean ? Visibility.Visible : Visibility.Collapsed;
        // The header name box shows only for the "header" field; numeric fields keep the text box
        // but hint that the value is in bytes.
        header.Visibility = Field == "header" ? Visibility.Visible : Visibility.Collapsed;
        value.PlaceholderText = Rules.IsNumeric(Field) ? "Bytes" : "Value";
    }

    /// <summary>
    /// Each call returns a new panel around the row's same controls, which is why Rebuild must
    /// detach them from the previous panel first.
    /// </summary>
    internal FrameworkElement View(Action remove)
    {
        var panel = new FlowPanel { Gap = 6 };
        panel.Children.Add(field);
        panel.Children.Add(header);
        panel.Children.Add(comparison);
        panel.Children.Add(value);
        panel.Children.Add(yesNo);
        var removeButton = new Button { Content = new FontIcon { Glyph = "\uE711", FontSize = 12 } };
        AutomationProperties.SetName(removeButton, "Remove this condition");
        removeButton.Click += (_, _) => remove();
        panel.Children.Add(removeButton);
        return panel;
    }

    internal ConditionRecord Build()
    {
        var field = Field;
        // Falls back to "contains" when no operator with a string tag is selected.
        var operation = comparison.SelectedItem is ComboBoxItem it ? it.Tag as string ?? "contains" : "contains";
        // A boolean "no" is stored as "is false", so the switch reads naturally
        // either way and the engine sees a plain equality it can test.
        var text = Rules.IsBoolean(field)
            ? (operation == "is" ? (yesNo.IsOn ? "true" : "false") : (yesNo.IsOn ? "false" : "true"))
            : value.Text;
        // Header text is kept only for the "header" field; for other fields it is set to null even
        // if the hidden box still holds text.
        return new ConditionRecord(field, operation, text) { Header = field == "header" ? header.Text : null };
    }
}
