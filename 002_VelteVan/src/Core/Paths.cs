using System;
using System.IO;

namespace VelteVan.Core;

/// <summary>
/// The program is portable: everything it keeps lies beside itself.
/// </summary>
public static class Paths
{
    public static string Root { get; } = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);

    /// <summary>The trimmed text of Root/VERSION; null when there is none.</summary>
    public static string? Version { get; } = ReadVersion();

    public static bool Released => Version != null;
    public static string Config => Path.Combine(Root, "config");
    public static string Runtime => Path.Combine(Root, "runtime");
    public static string ProgramLogs => Path.Combine(Root, "logs");
    public static string Shell => Path.Combine(Root, OperatingSystem.IsWindows() ? "VelteVanPs.exe" : "VelteVanPs");
    public static string Door => Path.Combine(Root, "door.ps1");

    private static string? ReadVersion()
    {
        try
        {
            var file = Path.Combine(Root, "VERSION");
            return File.Exists(file) && File.ReadAllText(file).Trim() is { Length: > 0 } text ? text : null;
        }
        catch
        {
            return null;
        }
    }
}
