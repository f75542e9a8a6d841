/*
 * Picks a column count for the goal card grid from the control's width and exposes it as the
 * GoalGridColumns dependency property for bindings. The count is recomputed on load and on every
 * resize. Card menu clicks and card action presses first make the card's row the view model's
 * SelectedItem. The menu button then opens a context menu through ActionContextMenu.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NorlaVia.Desktop.ViewModels;
using System.Runtime.CompilerServices;
using NorlaVia.Desktop.Ui;

namespace NorlaVia.Desktop.Views;

public partial class GoalsView : UserControl
{
    /// <summary>
    /// Holds the default of 3 until the first UpdateLayoutMetrics call.
    /// </summary>
    public static readonly DependencyProperty GoalGridColumnsProperty =
        DependencyProperty.Register(nameof(GoalGridColumns), typeof(int), typeof(GoalsView), new PropertyMetadata(3));

    /// <summary>
    /// Widths below 640 give 1 column, 640 up to but not including 960 give 2, and 960 or more give
    /// 3. For example, a width of 800 gives 2.
    /// </summary>
    public const double SingleColumnWidth = 640;
    public const double TwoColumnWidth = 960;

    public GoalsView()
    {
        InitializeComponent();
        SizeChanged += (_, __) => UpdateLayoutMetrics();
        Loaded += (_, __) => UpdateLayoutMetrics();
    }

    public int GoalGridColumns
    {
        get => (int)GetValue(GoalGridColumnsProperty);
        set => SetValue(GoalGridColumnsProperty, value);
    }

    private void UpdateLayoutMetrics()
    {
        var width = ActualWidth;
        GoalGridColumns = width < SingleColumnWidth
            ? 1
            : width < TwoColumnWidth
                ? 2
                : 3;
    }

    /// <summary>
    /// Selects the card's row before opening the menu, so the view model's selection matches the
    /// card the menu came from.
    /// </summary>
    private void GoalCardMenu_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button)
        {
            return;
        }

        if (DataContext is GoalsViewModel viewModel &&
            button.DataContext is GoalRowVm row)
        {
            viewModel.SelectedItem = row;
        }

        OpenButtonMenu(sender);
    }

    /// <summary>
    /// As a tunnelling preview event, this fires before the action element's own mouse handling, so
    /// the row is already selected when that element reacts.
    /// </summary>
    private void GoalCardAction_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement element)
        {
            return;
        }

        if (DataContext is GoalsViewModel viewModel &&
            element.DataContext is GoalRowVm row)
        {
            viewModel.SelectedItem = row;
        }
    }

    private void OpenButtonMenu(object sender)
    {
        if (sender is not Button button)
        {
            return;
        }

        ActionContextMenu.OpenFromButton(button, DataContext, button.DataContext, 190);
    }
}
