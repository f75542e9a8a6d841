/*
 * Upper-case string codes for asset types. All exposes the four codes as a read-only list in
 * declaration order.
 */
namespace NorlaVia.Application.Assets;

public static class AssetTypes
{
    public const string RealEstate = "REAL_ESTATE";
    public const string Vehicle = "VEHICLE";
    public const string Other = "OTHER";
    public const string Cash = "CASH";

    public static readonly IReadOnlyList<string> All =
    [
        RealEstate,
        Vehicle,
        Other,
        Cash
    ];
}
