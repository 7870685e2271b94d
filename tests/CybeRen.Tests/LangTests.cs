using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using CybeRen.Core;
using Xunit;

namespace CybeRen.Tests;

public class LangTests
{
    // English goes through config/i18n.json beside the program: a tree built in code, a composed
    // notice and a string composed at run time from a template and a translated piece.
    [AvaloniaFact]
    public void EnglishComesFromTheDictionary()
    {
        Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, "config", "i18n.json")));
        var save = new Button { Content = "СОХРАНИТЬ" };
        ToolTip.SetTip(save, "Вернуть линии к тому, что записано в файле.");
        var panel = new StackPanel { Children = { new TextBlock { Text = "ЖУРНАЛ" }, save } };
        try
        {
            Lang.Set("en");
            Lang.Walk(panel);
            Assert.Equal("JOURNAL", ((TextBlock)panel.Children[0]).Text);
            Assert.Equal("SAVE", save.Content);
            Assert.Equal("Return the lines to what is saved in the file.", ToolTip.GetTip(save));
            Assert.Equal("a.mp4: file not found — skipped.", Lang.F("{0}: файл не найден — пропущено.", "a.mp4"));
            Assert.Equal("Installing 1/3: WHOLE ENVIRONMENT", Lang.T("Установка 1/3: ОКРУЖЕНИЕ ЦЕЛИКОМ"));
        }
        finally { Lang.Set("ru"); }
        Lang.Walk(panel);
        Assert.Equal("ЖУРНАЛ", ((TextBlock)panel.Children[0]).Text);
    }
}
