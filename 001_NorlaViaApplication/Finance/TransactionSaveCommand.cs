/*
 * Bundles a validated draft with optional existing id, user, account and UTC time.
 */
namespace NorlaVia.Application.Finance;

public sealed record TransactionSaveCommand(
    TransactionValidatedDraft Draft,
    long? ExistingId,
    int UserId,
    long OrganizationAccountId,
    DateTime NowUtc);
