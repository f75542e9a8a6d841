/*
 * Tracks which organization account the signed-in user is working in and pushes that account's id
 * into the shared account scope. ResolveAsync picks a default account and caches it per user id.
 * SelectAsync switches to a named account only if the same membership query returns it. Clear
 * resets everything. Both lookups open a short-lived context from the factory and go through
 * Apply, so Current, the cached user id and the scope change together.
 */
using NorlaVia.Application.Security;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Security;

internal sealed class AccountContext : IAccountContext
{
    private readonly IDbContextFactory<BranotoDbContext> _contextFactory;
    private readonly IUserSession _userSession;
    private readonly IAccountScope _accountScope;
    /// <summary>
    /// User id that Current was resolved for. It is null when nothing is resolved, so the next
    /// ResolveAsync queries again.
    /// </summary>
    private int? _resolvedForUserId;

    public AccountContext(
        IDbContextFactory<BranotoDbContext> contextFactory,
        IUserSession userSession,
        IAccountScope accountScope)
    {
        _contextFactory = contextFactory;
        _userSession = userSession;
        _accountScope = accountScope;
    }

    public AccountMembership? Current { get; private set; }

    public async Task<AccountMembership?> ResolveAsync(CancellationToken cancellationToken = default)
    {
        AuthenticatedUser? user = _userSession.CurrentUser;
        if (user is null)
        {
            Clear();
            return null;
        }

        // The cached value is reused only while the same user is signed in; a different user id or
        // an earlier null result leads to a fresh query.
        if (Current is not null && _resolvedForUserId == user.Id)
        {
            return Current;
        }

        await using BranotoDbContext context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        IQueryable<MembershipRow> rows = MembershipRowsForUser(context, user.Id);
        // Ordering by AccountId makes the default deterministic: with active memberships in
        // accounts 7 and 3, account 3 is chosen. No rows yields null, and Apply then clears the
        // scope.
        AccountMembership? membership = (await rows
                .OrderBy(candidate => candidate.AccountId)
                .FirstOrDefaultAsync(cancellationToken))
            ?.ToMembership();
        Apply(user.Id, membership);
        return membership;
    }

    public async Task<bool> SelectAsync(long accountId, CancellationToken cancellationToken = default)
    {
        AuthenticatedUser? user = _userSession.CurrentUser;
        // Ids of zero or below are rejected without opening a database context.
        if (user is null || accountId <= 0)
        {
            return false;
        }

        await using BranotoDbContext context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // More than one joined row for this account makes SingleOrDefaultAsync throw. No row
        // returns false and leaves the current selection unchanged.
        AccountMembership? membership = (await MembershipRowsForUser(context, user.Id)
                .SingleOrDefaultAsync(candidate => candidate.AccountId == accountId, cancellationToken))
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
        _resolvedForUserId = null;
        _accountScope.SetCurrent(null);
    }

    private static IQueryable<MembershipRow> MembershipRowsForUser(BranotoDbContext context, int userId)
    {
        // An inner join, so memberships without a matching account drop out, and both the
        // membership and the account must carry the exact status text ACTIVE.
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
        // The user id is stored only for a real membership, so a null result is never served from
        // the cache.
        _resolvedForUserId = membership is null ? null : userId;
        _accountScope.SetCurrent(membership?.AccountId);
    }

    /// <summary>
    /// Flat projection target for the query; it is turned into AccountMembership only after the row
    /// has been read.
    /// </summary>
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
