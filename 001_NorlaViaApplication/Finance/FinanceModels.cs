/*
 * Defines immutable data shapes for finance code: card list rows, card drafts for editing, and
 * account status rows, plus an exception that ties a validation message to a field name.
 */
using System;
using System.Text.Json;

namespace NorlaVia.Application.Finance;

public sealed record AccountCardListItem(
    long Id,
    int FinancialAccountId,
    string CardNumber,
    string CardType,
    string ValidThru,
    bool IsActive,
    string Note);

/// <summary>
/// Id is nullable here, unlike the list item, so a draft may carry no Id while a listed card always
/// has one.
/// </summary>
public sealed record AccountCardDraft(
    long? Id,
    int FinancialAccountId,
    string CardNumber,
    string CardType,
    string ValidThru,
    bool IsActive,
    string Note);

public sealed class FinanceValidationException : Exception
{
    /// <summary>
    /// Field holds the name passed in, while Message comes from the base Exception.
    /// </summary>
    public FinanceValidationException(string field, string message) : base(message) { Field = field; }
    public string Field { get; }
}

public sealed record AccountsStatusPfRow(
    int Id,
    string Name,
    string Type,
    string Currency,
    decimal Balance,
    decimal BalanceOrg,
    string FxEffectiveDate,
    bool IsActive);

public sealed record AccountsStatusCardRow(
    int Id,
    string Name,
    string Currency,
    decimal CreditLimit,
    decimal Available,
    decimal AvailableOrg,
    string FxEffectiveDate,
    bool IsActive);
