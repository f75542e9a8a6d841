/*
 * Immutable records for a bank import: lookup lists of accounts, categories and portfolios that
 * fill the form's options, and the rows parsed from an imported statement.
 */
namespace NorlaVia.Application.Finance;

public sealed record BankImportAccountOption(int Id, string Name, string Currency);

public sealed record BankImportPortfolioOption(int Id, string Name);

public sealed record BankImportCategoryOption(int Id, string Name, string Kind);

public sealed record BankImportFormOptions(
  IReadOnlyList<BankImportAccountOption> Accounts,
  IReadOnlyList<BankImportCategoryOption> Categories,
  IReadOnlyList<BankImportPortfolioOption> Portfolios
);

/// <summary>
/// Only the date, type and amount are required; payee, description, bank type and row key may be
/// null.
/// </summary>
public sealed record BankImportParsedRow(
  int RowNo,
  DateOnly TransactionDate,
  string Type,
  decimal Amount,
  string? Payee,
  string? Description,
  string? BankType,
  string? RowKey
);
