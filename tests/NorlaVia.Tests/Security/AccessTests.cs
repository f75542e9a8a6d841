/*
 * Checks access control. It covers organisation roles and the Require* checks of
 * IAuthorizationService, switching the current organisation and the account filter on data
 * queries, the module list from IPermissionService, and the side menu. Each test starts a fresh
 * app, signs in as the bootstrap owner, and later signs in as users created through
 * IOrgUsersService. The authorization and permission instances resolved once give different
 * answers after each new sign-in, so they read the current user on every call.
 */
using Microsoft.EntityFrameworkCore;
using NorlaVia.Application.Admin;
using NorlaVia.Application.Navigation;
using NorlaVia.Application.Security;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using NorlaVia.Tests.Support;

namespace NorlaVia.Tests.Security;

public sealed class AccessTests
{
    [Fact]
    public async Task Organisation_roles_decide_who_may_read_edit_and_manage()
    {
        await using var app = await TestApp.CreateAsync();
        var authorization = app.Get<IAuthorizationService>();
        // Before any sign-in, even RequireUser throws UnauthorizedAccessException.
        Assert.Throws<UnauthorizedAccessException>(() => authorization.RequireUser());
        var owner = await app.SignInAsync();
        var users = app.Get<IOrgUsersService>();
        // Roles are accepted in any case: 'member' is stored as MEMBER, as asserted below. OWNER
        // cannot be assigned this way and throws ArgumentException.
        await users.CreateAsync(new CreateOrgUserRequest("member@norlavia.test", null, "Haslo12345", "member"));
        await users.CreateAsync(new CreateOrgUserRequest("viewer@norlavia.test", null, "Haslo12345", "VIEWER"));
        await Assert.ThrowsAsync<ArgumentException>(() => users.CreateAsync(new CreateOrgUserRequest("x@norlavia.test", null, "Haslo12345", "OWNER")));

        // The owner passes both the edit and manage checks. A member passes edit only, and a
        // viewer passes only RequireUser.
        Assert.Equal(owner.Id, authorization.RequireEdit().User.Id);
        Assert.True(authorization.RequireManage().IsOwner);
        await app.SignInAsync("member@norlavia.test", "Haslo12345");
        Assert.Equal("MEMBER", authorization.RequireEdit().Membership.OrganizationRole);
        Assert.Throws<UnauthorizedAccessException>(() => authorization.RequireManage());
        await app.SignInAsync("viewer@norlavia.test", "Haslo12345");
        Assert.Equal("viewer@norlavia.test", authorization.RequireUser().Username);
        Assert.Throws<UnauthorizedAccessException>(() => authorization.RequireEdit());
    }

    [Fact]
    public async Task Switching_the_organisation_changes_the_rows_every_service_sees()
    {
        await using var app = await TestApp.CreateAsync();
        var user = await app.SignInAsync();
        var firstOrg = app.Bootstrap.OrganizationAccountId;
        // Adds two organisations that the test then addresses as ids 2 and 3, and makes the user a
        // VIEWER of id 2 only. One financial account is created in the first organisation and one
        // in id 2.
        app.Scalar($"""
            INSERT INTO accounts (name, base_currency, status, created_at, updated_at) VALUES ('Firma', 'EUR', 'ACTIVE', '2026-01-01', '2026-01-01'), ('Obca', 'PLN', 'ACTIVE', '2026-01-01', '2026-01-01');
            INSERT INTO account_users (account_id, user_id, organization_role, status, created_at) VALUES (2, {user.Id}, 'VIEWER', 'ACTIVE', '2026-01-01');
            INSERT INTO pf_accounts (name, type, currency, opening_balance, is_active, include_in_cashflow, is_default, login_security_sms, login_security_app, user_id, account_id, created_at, updated_at)
            VALUES ('Konto domowe', 'BANK', 'PLN', '0', 1, 1, 0, 0, 0, {user.Id}, {firstOrg}, '2026-01-01', '2026-01-01'),
                   ('Konto firmy', 'BANK', 'EUR', '0', 1, 1, 0, 0, 0, {user.Id}, 2, '2026-01-01', '2026-01-01');
            """);
        var accountContext = app.Get<IAccountContext>();
        // Each query opens a fresh context from the factory, so its result reflects the
        // organisation that is current at that moment.
        var factory = app.Get<IDbContextFactory<BranotoDbContext>>();
        async Task<string[]> VisibleAccountsAsync()
        {
            await using var context = await factory.CreateDbContextAsync();
            return await context.FinancialAccounts.Select(account => account.Name).ToArrayAsync();
        }

        var before = await VisibleAccountsAsync();
        // Selecting an organisation the user belongs to returns true and switches the name, base
        // currency and IAccountScope id. Selecting one without a membership returns false.
        var switched = await accountContext.SelectAsync(2);
        var after = await VisibleAccountsAsync();
        var foreign = await accountContext.SelectAsync(3);

        Assert.Equal(["Konto domowe"], before);
        Assert.True(switched);
        Assert.Equal(("Firma", "EUR", 2L), (accountContext.Current!.AccountName, accountContext.Current.BaseCurrency, app.Get<IAccountScope>().CurrentAccountId!.Value));
        Assert.Equal(["Konto firmy"], after);
        Assert.False(foreign);
        // In organisation 2 the user is only a VIEWER, so editing is refused.
        Assert.Throws<UnauthorizedAccessException>(() => app.Get<IAuthorizationService>().RequireEdit());
    }

    [Fact]
    public async Task Modules_follow_the_role_the_plan_seed_the_menu_visibility_and_the_licence()
    {
        await using var app = await TestApp.CreateAsync();
        await app.Get<NorlaVia.Application.Foundation.IStartupHealthService>().CheckAsync();
        await app.SignInAsync();
        var permissions = app.Get<IPermissionService>();
        await app.Get<IOrgUsersService>().CreateAsync(new CreateOrgUserRequest("member@norlavia.test", null, "Haslo12345", "MEMBER"));

        var admin = await permissions.GetAllowedModulesAsync();
        // Hiding rentals in the organisation menu removes it from the owner's allowed modules.
        await app.Get<IOrgMenuVisibilityService>().SetAsync(new Dictionary<string, bool> { ["rentals"] = false });
        var adminWithoutRentals = await permissions.GetAllowedModulesAsync();
        await app.SignInAsync("member@norlavia.test", "Haslo12345");
        var member = await permissions.GetAllowedModulesAsync();
        // The member cannot change menu visibility; the call throws.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => app.Get<IOrgMenuVisibilityService>().SetAsync(new Dictionary<string, bool> { ["rentals"] = true }));

        // The owner gets at least these modules but never gpw_alpha, which CanAccessAsync also
        // refuses.
        Assert.Superset(new HashSet<string> { "finance", "invest", "rentals", "admin_tools", "global_functions", "notifications" }, admin.ToHashSet());
        Assert.DoesNotContain("gpw_alpha", admin);
        Assert.DoesNotContain("rentals", adminWithoutRentals);
        // A member gets exactly these eight modules, compared in sorted order.
        Assert.Equal(["accounts", "assets", "finance", "invest", "notifications", "planer", "portfolio_goals_manage", "projects"], member.Order());
        Assert.False(await permissions.CanAccessAsync("gpw_alpha"));
    }

    [Fact]
    public async Task Side_menu_marks_the_active_route_and_what_the_user_may_open()
    {
        await using var app = await TestApp.CreateAsync();
        await app.SignInAsync();
        await app.Get<IOrgMenuVisibilityService>().SetAsync(new Dictionary<string, bool> { ["planer"] = false });

        // Items are built with finance.loans as the active route.
        var items = await app.Get<IAppNavigationService>().GetItemsAsync("finance.loans");

        // Flattens one level: each top item followed by its children, then picks the single item
        // with that route.
        NavigationItem Find(string route) => items.SelectMany(item => item.Children.Prepend(item)).Single(item => item.Route == route);
        var finance = items.Single(item => item.Key == "finance");
        // Only the child that matches the route is marked active, not its parent group.
        Assert.True(finance.Children.Single(child => child.Route == "finance.loans").IsActive);
        Assert.False(finance.IsActive);
        // The hidden planer route is unavailable. In the alpha group the dashboard is unavailable,
        // while activation and the group itself stay available; admin.notifications is available
        // to the owner.
        Assert.False(Find("planer.planer").IsAvailable);
        Assert.False(Find("alpha.dashboard").IsAvailable);
        Assert.True(Find("alpha.activation").IsAvailable);
        Assert.True(items.Single(item => item.Key == "alpha").IsAvailable);
        Assert.True(Find("admin.notifications").IsAvailable);
    }
}
