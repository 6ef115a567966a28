/*
 * Turns the embedded catalog JSON, or any given JSON string, into a Catalog. Parse deserializes
 * into nullable DTO records and rejects any schema but the supported one. It then maps each
 * provider and local server, checking required fields and filling defaults. Content problems
 * surface as CatalogFormatException, so one bad entry fails the whole catalog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using AIHub.Core.Models;

namespace AIHub.Core.Catalog;

public static class CatalogLoader
{
    /// <summary>
    /// A missing schema property deserializes as 0 and is rejected like any other mismatch.
    /// </summary>
    public const int SupportedSchema = 1;
    private const string BundledResourceName = "AIHub.Core.catalog.json";

    public static Catalog LoadBundled()
    {
        // A missing resource is reported as InvalidOperationException, not as a catalog format
        // error.
        using var stream = typeof(CatalogLoader).Assembly.GetManifestResourceStream(BundledResourceName)
            ?? throw new InvalidOperationException("Embedded resource AIHub.Core.catalog.json is missing.");
        using var reader = new StreamReader(stream);
        return Parse(reader.ReadToEnd());
    }

    public static Catalog Parse(string json)
    {
        CatalogDto? dto;
        try
        {
            dto = JsonSerializer.Deserialize<CatalogDto>(json, Options);
        }
        catch (JsonException ex)
        {
            throw new CatalogFormatException($"catalog.json を読めません: {ex.Message}");
        }
        // A document that is just the literal null yields a null result here instead of an
        // exception.
        if (dto is null) throw new CatalogFormatException("catalog.json が空です。");
        if (dto.Schema != SupportedSchema)
            throw new CatalogFormatException($"catalog.json の schema {dto.Schema} には対応していません。");

        var providers = (dto.Providers ?? []).Select(ToDefinition).ToList();
        var servers = (dto.LocalServers ?? []).Select(ToServer).ToList();
        return new Catalog(dto.Schema, providers, servers);
    }

    private static ProviderDefinition ToDefinition(ProviderDto p)
    {
        var id = Require(p.Id, "providers[].id");
        var kind = p.Kind ?? throw new CatalogFormatException($"{id}: kind がありません。");
        // Only API providers need a protocol and a base URL; other kinds may omit both.
        if (kind == ProviderKind.Api)
        {
            if (p.Protocol is null) throw new CatalogFormatException($"{id}: protocol がありません。");
            Require(p.BaseUrl, $"{id}.baseUrl");
        }
        return new ProviderDefinition(
            id: id,
            name: Require(p.Name, $"{id}.name"),
            initials: p.Initials ?? id[..Math.Min(2, id.Length)],
            color: p.Color ?? "#6B7280",
            kind: kind,
            protocol: p.Protocol,
            baseUrl: p.BaseUrl,
            defaultModel: p.DefaultModel,
            preferredModels: p.PreferredModels ?? [],
            maxOutputTokens: p.MaxOutputTokens ?? 4096,
            keyUrl: p.KeyUrl,
            billingUrl: p.BillingUrl,
            installUrl: p.InstallUrl,
            executableCandidates: p.ExecutableCandidates ?? [],
            enabledByDefault: p.EnabledByDefault ?? true,
            note: p.Note);
    }

    private static LocalServerDefinition ToServer(LocalServerDto s)
    {
        var id = Require(s.Id, "localServers[].id");
        return new LocalServerDefinition(
            id: id,
            name: Require(s.Name, $"{id}.name"),
            baseUrl: Require(s.BaseUrl, $"{id}.baseUrl"),
            launcherCandidates: s.LauncherCandidates ?? []);
    }

    /// <summary>
    /// A whitespace-only value counts as missing; a valid value is returned untrimmed.
    /// </summary>
    private static string Require(string? value, string what)
        => string.IsNullOrWhiteSpace(value) ? throw new CatalogFormatException($"{what} がありません。") : value;

    /// <summary>
    /// Web defaults give camelCase, case-insensitive property names; enums must be camelCase
    /// strings, since numeric values are refused and end up as a format error.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: false) },
    };

    /// <summary>
    /// Every member is nullable so an absent field reaches the mapping code, which either reports
    /// it by name or applies a default.
    /// </summary>
    private sealed record CatalogDto(int Schema, List<ProviderDto>? Providers, List<LocalServerDto>? LocalServers);
    private sealed record ProviderDto(
        string? Id, string? Name, string? Initials, string? Color, ProviderKind? Kind, ApiProtocol? Protocol,
        string? BaseUrl, string? DefaultModel, List<string>? PreferredModels, int? MaxOutputTokens,
        string? KeyUrl, string? BillingUrl, string? InstallUrl, List<string>? ExecutableCandidates,
        bool? EnabledByDefault, string? Note);
    private sealed record LocalServerDto(string? Id, string? Name, string? BaseUrl, List<string>? LauncherCandidates);
}
