namespace NorlaVia.Application.Insurance;

/// <summary>
/// Filtry listy ubezpieczeń.
/// </summary>
public sealed record InsuranceListFilters(
	string? Search = null,
	string? InsuranceType = null,
	string? Status = null,
	bool ExpiringWithin30Days = false);

/// <summary>
/// Dane pomocnicze dla formularza ubezpieczeń.
/// </summary>
public sealed record InsuranceFormOptions(
	IReadOnlyList<string> InsuranceTypes,
	IReadOnlyList<InsuranceAssetOption> Assets,
	IReadOnlyList<InsuranceCurrencyOption> Currencies,
	string DefaultCurrency);

/// <summary>
/// Element listy ubezpieczeń.
/// </summary>
public sealed record InsuranceListItem(
	long Id,
	string Name,
	string InsuranceType,
	string TypeLabel,
	string InsurerName,
	string? PolicyNumber,
	DateOnly? StartDate,
	DateOnly? EndDate,
	decimal? PremiumAmount,
	string Currency,
	long? AssetId,
	string? AssetName,
	bool ReminderEnabled,
	bool IsActive,
	int? DaysUntilExpiry);

/// <summary>
/// Powiązana transakcja z ubezpieczeniem.
/// </summary>
public sealed record InsuranceLinkedTransaction(
	long Id,
	DateOnly TransactionDate,
	string Type,
	decimal Amount,
	string Currency,
	string? Payee,
	string? Description,
	string? CategoryName,
	string? AccountName);
