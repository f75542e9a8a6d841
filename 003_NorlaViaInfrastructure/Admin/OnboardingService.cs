/*
 * Tracks which onboarding steps the current user has completed and decides whether the onboarding
 * flow should be shown. GetStateAsync builds the step list from the modules the permission service
 * allows and takes the first uncompleted step as current. The flow is shown only when the
 * OnboardingEnforce option is on and ShouldShowAsync finds no reason to hide it. CompleteStepAsync
 * and CompleteAsync upsert step rows through UpsertStepAsync, and SnoozeAsync stores a hide-until
 * time that ShouldShowAsync later reads. Each method first checks that its table exists and, if it
 * does not, returns without writing or reports a finished state.
 */
using NorlaVia.Application.Admin;
using NorlaVia.Application.Configuration;
using NorlaVia.Application.Security;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace NorlaVia.Infrastructure.Admin;

internal sealed class OnboardingService : IOnboardingService
{
    /// <summary>
    /// This is the list of keys CompleteStepAsync accepts. It includes pf_accounts and portfolios
    /// even for users whose modules leave them out of AvailableSteps.
    /// </summary>
    private static readonly string[] AllSteps = ["welcome", "org_currency", "pf_accounts", "portfolios", "complete"];
    private readonly IDbContextFactory<BranotoDbContext> _contextFactory;
    private readonly IUserSession _userSession;
    private readonly IAccountContext _accountContext;
    private readonly IPermissionService _permissions;
    private readonly IOptions<BranotoOptions> _options;
    private readonly TimeProvider _timeProvider;

    public OnboardingService(
        IDbContextFactory<BranotoDbContext> contextFactory,
        IUserSession userSession,
        IAccountContext accountContext,
        IPermissionService permissionService,
        IOptions<BranotoOptions> options,
        TimeProvider timeProvider)
    {
        _contextFactory = contextFactory;
        _userSession = userSession;
        _accountContext = accountContext;
        _permissions = permissionService;
        _options = options;
        _timeProvider = timeProvider;
    }

    public async Task<OnboardingStateDto> GetStateAsync(CancellationToken cancellationToken = default)
    {
        var user = _userSession.CurrentUser ?? throw new InvalidOperationException("Brak sesji użytkownika.");
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        if (!await AuditLogService.TableExistsAsync(context, "user_onboarding", cancellationToken))
        {
            // Without the table the state is fixed: not shown, current step "complete", and both
            // lists holding only "complete".
            return new OnboardingStateDto(false, "complete", ["complete"], ["complete"]);
        }

        var allowed = await _permissions.GetAllowedModulesAsync(cancellationToken);
        var steps = AvailableSteps(allowed);
        var completed = await context.UserOnboardings
            .AsNoTracking()
            .Where(row => row.UserId == user.Id && row.Completed)
            .Select(row => row.StepKey)
            .ToListAsync(cancellationToken);
        // The current step is the first entry in step order without a completed row. For example,
        // steps [welcome, org_currency, pf_accounts, complete] with completed [welcome] gives
        // org_currency, and completed [org_currency] alone gives welcome. The fallback applies
        // only when every step, "complete" included, is done.
        var current = steps.FirstOrDefault(step => !completed.Contains(step)) ?? "complete";
        // Because of &&, ShouldShowAsync runs no queries when enforcement is off. The account id
        // is null when no organization account is active.
        var show = _options.Value.OnboardingEnforce
                   && await ShouldShowAsync(context, user.Id, _accountContext.Current?.AccountId, completed, cancellationToken);
        // The completed list can hold keys absent from steps, such as pf_accounts for a user who
        // no longer has the finance module.
        return new OnboardingStateDto(show, current, steps, completed);
    }

    public async Task CompleteStepAsync(string stepKey, CancellationToken cancellationToken = default)
    {
        // Unknown keys are ignored without error, and the ordinal comparison makes the match
        // case-sensitive.
        if (!AllSteps.Contains(stepKey, StringComparer.Ordinal))
        {
            return;
        }

        await UpsertStepAsync(stepKey, true, cancellationToken);
    }

    /// <summary>
    /// Writes the "complete" step, which makes ShouldShowAsync return false from then on.
    /// </summary>
    public Task CompleteAsync(CancellationToken cancellationToken = default)
        => UpsertStepAsync("complete", true, cancellationToken);

    /// <summary>
    /// HideUntil is set to now plus days, for example seven days ahead by default. A zero or
    /// negative value puts it at or before now, and ShouldShowAsync treats that as not hidden
    /// because it needs HideUntil to be later than the current time.
    /// </summary>
    public async Task SnoozeAsync(int days = 7, CancellationToken cancellationToken = default)
    {
        var user = _userSession.CurrentUser ?? throw new InvalidOperationException("Brak sesji użytkownika.");
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        if (!await AuditLogService.TableExistsAsync(context, "user_onboarding_state", cancellationToken))
        {
            return;
        }

        var now = _timeProvider.GetUtcNow().UtcDateTime;
        // Each user has one state row, which is created on the first snooze and moved forward on
        // later ones.
        var row = await context.UserOnboardingStates.FirstOrDefaultAsync(
            candidate => candidate.UserId == user.Id,
            cancellationToken);
        if (row is null)
        {
            context.UserOnboardingStates.Add(new UserOnboardingState
            {
                UserId = user.Id,
                HideUntil = now.AddDays(days),
                CreatedAt = now,
                UpdatedAt = now
            });
        }
        else
        {
            row.HideUntil = now.AddDays(days);
            row.UpdatedAt = now;
        }

        await context.SaveChangesAsync(cancellationToken);
    }

    private async Task UpsertStepAsync(string stepKey, bool completed, CancellationToken cancellationToken)
    {
        var user = _userSession.CurrentUser ?? throw new InvalidOperationException("Brak sesji użytkownika.");
        // The active organization account is recorded on the step row. On update it overwrites the
        // earlier value with the account active now.
        var accountId = _accountContext.Current?.AccountId;
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        if (!await AuditLogService.TableExistsAsync(context, "user_onboarding", cancellationToken))
        {
            return;
        }

        var now = _timeProvider.GetUtcNow().UtcDateTime;
        var row = await context.UserOnboardings.FirstOrDefaultAsync(
            candidate => candidate.UserId == user.Id && candidate.StepKey == stepKey,
            cancellationToken);
        if (row is null)
        {
            context.UserOnboardings.Add(new UserOnboarding
            {
                UserId = user.Id,
                OrganizationAccountId = accountId,
                StepKey = stepKey,
                Completed = completed,
                CompletedAt = completed ? now : null,
                CreatedAt = now,
                UpdatedAt = now
            });
        }
        else
        {
            row.Completed = completed;
            // When completed is false the earlier CompletedAt is kept, so the field holds the time
            // of the last completion.
            row.CompletedAt = completed ? now : row.CompletedAt;
            row.OrganizationAccountId = accountId;
            row.UpdatedAt = now;
        }

        await context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Reasons to hide are checked in order, and the first one found returns false: the "complete"
    /// step is done, an active snooze exists, or any financial account or investment portfolio
    /// belongs to the user or to the active organization account. If none applies the flow is
    /// shown. The in-memory check comes first, so a finished user costs no queries.
    /// </summary>
    private static async Task<bool> ShouldShowAsync(
        BranotoDbContext context,
        int userId,
        long? accountId,
        IReadOnlyList<string> completed,
        CancellationToken cancellationToken)
    {
        if (completed.Contains("complete", StringComparer.Ordinal))
        {
            return false;
        }

        if (await AuditLogService.TableExistsAsync(context, "user_onboarding_state", cancellationToken))
        {
            var hideUntil = await context.UserOnboardingStates.AsNoTracking()
                .Where(row => row.UserId == userId)
                .Select(row => row.HideUntil)
                .FirstOrDefaultAsync(cancellationToken);
            // The snooze hides the flow only while HideUntil is strictly in the future; a null
            // value is treated as no snooze.
            if (hideUntil is not null && hideUntil.Value > DateTime.UtcNow)
            {
                return false;
            }
        }

        // The HasValue guard keeps the organization match from applying when no account is active,
        // so only the user's own accounts count then.
        if (await context.FinancialAccounts.AsNoTracking()
                .AnyAsync(account => account.UserId == userId
                                    || (accountId.HasValue && account.OrganizationAccountId == accountId), cancellationToken))
        {
            return false;
        }

        if (await context.InvestPortfolios.AsNoTracking()
                .AnyAsync(portfolio => portfolio.UserId == userId
                                      || (accountId.HasValue && portfolio.OrganizationAccountId == accountId), cancellationToken))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Step order is fixed, and "complete" is always last. For example, allowed modules {finance}
    /// give welcome, org_currency, pf_accounts, complete.
    /// </summary>
    private static List<string> AvailableSteps(IReadOnlySet<string> allowed)
    {
        var steps = new List<string> { "welcome", "org_currency" };
        if (allowed.Contains("finance"))
        {
            steps.Add("pf_accounts");
        }

        if (allowed.Contains("invest"))
        {
            steps.Add("portfolios");
        }

        steps.Add("complete");
        return steps;
    }
}
