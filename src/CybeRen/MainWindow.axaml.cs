/*
 * Main window that applies the saved accent colour when constructed, pins the navigation rail to
 * 50 or 180 pixels as the window resizes, and awaits StopAllAppsAsync when it closes.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform;
using System.Runtime.InteropServices;
using DesktopNotifications;
using DesktopNotifications.Avalonia;

namespace CybeRen;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        // Apply saved accent color before InitializeComponent
        try
        {
            // Settings load and the accent is applied before InitializeComponent; any failure here
            // is ignored.
            var settings = DataService.LoadSettings();
            AccentHelper.Apply(settings.AccentTheme);
        }
        catch { }
        // Both size hooks may fire before InitializeComponent assigns NavRail, which the try in
        // UpdateNavMode absorbs.
        this.GetObservable(BoundsProperty).Subscribe(_ => UpdateNavMode());
        this.PropertyChanged += (_, e) => { if (e.Property == ClientSizeProperty || e.Property == BoundsProperty) UpdateNavMode(); };
        InitializeComponent();
        this.Closed += async (_, _) => await StopAllAppsAsync();
    }

    private void UpdateNavMode()
    {
        try
        {
            // Uses Width when positive, else ClientSize width (0 if NaN); e.g. 650 gives a 50-wide
            // rail, 900 gives 180.
            var width = Width > 0 ? Width : (double.IsNaN(ClientSize.Width) ? 0 : ClientSize.Width);
            // Force icon nav on narrow windows, sidebar on wide
            NavRail.MinWidth = width < 700 ? 50 : 180;
            NavRail.MaxWidth = width < 700 ? 50 : 180;
            NavRail.Width = width < 700 ? 50 : 180;
        }
        catch { }
    }

    protected override void OnOpened(EventArgs e)
    {
        // Force initial layout calculation
        UpdateNavMode();
        // Re-measuring and re-arranging lets the scroller adopt the rail width just set.
        PageScroller?.InvalidateMeasure();
        PageScroller?.InvalidateArrange();
        UpdatePills();
        base.OnOpened(e);
    }
}
