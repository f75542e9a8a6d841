/*
 * Holds the fixed insurance type codes as string constants, plus two immutable option records: one
 * for an asset's id, name, type and active flag, one for a currency code and name.
 */
namespace NorlaVia.Application.Insurance;

public static class InsuranceTypes
{
    public const string VehicleOc = "VEHICLE_OC";
    public const string VehicleAc = "VEHICLE_AC";
    public const string Home = "HOME";
    public const string Life = "LIFE";
    public const string Health = "HEALTH";
    public const string Travel = "TRAVEL";
    public const string Other = "OTHER";

    /// <summary>
    /// Lists all seven codes in declaration order, with Other last.
    /// </summary>
    public static readonly IReadOnlyList<string> All = [VehicleOc, VehicleAc, Home, Life, Health, Travel, Other];
}

public sealed record InsuranceAssetOption(
    long Id,
    string Name,
    string AssetType,
    bool IsActive);

public sealed record InsuranceCurrencyOption(
    string Code,
    string CurrencyName);
