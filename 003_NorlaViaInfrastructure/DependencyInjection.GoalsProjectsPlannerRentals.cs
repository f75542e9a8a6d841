/*
 * Registers the goals, projects, planner and rentals services as singletons, plus a hosted
 * background service for planner reminders.
 */
using Microsoft.Extensions.DependencyInjection;
using NorlaVia.Application.Goals;
using NorlaVia.Application.Planner;
using NorlaVia.Application.Projects;
using NorlaVia.Application.Rentals;
using NorlaVia.Infrastructure.Goals;
using NorlaVia.Infrastructure.Planner;
using NorlaVia.Infrastructure.Projects;
using NorlaVia.Infrastructure.Rentals;

namespace NorlaVia.Infrastructure;

public static partial class DependencyInjection
{
    private static void AddGoalsProjectsPlannerRentals(IServiceCollection services)
    {
        // Cele
        services.AddSingleton<IGoalAllocationService, GoalAllocationService>();
        // Goal services are singletons that share one instance each across the application.
        services.AddSingleton<IGoalService, GoalService>();
        services.AddSingleton<ILifeGoalsTemplateService, LifeGoalsTemplateService>();
        services.AddSingleton<IGoalSuggestionService, GoalSuggestionService>();
        services.AddSingleton<IGoalBudgetPlanService, GoalBudgetPlanService>();

        // Projekty
        services.AddSingleton<IProjectService, ProjectService>();

        // Planer: przypomnienia e-mail wysyła usługa w tle programu
        services.AddSingleton<IPlannerService, PlannerService>();
        // AddHostedService makes the host start this service with the application and stop it on
        // shutdown. It is separate from the IPlannerService singleton above.
        services.AddHostedService<PlannerReminderBackgroundService>();

        // Najem
        services.AddSingleton<IRentalService, RentalService>();
    }
}
