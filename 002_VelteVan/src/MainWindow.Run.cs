/*
 * Takes a run from an action button to its outcome: RunNode checks the node, writes its values to
 * a file and starts _runner with the route paths and the thread count. Each output line goes to
 * OnOutput, which logs plain lines and keeps progress, activity and the final finish event.
 * OnFinished combines that event with the exit code and a stop request into the outcome, and may
 * open the result card from the door's CSV table. StopRun asks for a gentle stop first and kills
 * the process later. OnClosing asks before closing during a run, and the close then waits for
 * OnFinished. The fields _finish, _stopAsked, _stopAgain and _closeAfterRun carry the state
 * between these handlers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Threading;
using VelteVan.Core;

namespace VelteVan;

// A run of the door: from an action button to the outcome and the result card.
public partial class MainWindow
{
    private async void RunNode(Node node)
    {
        // One run at a time: the checks below run only while _runner is idle.
        if (_runner.Running)
        {
            SetStatus("Операция уже идёт.");
            return;
        }
        if (node.BlockName.Length > 0)
        {
            Refuse(Lang.F("«{0}» недоступно: {1}", node.Name, node.BlockName));
            return;
        }
        // A node without a page takes the window's values.
        var values = node.Page is { } page ? _store.Of(page) : _store.Window;
        // A field counts toward its minimum only when the page's view has it in sight. Without a
        // view, every field counts.
        Func<Field, bool> inSight = node.Page is not null && _views.TryGetValue(ValueStore.KeyOf(node.Page), out var view)
            ? view.InSight
            : _ => true;
        if (values.TooFew(node, inSight) is { } few)
        {
            Refuse(Lang.F("Отметьте в поле «{0}» не меньше {1}.", few.Name, few.MinSelected));
            return;
        }
        // Direct nodes skip the route check and get empty paths instead of the source and the
        // target.
        if (!node.Direct && RouteRefusal(node) is { } refusal)
        {
            Refuse(refusal);
            return;
        }
        // The question shows the node's Tip, or its About text when Tip is empty.
        if (node.Dangerous && !await Ask(Lang.F("«{0}»: {1}\n\nВыполнить?", node.Name, node.Tip.Length > 0 ? node.Tip : node.About)))
            return;

        try
        {
            Directory.CreateDirectory(Paths.Runtime);
            // The file is named by node id, so each run of the same node overwrites the previous
            // one. It must be written before Start, which passes its path to the door.
            var valuesFile = Path.Combine(Paths.Runtime, "values_" + node.Id + ".json");
            File.WriteAllText(valuesFile, ForDoor(values, node), new UTF8Encoding(false));
            _runner.Start("run", node.Id, node.Direct ? "" : SourcePath, node.Direct ? "" : TargetPath, valuesFile,
                _threads.ToString(CultureInfo.InvariantCulture));
        }
        catch (Exception error)
        {
            // A failure here leaves every run field as it was, so the screen still shows the
            // previous run.
            Refuse(Lang.F("Операция не запущена: {0}", error.Message));
            return;
        }
        // The state resets only after a successful start. Clearing _finish keeps an earlier run's
        // finish event from deciding this run's outcome.
        _runName = node.Name;
        _finish = null;
        _stopAsked = _stopAgain = false;
        _activity = "";
        _started = DateTime.Now;
        AppendLines(["", "===== " + Lang.F("Запуск: {0}", node.Name) + " " + _started.ToString("HH:mm:ss", CultureInfo.InvariantCulture)], false);
        RunNameText.Text = node.Name;
        OutcomeText.Text = "…";
        foreach (var fact in new[] { RunNameText, FactClockText, OutcomeText }) fact.Classes.Set("idle", false);
        FactsRow.IsVisible = true;
        ProgressBar.Value = 0;
        // The bar stays indeterminate until a progress event with a positive total arrives.
        ProgressBar.IsIndeterminate = true;
        ProgressBar.IsVisible = true;
        ActivityText.Text = "";
        ActivityRow.IsVisible = false;
        StopButton.IsVisible = true;
        ShowClock();
        // OnFinished stops this clock and shows the final time.
        _clock.Start();
        SetStatus(Lang.F("Идёт: {0}", node.Name));
    }

    /// <summary>The node's values with those of the boxes beside it, which ride with their host.</summary>
    private static string ForDoor(Values values, Node node)
    {
        // The node and every box on its page whose Beside names it are merged in page order, and a
        // later box overwrites an earlier one's key. DeepClone is needed because a JsonNode can
        // have only one parent.
        var document = new JsonObject();
        foreach (var part in node.Page?.Operations.Where(box => box == node || box.Beside == node.Id) ?? [node])
            foreach (var (key, value) in JsonNode.Parse(values.ForDoor(part))!.AsObject().ToList())
                document[key] = value?.DeepClone();
        return document.ToJsonString();
    }

    private void Refuse(string why)
    {
        AppendLines(["[WARN] " + why], false);
        SetStatus(why);
    }

    private void OnOutput(string line)
    {
        // Lines that are not door events go to the log with their ANSI codes read. Events never
        // reach the log.
        if (DoorEvent.Parse(line) is not { } item)
        {
            AppendLines([line], true);
            return;
        }
        switch (item.Event)
        {
            // Progress with a total of zero is ignored, which avoids dividing by zero. 3 done of
            // 12 gives 25.
            case "progress" when item.Total > 0:
                ProgressBar.IsIndeterminate = false;
                ProgressBar.Value = 100.0 * item.Done / item.Total;
                break;
            case "activity":
                _activity = item.Text;
                ActivityText.Text = item.Text;
                // Empty activity text hides its row.
                ActivityRow.IsVisible = item.Text.Length > 0;
                break;
            case "finish":
                // The finish event is only kept here. OnFinished acts on it.
                _finish = item;
                break;
        }
    }

    private void OnFinished(int code)
    {
        _clock.Stop();
        ShowClock();
        _killTimer?.Stop();
        _againTimer?.Stop();
        StopButton.IsVisible = false;
        ProgressBar.IsVisible = false;
        ActivityRow.IsVisible = false;
        // The door's own word counts; without one the exit code and a stop tell.
        var status = _finish?.Status is { Length: > 0 } said ? said
            : _stopAsked ? "stopped"
            : code == 0 ? "ok" : "failed";
        // A door that says "ok" but exits non-zero counts as failed. A "partial" with exit code 1
        // stays partial.
        if (status == "ok" && code != 0) status = "failed";
        OutcomeText.Text = status switch
        {
            "ok" => "OK",
            "partial" => Lang.T("ЧАСТИЧНО"),
            "stopped" => Lang.T("ОСТАНОВЛЕНО"),
            _ => Lang.T("ОШИБКА"),
        };
        // Only ok and failed get their own colours. Partial, stopped and any unknown status take
        // the warning colour.
        OutcomeText.Foreground = Brush(new Hue(status switch { "ok" => LogTone.Good, "failed" => LogTone.Bad, _ => LogTone.Warn }));
        var summary = _finish?.Summary is { Length: > 0 } text ? text : Lang.F("код выхода {0}", code);
        SetStatus(Lang.F("«{0}»: {1} — {2}", _runName, OutcomeText.Text, summary));
        // The card opens only when the finish event names a report or a table.
        if (_finish is { } finish && (finish.Report.Length > 0 || finish.Table.Length > 0)) ShowResult(finish);
        // A close that waited for the run happens now.
        if (_closeAfterRun) Close();
    }

    /// <summary>First press: the door stops at its next file. A press a few seconds later, or
    /// StopWaitSeconds without an end, ends it at once.</summary>
    private void StopRun()
    {
        if (!_runner.Running) return;
        // A second press within 3 seconds does nothing. After that, or when the kill timer fires,
        // the process is killed.
        if (_stopAsked)
        {
            if (!_stopAgain) return;
            AppendLines(["[GUI] Process killed"], false);
            _runner.Kill();
            return;
        }
        _stopAsked = true;
        _runner.Stop();
        AppendLines(["[GUI] " + Lang.T("Остановка запрошена: дверь остановится на следующем файле.")], false);
        SetStatus("Остановка запрошена: дверь остановится на следующем файле.");
        // Both timers are kept in fields so OnFinished can stop them if the run ends first.
        _againTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _againTimer.Tick += (_, _) => { _againTimer.Stop(); _stopAgain = true; };
        _againTimer.Start();
        _killTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(StopWaitSeconds) };
        _killTimer.Tick += (_, _) =>
        {
            _killTimer.Stop();
            // The run may have ended just before the tick, and a finished process is not killed.
            if (!_runner.Running) return;
            AppendLines(["[GUI] Process killed"], false);
            _runner.Kill();
        };
        _killTimer.Start();
    }

    private void ShowClock()
    {
        var spent = DateTime.Now - _started;
        // Under an hour, 75 seconds shows as "01:15". From an hour on, 3725 seconds shows as
        // "1:02:05".
        ClockText.Text = FactClockText.Text = spent.ToString(spent.TotalHours >= 1 ? @"h\:mm\:ss" : @"mm\:ss", CultureInfo.InvariantCulture);
    }

    private async void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        // The size is saved only for a normal window, and not while Program.Walk is set.
        if (WindowState == WindowState.Normal && !Program.Walk)
        {
            _settings.Width = ClientSize.Width;
            _settings.Height = ClientSize.Height;
            _settings.Save();
        }
        // Closing goes ahead when nothing runs, or when the close is the one OnFinished makes
        // after a stop.
        if (!_runner.Running || _closeAfterRun) return;
        e.Cancel = true;
        // A second close while the question is open is cancelled without a second dialog.
        if (_closeAsking) return;
        _closeAsking = true;
        var stop = await Ask(Lang.F("Идёт «{0}». Остановить операцию и закрыть окно?", _runName));
        _closeAsking = false;
        if (!stop) return;
        _closeAfterRun = true;
        // The run may have ended while the dialog was open, so the window closes at once.
        // Otherwise StopRun is called and OnFinished closes the window.
        if (_runner.Running) StopRun();
        else Close();
    }

    private void WireResult()
    {
        ResultReportButton.Click += (_, _) =>
        {
            // Open has no catch of its own, so a file with no program to open it is reported here.
            try { if (_resultReport.Length > 0) Open(_resultReport); }
            catch (Exception error) { SetStatus(Lang.F("Не открылось: {0}", error.Message)); }
        };
        ResultFolderButton.Click += (_, _) => OpenFolder(_resultFolder);
        ResultCloseButton.Click += (_, _) => ResultCard.IsVisible = false;
    }

    /// <summary>The result card: the summary and the first ResultRows rows of the door's CSV table.</summary>
    private void ShowResult(DoorEvent finish)
    {
        _resultReport = finish.Report;
        // The folder button opens the report's folder, or the table's folder when there is no
        // report.
        _resultFolder = Path.GetDirectoryName(finish.Report.Length > 0 ? finish.Report : finish.Table) ?? "";
        ResultTitle.Text = _runName;
        ResultSummary.Text = finish.Summary;
        ResultReportButton.IsVisible = finish.Report.Length > 0;
        ResultTable.Children.Clear();
        ResultTable.RowDefinitions.Clear();
        ResultTable.ColumnDefinitions.Clear();
        var rows = new List<string[]>();
        try
        {
            if (finish.Table.Length > 0 && File.Exists(finish.Table))
                rows = File.ReadLines(finish.Table).Where(line => line.Length > 0).Take(ResultRows + 1).Select(CsvCells).ToList();
        }
        catch (IOException error)
        {
            SetStatus(Lang.F("Таблица не прочитана: {0}", error.Message));
        }
        // The columns follow the widest row, and shorter rows leave their last cells empty.
        var columns = rows.Count == 0 ? 0 : rows.Max(row => row.Length);
        for (var c = 0; c < columns; c++) ResultTable.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        for (var r = 0; r < rows.Count; r++)
        {
            ResultTable.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            for (var c = 0; c < rows[r].Length; c++)
            {
                // Row 0 is the header and gets its own style.
                var cell = new TextBlock { Text = rows[r][c], Classes = { r == 0 ? "factname" : "num" }, Margin = new Avalonia.Thickness(0, 1, 14, 1) };
                Grid.SetRow(cell, r);
                Grid.SetColumn(cell, c);
                ResultTable.Children.Add(cell);
            }
        }
        ResultScroll.IsVisible = rows.Count > 0;
        ResultCard.IsVisible = true;
    }

    /// <summary>One CSV line: commas part the cells, quotes keep commas and doubled quotes.</summary>
    internal static string[] CsvCells(string line)
    {
        var cells = new List<string>();
        var cell = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            var ch = line[i];
            // Inside quotes a doubled quote adds one quote: "a ""b"", c",d gives the cells a "b",
            // c and d.
            if (quoted && ch == '"' && i + 1 < line.Length && line[i + 1] == '"') { cell.Append('"'); i++; }
            else if (ch == '"') quoted = !quoted;
            else if (ch == ',' && !quoted) { cells.Add(cell.ToString()); cell.Clear(); }
            else cell.Append(ch);
        }
        // The last cell is always added, so an empty line gives one empty cell and "a," gives "a"
        // and "".
        cells.Add(cell.ToString());
        return cells.ToArray();
    }
}
