/*
 * Switches the WPF application between a light and a dark palette by writing frozen brushes into
 * Application.Current.Resources under fixed keys. Initialize must run first. It takes the theme
 * from the BRANOTO_THEME environment variable, then from a small text file in the data directory,
 * then from an application property. Any value other than "dark" means light. Toggle flips the
 * mode and stores the new value in both the file and the property. The IsDark setter reapplies the
 * palette and raises Changed, so subscribers run after the resources are already replaced.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using NorlaVia.Application.Abstractions;

namespace NorlaVia.Desktop.Themes;

public sealed class ThemeService
{
    private readonly IAppPaths appPaths;
    /// <summary>
    /// This is the key in Application.Current.Properties, an in-process store. Toggle writes it and
    /// Initialize reads it only when neither the environment variable nor the file gives a value.
    /// </summary>
    private const string ThemeKey = "branoto-theme";
    private readonly string _themeFilePath;
    private bool _isDark;
    /// <summary>
    /// This becomes true inside Initialize. Until then, the setter applies the palette even when
    /// the value is unchanged.
    /// </summary>
    private bool _initialized;

    public ThemeService(IAppPaths appPaths)
    {
        this.appPaths = appPaths;
        // The path is fixed at construction. Persist recreates the directory each time before
        // writing, in case it was removed.
        _themeFilePath = Path.Combine(this.appPaths.DataDirectory, "ui-theme");
    }

    public bool IsDark
    {
        get => _isDark;
        private set
        {
            // Once initialized, assigning the current value does nothing: no Apply and no Changed.
            // For example, Initialize choosing light finds _isDark already false and returns here,
            // which is why Initialize calls Apply itself afterwards.
            if (_isDark == value && _initialized)
            {
                return;
            }

            _isDark = value;
            Apply();
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    public event EventHandler? Changed;

    public void Initialize()
    {
        // The environment variable outranks the saved file, so it forces a theme on every start
        // even after the user toggles.
        var env = Environment.GetEnvironmentVariable("BRANOTO_THEME");
        if (string.IsNullOrWhiteSpace(env))
        {
            env = ReadPersistedTheme();
        }

        if (string.IsNullOrWhiteSpace(env))
        {
            try 
            { 
                // This throws if there is no current application or the property holds a
                // non-string. Either way the result is treated as no preference.
                env = (string?)System.Windows.Application.Current.Properties[ThemeKey]; 
            }
            catch
            {
                env = null;
            }
        }

        // This must be set before IsDark is assigned, so that the setter's unchanged-value
        // shortcut applies from here on.
        _initialized = true;

        // The comparison ignores case, so "Dark" and "DARK" work. Null, "light" and any typo all
        // fall through to light.
        if (string.Equals(env, "dark", StringComparison.OrdinalIgnoreCase))
        {
            IsDark = true;
            return;
        }

        IsDark = false;
        // The setter returned early because _isDark was already false, so the light palette is
        // applied explicitly. Changed is not raised in this path.
        Apply();
    }

    public void Toggle()
    {
        // The setter applies the palette and raises Changed before anything is saved, so a failed
        // save still leaves the new theme active for this session.
        IsDark = !IsDark;
        Persist(IsDark ? "dark" : "light");
        // Application.Current may be null here, for example outside a running application. The
        // file write above is then the only place the choice is kept.
        try { System.Windows.Application.Current.Properties[ThemeKey] = IsDark ? "dark" : "light"; } catch { }
    }

    private string? ReadPersistedTheme()
    {
        try
        {
            if (!File.Exists(_themeFilePath))
            {
                return null;
            }

            // Trim lets a hand-edited file such as "dark" followed by a newline still match in
            // Initialize.
            return File.ReadAllText(_themeFilePath).Trim();
        }
        catch
        {
            return null;
        }
    }

    private void Persist(string theme)
    {
        try
        {
            Directory.CreateDirectory(appPaths.DataDirectory);
            File.WriteAllText(_themeFilePath, theme);
        }
        catch
        {
            // Preferencja motywu jest uzupełnieniem UX, nie może blokować pracy użytkownika.
        }
    }

    /// <summary>
    /// Both branches write the same set of keys, so switching modes never leaves a brush from the
    /// other palette behind. Elements pick up the new brushes only where they look these keys up
    /// dynamically.
    /// </summary>
    private void Apply()
    {
        var res = System.Windows.Application.Current.Resources;

        if (_isDark)
        {
            res["WindowBackgroundBrush"] = Brush("#10171D");
            res["PanelBrush"] = Brush("#172129");
            res["SurfaceSubtleBrush"] = Brush("#1B2831");
            res["SidebarBrush"] = Brush("#0A1D2C");
            res["AccentBrush"] = Brush("#22B18D");
            res["AccentHoverBrush"] = Brush("#139878");
            res["BrandPrimaryBrush"] = Brush("#22B18D");
            res["BrandPrimaryHoverBrush"] = Brush("#139878");
            res["OnAccentBrush"] = Brush("#FFFFFF");
            res["HeroForegroundBrush"] = Brush("#E9FFFA");
            res["HeroMutedForegroundBrush"] = Brush("#A8E0D0");
            res["HeroStartBrush"] = Brush("#0E5C4C");
            res["HeroEndBrush"] = Brush("#157A63");
            res["TextPrimaryBrush"] = Brush("#E7EDF2");
            res["TextSecondaryBrush"] = Brush("#A8B5C0");
            res["TextMutedBrush"] = Brush("#A8B5C0");
            res["PanelBorderBrush"] = Brush("#2D3C47");
            res["MutedPanelBrush"] = Brush("#17332C");
            res["SuccessBrush"] = Brush("#49CBA8");
            res["WarningBrush"] = Brush("#E6B458");
            res["DangerBrush"] = Brush("#FF7180");
            res["DangerHoverBrush"] = Brush("#FF8A96");
            res["InfoBrush"] = Brush("#5B9BD5");
            res["SuccessSoftBrush"] = Brush("#153A31");
            res["WarningSoftBrush"] = Brush("#362B16");
            res["DangerSoftBrush"] = Brush("#3A2027");
            res["InfoSoftBrush"] = Brush("#1A2F45");
            res["RowHoverBrush"] = Brush("#1B2831");
            res["RowSelectedBrush"] = Brush("#17332C");
            res["TableHeaderBrush"] = Brush("#A8B5C0");
            res["NavHoverBrush"] = Brush("#15384E");
            res["NavActiveBrush"] = Brush("#0B8F71");
            res["NavTextBrush"] = Brush("#CAD7E0");
            res["NavMutedTextBrush"] = Brush("#7792A7");
            res["NavChildTextBrush"] = Brush("#9FB2C1");
            res["InputBorderBrush"] = Brush("#334E68");
            res["PrimaryButtonForegroundBrush"] = Brush("#FFFFFF");
            res["SecondaryButtonHoverBrush"] = Brush("#1B2831");
            res["AuthBackgroundBrush"] = Brush("#10171D");
            res["AuthIconBackgroundBrush"] = Brush("#1B2831");
            res["FocusRingBrush"] = Brush("#22B18D");
            res["ShadowColorBrush"] = Brush("#000000");
            // With eight hex digits, BrushConverter reads the first pair as alpha, so the scrim is
            // translucent over the content below.
            res["OverlayScrimBrush"] = Brush("#99000000");
        }
        else
        {
            res["WindowBackgroundBrush"] = Brush("#F3F6F8");
            res["PanelBrush"] = Brush("#FFFFFF");
            res["SurfaceSubtleBrush"] = Brush("#F8FAFB");
            res["SidebarBrush"] = Brush("#102A43");
            res["AccentBrush"] = Brush("#0B8F71");
            res["AccentHoverBrush"] = Brush("#08775E");
            res["BrandPrimaryBrush"] = Brush("#0B8F71");
            res["BrandPrimaryHoverBrush"] = Brush("#08775E");
            res["OnAccentBrush"] = Brush("#FFFFFF");
            res["HeroForegroundBrush"] = Brush("#E9FFFA");
            res["HeroMutedForegroundBrush"] = Brush("#C5EEE4");
            res["HeroStartBrush"] = Brush("#087A65");
            res["HeroEndBrush"] = Brush("#0B8F71");
            res["TextPrimaryBrush"] = Brush("#122033");
            res["TextSecondaryBrush"] = Brush("#5D6B7C");
            res["TextMutedBrush"] = Brush("#5D6B7C");
            res["PanelBorderBrush"] = Brush("#DFE6EB");
            res["MutedPanelBrush"] = Brush("#ECF7F3");
            res["SuccessBrush"] = Brush("#087A5F");
            res["WarningBrush"] = Brush("#A66A0A");
            res["DangerBrush"] = Brush("#C63C4B");
            res["DangerHoverBrush"] = Brush("#A8323F");
            res["InfoBrush"] = Brush("#2E6FBA");
            res["SuccessSoftBrush"] = Brush("#E8F7F2");
            res["WarningSoftBrush"] = Brush("#FFF6DF");
            res["DangerSoftBrush"] = Brush("#FCECEF");
            res["InfoSoftBrush"] = Brush("#E8F0F9");
            res["RowHoverBrush"] = Brush("#F8FAFC");
            res["RowSelectedBrush"] = Brush("#ECF7F3");
            res["TableHeaderBrush"] = Brush("#5D6B7C");
            res["NavHoverBrush"] = Brush("#183B56");
            res["NavActiveBrush"] = Brush("#0B8F71");
            res["NavTextBrush"] = Brush("#CAD7E0");
            res["NavMutedTextBrush"] = Brush("#91A8BA");
            res["NavChildTextBrush"] = Brush("#9FB2C1");
            res["InputBorderBrush"] = Brush("#CBD5E1");
            res["PrimaryButtonForegroundBrush"] = Brush("#FFFFFF");
            res["SecondaryButtonHoverBrush"] = Brush("#F1F5F9");
            res["AuthBackgroundBrush"] = Brush("#F3F6F8");
            res["AuthIconBackgroundBrush"] = Brush("#F1F5F9");
            res["FocusRingBrush"] = Brush("#0B8F71");
            res["ShadowColorBrush"] = Brush("#112433");
            res["OverlayScrimBrush"] = Brush("#80122033");
        }
    }

    /// <summary>
    /// BrushConverter returns a SolidColorBrush for "#" colour strings, which makes the cast hold.
    /// Freezing makes the brush immutable and shareable across threads.
    /// </summary>
    private static SolidColorBrush Brush(string hex)
    {
        var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
        brush.Freeze();
        return brush;
    }
}
