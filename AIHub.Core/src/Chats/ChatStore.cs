/*
 * Keeps chats, their turns and replies, each chat's provider state and the prompt library in one
 * SQLite file. Chat, turn and reply writes are skipped while the recordHistory delegate says no,
 * though their new ids are still returned; prompts are always kept. Steps, usage and targets are
 * stored as JSON text, times as Unix milliseconds from the TimeProvider.
 */
using System.Text.Json;
using AIHub.Core.Models;
using Microsoft.Data.Sqlite;

namespace AIHub.Core.Chats;

/// <summary>チャット一覧の 1 行。</summary>
public sealed record ChatSummary(string Id, string Title, bool Pinned, bool Archived,
    DateTimeOffset CreatedAt, DateTimeOffset UpdatedAt);

/// <summary>会話と定型文のデータベース。</summary>
public sealed class ChatStore : IDisposable
{
    /// <summary>
    /// A single connection is shared by every method. _gate wraps each command, so calls from
    /// several threads run one at a time.
    /// </summary>
    private readonly SqliteConnection _db;
    /// <summary>
    /// Called again on every history write, so turning recording on or off takes effect at the next
    /// write.
    /// </summary>
    private readonly Func<bool> _recordHistory;
    private readonly TimeProvider _time;
    private readonly object _gate = new();

    public ChatStore(string dbFile, Func<bool> recordHistory, TimeProvider time)
    {
        _recordHistory = recordHistory;
        _time = time;
        // Microsoft.Data.Sqlite creates the file when it is missing, because read-write-create is
        // its default mode.
        _db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dbFile }.ToString());
        _db.Open();
        // IF NOT EXISTS lets an existing file keep its data. No foreign keys are declared, so the
        // links from turns to chats and from replies to turns are kept only by this class; Delete
        // removes child rows by hand.
        Exec("""
            CREATE TABLE IF NOT EXISTS chats (id TEXT PRIMARY KEY, title TEXT NOT NULL, pinned INTEGER NOT NULL DEFAULT 0,
                archived INTEGER NOT NULL DEFAULT 0, created_at INTEGER NOT NULL, updated_at INTEGER NOT NULL);
            CREATE TABLE IF NOT EXISTS turns (id TEXT PRIMARY KEY, chat_id TEXT NOT NULL, prompt TEXT NOT NULL,
                targets TEXT NOT NULL, created_at INTEGER NOT NULL);
            CREATE TABLE IF NOT EXISTS replies (id TEXT PRIMARY KEY, turn_id TEXT NOT NULL, provider TEXT NOT NULL,
                model TEXT, text TEXT NOT NULL DEFAULT '', steps TEXT NOT NULL DEFAULT '[]', usage TEXT,
                status TEXT NOT NULL, duration_ms INTEGER NOT NULL DEFAULT 0, saved INTEGER NOT NULL DEFAULT 0,
                created_at INTEGER NOT NULL);
            CREATE TABLE IF NOT EXISTS provider_states (chat_id TEXT NOT NULL, provider TEXT NOT NULL, model TEXT,
                session_id TEXT, working_dir TEXT NOT NULL, permission TEXT NOT NULL, PRIMARY KEY (chat_id, provider));
            CREATE TABLE IF NOT EXISTS prompts (id TEXT PRIMARY KEY, title TEXT NOT NULL, body TEXT NOT NULL,
                category TEXT NOT NULL, sort_order INTEGER NOT NULL);
            """);
    }

    /// <summary>
    /// The id is returned even when recording is off and nothing was written, so GetSummary or
    /// GetChat for it then gives null.
    /// </summary>
    public string CreateChat(string title)
    {
        var id = NewId();
        var now = Now();
        // Both times share $now, so a new chat starts with created_at equal to updated_at.
        History("INSERT INTO chats (id, title, created_at, updated_at) VALUES ($id, $title, $now, $now)",
            ("$id", id), ("$title", title), ("$now", now));
        return id;
    }

    public string AddTurn(string chatId, string prompt, IReadOnlyList<string> targets)
    {
        var id = NewId();
        var now = Now();
        // Both statements run in one command. Bumping updated_at moves the chat up in ListChats,
        // which sorts by that column.
        History("""
            INSERT INTO turns (id, chat_id, prompt, targets, created_at) VALUES ($id, $chat, $prompt, $targets, $now);
            UPDATE chats SET updated_at = $now WHERE id = $chat
            """, ("$id", id), ("$chat", chatId), ("$prompt", prompt), ("$targets", ToJson(targets)), ("$now", now));
        return id;
    }

    public string AddReply(string turnId, string provider, string model)
    {
        var id = NewId();
        // A new reply starts as Streaming. Its text and steps take the table defaults ('' and
        // '[]') until CompleteReply fills them, and the chat's updated_at is left as it is.
        History("INSERT INTO replies (id, turn_id, provider, model, status, created_at) VALUES ($id, $turn, $provider, $model, $status, $now)",
            ("$id", id), ("$turn", turnId), ("$provider", provider), ("$model", model),
            ("$status", ReplyStatus.Streaming.ToString()), ("$now", Now()));
        return id;
    }

    /// <summary>
    /// A null usage is stored as SQL NULL. If the reply row was never written, the update matches
    /// no row and does nothing.
    /// </summary>
    public void CompleteReply(string replyId, string text, IReadOnlyList<WorkStep> steps, UsageInfo? usage,
        ReplyStatus status, long durationMs) =>
        History("UPDATE replies SET text = $text, steps = $steps, usage = $usage, status = $status, duration_ms = $ms WHERE id = $id",
            ("$id", replyId), ("$text", text), ("$steps", ToJson(steps)), ("$usage", usage is null ? null : ToJson(usage)),
            ("$status", status.ToString()), ("$ms", durationMs));

    /// <summary>その会話でそのプロバイダーが答え終えたやりとり（古い順）。</summary>
    public IReadOnlyList<ChatTurn> GetHistory(string chatId, string providerId) => Query(
        """
        SELECT t.prompt, r.text FROM turns t JOIN replies r ON r.turn_id = t.id
        WHERE t.chat_id = $chat AND r.provider = $provider AND r.status = $done ORDER BY t.rowid
        """, r => new ChatTurn(r.GetString(0), r.GetString(1)),
        ("$chat", chatId), ("$provider", providerId), ("$done", ReplyStatus.Done.ToString()));

    /// <summary>
    /// The (chat_id, provider) primary key allows at most one row, so FirstOrDefault gives that row
    /// or null. The permission is parsed by name, so a stored name that is not a CodePermission
    /// member throws.
    /// </summary>
    public ChatProviderState? GetProviderState(string chatId, string providerId) => Query(
        "SELECT model, session_id, working_dir, permission FROM provider_states WHERE chat_id = $chat AND provider = $provider",
        r => new ChatProviderState(chatId, providerId, Text(r, 0)!, r.IsDBNull(1) ? null : r.GetString(1),
            r.GetString(2), Enum.Parse<CodePermission>(r.GetString(3))),
        ("$chat", chatId), ("$provider", providerId)).FirstOrDefault();

    /// <summary>
    /// A null WorkingDir is stored as "" because the column is NOT NULL, so reading it back gives
    /// "" and not null. This also goes through History, so nothing is written while recording is
    /// off.
    /// </summary>
    public void UpsertProviderState(ChatProviderState s) => History(
        """
        INSERT INTO provider_states (chat_id, provider, model, session_id, working_dir, permission)
        VALUES ($chat, $provider, $model, $session, $dir, $permission)
        ON CONFLICT (chat_id, provider) DO UPDATE SET model = $model, session_id = $session, working_dir = $dir, permission = $permission
        """, ("$chat", s.ChatId), ("$provider", s.Provider), ("$model", s.Model), ("$session", s.SessionId),
        ("$dir", s.WorkingDir ?? ""), ("$permission", s.Permission.ToString()));

    /// <summary>
    /// The WHERE clause is appended to the shared SELECT, so the column order still matches
    /// Summary.
    /// </summary>
    public ChatSummary? GetSummary(string chatId) =>
        Query(SummarySql + " WHERE id = $id", Summary, ("$id", chatId)).FirstOrDefault();

    /// <summary>ピン留めを先に、新しく動いた順。</summary>
    public IReadOnlyList<ChatSummary> ListChats() =>
        Query(SummarySql + " ORDER BY pinned DESC, updated_at DESC, rowid DESC", Summary);

    /// <summary>
    /// Returns null when the chat row is missing. Otherwise it runs two separate queries, each
    /// under its own lock, so the result is not one atomic snapshot.
    /// </summary>
    public ChatDetail? GetChat(string chatId)
    {
        if (GetSummary(chatId) is not { } summary) return null;
        // Replies are read first and grouped by turn id. Ordering by rowid keeps insertion order
        // within each turn.
        var replies = Query(
            """
            SELECT r.id, r.turn_id, r.provider, r.model, r.text, r.steps, r.usage, r.status, r.duration_ms, r.saved, r.created_at
            FROM replies r JOIN turns t ON t.id = r.turn_id WHERE t.chat_id = $chat ORDER BY r.rowid
            """,
            r => new StoredReply(r.GetString(0), r.GetString(1), r.GetString(2), Text(r, 3)!, r.GetString(4),
                FromJson<List<WorkStep>>(r.GetString(5)), r.IsDBNull(6) ? null : FromJson<UsageInfo>(r.GetString(6)),
                Enum.Parse<ReplyStatus>(r.GetString(7)), r.GetInt64(8), r.GetInt64(9) != 0, Time(r.GetInt64(10))),
            ("$chat", chatId)).ToLookup(r => r.TurnId);
        // Looking up a turn that has no replies gives an empty sequence, so that turn gets an
        // empty list instead of an error.
        var turns = Query("SELECT id, prompt, targets, created_at FROM turns WHERE chat_id = $chat ORDER BY rowid",
            r => new StoredTurn(r.GetString(0), r.GetString(1), FromJson<List<string>>(r.GetString(2)),
                Time(r.GetInt64(3)), replies[r.GetString(0)].ToList()),
            ("$chat", chatId));
        return new ChatDetail(summary.Id, summary.Title, turns);
    }

    /// <summary>
    /// Rename, SetPinned and SetArchived call Exec directly, so they are written even while history
    /// recording is off. They leave updated_at unchanged, so the chat keeps its place in ListChats.
    /// </summary>
    public void Rename(string chatId, string title) =>
        Exec("UPDATE chats SET title = $title WHERE id = $id", ("$id", chatId), ("$title", title));

    /// <summary>
    /// The bool is stored as 0 or 1; Summary reads any non-zero value as true.
    /// </summary>
    public void SetPinned(string chatId, bool pinned) =>
        Exec("UPDATE chats SET pinned = $on WHERE id = $id", ("$id", chatId), ("$on", pinned));

    public void SetArchived(string chatId, bool archived) =>
        Exec("UPDATE chats SET archived = $on WHERE id = $id", ("$id", chatId), ("$on", archived));

    /// <summary>会話と、そのやりとり・返答・プロバイダーの状態をまとめて消す。</summary>
    public void Delete(string chatId) => Exec(
        """
        DELETE FROM replies WHERE turn_id IN (SELECT id FROM turns WHERE chat_id = $id);
        DELETE FROM turns WHERE chat_id = $id;
        DELETE FROM provider_states WHERE chat_id = $id;
        DELETE FROM chats WHERE id = $id
        """, ("$id", chatId));

    /// <summary>
    /// Like the other flag setters, this writes whatever the recording setting is.
    /// </summary>
    public void SetSaved(string replyId, bool saved) =>
        Exec("UPDATE replies SET saved = $on WHERE id = $id", ("$id", replyId), ("$on", saved));

    /// <summary>
    /// Prompts with equal sort_order fall back to insertion order.
    /// </summary>
    public IReadOnlyList<PromptItem> ListPrompts() => Query(
        "SELECT id, title, body, category, sort_order FROM prompts ORDER BY sort_order, rowid",
        r => new PromptItem(r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetInt32(4)));

    /// <summary>Id が空なら新しい番号で足し、あれば置き換える。</summary>
    public PromptItem SavePrompt(PromptItem p)
    {
        // An empty Id gets a fresh one through a record copy; the caller's instance is left
        // unchanged.
        var saved = p.Id.Length == 0 ? p with { Id = NewId() } : p;
        // Prompts bypass History, so the library is kept even while chat recording is off.
        Exec("""
            INSERT INTO prompts (id, title, body, category, sort_order) VALUES ($id, $title, $body, $category, $order)
            ON CONFLICT (id) DO UPDATE SET title = $title, body = $body, category = $category, sort_order = $order
            """, ("$id", saved.Id), ("$title", saved.Title), ("$body", saved.Body), ("$category", saved.Category),
            ("$order", saved.SortOrder));
        return saved;
    }

    /// <summary>
    /// Deleting an unknown id matches no row and does nothing.
    /// </summary>
    public void DeletePrompt(string id) => Exec("DELETE FROM prompts WHERE id = $id", ("$id", id));

    /// <summary>
    /// After Dispose every method fails, because they all use the closed connection.
    /// </summary>
    public void Dispose() => _db.Dispose();

    private const string SummarySql = "SELECT id, title, pinned, archived, created_at, updated_at FROM chats";

    /// <summary>
    /// The column positions follow SummarySql, so the query and this mapping must change together.
    /// </summary>
    private static ChatSummary Summary(SqliteDataReader r) => new(r.GetString(0), r.GetString(1),
        r.GetInt64(2) != 0, r.GetInt64(3) != 0, Time(r.GetInt64(4)), Time(r.GetInt64(5)));

    /// <summary>モデルを選んでいないときは null のまま。</summary>
    private static string? Text(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetString(i);

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens.
    /// </summary>
    private static string NewId() => Guid.NewGuid().ToString("N");
    /// <summary>
    /// Every timestamp comes from the given TimeProvider, so a fixed provider gives fixed stored
    /// times.
    /// </summary>
    private long Now() => _time.GetUtcNow().ToUnixTimeMilliseconds();
    private static DateTimeOffset Time(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms);
    /// <summary>
    /// Default serializer options are used here, not BridgeDispatcher.Json. Stored JSON therefore
    /// keeps PascalCase names and enums as numbers, and FromJson reads it back with the same
    /// defaults.
    /// </summary>
    private static string ToJson<T>(T value) => JsonSerializer.Serialize(value);
    private static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json)!;

    /// <summary>履歴を残す設定のときだけ書く。</summary>
    private void History(string sql, params (string Name, object? Value)[] args)
    {
        // The delegate is asked on each write, not once when the store is built.
        if (_recordHistory()) Exec(sql, args);
    }

    private void Exec(string sql, params (string Name, object? Value)[] args)
    {
        // The lock covers building and running the command, so no two commands share the
        // connection at once.
        lock (_gate) Command(sql, args).ExecuteNonQuery();
    }

    /// <summary>
    /// All rows are read into a list before the lock is released. map therefore runs under the
    /// lock, and the caller never holds an open reader.
    /// </summary>
    private List<T> Query<T>(string sql, Func<SqliteDataReader, T> map, params (string Name, object? Value)[] args)
    {
        lock (_gate)
        {
            using var reader = Command(sql, args).ExecuteReader();
            var list = new List<T>();
            while (reader.Read()) list.Add(map(reader));
            return list;
        }
    }

    private SqliteCommand Command(string sql, (string Name, object? Value)[] args)
    {
        var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        // A null value becomes DBNull.Value so it is written as SQL NULL.
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd;
    }
}
