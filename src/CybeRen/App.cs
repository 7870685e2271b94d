using Avalonia;
using Avalonia.Markup.Xaml;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Styling;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;
using static CybeRen.Views.PixelGrid;

namespace CybeRen
{
    public partial class App : Application
    {
        const int TipDelay = 1200;
        const double TipBigArea = 120;
        // Сколько экрана занимает тачка.
        const double TipRoom = 340;
        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
            AddResources();

            // Задержка тачек.
            ToolTip.TipProperty.Changed.AddClassHandler<Control>((control, _) =>
            {
                control.SetValue(ToolTip.ShowDelayProperty, TipDelay);
                // Межзатек - пауза между показом двух соседних тачек.
                // Лишнее. Обнуляем межзатек.
                control.SetValue(ToolTip.BetweenShowDelayProperty, 0);
                // Remove before adding so that repeated tip changes leave only one handler on the
                // control.
                control.PointerEntered -= KeepTipOffThePointer;
                control.PointerEntered += KeepTipOffThePointer;
            });

            Control.LoadedEvent.AddClassHandler<Ellipse>((dot, _) =>
            {
                object resource;
                IBrush brush;

                // Звездочек ищут по имени узла.
                var holster = dot.Parent;
                // Only an ellipse whose direct parent is that named presenter is tinted.
                if (holster is ContentControl && holster.Name == "PART_ToggleIconPresenter")
                {
                    if (Current?.TryGetResource("Tangerine", Current.ActualThemeVariant, out resource) == true)
                    {
                        brush = resource as IBrush;
                        if (brush != null)
                        {
                            dot.Fill = brush;
                        }
                    }
                }
            });
        }

        static void KeepTipOffThePointer(object sender, PointerEventArgs e)
        {
            Control control  = sender as Control;
            TopLevel topLevel = control != null ? TopLevel.GetTopLevel(control) : null;
            if (topLevel == null) 
                return;
            Screen screen = topLevel.Screens?.ScreenFromVisual(control);
            // Обычная тачка по умолчанию.
            if (screen == null || control.Bounds.Height > TipBigArea)
            {
                // Стоковая тачка снова работает.
                control.ClearValue(ToolTip.PlacementProperty);
                control.ClearValue(ToolTip.VerticalOffsetProperty);
                return;
            }
            PixelPoint point = control.PointToScreen(new Avalonia.Point(0, 0));
            double offset = 4;
            double scaling = screen.Scaling;
            // Сколько места осталось под кнопкой и сверху.
            double below = screen.WorkingArea.Bottom - (point.Y + control.Bounds.Height * scaling);
            double above = point.Y - screen.WorkingArea.Y;
            double room = TipRoom * scaling;
            // Prefer below when it has the full room; otherwise go below only if above is also
            // short and below has at least as much. With scaling 1.5, room is 510 px: below 300
            // and above 200 gives Bottom, while below 300 and above 700 gives Top.
            bool over = below >= room || (above < room && below >= above);
            control.SetValue(ToolTip.PlacementProperty, over ? PlacementMode.Bottom : PlacementMode.Top);
            control.SetValue(ToolTip.VerticalOffsetProperty, over ? +offset : -offset);
        }

        public override void OnFrameworkInitializationCompleted()
        {
            if (this.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                desktop.MainWindow = new MainWindow();
            }
            base.OnFrameworkInitializationCompleted();
        }

        static readonly (string Key, double Value)[] FontSizes =
        {
            ("FontBase",   13),
            ("FontPanel",  12),
            ("FontHeader", 11),
            ("FontButton", 10.5),
            ("FontHint",   9),
            ("FontSwitch", 10.5),
            ("FontCaption", 10.5),
        };

        public static void SetFontStep(int step)
        {
            if (Application.Current == null)
                return;
            // Only the sign of step counts: any positive step adds 1.5, zero adds nothing, and any
            // negative step subtracts 1.
            double delta = step >= 0 ? (step > 0 ? 1.5 : 0d) : -1d;
            // Sizes are always rebuilt from the table, so repeated calls never stack.
            foreach (var (key, value) in FontSizes)
                Application.Current.Resources[key] = value + delta;
            Apply(Scale);
        }

        // Выбираем тему.
        public static void SetTheme(string theme)
        {
            if (Application.Current != null)
                Application.Current.RequestedThemeVariant = theme == "light" ? ThemeVariant.Light : ThemeVariant.Dark;
        }
    }
}
