/*
 * Code-behind for mail settings that keeps a PasswordBox in step with the MailPassword of a
 * PlanerViewModel. The box's value is copied into the view model only when save or test mail is
 * clicked, just before the matching async command is started. In the other direction, the view
 * listens for MailPassword changes and clears the box when the view model's password becomes
 * empty.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using NorlaVia.Desktop.ViewModels;

namespace NorlaVia.Desktop.Views;

public partial class PlanerMailSettingsView : UserControl
{
    public PlanerMailSettingsView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Detaching from the previous view model stops its property changes from reaching this
        // view's box.
        if (e.OldValue is PlanerViewModel previous)
        {
            previous.PropertyChanged -= ViewModel_OnPropertyChanged;
        }

        if (e.NewValue is PlanerViewModel current)
        {
            current.PropertyChanged += ViewModel_OnPropertyChanged;
            SyncPasswordBox(current);
        }
    }

    private void ViewModel_OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(PlanerViewModel.MailPassword) &&
            DataContext is PlanerViewModel vm)
        {
            SyncPasswordBox(vm);
        }
    }

    private void SyncPasswordBox(PlanerViewModel vm)
    {
        if (MailPasswordBox is null)
        {
            return;
        }

        // Only clearing is mirrored here. A non-empty view model password is never written into
        // the box.
        if (string.IsNullOrEmpty(vm.MailPassword) && MailPasswordBox.Password.Length > 0)
        {
            MailPasswordBox.Password = string.Empty;
        }
    }

    private void SaveMail_OnClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not PlanerViewModel vm)
        {
            return;
        }

        // The box is read at click time because the password is not bound. The command's task is
        // started without being awaited, so the handler returns while the save runs.
        vm.MailPassword = MailPasswordBox.Password;
        if (vm.SaveMailCommand.CanExecute(null))
        {
            _ = vm.SaveMailCommand.ExecuteAsync(null);
        }
    }

    private void SendTestMail_OnClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not PlanerViewModel vm)
        {
            return;
        }

        // The same copy-then-execute order as saving applies, so the test mail uses the password
        // currently typed in the box.
        vm.MailPassword = MailPasswordBox.Password;
        if (vm.SendTestMailCommand.CanExecute(null))
        {
            _ = vm.SendTestMailCommand.ExecuteAsync(null);
        }
    }
}
