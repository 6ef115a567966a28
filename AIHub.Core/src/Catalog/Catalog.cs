/*
 * The provider catalog as CatalogLoader hands it on: one definition per provider the registry can
 * build, and the local servers it probes.
 */
using AIHub.Core.Models;

namespace AIHub.Core.Catalog;

/// <summary>
/// As a positional record it compares equal only when both lists are the same objects, since list
/// equality here is by reference.
/// </summary>
public sealed record Catalog(int Schema, IReadOnlyList<ProviderDefinition> Providers, IReadOnlyList<LocalServerDefinition> LocalServers);

/// <summary>
/// Each constructor argument is copied once into a get-only property, so a definition cannot be
/// changed after it is built. Unlike Catalog, this is a class, so two definitions with the same
/// values are still unequal.
/// </summary>
public sealed class ProviderDefinition(
    string id, string name, string initials, string color, ProviderKind kind, ApiProtocol? protocol,
    string? baseUrl, string? defaultModel, IReadOnlyList<string> preferredModels, int maxOutputTokens,
    string? keyUrl, string? billingUrl, string? installUrl, IReadOnlyList<string> executableCandidates,
    bool enabledByDefault, string? note)
{
    public string Id { get; } = id;
    public string Name { get; } = name;
    public string Initials { get; } = initials;
    public string Color { get; } = color;
    public ProviderKind Kind { get; } = kind;
    public ApiProtocol? Protocol { get; } = protocol;
    public string? BaseUrl { get; } = baseUrl;
    public string? DefaultModel { get; } = defaultModel;
    public IReadOnlyList<string> PreferredModels { get; } = preferredModels;
    public int MaxOutputTokens { get; } = maxOutputTokens;
    public string? KeyUrl { get; } = keyUrl;
    public string? BillingUrl { get; } = billingUrl;
    public string? InstallUrl { get; } = installUrl;
    /// <summary>
    /// The list is kept as passed in, so it stays as fixed as the collection the caller supplied.
    /// </summary>
    public IReadOnlyList<string> ExecutableCandidates { get; } = executableCandidates;
    public bool EnabledByDefault { get; } = enabledByDefault;
    public string? Note { get; } = note;
}

/// <summary>
/// Built the same way as ProviderDefinition: get-only properties set once from the constructor.
/// </summary>
public sealed class LocalServerDefinition(string id, string name, string baseUrl, IReadOnlyList<string> launcherCandidates)
{
    public string Id { get; } = id;
    public string Name { get; } = name;
    public string BaseUrl { get; } = baseUrl;
    public IReadOnlyList<string> LauncherCandidates { get; } = launcherCandidates;
}

/// <summary>
/// Carries only a message and no inner exception.
/// </summary>
public sealed class CatalogFormatException(string message) : Exception(message);
