namespace NorlaVia.Application.Invest;

/// <summary>
/// Kalkulatory inwestycyjne (PPK, IKE/IKZE, porównanie kont wirtualnych, <b>prognoza potrzeb na emeryturze</b>).
/// </summary>
public interface IInvestCalculatorService
{
    /// <summary>
    /// The defaults are loaded asynchronously, while every Simulate and Compute method below is
    /// synchronous.
    /// </summary>
    Task<TaxWrapperDefaults> GetDefaultsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Saldo PPK i IKE/IKZE z rejestru inwestycji (do kalkulatora emerytury).
    /// </summary>
    Task<RetirementBalances> GetRetirementBalancesAsync(CancellationToken cancellationToken = default);

    PpkSimulationResult SimulatePpk(PpkSimulationInput input);

    IkeSimulationResult SimulateIke(IkeSimulationInput input);

    IkzeSimulationResult SimulateIkze(IkzeSimulationInput input);

    OkiSimulationResult SimulateOki(OkiSimulationInput input);

    OkiAssetTaxResult ComputeOkiAssetTax(OkiAssetTaxInput input);

    /// <summary>Stawka podatku OKI ze stopy referencyjnej NBP.</summary>
    decimal ComputeOkiRate(decimal nbpReferencePct);

    /// <summary>Przyszła wartość portfela, dochód pasywny i (opcjonalnie) ścieżka lat do zgonu.</summary>
    RetirementSimulationResult SimulateRetirement(RetirementSimulationInput input);
}
