/*
 * Sets up application-wide behaviour when Avalonia starts: every control that gets a tooltip
 * receives a shorter show delay and a pointer-enter handler that picks whether its tooltip opens
 * above or below. Ellipses inside a toggle icon presenter are recoloured from the "Tangerine"
 * resource. The desktop lifetime gets the main window, and static helpers change font-size
 * resources and the theme variant at run time.
 */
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
using CybeRen.Views;

namespace CybeRen
{
    public partial class App : Application
    {
        /// <summary>
        /// Tooltip show delay in milliseconds.
        /// </summary>
        const int TipDelay = 1200;
        /// <summary>
        /// Controls taller than this, in device-independent units, keep the default tooltip
        /// placement.
        /// </summary>
        const double TipTallControl = 120;
        // Сколько места на экране нужно подсказке.
        const double TipRoom = 340;
        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
            AddResources();

            // Задержка подсказок.
            ToolTip.TipProperty.Changed.AddClassHandler<Control>((control, _) =>
            {
                control.SetValue(ToolTip.ShowDelayProperty, TipDelay);
                // Пауза между показом подсказок двух соседних элементов.
                // Лишняя. Обнуляем её.
                control.SetValue(ToolTip.BetweenShowDelayProperty, 0);
                // Removing before adding means the tip changing several times still leaves exactly
                // one handler on the control.
                control.PointerEntered -= KeepTipOffThePointer;
                control.PointerEntered += KeepTipOffThePointer;
            });

            Control.LoadedEvent.AddClassHandler<Ellipse>((dot, _) =>
            {
                // Точку ищут по имени её родителя.
                var parent = dot.Parent;
                // Only ellipses whose direct parent is a ContentControl with this name are
                // coloured; if the resource is missing or not a brush, the fill stays unchanged.
                if (parent is ContentControl && parent.Name == "PART_ToggleIconPresenter"
                    && Current?.TryGetResource("Tangerine", Current.ActualThemeVariant, out var resource) == true
                    && resource is IBrush brush)
                {
                    dot.Fill = brush;
                }
            });
        }

        /// <summary>
        /// Runs on each pointer entry, so placement follows the control's current screen position.
        /// </summary>
        static void KeepTipOffThePointer(object sender, PointerEventArgs e)
        {
            Control control  = sender as Control;
            TopLevel topLevel = control != null ? TopLevel.GetTopLevel(control) : null;
            if (topLevel == null) 
                return;
            Screen screen = topLevel.Screens?.ScreenFromVisual(control);
            // Обычное размещение подсказки по умолчанию.
            if (screen == null || control.Bounds.Height > TipTallControl)
            {
                // Стандартное размещение снова работает.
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
            // Below is preferred when it has room; otherwise the side with more space wins.
            // Example at scaling 1: below 200, above 500 gives room 340, so the tooltip goes on
            // top.
            bool placeBelow = below >= room || (above < room && below >= above);
            control.SetValue(ToolTip.PlacementProperty, placeBelow ? PlacementMode.Bottom : PlacementMode.Top);
            control.SetValue(ToolTip.VerticalOffsetProperty, placeBelow ? +offset : -offset);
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
            // Any positive step adds 1.5, zero restores the base sizes, and any negative step
            // subtracts 1; for example, step 2 makes FontBase 14.5.
            double delta = step >= 0 ? (step > 0 ? 1.5 : 0d) : -1d;
            foreach (var (key, value) in FontSizes)
                Application.Current.Resources[key] = value + delta;
            PixelGrid.Apply(PixelGrid.Scale);
        }

        // Выбираем тему.
        public static void SetTheme(string theme)
        {
            // Any value other than "light", including null, selects Dark.
            if (Application.Current != null)
                Application.Current.RequestedThemeVariant = theme == "light" ? ThemeVariant.Light : ThemeVariant.Dark;
        }
    }
}
