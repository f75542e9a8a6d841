/*
 * Provides the Entity Framework Core context for the application. It is a sealed, partial
 * DbContext that takes its options and an account scope through its constructor and exposes one
 * DbSet per domain entity. Callers query and change data through these sets, and changes are
 * written when SaveChanges runs on the same instance. Every set comes from Set<T>() when the
 * property is read, so the properties hold no state of their own. The only state added here is the
 * account scope captured at construction.
 */
using NorlaVia.Domain.Entities;
using NorlaVia.Application.Security;
using Microsoft.EntityFrameworkCore;


namespace NorlaVia.Infrastructure.Persistence;

public sealed partial class BranotoDbContext : DbContext
{
    /// <summary>
    /// Captured once per context instance, so the same scope object stays referenced for the whole
    /// lifetime of that instance.
    /// </summary>
    private readonly IAccountScope accountScope;
    /// <summary>
    /// The typed options are handed to the base DbContext, which takes its provider and connection
    /// settings from them.
    /// </summary>
    public BranotoDbContext(DbContextOptions<BranotoDbContext> options, IAccountScope accountScope) : base(options)
    {
        // No null check is made, so whatever scope is passed in is stored as is.
        this.accountScope = accountScope;
    }

    /// <summary>
    /// Each set is returned by Set&lt;T&gt;() rather than assigned, because EF Core only fills
    /// DbSet properties that have setters. Set&lt;T&gt;() returns the context's cached set for T,
    /// so repeated reads give the same object. By convention each exposed type joins the model and,
    /// unless configured otherwise, maps to a table named after the property.
    /// </summary>
    public DbSet<User> Users => Set<User>();
    public DbSet<OrganizationAccount> OrganizationAccounts => Set<OrganizationAccount>();
    public DbSet<AccountUser> AccountUsers => Set<AccountUser>();
    public DbSet<FinancialAccount> FinancialAccounts => Set<FinancialAccount>();
    public DbSet<FinancialCategory> FinancialCategories => Set<FinancialCategory>();
    public DbSet<AccountCard> AccountCards => Set<AccountCard>();
    public DbSet<CategoryTemplate> CategoryTemplates => Set<CategoryTemplate>();
    public DbSet<FinancialTransaction> FinancialTransactions => Set<FinancialTransaction>();
    public DbSet<Budget> Budgets => Set<Budget>();
    public DbSet<BudgetRule> BudgetRules => Set<BudgetRule>();
    public DbSet<NbpFxRate> NbpFxRates => Set<NbpFxRate>();
    /// <summary>
    /// The property name differs from the type NbpFxDaily. Under the default convention the table
    /// takes the property name, so renaming this property can change the mapped table.
    /// </summary>
    public DbSet<NbpFxDaily> NbpFxDailyRates => Set<NbpFxDaily>();
    public DbSet<FinanceAlertSettings> FinanceAlertSettings => Set<FinanceAlertSettings>();
    public DbSet<Loan> Loans => Set<Loan>();
    public DbSet<LoanInterestRate> LoanInterestRates => Set<LoanInterestRate>();
    public DbSet<LoanHoliday> LoanHolidays => Set<LoanHoliday>();
    public DbSet<LoanCategoryRole> LoanCategoryRoles => Set<LoanCategoryRole>();
    public DbSet<Asset> Assets => Set<Asset>();
    public DbSet<AssetPfAccount> AssetPfAccounts => Set<AssetPfAccount>();
    /// <summary>
    /// C# resolves Domain.Entities.Insurance through the enclosing NorlaVia namespace to
    /// NorlaVia.Domain.Entities.Insurance, which fixes exactly which Insurance type this set holds.
    /// </summary>
    public DbSet<Domain.Entities.Insurance> Insurances => Set<Domain.Entities.Insurance>();
    public DbSet<InvestPortfolio> InvestPortfolios => Set<InvestPortfolio>();
    /// <summary>
    /// Exposed as PortfolioMetrics while the entity is PortfolioMetricsCurrent. Calling code uses
    /// the property name, and the default table name follows the property as well.
    /// </summary>
    public DbSet<PortfolioMetricsCurrent> PortfolioMetrics => Set<PortfolioMetricsCurrent>();
    public DbSet<InvestInstrument> InvestInstruments => Set<InvestInstrument>();
    public DbSet<InvestPrice> InvestPrices => Set<InvestPrice>();
    public DbSet<InvestTransaction> InvestTransactions => Set<InvestTransaction>();
    public DbSet<InvestDividend> InvestDividends => Set<InvestDividend>();
    public DbSet<InvestCashMovement> InvestCashMovements => Set<InvestCashMovement>();
    public DbSet<PortfolioPositionSnapshot> PortfolioPositionSnapshots => Set<PortfolioPositionSnapshot>();
    public DbSet<PortfolioInitialPosition> PortfolioInitialPositions => Set<PortfolioInitialPosition>();
    public DbSet<PortfolioValuation> PortfolioValuations => Set<PortfolioValuation>();
    public DbSet<PortfolioAdjustment> PortfolioAdjustments => Set<PortfolioAdjustment>();
    public DbSet<PitSettlement> PitSettlements => Set<PitSettlement>();
    public DbSet<GlobalContributionLimit> GlobalContributionLimits => Set<GlobalContributionLimit>();
    public DbSet<InvestPositionAlertSettings> InvestPositionAlertSettings => Set<InvestPositionAlertSettings>();
    public DbSet<InvestPositionAlertOverride> InvestPositionAlertOverrides => Set<InvestPositionAlertOverride>();
    public DbSet<BondEvent> BondEvents => Set<BondEvent>();
    public DbSet<BondImportBatch> BondImportBatches => Set<BondImportBatch>();
    public DbSet<BondImportRow> BondImportRows => Set<BondImportRow>();
    public DbSet<BondInterestCache> BondInterestCaches => Set<BondInterestCache>();
    public DbSet<Project> Projects => Set<Project>();
    public DbSet<ProjectItem> ProjectItems => Set<ProjectItem>();
    public DbSet<ProjectTemplate> ProjectTemplates => Set<ProjectTemplate>();
    public DbSet<ProjectTemplateItem> ProjectTemplateItems => Set<ProjectTemplateItem>();
    public DbSet<PlannerList> PlannerLists => Set<PlannerList>();
    public DbSet<PlannerCategory> PlannerCategories => Set<PlannerCategory>();
    public DbSet<PlannerTask> PlannerTasks => Set<PlannerTask>();
    public DbSet<PlannerTaskTransaction> PlannerTaskTransactions => Set<PlannerTaskTransaction>();
    public DbSet<PlannerMailSettings> PlannerMailSettings => Set<PlannerMailSettings>();
    public DbSet<PlannerMailLog> PlannerMailLogs => Set<PlannerMailLog>();
    public DbSet<PortfolioGoal> PortfolioGoals => Set<PortfolioGoal>();
    public DbSet<PortfolioGoalSource> PortfolioGoalSources => Set<PortfolioGoalSource>();
    public DbSet<PortfolioGoalMovement> PortfolioGoalMovements => Set<PortfolioGoalMovement>();
    public DbSet<PortfolioGoalStrategicMovement> PortfolioGoalStrategicMovements => Set<PortfolioGoalStrategicMovement>();
    public DbSet<PortfolioGoalAllocation> PortfolioGoalAllocations => Set<PortfolioGoalAllocation>();
    public DbSet<PfGoalBudgetPlan> PfGoalBudgetPlans => Set<PfGoalBudgetPlan>();
    public DbSet<PfGoalBudgetPlanMode> PfGoalBudgetPlanModes => Set<PfGoalBudgetPlanMode>();
    public DbSet<LifeGoalsTemplate> LifeGoalsTemplates => Set<LifeGoalsTemplate>();
    public DbSet<RentalProperty> RentalProperties => Set<RentalProperty>();
    public DbSet<RentalTenant> RentalTenants => Set<RentalTenant>();
    public DbSet<RentalLease> RentalLeases => Set<RentalLease>();
    public DbSet<RentalCostType> RentalCostTypes => Set<RentalCostType>();
    public DbSet<RentalContractCost> RentalContractCosts => Set<RentalContractCost>();
    public DbSet<RentalSettlement> RentalSettlements => Set<RentalSettlement>();
    public DbSet<RentalSettlementItem> RentalSettlementItems => Set<RentalSettlementItem>();
    /// <summary>
    /// Named Modules rather than after ModuleDefinition, so the same naming rule applies: the
    /// property name drives the default table name and the name callers use.
    /// </summary>
    public DbSet<ModuleDefinition> Modules => Set<ModuleDefinition>();
    public DbSet<RoleModule> RoleModules => Set<RoleModule>();
    public DbSet<PlanModule> PlanModules => Set<PlanModule>();
    public DbSet<UserTrustedDevice> UserTrustedDevices => Set<UserTrustedDevice>();
    public DbSet<PasswordResetToken> PasswordResetTokens => Set<PasswordResetToken>();
    public DbSet<UserOnboarding> UserOnboardings => Set<UserOnboarding>();
    public DbSet<UserOnboardingState> UserOnboardingStates => Set<UserOnboardingState>();
    public DbSet<AccountMenuVisibility> AccountMenuVisibilities => Set<AccountMenuVisibility>();
    public DbSet<AuditLog> AuditLogs => Set<AuditLog>();
    public DbSet<NotificationTemplate> NotificationTemplates => Set<NotificationTemplate>();
    public DbSet<UserNotificationPreference> UserNotificationPreferences => Set<UserNotificationPreference>();
    /// <summary>
    /// Set&lt;T&gt;() also works for any entity type that is in the model without a property here.
    /// A new entity therefore needs a property only if callers should reach it by name.
    /// </summary>
    public DbSet<NotificationSentLog> NotificationSentLogs => Set<NotificationSentLog>();
}
