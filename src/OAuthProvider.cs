using System.Text.Json;
using System.Text.Json.Serialization;

namespace Nail.WinUI;

/// <summary>
/// A mail provider that signs in with OAuth2: where the browser asks for consent, where the code is
/// traded for tokens, the scope that reaches mail, and the servers the account editor fills in.
/// </summary>
internal sealed record OAuthProvider(
    string Name,
    string AuthorizeEndpoint,
    string TokenEndpoint,
    string Scope,
    string ImapHost,
    int ImapPort,
    string ImapSecurity,
    string SmtpHost,
    int SmtpPort,
    string SmtpSecurity)
{
    /// <summary>The providers the account editor offers, in the order its list shows them.</summary>
    internal static readonly IReadOnlyList<OAuthProvider> All =
    [
        new("Gmail",
            "https://accounts.google.com/o/oauth2/v2/auth",
            "https://oauth2.googleapis.com/token",
            "https://mail.google.com/",
            "imap.gmail.com", 993, "Tls",
            "smtp.gmail.com", 465, "Tls"),
        new("Outlook / Office 365",
            "https://login.microsoftonline.com/common/oauth2/v2.0/authorize",
            "https://login.microsoftonline.com/common/oauth2/v2.0/token",
            "offline_access https://outlook.office.com/IMAP.AccessAsUser.All https://outlook.office.com/SMTP.Send",
            "outlook.office365.com", 993, "Tls",
            "smtp.office365.com", 587, "StartTls"),
    ];
}

/// <summary>
/// What an OAuth2 sign-in leaves behind: the access token, the token that renews it, when the
/// access token stops working (Unix seconds), and the token endpoint and client that renew it.
/// ToJson is the account's secret, which the engine stores and reads back.
/// </summary>
internal sealed record TokenBlob(
    [property: JsonPropertyName("access_token")] string AccessToken,
    [property: JsonPropertyName("refresh_token")] string? RefreshToken,
    [property: JsonPropertyName("expires_at")] long? ExpiresAt,
    [property: JsonPropertyName("token_endpoint")] string TokenEndpoint,
    [property: JsonPropertyName("client_id")] string ClientId,
    [property: JsonPropertyName("client_secret")] string? ClientSecret)
{
    internal string ToJson() => JsonSerializer.Serialize(this);
}
