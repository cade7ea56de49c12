/*
 * Drives the headless main window through whole runs: each test resets settings and the shared
 * input/output folders with TestApp.Fresh and TestApp.Images, presses controls found by name, and
 * polls with TestApp.Until, which pumps the UI dispatcher while the child processes work. The
 * tests then check the output folder, the terminal text read back by TestApp.Log, the outcome and
 * status texts and whether the stop button is shown. The last test needs no window: it checks
 * DoorEvent parsing, the stateful Ansi colour splitter and MainWindow.CsvCells.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using VelteVan.Core;
using Xunit;

namespace VelteVan.Tests;

public class RunTests
{
    [AvaloniaFact]
    public async Task ConvertRunsFromTheActionButtonToTheOutcome()
    {
        TestApp.Fresh();
        TestApp.Images(3);
        var window = await TestApp.Started();
        // Index 1 is the second format entry; the test expects .jpg files, so it depends on the
        // order of that combo box.
        window.Named<ComboBox>("field_format").SelectedIndex = 1;
        window.Named<Button>("run_convert").Press();
        // The stop button must already show right after the click, before any dispatcher pumping.
        Assert.True(window.StopButton.IsVisible);
        await TestApp.Until(() => window.OutcomeText.Text == "OK");
        Assert.Equal(3, Directory.GetFiles(Path.Combine(Paths.Root, "output"), "*.jpg").Length);
        // The summary line counts done files against the total, here 3 of 3.
        Assert.Contains("===== OK: 3 of 3 files done", TestApp.Log(window));
        Assert.False(window.StopButton.IsVisible);
        Assert.Contains("OK", window.StatusText.Text);
        window.Close();
    }

    [AvaloniaFact]
    public async Task TheAuditShowsItsTableAndTooFewColumnsRefuseTheRun()
    {
        TestApp.Fresh();
        TestApp.Images(3);
        var window = await TestApp.Started();
        window.Named<ToggleButton>("section_checks").Press();
        // With every column box cleared, the audit is refused: the status names the "Столбцы"
        // field and no run starts, so the stop button stays hidden.
        foreach (var box in window.Named<WrapPanel>("field_columns").Children.OfType<CheckBox>()) box.IsChecked = false;
        window.Named<Button>("run_audit").Press();
        Assert.Contains("Столбцы", window.StatusText.Text);
        Assert.False(window.StopButton.IsVisible);

        // Checking only the last box is enough for the audit to run.
        window.Named<WrapPanel>("field_columns").Children.OfType<CheckBox>().Last().IsChecked = true;
        window.Named<Button>("run_audit").Press();
        await TestApp.Until(() => window.ResultCard.IsVisible);
        Assert.Equal("3 of 3 files done", window.ResultSummary.Text);
        var cells = window.ResultTable.Children.OfType<TextBlock>().Select(cell => cell.Text).ToList();
        Assert.Equal(["file", "bytes", "pic00.png"], cells.Take(3));
        // Eight cells are two header cells ("file", "bytes") plus three files times two cells, so
        // each of the three input files gives one row.
        Assert.Equal(8, cells.Count);
        window.ResultCloseButton.Press();
        Assert.False(window.ResultCard.IsVisible);
        window.Close();
    }

    [AvaloniaFact]
    public async Task StopEndsTheRunAtTheNextFile()
    {
        TestApp.Fresh();
        // Thirty pictures 1600 to 1629 pixels wide make the run long enough for the stop to land
        // between files.
        TestApp.Images(30, 1600);
        var window = await TestApp.Started();
        window.Named<Button>("run_convert").Press();
        await TestApp.Until(() => window.ProgressBar.Value > 0);
        window.StopButton.Press();
        await TestApp.Until(() => !window.StopButton.IsVisible);
        Assert.Equal("ОСТАНОВЛЕНО", window.OutcomeText.Text);
        Assert.Contains("===== STOPPED:", TestApp.Log(window));
        // At least one file finished before the stop and not all 30 did, so the run ended early
        // but not at once.
        Assert.InRange(Directory.GetFiles(Path.Combine(Paths.Root, "output")).Length, 1, 29);
        window.Close();
    }

    [AvaloniaFact]
    public async Task ASecondStopAFewSecondsLaterEndsTheRunAtOnce()
    {
        TestApp.Fresh();
        var input = TestApp.Images(0);
        // One large 4000x4000 picture, resized to 150% and sharpened, keeps a single file busy, so
        // a stop that waits for the next file cannot end the run.
        System.Diagnostics.Process.Start("convert-im6.q16", ["-size", "4000x4000", "plasma:fractal", Path.Combine(input, "big.png")])!.WaitForExit();
        var window = await TestApp.Started();
        window.Named<ToggleButton>("page_resize").Press();
        window.Named<NumericUpDown>("field_percent").Value = 150;
        window.Named<DockPanel>("field_sharpen").Children.OfType<Slider>().Single().Value = 2;
        window.Named<Button>("run_resize").Press();
        await TestApp.Until(() => window.ActivityRow.IsVisible);
        window.StopButton.Press();
        // The test expects two quick presses not to end the run: after 3.5 seconds the stop button
        // still shows.
        window.StopButton.Press();
        var later = System.DateTime.Now.AddSeconds(3.5);
        await TestApp.Until(() => System.DateTime.Now > later);
        Assert.True(window.StopButton.IsVisible);
        // A press a few seconds later kills the process, which the log reports as "[GUI] Process
        // killed", within 20 seconds.
        window.StopButton.Press();
        await TestApp.Until(() => !window.StopButton.IsVisible, 20);
        Assert.Contains("[GUI] Process killed", TestApp.Log(window));
        Assert.Equal("ОСТАНОВЛЕНО", window.OutcomeText.Text);
        window.Close();
    }

    [AvaloniaFact]
    public async Task ClosingDuringARunAsksThenStopsAndCloses()
    {
        TestApp.Fresh();
        TestApp.Images(30, 1600);
        var window = await TestApp.Started();
        var closed = false;
        window.Closed += (_, _) => closed = true;
        window.Named<Button>("run_convert").Press();
        await TestApp.Until(() => window.ProgressBar.Value > 0);
        // Closing during a run does not close the window; it opens an owned question window
        // instead.
        window.Close();
        await TestApp.Until(() => window.OwnedWindows.Count > 0);
        Assert.False(closed);
        ((Window)window.OwnedWindows[0]).Named<Button>("ask_yes").Press();
        // The question window's ask_yes button was pressed on the line before; the run is then
        // stopped and the window closes.
        await TestApp.Until(() => closed);
        Assert.Contains("===== STOPPED:", TestApp.Log(window));
    }

    [Fact]
    public void DoorEventsAndAnsiColoursAreReadByTheirRules()
    {
        // Lines without the door prefix, and door lines with broken JSON, both give null.
        Assert.Null(DoorEvent.Parse("[OK] file.png"));
        Assert.Null(DoorEvent.Parse("::door {broken"));
        var finish = DoorEvent.Parse("::door {\"event\":\"finish\",\"status\":\"partial\",\"summary\":\"2 of 3\",\"table\":\"t.csv\"}")!;
        // A field missing from the JSON, here report, comes back as an empty string, not null.
        Assert.Equal(("finish", "partial", "2 of 3", "t.csv", ""), (finish.Event, finish.Status, finish.Summary, finish.Table, finish.Report));
        Assert.Equal((3, 10), (DoorEvent.Parse("::door {\"event\":\"progress\",\"done\":3,\"total\":10}")!.Done, 10));

        var ansi = new Ansi();
        // Code 31 gives the Bad tone and code 0 brings back Plain for the rest of the line.
        Assert.Equal([("plain ", LogTone.Plain), ("red", LogTone.Bad), (" end", LogTone.Plain)],
            ansi.Split("plain \u001b[31mred\u001b[0m end").Select(p => (p.Text, p.Hue.Tone)));
        // Text after the reset still has the Good tone when the line starts with a green [OK].
        Assert.Equal([("[OK]", LogTone.Good), (" a.png", LogTone.Good)], ansi.Split("\u001b[32m[OK]\u001b[0m a.png").Select(p => (p.Text, p.Hue.Tone)));
        // Ansi keeps its colour between calls: the bold yellow set here colours the start of the
        // next line Warn until the bare reset.
        ansi.Split("\u001b[1;33mwarning starts");
        Assert.Equal([("goes on", LogTone.Warn), (" here", LogTone.Plain)], ansi.Split("goes on\u001b[m here").Select(p => (p.Text, p.Hue.Tone)));
        // A 256-colour code 38;5;31 leaves the text Plain; its 31 is not read as red.
        Assert.Equal([("x", LogTone.Plain)], ansi.Split("\u001b[38;5;31mx").Select(p => (p.Text, p.Hue.Tone)));
        // Quoted cells keep their commas, a doubled quote becomes one quote, and a trailing comma
        // gives a final empty cell.
        Assert.Equal(["a", "b,c", "say \"hi\"", ""], MainWindow.CsvCells("a,\"b,c\",\"say \"\"hi\"\"\","));
    }
}
