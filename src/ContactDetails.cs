using System.Linq;
using System.Text.Json.Serialization;

namespace Nail.WinUI;

/// <summary>An e-mail address attached to a contact.</summary>
public record ContactEmail([property: JsonPropertyName("address")] string Address)
{
    [JsonPropertyName("label")]
    public string? Label { get; init; }

    [JsonPropertyName("primary")]
    public bool Primary { get; init; }

    [JsonPropertyName("has_key")]
    public bool HasKey { get; init; }

    /// <summary>The address, followed by its label in parentheses when one is set.</summary>
    [JsonIgnore]
    public string Display
    {
        get
        {
            // An empty label counts as no label, but a whitespace-only label is still shown in
            // parentheses.
            if (Label == null || Label.Length <= 0)
                return Address;
            return Address + " (" + Label + ")";
        }
    }
}

/// <summary>A phone number attached to a contact.</summary>
public record ContactPhone([property: JsonPropertyName("number")] string Number)
{
    [JsonPropertyName("label")]
    public string? Label { get; init; }

    /// <summary>The number, followed by its label in parentheses when one is set.</summary>
    [JsonIgnore]
    public string Display
    {
        get
        {
            // Same rule as ContactEmail: "555 0100" with label "home" gives "555 0100 (home)".
            if (Label == null || Label.Length <= 0)
                return Number;
            return Number + " (" + Label + ")";
        }
    }
}

/// <summary>A postal address attached to a contact.</summary>
public record ContactAddress
{
    [JsonPropertyName("label")]
    public string? Label { get; init; }

    /// <summary>
    /// Parts default to empty so a JSON object without them still yields a usable Display, which
    /// also skips null or blank parts: with only Street "1 Main St" and City "Oslo" it is "1 Main
    /// St, Oslo", and with none set it is empty.
    /// </summary>
    [JsonPropertyName("street")]
    public string Street { get; init; } = string.Empty;

    [JsonPropertyName("city")]
    public string City { get; init; } = string.Empty;

    [JsonPropertyName("region")]
    public string Region { get; init; } = string.Empty;

    [JsonPropertyName("postal_code")]
    public string PostalCode { get; init; } = string.Empty;

    [JsonPropertyName("country")]
    public string Country { get; init; } = string.Empty;

    [JsonPropertyName("post_office_box")]
    public string PostOfficeBox { get; init; } = string.Empty;

    [JsonPropertyName("extended")]
    public string Extended { get; init; } = string.Empty;

    /// <summary>The non-blank address parts joined with commas.</summary>
    [JsonIgnore]
    public string Display =>
        string.Join(", ", new[] { PostOfficeBox, Extended, Street, City, Region, PostalCode, Country }
            .Where(part => !string.IsNullOrWhiteSpace(part)));
}
