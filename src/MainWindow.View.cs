/*
 * Builds the whole mailbox window in code: InitializeComponent creates every named control and
 * nests them into a root grid of title bar, navigation pane and status line, with the pane holding
 * the list column, the reader and the info bars. The controls are kept in fields so the class's
 * handlers can show, hide and fill them later. The three command bars come from builder methods,
 * which also assign the bulk and reader button fields. List rows come from XAML parsed at run
 * time, so Drawn attaches their handlers each time a row is realized. Keyboard accelerators on the
 * root send shortcuts to the named handlers.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.System;

namespace Nail.WinUI;

/// <summary>
/// The mailbox window's view, built in code as ComposeWindow's is: a title bar, the sidebar of
/// accounts and mailboxes, the list with its search, filters and bulk commands, the reader, and
/// the bars and status line along the bottom. Every command here goes to a handler or a method
/// of the other parts; the rows of the three lists are drawn from templates.
/// </summary>
public sealed partial class MainWindow
{
    /// <summary>
    /// Each of these is assigned once while the view is built, either in InitializeComponent or in
    /// a command builder it calls.
    /// </summary>
    Grid AppTitleBar, SearchRow, ReaderContent;
    NavigationView Folders;
    ListView MessageList, DraftList, SnoozedList;
    TextBlock FolderTitle, ListEmptyText, SelectionCount, ReaderEmpty, Subject, ThreadSummary, Status;
    CommandBar ListCommands;
    StackPanel ListEmpty, SearchArea, SearchTools, ThreadPanel;
    Button ListEmptyAction, ListEmptyCloud, SearchToggleButton, LabelFilterChip, UnreadOnlyChip;
    AutoSuggestBox SearchBox;
    FlowPanel SearchChips;
    InfoBar SearchProblem, UndoBar, QuotaBar;
    AppBarToggleButton UnreadOnlyToggle;
    /// <summary>
    /// The Bulk buttons live in the list bar and start collapsed; JunkButton, ReadButton and
    /// StarButton belong to the reader bar.
    /// </summary>
    AppBarButton BulkReadButton, BulkUnreadButton, BulkStarButton, BulkArchiveButton, BulkMoveButton,
        BulkJunkButton, BulkSnoozeButton, BulkLabelButton, BulkDeleteButton, BulkSaveButton, JunkButton, ReadButton, StarButton;
    MenuFlyout BulkMoveMenu, BulkSnoozeMenu, BulkLabelMenu;
    ScrollViewer ThreadScroller;
    ProgressBar SyncProgress;
    /// <summary>
    /// Sits in the same grid row as Folders but is transparent and ignores hits, so it takes part
    /// in layout without being seen or clicked.
    /// </summary>
    Canvas PrintHost;

    /// <summary>
    /// MessageList, DraftList, SnoozedList and ListEmpty share one grid cell, so the handlers
    /// choose which one shows through Visibility; the content grid gives the list column 400 pixels
    /// (never under 300) and the reader the rest, with the bars spanning both columns underneath.
    /// Ctrl+R and Ctrl+Shift+R are distinct accelerators because the modifiers must match exactly,
    /// and the same holds for J.
    /// </summary>
    void InitializeComponent()
    {
        Title = "Nail";
        AppTitleBar = new Grid
        {
            Height = 36, Padding = new Thickness(16, 0, 0, 0),
            Children = { new TextBlock { Text = "Nail", VerticalAlignment = VerticalAlignment.Center, Style = Application.Current.Resources["CaptionTextBlockStyle"] as Style } },
        };

        Folders = new NavigationView
        {
            IsSettingsVisible = false,
            IsTitleBarAutoPaddingEnabled = false,
            IsBackButtonVisible = NavigationViewBackButtonVisible.Collapsed,
            OpenPaneLength = 260,
        };
        Folders.SelectionChanged += FolderSelected;

        // The list column, top to bottom: the heading and the commands that go everywhere, the
        // sync line, search, its chips and its problem, the filter chips, the list's own commands
        // and the lists themselves.
        FolderTitle = new TextBlock { Style = Application.Current.Resources["SubtitleTextBlockStyle"] as Style, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        var heading = new Grid { Padding = new Thickness(16, 8, 0, 0), ColumnDefinitions = { new ColumnDefinition(), new ColumnDefinition { Width = GridLength.Auto } } };
        var everywhere = BuildAppCommands();
        Grid.SetColumn(everywhere, 1);
        heading.Children.Add(FolderTitle);
        heading.Children.Add(everywhere);

        SyncProgress = new ProgressBar { IsIndeterminate = true, Visibility = Visibility.Collapsed };

        SearchToggleButton = new Button { Content = Chrome.Icon(Symbol.Find), VerticalAlignment = VerticalAlignment.Top };
        ToolTipService.SetToolTip(SearchToggleButton, "Search (Ctrl+F)");
        SearchToggleButton.Click += SearchToggleClicked;
        SearchBox = new AutoSuggestBox { PlaceholderText = "Search", QueryIcon = Chrome.Icon(Symbol.Find) };
        SearchBox.TextChanged += SearchTyped;
        SearchBox.QuerySubmitted += SearchSubmitted;
        SearchBox.GotFocus += SearchBoxGotFocus;
        SearchBox.LostFocus += SearchBoxLostFocus;
        SearchTools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        SearchArea = new StackPanel { Spacing = 8, Visibility = Visibility.Collapsed, Children = { SearchBox, SearchTools } };
        SearchRow = new Grid { Padding = new Thickness(16, 8, 16, 0), ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition() } };
        Grid.SetColumn(SearchArea, 1);
        SearchRow.Children.Add(SearchToggleButton);
        SearchRow.Children.Add(SearchArea);
        SearchChips = new FlowPanel { Gap = 6, Margin = new Thickness(16, 8, 16, 0), Visibility = Visibility.Collapsed };
        SearchProblem = new InfoBar { IsOpen = false, IsClosable = true, Margin = new Thickness(16, 8, 16, 0) };

        LabelFilterChip = new Button { CornerRadius = new CornerRadius(10), Visibility = Visibility.Collapsed };
        LabelFilterChip.Click += ClearLabelFilterClicked;
        UnreadOnlyChip = new Button { Content = "Unread only  ✕", CornerRadius = new CornerRadius(10), Visibility = Visibility.Collapsed };
        UnreadOnlyChip.Click += ClearUnreadOnlyClicked;
        var filters = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(16, 8, 16, 0), Children = { LabelFilterChip, UnreadOnlyChip } };

        ListCommands = BuildListCommands();

        MessageList = new ListView
        {
            SelectionMode = ListViewSelectionMode.Extended,
            ItemTemplate = Template("""
                <Grid Padding="0,8,0,8" ColumnSpacing="8">
                  <Grid.ColumnDefinitions><ColumnDefinition Width="Auto"/><ColumnDefinition Width="*"/><ColumnDefinition Width="Auto"/></Grid.ColumnDefinitions>
                  <Ellipse Width="8" Height="8" Margin="0,6,0,0" VerticalAlignment="Top" Fill="{ThemeResource AccentFillColorDefaultBrush}" Visibility="{Binding UnreadVisibility}"/>
                  <StackPanel Grid.Column="1">
                    <TextBlock Text="{Binding Sender}" FontWeight="{Binding Weight}" TextTrimming="CharacterEllipsis"/>
                    <TextBlock Text="{Binding SenderEmail}" Visibility="{Binding SenderEmailVisibility}" FontSize="12" Opacity="0.65" TextTrimming="CharacterEllipsis"/>
                    <TextBlock Text="{Binding Subject}" FontWeight="{Binding Weight}" TextTrimming="CharacterEllipsis"/>
                    <TextBlock Text="{Binding Preview}" Opacity="0.65" TextTrimming="CharacterEllipsis"/>
                    <TextBlock Text="{Binding AccountLabel}" Visibility="{Binding AccountVisibility}" FontSize="11" Opacity="0.65" TextTrimming="CharacterEllipsis"/>
                  </StackPanel>
                  <StackPanel Grid.Column="2" Spacing="4">
                    <TextBlock Text="{Binding Time}" FontSize="12" Opacity="0.65" HorizontalAlignment="Right"/>
                    <StackPanel Orientation="Horizontal" Spacing="6" HorizontalAlignment="Right">
                      <FontIcon Glyph="&#xE735;" FontSize="12" Visibility="{Binding StarVisibility}"/>
                      <FontIcon Glyph="&#xE723;" FontSize="12" Visibility="{Binding AttachmentVisibility}"/>
                      <TextBlock Text="{Binding CountLabel}" FontSize="12" Opacity="0.65" Visibility="{Binding CountVisibility}"/>
                    </StackPanel>
                  </StackPanel>
                </Grid>
                """),
        };
        MessageList.SelectionChanged += MessageChanged;
        MessageList.ContextFlyout = BuildRowMenu();
        Drawn(MessageList, row => row.ContextFlyout = MessageList.ContextFlyout);
        var older = new Button { Content = "Load older messages", HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 16) };
        older.Click += Clicked(LoadOlderAsync);
        MessageList.Footer = older;

        DraftList = new ListView
        {
            SelectionMode = ListViewSelectionMode.None, IsItemClickEnabled = true, Visibility = Visibility.Collapsed,
            ItemTemplate = Template("""
                <StackPanel Padding="0,8,0,8" Background="Transparent">
                  <TextBlock Text="{Binding Title}" FontWeight="SemiBold" TextTrimming="CharacterEllipsis"/>
                  <TextBlock Text="{Binding Recipients}" Opacity="0.75" TextTrimming="CharacterEllipsis"/>
                  <TextBlock Text="{Binding Saved}" FontSize="12" Opacity="0.65"/>
                </StackPanel>
                """),
        };
        DraftList.ItemClick += DraftClicked;
        Drawn(DraftList, row => { row.RightTapped -= DraftRightTapped; row.RightTapped += DraftRightTapped; });

        SnoozedList = new ListView
        {
            SelectionMode = ListViewSelectionMode.None, Visibility = Visibility.Collapsed,
            ItemTemplate = Template("""
                <Grid Padding="0,8,0,8" ColumnSpacing="8">
                  <Grid.ColumnDefinitions><ColumnDefinition Width="*"/><ColumnDefinition Width="Auto"/></Grid.ColumnDefinitions>
                  <StackPanel>
                    <TextBlock Text="{Binding Title}" FontWeight="SemiBold" TextTrimming="CharacterEllipsis"/>
                    <TextBlock Text="{Binding Due}" Opacity="0.75"/>
                    <TextBlock Text="{Binding Where}" FontSize="12" Opacity="0.65" TextTrimming="CharacterEllipsis"/>
                  </StackPanel>
                  <Button Grid.Column="1" Content="Unsnooze" VerticalAlignment="Center"/>
                </Grid>
                """),
        };
        Drawn(SnoozedList, row =>
        {
            var wake = ((Panel)row).Children.OfType<Button>().First();
            wake.Click -= UnsnoozeClick;
            wake.Click += UnsnoozeClick;
        });

        ListEmptyText = new TextBlock { TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Opacity = 0.75 };
        ListEmptyAction = new Button { Content = "Add an account…", HorizontalAlignment = HorizontalAlignment.Center, Style = Application.Current.Resources["AccentButtonStyle"] as Style };
        ListEmptyAction.Click += Clicked(AddAccountAsync);
        // A profile kept in Nail Cloud brings its accounts with it.
        ListEmptyCloud = new Button { Content = "Or bring your accounts from Nail Cloud…", HorizontalAlignment = HorizontalAlignment.Center };
        ListEmptyCloud.Click += CloudClicked;
        ListEmpty = new StackPanel
        {
            Spacing = 12, Padding = new Thickness(24), VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed,
            Children = { ListEmptyText, ListEmptyAction, ListEmptyCloud },
        };
        var lists = new Grid { Children = { MessageList, DraftList, SnoozedList, ListEmpty } };

        var listColumn = Rows(heading, SyncProgress, SearchRow, SearchChips, SearchProblem, filters, ListCommands, lists);

        // The reader: its commands, the subject and what the thread holds, then the messages.
        ReaderEmpty = new TextBlock { Text = "Choose a conversation to read it here.", Opacity = 0.6, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        Subject = new TextBlock { Style = Application.Current.Resources["SubtitleTextBlockStyle"] as Style, TextWrapping = TextWrapping.Wrap, MaxLines = 3, IsTextSelectionEnabled = true, Margin = new Thickness(16, 4, 16, 0) };
        ThreadSummary = new TextBlock { Opacity = 0.7, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(16, 4, 16, 8) };
        ThreadPanel = new StackPanel { Spacing = 8, Padding = new Thickness(16, 0, 16, 16) };
        ThreadScroller = new ScrollViewer { Content = ThreadPanel };
        ReaderContent = Rows(BuildReaderCommands(), Subject, ThreadSummary, ThreadScroller);
        ReaderContent.Visibility = Visibility.Collapsed;
        var reader = new Border
        {
            BorderThickness = new Thickness(1, 0, 0, 0), BorderBrush = Chrome.Line(),
            Child = new Grid { Children = { ReaderEmpty, ReaderContent } },
        };
        Grid.SetColumn(reader, 1);

        var undo = new Button { Content = "Undo" };
        undo.Click += UndoClicked;
        UndoBar = new InfoBar { IsOpen = false, IsClosable = true, Severity = InfoBarSeverity.Informational, ActionButton = undo };
        QuotaBar = new InfoBar { IsOpen = false, IsClosable = true, Severity = InfoBarSeverity.Warning };
        var bars = new StackPanel { Spacing = 4, Margin = new Thickness(16, 0, 16, 4), Children = { QuotaBar, UndoBar } };
        Grid.SetRow(bars, 1);
        Grid.SetColumnSpan(bars, 2);

        var content = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(400), MinWidth = 300 }, new ColumnDefinition() },
            RowDefinitions = { new RowDefinition(), new RowDefinition { Height = GridLength.Auto } },
            Children = { listColumn, reader, bars },
        };
        Folders.Content = content;

        Status = new TextBlock { Opacity = 0.75, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(16, 4, 16, 6) };
        // The page a message is printed from: laid out and printed, never seen.
        PrintHost = new Canvas { Opacity = 0, IsHitTestVisible = false };

        var root = new Grid
        {
            Background = Chrome.Page(),
            RowDefinitions = { new RowDefinition { Height = GridLength.Auto }, new RowDefinition(), new RowDefinition { Height = GridLength.Auto } },
            Children = { PrintHost, AppTitleBar, Folders, Status },
        };
        Grid.SetRow(PrintHost, 1);
        Grid.SetRow(Folders, 1);
        Grid.SetRow(Status, 2);
        foreach (var (key, modifiers, invoked) in new (VirtualKey, VirtualKeyModifiers, TypedEventHandler<KeyboardAccelerator, KeyboardAcceleratorInvokedEventArgs>)[]
        {
            (VirtualKey.N, VirtualKeyModifiers.Control, ComposeShortcut),
            (VirtualKey.R, VirtualKeyModifiers.Control, ReplyShortcut),
            (VirtualKey.R, VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift, ReplyAllShortcut),
            (VirtualKey.F, VirtualKeyModifiers.Control, SearchShortcut),
            (VirtualKey.F5, VirtualKeyModifiers.None, SyncShortcut),
            (VirtualKey.P, VirtualKeyModifiers.Control, PrintShortcut),
            (VirtualKey.A, VirtualKeyModifiers.Control, SelectAllShortcut),
            (VirtualKey.J, VirtualKeyModifiers.Control, JunkShortcut),
            (VirtualKey.J, VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift, NotJunkShortcut),
            (VirtualKey.U, VirtualKeyModifiers.Control, SourceShortcut),
            (VirtualKey.Delete, VirtualKeyModifiers.None, DeleteShortcut),
            (VirtualKey.B, VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift, ContactsShortcut),
            (VirtualKey.K, VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift, KeysShortcut),
            (VirtualKey.L, VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift, RulesShortcut),
        })
        {
            var accelerator = new KeyboardAccelerator { Key = key, Modifiers = modifiers };
            accelerator.Invoked += invoked;
            root.KeyboardAccelerators.Add(accelerator);
        }
        Content = root;
    }

    /// <summary>
    /// Writing, syncing, and everything that is not about the list on screen: the people, keys
    /// and rules, moving mail and profiles in and out, Nail Cloud, settings and updates.
    /// </summary>
    CommandBar BuildAppCommands()
    {
        // The labels are collapsed, so only icons show, and the tooltip that Bar sets is the only
        // place the name appears; the two primary commands stay visible and the rest go into the
        // overflow.
        var bar = new CommandBar { Background = new SolidColorBrush(Colors.Transparent), DefaultLabelPosition = CommandBarDefaultLabelPosition.Collapsed };
        // Compose starts from DraftRecord.Empty() with the other three arguments left null.
        bar.PrimaryCommands.Add(Bar("New message (Ctrl+N)", Chrome.Icon(Symbol.Edit), Clicked(() => OpenComposeAsync(DraftRecord.Empty(), null, null, null))));
        bar.PrimaryCommands.Add(Bar("Sync (F5)", Chrome.Icon(Symbol.Sync), SyncClicked));
        bar.SecondaryCommands.Add(Bar("Contacts…", Chrome.Icon(Symbol.People), Clicked(ShowContactsAsync)));
        bar.SecondaryCommands.Add(Bar("Keys…", Chrome.Icon(Symbol.Permissions), Clicked(ShowKeysAsync)));
        bar.SecondaryCommands.Add(Bar("Rules…", Chrome.Icon(Symbol.Filter), Clicked(ShowRulesAsync)));
        bar.SecondaryCommands.Add(new AppBarSeparator());
        var formats = new MenuFlyout();
        // The foreach variable is a fresh copy on each pass, so every menu item's lambda imports
        // with the format of its own row rather than the last one.
        foreach (var (label, format) in new[] { ("A message (.eml)…", MailCore.EmlFormat), ("A mailbox file (mbox)…", MailCore.MboxFormat), ("A Maildir folder…", MailCore.MaildirFormat) })
            formats.Items.Add(Command(label, () => Guarded(() => MenuImport(format))));
        // No click handler is given: opening the flyout is the whole action.
        bar.SecondaryCommands.Add(Bar("Import mail", Chrome.Icon(Symbol.Import), flyout: formats));
        bar.SecondaryCommands.Add(Bar("Send what is waiting", Chrome.Icon(Symbol.Send), Clicked(FlushOutboxAsync)));
        bar.SecondaryCommands.Add(Bar("Export this profile…", Chrome.Icon(Symbol.Upload), Clicked(ExportProfileAsync)));
        bar.SecondaryCommands.Add(Bar("Import a profile…", Chrome.Icon(Symbol.Download), Clicked(ImportProfileAsync)));
        bar.SecondaryCommands.Add(new AppBarSeparator());
        bar.SecondaryCommands.Add(Bar("Nail Cloud…", Chrome.Icon(Symbol.World), CloudClicked));
        bar.SecondaryCommands.Add(Bar("Settings…", Chrome.Icon(Symbol.Setting), SettingsClicked));
        bar.SecondaryCommands.Add(Bar("Check for updates…", Chrome.Icon(Symbol.Refresh), CheckForUpdatesClicked));
        return bar;
    }

    /// <summary>
    /// The mail list's own commands: its filters, the mailbox, and the bulk bar, which shows
    /// itself once more than one conversation is selected.
    /// </summary>
    CommandBar BuildListCommands()
    {
        // The labels sit beside the icons here, unlike the app bar, so these commands read without
        // relying on tooltips.
        var bar = new CommandBar { Background = new SolidColorBrush(Colors.Transparent), DefaultLabelPosition = CommandBarDefaultLabelPosition.Right, HorizontalAlignment = HorizontalAlignment.Left };
        UnreadOnlyToggle = new AppBarToggleButton { Label = "Unread only", Icon = Chrome.Icon(Symbol.Mail) };
        UnreadOnlyToggle.Click += UnreadOnlyToggled;
        SelectionCount = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0), Visibility = Visibility.Collapsed };
        // These menus are refilled by their opening handlers each time; the reader bar builds its
        // own menus from the same handlers.
        BulkMoveMenu = Menu(MoveMenuOpening);
        BulkSnoozeMenu = Menu(SnoozeMenuOpening);
        BulkLabelMenu = Menu(LabelMenuOpening);
        BulkReadButton = Bar("Mark read", Chrome.Icon(Symbol.Read), BulkReadClicked);
        BulkUnreadButton = Bar("Mark unread", Chrome.Icon(Symbol.Mail), BulkUnreadClicked);
        BulkStarButton = Bar("Star", Chrome.Icon(Symbol.Favorite), BulkStarClicked);
        BulkArchiveButton = Bar("Archive", new FontIcon { Glyph = Unified.Glyph("Archive") }, BulkArchiveClicked);
        BulkMoveButton = Bar("Move", Chrome.Icon(Symbol.MoveToFolder), flyout: BulkMoveMenu);
        // InJunk is read when the lambda runs, not when the bar is built, so the second argument
        // always matches the mailbox shown at the moment of the click.
        BulkJunkButton = Bar("Junk", new FontIcon { Glyph = Unified.Glyph("Junk") }, Clicked(() => JunkAsync(ChosenInList(), !InJunk)));
        BulkSnoozeButton = Bar("Snooze", Chrome.Icon(Symbol.Clock), flyout: BulkSnoozeMenu);
        BulkLabelButton = Bar("Label", Chrome.Icon(Symbol.Tag), flyout: BulkLabelMenu);
        BulkDeleteButton = Bar("Delete", Chrome.Icon(Symbol.Delete), BulkDeleteClicked);
        BulkSaveButton = Bar("Save as…", Chrome.Icon(Symbol.Save), BulkSaveAsClicked);
        bar.PrimaryCommands.Add(UnreadOnlyToggle);
        bar.PrimaryCommands.Add(Bar("Labels", Chrome.Icon(Symbol.Tag), flyout: Menu(LabelFilterOpening)));
        // A command bar takes only command elements, so the count text is wrapped in an
        // AppBarElementContainer.
        bar.PrimaryCommands.Add(new AppBarElementContainer { Content = SelectionCount, VerticalAlignment = VerticalAlignment.Center });
        // Added after the count, so whenever they show they follow it in this order.
        foreach (var bulk in new[] { BulkReadButton, BulkUnreadButton, BulkStarButton, BulkArchiveButton, BulkMoveButton, BulkJunkButton, BulkSnoozeButton, BulkLabelButton, BulkDeleteButton, BulkSaveButton })
        {
            bulk.Visibility = Visibility.Collapsed;
            bar.PrimaryCommands.Add(bulk);
        }
        // These stay in the overflow whatever the selection is.
        bar.SecondaryCommands.Add(Bar("Select all", Chrome.Icon(Symbol.SelectAll), SelectAllClicked));
        bar.SecondaryCommands.Add(Bar("Mark all read", Chrome.Icon(Symbol.Read), MarkAllReadClicked));
        bar.SecondaryCommands.Add(Bar("New mailbox…", Chrome.Icon(Symbol.NewFolder), NewFolderClicked));
        bar.SecondaryCommands.Add(Bar("Refresh the mailbox list", Chrome.Icon(Symbol.Refresh), RefreshFoldersClicked));
        return bar;
    }

    /// <summary>What can be done with the message being read.</summary>
    CommandBar BuildReaderCommands()
    {
        var bar = new CommandBar { Background = new SolidColorBrush(Colors.Transparent), DefaultLabelPosition = CommandBarDefaultLabelPosition.Right, HorizontalAlignment = HorizontalAlignment.Left };
        // The reader acts on Chosen(), while the bulk Junk acts on ChosenInList().
        JunkButton = Bar("Junk", new FontIcon { Glyph = Unified.Glyph("Junk") }, Clicked(() => JunkAsync(Chosen(), !InJunk)));
        bar.PrimaryCommands.Add(Bar("Reply", Chrome.Icon(Symbol.MailReply), Clicked(() => ReplyAsync(false))));
        bar.PrimaryCommands.Add(Bar("Reply all", Chrome.Icon(Symbol.MailReplyAll), Clicked(() => ReplyAsync(true))));
        bar.PrimaryCommands.Add(Bar("Forward", Chrome.Icon(Symbol.MailForward), Clicked(ForwardAcrossAsync)));
        bar.PrimaryCommands.Add(Bar("Archive", new FontIcon { Glyph = Unified.Glyph("Archive") }, Clicked(() => MoveToRoleAsync(Chosen(), "Archive"))));
        bar.PrimaryCommands.Add(Bar("Delete", Chrome.Icon(Symbol.Delete), Clicked(() => DeleteAsync(Chosen()))));
        bar.PrimaryCommands.Add(JunkButton);
        // Read and star go both ways for the message being read; UpdateReaderCommands says which.
        ReadButton = Bar("Mark unread", Chrome.Icon(Symbol.Mail), Clicked(() => Selected() is { } item ? FlagAsync([item], MailCore.SeenFlag, !item.Seen) : Task.CompletedTask));
        StarButton = Bar("Star", Chrome.Icon(Symbol.Favorite), Clicked(() => Selected() is { } item ? FlagAsync([item], MailCore.FlaggedFlag, !item.Starred) : Task.CompletedTask));
        bar.PrimaryCommands.Add(ReadButton);
        bar.PrimaryCommands.Add(StarButton);
        bar.PrimaryCommands.Add(Bar("Move", Chrome.Icon(Symbol.MoveToFolder), flyout: Menu(MoveMenuOpening)));
        bar.PrimaryCommands.Add(Bar("Snooze", Chrome.Icon(Symbol.Clock), flyout: Menu(SnoozeMenuOpening)));
        bar.PrimaryCommands.Add(Bar("Label", Chrome.Icon(Symbol.Tag), flyout: Menu(LabelMenuOpening)));
        bar.SecondaryCommands.Add(Bar("Add the sender to contacts", Chrome.Icon(Symbol.AddFriend), Clicked(() => Selected() is { } item ? AddSenderToContactsAsync(item, false) : Task.CompletedTask)));
        bar.SecondaryCommands.Add(Bar("Add everyone on it to contacts", Chrome.Icon(Symbol.People), Clicked(() => Selected() is { } item ? AddSenderToContactsAsync(item, true) : Task.CompletedTask)));
        bar.SecondaryCommands.Add(new AppBarSeparator());
        bar.SecondaryCommands.Add(Bar("Print", Chrome.Icon(Symbol.Print), Clicked(() => PrintAsync(false))));
        bar.SecondaryCommands.Add(Bar("Print with images", Chrome.Icon(Symbol.Print), PrintWithImagesClicked));
        bar.SecondaryCommands.Add(Bar("View source", Chrome.Icon(Symbol.Document), ShowSourceClicked));
        bar.SecondaryCommands.Add(Bar("Save as…", Chrome.Icon(Symbol.Save), SaveAsClicked));
        return bar;
    }

    /// <summary>The reader's read and star commands name the state they will set.</summary>
    void UpdateReaderCommands()
    {
        // With nothing selected both comparisons are false, so the labels fall back to "Mark
        // unread" and "Star", the labels they were built with.
        ReadButton.Label = Selected()?.Seen == false ? "Mark read" : "Mark unread";
        StarButton.Label = Selected()?.Starred == true ? "Unstar" : "Star";
        // Bar set the tooltip once from the first label, so it has to be set again whenever the
        // label changes.
        ToolTipService.SetToolTip(ReadButton, ReadButton.Label);
        ToolTipService.SetToolTip(StarButton, StarButton.Label);
    }

    /// <summary>A row's own menu, built as it opens for the row it was opened on.</summary>
    MenuFlyout BuildRowMenu() => Menu((sender, _) =>
    {
        // The sender is the flyout being opened, which is shared by every message row through the
        // Drawn hook.
        var menu = (MenuFlyout)sender;
        // A right-click does not select, so the row under the pointer is made the chosen one.
        if ((menu.Target as FrameworkElement)?.DataContext is Conversation row && !MessageList.SelectedItems.Contains(row))
            MessageList.SelectedItem = row;
        // Read after the selection is adjusted, so the submenus act on the row that was
        // right-clicked. A row that was already part of a larger selection leaves that selection
        // as it was, so the menu then acts on all of it.
        var chosen = Chosen();
        // Items from the previous opening, or Menu's placeholder, are cleared first so entries do
        // not pile up.
        menu.Items.Clear();
        menu.Items.Add(Command("Reply", () => Guarded(() => ReplyAsync(false))));
        menu.Items.Add(Command("Reply all", () => Guarded(() => ReplyAsync(true))));
        menu.Items.Add(Command("Forward", () => Guarded(ForwardAcrossAsync)));
        menu.Items.Add(new MenuFlyoutSeparator());
        menu.Items.Add(SnoozeSubMenu(chosen));
        menu.Items.Add(LabelSubMenu(chosen));
    });

    /// <summary>
    /// The tooltip repeats the label because some bars hide labels; click and flyout are both
    /// optional, and a button with neither does nothing when clicked.
    /// </summary>
    static AppBarButton Bar(string label, IconElement icon, RoutedEventHandler? click = null, FlyoutBase? flyout = null)
    {
        var button = new AppBarButton { Label = label, Icon = icon, Flyout = flyout };
        ToolTipService.SetToolTip(button, label);
        if (click is not null)
            button.Click += click;
        return button;
    }

    /// <summary>A click that runs awaited work, failures reported, as the handlers do.</summary>
    RoutedEventHandler Clicked(Func<Task> work) => async (_, _) => await Guarded(work);

    /// <summary>
    /// A menu filled each time it opens. It starts with one placeholder, so the first opening
    /// has something to show.
    /// </summary>
    static MenuFlyout Menu(EventHandler<object> opening)
    {
        // The placeholder is disabled so it cannot be invoked before the opening handler replaces
        // it.
        var menu = new MenuFlyout { Items = { new MenuFlyoutItem { Text = "…", IsEnabled = false } } };
        menu.Opening += opening;
        return menu;
    }

    /// <summary>Children stacked in rows, the last taking the height that is left.</summary>
    static Grid Rows(params FrameworkElement[] children)
    {
        // For example, with three children rows 0 and 1 are Auto and row 2 is Star; in the list
        // column the eighth child, the lists grid, fills what is left. With no children the grid
        // has no rows.
        var grid = new Grid();
        for (int row = 0; row < children.Length; row++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = row == children.Length - 1 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
            Grid.SetRow(children[row], row);
            grid.Children.Add(children[row]);
        }
        return grid;
    }

    /// <summary>
    /// Only the default presentation namespace is declared, so row markup can use plain elements
    /// and {Binding}, but no x: prefixes; markup that fails to parse makes XamlReader.Load throw
    /// while the view is being built.
    /// </summary>
    static DataTemplate Template(string row) => (DataTemplate)XamlReader.Load(
        "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">" + row + "</DataTemplate>");

    /// <summary>
    /// Hooks a template row's handlers as it is drawn: XamlReader.Load wires no events, and a
    /// recycled row keeps the handler it had, so it is taken off before it goes on again.
    /// </summary>
    static void Drawn(ListView list, Action<FrameworkElement> hook) =>
        list.ContainerContentChanging += (_, args) =>
        {
            // Containers leaving for the recycle queue are skipped, so hooks run only for rows
            // about to show an item. ContentTemplateRoot is the template's outer element, which
            // for the snoozed rows is the Grid that the hook casts to Panel.
            if (!args.InRecycleQueue && args.ItemContainer.ContentTemplateRoot is FrameworkElement row)
                hook(row);
        };
}
