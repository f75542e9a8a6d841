/*
 * Code-behind for an informational update notice whose width comes from its model and whose icon
 * colours and glyph follow the model's tone. Once loaded it applies the tone visuals and focuses
 * the close button. Every close path (shell button, close button or Escape) sets DialogResult to
 * true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NorlaVia.Desktop.Ui;

namespace NorlaVia.Desktop.Views;

public partial class UpdateNoticeDialogWindow : Window
{
    public UpdateNoticeDialogWindow(UpdateNoticeDialogModel model)
    {
        // The null check runs before InitializeComponent, so a null model fails before any UI is
        // built.
        ArgumentNullException.ThrowIfNull(model);
        InitializeComponent();

        Model = model;
        Width = model.DialogWidth;
        // The width band is DialogWidth ±20 with a floor of 420. For example, 480 gives min 460
        // and max 500, while 400 gives min 420 and max 420.
        MinWidth = Math.Max(420d, model.DialogWidth - 20d);
        MaxWidth = model.DialogWidth + 20d;
    }

    public UpdateNoticeDialogModel Model
    {
        // A hard cast, so a DataContext that is not this model type makes the getter throw.
        get => (UpdateNoticeDialogModel)DataContext;
        private set => DataContext = value;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        ApplyToneVisuals();

        if (UpdateDialogVisualTree.FindByAutomationId<Button>(this, "CloseButton") is { } closeButton)
        {
            closeButton.Focus();
        }
    }

    private void ApplyToneVisuals()
    {
        // If either element is missing, the XAML defaults stay as they are.
        if (UpdateDialogVisualTree.FindByAutomationId<Border>(this, "ToneIconHost") is not { } host
            || UpdateDialogVisualTree.FindByAutomationId<TextBlock>(this, "ToneIconGlyph") is not { } glyph)
        {
            return;
        }

        // Any tone other than Success or Warning falls back to the Info resources.
        var (softBrush, accentBrush, iconGlyph) = Model.Tone switch
        {
            UpdateNoticeTone.Success => ("SuccessSoftBrush", "SuccessBrush", "\uE73E"),
            UpdateNoticeTone.Warning => ("WarningSoftBrush", "WarningBrush", "\uE7BA"),
            _ => ("InfoSoftBrush", "InfoBrush", "\uE946"),
        };

        // FindResource throws when a key is not found in resource lookup, so these three keys must
        // exist in reachable resources.
        host.Background = (System.Windows.Media.Brush)FindResource(softBrush);
        glyph.Foreground = (System.Windows.Media.Brush)FindResource(accentBrush);
        glyph.Text = iconGlyph;
    }

    private void OnShellCloseRequested(object sender, RoutedEventArgs e)
    {
        CloseAccepted();
    }

    private void OnCloseClicked(object sender, RoutedEventArgs e)
    {
        CloseAccepted();
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }

        CloseAccepted();
        e.Handled = true;
    }

    private void CloseAccepted()
    {
        DialogResult = true;
        Close();
    }
}
