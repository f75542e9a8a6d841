/*
 * Update run outcomes: success, dry run, or failure after rollback or needing manual action.
 */
namespace NorlaVia.Application.Updates;

public enum UpdateExecutionStatus
{
    Success,
    SuccessWithWarnings,
    DryRunSuccess,
    FailedRollbackCompleted,
    FailedManualActionRequired
}
