/*
 * Validation error that carries the name of the offending field alongside its message.
 */
namespace NorlaVia.Application.Invest;

public sealed class InvestValidationException : Exception
{
    public string Field { get; }

    public InvestValidationException(string field, string message) : base(message)
    {
        Field = field;
    }
}
