/*
 * Reads and writes the package layout at the end of a setup exe. TryRead checks the trailer and
 * turns its two lengths into region offsets. ReadManifest, OpenZip and ExtractStub then use that
 * Info to reach the manifest, the ZIP and the stub. The writing side appends the ZIP and the
 * serialized manifest, then WriteTrailer. OffsetStream exposes the ZIP region so ZipArchive sees
 * it as a stream starting at zero.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using BelvoLix.Core.Model;

namespace BelvoLix.Core.Packaging;

/// <summary>
/// O pacote é um Setup.exe normal com o ZIP e o manifesto acrescentados
/// no fim do arquivo. O tamanho do stub sai do rodapé: é o que sobra
/// antes do ZIP.
///
/// Layout:  [stub PE] [ZIP do payload] [manifesto JSON] [rodapé de 24 bytes]
/// Rodapé:  ZipLength(8) ManifestLength(8) "JSSETUP1"(8)
/// </summary>
public static class Payload
{
    /// <summary>
    /// Two 8-byte little-endian lengths plus the 8-byte magic.
    /// </summary>
    public const int TrailerSize = 24;

    public static ReadOnlySpan<byte> Magic => "JSSETUP1"u8;

    public sealed record Info(long StubLength, long ZipOffset, long ZipLength,
        long ManifestOffset, long ManifestLength);

    /// <summary>null = este exe não carrega payload.</summary>
    public static Info? TryRead(string exePath)
    {
        // The share flags let this handle open alongside others that read, write or delete the
        // file.
        using var fs = new FileStream(exePath, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        return TryRead(fs);
    }

    public static Info? TryRead(Stream fs)
    {
        var size = fs.Length;
        // A file shorter than the trailer cannot carry one.
        if (size < TrailerSize) return null;
        Span<byte> tr = stackalloc byte[TrailerSize];
        fs.Seek(size - TrailerSize, SeekOrigin.Begin);
        fs.ReadExactly(tr);
        // The magic occupies the last 8 bytes, so a plain exe fails here and yields null.
        if (!tr[16..].SequenceEqual(Magic)) return null;
        var zipLen = BinaryPrimitives.ReadInt64LittleEndian(tr[..8]);
        var manLen = BinaryPrimitives.ReadInt64LittleEndian(tr[8..16]);
        // Example: size 1000, zipLen 600, manLen 100 gives manOff = 1000 - 24 - 100 = 876 and stub
        // = 876 - 600 = 276, so the ZIP spans bytes 276 to 875.
        var manOff = size - TrailerSize - manLen;
        var stub = manOff - zipLen;
        // Rodapé incoerente: tratado como se não houvesse payload.
        if (zipLen < 0 || manLen <= 0 || stub < 0) return null;
        // ZipOffset equals StubLength because the ZIP starts right after the stub.
        return new Info(stub, stub, zipLen, manOff, manLen);
    }

    public static SetupManifest ReadManifest(string exePath, Info info)
    {
        using var fs = new FileStream(exePath, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        var buf = new byte[info.ManifestLength];
        fs.Seek(info.ManifestOffset, SeekOrigin.Begin);
        fs.ReadExactly(buf);
        // JSON that deserializes to null, such as the literal null, is rejected.
        return JsonSerializer.Deserialize<SetupManifest>(buf, SetupProject.Json)
            ?? throw new InvalidDataException("Manifesto vazio.");
    }

    /// <summary>Abre a janela do ZIP dentro do exe como um arquivo ZIP
    /// próprio, sem copiá-la para outro lugar.</summary>
    public static ZipArchive OpenZip(string exePath, Info info)
    {
        // Disposed here only when the ZIP region cannot be opened as an archive; otherwise
        // OffsetStream owns this handle and ZipArchive owns the OffsetStream, so disposing the
        // archive closes the file. The buffer is 64 KB.
        var fs = new FileStream(exePath, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete, 64 << 10);
        try
        {
            return new ZipArchive(new OffsetStream(fs, info.ZipOffset, info.ZipLength, ownsBase: true),
                ZipArchiveMode.Read, leaveOpen: false);
        }
        catch { fs.Dispose(); throw; }
    }

    /// <summary>Copia só o stub (sem ZIP nem manifesto) para dest.</summary>
    public static void ExtractStub(string exePath, Info info, string dest)
    {
        using var fs = new FileStream(exePath, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        // FileMode.Create truncates an existing dest.
        using var outs = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None);
        var buf = new byte[64 << 10];
        var left = info.StubLength;
        while (left > 0)
        {
            // A fresh stream starts at 0, where the stub begins, so no seek is needed; the
            // Math.Min keeps the last read from running into the ZIP.
            var n = fs.Read(buf, 0, (int)Math.Min(buf.Length, left));
            // A file ending early throws rather than leaving a truncated stub.
            if (n <= 0) throw new EndOfStreamException();
            outs.Write(buf, 0, n);
            left -= n;
        }
    }

    /// <summary>
    /// This must be the last write, and its lengths must match the ZIP and manifest just written,
    /// because TryRead derives every offset from the end of the file.
    /// </summary>
    public static void WriteTrailer(Stream s, long zipLength, long manifestLength)
    {
        Span<byte> tr = stackalloc byte[TrailerSize];
        BinaryPrimitives.WriteInt64LittleEndian(tr[..8], zipLength);
        BinaryPrimitives.WriteInt64LittleEndian(tr[8..16], manifestLength);
        Magic.CopyTo(tr[16..]);
        s.Write(tr);
    }

    /// <summary>
    /// Uses the same SetupProject.Json options as ReadManifest, so the manifest round-trips.
    /// </summary>
    public static byte[] SerializeManifest(SetupManifest m) =>
        Encoding.UTF8.GetBytes(JsonSerializer.Serialize(m, SetupProject.Json));
}

/// <summary>
/// Stream que expõe o trecho de outro stream a partir de offset (com
/// length bytes, ou até o fim quando length é null) como se começasse em
/// zero. Só admite escrita quando length é null.
/// </summary>
public sealed class OffsetStream : Stream
{
    private readonly Stream _base;
    private readonly long _offset;
    private readonly long? _length;
    private readonly bool _owns;
    /// <summary>
    /// Position relative to _offset; the base position is set again before every read or write, so
    /// moves made by other users of _base between calls do not matter.
    /// </summary>
    private long _pos;

    public OffsetStream(Stream baseStream, long offset, long? length, bool ownsBase)
    {
        _base = baseStream;
        _offset = offset;
        _length = length;
        _owns = ownsBase;
    }

    public override bool CanRead => _base.CanRead;
    public override bool CanSeek => true;
    public override bool CanWrite => _length is null && _base.CanWrite;
    /// <summary>
    /// An open-ended window runs to the base's end, never below 0.
    /// </summary>
    public override long Length => _length ?? Math.Max(0, _base.Length - _offset);

    public override long Position
    {
        get => _pos;
        // Positions past Length are allowed; Read there returns 0.
        set => _pos = value >= 0 ? value : throw new IOException("Posição negativa.");
    }

    public override int Read(byte[] buffer, int offset, int count) =>
        Read(buffer.AsSpan(offset, count));

    public override int Read(Span<byte> buffer)
    {
        var avail = Length - _pos;
        if (avail <= 0) return 0;
        // The clamp stops reads at the window end; the cast cannot overflow because avail is
        // smaller than the buffer length here.
        if (buffer.Length > avail) buffer = buffer[..(int)avail];
        _base.Position = _offset + _pos;
        var n = _base.Read(buffer);
        _pos += n;
        return n;
    }

    public override void Write(byte[] buffer, int offset, int count) =>
        Write(buffer.AsSpan(offset, count));

    public override void Write(ReadOnlySpan<byte> buffer)
    {
        if (!CanWrite) throw new NotSupportedException();
        _base.Position = _offset + _pos;
        _base.Write(buffer);
        _pos += buffer.Length;
    }

    /// <summary>
    /// SeekOrigin.End counts from the window's Length, not the base's.
    /// </summary>
    public override long Seek(long offset, SeekOrigin origin) => Position = origin switch
    {
        SeekOrigin.Begin => offset,
        SeekOrigin.Current => _pos + offset,
        _ => Length + offset,
    };

    public override void SetLength(long value)
    {
        if (!CanWrite) throw new NotSupportedException();
        // Measured from the window start: offset 100 and value 10 set the base length to 110.
        _base.SetLength(_offset + value);
    }

    public override void Flush() => _base.Flush();

    protected override void Dispose(bool disposing)
    {
        // The base is closed only when it was handed over with ownsBase.
        if (disposing && _owns) _base.Dispose();
        base.Dispose(disposing);
    }
}
