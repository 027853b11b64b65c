/*
 * Streams that move container data strictly forward. JoinedStream reads the split part files back
 * as one byte sequence. LayerStream reads from any stream below it, including another LayerStream,
 * and encrypts or decrypts what it reads chunk by chunk with AES-GCM. PartWriter spreads the bytes
 * written to it over part files of a fixed size. None of them supports seeking, length or
 * position, so each is used once from the start, and disposing any of them closes the file or
 * inner stream it holds.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using static LockBox.ContainerEngine;

namespace LockBox;

/// <summary>Base of the engine's streams, which only go forward.</summary>
internal abstract class ForwardStream : Stream
{
    public override bool CanRead => false;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();
    public override long Position
    {
        get => throw new NotSupportedException();
        set => throw new NotSupportedException();
    }
    /// <summary>
    /// Flush does nothing, even in PartWriter; an open part's buffered bytes reach disk when its
    /// FileStream fills its buffer or is disposed.
    /// </summary>
    public override void Flush() { }
    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
}

/// <summary>
/// One layer read forward over its inner stream: encrypting turns each 1 MiB of input into the
/// ciphertext and its tag, decrypting does the reverse. Chunk i uses the layer's nonce with its last
/// 4 bytes XOR i (big-endian), so chunks cannot be reordered unnoticed.
/// </summary>
internal sealed class LayerStream : ForwardStream
{
    private readonly Stream _inner;
    private readonly AesGcm _aes;
    private readonly byte[] _nonce;
    /// <summary>
    /// One buffer holds a whole encrypted chunk, its text followed by its tag, so both directions
    /// work in place.
    /// </summary>
    private readonly byte[] _buffer = new byte[ChunkSize + TagSize];
    private readonly bool _encrypt;
    private readonly int _index;
    private int _offset;
    private int _count;
    /// <summary>
    /// Counts chunks from 0 and is XORed into the nonce's last four bytes, never added to them.
    /// </summary>
    private uint _chunk;

    public LayerStream(Stream inner, ContainerLayerMetadata layer, string key, bool encrypt)
    {
        // Any other algorithm id ends in the exception Damaged() gives, before any key is derived.
        var keyLength = layer.AlgorithmId switch { "AES-128-GCM" => 16, "AES-256-GCM" => 32, _ => throw Damaged() };
        (_inner, _nonce, _encrypt, _index) = (inner, layer.Nonce, encrypt, layer.Index);
        // The AES key comes from DeriveKey on the password string, the layer's salt and the length
        // picked above.
        _aes = new AesGcm(DeriveKey(key, layer.Salt, keyLength), TagSize);
    }

    public override bool CanRead => true;

    public override int Read(byte[] buffer, int offset, int count)
    {
        // A new chunk is read only once every byte of the previous one has been handed out.
        if (_offset == _count)
        {
            // Encrypting takes 1 MiB of plain text, while decrypting takes 1 MiB plus the tag,
            // exactly one encrypted chunk. ReadAtLeast fills the span unless the inner stream
            // ends, so only the last chunk can be short.
            var chunk = _encrypt ? ChunkSize : ChunkSize + TagSize;
            var read = _inner.ReadAtLeast(_buffer.AsSpan(0, chunk), chunk, throwOnEndOfStream: false);
            if (read == 0) return 0;
            var nonce = (byte[])_nonce.Clone();
            // Example: with last nonce bytes 00 00 00 05, chunk 3 uses 00 00 00 06 (5 XOR 3).
            BinaryPrimitives.WriteUInt32BigEndian(
                nonce.AsSpan(8),
                BinaryPrimitives.ReadUInt32BigEndian(nonce.AsSpan(8)) ^ _chunk++);
            // In place: the chunk's text and then its tag.
            _count = _encrypt ? read + TagSize : read - TagSize;
            // When encrypting, the text is all the bytes read and the tag is written right after
            // them: a 100-byte last chunk gives _count = 100 + TagSize. When decrypting, the text
            // is everything except the trailing tag.
            var text = _buffer.AsSpan(0, Math.Min(read, _count));
            try
            {
                if (_encrypt) _aes.Encrypt(nonce, text, text, _buffer.AsSpan(read, TagSize));
                else _aes.Decrypt(nonce, text, _buffer.AsSpan(_count, TagSize), text);
            }
            catch (AuthenticationTagMismatchException)
            {
                // A wrong key and altered data both fail the tag check here, and both are reported
                // as a wrong key for this layer's index.
                throw new InvalidOperationException(Localizer.Translate("ErrorWrongLayerKey", _index));
            }
            _offset = 0;
        }
        // Returns at most what is left of the current chunk, so a caller can get fewer bytes than
        // it asked for before the stream ends.
        var copied = Math.Min(count, _count - _offset);
        Buffer.BlockCopy(_buffer, _offset, buffer, offset, copied);
        _offset += copied;
        return copied;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _aes.Dispose();
            // The layer owns its inner stream, so disposing the top of a stack closes every layer
            // below it.
            _inner.Dispose();
        }
        base.Dispose(disposing);
    }
}

/// <summary>Reads the container's parts one after another as one stream.</summary>
internal sealed class JoinedStream(IReadOnlyList<string> paths) : ForwardStream
{
    private int _index;
    private FileStream? _part;

    public override bool CanRead => true;

    public override int Read(byte[] buffer, int offset, int count)
    {
        // Each part is opened only when it is reached. A part that yields 0 bytes is closed and
        // the next is tried, so empty parts are skipped, and 0 is returned only after the last
        // part.
        for (; _index < paths.Count; _index++)
        {
            _part ??= new FileStream(paths[_index], FileMode.Open, FileAccess.Read, FileShare.Read, ChunkSize);
            var read = _part.Read(buffer, offset, count);
            if (read > 0) return read;
            _part.Dispose();
            _part = null;
        }
        return 0;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _part?.Dispose();
        base.Dispose(disposing);
    }
}

/// <summary>Writes the container as one file, or with a part size as NAME001, NAME002, ... of that size.</summary>
internal sealed class PartWriter(
    JournaledOperation operation,
    string path,
    long partSize,
    List<string> paths) : ForwardStream
{
    private FileStream? _part;

    public override bool CanWrite => true;

    public override void Write(byte[] buffer, int offset, int count)
    {
        while (count > 0)
        {
            // A part is opened when none is open yet, or when the current part has reached
            // partSize. If nothing is ever written, no file is created and paths stays as it was.
            if (_part is null || partSize > 0 && _part.Position == partSize)
            {
                _part?.Dispose();
                // With partSize 1000 and path "x", writing 2500 bytes records x001 and x002 at
                // 1000 bytes each, then x003 with 500. A partSize of 0 or below writes the single
                // file "x" with no suffix.
                paths.Add(path + (partSize > 0 ? (paths.Count + 1).ToString("D3") : ""));
                _part = operation.CreateFile(paths[^1]);
            }
            // The cast cannot overflow, because the value never exceeds count, which is an int.
            var written = partSize > 0 ? (int)Math.Min(count, partSize - _part.Position) : count;
            _part.Write(buffer, offset, written);
            offset += written;
            count -= written;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _part?.Dispose();
        base.Dispose(disposing);
    }
}
