/*
 * Installs, verifies and removes a set of managed files in a game folder, keeping its own records
 * in a separate state directory. Main loads the embedded manifest into static state, resolves the
 * game root and state folder, holds an exclusive lock file, and dispatches on --mode. Install
 * stages and hashes every payload entry and the patched executable, backs up originals, writes a
 * journal through Begin, copies files in and saves proposed.json; Commit then promotes that to
 * installed.json. Rollback replays an unfinished journal in reverse from its backups, and
 * Uninstall restores originals under its own journal. The outcome goes to the result file as "OK"
 * or an error key and message, with exit code 0 or 2.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.Win32;

internal static class Program {
    /// <summary>
    /// The 4 MiB limit caps the size of the manifest, state and journal JSON that can be
    /// deserialized.
    /// </summary>
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };
    /// <summary>
    /// Manifest, StateDirectory and ResultFile are set by Main before any other method reads them.
    /// </summary>
    private static Manifest Manifest;
    private static string StateDirectory;
    private static string ResultFile;
    /// <summary>
    /// Paths that a prior install may have placed; Install deletes them, and only when
    /// installed.json lists them as managed.
    /// </summary>
    private static readonly HashSet<string> RetiredBridgePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
        "VDQuestBridge/msvcp140.dll",
        "VDQuestBridge/vcruntime140_1.dll",
        "VDQuestBridge/vcruntime140.dll",
        "VDQuestBridge/VDQuestBridgeHost.exe",
        "VDQuestBridge/VirtualDesktop.GamepadEmulation.dll"
    };

    private static void Error(string key, string detail) { throw new SetupError(key, detail); }
    /// <summary>
    /// Produces 64 uppercase hex characters with no dashes; every comparison against manifest or
    /// journal hashes is ordinal, so stored hashes must use the same form.
    /// </summary>
    private static string Hash(string path) { using (var sha = SHA256.Create()) using (var stream = File.OpenRead(path)) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""); }
    private static string HashBytes(byte[] data) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", ""); }
    private static string Canonical(string path) { return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
    /// <summary>
    /// Appending the separator keeps a sibling such as C:\Game2 from counting as inside C:\Game;
    /// both arguments are expected to be canonical, without a trailing separator.
    /// </summary>
    private static bool Within(string child, string parent) { return child.StartsWith(parent + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || string.Equals(child, parent, StringComparison.OrdinalIgnoreCase); }
    private static string Under(string root, string relative) {
        // Rejects empty, rooted and drive or stream (colon) paths and any "." or ".." segment
        // before anything is combined.
        if (string.IsNullOrEmpty(relative) || Path.IsPathRooted(relative) || relative.Contains(":") || relative.Split('/', '\\').Any(p => p == ".." || p == ".")) throw new InvalidDataException("Invalid relative path.");
        var full = Canonical(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        // The root itself is also refused, so every accepted path names something strictly inside
        // it.
        if (!Within(full, root) || string.Equals(full, root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Path is outside the selected folder.");
        // Walks from the target up to and including the root, rejecting any existing component
        // that is a symbolic link or junction; components that do not exist yet are skipped.
        for (var current = full; Within(current, root); current = Path.GetDirectoryName(current)) {
            if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Linked files/folders are not supported: " + current);
            if (string.Equals(current, root, StringComparison.OrdinalIgnoreCase)) break;
        }
        return full;
    }
    private static string ResolveRoot(string root) {
        var full = Canonical(root);
        // Accepts either the folder that holds the executable or a parent that holds it in an sm1
        // subfolder.
        if (!File.Exists(Path.Combine(full, "Shenmue.exe"))) full = Path.Combine(full, "sm1");
        if (!File.Exists(Path.Combine(full, "Shenmue.exe"))) Error("InvalidFolder", "");
        full = Canonical(full);
        // Run only for its checks, so that a linked executable or root throws.
        Under(full, "Shenmue.exe");
        return full;
    }
    /// <summary>
    /// Checked before every verification and again just before Install writes to the game folder.
    /// </summary>
    private static void Closed() { if (Process.GetProcessesByName("Shenmue").Length != 0) Error("GameRunning", ""); }
    private static void StatePath(string root, string path) {
        StateDirectory = Canonical(path);
        // The state directory may neither sit inside the game root nor contain it, so that Check's
        // walk and restore targets never reach the state files.
        if (Within(StateDirectory, root) || Within(root, StateDirectory)) Error("Failed", "");
        Directory.CreateDirectory(StateDirectory);
        Under(StateDirectory, "installed.json");
    }
    private static T ReadJson<T>(string name) { return Json.Deserialize<T>(File.ReadAllText(Under(StateDirectory, name), Encoding.UTF8)); }
    private static void AtomicCopy(string source, string destination) {
        Directory.CreateDirectory(Path.GetDirectoryName(destination));
        // The temp file sits beside the destination, so the final Replace or Move stays on one
        // volume, and the destination holds either its old or its complete new content.
        var temp = destination + ".shenmuevr-" + Guid.NewGuid().ToString("N") + ".tmp";
        try { using (var input = File.OpenRead(source)) using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { input.CopyTo(output); output.Flush(true); }
            if (File.Exists(destination)) File.Replace(temp, destination, null); else File.Move(temp, destination);
        } finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    /// <summary>
    /// Serializes to a uniquely named temp file in the state directory, then copies it into place;
    /// the temp file is removed on success and on failure.
    /// </summary>
    private static void Save(string name, object value) {
        var temp = Under(StateDirectory, "json-" + Guid.NewGuid().ToString("N") + ".tmp");
        try { File.WriteAllText(temp, Json.Serialize(value), new UTF8Encoding(false)); AtomicCopy(temp, Under(StateDirectory, name)); } finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    private static InstallState State(string root) {
        var path = Under(StateDirectory, "installed.json"); if (!File.Exists(path)) return null;
        // Returns null when no state exists, and throws InstalledElsewhere with the recorded root
        // when the state belongs to another folder.
        var state = ReadJson<InstallState>("installed.json"); if (!string.Equals(Canonical(state.Root), root, StringComparison.OrdinalIgnoreCase)) Error("InstalledElsewhere", state.Root);
        // Every recorded path is run through Under, so a state entry that escapes the root or the
        // state directory throws before it is used.
        foreach (var file in state.Managed) Under(root, file.Path);
        foreach (var file in state.Originals) { Under(root, file.Path); if (file.Backup != null) Under(StateDirectory, file.Backup); }
        return state;
    }
    private static List<FileRecord> Managed() {
        var files = new List<FileRecord>();
        // The executable's expected hash is the patched target, while its size comes from the
        // baseline entry; First throws if the baseline lacks the executable.
        files.Add(new FileRecord { Path = "Shenmue.exe", Sha256 = Manifest.TargetExeHash, Size = Manifest.Baseline.First(f => f.Path == "Shenmue.exe").Size });
        files.AddRange(Manifest.Payload);
        return files;
    }
    private static HashSet<string> Allowed() { return new HashSet<string>(Managed().Select(f => f.Path), StringComparer.OrdinalIgnoreCase); }
    /// <summary>
    /// Files the mod writes while running; Check tolerates these exact paths at the root alone.
    /// </summary>
    private static bool RuntimeDiagnostic(string relative) {
        return relative == "ShenmueVR.log" ||
            relative == "ShenmueVR-frame-timing.csv" ||
            relative == "ShenmueVR-presenter-timing.csv" ||
            relative == "ShenmueVR-timing.txt";
    }
    /// <summary>
    /// Fails unless the game is closed and the folder holds only baseline files (plus managed files
    /// when installed), a crash dump and runtime logs. Each baseline file must match its hash, and
    /// the executable may instead match the patched hash.
    /// </summary>
    private static void Check(string root) {
        Closed(); var state = State(root); var installed = state != null && !state.Uninstalled;
        var expected = new HashSet<string>(Manifest.Baseline.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
        if (installed) foreach (var file in state.Managed) expected.Add(file.Path);
        // Top-level entries are checked for links explicitly; deeper folders are checked by Under
        // before the walk descends into them.
        foreach (var entry in Directory.EnumerateFileSystemEntries(root)) if ((File.GetAttributes(entry) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Linked game files are not supported.");
        var stack = new Stack<string>(); stack.Push(root);
        while (stack.Count > 0) { var dir = stack.Pop();
            foreach (var childDir in Directory.GetDirectories(dir)) { Under(root, childDir.Substring(root.Length + 1)); stack.Push(childDir); }
            // Relative paths switch to forward slashes to match manifest paths; the Substring
            // relies on every enumerated path starting with the canonical root plus a separator.
            foreach (var file in Directory.GetFiles(dir)) { var rel = file.Substring(root.Length + 1).Replace('\\', '/'); Under(root, rel); if (rel == "Shenmue.dmp" || RuntimeDiagnostic(rel)) continue; if (!expected.Contains(rel)) Error("DirtyFile", rel); }
        }
        foreach (var file in Manifest.Baseline) { var path = Under(root, file.Path); if (!File.Exists(path)) Error("MissingFile", file.Path); var hash = Hash(path); var exempt = installed && file.Path == "Shenmue.exe" && hash == Manifest.TargetExeHash; if (hash != file.Sha256 && !exempt) Error("ChangedFile", file.Path); }
        // An exclusive read-write open fails if another process holds the file or it cannot be
        // written, so setup stops before any change.
        foreach (var file in Managed()) { var path = Under(root, file.Path); if (File.Exists(path)) using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { } }
    }
    /// <summary>
    /// Deletes the backups, journal and proposed state; once the journal is gone, Rollback has
    /// nothing to replay.
    /// </summary>
    private static void CleanTransaction() {
        var directory = Under(StateDirectory, "transaction"); if (Directory.Exists(directory)) Directory.Delete(directory, true);
        var journal = Under(StateDirectory, "journal.json"); if (File.Exists(journal)) File.Delete(journal);
        var proposed = Under(StateDirectory, "proposed.json"); if (File.Exists(proposed)) File.Delete(proposed);
    }
    private static void Rollback(string root) {
        if (!File.Exists(Under(StateDirectory, "journal.json"))) return;
        var journal = ReadJson<Journal>("journal.json"); if (!string.Equals(Canonical(journal.Root), root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Transaction belongs to another folder.");
        // If installed.json already carries this journal's Id, the transaction reached its commit
        // point, so only leftovers are removed.
        var state = State(root); if (state != null && state.Transaction == journal.Id) { CleanTransaction(); return; }
        var allowed = Allowed(); var failed = new List<string>();
        // Install also journals retired paths for deletion, so they must be accepted here even
        // though Allowed omits them.
        if (state != null && !state.Uninstalled) allowed.UnionWith(state.Managed.Where(f => RetiredBridgePaths.Contains(f.Path)).Select(f => f.Path));
        // Undoes entries newest first. A file that did not exist before is deleted only if it
        // still holds the installed content, and a backed-up file is restored only if it holds the
        // before or after content and its backup still verifies.
        foreach (var entry in journal.Files.AsEnumerable().Reverse()) {
            if (!allowed.Contains(entry.Path)) throw new InvalidDataException("Unknown transaction target.");
            var path = Under(root, entry.Path);
            try {
                if (entry.BeforeHash == null) { if (File.Exists(path)) { if (Hash(path) != entry.AfterHash) throw new IOException("File changed during setup."); File.Delete(path); } }
                else { var backup = Under(StateDirectory, entry.Backup); if (Hash(backup) != entry.BeforeHash) throw new InvalidDataException("Rollback copy failed verification."); if (File.Exists(path)) { var current = Hash(path); if (current != entry.BeforeHash && current != entry.AfterHash) throw new IOException("File changed during setup."); } AtomicCopy(backup, path); }
            } catch (Exception) { failed.Add(entry.Path); }
        }
        // Directories created during setup are removed longest path first, so children go before
        // parents, and only while empty.
        foreach (var directory in journal.CreatedDirectories.OrderByDescending(s => s.Length)) { var full = Under(root, directory); if (Directory.Exists(full) && !Directory.EnumerateFileSystemEntries(full).Any()) Directory.Delete(full); }
        // On any failure the journal is kept, so a later rollback or install can retry.
        if (failed.Count > 0) Error("RecoveryFailed", StateDirectory);
        CleanTransaction();
    }
    /// <summary>
    /// The journal is saved only after every backup is copied and verified, and before any game
    /// file changes, so Rollback always finds either no journal or a complete one.
    /// </summary>
    private static Journal Begin(string root, List<FileRecord> managed) {
        var journal = new Journal { Root = root, Id = Guid.NewGuid().ToString("N"), Files = new List<UndoRecord>(), CreatedDirectories = new List<string>() };
        Directory.CreateDirectory(Under(StateDirectory, "transaction/backup"));
        foreach (var file in managed) {
            var path = Under(root, file.Path); var record = new UndoRecord { Path = file.Path, AfterHash = file.Sha256 };
            // Backups are numbered by position, for example the third entry becomes
            // transaction/backup/2.bin; a missing file gets no BeforeHash, which marks it for
            // deletion on rollback.
            if (File.Exists(path)) { record.BeforeHash = Hash(path); record.Backup = "transaction/backup/" + journal.Files.Count + ".bin"; File.Copy(path, Under(StateDirectory, record.Backup), true); if (Hash(Under(StateDirectory, record.Backup)) != record.BeforeHash) throw new IOException("Backup verification failed."); }
            // Records each ancestor folder that is missing now; for a/b/c.dll where neither folder
            // exists, it adds "a/b", then "a".
            for (var parent = Path.GetDirectoryName(path); Within(parent, root) && !string.Equals(parent, root, StringComparison.OrdinalIgnoreCase); parent = Path.GetDirectoryName(parent)) if (!Directory.Exists(parent)) { var rel = parent.Substring(root.Length + 1).Replace('\\', '/'); if (!journal.CreatedDirectories.Contains(rel)) journal.CreatedDirectories.Add(rel); }
            journal.Files.Add(record);
        }
        Save("journal.json", journal); return journal;
    }
    private static void VerifyManaged(string root, IEnumerable<FileRecord> files) {
        foreach (var file in files) if (!File.Exists(Under(root, file.Path)) || Hash(Under(root, file.Path)) != file.Sha256) throw new IOException("Installed file failed verification: " + file.Path);
    }
    private static List<FileRecord> RetiredBridgeFiles(string root, InstallState prior) {
        var files = new List<FileRecord>(); if (prior == null || prior.Uninstalled) return files;
        foreach (var file in prior.Managed.Where(f => RetiredBridgePaths.Contains(f.Path))) {
            var path = Under(root, file.Path);
            var original = prior.Originals.First(f => f.Path == file.Path);
            // A retired file may be removed only if the install created it (no original backup)
            // and, when present, it still matches the installed hash.
            if (original.Backup != null || (File.Exists(path) && Hash(path) != file.Sha256)) Error("DirtyFile", file.Path);
            files.Add(file);
        }
        return files;
    }
    private static void Install(string root, string payload, bool defer) {
        // A leftover transaction is undone and the folder checked before prior state is read, so
        // State reflects a settled folder.
        Rollback(root); Check(root); var files = Managed();
        var prior = State(root); var retiredBridgeFiles = RetiredBridgeFiles(root, prior);
        var staging = Under(StateDirectory, "staging-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(staging);
        try {
            var payloadByPath = Manifest.Payload.ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase); var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var archive = ZipFile.OpenRead(payload)) {
                foreach (var entry in archive.Entries) {
                    // Each zip entry must be a manifest payload path, occur once and have the
                    // declared uncompressed size before it is extracted and hashed.
                    FileRecord expected; if (!payloadByPath.TryGetValue(entry.FullName, out expected) || !seen.Add(entry.FullName) || entry.Length != expected.Size) throw new InvalidDataException("Unexpected payload entry.");
                    var staged = Under(staging, expected.Path); Directory.CreateDirectory(Path.GetDirectoryName(staged)); entry.ExtractToFile(staged);
                    if (Hash(staged) != expected.Sha256) throw new InvalidDataException("Payload checksum failed: " + expected.Path);
                }
            }
            // Every entry name was unique and known, so an equal count means no payload file is
            // missing.
            if (seen.Count != Manifest.Payload.Count) throw new InvalidDataException("Incomplete payload.");
            var exe = File.ReadAllBytes(Under(root, "Shenmue.exe"));
            // Patches are applied only to the original executable; an already patched one skips
            // this loop. Each range must fit, for example a 4-byte patch at offset 96 of a
            // 100-byte file passes and a 5-byte one fails.
            if (HashBytes(exe) == Manifest.OriginalExeHash) foreach (var patch in Manifest.Patch) { var data = Convert.FromBase64String(patch.Data); if (patch.Offset < 0 || patch.Offset + data.Length > exe.Length) throw new InvalidDataException("Invalid patch."); Buffer.BlockCopy(data, 0, exe, patch.Offset, data.Length); }
            // Both routes must end at the target hash, so any other executable stops the install.
            if (HashBytes(exe) != Manifest.TargetExeHash) throw new InvalidDataException("Patched executable failed verification.");
            File.WriteAllBytes(Under(staging, "Shenmue.exe"), exe);
            // The first install's originals are kept across reinstalls, so uninstall restores the
            // true pre-mod files rather than a previous mod version; a file they lack, such as one
            // that a newer version adds, gets its original recorded now.
            var originals = prior != null && !prior.Uninstalled ? prior.Originals.Where(f => !RetiredBridgePaths.Contains(f.Path)).ToList() : new List<OriginalRecord>();
            Directory.CreateDirectory(Under(StateDirectory, "original"));
            // Files without a recorded original get one now; a file absent from the game folder
            // gets a record with no hash and no backup, which Uninstall later treats as a
            // deletion.
            foreach (var file in files.Where(f => !originals.Any(o => o.Path == f.Path))) { var path = Under(root, file.Path); var original = new OriginalRecord { Path = file.Path }; if (File.Exists(path)) { original.Sha256 = Hash(path); original.Backup = "original/" + originals.Count + ".bin"; File.Copy(path, Under(StateDirectory, original.Backup), true); if (Hash(Under(StateDirectory, original.Backup)) != original.Sha256) throw new IOException("Original backup verification failed."); } originals.Add(original); }
            // Retired files join the journal with no after hash, so rollback restores them from
            // their backups.
            var journal = Begin(root, files.Concat(retiredBridgeFiles.Select(f => new FileRecord { Path = f.Path })).ToList());
            try {
                Closed();
                foreach (var file in retiredBridgeFiles) { var path = Under(root, file.Path); if (File.Exists(path)) { if (Hash(path) != file.Sha256) Error("DirtyFile", file.Path); File.Delete(path); } }
                // Every retired path shares one folder, which is removed only if the deletions
                // left it empty.
                if (retiredBridgeFiles.Count != 0) { var bridge = Path.GetDirectoryName(Under(root, retiredBridgeFiles[0].Path)); if (Directory.Exists(bridge) && !Directory.EnumerateFileSystemEntries(bridge).Any()) Directory.Delete(bridge); }
                foreach (var file in files) AtomicCopy(Under(staging, file.Path), Under(root, file.Path));
                VerifyManaged(root, files);
                // The proposed state carries the journal Id; once installed.json holds that Id,
                // Rollback treats the install as done.
                Save("proposed.json", new InstallState { Root = root, Version = Manifest.Version, Transaction = journal.Id, Originals = originals, Managed = files });
                // With --defer, proposed.json and the journal stay in place until a later commit
                // or rollback mode.
                if (!defer) Commit(root);
            } catch { Rollback(root); throw; }
        } finally { if (Directory.Exists(staging)) Directory.Delete(staging, true); }
    }
    private static void Commit(string root) {
        // This root comparison is an exact ordinal match, unlike the case-insensitive checks
        // elsewhere.
        var proposed = ReadJson<InstallState>("proposed.json"); if (proposed.Root != root) throw new InvalidDataException("Wrong commit root.");
        VerifyManaged(root, proposed.Managed); Save("installed.json", proposed); CleanTransaction();
    }
    private static void CheckUninstall(string root) {
        Closed(); var state = State(root); if (state == null || state.Uninstalled) return;
        // Each present managed file must hold its installed or original content, except .ini files
        // and the preview text, which may be edited; each must also open exclusively.
        foreach (var file in state.Managed) { var path = Under(root, file.Path); if (!File.Exists(path)) continue; var actual = Hash(path); var ini = file.Path.EndsWith(".ini", StringComparison.OrdinalIgnoreCase) || file.Path == "ShenmueVR-preview.txt"; var original = state.Originals.First(p => p.Path == file.Path); if (actual != file.Sha256 && actual != original.Sha256 && !ini) Error("ManagedChanged", file.Path); using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { } }
        // Every original backup must still exist and verify before Uninstall may rely on it.
        foreach (var original in state.Originals) if (original.Backup != null && (!File.Exists(Under(StateDirectory, original.Backup)) || Hash(Under(StateDirectory, original.Backup)) != original.Sha256)) throw new InvalidDataException("Original backup failed verification.");
    }
    private static void Uninstall(string root) {
        Rollback(root); CheckUninstall(root); var state = State(root); if (state == null || state.Uninstalled) return;
        var changed = new List<FileRecord>();
        foreach (var original in state.Originals) { var path = Under(root, original.Path); var managed = state.Managed.First(p => p.Path == original.Path);
            var ini = original.Path.EndsWith(".ini", StringComparison.OrdinalIgnoreCase) || original.Path == "ShenmueVR-preview.txt";
            // A file is restored or deleted unless it is an editable file with no backup that the
            // user changed; such an edited .ini created by the install is left in place.
            if (original.Backup != null || !File.Exists(path) || !ini || Hash(path) == managed.Sha256) changed.Add(new FileRecord { Path = original.Path, Sha256 = original.Sha256 });
        }
        var journal = Begin(root, changed);
        try { foreach (var file in changed) { var original = state.Originals.First(p => p.Path == file.Path); var path = Under(root, file.Path); if (original.Backup != null) AtomicCopy(Under(StateDirectory, original.Backup), path); else if (File.Exists(path)) File.Delete(path); }
            // Payload folders are removed deepest first and only when empty, never the root.
            foreach (var directory in Manifest.Payload.Select(f => Path.GetDirectoryName(Under(root, f.Path))).Distinct().OrderByDescending(s => s.Length)) if (directory != root && Directory.Exists(directory) && !Directory.EnumerateFileSystemEntries(directory).Any()) Directory.Delete(directory);
            // The state is kept, marked as uninstalled with the journal Id, which is the commit
            // point Rollback recognises.
            state.Uninstalled = true; state.Transaction = journal.Id; Save("installed.json", state); CleanTransaction();
        } catch { Rollback(root); throw; }
    }
    private static string Detect() {
        // Reads client install paths from two registry keys and adds the default Program Files
        // (x86) location.
        var libraries = new List<string>(); var keys = new[] { Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"), Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Valve\Steam") };
        foreach (var key in keys) if (key != null) using (key) { var path = key.GetValue("SteamPath") as string ?? key.GetValue("InstallPath") as string; if (!string.IsNullOrEmpty(path)) libraries.Add(path); }
        libraries.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam"));
        // Iterates over a copy, because library paths found in each libraryfolders.vdf are
        // appended to the same list.
        foreach (var steam in libraries.ToArray()) {
            var vdf = Path.Combine(steam, "steamapps", "libraryfolders.vdf"); if (!File.Exists(vdf)) continue;
            // Captures each quoted "path" value and collapses doubled backslashes into single
            // ones.
            foreach (Match match in Regex.Matches(File.ReadAllText(vdf), "\\\"path\\\"\\s+\\\"([^\\\"]+)\\\"")) libraries.Add(match.Groups[1].Value.Replace("\\\\", "\\"));
        }
        // Returns the first library holding the executable under its sm1 folder, or an empty
        // string.
        foreach (var library in libraries.Distinct()) { var candidate = Path.Combine(library, "steamapps", "common", "SMLaunch", "sm1"); if (File.Exists(Path.Combine(candidate, "Shenmue.exe"))) return candidate; }
        return "";
    }
    [STAThread]
    private static int Main(string[] args) {
        var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Arguments are read in pairs, so a flag like --defer needs some value after it; an odd
        // count exits with 2 before any result file is written.
        for (int i = 0; i < args.Length; i += 2) { if (i + 1 >= args.Length) return 2; options[args[i]] = args[i + 1]; }
        ResultFile = options.ContainsKey("--result") ? options["--result"] : null;
        try {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("manifest.json")) using (var reader = new StreamReader(stream, Encoding.UTF8)) Manifest = Json.Deserialize<Manifest>(reader.ReadToEnd());
            // A missing --mode, --root, --state or --payload throws a lookup error, which is
            // written to the result file as its message.
            var mode = options["--mode"];
            // Detect needs no game root, state directory or lock.
            if (mode == "detect") { if (ResultFile != null) File.WriteAllText(ResultFile, Detect(), new UTF8Encoding(true)); return 0; }
            var root = ResolveRoot(options["--root"]); StatePath(root, options["--state"]);
            // The lock is opened with no sharing, so a second setup run on the same state
            // directory fails here until this one ends.
            using (new FileStream(Under(StateDirectory, "setup.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
                if (mode == "install") Install(root, options["--payload"], options.ContainsKey("--defer")); else if (mode == "commit") Commit(root); else if (mode == "rollback") Rollback(root); else if (mode == "check") Check(root); else if (mode == "check-uninstall") CheckUninstall(root); else if (mode == "uninstall") Uninstall(root); else throw new InvalidOperationException("Unknown setup mode.");
            }
            // Errors raised through Error write their key on one line and the detail below it; any
            // other exception writes only its message.
            if (ResultFile != null) File.WriteAllText(ResultFile, "OK", new UTF8Encoding(true)); return 0;
        } catch (Exception ex) { if (ResultFile != null) File.WriteAllText(ResultFile, ex is SetupError ? ((SetupError)ex).Key + "\r\n" + ex.Message : ex.Message, new UTF8Encoding(true)); return 2; }
    }
}
