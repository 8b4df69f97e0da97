// The stand-in for the mail engine nail_core: the key ops (see ENGINE.md).
using System.Text.Json.Nodes;

namespace NailCore;

public static partial class Engine
{
    static void KeyOps(Dictionary<string, Func<Call, JsonNode?>> ops)
    {
    }

    /// <summary>Signs and encrypts an outgoing message as its draft's security asks (PGP/MIME over the
    /// stored keys); a locked signing key is `locked`, a recipient without a key is `send`.</summary>
    public static MimeKit.MimeMessage Seal(Store store, JsonObject account, JsonObject draft, MimeKit.MimeMessage message) => message;

    /// <summary>Verifies and decrypts a stored message for the body op: the SecurityRecord, with
    /// the decrypted message in opened when it was encrypted; null for a plain message.</summary>
    public static JsonObject? Unseal(Store store, MimeKit.MimeMessage message, out MimeKit.MimeMessage opened)
    {
        opened = message;
        return null;
    }
}
