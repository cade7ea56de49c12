using Avalonia;

namespace VelteVan.Core;

public static class PixelGrid
{
    /// <summary>
    /// The styles draw thin borders with the "Hairline" thickness: one device pixel at this scaling.
    /// </summary>
    public static void Apply(double scaling)
    {
        if (Application.Current is not { } app || !(scaling > 0)) return;
        app.Resources["Hairline"] = new Thickness(1 / scaling);
    }
}
