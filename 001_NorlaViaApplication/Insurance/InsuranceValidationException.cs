namespace NorlaVia.Application.Insurance;

/// <summary>
/// Błąd walidacji formularza ubezpieczeń.
/// </summary>
public sealed class InsuranceValidationException : Exception
{
    /// <summary>
    /// Tworzy błąd wskazujący pole formularza.
    /// </summary>
    public InsuranceValidationException(string field, string message)
        : base(message)
    {
        // The message goes to Exception.Message, while the field name is stored exactly as given,
        // unchecked.
        Field = field;
    }

    /// <summary>
    /// Nazwa formularzowa pola powiązanego z błędem.
    /// </summary>
    public string Field { get; }
}
