using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using VelteVan.Core;
using Xunit;

namespace VelteVan.Tests;

public class LanguageTests
{
    [Fact]
    public void LangTranslatesExactTextTemplatesWithTheirPiecesAndLines()
    {
        Lang.Set("en");
        try
        {
            Assert.Equal("Ready.", Lang.T("Готово."));
            Assert.Equal("Source not found: /x/y", Lang.T("Источник не найден: /x/y"));
            Assert.Equal("The door did not answer: The door described no sections.", Lang.T("Дверь не ответила: Дверь не описала ни одного раздела."));
            Assert.Equal("Ready.\nLOG\nнет такого", Lang.T("Готово.\nЖУРНАЛ\nнет такого"));
            Assert.Equal("Tick at least 2 in the field \"Столбцы\".", Lang.F("Отметьте в поле «{0}» не меньше {1}.", "Столбцы", 2));
        }
        finally
        {
            Lang.Set("ru");
        }
        Assert.Equal("Готово.", Lang.T("Готово."));
    }

    [AvaloniaFact]
    public async Task EnglishShowsTheWindowInEnglishAndComesBackOnTheNextStart()
    {
        TestApp.Fresh();
        var window = await TestApp.Started();
        window.LangEn.Press();
        Assert.Equal("Ready.", window.StatusText.Text);
        Assert.StartsWith("What to process", ToolTip.GetTip(window.SourceBox) as string);
        var blocker = Path.Combine(Paths.Runtime, "parallel_settings.json.tmp");
        Directory.CreateDirectory(blocker);
        try
        {
            TestApp.Type(window.ThreadsBox, "5");
            Assert.StartsWith("The thread count was not written: ", window.StatusText.Text);
        }
        finally
        {
            Directory.Delete(blocker);
        }
        window.Close();

        var again = await TestApp.Started();
        Assert.True(again.LangEn.IsChecked);
        Assert.StartsWith("What to process", ToolTip.GetTip(again.SourceBox) as string);
        again.LangRu.Press();
        Assert.StartsWith("Что обрабатывать", ToolTip.GetTip(again.SourceBox) as string);
        Assert.Equal("Готово.", again.StatusText.Text);
        again.Close();
    }

    [Fact]
    public void TheWalkLeavesTheMissesFileEmptyAndEndsByItself()
    {
        TestApp.Fresh("en");
        var misses = Path.Combine(Path.GetTempPath(), "veltevan_misses.txt");
        File.Delete(misses);
        var info = new ProcessStartInfo(Path.Combine(Paths.Root, "VelteVan"), "--walk");
        info.Environment["BRITEREL_I18N_MISSES"] = misses;
        using var walk = Process.Start(info)!;
        Assert.True(walk.WaitForExit(120_000));
        Assert.Equal(0, walk.ExitCode);
        Assert.False(File.Exists(misses), File.Exists(misses) ? File.ReadAllText(misses) : "");
    }
}
