/*
 * Runs search queries through the engine over mail imported into two folders of one account. A
 * local helper turns each query into a sorted list of subjects, so assertions do not depend on
 * result order. The second test feeds unparsable queries and checks the position the error
 * explanation points at.
 */
using Xunit;

namespace Nail.WinUI.Tests;

/// <summary>The search box (job 7): Find's terms and operators, its scopes, and a query the
/// engine cannot read.</summary>
public class SearchTests : Engine
{
    [Fact]
    public void A_search_with_operators_finds_mail_in_its_scope()
    {
        var ann = Mailbox.Account("ann@example.org");
        Mailbox.Import(ann.Id, "INBOX",
            Mailbox.Message("Quarterly report", from: "cat@example.org", body: "Numbers for the board."),
            Mailbox.Message("Lunch on Friday", from: "bob@example.org", body: "The new place."),
            Mailbox.Message("Board lunch", from: "bob@example.org", date: "Fri, 02 Jan 2026 10:00:00 +0000"));
        Mailbox.Import(ann.Id, "Archive", Mailbox.Message("Old report", from: "cat@example.org"));

        // Subjects are sorted so the comparisons ignore the order the engine returns.
        string[] Found(string query, string scope = Find.ThisFolder) =>
            [.. MailCore.Find(query, scope, ann.Id, "INBOX").Messages.Select(item => item.Subject).Order()];

        Assert.Equal(["Board lunch", "Quarterly report"], Found("board"));
        Assert.Equal(["Lunch on Friday"], Found("from:bob -subject:board"));
        // The date bound drops the dated board lunch message, which leaves only the message
        // matching on its body.
        Assert.Equal(["Quarterly report"], Found("(body:numbers OR \"board lunch\") after:2026-01-03"));
        Assert.Equal(["Old report", "Quarterly report"], Found("report", Find.ThisAccount));
        // An in: operator overrides the scope and searches the named folder instead of the inbox.
        Assert.Equal(["Old report"], Found("in:archive"));
        Assert.Equal(["Board lunch", "Lunch on Friday"], MailCore.Search(ann.Id, "INBOX", "lunch is:unread", true).Select(item => item.Subject).Order());

        // The everywhere scope needs no account or folder, and it finds the report in both
        // folders.
        var answer = MailCore.Find("report", Find.Everywhere, null!, null!);
        Assert.Equal((2, Find.Everywhere, ""), (answer.Messages.Count, answer.Scope, answer.Provenance));
    }

    [Fact]
    public void A_query_the_engine_cannot_read_points_at_where_it_stopped()
    {
        var ann = Mailbox.Account("ann@example.org");
        // Each pair is a query and the offset the explanation should point at. The unclosed group
        // "(from:bob lunch" is 15 characters long and is reported at its end. The stray ")" in
        // "lunch)" sits at index 5. The bad date value is reported at 0.
        foreach (var (query, at) in new[] { ("(from:bob lunch", 15), ("lunch)", 5), ("after:someday", 0) })
        {
            var error = Assert.Throws<MailCoreException>(() => MailCore.Find(query, Find.ThisFolder, ann.Id, "INBOX"));
            Assert.Equal("invalid", error.Kind);
            Assert.Equal(at, Find.Explain(query, error.Message).At);
        }
    }
}
