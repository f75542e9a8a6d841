namespace NorlaVia.Application.Finance;

/// <summary>Wyjątek walidacji importu bankowego — niesie nazwę pola, którego dotyczy błąd.</summary>
public sealed class BankImportException : Exception
{
    /// <summary>
    /// Message becomes Exception.Message; the offending field name is kept in Field.
    /// </summary>
    public BankImportException(string field, string message) : base(message) => Field = field;

    public string Field { get; }
}
