// The stand-in for the mail engine nail_core: the profile, the account's signing and encryption
// defaults, and the services that are not here. Nail Cloud is a sign-in and billing
// service: the stand-in signs in without checking and always answers unpaid; nothing makes it paid.
// The update server is not here either: the version asked about is the latest.
//
// Store layout:
//   cloud: {url, email} while signed in to Nail Cloud (the password is never kept)
//   the security defaults are the settings the app reads (Security.StoredDefaults):
//   crypto_sign_default:{account_id}, crypto_encrypt_default:{account_id} ("on" or "off") and
//   crypto_protocol_default:{account_id}
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace NailCore;

public static partial class Engine
{
    /// <summary>What a profile starts with: the magic, then salt (16), nonce (12), tag (16) and the
    /// AES-GCM ciphertext of the profile's JSON.</summary>
    static readonly byte[] ProfileMagic = "NAILPROF"u8.ToArray();

    static void ServiceOps(Dictionary<string, Func<Call, JsonNode?>> ops)
    {
        ops["account_security_default_get"] = call =>
        {
            var id = (string)AccountOf(call)["id"]!;
            var settings = call.Store.Object("settings");
            // The account's own setting wins when it is set; otherwise the one for every account does.
            bool On(string key) => ((string?)settings[$"{key}:{id}"] is { Length: > 0 } own ? own : (string?)settings[key]) == "on";
            return new JsonObject
            {
                ["sign"] = On("crypto_sign_default"), ["encrypt"] = On("crypto_encrypt_default"),
                ["protocol"] = (string?)settings[$"crypto_protocol_default:{id}"] == "smime" ? "smime" : "openpgp",
            };
        };
        ops["account_security_default_set"] = call =>
        {
            var id = (string)AccountOf(call)["id"]!;
            var security = call.Object("security") ?? throw new Fail("invalid", "The request has no security.");
            var settings = call.Store.Object("settings");
            settings[$"crypto_sign_default:{id}"] = (bool?)security["sign"] == true ? "on" : "off";
            settings[$"crypto_encrypt_default:{id}"] = (bool?)security["encrypt"] == true ? "on" : "off";
            settings[$"crypto_protocol_default:{id}"] = (string?)security["protocol"] ?? "openpgp";
            call.Store.Save();
            return null;
        };
        ops["profile_export"] = call =>
        {
            var secrets = call.Flag("include_secrets") == true;
            var accounts = Accounts(call.Store).OfType<JsonObject>().Select(account => (JsonNode)(secrets ? account.DeepClone() : AccountOut(account)));
            var profile = new JsonObject
            {
                ["version"] = 1, ["created_at"] = Call.Now, ["accounts"] = new JsonArray([.. accounts]),
                ["settings"] = call.Store.Object("settings").DeepClone(), ["secrets_included"] = secrets,
            };
            var salt = RandomNumberGenerator.GetBytes(16);
            var nonce = RandomNumberGenerator.GetBytes(12);
            var plain = Encoding.UTF8.GetBytes(profile.ToJsonString());
            var sealedText = new byte[plain.Length];
            var tag = new byte[16];
            using (var aes = new AesGcm(ProfileKey(call.Need("passphrase"), salt), 16)) aes.Encrypt(nonce, plain, sealedText, tag);
            return new JsonObject
            {
                ["data"] = Convert.ToBase64String([.. ProfileMagic, .. salt, .. nonce, .. tag, .. sealedText]),
                ["accounts"] = ((JsonArray)profile["accounts"]!).Count, ["settings"] = ((JsonObject)profile["settings"]!).Count, ["secrets_included"] = secrets,
            };
        };
        ops["profile_inspect"] = call =>
        {
            var profile = OpenProfile(call);
            return new JsonObject
            {
                ["version"] = (long)profile["version"]!, ["created_at"] = (long)profile["created_at"]!,
                ["accounts"] = new JsonArray([.. ((JsonArray)profile["accounts"]!).OfType<JsonObject>().Select(account => (JsonNode)new JsonObject
                {
                    ["id"] = (string?)account["id"], ["email"] = (string?)account["email"], ["display_name"] = (string?)account["name"] ?? "",
                    ["auth"] = (string?)account["imap"]?["auth"] ?? "password", ["has_secret"] = (string?)account["secret"] is { Length: > 0 },
                })]),
                ["settings_keys"] = new JsonArray([.. ((JsonObject)profile["settings"]!).Select(setting => (JsonNode)setting.Key)]),
                ["secrets_included"] = (bool)profile["secrets_included"]!,
            };
        };
        ops["profile_import"] = call =>
        {
            var profile = OpenProfile(call);
            var incoming = ((JsonArray)profile["accounts"]!).OfType<JsonObject>().ToList();
            var withSecrets = call.Flag("import_secrets") == true;
            int added = 0, updated = 0, removed = 0, restored = 0, overwritten = 0;
            var problems = new JsonArray();
            var settings = call.Store.Object("settings");
            if (call.Text("mode") == "replace")
            {
                foreach (var here in Accounts(call.Store).OfType<JsonObject>().Where(here => !incoming.Any(account => SameAccount(here, account))).ToList())
                {
                    Ops["remove_account"](new Call(call.Store, new JsonObject { ["op"] = "remove_account", ["account_id"] = (string?)here["id"] }));
                    removed++;
                }
                settings.Clear();
            }
            foreach (var account in incoming)
            {
                var secret = withSecrets ? (string?)account["secret"] : null;
                var here = Accounts(call.Store).OfType<JsonObject>().FirstOrDefault(here => SameAccount(here, account));
                try
                {
                    if (here is null)
                    {
                        Ops["add_account"](new Call(call.Store, new JsonObject { ["op"] = "add_account", ["account"] = AccountOut(account), ["secret"] = secret ?? "" }));
                        added++;
                    }
                    else
                    {
                        // The account keeps the id its mail is stored under here.
                        foreach (var (field, value) in AccountOut(account).Where(field => field.Key != "id").ToList()) here[field] = value?.DeepClone();
                        if (secret is { Length: > 0 } && (string?)here["secret"] is { Length: > 0 }) overwritten++;
                        if (secret is { Length: > 0 }) here["secret"] = secret;
                        updated++;
                    }
                    if (secret is { Length: > 0 }) restored++;
                }
                catch (Fail fail)
                {
                    problems.Add(new JsonObject { ["account_id"] = (string?)account["id"], ["problem"] = fail.Message });
                }
            }
            foreach (var (key, value) in ((JsonObject)profile["settings"]!).ToList()) settings[key] = value?.DeepClone();
            call.Store.Save();
            return new JsonObject
            {
                ["accounts_added"] = added, ["accounts_updated"] = updated, ["accounts_skipped"] = problems.Count, ["accounts_removed"] = removed,
                ["settings_applied"] = ((JsonObject)profile["settings"]!).Count, ["secrets_restored"] = restored, ["secrets_overwritten"] = overwritten,
                ["problems"] = problems,
            };
        };
        ops["cloud_sign_in"] = call =>
        {
            call.Store.Root["cloud"] = new JsonObject { ["url"] = call.Need("url"), ["email"] = call.Need("email") };
            call.Store.Save();
            return CloudState(call.Store);
        };
        ops["cloud_status"] = call => CloudState(call.Store);
        ops["cloud_sign_out"] = call =>
        {
            call.Store.Root.Remove("cloud");
            call.Store.Save();
            return null;
        };
        // Sync was never on, so there is nothing to stop.
        ops["cloud_sync_stop"] = call => null;
        foreach (var op in new[] { "cloud_sync_start", "cloud_sync_new_code", "cloud_sync_join", "cloud_sync" })
            ops[op] = call => throw new Fail("quota", "Nail Cloud sync needs an active subscription, and there is none.");
        ops["update_check"] = call => new JsonObject
        {
            ["current"] = call.Need("current"), ["latest"] = call.Need("current"), ["available"] = false, ["notes"] = null, ["file"] = null,
        };
        ops["update_download"] = call => throw new Fail("network", "The update server cannot be reached from here.");
    }

    static byte[] ProfileKey(string passphrase, byte[] salt) => Rfc2898DeriveBytes.Pbkdf2(passphrase, salt, 100_000, HashAlgorithmName.SHA256, 32);

    /// <summary>A profile's account is one held here when the id or the address is the same, as the
    /// window's import dialog and report match them (a new PC gives the same account a new id).</summary>
    static bool SameAccount(JsonObject here, JsonObject account) => (string?)here["id"] == (string?)account["id"] || Same(here, (string?)account["email"]);

    /// <summary>The profile the request's data holds, opened with its passphrase: a wrong passphrase
    /// (or a changed file) is auth, anything that is not a profile invalid.</summary>
    static JsonObject OpenProfile(Call call)
    {
        byte[] raw;
        try { raw = Convert.FromBase64String(call.Need("data").Trim()); }
        catch (FormatException) { raw = []; }
        if (raw.Length < 52 || !raw.AsSpan(0, 8).SequenceEqual(ProfileMagic)) throw new Fail("invalid", "This is not a Nail profile.");
        var plain = new byte[raw.Length - 52];
        try
        {
            using var aes = new AesGcm(ProfileKey(call.Text("passphrase") ?? "", raw[8..24]), 16);
            aes.Decrypt(raw[24..36], raw[52..], raw[36..52], plain);
        }
        catch (CryptographicException)
        {
            throw new Fail("auth", "The passphrase does not open this profile.");
        }
        return JsonNode.Parse(plain) as JsonObject ?? throw new Fail("invalid", "This is not a Nail profile.");
    }

    /// <summary>The CloudStatus: signed in means unpaid, as nothing here can take a payment.</summary>
    static JsonObject CloudState(Store store) => new()
    {
        ["state"] = store.Root["cloud"] is null ? "signed_out" : "subscription_required",
        ["url"] = (string?)store.Root["cloud"]?["url"] ?? "",
        ["email"] = (string?)store.Root["cloud"]?["email"],
        // No plan: empty rather than null, as the dialog reads its length.
        ["plan"] = "",
        ["subscription"] = store.Root["cloud"] is null ? null : new JsonObject { ["required"] = true, ["active"] = false, ["complimentary"] = false, ["paid_until"] = null },
        ["account_url"] = null,
        ["sync"] = new JsonObject { ["enabled"] = false, ["version"] = 0, ["synced_at"] = null },
    };
}
