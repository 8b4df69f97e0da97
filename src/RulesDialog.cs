/*
 * Builds a sheet that lists an account's rules and shows whether the server filters mail, and
 * re-reads from MailCore after each change. Every MailCore call runs on a worker thread. Its
 * failure is reported on the sheet rather than thrown. The rules list is the state most methods
 * share: LoadAsync fills it, Redraw turns it into rows, and MoveAsync and RunAsync read its order
 * and flags. The server status has its own field and section, which LoadSieveAsync rebuilds after
 * each server change through SieveAsync. Stale and PushAsync read that status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Nail.WinUI;

/// One account's rules, in the order they run: added and edited through RuleEditor, moved,
/// removed and run on a mailbox now; the Sieve script that takes them to the server; and the
/// out-of-office reply.
sealed class RulesDialog
{
    /// <summary>
    /// Read for the mailbox it has open, and called back by RunAsync when a run matched anything.
    /// </summary>
    readonly MainWindow owner;
    readonly AccountRecord account;
    /// <summary>
    /// Only the selectable ones are offered to run on; the whole list is handed to RuleEditor.
    /// </summary>
    readonly IReadOnlyList<FolderRecord> folders;
    readonly Sheet sheet = new();
    /// <summary>
    /// Rebuilt whole by Redraw: one row per rule in run order, or a single caption when there are
    /// none.
    /// </summary>
    readonly StackPanel rows = new() { Spacing = 4 };
    readonly ComboBox mailbox = new() { MinWidth = 220 };
    /// <summary>
    /// Rebuilt whole by LoadSieveAsync: a caption from the status, then the buttons when the server
    /// supports filtering.
    /// </summary>
    readonly StackPanel server = new() { Spacing = 6 };
    /// <summary>
    /// The order of this list is the run order; Row, MoveAsync and RunAsync all read it, so it must
    /// match what rows shows.
    /// </summary>
    List<RuleRecord> rules = [];
    /// <summary>
    /// Null until the first status arrives, or when asking failed; Stale then gives no reminder and
    /// PushAsync activates the script.
    /// </summary>
    SieveStatus? sieve;

    internal RulesDialog(MainWindow owner, AccountRecord account, IReadOnlyList<FolderRecord> folders)
    {
        this.owner = owner;
        this.account = account;
        this.folders = folders;
    }

    /// <summary>
    /// Fills the mailbox picker and lays out the body, then loads the rules and the server status
    /// before the sheet opens.
    /// </summary>
    internal async Task ShowAsync(XamlRoot xamlRoot)
    {
        // The mailbox open in the window is the one "now" means; another account's, or none,
        // gives this account's Inbox.
        string open = owner.OpenMailbox?.Path ?? string.Empty;
        // An exact path match is assigned unconditionally, so it wins even when the Inbox came
        // earlier; the Inbox is taken only while nothing is selected yet.
        foreach (FolderRecord entry in folders.Where(entry => entry.Selectable))
        {
            var item = new ComboBoxItem { Content = FolderTree.Label(entry), Tag = entry.Path };
            mailbox.Items.Add(item);
            if (entry.Path == open || (mailbox.SelectedItem is null && entry.Role == "Inbox")) mailbox.SelectedItem = item;
        }
        // With neither a match nor an Inbox the first item is chosen; with no selectable folders
        // the box stays empty and RunAsync returns at once.
        mailbox.SelectedItem ??= mailbox.Items.FirstOrDefault();
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(mailbox, "Which mailbox to run the rules on");

        StackPanel bar = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        bar.Children.Add(Sheet.Action("New rule…", "Add a rule", () => sheet.Then(() => EditAsync(null))));
        bar.Children.Add(Sheet.Action("Out of office…", "The out-of-office reply", () => sheet.Then(() => new VacationDialog(account).ShowAsync(sheet.Root))));
        StackPanel run = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        run.Children.Add(mailbox);
        // Started without awaiting: RunAsync catches failures of the engine call and reports them
        // on the sheet.
        run.Children.Add(Sheet.Action("Run on this mailbox now", "Run the rules on this mailbox now", () => _ = RunAsync()));

        StackPanel content = new() { Spacing = 10, MinWidth = 560 };
        content.Children.Add(bar);
        // The note and the working indicator sit above the rows, so errors from loading, moving
        // and running show in one place.
        content.Children.Add(sheet.Note);
        content.Children.Add(sheet.Working);
        content.Children.Add(rows);
        content.Children.Add(run);
        content.Children.Add(new TextBlock { Text = "On the server", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 0) });
        content.Children.Add(server);

        // Both loads finish before the sheet opens, so the first view already holds the rules and
        // the server state; a failure in either becomes a note or a caption.
        await LoadAsync();
        await LoadSieveAsync();
        await sheet.ShowAsync(xamlRoot, $"Rules for {account.Email}", content);
    }

    /// <summary>
    /// Shows the busy state while the rules are read. A failure empties the list, so the empty
    /// caption shows beside the error instead of old rules.
    /// </summary>
    async Task LoadAsync()
    {
        sheet.Busy(true);
        try
        {
            // After the await the code is back on the UI thread, which Redraw and the sheet calls
            // need.
            rules = await Task.Run(() => MailCore.RuleList(account.Id));
        }
        catch (Exception ex)
        {
            sheet.Say(InfoBarSeverity.Error, "Could not read the rules", MainWindow.Describe(ex));
            rules = [];
        }
        finally
        {
            sheet.Busy(false);
        }
        // Runs after finally, so the rows are redrawn on success and on failure alike.
        Redraw();
    }

    void Redraw()
    {
        rows.Children.Clear();
        if (rules.Count == 0)
            rows.Children.Add(Sheet.Caption("No rules yet. A rule files, labels or answers mail that matches what you tell it to look for."));
        for (int at = 0; at < rules.Count; at++)
            rows.Children.Add(Row(rules[at], at));
    }

    FrameworkElement Row(RuleRecord rule, int at)
    {
        StackPanel text = new() { Spacing = 2 };
        text.Children.Add(new TextBlock { Text = rule.Title, FontWeight = FontWeights.SemiBold });
        text.Children.Add(Sheet.Caption(rule.Summary));
        text.Children.Add(Sheet.Caption(rule.When));
        // Rules.SkipsEncrypted decides; the warning goes under the rule's other captions in the
        // warning colour.
        if (Rules.SkipsEncrypted(rule))
        {
            TextBlock skips = Sheet.Caption(Rules.EncryptedWarning);
            skips.Foreground = Chrome.Warning();
            text.Children.Add(skips);
        }

        StackPanel actions = new() { Orientation = Orientation.Horizontal, Spacing = 4 };
        Button up = Sheet.Action(new FontIcon { Glyph = "\uE70E", FontSize = 12 }, $"Run {rule.Title} earlier", () => _ = MoveAsync(rule, -1));
        // The arrows follow the row index. For example, with three rules row 0 has up off, row 2
        // has down off and row 1 has both on. A single rule has both off.
        up.IsEnabled = at > 0;
        actions.Children.Add(up);
        Button down = Sheet.Action(new FontIcon { Glyph = "\uE70D", FontSize = 12 }, $"Run {rule.Title} later", () => _ = MoveAsync(rule, 1));
        down.IsEnabled = at < rules.Count - 1;
        actions.Children.Add(down);
        actions.Children.Add(Sheet.Action("Edit", $"Edit {rule.Title}", () => sheet.Then(() => EditAsync(rule))));
        actions.Children.Add(Sheet.Action("Remove", $"Remove {rule.Title}", () => sheet.Then(() => RemoveAsync(rule))));
        return Sheet.Row(text, actions);
    }

    /// <summary>Adds a rule when rule is null, and otherwise edits that one.</summary>
    async Task EditAsync(RuleRecord? rule)
    {
        // The editor refuses a rule Rules.Wrong finds fault with, so what comes back is whole.
        RuleRecord? edited = await new RuleEditor(rule, folders).ShowAsync(sheet.Root);
        // Null means the editor was cancelled: nothing is saved and nothing is reloaded.
        if (edited is null)
            return;
        try
        {
            // Whether the original rule was null decides add or update. The engine's answer
            // supplies the title for the message.
            RuleRecord saved = await Task.Run(() => rule is null ? MailCore.RuleAdd(account.Id, edited) : MailCore.RuleUpdate(account.Id, edited));
            // Stale adds a reminder only while the server runs this app's script; otherwise the
            // detail is empty.
            sheet.Say(InfoBarSeverity.Success, $"{saved.Title} saved", Stale());
        }
        catch (Exception ex)
        {
            sheet.Say(InfoBarSeverity.Error, "That rule could not be saved", MainWindow.Describe(ex));
        }
        // Reloaded whether the save worked or not, so the rows show what the engine holds.
        await LoadAsync();
    }

    async Task RemoveAsync(RuleRecord rule)
    {
        // Declining the confirmation returns before anything is sent or reloaded.
        if (!await sheet.ConfirmAsync($"Remove {rule.Title}?", "Mail is no longer filed by it. What it already did stays done.", "Remove"))
            return;
        // False means it was already gone, which is what was asked for.
        await sheet.ChangeAsync(() => MailCore.RuleRemove(account.Id, rule.Id), $"{rule.Title} removed", "That rule could not be removed", Stale());
        await LoadAsync();
    }

    /// <summary>
    /// by is -1 for earlier and 1 for later. Rules.Moved turns the current list into the full id
    /// order, which is sent in one call.
    /// </summary>
    async Task MoveAsync(RuleRecord rule, int by)
    {
        List<string> order = Rules.Moved(rules, rule.Id, by);
        // No busy state and no reload here: the list becomes the engine's answer, or stays as it
        // was when the call fails.
        try
        {
            // The engine answers with the rules in their new order.
            rules = await Task.Run(() => MailCore.RuleReorder(account.Id, order));
        }
        catch (Exception ex)
        {
            sheet.Say(InfoBarSeverity.Error, "The rules could not be put in that order", MainWindow.Describe(ex));
        }
        // Redrawn either way, so a failed move still shows the old order with the arrows right for
        // it.
        Redraw();
    }

    /// <summary>Runs the rules that are set to run when asked on the chosen mailbox.</summary>
    async Task RunAsync()
    {
        // When nothing is selected (no selectable folder) the run ends without a word.
        if ((mailbox.SelectedItem as ComboBoxItem)?.Tag is not string path)
            return;
        // Only enabled rules with Rules.Manual among their triggers are sent, by id, in list
        // order.
        List<string> asked = rules.Where(rule => rule.Enabled && rule.AppliesTo.Contains(Rules.Manual)).Select(rule => rule.Id).ToList();
        if (asked.Count == 0)
        {
            sheet.Say(InfoBarSeverity.Informational, "No rule here is set to run when you ask", "Edit a rule and tick “When I ask” to run it from here.");
            return;
        }
        sheet.Busy(true);
        try
        {
            RuleRunReport report = await Task.Run(() => MailCore.RuleRun(account.Id, path, null, asked));
            // Success only when something matched; Rules.Ran words the report.
            sheet.Say(report.Matched > 0 ? InfoBarSeverity.Success : InfoBarSeverity.Informational, Rules.Ran(report), string.Empty);
            // What was filed or flagged shows in the window once its mailbox is read again.
            if (report.Matched > 0)
                owner.RulesRan();
        }
        catch (Exception ex)
        {
            sheet.Say(InfoBarSeverity.Error, "The rules could not be run", MainWindow.Describe(ex));
        }
        finally
        {
            sheet.Busy(false);
        }
    }

    /// <summary>
    /// The server's script is a copy made when the rules were put there, so a change here does
    /// not reach it until they are put there again.
    /// </summary>
    string Stale() => sieve is { RunningOurs: true }
        ? "The server goes on running the rules as they were when you last put them there."
        : string.Empty;

    /// <summary>
    /// Clears first, so each call rebuilds the server section from a fresh status.
    /// </summary>
    async Task LoadSieveAsync()
    {
        server.Children.Clear();
        try
        {
            sieve = await Task.Run(() => MailCore.SieveStatus(account.Id));
        }
        catch (Exception ex)
        {
            // Null here makes Stale quiet and lets a later push activate its script.
            sieve = null;
            server.Children.Add(Sheet.Caption("Could not ask the server about filtering: " + MainWindow.Describe(ex)));
            return;
        }
        server.Children.Add(Sheet.Caption(sieve.Describe()));
        // Without server-side filtering the rules run in Nail, and there is nothing more to do.
        if (!sieve.Supported)
            return;
        FlowPanel actions = new() { Gap = 8 };
        actions.Children.Add(Sheet.Action("Put your rules on the server…", "Put your rules on the server", () => sheet.Then(PushAsync)));
        // The push button is offered whenever filtering is supported. Running, showing and
        // removing need this app's script to be on the server already.
        if (sieve.Scripts.Contains(Rules.RulesScript))
        {
            // Offered only when the script is there but is not the one the server runs.
            if (!sieve.RunningOurs)
                actions.Children.Add(Sheet.Action("Run them there", $"Make {Rules.RulesScript} the script the server runs", () => _ = SieveAsync(
                    () => MailCore.SieveActivate(account.Id, Rules.RulesScript), "The server runs your rules now")));
            actions.Children.Add(Sheet.Action("Show what is there…", $"Show {Rules.RulesScript}", () => sheet.Then(ShowScriptAsync)));
            actions.Children.Add(Sheet.Action("Take them off", $"Delete {Rules.RulesScript} from the server", () => sheet.Then(async () =>
            {
                // Declining leaves the server untouched, and the section is not rebuilt.
                if (await sheet.ConfirmAsync("Take your rules off the server?", "They go on running in Nail, while Nail is open.", "Take them off"))
                    await SieveAsync(() => MailCore.SieveDelete(account.Id, Rules.RulesScript), "Your rules are off the server");
            })));
        }
        server.Children.Add(actions);
    }

    /// <summary>Shows what the rules come to as a script, and which stay in Nail, before it goes.</summary>
    async Task PushAsync()
    {
        // Has the engine write the rules as a script and shows it with the verdict on the current
        // rules. The script is put on the server only after a yes.
        GeneratedSieve made;
        try
        {
            made = await Task.Run(() => MailCore.SieveFromRules(account.Id));
        }
        catch (Exception ex)
        {
            sheet.Say(InfoBarSeverity.Error, "Your rules could not be written as a script", MainWindow.Describe(ex));
            return;
        }
        // Cancel leaves the server as it was.
        if (!await ScriptAsync("Put your rules on the server?", made.Verdict(rules), made.Script, "Put them there"))
            return;
        // A script of someone else's that is running stays running; ours goes beside it, as
        // SieveStatus.Describe says, and "Run them there" switches.
        bool activate = sieve is null || sieve.RunningOurs || sieve.ActiveScript.Length == 0;
        // Activates when the status is unknown, when this app's script already runs, or when no
        // script is active. If another script is active, the script goes on inactive and the
        // message names it instead.
        await SieveAsync(() => MailCore.SievePut(account.Id, Rules.RulesScript, made.Script, activate),
            activate ? "The server runs your rules now" : $"Your rules are on the server as “{Rules.RulesScript}”");
    }

    /// <summary>
    /// Reads the copy on the server, which can differ from the current rules until they are put
    /// there again.
    /// </summary>
    async Task ShowScriptAsync()
    {
        try
        {
            string script = await Task.Run(() => MailCore.SieveGet(account.Id, Rules.RulesScript));
            // With no yes text the dialog has only Done, and its answer is ignored.
            await ScriptAsync(Rules.RulesScript, string.Empty, script, null);
        }
        catch (Exception ex)
        {
            sheet.Say(InfoBarSeverity.Error, "Could not read the script on the server", MainWindow.Describe(ex));
        }
    }

    /// <summary>A script shown as it is, with a sentence above it; true when yes was pressed.</summary>
    async Task<bool> ScriptAsync(string title, string words, string script, string? yes)
    {
        StackPanel body = new() { Spacing = 10, MinWidth = 480 };
        // An empty sentence adds no text block.
        if (words.Length > 0)
            body.Children.Add(new TextBlock { Text = words, TextWrapping = TextWrapping.WrapWholeWords });
        // Read-only and unwrapped in a monospaced font, at most 360 pixels high.
        body.Children.Add(new TextBox
        {
            Text = script,
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.NoWrap,
            FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Consolas"),
            MaxHeight = 360,
        });
        // Close is the default button, so pressing Enter never confirms a push. A null yes leaves
        // no primary button.
        var dialog = new ContentDialog
        {
            XamlRoot = sheet.Root,
            RequestedTheme = Chrome.ThemeOf(sheet.Root),
            Title = title,
            Content = body,
            PrimaryButtonText = yes,
            CloseButtonText = yes is null ? "Done" : "Cancel",
            DefaultButton = ContentDialogButton.Close,
        };
        // Only the primary button means yes; Cancel, Done or dismissing gives false.
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    /// <summary>
    /// Server changes go through here so the server section is rebuilt from a new status after each
    /// one.
    /// </summary>
    async Task SieveAsync(Action change, string done)
    {
        await sheet.ChangeAsync(change, done, "The server did not take that");
        await LoadSieveAsync();
    }
}
