/*
 * Immutable records that carry data for an accounts status view. One is a snapshot of PF accounts,
 * cards and loans with their totals. The others are loan rows and the transaction history of a
 * single account over a date range. The records hold no logic of their own.
 */
using System;
using System.Collections.Generic;

namespace NorlaVia.Application.Finance;

/// <summary>Agregat: PF + karty + pożyczki dla widoku "Stan środków".</summary>
public sealed record AccountsStatusSnapshot(
    string OrgCurrency,
    IReadOnlyList<AccountsStatusPfRow> PfAccounts,
    decimal PfTotalOrg,
    IReadOnlyDictionary<string, decimal> PfBreakdownOrig,
    IReadOnlyList<AccountsStatusCardRow> CardAccounts,
    decimal CardAvailableTotalOrg,
    IReadOnlyDictionary<string, decimal> CardBreakdownOrig,
    IReadOnlyList<AccountsStatusLoanRow> Loans,
    decimal LoansTotal);

/// <summary>
/// One loan row; Outstanding is stored with its own Currency string, so rows in a list may be in
/// different currencies.
/// </summary>
public sealed record AccountsStatusLoanRow(
    long Id,
    string Name,
    decimal Outstanding,
    string Currency);

public sealed record AccountsStatusHistoryItem(
    long Id,
    DateOnly TransactionDate,
    string Type,
    decimal Amount,
    string Currency,
    string CategoryName,
    string Payee,
    string Description);

/// <summary>
/// History for one account identified by AccountId, bounded by DateFrom and DateTo, with Items
/// holding the listed transactions.
/// </summary>
public sealed record AccountsStatusHistoryResult(
    int AccountId,
    string AccountName,
    string Currency,
    DateOnly DateFrom,
    DateOnly DateTo,
    IReadOnlyList<AccountsStatusHistoryItem> Items);
