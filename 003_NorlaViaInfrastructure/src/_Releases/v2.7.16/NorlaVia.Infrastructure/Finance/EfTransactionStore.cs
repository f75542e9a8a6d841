using NorlaVia.Application.Finance;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Finance;

public sealed partial class EfTransactionStore : ITransactionStore
{
    public async Task<TransactionListResult> ListAsync(TransactionListFilters filters, CancellationToken cancellationToken)
    {
        EnsureSession();

        await using var context = await cez.CreateDbContextAsync(cancellationToken);
        var normalizedFilters = NormalizeFilters(filters);

        IQueryable<FinancialTransaction> query = context.FinancialTransactions.AsNoTracking();
        query = ApplyScopeFilters(query, normalizedFilters);

        var accounts = await context.FinancialAccounts.AsNoTracking()
            .Select(account => new { account.Id, account.Name })
            .ToDictionaryAsync(account => (long)account.Id, account => account.Name, cancellationToken);
        var portfolios = await LoadPortfolioNamesAsync(context, cancellationToken);
        var categories = await context.FinancialCategories.AsNoTracking()
            .Select(category => new { category.Id, category.Name })
            .ToDictionaryAsync(category => category.Id, category => category.Name, cancellationToken);

        IReadOnlyDictionary<long, string> projects;
        IReadOnlyDictionary<string, string> goals;
        IReadOnlyDictionary<long, string> assets;
        IReadOnlyDictionary<long, string> insurances;
        List<FinancialTransaction> pageRows;

        IReadOnlyList<FinancialTransaction> filteredRows;

        if (normalizedFilters.PotentialDuplicates)
        {
            var rowsToDedupe = await query.ToListAsync(cancellationToken);
            var duplicateIds = await FindPotentialDuplicateIdsAsync(context, rowsToDedupe, cancellationToken);

            List<FinancialTransaction> deduped = rowsToDedupe
                .Where(row => row.Status == TransactionRecordStatus.Archived
                              && row.MasterTransactionId is not null
                              && duplicateIds.Contains(row.Id))
                .OrderBy(row => row.MasterTransactionId)
                .ThenBy(row => row.Amount)
                .ThenByDescending(row => row.TransactionDate)
                .ThenByDescending(row => row.Id)
                .ToList();

            filteredRows = deduped;
            pageRows = normalizedFilters.PerPage <= 0 ? deduped : [];
        }
        else
        {
            var filtered = await query
                .OrderByDescending(row => row.TransactionDate)
                .ThenByDescending(row => row.Id)
                .ToListAsync(cancellationToken);
            filteredRows = filtered;

            pageRows = normalizedFilters.PerPage <= 0 ? filtered : [];
        }

        var currencyTotals = filteredRows
            .Where(row => row.Status != TransactionRecordStatus.Archived)
            .GroupBy(row => row.Currency, StringComparer.Ordinal)
            .OrderBy(group => group.Key, StringComparer.Ordinal)
            .Select(group => new TransactionCurrencyTotals(
                group.Key,
                group.Where(row => row.Status != TransactionRecordStatus.Ignored).Sum(row => row.Amount),
                group.Where(row => row.Status == TransactionRecordStatus.Confirmed).Sum(row => row.Amount),
                group.Where(row => row.Status == TransactionRecordStatus.Registered).Sum(row => row.Amount),
                group.Where(row => row.Status == TransactionRecordStatus.ToConfirm).Sum(row => row.Amount),
                group.Where(row => row.Status == TransactionRecordStatus.Ignored).Sum(row => row.Amount)))
            .ToList();

        var visibleTotal = filteredRows.Count;
        int page;
        int perPage;

        if (normalizedFilters.PerPage <= 0)
        {
            page = 1;
            perPage = visibleTotal;
        }
        else
        {
            perPage = Math.Clamp(normalizedFilters.PerPage, 10, 500);
            page = Math.Max(1, normalizedFilters.Page);
            pageRows = filteredRows
                .Skip((page - 1) * perPage)
                .Take(perPage)
                .ToList();
        }

        (projects, goals, assets, insurances) = await LoadLinkNamesAsync(context, pageRows, cancellationToken);

        var items = pageRows.Select(row => new TransactionListItem(
            row,
            FormatRelatedTransactionAccountName(accounts, portfolios, row.RelatedTransactionAccountId, row.Country, row.Status),
            FormatRelatedTransactionAccountName(accounts, portfolios, row.MasterTransactionAccountId, row.Country, row.Status),
            FormatRelatedPortfolioName(portfolios, row.RelatedPortfolioId),
            row.ProjectId is null ? null : projects.GetValueOrDefault(row.ProjectId.Value),
            row.SavingsGoalKey is null ? null : goals.GetValueOrDefault(row.SavingsGoalKey),
            row.AssetAccountId is null ? null : assets.GetValueOrDefault(row.AssetAccountId.Value),
            row.InsuranceAccountId is null ? null : insurances.GetValueOrDefault(row.InsuranceAccountId.Value),
            row.CategoryId is null ? null : categories.GetValueOrDefault(row.CategoryId.Value)))
            .ToList();

        return new TransactionListResult(items, new TransactionListSummary(visibleTotal, currencyTotals), page, perPage, visibleTotal);
    }

    private static async Task<(
        Dictionary<long, string> Projects,
        Dictionary<string, string> Goals,
        Dictionary<long, string> Assets,
        Dictionary<long, string> Insurances)> LoadLinkNamesAsync(
        BranotoDbContext context,
        IReadOnlyList<FinancialTransaction> rows,
        CancellationToken cancellationToken)
    {
        var projectIds = rows
            .Where(row => row.ProjectId is not null)
            .Select(row => row.ProjectId!.Value)
            .Distinct()
            .ToList();
        var projects = projectIds.Count == 0
            ? new Dictionary<long, string>()
            : await context.ProjectExpenses.AsNoTracking()
                .Where(project => projectIds.Contains(project.Id))
                .Select(project => new { project.Id, project.Name })
                .ToDictionaryAsync(project => project.Id, project => project.Name, cancellationToken);

        var goalKeys = rows
            .Where(row => row.SavingsGoalKey is not null)
            .Select(row => row.SavingsGoalKey!)
            .Distinct()
            .ToList();
        var goals = goalKeys.Count == 0
            ? new Dictionary<string, string>()
            : await context.SavingsGoals.AsNoTracking()
                .Where(goal => goalKeys.Contains(goal.SystemKey) && goal.IsActive)
                .Select(goal => new { goal.SystemKey, goal.Name })
                .ToDictionaryAsync(goal => goal.SystemKey, goal => goal.Name, cancellationToken);

        var assetIds = rows
            .Where(row => row.AssetAccountId is not null)
            .Select(row => row.AssetAccountId!.Value)
            .Distinct()
            .ToList();
        var assets = assetIds.Count == 0
            ? new Dictionary<long, string>()
            : await context.AssetAccounts.AsNoTracking()
                .Where(asset => assetIds.Contains(asset.Id))
                .Select(asset => new { asset.Id, asset.Name })
                .ToDictionaryAsync(asset => asset.Id, asset => asset.Name, cancellationToken);

        var insuranceIds = rows
            .Where(row => row.InsuranceAccountId is not null)
            .Select(row => row.InsuranceAccountId!.Value)
            .Distinct()
            .ToList();
        var insurances = insuranceIds.Count == 0
            ? new Dictionary<long, string>()
            : await context.InsuranceAccounts.AsNoTracking()
                .Where(insurance => insuranceIds.Contains(insurance.Id))
                .Select(insurance => new { insurance.Id, insurance.Name })
                .ToDictionaryAsync(insurance => insurance.Id, insurance => insurance.Name, cancellationToken);

        return (projects, goals, assets, insurances);
    }
}
