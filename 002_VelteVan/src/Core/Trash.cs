/*
 * Sends a file or folder to the trash. On Windows this is done by the VisualBasic file-system
 * calls with the recycle option. Elsewhere the code fills the freedesktop.org trash itself: it
 * writes a .trashinfo record with the original path and deletion time, then moves the item under
 * the same free name. Empty trashes every entry of a folder one by one.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace VelteVan.Core;

/// <summary>
/// Moves files and folders to the system's trash, so what the route clears can be brought back.
/// </summary>
public static class Trash
{
    public static void Put(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            // Shows no confirmation dialog; only errors open one.
            var both = Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs;
            var bin = Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin;
            if (Directory.Exists(path)) Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(path, both, bin);
            else Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(path, both, bin);
            return;
        }
        // The freedesktop.org trash: the item under files/, where it came from under info/.
        var home = Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } data
            ? data
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
        // The trash is $XDG_DATA_HOME/Trash, or ~/.local/share/Trash when that variable is unset
        // or empty.
        var trash = Path.Combine(home, "Trash");
        Directory.CreateDirectory(Path.Combine(trash, "files"));
        Directory.CreateDirectory(Path.Combine(trash, "info"));
        var full = Path.GetFullPath(path);
        // Trailing separators are trimmed first, so "/a/dir/" still gives the name "dir".
        var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(full));
        // Both info/ and files/ are checked for a taken name. If "a.txt" is taken, the next tries
        // are "a.txt.2", then "a.txt.3".
        var free = name;
        for (var n = 2; File.Exists(Path.Combine(trash, "info", free + ".trashinfo")) || Path.Exists(Path.Combine(trash, "files", free)); n++)
            free = name + "." + n;
        // Each path segment is percent-encoded, so "/tmp/my file" is stored as "/tmp/my%20file".
        // The date is local time without a zone.
        File.WriteAllText(Path.Combine(trash, "info", free + ".trashinfo"),
            "[Trash Info]\nPath=" + string.Join("/", full.Split('/').Select(Uri.EscapeDataString))
            + "\nDeletionDate=" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) + "\n",
            new UTF8Encoding(false));
        var target = Path.Combine(trash, "files", free);
        // Folders go through Move so they can cross disks, and files go through File.Move.
        if (Directory.Exists(full)) Move(full, target);
        else File.Move(full, target);
    }

    /// <summary>Everything inside the folder goes; the folder stays.</summary>
    public static void Empty(string folder)
    {
        if (!Directory.Exists(folder)) return;
        // The entries are listed up front, before any of them is moved out of the folder.
        foreach (var item in Directory.EnumerateFileSystemEntries(folder).ToList()) Put(item);
    }

    /// <summary>A folder move that also works from one disk to another.</summary>
    public static void Move(string from, string to)
    {
        try
        {
            Directory.Move(from, to);
        }
        catch (IOException) when (Path.GetPathRoot(from) is not null)
        {
            // The fallback moves files one by one, then recurses into each subfolder. The emptied
            // source is deleted last.
            Directory.CreateDirectory(to);
            foreach (var file in Directory.EnumerateFiles(from)) File.Move(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (var dir in Directory.EnumerateDirectories(from)) Move(dir, Path.Combine(to, Path.GetFileName(dir)));
            Directory.Delete(from);
        }
    }
}
