using System.Text.Json.Serialization;

namespace Nail.WinUI;

/// One key, as the core describes it, and what the views read it through.
public record KeyInfo(
    [property: JsonPropertyName("fingerprint")] string Fingerprint,
    [property: JsonPropertyName("protocol")]
        string Protocol,
    [property: JsonPropertyName("emails")]
        List<string> Emails,
    [property: JsonPropertyName("name")]
        string? Name,
    [property: JsonPropertyName("created_at")]
        long? CreatedAt,
    [property: JsonPropertyName("expires_at")]
        long? ExpiresAt,
    [property: JsonPropertyName("has_secret")]
        bool HasSecret,
    [property: JsonPropertyName("is_own")]
        bool IsOwn,
    [property: JsonPropertyName("account_id")]
        string? AccountId,
    [property: JsonPropertyName("revoked")]
        bool Revoked,
    [property: JsonPropertyName("source")]
        string Source,
    [property: JsonPropertyName("algorithm")]
        string? Algorithm,
    [property: JsonPropertyName("unlocked")]
        bool Unlocked)
{
    /// The fingerprint, grouped for reading.
    public string Readable => Security.GroupFingerprint(Fingerprint);

    /// Who the key is for: the name on it if there is one, otherwise its
    /// first address, otherwise the fingerprint.
    public string Who =>
        !string.IsNullOrWhiteSpace(Name)
            ? Name!
            : Emails.Count > 0 ? Emails[0] : Readable;

    /// <summary>
    /// The text shown when the key has no addresses.
    /// </summary>
    public string Addresses =>
        Emails.Count > 0 ? string.Join(", ", Emails) : "No address on this key";

    /// OpenPGP or S/MIME, in words.
    public string ProtocolLabel =>
        Protocol == Security.Smime ? "S/MIME" : "OpenPGP";

    /// Where the key came from, in words rather than the core's word for it.
    public string Origin => Source switch
    {
        "generate" => "Made here",
        "import" => "Imported",
        "attached" => "Arrived on a message",
        "wkd" => "Published by the sender's own domain",
        "autocrypt" => "Announced in a message header",
        _ => Source,
    };

    /// <summary>
    /// `now` must be in the same unit as ExpiresAt. A key with no expiry never expires.
    /// </summary>
    public bool Usable(long now) => !Revoked && !HasExpired(now);

    /// <summary>
    /// A key whose expiry equals `now` already counts as expired.
    /// </summary>
    public bool HasExpired(long now) =>
        ExpiresAt is { } at && at <= now;

    /// Why this key is no use, in a sentence.
    public string Warning(long now)
    {
        // Revocation is checked before expiry, so a key that is both reads as revoked.
        if (Revoked)
            return "Revoked — nothing can be encrypted to this key any more.";

        if (HasExpired(now))
            return "Expired " + Security.Day(ExpiresAt) + " — nothing can be encrypted to it any more.";

        // A usable key still gets a sentence, about when it expires.
        return ExpiresAt is { } at
            ? "Expires " + Security.Day(at)
            : "Never expires";
    }

    /// <summary>
    /// Describes which parts of the key are held, based on HasSecret.
    /// </summary>
    public string Halves => HasSecret ? "Secret key and public key" : "Public key only";

    /// Only a key with a secret half can be unlocked, and only then if it
    /// needs doing.
    public bool CanUnlock => HasSecret && !Unlocked && Protocol != Security.Smime;
}
