/*
 * Looks for an installed local model server among the definition's launcher candidates and passes
 * the resolved path to the injected start action. TryStart returns false only when no candidate
 * resolves.
 */
using AIHub.Core.Catalog;

namespace AIHub.Providers.Local;

public sealed class OllamaLauncher(LocalServerDefinition def, Func<string, bool> fileExists, Action<string> start)
{
    /// <summary>Whether Ollama is installed on this machine at all — running it is not the same thing.</summary>
    public bool IsInstalled => Resolve() is not null;

    /// <summary>Starts `ollama serve` in the background if it is installed and not already running. Never blocks.</summary>
    public bool TryStart()
    {
        var path = Resolve();
        if (path is null) return false;
        start(path);
        return true;
    }

    private string? Resolve() => CandidatePaths.Resolve(def.LauncherCandidates, fileExists, null);
}
