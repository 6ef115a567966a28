/*
 * Declares the events the mapper emits: streamed and final agent text tied to an item id, work
 * steps, token usage, errors with a retry flag, and the end of a turn with its status.
 */
namespace AIHub.Providers.CodexAppServer;
public abstract record AppServerEvent;
public sealed record AgentTextDelta(string ItemId, string Delta) : AppServerEvent;
public sealed record AgentTextFinal(string ItemId, string Text) : AppServerEvent;
public sealed record StepEvent(Core.Models.WorkStep Step) : AppServerEvent;
public sealed record UsageEvent(Core.Models.UsageInfo Usage) : AppServerEvent;
public sealed record ErrorEvent(string Message, string? Kind, bool WillRetry) : AppServerEvent;
public sealed record TurnEnded(string Status, string? ErrorMessage, string? ErrorKind) : AppServerEvent;
