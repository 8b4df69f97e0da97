using System.Text.Json.Serialization;

namespace Nail.WinUI;

/// <summary>
/// One contact — the shape the picker, editor and sync all agree on.
/// Immutable record with JSON serialization; behaviour a card or row needs is inline here.
/// </summary>
public record ContactRecord
{
  [JsonPropertyName("id")]
  public string Id { get; init; } = "";

  [JsonPropertyName("display_name")]
  public string? DisplayName { get; init; }

  [JsonPropertyName("given_name")]
  public string? GivenName { get; init; }

  [JsonPropertyName("family_name")]
  public string? FamilyName { get; init; }

  [JsonPropertyName("organisation")]
  public string? Organisation { get; init; }

  [JsonPropertyName("title")]
  public string? Title { get; init; }

  [JsonPropertyName("emails")]
  public List<ContactEmail> Emails { get; init; } = [];

  [JsonPropertyName("phones")]
  public List<ContactPhone> Phones { get; init; } = [];

  [JsonPropertyName("addresses")]
  public List<ContactAddress> Addresses { get; init; } = [];

  [JsonPropertyName("birthday")]
  public string? Birthday { get; init; }

  [JsonPropertyName("notes")]
  public string? Notes { get; init; }

  [JsonPropertyName("photo_base64")]
  public string? PhotoBase64 { get; init; }

  [JsonPropertyName("photo_mime_type")]
  public string? PhotoMimeType { get; init; }

  [JsonPropertyName("groups")]
  public List<string> Groups { get; init; } = [];

  /// <summary>Where this record came from, such as `local` or `carddav`.</summary>
  [JsonPropertyName("source")]
  public string Source { get; init; } = Book.Local;

  // ---- server identity + card fields the UI doesn't show — but which must round-trip

  /// <summary>
  /// The server's identity for this contact. The UI never reads these, but they must be carried
  /// forward so a save updates the contact the server already has instead of creating a duplicate.
  /// </summary>
  [JsonPropertyName("collection_id")]
  public string? CollectionId { get; init; }

  [JsonPropertyName("etag")]
  public string? Etag { get; init; }

  /// <summary>
  /// This defaults to an empty string rather than null, unlike the other identity fields.
  /// </summary>
  [JsonPropertyName("uid")]
  public string Uid { get; init; } = "";

  [JsonPropertyName("href")]
  public string? Href { get; init; }

  /// <summary>vCard properties we read but don't show, verbatim, so a save doesn't delete them.</summary>
  [JsonPropertyName("unknown")]
  public List<string> Unknown { get; init; } = [];

  [JsonPropertyName("vcard_version")]
  public string? VcardVersion { get; init; }

  // ---- local store columns that aren't part of the card

  [JsonPropertyName("updated_at")]
  public long UpdatedAt { get; init; }

  [JsonPropertyName("has_key")]
  public bool HasKey { get; init; }

  [JsonPropertyName("dirty")]
  public bool Dirty { get; init; }

  [JsonPropertyName("deleted")]
  public bool Deleted { get; init; }

  // ---- derived display strings, not wire fields.

  /// <summary>The name line for the row and the heading of the card.</summary>
  [JsonIgnore]
  public string Who => Book.NameOf(this);

  /// <summary>The primary email address, else the first one, or null if there isn't one.</summary>
  [JsonIgnore]
  public string? PrimaryEmail => Emails.FirstOrDefault(entry => entry.Primary)?.Address
                                  ?? Emails.FirstOrDefault()?.Address;

  /// <summary>The second, quieter line on a row: "email · organisation".</summary>
  [JsonIgnore]
  public string Subtitle
  {
    get
    {
      var parts =
                        new List<string>();

      // An empty address is skipped along with a missing one, so the line never starts with a
      // separator.
      if (PrimaryEmail is { Length: > 0 })
      {
        parts.Add(PrimaryEmail);
      }

      if (!string.IsNullOrWhiteSpace(Organisation))
      {
        // The whitespace check above is what backs the null-forgiving operator here.
        parts.Add(Organisation!);
      }

      return parts.Count != 0 ? string.Join(" · ", parts) : "No address";
    }
  }

  /// <summary>What sync status this record carries, once we've talked to a CardDAV server.</summary>
  [JsonIgnore]
  public string SyncNote
  {
    get
    {
      // Deleted is checked before Dirty, so a record that is both shows the deletion note.
      if (Deleted)
      {
        return "Deleted here — waiting for the server to take it";
      }

      if (Dirty)
      {
        return "Changed here — not on the server yet";
      }

      // An empty note means the record has no pending local change to show.
      return string.Empty;
    }
  }

  /// <summary>
  /// This is an exact, case-sensitive match, so any other source value, including the "local"
  /// default, counts as not from the server.
  /// </summary>
  [JsonIgnore]
  public bool FromServer => Source == Book.Carddav;

  /// <summary>Initials for the avatar, from the display name.</summary>
  [JsonIgnore]
  public string Initials => Book.Initials(Who);

  /// <summary>
  /// A copy flagged as changed on this device, so the next sync pushes it to the server.
  /// </summary>
  public ContactRecord Resolved() => this with { Dirty = true };
}
