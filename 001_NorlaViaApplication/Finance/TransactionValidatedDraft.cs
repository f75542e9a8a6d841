/*
 * Transaction fields after validation. Amount, date, source account and currency are required;
 * destination account or portfolio, FX rate, converted amount, project, goal, asset and insurance
 * links are nullable.
 */
namespace NorlaVia.Application.Finance;

public sealed record TransactionValidatedDraft(
    string Type,
    decimal Amount,
    DateOnly TransactionDate,
    int FinancialAccountId,
    int? CategoryId,
    string Currency,
    string Payee,
    string Description,
    string Tags,
    long? DestinationFinancialAccountId,
    int? DestinationPortfolioId,
    decimal? FxRate,
    decimal? DestinationAmount,
    string DestinationCurrency,
    long? ProjectId,
    string GoalScope,
    int? GoalId,
    long? AssetId,
    long? InsuranceId);
