using NorlaVia.Application.Rentals;

namespace NorlaVia.Infrastructure.Rentals;

/// <summary>Pozycja domyślnego słownika kosztów najmu.</summary>
internal sealed record RentalCostTypeDefinition(string Name, string Kind, string Unit, int SortOrder);

/// <summary>
/// Domyślny słownik kosztów najmu (<see cref="RentalService.SeedDefaultCostTypesAsync"/>): koszty stałe
/// i ilościowe (osoby, liczniki, faktury) razem.
/// </summary>
internal static class RentalCostTypeDefaults
{
    /// <summary>
    /// Names are the seed's key and are matched case-insensitively against existing rows, so
    /// renaming an entry makes the seed add it again. Sort orders step by ten.
    /// </summary>
    public static IReadOnlyList<RentalCostTypeDefinition> All() =>
    [
        new("Administracja / wspólnota", RentalCostKinds.Fixed, "zł/m-c", 10),
        new("Wywóz śmieci", RentalCostKinds.Person, "osoba", 20),
        new("Woda", RentalCostKinds.Meter, "m3", 30),
        new("Prąd", RentalCostKinds.Meter, "kWh", 40),
        new("Gaz", RentalCostKinds.Meter, "m3", 50),
        new("Internet/TV", RentalCostKinds.Fixed, "zł/m-c", 60),
        new("Inne (faktura)", RentalCostKinds.Invoice, "faktura", 90),
    ];
}
