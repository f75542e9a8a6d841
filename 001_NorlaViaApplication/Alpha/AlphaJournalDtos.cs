/*
 * Defines the decision-journal data shapes: a request to append a decision, the entry returned to
 * callers, a post-mortem request that refers to an entry by EntryId and carries its outcome
 * fields, and two exceptions for refused deletes and a missing module licence.
 */
namespace NorlaVia.Application.Alpha;

using System;

/// <summary>
/// Only the first five fields are required; the trailing optional ones default to null when
/// omitted.
/// </summary>
public sealed record AlphaJournalAppendRequest(
    long CompanyId,
    string DecisionType,
    string ThesisJson,
    string ModelVersionsJson,
    DateTime DataAsOf,
    long? PortfolioId = null,
    double? Price = null,
    double? ExpectedReturn = null,
    string? ProbabilityJson = null,
    string? RiskJson = null,
    string? CatalystJson = null);

/// <summary>
/// Id and DecisionTs have no counterpart in the append request, and ClosedAt plus the outcome
/// fields are nullable.
/// </summary>
public sealed record AlphaJournalEntryDto(
    long Id,
    long CompanyId,
    DateTime DecisionTs,
    string DecisionType,
    double? Price,
    string ThesisJson,
    string ModelVersionsJson,
    DateTime DataAsOf,
    DateTime? ClosedAt,
    string? ResultJson,
    bool? ThesisCorrect,
    bool? TimingCorrect,
    string? MistakeType,
    string? Lessons);

public sealed record AlphaJournalPostMortemRequest(
    long EntryId,
    string? ResultJson,
    bool? ThesisCorrect,
    bool? TimingCorrect,
    string? MistakeType,
    string? Lessons);

/// <summary>
/// Deriving from NotSupportedException lets handlers catching that base type also catch this
/// refusal.
/// </summary>
public sealed class AlphaJournalDeleteNotSupportedException : NotSupportedException
{
    public AlphaJournalDeleteNotSupportedException()
        : base("Dziennik decyzji jest tylko do dopisywania — usuwanie nie jest wspierane.")
    {
    }
}

/// <summary>Rzucany przez handler'y modułu GPW Alpha, gdy licencja opcjonalnego modułu nie jest ważna.</summary>
public sealed class AlphaLicenseRequiredException : InvalidOperationException
{
    public AlphaLicenseRequiredException()
        : base("Moduł GPW Alpha jest zablokowany. Wymagany jest podpisany plik licencji zawierający moduł „gpw_alpha”.")
    {
    }
}
