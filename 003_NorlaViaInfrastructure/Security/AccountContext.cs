using NorlaVia.Application.Security;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Security;

internal sealed class AccountContext : IAccountContext
{
    private readonly IDbContextFactory<BranotoDbContext> contextaFabryka;
    private readonly IUserSession sesjaUzytkownika;
    private readonly IAccountScope zakresKonta;
    private int? RozwiazanyDlaUzytkownikaId;

    public AccountContext(
        IDbContextFactory<BranotoDbContext> contextFactory,
        IUserSession userSession,
        IAccountScope accountScope)
    {
        contextaFabryka = contextFactory;
        sesjaUzytkownika = userSession;
        zakresKonta = accountScope;
    }

    public AccountMembership? Current { get; private set; }

    public async Task<AccountMembership?> ResolveAsync(CancellationToken cancellationToken = default)
    {
        AuthenticatedUser? user = sesjaUzytkownika.CurrentUser;
        if (user is null)
        {
            Clear();
            return null;
        }

        if (Current is not null && RozwiazanyDlaUzytkownikaId == user.Id)
        {
            return Current;
        }

        await using BranotoDbContext context = await contextaFabryka.CreateDbContextAsync(cancellationToken);
        IQueryable<MembershipRow> rows = MembershipRowsForUser(context, user.Id);
        AccountMembership? membership = (await rows
                .OrderBy(kandydat => kandydat.AccountId)
                .FirstOrDefaultAsync(cancellationToken))
            ?.ToMembership();
        Apply(user.Id, membership);
        return membership;
    }

    public async Task<bool> SelectAsync(long accountId, CancellationToken cancellationToken = default)
    {
        AuthenticatedUser? user = sesjaUzytkownika.CurrentUser;
        if (user is null || accountId <= 0)
        {
            return false;
        }

        await using BranotoDbContext context = await contextaFabryka.CreateDbContextAsync(cancellationToken);
        AccountMembership? membership = (await MembershipRowsForUser(context, user.Id)
                .SingleOrDefaultAsync(kandydat => kandydat.AccountId == accountId, cancellationToken))
            ?.ToMembership();
        if (membership is null)
        {
            return false;
        }

        Apply(user.Id, membership);
        return true;
    }

    public void Clear()
    {
        Current = null;
        RozwiazanyDlaUzytkownikaId = null;
        zakresKonta.SetCurrent(null);
    }

    private static IQueryable<MembershipRow> MembershipRowsForUser(BranotoDbContext context, int userId)
    {
        return context.AccountUsers.AsNoTracking()
            .Join(
                context.OrganizationAccounts.AsNoTracking(),
                membership => membership.OrganizationAccountId,
                account => account.Id,
                (membership, account) => new { membership, account })
            .Where(candidate => candidate.membership.UserId == userId
                && candidate.membership.Status == "ACTIVE"
                && candidate.account.Status == "ACTIVE")
            .Select(candidate => new MembershipRow
            {
                AccountId = candidate.account.Id,
                AccountName = candidate.account.Name,
                AccountStatus = candidate.account.Status,
                BaseCurrency = candidate.account.BaseCurrency,
                OrganizationRole = candidate.membership.OrganizationRole
            });
    }

    private void Apply(int userId, AccountMembership? membership)
    {
        Current = membership;
        RozwiazanyDlaUzytkownikaId = membership is null ? null : userId;
        zakresKonta.SetCurrent(membership?.AccountId);
    }

    private sealed class MembershipRow
    {
        public long AccountId { get; init; }
        public required string AccountName { get; init; }
        public required string AccountStatus { get; init; }
        public required string BaseCurrency { get; init; }
        public required string OrganizationRole { get; init; }

        public AccountMembership ToMembership()
        {
            return new AccountMembership(
                AccountId,
                AccountName,
                AccountStatus,
                BaseCurrency,
                OrganizationRole);
        }
    }
}
