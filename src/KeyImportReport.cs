using System.Text.Json.Serialization;

namespace Nail.WinUI;

/// What an import says back: the keys the file held, how many of them
/// were new, and how many came with a secret half.
internal record KeyImportReport(
    [property: JsonPropertyName("imported")]
        List<KeyInfo> Imported,
    [property: JsonPropertyName("new_keys")]
        int NewKeys,
    [property: JsonPropertyName("secret_keys")]
        int SecretKeys)
{
    /// The count shown after an import, in words.
    public string Describe()
    {
        // An empty file is reported before the counts are looked at.
        if (Imported.Count == 0)
            return "That file held no keys.";

        // Keys were found but none was new, so all of them were already known and only updated.
        if (NewKeys == 0)
            return Imported.Count == 1
                ? "That key was already here, and has been brought up to date."
                : "Those keys were already here, and have been brought up to date.";

        // The secret count is mentioned only when it is above zero. With one new key, the count
        // itself is not shown.
        if (SecretKeys > 0)
            return NewKeys == 1
                ? "One key imported, with its secret half. It is kept in Windows Credential Manager."
                : $"{NewKeys} keys imported, {SecretKeys} of them with a secret half. " +
                  "Those are kept in Windows Credential Manager.";

        return NewKeys == 1 ? "One key imported." : $"{NewKeys} keys imported.";
    }
}
