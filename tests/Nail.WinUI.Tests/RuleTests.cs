/*
 * Exercises the engine's mail rules end to end. Most tests create an account through the Mailbox
 * helpers, import raw messages into a folder, then drive MailCore to add rules, run them, sync and
 * read the results back. Rules are checked when run on request over a folder and when a sync
 * brings new mail into the inbox. Their translation into a Sieve script is compared with the
 * script the server is given and holds. The same setup also covers the per-account vacation reply
 * and saved searches.
 */
using Xunit;

namespace Nail.WinUI.Tests;

public class RuleTests : Engine
{
    /// <summary>
    /// The sender test uses "is", so it needs the exact address. The name parameter lets a second
    /// rule share these conditions and actions while staying apart in listings and verdicts.
    /// </summary>
    static RuleRecord FromNews(string name = "News") => new(name)
    {
        Conditions = [new ConditionRecord("from", "is", "news@list.org")],
        Actions = [new ActionRecord("move_to") { Folder = "Archive" }, new ActionRecord("mark_read")],
    };

    [Fact]
    public void A_rule_files_the_mail_of_one_sender_when_run_on_a_folder()
    {
        var account = Mailbox.Account("ann@example.org");
        // Only the first message should match. Its From header wraps the address in a display
        // name, and the "is" test still matches it.
        Mailbox.Import(account.Id, "INBOX", Mailbox.Message("Weekly", from: "News <news@list.org>"), Mailbox.Message("Lunch?"));
        var rule = MailCore.RuleAdd(account.Id, FromNews());
        // The listed rule reads back with the same summary as the one returned on adding.
        Assert.Equal(rule.Summary, MailCore.RuleList(account.Id).Single().Summary);

        var report = MailCore.RuleRun(account.Id, "INBOX");
        // A move action takes the matched message out of the inbox, so the report counts it as
        // leaving the mailbox.
        Assert.Equal("One message out of 2 matched, one of which left this mailbox.", Rules.Ran(report));
        // The per-message description gives the rule's name, then its actions in the order they
        // were listed.
        Assert.Equal("News: moved to Archive, marked read", report.Messages[0].What);
        var archive = MailCore.Folders(account.Id).Single(folder => folder.Path == "Archive");
        // Both actions took effect: the Archive folder gains one message, and none of it is
        // unread.
        Assert.Equal((1u, 0u), (archive.Total, archive.Unread));
    }

    [Fact]
    public void A_rule_on_new_mail_files_it_when_sync_brings_it_in()
    {
        var account = Mailbox.Account("ann@example.org");
        // The rule exists before the mail arrives, so it acts during the sync rather than through
        // a manual run.
        MailCore.RuleAdd(account.Id, FromNews());
        Mailbox.Import(account.Id, "INBOX", Mailbox.Message("Weekly", from: "News <news@list.org>"));

        var report = MailCore.Sync(account.Id, "INBOX", 50);
        Assert.Equal(1, report.Rules!.FiledAway);
        // With the message moved to Archive, nothing from the inbox is left in the cache.
        Assert.Empty(MailCore.CachedMessages(account.Id, "INBOX", 50));
    }

    [Fact]
    public void A_rule_on_new_mail_runs_on_the_inbox_only()
    {
        var account = Mailbox.Account("ann@example.org");
        // A copy leaves the original in the inbox and puts a new message in Archive.
        MailCore.RuleAdd(account.Id, FromNews() with { Actions = [new ActionRecord("copy_to") { Folder = "Archive" }] });
        Mailbox.Import(account.Id, "INBOX", Mailbox.Message("Weekly", from: "News <news@list.org>"));
        MailCore.Sync(account.Id, "INBOX", 50);

        // The copy is new in Archive, but it is not mail coming in: it is not copied again.
        Assert.Null(MailCore.Sync(account.Id, "Archive", 50).Rules);
        // A second copy would leave two messages in Archive; exactly one is expected.
        Assert.Single(MailCore.CachedMessages(account.Id, "Archive", 50));
    }

    [Fact]
    public void A_rule_whose_pattern_does_not_compile_is_refused_when_saved()
    {
        var account = Mailbox.Account("ann@example.org");
        var rule = MailCore.RuleAdd(account.Id, FromNews());
        // The pattern has an opening parenthesis with no closing one, so it cannot compile as a
        // regular expression.
        var broken = rule with { Conditions = [new ConditionRecord("subject", "matches_regex", "(weekly")] };

        // Refused here, where the rule editor shows why, rather than failing the sync that would run it.
        Assert.Equal("invalid", Assert.Throws<MailCoreException>(() => MailCore.RuleAdd(account.Id, broken)).Kind);
        // An update is refused in the same way.
        Assert.Equal("invalid", Assert.Throws<MailCoreException>(() => MailCore.RuleUpdate(account.Id, broken)).Kind);
        // After both refusals, the stored rule is the one first added.
        Assert.Equal(rule.Summary, MailCore.RuleList(account.Id).Single().Summary);
    }

    [Fact]
    public void A_rule_matching_any_condition_acts_where_one_matching_all_does_not()
    {
        var account = Mailbox.Account("ann@example.org");
        Mailbox.Import(account.Id, "INBOX", Mailbox.Message("Lunch?", body: "At noon."));
        // The subject test passes and the body test fails, because the body contains the word. The
        // two rules differ only in whether one passing condition is enough.
        List<ConditionRecord> conditions = [new("subject", "contains", "lunch"), new("body", "not_contains", "noon")];
        var any = MailCore.RuleAdd(account.Id, new RuleRecord("Any") { Match = Rules.MatchAny, Conditions = conditions, Actions = [new ActionRecord("star")] });
        var all = MailCore.RuleAdd(account.Id, new RuleRecord("All") { Conditions = conditions, Actions = [new ActionRecord("star")] });

        // Each run is limited to one rule id, so each count reflects a single rule.
        Assert.Equal(1, MailCore.RuleRun(account.Id, "INBOX", null, [any.Id]).Matched);
        Assert.Equal(0, MailCore.RuleRun(account.Id, "INBOX", null, [all.Id]).Matched);
    }

    [Fact]
    public void A_Sieve_script_is_made_from_the_rules_Sieve_can_say_and_held()
    {
        var account = Mailbox.Account("ann@example.org");
        MailCore.RuleAdd(account.Id, FromNews());
        // An attachment test has no Sieve form, so this rule is listed as not expressible instead
        // of being written into the script.
        var attached = MailCore.RuleAdd(account.Id, FromNews("Attached") with { Conditions = [new ConditionRecord("has_attachment", "is", "true")] });

        var sieve = MailCore.SieveFromRules(account.Id);
        // The sender test becomes an address test, the move becomes fileinto, and mark-read
        // becomes adding the Seen flag.
        Assert.Contains("if address :all :is \"from\" \"news@list.org\" {\n    fileinto \"Archive\";\n    addflag \"\\\\Seen\";\n}", sieve.Script);
        Assert.Equal(attached.Id, sieve.NotExpressible.Single().RuleId);
        // The verdict opens by naming the rule, in quotes, that will stay local.
        Assert.StartsWith("“Attached” will not go to the server", sieve.Verdict(MailCore.RuleList(account.Id)));

        MailCore.SievePut(account.Id, Rules.RulesScript, sieve.Script, true);
        var status = MailCore.SieveStatus(account.Id);
        // Even when the status reports Sieve as unsupported, the script just put is reported as
        // running, and it reads back unchanged.
        Assert.False(status.Supported);
        Assert.True(status.RunningOurs);
        Assert.Equal(sieve.Script, MailCore.SieveGet(account.Id, Rules.RulesScript));
    }

    [Fact]
    public void The_vacation_reply_is_kept_per_account()
    {
        var account = Mailbox.Account("ann@example.org");
        // Before anything is set, the vacation reply is off.
        Assert.False(MailCore.VacationGet(account.Id).Enabled);
        MailCore.VacationSet(account.Id, new VacationRecord(true, "Away", "Back on Monday.") { IntervalDays = 3 });
        var away = MailCore.VacationGet(account.Id);
        // The interval round-trips as a long, and the reply is not marked as answered by the
        // server.
        Assert.Equal((true, "Away", "Back on Monday.", 3L, false), (away.Enabled, away.Subject, away.Message, away.IntervalDays, away.AnsweredByServer));
        // A second account stays off, so the setting is per account.
        Assert.False(MailCore.VacationGet(Mailbox.Account("bob@example.org").Id).Enabled);
    }

    [Fact]
    public void The_vacation_reply_goes_once_to_each_person_but_not_to_lists_automatic_mail_or_oneself()
    {
        var ann = Mailbox.Account("ann@example.org");
        var bob = Mailbox.Account("bob@example.org");
        MailCore.VacationSet(ann.Id, new VacationRecord(true, "Away", "Back on Monday."));
        // Two messages come from one sender. The others are list mail, an automatically generated
        // message, and a message from the account to itself.
        Mailbox.Import(ann.Id, "INBOX",
            Mailbox.Message("One", from: "bob@example.org", to: "ann@example.org"),
            Mailbox.Message("Two", from: "bob@example.org", to: "ann@example.org"),
            "From: news@example.org\nList-Id: <news.example.org>\nSubject: News\n\nNews.\n",
            "From: robot@example.org\nAuto-Submitted: auto-generated\nSubject: Done\n\nDone.\n",
            Mailbox.Message("Note", from: "ann@example.org", to: "ann@example.org"));

        MailCore.Sync(ann.Id, "INBOX", 50);
        // Only one reply is sent, so the repeat sender, the list, the automated sender and the
        // account itself get none.
        Assert.Equal(["Away"], MailCore.CachedMessages(ann.Id, "Sent", 50).Select(item => item.Subject));
        // The reply lands in the other local account's inbox, where its body carries the vacation
        // message.
        var reply = MailCore.CachedMessages(bob.Id, "INBOX", 50).Single();
        Assert.Contains("Back on Monday.", MailCore.Body(bob.Id, "INBOX", reply.Uid, false).Text);
    }

    [Fact]
    public void Searches_are_saved_listed_and_deleted()
    {
        // Saved with an empty name, the search is titled by its query.
        var saved = MailCore.SearchSave(new SavedSearch("", "from:bob has:attachment"));
        Assert.Equal("from:bob has:attachment", MailCore.SearchList().Single().Title);
        // The same id saved again replaces the entry instead of adding a second one.
        MailCore.SearchSave(saved with { Name = "Bob's files" });
        Assert.Equal("Bob's files", MailCore.SearchList().Single().Title);
        Assert.True(MailCore.SearchDelete(saved.Id));
        Assert.Empty(MailCore.SearchList());
    }
}
