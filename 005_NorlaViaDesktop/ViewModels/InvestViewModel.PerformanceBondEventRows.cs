/*
 * Row view models for the investment screen, nested in the partial InvestViewModel. PositionRowVm
 * keeps alert-badge and share text for one position and reports selection changes through a
 * callback. PerformanceRowVm and BondEventRowVm are built from application-layer rows.
 * PerformanceRowVm formats its values once, at construction, and attaches tone keys.
 * BondEventRowVm formats on each read, and BondImportBatchRowVm is a plain data record.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using NorlaVia.Application.Invest;

namespace NorlaVia.Desktop.ViewModels;

/// <summary>
/// VM do modułu <c>Invest</c>.
/// </summary>
public sealed partial class InvestViewModel : ObservableObject
{
    public sealed partial class PositionRowVm : ObservableObject
    {
        /// <summary>Powiadomienie o zmianie zaznaczenia.</summary>
        public Action? SelectionChanged { get; set; }

        /// <summary>Ustawia stan odznaki (alert / brak).</summary>
        public void ApplyAlertState(bool isBreached, decimal? effectiveDropPct, decimal? dropFromAvgPct)
        {
            // All four values are assigned before any notification is raised, so a handler
            // reacting to one of them already sees the others updated.
            IsAlertBreached = isBreached;
            EffectiveDropPct = effectiveDropPct;
            DropFromAvgPct = dropFromAvgPct;
            // The badge text is non-empty only when the alert is breached and the drop is known,
            // and it uses a typographic minus sign. For example, 12.6 formatted with N0 gives 13,
            // so the badge reads −13%.
            AlertBadgeText = isBreached && dropFromAvgPct.HasValue
                ? $"−{dropFromAvgPct.Value.ToString("N0", Pl)}%"
                : string.Empty;
            OnPropertyChanged(nameof(IsAlertBreached));
            OnPropertyChanged(nameof(EffectiveDropPct));
            OnPropertyChanged(nameof(DropFromAvgPct));
            OnPropertyChanged(nameof(AlertBadgeText));
            // ShowAlertBadge is not assigned here but is notified too, so bindings read it again
            // after the badge state changes.
            OnPropertyChanged(nameof(ShowAlertBadge));
        }

        /// <summary>Ustawia udział procentowy.</summary>
        public void SetShare(decimal? percent)
        {
            // A null percent shows an em dash. Otherwise one decimal place is kept, so 25.34
            // becomes 25.3 followed by %. SetProperty raises a notification only when the text
            // actually differs.
            SetProperty(ref _shareText, percent.HasValue ? $"{percent.Value.ToString("N1", Pl)}%" : "—", nameof(ShareText));
        }

        /// <summary>Czy wiersz jest zaznaczony.</summary>
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // SetProperty returns false when the value is unchanged, so the callback fires
                // only on a real selection change.
                if (!SetProperty(ref _isSelected, value)) return;
                SelectionChanged?.Invoke();
            }
        }
    }

    /// <summary>Wiersz okna wydajności portfela — etykiety już sformatowane,
    /// z odcieniami dla kwot.</summary>
    public sealed record PerformanceRowVm(
        string Symbol,
        string InstrumentName,
        bool IsClosed,
        string StatusText,
        string QtyText,
        string RealizedText,
        string UnrealizedText,
        string DividendsText,
        string FeesText,
        string TotalText,
        string PlPctText,
        string TotalTone,
        string RealizedTone,
        string UnrealizedTone,
        string FeesTone)
    {
        /// <summary>
        /// Missing UnrealizedPl or PlPct values become an em dash. PlPct gets a space before %, so
        /// 4.5 becomes 4.50 %. The unrealized tone treats a missing value as zero. The fees tone is
        /// Danger for any positive total and Neutral for zero or negative totals.
        /// </summary>
        public PerformanceRowVm(InvestPerformanceRow r) : this(
            r.Symbol,
            r.InstrumentName,
            r.IsClosed,
            r.IsClosed ? "Zamknięta" : "Otwarta",
            r.Quantity.ToString("N0", Pl),
            r.RealizedPl.ToString("N2", Pl),
            r.UnrealizedPl?.ToString("N2", Pl) ?? "—",
            r.DividendsNet.ToString("N2", Pl),
            r.FeesTotal.ToString("N2", Pl),
            r.TotalPl.ToString("N2", Pl),
            r.PlPct is { } pct ? pct.ToString("N2", Pl) + " %" : "—",
            Ui.UiTone.FromSigned(r.TotalPl),
            Ui.UiTone.FromSigned(r.RealizedPl),
            Ui.UiTone.FromSigned(r.UnrealizedPl ?? 0m),
            r.FeesTotal > 0m ? Ui.UiTone.Danger : Ui.UiTone.Neutral)
        { }

        /// <summary>Nazwa dla czytnika ekranu — etykieta statusu
        /// (<paramref name="StatusText"/>).</summary>
        public string StatusAccessibilityName => StatusText;
    }

    /// <summary>
    /// Wiersz siatki „Zdarzenia" — płaski widok do bindingu WPF. Właściwości
    /// sformatowane tekstowo (daty ISO, kwoty PL, etykiety) są liczone przy
    /// odczycie.
    /// </summary>
    public sealed record BondEventRowVm(
        long Id,
        int PortfolioId,
        string PortfolioName,
        int InstrumentId,
        string BondCode,
        DateOnly EventDate,
        string NormalizedType,
        string TypeLabel,
        string Status,
        long? Qty,
        decimal Amount,
        string Currency,
        string? Note,
        bool IsImported)
    {
        /// <summary>
        /// Fields are copied one-to-one in positional order. DateText, QtyText, AmountText,
        /// StatusLabel and ImportText are recomputed on every read rather than stored, and a null
        /// Qty yields an empty QtyText.
        /// </summary>
        public BondEventRowVm(BondEventListItem e) : this(
            e.Id, e.PortfolioId, e.PortfolioName, e.InstrumentId, e.BondCode,
            e.EventDate, e.NormalizedType, e.TypeLabel, e.Status,
            e.Qty, e.Amount, e.Currency, e.Note, e.IsImported)
        { }

        /// <summary>Data zdarzenia (ISO).</summary>
        public string DateText => EventDate.ToString("yyyy-MM-dd", Inv);

        /// <summary>Liczba papierów (pusta, gdy brak).</summary>
        public string QtyText => Qty?.ToString(Inv) ?? "";

        /// <summary>Kwota (2 miejsca, format PL).</summary>
        public string AmountText => Amount.ToString("N2", Pl);

        /// <summary>Status etykietą PL.</summary>
        public string StatusLabel => BondEventStatuses.Label(Status);

        /// <summary>Znacznik importu.</summary>
        public string ImportText => IsImported ? "import" : "";
    }

    /// <summary>Wiersz listy partii importu.</summary>
    public sealed partial record BondImportBatchRowVm(
        long Id,
        int PortfolioId,
        string? SourceFilename,
        DateTime ImportedAt,
        int RowsTotal,
        int RowsInserted,
        int RowsSkipped,
        int RowsCancelled,
        string Status,
        string? ErrorMessage);
}
