/*
 * Turns one decision-journal record into a read-only row of display strings for a list. Ids and
 * timestamps are formatted with the invariant culture. The thesis JSON is reduced to its text and
 * shortened, and an entry with no close date shows a dash.
 */
using System.Globalization;
using System.Text.Json;
using NorlaVia.Application.Alpha;

namespace NorlaVia.Desktop.ViewModels;

public sealed class AlphaJournalEntryVm
{
    /// <summary>
    /// Kept as a number beside IdLabel, so a selected row can be turned back into an entry id
    /// without parsing the label.
    /// </summary>
    public required long Id { get; init; }

    public required string IdLabel { get; init; }

    public required string CompanyIdLabel { get; init; }

    public required string TypeLabel { get; init; }

    public required string TsLabel { get; init; }

    public required string ThesisPreview { get; init; }

    public required string ClosedLabel { get; init; }

    public static AlphaJournalEntryVm FromDto(AlphaJournalEntryDto dto)
    {
        // The decision timestamp is shown down to the minute, while the close date shows only the
        // day.
        var vm = new AlphaJournalEntryVm
        {
            Id = dto.Id,
            IdLabel = dto.Id.ToString(CultureInfo.InvariantCulture),
            CompanyIdLabel = dto.CompanyId.ToString(CultureInfo.InvariantCulture),
            TypeLabel = dto.DecisionType,
            TsLabel = dto.DecisionTs.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
            ThesisPreview = Truncate(ExtractThesisText(dto.ThesisJson), 80),
            ClosedLabel = dto.ClosedAt.HasValue
                ? dto.ClosedAt.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                : "—"
        };

        return vm;
    }

    /// <summary>
    /// Returns the string value of a top-level "text" property when the input parses as JSON and
    /// has one. Blank input gives an empty string. Anything else, including a "text" that is not a
    /// string, falls back to the raw JSON.
    /// </summary>
    private static string ExtractThesisText(string thesisJson)
    {
        if (string.IsNullOrWhiteSpace(thesisJson))
        {
            return string.Empty;
        }

        try
        {
            using var doc = JsonDocument.Parse(thesisJson);
            if (doc.RootElement.TryGetProperty("text", out var textEl) &&
                textEl.ValueKind == JsonValueKind.String)
            {
                return textEl.GetString() ?? thesisJson;
            }
        }
        catch (JsonException)
        {
            // Fall through: show raw JSON preview.
        }

        return thesisJson;
    }

    /// <summary>
    /// A 100-character thesis keeps its first 80 characters plus an ellipsis, so a preview is at
    /// most 81 characters. Null, empty and short values come back unchanged.
    /// </summary>
    private static string Truncate(string value, int max)
    {
        if (string.IsNullOrEmpty(value) || value.Length <= max)
        {
            return value;
        }

        return value[..max] + "…";
    }
}
