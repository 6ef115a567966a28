/*
 * Opens the hub page's files, which ship as embedded resources named "ui/<file>" in the given
 * assembly. Resolver maps a request URL on https://app.aihub/ to one of them.
 */
using System.Reflection;

namespace AIHub.Core.Ui;

/// <summary>埋め込みの画面ファイル。</summary>
public sealed class UiResources
{
    private readonly Assembly _assembly;

    public UiResources(Assembly assembly)
    {
        _assembly = assembly;
        Resolver = new UiAssetResolver(assembly.GetManifestResourceNames());
    }

    public UiAssetResolver Resolver { get; }

    public Stream Open(string resourceName) =>
        _assembly.GetManifestResourceStream(resourceName) ?? throw new FileNotFoundException(resourceName);
}
