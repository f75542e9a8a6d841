/*
 * Upper-case string codes for vehicle kinds, with all five listed in All. Other has the same text
 * as AssetTypes.Other, so plain string comparison cannot tell them apart.
 */
namespace NorlaVia.Application.Assets;

public static class VehicleKinds
{
    public const string Car = "CAR";
    public const string Yacht = "YACHT";
    public const string Motorcycle = "MOTORCYCLE";
    public const string Bicycle = "BICYCLE";
    public const string Other = "OTHER";

    public static readonly IReadOnlyList<string> All =
    [
        Car,
        Yacht,
        Motorcycle,
        Bicycle,
        Other
    ];
}
