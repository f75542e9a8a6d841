/*
 * Immutable record of editable portfolio fields; Id, initial value amount and date may be null.
 */
namespace NorlaVia.Application.Invest;

public sealed record InvestPortfolioDraft(
    int? Id,
    string Name,
    string AccountType,
    string BaseCurrency,
    string BrokerName,
    string Note,
    decimal? InitialValueAmount,
    DateOnly? InitialValueDate);
