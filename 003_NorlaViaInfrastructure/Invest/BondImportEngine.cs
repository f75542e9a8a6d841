/*
 * Imports a spreadsheet of bond operations into a bond portfolio, and offers two ways to remove
 * that data again. ImportFileAsync checks the portfolio and the file, saves a batch record, reads
 * the first worksheet into string rows and maps the header row to column indexes. It then hands
 * the data rows to ProcessRowsAsync, which turns each row into a BondEvent plus a BondImportRow
 * audit entry. Instruments are matched or created per code and series through a dictionary cache
 * that is loaded once per import. ResetPortfolioAsync wipes a portfolio's events, batches, audit
 * rows and interest caches, while DeleteInstrumentsAsync removes chosen events and then drops
 * instruments that nothing references any more.
 */
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml.Linq;
using ClosedXML.Excel;
using NorlaVia.Application.Invest;
using NorlaVia.Domain.Entities;
using NorlaVia.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace NorlaVia.Infrastructure.Invest;

internal static class BondImportEngine
{
    private const int MaxFileBytes = 6_000_000; // 6 MB

    /// <summary>
    /// Returns the batch id, portfolio, stored file name and row counts. The order matters:
    /// portfolio check, extension, existence, size and hash come first, and then the batch is saved
    /// so it has an Id before any row references it. Every failure after that point marks the batch
    /// FAILED and saves it before throwing.
    /// </summary>
    public static async Task<BondImportResult> ImportFileAsync(
        BranotoDbContext context,
        long accountId,
        int portfolioId,
        string filePath,
        string originalFileName,
        DateTime now,
        CancellationToken cancellationToken)
    {
        await AssertBondPortfolioAsync(context, accountId, portfolioId, cancellationToken);

        // Only the extension of the path on disk is checked, not originalFileName; a path ending
        // in .XLSX also passes because the comparison ignores case.
        if (!filePath.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvestValidationException("file", "Obsługiwany format: .xlsx (eksport BOŚ Historia dyspozycji).");
        }

        var info = new FileInfo(filePath);
        if (!info.Exists)
        {
            throw new InvestValidationException("file", "Nie udało się odczytać pliku.");
        }

        // A file of exactly 6,000,000 bytes is accepted; one byte more is rejected.
        if (info.Length > MaxFileBytes)
        {
            throw new InvestValidationException("file", "Plik za duży (max 6 MB).");
        }

        // File hash
        string fileHash;
        await using (var stream = File.OpenRead(filePath))
        {
            // Lowercase hex of the SHA-256 of the whole file, 64 characters, stored on the batch
            // as SourceHash; nothing in this import compares it against earlier batches.
            var hashBytes = await SHA256.HashDataAsync(stream, cancellationToken);
            fileHash = Convert.ToHexString(hashBytes).ToLowerInvariant();
        }

        // Falls back to the on-disk name only when originalFileName is null; an empty string is
        // kept as it is.
        var filename = Truncate(originalFileName ?? info.Name, 255);

        // batch first, so failures below still register the upload
        var batch = new BondImportBatch
        {
            OrganizationAccountId = accountId,
            PortfolioId = portfolioId,
            SourceFilename = filename,
            SourceHash = fileHash,
            Status = "OK",
            ImportedAt = now
        };
        context.BondImportBatches.Add(batch);
        // Saving here assigns batch.Id, which ProcessRowsAsync and every audit row need.
        await context.SaveChangesAsync(cancellationToken);

        List<List<string>> rows;
        try
        {
            // Any exception from the workbook reader, such as a corrupt file or one that is not a
            // spreadsheet, is recorded on the batch with its message cut to 500 characters, and
            // the caller gets a generic validation error instead.
            rows = ReadXlsxRows(filePath);
        }
        catch (Exception ex)
        {
            batch.Status = "FAILED";
            batch.ErrorMessage = Truncate(ex.Message, 500);
            await context.SaveChangesAsync(cancellationToken);
            throw new InvestValidationException("file", "Nie udało się wczytać pliku XLSX.");
        }

        // Fewer than two rows means at most a header and no data; this includes the empty list
        // returned for a blank worksheet.
        if (rows.Count < 2)
        {
            batch.Status = "FAILED";
            batch.ErrorMessage = "Plik wygląda na pusty.";
            await context.SaveChangesAsync(cancellationToken);
            throw new InvestValidationException("file", "Plik wygląda na pusty / bez danych.");
        }

        // The dictionary indexer throws on a missing key rather than returning null, so MapHeaders
        // must return an entry for every key read here and in ProcessRowsAsync. Only these four
        // columns are required; a null value means the header was not found.
        var columns = BondBosRowParser.MapHeaders(rows[0]);
        if (columns["RODZAJ DYSPOZYCJI"] == null
            || columns["KOD OBLIGACJI"] == null
            || columns["KWOTA OPERACJI"] == null
            || columns["STATUS"] == null)
        {
            batch.Status = "FAILED";
            batch.ErrorMessage = "Nie rozpoznano nagłówków BOŚ.";
            await context.SaveChangesAsync(cancellationToken);
            throw new InvestValidationException("file", "Nie rozpoznano nagłówków. Oczekuję eksportu BOŚ HistoriaDyspozycji.");
        }

        var stats = await ProcessRowsAsync(context, accountId, portfolioId, batch.Id, rows, columns, now, cancellationToken);

        batch.RowsTotal = stats.Total;
        batch.RowsInserted = stats.Inserted;
        batch.RowsSkipped = stats.Skipped;
        batch.RowsCancelled = stats.Cancelled;
        // Reached only when processing completes; Total counts the non-empty data rows.
        batch.Status = "OK";
        await context.SaveChangesAsync(cancellationToken);

        return new BondImportResult(
            batch.Id,
            portfolioId,
            filename,
            stats.Inserted,
            stats.Skipped,
            stats.Cancelled,
            stats.Total);
    }

    /// <summary>
    /// Deletes all of the portfolio's events, import audit rows, import batches and interest caches
    /// in one final SaveChangesAsync, and returns how many events and batches went. Instruments are
    /// left in place.
    /// </summary>
    public static async Task<BondResetResult> ResetPortfolioAsync(
        BranotoDbContext context,
        long accountId,
        int portfolioId,
        CancellationToken cancellationToken)
    {
        await AssertBondPortfolioAsync(context, accountId, portfolioId, cancellationToken);

        var events = await context.BondEvents
            .Where(x => x.OrganizationAccountId == accountId && x.PortfolioId == portfolioId)
            .ToListAsync(cancellationToken);
        context.BondEvents.RemoveRange(events);

        var batches = await context.BondImportBatches
            .Where(x => x.OrganizationAccountId == accountId && x.PortfolioId == portfolioId)
            .ToListAsync(cancellationToken);
        var batchIds = batches.Select(b => b.Id).ToList();

        // With no batches there can be no audit rows for this portfolio, so the query is skipped.
        if (batchIds.Count > 0)
        {
            var rows = await context.BondImportRows
                .Where(x => batchIds.Contains(x.BatchId))
                .ToListAsync(cancellationToken);
            context.BondImportRows.RemoveRange(rows);
        }

        context.BondImportBatches.RemoveRange(batches);

        var caches = await context.BondInterestCaches
            .Where(x => x.OrganizationAccountId == accountId && x.PortfolioId == portfolioId)
            .ToListAsync(cancellationToken);
        context.BondInterestCaches.RemoveRange(caches);

        await context.SaveChangesAsync(cancellationToken);

        return new BondResetResult(events.Count, batches.Count);
    }

    /// <summary>
    /// Returns every used row of the first worksheet as strings. Each row has one entry per column
    /// of the used range, so a column index taken from the header row applies to every row.
    /// row.Cell(i) is 1-based and relative to the used range, while the returned lists are 0-based.
    /// Date cells become yyyy-MM-dd, so the parser sees one format whatever the sheet's display
    /// format.
    /// </summary>
    private static List<List<string>> ReadXlsxRows(string path)
    {
        using var workbook = new XLWorkbook(path);
        var worksheet = workbook.Worksheets.First();
        var used = worksheet.RangeUsed();
        // RangeUsed returns null for a sheet with no content; the caller then sees zero rows and
        // reports an empty file.
        if (used == null)
        {
            return new List<List<string>>();
        }

        var result = new List<List<string>>();
        foreach (var row in used.RowsUsed())
        {
            var cells = new List<string>();
            for (var i = 1; i <= used.ColumnCount(); i++)
            {
                var cell = row.Cell(i);
                if (cell.DataType == XLDataType.DateTime
                    && cell.TryGetValue<DateTime>(out var d))
                {
                    cells.Add(d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                }
                else if (cell.DataType == XLDataType.Number
                    && cell.Style.DateFormat.Format.Contains('d', StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        cells.Add(cell.GetDateTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                    }
                    catch
                    {
                        cells.Add(cell.GetFormattedString());
                    }
                }
                else
                {
                    cells.Add(cell.GetFormattedString());
                }
            }
            result.Add(cells);
        }

        return result;
    }

    /// <summary>
    /// Walks the data rows from index 1, since index 0 is the header. Rows without a date or bond
    /// code, and duplicates, are skipped; every other row adds one BondEvent. Each non-empty row
    /// gets a BondImportRow whatever its outcome. Cancelled counts rows whose status normalises to
    /// CANCELLED; those rows still go through the normal checks and are also counted as inserted or
    /// skipped.
    /// </summary>
    private static async Task<(int Inserted, int Skipped, int Cancelled, int Total)> ProcessRowsAsync(
        BranotoDbContext context,
        long accountId,
        int portfolioId,
        long batchId,
        List<List<string>> rows,
        Dictionary<string, int?> columns,
        DateTime now,
        CancellationToken cancellationToken)
    {
        int? colDate = columns["DATA DYSPOZYCJI"];
        int? colType = columns["RODZAJ DYSPOZYCJI"];
        int? colCode = columns["KOD OBLIGACJI"];
        int? colEntryNo = columns["NR ZAPISU"];
        int? colSeries = columns["SERIA"];
        int? colQty = columns["LICZBA OBLIGACJI"];
        int? colAmount = columns["KWOTA OPERACJI"];
        int? colStatus = columns["STATUS"];
        int? colNote = columns["UWAGI"];

        var inserted = 0;
        var skipped = 0;
        var cancelled = 0;
        var total = 0;

        // Rows without a readable date inherit the last date seen above them. A row dated D
        // followed by an undated row gives both rows date D, while an undated first data row has
        // nothing to inherit and is skipped.
        DateOnly? lastValidDate = null;
        var seenInBatch = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var instrumentCache = await LoadBondInstrumentCacheAsync(context, cancellationToken);

        for (var i = 1; i < rows.Count; i++)
        {
            var row = rows[i];
            if (row.Count == 0)
            {
                continue;
            }

            total++;
            // The reported row number counts the header as row 1, so rows[1] is reported as row 2.
            var rowNo = i + 1;

            // Yields null when the column was not found or when this row is shorter than the
            // index.
            string? Cell(int? idx) => idx.HasValue && idx.Value < row.Count ? row[idx.Value] : null;

            var normalizedDate = BondBosRowParser.NormalizeDate(Cell(colDate));
            if (normalizedDate.HasValue)
            {
                lastValidDate = normalizedDate;
            }
            else
            {
                normalizedDate = lastValidDate;
            }

            var rawType = (Cell(colType) ?? string.Empty).Trim();
            var bondCode = BondBosRowParser.NormalizeBondCode(Cell(colCode));
            var bosEntryNo = (Cell(colEntryNo) ?? string.Empty).Trim();
            var bondSeries = BondBosRowParser.NormalizeBondSeries(Cell(colSeries));
            var qty = BondBosRowParser.NormalizeQty(Cell(colQty));
            var amount = BondBosRowParser.NormalizeAmount(Cell(colAmount));
            var status = BondBosRowParser.NormalizeStatus(Cell(colStatus));
            var note = (Cell(colNote) ?? string.Empty).Trim();
            // The entry number is kept only in the note, as a prefix: entry 123 with note abc
            // becomes "NR ZAPISU: 123 | abc", cut to 255 characters.
            if (bosEntryNo.Length > 0)
            {
                var entryNote = "NR ZAPISU: " + bosEntryNo;
                note = note.Length > 0 ? Truncate(entryNote + " | " + note, 255) : Truncate(entryNote, 255);
            }

            // Snapshot of the normalised values, stored as JSON on the audit row so that skipped
            // rows can be inspected later.
            var raw = new Dictionary<string, object?>
            {
                ["date"] = normalizedDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                ["type"] = rawType,
                ["code"] = bondCode,
                ["series"] = bondSeries,
                ["qty"] = qty,
                ["amount"] = amount,
                ["status"] = status
            };

            // The date is checked before the bond code, so a row lacking both is reported as
            // missing_date.
            if (!normalizedDate.HasValue)
            {
                skipped++;
                AddImportRow(context, batchId, rowNo, "skipped", "missing_date", "Brak daty dyspozycji.", null, raw, now);
                continue;
            }

            if (bondCode.Length == 0)
            {
                skipped++;
                AddImportRow(context, batchId, rowNo, "skipped", "missing_bond_code", "Brak kodu obligacji.", null, raw, now);
                continue;
            }

            if (status == "CANCELLED")
            {
                cancelled++;
            }

            var dateIso = normalizedDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // The hash covers the normalised fields plus the portfolio id, so the same line
            // imported into another portfolio is not a duplicate; an empty entry number is passed
            // as null.
            var rowHash = BondBosRowParser.RowHash(portfolioId, dateIso, rawType, bondCode, bondSeries, qty, amount, status,
                bosEntryNo.Length > 0 ? bosEntryNo : null);

            // The in-batch set is checked first, and the database is queried only for hashes that
            // are new to this file. Events added earlier in this loop may not be saved yet, so the
            // set catches repeats within the file that the query could miss.
            if (!seenInBatch.Add(rowHash)
                || await context.BondEvents.AsNoTracking().AnyAsync(x =>
                    x.OrganizationAccountId == accountId
                    && x.PortfolioId == portfolioId
                    && x.SourceRowHash == rowHash,
                    cancellationToken))
            {
                skipped++;
                AddImportRow(context, batchId, rowNo, "skipped", "duplicate_row_hash",
                    "Pozycja już istnieje w systemie.", rowHash, raw, now);
                continue;
            }

            // This call may run SaveChangesAsync, which also writes any events and audit rows
            // added so far in this loop.
            var instrumentId = await ResolveInstrumentAsync(context, instrumentCache, bondCode, bondSeries, now, cancellationToken);
            if (instrumentId <= 0)
            {
                skipped++;
                // Forgetting the hash lets a later identical row try again, instead of being
                // reported as a duplicate of a row that was never inserted.
                seenInBatch.Remove(rowHash);
                AddImportRow(context, batchId, rowNo, "skipped", "instrument_missing",
                    "Nie udało się utworzyć instrumentu.", null, raw, now);
                continue;
            }

            context.BondEvents.Add(new BondEvent
            {
                OrganizationAccountId = accountId,
                ImportBatchId = batchId,
                PortfolioId = portfolioId,
                InstrumentId = instrumentId,
                EventDate = normalizedDate.Value,
                NormalizedType = BondBosRowParser.NormalizeType(rawType),
                RawType = Truncate(rawType, 120),
                Status = status,
                Qty = qty,
                Amount = amount,
                Currency = "PLN",
                FxRate = 1m,
                SourceRowHash = rowHash,
                Note = note.Length > 0 ? Truncate(note, 255) : null,
                CreatedAt = now,
                UpdatedAt = now
            });

            inserted++;
            AddImportRow(context, batchId, rowNo, "inserted", "ok", null, rowHash, raw, now);
        }

        // Writes the remaining events and audit rows; entities already saved through
        // ResolveInstrumentAsync are not written twice.
        await context.SaveChangesAsync(cancellationToken);

        return (inserted, skipped, cancelled, total);
    }

    /// <summary>
    /// Removes the portfolio's events for the given instruments, or all of its events when
    /// instrumentIds is null or empty. It then clears the interest caches for the affected bond
    /// codes and deletes instruments that are no longer referenced. Returns the affected instrument
    /// count, the instruments deleted and the events removed.
    /// </summary>
    public static async Task<BondInstrumentsDeleteResult> DeleteInstrumentsAsync(
        BranotoDbContext context,
        long accountId,
        int portfolioId,
        IReadOnlyCollection<int> instrumentIds,
        CancellationToken cancellationToken)
    {
        await AssertBondPortfolioAsync(context, accountId, portfolioId, cancellationToken);

        var query = context.BondEvents.Where(x => x.OrganizationAccountId == accountId && x.PortfolioId == portfolioId);
        if (instrumentIds is { Count: > 0 })
        {
            query = query.Where(x => instrumentIds.Contains(x.InstrumentId));
        }

        var events = await query.ToListAsync(cancellationToken);
        if (events.Count == 0)
        {
            return new BondInstrumentsDeleteResult(0, 0, 0);
        }

        var affectedInstrumentIds = events.Select(e => e.InstrumentId).Distinct().ToList();
        // Bond codes are read before the events are removed; instruments with no code clear no
        // cache.
        var bondCodes = await context.InvestInstruments
            .AsNoTracking()
            .Where(x => affectedInstrumentIds.Contains(x.Id) && x.BondCode != null && x.BondCode != "")
            .Select(x => x.BondCode!)
            .Distinct()
            .ToListAsync(cancellationToken);

        context.BondEvents.RemoveRange(events);

        if (bondCodes.Count > 0)
        {
            var caches = await context.BondInterestCaches
                .Where(x => x.OrganizationAccountId == accountId
                    && x.PortfolioId == portfolioId
                    && bondCodes.Contains(x.BondCode))
                .ToListAsync(cancellationToken);
            context.BondInterestCaches.RemoveRange(caches);
        }

        // The removals must be saved before the reference checks below, otherwise AnyAsync would
        // still find these events in the database.
        await context.SaveChangesAsync(cancellationToken);

        var instrumentsDeleted = 0;
        foreach (var instrumentId in affectedInstrumentIds)
        {
            // These checks are not filtered by account or portfolio, so an instrument still used
            // by any other portfolio or account is kept.
            var usedElsewhere = await context.BondEvents.AnyAsync(x => x.InstrumentId == instrumentId, cancellationToken)
                || await context.InvestTransactions.AnyAsync(x => x.InstrumentId == instrumentId, cancellationToken)
                || await context.InvestDividends.AnyAsync(x => x.InstrumentId == instrumentId, cancellationToken);
            if (usedElsewhere)
            {
                continue;
            }

            var instrument = await context.InvestInstruments.FirstOrDefaultAsync(x => x.Id == instrumentId, cancellationToken);
            if (instrument != null)
            {
                context.InvestInstruments.Remove(instrument);
                instrumentsDeleted++;
            }
        }

        if (instrumentsDeleted > 0)
        {
            await context.SaveChangesAsync(cancellationToken);
        }

        return new BondInstrumentsDeleteResult(affectedInstrumentIds.Count, instrumentsDeleted, events.Count);
    }

    /// <summary>
    /// Loads every bond instrument that has a code, across all accounts, keyed by code and
    /// normalised series. Ordering by Id means that when two instruments share a key, TryAdd keeps
    /// the one with the lowest Id.
    /// </summary>
    private static async Task<Dictionary<string, InvestInstrument>> LoadBondInstrumentCacheAsync(
        BranotoDbContext context,
        CancellationToken cancellationToken)
    {
        var instruments = await context.InvestInstruments
            .Where(x => x.AssetClass == "BOND" && x.BondCode != null)
            .OrderBy(x => x.Id)
            .ToListAsync(cancellationToken);

        var cache = new Dictionary<string, InvestInstrument>(StringComparer.OrdinalIgnoreCase);
        foreach (var entity in instruments)
        {
            var code = entity.BondCode!;
            var series = BondBosRowParser.NormalizeBondSeries(entity.BondSeries);
            var key = InstrumentKey(code, series);
            cache.TryAdd(key, entity);
        }

        return cache;
    }

    /// <summary>
    /// The code is trimmed and upper-cased, and the series is used as given: " ab1 " with series
    /// "X" gives "AB1|X".
    /// </summary>
    private static string InstrumentKey(string code, string series) => code.Trim().ToUpperInvariant() + "|" + series;

    /// <summary>
    /// Returns the id of the cached instrument for the code and series, or creates and saves a new
    /// one on a miss. The cache compares keys ignoring case, so a hit can differ from the incoming
    /// code in letter case or surrounding spaces; the stored code and series are then overwritten
    /// with the incoming values and saved at once.
    /// </summary>
    private static async Task<int> ResolveInstrumentAsync(
        BranotoDbContext context,
        Dictionary<string, InvestInstrument> cache,
        string code,
        string series,
        DateTime now,
        CancellationToken cancellationToken)
    {
        var key = InstrumentKey(code, series);

        if (cache.TryGetValue(key, out var match))
        {
            var updated = false;
            if (!string.Equals(match.BondCode, code, StringComparison.Ordinal))
            {
                match.BondCode = code;
                updated = true;
            }
            if (!string.Equals(match.BondSeries, series, StringComparison.Ordinal))
            {
                match.BondSeries = series;
                updated = true;
            }
            if (updated)
            {
                match.UpdatedAt = now;
                await context.SaveChangesAsync(cancellationToken);
            }
            return match.Id;
        }

        var entity = new InvestInstrument
        {
            Market = "OTHER",
            AssetClass = "BOND",
            Symbol = Truncate(code + "-" + series, 20),
            BondCode = code,
            BondSeries = series,
            Issuer = "Skarb Państwa",
            Name = $"Obligacje {code} (seria {series})",
            Currency = "PLN",
            Active = true,
            CreatedAt = now,
            UpdatedAt = now
        };
        context.InvestInstruments.Add(entity);
        // Saving assigns the Id that the new event needs; the entity is then cached so later rows
        // with the same key reuse it.
        await context.SaveChangesAsync(cancellationToken);
        cache[key] = entity;
        return entity.Id;
    }

    /// <summary>
    /// Only adds the audit row to the context; it is written by the next SaveChangesAsync. Text
    /// fields are cut to their column lengths, and the raw JSON to 200,000 characters.
    /// </summary>
    private static void AddImportRow(
        BranotoDbContext context,
        long batchId,
        int rowNo,
        string status,
        string reason,
        string? details,
        string? rowHash,
        Dictionary<string, object?> raw,
        DateTime now)
    {
        var rawJson = JsonSerializer.Serialize(raw);
        if (rawJson.Length > 200_000)
        {
            rawJson = rawJson[..200_000];
        }

        context.BondImportRows.Add(new BondImportRow
        {
            BatchId = batchId,
            RowNo = rowNo,
            Status = status,
            Reason = Truncate(reason, 64),
            Details = details == null ? null : Truncate(details, 500),
            SourceRowHash = rowHash == null ? null : Truncate(rowHash, 64),
            RawJson = rawJson,
            CreatedAt = now
        });
    }

    /// <summary>
    /// Throws a validation error on portfolio_id unless the portfolio exists, belongs to the
    /// account and is a bond portfolio. A portfolio of another account is reported the same way as
    /// a missing one.
    /// </summary>
    private static async Task AssertBondPortfolioAsync(
        BranotoDbContext context,
        long accountId,
        int portfolioId,
        CancellationToken cancellationToken)
    {
        var portfolio = await context.InvestPortfolios
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == portfolioId && x.OrganizationAccountId == accountId, cancellationToken);
        if (portfolio == null || !InvestAccountTypes.IsBondPortfolio(portfolio.AccountType))
        {
            throw new InvestValidationException("portfolio_id", "Wymagany portfel typu OBLIGACJE.");
        }
    }

    /// <summary>
    /// Cuts a string to at most max characters, so Truncate("abcdef", 4) gives "abcd"; value must
    /// not be null.
    /// </summary>
    private static string Truncate(string value, int max) => value.Length <= max ? value : value[..max];
}
