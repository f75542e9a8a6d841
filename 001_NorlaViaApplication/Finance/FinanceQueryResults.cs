/*
 * Immutable result records for transaction list queries: one row type per transaction, plus a
 * summary holding a count and income and expense totals kept separately per currency instead of
 * being added into one sum.
 */
using System;
using System.Collections.Generic;

namespace NorlaVia.Application.Finance;

/// <summary>
/// Every parameter after DestinationFinancialAccountId defaults to null, so callers can build a row
/// from the leading fields alone.
/// </summary>
public sealed record TransactionListItem(
    long Id,
    DateOnly TransactionDate,
    string Type,
    decimal Amount,
    string Currency,
    string? Payee,
    string? Description,
    string AccountName,
    string? DestinationAccountName,
    string? CategoryName,
    int? CategoryId,
    long? FinancialAccountId,
    long? DestinationFinancialAccountId,
    int? DestinationPortfolioId = null,
    string? ProjectName = null,
    string? GoalName = null,
    long? ProjectId = null,
    string? GoalScope = null,
    int? GoalId = null,
    long? AssetId = null,
    string? AssetName = null,
    long? InsuranceId = null,
    string? InsuranceName = null,
    decimal? FxRate = null,
    decimal? DestinationAmount = null,
    string? DestinationCurrency = null);

public sealed record TransactionCurrencyTotals(
    string Currency,
    decimal TotalIncome,
    decimal TotalExpense);

/// <summary>
/// Count is held apart from ByCurrency, so it does not depend on how many currencies appear.
/// </summary>
public sealed record TransactionListSummary(
    int Count,
    IReadOnlyList<TransactionCurrencyTotals> ByCurrency);
