/*
 * Code-behind for an unexpected-error dialog whose bindings read a model set as DataContext.
 * Button and key handlers either change that model's expansion flag and status text or close the
 * window. ApplyModel replaces the default model the constructor creates, so the bindings follow
 * the new instance.
 */
using System;
using System.Windows;
using System.Windows.Input;
using NorlaVia.Desktop.Ui;

namespace NorlaVia.Desktop.Views;

public partial class UnexpectedErrorDialogWindow : Window
{
    public UnexpectedErrorDialogWindow()
    {
        InitializeComponent();
        // A default model gives bindings a target even if ApplyModel is never called.
        Model = new UnexpectedErrorDialogModel();
        DataContext = Model;
    }

    public UnexpectedErrorDialogModel Model { get; private set; }

    public void ApplyModel(UnexpectedErrorDialogModel model)
    {
        // Null is rejected because every handler reads Model without a check, and DataContext is
        // reset so bindings move to the new instance.
        Model = model ?? throw new ArgumentNullException(nameof(model));
        DataContext = Model;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Focus is posted at Input priority so it runs after pending load work, once the button
        // can take focus.
        Dispatcher.BeginInvoke(() => CloseButton.Focus(), System.Windows.Threading.DispatcherPriority.Input);
    }

    private void OnCloseClicked(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult throws InvalidOperationException when the window was opened with
        // Show instead of ShowDialog. The empty catch lets Close run in both cases.
        try
        {
            DialogResult = true;
        }
        catch
        {
        }

        Close();
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }

        // Escape reuses the close path, and marking the event handled keeps it from reaching other
        // handlers.
        OnCloseClicked(sender, e);
        e.Handled = true;
    }

    private void OnTitleBarMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
        {
            DragMove();
        }
    }

    private void OnToggleDetailsClicked(object sender, RoutedEventArgs e)
    {
        Model.IsDetailsExpanded = !Model.IsDetailsExpanded;
    }

    private void OnCopyErrorIdClicked(object sender, RoutedEventArgs e)
    {
        TryCopyErrorId();
    }

    private void OnOpenLogsClicked(object sender, RoutedEventArgs e)
    {
        // This shares CopyStatusText with the copy feedback, so whichever action ran last decides
        // the shown text.
        if (UnexpectedErrorDialog.TryOpenLogDirectory(Model.LogDirectory))
        {
            Model.CopyStatusText = "Otwarto folder z logami.";
            return;
        }

        Model.CopyStatusText = "Nie udało się otworzyć folderu z logami.";
    }

    private void TryCopyErrorId()
    {
        try
        {
            // An empty or whitespace id clears the status instead of copying blank text.
            if (string.IsNullOrWhiteSpace(Model.ErrorId))
            {
                Model.CopyStatusText = string.Empty;
                return;
            }

            // Passing true keeps the data on the clipboard after the application exits.
            Clipboard.SetDataObject(Model.ErrorId, true);
            Model.CopyStatusText = "Skopiowano identyfikator błędu.";
        }
        catch
        {
            // Clipboard calls can throw, for example while another process holds the clipboard
            // open. Any exception becomes failure text instead of escaping the click handler.
            Model.CopyStatusText = "Nie udało się skopiować identyfikatora.";
        }
    }
}
