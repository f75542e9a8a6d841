/*
 * Immutable, value-equal pair of a currency code and its display name.
 */
namespace NorlaVia.Application.Assets;

public sealed record AssetCurrencyOption(string Code, string CurrencyName);
