/*
 * Immutable records that carry the pick lists and default currency for filling an asset form:
 * asset and vehicle kinds, currencies, loans and accounts.
 */
using System.Collections.Generic;

namespace NorlaVia.Application.Assets;

public sealed record AssetLoanOption(long Id, string Label);

public sealed record AssetPfAccountOption(int Id, string Name, string Type, string Currency);

/// <summary>
/// The lists are read-only, and this record does not tie DefaultCurrency to any entry in
/// Currencies.
/// </summary>
public sealed record AssetFormOptions(
    IReadOnlyList<string> AssetTypes,
    IReadOnlyList<string> VehicleKinds,
    IReadOnlyList<AssetCurrencyOption> Currencies,
    IReadOnlyList<AssetLoanOption> Loans,
    IReadOnlyList<AssetPfAccountOption> PfAccounts,
    string DefaultCurrency);
