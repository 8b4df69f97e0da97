/*
 * Runs a standalone message editor window. The constructor builds every control, and the first
 * activation loads the carried draft: identities, recipients, security defaults and body. Only
 * after that do edits count. Each edit goes through Touched, which restarts a two-second autosave
 * timer and a one-second measure timer. The save writes the draft through MailCore, and the
 * measure asks MailCore.DraftCheck about size, recipients and encryptability, which feeds the
 * status line and banners. The body lives in one of three surfaces switched by SwitchAsync, and
 * OutgoingAsync turns whichever is showing into a DraftRecord. Send, discard and close stop the
 * timers and wait on any save in flight before acting.
 */
using System.Globalization;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;
using DispatcherQueueTimer = Microsoft.UI.Dispatching.DispatcherQueueTimer;

namespace Nail.WinUI;

/// <summary>
/// Writes a message in a window of its own, so a message can be started while
/// another is still being read and several can be in hand at once. The reader's
/// reply and forward open it with a partly filled draft; Compose opens it empty.
///
/// There are three ways to write: formatted text in <see cref="ComposeEditor"/>,
/// its HTML source, or plain text. Switching is asked about wherever something
/// would be lost.
///
/// A blank message is not written down until there is something in it. After
/// that it is kept as a draft a moment after each change, and once more on the
/// way out. The title bar follows the subject.
/// </summary>
internal sealed class ComposeWindow : Window
{
    /// <summary>
    /// Quiet period after the last change before the draft is written. Each further change restarts
    /// it, so steady typing saves about two seconds after it pauses.
    /// </summary>
    private static readonly TimeSpan AutosaveDelay = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Quiet period before the message is checked again by MailCore.DraftCheck. It is shorter than
    /// the autosave delay, so the size and encryption readings can change before the next save.
    /// </summary>
    private static readonly TimeSpan MeasureDelay = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Which body surface is showing: the formatted editor, the HTML source text box or the plain
    /// text box. ApplyMode makes exactly one of the three visible.
    /// </summary>
    private enum Mode { Rich, Source, Plain }

    private readonly MainWindow owner;
    private readonly AccountRecord account;
    /// <summary>
    /// Not read here except to hand on: after a successful send, this and the folder below go to
    /// the owner with the queued message. Both are null for a fresh message.
    /// </summary>
    private readonly MailItem replyingTo;
    private readonly FolderRecord replyingIn;

    /// <summary>
    /// Filled in OpenAsync. If listing identities fails it stays empty, identity ends up null, and
    /// every signature method returns nothing.
    /// </summary>
    private List<IdentityRecord> identities = new();
    /// <summary>
    /// Each file is held as base64. RedrawFiles rebuilds the chips from this list after every
    /// change to it.
    /// </summary>
    private readonly List<OutgoingAttachment> attachments = new();

    /// <summary>
    /// The draft this window opened with. OutgoingAsync copies it with 'with', so fields this
    /// window does not set pass through unchanged into what is saved or sent.
    /// </summary>
    private DraftRecord carried;
    /// <summary>
    /// Null until the first save stores something. KeepAsync replaces it with the id MailCore
    /// returns, and DiscardAsync clears it after deleting.
    /// </summary>
    private string draftId;
    private IdentityRecord identity;
    private Mode mode = Mode.Rich;

    /// <summary>
    /// True until OpenAsync has filled every field. Events raised while filling them, such as
    /// selection or editor changes, therefore neither start an autosave nor swap signatures.
    /// </summary>
    private bool loading = true;
    /// <summary>
    /// Set once the plain-text warning has been accepted, so later switches to plain text in this
    /// window go ahead without asking.
    /// </summary>
    private bool warnedAboutPlain;
    /// <summary>
    /// Set while a ContentDialog is showing. AskAsync refuses to open a second one, and send, file
    /// and discard return at once while it is set.
    /// </summary>
    private bool dialogOpen;
    /// <summary>
    /// Set after a successful send and after a discard. SendAsync does nothing once it is true.
    /// </summary>
    private bool sent;
    /// <summary>
    /// Tells WindowClosing that Close came from this code after its work is done. The handler then
    /// lets the window go instead of cancelling and saving again.
    /// </summary>
    private bool closing;

    private readonly ComposeEditor editor = new();
    /// <summary>
    /// The timed save in flight, if any. It starts completed, the autosave timer only starts a new
    /// save once this has finished, and send, discard and close await it.
    /// </summary>
    private Task saving = Task.CompletedTask;
    private DispatcherQueueTimer autosave, measure;
    /// <summary>
    /// The last report from MailCore.DraftCheck. It is null before any check returns and after a
    /// check throws; Summary and ShowSecurity read it.
    /// </summary>
    private DraftCheckReport weighed;
    private string savedAt = string.Empty;
    /// <summary>
    /// Whether the account has a key to sign with. It is assumed true until OpenSecurityAsync finds
    /// out, and it is set back to true if listing keys fails.
    /// </summary>
    private bool signable = true;
    private string protocol = Security.OpenPgp;
    /// <summary>
    /// settingStyle stops the style box's SelectionChanged from running formatBlock while
    /// ToolbarFollows moves it. harvesting stops EditorChanged from counting a flush as an edit.
    /// </summary>
    private bool showingExtras, settingStyle, harvesting;

    private readonly TextBox source, plain;
    private readonly TextBox subject;
    private readonly ComboBox from;
    private readonly RecipientField to, cc, bcc;
    private readonly Grid identityRow;
    private readonly StackPanel extraRows;
    private readonly Border editorHost, filesHost;
    private readonly FlowPanel files;
    private readonly InfoBar notice;
    private readonly AppBarToggleButton receipt, bold, italic, underline, strike, ordered, unordered, quoted, sign, encrypt;
    private readonly InfoBar clearSubject, noKeys;
    private readonly TextBlock status;
    private readonly CommandBar format;
    private readonly ComboBox style;
    private readonly ProgressRing working;
    /// <summary>
    /// Radio items of the priority and writing-mode menus. Their Tags hold the priority value or
    /// the Mode, and Check ticks the item whose Tag matches.
    /// </summary>
    private readonly List<RadioMenuFlyoutItem> priorities = [], modes = [];

    /// <summary>
    /// Page padding on left and right. The command bar uses its negative as a margin, pulling its
    /// buttons out to the window's edge.
    /// </summary>
    private const double Inset = 16;

    internal ComposeWindow(MainWindow owner, AccountRecord account, DraftRecord draft,
        string draftId, MailItem replyingTo = null, FolderRecord replyingIn = null)
    {
        this.owner = owner;
        this.account = account;
        this.replyingTo = replyingTo;
        this.replyingIn = replyingIn;
        this.draftId = draftId;
        // Only kept here. OpenAsync reads it on first activation, so no control holds the draft's
        // data when the constructor ends.
        carried = draft;

        subject = new TextBox { PlaceholderText = "Subject", BorderThickness = new Thickness(1) };
        source = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed,
            BorderThickness = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Top,
            FontFamily = new FontFamily("Cascadia Mono, Consolas, Courier New"),
            FontSize = 13,
            IsSpellCheckEnabled = false
        };
        plain = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed,
            BorderThickness = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Top,
            PlaceholderText = "Write your message"
        };
        from = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        files = new FlowPanel();
        notice = new InfoBar { IsOpen = false, IsClosable = true };
        status = new TextBlock { Opacity = 0.7, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        working = new ProgressRing { IsActive = false, Width = Inset, Height = Inset, Margin = new Thickness(0, 0, 8, 0) };

        // Each toggle runs its editor command on Click. ToolbarFollows later sets IsChecked from
        // the state the editor reports, so the tick follows the text at the caret rather than the
        // last click.
        bold = FormatToggle("Bold", Chrome.Icon(Symbol.Bold), () => editor.Run("bold"));
        italic = FormatToggle("Italic", Chrome.Icon(Symbol.Italic), () => editor.Run("italic"));
        underline = FormatToggle("Underline", Chrome.Icon(Symbol.Underline), () => editor.Run("underline"));
        strike = FormatToggle("Strikethrough", Chrome.Glyph("S̶"), () => editor.Run("strikeThrough"));
        unordered = FormatToggle("Bulleted list", Chrome.Icon(Symbol.Bullets), () => editor.Run("insertUnorderedList"));
        ordered = FormatToggle("Numbered list", Chrome.Icon(Symbol.List), () => editor.Run("insertOrderedList"));
        quoted = FormatToggle("Block quote", Chrome.Glyph("❝"), editor.Quote);
        style = new ComboBox { Width = 132, SelectedIndex = 0 };

        receipt = new AppBarToggleButton { Label = "Ask for a read receipt", Icon = Chrome.Glyph("✓") };
        sign = new AppBarToggleButton { Label = "Sign", Icon = Chrome.Glyph("✎") };
        encrypt = new AppBarToggleButton { Label = "Encrypt", Icon = Chrome.Glyph("🔒") };
        AutomationProperties.SetName(sign, "Sign this message");
        AutomationProperties.SetName(encrypt, "Encrypt this message");
        // Both security banners stay IsOpen and are shown or hidden only through Visibility, by
        // ShowSecurity.
        clearSubject = new InfoBar
        {
            IsOpen = true, IsClosable = false, Visibility = Visibility.Collapsed,
            Severity = InfoBarSeverity.Informational,
            Title = "The subject line is not encrypted",
            Message = "The subject line, and who this is to and from, travel in the clear even on an encrypted message. Only the body and its attachments are encrypted."
        };
        noKeys = new InfoBar
        {
            IsOpen = true, IsClosable = false, Visibility = Visibility.Collapsed, Severity = InfoBarSeverity.Warning,
            Title = "This message cannot be encrypted to everybody on it"
        };

        to = NewField("To");
        cc = NewField("Cc");
        bcc = NewField("Bcc");

        identityRow = HeaderRow("From", from);
        extraRows = new StackPanel { Spacing = 6, Visibility = Visibility.Collapsed };
        extraRows.Children.Add(cc.View);
        extraRows.Children.Add(bcc.View);

        // Drop is allowed here as well as on the page grid, with the same handlers, so files
        // dragged over the body are attached too.
        editorHost = new Border { AllowDrop = true, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), BorderBrush = Chrome.Line(), Background = new SolidColorBrush(Colors.White) };
        filesHost = new Border { Visibility = Visibility.Collapsed, Padding = new Thickness(0, 6, 0, 0), Child = files };

        format = BuildFormatBar();

        // The title is replaced in OpenAsync and then follows the subject as it is typed.
        Title = "New message";
        Content = BuildRoot();
        SizeWindow();
        Chrome.TitleBar(this);
        // A missing or unreadable icon file is ignored rather than stopping the window from
        // opening.
        try { AppWindow.SetIcon("Assets\\nail.ico"); }
        catch (Exception) { }
        // Closing is intercepted so the last save can run first. FirstActivation starts the
        // loading and then unhooks itself.
        AppWindow.Closing += WindowClosing;
        Activated += FirstActivation;
    }

    private IntPtr Handle => WinRT.Interop.WindowNative.GetWindowHandle(this);

    private RecipientField NewField(string label)
    {
        // Suggestions are fetched off the UI thread, up to twelve per prefix. Each field asks
        // Elsewhere whether an address already sits in one of the other two fields.
        var field = new RecipientField(
            label,
            prefix => Task.Run(() => MailCore.ContactsSuggest(account.Id, prefix, 12u)),
            (email, asking) => Elsewhere(email, asking));
        // Any change to a field counts as an edit. A duplicate reported by the field is shown in
        // the notice bar.
        field.Changed += Touched;
        field.Duplicate += email => Say(InfoBarSeverity.Informational, email + " is already on this message.", string.Empty);
        return field;
    }

    /// <summary>True if the address is already in one of the other two fields.</summary>
    private bool Elsewhere(string email, RecipientField asking)
    {
        // The asking field is skipped. For example, an address already in To, asked about by To,
        // gives false here unless Cc or Bcc also holds it.
        if (asking != to && to.Holds(email))
            return true;
        if (asking != cc && cc.Holds(email))
            return true;
        return asking != bcc && bcc.Holds(email);
    }

    /// <summary>
    /// The label column takes the width of its 44-wide text block, and the field stretches over the
    /// rest of the row.
    /// </summary>
    private static Grid HeaderRow(string label, FrameworkElement field)
    {
        var text = new TextBlock { Text = label, Width = 44, VerticalAlignment = VerticalAlignment.Center, Opacity = .75 };
        var row = new Grid { ColumnSpacing = 8 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(field, 1);
        row.Children.Add(text);
        row.Children.Add(field);
        return row;
    }

    private FrameworkElement BuildRoot()
    {
        // Seven rows: command bar, banners, headers, format bar, body, attachments and status
        // line. The body is the only star row, so it takes all spare height.
        var grid = new Grid { Padding = new Thickness(Inset, 8, Inset, 12), RowSpacing = 8, Background = Chrome.Page(), AllowDrop = true };
        foreach (var height in new[] { GridLength.Auto, GridLength.Auto, GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto })
            grid.RowDefinitions.Add(new RowDefinition { Height = height });

        var bar = BuildCommandBar();
        grid.Children.Add(bar);

        var banners = new StackPanel { Spacing = 6 };
        banners.Children.Add(notice);
        banners.Children.Add(clearSubject);
        banners.Children.Add(noKeys);
        Grid.SetRow(banners, 1);
        grid.Children.Add(banners);

        // From is alone on its row, so a second identity surfaces as a field
        // rather than shifting To, Cc, Bcc and Subject together.
        var top = new StackPanel { Spacing = 6 };
        top.Children.Add(identityRow);
        top.Children.Add(to.View);
        top.Children.Add(extraRows);
        top.Children.Add(HeaderRow("Subject", subject));
        Grid.SetRow(top, 2);
        grid.Children.Add(top);

        Grid.SetRow(format, 3);
        grid.Children.Add(format);

        var stack = new Grid();
        stack.Children.Add(editor.View);
        stack.Children.Add(source);
        stack.Children.Add(plain);
        editorHost.Child = stack;
        Grid.SetRow(editorHost, 4);
        grid.Children.Add(editorHost);

        Grid.SetRow(filesHost, 5);
        grid.Children.Add(filesHost);

        var statusLine = new Grid { ColumnSpacing = 8 };
        statusLine.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        statusLine.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(status, 1);
        statusLine.Children.Add(working);
        statusLine.Children.Add(status);
        Grid.SetRow(statusLine, 6);
        grid.Children.Add(statusLine);

        // Files dragged anywhere on the page or the body are attached. OfferDrop ignores drags
        // that carry no storage items.
        grid.DragOver += (_, args) => OfferDrop(args, "Attach");
        grid.Drop += async (_, args) => await TakeDropAsync(args);
        editorHost.DragOver += (_, args) => OfferDrop(args, "Attach");
        editorHost.Drop += async (_, args) => await TakeDropAsync(args);

        // Each accelerator marks the key as handled before running its action. The async actions
        // are started without being awaited.
        grid.KeyboardAccelerators.Add(Accelerator(VirtualKey.Enter, VirtualKeyModifiers.Control, () => _ = SendAsync(null)));
        grid.KeyboardAccelerators.Add(Accelerator(VirtualKey.S, VirtualKeyModifiers.Control, () => _ = FileDraftAsync()));
        grid.KeyboardAccelerators.Add(Accelerator(VirtualKey.K, VirtualKeyModifiers.Control, ShowLinkEditor));

        return grid;
    }

    private static KeyboardAccelerator Accelerator(VirtualKey key, VirtualKeyModifiers modifiers, Action invoke)
    {
        var accelerator = new KeyboardAccelerator { Key = key, Modifiers = modifiers };
        accelerator.Invoked += (_, args) => { args.Handled = true; invoke(); };
        return accelerator;
    }

    // Send, send later, attach, sign, encrypt, save and discard along the top;
    // everything else folded into the overflow.

    private CommandBar BuildCommandBar()
    {
        var bar = new CommandBar
        {
            Background = new SolidColorBrush(Colors.Transparent),
            DefaultLabelPosition = CommandBarDefaultLabelPosition.Right,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(-Inset, 0, 0, 0)
        };

        var send = new AppBarButton { Label = "Send", Icon = Chrome.Icon(Symbol.Send) };
        // A null sendAt means send now. The Send later menu passes a Unix time in seconds instead.
        send.Click += (_, _) => _ = SendAsync(null);
        bar.PrimaryCommands.Add(send);

        var later = new AppBarButton { Label = "Send later", Icon = Chrome.Icon(Symbol.Clock) };
        later.Flyout = BuildScheduleMenu();
        bar.PrimaryCommands.Add(later);

        var attach = new AppBarButton { Label = "Attach", Icon = Chrome.Icon(Symbol.Attach) };
        attach.Click += (_, _) => _ = AttachAsync();
        bar.PrimaryCommands.Add(attach);

        // Both toggles go through SecurityChanged, which undoes a Sign click when there is no key
        // to sign with.
        sign.Click += (_, _) => SecurityChanged();
        encrypt.Click += (_, _) => SecurityChanged();
        bar.PrimaryCommands.Add(sign);
        bar.PrimaryCommands.Add(encrypt);

        var save = new AppBarButton { Label = "Save draft", Icon = Chrome.Icon(Symbol.Save) };
        save.Click += (_, _) => _ = FileDraftAsync();
        bar.PrimaryCommands.Add(save);

        var discard = new AppBarButton { Label = "Discard", Icon = Chrome.Icon(Symbol.Delete) };
        discard.Click += (_, _) => _ = DiscardAsync();
        bar.PrimaryCommands.Add(discard);

        var extras = new AppBarButton { Label = "Cc and Bcc", Icon = Chrome.Icon(Symbol.People) };
        extras.Click += (_, _) => ShowExtras(!showingExtras);
        bar.SecondaryCommands.Add(extras);

        var writeIn = new AppBarButton { Label = "Write in", Icon = Chrome.Icon(Symbol.Font) };
        var modeMenu = new MenuFlyout();
        // Formatted text starts ticked. OpenAsync and SwitchAsync retick the items through Check,
        // including when a switch is refused, so the tick always shows the actual mode.
        foreach (var (value, text) in new[] { (Mode.Rich, "Formatted text"), (Mode.Source, "HTML source"), (Mode.Plain, "Plain text") })
        {
            var item = new RadioMenuFlyoutItem { Text = text, GroupName = "compose-mode", Tag = value, IsChecked = value == Mode.Rich };
            item.Click += (_, _) => _ = SwitchAsync(value);
            modes.Add(item);
            modeMenu.Items.Add(item);
        }
        writeIn.Flyout = modeMenu;
        bar.SecondaryCommands.Add(writeIn);

        bar.SecondaryCommands.Add(new AppBarSeparator());

        var priority = new AppBarButton { Label = "Priority", Icon = Chrome.Glyph("!") };
        var priorityMenu = new MenuFlyout();
        // The Tags hold DraftRecord's priority values. OutgoingAsync reads the value back from
        // whichever item is ticked, falling back to normal.
        foreach (var (value, text) in new[] { (DraftRecord.HighPriority, "High"), (DraftRecord.NormalPriority, "Normal"), (DraftRecord.LowPriority, "Low") })
        {
            var item = new RadioMenuFlyoutItem { Text = text, GroupName = "compose-priority", Tag = value, IsChecked = value == DraftRecord.NormalPriority };
            item.Click += (_, _) => Touched();
            priorities.Add(item);
            priorityMenu.Items.Add(item);
        }
        priority.Flyout = priorityMenu;
        bar.SecondaryCommands.Add(priority);

        receipt.Click += (_, _) => Touched();
        bar.SecondaryCommands.Add(receipt);

        return bar;
    }

    /// <summary>
    /// The moments offered for sending later, and a way to pick another. Re-read
    /// on every opening, because what is worth offering depends on the time now.
    /// </summary>
    private MenuFlyout BuildScheduleMenu()
    {
        var menu = new MenuFlyout();
        // Rebuilt on every opening, so offers worked out from an earlier moment are never shown.
        menu.Opening += (_, _) => FillScheduleMenu(menu);
        FillScheduleMenu(menu);
        return menu;
    }

    private void FillScheduleMenu(MenuFlyout menu)
    {
        menu.Items.Clear();
        foreach (var (label, moment) in ScheduleOffers())
        {
            var item = new MenuFlyoutItem
            {
                Text = label + " — " + moment.LocalDateTime.ToString("ddd d MMM, HH:mm", CultureInfo.CurrentCulture)
            };
            // The moment is captured per item and sent as Unix seconds, so the message is
            // scheduled for exactly what the menu showed when it opened.
            item.Click += (_, _) => _ = SendAsync(moment.ToUnixTimeSeconds());
            menu.Items.Add(item);
        }
        menu.Items.Add(new MenuFlyoutSeparator());
        var pick = new MenuFlyoutItem { Text = "Pick a day and time…" };
        pick.Click += (_, _) => _ = ScheduleAsync();
        menu.Items.Add(pick);
    }

    /// <summary>
    /// The offers and their labels, as <see cref="Schedule.SendLaterOffers"/>
    /// gives them for the present moment.
    /// </summary>
    private static List<(string Label, DateTimeOffset At)> ScheduleOffers()
        => Schedule.SendLaterOffers(DateTimeOffset.Now);

    // The editor's own formatting, one command box above the body rather than
    // Outlook's ribbon tabs - the window is narrow enough to be somebody else's
    // half of the screen, and these eighteen commands are all there is.

    private CommandBar BuildFormatBar()
    {
        var bar = new CommandBar
        {
            Background = new SolidColorBrush(Colors.Transparent),
            DefaultLabelPosition = CommandBarDefaultLabelPosition.Collapsed,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(-8, 0, 0, 0),
            IsOpen = false
        };

        foreach (var (label, block) in new[] { ("Normal text", "p"), ("Heading 1", "h1"), ("Heading 2", "h2"), ("Heading 3", "h3"), ("Fixed width", "pre") })
            style.Items.Add(new ComboBoxItem { Content = label, Tag = block });
        // ToolbarFollows sets settingStyle while it moves the box, so only a selection by the
        // person runs formatBlock. An item without a string Tag falls back to a paragraph.
        style.SelectionChanged += (_, _) =>
        {
            if (settingStyle || style.SelectedItem is not ComboBoxItem item)
                return;
            editor.Run("formatBlock", item.Tag as string ?? "p");
        };
        bar.PrimaryCommands.Add(new AppBarElementContainer { Content = style, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 4, 0) });
        bar.PrimaryCommands.Add(bold);
        bar.PrimaryCommands.Add(italic);
        bar.PrimaryCommands.Add(underline);
        bar.PrimaryCommands.Add(strike);
        bar.PrimaryCommands.Add(new AppBarSeparator());
        bar.PrimaryCommands.Add(Palette("Text colour", Chrome.Icon(Symbol.FontColor), colour => editor.Run("foreColor", colour)));
        bar.PrimaryCommands.Add(Palette("Highlight", Chrome.Icon(Symbol.Highlight), colour => editor.Run("hiliteColor", colour)));
        bar.PrimaryCommands.Add(new AppBarSeparator());
        bar.PrimaryCommands.Add(unordered);
        bar.PrimaryCommands.Add(ordered);
        bar.PrimaryCommands.Add(FormatButton("Less indent", Chrome.Glyph("⇤"), () => editor.Run("outdent")));
        bar.PrimaryCommands.Add(FormatButton("More indent", Chrome.Glyph("⇥"), () => editor.Run("indent")));
        bar.PrimaryCommands.Add(quoted);
        bar.PrimaryCommands.Add(new AppBarSeparator());

        var align = new AppBarButton { Label = "Alignment", Icon = Chrome.Icon(Symbol.AlignLeft) };
        var alignMenu = new MenuFlyout();
        // The four alignment commands go straight to the editor. Unlike the toggles, nothing ticks
        // the current alignment.
        foreach (var (label, command) in new[] { ("Left", "justifyLeft"), ("Centre", "justifyCenter"), ("Right", "justifyRight"), ("Justified", "justifyFull") })
        {
            var item = new MenuFlyoutItem { Text = label };
            item.Click += (_, _) => editor.Run(command);
            alignMenu.Items.Add(item);
        }
        align.Flyout = alignMenu;
        bar.PrimaryCommands.Add(align);

        bar.PrimaryCommands.Add(FormatButton("Link", Chrome.Icon(Symbol.Link), ShowLinkEditor));
        bar.PrimaryCommands.Add(FormatButton("Line across the page", Chrome.Glyph("―"), () => editor.Run("insertHorizontalRule")));
        bar.PrimaryCommands.Add(FormatButton("Clear formatting", Chrome.Icon(Symbol.Clear), () => editor.Run("removeFormat")));
        bar.PrimaryCommands.Add(new AppBarSeparator());
        bar.PrimaryCommands.Add(FormatButton("Undo", Chrome.Icon(Symbol.Undo), () => editor.Run("undo")));
        bar.PrimaryCommands.Add(FormatButton("Redo", Chrome.Icon(Symbol.Redo), () => editor.Run("redo")));

        return bar;
    }

    private static AppBarButton FormatButton(string label, IconElement icon, Action invoke)
    {
        var button = new AppBarButton { Label = label, Icon = icon };
        ToolTipService.SetToolTip(button, label);
        button.Click += (_, _) => invoke();
        return button;
    }

    private static AppBarToggleButton FormatToggle(string label, IconElement icon, Action invoke)
    {
        var button = new AppBarToggleButton { Label = label, Icon = icon };
        ToolTipService.SetToolTip(button, label);
        button.Click += (_, _) => invoke();
        return button;
    }

    /// <summary>
    /// A palette rather than a free colour entry: somebody writing an email
    /// wants a colour that will look passable to somebody else, which a wheel
    /// does not guarantee.
    /// </summary>
    private static AppBarButton Palette(string label, IconElement icon, Action<string> pick)
    {
        // Twenty fixed swatches, laid out by the flow panel within its maximum width.
        var colours = new[]
        {
            "#000000", "#404040", "#808080", "#c0c0c0", "#ffffff",
            "#c42b1c", "#d13438", "#ca5010", "#f7630c", "#fce100",
            "#107c10", "#0f7b0f", "#00b294", "#038387", "#0f6cbd",
            "#0078d4", "#8764b8", "#744da9", "#e3008c", "#881798"
        };
        var grid = new FlowPanel { Gap = 4, MaxWidth = 168 };
        foreach (var colour in colours)
        {
            var swatch = new Button { Width = 26, Height = 26, Padding = new Thickness(0), MinWidth = 0, CornerRadius = new CornerRadius(3), Background = new SolidColorBrush(Parse(colour)) };
            ToolTipService.SetToolTip(swatch, colour);
            swatch.Click += (_, _) => pick(colour);
            grid.Children.Add(swatch);
        }
        var none = new Button { Content = "No colour", HorizontalAlignment = HorizontalAlignment.Stretch };
        // The No colour button sends a value that depends on the label: transparent for Highlight,
        // and the same value as the first swatch for any other palette.
        none.Click += (_, _) => pick(label == "Highlight" ? "transparent" : "#000000");
        var panel = new StackPanel { Spacing = 8, Width = 176 };
        panel.Children.Add(grid);
        panel.Children.Add(none);
        var button = new AppBarButton { Label = label, Icon = icon, Flyout = new Flyout { Content = panel } };
        ToolTipService.SetToolTip(button, label);
        return button;
    }

    /// <summary>
    /// Reads three pairs of hex digits after an optional '#', at full opacity. For example,
    /// "#1a2b3c" gives red 0x1a, green 0x2b and blue 0x3c.
    /// </summary>
    private static Windows.UI.Color Parse(string hex)
    {
        var clean = hex.TrimStart('#');
        return Windows.UI.Color.FromArgb(255,
            byte.Parse(clean[..2], NumberStyles.HexNumber, CultureInfo.InvariantCulture),
            byte.Parse(clean[2..4], NumberStyles.HexNumber, CultureInfo.InvariantCulture),
            byte.Parse(clean[4..6], NumberStyles.HexNumber, CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// A window, not a page: a draft is not same-window navigation, and a
    /// message goes out while the person who is writing is still free to read
    /// another one. Sized to part of the screen it opens on.
    /// </summary>
    private void SizeWindow()
    {
        try
        {
            // Measured against the work area of the display the window is on, falling back to the
            // primary display.
            var area = Microsoft.UI.Windowing.DisplayArea.GetFromWindowId(AppWindow.Id, Microsoft.UI.Windowing.DisplayAreaFallback.Primary);
            // 62% of the work width, clamped to 560..1040. A 1920-wide work area gives 1190,
            // capped to 1040; an 800-wide one gives 496, raised to 560.
            int width = Math.Min(1040, Math.Max(560, (int)(area.WorkArea.Width * .62)));
            // 78% of the work height, clamped to 460..880. A 1040-high work area gives 811, which
            // is kept as it is.
            int height = Math.Min(880, Math.Max(460, (int)(area.WorkArea.Height * .78)));
            AppWindow.Resize(new SizeInt32(width, height));
        }
        catch (Exception) { }
    }

    private async void FirstActivation(object sender, WindowActivatedEventArgs args)
    {
        // Unhooked first, so coming back to this window later does not load the draft a second
        // time. Being async void, its errors are caught here and shown in the notice bar.
        Activated -= FirstActivation;
        try { await OpenAsync(); }
        catch (Exception ex) { Say(InfoBarSeverity.Error, "This message could not be opened", MainWindow.Describe(ex)); }
    }

    private async Task OpenAsync()
    {
        Busy(true);

        try
        {
            // Failing to list identities does not stop the window. It opens with none, the From
            // row hidden and no signature.
            identities = await Task.Run(() => MailCore.IdentityList(account.Id));
        }
        catch (Exception) { identities = new(); }

        // Prefers the draft's own identity, then the default one, then the first. The result is
        // null when the list is empty.
        identity = identities.FirstOrDefault(one => one.Id == carried.IdentityId)
            ?? identities.FirstOrDefault(one => one.IsDefault) ?? identities.FirstOrDefault();
        foreach (var one in identities)
            from.Items.Add(new ComboBoxItem { Content = one.Display, Tag = one });
        // FindIndex returns -1 when identity is null or not in the list, and Math.Max turns that
        // into the first item.
        from.SelectedIndex = Math.Max(0, identities.FindIndex(one => one.Id == identity?.Id));
        // Subscribed after the initial selection, while loading is still true, so setting up the
        // box does not count as a change of sender.
        from.SelectionChanged += IdentityChanged;
        // With one identity there is nothing to choose, so the From row appears only when there
        // are two or more.
        identityRow.Visibility = identities.Count > 1 ? Visibility.Visible : Visibility.Collapsed;

        to.Set(carried.To);
        cc.Set(carried.Cc);
        bcc.Set(carried.Bcc);
        subject.Text = carried.Subject;
        attachments.AddRange(carried.Attachments);
        // Cc and Bcc are opened at once only when the draft already uses one of them.
        ShowExtras(carried.Cc.Count > 0 || carried.Bcc.Count > 0);

        Check(priorities, carried.Priority);
        receipt.IsChecked = carried.RequestReceipt;

        await OpenSecurityAsync();

        Title = carried.Subject.Trim().Length > 0 ? carried.Subject.Trim() : "New message";

        // False means the editor could not start. The editor's events are then never hooked, and
        // asking for formatted text later is refused in SwitchAsync.
        var started = await editor.StartAsync();
        if (!started)
        {
            // Without the runtime the message starts in plain text with the
            // reason said at once, rather than opening a window that does
            // nothing when somebody reaches for bold.
            mode = Mode.Plain;
            Check(modes, Mode.Plain);
            Say(InfoBarSeverity.Warning, "Formatting is not available on this PC", "The WebView2 runtime is missing, so this message is being written as plain text.");
        }
        else
        {
            editor.Changed += EditorChanged;
            editor.StateChanged += ToolbarFollows;
            editor.Dropped += FileDroppedOnMessage;
            // A draft with text but no HTML reopens in plain text. Anything else, including a
            // wholly empty draft, reopens in the formatted editor.
            mode = string.IsNullOrEmpty(carried.Html) && carried.Text.Trim().Length > 0 ? Mode.Plain : Mode.Rich;
            Check(modes, mode);
        }

        // In plain mode, SignedText adds this identity's signature block to the body unless the
        // body already holds it.
        if (mode == Mode.Rich)
        {
            // The stored HTML is loaded first, and then SwapSignature is given this identity's
            // signature.
            editor.Load(carried.Html);
            editor.SwapSignature(SignatureBody(identity));
        }
        else
            // A formatted draft keeps no text of its own, so without the runtime its words come from its HTML.
            plain.Text = SignedText(string.IsNullOrEmpty(carried.Html) || carried.Text.Trim().Length > 0
                ? carried.Text : MailText.ToPlain(MailText.WithoutSignature(carried.Html, out _)), identity);
        ApplyMode();

        // loading is cleared only after every field is filled, and the TextChanged handlers are
        // added after that. Nothing done while opening schedules a save.
        RedrawFiles();
        Busy(false);
        loading = false;

        // The cursor goes to the first thing still to fill in: the recipients,
        // then the subject. A reply lands in the body, because the recipients
        // and the subject are there already.
        if (carried.To.Count == 0)
            to.Focus();
        else if (carried.Subject.Trim().Length == 0)
            subject.Focus(FocusState.Programmatic);
        else if (mode == Mode.Rich)
            editor.Focus();

        // The title follows the trimmed subject, and reads "New message" while the subject is
        // blank.
        subject.TextChanged += (_, _) => { Title = subject.Text.Trim().Length > 0 ? subject.Text.Trim() : "New message"; Touched(); };
        source.TextChanged += (_, _) => Touched();
        plain.TextChanged += (_, _) => Touched();

        // The first check runs a second after opening, so size and encryption warnings can show
        // before any edit.
        Measure();
    }

    /// <summary>
    /// Called by the editor when a file is dropped onto the body. The file is added to the
    /// attachment list with a chip, and the change is saved like any other edit.
    /// </summary>
    private void FileDroppedOnMessage(DroppedFile file)
    {
        attachments.Add(new OutgoingAttachment(file.Filename, file.MimeType, file.DataBase64));
        RedrawFiles();
        Touched();
        Say(InfoBarSeverity.Success, file.Filename + " attached", string.Empty);
    }

    // ----- security ------------------------------------------------------

    /// <summary>
    /// What the message asks for, or the account's stored defaults when it asks
    /// for nothing yet, and whether there is a key to sign with.
    /// </summary>
    private async Task OpenSecurityAsync()
    {
        // The draft's own choice wins. Only a draft that carries no security settings asks for the
        // account's stored defaults.
        var wanted = carried.Security;
        if (wanted == null)
        {
            wanted = await Task.Run(() => Security.StoredDefaults(account.Id));
        }
        // Kept in protocol and put into every DraftSecurity that Wanted builds. The toolbar has no
        // control that changes it.
        protocol = Security.DefaultProtocol(wanted.Protocol);

        sign.IsChecked = wanted.Sign;
        encrypt.IsChecked = wanted.Encrypt;
        try
        {
            var keys = await Task.Run(() => MailCore.KeyList(account.Id));
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Signing filters the account's keys for ones usable at the current Unix time. Any
            // match makes the message signable.
            signable = Security.Signing(keys, account.Id, now).Count > 0;
        }
        catch (Exception) { signable = true; }
        ShowSecurity();
    }

    private void SecurityChanged()
    {
        // Turning Sign on with no key is undone at once, with a notice. It then counts as no
        // change: no save and no check are scheduled.
        if (sign.IsChecked == true && !signable)
        {
            sign.IsChecked = false;
            Say(InfoBarSeverity.Warning, "There is no key to sign as " + account.Email,
                "Make one under Settings → Keys, and this message can be signed with it.");
            return;
        }
        // An accepted change redraws the banners, schedules a save and runs the check again, whose
        // Unencryptable list feeds the noKeys banner.
        ShowSecurity();
        Touched();
        Measure();
    }

    /// <summary>
    /// What encryption would come to, read from the last check. The note about
    /// the subject is always shown when it is on: an encrypted message still
    /// hands whoever passes it the subject line.
    /// </summary>
    private void ShowSecurity()
    {
        bool wanted = encrypt.IsChecked == true;
        clearSubject.Visibility = wanted ? Visibility.Visible : Visibility.Collapsed;
        if (!wanted)
        {
            noKeys.Visibility = Visibility.Collapsed;
            return;
        }

        // Before any check, or after one that threw, the list is empty and the noKeys banner stays
        // hidden even with encryption on.
        var blocked = weighed?.Unencryptable ?? [];
        noKeys.Message = Security.CannotEncryptTo(blocked);
        noKeys.Visibility = blocked.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// What the toolbar is showing, which is what sending is told; null when
    /// nothing is asked for.
    /// </summary>
    private DraftSecurity Wanted()
    {
        // With both toggles off, WantsAnything is false and the draft carries null rather than an
        // all-false record.
        var wanted = new DraftSecurity(sign.IsChecked == true, encrypt.IsChecked == true, protocol);
        return wanted.WantsAnything ? wanted : null;
    }

    /// <summary>
    /// Compares each Tag with Equals, so a Mode Tag matches a boxed Mode and a string Tag matches
    /// an equal string. A value no item holds leaves every item unticked.
    /// </summary>
    private static void Check<T>(List<RadioMenuFlyoutItem> items, T wanted)
    {
        foreach (var item in items)
            item.IsChecked = Equals(item.Tag, wanted);
    }

    // ----- the From field ------------------------------------------------

    private async void IdentityChanged(object sender, SelectionChangedEventArgs args)
    {
        // Ignored while loading, and when the selected item holds no identity.
        if (loading || (from.SelectedItem as ComboBoxItem)?.Tag is not IdentityRecord picked)
            return;

        var previous = identity;
        identity = picked;
        // Picking the same identity again still counts as an edit. Only the signature swap below
        // needs a different one.
        Touched();

        if (previous == null || previous.Id == picked.Id)
            return;

        if (mode == Mode.Rich)
        {
            editor.SwapSignature(SignatureBody(picked));
            // A short pause before editor.Signature is read after the swap request. If it then
            // reads Edited, the person is told that the hand-edited signature was kept.
            await Task.Delay(120);
            if (editor.Signature == SignatureState.Edited)
            {
                Say(InfoBarSeverity.Informational, "The signature was left as you wrote it",
                    "This message is from " + picked.Email + " now. The signature underneath it is the one you edited, not that address's.");
                return;
            }
        }
        else
        {
            // A null result means the old block is no longer in the text exactly as it was
            // written, so the text is left alone.
            var swapped = SwapPlainSignature(PlainText, previous, picked);
            if (swapped == null)
            {
                Say(InfoBarSeverity.Informational, "The signature was left as you wrote it",
                    "This message is from " + picked.Email + " now. The signature underneath it is the one you edited, not that address's.");
                return;
            }
            plain.Text = swapped;
        }

        Say(InfoBarSeverity.Informational, "This message is from " + picked.Email, string.Empty);
    }

    /// <summary>
    /// An identity's own signature wins. With none of its own the default
    /// identity falls back to the account's plain signature.
    ///
    /// A non-blank HTML signature is taken as it is, whatever the plain-text
    /// one holds; a plain one is escaped and its line breaks kept.
    /// </summary>
    private string SignatureBody(IdentityRecord one)
    {
        if (one == null)
            return string.Empty;
        // A non-blank HTML value is trimmed and returned as it is. Otherwise plain text is escaped
        // and its newlines become <br>, so "A\nB" becomes "A<br>B".
        if (one.SignatureHtml is { } html && html.Trim().Length > 0)
            return html.Trim();
        var text = one.SignatureText;
        // Only the default identity borrows the account's signature, and only when its own plain
        // signature is blank.
        if (string.IsNullOrWhiteSpace(text) && one.IsDefault)
            text = account.Signature;
        return string.IsNullOrWhiteSpace(text) ? string.Empty : MailText.Escape(text.TrimEnd()).Replace("\n", "<br>");
    }

    /// <summary>
    /// Unlike SignatureBody, this returns null rather than empty when there is nothing. It also
    /// normalises line ends to '\n', so the result can be matched against PlainText.
    /// </summary>
    private string SignatureText(IdentityRecord one)
    {
        if (one == null)
            return null;
        var text = one.SignatureText;
        // When SignatureHtml is set, the identity is in HTML mode and plain text
        // does not fall back to the account-level plain signature.
        if (string.IsNullOrWhiteSpace(text) && one.IsDefault && one.SignatureHtml == null)
            text = account.Signature;
        return string.IsNullOrWhiteSpace(text) ? null : text.TrimEnd().ReplaceLineEndings("\n");
    }

    private string SignatureBlock(IdentityRecord one)
    {
        var text = SignatureText(one);
        // Adds the dash-dash-space divider line. A signature "Thanks\nTeam" gives "--
        // \nThanks\nTeam".
        return text == null ? null : "-- \n" + text;
    }

    /// <summary>
    /// What a plain-text message carries under its divider for this identity.
    /// It goes above a quoted reply, where <see cref="MailText.QuoteStart"/>
    /// finds one, and at the end otherwise.
    /// </summary>
    private string SignedText(string body, IdentityRecord one)
    {
        var block = SignatureBlock(one);
        // Returns the body unchanged when there is no signature or the exact block is already in
        // it, so calling it again never adds a second copy.
        if (block == null || body.Contains(block, StringComparison.Ordinal))
            return body;
        // With a quote found at index 40, the text before it is trimmed, then come two newlines,
        // the block, two newlines and the quote from index 40 on. Without a quote, the block goes
        // at the end followed by one newline.
        var at = MailText.QuoteStart(body);
        return at is { } place
            ? body[..place].TrimEnd() + "\n\n" + block + "\n\n" + body[place..]
            : body.TrimEnd() + "\n\n" + block + "\n";
    }

    /// <summary>
    /// Swaps one identity's plain signature for another's in place. Null when
    /// the old one is no longer there as it was written.
    /// </summary>
    private string SwapPlainSignature(string body, IdentityRecord was, IdentityRecord now)
    {
        var block = SignatureBlock(was);
        // With no old block there is nothing to take out, so the new identity's block is simply
        // added.
        if (block == null)
            return SignedText(body, now);

        // An ordinal, exact match. Any edit inside the old block makes it unfindable.
        var at = body.IndexOf(block, StringComparison.Ordinal);
        if (at < 0)
            return null;

        var without = body.Remove(at, block.Length);
        var replacement = SignatureBlock(now);
        // If the new identity has no signature, the old block is removed and nothing goes in its
        // place.
        return replacement == null ? without : without.Insert(at, replacement);
    }

    private string SignatureMarkup()
    {
        // Empty when the identity has no signature, so no divider is written without one.
        var body = SignatureBody(identity);
        // &nbsp; keeps the space after the two dashes, which HTML would drop at the end of a line.
        return body.Length == 0 ? string.Empty : "<div class=\"nail-signature\">--&nbsp;<br>" + body + "</div>";
    }

    /// <summary>
    /// Takes this identity's block out of a plain body before it is turned into HTML. Callers then
    /// add the signature again as markup, through SignatureMarkup or SwapSignature.
    /// </summary>
    private string WithoutPlainSignature(string body)
    {
        var block = SignatureBlock(identity);
        if (block == null)
            return body;
        var at = body.IndexOf(block, StringComparison.Ordinal);
        return at < 0 ? body : body.Remove(at, block.Length).TrimEnd();
    }

    private void ShowExtras(bool wanted)
    {
        // Showing the rows moves focus to Cc. Hiding them leaves Cc and Bcc as they are, and they
        // are still sent.
        showingExtras = wanted;
        extraRows.Visibility = wanted ? Visibility.Visible : Visibility.Collapsed;
        if (wanted)
            cc.Focus();
    }

    // ----- switching between rich text and plain -------------------------

    private async Task SwitchAsync(Mode wanted)
    {
        if (wanted == mode)
            return;

        // Asking for the editor when it never started is refused, and the tick goes back to the
        // current mode.
        if (wanted == Mode.Rich && !editor.Ready)
        {
            Check(modes, mode);
            Say(InfoBarSeverity.Warning, "Formatting is not available on this PC", "The WebView2 runtime is missing.");
            return;
        }

        // The body is read as HTML whatever the current mode, so the check below can tell whether
        // there is any HTML to lose.
        var html = await CurrentHtmlAsync();

        if (wanted == Mode.Plain)
        {
            // From the editor its own text is used; from source the HTML is converted.
            // Non-breaking spaces become ordinary spaces either way.
            var flattened = (mode == Mode.Rich ? editor.Text : MailText.ToPlain(html)).Replace('\u00A0', ' ');
            // Asked at most once per window, and not at all when the HTML is blank. Refusing
            // reticks the old mode and changes nothing.
            if (!warnedAboutPlain && html.Trim().Length > 0)
            {
                if (!await AskAsync("Make this a plain-text message?", "Bold, colours, lists, links and any pictures in the body are lost. Files attached to the message are kept.", "Make it plain text"))
                {
                    Check(modes, mode);
                    return;
                }
                warnedAboutPlain = true;
            }
            plain.Text = SignedText(flattened.TrimEnd(), identity);
            mode = Mode.Plain;
        }
        else if (wanted == Mode.Source)
        {
            // From plain text, the signature block is stripped, the text converted to HTML and the
            // HTML signature appended. From the editor, its current markup is shown as it is.
            source.Text = mode == Mode.Plain ? MailText.FromPlain(WithoutPlainSignature(PlainText)) + SignatureMarkup() : await editor.MarkupAsync();
            mode = Mode.Source;
        }
        else
        {
            var currentHtml = mode == Mode.Plain ? MailText.FromPlain(WithoutPlainSignature(PlainText)) : source.Text;
            // Only a move from source to the editor is checked. MailText.Dropped lists what the
            // editor would take out, and the person can stay in source instead.
            if (mode == Mode.Source && MailText.Dropped(currentHtml) is { Count: > 0 } gone
                && !await AskAsync("The editor cannot keep all of this",
                    "A message may not carry " + string.Join(", ", gone) + ", so the editor takes them out. Your HTML is still here until you switch — go back to HTML source to keep it as it is.",
                    "Switch anyway"))
            {
                Check(modes, mode);
                return;
            }

            // Loads the HTML and then gives the editor this identity's signature, in the same
            // order as OpenAsync.
            editor.Load(currentHtml);
            editor.SwapSignature(SignatureBody(identity));
            mode = Mode.Rich;
        }

        // Every completed switch reticks the menu, swaps the visible surface and schedules a save.
        Check(modes, mode);
        ApplyMode();
        Touched();
    }

    private void ApplyMode()
    {
        editor.View.Visibility = mode == Mode.Rich ? Visibility.Visible : Visibility.Collapsed;
        source.Visibility = mode == Mode.Source ? Visibility.Visible : Visibility.Collapsed;
        plain.Visibility = mode == Mode.Plain ? Visibility.Visible : Visibility.Collapsed;
        format.Visibility = mode == Mode.Rich ? Visibility.Visible : Visibility.Collapsed;
        // The white background goes with the formatted editor; the text boxes get the theme's
        // field colour.
        editorHost.Background = mode == Mode.Rich ? new SolidColorBrush(Colors.White) : Chrome.Field();
        // The chips are drawn again, so "Show it in the message" is offered only in formatted text.
        RedrawFiles();
    }

    private async Task<string> CurrentHtmlAsync()
    {
        // Source mode returns the text as typed. Plain mode converts PlainText with its signature
        // block still in it.
        if (mode != Mode.Rich)
            return mode == Mode.Source ? source.Text : MailText.FromPlain(PlainText);
        // harvesting stays true for the whole flush, and is cleared even if the flush throws, so
        // changes reported during it are not taken as edits.
        harvesting = true;
        try { await editor.FlushAsync(); }
        finally { harvesting = false; }
        return editor.Html;
    }

    /// <summary>
    /// An edit reported by <see cref="ComposeEditor.Changed"/> counts as a
    /// change, except while this window is fetching the editor's contents.
    /// </summary>
    private void EditorChanged()
    {
        if (harvesting)
            return;
        Touched();
    }

    private void ToolbarFollows(EditorState state)
    {
        bold.IsChecked = state.Bold;
        italic.IsChecked = state.Italic;
        underline.IsChecked = state.Underline;
        strike.IsChecked = state.Strike;
        ordered.IsChecked = state.Ordered;
        unordered.IsChecked = state.Unordered;
        quoted.IsChecked = state.Quoted;

        settingStyle = true;
        // An empty block name counts as a paragraph. A block not in the list leaves the box where
        // it was.
        var wanted = state.Block.Length == 0 ? "p" : state.Block;
        for (int i = 0; i < style.Items.Count; i++)
            if (style.Items[i] is ComboBoxItem item && (item.Tag as string) == wanted)
            {
                style.SelectedIndex = i;
                break;
            }
        settingStyle = false;
    }

    // ----- links ---------------------------------------------------------

    private void ShowLinkEditor()
    {
        // Links exist only in the formatted editor, so the shortcut and the button do nothing in
        // the other modes.
        if (mode != Mode.Rich)
            return;

        var address = new TextBox { Header = "Address", PlaceholderText = "https://", Width = 300 };
        var label = new TextBox { Header = "Text to show", Width = 300 };
        var add = new Button { Content = "Add link" };
        var remove = new Button { Content = "Remove link" };
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(address);
        panel.Children.Add(label);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        actions.Children.Add(add);
        actions.Children.Add(remove);
        panel.Children.Add(actions);

        var flyout = new Flyout { Content = panel };
        add.Click += (_, _) =>
        {
            var url = address.Text.Trim();
            if (url.Length == 0)
                return;
            if (!url.Contains(':'))
                url = "https://" + url;
            editor.Link(url, label.Text.Trim().Length == 0 ? null : label.Text.Trim());
            flyout.Hide();
        };
        remove.Click += (_, _) => { editor.Unlink(); flyout.Hide(); };
        flyout.ShowAt(editorHost);
        address.Focus(FocusState.Programmatic);
    }

    // ----- files ---------------------------------------------------------

    private async Task AttachAsync()
    {
        var picker = new FileOpenPicker { SuggestedStartLocation = PickerLocationId.DocumentsLibrary };
        picker.FileTypeFilter.Add("*");
        // A picker opened from a desktop window needs that window's handle before it can show.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, Handle);
        IReadOnlyList<Windows.Storage.StorageFile> picked;
        try
        {
            picked = await picker.PickMultipleFilesAsync();
        }
        catch (Exception ex) { Say(InfoBarSeverity.Error, "That file could not be opened", MainWindow.Describe(ex)); return; }
        // A cancelled pick gives no files, and nothing is added or saved.
        if (picked is { Count: > 0 })
            await AddFilesAsync(picked);
    }

    private void OfferDrop(DragEventArgs args, string caption)
    {
        if (!args.DataView.Contains(StandardDataFormats.StorageItems))
            return;
        args.AcceptedOperation = DataPackageOperation.Copy;
        // Setting the caption can throw; the drop is accepted either way.
        try { args.DragUIOverride.Caption = caption; args.DragUIOverride.IsGlyphVisible = true; }
        catch (Exception) { }
        args.Handled = true;
    }

    private async Task TakeDropAsync(DragEventArgs args)
    {
        if (!args.DataView.Contains(StandardDataFormats.StorageItems))
            return;
        args.Handled = true;
        // The deferral keeps the drag data available across the awaits and is completed whatever
        // happens.
        var deferral = args.GetDeferral();
        try
        {
            var items = await args.DataView.GetStorageItemsAsync();
            // Only files are kept. Dropped folders fall out of the OfType filter, and an
            // all-folder drop adds nothing.
            await AddFilesAsync(items.OfType<Windows.Storage.StorageFile>().ToList());
        }
        catch (Exception ex) { Say(InfoBarSeverity.Error, "That could not be added", MainWindow.Describe(ex)); }
        finally { deferral.Complete(); }
    }

    private async Task AddFilesAsync(IReadOnlyList<Windows.Storage.StorageFile> found)
    {
        if (found.Count == 0)
            return;
        Busy(true);
        var added = 0;
        var refused = new List<string>();
        // Each file is read on its own, so an unreadable file is named in the warning while the
        // rest are still attached.
        foreach (var file in found)
        {
            try
            {
                attachments.Add(await ReadAsync(file));
                added++;
            }
            catch (Exception)
            {
                refused.Add(file.Name);
            }
        }
        Busy(false);

        RedrawFiles();
        Touched();
        // A warning about refused files takes the notice bar instead of the success message. With
        // three files picked and one refused, only the refusal is shown.
        if (refused.Count > 0)
            Say(InfoBarSeverity.Warning, refused.Count == 1 ? refused[0] + " could not be read" : $"{refused.Count} files could not be read", "They may be open in another program, or on a drive this PC cannot reach.");
        else if (added > 0)
            Say(InfoBarSeverity.Success, added == 1 ? "One file attached" : $"{added} files attached", string.Empty);
    }

    /// <summary>
    /// Read whole and carried as base64, because the draft is kept as text and
    /// an attachment need not be.
    /// </summary>
    private static async Task<OutgoingAttachment> ReadAsync(Windows.Storage.StorageFile file)
    {
        // The whole file is read into memory before encoding. Base64 makes the stored text about
        // four thirds of the file's size.
        var buffer = await Windows.Storage.FileIO.ReadBufferAsync(file);
        var bytes = new byte[buffer.Length];
        using (var reader = DataReader.FromBuffer(buffer))
            reader.ReadBytes(bytes);
        return new OutgoingAttachment(file.Name, MimeOf(file), Convert.ToBase64String(bytes));
    }

    private static string MimeOf(Windows.Storage.StorageFile file)
    {
        // The system's content type is used when it looks like type/subtype. Otherwise the
        // lower-cased extension decides, and anything unlisted goes as application/octet-stream.
        if (!string.IsNullOrWhiteSpace(file.ContentType) && file.ContentType.Contains('/'))
            return file.ContentType;
        return (file.FileType ?? string.Empty).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            ".bmp" => "image/bmp",
            ".svg" => "image/svg+xml",
            ".pdf" => "application/pdf",
            ".txt" or ".log" or ".md" => "text/plain",
            ".csv" => "text/csv",
            ".htm" or ".html" => "text/html",
            ".zip" => "application/zip",
            ".ics" => "text/calendar",
            ".doc" => "application/msword",
            ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
            ".xls" => "application/vnd.ms-excel",
            ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            ".ppt" => "application/vnd.ms-powerpoint",
            ".pptx" => "application/vnd.openxmlformats-officedocument.presentationml.presentation",
            _ => "application/octet-stream"
        };
    }

    private void RedrawFiles()
    {
        files.Children.Clear();
        foreach (var part in attachments)
            files.Children.Add(FileChip(part));
        filesHost.Visibility = attachments.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private FrameworkElement FileChip(OutgoingAttachment part)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        content.Children.Add(new TextBlock { Text = KindOf(part.MimeType), FontSize = 15, VerticalAlignment = VerticalAlignment.Center });
        var names = new StackPanel();
        names.Children.Add(new TextBlock { Text = part.Filename, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 220 });
        names.Children.Add(new TextBlock
        {
            Text = (part.IsInline ? Chrome.Size(part.Bytes) + " · in the message" : Chrome.Size(part.Bytes)),
            FontSize = 11,
            Opacity = .7
        });
        content.Children.Add(names);

        var remove = new Button { Content = new TextBlock { Text = "×", FontSize = 15, Margin = new Thickness(0, -2, 0, 0) }, Padding = new Thickness(4, 0, 4, 0), MinWidth = 0, BorderThickness = new Thickness(0), Background = new SolidColorBrush(Colors.Transparent), VerticalAlignment = VerticalAlignment.Center };
        ToolTipService.SetToolTip(remove, "Take " + part.Filename + " off");
        // Removing redraws the chips and schedules a save, the same as the Remove item in the
        // chip's menu.
        remove.Click += (_, _) => { attachments.Remove(part); RedrawFiles(); Touched(); };
        content.Children.Add(remove);

        // Clicking a chip does nothing of its own; what can be done with the
        // file is in its context menu.
        var chip = new Button { Content = content, Padding = new Thickness(8, 4, 4, 4) };
        ToolTipService.SetToolTip(chip, $"{part.Filename} — {part.MimeType}, {Chrome.Size(part.Bytes)}");

        var menu = new MenuFlyout();
        // Offered only for images, and only in formatted text. ApplyMode redraws the chips so that
        // the menu follows the mode.
        if (part.MimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase) && mode == Mode.Rich)
        {
            var embed = new MenuFlyoutItem { Text = "Show it in the message" };
            embed.Click += (_, _) =>
            {
                // The picture goes into the body as a data URI built from the stored base64, and
                // leaves the attachment list.
                editor.InsertImage("data:" + part.MimeType + ";base64," + part.DataBase64);
                attachments.Remove(part);
                RedrawFiles();
                Touched();
            };
            menu.Items.Add(embed);
        }
        var save = new MenuFlyoutItem { Text = "Save a copy…" };
        save.Click += (_, _) => _ = SaveCopyAsync(part);
        menu.Items.Add(save);
        var drop = new MenuFlyoutItem { Text = "Remove" };
        drop.Click += (_, _) => { attachments.Remove(part); RedrawFiles(); Touched(); };
        menu.Items.Add(drop);
        chip.ContextFlyout = menu;
        return chip;
    }

    private static string KindOf(string mime)
    {
        // Lower-cased first, and the arms are tried in order, so every image/, audio/, video/ and
        // text/ type gets its glyph. Anything else unlisted gets the plain box.
        var lower = mime.ToLowerInvariant();
        return lower switch
        {
            _ when lower.StartsWith("image/", StringComparison.Ordinal) => "🖼",
            _ when lower.StartsWith("audio/", StringComparison.Ordinal) => "♪",
            _ when lower.StartsWith("video/", StringComparison.Ordinal) => "▶",
            "application/pdf" => "▤",
            _ when lower.StartsWith("text/", StringComparison.Ordinal) => "≡",
            "application/zip" or "application/x-zip-compressed" => "▩",
            _ => "□"
        };
    }

    private async Task SaveCopyAsync(OutgoingAttachment part)
    {
        var picker = new FileSavePicker { SuggestedStartLocation = PickerLocationId.Downloads };
        WinRT.Interop.InitializeWithWindow.Initialize(picker, Handle);
        // The picker offers only the file's own extension, or "." for a name without one, and
        // suggests the name without its extension.
        var extension = System.IO.Path.GetExtension(part.Filename);
        picker.FileTypeChoices.Add(string.IsNullOrEmpty(extension) ? "File" : extension.TrimStart('.').ToUpperInvariant(),
            new List<string> { string.IsNullOrEmpty(extension) ? "." : extension });
        picker.SuggestedFileName = System.IO.Path.GetFileNameWithoutExtension(part.Filename);
        try
        {
            var saved = await picker.PickSaveFileAsync();
            // A cancelled picker returns null, and nothing is written.
            if (saved == null)
                return;
            await Windows.Storage.FileIO.WriteBytesAsync(saved, Convert.FromBase64String(part.DataBase64));
            Say(InfoBarSeverity.Success, "Saved " + saved.Name, string.Empty);
        }
        catch (Exception ex) { Say(InfoBarSeverity.Error, "That could not be saved", MainWindow.Describe(ex)); }
    }

    // ----- drafts, sending and closing ----------------------------------

    private void Touched()
    {
        // Changes while loading are ignored entirely, including the check.
        if (loading)
            return;
        // The timer is made on first use. If it fires while a save is still running, it restarts
        // itself and tries again after another delay, so timed saves never overlap. Timed saves
        // pass commit: false, leaving half-typed addresses alone.
        autosave ??= NewTimer(AutosaveDelay, () => { if (saving.IsCompleted) saving = KeepAsync(commit: false); else autosave?.Start(); });
        // Stop then Start resets the countdown, so the save comes two seconds after the last
        // change rather than the first.
        autosave.Stop();
        autosave.Start();
        Measure();
    }

    private void Measure()
    {
        // Made on first use and restarted the same way, so the check runs one second after the
        // last change.
        measure ??= NewTimer(MeasureDelay, () => _ = MeasureAsync());
        measure.Stop();
        measure.Start();
    }

    private DispatcherQueueTimer NewTimer(TimeSpan interval, Action tick)
    {
        var timer = DispatcherQueue.CreateTimer();
        timer.Interval = interval;
        // One-shot, so each timer fires once per restart.
        timer.IsRepeating = false;
        timer.Tick += (_, _) => tick();
        return timer;
    }

    /// <summary>
    /// Saved quietly as a draft, so quitting now and reopening it is not how
    /// anything is lost. Nothing is written while a new message is still empty.
    /// False, with the reason shown, when the draft could not be stored.
    /// </summary>
    private async Task<bool> KeepAsync(bool commit = true)
    {
        // Until the draft is in the window there is nothing of it to save, and saving would
        // store it without its body.
        if (loading)
            return true;
        try
        {
            var one = await OutgoingAsync(commit);
            // A message never stored and with nothing in it is reported as kept without writing
            // anything. Once a draft exists, even an emptied one is saved.
            if (draftId == null && Blank(one))
                return true;
            // The id is copied before the background call, so the task works with the value from
            // the moment it started.
            var known = draftId;
            var saved = await Task.Run(() => MailCore.DraftSave(account.Id, known, one));
            // The first save turns a new message into a stored draft, and every later save updates
            // that one.
            draftId = saved.DraftId;
            savedAt = "Draft saved " + DateTime.Now.ToString("HH:mm");
            status.Text = Summary();
            return true;
        }
        catch (Exception ex)
        {
            Say(InfoBarSeverity.Error, "This draft was not saved", MainWindow.Describe(ex));
            return false;
        }
    }

    private async Task MeasureAsync()
    {
        try
        {
            // The check uses the uncommitted message, like the timed save. A failed check clears
            // the last report, which hides the noKeys banner.
            var latest = await OutgoingAsync(commit: false);
            weighed = await Task.Run(() => MailCore.DraftCheck(account.Id, latest));
        }
        catch (Exception) { weighed = null; }
        status.Text = Summary();
        ShowSecurity();
    }

    private string Summary()
    {
        // Parts are joined with a spaced dot in this order: file count, size (with the limit when
        // one is known), saved time, then any limit warning. A report with size 0 adds no size
        // part.
        var parts = new List<string>();
        if (attachments.Count > 0)
            parts.Add(attachments.Count == 1 ? "1 file" : $"{attachments.Count} files");
        if (weighed is { SizeBytes: > 0 } report)
            parts.Add(report.LimitBytes > 0 ? Chrome.Size(report.SizeBytes) + " of " + Chrome.Size(report.LimitBytes) : Chrome.Size(report.SizeBytes));
        if (savedAt.Length > 0)
            parts.Add(savedAt);
        // Setting the colour here means every caller that refreshes the text also refreshes its
        // colour.
        status.Foreground = weighed is { OverLimit: true } || weighed is { NearLimit: true } ? Chrome.Warning() : Chrome.Quiet();
        if (weighed?.OverLimit == true)
            parts.Add("too big for this account's server");
        else if (weighed?.NearLimit == true)
            parts.Add("close to what this account's server accepts");
        return string.Join("  ·  ", parts);
    }

    /// <summary>
    /// The message as it stands: HTML when the rich-text surface is what is in
    /// front of somebody, so the text alternative is the one derived from what
    /// they saw rather than an older pass at the same words.
    /// </summary>
    private async Task<DraftRecord> OutgoingAsync(bool commit = true)
    {
        // Addresses still being typed are committed first, so what is kept or sent includes them;
        // not by the timed save and measure, which would make a chip of a half-typed address.
        if (commit)
        {
            to.CommitPending();
            cc.CommitPending();
            bcc.CommitPending();
        }
        // Plain mode carries no HTML. The other two read it through CurrentHtmlAsync, which
        // flushes the editor first in formatted mode.
        var html = mode == Mode.Plain ? null : await CurrentHtmlAsync();
        // In source mode, any signature MailText.WithoutSignature finds is taken out of the HTML
        // before it is kept or sent.
        if (mode == Mode.Source && html is not null)
            html = MailText.WithoutSignature(html, out _);
        // Text is filled only in plain mode, and Html is null when blank, so a stored draft
        // carries one body or the other. OpenAsync relies on this when it picks the mode on
        // reopening.
        return carried with
        {
            To = to.Recipients.ToList(),
            Cc = cc.Recipients.ToList(),
            Bcc = bcc.Recipients.ToList(),
            Subject = subject.Text,
            Text = mode == Mode.Plain ? PlainText : string.Empty,
            Html = string.IsNullOrWhiteSpace(html) ? null : html,
            Attachments = new List<OutgoingAttachment>(attachments),
            IdentityId = identity?.Id,
            Priority = (priorities.FirstOrDefault(item => item.IsChecked)?.Tag as string) ?? DraftRecord.NormalPriority,
            RequestReceipt = receipt.IsChecked == true,
            Security = Wanted()
        };
    }

    /// <summary>
    /// Every recipient list, the subject, the text, the HTML and the attachments must be empty.
    /// Priority, read receipt and security do not count.
    /// </summary>
    private static bool Blank(DraftRecord draft)
        => draft.To.Count == 0 && draft.Cc.Count == 0 && draft.Bcc.Count == 0 && draft.Subject.Trim().Length == 0
           && draft.Text.Trim().Length == 0 && string.IsNullOrWhiteSpace(draft.Html) && draft.Attachments.Count == 0;

    private async Task SendAsync(long? sendAt)
    {
        // Send or Ctrl+Enter does nothing while a dialog is up, while the window is busy (a first
        // send among that), or after the message has gone or been discarded.
        if (sent || dialogOpen || working.IsActive)
            return;
        // With the ring on, a second Send or Ctrl+Enter returns at once until this one finishes.
        Busy(true);
        // The timer is stopped and any save in flight awaited, ignoring its failure, so no timed
        // save runs alongside the send.
        autosave?.Stop();
        try { await saving; }
        catch (Exception) { }

        try
        {
            var outgoing = await OutgoingAsync();
            // One recipient in any of To, Cc or Bcc is enough.
            if (outgoing.To.Count == 0 && outgoing.Cc.Count == 0 && outgoing.Bcc.Count == 0)
            {
                Say(InfoBarSeverity.Warning, "Add at least one recipient", string.Empty);
                to.Focus();
                return;
            }

            DraftCheckReport report = null;
            try
            {
                // Checked again on the committed message. If the check throws, report stays null,
                // and the review can still raise its signature notes.
                report = await Task.Run(() => MailCore.DraftCheck(account.Id, outgoing));
                weighed = report;
                status.Text = Summary();
            }
            catch (Exception) { }

            if (!await ReviewAsync(report, sendAt))
                return;
            // The review may have turned encryption off; the message goes as the toolbar now says.
            outgoing = outgoing with { Security = Wanted() };

            // Saved once more before sending; the draft id this leaves is what the owner receives
            // after sending.
            await KeepAsync();
            var queued = await Task.Run(() => MailCore.Send(account.Id, outgoing, sendAt));
            // sent is set before the window closes, so the finally block leaves the ring on and
            // any later Send does nothing.
            sent = true;
            Busy(false);
            owner.ComposeSent(account.Id, queued, draftId, replyingTo, replyingIn, sendAt);
            // closing makes WindowClosing let Close through without another save.
            closing = true;
            Close();
        }
        catch (Exception ex)
        {
            Say(InfoBarSeverity.Error, "That message did not go", MainWindow.Describe(ex));
        }
        finally { if (!sent) Busy(false); }
    }

    /// <summary>
    /// Everything the check found, shown as a dialog rather than a notice that
    /// can be missed, because these say whether the message should go at all,
    /// where it goes, or that it cannot.
    /// </summary>
    private async Task<bool> ReviewAsync(DraftCheckReport report, long? sendAt)
    {
        var notes = new List<(string Title, string Detail)>();

        // Encryption that cannot reach everyone is asked about first, in its own dialog. Choosing
        // to send turns encryption off; going back stops the send.
        if (encrypt.IsChecked == true && report is { Unencryptable.Count: > 0 })
        {
            var go = new ContentDialog
            {
                Title = "This message cannot be encrypted",
                Content = new StackPanel
                {
                    Spacing = 12,
                    MaxWidth = 460,
                    Children =
                    {
                        new TextBlock { Text = Security.CannotEncryptTo(report.Unencryptable), TextWrapping = TextWrapping.Wrap },
                        new TextBlock { Text = "Sending it unencrypted means everyone on this message gets it in the clear, including the people you do have keys for.", TextWrapping = TextWrapping.Wrap, Opacity = .8 }
                    }
                },
                PrimaryButtonText = "Send it unencrypted",
                CloseButtonText = "Go back",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = Content.XamlRoot,
                RequestedTheme = Chrome.ThemeOf(Content.XamlRoot)
            };
            // dialogOpen is set by hand here, because this dialog does not go through AskAsync.
            dialogOpen = true;
            ContentDialogResult chosen;
            try { chosen = await go.ShowAsync(); }
            finally { dialogOpen = false; }
            if (chosen != ContentDialogResult.Primary)
                return false;
            encrypt.IsChecked = false;
            ShowSecurity();
        }

        // One bad address is named in the heading. Several are listed together in the detail.
        if (report is { InvalidRecipients.Count: > 0 })
            notes.Add((report.InvalidRecipients.Count == 1 ? "“" + report.InvalidRecipients[0] + "” is not an email address" : "Some of these are not email addresses",
                report.InvalidRecipients.Count == 1 ? "The server will refuse the message rather than deliver the rest of it." : string.Join(", ", report.InvalidRecipients)));
        // Over and near the limit exclude each other, so at most one size note is added.
        if (report is { OverLimit: true })
            notes.Add(("This message is " + Chrome.Size(report.SizeBytes), "This account's server is believed to refuse anything over " + Chrome.Size(report.LimitBytes) + ". Sending it will probably come back as a failure."));
        else if (report is { NearLimit: true })
            notes.Add(("This message is " + Chrome.Size(report.SizeBytes), "That is most of the " + Chrome.Size(report.LimitBytes) + " this account's server accepts."));
        if (report is { MissingAttachment: true })
            notes.Add(("You mention an attachment", "There is nothing attached to this message."));
        if (report is { EmptySubject: true })
            notes.Add(("No subject", "The message goes out with an empty subject line."));
        if (report is { EmptyBody: true })
            notes.Add(("The message is empty", "There is nothing but the headers to send."));
        // Each group expansion the check reports becomes a note naming the group, its member count
        // and its addresses.
        if (report is not null)
            foreach (var group in report.Expansions)
                notes.Add((group.Members == 1 ? "“" + group.Name + "” is one person" : $"“{group.Name}” is {group.Members} people", string.Join(", ", group.Addresses)));

        // Formatted mode asks the editor. Plain and source look for the signature in their own
        // text.
        var signature = mode switch
        {
            Mode.Rich => editor.Signature,
            Mode.Plain => PlainSignatureState(),
            _ => SourceSignatureState()
        };
        // Signature notes are raised only when this identity has a signature at all.
        if (SignatureBody(identity).Length > 0)
        {
            if (signature == SignatureState.Edited)
                notes.Add(("The signature here is not the one for this address", "Nail adds the signature set for " + identity?.Email + " underneath when it sends, so this message will carry both. Change it in Settings to change it everywhere."));
            else if (signature == SignatureState.Missing)
                notes.Add(("This message has no signature", "Nail adds the one set for " + identity?.Email + " when it sends."));
        }

        // With nothing to say, the message goes without a dialog.
        if (notes.Count == 0)
            return true;

        var panel = new StackPanel { Spacing = 12, MaxWidth = 460 };
        foreach (var (heading, detail) in notes)
        {
            var block = new StackPanel { Spacing = 2 };
            block.Children.Add(new TextBlock { Text = heading, TextWrapping = TextWrapping.Wrap, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
            if (detail.Length > 0)
                block.Children.Add(new TextBlock { Text = detail, TextWrapping = TextWrapping.Wrap, Opacity = .8 });
            panel.Children.Add(block);
        }
        // A scheduled send gets its own button wording. Only the primary button lets the message
        // go.
        return await AskAsync("Before this goes", panel, sendAt == null ? "Send anyway" : "Schedule it anyway");
    }

    private SignatureState SourceSignatureState()
    {
        MailText.WithoutSignature(source.Text, out var found);
        return found ? SignatureState.Ours : SignatureState.Missing;
    }

    /// <summary>The plain body with '\n' line ends: a WinUI text box keeps its lines with '\r'.</summary>
    private string PlainText => plain.Text.ReplaceLineEndings("\n");

    /// <summary>
    /// Ours when this identity's exact block is in the text; Edited when some other divider line
    /// "-- " stands on its own line; Missing otherwise, or when the identity has no signature.
    /// </summary>
    private SignatureState PlainSignatureState()
    {
        var block = SignatureBlock(identity);
        return block == null
            ? SignatureState.Missing
            : PlainText.Contains(block, StringComparison.Ordinal)
                ? SignatureState.Ours
                : PlainText.Contains("\n-- \n", StringComparison.Ordinal) ? SignatureState.Edited : SignatureState.Missing;
    }

    // ----- scheduled send ------------------------------------------------

    private async Task ScheduleAsync()
    {
        // Tomorrow at 08:00 is offered first. The earliest pickable day is a minute back from now,
        // so today can still be chosen.
        var day = new CalendarDatePicker
        {
            Header = "Day",
            Date = DateTimeOffset.Now.AddDays(1),
            MinDate = DateTimeOffset.Now.AddMinutes(-1),
            PlaceholderText = "Pick a day"
        };
        var time = new TimePicker { Header = "Time", ClockIdentifier = "24HourClock", Time = new TimeSpan(8, 0, 0), MinuteIncrement = 5 };
        var panel = new StackPanel { Spacing = 12, Width = 320 };
        panel.Children.Add(day);
        panel.Children.Add(time);
        panel.Children.Add(new TextBlock { Text = "The message waits in the Outbox until then, even if Nail is closed.", TextWrapping = TextWrapping.Wrap, Opacity = .75 });

        if (await AskAsync("Send later", panel, "Schedule"))
        {
            if (day.Date is not { } picked)
            {
                Say(InfoBarSeverity.Warning, "Pick a day first", string.Empty);
                return;
            }
            // Midnight of the picked day in its own offset, plus the chosen time. A day picked
            // with offset +01:00 and a time of 08:00 gives 08:00 +01:00 on that day.
            var at = new DateTimeOffset(picked.Year, picked.Month, picked.Day, 0, 0, 0, picked.Offset).Add(time.Time);
            if (at <= DateTimeOffset.Now)
            {
                Say(InfoBarSeverity.Warning, "That moment has passed", "Pick one that has not, or use Send.");
                return;
            }
            await SendAsync(at.ToUnixTimeSeconds());
        }
    }

    // ----- writing the draft down, and the two ways out ------------------

    private async Task FileDraftAsync()
    {
        if (dialogOpen)
            return;
        Busy(true);
        try
        {
            // Builds the message with pending addresses committed, saves the local draft, then
            // files it with SaveDraft. Queued means the server's copy is waiting in the Outbox.
            var outgoing = await OutgoingAsync();
            await KeepAsync();
            var filed = await Task.Run(() => MailCore.SaveDraft(account.Id, outgoing));
            owner.ComposeFiled(filed.Queued);
            Say(InfoBarSeverity.Success, filed.Queued ? "Draft saved here" : "Draft saved",
                filed.Queued ? "The copy for the server's Drafts mailbox is waiting in the Outbox." : string.Empty);
        }
        catch (Exception ex) { Say(InfoBarSeverity.Error, "That draft was not filed", MainWindow.Describe(ex)); }
        finally { Busy(false); }
    }

    private async Task DiscardAsync()
    {
        if (dialogOpen)
            return;
        // An empty message is discarded without asking.
        var empty = Blank(await OutgoingAsync());
        if (!empty)
        {
            var content = new TextBlock { Text = "What you have written is deleted, here and from Drafts on this PC. There is no way back.", TextWrapping = TextWrapping.Wrap, MaxWidth = 400 };
            if (!await AskAsync("Throw this message away?", content, "Discard"))
                return;
        }

        autosave?.Stop();
        measure?.Stop();
        // Waits on any timed save so that the delete comes after it.
        try { await saving; }
        catch (Exception) { }
        if (!string.IsNullOrEmpty(draftId))
        {
            // If the delete fails, the window stays open with the error shown, and draftId is
            // kept.
            try { await Task.Run(() => MailCore.DraftDelete(account.Id, draftId)); }
            catch (Exception ex)
            {
                Say(InfoBarSeverity.Error, "This draft was not deleted", MainWindow.Describe(ex));
                return;
            }
            draftId = null;
        }
        // sent also blocks any later Send, and closing lets WindowClosing pass.
        sent = true;
        closing = true;
        owner.ComposeDiscarded();
        Close();
    }

    private async void WindowClosing(Microsoft.UI.Windowing.AppWindow sender, Microsoft.UI.Windowing.AppWindowClosingEventArgs args)
    {
        if (closing)
            return;
        // The first close is cancelled so the final save can run. Close is called again at the
        // end, and closing lets that second call through.
        args.Cancel = true;
        closing = true;
        try
        {
            autosave?.Stop();
            measure?.Stop();
            await saving;
            // A last save that fails leaves the window open unless closing without it is chosen.
            if (!await KeepAsync() && !await AskAsync("Close without saving?", "This draft could not be saved, so what was written since it was last saved is lost.", "Close"))
            {
                // closing is reset, so a later attempt to close goes through the save again.
                closing = false;
                return;
            }
        }
        catch (Exception) { }
        // An exception in the steps above is swallowed, and the window still closes.
        owner.ComposeFinished(this);
        Close();
    }

    // ----- small shared bits ---------------------------------------------

    private void Say(InfoBarSeverity severity, string title, string message)
    {
        // One notice bar serves every message, and each call replaces the last one shown.
        notice.Severity = severity;
        notice.Title = title;
        notice.Message = message;
        notice.IsOpen = true;
    }

    private void Busy(bool active)
    {
        working.IsActive = active;
    }

    private Task<bool> AskAsync(string title, string message, string primary)
        => AskAsync(title, new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, MaxWidth = 420 }, primary);

    private async Task<bool> AskAsync(string title, object content, string primary)
    {
        // Returns false, as if Go back were pressed, when a dialog is already up or the window has
        // no content yet.
        if (dialogOpen || Content is not FrameworkElement host)
            return false;
        var dialog = new ContentDialog
        {
            Title = title,
            Content = content,
            PrimaryButtonText = primary,
            CloseButtonText = "Go back",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = host.XamlRoot,
            RequestedTheme = Chrome.ThemeOf(host.XamlRoot)
        };
        dialogOpen = true;
        // Only the primary button counts as yes. Any other way of closing the dialog, or a failure
        // to show it, counts as no.
        try { return await dialog.ShowAsync() == ContentDialogResult.Primary; }
        catch (Exception) { return false; }
        finally { dialogOpen = false; }
    }
}
