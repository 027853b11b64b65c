using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using LockBox.Licensing;
using Operations;

namespace LockBox;

/// <summary>One layer to wrap around the payload; AlgorithmId is "AES-128-GCM" or "AES-256-GCM".</summary>
public sealed record ContainerLayerSpec(string AlgorithmId, string Key);

public sealed class ContainerCreateOptions
{
    public required string SourceDirectory { get; init; }
    public required string OutputDirectory { get; init; }
    // "NAME.lbx"; split parts are NAME.lbx001, NAME.lbx002, ...
    public required string OutputName { get; init; }
    public required string MasterPassword { get; init; }
    public string? DestructionPassword { get; init; }
    // Layer 1 is the innermost.
    public required IReadOnlyList<ContainerLayerSpec> Layers { get; init; }
    public bool Compression { get; init; }
    public long PaddingBytes { get; init; }
    public long SplitPartSizeBytes { get; init; }
    public LicenseEdition Edition { get; init; }
}

/// <summary>
/// The destruction password was given; the message is the wrong-password one, so it gives nothing away.
/// </summary>
public sealed class ContainerDestructionException()
    : InvalidOperationException(Localizer.Translate("ErrorWrongPassword"));

/// <summary>
/// Builds and opens .lbx containers: "LBX1" | header length (int32 LE) | JSON header | payload, the
/// payload being the zip plus padding under layers 1..N. Every file and folder it makes is journaled
/// before it is made, so a failure, a cancel or a killed process leaves nothing behind.
/// </summary>
public sealed class ContainerEngine(string journalDirectory)
{
    internal const int ChunkSize = 1 << 20;
    internal const int TagSize = 16;

    public static int MaxLayers(LicenseEdition edition) => edition == LicenseEdition.Pro ? 10 : 3;

    public IReadOnlyList<string> Create(
        ContainerCreateOptions options,
        IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        CheckLayerCount(options.Layers.Count, options.Edition);
        var paths = new List<string>();
        Journaled(RecoverableOperationKind.CreateContainer, operation =>
        {
            var archivePath = Path.Combine(operation.ScratchDirectory, "archive.zip");
            WriteArchive(options, archivePath, progress, cancellationToken);
            var metadata = new ContainerMetadata
            {
                ArchiveLength = new FileInfo(archivePath).Length,
                PaddingBytes = options.PaddingBytes,
                Layers = options.Layers.Select((layer, index) => new ContainerLayerMetadata
                {
                    Index = index + 1,
                    AlgorithmId = layer.AlgorithmId,
                    Salt = RandomNumberGenerator.GetBytes(16),
                    Nonce = RandomNumberGenerator.GetBytes(12)
                }).ToList()
            };
            // The padding goes into the scratch copy, so layer 1 reads one plain file.
            using (var archive = new FileStream(archivePath, FileMode.Append))
                for (var left = options.PaddingBytes; left > 0; left -= ChunkSize)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    archive.Write(RandomNumberGenerator.GetBytes((int)Math.Min(left, ChunkSize)));
                }
            Stream layers = File.OpenRead(archivePath);
            foreach (var layer in metadata.Layers)
                layers = new LayerStream(layers, layer, options.Layers[layer.Index - 1].Key, encrypt: true);
            using var payload = layers;
            var header = JsonSerializer.SerializeToUtf8Bytes(SealHeader(
                metadata,
                options.MasterPassword,
                options.DestructionPassword));
            var length = PayloadLength(metadata);
            // Parts only when splitting is asked for and one file would be larger than a part.
            var split = options.SplitPartSizeBytes > 0 && 8 + header.Length + length > options.SplitPartSizeBytes;
            using var output = new PartWriter(
                operation,
                Path.Combine(options.OutputDirectory, options.OutputName),
                split ? options.SplitPartSizeBytes : 0,
                paths);
            var prefix = new byte[8];
            "LBX1"u8.CopyTo(prefix);
            BinaryPrimitives.WriteInt32LittleEndian(prefix.AsSpan(4), header.Length);
            output.Write(prefix);
            output.Write(header);
            Copy(payload, output, long.MaxValue, Advance(progress, length, 0.5, 0.5), cancellationToken);
        });
        return paths;
    }

    public ContainerMetadata ReadMetadata(
        IReadOnlyList<string> containerPaths,
        string masterPassword,
        LicenseEdition edition)
    {
        using var payload = OpenPayload(containerPaths, masterPassword, out var metadata);
        CheckLayerCount(metadata.Layers.Count, edition);
        return metadata;
    }

    public void DecryptArchive(
        IReadOnlyList<string> containerPaths,
        string masterPassword,
        IReadOnlyList<string> layerKeys,
        string archivePath,
        IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        var layers = OpenPayload(containerPaths, masterPassword, out var metadata);
        // Layer N is the outermost, so it comes off first.
        foreach (var layer in metadata.Layers.OrderByDescending(layer => layer.Index))
            layers = new LayerStream(
                layers,
                layer,
                layerKeys.ElementAtOrDefault(layer.Index - 1) ?? "",
                encrypt: false);
        using var payload = layers;
        var advance = Advance(progress, metadata.ArchiveLength + metadata.PaddingBytes);
        Journaled(RecoverableOperationKind.DecryptContainer, operation =>
        {
            using var archive = operation.CreateFile(archivePath);
            Copy(payload, archive, metadata.ArchiveLength, advance, cancellationToken);
            // The padding is read too, so its tags are checked before the archive counts as whole.
            Copy(payload, Stream.Null, long.MaxValue, advance, cancellationToken);
        });
    }

    public IReadOnlyList<ContainerBrowserItem> ListEntries(string archivePath)
    {
        using var archive = ZipFile.OpenRead(archivePath);
        return archive.Entries.Select(entry => new ContainerBrowserItem
        {
            Path = entry.FullName.TrimEnd('/'),
            IsDirectory = entry.FullName.EndsWith('/'),
            Size = entry.Length
        }).ToList();
    }

    // selectedPaths null: everything; a selected folder brings what it holds.
    public void Extract(
        string archivePath,
        string outputDirectory,
        IReadOnlyCollection<string>? selectedPaths,
        IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        using var archive = ZipFile.OpenRead(archivePath);
        var entries = archive.Entries
            .Where(entry => selectedPaths is null || selectedPaths.Any(selected =>
                entry.FullName.TrimEnd('/') == selected ||
                entry.FullName.StartsWith(selected + "/", StringComparison.Ordinal)))
            .ToList();
        var advance = Advance(progress, entries.Sum(entry => entry.Length));
        var root = Path.GetFullPath(outputDirectory);
        Journaled(RecoverableOperationKind.ExtractContainer, operation =>
        {
            operation.CreateDirectory(root);
            foreach (var entry in entries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var target = Path.GetFullPath(Path.Combine(root, entry.FullName.TrimEnd('/')));
                // Entry names come from the file, so one that climbs out of the output folder is refused.
                if (!target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal)) throw Damaged();
                if (entry.FullName.EndsWith('/'))
                {
                    operation.CreateDirectory(target);
                    continue;
                }
                using var input = entry.Open();
                using var output = operation.CreateFile(target);
                Copy(input, output, long.MaxValue, advance, cancellationToken);
            }
        });
    }

    // A record is saved before the first write and discarded once the work is done; any failure
    // or cancel rolls back what the record lists.
    private void Journaled(RecoverableOperationKind kind, Action<JournaledOperation> work)
    {
        var journal = new RecoveryJournal(journalDirectory);
        var record = journal.CreateRecord(kind);
        try
        {
            work(new JournaledOperation(journal, record));
        }
        catch
        {
            journal.RecoverAll([record]);
            throw;
        }
        record.Completed = true;
        journal.Save(record);
        journal.Discard(record);
    }

    private static void WriteArchive(
        ContainerCreateOptions options,
        string archivePath,
        IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        var root = new DirectoryInfo(options.SourceDirectory);
        var files = root.EnumerateFiles("*", SearchOption.AllDirectories).ToList();
        var advance = Advance(progress, files.Sum(file => file.Length), 0, 0.5);
        using var zip = new ZipArchive(new FileStream(archivePath, FileMode.CreateNew), ZipArchiveMode.Create);
        // Every folder gets an entry of its own, so empty ones survive the round trip.
        foreach (var directory in root.EnumerateDirectories("*", SearchOption.AllDirectories))
            zip.CreateEntry(Relative(directory) + "/");
        foreach (var file in files)
        {
            using var input = file.OpenRead();
            using var output = zip.CreateEntry(
                Relative(file),
                options.Compression ? CompressionLevel.Optimal : CompressionLevel.NoCompression).Open();
            Copy(input, output, long.MaxValue, advance, cancellationToken);
        }

        string Relative(FileSystemInfo item)
            => Path.GetRelativePath(root.FullName, item.FullName).Replace(Path.DirectorySeparatorChar, '/');
    }

    // Opens the joined parts at the payload once the password and the parts' total length check out.
    private static Stream OpenPayload(
        IReadOnlyList<string> containerPaths,
        string masterPassword,
        out ContainerMetadata metadata)
    {
        var parts = containerPaths.OrderBy(PartNumber).Select(path => new FileInfo(path)).ToList();
        var input = new JoinedStream(parts.Select(part => part.FullName).ToList());
        try
        {
            var prefix = new byte[8];
            input.ReadExactly(prefix);
            var headerLength = BinaryPrimitives.ReadInt32LittleEndian(prefix.AsSpan(4));
            if (!prefix.AsSpan(0, 4).SequenceEqual("LBX1"u8) || headerLength is < 2 or > ChunkSize) throw Damaged();
            var header = new byte[headerLength];
            input.ReadExactly(header);
            metadata = OpenHeader(
                JsonSerializer.Deserialize<ContainerHeader>(header) ?? throw Damaged(),
                masterPassword);
            if (parts.Sum(part => part.Length) != 8 + headerLength + PayloadLength(metadata))
                throw new InvalidOperationException(Localizer.Translate("ErrorContainerPartsMissing"));
            return input;
        }
        catch (Exception exception)
        {
            input.Dispose();
            if (exception is EndOfStreamException or JsonException or ArgumentException) throw Damaged();
            throw;
        }
    }

    private static ContainerHeader SealHeader(
        ContainerMetadata metadata,
        string masterPassword,
        string? destructionPassword)
    {
        var header = new ContainerHeader
        {
            Salt = RandomNumberGenerator.GetBytes(16),
            Nonce = RandomNumberGenerator.GetBytes(12)
        };
        header.Metadata = Seal(
            DeriveKey(masterPassword, header.Salt, 32),
            header.Nonce,
            JsonSerializer.SerializeToUtf8Bytes(metadata));
        if (!string.IsNullOrEmpty(destructionPassword))
        {
            header.DestructionSalt = RandomNumberGenerator.GetBytes(16);
            header.DestructionHash = DeriveKey(destructionPassword, header.DestructionSalt, 32);
        }
        return header;
    }

    private static ContainerMetadata OpenHeader(ContainerHeader header, string masterPassword)
    {
        byte[] plain;
        try
        {
            plain = Unseal(DeriveKey(masterPassword, header.Salt, 32), header.Nonce, header.Metadata);
        }
        catch (AuthenticationTagMismatchException)
        {
            // Only a password that fails as the master password is tried as the destruction one.
            if (header.DestructionSalt is { } salt && header.DestructionHash is { } hash
                && CryptographicOperations.FixedTimeEquals(DeriveKey(masterPassword, salt, 32), hash))
                throw new ContainerDestructionException();
            throw new InvalidOperationException(Localizer.Translate("ErrorWrongPassword"));
        }
        return JsonSerializer.Deserialize<ContainerMetadata>(plain) ?? throw Damaged();
    }

    private static void CheckLayerCount(int count, LicenseEdition edition)
    {
        if (count < 1 || count > MaxLayers(edition))
            throw new InvalidOperationException(Localizer.Translate(
                "LicenseRestrictionLayerCount",
                MaxLayers(edition),
                EditionLabels.EditionName(edition)));
    }

    // Each layer adds one tag per started 1 MiB of its input.
    private static long PayloadLength(ContainerMetadata metadata)
    {
        var length = metadata.ArchiveLength + metadata.PaddingBytes;
        foreach (var _ in metadata.Layers) length += TagSize * ((length + ChunkSize - 1) / ChunkSize);
        return length;
    }

    // Reports the share from..from+span of the work as bytes of total go by.
    private static Action<int> Advance(IProgress<double>? progress, long total, double from = 0, double span = 1)
    {
        long done = 0;
        return read => progress?.Report(from + span * (done += read) / Math.Max(1, total));
    }

    // Copies up to count bytes in 1 MiB chunks.
    private static void Copy(
        Stream from,
        Stream to,
        long count,
        Action<int> advance,
        CancellationToken cancellationToken)
    {
        var buffer = new byte[ChunkSize];
        for (int read; count > 0 && (read = from.Read(buffer, 0, (int)Math.Min(count, ChunkSize))) > 0; count -= read)
        {
            cancellationToken.ThrowIfCancellationRequested();
            to.Write(buffer, 0, read);
            advance(read);
        }
    }

    // Parts sort by the number after ".lbx"; a single unsplit file has none.
    private static long PartNumber(string path)
        => long.TryParse(
            Regex.Match(path, @"\.lbx(\d+)$", RegexOptions.IgnoreCase).Groups[1].Value,
            out var number) ? number : 0;

    internal static byte[] DeriveKey(string secret, byte[] salt, int length)
        => Rfc2898DeriveBytes.Pbkdf2(secret, salt, 200_000, HashAlgorithmName.SHA256, length);

    // AES-GCM with the tag after the text, as the header and the scheduler's exchange file keep it.
    internal static byte[] Seal(byte[] key, byte[] nonce, byte[] plain)
    {
        var text = new byte[plain.Length + TagSize];
        using var aes = new AesGcm(key, TagSize);
        aes.Encrypt(nonce, plain, text.AsSpan(0, plain.Length), text.AsSpan(plain.Length));
        return text;
    }

    internal static byte[] Unseal(byte[] key, byte[] nonce, byte[] text)
    {
        var plain = new byte[text.Length - TagSize];
        using var aes = new AesGcm(key, TagSize);
        aes.Decrypt(nonce, text.AsSpan(0, plain.Length), text.AsSpan(plain.Length), plain);
        return plain;
    }

    internal static InvalidOperationException Damaged() => new(Localizer.Translate("ErrorContainerDamaged"));

    private sealed class ContainerHeader
    {
        public byte[] Salt { get; set; } = [];
        public byte[] Nonce { get; set; } = [];
        public byte[] Metadata { get; set; } = [];
        public byte[]? DestructionSalt { get; set; }
        public byte[]? DestructionHash { get; set; }
    }

    /// <summary>Journals each path before it is made, so a rollback finds everything the run created.</summary>
    internal sealed class JournaledOperation(RecoveryJournal journal, RecoveryRecord record)
    {
        public string ScratchDirectory => Directory.CreateDirectory(journal.OperationDirectoryFor(record.Id)).FullName;

        public void CreateDirectory(string path)
        {
            var missing = new List<string>();
            for (var directory = Path.GetFullPath(path);
                 !Directory.Exists(directory);
                 directory = Path.GetDirectoryName(directory)!)
                missing.Add(directory);
            if (missing.Count == 0) return;
            record.CreatedDirectories.AddRange(missing);
            journal.Save(record);
            Directory.CreateDirectory(path);
        }

        public FileStream CreateFile(string path)
        {
            path = Path.GetFullPath(path);
            // An existing file is refused before it is journaled, so a rollback never deletes what was there.
            if (File.Exists(path)) throw new InvalidOperationException(Localizer.Translate("ErrorOutputExists", path));
            CreateDirectory(Path.GetDirectoryName(path)!);
            record.CreatedFiles.Add(path);
            journal.Save(record);
            return new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, ChunkSize);
        }
    }
}
