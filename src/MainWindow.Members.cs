using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;

namespace Nail.WinUI;

/// <summary>
/// What the window holds between one event and the next, the ways it tells the person what
/// happened, and the small helpers the other parts share.
/// </summary>
public sealed partial class MainWindow
{
    /// <summary>The account and the mailbox open in the list; null while none is.</summary>
    AccountRecord? account;
    FolderRecord? folder;
    ListPane listShown;
    /// <summary>Bumped whenever another list opens; a load that finds it changed drops its result.</summary>
    int listGeneration;
    /// <summary>WinUI shows one ContentDialog at a time.</summary>
    bool dialogOpen;
    /// <summary>Work a settings button leaves for after the sheet has closed.</summary>
    Func<Task>? afterSettings;
    CancellationTokenSource? markReadDelay;
    DispatcherQueueTimer? backgroundSync, searchDelay, undoDelay, updateTimer, cloudSyncTimer, outboxTick;
    /// <summary>What a search found; null while the list shows the mailbox itself.</summary>
    List<MailItem>? hits;
    string? labelFilter;
    bool unreadOnly, offline, rebuilding, syncing, syncingAll, cloudSyncRunning, reachedStart, drawingFolders;
    UndoStep? undo;
    SendStep? undoSend;
    /// <summary>The unified mailbox or the saved search open in the list, in place of a folder.</summary>
    UnifiedFolder? unified;
    SavedSearch? openSearch;
    Conversation? openConversation;
    MailItem? openMessage;
    BodyRecord? currentBody;
    MessagePane? focused;
    KeywordReport? keywordsHere;
    QuotaReport? quota;
    /// <summary>How many refused things in the Outbox were last told about; -1 tells them again.</summary>
    int refusedShown = -1;
    int syncsRunning;
    WebView2? printView;
    TaskCompletionSource<bool>? printLoaded;
    string? offeredUpdate;
    /// <summary>The wait on the open mailbox, and the account it waits on.</summary>
    (CancellationTokenSource Stop, string AccountId)? watch;
    /// <summary>The bar problems and results are told in, beside the undo bar.</summary>
    InfoBar? told;
    IDictionary<string, string>? noticed;

    const uint ImportBatchSize = 200;
    /// <summary>A profile is accounts and settings; a file past this is something else.</summary>
    const ulong LargestProfile = 32 * 1024 * 1024;
    /// <summary>The role of a mailbox that has none of the special ones.</summary>
    const string OtherRole = "";
    /// <summary>What a snooze did, in the words a bulk change is told in.</summary>
    const string SnoozedTag = "snoozed";
    /// <summary>How the status line starts while a sync runs, so its end can clear only that.</summary>
    const string Syncing = "Syncing";

    /// <summary>The junk button goes both ways; in Junk it takes mail out.</summary>
    bool InJunk => string.Equals(folder?.Role ?? unified?.Role, "Junk", StringComparison.OrdinalIgnoreCase);

    internal string ReadReceipts => settings.ReadReceipts;
    internal bool IsOffline => offline;

    // MARK: Telling the person

    /// <summary>The status line, for what is going on now; empty clears it.</summary>
    void Say(string text) => Status.Text = text;

    /// <summary>Something done: said in the status line, and to a screen reader.</summary>
    internal void Announce(string text)
    {
        Say(text);
        (FrameworkElementAutomationPeer.FromElement(Status) ?? FrameworkElementAutomationPeer.CreatePeerForElement(Status))?
            .RaiseNotificationEvent(AutomationNotificationKind.ActionCompleted, AutomationNotificationProcessing.ImportantMostRecent, text, "Nail");
    }

    void Warn(string text) => Problem(InfoBarSeverity.Warning, text, string.Empty);

    /// <summary>A bar that stays until it is closed, for what must not scroll past.</summary>
    void Problem(InfoBarSeverity severity, string title, string message)
    {
        // Made the first time there is something to tell, in the panel the undo bar stands in.
        if (told is null)
            ((Panel)UndoBar.Parent).Children.Insert(0, told = new InfoBar { IsClosable = true });
        told.Severity = severity;
        told.Title = title;
        told.Message = message;
        told.IsOpen = true;
    }

    /// <summary>Told in the bar; the sheet it may be asked from stays open over it.</summary>
    Task Notice(string text, bool good)
    {
        Problem(good ? InfoBarSeverity.Success : InfoBarSeverity.Error, text, string.Empty);
        return Task.CompletedTask;
    }

    /// <summary>A failure, in the server's words where it gave some. Offline is a state, not an error.</summary>
    internal void Report(Exception error)
    {
        if (error is MailCoreException { IsOffline: true })
        {
            GoOffline();
            return;
        }
        Problem(InfoBarSeverity.Error,
            error is MailCoreException { IsAuthenticationFailure: true } ? "The server did not take the sign-in" : "That did not work",
            Describe(error));
    }

    internal static string Describe(Exception error) => error is MailCoreException mail ? mail.Shown : error.Message;

    void GoOffline()
    {
        if (offline)
            return;
        offline = true;
        Problem(InfoBarSeverity.Informational, "Offline", "The server cannot be reached. What is on this PC is shown, and changes wait in the Outbox.");
        UpdateEmptyState();
    }

    internal void NoteOffline() => GoOffline();

    /// <summary>Back online: what waited while the server was out of reach goes now.</summary>
    void GoOnline()
    {
        if (!offline)
            return;
        offline = false;
        if (told is { Title: "Offline" })
            told.IsOpen = false;
        UpdateEmptyState();
        _ = FlushOutboxAsync();
    }

    /// <summary>A change the server could not take yet waits in the Outbox, so the server is out of reach.</summary>
    void Filed(bool queued)
    {
        if (queued)
            GoOffline();
    }

    void Filed(Queued? queued) => Filed(queued is not null);

    // MARK: Small helpers

    ContentDialog Dialog(string title, object content, string primary) => new()
    {
        XamlRoot = Content.XamlRoot,
        RequestedTheme = Chrome.ThemeOf(Content.XamlRoot),
        Title = title,
        Content = content,
        PrimaryButtonText = primary,
        CloseButtonText = "Cancel",
        DefaultButton = ContentDialogButton.Primary,
    };

    static MenuFlyoutItem Command(string text, Action act)
    {
        var item = new MenuFlyoutItem { Text = text };
        item.Click += (_, _) => act();
        return item;
    }

    /// <summary>An unread count for a sidebar row; none where nothing is unread.</summary>
    static InfoBadge? Badge(uint unread) => unread == 0 ? null : new InfoBadge { Value = (int)unread };

    /// <summary>The message being read, or the newest of the one conversation selected.</summary>
    MailItem? Selected() => openMessage ?? (MessageList.SelectedItems.Count == 1 ? (MessageList.SelectedItem as Conversation)?.Latest : null);

    /// <summary>What the reader's commands act on: the message being read.</summary>
    IReadOnlyList<MailItem> Chosen() => Selected() is { } item ? [item] : [];

    /// <summary>Every message of every conversation selected in the list.</summary>
    IReadOnlyList<MailItem> ChosenInList() => [.. MessageList.SelectedItems.OfType<Conversation>().SelectMany(row => row.Messages)];

    FolderRecord? FolderForRole(string role) => folders.Find(box => box.Role == role && box.Selectable);

    static List<FolderRecord> SafeFolders(string accountId)
    {
        try
        {
            return MailCore.Folders(accountId);
        }
        catch (Exception)
        {
            return [];
        }
    }

    /// <summary>What the engine holds; a fresh value where it holds none, or keeps none of this.</summary>
    static DraftSecurity ReadOrNew(Func<DraftSecurity?> read) => ReadOr(read, DraftSecurity.Neither);

    static List<T> ReadOrNew<T>(Func<List<T>?> read) => ReadOr(read, []);

    static T ReadOr<T>(Func<T?> read, T fresh) where T : class
    {
        try
        {
            return read() ?? fresh;
        }
        catch (MailCoreException error) when (error.Kind == "unsupported")
        {
            return fresh;
        }
    }

    async void SaveEncryptionDefaults(AccountRecord owner, ToggleSwitch signing, ToggleSwitch sealing, InfoBar trouble)
    {
        var wanted = DraftSecurity.Neither with { Sign = signing.IsOn, Encrypt = sealing.IsOn };
        trouble.IsOpen = false;
        try
        {
            await Task.Run(() => MailCore.AccountSecurityDefaultSet(owner.Id, wanted));
        }
        catch (Exception error)
        {
            trouble.Title = "That was not kept";
            trouble.Message = Describe(error);
            trouble.IsOpen = true;
        }
    }

    /// <summary>Nothing still waiting on the list being left runs into the next one.</summary>
    void Settle() => searchDelay?.Stop();

    /// <summary>The caption buttons over the extended title bar follow the theme, as the other windows' do.</summary>
    void UpdatePaneChrome() => Chrome.TitleBar(this);

    // MARK: Writing

    internal Task OpenComposeAsync(DraftRecord draft, string? draftId, MailItem? replyingTo, FolderRecord? replyingIn)
    {
        if (account is not { } owner)
            Warn("Add an account first.");
        else
            OpenComposeFrom(owner, draft, replyingTo, replyingIn, draftId);
        return Task.CompletedTask;
    }

    /// <summary>
    /// A reply is written from the address of this account it was sent to, where the message being
    /// read names one; otherwise the compose window takes the account's default.
    /// </summary>
    async void OpenComposeFrom(AccountRecord owner, DraftRecord draft, MailItem? message, FolderRecord? inFolder, string? draftId = null)
    {
        if (draft.IdentityId is null && message is not null && ReferenceEquals(message, openMessage) && currentBody is { } body)
        {
            try
            {
                var identities = await Task.Run(() => MailCore.IdentityList(owner.Id));
                var to = body.To.Concat(body.Cc).Select(person => person.Email)
                    .FirstOrDefault(address => identities.Exists(identity => Addresses.Same(identity.Email, address)));
                draft = draft with { IdentityId = Unified.IdentityFor(identities, to)?.Id };
            }
            catch (Exception)
            {
                // The compose window picks the default itself.
            }
        }
        var window = new ComposeWindow(this, owner, draft, draftId, message, inFolder);
        composing.Add(window);
        // Sent, discarded or closed: the list holds only the windows still open.
        window.Closed += (_, _) => composing.Remove(window);
        window.Activate();
    }

    internal void ComposeSent(string accountId, Queued queued, string draftId, MailItem? replyingTo, FolderRecord? replyingIn, long? sendAt)
    {
        // The message replied to is marked answered, here and in the engine.
        if (replyingTo is { } original && replyingIn is { } place)
        {
            ApplyFlagLocally(original, MailCore.AnsweredFlag, true);
            _ = Guarded(() => Task.Run(() => MailCore.SetFlag(accountId, place.Path, original.Uid, MailCore.AnsweredFlag, true)));
        }
        if (sendAt is { } at)
        {
            // Held until then: the Outbox gives it back, so the kept draft is not needed.
            QueuedReply($"It goes out {Nearly(DateTimeOffset.FromUnixTimeSeconds(at).LocalDateTime)}.");
            _ = DiscardKeptDraftAsync(accountId, draftId);
        }
        else
            OfferUndoSend(accountId, queued, draftId);
        _ = RefreshDraftsAsync();
    }

    internal void ComposeFiled(bool queued)
    {
        Filed(queued);
        if (queued)
            _ = RefreshOutboxAsync();
    }

    internal void ComposeDiscarded()
    {
        Announce("Message discarded.");
        _ = RefreshDraftsAsync();
    }

    internal void ComposeFinished(ComposeWindow window)
    {
        composing.Remove(window);
        _ = RefreshDraftsAsync();
    }

    async Task AddAccountAsync()
    {
        if (dialogOpen || Content.XamlRoot is not { } root)
            return;
        AccountRecord? added;
        dialogOpen = true;
        try
        {
            added = await new AccountDialog().ShowAsync(root);
        }
        finally
        {
            dialogOpen = false;
        }
        if (added is null)
            return;
        await LoadAccountsAsync();
        // The first account is opened by LoadAccountsAsync already; another is opened here.
        if (account?.Id != added.Id && accounts.Find(entry => entry.Id == added.Id) is { } made)
            await ShowMailboxAsync(made, null);
        Announce($"{added.Email} added.");
    }

    async Task RemoveAccountAsync()
    {
        if (account is not { } owner)
            return;
        var sure = Prose($"{owner.Email} is removed from Nail, with the mail, drafts and rules kept for it on this PC. The mail on the server stays where it is.");
        if (await ShowDialogAsync(Dialog($"Remove {owner.Name}?", sure, "Remove")) != ContentDialogResult.Primary)
            return;
        StopWatching();
        await Task.Run(() => MailCore.RemoveAccount(owner.Id));
        account = null;
        folder = null;
        folders = [];
        await LoadAccountsAsync();
        Announce($"{owner.Email} removed.");
    }

    // MARK: The window and its notices

    internal void BringForward()
    {
        if (AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized } presenter)
            presenter.Restore();
        Activate();
    }

    /// <summary>A clicked notice of new mail opens the mailbox it came to.</summary>
    internal void OpenFromNotice(IDictionary<string, string> arguments)
    {
        BringForward();
        // A notice that started Nail comes before the accounts; it is opened once they are in.
        if (accounts.Count == 0)
        {
            noticed = arguments;
            return;
        }
        if (!arguments.TryGetValue("account", out var id) || accounts.Find(entry => entry.Id == id) is not { } owner)
            return;
        arguments.TryGetValue("folder", out var path);
        _ = Guarded(() => ShowMailboxAsync(owner, MailboxesOf(owner.Id).Find(box => box.Path == path)));
    }

    /// <summary>Back in view, the open mailbox is brought up to date.</summary>
    void WindowVisibilityChanged(object sender, WindowVisibilityChangedEventArgs args)
    {
        if (args.Visible)
            _ = SyncAsync();
    }

    /// <summary>Every account's inboxes' unread, on the taskbar button.</summary>
    async Task UpdateBadgeAsync()
    {
        try
        {
            var counts = await Task.Run(MailCore.AllUnreadCounts);
            var unread = 0;
            foreach (var (accountId, byPath) in counts)
                foreach (var inbox in MailboxesOf(accountId).Where(box => box.Role == "Inbox"))
                    unread += byPath.TryGetValue(inbox.Path, out var count) ? (int)count : 0;
            TaskbarBadge.Show(Handle, unread);
        }
        catch (Exception)
        {
            // The badge keeps its last count.
        }
    }
}
