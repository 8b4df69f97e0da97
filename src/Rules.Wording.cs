/*
 * Words mail-filtering rules for display and checks a rule for gaps. Three ordered catalogues pair
 * each stored identifier for a condition field, comparison or action with its label. The
 * descriptions and lookups read labels from these catalogues, and show an identifier with no entry
 * as it stands. Validation returns the first problem found as a sentence, or null. Run reports and
 * recorded hits, whose actions arrive as "type:detail" strings, become sentences, and a helper
 * yields the rule-id order after moving one rule.
 */
using System.Globalization;

namespace Nail.WinUI;

internal static class Rules
{
    /// <summary>
    /// Label looks through this list in order and the first matching identifier wins.
    /// </summary>
    internal static readonly IReadOnlyList<(string Field, string Label)> Fields =
    [
        ("from", "From"),
        ("to", "To"),
        ("cc", "Cc"),
        ("recipient", "Any recipient"),
        ("subject", "Subject"),
        ("body", "Body"),
        ("header", "Any header"),
        ("size", "Size in bytes"),
        ("has_attachment", "Has an attachment"),
        ("attachment_name", "Attachment name"),
        ("attachment_type", "Attachment type"),
        ("list_id", "Mailing list"),
        ("sender_in_address_book", "Sender is in your address book"),
        ("is_encrypted", "Arrived encrypted"),
    ];

    /// <summary>
    /// OperatorsFor filters this list and keeps its order, so this order is the order each field's
    /// choices come back in.
    /// </summary>
    internal static readonly IReadOnlyList<(string Operator, string Label)> Operators =
    [
        ("contains", "contains"),
        ("not_contains", "does not contain"),
        ("is", "is"),
        ("is_not", "is not"),
        ("starts_with", "starts with"),
        ("ends_with", "ends with"),
        ("matches_regex", "matches the pattern"),
        ("greater_than", "is more than"),
        ("less_than", "is less than"),
    ];

    /// <summary>
    /// DescribeAction and Readable word these same type strings with their own switches, so a new
    /// type needs a case there as well, or it is shown as its raw identifier.
    /// </summary>
    internal static readonly IReadOnlyList<(string Action, string Label)> Actions =
    [
        ("move_to", "Move to mailbox"),
        ("copy_to", "Copy to mailbox"),
        ("mark_read", "Mark as read"),
        ("star", "Star"),
        ("set_flag", "Add a label"),
        ("move_to_junk", "Mark as junk"),
        ("delete", "Delete"),
        ("forward", "Forward to"),
        ("reply", "Reply with"),
        ("stop", "Stop running rules"),
    ];

    /// <summary>
    /// Summarise joins conditions with "or" only when Match equals MatchAny, so any other Match
    /// value reads as "and".
    /// </summary>
    internal const string MatchAll = "all";
    internal const string MatchAny = "any";
    internal const string Incoming = "incoming";
    internal const string Manual = "manual";
    internal const string RulesScript = "nail-rules";
    internal const string VacationScript = "nail-vacation";
    internal const string SieveBackend = "sieve";
    internal const string LocalBackend = "local";
    internal const string EncryptedWarning =
        "This rule asks about something inside a message's encryption, so it will not be run against " +
        "mail that arrives encrypted. A sync does not decrypt anything.";

    /// <summary>
    /// Fields with no free-text value: Wrong lets their Value be empty, and DescribeCondition words
    /// them without the operator's label.
    /// </summary>
    private static readonly HashSet<string> BooleanFields =
        new(StringComparer.Ordinal) { "has_attachment", "sender_in_address_book", "is_encrypted" };

    /// <summary>
    /// Fields that need the message content itself; address, subject, header, size and list fields
    /// are not listed, so they never cause a skip.
    /// </summary>
    private static readonly HashSet<string> NeedsPlaintext =
        new(StringComparer.Ordinal)
        {
            "body", "has_attachment", "attachment_name", "attachment_type"
        };

    internal static bool IsBoolean(string field) => BooleanFields.Contains(field);
    internal static bool IsNumeric(string field) => field is "size";

    /// <summary>
    /// True as soon as any one condition uses such a field, whatever the Match mode; a rule with no
    /// conditions gives false.
    /// </summary>
    internal static bool SkipsEncrypted(RuleRecord rule)
    {
        return rule.Conditions.Exists(condition => NeedsPlaintext.Contains(condition.Field));
    }

    /// <summary>
    /// Size gets only the two comparisons, boolean fields get only is and is_not, and every other
    /// field, unknown ones included, gets the seven text operators.
    /// </summary>
    internal static IReadOnlyList<(string Operator, string Label)> OperatorsFor(string field)
    {
        if (IsNumeric(field))
        {
            return [.. Operators.Where(entry => entry.Operator is "greater_than" or "less_than")];
        }

        if (IsBoolean(field))
        {
            return [.. Operators.Where(entry => entry.Operator is "is" or "is_not")];
        }

        return [.. Operators.Where(entry => entry.Operator is not ("greater_than" or "less_than"))];
    }

    /// <summary>
    /// Checks run in a fixed order (name, actions, run times, then each condition, then each
    /// action), and only the first problem is reported.
    /// </summary>
    internal static string? Wrong(RuleRecord rule)
    {
        if (string.IsNullOrWhiteSpace(rule.Name))
        {
            return "Give the rule a name.";
        }

        if (rule.Actions.Count == 0)
        {
            return "A rule has to do at least one thing.";
        }

        if (rule.AppliesTo.Count == 0)
        {
            return "Choose when this rule runs: on new mail, when you ask, or both.";
        }

        foreach (ConditionRecord condition in rule.Conditions)
        {
            if (condition.Field == "header" && string.IsNullOrWhiteSpace(condition.Header))
            {
                return "Name the header this rule asks about.";
            }

            // NumberStyles.Integer allows surrounding whitespace and a leading sign but no group
            // separators, so "-5" passes and "1,000" fails.
            if (IsNumeric(condition.Field) &&
                !long.TryParse(condition.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
            {
                return "A size has to be a number of bytes.";
            }

            // IsNullOrEmpty is used here, so a value of only spaces counts as filled in.
            if (!IsBoolean(condition.Field) && string.IsNullOrEmpty(condition.Value))
            {
                return "Fill in what each condition looks for.";
            }
        }

        foreach (ActionRecord action in rule.Actions)
        {
            // Action types not listed here, unknown ones included, need nothing further and give
            // null.
            var missing = action.Type switch
            {
                "move_to" or "copy_to" when string.IsNullOrWhiteSpace(action.Folder) => "Choose the mailbox to file into.",
                "set_flag" when string.IsNullOrWhiteSpace(action.Flag) => "Name the label to add.",
                "forward" when string.IsNullOrWhiteSpace(action.To) => "Give the address to forward to.",
                "reply" when string.IsNullOrWhiteSpace(action.Body) => "Write the reply this rule sends.",
                _ => null,
            };

            if (missing is not null)
            {
                return missing;
            }
        }

        return null;
    }

    internal static string DescribeCondition(ConditionRecord condition)
    {
        string field = Label(Fields, condition.Field);

        if (IsBoolean(condition.Field))
        {
            // With "is", any Value but "false" means yes; with "is_not" or any other operator,
            // only "false" means yes. Example: is_not with "true" gives "not: Has an attachment".
            bool yes = condition.Operator == "is" ? condition.Value != "false" : condition.Value == "false";

            return yes ? field : "not: " + field;
        }

        // The header's own name is used only when one was given; otherwise the catalogue label
        // "Any header" stands.
        string subject = condition.Field == "header" && !string.IsNullOrEmpty(condition.Header)
            ? "header " + condition.Header
            : field;

        // The value is placed inside curly quotes as typed, without escaping.
        return $"{subject} {Label(Operators, condition.Operator)} “{condition.Value}”";
    }

    internal static string DescribeAction(ActionRecord action)
    {
        return action.Type switch
        {
            "move_to" => "move to " + action.Folder,
            "copy_to" => "copy to " + action.Folder,
            "set_flag" => action.On != false ? "label " + action.Flag : "take off the label " + action.Flag,
            "mark_read" => action.On != false ? "mark read" : "mark unread",
            "star" => action.On != false ? "star" : "take the star off",
            "delete" => "delete",
            "move_to_junk" => "mark as junk",
            "forward" => "forward to " + action.To,
            "reply" => "reply with a template",
            "stop" => "stop running rules",
            _ => action.Type,
        };
    }

    /// <summary>
    /// Example: Match "any" with two conditions and actions move_to Archive and stop gives "From
    /// contains “a” or Subject is “b” → move to Archive, then stop running rules".
    /// </summary>
    internal static string Summarise(RuleRecord rule)
    {
        string when = rule.Conditions.Count == 0
            ? "every message"
            : string.Join(rule.Match == MatchAny ? " or " : " and ", rule.Conditions.Select(DescribeCondition));

        string then = rule.Actions.Count == 0
            ? "does nothing"
            : string.Join(", then ", rule.Actions.Select(DescribeAction));

        return when + " → " + then;
    }

    /// <summary>
    /// Example: rule "Work" with action "move_to:Archive" and error "offline" gives "Work: moved to
    /// Archive — offline".
    /// </summary>
    internal static string DescribeHit(RuleHit hit)
    {
        string actions = hit.Actions.Count == 0
            ? hit.RuleName
            : hit.RuleName + ": " + string.Join(", ", hit.Actions.Select(Readable));

        return string.IsNullOrEmpty(hit.Error) ? actions : actions + " — " + hit.Error;
    }

    /// <summary>
    /// Splits at the first colon. "set_flag:Urgent:off" gives type "set_flag" and rest
    /// "Urgent:off"; a string with no colon keeps rest empty, so "mark_read" reads "marked read".
    /// Unknown types return the whole input unchanged.
    /// </summary>
    internal static string Readable(string described)
    {
        int cut = described.IndexOf(':', StringComparison.Ordinal);
        string type = cut < 0 ? described : described[..cut];
        string rest = cut < 0 ? string.Empty : described[(cut + 1)..];

        return type switch
        {
            "move_to" => "moved to " + rest,
            "copy_to" => "copied to " + rest,
            "set_flag" => Switched(rest, "labelled {0}", "unlabelled {0}"),
            "mark_read" => rest == "off" ? "marked unread" : "marked read",
            "star" => rest == "off" ? "unstarred" : "starred",
            "delete" => "deleted",
            "move_to_junk" => "marked as junk",
            "forward" => "forwarded to " + rest,
            "reply" => "answered",
            "stop" => "stopped",
            _ => described,
        };
    }

    /// <summary>
    /// Splits at the last colon, so a label containing colons stays whole; without a colon the
    /// state is taken as on. The name goes in as a format argument, so braces in it are not read as
    /// placeholders.
    /// </summary>
    private static string Switched(string rest, string on, string off)
    {
        int cut = rest.LastIndexOf(':');
        string name = cut < 0 ? rest : rest[..cut];
        string state = cut < 0 ? "on" : rest[(cut + 1)..];

        return string.Format(CultureInfo.CurrentCulture, state == "off" ? off : on, name);
    }

    /// <summary>
    /// Returns an empty string when neither count is above zero. If nothing matched, the result
    /// begins with the lowercase encrypted-message clause.
    /// </summary>
    internal static string Announce(RuleRunReport report)
    {
        var parts = new List<string>();

        if (report.Matched == 1)
        {
            parts.Add("Your rules acted on one new message");
        }
        else if (report.Matched > 1)
        {
            parts.Add($"Your rules acted on {report.Matched} new messages");
        }

        if (report.Unreadable == 1)
        {
            parts.Add("one encrypted message was left alone, because a rule asked about something inside its encryption");
        }
        else if (report.Unreadable > 1)
        {
            parts.Add($"{report.Unreadable} encrypted messages were left alone, because a rule " +
                      "asked about something inside their encryption");
        }

        return string.Join(" — ", parts);
    }

    /// <summary>
    /// Evaluated of zero wins over every other count, and Unreadable is mentioned only when nothing
    /// matched. Example: Matched 3, Evaluated 20, FiledAway 1 gives "3 messages out of 20 matched,
    /// one of which left this mailbox."
    /// </summary>
    internal static string Ran(RuleRunReport report)
    {
        if (report.Evaluated == 0)
        {
            return "There is nothing in this mailbox to run rules over.";
        }

        if (report.Matched == 0)
        {
            return report.Unreadable > 0
                ? $"Nothing matched out of {report.Evaluated} messages, and {report.Unreadable} of them could not be asked about."
                : $"Nothing matched out of {report.Evaluated} messages.";
        }

        string filed = report.FiledAway == 0
            ? string.Empty
            : report.FiledAway == 1
                ? ", one of which left this mailbox"
                : $", {report.FiledAway} of which left this mailbox";

        return report.Matched == 1
            ? $"One message out of {report.Evaluated} matched{filed}."
            : $"{report.Matched} messages out of {report.Evaluated} matched{filed}.";
    }

    /// <summary>
    /// The first rule with that Id supplies its Title; an unknown id is returned as it stands.
    /// </summary>
    internal static string NameOf(IReadOnlyList<RuleRecord> rules, string ruleId)
    {
        foreach (RuleRecord rule in rules)
        {
            if (rule.Id == ruleId)
            {
                return rule.Title;
            }
        }

        return ruleId;
    }

    /// <summary>
    /// Tuple element names do not change the tuple type, so the Operators list is passed here as
    /// well.
    /// </summary>
    private static string Label(IReadOnlyList<(string Field, string Label)> catalogue, string value)
    {
        foreach ((string field, string label) in catalogue)
        {
            if (field == value)
            {
                return label;
            }
        }

        return value;
    }

    /// <summary>
    /// Returns every id in its new order. An unknown id, or a move past either end, returns the
    /// current order unchanged. Example: [a,b,c] moving c by -1 gives [a,c,b]; moving a by 2 gives
    /// [b,c,a]. With repeated ids, IndexOf moves the first.
    /// </summary>
    internal static List<string> Moved(IReadOnlyList<RuleRecord> rules, string ruleId, int by)
    {
        var ordered = rules.Select(rule => rule.Id).ToList();
        int at = ordered.IndexOf(ruleId);

        if (at < 0)
        {
            return ordered;
        }

        int to = at + by;

        if (to < 0 || to >= ordered.Count)
        {
            return ordered;
        }

        // The range check guarantees that `to` is at most the original count minus one. After the
        // removal, that is at most the new count, so the insert position is always valid.
        ordered.RemoveAt(at);
        ordered.Insert(to, ruleId);

        return ordered;
    }
}
