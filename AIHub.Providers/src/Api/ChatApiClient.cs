/*
 * Declares the records exchanged with chat clients: a role-tagged message, a request with model
 * and output limit, and a streamed delta with text and optional usage.
 */
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using AIHub.Core.Models;

namespace AIHub.Providers.Api;

public sealed record ApiMessage(string Role, string Content);
public sealed record ApiChatRequest(string Model, IReadOnlyList<ApiMessage> Messages, int MaxOutputTokens);
public sealed record ApiDelta(string Text, UsageInfo? Usage);
