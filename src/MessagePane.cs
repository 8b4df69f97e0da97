using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;

namespace Nail.WinUI;

/// <summary>Reading one message: who it is from, the bars about it, and its body as a page.</summary>
///
/// <remarks>
/// The body is rendered by the system WebView2 through one seam: <see cref="BodyRecord"/> in,
/// pixels out. This is the single place a page is navigated and the single subscription
/// to any link being followed.
///
/// The page is loaded with *no* scripting — <c>ViewInitialized</c> turns
/// `IsScriptEnabled` off, along with context menus, web messages, DevTools and host
/// objects. A navigation the pane did not start itself is cancelled and handed to the
/// system, so a link never takes the page away from the message.
/// </remarks>
internal sealed class MessagePane
{
    private MainWindow Owner { get; }
    private AccountRecord Account { get; }
    private FolderRecord Folder { get; }
    internal MailItem Item { get; private set; }
    internal Expander View { get; }

    private readonly Microsoft.UI.Xaml.Controls.TextBlock sender;
    private readonly Microsoft.UI.Xaml.Controls.TextBlock address;
    private readonly Microsoft.UI.Xaml.Controls.TextBlock received;
    private readonly Microsoft.UI.Xaml.Controls.FontIcon star;
    private readonly Microsoft.UI.Xaml.Controls.TextBlock recipients;
    private readonly Microsoft.UI.Xaml.Controls.InfoBar remoteNotice;
    private readonly Microsoft.UI.Xaml.Controls.TextBlock cachedNote;
    private readonly Microsoft.UI.Xaml.Controls.StackPanel invitationHost;
    private readonly Microsoft.UI.Xaml.Controls.InfoBar unsubscribeNotice;
    private readonly Microsoft.UI.Xaml.Controls.InfoBar receiptNotice;
    private readonly Microsoft.UI.Xaml.Controls.InfoBar encryptionNotice;
    private readonly Microsoft.UI.Xaml.Controls.InfoBar signatureNotice;
    private readonly Microsoft.UI.Xaml.Controls.StackPanel labels;
    private readonly Microsoft.UI.Xaml.Controls.StackPanel attachments;
    private readonly Microsoft.UI.Xaml.Controls.ScrollViewer attachmentStrip;
    private readonly Microsoft.UI.Xaml.Controls.Grid bodyHost;
    private readonly Microsoft.UI.Xaml.Controls.TextBlock text;
    private readonly Microsoft.UI.Xaml.Controls.ScrollViewer textScroller;
    private Microsoft.UI.Xaml.Controls.WebView2? html;
    private Microsoft.UI.Xaml.Controls.Border? htmlHost;
    /// <summary>
    /// One-shot flag, set just before NavigateToString and cleared by the next NavigationStarting.
    /// </summary>
    private bool expectingOwnNavigation;
    /// <summary>
    /// Incremented on every clear, so a load that finishes after the pane has
    /// been *released* — which is all the time, releasing is how closed panes
    /// give their WebView2 process back — throws its result away instead of
    /// parenting the page into one that opens again later empty.
    /// </summary>
    private int loadGeneration;
    /// <summary>The pane width the drawn height fits, forgotten when it changes.</summary>
    private double measuredAt;
    /// <summary>True when the page is taller than the pane grows, so the page scrolls itself.</summary>
    private bool documentScrolls = true;
    private bool loaded;
    private bool loading;

    /// <summary>
    /// How long to wait before the second measurement of a finished page.
    /// </summary>
    private static readonly TimeSpan Settle = TimeSpan.FromMilliseconds(400);

    /// <summary>
    /// The smallest height a body is drawn at, and the height it is first drawn at
    /// before anything about it is known.
    /// </summary>
    private const double MinimumBody = 200;

    /// <summary>The tallest a guessed height goes before the page has been measured.</summary>
    private const double EstimatedBody = 720;

    /// <summary>The tallest the pane grows to fit a measured page; past it, the page scrolls itself.</summary>
    private const double MeasuredBody = 8000;

    internal MessagePane(MainWindow owner, AccountRecord account, FolderRecord folder, MailItem item)
    {
        Owner = owner;
        Account = account;
        Folder = folder;
        Item = item;

        sender = new Microsoft.UI.Xaml.Controls.TextBlock
        {
            TextTrimming = Microsoft.UI.Xaml.TextTrimming.CharacterEllipsis,
        };
        address = new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
            Opacity = 0.7,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = Microsoft.UI.Xaml.TextTrimming.CharacterEllipsis,
        };
        received = new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
            Opacity = 0.7,
            VerticalAlignment = VerticalAlignment.Center,
        };
        star = new Microsoft.UI.Xaml.Controls.FontIcon
        {
            // Segoe Fluent Icons' star.
            Glyph = "\uE734",
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed,
        };
        recipients = new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
            Opacity = 0.7,
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true,
            Visibility = Visibility.Collapsed,
        };
        remoteNotice = new Microsoft.UI.Xaml.Controls.InfoBar
        {
            IsOpen = true,
            IsClosable = false,
            Visibility = Visibility.Collapsed,
            Severity = InfoBarSeverity.Informational,
            Message = "Remote images were blocked so the sender cannot tell you opened this message.",
        };
        cachedNote = new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
            Opacity = 0.6,
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed,
        };
        invitationHost = new Microsoft.UI.Xaml.Controls.StackPanel { Visibility = Visibility.Collapsed };
        unsubscribeNotice = new Microsoft.UI.Xaml.Controls.InfoBar
        {
            IsOpen = true,
            IsClosable = true,
            Visibility = Visibility.Collapsed,
            Severity = InfoBarSeverity.Informational,
        };
        receiptNotice = new Microsoft.UI.Xaml.Controls.InfoBar
        {
            IsOpen = true,
            IsClosable = true,
            Visibility = Visibility.Collapsed,
            Severity = InfoBarSeverity.Informational,
        };
        encryptionNotice = new Microsoft.UI.Xaml.Controls.InfoBar
        {
            IsOpen = true,
            IsClosable = false,
            Visibility = Visibility.Collapsed,
        };
        signatureNotice = new Microsoft.UI.Xaml.Controls.InfoBar
        {
            IsOpen = true,
            IsClosable = false,
            Visibility = Visibility.Collapsed,
        };
        labels = new Microsoft.UI.Xaml.Controls.StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Visibility = Visibility.Collapsed,
        };
        attachments = new Microsoft.UI.Xaml.Controls.StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Visibility = Visibility.Collapsed,
        };
        bodyHost = new Microsoft.UI.Xaml.Controls.Grid { Height = MinimumBody };
        text = new Microsoft.UI.Xaml.Controls.TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true,
        };

        textScroller = new Microsoft.UI.Xaml.Controls.ScrollViewer
        {
            Content = text,
            Padding = new Thickness(4, 0, 4, 0),
        };
        bodyHost.Children.Add(textScroller);

        // Where a page does not scroll itself, the reader's wheel belongs
        // to the *thread* they were reading, not to the page.
        bodyHost.AddHandler(
            UIElement.PointerWheelChangedEvent,
            new Microsoft.UI.Xaml.Input.PointerEventHandler(WheelOverBody),
            true);
        bodyHost.SizeChanged += (_, args) =>
        {
            // The page is measured at the column it is drawn in. Width drags
            // a hair at a time as the window resizes, so only a width it has
            // never been measured at is measured again — otherwise every
            // resize step starts its own reflow inside the page.
            if (html is { } drawn && Math.Abs(args.NewSize.Width - measuredAt) > 1)
            {
                // Not awaited: FitToDocumentAsync swallows its own script failure and checks the
                // view is still current.
                _ = FitToDocumentAsync(drawn);
            }
        };

        attachmentStrip = new Microsoft.UI.Xaml.Controls.ScrollViewer
        {
            Content = attachments,
            HorizontalScrollMode = Microsoft.UI.Xaml.Controls.ScrollMode.Enabled,
            HorizontalScrollBarVisibility = Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Auto,
            VerticalScrollMode = Microsoft.UI.Xaml.Controls.ScrollMode.Disabled,
            VerticalScrollBarVisibility = Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Disabled,
            Visibility = Visibility.Collapsed,
        };

        var panel = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 10, Padding = new(0, 8, 0, 4) };
        panel.Children.Add(recipients);
        panel.Children.Add(labels);
        panel.Children.Add(cachedNote);
        panel.Children.Add(encryptionNotice);
        panel.Children.Add(signatureNotice);
        panel.Children.Add(invitationHost);
        panel.Children.Add(unsubscribeNotice);
        panel.Children.Add(receiptNotice);
        panel.Children.Add(remoteNotice);
        panel.Children.Add(bodyHost);
        panel.Children.Add(attachmentStrip);

        View = new Microsoft.UI.Xaml.Controls.Expander
        {
            Header = Header(),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Content = panel,
        };
        // Expanding loads and collapsing releases, so only open panes hold a browser.
        View.Expanding += (_, _) => { owner.FocusPane(this); _ = LoadAsync(false); };
        View.Collapsed += (_, _) => Release();

        Describe();

        var load = new Microsoft.UI.Xaml.Controls.Button { Content = "Load images" };
        load.Click += LoadRemoteClicked;
        remoteNotice.ActionButton = load;

        var always = new Microsoft.UI.Xaml.Controls.Button
        {
            Content = "Always from this sender",
            Margin = new(0, 8, 0, 0),
        };
        always.Click += AllowSenderClicked;
        remoteNotice.Content = always;
    }

    internal uint Uid => Item.Uid;
    internal BodyRecord? Body { get; private set; }

    /// <summary>Opens this message, or focuses and loads it where it is open already.</summary>
    internal void Open()
    {
        // Setting IsExpanded on an open pane raises no Expanding, so focusing and loading are done
        // here directly.
        if (View.IsExpanded)
        {
            Owner.FocusPane(this);
            _ = LoadAsync(false);
            return;
        }

        View.IsExpanded = true;
    }

    /// <summary>Prepares to print this message — loads it, where that has not happened yet.</summary>
    ///
    /// <remarks>
    /// The print dialog belongs to the *page*, not to this pane, so this opens
    /// the pane and waits for the message to be here first. What is printed is
    /// what is on screen: a message never loaded has nothing to print yet.
    /// </remarks>
    internal async Task PrintHereAsync()
    {
        if (!View.IsExpanded)
        {
            View.IsExpanded = true;
        }

        await LoadAsync(false);
        // A load already out (the one that expanding the pane started) returns above at once, so
        // it is waited for here.
        while (loading)
            await Task.Delay(50);

        // Throws where no web view is shown, such as when the body fell back to text after the
        // browser failed to start.
        var web = html?.CoreWebView2
            ?? throw new MailCoreException(
                "invalid",
                "This message cannot be printed: it is not being shown in a web view.",
                null);
        web.ShowPrintUI(CoreWebView2PrintDialogKind.Browser);
    }

    /// <summary>Reads this message again, after something about it has changed.</summary>
    ///
    /// <remarks>
    /// The *shown body* is not refreshed: a message's own content does not change, and throwing
    /// away a body that is open would lose its remote images and force a reload for nothing.
    /// </remarks>
    internal void Refresh(MailItem item)
    {
        // Item is set first, because Describe and ShowLabels read it.
        Item = item;
        Describe();
        ShowLabels();
    }

    /// <summary>Gives the page back, keeping the account and message.</summary>
    ///
    /// <remarks>
    /// Closing is how the reading pane gives its WebView2 *renderer process*
    /// back: a process that outlives its pane is memory nobody owns.
    /// </remarks>
    internal void Release()
    {
        // A load still in flight completes against the store, and must not
        // write a page into a pane that has since let its one go.
        loadGeneration++;
        // Reset so a reopened pane can start a fresh load even if the released one never finished,
        // or was cut off after it counted as loaded but before its page was shown.
        if (loading)
            loaded = false;
        loading = false;

        // With no view there is no page to give back, and the shown text and height stay as they
        // are.
        if (html is not { } web)
        {
            return;
        }

        if (htmlHost is not null)
        {
            // The frame leaves the tree along with the view, and NewWebView makes a new frame each
            // time.
            bodyHost.Children.Remove(htmlHost);
            htmlHost = null;
        }

        web.Close();
        // Null makes the next ShowBodyAsync build a new view instead of reusing the closed one.
        html = null;
        loaded = false;
        // Zero makes the next SizeChanged measure at whatever width the pane reopens at.
        measuredAt = 0;
        documentScrolls = true;
        bodyHost.Height = MinimumBody;
        textScroller.Visibility = Visibility.Visible;
    }

    /// <summary>The message as drawn: who from, to whom, and when.</summary>
    /// <remarks>
    /// One message draws the same wherever it is shown, which
    /// matters because the same message appears in a folder, in search results and inside a
    /// thread: down the middle only the body varies.
    /// </remarks>
    private Microsoft.UI.Xaml.FrameworkElement Header()
    {
        var panel = new Microsoft.UI.Xaml.Controls.StackPanel();
        panel.Children.Add(sender);
        panel.Children.Add(address);

        var grid = new Microsoft.UI.Xaml.Controls.Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(star, 1);
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(received, 2);
        grid.Children.Add(panel);
        grid.Children.Add(star);
        grid.Children.Add(received);
        return grid;
    }

    private void Describe()
    {
        sender.Text = Item.Sender;
        // Unseen messages draw their sender in semibold.
        sender.FontWeight = Item.Seen ? FontWeights.Normal : FontWeights.SemiBold;
        address.Text = Item.SenderEmail;
        received.Text = Item.Display;
        star.Visibility = Item.Starred ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Reloads the message with its remote images.</summary>
    private async void LoadRemoteClicked(object sender, RoutedEventArgs args)
    {
        // This is async void, so an exception left to escape would be raised on the UI thread. It
        // is reported instead.
        try { await LoadAsync(true); }
        catch (Exception problem) { Owner.Report(problem); }
    }

    /// <summary>Remembers the sender and reloads with their images.</summary>
    private async void AllowSenderClicked(object sender, RoutedEventArgs args)
    {
        try
        {
            // A blank sender address remembers nothing and reloads nothing.
            var who = (Item.SenderEmail ?? string.Empty).Trim();
            if (who.Length == 0)
            {
                return;
            }

            await Task.Run(() => MailCore.RemoteImagesAllow(Account!.Id, who));
            Owner.Announce($"Remote images will load for {who}.");
            // Passing true gets past LoadAsync's guard even on a loaded pane.
            await LoadAsync(true);
        }
        catch (Exception problem)
        {
            Owner.Report(problem);
        }
    }

    /// <summary>Fetches the message and renders what came back.</summary>
    private async Task LoadAsync(bool withRemote)
    {
        // One load runs at a time, and a loaded pane loads again only to fetch remote images.
        // Clearing loaded is how UnlockAsync forces a plain reload.
        if (loading || (loaded && !withRemote))
        {
            return;
        }

        loading = true;
        // Remembered: closing the pane while this is out gives the page back,
        // and a load that finishes after that must not resurrect it.
        loadGeneration++;
        // Compared after every await below. A mismatch means a Release or a newer load came in
        // between.
        var issued = loadGeneration;
        ShowText("Loading message…");

        try
        {
            var body = await Task.Run(() => MailCore.Body(Account!.Id, Folder!.Path, Item.Uid, withRemote));

            // A superseded load writes nothing, not even Body.
            if (issued != loadGeneration)
            {
                return;
            }

            Body = body;
            loaded = true;
            Owner.PaneLoaded(this);
            await ShowBodyAsync(body, issued);
        }
        catch (Exception problem)
        {
            // Errors of a superseded load are dropped, since the pane no longer shows what it was
            // loading.
            if (issued == loadGeneration)
            {
                // Being offline gets its own wording and is reported to the owner. Other failures
                // show their description in place of the body.
                if (problem is MailCoreException { IsOffline: true })
                {
                    Owner.NoteOffline();
                    ShowText("This message has not been saved to this PC yet, and there is no "
                           + "connection to fetch it with. It will open once you are back online.");
                }
                else
                {
                    ShowText(MainWindow.Describe(problem));
                }
            }
        }
        finally
        {
            // Only the current load clears the flag. After a Release it is already false, and a
            // newer load that set it must keep it.
            if (issued == loadGeneration)
            {
                loading = false;
            }
        }
    }

    private async Task ShowBodyAsync(BodyRecord body, int issued)
    {
        remoteNotice.Visibility = body.BlockedRemote ? Visibility.Visible : Visibility.Collapsed;
        cachedNote.Text = body.Cached
            ? (Owner.IsOffline ? "Offline — this is the copy saved on this PC." : "Shown from the copy saved on this PC.")
            : string.Empty;
        cachedNote.Visibility = body.Cached ? Visibility.Visible : Visibility.Collapsed;
        ShowAttachments(body);
        ShowRecipients(body);
        ShowLabels();
        ShowSecurity(body);
        ShowInvitation(body);
        ShowUnsubscribe(body);
        ShowReceipt(body);

        // A guess from the plain text, replaced once the page is measured.
        bodyHost.Height = HeightFor(body);

        var document = string.IsNullOrWhiteSpace(body.Html)
            ? $"<pre>{Escape(body.Text ?? string.Empty)}</pre>"
            : body.Html;

        // Before first paint: once the pixels are up, a picture that arrives
        // afterwards has already told the sender you opened mail.
        if (!body.BlockedRemote && !string.IsNullOrWhiteSpace(body.Html))
        {
            // Runs only when the body is HTML and remote images are allowed. A blocked body is
            // drawn without fetching anything.
            document = await InlineRemoteImagesAsync(document, issued);
            if (issued != loadGeneration)
            {
                return;
            }
        }

        // The inline parts' bytes, before the page opens: a picture behind a `cid:`
        // cannot be reached from the page otherwise.
        if (document.Contains("cid:", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                var parts = await Task.Run(() => MailCore.InlineParts(Account!.Id, Folder!.Path, Item.Uid));
                if (issued != loadGeneration)
                {
                    return;
                }
                document = MailText.WithInlineParts(document, parts);
            }
            catch (Exception) { }
        }

        var web = html ?? (html = NewWebView());

        try
        {
            await web.EnsureCoreWebView2Async();
        }
        catch (Exception)
        {
            // No browser to draw with: the words beat an empty pane, and the
            // page is let go rather than drawn a second time.
            Release();
            ShowText(body.Text);
            // Release reset the height to the minimum, so the plain-text guess is restored.
            bodyHost.Height = HeightFor(body);
            return;
        }

        // Closed — or replaced — while the browser was starting; what is left
        // to draw belongs to nobody now.
        if (issued != loadGeneration || html != web)
        {
            return;
        }

        web.Visibility = Visibility.Visible;
        textScroller.Visibility = Visibility.Collapsed;
        // Until the page is measured, it is treated as scrolling itself.
        documentScrolls = true;
        // Set immediately before navigating, so the NavigationStarting this raises is the one
        // recognised as the pane's own.
        expectingOwnNavigation = true;
        web.NavigateToString(HtmlDocument(document));
    }

    /// <summary>Replaces remote pictures with data before anything is drawn.</summary>
    ///
    /// <returns>The document with its pictures inlined; the document unchanged where
    /// that failed, came too late, or came out too large to navigate to.</returns>
    ///
    /// <remarks>
    /// Off the page thread, because the pictures are fetched.
    /// </remarks>
    private async Task<string> InlineRemoteImagesAsync(string document, int issued)
    {
        InlinedImages inlined;
        try
        {
            inlined = await Task.Run(() => MailCore.InlineRemoteImages(Account!.Id, Folder!.Path, Item.Uid));
        }
        catch (Exception)
        {
            // Any failure to inline keeps the document as it was.
            return document;
        }

        // A null or empty result keeps the original, as does a result for a load that has since
        // been superseded.
        if (issued != loadGeneration || inlined.Html is not { Length: > 0 } page)
        {
            return document;
        }

        // 2 MB caps WebView2's own NavigateToString — past that neither page
        // is loaded, so the original is the one page there is to keep.
        return System.Text.Encoding.Unicode.GetByteCount(page) <= NavigateToStringLimit
            ? page
            : document;
    }

    /// <summary>`CoreWebView2.NavigateToString`'s own cap, in bytes.</summary>
    private const int NavigateToStringLimit = 2 * 1024 * 1024;

    /// <summary>Asks the page itself how tall it is, then fits the pane to that.</summary>
    /// <remarks>
    /// A fixed height is wrong both ways round: short mail left white space
    /// under itself, and a long receipt or thread ran off the bottom of the
    /// window.
    /// </remarks>
    private async Task FitToDocumentAsync(Microsoft.UI.Xaml.Controls.WebView2 view)
    {
        if (view != html || view.CoreWebView2 is not { } web)
        {
            return;
        }

        // Recorded before the await, so SizeChanged events at this width during the measurement do
        // not start another one.
        measuredAt = bodyHost.ActualWidth;

        string json;
        try
        {
            // `Math.ceil` up: a height rounded down cuts the last line's
            // glyphs off by a hair.
            json = await web.ExecuteScriptAsync(
                "Math.ceil(Math.max(document.documentElement.scrollHeight, "
                + "document.body ? document.body.scrollHeight : 0))");
        }
        catch (Exception)
        {
            return;
        }

        // The view can be released or replaced while the script runs, and a stale result must not
        // size the body that replaced it.
        if (view != html)
        {
            return;
        }

        // The script's result is JSON; any quotes around it are trimmed.
        if (!double.TryParse(json.Trim('"'), System.Globalization.NumberStyles.Float,
                             System.Globalization.CultureInfo.InvariantCulture, out var height)
            || double.IsNaN(height) || height <= 0)
        {
            return;
        }

        // Two pixels of slack. A page measuring 1000 gives 1002, one measuring 50 still gets 200,
        // and one measuring 9000 is held at 8000 and scrolls itself.
        bodyHost.Height = Math.Clamp(height + 2, MinimumBody, MeasuredBody);
        documentScrolls = height + 2 > MeasuredBody;
    }

    /// <summary>
    /// The ampersand is replaced first. Replaced last, it would turn the &amp;lt; just written into
    /// &amp;amp;lt;.
    /// </summary>
    private static string Escape(string body) =>
        body.Replace("&", "&amp;", StringComparison.Ordinal)
            .Replace("<", "&lt;", StringComparison.Ordinal)
            .Replace(">", "&gt;", StringComparison.Ordinal);

    /// <summary>Wraps a sanitized fragment so it is drawn with the app's typography.</summary>
    ///
    /// <remarks>
    /// The body is deliberately *not* restyled: a message's typography and colour are part of
    /// its content. What is set here is a white ground, the app font as the fallback, and
    /// sane wrapping for quoted text, pictures and code.
    /// </remarks>
    private static string HtmlDocument(string body) =>
        $$"""
        <!doctype html><html><head><meta charset="utf-8">
        <meta name="viewport" content="width=device-width, initial-scale=1">
        <style>
          :root { color-scheme: light; background: #ffffff; color: #1b1b1b; }
          /* The engine's own wrapper paints the message's page. A square white
             slab inside the rounded card the pane draws around it reads as a
             mistake, so it is rounded to sit inside that card — smaller than
             the card's own corner, the way a picture inside a frame is. The
             `Border` around the WebView2 itself (see `NewWebView`) rounds the
             same corner for the moment before this has been measured, when
             the document is taller than its frame and this corner sits below
             the bottom edge. */
          /* And padded, so that what is written on the page does not begin on
             its very edge. Vertical padding is small: a message's first
             paragraph or heading brings a margin of its own. */
          .nail-message { border-radius: 8px; padding: 4px 14px 12px; }
          body {
            font: 15px "Segoe UI Variable Text", "Segoe UI", system-ui, sans-serif;
            margin: 0; overflow-wrap: break-word; word-break: break-word;
            /* Where a message too wide for the pane scrolls sideways. It used
               to be every table that did that, one by one, which made a block
               of each and took every newsletter's columns apart. */
            overflow-x: auto;
          }
          img, video { max-width: 100%; }
          img:not([height]), video:not([height]) { height: auto; }
          pre { white-space: pre-wrap; overflow-x: auto; font: inherit; }
          blockquote {
            margin: 0 0 0 8px; padding-left: 12px;
            border-left: 3px solid rgba(128,128,128,.4);
          }
        </style></head><body>{{body}}</body></html>
        """;

    /// <summary>Makes the browser a page is drawn in, hosted in a rounded frame.</summary>
    private Microsoft.UI.Xaml.Controls.WebView2 NewWebView()
    {
        var web = new Microsoft.UI.Xaml.Controls.WebView2
        {
            // White, as the page itself is: a message is written for a white ground.
            DefaultBackgroundColor = Colors.White,
        };

        web.CoreWebView2Initialized += ViewInitialized;
        web.NavigationStarting += Navigating;
        web.NavigationCompleted += Navigated;

        // Hidden until a page has been navigated to.
        web.Visibility = Visibility.Collapsed;

        // Rounded, so a message's page does not sit as a hard-cornered slab against
        // the rounded card around it — smaller corners than the card's own, as a
        // picture inside a frame.
        htmlHost = new Border
        {
            CornerRadius = new CornerRadius(8),
            Child = web,
        };
        // Added after textScroller, so in this Grid the page draws above the text when both are
        // visible.
        bodyHost.Children.Add(htmlHost);
        return web;
    }

    private void ShowText(string body)
    {
        // Only hides the view, which stays hosted so the next body can reuse it.
        html?.Visibility = Visibility.Collapsed;
        // Text always starts at the minimum height.
        bodyHost.Height = MinimumBody;
        documentScrolls = true;
        textScroller.Visibility = Visibility.Visible;
        text.Text = body;
    }

    private async Task UnlockAsync()
    {
        List<KeyInfo> keys;
        try
        {
            keys = await Task.Run(() => MailCore.KeyList(Account!.Id));
        }
        catch (Exception problem)
        {
            Owner.Report(problem);
            return;
        }

        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // A key usable now is preferred, and any unlockable key is the fallback.
        var key = keys.Find(key => key.CanUnlock && key.Usable(now))
            ?? keys.Find(key => key.CanUnlock);
        if (key == null)
        {
            Owner.Announce("There is no locked key for this account to unlock.");
            return;
        }

        var root = View.XamlRoot;
        // Without a XamlRoot no dialog can be shown.
        if (root == null)
        {
            return;
        }

        // A null result means the dialog was dismissed.
        if (await new PassphraseDialog().ShowAsync(root, key) is null)
        {
            return;
        }

        // Reopening the message is what retries the decryption, which now has a key.
        loaded = false;
        await LoadAsync(false);
    }
    private void ShowRecipients(BodyRecord body)
    {
        var lines = new List<string>();
        if (body.To.Count > 0)
        {
            lines.Add("To: " + string.Join(", ", body.To.Select(person => person.Display)));
        }

        if (body.Cc.Count > 0)
        {
            lines.Add("Cc: " + string.Join(", ", body.Cc.Select(person => person.Display)));
        }

        recipients.Text = string.Join("\n", lines);
        recipients.Visibility = lines.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ShowAttachments(BodyRecord body)
    {
        attachments.Children.Clear();
        foreach (var attachment in body.VisibleAttachments)
        {
            var content = new Microsoft.UI.Xaml.Controls.StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
            };
            content.Children.Add(new Microsoft.UI.Xaml.Controls.FontIcon
            {
                // Segoe Fluent Icons' "Attach".
                Glyph = "\uE723",
                FontSize = 14,
            });
            content.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock { Text = attachment.Display });

            var button = new Microsoft.UI.Xaml.Controls.Button
            {
                Content = content,
                Tag = attachment,
                Padding = new Thickness(10, 6, 10, 6),
            };
            button.Click += SaveAttachmentClicked;
            attachments.Children.Add(button);
        }

        // The strip shows and hides with the buttons it scrolls.
        attachments.Visibility = attachments.Children.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        attachmentStrip.Visibility = attachments.Visibility;
    }

    /// <summary>The message's own labels, each removable with one click.</summary>
    private void ShowLabels()
    {
        labels.Children.Clear();

        foreach (var label in Item.Labels)
        {
            var chip = new Microsoft.UI.Xaml.Controls.StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
            };
            chip.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
            {
                Text = MailText.PrettyKeyword(label),
                FontSize = 12,
            });
            chip.Children.Add(new Microsoft.UI.Xaml.Controls.FontIcon { Glyph = "\uE711", FontSize = 10 });

            var button = new Microsoft.UI.Xaml.Controls.Button
            {
                Content = chip,
                Padding = new(8, 2, 6, 2),
                Background = Chrome.Field(),
                BorderBrush = Chrome.Line(),
                CornerRadius = new(10),
            };
            ToolTipService.SetToolTip(button, $"Take the label {label} off this message");
            // Item is read at click time, so after Refresh the newest record is the one changed.
            // The label is fixed per chip.
            button.Click += async (_, _) => await Owner.SetLabelAsync(Item, label, false);
            labels.Children.Add(button);
        }

        labels.Visibility = labels.Children.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ShowInvitation(BodyRecord body)
    {
        invitationHost.Children.Clear();
        if (body.Invitation is not { } invitation)
        {
            invitationHost.Visibility = Visibility.Collapsed;
            return;
        }

        var card = new InvitationCard(Owner, Account!, Folder!, Item.Uid, invitation);
        invitationHost.Children.Add(card.View);
        invitationHost.Visibility = Visibility.Visible;
    }

    private void ShowUnsubscribe(BodyRecord body)
    {
        if (body.Unsubscribe is not { } unsubscribe)
        {
            unsubscribeNotice.Visibility = Visibility.Collapsed;
            return;
        }

        unsubscribeNotice.Visibility = Visibility.Visible;
        unsubscribeNotice.IsOpen = true;
        // The bar is reused across loads, so content left by an earlier message is cleared.
        unsubscribeNotice.Content = null;

        if (unsubscribe.OnlyRefused)
        {
            unsubscribeNotice.Severity = InfoBarSeverity.Warning;
            unsubscribeNotice.Title = "You are subscribed to this list";
            unsubscribeNotice.Message =
                "This newsletter's unsubscribe link is not one Nail will follow.";
            // No button, since the link is not one that will be followed.
            unsubscribeNotice.ActionButton = null;
            return;
        }

        unsubscribeNotice.Severity = unsubscribe.GoesElsewhere
            ? InfoBarSeverity.Warning
            : InfoBarSeverity.Informational;
        unsubscribeNotice.Title = "You are subscribed to this list";

        var how = unsubscribe.OneClick
            ? "Nail can leave it for you in one step."
            : "Nail will ask the list to take you off.";
        var to = string.IsNullOrEmpty(unsubscribe.Destination)
            ? string.Empty
            : $" Unsubscribing tells {unsubscribe.Destination}.";
        var isnt = unsubscribe.GoesElsewhere
            ? (string.IsNullOrEmpty(unsubscribe.Sender)
                ? " That is not this message's own address."
                : $" That is not {unsubscribe.Sender}, which is where this message came from.")
            : string.Empty;
        unsubscribeNotice.Message = how + to + isnt;

        var leave = new Microsoft.UI.Xaml.Controls.Button { Content = "Unsubscribe" };
        leave.Click += async (_, _) =>
        {
            leave.IsEnabled = false;
            try
            {
                await Owner.UnsubscribeAsync(Account!, Folder!, Item.Uid);
                unsubscribeNotice.Visibility = Visibility.Collapsed;
            }
            catch (Exception problem)
            {
                Owner.Report(problem);
                leave.IsEnabled = true;
            }
        };
        unsubscribeNotice.ActionButton = leave;
    }

    /// <summary>
    /// The receipt offer — or, under the two standing preferences, the decision already made about it.
    ///
    /// `"ask"` draws the offer; `"never"` draws nothing at all; `"always"` sends the receipt
    /// straight away and draws the offer only where that needs a person's answer.
    /// </summary>
    private void ShowReceipt(BodyRecord body)
    {
        // "never" hides the bar even where a receipt was asked for.
        if (body.ReceiptRequested is not { } asked || Owner.ReadReceipts == MailCore.ReceiptsNever)
        {
            receiptNotice.Visibility = Visibility.Collapsed;
            return;
        }

        if (Owner.ReadReceipts == MailCore.ReceiptsAlways)
        {
            receiptNotice.Visibility = Visibility.Collapsed;
            _ = SendAutomaticReceiptAsync(asked);
            return;
        }

        DrawReceiptBar(asked);
    }

    /// <summary>Sends the receipt the preference already answers for, and lets the offer stand if it will not go out.</summary>
    ///
    /// <remarks>
    /// The offer is drawn only where the receipt still needs a person's answer. `UID` is
    /// compared, not assumed: a verdict that arrives after the pane has moved on to another
    /// message must not draw its bar over that one.
    /// </remarks>
    private async Task SendAutomaticReceiptAsync(ReceiptRequest asked)
    {
        var uid = Item.Uid;
        var result = await Owner.SendReceiptAsync(Account!, Folder!, uid, true, true);
        if (result == ReceiptOutcome.NeedsAPerson && Item.Uid == uid)
        {
            DrawReceiptBar(asked);
        }
    }

    private void DrawReceiptBar(ReceiptRequest asked)
    {
        receiptNotice.Visibility = Visibility.Visible;
        receiptNotice.IsOpen = true;
        // Off-domain requests draw as a warning.
        receiptNotice.Severity = asked.OffDomain ? InfoBarSeverity.Warning : InfoBarSeverity.Informational;
        receiptNotice.Title = "The sender asked to be told you read this";
        receiptNotice.Message = asked.Explained;

        var send = new Microsoft.UI.Xaml.Controls.Button { Content = "Send receipt" };
        send.Click += async (_, _) =>
        {
            send.IsEnabled = false;
            try
            {
                await Owner.SendReceiptAsync(Account!, Folder!, Item.Uid, false, false);
                receiptNotice.Visibility = Visibility.Collapsed;
            }
            catch (Exception problem)
            {
                Owner.Report(problem);
                send.IsEnabled = true;
            }
        };
        receiptNotice.ActionButton = send;
    }

    /// <summary>Draws the encryption and signature findings, and offers to unlock a locked key.</summary>
    private void ShowSecurity(BodyRecord body)
    {
        Draw(encryptionNotice, Security.Encryption(body.Security));
        Draw(signatureNotice, Security.Signature(body.Security));

        // The trust note joins the signature message only when that bar is showing.
        if (signatureNotice.Visibility == Visibility.Visible
            && Security.TrustNote(body.Security?.Signature) is { Length: > 0 } note)
        {
            signatureNotice.Message += " " + note;
        }

        // Cleared on every load, so only a locked key leaves an Unlock button.
        encryptionNotice.ActionButton = null;
        if (body.Security is { IsLocked: true })
        {
            var unlock = new Microsoft.UI.Xaml.Controls.Button { Content = "Unlock the key" };
            unlock.Click += (_, _) => _ = UnlockAsync();
            encryptionNotice.ActionButton = unlock;
        }
    }

    private static void Draw(Microsoft.UI.Xaml.Controls.InfoBar bar, (Security.Loudness, string, string)? said)
    {
        // A null finding hides the bar.
        if (said is not var (level, title, message))
        {
            bar.Visibility = Visibility.Collapsed;
            return;
        }

        // Any level not listed here draws as informational.
        bar.Severity = level switch
        {
            Security.Loudness.Caution => InfoBarSeverity.Warning,
            Security.Loudness.Alarm => InfoBarSeverity.Error,
            _ => InfoBarSeverity.Informational,
        };
        bar.Title = title;
        bar.Message = message;
        bar.Visibility = Visibility.Visible;
    }

    private async void SaveAttachmentClicked(object sender, RoutedEventArgs args)
    {
        try
        {
            // Tag holds the AttachmentInfo set in ShowAttachments.
            if (sender is Microsoft.UI.Xaml.FrameworkElement element
                && element.Tag is AttachmentInfo attachment)
            {
                await Owner.SaveAttachmentAsync(Account!, Folder!, Item.Uid, attachment);
            }
        }
        catch (Exception problem)
        {
            Owner.Report(problem);
        }
    }

    /// <summary>
    /// Hands the wheel to the thread when the page behind it does not scroll itself.
    ///
    /// A page the pane has grown to fit has no scrolling of its own, so a
    /// reader working through a thread of messages could not reach the next
    /// one by wheel while the pointer was over it.
    /// </summary>
    /// <remarks>
    /// Only while the page is shown and does not scroll itself, and only vertical
    /// wheels: this returns quietly otherwise.
    /// </remarks>
    private void WheelOverBody(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs args)
    {
        // Until a measurement says otherwise, documentScrolls stays true and the page keeps the
        // wheel.
        if (html is not { Visibility: Visibility.Visible } || documentScrolls)
        {
            return;
        }

        var properties = args.GetCurrentPoint(bodyHost).Properties;
        // Sideways wheels and zero deltas are left alone.
        if (properties.IsHorizontalMouseWheel || properties.MouseWheelDelta == 0)
        {
            return;
        }

        // Marked handled only when the thread actually moved. Otherwise the wheel carries on as
        // before.
        if (Owner.ScrollThread(properties.MouseWheelDelta))
        {
            args.Handled = true;
        }
    }

    private static double HeightFor(BodyRecord body)
    {
        // A guess until the page has been measured: the plain text's own lines
        // and its wrapped ones, counted together. The page's own measurement
        // replaces this the moment it lands.
        var plain = body.Text ?? string.Empty;
        // Roughly one line per newline plus one per 90 characters, with two spare. 900 characters
        // with 10 newlines give 22 lines, so 22 × 20 + 40 = 480. An empty body gives 80, which is
        // raised to 200, and anything above 720 is held there.
        var lines = plain.Count(c => c == '\n') + plain.Length / 90 + 2;
        return Math.Clamp(lines * 20 + 40, MinimumBody, EstimatedBody);
    }

    private void ViewInitialized(Microsoft.UI.Xaml.Controls.WebView2 sender, CoreWebView2InitializedEventArgs args)
    {
        if (sender.CoreWebView2 is not { } web)
        {
            return;
        }

        // No script, no context menus, no messages to or from the page.
        web.Settings.IsScriptEnabled = false;
        web.Settings.AreDefaultContextMenusEnabled = false;
        web.Settings.IsWebMessageEnabled = false;

        // No DevTools and no host objects: nothing of the app is reachable from a page.
        web.Settings.AreDevToolsEnabled = false;
        web.Settings.AreHostObjectsAllowed = false;

        try
        {
            // Forced rather than following the theme: a message's own CSS is
            // written for white, which is what every client renders it against.
            web.Profile.PreferredColorScheme = CoreWebView2PreferredColorScheme.Light;
        }
        catch (Exception)
        {
            // An environment without the setting still renders; a message
            // without a chosen colour simply stays on the default ground.
        }

        // Marked handled without supplying a window, so no browser window opens and the address
        // goes to the system instead.
        web.NewWindowRequested += (_, request) =>
        {
            request.Handled = true;
            MainWindow.OpenExternally(request.Uri);
        };
    }

    private void Navigating(
        Microsoft.UI.Xaml.Controls.WebView2 sender,
        CoreWebView2NavigationStartingEventArgs args)
    {
        // The flag is spent by whichever navigation starts next, so only the one navigation right
        // after NavigateToString may load the message's own page. Every later navigation, such as
        // a clicked link, finds it false.
        var ours = expectingOwnNavigation;
        expectingOwnNavigation = false;

        // A string navigation reports a data:text/html address, and about: pages are the browser's
        // own. Anything else is cancelled and handed to the system, so the page stays on the
        // message.
        if (args.Uri.StartsWith("about:", StringComparison.OrdinalIgnoreCase)
            || (ours && args.Uri.StartsWith("data:text/html", StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        args.Cancel = true;
        MainWindow.OpenExternally(args.Uri);
    }

    private async void Navigated(
        Microsoft.UI.Xaml.Controls.WebView2 sender,
        CoreWebView2NavigationCompletedEventArgs args)
    {
        // Failures are swallowed, and a failed measurement leaves the previous height in place.
        try
        {
            await FitToDocumentAsync(sender);
            // Measured twice, once when navigation completes and again after Settle, because
            // content that finishes laying out after completion can change the height.
            await Task.Delay(Settle);
            await FitToDocumentAsync(sender);
        }
        catch (Exception)
        {
        }
    }
}
