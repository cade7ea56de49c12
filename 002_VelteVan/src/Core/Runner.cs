using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Threading;

namespace VelteVan.Core;

/// <summary>
/// Runs the door: Shell -NoProfile -File Door verb arguments…, in Root. Lines and the end are
/// raised on the UI thread, the end after the last line.
/// </summary>
public sealed class Runner
{
    private Process? _process;

    public event Action<string>? Output;
    public event Action<int>? Finished;

    public bool Running => _process is not null;

    /// <summary>The file that asks the door to stop between files.</summary>
    public static string StopFile => Path.Combine(Paths.Runtime, "stop");

    private static ProcessStartInfo Info(IEnumerable<string> arguments)
    {
        var info = new ProcessStartInfo(Paths.Shell)
        {
            WorkingDirectory = Paths.Root,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var item in new[] { "-NoProfile", "-NonInteractive", "-File", Paths.Door }) info.ArgumentList.Add(item);
        foreach (var item in arguments) info.ArgumentList.Add(item);
        info.Environment["VELTEVAN_STOP"] = StopFile;
        return info;
    }

    public void Start(params string[] arguments)
    {
        if (Running) throw new InvalidOperationException(Lang.T("Операция уже идёт."));
        Directory.CreateDirectory(Paths.Runtime);
        File.Delete(StopFile);
        var process = new Process { StartInfo = Info(arguments), EnableRaisingEvents = true };
        DataReceivedEventHandler line = (_, e) =>
        {
            if (e.Data is { } text) Dispatcher.UIThread.Post(() => Output?.Invoke(text));
        };
        process.OutputDataReceived += line;
        process.ErrorDataReceived += line;
        process.Start();
        _process = process;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        _ = Task.Run(async () =>
        {
            // Waiting without a time-out also waits for both streams to end.
            await process.WaitForExitAsync();
            var code = process.ExitCode;
            process.Dispose();
            Dispatcher.UIThread.Post(() =>
            {
                _process = null;
                Finished?.Invoke(code);
            });
        });
    }

    /// <summary>Soft: the door stops at its next file.</summary>
    public void Stop()
    {
        if (!Running) return;
        Directory.CreateDirectory(Paths.Runtime);
        File.WriteAllText(StopFile, "");
    }

    public void Kill()
    {
        try { _process?.Kill(entireProcessTree: true); }
        catch (InvalidOperationException) { }
    }

    /// <summary>A short call (describe, preview): its output, or an error holding what it wrote to stderr.</summary>
    public static async Task<string> Ask(params string[] arguments)
    {
        using var process = Process.Start(Info(arguments))!;
        var output = process.StandardOutput.ReadToEndAsync();
        var errors = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        if (process.ExitCode != 0)
        {
            var said = (await errors).Trim();
            throw new InvalidOperationException(said.Length > 0 ? said : Lang.F("Код выхода {0}.", process.ExitCode));
        }
        return await output;
    }
}
