/*
 * Holds one funding source in the goal editor. The constructor computes its identity, currency and
 * display labels once. The primary flag, allocation mode and fixed-amount text can change, and
 * each change raises notifications for the computed properties that depend on it. A small record
 * pairs a filter value with its label.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorlaVia.Desktop.Ui;

namespace NorlaVia.Desktop.ViewModels;

public sealed class GoalEditorSourceVm : ObservableObject
{
    private bool _isPrimary;
    private string _allocationMode = "AUTO";
    private string _allocationFixedAmountText = string.Empty;

    public GoalEditorSourceVm(
        string sourceKind,
        int sourceId,
        string name,
        string currency,
        bool isPrimary,
        string allocationMode = "AUTO",
        decimal? allocationFixedAmount = null)
    {
        SourceKind = sourceKind;
        SourceId = sourceId;
        Name = name;
        // A blank or whitespace currency falls back to "PLN"; otherwise it is trimmed and
        // uppercased, so " eur " becomes "EUR".
        Currency = string.IsNullOrWhiteSpace(currency) ? "PLN" : currency.Trim().ToUpperInvariant();
        KindLabel = GoalLabels.SourceKind(sourceKind);
        DisplayLabel = $"{KindLabel}: {Name}";
        DetailLabel = $"{Name} — {Currency}";
        GroupKey = $"alloc-{SourceKind}-{SourceId}";
        _isPrimary = isPrimary;
        // Only a case-insensitive "FIXED" is kept, stored uppercase; null or any other text
        // becomes "AUTO".
        _allocationMode = string.Equals(allocationMode, "FIXED", StringComparison.OrdinalIgnoreCase)
            ? "FIXED"
            : "AUTO";
        // Formats the amount with invariant culture and up to two decimals, so 12.5 gives "12.5";
        // null gives an empty string.
        _allocationFixedAmountText = allocationFixedAmount?.ToString("0.##", CultureInfo.InvariantCulture) ?? string.Empty;
    }

    public string SourceKind { get; }

    public int SourceId { get; }

    public string Name { get; }

    public string Currency { get; }

    public string KindLabel { get; }

    public string DisplayLabel { get; }

    public string DetailLabel { get; }

    public string GroupKey { get; }

    /// <summary>
    /// For kind "ACCOUNT" and id 7 this gives "ACCOUNT:7", while GroupKey gives "alloc-ACCOUNT-7".
    /// </summary>
    public string SourceKey => $"{SourceKind}:{SourceId}";

    public bool IsPrimary
    {
        get => _isPrimary;
        set
        {
            // SetProperty returns true only when the value changed, so the dependent button
            // properties are notified only then.
            if (SetProperty(ref _isPrimary, value))
            {
                OnPropertyChanged(nameof(PrimaryButtonLabel));
                OnPropertyChanged(nameof(PrimaryButtonTone));
            }
        }
    }

    public string PrimaryButtonLabel => IsPrimary ? "Główne" : "Ustaw jako główne";

    public string PrimaryButtonTone => IsPrimary ? "warning" : "neutral";

    public string AllocationMode
    {
        get => _allocationMode;
        set
        {
            // Unlike the constructor, the setter does not normalize, so "fixed" set here makes
            // IsFixedAllocation false.
            if (SetProperty(ref _allocationMode, value))
            {
                OnPropertyChanged(nameof(IsFixedAllocation));
            }
        }
    }

    public bool IsFixedAllocation => AllocationMode == "FIXED";

    public string AllocationFixedAmountText
    {
        get => _allocationFixedAmountText;
        set => SetProperty(ref _allocationFixedAmountText, value);
    }
}

public sealed record GoalFilterOption(string Value, string Label);
