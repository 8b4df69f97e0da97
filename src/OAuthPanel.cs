using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Nail.WinUI;

/// <summary>The provider block of the account editor, for an address the
/// catalogue does not know: the person chooses who issued the account, gives
/// that provider's client ID, and signs in with their own browser, or pastes
/// tokens instead.<br/>
/// Nothing here stores anything. Signing in keeps the tokens in this block
/// and no more; <see cref="Collect"/> hands them to the editor.</summary>
internal sealed class OAuthPanel
{
    /// <summary>
    /// The items are added in the order of OAuthProvider.All, so SelectedIndex indexes that list
    /// directly.
    /// </summary>
    private readonly ComboBox provider = new()
    {
        Header = "Provider",
        HorizontalAlignment = HorizontalAlignment.Stretch
    };

    private readonly TextBox clientId = new()
    {
        Header = "Client ID",
        PlaceholderText = "1234.apps.googleusercontent.com",
        IsSpellCheckEnabled = false,
        IsTextPredictionEnabled = false
    };

    private readonly PasswordBox clientSecret = new()
    {
        Header = "Client secret (only if the provider issued one)"
    };

    private readonly Button signIn = new() { Content = "Sign in with browser" };
    private readonly ProgressRing working = new() { IsActive = false, Width = 20, Height = 20, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock state = new()
    {
        TextWrapping = TextWrapping.Wrap,
        Opacity = 0.75,
        Style = Application.Current.Resources["CaptionTextBlockStyle"] as Style
    };

    private readonly TextBox accessToken = new()
    {
        Header = "Access token",
        IsSpellCheckEnabled = false,
        IsTextPredictionEnabled = false,
        TextWrapping = TextWrapping.Wrap,
        AcceptsReturn = false
    };

    private readonly TextBox refreshToken = new()
    {
        Header = "Refresh token (optional)",
        IsSpellCheckEnabled = false,
        IsTextPredictionEnabled = false,
        TextWrapping = TextWrapping.Wrap,
        AcceptsReturn = false
    };

    /// <summary>
    /// Null until a browser sign-in succeeds. Once set, it wins over anything pasted.
    /// </summary>
    private TokenBlob? tokens;
    /// <summary>
    /// While empty, the authorize request carries no login_hint.
    /// </summary>
    private string login = string.Empty;

    internal OAuthPanel()
    {
        foreach (var known in OAuthProvider.All)
            provider.Items.Add(known.Name);

        // The first item is selected before the handler is attached, so this initial choice raises
        // no ProviderChosen.
        provider.SelectedIndex = 0;
        provider.SelectionChanged += (_, _) => ProviderChosen?.Invoke(Chosen);
        signIn.Click += SignInClicked;

        state.Text = "Nail opens the provider's own sign-in page in your browser "
            + "and never sees your password. The tokens it comes back with go to "
            + "Windows Credential Manager.";

        var browserRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12
        };
        browserRow.Children.Add(signIn);
        browserRow.Children.Add(working);

        var paste = new StackPanel { Spacing = 8 };
        paste.Children.Add(accessToken);
        paste.Children.Add(refreshToken);

        var body = new StackPanel { Spacing = 12 };
        body.Children.Add(provider);
        body.Children.Add(clientId);
        body.Children.Add(clientSecret);
        body.Children.Add(browserRow);
        body.Children.Add(state);
        body.Children.Add(new Expander
        {
            Header = "Paste tokens instead",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Content = paste
        });
        View = body;
    }

    /// <summary>The block itself, for the account editor to place.</summary>
    internal FrameworkElement View { get; }

    /// <summary>Raised when the person picks another provider.</summary>
    internal event Action<OAuthProvider>? ProviderChosen;

    /// <summary>
    /// SelectedIndex is -1 when nothing is selected; the clamp turns that into the first provider.
    /// </summary>
    internal OAuthProvider Chosen =>
        OAuthProvider.All[Math.Clamp(provider.SelectedIndex, 0, OAuthProvider.All.Count - 1)];

    /// <summary>The address the account is signing in as, passed to the
    /// provider as a login hint.</summary>
    internal void SignInAs(string address) => login = address.Trim();

    /// <summary>What the editor stores: the browser sign-in's tokens when there
    /// are any, otherwise the pasted ones. Null, with the reason in
    /// <paramref name="missing"/>, when there is nothing usable.</summary>
    internal TokenBlob? Collect(out string? missing)
    {
        if (tokens is not null) { missing = null; return tokens; }

        var access = accessToken.Text.Trim();
        if (access.Length == 0) { missing = "Sign in with the browser, or paste an access token."; return null; }

        // A pasted token is refused without a client ID, because renewal needs it along with the
        // token endpoint.
        if (clientId.Text.Trim().Length == 0)
        {
            missing = "Enter the client ID the token was issued to, so it can be renewed.";
            return null;
        }

        missing = null;
        // A pasted token's lifetime is unknown, so its expiry is left null.
        return new TokenBlob(access,
            Empty(refreshToken.Text),
            null, Chosen.TokenEndpoint, clientId.Text.Trim(),
            Empty(clientSecret.Password));
    }

    /// <summary>
    /// This is an async void handler, so every exception has to be caught inside it, as the catch
    /// blocks below do.
    /// </summary>
    private async void SignInClicked(object sender, RoutedEventArgs args)
    {
        var client = clientId.Text.Trim();
        if (client is not { Length: > 0 })
        {
            state.Text = "Enter the client ID of your registered application first.";
            return;
        }

        // The button is disabled so a second sign-in cannot start while one is still listening.
        signIn.IsEnabled = false;
        working.IsActive = true;
        state.Text = "A browser window is opening. Sign in there, then come back here.";

        try
        {
            // HttpClient's own timeout also surfaces as a cancellation, so it shows the "not in
            // time" message too.
            using var deadline = new CancellationTokenSource(OAuthFlow.Limit);
            var obtained = await OAuthFlow.SignInAsync(Chosen, client,
                Empty(clientSecret.Password), login, deadline.Token);

            tokens = obtained;
            state.Text = obtained.RefreshToken is null
                ? "Signed in. The provider issued no refresh token, so this sign-in "
                    + "lasts only as long as the access token does."
                : "Signed in. Nail will renew this sign-in by itself from now on.";
        }
        catch (OperationCanceledException)
        {
            state.Text = "The sign-in was not finished in time. Try again.";
        }
        catch (Exception failed)
        {
            // The message is the provider's own, or ours — both are words the
            // person can act on.
            state.Text = failed.Message.Trim().Length > 0
                ? failed.Message
                : "The sign-in did not work.";
        }
        finally
        {
            // This runs for every outcome, so the button always comes back.
            working.IsActive = false;
            signIn.IsEnabled = true;
        }
    }

    /// <summary>
    /// Whitespace-only input becomes null; anything else is returned trimmed.
    /// </summary>
    private static string? Empty(string value) =>
        value.Trim().Length != 0 ? value.Trim() : null;
}
