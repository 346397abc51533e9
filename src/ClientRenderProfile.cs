/*
 * Sets a g_maxfps target in the client's system.ovr file, and only while the game is reported
 * closed and a named cross-process mutex is held. Apply writes an exact backup and a candidate
 * into a fresh per-change folder, records a pending journal in state.json, swaps the candidate in
 * with File.Replace, checks the result and marks the journal applied. Revert reads that journal,
 * checks the archived original, confirms the live file still equals the candidate, and then
 * restores or removes it the same way. SHA-256 hashes stand for file content in every comparison,
 * and all paths pass through Safe.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace QuaviNo.Launcher;

/// <summary>Exact, journaled edits for only the managed DX9 renderer's FPS assignment.</summary>
internal sealed class ClientRenderProfile
{
    internal const string ClientMutexName = @"Local\PrinoZa.ClientLaunch";
    /// <summary>
    /// Default size cap of 1 MiB (1024 × 1024 bytes), used by Read and by Edit's input check.
    /// </summary>
    private const int Limit = 1_048_576;
    private readonly string root;
    private readonly Func<ClientValidation> validate;
    private readonly Func<(bool running, string? issue)> inspect;
    /// <summary>
    /// Maps the renderer DLL's hash to a profile definition, or null when none is known for that
    /// build.
    /// </summary>
    private readonly Func<string, RenderProfileDefinition?> verified;
    /// <summary>Checkpoint hook invoked between the steps of a change; lets tests interleave other actions.</summary>
    internal Action<string>? BeforeStep { get; set; }

    /// <summary>Collaborators are injected; fixtureSupport replaces the built-in renderer profiles.</summary>
    internal ClientRenderProfile(string root, Func<ClientValidation> validate,
        Func<(bool running, string? issue)> inspect, Func<string, RenderProfileDefinition?>? fixtureSupport = null)
    {
        this.root = Path.GetFullPath(root);
        this.validate = validate;
        this.inspect = inspect;
        verified = fixtureSupport ?? RenderProfiles.ForRenderer;
    }
    private static string Hash(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
    /// <summary>
    /// Resolves a path under root, and repeats its checks on every call. The prefix test appends a
    /// separator, so for root C:\Game a result in C:\Game2 is rejected. The loop then walks from
    /// the target up to root, refusing any existing file or folder marked as a reparse point. All
    /// comparisons ignore case.
    /// </summary>
    private string Safe(string relative)
    {
        if (!ClientInstallation.IsLocalDirectory(root)) throw new IOException("Choose a local client folder without folder links.");
        var full = Path.GetFullPath(Path.Combine(root, relative));
        if (!full.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("Unsafe render settings path.");
        for (var p = full; p.Length >= root.Length; p = Path.GetDirectoryName(p)!)
        {
            if ((File.Exists(p) || Directory.Exists(p)) && (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0) throw new IOException("Render settings and backups cannot use file or folder links.");
            if (string.Equals(p, root, StringComparison.OrdinalIgnoreCase)) break;
        }
        return full;
    }

    /// <summary>Read a whole file, refusing files above the size limit.</summary>
    private static byte[] Read(string path, int limit = Limit)
    {
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (file.Length > limit) throw new IOException("Render settings exceed supported size limits.");
        // The length has already been checked against limit, which is an int, so the checked cast
        // cannot overflow here.
        var bytes = new byte[checked((int)file.Length)]; file.ReadExactly(bytes);
        return bytes;
    }
    /// <summary>
    /// A missing file yields an empty array, which hashes the same as an empty file, so callers
    /// also compare the exists flag.
    /// </summary>
    private (bool exists, byte[] bytes) Current()
    {
        var path = Safe("system.ovr");
        return Directory.Exists(path) ? throw new IOException("The renderer settings path is a folder.")
            : !File.Exists(path) ? (false, Array.Empty<byte>()) : (true, Read(path));
    }
    /// <summary>
    /// A non-null issue also refuses, so an unknown game state never permits a write; callers
    /// repeat this check just before each replace or move.
    /// </summary>
    private void ClosedGame()
    {
        var game = inspect();
        if (game.running) throw new InvalidOperationException("Close Aion yourself before changing graphics settings.");
        if (game.issue is not null) throw new InvalidOperationException("Game state is unknown. Graphics settings were left unchanged.");
    }
    /// <summary>
    /// Validates the installation, then hashes the renderer DLL with a 16 MiB cap; the hash selects
    /// the profile and is stored in the journal.
    /// </summary>
    private string Renderer()
    {
        var client = validate();
        if (!client.Valid) throw new InvalidOperationException(client.Issue);
        return Hash(Read(Safe("bin32/XRenderD3D9.dll"), 16 * 1024 * 1024));
    }
    /// <summary>
    /// Returns null when no journal exists and throws on any malformed field. OriginalFile may only
    /// be one of three plain file names, so Revert can combine it with the change folder path.
    /// </summary>
    private Journal? State()
    {
        var path = Safe(@".PrinoZa/render-profile/state.json"); if (!File.Exists(path)) return null;
        var record = JsonSerializer.Deserialize<Journal>(Read(path, 64 * 1024)) ?? throw new IOException("Invalid graphics backup record.");
        if (record.Schema != 1 || !Guid.TryParseExact(record.Id, "N", out _) || record.Status is not ("pending" or "applied" or "reverted") ||
            record.TargetFps != 240 || record.OriginalFile is not ("original.bin" or "replace-preimage.bin") &&
            !Regex.IsMatch(record.OriginalFile ?? "", @"\Arevert-preimage-[0-9a-f]{32}\.bin\z") ||
            !Regex.IsMatch(record.RendererSha256 ?? "", "\\A[0-9a-f]{64}\\z") || !Regex.IsMatch(record.OriginalSha256 ?? "", "\\A[0-9a-f]{64}\\z") ||
            !Regex.IsMatch(record.CandidateSha256 ?? "", @"\A[0-9a-f]{64}\z")) throw new IOException("Invalid graphics backup record.");
        return record;
    }
    /// <summary>
    /// The JSON goes to a uniquely named .tmp file in the same folder first, then replaces or
    /// becomes state.json in one step, so the journal is never left partly written.
    /// </summary>
    private void Save(Journal state)
    {
        var path = Safe(@".PrinoZa/render-profile/state.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!); var temp = Safe(@".PrinoZa/render-profile/" + Guid.NewGuid().ToString("N") + ".tmp");
        WriteNew(temp, JsonSerializer.SerializeToUtf8Bytes(state));
        if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
    }
    /// <summary>Create a new file, failing if it already exists, and flush it to disk.</summary>
    private static void WriteNew(string path, byte[] bytes)
    {
        using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        file.Write(bytes); file.Flush(true);
    }

    /// <summary>
    /// Reports status without taking the mutex or checking the game. Configured is true only when
    /// the journal says applied and the live file's hash equals the candidate hash; a pending
    /// journal or a mismatch is reported as changed or incomplete.
    /// </summary>
    internal RenderProfileStatus Inspect()
    {
        var renderer = Renderer(); var definition = verified(renderer); var journal = State();
        if (journal is null || journal.Status == "reverted")
            return new RenderProfileStatus(definition is not null, false, false, definition is null
                ? "A 240 FPS profile has not been verified for this client. No graphics change is available yet."
                : definition.Experimental
                ? "Experimental FPS setting is off. This client may ignore it; recognition, performance and high-FPS game behavior are unverified. Your original settings are retained."
                : "Original graphics settings. Targeting 240 FPS does not guarantee performance or display refresh.", definition?.Experimental == true);
        var current = Current();
        var configured = journal.Status == "applied" && current.exists && Hash(current.bytes) == journal.CandidateSha256;
        return new RenderProfileStatus(definition is not null, true, configured,
            configured ? definition?.Experimental == true
                ? "Experimental 240 FPS target configured; actual client behavior and FPS remain unverified. Restore original settings if it causes problems."
                : "240 FPS target configured. Actual FPS and display refresh depend on the client and hardware."
            : "Graphics settings are changed or incomplete. Revert checks your backup and preserves later edits.", definition?.Experimental == true);
    }
    internal string Apply(bool experimentalConfirmed = false) => Locked(() =>
    {
        ClosedGame(); var renderer = Renderer();
        var definition = verified(renderer) ?? throw new InvalidOperationException("No supported graphics recipe is available for this client. No settings were changed.");
        if (definition.RendererSha256 != renderer || definition.TargetFps != 240 || string.IsNullOrWhiteSpace(definition.SupportNote)) throw new InvalidOperationException("No supported graphics recipe is available for this client. No settings were changed.");
        if (definition.Experimental && !experimentalConfirmed) throw new InvalidOperationException("Confirm that you want to test the experimental, unverified FPS setting. No settings were changed.");
        var state = State(); var current = Current();
        // An applied journal whose candidate is still live returns without writing; any other
        // pending or applied journal blocks a new change until Revert.
        if (state is not null && state.Status == "applied" && current.exists && Hash(current.bytes) == state.CandidateSha256 && state.RendererSha256 == renderer) return "The profile is already configured. No settings were rewritten.";
        if (state is not null && state.Status != "reverted") throw new InvalidOperationException("An existing graphics change needs inspection or Revert before another profile can be applied.");
        var candidate = Edit(current.bytes, definition.TargetFps);
        // When Edit returns identical bytes, no folder or journal is created, so Revert later has
        // nothing to undo.
        if (candidate.AsSpan().SequenceEqual(current.bytes)) return "The FPS target is already present in your settings. The launcher did not take ownership or replace your file.";
        // Each change gets its own id folder, and WriteNew uses CreateNew, so earlier backups are
        // never overwritten.
        var id = Guid.NewGuid().ToString("N"); Directory.CreateDirectory(Safe(@".PrinoZa/render-profile/" + id));
        // Write the exact backup and the separate candidate first.
        WriteNew(Safe(@".PrinoZa/render-profile/" + id + @"/original.bin"), current.bytes);
        var tempPath = Safe(@".PrinoZa/render-profile/" + id + @"/candidate.tmp"); WriteNew(tempPath, candidate);
        // The journal is saved as pending before system.ovr is touched, so a failure after the
        // swap still leaves Revert a record and a backup.
        var journal = new Journal(1, id, "pending", definition.TargetFps, renderer, current.exists, Hash(current.bytes), Hash(candidate), "original.bin");
        Save(journal);
        BeforeStep?.Invoke("before-replace");
        ClosedGame();
        // Rechecked after the checkpoint: a file that appeared, vanished or changed since the
        // first read stops the change before the swap and closes its journal.
        var observed = Current(); if (observed.exists != current.exists || Hash(observed.bytes) != journal.OriginalSha256) { Save(journal with { Status = "reverted" }); throw new IOException("Settings changed during preparation. Your settings and backup were preserved."); }
        var target = Safe(@"system.ovr");
        if (current.exists)
        {
            var actualPath = Safe(@".PrinoZa/render-profile/" + id + @"/replace-preimage.bin");
            BeforeStep?.Invoke("at-replace");
            // File.Replace moves the bytes it actually displaces into replace-preimage.bin, which
            // captures a write that lands between the check above and the swap.
            ClosedGame(); File.Replace(tempPath, target, actualPath);
            var actualHash = Hash(Read(actualPath));
            // On a mismatch the journal is repointed to those displaced bytes and left pending, so
            // Revert restores what was really there.
            if (actualHash != journal.OriginalSha256)
            {
                // Preserve the actual editor bytes before signalling the conflict.
                Save(journal with { OriginalFile = "replace-preimage.bin", OriginalSha256 = actualHash });
                throw new IOException("A concurrent editor changed the settings. Its actual bytes remain in the graphics backup; use Revert before proceeding.");
            }
        }
        else { ClosedGame(); File.Move(tempPath, target); }
        BeforeStep?.Invoke("after-replace");
        if (Hash(Current().bytes) != journal.CandidateSha256) throw new IOException("Graphics verification failed. Keep the backup and use Revert.");
        Save(journal with { Status = "applied" });
        return definition.Experimental ? "Experimental FPS target saved with an exact backup. Start Aion normally to test it; the setting may be ignored. Restore original settings if needed." : "240 FPS target configured. Restart Aion normally to use it; measured FPS may be lower.";
    });
    /// <summary>
    /// Revert acts only when the archived original matches its recorded hash and the live file
    /// still matches the candidate, or when the original is already in place.
    /// </summary>
    internal string Revert() => Locked(() =>
    {
        // Renderer runs here only to validate the installation; its hash is not used.
        ClosedGame(); Renderer();
        var record = State(); if (record is null || record.Status == "reverted") return "No launcher graphics change needs reverting.";
        // Require the archived original to match before acting, then prove user bytes still match the launcher candidate.
        var original = Read(Safe(@".PrinoZa/render-profile/" + record.Id + @"/" + record.OriginalFile!));
        if (Hash(original) != record.OriginalSha256) throw new IOException("Graphics backup hash mismatch. Your current settings were left unchanged.");
        // Covers a change that stopped before the swap: the live file still equals the original,
        // so the journal is simply closed.
        var current = Current(); if (current.exists == record.OriginalExists && Hash(current.bytes) == record.OriginalSha256) { Save(record with { Status = "reverted" }); return "Original settings already present; incomplete graphics change cleared."; }
        if (!current.exists || Hash(current.bytes) != record.CandidateSha256) throw new IOException("Your settings changed after this profile. Revert paused to preserve those edits.");
        BeforeStep?.Invoke("before-revert");
        ClosedGame(); if (!Current().exists || Hash(Current().bytes) != record.CandidateSha256) throw new IOException("Settings changed during Revert. Those edits were preserved.");
        var target = Safe(@"system.ovr");
        if (record.OriginalExists)
        {
            var temp = Safe(@".PrinoZa/render-profile/" + record.Id + @"/revert-" + Guid.NewGuid().ToString("N") + ".tmp");
            var actualPreimage = @"revert-preimage-" + Guid.NewGuid().ToString("N") + @".bin"; var actualPath = Safe(@".PrinoZa/render-profile/" + record.Id + @"/" + actualPreimage); WriteNew(temp, original);
            BeforeStep?.Invoke("at-revert-replace");
            ClosedGame(); File.Replace(temp, target, actualPath);
            var actual = Hash(Read(actualPath));
            // The journal is inverted: the editor's bytes become the original and the just-written
            // backup bytes become the candidate. Because the live file now hashes to that
            // candidate, the next Revert passes its checks and puts the editor's bytes back.
            if (actual != record.CandidateSha256) { Save(record with { Status = "pending", OriginalFile = actualPreimage, OriginalExists = true, OriginalSha256 = actual, CandidateSha256 = Hash(original) }); throw new IOException("A concurrent editor changed the settings during Revert. Its actual bytes were saved; close the editor and use Revert again to restore them."); }
        }
        else
        {
            // Rename the candidate away, then verify the actual removed bytes.
            var quarantine = Safe(@".PrinoZa/render-profile/" + record.Id + @"/removed-" + Guid.NewGuid().ToString("N") + ".bin");
            BeforeStep?.Invoke("at-revert-remove");
            // The file is moved aside rather than deleted, so its bytes can be hashed afterwards.
            ClosedGame(); File.Move(target, quarantine);
            // Never delete the evidence; if an editor raced, restore before surfacing the actual bytes mismatch.
            if (Hash(Read(quarantine)) != record.CandidateSha256) { if (!File.Exists(target)) File.Move(quarantine, target); throw new IOException("Settings changed during Revert. The actual edited bytes were preserved; automatic recovery stopped."); }
        }
        // Final proof: both existence and hash must equal the recorded original before the journal
        // is marked reverted.
        var restored = Current(); if (restored.exists != record.OriginalExists || Hash(restored.bytes) != record.OriginalSha256) throw new IOException("Revert verification failed; the exact backup remains available.");
        Save(record with { Status = "reverted" }); return "Original graphics settings restored exactly. Restart Aion normally to use them.";
    });
    /// <summary>
    /// Tries the named mutex once without waiting and fails at once if another holder has it. An
    /// abandoned mutex counts as acquired, and release happens only when ownership was gained.
    /// </summary>
    private static T Locked<T>(Func<T> work)
    {
        using var mutex = new Mutex(false, ClientMutexName); var owned = false;
        try { try { owned = mutex.WaitOne(0); } catch (AbandonedMutexException) { owned = true; } if (!owned) throw new InvalidOperationException("A client update or launch is already running. Wait before changing graphics."); return work(); }
        finally { if (owned) mutex.ReleaseMutex(); }
    }
    /// <summary>
    /// Pure transform with no file access. It rejects fps other than 60, 120 or 240, input above
    /// Limit, any zero byte, and a UTF-16 byte-order mark. Latin1 maps every byte to one char, so
    /// any text left untouched re-encodes to the same bytes, and a UTF-8 mark appears as three
    /// chars that are kept in front.
    /// </summary>
    internal static byte[] Edit(byte[] bytes, int fps)
    {
        if (fps is not (60 or 120 or 240) || bytes.Length > Limit || bytes.Contains((byte)0) || bytes.Length > 1 && ((bytes[0] == 0xFF && bytes[1] == 0xFE) || (bytes[0] == 0xFE && bytes[1] == 0xFF))) throw new IOException("Unsupported render settings input.");
        var text = Encoding.Latin1.GetString(bytes); var hadBom = text.StartsWith("\u00EF\u00BB\u00BF", StringComparison.Ordinal); var start = hadBom ? 3 : 0; var body = text[start..];
        // Only direct assignments in key = value form; comments and other text are ignored. A duplicate direct assignment is ambiguous.
        var matches = Regex.Matches(body, @"(?i)(?:\A|(?<=[\r\n]))[ \t]*(?:g_maxfps|[""']g_maxfps[""'])[ \t]*=[^\r\n]*");
        if (matches.Count > 1) throw new IOException("Duplicate FPS settings are ambiguous. Your settings were left unchanged.");
        if (matches.Count == 1)
        {
            // Preserve a quoted/unquoted assignment together with its separation and trailing comment; change only the integer.
            var line = matches[0];
            // The value is 1–6 digits, bare or inside one matching pair of quotes. The suffix
            // allows only spaces and tabs, optionally followed by a --, #, ; or // comment.
            var parts = Regex.Match(line.Value, "\\A(?<prefix>[ \\t]*g_maxfps[ \\t]*=[ \\t]*)(?<value>\\\"[0-9]{1,6}\\\"|'[0-9]{1,6}'|[0-9]{1,6})(?<suffix>[ \\t]*(?:(?:--|#|;|//).*)?)\\z", RegexOptions.IgnoreCase);
            if (!parts.Success) throw new IOException("Unsupported FPS assignment syntax. Your settings were left unchanged.");
            var previous = parts.Groups["value"].Value;
            // Preserve an identical quoted style, but never promote an unquoted value into text.
            var quote = previous[0] is '"' or '\'' ? previous[..1] : string.Empty;
            // Ignore regional/grouping/plus/decimal forms; unsupported text is never interpreted or rewritten.
            if (int.Parse(previous.Trim('\'', '"'), System.Globalization.CultureInfo.InvariantCulture) == fps) return bytes.ToArray();
            var next = parts.Groups["prefix"].Value + quote + fps + quote + parts.Groups["suffix"].Value;
            return Encoding.Latin1.GetBytes(text[..start] + body[..line.Index] + next + body[(line.Index + line.Length)..]);
        }
        // With no assignment, the first newline style in the body is reused (CRLF if there is
        // none), and a separator is added only when the body lacks a trailing break. Example: a=1
        // becomes a=1, CRLF, g_maxfps = "240", CRLF.
        var newline = Regex.Match(body, "\\r\\n|\\n|\\r").Value is { Length: > 0 } found ? found : "\r\n"; var separator = body.Length == 0 || body.EndsWith('\r') || body.EndsWith('\n') ? string.Empty : newline;
        return Encoding.Latin1.GetBytes(text + separator + "g_maxfps = \"" + fps + "\"" + newline);
    }
    /// <summary>
    /// Serialized as state.json; OriginalExists separates a missing original from an empty one.
    /// </summary>
    private sealed record Journal(int Schema, string Id, string Status, int TargetFps, string RendererSha256, bool OriginalExists, string OriginalSha256, string CandidateSha256, string OriginalFile);
}
