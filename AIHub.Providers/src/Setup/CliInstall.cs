using AIHub.Core.Catalog;

namespace AIHub.Providers.Setup;

/// <summary>
/// One detected copy of a provider CLI: the file that was found and the version it reported.
/// </summary>
public sealed record CliInstall(string Path, string Version);
