/*
 * Wraps a native mail engine behind a single JSON call. Each public method builds a Request or Ask
 * object that names an operation and serializes it with SerializerOptions, which drops null
 * members. The JSON goes to nail_core_invoke together with CachePath. Dispatch reads the UTF-8
 * reply and hands the pointer back to the library to be freed. Unwrap then checks the reply
 * envelope: if "ok" is not true it throws MailCoreException, and otherwise it deserializes "value"
 * into the expected type. Required rejects a missing value, Invoke passes it through as default,
 * and InvokeVoid throws the value away.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Nail.WinUI;

/// <summary>
/// Every member is static, and the only mutable state is CachePath; each call blocks the calling
/// thread until the native engine returns its reply.
/// </summary>
internal static class MailCore
{
    /// <summary>
    /// Both imports bind to this library name, which the runtime resolves to the platform's file
    /// name, such as nail_core.dll on Windows.
    /// </summary>
    private const string Library = "nail_core";
    /// <summary>
    /// The declared convention has to match how the native functions are exported, because the
    /// marshaller uses it for the argument and stack handling of both imports.
    /// </summary>
    private const CallingConvention Convention = CallingConvention.Cdecl;

    // The import modes.
    internal const string MergeImport = "merge";
    internal const string ReplaceImport = "replace";

    // The shortest accepted passphrase.
    internal const int MinSecretPassphrase = 8;
    internal const string PasswordAuth = "password";
    internal const string OAuth2Auth = "oauth2";

    // The mail export and import formats. They travel as wire strings.
    internal const string EmlFormat = "eml";
    internal const string MboxFormat = "mbox";
    internal const string MaildirFormat = "maildir";

    // The invitation responses.
    internal const string Accepted = "accepted";
    internal const string Declined = "declined";
    internal const string Tentative = "tentative";

    // The read-receipt preference key.
    internal const string ReadReceiptsKey = "read_receipts";
    internal const string ReceiptsAsk = "ask";
    internal const string ReceiptsAlways = "always";
    internal const string ReceiptsNever = "never";

    // The junk keywords and message flags.
    internal const string JunkKeyword = "$Junk";
    internal const string NotJunkKeyword = "$NotJunk";
    /// <summary>
    /// The doubled backslash yields the literal text \Seen, the IMAP system-flag form; the
    /// $-prefixed values above are keywords rather than system flags.
    /// </summary>
    internal const string SeenFlag = "\\Seen";
    internal const string FlaggedFlag = "\\Flagged";
    internal const string AnsweredFlag = "\\Answered";

    /// <summary>
    /// Both strings are marshalled as null-terminated UTF-8. The function returns a pointer to a
    /// UTF-8 reply, and Dispatch passes every non-zero pointer to nail_core_free_string once.
    /// </summary>
    [DllImport(Library, CallingConvention = Convention)]
    private static extern IntPtr nail_core_invoke([MarshalAs(UnmanagedType.LPUTF8Str)] string cachePath, [MarshalAs(UnmanagedType.LPUTF8Str)] string requestJson);

    [DllImport(Library, CallingConvention = Convention)]
    private static extern void nail_core_free_string(IntPtr value);

    /// <summary>
    /// Query, Limit and Offset are all copied in, and a null query is left out of the JSON. Because
    /// this uses Required, a reply without a value throws instead of returning null.
    /// </summary>
    internal static ContactPage ContactList(string query, uint limit, uint offset) => Required<ContactPage>(new Ask("contact_list")
    {
        Query = query,
        Limit = limit,
        Offset = offset,
    });

    /// <summary>
    /// This uses Invoke rather than Required, so a reply with no value comes back as null instead
    /// of throwing, and callers must check for it.
    /// </summary>
    internal static ContactRecord ContactGet(string id) =>
        Invoke<ContactRecord>(new Ask("contact_get") { Id = id });

    internal static ContactRecord ContactAdd(ContactRecord contact) =>
        Required<ContactRecord>(new Ask("contact_add") { Contact = contact });

    internal static ContactRecord ContactUpdate(ContactRecord contact) =>
        Required<ContactRecord>(new Ask("contact_update") { Contact = contact });

    /// <summary>
    /// The ?? false turns a missing or null value into false. A reply whose "ok" is not true still
    /// throws in Unwrap before this point.
    /// </summary>
    internal static bool ContactDelete(string id) =>
        Invoke<bool?>(new Ask("contact_delete") { Id = id }) ?? false;

    /// <summary>
    /// When collectionId is null, the CollectionId member is left out of the request entirely.
    /// </summary>
    internal static ContactsFromMessage ContactAddFromMessage(string accountId, string folder, uint uid, string which, string? collectionId = null) =>
        Required<ContactsFromMessage>(new Ask("contact_add_from_message")
        {
            AccountId = accountId,
            Folder = folder,
            Uid = uid,
            Which = which,
            CollectionId = collectionId,
        });

    internal static List<ContactGroupRecord> ContactGroupList() =>
        Required<List<ContactGroupRecord>>(new Ask("contact_group_list"));

    internal static ContactGroupRecord ContactGroupAdd(ContactGroupRecord group) =>
        Required<ContactGroupRecord>(new Ask("contact_group_add") { Group = group });

    internal static ContactGroupRecord ContactGroupUpdate(ContactGroupRecord group) =>
        Required<ContactGroupRecord>(new Ask("contact_group_update") { Group = group });

    internal static bool ContactGroupDelete(string id) =>
        Invoke<bool?>(new Ask("contact_group_delete") { Id = id }) ?? false;

    /// <summary>
    /// An empty secret is turned into null so that Credential is omitted rather than sent as "". A
    /// null readOnly is omitted as well.
    /// </summary>
    internal static List<CardDavCollection> CarddavAdd(string url, string username, string auth, string secret, string accountId, bool? readOnly = null) =>
        Required<List<CardDavCollection>>(new Ask("carddav_add")
        {
            Url = url,
            Username = username,
            Auth = auth,
            Credential = string.IsNullOrEmpty(secret) ? null : secret,
            AccountId = accountId,
            ReadOnly = readOnly,
        });

    internal static List<CardDavCollection> CarddavList() =>
        Required<List<CardDavCollection>>(new Ask("carddav_list"));

    /// <summary>
    /// InvokeVoid still runs the full Unwrap check, so an engine error throws even though no value
    /// is returned.
    /// </summary>
    internal static void CarddavRemove(string id) =>
        InvokeVoid(new Ask("carddav_remove") { Id = id });

    internal static CardDavSyncReport CarddavSync(string id) =>
        Required<CardDavSyncReport>(new Ask("carddav_sync") { Id = id });

    internal static List<KeyInfo> KeyList(string? accountId = null) =>
        Required<List<KeyInfo>>(new Ask("key_list") { AccountId = accountId });

    /// <summary>
    /// The key bytes travel as base64 text inside the JSON string. An empty passphrase is turned
    /// into null and therefore omitted.
    /// </summary>
    internal static KeyImportReport KeyImport(string dataBase64, string passphrase, string accountId) =>
        Required<KeyImportReport>(new Ask("key_import")
        {
            DataBase64 = dataBase64,
            Passphrase = string.IsNullOrEmpty(passphrase) ? null : passphrase,
            AccountId = accountId,
        });

    /// <summary>
    /// SecretHalf is set only when secret is true; false becomes null and is dropped, so the member
    /// appears only for secret exports.
    /// </summary>
    internal static KeyExport KeyExport(string fingerprint, bool secret, string passphrase) => Required<KeyExport>(new Ask("key_export")
    {
        Fingerprint = fingerprint,
        SecretHalf = secret ? true : null,
        Passphrase = string.IsNullOrEmpty(passphrase) ? null : passphrase,
    });

    /// <summary>
    /// A whitespace-only name is omitted. The passphrase and expiresInDays go through unchanged, so
    /// only null values of those drop out of the JSON.
    /// </summary>
    internal static KeyInfo KeyGenerate(string accountId, string email, string? name, string algorithm, uint? expiresInDays, string? passphrase) =>
        Required<KeyInfo>(new Ask("key_generate")
        {
            AccountId = accountId,
            Email = email,
            Name = string.IsNullOrWhiteSpace(name) ? null : name,
            Algorithm = algorithm,
            ExpiresInDays = expiresInDays,
            Passphrase = passphrase,
        });

    internal static bool KeyDelete(string fingerprint) =>
        Invoke<bool?>(new Ask("key_delete") { Fingerprint = fingerprint }) ?? false;

    /// <summary>
    /// The emails are copied into a new List before serializing. The protocol defaults to
    /// Security.OpenPgp when the caller passes none.
    /// </summary>
    internal static RecipientKeys KeyForRecipients(IReadOnlyList<string> emails, string protocol = Security.OpenPgp) =>
        Required<RecipientKeys>(new Ask("key_for_recipients")
        {
            Emails = new List<string>(emails),
            Protocol = protocol,
        });

    /// <summary>
    /// Remember is always sent, even when false, because only null members are dropped.
    /// </summary>
    internal static UnlockedKey KeyPassphraseUnlock(string fingerprint, string passphrase, bool remember) =>
        Required<UnlockedKey>(new Ask("key_passphrase_unlock")
        {
            Fingerprint = fingerprint,
            Passphrase = passphrase,
            Remember = remember,
        });

    internal static bool KeyPassphraseLock(string fingerprint) =>
        Invoke<bool?>(new Ask("key_passphrase_lock") { Fingerprint = fingerprint }) ?? false;

    /// <summary>
    /// A null or empty folders list sends no Folders member at all. This uses the Ask shape under
    /// the "search" name and adds Scope and Folders, whereas Search further down sends "search"
    /// through Request.
    /// </summary>
    internal static SearchAnswer Find(string query, string scope, string accountId, string folder, IReadOnlyList<string>? folders = null, bool local = true) => Required<SearchAnswer>(new Ask("search")
    {
        Query = query,
        Scope = scope,
        AccountId = accountId,
        Folder = folder,
        Folders = folders == null || folders.Count == 0 ? null : new List<string>(folders),
        Local = local,
    });

    internal static SavedSearch SearchSave(SavedSearch search) =>
        Required<SavedSearch>(new Ask("search_save") { Search = search });

    internal static List<SavedSearch> SearchList() =>
        Required<List<SavedSearch>>(new Ask("search_list"));

    internal static bool SearchDelete(string id) =>
        Invoke<bool?>(new Ask("search_delete") { Id = id }) ?? false;

    /// <summary>
    /// Serializes with the shared options, so null members are omitted. This is internal rather
    /// than private, which makes the JSON form reachable outside the class.
    /// </summary>
    internal static string Write(Request request) => JsonSerializer.Serialize(request, SerializerOptions);

    /// <summary>
    /// The reply is an envelope object. For example, {"ok":false,"kind":"auth","error":"x"} throws
    /// with kind "auth", while {"ok":true} or {"ok":true,"value":null} returns default(T).
    /// </summary>
    internal static T Unwrap<T>(string json)
    {
        // Deserialization has to happen before the using scope ends, because JsonElement values
        // read from the document's buffer, which is released on dispose.
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        // A missing "ok" counts as failure. GetBoolean throws InvalidOperationException when "ok"
        // is present but is not a JSON true or false.
        if (!root.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
        {
            // The kind falls back to "invalid" when it is absent or null. Dispatch and Required
            // use that same kind for their own failures, so callers can handle one kind for every
            // malformed or empty reply.
            var kind = root.TryGetProperty("kind", out var kindElement) ? kindElement.GetString() ?? "invalid" : "invalid";
            var error = root.TryGetProperty("error", out var errorElement) ? errorElement.GetString() ?? "The mail operation failed." : "The mail operation failed.";
            // The third argument is the optional "message" string, passed as null when the reply
            // has none.
            throw new MailCoreException(kind, error, root.TryGetProperty("message", out var message) ? message.GetString() : null);
        }

        // The value is null for reference and nullable types. That is why Invoke<bool?> can yield
        // null for the ?? false fallbacks and Invoke<StoredDraft> can yield null for a missing
        // draft.
        if (!root.TryGetProperty("value", out var value) || value.ValueKind == JsonValueKind.Null)
        {
            return default!;
        }

        // This uses the same options as serialization. The null-forgiving ! is not a guarantee of
        // non-null; a JSON null value has already been handled above.
        return JsonSerializer.Deserialize<T>(value, SerializerOptions)!;
    }

    private static T Invoke<T>(Request request) => Dispatch<T>(Write(request));

    /// <summary>
    /// The order is: call the engine, reject a zero pointer, copy the reply into a managed string,
    /// unwrap it, and free the native string in every case.
    /// </summary>
    private static T Dispatch<T>(string requestJson)
    {
        // CachePath is read on every call, so setting it changes only the calls that come after.
        var pointer = nail_core_invoke(CachePath, requestJson);
        // A zero pointer has nothing to free, so the check throws before the try block, whose
        // finally would otherwise hand IntPtr.Zero to the free function.
        if (pointer == IntPtr.Zero)
        {
            throw new MailCoreException("invalid", "The mail engine did not respond.", null);
        }

        try
        {
            // PtrToStringUTF8 copies the bytes up to the first null into a managed string, so the
            // native buffer can be released without affecting json.
            var json = Marshal.PtrToStringUTF8(pointer) ?? throw new MailCoreException("invalid", "The mail engine returned no result.", null);
            return Unwrap<T>(json);
        }
        finally
        {
            // This runs even when Unwrap throws on an error envelope; without it, every failed
            // reply would leave its native string unreleased.
            nail_core_free_string(pointer);
        }
    }

    /// <summary>
    /// This turns a missing value into a MailCoreException. For a non-nullable value type T, the
    /// null check can never fire.
    /// </summary>
    private static T Required<T>(Request request)
    {
        var value = Invoke<T>(request);
        return value is null ? throw new MailCoreException("invalid", "The mail engine returned no result.", null) : value;
    }

    /// <summary>
    /// With JsonElement as T, any value shape deserializes without mapping onto a type, and the
    /// result is discarded; only the envelope check still matters.
    /// </summary>
    private static void InvokeVoid(Request request) => Invoke<JsonElement>(request);


    /// <summary>
    /// The account and folder operations below all use the Request shape and reach the same
    /// Dispatch path as the Ask operations.
    /// </summary>
    internal static List<AccountRecord> Accounts() => Required<List<AccountRecord>>(new Request("accounts"));
    /// <summary>
    /// On success the engine replies with a folder list for the new account. The secret is sent
    /// exactly as given.
    /// </summary>
    internal static List<FolderRecord> AddAccount(AccountRecord account, string secret) => Required<List<FolderRecord>>(new Request("add_account") { Account = account, Secret = secret });
    /// <summary>
    /// The password travels in the Secret member, the same member AddAccount uses.
    /// </summary>
    internal static AccountRecord AccountUpdate(AccountRecord account, string password) => Required<AccountRecord>(new Request("account_update") { Account = account, Secret = password });
    internal static AccountRecord AccountRename(string accountId, string name) => Required<AccountRecord>(new Request("account_rename") { AccountId = accountId, Name = name });
    internal static void RemoveAccount(string accountId) => InvokeVoid(new Request("remove_account") { AccountId = accountId });
    internal static OAuthState OauthStatus(string accountId) => Required<OAuthState>(new Request("oauth_status") { AccountId = accountId });


    internal static List<FolderRecord> Folders(string accountId) => Required<List<FolderRecord>>(new Request("folders") { AccountId = accountId });
    internal static List<FolderRecord> RefreshFolders(string accountId) => Required<List<FolderRecord>>(new Request("refresh_folders") { AccountId = accountId });
    internal static Dictionary<string, uint> UnreadCounts(string accountId) => Required<Dictionary<string, uint>>(new Request("unread_counts") { AccountId = accountId });
    /// <summary>
    /// beforeUid and beforeTimestamp form a paging cursor. Each is omitted when null, so a first
    /// page sends neither.
    /// </summary>
    internal static List<MailItem> CachedMessages(string accountId, string folder, uint limit, uint? beforeUid = null, long? beforeTimestamp = null) => Required<List<MailItem>>(new Request("cached_messages") { AccountId = accountId, Folder = folder, Limit = limit, BeforeUid = beforeUid, BeforeTimestamp = beforeTimestamp });
    internal static OlderPage LoadOlder(string accountId, string folder, uint limit) => Required<OlderPage>(new Request("load_older") { AccountId = accountId, Folder = folder, Limit = limit });
    internal static List<ThreadRecord> Threads(string accountId, string folder, uint limit) => Required<List<ThreadRecord>>(new Request("threads") { AccountId = accountId, Folder = folder, Limit = limit });
    /// <summary>
    /// The native call blocks this thread until the engine replies, and only the Changed flag of
    /// the report reaches the caller.
    /// </summary>
    internal static bool WaitForChange(string accountId, string folder, uint timeoutMs) => Required<ChangeReport>(new Request("wait_for_change") { AccountId = accountId, Folder = folder, TimeoutMs = timeoutMs }).Changed;
    /// <summary>
    /// This catches every exception, including engine errors and a failure to load the library, so
    /// a cancel never throws to its caller.
    /// </summary>
    internal static void WaitCancel(string accountId)
    {
        try { InvokeVoid(new Request("wait_cancel") { AccountId = accountId }); }
        catch (Exception) { }
    }
    internal static SyncReport Sync(string accountId, string folder, uint limit) => Required<SyncReport>(new Request("sync") { AccountId = accountId, Folder = folder, Limit = limit });
    internal static BodyRecord Body(string accountId, string folder, uint uid, bool allowRemote) => Required<BodyRecord>(new Request("body") { AccountId = accountId, Folder = folder, Uid = uid, AllowRemote = allowRemote });
    internal static AttachmentData Attachment(string accountId, string folder, uint uid, int partId) => Required<AttachmentData>(new Request("attachment") { AccountId = accountId, Folder = folder, Uid = uid, PartId = partId });
    internal static Dictionary<string, InlinePart> InlineParts(string accountId, string folder, uint uid) => Required<Dictionary<string, InlinePart>>(new Request("inline_parts") { AccountId = accountId, Folder = folder, Uid = uid });
    internal static InlinedImages InlineRemoteImages(string accountId, string folder, uint uid) => Required<InlinedImages>(new Request("inline_remote_images") { AccountId = accountId, Folder = folder, Uid = uid });
    /// <summary>
    /// A single uid goes through Invoke, so a null Queued can come back. SetFlags further down
    /// sends the same "set_flag" name with a Uids list instead.
    /// </summary>
    internal static Queued SetFlag(string accountId, string folder, uint uid, string flag, bool on) => Invoke<Queued>(new Request("set_flag") { AccountId = accountId, Folder = folder, Uid = uid, Flag = flag, On = on });
    internal static Queued Move(string accountId, string from, string to, uint uid) => Invoke<Queued>(new Request("move") { AccountId = accountId, From = from, To = to, Uid = uid });
    internal static Queued Delete(string accountId, string folder, uint uid) => Invoke<Queued>(new Request("delete") { AccountId = accountId, Folder = folder, Uid = uid });
    internal static List<MailItem> Search(string accountId, string folder, string query, bool local) => Required<List<MailItem>>(new Request("search") { AccountId = accountId, Folder = folder, Query = query, Local = local });
    /// <summary>
    /// A null sendAt is omitted from the request. This uses Required, so a missing Queued throws
    /// rather than returning null.
    /// </summary>
    internal static Queued Send(string accountId, DraftRecord draft, long? sendAt = null) => Required<Queued>(new Request("send") { AccountId = accountId, Draft = draft, SendAt = sendAt });
    internal static DraftCheckReport DraftCheck(string accountId, DraftRecord draft) => Required<DraftCheckReport>(new Request("draft_check") { AccountId = accountId, Draft = draft });
    internal static DraftRecord ReplyDraft(string accountId, string folder, uint uid, bool all) => Required<DraftRecord>(new Request("reply_draft") { AccountId = accountId, Folder = folder, Uid = uid, All = all });
    internal static DraftRecord ForwardDraft(string accountId, string folder, uint uid, bool includeAttachments = true) => Required<DraftRecord>(new Request("forward_draft") { AccountId = accountId, Folder = folder, Uid = uid, IncludeAttachments = includeAttachments });
    internal static FiledDraft SaveDraft(string accountId, DraftRecord draft) => Required<FiledDraft>(new Request("save_draft") { AccountId = accountId, Draft = draft });
    internal static List<OutboxItem> OutboxList(string accountId) => Required<List<OutboxItem>>(new Request("outbox_list") { AccountId = accountId });
    /// <summary>
    /// A missing value means the entry was not cancelled; only an error envelope throws.
    /// </summary>
    internal static bool OutboxCancel(string accountId, long id) => Invoke<bool?>(new Request("outbox_cancel") { AccountId = accountId, Id = id }) ?? false;
    /// <summary>
    /// This uses Invoke, so a reply with no value returns null rather than throwing; DraftLoad
    /// behaves the same way.
    /// </summary>
    internal static StoredDraft OutboxRestore(string accountId, long id) => Invoke<StoredDraft>(new Request("outbox_restore") { AccountId = accountId, Id = id });
    internal static FlushReport FlushActions(string accountId) => Required<FlushReport>(new Request("flush_actions") { AccountId = accountId });
    internal static void RemoteImagesAllow(string accountId, string senderEmail) => InvokeVoid(new Request("remote_images_allow") { AccountId = accountId, SenderEmail = senderEmail });
    internal static List<string> RemoteImagesList(string accountId) => Required<List<string>>(new Request("remote_images_list") { AccountId = accountId });
    internal static void RemoteImagesRevoke(string accountId, string senderEmail) => InvokeVoid(new Request("remote_images_revoke") { AccountId = accountId, SenderEmail = senderEmail });
    internal static StoredDraft DraftSave(string accountId, string draftId, DraftRecord draft) => Required<StoredDraft>(new Request("draft_save") { AccountId = accountId, DraftId = draftId, Draft = draft });
    internal static List<DraftSummary> DraftList(string accountId) => Required<List<DraftSummary>>(new Request("draft_list") { AccountId = accountId });
    internal static StoredDraft DraftLoad(string accountId, string draftId) => Invoke<StoredDraft>(new Request("draft_load") { AccountId = accountId, DraftId = draftId });
    internal static void DraftDelete(string accountId, string draftId) => InvokeVoid(new Request("draft_delete") { AccountId = accountId, DraftId = draftId });
    internal static List<IdentityRecord> IdentityList(string accountId) => Required<List<IdentityRecord>>(new Request("identity_list") { AccountId = accountId });
    internal static IdentityRecord IdentityAdd(string accountId, IdentityRecord identity) => Required<IdentityRecord>(new Request("identity_add") { AccountId = accountId, Identity = identity });
    internal static IdentityRecord IdentityUpdate(string accountId, IdentityRecord identity) => Required<IdentityRecord>(new Request("identity_update") { AccountId = accountId, Identity = identity });
    internal static bool IdentityRemove(string accountId, string identityId) => Invoke<bool?>(new Request("identity_remove") { AccountId = accountId, IdentityId = identityId }) ?? false;
    internal static List<ContactSuggestion> ContactsSuggest(string accountId, string prefix, uint limit) => Required<List<ContactSuggestion>>(new Request("contacts_suggest") { AccountId = accountId, Prefix = prefix, Limit = limit });
    internal static DraftSecurity AccountSecurityDefaultGet(string accountId) => Required<DraftSecurity>(new Request("account_security_default_get") { AccountId = accountId });
    internal static void AccountSecurityDefaultSet(string accountId, DraftSecurity security) => InvokeVoid(new Request("account_security_default_set") { AccountId = accountId, Security = security });
    /// <summary>
    /// This returns null when the reply has no value, whereas Settings below throws in that case.
    /// </summary>
    internal static string? Setting(string key) => Invoke<string?>(new Request("setting") { Key = key });
    internal static Dictionary<string, string> Settings() => Required<Dictionary<string, string>>(new Request("settings"));
    internal static void SetSetting(string key, string value) => InvokeVoid(new Request("set_setting") { Key = key, Value = value });
    internal static ProfileExportReport ProfileExport(string passphrase, bool includeSecrets) => Required<ProfileExportReport>(new Request("profile_export") { Passphrase = passphrase, IncludeSecrets = includeSecrets });
    internal static ProfileManifest ProfileInspect(string data, string passphrase) => Required<ProfileManifest>(new Request("profile_inspect") { Data = data, Passphrase = passphrase });
    internal static ProfileImportReport ProfileImport(string data, string passphrase, string mode, bool importSecrets) => Required<ProfileImportReport>(new Request("profile_import") { Data = data, Passphrase = passphrase, Mode = mode, ImportSecrets = importSecrets });
    /// <summary>
    /// Platform is always sent as "windows", whatever the caller passes.
    /// </summary>
    internal static CloudStatus CloudSignIn(string url, string email, string password, string appVersion) => Required<CloudStatus>(new Request("cloud_sign_in") { Url = url, Email = email, Password = password, Platform = "windows", AppVersion = appVersion });
    internal static UpdateOffer UpdateCheck(string current, string package) => Required<UpdateOffer>(new Request("update_check") { Current = current, Package = package });
    /// <summary>
    /// Only the Url and Sha256 of file are copied into the request, so a null file throws
    /// NullReferenceException before any native call.
    /// </summary>
    internal static UpdateDownloaded UpdateDownload(UpdateFile file, string directory) => Required<UpdateDownloaded>(new Request("update_download") { Url = file.Url, Sha256 = file.Sha256, Directory = directory });
    internal static CloudStatus CloudStatus(bool refresh) => Required<CloudStatus>(new Request("cloud_status") { Refresh = refresh });
    internal static void CloudSignOut() => InvokeVoid(new Request("cloud_sign_out"));
    internal static CloudRecoveryCode CloudSyncStart() => Required<CloudRecoveryCode>(new Request("cloud_sync_start"));
    internal static CloudRecoveryCode CloudSyncNewCode() => Required<CloudRecoveryCode>(new Request("cloud_sync_new_code"));
    internal static CloudSyncReport CloudSyncJoin(string code) => Required<CloudSyncReport>(new Request("cloud_sync_join") { Code = code });
    internal static void CloudSyncStop() => InvokeVoid(new Request("cloud_sync_stop"));
    internal static CloudSyncReport CloudSync() => Required<CloudSyncReport>(new Request("cloud_sync"));

    /// <summary>
    /// This uses the same "set_flag" name as SetFlag but sends a Uids list and expects a
    /// BulkReport; MoveMany and DeleteMany pair with Move and Delete the same way.
    /// </summary>
    internal static BulkReport SetFlags(string accountId, string folder, IReadOnlyList<uint> uids, string flag, bool on) =>
        Required<BulkReport>(new Request("set_flag") { AccountId = accountId, Folder = folder, Uids = new List<uint>(uids), Flag = flag, On = on });

    internal static BulkReport MoveMany(string accountId, string from, string to, IReadOnlyList<uint> uids) =>
        Required<BulkReport>(new Request("move") { AccountId = accountId, From = from, To = to, Uids = new List<uint>(uids) });

    internal static BulkReport DeleteMany(string accountId, string folder, IReadOnlyList<uint> uids) =>
        Required<BulkReport>(new Request("delete") { AccountId = accountId, Folder = folder, Uids = new List<uint>(uids) });

    internal static FolderReadReport MarkFolderRead(string accountId, string folder) =>
        Required<FolderReadReport>(new Request("mark_folder_read") { AccountId = accountId, Folder = folder });

    internal static MailboxPath MailboxCreate(string accountId, string path, string? parent = null) =>
        Required<MailboxPath>(new Request("mailbox_create") { AccountId = accountId, Path = path, Parent = parent });

    internal static MailboxPath MailboxRename(string accountId, string from, string to) =>
        Required<MailboxPath>(new Request("mailbox_rename") { AccountId = accountId, From = from, To = to });

    internal static void MailboxDelete(string accountId, string path) =>
        InvokeVoid(new Request("mailbox_delete") { AccountId = accountId, Path = path });

    internal static void MailboxSubscribe(string accountId, string path, bool on) =>
        InvokeVoid(new Request("mailbox_subscribe") { AccountId = accountId, Path = path, On = on });

    internal static BulkReport JunkMark(string accountId, string folder, IReadOnlyList<uint> uids, bool junk) =>
        Required<BulkReport>(new Request("junk_mark") { AccountId = accountId, Folder = folder, Uids = new List<uint>(uids), Junk = junk });

    internal static QuotaReport Quota(string accountId) =>
        Required<QuotaReport>(new Request("quota") { AccountId = accountId });

    internal static KeywordReport Keywords(string accountId, string folder) =>
        Required<KeywordReport>(new Request("keywords") { AccountId = accountId, Folder = folder });

    internal static BulkReport Snooze(string accountId, string folder, IReadOnlyList<uint> uids, long until) =>
        Required<BulkReport>(new Request("snooze") { AccountId = accountId, Folder = folder, Uids = new List<uint>(uids), Until = until });

    internal static List<SnoozedMessage> SnoozeList(string accountId) =>
        Required<List<SnoozedMessage>>(new Request("snooze_list") { AccountId = accountId });

    internal static List<WokenMessage> Unsnooze(string accountId, string folder, IReadOnlyList<uint> uids) =>
        Required<List<WokenMessage>>(new Request("unsnooze") { AccountId = accountId, Folder = folder, Uids = new List<uint>(uids) });

    /// <summary>
    /// A blank or whitespace comment is omitted. SendReply is always sent, even when false.
    /// </summary>
    internal static InvitationAnswer InvitationRespond(string accountId, string folder, uint uid, string response, string comment, bool sendReply) =>
        Required<InvitationAnswer>(new Request("invitation_respond") { AccountId = accountId, Folder = folder, Uid = uid, Response = response, Comment = string.IsNullOrWhiteSpace(comment) ? null : comment, SendReply = sendReply });

    internal static UnsubscribeAnswer Unsubscribe(string accountId, string folder, uint uid) =>
        Required<UnsubscribeAnswer>(new Request("unsubscribe") { AccountId = accountId, Folder = folder, Uid = uid });

    /// <summary>
    /// Automatic is set only when true, so a manual receipt sends no Automatic member at all.
    /// </summary>
    internal static ReceiptAnswer ReceiptSend(string accountId, string folder, uint uid, bool automatic = false) =>
        Required<ReceiptAnswer>(new Request("receipt_send") { AccountId = accountId, Folder = folder, Uid = uid, Automatic = automatic ? true : null });

    internal static MessageSource Source(string accountId, string folder, uint uid) =>
        Required<MessageSource>(new Request("message_source") { AccountId = accountId, Folder = folder, Uid = uid });

    internal static ExportedMail Export(string accountId, string folder, IReadOnlyList<uint> uids, string format) =>
        Required<ExportedMail>(new Request("message_export") { AccountId = accountId, Folder = folder, Uids = new List<uint>(uids), Format = format });

    internal static PrintableMessage PrintHtml(string accountId, string folder, uint uid, bool allowRemote) =>
        Required<PrintableMessage>(new Request("print_html") { AccountId = accountId, Folder = folder, Uid = uid, AllowRemote = allowRemote });

    /// <summary>
    /// Offset and Limit are always sent, with Offset as a long and Limit as a uint, alongside the
    /// Upload flag and the source path.
    /// </summary>
    internal static ImportBatch MailImport(string accountId, string folder, string format, string path, bool upload, long offset, uint limit) =>
        Required<ImportBatch>(new Request("mail_import") { AccountId = accountId, Folder = folder, Format = format, Path = path, Upload = upload, Offset = offset, Limit = limit });

    /// <summary>
    /// The rule, sieve, vacation and cross-account operations build Ask objects; the Ask overloads
    /// at the end serialize and dispatch them the same way.
    /// </summary>
    internal static List<RuleRecord> RuleList(string accountId) =>
        Required<List<RuleRecord>>(new Ask("rule_list") { AccountId = accountId });

    internal static RuleRecord RuleAdd(string accountId, RuleRecord rule) =>
        Required<RuleRecord>(new Ask("rule_add") { AccountId = accountId, Rule = rule });

    internal static RuleRecord RuleUpdate(string accountId, RuleRecord rule) =>
        Required<RuleRecord>(new Ask("rule_update") { AccountId = accountId, Rule = rule });

    /// <summary>
    /// The ?. and ?? turn a missing RuleRemoved into false; an error envelope still throws.
    /// </summary>
    internal static bool RuleRemove(string accountId, string ruleId) =>
        Invoke<RuleRemoved>(new Ask("rule_remove") { AccountId = accountId, RuleId = ruleId })?.Removed ?? false;

    internal static List<RuleRecord> RuleReorder(string accountId, IReadOnlyList<string> ruleIds) =>
        Required<List<RuleRecord>>(new Ask("rule_reorder") { AccountId = accountId, RuleIds = new List<string>(ruleIds) });

    /// <summary>
    /// A null uids or ruleIds is omitted. An empty list is still sent as [], unlike the
    /// empty-folder handling in Find.
    /// </summary>
    internal static RuleRunReport RuleRun(string accountId, string folder, IReadOnlyList<uint>? uids = null, IReadOnlyList<string>? ruleIds = null) =>
        Required<RuleRunReport>(new Ask("rule_run")
        { AccountId = accountId, Folder = folder, Uids = uids == null ? null : new List<uint>(uids), RuleIds = ruleIds == null ? null : new List<string>(ruleIds) });

    internal static SieveStatus SieveStatus(string accountId) =>
        Required<SieveStatus>(new Ask("sieve_status") { AccountId = accountId });

    /// <summary>
    /// Required&lt;string&gt; throws when the reply value is missing or null.
    /// </summary>
    internal static string SieveGet(string accountId, string name) =>
        Required<string>(new Ask("sieve_get") { AccountId = accountId, Name = name });

    internal static void SievePut(string accountId, string name, string script, bool activate) =>
        InvokeVoid(new Ask("sieve_put") { AccountId = accountId, Name = name, Script = script, Activate = activate });

    internal static void SieveDelete(string accountId, string name) =>
        InvokeVoid(new Ask("sieve_delete") { AccountId = accountId, Name = name });

    internal static void SieveActivate(string accountId, string name) =>
        InvokeVoid(new Ask("sieve_activate") { AccountId = accountId, Name = name });

    internal static GeneratedSieve SieveFromRules(string accountId, IReadOnlyList<string>? ruleIds = null) =>
        Required<GeneratedSieve>(new Ask("sieve_from_rules") { AccountId = accountId, RuleIds = ruleIds == null ? null : new List<string>(ruleIds) });

    internal static VacationRecord VacationGet(string accountId) =>
        Required<VacationRecord>(new Ask("vacation_get") { AccountId = accountId });

    /// <summary>
    /// The record's fields are copied into the flat request. new List&lt;string&gt;(away.Addresses)
    /// throws ArgumentNullException when Addresses is null.
    /// </summary>
    internal static void VacationSet(string accountId, VacationRecord away) =>
        InvokeVoid(new Ask("vacation_set")
        {
            AccountId = accountId,
            Enabled = away.Enabled,
            Subject = away.Subject,
            Message = away.Message,
            StartsAt = away.StartsAt,
            EndsAt = away.EndsAt,
            Addresses = new List<string>(away.Addresses),
            IntervalDays = away.IntervalDays,
        });

    internal static List<UnifiedFolder> UnifiedFolders() =>
        Required<List<UnifiedFolder>>(new Ask("unified_folders"));

    /// <summary>
    /// This reuses the "folders" name from Folders but sends no AccountId and expects
    /// UnifiedFolderRecord items.
    /// </summary>
    internal static List<UnifiedFolderRecord> AllFolders() =>
        Required<List<UnifiedFolderRecord>>(new Ask("folders"));

    internal static Dictionary<string, Dictionary<string, uint>> AllUnreadCounts() =>
        Required<Dictionary<string, Dictionary<string, uint>>>(new Ask("unread_counts"));

    /// <summary>
    /// The cursor carries the account and folder as well as the uid and timestamp. Each part is
    /// omitted when null, so a first page sends only Role and Limit.
    /// </summary>
    internal static List<MailItem> CachedAcross(string role, uint limit, uint? beforeUid = null, long? beforeTimestamp = null, string? beforeAccountId = null, string? beforeFolder = null) =>
        Required<List<MailItem>>(new Ask("cached_messages")
        {
            Role = role,
            Limit = limit,
            BeforeUid = beforeUid,
            BeforeTimestamp = beforeTimestamp,
            BeforeAccountId = beforeAccountId,
            BeforeFolder = beforeFolder,
        });

    internal static List<ThreadRecord> ThreadsAcross(string role, uint limit) =>
        Required<List<ThreadRecord>>(new Ask("threads") { Role = role, Limit = limit });

    /// <summary>
    /// This mirrors Write(Request) for the Ask shape, using the same options.
    /// </summary>
    internal static string Write(Ask ask) => JsonSerializer.Serialize(ask, SerializerOptions);

    private static T Invoke<T>(Ask ask) => Dispatch<T>(Write(ask));

    /// <summary>
    /// This applies the same null check as the Request overload of Required.
    /// </summary>
    private static T Required<T>(Ask ask)
    {
        var value = Invoke<T>(ask);
        return value is null ? throw new MailCoreException("invalid", "The mail engine returned no result.", null) : value;
    }

    /// <summary>
    /// As with the Request overload, errors still throw and the value is discarded.
    /// </summary>
    private static void InvokeVoid(Ask ask) => Invoke<JsonElement>(ask);

    /// <summary>
    /// WhenWritingNull is what makes the empty-to-null conversions and optional arguments above
    /// omit their members. No naming policy is set here.
    /// </summary>
    internal static readonly JsonSerializerOptions SerializerOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// This is sent as the first argument of every native call; it starts as an empty string.
    /// </summary>
    internal static string CachePath { get; set; } = string.Empty;
}
