/*
 * Declares a two-step bank statement import: PreviewAsync reads a file for an account into a
 * preview, and CommitAsync takes that preview back together with the selected row keys, the
 * assignments and, optionally, the row keys to overwrite.
 */
namespace NorlaVia.Application.Finance;

public interface IBankImportService
{
    Task<BankImportFormOptions> GetFormOptionsAsync(CancellationToken cancellationToken = default);

    Task<BankImportPreview> PreviewAsync(int financialAccountId, string filePath, CancellationToken cancellationToken = default);

    Task<BankImportCommitResult> CommitAsync(
        BankImportPreview preview,
        IReadOnlyList<string> selectedRowKeys,
        IReadOnlyList<BankImportAssignment> assignments,
        IReadOnlyList<string>? overwriteRowKeys = null,
        CancellationToken cancellationToken = default);
}
