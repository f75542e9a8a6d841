using NorlaVia.Infrastructure.Finance;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Home;

internal static partial class NetWorthHistoryBuilder
{
    /// <summary>
    /// Majątek fizyczny na koniec każdego miesiąca, jak NetValue w rejestrze majątku: aktywne składniki
    /// poza gotówką, kupione do dnia <c>asOf</c> (bez daty zakupu — zawsze), wartość szacunkowa pomniejszona
    /// o kapitał powiązanego kredytu pozostały na ten dzień (kwota udzielona − spłacony kapitał), nie mniej niż 0.
    /// </summary>
    private static async Task<AssetNetSplit> LoadAssetsNetByMonthAsync(
        BranotoDbContext context,
        List<DateOnly> asOfDates,
        CancellationToken cancellationToken)
    {
        var realEstate = new decimal[asOfDates.Count];
        var other = new decimal[asOfDates.Count];

        var assets = await context.Assets.AsNoTracking()
            .Where(asset => asset.IsActive && asset.AssetType != "CASH")
            .Select(asset => new AssetMonthSnapshot(asset.AssetType, asset.EstimatedValue ?? 0m, asset.PurchaseDate, asset.LoanId))
            .ToListAsync(cancellationToken);
        if (assets.Count == 0)
        {
            return new AssetNetSplit(realEstate, other);
        }

        var loanIds = assets.Where(asset => asset.LoanId is not null).Select(asset => asset.LoanId!.Value).Distinct().ToList();
        var granted = await context.Loans.AsNoTracking()
            .Where(loan => loanIds.Contains(loan.Id))
            .ToDictionaryAsync(loan => loan.Id, loan => loan.AmountGranted, cancellationToken);
        var repayments = (await LoanAmortizationEngine.PrincipalRepayments(context)
                .Where(txn => loanIds.Contains(txn.LoanId!.Value))
                .Select(txn => new { LoanId = (long)txn.LoanId!.Value, txn.TransactionDate, txn.Amount })
                .ToListAsync(cancellationToken))
            .GroupBy(txn => txn.LoanId)
            .ToDictionary(group => group.Key, group => group.ToList());

        for (var i = 0; i < asOfDates.Count; i++)
        {
            var asOf = asOfDates[i];
            foreach (var asset in assets)
            {
                if (asset.PurchaseDate is { } purchased && purchased > asOf)
                {
                    continue;
                }

                var net = asset.EstimatedValue;
                if (asset.LoanId is { } loanId && granted.TryGetValue(loanId, out var amount))
                {
                    var paid = repayments.TryGetValue(loanId, out var rows)
                        ? rows.Where(row => row.TransactionDate <= asOf).Sum(row => row.Amount)
                        : 0m;
                    net = Math.Max(0m, net - Math.Max(0m, amount - paid));
                }

                if (string.Equals(asset.AssetType, "REAL_ESTATE", StringComparison.OrdinalIgnoreCase))
                {
                    realEstate[i] += net;
                }
                else
                {
                    other[i] += net;
                }
            }

            realEstate[i] = Round2(realEstate[i]);
            other[i] = Round2(other[i]);
        }

        return new AssetNetSplit(realEstate, other);
    }
}
