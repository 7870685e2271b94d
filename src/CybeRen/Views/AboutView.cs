/*
 * Builds the "About" page as three stacked cards inside a vertical scroller: the brand lockup with
 * the version and a description, a list of keyboard shortcuts, and buttons that open the program
 * and work folders. The lockup image follows the theme; UpdateLockup swaps its bitmap on theme
 * changes, on attach and once at construction. ShowWork keeps the work-folder note in step with
 * Paths, re-running on Session.Refresh and Lang.Changed. Version is computed once per process from
 * the assembly's informational version.
 */
using System;
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using CybeRen.Core;

namespace CybeRen.Views;

/// <summary>Раздел «О программе»: версия, из чего работает, папки, где что лежит.</summary>
public sealed class AboutView : UserControl
{
    /// <summary>
    /// Kept as a field so UpdateLockup can replace its Source whenever the theme variant changes.
    /// </summary>
    readonly Image _lockup;
    /// <summary>
    /// Created empty; ShowWork fills in its text and visibility.
    /// </summary>
    readonly TextBlock _workNote;

    /// <summary>Версия уже готовой поставки: служебного хвоста после «+» мы не показываем.</summary>
    public static string Version { get; } = MakeVersion();

    public AboutView()
    {
        _lockup = new Image { Width = 189, HorizontalAlignment = HorizontalAlignment.Left, Stretch = Stretch.Uniform };
        _workNote = Ui.Note("");

        // Both events reload the lockup, since the resolved theme variant can change after
        // construction or once the view joins a themed tree.
        ActualThemeVariantChanged += (_, _) => UpdateLockup();
        AttachedToVisualTree += (_, _) => UpdateLockup();

        // Builds one shortcut row: a key-cap style box holding the keys, followed by a caption
        // describing them.
        Border Key(string keys, string what)
        {
            return new Border
            {
                Classes = { "row" },
                Child = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 10,
                    Children =
                    {
                        new Border { Classes = { "kbd" }, Child = new TextBlock { Text = keys, VerticalAlignment = VerticalAlignment.Center } },
                        Ui.Text(what, "caption"),
                    },
                },
            };
        }

        var identity = Ui.Card(Lang.T("О ПРОГРАММЕ"),
            Ui.VStack(8,
                _lockup,
                Ui.Text(Lang.T("CybeRen") + " " + Version, "big"),
                Ui.Note(Lang.T("Считает машины по записям обычных камер: сколько легковых, автобусов и грузовых сделали каждый манёвр. Линии и ворота проводятся на кадре каждой записи, потом очередь считается сама.")),
                Ui.Note(Lang.T("Счёт идёт на этой машине: записи никуда не отправляются. Распознавание — Ultralytics YOLO (AGPL-3.0), видео — FFmpeg. Значки — Lucide (ISC), шрифт — JetBrains Mono (SIL OFL)."))));

        var keysCard = Ui.Card(Lang.T("КЛАВИШИ"),
            Ui.VStack(0,
                Key(Lang.T("Ctrl+1 … Ctrl+8"), Lang.T("разделы по порядку")),
                Key(Lang.T("Ctrl+J"), Lang.T("журнал")),
                Key(Lang.T("F1"), Lang.T("документация")),
                Key(Lang.T("Esc"), Lang.T("из УСТАНОВКИ, НАСТРОЕК и О ПРОГРАММЕ — назад к разделу работы; в КАМЕРЕ — вернуть указатель")),
                Key(Lang.T("Пробел"), Lang.T("КАМЕРА: пустить или остановить видео")),
                Key(Lang.T("← →"), Lang.T("КАМЕРА: кадр назад и вперёд")),
                Key(Lang.T("Page Up  Page Down"), Lang.T("КАМЕРА: предыдущая и следующая запись")),
                Key(Lang.T("Delete"), Lang.T("КАМЕРА: убрать выбранную линию или зону"))));

        var folders = Ui.Card(Lang.T("ПАПКИ"),
            Ui.VStack(8,
                Ui.Wrap(
                    Ui.Btn(Lang.T("ПРОГРАММА"), () => Shell.Open(Paths.Root), null, Lang.T("Папка программы и её настроек."), "folder-open"),
                    Ui.Btn(Lang.T("ЛИНИИ"), () => Shell.Open(Paths.Cameras), null, Lang.T("Расстановки записей: линии, ворота и зоны, по файлу на запись (config\\cameras рабочей папки)."), "folder-open"),
                    Ui.Btn(Lang.T("ИТОГИ СЧЁТА"), () => Shell.Open(Paths.Output), null, Lang.T("По папке на каждую посчитанную запись (output рабочей папки)."), "folder-open"),
                    Ui.Btn(Lang.T("ЖУРНАЛЫ"), () => Shell.Open(Paths.Logs), null, Lang.T("Журнал программы, по файлу на день (logs рабочей папки)."), "folder-open")),
                Ui.Note(Paths.Root),
                _workNote),
            Lang.T("Программа переносная: её настройки лежат в её папке, а список записей, линии, итоги и журналы — в рабочей папке. Рабочая папка выбирается в НАСТРОЙКАХ; пока она не выбрана, это папка самой программы."));
        // Sets the note's initial state before subscribing, so it is correct even if neither event
        // ever fires.
        ShowWork();
        Session.Refresh += ShowWork;
        Lang.Changed += ShowWork;
        // Loads a lockup straight away so the image has a source before the view is attached.
        UpdateLockup();

        // Horizontal scrolling is off, so the content is laid out to the viewer's width and the
        // folder buttons wrap instead of scrolling sideways.
        Content = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = new StackPanel
            {
                Margin = new(14, 12, 18, 14),
                Spacing = 10,
                Children = { identity, keysCard, folders },
            },
        };
    }

    static string MakeVersion()
    {
        // With no informational version attribute this yields an empty string, which MakeVersion
        // returns unchanged.
        var v = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion ?? "";
        // For "1.4.2+9f3c" the '+' is at index 5, so "1.4.2" is returned; a string without '+'
        // comes back whole.
        var cut = v.IndexOf('+');
        return cut < 0 ? v : v[..cut];
    }

    /// <summary>Видна ли дописка про рабочую папку и что в ней — по тому, что задано сейчас.</summary>
    void ShowWork()
    {
        // The text is set even while the note is hidden, so it is already current whenever
        // WorkApart turns true.
        _workNote.IsVisible = Paths.WorkApart;
        _workNote.Text = Lang.F("рабочая папка: {0}", Paths.DataRoot);
    }

    /// <summary>В светлой теме тексты по смыслу темнеют, и логотип идёт под тот же фон.</summary>
    void UpdateLockup()
    {
        // The lockup it replaces is released once the new one is in place.
        var old = _lockup.Source as Bitmap;
        // Load can return null, which leaves the image blank; the previous bitmap is still
        // released.
        _lockup.Source = Load(ActualThemeVariant == ThemeVariant.Light
            ? "Briterel_Lockup_Light_1800.png" : "Briterel_Lockup_Dark_1800.png");
        old?.Dispose();
    }

    static Bitmap? Load(string name)
    {
        // Any failure, such as a missing asset or an image that cannot be decoded, yields null
        // instead of an exception.
        try
        {
            // The asset is read from Assets/brand in the CybeRen assembly; the stream is closed
            // once the Bitmap has been built from it.
            using var asset = AssetLoader.Open(new Uri("avares://CybeRen/Assets/brand/" + name));
            return new Bitmap(asset);
        }
        catch { return null; }
    }
}
