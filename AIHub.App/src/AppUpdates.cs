/*
 * Checks for a newer release, downloads it in the background, and publishes every state change as
 * an "updates.status" event. RunAutoAsync waits once, then loops and calls CheckNowAsync while the
 * enabled callback allows it. A found update starts DownloadAsync without awaiting it; that method
 * reports progress through Set and stores the release in _ready, and only after that does
 * ApplyAppUpdate have something to apply before it exits. _downloading, guarded by _lock, lets
 * only one check-or-download run at a time.
 */
using System.Reflection;
using AIHub.Core;
using AIHub.Core.Bridge;
using Velopack;

namespace AIHub.App;

/// <summary>本体の更新。Velopack がフィードから差分を受け取る。</summary>
/// <remarks>
/// 立ち上げてから <see cref="FirstCheck"/> でひと確かめし、以後 <see cref="Interval"/> ごとに確かめる。
/// 見つかったら裏で受け取り、進み具合と準備ができたことを知らせる。
/// </remarks>
internal sealed class AppUpdates : IUpdatesFacade
{
    /// <summary>フィードの置き場。</summary>
    public const string FeedUrl = "https://aihub.example/updates";
    private static readonly TimeSpan FirstCheck = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan Interval = TimeSpan.FromHours(6);

    private readonly UpdateManager _mgr = new(FeedUrl);
    private readonly IHubEvents _events;
    private readonly Action<string> _log;
    private readonly Action _exit;
    private readonly object _lock = new();
    /// <summary>
    /// Covers both the check and the download; it is set under _lock in CheckNowAsync and cleared
    /// on every way out: failed check, no update, or end of download.
    /// </summary>
    private bool _downloading;
    /// <summary>
    /// Written only after a download completes; once non-null, CheckNowAsync stops checking for the
    /// rest of the run.
    /// </summary>
    private UpdateInfo? _ready;

    public AppUpdates(IHubEvents events, Action<string> log, Action exit)
    {
        _events = events;
        _log = log;
        _exit = exit;
        // Outside an installed copy, the version comes from the informational version with build
        // metadata after '+' removed, e.g. "1.4.2+abc123" becomes "1.4.2".
        var version = _mgr.IsInstalled
            ? _mgr.CurrentVersion?.ToString()
            : typeof(AppUpdates).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion.Split('+')[0];
        Current = new UpdatesView(version ?? "0.0.0", DataVersion: null, DataStatus: "disabled", AppUpdate: null);
    }

    public UpdatesView Current { get; private set; }

    /// <summary>立ち上げから <see cref="Interval"/> ごとに確かめる、返らない仕事。</summary>
    public async Task RunAutoAsync(Func<bool> enabled)
    {
        await Task.Delay(FirstCheck);
        while (true)
        {
            // The callback is read on every round, so switching it off takes effect from the next
            // interval; the caught exception was already logged by CheckNowAsync.
            if (enabled())
                try { await CheckNowAsync(); }
                catch (HubException) { /* 失敗はログに残してある */ }
            await Task.Delay(Interval);
        }
    }

    public async Task<UpdatesView> CheckNowAsync()
    {
        lock (_lock)
        {
            // These return the unchanged view when not installed, while busy, or when an update is
            // already waiting to be applied.
            if (!_mgr.IsInstalled || _downloading || _ready is not null) return Current;
            _downloading = true;
        }
        UpdateInfo? info;
        try { info = await _mgr.CheckForUpdatesAsync(); }
        catch (Exception e)
        {
            _log($"update check failed: {e.GetType().Name}: {e.Message}");
            lock (_lock) _downloading = false;
            // The log keeps the exception type and message; the caller only gets the
            // "updateFailed" code with a user-facing message.
            throw new HubException("updateFailed", "更新を確かめられませんでした。インターネットにつながっているか確かめてください。");
        }
        if (info is null)
        {
            lock (_lock) _downloading = false;
            return Current;
        }
        var version = info.TargetFullRelease.Version.ToString();
        Set(new AppUpdateView(version, 0, false));
        // Not awaited, so the caller gets the new version with no progress yet; later states
        // arrive as events.
        _ = DownloadAsync(info, version);
        return Current;
    }

    /// <summary>準備済みの更新を当てて、終わる。入れ終えたら起動し直す。</summary>
    public bool ApplyAppUpdate()
    {
        var info = _ready;
        // Returns false until a download has finished.
        if (info is null) return false;
        // サイレントで入れて、起動し直す。
        _mgr.WaitExitThenApplyUpdates(info.TargetFullRelease, true, true);
        _exit();
        return true;
    }

    private async Task DownloadAsync(UpdateInfo info, string version)
    {
        try
        {
            var last = 0;
            await _mgr.DownloadUpdatesAsync(info, p =>
            {
                // Publishes only when the percentage changes and is below 100, so 100 is published
                // once, together with Downloaded, after the download completes.
                if (p != last && p < 100)
                {
                    last = p;
                    Set(new AppUpdateView(version, Progress: p, Ready: false));
                }
            });
            _ready = info;
            Set(new AppUpdateView(version, Progress: 100, Ready: true));
            _log($"update {version} downloaded");
        }
        catch (Exception e)
        {
            _log($"update download failed: {e.GetType().Name}: {e.Message}");
            // Clears the pending update from the view; _ready stays null, so the next check can
            // try again.
            Set(null);
        }
        finally
        {
            lock (_lock) _downloading = false;
        }
    }

    /// <summary>更新の状態を変えて知らせる。</summary>
    private void Set(AppUpdateView? update)
    {
        // The record copy replaces only AppUpdate and keeps the version and other fields.
        Current = Current with { AppUpdate = update };
        _events.Publish(HubEventNames.UpdatesStatus, Current);
    }
}
