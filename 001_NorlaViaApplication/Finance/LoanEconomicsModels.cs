/*
 * Immutable records that carry loan data: payments with their paid totals, holiday periods and
 * schedule rows. They hold values only and compare by value.
 */
using System;
using System.Collections.Generic;

namespace NorlaVia.Application.Finance;

/// <summary>
/// Groups a loan's identifying details with principal and interest totals and the individual
/// payment items.
/// </summary>
public sealed record LoanPaymentsResult(
    long LoanId,
    string BankName,
    string ProductName,
    string ContractNumber,
    decimal PrincipalPaid,
    decimal InterestPaid,
    IReadOnlyList<LoanPaymentItem> Items);

public sealed record LoanPaymentItem(
    long Id,
    DateOnly TransactionDate,
    decimal Amount,
    string Currency,
    string AccountName,
    string CategoryName,
    string PaymentType,
    string Component,
    string? Payee,
    string? Description);

/// <summary>
/// One holiday period, bounded by DateFrom and DateTo.
/// </summary>
public sealed record LoanHolidayItem(
    long Id,
    DateOnly DateFrom,
    DateOnly DateTo,
    string Kind,
    string Scope,
    string InterestTreatment,
    string TermEffect,
    string? Note);

/// <summary>
/// One schedule period, holding the balances, amounts and rate for that period.
/// </summary>
public sealed record LoanScheduleRow(
    int N,
    DateOnly DueDate,
    decimal Opening,
    decimal Interest,
    decimal Principal,
    decimal Installment,
    decimal Overpayment,
    decimal Closing,
    decimal Rate);
