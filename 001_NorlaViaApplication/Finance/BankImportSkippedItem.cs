namespace NorlaVia.Application.Finance;

/// <summary>Pozycja odrzucona podczas importu wraz z powodem odrzucenia.</summary>
public sealed record BankImportSkippedItem(
    int RowNo,
    DateOnly TransactionDate,
    decimal Amount,
    string Currency,
    string Payee,
    string Description,
    string Reason);
