/*
 * Each test builds its own composed application with TestApp, signs in, takes an administration
 * service from the container and checks stored results by reading them back through the same
 * services. The tests cover organisation settings, local users under the licence limit, the
 * onboarding state, notification templates, contribution limits, notification preferences, and the
 * diagnostics snapshot with the audit log. Every TestApp is disposed by await using, so no state
 * carries from one test to the next.
 */
using NorlaVia.Application.Admin;
using NorlaVia.Tests.Support;

namespace NorlaVia.Tests.Admin;

/// <summary>Sekcje huba administracji (AdminHubViewModel) przez kompozycję programu.</summary>
public sealed class AdminHubTests
{
    [Fact]
    public async Task Organisation_settings_are_read_and_saved_with_their_rules()
    {
        await using var app = await TestApp.CreateAsync();
        await app.SignInAsync();
        var settings = app.Get<IOrgSettingsService>();

        // The name is stored trimmed and the currency upper-cased, so the final read gives "Dom
        // Nowaków" and "EUR".
        await settings.UpdateAsync("  Dom Nowaków ", "eur");
        // A 151-character name is refused, and so is the four-letter currency "EURO" below.
        // Neither refused call changes the stored values, since the final GetAsync still returns
        // the first update.
        await Assert.ThrowsAsync<ArgumentException>(() => settings.UpdateAsync(new string('x', 151), null));
        await Assert.ThrowsAsync<ArgumentException>(() => settings.UpdateAsync(null, "EURO"));

        Assert.Equal(new OrgSettingsDto(app.Bootstrap.OrganizationAccountId, "Dom Nowaków", "EUR", "ACTIVE"), await settings.GetAsync());
    }

    [Fact]
    public async Task Users_are_created_up_to_the_licence_limit_of_local_accounts()
    {
        await using var app = await TestApp.CreateAsync();
        await app.SignInAsync();
        var users = app.Get<IOrgUsersService>();

        // Four members plus the owner created at bootstrap make five local accounts. The fifth
        // member is refused with InvalidOperationException, and the list still holds five rows.
        for (var i = 1; i <= 4; i++)
        {
            await users.CreateAsync(new CreateOrgUserRequest($"user{i}@norlavia.test", $"Użytkownik {i}", "Haslo12345", "MEMBER"));
        }

        var overLimit = await Assert.ThrowsAsync<InvalidOperationException>(() => users.CreateAsync(new CreateOrgUserRequest("user5@norlavia.test", null, "Haslo12345", "MEMBER")));
        var members = await users.ListMembersAsync();

        Assert.Equal("Osiągnięto limit Kont lokalnych wynikający z Pliku licencyjnego.", overLimit.Message);
        Assert.Equal(5, members.Count);
        // The owner comes first in the list and user1 second, so the indexes depend on the
        // service's ordering.
        Assert.Equal(("user1@norlavia.test", "Użytkownik 1", "MEMBER", "ACTIVE"), (members[1].Username, members[1].DisplayName, members[1].OrganizationRole, members[1].Status));
        Assert.Equal("OWNER", members[0].OrganizationRole);
    }

    [Fact]
    public async Task Onboarding_shows_for_an_empty_organisation_until_snoozed_or_completed()
    {
        await using var app = await TestApp.CreateAsync();
        await app.SignInAsync();
        var onboarding = app.Get<IOnboardingService>();

        var fresh = await onboarding.GetStateAsync();
        await onboarding.SnoozeAsync(7);
        var snoozed = await onboarding.GetStateAsync();
        // Deleting the stored onboarding row clears the snooze. The later read then shows only the
        // effect of CompleteAsync.
        app.Scalar("DELETE FROM user_onboarding_state");
        await onboarding.CompleteAsync();
        var completed = await onboarding.GetStateAsync();

        Assert.True(fresh.ShouldShow);
        // A fresh organisation starts at "welcome" with all five steps pending. Completing adds
        // only "complete" to CompletedSteps.
        Assert.Equal(["welcome", "org_currency", "pf_accounts", "portfolios", "complete"], fresh.Steps);
        Assert.Equal("welcome", fresh.CurrentStep);
        Assert.False(snoozed.ShouldShow);
        Assert.False(completed.ShouldShow);
        Assert.Equal(["complete"], completed.CompletedSteps);
    }

    [Fact]
    public async Task Notification_templates_contribution_limits_and_preferences_are_kept()
    {
        await using var app = await TestApp.CreateAsync();
        await app.SignInAsync();
        var config = app.Get<IGlobalConfigService>();
        var preferences = app.Get<INotificationPreferenceService>();

        await config.SetTemplateEnabledAsync("BACKUP_REMINDER", false);
        await config.UpsertContributionLimitAsync(new ContributionLimitDto(2026, 28260m, 11304m, 16956m, null));
        // A second upsert for the same year replaces the first one, so Assert.Single sees one 2026
        // row with the 5000 value.
        await config.UpsertContributionLimitAsync(new ContributionLimitDto(2026, 28260m, 11304m, 16956m, 5000m));
        await preferences.SetEnabledAsync("INSURANCE_EXPIRY_UPCOMING", false);
        // An unknown notification type is refused with InvalidOperationException instead of
        // creating a template.
        await Assert.ThrowsAsync<InvalidOperationException>(() => config.SetTemplateEnabledAsync("NIEZNANY", true));

        var templates = await config.ListTemplatesAsync();
        // The templates come back sorted by type, so templates[0] is BACKUP_REMINDER, which was
        // disabled above.
        Assert.Equal(["BACKUP_REMINDER", "INSURANCE_EXPIRY_UPCOMING", "INVEST_POSITION_LOSS", "LICENSE_EXPIRY_UPCOMING"], templates.Select(t => t.NotificationType));
        Assert.False(templates[0].TemplateEnabled);
        Assert.Equal(new ContributionLimitDto(2026, 28260m, 11304m, 16956m, 5000m), Assert.Single(await config.ListContributionLimitsAsync()));
        Assert.False((await preferences.GetAsync()).Single(p => p.NotificationType == "INSURANCE_EXPIRY_UPCOMING").UserEnabled);
    }

    [Fact]
    public async Task Diagnostics_snapshot_and_audit_query_describe_this_installation()
    {
        // The configured Updates:CurrentVersion is what the snapshot reports as AppVersion.
        await using var app = await TestApp.CreateAsync(new Dictionary<string, string?> { ["Updates:CurrentVersion"] = "2.7.16" });
        await app.SignInAsync();
        // A wrong password writes a LOGIN_FAILED audit entry with result ERROR. Assert.Single
        // below also shows that the successful sign-in logged no ERROR entry.
        await app.Get<NorlaVia.Application.Security.IAuthenticationService>().AuthenticateAsync(TestApp.AdminEmail, "zle-haslo");

        var snapshot = await app.Get<IAdminDiagnosticsService>().GetSnapshotAsync();
        var failures = await app.Get<IAuditLogService>().QueryAsync(new AuditLogQuery(Result: "ERROR"));

        Assert.Equal(("2.7.16", app.DatabasePath, "sqlite"), (snapshot.AppVersion, snapshot.DatabasePath, snapshot.DatabaseDriver));
        Assert.Equal("LOGIN_FAILED", Assert.Single(failures).Action);
    }
}
