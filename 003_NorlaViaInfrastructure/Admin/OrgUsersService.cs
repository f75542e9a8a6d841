/*
 * Manages the memberships of the caller's organization account. It lists them, creates a new local
 * user together with an ACTIVE membership, and enables, disables, removes or re-roles existing
 * memberships. Every public operation except the schema check first calls RequireManage, which
 * supplies the account whose memberships are touched. Each then opens its own short-lived context
 * from the factory and saves within it. Creating and enabling check the license status against the
 * count of ACTIVE memberships. Every change to an existing membership goes through one lookup that
 * rejects memberships of other accounts and OWNER memberships.
 */
using BCrypt.Net;
using NorlaVia.Application.Admin;
using NorlaVia.Application.Security;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using NorlaVia.Infrastructure.Security;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Admin;

internal sealed class OrgUsersService : IOrgUsersService
{
    /// <summary>
    /// Roles a manager may hand out. OWNER is absent, so neither creating nor re-roling can produce
    /// an owner. The set ignores case, although callers upper-case the role first.
    /// </summary>
    private static readonly HashSet<string> AssignableRoles = new(StringComparer.OrdinalIgnoreCase) { "ADMIN", "MEMBER", "VIEWER" };
    private readonly IDbContextFactory<BranotoDbContext> _contextFactory;
    private readonly IAuthorizationService _authorization;
    private readonly ILicenseService _licenseService;
    private readonly TimeProvider _timeProvider;

    public OrgUsersService(IDbContextFactory<BranotoDbContext> contextFactory, IAuthorizationService authorization, ILicenseService licenseService, TimeProvider timeProvider)
    {
        _contextFactory = contextFactory;
        _authorization = authorization;
        _licenseService = licenseService;
        _timeProvider = timeProvider;
    }

    /// <summary>
    /// Needs no manage right. It only checks, through the audit log helper, whether the
    /// account_users table exists, which callers can do before using the other operations.
    /// </summary>
    public async Task<bool> IsSchemaReadyAsync(CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        return await AuditLogService.TableExistsAsync(context, "account_users", cancellationToken);
    }

    public async Task<IReadOnlyList<OrgMemberDto>> ListMembersAsync(CancellationToken cancellationToken = default)
    {
        var account = RequireManage();
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // This is an inner join on the user id, so a membership without a matching user row is
        // left out. The display name falls back to the username when it is null.
        return await context.AccountUsers.AsNoTracking()
            .Join(context.Users.AsNoTracking(), membership => membership.UserId, user => user.Id, (membership, user) => new { membership, user })
            .Where(row => row.membership.OrganizationAccountId == account.AccountId)
            .OrderBy(row => row.membership.Id).Select(row => new OrgMemberDto(row.membership.Id, row.user.Id, row.user.Username, row.user.DisplayName ?? row.user.Username, row.membership.OrganizationRole, row.membership.Status))
            .ToListAsync(cancellationToken);
    }

    public async Task<OrgMemberDto> CreateAsync(CreateOrgUserRequest request, CancellationToken cancellationToken = default)
    {
        var account = RequireManage();
        // Usernames are stored trimmed and lower-cased, so " Admin1 " and "ADMIN1" both become
        // "admin1" and collide in the duplicate check below.
        var username = request.Username.Trim().ToLowerInvariant();
        // For example, " member " becomes "MEMBER" and is accepted, while "owner" becomes "OWNER"
        // and is rejected.
        var role = request.OrganizationRole.Trim().ToUpperInvariant();
        if (!AssignableRoles.Contains(role)) throw new ArgumentException("Nieprawidłowa rola.", nameof(request));
        PasswordPolicy.Validate(request.Password, nameof(request.Password));
        var license = await _licenseService.GetStatusAsync(cancellationToken);
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // Only ACTIVE memberships count toward the license cap; DISABLED ones do not.
        var currentAccountUsers = await context.AccountUsers.CountAsync(membership => membership.OrganizationAccountId == account.AccountId && membership.Status == "ACTIVE", cancellationToken);
        // When the license is enforced, the cap is MaxUsers if the license is valid and otherwise
        // DefaultMaxUsers. For example, with MaxUsers 5 and five ACTIVE members, the sixth create
        // throws. When the license is not enforced, no cap applies.
        if (license.IsEnforced && currentAccountUsers >= (license.IsValid ? license.MaxUsers : LicenseService.DefaultMaxUsers)) throw new InvalidOperationException("Osiągnięto limit Kont lokalnych wynikający z Pliku licencyjnego.");
        // The check covers all users, not just this account's members, because usernames must be
        // unique across the whole table.
        if (await context.Users.AnyAsync(user => user.Username == username, cancellationToken)) throw new InvalidOperationException("Użytkownik o tym loginie już istnieje.");
        var now = _timeProvider.GetUtcNow().UtcDateTime;
        // The new user must change the password at first login and takes the base currency of the
        // managing account. The password is hashed with BCrypt.
        var user = new User { Username = username, DisplayName = string.IsNullOrWhiteSpace(request.DisplayName) ? username : request.DisplayName.Trim(), PasswordHash = BCrypt.Net.BCrypt.HashPassword(request.Password), Role = "USER", Status = "ACTIVE", MustChangePassword = true, BaseCurrency = account.BaseCurrency, UiLanguage = "pl", TwoFactorEnabled = false, TwoFactorMethod = "EMAIL", IsInternalAdmin = false, FailedLoginAttempts = 0, CreatedAt = now, UpdatedAt = now };
        context.Users.Add(user);
        // This save runs first so that user.Id is assigned before the membership references it.
        // The two saves are separate, so if the second fails, the user row from this one remains.
        await context.SaveChangesAsync(cancellationToken);
        var membership = new AccountUser { OrganizationAccountId = account.AccountId, UserId = user.Id, OrganizationRole = role, Status = "ACTIVE", CreatedAt = now };
        context.AccountUsers.Add(membership);
        // After this save membership.Id is set, which the returned DTO carries.
        await context.SaveChangesAsync(cancellationToken);
        return new OrgMemberDto(membership.Id, user.Id, user.Username, user.DisplayName ?? user.Username, membership.OrganizationRole, membership.Status);
    }

    /// <summary>
    /// Needs no license check, because disabling can only lower the ACTIVE count.
    /// </summary>
    public async Task DisableAsync(long membershipId, CancellationToken cancellationToken = default) => await UpdateMembershipStatusAsync(membershipId, "DISABLED", cancellationToken);

    public async Task EnableAsync(long membershipId, CancellationToken cancellationToken = default)
    {
        var account = RequireManage();
        var license = await _licenseService.GetStatusAsync(cancellationToken);
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var membership = await RequireNonOwnerMembershipAsync(context, membershipId, account.AccountId, cancellationToken);
        // The limit applies only when a membership actually turns ACTIVE, so enabling one that is
        // already ACTIVE never throws. For example, with a cap of 3 and three ACTIVE members,
        // enabling a DISABLED membership is rejected.
        if (!string.Equals(membership.Status, "ACTIVE", StringComparison.OrdinalIgnoreCase))
        {
            var activeUsers = await context.AccountUsers.CountAsync(candidate => candidate.OrganizationAccountId == account.AccountId && candidate.Status == "ACTIVE", cancellationToken);
            if (license.IsEnforced && activeUsers >= (license.IsValid ? license.MaxUsers : LicenseService.DefaultMaxUsers)) throw new InvalidOperationException("Osiągnięto limit Kont lokalnych wynikający z Pliku licencyjnego.");
        }
        membership.Status = "ACTIVE";
        await context.SaveChangesAsync(cancellationToken);
    }

    public async Task RemoveAsync(long membershipId, CancellationToken cancellationToken = default)
    {
        var account = RequireManage();
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var membership = await RequireNonOwnerMembershipAsync(context, membershipId, account.AccountId, cancellationToken);
        // Deletes only the membership; the User row created with it stays in place.
        context.AccountUsers.Remove(membership);
        await context.SaveChangesAsync(cancellationToken);
    }

    public async Task ChangeRoleAsync(long membershipId, string organizationRole, CancellationToken cancellationToken = default)
    {
        var account = RequireManage();
        var role = organizationRole.Trim().ToUpperInvariant();
        if (!AssignableRoles.Contains(role)) throw new ArgumentException("Nieprawidłowa rola.", nameof(organizationRole));
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var membership = await RequireNonOwnerMembershipAsync(context, membershipId, account.AccountId, cancellationToken);
        // Only the role changes, and the status is left as it was, so re-roling never touches the
        // license count.
        membership.OrganizationRole = role;
        await context.SaveChangesAsync(cancellationToken);
    }

    private async Task UpdateMembershipStatusAsync(long membershipId, string status, CancellationToken cancellationToken)
    {
        var account = RequireManage();
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var membership = await RequireNonOwnerMembershipAsync(context, membershipId, account.AccountId, cancellationToken);
        membership.Status = status;
        await context.SaveChangesAsync(cancellationToken);
    }

    private static async Task<AccountUser> RequireNonOwnerMembershipAsync(BranotoDbContext context, long membershipId, long accountId, CancellationToken cancellationToken)
    {
        // Filtering on the account id as well makes a membership id from another account look not
        // found, rather than letting it be changed.
        var membership = await context.AccountUsers.FirstOrDefaultAsync(candidate => candidate.Id == membershipId && candidate.OrganizationAccountId == accountId, cancellationToken) ?? throw new InvalidOperationException("Nie znaleziono użytkownika.");
        // An OWNER membership cannot be disabled, enabled, removed or re-roled through this
        // service. The comparison ignores case.
        if (string.Equals(membership.OrganizationRole, "OWNER", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Nie można zmienić konta właściciela organizacji.");
        return membership;
    }

    private AccountMembership RequireManage() => _authorization.RequireManage();
}
