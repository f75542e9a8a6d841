/*
 * Collapses the category panel when the view is narrower than 860. The search box drives the
 * HelpCenterViewModel's results from the keyboard: Down and Up move SelectedSearchResult through
 * SearchResults and stop at either end. Enter runs SelectSearchResultCommand on the selected
 * result, or on the first result if none is selected.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NorlaVia.Desktop.ViewModels;
using System.Runtime.CompilerServices;

namespace NorlaVia.Desktop.Views;

public partial class HelpCenterView : UserControl
{
    public HelpCenterView()
    {
        InitializeComponent();
        SizeChanged += OnSizeChanged;
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Uses ActualWidth: at 859 the panel is collapsed, at 860 it is visible.
        CategoryPanel.Visibility = ActualWidth < 860 ? Visibility.Collapsed : Visibility.Visible;
    }

    private async void SearchBox_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (DataContext is not HelpCenterViewModel viewModel)
        {
            return;
        }

        if (e.Key == Key.Down && viewModel.SearchResults.Count > 0)
        {
            // With no selection, or a selection not in the list (IndexOf gives -1), the start is
            // -1, so Down selects the first result. With 3 results and index 2 selected, Min(2, 3)
            // keeps index 2.
            var selectedIndex = viewModel.SelectedSearchResult is null ? -1 : viewModel.SearchResults.IndexOf(viewModel.SelectedSearchResult);
            var nextIndex = Math.Min(viewModel.SearchResults.Count - 1, selectedIndex + 1);
            viewModel.SelectedSearchResult = viewModel.SearchResults[nextIndex];
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Up && viewModel.SearchResults.Count > 0)
        {
            // With no selection the start is 0, so Up selects the first result. A selection not in
            // the list gives Max(0, -2) = 0.
            var selectedIndex = viewModel.SelectedSearchResult is null ? 0 : viewModel.SearchResults.IndexOf(viewModel.SelectedSearchResult);
            var previousIndex = Math.Max(0, selectedIndex - 1);
            viewModel.SelectedSearchResult = viewModel.SearchResults[previousIndex];
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Enter)
        {
            // With no results the key stays unhandled and goes on to other handlers.
            var selected = viewModel.SelectedSearchResult ?? viewModel.SearchResults.FirstOrDefault();
            if (selected is not null)
            {
                await viewModel.SelectSearchResultCommand.ExecuteAsync(selected);
                e.Handled = true;
            }
        }
    }
}
