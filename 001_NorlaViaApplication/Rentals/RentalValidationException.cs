/*
 * Reports a rental validation failure, keeping the name of the failing field with the message.
 */
namespace NorlaVia.Application.Rentals;

public sealed class RentalValidationException : Exception
{
    public RentalValidationException(string field, string message) : base(message)
    {
        Field = field;
    }

    public string Field { get; }
}
