/*
 * Runs every local schema patch in a fixed order against one context created from the factory. All
 * steps share its connection, which the first step opens and the later ones find already open.
 * Each step is awaited before the next starts, the last is a loan repayment backfill, and the
 * context is disposed when ApplyAsync returns.
 */
using NorlaVia.Application.Abstractions;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Persistence;

internal sealed class LocalSchemaPatcher(IDbContextFactory<BranotoDbContext> dbContextFactory)
    : ILocalSchemaPatcher
{
    public async Task ApplyAsync(CancellationToken cancellationToken = default)
    {
        await using var context = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        await PfAccountsSchema.EnsureIsDefaultColumnAsync(context, cancellationToken);
        await NbpFxRatesSchema.EnsureShowInDictionaryColumnAsync(context, cancellationToken);
        await GpwAlphaModulesSchema.EnsureModuleAsync(context, cancellationToken);
        await InsurancesSchema.EnsureAsync(context, cancellationToken);
        await PlanerSchema.EnsureAsync(context, cancellationToken);
        await InvestPositionAlertSchema.EnsureAsync(context, cancellationToken);
        await PasswordResetSchema.EnsureAsync(context, cancellationToken);
        await NorlaVia.Infrastructure.Finance.LoanRepaymentSync.BackfillAsync(context, cancellationToken);
    }
}
