/*
 * Totals portfolio values into retirement buckets and passes each calculator request on to a
 * simulator. GetRetirementBalancesAsync opens a short-lived EF Core context from the factory and
 * reads the portfolios' ids and account types. It then looks up each portfolio's NAV from the
 * metrics table and adds it to the IKE, IKZE, PPK or other total, rounding each total to cents.
 * Defaults and the IKE and IKZE simulations go to the injected tax-wrapper service. PPK, OKI and
 * retirement calls go to static simulator classes.
 */
using NorlaVia.Application.Invest;
using NorlaVia.Application.Security;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Invest;

/// <summary>
/// Implementacja <see cref="IInvestCalculatorService"/> — symulacje PPK, OKI i emerytury
/// oraz IKE/IKZE delegowane do <see cref="IPortfolioTaxWrapperService"/>.
/// </summary>
public sealed class InvestCalculatorService : IInvestCalculatorService
{
    private readonly IDbContextFactory<BranotoDbContext> dbContextFactory;
    private readonly IAccountScope accountScope;
    private readonly IPortfolioTaxWrapperService taxWrapper;

    public InvestCalculatorService(
        IDbContextFactory<BranotoDbContext> dbContextFactory,
        IAccountScope accountScope,
        IPortfolioTaxWrapperService taxWrapper)
    {
        this.dbContextFactory = dbContextFactory;
        this.accountScope = accountScope;
        this.taxWrapper = taxWrapper;
    }

    public Task<TaxWrapperDefaults> GetDefaultsAsync(CancellationToken cancellationToken = default)
        => taxWrapper.GetDefaultsAsync(cancellationToken);

    public async Task<RetirementBalances> GetRetirementBalancesAsync(CancellationToken cancellationToken = default)
    {
        // Throws InvalidOperationException when no organization account is selected, before any
        // database work.
        var accountId = accountScope.CurrentAccountId
            ?? throw new InvalidOperationException("Brak wybranego konta organizacji.");

        // A new context is created for each call and disposed on return, so calls never share
        // tracked state.
        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);

        var portfolios = await context.InvestPortfolios
            .AsNoTracking()
            .Select(portfolio => new { portfolio.Id, portfolio.AccountType })
            .ToListAsync(cancellationToken);

        // With no portfolios, all four totals are zero and the metrics query is skipped.
        if (portfolios.Count == 0)
        {
            return new RetirementBalances(0m, 0m, 0m, 0m);
        }

        var ids = portfolios.Select(p => p.Id).ToList();
        // Maps portfolio id to NAV; ToDictionaryAsync throws if two metric rows share a portfolio
        // id.
        var metrics = await context.PortfolioMetrics
            .AsNoTracking()
            .Where(row => ids.Contains(row.PortfolioId))
            .ToDictionaryAsync(row => row.PortfolioId, row => row.NavValue, cancellationToken);

        decimal ike = 0m;
        decimal ikze = 0m;
        decimal ppk = 0m;
        decimal other = 0m;

        foreach (var portfolio in portfolios)
        {
            // A null account type becomes empty and falls to the other bucket; trimming and
            // upper-casing let " ikze " match "IKZE".
            var wrapper = (portfolio.AccountType ?? string.Empty).Trim().ToUpperInvariant();
            // Portfele OFE są pomijane w tym zestawieniu.
            if (wrapper == "OFE")
            {
                continue;
            }

            // A portfolio with no metric row counts as 0, and a negative NAV is clamped to 0, so
            // -50 adds nothing while 120.5 adds 120.5.
            metrics.TryGetValue(portfolio.Id, out var nav);
            nav = Math.Max(0m, nav);

            switch (wrapper)
            {
                case "IKE":
                    ike += nav;
                    break;
                // Three spellings of the IKZE account type all feed the IKZE total.
                case "IKZE":
                case "IKZE-JDG":
                case "IKZE_JDG":
                    ikze += nav;
                    break;
                case "PPK":
                    ppk += nav;
                    break;
                default:
                    other += nav;
                    break;
            }
        }

        // Each total is rounded once, after summing, not per portfolio.
        return new RetirementBalances(
            Round2(ike),
            Round2(ikze),
            Round2(ppk),
            Round2(other));
    }

    public PpkSimulationResult SimulatePpk(PpkSimulationInput input)
        => PpkSimulatorService.Simulate(input);

    public IkeSimulationResult SimulateIke(IkeSimulationInput input)
        => taxWrapper.SimulateIke(input);

    public IkzeSimulationResult SimulateIkze(IkzeSimulationInput input)
        => taxWrapper.SimulateIkze(input);

    public OkiSimulationResult SimulateOki(OkiSimulationInput input)
        => OkiSimulatorService.Simulate(input);

    public decimal ComputeOkiRate(decimal nbpReferencePct)
        => OkiSimulatorService.ComputeOkiRate(nbpReferencePct);

    public OkiAssetTaxResult ComputeOkiAssetTax(OkiAssetTaxInput input)
        => OkiSimulatorService.ComputeAssetTax(input);

    public RetirementSimulationResult SimulateRetirement(RetirementSimulationInput input)
        => RetirementSimulatorService.Simulate(input);

    /// <summary>
    /// Half-cent values round away from zero: 10.005 becomes 10.01 and -10.005 becomes -10.01.
    /// </summary>
    private static decimal Round2(decimal value)
        => Math.Round(value, 2, MidpointRounding.AwayFromZero);
}
