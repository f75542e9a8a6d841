namespace NorlaVia.Application.Alpha;

/// <summary>
/// Data transfer object dla paper order.
/// </summary>
public sealed record AlphaPaperOrderRequest(
    long CompanyId,
    string Side,
    double Qty,
    double Price,
    string? Note = null,
    string? SignalSnapshotJson = null,
    bool UseFractionalKelly = false,
    double? KellyEdge = null,
    double? KellyConfidence = null);

/// <summary>
/// Result zwracane przez order execution.
/// </summary>
public sealed record AlphaPaperOrderResult(
    bool Accepted,
    string? RejectReason,
    long? FillId,
    double? ExecutedQty,
    double Fee,
    double CashAfter,
    double NavAfter);
