using System.IO;
using PeldeNor.Util;

namespace PeldeNor.Settings;

/// <summary>
/// Finds the local web bundles of the surfaces (calendar, notes, settings, pet, onboarding). A
/// bundle is a folder "&lt;surface&gt;/index.html" under the serve root beside the program, served to
/// WebView2 at https://{VirtualHost}/&lt;surface&gt;/index.html.
/// </summary>
public static class SurfaceLoader
{
    public const string VirtualHost = "surfaces.lormetro.local";

    /// <summary>
    /// The folder that holds the surface bundles: LORMETRO_SURFACES_DIR when set, else
    /// "Surfaces" beside the program binaries, as PetWebView finds its assets.
    /// </summary>
    public static string ResolveServeRoot(string surface)
    {
        var env = Environment.GetEnvironmentVariable("LORMETRO_SURFACES_DIR");
        return !string.IsNullOrEmpty(env) ? env : Path.Combine(AppContext.BaseDirectory, "Surfaces");
    }

    /// <summary>A file check only, cheap enough for the UI thread.</summary>
    public static bool BundleReady(string surface) =>
        File.Exists(Path.Combine(ResolveServeRoot(surface), surface, "index.html"));

    /// <summary>
    /// The origins a surface's own page loads from: the local bundle's virtual host and the host of
    /// its cloud page. Other documents get no token and no bridge.
    /// </summary>
    public static string[] PageOrigins(string cloudUrl) => new[]
    {
        $"https://{VirtualHost}",
        new Uri(cloudUrl).GetLeftPart(UriPartial.Authority).ToLowerInvariant(),
    };

    public static bool IsPageOrigin(string? url, string cloudUrl) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u)
        && Array.IndexOf(PageOrigins(cloudUrl), u.GetLeftPart(UriPartial.Authority).ToLowerInvariant()) >= 0;

    /// <summary>
    /// No source of surface updates is configured for this program, so the check only logs and
    /// completes. Never throws.
    /// </summary>
    public static Task CheckOtaAsync(string surface)
    {
        Logger.Info($"surface_ota_skipped surface={surface} reason=no_update_source");
        return Task.CompletedTask;
    }
}
