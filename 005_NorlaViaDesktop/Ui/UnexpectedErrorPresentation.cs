/*
 * Carries the prepared texts for one unexpected error. The identifier, the exception type name and
 * the technical details must be set when the object is created.
 */
namespace NorlaVia.Desktop.Ui;

public sealed class UnexpectedErrorPresentation
{
    public required string ErrorId { get; init; }

    public required string ExceptionTypeName { get; init; }

    public string? UserHint { get; init; }

    public string? SafeSummaryMessage { get; init; }

    public string? DevelopmentMessage { get; init; }

    public required string TechnicalDetailsText { get; init; }

    public bool IncludesDevelopmentMessage => !string.IsNullOrWhiteSpace(DevelopmentMessage);
}
