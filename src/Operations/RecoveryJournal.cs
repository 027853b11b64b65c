/*
 * Keeps one JSON record per compound operation in a directory and undoes interrupted ones.
 * CreateRecord saves a new record at once, and Save rewrites a record by way of a temp file.
 * LoadAll reduces the directory to unfinished records from other process instances, and RecoverAll
 * rolls each of those back. While loading, completed records are deleted and unreadable files are
 * set aside, so neither is returned.
 */
using System.Text.Json;
using LockBox;

namespace Operations;

/// <summary>
/// Durable write-ahead record for compound file mutations. A startup
/// scan rolls uncommitted writes backward and restores replaced files.
/// </summary>
sealed partial class RecoveryJournal
{
    /// <summary>
    /// LoadAll treats records with any other version as corrupt rather than recovering them.
    /// </summary>
    const int Version = 1;
    static readonly JsonSerializerOptions JsonOptions;
    static readonly string ProcessInstanceId;
    readonly string _directory;

    /// <summary>
    /// Made absolute once, so later paths do not depend on the current directory.
    /// </summary>
    internal RecoveryJournal(string directory) => _directory = Path.GetFullPath(directory);

    internal RecoveryRecord CreateRecord(RecoverableOperationKind kind)
    {
        var entry = new RecoveryRecord
        {
            Version = Version,
            Id = Guid.NewGuid(),
            Kind = kind,
            ProcessId = Environment.ProcessId,
            ProcessInstanceId = ProcessInstanceId,
            StartedUtc = DateTimeOffset.UtcNow
        };
        // Saved before returning, so the record is on disk even if the process stops right after
        // creating it.
        Save(entry);
        return entry;
    }

    internal void Save(RecoveryRecord entry)
    {
        Directory.CreateDirectory(_directory);
        var path = PathFor(entry.Id);
        // The bytes go to a sibling temp file that is then moved over the real path, so a reader
        // sees the old or the new record rather than a partial write.
        var temp = path + ".new";
        var json = JsonSerializer.SerializeToUtf8Bytes(entry, JsonOptions);
        using (var stream = new FileStream(
            temp,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 16384,
            FileOptions.WriteThrough))
        {
            stream.Write(json);
            // Flushing before the move makes the bytes durable before the record appears under its
            // real name.
            stream.Flush(flushToDisk: true);
        }
        File.Move(temp, path, overwrite: true);
    }

    internal IReadOnlyList<RecoveryRecord> LoadAll()
    {
        if (!Directory.Exists(_directory))
            return Array.Empty<RecoveryRecord>();

        var entries = new List<RecoveryRecord>();
        foreach (string path in Directory.EnumerateFiles(_directory, "*.json"))
        {
            RecoveryRecord? entry;
            try
            {
                entry = JsonSerializer.Deserialize<RecoveryRecord>(
                    File.ReadAllBytes(path),
                    JsonOptions);
            }
            catch
            {
                // A read or parse failure renames the file to .invalid, so later scans do not fail
                // on it again.
                QuarantineCorrupt(path);
                continue;
            }

            // A null document, an unknown version or an empty id is handled as corruption as well.
            if (entry == null || entry.Version != Version || entry.Id == Guid.Empty)
            {
                QuarantineCorrupt(path);
                continue;
            }

            if (entry.Completed)
            {
                Discard(entry);
                continue;
            }

            // Records that IsOwnedBySameProcessInstance accepts are left untouched and not
            // returned.
            if (IsOwnedBySameProcessInstance(entry))
                continue;

            entries.Add(entry);
        }
        return entries;
    }

    internal void RecoverAll(IReadOnlyCollection<RecoveryRecord> entries)
    {
        foreach (RecoveryRecord entry in entries)
        {
            // A record gets up to six rollback passes. A pass succeeds only if every created file
            // is gone and every replacement is restored, and &= keeps each step running after an
            // earlier one fails.
            bool rolledBack = false;
            for (int attempt = 0; attempt < 6 && !rolledBack; attempt++)
            {
                rolledBack = true;
                // Steps are undone in reverse of their recorded order, so later steps are undone
                // first.
                foreach (string file in entry.CreatedFiles.AsEnumerable().Reverse())
                    rolledBack &= DeleteIfExists(file);

                foreach (FileReplacement replacement
                    in entry.Replacements.AsEnumerable().Reverse())
                    rolledBack &= RestoreReplacement(replacement);

                // Longest paths go first, so nested directories empty out before their parents;
                // directory failures do not fail the pass.
                foreach (string dir in entry.CreatedDirectories
                    .OrderByDescending(value => value.Length))
                    DeleteEmptyDirectory(dir);

                // The wait doubles after each failed pass: 50, 100, 200, 400, then 800 ms for
                // attempt 4. The sixth attempt is the last, so it has no wait after it.
                if (!rolledBack && attempt < 5)
                    Thread.Sleep(50 * (1 << attempt));
            }

            // Only a fully rolled-back record is removed; otherwise its file stays and a later
            // LoadAll returns it again.
            if (rolledBack)
            {
                DeleteDirectory(OperationDirectoryFor(entry.Id));
                DeleteIfExists(PathFor(entry.Id));
                DeleteIfExists(PathFor(entry.Id) + ".new");
            }
        }
    }

    internal void Discard(RecoveryRecord entry)
    {
        DeleteDirectory(OperationDirectoryFor(entry.Id));
        DeleteIfExists(PathFor(entry.Id));
        DeleteIfExists(PathFor(entry.Id) + ".new");
    }

    /// <summary>
    /// If a backup exists, it replaces whatever is at the original path. Without a backup, the
    /// result is true only if the original is still there, so a missing backup and a missing
    /// original give false.
    /// </summary>
    static bool RestoreReplacement(FileReplacement replacement)
    {
        try
        {
            if (File.Exists(replacement.BackupPath))
            {
                if (File.Exists(replacement.OriginalPath))
                    File.Delete(replacement.OriginalPath);
                string? directory = Path.GetDirectoryName(replacement.OriginalPath);
                if (!string.IsNullOrWhiteSpace(directory))
                    Directory.CreateDirectory(directory);
                File.Move(replacement.BackupPath, replacement.OriginalPath);
                return true;
            }

            return File.Exists(replacement.OriginalPath);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns true whenever the file is absent afterwards, including when it never existed, and
    /// false on any exception.
    /// </summary>
    static bool DeleteIfExists(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
            return true;
        }
        catch
        {
            return false;
        }
    }

    static void DeleteEmptyDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path) &&
                !Directory.EnumerateFileSystemEntries(path).Any())
            {
                Directory.Delete(path);
            }
        }
        catch
        {
            // Leave non-empty or concurrently user-created directories untouched.
        }
    }

    /// <summary>
    /// Errors are swallowed, so a directory that cannot be removed stays in place.
    /// </summary>
    static void DeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
                Directory.Delete(path, recursive: true);
        }
        catch
        {
        }
    }

    static void QuarantineCorrupt(string path)
    {
        try
        {
            // Overwrites any earlier .invalid file of the same name. If the move fails, the file
            // stays and the next scan meets it again.
            File.Move(path, path + ".invalid", overwrite: true);
        }
        catch
        {
        }
    }
}
