/*
 * Defines two immutable positional records holding rental contract fields, one for drafts and one
 * for details with costs.
 */
using System;
using System.Collections.Generic;

namespace NorlaVia.Application.Rentals;

/// <summary>
/// Id is nullable here but required in the detail record.
/// </summary>
public sealed record RentalContractDraft(
    long? Id,
    long PropertyId,
    long TenantId,
    string ContractNo,
    DateOnly? DateSigned,
    DateOnly DateStart,
    DateOnly? DateEnd,
    bool IsIndefinite,
    string Status,
    decimal RentAmount,
    string Currency,
    int PaymentDay,
    decimal? DepositAmount,
    bool DepositPaid,
    string Note);

/// <summary>
/// Record equality compares Costs by list reference, not by its items.
/// </summary>
public sealed record RentalContractDetail(
    long Id,
    long PropertyId,
    long TenantId,
    string ContractNo,
    DateOnly? DateSigned,
    DateOnly DateStart,
    DateOnly? DateEnd,
    bool IsIndefinite,
    string Status,
    decimal RentAmount,
    string Currency,
    int PaymentDay,
    decimal? DepositAmount,
    bool DepositPaid,
    string Note,
    IReadOnlyList<RentalContractCostDetail> Costs);
