using Xunit;

namespace Nail.WinUI.Tests;

/// <summary>The rules the rule editor and the rules dialog rest on: what makes a rule whole, the
/// order rules run in, and what a run over a mailbox is said to have done.</summary>
public class RuleEditingTests : Engine
{
    static readonly RuleRecord Whole = new("Reports")
    {
        Conditions = [new("subject", "contains", "report")],
        Actions = [new("move_to") { Folder = "Archive" }],
    };

    [Fact]
    public void The_editor_returns_only_a_whole_rule_and_names_its_first_problem()
    {
        // A yes-or-no field needs no value, and a size is whole bytes however the person writes numbers.
        Assert.All([Whole, Whole with { Conditions = [new("has_attachment", "is", "")] }, Whole with { Conditions = [new("size", "greater_than", "1000")] }],
            rule => Assert.Null(Rules.Wrong(rule)));
        (string Problem, RuleRecord Rule)[] wrong =
        [
            ("Give the rule a name.", Whole with { Name = " ", Actions = [] }),
            ("A rule has to do at least one thing.", Whole with { Actions = [], AppliesTo = [] }),
            ("Choose when this rule runs: on new mail, when you ask, or both.", Whole with { AppliesTo = [] }),
            ("Name the header this rule asks about.", Whole with { Conditions = [new("header", "contains", "x")] }),
            ("A size has to be a number of bytes.", Whole with { Conditions = [new("size", "greater_than", "1,000")] }),
            ("Fill in what each condition looks for.", Whole with { Conditions = [new("subject", "contains", "")] }),
            ("Name the label to add.", Whole with { Actions = [new("mark_read"), new("set_flag") { Flag = " " }] }),
            ("Give the address to forward to.", Whole with { Actions = [new("forward")] }),
        ];
        Assert.All(wrong, entry => Assert.Equal(entry.Problem, Rules.Wrong(entry.Rule)));
    }

    [Fact]
    public void A_rule_moves_one_place_within_the_list_and_a_run_says_what_it_did()
    {
        RuleRecord[] rules = [Whole with { Id = "a" }, Whole with { Id = "b" }, Whole with { Id = "c" }];
        Assert.Equal(["b", "a", "c"], Rules.Moved(rules, "b", -1));
        Assert.Equal(["a", "c", "b"], Rules.Moved(rules, "b", 1));
        Assert.Equal(["a", "b", "c"], Rules.Moved(rules, "c", 1));

        // Only what lies inside the encryption keeps a rule off encrypted mail.
        Assert.False(Rules.SkipsEncrypted(Whole with { Conditions = [new("is_encrypted", "is", "")] }));
        Assert.True(Rules.SkipsEncrypted(Whole with { Conditions = [new("from", "contains", "a"), new("body", "contains", "b")] }));

        Assert.Equal("There is nothing in this mailbox to run rules over.", Rules.Ran(new("INBOX", 0, 0, 0, [])));
        Assert.Equal("One message out of 3 matched, one of which left this mailbox.", Rules.Ran(new("INBOX", 3, 1, 1, [])));
        Assert.Equal("Nothing matched out of 2 messages, and 1 of them could not be asked about.",
            Rules.Ran(new("INBOX", 2, 0, 0, [new(1, "", [], false) { Unreadable = ["Reports"] }, new(2, "", [], false)])));
    }
}
