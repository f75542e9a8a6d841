/*
 * Prepares a SQLite database for a first install and creates or restores an administrator in it.
 * BootstrapAsync creates the folder and the file, and seeds start data only when the schema was
 * just created. It then either returns a user with the same username unchanged, refuses if any
 * other user exists, or creates the administrator. EnsureAdministratorAsync requires an existing
 * file: it creates a missing administrator, or resets an existing one's password, role, status and
 * lockout and makes its first membership OWNER. Both paths run Validate first and open their own
 * context from the raw path. They share the rule that the lowest-Id organization is reused before
 * a new one is made.
 */
using Microsoft.EntityFrameworkCore;
using NorlaVia.Application.Admin;
using NorlaVia.Application.Security;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;

namespace NorlaVia.Infrastructure.Admin;

/// <summary>
/// Instalator: tworzy plik SQLite z pełnym schematem i danymi startowymi, administratora (hasło BCrypt),
/// organizację i jego członkostwo OWNER; tryb <c>--ensure-admin</c> tworzy lub odnawia administratora w istniejącej bazie.
/// </summary>
public sealed class FreshInstallBootstrapService(TimeProvider timeProvider) : IFreshInstallBootstrapService
{
    /// <summary>
    /// Both the create path and the renewal path write these values, so new and renewed
    /// administrators end up identical.
    /// </summary>
    private const string AdministratorRole = "ADMINISTRATOR";
    private const string Active = "ACTIVE";

    public async Task<FreshInstallBootstrapResult> BootstrapAsync(
        FreshInstallBootstrapRequest request,
        CancellationToken cancellationToken = default)
    {
        // Validation runs before any filesystem work, so a rejected password or missing input
        // fails without creating a folder or a file.
        var (username, currency) = Validate(request);
        // GetFullPath makes a bare file name resolve against the working directory. The directory
        // can come back empty for a root path, hence the check below.
        var directory = Path.GetDirectoryName(Path.GetFullPath(request.DatabasePath));
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        await using var context = CreateContext(request.DatabasePath);
        // EnsureCreatedAsync returns true only when it actually created the database. Seeding
        // therefore happens once, and an existing file is left as it is.
        if (await context.Database.EnsureCreatedAsync(cancellationToken))
        {
            await SeedData.ApplyAsync(context, cancellationToken);
        }

        // The username is the normalized email from Validate. Rerunning with the same email
        // returns that user untouched with Created false, and the password in the request is not
        // applied.
        var existing = await context.Users.SingleOrDefaultAsync(user => user.Username == username, cancellationToken);
        if (existing is not null)
        {
            var membership = await FirstMembershipAsync(context, existing.Id, cancellationToken);
            // A user without any membership is reported with organization 0.
            return new FreshInstallBootstrapResult(false, existing.Id, membership?.OrganizationAccountId ?? 0, existing.Username);
        }

        // This guard keeps a fresh-install run on a populated database from quietly adding a
        // second administrator.
        if (await context.Users.AnyAsync(cancellationToken))
        {
            throw new InvalidOperationException("Baza danych ma już użytkowników. Użyj --ensure-admin, aby dodać lub odnowić administratora.");
        }

        var created = await CreateAdministratorAsync(context, username, request, currency, cancellationToken);
        return new FreshInstallBootstrapResult(true, created.UserId, created.OrganizationAccountId, username);
    }

    public async Task<FreshInstallBootstrapResult> EnsureAdministratorAsync(
        FreshInstallBootstrapRequest request,
        CancellationToken cancellationToken = default)
    {
        var (username, currency) = Validate(request);
        // Unlike BootstrapAsync, this path never creates a database, so a missing file fails
        // before any context is opened.
        if (!File.Exists(request.DatabasePath))
        {
            throw new FileNotFoundException($"Brak bazy danych: {request.DatabasePath}.");
        }

        await using var context = CreateContext(request.DatabasePath);
        var user = await context.Users.SingleOrDefaultAsync(candidate => candidate.Username == username, cancellationToken);
        if (user is null)
        {
            // There is no "other users exist" guard here, so a new administrator is added next to
            // any existing accounts.
            var created = await CreateAdministratorAsync(context, username, request, currency, cancellationToken);
            return new FreshInstallBootstrapResult(true, created.UserId, created.OrganizationAccountId, username);
        }

        // These resets reactivate the account fully: new hash, administrator role, ACTIVE status,
        // no forced password change and no lockout.
        var now = timeProvider.GetUtcNow().UtcDateTime;
        user.PasswordHash = BCrypt.Net.BCrypt.HashPassword(request.Password);
        user.Role = AdministratorRole;
        user.Status = Active;
        user.MustChangePassword = false;
        user.FailedLoginAttempts = 0;
        user.AccountLockedUntil = null;
        user.UpdatedAt = now;

        var membership = await FirstMembershipAsync(context, user.Id, cancellationToken);
        long organizationAccountId;
        if (membership is null)
        {
            // A user with no membership is attached as OWNER to the lowest-Id organization, or to
            // a new one if none exists.
            organizationAccountId = await FirstOrNewOrganizationAsync(context, request, currency, now, cancellationToken);
            context.AccountUsers.Add(new AccountUser { OrganizationAccountId = organizationAccountId, UserId = user.Id, OrganizationRole = "OWNER", Status = Active, CreatedAt = now });
        }
        else
        {
            // Only the first membership, the one with the lowest organization Id, is promoted and
            // activated. Any others stay as they are.
            membership.OrganizationRole = "OWNER";
            membership.Status = Active;
            organizationAccountId = membership.OrganizationAccountId;
        }

        // One save persists the user changes and the membership change together.
        await context.SaveChangesAsync(cancellationToken);
        // Created is false but AdministratorCredentialsUpdated is true. This lets callers tell a
        // renewal apart from BootstrapAsync's no-op on an existing user.
        return new FreshInstallBootstrapResult(false, user.Id, organizationAccountId, username, AdministratorCredentialsUpdated: true);
    }

    private async Task<(int UserId, long OrganizationAccountId)> CreateAdministratorAsync(
        BranotoDbContext context,
        string username,
        FreshInstallBootstrapRequest request,
        string currency,
        CancellationToken cancellationToken)
    {
        var now = timeProvider.GetUtcNow().UtcDateTime;
        // The organization is resolved first so that its generated Id is available for the
        // membership.
        var organizationAccountId = await FirstOrNewOrganizationAsync(context, request, currency, now, cancellationToken);
        var user = new User
        {
            Username = username,
            DisplayName = username,
            PasswordHash = BCrypt.Net.BCrypt.HashPassword(request.Password),
            Role = AdministratorRole,
            Status = Active,
            BaseCurrency = currency,
            CreatedAt = now,
            UpdatedAt = now,
        };
        context.Users.Add(user);
        // The user is saved before the membership is added, so that user.Id holds the
        // database-generated key the membership refers to.
        await context.SaveChangesAsync(cancellationToken);
        context.AccountUsers.Add(new AccountUser { OrganizationAccountId = organizationAccountId, UserId = user.Id, OrganizationRole = "OWNER", Status = Active, CreatedAt = now });
        await context.SaveChangesAsync(cancellationToken);
        return (user.Id, organizationAccountId);
    }

    private static async Task<long> FirstOrNewOrganizationAsync(
        BranotoDbContext context,
        FreshInstallBootstrapRequest request,
        string currency,
        DateTime now,
        CancellationToken cancellationToken)
    {
        // When any organization exists, the one with the lowest Id is reused, and the request's
        // organization name and currency are ignored.
        var existing = await context.OrganizationAccounts.OrderBy(account => account.Id).FirstOrDefaultAsync(cancellationToken);
        if (existing is not null)
        {
            return existing.Id;
        }

        // A blank name falls back to the default; otherwise the name is trimmed, for example "
        // Dom " becomes "Dom".
        var name = string.IsNullOrWhiteSpace(request.OrganizationName) ? "Moja organizacja" : request.OrganizationName.Trim();
        var organization = new OrganizationAccount { Name = name, BaseCurrency = currency, Status = Active, CreatedAt = now, UpdatedAt = now };
        context.OrganizationAccounts.Add(organization);
        // Saved immediately so organization.Id holds the generated key before it is returned.
        await context.SaveChangesAsync(cancellationToken);
        return organization.Id;
    }

    /// <summary>
    /// Ordering by OrganizationAccountId makes "first" deterministic: the membership in the
    /// lowest-Id organization.
    /// </summary>
    private static Task<AccountUser?> FirstMembershipAsync(BranotoDbContext context, int userId, CancellationToken cancellationToken) =>
        context.AccountUsers.Where(item => item.UserId == userId).OrderBy(item => item.OrganizationAccountId).FirstOrDefaultAsync(cancellationToken);

    private static (string Username, string Currency) Validate(FreshInstallBootstrapRequest request)
    {
        PasswordPolicy.Validate(request.Password, nameof(request.Password));
        // The username is the trimmed, lower-cased email, for example " Admin " becomes "admin".
        // The currency is trimmed and upper-cased, for example " pln" becomes "PLN".
        return (request.Email.Trim().ToLowerInvariant(), request.BaseCurrency.Trim().ToUpperInvariant());
    }

    private static BranotoDbContext CreateContext(string databasePath)
    {
        // The path goes into the connection string exactly as given, without the app's path
        // resolution.
        var options = new DbContextOptionsBuilder<BranotoDbContext>()
            .UseSqlite("Data Source=" + databasePath)
            .Options;
        return new BranotoDbContext(options, new InstallerScope());
    }

    /// <summary>Instalator działa poza sesją: bez konta organizacji, więc bez filtra kont.</summary>
    private sealed class InstallerScope : IAccountScope
    {
        /// <summary>
        /// A null current account means the installer context works without any selected
        /// organization.
        /// </summary>
        public long? CurrentAccountId => null;

        /// <summary>
        /// Any value passed here is ignored, so the scope stays null whatever a caller sets.
        /// </summary>
        public void SetCurrent(long? accountId)
        {
        }
    }
}
