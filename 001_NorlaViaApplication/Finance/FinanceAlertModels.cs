namespace NorlaVia.Application.Finance;

/// <summary>
/// DTO dla ustawien alertow finansowych uzytkownika.
/// </summary>
public sealed record FinanceAlertSettingsDto(
    decimal? MinBalance,
    decimal? LargeTxThreshold,
    decimal? MinRunwayMonths);

/// <summary>
/// Pojedynczy alert finansowy.
/// </summary>
public sealed record FinanceAlertItem(
    string Code,
    string Title,
    string Severity,
    string Message,
    long? TransactionId = null);
