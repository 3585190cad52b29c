// Stand-in for SQL Server: TDS 7.x encoding. TdsReader decodes what the client sends (login, RPC parameters),
// TdsWriter builds the token stream of a reply (result sets, DONE, ERROR, ENVCHANGE, RETURNVALUE).
using System.Buffers.Binary;
using System.Globalization;
using System.Numerics;
using System.Text;
using NpgsqlTypes;

class SqlError : Exception
{
    public int Number;
    public byte Class;
    public SqlError(int number, string message, byte cls = 16) : base(message) { Number = number; Class = cls; }
}

/// <summary>An RPC parameter as sent: name, status (1 = output, 2 = default), type and value.</summary>
class TdsParam
{
    public string Name;
    public byte Status, Type, Prec, Scale;
    public int MaxLen;
    public byte[] Collation;
    public object Value;
    public bool IsOutput => (Status & 1) != 0;
    public bool IsDefault => (Status & 2) != 0;
    /// <summary>Parameter names match case-insensitively and without trailing spaces.</summary>
    public string Key => KeyOf(Name);
    public static string KeyOf(string name) => name.Trim().TrimStart('@').ToLowerInvariant();

    /// <summary>The PostgreSQL type to send the value as; strings go untyped so that the statement decides.</summary>
    public NpgsqlDbType PgType => Type switch
    {
        0x30 or 0x34 => NpgsqlDbType.Smallint,
        0x38 => NpgsqlDbType.Integer,
        0x7F => NpgsqlDbType.Bigint,
        0x26 => MaxLen switch { 8 => NpgsqlDbType.Bigint, 4 => NpgsqlDbType.Integer, _ => NpgsqlDbType.Smallint },
        0x32 or 0x68 => NpgsqlDbType.Boolean,
        0x3B => NpgsqlDbType.Real,
        0x3E => NpgsqlDbType.Double,
        0x6D => MaxLen == 4 ? NpgsqlDbType.Real : NpgsqlDbType.Double,
        0x6A or 0x6C or 0x3C or 0x7A or 0x6E => NpgsqlDbType.Numeric,
        0x3A or 0x3D or 0x6F or 0x2A => NpgsqlDbType.Timestamp,
        0x28 => NpgsqlDbType.Date,
        0x29 => NpgsqlDbType.Time,
        0x2B => NpgsqlDbType.TimestampTz,
        0x24 => NpgsqlDbType.Uuid,
        0xA5 or 0xAD or 0x22 => NpgsqlDbType.Bytea,
        _ => NpgsqlDbType.Unknown
    };
}

class TdsReader
{
    readonly byte[] b;
    public int Pos;
    public TdsReader(byte[] data, int pos = 0) { b = data; Pos = pos; }
    public bool End => Pos >= b.Length;
    public byte Peek() => b[Pos];
    public byte Byte() => b[Pos++];
    public ushort UShort() { var v = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(Pos)); Pos += 2; return v; }
    public int Int() { var v = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(Pos)); Pos += 4; return v; }
    public ulong ULong() { var v = BinaryPrimitives.ReadUInt64LittleEndian(b.AsSpan(Pos)); Pos += 8; return v; }
    public byte[] Bytes(int n) { var v = b.AsSpan(Pos, n).ToArray(); Pos += n; return v; }
    public string Unicode(int chars) => Encoding.Unicode.GetString(Bytes(chars * 2));

    /// <summary>Skips ALL_HEADERS at the start of a SQL batch or RPC request.</summary>
    public void SkipAllHeaders()
    {
        int total = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(Pos));
        // The headers, including the transaction descriptor that SQL Server checks, are skipped
        // unread. A total under 4 or past the end of the buffer leaves Pos unchanged.
        if (total >= 4 && total <= b.Length - Pos) Pos += total;
    }

    public TdsParam Param()
    {
        var p = new TdsParam { Name = Unicode(Byte()), Status = Byte(), Type = Byte() };
        switch (p.Type)
        {
            case 0x24: case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F:
                p.MaxLen = Byte(); break;
            case 0x6A: case 0x6C:
                p.MaxLen = Byte(); p.Prec = Byte(); p.Scale = Byte(); break;
            case 0x29: case 0x2A: case 0x2B:
                p.Scale = Byte(); break;
            case 0xA5: case 0xAD:
                p.MaxLen = UShort(); break;
            case 0xA7: case 0xAF: case 0xE7: case 0xEF:
                p.MaxLen = UShort(); p.Collation = Bytes(5); break;
            case 0x23: case 0x63:
                p.MaxLen = Int(); p.Collation = Bytes(5); break;
            case 0x22:
                p.MaxLen = Int(); break;
            case 0xF1:
                // For XML parameters the schema collection names, when present, are read and
                // discarded, so no schema validation happens as it would in SQL Server.
                if (Byte() != 0) { Unicode(Byte()); Unicode(Byte()); Unicode(UShort()); }
                p.MaxLen = 0xFFFF; break;
            case 0x30: case 0x32: case 0x34: case 0x38: case 0x3A: case 0x3B: case 0x3C: case 0x3D: case 0x3E: case 0x7A: case 0x7F: case 0x28: case 0x1F:
                break;
            default:
                // Other types that SQL Server accepts in RPC calls, such as table-valued
                // parameters and sql_variant, end here with an error.
                throw new SqlError(8016, $"Parameter {p.Name}: data type 0x{p.Type:X2} is not supported here.");
        }
        p.Value = Value(p) ?? DBNull.Value;
        return p;
    }

    object Value(TdsParam p)
    {
        byte[] data;
        switch (p.Type)
        {
            case 0x1F: return null;
            case 0x30: case 0x32: data = Bytes(1); break;
            case 0x34: data = Bytes(2); break;
            case 0x38: case 0x3A: case 0x3B: case 0x7A: data = Bytes(4); break;
            case 0x3C: case 0x3D: case 0x3E: case 0x7F: data = Bytes(8); break;
            case 0xA5: case 0xAD: case 0xA7: case 0xAF: case 0xE7: case 0xEF: case 0xF1:
                if (p.MaxLen == 0xFFFF) { data = Plp(); break; }
                int len = UShort();
                data = len == 0xFFFF ? null : Bytes(len);
                break;
            case 0x22: case 0x23: case 0x63:
                int l = Int();
                data = l == -1 ? null : Bytes(l);
                break;
            default:
                int n = Byte();
                data = n == 0 ? null : Bytes(n);
                break;
        }
        return data == null ? null : Decode(p, data);
    }

    byte[] Plp()
    {
        if (ULong() == ulong.MaxValue) return null;
        var ms = new MemoryStream();
        for (int n; (n = Int()) != 0;) ms.Write(Bytes(n));
        return ms.ToArray();
    }

    static readonly DateTime Base1900 = new DateTime(1900, 1, 1);

    static object Decode(TdsParam p, byte[] d)
    {
        switch (p.Type)
        {
            case 0x30: return (short)d[0];
            case 0x32: case 0x68: return d[0] != 0;
            case 0x34: return BinaryPrimitives.ReadInt16LittleEndian(d);
            case 0x38: return BinaryPrimitives.ReadInt32LittleEndian(d);
            case 0x7F: return BinaryPrimitives.ReadInt64LittleEndian(d);
            case 0x26:
                return d.Length switch
                {
                    1 => (short)d[0],
                    2 => BinaryPrimitives.ReadInt16LittleEndian(d),
                    4 => BinaryPrimitives.ReadInt32LittleEndian(d),
                    _ => (object)BinaryPrimitives.ReadInt64LittleEndian(d)
                };
            case 0x3B: return BinaryPrimitives.ReadSingleLittleEndian(d);
            case 0x3E: return BinaryPrimitives.ReadDoubleLittleEndian(d);
            case 0x6D: return d.Length == 4 ? BinaryPrimitives.ReadSingleLittleEndian(d) : BinaryPrimitives.ReadDoubleLittleEndian(d);
            case 0x3C: case 0x7A: case 0x6E:
                if (d.Length == 4) return BinaryPrimitives.ReadInt32LittleEndian(d) / 10000m;
                long money = ((long)BinaryPrimitives.ReadInt32LittleEndian(d) << 32) | BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(4));
                return money / 10000m;
            case 0x3A: case 0x3D: case 0x6F:
                if (d.Length == 4)
                    return Base1900.AddDays(BinaryPrimitives.ReadUInt16LittleEndian(d)).AddMinutes(BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(2)));
                return Base1900.AddDays(BinaryPrimitives.ReadInt32LittleEndian(d))
                    .AddTicks((long)Math.Round(BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(4)) * (TimeSpan.TicksPerSecond / 300.0)));
            case 0x24: return new Guid(d);
            case 0x6A: case 0x6C:
                var m = new BigInteger(d.AsSpan(1), isUnsigned: true);
                var bytes = new byte[12];
                m.TryWriteBytes(bytes, out _, isUnsigned: true);
                return new decimal(BitConverter.ToInt32(bytes, 0), BitConverter.ToInt32(bytes, 4), BitConverter.ToInt32(bytes, 8), d[0] == 0, p.Scale);
            case 0x28: return DateTime.MinValue.AddDays(d[0] | d[1] << 8 | d[2] << 16);
            case 0x29: return Time(d, d.Length, p.Scale);
            case 0x2A:
                return DateTime.MinValue.AddDays(d[^3] | d[^2] << 8 | d[^1] << 16).Add(Time(d, d.Length - 3, p.Scale));
            case 0x2B:
                var utc = DateTime.MinValue.AddDays(d[^5] | d[^4] << 8 | d[^3] << 16).Add(Time(d, d.Length - 5, p.Scale));
                return new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc));
            // Single-byte strings are always decoded as Latin1. The collation bytes read in Param
            // are not consulted, whereas SQL Server decodes by the collation's code page.
            case 0xA7: case 0xAF: case 0x23: return Encoding.Latin1.GetString(d);
            case 0xE7: case 0xEF: case 0x63: case 0xF1: return Encoding.Unicode.GetString(d);
            default: return d;
        }
    }

    static TimeSpan Time(byte[] d, int n, int scale)
    {
        long v = 0;
        for (int i = n - 1; i >= 0; i--) v = v << 8 | d[i];
        return TimeSpan.FromTicks(v * (long)Math.Pow(10, 7 - scale));
    }
}

/// <summary>A result column: the TDS type chosen from the CLR type PostgreSQL's value came as.</summary>
class Col
{
    public string Name;
    public byte Type;      // 0x26 INTN, 0x68 BITN, 0x6D FLTN, 0x6A DECIMALN, 0x24 GUIDN, 0x6F DATETIMN, 0xE7 NVARCHAR, 0xA5 VARBINARY
    public int Len;        // INTN/FLTN size; -1 = (MAX)
    public byte Scale;

    /// <summary>
    /// DateTimeOffset and DateOnly values are sent as datetime rather than as SQL Server's
    /// datetimeoffset or date types. Value converts offsets to local time, so the offset itself is
    /// not sent.
    /// </summary>
    public static Col For(string name, Type clr, IEnumerable<object> values)
    {
        var c = new Col { Name = name };
        if (clr == typeof(int)) { c.Type = 0x26; c.Len = 4; }
        else if (clr == typeof(short)) { c.Type = 0x26; c.Len = 2; }
        else if (clr == typeof(long)) { c.Type = 0x26; c.Len = 8; }
        else if (clr == typeof(byte)) { c.Type = 0x26; c.Len = 1; }
        else if (clr == typeof(bool)) { c.Type = 0x68; c.Len = 1; }
        else if (clr == typeof(double)) { c.Type = 0x6D; c.Len = 8; }
        else if (clr == typeof(float)) { c.Type = 0x6D; c.Len = 4; }
        else if (clr == typeof(Guid)) { c.Type = 0x24; c.Len = 16; }
        else if (clr == typeof(DateTime) || clr == typeof(DateTimeOffset) || clr == typeof(DateOnly)) { c.Type = 0x6F; c.Len = 8; }
        else if (clr == typeof(decimal))
        {
            c.Type = 0x6A;
            c.Scale = (byte)Math.Min(28, values.OfType<decimal>().Select(d => (int)d.Scale).DefaultIfEmpty(0).Max());
        }
        else if (clr == typeof(byte[]))
        {
            c.Type = 0xA5;
            c.Len = values.OfType<byte[]>().Any(v => v.Length > 8000) ? -1 : 8000;
        }
        else
        {
            c.Type = 0xE7;
            c.Len = values.Any(v => v != null && !(v is DBNull) && Str(v).Length > 4000) ? -1 : 8000;
        }
        return c;
    }

    public static string Str(object v) => v as string ?? Convert.ToString(v, CultureInfo.InvariantCulture);
}

class TdsWriter
{
    public readonly MemoryStream Ms = new();
    readonly BinaryWriter w;
    int lastDoneStatus = -1;
    // Latin1_General_CI_AS: what strings are compared under; the client needs some collation.
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    public const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttn = 0x20;
    public const byte TokDone = 0xFD, TokDoneProc = 0xFE, TokDoneInProc = 0xFF;

    public TdsWriter() { w = new BinaryWriter(Ms, Encoding.Unicode, true); }

    public void Byte(byte v) => w.Write(v);
    public void UShort(ushort v) => w.Write(v);
    public void Int(int v) => w.Write(v);
    public void Bytes(byte[] v) => w.Write(v);
    public void BVarchar(string s) { s ??= ""; w.Write((byte)s.Length); w.Write(Encoding.Unicode.GetBytes(s)); }
    public void UsVarchar(string s) { s ??= ""; w.Write((ushort)s.Length); w.Write(Encoding.Unicode.GetBytes(s)); }

    public void EnvChange(byte type, string newValue, string oldValue)
    {
        Byte(0xE3);
        UShort((ushort)(3 + 2 * (newValue.Length + oldValue.Length)));
        Byte(type);
        BVarchar(newValue);
        BVarchar(oldValue);
    }

    public void EnvCollation()
    {
        // The collation sent is always the fixed Collation bytes, whatever the database, where SQL
        // Server reports the database's own collation.
        Byte(0xE3); UShort(8); Byte(7); Byte(5); Bytes(Collation); Byte(0);
    }

    public void LoginAck(uint tdsVersion)
    {
        string prog = "Microsoft SQL Server";
        Byte(0xAD);
        UShort((ushort)(1 + 4 + 1 + 2 * prog.Length + 4));
        Byte(1);
        Bytes(new[] { (byte)(tdsVersion >> 24), (byte)(tdsVersion >> 16), (byte)(tdsVersion >> 8), (byte)tdsVersion });
        BVarchar(prog);
        Bytes(new byte[] { 16, 0, 0x10, 0x00 });
    }

    public void Message(byte token, int number, byte cls, string text, string proc = "")
    {
        if (text.Length > 4000) text = text.Substring(0, 4000);
        Byte(token);
        UShort((ushort)(4 + 1 + 1 + 2 + 2 * text.Length + 1 + 2 * "tds".Length + 1 + 2 * proc.Length + 4));
        Int(number);
        // State is always 1, the server name is always "tds" and the line number is always 1. SQL
        // Server fills in the real state, its own server name and the line in the batch.
        Byte(1);
        Byte(cls);
        UsVarchar(text);
        BVarchar("tds");
        BVarchar(proc);
        Int(1);
    }

    public void Error(SqlError e, string proc = "") => Message(0xAA, e.Number, e.Class, e.Message, proc);
    public void Info(int number, string text) => Message(0xAB, number, 0, text);

    public void Done(byte token, ushort status, ushort cmd, long count)
    {
        Byte(token);
        lastDoneStatus = (int)Ms.Position;
        UShort(status);
        UShort(cmd);
        w.Write(count);
    }

    /// <summary>Ends a batch: the last DONE loses its "more" bit, or a final DONE is written.</summary>
    public void FinishBatch()
    {
        w.Flush();
        if (lastDoneStatus < 0) { Done(TokDone, 0, 0, 0); return; }
        Ms.GetBuffer()[lastDoneStatus] &= unchecked((byte)~DoneMore);
    }

    public void ReturnStatus(int v) { Byte(0x79); Int(v); }

    public void ResultSet(List<Col> cols, List<object[]> rows)
    {
        Byte(0x81);
        UShort((ushort)cols.Count);
        foreach (var c in cols)
        {
            Int(0);
            UShort(0x0001);
            TypeInfo(c);
            BVarchar(c.Name.Length > 128 ? c.Name.Substring(0, 128) : c.Name);
        }
        foreach (var row in rows)
        {
            Byte(0xD1);
            for (int i = 0; i < cols.Count; i++) Value(cols[i], row[i]);
        }
    }

    /// <summary>An output parameter's value, under the name the client sent.</summary>
    public void ReturnValue(int ordinal, TdsParam p, object value)
    {
        Byte(0xAC);
        UShort((ushort)ordinal);
        BVarchar(p.Name);
        Byte(1);
        Int(0);
        UShort(0x0001);
        var c = value is DBNull || value == null
            ? (p.Type == 0xE7 || p.Type == 0xA7 || p.Type == 0xEF || p.Type == 0xAF ? new Col { Type = 0xE7, Len = 8000 } : Col.For(p.Name, ClrOf(p), new object[0]))
            : Col.For(p.Name, value.GetType(), new[] { value });
        TypeInfo(c);
        Value(c, value);
    }

    static Type ClrOf(TdsParam p) => p.PgType switch
    {
        NpgsqlDbType.Integer => typeof(int),
        NpgsqlDbType.Smallint => typeof(short),
        NpgsqlDbType.Bigint => typeof(long),
        NpgsqlDbType.Boolean => typeof(bool),
        NpgsqlDbType.Double or NpgsqlDbType.Real => typeof(double),
        NpgsqlDbType.Numeric => typeof(decimal),
        NpgsqlDbType.Timestamp or NpgsqlDbType.Date => typeof(DateTime),
        NpgsqlDbType.Uuid => typeof(Guid),
        NpgsqlDbType.Bytea => typeof(byte[]),
        _ => typeof(string)
    };

    void TypeInfo(Col c)
    {
        Byte(c.Type);
        switch (c.Type)
        {
            // Decimal columns are always declared with precision 38 and length 17, whatever
            // precision the source column has, where SQL Server sends the column's own precision.
            case 0x6A: Byte(17); Byte(38); Byte(c.Scale); break;
            case 0xE7: UShort(c.Len < 0 ? (ushort)0xFFFF : (ushort)8000); Bytes(Collation); break;
            case 0xA5: UShort(c.Len < 0 ? (ushort)0xFFFF : (ushort)8000); break;
            default: Byte((byte)c.Len); break;
        }
    }

    static readonly DateTime Base1900 = new DateTime(1900, 1, 1);

    void Value(Col c, object v)
    {
        bool isNull = v == null || v is DBNull;
        switch (c.Type)
        {
            case 0xE7:
            case 0xA5:
                byte[] data = isNull ? null : c.Type == 0xA5 ? (byte[])v : Encoding.Unicode.GetBytes(Col.Str(v));
                if (c.Len >= 0)
                {
                    if (data == null) UShort(0xFFFF); else { UShort((ushort)data.Length); Bytes(data); }
                }
                else if (data == null) w.Write(ulong.MaxValue);
                else
                {
                    w.Write((ulong)data.Length);
                    if (data.Length > 0) { Int(data.Length); Bytes(data); }
                    Int(0);
                }
                return;
        }
        if (isNull) { Byte(0); return; }
        switch (c.Type)
        {
            case 0x26:
                Byte((byte)c.Len);
                if (c.Len == 1) Byte(Convert.ToByte(v));
                else if (c.Len == 2) w.Write(Convert.ToInt16(v));
                else if (c.Len == 4) w.Write(Convert.ToInt32(v));
                else w.Write(Convert.ToInt64(v));
                break;
            case 0x68: Byte(1); Byte((bool)v ? (byte)1 : (byte)0); break;
            case 0x6D:
                Byte((byte)c.Len);
                if (c.Len == 4) w.Write(Convert.ToSingle(v)); else w.Write(Convert.ToDouble(v));
                break;
            case 0x24: Byte(16); Bytes(((Guid)v).ToByteArray()); break;
            case 0x6F:
                DateTime dt = v switch
                {
                    DateTimeOffset o => o.LocalDateTime,
                    DateOnly d => d.ToDateTime(TimeOnly.MinValue),
                    DateTime t when t.Kind == DateTimeKind.Utc => t.ToLocalTime(),
                    _ => (DateTime)v
                };
                // Values earlier than Base1900 are clamped to it, whereas SQL Server's datetime
                // also carries earlier days as a negative day count.
                if (dt < Base1900) dt = Base1900;
                int days = (dt.Date - Base1900).Days;
                long ticks = (long)Math.Round(dt.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond);
                if (ticks >= 300L * 86400) { days++; ticks = 0; }
                Byte(8); Int(days); w.Write((uint)ticks);
                break;
            case 0x6A:
                decimal dec = Math.Round((decimal)v, c.Scale);
                var m = BigInteger.Parse(Math.Abs(dec).ToString("F" + c.Scale, CultureInfo.InvariantCulture).Replace(".", ""));
                var mag = new byte[16];
                m.TryWriteBytes(mag, out _, isUnsigned: true);
                Byte(17); Byte(dec < 0 ? (byte)0 : (byte)1); Bytes(mag);
                break;
        }
    }
}
