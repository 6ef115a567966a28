/*
 * Event records for codex JSON lines: a thread start with its id, agent message text, and a work
 * step.
 */
using System.Text.Json;
using AIHub.Core.Models;

namespace AIHub.Providers.Codex;

public abstract record CodexEvent;

public sealed record CodexThreadStarted(string ThreadId) : CodexEvent;

public sealed record CodexAgentMessage(string Text) : CodexEvent;

public sealed record CodexStep(WorkStep Step) : CodexEvent;
