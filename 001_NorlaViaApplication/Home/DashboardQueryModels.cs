using System;
using System.Collections.Generic;

namespace NorlaVia.Application.Home;

/// <summary>
/// Positional records like this one compare by value, so two balances with the same fields are
/// equal.
/// </summary>
public sealed record DashboardAccountBalance(int Id, string Name, string Currency, decimal Balance);

public sealed record DashboardRecentTransaction(
    long Id,
    DateOnly TransactionDate,
    string Type,
    decimal Amount,
    string Currency,
    string Payee,
    string Description,
    string AccountName,
    string CategoryName);

/// <summary>
/// DaysUntil is stored as given and is not derived from PaymentDate inside the record.
/// </summary>
public sealed record DashboardUpcomingPayment(
    string Key,
    string Type,
    DateOnly PaymentDate,
    decimal Amount,
    string Currency,
    string CategoryName,
    string Kind,
    string Badge,
    int DaysUntil);

/// <summary>
/// Net is a separate field; the record does not compute it from Income and Expense.
/// </summary>
public sealed record DashboardFinanceStats(
    decimal BalanceTotal,
    decimal Income,
    decimal Expense,
    decimal Net,
    decimal FixedExpense);

/// <summary>
/// Labels and Values are parallel lists, and the record does not check that their lengths match.
/// </summary>
public sealed record DashboardHistorySeries(IReadOnlyList<string> Labels, IReadOnlyList<decimal> Values);
