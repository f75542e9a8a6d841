/*
 * Customer email, pending-notification flag and the list of past acceptances.
 */
using System.Text.Json;

namespace NorlaVia.Application.Security;

public sealed record EulaAcceptanceState(
    string CustomerEmail,
    bool PendingNotification,
    IReadOnlyList<EulaAcceptanceRecord> Acceptances)
{
    /// <summary>
    /// Newest AcceptedAt wins, ties keep list order, and the result is null when the list is empty.
    /// </summary>
    public EulaAcceptanceRecord? Latest => Acceptances.Count == 0
        ? null
        : Acceptances.OrderByDescending(item => item.AcceptedAt).First();
}
