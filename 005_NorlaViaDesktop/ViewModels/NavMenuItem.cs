using CommunityToolkit.Mvvm.ComponentModel;
using NorlaVia.Application.Navigation;

namespace NorlaVia.Desktop.ViewModels;

/// <summary>Renderowany element menu bocznego: glif ikony + rozwijalne dzieci.</summary>
public sealed class NavMenuItem : ObservableObject
{
    private bool _isExpanded;

    public NavMenuItem(NavigationItem source, bool isExpanded = false)
    {
        Source = source;
        // A leaf is never constructed expanded, whatever the caller passes.
        _isExpanded = isExpanded && source.HasChildren;
    }

    /// <summary>
    /// The forwarded properties below raise no change notifications. They reflect Source only at
    /// the moment they are read.
    /// </summary>
    public NavigationItem Source { get; }

    public string Key => Source.Key;

    public string Label => Source.Label;

    public string Route => Source.Route;

    public bool IsAvailable => Source.IsAvailable;

    public bool IsActive => Source.IsActive;

    public bool HasChildren => Source.HasChildren;

    public IReadOnlyList<NavigationItem> Children => Source.Children;

    /// <summary>Glif Segoe MDL2 Assets ikony pozycji.</summary>
    public string IconGlyph => NavIconMap.ForKey(Key, Route);

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            // ExpandGlyph is computed, so it must be notified separately, and only when IsExpanded
            // actually changed.
            if (SetProperty(ref _isExpanded, value))
            {
                OnPropertyChanged(nameof(ExpandGlyph));
            }
        }
    }

    /// <summary>Glif wskaźnika rozwinięcia (chevron w dół/górę) dla pozycji
    /// z dziećmi; pusty dla liści.</summary>
    public string ExpandGlyph => !HasChildren
        ? string.Empty
        : IsExpanded ? "\uE70E" : "\uE70D";
}
