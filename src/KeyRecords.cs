using System.Collections.Generic;
using System.Globalization;
using System.Text.Json.Serialization;

namespace Nail.WinUI;

// A key as it is handed out, in the format its protocol uses.
internal record KeyExport(
    [property: JsonPropertyName("fingerprint")] string Fingerprint,
    [property: JsonPropertyName("protocol")] string Protocol,
    [property: JsonPropertyName("format")] string Format,
    [property: JsonPropertyName("data_base64")] string DataBase64,
    [property: JsonPropertyName("armored")] string Armored)
{
    // What the key is called when it is saved, by format.
    public string Filename => Format switch
    {
        // A .p12 carries the private key as well.
        "pkcs12" => Short + ".p12",
        "der" => Short + ".cer",
        _ => Short + ".asc",
    };

    // The last sixteen characters of the fingerprint; a shorter one whole,
    // and "key" when there is none.
    private string Short
    {
        get
        {
            if (Fingerprint.Length < 16)
                return Fingerprint.Length != 0 ? Fingerprint : "key";
            return Fingerprint.Substring(Fingerprint.Length - 16);
        }
    }
}

// The keys found for a draft's recipients, and the addresses without one.
internal record RecipientKeys(
    [property: JsonPropertyName("found")] List<RecipientKey> Found,
    [property: JsonPropertyName("missing")] List<string> Missing);

internal record RecipientKey(
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("fingerprint")] string Fingerprint,
    [property: JsonPropertyName("protocol")] string Protocol,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("expires_at")] long? ExpiresAt,
    [property: JsonPropertyName("source")] string Source);

// A private key whose passphrase has been given, and for how long.
internal record UnlockedKey(
    [property: JsonPropertyName("fingerprint")] string Fingerprint,
    [property: JsonPropertyName("unlocked_until")] long? UnlockedUntil,
    [property: JsonPropertyName("remembered")] bool Remembered)
{
    public string Describe()
    {
        // Checked before the expiry so that a remembered key always reads as never asking again,
        // even when UnlockedUntil is set.
        if (Remembered)
            return "The passphrase is kept in Windows Credential Manager. Nail will not ask again until you remove it.";
        // With no end time there is nothing to show, so the message gives no time.
        if (UnlockedUntil is not { } until)
            return "The key is unlocked.";
        // The "t" pattern gives only the short time, with no date, so an expiry after midnight
        // shows just the hour.
        var local = MailItem.Moment(until).LocalDateTime;
        return "The key is unlocked until " + local.ToString("t", CultureInfo.CurrentCulture) + ".";
    }
}

// Whether a draft is to be signed, encrypted, or both, and with which protocol.
internal record DraftSecurity(
    [property: JsonPropertyName("sign")] bool Sign,
    [property: JsonPropertyName("encrypt")] bool Encrypt,
    [property: JsonPropertyName("protocol")] string Protocol)
{
    /// <summary>
    /// Both choices off; the protocol still needs a value, so it defaults to "openpgp".
    /// </summary>
    internal static DraftSecurity Neither => new(false, false, Security.OpenPgp);

    /// <summary>
    /// Derived, so it is left out of the JSON.
    /// </summary>
    [JsonIgnore]
    public bool WantsAnything => Sign || Encrypt;
}

// The identity a draft is signed with.
public record Signer(
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("fingerprint")] string? Fingerprint)
{
    public string Display
    {
        get
        {
            // Whitespace-only counts as absent, and kept parts are trimmed: Name " N " with Email
            // "e@x" gives "N <e@x>".
            if (!string.IsNullOrWhiteSpace(Name) && !string.IsNullOrWhiteSpace(Email))
                return Name.Trim() + " <" + Email.Trim() + ">";
            if (!string.IsNullOrWhiteSpace(Name))
                return Name.Trim();
            if (!string.IsNullOrWhiteSpace(Email))
                return Email.Trim();
            // A null or empty fingerprint falls back to the fixed text.
            if (Fingerprint is not { Length: > 0 } fingerprint)
                return "an unnamed key";
            return Security.GroupFingerprint(fingerprint);
        }
    }
}
