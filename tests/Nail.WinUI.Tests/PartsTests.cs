/*
 * Checks two pure helpers: cutting the composer's signature block out of message HTML, and
 * deciding when a quota report is shown and how full it reads.
 */
using Xunit;

namespace Nail.WinUI.Tests;

/// <summary>The rules the composer's signature and the quota bar rest on.</summary>
public class PartsTests : Engine
{
    [Fact]
    public void The_signature_block_comes_out_whole_and_an_unclosed_one_stays()
    {
        var markup = "<p>Hi</p><div class=\"nail-signature\">--&nbsp;<br><div>Ann</div></div><blockquote>old</blockquote>";
        // The signature block is cut as a whole, including the div nested inside it, and the
        // markup after it stays in place.
        Assert.Equal("<p>Hi</p><blockquote>old</blockquote>", MailText.WithoutSignature(markup, out var found));
        Assert.True(found);
        // With no closing tag for the signature block, the markup comes back unchanged and nothing
        // is reported found.
        var unclosed = "<p>Hi</p><div class=\"nail-signature\">--&nbsp;<br>Ann";
        Assert.Equal(unclosed, MailText.WithoutSignature(unclosed, out found));
        Assert.False(found);
    }

    [Fact]
    public void A_quota_is_worth_showing_only_with_a_limit_and_fills_by_either_side()
    {
        Assert.False(new QuotaReport("", 500, 0, null, null, true).WorthShowing);
        Assert.False(new QuotaReport("", 500, 1000, null, null, false).WorthShowing);
        // No storage limit is given here, yet 950 messages against a limit of 1000 is enough to
        // show the bar and call it nearly full.
        var messages = new QuotaReport("", 10, null, 950, 1000, true);
        Assert.True(messages.WorthShowing && messages.NearlyFull);
        // 1200 used against a limit of 1000 would be 1.2; fullness is capped at 1.
        Assert.Equal(1, new QuotaReport("", 1200, 1000, null, null, true).Fullness);
    }
}
