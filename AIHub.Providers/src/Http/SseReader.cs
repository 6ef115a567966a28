/*
 * Turns a text stream of server-sent events into SseEvent records, one per blank-line-terminated
 * block, holding the event name and the data lines seen since the last boundary. State lives in
 * three locals that are reset after each dispatch. The reader owns the stream, so finishing or
 * abandoning enumeration closes it.
 */
using System.Text;

namespace AIHub.Providers.Http;

/// <summary>A parsed SSE event frame.</summary>
public sealed record SseEvent(string? Event, string Data);

/// <summary>
/// Minimal incremental SSE parser: reads lines until a complete
/// event (blank-line terminated), ignores comments, concatenates multi-line
/// data. The stream is disposed when enumeration ends.
/// </summary>
public static class SseReader
{
    public static async IAsyncEnumerable<SseEvent> ReadAsync(
        Stream stream, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        // Decoding is fixed to UTF-8 rather than guessed from byte-order marks.
        using var reader = new StreamReader(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
            detectEncodingFromByteOrderMarks: false);
        string? eventName = null;
        var data = new StringBuilder();
        // hasData separates "no data line" from "an empty data line": a block with only an event
        // field is dropped, while a bare "data:" yields an event with empty Data.
        bool hasData = false;

        while (true)
        {
            var line = await reader.ReadLineAsync(ct);
            if (line is null)
            {
                // End of stream flushes a pending block even without a trailing blank line.
                if (hasData)
                    yield return new(eventName, data.ToString());
                yield break;
            }
            if (line.Length == 0)
            {
                if (hasData)
                    yield return new(eventName, data.ToString());
                eventName = null;
                data.Clear();
                hasData = false;
                continue;
            }
            if (line[0] == ':')
                continue; // comment / heartbeat
            // A line without a colon is a field name with an empty value. One leading space after
            // the colon is dropped, so "data: hi" and "data:hi" both give "hi".
            var colon = line.IndexOf(':');
            var field = colon < 0 ? line : line[..colon];
            var value = colon < 0 ? "" : line[(colon + 1)..];
            if (value.StartsWith(' '))
                value = value[1..];
            switch (field)
            {
                case "event":
                    eventName = value;
                    break;
                case "data":
                    // Multiple data lines are joined with newlines: "data: a" then "data: b" gives
                    // "a\nb".
                    if (hasData)
                        data.Append('\n');
                    data.Append(value);
                    hasData = true;
                    break;
                // Other fields, such as id or retry, are ignored.
                default:
                    break;
            }
        }
    }
}
