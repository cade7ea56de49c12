/*
 * Shows a single-folder picker and returns the chosen folder's local path, or null.
 */
using Avalonia.Platform.Storage;

using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace VelteVan.Core;

internal static class PathDialogs
{
    internal static async Task<string?> OpenFolder(IStorageProvider storage, string title, string? current)
    {
        IStorageFolder? start = null;
        try
        {
            // An existing directory is used as given, and any other path falls back to its parent.
            // Any failure here just leaves the dialog without a suggested start.
            string? dir = await Task.Run(() => Directory.Exists(current) ? current : Path.GetDirectoryName(current));
            if (!string.IsNullOrEmpty(dir))
                start = await storage.TryGetFolderFromPathAsync(dir);
        }
        catch { }

        IReadOnlyList<IStorageFolder> folders = await storage.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            SuggestedStartLocation = start
        });
        // Cancelling yields an empty list and so null.
        return folders.Count == 0 ? null : folders[0].TryGetLocalPath();
    }
}
