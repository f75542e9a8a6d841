/*
 * Wraps finance records into read-only display rows whose properties are already formatted
 * strings, so views can bind text directly. Dates always use the invariant yyyy-MM-dd form.
 * Amounts use N2, with history rows taking the caller's culture and simulator and schedule rows
 * fixed to pl-PL. Each row is filled once at construction and never changes.
 */
using System.Globalization;
using NorlaVia.Application.Finance;
using NorlaVia.Desktop.Ui;

namespace NorlaVia.Desktop.ViewModels;

public sealed class LoanPaymentHistoryRow
{
	private LoanPaymentHistoryRow(string date, string type, string component, string category, string account, string description, string amountText)
	{
		Date = date;
		Type = type;
		Component = component;
		Category = category;
		Account = account;
		Description = description;
		AmountText = amountText;
	}

	public string Date { get; }
	public string Type { get; }
	public string Component { get; }
	public string Category { get; }
	public string Account { get; }
	public string Description { get; }
	public string AmountText { get; }

	public static LoanPaymentHistoryRow From(LoanPaymentItem item, CultureInfo culture)
	{
		// Description wins when it has non-blank text. Otherwise Payee is used, and only a null
		// Payee becomes "—", so an empty Payee stays empty.
		var description = !string.IsNullOrWhiteSpace(item.Description) ? item.Description : item.Payee ?? "—";
		// Blank optional fields show "—". The amount is shown as an outflow by prefixing "-", so
		// 1234.5 in pl-PL gives "-1 234,50".
		return new LoanPaymentHistoryRow(
			item.TransactionDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
			string.IsNullOrWhiteSpace(item.PaymentType) ? "—" : item.PaymentType!,
			string.IsNullOrWhiteSpace(item.Component) ? "—" : item.Component!,
			string.IsNullOrWhiteSpace(item.CategoryName) ? "—" : item.CategoryName!,
			string.IsNullOrWhiteSpace(item.AccountName) ? "—" : item.AccountName!,
			description,
			"-" + item.Amount.ToString("N2", culture));
	}
}

/// <summary>Pozycja nadpłaty w symulatorze kredytu.</summary>
public sealed class LoanSimOverpaymentRow
{
	public LoanSimOverpaymentRow(DateOnly date, decimal amount, string mode)
	{
		Date = date;
		Amount = amount;
		Mode = mode;
		DateText = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
		// The text is pinned to pl-PL whatever the UI culture, while the raw Date and Amount stay
		// available alongside it.
		AmountText = amount.ToString("N2", CultureInfo.GetCultureInfo("pl-PL"));
		// The raw Mode code is kept next to its label from FinanceLabels.
		ModeLabel = FinanceLabels.LoanOverpaymentMode(mode);
	}

	public DateOnly Date { get; }
	public decimal Amount { get; }
	public string Mode { get; }
	public string DateText { get; }
	public string AmountText { get; }
	public string ModeLabel { get; }
}

public sealed class LoanScheduleRowItem
{
	public LoanScheduleRowItem(LoanScheduleRow row)
	{
		// One culture lookup serves every amount column. Rate is also rendered as N2 with no
		// percent sign.
		var pl = CultureInfo.GetCultureInfo("pl-PL");
		N = row.N.ToString(CultureInfo.InvariantCulture);
		DueDate = row.DueDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
		Installment = row.Installment.ToString("N2", pl);
		Interest = row.Interest.ToString("N2", pl);
		Principal = row.Principal.ToString("N2", pl);
		Overpayment = row.Overpayment.ToString("N2", pl);
		Opening = row.Opening.ToString("N2", pl);
		Closing = row.Closing.ToString("N2", pl);
		Rate = row.Rate.ToString("N2", pl);
	}

	public string N { get; }
	public string DueDate { get; }
	public string Installment { get; }
	public string Interest { get; }
	public string Principal { get; }
	public string Overpayment { get; }
	public string Opening { get; }
	public string Closing { get; }
	public string Rate { get; }
}
