/*
 * Runs a simulated (paper) trading portfolio for the single active experiment. It values the
 * portfolio into snapshots and turns buy and sell orders into recorded fills. Public calls first
 * pass the license gate and then open their own database context. They resolve the active
 * experiment and portfolio, then mark open positions to the latest daily close to get NAV and
 * drawdown. An order is checked against cash and the experiment's drawdown, position and sector
 * limits. The fill, cash change, position change and ledger entries are written in one
 * transaction. Only after that commit is the stored NAV peak raised.
 */
using System.Globalization;
using NorlaVia.Application.Alpha;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Alpha;

internal sealed class AlphaPaperPortfolioService : IAlphaPaperPortfolioService
{
    private readonly IAlphaLicenseGate _licenseGate;
    /// <summary>
    /// Each public method creates and disposes its own context from this factory, so no tracked
    /// entities outlive a call.
    /// </summary>
    private readonly IDbContextFactory<AlphaDbContext> _dbContextFactory;

    public const double DefaultFeeRate = 0.003; // 30 bps

    /// <summary>
    /// Feed name under which each portfolio's peak NAV is kept in the ingest watermark table, keyed
    /// by the portfolio id as an invariant string.
    /// </summary>
    public const string PeakWatermarkFeed = "paper_hwm";

    // RYZYKO: ułamek Kelly — ½ Kelly na start, nigdy pełny.
    public const double KellyFraction = 0.5;

    public AlphaPaperPortfolioService(
        IAlphaLicenseGate licenseGate,
        IDbContextFactory<AlphaDbContext> dbContextFactory)
    {
        _licenseGate = licenseGate;
        _dbContextFactory = dbContextFactory;
    }

    /// <summary>
    /// Read-only valuation: throws InvalidOperationException through RequireActiveAsync when there
    /// is no active experiment or portfolio.
    /// </summary>
    public async Task<AlphaPaperSnapshot> GetActiveSnapshotAsync(CancellationToken cancellationToken = default)
    {
        await _licenseGate.EnsureUnlockedAsync(cancellationToken);
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var (portfolio, experiment) = await RequireActiveAsync(context, cancellationToken);
        return await BuildSnapshotAsync(context, portfolio, experiment, cancellationToken);
    }

    /// <summary>
    /// Rejections come back as a result with Accepted false rather than as exceptions. A missing
    /// active experiment or portfolio still throws.
    /// </summary>
    public async Task<AlphaPaperOrderResult> PlaceOrderAsync(
        AlphaPaperOrderRequest request,
        CancellationToken cancellationToken = default)
    {
        await _licenseGate.EnsureUnlockedAsync(cancellationToken);

        // Cheap input checks run before any database work; zero or negative quantity or price is
        // rejected.
        if (request.Qty <= 0 || request.Price <= 0)
        {
            return Reject("Ilość i cena muszą być > 0.");
        }

        // Side is matched case-insensitively, so "buy" passes here and is upper-cased below for
        // the later comparisons and the stored fill.
        if (!string.Equals(request.Side, "BUY", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(request.Side, "SELL", StringComparison.OrdinalIgnoreCase))
        {
            return Reject("Strona zlecenia musi być BUY lub SELL.");
        }

        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        var (portfolio, experiment) = await RequireActiveAsync(context, cancellationToken);
        var company = await context.Companies.FirstOrDefaultAsync(x => x.Id == request.CompanyId, cancellationToken);
        if (company is null)
        {
            return Reject($"Brak spółki o id={request.CompanyId}.");
        }

        var side = request.Side.Trim().ToUpperInvariant();
        var qty = request.Qty;

        // Marks are loaded once and handed to BuildSnapshotAsync so it does not query the bars
        // again.
        var marks = await LoadMarksAsync(context, cancellationToken);
        var snapshot = await BuildSnapshotAsync(context, portfolio, experiment, cancellationToken, marks);

        // Kelly: NAV już po marku — obliczenie przed BUY (wejście = aktualny stan).
        var navBefore = snapshot.Nav;
        // A non-positive NAV blocks both sides, including sells.
        if (navBefore <= 0)
        {
            return Reject("NAV <= 0 — brak handlu.");
        }

        // Kelly sizing only ever lowers a BUY quantity; SELL always uses the requested quantity.
        if (side == "BUY" && request.UseFractionalKelly)
        {
            qty = ApplyFractionalKelly(qty, request.Price, navBefore, request.KellyEdge, request.KellyConfidence);
            if (qty <= 0)
            {
                return Reject("Fractional Kelly dał ilość <= 0.");
            }
        }

        // Both amounts use the final quantity, after any Kelly cap. Example: 100 at 50 gives
        // notional 5000.00 and fee 15.00.
        var fee = RoundMoney(qty * request.Price * DefaultFeeRate);
        var notional = RoundMoney(qty * request.Price);

        if (side == "BUY")
        {
            var buyReject = ValidateBuy(portfolio, experiment, company, qty, request.Price, fee, snapshot);
            if (buyReject is not null)
            {
                return Reject(buyReject);
            }
        }
        else
        {
            var position = await context.PaperPositions.FirstOrDefaultAsync(
                x => x.PortfolioId == portfolio.Id && x.CompanyId == company.Id && x.Status == "OPEN",
                cancellationToken);
            // The 1e-9 tolerance lets a sell of the whole position pass despite floating-point
            // noise in the stored quantity.
            if (position is null || position.Qty + 1e-9 < qty)
            {
                return Reject("SELL przekracza otwartą pozycję (za duża ilość).");
            }
        }

        var now = DateTime.UtcNow;
        var fill = new AlphaPaperFill
        {
            PortfolioId = portfolio.Id,
            CompanyId = company.Id,
            Side = side,
            Qty = qty,
            Price = request.Price,
            Fee = fee,
            FilledAt = now,
            SignalSnapshotJson = string.IsNullOrWhiteSpace(request.SignalSnapshotJson) ? "{}" : request.SignalSnapshotJson,
            Note = request.Note
        };

        // The fill, cash, position and ledger changes commit together or not at all.
        await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken);
        context.PaperFills.Add(fill);
        // The fill is saved first so that its Id is set before the ledger entries reference it as
        // RefFillId.
        await context.SaveChangesAsync(cancellationToken);

        if (side == "BUY")
        {
            // Cash falls by notional plus fee; with the example above it drops by 5015.00.
            portfolio.Cash = RoundMoney(portfolio.Cash - notional - fee);
            await UpsertBuyPositionAsync(context, portfolio.Id, company.Id, qty, request.Price, now, cancellationToken);
            context.PaperCashLedger.Add(Ledger(portfolio.Id, now, "TRADE_SETTLE", -notional, fill.Id, "BUY notional"));
            context.PaperCashLedger.Add(Ledger(portfolio.Id, now, "FEE", -fee, fill.Id, "BUY fee"));
        }
        else
        {
            // Cash rises by notional minus fee; selling 100 at 50 adds 4985.00.
            portfolio.Cash = RoundMoney(portfolio.Cash + notional - fee);
            await ReduceSellPositionAsync(context, portfolio.Id, company.Id, qty, cancellationToken);
            context.PaperCashLedger.Add(Ledger(portfolio.Id, now, "TRADE_SETTLE", notional, fill.Id, "SELL notional"));
            context.PaperCashLedger.Add(Ledger(portfolio.Id, now, "FEE", -fee, fill.Id, "SELL fee"));
        }

        portfolio.UpdatedAt = now;
        await context.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);

        // Peak/drawdown po NAV po transakcji.
        var afterSnapshot = await BuildSnapshotAsync(context, portfolio, experiment, cancellationToken);
        // The peak is updated from the post-trade NAV outside the committed transaction.
        // UpsertPeakAsync only ever raises it.
        await UpsertPeakAsync(context, portfolio.Id, afterSnapshot.Nav, cancellationToken);
        await context.SaveChangesAsync(cancellationToken);

        // CashAfter and NavAfter come from a fresh snapshot that re-marks every position, not from
        // the order price.
        return new AlphaPaperOrderResult(
            Accepted: true,
            RejectReason: null,
            FillId: fill.Id,
            ExecutedQty: qty,
            Fee: fee,
            CashAfter: afterSnapshot.Cash,
            NavAfter: afterSnapshot.Nav);
    }

    /// <summary>
    /// Returns null for a blank ticker or when no company matches. The lookup is limited to
    /// exchange "GPW_MAIN" and uses the trimmed, upper-cased ticker.
    /// </summary>
    public async Task<long?> FindCompanyIdByTickerAsync(string ticker, CancellationToken cancellationToken = default)
    {
        await _licenseGate.EnsureUnlockedAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(ticker))
        {
            return null;
        }

        var key = ticker.Trim().ToUpperInvariant();
        await using var context = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        return await context.Companies.AsNoTracking()
            .Where(x => x.Ticker == key && x.Exchange == "GPW_MAIN")
            .Select(x => (long?)x.Id)
            .FirstOrDefaultAsync(cancellationToken);
    }

    /// <summary>
    /// Returns null when the buy is allowed, otherwise the first failing reason. The checks run in
    /// order: cash, drawdown, single-position weight, then sector weight.
    /// </summary>
    private static string? ValidateBuy(
        AlphaPaperPortfolio portfolio,
        AlphaExperiment experiment,
        AlphaCompany company,
        double qty,
        double price,
        double fee,
        AlphaPaperSnapshot snapshot)
    {
        // Despite the name, this value includes the fee, so cash must cover the total outlay. A
        // 1e-6 tolerance absorbs rounding.
        var notional = RoundMoney(qty * price + fee);
        if (notional > portfolio.Cash + 1e-6)
        {
            return "Brak gotówki na BUY (wartość + prowizja).";
        }

        // Drawdown comes from the pre-trade snapshot, so once the limit is exceeded every BUY is
        // blocked until NAV recovers.
        if (snapshot.Drawdown > experiment.MaxAcceptableDrawdown + 1e-9)
        {
            return "BUY zablokowany: drawdown powyżej limitu MaxAcceptableDrawdown.";
        }

        var companyRow = snapshot.Positions.FirstOrDefault(x => x.CompanyId == company.Id);
        // The company's new value uses the order price, while the other positions keep their
        // marks. Example: cash 10000, positions 90000 with this company at 20000 and 200 shares,
        // buy 50 at 100 with fee 15. NewCompanyValue is 25000. NewNav is 10000 − 5015 + (90000 −
        // 20000 + 25000) = 99985. The weight is about 0.25.
        var newCompanyValue = ((companyRow?.Qty ?? 0) + qty) * price;
        var newNav = snapshot.Cash - notional + (snapshot.PositionsValue - (companyRow?.MarketValue ?? 0) + newCompanyValue);
        if (newNav <= 0)
        {
            return "NAV po BUY byłby niepoprawny.";
        }

        var wouldBeWeight = newCompanyValue / newNav;
        if (wouldBeWeight > experiment.MaxPositionSize + 1e-9)
        {
            return $"Odrzut: udział pozycji {wouldBeWeight:0.###} > MaxPositionSize {experiment.MaxPositionSize:0.###}.";
        }

        // A blank sector is treated as "UNKNOWN". Positions with a null sector are counted in that
        // same bucket.
        var sector = string.IsNullOrWhiteSpace(company.Sector) ? "UNKNOWN" : company.Sector!;
        // This company's current row is left out because newCompanyValue already holds its full
        // post-trade value.
        var sectorValue = snapshot.Positions
                .Where(x => string.Equals(x.Sector ?? "UNKNOWN", sector, StringComparison.OrdinalIgnoreCase)
                            && x.CompanyId != company.Id)
                .Sum(x => x.MarketValue)
            + newCompanyValue;
        var sectorWeight = sectorValue / newNav;
        if (sectorWeight > experiment.MaxSectorExposure + 1e-9)
        {
            return $"Odrzut: ekspozycja sektora {sector} {sectorWeight:0.###} > MaxSectorExposure {experiment.MaxSectorExposure:0.###}.";
        }

        return null;
    }

    /// <summary>
    /// Caps the requested quantity at the share count worth f of NAV. Example: with no edge or
    /// confidence given, f = 0.05 × 0.5 × 0.5 = 0.0125. At NAV 100000 and price 50 the cap is 25
    /// shares.
    /// </summary>
    private static double ApplyFractionalKelly(
        double requestedQty,
        double price,
        double nav,
        double? edge,
        double? confidence)
    {
        var e = edge ?? 0.05;
        var c = confidence ?? 0.5;
        // The clamp keeps f within 0 to 1, so a negative edge gives a cap of 0 and the order is
        // rejected by the caller.
        var f = Math.Clamp(e * c * KellyFraction, 0, 1);
        // ½ Kelly na NAV dane jako górny sufit ilości paper BUY.
        var maxByKelly = nav * f / price;
        return Math.Min(requestedQty, maxByKelly);
    }

    /// <summary>
    /// Values the portfolio from open positions plus cash. Marks are loaded unless the caller
    /// supplies them.
    /// </summary>
    private static async Task<AlphaPaperSnapshot> BuildSnapshotAsync(
        AlphaDbContext context,
        AlphaPaperPortfolio portfolio,
        AlphaExperiment experiment,
        CancellationToken cancellationToken,
        Dictionary<long, double>? marks = null)
    {
        marks ??= await LoadMarksAsync(context, cancellationToken);

        var opens = await context.PaperPositions.AsNoTracking()
            .Where(x => x.PortfolioId == portfolio.Id && x.Status == "OPEN")
            .ToListAsync(cancellationToken);

        var companyIds = opens.Select(x => x.CompanyId).Distinct().ToList();
        var companies = await context.Companies.AsNoTracking()
            .Where(x => companyIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, cancellationToken);

        var rows = new List<AlphaPaperPositionRow>();
        double positionsValue = 0;
        foreach (var p in opens)
        {
            // A position whose company row is missing is skipped and does not count toward NAV.
            if (!companies.TryGetValue(p.CompanyId, out var c))
            {
                continue;
            }

            // Without any daily bar for the company, the position is valued at its average cost.
            var mark = marks.TryGetValue(p.CompanyId, out var m) ? m : p.AvgPrice;
            var mv = p.Qty * mark;
            positionsValue += mv;
            rows.Add(new AlphaPaperPositionRow(
                CompanyId: c.Id,
                Ticker: c.Ticker,
                Name: c.Name,
                Sector: c.Sector,
                Qty: p.Qty,
                AvgPrice: p.AvgPrice,
                MarkPrice: mark,
                MarketValue: mv,
                Weight: 0));
        }

        // NAV is rounded to cents. Cash in the snapshot is the stored value, while PositionsValue
        // is rounded separately.
        var nav = RoundMoney(portfolio.Cash + positionsValue);
        // Peak is at least the current NAV, so drawdown is never negative. Example: peak 100000
        // and NAV 90000 give drawdown 0.1.
        var peak = await GetPeakAsync(context, portfolio.Id, experiment.InitialCapital, nav, cancellationToken);
        // Drawdown względem HWM z watermarku (max z historii i bieżącego NAV).
        var drawdown = peak <= 0 ? 0 : Math.Max(0, (peak - nav) / peak);

        // Weights can only be computed once NAV is known. They are 0 when NAV is not positive, and
        // rows are sorted largest market value first.
        var weightedRows = rows
            .Select(r => r with { Weight = nav <= 0 ? 0 : r.MarketValue / nav })
            .OrderByDescending(r => r.MarketValue)
            .ToList();

        var notes = $"Portfel paper: NAV={nav.ToString("N2", CultureInfo.InvariantCulture)}, gotówka={portfolio.Cash.ToString("N2", CultureInfo.InvariantCulture)}.";

        return new AlphaPaperSnapshot(
            PortfolioId: portfolio.Id,
            ExperimentId: experiment.Id,
            PortfolioName: portfolio.Name,
            Cash: portfolio.Cash,
            PositionsValue: RoundMoney(positionsValue),
            Nav: nav,
            InitialCapital: experiment.InitialCapital,
            MaxPositionSize: experiment.MaxPositionSize,
            MaxSectorExposure: experiment.MaxSectorExposure,
            MaxAcceptableDrawdown: experiment.MaxAcceptableDrawdown,
            PeakNav: peak,
            Drawdown: drawdown,
            Positions: weightedRows,
            Message: notes);
    }

    /// <summary>
    /// Throws InvalidOperationException when no experiment is active or it has no portfolio with
    /// status "ACTIVE". If several match, the first row returned is used.
    /// </summary>
    private static async Task<(AlphaPaperPortfolio portfolio, AlphaExperiment experiment)> RequireActiveAsync(
        AlphaDbContext context,
        CancellationToken cancellationToken)
    {
        var experiment = await context.Experiments.FirstOrDefaultAsync(x => x.IsActive, cancellationToken)
                         ?? throw new InvalidOperationException("Brak aktywnego alpha_experiments.");

        var portfolio = await context.PaperPortfolios.FirstOrDefaultAsync(
                            x => x.ExperimentId == experiment.Id && x.Status == "ACTIVE",
                            cancellationToken)
                        ?? throw new InvalidOperationException("Brak aktywnego alpha_paper_portfolios.");

        return (portfolio, experiment);
    }

    // Ostatnie close 1d per company — prosty mark-to-market bez effective-time gate
    // (paper ma być czytelny przy każdym odczycie snapshotu).
    private static async Task<Dictionary<long, double>> LoadMarksAsync(AlphaDbContext context, CancellationToken cancellationToken)
    {
        // Groups daily bars by company and takes the newest bar's adjusted close, falling back to
        // the raw close. Every company with bars gets a mark, not only the held ones.
        var rows = await context.OhlcvBars.AsNoTracking()
            .Where(x => x.Interval == "1d")
            .GroupBy(x => x.CompanyId)
            .Select(g => new
            {
                CompanyId = g.Key,
                Close =
                    g.OrderByDescending(x => x.BarDate)
                        .Select(x => x.AdjClose ?? x.Close)
                        .FirstOrDefault()
            })
            .ToListAsync(cancellationToken);

        // Grouping by CompanyId guarantees unique keys for the dictionary.
        return rows.ToDictionary(x => x.CompanyId, x => x.Close);
    }

    /// <summary>
    /// Opens a new OPEN position or adds to the existing one, keeping a quantity-weighted average
    /// cost.
    /// </summary>
    private static async Task UpsertBuyPositionAsync(
        AlphaDbContext context,
        long portfolioId,
        long companyId,
        double qty,
        double price,
        DateTime now,
        CancellationToken cancellationToken)
    {
        var existing = await context.PaperPositions.FirstOrDefaultAsync(
            x => x.PortfolioId == portfolioId && x.CompanyId == companyId && x.Status == "OPEN",
            cancellationToken);

        if (existing is null)
        {
            context.PaperPositions.Add(new AlphaPaperPosition
            {
                PortfolioId = portfolioId,
                CompanyId = companyId,
                Qty = qty,
                AvgPrice = price,
                OpenedAt = now,
                Status = "OPEN"
            });
            return;
        }

        var newQty = existing.Qty + qty;
        // Example: 10 held at 100 plus 10 bought at 120 gives 20 at 110.
        existing.AvgPrice = ((existing.AvgPrice * existing.Qty) + (price * qty)) / newQty;
        existing.Qty = newQty;
    }

    private static async Task ReduceSellPositionAsync(
        AlphaDbContext context,
        long portfolioId,
        long companyId,
        double qty,
        CancellationToken cancellationToken)
    {
        var existing = await context.PaperPositions.FirstOrDefaultAsync(
            x => x.PortfolioId == portfolioId && x.CompanyId == companyId && x.Status == "OPEN",
            cancellationToken)
            ?? throw new InvalidOperationException("Brak OPEN position do SELL.");

        // The remaining quantity is rounded to two decimals. Anything at or below 1e-9 closes the
        // position, so a later buy opens a fresh row.
        existing.Qty = RoundMoney(existing.Qty - qty);
        if (existing.Qty <= 1e-9)
        {
            existing.Qty = 0;
            existing.Status = "CLOSED";
        }
    }

    /// <summary>
    /// Reads the stored peak without tracking. Initial capital is used when none is stored or it
    /// does not parse, and the higher of that and current NAV is returned.
    /// </summary>
    private static async Task<double> GetPeakAsync(
        AlphaDbContext context,
        long portfolioId,
        double initialCapital,
        double currentNav,
        CancellationToken cancellationToken)
    {
        var key = portfolioId.ToString(CultureInfo.InvariantCulture);
        var wm = await context.IngestWatermarks.AsNoTracking()
            .FirstOrDefaultAsync(x => x.FeedName == PeakWatermarkFeed && x.ScopeKey == key, cancellationToken);

        var peak = initialCapital;
        if (wm is not null && double.TryParse(wm.Watermark, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
        {
            peak = parsed;
        }

        return Math.Max(peak, currentNav);
    }

    private static async Task UpsertPeakAsync(
        AlphaDbContext context,
        long portfolioId,
        double nav,
        CancellationToken cancellationToken)
    {
        var key = portfolioId.ToString(CultureInfo.InvariantCulture);
        var existing = await context.IngestWatermarks.FirstOrDefaultAsync(
            x => x.FeedName == PeakWatermarkFeed && x.ScopeKey == key,
            cancellationToken);

        // "G17" writes enough digits for the double to parse back to the same value in
        // GetPeakAsync.
        var newWm = nav.ToString("G17", CultureInfo.InvariantCulture);
        var now = DateTime.UtcNow;
        if (existing is null)
        {
            context.IngestWatermarks.Add(new AlphaIngestWatermark
            {
                FeedName = PeakWatermarkFeed,
                ScopeKey = key,
                Watermark = newWm,
                UpdatedAt = now
            });
            return;
        }

        // A new NAV at or below the stored peak leaves the row unchanged. An unparseable stored
        // value is overwritten.
        if (double.TryParse(existing.Watermark, NumberStyles.Float, CultureInfo.InvariantCulture, out var prev) && nav <= prev)
        {
            return;
        }

        existing.Watermark = newWm;
        existing.UpdatedAt = now;
    }

    private static AlphaPaperCashLedgerEntry Ledger(
        long portfolioId,
        DateTime now,
        string type,
        double amount,
        long fillId,
        string note)
    {
        // EntryDate is the date part of the UTC time. Amounts are signed, negative for cash
        // leaving the portfolio, and rounded to cents.
        return new AlphaPaperCashLedgerEntry
        {
            PortfolioId = portfolioId,
            EntryDate = DateOnly.FromDateTime(now),
            EntryType = type,
            Amount = RoundMoney(amount),
            RefFillId = fillId,
            Note = note
        };
    }

    /// <summary>
    /// Money fields are 0 and FillId and ExecutedQty are null on every rejection.
    /// </summary>
    private static AlphaPaperOrderResult Reject(string reason)
    {
        return new AlphaPaperOrderResult(
            Accepted: false,
            RejectReason: reason,
            FillId: null,
            ExecutedQty: null,
            Fee: 0,
            CashAfter: 0,
            NavAfter: 0);
    }

    private static double RoundMoney(double value)
    {
        // Rounds to cents with halves away from zero, so 0.125 becomes 0.13 and −0.125 becomes
        // −0.13.
        return Math.Round(value, 2, MidpointRounding.AwayFromZero);
    }
}
