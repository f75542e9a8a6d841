/*
 * Tests the bank statement import end to end. A generated .xlsx statement is previewed against an
 * existing transaction, the unmatched rows are committed with category assignments, and a second
 * preview then finds nothing new. Other tests show that a transfer row needs a destination and
 * that an unknown sheet layout is refused. A theory calls the row parser directly on another
 * column layout with several date and amount formats.
 */
using ClosedXML.Excel;
using NorlaVia.Application.Finance;
using NorlaVia.Infrastructure.Finance;
using NorlaVia.Tests.Support;

namespace NorlaVia.Tests.Finance;

public sealed class BankImportTests
{
    [Fact]
    public async Task A_statement_is_previewed_against_existing_transactions_then_the_new_rows_are_imported()
    {
        await using var app = await TestApp.CreateAsync();
        await app.SignInAsync();
        var bank = await app.AccountAsync("Millennium", 1000m);
        var food = await app.CategoryAsync(CategoryKinds.Expense, "Jedzenie");
        var salary = await app.CategoryAsync(CategoryKinds.Income, "Pensja");
        // Same date and amount as the first statement row, but with different payee text; this is
        // the transaction the preview should match.
        var existing = await app.TransactionAsync("EXPENSE", 125.40m, new(2026, 11, 3), bank, food, payee: "Biedronka");
        var file = MillenniumStatement(app.DataDirectory,
            (new(2026, 11, 3), "TRANSAKCJA KARTĄ", "BIEDRONKA 1234", "Zakupy", -125.40m, null),
            (new(2026, 11, 5), "PRZELEW PRZYCHODZĄCY", "Pracodawca SA", "Wynagrodzenie 11/2026", null, 5000m),
            (new(2026, 11, 6), "BLIK", "Sklep internetowy", "Zamówienie 123", -89.99m, null));
        var import = app.Get<IBankImportService>();

        var preview = await import.PreviewAsync(bank, file);
        // Only rows not matched to an existing transaction are selected by default.
        var fresh = preview.Rows.Where(row => row.SelectedByDefault).ToList();
        // The commit takes the preview, the chosen row keys and one assignment per key. Income
        // rows go to the salary category and expenses to food.
        var result = await import.CommitAsync(
            preview,
            fresh.Select(row => row.RowKey).ToList(),
            fresh.Select(row => new BankImportAssignment(row.RowKey, row.Type == "INCOME" ? salary : food)).ToList());
        var again = await import.PreviewAsync(bank, file);

        Assert.Equal((3, 2, 1), (preview.Stats.Total, preview.Stats.NewCount, preview.Stats.LikelyExisting));
        // The first row is matched to the existing transaction with high confidence even though
        // its payee text differs.
        Assert.Equal(("likely_existing", existing.Id, "high"), (preview.Rows[0].MatchStatus, preview.Rows[0].MatchedTransactionId, preview.Rows[0].MatchConfidence));
        // A debit becomes EXPENSE and a credit INCOME, both as positive amounts. The bank's own
        // kind text is kept as BankType.
        Assert.Equal([("INCOME", 5000m, "PRZELEW PRZYCHODZĄCY"), ("EXPENSE", 89.99m, "BLIK")], fresh.Select(row => (row.Type, row.Amount, row.BankType)));
        Assert.Equal((2, 0), (result.Imported, result.Skipped));
        Assert.Equal(0, again.Stats.NewCount);
        // The balance is 1,000 opening − 125.40 already booked + 5,000 − 89.99 from the import,
        // which is 5,784.61.
        Assert.Equal(5000m + 1000m - 125.40m - 89.99m, await app.Get<IAccountBalanceService>().GetBalanceAsync(bank));
    }

    [Fact]
    public async Task A_transfer_row_needs_a_destination_and_an_unknown_layout_is_refused()
    {
        await using var app = await TestApp.CreateAsync();
        await app.SignInAsync();
        var bank = await app.AccountAsync("Millennium", 1000m);
        var file = MillenniumStatement(app.DataDirectory, (new(2026, 11, 6), "PRZELEW", "Ja", "Na oszczędności", -300m, null));
        var import = app.Get<IBankImportService>();
        var preview = await import.PreviewAsync(bank, file);
        var key = preview.Rows[0].RowKey;
        var other = Path.Combine(app.DataDirectory, "inny.xlsx");
        // The workbook holds only a "Data" header and one value, so it matches no known layout.
        using (var workbook = new XLWorkbook())
        {
            workbook.AddWorksheet("Arkusz").Cell(1, 1).Value = "Data";
            workbook.Worksheet(1).Cell(2, 1).Value = "2026-11-06";
            workbook.SaveAs(other);
        }

        // The assignment is marked as a transfer with no category and no destination. The
        // exception names the destination field under that row key.
        var transfer = await Assert.ThrowsAsync<BankImportException>(
            () => import.CommitAsync(preview, [key], [new BankImportAssignment(key, null, IsTransfer: true)]));
        var layout = await Assert.ThrowsAsync<BankImportException>(() => import.PreviewAsync(bank, other));

        Assert.Equal($"assignments.{key}.destination", transfer.Field);
        Assert.StartsWith("Nie rozpoznano formatu wyciągu.", layout.Message);
    }

    /// <summary>
    /// ISO dates, dotted dates and the Excel serial 46330 all parse to the same day. Amounts may
    /// use a space or a dot as thousands separator and a comma as decimal mark. A summary line in
    /// the date column, or a zero amount, yields no row.
    /// </summary>
    [Theory]
    [InlineData("2026-11-04", "-1 234,56", "EXPENSE", "1234.56")]
    [InlineData("04.11.2026", "+250.00", "INCOME", "250")]
    [InlineData("46330", "1.234,50", "INCOME", "1234.5")]
    [InlineData("Suma obrotów", "-10", null, null)]
    [InlineData("2026-11-04", "0,00", null, null)]
    public void Pko_rows_give_the_type_and_the_absolute_amount(string date, string amount, string? type, string? expected)
    {
        string?[] header = ["Data operacji", "Data waluty", "Typ transakcji", "Kwota", "Waluta", "Saldo po transakcji", "Opis transakcji"];
        // The padded description with doubled spaces is expected trimmed and collapsed to single
        // spaces.
        string?[] row = [date, date, "Płatność kartą", amount, "PLN", null, "  Zakup   w sklepie "];
        // The title row is skipped, so the header is found at index 1.
        var headerIndex = BankStatementRowParser.FindHeaderRow([["Wyciąg z rachunku"], header, row]);

        var parsed = BankStatementRowParser.ParseRow(row, BankStatementRowParser.MapHeaders(header), 3);

        Assert.Equal(1, headerIndex);
        Assert.Equal(type, parsed?.Type);
        Assert.Equal(expected is null ? null : decimal.Parse(expected, System.Globalization.CultureInfo.InvariantCulture), parsed?.Amount);
        // Date, description and bank type are checked only for the rows that parse.
        if (parsed is not null)
        {
            Assert.Equal((new DateOnly(2026, 11, 4), "Zakup w sklepie", "Płatność kartą"), (parsed.TransactionDate, parsed.Description, parsed.BankType));
        }
    }

    /// <summary>Wyciąg w układzie Millennium (.xlsx z wierszem tytułowym, daty jako daty Excela).</summary>
    private static string MillenniumStatement(string directory, params (DateOnly Date, string Kind, string Payee, string Description, decimal? Debit, decimal? Credit)[] rows)
    {
        var path = Path.Combine(directory, $"wyciag-{Guid.NewGuid():N}.xlsx");
        using var workbook = new XLWorkbook();
        var sheet = workbook.AddWorksheet("Historia");
        sheet.Cell(1, 1).Value = "Historia transakcji";
        string[] header = ["Numer rachunku/karty", "Data transakcji", "Data rozliczenia", "Rodzaj transakcji", "Na konto/Z konta", "Odbiorca/Zleceniodawca", "Opis", "Obciążenia", "Uznania", "Saldo", "Waluta"];
        for (var column = 0; column < header.Length; column++)
        {
            sheet.Cell(3, column + 1).Value = header[column];
        }

        for (var index = 0; index < rows.Length; index++)
        {
            var (date, kind, payee, description, debit, credit) = rows[index];
            var line = sheet.Row(index + 4);
            // The date is written as a DateTime, so the cell holds a real Excel date rather than
            // text.
            line.Cell(2).Value = date.ToDateTime(TimeOnly.MinValue);
            line.Cell(4).Value = kind;
            line.Cell(6).Value = payee;
            line.Cell(7).Value = description;
            // The debit and credit cells are written only when set, so each row fills just one of
            // them.
            if (debit is { } d)
            {
                line.Cell(8).Value = d;
            }

            if (credit is { } c)
            {
                line.Cell(9).Value = c;
            }

            line.Cell(11).Value = "PLN";
        }

        workbook.SaveAs(path);
        return path;
    }
}
