// Stand-in for the clinic's IDENT SQL Server (see README): runs one client's SQL batches and
// sp_executesql calls on PostgreSQL and encodes the rows as TDS tokens.
using System.Numerics;
using System.Text;
using Npgsql;

namespace IdentSql;

sealed class TdsSession
{
    private readonly NpgsqlDataSource _pg;

    public TdsSession(NpgsqlDataSource pg) => _pg = pg;

    public async Task<byte[]> RunBatchAsync(byte[] body, CancellationToken ct)
    {
        var r = new TdsReader(body);
        r.Pos = (int)r.UInt(); // ALL_HEADERS
        string sql = r.Unicode((body.Length - r.Pos) / 2);
        return await ExecuteAsync(sql, new List<(string, object)>(), rpc: false, ct);
    }

    public async Task<byte[]> RunRpcAsync(byte[] body, CancellationToken ct)
    {
        var r = new TdsReader(body);
        r.Pos = (int)r.UInt();
        ushort nameLength = r.UShort();
        string proc = nameLength == 0xFFFF ? $"#{r.UShort()}" : r.Unicode(nameLength);
        r.UShort(); // option flags
        // Only sp_executesql, by name or by procedure id 10, is served; SQL Server runs any stored
        // procedure.
        if (proc != "#10" && !proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            return Error(2812, 16, $"Could not find stored procedure '{proc}'.", 0xFE);

        var values = new List<(string name, object value)>();
        while (!r.AtEnd && r.Peek() is not (0x80 or 0xFF or 0xFE))
        {
            string name = r.Unicode(r.Byte());
            r.Byte(); // status
            values.Add((name, ReadValue(r)));
        }
        string sql = values[0].value as string ?? "";
        // The second parameter, the declaration list, is skipped: the types come from the values
        // the client sent, not from the declared ones.
        return await ExecuteAsync(sql, values.Skip(2).ToList(), rpc: true, ct);
    }

    private async Task<byte[]> ExecuteAsync(string tsql, List<(string name, object value)> parameters, bool rpc, CancellationToken ct)
    {
        byte doneToken = rpc ? (byte)0xFF : (byte)0xFD;
        var w = new TdsWriter();
        try
        {
            var translated = TsqlTranslator.Translate(tsql);
            await using var cmd = _pg.CreateCommand(translated.Sql);
            foreach (var (name, value) in parameters)
                cmd.Parameters.AddWithValue(name.TrimStart('@'), value);
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            long count = 0;
            // Only the first result set is read and sent; SQL Server returns every result set of a
            // batch.
            if (reader.FieldCount > 0)
            {
                var rows = new List<object[]>();
                while (await reader.ReadAsync(ct))
                {
                    var row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    rows.Add(row);
                }
                var columns = Enumerable.Range(0, reader.FieldCount)
                    .Select(i => Column.For(translated.OriginalName(reader.GetName(i)), reader.GetFieldType(i), rows, i))
                    .ToList();
                WriteColMetadata(w, columns);
                foreach (var row in rows)
                {
                    w.Byte(0xD1);
                    for (int i = 0; i < columns.Count; i++) columns[i].WriteValue(w, row[i]);
                }
                count = rows.Count;
            }
            // Statements without columns report a row count of 0 here, whereas SQL Server reports
            // the rows an INSERT, UPDATE or DELETE affected.
            w.Bytes(Done(doneToken, (ushort)(0x0010 | (rpc ? 0x0001 : 0)), 0xC1, count));
        }
        catch (Exception ex) when (ex is PostgresException or NpgsqlException or NotSupportedException or InvalidOperationException or FormatException)
        {
            // Every failure is sent as error 50000, severity 16, with the PostgreSQL text, not the
            // SQL Server error number.
            w.Bytes(ErrorToken(50000, 16, ex.Message));
            w.Bytes(Done(doneToken, (ushort)(0x0002 | (rpc ? 0x0001 : 0)), 0xC1, 0));
        }
        if (rpc)
        {
            // The return status is always 0 here, whereas SQL Server sends the procedure's own
            // return value.
            w.Byte(0x79).Int(0); // RETURNSTATUS
            w.Bytes(Done(0xFE, 0, 0xE0, 0));
        }
        return w.ToArray();
    }

    private static object ReadValue(TdsReader r)
    {
        byte type = r.Byte();
        switch (type)
        {
            case 0x26: // INTN
            {
                r.Byte();
                int len = r.Byte();
                return len switch { 0 => DBNull.Value, 1 => (int)r.Byte(), 2 => (int)(short)r.UShort(), 4 => r.Int(), _ => r.Long() };
            }
            case 0x30: return (int)r.Byte();
            case 0x34: return (int)(short)r.UShort();
            case 0x38: return r.Int();
            case 0x7F: return r.Long();
            case 0x32: return r.Byte() != 0;
            case 0x68: // BITN
                r.Byte();
                return r.Byte() == 0 ? DBNull.Value : r.Byte() != 0;
            case 0x6A or 0x6C: // DECIMALN, NUMERICN
            {
                r.Byte();
                r.Byte();
                int scale = r.Byte();
                int len = r.Byte();
                if (len == 0) return DBNull.Value;
                bool positive = r.Byte() == 1;
                var magnitude = new BigInteger(r.Bytes(len - 1), isUnsigned: true);
                decimal value = (decimal)magnitude / (decimal)BigInteger.Pow(10, scale);
                return positive ? value : -value;
            }
            case 0x6D: // FLTN
            {
                r.Byte();
                int len = r.Byte();
                return len switch { 0 => DBNull.Value, 4 => (double)BitConverter.ToSingle(r.Bytes(4)), _ => BitConverter.ToDouble(r.Bytes(8)) };
            }
            case 0x6E: // MONEYN
            {
                r.Byte();
                int len = r.Byte();
                if (len == 0) return DBNull.Value;
                long raw = len == 4 ? r.Int() : ((long)r.Int() << 32) | r.UInt();
                return raw / 10000m;
            }
            case 0x6F: // DATETIMN
            {
                r.Byte();
                int len = r.Byte();
                if (len == 0) return DBNull.Value;
                if (len == 4) return new DateTime(1900, 1, 1).AddDays(r.UShort()).AddMinutes(r.UShort());
                int days = r.Int();
                uint ticks300 = r.UInt();
                return new DateTime(1900, 1, 1).AddDays(days).AddTicks((long)Math.Round(ticks300 * (10_000_000 / 300.0)));
            }
            case 0x28: // DATEN
            {
                int len = r.Byte();
                return len == 0 ? DBNull.Value : new DateTime(1, 1, 1).AddDays(Int24(r));
            }
            case 0x2A: // DATETIME2N
            {
                int scale = r.Byte();
                int len = r.Byte();
                if (len == 0) return DBNull.Value;
                var timeBytes = r.Bytes(len - 3);
                long units = 0;
                for (int i = timeBytes.Length - 1; i >= 0; i--) units = units << 8 | timeBytes[i];
                long ticks = units * (long)Math.Pow(10, 7 - scale);
                return new DateTime(1, 1, 1).AddDays(Int24(r)).AddTicks(ticks);
            }
            case 0x24: // GUIDN
            {
                r.Byte();
                int len = r.Byte();
                return len == 0 ? DBNull.Value : new Guid(r.Bytes(16));
            }
            case 0xE7 or 0xEF or 0xA7 or 0xAF: // NVARCHAR, NCHAR, VARCHAR, CHAR
            {
                ushort max = r.UShort();
                r.Bytes(5); // collation
                bool unicode = type is 0xE7 or 0xEF;
                byte[]? data = max == 0xFFFF ? ReadPlp(r) : ReadShortLen(r);
                if (data == null) return DBNull.Value;
                return unicode ? Encoding.Unicode.GetString(data) : Encoding.Latin1.GetString(data);
            }
            case 0xA5 or 0xAD: // BIGVARBINARY, BIGBINARY
            {
                ushort max = r.UShort();
                byte[]? data = max == 0xFFFF ? ReadPlp(r) : ReadShortLen(r);
                return data == null ? DBNull.Value : data;
            }
            default:
                throw new NotSupportedException($"Parameter type 0x{type:X2} is not served.");
        }
    }

    private static int Int24(TdsReader r) => r.Byte() | r.Byte() << 8 | r.Byte() << 16;

    private static byte[]? ReadShortLen(TdsReader r)
    {
        ushort len = r.UShort();
        return len == 0xFFFF ? null : r.Bytes(len);
    }

    private static byte[]? ReadPlp(TdsReader r)
    {
        ulong total = r.ULong();
        if (total == ulong.MaxValue) return null;
        var m = new MemoryStream();
        for (uint chunk = r.UInt(); chunk != 0; chunk = r.UInt()) m.Write(r.Bytes((int)chunk));
        return m.ToArray();
    }

    private static void WriteColMetadata(TdsWriter w, List<Column> columns)
    {
        w.Byte(0x81).UShort(columns.Count);
        foreach (var c in columns)
        {
            w.UInt(0).UShort(0x0001); // user type; nullable
            c.WriteTypeInfo(w);
            w.BVarChar(c.Name);
        }
    }

    public static byte[] Done(byte token, ushort status, ushort command, long rows) =>
        new TdsWriter().Byte(token).UShort(status).UShort(command).Long(rows).ToArray();

    private static byte[] ErrorToken(int number, byte severity, string message)
    {
        var body = new TdsWriter().Int(number).Byte(1).Byte(severity).UsVarChar(message).BVarChar("IdentSql").BVarChar("").Int(1).ToArray();
        return new TdsWriter().Byte(0xAA).UShort(body.Length).Bytes(body).ToArray();
    }

    /// <summary>An ERROR token and the DONE that closes the reply with the error flag.</summary>
    public static byte[] Error(int number, byte severity, string message, byte doneToken) =>
        new TdsWriter().Bytes(ErrorToken(number, severity, message)).Bytes(Done(doneToken, 0x0002, 0, 0)).ToArray();
}

/// <summary>A result column: the TDS type chosen from the CLR type PostgreSQL returns.</summary>
sealed class Column
{
    public string Name = "";
    private Type _type = typeof(string);
    private int _scale;

    public static Column For(string name, Type type, List<object[]> rows, int index)
    {
        var c = new Column { Name = name, _type = type };
        if (type == typeof(decimal))
            c._scale = rows.Select(r => r[index]).OfType<decimal>().Select(d => (int)d.Scale).DefaultIfEmpty(0).Max();
        return c;
    }

    public void WriteTypeInfo(TdsWriter w)
    {
        // The TDS type comes from the CLR type PostgreSQL returns, not from a declared column
        // type: strings and any type not listed, such as Guid, go out as nvarchar(max), decimals
        // as decimal(38) with the largest scale in the rows, and DateTime as datetime2(7).
        if (_type == typeof(int)) w.Byte(0x26).Byte(4);
        else if (_type == typeof(long)) w.Byte(0x26).Byte(8);
        else if (_type == typeof(short)) w.Byte(0x26).Byte(2);
        else if (_type == typeof(byte)) w.Byte(0x26).Byte(1);
        else if (_type == typeof(bool)) w.Byte(0x68).Byte(1);
        else if (_type == typeof(decimal)) w.Byte(0x6A).Byte(17).Byte(38).Byte((byte)_scale);
        else if (_type == typeof(double) || _type == typeof(float)) w.Byte(0x6D).Byte(8);
        else if (_type == typeof(DateTime)) w.Byte(0x2A).Byte(7);
        else if (_type == typeof(byte[])) w.Byte(0xA5).UShort(0xFFFF);
        else w.Byte(0xE7).UShort(0xFFFF).Bytes(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 });
    }

    public void WriteValue(TdsWriter w, object value)
    {
        bool isNull = value is DBNull or null;
        if (_type == typeof(int)) { if (isNull) w.Byte(0); else w.Byte(4).Int((int)value); }
        else if (_type == typeof(long)) { if (isNull) w.Byte(0); else w.Byte(8).Long((long)value); }
        else if (_type == typeof(short)) { if (isNull) w.Byte(0); else w.Byte(2).UShort((short)value); }
        else if (_type == typeof(byte)) { if (isNull) w.Byte(0); else w.Byte(1).Byte((byte)value); }
        else if (_type == typeof(bool)) { if (isNull) w.Byte(0); else w.Byte(1).Byte((bool)value ? (byte)1 : (byte)0); }
        else if (_type == typeof(decimal))
        {
            if (isNull) { w.Byte(0); return; }
            decimal d = Math.Round((decimal)value, _scale);
            int[] bits = decimal.GetBits(d);
            var magnitude = new BigInteger((uint)bits[0]) | new BigInteger((uint)bits[1]) << 32 | new BigInteger((uint)bits[2]) << 64;
            magnitude *= BigInteger.Pow(10, _scale - d.Scale);
            var bytes = new byte[16];
            magnitude.TryWriteBytes(bytes, out _, isUnsigned: true);
            w.Byte(17).Byte(d < 0 ? (byte)0 : (byte)1).Bytes(bytes);
        }
        else if (_type == typeof(double) || _type == typeof(float)) { if (isNull) w.Byte(0); else w.Byte(8).Bytes(BitConverter.GetBytes(Convert.ToDouble(value))); }
        else if (_type == typeof(DateTime))
        {
            if (isNull) { w.Byte(0); return; }
            var dt = (DateTime)value;
            long time = dt.TimeOfDay.Ticks;
            int days = (dt.Date - DateTime.MinValue).Days;
            w.Byte(8).Bytes(BitConverter.GetBytes(time).AsSpan(0, 5)).Bytes(BitConverter.GetBytes(days).AsSpan(0, 3));
        }
        else
        {
            if (isNull) { w.Long(-1); return; }
            byte[] data = value as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "");
            w.Long(data.Length);
            if (data.Length > 0) w.UInt((uint)data.Length).Bytes(data);
            w.UInt(0);
        }
    }
}
