/*
 * Finds a provider's command-line tool and reports its version. LocateAsync resolves the
 * definition's executable candidates against the injected file check and PATH value. Only when a
 * path is found does it run the version reader and reduce its output with ParseVersion. Because
 * the checks are injected delegates, the same logic can run against a test file system, and
 * ForCurrentMachine supplies the real ones.
 */
using System.Text.RegularExpressions;

using AIHub.Core.Catalog;
using AIHub.Providers.ClaudeCode;

namespace AIHub.Providers.Setup;

public sealed partial class CliLocator(ProviderDefinition def, Func<string, bool> fileExists,
    Func<string, CancellationToken, Task<string>> readVersion, string? pathEnv)
{
    public ProviderDefinition Definition { get; } = def;

    /// <summary>A locator that looks at the real file system and the current PATH.</summary>
    public static CliLocator ForCurrentMachine(ProviderDefinition def) =>
        new(def, File.Exists, ReadVersionAsync, Environment.GetEnvironmentVariable("PATH"));

    /// <summary>Returns null if the CLI isn't on this machine — never synthesises a fake.</summary>
    public async Task<CliInstall?> LocateAsync(CancellationToken ct)
    {
        var path = CandidatePaths.Resolve(Definition.ExecutableCandidates, fileExists, pathEnv);
        if (path is null) return null;

        // The version reader runs only after a path has resolved, so a missing tool never triggers
        // a version read.
        var raw = await readVersion(path, ct);
        return new CliInstall(path, ParseVersion(raw));
    }

    /// <summary>Pulls the first SemVer-looking run out of a noisy `--version` line. Falls back to "?".</summary>
    public static string ParseVersion(string? raw) => VersionPattern().Match(raw ?? "") is { Success: true } m
        ? m.Value : "?";

    /// <summary>Reads the version output of the CLI at <paramref name="path"/> with the default time limit.</summary>
    public static Task<string> ReadVersionAsync(string path, CancellationToken ct) => ReadVersionAsync(path, ct, null);

    /// <summary>Reads the version output of the CLI at <paramref name="path"/>, waiting at most <paramref name="limit"/>.</summary>
    public static Task<string> ReadVersionAsync(string path, CancellationToken ct, TimeSpan? limit) =>
        ClaudeCodeLocator.ReadVersionAsync(path, ct, limit);

    /// <summary>
    /// Example: "tool 1.2.3-beta (x)" gives "1.2.3-beta", which is digits, at least one dot group,
    /// then suffix characters up to the space. Text without a dotted number, such as "v12", gives
    /// "?".
    /// </summary>
    [GeneratedRegex(@"\d+(\.\d+)+[0-9A-Za-z.\-+]*")]
    private static partial Regex VersionPattern();
}
