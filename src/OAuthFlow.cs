using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Windows.System;

namespace Nail.WinUI;

/// <summary>The browser sign-in. Nail opens the browser at the provider's own
/// sign-in page and receives the answer on a loopback address on this machine.
/// It then exchanges the short-lived code with the provider, using a PKCE
/// verifier made for this one exchange.<br/>
/// The password the provider's page asks for never reaches Nail.</summary>
internal static class OAuthFlow
{
    /// <summary>How long to wait for the browser to come back before giving up.
    /// Long enough to finish a sign-in that asks for a second factor; short
    /// enough that an abandoned attempt does not hold a port.</summary>
    internal static readonly TimeSpan Limit = TimeSpan.FromMinutes(5);

    /// <summary>Sign in and come back with the tokens.<br/>
    /// <paramref name="clientSecret"/> is empty for a native public client,
    /// and is sent only when a provider issued one.</summary>
    internal static async Task<TokenBlob> SignInAsync(
        OAuthProvider provider,
        string clientId,
        string? clientSecret,
        string login,
        CancellationToken token)
    {
        // Disposing the receiver stops the listener, so the port is given back on every way out,
        // whether that is a return, a refusal or a cancellation.
        using var receiver = new Loopback();

        // The verifier never leaves this process until the exchange, and no
        // browser ever sees it unhashed: only its SHA-256 goes out in the
        // request.
        var verifier = Secret();
        // The state is echoed back by the provider, and WaitForCodeAsync only takes a code whose
        // state matches it. Like the verifier, it is base64url, so it goes into the query without
        // escaping.
        var state = Secret();

        var request = provider.AuthorizeEndpoint
            + "?response_type=code"
            + "&client_id=" + Uri.EscapeDataString(clientId)
            + "&redirect_uri=" + Uri.EscapeDataString(receiver.RedirectUri)
            + "&scope=" + Uri.EscapeDataString(provider.Scope)
            + "&state=" + state
            + "&code_challenge=" + Challenge(verifier)
            + "&code_challenge_method=S256"
            + "&access_type=offline"
            // Asking for the consent screen again is what makes the provider
            // hand back a refresh token.
            + "&prompt=consent"
            + (login.Length > 0
                ? "&login_hint=" + Uri.EscapeDataString(login)
                : string.Empty);

        // LaunchUriAsync answers false when nothing took the URI. Failing here, before the
        // listener wait, keeps the person from waiting the full deadline for a browser that never
        // opened.
        var opened = await Launcher.LaunchUriAsync(new Uri(request));
        if (!opened)
            throw new MailCoreException("invalid",
                "No browser would open the sign-in page. Paste a token instead.");

        // The same token bounds both the wait for the browser and the exchange that follows.
        var code = await receiver.WaitForCodeAsync(state, token);

        // The redirect must be the exact string sent in the authorize request, port included, or
        // the provider refuses the exchange.
        return await ExchangeAsync(provider, clientId, clientSecret,
            receiver.RedirectUri, verifier, code, token);
    }

    /// <summary>One round trip to the provider, and its answer turned into the
    /// blob this machine stores — token, renewal token, when the access token
    /// stops working, and the provider it came from, in one piece.</summary>
    private static async Task<TokenBlob> ExchangeAsync(
        OAuthProvider provider,
        string clientId,
        string? clientSecret,
        string redirect,
        string verifier,
        string code,
        CancellationToken token)
    {
        var form = new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["code"] = code,
            ["redirect_uri"] = redirect,
            ["client_id"] = clientId,
            ["code_verifier"] = verifier
        };
        // An empty secret is left out of the form entirely. A public client sends no client_secret
        // field at all.
        if (clientSecret is { Length: > 0 } secret) form["client_secret"] = secret;

        // This timeout bounds only the token request. The caller's token still covers the whole
        // sign-in.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        using var content = new FormUrlEncodedContent(form);
        using var answer = await http.PostAsync(provider.TokenEndpoint, content, token);
        // The body is read before the status is checked, so a refusal can quote the provider's own
        // words.
        var body = await answer.Content.ReadAsStringAsync(token);

        if (!answer.IsSuccessStatusCode)
            throw new MailCoreException("auth",
                $"The provider would not issue a token ({(int)answer.StatusCode}). {Short(body)}");

        using var json = JsonDocument.Parse(body);
        var root = json.RootElement;
        var access = Text(root, "access_token");
        if (access is not { Length: > 0 })
            throw new MailCoreException("auth", "The provider answered without an access token.");

        // The secret is stored as null rather than empty, matching what the form sent.
        return new TokenBlob(access, Text(root, "refresh_token"), Expiry(root),
            provider.TokenEndpoint, clientId, clientSecret is { Length: > 0 } asked ? asked : null);
    }

    /// <summary>A string member of the answer, or null when it is not there.
    /// Providers disagree about which members they send at all — a token grant
    /// with no refresh token is normal, not an error — so a missing member
    /// returns rather than throws, and the caller decides what its absence
    /// means.</summary>
    private static string? Text(JsonElement root, string name) =>
        root.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String
            ? element.GetString()
            : null;

    /// <summary>When the access token stops working, as Unix seconds — or
    /// null if the provider did not say.<br/>
    /// RFC 6749 has it as a number; some of the smaller providers hand it back
    /// as a string, and both are accepted.</summary>
    private static long? Expiry(JsonElement root)
    {
        // A missing member means no known expiry, not an immediate one.
        if (!root.TryGetProperty("expires_in", out var element)) return null;

        long seconds;
        if (element.ValueKind == JsonValueKind.Number)
        {
            // TryGetInt64 fails for a fractional or out-of-range number, which is treated the same
            // as no expiry.
            if (!element.TryGetInt64(out seconds)) return null;
        }
        else if (element.ValueKind != JsonValueKind.String
            || !long.TryParse(element.GetString(), out seconds)) return null;

        // The expiry is counted from when the answer is read. For example, expires_in 3600 read at
        // Unix second 1,000 gives 4,600.
        return DateTimeOffset.UtcNow.ToUnixTimeSeconds() + seconds;
    }

    /// <summary>The provider's own words, briefly — enough to tell a mistyped
    /// client ID from a refused grant without pasting half a web page.</summary>
    private static string Short(string body)
    {
        // Line breaks become spaces so the provider's text stays on one line of the error message.
        var flat = body.Replace('\n', ' ').Replace('\r', ' ').Trim();
        return flat.Length <= 300 ? flat : flat[..300];
    }

    /// <summary>32 random bytes, encoded as unpadded base64url.</summary>
    private static string Secret() =>
        Encode(RandomNumberGenerator.GetBytes(32));

    /// <summary>SHA-256 of the verifier as ASCII, unpadded — the S256 method.</summary>
    private static string Challenge(string verifier) =>
        Encode(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

    /// <summary>
    /// 32 bytes make 44 base64 characters ending in one '='. Trimming it leaves 43, and swapping
    /// '+' and '/' makes the result usable in a URL as it stands.
    /// </summary>
    private static string Encode(byte[] value) =>
        Convert.ToBase64String(value)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');

    /// <summary>Where the browser is sent back to: a port this process
    /// opened,<br/>
    /// <c>127.0.0.1:&lt;port&gt;/</c>, on an address only this machine's
    /// loopback carries, so no other host on the network can collect the
    /// code.<br/>
    /// The request line is the whole protocol: one GET, with the code in its
    /// query, answered with a page that can be closed.</summary>
    private sealed class Loopback : IDisposable
    {
        private readonly TcpListener listener;

        internal Loopback()
        {
            // Port 0 asks the operating system for a free one; the request the
            // provider sees carries the number the operating system actually
            // picked, so no port is guessed and none can collide.
            listener = new TcpListener(IPAddress.Loopback, 0);
            // The port is only assigned once the listener is bound, so Start must come before
            // LocalEndpoint is read.
            listener.Start();
            RedirectUri = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
        }

        internal string RedirectUri { get; }

        /// <summary>Waits for the one request that carries the code, answers
        /// it, and hands the code back — or throws when the provider refused
        /// outright, which is worth saying plainly rather than dressing up as a
        /// timeout. A request with no code at all (a browser probing
        /// <c>/favicon.ico</c>, say) is answered and waited past, so an
        /// aborted page load does not end the sign-in.</summary>
        internal async Task<string> WaitForCodeAsync(string state, CancellationToken token)
        {
            while (true)
            {
                token.ThrowIfCancellationRequested();

                // One connection carries one request. It is closed at the end of each pass,
                // matching the Connection: close header sent back.
                using var client = await listener.AcceptTcpClientAsync(token);
                using var stream = client.GetStream();

                var parameters = Parse(await RequestLineAsync(stream, token));

                // A provider refusing names why.
                if (parameters.TryGetValue("error", out var refused))
                {
                    // The browser is answered before the throw so the tab shows a page instead of
                    // hanging.
                    await AnswerAsync(stream, "The sign-in was refused. You can close this tab.", token);
                    throw new MailCoreException("auth", "The provider refused the sign-in: " + refused);
                }

                // An empty code counts as no code.
                if (!parameters.TryGetValue("code", out var code) || code.Length == 0)
                {
                    await AnswerAsync(stream, "Waiting for the sign-in to finish…", token);
                    continue;
                }

                // A code from somewhere else is not this sign-in's, however it
                // arrived; taking it would trade the wrong account's answer.
                if (!parameters.TryGetValue("state", out var echo) || echo != state)
                {
                    // A mismatched state does not end the sign-in. Waiting carries on until a
                    // matching code arrives or the deadline passes.
                    await AnswerAsync(stream, "That sign-in did not belong to this window.", token);
                    continue;
                }

                await AnswerAsync(stream, "Signed in. You can close this tab and go back to Nail.", token);
                return code;
            }
        }

        /// <summary>The first line only — <c>GET /?code=… HTTP/1.1</c>. The
        /// headers behind it are ignored: this socket is not an HTTP server,
        /// it is one request wide.</summary>
        private static async Task<string> RequestLineAsync(NetworkStream stream, CancellationToken token)
        {
            // At most 4096 bytes are read. A request line longer than that comes back cut short.
            var buffer = new byte[4096];
            var read = 0;

            while (read < buffer.Length)
            {
                var count = await stream.ReadAsync(buffer.AsMemory(read, buffer.Length - read), token);
                // A zero-byte read means the browser closed the connection; whatever arrived so
                // far is returned.
                if (count <= 0) break;
                read += count;

                var head = Encoding.ASCII.GetString(buffer, 0, read);
                var end = head.IndexOf('\n');
                // Trim removes the '\r' of the CRLF line ending.
                if (end >= 0) return head[..end].Trim();
            }

            return Encoding.ASCII.GetString(buffer, 0, read).Trim();
        }

        private static Dictionary<string, string> Parse(string requestLine)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            // For example, "GET /?code=x&state=y HTTP/1.1" gives "/?code=x&state=y" as the second
            // part.
            var parts = requestLine.Split(' ');
            // A malformed line gives no parameters, so the caller answers it and keeps waiting.
            if (parts.Length < 2) return result;

            var query = parts[1].IndexOf('?');
            if (query < 0) return result;

            foreach (var pair in parts[1][(query + 1)..]
                .Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var equals = pair.IndexOf('=');
                // A pair with no name or no '=' is skipped, and a repeated name keeps its last
                // value.
                if (equals > 0)
                    result[Uri.UnescapeDataString(pair[..equals])]
                        = Uri.UnescapeDataString(pair[(equals + 1)..].Replace('+', ' '));
            }

            return result;
        }

        private static async Task AnswerAsync(NetworkStream stream, string message, CancellationToken token)
        {
            var body = "<!doctype html><html><head><meta charset=\"utf-8\"><title>Nail</title></head>"
                + "<body style=\"font: 15px system-ui; margin: 3rem\"><p>"
                + WebUtility.HtmlEncode(message)
                + "</p></body></html>";
            var bytes = Encoding.UTF8.GetBytes(body);
            // Content-Length counts UTF-8 bytes, not characters; the '…' in one message takes
            // three bytes.
            var head = $"HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n\r\n";

            await stream.WriteAsync(Encoding.ASCII.GetBytes(head), token);
            await stream.WriteAsync(bytes, token);
            await stream.FlushAsync(token);
        }

        public void Dispose() => listener.Stop();
    }
}
