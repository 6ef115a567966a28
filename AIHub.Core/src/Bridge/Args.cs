/*
 * Reads typed values out of a JSON-RPC params object and turns any absent or mistyped field into a
 * HubException with code "badArgs". Has is the shared gate for every reader: a missing property, a
 * JSON null, or params that are not an object all count as absent. So Str, Bool, Obj and Array
 * fail on them, while OptStr returns null.
 */
using System.Text.Json;

namespace AIHub.Core.Bridge;

// args は JSON-RPC の params オブジェクト。取れなければ badArgs（どのボタンから来ても同じ失敗の
// しかた。reject() が ErrorCode を読むように、名前にも既存の規約を合わせる）。
internal static class Args
{
    public static bool Has(JsonElement a, string name) =>
        a.ValueKind == JsonValueKind.Object && a.TryGetProperty(name, out var v) && v.ValueKind is not JsonValueKind.Null;

    public static string Str(JsonElement a, string name) =>
        OptStr(a, name) ?? throw new HubException("badArgs", $"{name} がありません。");

    public static string? OptStr(JsonElement a, string name)
    {
        // A property set to JSON null returns null here rather than a type error, because Has
        // treats null as absent.
        if (!Has(a, name)) return null;
        var v = a.GetProperty(name);
        // No conversion is attempted, so a number such as 5 is rejected instead of becoming "5".
        return v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : throw new HubException("badArgs", $"{name} は文字列です。");
    }

    // 型付き（bool）の取り出し。文字列の"true"は通さない。無ければ badArgs。
    public static bool Bool(JsonElement a, string name)
    {
        if (!Has(a, name)) throw new HubException("badArgs", $"{name} がありません。");
        return a.GetProperty(name).ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => throw new HubException("badArgs", $"{name} は true か false です。"),
        };
    }

    // オブジェクトの取り出し。
    public static JsonElement Obj(JsonElement a, string name) =>
        Has(a, name) && a.GetProperty(name).ValueKind == JsonValueKind.Object
            ? a.GetProperty(name)
            : throw new HubException("badArgs", $"{name} がありません。");

    // 配列の取り出し。無ければ badArgs（Obj/Bool と同じ作法）。
    public static IReadOnlyList<JsonElement> Array(JsonElement a, string name) =>
        Has(a, name) && a.GetProperty(name).ValueKind == JsonValueKind.Array
            ? a.GetProperty(name).EnumerateArray().ToList()
            : throw new HubException("badArgs", $"{name} がありません。");
}
