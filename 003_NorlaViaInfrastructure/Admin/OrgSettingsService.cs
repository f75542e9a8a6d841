/*
 * Reads and updates the organization selected in the current account context, each call opening
 * and disposing its own DbContext from the factory. Reads return null when nothing is selected or
 * the row is gone. Updates require manage rights, change only the fields passed non-blank, stamp
 * UpdatedAt and save before the account is selected again.
 */
using NorlaVia.Application.Admin;
using NorlaVia.Application.Security;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Admin;

/// <summary>Odczyt i zapis ustawień aktualnie wybranej organizacji.</summary>
internal sealed class OrgSettingsService(
 IDbContextFactory<BranotoDbContext> contextFactory,
 IAccountContext accountContext,
 IAuthorizationService authorization,
 TimeProvider timeProvider) : IOrgSettingsService
{
 public async Task<OrgSettingsDto?> GetAsync(CancellationToken cancellationToken = default)
 {
 AccountMembership? account = accountContext.Current;
 // No selected account yields null rather than an exception.
 if (account is null) return null;
 await using BranotoDbContext context =
 await contextFactory.CreateDbContextAsync(cancellationToken);
 Domain.Entities.OrganizationAccount? org = await context.OrganizationAccounts
 .AsNoTracking()
 .SingleOrDefaultAsync(candidate => candidate.Id == account.AccountId, cancellationToken);
 return org is null ? null
 : new OrgSettingsDto(org.Id, org.Name, org.BaseCurrency, org.Status);
 }

 public async Task UpdateAsync(
 string? name, string? baseCurrency, CancellationToken cancellationToken = default)
 {
 // The organization to change comes from the membership this authorization check returns.
 AccountMembership account = authorization.RequireManage();
 await using BranotoDbContext context =
 await contextFactory.CreateDbContextAsync(cancellationToken);
 // SingleAsync throws when the row is missing, unlike GetAsync.
 Domain.Entities.OrganizationAccount org = await context.OrganizationAccounts
 .SingleAsync(candidate => candidate.Id == account.AccountId, cancellationToken);
 if (!string.IsNullOrWhiteSpace(name))
 {
 string trimmed = name.Trim();
 if (trimmed.Length is < 1 or > 150)
 throw new ArgumentException("Nazwa organizacji musi mieć 1–150 znaków.", nameof(name));
 org.Name = trimmed;
 }
 if (!string.IsNullOrWhiteSpace(baseCurrency))
 {
 // For example " pln " becomes "PLN"; only the length is checked, not the letters.
 string currency = baseCurrency.Trim().ToUpperInvariant();
 if (currency.Length != 3)
 throw new ArgumentException(
 "Waluta bazowa musi być kodem ISO (3 znaki).", nameof(baseCurrency));
 org.BaseCurrency = currency;
 }
 // Stamped even when both arguments are blank, so an empty update still saves a new time.
 org.UpdatedAt = timeProvider.GetUtcNow().UtcDateTime;
 await context.SaveChangesAsync(cancellationToken);
 // odświeżenie nazwy/waluty w uwierzytelnionym koncie
 await accountContext.SelectAsync(account.AccountId, cancellationToken);
 }
}
