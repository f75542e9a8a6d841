/*
 * Serves life-goal templates from the database plus fixed code-to-label maps. ListAsync first
 * probes the templates table and returns an empty list when the probe fails. Otherwise it filters
 * enabled, unblocked rows by an optional age group and category, orders them, and maps each row.
 * During mapping, the cost-estimate and tag JSON columns are parsed into detached JsonElement
 * values. GetMeta needs no database and returns Polish labels keyed by code.
 */
using System.Text.Json;
using NorlaVia.Application.Goals;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Goals;

public sealed class LifeGoalsTemplateService : ILifeGoalsTemplateService
{
    private readonly IDbContextFactory<BranotoDbContext> _dbContextFactory;

    public LifeGoalsTemplateService(IDbContextFactory<BranotoDbContext> dbContextFactory)
    {
        _dbContextFactory = dbContextFactory;
    }

    /// <summary>
    /// Runs a one-row count query; any exception inside the try, cancellation included, yields
    /// false. Creating the context happens outside the try, so a failure there propagates.
    /// </summary>
    public async Task<bool> IsSchemaReadyAsync(CancellationToken cancellationToken = default)
    {
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        try
        {
            _ = await context.LifeGoalsTemplates.AsNoTracking().Take(1).CountAsync(cancellationToken);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Builds fresh dictionaries on each call, mapping codes to Polish display labels for age
    /// groups, horizons, categories and priorities.
    /// </summary>
    public LifeGoalTemplateMeta GetMeta()
    {
        var ageGroups = new Dictionary<string, string>
        {
            ["U18"] = "Do 18 roku życia",
            ["19_24"] = "19-24",
            ["25_39"] = "25-39",
            ["40_50"] = "40-50",
            ["50_65"] = "50-65",
            ["65P"] = "65+",
        };

        var horizons = new Dictionary<string, string>
        {
            ["LT_12M"] = "0-12 miesięcy",
            ["MID_1_3Y"] = "1-3 lata",
            ["MID_3_10Y"] = "3-10 lat",
            ["LONG_10Y_PLUS"] = "10+ lat",
        };

        var categories = new Dictionary<string, string>
        {
            ["EDUCATION"] = "Edukacja",
            ["CAREER"] = "Kariera",
            ["HOUSING"] = "Mieszkanie",
            ["FAMILY"] = "Rodzina",
            ["HEALTH"] = "Zdrowie",
            ["TRANSPORT"] = "Transport",
            ["TRAVEL"] = "Podróże",
            ["SAFETY"] = "Bezpieczeństwo",
            ["DEBT"] = "Długi",
            ["INVESTING"] = "Inwestycje",
            ["LEGAL"] = "Prawne",
            ["LIFESTYLE"] = "Styl życia",
            ["CARE"] = "Opieka",
        };

        var priorities = new Dictionary<string, string>
        {
            ["LOW"] = "Niski",
            ["MEDIUM"] = "Średni",
            ["HIGH"] = "Wysoki",
        };

        return new LifeGoalTemplateMeta(ageGroups, horizons, categories, priorities);
    }

    public async Task<IReadOnlyList<LifeGoalTemplateItem>> ListAsync(
        string? ageGroup,
        string? category,
        CancellationToken cancellationToken = default)
    {
        // The probe uses its own context, so each list call opens two contexts.
        if (!await IsSchemaReadyAsync(cancellationToken))
        {
            return Array.Empty<LifeGoalTemplateItem>();
        }

        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var query = context.LifeGoalsTemplates.AsNoTracking().Where(row => row.EnabledByDefault && !row.IsBlocked);

        // A null, empty or whitespace filter means no filtering on that column.
        if (!string.IsNullOrWhiteSpace(ageGroup))
        {
            query = query.Where(row => row.AgeGroup == ageGroup);
        }

        if (!string.IsNullOrWhiteSpace(category))
        {
            query = query.Where(row => row.Category == category);
        }

        // Rows are ordered by age group, then category, then name.
        var rows = await query
            .OrderBy(row => row.AgeGroup)
            .ThenBy(row => row.Category)
            .ThenBy(row => row.Name)
            .ToListAsync(cancellationToken);

        return rows.Select(MapRow).ToList();
    }

    private static LifeGoalTemplateItem MapRow(LifeGoalsTemplate row)
    {
        // Blank or malformed JSON becomes null instead of failing the whole list.
        var costElement = TryParseJson(row.CostEstimatePln);
        var tags = TryParseJson(row.TriggerTags);

        return new LifeGoalTemplateItem(
            row.Id,
            row.Name,
            row.Description,
            row.AgeGroup,
            row.Horizon,
            row.Category,
            row.PriorityDefault,
            costElement,
            tags,
            row.Repeatable);
    }

    private static JsonElement? TryParseJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            // Clone is required because the document is disposed on return, and an element still
            // tied to it would be unusable.
            return document.RootElement.Clone();
        }
        catch (JsonException)
        {
            // Only JSON parse errors are absorbed; other exceptions propagate.
            return null;
        }
    }
}
