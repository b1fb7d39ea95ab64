/*
 * Plain data types describing a setup: a manifest of baseline and payload files with hashes, sizes
 * and offset patches; the saved state of an installed root with its original-file backups; a
 * journal of undo records holding before and after hashes; and an exception that carries a key.
 */
using System;
using System.Collections.Generic;

public class FileRecord { public string Path; public string Sha256; public long Size; }
public class PatchRecord { public int Offset; public string Data; }
public class Manifest {
    public string Version, CoreVersion;
    public List<FileRecord> Baseline, Payload;
    public string OriginalExeHash, TargetExeHash;
    public List<PatchRecord> Patch;
}
public class OriginalRecord { public string Path; public string Backup; public string Sha256; }
public class InstallState {
    public string Root, Version, Transaction;
    public bool Uninstalled;
    public List<OriginalRecord> Originals;
    public List<FileRecord> Managed;
}
public class UndoRecord { public string Path; public string Backup; public string BeforeHash; public string AfterHash; }
public class Journal {
    public string Root, Id;
    public List<UndoRecord> Files;
    public List<string> CreatedDirectories;
}

internal sealed class SetupError : Exception {
    public readonly string Key;
    /// <summary>
    /// The key is kept in its own field, apart from the detail text that becomes the Exception
    /// message.
    /// </summary>
    public SetupError(string key, string detail) : base(detail) { Key = key; }
}
