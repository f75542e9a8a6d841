/*
 * Signals a loan input error and carries the name of the field it concerns alongside the message.
 */
namespace NorlaVia.Application.Finance;

public sealed class LoanValidationException : Exception
{
    public LoanValidationException(string field, string message)
        : base(message)
    {
        Field = field;
    }

    public string Field { get; }
}
