/*
 * Picks the first usable executable path from an ordered list of catalog candidates without
 * starting any process. A candidate is either a "PATH:" name searched in each search-path
 * directory, or a literal path filtered and expanded for the platform before the caller's exists
 * check runs. The public overload reads the platform and HOME from the environment and hands off
 * to the internal one.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace AIHub.Core.Catalog;

/// <summary>
/// 候補パスの解決。カタログの 1 項目に「絶対パス」か「PATH 上の名前」を書く。
/// ファイルの存在確認は呼び出し側の exists に任せて、外部プロセスを起動しない。
/// </summary>
public static class CandidatePaths
{
    private const string PathPrefix = "PATH:";

    public static string? Resolve(IEnumerable<string> candidates, Func<string, bool> exists, string? pathEnv)
        => Resolve(candidates, exists, pathEnv, OperatingSystem.IsWindows(),
            Environment.GetEnvironmentVariable("HOME"));

    // テストから OS を差し替えられるように分けてある。
    internal static string? Resolve(IEnumerable<string> candidates, Func<string, bool> exists,
        string? pathEnv, bool windows, string? home)
    {
        foreach (var candidate in candidates)
        {
            // The prefix match ignores case, so "path:" also counts; an unresolved name moves on
            // to the next candidate.
            if (candidate.StartsWith(PathPrefix, StringComparison.OrdinalIgnoreCase))
            {
                var onPath = ResolveOnPath(candidate[PathPrefix.Length..], exists, pathEnv, windows);
                if (onPath != null) return onPath;
                continue;
            }
            // A null result means the candidate does not fit this platform and is skipped without
            // calling exists.
            var full = windows ? WindowsCandidate(candidate) : PosixCandidate(candidate, home);
            if (full != null && exists(full)) return full;
        }
        return null;
    }

    // ~/.codex/bin と /usr/bin は POSIX の候補。
    private static bool IsPosix(string candidate) =>
        candidate.StartsWith("~/", StringComparison.Ordinal) || candidate.StartsWith('/');

    private static string? WindowsCandidate(string candidate)
    {
        if (IsPosix(candidate)) return null;
        return Environment.ExpandEnvironmentVariables(candidate);
    }

    private static string? PosixCandidate(string candidate, string? home)
    {
        if (!IsPosix(candidate) || candidate.Contains('%') || candidate.Contains('\\')) return null;
        if (!candidate.StartsWith("~/", StringComparison.Ordinal)) return candidate;
        // With HOME "/home/u/", "~/.codex/bin" becomes "/home/u/.codex/bin"; without HOME it is
        // skipped.
        return string.IsNullOrEmpty(home) ? null : home.TrimEnd('/') + candidate[1..];
    }

    private static readonly string[] WindowsExtensions = [".exe", ".cmd", ".bat"];

    private static string? ResolveOnPath(string name, Func<string, bool> exists,
        string? pathEnv, bool windows)
    {
        // A null search path yields no directories, so the lookup returns null.
        foreach (var dir in (pathEnv ?? "").Split(windows ? ';' : ':',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (!windows)
            {
                var full = dir.TrimEnd('/') + "/" + name;
                if (exists(full)) return full;
                continue;
            }
            // The bare name is never tried, only .exe, .cmd, then .bat within each directory
            // before the next one.
            foreach (var ext in WindowsExtensions)
            {
                var full = Path.Combine(dir, name + ext);
                if (exists(full)) return full;
            }
        }
        return null;
    }
}
