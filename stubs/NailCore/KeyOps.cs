// The stand-in for the mail engine nail_core: the key ops, and PGP/MIME on send and on reading.
// The keys are real OpenPGP keys (BouncyCastle) in MimeKit's GnuPG keyring
// files, in a folder beside the store; the store keeps what the keyring does not say.
//
// Store layout:
//   keys: {fingerprint: {account_id, source, remembered}}   (remembered: the passphrase kept
//   when key_passphrase_unlock was asked to remember it)
using System.Text.Json.Nodes;
using MimeKit;
using MimeKit.Cryptography;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;

namespace NailCore;

/// <summary>The store's keyring, opened with the passphrases of the unlocked keys.</summary>
sealed class Keyring(Store store) : GnuPGContext(store.Beside("keyring"))
{
    protected override string GetPasswordForKey(PgpSecretKey key) =>
        Engine.Passphrase(store, this, key) ?? throw new Fail("locked", "The secret key is locked: unlock it with its passphrase first.");
}

public static partial class Engine
{
    /// <summary>The passphrases of the keys unlocked since the library loaded: store file, fingerprint.</summary>
    static readonly Dictionary<string, Dictionary<string, string>> Unlocked = [];

    static void KeyOps(Dictionary<string, Func<Call, JsonNode?>> ops)
    {
        ops["key_list"] = call =>
        {
            using var ring = new Keyring(call.Store);
            var account = call.Text("account_id");
            return new JsonArray([.. ring.PublicKeyRingBundle.GetKeyRings().Select(keys => KeyOut(call.Store, ring, keys))
                .Where(key => account is null || (string?)key["account_id"] is null || (string?)key["account_id"] == account)]);
        };
        ops["key_generate"] = call =>
        {
            AccountOf(call);
            var random = new SecureRandom();
            var now = DateTime.UtcNow;
            var flags = new PgpSignatureSubpacketGenerator();
            if (call.Number("expires_in_days") is > 0 and var days) flags.SetKeyExpirationTime(false, days * 86400);
            var passphrase = call.Text("passphrase") ?? "";
            var name = call.Text("name") is { Length: > 0 } named ? new MailboxAddress(named, call.Need("email")).ToString() : call.Need("email");
            PgpKeyRingGenerator generator;
            if (call.Text("algorithm") == "rsa4096")
            {
                var rsa = new RsaKeyPairGenerator();
                rsa.Init(new RsaKeyGenerationParameters(BigInteger.ValueOf(0x10001), random, 4096, 12));
                flags.SetKeyFlags(false, PgpKeyFlags.CanCertify | PgpKeyFlags.CanSign | PgpKeyFlags.CanEncryptCommunications | PgpKeyFlags.CanEncryptStorage);
                generator = Generator(new PgpKeyPair(PublicKeyAlgorithmTag.RsaGeneral, rsa.GenerateKeyPair(), now), name, passphrase, flags, random);
            }
            else if (call.Text("algorithm") is "ed25519" or null)
            {
                var ed = new Ed25519KeyPairGenerator();
                ed.Init(new Ed25519KeyGenerationParameters(random));
                var x = new X25519KeyPairGenerator();
                x.Init(new X25519KeyGenerationParameters(random));
                flags.SetKeyFlags(false, PgpKeyFlags.CanCertify | PgpKeyFlags.CanSign);
                generator = Generator(new PgpKeyPair(PublicKeyAlgorithmTag.EdDsa_Legacy, ed.GenerateKeyPair(), now), name, passphrase, flags, random);
                var sub = new PgpSignatureSubpacketGenerator();
                sub.SetKeyFlags(false, PgpKeyFlags.CanEncryptCommunications | PgpKeyFlags.CanEncryptStorage);
                generator.AddSubKey(new PgpKeyPair(PublicKeyAlgorithmTag.ECDH, x.GenerateKeyPair(), now), sub.Generate(), null);
            }
            else throw new Fail("invalid", $"The key algorithm {call.Text("algorithm")} is not one this engine makes.");
            using var ring = new Keyring(call.Store);
            var keys = generator.GeneratePublicKeyRing();
            ring.Import(generator.GenerateSecretKeyRing());
            ring.Import(keys);
            KeyMeta(call.Store)[Hex(keys.GetPublicKey())] = new JsonObject { ["account_id"] = call.Text("account_id"), ["source"] = "generate" };
            call.Store.Save();
            return KeyOut(call.Store, ring, keys);
        };
        ops["key_import"] = call =>
        {
            using var ring = new Keyring(call.Store);
            List<object> found;
            try
            {
                found = [.. new PgpObjectFactory(PgpUtilities.GetDecoderStream(new MemoryStream(Convert.FromBase64String(call.Need("data_base64"))))).AllPgpObjects()
                    .Where(item => item is PgpPublicKeyRing or PgpSecretKeyRing)];
            }
            catch (Exception) { found = []; }
            if (found.Count == 0) throw new Fail("invalid", "That file holds no OpenPGP key.");
            var imported = new JsonArray();
            int fresh = 0, secrets = 0;
            foreach (var item in found)
            {
                var keys = item as PgpPublicKeyRing;
                if (item is PgpSecretKeyRing secret)
                {
                    var key = secret.GetSecretKey();
                    if (!Opens(key, call.Text("passphrase") ?? ""))
                        throw new Fail("auth", call.Text("passphrase") is null ? "The secret key in that file is protected by a passphrase." : "That passphrase does not open the secret key.");
                    using var encoded = new MemoryStream();
                    foreach (var half in secret.GetPublicKeys()) half.Encode(encoded);
                    keys = new PgpPublicKeyRing(encoded.ToArray());
                    if (ring.SecretKeyRingBundle.GetSecretKeyRing(key.KeyId) is { } old) ring.Delete(old);
                    ring.Import(secret);
                    secrets++;
                }
                if (ring.PublicKeyRingBundle.GetPublicKeyRing(keys!.GetPublicKey().KeyId) is { } known) ring.Delete(known);
                var fingerprint = Hex(keys.GetPublicKey());
                if (KeyMeta(call.Store)[fingerprint] is not JsonObject meta)
                {
                    KeyMeta(call.Store)[fingerprint] = meta = new JsonObject { ["source"] = "import" };
                    fresh++;
                }
                meta["account_id"] ??= call.Text("account_id");
                ring.Import(keys);
                imported.Add(KeyOut(call.Store, ring, keys));
            }
            call.Store.Save();
            return new JsonObject { ["imported"] = imported, ["new_keys"] = fresh, ["secret_keys"] = secrets };
        };
        ops["key_export"] = call =>
        {
            using var ring = new Keyring(call.Store);
            var keys = KeysOf(call, ring);
            var armored = new MemoryStream();
            using (var armor = new ArmoredOutputStream(armored))
            {
                if (call.Flag("secret") != true) keys.Encode(armor);
                else
                {
                    var secret = ring.SecretKeyRingBundle.GetSecretKeyRing(keys.GetPublicKey().KeyId) ?? throw new Fail("invalid", "There is no secret key here for that key.");
                    var old = Passphrase(call.Store, ring, secret.GetSecretKey()) ?? throw new Fail("locked", "The secret key is locked: unlock it before exporting it.");
                    PgpSecretKeyRing.CopyWithNewPassword(secret, old.ToCharArray(), call.Need("passphrase").ToCharArray(), SymmetricKeyAlgorithmTag.Aes256, new SecureRandom()).Encode(armor);
                }
            }
            return new JsonObject
            {
                ["fingerprint"] = Hex(keys.GetPublicKey()),
                ["protocol"] = "openpgp",
                ["format"] = "armored",
                ["data_base64"] = Convert.ToBase64String(armored.ToArray()),
                ["armored"] = System.Text.Encoding.ASCII.GetString(armored.ToArray()),
            };
        };
        ops["key_delete"] = call =>
        {
            using var ring = new Keyring(call.Store);
            // False: it is already gone, which is what was asked for.
            if (KeysIn(call, ring) is not { } keys) return false;
            if (ring.SecretKeyRingBundle.GetSecretKeyRing(keys.GetPublicKey().KeyId) is { } secret) ring.Delete(secret);
            ring.Delete(keys);
            var fingerprint = Hex(keys.GetPublicKey());
            KeyMeta(call.Store).Remove(fingerprint);
            Unlocked.GetValueOrDefault(call.Store.File)?.Remove(fingerprint);
            call.Store.Save();
            return true;
        };
        ops["key_for_recipients"] = call =>
        {
            using var ring = new Keyring(call.Store);
            JsonArray found = [], missing = [];
            foreach (var email in call.Texts("emails"))
            {
                if (KeyFor(ring, email) is not { } keys) { missing.Add((JsonNode)email); continue; }
                var key = KeyOut(call.Store, ring, keys);
                found.Add(new JsonObject
                {
                    ["email"] = email,
                    ["fingerprint"] = key["fingerprint"]?.DeepClone(),
                    ["protocol"] = "openpgp",
                    ["name"] = (string?)key["name"] ?? "",
                    ["expires_at"] = key["expires_at"]?.DeepClone(),
                    ["source"] = key["source"]?.DeepClone(),
                });
            }
            return new JsonObject { ["found"] = found, ["missing"] = missing };
        };
        ops["key_passphrase_unlock"] = call =>
        {
            using var ring = new Keyring(call.Store);
            var keys = KeysOf(call, ring);
            var secret = ring.SecretKeyRingBundle.GetSecretKeyRing(keys.GetPublicKey().KeyId) ?? throw new Fail("invalid", "There is no secret key here for that key.");
            var passphrase = call.Text("passphrase") ?? "";
            if (!Opens(secret.GetSecretKey(), passphrase)) throw new Fail("auth", "That passphrase does not unlock the key.");
            var fingerprint = Hex(keys.GetPublicKey());
            (Unlocked.TryGetValue(call.Store.File, out var open) ? open : Unlocked[call.Store.File] = [])[fingerprint] = passphrase;
            if (call.Flag("remember") == true)
            {
                ((JsonObject)KeyMeta(call.Store)[fingerprint]!)["remembered"] = passphrase;
                call.Store.Save();
            }
            return new JsonObject { ["fingerprint"] = fingerprint, ["unlocked_until"] = null, ["remembered"] = call.Flag("remember") == true };
        };
        ops["key_passphrase_lock"] = call =>
        {
            using var ring = new Keyring(call.Store);
            // False: there is no such key to lock.
            if (KeysIn(call, ring) is not { } keys) return false;
            var fingerprint = Hex(keys.GetPublicKey());
            Unlocked.GetValueOrDefault(call.Store.File)?.Remove(fingerprint);
            (KeyMeta(call.Store)[fingerprint] as JsonObject)?.Remove("remembered");
            call.Store.Save();
            return true;
        };
    }

    static PgpKeyRingGenerator Generator(PgpKeyPair master, string name, string passphrase, PgpSignatureSubpacketGenerator flags, SecureRandom random) =>
        new(PgpSignature.PositiveCertification, master, name, SymmetricKeyAlgorithmTag.Aes256,
            HashAlgorithmTag.Sha256, passphrase.ToCharArray(), true, flags.Generate(), null, random);

    static JsonObject KeyMeta(Store store) => store.Object("keys");

    static string Hex(PgpPublicKey key) => Convert.ToHexString(key.GetFingerprint());

    static bool Opens(PgpSecretKey key, string passphrase)
    {
        try { return key.ExtractPrivateKey(passphrase.ToCharArray()) is not null; }
        catch (PgpException) { return false; }
    }

    /// <summary>The passphrase of the secret key's ring when it is empty or unlocked; null while locked.</summary>
    internal static string? Passphrase(Store store, Keyring ring, PgpSecretKey key)
    {
        if (Opens(key, "")) return "";
        var fingerprint = Hex(ring.SecretKeyRingBundle.GetSecretKeyRing(key.KeyId).GetPublicKey());
        return Unlocked.GetValueOrDefault(store.File)?.GetValueOrDefault(fingerprint) ?? (string?)KeyMeta(store)[fingerprint]?["remembered"];
    }

    /// <summary>The key the request names by fingerprint, or invalid.</summary>
    static PgpPublicKeyRing KeysOf(Call call, Keyring ring) =>
        KeysIn(call, ring) ?? throw new Fail("invalid", $"There is no key {call.Need("fingerprint").Replace(" ", "").ToUpperInvariant()}.");

    /// <summary>The key the request names by fingerprint, or null.</summary>
    static PgpPublicKeyRing? KeysIn(Call call, Keyring ring)
    {
        var fingerprint = call.Need("fingerprint").Replace(" ", "").ToUpperInvariant();
        return ring.PublicKeyRingBundle.GetKeyRings().FirstOrDefault(keys => Hex(keys.GetPublicKey()) == fingerprint);
    }

    /// <summary>A key for the address that can be encrypted to now, or null.</summary>
    static PgpPublicKeyRing? KeyFor(Keyring ring, string email) =>
        ring.PublicKeyRingBundle.GetKeyRings().FirstOrDefault(keys =>
            !keys.GetPublicKey().HasRevocation() && !Expired(keys.GetPublicKey(), DateTime.UtcNow) && keys.GetPublicKeys().Any(key => key.IsEncryptionKey) && Names(keys.GetPublicKey(), email));

    static bool Names(PgpPublicKey key, string email) =>
        key.GetUserIds().Any(id => MailboxAddress.TryParse(id, out var person) && string.Equals(person.Address, email, StringComparison.OrdinalIgnoreCase));

    static bool Expired(PgpPublicKey key, DateTime at) => key.GetValidSeconds() > 0 && key.CreationTime.AddSeconds(key.GetValidSeconds()) <= at;

    /// <summary>The key as KeyInfo.</summary>
    static JsonObject KeyOut(Store store, Keyring ring, PgpPublicKeyRing keys)
    {
        var key = keys.GetPublicKey();
        var meta = KeyMeta(store)[Hex(key)] as JsonObject ?? [];
        var people = key.GetUserIds().Select(id => MailboxAddress.TryParse(id, out var person) ? person : null).OfType<MailboxAddress>().ToList();
        var secret = ring.SecretKeyRingBundle.GetSecretKeyRing(key.KeyId);
        var created = new DateTimeOffset(key.CreationTime).ToUnixTimeSeconds();
        return new JsonObject
        {
            ["fingerprint"] = Hex(key),
            ["protocol"] = "openpgp",
            ["emails"] = new JsonArray([.. people.Select(person => (JsonNode)person.Address)]),
            ["name"] = people.Select(person => person.Name).FirstOrDefault(name => !string.IsNullOrEmpty(name)),
            ["created_at"] = created,
            ["expires_at"] = key.GetValidSeconds() > 0 ? created + key.GetValidSeconds() : null,
            ["has_secret"] = secret is not null,
            ["is_own"] = secret is not null,
            ["account_id"] = meta["account_id"]?.DeepClone(),
            ["revoked"] = key.HasRevocation(),
            ["source"] = (string?)meta["source"] ?? "import",
            ["algorithm"] = key.Algorithm switch
            {
                PublicKeyAlgorithmTag.EdDsa_Legacy or PublicKeyAlgorithmTag.Ed25519 => "ed25519",
                PublicKeyAlgorithmTag.RsaGeneral or PublicKeyAlgorithmTag.RsaSign => $"rsa{key.BitStrength}",
                var other => other.ToString().ToLowerInvariant(),
            },
            ["unlocked"] = secret is not null && Passphrase(store, ring, secret.GetSecretKey()) is not null,
        };
    }

    /// <summary>Signs and encrypts an outgoing message as its draft's security asks (PGP/MIME over the
    /// stored keys); a locked signing key is `locked`, a recipient without a key is `send`. send
    /// calls it, so that these are refused before the message is queued.</summary>
    public static MimeMessage Seal(Store store, JsonObject account, JsonObject draft, MimeMessage message)
    {
        bool sign = (bool?)draft["security"]?["sign"] == true, encrypt = (bool?)draft["security"]?["encrypt"] == true;
        if (!sign && !encrypt) return message;
        using var ring = new Keyring(store);
        var email = (string)account["email"]!;
        PgpSecretKey? signer = null;
        if (sign)
        {
            signer = ring.SecretKeyRingBundle.GetKeyRings().Select(secret => secret.GetSecretKey())
                .FirstOrDefault(key => Names(key.PublicKey, email) && !Expired(key.PublicKey, DateTime.UtcNow)
                    && ((string?)KeyMeta(store)[Hex(key.PublicKey)]?["account_id"] is not { } owner || owner == (string?)account["id"]))
                ?? throw new Fail("send", $"There is no key here to sign as {email}.");
            if (Passphrase(store, ring, signer) is null) throw new Fail("locked", $"The key for {email} is locked: unlock it to sign.");
        }
        if (!encrypt)
        {
            message.Body = MultipartSigned.Create(ring, signer!, DigestAlgorithm.Sha256, message.Body!);
            return message;
        }
        var people = message.To.Mailboxes.Concat(message.Cc.Mailboxes).Concat(message.Bcc.Mailboxes).Select(person => person.Address).ToList();
        var missing = people.Where(person => KeyFor(ring, person) is null).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (missing.Count > 0) throw new Fail("send", $"There is no key for {string.Join(", ", missing)}, so the message cannot be encrypted to them.");
        // The sender's own key too, when there is one, so that the copy in Sent can be read.
        if (KeyFor(ring, email) is not null) people.Add(email);
        var keys = people.Select(person => KeyFor(ring, person)!.GetPublicKeys().First(key => key.IsEncryptionKey)).DistinctBy(key => key.KeyId).ToList();
        message.Body = signer is null
            ? MultipartEncrypted.Encrypt(ring, keys, message.Body!)
            : MultipartEncrypted.SignAndEncrypt(ring, signer, DigestAlgorithm.Sha256, keys, message.Body!);
        return message;
    }

    /// <summary>Verifies and decrypts a stored message for the body op: the SecurityRecord, with
    /// the decrypted message in opened when it was encrypted; null for a plain message.</summary>
    public static JsonObject? Unseal(Store store, MimeMessage message, out MimeMessage opened)
    {
        opened = message;
        if (message.Body is not (MultipartEncrypted or MultipartSigned)) return null;
        using var ring = new Keyring(store);
        var record = new JsonObject { ["encrypted"] = message.Body is MultipartEncrypted, ["decrypted"] = false, ["protocol"] = "openpgp" };
        DigitalSignatureCollection? signatures = null;
        if (message.Body is MultipartEncrypted encrypted)
        {
            try
            {
                message.Body = encrypted.Decrypt(ring, out signatures);
                record["decrypted"] = true;
            }
            catch (Exception error)
            {
                record["decrypt_error"] = error switch { Fail { Kind: "locked" } => "locked", PrivateKeyNotFoundException => "no_key", _ => "malformed" };
            }
        }
        if (message.Body is MultipartSigned signed)
        {
            signatures = signed.Verify(ring);
            message.Body = signed[0];
        }
        var signature = signatures?.FirstOrDefault();
        var certificate = signature?.SignerCertificate;
        record["signature"] = new JsonObject
        {
            ["status"] = signature is null ? "none" : Status(signature),
            ["signer"] = certificate is null ? null : new JsonObject { ["email"] = certificate.Email ?? "", ["name"] = certificate.Name ?? "", ["fingerprint"] = certificate.Fingerprint },
            ["signed_at"] = signature is null ? null : new DateTimeOffset(signature.CreationDate).ToUnixTimeSeconds(),
            ["trusted"] = null,
            ["signer_is_sender"] = certificate is null ? null : message.From.Mailboxes.Any(person => string.Equals(person.Address, certificate.Email, StringComparison.OrdinalIgnoreCase)),
        };
        return record;
    }

    static string Status(IDigitalSignature signature)
    {
        try
        {
            if (!signature.Verify()) return "invalid";
            var key = ((OpenPgpDigitalCertificate)signature.SignerCertificate!).PublicKey;
            return key.HasRevocation() ? "revoked" : Expired(key, signature.CreationDate) ? "expired" : "valid";
        }
        catch (DigitalSignatureVerifyException)
        {
            return signature.SignerCertificate is null ? "unknown_key" : "invalid";
        }
    }
}
