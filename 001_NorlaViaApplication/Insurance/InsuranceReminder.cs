namespace NorlaVia.Application.Insurance;

/// <summary>
/// Przypomnienie o zbliżającym się końcu polisy.
/// </summary>
public sealed record InsuranceExpiryReminder(
    long InsuranceId,
    string Name,
    string PolicyNumber,
    DateOnly EndDate,
    int DaysBefore,
    int DaysRemaining,
    string Message);
