/*
 * Maps URLs on the app origin to embedded UI files and content types. "/" is index.html; a path
 * names a file directly; "/user-wallpaper/<name>" names a picked wallpaper in the user's folder.
 */
namespace AIHub.Core.Ui;

/// <summary>解決した埋め込みファイル 1 件。</summary>
public sealed record UiAsset(string ResourceName, string ContentType);

/// <summary>https://app.aihub/ の URL を埋め込みファイルに引き当てる。</summary>
public sealed class UiAssetResolver(IEnumerable<string> resourceNames)
{
    public const string Origin = "https://app.aihub/";
    public const string Prefix = "ui/";
    /// <summary>
    /// The policy allows only this origin for scripts, styles and images, plus data: images and
    /// inline styles. connect-src 'none' blocks every fetch and XHR from the page.
    /// </summary>
    public const string ContentSecurityPolicy =
        "default-src 'self'; img-src 'self' data:; style-src 'self' 'unsafe-inline'; script-src 'self'; connect-src 'none'";

    /// <summary>
    /// Only names under "ui/" are kept. The set's default string comparer is ordinal and
    /// case-sensitive, so "/Index.html" does not match "ui/index.html".
    /// </summary>
    private readonly HashSet<string> _names = resourceNames.Where(n => n.StartsWith(Prefix, StringComparison.Ordinal)).ToHashSet();

    public bool TryResolve(Uri uri, out UiAsset asset)
    {
        asset = null!;
        // Only the path is used after this check, so any query string or fragment has no effect on
        // the result.
        if (uri.GetLeftPart(UriPartial.Authority) + "/" != Origin) return false;
        // Escapes are decoded and leading slashes trimmed. For example, "/app%20main.js" becomes
        // "app main.js" and is looked up as "ui/app main.js".
        var path = Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/');
        var name = Prefix + (path.Length == 0 ? "index.html" : path);
        if (!_names.Contains(name)) return false;
        asset = new UiAsset(name, ContentTypeOf(name));
        return true;
    }

    /// <summary>利用者の壁紙の URL ならファイル名、そうでなければ null。フォルダの外は指せない。</summary>
    public static string? UserWallpaperName(Uri uri)
    {
        const string dir = "/user-wallpaper/";
        if (!uri.AbsoluteUri.StartsWith(Origin, StringComparison.Ordinal) || !uri.AbsolutePath.StartsWith(dir, StringComparison.Ordinal)) return null;
        var name = Uri.UnescapeDataString(uri.AbsolutePath[dir.Length..]);
        // A name with any folder part fails this check. For example, "a/b.png" gives the file name
        // "b.png", which differs from the name, so null is returned.
        return name.Length > 0 && Path.GetFileName(name) == name ? name : null;
    }

    /// <summary>
    /// The extension is lowercased first, so ".PNG" still maps to image/png. Any extension not
    /// listed is sent as application/octet-stream.
    /// </summary>
    public static string ContentTypeOf(string name) => Path.GetExtension(name).ToLowerInvariant() switch
    {
        ".html" => "text/html; charset=utf-8",
        ".js" => "text/javascript; charset=utf-8",
        ".css" => "text/css; charset=utf-8",
        ".svg" => "image/svg+xml",
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".webp" => "image/webp",
        ".ico" => "image/x-icon",
        _ => "application/octet-stream",
    };
}
