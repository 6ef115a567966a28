using AIHub.Core.Catalog;
using AIHub.Core.Settings;
using AIHub.Core;
using AIHub.Providers.Api;
using AIHub.Providers.ClaudeCode;
using AIHub.Providers.Setup;

namespace AIHub.Providers;

// Dependency bag for building the provider registry. CliLocatorFor and RunVisible are optional
// and default to null.
public sealed record ProviderRegistryDeps(
    Func<Catalog> Catalog,
    SettingsStore Settings,
    SecretStore Secrets,
    HttpClient Http,
    IHubEvents Events,
    ChatApiClientFactory ApiClients,
    Func<ProviderDefinition, CliLocator> Locator,
    IProcessRunner Runner,
    Action<string> OpenUrl,
    Action<string> OpenLoginConsole,
    Func<string, bool> FileExists,
    Action<string> StartProcess,
    Func<ProviderDefinition, CliLocator>? CliLocatorFor = null,
    Action<string, string>? RunVisible = null);
