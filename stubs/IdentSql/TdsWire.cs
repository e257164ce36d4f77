// Stand-in for the clinic's IDENT SQL Server (see README): TDS packet framing, the TLS-in-PRELOGIN
// wrapper, and the little-endian readers and writers for TDS messages.
using System.Text;

namespace IdentSql;

/// <summary>Reads and writes whole TDS messages (one or more packets up to EOM) on a stream.</summary>
sealed class TdsFraming
{
    public const byte SqlBatch = 0x01, Rpc = 0x03, Reply = 0x04, Attention = 0x06, Login7 = 0x10, PreLogin = 0x12;

    public Stream Stream;
    public int PacketSize = 4096;
    private byte _packetId;

    public TdsFraming(Stream stream) => Stream = stream;

    /// <summary>Next message; null when the client has closed the connection.</summary>
    public async Task<(byte type, byte[] body)?> ReadMessageAsync(CancellationToken ct)
    {
        var body = new MemoryStream();
        byte type = 0;
        var header = new byte[8];
        while (true)
        {
            if (!await ReadExactAsync(Stream, header, ct)) return null;
            type = header[0];
            int length = header[2] << 8 | header[3];
            var payload = new byte[length - 8];
            if (!await ReadExactAsync(Stream, payload, ct)) return null;
            body.Write(payload);
            // Of the status byte only the end-of-message bit is read, and the packet id and SPID
            // bytes are skipped. SQL Server also acts on other status bits, such as the
            // reset-connection flag.
            if ((header[1] & 0x01) != 0) return (type, body.ToArray());
        }
    }

    public async Task WriteMessageAsync(byte type, byte[] body, CancellationToken ct)
    {
        int chunk = PacketSize - 8;
        int offset = 0;
        do
        {
            int n = Math.Min(chunk, body.Length - offset);
            bool last = offset + n >= body.Length;
            var packet = new byte[n + 8];
            packet[0] = type;
            packet[1] = (byte)(last ? 0x01 : 0x00);
            packet[2] = (byte)((n + 8) >> 8);
            packet[3] = (byte)(n + 8);
            // Bytes 4–5 (SPID) and 7 (window) are left zero. SQL Server puts the session's SPID in
            // bytes 4–5 of the packets it sends.
            packet[6] = ++_packetId;
            Buffer.BlockCopy(body, offset, packet, 8, n);
            await Stream.WriteAsync(packet, ct);
            offset += n;
        } while (offset < body.Length);
        await Stream.FlushAsync(ct);
    }

    public static async Task<bool> ReadExactAsync(Stream s, byte[] buffer, CancellationToken ct)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            int n = await s.ReadAsync(buffer.AsMemory(read), ct);
            if (n == 0) return false;
            read += n;
        }
        return true;
    }
}

/// <summary>
/// The transport under SslStream: during the TLS handshake every TLS record travels inside
/// PRELOGIN packets; after it the records go on the socket as they are.
/// </summary>
sealed class PreLoginTlsStream : Stream
{
    private readonly Stream _inner;
    private byte[] _packet = Array.Empty<byte>();
    private int _pos;
    public bool Handshaking = true;

    public PreLoginTlsStream(Stream inner) => _inner = inner;

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
    {
        if (!Handshaking && _pos >= _packet.Length) return await _inner.ReadAsync(buffer, ct);
        if (_pos >= _packet.Length)
        {
            var header = new byte[8];
            if (!await TdsFraming.ReadExactAsync(_inner, header, ct)) return 0;
            _packet = new byte[(header[2] << 8 | header[3]) - 8];
            _pos = 0;
            if (!await TdsFraming.ReadExactAsync(_inner, _packet, ct)) return 0;
        }
        int n = Math.Min(buffer.Length, _packet.Length - _pos);
        _packet.AsMemory(_pos, n).CopyTo(buffer);
        _pos += n;
        return n;
    }

    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct = default)
    {
        if (!Handshaking)
        {
            await _inner.WriteAsync(buffer, ct);
            return;
        }
        var packet = new byte[buffer.Length + 8];
        packet[0] = TdsFraming.PreLogin;
        packet[1] = 0x01;
        packet[2] = (byte)(packet.Length >> 8);
        packet[3] = (byte)packet.Length;
        buffer.CopyTo(packet.AsMemory(8));
        await _inner.WriteAsync(packet, ct);
    }

    public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
    public override void Write(byte[] buffer, int offset, int count) => WriteAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct) => ReadAsync(buffer.AsMemory(offset, count), ct).AsTask();
    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken ct) => WriteAsync(buffer.AsMemory(offset, count), ct).AsTask();
    public override void Flush() => _inner.Flush();
    public override Task FlushAsync(CancellationToken ct) => _inner.FlushAsync(ct);
    public override bool CanRead => true;
    public override bool CanWrite => true;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
}

/// <summary>Sequential little-endian reader over a TDS message body.</summary>
sealed class TdsReader
{
    private readonly byte[] _b;
    public int Pos;

    public TdsReader(byte[] body, int pos = 0) { _b = body; Pos = pos; }

    public bool AtEnd => Pos >= _b.Length;
    public byte Byte() => _b[Pos++];
    public byte Peek() => _b[Pos];
    public ushort UShort() { var v = BitConverter.ToUInt16(_b, Pos); Pos += 2; return v; }
    public int Int() { var v = BitConverter.ToInt32(_b, Pos); Pos += 4; return v; }
    public uint UInt() { var v = BitConverter.ToUInt32(_b, Pos); Pos += 4; return v; }
    public long Long() { var v = BitConverter.ToInt64(_b, Pos); Pos += 8; return v; }
    public ulong ULong() { var v = BitConverter.ToUInt64(_b, Pos); Pos += 8; return v; }
    public byte[] Bytes(int n) { var v = _b.AsSpan(Pos, n).ToArray(); Pos += n; return v; }
    public string Unicode(int chars) { var v = Encoding.Unicode.GetString(_b, Pos, chars * 2); Pos += chars * 2; return v; }
}

/// <summary>Little-endian writer for TDS tokens.</summary>
sealed class TdsWriter
{
    private readonly MemoryStream _m = new();

    public TdsWriter Byte(byte v) { _m.WriteByte(v); return this; }
    public TdsWriter UShort(int v) { _m.Write(BitConverter.GetBytes((ushort)v)); return this; }
    public TdsWriter Int(int v) { _m.Write(BitConverter.GetBytes(v)); return this; }
    public TdsWriter UInt(uint v) { _m.Write(BitConverter.GetBytes(v)); return this; }
    public TdsWriter Long(long v) { _m.Write(BitConverter.GetBytes(v)); return this; }
    public TdsWriter Bytes(ReadOnlySpan<byte> v) { _m.Write(v); return this; }
    /// <summary>B_VARCHAR: a length in characters (one byte), then UCS-2.</summary>
    public TdsWriter BVarChar(string s) { Byte((byte)s.Length); return Bytes(Encoding.Unicode.GetBytes(s)); }
    /// <summary>US_VARCHAR: a length in characters (two bytes), then UCS-2.</summary>
    public TdsWriter UsVarChar(string s) { UShort(s.Length); return Bytes(Encoding.Unicode.GetBytes(s)); }
    public int Length => (int)_m.Length;
    public byte[] ToArray() => _m.ToArray();
}
