/*
 * The refusal a bridge handler throws on purpose: Code is the short machine name the page reads
 * (badArgs, notFound, busy or a notice code) and Message is the sentence shown to the user.
 */
namespace AIHub.Core;

public sealed class HubException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}
