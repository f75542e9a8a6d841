namespace NorlaVia.Application.Assets;

/// <summary>
/// Rejestr majątku: składniki (nieruchomości, pojazdy, gotówka, inne), ich powiązania z kredytami,
/// kontami i transakcjami oraz portfele inwestycyjne w przeglądzie majątku.
/// </summary>
public interface IAssetService
{
    /// <summary>
    /// Reports schema readiness as a boolean rather than an exception. Check it before using the
    /// other members.
    /// </summary>
    Task<bool> IsSchemaReadyAsync(CancellationToken cancellationToken = default);

    Task<WealthOverview> GetOverviewAsync(CancellationToken cancellationToken = default);

    Task<AssetFormOptions> GetFormOptionsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The result is nullable, so callers must handle an id with no asset.
    /// </summary>
    Task<AssetDetail?> GetAsync(long id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the stored detail, so callers need not read it again.
    /// </summary>
    Task<AssetDetail> SaveAsync(AssetDraft draft, CancellationToken cancellationToken = default);

    Task DeleteAsync(long id, CancellationToken cancellationToken = default);
}
