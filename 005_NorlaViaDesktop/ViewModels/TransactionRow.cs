/*
 * Holds one transaction's preformatted display strings for a list row, keeps the underlying
 * TransactionListItem for the project, goal and asset indicators, and tracks selection and
 * date-header state with change notifications. Setting IsSelected to a new value first notifies
 * bindings and then calls the SelectionChanged callback, so the owner of the list can react to
 * selection across rows. Assigning the value it already holds does nothing.
 */
using System.ComponentModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorlaVia.Application.Abstractions;
using NorlaVia.Application.Finance;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace NorlaVia.Desktop.ViewModels;

public sealed class TransactionRow : ObservableObject
{
    private bool _isSelected;
    private bool _showDateHeader;

    public TransactionRow(
        TransactionListItem source,
        string date,
        string typeLabel,
        string amountLabel,
        string account,
        string category,
        string details,
        string meta,
        string tone,
        bool showDateHeader = false)
    {
        Source = source;
        Date = date;
        TypeLabel = typeLabel;
        AmountLabel = amountLabel;
        Account = account;
        Category = category;
        Details = details;
        Meta = meta;
        Tone = tone;
        _showDateHeader = showDateHeader;
    }

    public TransactionListItem Source { get; }

    public string Date { get; }

    public string TypeLabel { get; }

    public string AmountLabel { get; }

    public string Account { get; }

    public string Category { get; }

    public string Details { get; }

    public string Meta { get; }

    public string Tone { get; }

    /// <summary>
    /// Invoked only after IsSelected actually changes. A single delegate is held, so assigning a
    /// new one replaces the earlier handler.
    /// </summary>
    public Action? SelectionChanged { get; set; }

    public bool ShowDateHeader
    {
        get => _showDateHeader;
        set => SetProperty(ref _showDateHeader, value);
    }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (SetProperty(ref _isSelected, value))
            {
                SelectionChanged?.Invoke();
            }
        }
    }

    /// <summary>
    /// Meta is appended directly to Details with no separator. When Meta is null or empty, the
    /// tooltip is just Details.
    /// </summary>
    public string MetaTooltip => string.IsNullOrEmpty(Meta) ? Details : Details + Meta;

    public bool HasProject => !string.IsNullOrWhiteSpace(Source.ProjectName);

    public bool HasGoal => !string.IsNullOrWhiteSpace(Source.GoalName);

    public bool HasAsset => !string.IsNullOrWhiteSpace(Source.AssetName);

    /// <summary>
    /// Also true when only an asset is named, so the indicator area appears for any one of the
    /// three links.
    /// </summary>
    public bool HasProjectOrGoal => HasProject || HasGoal || HasAsset;

    /// <summary>
    /// Each tooltip is null when its name is blank, which leaves that indicator without a tooltip.
    /// </summary>
    public string? ProjectTooltip => HasProject ? $"Projekt: {Source.ProjectName}" : null;

    public string? GoalTooltip => HasGoal ? $"Cel: {Source.GoalName}" : null;

    public string? AssetTooltip => HasAsset ? $"Składnik majątku: {Source.AssetName}" : null;
}
