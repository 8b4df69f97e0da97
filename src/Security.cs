using System.Globalization;

namespace Nail.WinUI;

/// <summary>
/// What the engine reports about the handling of one message, under <c>security</c>
/// on the read JSON. Null means nothing about it is worth drawing: unsigned, and not
/// encrypted.
/// </summary>
public record SecurityRecord(
    [property: System.Text.Json.Serialization.JsonPropertyName("encrypted")] bool Encrypted,
    [property: System.Text.Json.Serialization.JsonPropertyName("decrypted")] bool Decrypted,
    [property: System.Text.Json.Serialization.JsonPropertyName("signature")] SignatureRecord Signature,
    [property: System.Text.Json.Serialization.JsonPropertyName("protocol")] string? Protocol)
{
    /// <summary>
    /// Why an encrypted message did not open, when it did not. Null when it opened,
    /// and when it was not encrypted.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("decrypt_error")]
    public string? DecryptError { get; init; }

    /// <summary>
    /// True when this part is encrypted, did not open, and the reason is that the
    /// secret key here is locked.
    /// </summary>
    public bool IsLocked => Encrypted && !Decrypted && DecryptError == "locked";
}

/// <summary>
/// The signature half of <see cref="SecurityRecord"/>. Fixed vocabularies as strings,
/// like the protocol, so the front end renders each one rather than branching on an
/// enum it cannot add a member to.
/// </summary>
public record SignatureRecord(
    [property: System.Text.Json.Serialization.JsonPropertyName("status")] string Status,
    [property: System.Text.Json.Serialization.JsonPropertyName("signer")] Signer? Signer,
    [property: System.Text.Json.Serialization.JsonPropertyName("signed_at")] long? SignedAt,
    [property: System.Text.Json.Serialization.JsonPropertyName("trusted")] bool? Trusted)
{
    /// <summary>
    /// Whether the key that signed belongs to the message's sender. Null when that is
    /// not known.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("signer_is_sender")]
    public bool? SignerIsSender { get; init; }

    /// <summary>Whether the message has any signature at all. <c>none</c> is the one that does not.</summary>
    public bool IsSigned => Status != Security.NoSignature;

    /// <summary>
    /// The one case that has to read differently to a signature that is simply valid:
    /// the bytes check out, but the key that made them is someone else's.
    /// </summary>
    public bool IsFromSomebodyElse => SignerIsSender == false;
}

/// <summary>
/// Everything Nail says about message signing and encryption — the banner headings and
/// wording, how loudly each state is worth saying, the summary line, the stored defaults —
/// and the wording of the key-import UI.
/// </summary>
internal static class Security
{
    /// <summary>
    /// The two cryptosystems, as the <c>protocol</c> string the engine speaks.
    /// </summary>
    internal const string OpenPgp = "openpgp";
    /// <summary>
    /// Every protocol string other than this one is worded and defaulted as OpenPGP.
    /// </summary>
    internal const string Smime = "smime";

    // ----- The signature statuses, exactly as the engine names them ------------

    /// <summary>Signed, and the signature is over these exact bytes.</summary>
    internal const string ValidSignature = "valid";

    /// <summary>Signed, but the signature does not match the bytes.</summary>
    internal const string InvalidSignature = "invalid";

    /// <summary>
    /// Signed by a key this account has never seen. Distinct from <see cref="InvalidSignature"/> —
    /// a signature by a stranger is not a forgery, and must not be worded like one.
    /// </summary>
    internal const string UnknownKeySignature = "unknown_key";

    /// <summary>Signed in a way this build cannot check, even though the bytes are well formed.</summary>
    internal const string UnsupportedSignature = "unsupported";
    /// <summary>
    /// Made by a key already expired at signing time. Worded as Caution, not as a forgery.
    /// </summary>
    internal const string ExpiredSignature = "expired";

    /// <summary>As distinct from <see cref="ExpiredSignature"/> — the key has since been recalled.</summary>
    internal const string RevokedSignature = "revoked";

    /// <summary>Not signed at all.</summary>
    internal const string NoSignature = "none";

    /// <summary>Account-wide default settings; per-account settings are <c>{key}:{accountId}</c>.</summary>
    internal const string SignEverywhereKey = "crypto_sign_default";
    /// <summary>
    /// Only the stored value "on" turns a default on; anything else, or nothing, leaves it off.
    /// </summary>
    internal const string EncryptEverywhereKey = "crypto_encrypt_default";

    /// <summary>What encryption does not cover.</summary>
    internal const string SubjectTravelsInTheClear =
        "The subject line, and who this is to and from, travel in the clear even on an encrypted message. Only the body and its attachments are encrypted.";

    /// <summary>
    /// A per-account setting key — <c>{key}:{accountId}</c>.
    /// </summary>
    internal static string SignByDefaultKey(string accountId) => $"crypto_sign_default:{accountId}";
    /// <summary>
    /// Per-account keys are the everywhere key plus ":" and the account id.
    /// </summary>
    internal static string EncryptByDefaultKey(string accountId) => $"crypto_encrypt_default:{accountId}";
    internal static string ProtocolByDefaultKey(string accountId) => $"crypto_protocol_default:{accountId}";

    /// <summary>
    /// An account's own setting wins when it is set; otherwise the everywhere default does.
    /// </summary>
    internal static bool DefaultOn(string? forAccount, string? everywhere) =>
        (string.IsNullOrEmpty(forAccount) ? everywhere : forAccount) == "on";

    /// <summary>
    /// Anything stored other than "smime", null included, defaults to OpenPGP.
    /// </summary>
    internal static string DefaultProtocol(string? stored) => stored == Smime ? Smime : OpenPgp;

    /// <summary>
    /// The signing, encryption and protocol defaults stored for an account.
    /// </summary>
    internal static DraftSecurity StoredDefaults(string accountId) => new(
        DefaultOn(TrySetting(SignByDefaultKey(accountId)), TrySetting(SignEverywhereKey)),
        DefaultOn(TrySetting(EncryptByDefaultKey(accountId)), TrySetting(EncryptEverywhereKey)),
        DefaultProtocol(TrySetting(ProtocolByDefaultKey(accountId))));

    /// <summary>
    /// Whether there is anything about the message's crypto worth drawing at all.
    /// (Null means unsigned, and not encrypted.)
    /// </summary>
    internal static bool WorthDrawing(SecurityRecord? security) =>
        security != null && (security.Encrypted || security.Signature.IsSigned);

    /// <summary>
    /// How loudly each aspect of a message is worth saying. Encryption and signing are
    /// graded separately; the banner takes the louder of the two.
    /// </summary>
    internal enum Loudness { Quiet, Caution, Alarm }

    /// <summary>
    /// The encryption half: Quiet when the message opened, Caution when it did not.
    /// Null when the message was not encrypted.
    /// </summary>
    internal static (Loudness Level, string Heading, string Body)? Encryption(SecurityRecord? security)
    {
        // Null security and an unencrypted message both land here, so every non-null result is
        // about a message that was encrypted.
        if (security is not { Encrypted: true } sec)
            return null;
        // Any protocol but "smime", null included, is named OpenPGP.
        var via = sec.Protocol == Smime ? "S/MIME" : "OpenPGP";
        if (sec.Decrypted)
            return (Loudness.Quiet, "Encrypted",
                $"This message arrived encrypted with {via} and was opened on this PC. {SubjectTravelsInTheClear}");
        // Every failed open is graded Caution, never Alarm. A null or unrecognised error takes the
        // last arm.
        return sec.DecryptError switch
        {
            "locked" => (Loudness.Caution, "Encrypted — the key is locked",
                "The secret key for this message is on this PC and its passphrase is not. Unlock it to read the message."),
            "no_key" => (Loudness.Caution, "Encrypted — no key for it here",
                "This message was encrypted to a key this PC does not have. Import that key and it will open."),
            "malformed" => (Loudness.Caution, "Encrypted — and unreadable",
                "The encrypted part of this message is damaged and cannot be opened. Whatever is shown below is what the sender left outside it."),
            UnsupportedSignature => (Loudness.Caution, "Encrypted — in a way this build cannot read",
                "This message uses an algorithm this copy of Nail has no code for."),
            _ => (Loudness.Caution, "Encrypted — and it did not open",
                "Whatever is shown below is what the sender left outside the encrypted part."),
        };
    }

    /// <summary>
    /// The signing half: Quiet only for a valid signature from the sender's key, Alarm for a wrong
    /// signer or a mismatch, Caution otherwise. Null when unsigned or when there is no record.
    /// </summary>
    internal static (Loudness Level, string Heading, string Body)? Signature(SecurityRecord? security)
    {
        var sig = security?.Signature;
        // The property pattern covers a null record as well as an unsigned one.
        if (sig is not { IsSigned: true })
            return null;
        var who = sig.Signer?.Display ?? "an unnamed key";
        // The leading space lets this drop straight into "{who}{at}"; with no time it adds
        // nothing.
        var at = sig.SignedAt is { } signed ? $" on {Day(signed)}" : string.Empty;
        // This is checked before the status, so even a valid signature reads as Alarm when the key
        // is someone else's. A null SignerIsSender does not trigger it.
        if (sig.IsFromSomebodyElse)
            return (Loudness.Alarm, "This message was signed by somebody other than its sender",
                $"The signature itself is correct, but the key that made it — {who} — does not belong to the address this message came from. The message is shown below; treat what it says as unverified.");
        // A status outside the known set still draws as signed, at Caution, rather than failing.
        return sig.Status switch
        {
            ValidSignature => (Loudness.Quiet, "Signed",
                $"Signed by {who}{at}, and the signature is over these exact bytes."),
            InvalidSignature => (Loudness.Alarm, "This signature does not match the message",
                $"It claims to be from {who}. Either the message was changed after it was signed, or it was never signed by that key. The message is shown below; treat what it says as unverified."),
            UnknownKeySignature => (Loudness.Caution, "Signed by a key this PC does not have",
                $"The signature is well formed and was made by {who}. Nothing is wrong, and nothing is proven either: import that key to check it."),
            UnsupportedSignature => (Loudness.Caution, "Signed in a way this build cannot check",
                "The signature is well formed and uses a kind of key or algorithm this copy of Nail has no code for. Nothing is wrong, and nothing is proven either."),
            ExpiredSignature => (Loudness.Caution, "Signed with a key that had expired",
                $"The signature verifies and was made by {who}{at}, but that key had already expired when it signed."),
            RevokedSignature => (Loudness.Caution, "Signed with a key that has since been revoked",
                $"The signature verifies and was made by {who}{at}. That key has been revoked since, so it should not be trusted from now on."),
            _ => (Loudness.Caution, "Signed", $"Signed by {who}{at}."),
        };
    }

    /// <summary>How loudly the banner speaks as a whole — its most worrying half.</summary>
    internal static Loudness Level(SecurityRecord? security)
    {
        // Starting at Quiet means a null record, or one with nothing to say, grades as Quiet.
        var level = Loudness.Quiet;
        // The comparison relies on the enum order Quiet < Caution < Alarm; reordering its members
        // changes which half wins.
        if (Encryption(security) is var (e, _, _) && e > level)
            level = e;
        if (Signature(security) is var (s, _, _) && s > level)
            level = s;
        return level;
    }

    /// <summary>
    /// One short line summing up the message's state. Empty when there is nothing worth saying.
    /// </summary>
    internal static string Summary(SecurityRecord? security)
    {
        // WorthDrawing rules out null, which is what allows the null-forgiving access below.
        if (!WorthDrawing(security))
            return string.Empty;
        var encrypted = security!.Encrypted;
        var signed = security.Signature.IsSigned;
        // Order matters: wrong signer first, then bad signature, so the worst signing state shows
        // even when the message did not open.
        if (signed && security.Signature.IsFromSomebodyElse)
            return encrypted ? "Encrypted · wrong signer" : "Wrong signer";
        if (security.Signature.Status == InvalidSignature)
            return encrypted ? "Encrypted · bad signature" : "Bad signature";
        // When it did not open, the line says so and leaves the signature state unmentioned.
        if (encrypted && signed)
            return security.Decrypted ? "Encrypted and signed" : "Encrypted · could not open";
        if (encrypted)
            return security.Decrypted ? "Encrypted" : "Encrypted · could not open";
        // Only signed and unencrypted messages reach here. Every status but valid, such as
        // unknown_key, expired or revoked, reads "Signed · check it".
        return security.Signature.Status == ValidSignature ? "Signed" : "Signed · check it";
    }

    /// <summary>
    /// Whether a certificate chain was built to a trusted root. Null when the engine
    /// said nothing about trust.
    /// </summary>
    internal static string? TrustNote(SignatureRecord? signature) =>
        signature?.Trusted == true
            ? "A certificate chain was built to a trusted root."
            : signature?.Trusted == false
                ? "No certificate chain could be built to a trusted root."
                : null;

    /// <summary>
    /// Why a key import failed, as far as the front end can tell.
    /// </summary>
    internal enum KeyTrouble { WrongPassphrase, UnsupportedAlgorithm, NotAKeyFile, Other }

    /// <summary>
    /// An <c>auth</c> failure is a wrong passphrase. An <c>invalid</c> failure either
    /// names an algorithm this build has no code for, or the file is not a key at all.
    /// Everything else is some other refusal.
    /// </summary>
    internal static KeyTrouble Diagnose(string kind, string message)
    {
        // kind is an import error category, not a signature status.
        if (kind == "auth")
            return KeyTrouble.WrongPassphrase;
        // This compares with "invalid" through the signature-status constant, so changing that
        // constant changes import diagnosis as well.
        if (kind != InvalidSignature)
            return KeyTrouble.Other;
        // When an invalid failure names no algorithm, an empty message included, it is treated as
        // not being a key file.
        return NamesAnAlgorithm(message) ? KeyTrouble.UnsupportedAlgorithm : KeyTrouble.NotAKeyFile;
    }

    /// <summary>
    /// The key algorithms offered for a new key, with their labels.
    /// </summary>
    internal static readonly IReadOnlyList<(string Value, string Label)> Algorithms =
    [
        ("ed25519", "Ed25519 — fast, and what to use"),
        ("rsa4096", "RSA 4096 — for very old mail clients"),
    ];

    /// <summary>How long a new key stays valid, in days; <c>0</c> is never expiring.</summary>
    internal static readonly IReadOnlyList<(string Value, string Label)> Expiries =
    [
        ("730", "Two years"),
        ("365", "One year"),
        ("1825", "Five years"),
        ("0", "Never"),
    ];

    /// <summary>
    /// Algorithm names which, when an import error mentions one, mean the file used
    /// something this build cannot read.
    /// </summary>
    private static readonly string[] AlgorithmNames =
    [
        "rc2", "rc4", "des", "3des", "md2", "md4", "md5", "sha1",
        "pbes1", "pbes2", "aes", "camellia", "idea", "cast5", "blowfish", "twofish",
        "elgamal", "dsa",
        "brainpool", "secp", "x25519", "ed448",
    ];

    /// <summary>
    /// A match has to be a whole word, not a substring — a newly refused cipher should
    /// not be waved off as a bad passphrase because its name happens to contain
    /// "aes" or "des".
    /// </summary>
    private static readonly char[] Delimiters =
        [' ', '\t', '\n', '\r', '-', '/', '(', ')', '"', '\'', '.', ',', ':', ';', '_'];

    private static bool NamesAnAlgorithm(string message)
    {
        // Tokens are compared whole and case-insensitively: "AES-256" splits into "AES" and "256"
        // and matches, while "aes256" does not.
        foreach (var token in message.Split(Delimiters, StringSplitOptions.RemoveEmptyEntries))
            foreach (var name in AlgorithmNames)
                if (string.Equals(token, name, StringComparison.OrdinalIgnoreCase))
                    return true;
        return false;
    }

    /// <summary>
    /// What to say about a key import failure, and whether trying again can help.
    /// </summary>
    internal static (string Title, string Body, bool CanTryAgain) Explain(KeyTrouble trouble) => trouble switch
    {
        KeyTrouble.WrongPassphrase => ("That passphrase does not open this file", "Try it again — nothing else about the file is wrong.", true),
        KeyTrouble.UnsupportedAlgorithm => ("This copy of Nail cannot read this file", "It was written with an algorithm this build has no code for, so no passphrase will open it. Export the key again from whatever holds it, choosing a current format, and import that instead.", false),
        KeyTrouble.NotAKeyFile => ("That is not a key file", "Nail reads armored OpenPGP blocks, binary keyrings, PKCS#12 (.p12, .pfx) and PEM or DER certificates.", false),
        _ => ("That key could not be imported", "The engine refused the file.", false),
    };

    /// <summary>
    /// A fingerprint laid out in groups of four, so it can be read and compared.
    /// </summary>
    internal static string GroupFingerprint(string fingerprint)
    {
        // Only spaces are stripped. With "ABCD1234EF" the result is "ABCD 1234 EF", the last group
        // short.
        var hex = fingerprint.Replace(" ", string.Empty, StringComparison.Ordinal);
        // Four characters or fewer need no grouping, and an empty string comes back empty.
        if (hex.Length <= 4)
            return hex;
        // One slot per full group plus one for a possible short tail: ten characters give 3.
        var groups = new List<string>(hex.Length / 4 + 1);
        for (var i = 0; i < hex.Length; i += 4)
            groups.Add(hex.Substring(i, Math.Min(4, hex.Length - i)));
        return string.Join(" ", groups);
    }

    /// <summary>
    /// A day by itself, without the time of day. A dash when there is none.
    /// </summary>
    internal static string Day(long? timestamp) =>
        timestamp is { } value
            ? MailItem.Moment(value).LocalDateTime.ToString("d", CultureInfo.CurrentCulture)
            : "—";

    /// <summary>
    /// The keys this account can sign with: its own pair, with the secret part here, and
    /// still usable. A key owned outright belongs to one account; a key with no account
    /// signs for any of them.
    /// </summary>
    internal static List<KeyInfo> Signing(IEnumerable<KeyInfo> keys, string accountId, long now) =>
        keys.Where(key => key.IsOwn && key.HasSecret && key.Usable(now)
            && (key.AccountId == null || key.AccountId == accountId)).ToList();

    /// <summary>
    /// The sentence naming the recipients a message cannot be encrypted to, because there
    /// is no key for them. Empty when nobody is missing.
    /// </summary>
    internal static string CannotEncryptTo(IReadOnlyList<string> missing)
    {
        if (missing.Count == 0)
            return string.Empty;
        // One name gets singular wording. Two or more are joined with ", " in the order given.
        if (missing.Count == 1)
            return $"There is no key for {missing[0]}, so this message cannot be encrypted to them. Import their key, take them off the message, or send it unencrypted.";
        return $"There are no keys for these people, so this message cannot be encrypted to them: {string.Join(", ", missing)}. Import their keys, take them off the message, or send it unencrypted.";
    }

    /// <summary>A setting read for a window's defaults, or null when it cannot be read.</summary>
    internal static string? TrySetting(string key)
    {
        // Any exception from the setting read becomes null. DefaultOn then treats the setting as
        // unset, and DefaultProtocol falls back to OpenPGP.
        try
        {
            return MailCore.Setting(key);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
