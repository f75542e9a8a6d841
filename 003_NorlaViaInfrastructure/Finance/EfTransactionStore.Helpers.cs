/*
 * Provides the private helpers behind the transaction store: existence checks for linked records,
 * a category-kind check, list-filter normalization and querying, a session guard, copying a
 * validated draft onto an entity, and mapping rows to list items. Each Assert helper opens its own
 * short-lived context from the factory and reads the organization account from _accountScope,
 * which EnsureSession can fill from _accountContext when it is empty. NormalizeFilters settles
 * which date mode applies, and ApplyScopeFilters turns the result into Where clauses. MapItem
 * resolves display names from dictionaries the caller has already loaded, so it makes no database
 * calls.
 */
using NorlaVia.Application.Finance;
using NorlaVia.Application.Security;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Finance;

public sealed partial class EfTransactionStore : ITransactionStore
{
    // Walidacje FK: pomijają innych klientów, nawet gdy żądane ID istnieje.
    private async Task AssertPortfolioAsync(int portfolioId, CancellationToken cancellationToken)
    {
        // The context is created and disposed inside this method, so the check shares no change
        // tracking with whatever context the caller uses.
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        // A missing account is reported as InvalidOperationException rather than as a field
        // validation error.
        var accountId = _accountScope.CurrentAccountId
            ?? throw new InvalidOperationException("Brak wybranego konta organizacyjnego.");
        // Matching on both id and account means a portfolio owned by another account fails exactly
        // like a nonexistent id. AnyAsync returns only a bool and loads no row.
        var exists = await context.InvestPortfolios
            .AnyAsync(portfolio => portfolio.Id == portfolioId && portfolio.OrganizationAccountId == accountId, cancellationToken);
        if (!exists)
        {
            // The error is keyed to the field "to_portfolio_id", not "portfolio_id".
            throw new TransactionValidationException("to_portfolio_id", "Nie znaleziono portfela.");
        }
    }

    private async Task AssertProjectAsync(long projectId, CancellationToken cancellationToken)
    {
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var accountId = _accountScope.CurrentAccountId
            ?? throw new InvalidOperationException("Brak wybranego konta organizacyjnego.");
        // Unlike the portfolio check, this query is wrapped so that any failure other than the
        // not-found case becomes a project_id validation error. That includes an
        // OperationCanceledException raised through the token.
        try
        {
            var exists = await context.Projects
                .AnyAsync(project => project.Id == projectId && project.OrganizationAccountId == accountId, cancellationToken);
            if (!exists)
            {
                throw new TransactionValidationException("project_id", "Nie znaleziono projektu.");
            }
        }
        catch (TransactionValidationException)
        {
            // Rethrowing here keeps the not-found message; otherwise the bare catch below would
            // replace it with the module-unavailable message.
            throw;
        }
        catch
        {
            // Tabela może jeszcze nie istnieć w fazie wdrożenia.
            throw new TransactionValidationException("project_id", "Moduł projektów jest niedostępny.");
        }
    }

    private async Task AssertAssetAsync(long assetId, CancellationToken cancellationToken)
    {
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var accountId = _accountScope.CurrentAccountId
            ?? throw new InvalidOperationException("Brak wybranego konta organizacyjnego.");
        // Same pattern as the project check: a not-found result keeps its own message, and any
        // other exception from the query becomes an asset_id validation error.
        try
        {
            var exists = await context.Assets
                .AnyAsync(asset => asset.Id == assetId && asset.OrganizationAccountId == accountId, cancellationToken);
            if (!exists)
            {
                throw new TransactionValidationException("asset_id", "Nie znaleziono składnika majątku.");
            }
        }
        catch (TransactionValidationException)
        {
            throw;
        }
        catch
        {
            // Moduł majątku może być niedostępny (brak tabeli).
            throw new TransactionValidationException("asset_id", "Moduł majątku jest niedostępny.");
        }
    }

    private async Task AssertInsuranceAsync(long insuranceId, CancellationToken cancellationToken)
    {
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var accountId = _accountScope.CurrentAccountId
            ?? throw new InvalidOperationException("Brak wybranego konta organizacyjnego.");
        // Same pattern again, reporting under the insurance_id key.
        try
        {
            var exists = await context.Insurances
                .AnyAsync(item => item.Id == insuranceId && item.OrganizationAccountId == accountId, cancellationToken);
            if (!exists)
            {
                throw new TransactionValidationException("insurance_id", "Nie znaleziono ubezpieczenia.");
            }
        }
        catch (TransactionValidationException)
        {
            throw;
        }
        catch
        {
            // Moduł ubezpieczeń może być niedostępny (brak tabeli).
            throw new TransactionValidationException("insurance_id", "Moduł ubezpieczeń jest niedostępny.");
        }
    }

    /// <summary>
    /// Public entry that passes its arguments unchanged to
    /// AssertTransferWithinContributionLimitAsync. The account id is taken as a parameter here
    /// instead of being read from _accountScope.
    /// </summary>
    public Task AssertContributionLimitAsync(
        long organizationAccountId,
        int destinationPortfolioId,
        DateOnly transactionDate,
        decimal amount,
        decimal? destinationAmount,
        long? excludeTransactionId,
        CancellationToken cancellationToken = default)
        => AssertTransferWithinContributionLimitAsync(
            organizationAccountId,
            destinationPortfolioId,
            transactionDate,
            amount,
            destinationAmount,
            excludeTransactionId,
            cancellationToken);

    /// <summary>
    /// Checks that the category exists and that its Kind equals the transaction type.
    /// </summary>
    private async Task AssertCategoryKindAsync(int categoryId, string type, CancellationToken cancellationToken)
    {
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        // The projection returns null both when no row has this id and when the row's Kind is
        // null, so both cases give "not found".
        var kind = await context.FinancialCategories
            .Where(category => category.Id == categoryId)
            .Select(category => category.Kind)
            .FirstOrDefaultAsync(cancellationToken);
        if (kind is null)
        {
            throw new TransactionValidationException("category_id", "Nie znaleziono kategorii.");
        }

        // The comparison ignores case, so a Kind of "abc" matches a type of "ABC".
        if (!string.Equals(kind, type, StringComparison.OrdinalIgnoreCase))
        {
            throw new TransactionValidationException("category_id", "Kategoria nie pasuje do typu transakcji.");
        }
    }

    private static IQueryable<FinancialTransaction> ApplyScopeFilters(
        IQueryable<FinancialTransaction> query,
        TransactionListFilters filters)
    {
        // An explicit date range takes precedence, and Year/Month are then ignored.
        if (filters.DateFrom.HasValue || filters.DateTo.HasValue)
        {
            if (filters.DateFrom.HasValue && filters.DateTo.HasValue)
            {
                // Reversed bounds are swapped. From the 10th and To the 1st gives the 1st through
                // the 10th, with both ends inclusive.
                var from = filters.DateFrom.Value <= filters.DateTo.Value
                    ? filters.DateFrom.Value
                    : filters.DateTo.Value;
                var to = filters.DateFrom.Value <= filters.DateTo.Value
                    ? filters.DateTo.Value
                    : filters.DateFrom.Value;
                query = query.Where(txn => txn.TransactionDate >= from && txn.TransactionDate <= to);
            }
            else if (filters.DateFrom.HasValue)
            {
                var from = filters.DateFrom.Value;
                query = query.Where(txn => txn.TransactionDate >= from);
            }
            else
            {
                var to = filters.DateTo!.Value;
                query = query.Where(txn => txn.TransactionDate <= to);
            }
        }
        else if (filters.Year.HasValue && filters.Month.HasValue)
        {
            // The month window is half-open. For Month 12 it runs from December 1st up to, but not
            // including, January 1st of the following year. A month outside 1–12 makes the
            // DateOnly constructor throw.
            var from = new DateOnly(filters.Year.Value, filters.Month.Value, 1);
            var to = from.AddMonths(1);
            query = query.Where(txn => txn.TransactionDate >= from && txn.TransactionDate < to);
        }

        // A transaction matches if the account is on either side of it, as source or as transfer
        // destination.
        if (filters.FinancialAccountId is { } accountId)
        {
            query = query.Where(txn =>
                txn.FinancialAccountId == accountId
                || txn.DestinationFinancialAccountId == accountId);
        }

        if (!string.IsNullOrWhiteSpace(filters.Type))
        {
            // The filter value is trimmed and uppercased, so only stored types in uppercase form
            // will match.
            var type = filters.Type.Trim().ToUpperInvariant();
            query = query.Where(txn => txn.Type == type);
        }

        if (filters.CategoryId is { } categoryId)
        {
            query = query.Where(txn => txn.CategoryId == categoryId);
        }

        if (filters.ProjectId is { } projectId)
        {
            query = query.Where(txn => txn.ProjectId == projectId);
        }

        if (filters.GoalId is { } goalId)
        {
            // Without a scope, the goal filter matches the GoalId under any GoalScope.
            if (!string.IsNullOrWhiteSpace(filters.GoalScope))
            {
                var scope = filters.GoalScope.Trim().ToUpperInvariant();
                query = query.Where(txn => txn.GoalId == goalId && txn.GoalScope == scope);
            }
            else
            {
                query = query.Where(txn => txn.GoalId == goalId);
            }
        }

        return query;
    }

    private TransactionListFilters NormalizeFilters(TransactionListFilters filters)
    {
        // Explicit dates clear Year and Month, so the returned filters carry a single date mode.
        if (filters.DateFrom.HasValue || filters.DateTo.HasValue)
        {
            return filters with { Year = null, Month = null };
        }

        if (filters.Year.HasValue && filters.Month.HasValue)
        {
            return filters;
        }

        // Any missing Year or Month is filled from the local time of _timeProvider. With no date
        // filters at all, this defaults the list to the current month. With only Year set, the
        // current month of that year is used.
        var now = _timeProvider.GetLocalNow();
        return filters with
        {
            Year = filters.Year ?? now.Year,
            Month = filters.Month ?? now.Month
        };
    }

    private AuthenticatedUser EnsureSession()
    {
        if (_userSession.CurrentUser is null)
        {
            throw new InvalidOperationException("Wymagane zalogowanie.");
        }

        // When the scope is empty, it is set from the account context as a side effect, so later
        // reads of _accountScope.CurrentAccountId succeed.
        if (_accountScope.CurrentAccountId is null)
        {
            if (_accountContext.Current is not null)
            {
                _accountScope.SetCurrent(_accountContext.Current.AccountId);
            }
            else
            {
                throw new InvalidOperationException("Brak wybranego konta organizacyjnego.");
            }
        }

        return _userSession.CurrentUser;
    }

    /// <summary>
    /// Every listed field is overwritten, including with nulls, so a null in the draft clears the
    /// entity's value. Id and any fields not listed are left as they are.
    /// </summary>
    private static void ApplyPayload(FinancialTransaction entity, TransactionValidatedDraft payload)
    {
        entity.Type = payload.Type;
        entity.Amount = payload.Amount;
        entity.Currency = payload.Currency;
        entity.TransactionDate = payload.TransactionDate;
        entity.FinancialAccountId = payload.FinancialAccountId;
        entity.DestinationFinancialAccountId = payload.DestinationFinancialAccountId;
        entity.DestinationPortfolioId = payload.DestinationPortfolioId;
        entity.CategoryId = payload.CategoryId;
        entity.ProjectId = payload.ProjectId;
        entity.GoalScope = payload.GoalScope;
        entity.GoalId = payload.GoalId;
        entity.AssetId = payload.AssetId;
        entity.InsuranceId = payload.InsuranceId;
        entity.Payee = payload.Payee;
        entity.Description = payload.Description;
        entity.Tags = payload.Tags;
        entity.FxRate = payload.FxRate;
        entity.DestinationAmount = payload.DestinationAmount;
        entity.DestinationCurrency = payload.DestinationCurrency;
    }

    private static TransactionListItem MapItem(
        FinancialTransaction row,
        Dictionary<long, string> accounts,
        Dictionary<int, string> portfolios,
        Dictionary<int, string> categories,
        Dictionary<long, string> projects,
        Dictionary<string, string> goals,
        Dictionary<long, string> assets,
        Dictionary<long, string> insurances)
    {
        // A missing source account, destination or category gives a null name. Project, goal,
        // asset and insurance instead fall back to a "#id" label.
        var sourceName = row.FinancialAccountId is { } sourceId && accounts.TryGetValue(sourceId, out var src)
            ? src
            : null;

        // A destination account id takes priority. If it is set but absent from the dictionary,
        // the name is null even when a portfolio id is present.
        var destinationName = row.DestinationFinancialAccountId is { } destinationId
            ? accounts.TryGetValue(destinationId, out var dst) ? dst : null
            : row.DestinationPortfolioId is { } portfolioId && portfolios.TryGetValue(portfolioId, out var portfolio)
                ? portfolio
                : null;

        var categoryName = row.CategoryId is { } categoryId && categories.TryGetValue(categoryId, out var category)
            ? category
            : null;

        var projectName = row.ProjectId is { } projectId
            ? projects.TryGetValue(projectId, out var project)
                ? project
                : $"Projekt #{projectId}"
            : null;

        string? goalName = null;
        if (row.GoalId is { } goalId)
        {
            // Goals are looked up by the key "SCOPE:id" first, then by ":id" for unscoped entries.
            // For example, a scope of " x " with id 5 tries "X:5", then ":5", and otherwise yields
            // "Cel #5".
            var goalScope = (row.GoalScope ?? string.Empty).Trim().ToUpperInvariant();
            if (!string.IsNullOrEmpty(goalScope) && goals.TryGetValue($"{goalScope}:{goalId}", out var scopedGoal))
            {
                goalName = scopedGoal;
            }
            else if (goals.TryGetValue($":{goalId}", out var unscopedGoal))
            {
                goalName = unscopedGoal;
            }
            else
            {
                goalName = $"Cel #{goalId}";
            }
        }

        var assetName = row.AssetId is { } assetId
            ? assets.TryGetValue(assetId, out var asset) ? asset : $"Składnik #{assetId}"
            : null;

        var insuranceName = row.InsuranceId is { } insuranceId
            ? insurances.TryGetValue(insuranceId, out var insurance) ? insurance : $"Ubezpieczenie #{insuranceId}"
            : null;

        return new TransactionListItem(
            row.Id,
            row.TransactionDate,
            row.Type,
            row.Amount,
            row.Currency,
            row.Payee,
            row.Description,
            sourceName,
            destinationName,
            categoryName,
            row.CategoryId,
            row.FinancialAccountId,
            row.DestinationFinancialAccountId,
            row.DestinationPortfolioId,
            projectName,
            goalName,
            row.ProjectId,
            string.IsNullOrWhiteSpace(row.GoalScope) ? null : row.GoalScope.Trim().ToUpperInvariant(),
            row.GoalId,
            row.AssetId,
            assetName,
            row.InsuranceId,
            insuranceName,
            row.FxRate,
            row.DestinationAmount,
            row.DestinationCurrency);
    }

    private static string NormalizeCurrencyCode(string? currency)
    {
        // A blank or null code defaults to "PLN". Otherwise it is trimmed and uppercased, so " eur
        // " becomes "EUR".
        return string.IsNullOrWhiteSpace(currency) ? "PLN" : currency.Trim().ToUpperInvariant();
    }

    private static string? TrimToNull(string? value)
    {
        // Null, empty and whitespace-only input all return null, and any other input is returned
        // trimmed.
        var trimmed = value?.Trim();
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }
}
