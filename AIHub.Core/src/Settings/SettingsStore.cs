/*
 * Reads and writes HubSettings as indented JSON under one lock shared by Load, Save and Update.
 * Load returns defaults when the file is missing. On malformed JSON, Load moves the file aside as
 * .broken and returns defaults, so the next Save starts a clean file. Save writes a temp file and
 * moves it over the target.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AIHub.Core.Settings;

/// <summary>設定の JSON を読み書きする。</summary>
public sealed class SettingsStore
{
    AppPaths paths;
    readonly object _gate = new();

    public SettingsStore(AppPaths paths) => this.paths = paths;

    public HubSettings Load()
    {
        lock (_gate)
        {
            var file = paths.SettingsFile;
            // A missing file is not created here; defaults are only written once Save runs.
            if (!File.Exists(file)) return new HubSettings();
            try
            {
                // A literal null in the file also yields defaults.
                return JsonSerializer.Deserialize<HubSettings>(File.ReadAllText(file), JsonOptions) ?? new HubSettings();
            }
            catch (JsonException)
            {
                // 壊れたファイルは .broken に退避し、初期値に戻す。
                File.Move(file, file + ".broken", overwrite: true);
                return new HubSettings();
            }
        }
    }

    /// <summary>読みから書きまでを一つのロックで包む。同時に走ると、片方の変更が消えるため。</summary>
    public HubSettings Update(Func<HubSettings, HubSettings> change)
    {
        lock (_gate)
        {
            // Load and Save take _gate again; a C# lock is re-entrant for the same thread, so this
            // does not deadlock.
            var next = change(Load());
            Save(next);
            return next;
        }
    }

    public void Save(HubSettings settings)
    {
        lock (_gate)
        {
            var file = paths.SettingsFile;
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // 一時ファイルから置き換える。書き込み中に落ちても設定ファイルは壊れない。
            var tmp = file + ".tmp";
            // If writing the temp file fails, the existing settings file is left untouched.
            File.WriteAllText(tmp, JsonSerializer.Serialize(settings, JsonOptions));
            File.Move(tmp, file, overwrite: true);
        }
    }

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, and the enum
    /// converter writes camelCase names while still accepting integers on read.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) },
    };
}
